/*
 * Stores panel-group data on a group's block reference and rebuilds a group when panels are taken
 * out of it. PanelGroupRemoveAdditionalPanels drives the main path. It reads the group data, lets
 * the user pick panels, and rebuilds the kept panel list. It then erases the old block and
 * recomputes the grid with WriteMatrixForPanelGroup and calculatePlusMinus. Finally it creates a
 * new block and persists the JSON through SaveBlockGroupData. The instance fields carry state
 * between these calls, so mRowAngle, mTotalPanels and mPanelsInSequence must be set before the
 * methods that read them run. HealMatrixPositions and PopulatePanelAssignments refresh stored
 * matrix cells and per-module string assignments from the drawing or a solved matrix.
 */
#nullable disable
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using System.Linq;
using System.Security;
using System;
using System.Resources;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using System.Data;
using System.Security.Cryptography;
using System.Windows.Forms;
using NCalc;
using PlusMinusSolver = ObteVio.Core.PlusMinusStringSolver;
using Panel = ObteVio.Panels.Panel;
using ObteVio.Panels;
using ObteVio.Boundaries;
using ObteVio.AcadObjectWrappers;
using ObteVio.ACAD_Commands.Dialogs;
using ObteVio.Logging;
using ObteVio.PDF;
using ObteVio.Single_Line_Diagrams;
using ObteVio.Sma_Cable_Sizing;
using ObteVio.Hex;
using JetBrains.Annotations;
using Autodesk.AutoCAD.Colors;

namespace ObteVio
{
    public class BranchCmd : AcadCommandBase
    {
        /// <summary>
        /// Row direction in radians, as used by Point2d.Polar. WriteMatrixForPanelGroup builds its
        /// row and column axes from it, so it must be set before that call.
        /// </summary>
        public double mRowAngle;
        /// <summary>
        /// Panel count that calculatePlusMinus divides into sequences; the remove command sets it
        /// to the number of kept panels.
        /// </summary>
        int mTotalPanels;
        /// <summary>
        /// Panels needed to complete the last partial sequence, computed by calculatePlusMinus and
        /// stored as the first entry of matrixJson.Modify.
        /// </summary>
        int mModifyPlus;
        /// <summary>
        /// Panels left over after filling whole sequences, computed by calculatePlusMinus and
        /// stored as the second entry of matrixJson.Modify.
        /// </summary>
        int mModifyMinus;
        /// <summary>
        /// Panels per string. It is the divisor in calculatePlusMinus, and PopulatePanelAssignments
        /// uses it as the fallback string length, treating zero or less as 1.
        /// </summary>
        int mPanelsInSequence;

        /// <summary>
        /// Write Xrecord inline within caller's active transaction.
        /// Used during panel group operations to link matrix data to the specific block.
        /// </summary>
        private void SaveXRecordInline(Transaction tr, PanelGroupData pgdata)
        {
            // Both objects are serialized before any database object is opened, so a serialization
            // exception leaves the block untouched.
            string matrixJsonStr = Newtonsoft.Json.JsonConvert.SerializeObject(pgdata.matrixJson);
            string panelGroupJsonStr = Newtonsoft.Json.JsonConvert.SerializeObject(pgdata.panelGroupJson);

            var group = tr.GetObject(pgdata.blockObjectId, OpenMode.ForWrite) as BlockReference;
            // Blocks that have never stored group data have no extension dictionary yet, and
            // GetObject on a null id would fail.
            if (group.ExtensionDictionary == ObjectId.Null)
            {
                group.CreateExtensionDictionary();
            }

            ObjectId extId = group.ExtensionDictionary;
            var extDict = tr.GetObject(extId, OpenMode.ForWrite) as DBDictionary;

            // An existing record is rewritten in place rather than replaced, so its object id
            // stays the same. The matrix string is chunked first and the group string second, and
            // readers must expect that order.
            if (extDict.Contains("LEAF-PANELGROUP"))
            {
                ObjectId xrecId = extDict.GetAt("LEAF-PANELGROUP");
                var xrec = tr.GetObject(xrecId, OpenMode.ForWrite) as Xrecord;
                var rb = new ResultBuffer();
                BranchCmdCore.WriteChunkedStringPublic(rb, matrixJsonStr, PanelGroupXRecordMaxChunk);
                BranchCmdCore.WriteChunkedStringPublic(rb, panelGroupJsonStr, PanelGroupXRecordMaxChunk);
                // Hands the current Data and the new buffer to ReplaceOrRestore; the callback is
                // the only place the new buffer is assigned to the record.
                PanelGroupRecordWrite.ReplaceOrRestore<ResultBuffer>(xrec.Data, rb, data => { xrec.Data = data; });
                return;
            }
            else
            {
                var xrec = new Xrecord();
                var rb = new ResultBuffer();
                BranchCmdCore.WriteChunkedStringPublic(rb, matrixJsonStr, PanelGroupXRecordMaxChunk);
                BranchCmdCore.WriteChunkedStringPublic(rb, panelGroupJsonStr, PanelGroupXRecordMaxChunk);
                xrec.Data = rb;

                extDict.SetAt("LEAF-PANELGROUP", xrec);
                // Registers the new record with the caller's transaction, so it is only persisted
                // if the caller commits.
                tr.AddNewlyCreatedDBObject(xrec, true);
            }
        }

