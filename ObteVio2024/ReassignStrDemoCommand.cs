/*
 * Runs CombinerStringOptimizer.ReassignStrings on eleven small hand-built layouts and writes each
 * layout, with the method's results, to leafreassignstr_probes.json in the TEMP folder. The
 * command lists the cases. AddProbe turns flat coordinate and assignment data into the
 * StringForOptimizer list and the two dictionaries the method takes, calls it, and records the
 * inputs, the returned count and the assignments dictionary as it stands afterwards. The two
 * nested classes only carry per-box data into AddProbe. Probes run in order, so an exception in
 * any call stops the run before the file is written.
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
    /// Demo command — LEAFREASSIGNSTRDEMO. Emits 11
    /// .cs2py fixtures covering ReassignStrings:
    /// empty cbCount, empty strings, single-string clean assign,
    /// no-improvement no-op, ownership swap, cap-overflow fallback,
    /// perfect-balance no-op, rebalance fires forward, rebalance
    /// multi-starved backward, missing-position fall and second-pass-only.
    ///
    /// The C# signature takes (List&lt;StringForOptimizer&gt; strings,
    /// int cbCount, int maxPerCb, Dictionary&lt;int, List&lt;int&gt;&gt;
    /// assignments, Dictionary&lt;int, XY&gt; cbPositions) where the
    /// assignments Dictionary is the MUTATION TARGET (mutated in place).
    /// The py fixture mirrors with flat inputs + the post-call state
    /// emitted as flat post assignments.
    /// </summary>
    public class ReassignStrDemoCommand
    {
        [CommandMethod("LEAFREASSIGNSTRDEMO")]
        public void LeafReassignStrDemoCommand()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            // Null when no drawing is active; messages are then skipped but the probes still run.
            Editor ed = doc != null ? doc.Editor : null;

            try
            {
                // The order of the AddProbe calls below is the order of the entries in the JSON
                // array.
                var probes = new List<object>();

                // === Original invariant-test probes (11) ===
                // Use the (name, strCoords, cbCount, maxPerCb, positions, assignments)
                // signature so the python helper can reconstruct the
                // XY objects + Dictionary input.

                AddProbe(probes, "empty_cbcount",
                    new List<double[]>(),
                    0, 1, new List<CbXY>(), new List<CbStrings>());

                // One box at the origin that owns an empty list, and no strings at all.
                AddProbe(probes, "empty_strings",
                    new List<double[]>(),
                    1, 5, new List<CbXY> { new CbXY(0, 0, 0) },
                    new List<CbStrings> { new CbStrings(0, new int[0]) });

                // One string at (10, 10), about 14.1 units from the only box, which starts owning
                // nothing.
                AddProbe(probes, "single_string_assign",
                    new List<double[]> { new double[] { 10, 10 } },
                    1, 5, new List<CbXY> { new CbXY(0, 0, 0) },
                    new List<CbStrings> { new CbStrings(0, new int[0]) });

                // Each string already belongs to the box 5 units below it; the other box is about
                // 100.1 units away.
                AddProbe(probes, "already_correct_noop",
                    new List<double[]> { new double[] { 0, 5 }, new double[] { 100, 5 } },
                    2, 5,
                    new List<CbXY> { new CbXY(0, 0, 0), new CbXY(1, 100, 0) },
                    new List<CbStrings>
                    {
                        new CbStrings(0, new int[] { 0 }),
                        new CbStrings(1, new int[] { 1 }),
                    });

                // Same geometry as the previous probe with the owners exchanged: string 0 at (0,
                // 5) starts on box 1 at (100, 0), and string 1 starts on box 0.
                AddProbe(probes, "ownership_swap",
                    new List<double[]> { new double[] { 0, 5 }, new double[] { 100, 5 } },
                    2, 5,
                    new List<CbXY> { new CbXY(0, 0, 0), new CbXY(1, 100, 0) },
                    new List<CbStrings>
                    {
                        new CbStrings(0, new int[] { 1 }),
                        new CbStrings(1, new int[] { 0 }),
                    });

                // Three strings against two boxes that take one string each, so total capacity (2
                // × 1 = 2) is below the string count.
                AddProbe(probes, "cap_overflow_fallback",
                    new List<double[]>
                    {
                        new double[] { 0, 0 },
                        new double[] { 0, 1 },
                        new double[] { 0, 2 },
                    },
                    2, 1,
                    new List<CbXY> { new CbXY(0, 0, 0), new CbXY(1, 100, 0) },
                    new List<CbStrings>
                    {
                        new CbStrings(0, new int[0]),
                        new CbStrings(1, new int[0]),
                    });

                // Each box already owns the two strings lying 0 and 1 units from it, and each
                // holds 2 of a possible 5.
                AddProbe(probes, "perfect_balance_noop",
                    new List<double[]>
                    {
                        new double[] { 0, 0 },
                        new double[] { 0, 1 },
                        new double[] { 100, 0 },
                        new double[] { 100, 1 },
                    },
                    2, 5,
                    new List<CbXY> { new CbXY(0, 0, 0), new CbXY(1, 100, 0) },
                    new List<CbStrings>
                    {
                        new CbStrings(0, new int[] { 0, 1 }),
                        new CbStrings(1, new int[] { 2, 3 }),
                    });

                // All four strings lie on x = 0 next to box 0, box 1 is 100 units away, and
                // neither box owns anything at the start.
                AddProbe(probes, "rebalance_fires",
                    new List<double[]>
                    {
                        new double[] { 0, 0 },
                        new double[] { 0, 1 },
                        new double[] { 0, 2 },
                        new double[] { 0, 3 },
                    },
                    2, 5,
                    new List<CbXY> { new CbXY(0, 0, 0), new CbXY(1, 100, 0) },
                    new List<CbStrings>
                    {
                        new CbStrings(0, new int[0]),
                        new CbStrings(1, new int[0]),
                    });

                // Five strings sit next to box 0, with boxes 1 and 2 at 100 and 200 along x; all
                // three boxes start empty.
                AddProbe(probes, "rebalance_multi_starved",
                    new List<double[]>
                    {
                        new double[] { 0, 0 },
                        new double[] { 0, 1 },
                        new double[] { 0, 2 },
                        new double[] { 0, 3 },
                        new double[] { 0, 4 },
                    },
                    3, 5,
                    new List<CbXY>
                    {
                        new CbXY(0, 0, 0),
                        new CbXY(1, 100, 0),
                        new CbXY(2, 200, 0),
                    },
                    new List<CbStrings>
                    {
                        new CbStrings(0, new int[0]),
                        new CbStrings(1, new int[0]),
                        new CbStrings(2, new int[0]),
                    });

                // cbCount is 2 and both boxes appear in assignments, but only box 0 has a
                // position, at (50, 0); box 1 has no entry in cbPositions.
                AddProbe(probes, "missing_position_fall",
                    new List<double[]>
                    {
                        new double[] { 10, 0 },
                        new double[] { 20, 0 },
                        new double[] { 30, 0 },
                    },
                    2, 3,
                    new List<CbXY> { new CbXY(0, 50, 0) },
                    new List<CbStrings>
                    {
                        new CbStrings(0, new int[0]),
                        new CbStrings(1, new int[0]),
                    });

                // Three strings near box 0 with a cap of 2 per box: total capacity is 4, yet box 0
                // alone can take only two of them.
                AddProbe(probes, "second_pass_only",
                    new List<double[]>
                    {
                        new double[] { 0, 0 },
                        new double[] { 0, 1 },
                        new double[] { 0, 2 },
                    },
                    2, 2,
                    new List<CbXY> { new CbXY(0, 0, 0), new CbXY(1, 100, 0) },
                    new List<CbStrings>
                    {
                        new CbStrings(0, new int[0]),
                        new CbStrings(1, new int[0]),
                    });

                // Emit
                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // If TEMP is unset, Path.Combine throws on the null argument and the catch below
                // reports it; nothing is written.
                string outPath = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafreassignstr_probes.json");
                File.WriteAllText(outPath, json);

                if (ed != null)
                {
                    ed.WriteMessage(
                        "\nLEAFREASSIGNSTRDEMO: emitted "
                        + probes.Count + " CombinerStringOptimizer.ReassignStrings probes to " + outPath);
                    ed.WriteMessage(
                        "\n  Invariants: I1 count / I2-I12 per-probe / I13 coverage / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFREASSIGNSTRDEMO error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Build a probe entry. The C# API takes:
        ///   ReassignStrings(List&lt;StringForOptimizer&gt; strings,
        ///                   int cbCount, int maxPerCb,
        ///                   Dictionary&lt;int, List&lt;int&gt;&gt; assignments,
        ///                   Dictionary&lt;int, XY&gt; cbPositions)
        /// We construct the input lists/dictionaries HERE (cs side),
        /// pass them through, AND also emit the post-call state so the
        /// .cs2py fixture captures inputs + post state. The
        /// py helper takes flat per-string midpoints + flat CB
        /// positions + flat assignments and rebuilds the dicts.
        /// </summary>
        private static void AddProbe(
            List<object> probes,
            string name,
            List<double[]> strCoords,
            int cbCount,
            int maxPerCb,
            List<CbXY> positions,
            List<CbStrings> inputAssignments)
        {
            // Build strings list
            var strings = new List<StringForOptimizer>();
            // The strings list keeps strCoords order, so the i-th entry here matches the i-th
            // midpoint emitted below; only Midpoint is set.
            foreach (var sc in strCoords)
            {
                strings.Add(new StringForOptimizer
                {
                    Midpoint = new XY(sc[0], sc[1])
                });
            }

            // Build cbPositions dict
            var cbPositions = new Dictionary<int, XY>();
            foreach (var p in positions)
            {
                // Because this is an indexer assignment, a repeated box number keeps the last
                // position given.
                cbPositions[p.Cb] = new XY(p.X, p.Y);
            }

            // Build assignments dict
            var assignments = new Dictionary<int, List<int>>();
            foreach (var a in inputAssignments)
            {
                // The List constructor copies the array, so ReassignStrings mutates this list
                // while the CbStrings array keeps the pre-call state that is emitted as the input
                // assignments.
                assignments[a.Cb] = new List<int>(a.Strings);
            }

            // Invoke the C# method (mutates assignments in place + returns reassignedCount)
            int actualReassigned = CombinerStringOptimizer.ReassignStrings(
                strings, cbCount, maxPerCb, assignments, cbPositions);

            // Build output for the .cs2py fixture: emit flat string
            // midpoints + flat position list + flat input_assignments
            // (pre-call) + flat post_assignments + actual_reassigned
            // return value. The py compiler will pass flat args.
            var stringMidpoints = new List<object>();
            foreach (var sc in strCoords)
            {
                stringMidpoints.Add(new { x = sc[0], y = sc[1] });
            }

            var positionsList = new List<object>();
            foreach (var p in positions)
            {
                positionsList.Add(new { cb = p.Cb, x = p.X, y = p.Y });
            }

            var inputAssignmentsList = new List<object>();
            foreach (var a in inputAssignments)
            {
                inputAssignmentsList.Add(new { cb = a.Cb, strings = a.Strings });
            }

            // Reads the mutated dictionary back for boxes 0 to cbCount - 1 only. A box with no key
            // is written with an empty array, and any key outside that range is left out. ToArray
            // snapshots each list, and for cbCount 0 the result is empty.
            var postAssignmentsList = new List<object>();
            for (int i = 0; i < cbCount; i++)
            {
                postAssignmentsList.Add(new {
                    cb = i,
                    strings = assignments.ContainsKey(i) ? assignments[i].ToArray() : new int[0],
                });
            }

            // inputs holds the flat pre-call data, and outputs holds the returned count and the
            // post-call assignments.
            probes.Add(new {
                name = name,
                inputs = new {
                    strings = stringMidpoints,
                    cbCount = cbCount,
                    maxPerCb = maxPerCb,
                    positions = positionsList,
                    assignments = inputAssignmentsList,
                },
                outputs = new {
                    reassigned = actualReassigned,
                    post_assignments = postAssignmentsList,
                },
            });
        }

        /// <summary>
        /// Carries one box number and its coordinates; AddProbe turns each one into a cbPositions
        /// entry and a flat {cb, x, y} record.
        /// </summary>
        private sealed class CbXY
        {
            public int Cb;
            public double X;
            public double Y;
            public CbXY(int cb, double x, double y) { Cb = cb; X = x; Y = y; }
        }

        /// <summary>
        /// Carries one box number and the string indices it owns before the call; the array is
        /// copied into the assignments dictionary and emitted as-is.
        /// </summary>
        private sealed class CbStrings
        {
            public int Cb;
            public int[] Strings;
            public CbStrings(int cb, int[] strings) { Cb = cb; Strings = strings; }
        }
    }
}
