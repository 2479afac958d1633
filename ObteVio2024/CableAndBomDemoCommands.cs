/*
 * Four AutoCAD commands each run one library routine on fixed inputs, write the results into the
 * temp directory and print the output paths to the editor. The BOM command computes one BOM and
 * writes it to two xlsx workbooks. The bucket and current commands gather anonymous probe objects
 * through an AddProbe helper and serialize them to indented JSON. The cable sizing command builds
 * three reports and writes a detail and a one-line text file for each. Each command catches any
 * exception and prints only its message; the classes share no state.
 */
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio.CableSizing;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;

namespace ObteVio
{
    /// <summary>
    /// Demo for the tracker BOM xlsx exporter with null and empty harness/pile inputs.
    /// </summary>
    public class BomXlsxEmptyDemoCommand
    {
        /// <summary>LEAFBOMXLSXEMPTYDEMO — write two BOM workbooks (null vs empty optional inputs).</summary>
        [CommandMethod("LEAFBOMXLSXEMPTYDEMO")]
        public void LeafBomXlsxEmptyDemoCommand()
        {
            // The editor is fetched before the try block because the catch block also writes to
            // it.
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

            try
            {
                // One row running 20 m along the y axis from (0,0) to (0,20), holding 10 module
                // slots.
                var rows = new List<TrackerRow>
                {
                    new TrackerRow
                    {
                        AxisStart = (0.0, 0.0),
                        AxisEnd = (0.0, 20.0),
                        ModuleSlots = 10,
                        LengthMeters = 20.0,
                        RailOverhangM = 0.0,
                        RowIndex = 0
                    }
                };
                // PmaxW is zero, which the messages below report as PmaxW=0 for both workbooks.
                var module = new TrackerModuleSpec
                {
                    AlongAxisM = 1.0,
                    CrossAxisM = 2.0,
                    GapM = 0.02,
                    PmaxW = 0.0
                };
                // The BOM is computed once and passed to both writes, so the two workbooks differ
                // only in the pile and harness arguments.
                TrackerBomResult bom = TrackerBomCalculator.Compute(rows, module, 5.0);

                // The path is fixed, so each run replaces the previous run's workbook.
                string pathF1 = Path.Combine(Path.GetTempPath(), "leafbomxlsxempty_demo_f1.xlsx");
                if (File.Exists(pathF1))
                    File.Delete(pathF1);
                // The using block disposes the stream, so the file is closed before FileInfo reads
                // its length below.
                using (FileStream stream = File.Create(pathF1))
                {
                    // The last two arguments (piles, then harnesses, matching the list types used
                    // below) are both null here.
                    TrackerBomXlsxExporter.Write(stream, bom, rows, null, null);
                }
                // The FileInfo is created only after the stream has closed, so Length is the size
                // of the finished workbook.
                var infoF1 = new FileInfo(pathF1);

                string pathF2 = Path.Combine(Path.GetTempPath(), "leafbomxlsxempty_demo_f2.xlsx");
                if (File.Exists(pathF2))
                    File.Delete(pathF2);
                using (FileStream stream = File.Create(pathF2))
                {
                    // Same BOM and rows as the first workbook, but with empty lists instead of
                    // null.
                    TrackerBomXlsxExporter.Write(stream, bom, rows, new List<PileRecord>(), new List<HarnessSpec>());
                }
                var infoF2 = new FileInfo(pathF2);

                ed.WriteMessage(
                    "\nLEAFBOMXLSXEMPTYDEMO -- wrote " +
                    $"{infoF1.Length} bytes to {pathF1} [F1, harnesses=null, " +
                    "piles=null, PmaxW=0].");
                ed.WriteMessage(
                    "\nLEAFBOMXLSXEMPTYDEMO -- wrote " +
                    $"{infoF2.Length} bytes to {pathF2} [F2, harnesses=[], " +
                    "piles=[], PmaxW=0].");
                // Reports how many lines the computed BOM holds.
                ed.WriteMessage(
                    $"\n  BOM lines: {bom.Lines.Count} " +
                    "(Module/TubeM/TubeCt/Pile/Drive; no DC Capacity gate).");
                ed.WriteMessage(
                    "\n  Invariants: TAB_CONTRACT / OVERVIEW_PRESENT / BY_AREA_GROUPED / MODULES_SINGLE / LAYOUT_ROW / CABLE_TRAY_NULL / CABLE_TRAY_EMPTY / ELECTRICAL_EMPTY / PILING_EMPTY.");
            }
            catch (System.Exception ex)
            {
                // Only the exception message is shown; any workbook already written stays on disk.
                ed.WriteMessage("\nLEAFBOMXLSXEMPTYDEMO error: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Demo for <c>PanelGroupTradeCalculator.BucketCoordinate</c>.
    /// </summary>
    public class BucketCoordDemoCommand
    {
        /// <summary>LEAFBUCKETCOORDDEMO — emit JSON probes for BucketCoordinate.</summary>
        [CommandMethod("LEAFBUCKETCOORDDEMO")]
        public void LeafBucketCoordDemoCommand()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // The document and editor may be null; every write below uses ?., so without an active
            // document the JSON file is still written and nothing is printed.
            Editor? ed = doc?.Editor;

            try
            {
                var probes = new List<object>();

                // Inputs for the probes: no values, one value, three equal values, values 1e-7
                // apart, and three values evenly spaced at 0, 10 and 20.
                double[] empty = new double[0];
                double[] single = { 5.0 };
                double[] duplicates = { 5.0, 5.0, 5.0 };
                double[] tinySpacing = { 0.0, 1e-07, 2e-07 };
                double[] threeEven = { 0.0, 10.0, 20.0 };

                // Each probe pairs a value with a value set; the evenly spaced set is probed at
                // each member, at 3 and 7 between members, and at 30 and -7 outside the range.
                AddProbe(probes, "empty_all_values", 0.0, empty);
                AddProbe(probes, "single_value", 5.0, single);
                AddProbe(probes, "all_duplicates", 5.0, duplicates);
                AddProbe(probes, "tiny_spacing_epsilon", 5.0, tinySpacing);
                AddProbe(probes, "three_even_bucket_zero", 0.0, threeEven);
                AddProbe(probes, "three_even_bucket_one", 10.0, threeEven);
                AddProbe(probes, "three_even_bucket_two", 20.0, threeEven);
                AddProbe(probes, "round_down", 3.0, threeEven);
                AddProbe(probes, "round_up", 7.0, threeEven);
                AddProbe(probes, "beyond_max", 30.0, threeEven);
                AddProbe(probes, "negative_value", -7.0, threeEven);

                // Anonymous probe objects serialize with their property names as JSON keys.
                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // The folder comes from the TEMP environment variable; if TEMP is unset,
                // Path.Combine throws and the catch below reports it.
                string path = Path.Combine(System.Environment.GetEnvironmentVariable("TEMP")!, "leafbucketcoord_probes.json");
                File.WriteAllText(path, json);

                // probes.Count is 11, one for each AddProbe call above.
                ed?.WriteMessage(
                    $"\nLEAFBUCKETCOORDDEMO: emitted {probes.Count} PanelGroupTradeCalculator.BucketCoordinate probes to {path}");
                ed?.WriteMessage(
                    "\n  Invariants: I1 int / I2 empty / I3 single / I4 duplicates / I5 tiny_spacing / I6 bucket_0 / I7 bucket_1 / I8 bucket_last / I9 rounds_down / I10 rounds_up / I11 beyond_max / I12 negative / I13 int_strict / I14 py-reimpl byte-exact.");
            }
            catch (System.Exception ex)
            {
                ed?.WriteMessage($"\nLEAFBUCKETCOORDDEMO error: {ex.Message}");
            }
        }

        /// <summary>
        /// Calls BucketCoordinate on one value and set, then records the inputs and the returned
        /// bucket as one probe.
        /// </summary>
        private static void AddProbe(List<object> probes, string name, double value, double[] allValues)
        {
            int bucket = PanelGroupTradeCalculator.BucketCoordinate(value, allValues);
            // The name is stored twice, under name and under label; the keys are name, label,
            // value, all_values and bucket.
            probes.Add(new
            {
                name,
                label = name,
                value,
                all_values = allValues,
                bucket
            });
        }
    }

    /// <summary>
    /// Demo for <see cref="CableSizingReport"/> detail and one-line output.
    /// </summary>
    public class CableSizingReportDemoCommand
    {
        /// <summary>LEAFCABLESIZINGREPORTDEMO — write detail and one-line text for three report fixtures.</summary>
        [CommandMethod("LEAFCABLESIZINGREPORTDEMO")]
        public void LeafCableSizingReportDemoCommand()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // As in the bucket command, a missing document leaves ed null and silences the
            // messages without stopping the file writes.
            Editor? ed = doc?.Editor;

            try
            {
                // The fixtures are written in order; an exception in one skips the ones after it.
                EmitFixture("f1", BuildF1Empty());
                EmitFixture("f2", BuildF2Mixed());
                EmitFixture("f3", BuildF3Solo());

                ed?.WriteMessage(
                    "\nLEAFCABLESIZINGREPORTDEMO: emitted 3 fixtures (f1/f2/f3) detail + oneline to " + Path.GetTempPath());
                ed?.WriteMessage(
                    "\n  F1_EMPTY empty report / F2_MIXED 5-row (ok/over-budget/fallback/null-skip/failed) / F3_SOLO single row sanity.");
                ed?.WriteMessage(
                    "\n  Invariants: I1 empty detail / I2 empty oneline / I3 line count / I4 null-Pick skip / I5 Circuit-fallback / I6 2-space prefix+separator / I7 CRLF / I8 OneLine arithmetic / I9 OneLine exact / I10 F3 exact / I11 py reimpl F1 / I12 py reimpl F2 / I13 F3 OneLine / I14 no trailing blank.");
            }
            catch (System.Exception ex)
            {
                ed?.WriteMessage($"\nLEAFCABLESIZINGREPORTDEMO error: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes two files per label: the report's ToDetail() text and its OneLine property, both
        /// overwritten on each run.
        /// </summary>
        private static void EmitFixture(string label, CableSizingReport report)
        {
            string detailPath = Path.Combine(Path.GetTempPath(), "leafcablesizingreport_demo_" + label + "_detail.txt");
            string oneLinePath = Path.Combine(Path.GetTempPath(), "leafcablesizingreport_demo_" + label + "_oneline.txt");
            File.WriteAllText(detailPath, report.ToDetail());
            File.WriteAllText(oneLinePath, report.OneLine);
        }

        /// <summary>
        /// A report with only default values, used as the empty fixture.
        /// </summary>
        private static CableSizingReport BuildF1Empty()
        {
            return new CableSizingReport();
        }

        /// <summary>
        /// Five rows covering, per the message above, ok, over-budget, circuit fallback, null-pick
        /// skip and failed cases.
        /// </summary>
        private static CableSizingReport BuildF2Mixed()
        {
            var rows = new List<CableSizingReportRow>();
            rows.Add(MakeRow("0x1A01", "1/4b", MakePick(true, 1.5, "10 AWG 75C / Al / 1.50% Vdrop / 1 run (NEC 310.16)")));
            rows.Add(MakeRow("0x1A02", "2/3a", MakePick(true, 3.0, "10 AWG 75C / Al / 3.00% Vdrop / 1 run (NEC 310.16)")));
            // An empty circuit string, the case the message above calls the circuit fallback.
            rows.Add(MakeRow("0x1A03", "", MakePick(true, 1.2, "8 AWG 75C / Cu / 1.20% Vdrop / 1 run (NEC 310.16)")));
            // This row has no pick at all.
            rows.Add(MakeRow("0x1A04", "F1/2", null));
            // An unsuccessful pick, so MakePick sets FailureReason to "engine-failed".
            rows.Add(MakeRow("0x1A05", "3/5b", MakePick(false, 0.0, "ENGINE FAILED: insufficient ampacity at 500A")));
            // FailureCount and OverBudgetCount are set directly in the initializer rather than
            // counted from the rows in this method.
            return new CableSizingReport
            {
                Rows = rows,
                FailureCount = 2,
                OverBudgetCount = 1
            };
        }

        /// <summary>
        /// A single successful row, the smallest non-empty report.
        /// </summary>
        private static CableSizingReport BuildF3Solo()
        {
            var rows = new List<CableSizingReportRow>();
            rows.Add(MakeRow("0x1B01", "H1", MakePick(true, 0.8, "6 AWG 75C / Cu / 0.80% Vdrop / 1 run (NEC 310.16)")));
            return new CableSizingReport
            {
                Rows = rows,
                FailureCount = 0,
                OverBudgetCount = 0
            };
        }

        /// <summary>
        /// Only the handle, circuit and pick vary between rows; length, current and voltage are
        /// always zero.
        /// </summary>
        private static CableSizingReportRow MakeRow(string handle, string circuit, CableSizingPick? pick)
        {
            return new CableSizingReportRow
            {
                PolylineHandle = handle,
                Circuit = circuit,
                LengthFt = 0.0,
                ContinuousCurrentA = 0.0,
                SystemVoltageV = 0.0,
                Pick = pick
            };
        }

        /// <summary>
        /// Only success, voltage-drop percent and note vary; the gauge label is empty, there is one
        /// parallel run and the numeric fields are zero. FailureReason is null on success and
        /// "engine-failed" otherwise.
        /// </summary>
        private static CableSizingPick MakePick(bool success, double vdropPct, string note)
        {
            return new CableSizingPick
            {
                Success = success,
                GaugeLabel = "",
                DeratedAmpacity = 0.0,
                VdropPct = vdropPct,
                ParallelRuns = 1,
                ContinuousCurrentA = 0.0,
                VoltageV = 0.0,
                LengthFt = 0.0,
                FailureReason = success ? null : "engine-failed",
                Note = note
            };
        }
    }

    /// <summary>
    /// Demo for <c>NecCableSizingEngine.CalculateCurrent</c>.
    /// </summary>
    public class CalcCurrentDemoCommand
    {
        /// <summary>LEAFCALCCURRENTDEMO — emit JSON probes for CalculateCurrent.</summary>
        [CommandMethod("LEAFCALCCURRENTDEMO")]
        public void LeafCalcCurrentDemoCommand()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor? ed = doc?.Editor;

            try
            {
                var probes = new List<object>();

                // The first two probes pass an override current; the second pairs it with
                // three-phase inputs that would otherwise give a computed current.
                AddProbe(probes, "override_dc", NecPhase.DC, 100.0, 5.0, 1.0, 1.0, 42.0);
                AddProbe(probes, "override_wins_over_math", NecPhase.ThreePhaseAC, 480.0, 10.0, 0.9, 0.95, 17.0);
                // The remaining probes pass no override and vary phase, voltage, power, power
                // factor and efficiency, including zero-power cases for DC and three-phase.
                AddProbe(probes, "dc_simple", NecPhase.DC, 100.0, 1.0, 1.0, 1.0, null);
                AddProbe(probes, "dc_large", NecPhase.DC, 400.0, 10.0, 1.0, 1.0, null);
                AddProbe(probes, "dc_zero_power", NecPhase.DC, 100.0, 0.0, 1.0, 1.0, null);
                AddProbe(probes, "single_phase_unity", NecPhase.SinglePhaseAC, 240.0, 1.0, 1.0, 1.0, null);
                AddProbe(probes, "single_phase_pf_derate", NecPhase.SinglePhaseAC, 240.0, 5.0, 0.9, 0.95, null);
                AddProbe(probes, "three_phase_unity", NecPhase.ThreePhaseAC, 480.0, 10.0, 1.0, 1.0, null);
                AddProbe(probes, "three_phase_derated", NecPhase.ThreePhaseAC, 480.0, 50.0, 0.95, 0.96, null);
                AddProbe(probes, "three_phase_high_voltage", NecPhase.ThreePhaseAC, 600.0, 100.0, 0.9, 0.95, null);
                AddProbe(probes, "three_phase_zero_power", NecPhase.ThreePhaseAC, 480.0, 0.0, 0.9, 0.95, null);

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // As in the bucket command, the folder comes from the TEMP environment variable,
                // not Path.GetTempPath.
                string path = Path.Combine(System.Environment.GetEnvironmentVariable("TEMP")!, "leafcalccurrent_probes.json");
                File.WriteAllText(path, json);

                ed?.WriteMessage(
                    $"\nLEAFCALCCURRENTDEMO: emitted {probes.Count} NecCableSizingEngine.CalculateCurrent probes to {path}");
                ed?.WriteMessage(
                    "\n  Invariants: I1 type / I2 override_dc / I3 override_wins / I4 dc_simple / I5 dc_large / I6 dc_zero / I7 single_phase_unity / I8 single_phase_derated / I9 three_phase_unity / I10 three_phase_derated / I11 three_phase_high_voltage / I12 override-wins law / I13 formula law (DC/1ph/3ph) / I14 py-reimpl byte-exact.");
            }
            catch (System.Exception ex)
            {
                ed?.WriteMessage($"\nLEAFCALCCURRENTDEMO error: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds one NecCableSizingInput from the arguments, calls CalculateCurrent, and records
        /// the inputs with the result.
        /// </summary>
        private static void AddProbe(
            List<object> probes, string name, NecPhase phase,
            double voltageV, double powerKw, double powerFactor, double efficiency,
            double? overrideAmps)
        {
            double currentA = NecCableSizingEngine.CalculateCurrent(new NecCableSizingInput
            {
                Phase = phase,
                VoltageV = voltageV,
                PowerKw = powerKw,
                PowerFactor = powerFactor,
                Efficiency = efficiency,
                CurrentOverrideAmps = overrideAmps
            });

            // The phase is recorded as its enum name; with Newtonsoft's default settings
            // override_amps appears as null when no override was passed.
            probes.Add(new
            {
                name,
                label = name,
                phase = phase.ToString(),
                voltage_v = voltageV,
                power_kw = powerKw,
                power_factor = powerFactor,
                efficiency,
                override_amps = overrideAmps,
                current_a = currentA
            });
        }
    }
}
