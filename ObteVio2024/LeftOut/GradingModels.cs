using System;
using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// Result of a cut-fill computation over a pad boundary.
    /// All volumes are in m^3 (cubic meters).
    /// </summary>
    public class CutFillResult
    {
        /// <summary>Cut volume in m^3 (terrain material removed). Always >= 0.</summary>
        public double CutVolumeM3 { get; set; }

        /// <summary>Fill volume in m^3 (terrain material added). Always >= 0.</summary>
        public double FillVolumeM3 { get; set; }

        /// <summary>Net = cut - fill. Positive means net cut, negative means net fill.</summary>
        public double NetVolumeM3 => CutVolumeM3 - FillVolumeM3;

        /// <summary>Number of grid cells sampled inside the boundary (for debugging).</summary>
        public int SampleCount { get; set; }

        /// <summary>Cell size in DU used for this calculation.</summary>
        public double CellSizeDu { get; set; }

        /// <summary>Proposed top-of-pad elevation in meters.</summary>
        public double ProposedElevationM { get; set; }
    }

    /// <summary>
    /// Calculator for cut/fill volumes over a flat pad at a fixed proposed elevation.
    /// Samples terrain elevations from a TerrainGridInterpolator.
    /// </summary>
    public static class GradingCalculator
    {
        /// <summary>
        /// Compute cut and fill volumes for a flat pad at the specified proposed elevation.
        /// Uses polygon boundary (in drawing units) to define the pad footprint.
        /// Samples terrain uniformly across the boundary using cell-size DU.
        /// </summary>
        /// <param name="interpolator">Terrain grid interpolator with elevation data (meters).</param>
        /// <param name="proposedElevM">Target pad top-of-surface elevation in meters.</param>
        /// <param name="boundaryDu">Polygon vertices defining pad footprint in drawing units (x, y).</param>
        /// <param name="metersPerUnit">Drawing unit to meter conversion factor (e.g., 1.0 for DU=M, 1000.0 for DU=km).</param>
        /// <param name="cellSizeDu">Sampling cell size in drawing units (DU). Smaller = finer detail but slower.</param>
        /// <returns>CutFillResult with cut/fill volumes in m^3.</returns>
        /// <exception cref="ArgumentNullException">interpolator is null.</exception>
        /// <exception cref="ArgumentException">boundaryDu is null or has fewer than 3 vertices, or cellSizeDu / metersPerUnit is not positive.</exception>
        public static CutFillResult ComputeFlat(
            TerrainGridInterpolator interpolator,
            double proposedElevM,
            IReadOnlyList<(double X, double Y)> boundaryDu,
            double metersPerUnit = 1.0,
            double cellSizeDu = 1.0)
        {
            // Every guard throws before the sampling loops run, so an invalid call never returns a
            // result with partial sums.
            if (interpolator == null) throw new ArgumentNullException(nameof(interpolator));
            if (boundaryDu == null || boundaryDu.Count < 3)
                throw new ArgumentException("Boundary must have at least 3 vertices.", nameof(boundaryDu));
            // A zero cell size would keep the loop variable from advancing, and a negative one
            // would make it run away from maxX, so both are rejected here.
            if (cellSizeDu <= 0)
                throw new ArgumentException("cellSizeDu must be > 0.", nameof(cellSizeDu));
            if (metersPerUnit <= 0)
                throw new ArgumentException("metersPerUnit must be > 0.", nameof(metersPerUnit));

            // Result object
            var result = new CutFillResult
            {
                CellSizeDu = cellSizeDu,
                ProposedElevationM = proposedElevM
            };

            // Cell area in m^2; V_cell = |Z_terrain - Z_proposed| * cellAreaM2
            double cellAreaM2 = cellSizeDu * metersPerUnit * (cellSizeDu * metersPerUnit);

            // Compute bounding box of boundary
            var (minX, minY, maxX, maxY) = GetBoundingBox(boundaryDu);

            // Sample grid cells within bounding box
            for (double x = minX + cellSizeDu * 0.5; x < maxX; x += cellSizeDu)
            {
                // Cell centres start half a cell in from the bounding-box edge and stop short of
                // the max edge. With a 0..20 box and a 1 DU cell, the centres run 0.5, 1.5 ...
                // 19.5, which gives 20 per axis.
                for (double y = minY + cellSizeDu * 0.5; y < maxY; y += cellSizeDu)
                {
                    // Check if cell center is inside polygon
                    if (!IsInsidePolygon(boundaryDu, x, y))
                        continue;

                    // Interpolate terrain elevation at this cell center
                    double? terrainZ = interpolator.InterpolateZ(x, y);
                    // Cells with no terrain value are skipped and are not counted. The volumes
                    // therefore cover only the part of the pad that has data, and SampleCount
                    // shows how much that was.
                    if (!terrainZ.HasValue)
                        continue; // No terrain data in this cell, skip

                    // Only cells that are inside the polygon and have terrain are counted.
                    // SampleCount * cellAreaM2 gives the area that was actually measured.
                    result.SampleCount++;

                    // Compute height difference: positive = terrain above proposed (cut), otherwise terrain at or below proposed (fill)
                    double dh = terrainZ.Value - proposedElevM;

                    // Accumulate volumes
                    if (dh > 0)
                    {
                        // Terrain is above proposed elevation: cut material
                        // Cut volume = dh * cellAreaM2
                        result.CutVolumeM3 += dh * cellAreaM2;
                    }
                    else
                    {
                        // Terrain is at or below proposed elevation: fill required
                        // Fill volume = |dh| * cellAreaM2
                        result.FillVolumeM3 += (-dh) * cellAreaM2;
                    }
                }
            }

            // When no cell centre falls inside the polygon, which can happen if the polygon is
            // smaller than one cell, the result has zero cut, zero fill and SampleCount 0, and no
            // exception is thrown.
            return result;
        }

        /// <summary>
        /// Compute cut and fill volumes for several flat pads, each given as a proposed elevation and a boundary polygon.
        /// Convenience wrapper that calls the polygon-based method for each pad.
        /// </summary>
        /// <param name="interpolator">Terrain grid interpolator with elevation data (meters).</param>
        /// <param name="pads">List of (proposed elevation, boundary polygon in drawing units) entries.</param>
        /// <param name="metersPerUnit">Drawing unit to meter conversion factor.</param>
        /// <param name="cellSizeDu">Sampling cell size in drawing units (DU).</param>
        /// <returns>List of CutFillResult objects, one per pad (in same order as input).</returns>
        /// <exception cref="ArgumentNullException">interpolator or pads is null.</exception>
        public static List<CutFillResult> ComputeFlatPerArea(
            TerrainGridInterpolator interpolator,
            IReadOnlyList<(double Elev, IReadOnlyList<(double X, double Y)> Boundary)> pads,
            double metersPerUnit = 1.0,
            double cellSizeDu = 1.0)
        {
            if (interpolator == null) throw new ArgumentNullException(nameof(interpolator));
            if (pads == null) throw new ArgumentNullException(nameof(pads));

            // Results are added in input order, so results[i] belongs to pads[i]. Each pad is
            // validated by ComputeFlat, and an invalid pad throws partway through the list.
            var results = new List<CutFillResult>(pads.Count);
            foreach ((double elev, IReadOnlyList<(double X, double Y)> boundary) pad in pads)
            {
                double elev = pad.elev;
                IReadOnlyList<(double X, double Y)> boundary = pad.boundary;
                var cf = ComputeFlat(interpolator, elev, boundary, metersPerUnit, cellSizeDu);
                results.Add(cf);
            }
            return results;
        }

        /// <summary>
        /// Find proposed elevation for balanced earthwork: cut ≈ fill.
        /// Bisects the terrain elevation range until |netVolume| is minimized.
        /// </summary>
        /// <param name="interpolator">Terrain grid interpolator.</param>
        /// <param name="boundaryDu">Pad polygon boundary in drawing units.</param>
        /// <param name="metersPerUnit">Drawing unit to meter factor.</param>
        /// <param name="cellSizeDu">Cell size in drawing units.</param>
        /// <param name="maxIterations">Maximum optimization iterations (default 30).</param>
        /// <returns>Proposed elevation (in meters) that minimizes net volume.</returns>
        /// <exception cref="ArgumentNullException">interpolator is null.</exception>
        /// <exception cref="ArgumentException">boundary parameters invalid.</exception>
        public static double FindBalancedElevation(
            TerrainGridInterpolator interpolator,
            IReadOnlyList<(double X, double Y)> boundaryDu,
            double metersPerUnit = 1.0,
            double cellSizeDu = 1.0,
            int maxIterations = 30)
        {
            if (interpolator == null) throw new ArgumentNullException(nameof(interpolator));
            if (boundaryDu == null || boundaryDu.Count < 3)
                throw new ArgumentException("Boundary must have at least 3 vertices.", nameof(boundaryDu));

            // Get elevation bounds to define search range
            var (minZ, maxZ) = interpolator.GetElevationRange();

            // Binary search for elevation that minimizes net volume
            double lowerBound = minZ;
            // The search range is the extent of the whole grid, not just the pad, so it always
            // contains the balance point of any pad that has terrain samples.
            double upperBound = maxZ;

            // Net volume falls as the test elevation rises, so bisection converges. Each iteration
            // runs a full ComputeFlat. With a 10 m range, halving down to under 1 mm takes about
            // 14 iterations.
            for (int iter = 0; iter < maxIterations; iter++)
            {
                double testElev = (lowerBound + upperBound) / 2.0;
                var result = ComputeFlat(interpolator, testElev, boundaryDu, metersPerUnit, cellSizeDu);

                // Net volume of exactly zero, which includes a pad with no samples, moves the
                // upper bound down. A pad with no terrain data therefore drifts toward minZ.
                if (result.NetVolumeM3 > 0)
                {
                    // Too much cut, raise proposed elevation
                    lowerBound = testElev;
                }
                else
                {
                    // Too much fill, drop proposed elevation
                    upperBound = testElev;
                }

                // Convergence threshold: 1 mm
                if (upperBound - lowerBound < 0.001)
                    break;
            }

            // The midpoint of the final bracket is returned. If maxIterations is reached before 1
            // mm, the bracket can still be wider than that.
            return (lowerBound + upperBound) / 2.0;
        }

        /// <summary>
        /// Find proposed elevation that guarantees minimum clearance above terrain.
        /// Returns max terrain elevation across all samples + clearanceM margin.
        /// </summary>
        /// <param name="interpolator">Terrain grid interpolator.</param>
        /// <param name="boundaryDu">Pad polygon boundary in drawing units.</param>
        /// <param name="clearanceM">Minimum clearance margin in meters (e.g., 0.30 m).</param>
        /// <param name="metersPerUnit">Drawing unit to meter factor.</param>
        /// <param name="cellSizeDu">Cell size in drawing units.</param>
        /// <returns>Proposed elevation in meters: max(terrain) + clearanceM.</returns>
        /// <exception cref="ArgumentNullException">interpolator is null.</exception>
        /// <exception cref="ArgumentException">boundary parameters invalid.</exception>
        /// <exception cref="InvalidOperationException">no terrain data found within boundary.</exception>
        public static double FindClearanceElevation(
            TerrainGridInterpolator interpolator,
            IReadOnlyList<(double X, double Y)> boundaryDu,
            double clearanceM,
            double metersPerUnit = 1.0,
            double cellSizeDu = 1.0)
        {
            if (interpolator == null) throw new ArgumentNullException(nameof(interpolator));
            if (boundaryDu == null || boundaryDu.Count < 3)
                throw new ArgumentException("Boundary must have at least 3 vertices.", nameof(boundaryDu));
            // These checks repeat those in ComputeFlat because this method samples the grid itself
            // and never calls ComputeFlat.
            if (cellSizeDu <= 0)
                throw new ArgumentException("cellSizeDu must be > 0.", nameof(cellSizeDu));
            if (metersPerUnit <= 0)
                throw new ArgumentException("metersPerUnit must be > 0.", nameof(metersPerUnit));

            var (minX, minY, maxX, maxY) = GetBoundingBox(boundaryDu);
            // This starts at double.MinValue so the first real sample always replaces it. The
            // sampleCount check further down stops the sentinel from ever being returned.
            double maxTerrainZ = double.MinValue;
            int sampleCount = 0;

            // Sample grid cells within boundary and find max terrain elevation
            for (double x = minX + cellSizeDu * 0.5; x < maxX; x += cellSizeDu)
            {
                // The sampling pattern matches ComputeFlat exactly, so the clearance maximum is
                // taken over the same cell centres that the volumes use.
                for (double y = minY + cellSizeDu * 0.5; y < maxY; y += cellSizeDu)
                {
                    if (!IsInsidePolygon(boundaryDu, x, y))
                        continue;

                    double? terrainZ = interpolator.InterpolateZ(x, y);
                    if (!terrainZ.HasValue)
                        continue;

                    if (terrainZ.Value > maxTerrainZ)
                        maxTerrainZ = terrainZ.Value;

                    sampleCount++;
                }
            }

            // Without this check the method would return double.MinValue + clearanceM, so it
            // throws instead.
            if (sampleCount == 0)
                throw new InvalidOperationException("No terrain data found within the boundary. " +
                    "Ensure LEAFTOPO covers this area before using Clearance mode.");

            // The clearance is added as given, and a negative clearanceM would put the pad below
            // the highest sample. With max terrain 101.8 m and 0.30 m clearance, this returns
            // 102.1 m.
            return maxTerrainZ + clearanceM;
        }

        /// <summary>
        /// Result of multi-pad cut-fill computation with per-pad breakdown.
        /// Captures per-pad results and aggregates totals across all pads.
        /// </summary>
        public class MultiPadCutFillReport
        {
            /// <summary>Per-pad ComputeFlat results, indexed by input order; each carries its CutFillResult and pad name.</summary>
            public List<(string Name, CutFillResult Result)> PerPad { get; } = new List<(string, CutFillResult)>();
            /// <summary>Sum of CutVolumeM3 across all pads (m^3).</summary>
            public double TotalCutVolumeM3 { get; set; }
            /// <summary>Sum of FillVolumeM3 across all pads.</summary>
            public double TotalFillVolumeM3 { get; set; }
            /// <summary>Sum of NetVolumeM3 (= Total cut - Total fill) across all pads.</summary>
            public double TotalNetVolumeM3 => TotalCutVolumeM3 - TotalFillVolumeM3;
            /// <summary>Sum of SampleCount across all pads (grand total grid cells sampled inside all boundaries combined).</summary>
            public int TotalSampleCount { get; set; }
        }

        /// <summary>
        /// Compute cut and fill volumes per pad with individual pad names preserved.
        /// Each result item 'i' matches the i-th input pad; grand totals are accumulated on the report.
        /// </summary>
        /// <param name="interpolator">Terrain grid interpolator with elevation data (meters).</param>
        /// <param name="pads">List of pads (name + proposed elevation + boundary polygon in drawing units).</param>
        /// <param name="metersPerUnit">Drawing unit to meter conversion factor (e.g., 1.0 for DU=M, 1000.0 for DU=km).</param>
        /// <param name="cellSizeDu">Sampling cell size in drawing units (DU).</param>
        /// <returns>Per-pad report preserving input order with per-pad CutFillResult and grand totals.</returns>
        /// <exception cref="ArgumentNullException">interpolator or pads is null.</exception>
        /// <exception cref="ArgumentException">A pad is null, a pad boundary has fewer than 3 vertices or cellSizeDu is not positive.</exception>
        public static MultiPadCutFillReport ComputeFlatPerPad(
            TerrainGridInterpolator interpolator,
            IEnumerable<PadSpec> pads,
            double metersPerUnit = 1.0,
            double cellSizeDu = 1.0)
        {
            if (interpolator is null) throw new ArgumentNullException(nameof(interpolator));
            if (pads is null) throw new ArgumentNullException(nameof(pads));

            var report = new MultiPadCutFillReport();

            foreach (PadSpec pad in pads)
            {
                // A null pad stops the whole report. Results already added for earlier pads stay
                // in the report object, but that object is never returned.
                if (pad is null)
                    throw new ArgumentException("Pad entries must not be null.", nameof(pads));
                // Delegate validation (>= 3 boundary vertices, cellSizeDu > 0, etc.) to ComputeFlat.
                CutFillResult cf = ComputeFlat(interpolator, pad.ProposedElevationM, pad.BoundaryDu, metersPerUnit, cellSizeDu);
                // A null name is stored as an empty string, so the CSV writer never gets a null
                // name.
                report.PerPad.Add((pad.Name ?? string.Empty, cf));
                report.TotalCutVolumeM3 += cf.CutVolumeM3;
                report.TotalFillVolumeM3 += cf.FillVolumeM3;
                report.TotalSampleCount += cf.SampleCount;
            }

            return report;
        }

        /// <summary>Single-pad input specification (drawing units / meters).</summary>
        public class PadSpec
        {
            /// <summary>Pad name (used to key per-pad results; defaults to empty when not supplied).</summary>
            public string Name { get; set; } = string.Empty;
            /// <summary>Pad boundary polygon as drawing-unit (X, Y) vertices (>= 3 required).</summary>
            public IReadOnlyList<(double X, double Y)> BoundaryDu { get; set; }
            /// <summary>Proposed top-of-pad elevation in meters.</summary>
            public double ProposedElevationM { get; set; }
        }

        /// <summary>
        /// Get bounding box of polygon in real coordinates.
        /// </summary>
        private static (double minX, double minY, double maxX, double maxY) GetBoundingBox(
            IReadOnlyList<(double X, double Y)> poly)
        {
            // The sentinels are overwritten by the first vertex. An empty polygon would return an
            // inverted box, but every caller requires at least 3 vertices first.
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
        /// Check if a real coordinate point is inside a polygon.
        /// Uses the ray-casting algorithm (point-in-polygon test).
        /// </summary>
        public static bool IsInsidePolygon(IReadOnlyList<(double X, double Y)> poly, double px, double py)
        {
            int n = poly.Count;
            bool inside = false;

            // j trails i by one position and wraps to the last vertex, so the closing edge from
            // the last vertex back to the first is always tested.
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                double xi = poly[i].X, yi = poly[i].Y;
                double xj = poly[j].X, yj = poly[j].Y;

                // The strict > on both ends makes a vertex count only once when a ray passes
                // through it. The division cannot hit a horizontal edge, because the first
                // condition is false when yi == yj.
                bool intersect = (yi > py) != (yj > py) &&
                                 px < (xj - xi) * (py - yi) / (yj - yi) + xi;

                if (intersect)
                    inside = !inside;
            }

            return inside;
        }
    }
}
