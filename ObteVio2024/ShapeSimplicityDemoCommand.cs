/*
 * Registers an AutoCAD command that feeds a fixed set of small panel regions, given as (row,
 * column) tuples, to RegionCarvingSplitter.CalculateShapeSimplicity. Each name, region and score
 * is saved as indented JSON in the TEMP folder. Regions are built by hand or with the inclusive
 * rectangle helpers. They cover empty, single-cell, line, rectangle, L, T, plus, thin-strip and
 * disconnected shapes. AddProbe gives the calculator a set but writes out the original list, so
 * the JSON keeps the build order. An error at any step stops the run and is reported on the
 * command line when an editor exists.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Leaf.Branch.Utilities;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// LEAFSHAPESIMPLICITYDEMO – emits a deterministic JSON battery of
    /// RegionCarvingSplitter.CalculateShapeSimplicity inputs and outputs to
    /// %TEMP%\leafshapesimplicity_probes.json.
    /// </summary>
    public class ShapeSimplicityDemoCommand
    {
        [CommandMethod("LEAFSHAPESIMPLICITYDEMO")]
        public void LeafShapeSimplicityDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // ed is null without an active drawing; the probes are still computed and the file
            // still written.
            Editor ed = doc?.Editor;

            try
            {
                List<object> probes = new List<object>();

                AddProbe(probes, "empty_region", new List<System.Tuple<int, int>>());
                AddProbe(probes, "single_panel", new List<System.Tuple<int, int>> { Tuple.Create(0, 0) });
                AddProbe(probes, "two_panels_line", new List<System.Tuple<int, int>> { Tuple.Create(0, 0), Tuple.Create(0, 1) });
                AddProbe(probes, "perfect_2x2", BuildRect(0, 1, 0, 1));
                AddProbe(probes, "perfect_3x3", BuildRect(0, 2, 0, 2));
                // Removing (0, 2) from the 3×3 block leaves 8 cells.
                AddProbe(probes, "l_shape_3x3_no_corner", BuildRectExcept(0, 2, 0, 2, new List<Tuple<int, int>> { Tuple.Create(0, 2) }));
                AddProbe(probes, "long_thin_strip_1x10", BuildRect(0, 0, 0, 9));
                // A row of three cells at the top with a two-cell stem down column 1, for 5 cells
                // in all.
                AddProbe(probes, "t_shape_3_deadends", new List<System.Tuple<int, int>>
                {
                    Tuple.Create(0, 0), Tuple.Create(0, 1), Tuple.Create(0, 2),
                    Tuple.Create(1, 1),
                    Tuple.Create(2, 1)
                });
                // Nine cells: column 2 and row 2 crossing at (2, 2), with each arm two cells long.
                AddProbe(probes, "sparse_plus_5x5", new List<System.Tuple<int, int>>
                {
                    Tuple.Create(0, 2), Tuple.Create(1, 2),
                    Tuple.Create(2, 0), Tuple.Create(2, 1), Tuple.Create(2, 2), Tuple.Create(2, 3), Tuple.Create(2, 4),
                    Tuple.Create(3, 2), Tuple.Create(4, 2)
                });
                AddProbe(probes, "very_thin_strip_1x14", BuildRect(0, 0, 0, 13));
                // (0, 0) and (0, 2) share no edge because (0, 1) is absent.
                AddProbe(probes, "isolated_two_with_gap", new List<System.Tuple<int, int>> { Tuple.Create(0, 0), Tuple.Create(0, 2) });

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string savePath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafshapesimplicity_probes.json");
                File.WriteAllText(savePath, json);
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFSHAPESIMPLICITYDEMO: emitted " + probes.Count + " RegionCarvingSplitter.CalculateShapeSimplicity probes to " + savePath);
                    ed.WriteMessage("\n  Invariants: I1 numeric / I2 empty_region / I3 single_panel / I4 two_panels_line / I5 perfect_2x2 / I6 perfect_3x3 / I7 l_shape_3x3 / I8 long_thin_1x10 / I9 t_shape_3_deadends / I10 sparse_plus_5x5 / I11 very_thin_1x14 / I12 isolated_two / I13 range[0,1] / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null) ed.WriteMessage("\nLEAFSHAPESIMPLICITYDEMO error: " + ex.Message);
            }
        }

        private static void AddProbe(List<object> probes, string name, List<System.Tuple<int, int>> region)
        {
            // Tuple<int,int> compares by value, so the set holds each cell once even if the list
            // repeats one.
            var set = new HashSet<System.Tuple<int, int>>(region);
            double val = RegionCarvingSplitter.CalculateShapeSimplicity(set);
            // Serialise region as a list of [row, col] pairs for deterministic JSON.
            var regionOut = new List<int[]>();
            // Iterating the list rather than the set keeps the order in which the region was
            // built.
            foreach (var t in region) regionOut.Add(new[] { t.Item1, t.Item2 });
            probes.Add(new { name = name, probe = name, region = regionOut, output = val });
        }

        /// <summary>
        /// Bounds are inclusive at both ends. BuildRect(0, 1, 0, 1) yields (0,0), (0,1), (1,0),
        /// (1,1). A start above its end yields an empty list.
        /// </summary>
        private static List<System.Tuple<int, int>> BuildRect(int r0, int r1, int c0, int c1)
        {
            var list = new List<System.Tuple<int, int>>();
            for (int r = r0; r <= r1; r++)
                for (int c = c0; c <= c1; c++)
                    list.Add(Tuple.Create(r, c));
            return list;
        }

        /// <summary>
        /// Walks the rectangle row by row like BuildRect but skips any cell in exclude. Excluded
        /// cells that lie outside the rectangle have no effect.
        /// </summary>
        private static List<System.Tuple<int, int>> BuildRectExcept(int r0, int r1, int c0, int c1, List<System.Tuple<int, int>> exclude)
        {
            var ex = new HashSet<System.Tuple<int, int>>(exclude);
            var list = new List<System.Tuple<int, int>>();
            for (int r = r0; r <= r1; r++)
                for (int c = c0; c <= c1; c++)
                {
                    var t = Tuple.Create(r, c);
                    if (!ex.Contains(t)) list.Add(t);
                }
            return list;
        }
    }
}
