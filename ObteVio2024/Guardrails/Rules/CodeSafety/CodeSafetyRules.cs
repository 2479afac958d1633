/*
 * Three code-safety rules each read a DesignSnapshot and return a list holding at least one
 * result: a pass, or a warning or error that names what is wrong. They only read snapshot fields,
 * such as the null flags and ratings that DesignSnapshotCollector fills, and never change the
 * snapshot. The null-state and division rules each return exactly one result. The integrity rule
 * returns a single error, or the warnings it finds, or a pass.
 */
using System;
using System.Collections.Generic;
using ObteVio.Guardrails.Core;

namespace ObteVio.Guardrails.Rules.CodeSafety
{
    // Written for the build: GuardrailEngine registers these code-safety rules and no file
    // defines them.

    /// <summary>
    /// With a design in the drawing, the inverter list and the cable and tag dictionaries must have
    /// been loaded; a null one means every result that reads it is incomplete.
    /// </summary>
    public class GlobalStateNullRule : GuardrailRule
    {
        public override string RuleId   => "CS-NULL-GUARD";
        public override string Title    => "Null guard on GlobalState";
        public override string Category => "Code Safety";

        public override List<GuardrailResult> Evaluate(DesignSnapshot snapshot)
        {
            var results = new List<GuardrailResult>();
            if (!snapshot.HasDesignInDrawing)
            {
                // Without a design the null lists are expected, so the rule passes instead of
                // warning.
                results.Add(Pass("No design in the drawing - global state not required."));
                return results;
            }
            // Each null item is collected by name so that one warning lists them all, and the same
            // names are passed as the affected list. Example: with only the tag dictionary null,
            // the message reads "Not loaded: Tag dictionary" and actual is "1 null".
            var missing = new List<string>();
            if (snapshot.InverterListNull) missing.Add("Inverter list");
            if (snapshot.CableDictionaryNull) missing.Add("Cable dictionary");
            if (snapshot.TagDictionaryNull) missing.Add("Tag dictionary");
            if (missing.Count == 0)
                results.Add(Pass("Inverter list, cable and tag dictionaries are loaded."));
            else
                results.Add(Result(GuardrailSeverity.Warning,
                    $"Not loaded: {string.Join(", ", missing)}. Checks that read them are incomplete.",
                    actual: $"{missing.Count} null",
                    fix: "Run the string and inverter steps again to rebuild the design state",
                    affectedInverterTypes: missing));
            return results;
        }
    }

    /// <summary>
    /// Power per optimizer (module Pmax × modules per optimizer) must be positive, because the
    /// optimizer sizing divides by it.
    /// </summary>
    public class DivisionByZeroGuardRule : GuardrailRule
    {
        public override string RuleId   => "SAFE-DIV-ZERO";
        public override string Title    => "Division by zero guard";
        public override string Category => "Code Safety";

        public override List<GuardrailResult> Evaluate(DesignSnapshot snapshot)
        {
            var results = new List<GuardrailResult>();
            var optimizer = snapshot.Optimizer;
            // Without an optimizer no optimizer sizing runs, so there is no divisor to check.
            if (optimizer == null)
            {
                results.Add(Pass("No optimizer - division guard not applicable."));
                return results;
            }
            // Example: Pmax 400 W with 2 modules per optimizer gives 800 W and passes. Pmax 0, or
            // 0 modules, gives 0 W and an error. Any product of 0 or below fails.
            double powerPerOpt = snapshot.ModulePmax * optimizer.ModulesPerOptimizer;
            if (powerPerOpt <= 0)
            {
                // Only the factors that are 0 or below are listed, so the message shows which
                // input made the product unusable.
                var affected = new List<string>();
                if (snapshot.ModulePmax <= 0) affected.Add(string.Format("Module Pmax = {0:F1}W", snapshot.ModulePmax));
                if (optimizer.ModulesPerOptimizer <= 0) affected.Add(string.Format("ModulesPerOptimizer = {0}", optimizer.ModulesPerOptimizer));
                results.Add(Result(GuardrailSeverity.Error,
                    string.Format("Power per optimizer = {0:F1}W (Pmax {1:F1}W × {2} modules/opt). This would cause division by zero in OptimizerSizingEngine string length calculations.",
                        powerPerOpt, snapshot.ModulePmax, optimizer.ModulesPerOptimizer),
                    actual: string.Format("{0:F1}W", powerPerOpt),
                    limit: "> 0W required",
                    fix: "Select a valid module with positive Pmax rating",
                    affectedInverterTypes: affected));
            }
            else
                results.Add(Pass(string.Format("Power per optimizer = {0:F0}W - safe for calculations.", powerPerOpt)));
            return results;
        }
    }

