/*
 * Stores, rebuilds and edits the panel-group data kept on AutoCAD block references.
 * WriteMatrixForPanelGroup projects each panel centre onto axes rotated by mRowAngle, buckets the
 * panels into rows and columns and builds pgdata.matrixJson. SaveXRecordInline writes the matrix
 * and group JSON into the block's extension dictionary under "LEAF-PANELGROUP", while
 * SaveBlockGroupData and SaveBlockGroupDataBatch serialize groups and hand the strings to
 * SaveBlockGroupDataBatchPreSerialized. PanelGroupRemoveAdditionalPanels reads a group, drops the
 * chosen handles, erases and recreates the block, then rewrites and saves the matrix. mRowAngle
 * must be set before the matrix is written, and HealMatrixPositions shares a root-block cache with
 * TryLocateCompositePanel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Test1;
using ObteVio.Panels;
using ObteVio.QuoteGeneration;
using ObteVio.Electrical;

using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.Windows.Data;
using Autodesk.AutoCAD.Interop;
using Autodesk.AutoCAD.Interop.Common;

using Newtonsoft.Json;

using IWshRuntimeLibrary;

using System.Windows.Forms;

using Microsoft.Office;
using Panel = ObteVio.Panels.Panel;

namespace ObteVio {
    public partial class BranchCmd : AcadCommandBase {
        #region Member Variables
        /// <summary>
        /// Row direction in radians, used as the X axis when the matrix is written. The removal
        /// command sets it from the rebuilt PanelGroup just before calling
        /// WriteMatrixForPanelGroup, so a stale value would give a wrong row and column layout.
        /// </summary>
        public double mRowAngle;

        #endregion

        /// <summary>
        /// Runs inside the caller's transaction and opens the group block for write. The matrix
        /// string is written first and the panel-group string second, each split by
        /// PanelGroupXRecordMaxChunk, so anything that reads the record must take the two strings
        /// back in that same order.
        /// </summary>
        private void SaveXRecordInline(Transaction tr, PanelGroupData pgdata) {
            string matrixStr = JsonConvert.SerializeObject(pgdata.matrixJson);
            string panelStr = JsonConvert.SerializeObject(pgdata.panelGroupJson);

            // Get extension dictionary on block
            BlockReference br = tr.GetObject(pgdata.blockObjectId, OpenMode.ForWrite) as BlockReference;
            // A block saved for the first time has no extension dictionary; it can be created here
            // because the reference was opened ForWrite.
            if (br.ExtensionDictionary == ObjectId.Null)
                br.CreateExtensionDictionary();

            ObjectId extDictId = br.ExtensionDictionary;
            DBDictionary extDict = tr.GetObject(extDictId, OpenMode.ForWrite) as DBDictionary;

            ObjectId xrecId;
            ResultBuffer resultbuf;
            // An existing record keeps its Xrecord object. The new buffer goes through
            // PanelGroupRecordWrite.ReplaceOrRestore, which is given the previous Data and a
            // setter, rather than being assigned directly.
            if (extDict.Contains("LEAF-PANELGROUP")) {
                xrecId = extDict.GetAt("LEAF-PANELGROUP");
                Xrecord xRec = tr.GetObject(xrecId, OpenMode.ForWrite) as Xrecord;

                resultbuf = new ResultBuffer();
                BranchCmdCore.WriteChunkedStringPublic(resultbuf, matrixStr, PanelGroupXRecordMaxChunk);
                BranchCmdCore.WriteChunkedStringPublic(resultbuf, panelStr, PanelGroupXRecordMaxChunk);

                PanelGroupRecordWrite.ReplaceOrRestore(
                    xRec.Data,
                    resultbuf,
                    data => xRec.Data = data);
            } else {
                // A new Xrecord must be stored in the dictionary and then registered with the
                // transaction. Without AddNewlyCreatedDBObject it would not be committed with the
                // rest of the changes.
                Xrecord xRec = new Xrecord();
                resultbuf = new ResultBuffer();
                BranchCmdCore.WriteChunkedStringPublic(resultbuf, matrixStr, PanelGroupXRecordMaxChunk);
                BranchCmdCore.WriteChunkedStringPublic(resultbuf, panelStr, PanelGroupXRecordMaxChunk);
                xRec.Data = resultbuf;

                extDict.SetAt("LEAF-PANELGROUP", xRec);
                tr.AddNewlyCreatedDBObject(xRec, true);
            }
        }

        /// <summary>
        /// Gets the centre point of an entity, handling both BlockReference and Polyline
        /// </summary>
        private Point2d GetEntityCentre(Entity ent, PanelDef panelDef, string installationDesign) {
            // Block references and polylines get their centre from the Panel constructors, so it
            // matches the centre used elsewhere for panels. Polylines also need the installation
            // design.
            if (ent is BlockReference br) {
                Panel panel = new Panel(br, panelDef);
                return panel.mCentrePt;
            }
            else if (ent is Polyline poly) {
                Panel panel = new Panel(poly, panelDef, installationDesign);
                return panel.mCentrePt;
            }

            // Fallback for other entities - use extents
            Extents3d ext = ent.GeometricExtents;
            // Any other entity uses the midpoint of its bounding box. For example, extents
            // (0,0)-(4,2) give (2,1). GeometricExtents can throw for entities that have no
            // extents, and HealMatrixPositions catches that per cell.
            return new Point2d((ext.MinPoint.X + ext.MaxPoint.X) / 2, (ext.MinPoint.Y + ext.MaxPoint.Y) / 2);
        }

        /// <summary>
        /// Requires panelGroup.mMinX/mMinY/mMaxX/mMaxY to hold values, because .Value on an empty
        /// nullable throws; the removal command calls SetExtents first. The method replaces
        /// pgdata.matrixJson completely and also writes mRowIndex/mColIndex back onto each placed
        /// panel.
        /// </summary>
        private void WriteMatrixForPanelGroup(PanelGroup panelGroup, PanelGroupData pgdata) {
            Point2d panelGrpMinPt = new Point2d(panelGroup.mMinX.Value, panelGroup.mMinY.Value);
            Point2d panelGrpMaxPt = new Point2d(panelGroup.mMaxX.Value, panelGroup.mMaxY.Value);

            // The base point is the centre of the group's bounding box, and totalDistance is its
            // diagonal. For a box (0,0)-(6,8) that gives base (3,4) and distance 10. Every panel
            // centre lies within half a diagonal of the base, so axes reaching a full diagonal
            // each way always contain the perpendicular foot, and segment distance equals line
            // distance.
            Point2d panelGrpBasePt = new Point2d((panelGrpMaxPt.X + panelGrpMinPt.X) / 2, (panelGrpMaxPt.Y + panelGrpMinPt.Y) / 2);
            double totalDistance = panelGrpMinPt.GetDistanceTo(panelGrpMaxPt);

            // The X axis runs through the base along mRowAngle, and the Y axis is perpendicular to
            // it through the same point.
            Point2d minEndPt = PointExtensions.Polar(panelGrpBasePt, mRowAngle + Math.PI, totalDistance);
            Point2d maxEndPt = PointExtensions.Polar(panelGrpBasePt, mRowAngle, totalDistance);
            Point2d midEndPt1 = PointExtensions.Polar(panelGrpBasePt, mRowAngle - Math.PI / 2, totalDistance);
            Point2d midEndPt2 = PointExtensions.Polar(panelGrpBasePt, mRowAngle + Math.PI / 2, totalDistance);

            LineSegment2d xAxisLine = new LineSegment2d(minEndPt, maxEndPt);
            LineSegment2d yAxisLine = new LineSegment2d(midEndPt1, midEndPt2);

            double alignmentTolerance = mDrawingProperties.Default.AlignmentTolerance;

            foreach (Panel panel in panelGroup.mPanels) {
                // Each offset is the unsigned distance multiplied by FindSide against that axis,
                // which keeps panels on the two sides of an axis apart. The Y offset is also
                // negated.
                panel.mDistanceToXaxis = xAxisLine.GetDistanceTo(panel.mCentrePt) * panel.mCentrePt.FindSide(xAxisLine);
                panel.mDistanceToYaxis = yAxisLine.GetDistanceTo(panel.mCentrePt) * panel.mCentrePt.FindSide(yAxisLine) * -1;
            }

            // Panels whose offsets from the row axis agree within AlignmentTolerance share a row
            // bucket. rowcoord receives one coordinate per bucket, so its count is the number of
            // rows; the same call on Y offsets gives the columns.
            BranchCmdCore.BucketPanelsByDistance(
                panelGroup.mPanels,
                p => p.mDistanceToXaxis,
                alignmentTolerance,
                out var xBuckets,
                out var rowcoord);
            BranchCmdCore.BucketPanelsByDistance(
                panelGroup.mPanels,
                p => p.mDistanceToYaxis,
                alignmentTolerance,
                out var yBuckets,
                out var colcoord);

            // Column coordinates are reversed before the handle map is built, so column indices
            // run opposite to the order returned by BucketPanelsByDistance.
            colcoord.Reverse();

            int numRows = rowcoord.Count;
            int numCols = colcoord.Count;

            // Maps each handle to its bucket index. A panel missing from either map is left out of
            // the matrix and keeps whatever row and column indices it had before.
            var rowMap = BranchCmdCore.BuildHandleToIndexMap(rowcoord, xBuckets);
            var colMap = BranchCmdCore.BuildHandleToIndexMap(colcoord, yBuckets);
            // Cells with no panel stay null and become empty JSON cells. If two panels map to the
            // same cell, the later one in mPanels overwrites the earlier one.
            Panel[,] matrix = new Panel[numRows, numCols];
            foreach (Panel panel in panelGroup.mPanels) {
                if (rowMap.TryGetValue(panel.mHandle, out int r) && colMap.TryGetValue(panel.mHandle, out int c)) {
                    matrix[r, c] = panel;
                    panel.mRowIndex = r;
                    panel.mColIndex = c;
                }
            }

            // --- Build JSON ---
            pgdata.matrixJson = new MatrixJson();
            // Records the current drawing name from the DWGNAME system variable alongside the
            // matrix.
            pgdata.matrixJson.Dwgname = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DWGNAME") as string;
            for (int r = 0; r < numRows; r++) {
                PanelRowJson rowJson = new PanelRowJson();
                for (int c = 0; c < numCols; c++) {
                    Panel p = matrix[r, c];

                    PanelJson pJson = new PanelJson();
                    // Rows are emitted in row-index order, each with exactly numCols cells. An
                    // occupied cell gets Code 1, the handle, the centre and the angle; an empty
                    // cell gets Code 0, an empty Id and no position.
                    pJson.Code = (p != null) ? 1 : 0;
                    pJson.Id = (p != null) ? p.mHandle : "";

                    if (p != null) {
                        pJson.X = p.mCentrePt.X;
                        pJson.Y = p.mCentrePt.Y;
                        pJson.Angle = p.mAngle;
                    }

                    rowJson.Panels.Add(pJson);
                }
                pgdata.matrixJson.Rows.Add(rowJson);
            }
        }

        /// <summary>
        /// Composite ids are annotation rectangles on roof block definition lines; they must be
        /// resolved from the root block reference rather than opened with GetObjectIdFromHandle(parent:child).
        /// </summary>
        private bool TryLocateCompositePanel(
            Transaction tr,
            string handle,
            string installationDesign,
            Dictionary<string, Dictionary<string, Rectangle>> rootPanelCache,
            out Panel panel) {
            // Composite ids contain ':', and their root part names the block that holds the
            // rectangle. Extracting the rectangles is done once per root and cached. A null result
            // is cached too, so a root that does not resolve is not looked up again for later
            // handles.
            panel = null;
            string rootHandle = HandleResolver.GetRootHandle(handle);
            if (!rootPanelCache.TryGetValue(rootHandle, out Dictionary<string, Rectangle> extracted)) {
                extracted = null;
                ObjectId rootId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, rootHandle);
                if (rootId != ObjectId.Null && !rootId.IsErased && tr.GetObject(rootId, OpenMode.ForRead) is BlockReference rootBlock) {
                    // Keys are case-insensitive. Rectangles with a null handle are skipped, and
                    // when several share a handle the first one extracted is kept.
                    extracted = new Dictionary<string, Rectangle>(StringComparer.OrdinalIgnoreCase);
                    foreach (Rectangle r in ExtractRectanglesFromBlock(
                                 tr,
                                 rootBlock,
                                 rootBlock.Handle.ToString(),
                                 null)) {
                        if (r.mHandle != null && !extracted.ContainsKey(r.mHandle)) {
                            extracted.Add(r.mHandle, r);
                        }
                    }
                }

                rootPanelCache[rootHandle] = extracted;
            }

            // The lookup uses the full composite handle, not the root handle, so the cache entry
            // must contain the child rectangle itself.
            if (extracted != null && extracted.TryGetValue(handle, out Rectangle rr)) {
                panel = new Panel(rr, installationDesign);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes live centres/angles into matrix JSON cells that lack stored positions.
        /// </summary>
        internal int HealMatrixPositions(
            Transaction tr,
            PanelGroupData pgd,
            Dictionary<string, Dictionary<string, Rectangle>> rootPanelCache) {
            // Returns the number of cells given a position. It returns 0 without touching anything
            // when the matrix rows or the group JSON are missing.
            if (pgd?.matrixJson?.Rows == null || pgd.panelGroupJson == null) {
                return 0;
            }

            int healed = 0;
            foreach (PanelRowJson row in pgd.matrixJson.Rows) {
                foreach (PanelJson cell in row.Panels) {
                    // Each cell has its own try block, so an exception skips only that cell, and
                    // the cell is not counted as healed.
                    try {
                        // Cells that AutoFillRevertLogic says already have a stored position are
                        // left as they are.
                        if (!AutoFillRevertLogic.NeedsStoredPosition(cell)) {
                            continue;
                        }

                        // Composite ids are resolved through the root block and its rectangle
                        // cache, not opened by handle.
                        if (cell.Id.Contains(":")) {
                            if (!TryLocateCompositePanel(tr, cell.Id, pgd.panelGroupJson.InstallationDesign, rootPanelCache, out Panel panel)) {
                                continue;
                            }

                            cell.X = panel.mCentrePt.X;
                            cell.Y = panel.mCentrePt.Y;
                            cell.Angle = panel.mAngle;
                        } else {
                            ObjectId panelId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, cell.Id);
                            if (panelId == ObjectId.Null) {
                                continue;
                            }

                            Entity ent = tr.GetObject(panelId, OpenMode.ForRead) as Entity;
                            if (ent == null || ent.IsErased) {
                                continue;
                            }

                            Point2d centre = GetEntityCentre(ent, pgd.panelDef, pgd.panelGroupJson.InstallationDesign);
                            double angle = 0.0;
                            // A block's angle is its rotation plus the panel definition's base
                            // angle, or 0 when there is no definition. Polylines take the angle
                            // Panel computes, and any other entity is stored with angle 0.
                            if (ent is BlockReference br) {
                                angle = br.Rotation + (pgd.panelDef?.mBaseAngle ?? 0.0);
                            } else if (ent is Polyline poly) {
                                angle = new Panel(
                                    poly,
                                    pgd.panelDef,
                                    pgd.panelGroupJson.InstallationDesign).mAngle;
                            }

                            cell.X = centre.X;
                            cell.Y = centre.Y;
                            cell.Angle = angle;
                        }

                        healed++;
                    } catch (System.Exception) {
                        continue;
                    }
                }
            }

            return healed;
        }

        private void UpdateGroupHeader(Transaction tr, PanelGroupData pgdata) {
            // Find the panel group block
            if (pgdata == null || BranchCmdCore.ShouldSuppressPanelGroupHeaderLabels(pgdata.panelGroupJson)) {
                return;
            }
            // Opened ForRead. Only the attributes that change are upgraded below, so no write lock
            // is taken when the block has no matching tags.
            BlockReference br = tr.GetObject(pgdata.blockObjectId, OpenMode.ForRead) as BlockReference;
            if (br == null) return;
            // Update attributes
            int totalPanels = pgdata.panelGroupJson.ModuleSlots > 0
                ? pgdata.panelGroupJson.ModuleSlots
                : pgdata.panelGroupJson.PanelHandlesList?.Count ?? 0;
            // totalPanels is ModuleSlots when that is positive; otherwise it is the handle count,
            // or 0 when there is no list. The text from findRemainder is split on CRLF: the first
            // part goes into the Name suffix and the second, if present, into Detail.
            string remainder = findRemainder(totalPanels);
            string[] remainderParts = remainder.Split(new[] { "\r\n" }, StringSplitOptions.None);
            string sequenceText = remainderParts[0];
            string explanatoryText = remainderParts.Length > 1 ? remainderParts[1] : "";
            foreach (ObjectId attId in br.AttributeCollection) {
                AttributeReference attRef = tr.GetObject(attId, OpenMode.ForRead) as AttributeReference;
                if (attRef == null) continue;
                if (attRef.Tag.Equals("Name", StringComparison.OrdinalIgnoreCase)) {
                    string oldName = attRef.TextString;
                    int idx = oldName.IndexOf('[');
                    // Keeps the text before the first '['. For example, "Roof A [12] : x" becomes
                    // "Roof A" and is rebuilt as "Roof A [10] : <sequence>". With idx > 0, a name
                    // that starts with '[' or has no bracket is kept whole.
                    string baseName = idx > 0 ? oldName.Substring(0, idx).Trim() : oldName;
                    attRef.UpgradeOpen();
                    attRef.TextString = $"{baseName} [{totalPanels}] : {sequenceText}";
                } else if (attRef.Tag.Equals("Detail", StringComparison.OrdinalIgnoreCase)) {
                    attRef.UpgradeOpen();
                    attRef.TextString = explanatoryText;
                }
            }
        }

        /// <summary>
        /// Returns the first attribute whose tag is "Name" in any letter case, or null when the
        /// block has none.
        /// </summary>
        private AttributeReference GetGroupAttribute(Transaction tr, BlockReference br) {
            AttributeReference attRef = null;
            foreach (ObjectId attId in br.AttributeCollection) {
                AttributeReference attr = tr.GetObject(attId, OpenMode.ForRead) as AttributeReference;
                if (attr != null)
                    if (attr.Tag.Equals("Name", StringComparison.OrdinalIgnoreCase)) {
                        attRef = attr;
                        break;
                    }
            }

            return attRef;
        }

        /// <summary>
        /// Interactive command. It picks a group block, reads its data, picks panels, then rebuilds
        /// the group without them in a single transaction. Every failure path after the old block
        /// is erased aborts, so the erase is rolled back with everything else.
        /// </summary>
        public void PanelGroupRemoveAdditionalPanels() {
            // Prompt for panel group selection
            EntityPickOptions panelGroupGroupOptions = new EntityPickOptions();
            panelGroupGroupOptions.Message = "\nSelect Panel Group to remove panels from: ";
            panelGroupGroupOptions.RejectMessage = "\nInvalid selection";
            panelGroupGroupOptions.AllowedClasses.Add(new AllowedEntityClass(typeof(BlockReference), true));

            EntityPickResult panelGroupResult = mPrompt.GetEntity(panelGroupGroupOptions);
            if (panelGroupResult.Status != PromptResultStatus.OK) {
                return;
            }

            PanelGroupData pgdata = null;

            // Check if selected target is a valid panel group
            using (Transaction tr = mDb.TransactionManager.StartTransaction()) {
                try {
                    // Read failures are reported and logged but not rethrown. pgdata stays null
                    // and is handled as "not a panel group" below.
                    pgdata = ReadBlockGroupData(tr, panelGroupResult.ObjectId);
                } catch (System.Exception ex) {
                    mWriter.WriteMessage("\nException in PanelGroupRemoveAdditionalPanels - Validating Panel Group: " + ex.Message);
                    Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.PanelGroupRemoveAdditionalPanels.ValidatePanelGroup");
                }
                if (pgdata == null) {
                    mWriter.WriteMessage("\nSelected Block is Not a Valid Panel Group.");
                    // Nothing has been changed yet, so committing here only ends the read-only
                    // transaction.
                    tr.Commit();
                    return;
                }

                try {
                    BlockReference panelGroupBlockRef = tr.GetObject(pgdata.blockObjectId, OpenMode.ForRead) as BlockReference;
                    if (panelGroupBlockRef == null) {
                        throw new System.Exception("Null block reference");
                    }

                    // Store original properties
                    Point3d originalPos = panelGroupBlockRef.Position;
                    Color originalColor = panelGroupBlockRef.Color;
                    ObjectId originalLayer = panelGroupBlockRef.LayerId;
                    // The Name attribute of the old block is kept so the new block can be created
                    // with it after the old one is erased.
                    AttributeReference groupNameAttribute = GetGroupAttribute(tr, panelGroupBlockRef);

                    mInstallationDesign = pgdata.panelGroupJson.InstallationDesign;

                    // Select panels to remove
                    bool newPickRow;
                    bool newPickCol;
                    List<Panel> panels = SelectPanels(tr, "\nSelect panels to remove from group", out newPickRow, out newPickCol);

                    if (panels.Count == 0) {
                        mWriter.WriteMessage("\nNo panels selected for removal.");
                        tr.Commit();
                        return;
                    }

                    // Create lookup for quick matching
                    HashSet<string> handlesToRemove = new HashSet<string>(
                        panels.Select(p => p.mHandle.ToUpper()));

                    // Validate that selected panels belong to this group
                    foreach (Panel panel in panels) {
                        // Handles are compared in upper case, matching the keys in
                        // handlesToRemove. A selected panel that is not in the group is reported
                        // and removed from the set instead of stopping the command.
                        string handle = panel.mHandle.ToUpper();
                        if (!pgdata.panelGroupJson.PanelHandlesList.Contains(handle)) {
                            mWriter.WriteMessage($"\nPanel {handle} is not in this group and will be skipped.");
                            handlesToRemove.Remove(handle);
                        }
                    }

                    if (handlesToRemove.Count == 0) {
                        mWriter.WriteMessage("\nNo valid panels to remove.");
                        tr.Commit();
                        return;
                    }

                    // Check that we're not removing all panels
                    if (pgdata.panelGroupJson.PanelHandlesList.Count - handlesToRemove.Count <= 0) {
                        mWriter.WriteMessage("\nCannot remove all panels from a group. Delete the group instead.");
                        tr.Commit();
                        return;
                    }

                    mWriter.WriteMessage($"\nRemoving {handlesToRemove.Count} panels from {pgdata.name}");

                    // Keep only the panels NOT in the removal list
                    // Loop through ALL handles in the group
                    var remainingPanels = new List<Panel>();
                    var rootPanelCache = new Dictionary<string, Dictionary<string, Rectangle>>();
                    // Rebuilds a Panel for every kept handle. Handles that no longer resolve, are
                    // erased, or are neither a block reference nor a polyline are dropped, so the
                    // group's handle list shrinks to what still exists.
                    foreach (string handle in pgdata.panelGroupJson.PanelHandlesList) {
                        // Only keep handles that are NOT in our removal list
                        if (!handlesToRemove.Contains(handle.ToUpper())) {
                            // Composite handles are rebuilt from their root block. Handles that
                            // no longer resolve or are erased do not carry over into the new
                            // handle list.
                            if (handle.Contains(":")) {
                                if (TryLocateCompositePanel(tr, handle, pgdata.panelGroupJson.InstallationDesign, rootPanelCache, out Panel compositePanel)) {
                                    remainingPanels.Add(compositePanel);
                                }
                                continue;
                            }
                            // Get the panel from database
                            ObjectId panelObjectId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handle);
                            if (panelObjectId != ObjectId.Null && !panelObjectId.IsErased) {
                                // Try to open as BlockReference first
                                BlockReference panelBlockRef = tr.GetObject(panelObjectId, OpenMode.ForRead) as BlockReference;
                                // The same object is cast both ways. A block reference takes
                                // precedence, and at most one of the two casts can succeed.
                                Polyline panelPolyline = tr.GetObject(panelObjectId, OpenMode.ForRead) as Polyline;

                                Panel panel = null;
                                if (panelBlockRef != null) {
                                    panel = new Panel(panelBlockRef, pgdata.panelDef);
                                }
                                else if (panelPolyline != null) {
                                    panel = new Panel(panelPolyline, pgdata.panelDef, pgdata.panelGroupJson.InstallationDesign);
                                }

                                if (panel != null) {
                                    remainingPanels.Add(panel);
                                }
                            }
                        }
                    }

                    // Update the handle list with only remaining panels
                    pgdata.panelGroupJson.PanelHandlesList.Clear();
                    foreach (Panel panel in remainingPanels) {
                        pgdata.panelGroupJson.PanelHandlesList.Add(panel.mHandle.ToUpper());
                    }

                    // Removed handles are also pruned from AddedPanelHandlesList, using the same
                    // upper-case comparison.
                    pgdata.panelGroupJson.AddedPanelHandlesList.RemoveAll((h) => handlesToRemove.Contains(h.ToUpper()));

                    // Erase old block
                    panelGroupBlockRef.UpgradeOpen();
                    // The old block is erased before the replacement is created. Both happen in
                    // this transaction, so an abort restores the original.
                    panelGroupBlockRef.Erase();

                    // Create new PanelGroup
                    PanelGroup newPanelGroup = new PanelGroup(remainingPanels[0].mAngle);
                    newPanelGroup.mPanels = remainingPanels;
                    newPanelGroup.SetExtents();
                    mRowAngle = newPanelGroup.mRowAngle;

                    mPanelDef = pgdata.panelDef;
                    mInstallationDesign = pgdata.panelGroupJson.InstallationDesign;
                    mTotalPanels = remainingPanels.Count;

                    // Write new matrix
                    WriteMatrixForPanelGroup(newPanelGroup, pgdata);

                    // Update sequence calculations
                    mModifyPlus = mPanelsInSequence - (mTotalPanels % mPanelsInSequence);
                    mModifyMinus = mTotalPanels % mPanelsInSequence;
                    pgdata.matrixJson.Modify = new List<int> { mModifyPlus, mModifyMinus };
                    pgdata.matrixJson.Sequences = new List<int>();

                    // Create new block
                    ObjectId newBlockId = CreatePanelGroupBlock(
                        tr,
                        originalPos,
                        0,
                        originalColor,
                        pgdata.panelGroupJson,
                        remainingPanels,
                        groupNameAttribute
                    );

                    if (newBlockId != ObjectId.Null) {
                        BlockReference newBlockRef = tr.GetObject(newBlockId, OpenMode.ForWrite) as BlockReference;
                        newBlockRef.LayerId = originalLayer;

                        pgdata.blockObjectId = newBlockId;
                        // pgdata.blockObjectId is switched to the new block first, so the data is
                        // saved onto the replacement. A failed save aborts the whole command.
                        if (!SaveBlockGroupData(pgdata)) {
                            mWriter.WriteMessage("\nFailed to save panel group data.");
                            tr.Abort();
                            return;
                        }

                        // Update settings
                        mSettings.NumPanels = remainingPanels.Count;
                        mSettings.Save();
                        mDrawingProperties.Save();

                        mWriter.WriteMessage($"\nSuccessfully removed {handlesToRemove.Count} panels from {pgdata.name}");
                        mWriter.WriteMessage($"\n{remainingPanels.Count} panels remain in the group");
                    }
                    else {
                        mWriter.WriteMessage("\nFailed to create new panel group block.");
                        tr.Abort();
                        return;
                    }
                }
                catch (System.Exception ex) {
                    mWriter.WriteMessage("\nException in PanelGroupRemoveAdditionalPanels - removing panels from group: " + ex.Message);
                    Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.PanelGroupRemoveAdditionalPanels.RemovePanels");
                    tr.Abort();
                    return;
                }

                // Commit is reached only after the new block is created and the save succeeds;
                // every error path returns earlier.
                tr.Commit();
            }
        }

        /// <summary>
        /// Serializes one group and delegates to the batch writer. Success is judged only by
        /// LastSaveBlockExceptionMessage being empty afterwards, which is why both fields are
        /// cleared before the call; otherwise a message left from an earlier save would report this
        /// one as failed.
        /// </summary>
        public bool SaveBlockGroupData(PanelGroupData pgdata) {
            if (pgdata == null)
                return false;
            string jsonmatrix = JsonConvert.SerializeObject(pgdata.matrixJson);
            string jsonPanelGroup = JsonConvert.SerializeObject(pgdata.panelGroupJson);
            if (string.IsNullOrEmpty(jsonmatrix))
                return false;
            LastSaveBlockExceptionType = null;
            LastSaveBlockExceptionMessage = null;
            SaveBlockGroupDataBatchPreSerialized(
                new List<PanelGroupData> { pgdata },
                new[] { jsonmatrix },
                new[] { jsonPanelGroup });
            return string.IsNullOrEmpty(LastSaveBlockExceptionMessage);
        }

        /// <summary>
        /// Persists xrecords for many panel groups in one transaction, serializing JSON in parallel
        /// before DB work (keeps AutoCAD C#3 InvalidOperation off worker threads).
        /// </summary>
        public void SaveBlockGroupDataBatch(List<PanelGroupData> dataList) {
            // A null or empty list does nothing. No result is returned, so callers read
            // LastSaveBlockExceptionType and LastSaveBlockExceptionMessage to learn whether the
            // save worked.
            if (dataList == null || dataList.Count == 0) {
                return;
            }

            var matrixJsonStrs = new string[dataList.Count];
            var panelGroupJsonStrs = new string[dataList.Count];
            // Each iteration writes only its own index, so the two arrays need no locking. They
            // stay aligned with dataList by position when passed on.
            Parallel.For(0, dataList.Count, i => {
                matrixJsonStrs[i] = Newtonsoft.Json.JsonConvert.SerializeObject(dataList[i].matrixJson);
                panelGroupJsonStrs[i] = Newtonsoft.Json.JsonConvert.SerializeObject(dataList[i].panelGroupJson);
            });

            LastSaveBlockExceptionType = null;
            LastSaveBlockExceptionMessage = null;
            SaveBlockGroupDataBatchPreSerialized(
                dataList,
                matrixJsonStrs,
                panelGroupJsonStrs);
        }

        /// <summary>
        /// True only when the group JSON exists and UsesInBlockPanelRefs is true; a null flag or
        /// missing JSON counts as false.
        /// </summary>
        private static bool IsInBlockPanelRefGroup(PanelGroupData? pgdata) {
            if (pgdata == null) {
                return false;
            }

            return pgdata.panelGroupJson?.UsesInBlockPanelRefs == true;
        }

        /// <summary>
        /// A group can be solved when both the matrix and group JSON exist and it has either a
        /// panel definition or in-block panel references.
        /// </summary>
        private static bool HasSolvablePanelGroupData(PanelGroupData? pgdata) {
            if (pgdata?.matrixJson == null || pgdata.panelGroupJson == null) {
                return false;
            }

            return pgdata.panelDef != null || IsInBlockPanelRefGroup(pgdata);
        }

        /// <summary>
        /// A four-entry Sequences list is read as two inverter values followed by two string counts
        /// when either inverter value is positive. For example, [1,0,3,2] gives 5. Otherwise the
        /// result is the number of positive entries, so [0,0,3,2] gives 2 and [6,6,4] gives 3.
        /// </summary>
        private static int CountSolvedStrings(MatrixJson solvedMatrix) {
            if (solvedMatrix?.Sequences == null || solvedMatrix.Sequences.Count == 0) {
                return 0;
            }

            if (solvedMatrix.Sequences.Count == 4) {
                int inverterA = solvedMatrix.Sequences[0];
                int inverterB = solvedMatrix.Sequences[1];
                int stringsA = solvedMatrix.Sequences[2];
                int stringsB = solvedMatrix.Sequences[3];
                if (inverterA > 0 || inverterB > 0) {
                    return Math.Max(0, stringsA) + Math.Max(0, stringsB);
                }
            }

            return solvedMatrix.Sequences.Count(length => length > 0);
        }

        /// <summary>
        /// Copies solved L2/string numbers from matrix solve output into panel group metadata.
        /// </summary>
        private void PopulatePanelAssignments(PanelGroupData pgdata, MatrixJson solvedMatrix) {
            // Only groups using in-block panel references get assignments. Any existing
            // assignments are cleared first, so the result reflects this solve alone.
            if (pgdata?.panelGroupJson == null || solvedMatrix?.Rows == null) {
                return;
            }

            if (!pgdata.panelGroupJson.UsesInBlockPanelRefs) {
                return;
            }

            if (pgdata.panelGroupJson.PanelAssignments == null) {
                pgdata.panelGroupJson.PanelAssignments = new Dictionary<int, PanelStringAssignment>();
            }

            pgdata.panelGroupJson.PanelAssignments.Clear();

            // Sequences holds string lengths. Cells are numbered from 1 across strings, and each
            // is mapped to its 1-based string index. For example, [3,0,2] maps cells 1-3 to string
            // 1 and cells 4-5 to string 3, because the zero-length entry is skipped but still
            // takes an index.
            var seqCellToString = new Dictionary<int, int>();
            if (solvedMatrix.Sequences != null && solvedMatrix.Sequences.Count > 0) {
                int cellIndex = 1;
                for (int b = 0; b < solvedMatrix.Sequences.Count; b++) {
                    int length = solvedMatrix.Sequences[b];
                    if (length <= 0) {
                        continue;
                    }

                    for (int pos = 0; pos < length; pos++) {
                        seqCellToString[cellIndex++] = b + 1;
                    }
                }
            }

            // Used only for the fallback string calculation. Treating a non-positive value as 1
            // avoids dividing by zero.
            int panelsPerString = mPanelsInSequence > 0 ? mPanelsInSequence : 1;

            foreach (PanelRowJson row in solvedMatrix.Rows) {
                if (row?.Panels == null) {
                    continue;
                }

                foreach (PanelJson cell in row.Panels) {
                    if (cell == null || cell.Code != 1) {
                        continue;
                    }

                    // Cells whose Id does not parse as a panel reference are skipped. The parsed
                    // object number is the assignment key, so a later cell with the same number
                    // overwrites an earlier one.
                    if (!PanelRef.TryParsePanelId(cell.Id, out _, out int objectNumber)) {
                        continue;
                    }

                    int stringInputNumber = cell.StringInputNumber > 0 ? cell.StringInputNumber : 0;
                    // A positive stored StringInputNumber is used as is. Otherwise Seq is looked
                    // up in the map, and if that misses, it is grouped by panelsPerString: Seq 8
                    // with 6 per string gives string 2. A cell with Seq 0 and no stored number
                    // gets string 0.
                    if (stringInputNumber == 0 && cell.Seq > 0 && !seqCellToString.TryGetValue(cell.Seq, out stringInputNumber)) {
                        stringInputNumber = ((cell.Seq - 1) / panelsPerString) + 1;
                    }

                    int inverterId = cell.InverterId > 0 ? cell.InverterId : 0;
                    pgdata.panelGroupJson.PanelAssignments[objectNumber] = new PanelStringAssignment {
                        L2Number = inverterId,
                        StringNumber = stringInputNumber,
                        Seq = cell.Seq
                    };
                }
            }
        }
        #region Calculate Stuff

        /// <summary>
        /// Same formula as in the removal command. An exact multiple gives plus equal to the
        /// sequence length and minus 0, and a zero mPanelsInSequence throws DivideByZeroException.
        /// </summary>
        public void calculatePlusMinus() {
            mModifyPlus = mPanelsInSequence - (mTotalPanels % mPanelsInSequence);
            mModifyMinus = mTotalPanels % mPanelsInSequence;
        }

        #endregion
    }
}
