/*
 * Turns combiner placement output and string cables into drawn polylines in model space, and then
 * runs automatic cabling after placement. Cloud trunk routes come from each combiner's reserved
 * trunk points, with their ends snapped to the L1 and L2 device edges and feeder XData stamped on
 * them. String homeruns run straight from each resolved string endpoint to the nearest edge of the
 * combiner block and carry cable XData. Helper methods resolve endpoints from handles or polyline
 * vertices, clean up point lists, and load panel-group outlines and layer- or XData-tagged
 * corridors into a TrunkRouter. DrawCloudTrunkRoutePreviews opens its own lock and transaction and
 * sets the shared mModelSpace field, while the string-route and loader methods work inside a
 * transaction that the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ObteVio.CombinerPlacement;

namespace ObteVio
{
    public partial class CombinerAutoCmd : AcadCommandBase
    {
        /// <summary>
        /// Holds the combiner voltage-drop results from the most recent automatic homerun run; only
        /// TryRouteCablingAfterCombinerPlacement assigns it.
        /// </summary>
        private IReadOnlyList<CombinerDrawnVdrop> _drawnCombinerVdrop;

        /// <summary>
        /// Works in two passes: the first drops each point within 1E-06 of the last kept point, and
        /// the second removes interior points whose cross product with their neighbours is near
        /// zero. For example, (0,0),(1,0),(2,0) gives 1*0-0*2=0, so (1,0) is dropped. A point where
        /// the path doubles back, such as (0,0),(1,0),(0,0), also gives zero and is removed.
        /// </summary>
        private static List<Point2d> DedupePathPoints(List<Point2d> raw)
        {
            var trimmed = new List<Point2d>();
            foreach (var p in raw)
            {
                if (trimmed.Count > 0 && trimmed[trimmed.Count - 1].GetDistanceTo(p) <= 1E-06)
                    continue;
                trimmed.Add(p);
            }

            // The loop bound is re-read on every pass, so the shrinking list is respected after
            // each RemoveAt.
            for (int i = 1; i < trimmed.Count - 1; i++)
            {
                var prev = trimmed[i - 1];
                var cur = trimmed[i];
                var next = trimmed[i + 1];
                double cross = Math.Abs(
                    (cur.X - prev.X) * (next.Y - prev.Y) -
                    (cur.Y - prev.Y) * (next.X - prev.X));

                if (cross < 1E-06)
                {
                    trimmed.RemoveAt(i);
                    // Steps back so that the same index is tested again with its new neighbour; a
                    // run of several collinear points then collapses to its two ends.
                    i--;
                }
            }

            return trimmed;
        }

        private void TryWriteWarning(string message)
        {
            // Any exception from the writer is swallowed, so a warning can never abort the caller.
            try { mWriter.WriteMessage("\n  Warning: " + message); } catch { }
        }
        // Cloud combiner hubs: draw the trunk polylines trunk routing reserved for each
        // combiner, so the feeders that auto-drew from that same routing have a visible path.
        private int DrawCloudTrunkRoutePreviews(
            CombinerPlacementResult result,
            Dictionary<int, Inverter> insertedL1ByNumber,
            ObjectId feederLayerId,
            short feederColor,
            out int failed)
        {
            // failed counts only combiners whose drawing threw. Combiners with fewer than two
            // trunk points are skipped silently and are not counted as failed.
            failed = 0;
            int drawn = 0;
            if (result?.Combiners == null)
                return 0;

            // Groups by mNumber and keeps the first entry, so duplicate L2 numbers cannot make
            // ToDictionary throw; null entries are filtered out first.
            var l2ByNumber = App.gL2CollectorList == null
                ? new Dictionary<int, Inverter>()
                : App.gL2CollectorList
                    .Where(i => i != null)
                    .GroupBy(i => i.mNumber)
                    .ToDictionary(g => g.Key, g => g.First());

            // Every combiner is drawn in one locked transaction that commits once at the end.
            // Because each combiner's failure is caught inside the loop, the polylines that did
            // succeed are still committed.
            using (mDoc.LockDocument())
            {
                using (var tr = mDb.TransactionManager.StartTransaction())
                {
                    var bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                    // Assigns the shared mModelSpace field, opened for write, before any polyline
                    // is added.
                    mModelSpace = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                    foreach (var combiner in result.Combiners)
                    {
                        if (combiner?.TrunkRoutePoints == null || combiner.TrunkRoutePoints.Count < 2)
                            continue;

                        try
                        {
                            var pts = ToPoint2dList(combiner.TrunkRoutePoints);
                            if (pts.Count < 2) continue;

                            Inverter l1 = null;
                            // The L1 device is looked up in the freshly inserted map first and
                            // then in the global inverter list, so newly placed devices win over
                            // stale list entries.
                            insertedL1ByNumber?.TryGetValue(combiner.L1Number, out l1);
                            if (l1 == null && App.gInverterList != null)
                                l1 = App.gInverterList.Find(i => i != null && i.mNumber == combiner.L1Number);

                            Inverter l2 = null;
                            l2ByNumber.TryGetValue(combiner.ParentL2Number, out l2);

                            // Snapping happens only when both devices are found; otherwise the
                            // trunk points are drawn unchanged. Each end is aimed at the other
                            // device's current position, so the cable leaves each block on the
                            // side facing its partner.
                            if (l1 != null && l2 != null)
                            {
                                var l1CableEndPoint = GetInverterConnectionPoint(tr, l1, GetCurrentInverterPosition(tr, l2));
                                var l2CableEndPoint = GetInverterConnectionPoint(tr, l2, GetCurrentInverterPosition(tr, l1));
                                pts = SnapRouteEndpoints(pts, l1CableEndPoint, l2CableEndPoint);
                            }

                            var pl = AddPolyline(tr, pts, feederLayerId, feederColor, false);
                            pl.ConstantWidth = VisualSize(ModuleVisualElement.FeederCable);

                            // Stamp feeder XData so the drawn F{L1}/{L2} trunk
                            // is a first-class feeder the same as a string-derived one.
                            string circuit = "F" + combiner.L1Number.ToString(
                                    System.Globalization.CultureInfo.InvariantCulture) +
                                "/" + combiner.ParentL2Number.ToString(
                                    System.Globalization.CultureInfo.InvariantCulture);
                            // The circuit name joins the two numbers with invariant culture, for
                            // example L1 3 and L2 1 give "F3/1". A missing device contributes an
                            // empty handle.
                            var fxd = new CableXData(
                                AppConstants.Feeder, circuit,
                                l1?.mHandle ?? "", l2?.mHandle ?? "", "");
                            fxd.SetSizing("", pl.Length / 12.0);
                            // When the XData is not valid, the polyline is still kept and still
                            // counted as drawn, but it carries no feeder XData.
                            if (fxd.mValid)
                                pl.XData = fxd.BuildResultBuffer();
                            drawn++;
                        }
                        catch (System.Exception ex)
                        {
                            failed++;
                            mWriter.WriteMessage("\nLEAFCOMBINERAUTO: failed to draw cloud route preview for combiner #"
                                + combiner.L1Number.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                + ": " + ex.Message);
                        }
                    }

                    tr.Commit();
                }
            }

            return drawn;
        }

        // Cloud stage 1 draws each string homerun straight from the string endpoint to the
        // combiner's connection point; it is not routed back through rooftop/module topology.
        private int DrawCloudStringEndpointRoutes(
            Transaction tr,
            Cable cable,
            Inverter combiner,
            Point2d combinerPoint,
            ObjectId homerunLayerId,
            short homerunColor)
        {
            // Returns 0, 1 or 2, one for each string end that resolves; a side that fails to
            // resolve is skipped while the other is still drawn. Any null input draws nothing.
            CableData cd = cable?.mCableData;
            if (tr == null || cable == null || cd == null || combiner == null)
                return 0;

            // The cable's own handle stands in when no polyline handle is stored, and a blank
            // circuit becomes "-".
            string polyHandle = string.IsNullOrWhiteSpace(cd.mPolylineHandle)
                ? cable.mHandle
                : cd.mPolylineHandle;
            string circuit = string.IsNullOrWhiteSpace(cd.mCircuit)
                ? "-"
                : cd.mCircuit;
            string tagHandle = cd.mCircuitTextHandle ?? "";

            int drawn = 0;
            if (TryResolveStringRouteEndpoint(tr, cable, cd.mFromHandle, firstPolylineVertex: true, out var fromPoint))
            {
                // The connection point is computed toward this particular endpoint, so the start
                // and end homeruns can reach different edges of the same combiner.
                var hrFrom = GetInverterConnectionPoint(tr, combiner, fromPoint);
                DrawCloudStringEndpointRoute(tr, fromPoint, hrFrom, polyHandle, combiner.mHandle, tagHandle,
                    AppConstants.HomeRunStart, circuit, homerunLayerId, homerunColor);
                drawn++;
            }

            if (TryResolveStringRouteEndpoint(tr, cable, cd.mToHandle, firstPolylineVertex: false, out var toPoint))
            {
                var hrTo = GetInverterConnectionPoint(tr, combiner, toPoint);
                DrawCloudStringEndpointRoute(tr, toPoint, hrTo, polyHandle, combiner.mHandle, tagHandle,
                    AppConstants.HomeRunEnd, circuit, homerunLayerId, homerunColor);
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
            // Wraps the two points as a straight two-vertex route and delegates to the list
            // overload.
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
            // Points within 1 unit of the previous kept point are merged. If only one point
            // remains, it is repeated, so a two-vertex polyline is still drawn.
            var pl = AddPolyline(
                tr,
                RemoveDuplicateRoutePoints(routePoints == null ? new List<Point2d>() : routePoints.ToList()),
                homerunLayerId,
                homerunColor,
                false);
            pl.ConstantWidth = VisualSize(ModuleVisualElement.FeederCable);

            // String-derived stage-1 homerun: cable XData (Which = HomerunStart|HomerunEnd),
            // not feeder XData.
            var cbxd = new CableXData(which, circuit, stringHandle ?? "", combinerHandle ?? "", tagHandle ?? "");
            cbxd.SetSizing("", pl.Length / 12.0);
            if (cbxd.mValid)
                pl.XData = cbxd.BuildResultBuffer();
        }

        private bool TryResolveStringRouteEndpoint(
            Transaction tr,
            Cable cable,
            string endpointHandle,
            bool firstPolylineVertex,
            out Point2d point)
        {
            point = default(Point2d);

            // A handle that names a block reference or DBPoint wins; only after that fails does
            // the method fall back to the cable's own polyline geometry.
            if (TryResolvePointHandle(tr, endpointHandle, out point))
                return true;

            try
            {
                if (cable == null || cable.mPolylineObjectId == ObjectId.Null)
                    return false;

                // The cable polyline must exist as a lightweight Polyline with at least one
                // vertex; any other entity type yields false.
                if (!(tr.GetObject(cable.mPolylineObjectId, OpenMode.ForRead, false) is Polyline pl) || pl.NumberOfVertices < 1)
                    return false;

                // The from end takes the first vertex and the to end takes the last. A one-vertex
                // polyline gives the same point for both ends.
                int index = firstPolylineVertex ? 0 : pl.NumberOfVertices - 1;
                point = pl.GetPoint2dAt(index);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private bool TryResolvePointHandle(Transaction tr, string handle, out Point2d point)
        {
            point = default(Point2d);
            // Returns false for a null transaction, a blank handle, a handle that resolves to no
            // object, an entity that is neither a BlockReference nor a DBPoint, or any exception.
            if (tr == null || string.IsNullOrWhiteSpace(handle))
                return false;

            try
            {
                ObjectId id = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handle);
                if (id == ObjectId.Null)
                    return false;

                if (tr.GetObject(id, OpenMode.ForRead, false) is BlockReference br)
                {
                    point = br.Position.as2d();
                    return true;
                }

                if (tr.GetObject(id, OpenMode.ForRead, false) is DBPoint dbp)
                {
                    point = dbp.Position.as2d();
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        private Point2d GetCurrentInverterPosition(Transaction tr, Inverter inverter)
        {
            // The live block position is preferred. The cached mInsertPt is used when the block
            // cannot be opened or is not a BlockReference, and a null inverter yields the origin.
            if (tr != null && inverter != null && inverter.mId != ObjectId.Null)
            {
                try
                {
                    if (tr.GetObject(inverter.mId, OpenMode.ForRead, false) is BlockReference br)
                        return br.Position.as2d();
                }
                catch
                {
                    // Fall back to the Inverter object's cached position below.
                }
            }

            return inverter?.mInsertPt ?? default(Point2d);
        }

        // Electrical-equipment path reach: runs end at the inverter edge/interface point, not at
        // the icon center. Move only on the axis where the incoming route overlaps the device
        // body; if it is outside the body on both axes, use the nearest corner.
        private Point2d GetInverterConnectionPoint(Transaction tr, Inverter inverter, Point2d fromPoint)
        {
            // Returns a point on the block's extents box facing fromPoint. With x 0..10, y 0..4:
            // from (5,20), x is inside, so the result is (5,4); from (15,2), y is inside, so it is
            // (10,2); from (15,20) it is the corner (10,4). A point inside the box, an exception,
            // or a missing block gives the block position.
            Point2d fallback = GetCurrentInverterPosition(tr, inverter);
            if (tr == null || inverter == null || inverter.mId == ObjectId.Null)
                return fallback;

            try
            {
                if (!(tr.GetObject(inverter.mId, OpenMode.ForRead, false) is BlockReference br))
                    return fallback;

                Extents3d ext = br.GeometricExtents;
                double minX = Math.Min(ext.MinPoint.X, ext.MaxPoint.X);
                double maxX = Math.Max(ext.MinPoint.X, ext.MaxPoint.X);
                double minY = Math.Min(ext.MinPoint.Y, ext.MaxPoint.Y);
                double maxY = Math.Max(ext.MinPoint.Y, ext.MaxPoint.Y);
                // Zero-width or zero-height extents give no usable edge, so the block position is
                // returned.
                if (maxX <= minX || maxY <= minY)
                    return fallback;

                // Clamping keeps the coordinate that overlaps the body; the branches below then
                // push the other coordinate to the nearer edge.
                double connX = Math.Max(minX, Math.Min(maxX, fromPoint.X));
                double connY = Math.Max(minY, Math.Min(maxY, fromPoint.Y));
                bool xInside = fromPoint.X >= minX && fromPoint.X <= maxX;
                bool yInside = fromPoint.Y >= minY && fromPoint.Y <= maxY;

                if (xInside && yInside)
                    return fallback;

                if (xInside)
                    connY = Math.Abs(fromPoint.Y - minY) < Math.Abs(fromPoint.Y - maxY) ? minY : maxY;
                else if (yInside)
                    connX = Math.Abs(fromPoint.X - minX) < Math.Abs(fromPoint.X - maxX) ? minX : maxX;
                else
                {
                    return new[]
                    {
                        new Point2d(minX, minY), new Point2d(minX, maxY),
                        new Point2d(maxX, minY), new Point2d(maxX, maxY)
                    }.OrderBy(p => p.GetDistanceTo(fromPoint)).First();
                }

                return new Point2d(connX, connY);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Merges points within 1 unit, then decides the orientation by comparing end-to-end
        /// distances. For example, for a route (0,0)..(100,0) with start (101,0) and end (-1,0),
        /// direct = 101+101 = 202 and reversed = 1+1 = 2, so the list is reversed. The ends are
        /// then overwritten with the exact start and end.
        /// </summary>
        private static List<Point2d> SnapRouteEndpoints(
            IReadOnlyList<Point2d> rawPoints,
            Point2d start,
            Point2d end)
        {
            var pts = new List<Point2d>();
            if (rawPoints != null)
            {
                foreach (var p in rawPoints)
                {
                    if (pts.Count > 0 && pts[pts.Count - 1].GetDistanceTo(p) <= 1.0)
                        continue;
                    pts.Add(p);
                }
            }

            // An empty or null route becomes a straight two-point line from start to end.
            if (pts.Count == 0)
            {
                pts.Add(start);
                pts.Add(end);
                return pts;
            }

            double directCost =
                pts[0].GetDistanceTo(start) +
                pts[pts.Count - 1].GetDistanceTo(end);
            double reversedCost =
                pts[0].GetDistanceTo(end) +
                pts[pts.Count - 1].GetDistanceTo(start);

            // The route may be stored in reverse order. The route endpoints
            // must still touch the L1 inverter and L2 mast, in that order.
            if (reversedCost < directCost)
                pts.Reverse();

            // The first and last vertices are replaced rather than extended, so the original
            // near-end vertices disappear. A single remaining point gets end appended.
            pts[0] = start;
            if (pts.Count == 1)
                pts.Add(end);
            else
                pts[pts.Count - 1] = end;

            // A final merge removes any interior vertex that now lies within 1 unit of the snapped
            // start.
            return RemoveDuplicateRoutePoints(pts);
        }

        /// <summary>
        /// Each point is compared only with the last kept point. For x = 0, 0.6 and 1.2, the 0.6
        /// point is dropped but 1.2 is kept. A null or empty input returns an empty list, and a
        /// single point is doubled.
        /// </summary>
        private static List<Point2d> RemoveDuplicateRoutePoints(List<Point2d> points)
        {
            var pts = new List<Point2d>();
            if (points == null)
                return pts;

            foreach (var p in points)
            {
                if (pts.Count > 0 && pts[pts.Count - 1].GetDistanceTo(p) <= 1.0)
                    continue;
                pts.Add(p);
            }

            if (pts.Count == 1)
                pts.Add(pts[0]);

            return pts;
        }

        /// <summary>
        /// Adds every panel-group outline that has at least three vertices as a router boundary and
        /// returns how many were added. An exception stops the loading partway, keeps the
        /// boundaries already added, and writes a warning.
        /// </summary>
        private int LoadCloudRoutingPanelGroupBoundaries(TrunkRouter router, Transaction tr)
        {
            if (router == null || tr == null)
                return 0;

            int loaded = 0;
            try
            {
                var branch = new BranchCmd(false);
                foreach (PanelGroupData pgd in branch.GetPanelGroupData(tr))
                {
                    if (pgd == null) continue;
                    foreach (Polyline pl in pgd.GetPolylineOutlines(tr))
                    {
                        if (pl == null || pl.NumberOfVertices < 3)
                            continue;
                        var vertices = new List<Point2d>();
                        for (int i = 0; i < pl.NumberOfVertices; i++)
                            vertices.Add(pl.GetPoint2dAt(i));
                        router.AddPanelGroupBoundary(vertices);
                        loaded++;
                    }
                }
            }
            catch (System.Exception ex)
            {
                mWriter.WriteMessage(
                    "\n  Warning: cloud feeder router could not load panel group boundaries: " + ex.Message);
            }

            return loaded;
        }

        /// <summary>
        /// Scans every model-space Polyline with two or more vertices and adds those on a matching
        /// layer or carrying trench XData as preferred corridors, tagged with their layer name.
        /// Model space is opened read-only, and the count of corridors added is returned.
        /// </summary>
        private int LoadCloudPreferredElectricalCorridors(TrunkRouter router, Transaction tr)
        {
            if (router == null || tr == null)
                return 0;

            int loaded = 0;
            BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
            BlockTableRecord ms = tr.GetObject(
                bt[BlockTableRecord.ModelSpace],
                OpenMode.ForRead) as BlockTableRecord;
            if (ms == null)
                return 0;

            foreach (ObjectId id in ms)
            {
                if (!(tr.GetObject(id, OpenMode.ForRead, false) is Polyline pl) || pl.NumberOfVertices < 2)
                    continue;
                if (!IsCloudPreferredElectricalCorridorLayer(pl.Layer) && !HasCloudTrenchXData(pl))
                    continue;

                // Only conduit/trench-style guide layers (e.g. EU) or polylines carrying
                // trench XData are loaded as preferred routing corridors.
                var points = new List<Point2d>();
                for (int i = 0; i < pl.NumberOfVertices; i++)
                    points.Add(pl.GetPoint2dAt(i));
                router.AddPreferredRoutingCorridor(points, 0.25, pl.Layer);
                loaded++;
            }

            return loaded;
        }

        private static bool HasCloudTrenchXData(Entity ent)
        {
            if (ent == null)
                return false;

            try
            {
                // Only the presence of XData under that application name matters, not its content;
                // an exception counts as absent.
                using (var rb = ent.GetXDataForApplication("LEAF_TRENCH"))
                    return rb != null;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsCloudPreferredElectricalCorridorLayer(string layer)
        {
            if (string.IsNullOrWhiteSpace(layer))
                return false;

            // Each non-alphanumeric character becomes a space, so only whole tokens match. For
            // example, "EU_Conduit" gives the tokens EU and CONDUIT and matches, "SEU" does not
            // match, and "ELECTRICAL-UG" fails because the ELECTRICAL rule does not accept UG.
            string normalized = new string(layer.Select(c =>
                char.IsLetterOrDigit(c) ? char.ToUpperInvariant(c) : ' ').ToArray());
            var tokens = normalized.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            if (tokens.Contains("EU")) return true;
            if (tokens.Contains("ELEC") && (tokens.Contains("UG") || tokens.Contains("UNDERGROUND") ||
                tokens.Contains("UTILITY") || tokens.Contains("UTIL"))) return true;
            if (tokens.Contains("ELECTRICAL") && (tokens.Contains("UNDERGROUND") ||
                tokens.Contains("UTILITY") || tokens.Contains("UTIL"))) return true;
            return false;
        }

        private string ResolveHomeRunLayerName()
        {
            try
            {
                // The drawing setting is used when it is non-blank. A blank value or any exception
                // falls back to "Homerun".
                if (!string.IsNullOrWhiteSpace(mDrawingProperties?.Default?.HomeRunLayer))
                    return mDrawingProperties.Default.HomeRunLayer;
            }
            catch
            {
            }
            return "Homerun";
        }

        private static List<Point2d> ToPoint2dList(IReadOnlyList<XY> points)
        {
            var pts = new List<Point2d>();
            // A null input gives an empty list, which callers reject with their count checks.
            if (points == null) return pts;
            for (int i = 0; i < points.Count; i++)
            {
                var p = points[i];
                pts.Add(new Point2d(p.X, p.Y));
            }
            return pts;
        }

        private bool TryRouteCablingAfterCombinerPlacement(CommandOutcome outcome)
        {
            try
            {
                mWriter.WriteMessage(
                    "\n\nLEAFCOMBINERAUTO: routing DC cabling now via HomerunsAuto automatic mode.");

                // Refreshes the document's inverter list before routing and ignores any failure,
                // so a refresh error does not block cabling.
                try { App.gDocumentEventHandler?.GetAllInverters(mDoc); } catch { }

                var routeCmd = new OptiHomerunCmd();
                routeCmd.Run(true, true);
                // Captured right after Run, so if Run throws, the field keeps the results from the
                // previous run.
                _drawnCombinerVdrop = routeCmd.LastCombinerDrawnVdrop;

                var status = ObteVio.Palette.Steps.PvcaseParity.PvcaseParityElectricalStatus.ReadCurrentDrawing();
                outcome.AddCount("dc_homeruns", status.DcHomeruns)
                       .AddCount("feeder_cables", status.FeederCables)
                       .AddCount("cable_runs", status.CableRuns)
                       .AddCount("l1_devices", status.L1Devices)
                       .AddCount("l2_devices", status.L2Devices);
                // A feeder is required only when L2 collectors are enabled and the drawing has at
                // least one L1 and one L2 device. For example, 12 homeruns, 3 L1, 1 L2 and 0
                // feeders with the setting on returns false with the missing-feeder warning.
                bool needsFeeder = ObteVio.Properties.Settings.Default.UseL2Collectors
                    && status.L1Devices > 0
                    && status.L2Devices > 0;

                // Success requires at least one DC homerun, plus at least one feeder cable when
                // feeders are required.
                if (status.DcHomeruns > 0 && (!needsFeeder || status.FeederCables > 0))
                {
                    mWriter.WriteMessage(
                        "\nLEAFCOMBINERAUTO: automatic cabling complete (" + status.DcHomeruns
                        + " DC homerun cable(s), " + status.FeederCables
                        + " feeder cable(s)).");
                    return true;
                }

                if (status.DcHomeruns > 0)
                    outcome.AddWarning(
                        "Automatic homerun routing created DC homeruns, but feeder cables are still missing.");
                else
                    outcome.AddWarning(
                        "Automatic homerun routing ran, but no DC homerun cables were detected.");
                return false;
            }
            catch (System.Exception ex)
            {
                // On failure it writes a message, records telemetry, and adds a warning to the
                // outcome, then returns false so the caller can continue.
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: automatic cabling failed: " + ex.Message);
                Test1.Telemetry.Telemetry.TrackException(ex, "CombinerAutoCmd.AutoRouteCabling");
                outcome.AddWarning("Automatic cabling failed: " + ex.Message);
                return false;
            }
        }

        private string TryDumpPlacementInput(CombinerPlacementRequest request)
        {
            try
            {
                var dumper = new CombinerPlacementDumpCmd();
                // The dump context is built with no result and zero counts, because it captures
                // only the input before placement runs.
                var context = BuildDumpCommandContext(request, null, 0, 0, 0, 0, 0);
                var path = dumper.DumpPlacementInputSnapshot("LEAFCOMBINERAUTO", request, context);
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: input placement dump wrote " + path);
                return path;
            }
            catch (System.Exception ex)
            {
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: input placement dump failed: " + ex.Message);
                // Returns null when the dump fails, and only logs the error, so a failed dump
                // never stops placement.
                return null;
            }
        }
    }
}
