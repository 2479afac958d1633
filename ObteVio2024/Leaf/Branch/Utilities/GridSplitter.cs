/*
 * Divides a panel grid held as JSON into two pieces, pairs each piece with a share of the grid's
 * string sizes, and provides the checks callers use around a split. Each entry point deserializes
 * a SplitterGrid, works only on cells whose Code is 1, and serializes two new grids; sizes travel
 * in a four-number form that ExpandFlatSequences and SizesToFlatSequences convert to and from a
 * flat list. SplitJson hands the panels to GridSplitterInternal, which generates horizontal cuts
 * (straight, jogged, bumped, multi-segment and partial). It accepts the first cut whose two pieces
 * are connected, carry at most one peninsula each and match a partition of the sizes.
 * SplitJsonVertical, BisectVertically, ForceVerticalSplit and ForceHorizontalSplit cut directly at
 * a column or row. Connectivity uses eight-way adjacency throughout, so diagonal neighbours count
 * as touching.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Leaf.Branch.Utilities
{
    /// <summary>
    /// Utility class for splitting rectangular panel grids into two connected portions.
    /// Keeps the same height (rows) and adjusts columns to help with jog strings.
    /// </summary>
    public static class GridSplitter
    {
        // ---------------------------------------------------------------
        // Data models
        // ---------------------------------------------------------------
        internal class SplitterGrid
        {
            public string Dwgname { get; set; }
            /// <summary>
            /// Four numbers in the order [longer length, shorter length, count of longer, count of
            /// shorter]; for example [15,14,2,1] expands to strings of 15, 15 and 14 panels.
            /// </summary>
            public List<int> Sequences { get; set; }
            /// <summary>
            /// Row-major cells. A cell whose Code is 1 is a panel, and every other code is treated
            /// as empty space by the split logic.
            /// </summary>
            public List<SplitterRow> Rows { get; set; }
            /// <summary>
            /// Every split method copies this list unchanged into both output grids; nothing in
            /// this class reads its values.
            /// </summary>
            public List<int> Modify { get; set; }
            /// <summary>Original grid row indices corresponding to each row in this split piece.</summary>
            public List<int> RowIndices { get; set; }

            /// <summary>
            /// RowIndices stays null by default, and the split methods read null as meaning that
            /// row r of this grid is original row r.
            /// </summary>
            public SplitterGrid()
            {
                Dwgname = "";
                Sequences = new List<int>();
                Rows = new List<SplitterRow>();
                Modify = new List<int>();
                RowIndices = null;
            }
        }

        internal class SplitterRow
        {
            public List<SplitterPanel> Panels { get; set; }
            public SplitterRow()
            {
                Panels = new List<SplitterPanel>();
            }
        }

        internal class SplitterPanel
        {
            /// <summary>
            /// Only the value 1 marks a panel; every panel test in this class compares against
            /// exactly 1.
            /// </summary>
            public int Code { get; set; }
            public string Id { get; set; }
            /// <summary>
            /// Passed through to output panels. BisectVertically writes 0 here for cells that are
            /// not panels.
            /// </summary>
            public int Seq { get; set; }
            public SplitterPanel() { Id = ""; }
        }

        // ---------------------------------------------------------------
        // Public API
        // ---------------------------------------------------------------

        /// <summary>
        /// Aggressive jog mode threshold. Grids with this many panels or more
        /// will start with 2 jogs per split instead of 1.
        /// </summary>
        public static int AggressiveJogThreshold = 250; // Panels

        /// <summary>
        /// Large-grid safety threshold. Above this panel count, split search
        /// automatically reduces jog complexity and candidate volume.
        /// </summary>
        public static int LargeGridJogCapThreshold = 2000; // Panels

        /// <summary>
        /// Max candidate cut checks for very large grids before finalizing
        /// the best split found so far.
        /// </summary>
        public static int LargeGridMaxCandidateCuts = 4000;

        /// <summary>
        /// Split a JSON grid into two halves, with optional jog override.
        /// Maintains rows (height), adjusts columns (width) to create connected portions.
        /// </summary>
        /// <param name="inputJson">Input grid JSON</param>
        /// <param name="jsonA">Output JSON for first half</param>
        /// <param name="jsonB">Output JSON for second half</param>
        /// <param name="maxJogs">
        /// Maximum jog complexity: -1 = auto (based on panel count), 0 = straight only,
        /// 1 = allow 1-step jogs, 2 = allow 2-step bumps+multi-step, 3 = allow up to 3-segment.
        /// </param>
        /// <returns>True if split was successful</returns>
        public static bool SplitJson(string inputJson, out string jsonA, out string jsonB, int maxJogs = -1)
        {
            // Both outputs are null before any work is done, so each early false return leaves
            // them null.
            jsonA = null;
            jsonB = null;

            // Malformed JSON and any exception raised deeper in the search, such as a row with a
            // null Panels list reaching CreateRowsForRegion, end in the catch below and give
            // false.
            try
            {
                var input = JsonConvert.DeserializeObject<SplitterGrid>(inputJson);
                // Sequences may be missing here; ExpandFlatSequences then yields an empty list and
                // FindBestSplit fails on it.
                if (input == null || input.Rows == null)
                {
                    return false;
                }

                // Build sizes list from sequences field
                var sizes = ExpandFlatSequences(input.Sequences);
                // Extracts the panels, the coordinate lookup and the eight-way adjacency once, so
                // FindBestSplit can reuse them for every candidate cut it tests.
                var splitter = new GridSplitterInternal(input.Rows);

                // Find the best split - pass maxJogs for complexity control
                List<SplitterRow> rowsA, rowsB;
                List<int> sizesA, sizesB;

                // Any negative argument collapses to -1, the auto marker, so -7 behaves exactly
                // like the default.
                int overrideJogs = maxJogs >= 0 ? maxJogs : -1;
                // Returns the first acceptable cut in generation order rather than a scored best.
                // rowsA and rowsB keep the full input dimensions, with cells that belong to the
                // other piece emptied.
                bool success = splitter.FindBestSplit(sizes, out rowsA, out rowsB, out sizesA, out sizesB, overrideJogs);

                if (!success)
                {
                    return false;
                }

                // Preserve original grid row references across splits (used by backup passes).
                var splitRowIndices = input.RowIndices != null
                    ? new List<int>(input.RowIndices)
                    : Enumerable.Range(0, input.Rows.Count).ToList();

                // Create output grids in flat Sequences format, not separate Strings/Sizes
                // Preserve Modify array if present
                var gridA = new SplitterGrid
                {
                    Dwgname = input.Dwgname,
                    Rows = rowsA,
                    Sequences = SizesToFlatSequences(sizesA),
                    Modify = input.Modify != null ? new List<int>(input.Modify) : new List<int>(),
                    RowIndices = splitRowIndices
                };

                var gridB = new SplitterGrid
                {
                    Dwgname = input.Dwgname,
                    Rows = rowsB,
                    Sequences = SizesToFlatSequences(sizesB),
                    Modify = input.Modify != null ? new List<int>(input.Modify) : new List<int>(),
                    RowIndices = splitRowIndices
                };

                // Both grids hold the same RowIndices list, because each piece keeps every input
                // row; serialization writes its values into each string.
                jsonA = JsonConvert.SerializeObject(gridA);
                jsonB = JsonConvert.SerializeObject(gridB);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Split a grid at an empty column (column gap) into left and right portions.
        /// Among all gap columns whose piece sizes match a string partition, picks the one with
        /// the smallest tallest piece, then the most even panel counts.
        /// </summary>
        public static bool SplitJsonVertical(string inputJson, out string jsonA, out string jsonB)
        {
            jsonA = null;
            jsonB = null;

            try
            {
                var input = JsonConvert.DeserializeObject<SplitterGrid>(inputJson);
                // A grid with no rows has no column to split at, so it fails together with null
                // input.
                if (input == null || input.Rows == null || input.Rows.Count == 0) return false;

                var sizes = ExpandFlatSequences(input.Sequences);
                // With no string sizes there is no partition to match, so no gap column could ever
                // be accepted.
                if (sizes.Count == 0) return false;

                // Panel count per column
                var panelsPerColumn = new Dictionary<int, int>();
                // Counts panels per column index. A column missing from the dictionary holds no
                // panel in any row, which is exactly what a gap column means below.
                foreach (var row in input.Rows)
                {
                    if (row.Panels == null) continue;

                    for (int c = 0; c < row.Panels.Count; c++)
                    {
                        if (row.Panels[c].Code == 1)
                        {
                            if (!panelsPerColumn.ContainsKey(c))
                                panelsPerColumn[c] = 0;
                            panelsPerColumn[c]++;
                        }
                    }
                }

                if (panelsPerColumn.Count == 0) return false;

                // Only columns strictly between the leftmost and rightmost panel columns can be
                // gaps, so empty margins outside the panel extent are never chosen. Example:
                // panels in columns 2..4 and 7..9 give gaps 5 and 6.
                int minColWithPanel = panelsPerColumn.Keys.Min();
                int maxColWithPanel = panelsPerColumn.Keys.Max();

                // Columns inside the panel extent that hold no panels at all
                var gapColumns = new List<int>();
                for (int c = minColWithPanel + 1; c < maxColWithPanel; c++)
                {
                    if (!panelsPerColumn.ContainsKey(c))
                        gapColumns.Add(c);
                }

                // A grid whose panel columns form one unbroken run has no gap and cannot be split
                // by this method.
                if (gapColumns.Count == 0) return false;

                int bestGapCol = -1;
                int bestScore = int.MaxValue;
                List<SplitterRow> bestRowsA = null;
                List<SplitterRow> bestRowsB = null;
                List<int> bestSizesA = null;
                List<int> bestSizesB = null;

                // Each gap is scored and lower is better. Because of the >= test, a later gap with
                // an equal score never replaces an earlier one, so ties go to the leftmost gap.
                foreach (var gapCol in gapColumns)
                {
                    // Columns left of the gap go to A and the gap plus everything to its right go
                    // to B; the gap column holds no panels, so putting it on B's side changes no
                    // count.
                    int countA = panelsPerColumn.Where(kvp => kvp.Key < gapCol).Sum(kvp => kvp.Value);
                    int countB = panelsPerColumn.Where(kvp => kvp.Key >= gapCol).Sum(kvp => kvp.Value);
                    if (countA == 0 || countB == 0) continue;

                    // Both pieces must be fillable exactly by disjoint groups of strings;
                    // partitions[0] is the option whose string counts differ least.
                    var partitions = FindSizePartitionsStatic(sizes, countA, countB);
                    if (partitions.Count == 0) continue;

                    // Row extent of each side
                    int minRowA = int.MaxValue, maxRowA = int.MinValue;
                    int minRowB = int.MaxValue, maxRowB = int.MinValue;
                    // Finds the row span of each side for this gap. The scan is repeated for every
                    // gap, so the cost grows with the number of gaps times the grid size.
                    for (int r = 0; r < input.Rows.Count; r++)
                    {
                        var row = input.Rows[r];
                        if (row.Panels == null) continue;

                        for (int c = 0; c < row.Panels.Count; c++)
                        {
                            if (row.Panels[c].Code != 1) continue;

                            if (c < gapCol)
                            {
                                if (r < minRowA) minRowA = r;
                                if (r > maxRowA) maxRowA = r;
                            }
                            else
                            {
                                if (r < minRowB) minRowB = r;
                                if (r > maxRowB) maxRowB = r;
                            }
                        }
                    }

                    int heightA = maxRowA >= minRowA ? maxRowA - minRowA + 1 : 0;
                    int heightB = maxRowB >= minRowB ? maxRowB - minRowB + 1 : 0;
                    // Height dominates: one row of height outweighs up to 99 panels of imbalance.
                    // Example: heights 10 and 8 with counts 40 and 36 score 10*100+4 = 1004, while
                    // heights 9 and 9 with counts 60 and 16 score 900+44 = 944 and win despite the
                    // worse balance.
                    int score = Math.Max(heightA, heightB) * 100 + Math.Abs(countA - countB);
                    // Rejected before any rows are built, so only gaps that improve the score pay
                    // for copying the grid.
                    if (score >= bestScore) continue;

                    // Both pieces keep every input row. A receives the columns left of the gap and
                    // B the rest, so B's cells start at column 0 in its own output.
                    var rowsA = new List<SplitterRow>();
                    var rowsB = new List<SplitterRow>();
                    foreach (var inRow in input.Rows)
                    {
                        var outRowA = new SplitterRow();
                        var outRowB = new SplitterRow();
                        if (inRow.Panels != null)
                        {
                            for (int c = 0; c < inRow.Panels.Count; c++)
                            {
                                var src = inRow.Panels[c];
                                // Cells are copied with their original Code, Id and Seq, so
                                // non-panel cells on each side survive unchanged.
                                if (c < gapCol)
                                    outRowA.Panels.Add(new SplitterPanel { Code = src.Code, Id = src.Id, Seq = src.Seq });
                                else
                                    outRowB.Panels.Add(new SplitterPanel { Code = src.Code, Id = src.Id, Seq = src.Seq });
                            }
                        }
                        rowsA.Add(outRowA);
                        rowsB.Add(outRowB);
                    }

                    bestGapCol = gapCol;
                    bestScore = score;
                    bestRowsA = rowsA;
                    bestRowsB = rowsB;
                    bestSizesA = partitions[0].Item1;
                    bestSizesB = partitions[0].Item2;
                }

                // Reached when no gap produced counts that match a string partition.
                if (bestGapCol < 0 || bestRowsA == null) return false;

                // Both pieces keep all input rows, so they share the input's row index mapping, or
                // the identity mapping when the input has none.
                var splitRowIndices = input.RowIndices != null
                    ? new List<int>(input.RowIndices)
                    : Enumerable.Range(0, input.Rows.Count).ToList();

                var gridA = new SplitterGrid
                {
                    Dwgname = input.Dwgname,
                    Rows = bestRowsA,
                    Sequences = SizesToFlatSequences(bestSizesA),
                    Modify = input.Modify != null ? new List<int>(input.Modify) : new List<int>(),
                    RowIndices = splitRowIndices
                };

                var gridB = new SplitterGrid
                {
                    Dwgname = input.Dwgname,
                    Rows = bestRowsB,
                    Sequences = SizesToFlatSequences(bestSizesB),
                    Modify = input.Modify != null ? new List<int>(input.Modify) : new List<int>(),
                    RowIndices = splitRowIndices
                };

                jsonA = JsonConvert.SerializeObject(gridA);
                jsonB = JsonConvert.SerializeObject(gridB);
                return true;
            }
            catch
            {
                return false;
            }
        }

        // ---------------------------------------------------------------
        // Vertical (column) split for wide irregular grids
        // ---------------------------------------------------------------

        /// <summary>
        /// Bisect a grid into left and right portions (cutting vertically).
        /// Used as a fallback for irregular grids where no single vertical line fully separates panels.
        /// Splits columns in the middle, keeping all rows [0..n].
        /// </summary>
        public static bool BisectVertically(string inputJson, out string jsonA, out string jsonB)
        {
            jsonA = null;
            jsonB = null;

            try
            {
                var input = JsonConvert.DeserializeObject<SplitterGrid>(inputJson);
                if (input == null || input.Rows == null || input.Rows.Count == 0) return false;

                // Find the column range that contains panels
                int minColWithPanel = int.MaxValue;
                int maxColWithPanel = int.MinValue;
                int totalPanels = 0;
                // Width of the widest row. It bounds the loop for rows whose Panels list is null,
                // which then become rows of empty cells.
                int totalCols = 0;
                for (int r = 0; r < input.Rows.Count; r++)
                {
                    var row = input.Rows[r];
                    if (row.Panels != null)
                    {
                        if (row.Panels.Count > totalCols) totalCols = row.Panels.Count;
                        for (int c = 0; c < row.Panels.Count; c++)
                        {
                            if (row.Panels[c].Code == 1)
                            {
                                totalPanels++;
                                if (c < minColWithPanel) minColWithPanel = c;
                                if (c > maxColWithPanel) maxColWithPanel = c;
                            }
                        }
                    }
                }

                // At least two distinct panel columns are needed; when all panels sit in one
                // column there is nothing to bisect.
                if (totalPanels == 0 || minColWithPanel >= maxColWithPanel) return false;

                // Rounded-up midpoint of the panel column span. Panels in columns 2..9 give
                // (2+9+1)/2 = 6, so columns 2..5 go to A and 6..9 to B, and the leftmost and
                // rightmost panel columns always land on opposite sides.
                int midCol = (minColWithPanel + maxColWithPanel + 1) / 2;

                int panelsA = 0, panelsB = 0;
                var rowsA = new List<SplitterRow>();
                var rowsB = new List<SplitterRow>();

                for (int r = 0; r < input.Rows.Count; r++)
                {
                    // Each output row keeps the input row's full width. The side that does not own
                    // a column gets an empty cell there, so column positions stay aligned with the
                    // input in both pieces.
                    var outRowA = new SplitterRow { Panels = new List<SplitterPanel>() };
                    var outRowB = new SplitterRow { Panels = new List<SplitterPanel>() };

                    var inRow = input.Rows[r];
                    // A row with a null Panels list is filled out to the widest row with empty
                    // cells.
                    int cols = inRow.Panels != null ? inRow.Panels.Count : totalCols;

                    for (int c = 0; c < cols; c++)
                    {
                        SplitterPanel inPanel = null;
                        if (inRow.Panels != null && c < inRow.Panels.Count)
                            inPanel = inRow.Panels[c];

                        bool isPanel = (inPanel != null && inPanel.Code == 1);

                        if (c < midCol)
                        {
                            if (isPanel)
                            {
                                outRowA.Panels.Add(new SplitterPanel { Code = inPanel.Code, Id = inPanel.Id, Seq = inPanel.Seq });
                                panelsA++;
                            }
                            else
                            {
                                // A non-panel cell on its own side keeps its Code and Id but has
                                // Seq reset to 0.
                                outRowA.Panels.Add(new SplitterPanel { Code = inPanel?.Code ?? 0, Id = inPanel?.Id ?? "", Seq = 0 });
                            }
                            // Empty cell in B
                            outRowB.Panels.Add(new SplitterPanel { Code = 0, Id = "", Seq = 0 });
                        }
                        else
                        {
                            // Empty cell in A
                            outRowA.Panels.Add(new SplitterPanel { Code = 0, Id = "", Seq = 0 });
                            if (isPanel)
                            {
                                outRowB.Panels.Add(new SplitterPanel { Code = inPanel.Code, Id = inPanel.Id, Seq = inPanel.Seq });
                                panelsB++;
                            }
                            else
                            {
                                outRowB.Panels.Add(new SplitterPanel { Code = inPanel?.Code ?? 0, Id = inPanel?.Id ?? "", Seq = 0 });
                            }
                        }
                    }

                    rowsA.Add(outRowA);
                    rowsB.Add(outRowB);
                }

                if (panelsA == 0 || panelsB == 0) return false;

                // Compute per-piece sequences from each piece's own panel counts.
                // Do NOT append leftover strings from the original input sequences:
                // taking them from one column range and applying them to another
                // would produce wrong string lengths in both halves.
                var expandedInput = ExpandFlatSequences(input.Sequences);
                // In the flat format the first expanded size is the longer string length, for
                // example 15 from [15,14,2,1]; 15 is used when the input has no usable sequences.
                int preferredStringLen = expandedInput.Count > 0 ? expandedInput[0] : 15;

                // Sizes come from each half's own panel count, so this split never fails for lack
                // of a matching partition of the input's strings.
                var sequencesA = ComputeSequencesForPanelCount(panelsA, preferredStringLen);
                var sequencesB = ComputeSequencesForPanelCount(panelsB, preferredStringLen);

                var splitRowIndices = input.RowIndices != null
                    ? new List<int>(input.RowIndices)
                    : Enumerable.Range(0, input.Rows.Count).ToList();
                var gridA = new SplitterGrid
                {
                    Dwgname = input.Dwgname,
                    Rows = rowsA,
                    Sequences = sequencesA,
                    Modify = input.Modify != null ? new List<int>(input.Modify) : new List<int>(),
                    RowIndices = splitRowIndices
                };

                var gridB = new SplitterGrid
                {
                    Dwgname = input.Dwgname,
                    Rows = rowsB,
                    Sequences = sequencesB,
                    Modify = input.Modify != null ? new List<int>(input.Modify) : new List<int>(),
                    RowIndices = splitRowIndices
                };

                jsonA = JsonConvert.SerializeObject(gridA);
                jsonB = JsonConvert.SerializeObject(gridB);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds flat sequences for any panel count: the fewest strings no longer than
        /// preferredStringLen, with lengths differing by at most one. Example with 40 panels and
        /// length 15: ceil(40/15) = 3 strings, targetLen ceil(40/3) = 14, shortLen 13, leftover 40
        /// - 39 = 1 long string and 2 short ones, giving [14,13,1,2], which expands to 14+13+13 =
        /// 40.
        /// </summary>
        private static List<int> ComputeSequencesForPanelCount(int panelCount, int preferredStringLen)
        {
            // A zero or negative preferred length falls back to 15 strings' worth of panels per
            // string before any division happens.
            if (preferredStringLen <= 0) preferredStringLen = 15;

            // A zero or negative panel count yields lengths but no strings, so ExpandFlatSequences
            // turns it into an empty list.
            if (panelCount <= 0)
                return new List<int> { preferredStringLen, preferredStringLen - 1, 0, 0 };

            // Split into as few strings as the preferred length allows, with lengths
            // differing by at most one. The longer length comes first, matching SizesToFlatSequences().
            int totalStrings = (int)Math.Ceiling((double)panelCount / preferredStringLen);
            if (totalStrings <= 0) totalStrings = 1;
            int targetLen = (int)Math.Ceiling((double)panelCount / totalStrings);
            int shortLen = targetLen - 1;
            // Reached only when every string holds a single panel, for example 5 panels with
            // preferred length 1 give [1,1,5,0]; this avoids writing a short length of 0.
            if (shortLen <= 0) return new List<int> { targetLen, targetLen, totalStrings, 0 };

            int total = panelCount;
            // Every string first gets shortLen and the leftover strings get one extra panel. Since
            // targetLen is ceil(panelCount/totalStrings), leftover always lies between 1 and
            // totalStrings, so numShort is never negative.
            int leftover = total - totalStrings * shortLen;
            int numShort = totalStrings - leftover;

            return new List<int> { targetLen, shortLen, leftover, numShort };
        }

        /// <summary>
        /// Produces rows for one piece of ForceVerticalSplit. Every input row is kept, but only the
        /// columns from the region's leftmost to rightmost panel column are emitted, so the piece
        /// is narrowed horizontally but not vertically. Cells outside the region become empty even
        /// if they hold panels of the other piece.
        /// </summary>
        private static List<SplitterRow> BuildColumnsFromRegion(
            SplitterGrid input, HashSet<Tuple<int, int>> region,
            Dictionary<Tuple<int, int>, SplitterPanel> panelPositions)
        {
            // The region must be non-empty, since Min and Max throw on an empty set;
            // ForceVerticalSplit checks both regions before calling.
            int minCol = region.Min(p => p.Item2);
            int maxCol = region.Max(p => p.Item2);

            var result = new List<SplitterRow>();

            for (int r = 0; r < input.Rows.Count; r++)
            {
                var outRow = new SplitterRow { Panels = new List<SplitterPanel>() };

                for (int c = minCol; c <= maxCol; c++)
                {
                    var key = Tuple.Create(r, c);
                    if (region.Contains(key) && panelPositions.ContainsKey(key))
                    {
                        var src = panelPositions[key];
                        outRow.Panels.Add(new SplitterPanel { Code = src.Code, Id = src.Id, Seq = src.Seq });
                    }
                    else
                    {
                        outRow.Panels.Add(new SplitterPanel { Code = 0, Id = "", Seq = 0 });
                    }
                }
                result.Add(outRow);
            }

            return result;
        }

        /// <summary>
        /// Force a vertical column split when a straight vertical cut fails.
        /// Uses complementary per-row adaptive column thresholds (piecewise jogs): rows spanning the
        /// cut column are cut there, rows entirely on one side stay whole. At least one piece must
        /// stay within the column ceiling, and both piece sizes must match a string partition.
        /// </summary>
        public static bool ForceVerticalSplit(string inputJson, out string jsonA, out string jsonB, int maxColsPerPiece = 30)
        {
            // Both outputs are null before the search starts, so every path that returns false
            // before serialization leaves them null.
            jsonA = null;
            jsonB = null;

            try
            {
                var input = JsonConvert.DeserializeObject<SplitterGrid>(inputJson);
                if (input == null || input.Rows == null || input.Rows.Count == 0) return false;

                var sizes = ExpandFlatSequences(input.Sequences);
                // Without string sizes no piece can match a partition, so the forced vertical
                // split fails at once.
                if (sizes.Count == 0) return false;
                // All subset sums of the string sizes, used as a cheap filter before the costlier
                // partition search. Example: sizes 15, 15, 14 give {0, 14, 15, 29, 30, 44}.
                var allPossibleSums = GetAllPossibleSums(sizes);

                // Maps each panel's (row, column) to its source cell and lists panel columns per
                // row; the per-row cut logic below reads both.
                var panelPositions = new Dictionary<Tuple<int, int>, SplitterPanel>();
                var panelsByRow = new Dictionary<int, List<int>>();

                for (int r = 0; r < input.Rows.Count; r++)
                {
                    var row = input.Rows[r];
                    if (row.Panels == null) continue;

                    for (int c = 0; c < row.Panels.Count; c++)
                    {
                        if (row.Panels[c].Code == 1)
                        {
                            var key = Tuple.Create(r, c);
                            panelPositions[key] = row.Panels[c];

                            if (!panelsByRow.ContainsKey(r))
                                panelsByRow[r] = new List<int>();
                            panelsByRow[r].Add(c);
                        }
                    }
                }

                if (panelPositions.Count == 0) return false;

                // Find the panel column range for complementary targeting
                int minColWithPanel = panelsByRow.Values.SelectMany(cols => cols).Min();
                int maxColWithPanel = panelsByRow.Values.SelectMany(cols => cols).Max();
                // Candidates run from one column right of the leftmost panel column through the
                // rightmost one, so each cut leaves at least the leftmost column in A. Example:
                // panel columns 0..9 give 1..9, ordered around midCol 4 as 4,3,5,2,6,1,7,8,9;
                // OrderBy is stable, so the left member of each tie comes first.
                var candidateCols = Enumerable.Range(minColWithPanel + 1, maxColWithPanel - minColWithPanel)
                    .ToList();
                int midCol = (minColWithPanel + maxColWithPanel) / 2;
                candidateCols = candidateCols.OrderBy(c => Math.Abs(c - midCol)).ToList();

                // The first candidate that passes every check below is used; candidates are not
                // scored against each other.
                foreach (var baseSplitCol in candidateCols)
                {
                    // A row with panels on both sides of the base column is cut there. A row
                    // entirely to the left gets a cut just past its last panel and a row entirely
                    // to the right a cut at its first panel, so such rows stay whole in A or in B.
                    var cutByRow = new Dictionary<int, int>();
                    foreach (var kvp in panelsByRow)
                    {
                        var cols = kvp.Value;
                        int minCol = cols.Min();
                        int maxCol = cols.Max();
                        bool hasLeft = cols.Any(c => c < baseSplitCol);
                        bool hasRight = cols.Any(c => c >= baseSplitCol);

                        if (hasLeft && hasRight)
                            cutByRow[kvp.Key] = baseSplitCol;
                        else if (hasLeft)
                            cutByRow[kvp.Key] = maxCol + 1; // everything into A
                        else
                            cutByRow[kvp.Key] = minCol; // everything into B
                    }

                    var regionA = new HashSet<Tuple<int, int>>();
                    var regionB = new HashSet<Tuple<int, int>>();
                    foreach (var key in panelPositions.Keys)
                    {
                        int cutCol = cutByRow.ContainsKey(key.Item1) ? cutByRow[key.Item1] : baseSplitCol;
                        if (key.Item2 < cutCol) regionA.Add(key);
                        else regionB.Add(key);
                    }

                    if (regionA.Count == 0 || regionB.Count == 0)
                        continue;

                    // Both pieces must be eight-way connected on their own before their sizes are
                    // even checked.
                    if (!IsRegionConnected(regionA) || !IsRegionConnected(regionB))
                        continue;

                    // Counts distinct occupied columns rather than the column span, so an empty
                    // column inside a piece does not count toward the ceiling.
                    int colsA = regionA.Select(p => p.Item2).Distinct().Count();
                    int colsB = regionB.Select(p => p.Item2).Distinct().Count();

                    // At least one piece must stay within the column ceiling.
                    if (colsA > maxColsPerPiece && colsB > maxColsPerPiece)
                        continue;

                    int sizeA = regionA.Count;
                    int sizeB = regionB.Count;

                    // Require perfect math coverage for strict split partition.
                    if (!allPossibleSums.Contains(sizeA) || !allPossibleSums.Contains(sizeB)) continue;

                    // The sum test alone cannot tell whether the two sizes use disjoint strings.
                    // Example: with sizes 15 and 14, sizeA 15 and sizeB 15 both pass the sum test,
                    // yet no partition exists because the remaining string is 14.
                    var strictPartitions = FindSizePartitionsStatic(sizes, sizeA, sizeB);
                    if (strictPartitions.Count == 0) continue;

                    // Both pieces keep every input row, so the row index mapping passes through
                    // unchanged.
                    var rowsA = BuildColumnsFromRegion(input, regionA, panelPositions);
                    var rowsB = BuildColumnsFromRegion(input, regionB, panelPositions);

                    var splitRowIndices = input.RowIndices != null
                        ? new List<int>(input.RowIndices)
                        : Enumerable.Range(0, input.Rows.Count).ToList();

                    var gridA = new SplitterGrid
                    {
                        Dwgname = input.Dwgname,
                        Rows = rowsA,
                        Sequences = SizesToFlatSequences(strictPartitions[0].Item1),
                        Modify = input.Modify != null ? new List<int>(input.Modify) : new List<int>(),
                        RowIndices = splitRowIndices
                    };

                    var gridB = new SplitterGrid
                    {
                        Dwgname = input.Dwgname,
                        Rows = rowsB,
                        Sequences = SizesToFlatSequences(strictPartitions[0].Item2),
                        Modify = input.Modify != null ? new List<int>(input.Modify) : new List<int>(),
                        RowIndices = splitRowIndices
                    };

                    jsonA = JsonConvert.SerializeObject(gridA);
                    jsonB = JsonConvert.SerializeObject(gridB);
                    return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Force a horizontal row split.
        /// Uses complementary per-column thresholds (piecewise jogs). First looks for connected pieces
        /// whose sizes match a string partition and that stay within the row ceiling. If none is found
        /// and the grid is taller than the ceiling, takes the first cut with connected pieces, or failing
        /// that any cut, and computes sequences from each piece's panel count.
        /// </summary>
        public static bool ForceHorizontalSplit(string inputJson, out string jsonA, out string jsonB, int maxRowsPerPiece = 30)
        {
            // Both outputs are null before the search starts, so every path that returns false
            // before serialization leaves them null.
            jsonA = null;
            jsonB = null;

            try
            {
                var input = JsonConvert.DeserializeObject<SplitterGrid>(inputJson);
                if (input == null || input.Rows == null || input.Rows.Count == 0) return false;

                // Sizes may be empty here. The strict pass is then skipped, and the fallback
                // builds strings of 15 panels.
                var sizes = ExpandFlatSequences(input.Sequences);

                // panelsByColumn lists the panel rows of each column for the per-column cut;
                // minRow and maxRow track the vertical extent of all panels.
                var panelPositions = new Dictionary<Tuple<int, int>, SplitterPanel>();
                var panelsByColumn = new Dictionary<int, List<int>>();
                int totalRows = input.Rows.Count;
                int minRow = int.MaxValue, maxRow = int.MinValue;

                for (int r = 0; r < totalRows; r++)
                {
                    var row = input.Rows[r];
                    if (row.Panels == null) continue;

                    for (int c = 0; c < row.Panels.Count; c++)
                    {
                        var panel = row.Panels[c];
                        if (panel.Code != 1) continue;

                        var key = Tuple.Create(r, c);
                        panelPositions[key] = panel;

                        if (!panelsByColumn.ContainsKey(c))
                            panelsByColumn[c] = new List<int>();
                        panelsByColumn[c].Add(r);

                        if (r < minRow) minRow = r;
                        if (r > maxRow) maxRow = r;
                    }
                }

                if (panelPositions.Count == 0) return false;

                // Candidate base rows run from one below the top panel row through the bottom
                // panel row, nearest the middle first. Example: rows 0..9 give midRow 4 and the
                // order 4,3,5,2,6,1,7,8,9.
                var candidateRows = Enumerable.Range(minRow + 1, maxRow - minRow).ToList();
                int midRow = (minRow + maxRow) / 2;
                candidateRows = candidateRows.OrderBy(r => Math.Abs(r - midRow)).ToList();

                if (sizes.Count > 0)
                {
                    var sizesSet = GetAllPossibleSums(sizes);
                    foreach (var baseSplitRow in candidateRows)
                    {
                        // Columns spanning the base row are cut there, and columns wholly above or
                        // below it stay whole on one side.
                        if (TryApplyPerColumnCut(panelPositions, panelsByColumn, baseSplitRow,
                                out var cRegionA, out var cRegionB))
                        {
                            if (!IsRegionConnected(cRegionA) || !IsRegionConnected(cRegionB))
                                continue;

                            // A cheap set lookup rejects most candidates before the recursive
                            // partition search runs.
                            if (!sizesSet.Contains(cRegionA.Count) || !sizesSet.Contains(cRegionB.Count))
                                continue;

                            var sizePartitions = FindSizePartitionsStatic(sizes, cRegionA.Count, cRegionB.Count);
                            if (sizePartitions.Count == 0) continue;

                            // Each piece's height is measured on its own row span after the cut,
                            // which is the height its compacted output will have.
                            int heightA = cRegionA.Max(p => p.Item1) - cRegionA.Min(p => p.Item1) + 1;
                            int heightB = cRegionB.Max(p => p.Item1) - cRegionB.Min(p => p.Item1) + 1;
                            if (heightA > maxRowsPerPiece || heightB > maxRowsPerPiece)
                                continue;

                            // Outputs are cropped to each piece's bounding box and carry their own
                            // RowIndices.
                            BuildForceSplitOutputs(input, cRegionA, cRegionB, panelPositions,
                                SizesToFlatSequences(sizePartitions[0].Item1),
                                SizesToFlatSequences(sizePartitions[0].Item2),
                                out jsonA, out jsonB);
                            return true;
                        }
                    }
                }

                // Only a grid taller than the ceiling is forced apart without a size match; a
                // shorter grid that found no matching cut fails here.
                int gridHeight = maxRow - minRow + 1;
                if (gridHeight <= maxRowsPerPiece)
                {
                    return false;
                }

                // The first expanded size is the longer string length in the flat format; 15 is
                // used when the input has no sizes.
                var stringLen = sizes.Count > 0 ? sizes[0] : 15;
                // Pass 0 still requires both pieces to be connected. Pass 1 drops that requirement
                // and takes the first cut nearest the middle that leaves both pieces non-empty.
                for (int relaxedPass = 0; relaxedPass < 2; relaxedPass++)
                {
                    bool requireConnectedPieces = relaxedPass == 0;
                    foreach (var baseSplitRow in candidateRows)
                    {
                        if (!TryApplyPerColumnCut(panelPositions, panelsByColumn, baseSplitRow,
                                out var regionA, out var regionB))
                            continue;

                        if (requireConnectedPieces)
                        {
                            if (!IsRegionConnected(regionA) || !IsRegionConnected(regionB))
                                continue;
                        }

                        // Sequences come from each piece's panel count through
                        // ComputeSequencesForPanelCount, so these pieces no longer match the
                        // input's strings.
                        BuildForceSplitOutputs(input, regionA, regionB, panelPositions,
                            ComputeSequencesForPanelCount(regionA.Count, stringLen),
                            ComputeSequencesForPanelCount(regionB.Count, stringLen),
                            out jsonA, out jsonB);
                        return true;
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sorts all panels into A (above) and B (below) using one cut row per column derived from
        /// baseSplitRow. It returns false when either side is empty; the out sets are assigned in
        /// every case.
        /// </summary>
        private static bool TryApplyPerColumnCut(
            Dictionary<Tuple<int, int>, SplitterPanel> panelPositions,
            Dictionary<int, List<int>> panelsByColumn,
            int baseSplitRow,
            out HashSet<Tuple<int, int>> regionA,
            out HashSet<Tuple<int, int>> regionB)
        {
            var cutByColumn = new Dictionary<int, int>();
            foreach (var kvp in panelsByColumn)
            {
                int col = kvp.Key;
                var rows = kvp.Value;
                int minRow = rows.Min();
                int maxRow = rows.Max();
                bool hasTop = rows.Any(r => r < baseSplitRow);
                bool hasBottom = rows.Any(r => r >= baseSplitRow);

                // A column with panels on both sides is cut at the base row; a column entirely
                // above gets a cut below its last panel and one entirely below a cut at its first
                // panel, so those columns stay whole.
                if (hasTop && hasBottom)
                    cutByColumn[col] = baseSplitRow;
                else if (hasTop)
                    cutByColumn[col] = maxRow + 1; // everything into A
                else
                    cutByColumn[col] = minRow; // everything into B
            }

            regionA = new HashSet<Tuple<int, int>>();
            regionB = new HashSet<Tuple<int, int>>();

            foreach (var key in panelPositions.Keys)
            {
                int row = key.Item1;
                int col = key.Item2;
                int cutRow = cutByColumn.ContainsKey(col) ? cutByColumn[col] : baseSplitRow;
                if (row < cutRow) regionA.Add(key);
                else regionB.Add(key);
            }

            return regionA.Count > 0 && regionB.Count > 0;
        }

        /// <summary>
        /// Serializes the two pieces of a forced horizontal split. Each piece is cropped to its
        /// bounding box, so output row 0 is the piece's top row, and RowIndices records which
        /// original row each output row came from.
        /// </summary>
        private static void BuildForceSplitOutputs(
            SplitterGrid input,
            HashSet<Tuple<int, int>> regionA,
            HashSet<Tuple<int, int>> regionB,
            Dictionary<Tuple<int, int>, SplitterPanel> panelPositions,
            List<int> sequencesA,
            List<int> sequencesB,
            out string jsonA,
            out string jsonB)
        {
            int aMinRow = regionA.Min(p => p.Item1), aMaxRow = regionA.Max(p => p.Item1);
            int bMinRow = regionB.Min(p => p.Item1), bMaxRow = regionB.Max(p => p.Item1);

            var rowsA = BuildRowsFromRegion(input, regionA, panelPositions);
            var rowsB = BuildRowsFromRegion(input, regionB, panelPositions);

            var rowIndicesA = new List<int>();
            var rowIndicesB = new List<int>();
            // Maps cropped rows back through input.RowIndices when present. Example: with
            // RowIndices [10,11,12,13], a piece spanning local rows 2..3 records [12,13]. A local
            // row beyond the list falls back to its own number.
            for (int r = aMinRow; r <= aMaxRow; r++)
            {
                int origRow = input.RowIndices != null && r < input.RowIndices.Count
                    ? input.RowIndices[r] : r;
                rowIndicesA.Add(origRow);
            }
            for (int r = bMinRow; r <= bMaxRow; r++)
            {
                int origRow = input.RowIndices != null && r < input.RowIndices.Count
                    ? input.RowIndices[r] : r;
                rowIndicesB.Add(origRow);
            }

            // Both grids take the same Dwgname and their own copy of Modify.
            var gridA = new SplitterGrid
            {
                Dwgname = input.Dwgname,
                Rows = rowsA,
                Sequences = sequencesA,
                Modify = input.Modify != null ? new List<int>(input.Modify) : new List<int>(),
                RowIndices = rowIndicesA
            };

            var gridB = new SplitterGrid
            {
                Dwgname = input.Dwgname,
                Rows = rowsB,
                Sequences = sequencesB,
                Modify = input.Modify != null ? new List<int>(input.Modify) : new List<int>(),
                RowIndices = rowIndicesB
            };

            jsonA = JsonConvert.SerializeObject(gridA);
            jsonB = JsonConvert.SerializeObject(gridB);
        }

        /// <summary>
        /// Checks if a region of panel positions forms a connected component.
        /// Uses 8-directional adjacency (includes diagonals).
        /// </summary>
        private static bool IsRegionConnected(HashSet<Tuple<int, int>> positions)
        {
            // Zero or one position counts as connected, which also keeps First() from running on
            // an empty set.
            if (positions.Count <= 1) return true;

            var visited = new HashSet<Tuple<int, int>>();
            var queue = new Queue<Tuple<int, int>>();

            // Start from any position
            queue.Enqueue(positions.First());

            var neighbors = new[]
            {
                Tuple.Create(-1, -1), Tuple.Create(-1, 0), Tuple.Create(-1, 1),
                Tuple.Create(0, -1),  Tuple.Create(0, 1),
                Tuple.Create(1, -1),  Tuple.Create(1, 0),  Tuple.Create(1, 1)
            };

            // Breadth-first search. A position can be queued more than once; the visited check on
            // dequeue counts each only once, and the result compares the visited count with the
            // set size.
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                if (visited.Contains(current)) continue;
                visited.Add(current);

                foreach (var n in neighbors)
                {
                    var next = Tuple.Create(current.Item1 + n.Item1, current.Item2 + n.Item2);
                    if (positions.Contains(next) && !visited.Contains(next))
                    {
                        queue.Enqueue(next);
                    }
                }
            }

            return visited.Count == positions.Count;
        }

        /// <summary>
        /// Crops a region to its bounding box and emits only those rows and columns, unlike
        /// BuildColumnsFromRegion, which keeps every row. Positions inside the box but outside the
        /// region become empty cells.
        /// </summary>
        private static List<SplitterRow> BuildRowsFromRegion(
            SplitterGrid input,
            HashSet<Tuple<int, int>> region,
            Dictionary<Tuple<int, int>, SplitterPanel> panelPositions)
        {
            var result = new List<SplitterRow>();

            // Find bounding box of region
            int minRow = region.Min(p => p.Item1);
            int maxRow = region.Max(p => p.Item1);
            int minCol = region.Min(p => p.Item2);
            int maxCol = region.Max(p => p.Item2);

            // Create a new compact grid from the region only
            for (int r = minRow; r <= maxRow; r++)
            {
                var outRow = new SplitterRow { Panels = new List<SplitterPanel>() };

                for (int c = minCol; c <= maxCol; c++)
                {
                    var key = Tuple.Create(r, c);
                    if (region.Contains(key) && panelPositions.ContainsKey(key))
                    {
                        var src = panelPositions[key];
                        // Code is written as 1 directly, since a region only ever holds panel
                        // positions.
                        outRow.Panels.Add(new SplitterPanel { Code = 1, Id = src.Id, Seq = src.Seq });
                    }
                    else
                    {
                        // Empty cell within the bounding box
                        outRow.Panels.Add(new SplitterPanel { Code = 0, Id = "", Seq = 0 });
                    }
                }

                result.Add(outRow);
            }

            return result;
        }

        /// <summary>
        /// All totals that can be formed from a subset of the given string sizes (including 0).
        /// </summary>
        private static HashSet<int> GetAllPossibleSums(List<int> sizes)
        {
            // Starts from the empty subset; each size is added to every sum found so far.
            // Collecting the new sums in a separate set before the union keeps one size from being
            // added twice in the same step, and the set never holds more than the total plus one
            // values.
            var sums = new HashSet<int> { 0 };
            foreach (var size in sizes)
            {
                var extended = new HashSet<int>();
                foreach (var sum in sums)
                {
                    extended.Add(sum + size);
                }
                sums.UnionWith(extended);
            }
            return sums;
        }

        /// <summary>
        /// Finds all combinations of sizes that sum to the target values.
        /// </summary>
        private static List<Tuple<List<int>, List<int>>> FindSizePartitionsStatic(List<int> sizes, int targetA, int targetB)
        {
            // Pairs every subset summing to targetA with the remaining sizes, and keeps the pair
            // only when those remaining sizes sum to targetB.
            var results = new List<Tuple<List<int>, List<int>>>();

            // Sort sizes descending for better pruning
            var sortedSizes = sizes.OrderByDescending(x => x).ToList();

            var subsetsA = new List<List<int>>();
            // Sorting descending and skipping equal sizes as a block yields each distinct multiset
            // of sizes once.
            FindSubsetsWithSumStatic(sortedSizes, targetA, 0, new List<int>(), subsetsA);

            foreach (var subsetA in subsetsA)
            {
                var complement = GetComplementStatic(sortedSizes, subsetA);
                // Since the subset already sums to targetA, this test holds exactly when targetA +
                // targetB equals the total of all sizes, so every string must be used by one piece
                // or the other.
                if (complement.Sum() == targetB)
                {
                    results.Add(Tuple.Create(subsetA, complement));
                }
            }

            // Sort results by how evenly divided they are
            return results.OrderBy(r => Math.Abs(r.Item1.Count - r.Item2.Count)).ToList();
        }

        /// <summary>
        /// Depth-first search over descending sizes. The current list is shared across calls and
        /// restored after the include branch, and a path that reaches the target is recorded and
        /// not extended further.
        /// </summary>
        private static void FindSubsetsWithSumStatic(List<int> sizes, int target, int index,
            List<int> current, List<List<int>> results)
        {
            int currentSum = current.Sum();

            if (currentSum == target)
            {
                results.Add(new List<int>(current));
                return;
            }

            if (currentSum > target || index >= sizes.Count)
                return;

            // Include current element
            current.Add(sizes[index]);
            FindSubsetsWithSumStatic(sizes, target, index + 1, current, results);
            current.RemoveAt(current.Count - 1);

            // Exclude current element (skip duplicates)
            int nextIndex = index + 1;
            // Excluding a size skips its whole run of equal values, so a multiset is not produced
            // once per duplicate. Example: for [15,15,14] and target 15, [15] is found once rather
            // than twice.
            while (nextIndex < sizes.Count && sizes[nextIndex] == sizes[index])
                nextIndex++;
            FindSubsetsWithSumStatic(sizes, target, nextIndex, current, results);
        }

        private static List<int> GetComplementStatic(List<int> fullSet, List<int> subset)
        {
            // List.Remove drops only the first matching value, so duplicates are subtracted one
            // for one: [15,15,14] minus [15] leaves [15,14].
            var complement = new List<int>(fullSet);
            foreach (var item in subset)
            {
                complement.Remove(item);
            }
            return complement;
        }

        // ---------------------------------------------------------------
        // Core algorithm (internal)
        // ---------------------------------------------------------------

        private class PanelCell
        {
            public int Row { get; private set; }
            public int Col { get; private set; }
            public string Id { get; private set; }
            public PanelCell(int row, int col, string id) { Row = row; Col = col; Id = id; }

            /// <summary>
            /// Equality and hashing use Row and Col only, so two cells at the same position match
            /// whatever their Id; the lookups, adjacency map and panel sets all rely on this.
            /// </summary>
            public override bool Equals(object obj)
            {
                var other = obj as PanelCell;
                if (other == null) return false;
                return Row == other.Row && Col == other.Col;
            }

            public override int GetHashCode()
            {
                // Evaluates as (Row*397) XOR Col, because multiplication binds tighter than XOR.
                return Row * 397 ^ Col;
            }
        }

        /// <summary>
        /// Represents a horizontal cut where each column can have a different cut row.
        /// This allows "jogs" in the dividing line.
        /// </summary>
        private class HorizontalCut
        {
            /// <summary>
            /// Entry i is the first row that belongs to B in column MinCol + i; cells above that
            /// row in the column go to A.
            /// </summary>
            public int[] CutRowAtColumn { get; private set; }
            public int MinCol { get; private set; }

            public HorizontalCut(int[] cutRowAtColumn, int minCol)
            {
                CutRowAtColumn = cutRowAtColumn;
                MinCol = minCol;
            }

            public int GetCutRow(int col)
            {
                int idx = col - MinCol;
                if (idx < 0 || idx >= CutRowAtColumn.Length)
                    return CutRowAtColumn[0]; // fallback
                return CutRowAtColumn[idx];
            }

            /// <summary>
            /// Value equality lets GenerateHorizontalCuts drop identical cuts produced by different
            /// patterns through its HashSet.
            /// </summary>
            public override bool Equals(object obj)
            {
                var other = obj as HorizontalCut;
                if (other == null) return false;
                if (MinCol != other.MinCol) return false;
                if (CutRowAtColumn.Length != other.CutRowAtColumn.Length) return false;
                for (int i = 0; i < CutRowAtColumn.Length; i++)
                    if (CutRowAtColumn[i] != other.CutRowAtColumn[i]) return false;
                return true;
            }

            public override int GetHashCode()
            {
                // Polynomial hash over MinCol and every cut row, consistent with Equals, so equal
                // cuts always hash alike.
                int hash = MinCol;
                foreach (var r in CutRowAtColumn)
                    hash = hash * 31 + r;
                return hash;
            }
        }

        /// <summary>
        /// Holds one grid's panels and the structures derived from them. Each public entry point
        /// builds a fresh instance, and after construction the fields are only read, so
        /// FindBestSplit and the peninsula checks share them.
        /// </summary>
        private class GridSplitterInternal
        {
            /// <summary>
            /// Minimum number of panels a side of a column gap must hold before
            /// GeneratePartialHorizontalCuts will cut through that side.
            /// </summary>
            private const int MIN_PANELS_PER_REGION = 4;

            private readonly List<SplitterRow> _rows;
            private readonly List<PanelCell> _allPanels;
            private readonly Dictionary<PanelCell, List<PanelCell>> _adjacency;
            private readonly Dictionary<Tuple<int, int>, PanelCell> _panelLookup;

            /// <summary>
            /// The order of these calls matters: the lookup needs the extracted panels, and the
            /// adjacency map needs the lookup.
            /// </summary>
            public GridSplitterInternal(List<SplitterRow> rows)
            {
                _rows = rows;
                _allPanels = ExtractPanels();
                _panelLookup = BuildPanelLookup();
                _adjacency = BuildAdjacencyMap();
            }

            /// <summary>
            /// A row whose Panels list is null contributes no panels; only cells with Code 1 become
            /// PanelCell entries.
            /// </summary>
            private List<PanelCell> ExtractPanels()
            {
                var panels = new List<PanelCell>();
                for (int r = 0; r < _rows.Count; r++)
                {
                    var row = _rows[r];
                    if (row.Panels == null) continue;
                    for (int c = 0; c < row.Panels.Count; c++)
                    {
                        if (row.Panels[c].Code == 1)
                        {
                            panels.Add(new PanelCell(r, c, row.Panels[c].Id));
                        }
                    }
                }
                return panels;
            }

            private Dictionary<Tuple<int, int>, PanelCell> BuildPanelLookup()
            {
                var lookup = new Dictionary<Tuple<int, int>, PanelCell>();
                foreach (var cell in _allPanels)
                {
                    lookup[Tuple.Create(cell.Row, cell.Col)] = cell;
                }
                return lookup;
            }

            /// <summary>
            /// Each panel's neighbour list is built once here; IsConnected reuses it for every
            /// candidate region and filters it to the region at hand.
            /// </summary>
            private Dictionary<PanelCell, List<PanelCell>> BuildAdjacencyMap()
            {
                // 8-directional adjacency (includes diagonals for proper connectivity)
                var adjacency = new Dictionary<PanelCell, List<PanelCell>>();
                foreach (var cell in _allPanels)
                {
                    var neighbors = new List<PanelCell>();
                    foreach (var offset in NeighborOffsets)
                    {
                        var key = Tuple.Create(cell.Row + offset[0], cell.Col + offset[1]);
                        PanelCell neighbor;
                        if (_panelLookup.TryGetValue(key, out neighbor))
                        {
                            neighbors.Add(neighbor);
                        }
                    }
                    adjacency[cell] = neighbors;
                }
                return adjacency;
            }

            /// <summary>
            /// Returns the live list rather than a copy; the callers in this class wrap it in a new
            /// HashSet before use.
            /// </summary>
            public List<PanelCell> GetAllPanels()
            {
                return _allPanels;
            }

            /// <summary>
            /// Finds peninsulas in the given panel set.
            /// A peninsula is a subgroup that hangs off the main mass through a single cut vertex.
            /// Uses articulation point detection: finds cut vertices, simulates removal,
            /// and keeps each resulting component other than a unique largest one, provided it
            /// touches no other panel except through the cut vertex.
            /// </summary>
            public List<HashSet<PanelCell>> FindPeninsulas(HashSet<PanelCell> panelSet)
            {
                var peninsulas = new List<HashSet<PanelCell>>();
                // With two or fewer panels, removing one cannot leave two separate pieces, so
                // there is nothing to report.
                if (panelSet.Count <= 2) return peninsulas;

                // Build local lookup for the current panel set
                var localLookup = new Dictionary<Tuple<int, int>, PanelCell>();
                foreach (var cell in panelSet)
                {
                    localLookup[Tuple.Create(cell.Row, cell.Col)] = cell;
                }

                // Find all cut vertices (articulation points) in the graph
                var cutVertices = FindArticulationPoints(panelSet, localLookup);

                // Each cut vertex is removed on a copy of the set, so the input set is never
                // changed.
                foreach (var cutVertex in cutVertices)
                {
                    // Remove cut vertex and check connected components
                    var remaining = new HashSet<PanelCell>(panelSet);
                    remaining.Remove(cutVertex);

                    // Components are computed on the set without the cut vertex, so pieces that
                    // hung on it appear as separate components.
                    var components = GetConnectedComponents(remaining, localLookup);

                    // If removal creates 2+ components, it is a peninsula split
                    if (components.Count >= 2)
                    {
                        // When two or more components tie for the largest size, no component is
                        // treated as the main body, and all of them become peninsula candidates.
                        int largestSize = components.Max(c => c.Count);
                        int countLargest = components.Count(c => c.Count == largestSize);

                        foreach (var comp in components)
                        {
                            // Skip the main body of the mass (when there is a single largest component)
                            if (comp.Count == largestSize && countLargest == 1)
                                continue;

                            // Check whether this piece touches any panel outside itself other than the cut vertex
                            bool touchesOtherPanels = false;
                            foreach (var cell in comp)
                            {
                                foreach (var offset in NeighborOffsets)
                                {
                                    var key = Tuple.Create(cell.Row + offset[0], cell.Col + offset[1]);
                                    PanelCell neighbor;
                                    if (localLookup.TryGetValue(key, out neighbor))
                                    {
                                        // A neighbour outside this piece that is not the cut
                                        // vertex would mean the piece also hangs on other panels,
                                        // and such a piece is not kept.
                                        if (!comp.Contains(neighbor) && !neighbor.Equals(cutVertex))
                                        {
                                            touchesOtherPanels = true;
                                            break;
                                        }
                                    }
                                }
                                if (touchesOtherPanels) break;
                            }

                            // Only keep pieces that hang solely on the cut vertex
                            if (touchesOtherPanels) continue;

                            // Avoid duplicates: skip if it overlaps an existing peninsula as subset/superset
                            bool alreadyExists = false;
                            foreach (var p in peninsulas)
                            {
                                // A piece that contains, or lies inside, an already kept peninsula
                                // is dropped. Kept peninsulas include their cut vertex, so the
                                // comparison is against that enlarged set.
                                if (comp.IsSubsetOf(p) || p.IsSubsetOf(comp))
                                {
                                    alreadyExists = true;
                                    break;
                                }
                            }

                            if (!alreadyExists)
                            {
                                var peninsula = new HashSet<PanelCell>(comp);
                                // The stored peninsula includes its attachment cell, so later
                                // subset comparisons see that cell too.
                                peninsula.Add(cutVertex); // Include the attachment point in the peninsula group
                                peninsulas.Add(peninsula);
                            }
                        }
                    }
                }

                return peninsulas;
            }

            /// <summary>
            /// Returns the total number of peninsulas in the grouping.
            /// Note: The primary mass/body is NOT counted as a peninsula.
            /// </summary>
            public int CountPeninsulas(HashSet<PanelCell> panelSet)
            {
                return FindPeninsulas(panelSet).Count;
            }

            /// <summary>
            /// Determines if a grouping contains an illegal/distorted split shape.
            /// Strict rule: A grouping can have a maximum of 1 peninsula.
            /// </summary>
            public bool HasTooManyPeninsulas(HashSet<PanelCell> panelSet)
            {
                int count = CountPeninsulas(panelSet);
                // One peninsula is allowed; two or more mark the shape as rejected.
                return count > 1;
            }

            /// <summary>
            /// Finds all articulation points (cut vertices) in the panel set using DFS.
            /// </summary>
            private HashSet<PanelCell> FindArticulationPoints(HashSet<PanelCell> panelSet, Dictionary<Tuple<int, int>, PanelCell> localLookup)
            {
                // Fewer than two panels cannot have a cut vertex.
                var result = new HashSet<PanelCell>();
                if (panelSet.Count <= 1) return result;

                // Cells are numbered so the depth-first search state can live in plain arrays
                // indexed by position in panelList.
                var panelList = panelSet.ToList();
                int n = panelList.Count;

                // Map PanelCell to integer index
                var indexMap = new Dictionary<PanelCell, int>();
                for (int i = 0; i < n; i++)
                {
                    indexMap[panelList[i]] = i;
                }

                // disc holds each node's discovery time and low the smallest discovery time
                // reachable from its subtree through one back edge; -1 marks unvisited.
                int[] disc = new int[n];
                int[] low = new int[n];
                int[] parent = new int[n];
                bool[] visited = new bool[n];

                for (int i = 0; i < n; i++)
                {
                    disc[i] = -1;
                    low[i] = -1;
                    parent[i] = -1;
                }

                // The clock is shared by all search trees, so discovery times stay unique across
                // components.
                int time = 0;

                // Perform DFS starting from all unvisited nodes
                for (int u = 0; u < n; u++)
                {
                    if (!visited[u])
                    {
                        // Stack for iterative DFS
                        var stack = new Stack<Tuple<int, int, bool>>();
                        // Each stack entry is (node, index of the next neighbour to scan, first
                        // visit). A node is pushed back with the index after the child it
                        // descended into, so scanning resumes there once the child is finished,
                        // replacing recursion and keeping deep grids off the call stack.
                        stack.Push(Tuple.Create(u, 0, true)); // Node, index, isFirstVisit

                        // children counts tree children per node; only the root's count is read,
                        // after its search tree is complete.
                        int[] children = new int[n];

                        while (stack.Count > 0)
                        {
                            var top = stack.Pop();
                            int node = top.Item1;
                            int neighborIdx = top.Item2;
                            bool isFirstVisit = top.Item3;

                            if (isFirstVisit)
                            {
                                visited[node] = true;
                                disc[node] = low[node] = time++;
                            }

                            var cell = panelList[node];

                            // Look for adjacent panels
                            var neighbors = new List<int>();
                            // The neighbour list is rebuilt on every pop in the same offset order,
                            // so the saved index still points at the same neighbour.
                            foreach (var offset in NeighborOffsets)
                            {
                                var key = Tuple.Create(cell.Row + offset[0], cell.Col + offset[1]);
                                PanelCell neighborCell;
                                if (localLookup.TryGetValue(key, out neighborCell) && panelSet.Contains(neighborCell))
                                {
                                    neighbors.Add(indexMap[neighborCell]);
                                }
                            }

                            bool foundUnvisitedChild = false;
                            // The first unvisited neighbour becomes a tree child and the scan
                            // stops; visited neighbours other than the tree parent update low as
                            // back edges.
                            for (int i = neighborIdx; i < neighbors.Count; i++)
                            {
                                int neighbor = neighbors[i];
                                if (!visited[neighbor])
                                {
                                    children[node]++;
                                    parent[neighbor] = node;
                                    stack.Push(Tuple.Create(node, i + 1, false));
                                    stack.Push(Tuple.Create(neighbor, 0, true));
                                    foundUnvisitedChild = true;
                                    break;
                                }
                                else if (neighbor != parent[node])
                                {
                                    low[node] = Math.Min(low[node], disc[neighbor]);
                                }
                            }

                            // Node finished: propagate its low value to the parent
                            if (!foundUnvisitedChild && parent[node] != -1)
                            {
                                // When a finished node's low is at least its parent's discovery
                                // time, no back edge from the node's subtree reaches above the
                                // parent, so removing the parent cuts that subtree off.
                                low[parent[node]] = Math.Min(low[parent[node]], low[node]);
                                if (low[node] >= disc[parent[node]])
                                {
                                    result.Add(panelList[parent[node]]);
                                }
                            }
                        }

                        // Check root node for 2 or more children
                        if (children[u] > 1)
                        {
                            // A root is a cut vertex only when it has more than one tree child,
                            // because separate root subtrees share no edge except through the
                            // root.
                            result.Add(panelList[u]);
                        }
                    }
                }

                return result;
            }

            /// <summary>
            /// Finds all connected components within the specified panel set.
            /// </summary>
            private List<HashSet<PanelCell>> GetConnectedComponents(HashSet<PanelCell> panelSet, Dictionary<Tuple<int, int>, PanelCell> originalLookup)
            {
                // An empty set has no components.
                var components = new List<HashSet<PanelCell>>();
                if (panelSet.Count == 0) return components;

                // The lookup is built from panelSet alone, so cells outside the set, such as a
                // removed cut vertex, never join a component.
                var localLookup = new Dictionary<Tuple<int, int>, PanelCell>();
                foreach (var cell in panelSet)
                {
                    localLookup[Tuple.Create(cell.Row, cell.Col)] = cell;
                }

                var visited = new HashSet<PanelCell>();

                // Each panel not yet visited seeds one breadth-first component.
                foreach (var cell in panelSet)
                {
                    if (visited.Contains(cell)) continue;

                    var comp = new HashSet<PanelCell>();
                    var queue = new Queue<PanelCell>();
                    queue.Enqueue(cell);

                    while (queue.Count > 0)
                    {
                        var curr = queue.Dequeue();
                        if (visited.Contains(curr)) continue;

                        visited.Add(curr);
                        comp.Add(curr);

                        foreach (var offset in NeighborOffsets)
                        {
                            var key = Tuple.Create(curr.Row + offset[0], curr.Col + offset[1]);
                            PanelCell neighbor;
                            if (localLookup.TryGetValue(key, out neighbor) && !visited.Contains(neighbor))
                            {
                                queue.Enqueue(neighbor);
                            }
                        }
                    }

                    components.Add(comp);
                }

                return components;
            }

            /// <summary>
            /// Find the best split of this grid into two connected portions.
            /// Tries horizontal cuts (straight, jogged and partial) at increasing jog levels.
            /// Moves to the next jog level only when candidates were rejected for having too many peninsulas.
            /// </summary>
            /// <param name="maxJogsOverride">
            /// Override max jogs: -1=auto, 0=straight only, 1=allow 1-step jogs, 2+=multi-step.
            /// </param>
            public bool FindBestSplit(
                List<int> requiredSizes,
                out List<SplitterRow> rowsA,
                out List<SplitterRow> rowsB,
                out List<int> sizesA,
                out List<int> sizesB,
                int maxJogsOverride = -1)
            {
                rowsA = null;
                rowsB = null;
                sizesA = null;
                sizesB = null;

                // With no panels or no string sizes there is nothing to split or match.
                if (_allPanels.Count == 0 || requiredSizes.Count == 0)
                    return false;

                var panelSet = new HashSet<PanelCell>(_allPanels);

                // Determine starting jog level:
                // Aggressive mode (250+ panels): start at 2 jogs
                // Standard mode: start at 1 jog
                // If an override is provided (non-negative), use it directly.
                int startMaxJogs;
                // Example: with no override, 300 panels start at level 2 and 100 panels at level
                // 1, and both may climb to 5; an override of 0 allows straight cuts only.
                if (maxJogsOverride >= 0)
                {
                    startMaxJogs = maxJogsOverride;
                }
                else
                {
                    startMaxJogs = _allPanels.Count >= AggressiveJogThreshold ? 2 : 1;
                }

                // With an override, the search runs at that single jog level.
                int endMaxJogs = maxJogsOverride >= 0 ? maxJogsOverride : 5;
                int candidateCutCap = int.MaxValue;
                // Example: a 2500-panel grid is held to jog level 1 even with an override of 3,
                // and at most 4000 cuts are tried per level. These limits are public static
                // fields, so changing them affects every later call in the process.
                if (_allPanels.Count > GridSplitter.LargeGridJogCapThreshold)
                {
                    // Very large grids can explode combinatorially with jog candidates.
                    // Cap jog complexity and total candidate cuts to keep split planning bounded.
                    startMaxJogs = Math.Min(startMaxJogs, 1);
                    endMaxJogs = Math.Min(endMaxJogs, 1);
                    candidateCutCap = GridSplitter.LargeGridMaxCandidateCuts;
                }

                for (int maxJogs = startMaxJogs; maxJogs <= endMaxJogs; maxJogs++)
                {
                    bool sawCandidateWithTooManyPeninsulas = false;

                    // Find all possible horizontal cuts at this jog level
                    var cuts = GenerateHorizontalCuts(panelSet, maxJogs);
                    int candidatesChecked = 0;

                    foreach (var cut in cuts)
                    {
                        candidatesChecked++;
                        // When the cap is reached, the rest of this level is skipped and any later
                        // level runs only if a peninsula rejection was already seen.
                        if (candidatesChecked > candidateCutCap)
                            break;

                        // Apply the cut
                        HashSet<PanelCell> regionA, regionB;
                        ApplyCut(panelSet, cut, out regionA, out regionB);

                        // A cut above the top or below the bottom of some columns can leave one
                        // side empty.
                        if (regionA.Count == 0 || regionB.Count == 0) continue;
                        // Both pieces must be eight-way connected on their own.
                        if (!IsConnected(regionA) || !IsConnected(regionB)) continue;

                        // Check grouping solidity limits: reject if any grouping violates peninsula solidity rule
                        bool aHasTooManyPeninsulas = HasTooManyPeninsulas(regionA);
                        bool bHasTooManyPeninsulas = HasTooManyPeninsulas(regionB);
                        if (aHasTooManyPeninsulas || bHasTooManyPeninsulas)
                        {
                            sawCandidateWithTooManyPeninsulas = true;
                            continue;
                        }

                        // A partition is taken only when both piece sizes come from disjoint
                        // strings that use every string; the first one has the most even string
                        // counts.
                        var validSplit = FindSizePartitions(requiredSizes, regionA.Count, regionB.Count)
                            .Select(p => new { SizesA = p.Item1, SizesB = p.Item2 })
                            .FirstOrDefault();

                        if (validSplit != null)
                        {
                            // Create output rows preserving the original layout
                            rowsA = CreateRowsForRegion(regionA);
                            rowsB = CreateRowsForRegion(regionB);
                            sizesA = validSplit.SizesA;
                            sizesB = validSplit.SizesB;

                            return true;
                        }
                    }

                    // Only try the next jog level when candidates were rejected for peninsulas.
                    if (!sawCandidateWithTooManyPeninsulas)
                    {
                        break;
                    }
                }

                return false;
            }

            /// <summary>
            /// Generate horizontal cuts including simple straight cuts and JOGS (stair-step patterns).
            /// Jogs are essential for irregular layouts where panels are arranged in staggered patterns.
            /// </summary>
            private List<HorizontalCut> GenerateHorizontalCuts(HashSet<PanelCell> panelSet, int maxJogs)
            {
                // The list keeps generation order, which sets the order in which cuts are tried;
                // the set only removes duplicates.
                var cuts = new List<HorizontalCut>();
                var cutSet = new HashSet<HorizontalCut>();

                // Find bounding box
                int minRow = int.MaxValue, maxRow = int.MinValue;
                int minCol = int.MaxValue, maxCol = int.MinValue;

                foreach (var cell in panelSet)
                {
                    if (cell.Row < minRow) minRow = cell.Row;
                    if (cell.Row > maxRow) maxRow = cell.Row;
                    if (cell.Col < minCol) minCol = cell.Col;
                    if (cell.Col > maxCol) maxCol = cell.Col;
                }

                // A single-row panel set has no row boundary to cut at.
                if (maxRow <= minRow) return cuts; // Need room to split

                // Cut arrays are indexed from the leftmost panel column, so array index 0 is
                // column minCol.
                int numCols = maxCol - minCol + 1;

                // Candidate rows across the whole grid extent,
                // ordered by proximity to the center, since a center split is more likely to be balanced.
                double midRow = (minRow + maxRow) / 2.0;
                // Example: rows 0..5 give candidates 1..5 with midRow 2.5, ordered 2, 3, 1, 4, 5;
                // each candidate is the first row assigned to B.
                var preferredRows = Enumerable.Range(minRow + 1, maxRow - minRow)
                    .OrderBy(r => Math.Abs(r - midRow))
                    .ToList();

                // 1. ALWAYS generate straight cuts across ALL rows first (top priority)
                foreach (var baseRow in preferredRows)
                {
                    // Straight cuts are generated first at every level, so they are always tried
                    // before any jogged shape.
                    var straightCut = CreateStraightCut(baseRow, numCols, minCol);
                    if (cutSet.Add(straightCut))
                        cuts.Add(straightCut);
                }

                // MAX JOGS >= 1: Single-step jogs
                if (maxJogs >= 1)
                {
                    // 2. Single-step jogs at various positions
                    foreach (var baseRow in preferredRows)
                    {
                        // Step positions are column offsets from minCol; the same list is used for
                        // every base row.
                        var stepPositions = GetStepPositions(numCols);

                        foreach (var stepCol in stepPositions)
                        {
                            // A downward jog puts the columns from stepCol rightward one row
                            // lower. Example: base row 3 with a step at offset 4 gives rows 0..2
                            // of the left columns and rows 0..3 of the right columns to A.
                            if (baseRow + 1 <= maxRow)
                            {
                                var jogDown = CreateSingleJogCut(baseRow, baseRow + 1, stepCol, numCols, minCol);
                                if (cutSet.Add(jogDown))
                                    cuts.Add(jogDown);
                            }
                            // The > minRow test keeps at least the top row in A for the shifted
                            // columns.
                            if (baseRow - 1 > minRow)
                            {
                                var jogUp = CreateSingleJogCut(baseRow, baseRow - 1, stepCol, numCols, minCol);
                                if (cutSet.Add(jogUp))
                                    cuts.Add(jogUp);
                            }
                        }
                    }
                }

                // MAX JOGS >= 2: Also allow 2-step jogs and bump patterns
                if (maxJogs >= 2)
                {
                    foreach (var baseRow in preferredRows)
                    {
                        // Each bump moves the cut one row down or up across a column range and
                        // returns to the base row outside it.
                        var bumpRanges = GetBumpRanges(numCols);
                        foreach (var bumpRange in bumpRanges)
                        {
                            int bumpStart = bumpRange.Item1;
                            int bumpEnd = bumpRange.Item2;

                            if (baseRow + 1 <= maxRow)
                            {
                                var bumpDown = CreateBumpCut(baseRow, baseRow + 1, bumpStart, bumpEnd, numCols, minCol);
                                if (cutSet.Add(bumpDown))
                                    cuts.Add(bumpDown);
                            }
                            if (baseRow - 1 > minRow)
                            {
                                var bumpUp = CreateBumpCut(baseRow, baseRow - 1, bumpStart, bumpEnd, numCols, minCol);
                                if (cutSet.Add(bumpUp))
                                    cuts.Add(bumpUp);
                            }
                        }

                        // 2-step jogs
                        var stepPositions = GetStepPositions(numCols);
                        for (int i = 0; i < stepPositions.Count; i++)
                        {
                            for (int j = i + 1; j < stepPositions.Count; j++)
                            {
                                int step1Col = stepPositions[i];
                                int step2Col = stepPositions[j];

                                // A two-step staircase needs two more rows below the base row for
                                // a downward run and two more above it for an upward one.
                                if (baseRow + 2 <= maxRow)
                                {
                                    var cut2Step = CreateTwoStepCut(baseRow, baseRow + 1, baseRow + 2, step1Col, step2Col, numCols, minCol);
                                    if (cutSet.Add(cut2Step))
                                        cuts.Add(cut2Step);
                                }

                                if (baseRow - 2 > minRow)
                                {
                                    var cut2StepUp = CreateTwoStepCut(baseRow, baseRow - 1, baseRow - 2, step1Col, step2Col, numCols, minCol);
                                    if (cutSet.Add(cut2StepUp))
                                        cuts.Add(cut2StepUp);
                                }

                                // Also down-then-up patterns
                                if (baseRow + 1 <= maxRow && baseRow > minRow)
                                {
                                    // With row3 equal to the base row, this shape is a bump
                                    // between the two step columns, covering ranges GetBumpRanges
                                    // does not list; copies of listed bumps are dropped by cutSet.
                                    var cutDownUp = CreateTwoStepCut(baseRow, baseRow + 1, baseRow, step1Col, step2Col, numCols, minCol);
                                    if (cutSet.Add(cutDownUp))
                                        cuts.Add(cutDownUp);
                                }
                                if (baseRow - 1 > minRow && baseRow <= maxRow)
                                {
                                    var cutUpDown = CreateTwoStepCut(baseRow, baseRow - 1, baseRow, step1Col, step2Col, numCols, minCol);
                                    if (cutSet.Add(cutUpDown))
                                        cuts.Add(cutUpDown);
                                }
                            }
                        }
                    }
                }

                // MAX JOGS >= 3: Enable multi-segment jogs for complex geometries
                if (maxJogs >= 3)
                {
                    // Levels 3 to 5 each add cuts with that many jogs; levels above 5 add nothing
                    // more, so level 5 is the ceiling.
                    for (int numJogs = 3; numJogs <= Math.Min(maxJogs, 5); numJogs++)
                    {
                        var multiJogCuts = GenerateMultiJogCuts(panelSet, numJogs, minRow, maxRow, minCol, maxCol);
                        foreach (var cut in multiJogCuts)
                        {
                            if (cutSet.Add(cut))
                                cuts.Add(cut);
                        }
                    }
                }

                // 3. PARTIAL HORIZONTAL CUTS - For irregular grids with column gaps
                //    When a straight line through middle rows covers a column gap (no panels),
                //    we need cuts that only apply to specific column ranges.
                var partialCuts = GeneratePartialHorizontalCuts(panelSet, minRow, maxRow, minCol, maxCol);
                // Partial cuts are added at every jog level, after all other shapes, so they are
                // tried last.
                foreach (var cut in partialCuts)
                {
                    if (cutSet.Add(cut))
                        cuts.Add(cut);
                }

                return cuts;
            }

            /// <summary>
            /// Generate multi-segment jogs with the specified number of jogs.
            /// A K-jog cut has K+1 segments at different row levels.
            /// Uses more restricted candidate positions to reduce combinatorial explosion.
            /// </summary>
            private List<HorizontalCut> GenerateMultiJogCuts(HashSet<PanelCell> panelSet, int numJogs,
                int minRow, int maxRow, int minCol, int maxCol)
            {
                var cuts = new List<HorizontalCut>();
                // A cut with numJogs jogs has numJogs + 1 segments, each of which takes one row
                // from a row combination.
                int numCols = maxCol - minCol + 1;
                int numSegments = numJogs + 1;

                // Limit candidate rows to reduce complexity (only middle rows)
                var candidateRows = new List<int>();
                double midRow = (minRow + maxRow) / 2.0;
                for (int r = minRow + 1; r <= maxRow; r++)
                    candidateRows.Add(r);
                // Only the five rows closest to the center are used, which bounds the combinations
                // generated below.
                candidateRows = candidateRows.OrderBy(r => Math.Abs(r - midRow)).Take(5).ToList();

                // Generate evenly-spaced jog column boundaries
                var boundaries = new List<int>();
                // Evenly spaced boundaries at i * numCols / numSegments. Example: 3 jogs over 10
                // columns give four segments with boundaries 2, 5 and 7.
                for (int i = 1; i <= numJogs; i++)
                {
                    boundaries.Add(i * numCols / numSegments);
                }

                // Density-based boundary sets; each one that holds exactly numJogs boundaries
                // gives a second cut per row combination.
                var strategicPositions = GetStrategicJogPositions(panelSet, minCol, numCols, numJogs);

                // Generate row assignments (limited to prevent explosion)
                foreach (var rowCombo in GenerateRowCombinations(candidateRows, numSegments, 50))
                {
                    // Create cut with even boundaries
                    var cut = CreateMultiSegmentCut(rowCombo, boundaries, numCols, minCol);
                    // Cuts are not deduplicated here; the caller's cutSet does that. A combination
                    // that repeats a row in neighbouring segments produces fewer real jogs than
                    // numJogs.
                    cuts.Add(cut);

                    // Also try with strategic boundaries
                    foreach (var strategicBoundaries in strategicPositions)
                    {
                        if (strategicBoundaries.Count == numJogs)
                        {
                            var strategicCut = CreateMultiSegmentCut(rowCombo, strategicBoundaries, numCols, minCol);
                            cuts.Add(strategicCut);
                        }
                    }
                }

                return cuts;
            }

            /// <summary>
            /// Identify strategic jog positions based on panel density changes.
            /// </summary>
            private List<List<int>> GetStrategicJogPositions(HashSet<PanelCell> panelSet, int minCol, int numCols, int numJogs)
            {
                // Returns sets of column offsets, each sorted ascending, for use as segment
                // boundaries.
                var strategies = new List<List<int>>();

                // Find column density changes (potential jog points)
                var densityChanges = new List<int>();
                // Panel count per column offset from minCol.
                var colDensity = new int[numCols];

                foreach (var cell in panelSet)
                {
                    int col = cell.Col - minCol;
                    if (col >= 0 && col < numCols)
                        colDensity[col]++;
                }

                // Find significant density changes
                double avgDensity = colDensity.Average();
                // Interior columns only (offsets 1 to numCols-2). A column qualifies when below
                // 70% of the average density or when its count differs from the previous column's.
                // Example: counts [4,4,1,4] average 3.25, so offset 2 qualifies (1 < 2.275);
                // fallbacks 1, 2 and 3 are then added, giving [1, 2, 3].
                for (int i = 1; i < numCols - 1; i++)
                {
                    // Density drop
                    if ((colDensity[i] < avgDensity * 0.7) || colDensity[i] != colDensity[i - 1])
                        densityChanges.Add(i);
                }

                // Add some evenly distributed fallback positions
                densityChanges.Add(numCols / 4);
                densityChanges.Add(numCols / 2);
                densityChanges.Add(3 * numCols / 4);

                // Duplicates are removed and the first and last-plus-one offsets filtered out,
                // since a boundary there would leave a segment empty.
                densityChanges = densityChanges.Distinct().Where(c => c > 0 && c < numCols).OrderBy(c => c).ToList();

                if (densityChanges.Count >= numJogs)
                {
                    // Generate combinations for jogging at these positions (limited)
                    var combos = GetCombinations(densityChanges, numJogs).Take(10).ToList();
                    strategies.AddRange(combos);
                }

                return strategies;
            }

            /// <summary>
            /// Generate row combinations for multi-segment cuts using backtracking.
            /// Stops early once reaching the maxCombos limit.
            /// </summary>
            private List<List<int>> GenerateRowCombinations(List<int> candidateRows, int numSegments, int maxCombos)
            {
                var results = new List<List<int>>();
                // Fills results with row sequences of length numSegments until maxCombos is
                // reached.
                GenerateRowCombosRecursive(candidateRows, numSegments, new List<int>(), results, maxCombos);
                return results;
            }

            private void GenerateRowCombosRecursive(List<int> candidates, int remaining, List<int> current,
                List<List<int>> results, int maxResults)
            {
                // The cap is checked on entry, so once it is reached every pending branch returns
                // at once.
                if (results.Count >= maxResults) return;

                if (remaining == 0)
                {
                    results.Add(new List<int>(current));
                    return;
                }

                // Rows may repeat and order matters, and the last segment varies fastest. With 5
                // rows and 4 segments there are 625 sequences, of which the first 50 are kept.
                foreach (var row in candidates)
                {
                    current.Add(row);
                    GenerateRowCombosRecursive(candidates, remaining - 1, current, results, maxResults);
                    current.RemoveAt(current.Count - 1);
                }
            }

            private IEnumerable<List<int>> GetCombinations(List<int> list, int k)
            {
                if (k == 0)
                {
                    yield return new List<int>();
                    yield break;
                }

                // head stops at list.Count - k so enough elements remain for the rest of the
                // combination; combinations come out in lexicographic order of position.
                for (int i = 0; i <= list.Count - k; i++)
                {
                    var head = list[i];
                    var tail = list.Skip(i + 1).ToList();

                    foreach (var combo in GetCombinations(tail, k - 1))
                    {
                        // Each recursive result is a fresh list, so putting head at its front
                        // affects no other yielded combination.
                        combo.Insert(0, head);
                        yield return combo;
                    }
                }
            }

            /// <summary>
            /// Generate partial horizontal cuts for irregular grids.
            /// When panels have column gaps, a straight horizontal line through middle rows
            /// can't be used as-is because it covers the gap. Instead, we create cuts that
            /// split only the columns on one side of the gap and keep all rows of the other
            /// side together (no split there).
            /// </summary>
            private List<HorizontalCut> GeneratePartialHorizontalCuts(HashSet<PanelCell> panelSet,
                int minRow, int maxRow, int minCol, int maxCol)
            {
                var cuts = new List<HorizontalCut>();
                int numCols = maxCol - minCol + 1;

                // A gap needs an occupied column on each side of it, so at least three columns are
                // required.
                if (numCols < 3 || maxRow <= minRow) return cuts;

                // Find all occupied columns
                var occupiedCols = new HashSet<int>();
                foreach (var cell in panelSet)
                    occupiedCols.Add(cell.Col);

                // Find column gaps (empty column ranges)
                var gapStarts = new List<int>();
                var gapEnds = new List<int>();
                bool inGap = false;
                int gapStart = -1;

                // Because maxCol holds a panel, every gap opened in this scan is closed before it
                // ends; gapEnds holds the first occupied column after each gap.
                for (int col = minCol; col <= maxCol; col++)
                {
                    bool isEmpty = !occupiedCols.Contains(col);

                    if (isEmpty && !inGap)
                    {
                        inGap = true;
                        gapStart = col;
                    }
                    else if (!isEmpty && inGap)
                    {
                        gapStarts.Add(gapStart);
                        gapEnds.Add(col); // First occupied col after gap
                        inGap = false;
                    }
                }

                // If no gaps, nothing to do
                if (gapStarts.Count == 0) return cuts;

                // For each gap, generate partial horizontal cuts
                for (int gapIdx = 0; gapIdx < gapStarts.Count; gapIdx++)
                {
                    int gapStartCol = gapStarts[gapIdx];
                    int gapEndCol = gapEnds[gapIdx];

                    if (gapEndCol - gapStartCol < 1) continue;

                    // Get panels in left and right regions of this gap
                    var leftPanels = panelSet.Where(p => p.Col < gapStartCol).ToList();
                    var rightPanels = panelSet.Where(p => p.Col >= gapEndCol).ToList();

                    // Generate cuts for LEFT region (columns before gap)
                    if (leftPanels.Count >= MIN_PANELS_PER_REGION)
                    {
                        // The left side's own row span limits its candidate rows, which can differ
                        // from the whole grid's.
                        int leftMinRow = leftPanels.Min(p => p.Row);
                        int leftMaxRow = leftPanels.Max(p => p.Row);

                        // Generate horizontal cuts ONLY through the LEFT region
                        if (leftMaxRow > leftMinRow)
                        {
                            // Cuts at different rows - but ONLY apply to left columns
                            var leftMidRow = (leftMinRow + leftMaxRow) / 2.0;
                            // Up to three rows nearest the left side's middle are tried.
                            var candidateRows = Enumerable.Range(leftMinRow + 1, leftMaxRow - leftMinRow)
                                .OrderBy(r => Math.Abs(r - leftMidRow))
                                .Take(3)
                                .ToList();

                            foreach (var rowCut in candidateRows)
                            {
                                // Create a cut that splits left columns but keeps everything (no split) for right columns
                                var cutRows = new int[numCols];
                                for (int c = 0; c < numCols; c++)
                                {
                                    int actualCol = c + minCol;
                                    // Example: with the left columns cut at row 4, A receives the
                                    // left columns' rows above 4 plus the whole right side, and B
                                    // the left side from row 4 down.
                                    if (actualCol < gapStartCol)
                                    {
                                        cutRows[c] = rowCut; // Split for left columns
                                    }
                                    else
                                    {
                                        cutRows[c] = maxRow + 1; // No split for right columns (everything goes to A)
                                    }
                                }
                                cuts.Add(new HorizontalCut(cutRows, minCol));
                            }
                        }
                    }

                    // Generate cuts for RIGHT region (columns after gap)
                    if (rightPanels.Count >= MIN_PANELS_PER_REGION)
                    {
                        int rightMinRow = rightPanels.Min(p => p.Row);
                        int rightMaxRow = rightPanels.Max(p => p.Row);

                        // Generate horizontal cuts ONLY through the RIGHT region
                        if (rightMaxRow > rightMinRow)
                        {
                            var rightMidRow = (rightMinRow + rightMaxRow) / 2.0;
                            // Up to three rows nearest the right side's middle are tried.
                            var candidateRows = Enumerable.Range(rightMinRow + 1, rightMaxRow - rightMinRow)
                                .OrderBy(r => Math.Abs(r - rightMidRow))
                                .Take(3)
                                .ToList();

                            foreach (var rowCut in candidateRows)
                            {
                                // Create a cut that splits right columns but keeps everything (no split) for left columns
                                var cutRows = new int[numCols];
                                for (int c = 0; c < numCols; c++)
                                {
                                    int actualCol = c + minCol;
                                    // Example: with the right columns cut at row 4, A receives the
                                    // whole left side plus the right columns' rows above 4, and B
                                    // the right side from row 4 down.
                                    if (actualCol >= gapEndCol)
                                    {
                                        cutRows[c] = rowCut; // Split for right columns
                                    }
                                    else
                                    {
                                        cutRows[c] = maxRow + 1; // No split for left columns (everything goes to A)
                                    }
                                }
                                cuts.Add(new HorizontalCut(cutRows, minCol));
                            }
                        }
                    }
                }

                return cuts;
            }

            /// <summary>
            /// Create a multi-segment cut where each segment has a specific row.
            /// </summary>
            private HorizontalCut CreateMultiSegmentCut(List<int> segmentRows, List<int> boundaries, int numCols, int minCol)
            {
                var cutRows = new int[numCols];
                int segmentIdx = 0;

                // Walks the columns and advances the segment at each boundary. Example: boundaries
                // [2,5,7] with rows [3,4,3,5] over 10 columns give offsets 0-1 at row 3, 2-4 at
                // row 4, 5-6 at row 3 and 7-9 at row 5.
                for (int col = 0; col < numCols; col++)
                {
                    // Move to next segment if we've reached a boundary
                    while (segmentIdx < boundaries.Count && col >= boundaries[segmentIdx])
                    {
                        segmentIdx++;
                    }
                    // The segment index is clamped to the last row, so any column past the final
                    // boundary takes the last segment's row.
                    cutRows[col] = segmentRows[Math.Min(segmentIdx, segmentRows.Count - 1)];
                }

                return new HorizontalCut(cutRows, minCol);
            }

            /// <summary>
            /// Get positions where jogs can occur (middle positions).
            /// </summary>
            private List<int> GetStepPositions(int numCols)
            {
                // Column offsets where a jog may start. Example: 12 columns give 6, 3, 9, 4, 8, 2
                // and 9, which become [2, 3, 4, 6, 8, 9] after removing duplicates and sorting.
                var positions = new List<int>();
                positions.Add(numCols / 2);
                if (numCols >= 4)
                {
                    positions.Add(numCols / 4);
                    positions.Add(3 * numCols / 4);
                }
                if (numCols >= 6)
                {
                    positions.Add(numCols / 3);
                    positions.Add(2 * numCols / 3);
                }
                if (numCols >= 10)
                {
                    positions.Add(numCols / 5);
                    positions.Add(4 * numCols / 5);
                }
                return positions.Distinct().OrderBy(x => x).ToList();
            }

            /// <summary>
            /// Get ranges for bump cuts (jog in a column range, back to the base row elsewhere).
            /// </summary>
            private List<Tuple<int, int>> GetBumpRanges(int numCols)
            {
                // Column offset ranges with an exclusive end. Example: 6 columns give (2,4),
                // (0,3), (3,6), (1,4), (2,3), (0,2) and (4,6).
                var ranges = new List<Tuple<int, int>>();

                // Middle bump
                ranges.Add(Tuple.Create(numCols / 3, 2 * numCols / 3));

                // Left half bump
                ranges.Add(Tuple.Create(0, numCols / 2));

                // Right half bump
                ranges.Add(Tuple.Create(numCols / 2, numCols));

                // Quarter bumps
                ranges.Add(Tuple.Create(numCols / 4, 3 * numCols / 4));

                // Narrow middle bump for wider grids
                if (numCols >= 6)
                {
                    ranges.Add(Tuple.Create(2 * numCols / 5, 3 * numCols / 5));
                }

                // Left and right third bumps
                ranges.Add(Tuple.Create(0, numCols / 3));
                ranges.Add(Tuple.Create(2 * numCols / 3, numCols));

                return ranges;
            }

            /// <summary>
            /// Create a straight horizontal cut - all columns same row.
            /// </summary>
            private HorizontalCut CreateStraightCut(int row, int numCols, int minCol)
            {
                // Every column gets the same cut row, so cells above it go to A and the rest to B.
                var cutRows = new int[numCols];
                for (int i = 0; i < numCols; i++)
                    cutRows[i] = row;
                return new HorizontalCut(cutRows, minCol);
            }

            /// <summary>
            /// Create a single jog: left portion at baseRow, right/middle portion at newRow.
            /// </summary>
            private HorizontalCut CreateSingleJogCut(int baseRow, int newRow, int stepCol, int numCols, int minCol)
            {
                // stepCol is an offset from minCol; offsets below it take baseRow and the rest
                // newRow.
                var cutRows = new int[numCols];
                for (int i = 0; i < numCols; i++)
                {
                    cutRows[i] = (i < stepCol) ? baseRow : newRow;
                }
                return new HorizontalCut(cutRows, minCol);
            }

            /// <summary>
            /// Create a bump: baseRow -> bumpRow (over range) -> baseRow.
            /// </summary>
            private HorizontalCut CreateBumpCut(int baseRow, int bumpRow, int startCol, int endCol, int numCols, int minCol)
            {
                // startCol is inclusive and endCol exclusive, both offsets from minCol.
                var cutRows = new int[numCols];
                for (int i = 0; i < numCols; i++)
                {
                    if (i >= startCol && i < endCol)
                    {
                        cutRows[i] = bumpRow;
                    }
                    else
                    {
                        cutRows[i] = baseRow;
                    }
                }
                return new HorizontalCut(cutRows, minCol);
            }

            /// <summary>
            /// Create a two-step staircase: row1 -> row2 -> row3.
            /// </summary>
            private HorizontalCut CreateTwoStepCut(int row1, int row2, int row3, int step1Col, int step2Col, int numCols, int minCol)
            {
                // Offsets below step1Col take row1, those below step2Col take row2 and the rest
                // take row3; step1Col must be smaller than step2Col for the middle run to exist.
                var cutRows = new int[numCols];
                for (int i = 0; i < numCols; i++)
                {
                    if (i < step1Col)
                    {
                        cutRows[i] = row1;
                    }
                    else if (i < step2Col)
                    {
                        cutRows[i] = row2;
                    }
                    else
                    {
                        cutRows[i] = row3;
                    }
                }
                return new HorizontalCut(cutRows, minCol);
            }

            /// <summary>
            /// Apply a horizontal cut to split panels into two regions.
            /// </summary>
            private void ApplyCut(HashSet<PanelCell> panelSet, HorizontalCut cut,
                out HashSet<PanelCell> regionA, out HashSet<PanelCell> regionB)
            {
                regionA = new HashSet<PanelCell>();
                regionB = new HashSet<PanelCell>();

                // A cell above its column's cut row goes to A and any other goes to B; a cut row
                // of maxRow + 1 puts the whole column in A.
                foreach (var cell in panelSet)
                {
                    int cutRow = cut.GetCutRow(cell.Col);
                    if (cell.Row < cutRow)
                        regionA.Add(cell);
                    else
                        regionB.Add(cell);
                }
            }

            /// <summary>
            /// Check if a panel region forms a connected graph.
            /// </summary>
            private bool IsConnected(HashSet<PanelCell> panelSet)
            {
                // An empty set counts as connected; FindBestSplit rejects empty pieces before
                // asking.
                if (panelSet.Count == 0) return true;

                var visited = new HashSet<PanelCell>();
                var queue = new Queue<PanelCell>();
                queue.Enqueue(panelSet.First());

                while (queue.Count > 0)
                {
                    var current = queue.Dequeue();
                    if (visited.Contains(current)) continue;

                    visited.Add(current);

                    List<PanelCell> neighbors;
                    // Reuses the neighbour lists built over all panels and filters them to this
                    // set, so no lookup is rebuilt per candidate.
                    if (_adjacency.TryGetValue(current, out neighbors))
                    {
                        foreach (var neighbor in neighbors)
                        {
                            if (panelSet.Contains(neighbor) && !visited.Contains(neighbor))
                            {
                                queue.Enqueue(neighbor);
                            }
                        }
                    }
                }

                return visited.Count == panelSet.Count;
            }

            /// <summary>
            /// Finds all combinations of sizes that sum to the target values.
            /// </summary>
            private List<Tuple<List<int>, List<int>>> FindSizePartitions(List<int> sizes, int targetA, int targetB)
            {
                // Performs the same search as FindSizePartitionsStatic; FindBestSplit calls this
                // instance version.
                var results = new List<Tuple<List<int>, List<int>>>();

                // Sort sizes descending for better pruning
                var sortedSizes = sizes.OrderByDescending(x => x).ToList();

                // Find all subsets that sum to targetA
                var subsetsA = new List<List<int>>();
                FindSubsetsWithSum(sortedSizes, targetA, 0, new List<int>(), subsetsA);

                // For each valid subset A, check if complement sums to targetB
                foreach (var subsetA in subsetsA)
                {
                    var complement = GetComplement(sortedSizes, subsetA);
                    int complementSum = complement.Sum();

                    // Holds exactly when targetA + targetB equals the total of all sizes, because
                    // the subset already sums to targetA.
                    if (complementSum == targetB)
                    {
                        results.Add(Tuple.Create(subsetA, complement));
                    }
                }

                // Sort results by how evenly divided they are
                return results.OrderBy(r => Math.Abs(r.Item1.Count - r.Item2.Count)).ToList();
            }

            private void FindSubsetsWithSum(List<int> sizes, int target, int index,
                List<int> current, List<List<int>> results)
            {
                int currentSum = current.Sum();

                if (currentSum == target)
                {
                    results.Add(new List<int>(current));
                    return;
                }

                if (currentSum > target || index >= sizes.Count)
                    return;

                // Include current element
                current.Add(sizes[index]);
                FindSubsetsWithSum(sizes, target, index + 1, current, results);
                current.RemoveAt(current.Count - 1);

                // Exclude current element (skip duplicates)
                int nextIndex = index + 1;
                // Skipping the run of equal sizes keeps each multiset from being produced once per
                // duplicate.
                while (nextIndex < sizes.Count && sizes[nextIndex] == sizes[index])
                    nextIndex++;
                FindSubsetsWithSum(sizes, target, nextIndex, current, results);
            }

            private List<int> GetComplement(List<int> fullSet, List<int> subset)
            {
                // Remove deletes one occurrence per subset item, so duplicate sizes are subtracted
                // one for one.
                var complement = new List<int>(fullSet);
                foreach (var item in subset)
                {
                    complement.Remove(item);
                }
                return complement;
            }

            private List<SplitterRow> CreateRowsForRegion(HashSet<PanelCell> region)
            {
                // The output keeps every original row and each row's original length, unlike the
                // cropped outputs of the forced splits.
                var rows = new List<SplitterRow>();

                // Group by row
                var panelsByRow = new Dictionary<int, HashSet<PanelCell>>();
                // Region cells are grouped by row so each output row only scans its own cells.
                foreach (var cell in region)
                {
                    if (!panelsByRow.ContainsKey(cell.Row))
                        panelsByRow[cell.Row] = new HashSet<PanelCell>();
                    panelsByRow[cell.Row].Add(cell);
                }

                // Process ALL rows from original grid
                for (int r = 0; r < _rows.Count; r++)
                {
                    var originalRow = _rows[r];
                    var newRow = new SplitterRow { Panels = new List<SplitterPanel>() };

                    HashSet<PanelCell> rowPanelSet;
                    // A row whose Panels list is null raises here, and SplitJson's catch turns
                    // that into a false result.
                    for (int c = 0; c < originalRow.Panels.Count; c++)
                    {
                        var originalPanel = originalRow.Panels[c];

                        // A cell is kept only when it is both in the region and a panel in the
                        // original grid; every other cell becomes empty.
                        if (panelsByRow.TryGetValue(r, out rowPanelSet) &&
                            rowPanelSet.Any(p => p.Col == c) &&
                            originalPanel.Code == 1)
                        {
                            // Panel is in region - keep it
                            newRow.Panels.Add(new SplitterPanel
                            {
                                Code = originalPanel.Code,
                                Id = originalPanel.Id,
                                Seq = originalPanel.Seq
                            });
                        }
                        else
                        {
                            // Empty cell
                            newRow.Panels.Add(new SplitterPanel { Code = 0, Id = "", Seq = 0 });
                        }
                    }

                    rows.Add(newRow);
                }

                return rows;
            }
            // 8-directions: up, down, left, right, and diagonals
            private static readonly int[][] NeighborOffsets = new int[][]
            {
                new int[] { 0, 1 },   // right
                new int[] { 0, -1 },  // left
                new int[] { 1, 0 },   // down
                new int[] { -1, 0 },  // up
                new int[] { 1, 1 },   // down-right
                new int[] { 1, -1 },  // down-left
                new int[] { -1, 1 },  // up-right
                new int[] { -1, -1 }, // up-left
            };
        }

        // ---------------------------------------------------------------
        // Helper methods
        // ---------------------------------------------------------------

        /// <summary>
        /// Count panels (code == 1) in a grid JSON.
        /// </summary>
        public static int CountPanels(string json)
        {
            // Malformed JSON or a missing row list counts as zero panels.
            try
            {
                var grid = JsonConvert.DeserializeObject<SplitterGrid>(json);
                if (grid == null || grid.Rows == null) return 0;

                int count = 0;
                foreach (var row in grid.Rows)
                {
                    if (row.Panels == null) continue;
                    foreach (var panel in row.Panels)
                    {
                        if (panel.Code == 1) count++;
                    }
                }
                return count;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Check if a grid has too many peninsulas/grouping.
        /// </summary>
        public static bool HasTooManyPeninsulas(string json)
        {
            try
            {
                var grid = JsonConvert.DeserializeObject<SplitterGrid>(json);
                if (grid == null || grid.Rows == null) return false;

                // Builds the full internal structures for one check; on malformed JSON the result
                // is false, not too many.
                var splitter = new GridSplitterInternal(grid.Rows);
                var panels = new HashSet<PanelCell>(splitter.GetAllPanels());
                return splitter.HasTooManyPeninsulas(panels);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Count the number of peninsulas in a grid.
        /// </summary>
        public static int CountPeninsulas(string json)
        {
            try
            {
                var grid = JsonConvert.DeserializeObject<SplitterGrid>(json);
                if (grid == null || grid.Rows == null) return 0;

                // Counts peninsulas over all panels of the grid; errors or a missing row list give
                // 0.
                var splitter = new GridSplitterInternal(grid.Rows);
                var panels = new HashSet<PanelCell>(splitter.GetAllPanels());
                return splitter.CountPeninsulas(panels);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Expand compact flat-sequences format [seq1, seq2, count1, count2] into full sizes list.
        /// This is the inverse of SizesToFlatSequences.
        /// </summary>
        public static List<int> ExpandFlatSequences(List<int> flatSequences)
        {
            var result = new List<int>();
            // Null or fewer than four numbers give an empty list, which SplitJson,
            // SplitJsonVertical and ForceVerticalSplit treat as failure; numbers after the fourth
            // are ignored.
            if (flatSequences == null || flatSequences.Count < 4)
                return result;

            int seq1 = flatSequences[0];
            int seq2 = flatSequences[1];
            int count1 = flatSequences[2];
            int count2 = flatSequences[3];

            // Example: [15,14,2,1] gives [15,15,14]. A zero or negative count adds nothing for
            // that length.
            for (int i = 0; i < count1; i++)
                result.Add(seq1);
            for (int i = 0; i < count2; i++)
                result.Add(seq2);

            return result;
        }

        /// <summary>
        /// Convert sizes list to flat sequences format [seq1, seq2, count1, count2].
        /// Handles various string configurations safely.
        /// </summary>
        public static List<int> SizesToFlatSequences(List<int> sizes)
        {
            // No sizes gives [0,0,0,0], which ExpandFlatSequences turns back into an empty list.
            if (sizes == null || sizes.Count == 0)
            {
                return new List<int> { 0, 0, 0, 0 };
            }

            // Groups equal sizes and orders the groups by length, longest first, so the longer
            // length is always written first.
            var groups = sizes.GroupBy(s => s)
                             .OrderByDescending(g => g.Key)
                             .ToList();

            if (groups.Count == 0)
            {
                return new List<int> { 0, 0, 0, 0 };
            }
            // A single length is written with one less as its shorter length and a count of 0, so
            // it expands back unchanged. Example: [12,12] gives [12,11,2,0].
            if (groups.Count == 1)
            {
                return new List<int> { groups[0].Key, groups[0].Key - 1, groups[0].Count(), 0 };
            }

            // Writes the two longest distinct lengths and their counts. Example: [15,15,14] gives
            // [15,14,2,1].
            return new List<int>
            {
                groups[0].Key,
                groups[1].Key,
                groups[0].Count(),
                groups[1].Count()
            };
        }

        /// <summary>
        /// Check if a grid JSON represents a perfectly connected, unsplit grid.
        /// A grid is considered connected if all panels form a single connected component.
        /// </summary>
        public static bool IsGridConnected(string gridJson)
        {
            try
            {
                var grid = JsonConvert.DeserializeObject<SplitterGrid>(gridJson);
                // Null input, a missing row list or no rows count as connected.
                if (grid == null || grid.Rows == null || grid.Rows.Count == 0)
                    return true; // Empty grid is "connected" (no split needed)

                // Collect panels
                var panelSet = new HashSet<Tuple<int, int>>();
                for (int r = 0; r < grid.Rows.Count; r++)
                {
                    if (grid.Rows[r].Panels != null)
                    {
                        for (int c = 0; c < grid.Rows[r].Panels.Count; c++)
                        {
                            if (grid.Rows[r].Panels[c].Code == 1)
                            {
                                panelSet.Add(Tuple.Create(r, c));
                            }
                        }
                    }
                }

                // A grid with no panels counts as connected.
                if (panelSet.Count == 0) return true;

                // BFS to check connectivity using diagonal-inclusive adjacency
                var visited = new HashSet<Tuple<int, int>>();
                var queue = new Queue<Tuple<int, int>>();
                // Breadth-first search from an arbitrary panel; the grid is connected when the
                // search reaches every panel.
                queue.Enqueue(panelSet.First());

                var neighbors = new[]
                {
                    Tuple.Create(-1, -1), Tuple.Create(-1, 0), Tuple.Create(-1, 1),
                    Tuple.Create(0, -1),  Tuple.Create(0, 1),
                    Tuple.Create(1, -1),  Tuple.Create(1, 0),  Tuple.Create(1, 1)
                };

                while (queue.Count > 0)
                {
                    var current = queue.Dequeue();
                    if (visited.Contains(current)) continue;
                    visited.Add(current);

                    foreach (var n in neighbors)
                    {
                        var next = Tuple.Create(current.Item1 + n.Item1, current.Item2 + n.Item2);
                        if (panelSet.Contains(next) && !visited.Contains(next))
                        {
                            queue.Enqueue(next);
                        }
                    }
                }

                return visited.Count == panelSet.Count;
            }
            catch
            {
                // Exceptions also report true, so a malformed grid is never flagged as
                // disconnected.
                return true; // On error, assume connected to avoid unnecessary splits
            }
        }

        /// <summary>
        /// Find all connected components in a grid (for checking if a split actually disconnected things).
        /// </summary>
        public static List<HashSet<Tuple<int, int>>> FindConnectedComponents(string gridJson)
        {
            // Positions are (row, column) pairs in the grid's own coordinates.
            var components = new List<HashSet<Tuple<int, int>>>();

            try
            {
                var grid = JsonConvert.DeserializeObject<SplitterGrid>(gridJson);
                if (grid == null || grid.Rows == null || grid.Rows.Count == 0)
                    return components;

                // Find all panels
                var panelSet = new HashSet<Tuple<int, int>>();
                for (int r = 0; r < grid.Rows.Count; r++)
                {
                    if (grid.Rows[r].Panels != null)
                    {
                        for (int c = 0; c < grid.Rows[r].Panels.Count; c++)
                        {
                            if (grid.Rows[r].Panels[c].Code == 1)
                            {
                                panelSet.Add(Tuple.Create(r, c));
                            }
                        }
                    }
                }

                var visited = new HashSet<Tuple<int, int>>();
                var neighbors = new[]
                {
                    Tuple.Create(-1, -1), Tuple.Create(-1, 0), Tuple.Create(-1, 1),
                    Tuple.Create(0, -1),  Tuple.Create(0, 1),
                    Tuple.Create(1, -1),  Tuple.Create(1, 0),  Tuple.Create(1, 1)
                };

                // Each panel not yet visited seeds one breadth-first component; the order of
                // components follows HashSet enumeration.
                foreach (var panel in panelSet)
                {
                    if (visited.Contains(panel)) continue;

                    var component = new HashSet<Tuple<int, int>>();
                    var queue = new Queue<Tuple<int, int>>();
                    queue.Enqueue(panel);

                    while (queue.Count > 0)
                    {
                        var current = queue.Dequeue();
                        if (visited.Contains(current)) continue;
                        visited.Add(current);
                        component.Add(current);

                        foreach (var n in neighbors)
                        {
                            var next = Tuple.Create(current.Item1 + n.Item1, current.Item2 + n.Item2);
                            if (panelSet.Contains(next) && !visited.Contains(next))
                            {
                                queue.Enqueue(next);
                            }
                        }
                    }

                    components.Add(component);
                }
            }
            catch
            {
                // Ignore errors, return what we have
            }

            // After an exception, the components found before it are returned.
            return components;
        }
    }
}
