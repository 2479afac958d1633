/*
 * Turns a ground elevation grid (DTM), an optional surface grid (DSM) and a list of solar arrays
 * into one COLLADA 1.4.1 file. Write does all the work in order: it replaces non-finite heights,
 * builds a decimated ground mesh, finds tree blocks where DSM minus DTM is high enough and merges
 * them into boxes, splits each array into tilted frame quads, and then streams the XML through an
 * XmlWriter. Ground, tree and frame-bottom heights share one offset, subtractZ, taken from the
 * highest DTM value. The private helpers only emit XML, and they depend on the material ids in the
 * constants matching across library_materials, library_effects, each triangles element and each
 * instance_geometry binding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;

namespace ObteVio.SiteFromMap
{
    /// <summary>
    /// Writes a DTM + DSM + optional tracker frames as **COLLADA 1.4.1** (.dae; open-standard XML interchange).
    ///
    /// <para><b>Decimation strategy.</b> The DTM is resampled to a uniform stride
    /// covering the whole site, and the DSM contributes tree boxes built from
    /// stride cells where trees are detected, merged into rectangles. Cells covered
    /// by arrays get no tree. Heights are shifted down so the highest ground point
    /// sits 2 m below zero.</para>
    /// </summary>
    public static class PvcExporter
    {
        // COLLADA material ids and their `name` attributes.
        private const string MatFramesId = "Material0";
        private const string MatFramesName = "Frames";
        private const string MatTreeTrunkId = "Material1";
        private const string MatTreeTrunkName = "Tree_trunk";
        private const string MatTreeCrownId = "Material2";
        private const string MatTreeCrownName = "Tree_crown";
        /// <summary>
        /// Each id is used as the material reference in triangles elements and as the
        /// instance_material symbol and target, so the same string must appear in all of those
        /// places.
        /// </summary>
        private const string MatTopographyId = "Material3";
        private const string MatTopographyName = "Topography_mesh";

        /// <summary>Builds the heightmap mesh, tree boxes, and actual solar bodies, then writes COLLADA 1.4.1.</summary>
        public static void Write(string path,
            double[] dtm,
            double[] dsm,
            int rows, int cols,
            double xMin, double xMax, double yMin, double yMax,
            IReadOnlyList<ArraySpec> arrays,
            double minObstacleHeightM = 3.0,
            int groundStride = 12,
            int dsmStride = 8,
            double pvBaseZ = 0.0)    // mounting-surface Z shift for solar modules.
        {
            // Only dtm is required; a null dsm skips tree detection, and a null arrays list skips
            // both the array suppression and the frames.
            if (dtm == null) throw new ArgumentNullException(nameof(dtm));
            // Two samples per axis are needed so that the divisions below by cols - 1 and rows - 1
            // are non-zero.
            if (rows < 2 || cols < 2) throw new ArgumentException("rows/cols must be >= 2");

            // The grid is row-major, with index r * cols + c, and its samples lie on both edges.
            // For example, xMin 0, xMax 99 and cols 100 give dx 1, so column c sits at x = c. Both
            // arrays must hold at least rows * cols values.
            double dx = (xMax - xMin) / (cols - 1);
            double dy = (yMax - yMin) / (rows - 1);

            // 1. Ground. Replace NaNs / infinities with the surface mean — leaving
            // NaN in the emitted geometry yields invalid .dae floats.
            double dtmSum = 0; int dtmN = 0;
            // The mean covers finite values only, and it falls back to 0 when none are finite. The
            // replacement below writes into the caller's dtm array, and the dsm pass after it also
            // writes into the caller's dsm array.
            for (int i = 0; i < rows * cols; i++)
                if (!double.IsNaN(dtm[i]) && !double.IsInfinity(dtm[i])) { dtmSum += dtm[i]; dtmN++; }
            double dtmMean = dtmN > 0 ? dtmSum / dtmN : 0.0;
            for (int i = 0; i < rows * cols; i++)
                if (double.IsNaN(dtm[i]) || double.IsInfinity(dtm[i]))
                    dtm[i] = dtmMean;
            // Setting a non-finite DSM sample to the DTM gives a height difference of 0, which is
            // below any positive obstacle threshold.
            if (dsm != null)
            {
                for (int i = 0; i < rows * cols; i++)
                    if (double.IsNaN(dsm[i]) || double.IsInfinity(dsm[i]))
                        dsm[i] = dtm[i];     // "no obstacle" fallback
            }

            // This runs after the cleanup, so maxZ is finite.
            double maxZ = double.NegativeInfinity;
            for (int i = 0; i < rows * cols; i++)
                if (dtm[i] > maxZ) maxZ = dtm[i];
            // For example, a top ground value of 312.4 gives subtractZ 314.4, so the highest
            // ground vertex lands at -2.0 and every other ground vertex is lower.
            double subtractZ = maxZ + 2.0;

            // A stride of 0 or less is treated as 1, which keeps every sample.
            int gs = Math.Max(1, groundStride);
            // The decimated count includes both ends, rounding up. For example, 100 rows with
            // stride 12 gives 10 sample rows at 0, 12, ..., 96 and (clamped) 99.
            int decRows = (rows + gs - 2) / gs + 1;
            // Another example: 26 columns with stride 12 give (26+10)/12+1 = 4 columns at 0, 12,
            // 24 and 25 after the clamp, while 25 columns give 3 columns at 0, 12 and 24.
            int decCols = (cols + gs - 2) / gs + 1;

            // Vertex index = dr * decCols + dc, in row-major order, which the triangle loop below
            // relies on.
            var groundVerts = new List<(double x, double y, double z)>(decRows * decCols);
            var groundTris = new List<(int, int, int)>(2 * (decRows - 1) * (decCols - 1));
            for (int dr = 0; dr < decRows; dr++)
            {
                // The Min clamp takes the last row for the final, rounded-up sample.
                int r = Math.Min(rows - 1, dr * gs);
                double y = yMin + r * dy;
                for (int dc = 0; dc < decCols; dc++)
                {
                    int c = Math.Min(cols - 1, dc * gs);
                    double x = xMin + c * dx;
                    // Each vertex takes the single sample at (r, c); nothing is averaged over the
                    // stride block.
                    double z = dtm[r * cols + c] - subtractZ;
                    groundVerts.Add((x, y, z));
                }
            }
            for (int dr = 0; dr < decRows - 1; dr++)
            {
                for (int dc = 0; dc < decCols - 1; dc++)
                {
                    int v00 = (dr + 0) * decCols + (dc + 0);
                    int v01 = (dr + 0) * decCols + (dc + 1);
                    int v10 = (dr + 1) * decCols + (dc + 0);
                    int v11 = (dr + 1) * decCols + (dc + 1);
                    // Each grid cell is split along the v00-v11 diagonal.
                    groundTris.Add((v00, v01, v11));
                    // When dx and dy are positive, both triangles run counterclockwise seen from
                    // +Z, so their normals point up. The mesh holds 2*(decRows-1)*(decCols-1)
                    // triangles.
                    groundTris.Add((v00, v11, v10));
                }
            }

            // 2. Trees. Detection from DSM only: stride cells where DSM-DTM
            // reaches the configured threshold.
            var trees = new List<(double xMin, double xMax, double yMin, double yMax, double zMin, double zMax)>();
            if (dsm != null)
            {
                // Tree blocks are non-overlapping ds-by-ds tiles, rounded up with a partial last
                // tile. For example, 100 rows with ds 8 give 13 block rows, the last covering rows
                // 96 to 99. Unlike the ground count, no extra edge sample is added.
                int ds = Math.Max(1, dsmStride);
                int decR = (rows + ds - 1) / ds;
                int decC = (cols + ds - 1) / ds;
                // For each block this stores the maximum DSM, the minimum DTM, and whether any
                // sample reaches the obstacle threshold.
                var treeMax = new double[decR * decC];
                var treeMin = new double[decR * decC];
                var treeDet = new bool[decR * decC];
                for (int dr = 0; dr < decR; dr++)
                {
                    int r0 = dr * ds;
                    int r1 = Math.Min(rows, r0 + ds);
                    for (int dc = 0; dc < decC; dc++)
                    {
                        int c0 = dc * ds;
                        int c1 = Math.Min(cols, c0 + ds);
                        double mx = double.NegativeInfinity, mn = double.PositiveInfinity;
                        bool detected = false;
                        for (int r = r0; r < r1; r++)
                        {
                            for (int c = c0; c < c1; c++)
                            {
                                int i = r * cols + c;
                                if (dsm[i] > mx) mx = dsm[i];
                                if (dtm[i] < mn) mn = dtm[i];
                                // One sample at or above the threshold marks the whole block. Its
                                // box then spans from the block's lowest ground to its highest
                                // surface, including samples below the threshold.
                                if (dsm[i] - dtm[i] >= minObstacleHeightM) detected = true;
                            }
                        }
                        int k = dr * decC + dc;
                        treeMax[k] = mx;
                        treeMin[k] = mn;
                        treeDet[k] = detected;
                    }
                }
                // Suppress cells that collide with arrays; collect connected detected cells.
                var covered = new bool[decR * decC];
                // The covered array has two uses: first it marks blocks that overlap an array, and
                // later it marks blocks already taken by a merged rectangle.
                if (arrays != null && arrays.Count > 0)
                {
                    // Convert each decimated cell into world xy bounds, then test containment.
                    for (int dr = 0; dr < decR; dr++)
                    {
                        // Block edges sit half a sample beyond the first and last sample. For ds 8
                        // and dr 1, the block runs from yMin+7.5dy to yMin+15.5dy. A partial last
                        // block is still extended to the full ds.
                        double cellYMin = yMin + (dr * ds - 0.5) * dy;
                        double cellYMax = yMin + ((dr + 1) * ds - 0.5) * dy;
                        for (int dc = 0; dc < decC; dc++)
                        {
                            double cellXMin = xMin + (dc * ds - 0.5) * dx;
                            double cellXMax = xMin + ((dc + 1) * ds - 0.5) * dx;
                            foreach (var arr in arrays)
                            {
                                // The bounding-box overlap check rejects distant arrays before the
                                // five ContainsXY point tests run.
                                var (axMin, axMax, ayMin, ayMax) = arr.WorldAabb();
                                bool aabbHit = !(cellXMax < axMin || cellXMin > axMax
                                              || cellYMax < ayMin || cellYMin > ayMax);
                                if (!aabbHit) continue;
                                // A block counts as covered only if one of its four corners or its
                                // centre lies inside the array.
                                if (arr.ContainsXY(cellXMin, cellYMin) ||
                                    arr.ContainsXY(cellXMax, cellYMin) ||
                                    arr.ContainsXY(cellXMin, cellYMax) ||
                                    arr.ContainsXY(cellXMax, cellYMax) ||
                                    arr.ContainsXY(0.5 * (cellXMin + cellXMax), 0.5 * (cellYMin + cellYMax)))
                                {
                                    covered[dr * decC + dc] = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                // Greedy merge in row-major order: each detected block that is not yet covered
                // starts a new rectangle.
                for (int dr = 0; dr < decR; dr++)
                {
                    for (int dc = 0; dc < decC; dc++)
                    {
                        int k = dr * decC + dc;
                        if (covered[k] || !treeDet[k]) continue;
                        int dc2 = dc;
                        // First the rectangle grows right along its starting row for as long as
                        // the blocks are detected and uncovered.
                        while (dc2 + 1 < decC && treeDet[dr * decC + dc2 + 1] && !covered[dr * decC + dc2 + 1])
                            dc2++;
                        int dr2 = dr;
                        bool rectangleOpen = true;
                        // Then it grows down while every block in columns dc to dc2 of the next
                        // row is detected and uncovered. For example, if rows 0 and 1 are detected
                        // in columns 2 to 4 but row 2 only in columns 2 and 3, the rectangle
                        // covers rows 0 to 1 and columns 2 to 4, and row 2 starts a later
                        // rectangle.
                        while (rectangleOpen && dr2 + 1 < decR)
                        {
                            for (int c = dc; c <= dc2; c++)
                            {
                                int kk = (dr2 + 1) * decC + c;
                                if (!treeDet[kk] || covered[kk]) { rectangleOpen = false; break; }
                            }
                            if (rectangleOpen) dr2++;
                        }
                        double zMax = double.NegativeInfinity;
                        double zMin = double.PositiveInfinity;
                        for (int r = dr; r <= dr2; r++)
                            for (int c = dc; c <= dc2; c++)
                            {
                                int kk = r * decC + c;
                                // Marking these blocks covered stops later iterations from reusing
                                // them, so no two rectangles overlap.
                                covered[kk] = true;
                                if (treeMax[kk] > zMax) zMax = treeMax[kk];
                                if (treeMin[kk] < zMin) zMin = treeMin[kk];
                            }
                        // This uses the same half-sample extension as the array test, so
                        // rectangles that touch share exact edges.
                        double x0 = xMin + (dc * ds - 0.5) * dx;
                        double x1 = xMin + ((dc2 + 1) * ds - 0.5) * dx;
                        double y0 = yMin + (dr * ds - 0.5) * dy;
                        double y1 = yMin + ((dr2 + 1) * ds - 0.5) * dy;
                        // The box bottom is the lowest DTM in the rectangle and its top is the
                        // highest DSM, both shifted by subtractZ.
                        trees.Add((x0, x1, y0, y1, zMin - subtractZ, zMax - subtractZ));
                    }
                }
            }

            // 3. Frame geometry — world-rotated quad per frame. Local corners are
            // tilted about the frame axis and rotated by the azimuth into world XY;
            // the bottom corners are the DTM heights sampled at those world XYs.
            var frameList = new List<PvFrameGeom>();
            if (arrays != null)
            {
                foreach (var arr in arrays)
                {
                    // An array with a half extent of zero or less produces no frames.
                    if (arr.HalfX <= 0 || arr.HalfY <= 0) continue;
                    int nx = Math.Max(1, arr.FramesInX);
                    int ny = Math.Max(1, arr.FramesInY);
                    // Frames split the footprint evenly. For example, HalfX 10 with FramesInX 4
                    // gives frames 5 m wide, starting at local x = -10.
                    double frameW = (2.0 * arr.HalfX) / nx;
                    double frameD = (2.0 * arr.HalfY) / ny;
                    double thetaRad = arr.TiltDeg * Math.PI / 180.0;
                    double azimuthRad = arr.AzimuthDeg * Math.PI / 180.0;
                    double sineTheta = Math.Sin(thetaRad);
                    double cosTheta = Math.Cos(thetaRad);
                    double sinAz = Math.Sin(azimuthRad);
                    double cosAz = Math.Cos(azimuthRad);
                    for (int j = 0; j < ny; j++)
                    {
                        double fy0 = -arr.HalfY + j * frameD;
                        double fy1 = fy0 + frameD;
                        for (int i = 0; i < nx; i++)
                        {
                            double fx0 = -arr.HalfX + i * frameW;
                            double fx1 = fx0 + frameW;
                            // 4 local corners (along the row axis, across the row axis).
                            (double wx, double wy, double wz)[] topCorners = new (double, double, double)[4];
                            double[,] localCorners = { {fx0, fy0}, {fx1, fy0}, {fx1, fy1}, {fx0, fy1} };
                            for (int k = 0; k < 4; k++)
                            {
                                double along = localCorners[k, 0];
                                double across = localCorners[k, 1];
                                // The tilt turns about the along axis, so a positive across offset
                                // drops by across·sinθ. At 30° with across 2, topZ is pvBaseZ - 1
                                // and the horizontal offset is 1.732. Top heights come only from
                                // the tilt and pvBaseZ, without the DTM or subtractZ.
                                double topZ = -across * sineTheta + pvBaseZ;
                                double downslope = across * cosTheta;
                                // The (along, downslope) pair is rotated by the azimuth and then
                                // moved to the array centre.
                                double wxk = along * cosAz - downslope * sinAz + arr.CentreX;
                                double wyk = along * sinAz + downslope * cosAz + arr.CentreY;
                                topCorners[k] = (wxk, wyk, topZ);
                            }
                            // Sample DTM at the 4 world XYs.
                            var bottomCorners = new (double, double, double)[4];
                            for (int k = 0; k < 4; k++)
                            {
                                // The ground height under each top corner comes from the nearest
                                // DTM sample, so bottom corners follow the terrain.
                                double dtmZ = SampleDtm(dtm, rows, cols, xMin, yMin, dx, dy, topCorners[k].wx, topCorners[k].wy);
                                bottomCorners[k] = (topCorners[k].wx, topCorners[k].wy,
                                             dtmZ - subtractZ);
                            }
                            // A null module manufacturer or name is written as "generic".
                            frameList.Add(new PvFrameGeom
                            {
                                Top    = topCorners,
                                Bottom = bottomCorners,
                                ModuleWidthM    = arr.ModuleWidthM,
                                ModuleHeightM   = arr.ModuleHeightM,
                                ModuleXSpacingM = arr.ModuleXSpacingM,
                                ModuleYSpacingM = arr.ModuleYSpacingM,
                                ModuleManufacturer = arr.ModuleManufacturer ?? "generic",
                                ModuleName      = arr.ModuleName      ?? "generic",
                            });
                        }
                    }
                }
            }

            // 4. Write the COLLADA 1.4.1 manually for full control over the
            // mixed-shape mesh + material binding.
            using var stream = System.IO.File.Create(path);
            // File.Create replaces any existing file. The using declarations dispose in reverse
            // order, so the writer flushes before the stream closes. The encoding writes no
            // byte-order mark.
            using var xw = XmlWriter.Create(stream, new XmlWriterSettings
            {
                Indent = true,
                Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            });
            xw.WriteStartDocument();
            xw.WriteStartElement("COLLADA", "http://www.collada.org/2005/11/COLLADASchema");
            xw.WriteAttributeString("version", "1.4.1");

            // <asset>
            xw.WriteStartElement("asset");
            xw.WriteStartElement("contributor");
            // Empty strings produce empty elements.
            xw.WriteElementString("author", "");
            xw.WriteElementString("authoring_tool", "ObteVio");
            xw.WriteElementString("comments", "");
            xw.WriteEndElement();
            xw.WriteElementString("keywords", "");
            xw.WriteElementString("revision", "");
            xw.WriteElementString("subject", "");
            xw.WriteElementString("title", "");
            // Declaring one metre per unit and Z up matches the input coordinates, which use
            // metres with heights in z.
            xw.WriteStartElement("unit");
            xw.WriteAttributeString("meter", "1.0");
            xw.WriteAttributeString("name", "metre");
            xw.WriteEndElement();
            xw.WriteElementString("up_axis", "Z_UP");
            xw.WriteEndElement(); // /asset

            // <library_materials> + <library_effects>
            // 4 materials: Frames/Tree_trunk/Tree_crown/Topography_mesh.
            WriteLibraryMaterials(xw);
            // Each material's instance_effect points at the effect id "<id>-fx" written here.
            WriteLibraryEffects(xw);

            // <library_geometries>
            xw.WriteStartElement("library_geometries");
            // The whole ground is one geometry. Each tree box and each frame below is a separate
            // geometry.
            WriteGeometry(xw, "topography_mesh", groundVerts, groundTris, MatTopographyId);
            for (int i = 0; i < trees.Count; i++)
            {
                var t = trees[i];
                var treeVerts = new List<(double x, double y, double z)>(8);
                var treeTris  = new List<(int, int, int)>(12);
                // Fresh lists per tree give each box its own 8 vertices and 12 triangles, with
                // indices starting at 0.
                AppendBox(treeVerts, treeTris, t.xMin, t.xMax, t.yMin, t.yMax, t.zMin, t.zMax);
                WriteGeometry(xw, $"tree_crown_{i}", treeVerts, treeTris, MatTreeCrownId);
            }
            // Geometry ids such as tree_crown_{i} and Frame{i} carry the index so every id in the
            // document stays unique.
            for (int i = 0; i < frameList.Count; i++)
                WriteFrameGeometry(xw, $"Frame{i}", frameList[i]);
            xw.WriteEndElement(); // /library_geometries

            // <library_visual_scenes>
            xw.WriteStartElement("library_visual_scenes");
            xw.WriteStartElement("visual_scene");
            xw.WriteAttributeString("id", "Scene0");
            xw.WriteAttributeString("name", "Scene0");
            // These two nested nodes hold every instance in the scene.
            xw.WriteStartElement("node"); xw.WriteAttributeString("id", "Fbx_Root"); xw.WriteAttributeString("name", "Fbx_Root");
            xw.WriteStartElement("node"); xw.WriteAttributeString("id", "LeafScene0"); xw.WriteAttributeString("name", "LeafScene0");
            // Each instance_geometry binds all four materials; the triangles pick
            // the topography, tree crown or frames material.
            WriteInstanceGeometry(xw, "#topography_mesh");
            // Each url is "#" plus a geometry id written above, so the names here must match the
            // ones used in library_geometries.
            for (int i = 0; i < trees.Count; i++) WriteInstanceGeometry(xw, $"#tree_crown_{i}");
            for (int i = 0; i < frameList.Count; i++) WriteInstanceGeometry(xw, $"#Frame{i}");
            xw.WriteEndElement(); // /LeafScene0
            xw.WriteEndElement(); // /Fbx_Root
            xw.WriteEndElement(); // /visual_scene
            xw.WriteEndElement(); // /library_visual_scenes

            // <scene>
            xw.WriteStartElement("scene");
            xw.WriteStartElement("instance_visual_scene");
            xw.WriteAttributeString("url", "#Scene0");
            xw.WriteEndElement();
            xw.WriteEndElement(); // /scene

            xw.WriteEndElement(); // /COLLADA
            xw.WriteEndDocument();
        }

        /// <summary>Nearest-cell sample of DTM at world XY (x,y) with out-of-bounds clamp.</summary>
        private static double SampleDtm(double[] dtm, int rows, int cols,
            double xMin, double yMin, double dx, double dy, double x, double y)
        {
            // Math.Round uses banker's rounding by default: 2.5 gives 2, 3.5 gives 4, and 2.6
            // gives 3.
            int c = (int)Math.Round((x - xMin) / dx);
            int r = (int)Math.Round((y - yMin) / dy);
            // Points off the grid are clamped, so they take the nearest edge sample.
            if (c < 0) c = 0; if (c >= cols) c = cols - 1;
            if (r < 0) r = 0; if (r >= rows) r = rows - 1;
            return dtm[r * cols + c];
        }

        /// <summary>
        /// Top and Bottom each hold four corners in the same order, so Bottom[k] lies directly
        /// under Top[k] in XY.
        /// </summary>
        private class PvFrameGeom
        {
            public (double x, double y, double z)[] Top;
            public (double x, double y, double z)[] Bottom;
            public double ModuleWidthM;
            public double ModuleHeightM;
            public double ModuleXSpacingM;
            public double ModuleYSpacingM;
            public string ModuleManufacturer;
            public string ModuleName;
        }

        // ──────────────────────────────────────────────────────────────────
        // COLLADA XML scaffolding.

        private static void WriteLibraryMaterials(XmlWriter xw)
        {
            // The four materials are written in the same order as the effects.
            xw.WriteStartElement("library_materials");
            WriteMaterial(xw, MatFramesId,    MatFramesName);
            WriteMaterial(xw, MatTreeTrunkId, MatTreeTrunkName);
            WriteMaterial(xw, MatTreeCrownId, MatTreeCrownName);
            WriteMaterial(xw, MatTopographyId, MatTopographyName);
            xw.WriteEndElement();
        }

        private static void WriteMaterial(XmlWriter xw, string id, string name)
        {
            xw.WriteStartElement("material");
            xw.WriteAttributeString("id", id);
            xw.WriteAttributeString("name", name);
            xw.WriteStartElement("instance_effect");
            // This url must match the id that WriteEffect builds as matId + "-fx".
            xw.WriteAttributeString("url", "#" + id + "-fx");
            xw.WriteEndElement();
            xw.WriteEndElement();
        }

        private static void WriteLibraryEffects(XmlWriter xw)
        {
            xw.WriteStartElement("library_effects");
            // Each rgba value is four space-separated components between 0 and 1, written as the
            // Phong diffuse colour.
            WriteEffect(xw, MatFramesId,    "0.10 0.20 0.45 1.0");   // blueish
            WriteEffect(xw, MatTreeTrunkId, "0.30 0.20 0.10 1.0");
            WriteEffect(xw, MatTreeCrownId, "0.20 0.45 0.20 1.0");
            WriteEffect(xw, MatTopographyId,"0.55 0.45 0.30 1.0");
            xw.WriteEndElement();
        }

        private static void WriteEffect(XmlWriter xw, string matId, string rgba)
        {
            xw.WriteStartElement("effect");
            xw.WriteAttributeString("id", matId + "-fx");
            xw.WriteAttributeString("name", matId);
            xw.WriteStartElement("profile_COMMON");
            xw.WriteStartElement("technique");
            xw.WriteAttributeString("sid", "standard");
            xw.WriteStartElement("phong");
            xw.WriteStartElement("diffuse");
            xw.WriteStartElement("color");
            xw.WriteString(rgba);
            xw.WriteEndElement();
            xw.WriteEndElement();
            xw.WriteEndElement(); // /phong
            xw.WriteEndElement(); // /technique
            xw.WriteEndElement(); // /profile_COMMON
            xw.WriteEndElement(); // /effect
        }

        /// <summary>
        /// Writes a single COLLADA “geometry” element: `<geometry><mesh>...</mesh></geometry>`
        /// with `<source>` + `<vertices>` + `<triangles>` sharing one position array
        /// of `3 * vertices.Count` floats.
        /// </summary>
        private static void WriteGeometry(
            XmlWriter xw,
            string id,
            List<(double x, double y, double z)> verts,
            List<(int i, int j, int k)> tris,
            string materialId)
        {
            // The geometry id also yields the derived ids "-positions", "-positions-array" and
            // "-vertices", so it must be unique in the document.
            xw.WriteStartElement("geometry");
            xw.WriteAttributeString("id", id);
            xw.WriteStartElement("mesh");
            WritePositionsSource(xw, id, verts);
            WriteVerticesInput(xw, id);
            WriteTriangles(xw, id, tris, materialId);
            xw.WriteEndElement(); // /mesh
            xw.WriteEndElement(); // /geometry
        }

        private static void WriteFrameGeometry(XmlWriter xw, string id, PvFrameGeom frame)
        {
            // 8 vertices: 0..3 top corners, 4..7 bottom corners. Only the top
            // quad is triangulated (0-1-2 and 0-2-3).
            var verts = new List<(double x, double y, double z)>(8);
            // Top corners become indices 0 to 3 and bottom corners become indices 4 to 7.
            foreach (var v in frame.Top) verts.Add(v);
            foreach (var v in frame.Bottom) verts.Add(v);

            // Top faces: quad(0,1,2,3).
            var tris = new List<(int, int, int)>
            {
                (0, 1, 2), (0, 2, 3)
            };

            xw.WriteStartElement("geometry");
            xw.WriteAttributeString("id", id);
            xw.WriteStartElement("mesh");
            WritePositionsSource(xw, id, verts);
            WriteVerticesInput(xw, id);
            WriteTriangles(xw, id, tris, MatFramesId);
            // The frame_parameters element sits inside mesh after the triangles. Its sizes are
            // integer millimetres from Mm.
            xw.WriteStartElement("frame_parameters");
            xw.WriteElementString("module_width",      Mm(frame.ModuleWidthM));
            xw.WriteElementString("module_height",     Mm(frame.ModuleHeightM));
            xw.WriteElementString("module_x_spacing",  Mm(frame.ModuleXSpacingM));
            xw.WriteElementString("module_y_spacing",  Mm(frame.ModuleYSpacingM));
            xw.WriteElementString("module_manufacturer", frame.ModuleManufacturer);
            xw.WriteElementString("module_name",       frame.ModuleName);
            xw.WriteEndElement();
            xw.WriteEndElement(); // /mesh
            xw.WriteEndElement(); // /geometry
        }

        /// <summary>
        /// For example, 1.134 m becomes "1134" and 2.0 m becomes "2000". Values exactly halfway
        /// between two integers use Math.Round's default banker's rounding.
        /// </summary>
        private static string Mm(double m) => ((int)Math.Round(m * 1000.0)).ToString(CultureInfo.InvariantCulture);

        /// <summary>Writes `<source id="{id}-positions">` with one float_array of `3*N` floats and an XYZ accessor.</summary>
        private static void WritePositionsSource(XmlWriter xw, string id, List<(double x, double y, double z)> verts)
        {
            string sourceId = id + "-positions";
            xw.WriteStartElement("source");
            xw.WriteAttributeString("id", sourceId);
            xw.WriteStartElement("float_array");
            xw.WriteAttributeString("id", sourceId + "-array");
            // The count is three floats per vertex, so a frame or tree box with 8 vertices gives
            // 24.
            xw.WriteAttributeString("count", (verts.Count * 3).ToString(CultureInfo.InvariantCulture));
            // The invariant culture with F4 always writes a dot decimal and four places, so -2.5
            // becomes "-2.5000". The trailing space only separates values.
            var sb = new StringBuilder(verts.Count * 24);
            foreach (var v in verts)
                sb.Append(v.x.ToString("F4", CultureInfo.InvariantCulture)).Append(' ')
                  .Append(v.y.ToString("F4", CultureInfo.InvariantCulture)).Append(' ')
                  .Append(v.z.ToString("F4", CultureInfo.InvariantCulture)).Append(' ');
            xw.WriteString(sb.ToString());
            xw.WriteEndElement(); // /float_array

            xw.WriteStartElement("technique_common");
            xw.WriteStartElement("accessor");
            xw.WriteAttributeString("source", "#" + sourceId + "-array");
            // The accessor reads count vertices, taking 3 floats each.
            xw.WriteAttributeString("count", verts.Count.ToString(CultureInfo.InvariantCulture));
            xw.WriteAttributeString("stride", "3");
            foreach (string axis in new[] { "X", "Y", "Z" })
            {
                xw.WriteStartElement("param");
                xw.WriteAttributeString("name", axis);
                xw.WriteAttributeString("type", "float");
                xw.WriteEndElement();
            }
            xw.WriteEndElement(); // /accessor
            xw.WriteEndElement(); // /technique_common
            xw.WriteEndElement(); // /source
        }

        private static void WriteVerticesInput(XmlWriter xw, string id)
        {
            xw.WriteStartElement("vertices");
            xw.WriteAttributeString("id", id + "-vertices");
            xw.WriteStartElement("input");
            xw.WriteAttributeString("semantic", "POSITION");
            // Triangles reference this vertices element, not the source directly, and the vertices
            // element maps it to the positions source.
            xw.WriteAttributeString("source", "#" + id + "-positions");
            xw.WriteEndElement();
            xw.WriteEndElement();
        }

        private static void WriteTriangles(
            XmlWriter xw,
            string id,
            List<(int i, int j, int k)> tris,
            string materialId)
        {
            xw.WriteStartElement("triangles");
            // With a single input at offset 0, the p list holds exactly 3 indices per triangle.
            xw.WriteAttributeString("count", tris.Count.ToString(CultureInfo.InvariantCulture));
            // The material value is a symbol that the instance_material bindings resolve to a
            // material.
            xw.WriteAttributeString("material", materialId);
            xw.WriteStartElement("input");
            xw.WriteAttributeString("semantic", "VERTEX");
            xw.WriteAttributeString("source", "#" + id + "-vertices");
            xw.WriteAttributeString("offset", "0");
            xw.WriteEndElement();
            var sb = new StringBuilder(tris.Count * 12);
            foreach (var t in tris)
                sb.Append(t.i).Append(' ').Append(t.j).Append(' ').Append(t.k).Append(' ');
            xw.WriteStartElement("p");
            xw.WriteString(sb.ToString());
            xw.WriteEndElement(); // /p
            xw.WriteEndElement(); // /triangles
        }

        /// <summary>One `instance_geometry` element with material bindings for all four (Frames/Tree_trunk/Tree_crown/Topography_mesh).</summary>
        private static void WriteInstanceGeometry(XmlWriter xw, string url)
        {
            // All four materials are bound on every instance, whichever one its triangles use.
            xw.WriteStartElement("instance_geometry");
            xw.WriteAttributeString("url", url);
            xw.WriteStartElement("bind_material");
            xw.WriteStartElement("technique_common");
            WriteInstanceMaterial(xw, MatFramesId);
            WriteInstanceMaterial(xw, MatTreeTrunkId);
            WriteInstanceMaterial(xw, MatTreeCrownId);
            WriteInstanceMaterial(xw, MatTopographyId);
            xw.WriteEndElement();
            xw.WriteEndElement();
            xw.WriteEndElement();
        }

        private static void WriteInstanceMaterial(XmlWriter xw, string matId)
        {
            xw.WriteStartElement("instance_material");
            // The symbol and the target use the same material id, so a triangles material
            // attribute resolves to the material of that id.
            xw.WriteAttributeString("symbol", matId);
            xw.WriteAttributeString("target", "#" + matId);
            xw.WriteEndElement();
        }

        /// <summary>Appends 8 verts + 12 tris for one axis-aligned box.</summary>
        private static void AppendBox(
            List<(double x, double y, double z)> verts,
            List<(int i, int j, int k)> tris,
            double x0, double x1, double y0, double y1, double z0, double z1)
        {
            // The vbase offset lets several boxes share one pair of lists. In Write, each box gets
            // fresh lists, so vbase is 0.
            int vbase = verts.Count;
            verts.Add((x0, y0, z0)); verts.Add((x1, y0, z0));
            verts.Add((x1, y1, z0)); verts.Add((x0, y1, z0));
            verts.Add((x0, y0, z1)); verts.Add((x1, y0, z1));
            verts.Add((x1, y1, z1)); verts.Add((x0, y1, z1));
            // Vertices 0 to 3 are at z0 and vertices 4 to 7 are at z1. With x0<x1, y0<y1 and
            // z0<z1, every face winds counterclockwise seen from outside: the top face 4-5-6 faces
            // +Z and the bottom face 0-2-1 faces -Z.
            tris.Add((vbase + 4, vbase + 5, vbase + 6));
            tris.Add((vbase + 4, vbase + 6, vbase + 7));
            tris.Add((vbase + 0, vbase + 2, vbase + 1));
            tris.Add((vbase + 0, vbase + 3, vbase + 2));
            // The side pairs face -Y (0-1-5), +X (1-2-6), +Y (2-3-7) and -X (3-0-4), each split
            // along a diagonal into two triangles.
            tris.Add((vbase + 0, vbase + 1, vbase + 5));
            tris.Add((vbase + 0, vbase + 5, vbase + 4));
            tris.Add((vbase + 1, vbase + 2, vbase + 6));
            tris.Add((vbase + 1, vbase + 6, vbase + 5));
            tris.Add((vbase + 2, vbase + 3, vbase + 7));
            tris.Add((vbase + 2, vbase + 7, vbase + 6));
            tris.Add((vbase + 3, vbase + 0, vbase + 4));
            tris.Add((vbase + 3, vbase + 4, vbase + 7));
        }
    }
}
