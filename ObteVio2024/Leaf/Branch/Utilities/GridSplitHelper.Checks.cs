using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Leaf.Branch.Utilities
{
    /// <summary>
    /// The grid checks and the retry bookkeeping of the cloud-solve flow: size limits, islands and
    /// the misalignment (checkerboard) pattern of a panel grid (cells with Code 1 are panels), which
    /// piece answers failed, and stitching only the grids whose pieces all answered. (Written for
    /// the build: the solve commands and their parity probes call these and no file defines them.)
    /// </summary>
    public static partial class GridSplitHelper
    {
        /// <summary>Where split and retry messages go; the solve commands point it at the editor.</summary>
        public static Action<string> LogMessage = null;

        private const string StitchedPiecesKey = "stitched_pieces";

        /// <summary>Rows holding at least one panel; 0 for a missing or unreadable grid.</summary>
        public static int CountNonEmptyRows(string gridJson)
        {
            bool[,] cells = ReadCells(gridJson);
            if (cells == null) return 0;
            int count = 0;
            for (int r = 0; r < cells.GetLength(0); r++)
                if (Enumerable.Range(0, cells.GetLength(1)).Any(c => cells[r, c])) count++;
            return count;
        }

        /// <summary>Columns holding at least one panel; 0 for a missing or unreadable grid.</summary>
        public static int CountNonEmptyColumns(string gridJson)
        {
            bool[,] cells = ReadCells(gridJson);
            if (cells == null) return 0;
            int count = 0;
            for (int c = 0; c < cells.GetLength(1); c++)
                if (Enumerable.Range(0, cells.GetLength(0)).Any(r => cells[r, c])) count++;
            return count;
        }

        public static bool ExceedsRowLimit(string gridJson) => CountNonEmptyRows(gridJson) > MaxDimensionThreshold;

        public static bool ExceedsColumnLimit(string gridJson) => CountNonEmptyColumns(gridJson) > MaxDimensionThreshold;

        /// <summary>True when either the panel rows or the panel columns exceed the cloud limit.</summary>
        public static bool ExceedsDimensionLimit(string gridJson) => ExceedsRowLimit(gridJson) || ExceedsColumnLimit(gridJson);

        /// <summary>Groups of panels joined through their sides (diagonal neighbours are apart).</summary>
        public static int CountIslands(string gridJson)
        {
            bool[,] cells = ReadCells(gridJson);
            return cells == null ? 0 : CountIslands(cells);
        }

        /// <summary>
        /// Detects the pattern panel misalignment leaves in a grid: panels of one row fall into
        /// alternate columns, so rows read panel, gap, panel and the panels break into separate
        /// islands. Empty rows between panel rows are aisles and do not count. components is the
        /// island count; toleranceFactor is 1 plus the share of panel rows that alternate (the factor
        /// by which the alignment tolerance should grow), 0 for a grid without panels. True when
        /// there are several islands and at least half of the panel rows alternate.
        /// </summary>
        public static bool DetectCheckerboardPattern(string gridJson, out int components, out double toleranceFactor)
        {
            components = 0;
            toleranceFactor = 0.0;
            bool[,] cells = ReadCells(gridJson);
            if (cells == null) return false;
            int rows = cells.GetLength(0), cols = cells.GetLength(1);
            int panelRows = 0, alternatingRows = 0;
            for (int r = 0; r < rows; r++)
            {
                bool any = false, alternates = false;
                for (int c = 0; c < cols; c++)
                {
                    any |= cells[r, c];
                    if (c > 0 && c + 1 < cols && !cells[r, c] && cells[r, c - 1] && cells[r, c + 1]) alternates = true;
                }
                if (any) panelRows++;
                if (alternates) alternatingRows++;
            }
            if (panelRows == 0) return false;
            components = CountIslands(cells);
            double share = (double)alternatingRows / panelRows;
            toleranceFactor = 1.0 + share;
            return components > 1 && share >= 0.5;
        }

        /// <summary>
        /// True for an answer that carries no usable solution: nothing, unreadable JSON, an
        /// "error" field, no data / final_grid / best_result, zero valid solutions, or a "no valid
        /// solutions" message. A bare matrix (top-level Rows) is an answer.
        /// </summary>
        public static bool IsResponseFailed(string response)
        {
            JObject o = TryParse(response);
            if (o == null || o["error"] != null) return true;
            if (o["Rows"] is JArray) return false;
            if (!(o["data"] is JObject data)) return true;
            if (data["final_grid"] == null || data["final_grid"].Type == JTokenType.Null) return true;
            if (data["best_result"] == null || data["best_result"].Type == JTokenType.Null) return true;
            JToken valid = data["total_valid_solutions"];
            if (valid != null && valid.Type == JTokenType.Integer && valid.Value<long>() <= 0) return true;
            string message = data["message"]?.Type == JTokenType.String ? data["message"].Value<string>() : null;
            return message != null && message.IndexOf("no valid solution", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>True when the answer was stitched from two or more piece answers.</summary>
        public static bool IsStitchedResponse(JObject response)
        {
            JToken pieces = response?["data"]?[StitchedPiecesKey];
            return pieces != null && pieces.Type == JTokenType.Integer && pieces.Value<int>() > 1;
        }

        /// <summary>Most pieces a grid of this many panels may be cut into: 1 below 100 panels,
        /// 2 below 200, 4 below 400, else 8.</summary>
        public static int GetMaxPiecesForPanelCount(int panelCount)
        {
            if (panelCount < 100) return 1;
            if (panelCount < 200) return 2;
            if (panelCount < 400) return 4;
            return 8;
        }

        /// <summary>
        /// Positions (in splitMapping) of the grids with a failed piece answer, in order. A piece
        /// index past the end of the answers counts as failed.
        /// </summary>
        public static List<int> GetFailedOriginalIndices(List<string> responses, List<List<int>> splitMapping)
        {
            var failed = new List<int>();
            if (splitMapping == null) return failed;
            for (int i = 0; i < splitMapping.Count; i++)
                if ((splitMapping[i] ?? new List<int>()).Any(p => PieceFailed(responses, p))) failed.Add(i);
            return failed;
        }

        /// <summary>True when every piece of every grid answered; stops at the first failure.</summary>
        public static bool AllResponsesSuccessful(List<string> responses, List<List<int>> splitMapping)
        {
            if (splitMapping == null) return true;
            foreach (List<int> pieces in splitMapping)
                foreach (int p in pieces ?? new List<int>())
                    if (PieceFailed(responses, p)) return false;
            return true;
        }

        /// <summary>
        /// Splits the chosen grids again (with the given depth and jog limit) for a retry. The
        /// mapping's entries follow the order of indices; an index outside jsonList gets no pieces.
        /// </summary>
        public static List<string> PrepareIndicesForRetry(List<string> jsonList, List<int> indices, out ExtendedSplitMapping mapping, int maxDepth, int maxJogs)
        {
            var chosen = (indices ?? new List<int>())
                .Select(i => jsonList != null && i >= 0 && i < jsonList.Count ? jsonList[i] : "")
                .ToList();
            return PrepareForApiWithDepth(chosen, out mapping, maxDepth, maxJogs);
        }

        /// <summary>Like RestitchResponses, but a grid with any failed piece answer gets "".</summary>
        public static List<string> RestitchSuccessfulOnly(List<string> responses, ExtendedSplitMapping mapping)
        {
            List<string> stitched = RestitchResponses(responses, mapping);
            if (mapping == null) return stitched;
            for (int i = 0; i < mapping.PieceIndices.Count && i < stitched.Count; i++)
                if ((mapping.PieceIndices[i] ?? new List<int>()).Any(p => PieceFailed(responses, p))) stitched[i] = "";
            return stitched;
        }

        /// <summary>
        /// Writes retry answers back into the main results: retryResults[k] replaces
        /// mainResults[retriedIndices[k]], for as many pairs as both lists hold; indices outside
        /// mainResults are skipped.
        /// </summary>
        public static void MergeRetryResults(List<string> mainResults, List<string> retryResults, List<int> retriedIndices)
        {
            if (mainResults == null || retryResults == null || retriedIndices == null) return;
            for (int k = 0; k < retryResults.Count && k < retriedIndices.Count; k++)
            {
                int index = retriedIndices[k];
                if (index >= 0 && index < mainResults.Count) mainResults[index] = retryResults[k];
            }
        }

        private static bool PieceFailed(List<string> responses, int piece) =>
            responses == null || piece < 0 || piece >= responses.Count || IsResponseFailed(responses[piece]);

        /// <summary>Panel cells of a grid (rows padded to the widest); null when unreadable.</summary>
        private static bool[,] ReadCells(string gridJson)
        {
            JObject o = TryParse(gridJson);
            if (!(o?["Rows"] is JArray rows)) return null;
            var panels = rows.Select(r => (r as JObject)?["Panels"] as JArray).ToList();
            int cols = panels.Count == 0 ? 0 : panels.Max(p => p?.Count ?? 0);
            var cells = new bool[panels.Count, cols];
            for (int r = 0; r < panels.Count; r++)
                for (int c = 0; c < (panels[r]?.Count ?? 0); c++)
                {
                    JToken code = (panels[r][c] as JObject)?["Code"];
                    cells[r, c] = code != null && code.Type == JTokenType.Integer && code.Value<int>() == 1;
                }
            return cells;
        }

        private static int CountIslands(bool[,] cells)
        {
            int rows = cells.GetLength(0), cols = cells.GetLength(1), islands = 0;
            var seen = new bool[rows, cols];
            var stack = new Stack<(int, int)>();
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                {
                    if (!cells[r, c] || seen[r, c]) continue;
                    islands++;
                    seen[r, c] = true;
                    stack.Push((r, c));
                    while (stack.Count > 0)
                    {
                        var (y, x) = stack.Pop();
                        foreach (var (ny, nx) in new[] { (y - 1, x), (y + 1, x), (y, x - 1), (y, x + 1) })
                        {
                            if (ny < 0 || nx < 0 || ny >= rows || nx >= cols || !cells[ny, nx] || seen[ny, nx]) continue;
                            seen[ny, nx] = true;
                            stack.Push((ny, nx));
                        }
                    }
                }
            return islands;
        }
    }
}
