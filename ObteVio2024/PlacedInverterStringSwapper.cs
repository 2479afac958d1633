/*
 * Searches for pairwise swaps of strings between inverters whose positions are already fixed, to
 * lower a summed per-inverter wiring cost. Improve validates the inputs and builds owner and slot
 * tables. It precomputes point clusters for each string in Geometry, then repeatedly scores
 * eligible cross-inverter pairs of equal-length, same-zone strings and applies the single best
 * swap. It stops when no swap gains more than MinGain or a cap is hit. Costs go through a memo
 * keyed by inverter and member set, and each uncached evaluation counts toward a budget.
 * ApplyToEntries rewrites per-inverter entry lists from a resulting assignment, and InverterCost
 * scores one group alone.
 */
using System;
using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// Full string x inverter local search for one existing placement.
    /// No CAD objects, RNG, I/O or global state.
    /// </summary>
    public static class PlacedInverterStringSwapper
    {
        /// <summary>
        /// Distance constants are multiples of moduleLongSide: points of one string within
        /// AdjacentL lengths join one component, and the largest spanning gap beyond one length is
        /// free up to BridgeToleranceL; HomerunUnitL and OffsetUnitL divide the other two cost
        /// terms.
        /// </summary>
        public const double AdjacentL = 1.3;
        public const double BridgeToleranceL = 3.0;
        public const double HomerunUnitL = 20.0;
        public const double OffsetUnitL = 3.0;
        public const double MinGain = 1.0e-6;
        /// <summary>
        /// These limits also act as ceilings, since Improve clamps caller-supplied caps to them
        /// after validation, so larger arguments have no effect.
        /// </summary>
        public const int MaxIterations = 64;
        public const int MaxPairsPerZone = 20000;
        public const int MaxEvaluations = 200000;
        public const int MaxStrings = 2000;
        public const int MaxInverters = 512;
        public const int MaxStringsPerInverter = 64;
        public const int MaxPointsPerString = 256;
        public const int MaxInverterComponents = 512;
        public const double MaxCoordinate = 1.0e12;
        /// <summary>
        /// Bounds the component-pair distance memo in Geometry; once it is full, further pairs are
        /// recomputed on every request instead of stored.
        /// </summary>
        private const int MaxCachedDistances = 1000000;

        public static PlacedSwapResult Improve(
            IReadOnlyList<IReadOnlyList<(double x, double y)>> stringPoints,
            IReadOnlyList<int> stringLengths,
            IReadOnlyList<string> stringZones,
            IReadOnlyList<IReadOnlyList<int>> inverterStrings,
            IReadOnlyList<(double x, double y)?> inverterPoints,
            double moduleLongSide,
            int maxIterations = MaxIterations,
            int maxPairsPerZone = MaxPairsPerZone,
            int maxEvaluations = MaxEvaluations)
        {
            // The public overload fixes the component cap at MaxInverterComponents.
            return Improve(stringPoints, stringLengths, stringZones, inverterStrings,
                inverterPoints, moduleLongSide, maxIterations, maxPairsPerZone,
                maxEvaluations, MaxInverterComponents);
        }

        internal static PlacedSwapResult Improve(
            IReadOnlyList<IReadOnlyList<(double x, double y)>> stringPoints,
            IReadOnlyList<int> stringLengths,
            IReadOnlyList<string> stringZones,
            IReadOnlyList<IReadOnlyList<int>> inverterStrings,
            IReadOnlyList<(double x, double y)?> inverterPoints,
            double moduleLongSide,
            int maxIterations,
            int maxPairsPerZone,
            int maxEvaluations,
            int maxInverterComponents)
        {
            // The result starts with a copy of the input assignment, so any early return hands
            // back the unchanged grouping; null groups become empty lists.
            var result = new PlacedSwapResult { Assignment = Copy(inverterStrings) };
            // A length mismatch, oversize input, a bad module length, a cap below one, or a string
            // with no points, too many points or a bad coordinate marks the call Invalid without
            // searching.
            if (stringPoints == null || stringLengths == null || stringZones == null ||
                inverterStrings == null || inverterPoints == null ||
                stringLengths.Count != stringPoints.Count || stringZones.Count != stringPoints.Count ||
                inverterPoints.Count != inverterStrings.Count ||
                stringPoints.Count > MaxStrings || inverterStrings.Count > MaxInverters ||
                !ValidLength(moduleLongSide) || maxIterations < 1 ||
                maxPairsPerZone < 1 || maxEvaluations < 1 || maxInverterComponents < 1 ||
                !ValidStrings(stringPoints))
            {
                result.Invalid = true;
                return result;
            }
            // owner maps each string to its inverter and position to its slot in that inverter's
            // list; strings listed by no inverter keep owner -1 and are never swapped.
            var owner = new int[stringPoints.Count];
            var position = new int[stringPoints.Count];
            for (int s = 0; s < owner.Length; s++) owner[s] = -1;
            for (int qi = 0; qi < inverterStrings.Count; qi++)
            {
                var members = inverterStrings[qi];
                if (members == null || members.Count > MaxStringsPerInverter ||
                    (inverterPoints[qi].HasValue && !ValidPoint(inverterPoints[qi].Value)))
                {
                    result.Invalid = true;
                    return result;
                }
                for (int p = 0; p < members.Count; p++)
                {
                    int si = members[p];
                    // A string index that is out of range or listed twice, in the same inverter or
                    // another, invalidates the input, so each string has at most one slot.
                    if (si < 0 || si >= owner.Length || owner[si] >= 0)
                    {
                        result.Invalid = true;
                        return result;
                    }
                    owner[si] = qi;
                    position[si] = p;
                }
            }
            maxIterations = Math.Min(maxIterations, MaxIterations);
            maxPairsPerZone = Math.Min(maxPairsPerZone, MaxPairsPerZone);
            maxEvaluations = Math.Min(maxEvaluations, MaxEvaluations);
            maxInverterComponents = Math.Min(maxInverterComponents, MaxInverterComponents);
            // Passing owner makes Geometry cluster only owned strings; unowned strings get no
            // components.
            var geometry = new Geometry(stringPoints, moduleLongSide, owner);
            foreach (var group in result.Assignment)
                if (geometry.ComponentCount(group) > maxInverterComponents)
                {
                    result.Invalid = true;
                    return result;
                }
            // Memo from inverter and sorted member set to cost, shared by the initial scoring and
            // every trial swap.
            var cache = new Dictionary<string, double>(StringComparer.Ordinal);
            var costs = new double[inverterStrings.Count];
            for (int q = 0; q < costs.Length; q++)
            {
                // Inverters without a point are never costed: they keep cost 0 and take no part in
                // swaps.
                if (!inverterPoints[q].HasValue) continue;
                // The initial scoring passes int.MaxValue as the limit, so these evaluations are
                // never capped and the search budget starts after them.
                if (!Cost(q, result.Assignment[q], inverterPoints[q].Value, geometry, cache,
                    result, int.MaxValue, out costs[q])) return InvalidCost(result, inverterStrings);
                result.Before += costs[q];
            }
            if (!Finite(result.Before)) return InvalidCost(result, inverterStrings);
            result.After = result.Before;
            int evaluationLimit = result.Evaluations + maxEvaluations;
            // Null zones map to id 0 and each distinct zone name to 1, 2 and so on, so strings
            // with no zone pair only with each other.
            var zoneId = new int[stringPoints.Count];
            var zoneIds = new Dictionary<string, int>(StringComparer.Ordinal);
            int zoneCount = 1;
            for (int s = 0; s < zoneId.Length; s++)
            {
                if (stringZones[s] == null) continue;
                int id;
                if (!zoneIds.TryGetValue(stringZones[s], out id)) zoneIds.Add(stringZones[s], id = zoneCount++);
                zoneId[s] = id;
            }
            // Each iteration is one steepest-descent step: scan every eligible pair, remember the
            // largest gain, then apply only that swap.
            while (result.Iterations < maxIterations)
            {
                result.Iterations++;
                var pairCounts = new int[zoneCount];
                double bestGain = MinGain, bestCostA = 0.0, bestCostB = 0.0;
                int bestA = -1, bestB = -1;
                for (int sa = 0; sa < owner.Length; sa++)
                {
                    int qa = owner[sa];
                    // A string qualifies only if it is owned by an inverter with a point and has
                    // positive length; its partner must match that length and zone and sit in a
                    // different inverter.
                    if (qa < 0 || !inverterPoints[qa].HasValue || stringLengths[sa] <= 0) continue;
                    for (int sb = sa + 1; sb < owner.Length; sb++)
                    {
                        int qb = owner[sb];
                        if (qb < 0 || qb == qa || !inverterPoints[qb].HasValue ||
                            stringLengths[sa] != stringLengths[sb] || zoneId[sa] != zoneId[sb])
                            continue;
                        int zone = zoneId[sa];
                        // pairCounts is reset each iteration, and because sa ascends, the cap
                        // keeps the lowest-index pairs of a zone while other zones continue.
                        if (pairCounts[zone] >= maxPairsPerZone)
                        {
                            result.CapReached = true;
                            continue;
                        }
                        pairCounts[zone]++;
                        // Trial groups are copies, so the stored assignment is untouched; sb takes
                        // sa's slot and sa takes sb's, keeping slot order.
                        var groupA = new List<int>(result.Assignment[qa]);
                        var groupB = new List<int>(result.Assignment[qb]);
                        groupA[position[sa]] = sb;
                        groupB[position[sb]] = sa;
                        // Strings can differ in component count, so a swap can push a group over
                        // the cap even when both groups started within it.
                        if (geometry.ComponentCount(groupA) > maxInverterComponents ||
                            geometry.ComponentCount(groupB) > maxInverterComponents)
                        {
                            result.CapReached = true;
                            continue;
                        }
                        if (!Cost(qa, groupA, inverterPoints[qa].Value, geometry, cache, result,
                            evaluationLimit, out double afterA) ||
                            !Cost(qb, groupB, inverterPoints[qb].Value, geometry, cache, result,
                            evaluationLimit, out double afterB))
                        {
                            // A non-finite cost reverts everything to the input, while an
                            // exhausted budget keeps the swaps from earlier iterations and drops
                            // this iteration's pending best.
                            if (result.Invalid) return InvalidCost(result, inverterStrings);
                            return Finish(result, costs);
                        }
                        if (SameCost(costs[qa], afterA) && SameCost(costs[qb], afterB)) continue;
                        // Example: costs 10 and 8 becoming 9 and 8.5 give a gain of 1 - 0.5 = 0.5,
                        // which beats MinGain; a gain of at most 1e-6 never qualifies because
                        // bestGain starts at MinGain.
                        double gain = costs[qa] - afterA + (costs[qb] - afterB);
                        if (gain > bestGain) { bestGain = gain; bestA = sa; bestB = sb; bestCostA = afterA; bestCostB = afterB; }
                    }
                }
                // No improving pair means a local optimum; CapReached stays as the scan left it.
                if (bestA < 0) return Finish(result, costs);
                // Inverters and slots are read before owner and position are updated, since the
                // swap exchanges them.
                int qa0 = owner[bestA], qb0 = owner[bestB], pa0 = position[bestA], pb0 = position[bestB];
                result.Assignment[qa0][pa0] = bestB;
                result.Assignment[qb0][pb0] = bestA;
                owner[bestA] = qb0; owner[bestB] = qa0;
                position[bestA] = pb0; position[bestB] = pa0;
                costs[qa0] = bestCostA;
                costs[qb0] = bestCostB;
                result.Swaps.Add(new PlacedStringSwap
                {
                    StringA = bestA, StringB = bestB, InverterA = qa0,
                    InverterB = qb0, Gain = bestGain
                });
            }
            // Reaching the iteration limit sets CapReached even when no further improving swap
            // remains.
            result.CapReached = true;
            return Finish(result, costs);
        }

        /// <summary>
        /// Builds a new map in which each listed inverter's entries carrying string_handle are
        /// replaced, in order, by entries[assignment[qi][k]], and other entries stay in place; e.g.
        /// [A with handle, B without, C with] and [5, 2] give [entries[5], B, entries[2]]. Unlisted
        /// keys keep their original list objects.
        /// </summary>
        public static Dictionary<int, List<Dictionary<string, string>>> ApplyToEntries(
            IReadOnlyDictionary<int, List<Dictionary<string, string>>> map,
            IReadOnlyList<int> positionKeys,
            IReadOnlyList<Dictionary<string, string>> entries,
            IReadOnlyList<IReadOnlyList<int>> assignment)
        {
            if (map == null || positionKeys == null || entries == null || assignment == null ||
                positionKeys.Count != assignment.Count) throw new ArgumentException("Map, entries and positional assignments must match.");
            var updated = new Dictionary<int, List<Dictionary<string, string>>>();
            foreach (var item in map) updated.Add(item.Key, item.Value);
            for (int qi = 0; qi < positionKeys.Count; qi++)
            {
                List<Dictionary<string, string>> original;
                // Each replacement list is built from the original map, so a key repeated in
                // positionKeys keeps only its last assignment.
                if (!map.TryGetValue(positionKeys[qi], out original) || original == null || assignment[qi] == null)
                    throw new ArgumentException("Missing positional entries or assignment.");
                var copy = new List<Dictionary<string, string>>(original);
                int seen = 0;
                for (int p = 0; p < original.Count; p++)
                {
                    if (!original[p].ContainsKey("string_handle")) continue;
                    // The number of handle-bearing entries must equal the assignment group size
                    // exactly; fewer or more throws.
                    if (seen >= assignment[qi].Count) throw new ArgumentException("Handle-bearing entry count differs from the assignment.");
                    int source = assignment[qi][seen++];
                    if (source < 0 || source >= entries.Count) throw new ArgumentException("Assignment entry index is out of range.");
                    copy[p] = entries[source];
                }
                if (seen != assignment[qi].Count) throw new ArgumentException("Handle-bearing entry count differs from the assignment.");
                updated[positionKeys[qi]] = copy;
            }
            return updated;
        }

        /// <summary>
        /// Scores one group at one point with the search's cost, clustering every given string;
        /// invalid input or too many components yields 0 rather than an exception, and an empty
        /// list costs 0.
        /// </summary>
        public static double InverterCost(IReadOnlyList<IReadOnlyList<(double x, double y)>> strings,
            (double x, double y) point, double moduleLongSide)
        {
            if (strings == null || strings.Count > MaxStringsPerInverter || !ValidStrings(strings) || !ValidPoint(point) || !ValidLength(moduleLongSide)) return 0.0;
            var all = new List<int>(); for (int s = 0; s < strings.Count; s++) all.Add(s);
            var geometry = new Geometry(strings, moduleLongSide);
            return geometry.ComponentCount(all) <= MaxInverterComponents
                ? geometry.Cost(all, point) : 0.0;
        }

        private static List<List<int>> Copy(IReadOnlyList<IReadOnlyList<int>> input)
        {
            var result = new List<List<int>>();
            if (input != null) foreach (var group in input) result.Add(group == null ? new List<int>() : new List<int>(group));
            return result;
        }

        private static PlacedSwapResult Finish(PlacedSwapResult result, double[] costs)
        {
            result.After = 0.0;
            // After is rebuilt from the current per-inverter costs rather than summed from gains,
            // and inverters without a point add 0.
            foreach (double cost in costs) result.After += cost;
            return result;
        }

        private static PlacedSwapResult InvalidCost(PlacedSwapResult result, IReadOnlyList<IReadOnlyList<int>> input)
        {
            result.Invalid = true;
            // An invalid cost discards all work: the assignment goes back to the input, swaps are
            // cleared and After equals Before.
            result.Assignment = Copy(input);
            result.Swaps.Clear();
            result.After = result.Before;
            return result;
        }

        private static bool SameCost(double before, double after)
        {
            // Relative tolerance of 1e-12 of the old cost; with an old cost of 0, only an exact 0
            // counts as unchanged.
            return Math.Abs(before - after) <= 1.0e-12 * Math.Abs(before);
        }

        private static bool Cost(int inverter, List<int> members, (double x, double y) point,
            Geometry geometry, Dictionary<string, double> cache, PlacedSwapResult result,
            int limit, out double cost)
        {
            // Sorting makes the key depend only on the member set, so groups that differ only in
            // slot order share an entry; e.g. inverter 3 with [7, 2] uses 3:2,7.
            var sorted = new List<int>(members);
            sorted.Sort();
            string key = inverter.ToString() + ":" + string.Join(",", sorted);
            if (cache.TryGetValue(key, out cost)) return true;
            // Only cache misses count toward the budget, and the check precedes the increment, so
            // the limit is never exceeded.
            if (result.Evaluations >= limit)
            {
                result.CapReached = true;
                return false;
            }
            result.Evaluations++;
            cost = geometry.Cost(members, point);
            if (!Finite(cost))
            {
                // Non-finite costs are flagged Invalid and are not cached.
                result.Invalid = true;
                return false;
            }
            cache.Add(key, cost);
            return true;
        }

        private static bool Finite(double value)
        {
            return !Double.IsNaN(value) && !Double.IsInfinity(value);
        }

        private static bool ValidLength(double length)
        {
            return Finite(length) && length > 0.0 && length <= MaxCoordinate;
        }

        private static bool ValidPoint((double x, double y) p)
        {
            return Finite(p.x) && Finite(p.y) && Math.Abs(p.x) <= MaxCoordinate &&
                Math.Abs(p.y) <= MaxCoordinate;
        }

        private static bool ValidStrings(IReadOnlyList<IReadOnlyList<(double x, double y)>> strings)
        {
            foreach (var points in strings)
            {
                if (points == null || points.Count == 0 || points.Count > MaxPointsPerString) return false;
                foreach (var point in points) if (!ValidPoint(point)) return false;
            }
            return true;
        }

        private static double Distance((double x, double y) a, (double x, double y) b)
        {
            double dx = Math.Abs(a.x - b.x), dy = Math.Abs(a.y - b.y);
            double scale = Math.Max(dx, dy);
            // Example: dx 3 and dy 4 give scale 4, then 4 * sqrt(0.5625 + 1) = 5; a zero scale
            // returns 0 and an infinite one returns infinity.
            if (scale == 0.0 || Double.IsInfinity(scale)) return scale;
            // Rescaling by the larger component prevents spurious overflow
            // near double.MaxValue.
            dx /= scale;
            dy /= scale;
            return scale * Math.Sqrt(dx * dx + dy * dy);
        }

        private static int Root(int[] parents, int i)
        {
            // Union-find lookup with path halving: each step points a node at its grandparent,
            // which shortens later lookups.
            while (parents[i] != i) { parents[i] = parents[parents[i]]; i = parents[i]; }
            return i;
        }

        private sealed class Geometry
        {
            private readonly IReadOnlyList<IReadOnlyList<(double x, double y)>> strings;
            private readonly double length;
            /// <summary>
            /// components holds point clusters with global ids across all strings; stringComponents
            /// lists the ids belonging to each string.
            /// </summary>
            private readonly List<List<(double x, double y)>> components = new List<List<(double x, double y)>>();
            private readonly List<int>[] stringComponents;
            /// <summary>
            /// Memo of the closest point distance between two components, keyed with the smaller id
            /// first.
            /// </summary>
            private readonly Dictionary<(int, int), double> distances = new Dictionary<(int, int), double>();
            public Geometry(IReadOnlyList<IReadOnlyList<(double x, double y)>> strings, double length, int[] owners = null)
            {
                this.strings = strings; this.length = length;
                stringComponents = new List<int>[strings.Count];
                double adjacent = AdjacentL * length;
                for (int s = 0; s < strings.Count; s++)
                {
                    stringComponents[s] = new List<int>();
                    if (owners != null && owners[s] < 0) continue;
                    var points = strings[s]; var parent = new int[points.Count];
                    // Joins every pair of points of one string that are no more than AdjacentL
                    // module lengths apart; joins chain, so points 1.2 lengths apart in a row form
                    // one component.
                    for (int i = 0; i < points.Count; i++) { parent[i] = i; for (int j = 0; j < i; j++) if (Distance(points[i], points[j]) <= adjacent) parent[Root(parent, i)] = Root(parent, j); }
                    var root = new Dictionary<int, int>();
                    for (int i = 0; i < points.Count; i++)
                    {
                        int r = Root(parent, i), id;
                        if (!root.TryGetValue(r, out id)) { root.Add(r, id = components.Count); components.Add(new List<(double, double)>()); stringComponents[s].Add(id); }
                        components[id].Add(points[i]);
                    }
                }
            }
            public int ComponentCount(List<int> members)
            {
                // Sums the cluster counts of the member strings, which bounds the work of the
                // spanning step in Cost.
                int count = 0; foreach (var member in members) count += stringComponents[member].Count; return count;
            }
            private double Between(int a, int b)
            {
                var key = a < b ? (a, b) : (b, a); double value;
                if (distances.TryGetValue(key, out value)) return value;
                value = Double.PositiveInfinity;
                foreach (var left in components[a]) foreach (var right in components[b]) value = Math.Min(value, Distance(left, right));
                if (distances.Count < MaxCachedDistances) distances.Add(key, value);
                return value;
            }
            /// <summary>
            /// Cost has three terms in module lengths: each string's nearest-point distance to the
            /// inverter summed over HomerunUnitL, the smallest of those over OffsetUnitL, and the
            /// largest minimum-spanning-tree gap between member components less one length and
            /// BridgeToleranceL, clamped at 0.
            /// </summary>
            public double Cost(List<int> members, (double x, double y) point)
            {
                if (members.Count == 0) return 0.0;
                var all = new List<int>(); double homerun = 0.0, closest = Double.PositiveInfinity;
                foreach (int s in members)
                {
                    all.AddRange(stringComponents[s]);
                    double best = Double.PositiveInfinity;
                    foreach (var p in strings[s]) best = Math.Min(best, Distance(p, point) / length);
                    homerun += best; closest = Math.Min(closest, best);
                }
                double[] value = new double[all.Count]; bool[] done = new bool[all.Count];
                // Each member string has at least one component, because validation rejects empty
                // point lists and, in Improve, members are owned, so index 0 exists.
                for (int i = 0; i < value.Length; i++) value[i] = Double.PositiveInfinity; value[0] = 0.0;
                double spanning = 0.0;
                for (int pass = 0; pass < all.Count; pass++)
                {
                    // Prim's algorithm: spanning keeps the largest edge added, which is the tree's
                    // bottleneck whatever the start component.
                    int pick = -1; for (int i = 0; i < all.Count; i++) if (!done[i] && (pick < 0 || value[i] < value[pick])) pick = i;
                    done[pick] = true; spanning = Math.Max(spanning, value[pick]);
                    for (int i = 0; i < all.Count; i++) if (!done[i]) value[i] = Math.Min(value[i], Between(all[pick], all[i]));
                }
                double bridge = Math.Max(0.0, spanning / length - 1.0);
                // Example with length 2 and one-point strings at (10,0) and (-20,0), inverter at
                // (0,0): nearest distances 5 and 10, homerun 15/20 = 0.75, closest 5/3 ≈ 1.67,
                // spanning 30 gives bridge 14 and penalty 11, total ≈ 13.42.
                return homerun / HomerunUnitL + closest / OffsetUnitL + Math.Max(0.0, bridge - BridgeToleranceL);
            }
        }
    }
}
