namespace ObteVio
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Given N panel clusters and P panels per string, computes target jumper lengths
    /// such that all strings reach exactly P panels.
    /// </summary>
    public static class JumperLengthPlanner
    {
        public class Target
        {
            public int ClusterIndex;      // which foreign cluster (0-based)
            public int BCount;            // panels in this cluster
            public int TargetLength;      // target total length (A + B)
            public int ACount;            // target A = TargetLength - BCount
        }

        /// <summary>
        /// Plans jumper lengths for a group with N foreign clusters.
        /// </summary>
        /// <param name="totalAvailablePanels">Total panels in group (main + all foreign clusters)</param>
        /// <param name="foreignClusterSizes">Size of each foreign cluster</param>
        /// <param name="panelsPerString">P: target panels per string</param>
        /// <returns>Per-cluster targets, or null if no valid combo exists</returns>
        public static List<Target> Plan(
            int totalAvailablePanels,
            List<int> foreignClusterSizes,
            int panelsPerString)
        {
            // With no foreign clusters there is nothing to plan; this returns an empty list rather
            // than null, and callers treat both as no plan.
            if (foreignClusterSizes == null || foreignClusterSizes.Count == 0)
                return new List<Target>();

            int P = panelsPerString;
            int N = foreignClusterSizes.Count;

            // Each cluster needs at least 2 panels to form a jumper with A >= 1
            // (A = targetLen - B, and A >= 1 so targetLen >= B + 1)
            // In practice minimum target = max(P - 2, B+1)
            int[] minTargets = new int[N];
            int sumMinTargets = 0;
            for (int i = 0; i < N; i++)
            {
                // Each target is at least P-2, at least B+1 so that A is 1 or more, and never
                // below 1. For example, with P=10 and B=3 the minimum is 8.
                minTargets[i] = Math.Max(Math.Max(P - 2, foreignClusterSizes[i] + 1), 1);
                // A cluster of P panels or more would need more than P, which no string can hold.
                if (minTargets[i] > P)
                    return null; // cluster too big for any valid A
                sumMinTargets += minTargets[i];
            }

            // suffix sums of minimums for later constraint propagation
            int[] suffixMinSums = new int[N + 1];
            // suffixMinSums[i] holds the sum of the minimums from cluster i to the end, so
            // suffixMinSums[N] is 0.
            for (int i = N - 1; i >= 0; i--)
                suffixMinSums[i] = suffixMinSums[i + 1] + minTargets[i];

            // Remaining main-only panels must be 0 or a feasible count
            int totalTarget = -1;
            // The combined jumper length can hold at most P per cluster and cannot exceed the
            // panels available.
            int maxTotalTarget = Math.Min(N * P, totalAvailablePanels);
            // This tries the smallest total first, which leaves the most panels on the main island
            // for ordinary strings.
            for (int numSumLen = sumMinTargets; numSumLen <= maxTotalTarget; numSumLen++)
            {
                int mainPanels = totalAvailablePanels - numSumLen;
                // What is left on the main island must be either nothing or a count that full
                // strings can use up.
                if (mainPanels == 0 || PanelGroupTradeCalculator.IsFeasibleCount(P, mainPanels))
                {
                    totalTarget = numSumLen;
                    break;
                }
            }

            if (totalTarget < 0)
                return null; // no combo found

            // Distribute totalTarget across N clusters, innermost first
            var targets = new List<Target>(N);
            int placedSoFar = 0;
            for (int i = 0; i < N; i++)
            {
                // Each cluster takes as much as it can, up to P, while leaving the minimums for
                // later clusters. For example, with a total of 17, P=10 and a later minimum of 8,
                // this cluster gets min(10, 9) = 9.
                int remaining = totalTarget - placedSoFar;
                int suffixMin = suffixMinSums[i + 1];
                int target = Math.Min(P, remaining - suffixMin);

                placedSoFar += target;
                targets.Add(new Target
                {
                    ClusterIndex = i,
                    BCount = foreignClusterSizes[i],
                    TargetLength = target,
                    ACount = target - foreignClusterSizes[i]
                });
            }

            return targets;
        }
    }
}
