using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

using Newtonsoft.Json;

using Leaf.Branch.Utilities;

namespace ObteVio
{
    /// <summary>
    /// Round-trip demo. Invokes
    /// <see cref="RowTruncationHelper.TruncateEmptyRows"/> on a set of canonical
    /// input strings and writes the outputs as JSON for the cross-language
    /// validation leg. Mirrors <see cref="DesignCornerDemoCommand"/>'s
    /// emit_only-first configuration.
    /// </summary>
    public class RowTruncateDemoCommand
    {
        /// <summary>
        /// Writes the TruncateEmptyRows probes to TEMP, replacing the file on each run; the probe
        /// names are the keys used to match results.
        /// </summary>
        [CommandMethod("LEAFROWTRUNCATEDEMO")]
        public void LeafRowTruncateDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc?.Editor;

            try
            {
                var probes = new List<object>();

                // Edge: missing "Rows" key.
                AddProbe(probes, "missing_rows_key",
                    "{\"Name\":\"x\",\"Id\":42}");

                // Edge: "Rows": null.
                AddProbe(probes, "rows_null",
                    "{\"Rows\":null}");

                // Edge: "Rows": [].
                AddProbe(probes, "rows_empty_array",
                    "{\"Rows\":[]}");

                // Single row fully populated.
                AddProbe(probes, "single_full",
                    BuildGridJson(new[] { new[] { 1 } }));

                // Single row all empty.
                AddProbe(probes, "single_empty",
                    BuildGridJson(new[] { new[] { 0 } }));

                // Three rows all populated.
                AddProbe(probes, "all_full_3",
                    BuildGridJson(new[] { new[] { 1, 1 }, new[] { 1, 1 }, new[] { 1, 1 } }));

                // Three rows all empty.
                AddProbe(probes, "all_empty_3",
                    BuildGridJson(new[] { new[] { 0, 0 }, new[] { 0, 0 }, new[] { 0, 0 } }));

                // First row empty, others populated.
                AddProbe(probes, "first_empty",
                    BuildGridJson(new[] { new[] { 0, 0 }, new[] { 1, 1 } }));

                // Last row empty, others populated.
                AddProbe(probes, "last_empty",
                    BuildGridJson(new[] { new[] { 1, 1 }, new[] { 0, 0 } }));

                // Middle row empty, others populated.
                AddProbe(probes, "middle_empty",
                    BuildGridJson(new[] { new[] { 1, 1 }, new[] { 0, 0 }, new[] { 1, 1 } }));

                // Mixed row: [empty, populated, empty] inside one row.
                AddProbe(probes, "mixed_row_has_one",
                    BuildGridJson(new[] { new[] { 0, 1, 0 } }));

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string outPath = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafrowtruncate_probes.json");
                File.WriteAllText(outPath, json);

                if (ed != null)
                {
                    ed.WriteMessage(
                        "\nLEAFROWTRUNCATEDEMO: emitted " + probes.Count +
                        " RowTruncationHelper.TruncateEmptyRows probes to " +
                        outPath);
                    ed.WriteMessage(
                        "\n  Invariants: I1 type / I2 missing_rows_key / I3 rows_null / " +
                        "I4 rows_empty_array / I5 single_full / I6 single_empty / " +
                        "I7 all_full_3 / I8 all_empty_3 / I9 first_empty / I10 last_empty / " +
                        "I11 middle_empty / I12 mixed_row_has_one / I13 kept_count_match / " +
                        "I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFROWTRUNCATEDEMO error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Run the helper and record (input, returned outputJson, keptRows,
        /// whether the output is the same instance as the input).
        /// </summary>
        private static void AddProbe(List<object> probes, string name, string inputJson)
        {
            // keptRows is recorded next to the output so that RestoreEmptyRows probes can reuse
            // the same index lists.
            string outputJson = RowTruncationHelper.TruncateEmptyRows(inputJson, out var keptRows);
            // This tests identity only; it shows whether unchanged input is passed back as the
            // same instance.
            bool returnedBool = ReferenceEquals(inputJson, outputJson);
            probes.Add(new
            {
                name,
                input = name,
                inputJson,
                outputJson,
                keptRows,
                returnedBool,
            });
        }

        /// <summary>
        /// Build a SysJson-shaped grid with
        /// <c>{"Rows":[{"Panels":[{"Code":..,"Id":..,"Seq":..},...]},...]}</c>.
        /// grid[row][col] is the Code, 0 for empty.
        /// </summary>
        private static string BuildGridJson(int[][] grid)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("{\"Rows\":[");
            for (int ri = 0; ri < grid.Length; ri++)
            {
                if (ri > 0) sb.Append(",");
                sb.Append("{\"Panels\":[");
                for (int ci = 0; ci < grid[ri].Length; ci++)
                {
                    if (ci > 0) sb.Append(",");
                    int code = grid[ri][ci];
                    string id = "p" + ri + "_" + ci;
                    // Seq is ri*100+ci, so for example row 1, column 2 gives 102; it is unique
                    // while a row has fewer than 100 panels.
                    int seq = ri * 100 + ci;
                    sb.Append("{\"Code\":").Append(code)
                      .Append(",\"Id\":\"").Append(id)
                      .Append("\",\"Seq\":").Append(seq).Append("}");
                }
                sb.Append("]}");
            }
            sb.Append("]}");
            return sb.ToString();
        }
    }
}
