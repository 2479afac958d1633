/*
 * Builds small 0/1 panel grids, encodes each one as the Rows/Panels JSON the component search
 * reads, and records which components GridSplitter.FindConnectedComponents returns for it. The
 * grid helpers make int arrays, BuildGridJson turns them into JSON, and AddProbe runs the search
 * and sorts its output into a fixed order before storing it. Two cases pass raw strings instead of
 * built grids. All probes go into one list that is written to TEMP only after every probe has run.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Leaf.Branch.Utilities;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Dev-only probe command for Leaf.Branch.Utilities.GridSplitter.FindConnectedComponents —
    /// connected-component search over a panel grid.
    ///
    /// NO GUI — pure algorithm probe. The probes are written as JSON to the temp folder.
    /// </summary>
    public class ConnCompsDemoCommand
    {
        [CommandMethod("LEAFCONNCOMPSDEMO")]
        public void LeafConnCompsDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc != null ? doc.Editor : null;
            // Any exception from a probe or the write, including one the search might raise on the
            // raw string inputs, ends the run before the file exists.
            try
            {
                var probes = new List<object>();

                // Empty grid.
                AddProbe(probes, "empty", BuildGridJson(new int[,] { }));

                // Empty JSON object without rows.
                AddProbe(probes, "null_rows", "{}");

                // 1×1 single-cell grid.
                AddProbe(probes, "single_cell", BuildGridJson(new int[,] { { 1 } }));

                // 3×3 all-zero grid.
                AddProbe(probes, "all_zeros", BuildGridJson(new int[3, 3]));

                // 3×3 solid grid.
                AddProbe(probes, "solid_3x3", BuildGridJson(SolidGrid(3, 3)));

                // Two separate cells at (0,0) and (4,4).
                AddProbe(probes, "two_separate_components", BuildGridJson(WithCells(5, 5, new[] {
                    Tuple.Create(0, 0), Tuple.Create(4, 4),
                })));

                // Diagonal neighbours (0,0) and (1,1).
                AddProbe(probes, "diagonal_connection", BuildGridJson(WithCells(3, 3, new[] {
                    Tuple.Create(0, 0), Tuple.Create(1, 1),
                })));

                // Orthogonal neighbours (0,0) and (0,1).
                AddProbe(probes, "orthogonal_connection", BuildGridJson(WithCells(3, 3, new[] {
                    Tuple.Create(0, 0), Tuple.Create(0, 1),
                })));

                // Horizontal pair (0,0)-(0,1) + corner single (4,4) + vertical pair (2,2)-(3,2).
                AddProbe(probes, "three_components_mixed", BuildGridJson(WithCells(5, 5, new[] {
                    Tuple.Create(0, 0), Tuple.Create(0, 1),
                    Tuple.Create(4, 4),
                    Tuple.Create(2, 2), Tuple.Create(3, 2),
                })));

                // L-shaped component (vertical stem + horizontal base), 5 cells.
                AddProbe(probes, "L_shape_component", BuildGridJson(WithCells(3, 3, new[] {
                    Tuple.Create(0, 0), Tuple.Create(1, 0), Tuple.Create(2, 0),
                    Tuple.Create(2, 1), Tuple.Create(2, 2),
                })));

                // Invalid JSON input.
                AddProbe(probes, "invalid_json", "not json");

                string payloadJson = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string outPath = System.IO.Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafconncomps_probes.json");
                System.IO.File.WriteAllText(outPath, payloadJson);

                if (ed != null)
                {
                    ed.WriteMessage($"\nLEAFCONNCOMPSDEMO: emitted {probes.Count} GridSplitter.FindConnectedComponents probes to {outPath}");
                    ed.WriteMessage($"\n  Invariants: I1 type / I2 empty / I3 null_rows / I4 single_cell / I5 all_zeros / I6 solid_3x3 / I7 two_separate / I8 diagonal / I9 orthogonal / I10 three_mixed / I11 L_shape / I12 invalid_json / I13 cell_count_parity / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null) ed.WriteMessage("\nLEAFCONNCOMPSDEMO error: " + ex.Message);
            }
        }

        /// <summary>
        /// Emit one probe: compute the engine output, then serialize the
        /// components as lists of cells, each list sorted by row then column
        /// ascending, and the components sorted by their first cell.
        /// </summary>
        private static void AddProbe(List<object> probes, string name, string inputJson)
        {
            // Each component is a set of cell tuples; HashSet order is unspecified, so the output
            // is sorted below before it is stored.
            List<HashSet<Tuple<int, int>>> components = GridSplitter.FindConnectedComponents(inputJson);

            // Each list is sorted first so that its c[0] is its smallest cell, which the outer
            // sort then uses as the key; an empty component would sort as if that cell were (0,0).
            var cellListsSorted = new List<List<int[]>>();
            foreach (var c in components)
            {
                // For example, a set holding (0,1) and (0,0) becomes [[0,0],[0,1]].
                var list = c.Select(t => new[] { t.Item1, t.Item2 })
                    .OrderBy(a => a[0]).ThenBy(a => a[1]).ToList();
                cellListsSorted.Add(list);
            }

            // Sort by first-cell row then column for stable order across probes.
            cellListsSorted = cellListsSorted
                .OrderBy(c => c.Count > 0 ? c[0][0] : 0)
                .ThenBy(c => c.Count > 0 ? c[0][1] : 0)
                .ToList();

            probes.Add(new
            {
                name = name,
                tag = name,
                inputGridJson = inputJson,
                cellCount = components.Count,  // number of components
                components = cellListsSorted,
            });
        }

        // -------- Grid-construction helpers --------

        private static int[,] SolidGrid(int rows, int cols)
        {
            // Sets every cell to 1, so all rows*cols panels carry Code 1.
            var g = new int[rows, cols];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    g[r, c] = 1;
            return g;
        }

        private static int[,] WithCells(int rows, int cols, IEnumerable<Tuple<int, int>> cells)
        {
            // Cells not listed stay 0; listing a cell twice just sets it to 1 again, and a tuple
            // outside rows or cols throws IndexOutOfRangeException.
            var g = new int[rows, cols];
            foreach (var t in cells)
                g[t.Item1, t.Item2] = 1;
            return g;
        }

        /// <summary>
        /// Writes the JSON by hand, row by row; for the grid {{1}} the result is
        /// {"Rows":[{"Panels":[{"Code":1,"Id":"p0_0","Seq":0}]}]}.
        /// </summary>
        private static string BuildGridJson(int[,] grid)
        {
            int rows = grid.GetLength(0);
            int cols = grid.GetLength(1);
            var sb = new System.Text.StringBuilder();
            sb.Append("{\"Rows\":[");
            for (int r = 0; r < rows; r++)
            {
                // A comma goes before every row but the first, and the same rule applies to
                // panels, so the arrays have no trailing commas.
                if (r > 0) sb.Append(",");
                sb.Append("{\"Panels\":[");
                for (int c = 0; c < cols; c++)
                {
                    if (c > 0) sb.Append(",");
                    int code = grid[r, c];
                    sb.Append("{\"Code\":");
                    sb.Append(code);
                    // The Id is "p", then the row, "_" and the column; cell (2,3) gets "p2_3".
                    sb.Append(",\"Id\":\"p");
                    sb.Append(r); sb.Append("_"); sb.Append(c);
                    sb.Append("\",\"Seq\":");
                    // Cell (2,3) gets 2003; values stay distinct while there are at most 1000
                    // columns.
                    sb.Append(r * 1000 + c);  // unique seq per cell
                    sb.Append("}");
                }
                sb.Append("]}");
            }
            sb.Append("]}");
            return sb.ToString();
        }
    }
}
