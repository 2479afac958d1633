using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio
{
    /// <summary>
    /// Auto-tunes PanelGroupAdd parameters by sweeping gap values and evaluating the resulting grouping.
    /// Returns the gap that produces the fewest tiny groups and reasonable sizes.
    /// </summary>
    public static class PanelGroupAutoTuner
    {
        /// <summary>
        /// One boundary panel candidate used by the optimizer. Plain data; no AutoCAD references.
        /// CenterX/Y are the rotated-frame origin coordinates (matching the values produced by
        /// PanelGroupAddJig.CoordsTransform). ColumnDim/RowDim are the panel block's column/row
        /// dimensions (scaled by ColumnScale/RowScale at draw time — callers must apply scaling
        /// themselves before constructing these descriptors).
        /// </summary>
        public class PanelInfo
        {
            public double CenterX;
            public double CenterY;
            public double Angle; // radians
            public double ColumnDim;
            public double RowDim;
        }

        public class TuneResult
        {
            public double MaxPanelGap { get; set; }
            public int GroupCount { get; set; }
            public int MinGroupSize { get; set; }
            public int MaxGroupSize { get; set; }
            public double AvgGroupSize { get; set; }
            public int FragmentCount { get; set; } // groups below the minimum group size
            public int OversizedCount { get; set; } // groups exceeding max panels
            public double Score { get; set; } // lower is better
            public List<int> GroupSizes { get; set; }

            public string Summary => $"Gap {MaxPanelGap:F0}: {GroupCount} groups (avg {AvgGroupSize:F0} panels{(FragmentCount > 0 ? $", {FragmentCount} fragment(s)" : "")})";
        }

        // Project-policy bounds. Placement tuning uses them while searching; selection
        // creation uses them while validating a user's panel subset.
        public const int MIN_GROUP_SIZE = 25;
        public const int MAX_GROUP_SIZE = 600;

        /// <summary>
        /// Returns the grouping that would be produced at a given gap, or null when
        /// there are no panels.
        /// Pure — takes panel descriptors, not Autodesk.AutoCAD.DatabaseServices.ObjectIds, so it's
        /// directly unit-testable without an AutoCAD document open.
        /// </summary>
        public static TuneResult Evaluate(List<PanelInfo> panels, double gapValue)
        {
            if (panels == null || panels.Count == 0)
                return null;

            // Each panel grows by half the gap on every side, so two panels exactly one gap apart
            // just touch; the extra 5% absorbs rounding in the rotated coordinates. For example, a
            // gap of 100 gives an offset of 52.5.
            double maxOffset = gapValue / 2.0 * 1.05;

            // Union-Find for grouping
            var parent = new int[panels.Count];
            var rank = new int[panels.Count];
            // Every panel starts as its own root. Rank bounds tree height so repeated Find calls
            // stay shallow.
            for (int i = 0; i < panels.Count; i++) parent[i] = i;

            // Every pair is tested once, which is O(n²). Connectivity is transitive through the
            // union, so a chain of touching panels forms one group even when its ends are far
            // apart.
            for (int i = 0; i < panels.Count; i++)
            {
                for (int j = i + 1; j < panels.Count; j++)
                {
                    if (PanelsConnect(panels[i], panels[j], maxOffset))
                    {
                        Union(parent, rank, i, j);
                    }
                }
            }

            var groupMap = new Dictionary<int, int>();
            for (int i = 0; i < panels.Count; i++)
            {
                int root = Find(parent, i);
                if (!groupMap.ContainsKey(root)) groupMap[root] = 0;
                groupMap[root]++;
            }

            // Sizes are sorted largest first, so GroupSizes[0] is the biggest group. A non-empty
            // panel list always yields at least one group, so the zero fallbacks below are never
            // reached.
            var sizes = groupMap.Values.OrderByDescending(s => s).ToList();

            return new TuneResult
            {
                MaxPanelGap = gapValue,
                GroupCount = sizes.Count,
                MinGroupSize = sizes.Count > 0 ? sizes.Min() : 0,
                MaxGroupSize = sizes.Count > 0 ? sizes.Max() : 0,
                AvgGroupSize = sizes.Count > 0 ? sizes.Average() : 0,
                FragmentCount = sizes.Count(s => s < MIN_GROUP_SIZE),
                OversizedCount = sizes.Count(s => s > MAX_GROUP_SIZE),
                GroupSizes = sizes,
                Score = ComputeScore(sizes, gapValue)
            };
        }

        /// <summary>
        /// Sweep a range of gap values and return the best one.
        /// </summary>
        /// <param name="allResults">Receives all evaluated results for logging</param>
        public static TuneResult FindOptimalGap(List<PanelInfo> panels, double panelColumnDim, double panelRowDim,
            out List<TuneResult> allResults)
        {
            allResults = new List<TuneResult>();

            if (panels == null || panels.Count == 0)
                return null;

            TuneResult best = null;
            // The first lowest score wins, so on ties the smaller gap earlier in the sweep is
            // kept. The gap term in the score also favours small gaps.
            foreach (double gap in SweepGaps(panelColumnDim, panelRowDim))
            {
                var result = Evaluate(panels, gap);
                if (result == null)
                    continue;

                allResults.Add(result);
                if (best == null || result.Score < best.Score)
                    best = result;
            }

            return best;
        }

        /// <summary>
        /// Find the gap that produces the target number of groups.
        /// Returns the midpoint of the longest contiguous gap range that gives the target.
        /// </summary>
        public static double? FindGapForGroupCount(List<PanelInfo> panels, double colDim, double rowDim, int targetGroupCount)
        {
            if (panels == null)
                throw new ArgumentException("Panels are required.", nameof(panels));
            if (!IsPositiveFinite(colDim) || !IsPositiveFinite(rowDim))
                throw new ArgumentException("Panel dimensions must be positive and finite.");
            if (targetGroupCount < 1)
                throw new ArgumentException("Target group count must be positive.", nameof(targetGroupCount));
            // Unlike FindOptimalGap, this validates up front and throws rather than returning
            // null. An empty list passes validation and returns null because Evaluate gives null
            // for every gap.
            if (panels.Any(p => p == null || !IsPositiveFinite(p.ColumnDim) || !IsPositiveFinite(p.RowDim)))
                throw new ArgumentException("Every panel must have positive finite dimensions.", nameof(panels));

            double? bestGap = null;
            int bestRangeCount = 0;
            int currentRangeCount = 0;
            double currentRangeStart = 0;

            foreach (double g in SweepGaps(colDim, rowDim))
            {
                var result = Evaluate(panels, g);
                if (result != null && result.GroupCount == targetGroupCount)
                {
                    // A run is a stretch of consecutive sweep steps that all give the target
                    // count. Any step with another count resets it, so two separate runs are never
                    // merged.
                    if (currentRangeCount == 0)
                        currentRangeStart = g;
                    currentRangeCount++;

                    // Only a strictly longer run replaces the best one, so on equal lengths the
                    // earliest run wins. Because the midpoint is recomputed on every step of the
                    // current best run, it always reflects the run's full length so far.
                    if (currentRangeCount > bestRangeCount)
                    {
                        bestRangeCount = currentRangeCount;
                        // Return midpoint of the contiguous range
                        double mid = currentRangeStart + (g - currentRangeStart) / 2.0;
                        bestGap = mid;
                    }
                }
                else
                {
                    currentRangeCount = 0;
                }
            }

            return bestGap;
        }

        static bool IsPositiveFinite(double value)
        {
            // NaN fails the greater-than test already. The explicit check keeps the intent
            // visible, and the infinity check rejects positive infinity.
            return value > 0 && !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Fixed candidate schedule: 21 evenly spaced gaps from 0.3x the smaller to
        /// 3x the larger panel dimension.
        /// </summary>
        static IEnumerable<double> SweepGaps(double colDim, double rowDim)
        {
            // With column 2000 and row 1000, the sweep runs from 300 to 6000 in steps of 285. s is
            // converted to double before the division, so steps are never truncated.
            double minGap = Math.Min(colDim, rowDim) * 0.3;
            double maxGap = Math.Max(colDim, rowDim) * 3.0;
            for (int s = 0; s <= 20; s++)
                yield return minGap + (maxGap - minGap) * s / 20.0;
        }

        // Two panels connect if their OFFSET rectangles (panel dims + maxOffset on each
        // side) overlap, tested as rectangles in panel a's local frame.
        // Broad-phase rejection: if the panel centers are further apart than a generous
        // bound on both offset rectangles' reach, they cannot touch, so skip the trig.
        // Pure thin-value inputs (raw panel descriptors), not Autodesk.AutoCAD.DatabaseServices.ObjectIds - directly unit-testable.
        static bool PanelsConnect(PanelInfo a, PanelInfo b, double maxOffset)
        {
            double dx = b.CenterX - a.CenterX;
            double dy = b.CenterY - a.CenterY;
            // Each offset rectangle reaches at most its larger dimension plus twice the offset
            // from its centre, which is more than its half-diagonal. If the centres are farther
            // apart than the sum of both reaches, no overlap is possible.
            double reach = Math.Max(a.ColumnDim, a.RowDim) + Math.Max(b.ColumnDim, b.RowDim) + 4.0 * maxOffset;
            if (dx * dx + dy * dy > reach * reach)
                return false;

            double cos1 = Math.Cos(a.Angle);
            double sin1 = Math.Sin(a.Angle);
            // The test rotates into a's frame only and adds b's half-sizes along a's axes. This is
            // exact only when both panels share an angle.
            double dxLocal = Math.Abs(dx * cos1 + dy * sin1);
            double dyLocal = Math.Abs(-dx * sin1 + dy * cos1);
            double halfW1 = a.ColumnDim / 2.0 + maxOffset;
            double halfH1 = a.RowDim / 2.0 + maxOffset;
            double halfW2 = b.ColumnDim / 2.0 + maxOffset;
            double halfH2 = b.RowDim / 2.0 + maxOffset;
            // The comparison is strict, so rectangles that exactly share an edge do not connect.
            return dxLocal < halfW1 + halfW2 && dyLocal < halfH1 + halfH2;
        }

        static double ComputeScore(List<int> sizes, double gapValue)
        {
            double score = 0;

            // Penalize tiny groups (fragments)
            foreach (int s in sizes)
            {
                // Fragments cost 10 each. An oversized group costs 5 per 600-panel block, so a
                // 601-panel group costs 10, the same as one fragment.
                if (s < MIN_GROUP_SIZE)
                    score += 10; // heavy penalty per fragment
            }

            // Penalize oversized groups
            foreach (int s in sizes)
            {
                if (s > MAX_GROUP_SIZE)
                    score += 5 * Math.Ceiling((double)s / MAX_GROUP_SIZE);
            }

            // Slight preference for a smaller gap
            score += gapValue * 0.01;

            return score;
        }

        static int Find(int[] parent, int x)
        {
            if (parent[x] != x)
                parent[x] = Find(parent, parent[x]);
            return parent[x];
        }

        static void Union(int[] parent, int[] rank, int a, int b)
        {
            int rootA = Find(parent, a);
            int rootB = Find(parent, b);
            if (rootA == rootB) return;

            if (rank[rootA] < rank[rootB])
            {
                int swap = rootA;
                rootA = rootB;
                rootB = swap;
            }
            // The lower-rank root goes under the higher one. Rank grows only when two trees of
            // equal rank merge.
            parent[rootB] = rootA;
            if (rank[rootA] == rank[rootB])
                rank[rootA]++;
        }
    }
}
