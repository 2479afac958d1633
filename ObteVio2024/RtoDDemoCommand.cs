/*
 * Passes eleven fixed radian values through DoubleExtensions.RtoD, records each input with its
 * output, writes the list as indented JSON to the TEMP directory and reports the count. The probe
 * names mark the cases the set is meant to cover; the file records whatever RtoD returns. A
 * missing editor silences the messages but not the file write.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

using Newtonsoft.Json;

using Leaf.Branch.Utilities;

namespace ObteVio
{
    /// <summary>
    /// Demo. Invokes <see cref="DoubleExtensions.RtoD"/> on a set of
    /// canonical radian inputs and writes the outputs as JSON for the
    /// cross-language validation leg. Mirrors
    /// <see cref="RowRestoreDemoCommand"/> emit_only configuration.
    /// </summary>
    public class RtoDDemoCommand
    {
        [CommandMethod("LEAFRTODDEMO")]
        public void LeafRtoDDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // With no active document, ed is null, and both message blocks check for that.
            Editor ed = doc?.Editor;

            try
            {
                var probes = new List<object>();

                // The call order fixes the order of entries in the JSON array.
                AddProbe(probes, "exact_zero", 0.0);
                AddProbe(probes, "exact_pi_over_2", Math.PI / 2.0);
                AddProbe(probes, "exact_pi", Math.PI);
                // Multiples of Math.PI are computed in double arithmetic, so these are the nearest
                // doubles, not exact multiples of π.
                AddProbe(probes, "exact_3pi_over_2", 3.0 * Math.PI / 2.0);
                AddProbe(probes, "exact_2pi", 2.0 * Math.PI);
                // 1e-6 and 1e-3 pair up as one input just inside and one just outside a zero
                // tolerance, per their names.
                AddProbe(probes, "nearly_zero_within_tol", 1e-6);
                AddProbe(probes, "just_outside_zero_tol", 1e-3);
                AddProbe(probes, "non_cardinal_45", Math.PI / 4.0);
                AddProbe(probes, "non_cardinal_135", 3.0 * Math.PI / 4.0);
                AddProbe(probes, "negative_pi_over_2", -Math.PI / 2.0);
                AddProbe(probes, "non_cardinal_1rad", 1.0);

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string outPath = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafrtod_probes.json");
                // Overwrites any earlier probe file on each run.
                File.WriteAllText(outPath, json);

                if (ed != null)
                {
                    ed.WriteMessage(
                        "\nLEAFRTODDEMO: emitted " + probes.Count +
                        " DoubleExtensions.RtoD probes to " +
                        outPath);
                    ed.WriteMessage(
                        "\n  Invariants: I1 type / I2 exact_zero / I3 pi_over_2 / " +
                        "I4 pi / I5 3pi_over_2 / I6 2pi / I7 nearly_zero_snap / " +
                        "I8 just_outside_tol / I9 cardinal_45 / I10 cardinal_135 / " +
                        "I11 negative_no_snap / I12 snap-to-cardinal law / " +
                        "I13 snap-tolerance boundary / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFRTODDEMO error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Each record keeps the name twice, as name and as input, next to the input radians and
        /// the returned degrees.
        /// </summary>
        private static void AddProbe(List<object> probes, string name, double rad)
        {
            double deg = DoubleExtensions.RtoD(rad);
            probes.Add(new
            {
                name,
                input = name,
                inputRad = rad,
                outputDeg = deg,
            });
        }
    }
}
