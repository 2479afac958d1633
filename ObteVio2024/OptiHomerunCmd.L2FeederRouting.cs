/*
 * Assigns each combiner (L1) to an L2 collector and draws the feeder cables between them.
 * RouteL2Feeders first refreshes the global inverter and collector lists and drops phantom
 * collectors. It then makes a greedy assignment capped per collector, improves it by pairwise
 * swaps and saves it to the drawing properties. Feeders are drawn by one of three paths:
 * nearest-lane comb feeders when vertical lanes exist, otherwise TrunkRouter output, or straight
 * lines when routing throws or yields nothing. Each routed feeder gets cable XData from
 * BuildAcFeederCableXData, sized from the combiner's string count, module power and a voltage
 * resolved from the collector's inverter model.
 */
using System;
using System.Collections.Generic;

using Autodesk.AutoCAD;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using System.Windows.Forms;
using Newtonsoft.Json;

using Microsoft.Win32;

using ObteVio;
using LeafTelemetry;

namespace ObteVio
{
  public partial class OptiHomerunCmd : AcadCommandBase
  {
        /// <summary>
        /// Lazily resolves the selected optimizer from the DB and caches it for the command pass.
        /// </summary>
        private OptimizerData GetCachedOptimizer(ref OptimizerData cache, ref bool attempted)
        {
            if (attempted) return cache;
            // The flag flips before the lookup, so a failed or empty lookup is not retried in the
            // same pass; later calls return whatever cache holds, null included.
            attempted = true;
            try
            {
                string name = Properties.Settings.Default.OptimizerModel;
                // An empty model setting returns null and leaves cache as it was, while attempted
                // stays true.
                if (string.IsNullOrEmpty(name)) return null;
                cache = DBUtils.GetOptimizerFromDB(name);
            }
            catch
            {
                // Any exception from the settings read or the database lookup is swallowed and
                // treated as no optimizer.
                cache = null;
            }
            return cache;
        }

        /// <summary>
        /// Parse L1 number from circuit label "L1.1/L2.3" → 1.
        /// </summary>
        private static int ParseFeederL1Number(string circuit)
        {
            if (string.IsNullOrEmpty(circuit)) return -1;
            int slash = circuit.IndexOf('/');
            // A label with no slash, or a slash in the first position, yields -1.
            if (slash <= 0) return -1;
            string part = circuit.Substring(0, slash);
            string digits = "";
            // Keeps the first run of digits before the slash and stops at the first non-digit
            // after it. For the label "F12/3" built in RouteL2Feeders, part is "F12" and the
            // result is 12; for "L1.1/L2.3" the dot ends the run and the result is 1.
            for (int i = 0; i < part.Length; i++)
                if (char.IsDigit(part[i])) digits += part[i]; else if (digits.Length > 0) break;
            // No digits, or a run too long for an int, makes TryParse fail and yields -1.
            int n; return int.TryParse(digits, out n) ? n : -1;
        }

        /// <summary>
        /// Parse L2 number from circuit label "L1.1/L2.3" → 3.
        /// </summary>
        private static int ParseFeederL2Number(string circuit)
        {
            if (string.IsNullOrEmpty(circuit)) return -1;
            int slash = circuit.IndexOf('/');
            if (slash < 0 || slash + 1 >= circuit.Length) return -1;
            string part = "";
            // Keeps the first digit run after the slash. "F12/3" gives 3; "L1.1/L2.3" collects
            // "2", stops at the dot and gives 2.
            for (int i = slash + 1; i < circuit.Length; i++)
                if (char.IsDigit(circuit[i])) part += circuit[i]; else if (part.Length > 0) break;
            int n; return int.TryParse(part, out n) ? n : -1;
        }

