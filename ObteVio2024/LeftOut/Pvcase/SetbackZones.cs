/*
 * Reads closed setback boundaries of one kind from model space and tests footprints against them.
 * A footprint passes a boundary only when every vertex lies inside or on it and none of its
 * segments properly crosses a boundary edge, and it must pass every boundary. Public entry points
 * open and commit their own transaction, while the internal overloads take the caller's
 * transaction. The compliance checks gather setbacks plus subject footprints (tracker polylines or
 * blocks, or fence linework) and count the failures. Frame filtering turns in-memory polylines
 * into vertex lists and splits packed frames into accepted and rejected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace ObteVio.Pvcase
{
    /// <summary>
    /// PVcase setback boundary import and enforcement helpers.
    /// </summary>
    public static class SetbackZones
    {
        /// <summary>
        /// Absolute tolerance compared against Orient cross products, so its effective size scales
        /// with segment length; it makes near-collinear points count as on a segment and
        /// near-touching segments not count as crossing.
        /// </summary>
        private const double Eps = 1e-9;

        /// <summary>
        /// Official AutoCAD layer name for each PVcase setback kind.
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
                    // Undefined enum values throw here, and so does every reader that resolves a
                    // layer through this method.
                    throw new ArgumentOutOfRangeException(nameof(kind), kind, null);
            }
        }

        /// <summary>
        /// Reads closed setback polyline boundaries on the given layer (model space).
        /// </summary>
        public static IEnumerable<Polyline> ReadSetbackPolylines(Database db, SetbackKind kind)
        {
            if (db == null)
                throw new ArgumentNullException(nameof(db));

            var result = new List<Polyline>();

            // Each returned Polyline is built in memory by ToPolyline and never appended to the
            // database, so it outlives the transaction and belongs to the caller.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var verts in ReadSetbackBoundaries(tr, db, kind))
                    result.Add(ToPolyline(verts));

                tr.Commit();
            }

            return result;
        }

        /// <summary>
        /// True when the point is inside or on the boundary of every closed setback polyline.
        /// </summary>
        public static bool IsInsideAllSetbacks(Point2d pt, IEnumerable<Polyline> polys)
        {
            // A null collection imposes no constraint.
            if (polys == null)
                return true;

            foreach (var poly in polys)
            {
                var verts = VerticesFromPolyline(poly);
                // Boundaries with fewer than three vertices are skipped rather than rejecting the
                // point. Only vertex positions are read, so any arc segments are treated as
                // straight chords.
                if (verts.Count < 3)
                    continue;

                if (!PointInOrOnPolygon(pt, verts))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Scans existing AutoCAD objects for array-setback violations.
        /// </summary>
        public static SetbackComplianceResult CheckTrackerCompliance(Database db)
        {
            if (db == null)
                throw new ArgumentNullException(nameof(db));

            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Runs the transaction-based overload so the boundary and subject reads share one
                // transaction.
                var result = CheckTrackerCompliance(tr, db);
                tr.Commit();
                return result;
            }
        }

        /// <summary>
        /// Scans existing AutoCAD objects for fence-setback violations.
        /// </summary>
        public static SetbackComplianceResult CheckFenceCompliance(Database db)
        {
            if (db == null)
                throw new ArgumentNullException(nameof(db));

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var result = CheckFenceCompliance(tr, db);
                tr.Commit();
                return result;
            }
        }

        /// <summary>
        /// Filters packed table frames whose full footprint lies inside array setbacks.
        /// </summary>
        public static List<FramePacker.PackedFrame> FilterFramesInsideSetbacks(
            IReadOnlyList<FramePacker.PackedFrame> frames,
            IEnumerable<Polyline> setbackPolys,
            out int rejectedCount)
        {
            rejectedCount = 0;
            var accepted = new List<FramePacker.PackedFrame>();
            // Null input yields an empty list with rejectedCount left at 0.
            if (frames == null)
                return accepted;

            var boundaries = BoundariesFromPolylines(setbackPolys);
            // With no usable boundaries, every frame is accepted and rejectedCount stays 0.
            if (boundaries.Count == 0)
            {
                accepted.AddRange(frames);
                return accepted;
            }

            foreach (var frame in frames)
            {
                // Frames are tested as closed rings. For example, a frame (0,0),(2,0),(2,1),(0,1)
                // inside boundary (0,0),(10,0),(10,10),(0,10) passes: vertices on the edges count
                // as inside, and edges lying along the boundary are not proper crossings.
                if (IsFootprintInsideAllSetbacks(FrameVertices(frame), closed: true, boundaries))
                    accepted.Add(frame);
                else
                    rejectedCount++;
            }

            return accepted;
        }

        internal static SetbackComplianceResult CheckTrackerCompliance(Transaction tr, Database db)
        {
            var setbacks = ReadSetbackBoundaries(tr, db, SetbackKind.ArraySetback);
            var subjects = ReadTrackerFootprints(tr, db);
            var violations = CountViolations(subjects, setbacks);
            return new SetbackComplianceResult(
                SetbackKind.ArraySetback,
                LayerName(SetbackKind.ArraySetback),
                setbacks.Count,
                subjects.Count,
                violations);
        }

        internal static SetbackComplianceResult CheckFenceCompliance(Transaction tr, Database db)
        {
            var setbacks = ReadSetbackBoundaries(tr, db, SetbackKind.FenceSetback);
            var subjects = ReadFenceFootprints(tr, db);
            var violations = CountViolations(subjects, setbacks);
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
            // An empty footprint always fails, so it would count as a violation.
            if (footprint == null || footprint.Count == 0)
                return false;

            if (setbacks == null || setbacks.Count == 0)
                return true;

            foreach (var boundary in setbacks)
            {
                // Degenerate boundaries are ignored instead of failing every footprint.
                if (boundary == null || boundary.Count < 3)
                    continue;

                // Testing vertices alone misses a footprint whose corners all sit inside a concave
                // boundary while one edge leaves through a notch, so the crossing test below is
                // also needed.
                foreach (var pt in footprint)
                {
                    if (!PointInOrOnPolygon(pt, boundary))
                        return false;
                }

                if (PolylineProperlyCrossesPolygon(footprint, closed, boundary))
                    return false;
            }

            return true;
        }

        internal static bool IsFootprintInsideAllSetbacks(
            IReadOnlyList<(double X, double Y)> footprint,
            bool closed,
            IReadOnlyList<IReadOnlyList<(double X, double Y)>> setbacks)
        {
            // Forwards tuple-based footprints to SetbackGeometry.
            return SetbackGeometry.IsFootprintInsideAllSetbacks(footprint, closed, setbacks);
        }

        internal static bool PointInOrOnPolygon(Point2d pt, IReadOnlyList<Point2d> poly)
        {
            if (poly == null || poly.Count < 3)
                return false;

            // Edge hits are checked first so points on the boundary return true; the ray cast
            // below gives no dependable answer exactly on an edge.
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                if (PointOnSegment(pt, poly[j], poly[i]))
                    return true;
            }

            bool inside = false;
            // Even-odd ray casting toward +X: each edge that crosses the horizontal through the
            // point and lies to its right flips the state.
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                var pi = poly[i];
                var pj = poly[j];
                // The half-open comparison skips horizontal edges, so the division never has a
                // zero denominator, and a vertex shared by two edges is counted once. For square
                // (0,0),(4,0),(4,4),(0,4) and point (1,2), only the x=4 edge meets at X=4 > 1, so
                // inside ends true.
                var intersect = (pi.Y > pt.Y) != (pj.Y > pt.Y) &&
                                pt.X < (pj.X - pi.X) * (pt.Y - pi.Y) / (pj.Y - pi.Y) + pi.X;
                if (intersect)
                    inside = !inside;
            }

            return inside;
        }

        internal static bool PointInOrOnPolygon(double x, double y, IReadOnlyList<(double X, double Y)> poly)
        {
            return SetbackGeometry.PointInOrOnPolygon(x, y, poly);
        }

        private static int CountViolations(
            IReadOnlyList<SubjectFootprint> subjects,
            IReadOnlyList<IReadOnlyList<Point2d>> setbacks)
        {
            // No subjects or no setbacks both report zero violations, so a drawing without setback
            // linework counts as compliant.
            if (subjects == null || subjects.Count == 0)
                return 0;
            if (setbacks == null || setbacks.Count == 0)
                return 0;

            int count = 0;
            foreach (var subject in subjects)
            {
                // A subject is one violation however many boundaries it fails.
                if (!IsFootprintInsideAllSetbacks(subject.Vertices, subject.Closed, setbacks))
                    count++;
            }

            return count;
        }

        private static List<IReadOnlyList<Point2d>> ReadSetbackBoundaries(
            Transaction tr,
            Database db,
            SetbackKind kind)
        {
            var layerName = LayerName(kind);
            var result = new List<IReadOnlyList<Point2d>>();

            // The traversal supplies a transform with each entity, and it is passed on when
            // reading vertices.
            CivilDrawingTraversal.ForEachModelSpaceEntity(tr, db, (ent, transform) =>
            {
                // LayerMatches also accepts xref-qualified layer names.
                if (ent == null || !LayerMatches(ent.Layer, layerName))
                    return;

                // Open linework on a setback layer is ignored because only closed outlines can
                // bound an area.
                if (CivilDrawingTraversal.TryReadLinearVertices(ent, tr, transform, requireClosed: true, out var verts, out _))
                    result.Add(verts);
            });
            return result;
        }

        private static List<SubjectFootprint> ReadTrackerFootprints(Transaction tr, Database db)
        {
            var result = new List<SubjectFootprint>();
            // Iterates only top-level model-space entities without a transform, unlike the
            // traversal-based readers.
            var ms = ModelSpace(tr, db);
            if (ms == null)
                return result;

            foreach (ObjectId id in ms)
            {
                if (!(tr.GetObject(id, OpenMode.ForRead) is Entity ent))
                    continue;

                // The tracker layer match is exact apart from case, with no xref-qualified form.
                // Open tracker polylines keep Closed false and are tested as open chains.
                if (TryReadPolylineVertices(ent, tr, requireClosed: false, out var verts, out var closed) &&
                    string.Equals(ent.Layer, "LEAF-TRACKERS", StringComparison.OrdinalIgnoreCase) &&
                    verts.Count >= 3)
                {
                    result.Add(new SubjectFootprint { Vertices = verts, Closed = closed });
                }
                else if (ent is BlockReference br &&
                         TrackerRowReader.TryBuildPvcaseTrackerFootprintSpec(br, out var spec))
                {
                    result.Add(new SubjectFootprint { Vertices = spec.Vertices, Closed = true });
                }
            }

            return result;
        }

        private static List<SubjectFootprint> ReadFenceFootprints(Transaction tr, Database db)
        {
            var result = new List<SubjectFootprint>();
            CivilDrawingTraversal.ForEachModelSpaceEntity(tr, db, (ent, transform) =>
            {
                if (ent == null || !CivilLayers.IsFenceLayer(ent.Layer))
                    return;

                // Fences may be open, and a two-vertex fence is tested as a single segment.
                if (CivilDrawingTraversal.TryReadLinearVertices(ent, tr, transform, requireClosed: false, out var verts, out var closed) &&
                    verts.Count >= 2)
                {
                    result.Add(new SubjectFootprint { Vertices = verts, Closed = closed });
                }
            });
            return result;
        }

        private static BlockTableRecord ModelSpace(Transaction tr, Database db)
        {
            // Returns null when the block table cannot be read as a BlockTable, and the caller
            // then yields no trackers.
            var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
            if (bt == null)
                return null;

            return tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
        }

        private static bool TryReadPolylineVertices(
            Entity ent,
            Transaction tr,
            bool requireClosed,
            out List<Point2d> verts,
            out bool closed)
        {
            // The out values are always assigned, even when the method returns false.
            verts = new List<Point2d>();
            closed = false;

            if (ent is Polyline poly)
            {
                closed = poly.Closed;
                // Rejects open outlines before reading any vertices when a closed outline is
                // required.
                if (requireClosed && !closed)
                    return false;

                for (int v = 0; v < poly.NumberOfVertices; v++)
                    verts.Add(poly.GetPoint2dAt(v));

                // A closed outline needs three vertices to enclose area, while an open chain needs
                // two to form a segment.
                return verts.Count >= (requireClosed ? 3 : 2);
            }

            if (ent is Polyline2d poly2d)
            {
                closed = poly2d.Closed;
                if (requireClosed && !closed)
                    return false;

                foreach (ObjectId vid in poly2d)
                {
                    // Vertex entries of another type are skipped, which can leave too few vertices
                    // and a false result.
                    if (!(tr.GetObject(vid, OpenMode.ForRead) is Vertex2d vertex))
                        continue;

                    // Z is dropped, because all containment tests work in plan.
                    verts.Add(new Point2d(vertex.Position.X, vertex.Position.Y));
                }

                return verts.Count >= (requireClosed ? 3 : 2);
            }

            if (ent is Polyline3d poly3d)
            {
                closed = poly3d.Closed;
                if (requireClosed && !closed)
                    return false;

                foreach (ObjectId vid in poly3d)
                {
                    if (!(tr.GetObject(vid, OpenMode.ForRead) is PolylineVertex3d vertex))
                        continue;

                    verts.Add(new Point2d(vertex.Position.X, vertex.Position.Y));
                }

                return verts.Count >= (requireClosed ? 3 : 2);
            }

            // Entity types other than these three polyline kinds are never read as footprints.
            return false;
        }

        private static bool LayerMatches(string actualLayer, string expectedLayer)
        {
            // An exact case-insensitive match is tried first, so two null names also match here.
            if (string.Equals(actualLayer, expectedLayer, StringComparison.OrdinalIgnoreCase))
                return true;

            if (string.IsNullOrWhiteSpace(actualLayer) || string.IsNullOrWhiteSpace(expectedLayer))
                return false;

            // Accepts the attached-xref form "xref|layer" and the bound-xref form "xref$0$layer"
            // for the same base layer.
            return actualLayer.EndsWith("|" + expectedLayer, StringComparison.OrdinalIgnoreCase)
                   || actualLayer.EndsWith("$0$" + expectedLayer, StringComparison.OrdinalIgnoreCase);
        }

        private static List<IReadOnlyList<Point2d>> BoundariesFromPolylines(IEnumerable<Polyline> polys)
        {
            var result = new List<IReadOnlyList<Point2d>>();
            if (polys == null)
                return result;

            foreach (var poly in polys)
            {
                var verts = VerticesFromPolyline(poly);
                // Polylines with fewer than three vertices are dropped, matching the skip in
                // IsFootprintInsideAllSetbacks.
                if (verts.Count >= 3)
                    result.Add(verts);
            }

            return result;
        }

        private static List<Point2d> VerticesFromPolyline(Polyline poly)
        {
            var verts = new List<Point2d>();
            if (poly == null)
                return verts;

            for (int i = 0; i < poly.NumberOfVertices; i++)
                verts.Add(poly.GetPoint2dAt(i));

            return verts;
        }

        private static List<Point2d> FrameVertices(FramePacker.PackedFrame frame)
        {
            var verts = new List<Point2d>();
            // A null frame or a null vertex list yields an empty footprint, which then fails
            // containment and is rejected.
            if (frame?.Vertices == null)
                return verts;

            foreach (var (x, y) in frame.Vertices)
                verts.Add(new Point2d(x, y));

            return verts;
        }

        private static Polyline ToPolyline(IReadOnlyList<Point2d> verts)
        {
            // Zero bulge and widths make every segment straight, and Closed joins the last vertex
            // back to the first.
            var poly = new Polyline(verts.Count);
            for (int i = 0; i < verts.Count; i++)
                poly.AddVertexAt(i, verts[i], 0, 0, 0);

            poly.Closed = true;
            return poly;
        }

        private static bool PolylineProperlyCrossesPolygon(
            IReadOnlyList<Point2d> pts,
            bool closed,
            IReadOnlyList<Point2d> poly)
        {
            // A closed ring adds the wrap-around segment, so four points give four segments when
            // closed and three when open.
            int segCount = closed ? pts.Count : pts.Count - 1;
            // A single point on an open chain has no segments and cannot cross anything.
            if (segCount <= 0)
                return false;

            for (int i = 0; i < segCount; i++)
            {
                var p1 = pts[i];
                var p2 = pts[(i + 1) % pts.Count];

                for (int e = 0; e < poly.Count; e++)
                {
                    var e1 = poly[e];
                    // The modulo always closes the boundary, whatever the subject's closed flag.
                    var e2 = poly[(e + 1) % poly.Count];
                    if (SegmentsProperlyIntersect(p1, p2, e1, e2))
                        return true;
                }
            }

            return false;
        }

        private static bool SegmentsProperlyIntersect(Point2d a, Point2d b, Point2d c, Point2d d)
        {
            double o1 = Orient(a, b, c);
            double o2 = Orient(a, b, d);
            double o3 = Orient(c, d, a);
            double o4 = Orient(c, d, b);

            // Both products must be clearly negative, meaning each segment's endpoints lie
            // strictly on opposite sides of the other. Touching, endpoint contact and collinear
            // overlap are not crossings. For a=(0,0), b=(2,0), c=(1,-1), d=(1,1), o1·o2 = -2·2 and
            // o3·o4 = 2·-2, so the result is true.
            return o1 * o2 < -Eps && o3 * o4 < -Eps;
        }

        private static double Orient(Point2d a, Point2d b, Point2d c)
        {
            // Twice the signed triangle area, which is positive when c is left of the direction
            // a→b, zero when collinear and negative when right.
            return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        }

        private static bool PointOnSegment(Point2d p, Point2d a, Point2d b)
        {
            // The point must first be collinear within tolerance, then fall inside the segment's
            // bounding box widened by Eps.
            if (Math.Abs(Orient(a, b, p)) > Eps)
                return false;

            return p.X >= Math.Min(a.X, b.X) - Eps && p.X <= Math.Max(a.X, b.X) + Eps &&
                   p.Y >= Math.Min(a.Y, b.Y) - Eps && p.Y <= Math.Max(a.Y, b.Y) + Eps;
        }

        /// <summary>
        /// One subject outline to test, where Closed decides whether the segment from the last
        /// vertex back to the first is checked for crossings.
        /// </summary>
        private sealed class SubjectFootprint
        {
            public List<Point2d> Vertices { get; set; }
            public bool Closed { get; set; }
        }
    }
}
