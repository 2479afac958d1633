/*
 * Builds a few fixed optimizer specifications and module and inverter inputs, and runs each case
 * through OptimizerSizingEngine.Calculate inside AddProbe. AddProbe copies the optimizer, the
 * inputs and the engine's result into private DTO classes whose lowercase property names become
 * the JSON keys, and appends one Probe to the shared Payload. An exception from Calculate is kept
 * inside its own probe as the Notes text, so the remaining cases still run. The payload is
 * serialized once, after every probe is built. Any other failure ends the command with one editor
 * message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Newtonsoft.Json;

namespace ObteVio
{
    // LEAFOPTIMIZERDEMO — runs OptimizerSizingEngine.Calculate on a fixed set of
    // optimizer/module inputs and dumps every probe (optimizer, inputs, result
    // and per-option rows) as a JSON array to %TEMP%\leafoptimizer_probes.json.
    // No drawing is read or modified; output goes to the editor only.
    //
    // Each probe entry shape:
    //   { "label", "optimizer": {family, model, maxInputPower, maxInputIsc,
    //       modulesPerOptimizer, outputVoltage, minOptimizersPerString,
    //       maxOptimizersPerString, maxContinuousPowerPerString,
    //       maxConnectedPowerPerString, maxInputVoltage},
    //     "inputs": {modulePmax, moduleIsc, traditionalStringLength,
    //       inverterAcPowerW, totalDcInputs, moduleVoc, moduleBVocPct,
    //       designMinTempC},
    //     "result": {minStringLength, maxStringLength, sliderMaxLength,
    //       recommendedStringLength, modulesPerString, powerPerString,
    //       connectedPowerPerString, options:[...], notes, hardBlocked} }
    // Each option entry shape:
    //   { "optimizers", "modules", "stringPowerW", "continuousUtilPct",
    //     "connectedUtilPct", "exceedsContinuous", "exceedsConnected",
    //     "stringsPerInverter", "exceedsDcInputs", "homerunSavingsPct" }
    //
    // A probe counts as hard-blocked when Min, Max and Recommended string
    // length are all 0.
    // =========================================================================
    public class OptimizerSizingDemoCommand
    {
        [CommandMethod("LEAFOPTIMIZERDEMO")]
        public void LeafOptimizerDemoCommand()
        {
            // MdiActiveDocument can be null when no drawing is open; doc?.Editor then gives null,
            // and every later editor write checks ed, so the JSON file is still written without an
            // editor.
            Autodesk.AutoCAD.ApplicationServices.Document doc =
                Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc?.Editor;
            // Failures from Calculate are handled per probe in AddProbe; this try covers
            // everything else, up to and including the file write.
            try
            {
                Payload payload = new Payload();
                // Payload has no initializer for probes, and AddProbe calls payload.probes.Add, so
                // this must run before the first AddProbe or that call throws
                // NullReferenceException.
                payload.probes = new List<Probe>();

                // 1. happy path — optimizer with continuous and connected power caps.
                OptimizerData happyOpt = new OptimizerData
                {
                    Family = "P",
                    Model = "P850",
                    MaxInputPower = 850.0,
                    MaxInputIsc = 13.75,
                    ModulesPerOptimizer = 1,
                    OutputVoltage = 60.0,
                    MinOptimizersPerString = 8,
                    MaxOptimizersPerString = 50,
                    MaxContinuousPowerPerString = 12750.0,
                    MaxConnectedPowerPerString = 22500.0,
                    MaxInputVoltage = 125
                };
                // happyOpt is passed again to probes 7 and 8, so those three JSON entries carry
                // identical optimizer blocks and differ only in inputs and results.
                AddProbe(payload, "I1_happy_continuous", happyOpt,
                    modulePmax: 400, moduleIsc: 11.0, traditionalStringLength: 20,
                    inverterAcPowerW: 0, totalDcInputs: 0);

                // 2. count-limited — no power caps, MaxOptimizersPerString = 25.
                OptimizerData countOpt = new OptimizerData
                {
                    Family = "P",
                    Model = "P850-uncapped",
                    MaxInputPower = 850.0,
                    MaxInputIsc = 13.75,
                    ModulesPerOptimizer = 1,
                    OutputVoltage = 60.0,
                    MinOptimizersPerString = 8,
                    MaxOptimizersPerString = 25,
                    MaxContinuousPowerPerString = 0,
                    MaxConnectedPowerPerString = 0,
                    MaxInputVoltage = 125
                };
                // Differs from happyOpt only in Model, MaxOptimizersPerString (25 instead of 50)
                // and both power caps set to 0, so entries 1 and 2 can be compared field by field
                // to isolate the count limit.
                AddProbe(payload, "I3_count_limited", countOpt,
                    modulePmax: 400, moduleIsc: 11.0, traditionalStringLength: 20,
                    inverterAcPowerW: 0, totalDcInputs: 0);

                // 3. tighter caps — continuous 8000 W, connected 10000 W.
                OptimizerData connectedOpt = new OptimizerData
                {
                    Family = "P",
                    Model = "P850-conn25",
                    MaxInputPower = 850.0,
                    MaxInputIsc = 13.75,
                    ModulesPerOptimizer = 1,
                    OutputVoltage = 60.0,
                    MinOptimizersPerString = 8,
                    MaxOptimizersPerString = 50,
                    MaxContinuousPowerPerString = 8000,
                    MaxConnectedPowerPerString = 10000,
                    MaxInputVoltage = 125
                };
                // With 400 W modules the caps fall on whole module counts: 8000 / 400 = 20, equal
                // to the traditional string length given, and 10000 / 400 = 25.
                AddProbe(payload, "I4_connected_sharp_edge", connectedOpt,
                    modulePmax: 400, moduleIsc: 11.0, traditionalStringLength: 20,
                    inverterAcPowerW: 0, totalDcInputs: 0);

                // 4. module Isc 12.0 above the optimizer's MaxInputIsc 11.3.
                OptimizerData smallOpt = new OptimizerData
                {
                    Family = "S",
                    Model = "S440",
                    MaxInputPower = 440.0,
                    MaxInputIsc = 11.3,
                    ModulesPerOptimizer = 1,
                    OutputVoltage = 60.0,
                    MinOptimizersPerString = 8,
                    MaxOptimizersPerString = 50,
                    MaxContinuousPowerPerString = 11000,
                    MaxConnectedPowerPerString = 13500,
                    MaxInputVoltage = 60
                };
                // smallOpt is shared by this probe and the next two, so only the module inputs
                // change between them.
                AddProbe(payload, "I5_isc_too_high", smallOpt,
                    modulePmax: 400, moduleIsc: 12.0, traditionalStringLength: 20,
                    inverterAcPowerW: 0, totalDcInputs: 0);

                // 5. module Pmax 500 W above the optimizer's 440 W input limit.
                AddProbe(payload, "I5_power_too_high", smallOpt,
                    modulePmax: 500, moduleIsc: 10.0, traditionalStringLength: 20,
                    inverterAcPowerW: 0, totalDcInputs: 0);

                // 6. cold-Voc inputs set: moduleVoc=55, BVocPct=-0.25, designMin=-40.
                AddProbe(payload, "I6_coldvoc_exceeds", smallOpt,
                    modulePmax: 400, moduleIsc: 10.0, traditionalStringLength: 20,
                    inverterAcPowerW: 0, totalDcInputs: 0,
                    moduleVoc: 55.0, moduleBVocPct: -0.25, designMinTempC: -40.0);

                // 7. cold-Voc inputs with moduleVoc = 0.
                AddProbe(payload, "I7_coldvoc_skipped_voc_zero", happyOpt,
                    modulePmax: 400, moduleIsc: 10.0, traditionalStringLength: 20,
                    inverterAcPowerW: 0, totalDcInputs: 0,
                    moduleVoc: 0.0, moduleBVocPct: -0.25, designMinTempC: -40.0);

                // 8. inverter AC power (100 kW) and DC input count (12) given.
                AddProbe(payload, "I13_inverter_given", happyOpt,
                    modulePmax: 400, moduleIsc: 11.0, traditionalStringLength: 20,
                    inverterAcPowerW: 100000, totalDcInputs: 12);

                // Newtonsoft keeps the DTO property names as written, which is why the DTO members
                // use lowercase names matching the JSON keys in the header.
                string json = JsonConvert.SerializeObject(payload, Newtonsoft.Json.Formatting.Indented);
                // WriteAllText below creates the file or overwrites the previous run's file.
                string path = Path.Combine(Path.GetTempPath(), "leafoptimizer_probes.json");
                File.WriteAllText(path, json);
                if (ed != null)
                {
                    // Count equals the number of AddProbe calls, eight here, including probes
                    // whose Calculate call threw.
                    ed.WriteMessage("\nLEAFOPTIMIZERDEMO: emitted " + payload.probes.Count +
                                    " probes to " + path);
                    // The invariant labels are printed as text only; nothing in this command
                    // evaluates them.
                    ed.WriteMessage(
                        "\n  Invariants: I1-I3 clamping / I4 connected floor / I5 incompatible " +
                        "Isc+power / I6 cold-Voc block / I7 cold-Voc skipped / I8-I9 util " +
                        "monotonicity / I10-I11 exceeds flags / I12 Options length / I13 " +
                        "stringsPerInverter ceil / I14 py reimpl.");
                }
            }
            catch (System.Exception ex)
            {
                // Reached for errors outside Calculate, such as serialization or file I/O; the
                // emitted-count message is then not printed.
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFOPTIMIZERDEMO error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Defaults let the first five probes and the last omit the cold-Voc arguments; their
        /// inputs block then records moduleVoc 0, moduleBVocPct 0 and designMinTempC -40 exactly as
        /// passed to Calculate.
        /// </summary>
        private static void AddProbe(Payload payload, string label,
            OptimizerData opt, double modulePmax, double moduleIsc,
            int traditionalStringLength,
            double inverterAcPowerW,
            int totalDcInputs = 0,
            double moduleVoc = 0.0, double moduleBVocPct = 0.0,
            double designMinTempC = -40.0)
        {
            OptimizerSizingResult result;
            try
            {
                // Arguments are passed positionally, so their order must match Calculate's
                // parameter order.
                result = OptimizerSizingEngine.Calculate(opt, modulePmax, moduleIsc,
                    traditionalStringLength, inverterAcPowerW, totalDcInputs,
                    moduleVoc, moduleBVocPct, designMinTempC);
            }
            catch (System.Exception ex)
            {
                // Fallback result so a throwing case still yields an entry: Options is an empty
                // list and Notes holds the exception message. The length fields keep whatever
                // OptimizerSizingResult initializes them to; if that is 0, the probe is reported
                // as hardBlocked.
                result = new OptimizerSizingResult
                {
                    SelectedOptimizer = opt,
                    TraditionalStringLength = traditionalStringLength,
                    Options = new List<StringLengthOption>(),
                    Notes = ex.Message
                };
            }

            // Copies exactly these eleven fields, so the optimizer block never grows when
            // OptimizerData gains members. The DTO fields for power, current, voltage and caps are
            // double, so a whole value such as 125 serializes as 125.0.
            OptimizerDto optDto = new OptimizerDto
            {
                family = opt.Family,
                model = opt.Model,
                maxInputPower = opt.MaxInputPower,
                maxInputIsc = opt.MaxInputIsc,
                modulesPerOptimizer = opt.ModulesPerOptimizer,
                outputVoltage = opt.OutputVoltage,
                minOptimizersPerString = opt.MinOptimizersPerString,
                maxOptimizersPerString = opt.MaxOptimizersPerString,
                maxContinuousPowerPerString = opt.MaxContinuousPowerPerString,
                maxConnectedPowerPerString = opt.MaxConnectedPowerPerString,
                maxInputVoltage = opt.MaxInputVoltage
            };
            // Records the arguments as received, including defaults, so each entry shows the full
            // input set Calculate was given.
            InputsDto inputsDto = new InputsDto
            {
                modulePmax = modulePmax,
                moduleIsc = moduleIsc,
                traditionalStringLength = traditionalStringLength,
                inverterAcPowerW = inverterAcPowerW,
                totalDcInputs = totalDcInputs,
                moduleVoc = moduleVoc,
                moduleBVocPct = moduleBVocPct,
                designMinTempC = designMinTempC
            };
            // Derived here rather than read from the engine: Min 0, Max 0, Recommended 0 gives
            // true; Min 0, Max 25, Recommended 0 gives false.
            bool hardBlocked = result.MinStringLength == 0 && result.MaxStringLength == 0 &&
                               result.RecommendedStringLength == 0;
            List<OptionDto> optionDtos = new List<OptionDto>();
            // A null Options list leaves optionDtos empty, so "options" serializes as [] and never
            // as null.
            if (result.Options != null)
            {
                // Options are copied in the engine's order, one OptionDto each.
                foreach (StringLengthOption o in result.Options)
                {
                    optionDtos.Add(new OptionDto
                    {
                        optimizers = o.Optimizers,
                        modules = o.Modules,
                        stringPowerW = o.StringPowerW,
                        continuousUtilPct = o.ContinuousUtilPct,
                        connectedUtilPct = o.ConnectedUtilPct,
                        exceedsContinuous = o.ExceedsContinuous,
                        exceedsConnected = o.ExceedsConnected,
                        stringsPerInverter = o.StringsPerInverter,
                        exceedsDcInputs = o.ExceedsDcInputs,
                        homerunSavingsPct = o.HomerunSavingsPct
                    });
                }
            }
            // Length, power and notes values are copied unchanged; only hardBlocked is computed in
            // this command.
            ResultDto resultDto = new ResultDto
            {
                minStringLength = result.MinStringLength,
                maxStringLength = result.MaxStringLength,
                sliderMaxLength = result.SliderMaxLength,
                recommendedStringLength = result.RecommendedStringLength,
                modulesPerString = result.ModulesPerString,
                powerPerString = result.PowerPerString,
                connectedPowerPerString = result.ConnectedPowerPerString,
                options = optionDtos,
                notes = result.Notes,
                hardBlocked = hardBlocked
            };
            // Probes are appended in call order, so the JSON array order matches the sequence of
            // AddProbe calls in the command.
            payload.probes.Add(new Probe
            {
                label = label,
                optimizer = optDto,
                inputs = inputsDto,
                result = resultDto
            });
        }

        /// <summary>
        /// Root of the serialized output: an object whose single key "probes" holds the array of
        /// probe entries.
        /// </summary>
        private class Payload
        {
            public List<Probe> probes { get; set; }
        }

        /// <summary>
        /// One entry per AddProbe call; the four properties become the top-level keys of each array
        /// element.
        /// </summary>
        private class Probe
        {
            public string label { get; set; }
            public OptimizerDto optimizer { get; set; }
            public InputsDto inputs { get; set; }
            public ResultDto result { get; set; }
        }

        /// <summary>
        /// Flat copy of OptimizerData; ModulesPerOptimizer and the per-string optimizer counts stay
        /// int, and the other numeric fields are double.
        /// </summary>
        private class OptimizerDto
        {
            public string family { get; set; }
            public string model { get; set; }
            public double maxInputPower { get; set; }
            public double maxInputIsc { get; set; }
            public int modulesPerOptimizer { get; set; }
            public double outputVoltage { get; set; }
            public int minOptimizersPerString { get; set; }
            public int maxOptimizersPerString { get; set; }
            public double maxContinuousPowerPerString { get; set; }
            public double maxConnectedPowerPerString { get; set; }
            public double maxInputVoltage { get; set; }
        }

        /// <summary>
        /// Mirrors AddProbe's parameters one to one, defaults included.
        /// </summary>
        private class InputsDto
        {
            public double modulePmax { get; set; }
            public double moduleIsc { get; set; }
            public int traditionalStringLength { get; set; }
            public double inverterAcPowerW { get; set; }
            public int totalDcInputs { get; set; }
            public double moduleVoc { get; set; }
            public double moduleBVocPct { get; set; }
            public double designMinTempC { get; set; }
        }

        /// <summary>
        /// hardBlocked is the only member not taken from OptimizerSizingResult; options holds the
        /// converted StringLengthOption rows.
        /// </summary>
        private class ResultDto
        {
            public int minStringLength { get; set; }
            public int maxStringLength { get; set; }
            public int sliderMaxLength { get; set; }
            public int recommendedStringLength { get; set; }
            public int modulesPerString { get; set; }
            public double powerPerString { get; set; }
            public double connectedPowerPerString { get; set; }
            public List<OptionDto> options { get; set; }
            public string notes { get; set; }
            public bool hardBlocked { get; set; }
        }

        /// <summary>
        /// One row per StringLengthOption; the exceeds flags and stringsPerInverter are copied from
        /// the engine, not recomputed.
        /// </summary>
        private class OptionDto
        {
            public int optimizers { get; set; }
            public int modules { get; set; }
            public double stringPowerW { get; set; }
            public double continuousUtilPct { get; set; }
            public double connectedUtilPct { get; set; }
            public bool exceedsContinuous { get; set; }
            public bool exceedsConnected { get; set; }
            public int stringsPerInverter { get; set; }
            public bool exceedsDcInputs { get; set; }
            public double homerunSavingsPct { get; set; }
        }
    }
}
