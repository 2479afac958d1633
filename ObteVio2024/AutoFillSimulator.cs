/*
 * Plans how panels move between groups so that each group's panel count becomes one that
 * PanelGroupTradeCalculator.IsFeasibleCount accepts for the configured panels per string.
 * Feasibility, best quality and nearest feasible count are precomputed per count, so later checks
 * are array lookups. Simulate runs four strategies in turn on the same group objects, restoring
 * the original panels between runs. It keeps the valid plans, falls back to a cascade run when
 * none is valid, ranks the candidates, replays the winner onto the groups and returns it.
 * SimulateZonePartitioned splits groups by zone and gives each zone its own simulator, so no trade
 * crosses a zone.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio
{
    public partial class AutoFillSimulator
    {
        public Strategy ActiveStrategy { get; set; }

        /// <summary>Recalculate plan.TotalMoved from corrections and trades. Call after any correction changes.</summary>
        public void Revalidate(SimPlan plan)
        {
            // A null plan is left untouched rather than raising an error.
            if (plan == null) return;
            Validate(plan);
            // Missing trade or correction lists count as zero, so the total is the trade counts
            // plus the panel handles listed in each correction.
            plan.TotalMoved = (plan.Trades?.Sum(t => t.Count) ?? 0) + (plan.Corrections?.Sum(c => c.PanelHandles.Count) ?? 0);
        }
        /// <summary>
        /// Panels per string; every feasibility and quality value in the tables is computed against
        /// this value.
        /// </summary>
        private readonly int _n;
        /// <summary>
        /// Set only while the cascade fallback in Simulate re-runs row planning, and cleared right
        /// after, so every other run starts with it off.
        /// </summary>
        private bool _allowCascade = false;
        /// <summary>
        /// Overwritten on each SimulateZonePartitioned call and copied into each per-zone
        /// simulator.
        /// </summary>
        private bool _groundMode = false;

        // Precomputed feasibility table: _validCount[k] = whether count k is achievable
        private bool[] _validCount;
        // Best achievable quality for each count
        private int[] _bestQuality;
        // Nearest valid count for each count
        private int[] _nearestValid;

        public AutoFillSimulator(int panelsPerString)
        {
            _n = panelsPerString;
            // Covers counts 0 to 2000; Simulate and SimulateSingle rebuild larger tables when a
            // group's original count plus five strings would exceed this.
            PrecomputeTables(2000); // up to 2000 panels per group
        }

        /// <summary>
        /// Rebuilds all three tables from scratch for counts 0 to maxCount, so a call with a larger
        /// bound replaces the earlier tables rather than extending them.
        /// </summary>
        private void PrecomputeTables(int maxCount)
        {
            _validCount = new bool[maxCount + 1];
            _bestQuality = new int[maxCount + 1];
            _nearestValid = new int[maxCount + 1];

            for (int c = 0; c <= maxCount; c++)
            {
                _validCount[c] = PanelGroupTradeCalculator.IsFeasibleCount(_n, c);
                int best = int.MaxValue;
                if (_validCount[c])
                {
                    // Ceiling division gives the most rows a count could fill: with _n = 10 and c
                    // = 25, maxRows is 3.
                    int maxRows = (c + _n - 1) / _n;
                    for (int rows = 1; rows <= maxRows; rows++)
                    {
                        int longMin = Math.Max(_n - 2, 1);
                        int longMax = _n;
                        // Skips row counts that cannot hold c when each row has between _n - 2 and
                        // _n panels: for c = 25 and _n = 10, 1 and 2 rows are skipped and only 3
                        // rows remain.
                        if (rows * longMin > c || c > rows * longMax) continue;
                        // Quality scores how far rows fall short of full length, and lower is
                        // better. For c = 25 and 3 rows, excess is 1, midLongs 0, odd 1, mids 2,
                        // so q = 5. For c = 30 and 3 rows, excess is 6, midLongs 3, odd 0, mids 0,
                        // so q = 0.
                        int excess = c - rows * (_n - 2);
                        int midLongs = excess / 2;
                        int odd = excess % 2;
                        int mids = rows - midLongs - odd;
                        int q = odd + 2 * mids;
                        if (q < best) best = q;
                    }
                }
                // 9999 marks counts with no usable row split, including every infeasible count and
                // count 0, since maxRows is 0 there and the loop never runs.
                _bestQuality[c] = best == int.MaxValue ? 9999 : best;
            }

            // Nearest valid count
            for (int c = 0; c <= maxCount; c++)
            {
                if (_validCount[c]) { _nearestValid[c] = c; continue; }
                // Searches outward up to one string length, trying the lower neighbour before the
                // upper one at each distance. So if 20 and 22 were both feasible and 21 were not,
                // 21 maps to 20. A count with nothing feasible within _n keeps the array default
                // of 0.
                for (int d = 1; d <= _n; d++)
                {
                    if (c - d >= 0 && _validCount[c - d]) { _nearestValid[c] = c - d; break; }
                    if (c + d <= maxCount && _validCount[c + d]) { _nearestValid[c] = c + d; break; }
                }
            }
        }

        /// <summary>Fast O(1) validity check</summary>
        private bool IsValid(int count) => count >= 0 && count < _validCount.Length && _validCount[count];

        /// <summary>Fast O(1) quality lookup</summary>
        private int Quality(int count) => count >= 0 && count < _bestQuality.Length ? _bestQuality[count] : 9999;

        /// <summary>Fast O(1) nearest valid</summary>
        private int NearestValid(int count) => count >= 0 && count < _nearestValid.Length ? _nearestValid[count] : count;

        /// <summary>
        /// Simulate auto-fill for a single row. Runs ALL strategies and returns the best result.
        /// </summary>
        public SimPlan Simulate(List<SimGroup> groups)
        {
            SimPlan best = null;
            // This object is the one returned: it first collects the ResidueMatching trades, and
            // later its fields are overwritten with the chosen plan's results.
            var rmPlan = new SimPlan { Phase = "initial", Groups = groups };

            // Ensure tables cover the max count across all groups
            int maxGroupSize = groups.Max(g => g.OriginalCount) + _n * 5;
            // Tables are rebuilt only when the largest original count plus five strings would fall
            // outside them. groups must be non-empty because Max throws InvalidOperationException
            // on an empty sequence.
            if (maxGroupSize >= _validCount.Length) PrecomputeTables(maxGroupSize);

            // Build grids for 2D topology-aware corrections
            foreach (var g in groups) if (g.Grid == null) g.BuildGrid();

            // ---- Strategy 1: SimulatedAnnealing with ONE corrections pass ----
            AssignRows(groups);
            // Each strategy plans against the same SimGroup objects, so ResetGroups must run
            // between strategies to undo the panel moves of the previous one.
            var saPlan = new SimPlan { Phase = "SimulatedAnnealing", Groups = groups };
            PlanWithSimulatedAnnealing(groups, saPlan);
            RunCorrections(saPlan);
            Validate(saPlan);
            saPlan.TotalMoved = saPlan.Trades.Sum(t => t.Count) + saPlan.Corrections.Sum(c => c.PanelHandles.Count);
            ResetGroups(groups);

            // ---- Strategy 2: ResidueMatching with ONE corrections pass ----
            foreach (var row in groups.GroupBy(g => g.Row).OrderBy(r => r.Key))
            {
                // AssignRows is not called again here; the rows come from the call before strategy
                // 1, because ResetGroups leaves Row unchanged.
                var rowGroups = row.OrderBy(g => g.CentroidX).ToList();
                PlanRowTrades(rowGroups, rmPlan);
            }
            RunCorrections(rmPlan);
            Validate(rmPlan);
            rmPlan.TotalMoved = rmPlan.Trades.Sum(t => t.Count) + rmPlan.Corrections.Sum(c => c.PanelHandles.Count);
            ResetGroups(groups);

            // ---- Strategy 3: BalanceSweep (left-to-right pair balancing) ----
            var bsPlan = new SimPlan { Phase = "BalanceSweep", Groups = groups };
            AssignRows(groups);
            foreach (var row in groups.GroupBy(g => g.Row).OrderBy(r => r.Key))
            {
                var rowGroups = row.OrderBy(g => g.CentroidX).ToList();
                // Targets for the row are set here, and the sweep below then replaces each
                // right-hand neighbour's target as it goes.
                AssignRowTargets(rowGroups);

                // Left-to-right balance sweep
                for (int i = 0; i < rowGroups.Count; i++)
                {
                    var src = rowGroups[i];
                    // A positive flow means the group is short of its target and takes from its
                    // right neighbour; a negative flow means it has too many and passes the excess
                    // to the neighbour. In both branches the short group is the first argument to
                    // TakePanels.
                    int flow = src.Target - src.CurrentCount;
                    if (flow == 0) continue;

                    if (i + 1 < rowGroups.Count)
                    {
                        if (flow > 0)
                        {
                            var next = rowGroups[i + 1];
                            // Moves no more than the neighbour holds: a group with target 20 and
                            // count 17 has flow 3 and asks for 3 panels from the next group.
                            int take = Math.Min(flow, next.CurrentCount);
                            if (take > 0)
                            {
                                var t = TakePanels(src, next, take);
                                if (t != null) bsPlan.Trades.Add(t);
                            }
                            // The neighbour's target becomes the feasible count nearest its new
                            // count, so any leftover imbalance is carried one group to the right.
                            // The last group in a row has no neighbour, and its imbalance stays.
                            next.Target = NearestValid(next.CurrentCount);
                        }
                        else
                        {
                            var next = rowGroups[i + 1];
                            // Gives no more than the source holds, which keeps the source count
                            // from going below zero.
                            int give = Math.Min(-flow, src.CurrentCount);
                            if (give > 0)
                            {
                                var t = TakePanels(next, src, give);
                                if (t != null) bsPlan.Trades.Add(t);
                            }
                            next.Target = NearestValid(next.CurrentCount);
                        }
                    }
                }
            }
            RunCorrections(bsPlan);
            Validate(bsPlan);
            bsPlan.TotalMoved = bsPlan.Trades.Sum(t => t.Count) + bsPlan.Corrections.Sum(c => c.PanelHandles.Count);
            ResetGroups(groups);

            // ---- Strategy 4: Greedy2Opt ----
            var goPlan = new SimPlan { Phase = "Greedy2Opt", Groups = groups };
            AssignRows(groups);
            PlanWithGreedy2Opt(groups, goPlan);
            RunCorrections(goPlan);
            Validate(goPlan);
            // No ResetGroups follows this strategy, so the groups still hold the Greedy2Opt state
            // until the replay below resets them.
            goPlan.TotalMoved = goPlan.Trades.Sum(t => t.Count) + goPlan.Corrections.Sum(c => c.PanelHandles.Count);

            // ---- Only valid plans are candidates ----
            var candidates = new List<SimPlan>();
            // Only plans whose Validate run marked them valid become candidates.
            if (saPlan.Valid) candidates.Add(saPlan);
            if (rmPlan.Valid) candidates.Add(rmPlan);
            if (bsPlan.Valid) candidates.Add(bsPlan);
            if (goPlan.Valid) candidates.Add(goPlan);

            // ---- Cascade fallback: if no valid solution found, allow cascade trades as last resort ----
            if (candidates.Count == 0)
            {
                // Re-run ResidueMatching with cascade enabled
                _allowCascade = true;
                // Restores the original panels after Greedy2Opt and recomputes rows before the
                // cascade run.
                ResetGroups(groups);
                AssignRows(groups);
                var cascadePlan = new SimPlan { Phase = "Cascade", Groups = groups };
                foreach (var row in groups.GroupBy(g => g.Row).OrderBy(r => r.Key))
                {
                    var rowGroups = row.OrderBy(g => g.CentroidX).ToList();
                    PlanRowTrades(rowGroups, cascadePlan);
                }
                RunCorrections(cascadePlan);
                Validate(cascadePlan);
                cascadePlan.TotalMoved = cascadePlan.Trades.Sum(t => t.Count) + cascadePlan.Corrections.Sum(c => c.PanelHandles.Count);
                // The cascade plan is added even when invalid, so there is always at least one
                // candidate. In the ranking, each trade weighs 1000 against 10 per quality point,
                // so one extra trade outweighs 100 quality points.
                candidates.Add(cascadePlan);
                _allowCascade = false;
            }

            // ---- Pick best: valid first, then fewest invalid groups, then quality and trade count ----
            best = candidates.Count > 0
                ? candidates.OrderByDescending(p => p.Valid ? 1 : 0)
                            .ThenBy(p => p.Groups.Count(g => g.CurrentCount > 0 && !IsValid(g.CurrentCount)))
                            .ThenBy(p => p.Groups.Sum(g => Quality(g.CurrentCount)) * 10 + p.Trades.Count * 1000)
                            .First()
                : rmPlan;

            // Copy best results into the output SimPlan
            if (best != null)
            {
                // The groups are reset and the winning plan's moves are replayed, because the
                // groups currently hold whichever strategy ran last.
                ResetGroups(groups);
                // Re-apply the best plan's trades and corrections
                foreach (var trade in best.Trades)
                {
                    // Trades point to groups by handle; a trade whose donor or receiver is not in
                    // this list is skipped.
                    var donor = groups.FirstOrDefault(g => g.Handle == trade.DonorHandle);
                    var receiver = groups.FirstOrDefault(g => g.Handle == trade.ReceiverHandle);
                    if (donor != null && receiver != null)
                    {
                        foreach (var handle in trade.PanelHandles)
                        {
                            var p = donor.CurrentPanels.FirstOrDefault(pp => pp.Handle == handle);
                            // Panels are looked up by handle in the donor's current list; a handle
                            // that is not found there is skipped.
                            if (p != null) { donor.CurrentPanels.Remove(p); receiver.CurrentPanels.Add(p); }
                        }
                        donor.RecalcCentroid();
                        receiver.RecalcCentroid();
                    }
                }
                // Corrections are replayed after all trades, because they were planned against the
                // groups as they stood after trading.
                foreach (var corr in best.Corrections)
                {
                    var fromG = groups.FirstOrDefault(g => g.Handle == corr.FromHandle);
                    var toG = groups.FirstOrDefault(g => g.Handle == corr.ToHandle);
                    if (fromG != null && toG != null)
                    {
                        foreach (var handle in corr.PanelHandles)
                        {
                            var p = fromG.CurrentPanels.FirstOrDefault(pp => pp.Handle == handle);
                            if (p != null) { fromG.CurrentPanels.Remove(p); toG.CurrentPanels.Add(p); }
                        }
                        fromG.RecalcCentroid();
                        toG.RecalcCentroid();
                    }
                }
                // Update the plan to point to the best results
                rmPlan.Phase = best.Phase;
                // The winning plan's lists are assigned to rmPlan as they are, not copied, and
                // rmPlan keeps its original Groups list.
                rmPlan.Trades = best.Trades;
                rmPlan.Corrections = best.Corrections;
                rmPlan.Violations = best.Violations;
                rmPlan.Notes = best.Notes;
                rmPlan.Valid = best.Valid;
                rmPlan.TotalMoved = best.TotalMoved;
            }

            // Runs after the replay, so it sees the groups in the chosen plan's final state.
            OptimizeAcquirerSides(rmPlan);
            return rmPlan;
        }

        /// <summary>
        /// Restores every group to its original panels and clears the per-run state that planning
        /// fills in. Row is left unchanged.
        /// </summary>
        private void ResetGroups(List<SimGroup> groups)
        {
            foreach (var g in groups)
            {
                // Each strategy works on clones, so OriginalPanels stays as the baseline for the
                // next reset.
                g.CurrentPanels = g.OriginalPanels.Select(p => p.Clone()).ToList();
                g.DonorSide = null;
                g.ReceiverSide = null;
                g.UsedExtremes = new Dictionary<string, string>();
                g.Target = 0;
                g.RecalcCentroid();

                // Rebuild grid and extremes from current panels (for 2D corrections)
                if (g.GridRows > 0 && g.GridCols > 0)
                {
                    // The grid is rebuilt from the fresh clones so corrections see their current
                    // cells. Panels whose grid position lies outside the grid bounds are left off
                    // the grid.
                    g.Grid = new SimPanel[g.GridRows, g.GridCols];
                    foreach (var p in g.CurrentPanels)
                    {
                        if (p.GridRow >= 0 && p.GridCol >= 0 && p.GridRow < g.GridRows && p.GridCol < g.GridCols)
                            g.Grid[p.GridRow, p.GridCol] = p;
                    }
                    g.ComputeExtremes();
                }
            }
        }

        /// <summary>
        /// Simulate auto-fill for groups that may span multiple electrical zones.
        /// Groups are partitioned by ElectricalZoneName + ElevationZoneName. Simulation runs
        /// independently within each partition, then results are merged.
        /// </summary>
        public SimPlan SimulateZonePartitioned(List<SimGroup> allGroups, System.Nullable<Strategy> forceStrategy = null, bool skipCorrections = false, bool groundMode = false)
        {
            // The flag is stored on this instance even when no zones exist and the groups are
            // planned together.
            _groundMode = groundMode;
            // Check if any group has electrical zone info
            bool hasZones = allGroups.Any(g => !string.IsNullOrEmpty(g.ElectricalZoneName) || !string.IsNullOrEmpty(g.ElevationZoneName));
            // Without any zone name, skipCorrections applies only to a forced strategy, since
            // Simulate always runs corrections.
            if (!hasZones)
            {
                // No zone info — simulate all groups together (original behavior)
                return forceStrategy.HasValue
                    ? SimulateSingle(allGroups, forceStrategy.Value, skipCorrections)
                    : Simulate(allGroups);
            }

            // Partition groups by electrical zone
            var combinedPlan = new SimPlan { Phase = "ZonePartitioned", Groups = allGroups, Valid = true };

            // Null and empty names give the same key, so a group with no zone names joins other
            // groups that lack them.
            var zoneGroups = allGroups
                .GroupBy(g => (g.ElectricalZoneName ?? "") + "|" + (g.ElevationZoneName ?? ""))
                .ToList();

            foreach (var zone in zoneGroups)
            {
                var zoneGroupList = zone.ToList();
                if (zoneGroupList.Count == 0) continue;

                // Simulate within this zone
                var zoneSim = new AutoFillSimulator(_n);
                // Each zone gets a fresh simulator with its own tables and cascade flag, so zones
                // cannot share trades or state.
                zoneSim._groundMode = groundMode;
                SimPlan zonePlan = forceStrategy.HasValue
                    ? zoneSim.SimulateSingle(zoneGroupList, forceStrategy.Value, skipCorrections)
                    : zoneSim.Simulate(zoneGroupList);

                // Merge trades (these are within-zone only)
                combinedPlan.Trades.AddRange(zonePlan.Trades);
                combinedPlan.Corrections.AddRange(zonePlan.Corrections);
                combinedPlan.Violations.AddRange(zonePlan.Violations);
                combinedPlan.Notes.AddRange(zonePlan.Notes);
                combinedPlan.TotalMoved += zonePlan.TotalMoved;
                // The combined plan starts valid and becomes invalid as soon as one zone's plan is
                // invalid. TotalMoved is the sum of the per-zone totals.
                if (!zonePlan.Valid) combinedPlan.Valid = false;
            }

            return combinedPlan;
        }

        /// <summary>
        /// Simulate with a single forced strategy (no auto-selection).
        /// </summary>
        public SimPlan SimulateSingle(List<SimGroup> groups, Strategy strategy, bool skipCorrections = false)
        {
            // Unlike Simulate, this runs the strategy once on the groups as they are given, with
            // no ResetGroups before or after.
            var plan = new SimPlan { Phase = strategy.ToString(), Groups = groups };

            // Ensure tables cover the max count across all groups
            int maxGroupSize = groups.Max(g => g.OriginalCount) + _n * 5;
            // Same table bound as in Simulate: the largest original count plus five strings.
            if (maxGroupSize >= _validCount.Length) PrecomputeTables(maxGroupSize);

            // Build grids
            foreach (var g in groups) if (g.Grid == null) g.BuildGrid();

            AssignRows(groups);

            switch (strategy)
            {
                case Strategy.SimulatedAnnealing:
                    PlanWithSimulatedAnnealing(groups, plan);
                    break;
                case Strategy.ResidueMatching:
                    PlanWithResidueMatching(groups, plan);
                    break;
                case Strategy.Greedy2Opt:
                    PlanWithGreedy2Opt(groups, plan);
                    break;
                case Strategy.BalanceSweep:
                    PlanWithBalanceSweep(groups, plan);
                    break;
                // Any Strategy value without its own case is planned row by row, with each row's
                // groups ordered left to right by CentroidX.
                default:
                    // Fallback: row-by-row ResidueMatching trades
                    foreach (var row in groups.GroupBy(g => g.Row).OrderBy(r => r.Key))
                    {
                        var rowGroups = row.OrderBy(g => g.CentroidX).ToList();
                        PlanRowTrades(rowGroups, plan);
                    }
                    break;
            }

            // When corrections are skipped, the plan keeps only the strategy's trades, and
            // TotalMoved counts only those.
            if (!skipCorrections)
                RunCorrections(plan);

            // 2D topology-aware correction optimization
            OptimizeAcquirerSides(plan);

            // Here OptimizeAcquirerSides runs before Validate and the TotalMoved sum, while
            // Simulate validates first and optimizes last.
            Validate(plan);
            plan.TotalMoved = plan.Trades.Sum(t => t.Count) + plan.Corrections.Sum(c => c.PanelHandles.Count);

            return plan;
        }

        #region Row Assignment

        /// <summary>
        /// Assign row numbers to groups based on Y centroid proximity.
        /// Uses the 75th-percentile gap between sorted Y centroids (at least 500)
        /// as threshold so that groups in the same voltage row are treated as
        /// the same row.
        /// </summary>
        private void AssignRows(List<SimGroup> groups)
        {
            // When every centroid Y is the same, all groups get row 0 and no gap threshold is
            // computed.
            if (groups.Count == 0) return;

            var distinctYs = groups.Select(g => g.CentroidY).OrderBy(y => y).Distinct().ToList();
            if (distinctYs.Count <= 1)
            {
                foreach (var g in groups) g.Row = 0;
                return;
            }

            // Gaps are taken over all centroids, duplicates included, so groups sharing a Y add
            // zero gaps to the low end of the sorted list.
            var sortedY = groups.Select(g => g.CentroidY).OrderBy(y => y).ToList();
            var gaps = new List<double>();
            for (int i = 1; i < sortedY.Count; i++)
                gaps.Add(sortedY[i] - sortedY[i - 1]);

            gaps.Sort();
            // Use 75th percentile gap — covers typical voltage row spacing
            // while still separating distinct voltage rows
            double rowThreshold = gaps.Count > 2 ? gaps[gaps.Count * 3 / 4] : gaps[gaps.Count / 2];
            // With eight gaps, index 8 * 3 / 4 = 6 picks the second largest gap. For example,
            // sorted gaps 0, 0, 0, 0, 10, 20, 3000, 3200 give a threshold of 3000, and the floor
            // of 500 applies when that gap is smaller.
            rowThreshold = Math.Max(rowThreshold, 500.0); // minimum 500mm for any reasonable panel size

            var sorted = groups.OrderBy(g => g.CentroidY).ToList();
            int row = 0;
            sorted[0].Row = 0;
            for (int i = 1; i < sorted.Count; i++)
            {
                // Rows are numbered from the lowest Y upward. A gap equal to the threshold stays
                // in the same row, because only a larger gap starts a new one.
                if (Math.Abs(sorted[i].CentroidY - sorted[i - 1].CentroidY) > rowThreshold)
                    row++;
                sorted[i].Row = row;
            }
        }

        #endregion
    }
}
