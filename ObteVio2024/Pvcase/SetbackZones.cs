/*
 * Checks plan-view geometry against closed setback boundaries drawn on fixed layers, one layer for
 * each SetbackKind. Boundaries are read from model space inside a transaction and flattened to X/Y
 * point lists. Tracker and fence footprints, or packed frames, are then tested against them. A
 * footprint passes only when every vertex is inside or on every boundary and none of its edges
 * properly crosses a boundary edge. The public Database overloads open and commit their own
 * transaction and delegate to the internal overloads, which expect a caller's open transaction.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace ObteVio.Pvcase
{
    /// <summary>
    /// Setback graphic zones on discipline layers.
    /// </summary>
    public static class SetbackZones
    {
        /// <summary>
        /// Absolute tolerance used both for the collinearity test and as the threshold on
        /// orientation products, so it is compared against coordinate-squared quantities, not
        /// lengths.
        /// </summary>
        private const double Eps = 1e-9;

        /// <summary>
        /// Maps each kind to its exact layer name; any other enum value throws. The readers use
        /// this as the suffix to match, so xref and bind prefixes are still accepted.
        /// </summary>
        public static string LayerName(SetbackKind kind)
        {
            switch (kind)
            {
                case SetbackKind.FenceSetback:
                    return "APX-BNDY-SBCK-LINE-FENCE";
                case SetbackKind.ArraySetback:
                    return "APX-BNDY-SBCK-LINE-ARRAY";
                case SetbackKind.CollectionSetback:
                    return "APX-BNDY-SBCK-LINE-COLLECTION";
                default:
                    throw new ArgumentOutOfRangeException(nameof(kind), kind, null);
            }
        }

        /// <summary>
        /// Read closed setback polylines on a discipline layer (block children included).
        /// Vertices are taken in plan X/Y.
        /// </summary>
        public static IEnumerable<Polyline> ReadSetbackPolylines(Database db, SetbackKind kind)
        {
            if (db == null) throw new ArgumentNullException(nameof(db));

            // The returned polylines are new in-memory objects built from the point lists and
            // never added to the database, so they stay usable after the transaction ends.
            var result = new List<Polyline>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var verts in ReadSetbackBoundaries(tr, db, kind))
                {
                    result.Add(ToPolyline(verts));
                }

                tr.Commit();
            }

            return result;
        }

        public static bool IsInsideAllSetbacks(Point2d pt, IEnumerable<Polyline> polys)
        {
            // A null list means no constraint, and so does an empty one: the loop never runs and
            // the method returns true.
            if (polys == null) return true;

            foreach (Polyline poly in polys)
            {
                var verts = VerticesFromPolyline(poly);
                // Polylines with fewer than three vertices cannot enclose area and are skipped
                // rather than treated as failures.
                if (verts.Count < 3) continue;
                // The point must satisfy every polygon, so the allowed region is the intersection
                // of all setbacks.
                if (!PointInOrOnPolygon(pt, verts)) return false;
            }

            return true;
        }

        public static SetbackComplianceResult CheckTrackerCompliance(Database db)
        {
            if (db == null) throw new ArgumentNullException(nameof(db));
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var result = CheckTrackerCompliance(tr, db);
                tr.Commit();
                return result;
            }
        }

        public static SetbackComplianceResult CheckFenceCompliance(Database db)
        {
            if (db == null) throw new ArgumentNullException(nameof(db));
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var result = CheckFenceCompliance(tr, db);
                tr.Commit();
                return result;
            }
        }

        /// <summary>
        /// Keeps packed frames whose full footprint lies inside array setbacks.
        /// With no usable setback polylines all frames pass through unchanged.
        /// </summary>
        public static List<FramePacker.PackedFrame> FilterFramesInsideSetbacks(
            IReadOnlyList<FramePacker.PackedFrame> frames,
            IEnumerable<Polyline> setbackPolys,
            out int rejectedCount)
        {
            rejectedCount = 0;
            var accepted = new List<FramePacker.PackedFrame>();
            // Null input yields an empty list with rejectedCount left at zero.
            if (frames == null) return accepted;

            var setbacks = BoundariesFromPolylines(setbackPolys);
            if (setbacks.Count == 0)
            {
                accepted.AddRange(frames);
                return accepted;
            }

            foreach (var frame in frames)
            {
                // Frame footprints are always tested as closed, so the edge from the last vertex
                // back to the first is included in the crossing check.
                var verts = FrameVertices(frame);
                if (IsFootprintInsideAllSetbacks(verts, true, setbacks))
                    accepted.Add(frame);
                else
                    rejectedCount++;
            }

            return accepted;
        }

        #region Internals (use open Transaction)

        /// <summary>
        /// The array setback layer is checked against tracker footprints; setbacks.Count and
        /// subjects.Count are reported with the violation count so callers can tell "nothing to
        /// check" from "all compliant".
        /// </summary>
        internal static SetbackComplianceResult CheckTrackerCompliance(
            Transaction tr,
            Database db)
        {
            var setbacks = ReadSetbackBoundaries(tr, db, SetbackKind.ArraySetback);
            var subjects = ReadTrackerFootprints(tr, db);
            int violations = CountViolations(subjects, setbacks);
            return new SetbackComplianceResult(
                SetbackKind.ArraySetback,
                LayerName(SetbackKind.ArraySetback),
                setbacks.Count,
                subjects.Count,
                violations);
        }

        internal static SetbackComplianceResult CheckFenceCompliance(
            Transaction tr,
            Database db)
        {
            var setbacks = ReadSetbackBoundaries(tr, db, SetbackKind.FenceSetback);
            var subjects = ReadFenceFootprints(tr, db);
            int violations = CountViolations(subjects, setbacks);
            return new SetbackComplianceResult(
                SetbackKind.FenceSetback,
                LayerName(SetbackKind.FenceSetback),
                setbacks.Count,
                subjects.Count,
                violations);
        }

        internal static bool IsFootprintInsideAllSetbacks(
            IReadOnlyList<Point2d> footprint,
            bool closed,
            IReadOnlyList<IReadOnlyList<Point2d>> setbacks)
        {
            // An empty footprint fails outright, but an empty setback list passes everything.
            if (footprint == null || footprint.Count == 0) return false;
            if (setbacks == null || setbacks.Count == 0) return true;

            foreach (var setback in setbacks)
            {
                if (setback == null || setback.Count < 3) continue;

                // Vertex containment alone is not enough for a concave setback: a footprint can
                // have every corner inside while an edge cuts across a notch. The crossing test
                // below catches that case.
                foreach (var pt in footprint)
                {
                    if (!PointInOrOnPolygon(pt, setback))
                        return false;
                }

                // Only proper crossings fail here, so a footprint lying along a setback edge or
                // touching it at a vertex still passes.
                if (PolylineProperlyCrossesPolygon(footprint, closed, setback))
                    return false;
            }

            return true;
        }

        internal static bool IsFootprintInsideAllSetbacks(
            IReadOnlyList<(double X, double Y)> footprint,
            bool closed,
            IReadOnlyList<IReadOnlyList<(double X, double Y)>> setbacks)
        {
            return SetbackGeometry.IsFootprintInsideAllSetbacks(footprint, closed, setbacks);
        }

        /// <summary>
        /// Works in two passes. The first pass accepts any point lying on an edge, including the
        /// closing edge from the last vertex to the first. The second is an even-odd ray cast
        /// toward +X. For the square (0,0),(10,0),(10,10),(0,10) and point (5,5), only the edge
        /// from (10,0) to (10,10) has an intersection X of 10 greater than 5, so inside toggles
        /// once and ends true.
        /// </summary>
        internal static bool PointInOrOnPolygon(Point2d pt, IReadOnlyList<Point2d> poly)
        {
            if (poly == null) return false;
            int n = poly.Count;
            // Fewer than three vertices never contains anything, even a point lying on a
            // two-vertex segment.
            if (n < 3) return false;

            // On-edge counts as inside.
            int j = n - 1;
            for (int i = 0; i < n; i++)
            {
                if (PointOnSegment(pt, poly[j], poly[i]))
                    return true;
                j = i;
            }

            bool inside = false;
            j = n - 1;
            for (int i = 0; i < n; i++)
            {
                var pi = poly[i];
                var pj = poly[j];
                // The first clause requires the edge to straddle the horizontal through pt, which
                // guarantees pi.Y differs from pj.Y, so the division below cannot be by zero.
                // Using a strict > on both ends counts a vertex exactly at pt.Y only once.
                if (((pi.Y > pt.Y) != (pj.Y > pt.Y)) &&
                    (pt.X < (pj.X - pi.X) * (pt.Y - pi.Y) / (pj.Y - pi.Y) + pi.X))
                {
                    inside = !inside;
                }

                j = i;
            }

            return inside;
        }

        internal static bool PointInOrOnPolygon(
            double x, double y,
            IReadOnlyList<(double X, double Y)> poly)
        {
            return SetbackGeometry.PointInOrOnPolygon(x, y, poly);
        }

        #endregion

        #region Counting and readers

        private static int CountViolations(
            IReadOnlyList<SubjectFootprint> subjects,
            IReadOnlyList<IReadOnlyList<Point2d>> setbacks)
        {
            if (subjects == null || subjects.Count == 0) return 0;
            // With no setbacks nothing can be violated, so zero is returned without testing any
            // subject.
            if (setbacks == null || setbacks.Count == 0) return 0;

            int violations = 0;
            foreach (var subject in subjects)
            {
                if (!IsFootprintInsideAllSetbacks(subject.Vertices, subject.Closed, setbacks))
                    violations++;
            }

            return violations;
        }

        private static List<IReadOnlyList<Point2d>> ReadSetbackBoundaries(
            Transaction tr,
            Database db,
            SetbackKind kind)
        {
            string layerName = LayerName(kind);
            var result = new List<IReadOnlyList<Point2d>>();

            // Entities are filtered by the suffix-aware layer match, and only closed linear shapes
            // are kept as boundaries. Open lines on a setback layer are ignored.
            CivilDrawingTraversal.ForEachModelSpaceEntity(tr, db, (ent, transform) =>
            {
                if (ent == null || !LayerMatches(ent.Layer, layerName)) return;
                if (CivilDrawingTraversal.TryReadLinearVertices(
                        ent, tr, transform, requireClosed: true, out var verts, out _))
                    result.Add(verts);
            });

            return result;
        }

        private static List<SubjectFootprint> ReadTrackerFootprints(Transaction tr, Database db)
        {
            var result = new List<SubjectFootprint>();
            var modelSpace = ModelSpace(tr, db);
            if (modelSpace == null) return result;

            // Only top-level model space entities are visited here; this reader does not use the
            // traversal helper the other two readers use, and no transform is applied.
            foreach (ObjectId id in modelSpace)
            {
                var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (ent == null) continue;

                // A polyline counts as a tracker only when it is on the LEAF-TRACKERS layer and
                // has at least three vertices. It is read without requiring closure, and its own
                // closed flag decides whether the closing edge is tested.
                if (TryReadPolylineVertices(ent, tr, false, out var verts, out bool closed) &&
                    string.Equals(ent.Layer, "LEAF-TRACKERS", StringComparison.OrdinalIgnoreCase) &&
                    verts.Count >= 3)
                {
                    result.Add(new SubjectFootprint { Vertices = verts, Closed = closed });
                    // Skips the block-reference test for entities already accepted as polylines.
                    continue;
                }

                // Block references contribute a footprint only when the tracker row reader can
                // build a spec from them, and that footprint is always treated as closed.
                if (ent is BlockReference br &&
                    TrackerRowReader.TryBuildPvcaseTrackerFootprintSpec(br, out var spec))
                {
                    result.Add(new SubjectFootprint
                    {
                        Vertices = spec.Vertices,
                        Closed = true
                    });
                }
            }

            return result;
        }

        private static List<SubjectFootprint> ReadFenceFootprints(Transaction tr, Database db)
        {
            var result = new List<SubjectFootprint>();

            CivilDrawingTraversal.ForEachModelSpaceEntity(tr, db, (ent, transform) =>
            {
                // Fence lines may be open, so two vertices are enough. Their closed flag keeps an
                // open fence from being tested on a closing edge it does not have.
                if (ent == null || !CivilLayers.IsFenceLayer(ent.Layer)) return;
                if (CivilDrawingTraversal.TryReadLinearVertices(
                        ent, tr, transform, requireClosed: false, out var verts, out bool closed) &&
                    verts.Count >= 2)
                {
                    result.Add(new SubjectFootprint { Vertices = verts, Closed = closed });
                }
            });

            return result;
        }

        /// <summary>
        /// Pairs a footprint's plan vertices with whether the segment from the last vertex back to
        /// the first is part of its outline.
        /// </summary>
        private sealed class SubjectFootprint
        {
            public List<Point2d> Vertices { get; set; }
            public bool Closed { get; set; }
        }

        private static BlockTableRecord ModelSpace(Transaction tr, Database db)
        {
            var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
            if (bt == null) return null;
            return tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
        }

        /// <summary>
        /// Reads lightweight, 2D and 3D polylines. Z is dropped and bulges are ignored, so arc
        /// segments are tested as straight chords. The minimum is three vertices when closure is
        /// required and two otherwise. Sub-vertices that do not open as the expected vertex type
        /// are skipped, which can push the count below that minimum.
        /// </summary>
        private static bool TryReadPolylineVertices(
            Entity ent,
            Transaction tr,
            bool requireClosed,
            out List<Point2d> verts,
            out bool closed)
        {
            verts = new List<Point2d>();
            closed = false;

            if (ent is Polyline pl)
            {
                closed = pl.Closed;
                if (requireClosed && !closed) return false;
                for (int i = 0; i < pl.NumberOfVertices; i++)
                    verts.Add(pl.GetPoint2dAt(i));
                return verts.Count >= (requireClosed ? 3 : 2);
            }

            if (ent is Polyline2d pl2d)
            {
                closed = pl2d.Closed;
                if (requireClosed && !closed) return false;
                foreach (ObjectId vid in pl2d)
                {
                    if (!(tr.GetObject(vid, OpenMode.ForRead) is Vertex2d v)) continue;
                    verts.Add(new Point2d(v.Position.X, v.Position.Y));
                }
                return verts.Count >= (requireClosed ? 3 : 2);
            }

            if (ent is Polyline3d pl3d)
            {
                closed = pl3d.Closed;
                if (requireClosed && !closed) return false;
                foreach (ObjectId vid in pl3d)
                {
                    if (!(tr.GetObject(vid, OpenMode.ForRead) is PolylineVertex3d v)) continue;
                    verts.Add(new Point2d(v.Position.X, v.Position.Y));
                }
                return verts.Count >= (requireClosed ? 3 : 2);
            }

            return false;
        }

        /// <summary>
        /// Setback layers may appear as "$0$APX-BNDY-SBCK-LINE-..." or
        /// "{Drawing|Path}|APX-BNDY-SBCK-LINE-..." — match the discipline suffix, not the raw name.
        /// </summary>
        private static bool LayerMatches(string actualLayer, string expectedLayer)
        {
            // For example, "Site|APX-BNDY-SBCK-LINE-FENCE" and "$0$APX-BNDY-SBCK-LINE-FENCE" both
            // match the fence layer, while "APX-BNDY-SBCK-LINE-FENCE-OLD" does not. A null actual
            // layer fails both tests and returns false.
            if (string.Equals(actualLayer, expectedLayer, StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.IsNullOrWhiteSpace(actualLayer) || string.IsNullOrWhiteSpace(expectedLayer))
                return false;
            return actualLayer.EndsWith("|" + expectedLayer, StringComparison.OrdinalIgnoreCase)
                || actualLayer.EndsWith("$0$" + expectedLayer, StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #region Geometry helpers

        private static List<IReadOnlyList<Point2d>> BoundariesFromPolylines(
            IEnumerable<Polyline> polys)
        {
            var result = new List<IReadOnlyList<Point2d>>();
            if (polys == null) return result;

            foreach (var poly in polys)
            {
                var verts = VerticesFromPolyline(poly);
                // Degenerate polylines are dropped here, so an input made only of them leaves the
                // list empty and FilterFramesInsideSetbacks then accepts every frame.
                if (verts.Count >= 3)
                    result.Add(verts);
            }

            return result;
        }

        private static List<Point2d> VerticesFromPolyline(Polyline poly)
        {
            var verts = new List<Point2d>();
            if (poly == null) return verts;

            int n = poly.NumberOfVertices;
            for (int i = 0; i < n; i++)
                verts.Add(poly.GetPoint2dAt(i));
            return verts;
        }

        private static List<Point2d> FrameVertices(FramePacker.PackedFrame frame)
        {
            var verts = new List<Point2d>();
            if (frame?.Vertices == null) return verts;

            foreach (var v in frame.Vertices)
                verts.Add(new Point2d(v.x, v.y));
            return verts;
        }

        private static Polyline ToPolyline(IReadOnlyList<Point2d> verts)
        {
            // Every segment is straight, with zero bulge and zero widths, matching how the
            // boundaries were flattened, and the result is forced closed.
            var pl = new Polyline(verts.Count);
            for (int i = 0; i < verts.Count; i++)
                pl.AddVertexAt(i, verts[i], 0.0, 0.0, 0.0);
            pl.Closed = true;
            return pl;
        }

        /// <summary>
        /// True if any footprint edge properly crosses any setback edge.
        /// Edges that only touch or overlap do not count as crossing.
        /// </summary>
        private static bool PolylineProperlyCrossesPolygon(
            IReadOnlyList<Point2d> pts,
            bool closed,
            IReadOnlyList<Point2d> poly)
        {
            // A closed footprint of n points has n edges, the last one wrapping through the modulo
            // below. An open one has n - 1 edges, and a single point has none. Setback polygons
            // always wrap.
            int edgeCount = closed ? pts.Count : pts.Count - 1;
            if (edgeCount <= 0) return false;

            for (int i = 0; i < edgeCount; i++)
            {
                var a = pts[i];
                var b = pts[(i + 1) % pts.Count];

                for (int j = 0; j < poly.Count; j++)
                {
                    var c = poly[j];
                    var d = poly[(j + 1) % poly.Count];
                    if (SegmentsProperlyIntersect(a, b, c, d))
                        return true;
                }
            }

            return false;
        }

        private static bool SegmentsProperlyIntersect(
            Point2d a, Point2d b, Point2d c, Point2d d)
        {
            double o1 = Orient(a, b, c);
            double o2 = Orient(a, b, d);
            double o3 = Orient(c, d, a);
            double o4 = Orient(c, d, b);

            // Each endpoint pair must lie strictly on opposite sides of the other segment. For
            // a=(0,0), b=(2,0), c=(1,-1), d=(1,1), o1*o2 = -2*2 = -4 and o3*o4 = 2*-2 = -4, so the
            // result is true. When any point is collinear, its product is near zero and the result
            // is false.
            return (o1 * o2 < -Eps) && (o3 * o4 < -Eps);
        }

        private static double Orient(Point2d a, Point2d b, Point2d c)
        {
            // Twice the signed area of triangle abc, positive when c lies to the left of the
            // direction from a to b and zero when the three points are collinear.
            return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        }

        private static bool PointOnSegment(Point2d p, Point2d a, Point2d b)
        {
            // First requires p to be collinear with a and b, then checks that it falls within
            // their bounding box widened by Eps, which confines it to the segment rather than the
            // infinite line.
            if (Math.Abs(Orient(a, b, p)) > Eps)
                return false;

            return p.X >= Math.Min(a.X, b.X) - Eps && p.X <= Math.Max(a.X, b.X) + Eps &&
                   p.Y >= Math.Min(a.Y, b.Y) - Eps && p.Y <= Math.Max(a.Y, b.Y) + Eps;
        }

        #endregion
    }
}
