/*
 * Derives module side lengths from block outlines and side samples. TryRectangleSides reads two
 * side lengths from a four-corner outline, TryDominantSides picks a repeating panel size inside
 * one block, and TryEstimate finds the most common size across many blocks; the last two group
 * sizes in logarithmic bins and take medians. IsPlausiblePanel holds the aspect and area rules
 * shared by TryDominantSides and BlockModuleSides. Median expects a sorted, non-empty list.
 */
using System.Collections.Generic;
using System;

namespace ObteVio
{
    /// <summary>
    /// Estimates module side lengths from a layer-wide sample.
    /// </summary>
    public static class ModuleSizeEstimator
    {
        /// <summary>Upper bound on the number of sampled blocks.</summary>
        public const int MaxSamples = 5000;
        /// <summary>
        /// TryEstimate needs at least this many samples around the dominant bin.
        /// </summary>
        public const int MinSamples = 3;
        /// <summary>
        /// Aspect bounds apply to the long side divided by the short side.
        /// </summary>
        public const double MinModuleAspectRatio = 1.3;
        public const double MaxModuleAspectRatio = 2.6;
        /// <summary>
        /// A single panel may cover at most half the block, while all panels together must cover
        /// between half and 1.1 times the block area.
        /// </summary>
        public const double MaxPanelBlockAreaRatio = 0.5;
        public const double MinPanelsBlockAreaRatio = 0.5;
        public const double MaxPanelsBlockAreaRatio = 1.1;

        /// <summary>
        /// Opposite bounded-block edges agree within 2% in an accepted four-corner block.
        /// </summary>
        public static bool TryRectangleSides(IReadOnlyList<(double X, double Y)> corners,
            out double shortSide, out double longSide)
        {
            shortSide = longSide = 0;
            // A fifth corner is accepted only as an exact copy of the first, closing the ring.
            if (corners == null || corners.Count != 4 && corners.Count != 5) return false;
            foreach (var corner in corners)
            {
                if (double.IsNaN(corner.X) || double.IsInfinity(corner.X)
                    || double.IsNaN(corner.Y) || double.IsInfinity(corner.Y)) return false;
            }
            if (corners.Count == 5)
            {
                var closing = corners[4];
                var start = corners[0];
                if (closing.X != start.X || closing.Y != start.Y) return false;
            }

            var sides = new double[4];
            for (int corner = 0; corner < 4; corner++)
            {
                for (int earlier = 0; earlier < corner; earlier++)
                {
                    var left = corners[corner];
                    var right = corners[earlier];
                    // Any two of the four corners coinciding rejects the outline.
                    if (left.X == right.X && left.Y == right.Y) return false;
                }
                var edge = corners[(corner + 1) % 4];
                double dx = edge.X - corners[corner].X;
                double dy = edge.Y - corners[corner].Y;
                sides[corner] = Math.Sqrt(dx * dx + dy * dy);
                if (double.IsInfinity(sides[corner]) || sides[corner] <= 0) return false;
            }
            // Opposite edges must agree within 2% of the longer one.
            if (Math.Abs(sides[0] - sides[2]) > 0.02 * Math.Max(sides[0], sides[2])) return false;
            if (Math.Abs(sides[1] - sides[3]) > 0.02 * Math.Max(sides[1], sides[3])) return false;
            // Outputs follow corner order: the edge from corner 0 to 1, then the edge from corner
            // 1 to 2, with no sorting.
            shortSide = sides[0];
            longSide = sides[1];
            return true;
        }

        /// <summary>
        /// Estimates one module-sized panel when a block spans several identical panels.
        /// </summary>
        public static bool TryDominantSides(IReadOnlyList<(double Side, double OppositeSide)> sides,
            double blockArea, out int count, out double shortSide, out double longSide)
        {
            count = 0;
            shortSide = longSide = 0;
            if (sides == null) return false;

            // Cluster at 0.1% size bins, independently by sorted width/height.
            double logBin = Math.Log(1.001);
            var frequencies = new Dictionary<(int W, int H), List<(double S, double L)>>();
            foreach (var side in sides)
            {
                // Each pair is ordered so the smaller side is the width; pairs with a non-finite
                // or non-positive side are skipped.
                double minimum = Math.Min(side.Side, side.OppositeSide);
                double maximum = Math.Max(side.Side, side.OppositeSide);
                if (double.IsNaN(minimum) || double.IsInfinity(minimum) || minimum <= 0) continue;
                if (double.IsNaN(maximum) || double.IsInfinity(maximum) || maximum <= 0) continue;
                var key = ((int)Math.Round(Math.Log(minimum) / logBin),
                    (int)Math.Round(Math.Log(maximum) / logBin));
                List<(double, double)> group;
                if (!frequencies.TryGetValue(key, out group)) frequencies.Add(key, group = new List<(double, double)>());
                group.Add((minimum, maximum));
            }

            // Prefer the largest plausible panel footprint over a fragmentary frame edge.
            double selectedArea = 0;
            foreach (var item in frequencies)
            {
                // A size seen only once cannot stand for repeated panels.
                if (item.Value.Count < 2) continue;
                var widths = new List<double>();
                var heights = new List<double>();
                foreach (var value in item.Value) { widths.Add(value.S); heights.Add(value.L); }
                widths.Sort();
                heights.Sort();
                double width = Median(widths);
                double height = Median(heights);
                // Example: four panels of 1 by 1.7 (area 1.7, aspect 1.7) in a block of area 7
                // pass, since 1.7 is at most 3.5 and 6.8 lies between 3.5 and 7.7.
                if (!IsPlausiblePanel(item.Value.Count, width, height, blockArea)) continue;
                double area = width * height;
                // The largest plausible area wins, then the larger group, then the narrower width.
                // If no group passes, count and both sides stay 0 and false is returned.
                if (area > selectedArea
                    || (area == selectedArea && item.Value.Count > count)
                    || (area == selectedArea && item.Value.Count == count && width < shortSide))
                {
                    count = item.Value.Count;
                    shortSide = width;
                    longSide = height;
                    selectedArea = area;
                }
            }
            return count > 0;
        }

