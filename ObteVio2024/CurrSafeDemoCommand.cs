/*
 * Runs CurrentSafetyFactorRule.Evaluate on a fixed set of optimizer and module current inputs,
 * then writes each input, the rule's results and an agreement flag to a JSON file in the TEMP
 * folder. The command method builds each case through AddProbe. AddProbe wraps the inputs in a
 * DesignSnapshot, calls the rule, recomputes the expected results with ReimplEvaluate, and
 * compares the two lists field by field in ResultsByteExact. ResultToDto flattens each result,
 * including its structured citation, into anonymous objects for Json.NET. The probes list is the
 * only shared state, and it is filled in call order, so the JSON array keeps the order of the
 * AddProbe calls.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Engineering;
using ObteVio.Guardrails.Core;
using ObteVio.Guardrails.Rules.Electrical;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Demo command: emits JSON constraint probes for CurrentSafetyFactorRule.Evaluate so an
    /// independent Python re-implementation can verify constraint satisfaction (NEC 690.8(A),
    /// 1.25x safety factor).
    ///
    /// Usage in AutoCAD:
    ///   Command: LEAFCURRSAFEDEMO
    /// </summary>
    public class CurrSafeDemoCommand
    {
        /// <summary>
        /// Multiplies module Isc before it is compared with the optimizer's input limit. The limit
        /// is also divided by it to get the suggested maximum Isc in the error's QuickFix text.
        /// </summary>
        private const double NEC_CONTINUOUS_FACTOR = 1.25;

        /// <summary>
        /// With no active document the editor is null, so the ?. calls skip every message, but the
        /// probes are still evaluated and the file is still written.
        /// </summary>
        [CommandMethod("LEAFCURRSAFEDEMO")]
        public void LeafCurrSafeDemoCommand()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc?.Editor;

            try
            {
                var rule = new CurrentSafetyFactorRule();
                var probes = new List<object>();

                // The optimizer is null here and Isc is positive. The reimplementation returns one
                // Pass result when the optimizer is null or Isc is zero or below, and the next two
                // probes reach that same branch.
                AddProbe(probes, rule, "no_optimizer_skip", null, 20.0);
                AddProbe(probes, rule, "zero_isc_skip", MakeOptimizer(model: "S440", maxIsc: 20.0), moduleIsc: 0.0);
                AddProbe(probes, rule, "negative_isc_skip", MakeOptimizer(model: "S440", maxIsc: 20.0), moduleIsc: -5.0);
                // A positive Isc with a limit of zero or below reaches the Warning branch, which
                // returns before anything is divided by the limit.
                AddProbe(probes, rule, "maxisc_zero_warn", MakeOptimizer(model: "S500", maxIsc: 0.0), moduleIsc: 10.0);
                AddProbe(probes, rule, "maxisc_negative_warn", MakeOptimizer(model: "S500", maxIsc: -1.0), moduleIsc: 10.0);
                AddProbe(probes, rule, "error_exceeds", MakeOptimizer(model: "S500", maxIsc: 25.0), moduleIsc: 32.0); // 40 > 25
                AddProbe(probes, rule, "error_large_exceeds", MakeOptimizer(model: "H1300", maxIsc: 20.0), moduleIsc: 40.0); // 50 > 20
                // 8 × 1.25 = 10, and 10 > 10 is false, so the equal case takes the Pass branch
                // with 100% utilization.
                AddProbe(probes, rule, "pass_at_exact_limit", MakeOptimizer(model: "S500", maxIsc: 10.0), moduleIsc: 8.0); // 10 <= 10
                AddProbe(probes, rule, "pass_50pct", MakeOptimizer(model: "S500", maxIsc: 20.0), moduleIsc: 8.0); // 10 vs 20 = 50%
                AddProbe(probes, rule, "pass_80pct", MakeOptimizer(model: "P850", maxIsc: 25.0), moduleIsc: 16.0); // 20 vs 25 = 80%
                AddProbe(probes, rule, "pass_25pct", MakeOptimizer(model: "H1500", maxIsc: 60.0), moduleIsc: 12.0); // 15 vs 60 = 25%

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // If TEMP is unset, GetEnvironmentVariable returns null and Path.Combine throws,
                // and the catch below reports it. The fixed file name is overwritten on every run.
                string outPath = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafcurrsafe_probes.json");
                File.WriteAllText(outPath, json);

                ed?.WriteMessage($"\nLEAFCURRSAFEDEMO: emitted {probes.Count} CurrentSafetyFactorRule.Evaluate probes to {outPath}");
                ed?.WriteMessage("\n  Invariants: I1 count / I2-I12 per-probe / I13 ruleId / I14 py-reimpl byte-exact.");
            }
            catch (Exception ex)
            {
                // Exceptions from the rule, serialization or file I/O end up here. The file is
                // written only after every probe has run, so one failure leaves no output.
                ed?.WriteMessage($"\nLEAFCURRSAFEDEMO error: {ex.Message}");
            }
        }

        private static OptimizerData MakeOptimizer(string model, double maxIsc)
        {
            return new OptimizerData { Model = model, MaxInputIsc = maxIsc };
        }

        private static void AddProbe(
            List<object> probes,
            CurrentSafetyFactorRule rule,
            string name,
            OptimizerData optimizer,
            double moduleIsc)
        {
            // Only the optimizer and the module Isc are set; every other snapshot member keeps its
            // default.
            var snapshot = new DesignSnapshot
            {
                Optimizer = optimizer,
                ModuleIsc = moduleIsc
            };

            var results = rule.Evaluate(snapshot);

            // The same inputs go through the local reimplementation, so each probe records whether
            // the rule's output matched.
            var reimplResults = ReimplEvaluate(optimizer, moduleIsc);
            bool byteExact = ResultsByteExact(results, reimplResults);

            var resultsDto = new List<object>();
            for (int i = 0; i < results.Count; i++)
            {
                resultsDto.Add(ResultToDto(results[i]));
            }

            // A null optimizer is echoed as JSON null instead of an object, so the input section
            // still shows which skip case ran.
            probes.Add(new
            {
                name,
                input = new
                {
                    optimizer = optimizer == null ? null : new
                    {
                        model = optimizer.Model,
                        maxInputIsc = optimizer.MaxInputIsc
                    },
                    moduleIsc = moduleIsc
                },
                results = resultsDto,
                reimpl_byte_exact = byteExact
            });
        }

        // Pure reimpl mirroring the rule for self-audit of the demo.
        private static List<GuardrailResult> ReimplEvaluate(OptimizerData optimizer, double moduleIsc)
        {
            var results = new List<GuardrailResult>();

            // Zero or negative Isc is handled like a missing optimizer: one Pass result with no
            // values or citation, and the limit is never checked.
            if (optimizer == null || moduleIsc <= 0)
            {
                results.Add(new GuardrailResult
                {
                    RuleId = "NEC-690.8A-ISC",
                    RuleTitle = "Current 1.25x safety factor",
                    Category = "Electrical",
                    Severity = GuardrailSeverity.Pass,
                    NecCitation = "NEC 690.8(A)",
                    Description = "No optimizer or module Isc configured - skipping current check.",
                    SourceRef = "CurrentSafetyFactorRule"
                });
                return results;
            }

            double requiredCurrent = moduleIsc * NEC_CONTINUOUS_FACTOR;
            double optimizerMax = optimizer.MaxInputIsc;

            if (optimizerMax <= 0)
            {
                results.Add(new GuardrailResult
                {
                    RuleId = "NEC-690.8A-ISC",
                    RuleTitle = "Current 1.25x safety factor",
                    Category = "Electrical",
                    Severity = GuardrailSeverity.Warning,
                    NecCitation = "NEC 690.8(A)",
                    Description = "Optimizer MaxInputIsc is zero or not set - cannot validate NEC 690.8(A) compliance.",
                    SourceRef = "CurrentSafetyFactorRule"
                });
                return results;
            }

            // The citation is built once from the raw Isc and attached to both the Error and the
            // Pass result, so its fields are compared in either branch.
            var citation = NecCitation.ContinuousCurrent_690_8A(moduleIsc);

            // This is a strict greater-than, so a requirement equal to the limit passes. For
            // example, Isc 32 with limit 25 gives 40 > 25, an Error whose QuickFix suggests Isc ≤
            // 25 / 1.25 = 20.0A.
            if (requiredCurrent > optimizerMax)
            {
                var error = new GuardrailResult
                {
                    RuleId = "NEC-690.8A-ISC",
                    RuleTitle = "Current 1.25x safety factor",
                    Category = "Electrical",
                    Severity = GuardrailSeverity.Error,
                    NecCitation = "NEC 690.8(A)",
                    Description = $"Isc × 1.25 = {requiredCurrent:F2}A exceeds {optimizer.Model} max input {optimizerMax:F1}A per NEC 690.8(A). Continuous current rating of conductors and devices must accommodate 125% of Isc.",
                    CurrentValue = $"{requiredCurrent:F2}A (Isc {moduleIsc:F2}A × 1.25)",
                    LimitValue = $"{optimizerMax:F1}A max",
                    QuickFix = $"Select a module with Isc ≤ {optimizerMax / NEC_CONTINUOUS_FACTOR:F1}A, or use a higher-rated optimizer",
                    SourceRef = "CurrentSafetyFactorRule",
                    StructuredCitation = citation
                };
                results.Add(error);
            }
            else
            {
                // The limit is known to be positive here. For example, Isc 12 with limit 60 gives
                // 15 / 60 × 100 = 25, printed with F0 as "25%". The Pass result sets no QuickFix.
                double utilization = (requiredCurrent / optimizerMax) * 100;
                results.Add(new GuardrailResult
                {
                    RuleId = "NEC-690.8A-ISC",
                    RuleTitle = "Current 1.25x safety factor",
                    Category = "Electrical",
                    Severity = GuardrailSeverity.Pass,
                    NecCitation = "NEC 690.8(A)",
                    Description = $"Isc × 1.25 = {requiredCurrent:F2}A ≤ {optimizer.Model} max {optimizerMax:F1}A ({utilization:F0}% utilization).",
                    CurrentValue = $"{requiredCurrent:F2}A",
                    LimitValue = $"{optimizerMax:F1}A max",
                    SourceRef = "CurrentSafetyFactorRule",
                    StructuredCitation = citation
                });
            }

            return results;
        }

        /// <summary>
        /// Returns true only when both lists have the same length and each pair at the same index
        /// matches. The pair must match on severity, every string field, the affected-object count
        /// and the listed citation fields. Citation inputs, source URL and rejected alternatives
        /// are not compared.
        /// </summary>
        private static bool ResultsByteExact(List<GuardrailResult> a, List<GuardrailResult> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                var x = a[i];
                var y = b[i];
                // String != is an exact ordinal comparison, so F2 versus F1 formatting, or the ×
                // and ≤ characters, must match character for character.
                if (x.Severity != y.Severity) return false;
                if (x.Description != y.Description) return false;
                if (x.CurrentValue != y.CurrentValue) return false;
                if (x.LimitValue != y.LimitValue) return false;
                if (x.QuickFix != y.QuickFix) return false;
                if (x.SourceRef != y.SourceRef) return false;
                if (x.RuleId != y.RuleId) return false;
                if (x.RuleTitle != y.RuleTitle) return false;
                if (x.Category != y.Category) return false;
                if (x.NecCitation != y.NecCitation) return false;
                // A null list counts as length 0, so null and empty compare equal; element
                // contents are never compared.
                int xAoLen = x.AffectedObjects == null ? 0 : x.AffectedObjects.Count;
                int yAoLen = y.AffectedObjects == null ? 0 : y.AffectedObjects.Count;
                if (xAoLen != yAoLen) return false;
                // Both citations must be null or both non-null before their fields are read below.
                bool xScNonNull = x.StructuredCitation != null;
                bool yScNonNull = y.StructuredCitation != null;
                if (xScNonNull != yScNonNull) return false;
                if (xScNonNull)
                {
                    if (x.StructuredCitation.Article != y.StructuredCitation.Article) return false;
                    if (x.StructuredCitation.ShortDescription != y.StructuredCitation.ShortDescription) return false;
                    if (x.StructuredCitation.Formula != y.StructuredCitation.Formula) return false;
                    if (x.StructuredCitation.Units != y.StructuredCitation.Units) return false;
                    // The bit patterns are compared instead of using ==, so 0.0 and -0.0 count as
                    // different, and NaN counts as equal only when its bits match.
                    if (BitConverter.DoubleToInt64Bits(x.StructuredCitation.Result)
                        != BitConverter.DoubleToInt64Bits(y.StructuredCitation.Result)) return false;
                }
            }
            return true;
        }

        private static object ResultToDto(GuardrailResult r)
        {
            // Stays null for results without a citation, such as the skip and Warning cases.
            object sc = null;
            if (r.StructuredCitation != null)
            {
                var c = r.StructuredCitation;
                // A null Inputs collection becomes an empty JSON object, and a null
                // RejectedAlternatives list below becomes an empty array.
                var inputs = new Dictionary<string, double>();
                if (c.Inputs != null)
                {
                    foreach (var kvp in c.Inputs) inputs[kvp.Key] = kvp.Value;
                }
                var rejected = new List<object>();
                if (c.RejectedAlternatives != null)
                {
                    for (int i = 0; i < c.RejectedAlternatives.Count; i++)
                    {
                        var a = c.RejectedAlternatives[i];
                        rejected.Add(new { description = a.Description, wouldHaveResultedIn = a.WouldHaveResultedIn, whyRejected = a.WhyRejected });
                    }
                }
                sc = new
                {
                    article = c.Article,
                    shortDescription = c.ShortDescription,
                    formula = c.Formula,
                    inputs,
                    result = c.Result,
                    units = c.Units,
                    sourceUrl = c.SourceUrl,
                    rejectedAlternatives = rejected
                };
            }
            // Severity is written as its enum name. A null affected-objects list is replaced with
            // an empty list, so the JSON always holds an array there.
            return new
            {
                severity = r.Severity.ToString(),
                description = r.Description,
                currentValue = r.CurrentValue,
                limitValue = r.LimitValue,
                quickFix = r.QuickFix,
                sourceRef = r.SourceRef,
                ruleId = r.RuleId,
                ruleTitle = r.RuleTitle,
                category = r.Category,
                necCitation = r.NecCitation,
                affectedObjects = r.AffectedObjects ?? new List<string>(),
                structuredCitation = sc
            };
        }
    }
}
