/*
 * Registers an AutoCAD command that asks NecOcpdSizing.SizeEgc for the grounding conductor label
 * at a fixed set of overcurrent device ratings and materials, from 0 A through 6001 A. Each input,
 * label and skip reason is written as indented JSON in the TEMP folder. Any exception ends the run
 * with a command-line message.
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
    /// LEAFSIZEEGCDEMO – emits a deterministic JSON battery of
    /// NecOcpdSizing.SizeEgc inputs and outputs to
    /// %TEMP%\leafsizeegc_probes.json.
    /// </summary>
    public class SizeEgcDemoCommand
    {
        [CommandMethod("LEAFSIZEEGCDEMO")]
        public void LeafSizeEgcDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // ed is null without an active drawing, so the messages are skipped but the file is
            // still written.
            Editor ed = doc?.Editor;

            try
            {
                List<object> probes = new List<object>();

                AddProbe(probes, "zero_amps", 0.0, NecConductorMaterial.Copper);
                AddProbe(probes, "boundary_15_cu", 15.0, NecConductorMaterial.Copper);
                AddProbe(probes, "boundary_15_al", 15.0, NecConductorMaterial.Aluminum);
                AddProbe(probes, "just_above_15", 15.1, NecConductorMaterial.Copper);
                AddProbe(probes, "typical_40_cu", 40.0, NecConductorMaterial.Copper);
                AddProbe(probes, "typical_60_al", 60.0, NecConductorMaterial.Aluminum);
                AddProbe(probes, "medium_200_cu", 200.0, NecConductorMaterial.Copper);
                AddProbe(probes, "large_500_cu", 500.0, NecConductorMaterial.Copper);
                AddProbe(probes, "very_large_2000_cu", 2000.0, NecConductorMaterial.Copper);
                // 6000 A is the highest rating at which a null label is marked as a catalog gap;
                // the 6001 A probe lies just past that cut-off.
                AddProbe(probes, "table_top_6000_cu", 6000.0, NecConductorMaterial.Copper);
                AddProbe(probes, "above_table", 6001.0, NecConductorMaterial.Copper);

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string savePath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafsizeegc_probes.json");
                File.WriteAllText(savePath, json);
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFSIZEEGCDEMO: emitted " + probes.Count + " NecOcpdSizing.SizeEgc probes to " + savePath);
                    ed.WriteMessage("\n  Invariants: I1 count / I2 zero / I3 boundary-15-cu / I4 boundary-15-al / I5 just-above-15 / I6 40-cu / I7 60-al / I8 200-cu / I9 500-cu / I10 2000-cu / I11 6000-cu / I12 above-table-null / I13 label-regex / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null) ed.WriteMessage("\nLEAFSIZEEGCDEMO error: " + ex.Message);
            }
        }

        private static void AddProbe(List<object> probes, string name, double ocpdAmps, NecConductorMaterial material)
        {
            string label = NecOcpdSizing.SizeEgc(ocpdAmps, material);
            // skippedReason is "not in catalog" only when the label is null and the rating is at
            // most 6000 A. A null label above 6000 A, or any non-null label, gives an empty
            // string. The material is written by name.
            probes.Add(new { name = name, probe = name, ocpdAmps = ocpdAmps, material = material.ToString(), output = label, skippedReason = label == null && ocpdAmps <= 6000.0 ? "not in catalog" : "" });
        }
    }
}
