/*
 * Registers an AutoCAD command that calls CombinerBoxAutoResizer.Recommend on a fixed set of
 * string totals, original box sizes, minimum fill percentages and optional catalogs. Each result's
 * current and recommended options are flattened into snake_case objects. These are written with
 * the inputs and the no-action flag as indented JSON into the TEMP folder, and the path and
 * invariant labels are printed.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio.CombinerPlacement;
using Newtonsoft.Json;
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;

namespace ObteVio
{
    /// <summary>
    /// Diagnostic command that runs CombinerBoxAutoResizer.Recommend over
    /// 11 fixed probes and writes the current and recommended options as
    /// JSON to %TEMP%.
    /// </summary>
    public class VarRecDemoCommand
    {
        /// <summary>
        /// Command name typed at the AutoCAD prompt.
        /// </summary>
        [CommandMethod("LEAFVARRECDEMO")]
        public void LeafVarRecDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active document the editor is null, and the ?. calls skip every message
            // while the probes still run.
            Editor ed = doc?.Editor;
            try
            {
                var probes = new List<object>();

                // Local function that runs one recommendation and appends its inputs and results.
                // Both name and input hold the probe name.
                void AddProbe(string name, int totalStrings, int originalSize, double minFillPct, int[] catalog)
                {
                    var result = CombinerBoxAutoResizer.Recommend(totalStrings, originalSize, minFillPct, catalog);
                    probes.Add(new
                    {
                        name = name,
                        input = name,
                        total_strings = totalStrings,
                        original_size = originalSize,
                        min_fill_pct = minFillPct,
                        catalog = catalog,
                        current = ToDict(result.Current),
                        recommended = ToDict(result.Recommended),
                        no_action_needed = result.NoActionNeeded,
                    });
                }

                // Static local function that flattens a ResizeOption into snake_case keys. A null
                // option becomes a JSON null rather than throwing.
                static object ToDict(ResizeOption opt)
                {
                    if (opt == null) return null;
                    return new
                    {
                        size_per_box = opt.SizePerBox,
                        box_count = opt.BoxCount,
                        last_box_fill_pct = opt.LastBoxFillPct,
                        min_fill_pct = opt.MinFillPct,
                        last_box_strings = opt.LastBoxStrings,
                    };
                }

                // Probes run and are written in this order. Every probe except two passes a null
                // catalog straight to Recommend.
                AddProbe("zero_strings", 0, 8, 50.0, null);
                AddProbe("already_above_threshold", 24, 8, 50.0, null);
                AddProbe("improve_prime_strings", 23, 8, 95.0, null);
                AddProbe("ts25_orig8_minFill50", 25, 8, 50.0, null);
                AddProbe("prefer_fewer_boxes", 27, 8, 60.0, null);
                AddProbe("tie_break_larger_size", 24, 10, 50.0, null);
                AddProbe("nothing_meets_threshold", 5, 8, 90.0, null);
                AddProbe("fallback_strictly_better", 5, 12, 90.0, null);
                // These two probes pass an explicit catalog array, which is also echoed into the
                // JSON under the catalog key.
                AddProbe("custom_catalog", 14, 6, 50.0, new[] { 6, 10 });
                AddProbe("originalSize_skipped", 25, 8, 50.0, new[] { 8 });
                AddProbe("large_ts_default_catalog", 100, 20, 50.0, null);

                var json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // If TEMP is unset, Path.Combine throws, and the catch reports the message instead
                // of writing a file.
                var outPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafvarrec_probes.json");
                File.WriteAllText(outPath, json);
                ed?.WriteMessage($"\nLEAFVARRECDEMO: emitted {probes.Count} " +
                    "CombinerBoxAutoResizer.Recommend probes to " + outPath);
                // The invariant labels are printed only; this method evaluates none of them.
                ed?.WriteMessage("\n  Invariants: I1 count / I2 zero-strings / I3 above-thresh / " +
                    "I4 prime-must-rec / I5 25/8/50 -> 32 / I6 fewer-boxes / I7 tie-break-larger / " +
                    "I8 none-meets / I9 fallback-strict / I10 custom-cat / I11 orig-skipped / " +
                    "I12 no-action-shape / I13 rec-size-neq-curr / I14 py-reimpl byte-exact.");
            }
            catch (Exception ex)
            {
                // Any exception from Recommend, serialization or the file write ends the run here,
                // and only its message is shown.
                ed?.WriteMessage("\nLEAFVARRECDEMO error: " + ex.Message);
            }
        }
    }
}