        /// <summary>
        /// Calculate the centre point of any panel entity (block or polyline).
        /// </summary>
        private Point2d GetEntityCentre(Entity ent, PanelDef panelDef, string installationDesign)
        {
            // Blocks and polylines defer to the Panel constructors, which work out the centre from
            // the panel definition and installation design.
            if (ent is BlockReference br)
            {
                var panel = new Panel(br, panelDef);
                return panel.mCentrePt;
            }
            else if (ent is Polyline poly)
            {
                var panel = new Panel(poly, panelDef, installationDesign);
                return panel.mCentrePt;
            }
            else
            {
                // Any other entity uses the middle of its bounding box; for example, extents (0,0)
                // to (4,2) give the centre (2,1).
                var extents = ent.GeometricExtents;
                return new Point2d(
                    (extents.MinPoint.X + extents.MaxPoint.X) / 2,
                    (extents.MinPoint.Y + extents.MaxPoint.Y) / 2
                );
            }
        }

        /// <summary>
        /// Write panel matrix for an existing PanelGroup to the PanelGroupData's matrixJson.
        /// Positions panels in a grid based on their X/Y distance from the group's centre.
        /// </summary>
        private void WriteMatrixForPanelGroup(PanelGroup panelGroup, PanelGroupData pgdata)
        {
            // Calls .Value on the nullable extents, so SetExtents must have run on the group first
            // or an InvalidOperationException is thrown.
            Point2d minPt = new Point2d(panelGroup.mMinX.Value, panelGroup.mMinY.Value);
            Point2d maxPt = new Point2d(panelGroup.mMaxX.Value, panelGroup.mMaxY.Value);
            Point2d centerPoint = new Point2d((minPt.X + maxPt.X) / 2, (minPt.Y + maxPt.Y) / 2);
            // The bounding-box diagonal is used as the half-length of each axis. Every panel
            // centre lies within half a diagonal of the centre, so its projection always falls on
            // both segments.
            double rowLength = minPt.GetDistanceTo(maxPt);

            // The start/end segment runs along the row direction through the centre; the
            // top/bottom segment at the next line is perpendicular to it.
            Point2d startPt = centerPoint.Polar(mRowAngle + Math.PI, rowLength);
            Point2d endPt = centerPoint.Polar(mRowAngle, rowLength);
            Point2d topPt = centerPoint.Polar(mRowAngle - Math.PI / 2, rowLength);
            Point2d bottomPt = centerPoint.Polar(mRowAngle + Math.PI / 2, rowLength);

            LineSegment2d pt3_pt4 = new LineSegment2d(startPt, endPt);
            LineSegment2d pt1_pt2 = new LineSegment2d(topPt, bottomPt);

            double alignTolerance = mDrawingProperties.Default.AlignmentTolerance;

            foreach (Panel panel in panelGroup.mPanels)
            {
                // The distance to each axis is scaled by FindSide, so panels on opposite sides of
                // an axis get opposite signs. The column distance is flipped again by -1.
                panel.mDistanceToXaxis = pt3_pt4.GetDistanceTo(panel.mCentrePt) * panel.mCentrePt.FindSide(pt3_pt4);
                panel.mDistanceToYaxis = pt1_pt2.GetDistanceTo(panel.mCentrePt) * panel.mCentrePt.FindSide(pt1_pt2) * -1;
            }

            // Groups panels whose distances to the row axis lie within alignTolerance. Each entry
            // of the sorted distance list becomes one matrix row.
            BranchCmdCore.BucketPanelsByDistance(
                panelGroup.mPanels, panel => panel.mDistanceToXaxis, alignTolerance,
                out var panelsXDict, out var sortedDistanceToXaxis);

            BranchCmdCore.BucketPanelsByDistance(
                panelGroup.mPanels, panel => panel.mDistanceToYaxis, alignTolerance,
                out var panelsYDict, out var sortedDistanceToYaxis);
            // Reverses the column order so column indices run opposite to the sorted distance
            // order.
            sortedDistanceToYaxis.Reverse();

            int rowCount = sortedDistanceToXaxis.Count;
            int colCount = sortedDistanceToYaxis.Count;

            // Maps each panel handle to its row or column index. A panel missing from either map
            // is skipped below and its cell stays null.
            var rowIndexMap = BranchCmdCore.BuildHandleToIndexMap(sortedDistanceToXaxis, panelsXDict);
            var colIndexMap = BranchCmdCore.BuildHandleToIndexMap(sortedDistanceToYaxis, panelsYDict);
            var panelMatrix = new Panel[rowCount, colCount];
            foreach (var panel in panelGroup.mPanels)
            {
                if (!rowIndexMap.TryGetValue(panel.mHandle, out int rowIdx) ||
                    !colIndexMap.TryGetValue(panel.mHandle, out int colIdx))
                    continue;
                panelMatrix[rowIdx, colIdx] = panel;
                panel.mRowIndex = rowIdx;
                panel.mColIndex = colIdx;
            }

            pgdata.matrixJson = new MatrixJson();
            // The current drawing name is stored with the matrix.
            pgdata.matrixJson.Dwgname = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DWGNAME") as string;

            for (int i = 0; i < rowCount; i++)
            {
                PanelRowJson panelRow = new PanelRowJson();
                for (int j = 0; j < colCount; j++)
                {
                    Panel panel = panelMatrix[i, j];
                    PanelJson pjson = new PanelJson();

                    // An occupied cell is coded 1 with handle and position. An empty cell is coded
                    // 0 with an empty Id and no coordinates; for example, three panels in an L
                    // shape fill a 2x2 grid with one code-0 cell.
                    pjson.Code = panel != null ? 1 : 0;
                    pjson.Id = panel != null ? panel.mHandle : "";
                    if (panel != null)
                    {
                        pjson.X = panel.mCentrePt.X;
                        pjson.Y = panel.mCentrePt.Y;
                        pjson.Angle = panel.mAngle;
                    }

                    panelRow.Panels.Add(pjson);
                }
                pgdata.matrixJson.Rows.Add(panelRow);
            }
        }

