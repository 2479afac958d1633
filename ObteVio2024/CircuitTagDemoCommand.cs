using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;

using Autodesk.AutoCAD.Runtime;

using ObteVio;

using Newtonsoft.Json;

namespace ObteVio
{
    // Parity probe for CircuitTagParser.Parse. Mirrors the dumped
    // JSON shape consumed by scripts/leaf-geometry/port_verify_circuit_tag_parser.py.
    // Only exception type names (not parser internals) are serialized —
    // circuit-tag parsing is string -> tuple, no internal state crosses.

    public class CircuitTagDemoCommand
    {
        /// <summary>
        /// Runs CircuitTagParser.Parse through both overloads over fixed tag strings and writes
        /// results, or the exception type, to a JSON file under TEMP.
        /// </summary>
        [CommandMethod("LEAFCIRCUITTAGDEMO")]
        public void LeafCircuitTagDemoCommand()
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc
                = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Autodesk.AutoCAD.EditorInput.Editor ed = doc != null ? doc.Editor : null;

            try
            {
                List<object> probes = new List<object>();

                // I1 null input
                AddProbe(probes, "null_input_throws", "null_input_throws", null);

                // I2 empty string
                AddProbe(probes, "empty_string", "empty_string", "");

                // I3 no slash
                AddProbe(probes, "no_slash", "no_slash", "A1B2C3");

                // I4 B type prefix uppercase
                AddProbe(probes, "type_prefix_uppercase", "type_prefix_uppercase", "B5/10a");

                // I5 lowercase type prefix
                AddProbe(probes, "type_prefix_lowercase_ignored", "type_prefix_lowercase_ignored", "b5/10a");

                // I6 '+' prefix is not a letter
                AddProbe(probes, "legacy_plus_no_type", "legacy_plus_no_type", "+33/12a");

                // I7 '/' at position 0
                AddProbe(probes, "slash_at_start", "slash_at_start", "/99x");

                // I8 '/' at end (last char)
                AddProbe(probes, "slash_at_end", "slash_at_end", "A1/");

                // I9 digit-run followed by non-digits after '/'
                AddProbe(probes, "digit_stop_at_alpha", "digit_stop_at_alpha", "B2/7x9y");

                // I10 Int32.MaxValue boundary
                AddProbe(probes, "max_int32", "max_int32", "A1/2147483647");

                // I11 Int32 overflow
                AddProbe(probes, "int32_overflow", "int32_overflow", "A1/9999999999");

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string probePath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafcircuittag_probes.json");
                File.WriteAllText(probePath, json);
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFCIRCUITTAGDEMO: emitted " + probes.Count + " CircuitTagParser.Parse probes to " + probePath);
                    ed.WriteMessage("\n  Invariants: I1 null throws / I2 empty / I3 no-slash / I4 uppercase type / "
                                    + "I5 lowercase type IGNORED / I6 non-alpha prefix / I7 slash-at-start / I8 slash-at-end / "
                                    + "I9 digit stops at non-digit / I10 Int32.MaxValue / I11 overflow -> -1 / "
                                    + "I12 default typeKey 'A' / I13 single-arg overload matches / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null) ed.WriteMessage("\nLEAFCIRCUITTAGDEMO error: " + ex.Message);
            }
        }

        // Probe runner — calls both Parse overloads and captures the exception
        // type name when parsing throws.
        private static void AddProbe(List<object> probes, string name, string tag, string input)
        {
            // Each value starts from a fixed default, so the dump is stable even for members left
            // unset.
            bool threw = false;
            int index = 0;
            // Starts as 'A' so the recorded TypeChar has a value even when the parser throws; the
            // out overload otherwise sets it.
            char type = 'A';
            int singleIndex = 0;
            string exName = null;

            try
            {
                index = CircuitTagParser.Parse(input, out type);
                // If the first overload throws, this one never runs, so a throwing case records
                // nothing about the single-argument overload.
                singleIndex = CircuitTagParser.Parse(input);
            }
            catch (Exception ex)
            {
                threw = true;
                // Only the type name is kept, so a change to the message text does not alter the
                // dump.
                exName = ex.GetType().Name;
            }

            probes.Add(new
            {
                Name = name,
                Tag = tag,
                Input = input,
                Threw = threw,
                ExceptionType = exName,
                Index = !threw ? (int?)index : null,
                TypeChar = threw ? null : type.ToString(),
                SingleIndex = !threw ? (int?)singleIndex : null,
            });
        }
    }
}
