/*
 * Moves panels out of another panel group in the drawing and into a target group, so that the
 * target's panel count becomes a whole multiple of the string length. AutoFillPanelGroup gathers
 * the other group inserts in model space, builds position-only trade models for the target and
 * every donor, and lets PanelGroupTradeCalculator choose the donor and the panels to move. It then
 * takes those handles out of the donor, erasing the donor if it ends up empty, and adds them to
 * the target. Finally it rebuilds the target's matrix and Modify values and saves the settings.
 * All object access goes through the caller's transaction.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.GraphicsSystem;
using Test1.Telemetry;

namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        #region Private Methods

        /// <summary>
        /// Auto-fills a panel group to complete a string by transferring panels
        /// from a nearby donor group.
        /// Returns array: [0] = target group name, [1] = panels transferred count
        /// </summary>
        private string[] AutoFillPanelGroup(Transaction tr, PanelGroupData targetPgdata)
        {
            // Both entries stay null on every early return, so a caller can test result[0] to tell
            // whether a transfer happened; they are filled only once the target has been saved.
            string[] result = new string[] { null, null };

            // A string length of zero or less means there is nothing to complete, so the method
            // returns at once.
            int stringLength = ResolveAutoFillStringLength();
            if (stringLength <= 0)
                return result;

            int targetPanelCount = targetPgdata.panelGroupJson.PanelHandlesList.Count;
            // The count includes colon handles, which are skipped later. Example: 23 panels with
            // 10 per string gives remainder 3, so panelsNeeded is 10 - 3 = 7.
            int remainder = targetPanelCount % stringLength;
            if (remainder == 0)
            {
                mWriter.WriteMessage($"\n{targetPgdata.name} already has complete strings ({targetPanelCount} panels, {stringLength} per string). Nothing to fill.");
                return result;
            }

            int panelsNeeded = stringLength - remainder;
            mWriter.WriteMessage($"\n{targetPgdata.name}: {targetPanelCount} panels, {stringLength} per string, needs {panelsNeeded} more to complete.");

            // find all other panel groups in the drawing
            List<PanelGroupData> donorPgList = new List<PanelGroupData>();
            // The filter selects block inserts in the Model layout whose block name begins with a
            // literal "*U". The backquote escapes the asterisk in AutoCAD wildcard syntax, so only
            // anonymous blocks are picked up as candidate groups.
            TypedValue[] filter = new TypedValue[]
            {
                new TypedValue((int)DxfCode.Start,          "INSERT"),
                new TypedValue((int)DxfCode.LayoutName,     "Model"),
                new TypedValue((int)DxfCode.BlockName,      "`*U*")
            };
            SelectionResult allBlocks = mPrompt.SelectAll(filter);
            if (allBlocks.Status == PromptResultStatus.OK)
            {
                // ss is the same object as allBlocks, so the null check below never skips a
                // successful selection.
                SelectionResult ss = allBlocks;
                if (ss != null)
                {
                    foreach (ObjectId objId in ss)
                    {
                        // The target is left out so that it cannot be chosen as its own donor.
                        if (objId == targetPgdata.blockObjectId)
                            continue; // skip target group

                        // If reading the group data fails for an insert, or the insert has no
                        // panels, that insert is skipped and the scan goes on.
                        try
                        {
                            PanelGroupData pgData = ReadBlockGroupData(tr, objId);
                            if (pgData?.panelGroupJson != null && pgData.panelGroupJson.PanelHandlesList.Count > 0)
                                donorPgList.Add(pgData);
                        }
                        catch { continue; }
                    }
                }
            }

            if (donorPgList.Count == 0)
            {
                mWriter.WriteMessage("\nNo other panel groups found in drawing.");
                return result;
            }

            // build trade model for target
            List<TradePanel> targetTradePanels = new List<TradePanel>();
            foreach (string handle in targetPgdata.panelGroupJson.PanelHandlesList)
            {
                // Handles that contain a colon are kept out of the trade model. They are neither
                // measured nor offered for transfer, and the same rule applies in every handle
                // loop in this method.
                if (handle.Contains(":"))
                    continue;

                ObjectId id = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handle);
                if (id == ObjectId.Null)
                    continue;

                Entity entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (entity == null)
                    continue;

                Point2d centre = GetEntityCentre(entity, targetPgdata.panelDef, targetPgdata.panelGroupJson.InstallationDesign);
                // Handles are upper-cased here. This matches the upper-cased keys used later when
                // removing handles from the donor, looking up matrix entries and adding handles to
                // the target.
                targetTradePanels.Add(new TradePanel(handle.ToUpper(), centre.X, centre.Y));
            }

            // The group handle falls back to the block reference's own handle when none is stored.
            // The last argument records whether the target already lists added panels.
            TradeGroupInfo targetGroup = new TradeGroupInfo(
                targetPgdata.name,
                targetPgdata.handle ?? targetPgdata.blockObjectId.Handle.ToString(),
                targetTradePanels,
                stringLength,
                targetPgdata.panelGroupJson.AddedPanelHandlesList.Count > 0);

            // build trade model for donors
            List<TradeGroupInfo> allGroups = new List<TradeGroupInfo> { targetGroup };
            // This map is keyed by the same handle string passed to each TradeGroupInfo, so
            // plan.Donor.Handle can be mapped back to its group data. If two groups share a
            // handle, the later one wins.
            Dictionary<string, PanelGroupData> donorPgDict = new Dictionary<string, PanelGroupData>();

            foreach (PanelGroupData donorPg in donorPgList)
            {
                List<TradePanel> donorTradePanels = new List<TradePanel>();
                foreach (string handle in donorPg.panelGroupJson.PanelHandlesList)
                {
                    if (handle.Contains(":"))
                        continue;

                    ObjectId id = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handle);
                    if (id == ObjectId.Null)
                        continue;

                    Entity entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (entity == null)
                        continue;

                    // A donor with no panel definition is measured with the target's definition.
                    Point2d centre = GetEntityCentre(entity,
                        donorPg.panelDef ?? targetPgdata.panelDef,
                        donorPg.panelGroupJson.InstallationDesign);
                    donorTradePanels.Add(new TradePanel(handle.ToUpper(), centre.X, centre.Y));
                }

                string donorHandle = donorPg.handle ?? donorPg.blockObjectId.Handle.ToString();
                TradeGroupInfo donorGroup = new TradeGroupInfo(
                    donorPg.name,
                    donorHandle,
                    donorTradePanels,
                    stringLength,
                    donorPg.panelGroupJson.AddedPanelHandlesList.Count > 0);
                allGroups.Add(donorGroup);
                donorPgDict[donorHandle] = donorPg;
            }

            // find best donor
            TradePlan plan = PanelGroupTradeCalculator.FindBestDonor(targetGroup, allGroups);
            // FindBestDonor receives the target together with the full list, which also contains
            // the target. A null plan means no donor qualified.
            if (plan == null)
            {
                mWriter.WriteMessage("\nNo suitable donor group found.");
                return result;
            }

            PanelGroupData donorPgData = donorPgDict[plan.Donor.Handle];
            mWriter.WriteMessage($"\nAuto-fill: transferring {plan.PanelsToMove.Count} panels from {donorPgData.name} (distance: {plan.Distance:F1})");

            // materialise Panel objects for the transfer panels
            List<Panel> panelsToMove = new List<Panel>();
            foreach (TradePanel tp in plan.PanelsToMove)
            {
                ObjectId id = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, tp.Handle);
                if (id == ObjectId.Null)
                    continue;

                Panel panel = null;
                // The same object is opened twice to find out whether it is a block reference or a
                // polyline; any other entity type yields no Panel. Both kinds are built with the
                // target's panel definition, since they are about to join the target.
                BlockReference blkRef = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                Polyline poly = tr.GetObject(id, OpenMode.ForRead) as Polyline;

                if (blkRef != null)
                    panel = new Panel(blkRef, targetPgdata.panelDef);
                else if (poly != null)
                    panel = new Panel(poly, targetPgdata.panelDef, targetPgdata.panelGroupJson.InstallationDesign);

                if (panel != null)
                    panelsToMove.Add(panel);
            }

            // Fewer panels than the plan listed can survive this step. The message above reports
            // the plan's count, while result[1] reports the number actually resolved.
            if (panelsToMove.Count == 0)
            {
                mWriter.WriteMessage("\nFailed to resolve panels for transfer.");
                return result;
            }

            // remove panels from donor
            try
            {
                foreach (Panel panel in panelsToMove)
                {
                    // List.Remove drops only the first exact match, so the upper-cased handle must
                    // match how it is stored in the donor's list.
                    donorPgData.panelGroupJson.PanelHandlesList.Remove(panel.mHandle.ToUpper());
                    PanelJson panelJson = donorPgData.matrixJson.GetPanel(panel.mHandle.ToUpper());
                    if (panelJson != null)
                    {
                        // The donor's matrix entry is blanked rather than removed, so the matrix
                        // keeps its layout.
                        panelJson.Id   = "";
                        panelJson.Code = 0;
                    }
                }

                // An emptied donor block is erased and its data is not saved; otherwise its header
                // and stored data are rewritten.
                if (donorPgData.panelGroupJson.PanelHandlesList.Count == 0)
                {
                    // empty after removal — delete the group entirely
                    mWriter.WriteMessage($"\nDeleting empty donor group: {donorPgData.name}");
                    DBObject dbBlockObj = tr.GetObject(donorPgData.blockObjectId, OpenMode.ForRead) as BlockReference;
                    // The block was opened for read, so it must be upgraded to write before Erase.
                    dbBlockObj.UpgradeOpen();
                    dbBlockObj.Erase();
                }
                else
                {
                    // update donor header with new panel count
                    UpdateGroupHeader(tr, donorPgData);
                    SaveBlockGroupData(donorPgData);
                }
            }
            catch (System.Exception ex)
            {
                // Returning here leaves the target unchanged, but any donor edits already made
                // within the transaction remain.
                mWriter.WriteMessage($"\nException removing panels from donor: {ex.Message}");
                Telemetry.TrackException(ex, "BranchCmd.AutoFillPanelGroup.RemoveFromDonor");
                return result;
            }

            // add panels to target and recalculate Modify/Sequences for the full string layout
            try
            {
                foreach (Panel panel in panelsToMove)
                    targetPgdata.panelGroupJson.PanelHandlesList.Add(panel.mHandle.ToUpper());

                // The added-panels list is cleared after the transfer, so the target is no longer
                // flagged as having added panels.
                targetPgdata.panelGroupJson.AddedPanelHandlesList.Clear();

                List<Panel> targetPanels = new List<Panel>();
                // The target's panel list is rebuilt from every handle, old and new, so the matrix
                // covers the whole group.
                foreach (string handle in targetPgdata.panelGroupJson.PanelHandlesList)
                {
                    if (handle.Contains(":"))
                        continue;

                    ObjectId id = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handle);
                    if (id == ObjectId.Null)
                        continue;

                    BlockReference blkRef = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    Polyline poly = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                    Panel panel = null;

                    if (blkRef != null)
                        panel = new Panel(blkRef, targetPgdata.panelDef);
                    else if (poly != null)
                        panel = new Panel(poly, targetPgdata.panelDef, targetPgdata.panelGroupJson.InstallationDesign);

                    if (panel != null)
                        targetPanels.Add(panel);
                }

                if (targetPanels.Count > 0)
                {
                    // The group angle is taken from the first panel, and SetExtents derives the
                    // row angle. These command fields are set before WriteMatrixForPanelGroup and
                    // the Modify computation run.
                    PanelGroup panelGroup = new PanelGroup(targetPanels[0].mAngle);
                    panelGroup.mPanels = targetPanels;
                    panelGroup.SetExtents();
                    mRowAngle = panelGroup.mRowAngle;
                    mPanelDef = targetPgdata.panelDef;
                    mInstallationDesign = targetPgdata.panelGroupJson.InstallationDesign;
                    mTotalPanels = targetPanels.Count;

                    WriteMatrixForPanelGroup(panelGroup, targetPgdata);

                    // recalculate Modify for the full string layout
                    StringModifyMath.TryComputeModify(stringLength, mTotalPanels, out mModifyPlus, out mModifyMinus);
                    // Modify is stored as [plus, minus] from TryComputeModify; its boolean result
                    // is ignored. Sequences are reset to an empty list.
                    targetPgdata.matrixJson.Modify = new List<int> { mModifyPlus, mModifyMinus };
                    targetPgdata.matrixJson.Sequences = new List<int>();
                }

                // The header and group data are saved even when no target panel resolved and the
                // matrix was not rebuilt.
                UpdateGroupHeader(tr, targetPgdata);
                SaveBlockGroupData(targetPgdata);

                // NumPanels takes the full handle count, including any colon handles.
                mSettings.NumPanels = targetPgdata.panelGroupJson.PanelHandlesList.Count;
                mSettings.Save();
                mDrawingProperties.Save();

                // Success is reported as the target's name and the number of panels actually
                // moved.
                result[0] = targetPgdata.name;
                result[1] = panelsToMove.Count.ToString();
                mWriter.WriteMessage($"\nAuto-fill complete: moved {panelsToMove.Count} panels from {donorPgData.name} to {targetPgdata.name}");
            }
            catch (System.Exception ex)
            {
                // If this step fails, the donor has already lost its panels, and the result stays
                // null.
                mWriter.WriteMessage($"\nException adding panels to target: {ex.Message}");
                Telemetry.TrackException(ex, "BranchCmd.AutoFillPanelGroup.AddToTarget");
            }

            return result;
        }

        /// <summary>
        /// Delegates to AutoFillAllPanelGroups.
        /// </summary>
        public string[] AutoFillPanelGroups(HashSet<string> targetGroupHandles)
        {
            // All behaviour comes from AutoFillAllPanelGroups. The handle set is passed through
            // unchanged, and its return value is returned as is.
            return AutoFillAllPanelGroups(targetGroupHandles);
        }

        #endregion // Private Methods

    }
}
