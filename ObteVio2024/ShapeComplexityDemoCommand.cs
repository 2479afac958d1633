/*
 * Registers an AutoCAD command that runs a fixed list of strings through
 * ShapeComplexityCalculator.CalculateComplexity. Each name, input and result is written as
 * indented JSON in the TEMP folder. The inputs run from null, empty and malformed text, through
 * rows without panels, to small grids of 0 and 1 codes. They always run in the same order, so the
 * file content depends only on the calculator. An exception from a probe, the serialiser or the
 * file write lands in the single catch, which stops the run and reports the message on the command
 * line.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Leaf.Branch.Utilities;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// LEAFSHAPECOMPLEXITYDEMO – emits a deterministic JSON battery of
    /// ShapeComplexityCalculator.CalculateComplexity inputs and outputs to
    /// %TEMP%\leafshapecomplexity_probes.json.
    /// </summary>
    public class ShapeComplexityDemoCommand
    {
        [CommandMethod("LEAFSHAPECOMPLEXITYDEMO")]
        public void LeafShapeComplexityDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // doc is null when no drawing is active. ed then stays null and the messages are
            // skipped, but the file is still written.
            Editor ed = doc?.Editor;

            try
            {
                List<object> probes = new List<object>();

                // 1) Valid JSON inputs spanning the variant grid.
                // 3x3 all-ones with a center hole.
                string threeByThreeHoleJson =
                    "{\"Rows\":[" +
                        "{\"Panels\":[{\"Code\":1},{\"Code\":1},{\"Code\":1}]}," +
                        "{\"Panels\":[{\"Code\":1},{\"Code\":0},{\"Code\":1}]}," +
                        "{\"Panels\":[{\"Code\":1},{\"Code\":1},{\"Code\":1}]}" +
                    "]}";

                // 2x2 checkerboard.
                string checkerboard2x2 =
                    "{\"Rows\":[" +
                        "{\"Panels\":[{\"Code\":1},{\"Code\":0}]}," +
                        "{\"Panels\":[{\"Code\":0},{\"Code\":1}]}" +
                    "]}";

                // 1x3 irregular (one rejected panel).
                string oneByThreeIrregular =
                    "{\"Rows\":[{\"Panels\":[{\"Code\":1},{\"Code\":0},{\"Code\":1}]}]}";

                // 2x2 perfect rectangle.
                string twoByTwoRectangle =
                    "{\"Rows\":[" +
                        "{\"Panels\":[{\"Code\":1},{\"Code\":1}]}," +
                        "{\"Panels\":[{\"Code\":1},{\"Code\":1}]}" +
                    "]}";

                // 2x2 all-zeros.
                string twoByTwoAllZeros =
                    "{\"Rows\":[" +
                        "{\"Panels\":[{\"Code\":0},{\"Code\":0}]}," +
                        "{\"Panels\":[{\"Code\":0},{\"Code\":0}]}" +
                    "]}";

                // Rows without any panels.
                string zeroColsRows =
                    "{\"Rows\":[{\"other\":\"x\"},{\"other\":\"y\"}]}";

                // The null is passed straight to the calculator and comes out as a JSON null in
                // the input field.
                AddProbe(probes, "null_input", null);
                AddProbe(probes, "empty_string", "");
                AddProbe(probes, "malformed_json", "not-json{");
                AddProbe(probes, "missing_rows", "{}");
                AddProbe(probes, "empty_rows_array", "{\"Rows\":[]}");
                // These row objects have no Panels key at all, unlike the all-zero grid, whose
                // panels are present with code 0.
                AddProbe(probes, "zero_cols", zeroColsRows);
                AddProbe(probes, "all_zeros_volume_zero", twoByTwoAllZeros);
                AddProbe(probes, "solid_2x2_all_ones", twoByTwoRectangle);
                AddProbe(probes, "single_hole_3x3", threeByThreeHoleJson);
                AddProbe(probes, "checkerboard_2x2", checkerboard2x2);
                AddProbe(probes, "irregular_1x3", oneByThreeIrregular);

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // If TEMP is unset, Path.Combine receives null and throws, and the catch reports
                // it.
                string savePath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafshapecomplexity_probes.json");
                File.WriteAllText(savePath, json);
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFSHAPECOMPLEXITYDEMO: emitted " + probes.Count + " ShapeComplexityCalculator.CalculateComplexity probes to " + savePath);
                    // These invariant labels are only printed; nothing in this command checks
                    // them.
                    ed.WriteMessage("\n  Invariants: I1 float / I2 null / I3 empty / I4 malformed / I5 missing_rows / I6 empty_rows / I7 zero_cols / I8 volume_zero / I9 solid / I10 hole=0.5 / I11 checker=2.0 / I12 monotone / I13 nonneg / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null) ed.WriteMessage("\nLEAFSHAPECOMPLEXITYDEMO error: " + ex.Message);
            }
        }

        private static void AddProbe(List<object> probes, string name, string input)
        {
            // The calculator is called directly, so an exception for any one input aborts the
            // remaining probes and the file write.
            double val = ShapeComplexityCalculator.CalculateComplexity(input);
            // name and probe hold the same string.
            probes.Add(new { name = name, probe = name, input = input, output = val });
        }
    }
}
