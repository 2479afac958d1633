/*
 * Calls NecConduitFillEngine.ConduitTypeLabel on the five named conduit types and on six other int
 * values, and writes each input int with its returned label to a JSON file under TEMP. All inputs
 * go through one helper as plain ints that it casts back to the enum.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio.CableSizing;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Dev-only probe command for ObteVio.CableSizing.NecConduitFillEngine.ConduitTypeLabel.
    ///
    /// NO GUI — pure label probe sweep. Emits 11 probes (5 defined enum values +
    /// 6 undefined int values) to a temp JSON file.
    /// </summary>
    public class ConduitTypeDemoCommand
    {
        [CommandMethod("LEAFCONDUITTYPEDEMO")]
        public void LeafConduitTypeDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // Without an active document there is no editor; probes still run and the file is
            // still written.
            Editor ed = doc != null ? doc.Editor : null;
            try
            {
                var probes = new List<object>();

                // 5 defined NecConduitType values.
                AddProbe(probes, "emt", (int)NecConduitType.EMT);
                AddProbe(probes, "pvc_sch_40", (int)NecConduitType.PvcSch40);
                AddProbe(probes, "pvc_sch_80", (int)NecConduitType.PvcSch80);
                AddProbe(probes, "rmc", (int)NecConduitType.RMC);
                AddProbe(probes, "lfnc_b", (int)NecConduitType.LFNC_B);

                // 6 undefined enum int values.
                AddProbe(probes, "undefined_int_5", 5);
                AddProbe(probes, "undefined_int_neg1", -1);
                AddProbe(probes, "undefined_int_99", 99);
                AddProbe(probes, "undefined_int_maxint", int.MaxValue);
                AddProbe(probes, "undefined_int_minint", int.MinValue);
                AddProbe(probes, "undefined_int_1000", 1000);

                string payloadJson = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // A null TEMP makes Path.Combine throw, which the catch reports; no file is
                // written then.
                string outPath = System.IO.Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafconduittype_probes.json");
                System.IO.File.WriteAllText(outPath, payloadJson);

                if (ed != null)
                {
                    ed.WriteMessage($"\nLEAFCONDUITTYPEDEMO: emitted {probes.Count} NecConduitFillEngine.ConduitTypeLabel probes to {outPath}");
                    ed.WriteMessage($"\n  Invariants: I1 type / I2 EMT / I3 PVC-Sch-40 / I4 PVC-Sch-80 / I5 RMC / I6 LFNC-B / I7 undef-5 / I8 undef-neg1 / I9 undef-99 / I10 undef-maxint / I11 undef-minint / I12 non-empty / I13 canonical-chars / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null) ed.WriteMessage("\nLEAFCONDUITTYPEDEMO error: " + ex.Message);
            }
        }

        // Emit one probe: probe name (also as tag) + input enum int value + label string.
        private static void AddProbe(List<object> probes, string name, int enumIntValue)
        {
            // An enum cast does not validate, so any int, including int.MinValue, reaches
            // ConduitTypeLabel.
            string label = NecConduitFillEngine.ConduitTypeLabel((NecConduitType)enumIntValue);
            probes.Add(new
            {
                name = name,
                tag = name,
                enumIntValue = enumIntValue,
                label = label,
            });
        }
    }
}
