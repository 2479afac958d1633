using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio
{
    /// <summary>
    /// Headless simulator for auto-fill algorithm. Computes a trade plan
    /// without any DB writes or UI — pure logic.
    /// </summary>
    public partial class AutoFillSimulator
    {
        private void PlanRowTrades(List<SimGroup> rowGroups, SimPlan plan)
        {
            if (rowGroups.Count == 0) return;

            AssignRowTargets(rowGroups);
            // This caps the loop at five trades per group in the row, so swaps that never settle
            // cannot loop forever.
            int maxTradesPerRow = rowGroups.Count * 5;
            var doneThisRow = new HashSet<string>();

            for (int tradeNum = 0; tradeNum < maxTradesPerRow; tradeNum++)
            {
                SimGroup receiver = null;
                SimGroup donor = null;
                int takeCount = 0;
                double bestScore = double.MinValue;

                // Find best trade: underfull group takes from a fuller neighbor
                foreach (var rg in rowGroups)
                {
                    int need = rg.Target - rg.CurrentCount;
                    if (need <= 0) continue;

                    foreach (var dg in rowGroups)
                    {
                        if (dg.Handle == rg.Handle) continue;
                        if (dg.CurrentCount == 0) continue;
                        // A donor enters this set once it lands on a positive multiple of _n, and
                        // a receiver once it reaches its target. Neither is used as a donor again
                        // in this row.
                        if (doneThisRow.Contains(dg.Handle)) continue;

                        // An underfull donor may only give if it is valid both before and after the take.
                        if (!_allowCascade && dg.CurrentCount < dg.Target)
                        {
                            bool donorIsValid = IsValid(dg.CurrentCount);
                            // The take is checked before the perfect-stop shortening, so this
                            // tests the largest possible take.
                            bool postTakeIsValid = IsValid(dg.CurrentCount - Math.Min(need, dg.CurrentCount));
                            if (!donorIsValid || !postTakeIsValid) continue;
                        }

                        int take = Math.Min(need, dg.CurrentCount);
                        if (take <= 0) continue;

                        // PERFECT WINDOW ENGINE: stop at the first perfect multiple if one is reachable.
                        int postCount = dg.CurrentCount - take;
                        int perfectStop = FindPerfectStopPoint(dg.CurrentCount, take);
                        if (perfectStop > 0)
                        {
                            // Shrinking take so the donor stops on the first multiple of _n
                            // reached. With a donor of 13, need 6 and _n 5, take becomes 3 and the
                            // donor keeps 10.
                            take = dg.CurrentCount - perfectStop;
                            if (take <= 0) continue;
                            postCount = dg.CurrentCount - take; // recalculate post
                        }

                        // Side-locked donor: outside the absorption window, only trade from the locked side.
                        if (dg.DonorSide != null && dg.DonorSide != "both")
                        {
                            // The side lock is waived only when the donor would end between _n - 2
                            // and _n. That matches the absorption window TakePanels uses, so both
                            // agree on when crossing to the other side is allowed.
                            if (postCount < _n - 2 || postCount > _n)
                            {
                                var boundaryExt = dg.FindClosestExtreme(rg.CentroidX, rg.CentroidY, null);
                                if (boundaryExt != null && boundaryExt.Label != dg.DonorSide)
                                    continue;
                            }
                        }

                        double score = ScoreTrade(rg, dg, take, rowGroups);
                        // A strict greater-than keeps the first pair found on ties, so the order
                        // of rowGroups decides among equal trades.
                        if (score > bestScore)
                        {
                            bestScore = score;
                            receiver = rg;
                            donor = dg;
                            takeCount = take;
                        }
                    }
                }

                // No group still needs panels, or no donor passed the filters.
                if (receiver == null) break;

                var trade = TakePanels(receiver, donor, takeCount);
                // A null trade ends planning for the whole row, not just for this pair.
                if (trade == null) break;

                plan.Trades.Add(trade);
                if (receiver.CurrentCount >= receiver.Target) doneThisRow.Add(receiver.Handle);
                // Only positive multiples of _n lock a donor. An emptied donor is skipped by the
                // count check instead.
                if (donor.CurrentCount > 0 && donor.CurrentCount % _n == 0) doneThisRow.Add(donor.Handle);
            }
        }

        private int FindPerfectStopPoint(int currentCount, int maxDonate)
        {
            // This scans takes from smallest to largest, so it returns the largest multiple of _n
            // below currentCount. A return of 0 means there is no positive multiple within reach.
            for (int take = 1; take <= maxDonate; take++)
            {
                int post = currentCount - take;
                if (post > 0 && post % _n == 0)
                    return post; // Found a perfect multiple!
            }
            return 0;
        }

        private double ScoreTrade(SimGroup receiver, SimGroup donor, int count, List<SimGroup> allGroups)
        {
            double score = 0;
            int donorPost = donor.CurrentCount - count;
            int recvPost = receiver.CurrentCount + count;

            // Multiples of N are "perfect" states — no holes at all
            if (donorPost > 0 && donorPost % _n == 0) score += 500;
            // Feasible non-multiples
            else if (donorPost > 0 && PanelGroupTradeCalculator.IsFeasibleCount(_n, donorPost)) score += 300;
            else if (donorPost > 0) score -= 100;
            else score -= 500;

            if (recvPost == receiver.Target) score += 200;
            if (recvPost % _n == 0) score += 150; // Receiver hits a perfect multiple

            // SPATIAL PROXIMITY: Penalize long-distance trades
            double tradeDist = Dist(donor.CentroidX, donor.CentroidY, receiver.CentroidX, receiver.CentroidY);

            double minNeighborDist = double.MaxValue;
            foreach (var g in allGroups)
            {
                if (g.Handle == receiver.Handle) continue;
                double d = Dist(receiver.CentroidX, receiver.CentroidY, g.CentroidX, g.CentroidY);
                // Groups within 0.1 count as the same spot and are ignored, so the receiver is not
                // measured against itself.
                if (d > 0.1 && d < minNeighborDist) minNeighborDist = d;
            }
            // When there is no other group, the ratio is 1 and distance adds no penalty.
            if (minNeighborDist == double.MaxValue) minNeighborDist = tradeDist;

            // Distance is taken relative to the receiver's nearest neighbour, with a floor of 1. A
            // ratio of 3 gives an excess of 2 and a penalty of 2·2·500 + 2·100 = 2200, so far
            // trades lose quickly.
            double distRatio = tradeDist / Math.Max(1.0, minNeighborDist);
            double proximityExcess = Math.Max(0, distRatio - 1.0);
            score -= (proximityExcess * proximityExcess * 500.0) + (proximityExcess * 100.0);

            // Cascade check: donor lands in bad zone — is it fixable?
            if (donorPost > 0 && !PanelGroupTradeCalculator.IsFeasibleCount(_n, donorPost))
            {
                bool canFixCascade = false;
                // This is how many panels some third group would have to give to bring the donor
                // back to a feasible count.
                int minDeficit = PanelGroupTradeCalculator.FindNearestFeasible(_n, donorPost) - donorPost;
                foreach (var g in allGroups)
                {
                    if (g.Handle == donor.Handle || g.Handle == receiver.Handle) continue;
                    int gPost = g.CurrentCount - minDeficit;
                    if (gPost > 0 && PanelGroupTradeCalculator.IsFeasibleCount(_n, gPost))
                    {
                        canFixCascade = true;
                        break;
                    }
                }
                if (!canFixCascade) score -= 300;
            }

            return score;
        }

        private List<SimPanel> WalkFromExtreme(SimGroup group, SimPanel start, int count)
        {
            var result = new List<SimPanel>();
            if (group.Grid == null) return result;

            var handleSet = new HashSet<string>(group.CurrentPanels.Select(p => p.Handle));

            // The start panel may already have left the group in an earlier trade; the walk then
            // restarts from the remaining panel closest to that spot.
            if (!handleSet.Contains(start.Handle))
            {
                // Find nearest panel in group to the extreme point
                double best = double.MaxValue;
                SimPanel nearest = null;
                foreach (var p in group.CurrentPanels)
                {
                    double d = Dist(p.X, p.Y, start.X, start.Y);
                    if (d < best) { best = d; nearest = p; }
                }
                if (nearest == null) return result;
                start = nearest;
            }

            var visited = new HashSet<string>();

            // Side choice: start in the top half walks down, start in the bottom half walks up,
            // and likewise for columns, so panels are peeled from the edge nearest the start
            // inward. With 5 rows, halfR is 2.0, so row 1 steps +1 and row 3 steps -1.
            double halfR = (group.GridRows - 1) / 2.0;
            int stepRow = start.GridRow < halfR ? 1 : -1;

            double halfC = (group.GridCols - 1) / 2.0;
            int stepCol = start.GridCol < halfC ? 1 : -1;

            int startRow = start.GridRow;
            int startCol = start.GridCol;
            int currentRow = startRow;
            int currentCol = startCol;

            // Row-start serpentine: alternates left→right, right→left each row.
            while (result.Count < count && currentRow >= 0 && currentRow < group.GridRows)
            {
                var rowPanels = new List<SimPanel>();

                // Collect from startCol going forward (stepCol direction)
                int col = currentCol;
                // Runs stop at the first empty cell or the first panel no longer in the group, so
                // a row is only taken as one contiguous run around the current column, never
                // across a gap.
                while (col >= 0 && col < group.GridCols)
                {
                    var p = group.Grid[currentRow, col];
                    if (p == null || !handleSet.Contains(p.Handle)) break;
                    if (!visited.Contains(p.Handle))
                    {
                        rowPanels.Add(p);
                        visited.Add(p.Handle);
                    }
                    col += stepCol;
                }

                // Collect from startCol going backward (opposite direction of stepCol)
                // This gives us the opposite extreme of the row
                int backCol = currentCol - stepCol;
                while (backCol >= 0 && backCol < group.GridCols)
                {
                    var p = group.Grid[currentRow, backCol];
                    if (p == null || !handleSet.Contains(p.Handle)) break;
                    if (!visited.Contains(p.Handle))
                    {
                        rowPanels.Add(p);
                        visited.Add(p.Handle);
                    }
                    backCol -= stepCol;
                }

                // Take up to count remaining
                foreach (var rp in rowPanels)
                {
                    if (result.Count >= count) break;
                    result.Add(rp);
                }

                // Row-snapping start: continue from the last panel collected in this row
                if (rowPanels.Count > 0)
                    currentCol = rowPanels[rowPanels.Count - 1].GridCol;
                
                // Toggle direction and move to next row
                stepCol = -stepCol;
                currentRow += stepRow;
            }

            return result;
        }

        private SimTrade TakePanels(SimGroup receiver, SimGroup donor, int count)
        {
            if (count <= 0 || donor.CurrentPanels.Count == 0) return null;

            count = Math.Min(count, donor.CurrentPanels.Count);

            // Respect receiver target: don't overfill past target during row trades
            int roomNeeded = Math.Max(0, receiver.Target - receiver.CurrentCount);
            if (roomNeeded > 0)
                count = Math.Min(count, roomNeeded);
            if (count <= 0) return null;

            // Smart extreme selection
            ExtremePoint extreme = null;
            string forcedSide = null;
            donor.UsedExtremes.TryGetValue(receiver.Handle, out forcedSide);

            // The first trade fixes the donor's side to the edge nearest that receiver. Later
            // trades follow the lock.
            if (donor.DonorSide == null)
            {
                // First trade: nearest extreme to this specific receiver
                extreme = donor.FindClosestExtreme(receiver.CentroidX, receiver.CentroidY, null);
                if (extreme != null)
                    donor.DonorSide = extreme.Label;
            }
            else if (donor.DonorSide == "both")
            {
                // Donor already absorbed into two neighbors — pick nearest extreme
                extreme = donor.FindClosestExtreme(receiver.CentroidX, receiver.CentroidY, null);
            }
            else
            {
                if (_groundMode)
                {
                    // GROUND MODE: only trade from the opposite side, which opens "both" absorption.
                    var nearestExt = donor.FindClosestExtreme(receiver.CentroidX, receiver.CentroidY, donor.DonorSide);
                    if (nearestExt != null && nearestExt.Label != donor.DonorSide)
                    {
                        extreme = nearestExt;
                        donor.DonorSide = "both";
                    }
                    else { return null; } // Giving up
                }
                else
                {
                    // Check if this is a boundary-crossing absorption
                    bool isAbsorption = donor.CurrentCount - count >= _n - 2 && donor.CurrentCount - count <= _n;

                    if (isAbsorption)
                    {
                        // DOUBLE ABSORPTION: Check if the closest extreme to THIS receiver is the opposite side!
                        var crossingExt = donor.FindClosestExtreme(receiver.CentroidX, receiver.CentroidY, donor.DonorSide);
                        if (crossingExt != null && crossingExt.Label != donor.DonorSide)
                        {
                            extreme = crossingExt;
                            donor.DonorSide = "both";
                        }
                        else
                        {
                            // Keep the locked side; fall back to the nearest extreme to this receiver
                            extreme = donor.Extremes.FirstOrDefault(e => e.Label == donor.DonorSide) ?? donor.FindClosestExtreme(receiver.CentroidX, receiver.CentroidY, null);
                        }
                    }
                    else
                    {
                        // NORMAL TRADE: Enforce side-lock to keep the hole front straight!
                        extreme = donor.Extremes.FirstOrDefault(e => e.Label == donor.DonorSide);
                        if (extreme == null)
                        {
                            // Locked side no longer listed: fall back to the panel nearest the first extreme.
                            var firstExt = donor.Extremes.FirstOrDefault();
                            if (firstExt != null)
                            {
                                // Find nearest actual panel to this extreme coordinate
                                SimPanel nearestPanel = null;
                                double minD = double.MaxValue;
                                foreach (var p in donor.CurrentPanels)
                                {
                                    double d = Dist(p.X, p.Y, firstExt.X, firstExt.Y);
                                    if (d < minD) { minD = d; nearestPanel = p; }
                                }
                                if (nearestPanel != null)
                                    extreme = new ExtremePoint { Panel = nearestPanel, Label = donor.DonorSide };
                            }
                        }
                    }
                }
            }
            if (extreme == null) return null;

            // Claim this extreme for the receiver
            donor.UsedExtremes[receiver.Handle] = extreme.Label;

            var taken = WalkFromExtreme(donor, extreme.Panel, count);
            if (taken.Count == 0) return null;

            // Remove from donor, add to receiver
            var handleSet = new HashSet<string>(taken.Select(p => p.Handle));
            // The panel lists and both centroids are updated here, so the next round of scoring
            // sees the new positions.
            donor.CurrentPanels.RemoveAll(p => handleSet.Contains(p.Handle));
            receiver.CurrentPanels.AddRange(taken);
            donor.RecalcCentroid();
            receiver.RecalcCentroid();

            return new SimTrade
            {
                ReceiverHandle = receiver.Handle,
                DonorHandle = donor.Handle,
                PanelHandles = taken.Select(p => p.Handle).ToList(),
                DonorSide = extreme.Label,
            };
        }
    }
}
