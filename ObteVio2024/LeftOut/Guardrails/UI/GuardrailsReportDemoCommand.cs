/*
 * Defines an AutoCAD command that builds three fixed sets of guardrail results and writes each set
 * as a text report and a JSON report into the temp folder through GuardrailsReportExporter. Set f1
 * is empty. Set f2 holds one result at each of the Pass, Critical, Warning, Info and Error
 * severities across four categories, with optional fields both null and filled. Set f3 holds one
 * result in the "Other" category. Status and error messages go to the active document's editor
 * when there is one, and any exception is caught inside the command rather than propagated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio.Guardrails.UI
{
    public class GuardrailsReportDemoCommand
    {
        /// <summary>
        /// An empty list checks that the exporters and the engine's health and count summaries cope
        /// with no results at all.
        /// </summary>
        private static List<ObteVio.Guardrails.Core.GuardrailResult> BuildF1Empty()
        {
            return new List<ObteVio.Guardrails.Core.GuardrailResult>();
        }

        /// <summary>
        /// The values mix null and filled Description, NecCitation, Current/Limit and QuickFix, and
        /// empty and non-empty AffectedObjects, so each optional line in ExportText is taken and
        /// skipped at least once.
        /// </summary>
        private static List<ObteVio.Guardrails.Core.GuardrailResult> BuildF2Mixed()
        {
            return new List<ObteVio.Guardrails.Core.GuardrailResult>
            {
                new ObteVio.Guardrails.Core.GuardrailResult { RuleId = "NEC-690.7-VOC", RuleTitle = "Cold-Voc limit", Description = "Panel Voc at min temp -- within limit.", Severity = ObteVio.Guardrails.Core.GuardrailSeverity.Pass, NecCitation = "NEC 690.7(A)(3)", CurrentValue = "540V", LimitValue = "600V max", QuickFix = null, SourceRef = "ColdVocRule.cs:45", Category = "Electrical", AffectedObjects = new List<string>() },
                new ObteVio.Guardrails.Core.GuardrailResult { RuleId = "NEC-690.8-OCPD", RuleTitle = "Over-current protection -- Critical breach", Description = "String continuous current exceeds OCPD rating.", Severity = ObteVio.Guardrails.Core.GuardrailSeverity.Critical, NecCitation = "NEC 690.8(A)", CurrentValue = "25A", LimitValue = "20A", QuickFix = "Upgrade OCPD to 30A", SourceRef = "OcpdRule.cs:112", Category = "Electrical", AffectedObjects = new List<string> { "Inverter A1 - String 3", "Inverter A1 - String 4" } },
                new ObteVio.Guardrails.Core.GuardrailResult { RuleId = "HW-OPT-FAMILY", RuleTitle = "Optimizer family match", Description = null, Severity = ObteVio.Guardrails.Core.GuardrailSeverity.Warning, NecCitation = null, CurrentValue = "P400", LimitValue = "P500", QuickFix = "Upgrade optimizer.", SourceRef = "OptimizerFamilyRule.cs:60", Category = "Hardware", AffectedObjects = new List<string>() },
                new ObteVio.Guardrails.Core.GuardrailResult { RuleId = "DES-DCAC", RuleTitle = "DC/AC ratio", Description = "DC/AC ratio = 1.25, within 1.0-1.5 band.", Severity = ObteVio.Guardrails.Core.GuardrailSeverity.Info, NecCitation = null, CurrentValue = null, LimitValue = null, QuickFix = null, SourceRef = "DcAcRatioRule.cs:28", Category = "Design", AffectedObjects = new List<string>() },
                new ObteVio.Guardrails.Core.GuardrailResult { RuleId = "CS-NULL-GUARD", RuleTitle = "Null guard on GlobalState", Description = "Possible null dereference on StringSizer.", Severity = ObteVio.Guardrails.Core.GuardrailSeverity.Error, NecCitation = null, CurrentValue = null, LimitValue = null, QuickFix = null, SourceRef = "NullRule.cs:10", Category = "Code Safety", AffectedObjects = new List<string> { "StringSizerInputForm" } }
            };
        }

        /// <summary>
        /// The single Info result uses the literal category "Other", which is also the heading
        /// ExportText prints for a null Category.
        /// </summary>
        private static List<ObteVio.Guardrails.Core.GuardrailResult> BuildF3SkipCat()
        {
            return new List<ObteVio.Guardrails.Core.GuardrailResult>
            {
                new ObteVio.Guardrails.Core.GuardrailResult { RuleId = "X-OTHER", RuleTitle = "Not in canonical category list", Description = "Should be skipped from text output.", Severity = ObteVio.Guardrails.Core.GuardrailSeverity.Info, NecCitation = null, CurrentValue = null, LimitValue = null, QuickFix = null, SourceRef = "OtherRule.cs:1", Category = "Other", AffectedObjects = new List<string>() }
            };
        }

        private static void EmitFixture(string label, List<ObteVio.Guardrails.Core.GuardrailResult> results)
        {
            // The label becomes part of the file name. For example, "f2" gives
            // leafguardrails_demo_f2.txt and leafguardrails_demo_f2.json, and a rerun overwrites
            // them.
            string txtPath = Path.Combine(Path.GetTempPath(), "leafguardrails_demo_" + label + ".txt");
            string jsonPath = Path.Combine(Path.GetTempPath(), "leafguardrails_demo_" + label + ".json");
            // The text file is written first, so if it throws, that label's JSON file is not
            // written.
            GuardrailsReportExporter.ExportText(txtPath, results);
            GuardrailsReportExporter.ExportJson(jsonPath, results);
        }

        [CommandMethod("LEAFGUARDRAILSREPORTDEMO")]
        public void LeafGuardrailsReportDemoCommand()
        {
            // With no drawing open, doc is null and ed stays null. The files are still written,
            // and only the messages are dropped.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc != null ? doc.Editor : null;

            try
            {
                // If one fixture throws, the jump to the catch skips the fixtures after it.
                EmitFixture("f1", BuildF1Empty());
                EmitFixture("f2", BuildF2Mixed());
                EmitFixture("f3", BuildF3SkipCat());

                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFGUARDRAILSREPORTDEMO: emitted 3 fixtures (f1/f2/f3) .txt + .json to " + Path.GetTempPath());
                }
            }
            catch (System.Exception ex)
            {
                // When no editor is available, the exception is discarded without any message.
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFGUARDRAILSREPORTDEMO error: " + ex.Message);
                }
            }
        }
    }
}
