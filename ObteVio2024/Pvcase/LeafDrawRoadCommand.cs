using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Performance;

namespace ObteVio.Pvcase
{
    /// <summary>
    /// LEAFDRAWROAD – draw a road along a centerline with rounded corners.
    ///
    /// Workflow:
    ///   1. Enter road width (total, both edges combined).
    ///   2. Enter fillet radius for the rounded corners of each road edge.
    ///   3. Enter offset distance from the road to the auxiliary edge lines.
    ///   4. Select centerline polyline (or press Enter to pick two points).
    ///   5. The command draws:
    ///      - Two road edge polylines (left + right of centerline) with fillet arcs on the corners
    ///      - Two offset edge polylines at centerline ± width/2 + offset (also with fillet arcs)
    ///
    /// The fillet arcs are precomputed as explicit bulge values so the output is a single
    /// LWPOLYLINE with correct geometry (no AutoCAD grips on invisible arc points).
    /// </summary>
    public class LeafDrawRoadCommand
    {
        private const string EdgeLayer  = "LEAF-PVCASE-ROAD";
        private const string OffsetLayer = "LEAF-PVCASE-ROAD-OFFSET";

        [CommandMethod("LEAFDRAWROAD")]
        public void LeafDrawRoad()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            Database db = doc.Database;
            Editor ed = doc.Editor;

            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFDRAWROAD")) {
                using (PerformanceCommandRunner.Begin("LEAFDRAWROAD", doc)) {
            try
            {
                // ── 1. Gather parameters ─────────────────────────────────────
                double roadWidth    = PromptDouble(ed, "Road width",             4.0);
                // A NaN result is how PromptDouble reports Esc; every cancel path exits before any
                // entity is created, so nothing is left half drawn.
                if (double.IsNaN(roadWidth)) { TrackDrawRoad("Cancelled", 0); return; }

                double filletRadius = PromptDouble(ed, "Edge rounding radius",   12.0);
                if (double.IsNaN(filletRadius)) { TrackDrawRoad("Cancelled", 0); return; }

                double offsetDist   = PromptDouble(ed, "Offset from road",        1.0);
                if (double.IsNaN(offsetDist)) { TrackDrawRoad("Cancelled", 0); return; }

                // ── 2. Centerline ────────────────────────────────────────────
                ObjectId centerId = SelectOrDrawCenterline(ed, db);
                if (centerId == ObjectId.Null) { TrackDrawRoad("Cancelled", 0); return; }

                List<(double x, double y)> centerPts;
                bool closed;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    Polyline cp = (Polyline)tr.GetObject(centerId, OpenMode.ForRead);
                    centerPts = new List<(double x, double y)>(cp.NumberOfVertices);
                    for (int i = 0; i < cp.NumberOfVertices; i++)
                    {
                        Point2d p = cp.GetPoint2dAt(i);
                        centerPts.Add((p.X, p.Y));
                    }
                    // A closed centerline (a loop road) gives closed edges along its closing
                    // segment too; a closed two-vertex one is a single segment, drawn as open.
                    closed = cp.Closed && cp.NumberOfVertices > 2;
                    tr.Commit();
                }

                // A single-vertex polyline yields no segments to offset or fillet, so the command
                // stops here and records a failure rather than a cancel.
                if (centerPts.Count < 2)
                {
                    ed.WriteMessage("\nLEAFDRAWROAD: centerline has fewer than 2 vertices, aborting.");
                    TrackDrawRoad("Failed", 0);
                    return;
                }

                // The width prompt is the total road width, so each edge sits half of it from the
                // centerline; width 4.0 gives edges at +2.0 and -2.0.
                double hw = roadWidth / 2.0;

                // ── 3. Draw geometry ─────────────────────────────────────────
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

                    // Layers are created before any entity is assigned to them, because a polyline
                    // cannot take a layer name the table does not yet hold.
                    EnsureLayer(tr, db, EdgeLayer,   2);  // yellow
                    EnsureLayer(tr, db, OffsetLayer, 8);  // dark grey

                    // Road edges (left / right of centerline)
                    DrawFilleted(btr, tr, RoadCommand.ComputeOffsetPolyline(centerPts,  hw, closed), filletRadius, EdgeLayer, closed);
                    DrawFilleted(btr, tr, RoadCommand.ComputeOffsetPolyline(centerPts, -hw, closed), filletRadius, EdgeLayer, closed);

                    // Offset edge lines
                    DrawFilleted(btr, tr, RoadCommand.ComputeOffsetPolyline(centerPts,  hw + offsetDist, closed), filletRadius, OffsetLayer, closed);
                    DrawFilleted(btr, tr, RoadCommand.ComputeOffsetPolyline(centerPts, -(hw + offsetDist), closed), filletRadius, OffsetLayer, closed);

                    tr.Commit();
                }

