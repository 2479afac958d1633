/*
 * Calls the three GridSplitHelper limit checks on the same input for each grid string in a fixed
 * list, which includes null, empty and malformed text. Each input and its three booleans are
 * written as indented JSON to leafexceedsdim_probes.json under TEMP. BuildGrid makes the larger
 * grids so that their row and panel counts are exact. AddProbe does not catch, so if any check
 * throws, the outer catch reports the message and no file is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using Leaf.Branch.Utilities;

namespace ObteVio
{
    /// <summary>
    /// Demonstration command.
    /// Drives GridSplitHelper.ExceedsDimensionLimit / ExceedsRowLimit /
    /// ExceedsColumnLimit with a shared set of deterministic
    /// branch-design-json grid inputs and emits a JSON pinning document
    /// that the Python reimplementation harness compares byte-exactly.
    /// </summary>
    public class ExceedsDimDemoCommand
    {
        [CommandMethod("LEAFEXCEEDSDIMDEMO")]
        public void LeafExceedsDimDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor? ed = doc != null ? doc.Editor : null;

            try
            {
                var probes = new List<object>();

                // Reusable grid strings.
                string gridEmptyRows = "{\"Rows\":[]}";
                // This is the same text BuildGrid(1, 1) produces, just as gridEmptyRows matches
                // what BuildGrid(0, n) produces.
                string gridOneByOne = "{\"Rows\":[{\"Panels\":[{\"Code\":1}]}]}";

                // Build grids with various row/col counts for boundary tests.
                string gridThreshold30x1 = BuildGrid(30, 1);   // exactly 30 rows, 1 col
                string gridThreshold1x30 = BuildGrid(1, 30);   // 1 row, exactly 30 cols
                string gridOver30x1 = BuildGrid(31, 1);        // 31 rows, 1 col
                string gridOver1x30 = BuildGrid(1, 31);        // 1 row, 31 cols
                string gridOver31x31 = BuildGrid(31, 31);      // both over

                // The first five probes carry no usable grid: null, empty, non-JSON, no Rows key,
                // and a Rows array with no rows.
                AddProbe(probes, "null_input", null);
                AddProbe(probes, "empty_string", "");
                AddProbe(probes, "malformed_json", "not-json{");
                AddProbe(probes, "missing_rows", "{}");
                AddProbe(probes, "empty_rows_array", gridEmptyRows);
                AddProbe(probes, "at_boundary_1x1", gridOneByOne);
                // Each axis is tried at 30 and at 31 with the other held at 1, so the row result
                // and the column result can be told apart.
                AddProbe(probes, "at_threshold_30x1", gridThreshold30x1);
                AddProbe(probes, "at_threshold_1x30", gridThreshold1x30);
                AddProbe(probes, "exceeds_row_31x1", gridOver30x1);
                AddProbe(probes, "exceeds_col_1x31", gridOver1x30);
                AddProbe(probes, "exceeds_both_31x31", gridOver31x31);

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string outFile = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafexceedsdim_probes.json");
                File.WriteAllText(outFile, json);

                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFEXCEEDSDIMDEMO: emitted " + probes.Count + " GridSplitHelper.Exceeds{Dimension,Row,Column}Limit probes to " + outFile);
                    ed.WriteMessage("\n  Invariants: I1 bool / I2-I6 catch / I7 boundary_1x1=all F / I8 threshold_30x1=all F / I9 threshold_1x30=all F / I10 exceeds_row=(T,T,F) / I11 exceeds_col=(T,F,T) / I12 exceeds_both=(T,T,T) / I13 composition (Dim == Row OR Col) / I14 py-reimpl byte-exact (triple).");
                }
            }
            catch (Exception ex)
            {
                if (ed != null) ed.WriteMessage("\nLEAFEXCEEDSDIMDEMO error: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes rows objects, each with a Panels array of cols identical {"Code":1} entries. A
        /// comma goes before every element but the first, so no trailing comma appears. Example:
        /// BuildGrid(1, 2) gives {"Rows":[{"Panels":[{"Code":1},{"Code":1}]}]}.
        /// </summary>
        private static string BuildGrid(int rows, int cols)
        {
            var sb = new System.Text.StringBuilder();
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
            // All three checks run on the identical input so that each record can be compared for
            // agreement between the combined result and the per-axis results.
            bool exceedsDim = GridSplitHelper.ExceedsDimensionLimit(input);
            bool exceedsRow = GridSplitHelper.ExceedsRowLimit(input);
            bool exceedsCol = GridSplitHelper.ExceedsColumnLimit(input);

            probes.Add(new
            {
                name,
                tag = name,
                input,
                exceedsDimension = exceedsDim,
                exceedsRow,
                exceedsColumn = exceedsCol,
            });
        }
    }
}
