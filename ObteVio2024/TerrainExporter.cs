using System;
using System.Globalization;
using System.Text;

namespace ObteVio
{
    /// <summary>
    /// Terrain export helpers: CSV point lists and LandXML 1.2 TIN surfaces
    /// built from a <see cref="TerrainGridInterpolator"/>.
    /// </summary>
    public static class TerrainExporter
    {
        /// <summary>
        /// Build a comma-separated values string of every node in <paramref name="interpolator"/>.
        /// Format: <c>X,Y,Z</c> with a header row, one node per line, all in METRES.
        ///
        /// <para>
        /// CSV is the most-portable terrain interchange format — Excel, MATLAB, R, Python,
        /// Civil 3D, InRoads, ArcGIS, and most DEM tools accept it without a dedicated
        /// importer.
        /// </para>
        ///
        /// <para>
        /// Coordinates are emitted in metres so the file matches what
        /// <see cref="ToLandXml(TerrainGridInterpolator, string, double)"/> writes. Pass <paramref name="metersPerUnit"/> as
        /// <see cref="TerrainGridInterpolator.MetersPerUnit"/> for a correct export.
        /// </para>
        /// </summary>
        /// <param name="interpolator">Source terrain (metres elevation).</param>
        /// <param name="metersPerUnit">Conversion factor from drawing units → metres. Default 1 (assume drawing is already metric).</param>
        public static string ToCsv(
            TerrainGridInterpolator interpolator,
            double metersPerUnit = 1.0)
        {
            if (interpolator == null) throw new ArgumentNullException(nameof(interpolator));
            // Zero or negative factors are rejected here rather than defaulted, so a bad factor
            // fails loudly instead of silently writing unscaled metres.
            if (metersPerUnit <= 0) throw new ArgumentException(
                "metersPerUnit must be > 0.", nameof(metersPerUnit));

            var sb = new StringBuilder();
            sb.AppendLine("X,Y,Z");
            // Rows come out in AllNodes order (rows outer, columns inner), so the CSV line order
            // matches the LandXML point ids.
            foreach (var (drawingX, drawingY, z) in interpolator.AllNodes())
            {
                double xM = drawingX * metersPerUnit;
                double yM = drawingY * metersPerUnit;
                // Invariant culture keeps the decimal separator a dot, so a comma-decimal locale
                // cannot split one value into two CSV fields. F3 rounds to millimetres, e.g.
                // 12.34567 becomes 12.346.
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                    "{0:F3},{1:F3},{2:F3}", xM, yM, z));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Build a LandXML 1.2 string of every grid node + the per-cell TIN triangulation,
        /// using the fixed BL-TR diagonal on every cell.
        /// Coordinates are emitted in METRES (using <paramref name="metersPerUnit"/> as
        /// the drawing→metre conversion factor). Elevations pass through unchanged.
        /// </summary>
        /// <param name="interpolator">The grid to export.</param>
        /// <param name="surfaceName">LandXML &lt;Surface name="…"&gt; attribute. Civil 3D picks
        /// it up as the surface name on import.</param>
        /// <param name="metersPerUnit">Conversion factor from drawing units → metres.
        /// Default 1 (assume drawing is already metric). Hand the value of
        /// <see cref="TerrainGridInterpolator.MetersPerUnit"/> in here for a correct export.</param>
        public static string ToLandXml(
            TerrainGridInterpolator interpolator,
            string surfaceName = "LEAFTOPO",
            double metersPerUnit = 1.0)
            => ToLandXml(interpolator, surfaceName, metersPerUnit, TriangulationMode.Fixed);

