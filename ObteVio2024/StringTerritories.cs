/*
 * Splits 2-D points into groups of fixed sizes that are compact in space, and assigns group
 * centers to distinct positions with the least total distance. Partition first fills the buckets
 * in the given order. It then alternates between computing each bucket's centroid (Centroids) and
 * swapping pairs of points between buckets to cut their distance to those centroids (Exchange);
 * swaps never change a bucket's size. MatchToPositions runs a Hungarian assignment on the
 * Euclidean distances from each center to each position, and a TerritoryResult's Centers can serve
 * as its input.
 */
using System;
using System.Collections.Generic;

namespace ObteVio;

/// <summary>
/// Buckets[i] lists the point indices of bucket i in ascending order, and Centers[i] is the
/// centroid of bucket i that the final exchange pass measured against.
/// </summary>
public sealed class TerritoryResult
{
    internal TerritoryResult(
        List<List<int>> buckets,
        List<(double X, double Y)> centers)
    {
        Buckets = buckets;
        Centers = centers;
    }

    public List<List<int>> Buckets { get; }
    public List<(double X, double Y)> Centers { get; }
}

public static class StringTerritories
{
    /// <summary>
    /// Capacities give each bucket's size and must be positive and sum to the point count. When
    /// initialOrder is given, it must be a permutation and decides which points fill which bucket
    /// first. Example: capacities 2, 3 with no order put points 0, 1 in bucket 0 and points 2, 3, 4
    /// in bucket 1 before any swap.
    /// </summary>
    public static TerritoryResult Partition(
        IReadOnlyList<(double X, double Y)> points,
        IReadOnlyList<int> capacities,
        IReadOnlyList<int>? initialOrder = null)
    {
        if (points == null || capacities == null)
            throw new ArgumentException("Points and capacities are required.");

        long capacityTotal = 0;
        foreach (int capacity in capacities)
        {
            if (capacity <= 0)
                throw new ArgumentException("Capacities must be positive.", nameof(capacities));
            capacityTotal += capacity;
        }
        if (capacityTotal != points.Count)
            throw new ArgumentException("Capacities must sum to the point count.", nameof(capacities));
        if (initialOrder != null && initialOrder.Count != points.Count)
            throw new ArgumentException("Initial order must be a permutation of the point indices.", nameof(initialOrder));

        var buckets = new List<List<int>>(capacities.Count);
        var assigned = new bool[points.Count];
        int cursor = 0;
        foreach (int capacity in capacities)
        {
            var bucket = new List<int>(capacity);
            for (int item = 0; item < capacity; item++)
            {
                int pointIndex = initialOrder == null ? cursor : initialOrder[cursor];
                // The unsigned cast also rejects negative indices. Together with the count check
                // above, no repeat and no out-of-range index means initialOrder is a permutation.
                if ((uint)pointIndex >= (uint)points.Count || assigned[pointIndex])
                    throw new ArgumentException("Initial order must be a permutation of the point indices.", nameof(initialOrder));
                assigned[pointIndex] = true;
                bucket.Add(pointIndex);
                cursor++;
            }
            buckets.Add(bucket);
        }

        double minX = double.PositiveInfinity;
        double minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity;
        double maxY = double.NegativeInfinity;
        foreach ((double X, double Y) point in points)
        {
            minX = Math.Min(minX, point.X);
            minY = Math.Min(minY, point.Y);
            maxX = Math.Max(maxX, point.X);
            maxY = Math.Max(maxY, point.Y);
        }
        double diagonal = points.Count == 0
            ? 1.0
            : Distance((minX, minY), (maxX, maxY));
        // The tolerance scales with the bounding-box diagonal, so a diagonal of 100 gives 1e-7,
        // and coincident points or no points give 1e-9. Swaps that gain no more than this are not
        // made.
        double tolerance = 1e-9 * (diagonal == 0.0 ? 1.0 : diagonal);
        // A flat point-by-bucket table at index point * bucketCount + bucket, refilled by each
        // Exchange call.
        var distances = new double[points.Count * capacities.Count];

        // The outer rounds are a bounded polishing sequence; they stop as soon
        // as a round brings no improvement.
        for (int round = 0; round < 20; round++)
        {
            // Centers are recomputed only between rounds; within one Exchange call they stay fixed
            // while points move.
            var centers = Centroids(points, buckets);
            if (!Exchange(points, buckets, centers, distances, tolerance))
                break;
        }

        var finalCenters = Centroids(points, buckets);
        // One more pass against centroids of the current buckets. The returned centers are those
        // centroids, so the buckets can differ from them by the swaps made in this pass.
        Exchange(points, buckets, finalCenters, distances, tolerance);
        // Exchange reorders bucket contents, so this sort gives each bucket ascending point
        // indices.
        foreach (var bucket in buckets)
            bucket.Sort();
        return new TerritoryResult(buckets, finalCenters);
    }

