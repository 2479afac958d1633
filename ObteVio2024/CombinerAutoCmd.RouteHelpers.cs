/*
 * Builds and draws routing geometry for feeder and homerun cable previews. DeriveVerticalLaneXs
 * and NearestLaneX turn panel-group outlines into vertical lane X positions.
 * DrawCloudTrunkRoutePreviews opens its own document lock and transaction, snaps each combiner's
 * trunk route onto the facing edges of its L1 and L2 inverter blocks, then draws and tags a
 * polyline. DrawCloudStringEndpointRoutes instead works inside the caller's transaction: it
 * resolves each string end from a point handle or from the cable polyline's end vertex and draws a
 * segment to the combiner. The two Load methods feed panel outlines and corridor polylines into a
 * TrunkRouter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using ObteVio.CombinerPlacement;

namespace ObteVio
{
    public partial class CombinerAutoCmd : AcadCommandBase
    {
        /// <summary>
        /// Takes the X span of each panel outline, merges overlapping spans into bands, and returns
        /// one lane in each gap plus one padded lane outside each end. Example: spans [0,10],
        /// [5,20] and [30,40] give bands [0,20] and [30,40], a gap lane at 25, a pad of 20 * 0.25 =
        /// 5, and lanes -5, 25 and 45. On any exception it writes a warning and returns the list as
        /// it stands.
        /// </summary>
        private List<double> DeriveVerticalLaneXs(Transaction tr)
        {
            List<double> laneXs = new List<double>();

            try
            {
                BranchCmd helper = new BranchCmd(false);
                List<double[]> modules = new List<double[]>();

                foreach (PanelGroupData group in helper.GetPanelGroupData(tr))
                {
                    if (group == null)
                        continue;

                    foreach (Polyline outline in group.GetPolylineOutlines(tr))
                    {
                        if (outline == null || outline.NumberOfVertices < 3)
                            continue;

                        // The sentinels are replaced on the first vertex because every outline
                        // reaching this loop has at least three vertices.
                        double minX = double.MaxValue;
                        double maxX = double.MinValue;

                        for (int i = 0; i < outline.NumberOfVertices; i++)
                        {
                            double x = outline.GetPoint2dAt(i).X;
                            if (x < minX)
                                minX = x;
                            if (x > maxX)
                                maxX = x;
                        }

                        // Outlines whose vertices all share one X have no width and are dropped,
                        // so every stored span has maxX > minX.
                        if (maxX > minX)
                            modules.Add(new[] { minX, maxX });
                    }
                }

                // The one-pass merge below needs the spans ordered by left edge; unsorted input
                // would split bands that overlap.
                modules.Sort((a, b) => a[0].CompareTo(b[0]));

                List<double[]> bands = new List<double[]>();
                foreach (double[] module in modules)
                {
                    // A new band opens only when the span starts strictly past the current band's
                    // right edge, so touching spans merge into one band.
                    if (bands.Count == 0 || module[0] > bands[bands.Count - 1][1])
                    {
                        bands.Add(new[] { module[0], module[1] });
                    }
                    else if (module[1] > bands[bands.Count - 1][1])
                    {
                        // Spans that lie wholly inside the current band leave it unchanged; only a
                        // span that reaches further widens it.
                        bands[bands.Count - 1][1] = module[1];
                    }
                }

                // With n bands this adds n - 1 gap lanes, each halfway between one band's right
                // edge and the next band's left edge.
                for (int i = 1; i < bands.Count; i++)
                    laneXs.Add((bands[i - 1][1] + bands[i][0]) * 0.5);

                if (bands.Count > 0)
                {
                    double firstWidth = bands[0][1] - bands[0][0];
                    // The same pad, a quarter of the first band's width, is used on both outer
                    // lanes.
                    double pad = (firstWidth > 0.0 ? firstWidth : 1000.0) * 0.25;
                    laneXs.Insert(0, bands[0][0] - pad);
                    laneXs.Add(bands[bands.Count - 1][1] + pad);
                }
            }
            catch (Exception ex)
            {
                mWriter.WriteMessage("\n  Warning: nearest-lane feeder routing could not derive lanes: " + ex.Message);
            }

            return laneXs;
        }

        /// <summary>
        /// Returns the lane closest to combinerX; inverterX is used only when there are no lanes.
        /// Ties keep the earlier lane because the comparison is strict. Example: lanes -5, 25 and
        /// 45 with combinerX 12 give deltas 17, 13 and 33, so 25 is returned.
        /// </summary>
        private static double NearestLaneX(List<double> lanes, double combinerX, double inverterX)
        {
            if (lanes == null || lanes.Count == 0)
                return inverterX;

            double best = lanes[0];
            double bestDelta = Math.Abs(lanes[0] - combinerX);

            for (int i = 1; i < lanes.Count; i++)
            {
                double delta = Math.Abs(lanes[i] - combinerX);
                if (delta < bestDelta)
                {
                    bestDelta = delta;
                    best = lanes[i];
                }
            }

            return best;
        }

        /// <summary>
        /// First drops points within 1e-6 of the previous kept point, then removes middle points
        /// that lie on the line through their neighbours. Example: (0,0), (5,0), (10,0) becomes
        /// (0,0), (10,0). A point where the path doubles back along the same line also gives a zero
        /// cross product and is removed.
        /// </summary>
        private static List<Point2d> DedupePathPoints(List<Point2d> raw)
        {
            List<Point2d> result = new List<Point2d>();

            foreach (Point2d point in raw)
            {
                if (result.Count == 0 || result[result.Count - 1].GetDistanceTo(point) > 1e-6)
                    result.Add(point);
            }

            // The index does not advance after a removal, so the new triple is checked against the
            // same previous point.
            int i2 = 1;
            while (i2 < result.Count - 1)
            {
                Point2d prev = result[i2 - 1];
                Point2d curr = result[i2];
                Point2d next = result[i2 + 1];
                // This is the cross product of prev→curr and prev→next; near zero means the three
                // points are collinear. The tolerance is absolute, so it scales with segment
                // lengths.
                double cross = (curr.X - prev.X) * (next.Y - prev.Y) - (curr.Y - prev.Y) * (next.X - prev.X);

                if (Math.Abs(cross) < 1e-6)
                    result.RemoveAt(i2);
                else
                    i2++;
            }

            return result;
        }

        /// <summary>
        /// Any exception thrown by the writer is swallowed, so a warning can never interrupt the
        /// caller.
        /// </summary>
        private void TryWriteWarning(string message)
        {
            try { mWriter.WriteMessage("\n  Warning: " + message); }
            catch { }
        }

        /// <summary>
        /// Returns the number of polylines drawn and reports per-combiner failures through failed.
        /// Combiners with fewer than two trunk points are skipped and counted in neither total.
        /// Each combiner is handled in its own try block, so one bad route does not stop the rest,
        /// and a single Commit at the end keeps everything drawn.
        /// </summary>
        private int DrawCloudTrunkRoutePreviews(
            CombinerPlacementResult result,
            Dictionary<int, Inverter> insertedL1ByNumber,
            ObjectId feederLayerId,
            short feederColor,
            out int failed)
        {
            failed = 0;
            int drawn = 0;
            if (result?.Combiners == null)
                return 0;

            // L2 collectors are keyed by mNumber. Null entries are dropped, and when numbers are
            // duplicated the first collector wins, which keeps ToDictionary from throwing.
            Dictionary<int, Inverter> l2ByNumber = App.gL2CollectorList == null
                ? new Dictionary<int, Inverter>()
                : App.gL2CollectorList
                .Where(i => i != null)
                .GroupBy(i => i.mNumber)
                .ToDictionary(g => g.Key, g => g.First());

            using (mDoc.LockDocument())
            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                // The mModelSpace field is assigned here, opened for write, before any AddPolyline
                // call in the loop.
                mModelSpace = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                foreach (PlacedCombiner combiner in result.Combiners)
                {
                    if (combiner?.TrunkRoutePoints == null || combiner.TrunkRoutePoints.Count < 2)
                        continue;

                    try
                    {
                        List<Point2d> routePoints = ToPoint2dList(combiner.TrunkRoutePoints);
                        if (routePoints.Count < 2)
                            continue;

                        Inverter l1 = null;
                        // The L1 inverter is looked up first in the caller's inserted map and
                        // then, by mNumber, in the global inverter list.
                        insertedL1ByNumber?.TryGetValue(combiner.L1Number, out l1);
                        if (l1 == null && App.gInverterList != null)
                            l1 = App.gInverterList.Find(i => i != null && i.mNumber == combiner.L1Number);

                        Inverter l2 = null;
                        l2ByNumber.TryGetValue(combiner.ParentL2Number, out l2);

                        // Endpoints are snapped only when both inverters are found; otherwise the
                        // raw trunk points are drawn. Each end is aimed at the other inverter's
                        // current position, so it lands on the side of the block that faces the
                        // other end.
                        if (l1 != null && l2 != null)
                        {
                            Point2d l1End = GetInverterConnectionPoint(tr, l1, GetCurrentInverterPosition(tr, l2));
                            Point2d l2End = GetInverterConnectionPoint(tr, l2, GetCurrentInverterPosition(tr, l1));
                            routePoints = SnapRouteEndpoints(routePoints, l1End, l2End);
                        }

                        Polyline pl = AddPolyline(tr, routePoints, feederLayerId, feederColor);
                        pl.ConstantWidth = VisualSize(ModuleVisualElement.HomerunCableWidth);

                        // Circuit label example: combiner L1 3 under L2 1 gives "F3/1". Invariant
                        // culture keeps the digits independent of locale.
                        string circuit = "F"
                            + combiner.L1Number.ToString(CultureInfo.InvariantCulture)
                            + "/"
                            + combiner.ParentL2Number.ToString(CultureInfo.InvariantCulture);

                        // A missing inverter contributes an empty handle rather than null.
                        CableXData xdc = new CableXData(
                            AppConstants.Feeder,
                            circuit,
                            l1?.mHandle ?? "",
                            l2?.mHandle ?? "",
                            "");
                        xdc.SetSizing("", pl.Length / 12.0);

                        // XData is attached only when the CableXData reports itself valid;
                        // otherwise the polyline is left untagged.
                        if (xdc.mValid)
                            pl.XData = xdc.BuildResultBuffer();

                        drawn++;
                    }
                    catch (Exception ex)
                    {
                        // A failure increments failed but not drawn, and the message carries the
                        // combiner's L1 number.
                        failed++;
                        mWriter.WriteMessage(
                            "\nLEAFCOMBINERAUTO: failed to draw cloud route preview for combiner #"
                            + combiner.L1Number.ToString(CultureInfo.InvariantCulture)
                            + ": "
                            + ex.Message);
                    }
                }

                tr.Commit();
            }

            return drawn;
        }

        /// <summary>
        /// Draws up to two straight homerun segments, one from each resolved string end to the
        /// combiner, and returns 0, 1 or 2. It uses the caller's transaction and does not commit.
        /// </summary>
        private int DrawCloudStringEndpointRoutes(
            Transaction tr,
            Cable cable,
            Inverter combiner,
            Point2d combinerPoint,
            ObjectId homerunLayerId,
            short homerunColor)
        {
            CableData data = cable?.mCableData;
            if (tr == null || cable == null || data == null || combiner == null)
                return 0;

            // The string's polyline handle is preferred, with the cable's own handle as fallback.
            // A blank circuit becomes "-".
            string stringHandle = string.IsNullOrWhiteSpace(data.mPolylineHandle) ? cable.mHandle : data.mPolylineHandle;
            string combinerHandle = combiner.mHandle;
            string circuit = string.IsNullOrWhiteSpace(data.mCircuit) ? "-" : data.mCircuit;
            string tagHandle = data.mCircuitTextHandle ?? "";

            int drawn = 0;

            Point2d from;
            // The start end falls back to the cable polyline's first vertex and is tagged
            // HomeRunStart.
            if (TryResolveStringRouteEndpoint(tr, cable, data.mFromHandle, true, out from))
            {
                // The connection point is computed separately for each end, so the two segments
                // can meet the combiner block on different sides.
                Point2d routeCombinerPoint = GetInverterConnectionPoint(tr, combiner, from);
                DrawCloudStringEndpointRoute(tr, from, routeCombinerPoint, stringHandle, combinerHandle, tagHandle, AppConstants.HomeRunStart, circuit, homerunLayerId, homerunColor);
                drawn++;
            }

            Point2d to;
            // The end side falls back to the polyline's last vertex and is tagged HomeRunEnd.
            if (TryResolveStringRouteEndpoint(tr, cable, data.mToHandle, false, out to))
            {
                Point2d routeCombinerPoint = GetInverterConnectionPoint(tr, combiner, to);
                DrawCloudStringEndpointRoute(tr, to, routeCombinerPoint, stringHandle, combinerHandle, tagHandle, AppConstants.HomeRunEnd, circuit, homerunLayerId, homerunColor);
                drawn++;
            }

            return drawn;
        }

        private void DrawCloudStringEndpointRoute(
            Transaction tr,
            Point2d endpoint,
            Point2d combinerPoint,
            string stringHandle,
            string combinerHandle,
            string tagHandle,
            string which,
            string circuit,
            ObjectId homerunLayerId,
            short homerunColor)
        {
            // Wraps the two points into a route and delegates to the list overload.
            DrawCloudStringEndpointRoute(
                tr,
                new List<Point2d> { endpoint, combinerPoint },
                stringHandle,
                combinerHandle,
                tagHandle,
                which,
                circuit,
                homerunLayerId,
                homerunColor);
        }

        private void DrawCloudStringEndpointRoute(
            Transaction tr,
            IReadOnlyList<Point2d> routePoints,
            string stringHandle,
            string combinerHandle,
            string tagHandle,

            string which,
            string circuit,
            ObjectId homerunLayerId,
            short homerunColor)
        {
            // Points within 1.0 of the previous kept point collapse. A lone remaining point is
            // doubled, so the polyline still gets two vertices.
            Polyline pl = AddPolyline(tr, RemoveDuplicateRoutePoints(routePoints?.ToList() ?? new List<Point2d>()), homerunLayerId, homerunColor);
            pl.ConstantWidth = VisualSize(ModuleVisualElement.HomerunCableWidth);

            // which sets the start or end role; null handles are stored as empty strings.
            CableXData xdc = new CableXData(
                which,
                circuit,
                stringHandle ?? "",
                combinerHandle ?? "",
                tagHandle ?? "");
            xdc.SetSizing("", pl.Length / 12.0);

            if (xdc.mValid)
                pl.XData = xdc.BuildResultBuffer();
        }

        /// <summary>
        /// Resolves a string end by first trying the handle as a block or point, then the cable
        /// polyline's first or last vertex. It returns false, with point left at its default, when
        /// both attempts fail or throw.
        /// </summary>
        private bool TryResolveStringRouteEndpoint(
            Transaction tr,
            Cable cable,
            string endpointHandle,
            bool firstPolylineVertex,
            out Point2d point)
        {
            point = default(Point2d);

            if (TryResolvePointHandle(tr, endpointHandle, out point))
                return true;

            try
            {
                if (cable == null || cable.mPolylineObjectId == ObjectId.Null)
                    return false;

                Polyline pl = tr.GetObject(cable.mPolylineObjectId, OpenMode.ForRead, false) as Polyline;
                if (pl == null || pl.NumberOfVertices < 1)
                    return false;

                int index = firstPolylineVertex ? 0 : pl.NumberOfVertices - 1;
                point = pl.GetPoint2dAt(index);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only a BlockReference or a DBPoint gives a position; any other entity type, an unknown
        /// handle or an exception returns false.
        /// </summary>
        private bool TryResolvePointHandle(Transaction tr, string handle, out Point2d point)
        {
            point = default(Point2d);

            if (tr == null || string.IsNullOrWhiteSpace(handle))
                return false;

            try
            {
                ObjectId id = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handle);
                if (id == ObjectId.Null)
                    return false;

                BlockReference br = tr.GetObject(id, OpenMode.ForRead, false) as BlockReference;
                if (br != null)
                {
                    point = br.Position.as2d();
                    return true;
                }

                DBPoint dbPoint = tr.GetObject(id, OpenMode.ForRead, false) as DBPoint;
                if (dbPoint != null)
                {
                    point = dbPoint.Position.as2d();
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Prefers the live block position, so moved blocks are followed, and falls back to the
        /// stored mInsertPt when the block cannot be opened. A null inverter yields the origin.
        /// </summary>
        private Point2d GetCurrentInverterPosition(Transaction tr, Inverter inverter)
        {
            if (tr != null && inverter != null && inverter.mId != ObjectId.Null)
            {
                try
                {
                    BlockReference br = tr.GetObject(inverter.mId, OpenMode.ForRead, false) as BlockReference;
                    if (br != null)
                        return br.Position.as2d();
                }
                catch { }
            }

            return inverter != null ? inverter.mInsertPt : default(Point2d);
        }

        /// <summary>
        /// Picks the point on the block's axis-aligned extents that faces fromPoint. If fromPoint
        /// is within the X range, it uses the top or bottom edge at fromPoint.X; if within the Y
        /// range, the left or right edge at fromPoint.Y; otherwise the nearest corner. Example with
        /// extents (0,0)-(10,4): from (3,20) gives (3,4), from (15,2) gives (10,2), and from (15,9)
        /// gives (10,4).
        /// </summary>
        private Point2d GetInverterConnectionPoint(Transaction tr, Inverter inverter, Point2d fromPoint)
        {
            Point2d center = GetCurrentInverterPosition(tr, inverter);
            if (tr == null || inverter == null || inverter.mId == ObjectId.Null)
                return center;

            try
            {
                BlockReference br = tr.GetObject(inverter.mId, OpenMode.ForRead, false) as BlockReference;
                if (br == null)
                    return center;

                // Any exception while reading the extents falls back to the block position through
                // the catch below.
                Extents3d extents = br.GeometricExtents;
                double minX = Math.Min(extents.MinPoint.X, extents.MaxPoint.X);
                double maxX = Math.Max(extents.MinPoint.X, extents.MaxPoint.X);
                double minY = Math.Min(extents.MinPoint.Y, extents.MaxPoint.Y);
                double maxY = Math.Max(extents.MinPoint.Y, extents.MaxPoint.Y);

                // Zero-width or zero-height extents cannot give an edge point, so the block
                // position is used.
                if (maxX <= minX || maxY <= minY)
                    return center;

                double x = Math.Max(minX, Math.Min(maxX, fromPoint.X));
                double y = Math.Max(minY, Math.Min(maxY, fromPoint.Y));

                bool xInside = fromPoint.X >= minX && fromPoint.X <= maxX;
                bool yInside = fromPoint.Y >= minY && fromPoint.Y <= maxY;

                // When fromPoint is inside the box, the insertion position is returned rather than
                // an edge point.
                if (xInside && yInside)
                    return center;

                // An exact tie between edges picks maxY here, and maxX in the branch below,
                // because the comparison is strict.
                if (xInside)
                    y = Math.Abs(fromPoint.Y - minY) < Math.Abs(fromPoint.Y - maxY) ? minY : maxY;
                else if (yInside)
                    x = Math.Abs(fromPoint.X - minX) < Math.Abs(fromPoint.X - maxX) ? minX : maxX;
                else
                {
                    Point2d[] corners =
                    {
                        new Point2d(minX, minY),
                        new Point2d(minX, maxY),
                        new Point2d(maxX, minY),
                        new Point2d(maxX, maxY)
                    };

                    return corners.OrderBy(p => p.GetDistanceTo(fromPoint)).First();
                }

                return new Point2d(x, y);
            }
            catch
            {
                return center;
            }
        }

        /// <summary>
        /// Drops points within 1.0 of the previous kept point, orients the route so its ends lie
        /// nearer start and end, then overwrites the first and last points with them. Example: raw
        /// (100,0) to (0,0) with start (1,1) and end (99,0) scores about 198 as given and 2.4
        /// reversed, so it is reversed before snapping.
        /// </summary>
        private static List<Point2d> SnapRouteEndpoints(IReadOnlyList<Point2d> rawPoints, Point2d start, Point2d end)
        {
            List<Point2d> route = new List<Point2d>();

            if (rawPoints != null)
            {
                foreach (Point2d p in rawPoints)
                {
                    if (route.Count == 0 || route[route.Count - 1].GetDistanceTo(p) > 1.0)
                        route.Add(p);
                }
            }

            // An empty route becomes a straight start-to-end segment.
            if (route.Count == 0)
            {
                route.Add(start);
                route.Add(end);
                return route;
            }

            double normalDistance = route[0].GetDistanceTo(start) + route[route.Count - 1].GetDistanceTo(end);
            double reverseDistance = route[0].GetDistanceTo(end) + route[route.Count - 1].GetDistanceTo(start);

            if (reverseDistance < normalDistance)
                route.Reverse();

            route[0] = start;
            // A one-point route has its point replaced by start and gains end, so it never
            // collapses to a single vertex.
            if (route.Count == 1)
                route.Add(end);
            else
                route[route.Count - 1] = end;

            // The snapped ends can land within 1.0 of their neighbours, so the duplicate pass runs
            // again.
            return RemoveDuplicateRoutePoints(route);
        }

        /// <summary>
        /// Uses a 1.0 tolerance, much coarser than DedupePathPoints, and removes no collinear
        /// points. Null gives an empty list, and a single point is doubled.
        /// </summary>
        private static List<Point2d> RemoveDuplicateRoutePoints(List<Point2d> points)
        {
            List<Point2d> result = new List<Point2d>();

            if (points == null)
                return result;

            foreach (Point2d point in points)
            {
                if (result.Count == 0 || result[result.Count - 1].GetDistanceTo(point) > 1.0)
                    result.Add(point);
            }

            if (result.Count == 1)
                result.Add(result[0]);

            return result;
        }

        /// <summary>
        /// Passes each panel outline with at least three vertices to the router as a closed
        /// boundary and returns how many were added. An exception stops the loading, writes a
        /// warning and returns the count reached so far.
        /// </summary>
        private int LoadCloudRoutingPanelGroupBoundaries(TrunkRouter router, Transaction tr)
        {
            if (router == null || tr == null)
                return 0;

            int added = 0;

            try
            {
                BranchCmd helper = new BranchCmd(false);
                foreach (PanelGroupData group in helper.GetPanelGroupData(tr))
                {
                    if (group == null)
                        continue;

                    foreach (Polyline outline in group.GetPolylineOutlines(tr))
                    {
                        if (outline == null || outline.NumberOfVertices < 3)
                            continue;

                        List<Point2d> boundary = new List<Point2d>();
                        // Only the vertices are read, so any arc segment is passed on as a
                        // straight chord between its ends.
                        for (int i = 0; i < outline.NumberOfVertices; i++)
                            boundary.Add(outline.GetPoint2dAt(i));

                        router.AddPanelGroupBoundary(boundary);
                        added++;
                    }
                }
            }
            catch (Exception ex)
            {
                mWriter.WriteMessage("\n  Warning: cloud feeder router could not load panel group boundaries: " + ex.Message);
            }

            return added;
        }

        /// <summary>
        /// Scans every entity in model space. Each lightweight polyline with two or more vertices
        /// that is on a matching layer, or carries LEAF_TRENCH XData, is added as a corridor with
        /// factor 0.25 and its layer name. There is no try block here, so exceptions reach the
        /// caller.
        /// </summary>
        private int LoadCloudPreferredElectricalCorridors(TrunkRouter router, Transaction tr)
        {
            if (router == null || tr == null)
                return 0;

            int added = 0;
            BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
            BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
            if (ms == null)
                return 0;

            foreach (ObjectId id in ms)
            {
                Polyline pl = tr.GetObject(id, OpenMode.ForRead, false) as Polyline;
                if (pl == null || pl.NumberOfVertices < 2)
                    continue;

                if (!IsCloudPreferredElectricalCorridorLayer(pl.Layer) && !HasCloudTrenchXData(pl))
                    continue;

                List<Point2d> centerline = new List<Point2d>();
                for (int i = 0; i < pl.NumberOfVertices; i++)
                    centerline.Add(pl.GetPoint2dAt(i));

                router.AddPreferredRoutingCorridor(centerline, 0.25, pl.Layer);
                added++;
            }

            return added;
        }

        /// <summary>
        /// Returns true when the entity has any XData registered under LEAF_TRENCH; an exception
        /// counts as false.
        /// </summary>
        private static bool HasCloudTrenchXData(Entity ent)
        {
            if (ent == null)
                return false;

            try
            {
                using (ResultBuffer rb = ent.GetXDataForApplication("LEAF_TRENCH"))
                    return rb != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Matches whole tokens after mapping every non-alphanumeric character to a space and
        /// upper-casing. Example: "E-UG_Elec" gives E, UG and ELEC, which matches through ELEC with
        /// UG. "Electrical UG" does not match, because ELECTRICAL needs UNDERGROUND, UTILITY or
        /// UTIL.
        /// </summary>
        private static bool IsCloudPreferredElectricalCorridorLayer(string layer)
        {
            if (string.IsNullOrWhiteSpace(layer))
                return false;

            string normalized = new string(layer.Select(c => char.IsLetterOrDigit(c) ? char.ToUpperInvariant(c) : ' ').ToArray());
            List<string> tokens = normalized.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            if (tokens.Contains("EU"))
                return true;

            if (tokens.Contains("ELEC") && (tokens.Contains("UG") || tokens.Contains("UNDERGROUND") || tokens.Contains("UTILITY") || tokens.Contains("UTIL")))
                return true;

            if (tokens.Contains("ELECTRICAL") && (tokens.Contains("UNDERGROUND") || tokens.Contains("UTILITY") || tokens.Contains("UTIL")))
                return true;

            return false;
        }

        /// <summary>
        /// Returns the configured homerun layer when it is set and not blank; otherwise, or if
        /// reading the properties throws, it returns "Homerun".
        /// </summary>
        private string ResolveHomeRunLayerName()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(mDrawingProperties?.Default?.HomeRunLayer))
                    return mDrawingProperties.Default.HomeRunLayer;
            }
            catch { }

            return "Homerun";
        }

        /// <summary>
        /// Converts points one for one, keeping order and count with no deduplication. Null gives
        /// an empty list.
        /// </summary>
        private static List<Point2d> ToPoint2dList(IReadOnlyList<XY> points)
        {
            List<Point2d> result = new List<Point2d>();

            if (points == null)
                return result;

            for (int i = 0; i < points.Count; i++)
            {
                XY p = points[i];
                result.Add(new Point2d(p.X, p.Y));
            }

            return result;
        }
    }
}
