/*
 * Registers the LEAFFIXEDLAYOUTDEMO command. It runs
 * CombinerBoxAutoResizer.ComputeFixedCountLayout over eleven fixed combinations of string count,
 * box count and box size, then writes the results as indented JSON in the TEMP folder. The command
 * names each case and passes it to AddProbe. AddProbe calls the layout routine and appends the
 * inputs plus four fields of the returned ResizeOption to a shared list. Once all cases are added,
 * the list is serialized and written, and the probe count and invariant labels go to the editor
 * when one exists.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Newtonsoft.Json;
using ObteVio.CombinerPlacement;

namespace ObteVio
{
    /// <summary>
    /// `LEAFFIXEDLAYOUTDEMO`. Companion demo for the
    /// <see cref="CombinerBoxAutoResizer.ComputeFixedCountLayout"/>
    /// leaf. Emits a small probe table to a JSON file in %TEMP%.
    ///
    /// Probe table covers:
    /// <list type="bullet">
    ///   <item>zero_strings (Total=0, FixedCount=4, size=12)</item>
    ///   <item>exact_even (Total=24, FixedCount=4, size=12) — avg=6, rem=0</item>
    ///   <item>one_extra (Total=25, FixedCount=4, size=12) — avg=6, rem=1</item>
    ///   <item>three_extra (Total=27, FixedCount=4, size=12) — avg=6, rem=3</item>
    ///   <item>all_extra (Total=31, FixedCount=4, size=12) — avg=7, rem=3</item>
    ///   <item>fewer_than_boxes (Total=3, FixedCount=5, size=12) — avg=0, rem=3</item>
    ///   <item>one_string_many_boxes (Total=1, FixedCount=10, size=8) — avg=0, rem=1</item>
    ///   <item>one_box_only (Total=7, FixedCount=1, size=12) — avg=7, rem=0</item>
    ///   <item>large_fixed_count (Total=100, FixedCount=8, size=16) — avg=12, rem=4</item>
    ///   <item>tight_fit_full (Total=24, FixedCount=2, size=12) — avg=12, rem=0</item>
    ///   <item>oversized_sku (Total=20, FixedCount=5, size=24) — avg=4, rem=0</item>
    /// </list>
    /// </summary>
    public class FixedLayoutDemoCommand
    {
        [CommandMethod("LEAFFIXEDLAYOUTDEMO")]
        public void LeafFixedLayoutDemoCommand()
        {
            // MdiActiveDocument is null when no drawing is open; the null-conditional keeps that
            // from throwing and leaves editor null.
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            var editor = doc?.Editor;

            // One try spans every probe and the file write, so an exception from any single layout
            // call aborts the whole table.
            try
            {
                // The avg and rem figures in the class summary are the integer quotient and
                // remainder of Total by FixedCount: 100 / 8 gives 12 remainder 4, and 3 / 5 gives
                // 0 remainder 3. The cases range from no strings up to a box size larger than the
                // per-box share. For example, 24 strings over 2 boxes of 12 fills each box
                // exactly, while 20 over 5 boxes of 24 puts 4 in a 24-slot box.
                var probes = new List<object>();

                // -- zero_strings ──────────────────────────────────────────
                AddProbe(probes, "zero_strings",
                    totalStrings: 0,
                    fixedBoxCount: 4,
                    sizePerBox: 12);

                // -- exact_even ────────────────────────────────────────────
                AddProbe(probes, "exact_even",
                    totalStrings: 24,
                    fixedBoxCount: 4,
                    sizePerBox: 12);

                // -- one_extra ─────────────────────────────────────────────
                AddProbe(probes, "one_extra",
                    totalStrings: 25,
                    fixedBoxCount: 4,
                    sizePerBox: 12);

                // -- three_extra ───────────────────────────────────────────
                AddProbe(probes, "three_extra",
                    totalStrings: 27,
                    fixedBoxCount: 4,
                    sizePerBox: 12);

                // -- all_extra ─────────────────────────────────────────────
                AddProbe(probes, "all_extra",
                    totalStrings: 31,
                    fixedBoxCount: 4,
                    sizePerBox: 12);

                // -- fewer_than_boxes ──────────────────────────────────────
                AddProbe(probes, "fewer_than_boxes",
                    totalStrings: 3,
                    fixedBoxCount: 5,
                    sizePerBox: 12);

                // -- one_string_many_boxes ─────────────────────────────────
                AddProbe(probes, "one_string_many_boxes",
                    totalStrings: 1,
                    fixedBoxCount: 10,
                    sizePerBox: 8);

                // -- one_box_only ──────────────────────────────────────────
                AddProbe(probes, "one_box_only",
                    totalStrings: 7,
                    fixedBoxCount: 1,
                    sizePerBox: 12);

                // -- large_fixed_count ─────────────────────────────────────
                AddProbe(probes, "large_fixed_count",
                    totalStrings: 100,
                    fixedBoxCount: 8,
                    sizePerBox: 16);

                // -- tight_fit_full ────────────────────────────────────────
                AddProbe(probes, "tight_fit_full",
                    totalStrings: 24,
                    fixedBoxCount: 2,
                    sizePerBox: 12);

                // -- oversized_sku ─────────────────────────────────────────
                AddProbe(probes, "oversized_sku",
                    totalStrings: 20,
                    fixedBoxCount: 5,
                    sizePerBox: 24);

                // Json.NET takes the keys from the anonymous-type member names in AddProbe and
                // keeps the list order of the calls above.
                string json = JsonConvert.SerializeObject(
                    probes, Formatting.Indented);
                // Fixed file name, so each run overwrites the previous probe table.
                string path = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leaffixedlayout_probes.json");
                File.WriteAllText(path, json);

                if (editor != null)
                {
                    editor.WriteMessage($"\nLEAFFIXEDLAYOUTDEMO: emitted " +
                        $"{probes.Count} CombinerBoxAutoResizer." +
                        $"ComputeFixedCountLayout probes to {path}");
                    // The invariant names are printed only; this command checks none of them.
                    editor.WriteMessage($"\n  Invariants: " +
                        $"I1 count / I2 order / I3-I13 per-probe " +
                        $"(BoxCount + LastBoxStrings=worst + " +
                        $"LastBoxFillPct=worstFill + MinFillPct=bestFill) / " +
                        $"I14 byte-exact py reimpl matches C# for all 4 fields.");
                }
            }
            catch (Exception ex)
            {
                // With a null editor the failure is dropped without a message, and no file exists
                // if the failure came before the write.
                if (editor != null)
                {
                    editor.WriteMessage($"\nLEAFFIXEDLAYOUTDEMO error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Records one layout case as a flat JSON object whose input keys sit beside the result
        /// keys, so each record can be read on its own.
        /// </summary>
        private static void AddProbe(
            List<object> probes, string name,
            int totalStrings, int fixedBoxCount, int sizePerBox)
        {
            // All three integers pass straight through to the layout routine. None of the probes
            // uses a fixed box count of zero.
            ResizeOption result = CombinerBoxAutoResizer.ComputeFixedCountLayout(
                totalStrings, fixedBoxCount, sizePerBox);

            // Only BoxCount, LastBoxStrings, LastBoxFillPct and MinFillPct are read from the
            // result. probe_name and name repeat the same string.
            probes.Add(new
            {
                probe_name = name,
                name = name,
                total_strings = totalStrings,
                fixed_box_count = fixedBoxCount,
                size_per_box = sizePerBox,
                box_count = result.BoxCount,
                last_box_strings = result.LastBoxStrings,
                last_box_fill_pct = result.LastBoxFillPct,
                min_fill_pct = result.MinFillPct,
            });
        }
    }
}
