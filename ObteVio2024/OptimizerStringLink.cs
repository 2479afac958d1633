using System;
using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// Core logic for module-to-optimizer-string linking (optimizer layout slicer spec v2)
    /// and installation-scale legacy detection. No AutoCAD references.
    /// </summary>
    public static class OptimizerStringLink
    {
        /// <summary>Tag carrying the string's handle on a linked module.</summary>
        public const string Tag = "OPTIMIZER_OF";

        /// <summary>
        /// Minimum count of Optimizer-named records, or of equal-sized outline symbols, for the
        /// legacy read-only view.
        /// </summary>
        public const int MinLegacySymbols = 10;

        /// <summary>Returns the count of Optimizer-named records when it reaches
        /// <see cref="MinLegacySymbols"/>, otherwise 0.</summary>
        public static int CountLegacyBlocks(int blocksWithOptimizerName)
        {
            // Below the threshold the count is discarded entirely, so 9 records read as 0, not 9.
            return blocksWithOptimizerName >= MinLegacySymbols ? blocksWithOptimizerName : 0;
        }

        /// <summary>For a set of outline sides (four equal positive values per candidate square),
        /// return the count of the most common side and the size it is seen at. Only sizes seen at
        /// least <see cref="MinLegacySymbols"/> times count; ties go to the smaller size. Drawing
        /// enumeration stays in the caller; this is the testable core.
        /// </summary>
        public static int CountLegacySymbols(IEnumerable<double[]> outlineSides, out double side)
        {
            side = 0;
            if (outlineSides == null) return 0;
            var countBySide = new Dictionary<double, int>();
            int best = 0;
            foreach (double[] sides in outlineSides)
            {
                if (sides == null || sides.Length != 4) continue;
                double first = 0;
                bool ok = true;
                foreach (double value in sides)
                {
                    // Averages the four sides while rejecting any NaN, infinite or non-positive
                    // side before it is bucketed.
                    if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0) { ok = false; break; }
                    first += value / 4.0;
                }
                if (!ok) continue;
                foreach (double value in sides)
                    if (Math.Abs(value - first) > first * 0.01) { ok = false; break; }
                if (!ok) continue;
                // Sizes are bucketed to 0.1 drawing units, so 9.96 and 10.04 fall in the same
                // bucket, 10.0.
                double bucket = Math.Round(first, 1, MidpointRounding.AwayFromZero);
                countBySide.TryGetValue(bucket, out int count);
                countBySide[bucket] = ++count;
                // The leader is updated as counts grow; equal counts go to the smaller bucket, and
                // no bucket under the minimum is ever chosen.
                if (count >= MinLegacySymbols && (count > best || count == best && bucket < side))
                {
                    best = count;
                    side = bucket;
                }
            }
            return best;
        }

        /// <summary>True when the module's strings are exactly the OPTIMIZER_OF tag and a
        /// handle that is in <paramref name="stringHandles"/>, compared case-insensitively.</summary>
        public static bool IsLinkedToAny(IReadOnlyList<string> asciiValues,
            ISet<string> stringHandles)
        {
            if (asciiValues == null || asciiValues.Count != 2 || stringHandles == null ||
                asciiValues[0] != Tag || string.IsNullOrEmpty(asciiValues[1]))
                return false;
            // Exact lookup first; the linear scan only runs to match handles that differ in letter
            // case.
            if (stringHandles.Contains(asciiValues[1]))
                return true;
            foreach (string handle in stringHandles)
            {
                if (string.Equals(asciiValues[1], handle, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