        /// <summary>
        /// Finds the feeder's AC voltage by trying inverter model names in priority order and
        /// returning the first positive nominal AC voltage the database gives.
        /// </summary>
        private double ResolveAcFeederVoltage(int l2Number, double fallbackVoltage)
        {
            // The order is the collector's own TypeConfig model, the drawing's InverterTypes entry
            // for its TypeKey, the L2 inverter setting, and then the general inverter setting.
            // Blank entries are skipped below, and duplicates only repeat a lookup.
            List<string> modelCandidates = new List<string>();

            try
            {
                // A number of -1 from the parsers matches no collector, which leaves only the two
                // settings candidates.
                Inverter l2 = App.gL2CollectorList?.Find(i => i != null && i.mNumber == l2Number);
                if (l2 != null)
                {
                    if (!string.IsNullOrWhiteSpace(l2.TypeConfig?.ModelName))
                        modelCandidates.Add(l2.TypeConfig.ModelName);

                    if (mDrawingProperties?.Default?.InverterTypes != null &&
                        mDrawingProperties.Default.InverterTypes.TryGetValue(l2.TypeKey, out InverterTypeConfig typeConfig) &&
                        !string.IsNullOrWhiteSpace(typeConfig?.ModelName))
                    {
                        modelCandidates.Add(typeConfig.ModelName);
                    }
                }
            }
            catch { }

            try { modelCandidates.Add(Properties.Settings.Default.L2InverterSelection); } catch { }
            try { modelCandidates.Add(Properties.Settings.Default.InverterSelection); } catch { }

            foreach (string candidate in modelCandidates)
            {
                if (string.IsNullOrWhiteSpace(candidate))
                    continue;

                // A failed lookup or an unparseable voltage moves on to the next candidate instead
                // of failing the call.
                try
                {
                    var dbInv = DBUtils.GetInverterFromDB(candidate);
                    if (TryParseNominalAcVoltage(dbInv?.nominalACVoltage, out double resolved) && resolved > 0)
                        return resolved;
                }
                catch { }
            }

            // Falls back to the caller's voltage when it is positive, and otherwise to
            // DefaultAcFeederVoltageV.
            return fallbackVoltage > 0 ? fallbackVoltage : DefaultAcFeederVoltageV;
        }

        private static bool TryParseNominalAcVoltage(string raw, out double voltage)
        {
            voltage = 0;
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            // Keeps the first run of digits and dots, so "690 VAC" gives 690 and "400/690V" gives
            // 400. A run like "1.2.3" fails to parse and returns false. Invariant culture keeps
            // the dot as the decimal separator whatever the machine locale.
            string digits = "";
            for (int i = 0; i < raw.Length; i++)
            {
                char ch = raw[i];
                if (char.IsDigit(ch) || ch == '.') digits += ch;
                else if (digits.Length > 0) break;
            }

            return double.TryParse(
                digits,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out voltage);
        }

        /// <summary>
        /// Returns the string count of the first combiner with this number. It returns 0 for a
        /// non-positive number, a null list, no match, a combiner with no string list, or any
        /// exception, and BuildAcFeederCableXData treats 0 as unknown.
        /// </summary>
        private static int LookupL1StringCount(int l1Number)
        {
            if (l1Number <= 0)
                return 0;

            try
            {
                List<Inverter> l1Array = App.gInverterList;
                if (l1Array == null)
                    return 0;

                for (int i = 0; i < l1Array.Count; i++)
                {
                    Inverter l1 = l1Array[i];
                    if (l1 != null && l1.mNumber == l1Number)
                        return l1.mStrings != null ? l1.mStrings.Count : 0;
                }
            }
            catch { }

            return 0;
        }

        private static bool ShouldUseUtilityScaleDirectFeederRouting()
        {
            // Returns true unconditionally.
            return true;
        }

