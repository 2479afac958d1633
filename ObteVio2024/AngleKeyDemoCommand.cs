using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using Panel = ObteVio.Panels.Panel;

namespace ObteVio
{
    /// <summary>
    /// Dev / brownfield-validation command parallel to the other demo
    /// commands that emits a deterministic JSON file of
    /// Panel.GetAngleKey invocations given a small canonical-angle grid
    /// with coverage across:
    ///   (a) four cardinal Panel.mAngle values 0 / pi/2 / pi / 3*pi/2
    ///       (= 0/90/180/270deg);
    ///   (b) three 45-deg diagonal values pi/4 / 3*pi/4 / 5*pi/4
    ///       (= 45/135/225deg);
    ///   (c) the boundary-aliased value 2*pi (= 0deg);
    ///   (d) two negative values -pi/4 and -pi (= theta&lt;0 directions);
    ///   (e) one small positive value 1e-3.
    /// Writes to the TEMP folder only.
    /// </summary>
    public class AngleKeyDemoCommand
    {
        [CommandMethod("LEAFANGLEKEYDEMO")]
        public void LeafAngleKeyDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc?.Editor;
            try
            {
                var probes = new List<object>();

                // Cardinal, diagonal, boundary, negative and small
                // Panel.mAngle values.
                AddProbe(probes, "zero", 0.0);                          // 0deg
                AddProbe(probes, "pi_4", Math.PI / 4.0);                // 45deg
                AddProbe(probes, "pi_2", Math.PI / 2.0);                // 90deg
                AddProbe(probes, "three_pi_4", 3.0 * Math.PI / 4.0);    // 135deg
                AddProbe(probes, "pi", Math.PI);                        // 180deg
                AddProbe(probes, "five_pi_4", 5.0 * Math.PI / 4.0);     // 225deg
                AddProbe(probes, "three_pi_2", 3.0 * Math.PI / 2.0);    // 270deg
                // 2*Math.PI is a rounded double, so this probe checks how the key treats a value
                // near, not exactly at, a full turn.
                AddProbe(probes, "two_pi", 2.0 * Math.PI);              // 360deg
                // Negative angles have the same direction as their positive equivalents, like
                // 315deg for -pi/4.
                AddProbe(probes, "neg_pi_4", -Math.PI / 4.0);           // -45deg
                AddProbe(probes, "neg_pi", -Math.PI);                   // -180deg
                // 0.001 rad is about 0.057deg, checking that a tiny offset from zero is keyed like
                // zero or kept apart from it.
                AddProbe(probes, "small_pos", 0.001);                   // small positive

                var json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                var outPath = Path.Combine(System.Environment.GetEnvironmentVariable("TEMP"), "leafanglekey_probes.json");
                File.WriteAllText(outPath, json);

                ed?.WriteMessage($"\nLEAFANGLEKEYDEMO: emitted {probes.Count} Panel.GetAngleKey probes to {outPath}");
                ed?.WriteMessage("\n  Invariants: I1 count / I2 zero / I3 pi_4 / I4 pi_2 / I5 3pi_4 / I6 pi / I7 5pi_4 / I8 3pi_2 / I9 2pi / I10 neg_pi_4 / I11 neg_pi / I12 small_pos / I13 opposite-vector equivalence / I14 py-reimpl byte-exact.");
            }
            catch (System.Exception ex)
            {
                ed?.WriteMessage($"\nLEAFANGLEKEYDEMO error: {ex.Message}");
            }
        }

        private static void AddProbe(List<object> probes, string name, double angleRad)
        {
            // Only mAngle is set on the panel, so the key depends on the angle alone.
            var panel = new Panel { mAngle = angleRad };
            string key = panel.GetAngleKey();

            probes.Add(new
            {
                name,
                label = name,
                angle_rad = angleRad,
                angle_key = key
            });
        }
    }
}
