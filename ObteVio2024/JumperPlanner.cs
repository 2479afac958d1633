/*
 * Plans jumper strings that join detached clusters of unstringed panels to a group's main island,
 * then writes them into the group matrices. Plan collects each group's panels with Code 1 and Seq
 * 0, splits them into islands, and gets per-cluster target lengths from JumperLengthPlanner. For
 * each cluster it picks the nearest main/foreign panel pair as a bridge and uses JumperWalker to
 * walk B panels through the foreign cluster and A panels through the main pool. Main panels taken
 * by one jumper are withheld from later jumpers in the same group. ApplyToMatrices then stamps the
 * string numbers onto the panels and recomputes Sequences for the panels still unstringed.
 */
namespace ObteVio
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class JumperPlanner
    {
        /// <summary>
        /// Returns an empty plan when the list is null or a panel dimension is not positive. Groups
        /// with no matrix, fewer than two unstringed panels or a single island are skipped
        /// silently. A failed target search or a missing bridge adds a diagnostic instead of a
        /// string.
        /// </summary>
        public static JumperPlan Plan(
            List<PanelGroupData> pgDataList,
            int panelsPerString,
            double panelWidth,
            double panelHeight,
            Action<string> log = null)
        {
            var plan = new JumperPlan();
            if (pgDataList == null || panelWidth <= 0 || panelHeight <= 0)
                return plan;

            foreach (var pgdata in pgDataList)
            {
                if (pgdata.matrixJson == null) continue;

                // Collect unstringed panels for this group
                var simPanels = new List<AutoFillSimulator.SimPanel>();
                foreach (var row in pgdata.matrixJson.Rows)
                {
                    foreach (var p in row.Panels)
                    {
                        // Code 1 with Seq 0 is the test for an unstringed panel; ApplyToMatrices
                        // uses the same test when it counts what remains.
                        if (p.Code == 1 && p.Seq == 0)
                            simPanels.Add(new AutoFillSimulator.SimPanel(p.Id, p.X, p.Y));
                    }
                }
                // With fewer than two panels there can be no second island to bridge.
                if (simPanels.Count < 2) continue;

                // Find islands
                var islands = SpatialIslandDetector.FindIslands(simPanels, panelWidth, panelHeight);
                // A single island needs no jumper.
                if (islands.Count <= 1) continue;

                // The first island is treated as the main pool and every later island as a foreign
                // cluster, so ci here lines up with Target.ClusterIndex, which is 0-based over the
                // foreign clusters.
                var mainPool = islands[0];
                var foreignClusters = new List<List<AutoFillSimulator.SimPanel>>();
                for (int ci = 1; ci < islands.Count; ci++)
                    foreignClusters.Add(islands[ci]);

                var clusterSizes = foreignClusters.Select(c => c.Count).ToList();
                // The total passed to the length planner counts main and foreign panels together.
                int totalPanels = simPanels.Count;

                // Find targets for each foreign cluster
                var targets = JumperLengthPlanner.Plan(totalPanels, clusterSizes, panelsPerString);
                // Null means the length planner found no total whose leftover main panels form a
                // feasible count.
                if (targets == null || targets.Count == 0)
                {
                    plan.Diagnostics.Add(
                        $"{pgdata.name}: no valid jumper combo for {foreignClusters.Count} islands ({totalPanels} panels)");
                    continue;
                }

                if (log != null)
                    log($"\n  {pgdata.name}: {islands.Count} islands, {foreignClusters.Count} foreign clusters");

                // Track used main panels across all jumpers for this group
                var mainAvailable = new HashSet<string>(mainPool.Select(p => p.Handle));
                // ToDictionary throws on duplicate keys, so the panel handles within a group must
                // be unique.
                var mainLookup = mainPool.ToDictionary(p => p.Handle);

                // Find next auto-string number from existing strings
                int nextJumperNum = 0;
                // Numbering continues after the highest Seq on any panel in the group, whatever
                // its Code; for example, existing strings up to 4 make the first jumper string 5.
                foreach (var row in pgdata.matrixJson.Rows)
                    foreach (var p in row.Panels)
                        if (p.Seq > nextJumperNum) nextJumperNum = p.Seq;

                // Process each foreign cluster
                for (int ci = 0; ci < foreignClusters.Count; ci++)
                {
                    var foreignCluster = foreignClusters[ci];
                    var target = targets.FirstOrDefault(t => t.ClusterIndex == ci);
                    if (target == null) continue;

                    int bCount = foreignCluster.Count;
                    // ACount is the target length minus the cluster size, so the A walk supplies
                    // the rest of the string.
                    int targetA = target.ACount;

                    // Find closest bridge pair
                    var (bridgeMain, bridgeForeign) = FindClosestBridge(
                        mainAvailable, mainLookup, foreignCluster);
                    // Both bridge panels are null when no main panel is left available, for
                    // example after earlier jumpers in this group used them all.
                    if (bridgeMain == null || bridgeForeign == null)
                    {
                        plan.Diagnostics.Add(
                            $"{pgdata.name}: no bridge for cluster {ci} ({bCount} panels)");
                        continue;
                    }

                    // Walk foreign cluster from bridge end
                    var bSequence = JumperWalker.Walk(
                        foreignCluster, bridgeMain, bridgeForeign,
                        bCount, panelWidth, panelHeight);

                    // Walk main pool from bridge end (nearest to foreign cluster)
                    var aSequence = JumperWalker.Walk(
                        mainPool.Where(p => mainAvailable.Contains(p.Handle)).ToList(),
                        bridgeForeign, bridgeMain,
                        targetA, panelWidth, panelHeight);

                    // Build combined jumper sequence
                    // aSequence: walk order from bridge toward away — reverse to get away-first
                    var sequence = new List<string>();
                    // The A walk starts at bridgeMain and moves away from it, so it is added in
                    // reverse. For example, A = [m0 (bridge), m1, m2] and B = [f0 (bridge), f1]
                    // give m2, m1, m0, f0, f1, which puts the two bridge panels next to each
                    // other.
                    for (int ai = aSequence.Count - 1; ai >= 0; ai--)
                        sequence.Add(aSequence[ai].Handle);
                    foreach (var p in bSequence)
                        sequence.Add(p.Handle);

                    // Remove used main panels from available pool
                    foreach (var p in aSequence)
                        mainAvailable.Remove(p.Handle);

                    // Base number plus the strings already planned for this group, plus one; with
                    // a base of 4 and one earlier jumper in the group, this string gets 6. ACount
                    // and BCount record the actual walk lengths, which can fall short of the
                    // targets.
                    int assignedString = nextJumperNum + plan.Strings.Count(
                        s => s.GroupHandle == pgdata.handle) + 1;
                    plan.Strings.Add(new JumperPlan.JumperString
                    {
                        GroupHandle = pgdata.handle,
                        PanelHandles = sequence,
                        ACount = aSequence.Count,
                        BCount = bSequence.Count,
                        StringNumber = assignedString
                    });

                    if (log != null)
                        log($"    Jumper {ci+1}: {aSequence.Count}A + {bSequence.Count}B = {sequence.Count} panels (target {target.TargetLength})");
                }
            }
            return plan;
        }

        /// <summary>
        /// Applies jumper plan to matrices: assigns sequential string numbers
        /// and updates Sequences so remaining unstringed panels fall into proper strings.
        /// </summary>
        public static void ApplyToMatrices(JumperPlan plan,
            List<PanelGroupData> pgDataList, int panelsPerString)
        {
            // Nothing is applied when either input is null.
            if (plan == null || pgDataList == null) return;

            // Apply each jumper string
            var groupByHandle = pgDataList.ToDictionary(pg => pg.handle);
            foreach (var s in plan.Strings)
            {
                if (!groupByHandle.TryGetValue(s.GroupHandle, out var pgdata)) continue;
                if (pgdata.matrixJson == null) continue;

                foreach (var panelHandle in s.PanelHandles)
                {
                    // Handles not found in the matrix are ignored.
                    var panel = pgdata.matrixJson.GetPanel(panelHandle);
                    if (panel != null)
                        panel.Seq = s.StringNumber;
                }
            }

            // Set Sequences so remaining unstringed panels auto-string correctly
            foreach (var pgdata in pgDataList)
            {
                // Only groups that received at least one jumper get new Sequences; all other
                // groups keep theirs unchanged.
                if (!plan.Strings.Any(s => s.GroupHandle == pgdata.handle)) continue;

                // Count unstringed panels
                int unstringed = 0;
                foreach (var row in pgdata.matrixJson.Rows)
                    foreach (var p in row.Panels)
                        if (p.Code == 1 && p.Seq == 0)
                            unstringed++;

                if (unstringed > 0)
                {
                    // The first two rows of the combo, two values each, are flattened in row order
                    // into the four Sequences entries.
                    var combo = BranchCmdCore.StringComboCalculator.StringComboFunc(
                        panelsPerString, unstringed);
                    pgdata.matrixJson.Sequences = new List<int>
                    {
                        combo[0][0], combo[0][1], combo[1][0], combo[1][1]
                    };
                }
                else
                {
                    // With nothing left unstringed, Sequences falls back to P, P-1, 0, 0; for
                    // example, P = 20 gives 20, 19, 0, 0.
                    pgdata.matrixJson.Sequences = new List<int>
                        { panelsPerString, panelsPerString - 1, 0, 0 };
                }
            }
        }

        /// <summary>
        /// Finds the closest main panel and foreign panel to bridge.
        /// </summary>
        private static (AutoFillSimulator.SimPanel mainPanel, AutoFillSimulator.SimPanel foreignPanel)
            FindClosestBridge(
                HashSet<string> mainAvailable,
                Dictionary<string, AutoFillSimulator.SimPanel> mainLookup,
                List<AutoFillSimulator.SimPanel> foreignCluster)
        {
            // Checks every pair of foreign panel and available main panel, comparing squared
            // distances so no square root is needed. The strict comparison keeps the earlier pair
            // on ties. Both results stay null when either set is empty.
            AutoFillSimulator.SimPanel bestMain = null;
            AutoFillSimulator.SimPanel bestForeign = null;
            double bestDist = double.MaxValue;

            foreach (var fp in foreignCluster)
            {
                foreach (var mh in mainAvailable)
                {
                    // The indexer does not fail here because mainAvailable and mainLookup are both
                    // built from the same mainPool.
                    var mp = mainLookup[mh];
                    double dx = mp.X - fp.X, dy = mp.Y - fp.Y;
                    double distSq = dx * dx + dy * dy;
                    if (distSq < bestDist)
                    {
                        bestDist = distSq;
                        bestMain = mp;
                        bestForeign = fp;
                    }
                }
            }
            return (bestMain, bestForeign);
        }
    }
}
