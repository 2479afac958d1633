/*
 * Runs RowTruncationHelper.RestoreEmptyRowsAndColumns over fixed response JSON and kept-index
 * lists, and writes each call's inputs and output JSON to leafgridrestore_probes.json in TEMP.
 * BuildRespJson wraps a matrix of codes in data.final_grid.Rows and tags each panel with an Id and
 * a Seq, so its position can be traced in the output. The cases cover keeping every slot, null and
 * empty index lists, input that is not JSON or lacks the wrapper, and dropping the first or middle
 * row and column. AddProbe records the kept lists and original counts beside each output.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Leaf.Branch.Utilities;
using Newtonsoft.Json;

namespace ObteVio
{
    public class GridRestoreDemoCommand
    {
        [CommandMethod("LEAFGRIDRESTOREDEMO")]
        public void LeafGridRestoreDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Without an active document the editor is null and messages are skipped, but the
            // probes are still written.
            Editor ed = doc != null ? doc.Editor : null;

            try
            {
                var probes = new List<object>();

                // Mini 2x2 grid; every panel carries Code=1, an Id like "p0_0" and a Seq of row*100+col.
                string full2x2 = BuildRespJson(new[] { new[] { 1, 1 }, new[] { 1, 1 } });

                // Identity probes (keep every position).
                AddProbe(probes, "all_kept_no_restore", full2x2, new List<int> { 0, 1 }, 2, new List<int> { 0, 1 }, 2);
                // The null and empty index lists are paired with an original count of 3, while the
                // grid itself has 2 rows and 2 columns.
                AddProbe(probes, "kept_rows_null_cols_null", full2x2, null, 3, null, 3);
                AddProbe(probes, "kept_empty_both", full2x2, new List<int>(), 3, new List<int>(), 3);

                AddProbe(probes, "malformed", "{not json}", new List<int> { 0 }, 2, new List<int> { 0 }, 2);

                // No `data` wrapper at all.
                AddProbe(probes, "no_data_key", "{\"Rows\":[{\"Panels\":[{\"Code\":1,\"Id\":\"p\",\"Seq\":0}]}]}", new List<int> { 0 }, 2, new List<int> { 0 }, 2);
                // This input has the data wrapper but nothing inside it, while the probe above it
                // has neither.
                AddProbe(probes, "no_final_grid_key", "{\"data\":{}}", new List<int> { 0 }, 2, new List<int> { 0 }, 2);

                // Col-only trim: columns {1,2} kept out of 3.
                string trimmed2x2 = BuildRespJson(new[] { new[] { 1, 1 }, new[] { 1, 1 } });
                // Both rows are kept, but the kept column list names 2 of 3 columns, which leaves
                // index 0 as the only column not kept.
                AddProbe(probes, "drop_first_col_only", trimmed2x2, new List<int> { 0, 1 }, 2, new List<int> { 1, 2 }, 3);

                // Row-only trim: rows {1,2} kept out of 3.
                string trimmed2x3 = BuildRespJson(new[] { new[] { 1, 1, 1 }, new[] { 1, 1, 1 } });
                // The 2x3 input pairs with all three columns kept and rows 1 and 2 of 3 kept, so
                // row index 0 is the one not kept.
                AddProbe(probes, "drop_first_row_only", trimmed2x3, new List<int> { 1, 2 }, 3, new List<int> { 0, 1, 2 }, 3);

                // Both trimmed at the first slot.
                AddProbe(probes, "drop_first_row_and_first_col", trimmed2x2, new List<int> { 1, 2 }, 3, new List<int> { 1, 2 }, 3);

                // Both trimmed at the middle slot.
                AddProbe(probes, "drop_middle_row_and_col", trimmed2x2, new List<int> { 0, 2 }, 3, new List<int> { 0, 2 }, 3);

                // 1x1 restore — single cell.
                string full1x1 = BuildRespJson(new[] { new[] { 1 } });
                // The single panel is kept at index 1 of 3 in both directions, which leaves
                // indices 0 and 2 not kept on each axis.
                AddProbe(probes, "single_cell_restore", full1x1, new List<int> { 1 }, 3, new List<int> { 1 }, 3);

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string outPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafgridrestore_probes.json");
                File.WriteAllText(outPath, json);

                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFGRIDRESTOREDEMO: emitted " + probes.Count + " RowTruncationHelper.RestoreEmptyRowsAndColumns probes to " + outPath);
                    ed.WriteMessage("\n  Invariants: I1 count / I2 all-kept / I3 null-both / I4 empty-both / I5 malformed / I6 no-data / I7 no-final-grid / I8 col-only / I9 row-only / I10 both-first / I11 both-middle / I12 single-cell / I13 shape / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFGRIDRESTOREDEMO error: " + ex.Message);
                }
            }
        }

        private static void AddProbe(List<object> probes, string name, string inputJson, List<int> keptRowIndices, int origRows, List<int> keptColIndices, int origCols)
        {
            string output = RowTruncationHelper.RestoreEmptyRowsAndColumns(inputJson, keptRowIndices, origRows, keptColIndices, origCols);
            // outputJson holds whatever string the helper returned, stored beside all five
            // arguments so each call can be replayed from the file.
            probes.Add(new { name = name, tag = name, inputJson = inputJson, outputJson = output, keptRowIndices = keptRowIndices, origRows = origRows, keptColIndices = keptColIndices, origCols = origCols });
        }

        /// <summary>
        /// Builds response JSON {"data":{"final_grid":{"Rows":[...]}}} in which each panel takes
        /// its Code from the matrix, an Id of "p{row}_{col}" and a Seq of row*100+col. For the
        /// panel at row 1, column 2, that is Id "p1_2" and Seq 102.
        /// </summary>
        private static string BuildRespJson(int[][] grid)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("{\"data\":{\"final_grid\":{\"Rows\":[");
            for (int r = 0; r < grid.Length; r++)
            {
                if (r > 0) sb.Append(",");
                sb.Append("{\"Panels\":[");
                for (int c = 0; c < grid[r].Length; c++)
                {
                    if (c > 0) sb.Append(",");
                    sb.Append("{\"Code\":"); sb.Append(grid[r][c]);
                    sb.Append(",\"Id\":\"p"); sb.Append(r); sb.Append("_"); sb.Append(c); sb.Append("\"");
                    sb.Append(",\"Seq\":"); sb.Append(r * 100 + c);
                    sb.Append("}");
                }
                sb.Append("]}");
            }
            // Closes the Rows array, then final_grid, data and the outer object, matching the four
            // openings in the first Append.
            sb.Append("]}}}");
            return sb.ToString();
        }
    }
}
