/*
 * Checks, for each inverter type in the snapshot, whether the string's open-circuit voltage at the
 * design minimum temperature stays under that type's MaxDcVoltage. It derives one module's cold
 * Voc from the STC Voc and the percent-per-degree coefficient, then multiplies by
 * PanelsInSequence. Each non-SolarEdge type is graded Critical (over the limit, or under 1 %
 * margin), Warning (under 5 %) or Pass, and each of these results carries a structured citation.
 * SolarEdge types are counted and reported together in one Info result, and a closing Info is
 * added when no type could be graded or skipped.
 */
using System;
using System.Collections.Generic;
using ObteVio.Core;
using ObteVio.Engineering;
using ObteVio.Guardrails.Core;

namespace ObteVio.Guardrails.Rules.Electrical
{
    /// <summary>
    /// Validates that the panel-summed cold-temperature Voc never exceeds each
    /// inverter's MaxDcVoltage rating, per NEC 690.7(A)(3).
    /// </summary>
    public class ColdVocRule : GuardrailRule
    {
        public override string RuleId       => "NEC-690.7-VOC-COLD";
        public override string Title        => "Cold-temperature Voc limit";
        public override string Category     => "Electrical";
        public override string NecCitation   => "NEC 690.7(A)(3)";

        public override List<GuardrailResult> Evaluate(DesignSnapshot snapshot)
        {
            var results = new List<GuardrailResult>();
            // A missing module Voc or a zero string length returns a single Pass, so an
            // unconfigured design never produces a failure from this rule.
            if (snapshot.ModuleVoc <= 0 || snapshot.PanelsInSequence <= 0)
            {
                results.Add(Pass("No module or string length configured - skipping cold Voc check."));
                return results;
            }

            // ModuleBVocPct is a percent per °C, so -0.28 becomes -0.0028; a negative coefficient
            // with a temperature below the 25 °C reference raises Voc.
            double bvocPctPerC = snapshot.ModuleBVocPct / 100.0;
            double tCold       = snapshot.DesignMinTempC;
            double tRef        = 25.0;
            // One module's cold Voc; e.g. 40 V at -10 °C with -0.28 %/°C
            // gives 40 × (1 + 0.098) ≈ 43.9 V.
            double moduleVocCold = snapshot.ModuleVoc * (1.0 + bvocPctPerC * (tCold - tRef));

            // Snapshot fields marked synthetic are translated to the symbol labels V_oc, beta_oc
            // and T_min and handed to the citation builders along with the values.
            var coldSynth = new System.Collections.Generic.List<string>();
            if (snapshot.SyntheticFields != null)
            {
                if (snapshot.SyntheticFields.Contains("ModuleVoc"))      coldSynth.Add("V_oc");
                if (snapshot.SyntheticFields.Contains("ModuleBVocPct"))  coldSynth.Add("beta_oc");
                if (snapshot.SyntheticFields.Contains("DesignMinTempC")) coldSynth.Add("T_min");
            }

            double totalStringVocCold = moduleVocCold * snapshot.PanelsInSequence;
            ObteVio.Engineering.NecCitation.MaxSystemVoltage_690_7A3(snapshot.ModuleVoc, bvocPctPerC, tCold, 0.0, coldSynth);

            // foundRealFleet records whether any non-SolarEdge type with a positive MaxDcVoltage
            // was graded; together with seSkipCount it decides whether the closing Info result is
            // added.
            bool foundRealFleet = false;
            int  seSkipCount    = 0;
            foreach (var kvp in snapshot.InverterTypes)
            {
                char invType = kvp.Key;
                InverterTypeConfig info = kvp.Value;
                // Types with no config, or with a zero or negative MaxDcVoltage, are skipped
                // silently and counted in neither tally.
                if (info == null || info.MaxDcVoltage <= 0) continue;

                // SolarEdge inverters see the fixed optimizer bus voltage instead of
                // a panel-summed string Voc, so the per-string cold Voc check is N/A.
                // seSkipCount counts inverter types, not hardware units.
                if (info.IsSolarEdge) { seSkipCount++; continue; }

                foundRealFleet = true;
                string fleetLabel = $"Type {invType} ({info.ModelName ?? "unknown"})";
                NecCitation fleetCitation = ObteVio.Engineering.NecCitation.MaxStringLength_690_7A3(moduleVocCold, info.MaxDcVoltage, coldSynth);

                // Example: 14 modules at 43.9 V give 614.6 V against a 600 V rating, so the result
                // is Critical and the loop moves to the next type without a margin check.
                if (totalStringVocCold > info.MaxDcVoltage)
                {
                    // Largest whole string that stays under the rating: floor(600 / 43.9) =
                    // floor(13.67) = 13 modules.
                    int maxModulesAtColdLimit = (int)Math.Floor(info.MaxDcVoltage / moduleVocCold);
                    var critical = Result(GuardrailSeverity.Critical,
                        string.Format(
                            "String Voc at {0:F0}°C = {1:F0}V exceeds {2} max DC voltage {3:F0}V. NEC 690.7(A)(3) requires string voltage ≤ inverter max at coldest location temperature.",
                            tCold, totalStringVocCold, fleetLabel, info.MaxDcVoltage),
                        actual: $"{totalStringVocCold:F0}V ({snapshot.PanelsInSequence} modules)",
                        limit:  $"{info.MaxDcVoltage:F0}V max",
                        fix:    $"Reduce string to {maxModulesAtColdLimit} modules max",
                        affectedInverterTypes: new List<string> { fleetLabel });
                    critical.StructuredCitation = fleetCitation;
                    results.Add(critical);
                    continue;
                }

                // Margin is the headroom as a share of the rating: 13 modules give 570.7 V, and
                // (600 - 570.7) / 600 = 4.9 %, which falls in the Warning band.
                double marginPct = (info.MaxDcVoltage - totalStringVocCold) / info.MaxDcVoltage * 100.0;
                string text;
                // Under 1 % headroom is graded Critical even though the limit is not crossed, and
                // the suggested string is one module shorter than the computed ceiling.
                if (marginPct < 1.0)
                {
                    int maxModulesAtColdLimit = (int)Math.Floor(info.MaxDcVoltage / moduleVocCold);
                    text = string.Format(
                        "String Voc at {0:F0}°C = {1:F0}V is only {2:F2}% ({3:F0}V) below {4} max {5:F0}V. CRITICAL: any further cold snap will exceed the inverter limit.",
                        tCold, totalStringVocCold, marginPct, info.MaxDcVoltage - totalStringVocCold, fleetLabel, info.MaxDcVoltage);
                    var critical = Result(GuardrailSeverity.Critical, text,
                        actual: $"{totalStringVocCold:F0}V ({snapshot.PanelsInSequence} modules, {marginPct:F2}% margin)",
                        limit:  $"{info.MaxDcVoltage:F0}V max",
                        fix:    $"Reduce string to {maxModulesAtColdLimit - 1} modules max for safer margin",
                        affectedInverterTypes: new List<string> { fleetLabel });
                    critical.StructuredCitation = fleetCitation;
                    results.Add(critical);
                }
                else if (marginPct < 5.0)
                {
                    text = string.Format(
                        "String Voc at {0:F0}°C = {1:F0}V is only {2:F1}% below {3} max {4:F0}V. Tight margin.",
                        tCold, totalStringVocCold, marginPct, fleetLabel, info.MaxDcVoltage);
                    var warning = Result(GuardrailSeverity.Warning, text,
                        actual: $"{totalStringVocCold:F0}V",
                        limit:  $"{info.MaxDcVoltage:F0}V max");
                    warning.StructuredCitation = fleetCitation;
                    results.Add(warning);
                }
                else
                {
                    text = string.Format(
                        "String Voc at {0:F0}°C = {1:F0}V ≤ {2} max {3:F0}V ({4:F1}% margin).",
                        tCold, totalStringVocCold, fleetLabel, info.MaxDcVoltage, marginPct);
                    var pass = Pass(text,
                        actual: $"{totalStringVocCold:F0}V",
                        limit:  $"{info.MaxDcVoltage:F0}V max");
                    pass.StructuredCitation = fleetCitation;
                    results.Add(pass);
                }
            }

            // One Info result covers all SolarEdge types; the count is of types in the dictionary,
            // not of physical inverters.
            if (seSkipCount > 0)
            {
                results.Add(Result(GuardrailSeverity.Info, string.Format(
                    "Cold-Voc string ceiling check N/A for {0} SolarEdge inverter(s) - the voltage at a SolarEdge DC input is the fixed optimizer bus voltage, not the panel-summed Voc, so stringVocCold vs MaxDcVoltage is electrically meaningless. Per-module Voc check on SolarEdge optimizers handled by OptimizerColdVocRule (see F13b2).",
                    seSkipCount),
                    actual: $"{seSkipCount} SolarEdge inverter(s)",
                    limit:  "OptimizerColdVocRule / F13b2"));
            }

            // Only when nothing was graded and nothing was skipped as SolarEdge does the rule
            // report that it could not validate; otherwise the per-type results stand alone.
            if (!foundRealFleet && seSkipCount == 0)
            {
                results.Add(Result(GuardrailSeverity.Info, "No inverter with MaxDcVoltage configured - cannot validate cold Voc ceiling."));
            }

            return results;
        }
    }
}
