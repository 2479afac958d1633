/*
 * Registers LEAFVOCCOLDDEMO, which evaluates NecVocGate.ComputeVocCold for eleven combinations of
 * STC open-circuit voltage, temperature coefficient in percent per degree C and minimum
 * temperature. Each input triple is saved with its result to leafvoccold_probes.json under TEMP.
 * AddProbe is called once per case in the listed order, and the list is serialized once at the
 * end. The editor, when present, then receives the count and file path.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using ObteVio.Guardrails.Guards;

namespace ObteVio
{
    public class VocColdDemoCommand
    {
        [CommandMethod("LEAFVOCCOLDDEMO")]
        public void LeafVocColdDemoCommand()
        {
            // ed stays null without an active drawing, so only the file is produced.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc != null ? doc.Editor : null;

            // A throw from ComputeVocCold or from the write aborts the whole sweep, so no partial
            // file is written.
            try
            {
                // 11 probe sweep: STC identity + zero_voc + zero_beta + typical
                // + extreme cold + hot site + positive beta + large Voc + very cold
                // + fractional + tiny Voc.
                var probes = new List<object>();

                // ---- #1 stc_identity: tempMinC=25 (STC). ----
                AddProbe(probes, "stc_identity", 40.0, 0.0, 25.0);

                // ---- #2 zero_voc: vocStc=0, beta=-0.27, tempMinC=-10. ----
                AddProbe(probes, "zero_voc", 0.0, -0.27, -10.0);

                // ---- #3 zero_beta: betaPercentPerC=0, tempMinC=-10, Voc=50. ----
                AddProbe(probes, "zero_beta", 50.0, 0.0, -10.0);

                // ---- #4 typical_si: mono-Si beta=-0.27, Tmin=-10. ----
                AddProbe(probes, "typical_si", 48.5, -0.27, -10.0);

                // ---- #5 cold_extreme: Tmin=-40. ----
                AddProbe(probes, "cold_extreme", 48.5, -0.27, -40.0);

                // ---- #6 hot_site: Tmin=45. ----
                AddProbe(probes, "hot_site", 48.5, -0.27, 45.0);

                // ---- #7 positive_beta: beta=+0.05, Tmin=-10. ----
                AddProbe(probes, "positive_beta", 40.0, 0.05, -10.0);

                // ---- #8 large_voc: vocStc=1000, Tmin=0. ----
                AddProbe(probes, "large_voc", 1000.0, -0.30, 0.0);

                // ---- #9 very_cold: Tmin=-60, beta=-0.3. ----
                AddProbe(probes, "very_cold", 100.0, -0.30, -60.0);

                // ---- #10 fractional: vocStc=42.3, non-integer beta=-0.289, Tmin=-12.5. ----
                AddProbe(probes, "fractional", 42.3, -0.289, -12.5);

                // ---- #11 tiny_voc: vocStc=1 at Tmin=-40. ----
                AddProbe(probes, "tiny_voc", 1.0, -0.27, -40.0);

                string json = JsonConvert.SerializeObject(probes, Newtonsoft.Json.Formatting.Indented);
                // An unset TEMP makes Path.Combine throw into the catch; existing output is
                // replaced on success.
                string path = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafvoccold_probes.json");
                File.WriteAllText(path, json);

                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFVOCCOLDDEMO: emitted " + probes.Count + " NecVocGate.ComputeVocCold probes to " + path);
                    ed.WriteMessage("\n  Invariants: I1 count / I2 order / I3-I13 per-probe VocCold byte-exact / I14 byte-exact py reimpl matches C# for every probe.");
                }
            }
            catch (Exception ex)
            {
                // Errors are reported only when an editor exists; otherwise the failure is silent.
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFVOCCOLDDEMO error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Takes beta as a percentage per degree, not a fraction, and passes all three values
        /// unchanged. The raw double result is stored without rounding, so the JSON shows full
        /// precision.
        /// </summary>
        private static void AddProbe(List<object> probes, string name,
            double vocStc, double betaPercentPerC, double tempMinC)
        {
            double res = NecVocGate.ComputeVocCold(vocStc, betaPercentPerC, tempMinC);
            probes.Add(new
            {
                name = name,
                probe = name,
                vocStc = vocStc,
                betaPercentPerC = betaPercentPerC,
                tempMinC = tempMinC,
                result = res
            });
        }
    }
}
