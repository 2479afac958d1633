/*
 * Builds utility-scale DC homerun previews for the selected strings. Each string's inverter and
 * readable endpoints produce one straight route record per endpoint. On Ground projects those
 * records are then re-routed down array lanes with length-based wire gauges, before they are drawn
 * and dumped as JSON. Inverter lookup comes from a model-space scan in single-inverter mode or
 * otherwise from the global inverter list. The guide-segment helpers gather linear entities on
 * guide-like layers inside padded route bounds and pick a weighted nearest segment for each route.
 * mInverterPositionMemo exists only between the start and end of DrawUtilityScaleDirectHomeruns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ObteVio.CombinerPlacement;
using ObteVio.LightweightCabling;

namespace ObteVio
{
    /// <summary>
    /// OptiHomerun command for calculating optimized home run routes.
    /// </summary>
    public partial class OptiHomerunCmd : AcadCommandBase
    {
        // Instead of aborting the whole run when a string's tagged L1 combiner
        // couldn't be resolved (common when the PVcase circuit tags disagree
        // with the registered combiner numbers), we fall back to the nearest
        // available L1 combiner. Count is surfaced once at the end so users
        // know the layout is approximate.
        private int mNearestInverterFallbackCount = 0;

        /// <summary>
        /// Builds mInverterDictionary keyed by inverter number, with a list per key because several
        /// inverters can share a number. Single-inverter mode returns early with at most one key;
        /// otherwise a null global list returns before the dictionary is replaced, so it keeps
        /// whatever it held.
        /// </summary>
        private void FindAllInverterBlocks()
        {
            // Single-inverter mode: scan model space for the matching block and
            // build a one-entry dictionary. The main loop's per-circuit lookup
            // then naturally filters to the strings whose inverter = this number.
            if (mSingleInverterNumber.HasValue)
            {
                mInverterDictionary = new Dictionary<int, List<Inverter>>();
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    BlockTable bt = (BlockTable)tr.GetObject(mDb.BlockTableId, OpenMode.ForRead);
                    foreach (ObjectId id in (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                    {
                        // Non-block entities are skipped, as are blocks for which
                        // CreateFromBlockReference returns null or whose number differs from the
                        // requested one.
                        if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference br) continue;
                        Inverter inv = Inverter.CreateFromBlockReference(tr, br);
                        if (inv == null || inv.mNumber != mSingleInverterNumber.Value) continue;
                        if (!mInverterDictionary.ContainsKey(inv.mNumber))
                            mInverterDictionary.Add(inv.mNumber, new List<Inverter>());
                        mInverterDictionary[inv.mNumber].Add(inv);
                    }
                    tr.Commit();
                }
                return;
            }

            if (App.gInverterList == null) return;
            mInverterDictionary = new Dictionary<int, List<Inverter>>();
            foreach (Inverter inv in App.gInverterList)
            {
                // Inverters with a repeated number are appended to the existing list instead of
                // replacing it, so no inverter from the global list is dropped.
                if (mInverterDictionary.ContainsKey(inv.mNumber))
                    mInverterDictionary[inv.mNumber].Add(inv);
                else
                    mInverterDictionary.Add(inv.mNumber, new List<Inverter> { inv });
            }
        }

        /// <summary>
        /// Fills a polyline-to-panel-group map and a flat outline list from BranchCmd's panel group
        /// data. A polyline seen twice keeps its first group in the map but is still added to the
        /// list each time. Any exception prints a warning and leaves whatever was gathered before
        /// it.
        /// </summary>
        private void GatherPanelGroupGeometry()
        {
            mGroupPolylinePanelGroupDataDictionary = new Dictionary<Polyline, PanelGroupData>();
            mPanelGroupOutlines = new List<Polyline>();

            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                try
                {
                    // We can reuse BranchCmd logic as it does exactly this
                    BranchCmd branchCmd = new BranchCmd(false);
                    var panelGroups = branchCmd.GetPanelGroupData(tr);

                    foreach (PanelGroupData pgd in panelGroups)
                    {
                        var outlines = pgd.GetPolylineOutlines(tr);
                        foreach (Polyline pl in outlines)
                        {
                            if (!mGroupPolylinePanelGroupDataDictionary.ContainsKey(pl))
                                mGroupPolylinePanelGroupDataDictionary.Add(pl, pgd);

                            mPanelGroupOutlines.Add(pl);
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    mDoc.Editor.WriteMessage("\nWarning: Could not gather panel group geometry: " + ex.Message);
                }

                // Commit runs after the catch too, so a partial gather still closes the
                // transaction normally.
                tr.Commit();
            }
        }

        /// <summary>
        /// A missing HomerunRouting section falls back to defaults, and EnsureDefaults fills unset
        /// values. Any exception, including one from reading drawing properties, yields a fresh
        /// default config instead.
        /// </summary>
        private HomerunRoutingConfig LoadRoutingConfig()
        {
            try
            {
                var config = new DrawingProperties().Default.HomerunRouting ?? HomerunRoutingConfig.CreateDefault();
                config.EnsureDefaults();
                return config;
            }
            catch
            {
                return HomerunRoutingConfig.CreateDefault();
            }
        }

        /// <summary>
        /// The choice rests only on the selected string count, and it is inclusive: reaching
        /// UtilityScaleDirectHomerunThreshold exactly already selects direct routing.
        /// </summary>
        private bool ShouldUseUtilityScaleDirectHomerunRouting(bool autoSelectAll, bool skipPrompts)
        {
            return mSelectedStrings.Count >= UtilityScaleDirectHomerunThreshold;
        }

        /// <summary>
        /// Returns the number of route records created, one per readable endpoint, so a string with
        /// both ends readable counts twice. Strings with no inverter or no readable endpoint are
        /// tallied separately and reported at the end, not drawn.
        /// </summary>
        private int DrawUtilityScaleDirectHomeruns()
        {
            int totalPointsAdded = 0;
            int unresolvedStringCount = 0;
            int endpointUnavailableCount = 0;
            List<UtilityCableRouteStore.CableRouteRecord> detectedRoutes =
                new List<UtilityCableRouteStore.CableRouteRecord>();
            // Reset here so the end-of-run fallback message reports only this run.
            mNearestInverterFallbackCount = 0;
            // Fresh memo per run; cleared at the end so a subsequent command invocation starts clean.
            mInverterPositionMemo = new Dictionary<ObjectId, Point2d>();
            EraseExistingHomeruns();

            using (mDoc.LockDocument())
            {
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    AcadCommandBase.RegisterApp(mDb);
                    BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                    // Model space is kept in the mModelSpace field, opened read-only under this
                    // transaction.
                    mModelSpace = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                    foreach (Cable c in mSelectedStrings)
                    {
                        CableData cd = c?.mCableData;
                        if (cd == null)
                            continue;

                        // A null result means the string cannot be tied to any inverter; it is
                        // counted as unresolved and no route is recorded for it.
                        Inverter inv = FindClosestInverter(tr, c.mInverterNumber, cd);
                        if (inv == null)
                        {
                            unresolvedStringCount++;
                            continue;
                        }
                        Point2d invPt = GetCurrentInverterPosition(tr, inv);

                        // No Cable.GetPosition() block-reference fallback here: for a
                        // StringCableRecord-backed cable there is no underlying DB entity,
                        // so the fallback silently returned the default (0,0) position.
                        Point2d? fromRaw = GetStringEndpoint(tr, cd.mFromHandle);
                        Point2d? toRaw = GetStringEndpoint(tr, cd.mToHandle);
                        // Only a string with both ends unreadable is skipped; one readable end
                        // still gets a single route.
                        if (fromRaw == null && toRaw == null)
                        {
                            endpointUnavailableCount++;
                            continue;
                        }

                        // The string polyline handle identifies the route when present, else the
                        // cable's own handle; it feeds both FromHandle and the route id.
                        string routeHandle = string.IsNullOrWhiteSpace(cd.mPolylineHandle)
                            ? c.mHandle
                            : cd.mPolylineHandle;

                        // A missing end models out-of-site feeds compactly: home run starts at tapped end.
                        var endpoints = new System.Collections.Generic.List<(Point2d Point, string Which)>();
                        if (fromRaw.HasValue) endpoints.Add((fromRaw.Value, AppConstants.HomeRunStart));
                        if (toRaw.HasValue) endpoints.Add((toRaw.Value, AppConstants.HomeRunEnd));

                        foreach (var endpoint in endpoints)
                        {
                            // Distance is divided by UtilityPreviewMergeEndpointToleranceDu as a
                            // units-per-foot factor, the same factor the Ground pass uses for inch
                            // or unknown units; a gap of ten times that value gives 10 ft.
                            double distanceFromMapFt = endpoint.Point.GetDistanceTo(invPt) / UtilityPreviewMergeEndpointToleranceDu;
                            string canonicalGauge = SelectDcWireGauge(distanceFromMapFt);

                            // RouteId uses totalPointsAdded + 1, a 1-based sequence that is unique
                            // within this run.
                            detectedRoutes.Add(new UtilityCableRouteStore.CableRouteRecord
                            {
                                RouteId = BuildVirtualRouteId("VHR", routeHandle, endpoint.Which, totalPointsAdded + 1),
                                Which = endpoint.Which,
                                Circuit = cd.mCircuit,
                                FromHandle = routeHandle,
                                ToHandle = inv.mHandle,
                                CircuitTextHandle = cd.mCircuitTextHandle,
                                NumPanels = cd.mNumPanels,
                                WireGauge = canonicalGauge,
                                StartX = endpoint.Point.X,
                                StartY = endpoint.Point.Y,
                                EndX = invPt.X,
                                EndY = invPt.Y,
                                LengthFt = distanceFromMapFt,
                                Layer = mTrunkLayerName,
                                Source = "utility-scale-fast"
                            });
                            // This counter is both the method's return value and the route id
                            // sequence, so it must advance after each record is added.
                            totalPointsAdded++;
                        }
                    }

                    tr.Commit();
                }
            }

            // Pass 3: on Ground projects, re-route DC homeruns down the array lanes with a
            // length-based gauge; failures keep the straight-line preview.
            bool isGroundProject = false;
            // Any exception while reading the installation design is treated as a non-Ground
            // project, which keeps the straight-line routes.
            try { isGroundProject = mDrawingProperties?.Default?.InstallationDesign == AppConstants.Ground; } catch { }
            if (isGroundProject)
            {
                try
                {
                    // Drawing units per foot from the drawing's declared units.
                    // Inches and unknown units use the preview's rough factor.
                    double unitsPerFt;
                    // unitsPerFt scales the row and lane spacings and the routed lengths below.
                    switch (mDb.Insunits)
                    {
                        // Each factor is drawing units per foot: 36 ft of lane spacing is 36 units
                        // in feet and 10.97 units in meters.
                        case UnitsValue.Feet: unitsPerFt = 1.0; break;
                        case UnitsValue.Millimeters: unitsPerFt = 304.8; break;
                        case UnitsValue.Centimeters: unitsPerFt = 30.48; break;
                        case UnitsValue.Meters: unitsPerFt = 0.3048; break;
                        case UnitsValue.Inches:
                        // Inches and unset units share the preview's factor rather than 12, so
                        // lengths here match the straight-line pass.
                        default: unitsPerFt = UtilityPreviewMergeEndpointToleranceDu; break;
                    }
                    // One start point per route, in detectedRoutes order; the result loop below
                    // depends on paths coming back in this same order.
                    var finalMeInput = detectedRoutes.Select(r => new CombinerPlacement.XY(r.StartX, r.StartY)).ToList();
                    // Distinct inverter positions become the combiner list; tuple equality
                    // compares exact doubles, so only identical coordinates merge.
                    var finalMoInput = detectedRoutes
                        .Select(r => (X: r.EndX, Y: r.EndY))
                        .Distinct()
                        .ToList();
                    // ToDictionary cannot meet a duplicate key here because Distinct has already
                    // removed repeated positions.
                    var combinerIndices = finalMoInput
                        .Select((p, i) => new { p, i })
                        .ToDictionary(p => p.p, p => p.i);
                    // For each route, the index of its inverter in finalComInput; routes ending at
                    // P, Q, P give [0, 1, 0].
                    var rowByEndpoint = detectedRoutes
                        .Select(r => combinerIndices[(r.EndX, r.EndY)])
                        .ToList();
                    var finalComInput = finalMoInput
                        .Select(p => new CombinerPlacement.XY(p.X, p.Y))
                        .ToList();
                    // Row pitch of 4 ft and lane pitch of 36 ft, scaled into drawing units.
                    double rowFt     = 4.0  * unitsPerFt;
                    double arrayLaneFt = 36.0 * unitsPerFt;

                    // The loop below indexes paths by route index, so it relies on one path per
                    // route; a mismatch throws and is caught, keeping the straight lines.
                    var paths = LaneHomerunRouter.Route(
                        finalMeInput, rowByEndpoint, finalComInput, rowFt, arrayLaneFt);
                    int[] laneRowIndices = null;
                    // DeriveRows is used here only for its row count, which appears in the summary
                    // message.
                    int finalRows = LightweightCablingEngine
                        .DeriveRows(finalMeInput, rowFt, arrayLaneFt,
                            out laneRowIndices).Count;
                    var paths2 = paths.Select(path =>
                        path.Select(p => new UtilityCableRouteStore.RoutePoint
                        { X = p.X, Y = p.Y }).ToList()).ToList();
                    // Routed lengths are converted to feet using the drawing's units per foot.
                    var finalLengthUnits = paths.Select(path =>
                        LaneHomerunRouter.PathLength(path) / unitsPerFt).ToList();
                    var gauges = finalLengthUnits.Select(length =>
                        SelectDcWireGauge(length)).ToList();
                    // A two-point path is a direct start-to-end leg, counted as a straight
                    // fallback in the message.
                    int straightFallbacks = paths.Count(
                        path => path.Length == 2);
                    mDoc.Editor.WriteMessage(
                        $"\nHomeruns: routed {paths.Count} leg(s) down {finalRows} array lane row(s) " +
                        $"({straightFallbacks} straight fallback(s)).");

                    // Path, length and gauge are overwritten together, so each record describes
                    // the routed geometry consistently.
                    for (int i = 0; i < detectedRoutes.Count; i++)
                    {
                        detectedRoutes[i].Path                  = paths2[i];
                        // Use the routed path length, not the straight endpoint distance.
                        detectedRoutes[i].LengthFt              = finalLengthUnits[i];
                        detectedRoutes[i].WireGauge             = gauges[i];
                    }
                }
                catch (System.Exception lwEx)
                {
                    // On failure, the records keep the straight-line length and gauge from the
                    // first pass.
                    mDoc.Editor.WriteMessage("\nLane homerun routing failed (straight lines kept): " + lwEx.Message);
                }
            }

            // Pass 4: emit polyline preview entities on the dedicated trunk layer.
            DrawPhysicalUtilityHomerunFallback(detectedRoutes);

            // The label reflects only whether the project is Ground, not whether lane routing
            // succeeded.
            string drawType = isGroundProject ? "DC" : "straight-line DC";
            mDoc.Editor.WriteMessage($"\nHomerunsAuto: drew {detectedRoutes.Count} {drawType} homerun(s) on {mTrunkLayerName}.");
            // The dump runs after drawing, so on Ground projects it carries routed paths and
            // lengths when routing succeeded.
            DumpCablingInputJson(detectedRoutes);
            if (mNearestInverterFallbackCount > 0)
            {
                mDoc.Editor.WriteMessage($"\nHomerunsAuto: assigned {mNearestInverterFallbackCount} string(s) to nearest L1 combiner because their circuit tag did not match a registered combiner number.");
            }
            if (unresolvedStringCount > 0)
            {
                mDoc.Editor.WriteMessage($"\nHomerunsAuto: skipped {unresolvedStringCount} string(s) with no resolvable L1 combiner.");
            }
            if (endpointUnavailableCount > 0)
            {
                mDoc.Editor.WriteMessage($"\nHomerunsAuto: skipped {endpointUnavailableCount} string(s) with no readable endpoints.");
            }

            // Cleared so later inverter position lookups outside this run cannot reuse stale
            // positions.
            mInverterPositionMemo = null;

            return totalPointsAdded;
        }

        /// <summary>
        /// Groups routes by inverter handle, with blank handles grouped together, and takes the
        /// group's inverter point from its first route. Each route looks for the nearest guide
        /// segment. The path builder is chosen only by whether a guide was found, while the guided
        /// count also needs TryUnitVector to succeed, so a guide with no unit vector is counted as
        /// a fallback but still gets a finite-guide path.
        /// </summary>
        private UtilityPreviewPathStats ApplyUtilityPreviewPaths(
            System.Collections.Generic.IReadOnlyList<UtilityCableRouteStore.CableRouteRecord> routes)
        {
            UtilityPreviewPathStats stats = new UtilityPreviewPathStats();
            if (routes == null || routes.Count == 0)
                return stats;

            List<UtilityPreviewGuideSegment> guides = CollectUtilityPreviewGuideSegments(routes);
            stats.GuideSegments = guides.Count;
            stats.GuideLayerSummary = SummarizeUtilityPreviewGuideLayers(guides);

            // Routes are grouped by their inverter; each route follows the nearest
            // guide segment when one is found, otherwise the group's fallback axis.
            foreach (var group in routes.Where(r => r != null).GroupBy(r =>
                string.IsNullOrWhiteSpace(r.ToHandle) ? "" : r.ToHandle))
            {
                var groupRoutes = group.ToList();
                if (groupRoutes.Count == 0)
                    continue;

                Point2d inverterPt = new Point2d(groupRoutes[0].EndX, groupRoutes[0].EndY);
                // The fallback axis is resolved once per group, so every unguided route of one
                // inverter shares the same direction.
                ResolveFallbackPreviewAxis(groupRoutes, out double tangentX, out double tangentY);

                for (int i = 0; i < groupRoutes.Count; i++)
                {
                    UtilityCableRouteStore.CableRouteRecord route = groupRoutes[i];

                    Point2d farPt = new Point2d(route.StartX, route.StartY);
                    Point2d nearPt = new Point2d(route.EndX, route.EndY);
                    Point2d axisPt = inverterPt;
                    double aTx = tangentX;
                    double aTy = tangentY;
                    UtilityPreviewGuideSegment guide = FindNearestGuideSegment(farPt, nearPt, guides);
                    if (guide != null && TryUnitVector(guide.A, guide.B, out aTx, out aTy))
                    {
                        axisPt = guide.A;
                        stats.GuidedRoutes++;
                        route.Source = "utility-scale-fast-guide";
                    }
                    else
                    {
                        stats.FallbackRoutes++;
                        route.Source = "utility-scale-fast-fallback";
                    }

                    List<Point2d> fullPath = guide != null
                        ? BuildFiniteGuidePreviewPath(farPt, nearPt, guide)
                        : BuildGuidedPreviewPath(farPt, nearPt, axisPt, aTx, aTy);

                    // The gauge is picked afterwards from route.LengthFt as it stands once the
                    // path is persisted.
                    PersistPreviewPath(route, fullPath);
                    route.WireGauge = SelectDcWireGauge(route.LengthFt);
                }
            }

            return stats;
        }

        /// <summary>
        /// Returns line segments near the routes: the box spans every route start and end, padded
        /// by UtilityPreviewGuideMaxDistanceDu. Each model-space entity on a guide layer with
        /// linear vertices contributes one segment per consecutive vertex pair that is long enough
        /// and overlaps the box. An exception prints a message and returns the segments gathered
        /// before it.
        /// </summary>
        private System.Collections.Generic.List<UtilityPreviewGuideSegment>
            CollectUtilityPreviewGuideSegments(
                System.Collections.Generic.IReadOnlyList<UtilityCableRouteStore.CableRouteRecord> routes)
        {
            List<UtilityPreviewGuideSegment> guides = new List<UtilityPreviewGuideSegment>();
            if (routes == null || routes.Count == 0)
                return guides;

            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            for (int i = 0; i < routes.Count; i++)
            {
                UtilityCableRouteStore.CableRouteRecord r = routes[i];
                if (r == null)
                    continue;

                ExpandBounds(r.StartX, r.StartY, ref minX, ref minY, ref maxX, ref maxY);
                ExpandBounds(r.EndX, r.EndY, ref minX, ref minY, ref maxX, ref maxY);
            }

            // Still at MaxValue only when every route was null, so no bounds exist and no scan is
            // done.
            if (minX == double.MaxValue)
                return guides;

            // Padding equals the smallest guide search distance, so a segment just outside the
            // route hull can still be found by FindNearestGuideSegment.
            double padding = UtilityPreviewGuideMaxDistanceDu;
            minX -= padding;
            minY -= padding;
            maxX += padding;
            maxY += padding;

            try
            {
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    ObteVio.Pvcase.CivilDrawingTraversal.ForEachModelSpaceEntity(
                        tr,
                        mDb,
                        delegate (Entity ent, Matrix3d transform)
                        {
                            if (ent == null || !IsUtilityPreviewGuideLayer(ent.Layer))
                                return;

                            if (!ObteVio.Pvcase.CivilDrawingTraversal.TryReadLinearVertices(
                                ent,
                                tr,
                                transform,
                                false,
                                out var verts,
                                out _))
                                return;

                            // A lower weight makes a segment win at a larger distance in
                            // FindNearestGuideSegment: 0.55 for preferred corridors, 0.75 for
                            // roads and 1.0 for other guide layers.
                            double weight = IsPreferredRoutingCorridor(ent.Layer)
                                ? 0.55
                                : (ObteVio.Pvcase.CivilLayers.IsRoadLayer(ent.Layer) ? 0.75 : 1.0);
                            for (int i = 1; i < verts.Count; i++)
                            {
                                Point2d a = verts[i - 1];
                                Point2d b = verts[i];
                                // Segments shorter than UtilityPreviewGuideMinLengthDu are
                                // dropped, which also removes repeated vertices of zero length.
                                if (a.GetDistanceTo(b) < UtilityPreviewGuideMinLengthDu)
                                    continue;

                                if (!SegmentOverlapsBounds(a, b, minX, minY, maxX, maxY))
                                    continue;

                                guides.Add(new UtilityPreviewGuideSegment
                                {
                                    A = a,
                                    B = b,
                                    Weight = weight,
                                    Layer = ent.Layer
                                });
                            }
                        });
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                mDoc.Editor.WriteMessage("\nHomerunsAuto: preview guide-line scan skipped: " + ex.Message);
            }

            return guides;
        }
        /// <summary>
        /// Counts segments per layer case-insensitively, with blank layers as "&lt;unknown&gt;",
        /// and returns the top five by count then name as "name=count"; three on Trench and one on
        /// road give "Trench=3, road=1". A key keeps the casing of its first occurrence.
        /// </summary>
        private static string SummarizeUtilityPreviewGuideLayers(
            System.Collections.Generic.IReadOnlyList<UtilityPreviewGuideSegment> guides)
        {
            if (guides == null || guides.Count == 0)
                return "";

            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < guides.Count; i++)
            {
                string layer = guides[i]?.Layer;
                if (string.IsNullOrWhiteSpace(layer))
                    layer = "<unknown>";

                int current;
                // When the layer is new, TryGetValue leaves current at 0, so the first count
                // stored is 1.
                counts.TryGetValue(layer, out current);
                counts[layer] = current + 1;
            }

            return string.Join(", ", counts
                .OrderByDescending(kvp => kvp.Value)
                .ThenBy(kvp => kvp.Key, StringComparer.OrdinalIgnoreCase)
                .Take(5)
                .Select(kvp => kvp.Key + "=" + kvp.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Widens the running box to include the point; callers start from MaxValue/MinValue so the
        /// first point sets all four bounds.
        /// </summary>
        private static void ExpandBounds(double x, double y, ref double minX, ref double minY, ref double maxX, ref double maxY)
        {
            if (x < minX) minX = x;
            if (y < minY) minY = y;
            if (x > maxX) maxX = x;
            if (y > maxY) maxY = y;
        }

        /// <summary>
        /// Compares the segment's bounding box with the area, not the segment itself, so a diagonal
        /// whose box only clips a corner still passes; touching edges count as overlap.
        /// </summary>
        private static bool SegmentOverlapsBounds(Point2d a, Point2d b, double minX, double minY, double maxX, double maxY)
        {
            double segMinX = Math.Min(a.X, b.X);
            double segMaxX = Math.Max(a.X, b.X);
            double segMinY = Math.Min(a.Y, b.Y);
            double segMaxY = Math.Max(a.Y, b.Y);
            return segMaxX >= minX && segMinX <= maxX && segMaxY >= minY && segMinY <= maxY;
        }

        /// <summary>
        /// Checks in order: preferred corridors and roads return true, then any exclusion substring
        /// returns false, then any inclusion substring returns true; all else is false. A layer
        /// holding both CABLE and LABEL is rejected unless the first check accepts it. Matching is
        /// by substring, so a name merely containing PROP or SPOT is excluded.
        /// </summary>
        private static bool IsUtilityPreviewGuideLayer(string layer)
        {
            if (string.IsNullOrWhiteSpace(layer))
                return false;

            // Preferred trunk corridors and roads are always guides, ahead of the
            // exclusions below.
            if (IsPreferredRoutingCorridor(layer) || ObteVio.Pvcase.CivilLayers.IsRoadLayer(layer))
                return true;

            string upper = layer.ToUpperInvariant();
            if (upper.Contains("PVCASE PV MODULE") ||
                upper.Contains("STRING") ||
                upper.Contains("FENCE") ||
                upper.Contains("SBCK") || upper.Contains("SETBACK") ||
                upper.Contains("WETL") || upper.Contains("PROP") ||
                upper.Contains("BOUND") || upper.Contains("GRAD") ||
                upper.Contains("TOPO") || upper.Contains("TINN") ||
                upper.Contains("CONTOUR") || upper.Contains("SPOT") || upper.Contains("ELEV") ||
                upper.Contains("VEGE") ||
                upper.Contains("WATR") || upper.Contains("WATER") ||
                upper.Contains("STRM") || upper.Contains("STORM") || upper.Contains("DITCH") ||
                upper.Contains("EROS") ||
                upper.Contains("ANNO") || upper.Contains("TEXT") || upper.Contains("LABL") || upper.Contains("LABEL") ||
                upper.Contains("PATT") || upper.Contains("HATCH") || upper.Contains("SYMB"))
                return false;

            return upper.Contains("TRENCH") || upper.Contains("TRNCH") || upper.Contains("TRUNK") ||
                   upper.Contains("CONDUIT") || upper.Contains("DUCT") || upper.Contains("TRAY") ||
                   upper.Contains("WIRE") || upper.Contains("CABLE") || upper.Contains("ALIGNMENT") ||
                   upper.Contains("ALGN") || upper.Contains("CORRIDOR") ||
                   upper.Contains("POWR") || upper.Contains("POWER") || upper.Contains("PWR") || upper.Contains("ELEC") ||
                   upper.Contains("PV-EQUIP");
        }

        /// <summary>
        /// Distance is the smaller of the midpoint's distance and the mean endpoint distance to the
        /// segment. Segments beyond the cutoff are ignored, and the rest are scored by distance
        /// times weight, with the weight floored at 0.1. A trench at 100 scores 55 and a road at 70
        /// scores 52.5, so the road wins; a road at 80 scores 60 and loses. Strict less-than keeps
        /// the earlier segment on ties.
        /// </summary>
        private static UtilityPreviewGuideSegment FindNearestGuideSegment(
            Point2d start,
            Point2d end,
            System.Collections.Generic.IReadOnlyList<UtilityPreviewGuideSegment> guides)
        {
            if (guides == null || guides.Count == 0)
                return null;

            Point2d mid = new Point2d((start.X + end.X) * 0.5, (start.Y + end.Y) * 0.5);
            double routeLength = start.GetDistanceTo(end);
            // The cutoff grows to 35% of route length, capped at 60000, but never below
            // UtilityPreviewGuideMaxDistanceDu; a 200000-unit route has a cap of 60000.
            double maxDistance = Math.Max(
                UtilityPreviewGuideMaxDistanceDu,
                Math.Min(60000.0, routeLength * 0.35));
            UtilityPreviewGuideSegment best = null;
            double bestScore = double.MaxValue;

            for (int i = 0; i < guides.Count; i++)
            {
                UtilityPreviewGuideSegment guide = guides[i];
                double midDist = DistancePointToSegment(mid, guide.A, guide.B);
                double endpointDist = (
                    DistancePointToSegment(start, guide.A, guide.B) +
                    DistancePointToSegment(end, guide.A, guide.B)) * 0.5;
                // Using the smaller measure lets a segment that runs along either the middle or
                // both ends of the route qualify.
                double distance = Math.Min(midDist, endpointDist);
                if (distance > maxDistance)
                    continue;

                // Preferred trunk corridors (PV trench, design alignment) use a reduced weight, so a
                // trench segment is chosen over a nearby road as long as it is within a modest extra
                // distance — that is what routes homeruns down the trench rather than the roadway.
                double score = distance * Math.Max(0.1, guide.Weight);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = guide;
                }
            }

            return best;
        }
    }
}
