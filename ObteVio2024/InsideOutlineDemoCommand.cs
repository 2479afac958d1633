/*
 * Registers an AutoCAD command that calls CombinerStringOptimizer.IsInsideAnyOutline on eleven
 * fixed point-and-outline cases. It writes each case's name, point, polygons and returned bool as
 * indented JSON under the TEMP folder. The cases cover hits and misses on squares, a triangle and
 * an L shape, plus an empty outline list and degenerate one- and two-vertex polygons. Probes
 * appear in the JSON in the order the AddProbe calls are made. Editor messages are skipped when no
 * document is active.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio.CombinerPlacement;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Byte-parity probe tool. Emits CombinerStringOptimizer.IsInsideAnyOutline
    /// outputs for py reimpl byte-parity verification.
    /// </summary>
    public class InsideOutlineDemoCommand
    {
        [CommandMethod("LEAFINSIDEOUTLINEDEMO")]
        public void LeafInsideOutlineDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // doc?.Editor leaves ed null when no document is open, which is why every WriteMessage
            // below is guarded.
            Editor ed = doc?.Editor;

            try
            {
                var probes = new List<object>();

                // Fixed outline shapes (closed, 4-sided unit square + 2nd disjoint square)
                var unitSquare = new List<XY>
                {
                    new XY(0.0, 0.0), new XY(1.0, 0.0),
                    new XY(1.0, 1.0), new XY(0.0, 1.0),
                };
                // Kept apart from the unit square so that the two-outline probes can tell a hit on
                // the second outline from a miss on both.
                var secondSquare = new List<XY>
                {
                    new XY(5.0, 5.0), new XY(6.0, 5.0),
                    new XY(6.0, 6.0), new XY(5.0, 6.0),
                };
                var triangle = new List<XY>
                {
                    new XY(0.0, 0.0), new XY(1.0, 0.0), new XY(0.0, 1.0),
                };
                // This is the unit square with its upper-right quarter (0.5–1, 0.5–1) cut away.
                // Point (0.75, 0.75) falls in that notch, and (0.25, 0.75) falls in the remaining
                // left arm.
                var lShape = new List<XY>
                {
                    new XY(0.0, 0.0), new XY(1.0, 0.0), new XY(1.0, 0.5),
                    new XY(0.5, 0.5), new XY(0.5, 1.0), new XY(0.0, 1.0),
                };
                var singleVertex = new List<XY> { new XY(0.0, 0.0) };
                var twoVertexLine = new List<XY> { new XY(0.0, 0.0), new XY(1.0, 1.0) };

                AddProbe(probes, "inside_single_unit_square", 0.5, 0.5, new List<List<XY>> { unitSquare });
                AddProbe(probes, "outside_single_unit_square", 2.0, 2.0, new List<List<XY>> { unitSquare });
                AddProbe(probes, "inside_second_of_two", 5.5, 5.5, new List<List<XY>> { unitSquare, secondSquare });
                AddProbe(probes, "outside_both_of_two", 3.0, 3.0, new List<List<XY>> { unitSquare, secondSquare });
                // These degenerate inputs have no expected value here; whatever the method returns
                // is recorded, not asserted.
                AddProbe(probes, "empty_polygon_list", 0.5, 0.5, new List<List<XY>>());
                AddProbe(probes, "single_vertex_polygon", 0.5, 0.5, new List<List<XY>> { singleVertex });
                AddProbe(probes, "two_vertex_line", 0.5, 0.5, new List<List<XY>> { twoVertexLine });
                AddProbe(probes, "triangle_interior", 0.3, 0.3, new List<List<XY>> { triangle });
                AddProbe(probes, "triangle_exterior", 0.8, 0.8, new List<List<XY>> { triangle });
                AddProbe(probes, "l_shape_in_notch", 0.75, 0.75, new List<List<XY>> { lShape });
                AddProbe(probes, "l_shape_top_left_arm", 0.25, 0.75, new List<List<XY>> { lShape });

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // The folder comes from the TEMP environment variable. If that variable is unset,
                // Path.Combine throws, and the catch block reports the error.
                string tempPath = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafinsideoutline_probes.json");
                File.WriteAllText(tempPath, json);

                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFINSIDEOUTLINEDEMO: emitted " + probes.Count +
                        " CombinerStringOptimizer.IsInsideAnyOutline probes to " + tempPath);
                    ed.WriteMessage("\n  Invariants: I1 count / I2 order / I3-I13 per-probe Result bool / I14 py reimpl byte-parity.");
                }
            }
            catch (System.Exception ex)
            {
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFINSIDEOUTLINEDEMO error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// The anonymous object's property names become the JSON keys name, x, y, polygons and
        /// result. Polygons are serialised as given, so how each XY vertex appears depends on XY's
        /// public members.
        /// </summary>
        private static void AddProbe(List<object> probes, string name, double x, double y,
            List<List<XY>> polygons)
        {
            bool result = CombinerStringOptimizer.IsInsideAnyOutline(x, y, polygons);
            probes.Add(new
            {
                name,
                x,
                y,
                polygons,
                result,
            });
        }
    }
}
