/*
 * Searches the ways to spread a total T over a cluster of groups and keeps the plan that ranks
 * best. Solve tries active-group counts from a lower bound up to the cluster size and walks each
 * subset of that size in lexicographic order. For each subset it enumerates target vectors drawn
 * from the feasible counts and scores them with BuildPlan. On a tie the earlier plan is kept, so
 * smaller subsets and earlier vectors win.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio
{
    public static class LexMinClusterSolver
    {
        /// <summary>
        /// Caps the vectors collected per subset. Once the cap is reached the search stops, so only
        /// the first 5,000 vectors in depth-first order are scored for that subset.
        /// </summary>
        private const int MaxAssignmentsPerSubset = 5_000;

        public sealed class Options
        {
            /// <summary>
            /// A group counts as unchanged when its target differs from its current count by at
            /// most this much.
            /// </summary>
            public int UnchangedDeltaMax { get; set; } = 2;
            public int? MinActiveCountOverride { get; set; } = null;
        }

        public sealed class Plan
        {
            public int ActiveCount;
            public int FullStringCount;
            public int UnchangedCount;
            public int TotalDisruption;
            public Dictionary<string, int> Targets = new Dictionary<string, int>();

            /// <summary>
            /// Returns a negative value when this plan ranks better: more unchanged groups first,
            /// then more full strings, then less total disruption. For example, 4 unchanged against
            /// 3 gives 3 - 4 = -1. A null other ranks below this plan.
            /// </summary>
            public int CompareLex(Plan other)
            {
                if (other == null) return -1;
                var c = other.UnchangedCount - UnchangedCount;
                if (c != 0) return c;
                c = other.FullStringCount - FullStringCount;
                if (c != 0) return c;
                return TotalDisruption - other.TotalDisruption;
            }
        }

        public static Plan Solve(List<AutoFillSimulator.SimGroup> cluster, int T, int n, Options opts = null)
        {
            opts = opts ?? new Options();
            int N = cluster.Count;
            // An empty cluster yields a plan with no targets, and a zero total assigns 0 to every
            // group without searching.
            if (N == 0) return new Plan { ActiveCount = 0 };

            if (T == 0)
            {
                var zero = new Plan { ActiveCount = 0, TotalDisruption = 0 };
                foreach (var g in cluster) zero.Targets[g.Handle] = 0;
                return zero;
            }

            var feasibleNonZero = new List<int>();
            // Builds the feasible counts in ascending order, which the DFS relies on for its break
            // and bounds.
            for (int i = 1; i <= T; i++)
                if (PanelGroupTradeCalculator.IsFeasibleCount(n, i)) feasibleNonZero.Add(i);

            int minCurrent = cluster.Count(g => g.CurrentCount > 0);
            // The lower bound is at least 1 and at most the number of groups now in use. For
            // example, T = 40, n = 10 and three groups in use give max(1, min(3, ceil(40 / 20))) =
            // 2.
            int kMin = opts.MinActiveCountOverride ??
                       Math.Max(1, Math.Min(minCurrent, (int)Math.Ceiling(T / (2.0 * n))));

            Plan best = null;

            for (int k = kMin; k <= N; k++)
            {
                foreach (var activeIdx in Subsets(N, k))
                {
                    var currents = new int[k];
                    for (int i = 0; i < k; i++)
                        currents[i] = cluster[activeIdx[i]].CurrentCount;

                    foreach (var targets in EnumerateTargetAssignments(currents, T, n, feasibleNonZero))
                    {
                        var candidate = BuildPlan(cluster, activeIdx, targets, n, opts);
                        if (best == null || candidate.CompareLex(best) < 0)
                            best = candidate;
                    }
                }
            }
            // Null when no subset size from the lower bound upward yields a vector summing to T.
            return best;
        }

        /// <summary>
        /// DFS for all vectors (each element from <paramref name="feasibleNonZero"/>) summing to <paramref name="T"/>.
        /// </summary>
        private static IEnumerable<int[]> EnumerateTargetAssignments(
            int[] currents, int T, int n, List<int> feasibleNonZero)
        {
            var K = currents.Length;
            var acc = new int[K];
            var results = new List<int[]>();

            // Returns false only to abort the whole search once the cap is hit; true lets the
            // sibling values be tried.
            bool Recurse(int depth, int remaining)
            {
                if (results.Count >= MaxAssignmentsPerSubset) return false;

                if (depth == K)
                {
                    if (remaining == 0)
                        results.Add((int[])acc.Clone());
                    return results.Count < MaxAssignmentsPerSubset;
                }

                var remainingSlots = K - depth;
                int minFeas = feasibleNonZero[0];
                int maxFeas = feasibleNonZero[feasibleNonZero.Count - 1];
                // Prunes a branch when the remaining total can't be met by the slots left, even at
                // all-minimum or all-maximum feasible counts.
                if (remaining < minFeas * remainingSlots) return true;
                if (remaining > maxFeas * remainingSlots) return true;

                foreach (var f in feasibleNonZero)
                {
                    // Because the list is ascending, all later values are also too large. With
                    // feasible {8, 9, 10}, K = 2 and T = 18, the vectors come out as (8,10),
                    // (9,9), (10,8).
                    if (f > remaining) break;
                    int after = remaining - f;
                    if (remainingSlots - 1 > 0)
                    {
                        if (after < minFeas * (remainingSlots - 1)) continue;
                        if (after > maxFeas * (remainingSlots - 1)) continue;
                    }
                    else if (after != 0)
                    {
                        continue;
                    }

                    acc[depth] = f;
                    if (!Recurse(depth + 1, after))
                        return false;
                }
                return true;
            }

            Recurse(0, T);
            return results;
        }

        private static Plan BuildPlan(List<AutoFillSimulator.SimGroup> cluster, int[] activeIdx,
            int[] targets, int n, Options opts)
        {
            var plan = new Plan { ActiveCount = activeIdx.Length };
            int N = cluster.Count;
            var activeSet = new bool[N];
            for (int i = 0; i < activeIdx.Length; i++) activeSet[activeIdx[i]] = true;

            int totalDisruption = 0, fullStrings = 0, unchanged = 0;
            for (int gIdx = 0; gIdx < N; gIdx++)
            {
                var currentCount = cluster[gIdx].CurrentCount;
                int assigned;
                if (activeSet[gIdx])
                {
                    var position = Array.IndexOf(activeIdx, gIdx);
                    assigned = targets[position];
                }
                else
                {
                    assigned = 0;
                }
                plan.Targets[cluster[gIdx].Handle] = assigned;
                var delta = Math.Abs(assigned - currentCount);
                totalDisruption += delta;
                // Inactive groups also count as unchanged when their current count is within the
                // tolerance of zero.
                if (delta <= opts.UnchangedDeltaMax) unchanged++;
                if (assigned > 0) fullStrings += CountFullStrings(assigned, n);
            }

            plan.TotalDisruption = totalDisruption;
            plan.UnchangedCount = unchanged;
            plan.FullStringCount = fullStrings;
            return plan;
        }

        /// <summary>
        /// Peels off strings of n while the leftover is zero or at least n - 2. With n = 10, a
        /// total of 20 gives 2 and 18 gives 1. A total of 25 gives 1, because its second leftover,
        /// 5, is below 8.
        /// </summary>
        private static int CountFullStrings(int total, int n)
        {
            if (total < n) return 0;
            int count = 0;
            for (int remaining = total; remaining >= n; remaining -= n)
            {
                var leftover = remaining - n;
                if (leftover == 0) { count += 1; break; }
                if (leftover < n - 2) break;
                count += 1;
            }
            return count;
        }

        /// <summary>
        /// Yields k-of-N index combinations in lexicographic order, each as a fresh copy because
        /// idx is reused. When k = 0 it yields one empty array.
        /// </summary>
        private static IEnumerable<int[]> Subsets(int N, int k)
        {
            if (k < 0 || k > N) yield break;
            if (k == 0) { yield return Array.Empty<int>(); yield break; }

            var idx = new int[k];
            for (int i = 0; i < k; i++) idx[i] = i;
            while (true)
            {
                yield return (int[])idx.Clone();
                // Finds the rightmost index not yet at its highest value, bumps it, and resets the
                // following indices to consecutive values; with N = 4 and k = 2, [0,3] becomes
                // [1,2].
                int i = k - 1;
                while (i >= 0 && idx[i] == N - k + i) i--;
                if (i < 0) yield break;
                idx[i]++;
                for (int j = i + 1; j < k; j++) idx[j] = idx[j - 1] + 1;
            }
        }
    }
}
