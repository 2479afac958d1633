/*
 * Runs StringLengthDeltaRule.Evaluate on eleven hand-built design snapshots and writes each
 * probe's input and every returned result to a JSON file in the TEMP folder. The command builds
 * the probes one at a time through AddProbe. AddProbe turns a list of InvSpec inverter
 * descriptions into the InverterSummary entries of a fresh DesignSnapshot, evaluates the rule, and
 * records both the specs and the results as anonymous objects. A single rule instance is shared by
 * all probes. Serialization and the file write happen only after the last probe, so an exception
 * skips the file and, when an editor is present, prints its message instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using ObteVio.Guardrails.Core;
using ObteVio.Guardrails.Rules.Hardware;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Dev-only cross-check harness for <see cref="StringLengthDeltaRule.Evaluate"/>.
    /// Emits 11 probes covering a null optimizer, zero and negative max delta,
    /// no inverters, single-string MPPTs, values within and at the allowed delta,
    /// violations, multi-MPPT and multi-inverter cases.
    /// JSON is written to %TEMP%.
    /// </summary>
    public class StrDeltaFormatDemoCommand
    {
        /// <summary>
        /// CommandMethod registers LEAFSTRDELTADEMO as an AutoCAD command name that runs this
        /// method.
        /// </summary>
        [CommandMethod("LEAFSTRDELTADEMO")]
        public void LeafStrDeltaFormatDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active document, ed stays null and every message is skipped, including the
            // error report.
            Autodesk.AutoCAD.EditorInput.Editor ed = doc != null ? doc.Editor : null;

            try
            {
                // One rule instance serves all eleven probes, so any state it kept between calls
                // would carry from one probe into the next, while each probe still gets a fresh
                // snapshot.
                var rule = new StringLengthDeltaRule();
                var probes = new List<object>();

                // Probe 1: optimizer == null
                AddProbe(probes, rule, "optimizer_null", null, new List<InvSpec>());

                // Probe 2: MaxStringLengthDelta == 0
                AddProbe(probes, rule, "max_delta_zero",
                    new OptimizerData { Model = "H1300", MaxStringLengthDelta = 0 },
                    new List<InvSpec>());

                // Probe 3: MaxStringLengthDelta negative
                AddProbe(probes, rule, "max_delta_negative",
                    new OptimizerData { Model = "H1300", MaxStringLengthDelta = -1 },
                    new List<InvSpec>());

                // Probe 4: no inverters
                AddProbe(probes, rule, "no_inverters",
                    new OptimizerData { Model = "H1300", MaxStringLengthDelta = 5 },
                    new List<InvSpec>());

                // Probe 5: single string per MPPT
                AddProbe(probes, rule, "single_string_skip",
                    new OptimizerData { Model = "H1300", MaxStringLengthDelta = 5 },
                    new List<InvSpec>
                    {
                        new InvSpec('A', 1, new List<(char, int[])>
                        {
                            ('A', new[] { 10 }),
                        }),
                    });

                // Probe 6: within allowed delta
                AddProbe(probes, rule, "within_delta_plain",
                    new OptimizerData { Model = "H1300", MaxStringLengthDelta = 5 },
                    new List<InvSpec>
                    {
                        new InvSpec('A', 1, new List<(char, int[])>
                        {
                            ('A', new[] { 10, 14 }),     // diff=4
                        }),
                    });

                // Probe 7: at allowed delta boundary
                AddProbe(probes, rule, "at_boundary",
                    new OptimizerData { Model = "H1300", MaxStringLengthDelta = 5 },
                    new List<InvSpec>
                    {
                        new InvSpec('A', 1, new List<(char, int[])>
                        {
                            ('A', new[] { 10, 15 }),     // diff=5, at boundary
                        }),
                    });

                // Probe 8: single inverter exceeding the delta
                AddProbe(probes, rule, "violation_single_inv",
                    new OptimizerData { Model = "H1300", MaxStringLengthDelta = 5 },
                    new List<InvSpec>
                    {
                        new InvSpec('A', 1, new List<(char, int[])>
                        {
                            ('A', new[] { 8, 15 }),     // diff=7
                        }),
                    });

                // Probe 9: two MPPTs in one inverter
                AddProbe(probes, rule, "violation_multi_mppt",
                    new OptimizerData { Model = "H1300", MaxStringLengthDelta = 5 },
                    new List<InvSpec>
                    {
                        new InvSpec('A', 1, new List<(char, int[])>
                        {
                            ('A', new[] { 10, 11 }),    // diff=1
                            ('B', new[] { 20 }),        // single string
                        }),
                    });

                // Probe 10: multi-inverter, one bad inverter
                AddProbe(probes, rule, "multi_inv_one_bad",
                    new OptimizerData { Model = "H1300", MaxStringLengthDelta = 5 },
                    new List<InvSpec>
                    {
                        new InvSpec('A', 1, new List<(char, int[])>
                        {
                            ('A', new[] { 12, 14 }),    // diff=2
                        }),
                        new InvSpec('B', 2, new List<(char, int[])>
                        {
                            ('A', new[] { 6, 15 }),     // diff=9
                        }),
                    });

                // Probe 11: multi-inverter, BOTH bad
                AddProbe(probes, rule, "multi_inv_both_bad",
                    new OptimizerData { Model = "H1300", MaxStringLengthDelta = 5 },
                    new List<InvSpec>
                    {
                        new InvSpec('A', 1, new List<(char, int[])>
                        {
                            ('A', new[] { 8, 16 }),    // diff=8
                        }),
                        new InvSpec('A', 2, new List<(char, int[])>
                        {
                            ('A', new[] { 9, 17 }),    // diff=8
                        }),
                    });

                // Serialize
                string outJson = Newtonsoft.Json.JsonConvert.SerializeObject(probes, Newtonsoft.Json.Formatting.Indented);
                // If TEMP is not set, GetEnvironmentVariable returns null and Path.Combine throws
                // ArgumentNullException, which the catch reports.
                string outPath = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafstrdelta_probes.json");
                // WriteAllText replaces any earlier leafstrdelta_probes.json.
                File.WriteAllText(outPath, outJson);

                if (ed != null)
                {
                    // The count is read after all AddProbe calls have returned, so on this path it
                    // is 11.
                    ed.WriteMessage("\nLEAFSTRDELTADEMO: emitted " + probes.Count +
                        " StringLengthDeltaRule.Evaluate probes to " + outPath);
                    // These invariant labels are printed text only; this command checks none of
                    // them.
                    ed.WriteMessage("\n  Invariants: I1 count / I2-I12 per-probe / I13 Warning-prefix / I14 py-reimpl byte-exact.");
                }
            }
            catch (System.Exception ex)
            {
                if (ed != null)
                {
                    // Only the exception message is printed, and the probes evaluated before the
                    // failure are lost with it.
                    ed.WriteMessage("\nLEAFSTRDELTADEMO error: " + ex.Message);
                }
            }
        }

        // ================================================================
        // PROBE HELPERS
        // ================================================================
        private sealed class InvSpec
        {
            /// <summary>
            /// Copied to InverterSummary.TypeKey and emitted under type_key as a one-character
            /// string.
            /// </summary>
            public char TypeKey;
            /// <summary>
            /// Copied to InverterSummary.InverterNumber; in probe 11 both specs share TypeKey 'A',
            /// so only this number, 1 or 2, keeps the two inverters distinct.
            /// </summary>
            public int InverterNumber;
            /// <summary>
            /// Ordered MPPT entries, each a character key with its values; for example, probe 9
            /// holds ('A', {10, 11}) followed by ('B', {20}).
            /// </summary>
            public List<(char MpptChar, int[] OpVoltages)> StringsByMppt;
            /// <summary>
            /// Stores the given list by reference; AddProbe copies each value array before handing
            /// it to the snapshot.
            /// </summary>
            public InvSpec(char typeKey, int invNumber,
                List<(char, int[])> strings)
            {
                TypeKey = typeKey;
                InverterNumber = invNumber;
                StringsByMppt = strings;
            }
        }

        /// <summary>
        /// Builds one snapshot from the optimizer and inverter specs, runs the rule, and appends a
        /// probe holding the input as specified plus every result field. invs must not be null;
        /// only optimizer may be null, and it then goes into both the snapshot and the JSON as
        /// null.
        /// </summary>
        private static void AddProbe(
            List<object> probes,
            StringLengthDeltaRule rule,
            string name,
            OptimizerData optimizer,
            List<InvSpec> invs)
        {
            // Build a fresh in-memory snapshot — no DWG I/O
            var snap = new DesignSnapshot();
            // Assigned as given, including null for probe 1, so the rule sees exactly the
            // optimizer under test.
            snap.Optimizer = optimizer;

            // Walks the specs in list order; probes 1 to 4 pass an empty list, so their snapshots
            // have no inverter summaries.
            for (int i = 0; i < invs.Count; i++)
            {
                var inv = invs[i];
                // One summary per spec in spec order; probe 10 therefore produces summaries for
                // inverter 1 and then inverter 2.
                var summary = new InverterSummary
                {
                    InverterNumber = inv.InverterNumber,
                    TypeKey        = inv.TypeKey,
                };
                // Each MPPT entry becomes one key of the summary; probe 5 yields key 'A' with the
                // single value 10.
                for (int j = 0; j < inv.StringsByMppt.Count; j++)
                {
                    var p = inv.StringsByMppt[j];
                    // new List<int> copies the array, so the rule works on its own list and the
                    // op_voltages written later come from the untouched spec array; the indexer
                    // also needs StringsByMppt to exist once the summary is constructed.
                    summary.StringsByMppt[p.MpptChar] = new List<int>(p.OpVoltages);
                }
                snap.InverterSummaries.Add(summary);
            }

            // The returned list's Count is read directly, so a null return would throw and end the
            // command in the catch; for probe 7, values 10 and 15 differ by exactly 5, which
            // equals MaxStringLengthDelta 5, and whatever comes back is recorded as is.
            List<GuardrailResult> results = rule.Evaluate(snap);

            // Serialize invs for JSON
            var invsOut = new List<object>();
            // Rebuilds the input from the specs rather than from the snapshot, so the JSON lists
            // each MPPT entry in the order it was written.
            for (int i = 0; i < invs.Count; i++)
            {
                var inv = invs[i];
                var stringsOut = new List<object>();
                for (int j = 0; j < inv.StringsByMppt.Count; j++)
                {
                    var p = inv.StringsByMppt[j];
                    // op_voltages is the spec's array as given; in probe 8 it is [8, 15], whose
                    // difference of 7 is above MaxStringLengthDelta 5.
                    stringsOut.Add(new
                    {
                        mppt_char     = p.MpptChar.ToString(),
                        op_voltages   = p.OpVoltages,
                    });
                }
                invsOut.Add(new
                {
                    type_key       = inv.TypeKey.ToString(),
                    inv_number     = inv.InverterNumber,
                    strings_by_mppt = stringsOut,
                });
            }

            var resultsOut = new List<object>();
            for (int i = 0; i < results.Count; i++)
            {
                var r = results[i];
                // Each GuardrailResult field read here is copied one to one, with Severity in its
                // ToString form, and the list keeps the order Evaluate returned.
                resultsOut.Add(new
                {
                    severity          = r.Severity.ToString(),
                    description       = r.Description,
                    current_value     = r.CurrentValue,
                    limit_value       = r.LimitValue,
                    quick_fix         = r.QuickFix,
                    source_ref        = r.SourceRef,
                    rule_id           = r.RuleId,
                    rule_title        = r.RuleTitle,
                    category          = r.Category,
                    nec_citation      = r.NecCitation,
                    affected_objects  = r.AffectedObjects,
                });
            }

            // optimizer is written as null for probe 1 and otherwise as model and
            // max_string_length_delta, for example 0 for probe 2 and -1 for probe 3.
            probes.Add(new
            {
                name     = name,
                input    = new
                {
                    optimizer = (optimizer == null) ? null : new
                    {
                        model                 = optimizer.Model,
                        max_string_length_delta = optimizer.MaxStringLengthDelta,
                    },
                    inverters = invsOut,
                },
                results   = resultsOut,
            });
        }
    }
}
