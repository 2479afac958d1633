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
    /// AlignmentDeriver.DistancePointToSegment conformance probe. Run
    /// LEAFPOINTSEGDEMO to write the probe inputs and results as JSON to the
    /// TEMP folder (leafpointseg_probes.json).
    ///
    /// Every probe payload carries `name`, `purpose`, the point `p` and the
    /// segment endpoints `a` and `b` (each {"x", "y"}) and the distance
    /// `result`.
    /// </summary>
    public class PointSegDemoCommand
    {
        [CommandMethod("LEAFPOINTSEGDEMO")]
        public void LeafPointSegDemoCommand()
        {
            // MdiActiveDocument can be null when no drawing is open; the probes still run and the
            // file is still written.
            Document? doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            Editor? ed = doc != null ? doc.Editor : null;
            try
            {
                var probes = new List<object>();

                // Degenerate — zero-length segment (a == b); the distance is
                // the direct distance to that point.
                AddProbe(probes, "degenerate_zero_segment",
                    new CombinerPlacement.XY(0, 0),
                    new CombinerPlacement.XY(5, 5),
                    new CombinerPlacement.XY(5, 5));

                // On endpoint a.
                AddProbe(probes, "on_endpoint_a",
                    new CombinerPlacement.XY(0, 0),
                    new CombinerPlacement.XY(0, 0),
                    new CombinerPlacement.XY(2, 0));

                // On the segment midpoint.
                AddProbe(probes, "on_midpoint",
                    new CombinerPlacement.XY(1, 0),
                    new CombinerPlacement.XY(0, 0),
                    new CombinerPlacement.XY(2, 0));

                // Perpendicular above the midpoint, p=(1,1), segment (0,0)-(2,0).
                AddProbe(probes, "perpendicular_above",
                    new CombinerPlacement.XY(1, 1),
                    new CombinerPlacement.XY(0, 0),
                    new CombinerPlacement.XY(2, 0));

                // Perpendicular below the midpoint, p=(1,-1), segment (0,0)-(2,0).
                AddProbe(probes, "perpendicular_below",
                    new CombinerPlacement.XY(1, -1),
                    new CombinerPlacement.XY(0, 0),
                    new CombinerPlacement.XY(2, 0));

                // Before a — the projection falls before a, so the foot is a.
                AddProbe(probes, "before_a_clamp",
                    new CombinerPlacement.XY(-3, 0),
                    new CombinerPlacement.XY(0, 0),
                    new CombinerPlacement.XY(2, 0));

                // After b — the projection falls beyond b, so the foot is b.
                AddProbe(probes, "after_b_clamp",
                    new CombinerPlacement.XY(5, 0),
                    new CombinerPlacement.XY(0, 0),
                    new CombinerPlacement.XY(2, 0));

                // Diagonal segment — p=(0,2), segment (0,0)-(2,2).
                AddProbe(probes, "diagonal_segment",
                    new CombinerPlacement.XY(0, 2),
                    new CombinerPlacement.XY(0, 0),
                    new CombinerPlacement.XY(2, 2));

                // Swapped endpoints — same as perpendicular_above with a and b
                // exchanged.
                AddProbe(probes, "swap_endpoints_symmetry",
                    new CombinerPlacement.XY(1, 1),
                    new CombinerPlacement.XY(2, 0),
                    new CombinerPlacement.XY(0, 0));

                // Translation — perpendicular_above shifted by (100, 100).
                AddProbe(probes, "translation_offset",
                    new CombinerPlacement.XY(101, 101),
                    new CombinerPlacement.XY(100, 100),
                    new CombinerPlacement.XY(102, 100));

                // Scale — perpendicular_above scaled by 10.
                AddProbe(probes, "scale_by_ten",
                    new CombinerPlacement.XY(10, 10),
                    new CombinerPlacement.XY(0, 0),
                    new CombinerPlacement.XY(20, 0));

                string sJSON = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // If TEMP is unset, Path.Combine throws, and the catch reports the error.
                string sPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafpointseg_probes.json");
                File.WriteAllText(sPath, sJSON);
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFPOINTSEGDEMO: emitted " + probes.Count + " AlignmentDeriver.DistancePointToSegment probes to " + sPath);
                    ed.WriteMessage("\n  Invariants: I1 non-negative / I2 endpoint zero / I3 midpoint zero / I4 degenerate branch / I5 before-a clamp / I6 after-b clamp / I7 interior foot / I8 swap symmetry / I9 translation invariance / I10 y-reflection invariance / I11 scale invariance / I12 lower bound / I13 endpoint zero / I14 py-reimpl byte-exact.");
                }
            }
            catch (System.Exception ex)
            {
                // Errors are shown only when an editor exists.
                if (ed != null) ed.WriteMessage("\nLEAFPOINTSEGDEMO error: " + ex.Message);
            }
        }

        /// <summary>
        /// The expected distances for these fixtures are as follows: degenerate √50 ≈ 7.071;
        /// endpoint and midpoint 0; above and below 1; before_a and after_b 3; diagonal √2 ≈ 1.414;
        /// swap and translation 1; scale 10.
        /// </summary>
        private static void AddProbe(List<object> probes, string name,
            CombinerPlacement.XY p, CombinerPlacement.XY a, CombinerPlacement.XY b)
        {
            // The call is made before the probe is added, so an exception drops the whole run
            // instead of one probe.
            double fResult = CombinerPlacement.AlignmentDeriver.DistancePointToSegment(p, a, b);
            // The "purpose" field repeats the name so the payload has the same shape as the other
            // probe files.
            probes.Add(new
            {
                name = name,
                purpose = name,
                p = new { x = p.X, y = p.Y },
                a = new { x = a.X, y = a.Y },
                b = new { x = b.X, y = b.Y },
                result = fResult
            });
        }
    }
}
