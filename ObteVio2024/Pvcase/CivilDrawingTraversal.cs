/*
 * Walks model space, including geometry nested in block references, and turns linear entities into
 * vertex lists in the coordinates given by an accumulated transform. ForEachModelSpaceEntity
 * starts a recursive walk from the identity transform. It hands each entity and its composed block
 * transform to a visitor, while a shared counter and timestamp are passed to AutoCadUiPump between
 * entities. TryReadLinearVertices and its 3D form take an entity and such a transform. They read
 * polyline vertices directly, take line endpoints and sample other open curves at thirteen evenly
 * spaced parameters, and fail when too few points result.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace ObteVio.Pvcase
{
    internal static class CivilDrawingTraversal
    {
        /// <summary>
        /// Returns without visiting anything when any argument is null or the drawing has no model
        /// space. The pump counter and timestamp start here and are passed by reference, so their
        /// state carries across every recursion level.
        /// </summary>
        internal static void ForEachModelSpaceEntity(
            Transaction tr,
            Database db,
            Action<Entity, Matrix3d> visit)
        {
            if (tr == null || db == null || visit == null) return;
            var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
            if (bt == null || !bt.Has(BlockTableRecord.ModelSpace)) return;
            int entitiesSincePump = 0;
            long lastPumpTimestamp = AutoCadUiPump.Timestamp();
            VisitBlockTableRecord(
                tr,
                bt[BlockTableRecord.ModelSpace],
                Matrix3d.Identity,
                visit,
                new HashSet<ObjectId>(),
                0,
                ref entitiesSincePump,
                ref lastPumpTimestamp);
        }

        /// <summary>
        /// Arc and Spline count as linear here, while Circle and Ellipse do not, which matches the
        /// curves TryReadLinearVertices3d will sample.
        /// </summary>
        internal static bool IsLinearCivilEntity(Entity? ent)
        {
            if (ent == null) return false;
            if (ent is Polyline || ent is Polyline2d || ent is Polyline3d)
                return true;
            if (ent is Line || ent is Arc || ent is Spline)
                return true;
            return false;
        }

        internal static bool TryReadLinearVertices(
            Entity? ent,
            Transaction? tr,
            Matrix3d transform,
            bool requireClosed,
            out List<Point2d> verts,
            out bool closed)
        {
            verts = new List<Point2d>();
            if (!TryReadLinearVertices3d(ent, tr, transform, requireClosed, out List<Point3d> points3d, out closed, out _))
                return false;
            for (int pointIndex = 0; pointIndex < points3d.Count; pointIndex++)
                verts.Add(new Point2d(points3d[pointIndex].X, points3d[pointIndex].Y));
            // Each point is projected onto XY by dropping Z, and the hasSourceZ result of the 3D
            // read is discarded.
            return verts.Count >= (requireClosed ? 3 : 2);
        }

        internal static bool TryReadLinearVertices3d(
            Entity? ent,
            Transaction? tr,
            Matrix3d transform,
            bool requireClosed,
            out List<Point3d> verts,
            out bool closed,
            out bool hasSourceZ)
        {
            // All outputs are assigned before any early return, so a null entity yields an empty
            // list with closed and hasSourceZ false.
            verts = new List<Point3d>();
            closed = false;
            hasSourceZ = false;
            if (ent == null) return false;

            if (ent is Polyline pl)
            {
                closed = pl.Closed;
                // A closed shape is demanded only when requireClosed is set, and an open polyline
                // then fails before any vertex is read.
                if (requireClosed && !closed) return false;
                for (int vi = 0; vi < pl.NumberOfVertices; vi++)
                    Add(verts, pl.GetPoint3dAt(vi).TransformBy(transform), ref hasSourceZ);
                return verts.Count >= (requireClosed ? 3 : 2);
            }

            if (ent is Polyline2d pl2d)
            {
                closed = pl2d.Closed;
                if (requireClosed && !closed) return false;
                // Old-style 2D and 3D polylines store vertices as separate objects, so each one is
                // opened through the transaction. Ids that do not open as the expected vertex type
                // are skipped.
                foreach (ObjectId vid in pl2d)
                {
                    if (tr.GetObject(vid, OpenMode.ForRead) is Vertex2d v)
                        Add(verts, v.Position.TransformBy(transform), ref hasSourceZ);
                }
                return verts.Count >= (requireClosed ? 3 : 2);
            }

            if (ent is Polyline3d pl3d)
            {
                closed = pl3d.Closed;
                if (requireClosed && !closed) return false;
                foreach (ObjectId vid in pl3d)
                {
                    if (tr.GetObject(vid, OpenMode.ForRead) is PolylineVertex3d v)
                        Add(verts, v.Position.TransformBy(transform), ref hasSourceZ);
                }
                return verts.Count >= (requireClosed ? 3 : 2);
            }

            // Only the three polyline kinds can satisfy requireClosed. Lines and sampled curves
            // always leave closed false.
            if (requireClosed) return false;

            if (ent is Line line)
            {
                Add(verts, line.StartPoint.TransformBy(transform), ref hasSourceZ);
                Add(verts, line.EndPoint.TransformBy(transform), ref hasSourceZ);
                return verts.Count >= 2;
            }

            // Any other curve, such as an Arc or Spline, is sampled. Circle and Ellipse are
            // excluded even though they are curves.
            if (ent is Curve curve && ent is not Circle && ent is not Ellipse)
                return TrySampleCurve3d(curve, transform, verts, ref hasSourceZ);

            return false;
        }

        private static void VisitBlockTableRecord(
            Transaction tr,
            ObjectId btrId,
            Matrix3d transform,
            Action<Entity, Matrix3d> visit,
            HashSet<ObjectId> activeBtrs,
            int depth,
            ref int entitiesSincePump,
            ref long lastPumpTimestamp)
        {
            // Nesting deeper than 12 block levels is cut off, so records reached at depth 13 or
            // more are ignored.
            if (btrId.IsNull || depth > 12) return;
            // activeBtrs holds only the records on the current path, so a block that contains
            // itself is not re-entered. Because the id is removed on exit, the same block
            // referenced twice side by side is still walked both times.
            if (activeBtrs.Contains(btrId)) return;
            if (tr.GetObject(btrId, OpenMode.ForRead, false) is not BlockTableRecord rec) return;

            activeBtrs.Add(btrId);
            foreach (ObjectId objectId in rec)
            {
                if (tr.GetObject(objectId, OpenMode.ForRead, false) is not Entity ent) continue;
                // A block reference is itself visited, with the parent's transform, before its
                // contents are walked.
                visit(ent, transform);
                AutoCadUiPump.PumpIfDue(ref entitiesSincePump, ref lastPumpTimestamp);
                if (ent is not BlockReference blockReference) continue;
                // Fall back to the caller's transform when the block transform cannot be composed.
                Matrix3d childTransform;
                // Composing parent times child maps nested coordinates outward. A reference
                // translated by (10, 0, 0) inside one translated by (5, 0, 0) places the child
                // geometry 15 units along X.
                try { childTransform = transform * blockReference.BlockTransform; }
                catch { childTransform = transform; }
                VisitBlockTableRecord(tr, blockReference.BlockTableRecord, childTransform, visit,
                    activeBtrs, depth + 1, ref entitiesSincePump, ref lastPumpTimestamp);
            }
            activeBtrs.Remove(btrId);
        }

        private static bool TrySampleCurve(Curve curve, Matrix3d transform, List<Point2d> verts)
        {
            var pts = new List<Point3d>();
            bool ignored = false;
            if (!TrySampleCurve3d(curve, transform, pts, ref ignored))
                return false;
            for (int pointIndex = 0; pointIndex < pts.Count; pointIndex++)
                verts.Add(new Point2d(pts[pointIndex].X, pts[pointIndex].Y));
            return verts.Count >= 2;
        }

        private static bool TrySampleCurve3d(
            Curve curve,
            Matrix3d transform,
            List<Point3d> verts,
            ref bool hasSourceZ)
        {
            try
            {
                double start = curve.StartParam;
                double end = curve.EndParam;
                // Non-finite bounds, or a parameter span of 1e-12 or less, make the curve
                // unsampleable, and nothing is added.
                if (double.IsNaN(start) || double.IsInfinity(start) ||
                    double.IsNaN(end) || double.IsInfinity(end) ||
                    Math.Abs(end - start) <= 1e-12)
                    return false;
                // Thirteen samples, for i from 0 to 12, include both ends. For parameters 0 to 6,
                // the points fall at 0, 0.5, 1 and so on up to 6.
                for (int i = 0; i <= 12; i++)
                {
                    double t = start + (end - start) * i / 12.0;
                    Add(verts, curve.GetPointAtParameter(t).TransformBy(transform), ref hasSourceZ);
                }
                return verts.Count >= 2;
            }
            catch
            {
                // Any exception from the curve calls reports failure, and points already added
                // stay in verts.
                return false;
            }
        }

        private static void Add(List<Point3d> verts, Point3d point, ref bool hasSourceZ)
        {
            // Z is tested after the transform, so a flat entity placed by an elevated block
            // reference still sets hasSourceZ. The flag is only ever set, never cleared.
            if (Math.Abs(point.Z) > 1e-6) hasSourceZ = true;
            verts.Add(point);
        }
    }
}
