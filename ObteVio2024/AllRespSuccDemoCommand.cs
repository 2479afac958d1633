using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Leaf.Branch.Utilities;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Dev / brownfield-validation command parallel to the other demo
    /// commands that emits a deterministic JSON file of
    /// Leaf.Branch.Utilities.GridSplitHelper.{AllResponsesSuccessful,
    /// GetFailedOriginalIndices} given a (responses, splitMapping)
    /// grid with coverage across
    ///   (A) empty responses and empty mapping;
    ///   (B) single and two pieces (each mapped to a different orig) x
    ///       {all-succ, one-fail};
    ///   (C) composite mapping (one piece spanning multiple orig)
    ///       x {all-succ, one-fail};
    ///   (D) split_mapping entry pointing to a nonexistent response slot
    ///       (orig_idx >= split_responses.Count);
    ///   (E) mixed array (non-empty + null + non-empty);
    ///   (F) all-fail grid (null + null).
    /// Writes to the TEMP folder only.
    /// </summary>
    public class AllRespSuccDemoCommand
    {
        [CommandMethod("LEAFALLRESPSUCCDEMO")]
        public void LeafAllRespSuccDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc?.Editor;
            try
            {
                var probes = new List<object>();

                // Non-empty stand-in for a successful per-island JSON response.
                var nonEmptyResponse = @"{""data"":{""final_grid"":{},""best_result"":{},""total_valid_solutions"":5}}";

                // (A) Empty list, empty mapping.
                AddProbe(probes, "empty_empty",
                    new List<string>(),
                    new List<List<int>>());

                // (A') One non-empty response with an empty mapping.
                AddProbe(probes, "empty_mapping",
                    new List<string> { nonEmptyResponse },
                    new List<List<int>>());

                // (B) Single piece, success.
                AddProbe(probes, "single_success",
                    new List<string> { nonEmptyResponse },
                    new List<List<int>> { new List<int> { 0 } });

                // (B') Single response null.
                AddProbe(probes, "single_failure",
                    new List<string> { null },
                    new List<List<int>> { new List<int> { 0 } });

                // (B'') Two pieces, both succ.
                AddProbe(probes, "two_pieces_all_succ",
                    new List<string> { nonEmptyResponse, nonEmptyResponse },
                    new List<List<int>> { new List<int> { 0 }, new List<int> { 1 } });

                // (B''') Two pieces, second null.
                AddProbe(probes, "two_pieces_one_fail",
                    new List<string> { nonEmptyResponse, null },
                    new List<List<int>> { new List<int> { 0 }, new List<int> { 1 } });

                // (C) One piece spanning two origs, both succ.
                AddProbe(probes, "composite_all_succ",
                    new List<string> { nonEmptyResponse, nonEmptyResponse },
                    new List<List<int>> { new List<int> { 0, 1 } });

                // (C') One piece spanning two origs, second response null.
                AddProbe(probes, "composite_one_fail",
                    new List<string> { nonEmptyResponse, null },
                    new List<List<int>> { new List<int> { 0, 1 } });

                // (D) Mapping references an out-of-range response slot.
                AddProbe(probes, "index_out_of_range",
                    new List<string> { nonEmptyResponse },
                    new List<List<int>> { new List<int> { 0, 1 } });

                // (E) Mixed: non-empty + null + non-empty, three distinct orig slots.
                AddProbe(probes, "mixed_three_origs",
                    new List<string> { nonEmptyResponse, null, nonEmptyResponse },
                    new List<List<int>> { new List<int> { 0 }, new List<int> { 1 }, new List<int> { 2 } });

                // (F) All null.
                AddProbe(probes, "all_fail_composite",
                    new List<string> { null, null },
                    new List<List<int>> { new List<int> { 0, 1 } });

                var json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                var outPath = Path.Combine(System.Environment.GetEnvironmentVariable("TEMP"), "leafallrespsucc_probes.json");
                File.WriteAllText(outPath, json);

                ed?.WriteMessage($"\nLEAFALLRESPSUCCDEMO: emitted {probes.Count} GridSplitHelper.{{AllResponsesSuccessful, GetFailedOriginalIndices}} probes to {outPath}");
                ed?.WriteMessage("\n  Invariants: I1 type / I2 empty_empty / I3 empty_mapping / I4 single_succ / I5 single_fail / I6-I7 two_pieces / I8-I9 composite / I10 OOR_short_circuit / I11 mixed / I12 composition (AllSucc<=>Failed empty) / I13 monotonic / I14 py-reimpl byte-exact.");
            }
            catch (System.Exception ex)
            {
                ed?.WriteMessage($"\nLEAFALLRESPSUCCDEMO error: {ex.Message}");
            }
        }

        /// <summary>
        /// Adds one deterministic probe using the exact C# GridSplitHelper calls under test.
        /// </summary>
        private static void AddProbe(
            List<object> probes,
            string name,
            List<string> responses,
            List<List<int>> splitMapping)
        {
            // Whatever the library returns here is recorded as the expected value. The reference
            // must reproduce it, not the other way round.
            bool allSucc = GridSplitHelper.AllResponsesSuccessful(responses, splitMapping);
            List<int> failed = GridSplitHelper.GetFailedOriginalIndices(responses, splitMapping);

            probes.Add(new
            {
                name,
                split_responses = responses,  // the response list passed to the helper
                responses,
                split_mapping = splitMapping,
                expected_all_successful = allSucc,
                expected_failed_indices = failed,
            });
        }
    }
}
