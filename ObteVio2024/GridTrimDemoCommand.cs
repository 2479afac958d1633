/*
 * Runs RowTruncationHelper.TruncateEmptyRowsAndColumns over fixed grid JSON and writes each input
 * with the output JSON and the kept row and column index lists to leafgridtrim_probes.json in
 * TEMP. BuildGridJson turns a code matrix into a bare Rows grid, without the data.final_grid
 * wrapper the restore probes use, and gives each panel an Id and a Seq. The fixtures run from a
 * grid without Rows and an empty Rows array, through full, all-zero, checkerboard and edge- or
 * middle-zeroed 3x3 grids, to text that is not JSON.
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
    public class GridTrimDemoCommand
    {
        [CommandMethod("LEAFGRIDTRIMDEMO")]
        public void LeafGridTrimDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active document the editor is null; messages are skipped, but the probes are
            // still written.
            Editor ed = doc != null ? doc.Editor : null;

            try
            {
                var probes = new List<object>();

                // This object has other keys but no Rows key at all, unlike the next probe, whose
                // Rows array is present but empty.
                AddProbe(probes, "empty_grid_no_rows_key", "{\"Name\":\"x\",\"Id\":42}");
                AddProbe(probes, "empty_rows_array", "{\"Rows\":[]}");

                AddProbe(probes, "full_grid_3x3", BuildGridJson(new[]
                {
                    new[] {1, 1, 1},
                    new[] {1, 1, 1},
                    new[] {1, 1, 1}
                }));
                AddProbe(probes, "drop_first_row_only", BuildGridJson(new[]
                {
                    new[] {0, 0, 0},
                    new[] {1, 1, 1},
                    new[] {1, 1, 1}
                }));
                AddProbe(probes, "drop_first_col_only", BuildGridJson(new[]
                {
                    new[] {0, 1, 1},
                    new[] {0, 1, 1},
                    new[] {0, 1, 1}
                }));
                // Row 0 and column 0 are all zero here, which leaves a 2x2 block of Code 1 panels
                // at rows 1–2 and columns 1–2.
                AddProbe(probes, "drop_row_and_col", BuildGridJson(new[]
                {
                    new[] {0, 0, 0},
                    new[] {0, 1, 1},
                    new[] {0, 1, 1}
                }));
                AddProbe(probes, "all_zeros_3x3", BuildGridJson(new[]
                {
                    new[] {0, 0, 0},
                    new[] {0, 0, 0},
                    new[] {0, 0, 0}
                }));
                // Every row and every column holds one Code 1 panel, so no row or column is zero
                // throughout.
                AddProbe(probes, "checkerboard_2x2", BuildGridJson(new[]
                {
                    new[] {1, 0},
                    new[] {0, 1}
                }));
                // Only the middle row and the middle column are all zero, and the four Code 1
                // panels sit at the corners.
                AddProbe(probes, "mid_row_and_mid_col_drop", BuildGridJson(new[]
                {
                    new[] {1, 0, 1},
                    new[] {0, 0, 0},
                    new[] {1, 0, 1}
                }));
                // There is one Code 1 panel at row 1, column 1, and every other cell is zero.
                AddProbe(probes, "single_cell_1", BuildGridJson(new[]
                {
                    new[] {0, 0, 0},
                    new[] {0, 1, 0},
                    new[] {0, 0, 0}
                }));

                AddProbe(probes, "malformed_json", "{not json}");

                // Serialise probe list via Newtonsoft.
                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string outPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafgridtrim_probes.json");
                File.WriteAllText(outPath, json);

                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFGRIDTRIMDEMO: emitted " + probes.Count + " RowTruncationHelper.TruncateEmptyRowsAndColumns probes to " + outPath);
                    ed.WriteMessage("\n  Invariants: I1 type/shape / I2 no_rows_key / I3 empty_rows / I4 full_grid / I5 drop_row / I6 drop_col / I7 drop_both / I8 all_zeros / I9 checkerboard / I10 corners_only / I11 single_cell / I12 malformed / I13 composition_consistency / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFGRIDTRIMDEMO error: " + ex.Message);
                }
            }
        }

        private static void AddProbe(List<object> probes, string name, string inputJson)
        {
            List<int> keptRows;
            List<int> keptCols;
            // The helper hands back the kept row and column indices through out parameters, and
            // these are recorded next to the output string.
            string output = RowTruncationHelper.TruncateEmptyRowsAndColumns(inputJson, out keptRows, out keptCols);
            probes.Add(new { name = name, tag = name, inputJson = inputJson, outputJson = output, keptRowIndices = keptRows, keptColIndices = keptCols });
        }

        /// <summary>
        /// Cell (2,1) becomes {"Code":...,"Id":"p2_1","Seq":201}. Because Seq is row*100+col, it
        /// stays unique while every row has fewer than 100 panels.
        /// </summary>
        private static string BuildGridJson(int[][] grid)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("{\"Rows\":[");
            for (int r = 0; r < grid.Length; r++)
            {
                if (r > 0) sb.Append(",");
                sb.Append("{\"Panels\":[");
                for (int c = 0; c < grid[r].Length; c++)
                {
                    if (c > 0) sb.Append(",");
                    sb.Append("{\"Code\":");
                    sb.Append(grid[r][c]);
                    sb.Append(",\"Id\":\"p");
                    sb.Append(r);
                    sb.Append("_");
                    sb.Append(c);
                    sb.Append("\",\"Seq\":");
                    sb.Append(r * 100 + c);
                    sb.Append("}");
                }
                sb.Append("]}");
            }
            sb.Append("]}");
            return sb.ToString();
        }
    }
}