    /// <summary>
    /// Plain mean of each bucket's points; no bucket is empty, because every capacity is positive.
    /// </summary>
    private static List<(double X, double Y)> Centroids(
        IReadOnlyList<(double X, double Y)> points,
        List<List<int>> buckets)
    {
        var centers = new List<(double, double)>(buckets.Count);
        foreach (var bucket in buckets)
        {
            double sumX = 0.0;
            double sumY = 0.0;
            foreach (int pointIndex in bucket)
            {
                sumX += points[pointIndex].X;
                sumY += points[pointIndex].Y;
            }
            centers.Add((sumX / bucket.Count, sumY / bucket.Count));
        }
        return centers;
    }

    /// <summary>
    /// Greedy pairwise swap search against fixed centers. Swapping candidate c in first with o in
    /// second is done only when (d(c,first) − d(c,second)) + (d(o,second) − d(o,first)) exceeds
    /// tolerance. Example: c at 5 from first and 2 from second, and o at 4 from second and 1 from
    /// first, give 3 + 3 = 6, so they swap and their summed distance falls from 9 to 3. Returns
    /// true if any swap happened.
    /// </summary>
    private static bool Exchange(
        IReadOnlyList<(double X, double Y)> points,
        List<List<int>> buckets,
        List<(double X, double Y)> centers,
        double[] distances,
        double tolerance)
    {
        int bucketCount = buckets.Count;
        for (int point = 0; point < points.Count; point++)
        {
            for (int bucket = 0; bucket < bucketCount; bucket++)
                distances[point * bucketCount + bucket] = Distance(points[point], centers[bucket]);
        }

        bool improvedAny = false;
        for (int sweep = 0; sweep < 50; sweep++)
        {
            bool improved = false;
            foreach (var bucket in buckets)
                bucket.Sort();

            for (int first = 0; first < bucketCount; first++)
            {
                for (int second = first + 1; second < bucketCount; second++)
                {
                    var firstBucket = buckets[first];
                    var secondBucket = buckets[second];
                    // secondBest is the largest gain any point in second would get by moving to
                    // first. It is computed once per bucket pair, so a candidate whose own gain
                    // plus it cannot exceed tolerance is skipped without scanning second.
                    double secondBest = double.NegativeInfinity;
                    foreach (int otherPoint in secondBucket)
                    {
                        double otherGain = distances[otherPoint * bucketCount + second]
                            - distances[otherPoint * bucketCount + first];
                        if (otherGain > secondBest)
                            secondBest = otherGain;
                    }

                    for (int firstIndex = 0; firstIndex < firstBucket.Count; firstIndex++)
                    {
                        int candidatePoint = firstBucket[firstIndex];
                        double bestGain = distances[candidatePoint * bucketCount + first]
                            - distances[candidatePoint * bucketCount + second];
                        if (bestGain + secondBest <= tolerance)
                            continue;
                        for (int secondIndex = 0; secondIndex < secondBucket.Count; secondIndex++)
                        {
                            int otherPoint = secondBucket[secondIndex];
                            if (bestGain + distances[otherPoint * bucketCount + second]
                                - distances[otherPoint * bucketCount + first] <= tolerance)
                                continue;
                            firstBucket[firstIndex] = otherPoint;
                            secondBucket[secondIndex] = candidatePoint;
                            // After a swap, the slot holds the incoming point, which keeps
                            // scanning the rest of second for a further swap. The scan stops early
                            // once even the bound cannot exceed tolerance.
                            candidatePoint = otherPoint;
                            bestGain = distances[candidatePoint * bucketCount + first]
                                - distances[candidatePoint * bucketCount + second];
                            improved = true;
                            if (bestGain + secondBest <= tolerance)
                                break;
                        }
                    }
                }
            }

            improvedAny |= improved;
            // A sweep with no swap ends the search; otherwise at most 50 sweeps run.
            if (!improved)
                break;
        }

        return improvedAny;
    }

