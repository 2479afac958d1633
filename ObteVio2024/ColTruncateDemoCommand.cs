using System;
using Exception = System.Exception;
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
    /// <summary>
    /// Demo command — runs RowTruncationHelper.TruncateEmptyColumns against a
    /// fixed set of Rows/Panels JSON inputs and writes input, output, kept
    /// columns and whether the input was returned unchanged to a JSON file in
    /// the TEMP folder.
    ///
    /// 11 probes:
    ///   - missing Rows key
    ///   - Rows: null + Rows: []
    ///   - rows but no panels
    ///   - single full col
    ///   - single empty col
    ///   - all full cols (3 rows × 2 cols)
    ///   - all empty cols (3 rows × 2 cols)
    ///   - first col empty (2 rows × 2 cols)
    ///   - last col empty (2 rows × 2 cols)
    ///   - middle col empty (3 rows × 3 cols)
    /// </summary>
    public class ColTruncateDemoCommand
    {
        /// <summary>
        /// Like the other demo commands, this overwrites a fixed file in TEMP. An exception from
        /// any probe stops the run before the file is written.
        /// </summary>
        [CommandMethod("LEAFCOLTRUNCATEDEMO")]
        public void LeafColTruncateDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc != null ? doc.Editor : null;
            try
            {
                var probes = new List<object>();

                // Missing / null / empty Rows
                AddProbe(probes, "missing_rows_key", "{\"Name\":\"x\",\"Id\":42}");
                // "Rows":null and "Rows":[] are probed separately from a missing key. A helper
                // could treat the three differently, and each gets its own invariant.
                AddProbe(probes, "rows_null", "{\"Rows\":null}");
                AddProbe(probes, "rows_empty_array", "{\"Rows\":[]}");
                // These rows have no panels, so the grid has zero columns. This is distinct from a
                // column whose panels all have Code 0.
                AddProbe(probes, "rows_but_zero_cols",
                    "{\"Rows\":[{\"Panels\":[]},{\"Panels\":[]}]}");

                // Single-col variants (rows × 1)
                AddProbe(probes, "single_full_col",
                    BuildGridJson(new int[][] { new int[] { 1 } }));
                // Code 0 is how these inputs mark an empty cell. A 1×1 grid with Code 0 is the
                // smallest all-empty case.
                AddProbe(probes, "single_empty_col",
                    BuildGridJson(new int[][] { new int[] { 0 } }));

                // All full / all empty / mixed
                AddProbe(probes, "all_full_cols_3x2",
                    BuildGridJson(new int[][] {
                        new int[] { 1, 1 },
                        new int[] { 1, 1 },
                        new int[] { 1, 1 }
                    }));
                // Every column is empty here, so the kept-column list is expected to have nothing
                // to keep.
                AddProbe(probes, "all_empty_cols_3x2",
                    BuildGridJson(new int[][] {
                        new int[] { 0, 0 },
                        new int[] { 0, 0 },
                        new int[] { 0, 0 }
                    }));
                AddProbe(probes, "first_col_empty_2x2",
                    BuildGridJson(new int[][] {
                        new int[] { 0, 1 },
                        new int[] { 0, 1 }
                    }));
                AddProbe(probes, "last_col_empty_2x2",
                    BuildGridJson(new int[][] {
                        new int[] { 1, 0 },
                        new int[] { 1, 0 }
                    }));
                AddProbe(probes, "middle_col_empty_3x3",
                    BuildGridJson(new int[][] {
                        new int[] { 1, 0, 1 },
                        new int[] { 1, 0, 1 },
                        new int[] { 1, 0, 1 }
                    }));

                var json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                var path = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafcoltruncate_probes.json");
                File.WriteAllText(path, json);

                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFCOLTRUNCATEDEMO: emitted " + probes.Count
                        + " RowTruncationHelper.TruncateEmptyColumns probes to " + path);
                    // These labels must line up with the probe names above. Renaming a probe
                    // without updating the external checks breaks I2 to I12.
                    ed.WriteMessage("\n  Invariants: I1 type / I2 missing_rows_key / I3 rows_null / I4 rows_empty_array / I5 rows_but_zero_cols / I6 single_full_col / I7 single_empty_col / I8 all_full_cols_3x2 / I9 all_empty_cols_3x2 / I10 first_col_empty_2x2 / I11 last_col_empty_2x2 / I12 middle_col_empty_3x3 / I13 kept_count_match / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null) { ed.WriteMessage("\nLEAFCOLTRUNCATEDEMO error: " + ex.Message); }
            }
        }

        /// <summary>
        /// Records whether the helper gave back the very same string instance, not just an equal
        /// one. Equal text from a new string still reports unchanged = false.
        /// </summary>
        private static void AddProbe(List<object> probes, string name, string inputJson)
        {
            List<int> kept;
            var output = RowTruncationHelper.TruncateEmptyColumns(inputJson, out kept);
            // This is a reference comparison on purpose. String.Equals would hide whether the
            // input was passed through untouched.
            var unchanged = object.ReferenceEquals(inputJson, output);
            probes.Add(new
            {
                type = name,
                name = name,
                inputJson = inputJson,
                outputJson = output,
                keptCols = kept,
                unchanged = unchanged,
            });
        }

        /// <summary>
        /// Builds a Rows/Panels grid where grid[row][col] is the panel Code.
        /// Each panel is emitted with an Id and a Seq field.
        /// </summary>
        private static string BuildGridJson(int[][] grid)
        {
            var sb = new StringBuilder();
            sb.Append("{\"Rows\":[");
            for (int r = 0; r < grid.Length; r++)
            {
                if (r > 0) { sb.Append(","); }
                sb.Append("{\"Panels\":[");
                for (int c = 0; c < grid[r].Length; c++)
                {
                    if (c > 0) { sb.Append(","); }
                    sb.Append("{\"Code\":");
                    sb.Append(grid[r][c]);
                    sb.Append(",\"Id\":\"p");
                    sb.Append(r);
                    sb.Append("_");
                    sb.Append(c);
                    sb.Append("\",\"Seq\":");
                    // Seq encodes position as r*100 + c. For example, row 2, column 1 gives 201,
                    // paired with Id "p2_1". It stays unique only while rows have fewer than 100
                    // panels.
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
