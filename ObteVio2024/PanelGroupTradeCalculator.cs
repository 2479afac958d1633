using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio
{
    /// <summary>
    /// Pure arithmetic for the Panel Group Trading tool: which groups trade panels, how many move
    /// and which panels are taken. Methods here have no AutoCAD/WinForms dependency, which makes
    /// them easy to test.
    /// </summary>
    public static class PanelGroupTradeCalculator
    {
        /// <summary>
        /// Finds the best donor with panels for the given receiver, or null if none exists.
        /// Closer donors score higher; a donor without prior trades, a donor with a surplus and a
        /// donor able to cover the whole deficit each earn a bonus.
        /// </summary>
        public static TradePlan FindBestDonor(TradeGroupInfo receiver, List<TradeGroupInfo> allGroups) {
            // Only a receiver short of panels gets a plan; a zero or surplus deficit returns null.
            if (receiver.Deficit <= 0) return null;

            List<TradeGroupInfo> candidates = allGroups.Where(g => g.Handle != receiver.Handle).ToList();
            if (candidates.Count == 0) return null;

            TradePlan bestPlan = null;
            double bestScore = double.MinValue;

            // Ties keep the first donor in list order, because the score must be strictly greater
            // to replace it.
            foreach (var donor in candidates) {
                int donorPanels = donor.Panels.Count;
                if (donorPanels <= 0) continue;

                int panelsToMove = Math.Min(receiver.Deficit, donorPanels);
                if (panelsToMove <= 0) continue;

                double distance = Distance(receiver.CentroidX, receiver.CentroidY, donor.CentroidX, donor.CentroidY);

                // Distance is in drawing units, so the 500, 300 and 200 bonuses outweigh only as
                // many units of distance. A fresh donor 600 units away (-100) beats a traded donor
                // 50 units away (-50 + 300 = 250) only if it also has a surplus (-100 + 800 =
                // 700).
                double score = -distance;
                if (!donor.HasPriorTrades) score += 500;
                if (donor.Surplus > 0) score += 300;
                // panelsToMove is capped at the deficit, so this only fails when the donor holds
                // fewer panels than the receiver needs.
                if (panelsToMove >= receiver.Deficit)
                    score += 200; // Favouring giving enough to complete the receiving string

                if (score > bestScore) {
                    bestScore = score;
                    // Panels are chosen only for a new leader, so the row-end walk runs at most
                    // once per improvement.
                    List<TradePanel> selected = SelectPanelsFromRowEnds(
                        donor.Panels, panelsToMove, receiver.CentroidX, receiver.CentroidY);
                    bestPlan = new TradePlan(receiver, donor, selected, distance);
                }
            }

            return bestPlan;
        }

        /// <summary>
        /// True when <paramref name="totalPanels"/> can be split into strings of n-2 .. n panels each.
        /// </summary>
        public static bool IsFeasibleCount(int n, int totalPanels) {
            if (n <= 0 || totalPanels <= 0) return false;
            // Strings may run up to two short of n, but never below one panel. For n = 10, 25
            // panels fit as 3 strings of 8..10 (24..30), while 17 fails: one string holds at most
            // 10, and two need at least 16 but can hold 20, so 17 actually fits. For n = 3 every
            // count of 1 or more is feasible.
            int minPerString = Math.Max(n - 2, 1);
            // One string past the most that could hold minPerString each, so the loop always
            // reaches a t where t * minPerString exceeds the total.
            int maxStrings = totalPanels / minPerString + 1;
            for (int t = 1; t <= maxStrings; t++) {
                if (t * minPerString <= totalPanels && totalPanels <= t * n) return true;
                if (t * minPerString > totalPanels) break;
            }
            return false;
        }

        /// <summary>
        /// Closest feasible count to <paramref name="currentCount"/>. Searches tightest-first (distance from currentCount ascending, lower count first).
        /// </summary>
        public static int FindNearestFeasible(int n, int currentCount) {
            if (n <= 0) return currentCount;
            if (IsFeasibleCount(n, currentCount)) return currentCount;
            // Checks below before above at each distance, so ties go to the smaller count. Counts
            // are never pushed to zero or below.
            for (int i = 1; i <= n; i++) {
                if (currentCount - i > 0 && IsFeasibleCount(n, currentCount - i)) return currentCount - i;
                if (IsFeasibleCount(n, currentCount + i)) return currentCount + i;
            }
            // When nothing within n either side is feasible, the count is returned unchanged.
            return currentCount;
        }

        /// <summary>
        /// Picks per-group target counts along the principal axis so the sum equals the true total.
        /// </summary>
        public static int[] AssignFeasibleTargets(List<TradeGroupInfo> sortedGroups, int n) {
            int count = sortedGroups.Count;
            int[] targets = new int[count];
            int total = sortedGroups.Sum(g => g.Panels.Count);

            for (int i = 0; i < count; i++)
                targets[i] = FindNearestFeasible(n, sortedGroups[i].Panels.Count);

            // Positive means the rounded targets ask for more panels than exist, negative means
            // fewer. Each pass moves one group's target toward the real total.
            int adjustment = targets.Sum() - total;
            // Bounds the loop, because a pass may find no step that fits within the remaining
            // adjustment.
            int maxIterations = Math.Abs(adjustment) + count;
            int iter = 0;
            while (adjustment != 0 && iter++ < maxIterations) {
                int bestIdx = -1;
                int bestTarget = 0;
                int bestScore = int.MaxValue;
                for (int i = 0; i < count; i++) {
                    int delta = sortedGroups[i].Panels.Count;
                    int current = targets[i];
                    if (adjustment > 0) {
                        // Lowering a target may go to zero (an emptied group), which counts as
                        // allowed even though IsFeasibleCount rejects it.
                        for (int cand = current - 1; cand >= Math.Max(0, current - n); cand--) {
                            if (cand != 0 && !IsFeasibleCount(n, cand)) continue;
                            // A step may never overshoot the remaining adjustment, so the sum
                            // converges on the total without oscillating.
                            if (current - cand > adjustment) continue;
                            // Prefers the group whose new target stays closest to its real panel
                            // count. Only the nearest valid candidate per group is scored.
                            int score = Math.Abs(cand - delta);
                            if (score >= bestScore) break;
                            bestScore = score; bestIdx = i; bestTarget = cand;
                            break;
                        }
                    } else {
                        for (int cand = current + 1; cand <= current + n; cand++) {
                            if (!IsFeasibleCount(n, cand)) continue;
                            if (cand - current > -adjustment) continue;
                            int score = Math.Abs(cand - delta);
                            if (score >= bestScore) break;
                            bestScore = score; bestIdx = i; bestTarget = cand;
                            break;
                        }
                    }
                }

                // No group can step without overshooting, so the remaining mismatch is left in
                // place.
                if (bestIdx < 0) break;
                adjustment -= (targets[bestIdx] - bestTarget);
                targets[bestIdx] = bestTarget;
            }

            return targets;
        }

        /// <summary>
        /// Walks the groups in order along the principal axis and, for every group whose count is
        /// not feasible, trades panels with the next group along so the group reaches its nearest
        /// feasible count. Plans refer to the original groups; the input is left untouched.
        /// </summary>
        public static TradeResult ComputeAllTrades(List<TradeGroupInfo> allGroups) {
            var result = new TradeResult();
            if (allGroups == null || allGroups.Count < 2) return result;

            // Every group is assumed to share the first group's string size.
            int n = allGroups[0].PanelsPerString;
            if (n <= 0) return result;

            result.TotalReceivers = allGroups.Count(g => !IsFeasibleCount(n, g.Panels.Count));
            if (result.TotalReceivers == 0) return result;

            ComputePrincipalAxis(allGroups, out double axisX, out double axisY);

            // Work on copies: panel lists are reassigned between groups and must not touch the input.
            var work = allGroups.Select(g => new TradeGroupInfo(
                g.Name, g.Handle, new List<TradePanel>(g.Panels), g.PanelsPerString, g.HasPriorTrades)).ToList();

            // Ordered along the principal axis so each group trades with the next one along.
            var sortedGroups = work
                .OrderBy(g => g.CentroidX * axisX + g.CentroidY * axisY)
                .ToList();

            // Keyed on the untouched input so plans name the caller's objects, not the working
            // copies.
            var byHandle = allGroups.ToDictionary(g => g.Handle);
            for (int i = 0; i < sortedGroups.Count; i++) {
                var group = sortedGroups[i];
                // Groups fixed by an earlier trade are skipped. A feasible group can still be
                // broken by giving panels to the group before it, and it is not revisited.
                if (IsFeasibleCount(n, group.Panels.Count)) continue;

                int target = FindNearestFeasible(n, group.Panels.Count);
                int need = target - group.Panels.Count;
                if (need == 0) continue;

                int neighbourIndex = i + 1;
                // The last group along the axis has no next group, so it stays unbalanced when
                // infeasible.
                if (neighbourIndex >= sortedGroups.Count) continue;
                var neighbour = sortedGroups[neighbourIndex];
                if (neighbour.Panels.Count == 0) continue;

                // A positive need pulls panels from the next group, and a negative need pushes the
                // surplus onto it.
                TradeGroupInfo receiver = need > 0 ? group : neighbour;
                TradeGroupInfo donor = need > 0 ? neighbour : group;
                // The donor may hold fewer panels than needed, in which case the trade is partial.
                int amount = Math.Min(Math.Abs(need), donor.Panels.Count);
                if (amount <= 0) continue;

                var moved = SelectPanelsFromRowEnds(donor.Panels, amount, receiver.CentroidX, receiver.CentroidY);
                if (moved.Count == 0) continue;

                double dist = Distance(receiver.CentroidX, receiver.CentroidY, donor.CentroidX, donor.CentroidY);
                result.Plans.Add(new TradePlan(byHandle[receiver.Handle], byHandle[donor.Handle], moved, dist));

                var movedSet = new HashSet<string>(moved.Select(p => p.Handle));
                donor.Panels.RemoveAll(p => movedSet.Contains(p.Handle));
                receiver.Panels.AddRange(moved);
                // Centroids are refreshed so later trades measure from the new panel positions. An
                // emptied group keeps its old centroid.
                if (donor.Panels.Count > 0) {
                    donor.CentroidX = donor.Panels.Average(p => p.X);
                    donor.CentroidY = donor.Panels.Average(p => p.Y);
                }
                if (receiver.Panels.Count > 0) {
                    receiver.CentroidX = receiver.Panels.Average(p => p.X);
                    receiver.CentroidY = receiver.Panels.Average(p => p.Y);
                }
            }

            return result;
        }

        /// <summary>
        /// Nearest unlocked group holding panels. The line-of-sight checks look for the nearest group
        /// lying on the line from the receiver to another unlocked group further along or back; the
        /// nearest group is returned in every case, or -1 when there is none.
        /// </summary>
        public static int FindLineOfSightNeighbor(List<TradeGroupInfo> sortedGroups, int receiverIdx, HashSet<string> locked) {
            var receiver = sortedGroups[receiverIdx];
            int nearest = -1;
            double nearestDist = double.MaxValue;
            for (int i = 0; i < sortedGroups.Count; i++) {
                // The nearest candidate excludes the receiver itself, locked groups and empty
                // groups.
                if (i == receiverIdx || locked.Contains(sortedGroups[i].Handle) || sortedGroups[i].Panels.Count == 0) continue;
                double d = Distance(receiver.CentroidX, receiver.CentroidY, sortedGroups[i].CentroidX, sortedGroups[i].CentroidY);
                if (d < nearestDist) { nearestDist = d; nearest = i; }
            }
            if (nearest < 0) return -1;

            var near = sortedGroups[nearest];
            // The tolerance is half the distance to the nearest group, so it scales with the
            // layout spacing.
            double tol = nearestDist * 0.5;
            for (int i = receiverIdx + 1; i < sortedGroups.Count; i++) {
                if (i == nearest || locked.Contains(sortedGroups[i].Handle) || sortedGroups[i].Panels.Count == 0) continue;
                if (IsPointNearSegment(near.CentroidX, near.CentroidY,
                    receiver.CentroidX, receiver.CentroidY, sortedGroups[i].CentroidX, sortedGroups[i].CentroidY, tol))
                    return nearest;
            }
            for (int i = receiverIdx - 1; i >= 0; i--) {
                if (i == nearest || locked.Contains(sortedGroups[i].Handle) || sortedGroups[i].Panels.Count == 0) continue;
                if (IsPointNearSegment(near.CentroidX, near.CentroidY,
                    receiver.CentroidX, receiver.CentroidY, sortedGroups[i].CentroidX, sortedGroups[i].CentroidY, tol))
                    return nearest;
            }
            return nearest;
        }

        /// <summary>
        /// True when point P is within tolerance of segment AB.
        /// </summary>
        public static bool IsPointNearSegment(double px, double py, double ax, double ay, double bx, double by, double tolerance) {
            double dx = bx - ax, dy = by - ay;
            double lenSq = dx * dx + dy * dy;
            // A degenerate segment (A and B coincide) reduces to a point-distance test.
            if (lenSq < 1e-12) return Distance(px, py, ax, ay) <= tolerance;
            double t = ((px - ax) * dx + (py - ay) * dy) / lenSq;
            // Clamping t keeps the projection on the segment, so points beyond either end are
            // measured to that end.
            t = Math.Max(0, Math.Min(1, t));
            double projX = ax + t * dx, projY = ay + t * dy;
            return Distance(px, py, projX, projY) <= tolerance;
        }

        /// <summary>
        /// Eigenvector of the 2x2 covariance of group centroids corresponding to the largest eigenvalue (principal axis).
        /// Falls back to (1, 0) if degenerate.
        /// </summary>
        public static void ComputePrincipalAxis(List<TradeGroupInfo> groups, out double axisX, out double axisY) {
            axisX = 1; axisY = 0;
            if (groups == null || groups.Count < 2) return;

            double mx = groups.Average(g => g.CentroidX);
            double my = groups.Average(g => g.CentroidY);

            double sxx = 0, syy = 0, sxy = 0;
            foreach (var g in groups) {
                double dx = g.CentroidX - mx;
                double dy = g.CentroidY - my;
                sxx += dx * dx;
                syy += dy * dy;
                sxy += dx * dy;
            }

            // Closed-form largest eigenvalue of [[sxx, sxy], [sxy, syy]]. (lambda1 - syy, sxy) is
            // its eigenvector. When sxy is zero that vector can vanish, hence the axis-aligned
            // branch.
            double discr = Math.Sqrt((sxx - syy) * (sxx - syy) + 4 * sxy * sxy);
            double lambda1 = (sxx + syy + discr) / 2.0;

            if (Math.Abs(sxy) > 1e-10) {
                axisX = lambda1 - syy;
                axisY = sxy;
            } else {
                if (sxx >= syy) { axisX = 1; axisY = 0; }
                else { axisX = 0; axisY = 1; }
            }

            double mag = Math.Sqrt(axisX * axisX + axisY * axisY);
            if (mag > 1e-10) { axisX /= mag; axisY /= mag; }
        }

        /// <summary>
        /// Classic serpentine order for a matrix-ordered panel set: ascending row, alternating
        /// direction between rows. Panels without a Row are bucketed by Y, and panels without a Col
        /// are ordered by X.
        /// </summary>
        public static List<TradePanel> SnakeOrder(List<TradePanel> panels) {
            // Null or single-panel input comes back as the same list instance, not a copy.
            if (panels == null || panels.Count <= 1) return panels;

            var rows = panels
                .GroupBy(p => p.Row < 0 ? BucketCoordinate(p.Y, panels.Select(p2 => p2.Y)) : p.Row)
                .OrderBy(g => g.Key)
                .ToList();

            var ordered = new List<TradePanel>();
            bool ascending = true;
            foreach (var row in rows) {
                var inRow = ascending
                    ? row.OrderBy(p => p.Col >= 0 ? p.Col : p.X).ToList()
                    : row.OrderByDescending(p => p.Col >= 0 ? p.Col : p.X).ToList();
                ordered.AddRange(inRow);
                ascending = !ascending;
            }
            return ordered;
        }

        /// <summary>
        /// Integer bucket of a coordinate, counted from the smallest value in units of the median
        /// gap between the distinct values.
        /// </summary>
        public static int BucketCoordinate(double value, IEnumerable<double> allValues) {
            var distinct = allValues.Distinct().OrderBy(v => v).ToList();
            if (distinct.Count <= 1) return 0;

            var gaps = new List<double>();
            // Gaps below the bucket tolerance are rounding noise within one row or column.
            for (int i = 1; i < distinct.Count; i++) if (distinct[i] - distinct[i - 1] >= 1e-6) gaps.Add(distinct[i] - distinct[i - 1]);
            if (gaps.Count == 0) return 0;
            gaps.Sort();
            // For an even number of gaps this takes the upper of the two middle gaps. Example:
            // sorted gaps 1, 1, 5 give a unit of 1.
            double unit = gaps[gaps.Count / 2]; // median gap: odd-one-out values widen a mean but not a median

            // Near-identical values would divide by almost zero, so they all fall into bucket 0.
            if (unit < 1e-6) return 0;
            return (int)Math.Round((value - distinct[0]) / unit);
        }

        /// <summary>
        /// Picks the `count` panels from a donor group whose removal keeps the remaining donor panels
        /// in a usable shape. We project donor panels onto the donor's own principal axis, bucket them
        /// into a row × col grid and walk from the donor panel nearest the recipient in serpentine
        /// order. This prevents splitting a donor across /-shaped or staggered rows.
        /// </summary>
        public static List<TradePanel> SelectPanelsFromRowEnds(List<TradePanel> donorPanels, int count, double targetCentroidX, double targetCentroidY) {
            if (donorPanels == null || donorPanels.Count == 0 || count <= 0) return new List<TradePanel>();
            // One donor panel is returned even when count is larger, and regardless of the target.
            if (donorPanels.Count == 1) return new List<TradePanel>{donorPanels[0]};

            // Donor row axis: principal component of its panel positions
            double meanX = donorPanels.Average(p => p.X);
            double meanY = donorPanels.Average(p => p.Y);

            double sxx = 0, syy = 0, sxy = 0;
            foreach (var p in donorPanels) {
                double dx = p.X - meanX;
                double dy = p.Y - meanY;
                sxx += dx * dx; syy += dy * dy; sxy += dx * dy;
            }
            double discr = Math.Sqrt((sxx - syy) * (sxx - syy) + 4 * sxy * sxy);
            double lambda1 = (sxx + syy + discr) / 2.0;
            double rowAxisX = 1, rowAxisY = 0;
            if (Math.Abs(sxy) > 1e-10) {
                rowAxisX = lambda1 - syy; rowAxisY = sxy;
            } else {
                if (sxx >= syy) { rowAxisX = 1; rowAxisY = 0; }
                else { rowAxisX = 0; rowAxisY = 1; }
            }
            double rmag = Math.Sqrt(rowAxisX * rowAxisX + rowAxisY * rowAxisY);
            if (rmag > 1e-10) { rowAxisX /= rmag; rowAxisY /= rmag; }

            // Column axis perpendicular to row axis
            double colAxisX = -rowAxisY;
            double colAxisY = rowAxisX;

            // Project every donor panel onto both axes
            var projected = donorPanels.Select(p => new {
                Panel = p,
                U = (p.X - meanX) * rowAxisX + (p.Y - meanY) * rowAxisY,
                V = (p.X - meanX) * colAxisX + (p.Y - meanY) * colAxisY
            }).ToList();

            // Bucket U and V into discrete column (U) and row (V) coordinates, in units of the
            // median gap, so panels along the same row and column get the same bucket value.
            var allU = projected.Select(p => p.U);
            var allV = projected.Select(p => p.V);
            var bucketed = projected.Select(p => new {
                p.Panel,
                Row = BucketCoordinate(p.V, allV),
                Col = BucketCoordinate(p.U, allU)
            }).ToList();

            // Build a row × col grid lookup
            var grid = new Dictionary<int, Dictionary<int, TradePanel>>();
            foreach (var b in bucketed) {
                if (!grid.ContainsKey(b.Row)) grid[b.Row] = new Dictionary<int, TradePanel>();
                // Two panels landing in the same cell collapse to the later one, so that panel can
                // never be selected.
                grid[b.Row][b.Col] = b.Panel;
            }

            var sortedRowKeys = grid.Keys.OrderBy(r => r).ToList();

            // The walk starts at the donor panel nearest the target.
            double closestDist = double.MaxValue;
            int closestRow = 0, closestCol = 0;
            foreach (var b in bucketed) {
                double d = Distance(b.Panel.X, b.Panel.Y, targetCentroidX, targetCentroidY);
                if (d < closestDist) { closestDist = d; closestRow = b.Row; closestCol = b.Col; }
            }

            // Walk from the closest panel along the row; after exhausting that row's panels,
            // step to the next row and reverse the walk direction.
            var donorUsed = new HashSet<string>();
            var moved = new List<TradePanel>();

            // Initial walk direction within the row:
            // - If closest panel is at Col extremum (max Col), walk leftward only.
            // - If at min Col, walk rightward only.
            // - If in the middle, the side follows from the target's position along the row axis.
            var cols = grid[closestRow].Keys.OrderBy(c => c).ToList();
            int firstDir; // +1 walks toward larger col, -1 toward smaller
            // At either end of the row the walk heads inward, so the row is consumed from that
            // end.
            if (closestCol >= cols[cols.Count - 1]) firstDir = -1;
            else if (closestCol <= cols[0]) firstDir = +1;
            else {
                // Use row axis projection of target vs donor centroid to pick a side
                double targetMinusDonorCentroid = (targetCentroidX - meanX) * rowAxisX + (targetCentroidY - meanY) * rowAxisY;
                // The walk moves away from the target's side, so the panels left behind remain
                // contiguous on the far side.
                firstDir = targetMinusDonorCentroid < 0 ? +1 : -1;
            }

            // Rows are stepped through toward whichever neighbouring row lies farther from the
            // target on average; the first or last row steps inward.
            int snakeDir = 0;
            int rowIdx = sortedRowKeys.IndexOf(closestRow);
            if (rowIdx > 0 && rowIdx < sortedRowKeys.Count - 1) {
                var firstRow = grid[sortedRowKeys[rowIdx - 1]];
                var nextRow = grid[sortedRowKeys[rowIdx + 1]];
                double firstAvgDist = firstRow.Values.Average(p => Distance(p.X, p.Y, targetCentroidX, targetCentroidY));
                double nextAvgDist = nextRow.Values.Average(p => Distance(p.X, p.Y, targetCentroidX, targetCentroidY));
                // Advances toward the row farther from the target. The rows nearer the target are
                // visited after the walk runs off the far end.
                snakeDir = nextAvgDist > firstAvgDist ? +1 : -1;
            } else if (rowIdx == 0) {
                snakeDir = +1;
            } else {
                snakeDir = -1;
            }

            int currentRowCursor = rowIdx;
            int currentDir = firstDir;
            bool rowsReversed = false;

            // Start at the closest panel itself
            int startCol = closestCol;

            while (moved.Count < count && currentRowCursor >= 0 && currentRowCursor < sortedRowKeys.Count) {
                int rk = sortedRowKeys[currentRowCursor];
                // Every key comes from grid, so this guard only protects against a changed grid.
                if (!grid.ContainsKey(rk)) { currentRowCursor += snakeDir; continue; }

                var rowPanels = grid[rk];
                var rowCols = rowPanels.Keys.OrderBy(c => c).ToList();

                // Find the index in rowCols of the nearest col to startCol
                int startIdx = 0;
                int startBest = int.MaxValue;
                for (int k = 0; k < rowCols.Count; k++) {
                    // Ties go to the lower column, because the comparison is strict.
                    int d = Math.Abs(rowCols[k] - startCol);
                    if (d < startBest) { startBest = d; startIdx = k; }
                }

                var walkOrder = new List<int>();
                if (currentDir > 0) {
                    for (int k = startIdx; k < rowCols.Count; k++) walkOrder.Add(rowCols[k]);
                    for (int k = startIdx - 1; k >= 0; k--) walkOrder.Add(rowCols[k]);
                } else {
                    for (int k = startIdx; k >= 0; k--) walkOrder.Add(rowCols[k]);
                    for (int k = startIdx + 1; k < rowCols.Count; k++) walkOrder.Add(rowCols[k]);
                }

                foreach (int c in walkOrder) {
                    if (moved.Count >= count) break;
                    if (!rowPanels.ContainsKey(c)) continue;
                    var panel = rowPanels[c];
                    if (donorUsed.Contains(panel.Handle)) continue;
                    donorUsed.Add(panel.Handle);
                    moved.Add(panel);
                    startCol = c; // continue walking next row starting near here
                }

                // Reverses direction each row to give the serpentine. startCol carries the last
                // taken column, so each row resumes near where the previous one ended.
                currentDir = -currentDir;
                currentRowCursor += snakeDir;
                // Past the last row in snakeDir, the rows on the other side of the start row follow.
                if (!rowsReversed && (currentRowCursor < 0 || currentRowCursor >= sortedRowKeys.Count)) {
                    rowsReversed = true;
                    snakeDir = -snakeDir;
                    currentRowCursor = rowIdx + snakeDir;
                }
            }

            // May hold fewer than count panels when panels share a grid cell.
            return moved;
        }

        private static double Distance(double x1, double y1, double x2, double y2) {
            double dx = x2 - x1, dy = y2 - y1;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
