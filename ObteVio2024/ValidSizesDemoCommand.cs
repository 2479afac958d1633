/*
 * Registers an AutoCAD command that feeds a fixed set of integer lists to
 * RegionCarvingSplitter.GetValidStringSizes. It records each input list beside the returned value,
 * serializes the records as indented JSON into the TEMP folder, and prints the file path and a
 * list of invariant labels.
 */
#nullable disable
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Leaf.Branch.Utilities;
using ObteVio;
using Newtonsoft.Json;
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;

namespace ObteVio
{
    /// <summary>
    /// Diagnostic command that runs RegionCarvingSplitter.GetValidStringSizes
    /// over 11 fixed probes (null, empty, short, both lengths valid, one length
    /// valid, duplicate lengths, zero lengths, mixed, extra trailing values and
    /// descending order) and writes the results as JSON to %TEMP%.
    /// </summary>
    public class ValidSizesDemoCommand
    {
        /// <summary>
        /// Command name typed at the AutoCAD prompt.
        /// </summary>
        [CommandMethod("LEAFVALIDSIZESDEMO")]
        public void LeafValidSizesDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active document the editor is null, and the ?. calls skip every message
            // while the probes still run.
            Editor ed = doc?.Editor;
            try
            {
                var probes = new List<object>();

                void AddProbe(string name, List<int> flatSequences)
                {
                    // The input is copied before the call, so the JSON shows the list as it was
                    // given even if GetValidStringSizes changes it. A null input stays null.
                    var inputCopy = flatSequences == null ? null : new List<int>(flatSequences);
                    var result = RegionCarvingSplitter.GetValidStringSizes(flatSequences);
                    // Anonymous property names become the JSON keys as written, so in_ and out_
                    // keep their underscores. Both name and input hold the probe name.
                    probes.Add(new
                    {
                        name = name,
                        input = name,
                        in_ = inputCopy,
                        out_ = result,
                    });
                }

                // Probe order is the output order. The inputs include null, an empty list, a
                // three-element list, lists with zeros or repeated values, a longer list and an
                // unsorted list.
                AddProbe("null_input", null);
                AddProbe("empty_list", new List<int>());
                AddProbe("short_list_3", new List<int> { 10, 8, 2 });
                AddProbe("valid_both", new List<int> { 10, 8, 2, 3 });
                AddProbe("valid_len1_only", new List<int> { 10, 8, 2, 0 });
                AddProbe("valid_len2_only", new List<int> { 10, 8, 0, 3 });
                AddProbe("same_length_dedup", new List<int> { 10, 10, 2, 3 });
                AddProbe("zero_lengths", new List<int> { 0, 0, 2, 3 });
                AddProbe("mixed_zero_len", new List<int> { 10, 0, 2, 3 });
                AddProbe("extra_trailing", new List<int> { 10, 8, 2, 3, 99, 99 });
                AddProbe("descending_check", new List<int> { 5, 20, 3, 2 });

                var json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // If TEMP is unset, Path.Combine throws, and the catch reports the message instead
                // of writing a file.
                var outPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafvalidsizes_probes.json");
                File.WriteAllText(outPath, json);
                ed?.WriteMessage($"\nLEAFVALIDSIZESDEMO: emitted {probes.Count} " +
                    "RegionCarvingSplitter.GetValidStringSizes probes to " + outPath);
                // The invariant labels are printed only; nothing in this method checks them.
                ed?.WriteMessage("\n  Invariants: I1 type/shape / I2 null / I3 empty / " +
                    "I4 short / I5 both / I6 len1_only / I7 len2_only / I8 dedup / " +
                    "I9 zero_lengths / I10 mixed / I11 extras / I12 desc_sort / " +
                    "I13 extras-dropped / I14 py-reimpl byte-exact.");
            }
            catch (Exception ex)
            {
                // Any exception from a probe, from serialization or from the file write ends the
                // run here, so no partial file is produced by the probes that follow.
                ed?.WriteMessage("\nLEAFVALIDSIZESDEMO error: " + ex.Message);
            }
        }
    }
}
