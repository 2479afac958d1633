/*
 * Turns closed plan boundaries and height labels into prism meshes that stand on a terrain field.
 * PrepareInternal cleans each boundary and records its bounds and area. It parses label heights
 * into feet and drawing units, then gives each label to the smallest region that contains it,
 * snapping orphan labels within a tolerance. Build resolves each region's height from its labels,
 * its fixed height or the request default, anchors the region at the terrain Z under its vertex
 * centroid, and emits side quads plus a top surface. PrepareSurfaceRegions returns the same
 * resolved regions as plain arrays instead of meshes. ToTriangleStream flattens the quads into
 * triangle coordinates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ObteVio.Shading
{
    /// <summary>
    /// Builds editable prism meshes for native AutoCAD vegetation-height regions.
    /// Regions are closed boundaries; height labels (e.g. <c>4'-2"</c>) are sampled into the
    /// polygon that contains them. Output faces use the same X/Y/Z quad layout as the bag
    /// runtime, expressed in plan coordinates relative to the terrain origin.
    /// </summary>
    public static class VegetationMeshBuilder
    {
        /// <summary>
        /// Heights go feet to meters to drawing units as feet * 0.3048 / metersPerUnit. For
        /// example, 10 ft becomes 10 units when metersPerUnit is 0.3048, and 3.048 units when it is
        /// 1.
        /// </summary>
        private const double FeetToMeters = 0.3048;

        private struct Pt2
        {
            public double X;
            public double Y;
            public Pt2(double x, double y) { X = x; Y = y; }
        }

        private struct Pt3
        {
            public double X;
            public double Y;
            public double Z;
            public Pt3(double x, double y, double z) { X = x; Y = y; Z = z; }
        }

        /// <summary>
        /// One parsed height label. Point can be moved later by orphan snapping. HeightDrawingUnits
        /// is fixed when the label is parsed, so snapping changes where the height applies but not
        /// its value.
        /// </summary>
        private sealed class Sample
        {
            public Pt2 Point;
            public double HeightFeet;
            public double HeightDrawingUnits;
        }

        /// <summary>
        /// Working copy of one boundary. Vertices hold no repeated closing point. The bounds serve
        /// as a cheap reject before point-in-polygon tests. Area is the absolute shoelace area and
        /// is used to choose the smallest containing region. Samples is filled only by
        /// AssignSamplesToRegions.
        /// </summary>
        private sealed class Region
        {
            public List<Pt2> Vertices;
            public double MinX, MinY, MaxX, MaxY, Area;
            public string SourceLayer;
            public double? FixedHeightFeet;
            public readonly List<Sample> Samples = new List<Sample>();
        }

        /// <summary>
        /// The feet part before the apostrophe is read together with an optional inches part,
        /// so 4'-2" parses as 4 feet plus 2 inches.
        /// </summary>
        private static readonly Regex HeightFeetRegex = new Regex(
            @"(?<feet>\d+(?:\.\d+)?)\s*'(?:\s*-?\s*(?<inches>\d+(?:\.\d+)?)\s*"")?",
            RegexOptions.Compiled);

        /// <summary>
        /// Caps the number of grid points along the longer side of a region's interpolated top. The
        /// top therefore has at most 40 x 40 points, which is 39 x 39 faces.
        /// </summary>
        private const int MaxInterpolatedMeshAxis = 40;

        /// <summary>The regions the mesh/surface builders consume, with their labels assigned.</summary>
        private static List<Region> PrepareInternal(
            VegetationMeshRequest req, double metersPerUnit, out int heightLabels, out int snappedLabels)
        {
            var regions = new List<Region>();
            foreach (VegetationRegionInput raw in req.Regions ?? new List<VegetationRegionInput>())
            {
                List<Pt2> verts = NormalizeClosedVertices(raw?.Pts);
                // Null inputs, null point lists and boundaries that collapse below three distinct
                // vertices are dropped here. They never reach the later raw.SourceLayer read and
                // are not counted in SourceRegions.
                if (verts.Count < 3)
                {
                    continue;
                }

                var region = new Region
                {
                    Vertices = verts,
                    SourceLayer = raw.SourceLayer ?? "",
                    FixedHeightFeet = raw.HeightFeet,
                    Area = Math.Abs(SignedArea(verts)),
                };
                // Bounds come from the normalized vertices, so removed duplicates cannot widen
                // them.
                ComputeBounds(verts, out region.MinX, out region.MinY, out region.MaxX, out region.MaxY);
                regions.Add(region);
            }

            var samples = new List<Sample>();
            foreach (VegetationHeightLabel label in req.Labels ?? new List<VegetationHeightLabel>())
            {
                if (label == null)
                {
                    continue;
                }

                double heightFeet = label.HeightFeet;
                // A positive numeric HeightFeet takes precedence, and the text is parsed only when
                // that value is zero or negative. A label that yields no positive height is
                // discarded and not counted.
                if (heightFeet <= 0.0 && !TryParseHeightFeet(label.Text, out heightFeet))
                {
                    continue;
                }

                samples.Add(new Sample
                {
                    Point = new Pt2(label.X, label.Y),
                    HeightFeet = heightFeet,
                    HeightDrawingUnits = (heightFeet * FeetToMeters) / metersPerUnit,
                });
            }

            // Counts every parsed label before assignment, so labels that end up in no region are
            // still included.
            heightLabels = samples.Count;
            // Auto-snap orphan labels (sketch tolerance) to the nearest region.
            double snapDu = req.OrphanSnapToleranceFeet > 0.0
                ? (req.OrphanSnapToleranceFeet * FeetToMeters) / metersPerUnit
                : 0.0;
            // A zero tolerance disables snapping, and labels outside every region are then simply
            // left out of all regions.
            snappedLabels = AssignSamplesToRegions(regions, samples, snapDu);
            return regions;
        }

        /// <summary>A region's own height: its labels' max, else its fixed/default height.</summary>
        private static bool TryResolveRegionHeightFeet(Region region, double defaultHeightFeet, out double heightFeet)
        {
            // With labels present, the region height is the largest label, not an average. For
            // example, labels of 4 and 6.5 ft give 6.5 ft. Parsed samples are always positive, so
            // starting from 0 cannot undercut them.
            if (region.Samples.Count > 0)
            {
                heightFeet = 0.0;
                foreach (Sample sample in region.Samples)
                {
                    if (sample.HeightFeet > heightFeet)
                        heightFeet = sample.HeightFeet;
                }
                return true;
            }
            // The fallbacks are tried in order: a positive fixed height, then a positive request
            // default. If neither applies, the result is false and callers skip the region.
            if (region.FixedHeightFeet.HasValue && region.FixedHeightFeet.Value > 0.0)
            {
                heightFeet = region.FixedHeightFeet.Value;
                return true;
            }
            if (defaultHeightFeet > 0.0)
            {
                heightFeet = defaultHeightFeet;
                return true;
            }
            heightFeet = 0.0;
            return false;
        }

        /// <summary>
        /// The ELEVATED regions only, with every parameter resolved: "what is the
        /// obstruction, where, how high". Regions without a usable height are excluded.
        /// Boundary order is preserved. Labels are assigned to the SMALLEST containing
        /// region, not merely the first, and are auto-snapped to a nearby region within
        /// <see cref="VegetationMeshRequest.OrphanSnapToleranceFeet"/>.
        /// </summary>
        public static List<VegetationSurfaceRegion> PrepareSurfaceRegions(VegetationMeshRequest req)
        {
            var surfaces = new List<VegetationSurfaceRegion>();
            if (req == null) return surfaces;
            // A missing or near-zero scale is treated as 1 meter per drawing unit so the unit
            // conversion never divides by zero.
            double metersPerUnit = req.MetersPerUnit > 1e-12 ? req.MetersPerUnit : 1.0;

            // Label and snap counts are not reported by this entry point, so they are discarded.
            List<Region> prepared = PrepareInternal(req, metersPerUnit, out _, out _);
            foreach (Region region in prepared)
            {
                double heightFeet;
                if (!TryResolveRegionHeightFeet(region, req.DefaultHeightFeet, out heightFeet))
                    continue;

                // Each sample becomes {x, y, heightDu} at its possibly snapped position. The
                // region height below is the resolved maximum or fallback, while the samples keep
                // their individual heights.
                var samples = new List<double[]>(region.Samples.Count);
                foreach (Sample s in region.Samples)
                    samples.Add(new[] { s.Point.X, s.Point.Y, s.HeightDrawingUnits });

                var poly = new List<double[]>(region.Vertices.Count);
                foreach (Pt2 p in region.Vertices)
                    poly.Add(new[] { p.X, p.Y });

                surfaces.Add(new VegetationSurfaceRegion
                {
                    Pts = poly,
                    HeightDrawingUnits = (heightFeet * FeetToMeters) / metersPerUnit,
                    Samples = samples,
                });
            }
            return surfaces;
        }

        public static VegetationMeshResult Build(VegetationMeshRequest req)
        {
            var result = new VegetationMeshResult();
            if (req == null)
            {
                return result;
            }

            double metersPerUnit = req.MetersPerUnit > 1e-12 ? req.MetersPerUnit : 1.0;
            // The effective scale is echoed back so callers can convert the drawing-unit results
            // consistently.
            result.MetersPerUnit = metersPerUnit;

            List<Region> regions = PrepareInternal(
                req, metersPerUnit, out int heightLabels, out int snappedLabels);
            result.SourceRegions = regions.Count;
            result.HeightLabels = heightLabels;
            result.SnappedLabels = snappedLabels;

            IShadeTerrain terrainField = ShadeTerrain.GridOrFlat(req.Terrain, req.FlatBaseZ);
            // Records whether the terrain factory returned a grid-backed field rather than another
            // implementation.
            result.UsedTerrainGrid = terrainField is GridShadeTerrain;

            foreach (Region region in regions)
            {
                // Regions with no positive label, fixed height or default are counted as skipped
                // rather than imported.
                if (!TryResolveRegionHeightFeet(region, req.DefaultHeightFeet, out double heightFeet))
                {
                    result.SkippedRegions++;
                    continue;
                }

                double heightDrawingUnits = (heightFeet * FeetToMeters) / metersPerUnit;
                VegetationRegionMesh mesh = BuildRegionMesh(region, heightDrawingUnits, terrainField);
                // A null mesh here means the terrain gave no Z at the region's centroid. Such
                // regions count as skipped, like those that produce no faces.
                if (mesh == null || mesh.Faces.Count == 0)
                {
                    result.SkippedRegions++;
                    continue;
                }

                mesh.SourceLayer = region.SourceLayer;
                mesh.HeightFeet = heightFeet;
                mesh.HeightDrawingUnits = heightDrawingUnits;
                mesh.SampleCount = region.Samples.Count;
                result.Regions.Add(mesh);
                result.ImportedRegions++;
                // MeshFaces sums quad faces across regions. This includes degenerate fan quads
                // that ToTriangleStream turns into single triangles.
                result.MeshFaces += mesh.FaceCount;
            }

            // These warnings are independent checks, so one result can carry several of them.
            if (result.SourceRegions == 0)
            {
                result.Warnings.Add("No vegetation boundary regions supplied.");
            }
            if (result.HeightLabels == 0 && req.DefaultHeightFeet <= 0.0)
            {
                result.Warnings.Add("No height labels supplied and defaultHeightFeet is 0.");
            }
            if (result.ImportedRegions == 0 && result.SourceRegions > 0)
            {
                result.Warnings.Add("No regions carried a usable height (labels, heightFeet, or defaultHeightFeet).");
            }

            return result;
        }

        /// <summary>
        /// Flattens every quad into triangles (0,1,2) and (0,2,3), nine doubles per triangle. A
        /// full grid or side quad adds 18 doubles, and a fan quad whose last two corners coincide
        /// adds only 9.
        /// </summary>
        public static List<double> ToTriangleStream(VegetationMeshResult result)
        {
            var tris = new List<double>();
            if (result?.Regions == null)
            {
                return tris;
            }

            foreach (VegetationRegionMesh region in result.Regions)
            {
                foreach (double[] quad in region.Faces)
                {
                    AppendTri(tris, quad, 0, 1, 2);
                    // Skip the zero-area second triangle of a degenerate quad
                    // (quad[2]==quad[3], as emitted for top fan faces).
                    if (!SamePoint(quad, 2, 3))
                    {
                        AppendTri(tris, quad, 0, 2, 3);
                    }
                }
            }
            return tris;
        }

        /// <summary>
        /// a, b and c are corner indices within the 12-double face, so each one is multiplied by 3
        /// to reach its x, y and z.
        /// </summary>
        private static void AppendTri(List<double> tris, double[] f, int a, int b, int c)
        {
            tris.Add(f[a * 3]);     tris.Add(f[a * 3 + 1]); tris.Add(f[a * 3 + 2]);
            tris.Add(f[b * 3]);     tris.Add(f[b * 3 + 1]); tris.Add(f[b * 3 + 2]);
            tris.Add(f[c * 3]);     tris.Add(f[c * 3 + 1]); tris.Add(f[c * 3 + 2]);
        }

        /// <summary>
        /// Compares two corners of one face with a per-axis tolerance of 1e-9.
        /// </summary>
        private static bool SamePoint(double[] f, int a, int b)
        {
            return Math.Abs(f[a * 3] - f[b * 3]) <= 1e-9
                && Math.Abs(f[a * 3 + 1] - f[b * 3 + 1]) <= 1e-9
                && Math.Abs(f[a * 3 + 2] - f[b * 3 + 2]) <= 1e-9;
        }

        // --- Mesh construction ------------------------------------------------

        private static VegetationRegionMesh BuildRegionMesh(
            Region region,
            double heightDrawingUnits,
            IShadeTerrain terrain)
        {
            // Non-positive heights and regions whose vertex centroid has no terrain Z yield null.
            // The centroid Z becomes the fallback base for any vertex where the terrain returns
            // nothing. Side faces are added first, then the top. The fan is used only when the
            // interpolated grid produced no complete cell.
            if (heightDrawingUnits <= 0.0)
            {
                return null;
            }

            Pt2 centroid = PolygonCentroid(region.Vertices);
            double? anchorZ = terrain.ZAt(centroid.X, centroid.Y);
            if (anchorZ == null)
            {
                return null;
            }

            var mesh = new VegetationRegionMesh
            {
                Faces = new List<double[]>(),
                BaseZ = anchorZ.Value,
            };

            AppendSideFaces(mesh, region, heightDrawingUnits, terrain, anchorZ.Value);
            if (AppendInterpolatedTop(mesh, region, heightDrawingUnits, terrain, anchorZ.Value) == 0)
            {
                AppendTopFan(mesh, region, heightDrawingUnits, terrain, anchorZ.Value);
            }
            mesh.FaceCount = mesh.Faces.Count;
            return mesh;
        }

        /// <summary>
        /// Emits one wall quad per boundary edge, including the closing edge through the modulo,
        /// ordered base i, base j, top j, top i. Top corners use the locally interpolated height
        /// along the terrain normal, so walls lean on sloped ground and vary in height between
        /// labels.
        /// </summary>
        private static void AppendSideFaces(
            VegetationRegionMesh mesh,
            Region region,
            double fallbackHeightDu,
            IShadeTerrain terrain,
            double fallbackZ)
        {
            List<Pt2> vertices = region.Vertices;
            for (int i = 0; i < vertices.Count; i++)
            {
                int j = (i + 1) % vertices.Count;
                Pt3 b0 = BasePoint(terrain, vertices[i], fallbackZ);
                Pt3 b1 = BasePoint(terrain, vertices[j], fallbackZ);
                Pt3 t0 = TopPoint(terrain, vertices[i], fallbackZ, fallbackHeightDu, region.Samples);
                Pt3 t1 = TopPoint(terrain, vertices[j], fallbackZ, fallbackHeightDu, region.Samples);
                AppendFace(mesh, b0, b1, t1, t0);
            }
        }

        private static int AppendInterpolatedTop(
            VegetationRegionMesh mesh,
            Region region,
            double fallbackHeightDu,
            IShadeTerrain terrain,
            double fallbackZ)
        {
            // The grid spans the region's bounding box. A degenerate box returns no grid, and the
            // caller then falls back to the fan.
            ChooseMeshGrid(region, out int cols, out int rows);
            if (cols < 2 || rows < 2)
            {
                return 0;
            }

            // Null entries mark grid points outside the polygon. Only cells whose four corners are
            // all inside become faces, so thin or irregular regions can produce zero faces and
            // trigger the fan fallback.
            Pt3?[,] grid = new Pt3?[rows, cols];
            // Spacing is chosen so the first and last grid points sit on the box edges. For
            // example, a width of 20 with 11 columns gives steps of 2.
            double stepX = cols > 1 ? (region.MaxX - region.MinX) / (cols - 1) : 0.0;
            double stepY = rows > 1 ? (region.MaxY - region.MinY) / (rows - 1) : 0.0;
            for (int row = 0; row < rows; row++)
            {
                double y = rows == 1 ? region.MinY : region.MinY + (stepY * row);
                for (int col = 0; col < cols; col++)
                {
                    double x = cols == 1 ? region.MinX : region.MinX + (stepX * col);
                    var pt = new Pt2(x, y);
                    if (!PointInPolygon(region.Vertices, pt))
                    {
                        continue;
                    }

                    // Grid points use the same top calculation as the walls: terrain base plus
                    // interpolated height along the terrain normal.
                    grid[row, col] = TopPoint(terrain, pt, fallbackZ, fallbackHeightDu, region.Samples);
                }
            }

            int faceCount = 0;
            for (int row = 0; row < rows - 1; row++)
            {
                for (int col = 0; col < cols - 1; col++)
                {
                    Pt3? q00 = grid[row, col];
                    Pt3? q10 = grid[row, col + 1];
                    Pt3? q11 = grid[row + 1, col + 1];
                    Pt3? q01 = grid[row + 1, col];
                    if (q00.HasValue && q10.HasValue && q11.HasValue && q01.HasValue)
                    {
                        AppendFace(mesh, q00.Value, q10.Value, q11.Value, q01.Value);
                        faceCount++;
                    }
                }
            }
            return faceCount;
        }

        /// <summary>
        /// Fallback top that fans out from the 3D average of the boundary's top points. Each face
        /// repeats its last point (center, i, next, next), so it is stored as a quad but describes
        /// a single triangle.
        /// </summary>
        private static void AppendTopFan(
            VegetationRegionMesh mesh,
            Region region,
            double fallbackHeightDu,
            IShadeTerrain terrain,
            double fallbackZ)
        {
            List<Pt2> vertices = region.Vertices;
            var top = new List<Pt3>(vertices.Count);
            for (int i = 0; i < vertices.Count; i++)
            {
                top.Add(TopPoint(terrain, vertices[i], fallbackZ, fallbackHeightDu, region.Samples));
            }

            Pt3 center = Average(top);
            for (int i = 0; i < top.Count; i++)
            {
                int next = (i + 1) % top.Count;
                AppendFace(mesh, center, top[i], top[next], top[next]);
            }
        }

        /// <summary>
        /// Where the terrain has no value, the region's anchor Z is used, so the base never has a
        /// gap.
        /// </summary>
        private static Pt3 BasePoint(IShadeTerrain terrain, Pt2 point, double fallbackZ)
        {
            double z = terrain.ZAt(point.X, point.Y) ?? fallbackZ;
            return new Pt3(point.X, point.Y, z);
        }

        /// <summary>
        /// The top is offset from the ground along the unit terrain normal, not straight up. On a
        /// slope with dz/dx = 1, the normal is about (-0.707, 0, 0.707), so a height of 10 moves
        /// the top about 7.07 in -X and 7.07 in Z.
        /// </summary>
        private static Pt3 TopPoint(
            IShadeTerrain terrain,
            Pt2 point,
            double fallbackZ,
            double fallbackHeightDu,
            IReadOnlyList<Sample> samples)
        {
            Pt3 basePt = BasePoint(terrain, point, fallbackZ);
            double heightDu = InterpolateHeightDrawingUnits(point, samples, fallbackHeightDu);
            Pt3 normal = TerrainNormalAt(terrain, point);
            return new Pt3(
                basePt.X + normal.X * heightDu,
                basePt.Y + normal.Y * heightDu,
                basePt.Z + normal.Z * heightDu);
        }

        /// <summary>
        /// Uses inverse-distance-squared weighting over the region's positive samples. For example,
        /// a point at distance 1 from a 4-unit sample and distance 2 from an 8-unit sample gets
        /// weights 1 and 0.25, so (4 + 2) / 1.25 = 4.8. A point within 1e-4 of a sample takes that
        /// sample's height exactly.
        /// </summary>
        private static double InterpolateHeightDrawingUnits(
            Pt2 point,
            IReadOnlyList<Sample> samples,
            double fallbackHeightDu)
        {
            if (samples == null || samples.Count == 0)
            {
                return fallbackHeightDu;
            }

            double weightedSum = 0.0;
            double weightTotal = 0.0;
            for (int i = 0; i < samples.Count; i++)
            {
                Sample sample = samples[i];
                if (sample == null || sample.HeightDrawingUnits <= 0.0)
                {
                    continue;
                }

                double dx = point.X - sample.Point.X;
                double dy = point.Y - sample.Point.Y;
                double d2 = (dx * dx) + (dy * dy);
                if (d2 <= 1e-8)
                {
                    return sample.HeightDrawingUnits;
                }

                double weight = 1.0 / Math.Max(d2, 1e-8);
                weightedSum += sample.HeightDrawingUnits * weight;
                weightTotal += weight;
            }

            return weightTotal > 0.0 ? weightedSum / weightTotal : fallbackHeightDu;
        }

        /// <summary>
        /// Estimates the slope with central differences one terrain step each side of the point and
        /// builds the normal (-dz/dx, -dz/dy, 1), normalized. A non-positive step or any missing
        /// neighbor Z falls back to straight up.
        /// </summary>
        private static Pt3 TerrainNormalAt(IShadeTerrain terrain, Pt2 point)
        {
            double h = terrain.NormalStep();
            if (h <= 0.0)
            {
                return new Pt3(0.0, 0.0, 1.0);
            }

            double? zxm = terrain.ZAt(point.X - h, point.Y);
            double? zxp = terrain.ZAt(point.X + h, point.Y);
            double? zym = terrain.ZAt(point.X, point.Y - h);
            double? zyp = terrain.ZAt(point.X, point.Y + h);
            if (!zxm.HasValue || !zxp.HasValue || !zym.HasValue || !zyp.HasValue)
            {
                return new Pt3(0.0, 0.0, 1.0);
            }

            double dzdx = (zxp.Value - zxm.Value) / (2.0 * h);
            double dzdy = (zyp.Value - zym.Value) / (2.0 * h);
            double nx = -dzdx;
            double ny = -dzdy;
            double nz = 1.0;
            double len = Math.Sqrt((nx * nx) + (ny * ny) + (nz * nz));
            if (len <= 1e-12)
            {
                return new Pt3(0.0, 0.0, 1.0);
            }

            return new Pt3(nx / len, ny / len, nz / len);
        }

        /// <summary>
        /// Sets the grid density from the label count: 12 + 3 per sample, capped at 40. For
        /// example, 0 labels give 12, 5 give 27 and 10 or more give 40. The longer side gets that
        /// many points and the shorter side a proportional share, at least 3. A 100 x 25 box with 2
        /// labels gives 18 columns and ceil(4.5) = 5 rows.
        /// </summary>
        private static void ChooseMeshGrid(Region region, out int cols, out int rows)
        {
            double width = region.MaxX - region.MinX;
            double height = region.MaxY - region.MinY;
            double maxDim = Math.Max(width, height);
            if (maxDim <= 1e-6)
            {
                cols = 0;
                rows = 0;
                return;
            }

            int sampleCount = region.Samples.Count;
            int baseAxis = Math.Min(MaxInterpolatedMeshAxis, Math.Max(10, 12 + (sampleCount * 3)));
            cols = Math.Max(3, (int)Math.Ceiling(baseAxis * (width / maxDim)));
            rows = Math.Max(3, (int)Math.Ceiling(baseAxis * (height / maxDim)));
        }

        /// <summary>
        /// A face is stored as 12 doubles, the x, y and z of four corners in order, which is the
        /// layout ToTriangleStream and AppendTri index into.
        /// </summary>
        private static void AppendFace(VegetationRegionMesh mesh, Pt3 p0, Pt3 p1, Pt3 p2, Pt3 p3)
        {
            mesh.Faces.Add(new[]
            {
                p0.X, p0.Y, p0.Z,
                p1.X, p1.Y, p1.Z,
                p2.X, p2.Y, p2.Z,
                p3.X, p3.Y, p3.Z,
            });
        }

        /// <summary>
        /// An empty list yields the origin. The fan caller always passes at least three points.
        /// </summary>
        private static Pt3 Average(IReadOnlyList<Pt3> points)
        {
            double x = 0.0;
            double y = 0.0;
            double z = 0.0;
            int count = points != null ? points.Count : 0;
            if (count == 0)
            {
                return new Pt3(0.0, 0.0, 0.0);
            }

            for (int i = 0; i < count; i++)
            {
                x += points[i].X;
                y += points[i].Y;
                z += points[i].Z;
            }
            return new Pt3(x / count, y / count, z / count);
        }

        // --- Sample assignment ------------------------------------------------

        /// <summary>
        /// Assigns each height sample to the SMALLEST containing region (orphans nested
        /// inside a bigger region must win), then auto-snaps still-orphan samples to the
        /// nearest region boundary within a tolerance — snapped samples move onto that
        /// boundary and just inside it so they land in the region. Returns how many
        /// labels were snapped.
        /// </summary>
        private static int AssignSamplesToRegions(
            List<Region> regions,
            List<Sample> samples,
            double snapToleranceDu)
        {
            // First pass: a bounding-box reject, then a point-in-polygon test, keeping the
            // smallest-area container. A label inside a 500-unit field that also contains a
            // 40-unit clump goes to the clump. On equal areas the earlier region wins because the
            // comparison is strict.
            var orphans = new List<Sample>();
            foreach (Sample sample in samples)
            {
                Region best = null;
                double bestArea = double.MaxValue;
                foreach (Region region in regions)
                {
                    if (sample.Point.X < region.MinX || sample.Point.X > region.MaxX
                        || sample.Point.Y < region.MinY || sample.Point.Y > region.MaxY)
                    {
                        continue;
                    }

                    if (!PointInPolygon(region.Vertices, sample.Point))
                    {
                        continue;
                    }

                    if (region.Area < bestArea)
                    {
                        best = region;
                        bestArea = region.Area;
                    }
                }

                if (best != null)
                {
                    best.Samples.Add(sample);
                }
                else
                {
                    orphans.Add(sample);
                }
            }

            int snapped = 0;
            // Without a positive tolerance, orphans are never attached, and they do not affect any
            // region's height.
            if (snapToleranceDu <= 0.0)
            {
                return snapped;
            }

            foreach (Sample orphan in orphans)
            {
                Region best = null;
                // Starting the best distance at the tolerance, with a strict comparison, means a
                // region must be strictly closer than the tolerance to receive the label.
                double bestDist = snapToleranceDu;
                var bestProj = new Pt2(0, 0);
                foreach (Region region in regions)
                {
                    // Regions whose bounding box, expanded by the tolerance, does not reach the
                    // label cannot be within range, so they are skipped before the per-edge
                    // distance work.
                    if (orphan.Point.X < region.MinX - snapToleranceDu
                        || orphan.Point.X > region.MaxX + snapToleranceDu
                        || orphan.Point.Y < region.MinY - snapToleranceDu
                        || orphan.Point.Y > region.MaxY + snapToleranceDu)
                    {
                        continue;
                    }

                    double d = DistanceToBoundary(region.Vertices, orphan.Point, out Pt2 proj);
                    if (d < bestDist)
                    {
                        best = region;
                        bestDist = d;
                        bestProj = proj;
                    }
                }

                if (best != null)
                {
                    // Label text sits OUTSIDE the boundary it annotates, so plain boundary
                    // projection would leave the label on the line. Snap the orphan onto
                    // the boundary, then move it toward the region centroid by at most
                    // half a drawing unit so it lands just inside.
                    Pt2 centroid = PolygonCentroid(best.Vertices);
                    double nx = centroid.X - bestProj.X;
                    double ny = centroid.Y - bestProj.Y;
                    double len = Math.Sqrt(nx * nx + ny * ny);
                    // The inward push is at most 0.5 drawing units, or the full distance to the
                    // centroid if that is shorter. The limit is in drawing units, so its
                    // real-world size depends on metersPerUnit.
                    double overshoot = Math.Min(0.5, len);
                    orphan.Point = len > 1e-9
                        ? new Pt2(bestProj.X + nx / len * overshoot,
                                  bestProj.Y + ny / len * overshoot)
                        : bestProj;
                    // The sample's Point is overwritten with the snapped position, which is the
                    // position later used for height interpolation inside this region.
                    best.Samples.Add(orphan);
                    snapped++;
                }
            }
            return snapped;
        }

        /// <summary>Distance from <paramref name="p"/> to the polygon boundary + the projection.</summary>
        private static double DistanceToBoundary(List<Pt2> vertices, Pt2 p, out Pt2 proj)
        {
            // Projects the point onto each edge, including the closing edge, with the parameter
            // clamped to the segment. Zero-length edges project to their start point. Squared
            // distances are compared, and only the winner is square-rooted. At least one vertex is
            // needed, and regions always have three.
            double best = double.MaxValue;
            proj = vertices[0];
            for (int i = 0; i < vertices.Count; i++)
            {
                Pt2 a = vertices[i];
                Pt2 b = vertices[(i + 1) % vertices.Count];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double len2 = dx * dx + dy * dy;
                double t = len2 > 1e-12 ? ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2 : 0.0;
                if (t < 0) t = 0; else if (t > 1) t = 1;
                double px = a.X + dx * t, py = a.Y + dy * t;
                double d2 = (p.X - px) * (p.X - px) + (p.Y - py) * (p.Y - py);
                if (d2 < best)
                {
                    best = d2;
                    proj = new Pt2(px, py);
                }
            }
            return Math.Sqrt(best);
        }

        /// <summary>
        /// Finds the first feet/inches pattern anywhere in the text, using invariant-culture
        /// numbers. For example, 4'-2" gives 4 + 2/12, about 4.1667, and 0'-18" gives 1.5. Text
        /// without an apostrophe, such as a bare 12, does not match. A zero result returns false.
        /// </summary>
        public static bool TryParseHeightFeet(string text, out double heightFeet)
        {
            heightFeet = 0.0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            Match match = HeightFeetRegex.Match(text);
            if (!match.Success)
            {
                return false;
            }

            if (!double.TryParse(match.Groups["feet"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out heightFeet))
            {
                return false;
            }
            Group inches = match.Groups["inches"];
            if (inches.Success
                && double.TryParse(inches.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double inchValue))
            {
                heightFeet += inchValue / 12.0;
            }
            return heightFeet > 0.0;
        }

        // --- Geometry utilities -----------------------------------------------

        private static List<Pt2> NormalizeClosedVertices(List<double[]> pts)
        {
            // Keeps only x and y, drops entries with fewer than two values, and merges consecutive
            // points within 1e-6. It also removes a final point that repeats the first, so a
            // square given as five points with the start repeated ends with four vertices.
            var vertices = new List<Pt2>();
            if (pts == null)
            {
                return vertices;
            }
            foreach (double[] pt in pts)
            {
                if (pt == null || pt.Length < 2)
                {
                    continue;
                }
                var next = new Pt2(pt[0], pt[1]);
                if (vertices.Count > 0 && Distance(vertices[vertices.Count - 1], next) <= 1e-6)
                {
                    continue;
                }
                vertices.Add(next);
            }
            if (vertices.Count > 1 && Distance(vertices[vertices.Count - 1], vertices[0]) <= 1e-6)
            {
                vertices.RemoveAt(vertices.Count - 1);
            }
            return vertices;
        }

        private static double Distance(Pt2 a, Pt2 b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Bounds start at the infinities. Callers always pass at least three vertices, so every
        /// value is replaced.
        /// </summary>
        private static void ComputeBounds(
            List<Pt2> vertices,
            out double minX,
            out double minY,
            out double maxX,
            out double maxY)
        {
            minX = double.PositiveInfinity;
            minY = double.PositiveInfinity;
            maxX = double.NegativeInfinity;
            maxY = double.NegativeInfinity;
            foreach (Pt2 v in vertices)
            {
                if (v.X < minX) minX = v.X;
                if (v.X > maxX) maxX = v.X;
                if (v.Y < minY) minY = v.Y;
                if (v.Y > maxY) maxY = v.Y;
            }
        }

        /// <summary>
        /// Shoelace formula. The sign depends on winding, and the caller takes the absolute value.
        /// For the counter-clockwise unit square (0,0), (1,0), (1,1), (0,1), the terms are 0 + 1 +
        /// 1 + 0 = 2, so the area is 1.
        /// </summary>
        private static double SignedArea(List<Pt2> vertices)
        {
            if (vertices == null || vertices.Count < 3)
            {
                return 0.0;
            }
            double sum = 0.0;
            for (int i = 0; i < vertices.Count; i++)
            {
                Pt2 a = vertices[i];
                Pt2 b = vertices[(i + 1) % vertices.Count];
                sum += a.X * b.Y - b.X * a.Y;
            }
            return sum * 0.5;
        }

        /// <summary>
        /// Plain average of the vertices, not the area centroid, so it shifts toward densely
        /// sampled edges. It sets both the terrain anchor and the snap direction.
        /// </summary>
        private static Pt2 PolygonCentroid(List<Pt2> vertices)
        {
            double sumX = 0.0;
            double sumY = 0.0;
            int n = vertices?.Count ?? 0;
            if (n == 0)
            {
                return new Pt2(0.0, 0.0);
            }
            for (int i = 0; i < n; i++)
            {
                sumX += vertices[i].X;
                sumY += vertices[i].Y;
            }
            return new Pt2(sumX / n, sumY / n);
        }

        /// <summary>
        /// Even-odd ray cast toward +X. Each edge that straddles the point's Y and crosses to the
        /// right of it flips the result. The straddle test guarantees the edge's two Y values
        /// differ, so the division below is never by zero.
        /// </summary>
        private static bool PointInPolygon(List<Pt2> vertices, Pt2 point)
        {
            bool inside = false;
            int n = vertices?.Count ?? 0;
            if (n < 3)
            {
                return false;
            }

            int j = n - 1;
            for (int i = 0; i < n; j = i++)
            {
                Pt2 vi = vertices[i];
                Pt2 vj = vertices[j];
                bool crosses = (vi.Y > point.Y) != (vj.Y > point.Y);
                if (!crosses)
                {
                    continue;
                }

                double xAtY = (point.Y - vi.Y) / (vj.Y - vi.Y) * (vj.X - vi.X) + vi.X;
                if (point.X < xAtY)
                {
                    inside = !inside;
                }
            }
            return inside;
        }
    }
}
