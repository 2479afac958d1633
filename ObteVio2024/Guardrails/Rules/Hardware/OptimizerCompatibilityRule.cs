/*
 * Checks that a module fits the selected optimizer's input limits on power (module Pmax times
 * ModulesPerOptimizer) and on short-circuit current. Power and current are judged independently,
 * so both errors can be reported together, and a single Pass is added only when both hold.
 */
using System.Collections.Generic;
using ObteVio.Guardrails.Core;

namespace ObteVio.Guardrails.Rules.Hardware
{
    public class OptimizerCompatibilityRule : GuardrailRule
    {
        public override string RuleId   { get { return "HW-OPTI-COMPAT"; } }
        public override string Title    { get { return "Optimizer-module compatibility"; } }
        public override string Category { get { return "Hardware"; } }

        public override List<GuardrailResult> Evaluate(DesignSnapshot snapshot)
        {
            var results = new List<GuardrailResult>();
            if (snapshot.Optimizer == null)
            {
                results.Add(Pass("No optimizer selected - compatibility check not applicable."));
                return results;
            }
            if (snapshot.ModulePmax <= 0)
            {
                results.Add(Result(GuardrailSeverity.Info, "No module Pmax data - cannot validate optimizer compatibility."));
                return results;
            }

            var optimizer         = snapshot.Optimizer;
            // Example: a 400 W module with two modules per optimizer needs 800 W of input rating.
            double totalModulePower = snapshot.ModulePmax * optimizer.ModulesPerOptimizer;
            // A limit of zero or less counts as not set, and that side of the check passes.
            bool powerOk   = optimizer.MaxInputPower <= 0 || totalModulePower <= optimizer.MaxInputPower;
            bool currentOk = optimizer.MaxInputIsc   <= 0 || snapshot.ModuleIsc <= optimizer.MaxInputIsc;

            if (!powerOk)
            {
                // The fix divides the power limit by the module count, floored at one, so an 800 W
                // limit with two modules allows at most 400 W Pmax.
                results.Add(Result(GuardrailSeverity.Error,
                    $"Module power {snapshot.ModulePmax:F0}W × {optimizer.ModulesPerOptimizer} modules/optimizer = {totalModulePower:F0}W exceeds {optimizer.Model} max input {optimizer.MaxInputPower:F0}W.",
                    actual:    $"{totalModulePower:F0}W",
                    limit:     $"{optimizer.MaxInputPower:F0}W max",
                    fix:       $"Select a module with Pmax ≤ {optimizer.MaxInputPower / System.Math.Max(1, optimizer.ModulesPerOptimizer):F0}W, or use a higher-rated optimizer"));
            }
            // This compares the raw module Isc, without the 1.25 factor applied by
            // CurrentSafetyFactorRule.
            if (!currentOk)
            {
                results.Add(Result(GuardrailSeverity.Error,
                    $"Module Isc {snapshot.ModuleIsc:F2}A exceeds {optimizer.Model} max input {optimizer.MaxInputIsc:F1}A.",
                    actual: $"{snapshot.ModuleIsc:F2}A", limit: $"{optimizer.MaxInputIsc:F1}A max"));
            }
            if (powerOk && currentOk)
            {
                results.Add(Pass($"Module compatible with {optimizer.Model}: power {totalModulePower:F0}W/{optimizer.MaxInputPower:F0}W, Isc {snapshot.ModuleIsc:F2}A/{optimizer.MaxInputIsc:F1}A.",
                    actual: $"{totalModulePower:F0}W, {snapshot.ModuleIsc:F2}A",
                    limit:  $"{optimizer.MaxInputPower:F0}W, {optimizer.MaxInputIsc:F1}A"));
            }
            return results;
        }
    }
}
