/*
 * Builds the one-line solve summary and clamps the strung-group count it reports.
 */
using System;

namespace ObteVio
{
    public static class SolveSummaryText
    {
        public static string Line(int strungGroups, int totalGroups, int visibleStrings, int assignmentOnlyStrings)
        {
            // The assignment-only clause appears only for a positive count. Zero or negative falls
            // through to the shorter line.
            if (assignmentOnlyStrings > 0)
            {
                return string.Format(
                    "Solve complete: {0}/{1} panel group(s), {2} visible string(s) drawn, {3} assignment-only string(s) saved.",
                    strungGroups, totalGroups, visibleStrings, assignmentOnlyStrings);
            }

            return string.Format(
                "Solve complete: {0}/{1} panel group(s), {2} string(s) drawn.",
                strungGroups, totalGroups, visibleStrings);
        }

        public static int StrungGroups(int visibleStringGroups, int assignmentOnlyGroups, int totalGroups)
        {
            // Adding in long avoids int overflow. The sum is capped at totalGroups and floored at
            // 0, so 3 visible plus 2 assignment-only out of 4 total gives 4.
            return (int)Math.Max(0L, Math.Min(
                (long)visibleStringGroups + assignmentOnlyGroups, totalGroups));
        }
    }
}
