/*
 * Draws homerun cables and L1-to-L2 feeder polylines from a cloud combiner-placement result into
 * the drawing, and records drawn and failed counts on the command outcome. DrawCloudHomerunRoutes
 * is the entry point: it sizes the work from the result, then draws string routes and
 * cloud-provided feeder paths inside one locked transaction. Feeders then fall back in order:
 * cloud-provided paths, then lane-routed feeders from DrawCloudFeederRoutesWithTrunkRouter, then
 * trunk previews. Inserted L1 inverters are looked up by number in the caller's map, and L2
 * collectors by number in App.gL2CollectorList, where the first entry per number wins. Every route
 * path has its ends snapped to inverter connection points or cable endpoints before it is drawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ObteVio.CombinerPlacement;
using ObteVio.Core;
using Test1;
using Test1.Telemetry;

namespace ObteVio
{
    public partial class CombinerAutoCmd : AcadCommandBase
    {
        /// <summary>
        /// Returns true only if at least one feeder or string route was drawn. The candidate counts
        /// give the denominators of the summary messages, so a maintainer can compare drawn against
        /// expected. Any exception escaping the drawing block produces a warning and a false return
        /// without the final counts, but entities from a transaction that has already committed
        /// stay in the drawing.
        /// </summary>
        private bool DrawCloudHomerunRoutes(
            CommandOutcome outcome,
            CombinerPlacementResult result,
            Dictionary<int, Cable> cableByStringId = null,
            Dictionary<int, Inverter> insertedL1ByNumber = null)
        {
            CloudHomerunRouteSet routeSet = result?.HomerunRouting;
            bool hasCloudRouteGeometry = routeSet != null && routeSet.HasGeometry;
            int cloudStringRouteCount = routeSet?.StringRoutes?.Count ?? 0;
            int cloudFeederRouteCount = routeSet?.TrunkRoutes?.Count ?? 0;
            // Counts only the combiners for which WillDrawCloudTrunkRoute says a preview would be
            // drawn; this is zero when the result or its combiners are null.
            int cloudTrunkPreviewCount = result?.Combiners?.Count(combiner => WillDrawCloudTrunkRoute(combiner)) ?? 0;
            int cloudStringEndpointCount = 0;
            if (result?.Combiners != null)
            {
                foreach (PlacedCombiner combiner in result.Combiners)
                {
                    // Each served string has two endpoints, a start and an end, so it contributes
                    // two candidate routes. For example, combiners serving 3 and 4 strings give 14
                    // candidates.
                    cloudStringEndpointCount += (combiner?.ServedStringIds?.Count ?? 0) * 2;
                }
            }

            // When the cloud sent explicit string routes, their count is the expected total;
            // otherwise the two-endpoints-per-string estimate is used.
            int cloudStringRouteCandidateCount = cloudStringRouteCount > 0
                ? cloudStringRouteCount
                : cloudStringEndpointCount;
            // Without cloud feeder paths, one feeder per combiner is expected. The trunk-preview
            // count is used only when Combiners is null.
            int cloudFeederRouteCandidateCount = cloudFeederRouteCount > 0
                ? cloudFeederRouteCount
                : (result?.Combiners?.Count ?? cloudTrunkPreviewCount);

            mWriter.WriteMessage("\n\nLEAFCOMBINERAUTO: cloud homerun routing is enabled; drawing cloud-provided route geometry when present while skipping local HomerunsAuto automatic mode.");
            // These request-level counts are recorded before any early return, so even a run that
            // draws nothing reports what the cloud supplied.
            outcome.AddCount("cloud_homerun_routing_requested", 1)
                   .AddCount("local_homerun_skipped", 1)
                   .AddCount("cloud_provided_route_geometry", hasCloudRouteGeometry ? 1 : 0)
                   .AddCount("cloud_provided_string_route_candidates", cloudStringRouteCount)
                   .AddCount("cloud_provided_feeder_route_candidates", cloudFeederRouteCount)
                   .AddCount("cloud_trunk_route_previews", cloudTrunkPreviewCount)
                   .AddCount("cloud_string_route_candidates", cloudStringRouteCandidateCount);

            // With no combiner list and no route geometry there is nothing to route from, so the
            // method stops with a warning.
            if (result?.Combiners == null &&
                !hasCloudRouteGeometry)
            {
                outcome.AddWarning("Cloud homerun routing was requested, but the cloud response did not include route geometry.");
                return false;
            }

            // Stops when every source of work is empty: no combiners, no previews and no string or
            // feeder candidates.
            if ((result?.Combiners?.Count ?? 0) <= 0 &&
                cloudTrunkPreviewCount <= 0 &&
                cloudStringRouteCandidateCount <= 0 &&
                cloudFeederRouteCandidateCount <= 0)
            {
                outcome.AddWarning("Cloud homerun routing was requested, but it did not identify any combiners or candidate homerun routes.");
                return false;
            }

            int drawnCloudRoutes = 0;
            int failedCloudRoutes = 0;
            int drawnCloudStringRoutes = 0;
            int failedCloudStringRoutes = 0;
            int drawnCloudProvidedStringRoutes = 0;
            int failedCloudProvidedStringRoutes = 0;
            int drawnCloudProvidedTrunkRoutes = 0;
            int failedCloudProvidedTrunkRoutes = 0;
            int drawnCloudTrunkRouterFeeders = 0;
            int failedCloudTrunkRouterFeeders = 0;

            try
            {
                RegisterApp(mDb);
                string layerName = ResolveHomeRunLayerName();
                // Homerun cables use the resolved homerun layer with colour 7. Feeders always use
                // the "Feeder" layer in magenta, and the trunk-router and preview paths reuse that
                // layer.
                ObjectId homerunLayerId = GetLayer(mDb, layerName, 7);
                ObjectId l2TrunkLayerId = GetLayer(mDb, "Feeder", CLR.Magenta);

                if (cloudFeederRouteCandidateCount > 0)
                {
                    try
                    {
                        // The inverter reload runs only when feeders may be drawn, because only
                        // feeders need the L2 collector list. Any exception it throws is swallowed
                        // so that a failed refresh cannot stop string routing.
                        App.gDocumentEventHandler?.GetAllInverters(mDoc);
                    }
                    catch { }
                }

                using (mDoc.LockDocument())
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    BlockTable bt = (BlockTable)tr.GetObject(mDb.BlockTableId, OpenMode.ForRead);
                    // mModelSpace is set to the model space opened for write in this transaction
                    // before any helper that adds entities runs.
                    mModelSpace = (BlockTableRecord)tr.GetObject(
                        bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                    // String routes come from exactly one source, chosen in this order: explicit
                    // cloud paths, then endpoint routes built locally per served string, and
                    // otherwise every candidate is counted as failed.
                    if (cloudStringRouteCount > 0)
                    {
                        drawnCloudProvidedStringRoutes = DrawCloudProvidedStringRoutes(
                            tr,
                            routeSet.StringRoutes,
                            cableByStringId,
                            insertedL1ByNumber,
                            homerunLayerId,
                            7,
                            out failedCloudProvidedStringRoutes);
                        // Cloud-provided string routes are also folded into the overall string
                        // totals, so the summary covers both sources.
                        drawnCloudStringRoutes += drawnCloudProvidedStringRoutes;
                        failedCloudStringRoutes += failedCloudProvidedStringRoutes;
                    }
                    else if (result?.Combiners != null &&
                             cableByStringId != null &&
                             cableByStringId.Count > 0 &&
                             insertedL1ByNumber != null &&
                             insertedL1ByNumber.Count > 0)
                    {
                        foreach (PlacedCombiner combiner in result.Combiners)
                        {
                            if (combiner?.ServedStringIds == null ||
                                combiner.ServedStringIds.Count == 0)
                            {
                                continue;
                            }

                            // A combiner whose L1 was not inserted fails both endpoints of every
                            // string it serves; for example, 5 strings give 10 failures.
                            if (!insertedL1ByNumber.TryGetValue(combiner.L1Number, out Inverter l1) ||
                                l1 == null)
                            {
                                failedCloudStringRoutes += combiner.ServedStringIds.Count * 2;
                                continue;
                            }

                            // The L1 position is read once per combiner and shared by all of its
                            // strings.
                            Point2d l1Pos = GetCurrentInverterPosition(tr, l1);
                            foreach (int stringId in combiner.ServedStringIds)
                            {
                                if (!cableByStringId.TryGetValue(stringId, out Cable sourceCable) ||
                                    sourceCable == null)
                                {
                                    // A missing source cable counts as two failures, one for each
                                    // endpoint route it would have had.
                                    failedCloudStringRoutes += 2;
                                    continue;
                                }

                                try
                                {
                                    // DrawCloudStringEndpointRoutes returns how many of the
                                    // string's endpoint routes it drew, so a partial draw adds
                                    // less than two.
                                    drawnCloudStringRoutes += DrawCloudStringEndpointRoutes(
                                        tr,
                                        sourceCable,
                                        l1,
                                        l1Pos,
                                        homerunLayerId,
                                        7);
                                }
                                catch (Exception ex)
                                {
                                    failedCloudStringRoutes += 2;
                                    mWriter.WriteMessage($"\nLEAFCOMBINERAUTO: failed to draw cloud string route for source string #{stringId.ToString(CultureInfo.InvariantCulture)} to combiner #{combiner.L1Number.ToString(CultureInfo.InvariantCulture)}: {ex.Message}");
                                }
                            }
                        }
                    }
                    else if (cloudStringRouteCandidateCount > 0)
                    {
                        failedCloudStringRoutes += cloudStringRouteCandidateCount;
                    }

                    // Cloud feeder paths are drawn in the same transaction as the string routes,
                    // so both are committed together.
                    if (cloudFeederRouteCount > 0)
                    {
                        drawnCloudProvidedTrunkRoutes = DrawCloudProvidedTrunkRoutes(
                            tr,
                            result,
                            routeSet.TrunkRoutes,
                            insertedL1ByNumber,
                            l2TrunkLayerId,
                            CLR.Magenta,
                            out failedCloudProvidedTrunkRoutes);
                    }

                    tr.Commit();
                }

                // If any cloud-provided feeder was drawn, those feeders are the result and neither
                // fallback runs, even if some provided paths failed.
                if (drawnCloudProvidedTrunkRoutes > 0)
                {
                    drawnCloudRoutes = drawnCloudProvidedTrunkRoutes;
                    failedCloudRoutes += failedCloudProvidedTrunkRoutes;
                }
                else
                {
                    // When cloud paths existed but none were drawn, their failures still count
                    // before the fallbacks are tried.
                    if (cloudFeederRouteCount > 0)
                    {
                        failedCloudRoutes += failedCloudProvidedTrunkRoutes;
                    }

                    // The trunk router opens its own transactions, so it runs only after the
                    // transaction above has committed.
                    drawnCloudTrunkRouterFeeders = DrawCloudFeederRoutesWithTrunkRouter(
                        result,
                        insertedL1ByNumber,
                        out failedCloudTrunkRouterFeeders);
                    if (drawnCloudTrunkRouterFeeders > 0)
                    {
                        drawnCloudRoutes = drawnCloudTrunkRouterFeeders;
                        failedCloudRoutes += failedCloudTrunkRouterFeeders;
                    }
                    else
                    {
                        if (cloudTrunkPreviewCount > 0)
                        {
                            // Previews are the last fallback and run only when some combiner
                            // qualifies for one. Router failures are still added, so the total
                            // reflects every attempt.
                            drawnCloudRoutes = DrawCloudTrunkRoutePreviews(
                                result,
                                insertedL1ByNumber,
                                l2TrunkLayerId,
                                CLR.Magenta,
                                out int failedCloudTrunkPreviews);
                            failedCloudRoutes += failedCloudTrunkPreviews + failedCloudTrunkRouterFeeders;
                        }
                        else
                        {
                            failedCloudRoutes += failedCloudTrunkRouterFeeders;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                outcome.AddWarning($"Cloud homerun route drawing failed: {ex.Message}");
                // The exception is reported to telemetry tagged with the class and method name,
                // and the warning goes to the outcome.
                Test1.Telemetry.Telemetry.TrackException(ex, nameof(CombinerAutoCmd) + "." + nameof(DrawCloudHomerunRoutes));
                return false;
            }

            // These counts are recorded only on the non-exception path. The provided and
            // trunk-router counts are kept separate from the combined totals so the source of each
            // drawn feeder stays visible.
            outcome.AddCount("cloud_trunk_routes_drawn", drawnCloudRoutes)
                   .AddCount("cloud_trunk_routes_failed", failedCloudRoutes)
                   .AddCount("cloud_string_routes_drawn", drawnCloudStringRoutes)
                   .AddCount("cloud_string_routes_failed", failedCloudStringRoutes)
                   .AddCount("cloud_provided_string_routes_drawn", drawnCloudProvidedStringRoutes)
                   .AddCount("cloud_provided_string_routes_failed", failedCloudProvidedStringRoutes)
                   .AddCount("cloud_provided_feeder_routes_drawn", drawnCloudProvidedTrunkRoutes)
                   .AddCount("cloud_provided_feeder_routes_failed", failedCloudProvidedTrunkRoutes)
                   .AddCount("cloud_trunk_router_feeders_drawn", drawnCloudTrunkRouterFeeders)
                   .AddCount("cloud_trunk_router_feeders_failed", failedCloudTrunkRouterFeeders);

            mWriter.WriteMessage($"\nLEAFCOMBINERAUTO: drew {drawnCloudRoutes.ToString(CultureInfo.InvariantCulture)} of {cloudFeederRouteCandidateCount.ToString(CultureInfo.InvariantCulture)} cloud L1-to-L2 feeder route(s).");
            mWriter.WriteMessage($"\nLEAFCOMBINERAUTO: drew {drawnCloudStringRoutes.ToString(CultureInfo.InvariantCulture)} of {cloudStringRouteCandidateCount.ToString(CultureInfo.InvariantCulture)} cloud string endpoint-to-L1 route(s).");
            if (hasCloudRouteGeometry)
            {
                mWriter.WriteMessage($"\nLEAFCOMBINERAUTO: cloud provided {cloudStringRouteCount.ToString(CultureInfo.InvariantCulture)} string route(s) and {cloudFeederRouteCount.ToString(CultureInfo.InvariantCulture)} feeder route(s) in the solver response.");
            }
            if (failedCloudRoutes > 0)
            {
                mWriter.WriteMessage($"\n  {failedCloudRoutes.ToString(CultureInfo.InvariantCulture)} cloud route drawing failure(s) occurred - see messages above.");
            }
            if (failedCloudStringRoutes > 0)
            {
                mWriter.WriteMessage($"\n  {failedCloudStringRoutes.ToString(CultureInfo.InvariantCulture)} cloud string route drawing failure(s) occurred - see messages above.");
            }

            // Success means something was drawn; failures alone don't make the result false.
            return drawnCloudRoutes > 0 || drawnCloudStringRoutes > 0;
        }

        /// <summary>
        /// Draws each cloud string route as a homerun polyline between the string's cable endpoint
        /// and its L1 inverter, and returns how many were drawn. The failed output counts each
        /// route that was skipped or threw. An empty route list gives zero drawn and zero failed,
        /// while missing cable or L1 maps fail every route.
        /// </summary>
        private int DrawCloudProvidedStringRoutes(
            Transaction tr,
            IReadOnlyList<CloudStringRoute> routes,
            Dictionary<int, Cable> cableByStringId,
            Dictionary<int, Inverter> insertedL1ByNumber,
            ObjectId homerunLayerId,
            short homerunColor,
            out int failed)
        {
            failed = 0;
            int drawn = 0;
            if (routes == null || routes.Count == 0)
            {
                return 0;
            }

            if (cableByStringId == null ||
                cableByStringId.Count == 0 ||
                insertedL1ByNumber == null ||
                insertedL1ByNumber.Count == 0)
            {
                failed += routes.Count;
                return 0;
            }

            foreach (CloudStringRoute route in routes)
            {
                // A route needs at least two path points, because its first and last points are
                // replaced by snapped endpoints.
                if (route == null ||
                    route.Path == null ||
                    route.Path.Count < 2)
                {
                    failed++;
                    continue;
                }

                try
                {
                    if (!cableByStringId.TryGetValue(route.StringId, out Cable cable) ||
                        cable == null)
                    {
                        failed++;
                        continue;
                    }

                    if (!insertedL1ByNumber.TryGetValue(route.L1Number, out Inverter l1) ||
                        l1 == null)
                    {
                        failed++;
                        continue;
                    }

                    CableData data = cable.mCableData;
                    if (data == null)
                    {
                        failed++;
                        continue;
                    }

                    // The endpoint role decides which end of the source cable this route serves: a
                    // start route uses the cable's from-handle and an end route uses its
                    // to-handle.
                    bool routeStartsAtString = IsCloudStringStartRoute(route);
                    string stringEndHandle = routeStartsAtString
                        ? data.mFromHandle
                        : data.mToHandle;
                    string l1EndHandle = l1.mHandle;

                    // The string-side point comes from the cable's own geometry rather than the
                    // cloud path, so the drawn route meets the existing cable.
                    if (!TryResolveStringRouteEndpoint(
                        tr,
                        cable,
                        stringEndHandle,
                        routeStartsAtString,
                        out Point2d stringPoint))
                    {
                        failed++;
                        continue;
                    }

                    List<Point2d> existingPath = ToPoint2dList(route.Path);
                    if (existingPath.Count < 2)
                    {
                        failed++;
                        continue;
                    }

                    // The second-to-last point is the reference for picking the L1 connection
                    // point. For a path of (0,0), (10,0), (10,20), that reference is (10,0).
                    Point2d l1TrunkPoint = existingPath.Count >= 2
                        ? existingPath[existingPath.Count - 2]
                        : stringPoint;
                    Point2d l1Point = GetInverterConnectionPoint(tr, l1, l1TrunkPoint);
                    // The first path point is replaced by the string point and the last by the L1
                    // connection point; the interior points are kept as the cloud sent them.
                    List<Point2d> snappedPath = SnapRouteEndpoints(existingPath, stringPoint, l1Point);

                    // The homerun is linked to the cable's polyline handle when there is one, and
                    // otherwise to the cable's own handle.
                    string sourceHandle = string.IsNullOrWhiteSpace(data.mPolylineHandle)
                        ? cable.mHandle
                        : data.mPolylineHandle;
                    // A blank circuit is written as "-".
                    string circuit = string.IsNullOrWhiteSpace(data.mCircuit)
                        ? "-"
                        : data.mCircuit;
                    string circuitTextHandle = data.mCircuitTextHandle ?? "";
                    string endpointRole = routeStartsAtString
                        ? AppConstants.HomeRunStart
                        : AppConstants.HomeRunEnd;

                    // The route is drawn with the homerun layer and colour passed in by the
                    // caller, and it carries the source, L1, circuit-text handles and the start or
                    // end role.
                    DrawCloudStringEndpointRoute(
                        tr,
                        snappedPath,
                        sourceHandle,
                        l1EndHandle,
                        circuitTextHandle,
                        endpointRole,
                        circuit,
                        homerunLayerId,
                        homerunColor);
                    drawn++;
                }
                catch (Exception ex)
                {
                    failed++;
                    // A failure is logged with the string and combiner numbers, and the loop moves
                    // on to the next route.
                    mWriter.WriteMessage($"\nLEAFCOMBINERAUTO: failed to draw cloud-provided string route for string #{route.StringId.ToString(CultureInfo.InvariantCulture)} to combiner #{route.L1Number.ToString(CultureInfo.InvariantCulture)}: {ex.Message}");
                }
            }

            return drawn;
        }

        /// <summary>
        /// Draws cloud-supplied feeder paths from L1 inverters to their L2 collectors as polylines
        /// with feeder cable XData, and returns how many were drawn. Only the first route for each
        /// L1/L2 pair is drawn; later routes for the same pair are skipped without counting as
        /// failures.
        /// </summary>
        private int DrawCloudProvidedTrunkRoutes(
            Transaction tr,
            CombinerPlacementResult result,
            IReadOnlyList<CloudTrunkRoute> routes,
            Dictionary<int, Inverter> insertedL1ByNumber,
            ObjectId feederLayerId,
            short feederColor,
            out int failed)
        {
            failed = 0;
            int drawn = 0;
            if (routes == null || routes.Count == 0)
            {
                return 0;
            }

            if (insertedL1ByNumber == null || insertedL1ByNumber.Count == 0)
            {
                failed += routes.Count;
                return 0;
            }

            // L2 collectors are indexed by number, and when two collectors share a number, the
            // first in the list is used.
            Dictionary<int, Inverter> allL2ByNumber = App.gL2CollectorList == null
                ? new Dictionary<int, Inverter>()
                : App.gL2CollectorList
                    .Where(i => i != null)
                    .GroupBy(i => i.mNumber)
                    .ToDictionary(g => g.Key, g => g.First());
            // Feeder ids take the form "F<l1>/<l2>", for example "F3/12". They are compared
            // without regard to case to detect repeated pairs.
            HashSet<string> drawnFeederIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (CloudTrunkRoute route in routes)
            {
                if (route == null ||
                    route.Path == null ||
                    route.Path.Count < 2)
                {
                    failed++;
                    continue;
                }

                try
                {
                    int l1Number = route.L1Number;
                    int l2Number = route.L2Number;
                    // A route without a valid L2 number takes it from the result's L1-to-L2
                    // assignments. If no assignment is found, TryGetValue leaves it at 0 and the
                    // check below fails the route.
                    if (l2Number <= 0 &&
                        result?.L1ToL2Assignments != null)
                    {
                        result.L1ToL2Assignments.TryGetValue(l1Number, out l2Number);
                    }

                    if (l1Number <= 0 ||
                        l2Number <= 0 ||
                        !insertedL1ByNumber.TryGetValue(l1Number, out Inverter l1) ||
                        l1 == null ||
                        !allL2ByNumber.TryGetValue(l2Number, out Inverter l2) ||
                        l2 == null)
                    {
                        failed++;
                        continue;
                    }

                    string feederId = $"F{l1Number.ToString(CultureInfo.InvariantCulture)}/{l2Number.ToString(CultureInfo.InvariantCulture)}";
                    if (drawnFeederIds.Contains(feederId))
                    {
                        continue;
                    }

                    List<Point2d> initialPath = ToPoint2dList(route.Path);
                    if (initialPath.Count < 2)
                    {
                        failed++;
                        continue;
                    }

                    // Each end is snapped using the path point next to it: the second point for L1
                    // and the second-to-last for L2. With a two-point path A, B, the L1 end
                    // references B and the L2 end references A.
                    Point2d l1TrunkPoint = initialPath.Count >= 2
                        ? initialPath[1]
                        : GetCurrentInverterPosition(tr, l2);
                    Point2d l2TrunkPoint = initialPath.Count >= 2
                        ? initialPath[initialPath.Count - 2]
                        : GetCurrentInverterPosition(tr, l1);
                    Point2d finalStart = GetInverterConnectionPoint(tr, l1, l1TrunkPoint);
                    Point2d finalEnd = GetInverterConnectionPoint(tr, l2, l2TrunkPoint);
                    List<Point2d> snappedPath = SnapRouteEndpoints(initialPath, finalStart, finalEnd);

                    // The final argument to AddPolyline is false, and the width is the shared
                    // homerun cable visual size.
                    Polyline pl = AddPolyline(tr, snappedPath, feederLayerId, feederColor, false);
                    pl.ConstantWidth = VisualSize(ModuleVisualElement.HomerunCableWidth);

                    CableXData cdFeeder = new CableXData(
                        AppConstants.Feeder,
                        feederId,
                        l1.mHandle ?? "",
                        l2.mHandle ?? "",
                        "");
                    // Sizing receives the polyline length divided by 12. The XData is attached
                    // only when the cable data reports itself valid, so an invalid result leaves
                    // the polyline without XData.
                    cdFeeder.SetSizing("", pl.Length / 12.0);
                    if (cdFeeder.mValid)
                    {
                        pl.XData = cdFeeder.BuildResultBuffer();
                    }

                    // The id is recorded only after a successful draw, so a route that threw
                    // doesn't block a later route for the same pair.
                    drawnFeederIds.Add(feederId);
                    drawn++;
                }
                catch (Exception ex)
                {
                    failed++;
                    mWriter.WriteMessage($"\nLEAFCOMBINERAUTO: failed to draw cloud-provided feeder route for combiner #{route.L1Number.ToString(CultureInfo.InvariantCulture)}: {ex.Message}");
                }
            }

            return drawn;
        }

        /// <summary>
        /// Decides whether a string route serves the string's start end. Explicit role strings take
        /// precedence, compared without regard to case: "S", "START" and "FROM" mean start, and
        /// "E", "END" and "TO" mean end. Any other role, including a null one, falls back to
        /// IsStartHomerun; a null route counts as an end route.
        /// </summary>
        private static bool IsCloudStringStartRoute(CloudStringRoute route)
        {
            if (route == null)
            {
                return false;
            }

            string role = route.EndpointRole ?? "";
            if (string.Equals(role, "S", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(role, "START", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(role, "FROM", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(role, "E", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(role, "END", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(role, "TO", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return route.IsStartHomerun;
        }

        /// <summary>
        /// Builds feeders that run from each L1 to its L2 through the nearest vertical lane, and
        /// returns the number drawn. The failed output covers missing inverters, drawing exceptions
        /// and any planned feeder left undrawn. It returns zero without failures when there are no
        /// combiners, no inserted L1s or no L1-to-L2 pairs.
        /// </summary>
        private int DrawCloudFeederRoutesWithTrunkRouter(
            CombinerPlacementResult result,
            Dictionary<int, Inverter> insertedL1ByNumber,
            out int failed)
        {
            failed = 0;
            if (result?.Combiners == null ||
                result.Combiners.Count == 0 ||
                insertedL1ByNumber == null ||
                insertedL1ByNumber.Count == 0)
            {
                return 0;
            }

            // Valid assignments from the result are loaded first, and then each combiner's
            // ParentL2Number overwrites them. If both name an L2 for the same L1, the combiner's
            // value wins.
            Dictionary<int, int> l1ToL2 = new Dictionary<int, int>();
            if (result.L1ToL2Assignments != null)
            {
                foreach (KeyValuePair<int, int> assignment in result.L1ToL2Assignments)
                {
                    if (assignment.Key > 0 && assignment.Value > 0)
                    {
                        l1ToL2[assignment.Key] = assignment.Value;
                    }
                }
            }

            foreach (PlacedCombiner combiner in result.Combiners)
            {
                if (combiner != null &&
                    combiner.L1Number > 0 &&
                    combiner.ParentL2Number > 0)
                {
                    l1ToL2[combiner.L1Number] = combiner.ParentL2Number;
                }
            }

            if (l1ToL2.Count == 0)
            {
                return 0;
            }

            try
            {
                // Inverters are reloaded before the L2 list is read; any exception is swallowed,
                // as in the caller.
                App.gDocumentEventHandler?.GetAllInverters(mDoc);
            }
            catch { }

            Dictionary<int, Inverter> allL2ByNumber = App.gL2CollectorList == null
                ? new Dictionary<int, Inverter>()
                : App.gL2CollectorList
                    .Where(i => i != null)
                    .GroupBy(i => i.mNumber)
                    .ToDictionary(g => g.Key, g => g.First());

            List<double> lanes = new List<double>();
            Dictionary<int, CloudFeederRouteContext> contexts = new Dictionary<int, CloudFeederRouteContext>();
            // Context keys only need to be unique within this call, so a counter starting at this
            // value gives each planned feeder its own key.
            int entityId = 100000000;
            // The first transaction only reads positions and lanes, and commits without a document
            // lock. Drawing happens later in a separate locked transaction.
            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                lanes = DeriveVerticalLaneXs(tr);
                if (lanes.Count > 0)
                {
                    mWriter.WriteMessage($"\n  Nearest-lane feeder routing using {lanes.Count.ToString(CultureInfo.InvariantCulture)} vertical land lane(s).");
                }

                foreach (KeyValuePair<int, int> assignment in l1ToL2)
                {
                    int l1Number = assignment.Key;
                    int l2Number = assignment.Value;
                    if (!insertedL1ByNumber.TryGetValue(l1Number, out Inverter l1) ||
                        l1 == null)
                    {
                        failed++;
                        continue;
                    }

                    if (!allL2ByNumber.TryGetValue(l2Number, out Inverter l2) ||
                        l2 == null)
                    {
                        failed++;
                        continue;
                    }

                    Point2d l1Pos = GetCurrentInverterPosition(tr, l1);
                    Point2d l2Pos = GetCurrentInverterPosition(tr, l2);
                    // Each connection point is chosen facing the other inverter's current
                    // position, so both ends of a feeder face each other.
                    Point2d l1Pt = GetInverterConnectionPoint(tr, l1, l2Pos);
                    Point2d l2Pt = GetInverterConnectionPoint(tr, l2, l1Pos);

                    int key = entityId++;
                    string circuit = $"F{l1Number.ToString(CultureInfo.InvariantCulture)}/{l2Number.ToString(CultureInfo.InvariantCulture)}";
                    contexts[key] = new CloudFeederRouteContext
                    {
                        L1Number = l1Number,
                        L2Number = l2Number,
                        L1Handle = l1.mHandle,
                        L2Handle = l2.mHandle,
                        Circuit = circuit,
                        L1Point = l1Pt,
                        L2Point = l2Pt
                    };
                }

                tr.Commit();
            }

            if (contexts.Count == 0)
            {
                return 0;
            }

            ObjectId feederLayerId = GetLayer(mDb, "Feeder", CLR.Magenta);
            int drawn = 0;
            HashSet<string> drawnCircuits = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (mDoc.LockDocument())
            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(mDb.BlockTableId, OpenMode.ForRead);
                mModelSpace = (BlockTableRecord)tr.GetObject(
                    bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                foreach (CloudFeederRouteContext context in contexts.Values)
                {
                    if (context == null || drawnCircuits.Contains(context.Circuit))
                    {
                        continue;
                    }

                    try
                    {
                        Point2d l1Pt = context.L1Point;
                        Point2d l2Pt = context.L2Point;
                        double laneX = NearestLaneX(lanes, l1Pt.X, l2Pt.X);
                        // The path runs horizontally from L1 to the lane, along the lane, then
                        // horizontally to L2. For L1 at (0,0), L2 at (50,80) and a lane at x=30,
                        // the points are (0,0), (30,0), (30,80), (50,80). Duplicate points, such
                        // as a lane lying on L1's x, are removed.
                        var path = DedupePathPoints(new List<Point2d>{
                            l1Pt,
                            new Point2d(laneX, l1Pt.Y),
                            new Point2d(laneX, l2Pt.Y),
                            l2Pt,
                        });
                        // A path that collapses to fewer than two points is skipped without an
                        // immediate failure, but the unresolved count below still includes it.
                        if (path.Count < 2)
                        {
                            continue;
                        }

                        Polyline pl = AddPolyline(tr, path, feederLayerId, CLR.Magenta, false);
                        // Routed feeders get the same width, Feeder XData and length-based sizing
                        // as cloud-provided feeders, so downstream code can read both kinds alike.
                        pl.ConstantWidth = VisualSize(ModuleVisualElement.HomerunCableWidth);

                        CableXData cd = new CableXData(
                            AppConstants.Feeder,
                            context.Circuit,
                            context.L1Handle ?? "",
                            context.L2Handle ?? "",
                            "");
                        cd.SetSizing("", pl.Length / 12.0);
                        if (cd.mValid)
                        {
                            pl.XData = cd.BuildResultBuffer();
                        }

                        drawnCircuits.Add(context.Circuit);
                        drawn++;
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        mWriter.WriteMessage($"\nLEAFCOMBINERAUTO: failed to draw routed cloud feeder {context.Circuit}: {ex.Message}");
                    }
                }

                tr.Commit();
            }

            // Every planned feeder whose circuit was not drawn is added to failed. This covers
            // skipped short paths, and it also covers contexts that threw, which were already
            // counted above.
            int unresolved = Math.Max(0, contexts.Count - drawnCircuits.Count);
            failed += unresolved;
            return drawn;
        }
    }
}
