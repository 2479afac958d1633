/*
 * Runs GradingCalculator.IsInsidePolygon on fixed polygons and query points and writes each
 * polygon, point and boolean result to leafpointinpoly_probes.json in the TEMP folder as an
 * indented JSON array. Each case goes through AddProbe, which calls the test first and then
 * appends a record to the shared probes list. The list is serialized and written only after every
 * case has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    /// <summary>
    /// GradingCalculator.IsInsidePolygon conformance probe. Run
    /// LEAFPOINTINPOLYDEMO to write the probe inputs and results as JSON to
    /// the TEMP folder (leafpointinpoly_probes.json).
    ///
    /// Every probe payload carries `name`, `tag`, `poly` (list of 2D points
    /// {"x", "y"}), `px`, `py` and `result` (bool).
    /// </summary>
    public class PointInPolyDemoCommand
    {
        [CommandMethod("LEAFPOINTINPOLYDEMO")]
        public void LeafPointInPolyDemoCommand()
        {
            // ed is null without an active document, so messages are skipped while the file is
            // still written.
            Document? doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            Editor? ed = doc != null ? doc.Editor : null;
            try
            {
                var probes = new List<object>();

                // empty_polygon — polygon without vertices.
                AddProbe(probes, "empty_polygon", "empty_polygon",
                    new List<(double, double)>(), 1.0, 1.0);

                // single_vertex — a single vertex is not a polygon.
                AddProbe(probes, "single_vertex", "single_vertex",
                    new List<(double, double)> { (0.0, 0.0) }, 0.0, 0.0);

                // Canonical triangle (0,0)→(10,0)→(5,10).
                var tri = new List<(double, double)> { (0, 0), (10, 0), (5, 10) };

                // At y = 3 the triangle spans x from 1.5 to 8.5, so (5, 3) lies geometrically
                // inside it.
                AddProbe(probes, "inside_triangle", "inside_triangle",
                    tri, 5.0, 3.0);

                AddProbe(probes, "outside_far", "outside_far",
                    tri, 100.0, 100.0);

                // y = 20 is above the apex at y = 10, while x = 5 is within the triangle's x
                // range.
                AddProbe(probes, "point_above_all", "point_above_all",
                    tri, 5.0, 20.0);

                // Unit square (0,0)→(1,0)→(1,1)→(0,1).
                var sq = new List<(double, double)> { (0, 0), (1, 0), (1, 1), (0, 1) };

                AddProbe(probes, "unit_square_center", "unit_square_center",
                    sq, 0.5, 0.5);

                // L-shape concave polygon — one point in the arm, one in the
                // notch.
                var l = new List<(double, double)>
                {
                    (0, 0), (4, 0), (4, 2), (2, 2), (2, 4), (0, 4)
                };

                // (1, 3) lies in the upper arm covering x 0 to 2 and y 2 to 4.
                AddProbe(probes, "concave_L_arm", "concave_L_arm",
                    l, 1.0, 3.0);

                // (3, 3) lies in the cut-out square x 2 to 4, y 2 to 4, which is outside the L but
                // inside its bounding box.
                AddProbe(probes, "concave_L_notch", "concave_L_notch",
                    l, 3.0, 3.0);

                // Reversed winding — the canonical triangle traversed
                // (5,10)→(10,0)→(0,0).
                var triRev = new List<(double, double)> { (5, 10), (10, 0), (0, 0) };
                // Same three vertices and point as inside_triangle, listed in the opposite order,
                // so the two results can be compared directly.
                AddProbe(probes, "winding_reversed", "winding_reversed",
                    triRev, 5.0, 3.0);

                // large_coordinates — 1e6-coordinate triangle.
                var triLarge = new List<(double, double)>
                {
                    (0, 0), (1_000_000, 0), (500_000, 1_000_000)
                };
                // The canonical triangle and the point (5, 3), both scaled by 100000.
                AddProbe(probes, "large_coordinates", "large_coordinates",
                    triLarge, 500_000.0, 300_000.0);

                // negative_coordinates — triangle spanning x in [-10, 0],
                // y in [-10, 0].
                var triNeg = new List<(double, double)>
                {
                    (-10, -10), (0, -10), (-5, 0)
                };
                // At y = -7 the triangle spans x from -8.5 to -1.5, so (-5, -7) lies geometrically
                // inside it.
                AddProbe(probes, "negative_coordinates", "negative_coordinates",
                    triNeg, -5.0, -7.0);

                // If any IsInsidePolygon call throws, the write is skipped and only the error
                // message appears.
                string sJSON = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string sPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafpointinpoly_probes.json");
                File.WriteAllText(sPath, sJSON);
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFPOINTINPOLYDEMO: emitted " + probes.Count + " GradingCalculator.IsInsidePolygon probes to " + sPath);
                    ed.WriteMessage("\n  Invariants: I1 empty / I2 single-vertex / I3 inside-triangle / I4 outside-far / I5 above-all / I6 unit-square / I7 concave arm / I8 concave notch / I9 winding invariance / I10 large coords / I11 negative coords / I12 strict bool / I13 inside-xor-outside parity / I14 py-reimpl byte-exact.");
                }
            }
            catch (System.Exception ex)
            {
                if (ed != null) ed.WriteMessage("\nLEAFPOINTINPOLYDEMO error: " + ex.Message);
            }
        }

        /// <summary>
        /// poly must be non-null because its Count is read. Callers pass unnamed tuples, which
        /// convert to the named X, Y form.
        /// </summary>
        private static void AddProbe(List<object> probes, string name, string tag,
            List<(double X, double Y)> poly, double px, double py)
        {
            bool bInside = GradingCalculator.IsInsidePolygon(poly, px, py);
            var polyRaw = new List<object>(poly.Count);
            // Tuple element names exist only at compile time, so each vertex is copied into an
            // object with explicit x and y keys for the JSON.
            foreach (var v in poly)
                polyRaw.Add(new { x = v.X, y = v.Y });
            probes.Add(new
            {
                name = name,
                tag = tag,
                poly = polyRaw,
                px = px,
                py = py,
                result = bInside
            });
        }
    }
}
