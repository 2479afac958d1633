/*
 * Builds JSON layouts of Rows that each hold Panels, from none up to 31 by 31, plus null, empty,
 * malformed and Rows-less inputs. Each input is passed to the three GridSplitHelper limit checks,
 * and the three boolean results per input are written as indented JSON to
 * leafexceedsdim_probes.json under TEMP. BuildGrid generates the larger layouts, so row and column
 * counts of 30 and 31 can be tested without hand-written strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Leaf.Branch.Utilities;
using Newtonsoft.Json;

namespace ObteVio
{
    public class ExceedsDimDemoCommand
    {
        [CommandMethod("LEAFEXCEEDSDIMDEMO")]
        public void LeafExceedsDimDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc?.Editor;
            try
            {
                var probes = new List<object>();

                // zero matches what BuildGrid(0, n) would emit and oneOne matches BuildGrid(1, 1);
                // both are written out literally.
                string zero = "{\"Rows\":[]}";
                string oneOne = "{\"Rows\":[{\"Panels\":[{\"Code\":1}]}]}";
                // The first argument sets the number of Rows entries and the second the Panels per
                // row, so r31 has 31 rows of one panel and c31 has one row of 31 panels.
                string r30 = BuildGrid(30, 1);
                string c30 = BuildGrid(1, 30);
                string r31 = BuildGrid(31, 1);
                string c31 = BuildGrid(1, 31);
                string both31 = BuildGrid(31, 31);

                AddProbe(probes, "null_input", null);
                AddProbe(probes, "empty_string", "");
                AddProbe(probes, "malformed_json", "not-json{");
                AddProbe(probes, "missing_rows", "{}");
                AddProbe(probes, "empty_rows_array", zero);
                AddProbe(probes, "at_boundary_1x1", oneOne);
                AddProbe(probes, "at_threshold_30x1", r30);
                AddProbe(probes, "at_threshold_1x30", c30);
                AddProbe(probes, "exceeds_row_31x1", r31);
                AddProbe(probes, "exceeds_col_1x31", c31);
                AddProbe(probes, "exceeds_both_31x31", both31);

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string outPath = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafexceedsdim_probes.json"
                );
                File.WriteAllText(outPath, json);

                ed?.WriteMessage($"\nLEAFEXCEEDSDIMDEMO: emitted {probes.Count} GridSplitHelper.Exceeds{{Dimension,Row,Column}}Limit probes to {outPath}");
                ed?.WriteMessage("\n  Invariants: I1 bool / I2-I6 catch / I7 boundary_1x1=all F / I8 threshold_30x1=all F / I9 threshold_1x30=all F / I10 exceeds_row=(T,T,F) / I11 exceeds_col=(T,F,T) / I12 exceeds_both=(T,T,T) / I13 composition (Dim == Row OR Col) / I14 py-reimpl byte-exact (triple).");
            }
            catch (System.Exception ex)
            {
                ed?.WriteMessage($"\nLEAFEXCEEDSDIMDEMO error: {ex.Message}");
            }
        }

        /// <summary>
        /// Emits compact JSON with commas only between elements; BuildGrid(2, 1) gives
        /// {"Rows":[{"Panels":[{"Code":1}]},{"Panels":[{"Code":1}]}]}, and zero rows gives
        /// {"Rows":[]}.
        /// </summary>
        private static string BuildGrid(int rows, int cols)
        {
            var sb = new StringBuilder();
            sb.Append("{\"Rows\":[");
            for (int r = 0; r < rows; r++)
            {
                if (r > 0) sb.Append(",");
                sb.Append("{\"Panels\":[");
                for (int c = 0; c < cols; c++)
                {
                    if (c > 0) sb.Append(",");
                    sb.Append("{\"Code\":1}");
                }
                sb.Append("]}");
            }
            sb.Append("]}");
            return sb.ToString();
        }

        private static void AddProbe(List<object> probes, string name, string input)
        {
            // The three checks run with no try here, so an exception from any of them reaches the
            // command's catch and ends the run before the file is written.
            bool dim = GridSplitHelper.ExceedsDimensionLimit(input);
            bool row = GridSplitHelper.ExceedsRowLimit(input);
            bool col = GridSplitHelper.ExceedsColumnLimit(input);

            probes.Add(new
            {
                name = name,
                label_name = name,
                label_input_json = input,
                actual_dim = dim,
                actual_row = row,
                actual_col = col
            });
        }
    }
}
