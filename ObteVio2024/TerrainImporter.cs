using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace ObteVio
{
    public static class TerrainImporter
    {
        public readonly struct SurveyPoint
        {
            public readonly double X, Y, Z;
            public SurveyPoint(double x, double y, double z) { X = x; Y = y; Z = z; }
        }

        public static List<SurveyPoint> ParseLandXmlPoints(string xmlContent)
        {
            if (xmlContent == null) throw new ArgumentNullException(nameof(xmlContent));

            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver   = null
            };
            XDocument doc;
            using (var reader = XmlReader.Create(new StringReader(xmlContent), settings))
                doc = XDocument.Load(reader);
            var points = new List<SurveyPoint>();
            var inv    = CultureInfo.InvariantCulture;

            // LandXML 1.2 point element: <P id="n">Northing Easting Elevation</P>
            // Survey convention: first value = Northing (Y), second = Easting (X).
            // Use local-name matching to be namespace/schema-version agnostic.
            foreach (var el in doc.Descendants())
            {
                if (!string.Equals(el.Name.LocalName, "P", StringComparison.Ordinal))
                    continue;

                var text = (string)el;
                if (string.IsNullOrWhiteSpace(text)) continue;

                // A null separator array splits on any whitespace, so tabs, newlines and repeated
                // spaces are all accepted between values.
                var parts = text.Trim().Split(
                    (char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 3
                    && double.TryParse(parts[0], NumberStyles.Float, inv, out double northing)
                    && double.TryParse(parts[1], NumberStyles.Float, inv, out double easting)
                    && double.TryParse(parts[2], NumberStyles.Float, inv, out double elevation)
                    && IsFinite(northing) && IsFinite(easting) && IsFinite(elevation))
                {
                    // The point is stored as X = easting, Y = northing, which reverses the file
                    // order.
                    points.Add(new SurveyPoint(easting, northing, elevation));
                }
            }
            return points;
        }

        private static bool IsFinite(double value) =>
            !double.IsNaN(value) && !double.IsInfinity(value);

        /// <summary>
        /// Builds a regular grid over the bounding box of the survey points.
        ///
        /// For each grid node, finds the nearest surveyed point by horizontal
        /// distance only and takes its elevation. No interpolation — with a sparse
        /// survey, IDW and planar methods extrapolate toward 0 instead of following
        /// the true contour. Nearest-neighbor stays close to the surveyed surface.
        /// </summary>
        public static TerrainGrid CreateGrid(
            IReadOnlyList<SurveyPoint> points,
            double gridSpacingM)
        {
            if (points == null) throw new ArgumentNullException(nameof(points));
            if (points.Count < 1) throw new ArgumentException("At least one point is required.", nameof(points));
            if (gridSpacingM <= 0) throw new ArgumentException("gridSpacingM must be > 0.", nameof(gridSpacingM));

            // Bounding box of the survey points — no padding. The grid origin
            // becomes (minX, minY).
            double x0 = double.MaxValue,  y0 = double.MaxValue;
            double x1 = double.MinValue,  y1 = double.MinValue;
            foreach (var p in points)
            {
                if (p.X < x0) x0 = p.X;  if (p.X > x1) x1 = p.X;
                if (p.Y < y0) y0 = p.Y;  if (p.Y > y1) y1 = p.Y;
            }
            // Single-point or collinear degenerate cases — expand to at least one cell.
            if (x0 >= x1 || y0 >= y1)
            {
                double pad = gridSpacingM;
                if (x0 >= x1) x1 = x0 + pad;
                if (y0 >= y1) y1 = y0 + pad;
            }

            // Step counts are rounded, so the real spacing can differ from gridSpacingM. Example:
            // a 23 m span at 5 m spacing gives 6 columns at 4.6 m.
            int cols = Math.Max(2, (int)Math.Round((x1 - x0) / gridSpacingM) + 1);
            int rows = Math.Max(2, (int)Math.Round((y1 - y0) / gridSpacingM) + 1);
            double xStep = cols > 1 ? (x1 - x0) / (cols - 1) : gridSpacingM;
            double yStep = rows > 1 ? (y1 - y0) / (rows - 1) : gridSpacingM;

            var elevations = new double[rows * cols];

            // Nearest-point lookup for each grid node. O(rows×cols×points);
            // no spatial index.
            for (int r = 0; r < rows; r++)
            {
                double gy = y0 + r * yStep;
                for (int c = 0; c < cols; c++)
                {
                    double gx = x0 + c * xStep;
                    double minDistSq = double.MaxValue;
                    double nearestZ  = 0.0;
                    foreach (var p in points)
                    {
                        double dx = p.X - gx, dy = p.Y - gy;
                        double dSq = dx * dx + dy * dy;
                        // Strict < means the first point listed wins when two are at equal
                        // distance. Duplicate points therefore resolve to the earlier one.
                        if (dSq < minDistSq) { minDistSq = dSq; nearestZ = p.Z; }
                    }
                    elevations[r * cols + c] = nearestZ;
                }
            }
            // The bounds are in survey units even though the fields are named metres. No
            // conversion is applied here.
            return new TerrainGrid(elevations, rows, cols, x0, x1, y0, y1);
        }

        /// <summary>
        /// Regular DEM grid:
        /// - <see cref="Elevations"/> is row-major, indexed as row*Cols + col.
        /// - <see cref="Rows"/> = max(2, round((YMaxM - YMinM) / spacing) + 1).
        /// - <see cref="Cols"/> = max(2, round((XMaxM - XMinM) / spacing) + 1).
        ///
        /// <para>
        /// Spacing in metres. X = easting (range = XMaxM - XMinM). Y = northing (range = YMaxM - YMinM).
        /// Elevation units are metres.
        /// </para>
        /// </summary>
        public sealed class TerrainGrid
        {
            public double[] Elevations { get; }
            public int Rows { get; }
            public int Cols { get; }
            public double XMinM { get; }
            public double XMaxM { get; }
            public double YMinM { get; }
            public double YMaxM { get; }

            public TerrainGrid(
                double[] elevations,
                int rows,
                int cols,
                double xMinM,
                double xMaxM,
                double yMinM,
                double yMaxM)
            {
                Elevations = elevations;
                Rows       = rows;
                Cols       = cols;
                XMinM      = xMinM;
                XMaxM      = xMaxM;
                YMinM      = yMinM;
                YMaxM      = yMaxM;
            }
        }
    }
}
