using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    /// <summary>
    /// PointExtensions.Polar conformance probe. Run LEAFPOLARDEMO to write
    /// the probe inputs and results as JSON to the TEMP folder
    /// (leafpolar_probes.json).
    ///
    /// Every probe payload carries `name`, `purpose`, the start point
    /// (`px`, `py`), `ang` (radians), `dist` and the resulting point
    /// (`rx`, `ry`).
    /// </summary>
    public class PolarDemoCommand
    {
        [CommandMethod("LEAFPOLARDEMO")]
        public void LeafPolarDemoCommand()
        {
            // MdiActiveDocument can be null when no drawing is open; the probes still run and the
            // file is still written.
            Document? doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            Editor? ed = doc != null ? doc.Editor : null;
            try
            {
                var probes = new List<object>();

                // Origin going east (angle=0, dist=10).
                AddProbe(probes, "origin_east", new Point2d(0, 0),
                    0.0, 10.0);

                // Origin going north (angle=π/2, dist=10).
                AddProbe(probes, "origin_north", new Point2d(0, 0),
                    Math.PI / 2.0, 10.0);

                // Origin going west (angle=π, dist=10).
                AddProbe(probes, "origin_west", new Point2d(0, 0),
                    Math.PI, 10.0);

                // Origin going south (angle=3π/2, dist=10).
                AddProbe(probes, "origin_south", new Point2d(0, 0),
                    3.0 * Math.PI / 2.0, 10.0);

                // Origin going at 45° (angle=π/4, dist=√2).
                AddProbe(probes, "origin_45_deg", new Point2d(0, 0),
                    Math.PI / 4.0, Math.Sqrt(2.0));

                // Off-origin point (5, 7) moving east by 3.
                AddProbe(probes, "offset_east", new Point2d(5.0, 7.0),
                    0.0, 3.0);

                // Zero distance — the result equals the start point.
                AddProbe(probes, "zero_dist", new Point2d(3.0, 4.0),
                    Math.PI / 3.0, 0.0);

                // Negative distance at angle 0 — moves west.
                AddProbe(probes, "negative_dist", new Point2d(0, 0),
                    0.0, -10.0);

                // Full rotation (angle=2π, dist=5) from (1, 1).
                AddProbe(probes, "full_rotation_2pi", new Point2d(1, 1),
                    2.0 * Math.PI, 5.0);

                // Negative angle (angle=−π/2, dist=10).
                AddProbe(probes, "negative_angle_90", new Point2d(0, 0),
                    -Math.PI / 2.0, 10.0);

                // Off-origin point (2, 3) at 45° with distance √2.
                AddProbe(probes, "offset_45_deg", new Point2d(2, 3),
                    Math.PI / 4.0, Math.Sqrt(2.0));

                string sJSON = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // If TEMP is unset, Path.Combine throws, and the catch reports the error.
                string sPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafpolar_probes.json");
                File.WriteAllText(sPath, sJSON);
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFPOLARDEMO: emitted " + probes.Count + " PointExtensions.Polar probes to " + sPath);
                    ed.WriteMessage("\n  Invariants: I1 type / I2 east / I3 north / I4 west / I5 south / I6 45deg / I7 offset_east / I8 zero_dist / I9 negative_dist / I10 full_rotation_2pi / I11 negative_angle / I12 distance-preservation / I13 translation-invariance / I14 py-reimpl byte-exact.");
                }
            }
            catch (System.Exception ex)
            {
                // Errors are shown only when an editor exists.
                if (ed != null) ed.WriteMessage("\nLEAFPOLARDEMO error: " + ex.Message);
            }
        }

        /// <summary>
        /// Angles are in radians. Math.PI and Math.Sqrt are not exact, so results such as the north
        /// or 45° probes carry rounding residue; for example, cos(π/2)·10 is not exactly 0. The
        /// reference has to reproduce this bit for bit.
        /// </summary>
        private static void AddProbe(List<object> probes, string name,
            Point2d pt, double ang, double dist)
        {
            // This calls the Polar extension method on Point2d that the class summary names as
            // PointExtensions.Polar.
            var result = pt.Polar(ang, dist);
            probes.Add(new
            {
                name = name,
                purpose = name,
                px = pt.X,
                py = pt.Y,
                ang = ang,
                dist = dist,
                rx = result.X,
                ry = result.Y
            });
        }
    }
}
