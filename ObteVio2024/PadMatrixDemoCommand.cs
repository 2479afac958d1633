using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio
{
    // LEAFPADMATRIXDEMO — runs
    // ObteVio.Diagnostics.StringerSmokeProbe.PadMatrixJsonForSolver on
    // a set of hand-built section JSON objects (no Rows key, empty Rows, and
    // several Code 0/1 grids of different shapes) and dumps a JSON array of
    // {name, inputCase, inputJson, paddedJson} entries to
    // %TEMP%\leafpadmatrix_probes.json. inputJson / paddedJson are the compact
    // JSON text of the object before and after padding in place.
    //
    // No drawing is read or modified; output goes to the editor only.
    // =========================================================================
    public class PadMatrixDemoCommand
    {
        [CommandMethod("LEAFPADMATRIXDEMO")]
        public void LeafPadMatrixDemoCommand()
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc =
                Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc?.Editor;
            try
            {
                List<object> probes = new List<object>();

                // 1. No Rows key.
                AddProbe(probes, "rows_no_key", JObject.Parse(
                    "{\"Dwgname\":\"smoke\"}"));

                // 2. Rows array exists but length 0.
                AddProbe(probes, "rows_empty_array", JObject.Parse(
                    "{\"Rows\":[]}"));

                // 3. 1x1 panel with Code=1.
                AddProbe(probes, "single_cell_active", BuildMatrix(new int[,] { { 1 } }));

                // 4. 1x1 panel with Code=0.
                AddProbe(probes, "single_cell_empty", BuildMatrix(new int[,] { { 0 } }));

                // 5. 2x2, every cell Code=1.
                AddProbe(probes, "2x2_solid", BuildMatrix(new int[,] {
                    { 1, 1 } ,
                    { 1, 1 } ,
                }));

                // 6. 2x2, Code=1 on the diagonal.
                AddProbe(probes, "2x2_mixed", BuildMatrix(new int[,] {
                    { 1, 0 } ,
                    { 0, 1 } ,
                }));

                // 7. 3x3 solid.
                AddProbe(probes, "3x3_solid", BuildMatrix(new int[,] {
                    { 1, 1, 1 } ,
                    { 1, 1, 1 } ,
                    { 1, 1, 1 } ,
                }));

                // 8. 3x3 checker.
                AddProbe(probes, "3x3_checker", BuildMatrix(new int[,] {
                    { 1, 0, 1 } ,
                    { 0, 1, 0 } ,
                    { 1, 0, 1 } ,
                }));

                // 9. Wide rectangular — 1 row x 5 cols.
                AddProbe(probes, "1x5_wide", BuildMatrix(new int[,] {
                    { 1, 1, 1, 1, 1 } ,
                }));

                // 10. Tall rectangular — 5 rows x 1 col.
                AddProbe(probes, "5x1_tall", BuildMatrix(new int[,] {
                    { 1 } ,
                    { 1 } ,
                    { 1 } ,
                    { 1 } ,
                    { 1 } ,
                }));

                // 11. 4x4 all Code=1 except the bottom-right corner.
                AddProbe(probes, "4x4_mostly_active", BuildMatrix(new int[,] {
                    { 1, 1, 1, 1 } ,
                    { 1, 1, 1, 1 } ,
                    { 1, 1, 1, 1 } ,
                    { 1, 1, 1, 0 } ,
                }));

                string json = JsonConvert.SerializeObject(probes, Newtonsoft.Json.Formatting.Indented);
                string path = Path.Combine(Environment.GetEnvironmentVariable("TEMP"),
                    "leafpadmatrix_probes.json");
                File.WriteAllText(path, json);
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFPADMATRIXDEMO: emitted " + probes.Count +
                        " StringerSmokeProbe.PadMatrixJsonForSolver probes to " + path);
                    ed.WriteMessage(
                        "\n  Invariants: I1 type / I2 no_key noop / I3 empty noop / " +
                        "I4-I11 padding +2x+2 per probe / I12 corner empty shape / " +
                        "I13 Code=1 parity / I14 py-reimpl byte-exact.");
                }
            }
            catch (System.Exception ex)
            {
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFPADMATRIXDEMO error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// The same JObject is serialized before and after padding, so inputJson must be captured
        /// first. PadMatrixJsonForSolver mutates the object in place.
        /// </summary>
        private static void AddProbe(List<object> probes, string name, JObject jsonObj)
        {
            // Compact JSON text before padding.
            string inputJson = jsonObj.ToString(Newtonsoft.Json.Formatting.None);

            // Pad in place (mutates jsonObj, same JObject).
            ObteVio.Diagnostics.StringerSmokeProbe.PadMatrixJsonForSolver(jsonObj);

            // Formatting.None keeps both snapshots compact and directly comparable as strings.
            string paddedJson = jsonObj.ToString(Newtonsoft.Json.Formatting.None);

            probes.Add(new {
                name,
                inputCase = name,
                inputJson,
                paddedJson
            });
        }

        /// <summary>Build a JObject with Dwgname, Sequences, Modify and a Rows
        /// array whose Panels cells (Code, Id, Seq, InverterId, StringInputNumber)
        /// take their Code from the grid. Cells with Code=1 get sequential ids
        /// P0000, P0001, ...; all other cells get an empty id.</summary>
        private static JObject BuildMatrix(int[,] grid)
        {
            // GetLength on a rectangular array guarantees that every row has the same column
            // count.
            int rows = grid.GetLength(0);
            int cols = grid.GetLength(1);

            JObject root = new JObject();
            root["Dwgname"] = "smoke";
            // new JArray(4) is a one-element array holding the integer 4, not an array of capacity
            // 4.
            root["Sequences"] = new JArray(4);
            root["Modify"] = new JArray();

            JArray cells = new JArray();
            int activeCount = 0;
            for (int r = 0; r < rows; r++)
            {
                JArray rowArr = new JArray();
                for (int c = 0; c < cols; c++)
                {
                    int code = grid[r, c];
                    JObject cell = new JObject
                    {
                        ["Code"] = code,
                        ["Id"] = (code == 1 ? string.Format("P{0:D4}", activeCount) : ""),
                        ["Seq"] = 0,
                        ["InverterId"] = -1,
                        ["StringInputNumber"] = 0
                    };
                    // The counter moves only after the Id is assigned, so numbering starts at
                    // P0000.
                    if (code == 1) activeCount++;
                    rowArr.Add(cell);
                }
                JObject row = new JObject() { ["Panels"] = rowArr };
                cells.Add(row);
            }
            root["Rows"] = cells;
            return root;
        }
    }
}
