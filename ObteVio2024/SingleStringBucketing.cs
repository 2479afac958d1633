using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace ObteVio;

/// <summary>
/// Groups module centres into column and row buckets.
/// </summary>
public static class SingleStringBucketing
{
    /// <summary>
    /// Returns the configured tolerance, reduced where needed to 0.45 of the shorter side
    /// of any module with positive dimensions.
    /// </summary>
    /// <param name="moduleSizes">Each module's length and width.</param>
    /// <param name="configuredTolerance">The tolerance from the layout settings.</param>
    public static double GetEffectiveBucketingTolerance(IEnumerable<(double Length, double Width)> moduleSizes, double configuredTolerance)
    {
        double tolerance = configuredTolerance;
        foreach ((double length, double width) in moduleSizes)
        {
            if (length > 0 && width > 0)
            {
                // Capping at 0.45 of the shorter side keeps two adjacent modules' centres from
                // falling into one bucket; a 2 by 1 module caps it at 0.45.
                tolerance = Math.Min(tolerance, 0.45 * Math.Min(length, width));
            }
        }

        return tolerance;
    }

    /// <summary>
    /// Assigns each centre an x bucket (numbered ascending) and a y bucket (numbered descending),
    /// and counts the centres whose bucket pair was already taken by an earlier centre.
    /// </summary>
    /// <param name="xs">The centres' x coordinates.</param>
    /// <param name="ys">The centres' y coordinates, in the same order as <paramref name="xs"/>.</param>
    /// <param name="tolerance">Maximum difference between two coordinates that share a bucket.</param>
    public static (int[] XIndex, int[] YIndex, int XBucketCount, int YBucketCount, int SharedCentreCount) BucketCentres(
        IReadOnlyList<double> xs, IReadOnlyList<double> ys, double tolerance)
    {
        // The two lists are paired by index, so their counts must match.
        if (xs.Count != ys.Count)
        {
            throw new ArgumentException("Centre coordinate counts must match.", nameof(ys));
        }

        (int[] stepCount, int xBucketCount) = BucketCentreAxis(xs, tolerance, reverse: false);
        (int[] rowNumber, int yBucketCount) = BucketCentreAxis(ys, tolerance, reverse: true);

        var layoutBucket = new HashSet<(int, int)>();
        int sharedCentreCount = 0;
        for (int bucket = 0; bucket < xs.Count; bucket++)
        {
            // Add fails when an earlier centre already holds this column and row, so only the
            // second and later centres at a position are counted.
            if (!layoutBucket.Add((stepCount[bucket], rowNumber[bucket])))
            {
                sharedCentreCount++;
            }
        }

        return (stepCount, rowNumber, xBucketCount, yBucketCount, sharedCentreCount);
    }

    /// <summary>
    /// Maps each coordinate to the first earlier representative within the tolerance, or makes it
    /// a new representative, then numbers the sorted representatives from zero.
    /// </summary>
    /// <param name="coordinates">Values for one axis.</param>
    /// <param name="tolerance">Maximum difference between two coordinates which should share a bucket.</param>
    /// <param name="reverse">Numbers buckets in descending rather than ascending order.</param>
    /// <returns>The bucket of each coordinate, and the number of buckets.</returns>
    private static (int[] Bucket, int Count) BucketCentreAxis(
        IReadOnlyList<double> coordinates, double tolerance, bool reverse)
    {
        var lowest = new List<double>();
        var steps = new double[coordinates.Count];

        for (int i = 0; i < coordinates.Count; i++)
        {
            double coordinate = coordinates[i];
            bool found = false;
            // The first matching representative wins in insertion order, so buckets depend on
            // input order and can drift: with tolerance 1, values 0, 0.9, 1.8 give buckets {0,
            // 0.9} and {1.8}.
            foreach (double step in lowest)
            {
                // The exact-equality test keeps a coordinate with its own representative even when
                // the tolerance is zero or negative; otherwise only a strictly smaller difference
                // matches.
                if (coordinate == step || coordinate < step + tolerance && coordinate > step - tolerance)
                {
                    steps[i] = step;
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                lowest.Add(coordinate);
                steps[i] = coordinate;
            }
        }

        lowest.Sort();
        // Descending numbering ranks the highest value as bucket zero.
        if (reverse)
        {
            lowest.Reverse();
        }

        // Representatives are distinct from each other by at least the tolerance, so Add never
        // meets a duplicate key unless the tolerance is zero or less and a value repeats.
        var bucketOfStep = new Dictionary<double, int>();
        for (int i = 0; i < lowest.Count; i++)
        {
            bucketOfStep.Add(lowest[i], i);
        }

        var bucket = new int[coordinates.Count];
        for (int i = 0; i < bucket.Length; i++)
        {
            // Each step was stored as an exact representative value, so the lookup always finds
            // its key.
            bucket[i] = bucketOfStep[steps[i]];
        }

        return (bucket, lowest.Count);
    }
}