    /// <summary>
    /// Returns result[i] as the index of the position given to center i, using each position at
    /// most once and minimizing summed distance; there must be at least as many positions as
    /// centers. Example: centers (0,0), (10,0) and positions (9,0), (1,0), (50,0) give [1, 0], for
    /// a total of 2.
    /// </summary>
    public static int[] MatchToPositions(
        IReadOnlyList<(double X, double Y)> centers,
        IReadOnlyList<(double X, double Y)> positions)
    {
        if (centers == null || positions == null || positions.Count < centers.Count)
            throw new ArgumentException("There must be at least one position per center.");

        int centerCount = centers.Count;
        int positionCount = positions.Count;
        var costs = new double[centerCount, positionCount];
        for (int center = 0; center < centerCount; center++)
            for (int position = 0; position < positionCount; position++)
                costs[center, position] = Distance(centers[center], positions[position]);

        // One-based Hungarian assignment with center and position potentials.
        var centerPotential = new double[centerCount + 1];
        var positionPotential = new double[positionCount + 1];
        // assigned[p] holds the 1-based center placed at position p, or 0 when p is free. Index 0
        // is a virtual start position that holds the center being inserted.
        var assigned = new int[positionCount + 1];
        var predecessor = new int[positionCount + 1];
        var slack = new double[positionCount + 1];
        var inserted = new bool[positionCount + 1];

        for (int center = 1; center <= centerCount; center++)
        {
            // Each center is added in turn by growing a shortest-path tree from virtual position 0
            // until a free position is reached.
            assigned[0] = center;
            int currentPosition = 0;
            for (int position = 0; position <= positionCount; position++)
            {
                slack[position] = double.PositiveInfinity;
                inserted[position] = false;
            }

            do
            {
                inserted[currentPosition] = true;
                int currentCenter = assigned[currentPosition];
                int nextPosition = 0;
                double minimumSlack = double.PositiveInfinity;
                for (int position = 1; position <= positionCount; position++)
                {
                    if (inserted[position])
                        continue;
                    // Reduced cost against the current potentials. slack keeps the smallest such
                    // value per position, and predecessor records which tree position it came
                    // from.
                    double value = costs[currentCenter - 1, position - 1]
                        - centerPotential[currentCenter] - positionPotential[position];
                    if (value < slack[position])
                    {
                        slack[position] = value;
                        predecessor[position] = currentPosition;
                    }
                    if (slack[position] < minimumSlack)
                    {
                        minimumSlack = slack[position];
                        nextPosition = position;
                    }
                }

                // Shifting potentials by the minimum slack keeps reduced costs non-negative and
                // brings nextPosition's slack to zero, so it joins the tree next.
                for (int position = 0; position <= positionCount; position++)
                {
                    if (inserted[position])
                    {
                        centerPotential[assigned[position]] += minimumSlack;
                        positionPotential[position] -= minimumSlack;
                    }
                    else
                        slack[position] -= minimumSlack;
                }
                currentPosition = nextPosition;
            }
            while (assigned[currentPosition] != 0);

            // Walks predecessors back to position 0, shifting each center one step along the path,
            // so the new center gets a position and the reached free position gets filled.
            do
            {
                int previousPosition = predecessor[currentPosition];
                assigned[currentPosition] = assigned[previousPosition];
                currentPosition = previousPosition;
            }
            while (currentPosition != 0);
        }

        var result = new int[centerCount];
        for (int position = 1; position <= positionCount; position++)
        {
            // Positions left free are skipped; each center ends with one position, since there are
            // at least as many positions as centers.
            if (assigned[position] != 0)
                result[assigned[position] - 1] = position - 1;
        }
        return result;
    }

    private static double Distance((double X, double Y) a, (double X, double Y) b)
    {
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
