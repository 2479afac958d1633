/*
 * Evaluates eleven point-in-outline probes with CombinerStringOptimizer.IsInsideAnyOutline and
 * dumps every probe as indented JSON in the temp folder, with its coordinates, its polygon list
 * and the boolean result. AddProbe calls the optimizer and records the outcome in one step, so the
 * JSON order is the order of the calls below. The same polygon lists are reused across probes and
 * nothing mutates them.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio.CombinerPlacement;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace ObteVio
{
    /// <summary>
    /// Inside-outline ray-cast demo dump. Eleven polygon-probe fixtures spanning inside /
    /// outside / per-polygon-locality plus the <c>IsInsideAnyOutline</c> early-return
    /// guards (empty-list / single-vertex / two-vertex probes). Each fixture feeds
    /// <see cref="CombinerStringOptimizer.IsInsideAnyOutline"/>. Rows are written in input
    /// order as indented JSON to the temp folder.
    /// </summary>
    public class InsideOutlineDemoCommand
    {
        [CommandMethod("LEAFINSIDEOUTLINEDEMO")]
        public void LeafInsideOutlineDemoCommand()
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // The editor stays null when no drawing is open; every message below is guarded, so
            // the JSON is still written in that case.
            Autodesk.AutoCAD.EditorInput.Editor editor = doc != null ? doc.Editor : null;

            try
            {
                List<object> probes = new List<object>();

                List<XY> unitSquare = new List<XY>
                {
                    new XY(0.0, 0.0), new XY(1.0, 0.0), new XY(1.0, 1.0), new XY(0.0, 1.0)
                };
                List<XY> offsetSquare = new List<XY>
                {
                    new XY(5.0, 5.0), new XY(6.0, 5.0), new XY(6.0, 6.0), new XY(5.0, 6.0)
                };
                List<XY> triangle = new List<XY>
                {
                    new XY(0.0, 0.0), new XY(1.0, 0.0), new XY(0.0, 1.0)
                };
                // Six-vertex L: the unit square minus its top-right quarter, which leaves a notch
                // where x and y both lie between 0.5 and 1.
                List<XY> lShape = new List<XY>
                {
                    new XY(0.0, 0.0), new XY(1.0, 0.0), new XY(1.0, 0.5),
                    new XY(0.5, 0.5), new XY(0.5, 1.0), new XY(0.0, 1.0)
                };
                // One- and two-vertex rings enclose no area; with the empty list they form the
                // degenerate-input probes.
                List<XY> singleVertex = new List<XY> { new XY(0.0, 0.0) };
                List<XY> twoVertex = new List<XY> { new XY(0.0, 0.0), new XY(1.0, 1.0) };

                AddProbe(probes, "inside_single_unit_square", 0.5, 0.5,
                    new List<List<XY>> { unitSquare });
                AddProbe(probes, "outside_single_unit_square", 2.0, 2.0,
                    new List<List<XY>> { unitSquare });
                AddProbe(probes, "inside_second_of_two", 5.5, 5.5,
                    new List<List<XY>> { unitSquare, offsetSquare });
                AddProbe(probes, "outside_both_of_two", 3.0, 3.0,
                    new List<List<XY>> { unitSquare, offsetSquare });
                AddProbe(probes, "empty_polygon_list", 0.5, 0.5,
                    new List<List<XY>>());
                AddProbe(probes, "single_vertex_polygon", 0.5, 0.5,
                    new List<List<XY>> { singleVertex });
                AddProbe(probes, "two_vertex_line", 0.5, 0.5,
                    new List<List<XY>> { twoVertex });
                // Inside the triangle means x + y < 1: (0.3, 0.3) sums to 0.6, while the exterior
                // probe (0.8, 0.8) sums to 1.6, past the hypotenuse.
                AddProbe(probes, "triangle_interior", 0.3, 0.3,
                    new List<List<XY>> { triangle });
                AddProbe(probes, "triangle_exterior", 0.8, 0.8,
                    new List<List<XY>> { triangle });
                // (0.75, 0.75) sits in the removed notch, whereas (0.25, 0.75) lies in the arm
                // rising along x < 0.5.
                AddProbe(probes, "l_shape_in_notch", 0.75, 0.75,
                    new List<List<XY>> { lShape });
                AddProbe(probes, "l_shape_top_left_arm", 0.25, 0.75,
                    new List<List<XY>> { lShape });

                // Each anonymous entry serializes with its property names as keys: Name, X, Y,
                // Polygons and Result.
                string json = JsonConvert.SerializeObject((object)probes, Formatting.Indented);
                string outPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafinsideoutline_probes.json");
                File.WriteAllText(outPath, json);

                if (editor != null)
                {
                    editor.WriteMessage("\nLEAFINSIDEOUTLINEDEMO: emitted " + probes.Count.ToString() + " CombinerStringOptimizer.IsInsideAnyOutline probes to " + outPath);
                    editor.WriteMessage("\n  Invariants: I1 count / I2 order / I3-I13 per-probe Result bool / I14 py reimpl byte-parity.");
                }
            }
            catch (Exception ex)
            {
                if (editor != null)
                {
                    editor.WriteMessage("\nLEAFINSIDEOUTLINEDEMO error: " + ex.Message);
                }
            }
        }

        private static void AddProbe(List<object> probes, string name, double x, double y, List<List<XY>> polygons)
        {
            // The cast relies on IReadOnlyList<T> covariance: List<List<XY>> converts to
            // IReadOnlyList<IReadOnlyList<XY>> as a reference conversion, so the optimizer reads
            // the same lists that are then serialized.
            bool result = CombinerStringOptimizer.IsInsideAnyOutline(x, y, (IReadOnlyList<IReadOnlyList<XY>>)polygons);
            // Captured after the call, so Result always belongs to exactly this name, point and
            // polygon list.
            probes.Add(new
            {
                Name = name,
                X = x,
                Y = y,
                Polygons = polygons,
                Result = result,
            });
        }
    }
}
