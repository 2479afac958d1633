/*
 * Builds eleven NecCitation objects directly from literal field values, calls ToOneLiner on each
 * and writes the inputs together with the produced line to an indented JSON file in the TEMP
 * folder. The probes vary units (null, empty, set), the numeric result (whole, decimal, zero,
 * negative, three and four decimals) and the synthetic-input flag and names. Each citation is
 * built and rendered inside AddProbe. The command method owns the list, the file write and the
 * editor report, and an exception from any probe aborts the run and is reported through the catch.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Engineering;
using Newtonsoft.Json;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio
{
    /// <summary>
    /// Demo command for NecCitation.ToOneLiner(). Emits a JSON battery of
    /// probe outputs covering units, numeric values and synthetic-input
    /// markers.
    /// </summary>
    public class OneLinerDemoCommand
    {
        [CommandMethod("LEAFONELINERDEMO")]
        public void LeafOneLinerDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // A null editor, when no drawing is active, suppresses all output messages but not the
            // file write.
            Editor ed = doc?.Editor;

            try
            {
                // The probes appear in the JSON in the order they are added.
                var probes = new List<object>();

                // Boundary 1: minimal (no units, no synthetic).
                AddProbe(probes, "minimal", "NEC 690.8(A)", "Continuous current", "I*1.25", 1.0, null, false, null);

                // Boundary 2: with units, no synthetic.
                AddProbe(probes, "with_units", "NEC 690.8(A)", "Continuous current", "I*1.25", 1.0, "A", false, null);

                // Boundary 3: decimal value.
                AddProbe(probes, "decimal_res", "NEC 690.7(A)(3)", "Cold Voc", "Voc*(1+b*dT)", 60.5, "V", false, null);

                // Zero-value edge.
                AddProbe(probes, "zero_res", "A", "d", "f", 0.0, "%", false, null);

                // Negative-value edge.
                AddProbe(probes, "neg_res", "A", "d", "f", -3.14, "C", false, null);

                // Three-decimal value.
                AddProbe(probes, "six_digits", "A", "d", "f", 123.456, "ft", false, null);

                // Four-decimal value.
                AddProbe(probes, "round_six", "A", "d", "f", 123.4567, "ft", false, null);

                // Empty-string units.
                AddProbe(probes, "empty_units", "A", "d", "f", 1.0, "", false, null);

                // 1 synthetic name.
                AddProbe(probes, "synth_one", "A", "d", "f", 1.0, null, true, new List<string> { "bvoc" });

                // 2 synthetic names.
                AddProbe(probes, "synth_multi", "A", "d", "f", 1.0, null, true, new List<string> { "bvoc", "tmax" });

                // Combined units + synthetic.
                AddProbe(probes, "synth_units", "A", "d", "f", 1.0, "V", true, new List<string> { "isc" });

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // A missing TEMP variable makes Path.Combine throw, and the catch below reports
                // it.
                string path = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafoneliner_probes.json"
                );
                File.WriteAllText(path, json);

                ed?.WriteMessage($"\nLEAFONELINERDEMO: emitted {probes.Count} NecCitation.ToOneLiner probes to {path}");
                ed?.WriteMessage("\n  Invariants: I1 count / I2 minimal / I3 with_units / I4 decimal_res / I5 zero_res / I6 neg_res / I7 six_digits / I8 round_six / I9 empty_units / I10 synth_one / I11 synth_multi / I12 synth_units / I13 structural separators / I14 py-reimpl byte-exact.");
            }
            catch (Exception ex)
            {
                ed?.WriteMessage($"\nLEAFONELINERDEMO error: {ex.Message}");
            }
        }

        /// <summary>
        /// hasSynthetic and synthNames are passed independently, so a probe could set the flag with
        /// no names or the reverse. A null synthNames is replaced by an empty list both in the
        /// citation and in the JSON, so the output cannot tell null from empty.
        /// </summary>
        private static void AddProbe(
            List<object> probes,
            string name,
            string article,
            string shortDesc,
            string formula,
            double result,
            string units,
            bool hasSynthetic,
            List<string> synthNames)
        {
            // Only these members are set, and any other NecCitation member keeps its default.
            var cit = new NecCitation
            {
                Article = article,
                ShortDescription = shortDesc,
                Formula = formula,
                Result = result,
                Units = units,
                HasSyntheticInputs = hasSynthetic,
                SyntheticInputNames = synthNames ?? new List<string>(),
            };

            // Whatever ToOneLiner returns is recorded as is, and any exception it throws ends the
            // whole command.
            string actualLine = cit.ToOneLiner();

            // Units are recorded as passed, so null serializes as JSON null and "" as an empty
            // string, keeping those two probes distinct.
            probes.Add(new
            {
                probe = name,
                name,
                article,
                shortDescription = shortDesc,
                formula,
                result,
                units,
                hasSyntheticInputs = hasSynthetic,
                syntheticInputNames = synthNames ?? new List<string>(),
                actualLine,
            });
        }
    }
}
