/*
 * Runs a fixed set of configurations through the input and output label generators and saves each
 * configuration with the label it produced as indented JSON in the folder named by the TEMP
 * environment variable. The command builds a Payload that holds two lists. AddInput and AddOutput
 * each copy a configuration's fields into a serializable DTO, call GenerateLabel, and append the
 * pair under a probe name. Every probe is generated before anything is written, so an exception
 * from any GenerateLabel call or from the file write leaves no file. The shared catch reports that
 * exception only when an editor exists.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// LEAFSIZERLABELDEMO — probe for the two string-sizer label helpers:
    ///   StringSizerInputConfig.GenerateLabel()
    ///   StringSizerOutputConfig.GenerateLabel()
    /// Each probe records its configuration and the generated label; the
    /// results are written as JSON to the TEMP folder.
    /// </summary>
    public class SizerLabelDemoCommand
    {
        /// <summary>
        /// Registers the method as an AutoCAD command. It reads nothing from the drawing and uses
        /// the active document only to find an editor for status messages.
        /// </summary>
        [CommandMethod("LEAFSIZERLABELDEMO")]
        public void LeafSizerLabelDemoCommand()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            // With no active document, ed stays null: the probes still run and the file is still
            // written, but every status and error message is skipped.
            var ed  = doc?.Editor;
            try
            {
                // Both lists must be created here because AddInput and AddOutput call Add on them
                // without a null check.
                var payload = new Payload { inputProbes = new List<InputProbe>(), outputProbes = new List<OutputProbe>() };

                // Input label helper — 6 probes.
                AddInput(payload, "input_basic", new StringSizerInputConfig
                {
                    ModuleName = "Trina TSM-NEG9R.28 540W",
                    InverterName = "SolarEdge SE100K",
                    ZipCode = "94107"
                });
                // Uses the same module, inverter and zip code as input_basic, so any difference
                // between the two labels comes from InverterNameB alone.
                AddInput(payload, "input_with_B", new StringSizerInputConfig
                {
                    ModuleName = "Trina TSM-NEG9R.28 540W",
                    InverterName = "SolarEdge SE100K",
                    InverterNameB = "Sungrow SG125CX",
                    ZipCode = "94107"
                });
                // Differs from input_basic only in the null ZipCode.
                AddInput(payload, "input_null_zip", new StringSizerInputConfig
                {
                    ModuleName = "Trina TSM-NEG9R.28 540W",
                    InverterName = "SolarEdge SE100K",
                    ZipCode = null
                });
                // Differs from input_basic only in the null ModuleName.
                AddInput(payload, "input_null_module", new StringSizerInputConfig
                {
                    ModuleName = null,
                    InverterName = "SolarEdge SE100K",
                    ZipCode = "94107"
                });
                // The module name has no space in it, unlike the multi-word names used by the
                // other probes.
                AddInput(payload, "input_single_word", new StringSizerInputConfig
                {
                    ModuleName = "SolaraPanel",
                    InverterName = "SolarEdge SE100K",
                    ZipCode = "94107"
                });
                // Sets InverterNameB to null explicitly, while input_basic leaves it at whatever
                // StringSizerInputConfig initialises it to; the two cases match only if that
                // default is null.
                AddInput(payload, "input_null_invB", new StringSizerInputConfig
                {
                    ModuleName = "Canadian Solar CS6W-540",
                    InverterName = "SMA Tripower CORE2",
                    InverterNameB = null,
                    ZipCode = "30301"
                });

                // Output label helper — 8 probes.
                AddOutput(payload, "output_optimizer_named", new StringSizerOutputConfig
                {
                    StringLength = 16,
                    ModuleName = "Trina TSM-NEG9R.28 540W",
                    InverterName = "SolarEdge SE100K",
                    InverterCountA = 0,
                    InverterCountB = 0,
                    IsOptimizerResult = true,
                    OptimizerModelName = "P850"
                });
                // Leaves InverterCountA and InverterCountB at the config's defaults and pairs
                // IsOptimizerResult with a null model name, in contrast to output_optimizer_named.
                AddOutput(payload, "output_opt_empty", new StringSizerOutputConfig
                {
                    StringLength = 20,
                    ModuleName = "Trina TSM-NEG9R.28 540W",
                    InverterName = "SolarEdge SE100K",
                    IsOptimizerResult = true,
                    OptimizerModelName = null
                });
                AddOutput(payload, "output_standard_no_inv", new StringSizerOutputConfig
                {
                    StringLength = 14,
                    ModuleName = "Trina TSM-NEG9R.28 540W",
                    InverterName = "SMA Tripower 60",
                    InverterCountA = 0,
                    InverterCountB = 0,
                    IsOptimizerResult = false
                });
                // Differs from output_standard_no_inv in StringLength (18 against 14) and in
                // InverterCountA being 4 instead of 0.
                AddOutput(payload, "output_standard_with_inv", new StringSizerOutputConfig
                {
                    StringLength = 18,
                    ModuleName = "Trina TSM-NEG9R.28 540W",
                    InverterName = "SMA Tripower 60",
                    InverterCountA = 4,
                    InverterCountB = 0,
                    IsOptimizerResult = false
                });
                // Both counts are non-zero here, 3 on A and 2 on B, unlike every other output
                // probe.
                AddOutput(payload, "output_dual_inv", new StringSizerOutputConfig
                {
                    StringLength = 18,
                    ModuleName = "Trina TSM-NEG9R.28 540W",
                    InverterName = "SMA Tripower 60",
                    InverterCountA = 3,
                    InverterCountB = 2,
                    IsOptimizerResult = false
                });
                // Module and inverter names are built from long unbroken tokens;
                // output_short_brand below uses ordinary names with the same standard branch.
                AddOutput(payload, "output_long_brand", new StringSizerOutputConfig
                {
                    StringLength = 12,
                    ModuleName = "LongBrandXYZModelABC-540W",
                    InverterName = "SolarEdgeABC SE100K",
                    InverterCountA = 2,
                    IsOptimizerResult = false
                });
                // InverterCountB is not set, so it keeps the config default.
                AddOutput(payload, "output_short_brand", new StringSizerOutputConfig
                {
                    StringLength = 16,
                    ModuleName = "Trina TSM-NEG9R.28 540W",
                    InverterName = "SMA Tripower 60",
                    InverterCountA = 4,
                    IsOptimizerResult = false
                });
                // Edge case: empty InverterName, null ModuleName.
                AddOutput(payload, "output_null_name", new StringSizerOutputConfig
                {
                    StringLength = 14,
                    ModuleName = null,
                    InverterName = "",
                    InverterCountA = 0,
                    IsOptimizerResult = false
                });

                // Serialization runs only after all fourteen probes (6 input, 8 output) have
                // succeeded. The property names inputProbes and outputProbes become the top-level
                // JSON keys unchanged.
                string json = JsonConvert.SerializeObject(payload, Formatting.Indented);
                // If TEMP is not set, GetEnvironmentVariable returns null and Path.Combine throws
                // ArgumentNullException, which the catch reports. The fixed file name means each
                // run overwrites the previous output.
                string outPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafsizerlabel_probes.json");
                File.WriteAllText(outPath, json);

                if (ed != null)
                {
                    // The counts are read back from the lists, so they reflect the probes actually
                    // added: 6 and 8 with the calls above.
                    ed.WriteMessage($"\nLEAFSIZERLABELDEMO: emitted {payload.inputProbes.Count} input + {payload.outputProbes.Count} output probes to {outPath}");
                    // Prints the invariant labels as fixed text; no code here evaluates them.
                    ed.WriteMessage($"\n  Invariants: I1-I5 input format / I6-I13 output branches / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is shown, without a stack trace; when there is no
                // editor the failure passes silently.
                if (ed != null) ed.WriteMessage($"\nLEAFSIZERLABELDEMO error: {ex.Message}");
            }
        }

        /// <summary>
        /// Copies the four config fields into an InputCfgDto before GenerateLabel runs, because
        /// object initializer assignments execute in order. The recorded Config therefore holds the
        /// values as they were before the label call.
        /// </summary>
        private static void AddInput(Payload payload, string name, StringSizerInputConfig cfg)
        {
            payload.inputProbes.Add(new InputProbe
            {
                Name = name,
                Config = new InputCfgDto
                {
                    ModuleName    = cfg.ModuleName,
                    InverterName  = cfg.InverterName,
                    InverterNameB = cfg.InverterNameB,
                    ZipCode       = cfg.ZipCode,
                },
                Expected = cfg.GenerateLabel()
            });
        }

        /// <summary>
        /// Works like AddInput for output configs: it snapshots seven fields first, then stores
        /// GenerateLabel's result as Expected.
        /// </summary>
        private static void AddOutput(Payload payload, string name, StringSizerOutputConfig cfg)
        {
            payload.outputProbes.Add(new OutputProbe
            {
                Name = name,
                Config = new OutputCfgDto
                {
                    StringLength        = cfg.StringLength,
                    ModuleName          = cfg.ModuleName,
                    InverterName        = cfg.InverterName,
                    InverterCountA      = cfg.InverterCountA,
                    InverterCountB      = cfg.InverterCountB,
                    IsOptimizerResult   = cfg.IsOptimizerResult,
                    OptimizerModelName  = cfg.OptimizerModelName,
                },
                Expected = cfg.GenerateLabel()
            });
        }

        /// <summary>
        /// Root JSON object; it holds only the two probe lists.
        /// </summary>
        private class Payload
        {
            public List<InputProbe>  inputProbes  { get; set; }
            public List<OutputProbe> outputProbes { get; set; }
        }
        /// <summary>
        /// One entry per input probe: the probe name, the copied configuration and the generated
        /// label.
        /// </summary>
        private class InputProbe
        {
            public string Name { get; set; }
            public InputCfgDto Config { get; set; }
            public string Expected { get; set; }
        }
        private class OutputProbe
        {
            public string Name { get; set; }
            public OutputCfgDto Config { get; set; }
            public string Expected { get; set; }
        }
        /// <summary>
        /// A plain copy of the input config, so only these four values are serialized for each
        /// input probe, whatever else the config type carries.
        /// </summary>
        private class InputCfgDto
        {
            public string ModuleName    { get; set; }
            public string InverterName  { get; set; }
            public string InverterNameB { get; set; }
            public string ZipCode       { get; set; }
        }
        /// <summary>
        /// Plays the same role for output probes; the int and bool fields are written as JSON
        /// numbers and booleans.
        /// </summary>
        private class OutputCfgDto
        {
            public int    StringLength       { get; set; }
            public string ModuleName         { get; set; }
            public string InverterName       { get; set; }
            public int    InverterCountA     { get; set; }
            public int    InverterCountB     { get; set; }
            public bool   IsOptimizerResult  { get; set; }
            public string OptimizerModelName { get; set; }
        }
    }
}
