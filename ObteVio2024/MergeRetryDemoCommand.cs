using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using Leaf.Branch.Utilities;

namespace ObteVio
{
    /// <summary>
    /// Probe harness for GridSplitHelper.MergeRetryResults (static
    /// List&lt;string&gt; mutation helper). Pure CPU; no AutoCAD doc/transaction
    /// required.
    ///
    /// 11-probe batch covers the merge algorithm's input space:
    ///   - empty retry (no-op)
    ///   - single merge at index 1
    ///   - two merges at indices {0, 2}
    ///   - retry shorter than retriedIndices
    ///   - retriedIndices shorter than retry
    ///   - retriedIndices with value ≥ mainResults.Count
    ///   - retriedIndices with negative value
    ///   - all-slot merge
    ///   - duplicate retriedIndices
    ///   - JSON-shaped retry strings
    ///   - empty main, retry and indices
    /// </summary>
    public class MergeRetryDemoCommand
    {
        /// <summary>
        /// This command writes, for each probe, the main, retry and index lists before the merge
        /// and the main list after it, to the TEMP folder.
        /// </summary>
        [CommandMethod("LEAFMERGERETRYDEMO")]
        public void LeafMergeRetryDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // ed is null without an open document. Only the messages depend on it.
            Editor? ed = doc?.Editor;

            try
            {
                var probes = new List<object>();

                // Probe 1: empty retry — no-op, main passes through unchanged
                AddProbe(probes, "empty_retry",
                    mainInput: new List<string> { "a", "b", "c" },
                    retryInput: new List<string>(),
                    retriedIndicesInput: new List<int>());

                // Probe 2: single merge at index 1
                AddProbe(probes, "single_merge",
                    mainInput: new List<string> { "a", "b", "c" },
                    retryInput: new List<string> { "X" },
                    retriedIndicesInput: new List<int> { 1 });

                // Probe 3: two merges at indices {0, 2}
                AddProbe(probes, "two_merges",
                    mainInput: new List<string> { "a", "b", "c", "d" },
                    retryInput: new List<string> { "X", "Y" },
                    retriedIndicesInput: new List<int> { 0, 2 });

                // Probe 4: retry shorter than retriedIndices
                AddProbe(probes, "retry_shorter_than_ind",
                    mainInput: new List<string> { "a", "b", "c" },
                    retryInput: new List<string> { "X" },
                    retriedIndicesInput: new List<int> { 0, 1, 2 });

                // Probe 5: retriedIndices shorter than retry
                AddProbe(probes, "ind_shorter_than_retry",
                    mainInput: new List<string> { "a", "b", "c" },
                    retryInput: new List<string> { "X", "Y", "Z" },
                    retriedIndicesInput: new List<int> { 1 });

                // Probe 6: out-of-bounds index (high)
                AddProbe(probes, "out_of_bounds_high",
                    mainInput: new List<string> { "a", "b" },
                    retryInput: new List<string> { "X" },
                    retriedIndicesInput: new List<int> { 5 });

                // Probe 7: negative index
                AddProbe(probes, "out_of_bounds_negative",
                    mainInput: new List<string> { "a", "b" },
                    retryInput: new List<string> { "X" },
                    retriedIndicesInput: new List<int> { -1 });

                // Probe 8: all-slot merge
                AddProbe(probes, "all_slots",
                    mainInput: new List<string> { "a", "b", "c" },
                    retryInput: new List<string> { "X", "Y", "Z" },
                    retriedIndicesInput: new List<int> { 0, 1, 2 });

                // Probe 9: duplicate retriedIndices
                AddProbe(probes, "duplicate_indices",
                    mainInput: new List<string> { "a", "b", "c" },
                    retryInput: new List<string> { "X", "Y" },
                    retriedIndicesInput: new List<int> { 1, 1 });

                // Probe 10: JSON-shaped strings
                AddProbe(probes, "jsonish_strings",
                    mainInput: new List<string> {
                        @"{""ok"":1}",
                        "FAIL",
                        @"{""ok"":3}"
                    },
                    retryInput: new List<string> { @"{""ok"":2}" },
                    retriedIndicesInput: new List<int> { 1 });

                // Probe 11: empty main, empty retry, empty indices — full no-op
                AddProbe(probes, "empty_main_empty_retry",
                    mainInput: new List<string>(),
                    retryInput: new List<string>(),
                    retriedIndicesInput: new List<int>());

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string outPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"),
                                              "leafmergeretry_probes.json");
                File.WriteAllText(outPath, json);
                if (ed != null)
                {
                    ed.WriteMessage($"\nLEAFMERGERETRYDEMO: emitted {probes.Count} GridSplitHelper.MergeRetryResults probes to {outPath}");
                    ed.WriteMessage("\n  Invariants: I1 type/shape / I2 empty_retry / I3 single_merge / I4 two_merges / I5 retry_shorter / I6 ind_shorter / I7 oob_high / I8 oob_negative / I9 all_slots / I10 duplicate_indices / I11 jsonish_strings / I12 length-preserved / I13 off-index identity / I14 py-reimpl byte-exact.");
                }
            }
            catch (System.Exception ex)
            {
                ed?.WriteMessage($"\nLEAFMERGERETRYDEMO error: {ex.Message}");
            }
        }

        private static void AddProbe(
            List<object> probes,
            string name,
            List<string> mainInput,
            List<string> retryInput,
            List<int> retriedIndicesInput)
        {
            // Snapshot inputs BEFORE merge — invariants compare against post-merge state.
            var mainBefore = new List<string>(mainInput);
            var retryBefore = new List<string>(retryInput);
            var indicesBefore = new List<int>(retriedIndicesInput);

            // Apply merge into a fresh copy so we can capture both before/after states.
            var mainAfter = new List<string>(mainInput);

            GridSplitHelper.MergeRetryResults(mainAfter, retryInput, retriedIndicesInput);

            // mainResultsAfter is the mutated copy, so comparing it with mainResultsBefore shows
            // exactly which slots the merge touched.
            probes.Add(new
            {
                probe = name,
                input = name,
                mainResultsBefore = mainBefore,
                retryResults = retryBefore,
                retriedIndices = indicesBefore,
                mainResultsAfter = mainAfter,
            });
        }
    }
}