        /// <summary>
        /// Build a LandXML 1.2 string of every grid node + per-cell TIN triangulation.
        /// Each rectangular cell is split into two triangles by one diagonal, chosen
        /// according to <paramref name="triangulation"/>.
        /// </summary>
        public static string ToLandXml(
            TerrainGridInterpolator interpolator,
            string surfaceName,
            double metersPerUnit,
            TriangulationMode triangulation)
        {
            if (interpolator == null) throw new ArgumentNullException(nameof(interpolator));
            if (metersPerUnit <= 0) throw new ArgumentException(
                "metersPerUnit must be > 0.", nameof(metersPerUnit));

            int rows = interpolator.Rows;
            int cols = interpolator.Cols;
            // A 2x2 grid is the minimal allowable: one rectangular "face" with two
            // triangles.
            if (rows < 2 || cols < 2)
                throw new ArgumentException("Terrain grid must have at least 2 rows and 2 columns to triangulate.");

            var sb = new StringBuilder();
            var inv = CultureInfo.InvariantCulture;

            // ── Document prologue ────────────────────────────────────────────────
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.AppendLine("<LandXML xmlns=\"http://www.landxml.org/schema/LandXML-1.2\"");
            sb.AppendLine("         version=\"1.2\"");
            // The timestamp is UTC, so the same export gives the same date and time on any
            // machine's time zone.
            sb.AppendLine(string.Format(inv, "         date=\"{0:yyyy-MM-dd}\" time=\"{0:HH:mm:ss}\">", DateTime.UtcNow));
            sb.AppendLine("  <Units>");
            sb.AppendLine("    <Metric linearUnit=\"meter\" areaUnit=\"squareMeter\" volumeUnit=\"cubicMeter\"/>");
            sb.AppendLine("  </Units>");
            sb.AppendLine("  <Surfaces>");
            // surfaceName is escaped before it goes into the attribute, so a quote or ampersand
            // in it stays part of the attribute value.
            sb.AppendLine($"    <Surface name=\"{System.Security.SecurityElement.Escape(surfaceName)}\" desc=\"Example Works terrain import\">");
            sb.AppendLine("      <Definition surfType=\"TIN\">");
            sb.AppendLine("        <Pnts>");

            // ── Points block: every grid node, 1-indexed, in metres ──────────────
            // Order: iterate rows outer-loop, cols inner-loop (matches AllNodes()),
            // so pointId(r,c) = r*cols + c + 1 in the Faces block below.
            // LandXML point text is "Northing Easting Elevation".
            int ptId = 1;
            // Point ids start at 1 and rise in AllNodes order. The face ids below, r*cols + c + 1,
            // rely on that exact order and numbering.
            foreach (var (drawingX, drawingY, z) in interpolator.AllNodes())
            {
                double xM = drawingX * metersPerUnit;
                double yM = drawingY * metersPerUnit;
                // Y is written before X because LandXML point text is northing first. Swapping
                // them mirrors the surface about the diagonal.
                sb.AppendLine($"          <P id=\"{ptId}\">{yM.ToString("F3", inv)} {xM.ToString("F3", inv)} {z.ToString("F3", inv)}</P>");
                ptId++;
            }
            sb.AppendLine("        </Pnts>");

            // The cell sizes are only used by the in-circle test. Math.Max guards the division,
            // although rows and cols are already at least 2 here. Example: a span of 100 units at
            // 0.3048 m/unit over 11 columns gives 3.048 m per cell.
            double cellSizeXM = (interpolator.DrawingXMax - interpolator.DrawingXMin) * metersPerUnit / Math.Max(1, cols - 1);
            double cellSizeYM = (interpolator.DrawingYMax - interpolator.DrawingYMin) * metersPerUnit / Math.Max(1, rows - 1);

            // ── Faces block: two triangles per grid cell ─────────────────────────
            // For each cell (cellRow, cellCol) the four corner ids are:
            //   BL = pointId(cellRow,     cellCol    )
            //   BR = pointId(cellRow,     cellCol + 1)
            //   TL = pointId(cellRow + 1, cellCol    )
            //   TR = pointId(cellRow + 1, cellCol + 1)
            // BL-TR split: "BL BR TR" and "BL TR TL".
            // BR-TL split: "BL BR TL" and "BR TR TL".
            sb.AppendLine("        <Faces>");
            for (int cellRow = 0; cellRow < rows - 1; cellRow++)
            {
                for (int cellCol = 0; cellCol < cols - 1; cellCol++)
                {
                    // Pre-compute the four corner ids for this cell so the two
                    // triangles below stay legible.
                    int id00 = cellRow       * cols + cellCol       + 1;
                    int id01 = cellRow       * cols + (cellCol + 1) + 1;
                    int id10 = (cellRow + 1) * cols + cellCol       + 1;
                    int id11 = (cellRow + 1) * cols + (cellCol + 1) + 1;

                    // Fixed mode always uses the BL-TR split. Only Delaunay mode can flip a cell.
                    bool blTr = true;
                    if (triangulation == TriangulationMode.Delaunay)
                    {
                        // Cell corners in metres, relative to the grid's min corner.
                        double xM = cellCol       * cellSizeXM;
                        double xM1 = (cellCol + 1) * cellSizeXM;
                        double yM = cellRow       * cellSizeYM;
                        double yM1 = (cellRow + 1) * cellSizeYM;
                        // Corners are passed as BL, BR, TR, TL, the order PickBlTrDiagonal's
                        // determinant expects. On a regular rectangular grid all four corners lie
                        // on one circle, so det is near zero and the tolerance keeps BL-TR.
                        blTr = PickBlTrDiagonal(xM, yM, xM1, yM, xM1, yM1, xM, yM1);
                    }

                    if (blTr)
                    {
                        // BL->TR diagonal.
                        sb.AppendLine($"          <F>{id00} {id01} {id11}</F>");
                        sb.AppendLine($"          <F>{id00} {id11} {id10}</F>");
                    }
                    else
                    {
                        // BR->TL diagonal.
                        sb.AppendLine($"          <F>{id00} {id01} {id10}</F>");
                        sb.AppendLine($"          <F>{id01} {id11} {id10}</F>");
                    }
                }
            }
            sb.AppendLine("        </Faces>");
            sb.AppendLine("      </Definition>");
            sb.AppendLine("    </Surface>");
            sb.AppendLine("  </Surfaces>");
            sb.AppendLine("</LandXML>");

            return sb.ToString();
        }

