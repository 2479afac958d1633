/*
 * Warns when the strings wired to one inverter differ in length by more than the optimizer's
 * MaxStringLengthDelta. Lengths from all MPPTs of an inverter are pooled, their spread is compared
 * with the limit, and a single Pass is added when no inverter exceeds it.
 */
using System;
using System.Collections.Generic;
using ObteVio.Guardrails.Core;

namespace ObteVio.Guardrails.Rules.Hardware
{
    public class StringLengthDeltaRule : GuardrailRule
    {
        public override string RuleId   { get { return "HW-STRING-DELTA"; } }
        public override string Title    { get { return "String length delta"; } }
        public override string Category { get { return "Hardware"; } }

        public override List<GuardrailResult> Evaluate(DesignSnapshot snapshot)
        {
            var results = new List<GuardrailResult>();
            // No optimizer, or a zero or negative delta, means there is no constraint, so a Pass
            // is returned.
            if (snapshot.Optimizer == null || snapshot.Optimizer.MaxStringLengthDelta <= 0)
            {
                results.Add(Pass("No string length delta constraint configured."));
                return results;
            }

            int maxDelta = snapshot.Optimizer.MaxStringLengthDelta;
            bool anyViolation = false;
            foreach (InverterSummary inv in snapshot.InverterSummaries)
            {
                var lengths = new List<int>();
                foreach (var kvp in inv.StringsByMppt)
                {
                    lengths.AddRange(kvp.Value);
                }
                // An inverter with fewer than two strings has no spread to measure.
                if (lengths.Count < 2) continue;

                int minLen = int.MaxValue, maxLen = int.MinValue;
                for (int i = 0; i < lengths.Count; i++)
                {
                    if (lengths[i] < minLen) minLen = lengths[i];
                    if (lengths[i] > maxLen) maxLen = lengths[i];
                }
                int delta = maxLen - minLen;
                string invLabel = $"Inverter {inv.TypeKey}{inv.InverterNumber}";

                // Example: lengths 10, 12 and 14 with a limit of 2 give a delta of 4; the fix asks
                // for the shortest ≥ 14 - 2 = 12 or the longest ≤ 10 + 2 = 12.
                if (delta > maxDelta)
                {
                    anyViolation = true;
                    results.Add(Result(GuardrailSeverity.Warning,
                        $"{invLabel}: string length range {minLen}-{maxLen} modules (delta {delta}) exceeds {snapshot.Optimizer.Model} max delta of {maxDelta}. SolarEdge requires strings on the same inverter to be within {maxDelta} modules of each other.",
                        actual:    $"delta = {delta}",
                        limit:     $"max delta = {maxDelta}",
                        fix:       $"Adjust strings so shortest ≥ {maxLen - maxDelta} or longest ≤ {minLen + maxDelta} modules",
                        affectedInverterTypes: new List<string> { invLabel }));
                }
            }
            if (!anyViolation)
            {
                results.Add(Pass($"All inverters within {maxDelta}-module string length delta limit.",
                    limit: $"max delta = {maxDelta}"));
            }
            return results;
        }
    }
}
