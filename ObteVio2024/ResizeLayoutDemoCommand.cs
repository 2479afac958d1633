/*
 * Calls CombinerBoxAutoResizer.ComputeLayout on eleven fixed pairs of string count and strings per
 * box. Each pair is written, with the four fields of its result, to leafresizelayout_probes.json
 * in the TEMP folder. AddProbe makes one call per pair and appends a flat record. The command runs
 * the calls in order, serializes the list once, and reports to the editor when a drawing is open.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using ObteVio.CombinerPlacement;

namespace ObteVio
{
    /// <summary>
    /// Demo command — LEAFRESIZELAYOUTDEMO. Emits 11
    /// .cs2py fixtures covering CombinerBoxAutoResizer.ComputeLayout:
    /// totalStrings + sizePerBox → BoxCount + LastBoxStrings + LastBoxFillPct
    /// + MinFillPct.
    /// </summary>
    public class ResizeLayoutDemoCommand
    {
        [CommandMethod("LEAFRESIZELAYOUTDEMO")]
        public void LeafResizeLayoutDemoCommand()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            // Null without an active drawing; the probes and the file write still run.
            Editor ed = doc != null ? doc.Editor : null;

            try
            {
                // Entries are appended in call order, which is the order they appear in the JSON
                // array.
                var probes = new List<object>();

                // count <= size → 1 box case
                AddProbe(probes, "zero_strings", 0, 12);             // 0 strings
                AddProbe(probes, "exactly_one_full", 12, 12);        // 12/12 = 1 box, LastBoxFillPct=100
                AddProbe(probes, "exactly_one_partial", 8, 12);      // 8/12 = 1 box, LastBoxFillPct=66.67

                // size < count <= size*2 → 2 box case
                AddProbe(probes, "two_full", 24, 12);                // 24/12 = 2 boxes, LastBoxStrings=12 LFP=100
                AddProbe(probes, "two_partial_last", 18, 12);        // 18/12 = 2 boxes, LastBoxStrings=6 LFP=50

                // size*2 < count <= size*3 → 3 box case
                AddProbe(probes, "three_full", 36, 12);              // 36/12 = 3 boxes, LastBoxStrings=12 LFP=100
                AddProbe(probes, "three_partial", 30, 12);           // 30/12 = 3 boxes, LastBoxStrings=6 LFP=50

                // Larger arrays and different sizePerBox values:
                AddProbe(probes, "large_array", 200, 16);            // 200/16 = 13 boxes, 8/16 LFP=50.0
                AddProbe(probes, "size_8_partial", 15, 8);           // 15/8 = 2 boxes, 7/8 LFP=87.5
                AddProbe(probes, "size_24_near_full", 47, 24);       // 47/24 = 2 boxes, 23/24 LFP=95.83
                AddProbe(probes, "size_32_one_box", 32, 32);         // 32/32 = 1 box, LFP=100

                // Emit
                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // A missing TEMP variable makes Path.Combine throw; the catch reports the message
                // and no file is written, even though every ComputeLayout call has already run.
                string outPath = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafresizelayout_probes.json");
                File.WriteAllText(outPath, json);

                if (ed != null)
                {
                    ed.WriteMessage(
                        "\nLEAFRESIZELAYOUTDEMO: emitted "
                        + probes.Count + " CombinerBoxAutoResizer.ComputeLayout probes to " + outPath);
                    ed.WriteMessage(
                        "\n  Invariants: I1 count / I2 order / I3-I13 per-probe (BoxCount + LastBoxStrings + LastBoxFillPct + MinFillPct) / I14 byte-exact py reimpl matches C# for all 4 fields.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFRESIZELAYOUTDEMO error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Passes both integers straight through with no checks; a zero or negative sizePerBox
        /// reaches ComputeLayout unchanged, and any exception it throws ends the whole command.
        /// </summary>
        private static void AddProbe(List<object> probes, string name, int totalStrings, int sizePerBox)
        {
            // C# static call. Method returns a ResizeOption instance
            // whose 4 fields are emitted.
            var result = CombinerBoxAutoResizer.ComputeLayout(totalStrings, sizePerBox);

            // Field names prefix inputs with in_ and results with out_; the result fields are
            // written exactly as returned, with no rounding applied here.
            probes.Add(new {
                name = name,
                case_id = name,
                in_totalStrings = totalStrings,
                in_sizePerBox = sizePerBox,
                out_boxCount = result.BoxCount,
                out_lastBoxStrings = result.LastBoxStrings,
                out_lastBoxFillPct = result.LastBoxFillPct,
                out_minFillPct = result.MinFillPct,
            });
        }
    }
}