        /// <summary>
        /// Try to locate a panel inside a block by its composite ID.
        /// </summary>
        private bool TryLocateCompositePanel(Transaction tr, string handle, string installationDesign, Dictionary<string, Dictionary<string, Rectangle>> rootPanelCache, out Panel panel)
        {
            panel = null;
            // A composite id has a ':' and names a panel nested inside a root block; the root part
            // selects the block to scan.
            string root = HandleResolver.GetRootHandle(handle);

            // The cache is keyed by root handle and also stores null for roots that cannot be
            // resolved. Each root block is therefore scanned at most once per cache, even when the
            // lookup fails.
            if (!rootPanelCache.TryGetValue(root, out var innerPanels))
            {
                innerPanels = null;
                ObjectId rootId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, root);
                if (rootId != ObjectId.Null && !rootId.IsErased)
                {
                    var rootBr = tr.GetObject(rootId, OpenMode.ForRead) as BlockReference;
                    if (rootBr != null)
                    {
                        // Handles are compared case-insensitively, and when two rectangles share a
                        // handle the first one found is kept.
                        innerPanels = new Dictionary<string, Rectangle>(StringComparer.OrdinalIgnoreCase);
                        foreach (var sub in ExtractRectanglesFromBlock(tr, rootBr, rootBr.Handle.ToString(), null))
                        {
                            if (sub.mHandle != null && !innerPanels.ContainsKey(sub.mHandle))
                                innerPanels.Add(sub.mHandle, sub);
                        }
                    }
                }
                rootPanelCache[root] = innerPanels;
            }