        /// <summary>
        /// Uses the resolved panel when plausible; otherwise falls back to the frame sides.
        /// </summary>
        public static (double Side, double OppositeSide) BlockModuleSides(int panelCount,
            double panelWidth, double panelHeight, double blockWidth, double blockHeight)
        {
            // The block area is the product of the frame sides; an implausible panel yields the
            // frame sides unchanged.
            return IsPlausiblePanel(panelCount, panelWidth, panelHeight, blockWidth * blockHeight)
                ? (panelWidth, panelHeight) : (blockWidth, blockHeight);
        }

        static bool IsPlausiblePanel(int count, double width, double height, double blockArea)
        {
            // Rejects fewer than two panels and any non-finite or non-positive size or area before
            // the ratio tests.
            if (count < 2 || double.IsNaN(width) || double.IsInfinity(width) || width <= 0
                || double.IsNaN(height) || double.IsInfinity(height) || height <= 0
                || double.IsNaN(blockArea) || double.IsInfinity(blockArea) || blockArea <= 0) return false;
            double aspect = Math.Max(width, height) / Math.Min(width, height);
            double panelArea = width * height;
            return aspect >= MinModuleAspectRatio && aspect <= MaxModuleAspectRatio
                && panelArea <= MaxPanelBlockAreaRatio * blockArea
                && count * panelArea >= MinPanelsBlockAreaRatio * blockArea
                && count * panelArea <= MaxPanelsBlockAreaRatio * blockArea;
        }

        /// <summary>
        /// Returns the dominant 2% log-spaced size bin among same-layer block sides.
        /// </summary>
        public static bool TryEstimate(IReadOnlyList<double> sideA, IReadOnlyList<double> sideB,
            out double shortSide, out double longSide)
        {
            if (sideA == null) throw new ArgumentNullException("sideA");
            if (sideB == null) throw new ArgumentNullException("sideB");
            if (sideA.Count != sideB.Count) throw new ArgumentException("Side counts must match.");
            shortSide = longSide = 0;

            // Bins here are 2% steps: sides 1.0 and 1.7 give bins (0, 27).
            double logBin = Math.Log(1.02);
            var sizes = new List<(double Min, double Max, int MinBin, int MaxBin)>();
            var frequencies = new Dictionary<(int Min, int Max), int>();
            // The cap counts accepted samples only, so rejected entries do not use up MaxSamples.
            for (int i = 0; i < sideA.Count && sizes.Count < MaxSamples; i++)
            {
                double minimum = Math.Min(sideA[i], sideB[i]);
                double maximum = Math.Max(sideA[i], sideB[i]);
                // Skips non-finite or non-positive sides and pairs whose long side exceeds four
                // times the short side.
                if (double.IsNaN(minimum) || double.IsInfinity(minimum) || minimum <= 0
                    || double.IsNaN(maximum) || double.IsInfinity(maximum) || maximum / minimum > 4) continue;
                var bin = ((int)Math.Round(Math.Log(minimum) / logBin), (int)Math.Round(Math.Log(maximum) / logBin));
                sizes.Add((minimum, maximum, bin.Item1, bin.Item2));
                int count;
                frequencies.TryGetValue(bin, out count);
                frequencies[bin] = count + 1;
            }

            var dominant = new ValueTuple<int, int>(0, 0);
            int dominantCount = 0;
            foreach (var item in frequencies)
            {
                int distance = (item.Key.Item1 + item.Key.Item2).CompareTo(dominant.Item1 + dominant.Item2);
                // The most populated bin wins; ties go to the smaller bin sum, meaning the smaller
                // size, and then to the smaller short-side bin.
                if (item.Value > dominantCount || (item.Value == dominantCount
                    && (distance < 0 || (distance == 0 && item.Key.Item1 < dominant.Item1))))
                {
                    dominant = item.Key;
                    dominantCount = item.Value;
                }
            }

            var widths = new List<double>();
            var heights = new List<double>();
            foreach (var value in sizes)
            {
                // Samples from the dominant bin and its eight neighbouring bins are pooled, so a
                // size that straddles a bin edge still counts.
                if (Math.Abs(value.MinBin - dominant.Item1) <= 1 && Math.Abs(value.MaxBin - dominant.Item2) <= 1)
                {
                    widths.Add(value.Min);
                    heights.Add(value.Max);
                }
            }
            // With fewer pooled samples than MinSamples both sides stay 0.
            if (widths.Count < MinSamples) return false;
            widths.Sort();
            heights.Sort();
            shortSide = Median(widths);
            longSide = Median(heights);
            return true;
        }

        static double Median(List<double> values)
        {
            int middle = values.Count / 2;
            // Halving the difference rather than the sum keeps the midpoint finite for values near
            // double.MaxValue.
            return values.Count % 2 == 0 ? values[middle - 1] + (values[middle] - values[middle - 1]) / 2 : values[middle];
        }
    }
}
