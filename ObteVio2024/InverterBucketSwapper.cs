/*
 * Takes strings, each given as a list of points, already split into buckets, and tries to lower
 * the total bucket cost by swapping pairs of compatible strings between buckets. Input is checked
 * first; any bad value returns a result with Invalid set and no costs. Geometry splits every
 * string into connected point clusters once. Bucket costs are memoized by their sorted member
 * list, so a bucket seen before costs nothing to look up again. Improve shares the owner and costs
 * arrays and the cache across all passes, and stops early when the evaluation or cached-distance
 * cap is hit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio
{
    // Module: bounded bucket-to-bucket estring, spatial cleanup.
    public sealed class BucketSwapResult
    {
        /// <summary>
        /// Sorted copies of the input buckets, replaced by swapped versions as swaps are accepted.
        /// Before is the summed cost of the input buckets; After is the summed cost of the buckets
        /// returned.
        /// </summary>
        public List<List<int>> Buckets { get; set; } = new List<List<int>>();
        public double Before { get; set; }
        public double After { get; set; }
        public int Passes { get; set; }
        public int Swaps { get; set; }
        /// <summary>
        /// Counts only uncached calls to Geometry.Cost; cache hits do not add to it.
        /// </summary>
        public int Evaluations { get; set; }
        public bool CapReached { get; set; }
        /// <summary>
        /// When set, Buckets holds only the sorted copies that were built before the check failed,
        /// and no cost fields are filled.
        /// </summary>
        public bool Invalid { get; set; }
    }

    public static class InverterBucketSwapper
    {
        /// <summary>
        /// Two points of a string closer than 1.3 module long sides belong to the same cluster.
        /// </summary>
        public const double AdjacentL = 1.3;
        /// <summary>
        /// The longest link inside a bucket's spanning tree is free up to 1 + 3 = 4 long sides;
        /// each long side beyond that adds 1 to the cost.
        /// </summary>
        public const double BridgeToleranceL = 3.0;
        /// <summary>
        /// The distance from a string to the bucket centroid is charged in steps of 20 long sides,
        /// so a 40-long-side homerun adds 2.
        /// </summary>
        public const double HomerunUnitL = 20.0;
        /// <summary>
        /// Caller limits are clamped down to these values after validation, so a larger argument
        /// never raises them.
        /// </summary>
        public const int MaxPasses = 20;
        public const int MaxEvaluations = 200000;
        public const int MaxStrings = 2000;
        public const int MaxBucketStrings = 64;
        public const int MaxPointsPerString = 256;
        public const int MaxBucketComponents = 512;
        public const int MaxCachedDistances = 1000000;
        public const double MaxCoordinate = 1000000000000.0;

        public static BucketSwapResult Improve(
            IReadOnlyList<IReadOnlyList<(double x, double y)>> stringPoints,
            IReadOnlyList<IReadOnlyList<int>> buckets, double moduleLongSide,
            IReadOnlyList<int> compatibility = null, int maxPasses = MaxPasses,
            int maxEvaluations = MaxEvaluations, int maxCachedDistances = MaxCachedDistances)
        {
            var result = new BucketSwapResult { Buckets = new List<List<int>>() };
            bool invalid = buckets == null;
            if (buckets != null)
                foreach (var source in buckets) { var bucket = source == null ? new List<int>() : new List<int>(source); bucket.Sort(); result.Buckets.Add(bucket); invalid |= source == null || bucket.Count > MaxBucketStrings; }
            // maxEvaluations must be at least the bucket count because the initial costing step
            // may need one evaluation per bucket.
            invalid |= stringPoints == null || !Finite(moduleLongSide) || moduleLongSide <= 0 || moduleLongSide > MaxCoordinate || maxPasses < 1 || maxEvaluations < 1 || maxCachedDistances < 1 || buckets != null && maxEvaluations < buckets.Count;
            if (stringPoints != null)
            {
                invalid |= stringPoints.Count > MaxStrings || compatibility != null && compatibility.Count != stringPoints.Count;
                foreach (var points in stringPoints)
                {
                    if (points == null || points.Count == 0 || points.Count > MaxPointsPerString) { invalid = true; continue; }
                    foreach (var point in points) invalid |= !Finite(point.x) || !Finite(point.y) || Math.Abs(point.x) > MaxCoordinate || Math.Abs(point.y) > MaxCoordinate;
                }
            }
            var touched = new HashSet<int>();
            foreach (var bucket in result.Buckets)
                foreach (int index in bucket)
                    if (stringPoints == null || index < 0 || index >= stringPoints.Count || !touched.Add(index)) invalid = true;
            if (invalid) { result.Invalid = true; return result; }
            maxPasses = Math.Min(maxPasses, MaxPasses);
            maxEvaluations = Math.Min(maxEvaluations, MaxEvaluations);
            maxCachedDistances = Math.Min(maxCachedDistances, MaxCachedDistances);
            var geometry = new Geometry(stringPoints, moduleLongSide);
            // Rejects a bucket whose strings together have more than 512 clusters, because Cost
            // runs a quadratic spanning-tree pass over them.
            foreach (var bucket in result.Buckets) if (geometry.ComponentCount(bucket) > MaxBucketComponents) { result.Invalid = true; return result; }
            var cache = new Dictionary<string, double>();
            var costs = new double[buckets.Count];
            // Initial bucket costs seed both the cache and the costs array; the success flag from
            // Cost is not checked here.
            for (int i = 0; i < costs.Length; i++) { Cost(result.Buckets[i], geometry, cache, result, maxEvaluations, out costs[i]); result.Before += costs[i]; }
            result.After = result.Before;

            // Only bucketed strings are tried, in ascending index order; owner maps each of them
            // to the index of its current bucket.
            var eligible = new List<int>(touched);
            eligible.Sort();
            var owner = new int[stringPoints.Count];
            for (int b = 0; b < result.Buckets.Count; b++) foreach (int index in result.Buckets[b]) owner[index] = b;
            bool improved = true;
            // Each pass tries every pair; passes repeat while the last one accepted a swap and the
            // pass limit is not reached.
            while (improved && result.Passes < maxPasses)
            {
                result.Passes++;
                improved = false;
                for (int a = 0; a < eligible.Count; a++)
                    for (int b = a + 1; b < eligible.Count; b++)
                    {
                        int ia = eligible[a], ib = eligible[b], ba = owner[ia], bb = owner[ib];
                        if (ba == bb) continue;
                        // With compatibility labels, strings must share a label; without them,
                        // they must have the same point count.
                        bool compatible = compatibility != null ? compatibility[ia] == compatibility[ib] : stringPoints[ia].Count == stringPoints[ib].Count;
                        if (!compatible) continue;
                        // The check runs before any new distances are computed; returning through
                        // Finish keeps the swaps already accepted.
                        if (geometry.CachedDistances >= maxCachedDistances) { result.CapReached = true; return Finish(result, costs); }
                        var candidateA = Replace(result.Buckets[ba], ia, ib);
                        var candidateB = Replace(result.Buckets[bb], ib, ia);
                        double costAB, costBA, costA, costB;
                        // If any cold evaluation reaches the cap, do not start a possibly partial swap.
                        // Comparing candidate sums against partially cached or capped old-bucket costs can otherwise invent an improvement.
                        if (!Cost(candidateA, geometry, cache, result, maxEvaluations, out costAB) ||
                            !Cost(candidateB, geometry, cache, result, maxEvaluations, out costBA) ||
                            !Cost(result.Buckets[ba], geometry, cache, result, maxEvaluations, out costA) ||
                            !Cost(result.Buckets[bb], geometry, cache, result, maxEvaluations, out costB))
                            return Finish(result, costs);
                        // A swap is taken only if it lowers the pair's cost by more than 1e-9, so
                        // rounding noise cannot cause swaps back and forth. Example: old 2.5 + 1.0
                        // = 3.5 against new 1.8 + 1.2 = 3.0 is accepted.
                        if (costAB + costBA < costA + costB - 1e-9)
                        {
                            // The swap takes effect at once: later pairs in the same pass read the
                            // updated owner array and buckets.
                            result.Buckets[ba] = candidateA; result.Buckets[bb] = candidateB;
                            owner[ia] = bb; owner[ib] = ba; costs[ba] = costAB; costs[bb] = costBA;
                            result.Swaps++; improved = true;
                        }
                    }
            }
            return Finish(result, costs);
        }

        /// <summary>
        /// After is summed from the per-bucket costs kept in step with accepted swaps, so it
        /// matches the returned buckets even after an early stop.
        /// </summary>
        private static BucketSwapResult Finish(BucketSwapResult result, double[] costs)
        { result.After = 0; foreach (double cost in costs) result.After += cost; return result; }

        /// <summary>
        /// The result is sorted again so that its cache key matches any earlier evaluation of the
        /// same member set.
        /// </summary>
        private static List<int> Replace(List<int> members, int remove, int add)
        { var result = new List<int>(members); result.Remove(remove); result.Add(add); result.Sort(); return result; }

        /// <summary>
        /// Looks up the cost by the comma-joined sorted indices; on a miss it evaluates unless the
        /// evaluation limit is reached, in which case it sets CapReached and returns false.
        /// </summary>
        private static bool Cost(List<int> members, Geometry geometry, Dictionary<string,double> cache,
            BucketSwapResult result, int limit, out double cost)
        {
            string key = string.Join(",", members);
            if (cache.TryGetValue(key, out cost)) return true;
            // The equality test holds because Evaluations rises by exactly one per miss, starting
            // from zero.
            if (result.Evaluations == limit) { result.CapReached = true; return false; }
            cost = geometry.Cost(members); result.Evaluations++; cache.Add(key, cost); return true;
        }

        private static bool Finite(double value)
        { return !double.IsNaN(value) && !double.IsInfinity(value); }

        /// <summary>
        /// Euclidean distance computed on components scaled by the larger difference, so squaring
        /// cannot overflow or underflow. Example: dx 3, dy 4 gives m 4, then 4 × sqrt(0.5625 + 1) =
        /// 5.
        /// </summary>
        private static double Distance(in (double x, double y) a, in (double x, double y) b)
        {
            double dx = Math.Abs(a.x - b.x), dy = Math.Abs(a.y - b.y);
            double m = Math.Max(dx, dy);
            if (m == 0 || double.IsInfinity(m)) return m;
            dx /= m; dy /= m;
            return m * Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Union-find root lookup with path halving: each visited node is pointed at its
        /// grandparent.
        /// </summary>
        private static int Root(int[] parents, int i)
        { while (parents[i] != i) { parents[i] = parents[parents[i]]; i = parents[i]; } return i; }

        /// <summary>
        /// Holds each string split into clusters of points chained within AdjacentL long sides,
        /// plus a memo of cluster-to-cluster distances.
        /// </summary>
        private sealed class Geometry
        {
            /// <summary>
            /// Number of memoized cluster pairs; Improve compares it with its distance cap.
            /// </summary>
            public int CachedDistances { get { return distances.Count; } }
            private readonly IReadOnlyList<IReadOnlyList<(double x, double y)>> strings;
            /// <summary>
            /// Clusters from all strings share one numbered list; stringComponents[s] holds the
            /// cluster numbers of string s.
            /// </summary>
            private readonly List<List<(double x, double y)>> components = new List<List<(double x, double y)>>();
            private readonly List<int>[] stringComponents;
            private readonly Dictionary<(int, int), double> distances = new Dictionary<(int, int), double>();
            private readonly double length;
            public int ComponentCount(List<int> members)
            { int count = 0; foreach (int member in members) count += stringComponents[member].Count; return count; }

            public Geometry(IReadOnlyList<IReadOnlyList<(double x, double y)>> strings, double length)
            {
                this.strings = strings; this.length = length;
                stringComponents = new List<int>[strings.Count];
                double adjacent = InverterBucketSwapper.AdjacentL * length;
                for (int s = 0; s < strings.Count; s++)
                {
                    var points = strings[s]; int[] parent = new int[points.Count];
                    var cells = new Dictionary<(double, double), List<int>>();
                    for (int i = 0; i < points.Count; i++)
                    {
                        parent[i] = i;
                        // Grid cells have the same side as the adjacency radius, so any point
                        // within that radius lies in the same cell or one of the eight neighbours.
                        var cell = (Math.Floor(points[i].x / adjacent), Math.Floor(points[i].y / adjacent));
                        for (int nextX = -1; nextX <= 1; nextX++)
                            for (int nextY = -1; nextY <= 1; nextY++)
                                if (cells.TryGetValue((cell.Item1 + nextX, cell.Item2 + nextY), out var inCell))
                                    foreach (int other in inCell)
                                        if (Distance(points[i], points[other]) <= adjacent) parent[Root(parent, i)] = Root(parent, other);
                        if (!cells.TryGetValue(cell, out var members)) cells[cell] = members = new List<int>();
                        members.Add(i);
                    }
                    var roots = new Dictionary<int, int>(); stringComponents[s] = new List<int>();
                    for (int i = 0; i < points.Count; i++)
                    {
                        int root = Root(parent, i); int component;
                        // Clusters are numbered in the order their first point appears in the
                        // string.
                        if (!roots.TryGetValue(root, out component)) { roots[root] = component = components.Count; components.Add(new List<(double,double)>()); stringComponents[s].Add(component); }
                        components[component].Add(points[i]);
                    }
                }
            }

            private double Between(int a, int b)
            {
                // The key is ordered so that (a, b) and (b, a) share one memo entry.
                var key = a < b ? (a, b) : (b, a);
                if (distances.TryGetValue(key, out double value)) return value;
                value = double.PositiveInfinity;
                // Brute-force closest pair between the two clusters, costing the product of their
                // point counts.
                foreach (var p in components[a]) foreach (var q in components[b]) value = Math.Min(value, Distance(p, q));
                distances.Add(key, value); return value;
            }

            /// <summary>
            /// Cost is the longest edge of a minimum spanning tree over the bucket's clusters,
            /// beyond the free tolerance, plus each string's homerun distance to the point
            /// centroid, all in long-side units. An empty bucket costs 0.
            /// </summary>
            public double Cost(List<int> members)
            {
                if (members.Count == 0) return 0;
                var all = new List<int>(); double cx = 0, cy = 0; long n = 0;
                foreach (int s in members) n += strings[s].Count;
                // Each coordinate is divided by n before it is added, which keeps the running sums
                // near the size of the coordinates.
                foreach (int s in members) { all.AddRange(stringComponents[s]); foreach (var p in strings[s]) { cx += p.x / n; cy += p.y / n; } }
                var root = (cx, cy);
                var distance = new double[all.Count]; var done = new bool[all.Count];
                for (int i = 0; i < distance.Length; i++) distance[i] = double.PositiveInfinity;
                // This is Prim's algorithm starting from cluster 0. Its own distance of 0 is taken
                // first and adds nothing to span.
                distance[0] = 0;
                double span = 0;
                for (int iteration = 0; iteration < all.Count; iteration++)
                {
                    int j = -1;
                    for (int i = 0; i < all.Count; i++) if (!done[i] && (j < 0 || distance[i] < distance[j])) j = i;
                    // span tracks the largest edge added to the tree, which is the longest link
                    // needed to connect all clusters.
                    done[j] = true; span = Math.Max(span, distance[j]);
                    for (int i = 0; i < all.Count; i++) if (!done[i]) distance[i] = Math.Min(distance[i], Between(all[j], all[i]));
                }
                double homerunUnits = 0;
                foreach (int s in members)
                {
                    double value = double.PositiveInfinity;
                    // A string's homerun is the distance from its nearest point to the centroid,
                    // not from its first point.
                    foreach (var p in strings[s]) value = Math.Min(value, Distance(p, root));
                    homerunUnits += value / length / InverterBucketSwapper.HomerunUnitL;
                }
                // Example with a long side of 2: a span of 12 is 6 long sides, so 6 − 1 − 3 = 2,
                // plus the summed homerun units. A span of 4 long sides or less contributes 0.
                return Math.Max(0, span / length - 1 - InverterBucketSwapper.BridgeToleranceL) + homerunUnits;
            }
        }
    }
}