        /// <summary>
        /// Improves the combiner-to-collector map in place by exchanging the collectors of two
        /// combiners whenever that shortens total straight-line length. A swap leaves every
        /// collector's load unchanged, so the per-collector cap set in RouteL2Feeders still holds
        /// afterward.
        /// </summary>
        private void OptimizeFeederAssignmentBySwaps(Dictionary<int, int> assignments)
        {
            if (assignments == null || assignments.Count < 2)
                return;
            if (App.gInverterList == null || App.gL2CollectorList == null)
                return;

            // Index each L2 collector by its position in the list.
            List<int> l2Numbers = new List<int>();
            List<Point2d> l2Pts = new List<Point2d>();
            Dictionary<int, int> numberToIdx = new Dictionary<int, int>();
            foreach (Inverter l2 in App.gL2CollectorList)
            {
                // Only the first collector with a given number is kept. assign[] stores indices
                // into l2Numbers and l2Pts, not collector numbers.
                if (l2 != null && !numberToIdx.ContainsKey(l2.mNumber))
                {
                    numberToIdx[l2.mNumber] = l2Numbers.Count;
                    l2Numbers.Add(l2.mNumber);
                    l2Pts.Add(l2.mInsertPt);
                }
            }
            int nL2 = l2Numbers.Count;
            if (nL2 < 2)
                return;

            Dictionary<int, Point2d> cbPos = new Dictionary<int, Point2d>();
            foreach (Inverter inv in App.gInverterList)
            {
                if (inv != null)
                    cbPos[inv.mNumber] = inv.mInsertPt;
            }

            List<int> cbList = new List<int>(assignments.Keys);
            int n = cbList.Count;
            double[][] dist = new double[n][];
            int[] assign = new int[n];
            double Total()
            {
                double s = 0.0;
                for (int i = 0; i < n; i++)
                    s += dist[i][assign[i]];
                return s;
            }

            for (int i = 0; i < n; i++)
            {
                dist[i] = new double[nL2];
                // A combiner with no known position is measured from the origin.
                Point2d cp = cbPos.TryGetValue(cbList[i], out Point2d p) ? p : new Point2d(0, 0);
                for (int j = 0; j < nL2; j++)
                    dist[i][j] = cp.GetDistanceTo(l2Pts[j]);
                int curIdx;
                // An assignment naming a collector that is not in the list starts at index 0, and
                // the write-back below stores it as the first collector's number.
                assign[i] = numberToIdx.TryGetValue(assignments[cbList[i]], out curIdx) ? curIdx : 0;
            }

            double before = Total();
            int passes = 0;
            int swaps = 0;
            bool improved = true;
            // Stops once a full pass makes no swap, or after 60 passes.
            while (improved && passes < 60)
            {
                improved = false;
                passes++;
                for (int a = 0; a < n; a++)
                {
                    int ca = assign[a];
                    for (int b = a + 1; b < n; b++)
                    {
                        int cb = assign[b];
                        if (cb == ca)
                            continue;
                        // Delta is the change in total length if a and b exchange collectors.
                        // Example: a at x=0 on a collector at x=100 and b at x=100 on a collector
                        // at x=0 cost 100+100; swapped they cost 0+0, so delta is -200 and the
                        // swap is taken.
                        double delta = dist[a][cb] + dist[b][ca] - (dist[a][ca] + dist[b][cb]);
                        // The small negative tolerance ignores rounding-level gains, so two
                        // equal-cost combiners cannot keep swapping back and forth.
                        if (delta < -1e-6)
                        {
                            assign[a] = cb;
                            assign[b] = ca;
                            // ca follows the swap, so the rest of this inner loop compares against
                            // a's new collector.
                            ca = cb;
                            swaps++;
                            improved = true;
                        }
                    }
                }
            }
            for (int i = 0; i < n; i++)
                assignments[cbList[i]] = l2Numbers[assign[i]];

            double after = Total();
            // Both totals are divided by UtilityPreviewMergeEndpointToleranceDu, the same divisor
            // RouteL2Feeders uses to report polyline lengths in feet.
            mDoc.Editor.WriteMessage(
                $"\n  Feeder assignment optimized: {swaps} swap(s) over {passes} pass(es); " +
                $"total CB->L2 length {before / UtilityPreviewMergeEndpointToleranceDu:F0} ft -> {after / UtilityPreviewMergeEndpointToleranceDu:F0} ft.");
        }

