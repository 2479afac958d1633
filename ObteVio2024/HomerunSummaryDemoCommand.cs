// Validation entry point: LEAFHRSUMMARYDEMO.
//
// Emits 11 homerun-summary probe outputs to $env:TEMP/leafhrsummary_probes.json.
// JSON array. Each probe:
//   { "name": "<probe id>",
//     "mode": "<probe id>",
//     "trunk_len_in": <double>,
//     "branch_len_in": <double>,
//     "circuit_len_in": <double>,
//     "trunk_count": <int>,
//     "branch_count": <int>,
//     "actual": "<SolutionMetrics.GetSummary() text>" }

using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;

namespace ObteVio
{
    public class HomerunSummaryDemoCommand
    {
        /// <summary>
        /// Runs every probe in a fixed order, so the JSON array lists them in that same order. The
        /// path is printed so another tool can read and compare the file.
        /// </summary>
        [CommandMethod("LEAFHRSUMMARYDEMO")]
        public void LeafHrSummaryDemoCommand()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            // With no active document, doc and ed are null; every ?. call then skips the message,
            // but the file is still written.
            var ed = doc?.Editor;
            try
            {
                var probes = new List<object>();

                // Zero lengths and zero counts show what the summary prints for an empty solution.
                AddProbe(probes, "zero",
                    trunkLenIn: 0, branchLenIn: 0, circuitLenIn: 0,
                    trunkCount: 0, branchCount: 0);

                AddProbe(probes, "all_one_ft",
                    trunkLenIn: 12, branchLenIn: 12, circuitLenIn: 12,
                    trunkCount: 1, branchCount: 1);

                AddProbe(probes, "trunk_only",
                    trunkLenIn: 1200, branchLenIn: 0, circuitLenIn: 1200,
                    trunkCount: 4, branchCount: 0);

                AddProbe(probes, "branch_only",
                    trunkLenIn: 0, branchLenIn: 600, circuitLenIn: 600,
                    trunkCount: 0, branchCount: 3);

                AddProbe(probes, "realistic",
                    trunkLenIn: 1200, branchLenIn: 600, circuitLenIn: 1800,
                    trunkCount: 3, branchCount: 5);

                AddProbe(probes, "fractional_half",
                    trunkLenIn: 6, branchLenIn: 6, circuitLenIn: 6,
                    trunkCount: 1, branchCount: 1);

                AddProbe(probes, "large",
                    trunkLenIn: 120000, branchLenIn: 60000, circuitLenIn: 180000,
                    trunkCount: 50, branchCount: 200);

                // The editor text links this case to 99.2, and 1190.3 / 12 = 99.19, just under
                // 99.2.
                AddProbe(probes, "round_up",
                    trunkLenIn: 1190.3, branchLenIn: 600, circuitLenIn: 1790.3,
                    trunkCount: 2, branchCount: 3);

                // 1194.7 / 12 = 99.56, the case the editor text links to 99.6.
                AddProbe(probes, "round_down",
                    trunkLenIn: 1194.7, branchLenIn: 0, circuitLenIn: 1194.7,
                    trunkCount: 3, branchCount: 0);

                // Lengths of only a few inches test how the smallest values come out in the
                // summary text.
                AddProbe(probes, "tiny",
                    trunkLenIn: 1.2, branchLenIn: 2.4, circuitLenIn: 3.6,
                    trunkCount: 1, branchCount: 2);

                AddProbe(probes, "many_segments",
                    trunkLenIn: 2400, branchLenIn: 1200, circuitLenIn: 3600,
                    trunkCount: 80, branchCount: 100);

                // Newtonsoft uses each anonymous object's property names, such as trunk_len_in, as
                // the JSON keys.
                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // If TEMP is not set, this returns null, Path.Combine throws, and the catch below
                // reports the error, so no file is written.
                string tempPath = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafhrsummary_probes.json");
                // Replaces any file left by an earlier run rather than adding to it.
                File.WriteAllText(tempPath, json);

                ed?.WriteMessage(
                    $"\nLEAFHRSUMMARYDEMO: emitted {probes.Count} SolutionMetrics.GetSummary probes to {tempPath}");
                // Lists labels only; the command itself checks none of these invariants.
                ed?.WriteMessage(
                    "\n  Invariants: I1 count / I2 zero / I3 all_one_ft / I4 trunk_only / I5 branch_only / I6 realistic / I7 fractional_half (0.5 ft) / I8 large / I9 round_up (99.2) / I10 round_down (99.6) / I11 tiny / I12 many_segments / I13 3-line structure / I14 py-reimpl byte-exact.");
            }
            catch (Exception ex)
            {
                // Any failure, whether while building probes or while writing the file, ends the
                // command here with only the message text shown.
                ed?.WriteMessage("\nLEAFHRSUMMARYDEMO error: " + ex.Message);
            }
        }

        /// <summary>
        /// Each call puts one element on the shared list, and the caller serializes that list once
        /// at the end.
        /// </summary>
        private static void AddProbe(
            List<object> probes,
            string name,
            double trunkLenIn,
            double branchLenIn,
            double circuitLenIn,
            int trunkCount,
            int branchCount)
        {
            // Only these five properties are set; any other SolutionMetrics member keeps its
            // default.
            var metrics = new SolutionMetrics
            {
                TotalTrunkLength = trunkLenIn,
                TotalBranchLength = branchLenIn,
                TotalCircuitLength = circuitLenIn,
                TrunkSegmentCount = trunkCount,
                BranchSegmentCount = branchCount,
            };
            string dotnetOut = metrics.GetSummary();
            // The inputs are copied next to the output, so each JSON record stands on its own.
            // name and mode hold the same id.
            probes.Add(new
            {
                name,
                mode = name,
                trunk_len_in = trunkLenIn,
                branch_len_in = branchLenIn,
                circuit_len_in = circuitLenIn,
                trunk_count = trunkCount,
                branch_count = branchCount,
                actual = dotnetOut,
            });
        }
    }
}
