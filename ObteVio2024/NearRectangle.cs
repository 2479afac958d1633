/*
 * Tests four-corner outlines for closeness to a rectangle and groups sizes into clusters. TryFit
 * measures the edges in corner order, checks the minimum side length, opposite-side agreement and
 * each corner angle, and on success fills a NearRectangleFit with the corner average, the two side
 * means and the long side's direction. Every rejection returns false with a reason naming the rule
 * and the offending values. ClusterSizes works on its own, assigning cluster numbers in one greedy
 * pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ObteVio
{
    /// <summary>
    /// Best-fit parameters (raw, unrounded) for a near-rectangle module footprint.
    /// </summary>
    public sealed class NearRectangleFit
    {
        public double CentreX { get; internal set; }
        public double CentreY { get; internal set; }
        /// <summary>
        /// Width is the larger of the two opposite-side means and Height the smaller; Angle gives
        /// the long side's direction in radians, in [0, pi).
        /// </summary>
        public double Width { get; internal set; }
        public double Height { get; internal set; }
        public double Angle { get; internal set; }
    }

    /// <summary>
    /// Classifies closed-polyline footprints into near-rect modules and other
    /// exotic shapes. A near-rect is four corners with opposite sides within a
    /// relative tolerance, every angle within an absolute tolerance of 90 deg,
    /// and a minimum side length.
    /// </summary>
    public static class NearRectangle
    {
        /// <summary>Pinned default module side tolerance (relative).</summary>
        public const double ModuleSideTolerance = 0.01;

        /// <summary>Pinned default module angle tolerance, degrees.</summary>
        public const double ModuleAngleTolDeg = 1.0;

        /// <summary>
        /// Greedy size clusters: element i gets the index of the first cluster
        /// whose representative matches both sizes within relTol; otherwise it
        /// opens a new cluster.
        /// </summary>
        public static int[] ClusterSizes(IReadOnlyList<double> widths,
            IReadOnlyList<double> heights, double relTol)
        {
            if (widths == null) throw new ArgumentNullException("widths");
            if (heights == null) throw new ArgumentNullException("heights");
            if (widths.Count != heights.Count)
                throw new ArgumentException("Size counts must match.");
            if (!Finite(relTol) || relTol < 0)
                throw new ArgumentOutOfRangeException("relTol");

            // Cluster numbers count up from 0 in the order clusters open. Tolerance is relative to
            // each cluster's first member, so results depend on input order: with equal heights,
            // widths 1.0, 1.005 and 1.02 at relTol 0.01 give clusters 0, 0 and 1.
            int[] indices = new int[widths.Count];
            var representatives = new List<int>();
            for (int i = 0; i < widths.Count; i++)
            {
                int index = 0;
                for (; index < representatives.Count; index++)
                {
                    int representative = representatives[index];
                    if (Math.Abs(widths[i] - widths[representative])
                            <= Math.Abs(widths[representative]) * relTol
                        && Math.Abs(heights[i] - heights[representative])
                            <= Math.Abs(heights[representative]) * relTol)
                        break;
                }
                if (index == representatives.Count) representatives.Add(i);
                indices[i] = index;
            }
            return indices;
        }

        /// <summary>
        /// Fits one closed footprint (four corners in order). Returns false
        /// with a reason otherwise. Side lengths are a,
        /// b = (c1+c3)/2, (c2+c4)/2; the angle is folded into [0, pi).
        /// </summary>
        public static bool TryFit(IReadOnlyList<double> xs, IReadOnlyList<double> ys,
            double sideTolerance, double angleTolDeg, out NearRectangleFit fit,
            out string reason)
        {
            fit = null;
            reason = null;
            if (xs == null || ys == null || xs.Count != 4 || ys.Count != 4)
            {
                // A null list is reported with count -1.
                reason = string.Format(CultureInfo.InvariantCulture,
                    "point count: expected 4, got {0}/{1}",
                    xs == null ? -1 : xs.Count, ys == null ? -1 : ys.Count);
                return false;
            }
            if (!Finite(sideTolerance) || !Finite(angleTolDeg)
                || sideTolerance < 0 || angleTolDeg < 0)
            {
                reason = "tolerance rule: invalid side or angle tolerance";
                return false;
            }

            double[] dx = new double[4], dy = new double[4], len = new double[4];
            double cx = 0, cy = 0;
            for (int i = 0; i < 4; i++)
            {
                int next = (i + 1) % 4;
                dx[i] = xs[next] - xs[i];
                dy[i] = ys[next] - ys[i];
                // Edge i runs from corner i to the next, wrapping from the last corner back to the
                // first.
                len[i] = Math.Sqrt(dx[i] * dx[i] + dy[i] * dy[i]);
                if (!Finite(len[i]) || len[i] < 1e-6)
                {
                    // Invariant culture keeps the number format of reason strings independent of
                    // the current culture.
                    reason = string.Format(CultureInfo.InvariantCulture,
                        "side length rule: side {0} length {1:G6} (minimum 1e-6)",
                        i + 1, len[i]);
                    return false;
                }
                // The centre is the plain average of the corners, summed as quarters.
                cx += xs[i] / 4.0;
                cy += ys[i] / 4.0;
            }
            for (int i = 0; i < 2; i++)
            {
                // Edges 0 and 2 form one pair and edges 1 and 3 the other, each compared relative
                // to its longer edge.
                double relative = Math.Abs(len[i] - len[i + 2])
                    / Math.Max(len[i], len[i + 2]);
                if (relative > sideTolerance)
                {
                    reason = string.Format(CultureInfo.InvariantCulture,
                        "opposite side rule: pair {0} relative difference {1:G6} exceeds {2:G6}",
                        i + 1, relative, sideTolerance);
                    return false;
                }
            }
            for (int i = 0; i < 4; i++)
            {
                int next = (i + 1) % 4;
                // Negating the dot product of the incoming and outgoing unit edges gives the
                // cosine of the interior angle at the next corner; the clamp keeps Acos from
                // receiving a value pushed just outside [-1, 1] by rounding.
                double cosine = -(dx[i] / len[i] * dx[next] / len[next]
                    + dy[i] / len[i] * dy[next] / len[next]);
                double degrees = Math.Acos(Math.Max(-1.0, Math.Min(1.0, cosine)))
                    * 180.0 / Math.PI;
                if (Math.Abs(degrees - 90.0) > angleTolDeg)
                {
                    reason = string.Format(CultureInfo.InvariantCulture,
                        "corner angle rule: corner {0} angle {1:G6} degrees (tolerance {2:G6})",
                        next + 1, degrees, angleTolDeg);
                    return false;
                }
            }

            double firstPairMean = (len[0] + len[2]) / 2.0, secondPairMean = (len[1] + len[3]) / 2.0;
            // start indexes the pair of edges with the larger mean length.
            int start = firstPairMean >= secondPairMean ? 0 : 1;
            // Opposite edges of a closed outline point roughly opposite ways, so their difference
            // runs along the start edge and draws on both edges. The remainder by pi, plus pi for
            // negatives, folds the direction into [0, pi): a difference of (-4, 0) gives atan2 pi
            // and an angle of 0.
            double angle = Math.Atan2(dy[start] - dy[start + 2], dx[start] - dx[start + 2]) % Math.PI;
            if (angle < 0) angle += Math.PI;
            fit = new NearRectangleFit
            {
                CentreX = cx, CentreY = cy,
                Width = Math.Max(firstPairMean, secondPairMean),
                Height = Math.Min(firstPairMean, secondPairMean),
                Angle = angle
            };
            return true;
        }

        static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
