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
    /// Command that runs RowTruncationHelper.TruncateEmptyRows over fixed grids and writes the
    /// outputs and kept indices to a JSON file in TEMP.
    /// </summary>
    public class RowTruncateDemoCommand
    {
        [CommandMethod("LEAFROWTRUNCATEDEMO")]
        public void LeafRowTruncateDemoCommand()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc?.Editor;
            try
            {
                var probes = new List<object>();

                // I2 — missing Rows key.
                AddProbe(probes, "missing_rows_key",
                    "{\"Name\":\"x\",\"Id\":42}");

                // I3 — Rows is null.
                AddProbe(probes, "rows_null",
                    "{\"Rows\":null}");

                // I4 — Rows is empty array.
                AddProbe(probes, "rows_empty_array",
                    "{\"Rows\":[]}");

                // I5 — single row with a full panel.
                AddProbe(probes, "single_full",
                    BuildGridJson(new[] { new[] { 1 } }));

                // I6 — single row with an empty panel.
                AddProbe(probes, "single_empty",
                    BuildGridJson(new[] { new[] { 0 } }));

                // I7 — three rows all full panels.
                AddProbe(probes, "all_full_3",
                    BuildGridJson(new[] { new[] { 1, 1 }, new[] { 1, 1 }, new[] { 1, 1 } }));

                // I8 — three rows all empty panels.
                AddProbe(probes, "all_empty_3",
                    BuildGridJson(new[] { new[] { 0, 0 }, new[] { 0, 0 }, new[] { 0, 0 } }));

                // I9 — leading empty row.
                AddProbe(probes, "first_empty",
                    BuildGridJson(new[] { new[] { 0, 0 }, new[] { 1, 1 } }));

                // I10 — trailing empty row.
                AddProbe(probes, "last_empty",
                    BuildGridJson(new[] { new[] { 1, 1 }, new[] { 0, 0 } }));

                // I11 — middle empty row.
                AddProbe(probes, "middle_empty",
                    BuildGridJson(new[] { new[] { 1, 1 }, new[] { 0, 0 }, new[] { 1, 1 } }));

                // I12 — mixed row with one full panel.
                AddProbe(probes, "mixed_row_has_one",
                    BuildGridJson(new[] { new[] { 0, 1, 0 } }));

                // The file is written only after every probe has succeeded.
                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string path = Path.Combine(Environment.GetEnvironmentVariable("TEMP"),
                                           "leafrowtruncate_probes.json");
                File.WriteAllText(path, json);
                ed?.WriteMessage($"\nLEAFROWTRUNCATEDEMO: emitted {probes.Count} RowTruncationHelper.TruncateEmptyRows probes to {path}");
                ed?.WriteMessage("\n  Invariants: I1 type / I2 missing_rows_key / I3 rows_null / I4 rows_empty_array / I5 single_full / I6 single_empty / I7 all_full_3 / I8 all_empty_3 / I9 first_empty / I10 last_empty / I11 middle_empty / I12 mixed_row_has_one / I13 kept_count_match / I14 py-reimpl byte-exact.");
            }
            catch (Exception ex)
            {
                ed?.WriteMessage($"\nLEAFROWTRUNCATEDEMO error: {ex.Message}");
            }
        }

        /// <summary>
        /// Append a probe to the evidence list. TruncateEmptyRows's out-parameter
        /// is captured into the probe record alongside the input and output.
        /// </summary>
        private static void AddProbe(List<object> probes, string name, string inputJson)
        {
            // keptIndices is recorded exactly as the helper returned it, whether null or empty.
            string result = RowTruncationHelper.TruncateEmptyRows(inputJson, out List<int> keptIndices);
            // True only when the helper returned the very same input string instance.
            bool identityPassthrough = ReferenceEquals(inputJson, result);
            probes.Add(new
            {
                probe = name,
                name,
                input_json = inputJson,
                output = result,
                kept_row_indices = keptIndices,
                output_identity_passthrough = identityPassthrough
            });
        }

        /// <summary>
        /// Build a grid JSON with one `{Code, Id, Seq}` panel object per cell,
        /// where Code is the cell value.
        /// </summary>
        private static string BuildGridJson(int[][] grid)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("{\"Rows\":[");
            for (int r = 0; r < grid.Length; r++)
            {
                if (r > 0) sb.Append(",");
                sb.Append("{\"Panels\":[");
                // Each cell value becomes Code. In these probes, 0 marks an empty panel and 1 a
                // full one.
                for (int c = 0; c < grid[r].Length; c++)
                {
                    if (c > 0) sb.Append(",");
                    int code = grid[r][c];
                    sb.Append("{\"Code\":");
                    sb.Append(code);
                    sb.Append(",\"Id\":\"p");
                    sb.Append(r);
                    sb.Append("_");
                    sb.Append(c);
                    sb.Append("\",\"Seq\":");
                    // Panels sit directly under the root Rows, with no data.final_grid wrapper.
                    // This differs from the restore probe's builder.
                    sb.Append(r * 100 + c);
                    sb.Append("}");
                }
                sb.Append("]}");
            }
            // Closes Rows and the root object.
            sb.Append("]}");
            return sb.ToString();
        }
    }
}
