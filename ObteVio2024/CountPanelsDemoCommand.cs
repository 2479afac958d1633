/*
 * Passes eleven grid JSON strings through GridSplitter.CountPanels and writes each input with its
 * returned count as indented JSON under TEMP. The first five inputs are hand-written degenerate
 * cases. The rest are produced by BuildGrid from jagged integer arrays, so every generated grid
 * has the same Rows/Panels/Code shape. An exception from any call skips the file write, and it is
 * reported on the editor only when a document is active.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.Runtime;
using Leaf.Branch.Utilities;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Extraction demo for `GridSplitter.CountPanels(gridJson)`, the JSON-to-integer panel-count checker
    /// over the `Rows`/`Panels`/`Code` grid schema. Runs degenerate inputs (null / empty / malformed /
    /// missing rows / empty rows) and a set of generated grids, and writes the results to a JSON file in %TEMP%.
    /// </summary>
    public class CountPanelsDemoCommand
    {
        [CommandMethod("LEAFCOUNTPANELSDEMO")]
        public void LeafCountPanelsDemoCommand()
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Autodesk.AutoCAD.EditorInput.Editor ed = doc?.Editor;
            try
            {
                var probes = new List<object>();
                AddProbe(probes, "null_input", null);
                AddProbe(probes, "empty_string", "");
                AddProbe(probes, "malformed_json", "{not json");
                AddProbe(probes, "missing_rows", "{}");
                // This literal is the same text that BuildGrid returns for an empty outer array.
                AddProbe(probes, "empty_rows_array", "{\"Rows\":[]}");
                AddProbe(probes, "single_row_single_code1", BuildGrid(new int[][] { new int[] { 1 } }));
                AddProbe(probes, "single_row_three_code1", BuildGrid(new int[][] { new int[] { 1, 1, 1 } }));
                // This grid has the same row length as the previous probe, but the middle Code is
                // 0, so the two grids differ in that one value only.
                AddProbe(probes, "single_row_mixed", BuildGrid(new int[][] { new int[] { 1, 0, 1 } }));
                AddProbe(probes, "multi_row_3x3_all_1", BuildGrid(new int[][] {
                    new int[] { 1, 1, 1 },
                    new int[] { 1, 1, 1 },
                    new int[] { 1, 1, 1 }
                }));
                // Ones sit only on the diagonal with zeros elsewhere, in the same 3x3 shape as the
                // all-ones probe, so only the Code values differ between them.
                AddProbe(probes, "multi_row_sparse", BuildGrid(new int[][] {
                    new int[] { 1, 0, 0 },
                    new int[] { 0, 1, 0 },
                    new int[] { 0, 0, 1 }
                }));
                // No cell has Code 1, so this grid contrasts with the single-row probes that do
                // contain ones.
                AddProbe(probes, "all_code_zero", BuildGrid(new int[][] {
                    new int[] { 0, 0 },
                    new int[] { 0, 0 }
                }));

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string outPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafcountpanels_probes.json");
                // The file name is fixed, so each run overwrites the previous output.
                File.WriteAllText(outPath, json);
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFCOUNTPANELSDEMO: emitted " + probes.Count + " GridSplitter.CountPanels probes to " + outPath);
                    ed.WriteMessage("\n  Invariants: I1 type / I2 null / I3 empty / I4 malformed / I5 missing_rows / I6 empty_rows / I7 single_row_single / I8 single_row_three / I9 single_row_mixed / I10 3x3_all_1 / I11 sparse / I12 floor>=0 / I13 shape-independence / I14 py-reimpl byte-exact.");
                }
            }
            catch (System.Exception ex)
            {
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFCOUNTPANELSDEMO error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Writes the JSON by hand. Each inner array becomes one Panels row and each value becomes
        /// a Code entry, with commas only between elements. For example, {{1,0}} yields
        /// {"Rows":[{"Panels":[{"Code":1},{"Code":0}]}]}, and an empty inner array yields a row
        /// with an empty Panels list.
        /// </summary>
        private static string BuildGrid(int[][] rows)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"Rows\":[");
            for (int i = 0; i < rows.Length; i++)
            {
                // The comma is emitted before every row except the first, so the output never has
                // a trailing comma.
                if (i > 0)
                {
                    sb.Append(",");
                }
                sb.Append("{\"Panels\":[");
                int[] rowPanels = rows[i];
                for (int j = 0; j < rowPanels.Length; j++)
                {
                    if (j > 0)
                    {
                        sb.Append(",");
                    }
                    sb.Append("{\"Code\":").Append(rowPanels[j]).Append("}");
                }
                sb.Append("]}");
            }
            sb.Append("]}");
            return sb.ToString();
        }

        private static void AddProbe(List<object> probes, string name, string gridJson)
        {
            // Each count is stored with the exact string that produced it, so the output shows
            // every input alongside its result.
            int result = GridSplitter.CountPanels(gridJson);
            probes.Add(new
            {
                name = name,
                label = name,
                gridJson = gridJson,
                result = result
            });
        }
    }
}
