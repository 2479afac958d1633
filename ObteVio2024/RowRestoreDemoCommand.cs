/*
 * Builds a fixed list of named cases, runs each through RowTruncationHelper.RestoreEmptyRows, and
 * writes the inputs and outputs as indented JSON to a file in the TEMP directory.
 * BuildResponseJson turns nested int arrays into the data/final_grid/Rows/Panels string that the
 * helper is given. AddProbe calls the helper and appends one anonymous record per case. The
 * command method adds the cases in source order, so the JSON array keeps that order, then writes
 * the file and reports to the editor. Any exception is caught and reported only when an editor
 * exists.
 */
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
    /// <see cref="RowTruncationHelper.RestoreEmptyRows"/> on a set of canonical
    /// input pairs and writes the outputs as JSON for the cross-language
    /// validation leg. Mirrors <see cref="RowTruncateDemoCommand"/>'s
    /// emit_only-first configuration.
    /// </summary>
    public class RowRestoreDemoCommand
    {
        [CommandMethod("LEAFROWRESTOREDEMO")]
        public void LeafRowRestoreDemoCommand()
        {
            // With no active document, doc and ed are null; every editor write below checks ed, so
            // the file is still produced.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc?.Editor;

            try
            {
                // Holds anonymous-type records, so Json.NET uses the property names exactly as
                // they are written in AddProbe.
                var probes = new List<object>();

                // Edge: null keptRowIndices.
                AddProbe(probes, "null_kept",
                    BuildResponseJson(new int[0][][]),
                    null,
                    originalRowCount: 3);

                // Edge: empty keptRowIndices.
                AddProbe(probes, "empty_kept",
                    BuildResponseJson(new int[0][][]),
                    new List<int>(),
                    originalRowCount: 3);

                // Edge: keptRowIndices.Count == originalRowCount.
                AddProbe(probes, "all_kept_match_count",
                    BuildResponseJson(new int[][][]
                    {
                        new[] { new[] { 1 }, new[] { 1 }, new[] { 1 } },
                        new[] { new[] { 1 }, new[] { 1 }, new[] { 1 } },
                        new[] { new[] { 1 }, new[] { 1 }, new[] { 1 } },
                    }),
                    new List<int> { 0, 1, 2 },
                    originalRowCount: 3);

                // Error path: data null.
                AddProbe(probes, "data_null",
                    "{}",
                    new List<int> { 0 },
                    originalRowCount: 3);

                // Error path: data.final_grid null.
                AddProbe(probes, "final_grid_null",
                    "{\"data\":{}}",
                    new List<int> { 0 },
                    originalRowCount: 3);

                // Error path: data.final_grid.rows null.
                AddProbe(probes, "rows_null",
                    "{\"data\":{\"final_grid\":{}}}",
                    new List<int> { 0 },
                    originalRowCount: 3);

                // Restore one middle empty row: original 3 rows, 2 kept.
                AddProbe(probes, "simple_restore_middle",
                    BuildResponseJson(new int[][][]
                    {
                        new[] { new[] { 1 }, new[] { 1 }, new[] { 1 }, new[] { 1 } },
                        new[] { new[] { 1 }, new[] { 1 }, new[] { 1 }, new[] { 1 } },
                    }),
                    new List<int> { 0, 2 },
                    originalRowCount: 3);

                // Restore the first row as empty: original 2 rows, 1 kept.
                AddProbe(probes, "restore_first_empty",
                    BuildResponseJson(new int[][][]
                    {
                        new[] { new[] { 1 }, new[] { 1 }, new[] { 1 } },
                    }),
                    new List<int> { 1 },
                    originalRowCount: 2);

                // Restore the last row as empty.
                AddProbe(probes, "restore_last_empty",
                    BuildResponseJson(new int[][][]
                    {
                        new[] { new[] { 1 }, new[] { 1 }, new[] { 1 } },
                    }),
                    new List<int> { 0 },
                    originalRowCount: 2);

                // Multi empty rows interleaved: rows 1 and 3 empty out of 5.
                AddProbe(probes, "multi_empty_interleave",
                    BuildResponseJson(new int[][][]
                    {
                        new[] { new[] { 1 }, new[] { 1 } },
                        new[] { new[] { 1 }, new[] { 1 } },
                        new[] { new[] { 1 }, new[] { 1 } },
                    }),
                    new List<int> { 0, 2, 4 },
                    originalRowCount: 5);

                // Column count of restored empty rows.
                AddProbe(probes, "num_cols_from_first_row",
                    BuildResponseJson(new int[][][]
                    {
                        new[] { new[] { 1 }, new[] { 1 }, new[] { 1 }, new[] { 1 }, new[] { 1 } },
                        new[] { new[] { 1 }, new[] { 1 }, new[] { 1 }, new[] { 1 }, new[] { 1 } },
                    }),
                    new List<int> { 0, 2 },
                    originalRowCount: 3);

                // Indented output is written as-is; a different Formatting value changes the
                // file's bytes.
                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // If TEMP is unset, GetEnvironmentVariable returns null and Path.Combine throws
                // ArgumentNullException, which the catch below reports.
                string outPath = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafrowrestore_probes.json");
                // Replaces any earlier file of the same name on each run.
                File.WriteAllText(outPath, json);

                if (ed != null)
                {
                    ed.WriteMessage(
                        "\nLEAFROWRESTOREDEMO: emitted " + probes.Count +
                        " RowTruncationHelper.RestoreEmptyRows probes to " +
                        outPath);
                    // This list is fixed text, not built from the probes; I1, I13 and I14 name no
                    // probe entry, so adding a case does not update it.
                    ed.WriteMessage(
                        "\n  Invariants: I1 type / I2 null_kept / I3 empty_kept / " +
                        "I4 all_kept_match_count / I5 data_null / I6 final_grid_null / " +
                        "I7 rows_null / I8 simple_restore_middle / I9 restore_first_empty / " +
                        "I10 restore_last_empty / I11 multi_empty_interleave / " +
                        "I12 num_cols_from_first_row / I13 restored_row_count / " +
                        "I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null)
                {
                    // Only the exception message is shown, with no type or stack trace.
                    ed.WriteMessage("\nLEAFROWRESTOREDEMO error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Run the helper and record the inputs, the returned JSON and
        /// whether it is the same instance as the input.
        /// </summary>
        private static void AddProbe(List<object> probes, string name, string responseJson,
            List<int> keptRowIndices, int originalRowCount)
        {
            // The null and empty keptRowIndices cases reach the helper unchanged; whatever it
            // returns, or throws, decides what is recorded.
            string outputJson = RowTruncationHelper.RestoreEmptyRows(responseJson, keptRowIndices, originalRowCount);
            // ReferenceEquals tests identity, not text. It is true only when the helper hands back
            // the very input string object, and false for a new string with equal content.
            bool returnedBool = ReferenceEquals(responseJson, outputJson);
            // The name is stored twice, as name and as input, so every record carries both keys.
            probes.Add(new
            {
                name,
                input = name,
                responseJson,
                keptRowIndices,
                originalRowCount,
                outputJson,
                returnedBool,
            });
        }

        /// <summary>
        /// Build a SysJson-shaped response that
        /// <see cref="RowTruncationHelper.RestoreEmptyRows"/> would parse:
        /// <c>{"data":{"final_grid":{"Rows":[{"Panels":[{"Code":..,"Id":..,"Seq":..},...]},...]}}}</c>.
        /// rows[row][col][0] is the Code, 0 for empty.
        /// </summary>
        private static string BuildResponseJson(int[][][] rows)
        {
            // Example: rows = { { {1},{1} } } yields
            // {"data":{"final_grid":{"Rows":[{"Panels":[{"Code":1,"Id":"p0_0","Seq":0},{"Code":1,"Id":"p0_1","Seq":1}]}]}}};
            // an empty rows array yields {"data":{"final_grid":{"Rows":[]}}}.
            var sb = new System.Text.StringBuilder();
            sb.Append("{\"data\":{\"final_grid\":{\"Rows\":[");
            for (int ri = 0; ri < rows.Length; ri++)
            {
                // A comma goes before every row except the first, so the array has no leading or
                // trailing comma.
                if (ri > 0) sb.Append(",");
                sb.Append("{\"Panels\":[");
                int[][] rowCells = rows[ri];
                for (int ci = 0; ci < rowCells.Length; ci++)
                {
                    if (ci > 0) sb.Append(",");
                    // Only element 0 of each cell is read and any further elements are ignored; a
                    // cell with no elements throws IndexOutOfRangeException.
                    int code = rowCells[ci][0];
                    string id = "p" + ri + "_" + ci;
                    // Seq encodes position as row*100+col, e.g. row 1, col 3 gives 103; values
                    // stay distinct while each row has fewer than 100 panels.
                    int seq = ri * 100 + ci;
                    sb.Append("{\"Code\":");
                    sb.Append(code);
                    sb.Append(",\"Id\":\"");
                    sb.Append(id);
                    sb.Append("\",\"Seq\":");
                    sb.Append(seq);
                    sb.Append("}");
                }
                sb.Append("]}");
            }
            // Closes, in order, the Rows array, final_grid, data and the root object.
            sb.Append("]}}}");
            return sb.ToString();
        }
    }
}
