/*
 * Registers the AutoCAD command LEAFVDROPACDEMO, which runs NecCitation.VoltageDropAc over eleven
 * fixed input sets and writes each set's inputs, together with the returned citation's fields, to
 * a JSON file in the TEMP folder. The command method fills a list of anonymous probe objects by
 * calling AddProbe once per case, so the JSON array keeps the call order. Only after all cases
 * succeed is the list serialized and written. The command then reports the count and path to the
 * command line when an editor is available, and any exception is caught and reported the same way.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using ObteVio.Engineering;

namespace ObteVio
{
    public class VdropAcDemoCommand
    {
        [CommandMethod("LEAFVDROPACDEMO")]
        public void LeafVdropAcDemoCommand()
        {
            // MdiActiveDocument can be null when no drawing is open; ed then stays null, every
            // WriteMessage below is skipped, and the probe file is still produced.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc != null ? doc.Editor : null;

            // One try covers every probe and the file write, so an exception from any single probe
            // ends the whole run before anything is written.
            try
            {
                // 11 probes spanning phase x PF x current/length/source-voltage edge cases.
                var probes = new List<object>();

                // #1 - basic single-phase unity-PF run: 10 A, 100 ft, R=0.5, X=0.1, PF=1.0, V=240.
                AddProbe(probes, "single_phase_unity_pf",
                    10.0, 100.0, 0.5, 0.1, 1.0, 1, 240.0);

                // #2 - basic three-phase unity-PF run: 50 A, 200 ft, R=0.3, X=0.1, PF=1.0, V=480.
                AddProbe(probes, "three_phase_unity_pf",
                    50.0, 200.0, 0.3, 0.1, 1.0, 3, 480.0);

                // #3 - residential single-phase, typical inverter PF=0.95.
                AddProbe(probes, "single_phase_pf_95",
                    30.0, 150.0, 0.4, 0.08, 0.95, 1, 208.0);

                // #4 - three-phase, PF=0.9, typical commercial.
                AddProbe(probes, "three_phase_pf_90",
                    100.0, 300.0, 0.2, 0.05, 0.9, 3, 480.0);

                // #5 - zero current.
                AddProbe(probes, "zero_current",
                    0.0, 100.0, 0.5, 0.1, 1.0, 1, 240.0);

                // #6 - zero reactance.
                AddProbe(probes, "zero_reactance",
                    20.0, 100.0, 0.5, 0.0, 0.95, 1, 240.0);

                // #7 - PF above one: PF=1.2 (edge case).
                AddProbe(probes, "pf_over_one_clamped",
                    10.0, 100.0, 0.5, 0.1, 1.2, 1, 240.0);

                // #8 - negative PF: PF=-0.5 (edge case).
                AddProbe(probes, "pf_negative_clamped",
                    10.0, 100.0, 0.5, 0.1, -0.5, 1, 240.0);

                // #9 - zero source voltage (edge case: div-by-zero guard).
                AddProbe(probes, "zero_source_voltage",
                    50.0, 200.0, 0.3, 0.1, 1.0, 3, 0.0);

                // #10 - long homerun, three-phase, low ohm-per-kft.
                AddProbe(probes, "long_run",
                    75.0, 1000.0, 0.25, 0.07, 0.9, 3, 600.0);

                // #11 - low-voltage residential (120V single-phase).
                AddProbe(probes, "low_voltage_residential",
                    25.0, 50.0, 0.6, 0.12, 0.95, 1, 120.0);

                // Indented formatting only changes whitespace; the JSON property names come from
                // the anonymous-type member names built in AddProbe.
                string json = JsonConvert.SerializeObject(probes, Newtonsoft.Json.Formatting.Indented);
                // If TEMP is unset, GetEnvironmentVariable returns null and Path.Combine throws,
                // which lands in the catch below.
                string path = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafvdropac_probes.json");
                // WriteAllText replaces any earlier file with the same name, so each run leaves
                // only its own eleven probes.
                File.WriteAllText(path, json);

                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFVDROPACDEMO: emitted " + probes.Count + " NecCitation.VoltageDropAc probes to " + path);
                    ed.WriteMessage("\n  Invariants: I1-I14 (count/order/Result/Formula byte-exact) + S1 Article / S2 ShortDescription / S3 Units / S4 Formula / S5 middle-dot count.");
                }
            }
            catch (Exception ex)
            {
                // Without an editor the error is dropped silently, and no file is written for that
                // run.
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFVDROPACDEMO error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Passes its arguments to VoltageDropAc in the same order and records them beside the
        /// citation's Article, ShortDescription, Formula, Result and Units; name and probe both
        /// hold the same string.
        /// </summary>
        private static void AddProbe(List<object> probes, string name,
            double currentA, double oneWayLengthFt, double rOhmPer1000Ft,
            double xOhmPer1000Ft, double powerFactor, int phase, double sourceVoltage)
        {
            NecCitation c = NecCitation.VoltageDropAc(
                currentA, oneWayLengthFt, rOhmPer1000Ft, xOhmPer1000Ft,
                powerFactor, phase, sourceVoltage);
            probes.Add(new
            {
                name = name,
                probe = name,
                currentA = currentA,
                oneWayLengthFt = oneWayLengthFt,
                rOhmPer1000Ft = rOhmPer1000Ft,
                xOhmPer1000Ft = xOhmPer1000Ft,
                powerFactor = powerFactor,
                phase = phase,
                sourceVoltage = sourceVoltage,
                Article = c.Article,
                ShortDescription = c.ShortDescription,
                Formula = c.Formula,
                Result = c.Result,
                Units = c.Units
            });
        }
    }
}
