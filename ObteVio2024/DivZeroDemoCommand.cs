/*
 * Runs the LEAFDIVZERODEMO command, which feeds eleven fixed probes through
 * DivisionByZeroGuardRule.Evaluate and writes the results as indented JSON to
 * leafdivzero_probes.json in the TEMP folder. Each probe builds a fresh DesignSnapshot from an
 * optimizer and a module Pmax, evaluates it, and also runs ReimplEvaluate, an in-file copy of the
 * rule's expected logic. ResultsByteExact compares the two result lists field by field, and each
 * probe row records the outcome as byteExactMatch. The rule's own results, turned into anonymous
 * objects by ResultToDto, become the row's expected list.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio;
using ObteVio.Guardrails.Core;
using ObteVio.Guardrails.Rules.CodeSafety;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Control-side harness for
    /// <see cref="DivisionByZeroGuardRule.Evaluate"/>. Emits a JSON
    /// envelope of (probe, expected_results) rows so the future Py
    /// cascade can replicate the Error/Pass predicate contract,
    /// message string-format mapping, and AffectedObjects sidecar
    /// byte-exactly, without having to execute .NET IL.
    ///
    /// Covers:
    /// - No-optimizer skip-path
    /// - Error surface: pmax &lt;= 0 alone
    /// - Error surface: modules &lt;= 0 alone
    /// - Error surface: both &lt;= 0 - joint AffectedObjects sidecar
    /// - Pass surface: both &gt; 0 with pmax=1 and module=1
    /// - Pass surface: pmax=400 module=1 and pmax=450 module=2
    ///
    /// Strings travel through the parity surface as text encoded with
    /// Python <c>json.dumps(ensure_ascii=True)</c>.
    ///
    /// This command does NOT affect design output. It is a diagnostic /
    /// byte-exact-validation probe. Uses <c>OptimizerData</c> +
    /// <c>DesignSnapshot</c> directly - no PdfExtractor / Optimizer /
    /// Guardrails pipeline state needed.
    ///
    /// Usage in AutoCAD: type <c>LEAFDIVZERODEMO</c>.
    /// </summary>
    public class DivZeroDemoCommand
    {
        [CommandMethod("LEAFDIVZERODEMO")]
        public void LeafDivZeroDemoCommand()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            // The editor is null when there is no active document; the probes and the file are
            // still produced, but nothing is reported.
            var ed  = doc?.Editor;

            try
            {
                // A single rule instance serves every probe; each Evaluate call gets its own
                // snapshot.
                var rule = new DivisionByZeroGuardRule();
                var probes = new List<object>();

                // ---- No-optimizer skip-path ----
                AddProbe(probes, rule, "no_optimizer_skip", null, 400.0);

                // ---- Error surface ----
                AddProbe(probes, rule, "pmax_zero_error",       MakeOptimizer(2), 0.0);
                // With -100 × 2 = -200 the product is not positive, so an Error is expected with
                // CurrentValue "-200.0W" and only the Pmax entry in AffectedObjects.
                AddProbe(probes, rule, "pmax_negative_error",   MakeOptimizer(2), -100.0);
                AddProbe(probes, rule, "modules_zero_error",    MakeOptimizer(0), 400.0);
                AddProbe(probes, rule, "modules_negative_error", MakeOptimizer(-1), 400.0);
                // With 0 × 0 both factors fail their checks, so both the Pmax and the modules
                // entries appear in AffectedObjects.
                AddProbe(probes, rule, "both_zero_error",       MakeOptimizer(0), 0.0);
                AddProbe(probes, rule, "pmax_neg_modules_zero", MakeOptimizer(0), -1.0);
                // The name says pass because (-1) × (-2) = 2 > 0: the guard tests only the
                // product, so two negative factors give a Pass.
                AddProbe(probes, rule, "both_negative_pass",    MakeOptimizer(-2), -1.0);

                // ---- Pass surface ----
                AddProbe(probes, rule, "pass_small",            MakeOptimizer(1),   1.0);
                // Here 400 × 1 = 400, so the Pass description reads "Power per optimizer = 400W -
                // safe for calculations."
                AddProbe(probes, rule, "pass_400w",             MakeOptimizer(1), 400.0);
                AddProbe(probes, rule, "pass_2opt",             MakeOptimizer(2), 450.0);

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // Path.Combine throws ArgumentNullException if TEMP is unset; the catch below then
                // reports that message.
                string tempPath = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafdivzero_probes.json");
                // Any file left by an earlier run at this path is overwritten.
                File.WriteAllText(tempPath, json);

                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFDIVZERODEMO: emitted "
                        + probes.Count + " DivisionByZeroGuardRule.Evaluate probes to " + tempPath);
                    ed.WriteMessage("\n  Invariants: I1 count / I2-I12 per-probe / I13 ruleId / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                // With no editor, any exception is swallowed and nothing signals the failure.
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFDIVZERODEMO error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Only Model and ModulesPerOptimizer are set; the rule's verdict depends on
        /// ModulesPerOptimizer, and the model string is fixed.
        /// </summary>
        private static OptimizerData MakeOptimizer(int modulesPerOpt)
        {
            return new OptimizerData
            {
                Model = "TestOpt",
                ModulesPerOptimizer = modulesPerOpt
            };
        }

        private static void AddProbe(
            List<object> probes,
            DivisionByZeroGuardRule rule,
            string name,
            OptimizerData optimizer,
            double modulePmax)
        {
            var snapshot = new DesignSnapshot
            {
                Optimizer = optimizer,
                ModulePmax = modulePmax
            };

            // rule.Evaluate produces the results recorded in the JSON; the reimplementation below
            // is used only to compute byteExactMatch.
            var results = rule.Evaluate(snapshot);
            var byteExact = ReimplEvaluate(optimizer, modulePmax);
            bool matches = ResultsByteExact(results, byteExact);

            var rows = new List<object>();
            for (int i = 0; i < results.Count; i++)
            {
                rows.Add(ResultToDto(results[i]));
            }

            // The input echo writes a JSON null for a missing optimizer and otherwise keeps only
            // modulesPerOptimizer, because that is the only optimizer field the guard's formula
            // uses.
            probes.Add(new
            {
                name = name,
                input = new
                {
                    optimizer = optimizer == null
                        ? null
                        : (object)new { modulesPerOptimizer = optimizer.ModulesPerOptimizer },
                    modulePmax = modulePmax
                },
                expected = rows,
                byteExactMatch = matches
            });
        }

        private static List<GuardrailResult> ReimplEvaluate(
            OptimizerData optimizer,
            double modulePmax)
        {
            var results = new List<GuardrailResult>();
            // A null optimizer stops evaluation early with a single Pass result that has no value,
            // limit or affected objects.
            if (optimizer == null)
            {
                results.Add(new GuardrailResult
                {
                    RuleId      = "SAFE-DIV-ZERO",
                    RuleTitle   = "Division by zero guard",
                    Category    = "Code Safety",
                    Severity    = GuardrailSeverity.Pass,
                    NecCitation = null,
                    Description = "No optimizer - division guard not applicable.",
                    SourceRef   = "DivisionByZeroGuardRule"
                });
                return results;
            }

            // The sign of the product decides the case: a zero in either factor, or exactly one
            // negative factor, gives a result at or below zero.
            double powerPerOpt = modulePmax * optimizer.ModulesPerOptimizer;

            if (powerPerOpt <= 0)
            {
                var affected = new List<string>();
                // Each factor is tested separately, so AffectedObjects holds the Pmax entry, the
                // modules entry, or both in that order. A negative product from two
                // positive-looking inputs cannot happen, because the product is positive whenever
                // both factors are.
                if (modulePmax <= 0)
                    affected.Add(string.Format("Module Pmax = {0:F1}W", modulePmax));
                if (optimizer.ModulesPerOptimizer <= 0)
                    affected.Add(string.Format("ModulesPerOptimizer = {0}", optimizer.ModulesPerOptimizer));

                // Error values use one decimal (F1). For Pmax 0 and 2 modules, the Description
                // reads "Power per optimizer = 0.0W (Pmax 0.0W × 2 modules/opt)...".
                results.Add(new GuardrailResult
                {
                    RuleId         = "SAFE-DIV-ZERO",
                    RuleTitle      = "Division by zero guard",
                    Category       = "Code Safety",
                    Severity       = GuardrailSeverity.Error,
                    NecCitation    = null,
                    Description    = string.Format("Power per optimizer = {0:F1}W (Pmax {1:F1}W × {2} modules/opt). This would cause division by zero in OptimizerSizingEngine string length calculations.",
                                                    powerPerOpt, modulePmax, optimizer.ModulesPerOptimizer),
                    CurrentValue   = string.Format("{0:F1}W", powerPerOpt),
                    LimitValue     = "> 0W required",
                    QuickFix       = "Select a valid module with positive Pmax rating",
                    SourceRef      = "DivisionByZeroGuardRule",
                    AffectedObjects = affected
                });
            }
            else
            {
                // The Pass text rounds to a whole number (F0). For example, 450 × 2 gives "Power
                // per optimizer = 900W - safe for calculations."
                results.Add(new GuardrailResult
                {
                    RuleId      = "SAFE-DIV-ZERO",
                    RuleTitle   = "Division by zero guard",
                    Category    = "Code Safety",
                    Severity    = GuardrailSeverity.Pass,
                    NecCitation = null,
                    Description = string.Format("Power per optimizer = {0:F0}W - safe for calculations.", powerPerOpt),
                    SourceRef   = "DivisionByZeroGuardRule"
                });
            }

            return results;
        }

        private static bool ResultsByteExact(List<GuardrailResult> a, List<GuardrailResult> b)
        {
            // A differing number of results makes the lists unequal before any field is compared.
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                var ra = a[i];
                var rb = b[i];
                if (ra.Severity != rb.Severity) return false;
                if (ra.Description != rb.Description) return false;
                if (ra.CurrentValue != rb.CurrentValue) return false;
                if (ra.LimitValue != rb.LimitValue) return false;
                if (ra.QuickFix != rb.QuickFix) return false;
                if (ra.SourceRef != rb.SourceRef) return false;
                if (ra.RuleId != rb.RuleId) return false;
                if (ra.RuleTitle != rb.RuleTitle) return false;
                if (ra.Category != rb.Category) return false;
                if (ra.NecCitation != rb.NecCitation) return false;
                // A null AffectedObjects list and an empty one both count as 0, so they compare as
                // equal.
                int laoA = ra.AffectedObjects == null ? 0 : ra.AffectedObjects.Count;
                int laoB = rb.AffectedObjects == null ? 0 : rb.AffectedObjects.Count;
                if (laoA != laoB) return false;
                for (int j = 0; j < laoA; j++)
                {
                    if (ra.AffectedObjects[j] != rb.AffectedObjects[j]) return false;
                }
                // StructuredCitation is compared only by whether it is null; its contents are not
                // compared.
                if ((ra.StructuredCitation == null) != (rb.StructuredCitation == null)) return false;
            }
            return true;
        }

        /// <summary>
        /// Severity is written as its enum name, and a null AffectedObjects list becomes an empty
        /// list. structuredCitation is always emitted as null, whatever the result holds.
        /// </summary>
        private static object ResultToDto(GuardrailResult r)
        {
            var affected = new List<string>();
            if (r.AffectedObjects != null)
            {
                foreach (var s in r.AffectedObjects) affected.Add(s);
            }
            return new
            {
                severity        = r.Severity.ToString(),
                description     = r.Description,
                currentValue    = r.CurrentValue,
                limitValue      = r.LimitValue,
                quickFix        = r.QuickFix,
                sourceRef       = r.SourceRef,
                ruleId          = r.RuleId,
                ruleTitle       = r.RuleTitle,
                category        = r.Category,
                necCitation     = r.NecCitation,
                affectedObjects = affected,
                structuredCitation = (object)null
            };
        }
    }
}
