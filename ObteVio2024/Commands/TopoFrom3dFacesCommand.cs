/*
 * Converts the drawing's 3DFACE terrain into an elevation grid that
 * TerrainCommand.PersistElevationGrid stores. The command method wraps PersistFrom3dFaces in
 * telemetry and reports its result. PersistFrom3dFaces reads every face into triangles in one read
 * transaction, then works outside it. It sizes a grid from the triangles' plan bounds, buckets
 * triangles per grid node and samples each node with TryTriangleZ. It then checks coverage, fills
 * the uncovered nodes with FillGaps and persists the grid. FillGaps relies on the known flags set
 * during sampling, so it must run after the sampling loop.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Pvcase;

namespace ObteVio.Commands
{
    /// <summary>
    /// LEAFTOPOFROM3DFACES: turns existing civil 3DFACE terrain into the LEAFTOPO grid the slope,
    /// shading, piling and export tools read. The faces (blocks included; LEAF shading meshes
    /// left out) are split into triangles and sampled at the nodes of a regular grid whose longer
    /// side has at most maxGridAxis nodes; nodes no face covers take the mean of their sampled
    /// neighbours. Face Z is in drawing units and stored in metres. (Written for the build: the
    /// slope-analysis step and LEAFSLOPE name it and no file defines it.)
    /// </summary>
    public class TopoFrom3dFacesCommand
    {
        private const int MinFaces = 2;
        /// <summary>Share of grid nodes that must lie on a face.</summary>
        private const double MinCoverage = 0.25;

        /// <summary>
        /// Succeeded defaults to false, and Rows and Cols stay 0 unless the grid is persisted.
        /// Message holds either the reason for stopping or the success summary.
        /// </summary>
        public sealed class TopoFrom3dFacesResult
        {
            public bool Succeeded { get; set; }
            public string Message { get; set; } = "";
            public int Rows { get; set; }
            public int Cols { get; set; }
            public int SourceFaces { get; set; }
            public int CoveredNodes { get; set; }
        }

        [CommandMethod("LEAFTOPOFROM3DFACES")]
        public void LeafTopoFrom3dFaces()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFTOPOFROM3DFACES"))
            {
                TopoFrom3dFacesResult result;
                try
                {
                    // With 150 as maxGridAxis, the longer plan side gets 150 nodes. A null
                    // progress skips reporting.
                    result = PersistFrom3dFaces(doc.Database, TrackerSlopeDrawing.ActiveMetersPerUnit(), 150, null);
                }
                catch (System.Exception ex)
                {
                    // Any exception becomes a failed result, so the message and the telemetry
                    // event below still run, with count_faces reported as 0.
                    result = new TopoFrom3dFacesResult { Message = "failed: " + ex.Message };
                }
                doc.Editor.WriteMessage(result.Succeeded
                    ? $"\nLEAFTOPOFROM3DFACES: persisted LEAFTOPO {result.Rows}x{result.Cols} from {result.SourceFaces} 3DFACE(s)."
                    : "\nLEAFTOPOFROM3DFACES: " + result.Message);
                Test1.Telemetry.Telemetry.TrackEvent("LEAFTOPOFROM3DFACES", new Dictionary<string, string>
                {
                    ["command_status"] = result.Succeeded ? "Succeeded" : "Failed",
                    ["count_faces"] = result.SourceFaces.ToString(),
                });
            }
        }

        /// <summary>Samples the drawing's 3DFACEs into LEAFTOPO. progress gets (detail, current, total).</summary>
        public static TopoFrom3dFacesResult PersistFrom3dFaces(Database db, double metersPerUnit, int maxGridAxis,
            Action<string, int, int> progress)
        {
            if (db == null) throw new ArgumentNullException(nameof(db));
            // A non-positive factor falls back to 1, so face Z is stored unscaled.
            double mpu = metersPerUnit > 0 ? metersPerUnit : 1.0;
            // At least 2 nodes per axis keeps cols - 1 and rows - 1 non-zero in the spacing below.
            int axis = Math.Max(2, maxGridAxis);
            var result = new TopoFrom3dFacesResult();

            var triangles = new List<Point3d[]>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                CivilDrawingTraversal.ForEachModelSpaceEntity(tr, db, (ent, transform) =>
                {
                    if (!(ent is Face face)) return;
                    if ((face.Layer ?? "").StartsWith("LEAF-PVCASE-SHADING-", StringComparison.OrdinalIgnoreCase)) return;
                    var v = new Point3d[4];
                    // The traversal's transform places each vertex in model-space coordinates.
                    for (short i = 0; i < 4; i++) v[i] = face.GetVertexAt(i).TransformBy(transform);
                    // This counts faces, not triangles.
                    result.SourceFaces++;
                    triangles.Add(new[] { v[0], v[1], v[2] });
                    // A quad is split along the v0–v2 diagonal. The second triangle is skipped
                    // when the fourth vertex repeats the third or the first, as in a three-sided
                    // face.
                    if (v[3].DistanceTo(v[2]) > 1e-9 && v[3].DistanceTo(v[0]) > 1e-9)
                        triangles.Add(new[] { v[0], v[2], v[3] });
                });
                tr.Commit();
            }
            if (result.SourceFaces == 0)
            {
                result.Message = "no modelspace 3DFACE terrain found.";
                return result;
            }
            if (result.SourceFaces < MinFaces)
            {
                result.Message = $"only {result.SourceFaces} 3DFACE(s) found; at least {MinFaces} are needed.";
                return result;
            }

            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var t in triangles)
                foreach (var p in t)
                {
                    minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
                    minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
                }
            double w = maxX - minX, h = maxY - minY;
            // For example, faces that all stand in one vertical plane have zero width or height in
            // plan.
            if (w <= 1e-9 || h <= 1e-9)
            {
                result.Message = "the 3DFACEs have no plan extent.";
                return result;
            }
            // For example, w = 300 and h = 100 with axis 150 give cols = 150 and rows = round(50)
            // = 50, so dx = 300/149 ≈ 2.01 and dy = 100/49 ≈ 2.04.
            int cols = w >= h ? axis : Math.Max(2, (int)Math.Round(axis * w / h));
            int rows = h >= w ? axis : Math.Max(2, (int)Math.Round(axis * h / w));
            double dx = w / (cols - 1), dy = h / (rows - 1);

            // Triangles are bucketed by grid cell so each node only tests nearby triangles.
            var buckets = new Dictionary<long, List<int>>();
            for (int i = 0; i < triangles.Count; i++)
            {
                var t = triangles[i];
                // Floor and ceiling of the triangle's plan bounding box, in node indices, widen
                // the range so nodes on the box edge are included. The loops below clamp the range
                // to the grid.
                int c0 = (int)Math.Floor((Math.Min(t[0].X, Math.Min(t[1].X, t[2].X)) - minX) / dx);
                int c1 = (int)Math.Ceiling((Math.Max(t[0].X, Math.Max(t[1].X, t[2].X)) - minX) / dx);
                int r0 = (int)Math.Floor((Math.Min(t[0].Y, Math.Min(t[1].Y, t[2].Y)) - minY) / dy);
                int r1 = (int)Math.Ceiling((Math.Max(t[0].Y, Math.Max(t[1].Y, t[2].Y)) - minY) / dy);
                for (int r = Math.Max(0, r0); r <= Math.Min(rows - 1, r1); r++)
                    for (int c = Math.Max(0, c0); c <= Math.Min(cols - 1, c1); c++)
                    {
                        // This is the same r * cols + c index used for the lookup and for z and
                        // known.
                        long key = (long)r * cols + c;
                        if (!buckets.TryGetValue(key, out var list)) buckets[key] = list = new List<int>();
                        list.Add(i);
                    }
            }

            var z = new double[rows * cols];
            var known = new bool[rows * cols];
            for (int r = 0; r < rows; r++)
            {
                progress?.Invoke("Sampling 3DFACE terrain...", r + 1, rows);
                for (int c = 0; c < cols; c++)
                {
                    double x = minX + c * dx, y = minY + r * dy;
                    // A node in no bucket stays unknown and is left for FillGaps.
                    if (!buckets.TryGetValue((long)r * cols + c, out var list)) continue;
                    foreach (int i in list)
                    {
                        if (!TryTriangleZ(triangles[i], x, y, out double zDu)) continue;
                        // Z is converted to metres here, so the grid and its elevation range are
                        // in metres while X and Y stay in drawing units.
                        z[r * cols + c] = zDu * mpu;
                        known[r * cols + c] = true;
                        result.CoveredNodes++;
                        // The first triangle containing the node wins, so on shared edges or
                        // overlapping faces the earlier triangle sets Z. The break also keeps a
                        // node from being counted twice.
                        break;
                    }
                }
            }
            // For example, a 150x50 grid has 7500 nodes and needs at least 1875 covered.
            if (result.CoveredNodes < MinCoverage * rows * cols)
            {
                result.Message = $"only {result.CoveredNodes} of {rows * cols} grid nodes lie on a 3DFACE; the faces do not form a terrain surface.";
                return result;
            }
            FillGaps(z, known, rows, cols);

            // Filled values are means of known values, so this range matches the range of the
            // sampled nodes.
            double elevMin = double.MaxValue, elevMax = double.MinValue;
            foreach (double e in z) { elevMin = Math.Min(elevMin, e); elevMax = Math.Max(elevMax, e); }
            // pointCountUsed receives the number of covered nodes, not the number of faces.
            TerrainCommand.PersistElevationGrid(db, z, cols, rows, minX, maxX, minY, maxY,
                elevationMinM: elevMin, elevationMaxM: elevMax, pointCountUsed: result.CoveredNodes);
            result.Rows = rows;
            result.Cols = cols;
            result.Succeeded = true;
            result.Message = $"persisted LEAFTOPO {rows}x{cols} from {result.SourceFaces} 3DFACE(s).";
            return result;
        }

        /// <summary>Z of the triangle's plane at (x, y) when the point lies inside it (edges included).</summary>
        internal static bool TryTriangleZ(Point3d[] t, double x, double y, out double z)
        {
            z = 0.0;
            // det is twice the signed plan area of the triangle. It is zero for vertical or
            // degenerate triangles, which are rejected.
            double det = (t[1].Y - t[2].Y) * (t[0].X - t[2].X) + (t[2].X - t[1].X) * (t[0].Y - t[2].Y);
            if (Math.Abs(det) <= 1e-12) return false;
            // a, b and c are barycentric weights. For the triangle (0,0,0), (2,0,2), (0,2,4) and
            // the point (1,1): det = 4, a = 0, b = 0.5, c = 0.5, so z = 0.5·2 + 0.5·4 = 3.
            double a = ((t[1].Y - t[2].Y) * (x - t[2].X) + (t[2].X - t[1].X) * (y - t[2].Y)) / det;
            double b = ((t[2].Y - t[0].Y) * (x - t[2].X) + (t[0].X - t[2].X) * (y - t[2].Y)) / det;
            double c = 1.0 - a - b;
            // The small negative tolerance accepts points just outside an edge, so nodes on shared
            // edges still match a triangle.
            const double eps = -1e-9;
            if (a < eps || b < eps || c < eps) return false;
            z = a * t[0].Z + b * t[1].Z + c * t[2].Z;
            return true;
        }

        /// <summary>Fills unknown nodes ring by ring with the mean of their known 8-neighbours.</summary>
        private static void FillGaps(double[] z, bool[] known, int rows, int cols)
        {
            bool changed = true;
            while (changed)
            {
                changed = false;
                // Values are gathered first and written after the pass, so each ring averages only
                // nodes known when the pass began. For example, a node with known neighbours 10
                // and 14 gets 12.
                var fill = new List<(int Index, double Value)>();
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < cols; c++)
                    {
                        if (known[r * cols + c]) continue;
                        double sum = 0; int n = 0;
                        for (int rr = Math.Max(0, r - 1); rr <= Math.Min(rows - 1, r + 1); rr++)
                            for (int cc = Math.Max(0, c - 1); cc <= Math.Min(cols - 1, c + 1); cc++)
                                if (known[rr * cols + cc]) { sum += z[rr * cols + cc]; n++; }
                        if (n > 0) fill.Add((r * cols + c, sum / n));
                    }
                // The loop stops when a pass fills nothing. The coverage check guarantees known
                // nodes, so the connected grid ends fully filled.
                foreach (var f in fill) { z[f.Index] = f.Value; known[f.Index] = true; changed = true; }
            }
        }
    }
}
