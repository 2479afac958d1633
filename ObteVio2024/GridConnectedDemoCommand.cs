/*
 * Runs GridSplitter.IsGridConnected over a fixed set of inputs and saves each input with its
 * boolean result as an indented JSON array in the TEMP folder. The command builds every probe in
 * order through AddProbe, which calls the checker and appends an anonymous record, while BuildGrid
 * turns small integer matrices into grid JSON. Inputs run from null, empty and malformed strings
 * through grids with no Code 1 panels to diagonal, split and checkerboard layouts. Any exception
 * stops the run and is reported on the command line when an editor exists.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Leaf.Branch.Utilities;
using Newtonsoft.Json;

namespace ObteVio
{
    public class GridConnectedDemoCommand
    {
        [CommandMethod("LEAFGRIDCONNECTEDDEMO")]
        public void LeafGridConnectedDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active document there is no editor, so every message below is skipped but
            // the probes are still written.
            Editor ed = doc != null ? doc.Editor : null;

            try
            {
                var probes = new List<object>();

                AddProbe(probes, "null_input", null);
                AddProbe(probes, "empty_string", "");
                // These raw strings reach the checker unbuilt, so the null, empty, invalid and
                // key-less cases are fed exactly as written.
                AddProbe(probes, "malformed_json", "{not json");
                AddProbe(probes, "missing_rows", "{}");
                AddProbe(probes, "empty_rows_array", "{\"Rows\":[]}");
                AddProbe(probes, "no_code_1_panels", BuildGrid(new[] { new[] { 0, 0, 0 } }));
                AddProbe(probes, "single_panel_code1", BuildGrid(new[] { new[] { 1 } }));
                AddProbe(probes, "single_row_three_code1", BuildGrid(new[] { new[] { 1, 1, 1 } }));
                // Two Code 1 panels touch only at a corner here, and in the checkerboard below
                // every Code 1 panel likewise meets the others only diagonally.
                AddProbe(probes, "diagonal_two_panels", BuildGrid(new[] { new[] { 1, 0 }, new[] { 0, 1 } }));
                AddProbe(probes, "two_disconnected_islands", BuildGrid(new[] { new[] { 1, 0, 0, 1 } }));
                AddProbe(probes, "checkerboard_4x4", BuildGrid(new[]
                {
                    new[] { 1, 0, 1, 0 },
                    new[] { 0, 1, 0, 1 },
                    new[] { 1, 0, 1, 0 },
                    new[] { 0, 1, 0, 1 }
                }));

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // If TEMP is not set, Path.Combine receives null and throws, and the catch below
                // reports it.
                string outPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafgridconnected_probes.json");
                File.WriteAllText(outPath, json);

                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFGRIDCONNECTEDDEMO: emitted " + probes.Count + " GridSplitter.IsGridConnected probes to " + outPath);
                    ed.WriteMessage("\n  Invariants: I1 type / I2 null / I3 empty / I4 malformed / I5 missing_rows / I6 empty_rows / I7 no_code_1 / I8 single_panel / I9 three_code1 / I10 diagonal_8way / I11 disconnected / I12 parse-failure-to-T law / I13 checkerboard_8way_connected / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFGRIDCONNECTEDDEMO error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Builds grid JSON holding only a Code per panel, with one Panels array per inner array.
        /// For example, {{1,0}} gives {"Rows":[{"Panels":[{"Code":1},{"Code":0}]}]}, because commas
        /// go before every element but the first.
        /// </summary>
        private static string BuildGrid(int[][] rows)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("{\"Rows\":[");
            for (int r = 0; r < rows.Length; r++)
            {
                if (r > 0) sb.Append(",");
                sb.Append("{\"Panels\":[");
                for (int c = 0; c < rows[r].Length; c++)
                {
                    if (c > 0) sb.Append(",");
                    sb.Append("{\"Code\":").Append(rows[r][c]).Append("}");
                }
                sb.Append("]}");
            }
            sb.Append("]}");
            return sb.ToString();
        }

        private static void AddProbe(List<object> probes, string name, string gridJson)
        {
            bool observed = GridSplitter.IsGridConnected(gridJson);
            // The verbatim name @observed still serializes as "observed", and name and tag carry
            // the same value.
            probes.Add(new { name = name, tag = name, gridJson = gridJson, @observed = observed });
        }
    }
}
