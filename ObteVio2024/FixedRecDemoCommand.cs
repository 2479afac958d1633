/*
 * Registers the LEAFFIXEDRECDEMO command. It runs CombinerBoxAutoResizer.RecommendForFixedCount
 * over eleven fixed cases and writes each recommendation as indented JSON in the TEMP folder. A
 * case is a string count, a fixed box count, an original box size and an optional size catalog.
 * The command passes each case to AddProbe, which calls the recommender and appends the inputs
 * plus the result's parts to a shared list. The list is then serialized in one step and written,
 * and the probe count and invariant labels are printed when an editor is available.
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
    /// `LEAFFIXEDRECDEMO`. Companion demo for the
    /// <see cref="CombinerBoxAutoResizer.RecommendForFixedCount"/> leaf.
    /// Emits a small probe table to a JSON file in %TEMP%; each probe
    /// records its inputs plus the <c>Current</c>, <c>Recommended</c>,
    /// <c>NoActionNeeded</c>, <c>IsFixedCount</c> and <c>AllOptions</c>
    /// parts of the recommendation.
    ///
    /// Probe table covers:
    /// <list type="bullet">
    ///   <item>zero_strings_noop (Total=0, FixedCount=2, Size=8)</item>
    ///   <item>tightest_fit_basic (Total=20, FixedCount=2, Size=8)</item>
    ///   <item>current_is_tightest (Total=20, FixedCount=2, Size=12)</item>
    ///   <item>perfect_boundary (Total=16, FixedCount=2, Size=8)</item>
    ///   <item>small_load (Total=4, FixedCount=1, Size=8)</item>
    ///   <item>oversized_no_fit (Total=100, FixedCount=1, Size=8)</item>
    ///   <item>uneven_split (Total=9, FixedCount=4, Size=8)</item>
    ///   <item>custom_catalog (Total=10, FixedCount=2, Size=6, custom=[6,10,14])</item>
    ///   <item>current_not_in_catalog (Total=20, FixedCount=2, Size=9)</item>
    ///   <item>all_even_no_remainder (Total=12, FixedCount=3, Size=8)</item>
    ///   <item>ceil_from_fc5 (Total=17, FixedCount=5, Size=8)</item>
    /// </list>
    /// </summary>
    public class FixedRecDemoCommand
    {
        [CommandMethod("LEAFFIXEDRECDEMO")]
        public void LeafFixedRecDemoCommand()
        {
            // MdiActiveDocument is null with no drawing open; the null-conditional then yields a
            // null editor instead of throwing.
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            var editor = doc?.Editor;

            // One try covers every recommendation call and the write, so any exception stops the
            // remaining probes and the file is not written.
            try
            {
                // Several cases are chosen so the strings cannot split evenly. For example, 17
                // strings over 5 boxes averages 3.4, so at least one box holds 4. Likewise, 9 over
                // 4 averages 2.25, so at least one box holds 3. By contrast, 12 over 3 and 16 over
                // 2 divide exactly.
                var probes = new List<object>();

                // -- zero_strings_noop ─────────────────────────────────────
                AddProbe(probes, "zero_strings_noop",
                    totalStrings: 0,
                    fixedBoxCount: 2,
                    originalSize: 8,
                    catalog: null);

                // -- tightest_fit_basic ────────────────────────────────────
                AddProbe(probes, "tightest_fit_basic",
                    totalStrings: 20,
                    fixedBoxCount: 2,
                    originalSize: 8,
                    catalog: null);

                // -- current_is_tightest ───────────────────────────────────
                AddProbe(probes, "current_is_tightest",
                    totalStrings: 20,
                    fixedBoxCount: 2,
                    originalSize: 12,
                    catalog: null);

                // -- perfect_boundary ──────────────────────────────────────
                AddProbe(probes, "perfect_boundary",
                    totalStrings: 16,
                    fixedBoxCount: 2,
                    originalSize: 8,
                    catalog: null);

                // -- small_load ────────────────────────────────────────────
                AddProbe(probes, "small_load",
                    totalStrings: 4,
                    fixedBoxCount: 1,
                    originalSize: 8,
                    catalog: null);

                // -- oversized_no_fit ──────────────────────────────────────
                AddProbe(probes, "oversized_no_fit",
                    totalStrings: 100,
                    fixedBoxCount: 1,
                    originalSize: 8,
                    catalog: null);

                // -- uneven_split ──────────────────────────────────────────
                AddProbe(probes, "uneven_split",
                    totalStrings: 9,
                    fixedBoxCount: 4,
                    originalSize: 8,
                    catalog: null);

                // -- custom_catalog ────────────────────────────────────────
                var customCat = new[] { 6, 10, 14 };
                // customCat is the only non-null catalog among the probes, and its smallest entry
                // equals the original size 6. Every other probe passes null, which the JSON
                // records as a null catalog under inputs.
                AddProbe(probes, "custom_catalog",
                    totalStrings: 10,
                    fixedBoxCount: 2,
                    originalSize: 6,
                    catalog: customCat);

                // -- current_not_in_catalog ────────────────────────────────
                AddProbe(probes, "current_not_in_catalog",
                    totalStrings: 20,
                    fixedBoxCount: 2,
                    originalSize: 9,
                    catalog: null);

                // -- all_even_no_remainder ─────────────────────────────────
                AddProbe(probes, "all_even_no_remainder",
                    totalStrings: 12,
                    fixedBoxCount: 3,
                    originalSize: 8,
                    catalog: null);

                // -- ceil_from_fc5 (Total=17, FC=5, Size=8) ────────────────
                AddProbe(probes, "ceil_from_fc5",
                    totalStrings: 17,
                    fixedBoxCount: 5,
                    originalSize: 8,
                    catalog: null);

                // Nested objects in each record, including Current, Recommended and AllOptions,
                // are serialized by Json.NET from their own members, so changing those types
                // changes the file's shape.
                string json = JsonConvert.SerializeObject(
                    probes, Formatting.Indented);
                // Fixed file name, so every run replaces the last output.
                string path = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leaffixedrec_probes.json");
                File.WriteAllText(path, json);

                if (editor != null)
                {
                    editor.WriteMessage($"\nLEAFFIXEDRECDEMO: emitted " +
                        $"{probes.Count} CombinerBoxAutoResizer." +
                        $"RecommendForFixedCount probes to {path}");
                    // These labels are printed as text only and are not evaluated here.
                    editor.WriteMessage($"\n  Invariants: " +
                        $"I1 type/shape / I2 zero_noop / I3 tightest / " +
                        $"I4 current=tightest / I5 boundary / I6 small_load / " +
                        $"I7 no_fit / I8 uneven / I9 custom_cat / " +
                        $"I10 orig_not_in_cat / I11 extra=0 / I12 extra>0 / " +
                        $"I13 IsFixedCount=true / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                // A null editor means the failure is silently dropped.
                if (editor != null)
                {
                    editor.WriteMessage($"\nLEAFFIXEDRECDEMO error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Records one recommendation. The catalog argument is forwarded unchanged, so a null here
        /// reaches RecommendForFixedCount as null.
        /// </summary>
        private static void AddProbe(
            List<object> probes, string name,
            int totalStrings, int fixedBoxCount, int originalSize,
            int[] catalog)
        {
            // The four arguments pass straight through in the same order as AddProbe's parameters.
            ResizeRecommendation result =
                CombinerBoxAutoResizer.RecommendForFixedCount(
                    totalStrings, fixedBoxCount, originalSize, catalog);

            // Unlike the flat records of the layout demo, the inputs are grouped under one inputs
            // key, and the result's five parts sit beside it at the top level. probe_name and name
            // repeat the same string.
            probes.Add(new
            {
                probe_name = name,
                name = name,
                inputs = new
                {
                    total_strings = totalStrings,
                    fixed_box_count = fixedBoxCount,
                    original_size = originalSize,
                    catalog = catalog,
                },
                current = result.Current,
                recommended = result.Recommended,
                no_action_needed = result.NoActionNeeded,
                is_fixed_count = result.IsFixedCount,
                all_options = result.AllOptions,
            });
        }
    }
}
