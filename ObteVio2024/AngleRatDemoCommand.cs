using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Dev / brownfield-validation command parallel to the other demo
    /// commands that emits a deterministic JSON file of
    /// DoubleExtensions.AngleRationalise invocations given an angle grid
    /// with coverage across:
    ///   (a) zero input;
    ///   (b) small positive and negative θ (1.0 / -1.0);
    ///   (c) values just below, at and just above 2 Pi;
    ///   (d) negative θ (-Pi / -2 Pi);
    ///   (e) large positive θ (5 Pi, 6 Pi + 0.5, 17.0) -- multi-cycle reduction.
    /// Writes to the TEMP folder only.
    /// </summary>
    public class AngleRatDemoCommand
    {
        [CommandMethod("LEAFANGLERATDEMO")]
        public void LeafAngleRatDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc?.Editor;
            try
            {
                // Stable Pi-multiples for deterministic JSON.
                double two_pi = 2.0 * Math.PI;

                var probes = new List<object>();

                // (a) Boundary 0: zero input.
                AddProbe(probes, "zero_input", 0.0);

                // (b) Small positive θ within first cycle.
                AddProbe(probes, "positive_small", 1.0);

                // (c) Just below the 2 Pi boundary.
                AddProbe(probes, "just_below_two_pi", two_pi - 0.01);

                // (d) Exactly at the 2 Pi boundary.
                AddProbe(probes, "at_two_pi_boundary", two_pi);

                // (e) Just above 2 Pi.
                AddProbe(probes, "just_above_two_pi", two_pi + 0.01);

                // (f) Multi-rotation: input 5 Pi.
                AddProbe(probes, "multi_rotation_5pi", 5.0 * Math.PI);

                // (g) Large positive: input 6 Pi + 0.5.
                AddProbe(probes, "large_positive_past", 6.0 * Math.PI + 0.5);

                // (h) Negative small: input -1.0.
                AddProbe(probes, "negative_small", -1.0);

                // (i) Negative pi-magnitude: input -Pi.
                AddProbe(probes, "negative_pi", -Math.PI);

                // (j) Negative 2 Pi: input -2 Pi.
                AddProbe(probes, "negative_two_pi", -two_pi);

                // (k) Idempotence stress: input 17.0.
                AddProbe(probes, "idempotence_stress", 17.0);

                var json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                var outPath = Path.Combine(System.Environment.GetEnvironmentVariable("TEMP"), "leafanglerat_probes.json");
                File.WriteAllText(outPath, json);

                ed?.WriteMessage($"\nLEAFANGLERATDEMO: emitted {probes.Count} DoubleExtensions.AngleRationalise probes to {outPath}");
                ed?.WriteMessage("\n  Invariants: I1 non-negative / I2 upper bound / I3 zero identity / I4 passthrough / I5 reduction / I6 negative -> positive / I7 idempotence / I8 cos invariance / I9 sin invariance / I10 2pi boundary / I11 zero boundary / I12 sign / I13 reflection / I14 py-reimpl byte-exact.");
            }
            catch (System.Exception ex)
            {
                ed?.WriteMessage($"\nLEAFANGLERATDEMO error: {ex.Message}");
            }
        }

        private static void AddProbe(List<object> probes, string name, double input)
        {
            // The library output is stored as expected_theta, so the reference is checked against
            // this value.
            double output = DoubleExtensions.AngleRationalise(input);

            probes.Add(new
            {
                name,
                label = name,
                input_theta = input,
                expected_theta = output
            });
        }
    }
}
