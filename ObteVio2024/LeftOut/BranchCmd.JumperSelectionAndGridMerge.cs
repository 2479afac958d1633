/*
 * Runs the jumper step that links newly added panels to an existing panel group, and folds the new
 * panels into that group's panel matrix. GetUserPanelSelection highlights the existing group and
 * asks the user to pick an origin panel from it. It then highlights the new panels and asks for a
 * destination panel and a diagonal relationship, and cancelling any prompt goes through
 * ConfirmJumperCancel. BuildPanelGridRows turns the new panels' drawing positions into a
 * rectangular row/column grid along the row angle that GetOriginalGroupAngle reads from the
 * existing group. MergeGrids joins that grid to the existing matrix at the two jumper positions
 * passed in, trying each diagonal, then 180° rotation, then a transpose, and finally
 * ForceMergeGrids.
 */
#nullable disable
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;
// For MessageBoxIcon, MessageBoxButtons and MessageBox
using System.Windows.Forms;
namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        /// <summary>
        /// Prompts user to select origin panel from group and new panel that was added,
        /// then asks where the new panels lie relative to the existing ones.
        /// Returns (originPanel, newPanel, relationship) tuple, or (null, null, null) if cancelled.
        /// </summary>
        private (Panel, Panel, string) GetUserPanelSelection(Transaction tr, PanelGroupData pgdata, HashSet<string> existingHandles, List<Panel> newPanels)
        {
            // The Editor is used only for plain messages; entity picks, keyword prompts and screen
            // updates go through mPrompt.
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            // Records every entity highlighted in the current phase so it can be unhighlighted
            // later, including by the finally block on an early return or exception. The list is
            // cleared after each phase so nothing is unhighlighted twice.
            List<Entity> highlightedEntities = new List<Entity>();

            try
            {
                // Write before highlighting Panel Group
                ed.WriteMessage("\n\n>>> ORIGINAL GROUP panels are now HIGHLIGHTED <<<");

                // Highlight the Panel Group outline first
                if (tr.GetObject(pgdata.blockObjectId, OpenMode.ForRead) is BlockReference blkRef)
                {
                    // The group's outline block is lit along with its panels so the user can see
                    // which group the origin must come from.
                    blkRef.Highlight();
                    highlightedEntities.Add(blkRef);
                }

                // Highlight ONLY entities from the ORIGINAL sourceHandles
                foreach (string handle in existingHandles)
                {
                    // Each handle is resolved and opened separately, so a handle that fails is
                    // skipped instead of aborting the whole highlight pass.
                    try
                    {
                        ObjectId objId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handle);
                        if (objId != ObjectId.Null)
                        {
                            Entity ent = tr.GetObject(objId, OpenMode.ForRead) as Entity;
                            if (ent != null)
                            {
                                ent.Highlight();
                                highlightedEntities.Add(ent);
                            }
                        }
                    }
                    catch { continue; }
                }

                // Redraw so the highlights are visible before the pick prompt waits for input.
                mPrompt.UpdateScreen();

                Panel originPanel = null;
                bool validSelection = false;

                // Loop until valid selection or cancel
                while (!validSelection)
                {
                    // The options are rebuilt on every pass, and both block references and
                    // polylines are accepted as panels.
                    EntityPickOptions peo = new EntityPickOptions { Message = $"\nSelect jumper ORIGIN from HIGHLIGHTED panels in {pgdata.name}: " };
                    peo.RejectMessage = "\nMust select a panel (BlockReference or Polyline)";
                    peo.AllowedClasses.Add(new AllowedEntityClass(typeof(BlockReference), false));
                    peo.AllowedClasses.Add(new AllowedEntityClass(typeof(Polyline), false));
                    // AllowNone lets an empty Enter come back as None, which is handled exactly
                    // like Cancel below.
                    peo.AllowNone = true;

                    EntityPickResult per = mPrompt.GetEntity(peo);

                    // In both cases the user is asked to confirm. Yes abandons the whole selection
                    // and returns three nulls, and No repeats this pick.
                    if (per.Status == PromptResultStatus.Cancel || per.Status == PromptResultStatus.None)
                    {
                        if (!ConfirmJumperCancel())
                        {
                            continue;
                        }
                        return (null, null, null);
                    }

                    if (per.Status == PromptResultStatus.OK)
                    {
                        Entity ent = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Entity;
                        // The handle is upper-cased before the lookup, so existingHandles must
                        // hold upper-case handles unless the set was built with a case-insensitive
                        // comparer.
                        string handle = ent.Handle.ToString().ToUpper();

                        // GUARD: BlockReference that's a Panel Group, not a panel
                        if (ent is BlockReference blk2
                            && blk2.Name.StartsWith("*U")
                            && blk2.ExtensionDictionary != ObjectId.Null
                            && tr.GetObject(blk2.ExtensionDictionary, OpenMode.ForRead)
                                 is DBDictionary edict2
                            && edict2.Contains("LEAF-PANELGROUP"))
                        {
                            // An anonymous (*U) block whose extension dictionary holds a
                            // LEAF-PANELGROUP entry is treated as a group outline. That outline is
                            // highlighted above and can be picked, so it is rejected here before
                            // the membership test.
                            ed.WriteMessage("\nThat's a Panel Group outline, not a panel. Please select an individual panel.");
                            continue;
                        }

                        // Check if this handle is in the ORIGINAL sourceHandles
                        if (!existingHandles.Contains(handle))
                        {
                            // A pick outside the original group's handles sends the user back to
                            // the prompt rather than ending the command.
                            ed.WriteMessage("\nSelected panel is NOT in the highlighted group. Please select a HIGHLIGHTED panel.");
                            continue;
                        }

                        // Create the Panel
                        originPanel = new Panel();
                        // SetByEntity builds the panel from the entity using the group's panel
                        // definition and installation design. If it returns false, the partly
                        // built panel is discarded and the user picks again.
                        if (!originPanel.SetByEntity(ent, pgdata.panelDef, pgdata.panelGroupJson.InstallationDesign))
                        {
                            ed.WriteMessage("\nFailed to create panel from selected entity. Please try again.");
                            originPanel = null;
                            continue;
                        }

                        // Valid selection
                        validSelection = true;
                    }
                }

                // Unhighlight ORIGINAL group ONLY - track what we highlight!
                foreach (Entity ent in highlightedEntities)
                {
                    // Only the original group's highlights are removed here, so the next phase
                    // shows just the new panels lit.
                    ent.Unhighlight();
                }
                highlightedEntities.Clear();

                // Highlight NEW panels immediately after
                ed.WriteMessage("\n\n>>> NEW PANELS are now HIGHLIGHTED <<<");
                foreach (Panel p in newPanels)
                {
                    try
                    {
                        // New panels are located by their stored mHandle, and any that fail to
                        // resolve are simply left unlit.
                        ObjectId objId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, p.mHandle);
                        if (objId != ObjectId.Null)
                        {
                            Entity ent = tr.GetObject(objId, OpenMode.ForRead) as Entity;
                            if (ent != null)
                            {
                                ent.Highlight();
                                highlightedEntities.Add(ent);
                            }
                        }
                    }
                    catch { continue; }
                }

                mPrompt.UpdateScreen();
                // Zooming after highlighting moves the view to the new panels before the
                // destination prompt appears.
                ZoomToNewPanels(newPanels);

                Panel newPanel = null;
                validSelection = false;

                while (!validSelection)
                {
                    // Same pick rules as the origin prompt, but here a pick is valid only if it
                    // belongs to newPanels.
                    EntityPickOptions peo = new EntityPickOptions { Message = $"\nSelect jumper DESTINATION from HIGHLIGHTED new panels: " };
                    peo.RejectMessage = "\nMust select a panel (BlockReference or Polyline)";
                    peo.AllowedClasses.Add(new AllowedEntityClass(typeof(BlockReference), false));
                    peo.AllowedClasses.Add(new AllowedEntityClass(typeof(Polyline), false));
                    peo.AllowNone = true;

                    EntityPickResult per = mPrompt.GetEntity(peo);

                    if (per.Status == PromptResultStatus.Cancel || per.Status == PromptResultStatus.None)
                    {
                        if (!ConfirmJumperCancel())
                        {
                            continue;
                        }
                        return (null, null, null);
                    }

                    if (per.Status == PromptResultStatus.OK)
                    {
                        Entity ent = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Entity;
                        string handle = ent.Handle.ToString().ToUpper();

                        // Same outline guard as the origin pick: a group outline is rejected
                        // before the lookup in newPanels.
                        if (ent is BlockReference blk3
                            && blk3.Name.StartsWith("*U")
                            && blk3.ExtensionDictionary != ObjectId.Null
                            && tr.GetObject(blk3.ExtensionDictionary, OpenMode.ForRead)
                                 is DBDictionary edict3
                            && edict3.Contains("LEAF-PANELGROUP"))
                        {
                            ed.WriteMessage("\nThat's a Panel Group outline, not a panel. Please select an individual panel.");
                            continue;
                        }

                        // Check if this handle is in the newPanels list
                        newPanel = newPanels.FirstOrDefault(p => p.mHandle.Equals(handle, StringComparison.OrdinalIgnoreCase));

                        if (newPanel == null)
                        {
                            ed.WriteMessage("\nSelected panel is NOT in the highlighted new panels. Please select a HIGHLIGHTED panel.");
                            continue;
                        }

                        // Valid selection!
                        validSelection = true;
                    }
                }

                // Unhighlight NEW panels ONLY
                foreach (Entity ent in highlightedEntities)
                {
                    ent.Unhighlight();
                }
                highlightedEntities.Clear();
                // Highlights are cleared before the keyword prompt because the relationship
                // question involves no selection.
                mPrompt.UpdateScreen();

                // Ask where new panels are relative to the existing panels
                KeywordPromptOptions ktopOptions;
                KeywordPromptResult ktopR;
                // The loop repeats only when the user declines to cancel. Any non-OK status counts
                // as a request to cancel.
                while (true)
                {
                    ktopOptions = new KeywordPromptOptions { Message = $"\nWhere are the new panels relative to the old panels? " };
                    ktopOptions.Keywords.Add("TopLeft");
                    ktopOptions.Keywords.Add("TopRight");
                    ktopOptions.Keywords.Add("BottomLeft");
                    ktopOptions.Keywords.Add("BottomRight");
                    // TopLeft is the default. The chosen keyword text becomes the relationship
                    // that MergeGrids and ForceMergeGrids branch on.
                    ktopOptions.DefaultKeyword = "TopLeft";
                    ktopOptions.AllowNone = true;
                    ktopR = mPrompt.GetKeywords(ktopOptions);

                    if (ktopR.Status != PromptResultStatus.OK)
                    {
                        if (!ConfirmJumperCancel())
                        {
                            continue;
                        }
                        return (null, null, null);
                    }

                    break;
                }

                ed.WriteMessage("\nPlacing new panels at " + ktopR.StringResult + " of the selected existing panel");
                // On success the origin panel built from the picked entity, the matching new Panel
                // and the keyword text are returned together.
                return (originPanel, newPanel, ktopR.StringResult);
            }
            finally
            {
                foreach (Entity ent in highlightedEntities)
                {
                    // Entities still listed here belong to a phase that was interrupted. Each
                    // unhighlight is guarded so one failure does not stop the rest.
                    try { ent.Unhighlight(); } catch { }
                }
                // The final redraw makes removed highlights disappear on every exit path.
                mPrompt.UpdateScreen();
            }
        }

        /// <summary>
        /// Returns true when the user clicks Yes, meaning give up on the jumper; every caller then
        /// returns three nulls. Returns false on No, and the caller repeats the prompt it was on.
        /// </summary>
        private bool ConfirmJumperCancel()
        {
            DialogResult result = MessageBox.Show(
                "The array will still be sent for stringing, but without the jumper location specified, the solution may contain errors.\n\nBranch will attempt to place the added based on their spatial coordinates, which may result in no solution or added panels being excluded.\n\nClick Yes to continue without defining a jumper, or No to go back and define one.",
                "Cancel Jumper Selection?",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            return result == DialogResult.Yes;
        }

        /// <summary>
        /// Takes the existing group's row angle from the first matrix cell, in row-by-row order,
        /// that has Code 1 and a non-empty Id and whose entity resolves and passes SetByEntity.
        /// Cells that throw are skipped.
        /// </summary>
        private double GetOriginalGroupAngle(Transaction tr, PanelGroupData pgdata)
        {
            if (pgdata.matrixJson != null && pgdata.matrixJson.Rows.Count > 0)
            {
                foreach (PanelRowJson row in pgdata.matrixJson.Rows)
                {
                    foreach (PanelJson p in row.Panels)
                    {
                        if (p.Code == 1 && !string.IsNullOrEmpty(p.Id))
                        {
                            try
                            {
                                ObjectId objId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, p.Id);
                                if (objId != ObjectId.Null)
                                {
                                    Entity ent = tr.GetObject(objId, OpenMode.ForRead) as Entity;
                                    Panel testPanel = new Panel();
                                    if (testPanel.SetByEntity(ent, pgdata.panelDef, pgdata.panelGroupJson.InstallationDesign))
                                    {
                                        // The angle of this one panel stands for the whole group.
                                        return testPanel.mAngle;
                                    }
                                }
                            }
                            catch { continue; }
                        }
                    }
                }
            }
            // A null or empty matrix, or one with no usable panel, gives an angle of 0.
            return 0;
        }

        /// <summary>
        /// Build a grid from physical panel positions.
        /// Clusters panels by distance along two orthogonal axes to determine row/col indices.
        /// </summary>
        private List<PanelRowJson> BuildPanelGridRows(List<Panel> panels, double rowAngle)
        {
            // An empty list returns no rows; the Min and Max calls below would throw on an empty
            // sequence.
            if (panels.Count == 0)
                return new List<PanelRowJson>();

            // Calculate bounding box center
            double minX = panels.Min(p => p.mCentrePt.X);
            double maxX = panels.Max(p => p.mCentrePt.X);
            double minY = panels.Min(p => p.mCentrePt.Y);
            double maxY = panels.Max(p => p.mCentrePt.Y);
            Point2d boundingBoxCenter = new Point2d((minX + maxX) / 2, (minY + maxY) / 2);

            // Create axes through center
            double length = new Point2d(minX, minY).GetDistanceTo(new Point2d(maxX, maxY));
            // Both axes pass through the bounding-box centre, one along rowAngle and one at right
            // angles to it. Each extends the box diagonal in both directions, so every panel
            // centre lies within its reach. Distance from the x axis gives a panel's row
            // coordinate, and distance from the y axis gives its column coordinate.
            Point2d A = boundingBoxCenter.Polar(rowAngle + Math.PI, length);
            Point2d B = boundingBoxCenter.Polar(rowAngle, length);
            Point2d C = boundingBoxCenter.Polar(rowAngle - Math.PI / 2, length);
            Point2d D = boundingBoxCenter.Polar(rowAngle + Math.PI / 2, length);

            LineSegment2d xAxis = new LineSegment2d(A, B);
            LineSegment2d yAxis = new LineSegment2d(C, D);

            // Distances closer together than AlignmentTolerance share a bucket, so panels slightly
            // out of line still share a row or column.
            double tol = mDrawingProperties.Default.AlignmentTolerance;

            // Log physical positions
            mWriter.WriteMessage($"\n=== Panel physical positions (angle={DoubleExtensions.RtoD(rowAngle):0.0}°) ===");

            // Calculate distances for each panel
            foreach (Panel p in panels)
            {
                mWriter.WriteMessage($"\n  {p.mHandle}: Centre=({p.mCentrePt.X:0.00}, {p.mCentrePt.Y:0.00})");
                // FindSide signs each distance so panels on opposite sides of an axis fall into
                // different buckets, and negating the y value decides which side gets the lower
                // column index. Example at angle 0 with centres (0,0), (2,0), (4,0): the box
                // centre is (2,0) and every x-axis distance is 0. The y-axis distances are 2, 0
                // and 2 on opposite sides, giving one row and three columns.
                p.mDistanceToXaxis = xAxis.GetDistanceTo(p.mCentrePt) * p.mCentrePt.FindSide(xAxis);
                p.mDistanceToYaxis = yAxis.GetDistanceTo(p.mCentrePt) * p.mCentrePt.FindSide(yAxis) * -1;
                mWriter.WriteMessage($"\n  {p.mHandle}: DistToX={p.mDistanceToXaxis:0.00}, DistToY={p.mDistanceToYaxis:0.00}");
            }

            // Bucket panels to assign indices
            BranchCmdCore.BucketPanelsByDistance(panels, p => p.mDistanceToXaxis, tol,
                out var rowGroups, out var uniqueXDists);
            BranchCmdCore.BucketPanelsByDistance(panels, p => p.mDistanceToYaxis, tol,
                out var colGroups, out var uniqueYDists);

            // Grid size is the number of distinct bucketed distances on each axis, not the panel
            // count.
            int numRows = uniqueXDists.Count;
            int numCols = uniqueYDists.Count;

            // Build handle-to-index maps from bucket membership
            var handleToRowIdx = BranchCmdCore.BuildHandleToIndexMap(uniqueXDists, rowGroups);
            var handleToColIdx = BranchCmdCore.BuildHandleToIndexMap(uniqueYDists, colGroups);

            // Place panels in grid
            Panel[,] newGrid = new Panel[numRows, numCols];

            mWriter.WriteMessage($"\n=== Grid dimensions: {numRows} rows x {numCols} cols ===");
            mWriter.WriteMessage($"\nSorted X distances (for rows): {string.Join(", ", uniqueXDists.Select(x => x.ToString("0.00")))}");
            mWriter.WriteMessage($"\nSorted Y distances (for cols): {string.Join(", ", uniqueYDists.Select(y => y.ToString("0.00")))}");

            foreach (Panel p in panels)
            {
                // A panel missing from either index map is left out of the grid without any
                // message.
                if (handleToRowIdx.TryGetValue(p.mHandle, out int rIdx) &&
                    handleToColIdx.TryGetValue(p.mHandle, out int cIdx))
                {
                    // The first panel to reach a cell keeps it. A later panel for the same cell is
                    // only logged: it gets no row or column index and is absent from the returned
                    // rows.
                    if (newGrid[rIdx, cIdx] == null)
                    {
                        newGrid[rIdx, cIdx] = p;
                        p.mRowIndex = rIdx;
                        p.mColIndex = cIdx;
                        mWriter.WriteMessage($"\n  {p.mHandle} -> [{rIdx},{cIdx}]");
                    }
                    else
                    {
                        mWriter.WriteMessage($"\nWARNING: {p.mHandle} overlaps with {newGrid[rIdx, cIdx].mHandle} at [{rIdx},{cIdx}]");
                    }
                }
            }

            // Convert to JSON rows
            var rows = new List<PanelRowJson>();
            // Every row gets numCols cells, so the result is rectangular. Empty cells get Code 0
            // and an empty Id, and Seq is 0 in every cell.
            for (int r = 0; r < numRows; r++)
            {
                var row = new PanelRowJson();
                for (int c = 0; c < numCols; c++)
                {
                    Panel p = newGrid[r, c];
                    row.Panels.Add(new PanelJson
                    {
                        Code = p != null ? 1 : 0,
                        Id = p != null ? p.mHandle : "",
                        Seq = 0
                    });
                }
                rows.Add(row);
            }

            return rows;
        }

        /// <summary>
        /// Derives the canonical composite handle for a panel.
        /// Returns the composite handle if resolvable, or null if ambiguous (bail out).
        /// </summary>
        private static string GetCompositeJumperHandle(Panel panel, IEnumerable<string> sourceHandles)
        {
            // Already composite — pass through
            if (HandleResolver.IsCompositeHandle(panel.mHandle))
                return panel.mHandle;

            // Search sourceHandles for a composite whose base matches this panel
            string found = null;
            // Only composites whose base part equals the panel's handle, ignoring case, are
            // considered. The same composite listed twice is accepted, but two different ones for
            // one base, such as 1A2B:1 and 1A2B:2, give null. With no match, found stays null.
            foreach (string sh in sourceHandles)
            {
                if (HandleResolver.TrySplitComposite(sh, out string baseH, out string suffix) &&
                    string.Equals(baseH, panel.mHandle, StringComparison.OrdinalIgnoreCase))
                {
                    // The returned value is rebuilt from the split base and suffix, joined with a
                    // colon.
                    string composite = baseH + ":" + suffix;
                    if (found != null && !string.Equals(found, composite, StringComparison.OrdinalIgnoreCase))
                        return null; // Ambiguous — multiple composites for same base
                    found = composite;
                }
            }

            return found; // May be null (bails on empty/ambiguous later)
        }

        /// <summary>
        /// Search a MatrixJson for a panel by Id (case-insensitive). Returns (row, col) or (-1,-1).
        /// </summary>
        private (int row, int col) FindPanelInMatrix(MatrixJson matrix, string handle)
        {
            // Scans row by row and returns the first match, meaning the earliest row and then the
            // earliest column. Every cell's Id must be non-null because Equals is called on it.
            for (int r = 0; r < matrix.Rows.Count; r++)
            {
                for (int c = 0; c < matrix.Rows[r].Panels.Count; c++)
                {
                    if (matrix.Rows[r].Panels[c].Id.Equals(handle, StringComparison.OrdinalIgnoreCase))
                        return (r, c);
                }
            }
            return (-1, -1);
        }

        /// <summary>
        /// Search a list of PanelRowJson for a panel by Id (case-insensitive). Returns (row, col) or (-1,-1).
        /// </summary>
        private (int row, int col) FindPanelInRows(List<PanelRowJson> rows, string handle)
        {
            // Same search over a bare list of rows such as BuildPanelGridRows returns, where empty
            // cells carry an empty Id.
            for (int r = 0; r < rows.Count; r++)
            {
                for (int c = 0; c < rows[r].Panels.Count; c++)
                {
                    if (rows[r].Panels[c].Id.Equals(handle, StringComparison.OrdinalIgnoreCase))
                        return (r, c);
                }
            }
            return (-1, -1);
        }

        /// <summary>
        /// Merge two grids by overlapping at jumpers, with dynamic diagonal placement.
        /// </summary>
        private MatrixJson MergeGrids(MatrixJson originalMatrix, List<PanelRowJson> newGridRows,
            (int row, int col) originalPos, (int row, int col) newPanelPos, string relationship, string installationDesign = null)
        {
            // All four diagonals, primary relationship first
            string[] diagonalsToTry = new[] { "TopLeft", "TopRight", "BottomLeft", "BottomRight" }
                .OrderBy(d => d == relationship ? 0 : 1)
                .ToArray();

            // Try each diagonal with original orientation
            foreach (string diagonal in diagonalsToTry)
            {
                // OrderBy is stable, so the user's relationship is tried first and the rest keep
                // the listed order. A relationship outside the four names leaves the list in its
                // listed order.
                mWriter.WriteMessage($"\n*** Trying diagonal placement: {diagonal}");
                
                // A null result is treated as a failed fit and its message is logged; the first
                // non-null matrix is returned at once.
                var result = TryMergeGrids(originalMatrix, newGridRows, originalPos, newPanelPos, diagonal, out string message);
                
                if (result != null)
                {
                    mWriter.WriteMessage($"\n*** Success with {diagonal} placement");
                    return result;
                }
                
                mWriter.WriteMessage($"\n*** {diagonal} failed: {message}");
            }

            // All diagonals failed with original orientation - try rotating new grid 180 degrees
            mWriter.WriteMessage("\n*** All original orientations failed. Trying 180° rotation...");
            
            // The rotated copy and its remapped jumper position are used only in this stage. The
            // transpose stage and force merge start again from newGridRows.
            var (rotatedGrid, rotatedJumperPos) = Rotate180Grid(newGridRows, newPanelPos);
            
            foreach (string diagonal in diagonalsToTry)
            {
                mWriter.WriteMessage($"\n*** Trying rotated grid with diagonal: {diagonal}");
                
                var result = TryMergeGrids(originalMatrix, rotatedGrid, originalPos, rotatedJumperPos, diagonal, out string message);
                
                if (result != null)
                {
                    mWriter.WriteMessage($"\n*** Success with rotated grid, {diagonal} placement");
                    return result;
                }
                
                mWriter.WriteMessage($"\n*** Rotated {diagonal} failed: {message}");
            }

            // Try transposing a single-row grid to single-column.
            if (newGridRows.Count == 1 && newGridRows[0].Panels.Count(p => p.Code == 1) > 1)
            {
                // The transpose stage runs only for a one-row grid with more than one real panel.
                // Any other grid goes straight to force merge once the rotated attempts fail.
                mWriter.WriteMessage("\n*** Single-row grid detected. Trying row-to-column transpose...");

                var (transposedGrid, transposedJumperPos) = TransposeRowToColumn(newGridRows, newPanelPos);

                foreach (string diagonal in diagonalsToTry)
                {
                    mWriter.WriteMessage($"\n*** Trying transposed grid with diagonal: {diagonal}");

                    var result = TryMergeGrids(originalMatrix, transposedGrid, originalPos, transposedJumperPos, diagonal, out string message);

                    if (result != null)
                    {
                        mWriter.WriteMessage($"\n*** Success with transposed (row-to-column) grid, {diagonal} placement");
                        return result;
                    }

                    mWriter.WriteMessage($"\n*** Transposed {diagonal} failed: {message}");
                }

                // Also try 180° rotation of the transposed grid
                mWriter.WriteMessage("\n*** Trying 180° rotation of transposed grid...");

                // Rotating the transposed grid gives the fourth orientation, for up to sixteen
                // TryMergeGrids attempts in total.
                var (transposedRotated, transposedRotatedJumperPos) = Rotate180Grid(transposedGrid, transposedJumperPos);

                foreach (string diagonal in diagonalsToTry)
                {
                    mWriter.WriteMessage($"\n*** Trying rotated transposed grid with diagonal: {diagonal}");

                    var result = TryMergeGrids(originalMatrix, transposedRotated, originalPos, transposedRotatedJumperPos, diagonal, out string message);

                    if (result != null)
                    {
                        mWriter.WriteMessage($"\n*** Success with rotated transposed grid, {diagonal} placement");
                        return result;
                    }

                    mWriter.WriteMessage($"\n*** Rotated transposed {diagonal} failed: {message}");
                }
            }

            // All orientations failed - fall back to force merge with validation
            mWriter.WriteMessage("\n*** Strict diagonal placement failed. Using force merge fallback...");
            // Force merge receives the untransformed grid and the user's relationship, not the
            // last diagonal tried, and makes its own 180° decision.
            return ForceMergeGrids(originalMatrix, newGridRows, originalPos, newPanelPos, relationship);
        }

        /// <summary>
        /// Fallback force merge that places new panels at the specified diagonal relationship.
        /// Places the new jumper immediately above or below the original jumper.
        /// </summary>
        private MatrixJson ForceMergeGrids(MatrixJson originalMatrix, List<PanelRowJson> newGridRows,
            (int row, int col) originalPos, (int row, int col) newPanelPos, string relationship)
        {
            // The result takes Dwgname, Modify and Sequences from the original matrix and gets a
            // new set of rows built below.
            mWriter.WriteMessage($"\n*** Using fallback force merge with relationship: {relationship}");
            mWriter.WriteMessage($"\n*** Original jumper at [{originalPos.row},{originalPos.col}], new jumper at [{newPanelPos.row},{newPanelPos.col}] within new grid");

            MatrixJson result = new MatrixJson();
            result.Dwgname = originalMatrix.Dwgname;
            result.Modify = originalMatrix.Modify;
            result.Sequences = originalMatrix.Sequences;

            // New grid dimensions
            int newRows = newGridRows.Count;
            // Widths come from the longest row so that ragged rows still fit inside the final
            // bounds.
            int newCols = newGridRows.Count > 0 ? newGridRows.Max(row => row.Panels.Count) : 0;
            int origRows = originalMatrix.Rows.Count;
            int origCols = originalMatrix.Rows.Count > 0 ? originalMatrix.Rows.Max(row => row.Panels.Count) : 0;

            // Calculate target position for new jumper based on relationship (single source of truth)
            int targetRow = originalPos.row, targetCol = originalPos.col;
            // Top relationships put the new jumper one row above the original jumper and Bottom
            // ones one row below, in the same column; Left and Right do not change the column. Any
            // other string leaves the target on the original jumper's own cell, where the new
            // jumper is skipped as an overlap if that cell holds a panel.
            switch (relationship)
            {
                case "TopLeft":
                case "TopRight":
                    targetRow = originalPos.row - 1;  // New grid is ABOVE original
                    targetCol = originalPos.col;
                    break;
                case "BottomLeft":
                case "BottomRight":
                    targetRow = originalPos.row + 1;  // New grid is BELOW original
                    targetCol = originalPos.col;
                    break;
            }

            // Determine ideal orientation: should heavy end (more panels) face the original panel group?
            // TopLeft/TopRight: original panel group is BELOW the new grid
            // BottomLeft/BottomRight: original panel group is ABOVE the new grid
            bool newGridAboveOriginal = relationship.StartsWith("Top");
            bool newGridBelowOriginal = relationship.StartsWith("Bottom");

            // Jumper is in upper half (heavy end above jumper) vs lower half (heavy end below jumper)
            bool jumperInUpperHalf = newPanelPos.row < newRows / 2;
            // newRows / 2 is integer division, so with an odd row count the middle row counts as
            // the lower half. Example: with 3 rows and the jumper in row 1, Bottom rotates the
            // grid and Top does not.
            bool jumperInLowerHalf = newPanelPos.row >= newRows / 2;

            // Check if rotation is needed for correct finger direction
            if ((newGridAboveOriginal && jumperInUpperHalf && newRows > 1) ||
                (newGridBelowOriginal && jumperInLowerHalf && newRows > 1))
            {
                // Rotation moves the jumper to the edge that faces the original group. For Top
                // with 3 rows, a jumper in row 0 moves to row 2, the row next to the original. A
                // single-row grid is never rotated.
                mWriter.WriteMessage($"\n*** Force merge: Rotating new grid 180° to correct finger direction for {relationship}");
                var (rotated, rotatedPos) = Rotate180Grid(newGridRows, newPanelPos);
                newGridRows = rotated;
                newPanelPos = rotatedPos;
                // Recalculate dimensions after rotation
                newRows = newGridRows.Count;
                newCols = newGridRows.Count > 0 ? newGridRows.Max(row => row.Panels.Count) : 0;
            }

            // Calculate offset: where should new grid's [0,0] be placed in final matrix?
            // So that new grid's [newPanelPos.row, newPanelPos.col] = target position
            int gridOffsetRow = targetRow - newPanelPos.row;
            // The offset is where the new grid's [0,0] lands in original-matrix coordinates, and
            // it may be negative. Example: original jumper at [0,2] with TopLeft gives a target of
            // [-1,2]. With the new jumper at [2,1] in a 3-row grid, the offset is row -3 and
            // column 1.
            int gridOffsetCol = targetCol - newPanelPos.col;

            mWriter.WriteMessage($"\nForce merge: new jumper target [{targetRow},{targetCol}], grid offset row={gridOffsetRow}, col={gridOffsetCol}");

            // Calculate final matrix bounds
            int minRow = Math.Min(0, gridOffsetRow);
            // The bounds span both grids in original coordinates. Continuing the example with 4
            // original rows, minRow is -3 and maxRow is max(4, 0) = 4, so the result has 7 rows.
            int maxRow = Math.Max(origRows, gridOffsetRow + newRows);
            int minCol = Math.Min(0, gridOffsetCol);
            int maxCol = Math.Max(origCols, gridOffsetCol + newCols);

            int finalRows = maxRow - minRow;
            int finalCols = maxCol - minCol;

            mWriter.WriteMessage($"\nForce merge: final matrix {finalRows} rows x {finalCols} cols");

            // Create final matrix
            for (int r = 0; r < finalRows; r++)
            {
                // Every cell starts empty (Code 0, empty Id) so that gaps between the two grids
                // are defined.
                PanelRowJson row = new PanelRowJson();
                for (int c = 0; c < finalCols; c++)
                {
                    row.Panels.Add(new PanelJson { Code = 0, Id = "", Seq = 0 });
                }
                result.Rows.Add(row);
            }

            // Copy original matrix
            int origOffsetRow = -minRow;
            // Shifting by -minRow and -minCol brings any negative offset into range. In the
            // example the original starts at row 3 and the new grid at row 0, so the new jumper
            // lands at [2,2], directly above the original jumper at [3,2].
            int origOffsetCol = -minCol;

            for (int r = 0; r < originalMatrix.Rows.Count; r++)
            {
                for (int c = 0; c < originalMatrix.Rows[r].Panels.Count; c++)
                {
                    int finalR = r + origOffsetRow;
                    int finalC = c + origOffsetCol;
                    // All original cells, empty ones included, are copied first, so the original
                    // always wins any overlap below.
                    result.Rows[finalR].Panels[finalC] = originalMatrix.Rows[r].Panels[c];
                }
            }

            // Place new panels with validation
            // Calculate offset where new grid [0,0] should be placed
            int newGridPlacementRow = gridOffsetRow - minRow;
            int newGridPlacementCol = gridOffsetCol - minCol;

            int panelsPlaced = 0;
            int panelsSkipped = 0;

            for (int r = 0; r < newGridRows.Count; r++)
            {
                for (int c = 0; c < newGridRows[r].Panels.Count; c++)
                {
                    PanelJson newPanel = newGridRows[r].Panels[c];
                    // Only real panels (Code 1) are written, so the new grid's empty cells never
                    // overwrite anything.
                    if (newPanel.Code == 1)
                    {
                        int finalR = r + newGridPlacementRow;
                        int finalC = c + newGridPlacementCol;

                        PanelJson existing = result.Rows[finalR].Panels[finalC];

                        // Safety: if target slot already has a panel, skip it
                        if (!string.IsNullOrEmpty(existing.Id) && existing.Code == 1)
                        {
                            // A slot counts as taken only if it has both Code 1 and a non-empty
                            // Id. A new panel aimed at a taken slot is left out of the result and
                            // only counted.
                            mWriter.WriteMessage($"\n  Force merge: skipping overlap at [{finalR},{finalC}]");
                            panelsSkipped++;
                            continue;
                        }

                        result.Rows[finalR].Panels[finalC] = newPanel;
                        panelsPlaced++;
                    }
                }
            }

            mWriter.WriteMessage($"\nForce merge complete: placed {panelsPlaced} panels, skipped {panelsSkipped} overlaps");

            // Normalize to ensure rectangular grid
            NormalizeMatrixRectangular(result);

            return result;
        }

        /// <summary>
        /// Rotates a grid 180 degrees (reverses order of both rows and panels within rows).
        /// </summary>
        private (List<PanelRowJson> rotatedRows, (int row, int col) rotatedJumperPos) Rotate180Grid(
            List<PanelRowJson> grid, (int row, int col) jumperPos)
        {
            // Width is read from the first row only, so every row must have at least that many
            // cells, as the rectangular rows from BuildPanelGridRows do.
            int numRows = grid.Count;
            int numCols = numRows > 0 ? grid[0].Panels.Count : 0;

            // Create rotated grid by reversing order
            var rotatedRows = new List<PanelRowJson>();
            for (int r = 0; r < numRows; r++)
            {
                PanelRowJson newRow = new PanelRowJson();
                for (int c = 0; c < numCols; c++)
                {
                    // Read from original at reversed position
                    int origRow = numRows - 1 - r;
                    int origCol = numCols - 1 - c;
                    // Cell [r,c] takes the cell at [numRows-1-r, numCols-1-c]. Existing cells are
                    // reordered and no new PanelJson is created.
                    newRow.Panels.Add(grid[origRow].Panels[origCol]);
                }
                rotatedRows.Add(newRow);
            }

            // Calculate new jumper position after rotation
            (int row, int col) rotatedJumperPos = (
                row: numRows - 1 - jumperPos.row,
                col: numCols - 1 - jumperPos.col
            );

            // The jumper follows the same mapping: in a 2x3 grid, [0,1] becomes [1,1] and [0,0]
            // becomes [1,2].
            mWriter.WriteMessage($"\nRotated grid 180°: jumper moved from [{jumperPos.row},{jumperPos.col}] to [{rotatedJumperPos.row},{rotatedJumperPos.col}]");

            return (rotatedRows, rotatedJumperPos);
        }
    }
}
