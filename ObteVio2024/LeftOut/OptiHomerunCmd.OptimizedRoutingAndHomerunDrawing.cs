/*
 * Builds and solves the cable routing problem for the homerun command, then adjusts the solved
 * trunks. ComputeOptimizedRouting creates a new TrunkRouter and configures it from mRoutingConfig.
 * It then passes the router each selected string's two endpoints together with an inverter
 * position chosen by FindClosestInverter, or by the nearest-combiner fallback. Next it adds each
 * panel group outline with whatever row angle and panel geometry it can recover, adds civil
 * obstacles and preferred corridors when enabled, and stores the router's result in mSolution.
 * Inverter positions are memoised in mInverterPositionMemo across calls. InsertJunctionVertices
 * works on mSolution, so it can only run after routing has produced a solution.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ObteVio.Pvcase;

namespace ObteVio
{
    public partial class OptiHomerunCmd : AcadCommandBase
    {
        /// <summary>
        /// Reads model-space entities through CivilDrawingTraversal, converts each to points with
        /// CivilRoadGeometry using the supplied transform, and registers it with mRouter according
        /// to its layer. Road centerlines become a 4-unit physical buffer, fence lines a physical
        /// buffer of the configured width, setback lines a non-physical boundary, and three named
        /// layers a preferred corridor. The layer tests run in that order, so an entity matching
        /// several kinds is registered only under the first one that matches.
        /// </summary>
        private void AddCivilRoutingObstacles(Transaction tr)
        {
            // When any of these is null the method returns silently and does not even write the
            // summary line.
            if (mRouter == null || tr == null || mRoutingConfig == null) return;

            // These counters only feed the summary message. They count successful registrations,
            // so a buffer whose computation threw is not counted.
            int roadBuffers = 0;
            int fenceBuffers = 0;
            int setbackBarriers = 0;
            int preferredCorridors = 0;
            try
            {
                CivilDrawingTraversal.ForEachModelSpaceEntity(tr, mDb, (ent, transform) =>
                {
                    if (ent == null) return;
                    List<(double X, double Y)> points;
                    bool closed;
                    // Entities whose points can't be extracted are skipped. The closed flag is
                    // used only by the setback branch.
                    if (!CivilRoadGeometry.TryGetLinearPoints(tr, ent, transform, out points, out closed)) return;
                    if (CivilLayers.IsRoadCenterline(ent.Layer) && points.Count >= 2)
                    {
                        try
                        {
                            // The 4.0 buffer width is in drawing units and is fixed, unlike the
                            // configurable fence width. Any exception from buffering or adding is
                            // swallowed, so one bad centerline drops only its own buffer.
                            var buffer = RoadCommand.ComputePolylineBufferPolygon(points, 4.0);
                            mRouter.AddRoutingObstacleBoundary(ToPoint2dList(buffer), isPhysical: true, layerName: "road buffer");
                            roadBuffers++;
                        }
                        catch { }
                    }
                    else if (CivilLayers.IsFenceLayer(ent.Layer) && points.Count >= 2)
                    {
                        // The configured width is clamped to at least 0.1 drawing units, so a zero
                        // or negative setting such as 0 or -2 still yields a 0.1-wide buffer.
                        try
                        {
                            // Fence buffer in drawing units.
                            var buffer = RoadCommand.ComputePolylineBufferPolygon(points, Math.Max(0.1, mRoutingConfig.FenceBufferDrawingUnits));
                            mRouter.AddRoutingObstacleBoundary(ToPoint2dList(buffer), isPhysical: true, layerName: "fence buffer");
                            fenceBuffers++;
                        }
                        catch { }
                    }
                    else if (CivilLayers.IsSetbackLayer(ent.Layer) && points.Count >= 2)
                    {
                        // Setback lines are not buffered; the line itself becomes a non-physical
                        // boundary. This branch has no local try/catch, so an exception here
                        // reaches the outer catch and ends the scan of the remaining entities.
                        var pts = ToPoint2dList(points);
                        // For a closed shape, the first vertex is appended when the last vertex is
                        // more than 1e-6 away from it, so the boundary closes explicitly. For
                        // example, a closed rectangle given as four corners becomes five points
                        // ending at the start. A shape that already ends at its start gets no
                        // duplicate.
                        if (closed && pts.Count > 0)
                        {
                            var first = pts[0];
                            var last = pts[pts.Count - 1];
                            if (first.GetDistanceTo(last) > 1e-6)
                                pts.Add(first);
                        }
                        mRouter.AddRoutingObstacleBoundary(pts, isPhysical: false, layerName: "setback boundary");
                        setbackBarriers++;
                    }
                    else if (IsPreferredRoutingCorridor(ent.Layer) && points.Count >= 2)
                    {
                        // Existing electrical trays / trenches / underground conduit are
                        // NOT blocked: the router steers new runs into the corridor with a
                        // cost discount.
                        mRouter.AddPreferredRoutingCorridor(
                            ToPoint2dList(points),
                            multiplier: PreferredCorridorMultiplier(ent.Layer),
                            layerName: ent.Layer);
                        preferredCorridors++;
                    }
                });
            }
            catch (Exception ex)
            {
                // An exception from the traversal, or from the setback branch, ends the scan. The
                // counters keep whatever was registered before it, and the summary below still
                // prints.
                mDoc.Editor.WriteMessage("\nWarning: could not load civil routing constraints: " + ex.Message);
            }

            // The summary is written even after a failure. The corridor count prints only when at
            // least one corridor was found.
            mDoc.Editor.WriteMessage(
                $"\n  Civil routing constraints loaded: {roadBuffers} road buffer(s), " +
                $"{fenceBuffers} fence buffer(s), {setbackBarriers} setback boundary(ies).");
            if (preferredCorridors > 0)
                mDoc.Editor.WriteMessage($"\n  Preferred corridor hints detected: {preferredCorridors} trench/conduit polyline(s).");
        }

        /// <summary>
        /// Returns true when the layer is one of three fixed names, either exactly or as an
        /// xref-dependent layer. The comparison ignores case.
        /// </summary>
        private static bool IsPreferredRoutingCorridor(string layer)
        {
            return IsLayerNameOrXrefSuffix(layer, "V-UTIL-SOLR-CONC-INVT-LINE")
                || IsLayerNameOrXrefSuffix(layer, "V-UTIL-POWR-UGND-LINE")
                || IsLayerNameOrXrefSuffix(layer, "LEAF-TRENCH");
        }

        /// <summary>
        /// Accepts an exact case-insensitive match, or a name ending in "|" followed by the
        /// expected name. For example, "SITE|LEAF-TRENCH" matches "LEAF-TRENCH" but
        /// "SITELEAF-TRENCH" does not. Empty or whitespace input never matches.
        /// </summary>
        private static bool IsLayerNameOrXrefSuffix(string layer, string expected)
        {
            if (string.IsNullOrWhiteSpace(layer) || string.IsNullOrWhiteSpace(expected))
                return false;
            return string.Equals(layer, expected, StringComparison.OrdinalIgnoreCase)
                || layer.EndsWith("|" + expected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Chooses the cost multiplier passed with each preferred corridor: the first layer name
        /// gets TrayCostMultiplier and the other two get TrenchCostMultiplier. The 0.55 value
        /// applies only when no config is loaded. AddCivilRoutingObstacles returns early without
        /// config, so that path is not reached from there.
        /// </summary>
        private double PreferredCorridorMultiplier(string layer)
        {
            if (mRoutingConfig == null) return 0.55;
            if (IsLayerNameOrXrefSuffix(layer, "V-UTIL-SOLR-CONC-INVT-LINE")) return mRoutingConfig.TrayCostMultiplier;
            if (IsLayerNameOrXrefSuffix(layer, "V-UTIL-POWR-UGND-LINE") || IsLayerNameOrXrefSuffix(layer, "LEAF-TRENCH")) return mRoutingConfig.TrenchCostMultiplier;
            // Reached only for layers matching none of the three names. It returns the smaller of
            // the two configured multipliers.
            return Math.Min(mRoutingConfig.TrayCostMultiplier, mRoutingConfig.TrenchCostMultiplier);
        }

        /// <summary>
        /// Converts the tuple points to Point2d in order. Null input gives an empty list rather
        /// than throwing, and that empty list is still passed on to the router.
        /// </summary>
        private static List<Point2d> ToPoint2dList(IReadOnlyList<(double X, double Y)> points)
        {
            var result = new List<Point2d>();
            if (points == null) return result;
            foreach (var p in points)
                result.Add(new Point2d(p.X, p.Y));
            return result;
        }

        /// <summary>
        /// Returns a DC conductor size for a run length in feet, or null when CableSizingRefused
        /// reports that sizing is off. mRoutingConfig is loaded on first use and kept for later
        /// calls.
        /// </summary>
        private string SelectDcWireGauge(double lengthFt)
        {
            if (CableSizingRefused()) return null;
            // Any failure while loading the config or selecting a gauge falls back to a two-step
            // rule. For example, a length of 400.0 gives "3 AWG" and 400.1 gives "1/0 AWG".
            try
            {
                if (mRoutingConfig == null) mRoutingConfig = LoadRoutingConfig();
                return mRoutingConfig.SelectDcGauge(lengthFt);
            }
            catch
            {
                // Fallback when config loading fails.
                return lengthFt <= 400.0 ? "3 AWG" : "1/0 AWG";
            }
        }

        /// <summary>
        /// Builds a fresh router and solves in one transaction, in this order: router settings,
        /// strings mapped to inverters, panel group outlines, optional civil obstacles, then
        /// ComputeRouting. Any exception inside the transaction is reported and mSolution is not
        /// assigned on that run. The transaction is committed in both cases.
        /// </summary>
        private void ComputeOptimizedRouting()
        {
            // The router is new on each call, so endpoints and boundaries from earlier runs are
            // not carried over.
            mRouter = new TrunkRouter(mCorridorAngleTolerance);
            if (mRoutingConfig != null)
            {
                // EnsureDefaults runs before any config value is read. Without a config, the
                // router keeps its own defaults for these four settings.
                mRoutingConfig.EnsureDefaults();
                // The corner buffer never drops below UtilityPreviewOriginOffsetToleranceDu, even
                // when the configured bend radius is smaller.
                mRouter.CornerBuffer = Math.Max(UtilityPreviewOriginOffsetToleranceDu, mRoutingConfig.MinBendRadiusDrawingUnits);
                mRouter.OpenGroundCostMultiplier = mRoutingConfig.OpenGroundCostMultiplier;
                // This is the router-wide corridor multiplier. Each corridor's own multiplier
                // comes from PreferredCorridorMultiplier.
                mRouter.PreferredCorridorCostMultiplier = Math.Min(mRoutingConfig.TrayCostMultiplier, mRoutingConfig.TrenchCostMultiplier);
                // A tray multiplier below 0.75 selects the tray profile. For example, 0.55 gives
                // TrayPreferred, while 0.75 or more gives CopperMinimization.
                mRouter.CostProfile = mRoutingConfig.TrayCostMultiplier < 0.75 ? RoutingCostProfile.TrayPreferred : RoutingCostProfile.CopperMinimization;
            }
            mRouter.UserHubPoint = mUserHubPoint;
            mRouter.DispersedMode = mDispersedMode;

            using (var tr = mDb.TransactionManager.StartTransaction())
            {
                try
                {
                    // The counter is reset on each run. FindNearestRegisteredL1Combiner increments
                    // it for every string it assigns, and the notice below reports the total.
                    mNearestInverterFallbackCount = 0;
                    foreach (var stringObj in mSelectedStrings)
                    {
                        var cableData = stringObj.mCableData;
                        int inverterNum = stringObj.mInverterNumber;

                        // A string with no inverter, meaning no number match and no fallback, is
                        // reported and skipped, so it gets no route.
                        Inverter mappedInverter = FindClosestInverter(tr, inverterNum, cableData);
                        if (mappedInverter == null)
                        {
                            mDoc.Editor.WriteMessage($"\nWarning: No inverter found for string {cableData.mCircuit}");
                            continue;
                        }

                        // The inverter target is its block's position read now, falling back to
                        // the inverter's stored insert point.
                        Point2d inverterPt = GetCurrentInverterPosition(tr, mappedInverter);

                        // Both ends must resolve to a block reference or a DBPoint. If either
                        // handle fails, the string is skipped with a warning.
                        var fromPoint = GetStringEndpoint(tr, cableData.mFromHandle);
                        var toPoint = GetStringEndpoint(tr, cableData.mToHandle);

                        if (fromPoint == null || toPoint == null)
                        {
                            mDoc.Editor.WriteMessage($"\nWarning: Could not get endpoints for string {cableData.mCircuit}");
                            continue;
                        }

                        // Each string contributes its two endpoints, its inverter target and
                        // number, the handles of its polyline and circuit text, and its circuit
                        // name.
                        mRouter.AddStringEndpoints(fromPoint.Value, toPoint.Value, inverterPt, inverterNum,
                            cableData.mPolylineHandle, cableData.mCircuitTextHandle, cableData.mCircuit);
                    }

                    if (mNearestInverterFallbackCount > 0)
                    {
                        mDoc.Editor.WriteMessage(
                            $"\nHomerunsAuto: assigned {mNearestInverterFallbackCount} string(s) to nearest L1 combiner " +
                            "because their circuit tag did not match a registered combiner number.");
                    }

                    // Each outline is passed at one of three levels of detail. Panel geometry is
                    // used when positions and size are known. Only row angle and count are used
                    // when they are not. The bare outline is used when the polyline has no group
                    // data.
                    foreach (var polyline in mPanelGroupOutlines)
                    {
                        // Only vertex positions are copied; bulges are ignored, so arc segments
                        // become straight chords.
                        var pts = new List<Point2d>(polyline.NumberOfVertices);
                        for (int i = 0; i < polyline.NumberOfVertices; i++)
                            pts.Add(polyline.GetPoint2dAt(i));

                        // Try to get panel data for this group for proper array geometry
                        if (mGroupPolylinePanelGroupDataDictionary.ContainsKey(polyline))
                        {
                            var pgData = mGroupPolylinePanelGroupDataDictionary[polyline];
                            // A missing installation design defaults to "Ground".
                            string installationType = pgData.panelGroupJson?.InstallationDesign ?? "Ground";
                            // Geometry comes from panelsToAdd when available, otherwise
                            // from panelGroupJson.PanelHandlesList.
                            var panelPositions = new List<Point2d>();
                            double panelWidth = 0, panelHeight = 0;

                            // The first source of geometry is the panelsToAdd centres with the
                            // panel definition's size. Null entries are dropped.
                            if (pgData.panelsToAdd != null && pgData.panelsToAdd.Count > 0 && pgData.panelDef != null)
                            {
                                panelPositions = pgData.panelsToAdd
                                    .Where(p => p != null)
                                    .Select(p => p.mCentrePt)
                                    .ToList();
                                panelWidth = pgData.panelDef.mWidth;
                                panelHeight = pgData.panelDef.mHeight;
                            }
                            else if (pgData.panelGroupJson?.PanelHandlesList != null && pgData.panelGroupJson.PanelHandlesList.Count > 0 && pgData.panelDef != null)
                            {
                                // The second source reads each handle from the drawing. A block
                                // reference contributes its insertion point and rotation. A
                                // polyline contributes its vertex average and the direction of its
                                // first edge.
                                panelWidth = pgData.panelDef.mWidth;
                                panelHeight = pgData.panelDef.mHeight;
                                // Get panel positions from panel handles: block references
                                // use their insertion position, polylines their vertex centroid.
                                var panelRowAngles = new List<double>();
                                foreach (var handle in pgData.panelGroupJson.PanelHandlesList)
                                {
                                    // A failure on one handle is logged and only that panel is
                                    // skipped; the loop continues with the rest.
                                    try
                                    {
                                        var panelObjId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handle);
                                        if (panelObjId != ObjectId.Null)
                                        {
                                            var panelEnt = tr.GetObject(panelObjId, OpenMode.ForRead) as Entity;
                                            if (panelEnt != null)
                                            {
                                                var br = panelEnt as BlockReference;
                                                var pl = panelEnt as Polyline;
                                                if (br != null)
                                                {
                                                    panelPositions.Add(br.Position.as2d());
                                                    panelRowAngles.Add(br.Rotation);
                                                }
                                                else if (pl != null)
                                                {
                                                    // Normal installed group can be represented by closed polylines.
                                                    double cx = 0, cy = 0;
                                                    // This is the average of the vertices, not the area
                                                    // centroid. For a four-corner rectangle the two
                                                    // coincide; for example, corners (0,0), (2,0), (2,1)
                                                    // and (0,1) give (1, 0.5).
                                                    for (int pIdx = 0; pIdx < pl.NumberOfVertices; pIdx++)
                                                    {
                                                        var pt = pl.GetPoint2dAt(pIdx);
                                                        cx += pt.X;
                                                        cy += pt.Y;
                                                    }
                                                    if (pl.NumberOfVertices > 0)
                                                    {
                                                        panelPositions.Add(new Point2d(cx / pl.NumberOfVertices, cy / pl.NumberOfVertices));
                                                        if (pl.NumberOfVertices >= 2)
                                                        {
                                                            var p0 = pl.GetPoint2dAt(0);
                                                            var p1 = pl.GetPoint2dAt(1);
                                                            // Atan2 gives radians, the same unit as
                                                            // BlockReference.Rotation, so both kinds of panel
                                                            // feed one angle list.
                                                            double angle = Math.Atan2(p1.Y - p0.Y, p1.X - p0.X);
                                                            panelRowAngles.Add(angle);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        mDoc.Editor.WriteMessage("\n[OptiHomerun:ObstacleMap] Skipped panel " + handle + ": XRecord parse failed: " + ex.GetType().Name + ": " + ex.Message + "\n");
                                    }
                                }
                                // If original angle is zero/invalid, compute from panels
                                mDoc.Editor.WriteMessage($"\n  DEBUG: Original pgData.rowAngle={pgData.rowAngle * 180 / Math.PI:F1}°, found {panelRowAngles.Count} panel angles");
                                // The debug output lists every angle when there are up to 10
                                // panels. With more panels it lists only the distinct whole-degree
                                // values.
                                if (panelRowAngles.Count > 0 && panelRowAngles.Count <= 10)
                                {
                                    mDoc.Editor.WriteMessage($"\n  DEBUG: Panel angles: {string.Join(", ", panelRowAngles.Select(a => $"{a * 180 / Math.PI:F1}°"))}");
                                }
                                else if (panelRowAngles.Count > 10)
                                {
                                    var uniqueAngles = panelRowAngles.Select(a => Math.Round(a * 180 / Math.PI)).Distinct().ToList();
                                    mDoc.Editor.WriteMessage($"\n  DEBUG: Unique panel angles (deg): {string.Join(", ", uniqueAngles)}");
                                }

                                // The first angle fallback runs only when the stored row angle is
                                // within 0.01 rad of zero. The most frequent whole-degree panel
                                // angle wins; for example, 30°, 30° and 90° give 30°. Equal counts
                                // go to the angle seen first, because GroupBy keeps first-seen
                                // order and OrderByDescending is stable. A dominant angle of 0°
                                // leaves rowAngle at zero, which lets the boundary fallback below
                                // run.
                                if (Math.Abs(pgData.rowAngle) < 0.01 && panelRowAngles.Count > 0)
                                {
                                    // Find most common angle (rounded to nearest degree)
                                    var angleGroups = panelRowAngles
                                        .Select(a => Math.Round(a * 180 / Math.PI))
                                        .GroupBy(a => a)
                                        .OrderByDescending(g => g.Count());
                                    var dominantAngle = angleGroups.FirstOrDefault();
                                    if (dominantAngle != null)
                                    {
                                        pgData.rowAngle = dominantAngle.Key * Math.PI / 180;
                                        mDoc.Editor.WriteMessage($"\n  DEBUG: Computed rowAngle from panels: {pgData.rowAngle * 180 / Math.PI:F1}°");
                                    }
                                }

                                // SECOND ANGLE FALLBACK: Compute angle from boundary shape if pgData.rowAngle is still zero
                                if (Math.Abs(pgData.rowAngle) < 0.01 && pts.Count >= 3)
                                {
                                    // Analyze boundary vertices to find dominant row angle
                                    var edges = new List<(double length, double angle)>();
                                    // The second fallback also runs only in the panel-handle
                                    // branch. Every outline edge, including the closing edge from
                                    // the last vertex back to the first, is reduced to an angle in
                                    // [0, π/2), and the longest edge's angle becomes the row
                                    // angle. Folding stores an edge at 120° as 30°, so this result
                                    // is always below 90°.
                                    for (int i = 0; i < pts.Count; i++)
                                    {
                                        var p1 = pts[i];
                                        var p2 = pts[(i + 1) % pts.Count];
                                        double length = p1.GetDistanceTo(p2);
                                        double angle = Math.Atan2(p2.Y - p1.Y, p2.X - p1.X);
                                        // Normalize angle to [0, PI) for row direction
                                        while (angle < 0) angle += Math.PI;
                                        while (angle >= Math.PI) angle -= Math.PI;
                                        // Fold into [0, PI/2)
                                        if (angle >= Math.PI / 2) angle -= Math.PI / 2;
                                        edges.Add((length, angle));
                                    }
                                    // Find edge with maximum length
                                    var longestEdge = edges.OrderByDescending(e => e.length).ToList();
                                    if (longestEdge.Count > 0)
                                    {
                                        pgData.rowAngle = longestEdge[0].angle;
                                        mDoc.Editor.WriteMessage($"\n  DEBUG: Computed rowAngle from boundary longest edge: {pgData.rowAngle * 180 / Math.PI:F1}°");
                                    }
                                }
                            }

                            // Panel-based routing needs at least one position and a positive width
                            // and height. The row spacing passed is the panel's longer side; for
                            // example, a 1.1 × 2.3 panel gives 2.3.
                            if (panelPositions.Count > 0 && panelWidth > 0 && panelHeight > 0)
                            {
                                double rowSpacing = Math.Max(panelWidth, panelHeight);
                                mRouter.AddPanelGroupBoundary(pts, pgData.rowAngle, installationType, pgData.rowCount,
                                    panelPositions, panelWidth, panelHeight, rowSpacing);
                                mDoc.Editor.WriteMessage($"\n  Panel group: {panelPositions.Count} panels, angle={pgData.rowAngle * 180 / Math.PI:F1}°, using panel-based routing");
                            }
                            else
                            {
                                // Still use angle from panelGroupData even if panel positions unavailable.
                                mRouter.AddPanelGroupBoundary(pts, pgData.rowAngle, installationType, pgData.rowCount);
                                // This path is taken when no positions were found or the panel
                                // size is not positive. The row angle passed may still have been
                                // changed by the fallbacks above.
                                mDoc.Editor.WriteMessage($"\n  Panel group: no panel data, using boundary-based routing");
                            }
                        }
                        else
                        {
                            // Outlines without group data are added with no angle, installation
                            // type or row count.
                            mRouter.AddPanelGroupBoundary(pts);
                        }
                    }

                    // Civil obstacles are added after every string and panel group, and only when
                    // full civil routing is enabled.
                    if (mUseFullCivilRouting)
                    {
                        AddCivilRoutingObstacles(tr);
                    }

                    // mSolution is replaced only when ComputeRouting returns normally.
                    mSolution = mRouter.ComputeRouting();
                }
                catch (Exception ex)
                {
                    mDoc.Editor.WriteMessage($"\nError computing routing: {ex.Message}");
                }
                // The transaction is committed whether or not routing succeeded.
                tr.Commit();
            }
        }

        /// <summary>
        /// Maps a string's inverter number to an Inverter. An unknown number returns null unless
        /// UseL2Collectors is set, in which case the nearest inverter of any number is used. With
        /// one candidate, that candidate is returned directly. With several, the one nearest the
        /// string's from-block wins, and the first candidate is used when that block can't be read.
        /// </summary>
        private Inverter FindClosestInverter(Transaction tr, int inverterNumber, CableData cableData)
        {
            if (!mInverterDictionary.ContainsKey(inverterNumber))
            {
                if (Properties.Settings.Default.UseL2Collectors)
                    return FindNearestRegisteredL1Combiner(tr, cableData);
                return null;
            }

            List<Inverter> matchingInverters = mInverterDictionary[inverterNumber];

            if (matchingInverters.Count == 1)
                return matchingInverters[0];

            Point2d? stringPt = null;
            // Only the from end is used here, and only when it is a block reference.
            // GetStringAnchor, by contrast, also accepts points and averages both ends.
            var fromObjectId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, cableData.mFromHandle);
            if (fromObjectId != ObjectId.Null)
            {
                var ent = tr.GetObject(fromObjectId, OpenMode.ForRead) as BlockReference;
                if (ent != null)
                    stringPt = ent.Position.as2d();
            }

            if (stringPt == null)
                return matchingInverters[0];

            // The search starts from the first candidate, which the loop checks again. The strict
            // < keeps the earliest candidate when distances are equal.
            Inverter closest = matchingInverters[0];
            Point2d closestPos = GetCurrentInverterPosition(tr, closest);
            double closestDist = stringPt.Value.GetDistanceTo(closestPos);

            foreach (var inv in matchingInverters)
            {
                Point2d invPos = GetCurrentInverterPosition(tr, inv);
                double dist = stringPt.Value.GetDistanceTo(invPos);
                if (dist < closestDist)
                {
                    closestDist = dist;
                    closest = inv;
                }
            }

            return closest;
        }

        /// <summary>
        /// Searches every inverter under every number for the one nearest the string's anchor, and
        /// counts each successful fallback. Returns null when the dictionary is empty or neither
        /// string end resolves.
        /// </summary>
        private Inverter FindNearestRegisteredL1Combiner(Transaction tr, CableData cableData)
        {
            if (mInverterDictionary == null || mInverterDictionary.Count == 0)
                return null;
            var anchor = GetStringAnchor(tr, cableData);
            if (!anchor.HasValue)
                return null;

            Inverter closest = null;
            // Starting from MaxValue lets any finite distance win. Null lists and null entries are
            // skipped.
            double closestDist = double.MaxValue;
            foreach (var list in mInverterDictionary.Values)
            {
                if (list == null) continue;
                foreach (var inv in list)
                {
                    if (inv == null) continue;
                    Point2d invPos = GetCurrentInverterPosition(tr, inv);
                    double dist = anchor.Value.GetDistanceTo(invPos);
                    if (dist < closestDist)
                    {
                        closestDist = dist;
                        closest = inv;
                    }
                }
            }

            if (closest != null)
                mNearestInverterFallbackCount++;
            return closest;
        }

        /// <summary>
        /// Returns the midpoint of the two ends when both resolve; for example, (0,0) and (10,4)
        /// give (5,2). Otherwise it returns whichever end exists, or null.
        /// </summary>
        private Point2d? GetStringAnchor(Transaction tr, CableData cableData)
        {
            if (cableData == null) return null;
            var from = GetStringEndpoint(tr, cableData.mFromHandle);
            var to = GetStringEndpoint(tr, cableData.mToHandle);
            if (from.HasValue && to.HasValue)
                return new Point2d((from.Value.X + to.Value.X) / 2.0, (from.Value.Y + to.Value.Y) / 2.0);
            return from ?? to;
        }

        private Point2d GetCurrentInverterPosition(Transaction tr, Inverter inverter)
        {
            // FindClosestInverter iterates over matchingInverters per string,
            // so the same inverter triggers a DB round-trip per (inverter, string)
            // pair on the N*M path. Memoise once per command invocation.
            Point2d cached;
            if (mInverterPositionMemo != null && mInverterPositionMemo.TryGetValue(inverter.mId, out cached))
                return cached;
            try
            {
                // Any exception from opening the object is swallowed, and the stored insert point
                // is used instead.
                var ent = tr.GetObject(inverter.mId, OpenMode.ForRead) as BlockReference;
                if (ent != null)
                {
                    var pos = ent.Position.as2d();
                    if (mInverterPositionMemo != null) mInverterPositionMemo[inverter.mId] = pos;
                    return pos;
                }
            }
            catch { }
            // Only positions read from a block reference are cached. The fallback insert point is
            // not stored, so the drawing lookup repeats on the next call. When
            // mInverterPositionMemo is null, nothing is cached at all.
            return inverter.mInsertPt;
        }

        /// <summary>
        /// Resolves a handle to a position. A block reference gives its insertion point, a DBPoint
        /// gives its location, and anything else, or an unresolved handle, gives null.
        /// </summary>
        private Point2d? GetStringEndpoint(Transaction tr, string handle)
        {
            var objectId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handle);
            if (objectId != ObjectId.Null)
            {
                var ent = tr.GetObject(objectId, OpenMode.ForRead) as BlockReference;
                if (ent != null)
                    return ent.Position.as2d();

                var pt = tr.GetObject(objectId, OpenMode.ForRead) as DBPoint;
                if (pt != null)
                    return pt.Position.as2d();
            }
            return null;
        }

        /// <summary>
        /// Snaps every trunk vertex to a 5-unit grid and removes duplicates. Each segment then
        /// gains every grid point lying on it that is at least 10 units from both of its ends,
        /// ordered from the segment's start. mSolution must be set before this runs.
        /// </summary>
        private void InsertJunctionVertices()
        {
            // For each trunk segment, check if endpoints are near any other trunk's path
            // and insert junction vertices so the + junction connects at every crossing point.
            var allPoints = new HashSet<(int, int)>();

            // First build a grid of all trunk endpoints for fast lookup
            foreach (var trunk in mSolution.Trunks)
            {
                foreach (var pt in trunk.Points)
                {
                    // Rounding puts points on multiples of 5. For example, (12.4, 7.6) becomes
                    // cell (2, 2), which is turned back into (10, 10) below.
                    int gx = (int)Math.Round(pt.X / 5.0);
                    int gy = (int)Math.Round(pt.Y / 5.0);
                    allPoints.Add((gx, gy));
                }
            }

            // For each trunk, check if any other trunk point lies on it
            // and insert a vertex
            foreach (var trunk in mSolution.Trunks)
            {
                var pts = trunk.Points;
                var newPts = new List<Point2d>();

                // Each segment's start is copied first, then its candidates; the final vertex is
                // appended once after the loop. A trunk with one point keeps that point, and an
                // empty trunk stays empty.
                for (int i = 0; i < pts.Count - 1; i++)
                {
                    Point2d p1 = pts[i];
                    Point2d p2 = pts[i + 1];
                    newPts.Add(p1);

                    // Check if any other point lies on this segment
                    var candidates = new List<Point2d>();
                    // Every grid point is tested against every segment, so the cost grows with the
                    // total vertex count times the total segment count.
                    foreach (var tp in allPoints)
                    {
                        Point2d candidate = new Point2d(tp.Item1 * 5.0, tp.Item2 * 5.0);

                        // Skip if too close to endpoints
                        if (candidate.GetDistanceTo(p1) < 10.0 || candidate.GetDistanceTo(p2) < 10.0)
                            continue;

                        // Check if candidate is near the segment
                        if (PointOnSegment(candidate, p1, p2, 5.0))
                            candidates.Add(candidate);
                    }

                    // Sort by distance from p1 and add them
                    candidates = candidates.OrderBy(p => p.GetDistanceTo(p1)).ToList();
                    foreach (var c in candidates)
                    {
                        Point2d snapped = SnapToSegment(c, p1, p2);
                        // A candidate within 5 units of the previously kept vertex is dropped, so
                        // neighbouring grid cells do not produce clustered vertices.
                        if (newPts.Count == 0 || snapped.GetDistanceTo(newPts[newPts.Count - 1]) > 5.0)
                            newPts.Add(snapped);
                    }
                }

                // Add the last point
                if (pts.Count > 0)
                    newPts.Add(pts[pts.Count - 1]);

                // The trunk's point list is replaced here. Later trunks are still tested against
                // the grid built from the original points.
                trunk.Points = newPts;
            }
        }

        /// <summary>
        /// A point counts as on the segment when it lies within twice the tolerance of it and is
        /// strictly closer than the segment's length to both ends. With a tolerance of 5 that gives
        /// a 10-unit band. For example, on the 100-unit segment (0,0) to (100,0), the point (50,8)
        /// passes and (50,11) fails.
        /// </summary>
        private bool PointOnSegment(Point2d pt, Point2d segStart, Point2d segEnd, double tolerance)
        {
            // Check if pt is within tolerance of the segment
            double dist = DistanceToSegment(pt, segStart, segEnd);
            if (dist > tolerance * 2)
                return false;

            double segLen = segStart.GetDistanceTo(segEnd);
            double d1 = pt.GetDistanceTo(segStart);
            double d2 = pt.GetDistanceTo(segEnd);

            // Pt must be within the segment's length range
            return d1 < segLen && d2 < segLen;
        }

        /// <summary>
        /// Projects the point onto the segment and clamps t to [0,1], so a point beyond an end is
        /// measured to that end. For example, on (0,0) to (10,0), the point (15,3) gives t = 1.5,
        /// which clamps to 1, and a distance of about 5.83 to (10,0). A segment whose squared
        /// length is under 0.001 is treated as its start point.
        /// </summary>
        private double DistanceToSegment(Point2d pt, Point2d segStart, Point2d segEnd)
        {
            double dx = segEnd.X - segStart.X;
            double dy = segEnd.Y - segStart.Y;
            double lenSq = dx * dx + dy * dy;

            if (lenSq < 0.001)
                return pt.GetDistanceTo(segStart);

            double t = ((pt.X - segStart.X) * dx + (pt.Y - segStart.Y) * dy) / lenSq;
            t = Math.Max(0, Math.Min(1, t));

            Point2d closest = new Point2d(segStart.X + t * dx, segStart.Y + t * dy);
            return pt.GetDistanceTo(closest);
        }

        /// <summary>
        /// Uses the same clamped projection as DistanceToSegment but returns the foot point itself.
        /// For example, (4,3) on (0,0) to (10,0) snaps to (4,0).
        /// </summary>
        private Point2d SnapToSegment(Point2d pt, Point2d segStart, Point2d segEnd)
        {
            double dx = segEnd.X - segStart.X;
            double dy = segEnd.Y - segStart.Y;
            double lenSq = dx * dx + dy * dy;

            if (lenSq < 0.001)
                return segStart;

            double t = ((pt.X - segStart.X) * dx + (pt.Y - segStart.Y) * dy) / lenSq;
            t = Math.Max(0, Math.Min(1, t));

            return new Point2d(segStart.X + t * dx, segStart.Y + t * dy);
        }
    }
}