            // The lookup uses the full composite id, not the root, against the rectangles
            // extracted from that root.
            if (innerPanels != null && innerPanels.TryGetValue(handle, out var rect))
            {
                panel = new Panel(rect, installationDesign);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Updates all PanelJson entries in a PanelGroupData matrix with the current
        /// geometric centre and angle of the corresponding panel entity in AutoCAD.
        /// Returns the number of panels whose position was updated.
        /// </summary>
        internal int HealMatrixPositions(Transaction tr, PanelGroupData pgd, Dictionary<string, Dictionary<string, Rectangle>> rootPanelCache)
        {
            // Returns 0 without touching anything when the matrix rows or the group JSON are
            // absent.
            if (pgd?.matrixJson?.Rows == null || pgd.panelGroupJson == null) return 0;
            int healed = 0;
            foreach (var row in pgd.matrixJson.Rows)
            {
                foreach (var pj in row.Panels)
                {
                    try
                    {
                        // Only cells for which NeedsStoredPosition returns true are refreshed;
                        // others keep their stored X, Y and Angle.
                        if (!AutoFillRevertLogic.NeedsStoredPosition(pj))
                            continue;

                        // Composite ids are resolved through the shared root cache, so many cells
                        // in the same root block trigger one scan.
                        if (pj.Id.Contains(":"))
                        {
                            if (!TryLocateCompositePanel(tr, pj.Id, pgd.panelGroupJson.InstallationDesign, rootPanelCache, out Panel panel))
                                continue;

                            pj.X = panel.mCentrePt.X;
                            pj.Y = panel.mCentrePt.Y;
                            pj.Angle = panel.mAngle;
                        }
                        else
                        {
                            ObjectId objId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, pj.Id);
                            if (objId == ObjectId.Null) continue;
                            var ent = tr.GetObject(objId, OpenMode.ForRead) as Entity;
                            if (ent == null || ent.IsErased) continue;

                            var centre = GetEntityCentre(ent, pgd.panelDef, pgd.panelGroupJson.InstallationDesign);
                            double angle = 0.0;
                            // A block's angle is its rotation plus the definition's base angle, or
                            // plus 0 when there is no panelDef. A polyline's angle comes from
                            // Panel, and any other entity gets 0.
                            if (ent is BlockReference brEnt)
                                angle = brEnt.Rotation + (pgd.panelDef?.mBaseAngle ?? 0.0);
                            else if (ent is Polyline polyEnt)
                                angle = new Panel(polyEnt, pgd.panelDef, pgd.panelGroupJson.InstallationDesign).mAngle;

                            pj.X = centre.X;
                            pj.Y = centre.Y;
                            pj.Angle = angle;
                        }
                        // Counts only cells whose position was written; a cell that is skipped or
                        // throws is not counted.
                        healed++;
                    }
                    catch (Exception) { }
                }
            }
            return healed;
        }

        /// <summary>
        /// Update a panel group block's Name and Detail attributes.
        /// </summary>
        private void UpdateGroupHeader(Transaction tr, PanelGroupData pgdata)
        {
            // Returns with no change when the data is null or the group's labels are set to be
            // suppressed.
            if (pgdata == null || BranchCmdCore.ShouldSuppressPanelGroupHeaderLabels(pgdata.panelGroupJson))
                return;

            var br = tr.GetObject(pgdata.blockObjectId, OpenMode.ForRead) as BlockReference;
            if (br == null)
                return;

            // Prefers ModuleSlots when it is positive, then the handle count, then 0 when the list
            // is null.
            int totalPanels = pgdata.panelGroupJson.ModuleSlots > 0
                ? pgdata.panelGroupJson.ModuleSlots
                : pgdata.panelGroupJson.PanelHandlesList?.Count ?? 0;

            // The remainder text is split on CRLF. Its first line goes into the Name attribute and
            // its second into Detail; Detail is empty when there is no second line.
            string remainderStr = findRemainder(totalPanels);
            string[] remainderParts = remainderStr.Split(new[] { "\r\n" }, StringSplitOptions.None);
            string firstLine = remainderParts[0];
            string detailLine = remainderParts.Length > 1 ? remainderParts[1] : "";

            foreach (ObjectId prefId in br.AttributeCollection)
            {
                var attRef = tr.GetObject(prefId, OpenMode.ForRead) as AttributeReference;
                if (attRef == null) continue;

                if (attRef.Tag.Equals("Name", StringComparison.CurrentCultureIgnoreCase))
                {
                    string currentName = attRef.TextString;
                    // Strips any earlier " [n] : ..." suffix, so "Group A [12] : x" becomes "Group
                    // A" before the new count is appended. A '[' at position 0 or no bracket at
                    // all keeps the whole name.
                    int bracketPos = currentName.IndexOf('[');
                    string nameBase = bracketPos > 0
                        ? currentName.Substring(0, bracketPos).Trim()
                        : currentName;
                    // The attribute was opened for read and must be upgraded before its text can
                    // change.
                    attRef.UpgradeOpen();
                    attRef.TextString = $"{nameBase} [{totalPanels}] : {firstLine}";
                }
                else if (attRef.Tag.Equals("Detail", StringComparison.CurrentCultureIgnoreCase))
                {
                    attRef.UpgradeOpen();
                    attRef.TextString = detailLine;
                }
            }
        }

