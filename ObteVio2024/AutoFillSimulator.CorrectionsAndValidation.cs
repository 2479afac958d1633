/*
 * Repairs a simulated panel plan so that each group's panel count becomes acceptable, then checks
 * the result. RunCorrections works on the shared SimPlan in stages: targeted transfers between
 * nearby groups, whole-group merges, a brute-force push toward NearestValid, and a polish stage
 * that folds duplicate trades and reroutes long trades to closer donors. Every move changes the
 * groups' CurrentPanels, recalculates both centroids and appends a SimCorrection, so each later
 * stage sees the new counts and distances. Validate rebuilds plan.Violations and reads
 * plan.Corrections, so it belongs after RunCorrections. SelectAdjacentTradePanels is a static
 * greedy picker of donor panels lying near a receiver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{

    public partial class AutoFillSimulator
    {
        /// <summary>
        /// The stages run in a fixed order, and each one works on the counts the previous stage
        /// left behind; every stage moves panels between groups rather than adding or deleting
        /// them.
        /// </summary>
        private void RunCorrections(SimPlan plan)
        {
            // Runs up to five rounds of transfers followed by merges; the loop leaves early when
            // no group is broken or when a round fails to lower the broken count.
            for (int pass = 0; pass < 5; pass++)
            {
                int brokenBefore = plan.Groups.Count(g => g.CurrentCount > 0 && !IsValid(g.CurrentCount));
                if (brokenBefore == 0) break;

                // The attempt cap is ten per group because each transfer also changes a neighbor's
                // count; the loop also stops at the first broken group it cannot fix.
                for (int s = 0; s < plan.Groups.Count * 10; s++)
                {
                    // Takes the first group in list order whose count fails IsFeasibleCount;
                    // unlike brokenBefore, this test has no count > 0 filter.
                    var broken = plan.Groups.FirstOrDefault(g =>
                        !PanelGroupTradeCalculator.IsFeasibleCount(_n, g.CurrentCount));
                    if (broken == null) break;

                    bool didFix = false;
                    int nextUp = broken.CurrentCount;
                    // Searches up to _n steps each way for the nearest feasible count; if none is
                    // found the value stays at the current count, giving a delta of 0 that the
                    // later size filter drops.
                    for (int k = 1; k <= _n; k++)
                        if (PanelGroupTradeCalculator.IsFeasibleCount(_n, broken.CurrentCount + k))
                        {
                            nextUp = broken.CurrentCount + k;
                            break;
                        }
                    int nextDown = broken.CurrentCount;
                    for (int k = 1; k <= _n; k++)
                        if (broken.CurrentCount - k > 0 &&
                            PanelGroupTradeCalculator.IsFeasibleCount(_n, broken.CurrentCount - k))
                        {
                            nextDown = broken.CurrentCount - k;
                            break;
                        }
                    int deltaUp = nextUp - broken.CurrentCount;
                    int deltaDown = broken.CurrentCount - nextDown;

                    // Candidate transfer sizes are the two exact deltas, plus _n-2 to _n, plus
                    // those values added to each delta, deduplicated by the set; with _n = 4,
                    // deltaUp = 2 and deltaDown = 1, v = 2, 3, 4 adds {2,4,3}, {3,5,4} and
                    // {4,6,5}, giving 1 to 6.
                    var deltasToTry = new HashSet<int> { deltaUp, deltaDown };
                    for (int v = _n - 2; v <= _n; v++)
                        if (v > 0)
                        {
                            deltasToTry.Add(v);
                            deltasToTry.Add(v + deltaUp);
                            deltasToTry.Add(v + deltaDown);
                        }

                    // Keeps sizes from 1 to _n*2 in ascending order, so the smallest workable move
                    // is tried first.
                    var brokenNeeds = deltasToTry
                        .Where(a => a > 0 && a <= _n * 2)
                        .OrderBy(a => a)
                        .ToArray();
                    // Lists the other groups nearest centroid first, including empty ones, which
                    // can still receive panels in the outward direction.
                    var neighbors = plan.Groups
                        .Where(g => g.Handle != broken.Handle)
                        .OrderBy(g => Dist(g.CentroidX, g.CentroidY,
                            broken.CentroidX, broken.CentroidY))
                        .ToList();

                    foreach (var aN in brokenNeeds)
                    {
                        if (aN <= 0 || aN > _n * 2) continue;
                        // A size aN is tried only in a direction where the broken group's
                        // resulting count passes IsValid; only the broken group's new count is
                        // tested.
                        bool upFeasible = IsValid(broken.CurrentCount + aN);
                        bool downFeasible = broken.CurrentCount >= aN &&
                            IsValid(broken.CurrentCount - aN);

                        foreach (var nb in neighbors)
                        {
                            // For each neighbor, pulling panels in is tried before pushing them
                            // out, and the first neighbor that accepts a transfer ends the search
                            // for this group.
                            if (upFeasible && nb.CurrentCount >= aN)
                            {
                                var xfer = TransferCorrection(nb, broken, aN, s);
                                if (xfer != null)
                                {
                                    plan.Corrections.Add(xfer);
                                    didFix = true;
                                    break;
                                }
                            }
                            if (!didFix && downFeasible)
                            {
                                var xfer = TransferCorrection(broken, nb, aN, s);
                                if (xfer != null)
                                {
                                    plan.Corrections.Add(xfer);
                                    didFix = true;
                                    break;
                                }
                            }
                        }
                        if (didFix) break;
                    }

                    if (!didFix) break;
                }

                // Groups still invalid after the transfers are dissolved whole into another
                // non-empty group, preferring one whose combined count passes IsValid and then the
                // nearest one; there are up to five sweeps, stopping once a sweep merges nothing.
                for (int pass2 = 0; pass2 < 5; pass2++)
                {
                    bool mergedAny = false;
                    foreach (var group in plan.Groups.ToList())
                    {
                        if (group.CurrentCount == 0) continue;
                        if (IsValid(group.CurrentCount)) continue;

                        var mergeTarget = plan.Groups
                            .Where(g => g.Handle != group.Handle && g.CurrentCount > 0)
                            .OrderBy(g => IsValid(g.CurrentCount + group.CurrentCount) ? 0 : 1)
                            .ThenBy(g => Dist(g.CentroidX, g.CentroidY, group.CentroidX, group.CentroidY))
                            .FirstOrDefault();

                        if (mergeTarget != null)
                        {
                            // Copies the panel list before Clear, so both the recorded handles and
                            // the panels added to the target come from the list as it was.
                            var panelsToMove = group.CurrentPanels.ToList();
                            var handles = panelsToMove.Select(p => p.Handle).ToList();
                            mergeTarget.CurrentPanels.AddRange(panelsToMove);
                            group.CurrentPanels.Clear();
                            group.RecalcCentroid();
                            mergeTarget.RecalcCentroid();
                            // CascadeDepth -1 tags a whole-group elimination, while transfers
                            // record their step index instead.
                            plan.Corrections.Add(new SimCorrection
                            {
                                FromHandle = group.Handle,
                                ToHandle = mergeTarget.Handle,
                                PanelHandles = handles,
                                Reason = $"Eliminated {group.Name} ({handles.Count} panels) into {mergeTarget.Name}",
                                CascadeDepth = -1,
                            });
                            mergedAny = true;
                        }
                    }
                    if (!mergedAny) break;
                }

                // A round that leaves at least as many broken groups as it started with is treated
                // as stuck, which ends the rounds.
                int brokenAfter = plan.Groups.Count(g => g.CurrentCount > 0 && !IsValid(g.CurrentCount));
                if (brokenAfter >= brokenBefore) break;
            }

            // Brute-force fallback with at most five steps per group: each step moves just enough
            // panels between the first still-broken group and its nearest non-empty neighbor to
            // reach NearestValid.
            for (int s = 0; s < plan.Groups.Count * 5; s++)
            {
                var stillBroken = plan.Groups.FirstOrDefault(g =>
                    g.CurrentCount > 0 && !IsValid(g.CurrentCount));
                if (stillBroken == null) break;

                // A positive delta means the group needs panels and a negative one means it must
                // shed them; for count 7, if NearestValid returns 9 then delta is +2 and two
                // panels come from the neighbor.
                int delta = NearestValid(stillBroken.CurrentCount) - stillBroken.CurrentCount;

                var neighbor = plan.Groups
                    .Where(g => g.Handle != stillBroken.Handle && g.CurrentCount > 0)
                    .OrderBy(g => Dist(g.CentroidX, g.CentroidY,
                        stillBroken.CentroidX, stillBroken.CentroidY))
                    .FirstOrDefault();

                if (neighbor == null) break;

                if (delta > 0 && neighbor.CurrentCount >= delta)
                {
                    // Panels are taken from the front of the list in order, not chosen by
                    // position.
                    var movedUp = neighbor.CurrentPanels.Take(delta).ToList();
                    foreach (var p in movedUp)
                    {
                        neighbor.CurrentPanels.Remove(p);
                        stillBroken.CurrentPanels.Add(p);
                    }
                    neighbor.RecalcCentroid();
                    stillBroken.RecalcCentroid();
                    plan.Corrections.Add(new SimCorrection
                    {
                        FromHandle = neighbor.Handle,
                        ToHandle = stillBroken.Handle,
                        PanelHandles = movedUp.Select(p => p.Handle).ToList(),
                        Reason = $"BruteForce: {neighbor.Name}→{stillBroken.Name} ({delta})",
                        CascadeDepth = s,
                    });
                }
                else if (delta < 0 && stillBroken.CurrentCount >= -delta)
                {
                    var movedDown = stillBroken.CurrentPanels.Take(-delta).ToList();
                    foreach (var p in movedDown)
                    {
                        stillBroken.CurrentPanels.Remove(p);
                        neighbor.CurrentPanels.Add(p);
                    }
                    neighbor.RecalcCentroid();
                    stillBroken.RecalcCentroid();
                    plan.Corrections.Add(new SimCorrection
                    {
                        FromHandle = stillBroken.Handle,
                        ToHandle = neighbor.Handle,
                        PanelHandles = movedDown.Select(p => p.Handle).ToList(),
                        Reason = $"BruteForce: {stillBroken.Name}→{neighbor.Name} ({-delta})",
                        CascadeDepth = s,
                    });
                }
                else
                {
                    // When delta is 0 or the neighbor is too small, a group of _n-2 panels or more
                    // ends the brute-force stage instead of being dissolved; smaller groups are
                    // emptied into the neighbor.
                    if (stillBroken.CurrentCount >= _n - 2) break;
                    var all = stillBroken.CurrentPanels.ToList();
                    neighbor.CurrentPanels.AddRange(all);
                    stillBroken.CurrentPanels.Clear();
                    neighbor.RecalcCentroid();
                    stillBroken.RecalcCentroid();
                    plan.Corrections.Add(new SimCorrection
                    {
                        FromHandle = stillBroken.Handle,
                        ToHandle = neighbor.Handle,
                        PanelHandles = all.Select(p => p.Handle).ToList(),
                        Reason = "BruteEliminate: " + stillBroken.Name + "→" + neighbor.Name,
                        CascadeDepth = s,
                    });
                }
            }

            // Polish stage of at most ten passes; each pass makes at most one change, either a
            // duplicate-trade merge or one rerouted trade, and the stage ends on a pass with no
            // change.
            int minPasses = 10;
            for (int polishPass = 0; polishPass < minPasses; polishPass++)
            {
                bool madeChange = false;

                // Trades with the same donor and receiver are folded into the earlier one;
                // madeChange ends both loops after one merge, so each merge uses up a whole pass
                // and skips rerouting in that pass.
                for (int tradeIdx = 0; tradeIdx < plan.Trades.Count && !madeChange; tradeIdx++)
                {
                    for (int otherIdx = tradeIdx + 1; otherIdx < plan.Trades.Count && !madeChange; otherIdx++)
                    {
                        if (plan.Trades[tradeIdx].DonorHandle != plan.Trades[otherIdx].DonorHandle ||
                            plan.Trades[tradeIdx].ReceiverHandle != plan.Trades[otherIdx].ReceiverHandle)
                            continue;
                        plan.Trades[tradeIdx].PanelHandles.AddRange(plan.Trades[otherIdx].PanelHandles);
                        plan.Trades.RemoveAt(otherIdx);
                        madeChange = true;
                    }
                }

                if (madeChange) continue;

                // Ranks trades longest first by donor-to-receiver centroid distance, keeping each
                // trade's index into plan.Trades so a replacement can be written back; every donor
                // and receiver handle must exist in plan.Groups, because First throws otherwise.
                var sortedTrades = plan.Trades
                    .Select((t, idx) => new { t, idx, dist = Dist(
                        plan.Groups.First(g => g.Handle == t.DonorHandle).CentroidX,
                        plan.Groups.First(g => g.Handle == t.DonorHandle).CentroidY,
                        plan.Groups.First(g => g.Handle == t.ReceiverHandle).CentroidX,
                        plan.Groups.First(g => g.Handle == t.ReceiverHandle).CentroidY) })
                    .OrderByDescending(x => x.dist)
                    .ToList();

                foreach (var ordered in sortedTrades)
                {
                    if (madeChange) break;
                    var oldTrade = ordered.t;
                    var receiver = plan.Groups.First(g => g.Handle == oldTrade.ReceiverHandle);
                    var oldDonor = plan.Groups.First(g => g.Handle == oldTrade.DonorHandle);
                    int tradeCount = oldTrade.Count;

                    // Orders candidate donors by closeness to the receiver; a candidate is tried
                    // only if it is closer than half the current trade distance, holds at least
                    // tradeCount panels and would be left empty or at a feasible count.
                    foreach (var kv in plan.Groups.OrderBy(g => Dist(g.CentroidX, g.CentroidY,
                        receiver.CentroidX, receiver.CentroidY)))
                    {
                        if (kv.Handle == receiver.Handle || kv.Handle == oldDonor.Handle) continue;
                        var distToReceiver = Dist(kv.CentroidX, kv.CentroidY,
                            receiver.CentroidX, receiver.CentroidY);
                        // With an old trade distance of 240, a candidate must lie less than 120
                        // from the receiver.
                        if (distToReceiver >= ordered.dist * 0.5) continue;
                        if (kv.CurrentCount < tradeCount) continue;
                        var remaining = kv.CurrentCount - tradeCount;
                        if (remaining > 0 && !PanelGroupTradeCalculator.IsFeasibleCount(_n, remaining)) continue;

                        // Revert old
                        foreach (var ph in oldTrade.PanelHandles)
                        {
                            // Panels are looked up by handle in the receiver, and any handle no
                            // longer there is skipped.
                            var p = receiver.CurrentPanels.FirstOrDefault(pp => pp.Handle == ph);
                            if (p != null) { receiver.CurrentPanels.Remove(p); oldDonor.CurrentPanels.Add(p); }
                        }
                        oldDonor.RecalcCentroid(); receiver.RecalcCentroid();

                        // Try new
                        var newTrade = TakePanels(receiver, kv, tradeCount);
                        // The replacement counts only if TakePanels moved the full tradeCount; the
                        // old trade is already undone at this point, so both branches must leave a
                        // consistent state.
                        if (newTrade != null && newTrade.PanelHandles.Count >= tradeCount)
                        {
                            // Keep new
                            plan.Trades[ordered.idx] = newTrade;
                            // Distances are divided by 12 and printed as feet, which treats
                            // centroid coordinates as inches.
                            plan.Corrections.Add(new SimCorrection
                            {
                                FromHandle = kv.Handle,
                                ToHandle = receiver.Handle,
                                PanelHandles = newTrade.PanelHandles,
                                Reason = $"Replaced {oldDonor.Name}->{receiver.Name} ({ordered.dist/12.0:F0}ft) with {kv.Name}->{receiver.Name} ({distToReceiver/12.0:F0}ft)",
                                CascadeDepth = polishPass,
                            });
                            madeChange = true;
                            break;
                        }
                        else
                        {
                            // Fail — revert new partial
                            if (newTrade != null)
                            {
                                // Undoes whatever TakePanels moved and then reapplies the old
                                // trade, returning all three groups to their panel sets from
                                // before the attempt; the loop then tries the next candidate.
                                foreach (var ph in newTrade.PanelHandles)
                                {
                                    var p = receiver.CurrentPanels.FirstOrDefault(pp => pp.Handle == ph);
                                    if (p != null) { receiver.CurrentPanels.Remove(p); kv.CurrentPanels.Add(p); }
                                }
                            }
                            foreach (var ph in oldTrade.PanelHandles)
                            {
                                var p = oldDonor.CurrentPanels.FirstOrDefault(pp => pp.Handle == ph);
                                if (p != null) { oldDonor.CurrentPanels.Remove(p); receiver.CurrentPanels.Add(p); }
                            }
                            oldDonor.RecalcCentroid(); receiver.RecalcCentroid(); kv.RecalcCentroid();
                        }
                    }
                }

                // No merge or reroute was possible, so further passes would find the same result.
                if (!madeChange) break;
            }
        }

        /// <summary>
        /// Greedily picks up to count donor panels that chain toward the receiver, each step taking
        /// the unused panel with the smallest squared distance to a landing, and stopping once that
        /// distance exceeds maxTradeGapPitches pitches; maxGapPitches reports the largest accepted
        /// step, the result can be shorter than count, and it is empty for pitch &lt;= 0 or an
        /// empty receiver.
        /// </summary>
        internal static List<SimPanel> SelectAdjacentTradePanels(
            List<SimPanel> donor,
            List<SimPanel> receiver,
            int count,
            double pitch,
            double maxTradeGapPitches,
            out double maxGapPitches)
        {
            var selected = new List<SimPanel>();
            maxGapPitches = 0;
            if (pitch <= 0 || receiver.Count == 0) return selected;

            // Keeps the limit squared so it compares directly with squared distances; pitch 24 and
            // 1.5 pitches give 36, squared 1296, so a panel 30 away (900) qualifies with a gap of
            // 30/24 = 1.25 pitches.
            double maximumSquared = maxTradeGapPitches * pitch;
            maximumSquared *= maximumSquared;
            var landings = new LandingGrid(receiver, maxTradeGapPitches * pitch);
            var bestSquared = new double[donor.Count];
            var used = new bool[donor.Count];
            for (int i = 0; i < donor.Count; i++)
                bestSquared[i] = landings.NearestSquared(donor[i]);

            while (selected.Count < count && selected.Count < donor.Count)
            {
                int best = -1;
                double bestDistance = double.PositiveInfinity;
                for (int i = 0; i < donor.Count; i++)
                    if (!used[i] && bestSquared[i] < bestDistance)
                    {
                        bestDistance = bestSquared[i];
                        best = i;
                    }
                if (best < 0 || bestDistance > maximumSquared) break;

                var panel = donor[best];
                used[best] = true;
                landings.Add(panel);
                selected.Add(panel);
                maxGapPitches = Math.Max(maxGapPitches, Math.Sqrt(bestDistance) / pitch);
                // The newly selected panel becomes a landing, so the remaining panels' best
                // distances shrink toward it, which lets the selection grow outward from the
                // receiver one neighbor at a time.
                for (int i = 0; i < donor.Count; i++)
                {
                    if (used[i]) continue;
                    double dx = donor[i].X - panel.X, dy = donor[i].Y - panel.Y;
                    bestSquared[i] = Math.Min(bestSquared[i], dx * dx + dy * dy);
                }
            }
            return selected;
        }


        /// <summary>
        /// Moves count panels from one group to the other, taking them from whichever end of the Y
        /// ordering has its extreme panel nearer the target centroid; when count is not positive or
        /// the source has too few panels, it returns null and changes nothing.
        /// </summary>
        private SimCorrection TransferCorrection(SimGroup from, SimGroup to, int count, int depth)
        {
            if (count <= 0 || from.CurrentPanels.Count < count) return null;

            var sorted = from.CurrentPanels.OrderBy(p => p.Y).ToList();
            var distFront = Dist(sorted.First().X, sorted.First().Y, to.CentroidX, to.CentroidY);
            var distBack = Dist(sorted.Last().X, sorted.Last().Y, to.CentroidX, to.CentroidY);

            List<SimPanel> moved;
            if (distFront <= distBack)
                moved = sorted.Take(count).ToList();
            else
                moved = sorted.Skip(sorted.Count - count).ToList();

            var handles = new HashSet<string>(moved.Select(p => p.Handle));
            from.CurrentPanels.RemoveAll(p => handles.Contains(p.Handle));
            to.CurrentPanels.AddRange(moved);
            from.RecalcCentroid();
            to.RecalcCentroid();

            // Reason reads the counts after the move, so the before values are rebuilt by adding
            // or subtracting count: moving 3 from a group now at 7 into one now at 8 reads 10→7
            // and 5→8.
            return new SimCorrection
            {
                FromHandle = from.Handle,
                ToHandle = to.Handle,
                PanelHandles = moved.Select(p => p.Handle).ToList(),
                Reason = $"{from.Name} {from.CurrentCount + count}→{from.CurrentCount}, " +
                         $"{to.Name} {to.CurrentCount - count}→{to.CurrentCount}",
                CascadeDepth = depth,
            };
        }

        /// <summary>
        /// Rebuilds plan.Violations from scratch with three checks: the total count against
        /// OriginalCount, feasibility of each non-empty group, and each panel handle appearing in
        /// one group only; Valid is true only when no violation is found.
        /// </summary>
        private void Validate(SimPlan plan)
        {
            plan.Violations.Clear();
            int orig = plan.Groups.Sum(g => g.OriginalCount);
            int curr = plan.Groups.Sum(g => g.CurrentCount);
            if (orig != curr)
                plan.Violations.Add($"Conservation: original {orig} != current {curr}");
            var bad = plan.Groups
                .Where(g => g.CurrentCount > 0 && !PanelGroupTradeCalculator.IsFeasibleCount(_n, g.CurrentCount))
                .ToList();
            if (bad.Count > 0)
                plan.Violations.Add($"Feasibility: {bad.Count} groups not feasible: " +
                    string.Join(", ", bad.Select(g => $"{g.Name}({g.CurrentCount})")));
            // Maps each handle to the first group that holds it, and reports each later occurrence
            // against that first group.
            var dict = new Dictionary<string, string>();
            foreach (var g in plan.Groups)
                foreach (var p in g.CurrentPanels)
                {
                    if (dict.ContainsKey(p.Handle))
                        plan.Violations.Add($"Duplicate: panel {p.Handle} in {g.Name} and {dict[p.Handle]}");
                    else
                        dict[p.Handle] = g.Name;
                }
            plan.Valid = plan.Violations.Count == 0;
            // Phase depends only on whether any correction was recorded during RunCorrections.
            plan.Phase = plan.Corrections.Count > 0 ? "corrected" : "initial";
        }
    }
}
