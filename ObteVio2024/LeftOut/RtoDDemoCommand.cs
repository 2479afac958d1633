using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using Leaf.Branch.Utilities;

namespace ObteVio
{
    /// <summary>
    /// Command that runs DoubleExtensions.RtoD on radian values, including cardinal angles,
    /// near-zero values and a negative value, and writes the results to a JSON file in TEMP.
    /// </summary>
    public class RtoDDemoCommand
    {
        [CommandMethod("LEAFRTODDEMO")]
        public void LeafRtoDDemoCommand()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc?.Editor;
            try
            {
                var probes = new List<object>();

                // I2 — angle exactly zero.
                AddProbe(probes, "exact_zero", 0.0);

                // I3 — angle exactly π/2.
                AddProbe(probes, "exact_pi_over_2", Math.PI / 2.0);

                // I4 — angle exactly π.
                AddProbe(probes, "exact_pi", Math.PI);

                // I5 — angle exactly 3π/2.
                AddProbe(probes, "exact_3pi_over_2", Math.PI * 1.5);

                // I6 — angle exactly 2π.
                AddProbe(probes, "exact_2pi", Math.PI * 2.0);

                // I7 — tiny angle near zero.
                AddProbe(probes, "nearly_zero_within_tol", 1.0E-6);

                // I8 — small angle further from zero.
                AddProbe(probes, "just_outside_zero_tol", 1.0E-3);

                // I9 — angle exactly π/4.
                AddProbe(probes, "non_cardinal_45", Math.PI / 4.0);

                // I10 — angle exactly 3π/4.
                AddProbe(probes, "non_cardinal_135", Math.PI * 3.0 / 4.0);

                // I11 — negative angle.
                AddProbe(probes, "negative_pi_over_2", -Math.PI / 2.0);

                // I12 — angle 1.0 rad ≈ 57.30 deg.
                AddProbe(probes, "non_cardinal_1rad", 1.0);

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string path = Path.Combine(Environment.GetEnvironmentVariable("TEMP"),
                                           "leafrtod_probes.json");
                File.WriteAllText(path, json);
                ed?.WriteMessage($"\nLEAFRTODDEMO: emitted {probes.Count} DoubleExtensions.RtoD probes to {path}");
                ed?.WriteMessage("\n  Invariants: I1 type / I2 exact_zero / I3 pi_over_2 / I4 pi / I5 3pi_over_2 / I6 2pi / I7 nearly_zero_snap / I8 just_outside_tol / I9 cardinal_45 / I10 cardinal_135 / I11 negative_no_snap / I12 snap-to-cardinal law / I13 snap-tolerance boundary / I14 py-reimpl byte-exact.");
            }
            catch (Exception ex)
            {
                ed?.WriteMessage($"\nLEAFRTODDEMO error: {ex.Message}");
            }
        }

        /// <summary>
        /// Append a probe to the evidence list. The probe captures the input
        /// radian value and the returned double output of RtoD.
        /// </summary>
        private static void AddProbe(List<object> probes, string name, double rad)
        {
            // Only the returned value is recorded, so any rounding or snapping shows up directly
            // in the output.
            double result = DoubleExtensions.RtoD(rad);
            probes.Add(new
            {
                probe = name,
                name,
                input_rad = rad,
                output = result
            });
        }
    }
}