        /// <summary>
        /// PHANTOM-L2 GUARD: drop stale/orphan L2 collector INSERTs that are
        /// stacked far from the array footprint (e.g. a leftover block left
        /// over a combiner from a prior layout).
        /// </summary>
        private void FilterPhantomL2Collectors()
        {
            // This method changes App.gL2CollectorList, so it must run after the globals are
            // refreshed and before any count or assignment reads the list. It needs at least one
            // combiner and four collectors.
            if (App.gL2CollectorList == null || App.gInverterList == null) return;
            List<Inverter> l2Collectors = App.gL2CollectorList;
            List<Inverter> l1 = App.gInverterList;
            if (l1.Count == 0 || l2Collectors.Count < 4) return;

            // Per-collector nearest-L1 distance.
            List<double> nearest = new List<double>();
            foreach (Inverter g in l2Collectors)
            {
                double mn = double.MaxValue;
                foreach (Inverter a in l1)
                {
                    double d = g.mInsertPt.GetDistanceTo(a.mInsertPt);
                    if (d < mn) mn = d;
                }
                nearest.Add(mn);
            }
            // Median distance times a margin.
            List<double> sorted = new List<double>(nearest);
            sorted.Sort();
            // Median nearest-L1 distance times 4, floored at 1. Example: medians of 50 give a
            // threshold of 200; a collector 300 from every combiner is a candidate. The
            // l2Collectors.Count < 4 guard above keeps the median meaningful.
            double threshold = Math.Max(sorted[sorted.Count / 2] * 4.0, 1.0);

            // A far collector is dropped only when it is stacked near another collector.
            List<int> dropped = new List<int>();
            for (int i = 0; i < l2Collectors.Count; i++)
            {
                // Any collector within the threshold of some combiner is kept.
                if (nearest[i] <= threshold) continue;
                bool hasSibling = false;
                for (int j = 0; j < l2Collectors.Count && !hasSibling; j++)
                {
                    if (j == i) continue;
                    // A far collector with no other collector within
                    // UtilityPreviewGuideMinLengthDu is kept. When two far collectors sit that
                    // close to each other, both are dropped.
                    if (l2Collectors[i].mInsertPt.GetDistanceTo(l2Collectors[j].mInsertPt)
                        < UtilityPreviewGuideMinLengthDu) hasSibling = true;
                }
                if (!hasSibling) continue;
                dropped.Add(l2Collectors[i].mNumber);
            }
            if (dropped.Count > 0)
            {
                HashSet<int> drop = new HashSet<int>(dropped);
                // Removal goes by number, so every entry sharing a dropped number leaves the list.
                App.gL2CollectorList.RemoveAll(l2 => l2 != null && drop.Contains(l2.mNumber));
                mDoc.Editor.WriteMessage(
                    $"\n  Phantom-L2 guard: excluded {dropped.Count} stacked far-from-array block(s) from feeder routing (INV {string.Join(",", dropped)}).");
            }
        }

