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
    /// PanelGroupTradeCalculator.IsPointNearSegment conformance probe. Run
    /// LEAFPOINTSEGNEARDEMO to write the probe inputs and results as JSON to
    /// the TEMP folder (leafpointsegnear_probes.json).
    ///
    /// Every probe payload carries `name`, `purpose`, `px`, `py`, `ax`,
    /// `ay`, `bx`, `by`, `tolerance` and `result` (bool).
    /// </summary>
    public class PointSegNearDemoCommand
    {
        [CommandMethod("LEAFPOINTSEGNEARDEMO")]
        public void LeafPointSegNearDemoCommand()
        {
            // MdiActiveDocument can be null when no drawing is open; the probes still run and the
            // file is still written.
            Document? doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            Editor? ed = doc != null ? doc.Editor : null;
            try
            {
                var probes = new List<object>();

                // Zero-length segment, point on it.
                AddProbe(probes, "zero_length_inside", 5.0, 5.0, 5.0, 5.0, 5.0, 5.0, 1e-9);

                // Zero-length segment, point one unit away.
                AddProbe(probes, "zero_length_outside", 5.0, 6.0, 5.0, 5.0, 5.0, 5.0, 0.5);

                // Point on the segment interior.
                AddProbe(probes, "point_on_segment", 5.0, 0.0, 0.0, 0.0, 10.0, 0.0, 0.01);

                // Point on endpoint a, zero tolerance.
                AddProbe(probes, "endpoint_a", 0.0, 0.0, 0.0, 0.0, 10.0, 0.0, 0.0);

                // Point on endpoint b, zero tolerance.
                AddProbe(probes, "endpoint_b", 10.0, 0.0, 0.0, 0.0, 10.0, 0.0, 0.0);

                // Perpendicular distance 0.5 within tolerance 1.0.
                AddProbe(probes, "perpendicular_within", 5.0, 0.5, 0.0, 0.0, 10.0, 0.0, 1.0);

                // Perpendicular distance 2.0 outside tolerance 1.0.
                AddProbe(probes, "perpendicular_outside", 5.0, 2.0, 0.0, 0.0, 10.0, 0.0, 1.0);

                // Beyond endpoint a along the segment line.
                AddProbe(probes, "beyond_endpoint_a", -3.0, 0.0, 0.0, 0.0, 10.0, 0.0, 5.0);

                // Beyond endpoint b along the segment line.
                AddProbe(probes, "beyond_endpoint_b", 15.0, 0.0, 0.0, 0.0, 10.0, 0.0, 10.0);

                // Perpendicular distance exactly equal to the tolerance.
                AddProbe(probes, "boundary_exact", 5.0, 1.0, 0.0, 0.0, 10.0, 0.0, 1.0);

                // Perpendicular distance just above the tolerance.
                AddProbe(probes, "just_above_tolerance", 5.0, 1.00001, 0.0, 0.0, 10.0, 0.0, 1.0);

                string sJSON = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // If TEMP is unset, Path.Combine throws, and the catch reports the error.
                string sPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafpointsegnear_probes.json");
                File.WriteAllText(sPath, sJSON);
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFPOINTSEGNEARDEMO: emitted " + probes.Count + " PanelGroupTradeCalculator.IsPointNearSegment probes to " + sPath);
                    ed.WriteMessage("\n  Invariants: I1 type / I2 zero_length_inside / I3 zero_length_outside / I4 point_on_segment / I5 endpoint_a / I6 endpoint_b / I7 perpendicular_within / I8 perpendicular_outside / I9 beyond_endpoint_a / I10 beyond_endpoint_b / I11 boundary_exact / I12 just_above_tolerance / I13 swap symmetry / I14 py-reimpl byte-exact.");
                }
            }
            catch (System.Exception ex)
            {
                // Errors are shown only when an editor exists.
                if (ed != null) ed.WriteMessage("\nLEAFPOINTSEGNEARDEMO error: " + ex.Message);
            }
        }

        /// <summary>
        /// The arguments are in the order point, segment start, segment end, then tolerance.
        /// Relevant distances: zero_length_outside 1 against a tolerance of 0.5; beyond_endpoint_a
        /// 3 against 5; beyond_endpoint_b 5 against 10; just_above 1.00001 against 1.
        /// </summary>
        private static void AddProbe(List<object> probes, string name,
            double px, double py, double ax, double ay, double bx, double by,
            double tolerance)
        {
            // Both zero-tolerance endpoint probes and boundary_exact depend on whether the
            // comparison with the tolerance is inclusive.
            bool bNear = PanelGroupTradeCalculator.IsPointNearSegment(
                px, py, ax, ay, bx, by, tolerance);
            probes.Add(new
            {
                name = name,
                purpose = name,
                px = px,
                py = py,
                ax = ax,
                ay = ay,
                bx = bx,
                by = by,
                tolerance = tolerance,
                result = bNear
            });
        }
    }
}
