/*
 * Assigns each L1 combiner to an L2 collector and draws one AC feeder polyline per pair in model
 * space, attaching cable XData that is auto-sized when the stored defaults allow it.
 * RouteL2Feeders first drops stacked collectors that sit away from the array. It then assigns L1s
 * greedily, nearest first, under a per-L2 cap with a penalty for passing another collector. The
 * result is polished with pairwise swaps that keep each collector's count. The map is saved to the
 * drawing properties, existing utility feeders are adopted, and drawing goes through the lane comb
 * when vertical lanes are found, otherwise through TrunkRouter with straight lines as its
 * fallback. App.gInverterList and App.gL2CollectorList are shared state, and the phantom filter
 * removes entries from the collector list itself, so every later step sees the reduced list.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ObteVio
{
    public partial class OptiHomerunCmd : AcadCommandBase
    {
        /// <summary>
        /// Order matters here. The phantom filter runs before the L1/L2 counts, so the per-L2 cap
        /// is computed from the reduced collector list. The assignment is saved before any drawing.
        /// Each early return ends the command after the lane comb, after the straight-line fallback
        /// or on an empty assignment.
        /// </summary>
        public void RouteL2Feeders()
        {
            // Resolved first so that a refusal stored with the defaults can switch off auto-sizing
            // further down, where feederSizingService then stays null.
            StoredDefaultsResult storedDefaults = ResolveStoredCableSizingDefaults();
            mDoc.Editor.WriteMessage("\n\n--- L2 Feeder Routing ---");

            // Called before anything below reads App.gInverterList or App.gL2CollectorList.
            App.gDocumentEventHandler?.GetAllInverters(mDoc);

            // Drop stacked L2 blocks that lie far from every L1 so that no
            // feeder is assigned to them.
            FilterPhantomL2Collectors();

            // Build assignments: each L2 gets at most L1CollectorsPerL2 L1s
            var properties = new DrawingProperties();
            Dictionary<int, int> assignments = new Dictionary<int, int>();
            int totalL1 = App.gInverterList?.Count ?? 0;
            int totalL2 = App.gL2CollectorList?.Count ?? 0;
            // This is the smallest cap that still fits every L1. With 10 L1s and 3 L2s, (10 + 3 -
            // 1) / 3 = 4, so a capacity of 12 covers all 10. With no L2s the cap is simply the L1
            // count.
            int autoPerL2 = totalL2 > 0 ? (totalL1 + totalL2 - 1) / totalL2 : totalL1; // ceiling division
            int perL2Setting = ObteVio.Properties.Settings.Default.L1CollectorsPerL2;

            // Derive the effective per-L2 limit:
            //   - Start from the value auto-computed from L1/L2 counts
            //   - A user value > 0 applies only when it is lower
            int maxPerL2 = autoPerL2;
            // A user setting can only tighten the cap. For example, a setting of 2 against the
            // auto value 4 gives 2, which leaves 6 slots for 10 L1s, so the surplus L1s go through
            // the fewest-used fallback below.
            if (perL2Setting > 0 && perL2Setting < autoPerL2)
                maxPerL2 = perL2Setting;
            mDoc.Editor.WriteMessage($"\n  {totalL1} L1(s), {totalL2} L2(s), max {maxPerL2} L1(s) per L2.");

            // Dump all inverter positions for diagnostics
            if (App.gInverterList != null)
                foreach (var inv in App.gInverterList)
                    mDoc.Editor.WriteMessage($"\n  L1 #{inv.mNumber} ({inv.DisplayName}) IsL2={inv.IsL2} at ({inv.mInsertPt.X:F0},{inv.mInsertPt.Y:F0})");
            if (App.gL2CollectorList != null)
                foreach (var l2 in App.gL2CollectorList)
                    mDoc.Editor.WriteMessage($"\n  L2 #{l2.mNumber} ({l2.DisplayName}) at ({l2.mInsertPt.X:F0},{l2.mInsertPt.Y:F0})");

            // Build assignments: each CB assigned to its nearest L2 with capacity
            var l1Sorted = new List<Inverter>();
            foreach (Inverter l1 in App.gInverterList) l1Sorted.Add(l1);
            // L1s closest to any L2 pick first, so tightly placed ones get their nearest collector
            // before capacity runs out. Each comparison rescans every L2; with an empty collector
            // list both distances stay at MaxValue and all L1s compare equal.
            l1Sorted.Sort((a, b) =>
            {
                double dA = double.MaxValue, dB = double.MaxValue;
                foreach (Inverter l2 in App.gL2CollectorList)
                {
                    double d = a.mInsertPt.GetDistanceTo(l2.mInsertPt);
                    if (d < dA) dA = d;
                    d = b.mInsertPt.GetDistanceTo(l2.mInsertPt);
                    if (d < dB) dB = d;
                }
                return dA.CompareTo(dB);
            });

            int newAssignments = 0;
            // Dictionary: L2 inverter number → L1 count
            Dictionary<int, int> l2Used = new Dictionary<int, int>();
            // Every remaining L2 starts at zero, so the capacity test and the increment can index
            // l2Used directly.
            foreach (Inverter l2 in App.gL2CollectorList) l2Used[l2.mNumber] = 0;

            foreach (Inverter l1 in l1Sorted)
            {
                double bestCost = double.MaxValue;
                Inverter bestL2 = null;

                foreach (Inverter l2 in App.gL2CollectorList)
                {
                    // A full L2 is skipped here; if this leaves no candidate at all, the fallback
                    // below ignores the cap.
                    if (l2Used[l2.mNumber] >= maxPerL2) continue;
                    double dist = l1.mInsertPt.GetDistanceTo(l2.mInsertPt);
                    // Add penalty if other L2s are on the path between this L1 and its target L2
                    double cost = dist;
                    foreach (Inverter other in App.gL2CollectorList)
                    {
                        if (other.mNumber == l2.mNumber) continue;
                        double d1 = l1.mInsertPt.GetDistanceTo(other.mInsertPt);
                        double d2 = other.mInsertPt.GetDistanceTo(l2.mInsertPt);
                        // Ellipse test: another L2 whose detour adds at most 10% lies nearly on
                        // the straight run. For an L1 at (0,0), a target at (100,0) and another L2
                        // at (50,5), d1 + d2 ≈ 100.5 ≤ 110, so the cost becomes 300.
                        if (d1 + d2 <= dist * 1.1) // other L2 is nearly on the path
                        {
                            // The penalty is applied once per target, however many other L2s lie
                            // on the path, and it only steers the choice; the stored assignment
                            // carries no cost.
                            cost *= 3; // heavy detour penalty
                            break;
                        }
                    }
                    // Only a strictly lower cost wins, so among equal costs the first L2 in list
                    // order is kept.
                    if (cost < bestCost)
                    {
                        bestCost = cost;
                        bestL2 = l2;
                    }
                }

                // Fallback: if all L2s at capacity, use the one with fewest
                if (bestL2 == null)
                {
                    // Picks the least-loaded L2, the first in list order on ties. With no L2s at
                    // all, bestL2 stays null and this L1 is left unassigned.
                    int minCount = int.MaxValue;
                    foreach (Inverter l2 in App.gL2CollectorList)
                    {
                        if (l2Used[l2.mNumber] < minCount)
                        {
                            minCount = l2Used[l2.mNumber];
                            bestL2 = l2;
                        }
                    }
                }

                if (bestL2 != null)
                {
                    // Keyed by L1 number, so a second L1 with the same number replaces the earlier
                    // entry.
                    assignments[l1.mNumber] = bestL2.mNumber;
                    l2Used[bestL2.mNumber]++;
                    mDoc.Editor.WriteMessage($"\n  CB {l1.mNumber} → INV {bestL2.mNumber} (cost: {bestCost:F0})");
                    newAssignments++;
                }
            }

            // Polish: the greedy pass can leave crossing assignments. Swap pairs
            // to lower the total CB->L2 length while keeping each L2's count.
            OptimizeFeederAssignmentBySwaps(assignments);

            // Counts are recounted from the final map after the swap pass.
            foreach (Inverter l2 in App.gL2CollectorList)
            {
                int count = 0;
                foreach (var kv in assignments) if (kv.Value == l2.mNumber) count++;
                mDoc.Editor.WriteMessage($"\n  L2 #{l2.mNumber}: {count} L1(s) assigned");
            }
            // The fresh map replaces any previously stored L1ToL2Assignments. When no L1 was
            // assigned, nothing is written and the stored map is left as it was.
            if (newAssignments > 0)
            {
                properties.Default.L1ToL2Assignments = assignments;
                properties.Save();
                mDoc.Editor.WriteMessage($"\n{newAssignments} new combiner box assignment(s) saved.");
            }

            if (assignments.Count == 0)
            {
                mDoc.Editor.WriteMessage("\nNo L1-to-L2 assignments could be made.");
                return;
            }

            // Resolve AC feeder defaults once for per-run auto-sizing.
            double modulePmaxW = ResolveProjectModulePowerWatts(400.0);
            // Null when the stored defaults carry a refusal; BuildAcFeederCableXData then writes
            // unsized feeder XData.
            var feederSizingService = storedDefaults.Refusal == null
                ? new ObteVio.CableSizing.ProjectCableSizingService(storedDefaults.Defaults)
                : null;
            // Adopt existing electrical utility feeders; their circuits are not
            // drawn again below.
            var adoptedFeeders = AdoptExistingElectricalUtilityFeeders(
                assignments, modulePmaxW, feederSizingService);

            // When vertical land lanes exist, route as a comb between them.
            List<double> laneXs;
            using (Transaction laneTr = mDb.TransactionManager.StartTransaction())
            {
                // The lane lookup gets its own short transaction, committed before either drawing
                // path opens its own.
                laneXs = DeriveVerticalLaneXs(laneTr);
                laneTr.Commit();
            }
            // Any derived lane sends all assignments to the comb drawer and returns, so
            // TrunkRouter and the straight-line fallback are not reached in that case.
            if (laneXs.Count > 0)
            {
                mDoc.Editor.WriteMessage($"\n  Nearest-lane comb feeder routing: {laneXs.Count} vertical land lane(s) " +
                    $"for {assignments.Count} combiner assignment(s).");
                DrawNearestLaneCombFeeders(assignments, laneXs, adoptedFeeders);
                return;
            }
            mDoc.Editor.WriteMessage("\n  No vertical land lanes derived; falling back to legacy feeder routing.");

            TrunkRouter router = new TrunkRouter(0.2617993877991494);
            router.DispersedMode = true;
            router.DirectPathMode = true; // Disable A* evasion routing

            int feederCount = 0;
            // Router endpoint id → L2 inverter number
            var endpointToL2 = new Dictionary<int, int>();
            // The document lock is held across reading positions, routing and drawing.
            using (mDoc.LockDocument())
            {
                using (Transaction fTr = mDb.TransactionManager.StartTransaction())
                {
                    // Current block positions, falling back to the cached insert points.
                    var l1Positions = new Dictionary<int, Point2d>();
                    var l2Positions = new Dictionary<int, Point2d>();
                    foreach (Inverter l1 in App.gInverterList)
                    {
                        // The live block position is preferred over the cached insert point. A
                        // non-block id, or any failure to open it, falls back to the cached point.
                        try
                        {
                            var br = fTr.GetObject(l1.mId, OpenMode.ForRead) as BlockReference;
                            l1Positions[l1.mNumber] = br != null ? br.Position.as2d() : l1.mInsertPt;
                        }
                        catch
                        {
                            l1Positions[l1.mNumber] = l1.mInsertPt;
                        }
                    }
                    foreach (Inverter l2 in App.gL2CollectorList)
                    {
                        try
                        {
                            var br = fTr.GetObject(l2.mId, OpenMode.ForRead) as BlockReference;
                            l2Positions[l2.mNumber] = br != null ? br.Position.as2d() : l2.mInsertPt;
                        }
                        catch
                        {
                            l2Positions[l2.mNumber] = l2.mInsertPt;
                        }
                    }

                    foreach (var kv in assignments)
                    {
                        int l1Num = kv.Key;
                        int l2Num = kv.Value;
                        // A pair is skipped when either end has no position or the L1 is no longer
                        // in the global list, so such pairs get no feeder.
                        if (!l1Positions.ContainsKey(l1Num) || !l2Positions.ContainsKey(l2Num))
                            continue;
                        Inverter l1Inv = App.gInverterList.Find(i => i.mNumber == l1Num);
                        if (l1Inv == null)
                            continue;

                        Point2d l1Pt = l1Positions[l1Num];
                        Point2d l2Pt = l2Positions[l2Num];
                        // endpointToL2 maps each 10000 + L1 id back to its L2 number. The circuit
                        // label F{L1}/{L2}, for example F12/3, is what ParseFeederL1Number later
                        // reads 12 back from. The same L1 point is passed as both string ends.
                        int endpointId = 10000 + l1Num;
                        endpointToL2[endpointId] = l2Num;
                        router.AddStringEndpoints(l1Pt, l1Pt, l2Pt, endpointId, l1Inv.mHandle, "", $"F{l1Num}/{l2Num}");
                    }

                    // Load panel group boundaries AND preferred existing electrical
                    // corridors from drawing layers before routing.
                    try
                    {
                        int panelGroupCount = 0;
                        BranchCmd bCmd = new BranchCmd(false);
                        var groups = bCmd.GetPanelGroupData(fTr);
                        foreach (var pgData in groups)
                        {
                            if (pgData != null)
                            {
                                var outlines = pgData.GetPolylineOutlines(fTr);
                                foreach (var poly in outlines)
                                {
                                    // Outlines with fewer than three vertices enclose no area, so
                                    // they are not added as boundaries.
                                    if (poly.NumberOfVertices >= 3)
                                    {
                                        List<Point2d> vertPts = new List<Point2d>();
                                        for (int i = 0; i < poly.NumberOfVertices; i++)
                                            vertPts.Add(poly.GetPoint2dAt(i));
                                        router.AddPanelGroupBoundary(vertPts);
                                        panelGroupCount++;
                                    }
                                }
                            }
                        }
                        mDoc.Editor.WriteMessage($"\n  Loaded {panelGroupCount} panel group boundary(ies) for obstacle avoidance.");
                    }
                    catch (Exception ex)
                    {
                        // A failure here only warns; routing goes on with whatever boundaries were
                        // added before it.
                        mDoc.Editor.WriteMessage("\n  Warning: could not load panel groups: " + ex.Message);
                    }
                    int corridorCount = LoadPreferredElectricalCorridors(router, fTr);
                    if (corridorCount > 0)
                        mDoc.Editor.WriteMessage($"\n  Loaded {corridorCount} existing EU/trench corridor(s) for feeder routing.");

                    // Committed before ComputeRouting, which runs outside this transaction.
                    fTr.Commit();
                }

                // Compute routing — returns routed paths or a failure
                HomerunSolution solution;
                // An exception from routing, like an empty result below, falls back to straight
                // lines between the assigned pairs, with the adopted feeders passed along.
                try
                {
                    solution = router.ComputeRouting();
                }
                catch (Exception ex)
                {
                    mDoc.Editor.WriteMessage($"\nFeeder routing failed: {ex.Message}. Falling back to straight lines.");
                    DrawStraightLineFeeders(assignments, adoptedFeeders);
                    return;
                }

                if (solution == null || solution.Trunks.Count == 0)
                {
                    mDoc.Editor.WriteMessage("\nNo routed feeders produced. Falling back to straight lines.");
                    DrawStraightLineFeeders(assignments, adoptedFeeders);
                    return;
                }

                // Draw actual cabling paths on Feeder layer (layer 6)
                AcadCommandBase.RegisterApp(mDb);
                // Color 6 is used both for the layer and for each polyline drawn on it.
                ObjectId feederLayer = AcadCommandBase.GetLayer(mDb, "Feeder", 6);
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                    mModelSpace = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite)
                          as BlockTableRecord;

                    // Seeded with the adopted feeders' circuits, compared case-insensitively, so
                    // those circuits are not drawn again. Any later segment whose circuit was
                    // already drawn is skipped too, so each circuit gets at most one polyline.
                    var drawnCircuits = new HashSet<string>(adoptedFeeders,
                        StringComparer.OrdinalIgnoreCase);
                    foreach (TrunkSegment seg in solution.Trunks)
                    {
                        // Segments with fewer than two points, or without endpoint data, can be
                        // neither drawn nor labeled.
                        if (seg.Points == null || seg.Points.Count < 2 || seg.EndpointData == null)
                            continue;

                        // Skip duplicate circuits
                        if (drawnCircuits.Contains(seg.EndpointData.Circuit))
                            continue;
                        drawnCircuits.Add(seg.EndpointData.Circuit);

                        Polyline pl = AddPolyline(tr, seg.Points, feederLayer, 6, false);

                        // InverterNumber is looked up in endpointToL2, which is keyed by the 10000
                        // + L1 ids. A value not found there is used as the L2 number as it stands.
                        int realL2Num = endpointToL2.ContainsKey(seg.EndpointData.InverterNumber)
                            ? endpointToL2[seg.EndpointData.InverterNumber] : seg.EndpointData.InverterNumber;
                        string combHandle = "";
                        Inverter combL2 = App.gL2CollectorList.Find(i => i.mNumber == realL2Num);
                        if (combL2 != null) combHandle = combL2.mHandle;

                        // Auto-size from the routed polyline length.
                        double lengthFt = pl.Length / UtilityPreviewMergeEndpointToleranceDu;
                        // The L1 number is read back from the circuit label, so F12/3 gives 12.
                        // The length above is the drawn length divided by
                        // UtilityPreviewMergeEndpointToleranceDu, the same divisor the swap log
                        // uses for its feet.
                        int realL1Num = ParseFeederL1Number(seg.EndpointData.Circuit);
                        CableXData cableData = BuildAcFeederCableXData(
                            realL1Num, realL2Num,
                            seg.EndpointData.StringHandle, combHandle, seg.EndpointData.Circuit,
                            lengthFt, modulePmaxW, feederSizingService);
                        // The XData is attached only when it is valid; otherwise the polyline is
                        // drawn with no cable data.
                        if (cableData.mValid) pl.XData = cableData.BuildResultBuffer();

                        mDoc.Editor.WriteMessage($"\n  Feeder: {seg.EndpointData.Circuit} ({lengthFt:F1} ft, {seg.Points.Count} vertices)");
                        feederCount++;
                    }
                    tr.Commit();
                }
            }
            mDoc.Editor.WriteMessage($"\n{feederCount} feeder cable(s) routed.");
        }

        /// <summary>
        /// AC feeder cable XData for one L1→L2 run. When sizing is allowed, the
        /// run is auto-sized from the L1's string count, the panels per string,
        /// the module power and the L2's nominal AC voltage.
        /// </summary>
        private CableXData BuildAcFeederCableXData(
            int l1Number,
            int l2Number,
            string l1Handle,
            string l2Handle,
            string circuit,
            double lengthFt,
            double modulePmaxW,
            ObteVio.CableSizing.ProjectCableSizingService sizingService)
        {
            CableXData cableData = new CableXData(
                AppConstants.Feeder, circuit, l1Handle ?? "", l2Handle ?? "", "");
            // Three cases return the XData holding only the circuit and both handles: no sizing
            // service, a zero or negative length, or a sizing refusal.
            if (sizingService == null || lengthFt <= 0 || CableSizingRefused())
                return cableData;

            int stringCount = LookupL1StringCount(l1Number);
            // Defaults of 16 strings and 16 panels per string stand in when a count is unknown.
            // For example, 16 × 16 × 400 W gives 102,400 W of load power.
            if (stringCount <= 0) stringCount = 16;
            int panelsInSeries = ObteVio.Properties.Settings.Default.NumPanelsInSequence;
            if (panelsInSeries <= 0) panelsInSeries = 16;
            // The L2's nominal voltage feeds both the current calculation and the sizing call;
            // ResolveAcFeederVoltage sets the lookup order.
            double voltageV = ResolveAcFeederVoltage(l2Number, DefaultAcFeederVoltageV);
            double loadCurrentA = CalculateThreePhaseCurrentA(
                stringCount * panelsInSeries * modulePmaxW,
                voltageV,
                DefaultAcFeederPowerFactor);
            var pick = sizingService.SizeAcFeeder(
                lengthFt,
                loadCurrentA,
                voltageV,
                3,
                DefaultAcFeederPowerFactor);
            // A failed pick leaves the XData unsized but still returned, so the feeder keeps its
            // circuit and handles.
            if (pick.Success)
                cableData.SetSizing(pick.GaugeLabel, lengthFt);
            return cableData;
        }

        /// <summary>
        /// Whether the inverter type assigned to this inverter number in the
        /// drawing properties is a SolarEdge model.
        /// </summary>
        private bool IsInverterSolarEdge(int inverterNumber)
        {
            // Each of these gives false: a non-positive number, a missing map, a number with no
            // type key, a key with no config, or any exception.
            if (inverterNumber <= 0) return false;
            try
            {
                var props = mDrawingProperties?.Default;
                if (props?.InverterTypeAssignments == null || props.InverterTypes == null)
                    return false;
                if (!props.InverterTypeAssignments.TryGetValue(inverterNumber, out char typeKey))
                    return false;
                return props.InverterTypes.TryGetValue(typeKey, out var config)
                    && config != null && config.IsSolarEdge;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Optimizer model from the settings, looked up in the database once and
        /// cached.
        /// </summary>
        private OptimizerData GetCachedOptimizer(ref OptimizerData cache, ref bool attempted)
        {
            // The caller owns cache and attempted. Because attempted is set before the lookup, an
            // empty model setting or a failed lookup is not retried, and later calls return cache
            // as it stands.
            if (attempted) return cache;
            attempted = true;
            try
            {
                string optimizerModel = ObteVio.Properties.Settings.Default.OptimizerModel;
                if (string.IsNullOrEmpty(optimizerModel)) return null;
                cache = DBUtils.GetOptimizerFromDB(optimizerModel);
            }
            catch
            {
                cache = null;
            }
            return cache;
        }

        /// <summary>
        /// Reads the first run of digits before the first slash, so F12/3 gives 12 and F1A2/3 gives
        /// 1. Returns -1 for null or empty text, no slash, a leading slash, or no digits before the
        /// slash.
        /// </summary>
        private static int ParseFeederL1Number(string circuit)
        {
            if (string.IsNullOrEmpty(circuit)) return -1;
            int slash = circuit.IndexOf('/');
            if (slash <= 0) return -1;
            string l1 = circuit.Substring(0, slash);
            string digits = "";
            for (int i = 0; i < l1.Length; i++)
            {
                if (char.IsDigit(l1[i])) digits += l1[i];
                else if (digits.Length > 0) break;
            }
            int n;
            return int.TryParse(digits, out n) ? n : -1;
        }

        /// <summary>
        /// Reads the first run of digits after the first slash, so F12/3 gives 3 and F12/3B4 also
        /// gives 3. Returns -1 for null or empty text, no slash, a trailing slash, or no digits
        /// after it.
        /// </summary>
        private static int ParseFeederL2Number(string circuit)
        {
            if (string.IsNullOrEmpty(circuit)) return -1;
            int slash = circuit.IndexOf('/');
            if (slash < 0 || slash + 1 >= circuit.Length) return -1;
            string digits = "";
            for (int i = slash + 1; i < circuit.Length; i++)
            {
                if (char.IsDigit(circuit[i])) digits += circuit[i];
                else if (digits.Length > 0) break;
            }
            int n;
            return int.TryParse(digits, out n) ? n : -1;
        }

        /// <summary>
        /// Model names are tried in order: the L2's own type config, the drawing-properties type
        /// for its TypeKey, then the L2 selection and the general inverter selection from the
        /// settings. The first model whose database nominal AC voltage parses to a positive number
        /// wins, and a failure moves on to the next candidate. If none works, the fallback is used
        /// when positive, else DefaultAcFeederVoltageV.
        /// </summary>
        private double ResolveAcFeederVoltage(int l2Number, double fallbackVoltage)
        {
            var candidates = new List<string>();
            try
            {
                var l2 = App.gL2CollectorList?.FirstOrDefault(i => i != null && i.mNumber == l2Number);
                if (l2 != null)
                {
                    if (!string.IsNullOrWhiteSpace(l2.TypeConfig?.ModelName))
                        candidates.Add(l2.TypeConfig.ModelName);

                    InverterTypeConfig assigned;
                    if (mDrawingProperties?.Default?.InverterTypes != null &&
                        mDrawingProperties.Default.InverterTypes.TryGetValue(l2.TypeKey, out assigned))
                    {
                        if (!string.IsNullOrWhiteSpace(assigned?.ModelName))
                            candidates.Add(assigned.ModelName);
                    }
                }
            }
            catch { }

            // Each setting is read in its own try, so one failing read does not drop the other
            // candidate.
            try { candidates.Add(ObteVio.Properties.Settings.Default.L2InverterSelection); } catch { }
            try { candidates.Add(ObteVio.Properties.Settings.Default.InverterSelection); } catch { }

            foreach (string candidate in candidates)
            {
                if (string.IsNullOrWhiteSpace(candidate)) continue;
                try
                {
                    double parsed;
                    if (TryParseNominalAcVoltage(DBUtils.GetInverterFromDB(candidate)?.nominalACVoltage, out parsed) &&
                        parsed > 0)
                    {
                        return parsed;
                    }
                }
                catch
                {
                    // Try the next model candidate.
                }
            }

            return fallbackVoltage > 0 ? fallbackVoltage : DefaultAcFeederVoltageV;
        }

        /// <summary>
        /// Takes the first run of digits and dots and parses it with the invariant culture, so 480
        /// VAC gives 480 and 480/277 V gives 480. Text with no digits, or a run such as 1.2.3 that
        /// does not parse, gives false.
        /// </summary>
        private static bool TryParseNominalAcVoltage(string raw, out double voltage)
        {
            voltage = 0;
            if (string.IsNullOrWhiteSpace(raw)) return false;
            string digits = "";
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (char.IsDigit(c) || c == '.') digits += c;
                else if (digits.Length > 0) break;
            }
            return double.TryParse(
                digits,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out voltage);
        }

        /// <summary>
        /// Returns the string count of the first L1 with this number. A non-positive number, no
        /// list, no match, a null string list or any exception gives 0, which
        /// BuildAcFeederCableXData replaces with 16.
        /// </summary>
        private static int LookupL1StringCount(int l1Number)
        {
            if (l1Number <= 0) return 0;
            try
            {
                var inverters = App.gInverterList;
                if (inverters == null) return 0;
                for (int i = 0; i < inverters.Count; i++)
                {
                    var inv = inverters[i];
                    if (inv != null && inv.mNumber == l1Number)
                        return inv.mStrings != null ? inv.mStrings.Count : 0;
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Direct feeder routing is always used.
        /// </summary>
        private static bool ShouldUseUtilityScaleDirectFeederRouting()
        {
            return true;
        }

        /// <summary>
        /// Polish the L1→L2 assignment with pairwise swap moves. Each swap that
        /// lowers the total straight-line CB→assigned-L2 length is applied, so
        /// every L1 stays assigned and each L2 keeps its number of L1s.
        /// </summary>
        private void OptimizeFeederAssignmentBySwaps(Dictionary<int, int> assignments)
        {
            // Fewer than two assigned L1s leave nothing to swap.
            if (assignments == null || assignments.Count < 2) return;
            if (App.gInverterList == null || App.gL2CollectorList == null) return;

            // Distinct drawn L2 centers and an index for each assigned L2.
            var l2Nums = new List<int>();
            var l2Pts = new List<Point2d>();
            var l2Index = new Dictionary<int, int>();
            foreach (var l2 in App.gL2CollectorList)
            {
                // Null entries and repeated L2 numbers are skipped, so each number gets one column
                // index taken from its first entry.
                if (l2 == null || l2Index.ContainsKey(l2.mNumber)) continue;
                l2Index[l2.mNumber] = l2Nums.Count;
                l2Nums.Add(l2.mNumber);
                l2Pts.Add(l2.mInsertPt);
            }
            int n = l2Nums.Count;
            if (n < 2) return;

            var l1Pts = new Dictionary<int, Point2d>();
            foreach (var l1 in App.gInverterList)
            {
                if (l1 != null) l1Pts[l1.mNumber] = l1.mInsertPt;
            }

            var l1Nums = new List<int>(assignments.Keys);
            int m = l1Nums.Count;
            // dist is an m × n table of straight-line distances from each assigned L1 to each L2,
            // using cached insert points; assign holds each L1's L2 column.
            double[][] dist = new double[m][];
            int[] assign = new int[m];
            for (int i = 0; i < m; i++)
            {
                dist[i] = new double[n];
                Point2d p;
                Point2d pt = l1Pts.TryGetValue(l1Nums[i], out p) ? p : Point2d.Origin;
                for (int k = 0; k < n; k++) dist[i][k] = pt.GetDistanceTo(l2Pts[k]);
                int idx;
                assign[i] = l2Index.TryGetValue(assignments[l1Nums[i]], out idx) ? idx : 0;
            }

            // Total straight-line length of the current assignment, in drawing units.
            double Total()
            {
                double s = 0;
                for (int i = 0; i < m; i++) s += dist[i][assign[i]];
                return s;
            }

            double before = Total();
            int maxPasses = 60, passes = 0, swaps = 0;
            bool improved = true;
            // Passes repeat until one makes no swap, capped at 60; each accepted swap strictly
            // lowers the total.
            while (improved && passes < maxPasses)
            {
                improved = false;
                passes++;
                for (int i = 0; i < m; i++)
                {
                    int ci = assign[i];
                    for (int j = i + 1; j < m; j++)
                    {
                        int cj = assign[j];
                        if (cj == ci) continue; // swap would be a no-op
                        // This is the change in total length if i and j trade L2s. For example,
                        // with i at x=0 on an L2 at x=10 and j at x=10 on an L2 at x=0, the total
                        // goes from 10 + 10 = 20 to 0 + 0. So delta = -20 and the swap is taken.
                        double delta = (dist[i][cj] + dist[j][ci]) - (dist[i][ci] + dist[j][cj]);
                        // The small tolerance ignores floating-point ties, so swaps of equal cost
                        // cannot flip back and forth across passes.
                        if (delta < -0.000001)
                        {
                            assign[i] = cj;
                            assign[j] = ci;
                            // ci follows i's new L2, so the rest of the inner loop compares j
                            // against i's current assignment.
                            ci = cj;
                            swaps++;
                            improved = true;
                        }
                    }
                }
            }

            // Swaps only exchange L2s between two L1s, so each L2 column keeps the count it had
            // before the pass.
            for (int i = 0; i < m; i++) assignments[l1Nums[i]] = l2Nums[assign[i]];
            double after = Total();
            mDoc.Editor.WriteMessage(
                $"\n  Feeder assignment optimized: {swaps} swap(s) over {passes} pass(es); " +
                $"total CB->L2 length {before / UtilityPreviewMergeEndpointToleranceDu:F0} ft -> {after / UtilityPreviewMergeEndpointToleranceDu:F0} ft.");
        }

        /// <summary>
        /// Exclude L2 collectors that lie far from every L1 while sitting close
        /// to another collector (stacked blocks away from the array) from
        /// feeder routing.
        /// </summary>
        private void FilterPhantomL2Collectors()
        {
            if (App.gL2CollectorList == null || App.gInverterList == null) return;
            var l2s = App.gL2CollectorList;
            var l1s = App.gInverterList;
            // Needs at least one L1 and four collectors; smaller sets are left untouched.
            if (l1s.Count == 0 || l2s.Count < 4) return;

            // Distance from each collector to its nearest L1. A collector is a
            // candidate only when no L1 lies near it (it floats apart from the
            // field) AND at least one other collector lies close to it (it sits in
            // a stacked cluster rather than alone).
            var nearestL1 = new List<double>();
            foreach (var l2 in l2s)
            {
                double best = double.MaxValue;
                foreach (var l1 in l1s)
                {
                    double d = l2.mInsertPt.GetDistanceTo(l1.mInsertPt);
                    if (d < best) best = d;
                }
                nearestL1.Add(best);
            }

            // Median distance to an L1, used as the field scale; far in DU.
            var sorted = new List<double>(nearestL1);
            sorted.Sort();
            // Index Count / 2 takes the upper middle value for an even count. For example,
            // nearest-L1 distances of 10, 12, 15 and 200 give a median of 15 and a far threshold
            // of 60, so only the collector at 200 is a candidate. The floor of 1.0 stops a zero
            // median from making every nonzero distance far.
            double median = sorted[sorted.Count / 2];
            const double guardMinLengthDu = UtilityPreviewGuideMinLengthDu;
            double farThreshold = Math.Max(median * 4.0, 1.0);

            var phantoms = new List<int>();
            for (int i = 0; i < l2s.Count; i++)
            {
                if (nearestL1[i] <= farThreshold) continue; // belongs to a field

                // Cluster test: another collector sits close to this one.
                bool inCluster = false;
                for (int j = 0; j < l2s.Count && !inCluster; j++)
                {
                    if (j == i) continue;
                    // Other far collectors count too, so two stacked blocks away from the array
                    // mark each other and both are removed.
                    if (l2s[i].mInsertPt.GetDistanceTo(l2s[j].mInsertPt) < guardMinLengthDu)
                        inCluster = true;
                }
                if (inCluster) phantoms.Add(l2s[i].mNumber);
            }
            if (phantoms.Count > 0)
            {
                var phantomSet = new HashSet<int>(phantoms);
                // This edits the shared App.gL2CollectorList in place, so every later step, and
                // anything reading the list afterwards, no longer sees these collectors. Every
                // entry carrying a listed number is removed.
                App.gL2CollectorList.RemoveAll(l2 => l2 != null && phantomSet.Contains(l2.mNumber));
                mDoc.Editor.WriteMessage(
                    $"\n  Phantom-L2 guard: excluded {phantoms.Count} stacked far-from-array block(s) " +
                    $"from feeder routing (INV {string.Join(",", phantoms)}).");
            }
        }
    }
}
