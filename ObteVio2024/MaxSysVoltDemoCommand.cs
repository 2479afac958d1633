/*
 * Evaluates NecCitation.MaxSystemVoltage_690_7A3 for eleven named sets of voc, beta, tMin and maxV
 * and saves each input set with the citation's text fields and result to a JSON file in TEMP.
 * AddProbe copies Article, ShortDescription, Units and Formula verbatim and writes Result without
 * a cast, so the ledger keeps each value as returned. The command builds the list in the order
 * shown, writes it, and then reports the path and invariant labels when an editor is present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using ObteVio.Engineering;

namespace ObteVio
{
    /// <summary>
    /// Probe harness for NecCitation.MaxSystemVoltage_690_7A3 (provenance
    /// return type). Probes are generated in-process.
    ///
    /// 11-probe batch covers STC identity, cold and hot designs, zero and
    /// positive temperature coefficients and small to large module Voc.
    ///
    /// Output is a JSON probe ledger that the paired Python reimplementation
    /// reads and verifies byte-exact against, including the Article,
    /// ShortDescription, Units and Formula fields.
    /// </summary>
    public class MaxSysVoltDemoCommand
    {
        [CommandMethod("LEAFMAXSYSVOLTDEMO")]
        public void LeafMaxSysVoltDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor? ed = doc?.Editor;

            try
            {
                var probes = new List<object>();

                // Reference case: STC identity (T_min = STC)
                AddProbe(probes, "stc_identity",
                         voc: 40.0,
                         beta: -0.003,
                         tMin: 25.0,
                         maxV: 1000.0);

                // Zero boundaries — degenerate envelopes
                AddProbe(probes, "zero_voc",
                         voc: 0.0,
                         beta: -0.003,
                         tMin: -10.0,
                         maxV: 1500.0);
                // zero_beta pairs beta = 0 with the coldest tMin used, -40, so the entry shows the
                // citation's output when the coefficient is zero however cold the minimum is.
                AddProbe(probes, "zero_beta",
                         voc: 40.0,
                         beta: 0.0,
                         tMin: -40.0,
                         maxV: 1000.0);

                // Cold and hot designs + edge cases
                AddProbe(probes, "cold_design",
                         voc: 40.0,
                         beta: -0.003,
                         tMin: -10.0,
                         maxV: 1500.0);
                // hot_design matches stc_identity except for tMin = 60, while cold_design differs
                // from it in tMin = -10 and maxV = 1500, so the three bracket 25 from both sides.
                AddProbe(probes, "hot_design",
                         voc: 40.0,
                         beta: -0.003,
                         tMin: 60.0,
                         maxV: 1000.0);
                // very_cold and typical_si share voc 37.5 and beta -0.0032 and differ only in tMin
                // (-40 against 0) and maxV.
                AddProbe(probes, "very_cold",
                         voc: 37.5,
                         beta: -0.0032,
                         tMin: -40.0,
                         maxV: 1500.0);

                // Positive β
                AddProbe(probes, "positive_beta",
                         voc: 40.0,
                         beta: 0.004,
                         tMin: -10.0,
                         maxV: 1000.0);

                // Typical Si module values
                AddProbe(probes, "typical_si",
                         voc: 37.5,
                         beta: -0.0032,
                         tMin: 0.0,
                         maxV: 1000.0);

                // Fractional temperature below STC
                AddProbe(probes, "fractional_temp",
                         voc: 40.0,
                         beta: -0.003,
                         tMin: -5.5,
                         maxV: 1500.0);

                // Scaling: small to large module Voc
                AddProbe(probes, "small_voc",
                         voc: 0.5,
                         beta: -0.003,
                         tMin: -10.0,
                         maxV: 50.0);
                // large_scale and the small_voc case above span voc from 0.5 to 50, each with its
                // own maxV (50 and 1500), and large_scale also uses a milder beta of -0.0025.
                AddProbe(probes, "large_scale",
                         voc: 50.0,
                         beta: -0.0025,
                         tMin: -20.0,
                         maxV: 1500.0);

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string outPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"),
                                              "leafmaxsysvolt_probes.json");
                // File.WriteAllText writes UTF-8 by default, so non-ASCII characters in Formula or
                // the other text fields reach the file as UTF-8.
                File.WriteAllText(outPath, json);
                if (ed != null)
                {
                    ed.WriteMessage($"\nLEAFMAXSYSVOLTDEMO: emitted {probes.Count} NecCitation.MaxSystemVoltage_690_7A3 probes to {outPath}");
                    ed.WriteMessage("\n  Invariants: I1-I14 (count/order/Result/byte-exact) + S1 Article / S2 Units / S3 Formula byte-exact / S4 four U+00D7 / S5 ShortDescription byte-exact.");
                }
            }
            catch (System.Exception ex)
            {
                ed?.WriteMessage($"\nLEAFMAXSYSVOLTDEMO error: {ex.Message}");
            }
        }

        private static void AddProbe(List<object> probes, string name, double voc, double beta, double tMin, double maxV)
        {
            // The final null argument is forwarded unchanged, and each field read below comes from
            // this one returned citation.
            NecCitation citation = NecCitation.MaxSystemVoltage_690_7A3(voc, beta, tMin, maxV, null);

            // The ledger keys vocCold, temperatureCoefficient and temperatureMinimum map back to
            // the parameters voc, beta and tMin.
            probes.Add(new
            {
                probe = name,
                input = name,
                vocCold = voc,
                temperatureCoefficient = beta,
                temperatureMinimum = tMin,
                maxSystemVoltage = maxV,
                article = citation.Article,
                shortDescription = citation.ShortDescription,
                units = citation.Units,
                formula = citation.Formula,
                result = citation.Result,
            });
        }
    }
}
