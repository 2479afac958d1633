/*
 * Registers an AutoCAD developer command that runs NecVocGate.Check once for each of ten fixed
 * probes. Each probe pairs a string size with a settings object, and one probe uses null settings.
 * The inputs and result of each call are gathered, in order, into Probe records. The records are
 * serialized to indented JSON and written to a fixed file under the TEMP folder. When there is an
 * editor, it then gets the probe count, the file path and a fixed invariant list; any exception
 * stops the sweep, and only its message is reported.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using ObteVio.Guardrails.Guards;

namespace ObteVio
{
    /// <summary>
    /// Developer command that runs NecVocGate.Check for a string size and settings, and serializes
    /// the full Settings and Result objects.
    /// </summary>
    public class VocGateDemoCommand
    {
        /// <summary>
        /// AutoCAD calls this method when the user enters LEAFVOCGATEDEMO. It reads nothing from
        /// the drawing and uses the document only to reach the editor.
        /// </summary>
        [CommandMethod("LEAFVOCGATEDEMO")]
        public void LeafVocGateDemoCommand()
        {
            // The document is null when no drawing is open. The probes and the file are still
            // produced in that case, and only the editor messages are lost.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With a null editor, every message is skipped, including the error report in the
            // catch block.
            Editor ed = doc != null ? doc.Editor : null;

            // The probes use the named Probe type instead of anonymous objects, so whatever public
            // members Settings and Result expose are written as well.
            try
            {
                // 10 probe sweep: null + incomplete (2) + STC identity + cold rise + hot fall
                // + pass-boundary + fail-with-hint + degenerate + non-ASCII module name.
                var probes = new List<Probe>();

                // ---- #1 null_settings: settings=null ----
                AddProbe(probes, "null_settings", 5, null);

                // ---- #2 incomplete_voc_zero: vocStc=0 ----
                AddProbe(probes, "incomplete_voc_zero", 10, new NecVocGate.Settings
                {
                    ModuleName        = "IncompleteA",
                    VocStc            = 0.0,
                    TempCoeffVocPercentPerC = -0.30,
                    TempMinC          = -10.0,
                    InverterName      = "InvA",
                    MaxDcVoltage      = 1500.0
                });

                // ---- #3 incomplete_vmax_zero: maxDcVoltage=0 ----
                AddProbe(probes, "incomplete_vmax_zero", 10, new NecVocGate.Settings
                {
                    ModuleName        = "IncompleteB",
                    VocStc            = 50.0,
                    TempCoeffVocPercentPerC = -0.30,
                    TempMinC          = -10.0,
                    InverterName      = "InvB",
                    MaxDcVoltage      = 0.0
                });

                // ---- #4 stc_identity: tempMinC=25 ----
                AddProbe(probes, "stc_identity", 20, new NecVocGate.Settings
                {
                    ModuleName        = "StcId",
                    VocStc            = 50.0,
                    TempCoeffVocPercentPerC = -0.30,
                    TempMinC          = 25.0,
                    InverterName      = "InvStc",
                    MaxDcVoltage      = 1500.0
                });

                // ---- #5 cold_rise_pass: Tmin=-10, N=20 ----
                AddProbe(probes, "cold_rise_pass", 20, new NecVocGate.Settings
                {
                    ModuleName        = "ColdRise",
                    VocStc            = 50.0,
                    TempCoeffVocPercentPerC = -0.30,
                    TempMinC          = -10.0,
                    InverterName      = "InvCR",
                    MaxDcVoltage      = 1500.0
                });

                // ---- #6 hot_fall_pass: Tmin=60, N=10 ----
                AddProbe(probes, "hot_fall_pass", 10, new NecVocGate.Settings
                {
                    ModuleName        = "HotFall",
                    VocStc            = 50.0,
                    TempCoeffVocPercentPerC = -0.30,
                    TempMinC          = 60.0,
                    InverterName      = "InvHF",
                    MaxDcVoltage      = 1500.0
                });

                // ---- #7 pass_boundary: N=27, Tmin=-10 ----
                AddProbe(probes, "pass_boundary", 27, new NecVocGate.Settings
                {
                    ModuleName        = "PassBoundary",
                    VocStc            = 50.0,
                    TempCoeffVocPercentPerC = -0.30,
                    TempMinC          = -10.0,
                    InverterName      = "InvPB",
                    MaxDcVoltage      = 1500.0
                });

                // ---- #8 fail_with_hint: N=28, Tmin=-10 ----
                AddProbe(probes, "fail_with_hint", 28, new NecVocGate.Settings
                {
                    ModuleName        = "FailHint",
                    VocStc            = 50.0,
                    TempCoeffVocPercentPerC = -0.30,
                    TempMinC          = -10.0,
                    InverterName      = "InvFH",
                    MaxDcVoltage      = 1500.0
                });

                // ---- #9 degenerate_vc_zero: TempMinC=225 with beta=-0.5, so the temperature
                //    factor reaches zero. ----
                AddProbe(probes, "degenerate_vc_zero", 10, new NecVocGate.Settings
                {
                    ModuleName        = "Degen",
                    VocStc            = 50.0,
                    TempCoeffVocPercentPerC = -0.50,
                    TempMinC          = 225.0,
                    InverterName      = "InvDG",
                    MaxDcVoltage      = 1500.0
                });

                // ---- #10 unicode_module_fail: Tmin=-30, N=30, trademark glyph in ModuleName. ----
                AddProbe(probes, "unicode_module_fail", 30, new NecVocGate.Settings
                {
                    ModuleName        = "LG-400Q1C-A5™",
                    VocStc            = 50.0,
                    TempCoeffVocPercentPerC = -0.30,
                    TempMinC          = -30.0,
                    InverterName      = "InvUM",
                    MaxDcVoltage      = 1500.0
                });

                // Newtonsoft writes the public properties of each Probe, with Settings and Result
                // nested inside it. The null settings of the first probe appear as JSON null.
                string json = JsonConvert.SerializeObject(probes, Newtonsoft.Json.Formatting.Indented);
                // The file name is fixed. If TEMP is unset, Path.Combine receives null and throws,
                // and the catch below reports it.
                string path = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafvocgate_probes.json");
                // WriteAllText replaces any earlier file, so only the latest sweep is kept.
                File.WriteAllText(path, json);

                if (ed != null)
                {
                    // probes.Count is the number of AddProbe calls that completed, which is ten on
                    // a normal run.
                    ed.WriteMessage("\nLEAFVOCGATEDEMO: emitted " + probes.Count + " NecVocGate probes to " + path);
                    // This is fixed text naming the checks the JSON is meant for. Nothing here
                    // evaluates them.
                    ed.WriteMessage("\n  Invariants: I1 formula / I2 STC-id / I3 cold-rise / I4 hot-fall / I5 stringVoc / I6 pass-thresh / I7 null / I8 incomplete / I9 hint-on-fail / I10 no-hint-on-pass / I11 no-hint-on-degenerate / I12 safeN-floor / I13 citation-format / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                // A throw in any Check call ends the whole sweep before WriteAllText runs, so no
                // file is written for that run.
                if (ed != null)
                {
                    // Only the message is shown, and the stack trace is dropped.
                    ed.WriteMessage("\nLEAFVOCGATEDEMO error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// The settings object is stored by reference alongside the result of the same call.
        /// </summary>
        private static void AddProbe(List<Probe> probes, string name, int n, NecVocGate.Settings necVocGateSettings)
        {
            // Each probe makes exactly one Check call, and it is made immediately, so the probes
            // are evaluated in the order the command adds them.
            NecVocGate.Result r = NecVocGate.Check(n, necVocGateSettings);
            probes.Add(new Probe
            {
                Name = name,
                N = n,
                Settings = necVocGateSettings,
                Result = r
            });
        }

        /// <summary>
        /// The property names are the JSON keys; renaming one changes the file format.
        /// </summary>
        private class Probe
        {
            /// <summary>
            /// Label that identifies the probe in the JSON output.
            /// </summary>
            public string Name { get; set; }
            /// <summary>
            /// String size passed to Check, kept so each record shows the exact inputs.
            /// </summary>
            public int N { get; set; }
            /// <summary>
            /// This is null for the null_settings probe.
            /// </summary>
            public NecVocGate.Settings Settings { get; set; }
            /// <summary>
            /// Holds whatever Check returned for these inputs, stored unchanged.
            /// </summary>
            public NecVocGate.Result Result { get; set; }
        }
    }
}
