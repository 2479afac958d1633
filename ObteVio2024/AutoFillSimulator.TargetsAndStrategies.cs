/*
 * Works out per-row target panel counts and runs several balancing strategies over cloned panel
 * groups, recording the resulting panel trades in a plan. RunStrategy rebuilds every group from
 * its original panels, so each strategy starts from the same layout. It then dispatches to row
 * sweeps, residue matching with simulated annealing, or per-row trade planning. Correction and
 * validation passes follow, and the moved-panel total comes last. The methods share the block size
 * _n, the feasibility table _validCount and the _groundMode flag. Feasibility checks go through
 * PanelGroupTradeCalculator.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio
{
    /// <summary>
    /// In-memory physical auto-fill simulator.
    /// Clones the drawing state, runs multiple balancing strategies,
    /// validates feasibility, and picks the best.
    /// Generates full move logs for deterministic execution.
    /// </summary>
    public partial class AutoFillSimulator
    {
        // Safe target count generator matching PanelGroupTradeCalculator bounds
        private void AssignRowTargets(List<SimGroup> rowGroups)
        {
            // Each group's target starts at a multiple of _n, and some groups are raised by one
            // block until the row total is met. Any overshoot is then pushed onto one group, and
            // last of all single-panel steps close what is left.
            int panelCount = rowGroups.Count;
            int totalPanels = rowGroups.Sum(g => g.CurrentCount);
            int minBlock = rowGroups.Min(g => g.CurrentCount);
            int maxBlock = rowGroups.Max(g => g.CurrentCount);

            // Rows of at least three groups whose counts lie within _n of each other use the even
            // spread instead, except in ground mode.
            if (maxBlock - minBlock <= _n && panelCount >= 3 && !_groundMode)
            {
                AssignUniformRowTargets(rowGroups, totalPanels);
                return;
            }

            var info = new List<int[]>();
            for (int i = 0; i < panelCount; i++)
            {
                int blockHeight = rowGroups[i].CurrentCount;
                // A group is rounded down to a whole number of blocks, with at least one block.
                // With _n = 4 and 10 panels this gives base 8, absorb 12 and residue 2. With 3
                // panels it gives base 4, absorb 8 and residue 5.
                int baseBlock = (blockHeight / _n) * _n;
                if (baseBlock <= 0) baseBlock = _n;
                int absorb = baseBlock + _n;
                int residueToFill = absorb - blockHeight; 
                info.Add(new[] { baseBlock, absorb, residueToFill });
                rowGroups[i].Target = baseBlock;
            }

            int remainderToDistribute = totalPanels - rowGroups.Sum(g => g.Target);
            // Groups nearest to their next block are raised first. With _n = 4 and counts 5, 10
            // and 17, the bases 4 + 8 + 16 = 28 leave 4 of the 32 panels. The residues are 3, 2
            // and 3, so only the middle group rises to 12, and the sum comes to exactly 32.
            var absorbRowOrder = Enumerable.Range(0, panelCount).OrderBy(i => info[i][2]).ToList();
            foreach (int i in absorbRowOrder)
            {
                if (remainderToDistribute <= 0) break;
                rowGroups[i].Target = info[i][1];
                // A whole block is taken off even when less than _n was left, so the targets can
                // overshoot the total. The next step handles that.
                remainderToDistribute -= _n;
            }

            int diff = rowGroups.Sum(g => g.Target) - totalPanels;
            if (diff > 0)
            {
                // The overshoot goes to the single group that can take all of it and still hold a
                // feasible, positive count closest to its current count. If no group can, the
                // target is left unchanged.
                int bestR = -1;
                int bestDist = int.MaxValue;
                for (int i = 0; i < panelCount; i++)
                {
                    int expected = rowGroups[i].Target - diff;
                    if (expected > 0 && PanelGroupTradeCalculator.IsFeasibleCount(_n, expected))
                    {
                        int d = Math.Abs(expected - rowGroups[i].CurrentCount);
                        if (d < bestDist) { bestDist = d; bestR = i; }
                    }
                }
                if (bestR >= 0) rowGroups[bestR].Target -= diff;
            }

            int remaining = rowGroups.Sum(g => g.Target) - totalPanels;
            int safety = panelCount * _n;
            int rIdx = 0;
            // Targets move by one toward the total, in round-robin order, and only onto feasible
            // counts above zero. The panelCount * _n bound stops the loop, and it can end with the
            // total still off.
            while (remaining != 0 && safety-- > 0)
            {
                int t = rowGroups[rIdx].Target;
                if (remaining > 0)
                {
                    int lower = t - 1;
                    if (lower > 0 && PanelGroupTradeCalculator.IsFeasibleCount(_n, lower))
                    {
                        rowGroups[rIdx].Target = lower; remaining--;
                    }
                }
                else
                {
                    int upper = t + 1;
                    if (PanelGroupTradeCalculator.IsFeasibleCount(_n, upper))
                    {
                        rowGroups[rIdx].Target = upper; remaining++;
                    }
                }
                rIdx = (rIdx + 1) % panelCount;
            }
        }

        private void AssignUniformRowTargets(List<SimGroup> rowGroups, int totalPanels)
        {
            int panelCount = rowGroups.Count;
            // Math.Round rounds midpoints to even here, so an average of 10.5 becomes 10.
            int avgHeight = (int)Math.Round(rowGroups.Average(g => g.CurrentCount));
            
            int targetCeil = PanelGroupTradeCalculator.FindNearestFeasible(_n, avgHeight);
            // If the nearest feasible count lies below the average, the search looks up to _n
            // counts above it for a ceiling. If none is found, the lower value is kept.
            if (targetCeil < avgHeight)
            {
                for (int v = avgHeight + 1; v <= avgHeight + _n; v++)
                {
                    if (PanelGroupTradeCalculator.IsFeasibleCount(_n, v)) { targetCeil = v; break; }
                }
            }
            int targetFloor = 0;
            // The floor is searched at most 2 * _n below the average, and zero counts as a floor.
            // A floor of zero, or none found, makes floor equal to ceiling, so every row gets one
            // value.
            int minFeasibleLimit = Math.Max(0, avgHeight - _n * 2);
            for (int v = avgHeight - 1; v >= minFeasibleLimit; v--)
            {
                if (v == 0 || PanelGroupTradeCalculator.IsFeasibleCount(_n, v))
                {
                    targetFloor = v;
                    break;
                }
            }
            if (targetFloor <= 0) targetFloor = targetCeil;
            
            int diff = targetCeil - targetFloor;
            int targetRowsFloor = panelCount;
            int floorRows = 0;
            
            if (diff > 0)
            {
                // This counts the rows that need the ceiling. With a floor of 8, a ceiling of 12,
                // 5 rows and 52 panels, (52 − 40) / 4 = 3 rows take 12 and the other 2 take 8.
                targetRowsFloor = (int)Math.Round((double)(totalPanels - panelCount * targetFloor) / diff);
                targetRowsFloor = Math.Max(0, Math.Min(panelCount, targetRowsFloor));
                floorRows = panelCount - targetRowsFloor;
            }
            
            bool[] isFloor = new bool[panelCount];
            if (floorRows > 0 && floorRows < panelCount)
            {
                // Floor rows are spaced across the row. With 5 groups and 2 floor rows the step is
                // 2.5, and indexes round(0.75) = 1 and round(3.25) = 3 are chosen.
                double step = (double)panelCount / floorRows;
                for (int j = 0; j < floorRows; j++)
                {
                    int idx = (int)Math.Round(j * step + step / 2.0 - 0.5);
                    idx = Math.Min(idx, panelCount - 1);
                    isFloor[idx] = true;
                }
            }
            else if (floorRows >= panelCount)
            {
                for (int j = 0; j < panelCount; j++) isFloor[j] = true;
            }
            
            for (int i = 0; i < panelCount; i++)
            {
                rowGroups[i].Target = isFloor[i] ? targetFloor : targetCeil;
            }
            
            int finalDiff = rowGroups.Sum(g => g.Target) - totalPanels;
            int safety = 0;
            int maxIter = panelCount * _n;
            int rIdx = 0;
            // Unlike the block method, this pass may lower a target to zero. It runs at most
            // panelCount * _n times.
            while (finalDiff != 0 && safety++ < maxIter)
            {
                int t = rowGroups[rIdx].Target;
                if (finalDiff > 0)
                {
                    if (PanelGroupTradeCalculator.IsFeasibleCount(_n, t - 1) || t - 1 == 0)
                    {
                        rowGroups[rIdx].Target = t - 1; finalDiff--;
                    }
                }
                else if (finalDiff < 0)
                {
                    if (PanelGroupTradeCalculator.IsFeasibleCount(_n, t + 1))
                    {
                        rowGroups[rIdx].Target = t + 1; finalDiff++;
                    }
                }
                rIdx = (rIdx + 1) % panelCount;
            }
        }

        // ═══════════════════════════════════════════════════════════
        // STRATEGY ENGINE
        // ═══════════════════════════════════════════════════════════

        /// <summary>Clone the groups and run the specified strategy on the clone.</summary>
        private SimPlan RunStrategy(List<SimGroup> originalGroups, SimPlan templatePlan, Strategy strategy)
        {
            // Deep clone each group for this strategy run
            var groups = originalGroups.Select(g =>
            {
                // The clone is built from the original panels, not the current ones, and its
                // centroid is the mean of those panels. Earlier simulated moves therefore never
                // leak into a new run.
                var c = new SimGroup
                {
                    Handle = g.Handle,
                    Name = g.Name,
                    Row = g.Row,
                    CentroidX = g.OriginalPanels.Count > 0 ? g.OriginalPanels.Average(p => p.X) : g.CentroidX,
                    CentroidY = g.OriginalPanels.Count > 0 ? g.OriginalPanels.Average(p => p.Y) : g.CentroidY,
                    OriginalPanels = g.OriginalPanels.Select(p => p.Clone()).ToList(),
                    CurrentPanels = g.OriginalPanels.Select(p => p.Clone()).ToList(),
                    GridRows = g.GridRows,
                    GridCols = g.GridCols,
                    Target = 0,
                    DonorSide = null,
                    ReceiverSide = null
                };
                // The grid is rebuilt over the cloned panels so that grid cells point to the same
                // objects as CurrentPanels. Panels with out-of-range grid positions are left out
                // of the grid.
                if (g.Grid != null)
                {
                    c.Grid = new SimPanel[g.GridRows, g.GridCols];
                    foreach (var cp in c.CurrentPanels)
                        if (cp.GridRow >= 0 && cp.GridCol >= 0 && cp.GridRow < g.GridRows && cp.GridCol < g.GridCols)
                            c.Grid[cp.GridRow, cp.GridCol] = cp;
                    c.ComputeExtremes();
                }
                return c;
            }).ToList();

            // Rows are assigned on the clones first, because every strategy below groups by Row.
            AssignRows(groups);

            var plan = new SimPlan
            {
                Phase = strategy.ToString(),
                Groups = groups,
                Drawing = templatePlan.Drawing // shared read-only reference
            };

            switch (strategy)
            {
                case Strategy.SimulatedAnnealing:
                    PlanWithSimulatedAnnealing(groups, plan);
                    break;
                case Strategy.BalanceSweep:
                    PlanWithBalanceSweep(groups, plan);
                    break;
                case Strategy.AdjacentWave:
                // Any strategy value without its own case falls through to the adjacent-wave
                // planning, row by row from left to right.
                default:
                    var byRow = groups.GroupBy(g => g.Row).OrderBy(r => r.Key).ToList();
                    foreach (var rowG in byRow)
                    {
                        var rowGroups = rowG.OrderBy(g => g.CentroidX).ToList();
                        PlanRowTrades(rowGroups, plan);
                    }
                    break;
            }

            // Corrections run on the trades the strategy produced, and validation sees the plan
            // after those corrections.
            RunCorrections(plan);
            Validate(plan);

            // The moved total counts panels in trades plus panels named in corrections.
            plan.TotalMoved = plan.Trades.Sum(t => t.Count)
                            + plan.Corrections.Sum(c => c.PanelHandles.Count);

            return plan;
        }

        private void PlanWithBalanceSweep(List<SimGroup> groups, SimPlan plan)
        {
            var byRow = groups.GroupBy(g => g.Row).OrderBy(r => r.Key).ToList();
            foreach (var rowG in byRow)
            {
                var rowGroups = rowG.OrderBy(g => g.CentroidX).ToList();
                // Targets are set per row before the sweep, using the groups ordered left to right
                // by centroid X.
                AssignRowTargets(rowGroups);
                
                for (int i = 0; i < rowGroups.Count; i++)
                {
                    var current = rowGroups[i];
                    int need = current.Target - current.CurrentCount;
                    if (need == 0) continue;
                    
                    // A group that is short takes from its right neighbour. A group with too many
                    // pushes its surplus to that neighbour. The last group changes only through
                    // its left neighbour.
                    if (need > 0 && i + 1 < rowGroups.Count)
                    {
                        var right = rowGroups[i + 1];
                        int take = Math.Min(need, right.CurrentCount);
                        if (take > 0)
                        {
                            var trade = TakePanels(current, right, take);
                            if (trade != null) plan.Trades.Add(trade);
                            // The neighbour's target is reset to the nearest valid count for its
                            // new size, replacing the row target it was given.
                            right.Target = NearestValid(right.CurrentCount); 
                        }
                    }
                    else if (need < 0 && i + 1 < rowGroups.Count)
                    {
                        var right = rowGroups[i + 1];
                        int push = Math.Min(-need, current.CurrentCount);
                        if (push > 0)
                        {
                            var trade = TakePanels(right, current, push);
                            if (trade != null) plan.Trades.Add(trade);
                            right.Target = NearestValid(right.CurrentCount);
                        }
                    }
                }
            }
        }

        private void PlanWithResidueMatching(List<SimGroup> groups, SimPlan plan)
        {
            var deltas = new Dictionary<string, int>();
            foreach (var g in groups)
            {
                int target = NearestValid(g.CurrentCount);
                // Each count is searched outward for a valid multiple of _n, up to _n away. At
                // each distance the higher count is tried first, so with _n = 4 and 6 panels, 8
                // wins over 4 when both are valid.
                for (int d = 1; d <= _n; d++)
                {
                    int up = g.CurrentCount + d;
                    int down = g.CurrentCount - d;
                    if (up < _validCount.Length && _validCount[up] && up % _n == 0) { target = up; break; }
                    if (down > 0 && _validCount[down] && down % _n == 0) { target = down; break; }
                }
                if (Math.Abs(target - g.CurrentCount) > _n) target = NearestValid(g.CurrentCount);
                g.Target = target;
                deltas[g.Handle] = target - g.CurrentCount;
            }

            // Donors are the groups whose target is below their count. Their remaining surplus is
            // read from deltas, which shrink as trades are made.
            var donors = groups.Where(g => deltas[g.Handle] < 0).ToList();

            // Receivers with the largest need are served first, each from the nearest donors
            // outward. Deltas change only when TakePanels returns a trade.
            foreach (var group in groups.Where(g => deltas[g.Handle] > 0).OrderByDescending(g => Math.Abs(deltas[g.Handle])))
            {
                int needed = deltas[group.Handle];
                var nearestDonors = donors.OrderBy(g => Dist(g.CentroidX, g.CentroidY, group.CentroidX, group.CentroidY)).ToList();
                foreach (var donor in nearestDonors)
                {
                    if (needed <= 0) break;
                    int avail = -deltas[donor.Handle];
                    if (avail <= 0) continue;
                    int amt = Math.Min(needed, avail);
                    var trade = TakePanels(group, donor, amt);
                    if (trade != null)
                    {
                        plan.Trades.Add(trade);
                        deltas[donor.Handle] += amt;
                        deltas[group.Handle] -= amt;
                        needed -= amt;
                    }
                }
            }
        }

        private void PlanWithGreedy2Opt(List<SimGroup> groups, SimPlan plan)
        {
            var deltas = new Dictionary<string, int>();
            foreach (var g in groups)
            {
                // Every group aims at its nearest valid count, and deltas hold each group's need
                // (positive) or surplus (negative).
                g.Target = NearestValid(g.CurrentCount);
                deltas[g.Handle] = g.Target - g.CurrentCount;
            }

            // Surplus groups also appear in this ordering, but they are skipped because their need
            // is not positive.
            foreach (var group in groups.OrderByDescending(g => Math.Abs(deltas[g.Handle])))
            {
                int needed = deltas[group.Handle];
                if (needed <= 0) continue;
                var nearestDonors = new Queue<SimGroup>(groups.Where(g => g.Handle != group.Handle && deltas[g.Handle] < 0)
                    .OrderBy(g => Dist(g.CentroidX, g.CentroidY, group.CentroidX, group.CentroidY)));
                while (needed > 0 && nearestDonors.Count > 0)
                {
                    var donor = nearestDonors.Dequeue();
                    int avail = -deltas[donor.Handle];
                    if (avail <= 0) continue;
                    int amt = Math.Min(needed, avail);
                    var trade = TakePanels(group, donor, amt);
                    if (trade != null)
                    {
                        plan.Trades.Add(trade);
                        deltas[donor.Handle] += amt;
                        deltas[group.Handle] -= amt;
                        needed -= amt;
                    }
                }
            }

            // Two trades with equal counts swap donors, panels and donor sides when the total
            // donor-to-receiver distance drops below 90%. For example, 200 must fall under 180.
            // There are at most 50 passes, and the loop stops after a pass without a swap.
            bool improved = true;
            int iter = 50;
            while (improved && iter-- > 0)
            {
                improved = false;
                for (int i = 0; i < plan.Trades.Count; i++)
                {
                    for (int j = i + 1; j < plan.Trades.Count; j++)
                    {
                        var ti = plan.Trades[i];
                        var tj = plan.Trades[j];
                        var A = groups.First(g => g.Handle == ti.DonorHandle);
                        var B = groups.First(g => g.Handle == ti.ReceiverHandle);
                        var C = groups.First(g => g.Handle == tj.DonorHandle);
                        var D = groups.First(g => g.Handle == tj.ReceiverHandle);

                        double current = Dist(A.CentroidX, A.CentroidY, B.CentroidX, B.CentroidY)
                                       + Dist(C.CentroidX, C.CentroidY, D.CentroidX, D.CentroidY);
                        double swapped = Dist(C.CentroidX, C.CentroidY, B.CentroidX, B.CentroidY)
                                       + Dist(A.CentroidX, A.CentroidY, D.CentroidX, D.CentroidY);
                        // The handle checks keep a group from ending up as donor to itself after
                        // the swap.
                        if (ti.Count == tj.Count && C.Handle != B.Handle && A.Handle != D.Handle && swapped < current * 0.9)
                        {
                            string tmp = ti.DonorHandle;
                            ti.DonorHandle = tj.DonorHandle;
                            tj.DonorHandle = tmp;
                            var ttmp = ti.PanelHandles;
                            ti.PanelHandles = tj.PanelHandles;
                            tj.PanelHandles = ttmp;
                            var sidetmp = ti.DonorSide;
                            ti.DonorSide = tj.DonorSide;
                            tj.DonorSide = sidetmp;
                            improved = true;
                        }
                    }
                }
            }
        }

        private void PlanWithSimulatedAnnealing(List<SimGroup> groups, SimPlan plan)
        {
            // The fixed seed makes every run choose the same sequence of moves.
            Random rng = new Random(42);
            PlanWithResidueMatching(groups, plan);
            double currentCost = EvaluatePlanCost(plan, groups);
            // Snapshots copy the panel handle lists and each group's panel list, so later changes
            // to the plan do not alter the best state saved.
            var bestTrades = plan.Trades.Select(t => new SimTrade { ReceiverHandle = t.ReceiverHandle, DonorHandle = t.DonorHandle, PanelHandles = new List<string>(t.PanelHandles), DonorSide = t.DonorSide }).ToList();
            var bestPanels = groups.Select(g => (Panels: g.CurrentPanels.ToList(), DonorSide: g.DonorSide)).ToList();

            // The temperature falls by 0.5% each step. After 2000 steps it is about 1000 ×
            // 0.995^2000 ≈ 0.044.
            double temp = 1000.0;
            double coolRate = 0.995;
            int iterations = 2000;

            for (int i = 0; i < iterations; i++)
            {
                temp *= coolRate;
                if (plan.Trades.Count == 0) break;
                int tradeIdx = rng.Next(plan.Trades.Count);
                var trade = plan.Trades[tradeIdx];

                var receiver = groups.First(g => g.Handle == trade.ReceiverHandle);
                // A replacement donor must hold more panels than the trade moves, and must be
                // neither the receiver nor the current donor.
                var alternateDonors = groups.Where(g => g.Handle != receiver.Handle && g.Handle != trade.DonorHandle && g.CurrentCount > trade.Count).ToList();
                if (alternateDonors.Count == 0) continue;

                var newDonor = alternateDonors[rng.Next(alternateDonors.Count)];
                var oldDonor = groups.First(g => g.Handle == trade.DonorHandle);

                double d1 = Dist(oldDonor.CentroidX, oldDonor.CentroidY, receiver.CentroidX, receiver.CentroidY);
                double d2 = Dist(newDonor.CentroidX, newDonor.CentroidY, receiver.CentroidX, receiver.CentroidY);

                double qOldDonor = Quality(oldDonor.CurrentCount + trade.Count);
                double qNewDonor = Quality(newDonor.CurrentCount - trade.Count);

                // The cost of a move is the change in donor distance plus ten times the change in
                // Quality score for the old and new donors after the move.
                double deltaCost = (d2 - d1) + (qNewDonor - qOldDonor) * 10.0;

                // Worse moves are still accepted with probability exp(−Δ/T). For example, Δ = 5 at
                // T = 100 is accepted about 95% of the time, which lets the search leave local
                // minima.
                if (deltaCost < 0 || rng.NextDouble() < Math.Exp(-deltaCost / Math.Max(temp, 0.01)))
                {
                    // The trade's panels go back to the old donor and the new donor gives its own,
                    // so the trade lists panels its donor holds and the groups follow the change.
                    // A new donor that gives none leaves the trade as it was.
                    var back = receiver.CurrentPanels.Where(p => trade.PanelHandles.Contains(p.Handle)).ToList();
                    receiver.CurrentPanels.RemoveAll(back.Contains);
                    oldDonor.CurrentPanels.AddRange(back);
                    var retaken = TakePanels(receiver, newDonor, trade.Count);
                    if (retaken == null)
                    {
                        oldDonor.CurrentPanels.RemoveAll(back.Contains);
                        receiver.CurrentPanels.AddRange(back);
                        continue;
                    }
                    oldDonor.RecalcCentroid();
                    plan.Trades[tradeIdx] = retaken;
                    double newTotal = EvaluatePlanCost(plan, groups);
                    // currentCost holds the best cost seen. Accepted moves that are worse stay in
                    // the plan and are explored further, but they are not saved.
                    if (newTotal < currentCost)
                    {
                        currentCost = newTotal;
                        bestTrades = plan.Trades.Select(t => new SimTrade { ReceiverHandle = t.ReceiverHandle, DonorHandle = t.DonorHandle, PanelHandles = new List<string>(t.PanelHandles), DonorSide = t.DonorSide }).ToList();
                        bestPanels = groups.Select(g => (Panels: g.CurrentPanels.ToList(), DonorSide: g.DonorSide)).ToList();
                    }
                }
                else
                {
                    trade.DonorHandle = oldDonor.Handle;
                }
            }
            // The plan ends with the best trades seen, which may not be the last ones tried, and
            // the groups hold the panels and donor sides those trades leave them.
            plan.Trades = bestTrades;
            // Groups are restored by index, which relies on the list order being unchanged since
            // the snapshot.
            for (int g = 0; g < groups.Count; g++) { groups[g].CurrentPanels = bestPanels[g].Panels; groups[g].DonorSide = bestPanels[g].DonorSide; groups[g].RecalcCentroid(); }
        }

        private double EvaluatePlanCost(SimPlan plan, List<SimGroup> groups)
        {
            double cost = 0;
            var gDict = groups.ToDictionary(g => g.Handle);
            // Each trade costs 1000, so removing one trade outweighs 10,000 units of distance at
            // the 0.1 weight. Trades whose groups are not found add no distance.
            cost += plan.Trades.Count * 1000;
            foreach (var trade in plan.Trades)
            {
                if (gDict.ContainsKey(trade.DonorHandle) && gDict.ContainsKey(trade.ReceiverHandle))
                {
                    var donor = gDict[trade.DonorHandle];
                    var rec = gDict[trade.ReceiverHandle];
                    cost += Dist(donor.CentroidX, donor.CentroidY, rec.CentroidX, rec.CentroidY) * 0.1;
                }
            }
            foreach (var g in groups)
            {
                cost += Quality(g.CurrentCount) * 10;
            }
            return cost;
        }
    }
}
