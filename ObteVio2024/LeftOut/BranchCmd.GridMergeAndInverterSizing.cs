using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System.Security.Cryptography;
using System.Collections;
using Test1.Telemetry;
using ObteVio;

namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {

        # region "Row to Column Transposition for L1 Gang Up"

        /// <summary>
        /// Transposes a single-row grid into a single-column grid.
        /// Used when combining L1 stacks horizontally - the stack grid is 1 row x N cols,
        /// but the L1 inverter grid is N rows x 1 col (vertical stacking).
        /// </summary>
        /// <param name="grid">Single-row grid (1 x N) containing panels</param>
        /// <param name="jumperPos">Jumper position in original grid (should be [0, colIndex])</param>
        /// <returns>Tuple of (transposed grid as N x 1, new jumper position as [rowIndex, 0])</returns>
        private (List<PanelRowJson> Grid, (int row, int col) JumperPos) TransposeRowToColumn(
            List<PanelRowJson> grid,
            (int row, int col) jumperPos)
        {
            // Any grid that does not have exactly one row is returned unchanged with its jumper
            // position, after a message is logged.
            if (grid.Count != 1)
            {
                mWriter.WriteMessage($"\nTransposeRowToColumn: Expected 1 row, got {grid.Count}. Returning original.");
                return (grid, jumperPos);
            }

            var sourceRow = grid[0];
            var newGrid = new List<PanelRowJson>();

            // Track where jumper ends up
            int newJumperRowIdx = -1;
            int actualPanelIndex = 0;  // Track actual panel count, not grid position

            // Transpose: each panel in the single row becomes its own row
            // IMPORTANT: Only include actual panels (Code == 1), skip padding (Code == 0)
            for (int colIdx = 0; colIdx < sourceRow.Panels.Count; colIdx++)
            {
                var panel = sourceRow.Panels[colIdx];
                // Padding cells are dropped, so the new column holds only real panels. Row indices
                // therefore count panels rather than the original column positions.
                if (panel.Code == 1)  // Only actual panels, NOT padding
                {
                    var newRow = new PanelRowJson();
                    newRow.Panels.Add(panel);  // Single panel per row = vertical column
                    newGrid.Add(newRow);

                    // Check if this is the jumper panel by original COLUMN position
                    if (colIdx == jumperPos.col)
                    {
                        newJumperRowIdx = actualPanelIndex;
                    }

                    actualPanelIndex++;  // Increment after using current value
                }
            }

            // New jumper position: at the row where jumper was found
            var newJumperPos = (row: newJumperRowIdx >= 0 ? newJumperRowIdx : 0, col: 0);

            mWriter.WriteMessage($"\nTransposed row to COMPACT column: {actualPanelIndex} actual panels (from {sourceRow.Panels.Count} columns)");
            mWriter.WriteMessage($"\nJumper moved from [{0},{jumperPos.col}] to [{newJumperPos.row},{0}]");

            return (newGrid, newJumperPos);
        }

        /// <summary>
        /// FORCE-STACKS a grid into a single column by extracting all panels.
        /// This is used for L1 inverter gang-up to ensure all panels are in ONE column,
        /// regardless of how the matrix was constructed (horizontal rows vs actual column structure).
        /// </summary>
        /// <param name="grid">Grid to stack (may have multiple panels per row)</param>
        /// <param name="jumperHandle">Handle of the jumper panel</param>
        /// <param name="jumperRowIdx">Output: row index of jumper in new single-column grid</param>
        /// <returns>Grid with each panel getting its own row (panels stacked vertically)</returns>
        private List<PanelRowJson> ForceStackToColumn(
            List<PanelRowJson> grid,
            string jumperHandle,
            out int jumperRowIdx)
        {
            var newGrid = new List<PanelRowJson>();
            jumperRowIdx = 0;
            int currentRow = 0;

            // Extract every panel from every row and create a new row for each
            foreach (var row in grid)
            {
                foreach (var panel in row.Panels)
                {
                    // Panels are taken in row-major order, and padding is dropped. If no Id
                    // matches the jumper handle, the jumper row stays 0.
                    if (panel.Code == 1)
                    {
                        // Create a new row with just this one panel
                        var newRow = new PanelRowJson();
                        newRow.Panels.Add(panel);
                        newGrid.Add(newRow);

                        // Check if this is the jumper
                        if (!string.IsNullOrEmpty(panel.Id) &&
                            panel.Id.Equals(jumperHandle, StringComparison.OrdinalIgnoreCase))
                        {
                            jumperRowIdx = currentRow;
                        }

                        currentRow++;
                    }
                }
            }

            return newGrid;
        }

        #endregion

        #region "Matrix Grid Merging for Distribution"

        /// <summary>
        /// Attempts to merge a new inverter's grid with an existing matrix at a diagonal position.
        /// Returns the merged matrix, or null if merge fails.
        /// </summary>
        private MatrixJson TryMergeGrids(
            MatrixJson originalMatrix,
            List<PanelRowJson> newGridRows,
            (int row, int col) originalPos,
            (int row, int col) newPanelPos,
            string relationship,
            out string errorMessage)
        {
            errorMessage = null;

            // Create merged matrix
            var merged = new MatrixJson();
            merged.Dwgname = originalMatrix.Dwgname;
            merged.Modify = originalMatrix.Modify;
            merged.Sequences = originalMatrix.Sequences;

            // New grid dimensions
            int newRows = newGridRows.Count;
            int newCols = newGridRows.Count > 0 ? newGridRows.Max(r => r.Panels.Count) : 0;

            // Original grid dimensions (existing)
            int origRows = originalMatrix.Rows.Count;
            int origCols = originalMatrix.Rows.Count > 0 ? originalMatrix.Rows.Max(r => r.Panels.Count) : 0;

            // Calculate offsets for the new grid in the merged matrix
            // The new jumper panel will be placed at the diagonal position relative to original jumper
            // We need to calculate where the new grid should be so that its jumper ends up diagonal

            int rowOffset = 0;
            int colOffset = 0;

            // Initialize target position - will be adjusted via adjacency checks
            int targetRow = 0, targetCol = 0;
            // An unrecognised relationship leaves the target at [0,0], and the placement is worked
            // out from that point.
            switch (relationship)
            {
                case "TopLeft": targetRow = originalPos.row - 1; targetCol = originalPos.col - 1; break;
                case "TopRight": targetRow = originalPos.row - 1; targetCol = originalPos.col + 1; break;
                case "BottomLeft": targetRow = originalPos.row + 1; targetCol = originalPos.col - 1; break;
                case "BottomRight": targetRow = originalPos.row + 1; targetCol = originalPos.col + 1; break;
            }

            // New grid's jumper is at newPanelPos within the new grid
            // We want to place the entire new grid such that its jumper lands at (targetRow, targetCol)
            rowOffset = targetRow - newPanelPos.row;
            colOffset = targetCol - newPanelPos.col;

            mWriter.WriteMessage($"\nPlacement strategy: {relationship}");
            mWriter.WriteMessage($"\nOriginal grid: {origRows} rows x {origCols} cols");
            mWriter.WriteMessage($"\nNew grid: {newRows} rows x {newCols} cols");
            mWriter.WriteMessage($"\nOriginal jumper at: [{originalPos.row},{originalPos.col}]");
            mWriter.WriteMessage($"\nNew jumper within new grid at: [{newPanelPos.row},{newPanelPos.col}]");
            mWriter.WriteMessage($"\nInitial target (diagonal): [{targetRow},{targetCol}]");

            // Check if diagonal position conflicts with STRUCTURAL adjacency before proceeding
            var diagonalShifts = relationship.StartsWith("Top") ?
                new[] { (1, 0, "down"), (0, -1, "left"), (0, 1, "right"), (-1, 0, "up") } :
                new[] { (-1, 0, "up"), (0, -1, "left"), (0, 1, "right"), (1, 0, "down") };

            // First, identify actual panel positions (Code == 1) in original grid - STRUCTURAL panels only
            var originalStructuralPanelPositions = new HashSet<(int row, int col)>();
            for (int r = 0; r < originalMatrix.Rows.Count; r++)
            {
                for (int c = 0; c < originalMatrix.Rows[r].Panels.Count; c++)
                {
                    if (originalMatrix.Rows[r].Panels[c].Code == 1)
                    {
                        originalStructuralPanelPositions.Add((r, c));
                    }
                }
            }

            // Identify actual panel positions in new grid
            var newStructuralPanelPositions = new HashSet<(int row, int col)>();
            for (int r = 0; r < newGridRows.Count; r++)
            {
                for (int c = 0; c < newGridRows[r].Panels.Count; c++)
                {
                    if (newGridRows[r].Panels[c].Code == 1)
                    {
                        newStructuralPanelPositions.Add((r, c));
                    }
                }
            }

            bool shiftedToCardinal = false;
            foreach (var shift in diagonalShifts)
            {
                // Each shift moves the new jumper one step off the diagonal target. Example:
                // original jumper at [2,3] with TopRight gives target [1,4]; shifting down gives
                // [2,4], which sits directly right of [2,3].
                int testRow = targetRow + shift.Item1;
                int testCol = targetCol + shift.Item2;

                // Check if this is a proper cardinal adjacency (distance 1 in exactly one dimension)
                int deltaRow = Math.Abs(originalPos.row - testRow);
                int deltaCol = Math.Abs(originalPos.col - testCol);
                bool isCardinalShift = (deltaRow == 1 && deltaCol == 0) || (deltaRow == 0 && deltaCol == 1);

                // Only shifts that leave the new jumper exactly one step from the original jumper
                // in one axis count. Left and right from a Right target, for instance, either
                // return to the original column or move two columns away, so they fail this test.
                if (isCardinalShift)
                {
                    int testRowOffset = testRow - newPanelPos.row;
                    int testColOffset = testCol - newPanelPos.col;

                    // Check if placing new jumper at testRow would put other new STRUCTURAL panels next to original ones
                    bool wouldConflict = false;
                    foreach (var newStructPos in newStructuralPanelPositions)
                    {
                        // The new jumper is skipped here because it is meant to touch the original
                        // jumper. Every other new structural panel must have no original
                        // structural panel above, below, left or right of it.
                        if (newStructPos.row == newPanelPos.row && newStructPos.col == newPanelPos.col)
                        {
                            // Skip the jumper itself
                            continue;
                        }

                        // The offsets are relative to the original grid's coordinates before any
                        // negative offset is absorbed, so both sets of positions are compared in
                        // the same frame here.
                        int mergedRow = newStructPos.row + testRowOffset;
                        int mergedCol = newStructPos.col + testColOffset;

                        // Check if this new structural panel is adjacent to any ORIGINAL structural panel
                        var neighbors = new[] {
                            (mergedRow - 1, mergedCol), (mergedRow + 1, mergedCol),
                            (mergedRow, mergedCol - 1), (mergedRow, mergedCol + 1)
                        };

                        foreach (var neighbor in neighbors)
                        {
                            if (originalStructuralPanelPositions.Contains(neighbor))
                            {
                                wouldConflict = true;
                                break;
                            }
                        }
                        if (wouldConflict) break;
                    }

                    if (!wouldConflict)
                    {
                        mWriter.WriteMessage($"\n*** Shifting {shift.Item3} for CARDINAL adjacency instead of diagonal");
                        targetRow = testRow;
                        targetCol = testCol;
                        rowOffset = testRowOffset;
                        colOffset = testColOffset;
                        shiftedToCardinal = true;
                        break;
                    }
                }
            }

            // When no cardinal shift passes, the diagonal offsets are kept. The cardinal adjacency
            // check further down then rejects this placement, so a failed shift search means the
            // merge returns null.
            if (!shiftedToCardinal)
            {
                mWriter.WriteMessage("\n*** No valid cardinal shift found - using diagonal adjacency");
            }

            mWriter.WriteMessage($"\nFinal target for new jumper: [{targetRow},{targetCol}]");

            mWriter.WriteMessage($"\nNew grid placed at rowOffset={rowOffset}, colOffset={colOffset}");
            mWriter.WriteMessage($"\nNew grid will occupy rows [{rowOffset}, {rowOffset + newRows}) and cols [{colOffset}, {colOffset + newCols})");

            // Calculate total merged matrix dimensions
            int minRow = Math.Min(0, rowOffset);
            int maxRow = Math.Max(origRows, rowOffset + newRows);
            int minCol = Math.Min(0, colOffset);
            int maxCol = Math.Max(origCols, colOffset + newCols);

            int mergedTotalRows = maxRow - minRow;
            int mergedTotalCols = maxCol - minCol;

            mWriter.WriteMessage($"\nFinal matrix dimensions: {mergedTotalRows} rows x {mergedTotalCols} cols");

            // Check for grid splitting requirement
            if (mergedTotalRows > 30 || mergedTotalCols > 30)
            {
                mWriter.WriteMessage($"\n*** Grid size {mergedTotalRows}x{mergedTotalCols} exceeds 30x30 - will require grid splitting");
            }

            // Initialize merged grid with empty panels
            for (int r = 0; r < mergedTotalRows; r++)
            {
                var row = new PanelRowJson();
                for (int c = 0; c < mergedTotalCols; c++)
                {
                    // Every cell starts as its own Code 0 filler, so cells that neither grid
                    // covers stay empty and the resulting grid is fully rectangular.
                    row.Panels.Add(new PanelJson { Code = 0, Id = "", Seq = 0 });
                }
                merged.Rows.Add(row);
            }

            // Track ORIGINAL structural panel positions (Code == 1) in merged grid for adjacency checking
            var mergedOriginalPanelPositions = new HashSet<(int row, int col)>();
            var mergedNewPanelPositions = new HashSet<(int row, int col)>();

            // Copy original matrix at offset (-minRow, -minCol)
            int origOffsetRow = -minRow;
            int origOffsetCol = -minCol;

            mWriter.WriteMessage($"\nOriginal matrix placed at offset: row={origOffsetRow}, col={origOffsetCol}");

            for (int r = 0; r < originalMatrix.Rows.Count; r++)
            {
                for (int c = 0; c < originalMatrix.Rows[r].Panels.Count; c++)
                {
                    int mergedR = r + origOffsetRow;
                    int mergedC = c + origOffsetCol;
                    // The original panels are copied as shared references rather than clones. Any
                    // later change to a panel in the merged matrix therefore shows in the original
                    // matrix as well.
                    merged.Rows[mergedR].Panels[mergedC] = originalMatrix.Rows[r].Panels[c];

                    if (originalMatrix.Rows[r].Panels[c].Code == 1)
                    {
                        mergedOriginalPanelPositions.Add((mergedR, mergedC));
                    }
                }
            }

            // Copy new grid at offset (rowOffset - minRow, colOffset - minCol)
            int newOffsetRow = rowOffset - minRow;
            int newOffsetCol = colOffset - minCol;

            int overlapCount = 0;

            for (int r = 0; r < newGridRows.Count; r++)
            {
                for (int c = 0; c < newGridRows[r].Panels.Count; c++)
                {
                    int mergedR = r + newOffsetRow;
                    int mergedC = c + newOffsetCol;
                    var panel = newGridRows[r].Panels[c];

                    // IMPORTANT: Do NOT include padding panels (Code == 0) from the new grid!
                    // They would overwrite existing panels. Only place ACTUAL panels (Code == 1)
                    if (panel.Code == 1)
                    {
                        mWriter.WriteMessage($"\n  Placing panel '{panel.Id}' at [{mergedR},{mergedC}] (from local [{r},{c}])");

                        // Check for overlap - the target position should be empty
                        var existingPanel = merged.Rows[mergedR].Panels[mergedC];
                        // A cell counts as taken only when it holds a Code 1 panel with a
                        // non-empty Id. Overlaps are counted rather than stopping the loop, so the
                        // error message can report how many panels would be hit.
                        if (!string.IsNullOrEmpty(existingPanel.Id) && existingPanel.Code == 1)
                        {
                            overlapCount++;
                            mWriter.WriteMessage($"\n  ERROR: Would overwrite panel at [{mergedR},{mergedC}]!");
                            mWriter.WriteMessage($"\n    Existing Id={existingPanel.Id}, Would be replaced by Id={panel.Id}");
                        }
                        else
                        {
                            merged.Rows[mergedR].Panels[mergedC] = panel;

                            if (panel.Code == 1)
                            {
                                mergedNewPanelPositions.Add((mergedR, mergedC));
                            }
                        }
                    }
                }
            }

            // Returning null on any overlap means the caller never receives a partly merged grid.
            if (overlapCount > 0)
            {
                errorMessage = $"Grids overlap - {overlapCount} panels would be overwritten";
                mWriter.WriteMessage($"\n*** {errorMessage}");
                return null;
            }

            // Validate the original jumper and new jumper are adjacent
            var originalJumperInMerged = (originalPos.row + origOffsetRow, originalPos.col + origOffsetCol);
            var newJumperInMerged = (newPanelPos.row + newOffsetRow, newPanelPos.col + newOffsetCol);

            mWriter.WriteMessage($"\nOriginal jumper in result: [{originalJumperInMerged.Item1},{originalJumperInMerged.Item2}]");
            mWriter.WriteMessage($"\nNew jumper in result: [{newJumperInMerged.Item1},{newJumperInMerged.Item2}]");

            // Check adjacency (cardinal, not diagonal)
            int deltaRowCheck = Math.Abs(originalJumperInMerged.Item1 - newJumperInMerged.Item1);
            int deltaColCheck = Math.Abs(originalJumperInMerged.Item2 - newJumperInMerged.Item2);

            bool isCardinal = (deltaRowCheck == 1 && deltaColCheck == 0) || (deltaRowCheck == 0 && deltaColCheck == 1);

            if (!isCardinal)
            {
                errorMessage = $"Jumper panels are not cardinally adjacent (distance: row={deltaRowCheck}, col={deltaColCheck})";
                mWriter.WriteMessage($"\n*** {errorMessage}");
                return null;
            }

            mWriter.WriteMessage($"\n*** Jumper panels ARE cardinally adjacent - checking for invalid cardinal adjacencies...");

            // Validate no cardinal adjacencies exist between ORIGINAL and NEW grids
            // (except for the jumper-to-jumper connection which is intentional)
            var (cardinalCheckPassed, cardinalError) = ValidateNoCardinalAdjacency(
                merged,
                mergedOriginalPanelPositions,
                mergedNewPanelPositions,
                originalJumperInMerged,
                newJumperInMerged);

            if (!cardinalCheckPassed)
            {
                errorMessage = cardinalError;
                return null;
            }

            // Count total valid panels in merged matrix
            int totalMergedPanels = 0;
            for (int r = 0; r < merged.Rows.Count; r++)
            {
                for (int c = 0; c < merged.Rows[r].Panels.Count; c++)
                {
                    // This count includes any panel with a non-empty Id, whatever its Code. It is
                    // only logged.
                    if (!string.IsNullOrEmpty(merged.Rows[r].Panels[c].Id))
                    {
                        totalMergedPanels++;
                    }
                }
            }
            mWriter.WriteMessage($"\nTotal valid panels in merged matrix: {totalMergedPanels}");

            // Normalize the merged matrix to be fully rectangular
            NormalizeMatrixRectangular(merged);

            return merged;
        }

        /// <summary>
        /// Validates that there are no CARDINAL adjacencies between original and new grids,
        /// except for the intentional jumper-to-jumper connection.
        /// </summary>
        private (bool valid, string error) ValidateNoCardinalAdjacency(
            MatrixJson result,
            HashSet<(int, int)> originalGridPositions,
            HashSet<(int, int)> newGridPositions,
            (int row, int col) originalJumperPos,
            (int row, int col) newJumperPos)
        {
            int[] dr = { -1, 1, 0, 0 };  // Cardinal directions only
            int[] dc = { 0, 0, -1, 1 };
            var invalidAdjacencies = new List<string>();

            foreach (var pos in newGridPositions)
            {
                int r = pos.Item1;
                int c = pos.Item2;

                // Skip the new jumper - it's EXPECTED to be adjacent to original jumper
                if (r == newJumperPos.row && c == newJumperPos.col)
                    continue;

                // Check each cardinal direction
                for (int i = 0; i < 4; i++)
                {
                    int ar = r + dr[i];
                    int ac = c + dc[i];

                    // Check if adjacent position contains an ORIGINAL panel
                    if (originalGridPositions.Contains((ar, ac)))
                    {
                        // Found adjacency to original grid - check if it's the jumper-to-jumper connection
                        bool isJumperConnection = (ar == originalJumperPos.row && ac == originalJumperPos.col);

                        if (!isJumperConnection)
                        {
                            // Get panel Ids for logging
                            string origPanelId = result.Rows[ar].Panels[ac].Id;
                            string newPanelId = result.Rows[r].Panels[c].Id;
                            invalidAdjacencies.Add($"[{r},{c}]({newPanelId}) <-> [{ar},{ac}]({origPanelId})");
                            mWriter.WriteMessage($"\n  Invalid cardinal adjacency: new[{r},{c}] ({newPanelId}) <-> orig[{ar},{ac}] ({origPanelId})");
                        }
                    }
                }
            }

            if (invalidAdjacencies.Count > 0)
            {
                // Only the first three offending pairs are listed, so the message stays short on
                // large grids. The remaining pairs are reported as a count.
                return (false, $"Non-jumper cardinal adjacencies found: {string.Join(", ", invalidAdjacencies.Take(3))}" +
                    (invalidAdjacencies.Count > 3 ? $" and {invalidAdjacencies.Count - 3} more" : ""));
            }

            return (true, null);
        }

        // === ISLAND DETECTION METHODS ===

        /// <summary>
        /// Detects connected components (islands) using 8-directional connectivity (including diagonals).
        /// </summary>
        private List<List<(int row, int col)>> DetectIslands(MatrixJson matrix)
        {
            var islands = new List<List<(int, int)>>();

            if (matrix == null || matrix.Rows == null || matrix.Rows.Count == 0)
                return islands;

            int totalRows = matrix.Rows.Count;
            // The width is taken from row 0 alone, so every row must be at least that wide. Grids
            // from TryMergeGrids meet this after NormalizeMatrixRectangular. A shorter row would
            // throw here.
            int maxCols = matrix.Rows[0].Panels.Count;
            var visited = new bool[totalRows, maxCols];

            // 8-directional connectivity (including diagonals)
            int[] dr = { -1, -1, -1, 0, 0, 1, 1, 1 };
            int[] dc = { -1, 0, 1, -1, 1, -1, 0, 1 };

            for (int r = 0; r < totalRows; r++)
            {
                for (int c = 0; c < maxCols; c++)
                {
                    if (!visited[r, c] && matrix.Rows[r].Panels[c].Code == 1)
                    {
                        var island = new List<(int row, int col)>();
                        var queue = new Queue<(int row, int col)>();
                        queue.Enqueue((r, c));
                        // A cell is marked visited when it is queued, not when it is dequeued, so
                        // no cell is queued twice.
                        visited[r, c] = true;

                        while (queue.Count > 0)
                        {
                            var (curR, curC) = queue.Dequeue();
                            island.Add((curR, curC));

                            // Check all 8 directions
                            for (int dir = 0; dir < 8; dir++)
                            {
                                int nr = curR + dr[dir];
                                int nc = curC + dc[dir];

                                if (nr >= 0 && nr < totalRows && nc >= 0 && nc < maxCols &&
                                    !visited[nr, nc] && matrix.Rows[nr].Panels[nc].Code == 1)
                                {
                                    visited[nr, nc] = true;
                                    queue.Enqueue((nr, nc));
                                }
                            }
                        }
                        islands.Add(island);
                    }
                }
            }

            return islands;
        }

        /// <summary>
        /// Normalizes a matrix so all rows have the same number of columns.
        /// Pads shorter rows with empty panels (Code=0) to match the maximum width.
        /// </summary>
        private void NormalizeMatrixRectangular(MatrixJson matrix)
        {
            if (matrix == null || matrix.Rows == null || matrix.Rows.Count == 0)
                return;

            // Find maximum column count across all rows
            int maxCols = matrix.Rows.Max(row => row.Panels.Count);

            // Pad each row to match maximum width
            foreach (var row in matrix.Rows)
            {
                while (row.Panels.Count < maxCols)
                {
                    row.Panels.Add(new PanelJson { Code = 0, Id = "", Seq = 0 });
                }
            }
        }

        /// <summary>
        /// Pads a MatrixJson entry by adding a row of round padding around the matrx grid.
        /// </summary>
        private void PadMatrixJsonForSolver(Newtonsoft.Json.Linq.JObject jsonObj)
        {
            // One empty ring is added around the grid, so a grid of R rows by C columns becomes R
            // + 2 by C + 2. The new width is taken from row 0 only.
            var rows = jsonObj["Rows"] as Newtonsoft.Json.Linq.JArray;
            if (rows == null || rows.Count == 0)
            {
                return;
            }
            var origRowCount = rows.Count;
            int origColCount = (rows[0]["Panels"] as Newtonsoft.Json.Linq.JArray)?.Count ?? 0;

            int newColCount = origColCount + 2;
            // create empty panel template
            var emptyPanel = new Newtonsoft.Json.Linq.JObject
            {
                ["Code"] = 0,
                ["Id"] = "",
                ["Seq"] = 0,
                ["InverterId"] = -1,
                ["StringInputNumber"] = 0
            };

            Func<Newtonsoft.Json.Linq.JObject> makeEmptyRow = () =>
            {
                var rowObj = new Newtonsoft.Json.Linq.JObject();
                var panelsArr = new Newtonsoft.Json.Linq.JArray();

                for (int c = 0; c < newColCount; c++)
                {
                    // Every filler cell gets its own clone. A JToken that already has a parent
                    // cannot be added to a second array, and each cell must be a separate object.
                    panelsArr.Add(emptyPanel.DeepClone());
                }

                rowObj["Panels"] = panelsArr;
                return rowObj;
            };

            // add left and right columns to each existing row
            foreach (var rowToken in rows)
            {
                var row = (Newtonsoft.Json.Linq.JObject)rowToken;
                var panels = row["Panels"] as Newtonsoft.Json.Linq.JArray;
                if (panels != null)
                {
                    panels.Insert(0, emptyPanel.DeepClone());
                    panels.Add(emptyPanel.DeepClone());
                }
            }

            // add top and bottom rows to the grid
            rows.Insert(0, makeEmptyRow());
            rows.Add(makeEmptyRow());
        }

        /// <summary>
        /// Removes single padding row and columns from a MatrixJson to restore original dimensions.
        /// Reverses the effect of PadMatrixJsonForSolver.
        /// </summary>
        private void StripMatrixJsonPadding(Newtonsoft.Json.Linq.JObject jsonObj)
        {
            var rows = jsonObj["Rows"] as Newtonsoft.Json.Linq.JArray;
            // Fewer than three rows cannot hold a padding ring, so the grid is left as it is. This
            // method assumes the ring was added by PadMatrixJsonForSolver, and it removes the
            // outer rows and columns whatever they contain.
            if (rows == null || rows.Count < 3)  // Need at least top + 1 real row + bottom
            {
                return;
            }

            // Remove top and bottom rows
            rows.RemoveAt(rows.Count - 1);  // Remove bottom
            rows.RemoveAt(0);               // Remove top

            // Remove left and right columns from each remaining row
            foreach (var rowToken in rows)
            {
                var row = (Newtonsoft.Json.Linq.JObject)rowToken;
                var panels = row["Panels"] as Newtonsoft.Json.Linq.JArray;
                if (panels != null && panels.Count >= 2)
                {
                    panels.RemoveAt(panels.Count - 1);  // Remove right
                    panels.RemoveAt(0);                  // Remove left
                }
            }
        }

        /// <summary>
        /// Extracts panel handles for all panels in an island from the matrix.
        /// </summary>
        private List<string> ExtractIslandPanelHandles(MatrixJson matrix, List<(int row, int col)> positions)
        {
            var handles = new List<string>();

            foreach (var (r, c) in positions)
            {
                var panel = matrix.Rows[r].Panels[c];
                // Verify this is a structural panel (Code == 1) not padding
                if (panel.Code == 1 && !string.IsNullOrEmpty(panel.Id))
                {
                    handles.Add(panel.Id);
                }
            }

            return handles;
        }

        /// <summary>
        /// Checks for multiple islands in a panel group matrix and handles them appropriately.
        /// Returns true if islands were found and handled.
        /// </summary>
        private bool CheckAndHandleIslands(PanelGroupData pgdata)
        {
            if (pgdata?.matrixJson == null || pgdata?.panelGroupJson == null)
                return false;

            // Detect islands
            var islands = DetectIslands(pgdata.matrixJson);

            // An empty matrix and a single island both return false, and the grid is left
            // unchanged.
            if (islands.Count <= 1)
            {
                // No islands or just one island - no special handling needed
                return false;
            }

            // Multiple islands found - keep the largest, move the rest to jumper flow
            var largestIsland = islands.OrderByDescending(i => i.Count).First();
            var islandsToMove = islands.Where(i => i != largestIsland).ToList();

            // Collect all positions to remove (panels not in the largest island)
            var positionsToRemove = new HashSet<(int row, int col)>();
            foreach (var island in islandsToMove)
            {
                foreach (var pos in island)
                {
                    positionsToRemove.Add(pos);
                }
            }

            // Extract panel handles before removing (need to do this first)
            var handlesToMove = new List<string>();
            foreach (var island in islandsToMove)
            {
                handlesToMove.AddRange(ExtractIslandPanelHandles(pgdata.matrixJson, island));
            }

            // Remove island panels from the main grid
            foreach (var (r, c) in positionsToRemove)
            {
                if (r < pgdata.matrixJson.Rows.Count && c < pgdata.matrixJson.Rows[r].Panels.Count)
                {
                    pgdata.matrixJson.Rows[r].Panels[c].Code = 0; // Mark as empty for grid solver
                    pgdata.matrixJson.Rows[r].Panels[c].Id = "";
                    pgdata.matrixJson.Rows[r].Panels[c].Seq = 0;
                }
            }

            // Add island panels to jumper panels list
            int movedCount = 0;
            foreach (var handle in handlesToMove)
            {
                // Handles are compared without case, so a handle already in the jumper list is not
                // added twice. It is still removed from PanelHandlesList below.
                if (!pgdata.panelGroupJson.AddedPanelHandlesList.Contains(handle, StringComparer.OrdinalIgnoreCase))
                {
                    pgdata.panelGroupJson.AddedPanelHandlesList.Add(handle);
                    movedCount++;
                }

                // Also remove from PanelHandlesList so it doesn't get placed in grid by solver
                pgdata.panelGroupJson.PanelHandlesList.RemoveAll(h =>
                    string.Equals(h, handle, StringComparison.OrdinalIgnoreCase));
            }

            if (movedCount > 0)
            {
                mWriter.WriteMessage($"\nIsland detected: {movedCount} panels in {islandsToMove.Count} disconnected region(s) removed from main grid and added to jumper flow.");
            }

            // This returns false when every moved handle was already in the jumper list, even
            // though the grid cells were cleared.
            return movedCount > 0;
        }

        #endregion

        /// <summary>
        /// Calculate Y position for a row based on existing panel positions.
        /// Returns 0 if no panels found in row (will need fallback elsewhere).
        /// </summary>
        private double GetRowY(PanelRowJson row, Dictionary<string, Point2d> existingPanelPositions)
        {
            foreach (var panel in row.Panels)
            {
                // The row's position comes from the first of its panels that has a known location.
                // A return of 0 cannot be told apart from a real Y of 0.
                if (panel.Code == 1 && existingPanelPositions.ContainsKey(panel.Id))
                {
                    var pos = existingPanelPositions[panel.Id];
                    return pos.Y;
                }
            }
            return 0; // No panels in row, will need fallback
        }


        /// <summary>
        /// Get the number of strings that should be aggregated per inverter.
        /// Checks actual placed inverter blocks first, then draw settings.
        /// </summary>
        /// <param name="inverterNumber">The inverter number (1-based) to check.</param>
        /// <returns>Number of strings per inverter (e.g., 8, 12, 16).</returns>
        protected int GetStringsPerInverter(int inverterNumber)
        {
            // Any exception from the placed-block lookup is swallowed, and the method falls back
            // to drawing settings. Only L1 blocks with a positive input count match.
            try
            {
                // First: Check set inverter BlockReferences for actual input count
                var actualInv = App.gInverterList?.FirstOrDefault(i =>
                    i != null &&
                    !i.IsL2 &&  // L1 only - this is for L1 stringing
                    i.mNumber == inverterNumber &&
                    i.BoxInputCount > 0);

                if (actualInv != null)
                {
                    return actualInv.BoxInputCount;
                }
            }
            catch
            {
                // Fall through to settings check
            }

            // Second: Check DrawingPropertiesJson for inverter assignments
            // First try the active drawing's properties
            var dp = mDrawingProperties?.Default;

            if (dp?.InverterTypeAssignments != null &&
                dp.InverterTypeAssignments.TryGetValue(inverterNumber, out char typeIndex))
            {
                if (dp.InverterTypes != null &&
                    dp.InverterTypes.TryGetValue(typeIndex, out var config))
                {
                    return config.StringsPerInverter;
                }
            }

            // Last resort: Calculate from settings or use default
            return GetDefaultStringsPerInverter();
        }

        /// <summary>
        /// Get default strings per inverter based on settings.
        /// Prefers combiner box connections if enabled, otherwise MPPT-based calculation.
        /// </summary>
        protected int GetDefaultStringsPerInverter()
        {
            if (!mSettings.UseCombinerBox)
            {
                // Without combiner boxes, the count is MPPT inputs times strings per MPPT. For
                // example, 4 × 2 gives 8.
                return mSettings.NumMppt * mSettings.StringsPerMppt;
            }
            return mSettings.CombinerBoxConnections;
        }

        /// <summary>
        /// Get default strings per inverter based on settings and inverter layer.
        /// Uses combiner box connections for L1, MPPT-based calculation for L2.
        /// </summary>
        /// <param name="placingL1">True if placing L1 inverter, false for L2.</param>
        protected int GetDefaultStringsPerInverter(bool placingL1)
        {
            if (!placingL1)
            {
                // L2 inverters use MPPT-based calculation
                return mSettings.NumMppt * mSettings.StringsPerMppt;
            }

            // L1 inverters use combiner box connections
            return mSettings.CombinerBoxConnections;
        }

        private InverterSizingRecommendation TryRecommendL2InverterSizing(Transaction tr)
        {
            try
            {
                int modulePowerW = ResolveProjectModulePowerWatts();
                IReadOnlyList<PanelGroupDcCapacity> panelGroupCapacities = PanelGroupDcCapacityReader.ReadFromModelSpace(mDb, tr, modulePowerW);
                if (panelGroupCapacities.Count == 0)
                {
                    return null;
                }

                InverterSpec sizingSpec = ResolveL2InverterSpec();
                InverterSizingRecommendation recommendation = InverterSizingEngine.Recommend(panelGroupCapacities, sizingSpec);
                // A recommendation with zero or fewer inverters is treated as no result. Its
                // reason is logged only when it was not computed.
                if (recommendation.InverterCount <= 0)
                {
                    if (!recommendation.Computed && !string.IsNullOrWhiteSpace(recommendation.NotComputedReason))
                    {
                        mWriter.WriteMessage($"\nPanel-group inverter sizing not computed: {recommendation.NotComputedReason}");
                    }
                    return null;
                }

                return recommendation;
            }
            catch (Exception ex)
            {
                mWriter.WriteMessage($"\nUnable to compute panel-group inverter sizing: {ex.Message}");
                Telemetry.TrackException(ex, "BranchCmd.InverterAdd.L2PanelGroupSizing");
                return null;
            }
        }

        private int ResolveProjectModulePowerWatts()
        {
            // Sources are tried in this order: the project Pmp, the selected module's Pmax, the
            // active frame preset, and finally the fixed 535. Values are rounded to whole watts,
            // so 535.4 becomes 535, and a source that throws is skipped.
            try
            {
                double projectPmp = Properties.Settings.Default.Pmp;
                if (projectPmp > 0)
                {
                    return (int)Math.Round(projectPmp);
                }
            }
            catch
            {
                // Fall through to other sources.
            }

            try
            {
                string selectedModule = Properties.Settings.Default.ModuleSelection;
                if (!string.IsNullOrWhiteSpace(selectedModule))
                {
                    PVModule module = DBUtils.GetModuleFromDB(selectedModule);
                    if (module != null && module.Pmax > 0)
                    {
                        return (int)Math.Round(module.Pmax);
                    }
                }
            }
            catch
            {
                // Fall through to default frame preset.
            }

            try
            {
                FramePreset preset = new FramePresetStore().GetActive();
                if (preset != null && preset.ModulePowerWp > 0)
                {
                    return preset.ModulePowerWp;
                }
            }
            catch
            {
                // Final default below.
            }

            return 535;
        }

        private InverterSpec ResolveL2InverterSpec()
        {
            // Candidate names are kept in order of priority. A null or unknown name is passed to
            // FindByName, and if it finds no match the next candidate is tried, ending with the
            // catalog default.
            var candidateNames = new List<string>();
            try
            {
                candidateNames.Add(Properties.Settings.Default.L2InverterSelection);
            }
            catch
            {
                // Read next source.
            }

            try
            {
                FramePreset preset = new FramePresetStore().GetActive();
                candidateNames.Add(preset?.InverterTypeName);
            }
            catch
            {
                // Read next source.
            }

            try
            {
                candidateNames.Add(Properties.Settings.Default.InverterSelection);
            }
            catch
            {
                // Fallback below.
            }

            foreach (string candidateName in candidateNames)
            {
                InverterSpec spec = InverterCatalog.FindByName(candidateName);
                if (spec != null)
                {
                    return spec;
                }
            }

            return InverterCatalog.Default();
        }



    }
}
