using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio
{
    /// <summary>
    /// Read-only helpers over the existing candidate-gap sweep. No AutoCAD
    /// selection, drawing, or transaction concerns.
    /// </summary>
    public static class PanelGroupGapCandidates
    {
        /// <summary>
        /// Returns up to maxCandidates distinct gap values whose evaluated grouping
        /// equals the target count. PreferredGap is ranked first and included even
        /// if it is not an exact member of the deterministic sweep.
        /// </summary>
        public static IReadOnlyList<double> ForGroupCount(
            List<PanelGroupAutoTuner.PanelInfo> panels, double colDim, double rowDim, int targetGroupCount,
            int maxCandidates = 8)
        {
            // This runs before the limit check, so a bad panel list or target reports its own
            // error first.
            var preferred = PanelGroupAutoTuner.FindGapForGroupCount(panels, colDim, rowDim, targetGroupCount);
            if (maxCandidates < 1)
                throw new ArgumentException("Candidate limit must be positive.", nameof(maxCandidates));

            var result = new List<double>();
            if (!preferred.HasValue)
                return result;

            // This repeats SweepGaps from PanelGroupAutoTuner, so both schedules must change
            // together or the candidates will stop matching the preferred gap's sweep.
            double minGap = Math.Min(colDim, rowDim) * 0.3;
            double maxGap = Math.Max(colDim, rowDim) * 3.0;
            var matching = new List<double>();
            for (int s = 0; s <= 20; s++)
            {
                double g = minGap + (maxGap - minGap) * s / 20.0;
                var ev = PanelGroupAutoTuner.Evaluate(panels, g);
                if (ev != null && ev.GroupCount == targetGroupCount)
                    matching.Add(g);
            }

            result.Add(preferred.Value);
            // Candidates are ordered by distance from the preferred gap, with ties going to the
            // smaller gap. The tolerance stops a sweep value equal to the preferred midpoint from
            // appearing twice.
            foreach (double g in matching.OrderBy(g => Math.Abs(g - preferred.Value)).ThenBy(g => g))
            {
                if (result.Count >= maxCandidates)
                    break;
                if (!result.Any(existing => Math.Abs(existing - g) <= 1e-9))
                    result.Add(g);
            }

            return result;
        }
    }
}
