/*
 * Registers the LEAFFINDSIDEDEMO command. It runs PointExtensions.FindSide on eleven fixed point
 * triples and writes the results as indented JSON in the TEMP folder. The triples cover vertical,
 * horizontal and diagonal segments. Each triple goes through AddProbe, which calls FindSide and
 * appends the three points with the returned int to a shared list. The list is then serialized,
 * written to a fixed file name, and the count and invariant labels are printed when an editor
 * exists.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Newtonsoft.Json;
using ObteVio;

namespace ObteVio
{
    /// <summary>
    /// `LEAFFINDSIDEDEMO`. Companion demo for the
    /// <see cref="PointExtensions.FindSide"/> probe-sweep.
    /// Emits a small probe table to a JSON file in %TEMP% covering
    /// vertical, horizontal and diagonal segments in both orientations.
    /// </summary>
    public class FindSideDemoCommand
    {
        [CommandMethod("LEAFFINDSIDEDEMO")]
        public void LeafFindSideDemoCommand()
        {
            // MdiActiveDocument is null with no open drawing; the null-conditional then leaves
            // editor null rather than throwing.
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            var editor = doc?.Editor;

            // Errors from FindSide, serialization or the write jump straight to the catch below,
            // so a failure in one probe stops the whole table.
            try
            {
                // Three reversed cases reuse a forward case's point with A and B swapped:
                // vertical_right_of_line with vertical_reversed, diagonal_above_45 with
                // diagonal_reversed. Comparing their side values shows how the result responds to
                // segment direction.
                var probes = new List<object>();

                // -- Vertical (B.X == A.X) ──────────────────────────────
                // P right of (B - A): A=(0,0), B=(0,10), P=(5,5)
                AddProbe(probes, "vertical_right_of_line",
                    new Point2d(0, 0), new Point2d(0, 10),
                    new Point2d(5, 5));
                // P left of (B - A): P=(-5,5)
                AddProbe(probes, "vertical_left_of_line",
                    new Point2d(0, 0), new Point2d(0, 10),
                    new Point2d(-5, 5));
                // P on the segment line: P=(0,5)
                AddProbe(probes, "vertical_on_line",
                    new Point2d(0, 0), new Point2d(0, 10),
                    new Point2d(0, 5));
                // Reversed orientation: A=(0,10), B=(0,0), P=(5,5)
                AddProbe(probes, "vertical_reversed",
                    new Point2d(0, 10), new Point2d(0, 0),
                    new Point2d(5, 5));

                // -- Horizontal (B.Y == A.Y) ─────────────────────────────
                // P above: A=(0,0), B=(10,0), P=(5,5)
                AddProbe(probes, "horizontal_above",
                    new Point2d(0, 0), new Point2d(10, 0),
                    new Point2d(5, 5));
                // P below: P=(5,-5)
                AddProbe(probes, "horizontal_below",
                    new Point2d(0, 0), new Point2d(10, 0),
                    new Point2d(5, -5));
                // P on the line: P=(5,0)
                AddProbe(probes, "horizontal_on_line",
                    new Point2d(0, 0), new Point2d(10, 0),
                    new Point2d(5, 0));

                // -- General (else) ─────────────────────────────────────
                // 45-degree diagonal: A=(0,0), B=(10,10), P=(0,10)
                AddProbe(probes, "diagonal_above_45",
                    new Point2d(0, 0), new Point2d(10, 10),
                    new Point2d(0, 10));
                // 45-degree diagonal, other side: P=(10,0)
                AddProbe(probes, "diagonal_below_45",
                    new Point2d(0, 0), new Point2d(10, 10),
                    new Point2d(10, 0));
                // On the diagonal line: P=(5,5)
                AddProbe(probes, "diagonal_on_line",
                    new Point2d(0, 0), new Point2d(10, 10),
                    new Point2d(5, 5));
                // Reversed: A=(10,10), B=(0,0), P=(0,10)
                AddProbe(probes, "diagonal_reversed",
                    new Point2d(10, 10), new Point2d(0, 0),
                    new Point2d(0, 10));

                // Keys come from the anonymous-type member names in AddProbe, and the array keeps
                // the order of the calls above.
                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // Fixed file name, so each run replaces the previous output.
                string path = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leaffindside_probes.json");
                File.WriteAllText(path, json);

                if (editor != null)
                {
                    editor.WriteMessage($"\nLEAFFINDSIDEDEMO: emitted " +
                        $"{probes.Count} PointExtensions.FindSide probes to " +
                        $"{path}");
                    // The doubled braces print a literal {-1,0,1}. These labels are text only;
                    // nothing here tests them.
                    editor.WriteMessage($"\n  Invariants: " +
                        $"I1 type / I2 vertical_right / I3 vertical_left / " +
                        $"I4 vertical_on / I5 vertical_reversed / " +
                        $"I6 horizontal_above / I7 horizontal_below / " +
                        $"I8 horizontal_on / I9 diagonal_above_45 / " +
                        $"I10 diagonal_below_45 / I11 diagonal_on / " +
                        $"I12 codomain {{-1,0,1}} / I13 orientation-reversal " +
                        $"law / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                // With no editor the error is dropped without any message.
                if (editor != null)
                {
                    editor.WriteMessage($"\nLEAFFINDSIDEDEMO error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Parameters arrive as segment start a, segment end b and probe point c, and the JSON
        /// stores c under the p_ keys.
        /// </summary>
        private static void AddProbe(
            List<object> probes, string name,
            Point2d a, Point2d b, Point2d c)
        {
            // The probe point c is passed first and the segment ends a and b follow. This differs
            // from AddProbe's own a, b, c order, so keep the two orders apart when adding cases.
            int result = PointExtensions.FindSide(c, a, b);
            // Each point is split into separate x and y keys. side holds FindSide's int exactly as
            // returned.
            probes.Add(new
            {
                probe_name = name,
                name = name,
                a_x = a.X, a_y = a.Y,
                b_x = b.X, b_y = b.Y,
                p_x = c.X, p_y = c.Y,
                side = result,
            });
        }
    }
}
