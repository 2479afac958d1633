/*
 * Calls PanelGroupTradeCalculator.FindNearestFeasible on fixed pairs of n and current count. The
 * pairs cover zero and negative n, a zero count, and counts from 11 to 21 for n of 10. Each pair
 * and its returned value are saved as indented JSON under TEMP. The probe names only label the
 * cases; the field named expected holds the observed return, not a precomputed answer.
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
    public class NearestFeasibleDemoCommand
    {
        [CommandMethod("LEAFNEARESTFEASIBLEDEMO")]
        public void LeafNearestFeasibleDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // A missing document leaves the editor null, which silences the messages but not the
            // file output.
            Editor? ed = doc?.Editor;

            try
            {
                // Each probe is { name, n, currentCount, expected } where expected = observed return value.
                var probes = new List<object>();

                AddProbe(probes, "n_zero", 0, 10);
                AddProbe(probes, "n_negative", -5, 10);
                AddProbe(probes, "currentCount_already_feasible", 10, 16);
                AddProbe(probes, "exactly_zero_currentCount", 10, 0);
                AddProbe(probes, "gap_search_upward", 10, 11);
                AddProbe(probes, "gap_search_downward", 10, 15);
                AddProbe(probes, "tie_prefers_lower", 10, 13);
                AddProbe(probes, "current_feasible_at_boundary", 10, 20);
                AddProbe(probes, "large_gap_at_21", 10, 21);
                AddProbe(probes, "small_n_feasible_immediately", 3, 5);
                AddProbe(probes, "small_n_zero_start", 3, 0);

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // Each run replaces the same file under TEMP. An unset TEMP makes Path.Combine
                // throw into the catch.
                string probePath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafnearestfeasible_probes.json");
                File.WriteAllText(probePath, json);
                if (ed != null)
                {
                    ed.WriteMessage($"\nLEAFNEARESTFEASIBLEDEMO: emitted {probes.Count} PanelGroupTradeCalculator.FindNearestFeasible probes to {probePath}");
                    ed.WriteMessage("\n  Invariants: I1 int / I2 n=0 / I3 n<0 / I4 feasible_passthrough / I5 zero_up / I6 upper_neighbor / I7 lower_neighbor / I8 tie_lower / I9 result_feasible / I10 bounded / I11 nearest_optimal / I12 integer / I13 signed_range / I14 py-reimpl byte-exact.");
                }
            }
            catch (System.Exception ex)
            {
                if (ed != null)
                    ed.WriteMessage($"\nLEAFNEARESTFEASIBLEDEMO error: {ex.Message}");
            }
        }

        private static void AddProbe(List<object> probes, string name, int n, int currentCount)
        {
            // Any exception from a single call aborts the whole run before the file is written.
            int expected = PanelGroupTradeCalculator.FindNearestFeasible(n, currentCount);
            probes.Add(new { name, n, currentCount, expected });
        }
    }
}
