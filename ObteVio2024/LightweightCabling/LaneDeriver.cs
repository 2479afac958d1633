using System;
using System.Collections.Generic;
using System.Linq;
using CbPos = ObteVio.CombinerPlacement.XY;

namespace ObteVio.LightweightCabling
{
    /// <summary>
    /// Inter-string lane derivation for the lightweight cabling engine. Lanes are DERIVED
    /// from the rack strings' X extents (never hardcoded, never measured from the CAD):
    /// a vertical lane is an X interval that no rack string's footprint covers.
    ///
    /// Pure geometry; no AutoCAD dependencies.
    /// </summary>
    public static class LaneDeriver
    {
        /// <summary>
        /// VERTICAL lanes via coverage complement. Buckets X at <paramref name="bucketFt"/>, marks
        /// every bucket that intersects any string's X extent as "covered", and takes the maximal
        /// covered runs. Each uncovered seam between two consecutive runs yields one lane at its
        /// centre; seams narrower than <paramref name="minLaneWidthFt"/> are dropped. One perimeter
        /// lane is added before the first run and one after the last run, each offset outward by a
        /// quarter of the first run's width (at least one bucket).
        /// Returns lane centre X coordinates, in ascending order; empty when there are no
        /// extents, <paramref name="bucketFt"/> is not positive, or the extents span no X.
        /// </summary>
        public static List<double> DeriveVerticalLaneXs(IReadOnlyList<RackExtent> extents,
                                                        double bucketFt, double minLaneWidthFt)
        {
            var xs = new List<double>();
            if (extents == null || extents.Count == 0 || bucketFt <= 0) return xs;

            double xmin = double.MaxValue, xmax = double.MinValue;
            foreach (var s in extents)
            {
                if (s.MinX < xmin) xmin = s.MinX;
                if (s.MaxX > xmax) xmax = s.MaxX;
            }
            if (xmax <= xmin) return xs;

            // The two spare buckets keep xmax's own bucket and float truncation in range. Example:
            // span 10 ft with 3 ft buckets gives 3 + 2 = 5 buckets, and xmax lands in bucket 3.
            int bucketCount = (int)((xmax - xmin) / bucketFt) + 2;
            var covered = new bool[bucketCount];
            foreach (var s in extents)
            {
                // Truncation floors both ends, so any bucket the extent touches at all is marked
                // covered, even one it only grazes at an edge.
                int b0 = (int)((s.MinX - xmin) / bucketFt), b1 = (int)((s.MaxX - xmin) / bucketFt);
                // Clamping guards against float rounding at the extremes; b0 is never negative in
                // exact arithmetic.
                if (b0 < 0) b0 = 0; if (b1 >= bucketCount) b1 = bucketCount - 1;
                for (int b = b0; b <= b1; b++) covered[b] = true;
            }

            // Maximal runs of covered buckets.
            var runs = new List<int[]>();
            int k = 0;
            while (k < bucketCount)
            {
                if (!covered[k]) { k++; continue; }
                int k0 = k; while (k < bucketCount && covered[k]) k++;
                runs.Add(new[] { k0, k - 1 });
            }
            if (runs.Count == 0) return xs;

            // Seams between consecutive covered runs; too-narrow seams are not lanes.
            for (int r = 1; r < runs.Count; r++)
            {
                int seamLo = runs[r - 1][1] + 1;
                int seamHi = runs[r][0] - 1;
                // Seam width is measured in whole buckets. With 2 ft buckets and a 5 ft minimum, a
                // 2-bucket (4 ft) seam is dropped and a 3-bucket (6 ft) seam is kept.
                if ((seamHi - seamLo + 1) * bucketFt < minLaneWidthFt) continue;
                // Midpoint in bucket units. For a seam spanning buckets 4..6 it is 5.0, so the
                // lane sits at xmin + 5 * bucketFt.
                double mid = (seamLo + seamHi) / 2.0;
                xs.Add(xmin + mid * bucketFt);
            }

            // Perimeter lanes outside the coverage on both ends.
            double firstWidth = (runs[0][1] - runs[0][0] + 1) * bucketFt;
            // Example: a first run of 20 ft with 2 ft buckets gives an offset of max(2, 5) = 5 ft.
            // The last-run lane reuses this offset even though it is based on the first run.
            double perimeterOffset = Math.Max(bucketFt, firstWidth * 0.25);
            // Inserting at index 0 keeps the list ascending. Both perimeter lanes are added even
            // when there is only one run.
            xs.Insert(0, xmin + runs[0][0] * bucketFt - perimeterOffset);
            xs.Add(xmin + runs[runs.Count - 1][1] * bucketFt + perimeterOffset);
            return xs;
        }

        /// <summary>
        /// Output order matches input order, one extent per string, using only the X of both
        /// endpoints.
        /// </summary>
        public static List<RackExtent> ExtentsFromStrings(IReadOnlyList<StringInput> strings)
        {
            var ext = new List<RackExtent>(strings.Count);
            foreach (var s in strings)
                ext.Add(new RackExtent { MinX = Math.Min(s.A.X, s.B.X), MaxX = Math.Max(s.A.X, s.B.X) });
            return ext;
        }
    }
}
