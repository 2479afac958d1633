/*
 * Assigns strings, each given as a list of points, to inverters and returns each inverter as a
 * sorted list of string indices. Plan first joins strings whose nearest points lie within
 * arrayGapL module lengths into arrays, using a union-find over a spatial grid. It then cuts
 * arrays larger than the capacity into units, splits every unit into pieces linked within joinGapL
 * module lengths, and packs those pieces onto inverters holding at most capacity strings. One
 * PointDistances instance caches the squared nearest-point distance between string pairs, and
 * every threshold is compared as a squared length.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio
{
    /// <summary>
    /// Groups strings into arrays by point spacing, splits arrays larger than the capacity
    /// and packs nearby units onto inverters up to that capacity.
    /// </summary>
    public static class ArrayInverterPlanner
    {
        /// <summary>
        /// Default join gap in module long sides; Plan multiplies it by moduleLongSide to get the
        /// distance within which units may share an inverter.
        /// </summary>
        public const double JoinGapL = 8.0;

        /// <summary>
        /// Returns an empty list for an empty stringPoints; otherwise every string index lands in
        /// exactly one inverter, and no inverter exceeds capacity.
        /// </summary>
        public static List<List<int>> Plan(IReadOnlyList<IReadOnlyList<(double X, double Y)>> stringPoints,
            int capacity, double moduleLongSide, double arrayGapL = 1.6, double joinGapL = JoinGapL)
        {
            // Relative tolerance so that points exactly one gap apart still count as touching
            // despite floating-point rounding.
            const double epsilon = 1e-12;
            // The products are checked as well, since finite positive factors can overflow to
            // infinity or underflow to zero; NaN fails the value > 0 test in PositiveFinite.
            if (
                stringPoints == null ||
                capacity < 1 ||
                !PositiveFinite(moduleLongSide) ||
                !PositiveFinite(arrayGapL) ||
                !PositiveFinite(joinGapL) ||
                !PositiveFinite(arrayGapL * moduleLongSide) ||
                !PositiveFinite(joinGapL * moduleLongSide))
                throw new ArgumentException(
                    "Points, positive capacity and finite positive lengths are required.");
            foreach (var points in stringPoints)
            {
                if (points == null || points.Count == 0)
                    throw new ArgumentException("Every string must have at least one point.",
                        nameof(stringPoints));
                foreach (var point in points)
                    if (double.IsNaN(point.X) || double.IsInfinity(point.X) ||
                        double.IsNaN(point.Y) || double.IsInfinity(point.Y))
                        throw new ArgumentException("String points must be finite.",
                            nameof(stringPoints));
            }
            int count = stringPoints.Count;
            // Union-find forest where each string starts as its own root; merges point the larger
            // root at the smaller, so a root is always the smallest index of its array.
            var parent = Enumerable.Range(0, count).ToArray();
            double gap = arrayGapL * moduleLongSide;
            double gapSquared = gap * gap;
            // Spatial hash with cells of side gap keyed by floored coordinates; two points within
            // gap of each other sit in the same or adjacent cells, so each point scans only the
            // 3x3 block around its cell.
            var cells = new Dictionary<(double, double), List<(int String, double X, double Y)>>();
            for (int stringNumber = 0; stringNumber < count; stringNumber++)
                foreach (var point in stringPoints[stringNumber])
                {
                    var cell = (Math.Floor(point.X / gap), Math.Floor(point.Y / gap));
                    // Only points inserted earlier are scanned, so each pair of points is tested
                    // once; points of the same string are skipped by the root check.
                    for (int column = -1; column <= 1; column++)
                        for (int row = -1; row <= 1; row++)
                            if (cells.TryGetValue((cell.Item1 + column, cell.Item2 + row),
                                out var candidates))
                                foreach (var candidate in candidates)
                                    if (Root(parent, stringNumber) != Root(parent, candidate.String) &&
                                        Squared(point, (candidate.X, candidate.Y)) <=
                                            gapSquared * (1.0 + epsilon))
                                    {
                                        int first = Root(parent, stringNumber);
                                        int second = Root(parent, candidate.String);
                                        parent[Math.Max(first, second)] = Math.Min(first, second);
                                    }
                    if (!cells.TryGetValue(cell, out var cellPoints))
                        cells[cell] = cellPoints = new List<(int, double, double)>();
                    cellPoints.Add((stringNumber, point.X, point.Y));
                }
            // GroupBy keeps ascending index order inside each group, so array[0] is its smallest
            // index and arrays are sorted by it.
            var groups = Enumerable.Range(0, count).GroupBy(index => Root(parent, index))
                .Select(group => group.ToList()).OrderBy(array => array[0]).ToList();
            var distances = new PointDistances(stringPoints);

            var units = new List<List<int>>();
            foreach (var array in groups)
            {
                if (array.Count <= capacity)
                    units.Add(array);
                else
                {
                    List<int> closestArray = null;
                    double closestDistance = double.PositiveInfinity;
                    foreach (var candidate in groups)
                    {
                        if (ReferenceEquals(array, candidate)) continue;
                        double x = distances.Between(array, candidate);
                        if (closestArray == null || x < closestDistance)
                        {
                            closestArray = candidate;
                            closestDistance = x;
                        }
                    }

                    var remaining = new List<int>(array);
                    // Size of the leftover chunk: 10 strings with capacity 4 give 1 + 9 % 4 = 2,
                    // leaving 8 for two full units; a multiple of capacity gives firstSize equal
                    // to capacity and no leftover chunk.
                    int firstSize = 1 + (array.Count - 1) % capacity;
                    if (firstSize < capacity)
                    {
                        // The leftover strings are the ones nearest the closest other array, ties
                        // broken by index; when this is the only array, Compact chooses them
                        // instead.
                        var first = closestArray != null
                            ? remaining.OrderBy(i => distances.Between(new[] { i }, closestArray))
                                .ThenBy(i => i).Take(firstSize).ToList()
                            : Compact(remaining, firstSize, distances);
                        units.Add(first);
                        remaining.RemoveAll(first.Contains);
                    }
                    while (remaining.Count > 0)
                    {
                        var subset = Compact(remaining, Math.Min(capacity, remaining.Count), distances);
                        units.Add(subset);
                        remaining.RemoveAll(subset.Contains);
                    }
                }
            }

            // Units and inverters are joined only within joinGapL module lengths, compared as a
            // squared distance.
            double connectionGap = joinGapL * moduleLongSide;
            double connectionSquared = connectionGap * connectionGap;
            units = ConnectedUnits(units, distances, connectionSquared);

            var inverters = new List<List<int>>();
            // Largest units go first, ties by smallest index; each joins a fitting inverter within
            // the connection distance, preferring the fullest, then the nearest, then the lowest
            // index, or else opens a new inverter.
            foreach (var unit in units.OrderByDescending(u => u.Count).ThenBy(u => u.Min()))
            {
                List<int> best = null; double bestDistance = double.PositiveInfinity;
                foreach (var inverter in inverters)
                {
                    if (inverter.Count + unit.Count > capacity) continue;
                    double x = distances.Between(unit, inverter);
                    if (x > connectionSquared * (1.0 + epsilon)) continue;
                    if (best == null || inverter.Count > best.Count ||
                        (inverter.Count == best.Count && (x < bestDistance ||
                         (x == bestDistance && inverter.Min() < best.Min()))))
                    {
                        best = inverter; bestDistance = x;
                    }
                }
                if (best == null) { best = new List<int>(); inverters.Add(best); }
                best.AddRange(unit);
            }
            // Sorting gives each inverter ascending string indices, whatever order its units were
            // added in.
            foreach (var inverter in inverters)
                inverter.Sort();
            return inverters;
        }

        /// <summary>
        /// Seeds with the string farthest from remaining[0], ties by lowest index, then repeatedly
        /// adds the candidate nearest any selected string, with nearest holding each candidate's
        /// best distance so far in the manner of Prim's algorithm; count must not exceed
        /// remaining.Count.
        /// </summary>
        private static List<int> Compact(List<int> remaining, int count, PointDistances distances)
        {
            int seed = remaining.OrderByDescending(i => distances.Get(remaining[0], i))
                .ThenBy(i => i).First();
            var selected = new List<int> { seed };
            var candidates = remaining.Where(i => i != seed).ToList();
            var nearest = candidates.ToDictionary(i => i, i => distances.Get(seed, i));
            while (selected.Count < count)
            {
                int next = candidates.OrderBy(i => nearest[i]).ThenBy(i => i).First();
                selected.Add(next); candidates.Remove(next);
                foreach (var i in candidates) nearest[i] = Math.Min(nearest[i], distances.Get(next, i));
            }
            return selected;
        }

        /// <summary>
        /// Splits each unit into components of strings linked within gapSquared, grown
        /// breadth-first from the smallest remaining index; a fully linked unit stays whole, and
        /// output follows input order.
        /// </summary>
        private static List<List<int>> ConnectedUnits(List<List<int>> units,
            PointDistances distances, double gapSquared)
        {
            var connected = new List<List<int>>();
            foreach (var unit in units)
            {
                var remaining = new SortedSet<int>(unit);
                while (remaining.Count > 0)
                {
                    var component = new List<int> { remaining.Min };
                    remaining.Remove(component[0]);
                    for (int position = 0; position < component.Count; position++)
                        foreach (var candidate in remaining.ToArray())
                            if (distances.Get(component[position], candidate) <= gapSquared * (1.0 + 1e-12))
                            {
                                component.Add(candidate);
                                remaining.Remove(candidate);
                            }
                    connected.Add(component);
                }
            }
            return connected;
        }

        /// <summary>
        /// Caches the squared nearest-point distance between each pair of strings.
        /// </summary>
        private sealed class PointDistances
        {
            private readonly IReadOnlyList<IReadOnlyList<(double X, double Y)>> points;
            /// <summary>
            /// Lower triangle indexed [larger, smaller]; NaN marks a pair not yet computed, while
            /// the diagonal and upper half are never read.
            /// </summary>
            private readonly double[,] cache;

            internal PointDistances(IReadOnlyList<IReadOnlyList<(double X, double Y)>> points)
            {
                this.points = points;
                cache = new double[points.Count, points.Count];
                for (int first = 0; first < points.Count; first++)
                    for (int second = 0; second < first; second++)
                        cache[first, second] = double.NaN;
            }

            /// <summary>
            /// Returns 0 for the same string; otherwise the minimum squared distance over all point
            /// pairs, computed once per pair and then served from the cache.
            /// </summary>
            internal double Get(int i, int j)
            {
                if (i == j) return 0;
                int first = Math.Max(i, j), second = Math.Min(i, j);
                if (!double.IsNaN(cache[first, second])) return cache[first, second];
                double result = double.PositiveInfinity;
                foreach (var p in points[i])
                    foreach (var q in points[j])
                        result = Math.Min(result, Squared(p, q));
                return cache[first, second] = result;
            }

            /// <summary>
            /// Smallest cached distance over every pair drawn from a and b; positive infinity when
            /// either side is empty.
            /// </summary>
            internal double Between(IEnumerable<int> a, IReadOnlyList<int> b)
            {
                double result = double.PositiveInfinity;
                foreach (int i in a)
                    foreach (int j in b)
                        result = Math.Min(result, Get(i, j));
                return result;
            }
        }

        private static bool PositiveFinite(double value) =>
            value > 0 && !double.IsInfinity(value);

        /// <summary>
        /// Path halving: each visited node is repointed to its grandparent, shortening later
        /// lookups without recursion.
        /// </summary>
        private static int Root(int[] parent, int i)
        {
            while (parent[i] != i)
            {
                parent[i] = parent[parent[i]];
                i = parent[i];
            }
            return i;
        }

        private static double Squared((double X, double Y) a, (double X, double Y) b)
        {
            double x = a.X - b.X, y = a.Y - b.Y;
            return x * x + y * y;
        }
    }
}
