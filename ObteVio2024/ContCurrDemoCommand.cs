/*
 * Builds eleven labelled short-circuit current probes and passes each one through
 * NecCitation.ContinuousCurrent_690_8A. It then serialises the collected citation fields as
 * indented JSON to a fixed file under the TEMP directory. The command handler owns the probe list
 * and hands it to AddProbe once per input, so the JSON array keeps the call order rather than
 * sorting by magnitude. Any exception, including a missing TEMP variable or a failed write, is
 * caught, and it is reported only when an editor exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Engineering;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Extraction demo for `NecCitation.ContinuousCurrent_690_8A` (formula `I_sc × 1.25`, the NEC 690.8(A)
    /// 125% continuous-load multiplier for PV source circuits). Runs a range of short-circuit currents covering
    /// zero / sub-amp / typical-module / large-module / commercial-string / array-bus / fractional magnitudes
    /// and writes the resulting citations to a JSON file in %TEMP%.
    /// </summary>
    public class ContCurrDemoCommand
    {
        [CommandMethod("LEAFCONTCURRDEMO")]
        public void LeafContCurrDemoCommand()
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // doc is null when no drawing is active; ed then stays null and every editor message
            // is skipped, but the JSON file is still written.
            Autodesk.AutoCAD.EditorInput.Editor ed = doc?.Editor;
            try
            {
                var probes = new List<object>();
                AddProbe(probes, "zero", 0.0);
                AddProbe(probes, "one_amp", 1.0);
                AddProbe(probes, "small_residential", 4.0);
                AddProbe(probes, "typical_module", 10.0);
                AddProbe(probes, "hi_efficiency", 13.5);
                AddProbe(probes, "large_module", 20.0);
                AddProbe(probes, "bifacial_high", 22.5);
                AddProbe(probes, "commercial_string", 40.0);
                AddProbe(probes, "array_bus", 100.0);
                // These two probes come after array_bus, so the output is ordered by call, not by
                // current; the last two entries are 7.3 and then 0.5.
                AddProbe(probes, "fractional", 7.3);
                AddProbe(probes, "sub_amp", 0.5);

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // The file name is fixed, so each run overwrites the previous output. Path.Combine
                // throws if TEMP is unset, and the catch below reports that.
                string outPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafcontcurr_probes.json");
                File.WriteAllText(outPath, json);
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFCONTCURRDEMO: emitted " + probes.Count + " NecCitation.ContinuousCurrent_690_8A probes to " + outPath);
                    ed.WriteMessage("\n  Invariants: I1 count / I2 order / I3-I13 per-probe Result / I14 byte-exact py reimpl / S1 Article 'NEC 690.8(A)' / S2 Units 'A' / S3 Formula byte-exact / S4 RejectedResult == I_sc / S5 two U+00D7 chars.");
                }
            }
            catch (System.Exception ex)
            {
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFCONTCURRDEMO error: " + ex.Message);
                }
            }
        }

        private static void AddProbe(List<object> probes, string name, double isc)
        {
            // The second argument is passed as null for every probe, so only isc varies between
            // citations.
            var citation = NecCitation.ContinuousCurrent_690_8A(isc, null);
            // rejected stays 0.0 when RejectedAlternatives is null or empty, so a 0.0 in
            // rejectedResult means either that no alternative was recorded or that the first one
            // resulted in 0.0.
            double rejected = 0.0;
            if (citation.RejectedAlternatives != null && citation.RejectedAlternatives.Count > 0)
            {
                // Only the first rejected alternative is recorded; any later entries are not
                // written.
                rejected = citation.RejectedAlternatives[0].WouldHaveResultedIn;
            }
            // name and label carry the same string; the anonymous property names become the JSON
            // keys, and isc is echoed so each result can be matched to its input.
            probes.Add(new
            {
                name = name,
                label = name,
                iscInput = isc,
                article = citation.Article,
                units = citation.Units,
                formula = citation.Formula,
                result = citation.Result,
                rejectedResult = rejected
            });
        }
    }
}
