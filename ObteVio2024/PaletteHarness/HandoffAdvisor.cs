using System;
using System.Linq;

namespace ObteVio.PaletteHarness
{
    public static class HandoffAdvisor
    {
        public static HandoffAdvice AnalyzeCurrentSolveIntent(
            int currentTarget,
            SolveIntent intent,
            StringLengthSweepResult sweep)
        {
            var advice = new HandoffAdvice
            {
                CurrentTarget = currentTarget,
                LeftoverPanelsAtCurrentTarget = intent?.TotalLeftoverPanels ?? 0,
                InfeasibleGroupsAtCurrentTarget = intent?.InfeasibleGroups ?? 0,
                Severity = HandoffSeverity.OK,
                BannerMessage = string.Empty
            };

            // Without sweep candidates, Severity stays OK even when the target leaves panels over.
            if (sweep == null || sweep.Candidates == null || sweep.Candidates.Count == 0)
            {
                // No sweep available -> can't compute fallback. Return the at-current
                // numbers as-is and let the caller decide how to render.
                return advice;
            }

            return SuggestCleanLengthFallback(currentTarget, intent, sweep, advice);
        }

        public static HandoffAdvice SuggestCleanLengthFallback(
            int currentTarget,
            SolveIntent intent,
            StringLengthSweepResult sweep,
            HandoffAdvice advice = null)
        {
            // When the caller passes advice in, its fields are updated in place.
            advice = advice ?? new HandoffAdvice
            {
                CurrentTarget = currentTarget,
                LeftoverPanelsAtCurrentTarget = intent?.TotalLeftoverPanels ?? 0,
                InfeasibleGroupsAtCurrentTarget = intent?.InfeasibleGroups ?? 0
            };

            // 1. Cleanly-divisible candidates sorted by length asc.
            var clean = sweep.Candidates
                .Where(c => c != null && c.CleanlyDivisible && c.TotalStrings > 0)
                .OrderBy(c => c.Length)
                .ToList();

            advice.AllCleanLengths = clean.Select(c => c.Length).ToList();

            // 2. Mark whether the user's target itself was clean. The caller often wants
            //    to know this so the banner can render OK/Critical appropriately.
            var atTarget = sweep.Candidates.FirstOrDefault(c => c != null && c.Length == currentTarget);
            if (atTarget != null)
            {
                advice.LeftoverPanelsAtCurrentTarget = atTarget.TotalLeftoverPanels;
                advice.InfeasibleGroupsAtCurrentTarget = atTarget.InfeasibleGroups;
            }

            // If the target length was not in the sweep, the intent's leftover and infeasible
            // counts decide whether it was clean.
            bool targetWasClean = atTarget != null
                ? atTarget.CleanlyDivisible && atTarget.TotalStrings > 0
                : advice.LeftoverPanelsAtCurrentTarget == 0 && advice.InfeasibleGroupsAtCurrentTarget == 0;

            if (targetWasClean)
            {
                advice.Severity = HandoffSeverity.OK;
                advice.RecommendedLength = null;
                advice.BannerMessage = string.Format(
                    "Length {0} produces a clean stringing. No fallback needed.",
                    currentTarget);
                return advice;
            }

            if (clean.Count == 0)
            {
                advice.Severity = HandoffSeverity.Warning;
                advice.RecommendedLength = null;
                advice.BannerMessage =
                    string.Format("Length {0} leaves {1} panels unstrung. ",
                        currentTarget, advice.LeftoverPanelsAtCurrentTarget) +
                    "No clean fallback exists in the swept range under the current 2-length " +
                    "stringing algorithm. Re-shape the panel groups in Step 2, or widen the " +
                    "string-length range.";
                return advice;
            }

            // 3. Pick closest clean integer to target; tie-break by shorter length (less wire).
            var chosen = clean
                .OrderBy(c => Math.Abs(c.Length - currentTarget))
                .ThenBy(c => c.Length)
                .First();

            advice.RecommendedLength = chosen.Length;
            advice.RecommendedLengthStrings = chosen.TotalStrings;
            advice.RecommendedLengthDeltaFromTarget = chosen.Length - currentTarget;
            advice.Severity = HandoffSeverity.Critical;

            // 4. Banner message: is explicit about (a) what's broken at current target,
            //    (b) what the fallback is and how it differs, (c) that it's still
            //    cleanly divisible.
            string atTargetSummary =
                string.Format("Length {0} leaves {1} panels unstrung. ",
                    currentTarget, advice.LeftoverPanelsAtCurrentTarget);
            string fallbackSummary =
                string.Format("Length {0} (cleanly divisible, {1} strings, 0 leftover) ",
                    chosen.Length, chosen.TotalStrings) +
                "is the closest safe fallback.";

            string string_count_note = string.Empty;
            int originalCount = atTarget?.TotalStrings ?? 0;
            // Flags a string count at least 1.5 times the original, using integer halving.
            // Example: original 7 gives 7+3=10, so 10 or more strings adds the note.
            if (originalCount > 0 && chosen.TotalStrings >= originalCount + originalCount / 2)
            {
                // Suggested fallback produces ~50% or more strings than the user's
                // target would -> flag to verify against inverter input count.
                string_count_note = string.Format(
                    " Note: this would produce {0} strings vs {1} at the current " +
                    "target, which may exceed your inverter input count - verify " +
                    "against the chosen inverter's MPPT/input capacity before applying.",
                    chosen.TotalStrings, originalCount);
            }

            advice.BannerMessage = atTargetSummary + fallbackSummary + string_count_note;
            return advice;
        }
    }
}
