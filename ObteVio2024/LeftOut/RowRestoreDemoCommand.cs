/*
 * Registers an AutoCAD command that runs RowTruncationHelper.RestoreEmptyRows on a fixed set of
 * inputs and writes each input and its result to a JSON file in the TEMP folder. Each case goes
 * through AddProbe, which calls the helper and records whether the returned string is the very
 * same object as the input. BuildResponseJson produces the nested data.final_grid.Rows[].Panels[]
 * text that most cases pass in, and a few cases pass hand-written JSON with levels missing. An
 * exception anywhere ends the run and only its message is shown.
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
    public class RowRestoreDemoCommand
    {
        [CommandMethod("LEAFROWRESTOREDEMO")]
        public void LeafRowRestoreDemoCommand()
        {
            // With no active document, doc is null and ed becomes null too, so every
            // ed?.WriteMessage below is skipped quietly instead of throwing.
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc?.Editor;
            try
            {
                // In every built case the number of rows passed equals the number of kept indices,
                // e.g. two rows for { 0, 2 } with an original count of 3, and zero rows for the
                // null and empty index cases.
                var probes = new List<object>();

                // I2 — null keptRowIndices.
                AddProbe(probes, "null_kept",
                    BuildResponseJson(Array.Empty<int[][]>()),
                    null, 3);

                // I3 — empty keptRowIndices.
                AddProbe(probes, "empty_kept",
                    BuildResponseJson(Array.Empty<int[][]>()),
                    new List<int>(), 3);

                // I4 — kept count equals original count.
                AddProbe(probes, "all_kept_match_count",
                    BuildResponseJson(new[] {
                        new[] { new[] { 1 }, new[] { 1 }, new[] { 1 } },
                        new[] { new[] { 1 }, new[] { 1 }, new[] { 1 } },
                        new[] { new[] { 1 }, new[] { 1 }, new[] { 1 } },
                    }),
                    new List<int> { 0, 1, 2 }, 3);

                // I5 — missing data key.
                AddProbe(probes, "data_null", "{}",
                    new List<int> { 0 }, 3);

                // I6 — data.final_grid absent.
                AddProbe(probes, "final_grid_null", "{\"data\":{}}",
                    new List<int> { 0 }, 3);

                // I7 — final_grid present but Rows missing.
                AddProbe(probes, "rows_null",
                    "{\"data\":{\"final_grid\":{}}}",
                    new List<int> { 0 }, 3);

                // I8 — single empty row restored in the middle.
                AddProbe(probes, "simple_restore_middle",
                    BuildResponseJson(new[] {
                        new[] { new[] { 1 }, new[] { 1 }, new[] { 1 }, new[] { 1 } },
                        new[] { new[] { 1 }, new[] { 1 }, new[] { 1 }, new[] { 1 } },
                    }),
                    new List<int> { 0, 2 }, 3);

                // I9 — restore empty row at index 0 (leading).
                AddProbe(probes, "restore_first_empty",
                    BuildResponseJson(new[] {
                        new[] { new[] { 1 }, new[] { 1 }, new[] { 1 } },
                    }),
                    new List<int> { 1 }, 2);

                // I10 — restore empty row at index 1 (trailing).
                AddProbe(probes, "restore_last_empty",
                    BuildResponseJson(new[] {
                        new[] { new[] { 1 }, new[] { 1 }, new[] { 1 } },
                    }),
                    new List<int> { 0 }, 2);

                // I11 — multiple empty rows interleaved.
                AddProbe(probes, "multi_empty_interleave",
                    BuildResponseJson(new[] {
                        new[] { new[] { 1 }, new[] { 1 } },
                        new[] { new[] { 1 }, new[] { 1 } },
                        new[] { new[] { 1 }, new[] { 1 } },
                    }),
                    new List<int> { 0, 2, 4 }, 5);

                // I12 — five-panel rows with one empty row between them.
                AddProbe(probes, "num_cols_from_first_row",
                    BuildResponseJson(new[] {
                        new[] { new[] { 1 }, new[] { 1 }, new[] { 1 }, new[] { 1 }, new[] { 1 } },
                        new[] { new[] { 1 }, new[] { 1 }, new[] { 1 }, new[] { 1 }, new[] { 1 } },
                    }),
                    new List<int> { 0, 2 }, 3);

                // Records keep the order they were added in, and the null keptRowIndices of the
                // first case is written as a JSON null.
                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // GetEnvironmentVariable returns null when TEMP is unset, and Path.Combine then
                // throws; the catch below reports that as an error.
                string path = Path.Combine(Environment.GetEnvironmentVariable("TEMP"),
                                           "leafrowrestore_probes.json");
                // WriteAllText replaces any file left by an earlier run.
                File.WriteAllText(path, json);
                ed?.WriteMessage($"\nLEAFROWRESTOREDEMO: emitted {probes.Count} RowTruncationHelper.RestoreEmptyRows probes to {path}");
                // The label list names fourteen invariants, while eleven probes are written; I1,
                // I13 and I14 have no probe of their own in the list above.
                ed?.WriteMessage("\n  Invariants: I1 type / I2 null_kept / I3 empty_kept / I4 all_kept_match_count / I5 data_null / I6 final_grid_null / I7 rows_null / I8 simple_restore_middle / I9 restore_first_empty / I10 restore_last_empty / I11 multi_empty_interleave / I12 num_cols_from_first_row / I13 restored_row_count / I14 py-reimpl byte-exact.");
            }
            catch (Exception ex)
            {
                ed?.WriteMessage($"\nLEAFROWRESTOREDEMO error: {ex.Message}");
            }
        }

        /// <summary>
        /// keptRowIndices and originalRowCount are handed to the helper unchanged, including a null
        /// list, so each case tests exactly what the caller wrote.
        /// </summary>
        private static void AddProbe(List<object> probes, string name, string responseJson,
                                     List<int> keptRowIndices, int originalRowCount)
        {
            string result = RowTruncationHelper.RestoreEmptyRows(responseJson, keptRowIndices, originalRowCount);
            // True only when the helper returns the same string instance it received; an equal but
            // rebuilt string gives false.
            bool identityPassthrough = ReferenceEquals(responseJson, result);
            // Property names of the anonymous object become the JSON keys, so the name shorthand
            // produces a key "name" that repeats the "probe" value.
            probes.Add(new
            {
                probe = name,
                name,
                responseJson_input = responseJson,
                keptRowIndices_input = keptRowIndices,
                originalRowCount_input = originalRowCount,
                output = result,
                output_identity_passthrough = identityPassthrough
            });
        }

        /// <summary>
        /// Each rows[i][j] is an array whose first element becomes the panel Code, and any further
        /// elements are ignored. For example, two rows of one panel give
        /// {"data":{"final_grid":{"Rows":[{"Panels":[{"Code":1,"Id":"p0_0","Seq":0}]},{"Panels":[{"Code":1,"Id":"p1_0","Seq":100}]}]}}}.
        /// </summary>
        private static string BuildResponseJson(int[][][] rows)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("{\"data\":{\"final_grid\":{\"Rows\":[");
            for (int i = 0; i < rows.Length; i++)
            {
                // A separator goes before every row except the first, so the array never has a
                // leading or trailing comma.
                if (i > 0) sb.Append(",");
                sb.Append("{\"Panels\":[");
                var row = rows[i];
                for (int j = 0; j < row.Length; j++)
                {
                    if (j > 0) sb.Append(",");
                    // An empty inner array here would throw IndexOutOfRangeException.
                    int code = row[j][0];
                    string id = $"p{i}_{j}";
                    // Seq packs row and column as i * 100 + j, e.g. row 1, panel 3 gives 103.
                    // Values stay distinct only while a row has fewer than 100 panels.
                    int seq = i * 100 + j;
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
            // Closes the Rows array, then final_grid, data and the outer object opened above.
            sb.Append("]}}}");
            return sb.ToString();
        }
    }
}
