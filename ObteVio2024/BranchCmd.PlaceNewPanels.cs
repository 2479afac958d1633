/*
 * Adds panels to an existing panel group by letting the user pick empty grid cells next to the
 * panels already in it. Saved handles are resolved to panels, which are sorted into rows and
 * columns by their signed distance from two axes through the group centre. Spacing and direction
 * come from adjacent panels, with the panel definition as a fallback. Each round draws markers on
 * the free neighbour cells and places a block reference or rectangle where the user clicks. The
 * old group block is then erased and rebuilt with the combined panel list, and its saved data is
 * updated.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using ObteVio.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using DWGCOLOR = Autodesk.AutoCAD.Colors.Color;
using DWGGeom = Autodesk.AutoCAD.Geometry;
using Panel = ObteVio.Panels.Panel;



namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        /// <summary>
        /// Works inside the caller's transaction, which must stay open for the whole interactive
        /// loop. Markers and new panels are added to it, and the old group block is erased in it.
        /// </summary>
        private void PlaceNewPanelsInGroup(Transaction tr, PanelGroupData pgdata)
        {
            // Convert existing panel handles to Panel objects
            var existingPanels = new List<Panel>();
            // The first panel that converts fixes the layer and rotation for all new panels. If
            // that panel is a block reference, it also fixes the block definition.
            string existingLayer = null;
            double existingRotation = 0;
            ObjectId existingBlockDef = ObjectId.Null;
            bool isBlockBased = false;

            foreach (string handleStr in pgdata.panelGroupJson.PanelHandlesList)
            {
                // Entries containing a colon never become panels. They are kept in the saved list
                // when it is rebuilt from allPanels later on.
                if (handleStr.Contains(":")) continue;

                // Handles that no longer resolve to an object are skipped silently.
                ObjectId objId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handleStr);
                if (objId == ObjectId.Null) continue;

                var ent = tr.GetObject(objId, OpenMode.ForRead) as Entity;
                var blockRef = ent as BlockReference;
                var poly = ent as Polyline;

                Panel panel = null;
                if (blockRef != null)
                {
                    panel = new Panel(blockRef, pgdata.panelDef);
                    if (existingLayer == null)
                    {
                        existingLayer = blockRef.Layer;
                        existingRotation = blockRef.Rotation;
                        existingBlockDef = blockRef.BlockTableRecord;
                        isBlockBased = true;
                    }
                }
                else if (poly != null)
                {
                    // A polyline panel has no rotation property of its own, so the angle computed
                    // by the Panel is used instead.
                    panel = new Panel(poly, pgdata.panelDef, mInstallationDesign);
                    if (existingLayer == null)
                    {
                        existingLayer = poly.Layer;
                        existingRotation = panel.mAngle;
                    }
                }
                if (panel != null)
                    existingPanels.Add(panel);
            }

            // Two panels are the minimum for measuring a spacing. Returning here leaves the
            // drawing unchanged.
            if (existingPanels.Count < 2)
            {
                mWriter.WriteMessage("\nNeed at least 2 panels to determine grid spacing.");
                return;
            }

            // Determine bounding box of existing panels
            double minX = existingPanels.Min(p => p.mCentrePt.X);
            double maxX = existingPanels.Max(p => p.mCentrePt.X);
            double minY = existingPanels.Min(p => p.mCentrePt.Y);
            double maxY = existingPanels.Max(p => p.mCentrePt.Y);

            // Axis lines through the group centre at the group's row/column angle
            var groupCentrePt = new DWGGeom.Point2d((minX + maxX) / 2.0, (minY + maxY) / 2.0);
            var diag = new DWGGeom.Point2d(minX, minY);
            // Each axis segment has a half-length of the full diagonal plus 100, so every centre
            // projects inside the segment. Distance to a segment is then the true perpendicular
            // distance, not the distance to an end point.
            double maxRadius = diag.GetDistanceTo(new DWGGeom.Point2d(maxX, maxY)) + 100; // extend well beyond bounds

            double rowAngle = pgdata.rowAngle;
            var w1 = groupCentrePt.Polar(rowAngle + Math.PI, maxRadius);
            var w2 = groupCentrePt.Polar(rowAngle, maxRadius);
            var w3 = groupCentrePt.Polar(rowAngle - Math.PI / 2, maxRadius);
            var w4 = groupCentrePt.Polar(rowAngle + Math.PI / 2, maxRadius);

            var xAxisLine = new DWGGeom.LineSegment2d(w1, w2);
            var yAxisLine = new DWGGeom.LineSegment2d(w3, w4);

            double tol = mDrawingProperties.Default.AlignmentTolerance;

            // Classify panels into rows/columns
            var distanceToXax = new Dictionary<double, List<Panel>>();
            var distanceToYax = new Dictionary<double, List<Panel>>();

            foreach (var p in existingPanels)
            {
                // Each distance is signed by the side of the axis the centre lies on, so panels on
                // opposite sides never share a row. The Y-axis value is negated so that its sign
                // runs the other way.
                p.mDistanceToXaxis = xAxisLine.GetDistanceTo(p.mCentrePt) * p.mCentrePt.FindSide(xAxisLine);
                p.mDistanceToYaxis = yAxisLine.GetDistanceTo(p.mCentrePt) * p.mCentrePt.FindSide(yAxisLine) * -1;

                bool foundRow = false;
                foreach (var kv in distanceToXax)
                {
                    // A panel joins the first row whose key is within the alignment tolerance. The
                    // key is the distance of the first panel that opened the row, so it is not an
                    // average. For example, with tol 50, distances 1000, 1030 and 1070 give two
                    // rows: 1070 is 70 from 1000.
                    if (p.mDistanceToXaxis.vClose(kv.Key, tol))
                    {
                        kv.Value.Add(p);
                        foundRow = true;
                        break;
                    }
                }
                if (!foundRow)
                    distanceToXax.Add(p.mDistanceToXaxis, new List<Panel> { p });

                bool foundCol = false;
                foreach (var kv in distanceToYax)
                {
                    if (p.mDistanceToYaxis.vClose(kv.Key, tol))
                    {
                        kv.Value.Add(p);
                        foundCol = true;
                        break;
                    }
                }
                if (!foundCol)
                    distanceToYax.Add(p.mDistanceToYaxis, new List<Panel> { p });
            }

            // Sort to get row and column ordering
            var sortedYKeys = new List<double>(distanceToXax.Keys);
            // Rows are indexed in ascending signed distance. Columns are sorted descending below,
            // which undoes the negation applied to the Y-axis distance.
            sortedYKeys.Sort();
            var sortedXKeys = new List<double>(distanceToYax.Keys);
            sortedXKeys.Sort();
            sortedXKeys.Reverse();

            int numRows = sortedYKeys.Count;
            int numCols = sortedXKeys.Count;

            // Build a 2D matrix of existing panels: [row][col]
            var gridMatrix = new Panel[numRows, numCols];
            foreach (var panel in existingPanels)
            {
                // A panel for which either index lookup yields no value is left out of the matrix.
                // It then never counts as occupied or as an anchor.
                int? ri = FindPanelPositionInArray(panel, sortedYKeys, distanceToXax);
                int? ci = FindPanelPositionInArray(panel, sortedXKeys, distanceToYax);
                if (ri.HasValue && ci.HasValue)
                {
                    gridMatrix[ri.Value, ci.Value] = panel;
                    panel.mRowIndex = ri.Value;
                    panel.mColIndex = ci.Value;
                }
            }

            // Determine grid vectors from adjacent existing panels
            var rowDir = DWGGeom.Vector2d.YAxis; // default: stack along Y in DWG units
            var colDir = DWGGeom.Vector2d.XAxis; // default: increment along X in DWG units
            double actualRowSpacing = 0;
            double actualColSpacing = 0;
            bool foundRowPair = false, foundColPair = false;

            Panel anchorPanel = null;
            int anchorRow = 0, anchorCol = 0;

            // The stop condition is only checked between rows. A row is finished even after the
            // anchor and both spacings are found, but later pairs never overwrite the first ones
            // because of the found flags.
            for (int r = 0; r < numRows && (!foundRowPair || !foundColPair || anchorPanel == null); r++)
            {
                for (int c = 0; c < numCols; c++)
                {
                    if (gridMatrix[r, c] == null) continue;
                    if (anchorPanel == null)
                    {
                        anchorPanel = gridMatrix[r, c];
                        anchorRow = r;
                        anchorCol = c;
                    }
                    // Find spacing between adjacent columns at same row
                    if (!foundColPair && c + 1 < numCols && gridMatrix[r, c + 1] != null)
                    {
                        // Only cells that are next to each other in the matrix count as a pair.
                        // Gaps are skipped, so a spacing is never measured across an empty cell.
                        var diff = gridMatrix[r, c + 1].mCentrePt - gridMatrix[r, c].mCentrePt;
                        actualColSpacing = diff.Length;
                        if (actualColSpacing > 0)
                        {
                            colDir = diff / actualColSpacing;
                            foundColPair = true;
                        }
                    }
                    // Find spacing between adjacent rows at same column
                    if (!foundRowPair && r + 1 < numRows && gridMatrix[r + 1, c] != null)
                    {
                        var diff = gridMatrix[r + 1, c].mCentrePt - gridMatrix[r, c].mCentrePt;
                        actualRowSpacing = diff.Length;
                        if (actualRowSpacing > 0)
                        {
                            rowDir = diff / actualRowSpacing;
                            foundRowPair = true;
                        }
                    }
                }
            }

            // Fall back to panel dimensions if we can't measure spacing from adjacent panels
            if (!foundRowPair && foundColPair)
            {
                // The single-row case: the row direction is the column direction turned a quarter
                // turn counter-clockwise, with the definition's row dimension as spacing.
                rowDir = new DWGGeom.Vector2d(-colDir.Y, colDir.X); // perpendicular
                actualRowSpacing = pgdata.panelDef.RowDimension(mInstallationDesign);
            }
            if (!foundColPair && foundRowPair)
            {
                // The single-column case: the column direction is the row direction turned a
                // quarter turn clockwise.
                colDir = new DWGGeom.Vector2d(rowDir.Y, -rowDir.X); // perpendicular
                actualColSpacing = pgdata.panelDef.ColumnDimension(mInstallationDesign);
            }

            // If neither pair was found, both spacings stay 0 and the method stops here before
            // anything is drawn.
            if (actualRowSpacing <= 0 || actualColSpacing <= 0 || anchorPanel == null)
            {
                mWriter.WriteMessage("\nCould not determine panel spacing from group.");
                return;
            }

            // Build occupancy set from existing panels
            var occupiedCells = new HashSet<string>();
            for (int r = 0; r < numRows; r++)
                for (int c = 0; c < numCols; c++)
                    if (gridMatrix[r, c] != null)
                        occupiedCells.Add(r + "," + c);

            // Open block table record for appending new entities
            var btr = tr.GetObject(mDb.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
            var newPanels = new List<Panel>();
            var filledMarkers = new List<ObjectId>();

            mWriter.WriteMessage("\nClick near a green marker to place a panel. Press Enter or Esc to finish.");
            // These offsets give the four edge neighbours of a cell: previous row, next row,
            // previous column and next column. Diagonal cells are never offered.
            int[] neighborRowDelta = { -1, 1, 0, 0 };
            int[] neighborColDelta = { 0, 0, -1, 1 };

            bool running = true;
            while (running)
            {
                // Clear previous fill markers
                foreach (var oid in filledMarkers)
                {
                    // Markers from the previous round are erased before new ones are drawn. After
                    // each placement the marker set is rebuilt from the updated occupancy.
                    var ent = tr.GetObject(oid, OpenMode.ForWrite) as Entity;
                    if (ent != null && !ent.IsErased) ent.Erase();
                }
                filledMarkers.Clear();

                // Compute neighbor positions of occupied cells
                var neighborCells = new HashSet<string>();
                foreach (string key in occupiedCells)
                {
                    string[] parts = key.Split(',');
                    int r = int.Parse(parts[0]);
                    int c = int.Parse(parts[1]);
                    for (int d = 0; d < 4; d++)
                    {
                        // A neighbour may be row -1 or one column past the matrix. Its position is
                        // still found from the anchor offset, so the grid can grow in any
                        // direction.
                        string nKey = (r + neighborRowDelta[d]) + "," + (c + neighborColDelta[d]);
                        if (!occupiedCells.Contains(nKey))
                            neighborCells.Add(nKey);
                    }
                }

                var neighborArr = new List<int[]>();
                var markerCentres = new List<DWGGeom.Point2d>();
                foreach (string nKey in neighborCells)
                {
                    string[] parts = nKey.Split(',');
                    int nr = int.Parse(parts[0]);
                    int nc = int.Parse(parts[1]);
                    // The position is taken from the anchor and whole-cell offsets, not from the
                    // nearest panel. For example, with the anchor at (0,0) in cell (0,0), row
                    // spacing 2000 along (0,1) and column spacing 1000 along (1,0), cell (-1,2)
                    // lands at (2000,-2000).
                    var markerPt = anchorPanel.mCentrePt
                                   + (nr - anchorRow) * actualRowSpacing * rowDir
                                   + (nc - anchorCol) * actualColSpacing * colDir;
                    neighborArr.Add(new[] { nr, nc });
                    markerCentres.Add(markerPt);
                }

                if (neighborArr.Count == 0)
                {
                    mWriter.WriteMessage("\nNo valid placement positions found.");
                    break;
                }

                // Markers are a quarter of the panel's shorter side in radius, so markers in
                // adjacent cells do not touch.
                double markerRadius = Math.Min(pgdata.panelDef.mWidth, pgdata.panelDef.mHeight) * 0.25;
                for (int i = 0; i < markerCentres.Count; i++)
                {
                    var pt = markerCentres[i];
                    var circle = new Circle(
                        new DWGGeom.Point3d(pt.X, pt.Y, 0),
                        DWGGeom.Vector3d.ZAxis,
                        markerRadius);
                    circle.ColorIndex = 3;
                    btr.AppendEntity(circle);
                    tr.AddNewlyCreatedDBObject(circle, true);
                    filledMarkers.Add(circle.Id);
                }

                var ppo = new PointPromptOptions
                {
                    Message = $"\nClick to place panel ({newPanels.Count} placed, {neighborArr.Count} positions) [Enter to finish]: ",
                    AllowNone = true
                };
                PointPromptResult ppr = mPrompt.GetPoint(ppo);

                if (ppr.Status == PromptResultStatus.None || ppr.Status == PromptResultStatus.Cancel)
                {
                    running = false;
                }
                else if (ppr.Status == PromptResultStatus.OK)
                {
                    var clickPt = new DWGGeom.Point2d(ppr.Value.X, ppr.Value.Y);

                    double closestDist = double.MaxValue;
                    int closestIdx = -1;
                    for (int i = 0; i < markerCentres.Count; i++)
                    {
                        double d = clickPt.GetDistanceTo(markerCentres[i]);
                        if (d < closestDist)
                        {
                            closestDist = d;
                            closestIdx = i;
                        }
                    }
                    // A click counts only if the nearest marker is within 1.5 times the panel's
                    // longer side. For a 1000 by 2000 panel that is 3000 units. Any other status,
                    // such as keyword input, simply repeats the round.
                    double maxClickDist = Math.Max(pgdata.panelDef.mWidth, pgdata.panelDef.mHeight) * 1.5;
                    if (closestIdx >= 0 && closestDist <= maxClickDist)
                    {
                        var newPt = markerCentres[closestIdx];
                        int targetRow = neighborArr[closestIdx][0];
                        int targetCol = neighborArr[closestIdx][1];

                        Panel newPanel = null;
                        if (isBlockBased && existingBlockDef != ObjectId.Null)
                        {
                            // The definition's centre offset is rotated by the group rotation and
                            // taken off the marker point. This puts the block's centre, not its
                            // insertion point, on the marker. For example, at 90 degrees an
                            // mCentre of (10,0) gives an offset of (0,10), so a marker at
                            // (100,100) inserts at (100,90).
                            double cosA = Math.Cos(existingRotation);
                            double sinA = Math.Sin(existingRotation);
                            double ecx = pgdata.panelDef.mCentre.X;
                            double ecy = pgdata.panelDef.mCentre.Y;
                            double offX = ecx * cosA - ecy * sinA;
                            double offY = ecx * sinA + ecy * cosA;
                            var blockRef = new BlockReference(
                                new DWGGeom.Point3d(newPt.X - offX, newPt.Y - offY, 0),
                                existingBlockDef);
                            blockRef.Rotation = existingRotation;
                            blockRef.Layer = existingLayer;
                            btr.AppendEntity(blockRef);
                            tr.AddNewlyCreatedDBObject(blockRef, true);
                            newPanel = new Panel(blockRef, pgdata.panelDef);
                        }
                        else
                        {
                            double w = pgdata.panelDef.mWidth;
                            double h = pgdata.panelDef.mHeight;
                            // The rectangle is built around the origin, rotated there, and then
                            // moved. Rotating after the move would swing it about the origin away
                            // from the marker.
                            var poly = new Polyline();
                            poly.AddVertexAt(0, new DWGGeom.Point2d(-w / 2, -h / 2), 0, 0, 0);
                            poly.AddVertexAt(1, new DWGGeom.Point2d(w / 2, -h / 2), 0, 0, 0);
                            poly.AddVertexAt(2, new DWGGeom.Point2d(w / 2, h / 2), 0, 0, 0);
                            poly.AddVertexAt(3, new DWGGeom.Point2d(-w / 2, h / 2), 0, 0, 0);
                            poly.Closed = true;
                            poly.TransformBy(DWGGeom.Matrix3d.Rotation(existingRotation,
                                DWGGeom.Vector3d.ZAxis, DWGGeom.Point3d.Origin));
                            poly.TransformBy(DWGGeom.Matrix3d.Displacement(
                                new DWGGeom.Vector3d(newPt.X, newPt.Y, 0)));
                            poly.Layer = existingLayer;
                            btr.AppendEntity(poly);
                            tr.AddNewlyCreatedDBObject(poly, true);
                            newPanel = new Panel(poly, pgdata.panelDef, mInstallationDesign);
                        }

                        if (newPanel != null)
                        {
                            newPanel.mRowIndex = targetRow;
                            newPanel.mColIndex = targetCol;
                            newPanels.Add(newPanel);
                            // Marking the cell as occupied removes its marker in the next round
                            // and adds its own free neighbours.
                            occupiedCells.Add(targetRow + "," + targetCol);
                            mWriter.WriteMessage($"\nPlaced panel at grid ({targetRow}, {targetCol})");
                        }
                    }
                    else
                    {
                        mWriter.WriteMessage("\nClick too far from any valid position. Try again.");
                    }
                }
            }

            // Clear remaining fill markers
            foreach (var oid in filledMarkers)
            {
                // Markers from the last round are removed on every exit from the loop, including
                // when no position was found.
                var ent = tr.GetObject(oid, OpenMode.ForWrite) as Entity;
                if (ent != null && !ent.IsErased) ent.Erase();
            }

            // Without new panels the group block and its saved data stay as they were.
            if (newPanels.Count == 0)
            {
                mWriter.WriteMessage("\nNo panels placed.");
                return;
            }

            mWriter.WriteMessage($"\nRebuilding group with {newPanels.Count} new panels...");

            // Re-read existing group properties for rebuilding
            var origBlockRef = tr.GetObject(pgdata.blockObjectId, OpenMode.ForRead) as BlockReference;
            // These properties are read before the block is erased, so the rebuilt block can reuse
            // its position, colour, layer and group attribute.
            DWGGeom.Point3d origPosition = origBlockRef.Position;
            int origColor = origBlockRef.ColorIndex;
            var origLayerId = origBlockRef.LayerId;
            var origGroupAttr = GetGroupAttribute(tr, origBlockRef);

            // Build combined panel list
            var allPanels = new List<Panel>(existingPanels);
            allPanels.AddRange(newPanels);

            // Update grouping metadata
            // Colon entries stay at the head of the list; the panel handles are rebuilt after them.
            pgdata.panelGroupJson.PanelHandlesList.RemoveAll(h => !h.Contains(":"));
            foreach (var panel in allPanels)
                pgdata.panelGroupJson.PanelHandlesList.Add(panel.mHandle.ToUpper());
            // The added-handles list is emptied because every new panel is now in the main handle
            // list.
            pgdata.panelGroupJson.AddedPanelHandlesList.Clear();

            // Erase old group
            origBlockRef.UpgradeOpen();
            origBlockRef.Erase();

            // Recalculate matrix data
            var tempGroup = new PanelGroup(allPanels[0].mAngle);
            tempGroup.mPanels = allPanels;
            tempGroup.SetExtents();
            mRowAngle = tempGroup.mRowAngle;
            mPanelDef = pgdata.panelDef;
            mTotalPanels = allPanels.Count;

            WriteMatrixForPanelGroup(tempGroup, pgdata);

            // String length comes from global settings, then from the drawing value, and finally
            // defaults to 15.
            int stringLen = mSettings.NumPanelsInSequence;
            if (stringLen <= 0) stringLen = mPanelsInSequence;
            if (stringLen <= 0) stringLen = 15;
            // Modify holds how many panels would complete the last string and how many are left
            // over. For example, 32 panels with length 15 give [13, 2]. For 30 panels the plus
            // value would equal 15 and is reset to 0, giving [0, 0]. Sequences is reset to an
            // empty list.
            mModifyPlus = stringLen - (mTotalPanels % stringLen);
            mModifyMinus = mTotalPanels % stringLen;
            if (mModifyPlus == stringLen) mModifyPlus = 0;
            pgdata.matrixJson.Modify = new List<int> { mModifyPlus, mModifyMinus };
            pgdata.matrixJson.Sequences = new List<int>();

            // Rebuild group block with all panels
            ObjectId newBlockRefId = CreatePanelGroupBlock(
                tr, origPosition, 0,
                DWGCOLOR.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, (short)origColor),
                pgdata.panelGroupJson, allPanels, origGroupAttr);

            if (newBlockRefId != ObjectId.Null)
            {
                // The new block takes the old layer. Its id is stored in the group data before
                // saving, so later commands find the rebuilt block.
                var newBlockRef = tr.GetObject(newBlockRefId, OpenMode.ForWrite) as BlockReference;
                newBlockRef.LayerId = origLayerId;
                pgdata.blockObjectId = newBlockRefId;
                SaveBlockGroupData(pgdata);

                // The panel count written to settings is this group's total after placement.
                mSettings.NumPanels = allPanels.Count;
                mSettings.Save();
                mDrawingProperties.Save();
                mWriter.WriteMessage($"\nSuccessfully placed {newPanels.Count} new panels in {pgdata.name}");
            }
        }
        /// <summary>
        /// Returns the global string length if it is set, otherwise the drawing's own value. If
        /// neither is positive it warns and returns 0, which callers take as a signal to skip the
        /// string-length step. Unlike the rebuild path above, there is no default of 15.
        /// </summary>
        private int ResolveAutoFillStringLength()
        {
            int len = mSettings.NumPanelsInSequence;
            if (len <= 0) len = mPanelsInSequence;
            if (len > 0) return len;

            mWriter?.WriteMessage("\nWARNING: string length (modules per string) is not set in global settings or this drawing - run Hardware Setup. Skipping the string-length step.");
            return 0;
        }
    }
}
