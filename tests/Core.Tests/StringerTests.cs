using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ObteVio.Tests
{
    public class StringerTests
    {
        // The matrix as the plug-in hands it over: rows of panels padded with an empty border, one Id per panel.
        static string[][] Pad(string[] rows) =>
            new[] { new string('0', rows[0].Length) }.Concat(rows).Concat(new[] { new string('0', rows[0].Length) })
                .Select(r => ("0" + r + "0").ToCharArray().Select(ch => ch.ToString()).ToArray()).ToArray();

        static string Json(int length, string[][] grid) => new JObject
        {
            ["Dwgname"] = "t", ["Sequences"] = new JArray(length),
            ["Rows"] = new JArray(grid.Select((row, r) => new JObject { ["Panels"] = new JArray(row.Select((code, c) =>
                new JObject { ["Code"] = int.Parse(code), ["Id"] = code == "1" ? $"r{r}c{c}" : "", ["Seq"] = 0 })) })),
        }.ToString();

        /// <summary>Every panel gets one number 1..N, keeps its Id, and each string is a run of touching cells (diagonals count).</summary>
        static int[] Strings(string result, string[][] grid)
        {
            var rows = (JArray)JObject.Parse(result)["Rows"];
            var at = new (int r, int c)[grid.Sum(r => r.Count(x => x == "1")) + 1];
            for (int r = 0; r < grid.Length; r++)
                for (int c = 0; c < grid[r].Length; c++)
                {
                    var p = rows[r]["Panels"][c];
                    Assert.Equal(grid[r][c] == "1" ? $"r{r}c{c}" : "", (string)p["Id"]);
                    Assert.Equal(grid[r][c] == "1", (int)p["Seq"] > 0);
                    if ((int)p["Seq"] > 0) { Assert.Equal(default, at[(int)p["Seq"]]); at[(int)p["Seq"]] = (r, c); }
                }
            var lengths = JObject.Parse(result)["Sequences"].ToObject<int[]>();
            Assert.Equal(at.Length - 1, lengths.Sum());
            int seq = 1;
            foreach (var length in lengths)
                for (int end = seq + length - 1; seq < end + 1; seq++)
                    if (seq < end) Assert.Equal(1, Math.Max(Math.Abs(at[seq].r - at[seq + 1].r), Math.Abs(at[seq].c - at[seq + 1].c)));
            return lengths.OrderBy(x => x).ToArray();
        }

        [Fact]
        public void Run_numbers_a_layout_into_strings_of_the_wanted_length()
        {
            var grid = Pad(new[] { "11111", "11111", "11000" });
            Assert.Equal(new[] { 4, 4, 4 }, Strings(Stringer.RalreLio.run(Json(4, grid)), grid));
        }

        // The panel count splits into strings of n and n-1, else n-1 and n-2, with ceil(count/n) strings;
        // the input may also be a file path, and zig-zag suppression (vertical steps held back) still solves.
        [Theory]
        [InlineData(3, new[] { "1111", "1111" }, new[] { 2, 3, 3 }, false, false)]
        [InlineData(5, new[] { "1111", "1110" }, new[] { 3, 4 }, true, false)]
        [InlineData(4, new[] { "11111", "11111", "11000" }, new[] { 4, 4, 4 }, false, true)]
        public void Run_splits_the_panel_count_into_two_lengths(int length, string[] rows, int[] want, bool viaFile, bool suppressZigZag)
        {
            var grid = Pad(rows);
            var json = Json(length, grid);
            var path = viaFile ? Path.GetTempFileName() : null;
            if (viaFile) File.WriteAllText(path, json);
            try { Assert.Equal(want, Strings(Stringer.RalreLio.run(path ?? json, suppressZigZag), grid)); }
            finally { if (viaFile) File.Delete(path); }
        }

        [Fact]
        public void Run_without_a_solution_throws_with_the_metrics()
        {
            var ex = Assert.Throws<Exception>(() => Stringer.RalreLio.run(Json(2, Pad(new[] { "101" }))));
            Assert.Equal("No Solution Found", ex.Message);
            Assert.IsType<Stringer.PerformanceMetrics>(ex.Data["metrics"]);
        }

        // A junction move is kept for the next call: from the cell a west move reached, the next junction
        // does not go west again but takes its east branch, and only that one step.
        [Fact]
        public void WhereToNext_does_not_repeat_the_last_junction_move_from_the_cell_it_reached()
        {
            var step = typeof(Stringer.CommonValues).Assembly.GetType("Stringer.WhereToNext").GetMethod("whereToNext");
            int[,] Grid(params (int y, int x, int v)[] cells) { var g = new int[7, 7]; foreach (var c in cells) g[c.y, c.x] = c.v; return g; }
            var cv = new Stringer.CommonValues { xpos = 3, ypos = 3 };
            step.Invoke(null, new object[] { Grid((3, 1, 1), (3, 2, 1), (3, 3, 2), (2, 3, 1), (4, 3, 1)), 0, cv });
            Assert.Equal((2, 3), (cv.xpos, cv.ypos));
            step.Invoke(null, new object[] { Grid((3, 0, 1), (3, 1, 1), (3, 2, 2), (3, 3, 1), (3, 4, 1), (2, 2, 1), (1, 2, 1)), 0, cv });
            Assert.Equal((3, 3), (cv.xpos, cv.ypos));
        }
    }
}
