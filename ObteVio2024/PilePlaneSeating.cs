/*
 * Groups pile records by segment key, fits a least-squares plane z = A·x + B·y + C to each group's
 * top elevations, and reports each pile's top moved onto that plane together with its deviation.
 * Seat drives the work: it buckets records in first-seen key order, calls FitPlane once per
 * bucket, then evaluates that plane at every pile's X/Y. Results nest as SeatingResult,
 * SegmentSeating and SeatedPile, and each segment's largest absolute deviation feeds the
 * whole-result tolerance check.
 */
using System;
using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// Fits one best-fit plane per mapping segment and seats pile tops on it.
    /// No fill, cut, or regrade — only pile tops move.
    /// </summary>
    public static class PilePlaneSeating
    {
        /// <summary>Default seating tolerance (6 in) in metres.</summary>
        public const double PanelPileSupportToleranceM = 0.1524;

        /// <summary>
        /// Input for one pile. TopZ is the elevation that is fitted and compared, BaseZ is carried
        /// through unchanged, and Tag is passed back as is so callers can match results to their
        /// own objects.
        /// </summary>
        public sealed class PileSeatRecord
        {
            public double X { get; set; }
            public double Y { get; set; }
            public double BaseZ { get; set; }
            public double TopZ { get; set; }
            public string SegmentKey { get; set; } = "";
            public object Tag { get; set; }
        }

        public sealed class SeatedPile
        {
            public double X { get; set; }
            public double Y { get; set; }
            public double BaseZ { get; set; }
            public double OriginalTopZ { get; set; }
            public double SeatedTopZ { get; set; }
            /// <summary>
            /// Computed from the seated top, so it reflects the plane height rather than the
            /// original top.
            /// </summary>
            public double SeatedRevealZ => SeatedTopZ - BaseZ;
            /// <summary>
            /// Signed: positive when the original top sits above the plane. Only the segment
            /// maximum uses the absolute value.
            /// </summary>
            public double DeviationFromPlaneZ { get; set; }
            public string SegmentKey { get; set; } = "";
            public object Tag { get; set; }
        }

        /// <summary>
        /// Coefficients share the units of the input coordinates. For fewer than three piles or
        /// degenerate layouts, A and B are 0 and C is the mean top, giving a level plane.
        /// </summary>
        public sealed class PanelPlane
        {
            public double A { get; set; }
            public double B { get; set; }
            public double C { get; set; }
            public int PileCount { get; set; }
            public string SegmentKey { get; set; } = "";

            public double ZAt(double x, double y)
            {
                return A * x + B * y + C;
            }
        }

        public sealed class SegmentSeating
        {
            public string SegmentKey { get; set; } = "";
            public PanelPlane Plane { get; set; }
            public List<SeatedPile> Piles { get; } = new List<SeatedPile>();
            public double MaxDeviationFromPlaneZ { get; set; }
        }

        public sealed class SeatingResult
        {
            public List<SegmentSeating> Segments { get; } = new List<SegmentSeating>();

            /// <summary>
            /// Returns 0 when there are no segments, so AllWithinTolerance is then true for any
            /// non-negative tolerance.
            /// </summary>
            public double MaxDeviationFromPlaneZ()
            {
                double max = 0;
                foreach (var seg in Segments)
                {
                    if (seg.MaxDeviationFromPlaneZ > max)
                        max = seg.MaxDeviationFromPlaneZ;
                }
                return max;
            }

            public bool AllWithinTolerance(double toleranceM)
            {
                return MaxDeviationFromPlaneZ() <= toleranceM;
            }
        }

        /// <summary>
        /// Fits one plane per <see cref="PileSeatRecord.SegmentKey"/> and sets
        /// <see cref="SeatedPile.SeatedTopZ"/> to the best-fit plane.
        /// </summary>
        public static SeatingResult Seat(
            IEnumerable<PileSeatRecord> records,
            double toleranceM = PanelPileSupportToleranceM)
        {
            var result = new SeatingResult();
            if (records == null) return result;

            var keys = new List<string>();
            // Ordinal comparison keeps keys case-sensitive, and the keys list fixes the order of
            // Segments to the order in which each key first appears.
            var byKey = new Dictionary<string, List<PileSeatRecord>>(StringComparer.Ordinal);
            foreach (var r in records)
            {
                if (r == null) continue;
                // A null key is folded into the empty key, so those records share one plane.
                string key = r.SegmentKey ?? "";
                if (!byKey.TryGetValue(key, out var list))
                {
                    list = new List<PileSeatRecord>();
                    byKey[key] = list;
                    keys.Add(key);
                }
                list.Add(r);
            }

            foreach (var key in keys)
            {
                var piles = byKey[key];
                var plane = FitPlane(key, piles);
                var seg = new SegmentSeating { SegmentKey = key, Plane = plane };
                double maxDev = 0;
                foreach (var r in piles)
                {
                    // The deviation computed below compares the original top with the plane.
                    // OriginalTopZ holds the unseated value.
                    double seated = plane.ZAt(r.X, r.Y);
                    double dev = Math.Abs(r.TopZ - seated);
                    if (dev > maxDev) maxDev = dev;
                    seg.Piles.Add(new SeatedPile
                    {
                        SegmentKey = key,
                        X = r.X,
                        Y = r.Y,
                        BaseZ = r.BaseZ,
                        OriginalTopZ = r.TopZ,
                        SeatedTopZ = seated,
                        DeviationFromPlaneZ = r.TopZ - seated,
                        Tag = r.Tag
                    });
                }
                seg.MaxDeviationFromPlaneZ = maxDev;
                result.Segments.Add(seg);
            }

            return result;
        }

        private static PanelPlane FitPlane(string key, List<PileSeatRecord> piles)
        {
            int n = piles?.Count ?? 0;
            // Seat never passes an empty list, because each bucket is created together with its
            // first record.
            if (n == 0)
                return new PanelPlane { SegmentKey = key, A = 0, B = 0, C = 0, PileCount = 0 };

            double meanZ = 0;
            foreach (var r in piles)
                meanZ += r.TopZ;
            meanZ /= n;

            // One or two piles cannot fix a tilted plane, so a level plane at the mean top is
            // used. Example: tops 1.0 and 1.4 give C = 1.2 and deviations of ±0.2.
            if (n < 3)
                return new PanelPlane { SegmentKey = key, A = 0, B = 0, C = meanZ, PileCount = n };

            // Sums for the least-squares normal equations [sxx sxy sx; sxy syy sy; sx sy n]·[a b
            // c] = [sxz syz sz].
            double sxx = 0, sxy = 0, sx = 0, syy = 0, sy = 0;
            double sxz = 0, syz = 0, sz = 0;
            double nd = n;
            foreach (var r in piles)
            {
                sxx += r.X * r.X;
                sxy += r.X * r.Y;
                sx += r.X;
                syy += r.Y * r.Y;
                sy += r.Y;
                sxz += r.X * r.TopZ;
                syz += r.Y * r.TopZ;
                sz += r.TopZ;
            }

            // Cofactor expansion of the normal matrix. It is near zero when all piles lie on one
            // straight line in X/Y, and then the level mean plane is used instead.
            double det =
                sxx * (syy * nd - sy * sy)
                - sxy * (sxy * nd - sy * sx)
                + sx * (sxy * sy - syy * sx);
            if (Math.Abs(det) < 1e-9)
                return new PanelPlane { SegmentKey = key, A = 0, B = 0, C = meanZ, PileCount = n };

            // Cramer's rule: a, b and c substitute the right-hand side into the first, second and
            // third column. Example: piles (0,0,1), (1,0,2) and (0,1,3) solve to z = x + 2y + 1
            // and fit exactly.
            double a =
                sxz * (syy * nd - sy * sy)
                - sxy * (syz * nd - sy * sz)
                + sx * (syz * sy - syy * sz);
            double b =
                sxx * (syz * nd - sy * sz)
                - sxz * (sxy * nd - sy * sx)
                + sx * (sxy * sz - syz * sx);
            double c =
                sxx * (syy * sz - syz * sy)
                - sxy * (sxy * sz - syz * sx)
                + sxz * (sxy * sy - syy * sx);

            return new PanelPlane
            {
                SegmentKey = key,
                A = a / det,
                B = b / det,
                C = c / det,
                PileCount = n
            };
        }
    }
}
