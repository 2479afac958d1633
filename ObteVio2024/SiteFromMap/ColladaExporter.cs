/*
 * Turns row-major height grids, sample (r, c) at index r*cols+c, into a COLLADA scene. Write
 * cleans non-finite samples in the caller's arrays and computes one vertical shift. It builds the
 * ground and obstacle vertex and triangle lists in memory, then streams the XML. AppendBox adds
 * one closed box to the shared obstacle lists, and WriteGeometry serialises any vertex/triangle
 * pair as a mesh. Both meshes use the same shift, so obstacles keep their height relative to the
 * ground.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace ObteVio.SiteFromMap {
    /// <summary>
    /// Writes a DTM (plus optional DSM obstacles) as a COLLADA 1.4.1 (.dae) mesh.
    /// </summary>
    /// <remarks>
    /// Geometry: Z-up, metres, verts in the local EN frame. The ground is a decimated regular
    /// grid, Z-shifted so its highest vertex sits 2 m below z=0. When a DSM is given, cells
    /// rising at least the minimum obstacle height above the ground are packed into closed
    /// boxes in a separate "obstacles" geometry; cells under a PV array are left out.
    /// </remarks>
    public static class ColladaExporter {
        /// <summary>
        /// Writes the ground mesh (+ optional obstacles block).
        /// </summary>
        public static void Write(string path, double[] dtm, double[] dsm, int rows, int cols,
            double xMin, double xMax, double yMin, double yMax,
            IReadOnlyList<ArraySpec> arrays = null,
            double minObstacleHeightM = 1.0,
            int groundStride = 4,
            int dsmStride = 4,
            double pvBaseZ = 0.0) {
            // Both grids must hold at least rows*cols samples. With fewer than 2 samples on an
            // axis, the spacing below would divide by zero.
            if (dtm == null) throw new ArgumentNullException(nameof(dtm));
            if (rows < 2 || cols < 2) throw new ArgumentException("rows/cols must be >= 2");

            // Spacing between neighbouring samples, so sample (r, c) lies at (xMin + c*dx, yMin +
            // r*dy). For example, cols=101 with xMin=0 and xMax=200 gives dx=2.
            double dx = (xMax - xMin) / (cols - 1);
            double dy = (yMax - yMin) / (rows - 1);

            // Replace NaNs with mean / clean inputs upfront so downstream maths is total.
            double sum = 0; int valid = 0;
            // Mean of the finite DTM samples only. For example, heights 10, NaN and 20 give a fill
            // of 15.
            for (int i = 0; i < rows * cols; i++)
                if (!double.IsNaN(dtm[i]) && !double.IsInfinity(dtm[i])) { sum += dtm[i]; valid++; }
            double fill = valid > 0 ? sum / valid : 0.0;
            // This writes into the caller's dtm array. If no sample is finite, the fill is 0.
            for (int i = 0; i < rows * cols; i++)
                if (double.IsNaN(dtm[i]) || double.IsInfinity(dtm[i])) dtm[i] = fill;
            // DSM gaps take the already-cleaned DTM value at the same index, so they add no height
            // above the ground.
            if (dsm != null)
                for (int i = 0; i < rows * cols; i++)
                    if (double.IsNaN(dsm[i]) || double.IsInfinity(dsm[i])) dsm[i] = dtm[i];

            // Shift Z so the highest ground vertex sits 2 m below z=0.
            double zMax = double.NegativeInfinity;
            for (int i = 0; i < rows * cols; i++) {
                if (dtm[i] > zMax) zMax = dtm[i];
            }
            // For example, a highest DTM value of 350 gives zShift 352, so 350 becomes -2 and 340
            // becomes -12. The obstacle boxes are lowered by the same amount.
            double zShift = zMax + 2.0;

            // ---- Ground mesh: decimated regular grid, two triangles per cell ----
            int gStride = Math.Max(1, groundStride);
            // This is the number of decimated samples per axis, rounded up so the last row and
            // column are kept. With rows=101 and stride 4 it is 26, taking rows 0, 4, …, 100; with
            // rows=10 it is 4, taking rows 0, 4, 8 and (clamped) 9.
            int gRows = (rows + gStride - 2) / gStride + 1;
            int gCols = (cols + gStride - 2) / gStride + 1;
            // Vertices are added row by row, so vertex (gy, gx) has index gy*gCols+gx, which the
            // triangle loop depends on.
            var groundVerts = new List<(double x, double y, double z)>(gRows * gCols);
            var groundTris = new List<(int a, int b, int c)>(2 * (gRows - 1) * (gCols - 1));
            for (int gy = 0; gy < gRows; gy++) {
                int r = Math.Min(rows - 1, gy * gStride);
                double y = yMin + r * dy;
                for (int gx = 0; gx < gCols; gx++) {
                    int c = Math.Min(cols - 1, gx * gStride);
                    double x = xMin + c * dx;
                    groundVerts.Add((x, y, dtm[r * cols + c] - zShift));
                }
            }
            for (int gy = 0; gy < gRows - 1; gy++) {
                for (int gx = 0; gx < gCols - 1; gx++) {
                    // These are the four corners of one decimated cell: 00 is the lower row and
                    // column, and 11 is the diagonal corner.
                    int v00 = gy * gCols + gx;
                    int v01 = gy * gCols + gx + 1;
                    int v10 = (gy + 1) * gCols + gx;
                    int v11 = (gy + 1) * gCols + gx + 1;
                    // Both triangles wind counter-clockwise seen from above when xMax > xMin and
                    // yMax > yMin, so their faces point +Z. With 26x26 vertices this gives 25*25*2
                    // = 1250 triangles.
                    groundTris.Add((v00, v01, v11));
                    groundTris.Add((v00, v11, v10));
                }
            }

            // ---- Obstacles block: closed boxes over raised DSM cells ----
            var obsVerts = new List<(double x, double y, double z)>();
            var obsTris = new List<(int a, int b, int c)>();
            int blockedCount = 0;
            if (dsm != null) {
                // Decimate the DSM into per-cell summaries: max DSM, min DTM and whether
                // any sample rises at least minObstacleHeightM above the ground.
                int dStride = Math.Max(1, dsmStride);
                // Ceiling division without the clamped extra sample the ground grid uses, so the
                // last block may be partial. For example, rows=10 at stride 4 gives 3 blocks
                // covering rows 0–3, 4–7 and 8–9.
                int dRows = (rows + dStride - 1) / dStride;
                int dCols = (cols + dStride - 1) / dStride;
                double[] decMax = new double[dRows * dCols];
                double[] decMin = new double[dRows * dCols];
                bool[] decHeight = new bool[dRows * dCols];
                for (int dyIdx = 0; dyIdx < dRows; dyIdx++) {
                    int y0 = dyIdx * dStride, dy1 = Math.Min(rows, y0 + dStride);
                    for (int dxIdx = 0; dxIdx < dCols; dxIdx++) {
                        int x0 = dxIdx * dStride, dx1 = Math.Min(cols, x0 + dStride);
                        double mx = double.NegativeInfinity, mn = double.PositiveInfinity;
                        bool anyHeight = false;
                        for (int yy = y0; yy < dy1; yy++) for (int xx = x0; xx < dx1; xx++) {
                            int k = yy * cols + xx;
                            if (dsm[k] > mx) mx = dsm[k];
                            if (dtm[k] < mn) mn = dtm[k];
                            // One sample high enough flags the whole block, while the box later
                            // spans the block's lowest DTM to its highest DSM.
                            if (dsm[k] - dtm[k] >= minObstacleHeightM) anyHeight = true;
                        }
                        int gIdx = dyIdx * dCols + dxIdx;
                        decMax[gIdx] = mx; decMin[gIdx] = mn;
                        decHeight[gIdx] = anyHeight;
                    }
                }

                // Cells whose centre lies inside an array footprint (incl. margin) are blocked.
                bool[] blocked = new bool[dRows * dCols];
                // Arrays are only consulted here, so without a DSM they have no effect.
                if (arrays != null && arrays.Count > 0) {
                    for (int dyIdx = 0; dyIdx < dRows; dyIdx++) {
                        // Block edges lie half a sample before the block's first sample and half a
                        // sample before the next block's first sample, so adjacent blocks share
                        // edges. For example, dStride=4, dy=1, yMin=0 and dyIdx=1 give 3.5 to 7.5
                        // with centre 5.5.
                        double cy0 = yMin + (dyIdx * dStride - 0.5) * dy;
                        double cy1 = yMin + ((dyIdx + 1) * dStride - 0.5) * dy;
                        double cyMid = 0.5 * (cy0 + cy1);
                        for (int dxIdx = 0; dxIdx < dCols; dxIdx++) {
                            double cx0 = xMin + (dxIdx * dStride - 0.5) * dx;
                            double cx1 = xMin + ((dxIdx + 1) * dStride - 0.5) * dx;
                            double cxMid = 0.5 * (cx0 + cx1);
                            foreach (ArraySpec arr in arrays) {
                                var box = arr.WorldAabb();
                                // The footprint lies inside its own AABB, so this overlap test
                                // never changes the outcome. It only skips the rotation in
                                // ContainsXY for distant blocks. The decision rests on the block
                                // centre, and the first matching array ends the search.
                                if (!(cx1 < box.minX) && !(cx0 > box.maxX) &&
                                    !(cy1 < box.minY) && !(cy0 > box.maxY) &&
                                    arr.ContainsXY(cxMid, cyMid)) {
                                    blocked[dyIdx * dCols + dxIdx] = true;
                                    break;
                                }
                            }
                        }
                    }
                }

                // Pack each maximal rect of unblocked raised cells into one box. Packed
                // cells are marked as blocked so they are not visited again.
                for (int dyIdx = 0; dyIdx < dRows; dyIdx++) for (int dxIdx = 0; dxIdx < dCols; dxIdx++) {
                    // Scanning is row-major, so each box starts at the top-left-most free raised
                    // block. The blocked array doubles as the "already packed" marker.
                    int gIdx = dyIdx * dCols + dxIdx;
                    if (blocked[gIdx] || !decHeight[gIdx]) continue;
                    // Grows right first, along the current row only.
                    int maxX = dxIdx;
                    while (maxX + 1 < dCols && decHeight[dyIdx * dCols + maxX + 1] && !blocked[dyIdx * dCols + maxX + 1]) maxX++;
                    int maxY = dyIdx;
                    bool scanning = true;
                    // Then adds rows downward only while every block in columns dxIdx..maxX of the
                    // next row is raised and free. The width never changes.
                    while (scanning && maxY + 1 < dRows) {
                        for (int xx = dxIdx; xx <= maxX; xx++) {
                            int n = (maxY + 1) * dCols + xx;
                            if (!decHeight[n] || blocked[n]) { scanning = false; break; }
                        }
                        if (scanning) maxY++;
                    }
                    // Taking the extremes over the whole rectangle lets one box enclose every
                    // merged block.
                    double mx2 = double.NegativeInfinity, mn2 = double.PositiveInfinity;
                    for (int yy = dyIdx; yy <= maxY; yy++) for (int xx = dxIdx; xx <= maxX; xx++) {
                        int n = yy * dCols + xx;
                        blocked[n] = true;
                        if (decMax[n] > mx2) mx2 = decMax[n];
                        if (decMin[n] < mn2) mn2 = decMin[n];
                    }
                    // These are the same half-sample edges as the blocking test. For example,
                    // dxIdx=2 and maxX=4 at stride 4, with dx=1 and xMin=0, give x from 7.5 to
                    // 19.5.
                    double x0m = xMin + (dxIdx * dStride - 0.5) * dx;
                    double x1m = xMin + ((maxX + 1) * dStride - 0.5) * dx;
                    double y0m = yMin + (dyIdx * dStride - 0.5) * dy;
                    double y1m = yMin + ((maxY + 1) * dStride - 0.5) * dy;
                    AppendBox(obsVerts, obsTris, x0m, x1m, y0m, y1m, mn2 - zShift, mx2 - zShift);
                    // Counts emitted boxes. A zero count suppresses both the obstacles geometry
                    // and its scene node.
                    blockedCount++;
                }
            }

            // ---- Serialise ----
            using (var fs = File.Create(path))
            using (var xw = XmlWriter.Create(fs, new XmlWriterSettings {
                Indent = true, Encoding = new UTF8Encoding(false) })) {
                // File.Create replaces any existing file. UTF8Encoding(false) writes no byte-order
                // mark.
                xw.WriteStartDocument();
                xw.WriteStartElement("COLLADA", "http://www.collada.org/2005/11/COLLADASchema");
                xw.WriteAttributeString("version", "1.4.1");

                xw.WriteStartElement("asset");
                // Round-trip ISO 8601 UTC timestamps, formatted with the invariant culture.
                xw.WriteElementString("created", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                xw.WriteElementString("modified", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                // The metre unit and Z_UP match the frame the vertices were built in.
                xw.WriteStartElement("unit");
                xw.WriteAttributeString("name", "metre");
                xw.WriteAttributeString("meter", "1.0");
                xw.WriteEndElement();
                xw.WriteElementString("up_axis", "Z_UP");
                xw.WriteEndElement();

                xw.WriteStartElement("library_geometries");
                // The geometry ids set here are what the nodes below reference as "#ground" and
                // "#obstacles".
                WriteGeometry(xw, "ground", groundVerts, groundTris, null);
                // This is mirrored in the node block further down, so no node ever points at a
                // geometry that was not written.
                if (blockedCount > 0) {
                    WriteGeometry(xw, "obstacles", obsVerts, obsTris, null);
                }
                xw.WriteEndElement();

                // Root scene with the two geometry instances.
                xw.WriteStartElement("library_visual_scenes");
                xw.WriteStartElement("visual_scene");
                xw.WriteAttributeString("id", "scene");
                // The node carries no transform, so vertices appear at their written coordinates.
                xw.WriteStartElement("node");
                xw.WriteAttributeString("id", "ground_node");
                xw.WriteAttributeString("name", "Ground");
                xw.WriteStartElement("instance_geometry");
                xw.WriteAttributeString("url", "#ground");
                xw.WriteEndElement();
                xw.WriteEndElement();
                if (blockedCount > 0) {
                    xw.WriteStartElement("node");
                    xw.WriteAttributeString("id", "obstacles_node");
                    xw.WriteAttributeString("name", "Obstacles");
                    xw.WriteStartElement("instance_geometry");
                    xw.WriteAttributeString("url", "#obstacles");
                    xw.WriteEndElement();
                    xw.WriteEndElement();
                }
                xw.WriteEndElement(); // visual_scene
                xw.WriteEndElement();

                // Points at the visual_scene whose id is "scene".
                xw.WriteStartElement("scene");
                xw.WriteStartElement("instance_visual_scene");
                xw.WriteAttributeString("url", "#scene");
                xw.WriteEndElement();
                xw.WriteEndElement();

                xw.WriteEndElement(); // COLLADA
                xw.WriteEndDocument();
            }
        }

        /// <summary>
        /// Adds 8 corners and 12 triangles. Indices are offset by the current vertex count b, so
        /// many boxes share one list without sharing vertices. Outward winding assumes x0 &lt; x1
        /// and y0 &lt; y1.
        /// </summary>
        private static void AppendBox(List<(double x, double y, double z)> verts,
                                       List<(int a, int b, int c)> tris,
                                       double x0, double x1, double y0, double y1,
                                       double z0, double z1) {
            // Every box is closed (top + bottom + 4 walls).
            int b = verts.Count;
            // The bottom ring b..b+3 runs counter-clockwise from (x0, y0), and the top ring
            // b+4..b+7 repeats it at z1.
            verts.Add((x0, y0, z0)); verts.Add((x1, y0, z0)); verts.Add((x1, y1, z0)); verts.Add((x0, y1, z0));
            verts.Add((x0, y0, z1)); verts.Add((x1, y0, z1)); verts.Add((x1, y1, z1)); verts.Add((x0, y1, z1));

            // Top: quad split into 2 tris.
            tris.Add((b + 4, b + 5, b + 6));
            tris.Add((b + 4, b + 6, b + 7));
            // Bottom: wound opposite, outward normal -Z.
            tris.Add((b, b + 2, b + 1));
            tris.Add((b, b + 3, b + 2));
            // South wall (-Y plane): outward normal -Y.
            tris.Add((b, b + 1, b + 5));
            tris.Add((b, b + 5, b + 4));
            // East wall (+X plane): outward normal +X.
            tris.Add((b + 1, b + 2, b + 6));
            tris.Add((b + 1, b + 6, b + 5));
            // North wall (+Y plane): outward normal +Y.
            tris.Add((b + 2, b + 3, b + 7));
            tris.Add((b + 2, b + 7, b + 6));
            // West wall (-X plane): outward normal -X.
            tris.Add((b + 3, b, b + 4));
            tris.Add((b + 3, b + 4, b + 7));
        }

        /// <summary>
        /// Emits one mesh element. It is built from a positions source (id-positions), a vertices
        /// wrapper (id-vertices) and a triangles list, each linked to the next by '#' URLs.
        /// </summary>
        private static void WriteGeometry(XmlWriter xw, string id,
            List<(double x, double y, double z)> verts,
            List<(int a, int b, int c)> tris,
            string materialSymbol = null) {
            xw.WriteStartElement("geometry");
            xw.WriteAttributeString("id", id);
            xw.WriteStartElement("mesh");

            string pid = id + "-positions";
            xw.WriteStartElement("source");
            xw.WriteAttributeString("id", pid);
            xw.WriteStartElement("float_array");
            xw.WriteAttributeString("id", pid + "-array");
            // The float_array count is the number of floats, three per vertex. The accessor count
            // below is the number of vertices.
            xw.WriteAttributeString("count", (verts.Count * 3).ToString(CultureInfo.InvariantCulture));
            var sb = new StringBuilder(verts.Count * 24);
            // "F4" with the invariant culture gives four decimals and a '.' separator on any
            // locale. For example, -12.00004 is written as "-12.0000".
            foreach (var v in verts)
                sb.Append(v.x.ToString("F4", CultureInfo.InvariantCulture)).Append(' ')
                  .Append(v.y.ToString("F4", CultureInfo.InvariantCulture)).Append(' ')
                  .Append(v.z.ToString("F4", CultureInfo.InvariantCulture)).Append(' ');
            xw.WriteString(sb.ToString());
            xw.WriteEndElement();
            xw.WriteStartElement("technique_common");
            xw.WriteStartElement("accessor");
            // Stride 3 with the X, Y, Z params reads each consecutive float triple as one
            // position.
            xw.WriteAttributeString("source", "#" + pid + "-array");
            xw.WriteAttributeString("count", verts.Count.ToString(CultureInfo.InvariantCulture));
            xw.WriteAttributeString("stride", "3");
            foreach (var p in new[] { "X", "Y", "Z" }) {
                xw.WriteStartElement("param");
                xw.WriteAttributeString("name", p);
                xw.WriteAttributeString("type", "float");
                xw.WriteEndElement();
            }
            xw.WriteEndElement();
            xw.WriteEndElement();
            xw.WriteEndElement();

            xw.WriteStartElement("vertices");
            xw.WriteAttributeString("id", id + "-vertices");
            xw.WriteStartElement("input");
            xw.WriteAttributeString("semantic", "POSITION");
            xw.WriteAttributeString("source", "#" + pid);
            xw.WriteEndElement();
            xw.WriteEndElement();

            xw.WriteStartElement("triangles");
            xw.WriteAttributeString("count", tris.Count.ToString(CultureInfo.InvariantCulture));
            // Every call in this class passes null, so no material attribute is written.
            if (materialSymbol != null)
                xw.WriteAttributeString("material", materialSymbol);
            // A single input at offset 0 means each index in the p element is a vertex index,
            // three per triangle.
            xw.WriteStartElement("input");
            xw.WriteAttributeString("semantic", "VERTEX");
            xw.WriteAttributeString("source", "#" + id + "-vertices");
            xw.WriteAttributeString("offset", "0");
            xw.WriteEndElement();
            sb = new StringBuilder(tris.Count * 12);
            foreach (var t in tris) sb.Append(t.a).Append(' ').Append(t.b).Append(' ').Append(t.c).Append(' ');
            xw.WriteStartElement("p");
            xw.WriteString(sb.ToString());
            xw.WriteEndElement();
            xw.WriteEndElement();

            xw.WriteEndElement();
            xw.WriteEndElement();
        }
    }
}
