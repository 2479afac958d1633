/*
 * Checks that 125 % of the module short-circuit current fits within the optimizer's maximum input
 * current, and always returns exactly one result. The result is a Pass when no optimizer is set, a
 * Warning when either current is missing, an Error when the scaled current is over the limit, and
 * otherwise a Pass with a utilization figure.
 */
using System.Collections.Generic;
using ObteVio.Engineering;
using ObteVio.Guardrails.Core;

namespace ObteVio.Guardrails.Rules.Electrical
{
    public class CurrentSafetyFactorRule : GuardrailRule
    {
        /// <summary>
        /// Multiplier applied to module Isc for continuous current; it is also used to back out the
        /// largest acceptable module Isc in the fix text.
        /// </summary>
        public const double NEC_CONTINUOUS_FACTOR = 1.25;

        public override string RuleId     => "NEC-690.8A-ISC";
        public override string Title      => "Current 1.25x safety factor";
        public override string Category   => "Electrical";
        public override string NecCitation => "NEC 690.8(A)";

        public override List<GuardrailResult> Evaluate(DesignSnapshot snapshot)
        {
            var results = new List<GuardrailResult>();
            if (snapshot.Optimizer == null)
            {
                results.Add(Pass("No optimizer configured - per-module current check N/A (non-SolarEdge design)."));
                return results;
            }
            // An Isc of zero or less gives a Warning rather than a Pass, since an optimizer is
            // present but the check cannot run.
            if (snapshot.ModuleIsc <= 0)
            {
                results.Add(Result(GuardrailSeverity.Warning,
                    "Module Isc is zero or not set - cannot validate NEC 690.8(A) compliance."));
                return results;
            }

            // Example: Isc 11 A × 1.25 = 13.75 A required at the optimizer input.
            double requiredCurrent    = snapshot.ModuleIsc * NEC_CONTINUOUS_FACTOR;
            double optimizerInputImax = snapshot.Optimizer.MaxInputIsc;

            // Structured citation attached to both the error and the pass result,
            // so the detail dialog shows the NEC 690.8(A) row consulted.
            var necCitation = ObteVio.Engineering.NecCitation.ContinuousCurrent_690_8A(snapshot.ModuleIsc);

            if (optimizerInputImax <= 0)
            {
                results.Add(Result(GuardrailSeverity.Warning,
                    "Optimizer MaxInputIsc is zero or not set - cannot validate NEC 690.8(A) compliance."));
                return results;
            }

            // The error's fix divides the limit back by 1.25, so a 15 A input allows modules up to
            // 12.0 A Isc. Both the error and the pass carry the citation; the two warnings do not.
            if (requiredCurrent > optimizerInputImax)
            {
                var error = Result(GuardrailSeverity.Error,
                    $"Isc × 1.25 = {requiredCurrent:F2}A exceeds {snapshot.Optimizer.Model} max input {optimizerInputImax:F1}A per NEC 690.8(A). Continuous current rating of conductors and devices must accommodate 125% of Isc.",
                    actual: $"{requiredCurrent:F2}A (Isc {snapshot.ModuleIsc:F2}A × 1.25)",
                    limit:  $"{optimizerInputImax:F1}A max",
                    fix:    $"Select a module with Isc ≤ {optimizerInputImax / NEC_CONTINUOUS_FACTOR:F1}A, or use a higher-rated optimizer");
                error.StructuredCitation = necCitation;
                results.Add(error);
                return results;
            }

            // Share of the optimizer input rating used: 13.75 A of 15 A reports 92 %.
            double utilizationPct = (requiredCurrent / optimizerInputImax) * 100.0;
            var pass = Pass($"Isc × 1.25 = {requiredCurrent:F2}A ≤ {snapshot.Optimizer.Model} max {optimizerInputImax:F1}A ({utilizationPct:F0}% utilization).",
                actual: $"{requiredCurrent:F2}A",
                limit:  $"{optimizerInputImax:F1}A max");
            pass.StructuredCitation = necCitation;
            results.Add(pass);
            return results;
        }
    }
}
