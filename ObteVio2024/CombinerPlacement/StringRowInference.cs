/*
 * Works out the row and column of each string from geometry and writes them into the StringSummary
 * objects passed in. The common row direction is averaged from every string's RowAngleRad. Each
 * centroid is projected onto that direction and onto its perpendicular. Strings are clustered into
 * rows by the perpendicular coordinate, using a tolerance taken from the racking width or from the
 * spacing of the data. They are then numbered along each row.
 */
using System;
using System.Collections.Generic;

namespace ObteVio.CombinerPlacement
{
    /// <summary>
    /// Assigns RowIndex and ColIndex by projecting string centroids onto the array's
    /// dominant row axis and clustering by across-row distance.
    /// </summary>
    public static class StringRowInference
    {
        /// <summary>
        /// Lower bound on the clustering tolerance in every path, so near-identical rows are never
        /// split on tiny offsets.
        /// </summary>
        private const double MinClusterTolerance = 2.0;

        public static void InferRows(IList<StringSummary> strings)
        {
            // A width of 0 makes the tolerance come from the gaps between rows.
            InferRows(strings, 0.0);
        }

        public static void InferRows(IList<StringSummary> strings, double rackingWidthFt)
        {
            if (strings == null || strings.Count == 0) return;

            XY along = ResolveDominantRowDirection(strings);
            // The along vector rotated 90° counterclockwise, so across measures distance between
            // rows.
            XY across = new XY(-along.Y, along.X);

            var projected = new List<ProjectedString>();
            for (int i = 0; i < strings.Count; i++)
            {
                var s = strings[i];
                if (s == null) continue;
                projected.Add(new ProjectedString
                {
                    String = s,
                    Along = s.Centroid.Dot(along),
                    Across = s.Centroid.Dot(across)
                });
            }
            if (projected.Count == 0) return;

            // Sorting by across lets rows be found in one pass; along and string number only make
            // ties deterministic.
            projected.Sort(delegate(ProjectedString a, ProjectedString b)
            {
                int c = a.Across.CompareTo(b.Across);
                if (c != 0) return c;
                c = a.Along.CompareTo(b.Along);
                if (c != 0) return c;
                return a.String.StringNumber.CompareTo(b.String.StringNumber);
            });

            double tolerance = EstimateAcrossTolerance(projected, rackingWidthFt);
            var rows = new List<List<ProjectedString>>();
            List<ProjectedString> current = null;
            double lastAcross = 0.0;
            for (int i = 0; i < projected.Count; i++)
            {
                var item = projected[i];
                // The comparison is against the running mean of the current row, not the previous
                // string. A slow drift therefore opens a new row once it moves more than the
                // tolerance from that mean.
                if (current == null || Math.Abs(item.Across - lastAcross) > tolerance)
                {
                    current = new List<ProjectedString>();
                    rows.Add(current);
                    lastAcross = item.Across;
                }
                current.Add(item);
                lastAcross = (lastAcross * (current.Count - 1) + item.Across) / current.Count;
            }

            // Row numbers run from 0 in ascending across order, and columns run from 0 in
            // ascending along order. Each string gets ColIndexMin equal to ColIndexMax.
            for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                var row = rows[rowIndex];
                row.Sort(delegate(ProjectedString a, ProjectedString b)
                {
                    int c = a.Along.CompareTo(b.Along);
                    if (c != 0) return c;
                    return a.String.StringNumber.CompareTo(b.String.StringNumber);
                });
                for (int colIndex = 0; colIndex < row.Count; colIndex++)
                {
                    var s = row[colIndex].String;
                    s.RowIndex = rowIndex;
                    s.ColIndexMin = colIndex;
                    s.ColIndexMax = colIndex;
                }
            }
        }

        private static XY ResolveDominantRowDirection(IList<StringSummary> strings)
        {
            double sumCos2 = 0.0;
            double sumSin2 = 0.0;
            int count = 0;
            for (int i = 0; i < strings.Count; i++)
            {
                var s = strings[i];
                if (s == null) continue;
                // Angles are doubled so that θ and θ+π count as the same row direction. For
                // example, 0.1 and π−0.1 average to 0, whereas a plain average would give π/2.
                double theta = NormalizeUndirectedAngle(s.RowAngleRad);
                sumCos2 += Math.Cos(2.0 * theta);
                sumSin2 += Math.Sin(2.0 * theta);
                count++;
            }
            // Falls back to the X axis when there are no strings or the doubled vectors cancel, as
            // happens with one string at 0 and one at π/2.
            if (count == 0 || (Math.Abs(sumCos2) < 1e-9 && Math.Abs(sumSin2) < 1e-9))
                return new XY(1.0, 0.0);

            double doubled = 0.5 * Math.Atan2(sumSin2, sumCos2);
            return new XY(Math.Cos(doubled), Math.Sin(doubled));
        }

        private static double NormalizeUndirectedAngle(double angle)
        {
            const double pi = Math.PI;
            while (angle < 0) angle += pi;
            while (angle >= pi) angle -= pi;
            return angle;
        }

        /// <summary>
        /// For example, a racking width of 10 gives 5, and a width of 3 gives the floor of 2.
        /// </summary>
        private static double EstimateAcrossTolerance(List<ProjectedString> projected, double rackingWidthFt)
        {
            // With a known racking width, rows are split at half of it.
            if (rackingWidthFt > 1e-9)
                return Math.Max(MinClusterTolerance, rackingWidthFt * 0.5);

            if (projected == null || projected.Count <= 1)
                return MinClusterTolerance;

            // Gaps between consecutive sorted across values; zero gaps from strings sharing an
            // across value are skipped.
            var gaps = new List<double>();
            for (int i = 1; i < projected.Count; i++)
            {
                double gap = Math.Abs(projected[i].Across - projected[i - 1].Across);
                if (gap > 1e-6) gaps.Add(gap);
            }
            if (gaps.Count == 0) return MinClusterTolerance;

            gaps.Sort();
            double bestRatio = 0.0;
            int bestIndex = -1;
            // Looks for the biggest jump between sorted gaps. For example, gaps 0.5, 0.6, 20, 21
            // have their largest ratio at 20/0.6, which gives a tolerance of (0.6+20)/2 = 10.3.
            for (int i = 0; i < gaps.Count - 1; i++)
            {
                double ratio = gaps[i + 1] / Math.Max(gaps[i], 1e-6);
                if (ratio > bestRatio)
                {
                    bestRatio = ratio;
                    bestIndex = i;
                }
            }

            if (bestIndex >= 0 && bestRatio >= 3.0)
                return Math.Max(MinClusterTolerance, (gaps[bestIndex] + gaps[bestIndex + 1]) * 0.5);

            // With no clear jump, the tolerance is 0.45 of the upper-middle gap. For example, gaps
            // 10, 11, 12 give 4.95.
            double median = gaps[gaps.Count / 2];
            return Math.Max(MinClusterTolerance, median * 0.45);
        }

        private sealed class ProjectedString
        {
            public StringSummary String;
            public double Along;
            public double Across;
        }
    }
}
