/*
 * Evaluates OvercurrentProtectionRule on eleven module Isc values, each in a fresh DesignSnapshot,
 * and checks every returned GuardrailResult against ReimplEvaluate, a local rebuild of the rule's
 * logic. ReimplEvaluate sizes the device from a NecCitation and picks the first StandardOcpd
 * rating at or above the required value. ResultsByteExact compares the two result lists field by
 * field. The JSON records, per probe, the name, the input, the C# results converted by ResultToDto
 * and the comparison outcome. The JSON file goes to the TEMP folder, and any exception is caught
 * and reported in the editor.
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
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio
{
    /// <summary>
    /// Demo command for OvercurrentProtectionRule.Evaluate. Emits a JSON
    /// battery of probe outputs covering the skip branch (<=0) and each
    /// standard OCPD class, plus an over-range warning probe, each compared
    /// against an independent re-implementation.
    /// </summary>
    public class OcpdRuleDemoCommand
    {
        /// <summary>
        /// Must stay ascending, because the selection loop takes the first rating that is large
        /// enough. Anything above 60 finds no rating and yields the warning result.
        /// </summary>
        private static readonly int[] StandardOcpd = { 15, 20, 25, 30, 35, 40, 45, 50, 60 };

        [CommandMethod("LEAFOCPDRULEDEMO")]
        public void LeafOcpdRuleDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc?.Editor;

            try
            {
                // A single rule instance serves all eleven probes.
                var rule = new OvercurrentProtectionRule();
                var probes = new List<object>();

                // Branch coverage
                AddProbe(probes, rule, "zero_isc_skip", 0.0);
                // Negative Isc falls into the same <= 0 skip branch as zero.
                AddProbe(probes, rule, "negative_isc_skip", -5.0);
                AddProbe(probes, rule, "tiny_isc_15A", 4.0);
                AddProbe(probes, rule, "small_15A", 8.0);
                AddProbe(probes, rule, "mid_25A_exact", 16.0);
                AddProbe(probes, rule, "low_30A", 18.0);
                AddProbe(probes, rule, "mid_40A", 24.0);
                AddProbe(probes, rule, "between_45A", 28.0);
                AddProbe(probes, rule, "high_50A_exact", 32.0);
                AddProbe(probes, rule, "high_60A", 36.0);
                // 40 is the probe chosen to exceed the 60 A ceiling.
                AddProbe(probes, rule, "exceeds_60_warn", 40.0);

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string path = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafocpdrule_probes.json"
                );
                File.WriteAllText(path, json);

                ed?.WriteMessage($"\nLEAFOCPDRULEDEMO: emitted {probes.Count} OvercurrentProtectionRule.Evaluate probes to {path}");
                ed?.WriteMessage("\n  Invariants: I1 count / I2-I12 per-probe / I13 ruleId / I14 py-reimpl byte-exact.");
            }
            catch (Exception ex)
            {
                ed?.WriteMessage($"\nLEAFOCPDRULEDEMO error: {ex.Message}");
            }
        }

        private static void AddProbe(List<object> probes, OvercurrentProtectionRule rule, string name, double moduleIsc)
        {
            // Only ModuleIsc is set, so every other snapshot member keeps its default.
            var snapshot = new DesignSnapshot { ModuleIsc = moduleIsc };
            var csharpResults = rule.Evaluate(snapshot);
            // The rebuild is computed separately and never calls Evaluate.
            var reimplResults = ReimplEvaluate(moduleIsc);

            // Only this boolean is recorded; the reimplementation's own results are not
            // serialized.
            bool byteExact = ResultsByteExact(csharpResults, reimplResults);

            var dtos = new List<object>();
            for (int i = 0; i < csharpResults.Count; i++)
            {
                dtos.Add(ResultToDto(csharpResults[i]));
            }

            // The input is nested as inputs.moduleIsc.
            probes.Add(new
            {
                name,
                inputs = new { moduleIsc },
                csharpResults = dtos,
                reimplByteExact = byteExact,
            });
        }

        // Independent re-implementation of the rule, compared byte-exact against Evaluate.
        private static List<GuardrailResult> ReimplEvaluate(double moduleIsc)
        {
            var results = new List<GuardrailResult>();

            // The skip result carries no StructuredCitation, so a match requires Evaluate's skip
            // result to have none either.
            if (moduleIsc <= 0)
            {
                results.Add(new GuardrailResult
                {
                    RuleId = "NEC-690.9-OCPD",
                    RuleTitle = "Overcurrent protection",
                    Category = "Electrical",
                    Severity = GuardrailSeverity.Pass,
                    NecCitation = "NEC 690.9(A)",
                    Description = "No module Isc data - skipping overcurrent check.",
                    SourceRef = "OvercurrentProtectionRule",
                });
                return results;
            }

            // The citation is built from Isc × 1.25, and its Result is taken as the required
            // device rating.
            var citation = NecCitation.OvercurrentDevice_690_9B(moduleIsc * 1.25);
            double ocpdRequired = citation.Result;

            // 0 means "none found". It cannot collide with a real rating because every
            // StandardOcpd value is positive.
            int foundOcpd = 0;
            foreach (var rating in StandardOcpd)
            {
                // The comparison is inclusive: a requirement of 25.0 selects 25, while 25.01
                // selects 30.
                if (rating >= ocpdRequired)
                {
                    foundOcpd = rating;
                    break;
                }
            }

            if (foundOcpd == 0)
            {
                // F1 rounds to one decimal using the current culture, so a requirement of 62.5
                // gives "62.5A required". Both sides format the same way, so the comparison is
                // unaffected, but the JSON text follows the machine's number format.
                var tooHigh = new GuardrailResult
                {
                    RuleId = "NEC-690.9-OCPD",
                    RuleTitle = "Overcurrent protection",
                    Category = "Electrical",
                    Severity = GuardrailSeverity.Warning,
                    NecCitation = "NEC 690.9(A)",
                    Description = $"Minimum OCPD (cumulative Isc × 1.5625 = {ocpdRequired:F1}A per NEC 690.9(B)) exceeds standard OCPD ratings up to 60A. Verify conductor and fuse sizing for this high-current module.",
                    CurrentValue = $"{ocpdRequired:F1}A required",
                    LimitValue = "60A max standard OCPD",
                    SourceRef = "OvercurrentProtectionRule",
                    StructuredCitation = citation,
                };
                results.Add(tooHigh);
            }
            else
            {
                // The description, CurrentValue and LimitValue strings must match Evaluate
                // character for character, including the × and ≥ symbols.
                var sizing = new GuardrailResult
                {
                    RuleId = "NEC-690.9-OCPD",
                    RuleTitle = "Overcurrent protection",
                    Category = "Electrical",
                    Severity = GuardrailSeverity.Pass,
                    NecCitation = "NEC 690.9(A)",
                    Description = $"Minimum {foundOcpd}A OCPD required (cumulative Isc × 1.5625 = {ocpdRequired:F1}A per NEC 690.9(B)). Verify string conductor ampacity ≥ {foundOcpd}A.",
                    CurrentValue = $"{ocpdRequired:F1}A (Isc × 1.5625)",
                    LimitValue = $"{foundOcpd}A OCPD",
                    SourceRef = "OvercurrentProtectionRule",
                    StructuredCitation = citation,
                };
                results.Add(sizing);
            }

            return results;
        }

        /// <summary>
        /// Compares the lists pair by pair in order, so identical results in a different order
        /// count as a mismatch. Citation Inputs, SourceUrl and RejectedAlternatives, and the
        /// contents of AffectedObjects, are not compared, even though ResultToDto serializes them.
        /// </summary>
        private static bool ResultsByteExact(List<GuardrailResult> a, List<GuardrailResult> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                var x = a[i];
                var y = b[i];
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
                // A null AffectedObjects counts as 0, so null and an empty list compare equal.
                int xAff = x.AffectedObjects?.Count ?? 0;
                int yAff = y.AffectedObjects?.Count ?? 0;
                if (xAff != yAff) return false;

                bool xHasCit = x.StructuredCitation != null;
                bool yHasCit = y.StructuredCitation != null;
                if (xHasCit != yHasCit) return false;
                if (xHasCit)
                {
                    if (x.StructuredCitation.Article != y.StructuredCitation.Article) return false;
                    if (x.StructuredCitation.ShortDescription != y.StructuredCitation.ShortDescription) return false;
                    if (x.StructuredCitation.Formula != y.StructuredCitation.Formula) return false;
                    if (x.StructuredCitation.Units != y.StructuredCitation.Units) return false;
                    // Comparing the raw bits makes 0.0 and -0.0 differ and lets two NaNs with
                    // identical bits compare equal, which plain == would not.
                    long xR = BitConverter.DoubleToInt64Bits(x.StructuredCitation.Result);
                    long yR = BitConverter.DoubleToInt64Bits(y.StructuredCitation.Result);
                    if (xR != yR) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Turns a result into an anonymous object for JSON. Severity becomes its enum name, a null
        /// AffectedObjects becomes an empty list, and a result without a citation gets
        /// structuredCitation null.
        /// </summary>
        private static object ResultToDto(GuardrailResult r)
        {
            object cit = null;
            if (r.StructuredCitation != null)
            {
                var c = r.StructuredCitation;
                var inputs = new Dictionary<string, double>();
                if (c.Inputs != null)
                {
                    // Indexer assignment keeps the last value for a repeated key instead of
                    // throwing.
                    foreach (var kv in c.Inputs) inputs[kv.Key] = kv.Value;
                }
                var rejected = new List<object>();
                if (c.RejectedAlternatives != null)
                {
                    for (int i = 0; i < c.RejectedAlternatives.Count; i++)
                    {
                        var ra = c.RejectedAlternatives[i];
                        rejected.Add(new
                        {
                            description = ra.Description,
                            wouldHaveResultedIn = ra.WouldHaveResultedIn,
                            whyRejected = ra.WhyRejected,
                        });
                    }
                }
                cit = new
                {
                    article = c.Article,
                    shortDescription = c.ShortDescription,
                    formula = c.Formula,
                    inputs = inputs,
                    result = c.Result,
                    units = c.Units,
                    sourceUrl = c.SourceUrl,
                    rejectedAlternatives = rejected,
                };
            }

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
                structuredCitation = cit,
            };
        }
    }
}
