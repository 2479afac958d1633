/*
 * Registers the LEAFSTRPARTDEMO command, which runs eleven hand-built string layouts through
 * StringPartitioner.Partition and writes the results as indented JSON to leafstrpart_probes.json
 * in the TEMP folder. Layouts are described as small StringSpec records built with MakeRow and
 * Concat. AddProbe turns each layout into StringSummary inputs with zeroed geometry and applies
 * that probe's target, min and max. It then projects every resulting CombinerGroup to its L2
 * number, last row index and string numbers. Probes are appended in call order, so the JSON list
 * keeps that order, and any exception is reported to the editor instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using ObteVio.CombinerPlacement;

namespace ObteVio
{
    /// <summary>
    /// Writes probes for the combiner-placement
    /// <see cref="StringPartitioner"/>.
    ///
    /// Each probe emits a list of StringSummary inputs (metadata only),
    /// the (TargetInputs, MinInputs, MaxInputs) options, and the partition
    /// result projected to (L2Number, LastRowIndex, [StringNumber...]) per
    /// CombinerGroup.
    /// </summary>
    public class StrPartDemoCommand
    {
        [CommandMethod("LEAFSTRPARTDEMO")]
        public void LeafStrPartDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // With no active document, doc and ed are null: every message is skipped, but the
            // probes still run and the file is still written.
            Editor ed = doc?.Editor;
            try
            {
                // Holds one anonymous object per AddProbe call, in call order.
                var probes = new List<object>();

                // Zero specs, so Partition receives an empty summary list.
                AddProbe(probes, "empty",
                    Array.Empty<StringSpec>(),
                    target: 16, min: 8, max: 24);

                AddProbe(probes, "single_below_min",
                    new[] { new StringSpec(1, 100, 0, 0) },
                    target: 16, min: 2, max: 24);

                // Strings 200–219 in row 0, columns 0–19: twenty strings, above the target of 16
                // but within the max of 24.
                AddProbe(probes, "single_l2_merge_back",
                    MakeRow(1, 0, 20, 200),
                    target: 16, min: 8, max: 24);

                // Strings 300–317, eighteen in one row, which exceeds the MaxInputs of 17.
                AddProbe(probes, "single_l2_pull_back",
                    MakeRow(1, 0, 18, 300),
                    target: 16, min: 8, max: 17);

                // Seventeen strings (400–416), one more than the target of 16.
                AddProbe(probes, "exact_target_plus_tiny",
                    MakeRow(1, 0, 17, 400),
                    target: 16, min: 8, max: 24);

                // Two rows of six on L2 1 (500–505 in row 0, 510–515 in row 1): twelve in total,
                // and each row meets the min of 5.
                AddProbe(probes, "row_switch_trigger",
                    Concat(MakeRow(1, 0, 6, 500), MakeRow(1, 1, 6, 510)),
                    target: 16, min: 5, max: 24);

                // Two rows of four (600–603, 610–613): eight in total, but each row is below the
                // min of 5.
                AddProbe(probes, "row_switch_bypass_under",
                    Concat(MakeRow(1, 0, 4, 600), MakeRow(1, 1, 4, 610)),
                    target: 16, min: 5, max: 24);

                // L2 2 is listed before L2 1, so input order runs against L2 number order.
                AddProbe(probes, "multi_l2_order",
                    Concat(
                        MakeRow(2, 0, 5, 720),
                        MakeRow(1, 0, 4, 700)),
                    target: 16, min: 2, max: 24);

                // Nulls sit at positions 1, 3 and 5; AddProbe passes them through as nulls in both
                // the summaries and the recorded Inputs.
                AddProbe(probes, "null_entries_skipped",
                    new StringSpec[]
                    {
                        new StringSpec(1, 800, 0, 0),
                        null,
                        new StringSpec(1, 801, 0, 1),
                        null,
                        new StringSpec(1, 802, 0, 2),
                        null,
                    },
                    target: 16, min: 2, max: 24);

                // Specs are out of row and column order: row 0 holds columns 0, 2 and 5, and row 1
                // holds columns 0 and 1. String numbers 900–904 do not follow position.
                AddProbe(probes, "jumbled_sort",
                    new[]
                    {
                        new StringSpec(1, 903, 1, 0),
                        new StringSpec(1, 901, 0, 2),
                        new StringSpec(1, 902, 0, 5),
                        new StringSpec(1, 900, 0, 0),
                        new StringSpec(1, 904, 1, 1),
                    },
                    target: 16, min: 2, max: 24);

                // Two rows of eight (1000–1007, 1010–1017), sixteen in total, which equals the
                // target.
                AddProbe(probes, "two_row_even_split",
                    Concat(
                        MakeRow(1, 0, 8, 1000),
                        MakeRow(1, 1, 8, 1010)),
                    target: 16, min: 4, max: 24);

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // If TEMP is unset, Path.Combine gets null and throws, and the catch below reports
                // it.
                string outPath = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafstrpart_probes.json");
                File.WriteAllText(outPath, json);
                ed?.WriteMessage(
                    "\nLEAFSTRPARTDEMO: emitted "
                    + probes.Count + " StringPartitioner.Partition probes to " + outPath);
                // These invariant labels are only printed; nothing in this command checks them.
                ed?.WriteMessage(
                    "\n  Invariants: I1 count / I2-I12 per-probe / I13 nonempty-and-maxinputs / I14 string-set conservation.");
            }
            catch (System.Exception ex)
            {
                // If Partition or serialisation throws, no file is written, because WriteAllText
                // comes last.
                ed?.WriteMessage("\nLEAFSTRPARTDEMO error: " + ex.Message);
            }
        }

        // ---------------- helpers ----------------

        private sealed class StringSpec
        {
            public int L2Number;
            public int StringNumber;
            public int RowIndex;
            /// <summary>
            /// Copied into both ColIndexMin and ColIndexMax of the summary, so each string spans a
            /// single column.
            /// </summary>
            public int ColIndexMin;

            public StringSpec(int l2, int sn, int row, int col)
            {
                L2Number = l2;
                StringNumber = sn;
                RowIndex = row;
                ColIndexMin = col;
            }
        }

        /// <summary>
        /// Builds count strings numbered baseSn to baseSn+count-1 in columns 0 to count-1. For
        /// example, MakeRow(1, 1, 6, 510) gives 510–515 in row 1, columns 0–5.
        /// </summary>
        private static StringSpec[] MakeRow(int l2, int row, int count, int baseSn)
        {
            var arr = new StringSpec[count];
            for (int i = 0; i < count; i++)
                arr[i] = new StringSpec(l2, baseSn + i, row, i);
            return arr;
        }

        /// <summary>
        /// Flattens the arrays in argument order, keeping nulls and duplicates.
        /// </summary>
        private static StringSpec[] Concat(params StringSpec[][] parts)
        {
            // The first pass sizes the result so that the copy loop fills it exactly.
            int total = 0;
            for (int i = 0; i < parts.Length; i++) total += parts[i].Length;
            var arr = new StringSpec[total];
            int k = 0;
            for (int i = 0; i < parts.Length; i++)
                for (int j = 0; j < parts[i].Length; j++)
                    arr[k++] = parts[i][j];
            return arr;
        }

        /// <summary>
        /// Converts specs to summaries, partitions them with the given options, and appends a
        /// record of inputs, options and groups to probes.
        /// </summary>
        private static void AddProbe(
            List<object> probes, string name, StringSpec[] specs,
            int target, int min, int max)
        {
            // summaries and specInputs grow in step, so index i in each refers to the same spec.
            var summaries = new List<StringSummary>();
            var specInputs = new List<object>();
            for (int i = 0; i < specs.Length; i++)
            {
                StringSpec ss = specs[i];
                // A null spec stays null in both lists instead of being dropped, so Partition sees
                // the null itself.
                if (ss == null)
                {
                    summaries.Add(null);
                    specInputs.Add(null);
                    continue;
                }
                // Geometry is neutral: no panels, all points at the origin, and angle 0. Only the
                // four metadata fields vary.
                summaries.Add(new StringSummary
                {
                    L2Number = ss.L2Number,
                    StringNumber = ss.StringNumber,
                    RowIndex = ss.RowIndex,
                    ColIndexMin = ss.ColIndexMin,
                    ColIndexMax = ss.ColIndexMin,
                    Panels = new System.Collections.Generic.List<PanelInputXY>(),
                    EndpointA = new XY(0.0, 0.0),
                    EndpointB = new XY(0.0, 0.0),
                    Centroid = new XY(0.0, 0.0),
                    RowAngleRad = 0.0,
                });
                // Records only the fields set from the spec; the zeroed geometry is not written to
                // the JSON.
                specInputs.Add(new
                {
                    L2Number = ss.L2Number,
                    StringNumber = ss.StringNumber,
                    RowIndex = ss.RowIndex,
                    ColIndexMin = ss.ColIndexMin,
                });
            }
            // Starts from the defaults and overrides three values; every other option keeps its
            // default.
            CombinerPlacementOptions opts =
                CombinerPlacementOptions.CreateDefault();
            opts.TargetInputs = target;
            opts.MinInputs = min;
            opts.MaxInputs = max;

            IReadOnlyList<CombinerGroup> groups =
                StringPartitioner.Partition(summaries, opts);

            var groupSummary = new List<object>();
            for (int i = 0; i < groups.Count; i++)
            {
                CombinerGroup g = groups[i];
                var sns = new List<int>(g.Strings.Count);
                for (int j = 0; j < g.Strings.Count; j++)
                    sns.Add(g.Strings[j].StringNumber);
                groupSummary.Add(new
                {
                    L2Number = g.L2Number,
                    LastRowIndex = g.LastRowIndex,
                    StringIds = sns,
                });
            }

            // Options echoes the method's arguments rather than reading them back from opts.
            probes.Add(new
            {
                Name = name,
                Inputs = specInputs,
                Options = new { TargetInputs = target, MinInputs = min, MaxInputs = max },
                Groups = groupSummary,
            });
        }
    }
}
