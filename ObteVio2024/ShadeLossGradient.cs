/*
 * Maps a shading loss percentage to one of 20 bins, then maps each bin to an RGB color.
 * GetBinIndex returns the first bin whose inclusive upper edge the loss does not exceed.
 * GetColorForBin interpolates linearly between the two anchor colors around that bin, and GetColor
 * chains the two steps.
 */
using System;
using System.Collections.Generic;

namespace ObteVio
{
    public static class ShadeLossGradient
    {
        public const int BinCount = 20;

        /// <summary>Upper bound (inclusive) for each bin 0..18, bin 19 catches everything above 20%.</summary>
        private static readonly double[] BinUpperEdgesPct =
        {
            0.1, 0.25, 0.5, 0.75, 1.0, 1.5, 2.0, 2.5, 3.0, 4.0,
            5.0, 6.0, 7.0, 8.0, 9.0, 10.0, 12.5, 15.0, 20.0
        };

        /// <summary>Anchor colors, applied per bin index.</summary>
        private static readonly (int idx, int r, int g, int b)[] Anchors =
        {
            (0,  31, 142, 62),
            (5,  140, 200, 85),
            (10, 255, 220, 60),
            (15, 240, 130, 40),
            (19, 200, 35,  35),
        };

        /// <summary>Returns 0..19, or 0 for NaN / &lt;= 0.</summary>
        public static int GetBinIndex(double lossPct)
        {
            // NaN, zero and negative losses share bin 0 with losses up to 0.1%.
            if (double.IsNaN(lossPct) || lossPct <= 0) return 0;
            for (int i = 0; i < BinUpperEdgesPct.Length; i++)
            {
                // Edges are inclusive, so a loss of exactly 0.5 falls in bin 2 and 0.6 falls in
                // bin 3.
                if (lossPct <= BinUpperEdgesPct[i])
                {
                    return i;
                }
            }

            // Any loss above 20%, including positive infinity, lands in the last bin.
            return BinCount - 1;
        }

        /// <summary>Returns (r,g,b) in 0..255, interpolated between the 5 anchor colors.</summary>
        public static (int r, int g, int b) GetColor(double lossPct)
        {
            return GetColorForBin(GetBinIndex(lossPct));
        }

        public static (int r, int g, int b) GetColorForBin(int binIndex)
        {
            // Bin indices below the first anchor clamp to its color, and indices above 19 clamp to
            // the last anchor's color.
            if (binIndex <= Anchors[0].idx)
            {
                return (Anchors[0].r, Anchors[0].g, Anchors[0].b);
            }

            int lastIdx = Anchors.Length - 1;
            if (binIndex >= Anchors[lastIdx].idx)
            {
                return (Anchors[lastIdx].r, Anchors[lastIdx].g, Anchors[lastIdx].b);
            }

            for (int i = 0; i < Anchors.Length - 1; i++)
            {
                var a = Anchors[i];
                var b = Anchors[i + 1];
                if (binIndex >= a.idx && binIndex <= b.idx)
                {
                    double span = b.idx - a.idx;
                    // Example: bin 7 lies between the anchors at 5 and 10, so t = 2/5 = 0.4 and
                    // red = round(140 + 115 * 0.4) = 186.
                    double t = (binIndex - a.idx) / span;
                    int r = (int)Math.Round(a.r + (b.r - a.r) * t);
                    int g = (int)Math.Round(a.g + (b.g - a.g) * t);
                    int bl = (int)Math.Round(a.b + (b.b - a.b) * t);
                    return (Clamp255(r), Clamp255(g), Clamp255(bl));
                }
            }

            return (Anchors[lastIdx].r, Anchors[lastIdx].g, Anchors[lastIdx].b);
        }

        /// <summary>
        /// The list holds 19 edges for 20 bins, because the last bin has no upper edge.
        /// </summary>
        public static IReadOnlyList<double> GetBinUpperEdgesPct() => BinUpperEdgesPct;

        private static int Clamp255(int v) => v < 0 ? 0 : (v > 255 ? 255 : v);
    }
}
