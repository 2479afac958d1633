using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio.PaletteHarness;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// LEAFSCENARIOPREFIXDEMO — runtime probe for ScenarioPrefixBuilder.
    ///
    /// Emits a JSON dump of <see cref="ScenarioPrefixBuilder.Build"/> over a
    /// matrix of inputs covering all 14 I-invariants, written to the TEMP
    /// folder so a re-implementation can assert byte-exact equality.
    /// </summary>
    public class ScenarioPrefixDemoCommand
    {
        /// <summary>
        /// Probe command: writes ScenarioPrefixBuilder.Build results for fixed inputs to TEMP so
        /// another implementation can compare its output against them.
        /// </summary>
        [CommandMethod("LEAFSCENARIOPREFIXDEMO")]
        public void LeafScenarioPrefixDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // With no active document the probes are still written; only the messages are skipped.
            Editor ed = doc != null ? doc.Editor : null;

            try
            {
                var probes = new List<object>();

                // I1 / I2 / I3 / I4 / I5 / I6 / I9 / I11 / I12 / I13
                AddProbe(probes, "null_input", "null_input", null);
                AddProbe(probes, "empty_string", "empty_string", "");
                AddProbe(probes, "punctuation_only", "punctuation_only", "!@#$%");
                AddProbe(probes, "letters_mixed_case", "letters_mixed_case", "AbCdEf");
                AddProbe(probes, "digits_only", "digits_only", "1234567890");
                AddProbe(probes, "underscore_hyphen", "underscore_hyphen", "a_b-c_d");

                // I7 — spaces stripped (NOT converted to underscore)
                AddProbe(probes, "spaces_stripped", "spaces_stripped", "a b c d e f");

                // I8 — non-ASCII stripped
                AddProbe(probes, "non_ascii_stripped", "non_ascii_stripped", "abcé");

                // I9 — exact-16 boundary as-is
                AddProbe(probes, "length_exactly_16", "length_exactly_16",
                    "abcdefghij0123AB");

                // I10 / I12 / I14 — truncated + hashed long-name path
                // 17 chars: SafeName has 16 alnum-only chars; hash byte is the
                // FNV-1a hash of the ORIGINAL 17-char input.
                AddProbe(probes, "length_17_truncated", "length_17_truncated",
                    "abcdefghij0123ABC");

                // I11 — different long names ⇒ different prefixes
                AddProbe(probes, "different_long", "different_long",
                    "zyxwvutsrq9876ZYX");

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);

                // If TEMP is unset, Path.Combine throws and the catch reports the error.
                string path = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafscenarioprefix_probes.json");
                // Overwrites any earlier dump at the same path.
                File.WriteAllText(path, json);

                if (ed != null)
                {
                    ed.WriteMessage(
                        "\nLEAFSCENARIOPREFIXDEMO: emitted " + probes.Count +
                        " ScenarioPrefixBuilder.Build probes to " + path);
                    // This invariant list is printed text only and is not checked here.
                    ed.WriteMessage(
                        "\n  Invariants: I1 null / I2 empty / I3 punctuation-only / " +
                        "I4 letters / I5 digits / I6 underscore+hyphen / I7 spaces stripped / " +
                        "I8 non-ASCII stripped / I9 length=16 as-is / I10 length>16 + FNV-1a / " +
                        "I11 different names different hash / I12 length<=16 / " +
                        "I13 safe-char regex / I14 py-reimpl byte-exact.");
                }
            }
            catch (System.Exception ex)
            {
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFSCENARIOPREFIXDEMO error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Build one probe anonymous record. JSON Formatting.Indented + JsonConvert
        /// produces stable key insertion order.
        /// </summary>
        private static void AddProbe(List<object> probes, string name, string tag, string input)
        {
            string output = ScenarioPrefixBuilder.Build(input);
            // Anonymous-type properties serialize in declaration order, which keeps the key order
            // stable across runs.
            probes.Add(new { name = name, tag = tag, input = input, output = output });
        }
    }
}
