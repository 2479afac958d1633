using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Control-side harness for <see cref="DoubleExtensions.DtoR"/>.
    /// Emits a JSON blob of (angle_deg, expected_radians) rows so the future Py cascade
    /// can replicate the byte-exact conversion contract without having to execute
    /// .NET IL. Covers 11 probes:
    /// - 0 / 1 / 90 / 180 / 270 / 360 — canonical axis-aligned angles
    /// - 45 — non-axis-aligned dyadic rational
    /// - -90 — signed roundtrip
    /// - 0.5 — small positive fractional
    /// - 720 — large (2x 360) with roundtrip-stressing magnitude
    /// - 1.5 — general fractional
    ///
    /// This command does NOT affect design output. It is a diagnostic / byte-exact-validation
    /// probe.
    ///
    /// Usage in AutoCAD: type <c>LEAFDTORDEMO</c>.
    /// </summary>
    public class DtoRDemoCommand
    {
        /// <summary>
        /// Output goes to %TEMP%\leafdtor_probes.json and replaces any earlier file.
        /// </summary>
        [CommandMethod("LEAFDTORDEMO")]
        public void LeafDtoRDemoCommand()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed  = doc?.Editor;

            try
            {
                // The file keeps insertion order; reordering these calls changes the row order in
                // the output.
                var probes = new List<object>();
                AddProbe(probes, "zero",       0.0);
                AddProbe(probes, "one",        1.0);
                AddProbe(probes, "ninety",    90.0);
                AddProbe(probes, "one_eighty", 180.0);
                AddProbe(probes, "two_seventy", 270.0);
                AddProbe(probes, "three_sixty", 360.0);
                AddProbe(probes, "forty_five", 45.0);
                // Checks that the sign is carried through: the result should be the negative of
                // the 90 row.
                AddProbe(probes, "neg_ninety", -90.0);
                AddProbe(probes, "small",       0.5);
                // 720 is two full turns; the value is not reduced to 360 first, so the result is
                // about 4π.
                AddProbe(probes, "large",     720.0);
                AddProbe(probes, "fractional",  1.5);

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string tempPath = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafdtor_probes.json");
                File.WriteAllText(tempPath, json);

                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFDTORDEMO: emitted "
                        + probes.Count + " DoubleExtensions.DtoR probes to " + tempPath);
                    ed.WriteMessage("\n  Invariants: I1 count / I2 order / I3-I13 per-probe expected rad "
                      + "/ I14 byte-exact py reimpl matches C# Result.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFDTORDEMO error: " + ex.Message);
                }
            }
        }

        private static void AddProbe(List<object> probes, string name, double deg)
        {
            // The double result is written as Json.NET formats it; Json.NET writes doubles in
            // round-trip form.
            double rad = DoubleExtensions.DtoR(deg);
            probes.Add(new
            {
                name = name,
                label = name,
                angle_deg = deg,
                expected_radians = rad
            });
        }
    }
}
