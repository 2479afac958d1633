/*
 * Runs canned guardrail results through both report exporters so their text and JSON output can be
 * inspected by hand. Three builder methods each return a new list in memory. The command passes
 * each list, with a short label, to EmitFixture, which derives two temp-folder paths and calls the
 * text and JSON exporters in turn. No drawing data is read: the active document is used only to
 * reach its editor for status messages.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using ObteVio.Guardrails.Core;
using ObteVio.Guardrails.UI;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio.Guardrails.UI
{
    /// <summary>
    /// LEAFGUARDRAILSREPORTDEMO — developer-only fixture command for the report
    /// exporter (ExportText + ExportJson). Builds 3 synthetic GuardrailResult
    /// fixtures in memory and writes both exporters' outputs to %TEMP%.
    ///
    /// NOT for production.
    /// </summary>
    public class GuardrailsReportDemoCommand
    {
        /// <summary>
        /// Returns a new empty list on every call, so the exporters are run with no results at all.
        /// </summary>
        private static List<GuardrailResult> BuildF1Empty()
        {
            return new List<GuardrailResult>();
        }

        /// <summary>
        /// Five results, each with a different severity. The two Electrical results sit next to
        /// each other, which tests grouping within one category. The Hardware result has a null
        /// Description and NecCitation but still carries values and a QuickFix. AffectedObjects
        /// holds zero, one or two entries, which tests list output of each size.
        /// </summary>
        private static List<GuardrailResult> BuildF2Mixed()
        {
            // Each result sets every property explicitly, including the nulls. The output
            // therefore does not depend on the defaults of GuardrailResult.
            return new List<GuardrailResult>
            {
                new GuardrailResult
                {
                    // CurrentValue and LimitValue are free-text strings, units included, and the
                    // exporter writes them out exactly as given.
                    RuleId = "NEC-690.7-VOC",
                    RuleTitle = "Cold-Voc limit",
                    Description = "Panel Voc at min temp -- within limit.",
                    Severity = GuardrailSeverity.Pass,
                    NecCitation = "NEC 690.7(A)(3)",
                    CurrentValue = "540V",
                    LimitValue = "600V max",
                    QuickFix = null,
                    SourceRef = "ColdVocRule.cs:45",
                    Category = "Electrical",
                    AffectedObjects = new List<string>(),
                },
                new GuardrailResult
                {
                    RuleId = "NEC-690.8-OCPD",
                    RuleTitle = "Over-current protection -- Critical breach",
                    Description = "String continuous current exceeds OCPD rating.",
                    Severity = GuardrailSeverity.Critical,
                    NecCitation = "NEC 690.8(A)",
                    CurrentValue = "25A",
                    LimitValue = "20A",
                    QuickFix = "Upgrade OCPD to 30A",
                    SourceRef = "OcpdRule.cs:112",
                    Category = "Electrical",
                    AffectedObjects = new List<string>
                    {
                        "Inverter A1 - String 3",
                        "Inverter A1 - String 4",
                    },
                },
                new GuardrailResult
                {
                    RuleId = "HW-OPT-FAMILY",
                    RuleTitle = "Optimizer family match",
                    Description = null,
                    Severity = GuardrailSeverity.Warning,
                    NecCitation = null,
                    CurrentValue = "P400",
                    LimitValue = "P500",
                    QuickFix = "Upgrade optimizer.",
                    SourceRef = "OptimizerFamilyRule.cs:60",
                    Category = "Hardware",
                    AffectedObjects = new List<string>(),
                },
                new GuardrailResult
                {
                    RuleId = "DES-DCAC",
                    RuleTitle = "DC/AC ratio",
                    Description = "DC/AC ratio = 1.25, within 1.0-1.5 band.",
                    Severity = GuardrailSeverity.Info,
                    NecCitation = null,
                    CurrentValue = null,
                    LimitValue = null,
                    QuickFix = null,
                    SourceRef = "DcAcRatioRule.cs:28",
                    Category = "Design",
                    AffectedObjects = new List<string>(),
                },
                new GuardrailResult
                {
                    RuleId = "CS-NULL-GUARD",
                    RuleTitle = "Null guard on GlobalState",
                    Description = "Possible null dereference on StringSizer.",
                    Severity = GuardrailSeverity.Error,
                    NecCitation = null,
                    CurrentValue = null,
                    LimitValue = null,
                    QuickFix = null,
                    SourceRef = "NullRule.cs:10",
                    Category = "Code Safety",
                    AffectedObjects = new List<string>
                    {
                        "StringSizerInputForm",
                    },
                },
            };
        }

        /// <summary>
        /// One result only, so anything in this fixture's output comes from the "Other" category
        /// alone.
        /// </summary>
        private static List<GuardrailResult> BuildF3SkipCat()
        {
            // The Description text states an expectation for the text output. Nothing here checks
            // it, so the written file has to be compared by hand.
            return new List<GuardrailResult>
            {
                new GuardrailResult
                {
                    // A single result in "Other" checks how the exporters treat a category outside
                    // the usual set.
                    RuleId = "X-OTHER",
                    RuleTitle = "Not in canonical category list",
                    Description = "Should be skipped from text output.",
                    Severity = GuardrailSeverity.Info,
                    NecCitation = null,
                    CurrentValue = null,
                    LimitValue = null,
                    QuickFix = null,
                    SourceRef = "OtherRule.cs:1",
                    Category = "Other",
                    AffectedObjects = new List<string>(),
                },
            };
        }

        /// <summary>
        /// Files go to the temp folder under fixed names, so every run overwrites the previous
        /// output of the same label.
        /// </summary>
        private static void EmitFixture(string label, List<GuardrailResult> results)
        {
            // For label "f2" this gives leafguardrails_demo_f2.txt in the temp folder. The JSON
            // path below differs only in its extension.
            var txtPath = Path.Combine(Path.GetTempPath(), "leafguardrails_demo_" + label + ".txt");
            var jsonPath = Path.Combine(Path.GetTempPath(), "leafguardrails_demo_" + label + ".json");

            // The text export runs first. If it throws, the JSON export for the same label is not
            // reached.
            GuardrailsReportExporter.ExportText(txtPath, results);
            GuardrailsReportExporter.ExportJson(jsonPath, results);
        }

        /// <summary>
        /// Registers the command name typed at the AutoCAD prompt. The same name prefixes both
        /// status messages below.
        /// </summary>
        [CommandMethod("LEAFGUARDRAILSREPORTDEMO")]
        public void LeafGuardrailsReportDemoCommand()
        {
            // With no drawing open, doc is null and so is editor. The fixtures are still written,
            // but no message of any kind is shown.
            var doc = Application.DocumentManager.MdiActiveDocument;
            var editor = doc != null ? doc.Editor : null;

            // One try covers all three fixtures and the success message, so a failure anywhere
            // lands in the single catch below.
            try
            {
                // The three fixtures cover an empty list, every severity across several categories
                // with null and empty optional fields, and a result in the "Other" category.
                EmitFixture("f1", BuildF1Empty());
                // Uses the mixed fixture, which covers five severities across four categories with
                // null and empty optional fields.
                EmitFixture("f2", BuildF2Mixed());
                // Runs last, so it is the first fixture skipped if an earlier one fails.
                EmitFixture("f3", BuildF3SkipCat());

                // The reported folder comes from the same Path.GetTempPath call that EmitFixture
                // uses. It therefore matches where the files went.
                if (editor != null)
                {
                    // The success message prints only when every fixture was written; one
                    // exception skips the fixtures after it.
                    editor.WriteMessage("\nLEAFGUARDRAILSREPORTDEMO: emitted 3 fixtures (f1/f2/f3) .txt + .json to " + Path.GetTempPath());
                }
            }
            catch (Exception ex)
            {
                // The exception is not rethrown. Without an editor, a failure leaves no trace
                // beyond any files already written.
                if (editor != null)
                {
                    // Only the exception message is shown, not the fixture label, so the files
                    // present in the temp folder show how far the run got.
                    editor.WriteMessage("\nLEAFGUARDRAILSREPORTDEMO error: " + ex.Message);
                }
            }
        }
    }
}