                double totalLen = PolylineLength(centerPts, closed);
                ed.WriteMessage(
                    $"\nLEAFDRAWROAD: road width={roadWidth:F2} radius={filletRadius:F2} " +
                    $"offset={offsetDist:F2} centerline-length={totalLen:F2}\n");
                // Four is fixed because success always draws two road edges and two offset lines.
                TrackDrawRoad("Succeeded", 4);
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage($"\nLEAFDRAWROAD error: {ex.GetType().Name}: {ex.Message}\n");
                TrackDrawRoad("Failed", 0);
            }
                }}
        }

        private static void TrackDrawRoad(string status, int roadEdgesDrawn) =>
            Test1.Telemetry.Telemetry.TrackEvent("LEAFDRAWROAD",
                new Dictionary<string, string>
                {
                    ["command_status"]    = status,
                    ["count_road_edges"]  = roadEdgesDrawn.ToString(),
                });

        // ── Prompt helpers ───────────────────────────────────────────────────

        private static double PromptDouble(Editor ed, string label, double defaultValue)
        {
            var opts = new PromptDoubleOptions($"\n{label} <{defaultValue:F2}>: ")
            {
                DefaultValue = defaultValue,
                AllowNone    = true,
                AllowNegative = false,
                AllowZero    = false,
            };
            PromptDoubleResult res = ed.GetDouble(opts);
            if (res.Status == PromptStatus.Cancel) return double.NaN;
            // With AllowNone, pressing Enter returns None, and that falls back to the shown
            // default; zero and negatives are rejected by the prompt itself.
            return res.Status != PromptStatus.None ? res.Value : defaultValue;
        }

        private static ObjectId SelectOrDrawCenterline(Editor ed, Database db)
        {
            var opts = new PromptEntityOptions("\nSelect centerline polyline (Enter to draw two-point centerline): ");
            opts.SetRejectMessage("\nMust be a Polyline.");
            opts.AddAllowedClass(typeof(Polyline), false);
            opts.AllowNone = true;

            PromptEntityResult res = ed.GetEntity(opts);
            // Esc aborts the command, while Enter (None) falls through to the two-point fallback
            // below.
            if (res.Status == PromptStatus.Cancel) return ObjectId.Null;
            if (res.Status == PromptStatus.OK) return res.ObjectId;

            // No selection → draw a straight 2-point polyline
            PromptPointResult p1 = ed.GetPoint(new PromptPointOptions("\nCenterline start point: "));
            if (p1.Status != PromptStatus.OK) return ObjectId.Null;

            // The base point draws a rubber-band line from the start point while the end point is
            // picked.
            PromptPointResult p2 = ed.GetPoint(new PromptPointOptions("\nCenterline end point: ")
            {
                UseBasePoint = true,
                BasePoint    = p1.Value,
            });
            if (p2.Status != PromptStatus.OK) return ObjectId.Null;

            // The fallback line is committed to the drawing as its own entity, so it stays behind
            // as the centerline after the command ends.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                Polyline pl = new Polyline();
                pl.AddVertexAt(0, new Point2d(p1.Value.X, p1.Value.Y), 0, 0, 0);
                pl.AddVertexAt(1, new Point2d(p2.Value.X, p2.Value.Y), 0, 0, 0);
                btr.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
                ObjectId oid = pl.ObjectId;
                tr.Commit();
                return oid;
            }
        }

        // ── Geometry: fillet insertion ────────────────────────────────────────

        /// <summary>
        /// Takes a sharp-cornered polyline and returns a new polyline where each interior
        /// vertex (each vertex, when closed) has been replaced by a tangent fillet arc (bulge
        /// segment).
        /// The result is drawn as a single LWPOLYLINE – no extra invisible points.
        /// </summary>
        private static void DrawFilleted(
            BlockTableRecord btr,
            Transaction tr,
            IReadOnlyList<(double x, double y)> sharpPts,
            double radius,
            string layer,
            bool closed)
        {
            // Build list of output points with explicit bulge per segment.
            var pts = new List<(double x, double y, double bulge)>(sharpPts.Count + 8);
            int n = sharpPts.Count;

            // First point always present when open; when closed it is filleted below
            if (!closed) pts.Add((sharpPts[0].x, sharpPts[0].y, 0));

            // When open, only interior vertices get a fillet; the first and last points are copied
            // unchanged, so lists of two points pass straight through. When closed, every vertex
            // gets one, its neighbours wrapping round the closing segment.
            for (int i = closed ? 0 : 1; i < (closed ? n : n - 1); i++)
            {
                var prev = sharpPts[(i + n - 1) % n];
                var cur  = sharpPts[i];
                var next = sharpPts[(i + 1) % n];

                double dx1 = cur.x  - prev.x, dy1 = cur.y  - prev.y;
                double dx2 = next.x - cur.x,  dy2 = next.y - cur.y;

                double len1 = Math.Sqrt(dx1 * dx1 + dy1 * dy1);
                double len2 = Math.Sqrt(dx2 * dx2 + dy2 * dy2);

                // A repeated vertex gives a zero-length segment with no direction, so it is kept
                // sharp instead of dividing by zero.
                if (len1 < 1e-9 || len2 < 1e-9)
                {
                    pts.Add((cur.x, cur.y, 0));
                    continue;
                }

                double ux1 = dx1 / len1, uy1 = dy1 / len1;
                double ux2 = dx2 / len2, uy2 = dy2 / len2;

                double cross = ux1 * uy2 - uy1 * ux2;
                double dot   = ux1 * ux2 + uy1 * uy2;

                // A dot of 0.99995 means the turn is under about 0.6 degrees; such near-collinear
                // vertices are kept as plain points.
                if (dot >= 0.99995)
                {
                    // Essentially straight — no fillet needed
                    pts.Add((cur.x, cur.y, 0));
                    continue;
                }

                // Angle between the segment directions and trim distance
                double interiorAngle = Math.Acos(Math.Max(-1, Math.Min(1, dot)));
                // Here interiorAngle is the angle between the two directions, so this value is its
                // supplement; trim = r·tan(deflection/2). Example: a 90° turn with radius 12 trims
                // 12 along each segment.
                double turnAngle     = Math.PI - interiorAngle;
                double trim          = radius / Math.Tan(turnAngle / 2.0);

                // Each fillet may use at most half of either adjoining segment, so fillets at
                // neighbouring corners cannot overlap; a corner that needs more is left sharp
                // rather than shrinking the radius.
                double maxTrim = Math.Min(len1, len2) * 0.5;
                if (trim > maxTrim || double.IsInfinity(trim) || double.IsNaN(trim))
                {
                    pts.Add((cur.x, cur.y, 0));
                    continue;
                }

                // Fillet arc start (pt A) and end (pt B)
                double ax = cur.x - ux1 * trim, ay = cur.y - uy1 * trim;
                double bx = cur.x + ux2 * trim, by = cur.y + uy2 * trim;

                // Bulge = tan(θ/4) where θ is the arc sweep angle
                // Sign: positive = counter-clockwise, negative = clockwise
                double bulgeMag = Math.Tan(interiorAngle / 4.0);
                // A positive cross product is a left (counter-clockwise) turn, which matches
                // AutoCAD's positive bulge direction.
                double bulge    = cross > 0 ? bulgeMag : -bulgeMag;

                // Arc start point A carries the bulge of the A→B arc
                pts.Add((ax, ay, bulge));
                // Arc end point B
                pts.Add((bx, by, 0));
            }

            // Last point when open; when closed the closing segment runs back to the first point
            var last = sharpPts[sharpPts.Count - 1];
            if (!closed) pts.Add((last.x, last.y, 0));

            // Write LWPOLYLINE with bulges
            Polyline pl = new Polyline();
            // Vertices are added in list order, so each bulge applies to the segment leaving its
            // own vertex, from A to B.
            for (int i = 0; i < pts.Count; i++)
                pl.AddVertexAt(i, new Point2d(pts[i].x, pts[i].y), pts[i].bulge, 0, 0);
            pl.Closed = closed;

            pl.Layer = layer;
            btr.AppendEntity(pl);
            tr.AddNewlyCreatedDBObject(pl, true);
        }

        // ── Small helpers ────────────────────────────────────────────────────

        private static double PolylineLength(IReadOnlyList<(double x, double y)> pts, bool closed)
        {
            double len = 0;
            // Sums the straight segments of the sharp centerline (with the closing one when
            // closed), so the reported length ignores fillet arcs and is only for the summary message.
            for (int i = 0; i < pts.Count - (closed ? 0 : 1); i++)
            {
                double dx = pts[(i + 1) % pts.Count].x - pts[i].x;
                double dy = pts[(i + 1) % pts.Count].y - pts[i].y;
                len += Math.Sqrt(dx * dx + dy * dy);
            }
            return len;
        }

        private static void EnsureLayer(Transaction tr, Database db, string name, short colorIndex)
        {
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // An existing layer is left as is, so its colour is not reset to the default given
            // here.
            if (lt.Has(name)) return;
            lt.UpgradeOpen();
            var rec = new LayerTableRecord
            {
                Name  = name,
                Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                            Autodesk.AutoCAD.Colors.ColorMethod.ByAci, colorIndex),
            };
            lt.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }
    }
}
