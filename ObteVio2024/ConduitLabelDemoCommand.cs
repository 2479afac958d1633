/*
 * Records the output of three NecConduitFillEngine exports: ConduitTypeLabel for each conduit type
 * plus one out-of-range value, FindTradeIndex for two listed trade sizes and one miss, and
 * FindWireIndex for one hit and one miss. Each helper calls the engine once and appends an
 * anonymous object to one shared list. The list is serialized to JSON and written under the TEMP
 * folder only after all probes succeed.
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
    /// Dev-only probe command for ObteVio.CableSizing.NecConduitFillEngine.ConduitTypeLabel
    /// plus its sibling exports FindTradeIndex and FindWireIndex.
    ///
    /// NO GUI — pure-data label / index probe. The probes are written as JSON
    /// to the temp folder.
    /// </summary>
    public class ConduitLabelDemoCommand
    {
        [CommandMethod("LEAFCONDUITLABELDEMO")]
        public void LeafConduitLabelDemoCommand()
        {
            // With no active document the editor is null; probes and the file write still happen,
            // and only the messages are skipped.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc != null ? doc.Editor : null;
            try
            {
                // The list holds anonymous objects of three shapes; Newtonsoft serializes each by
                // its own property names, so the JSON array mixes record layouts.
                var probes = new List<object>();

                // ConduitTypeLabel — 5 enum values + 1 undefined value.
                AddLabelProbe(probes, "label_EMT", "label_EMT", NecConduitType.EMT);
                AddLabelProbe(probes, "label_PvcSch40", "label_PvcSch40", NecConduitType.PvcSch40);
                AddLabelProbe(probes, "label_PvcSch80", "label_PvcSch80", NecConduitType.PvcSch80);
                AddLabelProbe(probes, "label_RMC", "label_RMC", NecConduitType.RMC);
                AddLabelProbe(probes, "label_LFNC_B", "label_LFNC_B", NecConduitType.LFNC_B);
                // C# allows casting any int to an enum without a check, so 99 reaches
                // ConduitTypeLabel as is.
                AddLabelProbe(probes, "label_default", "label_default", (NecConduitType)99);

                // FindTradeIndex — 2 hits + 1 miss.
                AddTradeProbe(probes, "trade_first", "trade_first", "1/2");
                AddTradeProbe(probes, "trade_mid", "trade_mid", "1-1/4");
                AddTradeProbe(probes, "trade_miss", "trade_miss", "99");

                // FindWireIndex — 1 hit + 1 miss.
                AddWireProbe(probes, "wire_hit", "wire_hit", "10", "AWG");
                AddWireProbe(probes, "wire_miss", "wire_miss", "zzz", "AWG");

                string payloadJson = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // If the TEMP variable is unset, GetEnvironmentVariable returns null and
                // Path.Combine throws ArgumentNullException, which the catch reports, and no file
                // is written.
                string outPath = System.IO.Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafconduitlabel_probes.json");
                System.IO.File.WriteAllText(outPath, payloadJson);

                if (ed != null)
                {
                    ed.WriteMessage($"\nLEAFCONDUITLABELDEMO: emitted {probes.Count} NecConduitFillEngine label/index probes to {outPath}");
                    ed.WriteMessage($"\n  Invariants: I1-I5 5 enum labels / I6 default ToString / I7-I9 trade first/mid/miss / I10-I11 wire hit/miss / I12 non-empty label / I13 index range / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null) ed.WriteMessage("\nLEAFCONDUITLABELDEMO error: " + ex.Message);
            }
        }

        // ConduitTypeLabel probe.
        // JSON fields: name + tag + enumValueName + enumIntValue + label.
        private static void AddLabelProbe(
            List<object> probes,
            string name,
            string tag,
            NecConduitType t)
        {
            // enumValueName holds the fixed text "label", not the enum's name; the three helpers
            // use "label", "trade" and "wire" to tell their records apart in the shared list.
            string label = NecConduitFillEngine.ConduitTypeLabel(t);
            probes.Add(new
            {
                name = name,
                tag = tag,
                enumValueName = "label",
                enumIntValue = (int)t,
                label = label,
            });
        }

        // FindTradeIndex probe.
        // JSON fields: name + tag + enumValueName + tradeSize + foundIndex.
        private static void AddTradeProbe(
            List<object> probes,
            string name,
            string tag,
            string tradeSize)
        {
            // The returned index is stored as is, whether the trade size was found or not.
            int foundIndex = NecConduitFillEngine.FindTradeIndex(tradeSize);
            probes.Add(new
            {
                name = name,
                tag = tag,
                enumValueName = "trade",
                tradeSize = tradeSize,
                foundIndex = foundIndex,
            });
        }

        // FindWireIndex probe.
        // JSON fields: name + tag + enumValueName + gaugeA + gaugeB + foundIndex.
        private static void AddWireProbe(
            List<object> probes,
            string name,
            string tag,
            string gaugeA,
            string gaugeB)
        {
            // The index for the gaugeA/gaugeB pair is stored unchanged.
            int foundIndex = NecConduitFillEngine.FindWireIndex(gaugeA, gaugeB);
            probes.Add(new
            {
                name = name,
                tag = tag,
                enumValueName = "wire",
                gaugeA = gaugeA,
                gaugeB = gaugeB,
                foundIndex = foundIndex,
            });
        }
    }
}
