/*
 * Feeds a fixed list of small cell sets to three RegionCarvingSplitter checks: dead-end count,
 * quick stringability and strict stringability. One JSON record per set, holding the raw cells and
 * all three results, goes to leafstringability_probes.json in the TEMP directory. The shapes run
 * from empty and single cells through lines, an L, a plus, a T and filled rectangles to a ring
 * with its center missing. All records collect in one list that is serialized once at the end, so
 * an exception in any probe leaves no file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using Leaf.Branch.Utilities;

namespace ObteVio
{
    public class StringabilityDemoCommand
    {
        [CommandMethod("LEAFSTRINGABILITYDEMO")]
        public void LeafStringabilityDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc?.Editor;

            try
            {
                var probes = new List<object>();

                AddProbe(probes, "empty", new int[][] { });
                AddProbe(probes, "single", new int[][] { new int[] { 0, 0 } });
                AddProbe(probes, "pair_horiz", new int[][] { new int[] { 0, 0 }, new int[] { 0, 1 } });
                AddProbe(probes, "isolated_pair", new int[][] { new int[] { 0, 0 }, new int[] { 2, 2 } });
                AddProbe(probes, "l_shape_3", new int[][] { new int[] { 0, 0 }, new int[] { 0, 1 }, new int[] { 1, 1 } });
                AddProbe(probes, "straight_5", new int[][] {
                    new int[] { 0, 0 }, new int[] { 0, 1 }, new int[] { 0, 2 }, new int[] { 0, 3 }, new int[] { 0, 4 }
                });
                AddProbe(probes, "plus_sign", new int[][] {
                    new int[] { 1, 1 }, new int[] { 0, 1 }, new int[] { 2, 1 }, new int[] { 1, 0 }, new int[] { 1, 2 }
                });
                AddProbe(probes, "t_junction", new int[][] {
                    new int[] { 0, 0 }, new int[] { 0, 1 }, new int[] { 0, 2 }, new int[] { 1, 1 }, new int[] { 2, 1 }
                });
                AddProbe(probes, "square_2x2", new int[][] {
                    new int[] { 0, 0 }, new int[] { 0, 1 }, new int[] { 1, 0 }, new int[] { 1, 1 }
                });
                AddProbe(probes, "rectangle_2x3", new int[][] {
                    new int[] { 0, 0 }, new int[] { 0, 1 }, new int[] { 0, 2 },
                    new int[] { 1, 0 }, new int[] { 1, 1 }, new int[] { 1, 2 }
                });
                // The ring leaves out the center cell (1, 1), so the set has eight cells.
                AddProbe(probes, "donut_3x3", new int[][] {
                    new int[] { 0, 0 }, new int[] { 0, 1 }, new int[] { 0, 2 },
                    new int[] { 1, 0 },              new int[] { 1, 2 },
                    new int[] { 2, 0 }, new int[] { 2, 1 }, new int[] { 2, 2 }
                });

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // An unset TEMP makes Path.Combine throw, and the catch below reports it.
                string tempDir = Environment.GetEnvironmentVariable("TEMP");
                string outPath = Path.Combine(tempDir, "leafstringability_probes.json");
                File.WriteAllText(outPath, json);

                if (ed != null)
                {
                    ed.WriteMessage($"\nLEAFSTRINGABILITYDEMO: emitted {probes.Count} RegionCarvingSplitter stringability probes to {outPath}");
                    ed.WriteMessage("\n  Invariants: I1 type / I2 empty / I3 single / I4 pair_horiz / I5 isolated_pair / I6 l_shape_3 / I7 straight_5 / I8 plus_sign / I9 t_junction / I10 square_2x2 / I11 rectangle_2x3 / I12 donut_3x3 / I13 monotonicity (IsStringable => QuickCheck) / I14 py-reimpl byte-exact.");
                }
            }
            catch (System.Exception ex)
            {
                if (ed != null)
                {
                    ed.WriteMessage($"\nLEAFSTRINGABILITYDEMO error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// The first two values of each cell array become a tuple. Duplicate pairs collapse in the
        /// HashSet, but the JSON cells field keeps the array exactly as given. An array with fewer
        /// than two entries throws and ends the command through its catch.
        /// </summary>
        private static void AddProbe(List<object> probes, string name, int[][] cells)
        {
            var cellSet = new HashSet<Tuple<int, int>>();
            foreach (var c in cells)
            {
                cellSet.Add(Tuple.Create(c[0], c[1]));
            }

            int dEnds = RegionCarvingSplitter.CountDeadEnds(cellSet);
            bool quick = RegionCarvingSplitter.QuickStringabilityCheck(cellSet);
            // All three checks receive the same set instance.
            bool strict = RegionCarvingSplitter.IsStringable(cellSet, 10000);

            // kind repeats name, and cells is the original array rather than the deduplicated set.
            probes.Add(new
            {
                name = name,
                kind = name,
                cells = cells,
                d_ends = dEnds,
                quick = quick,
                strict = strict
            });
        }
    }
}
