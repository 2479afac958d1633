using System;
using System.Collections.Generic;
using ObteVio.Engineering;
using ObteVio.Guardrails.Core;

namespace ObteVio.Guardrails.Rules.Electrical
{
    /// <summary>
    /// Validates the cold Voc of each optimizer input (its modules in series) against the optimizer's
    /// Absolute Maximum Input Voltage, per NEC 690.7(A)(3) -- worst-case Voc
    /// is Voc_at_STC * (1 + Bvoc_per_degC * (T_min - 25degC)) and must not exceed
    /// the optimizer's Absolute Maximum Input Voltage. Unlike ColdVocRule, which
    /// checks the panel-summed string Voc against per-inverter MaxDcVoltage,
    /// this enforces the per-optimizer datasheet limit.
    /// </summary>
    /// <remarks>
    /// <para><b>Trigger:</b> <see cref="OptimizerData"/> present.</para>
    /// <para><b>Guards:</b> no optimizer or no module V_oc gives a Pass; an
    /// optimizer without <c>MaxInputVoltage</c> gives a Warning instead of a
    /// false Critical against a zero/unknown ceiling.</para>
    /// </remarks>
    public class OptimizerColdVocRule : GuardrailRule
    {
        /// <summary>
        /// Companion to ColdVocRule: the per-module check that applies to SolarEdge designs that
        /// ColdVocRule skips.
        /// </summary>
        public override string RuleId       => "NEC-690.7-VOC-COLD-OPTIMIZER";
        public override string Title        => "Cold Voc per optimizer input";
        public override string Category     => "Electrical";
        public override string NecCitation   => "NEC 690.7(A)(3) - per-module optimizer input";

