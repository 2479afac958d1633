/*
 * Builds a fixed sequence of mount-site probes, runs each through
 * CombinerStringOptimizer.DeduplicateMountSites, and writes every input with its output to an
 * indented JSON file under TEMP. The command method owns one shared probe list and calls AddProbe
 * once per case, in source order. AddProbe turns each tuple list into MountSite objects, calls the
 * optimizer, and appends one anonymous record. The file is written only after all probes have run;
 * any exception skips the write and reports only its message to the editor, if there is one.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio.CombinerPlacement;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Demo command: emits JSON constraint probes for CombinerStringOptimizer.DeduplicateMountSites
    /// so an independent Python re-implementation can verify constraint satisfaction (post-process
    /// filter for the combiner-mount-site enumeration).
    /// </summary>
    public class DedupMountDemoCommand
    {
        [CommandMethod("LEAFDEDUPMOUNTDEMO")]
        public void LeafDedupMountDemoCommand()
        {
            // There may be no active document; every editor call below goes through ?. so the
            // probes are still written without one.
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc?.Editor;

            try
            {
                // The JSON array keeps the call order, so entries can be matched by position as
                // well as by name.
                var probes = new List<object>();

                AddProbe(probes, "null_list", null);
                // An empty list, unlike null_list, reaches the optimizer as a real list with no
                // sites.
                AddProbe(probes, "empty_list", new List<(double X, double Y, double EdgeToAisleDist)>());
                AddProbe(probes, "single_within_filter", new List<(double X, double Y, double EdgeToAisleDist)>
                {
                    (X: 0.0, Y: 0.0, EdgeToAisleDist: 50.0)
                });
                AddProbe(probes, "single_exceeds_filter", new List<(double X, double Y, double EdgeToAisleDist)>
                {
                    (X: 0.0, Y: 0.0, EdgeToAisleDist: 600.0)
                });
                // These sites are about 283 apart, since sqrt(200² + 200²) ≈ 282.8, far beyond the
                // 100 spacing used in radius_boundary_exact.
                AddProbe(probes, "two_far_apart", new List<(double X, double Y, double EdgeToAisleDist)>
                {
                    (X: 0.0, Y: 0.0, EdgeToAisleDist: 50.0),
                    (X: 200.0, Y: 200.0, EdgeToAisleDist: 50.0)
                });
                // These sites are about 70.7 apart, since sqrt(50² + 50²) ≈ 70.7. The next probe
                // keeps the same positions and swaps only which site has the smaller edge-to-aisle
                // distance.
                AddProbe(probes, "two_near_first_best", new List<(double X, double Y, double EdgeToAisleDist)>
                {
                    (X: 0.0, Y: 0.0, EdgeToAisleDist: 30.0),
                    (X: 50.0, Y: 50.0, EdgeToAisleDist: 90.0)
                });
                AddProbe(probes, "two_near_second_best", new List<(double X, double Y, double EdgeToAisleDist)>
                {
                    (X: 0.0, Y: 0.0, EdgeToAisleDist: 90.0),
                    (X: 50.0, Y: 50.0, EdgeToAisleDist: 30.0)
                });
                // The first two sites are about 14.1 apart. The third is about 127 from the first
                // and about 113 from the second.
                AddProbe(probes, "three_cluster_mixed", new List<(double X, double Y, double EdgeToAisleDist)>
                {
                    (X: 0.0, Y: 0.0, EdgeToAisleDist: 50.0),
                    (X: 10.0, Y: 10.0, EdgeToAisleDist: 20.0),
                    (X: 90.0, Y: 90.0, EdgeToAisleDist: 40.0)
                });
                // Neighbouring sites are 80 apart and the two ends are 160 apart, so the ends
                // relate only through the middle site. Edge distances fall along the chain: 60,
                // 30, 20.
                AddProbe(probes, "chain_with_update", new List<(double X, double Y, double EdgeToAisleDist)>
                {
                    (X: 0.0, Y: 0.0, EdgeToAisleDist: 60.0),
                    (X: 80.0, Y: 0.0, EdgeToAisleDist: 30.0),
                    (X: 160.0, Y: 0.0, EdgeToAisleDist: 20.0)
                });
                // The middle site has an edge-to-aisle distance above the 500 gate named in the
                // invariants message, so it should be dropped before clustering.
                AddProbe(probes, "mixed_filter_drop_absorbed", new List<(double X, double Y, double EdgeToAisleDist)>
                {
                    (X: 0.0, Y: 0.0, EdgeToAisleDist: 50.0),
                    (X: 20.0, Y: 20.0, EdgeToAisleDist: 600.0),
                    (X: 30.0, Y: 30.0, EdgeToAisleDist: 40.0)
                });
                // The sites are exactly 100 apart, to test whether the merge radius is inclusive.
                AddProbe(probes, "radius_boundary_exact", new List<(double X, double Y, double EdgeToAisleDist)>
                {
                    (X: 0.0, Y: 0.0, EdgeToAisleDist: 50.0),
                    (X: 100.0, Y: 0.0, EdgeToAisleDist: 40.0)
                });

                // This runs only after every AddProbe call has returned, so a throw from any probe
                // leaves no file.
                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // Path.Combine throws if TEMP is unset; the catch below reports that instead of
                // writing the file somewhere else.
                string outPath = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafdedupmount_probes.json");
                File.WriteAllText(outPath, json);

                ed?.WriteMessage($"\nLEAFDEDUPMOUNTDEMO: emitted {probes.Count} CombinerStringOptimizer.DeduplicateMountSites probes to {outPath}");
                ed?.WriteMessage("\n  Invariants: I1 type / I2 null_list / I3 empty_list / I4 single_within_filter / I5 single_exceeds_filter / I6 two_far_apart / I7 two_near_first_best / I8 two_near_second_best / I9 three_cluster_mixed / I10 chain_with_update / I11 mixed_filter_drop_absorbed / I12 radius_boundary_exact / I13 filter-gate Edge<=500 / I14 py-reimpl byte-exact.");
            }
            catch (Exception ex)
            {
                // Only ex.Message is printed; the stack trace is not shown.
                ed?.WriteMessage($"\nLEAFDEDUPMOUNTDEMO error: {ex.Message}");
            }
        }

        private static void AddProbe(
            List<object> probes,
            string name,
            List<(double X, double Y, double EdgeToAisleDist)> input)
        {
            // A null input list is passed to DeduplicateMountSites as null, not as an empty list,
            // and its input is written as JSON null.
            IReadOnlyList<MountSite> sitesInput = null;
            // Stays null for a null input, so the probe's input is serialized as JSON null.
            List<object> inputDto = null;
            if (input != null)
            {
                var sitesList = new List<MountSite>();
                inputDto = new List<object>();
                // Each tuple becomes a MountSite and a DTO in the same order, so the input JSON
                // matches the list passed to the optimizer.
                foreach (var t in input)
                {
                    sitesList.Add(new MountSite
                    {
                        X = t.X,
                        Y = t.Y,
                        EdgeToAisleDist = t.EdgeToAisleDist
                    });
                    inputDto.Add(new { x = t.X, y = t.Y, edgeToAisleDist = t.EdgeToAisleDist });
                }
                sitesInput = sitesList;
            }

            var outResults = CombinerStringOptimizer.DeduplicateMountSites(
                sitesInput);

            var outResultsDto = new List<object>();
            // The output is enumerated with no null check, so DeduplicateMountSites must return a
            // list for the null_list probe too; a throw ends the whole run in the catch.
            foreach (var s in outResults)
            {
                outResultsDto.Add(new { x = s.X, y = s.Y, edgeToAisleDist = s.EdgeToAisleDist });
            }

            // Both type and name hold the probe name, so either key identifies the entry.
            probes.Add(new
            {
                type = name,
                name = name,
                input = inputDto,
                outputCount = outResults.Count,
                outputResults = outResultsDto
            });
        }
    }
}