        /// <summary>
        /// Delaunay in-circle test for a cell whose corners are passed in
        /// order BL, BR, TR, TL. Returns true when the fourth corner does not
        /// lie inside the circumcircle of the first three, i.e. the BL-TR
        /// diagonal is kept.
        /// </summary>
        private static bool PickBlTrDiagonal(
            double ax, double ay,   // A = BL (bottom-left)
            double bx, double by,   // B = BR (bottom-right)
            double cx, double cy,   // C = TR (top-right)
            double dx, double dy)   // D = TL (top-left)
        {
            // All points are shifted so that D is the origin, which reduces the in-circle test to
            // a 3x3 determinant of the lifted coordinates.
            double adx = ax - dx, ady = ay - dy;
            double bdx = bx - dx, bdy = by - dy;
            double cdx = cx - dx, cdy = cy - dy;
            double aLift = adx * adx + ady * ady;
            double bLift = bdx * bdx + bdy * bdy;
            double cLift = cdx * cdx + cdy * cdy;
            double det = adx * (bdy * cLift - cdy * bLift)
                       - ady * (bdx * cLift - cdx * bLift)
                       + aLift * (bdx * cdy - bdy * cdx);
            // A positive det means D lies inside the circumcircle of A, B, C, so the other
            // diagonal is chosen. Cocircular or near-cocircular cases, with det up to 1e-12, keep
            // BL-TR.
            return det <= 1e-12;
        }

        /// <summary>
        /// Triangulation style for <see cref="ToLandXml(TerrainGridInterpolator, string, double, TriangulationMode)"/>.
        /// Default is <see cref="TriangulationMode.Fixed"/>, the BL-TR diagonal on every cell.
        /// </summary>
        public enum TriangulationMode
        {
            Fixed,    // BL-TR diagonal on every cell (default).
            Delaunay, // Pick the diagonal per cell by the in-circle test.
        }
    }
}
