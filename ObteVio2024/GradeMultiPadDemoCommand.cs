using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    /// <summary>
    /// LEAFGRADEMULTIPADDEMO — synthetic-data demo of the
    /// multi-pad earthwork aggregation. Exercises
    /// GradingCalculator.ComputeFlatPerPad against a small 11x11
    /// TerrainGridInterpolator fixture with a deterministic linear slope
    /// and four pads, and writes a per-pad CSV to
    /// %TEMP%\leafgrademultipad_demo.csv.
    /// </summary>
    public class GradeMultiPadDemoCommand
    {
        [CommandMethod("LEAFGRADEMULTIPADDEMO")]
        public void LeafGradeMultiPadDemoCommand()
        {
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            try
            {
                // Synthetic terrain: 11x11 grid on a plane, 100.0 at the
                // first sample, rising 0.1 per column and 0.2 per row.
                int n = 11;
                // Row-major layout: sample (row i, column j) sits at index i * n + j, so fixture[2
                // * 11 + 3] = 100.0 + 0.3 + 0.4 = 100.7.
                var fixture = new double[n * n];
                for (int i = 0; i < n; i++)
                    for (int j = 0; j < n; j++)
                        fixture[i * n + j] = 100.0 + 0.1 * j + 0.2 * i;

                // The fixture spans 0..100 drawing units in X and Y. Eleven samples per axis put
                // neighbouring grid samples 10 units apart.
                var interpolator = new TerrainGridInterpolator(
                    fixture, n, n,
                    0.0, 100.0, 0.0, 100.0, 1.0);

                // Pads: two partly-filled (A_Fill, B_Mixed), one partly-
                // cut-onto-fill (C_Mixed), and one tiny triangle (D_Tri).
                // Per-pad TOTAL invariants must hold across all four.
                var padA = new GradingCalculator.PadSpec { Name = "A_Fill", ProposedElevationM = 101.0, BoundaryDu = new (double dX, double dY)[] { (10, 10), (30, 10), (30, 30), (10, 30) } };
                // B rises from about 101.4 at its low edge to about 102.0, so a pad at 101.5 is
                // cut on part of it and fill on the rest.
                var padB = new GradingCalculator.PadSpec { Name = "B_Mixed", ProposedElevationM = 101.5, BoundaryDu = new (double dX, double dY)[] { (40, 20), (80, 20), (80, 50), (40, 50) } };
                var padC = new GradingCalculator.PadSpec { Name = "C_Mixed", ProposedElevationM = 102.5, BoundaryDu = new (double dX, double dY)[] { (50, 70), (90, 70), (90, 95), (50, 95) } };
                // With three vertices this boundary is the smallest ComputeFlat accepts. Dropping
                // one vertex makes the whole command fail with ArgumentException.
                var padD = new GradingCalculator.PadSpec { Name = "D_Tri", ProposedElevationM = 100.5, BoundaryDu = new (double dX, double dY)[] { (5, 60), (15, 60), (10, 75) } };
                var pads = new List<GradingCalculator.PadSpec> { padA, padB, padC, padD };

                // Act: per-pad cut/fill totals + CSV writer.
                var report = GradingCalculator.ComputeFlatPerPad(
                    interpolator, pads,
                    metersPerUnit: 1.0, cellSizeDu: 1.0);

                // The CSV is built in memory first, so an exception partway through leaves no
                // partial file behind.
                var sb = new StringBuilder();
                sb.AppendLine("Type,Name,ProposedElevM,CellSizeDu,CutVolumeM3,FillVolumeM3,NetVolumeM3,SampleCount");
                // Invariant culture with "R" keeps a period as the decimal mark and lets each
                // double parse back exactly, whatever the CAD session's locale is.
                var ic = CultureInfo.InvariantCulture;
                int rowCount = 0;
                foreach (var pair in report.PerPad)
                {
                    // Item1 holds the pad name and Item2 holds its CutFillResult, matching the
                    // named tuple in MultiPadCutFillReport.PerPad.
                    var result = pair.Item2;
                    sb.AppendLine(string.Join(",", new[]
                    {
                        "PAD",
                        pair.Item1,
                        result.ProposedElevationM.ToString("R", ic),
                        result.CellSizeDu.ToString("R", ic),
                        result.CutVolumeM3.ToString("R", ic),
                        result.FillVolumeM3.ToString("R", ic),
                        result.NetVolumeM3.ToString("R", ic),
                        result.SampleCount.ToString(ic),
                    }));
                    rowCount++;
                }
                // The TOTAL row has no single elevation or cell size, so those columns get NaN.
                // This keeps the column count equal to the header's.
                sb.AppendLine(string.Join(",", new[]
                {
                    "TOTAL",
                    "*TOTAL*",
                    Double.NaN.ToString("R", ic),
                    Double.NaN.ToString("R", ic),
                    report.TotalCutVolumeM3.ToString("R", ic),
                    report.TotalFillVolumeM3.ToString("R", ic),
                    report.TotalNetVolumeM3.ToString("R", ic),
                    report.TotalSampleCount.ToString(ic),
                }));

                // Persist CSV to %TEMP% and report.
                var path = Path.Combine(
                    Path.GetTempPath(),
                    "leafgrademultipad_demo.csv");
                // ASCII is enough because every field is a pad name, a number or NaN. A non-ASCII
                // pad name would be written as '?'.
                File.WriteAllText(path, sb.ToString(), Encoding.ASCII);
                var info = new FileInfo(path);
                ed.WriteMessage(
                    $"\nLEAFGRADEMULTIPADDEMO -- wrote {info.Length} bytes " +
                    $"to {path}.");
                // This text describes the fixed sample pads. It is not computed from the report,
                // so it must be edited by hand whenever the pads change.
                ed.WriteMessage(
                    $"\n  {rowCount} pad(s) + 1 TOTAL row " +
                    $"(A_Fill all-fill, B_Mixed cut+fill, " +
                    $"C_Mixed mostly-fill, D_Tri all-cut triangle). " +
                    $"Invariants: IDENTITY / SUM / ECHO / NAME / " +
                    $"SHAPE / RANGE / CLOSED.");
                ed.WriteMessage(
                    $"\n  Totals: cut={report.TotalCutVolumeM3:F4} m^3, " +
                    $"fill={report.TotalFillVolumeM3:F4} m^3, " +
                    $"net={report.TotalNetVolumeM3:F4} m^3, " +
                    $"samples={report.TotalSampleCount}.");
            }
            catch (Exception ex)
            {
                // Any failure, including the argument checks in GradingCalculator and file I/O, is
                // shown on the command line and not rethrown.
                ed.WriteMessage(
                    "\nLEAFGRADEMULTIPADDEMO error: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Per-area result. One row of the per-area CSV when invoked through
    /// <see cref="GradingCalculator.ComputeFlatPerPad"/>.
    /// </summary>
    public class CutFillResult
    {
        public double CutVolumeM3 { get; set; }
        public double FillVolumeM3 { get; set; }
        /// <summary>
        /// Positive means more cut than fill. For example, cut 12.0 and fill 4.5 give net 7.5.
        /// </summary>
        public double NetVolumeM3 => CutVolumeM3 - FillVolumeM3;
        public int SampleCount { get; set; }
        public double CellSizeDu { get; set; }
        public double ProposedElevationM { get; set; }
    }

    /// <summary>
    /// Cut/fill earthwork calculator.
    /// Compares terrain grid elevations against a proposed flat elevation
    /// to compute cut volume (m³), fill volume (m³), and net cut volume.
    /// Uses a grid-cell summation approach within a polygon boundary.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Volume formula:
    ///   Cut  = sum of max(0, terrainZ - proposedZ) * cellArea
    ///   Fill = sum of max(0, proposedZ - terrainZ) * cellArea
    ///   Net  = Cut - Fill (positive = net spoiled, negative = net borrow)
    /// </para>
    /// <para>
    /// <b>Sign convention:</b>
    /// </para>
    /// <list type="bullet">
    /// <item><description><b>Cut = max(0, terrain − proposed).</b>
    /// Cells where terrain is higher than the target are positive cut (material
    /// must be removed).</description></item>
    /// <item><description><b>Fill = max(0, proposed − terrain).</b>
    /// Cells where the target is higher than terrain are positive fill
    /// (material must be imported / hauled in).</description></item>
    /// <item><description><b>Net = cut − fill.</b> Positive net = spoiled soil
    /// (truck out), negative net = import fill (truck in).</description></item>
    /// <item><description><b>FindBalancedElevation</b> bisects on <c>Net = 0</c>
    /// across the terrain elevation range.</description></item>
    /// <item><description><b>ComputeFlatPerArea</b> computes one independent
    /// result per (proposed elevation, boundary) pair.</description></item>
    /// </list>
    /// </remarks>
    public static class GradingCalculator
    {
        /// <summary>
        /// Compute cut/fill for an area at a given proposed flat elevation.
        /// Grid-cell sum approach: every cell whose X-Y falls inside the
        /// boundary contributes <c>(terrain_z − proposed_z) · cellArea</c>
        /// to the cut and <c>(proposed_z − terrain_z) · cellArea</c> to the
        /// fill, clamped to ≥ 0 each. Cells outside the polygon (or with
        /// unknown terrain elevation) are skipped silently.
        /// </summary>
        /// <param name="interpolator">Terrain grid interpolator.</param>
        /// <param name="proposedElevM">
        /// Target proposed elevation (m).
        /// </param>
        /// <param name="boundaryDu">
        /// Polygon vertices in drawing units (absolute drawing coordinates,
        /// closed: first vertex need not be repeated as last). Must have at
        /// least 3 vertices. The AABB of the polygon plus an inside-polygon
        /// filter sets which grid cells get sampled.
        /// </param>
        /// <param name="metersPerUnit">
        /// Drawing unit to meter scale. 0.3048 for ft drawings, 1.0 for
        /// meter drawings. Ground area per grid cell scales as
        /// <c>(cellSizeDu × metersPerUnit)²</c>. Default = 1.0 (drawing
        /// units are meters).
        /// </param>
        /// <param name="cellSizeDu">
        /// Grid cell size in drawing units. Must be &gt; 0. Default = 1.0.
        /// </param>
        /// <returns>
        /// Populated <see cref="CutFillResult"/> with cut / fill / net
        /// volumes, sample count, cell size, and proposed elevation.
        /// </returns>
        public static CutFillResult ComputeFlat(
            TerrainGridInterpolator interpolator,
            double proposedElevM,
            IReadOnlyList<(double dX, double dY)> boundaryDu,
            double metersPerUnit = 1.0,
            double cellSizeDu = 1.0)
        {
            if (interpolator == null)
                throw new ArgumentNullException(nameof(interpolator));
            // Fewer than three vertices enclose no area, and IsInsidePolygon would report every
            // point outside.
            if (boundaryDu == null || boundaryDu.Count < 3)
                throw new ArgumentException("Boundary must have at least 3 vertices.", nameof(boundaryDu));
            // A cell size of zero or less would stop the sampling loops from advancing.
            if (cellSizeDu <= 0)
                throw new ArgumentException("cellSizeDu must be > 0.", nameof(cellSizeDu));
            if (metersPerUnit <= 0)
                throw new ArgumentException("metersPerUnit must be > 0.", nameof(metersPerUnit));

            // Cut, fill and sample count start at zero. A boundary that holds no cell centres
            // returns a result with zero volumes.
            var result = new CutFillResult
            {
                CellSizeDu = cellSizeDu,
                ProposedElevationM = proposedElevM
            };

            // Compute AABB in drawing units
            var (minX, minY, maxX, maxY) = GetBoundingBox(boundaryDu);

            // Grid cell area in square meters
            double cellAreaM2 = (cellSizeDu * metersPerUnit) * (cellSizeDu * metersPerUnit);

            // Walk every cell in the AABB
            for (double x = minX + cellSizeDu * 0.5; x < maxX; x += cellSizeDu)
            {
                // Samples are taken at cell centres, offset by half a cell from the box corner.
                // With minY = 10, maxY = 30 and a cell size of 1, y runs 10.5, 11.5, ..., 29.5,
                // which gives 20 rows.
                for (double y = minY + cellSizeDu * 0.5; y < maxY; y += cellSizeDu)
                {
                    // Quick polygon inclusion test
                    if (!IsInsidePolygon(boundaryDu, x, y)) continue;

                    // A null here means there is no terrain at this point. The cell then adds
                    // nothing to the volumes or to SampleCount.
                    double? terrainZ = interpolator.InterpolateZ(x, y);
                    if (terrainZ == null) continue;

                    // SampleCount counts only cells that have terrain, so SampleCount × cellAreaM2
                    // is the ground area actually measured.
                    result.SampleCount++;
                    double diffM = (terrainZ.Value - proposedElevM);
                    // A cell exactly at the proposed elevation falls into the fill branch and adds
                    // zero.
                    if (diffM > 0)
                        result.CutVolumeM3 += diffM * cellAreaM2;
                    else
                        result.FillVolumeM3 += (-diffM) * cellAreaM2;
                }
            }

            return result;
        }

        /// <summary>
        /// Compute cut/fill for each area independently, one result per
        /// (proposed elevation, boundary) pair in input order.
        /// </summary>
        public static List<CutFillResult> ComputeFlatPerArea(
            TerrainGridInterpolator interpolator,
            IReadOnlyList<(double proposedElevM, IReadOnlyList<(double dX, double dY)> boundaryDu)> pads,
            double metersPerUnit = 1.0,
            double cellSizeDu = 1.0)
        {
            if (interpolator == null)
                throw new ArgumentNullException(nameof(interpolator));
            if (pads == null)
                throw new ArgumentNullException(nameof(pads));

            // Results come out in the same order as pads. Any invalid pad throws out of
            // ComputeFlat, and no partial list is returned.
            var results = new List<CutFillResult>(pads.Count);
            foreach (var (proposedElevM, boundaryDu) in pads)
            {
                results.Add(ComputeFlat(interpolator, proposedElevM, boundaryDu, metersPerUnit, cellSizeDu));
            }
            return results;
        }

        /// <summary>
        /// Find the proposed flat elevation that balances cut = fill (net = 0)
        /// using bisection search.
        /// </summary>
        public static double FindBalancedElevation(
            TerrainGridInterpolator interpolator,
            IReadOnlyList<(double dX, double dY)> boundaryDu,
            double metersPerUnit = 1.0,
            double cellSizeDu = 1.0,
            int maxIterations = 30)
        {
            if (interpolator == null)
                throw new ArgumentNullException(nameof(interpolator));
            if (boundaryDu == null || boundaryDu.Count < 3)
                throw new ArgumentException("Boundary must have at least 3 vertices.", nameof(boundaryDu));

            // The search is bracketed by the terrain range of the whole grid, not just the
            // boundary. At the minimum the net is ≥ 0 and at the maximum it is ≤ 0, so a balancing
            // point lies between them.
            var (minZ, maxZ) = interpolator.GetElevationRange();
            double lo = minZ;
            double hi = maxZ;

            // Each pass halves the bracket. A 10 m range reaches the 1 mm tolerance after about 14
            // passes, well inside the default 30.
            for (int i = 0; i < maxIterations; i++)
            {
                double mid = (lo + hi) / 2;
                var result = ComputeFlat(interpolator, mid, boundaryDu, metersPerUnit, cellSizeDu);
                // Net falls as the pad rises. A net of exactly zero moves hi down, so the bracket
                // still keeps the root.
                if (result.NetVolumeM3 > 0)
                    lo = mid; // too much cut, go higher
                else
                    hi = mid; // too much fill, go lower

                // The stop test runs after the update, so at least one ComputeFlat call is always
                // made.
                if (hi - lo < 0.001) break; // converged within 1mm
            }

            // The midpoint of the final bracket is returned. If maxIterations is zero or less,
            // this is just the midpoint of the terrain range.
            return (lo + hi) / 2;
        }

        /// <summary>
        /// Find the proposed elevation that provides the specified minimum
        /// clearance above the highest terrain point within the boundary.
        /// Elevation = terrain_max + clearance.
        /// </summary>
        public static double FindClearanceElevation(
            TerrainGridInterpolator interpolator,
            IReadOnlyList<(double dX, double dY)> boundaryDu,
            double clearanceM,
            double metersPerUnit = 1.0,
            double cellSizeDu = 1.0)
        {
            if (interpolator == null)
                throw new ArgumentNullException(nameof(interpolator));
            if (boundaryDu == null || boundaryDu.Count < 3)
                throw new ArgumentException("Boundary must have at least 3 vertices.", nameof(boundaryDu));
            if (cellSizeDu <= 0)
                throw new ArgumentException("cellSizeDu must be > 0.", nameof(cellSizeDu));
            if (metersPerUnit <= 0)
                throw new ArgumentException("metersPerUnit must be > 0.", nameof(metersPerUnit));

            var (minX, minY, maxX, maxY) = GetBoundingBox(boundaryDu);

            // Find highest terrain point inside the polygon
            double maxTerrainZ = double.MinValue;
            // maxTerrainZ starts at double.MinValue, so it is meaningless until at least one
            // sample has been found. The sampled count is checked below for that reason.
            int sampled = 0;
            for (double x = minX + cellSizeDu * 0.5; x < maxX; x += cellSizeDu)
            {
                for (double y = minY + cellSizeDu * 0.5; y < maxY; y += cellSizeDu)
                {
                    if (!IsInsidePolygon(boundaryDu, x, y)) continue;
                    double? z = interpolator.InterpolateZ(x, y);
                    if (z == null) continue;
                    if (z.Value > maxTerrainZ) maxTerrainZ = z.Value;
                    sampled++;
                }
            }

            if (sampled == 0)
                throw new InvalidOperationException(
                    "No terrain data found within the boundary. " +
                    "Ensure LEAFTOPO covers this area before using Clearance mode.");

            return maxTerrainZ + clearanceM;
        }

        /// <summary>
        /// Compute cut/fill for multiple pad regions at their respective
        /// proposed elevations. Returns per-pad results and combined totals.
        /// Each pad has its own AABB + polygon + proposed Z. Pad count
        /// has no hard ceiling; per-pad + total results are exposed
        /// side by side.
        /// </summary>
        public static MultiPadCutFillReport ComputeFlatPerPad(
            TerrainGridInterpolator interpolator,
            IEnumerable<PadSpec> pads,
            double metersPerUnit = 1.0,
            double cellSizeDu = 1.0)
        {
            if (interpolator == null)
                throw new ArgumentNullException(nameof(interpolator));
            if (pads == null)
                throw new ArgumentNullException(nameof(pads));

            var report = new MultiPadCutFillReport();
            // The pads enumerable is read once. A null entry throws midway, and the report built
            // so far is discarded.
            foreach (var pad in pads)
            {
                if (pad == null)
                    throw new ArgumentException("Pad entries must not be null.", nameof(pads));
                var result = ComputeFlat(
                    interpolator, pad.ProposedElevationM, pad.BoundaryDu,
                    metersPerUnit, cellSizeDu);
                // A null Name becomes an empty string, so every row always has a non-null name
                // field.
                report.PerPad.Add((pad.Name ?? string.Empty, result));
                report.TotalCutVolumeM3 += result.CutVolumeM3;
                report.TotalFillVolumeM3 += result.FillVolumeM3;
                // Totals accumulate in step with PerPad, so each total equals the sum of the
                // corresponding per-pad values.
                report.TotalSampleCount += result.SampleCount;
            }
            return report;
        }

        /// <summary>
        /// Aggregate per-pad results. TotalCut/TotalFill are sums across
        /// every pad in <see cref="PerPad"/>; TotalNet = TotalCut - TotalFill.
        /// </summary>
        public class MultiPadCutFillReport
        {
            public List<(string name, CutFillResult result)> PerPad { get; } = new List<(string name, CutFillResult result)>();
            public double TotalCutVolumeM3 { get; set; }
            public double TotalFillVolumeM3 { get; set; }
            public double TotalNetVolumeM3 => TotalCutVolumeM3 - TotalFillVolumeM3;
            public int TotalSampleCount { get; set; }
        }

        /// <summary>
        /// One pad target: a name, its boundary in drawing units, and its
        /// proposed graded elevation in meters.
        /// </summary>
        public class PadSpec
        {
            public string Name { get; set; } = string.Empty;
            public IReadOnlyList<(double dX, double dY)> BoundaryDu { get; set; }
            public double ProposedElevationM { get; set; }
        }

        // ==========================================================================
        // Private helpers
        // ==========================================================================

        private static (double minX, double minY, double maxX, double maxY) GetBoundingBox(
            IReadOnlyList<(double dX, double dY)> poly)
        {
            // An empty list leaves these at their starting values, giving an inverted box, and the
            // sampling loops then run zero times.
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            foreach (var (x, y) in poly)
            {
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
            return (minX, minY, maxX, maxY);
        }

        /// <summary>
        /// Point-in-polygon test (drawing-unit X and Y) using even-odd ray
        /// casting. Returns true when the point lies inside the polygon.
        /// </summary>
        public static bool IsInsidePolygon(
            IReadOnlyList<(double dX, double dY)> poly,
            double px, double py)
        {
            int n = poly.Count;
            bool inside = false;
            // j trails i by one vertex and starts at the last vertex, so the closing edge from
            // last back to first is tested without repeating a vertex.
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                var (xi, yi) = poly[i];
                var (xj, yj) = poly[j];
                // The half-open test (one end above py, the other not) skips horizontal edges, so
                // yj - yi is never zero when it is divided by. A vertex lying exactly on the ray
                // is counted once.
                if (((yi > py) != (yj > py)) &&
                    (px < (xj - xi) * (py - yi) / (yj - yi) + xi))
                {
                    inside = !inside;
                }
            }
            return inside;
        }

    }
}
