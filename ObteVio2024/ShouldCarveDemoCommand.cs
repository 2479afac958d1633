/*
 * Registers an AutoCAD command that builds panel grids as int arrays and serialises them to
 * Rows/Panels JSON. For each grid it records the carving decision and complexity from
 * ShapeComplexityCalculator.ShouldUseCarving, plus the panel count from CountPanels. Small helpers
 * build the grids: they fill a solid block, add one extra cell, lay a checkerboard, or zero a
 * capped series of regularly spaced cells. PunchHoles changes the array it receives, so each grid
 * is built fresh for its own probe. The probes, including an empty grid and a non-JSON string, are
 * written in a fixed order as indented JSON in the TEMP folder. Any exception ends the run with a
 * command-line message.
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
    /// LEAFSHOULDCARVEDEMO – emits a deterministic JSON battery of
    /// ShapeComplexityCalculator.ShouldUseCarving inputs and outputs, together
    /// with the complexity and panel count, to %TEMP%\leafshouldcarve_probes.json.
    /// </summary>
    public class ShouldCarveDemoCommand
    {
        [CommandMethod("LEAFSHOULDCARVEDEMO")]
        public void LeafShouldCarveDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // Without an active drawing ed is null, so only the file is produced.
            Editor ed = doc?.Editor;

            try
            {
                List<object> probes = new List<object>();

                // 1) Empty grid.
                AddProbe(probes, "empty", BuildGridJson(new int[0, 0]));

                // 2) Solid 5x5.
                AddProbe(probes, "solid_5x5", BuildGridJson(SolidGrid(5, 5)));

                // 3) Solid 5x5 with one center hole.
                AddProbe(probes, "tiny_hole_5x5", BuildGridJson(PunchHoles(SolidGrid(5, 5), new[] { Tuple.Create(2, 2) })));

                // 4) Solid 10x20 = 200 panels.
                AddProbe(probes, "medium_200_solid", BuildGridJson(SolidGrid(10, 20)));

                // 5) Checkerboard 20x20 = 200 panels.
                AddProbe(probes, "medium_200_gappy", BuildGridJson(Checkerboard(20, 20)));

                // 6) Solid 15x17 with 15 regular holes = 240 panels.
                AddProbe(probes, "magid_240_low_complexity", BuildGridJson(PunchHoles(SolidGrid(15, 17), RegularHoles(new[] { 2, 5, 8, 11 }, new[] { 2, 6, 10, 14 }, 15))));

                // 7) Solid 10x14 = 140 panels.
                AddProbe(probes, "boundary_140_low", BuildGridJson(SolidGrid(10, 14)));

                // 8) Solid 10x14 plus one extra cell = 141 panels.
                AddProbe(probes, "boundary_141_low", BuildGridJson(SolidGridPlusExtra(10, 14, 10, 0)));

                // 9) Solid 15x15 with 16 regular holes.
                AddProbe(probes, "just_below_035", BuildGridJson(PunchHoles(SolidGrid(15, 15), RegularHoles(new[] { 2, 5, 8, 11 }, new[] { 2, 5, 8, 11 }, 16))));

                // 10) Solid 15x15 with 19 regular holes.
                AddProbe(probes, "just_above_035", BuildGridJson(PunchHoles(SolidGrid(15, 15), RegularHoles(new[] { 2, 5, 8, 11, 13 }, new[] { 2, 5, 8, 11 }, 19))));

                // 11) Malformed JSON.
                AddProbe(probes, "invalid_json", "not json");

                // Serialisation happens only after every probe has run, so one throwing probe
                // leaves no file behind.
                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string savePath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafshouldcarve_probes.json");
                File.WriteAllText(savePath, json);
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFSHOULDCARVEDEMO: emitted " + probes.Count + " ShapeComplexityCalculator.ShouldUseCarving probes to " + savePath);
                    ed.WriteMessage("\n  Invariants: I1 type / I2 empty / I3 solid_5x5 / I4 tiny_hole_5x5 / I5 medium_200_solid / I6 medium_200_gappy / I7 magid_240_low / I8 boundary_140_low / I9 boundary_141_low / I10 just_below_035 / I11 just_above_035 / I12 invalid_json / I13 complexity-out parity / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null) ed.WriteMessage("\nLEAFSHOULDCARVEDEMO error: " + ex.Message);
            }
        }

        private static void AddProbe(List<object> probes, string name, string inputJson)
        {
            double complexity;
            // The decision and the complexity come from one call through the out parameter. The
            // panel count comes from a second, separate call on the same string.
            bool carve = ShapeComplexityCalculator.ShouldUseCarving(inputJson, out complexity);
            int panels = ShapeComplexityCalculator.CountPanels(inputJson);
            probes.Add(new { name = name, probe = name, input = inputJson, output_should_use_carving = carve, output_complexity = complexity, output_total_panels = panels });
        }

        /// <summary>
        /// Every cell is 1; SolidGrid(10, 20), for example, gives 200 ones.
        /// </summary>
        private static int[,] SolidGrid(int rows, int cols)
        {
            int[,] g = new int[rows, cols];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    g[r, c] = 1;
            return g;
        }

        private static int[,] SolidGridPlusExtra(int rows, int cols, int er, int ec)
        {
            // Grow the grid if the extra cell lies outside it.
            int R = Math.Max(rows, er + 1);
            // Example for (10, 14, 10, 0): R = max(10, 11) = 11 and C = max(14, 1) = 14. Rows 0–9
            // are filled with 140 ones, and row 10 holds only (10, 0), for 141 ones in all. The
            // other cells of row 10 stay 0 but are still written out as panels.
            int C = Math.Max(cols, ec + 1);
            int[,] g = new int[R, C];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    g[r, c] = 1;
            g[er, ec] = 1; // ensure the extra cell is set; no-op if already 1
            return g;
        }

        /// <summary>
        /// Cells whose row plus column is even get 1, so a 20×20 board holds 200 ones and no two
        /// ones share an edge.
        /// </summary>
        private static int[,] Checkerboard(int rows, int cols)
        {
            int[,] g = new int[rows, cols];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    g[r, c] = ((r + c) % 2 == 0) ? 1 : 0;
            return g;
        }

        /// <summary>
        /// Zeros the given cells in place and returns the same array. A hole outside the grid
        /// throws IndexOutOfRangeException, which the command's catch reports.
        /// </summary>
        private static int[,] PunchHoles(int[,] grid, IEnumerable<System.Tuple<int, int>> holes)
        {
            foreach (var h in holes) grid[h.Item1, h.Item2] = 0;
            return grid;
        }

        /// <summary>
        /// Pairs every r with every c, row by row, and stops once limit pairs are collected.
        /// Example: rows {2,5,8,11} × columns {2,6,10,14} give 16 pairs, and limit 15 drops only
        /// (11,14), so 255 − 15 leaves 240 ones. With five rows, four columns and limit 19, only
        /// (13,11) is dropped, leaving 225 − 19 = 206.
        /// </summary>
        private static IEnumerable<System.Tuple<int, int>> RegularHoles(int[] rs, int[] cs, int limit)
        {
            var list = new List<System.Tuple<int, int>>();
            foreach (int r in rs)
                foreach (int c in cs)
                {
                    list.Add(Tuple.Create(r, c));
                    if (list.Count >= limit) return list;
                }
            return list;
        }

        /// <summary>Serialises a row-major int grid into the Rows/Panels JSON
        /// shape read by ShapeComplexityCalculator.</summary>
        private static string BuildGridJson(int[,] grid)
        {
            // A 0 by 0 grid produces a Rows array with no entries.
            int rows = grid.GetLength(0);
            int cols = grid.GetLength(1);
            var sb = new System.Text.StringBuilder();
            sb.Append("{\"Rows\":[");
            for (int r = 0; r < rows; r++)
            {
                // A comma goes before every entry except the first, which keeps the output valid
                // JSON.
                if (r > 0) sb.Append(",");
                sb.Append("{\"Panels\":[");
                for (int c = 0; c < cols; c++)
                {
                    if (c > 0) sb.Append(",");
                    int code = grid[r, c];
                    sb.Append("{\"Code\":");
                    sb.Append(code);
                    sb.Append(",\"Id\":\"p");
                    sb.Append(r);
                    sb.Append("_");
                    sb.Append(c);
                    sb.Append("\",\"Seq\":");
                    // Seq is r × 1000 + c, so cell (2, 3) gets Seq 2003 and Id p2_3. The values
                    // stay distinct only while a row has fewer than 1000 columns.
                    sb.Append(r * 1000 + c);
                    sb.Append("}");
                }
                sb.Append("]}");
            }
            sb.Append("]}");
            return sb.ToString();
        }
    }
}
