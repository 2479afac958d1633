/*
 * Builds small sets of strings, combiner assignments and combiner positions, hands each set to
 * CombinerStringOptimizer.ComputeTotalDistance, and records the inputs with the returned total.
 * Each AddProbe call converts its array and dictionary literals into StringForOptimizer, List and
 * XY values and calls the optimizer once. It keeps the original literals for output. After all
 * eleven probes the list is written as indented JSON to leafcombinerdist_probes.json in TEMP. Any
 * exception stops the run before the write and is reported only through the editor.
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
    /// Demo command — runs CombinerStringOptimizer.ComputeTotalDistance
    /// across edge cases (empty assignments, missing position, Pythagorean
    /// 3-4-5, invalid string indices, completely empty input) and writes the
    /// inputs and totals to a JSON file in the TEMP folder.
    /// </summary>
    public class CombinerDistDemoCommand
    {
        [CommandMethod("LEAFCOMBINERDISTDEMO")]
        public void LeafCombinerDistDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc != null ? doc.Editor : null;
            try
            {
                var probes = new List<object>();

                // Each string row is { index, midpointX, midpointY }
                double[][] emptyStrings = new double[0][];
                // Its single row places string 0 at the origin, the same point every combiner
                // position in these probes uses, so the straight-line gap is 0.
                double[][] oneString = new double[][] { new double[] { 0, 0, 0 } };
                double[][] largeString = new double[][]
                {
                    new double[] { 0, 3, 4 }  // (0,0) to (3,4) — Pythagorean 3-4-5
                };
                double[][] twoStrings = new double[][]
                {
                    new double[] { 0, 3, 0 },  // (0,0) to (3,0)
                    new double[] { 1, 0, 4 },  // (0,0) to (0,4)
                };
                // The straight-line distances from the origin are 3, 4 and 10, the last being the
                // 6-8-10 triangle: √(36 + 64) = 10.
                double[][] threeStrings = new double[][]
                {
                    new double[] { 0, 3, 0 },
                    new double[] { 1, 0, 4 },
                    new double[] { 2, 6, 8 },
                };

                // Every probe puts its combiners at (0,0), so the string midpoints alone set the
                // geometry. Assignment keys are combiner ids and their values are string indices.
                // Positions are keyed by the same ids.
                AddProbe(probes, "empty_assignments",      emptyStrings, new Dictionary<int, int[]>(), new Dictionary<int, double[]>());
                // The assignment names strings 0 and 1 although the string list is empty, so both
                // indices refer to nothing.
                AddProbe(probes, "empty_strings_oob",      emptyStrings, new Dictionary<int, int[]>{{ 0, new[] { 0, 1 } }}, new Dictionary<int, double[]>{{ 0, new[] { 0.0, 0.0 } }});
                AddProbe(probes, "single_string_zero_dist", oneString,    new Dictionary<int, int[]>{{ 0, new[] { 0 } }}, new Dictionary<int, double[]>{{ 0, new[] { 0.0, 0.0 } }});
                AddProbe(probes, "single_string_3_4_5",    largeString,  new Dictionary<int, int[]>{{ 0, new[] { 0 } }}, new Dictionary<int, double[]>{{ 0, new[] { 0.0, 0.0 } }});
                // Combiner 1 has a string but no position entry, while combiner 0 has a position
                // but no strings.
                AddProbe(probes, "missing_position",       largeString,  new Dictionary<int, int[]>{{ 1, new[] { 0 } }}, new Dictionary<int, double[]>{{ 0, new[] { 0.0, 0.0 } }});
                // Indices -1 and 99 both fall outside the only string, whose index is 0.
                AddProbe(probes, "invalid_string_index",   largeString,  new Dictionary<int, int[]>{{ 0, new[] { -1, 99 } }}, new Dictionary<int, double[]>{{ 0, new[] { 0.0, 0.0 } }});
                AddProbe(probes, "multi_strings_one_cb",   threeStrings, new Dictionary<int, int[]>{{ 0, new[] { 0, 1, 2 } }}, new Dictionary<int, double[]>{{ 0, new[] { 0.0, 0.0 } }});
                AddProbe(probes, "multi_cbs",              twoStrings,   new Dictionary<int, int[]>{{ 0, new[] { 0 } }, { 1, new[] { 1 } }}, new Dictionary<int, double[]>{{ 0, new[] { 0.0, 0.0 } }, { 1, new[] { 0.0, 0.0 } }});
                // multi_cbs_one_missing — CB 0 placed, CB 1 has no position
                AddProbe(probes, "multi_cbs_one_missing",  twoStrings,   new Dictionary<int, int[]>{{ 0, new[] { 0 } }, { 1, new[] { 1 } }}, new Dictionary<int, double[]>{{ 0, new[] { 0.0, 0.0 } }});
                AddProbe(probes, "duplicate_string_index", largeString,  new Dictionary<int, int[]>{{ 0, new[] { 0, 0 } }}, new Dictionary<int, double[]>{{ 0, new[] { 0.0, 0.0 } }});
                // Two in-range indices (0, 1) are mixed with out-of-range ones (-1, 99) under one
                // combiner at the origin.
                AddProbe(probes, "mixed_valid_invalid",    twoStrings,   new Dictionary<int, int[]>{{ 0, new[] { 0, -1, 1, 99 } }}, new Dictionary<int, double[]>{{ 0, new[] { 0.0, 0.0 } }});

                var json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                var path = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafcombinerdist_probes.json");
                File.WriteAllText(path, json);

                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFCOMBINERDISTDEMO: emitted " + probes.Count + " CombinerStringOptimizer.ComputeTotalDistance probes to " + path);
                    ed.WriteMessage("\n  Invariants: I1 type / I2 empty-assign / I3 empty-strings-OOB / I4 zero-dist / I5 3-4-5 / I6 missing-pos / I7 invalid-si / I8 multi-strings / I9 multi-cbs / I10 multi-cbs-missing / I11 duplicate-si / I12 mixed-valid-invalid / I13 translation / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null) { ed.WriteMessage("\nLEAFCOMBINERDISTDEMO error: " + ex.Message); }
            }
        }

        private static void AddProbe(List<object> probes, string name,
            double[][] strings,
            Dictionary<int, int[]> assignments,
            Dictionary<int, double[]> positions)
        {
            var strForOpt = new List<StringForOptimizer>();
            foreach (var s in strings)
            {
                // The index comes from the row's first value, not from the row's place in the
                // array. The rows here number their strings 0, 1, 2 in order, so both agree. The
                // cast truncates the double toward zero.
                strForOpt.Add(new StringForOptimizer
                {
                    Index = (int)s[0],
                    Midpoint = new XY(s[1], s[2]),
                });
            }
            var assignDict = new Dictionary<int, List<int>>();
            foreach (var kvp in assignments)
            {
                // Each array is copied into a new List, so the optimizer gets lists separate from
                // the literal arrays kept for output.
                assignDict[kvp.Key] = new List<int>(kvp.Value);
            }
            var posDict = new Dictionary<int, XY>();
            foreach (var kvp in positions)
            {
                // Each position array must hold at least two values. A shorter one throws
                // IndexOutOfRangeException, which ends the whole command in its catch.
                posDict[kvp.Key] = new XY(kvp.Value[0], kvp.Value[1]);
            }
            double cs = CombinerStringOptimizer.ComputeTotalDistance(strForOpt, assignDict, posDict);

            // String-keyed copies of the inputs for JSON output.
            var assignLit = new Dictionary<string, int[]>();
            foreach (var kvp in assignments)
            {
                // Keys become their decimal text, so combiner 0 appears as "0" in the JSON object.
                assignLit[kvp.Key.ToString()] = kvp.Value;
            }
            var posLit = new Dictionary<string, double[]>();
            foreach (var kvp in positions)
            {
                posLit[kvp.Key.ToString()] = kvp.Value;
            }

            probes.Add(new
            {
                type = name,
                name = name,
                strings = strings,
                assignments = assignLit,
                positions = posLit,
                csTotalDist = cs,
            });
        }
    }
}
