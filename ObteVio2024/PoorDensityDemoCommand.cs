using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Leaf.Branch.Utilities;

namespace ObteVio
{
    /// <summary>
    /// ColumnCarvingStrategy.HasPoorRowDensity conformance probe.
    /// </summary>
    /// <remarks>
    /// Run LEAFPOORDENSITYDEMO to write the probe inputs and results as JSON
    /// to the TEMP folder (leafpoordensity_probes.json).
    ///
    /// Every probe payload carries `name`, `pat`, `cells` (list of
    /// [row, col] pairs), `activeCount` (number of distinct cells) and
    /// `flags` (the bool returned by HasPoorRowDensity).
    /// </remarks>
    public class PoorDensityDemoCommand
    {
        [CommandMethod("LEAFPOORDENSITYDEMO")]
        public void LeafPoorDensityDemoCommand()
        {
            // MdiActiveDocument can be null when no drawing is open; the probes still run and the
            // file is still written.
            Document? doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            Editor? ed = doc != null ? doc.Editor : null;
            try
            {
                var probes = new List<object>();

                // Empty input.
                AddProbe(probes, "empty", new int[0][]);

                // Solid 7x7 block.
                AddProbe(probes, "below_50", SolidBlock(7, 7));

                // Solid 10x10 block.
                AddProbe(probes, "dense_10x10", SolidBlock(10, 10));

                // Solid 20 rows x 3 columns.
                AddProbe(probes, "tall_thin_20x3", SolidBlock(20, 3));

                // 10 rows in a box 20 wide, 5 cells per row.
                AddProbe(probes, "sparse_10x20", SparseRows(10, 20, 5));

                // 5 full rows of width 10 followed by 5 rows with only the
                // two edge cells.
                AddProbe(probes, "staircase_10x10", Staircase());

                // Solid 5 rows x 10 columns.
                AddProbe(probes, "at_50_5x10", SolidBlock(5, 10));

                // Solid 15 rows x 5 columns.
                AddProbe(probes, "tall_15x5", SolidBlock(15, 5));

                // Solid 5 rows x 15 columns.
                AddProbe(probes, "wide_5x15", SolidBlock(5, 15));

                // Single column of 50 rows.
                AddProbe(probes, "column_50x1", SolidBlock(50, 1));

                // Single row of 50 columns.
                AddProbe(probes, "row_1x50", SolidBlock(1, 50));

                string sJSON = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // If TEMP is unset, Path.Combine throws, and the catch reports the error.
                string sPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"),
                    "leafpoordensity_probes.json");
                File.WriteAllText(sPath, sJSON);
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFPOORDENSITYDEMO: emitted " + probes.Count
                        + " ColumnCarvingStrategy.HasPoorRowDensity probes to " + sPath);
                    ed.WriteMessage("\n  Invariants: I1 type / I2 empty / I3 below_50 / I4 dense_10x10 / I5 tall_thin_20x3 / I6 sparse_10x20 / I7 staircase_10x10 / I8 at_50_5x10 / I9 tall_15x5 / I10 wide_5x15 / I11 column_50x1 / I12 row_1x50 / I13 flag_consistency / I14 py-reimpl byte-exact.");
                }
            }
            catch (System.Exception ex)
            {
                // Errors are shown only when an editor exists.
                if (ed != null) ed.WriteMessage("\nLEAFPOORDENSITYDEMO error: " + ex.Message);
            }
        }

        /// <summary>
        /// Each cell must have at least two entries, as [row, col]. Duplicate cells collapse in the
        /// set, so activeCount can be smaller than cells.Length, while "cells" keeps the raw list
        /// including duplicates.
        /// </summary>
        private static void AddProbe(List<object> probes, string name,
            int[][] cells)
        {
            var probeCells = new HashSet<Tuple<int, int>>();
            foreach (var rc in cells)
            {
                probeCells.Add(Tuple.Create(rc[0], rc[1]));
            }
            var flags = ColumnCarvingStrategy.HasPoorRowDensity(probeCells);
            probes.Add(new
            {
                name = name,
                pat = name,
                cells = cells,
                activeCount = probeCells.Count,
                flags = flags
            });
        }

        /// <summary>All cells of a solid block of the given rows and
        /// columns.</summary>
        private static int[][] SolidBlock(int rows, int cols)
        {
            var cells = new List<int[]>();
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    cells.Add(new int[] { r, c });
                }
            }
            return cells.ToArray();
        }

        /// <summary>Rows of a box boxWidth wide with cellsPerRow cells per
        /// row: column 0, column boxWidth-1, plus cellsPerRow-2 evenly
        /// spaced inner columns.</summary>
        private static int[][] SparseRows(int rows, int boxWidth,
            int cellsPerRow)
        {
            // With a width or count below 1, no cells are produced, and this applies to every row.
            if (cellsPerRow < 1 || boxWidth < 1)
            {
                return new int[0][];
            }
            var cells = new List<int[]>();
            for (int r = 0; r < rows; r++)
            {
                // Two outer-edge columns per row.
                cells.Add(new int[] { r, 0 });
                if (cellsPerRow >= 2)
                {
                    cells.Add(new int[] { r, boxWidth - 1 });
                }
                // Remaining inner columns equally spaced through the
                // interior.
                int innerCount = cellsPerRow - 2;
                if (innerCount > 0)
                {
                    // Integer division spreads the inner columns out. For example, a width of 20
                    // with 3 inner columns gives a spacing of 20/4 = 5, so the columns are 5, 10
                    // and 15, plus 0 and 19, which makes 5 cells per row.
                    int spacing = boxWidth / (innerCount + 1);
                    if (spacing < 1)
                    {
                        spacing = 1;
                    }
                    for (int k = 1; k <= innerCount; k++)
                    {
                        int c = k * spacing;
                        // An inner column that reaches the last column is packed leftward from
                        // boxWidth-2 instead, so it does not coincide with the right edge.
                        // Overlaps can still occur, and AddProbe's set then collapses them.
                        if (c >= boxWidth - 1)
                        {
                            c = boxWidth - 2 - (innerCount - k);
                        }
                        cells.Add(new int[] { r, c });
                    }
                }
            }
            return cells.ToArray();
        }

        /// <summary>Staircase: 5 full rows of width 10, then 5 rows with
        /// cells only at columns 0 and 9.</summary>
        private static int[][] Staircase()
        {
            // Full rows have width 10, sparse rows only the two edges.
            var cells = new List<int[]>();
            // Only the values 10 and 2 are handled; any other width would add no cells for that
            // row.
            int[] structure = new int[] { 10, 10, 10, 10, 10, 2, 2, 2, 2, 2 };
            for (int i = 0; i < structure.Length; i++)
            {
                int width = structure[i];
                if (width == 10)
                {
                    for (int col = 0; col < 10; col++)
                    {
                        cells.Add(new int[] { i, col });
                    }
                }
                else if (width == 2)
                {
                    cells.Add(new int[] { i, 0 });
                    cells.Add(new int[] { i, 9 });
                }
            }
            return cells.ToArray();
        }
    }
}
