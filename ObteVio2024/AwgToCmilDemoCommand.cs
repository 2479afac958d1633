/*
 * Passes a fixed list of conductor size labels and units to NecCableSizingEngine.AwgToCmil and
 * records each input with its result as an anonymous object. The list is serialized as indented
 * JSON into a file under the TEMP folder. The command then reports the probe count and the file
 * path on the command line. Any exception is caught and shown as a message rather than passed on
 * to AutoCAD.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Debug-only command that emits <c>NecCableSizingEngine.AwgToCmil</c> probes
    /// to a JSON file in the temp folder.
    ///
    /// <para>NOT PUBLIC.</para>
    /// </summary>
    public class AwgToCmilDemoCommand
    {
        [CommandMethod("LEAFAWGTOCMILDEMO")]
        public void LeafAwgToCmilDemoCommand()
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc = Application.DocumentManager.MdiActiveDocument;
            // With no active document, doc and editor are null; every message below uses ?. so the
            // file is still written, only silently.
            Editor editor = doc?.Editor;

            try
            {
                var probes = new List<object>();

                AddProbe(probes, "kcmil_1000",         "1000", "kcmil");
                AddProbe(probes, "kcmil_500",          "500",  "kcmil");
                AddProbe(probes, "awg_14",             "14",   "AWG");
                AddProbe(probes, "awg_10",             "10",   "AWG");
                AddProbe(probes, "awg_1_0",            "1/0",  "AWG");
                AddProbe(probes, "awg_2_0",            "2/0",  "AWG");
                AddProbe(probes, "awg_3_0",            "3/0",  "AWG");
                AddProbe(probes, "awg_4_0",            "4/0",  "AWG");
                // The last three probes pass labels that are not numbers, including an empty
                // label, so the JSON also records what AwgToCmil returns for unreadable input.
                AddProbe(probes, "unparseable_kcmil",  "garbage", "kcmil");
                AddProbe(probes, "unparseable_awg",    "notanumber", "AWG");
                AddProbe(probes, "empty_label_awg",    "", "AWG");

                // Probes appear in the JSON in the order the AddProbe calls above add them.
                var json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // Write probes JSON to %TEMP%/leafawgtocmil_probes.json.
                var outPath = System
                    .IO
                    .Path
                    .Combine(System.Environment.GetEnvironmentVariable("TEMP"), "leafawgtocmil_probes.json");
                // If TEMP is not set, Path.Combine receives null and throws, and the catch below
                // reports it; otherwise any earlier probe file at this path is overwritten.
                System.IO.File.WriteAllText(outPath, json);

                editor?.WriteMessage(
                    "\nLEAFAWGTOCMILDEMO: emitted " + probes.Count + " " +
                    "NecCableSizingEngine.AwgToCmil probes to " + outPath);
                // The invariant labels are printed text only; this method does not check any of
                // them.
                editor?.WriteMessage(
                    "\n  Invariants: I1 type / I2 kcmil_1000 / I3 kcmil_500 / " +
                    "I4 awg_14 / I5 awg_10 / I6 awg_1_0 / I7 awg_2_0 / I8 awg_3_0 / " +
                    "I9 awg_4_0 / I10 unparseable_kcmil / I11 unparseable_awg / " +
                    "I12 kcmil law / I13 AWG monotonicity (4/0 > 3/0 > 2/0 > 1/0 > 14) " +
                    "/ I14 py-reimpl byte-exact.");
            }
            catch (System.Exception ex)
            {
                editor?.WriteMessage("\nLEAFAWGTOCMILDEMO error: " + ex.Message);
            }
        }

        /// <summary>
        /// Calls AwgToCmil once and appends an anonymous object whose property names become the
        /// JSON keys; name and tag always carry the same value.
        /// </summary>
        private static void AddProbe(List<object> probes, string name, string label, string unit)
        {
            var cmil = NecCableSizingEngine.AwgToCmil(label, unit);
            probes.Add(new
            {
                name = name,
                tag = name,
                label = label,
                unit = unit,
                awg_to_cmil = cmil
            });
        }
    }
}
