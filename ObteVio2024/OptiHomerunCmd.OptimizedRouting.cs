/*
 * Builds and runs curvilinear trunk routing for the selected strings, and also writes a read-only
 * JSON snapshot of the routing inputs. ComputeOptimizedRouting creates a fresh TrunkRouter and
 * tunes it from mRoutingConfig. It registers each string's endpoints with the position of the
 * inverter it resolves to, then adds panel-group outlines as obstacles, with row angles derived
 * from panel data when the group's own angle is near zero. When mUseFullCivilRouting is set, it
 * also adds civil obstacles and corridors, then stores the result in mSolution. Inverter lookup
 * goes by number and can fall back to the nearest registered combiner, counting each fallback in
 * mNearestInverterFallbackCount, which the routing pass resets and then reports.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Application;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Color = System.Drawing.Color;
using static ObteVio.AcadCommandBaseCore;
using Autodesk.AutoCAD.ApplicationServices;
using System.Globalization;
using static ObteVio.UtilityCableRouteStore;
using System.Linq;
using Stringer;
using ObteVio.Pvcase;
//+------------------------------------------------------------------
//FOR PLANE COORDINATES ONLY
//+------------------------------------------------------------------
namespace ObteVio
{
    // Multi-inverter static string curvilinear trunk routing.
    public partial class OptiHomerunCmd : AcadCommandBase
    {
        // Cabling-pipeline diagnostic. Read-only: writes a JSON snapshot of
        // the current HOMERUN input state to C:\tmp\xriver-cabling.json.
        // The optimizer is NEVER invoked here and no working state is mutated.
        //
        // What is captured:
        //   - combiners  : registered L1 combiners (App.gInverterList)
        //   - inverters  : registered L2 collectors (App.gL2CollectorList)
        //   - homeruns   : the given cable route records
        //   - strings    : the Cable instances that OptiHomerun is about to
        //                  optimize (mSelectedStrings)
        //   - racks      : panel group outline polygons
        private void DumpCablingInputJson(System.Collections.Generic.List<UtilityCableRouteStore.CableRouteRecord> homerunRecords)
        {
            try
            {
                // Invariant culture keeps '.' as the decimal separator so the numbers stay valid
                // JSON on any locale; "F3" fixes three decimals, e.g. 12.3456 becomes "12.346".
                var ci = System.Globalization.CultureInfo.InvariantCulture;
                var sb = new System.Text.StringBuilder();
                sb.Append("{\"combiners\":[");

                // The first flag puts a comma before every element except the first, so no array
                // gets a leading or trailing comma; it is reset before each array.
                bool first = true;
                if (App.gInverterList != null)
                {
                    foreach (var c in App.gInverterList)
                    {
                        // Null entries are skipped before the flag changes, so they leave neither
                        // an empty slot nor a stray comma.
                        if (c == null) continue;
                        if (!first) sb.Append(',');
                        first = false;
                        sb.Append("{\"num\":").Append(c.mNumber)
                          .Append(",\"x\":").Append(c.mInsertPt.X.ToString("F3", ci))
                          .Append(",\"y\":").Append(c.mInsertPt.Y.ToString("F3", ci));
                        sb.Append('}');
                    }
                }
                // Each append closes one array and opens the next, so the keys always appear in
                // the fixed order combiners, inverters, homeruns, strings, racks.
                sb.Append("],\"inverters\":[");

                first = true;
                if (App.gL2CollectorList != null)
                {
                    foreach (var i in App.gL2CollectorList)
                    {
                        if (i == null) continue;
                        if (!first) sb.Append(',');
                        first = false;
                        sb.Append("{\"num\":").Append(i.mNumber)
                          .Append(",\"x\":").Append(i.mInsertPt.X.ToString("F3", ci))
                          .Append(",\"y\":").Append(i.mInsertPt.Y.ToString("F3", ci));
                        sb.Append('}');
                    }
                }
                sb.Append("],\"homeruns\":[");

                first = true;
                if (homerunRecords != null)
                {
                    foreach (var rec in homerunRecords)
                    {
                        if (rec == null) continue;
                        if (!first) sb.Append(',');
                        first = false;
                        // Only the start and end coordinates of each homerun record are exported.
                        sb.Append("{\"sx\":").Append(rec.StartX.ToString("F3", ci))
                          .Append(",\"sy\":").Append(rec.StartY.ToString("F3", ci))
                          .Append(",\"ex\":").Append(rec.EndX.ToString("F3", ci))
                          .Append(",\"ey\":").Append(rec.EndY.ToString("F3", ci));
                        sb.Append('}');
                    }
                }
                sb.Append("],\"strings\":[");

                first = true;
                int rackCount = 0;
                // A transaction is needed because string endpoints and rack outlines are read from
                // database objects by handle; it is committed although nothing is written.
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    if (mSelectedStrings != null)
                    {
                        foreach (var cable in mSelectedStrings)
                        {
                            var cd = cable?.mCableData;
                            if (cd == null) continue;
                            // Either endpoint may fail to resolve, so both are kept as nullable
                            // values and checked below.
                            Point2d? pt1 = GetStringEndpoint(tr, cd.mFromHandle);
                            Point2d? pt2 = GetStringEndpoint(tr, cd.mToHandle);
                            // A string whose endpoints both fail is dropped, while the summary
                            // message counts all of mSelectedStrings, so the two counts can
                            // differ.
                            if (!pt1.HasValue && !pt2.HasValue) continue;
                            // When only one endpoint resolves it serves as both ends, e.g. a
                            // missing from-point and a to-point of (5,7) give fx=tx=5 and fy=ty=7.
                            Point2d fromPt = pt1 ?? pt2.Value;
                            Point2d toPt = pt2 ?? pt1.Value;
                            if (!first) sb.Append(',');
                            first = false;
                            sb.Append("{\"fx\":").Append(fromPt.X.ToString("F3", ci))
                              .Append(",\"fy\":").Append(fromPt.Y.ToString("F3", ci))
                              .Append(",\"tx\":").Append(toPt.X.ToString("F3", ci))
                              .Append(",\"ty\":").Append(toPt.Y.ToString("F3", ci));
                            sb.Append('}');
                        }
                    }
                    sb.Append("],\"racks\":[");
                    first = true;
                    // The racks get their own try so an outline failure is only reported and the
                    // file is still written with the other sections.
                    try
                    {
                        var outlines_BC = new BranchCmd(false).GetPanelGroupData(tr);
                        foreach (var pgData_BC in outlines_BC)
                        {
                            if (pgData_BC == null) continue;
                            foreach (var poly_BC in pgData_BC.GetPolylineOutlines(tr))
                            {
                                // Outlines with fewer than three vertices cannot enclose an area,
                                // so they are skipped and not counted.
                                if (poly_BC == null || poly_BC.NumberOfVertices < 3) continue;
                                if (!first) sb.Append(',');
                                first = false;
                                sb.Append('[');
                                // Each rack is written as an array of [x,y] pairs in vertex order,
                                // with two decimals rather than the three used for points.
                                for (int v = 0; v < poly_BC.NumberOfVertices; v++)
                                {
                                    if (v > 0) sb.Append(',');
                                    Point2d pp = poly_BC.GetPoint2dAt(v);
                                    sb.Append('[').Append(pp.X.ToString("F2", ci))
                                      .Append(',').Append(pp.Y.ToString("F2", ci)).Append(']');
                                }
                                sb.Append(']');
                                // rackCount counts written polygons, not panel groups; one group
                                // can contribute several outlines.
                                rackCount++;
                            }
                        }
                    }
                    catch (System.Exception rackEx_BC)
                    {
                        // Rack collection failures must not prevent writing the diagnostic file
                        mDoc.Editor.WriteMessage($"\n  (rack outline dump skipped: {rackEx_BC.Message})");
                    }
                    tr.Commit();
                }
                // Closes the racks array and the root object opened by the first append.
                sb.Append("]}");

                // WriteAllText replaces any existing file; a missing directory or an I/O error
                // throws into the outer catch, which only reports it.
                System.IO.File.WriteAllText(@"C:\tmp\xriver-cabling.json", sb.ToString());
                // The combiner and inverter counts are list counts, so they include null entries
                // that the JSON left out.
                mDoc.Editor.WriteMessage(
                    "\n  Cabling input dumped to C:\\tmp\\xriver-cabling.json " +
                    $"({App.gInverterList?.Count ?? 0} CB, {App.gL2CollectorList?.Count ?? 0} INV, " +
                    $"{homerunRecords?.Count ?? 0} homeruns, {mSelectedStrings?.Count ?? 0} strings, " +
                    $"{rackCount} racks).");
            }
            catch (System.Exception dex)
            {
                mDoc.Editor.WriteMessage($"\n  Cabling dump failed: {dex.Message}");
            }
        }

        /// <summary>
        /// Adds road and fence buffers and setback boundaries as router obstacles, and trench or
        /// conduit lines as preferred corridors. It does nothing, without a message, unless the
        /// router, transaction and config all exist, so it must run after ComputeOptimizedRouting
        /// has created mRouter. The layer tests are checked in order and the first match wins, so
        /// each entity lands in at most one category.
        /// </summary>
        private void AddCivilRoutingObstacles(Transaction tr)
        {
            if (mRouter == null || tr == null || mRoutingConfig == null) return;

            var roadBuffers = 0;
            var fenceBuffers = 0;
            var setbackBarriers = 0;
            var preferredCorridors = 0;

            try
            {
                // Traverse model-space block references with their transforms,
                // then classify only the layers we deliberately support.
                // Unknown civil lines are ignored.
                CivilDrawingTraversal.ForEachModelSpaceEntity(tr, mDb, (ent, transform) =>
                {
                    if (ent == null) return;

                    // Entities without linear geometry are skipped; the points that come back are
                    // handed to the router as Point2d values without any scaling.
                    if (!CivilRoadGeometry.TryGetLinearPoints(
                        tr,
                        ent,
                        transform,
                        out var rawPointsMm,
                        out var closed))
                        return;

                    // Road centerlines are buffered with a fixed 4.0, whereas fences take their
                    // buffer from the config.
                    if (CivilLayers.IsRoadCenterline(ent.Layer) && rawPointsMm.Count >= 2)
                    {
                        // The try is per entity so one bad road leaves the traversal running; the
                        // counter only rises after the boundary was added.
                        try
                        {
                            var polyDU = RoadCommand.ComputePolylineBufferPolygon(rawPointsMm, 4.0);
                            mRouter.AddRoutingObstacleBoundary(
                                ToPoint2dList(polyDU),
                                true,
                                "road buffer");
                            roadBuffers++;
                        }
                        catch
                        {
                            // Never let optional civil geometry break routing.
                        }
                    }
                    else if (CivilLayers.IsFenceLayer(ent.Layer) && rawPointsMm.Count >= 2)
                    {
                        try
                        {
                            // Math.Max floors the fence buffer at 0.1, so a config value of 0 or
                            // less still yields a thin buffer instead of a degenerate polygon.
                            var fencePolyDU = RoadCommand.ComputePolylineBufferPolygon(
                                rawPointsMm,
                                Math.Max(0.1, mRoutingConfig.FenceBufferDrawingUnits));
                            mRouter.AddRoutingObstacleBoundary(
                                ToPoint2dList(fencePolyDU),
                                true,
                                "fence buffer");
                            fenceBuffers++;
                        }
                        catch
                        {
                            // Never let optional civil geometry break routing.
                        }
                    }
                    else if (CivilLayers.IsSetbackLayer(ent.Layer) && rawPointsMm.Count >= 2)
                    {
                        // Setbacks are not buffered: the line itself becomes the boundary, passed
                        // with false where the buffer polygons pass true.
                        var polyDU = ToPoint2dList(rawPointsMm);
                        // A closed setback gets its first point appended when the last point
                        // differs by more than 1e-6, so the ring is closed explicitly but never
                        // doubled.
                        if (closed && polyDU.Count > 0 && polyDU[0].GetDistanceTo(polyDU[polyDU.Count - 1]) > 1e-6)
                            polyDU.Add(polyDU[0]);

                        mRouter.AddRoutingObstacleBoundary(
                            polyDU,
                            false,
                            "setback boundary");
                        setbackBarriers++;
                    }
                    else if (IsPreferredRoutingCorridor(ent.Layer) && rawPointsMm.Count >= 2)
                    {
                        // Corridors are not obstacles; they carry a per-layer cost multiplier, and
                        // the layer name serves as their label.
                        mRouter.AddPreferredRoutingCorridor(
                            ToPoint2dList(rawPointsMm),
                            PreferredCorridorMultiplier(ent.Layer),
                            ent.Layer);
                        preferredCorridors++;
                    }
                });
            }
            catch (System.Exception ex)
            {
                // A failure inside the traversal stops the remaining entities, but the counts of
                // what was added before it are still reported below.
                mDoc.Editor.WriteMessage("\nWarning: could not load civil routing constraints: " + ex.Message);
            }

            mDoc.Editor.WriteMessage(
                $"\n  Civil routing constraints loaded: {roadBuffers} road buffer(s), {fenceBuffers} fence buffer(s), {setbackBarriers} setback boundary(ies).");
            // The corridor line is printed only when at least one corridor was found.
            if (preferredCorridors > 0)
            {
                mDoc.Editor.WriteMessage(
                    $"\n  Preferred corridor hints detected: {preferredCorridors} trench/conduit polyline(s).");
            }
        }

        /// <summary>
        /// Matching is case-insensitive and accepts a bare name or an xref-prefixed "xref|name"
        /// form.
        /// </summary>
        private static bool IsPreferredRoutingCorridor(string layer)
        {
            // Layer names may be bare or prefixed with an xref name.
            // Underground/trench layers are preferred paths in the
            // centerline graph, not hard barriers.
            return IsLayerNameOrXrefSuffix(layer, "V-UTIL-SOLR-CONC-INVT-LINE") ||
                   IsLayerNameOrXrefSuffix(layer, "V-UTIL-POWR-UGND-LINE") ||
                   IsLayerNameOrXrefSuffix(layer, "LEAF-TRENCH");
        }

        private static bool IsLayerNameOrXrefSuffix(string layer, string expected)
        {
            if (string.IsNullOrWhiteSpace(layer) || string.IsNullOrWhiteSpace(expected))
                return false;
            // E.g. "Site|leaf-trench" matches LEAF-TRENCH, while "LEAF-TRENCH-OLD" and
            // "Site-LEAF-TRENCH" do not, since the suffix must follow a '|'.
            return string.Equals(layer, expected, StringComparison.OrdinalIgnoreCase) ||
                   layer.EndsWith("|" + expected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns 0.55 when no config is loaded. Conduit layers take the tray multiplier and the
        /// two trench layers take the trench multiplier. AddCivilRoutingObstacles only calls this
        /// for layers that already passed IsPreferredRoutingCorridor, so the final minimum is
        /// reached only from other callers.
        /// </summary>
        private double PreferredCorridorMultiplier(string layer)
        {
            if (mRoutingConfig == null) return 0.55;
            if (IsLayerNameOrXrefSuffix(layer, "V-UTIL-SOLR-CONC-INVT-LINE"))
                return mRoutingConfig.TrayCostMultiplier;
            if (IsLayerNameOrXrefSuffix(layer, "V-UTIL-POWR-UGND-LINE") ||
                IsLayerNameOrXrefSuffix(layer, "LEAF-TRENCH"))
                return mRoutingConfig.TrenchCostMultiplier;
            return Math.Min(mRoutingConfig.TrayCostMultiplier, mRoutingConfig.TrenchCostMultiplier);
        }

        /// <summary>
        /// A null input gives an empty list rather than null, so results can be handed straight to
        /// the router.
        /// </summary>
        private static List<Point2d> ToPoint2dList(IReadOnlyList<(double x, double y)> points)
        {
            var result = new List<Point2d>();
            if (points == null) return result;
            foreach (var p in points)
                result.Add(new Point2d(p.x, p.y));
            return result;
        }

        /// <summary>
        /// Returns null when cable sizing is refused. Otherwise the config is loaded lazily and
        /// cached in mRoutingConfig. Any exception from loading or selecting falls back to a fixed
        /// rule: up to 400 ft gives "3 AWG", beyond it "1/0 AWG", e.g. 400 gives "3 AWG" and 400.1
        /// gives "1/0 AWG". If loading throws, the field stays null and the next call tries again.
        /// </summary>
        private string SelectDcWireGauge(double lengthFt)
        {
            if (CableSizingRefused()) return null;
            try
            {
                if (mRoutingConfig == null)
                {
                    mRoutingConfig = LoadRoutingConfig();
                }
                return mRoutingConfig.SelectDcGauge(lengthFt);
            }
            catch
            {
                return lengthFt <= 400.0 ? "3 AWG" : "1/0 AWG";
            }
        }

        /// <summary>
        /// Each call replaces mRouter, so obstacles from an earlier run never carry over. mSolution
        /// is assigned only when ComputeRouting returns; after an exception it keeps its previous
        /// value, and the transaction is still committed.
        /// </summary>
        private void ComputeOptimizedRouting()
        {
            mRouter = new TrunkRouter(mCorridorAngleTolerance);

            // Apply the user's optimization priority from the Options dialog.
            if (mRoutingConfig != null)
            {
                // Defaults are filled in before any multiplier is read, so the values copied below
                // are never left unset.
                mRoutingConfig.EnsureDefaults();
                // CornerBuffer never drops below UtilityPreviewOriginOffsetToleranceDu, even when
                // the configured bend radius is smaller.
                mRouter.CornerBuffer = Math.Max(
                    UtilityPreviewOriginOffsetToleranceDu,
                    mRoutingConfig.MinBendRadiusDrawingUnits);
                mRouter.OpenGroundCostMultiplier = mRoutingConfig.OpenGroundCostMultiplier;
                // Conduit/trench lines are real routeable paths between
                // panel rows; keep them competitive.
                mRouter.PreferredCorridorCostMultiplier = Math.Min(
                    mRoutingConfig.TrayCostMultiplier,
                    mRoutingConfig.TrenchCostMultiplier);
                // Map optimization priority to cost profile.
                mRouter.CostProfile = mRoutingConfig.TrayCostMultiplier < 0.75
                    ? RoutingCostProfile.MaximizeTraySharing
                    : RoutingCostProfile.BalancedRooftop;
            }
            // Hub point and dispersed mode are passed on whether or not a config is loaded.
            mRouter.UserHubPoint = mUserHubPoint;
            mRouter.DispersedMode = mDispersedMode;

            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                try
                {
                    // Reset before the loop because FindNearestRegisteredL1Combiner increments it
                    // for every fallback assignment made below.
                    mNearestInverterFallbackCount = 0;

                    // Register each string endpoint with its inverter association.
                    foreach (Cable cable in mSelectedStrings)
                    {
                        CableData cableData = cable.mCableData;
                        int inverterNumber = cable.mInverterNumber;

                        // Find the closest inverter instance with this number.
                        Inverter inv = FindClosestInverter(tr,
                              inverterNumber, cableData);

                        if (inv == null)
                        {
                            mDoc.Editor.WriteMessage(
                                "\nWarning: No inverter found for string " +
                                cableData.mCircuit);
                            continue;
                        }

                        // The inverter position is read through the transaction so the router sees
                        // where the block sits now.
                        Point2d invPos = GetCurrentInverterPosition(tr, inv);

                        Point2d? pt1 = GetStringEndpoint(tr, cableData.mFromHandle);
                        Point2d? pt2 = GetStringEndpoint(tr, cableData.mToHandle);

                        // Unlike the JSON dump, routing needs both endpoints; a string with only
                        // one is warned about and left out.
                        if (!pt1.HasValue || !pt2.HasValue)
                        {
                            mDoc.Editor.WriteMessage(
                                "\nWarning: Could not get endpoints for string " +
                                cableData.mCircuit);
                            continue;
                        }

                        // Add to router.
                        mRouter.AddStringEndpoints(pt1.Value, pt2.Value, invPos, inverterNumber,
                            cableData.mPolylineHandle, cableData.mCircuitTextHandle,
                            cableData.mCircuit);
                    }

                    // Only reported when at least one string fell back to the nearest combiner.
                    if (mNearestInverterFallbackCount > 0)
                    {
                        mDoc.Editor.WriteMessage(
                            $"\nHomerunsAuto: assigned {mNearestInverterFallbackCount} string(s) to nearest L1 combiner because their circuit tag did not match a registered combiner number.");
                    }

                    // Add panel group boundaries as obstacles
                    foreach (Polyline outline in mPanelGroupOutlines)
                    {
                        // Boundary vertices are copied in order; the dictionary lookup below
                        // decides between detailed and plain boundary routing.
                        var boundaryPts = new List<Point2d>(outline.NumberOfVertices);
                        for (int v = 0; v < outline.NumberOfVertices; v++)
                            boundaryPts.Add(outline.GetPoint2dAt(v));

                        if (mGroupPolylinePanelGroupDataDictionary.ContainsKey(outline))
                        {
                            PanelGroupData pgData =
                                mGroupPolylinePanelGroupDataDictionary[outline];

                            // Install type defaults to "Ground" when the group has no JSON or no
                            // InstallationDesign value.
                            string installType = pgData.panelGroupJson?.InstallationDesign ?? "Ground";

                            // Reconstruct panel boundary polygons from either
                            // unresolved panels queued for insertion or the
                            // full saved genuine-panel handle list.
                            var panelData = new List<Point2d>();
                            double panelWidth = 0.0;
                            double panelHeight = 0.0;

                            // Queued panels take precedence over saved handles, and both paths
                            // need panelDef for the panel size. The row angle is re-derived only
                            // on the saved-handle path.
                            if (pgData.panelsToAdd != null && pgData.panelsToAdd.Count > 0 && pgData.panelDef != null)
                            {
                                // Null queued panels are filtered out, so panelData holds only
                                // real centres.
                                var centers = pgData.panelsToAdd
                                    .Where(p => p != null)
                                    .Select(p => p.mCentrePt)
                                    .ToList();
                                panelData = centers;
                                panelWidth = pgData.panelDef.mWidth;
                                panelHeight = pgData.panelDef.mHeight;
                            }
                            else if (pgData.panelGroupJson?.PanelHandlesList != null &&
                                     pgData.panelGroupJson.PanelHandlesList.Count > 0 &&
                                     pgData.panelDef != null)
                            {
                                // Panels were already inserted, read from database
                                panelWidth = pgData.panelDef.mWidth;
                                panelHeight = pgData.panelDef.mHeight;

                                var rowAngles = new List<double>();
                                foreach (string handle in pgData.panelGroupJson.PanelHandlesList)
                                {
                                    try
                                    {
                                        // Each handle is resolved on its own, so a deleted or
                                        // invalid panel is logged and skipped while the rest are
                                        // still read.
                                        ObjectId panelId = GetObjectIdFromHandle(mDb, handle);
                                        if (panelId != ObjectId.Null)
                                        {
                                            var entity = tr.GetObject(panelId, OpenMode.ForRead) as Entity;
                                            if (entity != null)
                                            {
                                                BlockReference panelBlk = entity as BlockReference;
                                                Polyline panelPoly = entity as Polyline;

                                                if (panelBlk != null)
                                                {
                                                    // A block reference contributes its insertion point
                                                    // as the centre and its rotation as the row angle,
                                                    // in radians.
                                                    panelData.Add(PointExtensions.as2d(panelBlk.Position));
                                                    rowAngles.Add(panelBlk.Rotation);
                                                }
                                                else if (panelPoly != null)
                                                {
                                                    // This is polyline outline, use center
                                                    double avgX = 0, avgY = 0;
                                                    // For an outline polyline the centre is the vertex
                                                    // average, and the angle is that of the first edge;
                                                    // e.g. vertices (0,0),(2,0),(2,1),(0,1) give centre
                                                    // (1,0.5) and angle 0.
                                                    for (int pv = 0; pv < panelPoly.NumberOfVertices; pv++)
                                                    {
                                                        var pt = panelPoly.GetPoint2dAt(pv);
                                                        avgX += pt.X;
                                                        avgY += pt.Y;
                                                    }
                                                    if (panelPoly.NumberOfVertices > 0)
                                                    {
                                                        panelData.Add(new Point2d(
                                                            avgX / panelPoly.NumberOfVertices,
                                                            avgY / panelPoly.NumberOfVertices));
                                                        // Estimate angle from polyline
                                                        if (panelPoly.NumberOfVertices >= 2)
                                                        {
                                                            Point2d p1 = panelPoly.GetPoint2dAt(0);
                                                            Point2d p2 = panelPoly.GetPoint2dAt(1);
                                                            double angle = Math.Atan2(p2.Y - p1.Y, p2.X - p1.X);
                                                            rowAngles.Add(angle);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (System.Exception hex)
                                    {
                                        // Individual panel handle may be deleted/invalid; skip
                                        mDoc.Editor.WriteMessage($"\n[OptiHomerun:ObstacleMap] Skipped panel {handle}: XRecord parse failed: {hex.GetType().Name}: {hex.Message}\n");
                                    }
                                }

                                // Override row angle from actual panel orientations
                                mDoc.Editor.WriteMessage($"\n  DEBUG: Original pgData.rowAngle={pgData.rowAngle * 180 / Math.PI:F1}°, found {rowAngles.Count} panel angles");

                                // Up to ten angles are listed individually; above that only the
                                // distinct whole-degree values are printed to keep the output
                                // short.
                                if (rowAngles.Count > 0 && rowAngles.Count <= 10)
                                {
                                    mDoc.Editor.WriteMessage($"\n  DEBUG: Panel angles: {string.Join(", ", rowAngles.Select(a => $"{a * 180 / Math.PI:F1}°"))}");
                                }
                                else if (rowAngles.Count > 10)
                                {
                                    var unique = rowAngles
                                        .Select(a => Math.Round(a * 180 / Math.PI))
                                        .Distinct()
                                        .ToList();
                                    mDoc.Editor.WriteMessage($"\n  DEBUG: Unique panel angles (deg): {string.Join(", ", unique)}");
                                }

                                // A row angle within 0.01 rad (about 0.57°) of zero counts as
                                // unset. It is replaced by the most frequent whole-degree panel
                                // angle; on a tie the group seen first wins. E.g. 30.2°, 30.4° and
                                // 90° round into 30 (twice) and 90 (once), so rowAngle becomes 30°
                                // in radians.
                                if (Math.Abs(pgData.rowAngle) < 0.01 && rowAngles.Count > 0)
                                {
                                    // Use most common angle among panels
                                    var groupedAngles = rowAngles
                                        .GroupBy(a => Math.Round(a * 180 / Math.PI))
                                        .OrderByDescending(g => g.Count())
                                        .FirstOrDefault();
                                    if (groupedAngles != null)
                                    {
                                        // Keep angle in radians to match pgData.rowAngle
                                        pgData.rowAngle = groupedAngles.Key * Math.PI / 180;
                                        mDoc.Editor.WriteMessage($"\n  DEBUG: Computed rowAngle from panels: {pgData.rowAngle * 180 / Math.PI:F1}°");
                                    }
                                }

                                // Checked again after the mode step because no angles may have
                                // been read, or the mode itself may have rounded to 0°.
                                if (Math.Abs(pgData.rowAngle) < 0.01 && outline.NumberOfVertices >= 3)
                                {
                                    // Fallback when no panel rotations could be read back:
                                    // rows follow the longest boundary edge, so use that
                                    // directly instead of flooring to 0°.
                                    var edges = new List<(double Length, double AngleModPi)>();
                                    for (int v = 0; v < outline.NumberOfVertices; v++)
                                    {
                                        Point2d p1 = outline.GetPoint2dAt(v);
                                        // The modulo links the last vertex back to the first, so
                                        // the closing edge is measured even when the polyline is
                                        // not flagged closed.
                                        Point2d p2 = outline.GetPoint2dAt((v + 1) % outline.NumberOfVertices);
                                        double length = p1.GetDistanceTo(p2);
                                        double angle = Math.Atan2(p2.Y - p1.Y, p2.X - p1.X);
                                        while (angle < 0) angle += Math.PI;
                                        while (angle >= Math.PI) angle -= Math.PI;
                                        edges.Add((length, angle));
                                    }
                                    // Only the longest edge is used. On equal lengths the earlier
                                    // edge wins. A horizontal longest edge gives 0 again.
                                    var longestEdge = edges.OrderByDescending(e => e.Length).ToList();
                                    if (longestEdge.Count > 0)
                                    {
                                        pgData.rowAngle = longestEdge[0].AngleModPi;
                                        mDoc.Editor.WriteMessage($"\n  DEBUG: Computed rowAngle from boundary longest edge: {pgData.rowAngle * 180 / Math.PI:F1}°");
                                    }
                                }
                            }

                            // Panel-based routing requires at least one centre and positive width
                            // and height; otherwise the same angle, install type and row count go
                            // to the boundary-only overload.
                            if (panelData.Count > 0 && panelWidth > 0 && panelHeight > 0)
                            {
                                // Register panel-based boundary - routing obstacles
                                // are per-panel; centerlines fill the gaps.
                                const double mergeEndpointToleranceDU = UtilityPreviewMergeEndpointToleranceDu;
                                mRouter.AddPanelGroupBoundary(
                                    boundaryPts,
                                    pgData.rowAngle,
                                    installType,
                                    pgData.rowCount,
                                    panelData,
                                    panelWidth,
                                    panelHeight,
                                    mergeEndpointToleranceDU);
                                mDoc.Editor.WriteMessage(
                                    $"\n  Panel group: {panelData.Count} panels, angle={pgData.rowAngle * 180 / Math.PI:F1}°, using panel-based routing");
                            }
                            else
                            {
                                // No panel data - fall back to boundary-based routing
                                mRouter.AddPanelGroupBoundary(
                                    boundaryPts,
                                    pgData.rowAngle,
                                    installType,
                                    pgData.rowCount);
                                mDoc.Editor.WriteMessage($"\n  Panel group: no panel data, using boundary-based routing");
                            }
                        }
                        else
                        {
                            // An outline with no panel-group data is added with its vertices only,
                            // with no angle, install type or row count.
                            mRouter.AddPanelGroupBoundary(boundaryPts);
                        }
                    }

                    // Civil obstacles are added after all panel groups and only when
                    // mUseFullCivilRouting is set.
                    if (mUseFullCivilRouting)
                        AddCivilRoutingObstacles(tr);

                    mSolution = mRouter.ComputeRouting();
                }
                catch (System.Exception ex)
                {
                    mDoc.Editor.WriteMessage("\nError computing routing: " + ex.Message);
                }
                // The commit runs after the catch as well; the rowAngle updates above change only
                // the in-memory PanelGroupData, not the database.
                tr.Commit();
            }
        }

        /// <summary>
        /// Resolves a string's inverter from the candidates that share its number. An unknown
        /// number falls back to the nearest L1 combiner only when UseL2Collectors is set; otherwise
        /// null makes the caller warn and skip the string. A single candidate is returned without
        /// reading any position. With several, the string's from-handle block position picks the
        /// nearest; e.g. candidates at (0,0) and (10,0) with the string at (8,0) give the second.
        /// </summary>
        private Inverter FindClosestInverter(Transaction tr, int inverterNumber, CableData cableData)
        {
            if (!mInverterDictionary.ContainsKey(inverterNumber))
            {
                // If the circuit text did not carry a registered collector
                // number, keep the system running by assigning the string to
                // the nearest registered L1 combiner instead of excluding it.
                if (ObteVio.Properties.Settings.Default.UseL2Collectors)
                    return FindNearestRegisteredL1Combiner(tr, cableData);
                return null;
            }

            List<Inverter> candidates = mInverterDictionary[inverterNumber];

            if (candidates.Count == 1)
                return candidates[0];

            // Find closest to the string - read its position from the database.
            Point2d? stringPt = null;
            ObjectId idFrom = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, cableData.mFromHandle);
            if (idFrom != ObjectId.Null)
            {
                var ent = tr.GetObject(idFrom, OpenMode.ForRead) as Entity;
                if (ent is BlockReference br)
                    stringPt = new Point2d(br.Position.X, br.Position.Y);
            }

            // If the from-handle does not resolve to a block reference, the first candidate is
            // chosen without comparing distances.
            if (!stringPt.HasValue)
                return candidates[0];

            Inverter closest = candidates[0];
            Point2d invPosClosest = GetCurrentInverterPosition(tr, closest);
            double minDistance = stringPt.Value.GetDistanceTo(invPosClosest);

            foreach (Inverter inv in candidates)
            {
                Point2d invPos = GetCurrentInverterPosition(tr, inv);
                double dist = stringPt.Value.GetDistanceTo(invPos);

                // The comparison is strict, so on equal distances the earlier candidate in the
                // list is kept.
                if (dist < minDistance)
                {
                    minDistance = dist;
                    closest = inv;
                }
            }

            return closest;
        }

        /// <summary>
        /// Searches every registered inverter under every number and measures each from the
        /// string's anchor point. It returns null when nothing is registered or no anchor can be
        /// found, and the fallback counter rises only when a combiner is actually returned.
        /// </summary>
        private Inverter FindNearestRegisteredL1Combiner(Transaction tr, CableData cableData)
        {
            if (mInverterDictionary == null || mInverterDictionary.Count == 0)
                return null;

            Point2d? stringPoint = GetStringAnchor(tr, cableData);
            if (!stringPoint.HasValue)
                return null;

            Inverter closest = null;
            double minDistance = double.MaxValue;
            foreach (var group in mInverterDictionary.Values)
            {
                if (group == null) continue;
                foreach (var inv in group)
                {
                    if (inv == null) continue;
                    Point2d invPos = GetCurrentInverterPosition(tr, inv);
                    double dist = stringPoint.Value.GetDistanceTo(invPos);
                    if (dist < minDistance)
                    {
                        minDistance = dist;
                        closest = inv;
                    }
                }
            }

            if (closest != null)
                mNearestInverterFallbackCount++;
            return closest;
        }

        /// <summary>
        /// The anchor is the midpoint when both ends resolve, e.g. (0,0) and (4,2) give (2,1);
        /// otherwise it is whichever end exists, or null when neither does.
        /// </summary>
        private Point2d? GetStringAnchor(Transaction tr, CableData cableData)
        {
            if (cableData == null) return null;
            Point2d? from = GetStringEndpoint(tr, cableData.mFromHandle);
            Point2d? to = GetStringEndpoint(tr, cableData.mToHandle);
            if (from.HasValue && to.HasValue)
                return new Point2d((from.Value.X + to.Value.X) / 2.0, (from.Value.Y + to.Value.Y) / 2.0);
            return from ?? to;
        }
    }
}
