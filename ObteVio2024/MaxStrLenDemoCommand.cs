/*
 * Runs NecCitation.MaxStringLength_690_7A3 on eleven pairs of vocCold and maxSystemV and logs a
 * flattened view of each returned citation to a JSON file in TEMP. AddProbe pulls out the integer
 * result and the first rejected alternative's value. The command serializes the list, writes it,
 * and prints the path with the invariant labels.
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
    /// Probe harness for NecCitation.MaxStringLength_690_7A3 (provenance
    /// return type). Returns one line per probe with selected NecCitation
    /// provenance fields including RejectedAlternatives[0].WouldHaveResultedIn.
    /// </summary>
    public class MaxStrLenDemoCommand
    {
        [CommandMethod("LEAFMAXSTRLENDEMO")]
        public void LeafMaxStrLenDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor? ed = doc?.Editor;

            try
            {
                var probes = new List<object>();

                // Zero and negative vocCold cover non-positive inputs, and whatever the citation
                // returns for them is recorded as is.
                AddProbe(probes, "zero_voc",
                         vocCold: 0.0,
                         maxSystemV: 1000.0);
                AddProbe(probes, "neg_voc",
                         vocCold: -5.0,
                         maxSystemV: 1000.0);
                // The paired inputs make maxSystemV / vocCold land on chosen ratios: 1000/50 = 20
                // exactly, 1000/60 ≈ 16.67, 1001/50 = 20.02, 999/50 = 19.98, 1/1 = 1 and 30/60 =
                // 0.5, which gives whole, fractional, near-whole and below-one cases.
                AddProbe(probes, "exact_div",
                         vocCold: 50.0,
                         maxSystemV: 1000.0);
                AddProbe(probes, "floor_non_int",
                         vocCold: 60.0,
                         maxSystemV: 1000.0);
                AddProbe(probes, "standard_48v",
                         vocCold: 48.0,
                         maxSystemV: 1000.0);
                // tiny_voc and big_voc push the same ratio to its extremes: 100/0.1 = 1000 and
                // 100/600 ≈ 0.17.
                AddProbe(probes, "tiny_voc",
                         vocCold: 0.1,
                         maxSystemV: 100.0);
                AddProbe(probes, "big_voc",
                         vocCold: 600.0,
                         maxSystemV: 100.0);
                AddProbe(probes, "just_above",
                         vocCold: 50.0,
                         maxSystemV: 1001.0);
                AddProbe(probes, "just_below",
                         vocCold: 50.0,
                         maxSystemV: 999.0);
                AddProbe(probes, "unity_div",
                         vocCold: 1.0,
                         maxSystemV: 1.0);
                AddProbe(probes, "low_max",
                         vocCold: 60.0,
                         maxSystemV: 30.0);

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string outPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"),
                                              "leafmaxstrlen_probes.json");
                File.WriteAllText(outPath, json);
                if (ed != null)
                {
                    ed.WriteMessage($"\nLEAFMAXSTRLENDEMO: emitted {probes.Count} NecCitation.MaxStringLength_690_7A3 probes to {outPath}");
                    ed.WriteMessage("\n  Invariants: I1 count / I2 zero_voc / I3 neg_voc / I4 exact_div / I5 floor_non_int / I6 standard_48v / I7 tiny_voc / I8 big_voc / I9 just_above / I10 just_below / I11 unity_div / I12 low_max / I13 floor<=ceil AND voc*res<=max (safety) / I14 py-reimpl byte-exact.");
                }
            }
            catch (System.Exception ex)
            {
                ed?.WriteMessage($"\nLEAFMAXSTRLENDEMO error: {ex.Message}");
            }
        }

        private static void AddProbe(List<object> probes, string name, double vocCold, double maxSystemV)
        {
            // The null third argument is passed on as is, and only Result and RejectedAlternatives
            // are read from the returned citation.
            NecCitation citation = NecCitation.MaxStringLength_690_7A3(vocCold, maxSystemV, null);
            // The explicit int cast makes the ledger's result a whole number; if Result holds a
            // fraction, the cast drops it toward zero.
            int result = (int)citation.Result;

            // Capture the first rejected alternative's WouldHaveResultedIn, if any.
            int rejectedWhenFloorZero = 0;
            // A missing or empty RejectedAlternatives leaves the value at 0, so a 0 in
            // rejectedAltWouldHave can mean either no alternative or one whose value is 0.
            if (citation.RejectedAlternatives != null && citation.RejectedAlternatives.Count > 0)
            {
                // Only the first alternative is captured, any further entries are left out of the
                // ledger, and the same int cast applies.
                rejectedWhenFloorZero = (int)citation.RejectedAlternatives[0].WouldHaveResultedIn;
            }

            probes.Add(new
            {
                probe = name,
                input = name,
                vocCold = vocCold,
                maxSystemVoltage = maxSystemV,
                result = result,
                rejectedAltWouldHave = rejectedWhenFloorZero,
            });
        }
    }
}
