/*
 * Calls NecCableSizingEngine.FindSmallestWireAboveCmil with fixed minimum circular-mil values and
 * writes each input, with the returned wire name, as an indented JSON array in the TEMP folder.
 * The inputs go from negative and zero, through exact table sizes and points between sizes, to
 * just past 1,000,000 cmil. Every lookup finishes before the single file write, so one failing
 * lookup leaves no file.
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
    /// LEAFSMALLESTWIREDEMO — probe for
    /// NecCableSizingEngine.FindSmallestWireAboveCmil (wire-size lookup by
    /// minimum circular mils). The inputs and results are written as JSON to
    /// the TEMP folder.
    /// </summary>
    public class SmallestWireDemoCommand
    {
        [CommandMethod("LEAFSMALLESTWIREDEMO")]
        public void LeafSmallestWireDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // Null when no document is active; the lookups and the file write still happen, but no
            // messages appear.
            Editor ed = doc?.Editor;
            try
            {
                // Probes are added in ascending minCmil order. The -1000 literal in the first call
                // is an int that converts implicitly to the double parameter.
                var probes = new List<object>();

                // Negative minimum
                AddProbe(probes, "negative_returns_14",   minCmil: -1000);

                // Zero
                AddProbe(probes, "zero_returns_14",       minCmil: 0.0);

                // Exactly 4000 cmil
                AddProbe(probes, "exact_14_ceil",          minCmil: 4000.0);

                // Between 14 and 12 AWG
                AddProbe(probes, "between_14_12",          minCmil: 5000.0);

                // Mid AWG range
                AddProbe(probes, "mid_awg_6",              minCmil: 20000.0);

                // Boundary 1 → 1/0
                AddProbe(probes, "boundary_1_to_1_0",      minCmil: 84000.0);

                // Boundary 4/0 → 250
                AddProbe(probes, "boundary_4_0_to_250",    minCmil: 212000.0);

                // Exactly 250 kcmil
                AddProbe(probes, "exact_250_kcmil",        minCmil: 250000.0);

                // Between 500/600 kcmil
                AddProbe(probes, "between_500_600",        minCmil: 550000.0);

                // Exactly 1000 kcmil
                AddProbe(probes, "max_1000",                minCmil: 1000000.0);

                // Above 1000 kcmil
                AddProbe(probes, "above_1000_null",         minCmil: 1000001.0);

                // Eleven probes are serialized, and only after every lookup has returned.
                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // Path.Combine throws if TEMP is unset, and the catch reports it; each run
                // overwrites the same file.
                string outPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafsmallestwire_probes.json");
                File.WriteAllText(outPath, json);

                if (ed != null)
                {
                    ed.WriteMessage($"\nLEAFSMALLESTWIREDEMO: emitted {probes.Count} NecCableSizingEngine.FindSmallestWireAboveCmil probes to {outPath}");
                    ed.WriteMessage($"\n  Invariants: I1 type / I2 negative / I3 zero / I4 exact-14 / I5 between-14-12 / I6 mid-6 / I7 boundary-1-to-1/0 / I8 boundary-4/0-to-250 / I9 exact-250 / I10 between-500-600 / I11 max-1000 / I12 above-1000-null / I13 monotonicity / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                // Only the message text is reported, and only when an editor exists.
                if (ed != null) ed.WriteMessage($"\nLEAFSMALLESTWIREDEMO error: {ex.Message}");
            }
        }

        // Calls NecCableSizingEngine.FindSmallestWireAboveCmil and records the
        // input together with the result.
        private static void AddProbe(List<object> probes, string name, double minCmil)
        {
            // The returned string is kept as is; a null result, as the above_1000_null name
            // expects, is written as JSON null under Newtonsoft's default null handling.
            string emitted = NecCableSizingEngine.FindSmallestWireAboveCmil(minCmil);
            // name and tag receive the same string, so the JSON carries the probe name twice.
            probes.Add(new
            {
                name = name,
                tag = name,
                minCmil = minCmil,
                csharpWire = emitted
            });
        }
    }
}