    /// <summary>
    /// Values read back from the drawing must be usable numbers: no NaN, infinite or negative
    /// module or inverter ratings, Vmp not above Voc, and a complete collection.
    /// </summary>
    public class DatabaseValueIntegrityRule : GuardrailRule
    {
        public override string RuleId   => "CS-DB-INTEGRITY";
        public override string Title    => "Database value integrity";
        public override string Category => "Code Safety";

        public override List<GuardrailResult> Evaluate(DesignSnapshot snapshot)
        {
            var results = new List<GuardrailResult>();
            // Every unusable value is gathered before reporting, so one error lists them all and
            // actual shows the first.
            var bad = new List<string>();
            Check(bad, "Module Voc", snapshot.ModuleVoc);
            Check(bad, "Module Isc", snapshot.ModuleIsc);
            Check(bad, "Module Vmp", snapshot.ModuleVmp);
            Check(bad, "Module Pmax", snapshot.ModulePmax);
            if (snapshot.PanelsInSequence < 0) bad.Add($"Panels in sequence = {snapshot.PanelsInSequence}");
            // Null inverter types are skipped, and only max DC voltage and max AC power are
            // checked for each type.
            if (snapshot.InverterTypes != null)
                foreach (var kv in snapshot.InverterTypes)
                {
                    if (kv.Value == null) continue;
                    Check(bad, $"Inverter {kv.Key} max DC voltage", kv.Value.MaxDcVoltage);
                    Check(bad, $"Inverter {kv.Key} max AC power", kv.Value.MaxAcPowerKw);
                }
            if (bad.Count > 0)
            {
                results.Add(Result(GuardrailSeverity.Error,
                    $"{bad.Count} stored value(s) are not usable numbers: {string.Join("; ", bad)}.",
                    actual: bad[0], limit: "finite, not negative",
                    fix: "Re-enter the module and inverter data", affectedInverterTypes: bad));
                // Returning here skips the Vmp/Voc and incomplete-collection warnings, so they
                // never compare values already reported as unusable.
                return results;
            }
            // Both values must be positive, so a value left at 0 does not trigger the warning.
            // Example: Vmp 41.2 V with Voc 37.8 V warns.
            if (snapshot.ModuleVmp > 0 && snapshot.ModuleVoc > 0 && snapshot.ModuleVmp > snapshot.ModuleVoc)
                results.Add(Result(GuardrailSeverity.Warning,
                    $"Module Vmp {snapshot.ModuleVmp:F1}V is above Voc {snapshot.ModuleVoc:F1}V - the module data is inconsistent.",
                    actual: $"Vmp {snapshot.ModuleVmp:F1}V", limit: $"≤ Voc {snapshot.ModuleVoc:F1}V"));
            // DesignSnapshotCollector sets this flag when a step of its collection throws.
            if (snapshot.CollectionIncomplete)
                results.Add(Result(GuardrailSeverity.Warning,
                    "The design snapshot was only partly collected; some values may be defaults."));
            // The pass is added only when neither warning fired, so the list is never empty.
            if (results.Count == 0)
                results.Add(Pass("Stored module and inverter values are valid numbers."));
            return results;
        }

        private static void Check(List<string> bad, string name, double value)
        {
            // Zero passes this check; only NaN, infinity and negative values are reported.
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0) bad.Add($"{name} = {value}");
        }
    }
}
