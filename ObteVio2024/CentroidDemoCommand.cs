using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;

using ObteVio.CombinerPlacement;

using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Parity demo. Probes the C# CombinerPositioner.ComputeCentroid
    /// port against the same probe table used by
    /// scripts/leaf-geometry/port_verify_combiner_centroid.py and writes the
    /// probe results as JSON to the TEMP folder.
    /// </summary>
    public class CentroidDemoCommand
    {
        /// <summary>
        /// Runs a fixed probe table through CombinerPositioner.ComputeCentroid and writes every
        /// input with its result to a JSON file under TEMP, so the output can be diffed against a
        /// reference run of the same table.
        /// </summary>
        [CommandMethod("LEAFCENTROIDDEMO")]
        public void LeafCentroidDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active document the editor stays null; probes still run and the file is
            // still written, but nothing is reported to the command line.
            Editor ed = doc?.Editor;
            try
            {
                // The order of AddProbe calls is the order of the JSON array, so adding or moving
                // a probe changes the file that is compared.
                List<object> probes = new List<object>();

                // I2 empty list
                AddProbe(probes, "empty_group", new List<List<double[]>> { });

                // I3 single null entry / I4 all-null entries
                AddProbe(probes, "null_panels_only", new List<List<double[]>> { null });
                // Two null strings check that skipping nulls does not depend on how many there
                // are.
                AddProbe(probes, "all_null_panels", new List<List<double[]>> { null, null });

                // I5 single panel at origin
                AddProbe(probes, "single_panel_origin", new List<List<double[]>>
                {
                    new List<double[]> { new double[] { 0.0, 0.0 } }
                });

                // I6 single panel non-zero
                AddProbe(probes, "single_panel_nonzero", new List<List<double[]>>
                {
                    new List<double[]> { new double[] { 5.0, 7.0 } }
                });

                // I7 two panels balanced
                AddProbe(probes, "symmetric_pair", new List<List<double[]>>
                {
                    new List<double[]> { new double[] { -3.0, -4.0 }, new double[] { 3.0, 4.0 } }
                });

                // I8 three panels in an axis-aligned row
                AddProbe(probes, "axis_aligned_three", new List<List<double[]>>
                {
                    new List<double[]> { new double[] { 0.0, 0.0 }, new double[] { 2.0, 0.0 }, new double[] { 4.0, 0.0 } }
                });

                // I9 multi-string mix: two strings, balanced symmetric
                AddProbe(probes, "multi_string_balanced", new List<List<double[]>>
                {
                    new List<double[]> { new double[] { 0.0, 0.0 }, new double[] { 2.0, 0.0 } },
                    new List<double[]> { new double[] { 0.0, 2.0 }, new double[] { 2.0, 2.0 } }
                });

                // I10 null intermixed with real entries
                AddProbe(probes, "mixed_null_and_real", new List<List<double[]>>
                {
                    null,
                    new List<double[]> { new double[] { 0.0, 0.0 }, new double[] { 4.0, 0.0 }, new double[] { 8.0, 0.0 } },
                    null
                });

                // I11 fractional centroid: 1 + 2 + 2 = 5 / 3
                AddProbe(probes, "fractional_mean", new List<List<double[]>>
                {
                    new List<double[]> { new double[] { 1.0, 0.0 }, new double[] { 2.0, 0.0 }, new double[] { 2.0, 0.0 } }
                });

                // I12 large coordinates -> stability
                AddProbe(probes, "large_coord_stability", new List<List<double[]>>
                {
                    new List<double[]> {
                        // Seven points centred on 1000000, so the expected mean is exactly
                        // (1000000, 1000000); any drift shows up as a nonzero fractional part in
                        // the dump.
                        new double[] { 999997.0, 999997.0 },
                        new double[] { 999998.0, 999998.0 },
                        new double[] { 999999.0, 999999.0 },
                        new double[] { 1000000.0, 1000000.0 },
                        new double[] { 1000001.0, 1000001.0 },
                        new double[] { 1000002.0, 1000002.0 },
                        new double[] { 1000003.0, 1000003.0 }
                    }
                });

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // If TEMP is unset, Path.Combine throws on the null and the catch below reports
                // it, so no file is written.
                string probePath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafcentroid_probes.json");
                File.WriteAllText(probePath, json);
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFCENTROIDDEMO: emitted " + probes.Count + " CombinerPositioner.ComputeCentroid probes to " + probePath);
                    ed.WriteMessage("\n  Invariants: I1 count / I2 empty / I3 null-only / I4 all-null / I5 origin / I6 single / I7 sym-pair / I8 three-row / I9 multi-string / I10 mixed-null / I11 fractional / I12 large-coord / I13 translation / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                // Any failure, in a probe or in writing the file, aborts the whole run; no partial
                // JSON is written because the file is only written after every probe finishes.
                if (ed != null) ed.WriteMessage("\nLEAFCENTROIDDEMO error: " + ex.Message);
            }
        }

        // Build a CombinerGroup with strings carrying the provided panel coordinates.
        // Each inner double[] grid entry is {x, y} mapped to one PanelInputXY in a
        // per-string StringSummary.Panels list. Entries equal to null map to null Panels
        // (so the probes traverse the same nullable-collection path the C# hot loop sees).
        private static void AddProbe(List<object> probes, string name, List<List<double[]>> groups)
        {
            // One CombinerGroup per probe, with one StringSummary per outer list entry in the same
            // order.
            CombinerGroup group = new CombinerGroup();
            List<object> json = new List<object>();
            for (int i = 0; i < groups.Count; i++)
            {
                List<double[]> entry = groups[i];
                if (entry == null)
                {
                    group.Strings.Add(new StringSummary
                    {
                        Panels = null,
                    });
                    // The cast to object gives the anonymous member a type, so the JSON records an
                    // explicit null for this string.
                    json.Add(new { Panels = (object)null });
                    continue;
                }
                List<PanelInputXY> panels = new List<PanelInputXY>();
                List<double[]> roundTrip = new List<double[]>();
                for (int j = 0; j < entry.Count; j++)
                {
                    // Each inner array must have at least two elements; a shorter one throws
                    // IndexOutOfRangeException and ends the whole command through the outer catch.
                    double xv = entry[j][0];
                    double yv = entry[j][1];
                    panels.Add(new PanelInputXY { Center = new XY(xv, yv) });
                    // The input echo is rebuilt from the same xv and yv handed to the engine, so
                    // the JSON shows exactly what was probed.
                    roundTrip.Add(new double[] { xv, yv });
                }
                group.Strings.Add(new StringSummary
                {
                    Panels = panels,
                });
                json.Add(new { Panels = roundTrip });
            }
            // Called even for an empty or all-null group, so the dump records whatever X and Y the
            // routine returns for those cases rather than skipping them.
            XY result = CombinerPositioner.ComputeCentroid(group);
            probes.Add(new
            {
                Name = name,
                Tag = name,
                Input = json,
                X = result.X,
                Y = result.Y
            });
        }
    }
}
