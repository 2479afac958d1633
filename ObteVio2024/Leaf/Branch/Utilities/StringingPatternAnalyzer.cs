/*
 * Reads a result JSON, rebuilds each string's panel order from the grid's sequence numbers, and
 * measures how much of each string runs along rows versus down columns. AnalyzeStringingPattern
 * builds a cell-to-sequence map with BuildSeqGrid and splits the sequence numbers into consecutive
 * ranges using the string lengths. It passes each range to AnalyzeString and CountVerticalRuns and
 * sums the results. CompareResults and GenerateDetailedReport only format StringingMetrics built
 * this way into text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Leaf.Branch.Utilities
{
    /// <summary>
    /// Enhanced analysis tools for stringing pattern quality beyond binary pass/fail.
    /// Provides metrics and comparisons for wire routing optimization.
    /// </summary>
    public static class StringingPatternAnalyzer
    {
        /// <summary>
        /// Represents stringing pattern quality metrics
        /// </summary>
        public class StringingMetrics
        {
            public int TotalPanels { get; set; }
            public int TotalStrings { get; set; }
            public int HorizontalMoves { get; set; }
            public int VerticalMoves { get; set; }
            /// <summary>
            /// Share of horizontal moves among all counted moves, from 0 to 1. Diagonal moves add
            /// to both counts.
            /// </summary>
            public double HorizontalRatio { get; set; }
            /// <summary>
            /// Longest stretch of consecutive vertical or diagonal moves within any single string.
            /// </summary>
            public int MaxVerticalRunLength { get; set; }
            /// <summary>
            /// Sum of such stretches over all strings. A run never carries over from one string to
            /// the next.
            /// </summary>
            public int TotalVerticalRuns { get; set; }
            public List<StringInfo> Strings { get; set; } = new List<StringInfo>();

            /// <summary>
            /// The ratio uses the P1 format, a percentage with one decimal in the current culture.
            /// </summary>
            public string Summary()
            {
                return $"Panels: {TotalPanels}, Strings: {TotalStrings}, " +
                       $"H-moves: {HorizontalMoves}, V-moves: {VerticalMoves}, " +
                       $"H-ratio: {HorizontalRatio:P1}, MaxVRun: {MaxVerticalRunLength}, VRuns: {TotalVerticalRuns}";
            }
        }

        /// <summary>
        /// Per-string metrics
        /// </summary>
        public class StringInfo
        {
            /// <summary>
            /// 1-based position in the sequence_length list after unusable entries are dropped.
            /// </summary>
            public int StringIndex { get; set; }
            public int Length { get; set; }
            public int HorizontalMoves { get; set; }
            public int VerticalMoves { get; set; }
            public int MaxVerticalRunLength { get; set; }
            /// <summary>
            /// (row, column) cells in increasing sequence order.
            /// </summary>
            public List<Tuple<int, int>> Path { get; set; } = new List<Tuple<int, int>>();
        }

        /// <summary>
        /// Analyze stringing pattern from result JSON
        /// </summary>
        public static StringingMetrics AnalyzeStringingPattern(string resultJson)
        {
            // Any exception inside, such as malformed JSON, is caught and yields null, just as a
            // missing final_grid, Rows or sequence_length does.
            try
            {
                var root = JObject.Parse(resultJson);
                
                var finalGrid = root["data"]?["final_grid"];
                if (finalGrid == null)
                    return null;

                var rows = finalGrid["Rows"] as JArray;
                var sequenceLengths = root["data"]?["best_result"]?["info"]?["sequence_length"] as JArray;

                if (rows == null || sequenceLengths == null)
                    return null;

                var metrics = new StringingMetrics();
                var seqGrid = BuildSeqGrid(rows);

                // Count total panels
                metrics.TotalPanels = seqGrid.Values.Count(v => v > 0);

                // Get string lengths
                var lengths = new List<int>();
                foreach (var token in sequenceLengths)
                {
                    // Entries that do not parse, or are zero or negative, are skipped and do not
                    // advance the sequence counter.
                    if (int.TryParse(token.ToString(), out int len) && len > 0)
                        lengths.Add(len);
                }
                metrics.TotalStrings = lengths.Count;

                // Process each string
                int running = 1;
                // Sequence numbers start at 1 and each string takes the next len of them. Example:
                // lengths [3, 2] give string 1 the cells numbered 1 to 3 and string 2 the cells
                // numbered 4 and 5.
                for (int i = 0; i < lengths.Count; i++)
                {
                    int len = lengths[i];
                    var stringInfo = AnalyzeString(seqGrid, running, len);
                    stringInfo.StringIndex = i + 1;
                    metrics.Strings.Add(stringInfo);
                    
                    // Aggregate metrics
                    metrics.HorizontalMoves += stringInfo.HorizontalMoves;
                    metrics.VerticalMoves += stringInfo.VerticalMoves;
                    metrics.MaxVerticalRunLength = Math.Max(metrics.MaxVerticalRunLength, stringInfo.MaxVerticalRunLength);
                    running += len;
                }

                // Count vertical runs across all strings
                foreach (var stringInfo in metrics.Strings)
                {
                    metrics.TotalVerticalRuns += CountVerticalRuns(stringInfo.Path);
                }

                // Calculate ratios
                int totalMoves = metrics.HorizontalMoves + metrics.VerticalMoves;
                // Example: 1 horizontal and 3 vertical moves give 0.25. No moves at all give 0
                // instead of dividing by zero.
                metrics.HorizontalRatio = totalMoves > 0 ? (double)metrics.HorizontalMoves / totalMoves : 0;

                return metrics;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Selects the cells whose sequence number lies in [startSeq, startSeq + length) and orders
        /// them by number to form the path. Length records the requested count, so Path is shorter
        /// whenever numbers in the range have no cell.
        /// </summary>
        private static StringInfo AnalyzeString(Dictionary<Tuple<int, int>, int> grid, int startSeq, int length)
        {
            var info = new StringInfo { Length = length };
            var path = grid.Where(kv => kv.Value >= startSeq && kv.Value < startSeq + length)
                          .OrderBy(kv => kv.Value)
                          .Select(kv => kv.Key)
                          .ToList();
            
            info.Path = path;

            int currentVerticalRun = 0;
            
            // Analyze path
            for (int i = 1; i < path.Count; i++)
            {
                // Item1 is the row and Item2 the column, as BuildSeqGrid sets them. Example:
                // (0,0)→(1,0)→(2,0)→(2,1)→(3,1) gives V, V, H, V: three vertical moves, one
                // horizontal move and MaxVerticalRunLength 2.
                var prev = path[i - 1];
                var curr = path[i];
                
                int dRow = Math.Abs(curr.Item1 - prev.Item1);
                int dCol = Math.Abs(curr.Item2 - prev.Item2);
                
                // Pure horizontal move (left or right)
                if (dRow == 0 && dCol == 1)
                {
                    info.HorizontalMoves++;
                    currentVerticalRun = 0; // Break vertical run
                }
                // Pure vertical move (up or down)
                else if (dRow == 1 && dCol == 0)
                {
                    info.VerticalMoves++;
                    currentVerticalRun++;
                    info.MaxVerticalRunLength = Math.Max(info.MaxVerticalRunLength, currentVerticalRun);
                }
                // Diagonal move (up-right, down-right, up-left, down-left)
                else if (dRow == 1 && dCol == 1)
                {
                    // A diagonal step counts once in each total and also extends the current
                    // vertical run.
                    info.VerticalMoves++; // Count as vertical component
                    info.HorizontalMoves++; // Also counts as horizontal component
                    currentVerticalRun++;
                    info.MaxVerticalRunLength = Math.Max(info.MaxVerticalRunLength, currentVerticalRun);
                }
                else
                {
                    // A step of more than one cell counts in neither total.
                    currentVerticalRun = 0; // Non-adjacent move breaks run
                }
            }

            return info;
        }

        /// <summary>
        /// Counts maximal stretches of vertical or diagonal steps, classified the same way as in
        /// AnalyzeString. The example path above gives 2, and a path of fewer than two cells gives
        /// 0.
        /// </summary>
        private static int CountVerticalRuns(List<Tuple<int, int>> path)
        {
            int runCount = 0;
            bool inRun = false;

            for (int i = 1; i < path.Count; i++)
            {
                var prev = path[i - 1];
                var curr = path[i];
                
                int dRow = Math.Abs(curr.Item1 - prev.Item1);
                int dCol = Math.Abs(curr.Item2 - prev.Item2);
                
                bool isVertical = (dRow == 1 && dCol == 0) || (dRow == 1 && dCol == 1);
                
                if (isVertical && !inRun)
                {
                    runCount++;
                    inRun = true;
                }
                else if (!isVertical)
                {
                    inRun = false;
                }
            }

            return runCount;
        }

        /// <summary>
        /// Keys each cell by (row index, panel index within that row) and keeps only cells whose
        /// Seq is a positive integer. A row without a Panels array is skipped but still uses up its
        /// row index.
        /// </summary>
        private static Dictionary<Tuple<int, int>, int> BuildSeqGrid(JArray rows)
        {
            var grid = new Dictionary<Tuple<int, int>, int>();
            
            for (int r = 0; r < rows.Count; r++)
            {
                var panels = rows[r]?["Panels"] as JArray;
                if (panels == null) continue;
                
                for (int c = 0; c < panels.Count; c++)
                {
                    int seq = 0;
                    // A missing Seq becomes "0", and a failed parse leaves seq at 0, so either way
                    // the cell is left out.
                    int.TryParse(panels[c]?["Seq"]?.ToString() ?? "0", out seq);
                    if (seq > 0)
                    {
                        grid[Tuple.Create(r, c)] = seq;
                    }
                }
            }
            
            return grid;
        }

        /// <summary>
        /// Compare two stringing results and highlight improvements
        /// </summary>
        public static string CompareResults(StringingMetrics before, StringingMetrics after, 
                                           string beforeLabel = "Before", string afterLabel = "After")
        {
            // Both metrics must be non-null, because Summary is called on each directly.
            var sb = new StringBuilder();
            sb.AppendLine("=== Stringing Pattern Comparison ===");
            sb.AppendLine($"\n{beforeLabel}:");
            sb.AppendLine($"  {before.Summary()}");
            sb.AppendLine($"\n{afterLabel}:");
            sb.AppendLine($"  {after.Summary()}");
            
            sb.AppendLine($"\n=== Changes ===");
            
            // Horizontal ratio
            double hRatioChange = after.HorizontalRatio - before.HorizontalRatio;
            // On this line and the two below, only a strict improvement prints BETTER: a higher
            // ratio, or lower run figures. Equal values print WORSE.
            sb.AppendLine($"  Horizontal Ratio: {before.HorizontalRatio:P1} → {after.HorizontalRatio:P1} " +
                         $"({(hRatioChange > 0 ? "BETTER" : "WORSE")})");
            
            // Vertical run
            sb.AppendLine($"  Max Vertical Run: {before.MaxVerticalRunLength} → {after.MaxVerticalRunLength} " +
                         $"({(after.MaxVerticalRunLength < before.MaxVerticalRunLength ? "BETTER" : "WORSE")})");
            
            // Total vertical runs
            sb.AppendLine($"  Total V-Runs: {before.TotalVerticalRuns} → {after.TotalVerticalRuns} " +
                         $"({(after.TotalVerticalRuns < before.TotalVerticalRuns ? "BETTER" : "WORSE")})");
            
            return sb.ToString();
        }

        /// <summary>
        /// Generate detailed report for best result analysis
        /// </summary>
        public static string GenerateDetailedReport(StringingMetrics metrics, string label = "Result")
        {
            // metrics must be non-null, and its Strings list supplies the per-string lines in
            // index order.
            var sb = new StringBuilder();
            sb.AppendLine($"=== {label} - Detailed Analysis ===");
            sb.AppendLine($"\nOverall: {metrics.Summary()}");
            
            sb.AppendLine("\n=== Per-String Breakdown ===");
            foreach (var str in metrics.Strings)
            {
                // Uses the same formula as HorizontalRatio, giving 0 when a string has no counted
                // moves.
                double hRatio = (str.HorizontalMoves + str.VerticalMoves) > 0 
                    ? (double)str.HorizontalMoves / (str.HorizontalMoves + str.VerticalMoves) 
                    : 0;
                    
                sb.AppendLine($"String #{str.StringIndex}: Len={str.Length}, H={str.HorizontalMoves}, V={str.VerticalMoves}, " +
                             $"HRatio={hRatio:P1}, MaxVRun={str.MaxVerticalRunLength}");
            }
            
            // Identify problematic strings (high vertical movement)
            var problematic = metrics.Strings.Where(s => 
                (s.HorizontalMoves + s.VerticalMoves) > 0 && 
                (double)s.VerticalMoves / (s.HorizontalMoves + s.VerticalMoves) > 0.3
            ).ToList();
            
            // A string is listed when vertical moves, diagonals included, exceed 30% of its
            // counted moves, for example 3 of 4 (75%). A string with no counted moves is never
            // listed.
            if (problematic.Any())
            {
                sb.AppendLine("\n=== Problematic Strings (>30% vertical) ===");
                foreach (var str in problematic)
                {
                    sb.AppendLine($"String #{str.StringIndex}: {str.VerticalMoves} vertical moves out of " +
                                 $"{str.HorizontalMoves + str.VerticalMoves} total");
                }
            }
            
            return sb.ToString();
        }
    }
}
