/*
 * Runs eleven fixed point-and-offset cases through PointExtensions.AddXY and records each input
 * with the result it returned. The list is written as indented JSON to leafaddxy_probes.json in
 * the TEMP folder. The command then reports the count and path on the active editor. With no
 * active document the file is still written but nothing is printed, and an exception is reported
 * only when an editor exists.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Diagnostic command: writes probe vectors for PointExtensions.AddXY to a JSON file
    /// in the TEMP folder.
    /// </summary>
    public class AddXyDemoCommand
    {
        [CommandMethod("LEAFADDXYDEMO")]
        public void LeafAddXyDemoCommand()
        {
            Document acDoc = Application.DocumentManager.MdiActiveDocument;
            // Editor stays null when no document is open, so every message below checks it first.
            Editor ed = acDoc != null ? acDoc.Editor : null;
            try
            {
                var probes = new List<object>();
                // Each call appends one entry in call order, so the JSON array follows the order
                // of these lines.
                AddProbe(probes, "zero_offset", new Point2d(3, 4), 0, 0);
                AddProbe(probes, "east_offset", new Point2d(0, 0), 10, 0);
                AddProbe(probes, "north_offset", new Point2d(0, 0), 0, 10);
                AddProbe(probes, "diagonal_offset", new Point2d(1, 2), 3, 4);
                AddProbe(probes, "negative_offset", new Point2d(10, 10), -3, -4);
                AddProbe(probes, "mixed_signs", new Point2d(5, -5), -10, 10);
                AddProbe(probes, "fractional_offset", new Point2d(0.5, 0.5), 0.25, 0.25);
                AddProbe(probes, "negate_to_origin", new Point2d(7, 11), -7, -11);
                AddProbe(probes, "large_coords", new Point2d(1e6, -1e6), 1, 1);
                AddProbe(probes, "x_only_offset", new Point2d(3, 3), 5, 0);
                AddProbe(probes, "y_only_offset", new Point2d(3, 3), 0, 5);

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // If TEMP is unset, the null argument makes Path.Combine throw, and the catch
                // below reports it.
                string outPath = System.IO.Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafaddxy_probes.json");
                System.IO.File.WriteAllText(outPath, json);
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFADDXYDEMO: emitted " + probes.Count + " PointExtensions.AddXY probes to " + outPath);
                    ed.WriteMessage("\n  Invariants: I1 type / I2 zero / I3 east / I4 north / I5 diagonal / I6 negative / I7 mixed-signs / I8 fractional / I9 negate-to-origin / I10 large-coords / I11 x-only / I12 order-independence / I13 inverse / I14 py-reimpl byte-exact.");
                }
            }
            catch (System.Exception e)
            {
                if (ed != null) ed.WriteMessage("\nLEAFADDXYDEMO error: " + e.Message);
            }
        }

        /// <summary>
        /// Calls AddXY once and stores the inputs next to the outputs, so an entry can be checked
        /// without recomputing. For example, the diagonal probe stores p_x 1, p_y 2, dx 3 and dy 4
        /// beside whatever AddXY returned. The probe name is written under both the name and id
        /// keys.
        /// </summary>
        private static void AddProbe(List<object> probes, string name, Point2d p, double dx, double dy)
        {
            Point2d r = PointExtensions.AddXY(p, dx, dy);
            probes.Add(new
            {
                name = name,
                id = name,
                p_x = p.X,
                p_y = p.Y,
                dx = dx,
                dy = dy,
                result_x = r.X,
                result_y = r.Y,
            });
        }
    }
}