        /// <summary>
        /// Runs the whole pass. The assignment is computed and saved before drawing, and exactly
        /// one drawing path runs.
        /// </summary>
        public void RouteL2Feeders()
        {
            // A refusal of the stored defaults only disables cable sizing later; it does not stop
            // routing.
            StoredDefaultsResult storedDefaults = ResolveStoredCableSizingDefaults();
            mDoc.Editor.WriteMessage("\n\n--- L2 Feeder Routing ---");

            /* Refresh globals from drawing (source of truth). */
            App.gDocumentEventHandler?.GetAllInverters(mDoc);
            // The filter runs before the counts below, so phantom collectors take no share of the
            // cap.
            FilterPhantomL2Collectors();

            DrawingProperties dp = new DrawingProperties();
            Dictionary<int, int> assignments = new Dictionary<int, int>();

            int L1Count = App.gInverterList?.Count ?? 0;
            int L2Count = App.gL2CollectorList?.Count ?? 0;
            // Ceiling division: 10 combiners over 3 collectors gives (10+2)/3 = 4 per collector.
            // With no collectors the cap is L1Count, and the assignment loop below places nothing.
            // A positive user setting can only lower the cap.
            int maxPerL2 = L2Count > 0 ? (L1Count + L2Count - 1) / L2Count : L1Count;
            int userMax = Properties.Settings.Default.L1CollectorsPerL2;
            int maxAllowed = maxPerL2;
            if (userMax > 0 && userMax < maxPerL2) maxAllowed = userMax;

            mDoc.Editor.WriteMessage($"\n  {L1Count} L1(s), {L2Count} L2(s), max {maxAllowed} L1(s) per L2.");

            /* Debug: show what we have. */
            if (App.gInverterList != null)
                foreach (Inverter l1 in App.gInverterList)
                    mDoc.Editor.WriteMessage($"\n  L1 #{l1.mNumber} ({l1.DisplayName}) IsL2={l1.IsL2} at ({l1.mInsertPt.X:F0},{l1.mInsertPt.Y:F0})");
            if (App.gL2CollectorList != null)
                foreach (Inverter l2 in App.gL2CollectorList)
                    mDoc.Editor.WriteMessage($"\n  L2 #{l2.mNumber} ({l2.DisplayName}) at ({l2.mInsertPt.X:F0},{l2.mInsertPt.Y:F0})");

            /* Compute assignments. */
            List<Inverter> cbList = new List<Inverter>();
            foreach (Inverter l1 in App.gInverterList)
                cbList.Add(l1);
            // Combiners closest to any collector come first, so they claim capacity before distant
            // ones take what is left. The comparer recomputes those distances on every comparison.
            cbList.Sort((a, b) => {
                double minA = double.MaxValue, minB = double.MaxValue;
                foreach (Inverter l2 in App.gL2CollectorList) {
                    double da = a.mInsertPt.GetDistanceTo(l2.mInsertPt); if (da < minA) minA = da;
                    double db = b.mInsertPt.GetDistanceTo(l2.mInsertPt); if (db < minB) minB = db;
                }
                return minA.CompareTo(minB);
            });

            int newAssignments = 0;

            Dictionary<int, int> l2Cnt = new Dictionary<int, int>();
            foreach (Inverter l2 in App.gL2CollectorList) l2Cnt[l2.mNumber] = 0;

            foreach (Inverter l1 in cbList)
            {
                double minDist = double.MaxValue;
                Inverter selected = null;

                foreach (Inverter l2 in App.gL2CollectorList)
                {
                    // Collectors that have reached the cap are not candidates.
                    if (l2Cnt[l2.mNumber] >= maxAllowed) continue;
                    double dist = l1.mInsertPt.GetDistanceTo(l2.mInsertPt);

                    /* CROSSING PENALTY: when another L2 lies roughly on the way
                     * to this L2 (the detour through it is within 10% of the
                     * direct distance), penalize this L2 by a factor of 3. */
                    foreach (Inverter other in App.gL2CollectorList)
                    {
                        if (other.mNumber == l2.mNumber) continue;
                        double detourPeer = l1.mInsertPt.GetDistanceTo(other.mInsertPt)
                                          + other.mInsertPt.GetDistanceTo(l2.mInsertPt);
                        // The detour is never shorter than the direct path, so being within 10% of
                        // it means the other collector lies near the straight line. Example:
                        // direct 100, via the other 60 + 45 = 105, which is at most 110, so the
                        // cost becomes 300. At most one penalty applies, however many peers
                        // qualify.
                        if (detourPeer > dist * 1.10) continue; // not a detour
                        dist *= 3.0; // trailing detour
                        break;
                    }

                    if (dist < minDist) { minDist = dist; selected = l2; }
                }

                // When every collector is at the cap, the first least-loaded one takes the
                // combiner, so loads can exceed maxAllowed. minDist stays at double.MaxValue in
                // that case.
                if (selected == null)
                {
                    int minCnt = int.MaxValue;
                    foreach (Inverter l2 in App.gL2CollectorList)
                        if (l2Cnt[l2.mNumber] < minCnt) { minCnt = l2Cnt[l2.mNumber]; selected = l2; }
                }

                if (selected != null)
                {
                    assignments[l1.mNumber] = selected.mNumber;
                    l2Cnt[selected.mNumber]++;
                    mDoc.Editor.WriteMessage($"\n  CB {l1.mNumber} → INV {selected.mNumber} (cost: {minDist:F0})");
                    // Counts every combiner placed in this pass.
                    newAssignments++;
                }
            }

            /* Improve the assignment by pairwise swaps that shorten total CB->L2 length. */
            OptimizeFeederAssignmentBySwaps(assignments);

            /* Per-L2 assignment counts. */
            foreach (Inverter l2 in App.gL2CollectorList)
            {
                // These counts are taken after the swaps, so they can differ from the greedy log
                // lines above.
                int cnt = 0;
                foreach (var kvp in assignments) if (kvp.Value == l2.mNumber) cnt++;
                mDoc.Editor.WriteMessage($"\n  L2 #{l2.mNumber}: {cnt} L1(s) assigned");
            }

            /* Save only when changed. */
            if (newAssignments > 0)
            {
                // The whole map, swap changes included, replaces the stored assignments. It is
                // saved before any drawing, so it persists even when routing later falls back.
                dp.Default.L1ToL2Assignments = assignments;
                dp.Save();
                mDoc.Editor.WriteMessage($"\n{newAssignments} new combiner box assignment(s) saved.");
            }

            // With no assignment, nothing is drawn or sized.
            if (assignments.Count == 0) { mDoc.Editor.WriteMessage("\nNo L1-to-L2 assignments could be made."); return; }

            /* When the stored cable-sizing defaults were refused, feeder sizing is skipped. */
            double modulePowerWatts = ResolveProjectModulePowerWatts(400.0);
            // A null service makes BuildAcFeederCableXData return unsized circuit data.
            ObteVio.CableSizing.ProjectCableSizingService feederSizingService =
                storedDefaults.Refusal == null
                    ? new ObteVio.CableSizing.ProjectCableSizingService(storedDefaults.Defaults)
                    : null;

            /* Adopt existing electrical utility feeders; their circuits are not drawn again. */
            HashSet<string> dedicatedOutAhandles = AdoptExistingElectricalUtilityFeeders(
                assignments, modulePowerWatts, feederSizingService);

            /* NEAREST-LANE COMB FEEDERS: derive vertical land lanes and attach each
             * combiner to its nearest lane. Falls back to the routed feeders below
             * when no lanes can be derived. */
            List<double> verticalLaneXs;
            // Lane derivation runs in its own transaction, committed before any drawing.
            using (Transaction laneTr = mDb.TransactionManager.StartTransaction())
            {
                verticalLaneXs = DeriveVerticalLaneXs(laneTr);
                laneTr.Commit();
            }
            if (verticalLaneXs.Count > 0)
            {
                mDoc.Editor.WriteMessage(
                    $"\n  Nearest-lane comb feeder routing: {verticalLaneXs.Count} vertical land " +
                    $"lane(s) for {assignments.Count} combiner assignment(s).");
                DrawNearestLaneCombFeeders(assignments, verticalLaneXs, dedicatedOutAhandles);
                // Returning here means TrunkRouter runs only when no vertical lane was derived.
                return;
            }
            mDoc.Editor.WriteMessage(
                "\n  No vertical land lanes derived; falling back to legacy feeder routing.");

            /* Route using TrunkRouter. */
            TrunkRouter router = new TrunkRouter(0.2617993877991494);
            router.DispersedMode = true;
            router.DirectPathMode = true;
            int routedFeederCount = 0;    // feeder paths created

            /* Map: cbNumber → actual L2 number (for display). */
            Dictionary<int, int> l2NumberMap = new Dictionary<int, int>();

            // The document lock spans both transactions and the fallbacks.
            using (mDoc.LockDocument())
            {
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    /* Resolve current block positions. */
                    Dictionary<int, Point2d> l1Pos = new Dictionary<int, Point2d>();
                    Dictionary<int, Point2d> l2Pos = new Dictionary<int, Point2d>();

                    foreach (Inverter l1 in App.gInverterList)
                    {
                        try
                        {
                            // The live block position is preferred; a missing object, a non-block
                            // object or a read failure falls back to the cached mInsertPt.
                            BlockReference br = (l1 == null ? null : tr.GetObject(l1.mId, OpenMode.ForRead)) as BlockReference;
                            l1Pos[l1.mNumber] = br != null ? br.Position.as2d() : l1.mInsertPt;
                        }
                        catch { l1Pos[l1.mNumber] = l1.mInsertPt; }
                    }
                    foreach (Inverter l2 in App.gL2CollectorList)
                    {
                        try
                        {
                            BlockReference br = (l2 == null ? null : tr.GetObject(l2.mId, OpenMode.ForRead)) as BlockReference;
                            l2Pos[l2.mNumber] = br != null ? br.Position.as2d() : l2.mInsertPt;
                        }
                        catch { l2Pos[l2.mNumber] = l2.mInsertPt; }
                    }

                    /* Add strings. */
                    foreach (var kvp in assignments)
                    {
                        int l1Num = kvp.Key;
                        int l2Num = kvp.Value;
                        // An assignment whose combiner or collector has no position gets no
                        // feeder.
                        if (!l1Pos.ContainsKey(l1Num) || !l2Pos.ContainsKey(l2Num)) continue;

                        Inverter l1 = App.gInverterList.Find(i => i.mNumber == l1Num);
                        if (l1 == null) continue;

                        Point2d from = l1Pos[l1Num];
                        Point2d to   = l2Pos[l2Num];

                        /* Use 10000 + L1 number as a unique string number to avoid collision with real strings. */
                        int syntheticNum = 10000 + l1Num;
                        l2NumberMap[syntheticNum] = l2Num; /* remember the real L2 for this synthetic string. */
                        // The label "F{l1}/{l2}" is what ParseFeederL1Number reads back when the
                        // XData is written.
                        router.AddStringEndpoints(from, from, to, syntheticNum, l1.mHandle,
                            "", $"F{l1Num}/{l2Num}");
                    }

                    /* Panel group outlines are obstacles for the router. */
                    try
                    {
                        int panelBreakCount = 0;
                        // Panel groups are read through a BranchCmd instance. Any failure only
                        // logs a warning, and routing continues without those obstacles.
                        BranchCmd panelBreakAdapter = new BranchCmd(false);
                        List<PanelGroupData> panelGroups = panelBreakAdapter.GetPanelGroupData(tr);
                        foreach (PanelGroupData pgd in panelGroups)
                        {
                            if (pgd == null) continue;
                            foreach (Polyline outline in pgd.GetPolylineOutlines(tr))
                            {
                                // Outlines with fewer than three vertices enclose no area and are
                                // ignored.
                                if (outline.NumberOfVertices < 3) continue;
                                List<Point2d> pts = new List<Point2d>();
                                for (int v = 0; v < outline.NumberOfVertices; v++)
                                    pts.Add(outline.GetPoint2dAt(v));
                                router.AddPanelGroupBoundary(pts);
                                panelBreakCount++;
                            }
                        }
                        mDoc.Editor.WriteMessage(
                            $"\n  Loaded {panelBreakCount} panel group boundary(ies) for obstacle avoidance.");
                    }
                    catch (System.Exception pgEx)
                    {
                        mDoc.Editor.WriteMessage($"\n  Warning: could not load panel groups: {pgEx.Message}");
                    }

                    // Existing EU/trench corridors are loaded into the router in the same read
                    // transaction.
                    int loadedCorridorCount = LoadPreferredElectricalCorridors(router, tr);
                    if (loadedCorridorCount > 0)
                    {
                        mDoc.Editor.WriteMessage(
                            $"\n  Loaded {loadedCorridorCount} existing EU/trench corridor(s) for feeder routing.");
                    }

                    // The transaction holds only reads and router setup; ComputeRouting runs after
                    // it is committed.
                    tr.Commit();
                }

                HomerunSolution result;
                try
                {
                    result = router.ComputeRouting();
                }
                catch (System.Exception ex)
                {
                    mDoc.Editor.WriteMessage($"\nFeeder routing failed: {ex.Message}. Falling back to straight lines.");
                    DrawStraightLineFeeders(assignments, dedicatedOutAhandles);
                    return;
                }

                // An empty result falls back to straight lines just as an exception does.
                if (result == null || result.Trunks.Count == 0)
                {
                    mDoc.Editor.WriteMessage("\nNo routed feeders produced. Falling back to straight lines.");
                    DrawStraightLineFeeders(assignments, dedicatedOutAhandles);
                    return;
                }

                // The application is registered and the "Feeder" layer (color 6) resolved before
                // the write transaction that attaches XData to the new polylines.
                RegisterApp(mDb);
                ObjectId feederLayerId = GetLayer(mDb, "Feeder", 6);

                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    BlockTable msTrFeeder = (BlockTable)tr.GetObject(
                        mDb.BlockTableId, OpenMode.ForRead);
                    // mModelSpace is set to the writable model space before the AddPolyline calls
                    // below.
                    mModelSpace = (BlockTableRecord)tr.GetObject(
                        msTrFeeder[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                    // The set is seeded with the adopted circuits and compared case-insensitively,
                    // so adopted feeders are not drawn again and each circuit label is drawn at
                    // most once.
                    HashSet<string> alreadyWritten = new HashSet<string>(dedicatedOutAhandles, StringComparer.OrdinalIgnoreCase);
                    foreach (TrunkSegment trunk in result.Trunks)
                    {
                        if (trunk.Points == null || trunk.Points.Count < 2) continue;
                        if (trunk.EndpointData == null) continue;
                        if (alreadyWritten.Contains(trunk.EndpointData.Circuit)) continue;
                        alreadyWritten.Add(trunk.EndpointData.Circuit);

                        Polyline pl = AddPolyline(tr, trunk.Points, feederLayerId, 6, false);

                        /* Decode synthetic string number back to the real L2 number. */
                        int realL2Num = l2NumberMap.ContainsKey(trunk.EndpointData.InverterNumber)
                            ? l2NumberMap[trunk.EndpointData.InverterNumber]
                            : trunk.EndpointData.InverterNumber;

                        // The collector handle stays empty when the decoded number matches no
                        // collector.
                        string l2Handle = "";
                        Inverter l2 = App.gL2CollectorList.Find(i => i.mNumber == realL2Num);
                        if (l2 != null) l2Handle = l2.mHandle;

                        // Polyline length in drawing units divided by this factor gives feet.
                        double lengthInFeet = pl.Length / UtilityPreviewMergeEndpointToleranceDu;
                        int l1Nr = ParseFeederL1Number(trunk.EndpointData.Circuit);
                        CableXData circuitData = BuildAcFeederCableXData(
                            l1Nr, realL2Num, trunk.EndpointData.StringHandle,
                            l2Handle, trunk.EndpointData.Circuit, lengthInFeet, modulePowerWatts, feederSizingService);
                        // XData is attached only when the built data reports itself valid;
                        // otherwise the polyline is left without it.
                        if (circuitData.mValid)
                            pl.XData = circuitData.BuildResultBuffer();

                        mDoc.Editor.WriteMessage($"\n  Feeder: {trunk.EndpointData.Circuit} ({lengthInFeet:F1} ft, {trunk.Points.Count} vertices)");
                        routedFeederCount++;
                    }
                    tr.Commit();
                }
            }
            mDoc.Editor.WriteMessage($"\n{routedFeederCount} feeder cable(s) routed.");
        }

