/*
 * Feeds ColdVocRule.Evaluate a series of hand-built design snapshots and records what it returns.
 * The command calls AddProbe once per case. AddProbe turns the scalar inputs and an optional
 * InvSpec list into a DesignSnapshot, evaluates it with the one rule instance, and appends a
 * record of inputs and results to the shared probes list. The list is serialized and written only
 * after the last probe, so a failure in any probe leaves no file and shows up only as an editor
 * message.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Guardrails.Core;
using ObteVio.Guardrails.Rules.Electrical;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Demo command — runs ColdVocRule.Evaluate against a fixed set of
    /// design snapshots and writes every resulting GuardrailResult to a
    /// JSON file in the TEMP folder.
    /// </summary>
    public class ColdVocFormatDemoCommand
    {
        [CommandMethod("LEAFCOLDVOCDEMO")]
        public void LeafColdVocFormatDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active document the editor is null. The probes still run and the file is
            // still written, but no message is shown, not even on error.
            Editor ed = doc != null ? doc.Editor : null;
            try
            {
                // This one instance is passed to every AddProbe call, so if Evaluate kept state
                // between calls, later probes would see it.
                var rule = new ColdVocRule();
                var probes = new List<object>();

                // These baseline inputs are reused by every probe. Only the two zero-guard probes
                // override one of them, setting moduleVoc or panelsInSeq to 0, so each of those
                // cases differs from the baseline in exactly one value.
                double moduleVoc = 50.0;
                double bvocPct = -0.4;
                int panelsInSeq = 20;
                double tmin = -25.0;

                // Skip-guard probes:
                // 1. moduleVoc <= 0
                AddProbe(probes, rule, "zero_voc_skip", 0, bvocPct, panelsInSeq, tmin, null);
                // 2. panelsInSeq <= 0
                AddProbe(probes, rule, "zero_panels_skip", moduleVoc, bvocPct, 0, tmin, null);
                // 3. no inverter types
                AddProbe(probes, rule, "no_inverters", moduleVoc, bvocPct, panelsInSeq, tmin,
                    new List<InvSpec>());
                // 4. inverter MaxDcVoltage <= 0
                AddProbe(probes, rule, "zero_maxdcvoltage_skip", moduleVoc, bvocPct, panelsInSeq, tmin,
                    new List<InvSpec>
                    {
                        new InvSpec('A', "Test50K", 0, false),
                    });

                // SolarEdge inverter only:
                AddProbe(probes, rule, "solaredge_only_info", moduleVoc, bvocPct, panelsInSeq, tmin,
                    new List<InvSpec>
                    {
                        new InvSpec('A', "SE50K", 1000, true),
                    });

                // From here the baseline and a single non-SolarEdge inverter stay fixed and only
                // MaxDcVoltage changes (1000, 1210, 1260, 1500). Any difference between these four
                // probes' results therefore comes from that limit alone.
                AddProbe(probes, rule, "critical_exceed", moduleVoc, bvocPct, panelsInSeq, tmin,
                    new List<InvSpec>
                    {
                        new InvSpec('A', "Test50K", 1000, false),
                    });

                AddProbe(probes, rule, "critical_sub1_margin", moduleVoc, bvocPct, panelsInSeq, tmin,
                    new List<InvSpec>
                    {
                        new InvSpec('A', "Test50K", 1210, false),
                    });

                AddProbe(probes, rule, "warning_tight_margin", moduleVoc, bvocPct, panelsInSeq, tmin,
                    new List<InvSpec>
                    {
                        new InvSpec('A', "Test50K", 1260, false),
                    });

                AddProbe(probes, rule, "pass_safe_margin", moduleVoc, bvocPct, panelsInSeq, tmin,
                    new List<InvSpec>
                    {
                        new InvSpec('A', "Test50K", 1500, false),
                    });

                // Multi-type: standard inverter + SolarEdge inverter
                AddProbe(probes, rule, "mixed_critical_se", moduleVoc, bvocPct, panelsInSeq, tmin,
                    new List<InvSpec>
                    {
                        new InvSpec('A', "Test50K", 1000, false),
                        new InvSpec('B', "SE50K", 1500, true),
                    });

                // Multi-type: two standard inverters
                AddProbe(probes, rule, "two_types_pass_warn", moduleVoc, bvocPct, panelsInSeq, tmin,
                    new List<InvSpec>
                    {
                        new InvSpec('A', "Test50K", 1500, false),
                        new InvSpec('B', "Test40K", 1260, false),
                    });

                var json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // Environment.GetEnvironmentVariable returns null when TEMP is unset, and
                // Path.Combine then throws ArgumentNullException, which the catch below reports.
                var path = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafcoldvoc_probes.json");
                File.WriteAllText(path, json);

                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFCOLDVOCDEMO: emitted " + probes.Count
                        + " ColdVocRule.Evaluate probes to " + path);
                    // This is a fixed string. I2 to I12 are eleven labels, matching the eleven
                    // AddProbe calls, so adding or removing a probe puts this text out of step
                    // with the count printed above.
                    ed.WriteMessage("\n  Invariants: I1 count / I2-I12 per-probe / I13 ruleId / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null) { ed.WriteMessage("\nLEAFCOLDVOCDEMO error: " + ex.Message); }
            }
        }

        /// <summary>
        /// Plain input record for one inverter type. AddProbe copies its four fields into an
        /// InverterTypeConfig for the snapshot and again into the JSON projection, so the written
        /// input echoes exactly what was evaluated.
        /// </summary>
        private sealed class InvSpec
        {
            public char TypeKey;
            public string ModelName;
            public double MaxDcVoltage;
            public bool IsSolarEdge;
            public InvSpec(char typeKey, string modelName, double maxDcVoltage, bool isSolarEdge)
            {
                TypeKey = typeKey;
                ModelName = modelName;
                MaxDcVoltage = maxDcVoltage;
                IsSolarEdge = isSolarEdge;
            }
        }

        /// <summary>
        /// Passing null for invs and passing an empty list both leave the snapshot with no inverter
        /// types added and both write an empty inverters array. The JSON therefore cannot tell the
        /// no_inverters input apart from the zero-guard probes' input.
        /// </summary>
        private static void AddProbe(List<object> probes, ColdVocRule rule, string name,
            double moduleVoc, double bvocPct, int panelsInSeq, double tmin, List<InvSpec> invs)
        {
            var snap = new DesignSnapshot
            {
                ModuleVoc = moduleVoc,
                ModuleBVocPct = bvocPct,
                PanelsInSequence = panelsInSeq,
                DesignMinTempC = tmin,
            };
            if (invs != null)
            {
                for (int i = 0; i < invs.Count; i++)
                {
                    var inv = invs[i];
                    // Entries are keyed by TypeKey, and every probe here uses distinct keys ('A',
                    // 'B'), so no entry overwrites another.
                    snap.InverterTypes[inv.TypeKey] = new InverterTypeConfig
                    {
                        TypeKey = inv.TypeKey,
                        ModelName = inv.ModelName,
                        MaxDcVoltage = inv.MaxDcVoltage,
                        IsSolarEdge = inv.IsSolarEdge,
                    };
                }
            }
            var results = rule.Evaluate(snap);
            var invsProjection = new List<object>();
            if (invs != null)
            {
                for (int i = 0; i < invs.Count; i++)
                {
                    var inv = invs[i];
                    invsProjection.Add(new
                    {
                        typeKey = inv.TypeKey.ToString(),
                        modelName = inv.ModelName,
                        maxDcVoltage = inv.MaxDcVoltage,
                        isSolarEdge = inv.IsSolarEdge,
                    });
                }
            }
            var resProjection = new List<object>();
            for (int i = 0; i < results.Count; i++)
            {
                var r = results[i];
                // Severity goes through ToString so the JSON carries the enum member name, where
                // Json.NET would otherwise write its numeric value. The other fields pass through
                // as returned.
                resProjection.Add(new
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
                    affectedObjects = r.AffectedObjects,
                });
            }
            // The shorthand members produce JSON keys named after the variables (name, moduleVoc,
            // panelsInSeq). bvocPct and tmin are renamed to moduleBVocPct and designMinTempC to
            // match the snapshot properties they fill.
            probes.Add(new
            {
                name,
                input = new
                {
                    moduleVoc,
                    moduleBVocPct = bvocPct,
                    panelsInSeq,
                    designMinTempC = tmin,
                    inverters = invsProjection,
                },
                results = resProjection,
            });
        }
    }
}
