/*
 * Tops up a target panel group so its panel count becomes a whole multiple of the string length,
 * taking panels from another panel group block in model space. The target and every other readable
 * group are turned into lists of upper-cased handles with centre points, and
 * PanelGroupTradeCalculator.FindBestDonor picks a donor and the panels to move. The donor loses
 * those handles and is either erased when empty or re-saved. The target then gains them, and its
 * matrix, modify values and settings are rewritten. The result array holds the target name and
 * moved count on success; every early exit leaves both slots null.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Test1.Telemetry;
using Panel = ObteVio.Panels.Panel;
namespace ObteVio;

public partial class BranchCmd : AcadCommandBase
{
    /// <summary>
    /// Needs an open transaction, because all entity reads and the donor erase go through tr. On
    /// success it also overwrites the command fields mRowAngle, mPanelDef, mInstallationDesign,
    /// mTotalPanels, mModifyPlus and mModifyMinus with the target's values.
    /// </summary>
    private string[] AutoFillPanelGroup(Transaction tr, PanelGroupData targetPgdata)
    {
        string[] result = new string[2];
        // A length of zero or less means no string length is set, so the method stops with both
        // slots null.
        int panelsPerString = ResolveAutoFillStringLength();
        if (panelsPerString <= 0)
        {
            return result;
        }

        int currentCount = targetPgdata.panelGroupJson.PanelHandlesList.Count;
        // For example, 13 panels at 6 per string gives remainder 1, so needed is 5 and the group
        // is short of a second full string.
        int remainder = currentCount % panelsPerString;
        if (remainder == 0)
        {
            mWriter.WriteMessage($"\n{targetPgdata.name} already has complete strings ({currentCount} panels, {panelsPerString} per string). Nothing to fill.");
            return result;
        }

        int needed = panelsPerString - remainder;
        mWriter.WriteMessage($"\n{targetPgdata.name}: {currentCount} panels, {panelsPerString} per string, needs {needed} more to complete.");

        List<PanelGroupData> candidatePgDatas = new List<PanelGroupData>();
        // Picks model-space inserts whose block name starts with a literal *U; the backquote
        // escapes the first asterisk in the wildcard.
        TypedValue[] filterlist = new TypedValue[3]
        {
            new TypedValue((int)DxfCode.Start, "INSERT"),
            new TypedValue((int)DxfCode.LayoutName, "Model"),
            new TypedValue((int)DxfCode.BlockName, "`*U*")
        };
        SelectionResult allResult = mPrompt.SelectAll(filterlist);
        if (allResult.Status == PromptResultStatus.OK)
        {
            foreach (ObjectId acObjId in allResult)
            {
                // The target is skipped here so it cannot be read back as a second candidate.
                if (acObjId == targetPgdata.blockObjectId)
                    continue;
                // Blocks whose group data can't be read, or that hold no panels, are passed over
                // without a message.
                try
                {
                    PanelGroupData pgData = ReadBlockGroupData(tr, acObjId);
                    if (pgData?.panelGroupJson != null && pgData.panelGroupJson.PanelHandlesList.Count > 0)
                    {
                        candidatePgDatas.Add(pgData);
                    }
                }
                catch { }
            }
        }

        if (candidatePgDatas.Count == 0)
        {
            mWriter.WriteMessage("\nNo other panel groups found in drawing.");
            return result;
        }

        List<TradePanel> targetPanels = new List<TradePanel>();
        foreach (string handleStr in targetPgdata.panelGroupJson.PanelHandlesList)
        {
            // Entries containing a colon are skipped, as are handles that don't resolve to an
            // entity.
            if (handleStr.Contains(":"))
                continue;
            ObjectId objId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handleStr);
            if (objId == ObjectId.Null)
                continue;
            Entity entity = tr.GetObject(objId, OpenMode.ForRead) as Entity;
            if (entity == null)
                continue;
            Point2d centre = GetEntityCentre(entity, targetPgdata.panelDef, targetPgdata.panelGroupJson.InstallationDesign);
            targetPanels.Add(new TradePanel(handleStr.ToUpper(), centre.X, centre.Y, -1, -1));
        }

        // Uses the block's own handle when the stored handle is null. The last argument is true
        // when the group already lists added panels.
        TradeGroupInfo target = new TradeGroupInfo(
            targetPgdata.name,
            targetPgdata.handle ?? targetPgdata.blockObjectId.Handle.ToString(),
            targetPanels, panelsPerString,
            targetPgdata.panelGroupJson.AddedPanelHandlesList.Count > 0);

        // The target goes first in the list passed to the calculator, together with every donor
        // candidate.
        List<TradeGroupInfo> candidates = new List<TradeGroupInfo> { target };
        Dictionary<string, PanelGroupData> pgDataLookup = new Dictionary<string, PanelGroupData>();

        foreach (PanelGroupData pgData in candidatePgDatas)
        {
            List<TradePanel> panels = new List<TradePanel>();
            string candidateHandle;
            bool hasAdded;
            foreach (string handleStr in pgData.panelGroupJson.PanelHandlesList)
            {
                if (handleStr.Contains(":"))
                    continue;
                ObjectId objId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handleStr);
                if (objId == ObjectId.Null)
                    continue;
                Entity entity = tr.GetObject(objId, OpenMode.ForRead) as Entity;
                if (entity == null)
                    continue;
                // A candidate with no panel definition of its own is measured with the target's
                // definition.
                Point2d centre = GetEntityCentre(entity, pgData.panelDef ?? targetPgdata.panelDef, pgData.panelGroupJson.InstallationDesign);
                panels.Add(new TradePanel(handleStr.ToUpper(), centre.X, centre.Y, -1, -1));
            }
            candidateHandle = pgData.handle ?? pgData.blockObjectId.Handle.ToString();
            hasAdded = pgData.panelGroupJson.AddedPanelHandlesList.Count > 0;
            TradeGroupInfo candidate = new TradeGroupInfo(pgData.name, candidateHandle, panels, panelsPerString, hasAdded);
            candidates.Add(candidate);
            // Keyed by the same string given to TradeGroupInfo, so plan.Donor.Handle maps back to
            // its group data; a repeated handle keeps the last group.
            pgDataLookup[candidateHandle] = pgData;
        }
        TradePlan plan = PanelGroupTradeCalculator.FindBestDonor(target, candidates);
        if (plan == null)
        {
            mWriter.WriteMessage("\nNo suitable donor group found.");
            return result;
        }
        PanelGroupData donor = pgDataLookup[plan.Donor.Handle];
        mWriter.WriteMessage($"\nAuto-fill: transferring {plan.PanelsToMove.Count} panels from {donor.name} (distance: {plan.Distance:F1})");

        List<Panel> donorPanels = new List<Panel>();
        foreach (TradePanel tp in plan.PanelsToMove)
        {
            ObjectId objId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, tp.Handle);
            if (objId == ObjectId.Null)
                continue;

            Panel p = null;
            // A panel entity is either a block reference or a polyline; only the polyline form
            // needs the installation design. Both are built with the target's definition because
            // they are joining the target.
            BlockReference panelNoClip = tr.GetObject(objId, OpenMode.ForRead) as BlockReference;
            Polyline panelClip = tr.GetObject(objId, OpenMode.ForRead) as Polyline;
            if (panelNoClip != null)
            {
                p = new Panel(panelNoClip, targetPgdata.panelDef);
            }
            else if (panelClip != null)
            {
                p = new Panel(panelClip, targetPgdata.panelDef, targetPgdata.panelGroupJson.InstallationDesign);
            }
            if (p != null)
                donorPanels.Add(p);
        }

        // Nothing has been changed yet, so stopping here leaves both groups as they were.
        if (donorPanels.Count == 0)
        {
            mWriter.WriteMessage("\nFailed to resolve panels for transfer.");
            return result;
        }
        try
        {
            foreach (Panel dp in donorPanels)
            {
                // The removal only matches the upper-cased form of the handle. The panel's matrix
                // entry is kept but its Id and Code are cleared.
                donor.panelGroupJson.PanelHandlesList.Remove(dp.mHandle.ToUpper());
                PanelJson panelJson = donor.matrixJson.GetPanel(dp.mHandle.ToUpper());
                if (panelJson != null)
                {
                    panelJson.Id = "";
                    panelJson.Code = 0;
                }
            }
            // A donor left with no handles is erased from the drawing instead of being saved with
            // an empty list.
            if (donor.panelGroupJson.PanelHandlesList.Count == 0)
            {
                mWriter.WriteMessage($"\nDeleting empty donor group: " + donor.name);
                DBObject erasableDonor = tr.GetObject(donor.blockObjectId, OpenMode.ForRead) as BlockReference;
                erasableDonor.UpgradeOpen();
                erasableDonor.Erase();
            }
            else
            {
                UpdateGroupHeader(tr, donor);
                SaveBlockGroupData(donor);
            }
        }
        catch (System.Exception ex)
        {
            // The method returns before the target is changed, but any donor edits made before the
            // exception are not undone here.
            mWriter.WriteMessage("\nException removing panels from donor: " + ex.Message);
            Telemetry.TrackException(ex, "BranchCmd.AutoFillPanelGroup.RemoveFromDonor");
            return result;
        }
        try
        {
            // Moved handles are appended after the target's existing ones. AddedPanelHandlesList
            // is then cleared, so the target no longer counts as having added panels.
            foreach (Panel dp in donorPanels)
            {
                targetPgdata.panelGroupJson.PanelHandlesList.Add(dp.mHandle.ToUpper());
            }
            targetPgdata.panelGroupJson.AddedPanelHandlesList.Clear();

            List<Panel> allTargetPanels = new List<Panel>();
            // Rebuilds Panel objects for the whole target, old and moved panels alike, so the
            // matrix is rewritten from the full set.
            foreach (string handleStr in targetPgdata.panelGroupJson.PanelHandlesList)
            {
                if (handleStr.Contains(":"))
                    continue;
                ObjectId objId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handleStr);
                if (objId == ObjectId.Null)
                    continue;
                BlockReference panelNoClip = tr.GetObject(objId, OpenMode.ForRead) as BlockReference;
                Polyline panelClip = tr.GetObject(objId, OpenMode.ForRead) as Polyline;
                Panel p = null;
                if (panelNoClip != null)
                {
                    p = new Panel(panelNoClip, targetPgdata.panelDef);
                }
                else if (panelClip != null)
                {
                    p = new Panel(panelClip, targetPgdata.panelDef, targetPgdata.panelGroupJson.InstallationDesign);
                }
                if (p != null)
                    allTargetPanels.Add(p);
            }
            if (allTargetPanels.Count > 0)
            {
                // The work group takes its angle from the first panel. SetExtents supplies the row
                // angle, and the command fields are set before WriteMatrixForPanelGroup runs so
                // they match this group.
                PanelGroup pgWork = new PanelGroup(allTargetPanels[0].mAngle);
                pgWork.mPanels = allTargetPanels;
                pgWork.SetExtents();
                mRowAngle = pgWork.mRowAngle;
                mPanelDef = targetPgdata.panelDef;
                mInstallationDesign = targetPgdata.panelGroupJson.InstallationDesign;
                mTotalPanels = allTargetPanels.Count;
                WriteMatrixForPanelGroup(pgWork, targetPgdata);
                // The return value of TryComputeModify is ignored. Modify is stored as plus then
                // minus, and any earlier Sequences are cleared.
                StringModifyMath.TryComputeModify(panelsPerString, mTotalPanels, out mModifyPlus, out mModifyMinus);
                targetPgdata.matrixJson.Modify = new List<int> { mModifyPlus, mModifyMinus };
                targetPgdata.matrixJson.Sequences = new List<int>();
            }

            UpdateGroupHeader(tr, targetPgdata);
            SaveBlockGroupData(targetPgdata);

            // NumPanels counts every handle entry in the list, including those skipped above for
            // containing a colon.
            mSettings.NumPanels = targetPgdata.panelGroupJson.PanelHandlesList.Count;
            mSettings.Save();
            mDrawingProperties.Save();
            // The result is filled only after both groups and the settings have been saved.
            result[0] = targetPgdata.name;
            result[1] = donorPanels.Count.ToString();
            mWriter.WriteMessage($"\nAuto-fill complete: moved {donorPanels.Count} panels from {donor.name} to {targetPgdata.name}");
        }
        catch (System.Exception ex)
        {
            // By this point the donor has already been changed and saved or erased, and the result
            // stays null.
            mWriter.WriteMessage("\nException adding panels to target: " + ex.Message);
            Telemetry.TrackException(ex, "BranchCmd.AutoFillPanelGroup.AddToTarget");
        }
        return result;
    }

    /// <summary>
    /// Public entry point that passes the handle set straight to AutoFillAllPanelGroups.
    /// </summary>
    public string[] AutoFillPanelGroups(HashSet<string> targetGroupHandles)
    {
        return AutoFillAllPanelGroups(targetGroupHandles);
    }

}
