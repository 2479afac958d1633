/*
 * Runs NecCableSizingEngine.CalculateScMinCmil over a fixed table of temperature, material,
 * fault-current, clearing-time and z inputs. Each input set is written with its result to an
 * indented JSON array in the TEMP folder. Every probe is built through AddProbe, the list is
 * serialized once and the file written, then the count and path are reported on the active editor.
 * Nothing in the drawing is read or changed. Any exception is caught, and only its message is
 * shown, and only when an editor exists.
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
    /// Probe seam for <see cref="NecCableSizingEngine.CalculateScMinCmil"/>.
    /// Read-only. Emits JSON probes to <c>env::TEMP + \leafscmincmil_probes.json</c>
    /// covering every invariant and both conductor materials.
    /// </summary>
    public class ScMinCmilDemoCommand
    {
        [CommandMethod("LEAFSCMINCMILDEMO")]
        public void LeafScMinCmilDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Null-conditional: with no active document ed stays null and every later WriteMessage
            // is skipped, but the probes and the file are still produced.
            Editor ed = doc?.Editor;

            try
            {
                var probes = new List<object>();

                // I1: tf < ti → 0
                AddProbe(probes, "tf_below_ti",        "tf_below_ti",        50.0, 75.0, NecConductorMaterial.Copper, 10.0, 0.1, 234.5);
                // I2: tf == ti → 0
                AddProbe(probes, "tf_equal_ti",        "tf_equal_ti",        75.0, 75.0, NecConductorMaterial.Copper, 10.0, 0.1, 234.5);
                // Standard fix cases — copper / aluminum across a typical SC range
                AddProbe(probes, "copper_standard",    "copper_standard",    150.0, 75.0, NecConductorMaterial.Copper,    10.0, 0.1,    234.5);
                // Differs from copper_standard in both Material and z, so this pair does not
                // isolate either effect; aluminum_same_zero below isolates the material alone.
                AddProbe(probes, "aluminum_standard",  "aluminum_standard",  150.0, 75.0, NecConductorMaterial.Aluminum,  10.0, 0.1,    228.1);
                // I6: 2x iFault → 2x cmil (linear in I)
                AddProbe(probes, "doubled_fault",      "doubled_fault",      150.0, 75.0, NecConductorMaterial.Copper,    20.0, 0.1,    234.5);
                // 3x also fine (linear stronger than 2x)
                AddProbe(probes, "triple_fault",       "triple_fault",       150.0, 75.0, NecConductorMaterial.Copper,    30.0, 0.1,    234.5);
                // I7: 2x t → sqrt(2)x cmil (sqrt coupling)
                AddProbe(probes, "doubled_clearing",   "doubled_clearing",   150.0, 75.0, NecConductorMaterial.Copper,    10.0, 0.2,    234.5);
                // I8: zero fault → 0
                AddProbe(probes, "zero_fault_current", "zero_fault_current", 150.0, 75.0, NecConductorMaterial.Copper,     0.0, 0.1,    234.5);
                // I9: degenerate log → 0
                AddProbe(probes, "degenerate_log",     "degenerate_log",      74.0, 75.0, NecConductorMaterial.Copper,    10.0, 0.1,    234.5);
                // I10: inferredZero variation
                AddProbe(probes, "inferred_zero_variation", "inferred_zero_variation", 150.0, 75.0, NecConductorMaterial.Copper,    10.0, 0.1,    200.0);
                // Same inputs as copper_standard except Material, so any difference between the
                // two results comes from the material alone.
                AddProbe(probes, "aluminum_same_zero",      "aluminum_same_zero",      150.0, 75.0, NecConductorMaterial.Aluminum,  10.0, 0.1,    234.5);

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // Path.Combine throws on a null argument, so with TEMP unset the catch below
                // reports that message and no file is written.
                string path = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafscmincmil_probes.json");
                File.WriteAllText(path, json);

                if (ed != null)
                {
                    ed.WriteMessage($"\nLEAFSCMINCMILDEMO: emitted {probes.Count} CalculateScMinCmil probes to {path}");
                    // These invariant labels are text for whoever reads the output; nothing in
                    // this command evaluates them.
                    ed.WriteMessage("\n  Invariants: I1 Tf<Ti->0 / I2 Tf==Ti->0 / I3 Cu=0.0297 / I4 Al=0.0125 / I5 Al>Cu / I6 2x iFault->2x cmil / I7 2x t->sqrt(2)x cmil / I8 zero fault->0 / I9 degenerate->0 / I10 inferredZero variation / I11 non-negative / I12 linear iFault (3x check) / I13 Al/Cu = sqrt(0.0297/0.0125) / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null)
                    ed.WriteMessage($"\nLEAFSCMINCMILDEMO error: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds one NecCableSizingInput from the temperatures, material, fault current in kA and
        /// clearing time, and runs the engine with z as its second argument. It then appends an
        /// anonymous record of all inputs plus the result. Every caller here passes the same string
        /// as name and tag.
        /// </summary>
        private static void AddProbe(List<object> probes,
                                     string name,
                                     string tag,
                                     double tf,
                                     double ti,
                                     NecConductorMaterial material,
                                     double iKa,
                                     double t,
                                     double z)
        {
            var input = new NecCableSizingInput
            {
                InsulationTempRatingC = ti,
                FinalTempC = tf,
                Material = material,
                FaultCurrentKa = iKa,
                ClearingTimeSeconds = t,
            };
            // The returned value is stored as expectedCmil, so the JSON records what the engine
            // produced rather than an independently computed expectation.
            double c = NecCableSizingEngine.CalculateScMinCmil(input, z);
            probes.Add(new
            {
                name,
                tag,
                tf,
                ti,
                material = material.ToString(),
                iKa,
                t,
                z,
                expectedCmil = c,
            });
        }
    }
}
