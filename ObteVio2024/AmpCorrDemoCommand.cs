using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Engineering;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Dev / brownfield-validation command parallel to the other demo
    /// commands that emits a deterministic JSON file of
    /// 11 NEC ampacity-derate arithmetic probes for the
    /// NecCitation.AmpacityCorrection_310_15B16 helper. Each probe records
    /// the Article, Units, Formula and Result of the citation together with
    /// the value of its first rejected alternative (0 when there is none).
    /// Writes to the TEMP folder only.
    /// </summary>
    public class AmpCorrDemoCommand
    {
        [CommandMethod("LEAFAMPCORRDEMO")]
        public void LeafAmpCorrDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc?.Editor;
            try
            {
                var probes = new List<object>();

                // Illustrative base ampacities mixed with PV-relevant fractional
                // ambient factors and conductor-adjustment factors.
                AddProbe(probes, "all_unity", 1.0, 1.0, 1.0);
                AddProbe(probes, "temp_only", 100.0, 0.82, 1.0);
                AddProbe(probes, "conduit_only", 100.0, 1.0, 0.7);
                AddProbe(probes, "both", 100.0, 0.82, 0.7);

                // Edge boundary cases.
                AddProbe(probes, "zero_base", 0.0, 0.82, 0.7);
                // Zero factors check that the result collapses to zero instead of failing.
                AddProbe(probes, "zero_temp", 100.0, 0.0, 0.7);
                AddProbe(probes, "zero_conduit", 100.0, 0.82, 0.0);
                AddProbe(probes, "high_base", 600.0, 0.88, 0.8);

                // Fractional ambient/conductor combos common on PV jobs.
                AddProbe(probes, "small_factors", 50.0, 0.5, 0.5);
                // A factor above 1 is included deliberately, so the helper must not clamp factors
                // to at most 1.
                AddProbe(probes, "over_unity", 40.0, 1.05, 1.0);
                AddProbe(probes, "fractional_base", 12.5, 0.75, 0.8);

                var json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                var outPath = Path.Combine(System.Environment.GetEnvironmentVariable("TEMP"), "leafampcorr_probes.json");
                File.WriteAllText(outPath, json);

                ed?.WriteMessage($"\nLEAFAMPCORRDEMO: emitted {probes.Count} NecCitation.AmpacityCorrection_310_15B16 probes to {outPath}");
                ed?.WriteMessage("\n  Invariants: I1 count / I2 order / I3-I13 per-probe Result / I14 byte-exact py reimpl / S1 Article 'NEC 310.16' / S2 Units 'A' / S3 Formula byte-exact / S4 four U+00D7 / S5 rejected-alt base*conduit.");
            }
            catch (System.Exception ex)
            {
                ed?.WriteMessage($"\nLEAFAMPCORRDEMO error: {ex.Message}");
            }
        }

        private static void AddProbe(List<object> probes, string name, double baseA, double tempFactor, double conduitFactor)
        {
            // The citation's Article, Units and Formula strings are recorded verbatim so the text
            // can be checked as well as the number.
            var result = NecCitation.AmpacityCorrection_310_15B16(baseA, tempFactor, conduitFactor);

            // Zero marks "no rejected alternative", so an alternative that itself computes to 0 is
            // recorded the same way.
            double rejectedAltVal = 0.0;
            if (result.RejectedAlternatives != null && result.RejectedAlternatives.Count > 0)
            {
                // Only the first rejected alternative is recorded; any further ones are not
                // written.
                rejectedAltVal = result.RejectedAlternatives[0].WouldHaveResultedIn;
            }

            probes.Add(new
            {
                name,
                label = name,
                baseA,
                tempFactor,
                conduitFactor,
                article = result.Article,
                units = result.Units,
                formula = result.Formula,
                main_result = result.Result,
                rejected_alt_would_have_resulted_in = rejectedAltVal
            });
        }
    }
}
