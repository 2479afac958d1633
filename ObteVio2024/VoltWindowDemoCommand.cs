/*
 * Registers LEAFVOLTWINDOWDEMO, which runs StringCreationGuard.ValidateVoltageWindow over eleven
 * module, string and inverter combinations and writes each input set, with a compact form of the
 * returned GuardrailResult, to leafvoltwindow_probes.json under TEMP. For a non-null result,
 * AddProbe recomputes from the inputs the temperature-adjusted string voltage, the limit it is
 * compared against and a module-count bound. It chooses the cold open-circuit branch or the hot
 * max-power branch by the result's RuleId. A null result is stored as JSON null, and the list is
 * serialized and written after all cases, then counted back to the editor if present.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using ObteVio.Guardrails.Core;
using ObteVio.Guardrails.Guards;

namespace ObteVio
{
    public class VoltWindowDemoCommand
    {
        [CommandMethod("LEAFVOLTWINDOWDEMO")]
        public void LeafVoltWindowDemoCommand()
        {
            // With no active document ed is null and only the file is written.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc != null ? doc.Editor : null;

            // One try spans all cases and the write, so a single throw means no file is produced.
            try
            {
                // 11 probe sweep spanning: null-input guards (2) + SolarEdge per-panel skip +
                // pass happy path + cold-Voc violation + edge row at cold limit + hot-Vmp
                // violation + edge row at hot limit + skipped cold check + skipped hot check
                // + priority order cold-before-hot.
                var probes = new List<object>();

                // ---- #1 null_guard_zero_voc: moduleVoc = 0 ----
                AddProbe(probes, "null_guard_zero_voc",
                    0.0, -0.3, 40.0, 10, 600.0, 150.0, -40.0, 65.0, false);

                // ---- #2 null_guard_zero_panels: panelsInString = 0 ----
                AddProbe(probes, "null_guard_zero_panels",
                    45.0, -0.3, 40.0, 0, 600.0, 150.0, -40.0, 65.0, false);

                // ---- #3 solaredge_skip: isSolarEdge=true ----
                AddProbe(probes, "solaredge_skip",
                    45.0, -0.3, 40.0, 50, 600.0, 150.0, -40.0, 65.0, true);

                // ---- #4 pass_both_checks: 10-module string, 600 V max, 150 V MPPT minimum. ----
                AddProbe(probes, "pass_both_checks",
                    45.0, -0.3, 40.0, 10, 600.0, 150.0, -40.0, 65.0, false);

                // ---- #5 cold_voc_violation: 15-module string against a 600 V max at -40C. ----
                AddProbe(probes, "cold_voc_violation",
                    45.0, -0.3, 40.0, 15, 600.0, 150.0, -40.0, 65.0, false);

                // ---- #6 cold_voc_edge_at_limit: zero coefficient, 50 * 10 = 500 against a 500 V max. ----
                AddProbe(probes, "cold_voc_edge_at_limit",
                    50.0, 0.0, 40.0, 10, 500.0, 150.0, -40.0, 65.0, false);

                // ---- #7 hot_vmp_violation: 4-module string against a 150 V MPPT minimum at 65C. ----
                AddProbe(probes, "hot_vmp_violation",
                    45.0, -0.3, 40.0, 4, 1000.0, 150.0, -40.0, 65.0, false);

                // ---- #8 hot_vmp_edge_at_limit: zero coefficient, 50 * 4 = 200 against a 200 V MPPT minimum. ----
                AddProbe(probes, "hot_vmp_edge_at_limit",
                    50.0, 0.0, 50.0, 4, 1000.0, 200.0, -40.0, 65.0, false);

                // ---- #9 skip_voc_zero_max: MaxDcVoltage = 0. ----
                AddProbe(probes, "skip_voc_zero_max",
                    45.0, -0.3, 40.0, 4, 0.0, 150.0, -40.0, 65.0, false);

                // ---- #10 skip_vmp_zero_min: MpptVoltageMin = 0. ----
                AddProbe(probes, "skip_vmp_zero_min",
                    45.0, -0.3, 40.0, 15, 600.0, 0.0, -40.0, 65.0, false);

                // ---- #11 cold_takes_priority: both checks violated; shows which result is reported. ----
                AddProbe(probes, "cold_takes_priority",
                    45.0, -0.3, 10.0, 15, 600.0, 150.0, -40.0, 65.0, false);

                string json = JsonConvert.SerializeObject(probes, Newtonsoft.Json.Formatting.Indented);
                string path = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafvoltwindow_probes.json");
                // Path.Combine throws if TEMP is unset; WriteAllText overwrites any earlier file.
                File.WriteAllText(path, json);

                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFVOLTWINDOWDEMO: emitted " + probes.Count + " StringCreationGuard.ValidateVoltageWindow probes to " + path);
                    ed.WriteMessage("\n  Invariants: I1 type/shape / I2 zero_voc / I3 zero_panels / I4 solaredge_skip / I5 pass / I6 cold_viol / I7 cold_edge / I8 hot_viol / I9 hot_edge / I10 skip_cold / I11 skip_hot / I12 cold_priority / I13 NEC citations / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFVOLTWINDOWDEMO error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Arguments go to ValidateVoltageWindow unchanged. moduleBVocPct is also reused below as
        /// the coefficient for both the Voc and the Vmp adjustment.
        /// </summary>
        private static void AddProbe(List<object> probes, string name,
            double moduleVoc, double moduleBVocPct, double moduleVmp,
            int panelsInString, double maxDcVoltage, double mpptVoltageMin,
            double designMinTempC, double designMaxTempC, bool isSolarEdge)
        {
            GuardrailResult r = StringCreationGuard.ValidateVoltageWindow(
                moduleVoc, moduleBVocPct, moduleVmp,
                panelsInString, maxDcVoltage, mpptVoltageMin,
                designMinTempC, designMaxTempC, isSolarEdge);

            // null path -> result is null; flatten to plain null so JSON serializes cleanly.
            object resultCompact = null;
            if (r != null)
            {
                // Converts percent per degree to a fraction; for example, -0.3 becomes -0.003.
                double fraction = moduleBVocPct / 100.0;
                double stringVoltage;
                double compareAgainst;
                int capacity;

                // Only this exact RuleId selects the cold branch; any other rule id falls through
                // to the hot Vmp computation.
                if (r.RuleId == "NEC-690.7-VOC-COLD")
                {
                    // Adjusts Voc from 25 C to the design minimum. For cold_voc_violation: 45 * (1
                    // + -0.003 * (-40 - 25)) = 45 * 1.195 = 53.775 V per module, times 15 =
                    // 806.625 V against 600 V, and the capacity is floor(600 / 53.775) = 11
                    // modules.
                    double vocCold = moduleVoc * (1.0 + fraction * (designMinTempC - 25.0));
                    stringVoltage = vocCold * panelsInString;
                    compareAgainst = maxDcVoltage;
                    capacity = (int)Math.Floor(maxDcVoltage / vocCold);
                }
                else
                {
                    // Adjusts Vmp from 25 C to the design maximum. For hot_vmp_violation: 40 * (1
                    // + -0.003 * (65 - 25)) = 40 * 0.88 = 35.2 V, times 4 = 140.8 V against 150 V.
                    // The capacity is ceiling(150 / 35.2) = 5, the fewest modules that reach the
                    // minimum.
                    double vmpHot = moduleVmp * (1.0 + fraction * (designMaxTempC - 25.0));
                    stringVoltage = vmpHot * panelsInString;
                    compareAgainst = mpptVoltageMin;
                    capacity = (int)Math.Ceiling(mpptVoltageMin / vmpHot);
                }

                // roundedTemp holds the computed string voltage, not a temperature; severity is
                // written as its enum name.
                resultCompact = new
				{
						ruleId = r.RuleId,
						severity = r.Severity.ToString(),
						necCitation = r.NecCitation,
						roundedTemp = stringVoltage,
						compareAgainst = compareAgainst,
						capacity = capacity
					};
            }

            probes.Add(new
            {
                name = name,
                probe = name,
                moduleVoc = moduleVoc,
                moduleBVocPct = moduleBVocPct,
                moduleVmp = moduleVmp,
                panelsInString = panelsInString,
                maxDcVoltage = maxDcVoltage,
                mpptVoltageMin = mpptVoltageMin,
                designMinTempC = designMinTempC,
                designMaxTempC = designMaxTempC,
                isSolarEdge = isSolarEdge,
                result = resultCompact
            });
        }
    }
}
