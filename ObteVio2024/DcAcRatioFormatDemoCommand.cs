/*
 * Runs DcAcRatioRule.Evaluate on a fixed list of design inputs and writes each input, with the
 * results the rule returned, to a JSON file in the TEMP folder. The command method names each case
 * and passes AddProbe the module power, panel counts, MPPT settings, inverter count, inverter
 * types and inverter summaries. AddProbe turns those into a DesignSnapshot, evaluates it, and
 * echoes the same arguments and the results as anonymous objects. Unlike the current-safety demo,
 * no local reimplementation is compared, so the probes carry no agreement flag.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Guardrails.Core;
using ObteVio.Guardrails.Rules.Design;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Demo command: emits JSON constraint probes for DcAcRatioRule.Evaluate so an
    /// independent Python re-implementation can verify constraint satisfaction. Probes cover
    /// empty/zero guards, fallback paths, missing AC power, under-utilization and clipping
    /// cases, exact threshold boundaries, and multi-type inverter summaries.
    /// </summary>
    public class DcAcRatioFormatDemoCommand
    {
        /// <summary>
        /// A missing active document leaves the editor null; the messages are skipped, but the
        /// probes are still computed and written.
        /// </summary>
        [CommandMethod("LEAFDCACRATIODEMO")]
        public void LeafDcAcRatioFormatDemoCommand()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc?.Editor;

            try
            {
                // One rule instance evaluates every probe in listed order, and the JSON array
                // keeps that order.
                var rule = new DcAcRatioRule();
                var probes = new List<object>();

                // A null array adds nothing to the snapshot and is echoed as an empty list; null
                // type lists and summary arrays are handled the same way.
                AddProbe(probes, rule, "zero_pmax_skip",
                    modulePmax: 0.0, panelsInSeq: 20,
                    stringPanelCounts: null, numMppt: 0, dcInputsPerMppt: 0,
                    inverterCount: 0,
                    invTypes: null, invSummaries: null);

                AddProbe(probes, rule, "zero_panels_skip",
                    modulePmax: 400.0, panelsInSeq: 0,
                    stringPanelCounts: null, numMppt: 0, dcInputsPerMppt: 0,
                    inverterCount: 0,
                    invTypes: null, invSummaries: null);

                // An empty array adds no strings, just as null does. It differs only in being
                // echoed from an empty array instead of a null.
                AddProbe(probes, rule, "fallback_no_data",
                    modulePmax: 400.0, panelsInSeq: 20,
                    stringPanelCounts: new int[0], numMppt: 0, dcInputsPerMppt: 0,
                    inverterCount: 0,
                    invTypes: null, invSummaries: null);

                // There are no strings, but the MPPT fields are set: 2 MPPTs × 3 DC inputs, with
                // 10 panels per sequence and one 20 kW type.
                AddProbe(probes, rule, "fallback_works",
                    modulePmax: 400.0, panelsInSeq: 10,
                    stringPanelCounts: new int[0], numMppt: 2, dcInputsPerMppt: 3,
                    inverterCount: 1,
                    invTypes: new List<InvSpec> { new InvSpec('A', 20.0) }, invSummaries: null);

                // The single string holds 25 × 400 W = 10 kW of module power, against a type rated
                // at 0 kW.
                AddProbe(probes, rule, "no_ac_power",
                    modulePmax: 400.0, panelsInSeq: 25,
                    stringPanelCounts: new int[] { 25 },
                    inverterCount: 1, numMppt: 0, dcInputsPerMppt: 0,
                    invTypes: new List<InvSpec> { new InvSpec('A', 0.0) }, invSummaries: null);

                // The same 10 kW string against one 20 kW type gives a quotient of 0.5.
                AddProbe(probes, rule, "ratio_underutil_warn",
                    modulePmax: 400.0, panelsInSeq: 25,
                    stringPanelCounts: new int[] { 25 },
                    inverterCount: 1, numMppt: 0, dcInputsPerMppt: 0,
                    invTypes: new List<InvSpec> { new InvSpec('A', 20.0) }, invSummaries: null);

                // 50 × 400 W = 20 kW against 10 kW gives a quotient of 2.0.
                AddProbe(probes, rule, "ratio_clipping_warn",
                    modulePmax: 400.0, panelsInSeq: 50,
                    stringPanelCounts: new int[] { 50 },
                    inverterCount: 1, numMppt: 0, dcInputsPerMppt: 0,
                    invTypes: new List<InvSpec> { new InvSpec('A', 10.0) }, invSummaries: null);

                // 25 × 400 W = 10 kW against 10 kW gives exactly 1.0.
                AddProbe(probes, rule, "ratio_exact_min_pass",
                    modulePmax: 400.0, panelsInSeq: 25,
                    stringPanelCounts: new int[] { 25 },
                    inverterCount: 1, numMppt: 0, dcInputsPerMppt: 0,
                    invTypes: new List<InvSpec> { new InvSpec('A', 10.0) }, invSummaries: null);

                // 31 × 500 W = 15.5 kW against 10 kW gives 1.55.
                AddProbe(probes, rule, "ratio_exact_max_pass",
                    modulePmax: 500.0, panelsInSeq: 31,
                    stringPanelCounts: new int[] { 31 },
                    inverterCount: 1, numMppt: 0, dcInputsPerMppt: 0,
                    invTypes: new List<InvSpec> { new InvSpec('A', 10.0) }, invSummaries: null);

                // Two 25-panel strings total 50 × 400 W = 20 kW. Counted per summary entry, A, A
                // and B give 5 + 5 + 10 = 20 kW. The inverterCount of 99 does not match the three
                // summaries.
                AddProbe(probes, rule, "multi_type_summary",
                    modulePmax: 400.0, panelsInSeq: 25,
                    stringPanelCounts: new int[] { 25, 25 },
                    inverterCount: 99, numMppt: 0, dcInputsPerMppt: 0,
                    invTypes: new List<InvSpec>
                    {
                        new InvSpec('A', 5.0),
                        new InvSpec('B', 10.0)
                    },
                    invSummaries: new char[] { 'A', 'A', 'B' });

                // There are no summaries, so only inverterCount 2 and the single 5 kW type
                // describe the inverters. The two 15-panel strings total 12 kW.
                AddProbe(probes, rule, "inv_count_fallback",
                    modulePmax: 400.0, panelsInSeq: 15,
                    stringPanelCounts: new int[] { 15, 15 },
                    inverterCount: 2, numMppt: 0, dcInputsPerMppt: 0,
                    invTypes: new List<InvSpec> { new InvSpec('A', 5.0) }, invSummaries: null);

                // The anonymous-object member names become the JSON keys, so renaming a member
                // changes the file format.
                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string outPath = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafdcacratio_probes.json");
                File.WriteAllText(outPath, json);

                ed?.WriteMessage($"\nLEAFDCACRATIODEMO: emitted {probes.Count} DcAcRatioRule.Evaluate probes to {outPath}");
                ed?.WriteMessage("\n  Invariants: I1 count / I2-I12 per-probe / I13 ruleId / I14 py-reimpl byte-exact.");
            }
            catch (Exception ex)
            {
                // Because the file is written only after every probe, one failing Evaluate leaves
                // no file; the error appears only on the command line.
                ed?.WriteMessage($"\nLEAFDCACRATIODEMO error: {ex.Message}");
            }
        }

        /// <summary>
        /// Describes one inverter type on the demo side: a char key and its maximum AC power in kW.
        /// It is copied into an InverterTypeConfig in AddProbe.
        /// </summary>
        private sealed class InvSpec
        {
            public char TypeKey;
            public double MaxAcPowerKw;
            public InvSpec(char typeKey, double maxAcPowerKw) { TypeKey = typeKey; MaxAcPowerKw = maxAcPowerKw; }
        }

        private static void AddProbe(
            List<object> probes,
            DcAcRatioRule rule,
            string name,
            double modulePmax,
            int panelsInSeq,
            int[] stringPanelCounts,
            int numMppt,
            int dcInputsPerMppt,
            int inverterCount,
            List<InvSpec> invTypes,
            char[] invSummaries)
        {
            // The scalar inputs go straight onto the snapshot. The collection inputs are added
            // below into the snapshot's own Strings, InverterTypes and InverterSummaries.
            var snapshot = new DesignSnapshot
            {
                ModulePmax = modulePmax,
                PanelsInSequence = panelsInSeq,
                NumMppt = numMppt,
                DcInputsPerMppt = dcInputsPerMppt,
                InverterCount = inverterCount
            };

            if (stringPanelCounts != null)
            {
                for (int i = 0; i < stringPanelCounts.Length; i++)
                {
                    snapshot.Strings.Add(new StringInfo { PanelCount = stringPanelCounts[i] });
                }
            }

            if (invTypes != null)
            {
                for (int i = 0; i < invTypes.Count; i++)
                {
                    InvSpec s = invTypes[i];
                    // The entry is keyed by the same type char that each InverterSummary carries,
                    // and TypeKey is also set inside the config.
                    snapshot.InverterTypes[s.TypeKey] = new InverterTypeConfig
                    {
                        TypeKey = s.TypeKey,
                        MaxAcPowerKw = s.MaxAcPowerKw
                    };
                }
            }

            if (invSummaries != null)
            {
                for (int i = 0; i < invSummaries.Length; i++)
                {
                    // One summary is added per array entry, repeated keys included, with only
                    // TypeKey set.
                    snapshot.InverterSummaries.Add(new InverterSummary { TypeKey = invSummaries[i] });
                }
            }

            var results = rule.Evaluate(snapshot);

            // The echoed input is rebuilt from the method arguments, not read back from the
            // snapshot after Evaluate.
            var stringCount = new List<object>();
            if (stringPanelCounts != null)
            {
                for (int i = 0; i < stringPanelCounts.Length; i++)
                {
                    stringCount.Add(new { panelCount = stringPanelCounts[i] });
                }
            }

            var invTypesDto = new List<object>();
            if (invTypes != null)
            {
                for (int i = 0; i < invTypes.Count; i++)
                {
                    InvSpec s = invTypes[i];
                    // Chars go through ToString so the JSON holds one-character strings; the key
                    // appears both at the top level and inside config.
                    invTypesDto.Add(new
                    {
                        charKey = s.TypeKey.ToString(),
                        config = new { typeKey = s.TypeKey.ToString(), maxAcPowerKw = s.MaxAcPowerKw }
                    });
                }
            }

            var invSummariesDto = new List<object>();
            if (invSummaries != null)
            {
                for (int i = 0; i < invSummaries.Length; i++)
                {
                    invSummariesDto.Add(new { typeKey = invSummaries[i].ToString() });
                }
            }

            var resultsDto = new List<object>();
            for (int i = 0; i < results.Count; i++)
            {
                var r = results[i];
                // Severity is written as its enum name. AffectedObjects is passed through
                // unchanged, so a null list serializes as JSON null. No structured citation is
                // included.
                resultsDto.Add(new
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
                    affectedObjects = r.AffectedObjects
                });
            }

            probes.Add(new
            {
                name,
                input = new
                {
                    modulePmax,
                    panelsInSeq,
                    strings = stringCount,
                    numMppt,
                    dcInputsPerMppt,
                    inverterCount,
                    invTypes = invTypesDto,
                    invSummaries = invSummariesDto
                },
                results = resultsDto
            });
        }
    }
}
