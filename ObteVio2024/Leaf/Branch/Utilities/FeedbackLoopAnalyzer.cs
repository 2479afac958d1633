/*
 * Builds plain-text reports on feedback-loop runs stored as JSON files in one directory, where a
 * run is the set of files whose names carry the same timestamp after an "input_", "stitched_" or
 * "output_" prefix. AnalyzeTimestamp reads the run's input and each stitched piece, counts panels
 * with RegionCarvingSplitter, pairs each piece with its output by file-name suffix, and passes
 * outputs to StringingPatternAnalyzer before aggregating the metrics. GetAvailableTimestamps
 * derives run names from input files, and CompareTimestamps summarises several runs from their
 * output files alone. All methods are static and share no state, so they can be called in any
 * order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Leaf.Branch.Utilities
{
    /// <summary>
    /// Comprehensive analyzer for feedback loop data.
    /// Analyzes input, stitched (carved), and output JSON files to assess algorithm performance.
    /// </summary>
    public static class FeedbackLoopAnalyzer
    {
        /// <summary>
        /// Analyze feedback loop data for a given timestamp.
        /// </summary>
        /// <param name="timestamp">Timestamp identifier (e.g., "20260226_131420")</param>
        /// <param name="feedbackDir">Directory containing feedback files</param>
        /// <returns>Analysis report</returns>
        public static string AnalyzeTimestamp(string timestamp, string feedbackDir = @"C:\temp\feedback_loop")
        {
            var report = new StringBuilder();
            report.AppendLine($"=== Feedback Loop Analysis - {timestamp} ===\n");
            
            // Find files
            string inputFile = Directory.GetFiles(feedbackDir, $"input_{timestamp}.json").FirstOrDefault();
            // Pieces are numbered by sorted string order of their paths rather than numerically,
            // so a suffix of "_10" sorts before "_2".
            var stitchedFiles = Directory.GetFiles(feedbackDir, $"stitched_{timestamp}_*.json")
                .OrderBy(f => f).ToList();
            var outputFiles = Directory.GetFiles(feedbackDir, $"output_{timestamp}_*.json")
                .OrderBy(f => f).ToList();
            var finalFiles = Directory.GetFiles(feedbackDir, $"final_{timestamp}_*.json")
                .OrderBy(f => f).ToList();
            
            // A missing input file ends the report here, even when stitched or output files exist
            // for the timestamp.
            if (inputFile == null)
            {
                report.AppendLine($"ERROR: No input file found for timestamp {timestamp}");
                return report.ToString();
            }
            
            report.AppendLine($"## Original Input");
            string inputJson = File.ReadAllText(inputFile);
            // The panel count comes from the raw input JSON and is later compared by eye with each
            // piece's own count.
            int totalPanels = RegionCarvingSplitter.CountPanels(inputJson);
            report.AppendLine($"  Panels: {totalPanels}");
            report.AppendLine($"  Pieces after carving: {stitchedFiles.Count}");
            
            // Analyze each piece
            report.AppendLine($"\n## Carved Pieces Analysis");
            var pieceAnalyses = new List<PieceAnalysis>();
            
            // Pieces are paired with outputs by the file-name suffix shared after the
            // "stitched_" and "output_" prefixes.
            for (int i = 0; i < stitchedFiles.Count; i++)
            {
                string stitchedJson = File.ReadAllText(stitchedFiles[i]);
                // Swaps the prefix and keeps the rest of the name, so "stitched_T_3.json" looks
                // for "output_T_3.json", matched without regard to case.
                string expectedOutputName = "output_" + Path.GetFileName(stitchedFiles[i]).Substring("stitched_".Length);
                string outputPath = outputFiles.FirstOrDefault(f => string.Equals(Path.GetFileName(f), expectedOutputName, StringComparison.OrdinalIgnoreCase));
                // A piece with no matching output file keeps Succeeded false and is counted
                // as failed rather than skipped.
                string outputJson = outputPath != null ? File.ReadAllText(outputPath) : null;
                
                var pa = new PieceAnalysis
                {
                    Index = i,
                    StitchedPath = stitchedFiles[i],
                    OutputPath = outputPath,
                    PanelCount = RegionCarvingSplitter.CountPanels(stitchedJson)
                };
                
                if (outputJson != null)
                {
                    pa.StringingMetrics = StringingPatternAnalyzer.AnalyzeStringingPattern(outputJson);
                    // An output file whose analysis returns null also counts as a failure, the
                    // same as a piece with no output file.
                    pa.Succeeded = pa.StringingMetrics != null;
                }
                
                pieceAnalyses.Add(pa);
                
                report.AppendLine($"\nPiece {i}:");
                report.AppendLine($"  Panels: {pa.PanelCount}");
                if (pa.StringingMetrics != null)
                {
                    report.AppendLine($"  {pa.StringingMetrics.Summary()}");
                }
                else
                {
                    report.AppendLine($"  FAILED - No stringing solution found");
                }
            }
            
            // Overall statistics
            report.AppendLine($"\n## Overall Statistics");
            // Every piece lands in exactly one of these two counts, so they always add up to the
            // number of stitched files.
            int succeeded = pieceAnalyses.Count(p => p.Succeeded);
            int failed = pieceAnalyses.Count(p => !p.Succeeded);
            report.AppendLine($"  Succeeded: {succeeded}/{pieceAnalyses.Count}");
            report.AppendLine($"  Failed: {failed}/{pieceAnalyses.Count}");
            
            // Average throws on an empty sequence, so the aggregate section is skipped when no
            // piece succeeded.
            if (succeeded > 0)
            {
                var successful = pieceAnalyses.Where(p => p.Succeeded).Select(p => p.StringingMetrics).ToList();
                // This is a plain mean of per-piece ratios with no weighting by panel count:
                // ratios of 0.9 and 0.5 average to 70%, whatever the pieces' sizes.
                double avgHRatio = successful.Average(m => m.HorizontalRatio);
                double avgMaxRun = successful.Average(m => m.MaxVerticalRunLength);
                int totalVRuns = successful.Sum(m => m.TotalVerticalRuns);
                
                // The P1 format multiplies by 100 and keeps one decimal, so 0.7 prints as 70.0%
                // with culture-dependent spacing.
                report.AppendLine($"\n  Average Horizontal Ratio: {avgHRatio:P1}");
                report.AppendLine($"  Average Max Vertical Run: {avgMaxRun:F1}");
                report.AppendLine($"  Total Vertical Runs: {totalVRuns}");
                
                // Best and worst pieces
                var bestPiece = pieceAnalyses.Where(p => p.Succeeded)
                    .OrderByDescending(p => p.StringingMetrics.HorizontalRatio).First();
                // Both sorts are stable, so ties go to the lowest piece index, and with a single
                // successful piece best and worst name the same piece.
                var worstPiece = pieceAnalyses.Where(p => p.Succeeded)
                    .OrderBy(p => p.StringingMetrics.HorizontalRatio).First();
                
                report.AppendLine($"\n  Best Piece (highest H-ratio): Piece {bestPiece.Index} ({bestPiece.StringingMetrics.HorizontalRatio:P1})");
                report.AppendLine($"  Worst Piece (lowest H-ratio): Piece {worstPiece.Index} ({worstPiece.StringingMetrics.HorizontalRatio:P1})");
            }
            
            // Identify problems
            report.AppendLine($"\n## Recommendations");
            if (failed > 0)
            {
                report.AppendLine($"  - {failed} piece(s) failed - investigate complexity issues");
            }
            
            // The comparison is strict, so a piece at exactly 0.70 is not listed, and failed
            // pieces are excluded because they have no metrics.
            var lowPerf = pieceAnalyses.Where(p => p.Succeeded && p.StringingMetrics.HorizontalRatio < 0.70).ToList();
            if (lowPerf.Any())
            {
                report.AppendLine($"  - {lowPerf.Count} piece(s) have low horizontal ratio (<70%):");
                foreach (var p in lowPerf)
                {
                    report.AppendLine($"    * Piece {p.Index}: {p.StringingMetrics.HorizontalRatio:P1} (MaxVRun={p.StringingMetrics.MaxVerticalRunLength})");
                }
            }
            
            return report.ToString();
        }

        /// <summary>
        /// Per-piece record built once in the loop; OutputPath stays null when no matching output
        /// file was found.
        /// </summary>
        private class PieceAnalysis
        {
            public int Index { get; set; }
            public string StitchedPath { get; set; }
            public string OutputPath { get; set; }
            public int PanelCount { get; set; }
            public bool Succeeded { get; set; }
            public StringingPatternAnalyzer.StringingMetrics StringingMetrics { get; set; }
        }

        /// <summary>
        /// A missing directory yields an empty list instead of an exception, unlike the other entry
        /// points, which call Directory.GetFiles directly.
        /// </summary>
        public static List<string> GetAvailableTimestamps(string feedbackDir = @"C:\temp\feedback_loop")
        {
            if (!Directory.Exists(feedbackDir))
                return new List<string>();
            
            // Replace strips every occurrence of "input_" in the name, not only the prefix, and
            // the list is sorted in descending string order.
            return Directory.GetFiles(feedbackDir, "input_*.json")
                .Select(f => Path.GetFileNameWithoutExtension(f).Replace("input_", ""))
                .OrderByDescending(t => t)
                .ToList();
        }

        /// <summary>
        /// Runs are reported in the order given, so the trend compares the first and last entries
        /// of the list, not the earliest and latest times.
        /// </summary>
        public static string CompareTimestamps(List<string> timestamps, string feedbackDir = @"C:\temp\feedback_loop")
        {
            var report = new StringBuilder();
            report.AppendLine("=== Multi-Run Comparison ===\n");
            
            var summaries = new List<RunSummary>();
            foreach (var ts in timestamps)
            {
                // A timestamp with no output files returns null and is dropped without a row.
                var summary = AnalyzeTimestampForComparison(ts, feedbackDir);
                if (summary != null)
                    summaries.Add(summary);
            }
            
            if (summaries.Count == 0)
            {
                report.AppendLine("No runs found.");
                return report.ToString();
            }
            
            report.AppendLine("Run         | Pieces | Success | Avg H-Ratio | Avg MaxVRun | Total VRuns");
            report.AppendLine("------------|--------|---------|-------------|-------------|------------");
            
            foreach (var s in summaries)
            {
                string successRate = $"{s.SuccessCount}/{s.TotalPieces}";
                // The timestamp is cut to at most 11 characters to fit the first column, so runs
                // that differ only after that point look identical.
                string line = $"{s.Timestamp.Substring(0, Math.Min(11, s.Timestamp.Length))} | " +
                             $"{s.TotalPieces,6} | " +
                             $"{successRate,7} | " +
                             $"{s.AvgHorizontalRatio,10:P1} | " +
                             $"{s.AvgMaxVRun,11:F1} | " +
                             $"{s.TotalVRuns,11}";
                report.AppendLine(line);
            }
            
            if (summaries.Count >= 2)
            {
                report.AppendLine("\n## Trend (First → Last)");
                var first = summaries.First();
                var last = summaries.Last();
                
                // The comparison is strict, so an unchanged ratio is labelled DECLINED; a higher
                // horizontal ratio counts as better.
                report.AppendLine($"  H-Ratio: {first.AvgHorizontalRatio:P1} → {last.AvgHorizontalRatio:P1} " +
                    $"({(last.AvgHorizontalRatio > first.AvgHorizontalRatio ? "IMPROVED" : "DECLINED")})");
                // For vertical runs the sense is reversed: a lower average maximum run length is
                // labelled IMPROVED.
                report.AppendLine($"  MaxVRun: {first.AvgMaxVRun:F1} → {last.AvgMaxVRun:F1} " +
                    $"({(last.AvgMaxVRun < first.AvgMaxVRun ? "IMPROVED" : "DECLINED")})");
            }
            
            return report.ToString();
        }

        /// <summary>
        /// Unlike AnalyzeTimestamp, this needs neither an input nor stitched files, and it counts
        /// pieces as output files, so a piece with no output is not counted as a failure here.
        /// </summary>
        private static RunSummary AnalyzeTimestampForComparison(string timestamp, string feedbackDir)
        {
            var outputFiles = Directory.GetFiles(feedbackDir, $"output_{timestamp}_*.json").ToList();
            if (outputFiles.Count == 0)
                return null;
            
            var metrics = new List<StringingPatternAnalyzer.StringingMetrics>();
            foreach (var file in outputFiles)
            {
                var m = StringingPatternAnalyzer.AnalyzeStringingPattern(File.ReadAllText(file));
                if (m != null)
                    metrics.Add(m);
            }
            
            return new RunSummary
            {
                Timestamp = timestamp,
                TotalPieces = outputFiles.Count,
                SuccessCount = metrics.Count,
                AvgHorizontalRatio = metrics.Any() ? metrics.Average(m => m.HorizontalRatio) : 0,
                AvgMaxVRun = metrics.Any() ? metrics.Average(m => m.MaxVerticalRunLength) : 0,
                TotalVRuns = metrics.Sum(m => m.TotalVerticalRuns)
            };
        }

        /// <summary>
        /// One table row per run, filled only by AnalyzeTimestampForComparison.
        /// </summary>
        private class RunSummary
        {
            public string Timestamp { get; set; }
            public int TotalPieces { get; set; }
            public int SuccessCount { get; set; }
            public double AvgHorizontalRatio { get; set; }
            public double AvgMaxVRun { get; set; }
            public int TotalVRuns { get; set; }
        }
    }
}
