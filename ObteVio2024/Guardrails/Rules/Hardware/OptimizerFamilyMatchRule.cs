/*
 * Warns when a configured inverter model may not pair with the selected optimizer. When the
 * optimizer lists compatible inverter series, the comma-separated entries are matched as
 * case-insensitive substrings of each inverter model name. Only when no series is given is the
 * optimizer family compared with a family inferred from the model name. One Warning is added per
 * mismatched inverter type, and a Pass is added when none mismatched.
 */
using System;
using System.Collections.Generic;
using ObteVio.Core;
using ObteVio.Guardrails.Core;

namespace ObteVio.Guardrails.Rules.Hardware
{
    public class OptimizerFamilyMatchRule : GuardrailRule
    {
        public override string RuleId   { get { return "HW-OPTI-FAMILY"; } }
        public override string Title    { get { return "Optimizer-inverter family match"; } }
        public override string Category { get { return "Hardware"; } }

        public override List<GuardrailResult> Evaluate(DesignSnapshot snapshot)
        {
            var results = new List<GuardrailResult>();
            if (snapshot.Optimizer == null)
            {
                results.Add(Pass("No optimizer selected - family match check not applicable."));
                return results;
            }

            string optFamily = snapshot.Optimizer.Family;
            string optSeries = snapshot.Optimizer.CompatibleInverterSeries;
            // With neither field set there is nothing to compare, so a single Info replaces any
            // per-inverter result.
            if (string.IsNullOrEmpty(optFamily) && string.IsNullOrEmpty(optSeries))
            {
                results.Add(Result(GuardrailSeverity.Info, "Optimizer family and compatible series not specified - cannot validate match."));
                return results;
            }

            bool anyMismatch = false;
            foreach (var kvp in snapshot.InverterTypes)
            {
                char invType = kvp.Key;
                InverterTypeConfig info = kvp.Value;
                // Types without a model name are skipped and cannot cause a mismatch.
                if (info == null || string.IsNullOrEmpty(info.ModelName)) continue;

                string invLabel = $"Type {invType} ({info.ModelName})";

                if (!string.IsNullOrEmpty(optSeries))
                {
                    string invModelUpper = info.ModelName.ToUpperInvariant();
                    // Example: series "SE, SB" against model "se7600h" matches, because "SE" is
                    // found in "SE7600H" after both sides are upper-cased and trimmed.
                    string[] seriesParts = optSeries.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    bool matched = false;
                    foreach (string seriesPart in seriesParts)
                    {
                        if (invModelUpper.IndexOf(seriesPart.Trim().ToUpperInvariant()) >= 0) { matched = true; break; }
                    }
                    if (!matched)
                    {
                        anyMismatch = true;
                        results.Add(Result(GuardrailSeverity.Warning,
                            $"{invLabel} may not be compatible with {snapshot.Optimizer.Model}. Compatible series: {optSeries}.",
                            fix: $"Verify inverter-optimizer compatibility on manufacturer datasheet",
                            affectedInverterTypes: new List<string> { invLabel }));
                    }
                }
                else if (!string.IsNullOrEmpty(optFamily))
                {
                    // If no family can be inferred from the model name, the type is not flagged.
                    string invFamily = OptimizerSizingEngine.InferOptimizerFamily(info.ModelName);
                    if (invFamily != null && !string.Equals(optFamily, invFamily, StringComparison.OrdinalIgnoreCase))
                    {
                        anyMismatch = true;
                        results.Add(Result(GuardrailSeverity.Warning,
                            $"{invLabel} appears to be {invFamily}-series but optimizer {snapshot.Optimizer.Model} is {optFamily}-series. Cross-family pairing may not be supported.",
                            affectedInverterTypes: new List<string> { invLabel }));
                    }
                }
            }
            // The Pass is also added when every inverter type was skipped, including when the
            // dictionary is empty.
            if (!anyMismatch)
            {
                results.Add(Pass($"Optimizer {snapshot.Optimizer.Model} ({(snapshot.Optimizer.Family ?? "?")}-series) compatible with all configured inverters."));
            }
            return results;
        }
    }
}
