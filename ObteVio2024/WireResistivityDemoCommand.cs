using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using ObteVio.CombinerPlacement;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio
{
    /// <summary>
    /// Unit check for the cable-resistivity lookup primitive. Walks a battery of
    /// <see cref="WireResistivityLookup.DcOhmsPer1000Ft"/> probes — catalog
    /// spot-checks (10 AWG, 250 kcmil), trim, case-sensitivity, unknown label,
    /// wrong unit, and empty / whitespace / null input — and serializes the
    /// ordered probe list to <c>%TEMP%\leafwireresistivity_probes.json</c>.
    /// </summary>
    public class WireResistivityDemoCommand
    {
        /// <summary>
        /// Registered as an AutoCAD command. The JSON file is the output that gets compared; the
        /// editor messages are only a summary for the user.
        /// </summary>
        [CommandMethod("LEAFWIRERESISTIVITYDEMO")]
        public void LeafWireResistivityDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // With no active document the editor is null. The probes still run and the file is
            // still written, but nothing is echoed and no error is shown.
            Editor ed = doc?.Editor;
            try
            {
                // Probe names must be unique. Probe ORDER is preserved
                // by serializing a list rather than a dictionary.
                var probes = new List<object>();

                // ---- Null bite ----
                AddProbe(probes, "null_input", "null_input", null);

                // ---- Empty + whitespace bite ----
                AddProbe(probes, "empty_string",     "empty_string",
                         string.Empty);
                // The empty, whitespace and null probes record whatever value the lookup returns
                // for input that has no label, so the file shows what it does there.
                AddProbe(probes, "whitespace_only", "whitespace_only",
                         "   ");

                // ---- No-units bite ----
                AddProbe(probes, "no_units", "no_units", "10");

                // ---- Known AWG legacy strings ----
                AddProbe(probes, "known_awg_10", "known_awg_10",
                         "10 AWG");
                // Together with the 10 AWG probe, this spot-checks both unit families of the
                // catalogue, AWG and kcmil.
                AddProbe(probes, "known_kcmil_250", "known_kcmil_250",
                         "250 kcmil");

                // ---- Case-sensitivity bite ----
                AddProbe(probes, "case_sensitive_unit", "case_sensitive_unit",
                         "10 awg");

                // ---- Unknown-label bite ----
                AddProbe(probes, "unknown_label", "unknown_label",
                         "99 AWG");

                // ---- Wrong-unit-cross-family bite ---- "10 kcmil" and
                // "10 AWG" are distinct keys.
                AddProbe(probes, "wrong_unit_for_label", "wrong_unit_for_label",
                         "10 kcmil");

                // ---- Trim + RemoveEmptyEntries ----
                AddProbe(probes, "trim_whitespace", "trim_whitespace",
                         "  10 AWG  ");
                // The two spaces between number and unit test that an empty split token does not
                // stop the lookup from matching.
                AddProbe(probes, "double_space",   "double_space",
                         "10  AWG");

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // The path relies on TEMP being set. If it is missing, Path.Combine throws and the
                // catch below reports the error instead of writing the file.
                string tmpDir = Environment.GetEnvironmentVariable("TEMP");
                string outPath = System.IO.Path.Combine(tmpDir, "leafwireresistivity_probes.json");
                // WriteAllText overwrites the file, so every run replaces the results of the
                // previous run.
                System.IO.File.WriteAllText(outPath, json);

                if (ed != null)
                {
                    ed.WriteMessage($"\nLEAFWIRERESISTIVITYDEMO: emitted {probes.Count} "
                                  + $"WireResistivityLookup.DcOhmsPer1000Ft probes "
                                  + $"to {outPath}");
                    // The invariant list names checks that are applied to the JSON outside this
                    // command. Keep the I-numbers in step with the probe comments when probes are
                    // added or reordered.
                    ed.WriteMessage("\n  Invariants: I1 null / I2 empty / I3 whitespace /"
                                  + " I4 no-units / I5 10 AWG / I6 250 kcmil /"
                                  + " I7 case-sensitive unit / I8 unknown label /"
                                  + " I9 wrong unit / I10 Trim /"
                                  + " I11 RemoveEmptyEntries /"
                                  + " I12 non-negative / I13 zero-family completeness /"
                                  + " I14 py-reimpl byte-exact.");
                }
            }
            catch (System.Exception ex)
            {
                // Every failure, whether a lookup throw or a file write error, ends up here. The
                // file is written only after all probes have run, so a throw in any probe means no
                // file at all.
                if (ed != null)
                {
                    ed.WriteMessage($"\nLEAFWIRERESISTIVITYDEMO error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Run <see cref="WireResistivityLookup.DcOhmsPer1000Ft"/> on one input and push the
        /// probe name, tag, input and observed value into the probes list.
        /// </summary>
        private static void AddProbe(
            List<object> probes,
            string name,
            string tag,
            string input)
        {
            // The lookup is called directly, so if it throws on any input, that throw aborts the
            // whole battery.
            double observed = WireResistivityLookup.DcOhmsPer1000Ft(input);
            probes.Add(new
            {
                name = name,
                tag = tag,
                input = input,
                observed_ohm_per_1000ft = observed,
            });
        }
    }
}