        /// <summary>
        /// Get the "Name" attribute reference from a block reference.
        /// </summary>
        private AttributeReference GetGroupAttribute(Transaction tr, BlockReference br)
        {
            // Returns the first attribute tagged "Name", matched ignoring case, or null when the
            // block has none.
            AttributeReference attRef = null;
            foreach (ObjectId prefId in br.AttributeCollection)
            {
                var prefObj = tr.GetObject(prefId, OpenMode.ForRead) as AttributeReference;
                if (prefObj != null && prefObj.Tag.Equals("Name", StringComparison.CurrentCultureIgnoreCase))
                {
                    attRef = prefObj;
                    break;
                }
            }
            return attRef;
        }

        /// <summary>
        /// Select panels and remove them from the existing panel group.
        /// </summary>
        public void PanelGroupRemoveAdditionalPanels()
        {
            // The pick filter accepts only block references; whether the block is a panel group is
            // checked afterwards.
            var peo = new EntityPickOptions { Message = "\nSelect Panel Group to remove panels from: " };
            peo.RejectMessage = "\nInvalid selection";
            peo.AllowedClasses.Add(new AllowedEntityClass(typeof(BlockReference), true));

            var res = mPrompt.GetEntity(peo);

            PanelGroupData pgdata = null;
            if (res.Status == PromptResultStatus.OK)
            {
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    try
                    {
                        // A failure to read the group data is only reported; pgdata stays null and
                        // the command ends with the invalid-group message.
                        pgdata = ReadBlockGroupData(tr, res.ObjectId);
                    }
                    catch (Exception ex)
                    {
                        mWriter.WriteMessage($"\nException in PanelGroupRemoveAdditionalPanels - Validating Panel Group: {ex.Message}");
                        Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.PanelGroupRemoveAdditionalPanels.ValidatePanelGroup");
                    }

                    if (pgdata == null)
                    {
                        mWriter.WriteMessage("\nSelected Block is Not a Valid Panel Group.");
                    }
                    else
                    {
                        try
                        {
                            var br = tr.GetObject(pgdata.blockObjectId, OpenMode.ForRead) as BlockReference;
                            if (br == null)
                                throw new Exception("Null block reference");

                            // Position, colour and layer are captured before the block is erased
                            // so the rebuilt block can reuse them.
                            Point3d position = br.Position;
                            Color Color = br.Color;
                            short ColorIndex = br.ColorIndex;
                            ObjectId layer = br.LayerId;
                            // The existing Name attribute is captured before the erase and passed
                            // to CreatePanelGroupBlock.
                            AttributeReference groupAttribute = GetGroupAttribute(tr, br);

                            // SelectPanels runs under the group's installation design, so it is
                            // set before the selection prompt.
                            mInstallationDesign = pgdata.panelGroupJson.InstallationDesign;
                            bool isPolyline, isBlockRef;
                            List<Panel> panelsToRemove = this.SelectPanels(tr, "\nSelect panels to remove from group", out isPolyline, out isBlockRef, null, false, false, false);

                            if (panelsToRemove.Count == 0)
                            {
                                mWriter.WriteMessage("\nNo panels selected for removal.");
                                tr.Commit();
                                return;
                            }

                            // Handles are upper-cased so that selections match the stored list,
                            // which holds upper-case handles as the rebuild below writes them.
                            var handlesToRemove = new HashSet<string>(panelsToRemove.Select(p => p.mHandle.ToUpper()));

                            foreach (var panel in panelsToRemove)
                            {
                                string handle = panel.mHandle.ToUpper();
                                if (!pgdata.panelGroupJson.PanelHandlesList.Contains(handle))
                                {
                                    mWriter.WriteMessage($"\nPanel {handle} is not in this group and will be skipped.");
                                    // Panels outside this group are dropped from the removal set
                                    // but do not cancel the command.
                                    handlesToRemove.Remove(handle);
                                }
                            }

                            if (handlesToRemove.Count == 0)
                            {
                                mWriter.WriteMessage("\nNo valid panels to remove.");
                                tr.Commit();
                                return;
                            }

                            // Refuses to remove every listed handle; the user must delete the
                            // group instead.
                            if (pgdata.panelGroupJson.PanelHandlesList.Count - handlesToRemove.Count <= 0)
                            {
                                mWriter.WriteMessage("\nCannot remove all panels from a group. Delete the group instead.");
                                tr.Commit();
                                return;
                            }

                            mWriter.WriteMessage($"\nRemoving {handlesToRemove.Count} panels from {pgdata.name}");

                            var panelsToKeep = new List<Panel>();
                            var rootPanelCache = new Dictionary<string, Dictionary<string, Rectangle>>();
                            foreach (string handle in pgdata.panelGroupJson.PanelHandlesList)
                            {
                                // Rebuilds the kept panels from the stored handle list. Missing or
                                // erased plain handles are dropped, so the rewritten list may be
                                // shorter than expected.
                                if (handlesToRemove.Contains(handle.ToUpper())) continue;
                                // Composite ':' handles are rebuilt from their root block, so they
                                // stay in PanelHandlesList after it is rebuilt below.
                                if (handle.Contains(":"))
                                {
                                    if (TryLocateCompositePanel(tr, handle, pgdata.panelGroupJson.InstallationDesign, rootPanelCache, out Panel compositePanel))
                                        panelsToKeep.Add(compositePanel);
                                }
                                else
                                {
                                    ObjectId objId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handle);
                                    if (objId == ObjectId.Null || objId.IsErased) continue;
                                    var brPanel = tr.GetObject(objId, OpenMode.ForRead) as BlockReference;
                                    // Both casts are tried, and whichever type the object has
                                    // decides which Panel constructor runs; other entity types are
                                    // left out.
                                    var polyline = tr.GetObject(objId, OpenMode.ForRead) as Polyline;

                                    Panel panel = null;
                                    if (brPanel != null)
                                    {
                                        panel = new Panel(brPanel, pgdata.panelDef);
                                    }
                                    else if (polyline != null)
                                    {
                                        panel = new Panel(polyline, pgdata.panelDef, pgdata.panelGroupJson.InstallationDesign);
                                    }

                                    if (panel != null)
                                        panelsToKeep.Add(panel);
                                }
                            }

                            // Checked again because every remaining handle may have failed to
                            // resolve even though the earlier count test passed.
                            if (panelsToKeep.Count == 0)
                            {
                                mWriter.WriteMessage("\nCannot remove all panels from a group. Delete the group instead.");
                                tr.Commit();
                                return;
                            }

                            pgdata.panelGroupJson.PanelHandlesList.Clear();
                            foreach (Panel panel in panelsToKeep)
                            {
                                pgdata.panelGroupJson.PanelHandlesList.Add(panel.mHandle.ToUpper());
                            }

                            // Removed handles are also cleared from the added-panels list,
                            // compared in upper case.
                            pgdata.panelGroupJson.AddedPanelHandlesList.RemoveAll(h => handlesToRemove.Contains(h.ToUpper()));

                            // The old group block is erased and a new one is built at the same
                            // position, colour and layer. If building the new block fails, the
                            // transaction is aborted so the old one is kept.
                            br.UpgradeOpen();
                            br.Erase();

                            // The new group takes its angle from the first kept panel.
                            var newPanelGroup = new PanelGroup(panelsToKeep[0].mAngle);
                            newPanelGroup.mPanels = panelsToKeep;
                            newPanelGroup.SetExtents();

                            // Copied into the fields before WriteMatrixForPanelGroup and
                            // calculatePlusMinus, which read them instead of taking parameters.
                            this.mRowAngle = newPanelGroup.mRowAngle;
                            this.mPanelDef = pgdata.panelDef;
                            this.mInstallationDesign = pgdata.panelGroupJson.InstallationDesign;
                            this.mTotalPanels = panelsToKeep.Count;

                            WriteMatrixForPanelGroup(newPanelGroup, pgdata);

                            this.calculatePlusMinus();
                            // Modify stores [plus, minus] from calculatePlusMinus, and Sequences
                            // is reset empty because the old string solution no longer matches the
                            // grid.
                            pgdata.matrixJson.Modify = new List<int> { this.mModifyPlus, this.mModifyMinus };
                            pgdata.matrixJson.Sequences = new List<int>();

                            // The layer is not passed here; it is applied to the new block
                            // afterwards.
                            ObjectId newGroupId = CreatePanelGroupBlock(tr, position, 0, Color, pgdata.panelGroupJson, panelsToKeep, groupAttribute);

                            if (newGroupId != ObjectId.Null)
                            {
                                var newBr = tr.GetObject(newGroupId, OpenMode.ForWrite) as BlockReference;
                                newBr.LayerId = layer;

                                pgdata.blockObjectId = newGroupId;
                                // blockObjectId is pointed at the new block first so the saved
                                // data attaches to it, not to the erased one.
                                SaveBlockGroupData(pgdata);

                                mSettings.NumPanels = panelsToKeep.Count;
                                mSettings.Save();
                                mDrawingProperties.Save();

                                mWriter.WriteMessage($"\nSuccessfully removed {handlesToRemove.Count} panels from {pgdata.name}");
                                mWriter.WriteMessage($"\n{panelsToKeep.Count} panels remain in the group");
                            }
                            else
                            {
                                mWriter.WriteMessage("\nFailed to create new panel group block.");
                                // Aborting undoes the erase of the old block, because both happen
                                // in this transaction.
                                tr.Abort();
                                return;
                            }
                        }
                        catch (Exception ex)
                        {
                            mWriter.WriteMessage($"\nException in PanelGroupRemoveAdditionalPanels - removing panels from group: {ex.Message}");
                            Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.PanelGroupRemoveAdditionalPanels.RemovePanels");
                            tr.Abort();
                            return;
                        }
                    }
                    // The transaction commits after a failed validation; a failure while removing
                    // panels aborts it instead.
                    tr.Commit();
                }
            }
        }

        /// <summary>
        /// Package an existing panel group's metadata and matrix into a PanelGroupData object and save to block XRecord.
        /// </summary>
        public bool SaveBlockGroupData(PanelGroupData pgdata)
        {
            // Returns false for null data, and also for an empty matrix string, without writing
            // anything.
            if (pgdata == null) return false;

            string matrixJsonStr = JsonConvert.SerializeObject(pgdata.matrixJson);
            string panelGroupJsonStr = JsonConvert.SerializeObject(pgdata.panelGroupJson);

            if (string.IsNullOrEmpty(matrixJsonStr))
            {
                return false;
            }

            // The last-exception fields are cleared first, so the return value reflects only this
            // save: true when no error message was recorded.
            LastSaveBlockExceptionType = null;
            LastSaveBlockExceptionMessage = null;
            SaveBlockGroupDataBatchPreSerialized(
                new List<PanelGroupData> { pgdata },
                new[] { matrixJsonStr },
                new[] { panelGroupJsonStr });

            return string.IsNullOrEmpty(LastSaveBlockExceptionMessage);
        }

        /// <summary>
        /// Batch version of SaveBlockGroupData. Serializes all entries in parallel, then saves them together.
        /// </summary>
        public void SaveBlockGroupDataBatch(List<PanelGroupData> dataList)
        {
            // Does nothing for a null or empty list.
            if (dataList == null || dataList.Count == 0) return;
            var matrixJsonStrs = new string[dataList.Count];
            var panelGroupJsonStrs = new string[dataList.Count];
            // Each iteration writes only its own index in both arrays, so the parallel
            // serialization shares no slots.
            System.Threading.Tasks.Parallel.For(0, dataList.Count, i =>
            {
                matrixJsonStrs[i] = JsonConvert.SerializeObject(dataList[i].matrixJson);
                panelGroupJsonStrs[i] = JsonConvert.SerializeObject(dataList[i].panelGroupJson);
            });
            // The list form returns nothing; callers can read LastSaveBlockExceptionMessage
            // afterwards.
            LastSaveBlockExceptionType = null;
            LastSaveBlockExceptionMessage = null;
            SaveBlockGroupDataBatchPreSerialized(dataList, matrixJsonStrs, panelGroupJsonStrs);
        }

        private static bool IsInBlockPanelRefGroup(PanelGroupData pgdata)
        {
            // True only when the flag is explicitly true; null data or null group JSON gives
            // false.
            return pgdata != null && pgdata.panelGroupJson?.UsesInBlockPanelRefs == true;
        }

        private static bool HasSolvablePanelGroupData(PanelGroupData pgdata)
        {
            // Needs both JSON parts, plus either a panel definition or the in-block reference
            // mode.
            if (pgdata?.matrixJson == null || pgdata.panelGroupJson == null)
                return false;

            return pgdata.panelDef != null || IsInBlockPanelRefGroup(pgdata);
        }

        private static int CountSolvedStrings(MatrixJson solvedMatrix)
        {
            // No sequences means no strings.
            if (solvedMatrix?.Sequences == null || solvedMatrix.Sequences.Count == 0)
                return 0;

            // Four entries are read as two pairs. If either of the first pair is positive, the
            // result is the second pair summed with negatives clamped to 0, so [2,1,3,4] gives 7.
            if (solvedMatrix.Sequences.Count == 4)
            {
                int l1A = solvedMatrix.Sequences[0];
                int l1B = solvedMatrix.Sequences[1];
                int l2A = solvedMatrix.Sequences[2];
                int l2B = solvedMatrix.Sequences[3];
                if (l1A > 0 || l1B > 0)
                    return Math.Max(0, l2A) + Math.Max(0, l2B);
            }

            // Otherwise counts the positive entries, so [0,0,3,4] gives 2 and [5,0,3] gives 2.
            return solvedMatrix.Sequences.Count(length => length > 0);
        }

        private void PopulatePanelAssignments(PanelGroupData pgdata, MatrixJson solvedMatrix)
        {
            if (pgdata?.panelGroupJson == null || solvedMatrix?.Rows == null)
                return;

            // Assignments are only kept for groups that use in-block panel references.
            if (!pgdata.panelGroupJson.UsesInBlockPanelRefs)
                return;

            if (pgdata.panelGroupJson.PanelAssignments == null)
                pgdata.panelGroupJson.PanelAssignments = new Dictionary<int, PanelStringAssignment>();

            // Rebuilt from scratch each time, so modules absent from the solved matrix lose any
            // earlier assignment.
            pgdata.panelGroupJson.PanelAssignments.Clear();

            // Map each sequence position to its sub-string number.
            var subStringLengths = new Dictionary<int, int>(); // seq -> sub-string number
            // Expands Sequences into a map from sequence number to string number, where string
            // number is the entry index plus 1. For [2,0,1], seq 1 and 2 map to string 1 and seq 3
            // maps to string 3, since zero entries add no sequence numbers but still use up an
            // index.
            if (solvedMatrix.Sequences != null && solvedMatrix.Sequences.Count > 0)
            {
                int seqCounter = 1;
                for (int s = 0; s < solvedMatrix.Sequences.Count; s++)
                {
                    int len = solvedMatrix.Sequences[s];
                    if (len <= 0) continue;
                    for (int k = 0; k < len; k++)
                        subStringLengths[seqCounter++] = s + 1;
                }
            }

            // Guards the fallback division below against a zero or negative sequence length.
            int cellsPerString = mPanelsInSequence > 0 ? mPanelsInSequence : 1;

            foreach (var rowJson in solvedMatrix.Rows)
            {
                if (rowJson?.Panels == null) continue;
                foreach (var cellJson in rowJson.Panels)
                {
                    // Only occupied cells whose Id parses into a drawing handle and local module
                    // id are assigned.
                    if (cellJson == null || cellJson.Code != 1) continue;
                    if (!PanelRef.TryParsePanelId(cellJson.Id, out string dwgHandle, out int localModuleId))
                        continue;

                    // Use stored StringInputNumber if available; fall back to Seq-derived logic.
                    int stringId = cellJson.StringInputNumber > 0 ? cellJson.StringInputNumber : 0;
                    if (stringId == 0 && cellJson.Seq > 0)
                    {
                        // When Seq is not in the map, it is divided into fixed-length strings; Seq
                        // 7 with 3 cells per string gives (7-1)/3+1 = 3.
                        if (!subStringLengths.TryGetValue(cellJson.Seq, out stringId))
                            stringId = (cellJson.Seq - 1) / cellsPerString + 1;
                    }

                    // Keyed by local module id, so a later cell with the same module id overwrites
                    // an earlier one; a missing inverter id is stored as 0.
                    pgdata.panelGroupJson.PanelAssignments[localModuleId] = new PanelStringAssignment
                    {
                        L2Number = cellJson.InverterId > 0 ? cellJson.InverterId : 0,
                        StringNumber = stringId,
                        Seq = cellJson.Seq,
                    };
                }
            }
        }

        /// <summary>
        /// Splits mTotalPanels into sequences of mPanelsInSequence. For 22 and 10, minus is 2 and
        /// plus is 8; for 20 and 10, minus is 0 and plus is 10. mPanelsInSequence must be nonzero,
        /// or the integer modulo throws DivideByZeroException.
        /// </summary>
        public void calculatePlusMinus()
        {
            mModifyPlus = mPanelsInSequence - (mTotalPanels % mPanelsInSequence);
            mModifyMinus = mTotalPanels % mPanelsInSequence;
        }
    }
}
