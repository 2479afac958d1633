using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio.CombinerPlacement;
using Newtonsoft.Json;

// The assembly-level [CommandClass] registers this class's instance
// methods as AutoCAD commands.
[assembly: CommandClass(typeof(ObteVio.ClosestPtDemoCommand))]

namespace ObteVio
{
    /// <summary>
    /// Dev / verification command: LEAFCLOSESTPTDEMO.
    ///
    /// Byte-exactness oracle for
    /// <see cref="CombinerPositioner.ClosestPointOnSegment(XY, XY, XY)"/>.
    /// Emits a JSON payload that a Python harness
    /// (python_reference/combiner_positioner/compare_demo_closestpt.py)
    /// compares against an independent recomputation.
    ///
    /// The probe matrix (point / segA / segB) is byte-identical on both
    /// sides. C#'s ClosestPointOnSegment result (Rx,Ry) must match the
    /// python's result byte-exact for every probe.
    ///
    /// Probed cases:
    ///   Pivot off a horizontal segment.
    ///   Pivot beyond segA.
    ///   Pivot beyond segB.
    ///   Pivot exactly at segA.
    ///   Pivot exactly at segB.
    ///   Degenerate segment (segA == segB).
    ///   Pivot off the perpendicular.
    ///   Diagonal segment.
    ///   Near-degenerate segment.
    ///   Negative coords.
    ///   Fractional.
    /// </summary>
    public class ClosestPtDemoCommand
    {
        /// <summary>
        /// This command emits the result of ClosestPointOnSegment for fixed point and segment cases
        /// so a reference script can check every coordinate exactly.
        /// </summary>
        [CommandMethod("LEAFCLOSESTPTDEMO")]
        public void LeafClosestPtDemoCommand()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc?.Editor;
            try
            {
                var probes = new List<object>();
                // The name says midpoint, but (5,5) lies off the x-axis segment; the expected
                // projection is (5,0).
                AddProbe(probes, "on_segment_midpoint",      5,  5,  0, 0, 10, 0);
                AddProbe(probes, "beyond_a",                -5,  0,  0, 0, 10, 0);
                AddProbe(probes, "beyond_b",               15,  0,  0, 0, 10, 0);
                AddProbe(probes, "at_a_exactly",            0,  0,  0, 0, 10, 0);
                AddProbe(probes, "at_b_exactly",           10,  0,  0, 0, 10, 0);
                // With segA equal to segB the segment has zero length, so the projection has
                // nothing to divide by and the degenerate handling is what gets probed.
                AddProbe(probes, "degenerate_zero_segment", 5,  5,  3, 3,  3, 3);
                AddProbe(probes, "off_segment_perpendicular",5, 10, 0, 0, 10, 0);
                // Projecting (5,0) onto the line y = x gives t = 0.25, so the expected result is
                // (2.5,2.5).
                AddProbe(probes, "diagonal_segment",       5,  0,   0, 0, 10, 10);
                // The segment is 1e-7 long, which tests how the result behaves near the
                // zero-length case.
                AddProbe(probes, "near_degenerate",        5,  5,   0, 0, 1e-7, 0);
                AddProbe(probes, "negative_coords",       -5, -5, -10, -10, 0, 0);
                // With d = (4,1) and t = (2.7 + 0.2) / 17 ≈ 0.1706, the expected result is about
                // (1.682, 1.171).
                AddProbe(probes, "fractional",             3.7, 1.2, 1, 1, 5, 2);

                var json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // Same TEMP-variable dependency as the clearance-violation command; an unset
                // variable ends in the catch block.
                var outPath = System.IO.Path.Combine(
                    System.Environment.GetEnvironmentVariable("TEMP"),
                    "leafclosestpt_probes.json");
                System.IO.File.WriteAllText(outPath, json);

                if (ed != null)
                {
                    ed.WriteMessage(
                        "\nLEAFCLOSESTPTDEMO: emitted " + probes.Count +
                        " CombinerPositioner.ClosestPointOnSegment probes to " + outPath);
                    ed.WriteMessage(
                        "\n  Invariants: I1 count / I2 order / I3-I13 per-probe (Rx,Ry) byte-exact / I14 py reimpl byte-parity.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null) ed.WriteMessage("\nLEAFCLOSESTPTDEMO error: " + ex.Message);
            }
        }

        private static void AddProbe(
            List<object> probes, string name,
            double px, double py, double ax, double ay, double bx, double by)
        {
            var p = new XY(px, py);
            var a = new XY(ax, ay);
            var b = new XY(bx, by);
            var result = CombinerPositioner.ClosestPointOnSegment(p, a, b);
            // Rx and Ry are written as JSON doubles, so the exact bits matter for the byte-exact
            // comparison.
            probes.Add(new
            {
                name = name,
                px = px, py = py,
                ax = ax, ay = ay,
                bx = bx, by = by,
                Rx = result.X,
                Ry = result.Y,
            });
        }
    }
}
