/*
 * Feeds eleven panel counts into GridSplitHelper.GetMaxPiecesForPanelCount and saves each count
 * with its integer result to a JSON file in TEMP. Inputs are grouped by tier, and each tier edge
 * is probed on both sides, so a shifted threshold changes at least one entry. The command writes
 * the ledger, then prints its path and the invariant labels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using Leaf.Branch.Utilities;

namespace ObteVio
{
    /// <summary>
    /// Probe harness for GridSplitHelper.GetMaxPiecesForPanelCount (static
    /// cap-selection helper). Pure int → int. No AutoCAD doc/transaction
    /// required.
    ///
    /// 11-probe batch covers all 4 return values and their boundaries:
    ///   - panelCount &lt; 100:   1 piece    (small)
    ///   - panelCount 100-199:   2 pieces   (medium)
    ///   - panelCount 200-399:   4 pieces   (large)
    ///   - panelCount ≥ 400:     8 pieces
    /// </summary>
    public class MaxPiecesDemoCommand
    {
        [CommandMethod("LEAFMAXPIECESDEMO")]
        public void LeafMaxPiecesDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // ed is null when no drawing is open; the file is still produced, but the command
            // stays silent, including on failure.
            Editor? ed = doc?.Editor;

            try
            {
                var probes = new List<object>();

                // Branch 1: panelCount < 100 → 1 piece (small site)
                AddProbe(probes, "negative", panelCount: -5);
                AddProbe(probes, "zero", panelCount: 0);
                AddProbe(probes, "one", panelCount: 1);
                AddProbe(probes, "mid_small_50", panelCount: 50);
                // The counts 99 and 100 straddle the first tier edge, and 199/200 and 399/400
                // below do the same for the next two edges.
                AddProbe(probes, "just_below_100", panelCount: 99);

                // Branch 2: 100-199 → 2 pieces (medium site)
                AddProbe(probes, "boundary_100", panelCount: 100);
                AddProbe(probes, "mid_medium_199", panelCount: 199);

                // Branch 3: 200-399 → 4 pieces (large site)
                AddProbe(probes, "boundary_200", panelCount: 200);
                AddProbe(probes, "mid_large_399", panelCount: 399);

                // Branch 4: 400+ → 8 pieces
                AddProbe(probes, "boundary_400", panelCount: 400);
                // 10000 lies far above the last edge, so any tier added beyond 400 would surface
                // in this entry.
                AddProbe(probes, "far_above_10000", panelCount: 10000);

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string outPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"),
                                              "leafmaxpieces_probes.json");
                // WriteAllText replaces any ledger left by an earlier run, so the file always
                // reflects the latest set of probes.
                File.WriteAllText(outPath, json);
                if (ed != null)
                {
                    ed.WriteMessage($"\nLEAFMAXPIECESDEMO: emitted {probes.Count} GridSplitHelper.GetMaxPiecesForPanelCount probes to {outPath}");
                    ed.WriteMessage("\n  Invariants: I1 int / I2 negative=1 / I3 zero=1 / I4 just_below_100=1 / I5 boundary_100=2 / I6 mid_199=2 / I7 boundary_200=4 / I8 mid_399=4 / I9 boundary_400=8 / I10 far_above=8 / I11 monotonicity / I12 codomain={1,2,4,8} / I13 power_of_two / I14 py-reimpl byte-exact.");
                }
            }
            catch (System.Exception ex)
            {
                ed?.WriteMessage($"\nLEAFMAXPIECESDEMO error: {ex.Message}");
            }
        }

        /// <summary>
        /// panelCount is stored next to result, and the name appears twice, as probe and as input,
        /// which matches the entry shape of the other probe commands.
        /// </summary>
        private static void AddProbe(List<object> probes, string name, int panelCount)
        {
            int result = GridSplitHelper.GetMaxPiecesForPanelCount(panelCount);
            probes.Add(new
            {
                probe = name,
                input = name,
                panelCount = panelCount,
                result = result,
            });
        }
    }
}
