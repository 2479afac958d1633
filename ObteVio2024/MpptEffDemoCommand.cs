/*
 * Runs MpptBalanceAnalyzer.ComputeEfficiency on a fixed set of panel-count lists, ranging from
 * empty and all-zero through balanced to heavily imbalanced cases. Each input and the value it
 * returned are written to a JSON file in the TEMP folder. The command checks none of the recorded
 * values; it only prints the invariant labels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;

namespace ObteVio
{
    public class MpptEffDemoCommand
    {
        [CommandMethod("LEAFMPPTEFFDEMO")]
        public void LeafMpptEffDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active document the editor is null. The probes are still computed and the
            // file written; only the messages are skipped.
            Editor? ed = doc?.Editor;

            try
            {
                // Each probe is { name, panelCounts, eff } where eff = observed return value.
                var probes = new List<object>();

                AddProbe(probes, "empty", new List<int> { });
                AddProbe(probes, "single_zero", new List<int> { 0 });
                AddProbe(probes, "single_ten", new List<int> { 10 });
                AddProbe(probes, "all_zero", new List<int> { 0, 0, 0 });
                AddProbe(probes, "equal_two", new List<int> { 10, 10 });
                AddProbe(probes, "equal_many", new List<int> { 5, 5, 5, 5 });
                AddProbe(probes, "imbalance_5_10", new List<int> { 5, 10 });
                AddProbe(probes, "three_string_half", new List<int> { 5, 10, 15 });
                AddProbe(probes, "worst_case", new List<int> { 1, 1, 100 });
                AddProbe(probes, "near_perfect", new List<int> { 9, 10 });
                AddProbe(probes, "large_balanced", new List<int> { 1000, 1000, 1000 });

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // If the TEMP variable is unset, Path.Combine receives null and throws, and the
                // catch below reports it.
                string probePath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafmppteff_probes.json");
                File.WriteAllText(probePath, json);
                if (ed != null)
                {
                    ed.WriteMessage($"\nLEAFMPPTEFFDEMO: emitted {probes.Count} MpptBalanceAnalyzer.ComputeEfficiency probes to {probePath}");
                    ed.WriteMessage("\n  Invariants: I1 count / I2 empty / I3 single-zero / I4 single-ten / I5 all-zero / I6 equal-two / I7 equal-many / I8 imbalance-5-10 / I9 three-half / I10 worst-case / I11 near-perfect / I12 eff-in-[0,1] / I13 scale-invariance / I14 py-reimpl byte-exact.");
                }
            }
            catch (System.Exception ex)
            {
                if (ed != null)
                    ed.WriteMessage($"\nLEAFMPPTEFFDEMO error: {ex.Message}");
            }
        }

        /// <summary>
        /// The anonymous object's property names (name, panelCounts and eff) become the JSON keys
        /// of each probe, in the order the probes were added.
        /// </summary>
        private static void AddProbe(List<object> probes, string name, List<int> panelCounts)
        {
            // eff is whatever the analyzer returns for this list. An exception here aborts the
            // whole run before any file is written.
            double eff = MpptBalanceAnalyzer.ComputeEfficiency(panelCounts);
            probes.Add(new { name, panelCounts, eff });
        }
    }
}
