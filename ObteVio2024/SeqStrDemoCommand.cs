/*
 * Feeds a fixed set of integer lists to MatrixJson.SequenceString and writes each list, with the
 * string it produced, to an indented JSON file in TEMP. AddProbe wraps each list in a new
 * MatrixJson, calls SequenceString once and records both input and output. The command then
 * serializes all records, writes the file and reports the count and path on the editor. Any
 * exception is caught and only its message is reported.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Probe seam for <see cref="MatrixJson.SequenceString"/>.
    /// Read-only. Emits JSON probes to <c>env::TEMP + \leafseqstr_probes.json</c>.
    /// </summary>
    public class SeqStrDemoCommand
    {
        [CommandMethod("LEAFSEQSTRDEMO")]
        public void LeafSeqStrDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Null-conditional: without an active document nothing is reported, but the file is
            // still written.
            Editor ed = doc?.Editor;

            try
            {
                var probes = new List<object>();

                // I1: empty list
                AddProbe(probes, "empty", new List<int>());

                // I2: single
                AddProbe(probes, "single", new List<int> { 7 });

                // I3: two
                AddProbe(probes, "two", new List<int> { 6, 5 });

                // I4: three
                AddProbe(probes, "three", new List<int> { 6, 6, 5 });

                // I5: zero element (boundary of int case)
                AddProbe(probes, "zero", new List<int> { 0 });

                // I6: zero + non-zero
                AddProbe(probes, "zeros_and_values", new List<int> { 0, 5, 0, 3 });

                // I7: negative
                AddProbe(probes, "negative", new List<int> { -1, -2 });

                // I8: large number
                AddProbe(probes, "large_number", new List<int> { 1_000_000 });

                // I9: mixed length
                AddProbe(probes, "many", new List<int> { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 });

                // I10: max int boundary
                AddProbe(probes, "max_int", new List<int> { int.MaxValue });

                // I11: min int boundary
                AddProbe(probes, "min_int", new List<int> { int.MinValue });

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // Path.Combine throws on a null argument, so an unset TEMP lands in the catch
                // below and no file is written.
                string path = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafseqstr_probes.json");
                File.WriteAllText(path, json);

                if (ed != null)
                {
                    ed.WriteMessage($"\nLEAFSEQSTRDEMO: emitted {probes.Count} MatrixJson.SequenceString probes to {path}");
                    // These labels describe checks on the written file; this command evaluates
                    // none of them.
                    ed.WriteMessage("\n  Invariants: I1 count / I2 empty / I3 single / I4 two / I5 three / I6 zero / I7 zeros-and-values / I8 negative / I9 large-number / I10 many / I11 max-int / I12 min-int / I13 round-trip split / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null)
                    ed.WriteMessage($"\nLEAFSEQSTRDEMO error: {ex.Message}");
            }
        }

        /// <summary>
        /// The list is not copied: Sequences and input_sequences refer to the same instance, which
        /// is serialized only after all probes run.
        /// </summary>
        private static void AddProbe(List<object> probes, string name, List<int> sequences)
        {
            var mj = new MatrixJson { Sequences = sequences };
            string actual = mj.SequenceString();

            // tag repeats name. expected_string is the method's own output, so the file records
            // current behaviour rather than an independent expectation.
            probes.Add(new
            {
                name,
                tag = name,
                input_sequences = sequences,
                expected_string = actual,
            });
        }
    }
}
