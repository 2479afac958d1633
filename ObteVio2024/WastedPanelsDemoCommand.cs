/*
 * Registers LEAFWASTEDPANELSDEMO, which calls MpptBalanceAnalyzer.ComputeWastedPanels on eleven
 * lists of per-MPPT panel counts, covering null, empty, single, equal, unequal and zero-containing
 * inputs. Each list is saved with the returned integer to leafwastedpanels_probes.json under TEMP.
 * AddProbe runs once per case in order, and the collected list is serialized once. The editor,
 * when present, is then told the count and path.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using ObteVio;

namespace ObteVio
{
    public class WastedPanelsDemoCommand
    {
        [CommandMethod("LEAFWASTEDPANELSDEMO")]
        public void LeafWastedPanelsDemoCommand()
        {
            // ed is null when no drawing is open; the file is still written.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc != null ? doc.Editor : null;

            // A throw from any probe skips the write entirely, so the file either holds all eleven
            // rows or keeps its previous contents.
            try
            {
                // 11 probe sweep spanning: null input + empty input + single-element +
                // equal lists + unequal pair + min in each position + zero-element edges.
                var probes = new List<object>();

                // ---- #1 null_list: panelCounts is null. ----
                AddProbe(probes, "null_list", null);

                // ---- #2 empty_list: empty input. ----
                AddProbe(probes, "empty_list", new List<int>());

                // ---- #3 single_element: 1-element input (one MPPT). ----
                AddProbe(probes, "single_element", new List<int> { 5 });

                // ---- #4 all_equal_2: [3, 3]. ----
                AddProbe(probes, "all_equal_2", new List<int> { 3, 3 });

                // ---- #5 all_equal_3: [4, 4, 4]. ----
                AddProbe(probes, "all_equal_3", new List<int> { 4, 4, 4 });

                // ---- #6 pair_unequal: [3, 5]. ----
                AddProbe(probes, "pair_unequal", new List<int> { 3, 5 });

                // ---- #7 three_min_first: [2, 5, 7]. ----
                AddProbe(probes, "three_min_first", new List<int> { 2, 5, 7 });

                // ---- #8 three_min_middle: [5, 2, 7] -> same 3-element shape with min in middle position. ----
                AddProbe(probes, "three_min_middle", new List<int> { 5, 2, 7 });

                // ---- #9 three_min_last: [7, 5, 2] -> same shape with min in last position. ----
                AddProbe(probes, "three_min_last", new List<int> { 7, 5, 2 });

                // ---- #10 single_zero: [0]. ----
                AddProbe(probes, "single_zero", new List<int> { 0 });

                // ---- #11 contains_zero: [0, 5, 3] -> minimum of zero. ----
                AddProbe(probes, "contains_zero", new List<int> { 0, 5, 3 });

                string json = JsonConvert.SerializeObject(probes, Newtonsoft.Json.Formatting.Indented);
                string path = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafwastedpanels_probes.json");
                // An unset TEMP makes Path.Combine throw into the catch; WriteAllText replaces any
                // earlier file.
                File.WriteAllText(path, json);

                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFWASTEDPANELSDEMO: emitted " + probes.Count + " MpptBalanceAnalyzer.ComputeWastedPanels probes to " + path);
                    ed.WriteMessage("\n  Invariants: I1 type / I2 null_list / I3 empty_list / I4 single_element / I5 all_equal_2 / I6 all_equal_3 / I7 pair_unequal / I8 three_min_first / I9 three_min_middle / I10 three_min_last / I11 single_zero / I12 contains_zero / I13 non-negative / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null)
                {
                    // With no editor available the error is dropped without any message.
                    ed.WriteMessage("\nLEAFWASTEDPANELSDEMO error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Passes the list, null included, straight to ComputeWastedPanels and stores the same
        /// reference in the row. Newtonsoft writes a null list as JSON null and other lists as
        /// arrays of their elements, so null_list and empty_list stay distinguishable in the
        /// output.
        /// </summary>
        private static void AddProbe(List<object> probes, string name, List<int> panelCounts)
        {
            int wasted = MpptBalanceAnalyzer.ComputeWastedPanels(panelCounts);
            probes.Add(new
            {
                name = name,
                probe = name,
                panelCounts = panelCounts,
                wastedPanels = wasted
            });
        }
    }
}
