/*
 * Builds a height raster of a site and runs a ray-cast shade calculation for panel sample points
 * over it. Run sizes the grid from the terrain extents, or, when there is no terrain, from the
 * panel, vegetation and fence points padded by a quarter of the maximum ray length. It fills cells
 * from terrain, then only raises them with vegetation canopy tops and fence tops. Next it places
 * panel samples, builds the sun angle grid, tries the GPU engine and falls back to the CPU engine.
 * Finally it copies per-panel shade, per-angle sun positions, grid size and timings into a
 * ShadeSceneResult. Run also writes Terrain and MetersPerUnit onto the caller's vegetation and
 * fence requests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ObteVio.Shading {
    /// <summary>Mixed scene for the shade heatmap (panels + vegetation + fences + terrain).</summary>
    public sealed class ShadeSceneRequest {
        public List<double[]> Panels { get; set; }
        public double PanelClearanceFeet { get; set; } = 4.921259842519685; // 1.5 m
        /// <summary>
        /// Values at or below 1e-12 are treated as 1.0 in Run.
        /// </summary>
        public double MetersPerUnit { get; set; } = 0.3048;
        public VegetationTerrainGrid Terrain { get; set; }
        public double FlatBaseZ { get; set; }
        /// <summary>
        /// If this is 0.1 or less, Run uses a cell size of 10 drawing units, not 10 feet.
        /// </summary>
        public double CellFeet { get; set; } = 10.0;
        public double AzimuthStepDeg { get; set; } = 10.0;
        public double AltitudeStepDeg { get; set; } = 10.0; // elevation above horizon, 5–85°
        /// <summary>
        /// Ray march step and maximum ray reach, both in feet. Run converts them to drawing units
        /// with 0.3048 / MetersPerUnit.
        /// </summary>
        public double RayStepFeet { get; set; } = 3.280839895013123;
        public double MaxRayFeet { get; set; } = 1312.3359580052493;
        public VegetationMeshRequest Vegetation { get; set; }
        public FenceMeshRequest Fences { get; set; }
        public bool UseGpu { get; set; } = true;
        /// <summary>
        /// Passed only to the CPU engine.
        /// </summary>
        public int MaxWorkers { get; set; }
    }

    public sealed class ShadeSceneResult {
        public int PanelCount { get; set; }
        public int AngleCount { get; set; }
        /// <summary>
        /// Indexed by position among the accepted panel samples. Null or short entries in Panels
        /// are skipped, so index i here may not be index i in Panels.
        /// </summary>
        public double[] PanelShade { get; set; }
        public double[] ArrayAverageByAngle { get; set; }
        public double[] AngleAzimuthDeg { get; set; }
        public double[] AngleAltitudeDeg { get; set; }
        public double ArrayShadeWeighted { get; set; }
        public List<double[]> PanelsOut { get; set; }      // [x,y,z,shade]
        public int SurfaceRows { get; set; }
        public int SurfaceCols { get; set; }
        public double SurfaceCellDu { get; set; }
        public int VegRegions { get; set; }
        public int FenceSegments { get; set; }
        public double SurfaceBuildMs { get; set; }
        public double RayCastMs { get; set; }
        public string Engine { get; set; }
        /// <summary>
        /// Set only when UseGpu is true and the GPU attempt fails. Engine is then "cpu".
        /// </summary>
        public string GpuFailureReason { get; set; }
        public bool UsedTerrainGrid { get; set; }
        public List<string> Warnings { get; set; } = new List<string>();
    }

    public static class ShadeSceneBuilder {
        private const double FeetToMeters = 0.3048;

        /// <summary>
        /// With no panels, only a warning is added, and all arrays and counts keep their defaults
        /// (null or 0).
        /// </summary>
        public static ShadeSceneResult Run(ShadeSceneRequest req) {
            var res = new ShadeSceneResult();
            if (req?.Panels == null || req.Panels.Count == 0) {
                res.Warnings.Add("No panel samples supplied.");
                return res;
            }

            double mpu = req.MetersPerUnit > 1e-12 ? req.MetersPerUnit : 1.0;
            // For example, with 4.921 ft and MetersPerUnit 0.3048 the clearance is 1.5 m, which is
            // 4.921 drawing units.
            double clearanceDu = req.PanelClearanceFeet * FeetToMeters / mpu;
            IShadeTerrain terrain = ShadeTerrain.GridOrFlat(req.Terrain, req.FlatBaseZ);
            res.UsedTerrainGrid = terrain is GridShadeTerrain;

            var sw = Stopwatch.StartNew();
            // For example, 10 ft gives 10 units when MetersPerUnit is 0.3048, and 3.048 units when
            // it is 1.0.
            double cell = req.CellFeet > 0.1 ? req.CellFeet * FeetToMeters / mpu : 10.0;

            // Grid bounds from terrain + points
            double x0 = double.PositiveInfinity, y0 = double.PositiveInfinity;
            double x1 = double.NegativeInfinity, y1 = double.NegativeInfinity;
            // Grows the running bounding box to include one point. It is used only when there is
            // no terrain grid.
            void Ext(double px, double py) {
                if (px < x0) x0 = px;
                if (px > x1) x1 = px;
                if (py < y0) y0 = py;
                if (py > y1) y1 = py;
            }
            // With a terrain grid, its extents alone define the raster. Vegetation and fence
            // geometry outside them is clipped when cells are indexed later.
            if (req.Terrain != null) {
                x0 = req.Terrain.MinX;
                y0 = req.Terrain.MinY;
                x1 = req.Terrain.MaxX;
                y1 = req.Terrain.MaxY;
            } else {
                foreach (var p in req.Panels) Ext(p[0], p[1]);
                foreach (var r in req.Vegetation?.Regions ?? new List<VegetationRegionInput>())
                    foreach (var pt in r.Pts ?? new List<double[]>()) Ext(pt[0], pt[1]);
                foreach (var f in req.Fences?.Runs ?? new List<FenceRunInput>())
                    foreach (var pt in f.Pts ?? new List<double[]>()) Ext(pt[0], pt[1]);
                // Padding gives rays room beyond the outermost obstacles. With the default 1312.34
                // ft and MetersPerUnit 1.0: 1312.34 × 0.3048 = 400, and × 0.25 = 100 units on each
                // side.
                double pad = req.MaxRayFeet * FeetToMeters / mpu * 0.25;
                x0 -= pad; y0 -= pad; x1 += pad; y1 += pad;
            }

            // Cells are grid nodes, not areas. A width of 95 with cell 10 gives ceil(9.5) + 1 = 11
            // columns, spanning 0..100. The minimum of 2 ensures bilinear lookup always has a
            // neighbour.
            int cols = Math.Max(2, (int)Math.Ceiling((x1 - x0) / cell) + 1);
            int rows = Math.Max(2, (int)Math.Ceiling((y1 - y0) / cell) + 1);
            // Row-major storage: node (r, c) sits at index r*cols + c and lies at (x0 + c*cell, y0
            // + r*cell).
            var grid = new RasterSurface {
                Z = new double[rows * cols],
                Rows = rows,
                Cols = cols,
                X0 = x0,
                Y0 = y0,
                Cell = cell
            };
            for (int r = 0; r < rows; r++) {
                double y = y0 + r * cell;
                // Nodes where the terrain has no height stay NaN. RasterSurface.InterpolateZ
                // returns null around them.
                for (int c = 0; c < cols; c++)
                    grid.Z[r * cols + c] = terrain.ZAt(x0 + c * cell, y) ?? double.NaN;
            }

            if (req.Vegetation != null) {
                // This mutates the caller's vegetation request. Explicit settings there are kept,
                // and only a missing terrain is filled.
                req.Vegetation.Terrain = req.Vegetation.Terrain ?? req.Terrain;
                req.Vegetation.MetersPerUnit = mpu;
                var vegRegions = VegetationMeshBuilder.PrepareSurfaceRegions(req.Vegetation);
                res.VegRegions = vegRegions.Count;
                foreach (var region in vegRegions) {
                    double minRx = double.PositiveInfinity, minCy = double.PositiveInfinity;
                    double maxRx = double.NegativeInfinity, maxCy = double.NegativeInfinity;
                    foreach (var p in region.Pts) {
                        if (p[0] < minRx) minRx = p[0];
                        if (p[0] > maxRx) maxRx = p[0];
                        if (p[1] < minCy) minCy = p[1];
                        if (p[1] > maxCy) maxCy = p[1];
                    }
                    // The polygon's bounding box is turned into node indexes. The +1 takes in the
                    // node just past a partial cell, and the Min and Max calls keep indexes on the
                    // grid.
                    int cMin = Math.Max(0, (int)((minRx - x0) / cell));
                    int cMax = Math.Min(cols - 1, (int)((maxRx - x0) / cell) + 1);
                    int rMin = Math.Max(0, (int)((minCy - y0) / cell));
                    int rMax = Math.Min(rows - 1, (int)((maxCy - y0) / cell) + 1);
                    for (int r = rMin; r <= rMax; r++) {
                        double y = y0 + r * cell;
                        for (int c = cMin; c <= cMax; c++) {
                            double x = x0 + c * cell;
                            // Only nodes whose position lies inside the region polygon are raised.
                            if (!PointInPolygon(region.Pts, x, y)) continue;
                            double dz = InterpolateHeight(region, x, y);
                            // A NaN node gets its base from a fresh terrain lookup, and 0 if that
                            // fails. Otherwise the canopy sits on the existing cell value, which
                            // may already include an earlier region.
                            double baseZ = double.IsNaN(grid.Z[r * cols + c]) ? (terrain.ZAt(x, y) ?? 0) : grid.Z[r * cols + c];
                            double top = baseZ + dz;
                            // Keeping the maximum makes overlapping regions and fences combine as
                            // the tallest obstacle, regardless of processing order.
                            if (double.IsNaN(grid.Z[r * cols + c]) || top > grid.Z[r * cols + c])
                                grid.Z[r * cols + c] = top;
                        }
                    }
                }
            }

            if (req.Fences != null) {
                req.Fences.Terrain = req.Fences.Terrain ?? req.Terrain;
                req.Fences.MetersPerUnit = mpu;
                var fenceMesh = FenceMeshBuilder.Build(req.Fences);
                res.FenceSegments = fenceMesh.Segments;
                foreach (var seg in fenceMesh.FenceSegments) {
                    double dx = seg.BX - seg.AX, dy = seg.BY - seg.AY;
                    double len = Math.Sqrt(dx * dx + dy * dy);
                    // Samples every half cell so no crossed node is skipped. For example, length
                    // 25 with cell 10 gives 5 steps, which is 6 points 5 units apart including
                    // both ends.
                    int steps = Math.Max(1, (int)(len / (cell * 0.5)));
                    for (int s = 0; s <= steps; s++) {
                        double t = (double)s / steps;
                        double px = seg.AX + dx * t;
                        double py = seg.AY + dy * t;
                        // The fence base is interpolated linearly between the end heights, and the
                        // fence height is added on top.
                        double pz = seg.AZ + (seg.BZ - seg.AZ) * t + seg.HeightDrawingUnits;
                        // Each sample snaps to the nearest node, and samples that fall off the
                        // grid are dropped.
                        int c = (int)Math.Round((px - x0) / cell);
                        int r = (int)Math.Round((py - y0) / cell);
                        if (c < 0 || c >= cols || r < 0 || r >= rows) continue;
                        if (double.IsNaN(grid.Z[r * cols + c]) || pz > grid.Z[r * cols + c])
                            grid.Z[r * cols + c] = pz;
                    }
                }
            }

            // The surface build time covers raster sizing, the terrain fill, vegetation and
            // fences, but not the terrain lookup created before the stopwatch started.
            sw.Stop();
            var samples = new List<PanelSample>(req.Panels.Count);
            foreach (var p in req.Panels) {
                if (p == null || p.Length < 2) continue;
                // A supplied Z is used unless it is within 1e-9 of zero. In that case the height
                // comes from terrain, or FlatBaseZ, plus the clearance. A panel given an elevation
                // of exactly 0 is therefore re-seated on the ground.
                double z = p.Length >= 3 && Math.Abs(p[2]) > 1e-9
                    ? p[2]
                    : (terrain.ZAt(p[0], p[1]) ?? req.FlatBaseZ) + clearanceDu;
                samples.Add(new PanelSample {
                    Index = samples.Count,
                    X = p[0],
                    Y = p[1],
                    Z = z
                });
            }

            var angles = ShadingEngine.MakeSunAngleGrid(req.AzimuthStepDeg, req.AltitudeStepDeg, 5.0, 85, true);
            double stepDu = req.RayStepFeet * FeetToMeters / mpu;
            double maxRayDu = req.MaxRayFeet * FeetToMeters / mpu;

            var rayTimer = Stopwatch.StartNew();
            ShadeResult shade = null;
            if (req.UseGpu) {
                // Hands the engine the same raster, spanning (cols-1)*cell by (rows-1)*cell from
                // (x0, y0).
                var gridSnap = new ShadingSurfaceGridSnapshot(grid.Z, rows, cols, x0, y0,
                    (cols - 1) * cell, 0.0, 0.0, (rows - 1) * cell);
                if (ShadingGpuEngine.TryRun(samples, angles, gridSnap, stepDu, maxRayDu, out var gpuShade, out var engine, out var err)) {
                    shade = gpuShade;
                    res.Engine = engine;
                } else {
                    res.GpuFailureReason = err;
                }
            }
            // Reached when UseGpu is false or the GPU attempt failed, so a shade result always
            // exists past this point.
            if (shade == null) {
                shade = ShadingEngine.Run(samples, angles, grid, stepDu, maxRayDu, req.MaxWorkers);
                res.Engine = "cpu";
            }
            rayTimer.Stop();

            res.PanelCount = samples.Count;
            res.AngleCount = angles.Count;
            res.PanelShade = shade.PanelIrradianceWeightedShade;
            res.ArrayAverageByAngle = shade.ArrayAverageByAngle;
            // Per-angle sun position (azimuth, elevation above horizon) so the
            // caller can map cell [panel, angle] back to the sun direction it
            // belongs to without re-implementing the angle-grid order.
            res.AngleAzimuthDeg = new double[angles.Count];
            res.AngleAltitudeDeg = new double[angles.Count];
            for (int i = 0; i < angles.Count; i++) {
                res.AngleAzimuthDeg[i] = angles[i].AzimuthDeg;
                res.AngleAltitudeDeg[i] = angles[i].AltitudeDeg;
            }
            double sum = 0;
            res.PanelsOut = new List<double[]>(samples.Count);
            // Assumes the engine returned one PanelShade entry per sample, in sample order.
            for (int i = 0; i < samples.Count; i++) {
                sum += res.PanelShade[i];
                res.PanelsOut.Add(new[] { samples[i].X, samples[i].Y, samples[i].Z, res.PanelShade[i] });
            }
            // A plain mean of the per-panel values: shades of 0.1 and 0.3 give 0.2. It is 0 if
            // every panel entry was skipped.
            res.ArrayShadeWeighted = samples.Count > 0 ? sum / samples.Count : 0;
            res.SurfaceRows = rows;
            res.SurfaceCols = cols;
            res.SurfaceCellDu = cell;
            res.SurfaceBuildMs = sw.Elapsed.TotalMilliseconds;
            res.RayCastMs = rayTimer.Elapsed.TotalMilliseconds;
            return res;
        }

        /// <summary>
        /// Bilinear lookup over the node raster built in Run, which the CPU engine receives as its
        /// surface.
        /// </summary>
        private sealed class RasterSurface : ISurfaceGrid {
            public double[] Z;
            public int Rows;
            public int Cols;
            public double X0, Y0, Cell;

            public double? InterpolateZ(double x, double y) {
                double gx = (x - X0) / Cell, gy = (y - Y0) / Cell;
                // Points outside the node span return null instead of extrapolating.
                if (gx < 0 || gy < 0 || gx > Cols - 1 || gy > Rows - 1) return null;
                int ix = (int)gx, iy = (int)gy;
                // At the far edge the neighbour index is clamped to the node itself. For gx =
                // Cols-1, ix1 equals ix and fx is 0, so no out-of-range read occurs.
                int ix1 = Math.Min(ix + 1, Cols - 1), iy1 = Math.Min(iy + 1, Rows - 1);
                double fx = gx - ix, fy = gy - iy;
                double q11 = Z[iy * Cols + ix], q21 = Z[iy * Cols + ix1];
                double q12 = Z[iy1 * Cols + ix], q22 = Z[iy1 * Cols + ix1];
                // A gap in any of the four corners makes the whole cell report no height.
                if (double.IsNaN(q11) || double.IsNaN(q21) || double.IsNaN(q12) || double.IsNaN(q22)) return null;
                // The result interpolates along x on both rows, then along y. Corners 0, 2, 4 and
                // 6 at fx = fy = 0.5 give top 1, bot 5, result 3.
                double top = q11 + (q21 - q11) * fx;
                double bot = q12 + (q22 - q12) * fx;
                return top + (bot - top) * fy;
            }
        }

        /// <summary>
        /// Even-odd crossing test with a ray toward +x. Polygons with fewer than 3 vertices count
        /// as empty, and points exactly on an edge may fall either way.
        /// </summary>
        private static bool PointInPolygon(List<double[]> pts, double x, double y) {
            bool inside = false;
            int n = pts?.Count ?? 0;
            if (n < 3) return false;
            for (int i = 0, j = n - 1; i < n; j = i++) {
                double yi = pts[i][1], yj = pts[j][1];
                if ((yi > y) != (yj > y)) {
                    // The branch only runs when yi and yj are on opposite sides of y, so yj - yi
                    // is never zero here.
                    double xInt = pts[i][0] + (y - yi) / (yj - yi) * (pts[j][0] - pts[i][0]);
                    if (x < xInt) inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>
        /// Inverse-distance-squared blend of positive sample heights. Samples with heights of 2 at
        /// distance 1 and 4 at distance 2 get weights 1 and 0.25, giving (2 + 1) / 1.25 = 2.4. The
        /// fixed region height is used when no usable sample exists.
        /// </summary>
        private static double InterpolateHeight(VegetationSurfaceRegion region, double x, double y) {
            var samples = region.Samples;
            if (samples == null || samples.Count == 0) return region.HeightDrawingUnits;
            double sum = 0, weightSum = 0;
            for (int i = 0; i < samples.Count; i++) {
                var s = samples[i];
                if (s[2] <= 0) continue;
                double dx = x - s[0], dy = y - s[1];
                double d2 = dx * dx + dy * dy;
                // A node within 1e-4 units of a sample takes that sample's height directly, which
                // avoids a huge weight.
                if (d2 <= 1e-8) return s[2];
                double w = 1.0 / Math.Max(d2, 1e-8);
                sum += s[2] * w;
                weightSum += w;
            }
            return weightSum > 0 ? sum / weightSum : region.HeightDrawingUnits;
        }
    }
}
