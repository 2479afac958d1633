/*
 * Builds and draws preview geometry for utility cable homerun routes, and writes fallback homerun
 * polylines that carry cable XData. Route paths are reshaped into doglegs that run along an axis
 * line or a finite guide segment, then written back into the route record along with a length in
 * feet. For the preview, every path segment is grouped by direction and perpendicular offset,
 * overlaps within a group are swept into stacked segments, and these are drawn alongside each
 * route's first segment as polylines whose width grows with the stack count. Both drawing methods
 * lock the document, open one transaction and set mModelSpace before the polyline helpers append
 * to it.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ObteVio.DrawUtilities;
using DbEntity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace ObteVio
{
    public partial class OptiHomerunCmd : AcadCommandBase
    {
        /// <summary>
        /// Only the start points of non-null routes feed the bounding box, and the wider side picks
        /// the axis: starts spanning 100 by 40 give (1, 0). With no usable route, both extents
        /// overflow to negative infinity, the test `width &gt;= height` is true, and the X axis is
        /// returned.
        /// </summary>
        private static void ResolveFallbackPreviewAxis(IReadOnlyList<UtilityCableRouteStore.CableRouteRecord> routes, out double ux, out double uy)
        {
            double minX = double.MaxValue;
            double maxX = double.MinValue;
            double minY = double.MaxValue;
            double maxY = double.MinValue;
            for (int i = 0; i < routes.Count; i++)
            {
                UtilityCableRouteStore.CableRouteRecord route = routes[i];
                if (route == null)
                    continue;
                ExpandBounds(route.StartX, route.StartY, ref minX, ref minY, ref maxX, ref maxY);
            }

            double width = maxX - minX;
            double height = maxY - minY;
            if (width >= height)
            {
                ux = 1.0;
                uy = 0.0;
            }
            else
            {
                ux = 0.0;
                uy = 1.0;
            }
        }

        /// <summary>
        /// Moves both endpoints onto the line through trunkA that is parallel to (ux, uy), so the
        /// path runs out to the trunk, along it, and back. For axis (1, 0), start (0, 10), end (50,
        /// 20) and trunkA (7, 0), the path is (0, 10), (0, 0), (50, 0), (50, 20). Corners that fall
        /// on the previous point are dropped.
        /// </summary>
        private static List<Autodesk.AutoCAD.Geometry.Point2d> BuildGuidedPreviewPath(
            Autodesk.AutoCAD.Geometry.Point2d start,
            Autodesk.AutoCAD.Geometry.Point2d end,
            Autodesk.AutoCAD.Geometry.Point2d trunkA,
            double ux,
            double uy)
        {
            double startAlong = Dot(start, ux, uy);
            double endAlong = Dot(end, ux, uy);
            double trunkOffset = CrossOffset(trunkA, ux, uy);

            Autodesk.AutoCAD.Geometry.Point2d offsetStart = FromBasis(startAlong, trunkOffset, ux, uy);
            Autodesk.AutoCAD.Geometry.Point2d offsetEnd = FromBasis(endAlong, trunkOffset, ux, uy);

            List<Autodesk.AutoCAD.Geometry.Point2d> path = new List<Autodesk.AutoCAD.Geometry.Point2d> { start };
            AddDistinctPoint(path, offsetStart);
            AddDistinctPoint(path, offsetEnd);
            AddDistinctPoint(path, end);
            return path;
        }

        /// <summary>
        /// Like the axis version, but both projections are clamped to the guide's own length, so
        /// the path joins the guide within A..B. With guide (0, 0)-(10, 0), a start at (-5, 3)
        /// clamps to 0 and runs diagonally to (0, 0). A null or zero-length guide gives a straight
        /// two-point path.
        /// </summary>
        private static List<Autodesk.AutoCAD.Geometry.Point2d> BuildFiniteGuidePreviewPath(
            Autodesk.AutoCAD.Geometry.Point2d start,
            Autodesk.AutoCAD.Geometry.Point2d end,
            UtilityPreviewGuideSegment guide)
        {
            double ux;
            double uy;
            if (guide == null || !TryUnitVector(guide.A, guide.B, out ux, out uy))
                return new List<Autodesk.AutoCAD.Geometry.Point2d> { start, end };

            double guideLength = guide.A.GetDistanceTo(guide.B);
            double startAlong = Clamp((start.X - guide.A.X) * ux + (start.Y - guide.A.Y) * uy, 0.0, guideLength);
            double endAlong = Clamp((end.X - guide.A.X) * ux + (end.Y - guide.A.Y) * uy, 0.0, guideLength);
            Autodesk.AutoCAD.Geometry.Point2d offsetStart = new Autodesk.AutoCAD.Geometry.Point2d(
                guide.A.X + ux * startAlong,
                guide.A.Y + uy * startAlong);
            Autodesk.AutoCAD.Geometry.Point2d offsetEnd = new Autodesk.AutoCAD.Geometry.Point2d(
                guide.A.X + ux * endAlong,
                guide.A.Y + uy * endAlong);

            List<Autodesk.AutoCAD.Geometry.Point2d> path = new List<Autodesk.AutoCAD.Geometry.Point2d> { start };
            AddDistinctPoint(path, offsetStart);
            AddDistinctPoint(path, offsetEnd);
            AddDistinctPoint(path, end);
            return path;
        }

        /// <summary>
        /// Expects min &lt;= max. The guide callers pass 0 and a non-negative length.
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            if (value < min)
                return min;
            if (value > max)
                return max;
            return value;
        }

        /// <summary>
        /// Replaces the record's path with the given points and sets LengthFt to the summed segment
        /// lengths divided by 12. A null or empty path leaves the record untouched, and a one-point
        /// path stores a length of 0.
        /// </summary>
        private static void PersistPreviewPath(
            UtilityCableRouteStore.CableRouteRecord route,
            IReadOnlyList<Autodesk.AutoCAD.Geometry.Point2d> path)
        {
            if (route == null || path == null || path.Count == 0)
                return;

            route.Path = new List<UtilityCableRouteStore.RoutePoint>(path.Count);
            for (int i = 0; i < path.Count; i++)
                route.Path.Add(new UtilityCableRouteStore.RoutePoint { X = path[i].X, Y = path[i].Y });

            double length = 0.0;
            for (int i = 1; i < path.Count; i++)
                length += path[i - 1].GetDistanceTo(path[i]);
            route.LengthFt = length / 12.0;
        }

        /// <summary>
        /// Builds both segment sets before touching the database, so the transaction is skipped
        /// when the stats report nothing to draw. The stats are returned even when nothing is
        /// drawn.
        /// </summary>
        private UtilityPreviewDrawStats DrawUtilityHomerunPreview(IReadOnlyList<UtilityCableRouteStore.CableRouteRecord> routes)
        {
            UtilityPreviewDrawStats stats = new UtilityPreviewDrawStats();
            if (routes == null || routes.Count == 0)
                return stats;

            List<UtilityPreviewMergedSegment> mergedSegments = BuildMergedUtilityPreviewSegments(routes);
            List<UtilityPreviewMergedSegment> originSegments = BuildExactUtilityOriginPreviewSegments(routes);
            stats.SharedSegments = mergedSegments.Count;
            stats.OriginSegments = originSegments.Count;
            if (stats.TotalSegments == 0)
                return stats;

            using (mDoc.LockDocument())
            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                // Preview entities go on their own layer, which GetLayer is passed color 4 for.
                // This keeps them apart from the trunk layer used by the fallback drawing.
                ObjectId layerId = AcadCommandBase.GetLayer(mDb, UtilityHomerunPreviewLayer, 4);
                BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                // AddPreviewPolyline appends through mModelSpace, so the field must be set inside
                // this transaction first.
                mModelSpace = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                // Shared stacks are drawn first and the origin segments after them.
                for (int i = 0; i < mergedSegments.Count; i++)
                {
                    UtilityPreviewMergedSegment segment = mergedSegments[i];
                    AddPreviewPolyline(tr, layerId, segment.A, segment.B, segment.Count, false);
                }
                for (int i = 0; i < originSegments.Count; i++)
                {
                    UtilityPreviewMergedSegment segment = originSegments[i];
                    AddPreviewPolyline(tr, layerId, segment.A, segment.B, segment.Count, true);
                }

                tr.Commit();
            }

            return stats;
        }

        /// <summary>
        /// Splits every route path into segments and buckets them by line key. With a minimum count
        /// of 2, only stretches where two or more segments overlap on the same line survive.
        /// Stretches used by a single route produce no shared segment.
        /// </summary>
        private List<UtilityPreviewMergedSegment> BuildMergedUtilityPreviewSegments(IReadOnlyList<UtilityCableRouteStore.CableRouteRecord> routes)
        {
            Dictionary<string, List<UtilityPreviewLineInterval>> groups = new Dictionary<string, List<UtilityPreviewLineInterval>>(StringComparer.Ordinal);
            for (int r = 0; r < routes.Count; r++)
            {
                List<UtilityCableRouteStore.RoutePoint> path = routes[r]?.Path;
                if (path == null || path.Count < 2)
                    continue;

                for (int k = 1; k < path.Count; k++)
                {
                    Autodesk.AutoCAD.Geometry.Point2d a = new Autodesk.AutoCAD.Geometry.Point2d(path[k - 1].X, path[k - 1].Y);
                    Autodesk.AutoCAD.Geometry.Point2d b = new Autodesk.AutoCAD.Geometry.Point2d(path[k].X, path[k].Y);
                    AddPreviewInterval(groups, a, b, UtilityPreviewMergeOffsetToleranceDu);
                }
            }

            List<UtilityPreviewMergedSegment> merged = new List<UtilityPreviewMergedSegment>();
            foreach (KeyValuePair<string, List<UtilityPreviewLineInterval>> kvp in groups)
            {
                List<UtilityPreviewLineInterval> intervals = kvp.Value;
                if (intervals.Count == 0)
                    continue;

                merged.AddRange(BuildStackedPreviewSegments(intervals, 2));
            }

            return merged;
        }

        /// <summary>
        /// Takes the first segment of each path unmerged, with a count of 1. Segments of 1e-6 or
        /// shorter are skipped.
        /// </summary>
        private static List<UtilityPreviewMergedSegment> BuildExactUtilityOriginPreviewSegments(
            IReadOnlyList<UtilityCableRouteStore.CableRouteRecord> routes)
        {
            List<UtilityPreviewMergedSegment> merged = new List<UtilityPreviewMergedSegment>();
            if (routes == null)
                return merged;

            for (int i = 0; i < routes.Count; i++)
            {
                List<UtilityCableRouteStore.RoutePoint> path = routes[i]?.Path;
                if (path == null || path.Count < 2)
                    continue;

                Autodesk.AutoCAD.Geometry.Point2d a = new Autodesk.AutoCAD.Geometry.Point2d(path[0].X, path[0].Y);
                Autodesk.AutoCAD.Geometry.Point2d b = new Autodesk.AutoCAD.Geometry.Point2d(path[1].X, path[1].Y);
                if (a.GetDistanceTo(b) <= 1e-6)
                    continue;
                merged.Add(new UtilityPreviewMergedSegment
                {
                    A = a,
                    B = b,
                    Count = 1
                });
            }

            return merged;
        }

        /// <summary>
        /// Sweeps the interval endpoints of one line group. Each start adds 1 and each end
        /// subtracts 1, and a piece is emitted wherever the running count over it reaches minCount.
        /// With [0,10], [5,15] and [5,8] and a minimum of 2, the result is [5,8] with count 3 and
        /// [8,10] with count 2.
        /// </summary>
        private static List<UtilityPreviewMergedSegment> BuildStackedPreviewSegments(List<UtilityPreviewLineInterval> intervals, int minCount)
        {
            List<UtilityPreviewMergedSegment> merged = new List<UtilityPreviewMergedSegment>();
            if (intervals == null || intervals.Count == 0)
                return merged;

            List<UtilityPreviewStackEvent> events = new List<UtilityPreviewStackEvent>(intervals.Count * 2);
            for (int i = 0; i < intervals.Count; i++)
            {
                UtilityPreviewLineInterval interval = intervals[i];
                // Intervals of 1e-6 or shorter contribute no events, so they never raise the
                // count.
                if (interval == null || interval.End <= interval.Start + 1e-6)
                    continue;
                events.Add(new UtilityPreviewStackEvent { Position = interval.Start, Delta = 1 });
                events.Add(new UtilityPreviewStackEvent { Position = interval.End, Delta = -1 });
            }

            if (events.Count == 0)
                return merged;

            // Ties put +1 before -1, although events within 1e-6 of each other are applied
            // together in the inner loop anyway.
            events.Sort((a, b) =>
            {
                int cmp = a.Position.CompareTo(b.Position);
                if (cmp != 0)
                    return cmp;
                return b.Delta.CompareTo(a.Delta);
            });

            // Every interval in a group shares the snapped offset from its key, so the first
            // interval's offset and direction are used for all output pieces.
            UtilityPreviewLineInterval template = intervals[0];
            int active = 0;
            double segmentStart = events[0].Position;
            int idx = 0;
            while (idx < events.Count)
            {
                double pos = events[idx].Position;
                // The count is tested before the events at pos are applied, so it is the number of
                // intervals covering [segmentStart, pos].
                if (pos > segmentStart + 1e-6 && active >= minCount)
                    AddMergedStackedSegment(merged, segmentStart, pos, template.Offset, template.Ux, template.Uy, active);

                while (idx < events.Count && Math.Abs(events[idx].Position - pos) < 1e-6)
                {
                    active += events[idx].Delta;
                    idx++;
                }

                segmentStart = pos;
            }

            return merged;
        }

        /// <summary>
        /// Converts the piece to world points. When the last entry has the same count and its B
        /// lies within the endpoint tolerance of this piece's A, that entry's B is set to this
        /// piece's B instead of adding a new entry.
        /// </summary>
        private static void AddMergedStackedSegment(List<UtilityPreviewMergedSegment> merged, double start, double end, double offset, double ux, double uy, int count)
        {
            if (end <= start + 1e-6)
                return;

            UtilityPreviewMergedSegment current = ToMergedSegment(new UtilityPreviewLineInterval
            {
                Start = start,
                End = end,
                Offset = offset,
                Ux = ux,
                Uy = uy,
                Count = count
            });

            if (merged.Count > 0)
            {
                UtilityPreviewMergedSegment last = merged[merged.Count - 1];
                if (last.Count == current.Count &&
                    last.B.GetDistanceTo(current.A) <= UtilityPreviewMergeEndpointToleranceDu)
                {
                    last.B = current.B;
                    return;
                }
            }

            merged.Add(current);
        }

        /// <summary>
        /// Normalises the direction so that ux &gt; 0, or the vector points up when it is vertical.
        /// A segment and its reverse therefore get the same key. The key pairs a rounded angle
        /// bucket with a rounded perpendicular-offset bucket, and the stored Offset is snapped to
        /// the bucket, so all intervals under one key lie on one exact line.
        /// </summary>
        private static void AddPreviewInterval(
            Dictionary<string, List<UtilityPreviewLineInterval>> groups,
            Autodesk.AutoCAD.Geometry.Point2d a,
            Autodesk.AutoCAD.Geometry.Point2d b,
            double offsetToleranceDu)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-6)
                return;

            double ux = dx / len;
            double uy = dy / len;
            if (ux < -1e-9 || (Math.Abs(ux) < 1e-9 && uy < 0.0))
            {
                ux = -ux;
                uy = -uy;
            }

            // After the flip, Atan2 lies in (-π/2, π/2]. Adding π to negative angles maps the
            // angle into [0, π) before bucketing.
            double angle = Math.Atan2(uy, ux);
            if (angle < 0.0)
                angle += Math.PI;
            long angleBucket = (long)Math.Round(angle / UtilityPreviewAngleToleranceRad);

            // Offset is the signed distance of the segment's line from the origin. For (0, 5)-(10,
            // 5) it is 5, and with a tolerance of 4 it rounds to bucket 1 and is stored as 4.
            double offset = CrossOffset(a, ux, uy);
            // The 1e-6 floor keeps the division from using a zero or negative tolerance.
            double tol = Math.Max(1e-6, offsetToleranceDu);
            long offsetBucket = (long)Math.Round(offset / tol);
            string key = angleBucket.ToString() + ":" + offsetBucket.ToString();

            // t0 and t1 are the positions along the direction, swapped when needed so that Start
            // <= End.
            double t0 = Dot(a, ux, uy);
            double t1 = Dot(b, ux, uy);
            if (t1 < t0)
            {
                double tmp = t0;
                t0 = t1;
                t1 = tmp;
            }

            List<UtilityPreviewLineInterval> intervals;
            if (!groups.TryGetValue(key, out intervals))
            {
                intervals = new List<UtilityPreviewLineInterval>();
                groups[key] = intervals;
            }
            intervals.Add(new UtilityPreviewLineInterval
            {
                Start = t0,
                End = t1,
                Offset = offsetBucket * tol,
                Ux = ux,
                Uy = uy,
                Count = 1
            });
        }

        /// <summary>
        /// Maps the interval's (along, offset) coordinates back to world points with FromBasis.
        /// </summary>
        private static UtilityPreviewMergedSegment ToMergedSegment(UtilityPreviewLineInterval interval)
        {
            return new UtilityPreviewMergedSegment
            {
                A = FromBasis(interval.Start, interval.Offset, interval.Ux, interval.Uy),
                B = FromBasis(interval.End, interval.Offset, interval.Ux, interval.Uy),
                Count = interval.Count
            };
        }

        /// <summary>
        /// Origin segments get color 2 and a 0.75 width factor, and shared stacks get color 4 and
        /// 1.5. The stack factor is 1 + min(3, log10(max(2, count))): a count of 2 gives about
        /// 1.30, 10 gives 2, 100 gives 3, and 1000 or more is capped at 4. Because of the max, a
        /// count of 1 is widened like 2.
        /// </summary>
        private void AddPreviewPolyline(
            Transaction tr,
            ObjectId layerId,
            Autodesk.AutoCAD.Geometry.Point2d a,
            Autodesk.AutoCAD.Geometry.Point2d b,
            int stackCount,
            bool originSegment)
        {
            Polyline pl = new Polyline();
            pl.SetDatabaseDefaults();
            pl.ColorIndex = originSegment ? 2 : 4;
            pl.LayerId = layerId;
            pl.AddVertexAt(0, a, 0.0, 0.0, 0.0);
            pl.AddVertexAt(1, b, 0.0, 0.0, 0.0);
            pl.Closed = false;
            double widthScale = 1.0 + Math.Min(3.0, Math.Log10(Math.Max(2, stackCount)));
            double originWidthScale = originSegment ? 0.75 : 1.5;
            pl.ConstantWidth = VisualSize(ModuleVisualElement.HomerunCableWidth) * originWidthScale * widthScale;
            mModelSpace.AppendEntity(pl);
            tr.AddNewlyCreatedDBObject(pl, true);
        }

        /// <summary>
        /// A degenerate pair returns false but still sets (1, 0), so the out values are always
        /// assigned.
        /// </summary>
        private static bool TryUnitVector(Autodesk.AutoCAD.Geometry.Point2d a, Autodesk.AutoCAD.Geometry.Point2d b, out double ux, out double uy)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-9)
            {
                ux = 1.0;
                uy = 0.0;
                return false;
            }
            ux = dx / len;
            uy = dy / len;
            return true;
        }

        /// <summary>
        /// Gives the coordinate of p along the unit axis (ux, uy).
        /// </summary>
        private static double Dot(Autodesk.AutoCAD.Geometry.Point2d p, double ux, double uy)
        {
            return p.X * ux + p.Y * uy;
        }

        /// <summary>
        /// Gives the coordinate of p along the left perpendicular (-uy, ux).
        /// </summary>
        private static double CrossOffset(Autodesk.AutoCAD.Geometry.Point2d p, double ux, double uy)
        {
            return (-uy * p.X) + (ux * p.Y);
        }

        /// <summary>
        /// Reverses Dot and CrossOffset for a unit axis. With (0, 1), along 3 and offset 2 give
        /// (-2, 3), and Dot and CrossOffset of that point return 3 and 2.
        /// </summary>
        private static Autodesk.AutoCAD.Geometry.Point2d FromBasis(double along, double offset, double ux, double uy)
        {
            double vx = -uy;
            double vy = ux;
            return new Autodesk.AutoCAD.Geometry.Point2d(
                along * ux + offset * vx,
                along * uy + offset * vy);
        }

        /// <summary>
        /// Only the last point is compared, so a repeat of an earlier point is still added.
        /// </summary>
        private static void AddDistinctPoint(List<Autodesk.AutoCAD.Geometry.Point2d> points, Autodesk.AutoCAD.Geometry.Point2d point)
        {
            if (points.Count == 0 || points[points.Count - 1].GetDistanceTo(point) > 1e-6)
                points.Add(point);
        }

        /// <summary>
        /// Projects p onto the segment with t clamped to [0, 1]. For a = (0, 0), b = (10, 0) and p
        /// = (13, 4), t = 1.3 clamps to 1, the nearest point is (10, 0) and the distance is 5. A
        /// segment under 1e-12 squared length is treated as point a.
        /// </summary>
        private static double DistancePointToSegment(Autodesk.AutoCAD.Geometry.Point2d p, Autodesk.AutoCAD.Geometry.Point2d a, Autodesk.AutoCAD.Geometry.Point2d b)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double len2 = dx * dx + dy * dy;
            if (len2 < 1e-12)
                return p.GetDistanceTo(a);

            double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
            if (t < 0.0)
                t = 0.0;
            else if (t > 1.0)
                t = 1.0;

            Autodesk.AutoCAD.Geometry.Point2d c = new Autodesk.AutoCAD.Geometry.Point2d(a.X + t * dx, a.Y + t * dy);
            return p.GetDistanceTo(c);
        }

        /// <summary>
        /// The suffix is "S" only when routeKind equals HomeRunStart, ignoring case, and "E"
        /// otherwise. A blank handle is replaced by the ordinal in invariant culture. Prefix "U",
        /// handle "2af" and a non-start kind give "U-2AF-E".
        /// </summary>
        private static string BuildVirtualRouteId(string prefix, string handle, string routeKind, int ordinal)
        {
            string suffix = string.Equals(routeKind, AppConstants.HomeRunStart, StringComparison.OrdinalIgnoreCase) ? "S" : "E";
            if (string.IsNullOrWhiteSpace(handle))
                handle = ordinal.ToString(CultureInfo.InvariantCulture);
            return prefix + "-" + handle.ToUpperInvariant() + "-" + suffix;
        }

        private void DrawPhysicalUtilityHomerunFallback(IReadOnlyList<UtilityCableRouteStore.CableRouteRecord> routes)
        {
            if (routes == null || routes.Count == 0)
                return;

            using (mDoc.LockDocument())
            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                // The application is registered before any polyline in this transaction receives
                // XData, since AutoCAD rejects XData whose application name is not in the RegApp
                // table.
                AcadCommandBase.RegisterApp(mDb);
                ObjectId layerId = AcadCommandBase.GetLayer(mDb, mTrunkLayerName, 4);
                BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                mModelSpace = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                for (int i = 0; i < routes.Count; i++)
                {
                    UtilityCableRouteStore.CableRouteRecord record = routes[i];
                    if (record == null)
                        continue;

                    List<Autodesk.AutoCAD.Geometry.Point2d> points;
                    // A stored path of two or more points is drawn as it is. Otherwise the record
                    // falls back to a straight line from start to end.
                    if (record.Path != null && record.Path.Count >= 2)
                    {
                        points = record.Path
                            .Select(p => new Autodesk.AutoCAD.Geometry.Point2d(p.X, p.Y))
                            .ToList();
                    }
                    else
                    {
                        points = new List<Autodesk.AutoCAD.Geometry.Point2d>
                        {
                            new Autodesk.AutoCAD.Geometry.Point2d(record.StartX, record.StartY),
                            new Autodesk.AutoCAD.Geometry.Point2d(record.EndX, record.EndY)
                        };
                    }

                    AddDirectHomerunPolyline(
                        tr,
                        layerId,
                        points,
                        record.Which,
                        record.Circuit,
                        record.FromHandle,
                        record.ToHandle,
                        record.CircuitTextHandle,
                        record.NumPanels,
                        record.WireGauge);
                }

                tr.Commit();
            }
        }

        /// <summary>
        /// Spreads the CableData fields into the string overload. A null cableData gives null
        /// fields, and the null wire gauge lets sizing pick a gauge from the length.
        /// </summary>
        private void AddDirectHomerunPolyline(
            Transaction tr,
            ObjectId layerId,
            Autodesk.AutoCAD.Geometry.Point2d from,
            Autodesk.AutoCAD.Geometry.Point2d to,
            string which,
            CableData cableData,
            string stringHandle,
            string inverterHandle)
        {
            AddDirectHomerunPolyline(
                tr,
                layerId,
                from,
                to,
                which,
                cableData?.mCircuit,
                stringHandle,
                inverterHandle,
                cableData?.mCircuitTextHandle,
                cableData?.mNumPanels,
                null);
        }

        /// <summary>
        /// Wraps the two endpoints in a list for the path overload.
        /// </summary>
        private void AddDirectHomerunPolyline(
            Transaction tr,
            ObjectId layerId,
            Autodesk.AutoCAD.Geometry.Point2d from,
            Autodesk.AutoCAD.Geometry.Point2d to,
            string which,
            string circuit,
            string stringHandle,
            string inverterHandle,
            string circuitTextHandle,
            string numPanels,
            string wireGauge)
        {
            AddDirectHomerunPolyline(
                tr,
                layerId,
                new List<Autodesk.AutoCAD.Geometry.Point2d> { from, to },
                which,
                circuit,
                stringHandle,
                inverterHandle,
                circuitTextHandle,
                numPanels,
                wireGauge);
        }

        /// <summary>
        /// Draws the polyline with color 256, which is ByLayer, and converts its length to feet by
        /// dividing by 12. A blank panel count is recorded as "NA".
        /// </summary>
        private void AddDirectHomerunPolyline(
            Transaction tr,
            ObjectId layerId,
            List<Autodesk.AutoCAD.Geometry.Point2d> points,
            string which,
            string circuit,
            string stringHandle,
            string inverterHandle,
            string circuitTextHandle,
            string numPanels,
            string wireGauge)
        {
            Polyline pl = AddPolyline(tr, points, layerId, 256, false);
            double feet = pl.Length / 12.0;
            CableXData x = new CableXData(which, circuit, stringHandle, inverterHandle, circuitTextHandle, string.IsNullOrWhiteSpace(numPanels) ? "NA" : numPanels);
            // Sizing is skipped when CableSizingRefused is true. Otherwise a supplied gauge is
            // kept, or a DC gauge is selected from the length in feet.
            if (!CableSizingRefused())
                x.SetSizing(string.IsNullOrWhiteSpace(wireGauge) ? SelectDcWireGauge(feet) : wireGauge, feet);
            // XData is attached only when the built record reports mValid, so the polyline remains
            // in the drawing either way.
            if (x.mValid)
                pl.XData = x.BuildResultBuffer();
        }
    }
}
