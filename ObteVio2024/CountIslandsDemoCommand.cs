/*
 * Feeds eleven fixed inputs into GridSplitHelper.CountIslands and writes each input string with
 * its integer result to a JSON file under TEMP. The inputs cover null, empty, malformed text, an
 * object without Rows, and several small grids in the Rows/Panels/Code shape. AddProbe calls the
 * helper once per input and appends a record, so the output order follows the call order. The grid
 * literals are chosen so that the expected counts can be worked out by hand from cell adjacency.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.Runtime;
using Leaf.Branch.Utilities;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Extraction demo for `GridSplitHelper.CountIslands(gridJson)`, the count of 4-connected components
    /// over grid cells with `Code == 1`. Runs degenerate inputs (null / empty / malformed / missing rows)
    /// and a set of small grid shapes, and writes the results to a JSON file in %TEMP%.
    /// </summary>
    public class CountIslandsDemoCommand
    {
        [CommandMethod("LEAFCOUNTISLANDSDEMO")]
        public void LeafCountIslandsDemoCommand()
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active document, ed is null and the messages are skipped, while the file is
            // still written.
            Autodesk.AutoCAD.EditorInput.Editor ed = doc?.Editor;
            try
            {
                var probes = new List<object>();
                // Each grid holds Rows, each row holds Panels, and each panel has one integer
                // Code; a cell is addressed by its row position and then its panel position.
                string emptyGridJson = "{\"Rows\":[]}";
                string noOneJson = "{\"Rows\":[{\"Panels\":[{\"Code\":0},{\"Code\":0}]},{\"Panels\":[{\"Code\":0},{\"Code\":0}]}]}";
                string singleCellJson = "{\"Rows\":[{\"Panels\":[{\"Code\":1}]}]}";
                string singleRowConnectedJson = "{\"Rows\":[{\"Panels\":[{\"Code\":1},{\"Code\":1},{\"Code\":1}]}]}";
                string singleColConnectedJson = "{\"Rows\":[{\"Panels\":[{\"Code\":1}]},{\"Panels\":[{\"Code\":1}]},{\"Panels\":[{\"Code\":1}]}]}";
                // The zero in the middle separates the two code-1 cells, which sit in the same
                // row.
                string twoIslandsHorizJson = "{\"Rows\":[{\"Panels\":[{\"Code\":1},{\"Code\":0},{\"Code\":1}]}]}";
                // The two code-1 cells are at (0,0) and (1,1) and touch only diagonally, so under
                // 4-connectivity they stay separate.
                string checkerboardJson = "{\"Rows\":[{\"Panels\":[{\"Code\":1},{\"Code\":0}]},{\"Panels\":[{\"Code\":0},{\"Code\":1}]}]}";
                // The degenerate inputs go through the same call. If CountIslands throws on any
                // input, the catch below ends the run, and no file is written for any probe.
                AddProbe(probes, "null_input", null);
                AddProbe(probes, "empty_string", "");
                AddProbe(probes, "malformed_json", "not-json{");
                AddProbe(probes, "missing_rows", "{}");
                AddProbe(probes, "empty_rows_array", emptyGridJson);
                AddProbe(probes, "no_code_1", noOneJson);
                AddProbe(probes, "single_cell", singleCellJson);
                AddProbe(probes, "single_row_connected", singleRowConnectedJson);
                AddProbe(probes, "single_col_connected", singleColConnectedJson);
                AddProbe(probes, "two_islands_horiz", twoIslandsHorizJson);
                AddProbe(probes, "checkerboard_2x2", checkerboardJson);

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // The file name is fixed, so each run overwrites the previous probe file.
                string outPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafcountislands_probes.json");
                File.WriteAllText(outPath, json);
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFCOUNTISLANDSDEMO: emitted " + probes.Count + " GridSplitHelper.CountIslands probes to " + outPath);
                    ed.WriteMessage("\n  Invariants: I1 int / I2 null / I3 empty / I4 malformed / I5 missing_rows / I6 empty_rows / I7 no_code_1 / I8 single_cell=1 / I9 row_connected=1 / I10 col_connected=1 / I11 two_islands=2 / I12 checkerboard_2x2=2 / I13 nonneg / I14 py-reimpl byte-exact (flood-fill).");
                }
            }
            catch (System.Exception ex)
            {
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFCOUNTISLANDSDEMO error: " + ex.Message);
                }
            }
        }

        private static void AddProbe(List<object> probes, string name, string input)
        {
            // The raw input is stored next to its count so every result can be traced to its grid;
            // a null input serialises as JSON null.
            int result = GridSplitHelper.CountIslands(input);
            probes.Add(new
            {
                name = name,
                label = name,
                input = input,
                result = result
            });
        }
    }
}