        public override List<GuardrailResult> Evaluate(DesignSnapshot snapshot)
        {
            var results = new List<GuardrailResult>();

            // Guard #1: no optimizer -> nothing to check.
            if (snapshot.Optimizer == null)
            {
                results.Add(Pass(
                    "No optimizer configured - per-module cold-Voc check N/A (non-SolarEdge design)."));
                return results;
            }

            // Guard #2: module-level Voc absent -> cannot compute a worst-case Voc.
            if (snapshot.ModuleVoc <= 0)
            {
                results.Add(Pass(
                    "No module Voc configured - skipping per-module cold-Voc check."));
                return results;
            }

            OptimizerData optimizer = snapshot.Optimizer;
            string optimizerModel   = string.IsNullOrEmpty(optimizer.Model)
                ? "(unknown optimizer)"
                : optimizer.Model;

            // Synthetic inputs are flagged on the structured citation.
            var optSynth = new System.Collections.Generic.List<string>();
            if (snapshot.SyntheticFields != null)
            {
                if (snapshot.SyntheticFields.Contains("ModuleVoc"))      optSynth.Add("V_oc");
                if (snapshot.SyntheticFields.Contains("ModuleBVocPct"))  optSynth.Add("beta_oc");
                if (snapshot.SyntheticFields.Contains("DesignMinTempC")) optSynth.Add("T_min");
            }

            double bvocPctPerC     = snapshot.ModuleBVocPct / 100.0;
            double tempDeltaC      = snapshot.DesignMinTempC - 25.0;
            // The cold Voc of the modules on one optimizer input, in series (ModulesPerOptimizer,
            // 0 meaning one), not of the string.
            int modulesPerInput     = Math.Max(1, optimizer.ModulesPerOptimizer);
            double worstCaseColdVoc = modulesPerInput * snapshot.ModuleVoc * (1.0 + bvocPctPerC * tempDeltaC);
            var citation           = ObteVio.Engineering.NecCitation.MaxSystemVoltage_690_7A3(
                modulesPerInput * snapshot.ModuleVoc, bvocPctPerC, snapshot.DesignMinTempC,
                optimizer.MaxInputVoltage, optSynth);

            // No datasheet limit -> Warning, no fabricated value.
            if (optimizer.MaxInputVoltage <= 0)
            {
                var unverified = Result(GuardrailSeverity.Warning,
                    string.Format(
                        "Optimizer {0} has no verified Absolute Maximum Input Voltage value - per-module cold Voc check cannot be performed. Optimizer input cold Voc at {1:F0}°C = {2:F1}V; compare against the optimizer datasheet manually. See NEC 690.7(A)(3).",
                        optimizerModel,
                        snapshot.DesignMinTempC,
                        worstCaseColdVoc),
                    actual: $"{worstCaseColdVoc:F1}V cold Voc",
                    limit:  $"{optimizerModel} datasheet (not in lookup)",
                    fix:    "Add the model's Absolute Maximum Input Voltage to OptimizerVoltageLookup (see F13b2).",
                    affectedInverterTypes: new System.Collections.Generic.List<string> { optimizerModel });
                unverified.StructuredCitation = citation;
                results.Add(unverified);
                return results;
            }

            // Data present: worst-case optimizer input Voc vs the optimizer's
            // datasheet Absolute Maximum Input Voltage.
            double maxOptimizerVoltage = optimizer.MaxInputVoltage;

            if (worstCaseColdVoc > maxOptimizerVoltage)
            {
                var critical = Result(GuardrailSeverity.Critical,
                    string.Format(
                        "Optimizer input cold Voc at {0:F0}°C = {1:F1}V EXCEEDS {2} Absolute Maximum Input Voltage {3:F0} Vdc. NEC 690.7(A)(3) worst-case Voc would damage the optimizer. Select a module with lower Voc at STC or a higher-rated optimizer.",
                        snapshot.DesignMinTempC,
                        worstCaseColdVoc,
                        optimizerModel,
                        maxOptimizerVoltage),
                    actual: $"{worstCaseColdVoc:F1}V cold Voc (V_STC = {snapshot.ModuleVoc:F1}V)",
                    limit:  $"{maxOptimizerVoltage:F0}V max ({optimizerModel})",
                    fix:    $"Select a module with V_oc(STC) ≤ {maxOptimizerVoltage / (1.0 + bvocPctPerC * tempDeltaC) / modulesPerInput:F1}V at this design temperature, or use a higher-voltage optimizer.",
                    affectedInverterTypes: new System.Collections.Generic.List<string> { optimizerModel });
                critical.StructuredCitation = citation;
                results.Add(critical);
                return results;
            }

            // <5% margin -> Warning.
            double marginPct = (maxOptimizerVoltage - worstCaseColdVoc) / maxOptimizerVoltage * 100.0;
            if (marginPct < 5.0)
            {
                var warning = Result(GuardrailSeverity.Warning,
                    string.Format(
                        "Optimizer input cold Voc at {0:F0}°C = {1:F1}V is only {2:F1}% ({3:F1}V) below {4} max {5:F0}V. Tight margin - a colder snap would exceed the optimizer input limit.",
                        snapshot.DesignMinTempC,
                        worstCaseColdVoc,
                        marginPct,
                        (maxOptimizerVoltage - worstCaseColdVoc),
                        optimizerModel,
                        maxOptimizerVoltage),
                    actual: $"{worstCaseColdVoc:F1}V ({marginPct:F1}% margin)",
                    limit:  $"{maxOptimizerVoltage:F0}V max ({optimizerModel})",
                    fix:    "Consider a lower-Voc module or a higher-rated optimizer for safer margin.",
                    affectedInverterTypes: new System.Collections.Generic.List<string> { optimizerModel });
                warning.StructuredCitation = citation;
                results.Add(warning);
                return results;
            }

            var pass = Pass(
                string.Format(
                    "Optimizer input cold Voc at {0:F0}°C = {1:F1}V ≤ {2} max {3:F0}V ({4:F0}% margin).",
                    snapshot.DesignMinTempC,
                    worstCaseColdVoc,
                    optimizerModel,
                    maxOptimizerVoltage,
                    marginPct),
                actual: $"{worstCaseColdVoc:F1}V",
                limit:  $"{maxOptimizerVoltage:F0}V max ({optimizerModel})");
            pass.StructuredCitation = citation;
            results.Add(pass);

            return results;
        }
    }
}
