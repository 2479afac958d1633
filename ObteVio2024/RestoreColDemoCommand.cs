using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using Leaf.Branch.Utilities;

namespace ObteVio
{
    /// <summary>
    /// Demo command — LEAFRESTORECOLDEMO. Emits 11
    /// .cs2py fixtures covering RowTruncationHelper.RestoreEmptyColumns:
    /// post-truncation JSON restoration method that rebuilds dropped
    /// empty columns.
    ///
    /// Cases under test:
    ///   1. Null/empty keptColIndices (early-exit branch).
    ///   2. Malformed JSON or missing keys with valid keptColIndices.
    ///   3. No restoration when all columns are kept.
    ///   4. First, last and middle column dropped.
    ///   5. Response rows shorter than keptColIndices.
    /// </summary>
    public class RestoreColDemoCommand
    {
        [CommandMethod("LEAFRESTORECOLDEMO")]
        public void LeafRestoreColDemoCommand()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc != null ? doc.Editor : null;

            try
            {
                var probes = new List<object>();

                // === Original invariant-test probes (11) ===
                // Use small hand-built grid responses, inline to keep the
                // fixture self-contained without requiring placement-grid
                // memory state.

                const string simpleResp = "{\"data\":{\"final_grid\":{\"Rows\":[{\"Panels\":[{\"Code\":7,\"Id\":\"X\",\"Seq\":5}]}]}}}";
                // This is the same shape as simpleResp with different panel values, so the two
                // one-column probes give distinguishable outputs.
                const string wideResp = "{\"data\":{\"final_grid\":{\"Rows\":[{\"Panels\":[{\"Code\":9,\"Id\":\"Y\",\"Seq\":3}]}]}}}";
                // Two-row, 2-col response shape for tests that need
                // 2-panel rows. Inline-typed (not loaded from fixtures
                // since RestoreEmptyColumns takes responseJson as input).
                const string gridResp = "{\"data\":{\"final_grid\":{\"Rows\":["
                    + "{\"Panels\":[{\"Code\":1,\"Id\":\"r1c1\",\"Seq\":1},{\"Code\":2,\"Id\":\"r1c2\",\"Seq\":2}]},"
                    + "{\"Panels\":[{\"Code\":3,\"Id\":\"r2c1\",\"Seq\":3},{\"Code\":4,\"Id\":\"r2c2\",\"Seq\":4}]}]}}}";
                // 1-row, 1-col grid response for tests that need 1-panel
                // response rows against 3 keptColIndices.
                const string smGrid = "{\"data\":{\"final_grid\":{\"Rows\":["
                    + "{\"Panels\":[{\"Code\":3,\"Id\":\"p0\",\"Seq\":11}]}]}}}";

                // null keptColIndices early exit
                AddProbe(probes, "kept_null", simpleResp, null, 2);

                // empty keptColIndices early exit
                AddProbe(probes, "kept_empty", simpleResp, new List<int>(), 2);

                // keptColIndices is valid but covers ALL columns
                // (nothing dropped, no restoration needed).
                AddProbe(probes, "all_kept_no_restore", gridResp, new List<int> { 0, 1 }, 2);

                // malformed JSON
                AddProbe(probes, "malformed_response", "{bad", new List<int> { 0 }, 2);

                // missing "data" key
                AddProbe(probes, "no_data_key", "{\"other\":{}}", new List<int> { 0 }, 2);

                // missing "final_grid" key
                AddProbe(probes, "no_final_grid_key", "{\"data\":{}}", new List<int> { 0 }, 2);

                // missing "Rows" key
                AddProbe(probes, "no_rows_key", "{\"data\":{\"final_grid\":{\"other\":1}}}", new List<int> { 0 }, 2);

                // Drop the FIRST (of 2) column → column 0 is restored.
                AddProbe(probes, "first_col_dropped", simpleResp, new List<int> { 1 }, 2);

                // Drop the LAST (of 2) column → column 1 is restored.
                AddProbe(probes, "last_col_dropped", wideResp, new List<int> { 0 }, 2);

                // Middle drop — column 1 of 3 is restored in every row
                // of the 2-panel response.
                AddProbe(probes, "middle_col_dropped", gridResp, new List<int> { 0, 2 }, 3);

                // 4 original columns, 3 kept + 1 dropped, against a
                // 1-panel response row.
                AddProbe(probes, "response_panels_short", smGrid, new List<int> { 0, 1, 2 }, 4);

                // ============================================================
                // Emit
                // ============================================================

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string outPath = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafrestorecol_probes.json");
                File.WriteAllText(outPath, json);

                if (ed != null)
                {
                    ed.WriteMessage(
                        "\nLEAFRESTORECOLDEMO: emitted "
                        + probes.Count + " RowTruncationHelper.RestoreEmptyColumns probes to " + outPath);
                    ed.WriteMessage(
                        "\n  Invariants: I1 type / I2 kept_null / I3 kept_empty / I4 all_kept_no_restore / I5 malformed_response / I6 no_data_key / I7 no_final_grid_key / I8 no_rows_key / I9 first_col_dropped / I10 last_col_dropped / I11 middle_col_dropped / I12 response_panels_short / I13 row-width invariant / I14 py-reimpl structural.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFRESTORECOLDEMO error: " + ex.Message);
                }
            }
        }

        // ---- Probe helpers ----

        private static void AddProbe(
            List<object> probes,
            string name,
            string responseJson,
            List<int> keptColIndices,
            int originalColCount)
        {
            // The result is compared by reference, not by value, so a returned copy with identical
            // text counts as a restoration.
            string result = RowTruncationHelper.RestoreEmptyColumns(
                responseJson, keptColIndices, originalColCount);

            // `ReferenceEquals(responseJson, result)` tells the
            // py_compile testbed whether responseJson was returned
            // verbatim (no JSON restoration happened).
            bool earlyExitVerbatim = ReferenceEquals(responseJson, result);

            probes.Add(new {
                name = name,
                case_id = name,
                in_responseJson = responseJson,
                in_keptColIndices = keptColIndices,
                in_originalColCount = originalColCount,
                out_jsonText = result,
                out_earlyExitVerbatim = earlyExitVerbatim,
            });
        }
    }
}
