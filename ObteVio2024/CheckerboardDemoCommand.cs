using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;

using Leaf.Branch.Utilities;

using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Parity demo. Probes the C# GridSplitHelper.DetectCheckerboardPattern
    /// port against the same probe table used by
    /// scripts/leaf-geometry/port_verify_node_detection_checkerboard_pattern.py.
    /// Every probe builds a grid_json string in-process from a fixed code table
    /// so the byte-exact diff does not depend on a particular DataAgent run.
    /// </summary>
    public class CheckerboardDemoCommand
    {
        /// <summary>
        /// Runs GridSplitHelper.DetectCheckerboardPattern over hand-written and generated grid
        /// strings and writes results with inputs to a JSON file under TEMP.
        /// </summary>
        [CommandMethod("LEAFCHECKERBOARDDEMO")]
        public void LeafCheckerboardDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc?.Editor;
            try
            {
                List<object> probes = new List<object>();

                // I2 malformed JSON
                AddProbe(probes, "malformed_json", "{bad");

                // I3 missing "Rows" key
                AddProbe(probes, "missing_rows_key", "{\"Name\":\"x\"}");

                // I4 rows is JSON null
                AddProbe(probes, "rows_null", "{\"Rows\":null}");

                // I5 Rows is an empty array
                AddProbe(probes, "rows_empty", "{\"Rows\":[]}");

                // I6 rows with zero panels
                AddProbe(probes, "zero_cols", "{\"Rows\":[{\"Panels\":[]},{\"Panels\":[]}]}");

                // I7 grid exists but every panel Code == 0
                AddProbe(probes, "all_empty_3x3", BuildGridJson(new[]
                    {
                        new[] { 0, 0, 0 },
                        new[] { 0, 0, 0 },
                        new[] { 0, 0, 0 },
                    }));

                // I8 single contiguous block 2x2
                AddProbe(probes, "single_block_2x2", BuildGridJson(new[]
                    {
                        new[] { 1, 1 },
                        new[] { 1, 1 },
                    }));

                // I9 two blocks separated by a gap row
                AddProbe(probes, "two_blocks_gap_not_chkbd", BuildGridJson(new[]
                    {
                        new[] { 1, 1, 1, 1, 1 },
                        new[] { 0, 0, 0, 0, 0 },
                        new[] { 1, 1, 1, 1, 1 },
                    }));

                // I10 5x3 alternating columns
                AddProbe(probes, "alt_cols_5x3", BuildGridJson(new[]
                    {
                        new[] { 1, 0, 1 },
                        new[] { 1, 0, 1 },
                        new[] { 1, 0, 1 },
                        new[] { 1, 0, 1 },
                        new[] { 1, 0, 1 },
                    }));

                // I11 5x5 alternating columns
                AddProbe(probes, "alt_cols_5x5", BuildGridJson(new[]
                    {
                        new[] { 1, 0, 1, 0, 1 },
                        new[] { 1, 0, 1, 0, 1 },
                        new[] { 1, 0, 1, 0, 1 },
                        new[] { 1, 0, 1, 0, 1 },
                        new[] { 1, 0, 1, 0, 1 },
                    }));

                // I12 5x5 classic checkerboard
                AddProbe(probes, "classic_checker_5x5", BuildGridJson(new[]
                    {
                        new[] { 1, 0, 1, 0, 1 },
                        new[] { 0, 1, 0, 1, 0 },
                        new[] { 1, 0, 1, 0, 1 },
                        new[] { 0, 1, 0, 1, 0 },
                        new[] { 1, 0, 1, 0, 1 },
                    }));

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // A fixed file name means each run overwrites the previous dump.
                string probePath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafcheckerboard_probes.json");
                File.WriteAllText(probePath, json);
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFCHECKERBOARDDEMO: emitted " + probes.Count + " GridSplitHelper.DetectCheckerboardPattern probes to " + probePath);
                    ed.WriteMessage("\n  Invariants: I1 type / I2 malformed_json / I3 missing_rows_key / I4 rows_null / I5 rows_empty / I6 zero_cols / I7 all_empty_3x3 / I8 single_block_2x2 / I9 two_blocks_gap_not_chkbd / I10 alt_cols_5x3 / I11 alt_cols_5x5 / I12 classic_checker_5x5 / I13 tolerance-gate / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null) ed.WriteMessage("\nLEAFCHECKERBOARDDEMO error: " + ex.Message);
            }
        }

        /// <summary>
        /// The input string is stored verbatim, so a reference run can feed the identical bytes to
        /// its own detector.
        /// </summary>
        private static void AddProbe(List<object> probes, string name, string inputJson)
        {
            int components;
            double confidence;
            // Both out values are recorded even when the result is false, so the dump also pins
            // what the detector sets them to on rejected or malformed input.
            bool result = GridSplitHelper.DetectCheckerboardPattern(inputJson, out components, out confidence);
            probes.Add(new
            {
                Name = name,
                Tag = name,
                Input = inputJson,
                Result = result,
                Components = components,
                Confidence = confidence,
            });
        }

        // Build the canonical grid_json the C# hot loop expects — { "Rows": [ { "Panels": [ {"Code": <c>, "Id": "...", "Seq": <s>} ] } ] }.
        // Every call site with the same grid produces the same string.
        private static string BuildGridJson(int[][] grid)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"Rows\":[");
            // Rows may differ in length; each row is written with its own column count.
            for (int r = 0; r < grid.Length; r++)
            {
                // Commas go only between elements, never trailing, so the string is strict JSON.
                if (r > 0) sb.Append(",");
                sb.Append("{\"Panels\":[");
                for (int c = 0; c < grid[r].Length; c++)
                {
                    if (c > 0) sb.Append(",");
                    sb.Append("{\"Code\":");
                    // Codes are written with the default ToString, so only integer codes in the
                    // table end up in the string.
                    sb.Append(grid[r][c].ToString());
                    sb.Append(",\"Id\":\"");
                    sb.Append("p");
                    // Id is "p<row>_<col>", unique per cell within one grid.
                    sb.Append(r.ToString());
                    sb.Append("_");
                    sb.Append(c.ToString());
                    sb.Append("\",\"Seq\":");
                    // Seq is row*100 + col, e.g. row 2, col 3 gives 203; it stays unique only
                    // while a row has fewer than 100 cells.
                    sb.Append((r * 100 + c).ToString());
                    sb.Append("}");
                }
                sb.Append("]}");
            }
            sb.Append("]}");
            return sb.ToString();
        }
    }
}
