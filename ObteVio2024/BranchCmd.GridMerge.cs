using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Xml.XPath;
using ObteVio;
using ObteVio_ScriptHost_Externals;
using ExternalSource;
using ObteVio.UI.Dialogs;
using Microsoft.ApplicationInsights;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using Test1.Telemetry;

using ArrayProcessing;
using CanvasDraw;
using Charts;
using DataModel;
using DatabaseMigration;
using Electrical;
using Optimization;
using ProjectData;
using SolarFarmer;
using Utils;
using AdWindows;
using System.Collections;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using ObteVio.UI.Dialogs;

namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {

        /// <summary>
        /// Find the position (row, col) of a panel by its handle/ID in the matrix
        /// </summary>
        private (int row, int col) FindPanelInMatrix(MatrixJson matrix, string handle)
        {
            // Scans row by row and returns the first match, so with duplicate Ids the upper-left
            // one wins. Ids are compared without regard to case. (-1, -1) means no panel has that
            // Id.
            for (int r = 0; r < matrix.Rows.Count; r++)
            {
                for (int c = 0; c < matrix.Rows[r].Panels.Count; c++)
                {
                    if (matrix.Rows[r].Panels[c].Id.Equals(handle, StringComparison.OrdinalIgnoreCase))
                    {
                        return (r, c);
                    }
                }
            }
            return (-1, -1);
        }

        /// <summary>
        /// Find a panel in a list of rows by its handle/ID
        /// Returns (-1, -1) if not found
        /// </summary>
        private (int row, int col) FindPanelInRows(List<PanelRowJson> rows, string handle)
        {
            // Same search as FindPanelInMatrix, but over a bare row list. The new grid exists only
            // as rows before it is merged, so it has no MatrixJson around it.
            for (int r = 0; r < rows.Count; r++)
            {
                for (int c = 0; c < rows[r].Panels.Count; c++)
                {
                    if (rows[r].Panels[c].Id.Equals(handle, StringComparison.OrdinalIgnoreCase))
                    {
                        return (r, c);
                    }
                }
            }
            return (-1, -1);
        }

        /// <summary>
        /// Merge grids with diagonal placement (1 panel offset from original jumper)
        /// Creates a staggered pattern for structural connectivity
        /// Tries every diagonal, then a rotated and (for single rows) a transposed grid, before falling back to a force merge
        /// </summary>

        private MatrixJson MergeGrids(
            MatrixJson originalMatrix,
            List<PanelRowJson> newGridRows,
            (int row, int col) originalPos,
            (int row, int col) newPanelPos,
            string relationship,
            string installationDesign = null)
        {
            // Try diagonal placements, preferred relationship first
            string[] diagonalOrder = new[] { "TopLeft", "TopRight", "BottomLeft", "BottomRight" }
                .OrderBy(d => d == relationship ? 0 : 1) // Preferred placement first
                .ToArray();

            // Each attempt builds a new matrix and leaves originalMatrix untouched, so a failed
            // attempt needs no cleanup. OrderBy is a stable sort. The preferred diagonal comes
            // first and the others keep the order TopLeft, TopRight, BottomLeft, BottomRight.
            foreach (string diagonal in diagonalOrder)
            {
                mWriter.WriteMessage($"\n*** Trying diagonal placement: {diagonal}");

                string errorMessage;
                var result = TryMergeGrids(originalMatrix, newGridRows, originalPos, newPanelPos, diagonal, out errorMessage);

                if (result != null)
                {
                    mWriter.WriteMessage($"\n*** Success with {diagonal} placement");
                    return result;
                }
                else
                {
                    mWriter.WriteMessage($"\n*** {diagonal} failed: {errorMessage}");
                }
            }

            // Orientation pre-check failed for all 4 diagonals. Before committing to a
            // physically-wrong merge (fingers in the wrong direction), try a 180° rotation
            // of the new grid — if the top-left panel now faces the jumper, try all 4
            // diagonals on the rotated grid.
            mWriter.WriteMessage("\n*** All original orientations failed. Trying 180° rotation...");
            // The rotated grid and the moved jumper position must stay together. The jumper index
            // is mirrored along with the cells, e.g. in a 3x2 grid (0,1) becomes (2,0).
            var rotated = Rotate180Grid(newGridRows, newPanelPos);
            var rotatedJumperPos = rotated.newJumperPos;

            // Rotated attempts reuse the same diagonal order, so the preferred relationship is
            // still tried first.
            foreach (string diagonal in diagonalOrder)
            {
                mWriter.WriteMessage($"\n*** Trying rotated grid with diagonal: {diagonal}");

                string errorMessage;
                var result = TryMergeGrids(
                    originalMatrix, rotated.newRows, originalPos, rotatedJumperPos,
                    diagonal, out errorMessage);

                if (result != null)
                {
                    mWriter.WriteMessage($"\n*** Success with rotated grid, {diagonal} placement");
                    return result;
                }
                else
                {
                    mWriter.WriteMessage($"\n*** Rotated {diagonal} failed: {errorMessage}");
                }
            }

            // SINGLE-ROW FALLBACK: If newGridRows is a single horizontal row with multiple
            // panels (e.g., user selected a horizontal run: - J - -), transpose it to vertical
            // stacking first. This handles the case where user selects a horizontal row instead
            // of a vertical column, which would cause PanelRowJson to be interpreted as columns.
            // The transposed grid (vertical stacking) is then used for all placement attempts.
            if (newGridRows.Count == 1 &&
                newGridRows[0].Panels.Count(p => p.Code == 1) > 1)
            {
                // A transpose only runs for one row holding two or more real panels (Code 1). A
                // single panel or a multi-row grid goes straight to the force merge.
                mWriter.WriteMessage($"\n*** Single-row grid detected. Trying row-to-column transpose...");
                var transposed = TransposeRowToColumn(newGridRows, newPanelPos);
                var transposedJumperPos = transposed.newJumperPos;

                // Try all 4 diagonals on the transposed grid
                foreach (string diagonal in diagonalOrder)
                {
                    mWriter.WriteMessage($"\n*** Trying transposed grid with diagonal: {diagonal}");

                    string errorMessage;
                    var result = TryMergeGrids(
                        originalMatrix, transposed.newRows, originalPos, transposedJumperPos,
                        diagonal, out errorMessage);

                    if (result != null)
                    {
                        mWriter.WriteMessage($"\n*** Success with transposed (row-to-column) grid, {diagonal} placement");
                        return result;
                    }
                    else
                    {
                        mWriter.WriteMessage($"\n*** Transposed {diagonal} failed: {errorMessage}");
                    }
                }

                // Also try 180° rotation of the transposed grid
                mWriter.WriteMessage($"\n*** Trying 180° rotation of transposed grid...");
                // Rotating a one-column stack reverses its order, so the jumper index n becomes
                // count-1-n.
                var rotatedTransposed = Rotate180Grid(transposed.newRows, transposedJumperPos);
                foreach (string diagonal in diagonalOrder)
                {
                    mWriter.WriteMessage($"\n*** Trying rotated transposed grid with diagonal: {diagonal}");

                    string errorMessage;
                    var result = TryMergeGrids(
                        originalMatrix, rotatedTransposed.newRows, originalPos,
                        rotatedTransposed.newJumperPos, diagonal, out errorMessage);

                    if (result != null)
                    {
                        mWriter.WriteMessage($"\n*** Success with rotated transposed grid, {diagonal} placement");
                        return result;
                    }
                    else
                    {
                        mWriter.WriteMessage($"\n*** Rotated transposed {diagonal} failed: {errorMessage}");
                    }
                }
            }

            // The force merge gets the unrotated, untransposed grid and the caller's relationship.
            // It does its own 180° rotation when needed.
            mWriter.WriteMessage("\n*** Strict diagonal placement failed. Using force merge fallback...");

            // Final fallback: use force merge
            return ForceMergeGrids(
                originalMatrix,
                newGridRows,
                originalPos,
                newPanelPos,
                relationship);
        }

        /// <summary>
        /// Fallback merge function that completely ignores adjacency constraints
        /// Uses force placement to ensure grids are always merged, even if physically impossible
        /// Use only when strict validation fails - DRC will catch any issues
        /// </summary>
        private MatrixJson ForceMergeGrids(
            MatrixJson originalMatrix,
            List<PanelRowJson> newGridRows,
            (int row, int col) originalPos,
            (int row, int col) newPanelPos,
            string relationship)
        {
            mWriter.WriteMessage($"\n*** Using fallback force merge with relationship: {relationship}");
            mWriter.WriteMessage($"\n*** Original jumper at [{originalPos.row},{originalPos.col}], new jumper at [{newPanelPos.row},{newPanelPos.col}] within new grid");

            // Create result matrix
            var result = new MatrixJson
            {
                Dwgname = originalMatrix.Dwgname,
                Modify = originalMatrix.Modify,
                Sequences = originalMatrix.Sequences
            };

            // Calculate grid dimensions
            int newGridHeight = newGridRows.Count;
            // Width is the longest row, so ragged new grids still get enough columns in the
            // result.
            int newGridWidth = newGridRows.Count > 0 ? newGridRows.Max(row => row.Panels.Count) : 0;

            int originalHeight = originalMatrix.Rows.Count;
            int originalWidth = originalMatrix.Rows.Count > 0 ? originalMatrix.Rows.Max(row => row.Panels.Count) : 0;

            // Calculate target position for new jumper based on relationship
            // This ensures the jumper fits adjacent even if grids would otherwise overlap
            int rowOffset = 0;
            int colOffset = 0;

            int jumperRelTargetRow = originalPos.row;  // where the new (ghost) jumper should land
            int jumperRelTargetCol = originalPos.col;
            switch (relationship)
            {
                case "TopLeft":
                case "TopRight":
                    jumperRelTargetRow = originalPos.row - 1;
                    jumperRelTargetCol = originalPos.col;
                    break;
                case "BottomLeft":
                case "BottomRight":
                    jumperRelTargetRow = originalPos.row + 1;
                    jumperRelTargetCol = originalPos.col;
                    break;
            }

            // Orientation fix for 1-panel-column grids (direction 1):
            // If the grid was placed above (Top*) but its fingers face away (newPanelPos row in
            // upper half), rotate 180° so the grid starts from the bottom and its fingers face
            // down toward the jumper. For Bottom*: rotate when the jumper row is in the lower half,
            // so the fingers face UP toward the jumper.
            bool topRel = relationship.StartsWith("Top");
            bool bottomRel = relationship.StartsWith("Bottom");
            // Integer division sets the split. With height 5, rows 0 and 1 are upper and rows 2 to
            // 4 are lower, so an odd middle row counts as lower half.
            bool isUpperHalf = newPanelPos.row < (newGridHeight / 2);
            bool isLowerHalf = newPanelPos.row >= (newGridHeight / 2);

            // A one-row grid is never rotated. Mirroring a single row would only swap columns, not
            // change which way the fingers face.
            if ((topRel && isUpperHalf && newGridHeight > 1) ||
                (bottomRel && isLowerHalf && newGridHeight > 1))
            {
                mWriter.WriteMessage($"\n*** Force merge: Rotating new grid 180° to correct finger direction for {relationship}");
                var rotated = Rotate180Grid(newGridRows, newPanelPos);
                newGridRows = rotated.newRows;
                newPanelPos = rotated.newJumperPos;
                newGridHeight = newGridRows.Count;
                newGridWidth = newGridRows.Count > 0 ? newGridRows.Max(row => row.Panels.Count) : 0;
            }

            // These offsets place the new grid's origin so its jumper lands on the target. Both
            // can be negative. For example, target row -1 with jumper row 2 gives rowOffset = -3.
            rowOffset = jumperRelTargetRow - newPanelPos.row;
            colOffset = jumperRelTargetCol - newPanelPos.col;

            mWriter.WriteMessage($"\nForce merge: new jumper target [{jumperRelTargetRow},{jumperRelTargetCol}], grid offset row={rowOffset}, col={colOffset}");

            // Calculate bounds
            int minRow = Math.Min(0, rowOffset);
            // The bounds cover both grids in original coordinates. Negative offsets push the
            // original down or right in the result. With rowOffset -3, height 4 and originalHeight
            // 5: minRow -3, maxRow 5, so 8 rows.
            int maxRow = Math.Max(originalHeight, rowOffset + newGridHeight);
            int minCol = Math.Min(0, colOffset);
            int maxCol = Math.Max(originalWidth, colOffset + newGridWidth);

            int finalRows = maxRow - minRow;
            int finalCols = maxCol - minCol;

            mWriter.WriteMessage($"\nForce merge: final matrix {finalRows} rows x {finalCols} cols");

            // Initialize result matrix with empty panels
            for (int r = 0; r < finalRows; r++)
            {
                var row = new PanelRowJson();
                for (int c = 0; c < finalCols; c++)
                {
                    row.Panels.Add(new PanelJson
                    {
                        Code = 0,
                        Id = "",
                        Seq = 0
                    });
                }
                result.Rows.Add(row);
            }

            // Place original matrix
            int originalRowOffset = -minRow;
            int originalColOffset = -minCol;

            for (int r = 0; r < originalMatrix.Rows.Count; r++)
            {
                for (int c = 0; c < originalMatrix.Rows[r].Panels.Count; c++)
                {
                    int targetRow = r + originalRowOffset;
                    int targetCol = c + originalColOffset;
                    // The PanelJson objects from the original are placed by reference, not copied,
                    // so the result shares them with originalMatrix.
                    result.Rows[targetRow].Panels[targetCol] = originalMatrix.Rows[r].Panels[c];
                }
            }

            // Place new grid
            int newRowOffsetFinal = rowOffset - minRow;
            int newColOffsetFinal = colOffset - minCol;

            int actuallyPlaced = 0;
            int skippedOverlaps = 0;

            for (int r = 0; r < newGridRows.Count; r++)
            {
                for (int c = 0; c < newGridRows[r].Panels.Count; c++)
                {
                    var panel = newGridRows[r].Panels[c];
                    if (panel.Code == 1)  // Panel has actual content
                    {
                        int targetRow = r + newRowOffsetFinal;
                        int targetCol = c + newColOffsetFinal;

                        // FORCE MERGE: Skip placement only if it would overlap with existing panel
                        // This prevents data corruption while still trying to merge as much as possible
                        var existingPanel = result.Rows[targetRow].Panels[targetCol];
                        // A cell counts as occupied only if it has both an Id and Code 1. A new
                        // panel over such a cell is dropped from the result, not moved elsewhere.
                        // The counters log how many were dropped.
                        if (!string.IsNullOrEmpty(existingPanel.Id) && existingPanel.Code == 1)
                        {
                            mWriter.WriteMessage($"\n  Force merge: skipping overlap at [{targetRow},{targetCol}]");
                            skippedOverlaps++;
                            continue; // Skip this panel - don't overwrite existing content
                        }

                        result.Rows[targetRow].Panels[targetCol] = panel;
                        actuallyPlaced++;
                    }
                }
            }

            mWriter.WriteMessage($"\nForce merge complete: placed {actuallyPlaced} panels, skipped {skippedOverlaps} overlaps");

            // Normalize to rectangular grid (pad shorter rows with empty cells)
            NormalizeMatrixRectangular(result);

            return result;
        }

        /// <summary>
        /// Rotate a grid 180 degrees (flip both horizontally and vertically)
        /// Returns the rotated grid and the new position of the jumper
        /// </summary>
        private (List<PanelRowJson> newRows, (int row, int col) newJumperPos) Rotate180Grid(
            List<PanelRowJson> grid,
            (int row, int col) jumperPos)
        {
            int height = grid.Count;
            // Width comes from the first row only. Every row must be at least that long, or the
            // indexing below throws.
            int width = height > 0 ? grid[0].Panels.Count : 0;
            var rotated = new List<PanelRowJson>();

            for (int r = 0; r < height; r++)
            {
                var newRow = new PanelRowJson();
                for (int c = 0; c < width; c++)
                {
                    // Rotate 180°: (r, c) -> (height-1-r, width-1-c)
                    int newR = height - 1 - r;
                    int newC = width - 1 - c;
                    newRow.Panels.Add(grid[newR].Panels[newC]);
                }
                rotated.Add(newRow);
            }

            // Jumper position after rotation
            var newJumperPos = (height - 1 - jumperPos.row, width - 1 - jumperPos.col);
            mWriter.WriteMessage($"\nRotated grid 180°: jumper moved from [{jumperPos.row},{jumperPos.col}] to [{newJumperPos.Item1},{newJumperPos.Item2}]");

            return (rotated, newJumperPos);
        }

        /// <summary>
        /// Transpose a single-row grid into a single COLUMN with COMPACT stacking (no empty slots between panels).
        /// This handles the case where PanelRowJson contains one row of horizontal panels (e.g., "- J - -"),
        /// but the actual intended grid is vertical (rows of panels stacked vertically).
        /// 
        /// IMPORTANT: Only reads actual panels (Code=1) from the single row, skipping empty slots (Code=0).
        /// Example: [1, 0, 1, 0] becomes 2 rows, NOT 4 rows.
        /// 
        /// This creates a new structure where each panel occupies its own row, resulting in:
        ///   - row 0: panelA
        ///   - row 1: panelB
        /// 
        /// instead of the original:
        ///   - PanelRowJson: [panelA, panelB]
        /// </summary>
        private (List<PanelRowJson> newRows, (int row, int col) newJumperPos) TransposeRowToColumn(
            List<PanelRowJson> grid,
            (int row, int col) jumperPos)
        {
            if (grid.Count != 1)
            {
                mWriter.WriteMessage($"\nTransposeRowToColumn: Expected 1 row, got {grid.Count}. Returning original.");
                return (grid, jumperPos);
            }

            var row = grid[0];
            var newRows = new List<PanelRowJson>();

            // COMPACT transposition: Only include actual panels (Code=1), skip empty slots (Code=0)
            // This prevents creating extra empty rows in the transposed column
            int transposedRowIndex = -1;
            int actualPanelCount = 0;

            for (int panelIdx = 0; panelIdx < row.Panels.Count; panelIdx++)
            {
                var panel = row.Panels[panelIdx];
                if (panel.Code == 1)  // Only include actual panels
                {
                    // Create a new row with just this panel
                    var newRow = new PanelRowJson();
                    newRow.Panels.Add(panel);
                    newRows.Add(newRow);

                    // Track compact row index for the jumper
                    if (panelIdx == jumperPos.col)
                    {
                        // The jumper is matched by column index, not Id. Its new row is its rank
                        // among the real panels. For [1,0,1,J] the jumper becomes row 2 of a 3-row
                        // column.
                        transposedRowIndex = actualPanelCount;
                    }
                    actualPanelCount++;
                }
            }

            // If the jumper column holds no Code 1 panel, the jumper falls back to row 0, the
            // first real panel.
            var newJumperPos = (transposedRowIndex >= 0 ? transposedRowIndex : 0, 0);

            mWriter.WriteMessage($"\nTransposed row to COMPACT column: {actualPanelCount} actual panels (from {row.Panels.Count} columns)");
            mWriter.WriteMessage($"\nJumper moved from [0,{jumperPos.col}] to [{newJumperPos.Item1},0]");

            return (newRows, newJumperPos);
        }

        /// <summary>
        /// Stack every actual panel (Code=1) of a grid into a single column, one panel per row.
        /// Returns the row index of the jumper panel through jumperRowIdx (0 if not found)
        /// </summary>
        private List<PanelRowJson> ForceStackToColumn(
            List<PanelRowJson> grid,
            string jumperHandle,
            out int jumperRowIdx)
        {
            var stacked = new List<PanelRowJson>();
            // Unlike TransposeRowToColumn, this matches the jumper by Id and flattens any number
            // of rows in row-major order. If the Id is missing, the jumper stays at 0.
            jumperRowIdx = 0;
            int stackedIndex = 0;

            foreach (var gridRow in grid)
            {
                foreach (var panel in gridRow.Panels)
                {
                    if (panel.Code == 1)
                    {
                        var newRow = new PanelRowJson();
                        newRow.Panels.Add(panel);
                        stacked.Add(newRow);

                        if (!string.IsNullOrEmpty(panel.Id) && panel.Id.Equals(jumperHandle, StringComparison.OrdinalIgnoreCase))
                        {
                            jumperRowIdx = stackedIndex;
                        }
                        stackedIndex++;
                    }
                }
            }

            return stacked;
        }

        /// <summary>
        /// Try to merge the new grid next to the original jumper using one diagonal placement.
        /// Prefers a cardinal shift when it creates no extra contact with the original grid.
        /// Returns null (with errorMessage set) when grids overlap, jumpers are not cardinally
        /// adjacent, or non-jumper panels touch cardinally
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

            var result = new MatrixJson
            {
                Dwgname = originalMatrix.Dwgname,
                Modify = originalMatrix.Modify,
                Sequences = originalMatrix.Sequences
            };

            int newGridHeight = newGridRows.Count;
            int newGridWidth = newGridRows.Count > 0 ? newGridRows.Max(row => row.Panels.Count) : 0;

            int originalHeight = originalMatrix.Rows.Count;
            int originalWidth = originalMatrix.Rows.Count > 0 ? originalMatrix.Rows.Max(row => row.Panels.Count) : 0;

            int rowOffset = 0;
            int colOffset = 0;
            int targetRow = 0;
            int targetCol = 0;

            switch (relationship)
            {
                case "TopLeft":
                    targetRow = originalPos.row - 1;
                    targetCol = originalPos.col - 1;
                    break;
                case "TopRight":
                    targetRow = originalPos.row - 1;
                    targetCol = originalPos.col + 1;
                    break;
                case "BottomLeft":
                    targetRow = originalPos.row + 1;
                    targetCol = originalPos.col - 1;
                    break;
                case "BottomRight":
                    targetRow = originalPos.row + 1;
                    targetCol = originalPos.col + 1;
                    break;
            }

            // Aligns the new jumper with the diagonal cell next to the original jumper. For
            // example, original jumper (0,3) with TopLeft targets (-1,2). A new jumper at (2,0)
            // gives offsets (-3, 2).
            rowOffset = targetRow - newPanelPos.row;
            colOffset = targetCol - newPanelPos.col;

            mWriter.WriteMessage($"\nPlacement strategy: {relationship}");
            mWriter.WriteMessage($"\nOriginal grid: {originalHeight} rows x {originalWidth} cols");
            mWriter.WriteMessage($"\nNew grid: {newGridHeight} rows x {newGridWidth} cols");
            mWriter.WriteMessage($"\nOriginal jumper at: [{originalPos.row},{originalPos.col}]");
            mWriter.WriteMessage($"\nNew jumper within new grid at: [{newPanelPos.row},{newPanelPos.col}]");
            mWriter.WriteMessage($"\nInitial target (diagonal): [{targetRow},{targetCol}]");

            // Candidate shifts from the diagonal target to a cardinal neighbour of the original jumper
            (int dRow, int dCol, string name)[] shifts = relationship.StartsWith("Top")
                ? new[] { (1, 0, "down"), (0, -1, "left"), (0, 1, "right"), (-1, 0, "up") }
                : new[] { (-1, 0, "up"), (0, -1, "left"), (0, 1, "right"), (1, 0, "down") };

            // Occupied positions of the original grid (original coordinates)
            var originalPositions = new HashSet<(int row, int col)>();
            for (int r = 0; r < originalMatrix.Rows.Count; r++)
            {
                for (int c = 0; c < originalMatrix.Rows[r].Panels.Count; c++)
                {
                    if (originalMatrix.Rows[r].Panels[c].Code == 1)
                    {
                        originalPositions.Add((r, c));
                    }
                }
            }

            // Occupied positions of the new grid (local coordinates)
            var newPositions = new HashSet<(int row, int col)>();
            for (int r = 0; r < newGridRows.Count; r++)
            {
                for (int c = 0; c < newGridRows[r].Panels.Count; c++)
                {
                    if (newGridRows[r].Panels[c].Code == 1)
                    {
                        newPositions.Add((r, c));
                    }
                }
            }

            bool shifted = false;
            // The first shift with no extra contact is taken. If none qualifies, the grid stays on
            // the diagonal, and the jumper adjacency check later rejects that placement.
            foreach (var shift in shifts)
            {
                int candidateRow = targetRow + shift.dRow;
                int candidateCol = targetCol + shift.dCol;
                int rowDistance = Math.Abs(originalPos.row - candidateRow);
                int colDistance = Math.Abs(originalPos.col - candidateCol);

                if ((rowDistance == 1 && colDistance == 0) || (rowDistance == 0 && colDistance == 1))
                {
                    int candidateRowOffset = candidateRow - newPanelPos.row;
                    int candidateColOffset = candidateCol - newPanelPos.col;
                    bool touchesOriginal = false;

                    // This test skips only the new jumper. A non-jumper new panel beside the
                    // original jumper still counts as contact, so it is stricter than
                    // ValidateNoCardinalAdjacency. Coordinates here are original-grid coordinates,
                    // before the result is shifted.
                    foreach (var pos in newPositions)
                    {
                        if (pos.row == newPanelPos.row && pos.col == newPanelPos.col)
                            continue;

                        int placedRow = pos.row + candidateRowOffset;
                        int placedCol = pos.col + candidateColOffset;

                        // Only the four cardinal neighbours count. Diagonal contact between the
                        // grids is allowed.
                        foreach (var neighbor in new[] { (placedRow - 1, placedCol), (placedRow + 1, placedCol), (placedRow, placedCol - 1), (placedRow, placedCol + 1) })
                        {
                            if (originalPositions.Contains(neighbor))
                            {
                                touchesOriginal = true;
                                break;
                            }
                        }

                        if (touchesOriginal)
                            break;
                    }

                    if (!touchesOriginal)
                    {
                        mWriter.WriteMessage($"\n*** Shifting {shift.name} for CARDINAL adjacency instead of diagonal");
                        targetRow = candidateRow;
                        targetCol = candidateCol;
                        rowOffset = candidateRowOffset;
                        colOffset = candidateColOffset;
                        shifted = true;
                        break;
                    }
                }
            }

            if (!shifted)
            {
                mWriter.WriteMessage("\n*** No valid cardinal shift found - using diagonal adjacency");
            }

            mWriter.WriteMessage($"\nFinal target for new jumper: [{targetRow},{targetCol}]");
            mWriter.WriteMessage($"\nNew grid placed at rowOffset={rowOffset}, colOffset={colOffset}");
            mWriter.WriteMessage($"\nNew grid will occupy rows [{rowOffset}, {rowOffset + newGridHeight}) and cols [{colOffset}, {colOffset + newGridWidth})");

            // Calculate bounds
            int minRow = Math.Min(0, rowOffset);
            int maxRow = Math.Max(originalHeight, rowOffset + newGridHeight);
            int minCol = Math.Min(0, colOffset);
            int maxCol = Math.Max(originalWidth, colOffset + newGridWidth);

            int finalRows = maxRow - minRow;
            int finalCols = maxCol - minCol;

            mWriter.WriteMessage($"\nFinal matrix dimensions: {finalRows} rows x {finalCols} cols");

            // Only a message is logged. The merge still goes ahead at any size.
            if (finalRows > 30 || finalCols > 30)
            {
                mWriter.WriteMessage($"\n*** Grid size {finalRows}x{finalCols} exceeds 30x30 - will require grid splitting");
            }

            // Initialize result matrix with empty panels
            for (int r = 0; r < finalRows; r++)
            {
                var row = new PanelRowJson();
                for (int c = 0; c < finalCols; c++)
                {
                    row.Panels.Add(new PanelJson
                    {
                        Code = 0,
                        Id = "",
                        Seq = 0
                    });
                }
                result.Rows.Add(row);
            }

            // These sets hold result coordinates, after the minRow/minCol shift.
            // ValidateNoCardinalAdjacency expects them in that frame.
            var originalGridPositions = new HashSet<(int row, int col)>();
            var newGridPositions = new HashSet<(int row, int col)>();

            // Place original matrix
            int originalRowOffset = -minRow;
            int originalColOffset = -minCol;

            mWriter.WriteMessage($"\nOriginal matrix placed at offset: row={originalRowOffset}, col={originalColOffset}");

            for (int r = 0; r < originalMatrix.Rows.Count; r++)
            {
                for (int c = 0; c < originalMatrix.Rows[r].Panels.Count; c++)
                {
                    int resultRow = r + originalRowOffset;
                    int resultCol = c + originalColOffset;
                    result.Rows[resultRow].Panels[resultCol] = originalMatrix.Rows[r].Panels[c];

                    if (originalMatrix.Rows[r].Panels[c].Code == 1)
                    {
                        originalGridPositions.Add((resultRow, resultCol));
                    }
                }
            }

            // Place new grid
            int newRowOffsetFinal = rowOffset - minRow;
            int newColOffsetFinal = colOffset - minCol;
            int overlapCount = 0;

            for (int r = 0; r < newGridRows.Count; r++)
            {
                for (int c = 0; c < newGridRows[r].Panels.Count; c++)
                {
                    var panel = newGridRows[r].Panels[c];
                    if (panel.Code == 1)
                    {
                        int resultRow = r + newRowOffsetFinal;
                        int resultCol = c + newColOffsetFinal;

                        mWriter.WriteMessage($"\n  Placing panel '{panel.Id}' at [{resultRow},{resultCol}] (from local [{r},{c}])");

                        var existingPanel = result.Rows[resultRow].Panels[resultCol];
                        // Overlaps are counted across the whole grid before failing, so the log
                        // lists every clash. The caller then gets null and tries the next
                        // placement.
                        if (!string.IsNullOrEmpty(existingPanel.Id) && existingPanel.Code == 1)
                        {
                            overlapCount++;
                            mWriter.WriteMessage($"\n  ERROR: Would overwrite panel at [{resultRow},{resultCol}]!");
                            mWriter.WriteMessage($"\n    Existing Id={existingPanel.Id}, Would be replaced by Id={panel.Id}");
                        }
                        else
                        {
                            result.Rows[resultRow].Panels[resultCol] = panel;
                            newGridPositions.Add((resultRow, resultCol));
                        }
                    }
                }
            }

            if (overlapCount > 0)
            {
                errorMessage = $"Grids overlap - {overlapCount} panels would be overwritten";
                mWriter.WriteMessage($"\n*** {errorMessage}");
                return null;
            }

            // Verify that the two jumpers touch cardinally
            var originalJumperInResult = (row: originalPos.row + originalRowOffset, col: originalPos.col + originalColOffset);
            var newJumperInResult = (row: newPanelPos.row + newRowOffsetFinal, col: newPanelPos.col + newColOffsetFinal);

            mWriter.WriteMessage($"\nOriginal jumper in result: [{originalJumperInResult.row},{originalJumperInResult.col}]");
            mWriter.WriteMessage($"\nNew jumper in result: [{newJumperInResult.row},{newJumperInResult.col}]");

            int jumperRowDistance = Math.Abs(originalJumperInResult.row - newJumperInResult.row);
            int jumperColDistance = Math.Abs(originalJumperInResult.col - newJumperInResult.col);

            // Exactly one step in a row or a column is allowed. Diagonal (1,1) and coincident
            // (0,0) positions are both rejected.
            if (!((jumperRowDistance == 1 && jumperColDistance == 0) || (jumperRowDistance == 0 && jumperColDistance == 1)))
            {
                errorMessage = $"Jumper panels are not cardinally adjacent (distance: row={jumperRowDistance}, col={jumperColDistance})";
                mWriter.WriteMessage($"\n*** {errorMessage}");
                return null;
            }

            mWriter.WriteMessage("\n*** Jumper panels ARE cardinally adjacent - checking for invalid cardinal adjacencies...");

            var validation = ValidateNoCardinalAdjacency(result, originalGridPositions, newGridPositions, originalJumperInResult, newJumperInResult);
            if (!validation.isValid)
            {
                errorMessage = validation.error;
                return null;
            }

            // This counts cells with a non-empty Id whatever their Code. It is used only for the
            // log line.
            int validPanelCount = 0;
            for (int r = 0; r < result.Rows.Count; r++)
            {
                for (int c = 0; c < result.Rows[r].Panels.Count; c++)
                {
                    if (!string.IsNullOrEmpty(result.Rows[r].Panels[c].Id))
                    {
                        validPanelCount++;
                    }
                }
            }

            mWriter.WriteMessage($"\nTotal valid panels in merged matrix: {validPanelCount}");

            // Every result row already has finalCols cells. Normalizing only guarantees a
            // rectangular shape for later readers such as DetectIslands.
            NormalizeMatrixRectangular(result);

            return result;
        }

        /// <summary>
        /// Check that no panel of the new grid (other than its jumper) touches a panel of the
        /// original grid (other than its jumper) in a cardinal direction
        /// </summary>
        private (bool isValid, string error) ValidateNoCardinalAdjacency(
            MatrixJson result,
            HashSet<(int row, int col)> originalGridPositions,
            HashSet<(int row, int col)> newGridPositions,
            (int row, int col) originalJumperPos,
            (int row, int col) newJumperPos)
        {
            int[] rowDeltas = { -1, 1, 0, 0 };
            int[] colDeltas = { 0, 0, -1, 1 };
            var violations = new List<string>();

            // Contact from the new jumper, or to the original jumper, is exempt. The jumper pair
            // may also touch other panels in the opposite grid.
            foreach (var pos in newGridPositions)
            {
                int row = pos.row;
                int col = pos.col;

                if (row == newJumperPos.row && col == newJumperPos.col)
                    continue;

                for (int dir = 0; dir < 4; dir++)
                {
                    int neighborRow = row + rowDeltas[dir];
                    int neighborCol = col + colDeltas[dir];

                    if (!originalGridPositions.Contains((neighborRow, neighborCol)))
                        continue;

                    if (neighborRow == originalJumperPos.row && neighborCol == originalJumperPos.col)
                        continue;

                    string originalId = result.Rows[neighborRow].Panels[neighborCol].Id;
                    string newId = result.Rows[row].Panels[col].Id;
                    violations.Add($"[{row},{col}]({newId}) <-> [{neighborRow},{neighborCol}]({originalId})");
                    mWriter.WriteMessage($"\n  Invalid cardinal adjacency: new[{row},{col}] ({newId}) <-> orig[{neighborRow},{neighborCol}] ({originalId})");
                }
            }

            if (violations.Count > 0)
            {
                // The message lists at most three pairs plus a count of the rest. All violations
                // are still written to the log.
                return (false, "Non-jumper cardinal adjacencies found: " + string.Join(", ", violations.Take(3)) +
                    (violations.Count > 3 ? $" and {violations.Count - 3} more" : ""));
            }

            return (true, null);
        }

        /// <summary>
        /// Find groups of panels (Code=1) connected in any of the 8 directions
        /// </summary>
        private List<List<(int row, int col)>> DetectIslands(MatrixJson matrix)
        {
            var islands = new List<List<(int row, int col)>>();
            if (matrix == null || matrix.Rows == null || matrix.Rows.Count == 0)
                return islands;

            int rows = matrix.Rows.Count;
            // Width comes from the first row, so the matrix must be rectangular, as
            // NormalizeMatrixRectangular makes it.
            int cols = matrix.Rows[0].Panels.Count;
            bool[,] visited = new bool[rows, cols];
            // The search uses eight neighbours, so diagonally touching grids form one island, the
            // same contact TryMergeGrids allows.
            int[] rowDeltas = { -1, -1, -1, 0, 0, 1, 1, 1 };
            int[] colDeltas = { -1, 0, 1, -1, 1, -1, 0, 1 };

            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    if (visited[r, c] || matrix.Rows[r].Panels[c].Code != 1)
                        continue;

                    var island = new List<(int row, int col)>();
                    var queue = new Queue<(int row, int col)>();
                    queue.Enqueue((r, c));
                    // Cells are marked visited when enqueued, not when dequeued, so no cell enters
                    // the queue twice.
                    visited[r, c] = true;

                    while (queue.Count > 0)
                    {
                        var current = queue.Dequeue();
                        island.Add((current.row, current.col));

                        for (int dir = 0; dir < 8; dir++)
                        {
                            int nr = current.row + rowDeltas[dir];
                            int nc = current.col + colDeltas[dir];
                            if (nr >= 0 && nr < rows && nc >= 0 && nc < cols &&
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

            return islands;
        }

        /// <summary>
        /// Pad shorter rows with empty cells so every row has the same width
        /// </summary>
        private void NormalizeMatrixRectangular(MatrixJson matrix)
        {
            if (matrix == null || matrix.Rows == null || matrix.Rows.Count == 0)
                return;

            // With no row shorter than the longest, nothing changes. Empty rows stay as they are
            // only when every row is empty.
            int maxCols = matrix.Rows.Max(row => row.Panels.Count);

            foreach (var row in matrix.Rows)
            {
                while (row.Panels.Count < maxCols)
                {
                    row.Panels.Add(new PanelJson
                    {
                        Code = 0,
                        Id = "",
                        Seq = 0
                    });
                }
            }
        }

        /// <summary>
        /// Surround the matrix JSON with a border of empty panels (one row/column on each side)
        /// </summary>
        private void PadMatrixJsonForSolver(JObject jsonObj)
        {
            var rows = jsonObj["Rows"] as JArray;
            if (rows == null || rows.Count == 0)
                return;

            // Width comes from the first row. Border rows get that width plus 2, e.g. a 3x4 grid
            // becomes 5x6.
            int colCount = (rows[0]["Panels"] as JArray)?.Count ?? 0;
            int newColCount = colCount + 2;

            var emptyPanel = new JObject
            {
                ["Code"] = 0,
                ["Id"] = "",
                ["Seq"] = 0,
                ["InverterId"] = -1,
                ["StringInputNumber"] = 0
            };

            Func<JObject> createEmptyRow = () =>
            {
                var emptyRow = new JObject();
                var panels = new JArray();
                for (int c = 0; c < newColCount; c++)
                {
                    // Each border cell is its own DeepClone, so editing one later in the JSON does
                    // not touch any other.
                    panels.Add(emptyPanel.DeepClone());
                }
                emptyRow["Panels"] = panels;
                return emptyRow;
            };

            foreach (JToken rowToken in rows)
            {
                // A row without a Panels array gets no side padding and stays narrower than the
                // border rows.
                var panels = ((JObject)rowToken)["Panels"] as JArray;
                if (panels != null)
                {
                    panels.Insert(0, emptyPanel.DeepClone());
                    panels.Add(emptyPanel.DeepClone());
                }
            }

            // The border rows are added after the side padding so the loop above does not pad them
            // a second time.
            rows.Insert(0, createEmptyRow());
            rows.Add(createEmptyRow());
        }
    }
}
