/*
 * Checks, for each non-SolarEdge inverter type, that the string's hot-temperature Vmp stays above
 * the MPPT minimum and its cold-temperature Voc stays below the MPPT maximum. Both string voltages
 * are derived once from the module ratings, the coefficient ModuleBVocPct and the design
 * temperatures, then compared per type. Each bound is checked only when it is configured above
 * zero, so a type can yield zero, one or two results. SolarEdge types are counted into one Info
 * result, and an empty inverter dictionary adds its own Info.
 */
using System;
using System.Collections.Generic;
using ObteVio.Guardrails.Core;

namespace ObteVio.Guardrails.Rules.Electrical
{
    public class MpptVoltageWindowRule : GuardrailRule
    {
        public override string RuleId     => "MPPT-WINDOW";
        public override string Title      => "MPPT voltage window";
        public override string Category   => "Electrical";
        public override string NecCitation => "NEC 690.7(A)";

        public override List<GuardrailResult> Evaluate(DesignSnapshot snapshot)
        {
            var results = new List<GuardrailResult>();
            // Any missing module voltage or string length yields one Pass and no per-inverter
            // checks.
            if (snapshot.ModuleVmp <= 0 || snapshot.ModuleVoc <= 0 || snapshot.PanelsInSequence <= 0)
            {
                results.Add(Pass("No module voltage data or string length - skipping MPPT window check."));
                return results;
            }

            double bvocPct = snapshot.ModuleBVocPct / 100.0;

            // Both derived voltages use the same coefficient. Example: Vmp 33 V with -0.0028 per
            // °C at 45 °C gives 33 × (1 - 0.056) ≈ 31.15 V per module, so 6 modules give about
            // 186.9 V.
            double vmpHot = snapshot.ModuleVmp * (1.0 + bvocPct * (snapshot.DesignMaxTempC - 25.0));
            double stringVmpHot = vmpHot * snapshot.PanelsInSequence;

            // Cold Voc uses the design minimum temperature; the hot Vmp and the cold Voc bracket
            // the string voltage range that is tested against the window.
            double vocCold = snapshot.ModuleVoc * (1.0 + bvocPct * (snapshot.DesignMinTempC - 25.0));
            double stringVocCold = vocCold * snapshot.PanelsInSequence;

            int seSkipCount = 0;
            foreach (var kvp in snapshot.InverterTypes)
            {
                char invType = kvp.Key;
                InverterTypeConfig info = kvp.Value;
                // A null config is skipped without being counted as SolarEdge.
                if (info == null) continue;

                // On a SolarEdge inverter the optimizers hold the DC bus at a fixed
                // voltage regardless of string length, so the MPPT voltage window
                // is N/A. Keyed off the model-derived IsSolarEdge flag.
                if (info.IsSolarEdge)
                {
                    seSkipCount++;
                    continue;
                }

                if (info.MpptVoltageRangeMin > 0)
                {
                    if (stringVmpHot < info.MpptVoltageRangeMin)
                    {
                        double deficit = info.MpptVoltageRangeMin - stringVmpHot;
                        // Fewest modules that reach the minimum: with a 200 V minimum and 31.15 V
                        // per module, 200 / 31.15 = 6.42, which rounds up to 7.
                        int minModulesAtHotLimit = (int)Math.Ceiling(info.MpptVoltageRangeMin / vmpHot);

                        results.Add(Result(
                            GuardrailSeverity.Error,
                            string.Format(
                                "Type {0}: String Vmp at {1:F0}°C = {2:F0}V is below MPPT min {3:F0}V (deficit {4:F0}V). Inverter cannot track maximum power point at high temperature.",
                                invType, snapshot.DesignMaxTempC, stringVmpHot, info.MpptVoltageRangeMin, deficit),
                            $"{stringVmpHot:F0}V Vmp(hot)",
                            $"{info.MpptVoltageRangeMin:F0}V MPPT min",
                            $"Increase string to at least {minModulesAtHotLimit} modules",
                            new List<string> { $"Type {invType}" }));
                    }
                    else
                    {
                        // Margin is measured relative to the MPPT minimum; less than 5 % above it
                        // gives a Warning, otherwise a Pass.
                        double marginPct = (stringVmpHot - info.MpptVoltageRangeMin) / info.MpptVoltageRangeMin * 100.0;
                        if (marginPct < 5.0)
                        {
                            results.Add(Result(
                                GuardrailSeverity.Warning,
                                string.Format(
                                    "Type {0}: String Vmp at {1:F0}°C = {2:F0}V, only {3:F1}% above MPPT min {4:F0}V.",
                                    invType, snapshot.DesignMaxTempC, stringVmpHot, marginPct, info.MpptVoltageRangeMin),
                                $"{stringVmpHot:F0}V",
                                $"{info.MpptVoltageRangeMin:F0}V min"));
                        }
                        else
                        {
                            results.Add(Pass(
                                string.Format(
                                    "Type {0}: Vmp(hot) {1:F0}V ≥ MPPT min {2:F0}V ({3:F1}% margin).",
                                    invType, stringVmpHot, info.MpptVoltageRangeMin, marginPct)));
                        }
                    }
                }

                if (info.MpptVoltageRangeMax > 0)
                {
                    // Exceeding the MPPT maximum is an Error with no fix text; the positional null
                    // fills the fix argument.
                    if (stringVocCold > info.MpptVoltageRangeMax)
                    {
                        results.Add(Result(
                            GuardrailSeverity.Error,
                            string.Format(
                                "Type {0}: String Voc at {1:F0}°C = {2:F0}V exceeds MPPT max {3:F0}V. MPPT tracking will not engage above this voltage.",
                                invType, snapshot.DesignMinTempC, stringVocCold, info.MpptVoltageRangeMax),
                            $"{stringVocCold:F0}V Voc(cold)",
                            $"{info.MpptVoltageRangeMax:F0}V MPPT max",
                            null,
                            new List<string> { $"Type {invType}" }));
                    }
                    else
                    {
                        results.Add(Pass(
                            string.Format(
                                "Type {0}: Voc(cold) {1:F0}V ≤ MPPT max {2:F0}V.",
                                invType, stringVocCold, info.MpptVoltageRangeMax)));
                    }
                }
            }

            if (seSkipCount > 0)
            {
                results.Add(Result(GuardrailSeverity.Info,
                    string.Format(
                        "MPPT voltage-window check N/A for {0} SolarEdge inverter(s) - fixed-string-voltage architecture: optimizers hold the DC bus at a fixed voltage regardless of string length, so stringVmpHot ≥ MpptVoltageRangeMin is electrically meaningless. Per-optimizer limits (MaxOptimizersPerString, MaxContinuousPowerPerString) govern string length on SolarEdge.",
                        seSkipCount),
                    $"{seSkipCount} SolarEdge inverter(s)",
                    "SolarEdge FFSV App Note"));
            }

            // This Info depends only on the dictionary being empty; a dictionary holding only null
            // configs adds no result.
            if (snapshot.InverterTypes.Count == 0)
            {
                results.Add(Result(GuardrailSeverity.Info, "No inverter types configured - cannot validate MPPT voltage window."));
            }
            return results;
        }
    }
}
