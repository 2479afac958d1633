/*
 * Feeds fixed grid JSON strings to GridSplitHelper's row and column counting methods and saves
 * each input with both counts to a JSON file under TEMP. The inputs range from null, empty and
 * malformed text to grids of Rows holding Panels with Code values. Probes cover a missing Rows
 * key, an empty Rows array, rows without Panels, all-zero codes, and single-row, single-column and
 * diagonal layouts. The file records only the counts returned; the invariant labels printed
 * afterwards are not checked here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Leaf.Branch.Utilities;
using Newtonsoft.Json;

namespace ObteVio
{
    public class NonEmptyCountDemoCommand
    {
        [CommandMethod("LEAFNONEMPTYCOUNTDEMO")]
        public void LeafNonEmptyCountDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Without an active document the editor is null and all messages are skipped, while
            // the file is still written.
            Editor? ed = doc?.Editor;

            try
            {
                // Each probe is { name, input, rows, columns } where rows/columns = observed return values.
                var probes = new List<object>();

                // The null input is serialized as JSON null, so this entry's input field is null
                // in the probe file.
                AddProbe(probes, "null_input", null);
                AddProbe(probes, "empty_string", "");
                AddProbe(probes, "malformed_json", "not-json{");
                AddProbe(probes, "missing_rows", "{}");
                AddProbe(probes, "empty_rows_array", "{\"Rows\":[]}");
                // Each input is a JSON string with escaped quotes. Here every row lacks a Panels
                // key, while the later probes give each row a Panels array of Code values 0 or 1.
                AddProbe(probes, "rows_without_panels", "{\"Rows\":[{\"other\":\"x\"},{\"other\":\"y\"}]}");
                AddProbe(probes, "no_code_1", "{\"Rows\":[{\"Panels\":[{\"Code\":0},{\"Code\":0}]},{\"Panels\":[{\"Code\":0},{\"Code\":0}]}]}");
                AddProbe(probes, "single_cell_one", "{\"Rows\":[{\"Panels\":[{\"Code\":1}]}]}");
                AddProbe(probes, "one_row_ones", "{\"Rows\":[{\"Panels\":[{\"Code\":1},{\"Code\":1},{\"Code\":1}]}]}");
                AddProbe(probes, "one_col_ones", "{\"Rows\":[{\"Panels\":[{\"Code\":1}]},{\"Panels\":[{\"Code\":1}]},{\"Panels\":[{\"Code\":1}]}]}");
                // The diagonal grid places a single Code 1 in a different row and column of a 3 by
                // 3 grid.
                AddProbe(probes, "sparse_diagonal", "{\"Rows\":[{\"Panels\":[{\"Code\":1},{\"Code\":0},{\"Code\":0}]},{\"Panels\":[{\"Code\":0},{\"Code\":1},{\"Code\":0}]},{\"Panels\":[{\"Code\":0},{\"Code\":0},{\"Code\":1}]}]}");

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string probePath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafnonemptycount_probes.json");
                File.WriteAllText(probePath, json);
                if (ed != null)
                {
                    // The doubled braces in the interpolated string print literal braces, so the
                    // message reads CountNonEmpty{Rows,Columns}.
                    ed.WriteMessage($"\nLEAFNONEMPTYCOUNTDEMO: emitted {probes.Count} GridSplitHelper.CountNonEmpty{{Rows,Columns}} probes to {probePath}");
                    ed.WriteMessage("\n  Invariants: I1 int / I2 null / I3 empty / I4 malformed / I5 missing_rows / I6 empty_rows / I7 no_code1 / I8 single=1x1 / I9 one_row=(1,3) / I10 one_col=(3,1) / I11 diagonal=(3,3) / I12 nonneg / I13 row_upper_bound / I14 py-reimpl byte-exact (both).");
                }
            }
            catch (System.Exception ex)
            {
                if (ed != null)
                    ed.WriteMessage($"\nLEAFNONEMPTYCOUNTDEMO error: {ex.Message}");
            }
        }

        private static void AddProbe(List<object> probes, string name, string input)
        {
            // Both counts come from the same input string, each through a separate call. An
            // exception from either call ends the run before the file is written.
            int rows = GridSplitHelper.CountNonEmptyRows(input);
            int columns = GridSplitHelper.CountNonEmptyColumns(input);
            probes.Add(new { name, input, rows, columns });
        }
    }
}