        /// <summary>
        /// Builds feeder XData from the circuit label and the two handles, and adds a cable size
        /// only when sizing is possible.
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
            CableXData circuitData = new CableXData(
                AppConstants.Feeder,
                circuit,
                l1Handle ?? "",
                l2Handle ?? "",
                "");

            // With no service, a non-positive length or a refusal, the unsized data is returned.
            if (sizingService == null || lengthFt <= 0 || CableSizingRefused())
                return circuitData;

            int stringCount = LookupL1StringCount(l1Number);
            // An unknown combiner string count defaults to 16, and so does a non-positive
            // panels-per-string setting below.
            if (stringCount <= 0)
                stringCount = 16;

            int panelsPerString = Properties.Settings.Default.NumPanelsInSequence;
            if (panelsPerString <= 0)
                panelsPerString = 16;

            // The voltage comes from the collector's inverter model, falling back to
            // DefaultAcFeederVoltageV.
            double inputVoltage = ResolveAcFeederVoltage(l2Number, DefaultAcFeederVoltageV);
            // Power is strings × panels × module watts. Example: 20 × 28 × 400 W = 224,000 W goes
            // into the three-phase current calculation with the default power factor.
            double currentA = this.CalculateThreePhaseCurrentA(
                stringCount * panelsPerString * modulePmaxW,
                inputVoltage,
                DefaultAcFeederPowerFactor);

            ObteVio.CableSizing.CableSizingPick pick = sizingService.SizeAcFeeder(
                lengthFt,
                currentA,
                inputVoltage,
                3,
                DefaultAcFeederPowerFactor);

            // Only a successful pick records the gauge and length; otherwise the unsized data is
            // still returned.
            if (pick.Success)
                circuitData.SetSizing(pick.GaugeLabel, lengthFt);

            return circuitData;
        }
    }
}
