/*
 * Registers an AutoCAD command that sends a fixed list of circuits to
 * NecConduitFillEngine.SizeForCircuit. Each circuit is given as a conductor gauge label, a
 * current-carrying count, a grounding conductor label, a conduit type and an insulation. The
 * inputs and every result field are written as indented JSON in the TEMP folder. The list varies
 * the conduit type for one 10 AWG circuit, tries larger conductors and passes an empty grounding
 * label. It ends with an unknown gauge and an oversize conductor in LFNC_B. Output order follows
 * the calls, and any exception ends the run with a command-line message.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio.CableSizing;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// LEAFSIZECIRCUITDEMO – emits a deterministic JSON battery of
    /// NecConduitFillEngine.SizeForCircuit inputs and outputs to
    /// %TEMP%\leafsizecircuit_probes.json.
    /// </summary>
    public class SizeCircuitDemoCommand
    {
        [CommandMethod("LEAFSIZECIRCUITDEMO")]
        public void LeafSizeCircuitDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // doc?.Editor leaves ed null when no drawing is open; the file is still written.
            Editor ed = doc?.Editor;

            try
            {
                List<object> probes = new List<object>();

                AddProbe(probes, "pv_std_10awg_3cc_pvcsch40_thwn2",
                    "10 AWG", 3, "10 AWG", NecConduitType.PvcSch40, NecInsulationType.THWN2);
                AddProbe(probes, "pv_10awg_3cc_emt_thwn2",
                    "10 AWG", 3, "10 AWG", NecConduitType.EMT, NecInsulationType.THWN2);
                AddProbe(probes, "pv_10awg_3cc_pvcsch80_thwn2",
                    "10 AWG", 3, "10 AWG", NecConduitType.PvcSch80, NecInsulationType.THWN2);
                AddProbe(probes, "pv_10awg_3cc_rmc_thwn2",
                    "10 AWG", 3, "10 AWG", NecConduitType.RMC, NecInsulationType.THWN2);
                AddProbe(probes, "pv_10awg_3cc_lfncb_thwn2",
                    "10 AWG", 3, "10 AWG", NecConduitType.LFNC_B, NecInsulationType.THWN2);

                AddProbe(probes, "feeder_1awg_3cc_pvcsch40_thwn2",
                    "1 AWG", 3, "4 AWG", NecConduitType.PvcSch40, NecInsulationType.THWN2);
                AddProbe(probes, "large_4_0awg_3cc_pvcsch40_xhhw2",
                    "4/0 AWG", 3, "4 AWG", NecConduitType.PvcSch40, NecInsulationType.XHHW2);

                // Empty strings, not null, are passed as the grounding conductor label here and in
                // the invalid-gauge probe.
                AddProbe(probes, "solo_10awg_1cc_no_egc_pvcsch40",
                    "10 AWG", 1, "", NecConduitType.PvcSch40, NecInsulationType.THWN2);
                AddProbe(probes, "pair_10awg_2cc_no_egc_pvcsch40",
                    "10 AWG", 2, "", NecConduitType.PvcSch40, NecInsulationType.THWN2);

                // Failure paths: invalid conductor gauge label and no-fit conduit type.
                AddProbe(probes, "invalid_gauge_fail",
                    "999 kcmil", 3, "", NecConduitType.PvcSch40, NecInsulationType.THWN2);
                AddProbe(probes, "no_fit_lfncb_big",
                    "1000 kcmil", 3, "4 AWG", NecConduitType.LFNC_B, NecInsulationType.THWN2);

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string savePath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafsizecircuit_probes.json");
                File.WriteAllText(savePath, json);
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFSIZECIRCUITDEMO: emitted " + probes.Count + " NecConduitFillEngine.SizeForCircuit probes to " + savePath);
                    ed.WriteMessage("\n  Invariants: I1-I13 per-probe / I14 py reimpl byte-parity / S1 Note template / S2 em-dash + leq glyph counts.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null) ed.WriteMessage("\nLEAFSIZECIRCUITDEMO error: " + ex.Message);
            }
        }

        private static void AddProbe(List<object> probes, string name,
            string conductorGaugeLabel, int currentCarryingCount, string egcGaugeLabel,
            NecConduitType conduitType, NecInsulationType insulation)
        {
            // If SizeForCircuit throws instead of returning a failed result, the catch stops the
            // whole run and no file is written.
            ConduitSizingResult r = NecConduitFillEngine.SizeForCircuit(
                conductorGaugeLabel, currentCarryingCount, egcGaugeLabel, conduitType, insulation);

            // Enums are written by name through ToString, so the JSON does not depend on their
            // numeric values. The result fields are copied one to one, including FailureReason and
            // Note.
            probes.Add(new
            {
                name = name,
                conductorGaugeLabel = conductorGaugeLabel,
                currentCarryingCount = currentCarryingCount,
                egcGaugeLabel = egcGaugeLabel,
                conduitType = conduitType.ToString(),
                insulation = insulation.ToString(),
                success = r.Success,
                tradeSize = r.TradeSize,
                conduitAreaSqIn = r.ConduitAreaSqIn,
                conductorAreaSqIn = r.ConductorAreaSqIn,
                fillPct = r.FillPct,
                maxFillPct = r.MaxFillPct,
                totalConductors = r.TotalConductors,
                failureReason = r.FailureReason,
                note = r.Note
            });
        }
    }
}
