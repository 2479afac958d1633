using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Leaf.Branch.Utilities
{
    /// <summary>
    /// Splits panel grids that are too large for the cloud stringer into pieces (GridSplitter cuts
    /// that keep every piece stringable) and stitches the pieces' answers back into one answer per
    /// original grid. Pieces keep the full grid frame (cells outside a piece are blank), so piece
    /// answers share the original row/column indices. (Written for the build: HeadlessPipeline and
    /// CloudStringerClient use it and no file defines it. Partial, so the other members the
    /// command code calls can sit beside these.)
    /// </summary>
    public static partial class GridSplitHelper
    {
        /// <summary>Most rows or columns (after trimming empty edges) the cloud stringer accepts.</summary>
        public const int MaxDimensionThreshold = 30;

        /// <summary>Which pieces came from which input grid: PieceIndices[i] lists the pieces of input i.</summary>
        public sealed class ExtendedSplitMapping
        {
            public List<List<int>> PieceIndices { get; set; } = new List<List<int>>();
        }

        /// <summary>
        /// Splits each grid until every piece is within <see cref="MaxDimensionThreshold"/> or
        /// maxDepth halvings were made (a grid that cannot be cut further is sent as it is). A
        /// null or empty input gets no pieces. maxJogs is passed to GridSplitter (-1 = automatic).
        /// </summary>
        public static List<string> PrepareForApiWithDepth(List<string> jsonList, out ExtendedSplitMapping mapping, int maxDepth, int maxJogs)
        {
            mapping = new ExtendedSplitMapping();
            var pieces = new List<string>();
            foreach (string json in jsonList ?? new List<string>())
            {
                var pieceIndices = new List<int>();
                if (!string.IsNullOrEmpty(json))
                    foreach (string piece in Split(json, maxDepth, maxJogs))
                    {
                        pieceIndices.Add(pieces.Count);
                        pieces.Add(piece);
                    }
                mapping.PieceIndices.Add(pieceIndices);
            }
            return pieces;
        }

        private static IEnumerable<string> Split(string json, int depthLeft, int maxJogs)
        {
            var (rows, cols) = TrimmedSize(json);
            if (depthLeft <= 0 || (rows <= MaxDimensionThreshold && cols <= MaxDimensionThreshold))
                return new[] { json };
            string a, b;
            bool ok = GridSplitter.SplitJson(json, out a, out b, maxJogs);
            if (!ok && cols > MaxDimensionThreshold) ok = GridSplitter.ForceVerticalSplit(json, out a, out b, MaxDimensionThreshold);
            if (!ok && rows > MaxDimensionThreshold) ok = GridSplitter.ForceHorizontalSplit(json, out a, out b, MaxDimensionThreshold);
            if (!ok || a == null || b == null)
            {
                LogMessage?.Invoke($"\nGrid of {rows} x {cols} panels could not be split further; it is sent as it is.");
                return new[] { json };
            }
            return Split(a, depthLeft - 1, maxJogs).Concat(Split(b, depthLeft - 1, maxJogs));
        }

        /// <summary>
        /// One answer per input grid, built from its pieces' answers in piece order: visited paths
        /// and string lengths are appended, final-grid cells are merged with the pieces' sequence
        /// numbers moved past the earlier pieces'. An input with no pieces, or with a piece whose
        /// answer is missing or unreadable, gets "".
        /// </summary>
        public static List<string> RestitchResponses(List<string> responses, ExtendedSplitMapping mapping)
        {
            var result = new List<string>();
            if (mapping == null) return result;
            foreach (List<int> pieceIndices in mapping.PieceIndices)
            {
                var parsed = new List<JObject>();
                foreach (int p in pieceIndices ?? new List<int>())
                {
                    JObject o = responses != null && p >= 0 && p < responses.Count ? TryParse(responses[p]) : null;
                    if (o == null) { parsed = null; break; }
                    parsed.Add(o);
                }
                result.Add(parsed == null || parsed.Count == 0 ? "" : Stitch(parsed).ToString());
            }
            return result;
        }

        private static JObject Stitch(List<JObject> parts)
        {
            if (parts.Count == 1) return parts[0];
            var merged = (JObject)parts[0].DeepClone();
            // Marks the answer as stitched from several pieces (IsStitchedResponse).
            if (merged["data"] is JObject mergedData) mergedData[StitchedPiecesKey] = parts.Count;
            var info = merged.SelectToken("data.best_result.info") as JObject;
            var path = info?["visited_path"] as JArray;
            var lengths = info?["sequence_length"] as JArray;
            var grid = merged.SelectToken("data.final_grid.Rows") as JArray;
            int seqOffset = MaxSeq(grid);
            for (int k = 1; k < parts.Count; k++)
            {
                var pInfo = parts[k].SelectToken("data.best_result.info") as JObject;
                if (path != null && pInfo?["visited_path"] is JArray pp) foreach (var cell in pp) path.Add(cell.DeepClone());
                if (lengths != null && pInfo?["sequence_length"] is JArray pl) foreach (var l in pl) lengths.Add(l.DeepClone());
                var pGrid = parts[k].SelectToken("data.final_grid.Rows") as JArray;
                if (grid != null && pGrid != null)
                {
                    for (int r = 0; r < Math.Min(grid.Count, pGrid.Count); r++)
                    {
                        var row = grid[r]?["Panels"] as JArray;
                        var pRow = pGrid[r]?["Panels"] as JArray;
                        if (row == null || pRow == null) continue;
                        for (int c = 0; c < Math.Min(row.Count, pRow.Count); c++)
                        {
                            if (!(pRow[c] is JObject pCell) || (pCell["Seq"]?.Value<int>() ?? 0) <= 0) continue;
                            var cell = (JObject)pCell.DeepClone();
                            cell["Seq"] = pCell["Seq"].Value<int>() + seqOffset;
                            row[c] = cell;
                        }
                    }
                    seqOffset = Math.Max(seqOffset, MaxSeq(grid));
                }
            }
            return merged;
        }

        private static int MaxSeq(JArray rows)
        {
            int max = 0;
            if (rows == null) return 0;
            foreach (var row in rows)
                if (row?["Panels"] is JArray panels)
                    foreach (var cell in panels)
                        if (cell is JObject o) max = Math.Max(max, o["Seq"]?.Value<int>() ?? 0);
            return max;
        }

        private static JObject TryParse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try { return JObject.Parse(json); } catch { return null; }
        }

        /// <summary>Rows and columns between the first and last that hold a panel (Code 1).</summary>
        private static (int rows, int cols) TrimmedSize(string gridJson)
        {
            JObject o = TryParse(gridJson);
            if (!(o?["Rows"] is JArray rows)) return (0, 0);
            int minR = int.MaxValue, maxR = -1, minC = int.MaxValue, maxC = -1;
            for (int r = 0; r < rows.Count; r++)
            {
                if (!(rows[r]?["Panels"] is JArray panels)) continue;
                for (int c = 0; c < panels.Count; c++)
                {
                    if ((panels[c]?["Code"]?.Value<int>() ?? 0) != 1) continue;
                    minR = Math.Min(minR, r); maxR = Math.Max(maxR, r);
                    minC = Math.Min(minC, c); maxC = Math.Max(maxC, c);
                }
            }
            return maxR < 0 ? (0, 0) : (maxR - minR + 1, maxC - minC + 1);
        }
    }
}
