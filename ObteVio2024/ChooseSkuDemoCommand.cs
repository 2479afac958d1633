/*
 * Registers an AutoCAD command that feeds a fixed table of input-count and maximum-input pairs to
 * CombinerPlacementEngine.ChooseSku and writes each pair with its returned value as indented JSON
 * to the TEMP folder. The command builds the probe list through AddProbe in table order,
 * serializes it once, then reports the file path and probe count in the editor. AddProbe creates
 * fresh options for every call, so probes share no state. An exception before the write leaves no
 * file.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;

using ObteVio.CombinerPlacement;

using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Parity demo. Probes the C# CombinerPlacementEngine.ChooseSku
    /// port against the same probe table used by the Python reference
    /// (scripts/leaf-geometry/port_verify_combiner_choose_sku.py).
    /// </summary>
    public class ChooseSkuDemoCommand
    {
        [CommandMethod("LEAFCHOOSESKUDEMO")]
        public void LeafChooseSkuDemoCommand()
        {
            // With no active document, ed is null; the probes and the file are still produced, and
            // only the editor messages are skipped.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc?.Editor;
            try
            {
                // Entries are appended in call order, which is the order of the JSON array, so
                // reordering the calls changes the output file.
                List<object> probes = new List<object>();

                // I2 negative input
                AddProbe(probes, "neg", -5, 32);

                // I3 zero input
                AddProbe(probes, "zero", 0, 32);

                // I4 exact 8-boundary
                AddProbe(probes, "exact_8", 8, 32);

                // I5 between 8 and 12
                AddProbe(probes, "up_9", 9, 32);

                // I6 exact 12-boundary
                AddProbe(probes, "exact_12", 12, 32);

                // I7 above 12 below 32
                AddProbe(probes, "up_13", 13, 32);

                // I8 exact 32-boundary
                AddProbe(probes, "exact_32", 32, 32);

                // I9 input above a max of 16
                AddProbe(probes, "clamp_16", 20, 16);

                // I10 input above a max of 8
                AddProbe(probes, "clamp_8", 10, 8);

                // I11 max below 8
                AddProbe(probes, "max_too_low", 5, 6);

                // I12 input above every ladder size
                AddProbe(probes, "above_all", 100, 32);

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // If TEMP is unset, the lookup yields null and Path.Combine throws
                // ArgumentNullException, which the catch below reports.
                string probePath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafchoosesku_probes.json");
                // WriteAllText replaces any earlier probe file at this path.
                File.WriteAllText(probePath, json);
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFCHOOSESKUDEMO: emitted " + probes.Count + " CombinerPlacementEngine.ChooseSku probes to " + probePath);
                    ed.WriteMessage("\n  Invariants: I1 count / I2 neg / I3 zero / I4 exact_8 / I5 up_9->12 / I6 exact_12 / I7 up_13->16 / I8 exact_32 / I9 clamp_16 fallback / I10 clamp_8 fallback / I11 max_too_low fallback / I12 above_all fallback / I13 catalog-or-fallback / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                // Errors go only to the editor, so with no active document a failure passes
                // silently.
                if (ed != null) ed.WriteMessage("\nLEAFCHOOSESKUDEMO error: " + ex.Message);
            }
        }

        private static void AddProbe(List<object> probes, string name, int actualInputs, int maxInputs)
        {
            // Only MaxInputs is set, so every other option keeps the same initial value on each
            // probe.
            CombinerPlacementOptions options = new CombinerPlacementOptions
            {
                MaxInputs = maxInputs,
            };
            int result = CombinerPlacementEngine.ChooseSku(actualInputs, options);
            // Name and Tag carry the same string, and both inputs are echoed beside Result so each
            // JSON entry stands on its own.
            probes.Add(new
            {
                Name = name,
                Tag = name,
                ActualInputs = actualInputs,
                MaxInputs = maxInputs,
                Result = result
            });
        }
    }
}
