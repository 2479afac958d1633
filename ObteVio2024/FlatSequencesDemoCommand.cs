/*
 * Registers the LEAFFLATSEQUENCESDEMO command. It exercises GridSplitter.ExpandFlatSequences and
 * GridSplitter.SizesToFlatSequences on eleven fixed inputs and writes the results as indented JSON
 * in the TEMP folder. Each case passes a flat list, a sizes list, or neither to AddProbe. AddProbe
 * runs both conversions on every call, expands the sizes result back when sizes were given, and
 * appends all inputs and outputs to a shared list. The list is then serialized, written to a fixed
 * file name, and summarized on the command line when an editor exists.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Newtonsoft.Json;
using Leaf.Branch.Utilities;

namespace ObteVio
{
    /// <summary>
    /// `LEAFFLATSEQUENCESDEMO`. Companion demo for the
    /// <see cref="Leaf.Branch.Utilities.GridSplitter.ExpandFlatSequences"/> +
    /// <see cref="Leaf.Branch.Utilities.GridSplitter.SizesToFlatSequences"/>
    /// codec leaves. Emits a small probe table to a JSON file in %TEMP%
    /// covering both directions; for probes with a sizes input, the
    /// sizes output is also expanded back.
    ///
    /// Probe table covers:
    /// <list type="bullet">
    ///   <item>null_flat (null input)</item>
    ///   <item>empty_flat (empty list)</item>
    ///   <item>too_short_flat (Count=3 input)</item>
    ///   <item>standard_expand (Count=4)</item>
    ///   <item>zero_first_q (third value 0)</item>
    ///   <item>zero_second_q (fourth value 0)</item>
    ///   <item>null_sizes (null sizes input)</item>
    ///   <item>empty_sizes (empty sizes list)</item>
    ///   <item>single_group (one run of 10)</item>
    ///   <item>two_groups_roundtrip (two runs)</item>
    ///   <item>three_groups_lossy (repeating sizes)</item>
    /// </list>
    /// </summary>
    public class FlatSequencesDemoCommand
    {
        [CommandMethod("LEAFFLATSEQUENCESDEMO")]
        public void LeafFlatSequencesDemoCommand()
        {
            // MdiActiveDocument is null with no open drawing, and the null-conditional then leaves
            // editor null.
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            var editor = doc?.Editor;

            // One try wraps every probe and the write, so an exception from either conversion
            // aborts the whole table.
            try
            {
                // Each case fills only one of the two inputs and passes null for the other.
                // null_flat and null_sizes both pass null for both, so their records differ only
                // in name.
                var probes = new List<object>();

                // -- null_flat ─────────────────────────────────────────────
                AddProbe(probes, "null_flat", null, null);

                // -- empty_flat ────────────────────────────────────────────
                AddProbe(probes, "empty_flat",
                    new List<int>(), null);

                // -- too_short_flat ────────────────────────────────────────
                AddProbe(probes, "too_short_flat",
                    new List<int> { 12, 11, 3 }, null);

                // -- standard_expand ───────────────────────────────────────
                AddProbe(probes, "standard_expand",
                    new List<int> { 12, 11, 3, 2 }, null);

                // -- zero_first_q ──────────────────────────────────────────
                AddProbe(probes, "zero_first_q",
                    new List<int> { 12, 11, 0, 3 }, null);

                // -- zero_second_q ─────────────────────────────────────────
                AddProbe(probes, "zero_second_q",
                    new List<int> { 12, 11, 5, 0 }, null);

                // -- null_sizes ────────────────────────────────────────────
                AddProbe(probes, "null_sizes", null, null);

                // -- empty_sizes ───────────────────────────────────────────
                AddProbe(probes, "empty_sizes", null,
                    new List<int>());

                // -- single_group ──────────────────────────────────────────
                AddProbe(probes, "single_group", null,
                    new List<int> { 10, 10, 10 });

                // -- two_groups_roundtrip ──────────────────────────────────
                AddProbe(probes, "two_groups_roundtrip", null,
                    new List<int> { 12, 12, 12, 11, 11 });

                // -- three_groups_lossy ────────────────────────────────────
                AddProbe(probes, "three_groups_lossy", null,
                    new List<int> { 13, 12, 11, 13, 12, 11 });

                // Null inputs and null outputs appear as JSON null, so the nulls are visible in
                // the file.
                string json = JsonConvert.SerializeObject(
                    probes, Formatting.Indented);
                // The file name is fixed, so each run overwrites the previous output.
                string path = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafflatsequences_probes.json");
                File.WriteAllText(path, json);

                if (editor != null)
                {
                    // The doubled braces print a literal
                    // {ExpandFlatSequences,SizesToFlatSequences} after GridSplitter.
                    editor.WriteMessage($"\nLEAFFLATSEQUENCESDEMO: emitted " +
                        $"{probes.Count} GridSplitter.{{ExpandFlatSequences"
                        + $",SizesToFlatSequences}} probes to {path}");
                    // Invariant names are printed only; none are checked here.
                    editor.WriteMessage($"\n  Invariants: " +
                        $"I1 int / I2 null_flat / I3 empty_flat / I4 too_short / " +
                        $"I5 standard / I6 zero_first_q / I7 zero_second_q / " +
                        $"I8 null_sizes / I9 empty_sizes / I10 single_group / " +
                        $"I11 two_groups_roundtrip / I12 three_groups_lossy / " +
                        $"I13 length_formula / I14 py-reimpl byte-exact (both codecs).");
                }
            }
            catch (Exception ex)
            {
                // With a null editor the error is dropped with no message.
                if (editor != null)
                {
                    editor.WriteMessage($"\nLEAFFLATSEQUENCESDEMO error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Records one case. Both conversions run on every call, so each record also captures how
        /// the other conversion handles its null input.
        /// </summary>
        private static void AddProbe(
            List<object> probes, string name,
            List<int> flatInput, List<int> sizesInput)
        {
            // Called even when flatInput is null, which is how the null_flat case reaches this
            // conversion.
            var flat_output = GridSplitter.ExpandFlatSequences(flatInput);
            // Likewise called even when sizesInput is null. Its output feeds the reverse expansion
            // below, so ExpandFlatSequences(SizesToFlatSequences(s)) can be compared with s in the
            // JSON.
            var sizes_output = GridSplitter.SizesToFlatSequences(sizesInput);
            // Expand the sizes output back, only when a sizes input was given.
            var sizes_output_reverse = sizesInput == null
                ? null
                : GridSplitter.ExpandFlatSequences(sizes_output);

            // Keys are spelled out to match the local names. probe_name and name hold the same
            // string.
            probes.Add(new
            {
                probe_name = name,
                name = name,
                flat_input = flatInput,
                sizes_input = sizesInput,
                flat_output = flat_output,
                sizes_output = sizes_output,
                sizes_output_reverse = sizes_output_reverse,
            });
        }
    }
}
