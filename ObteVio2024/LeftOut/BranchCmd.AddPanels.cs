/*
 * Extends an existing panel group block in the drawing, either by claiming panels already in the
 * drawing or by handing off to PlaceNewPanelsInGroup to create new ones. The picked block is
 * checked with ReadBlockGroupData and refused if it already records added panels. In Claim mode
 * every group block in model space is read into a map from panel handle to owning group, and the
 * user's selected panels are split into unassociated panels and panels owned by other groups. When
 * only unassociated panels are picked, the target block is rebuilt at once with a recomputed
 * matrix. Otherwise each source group is shrunk, rebuilt or erased before the target is rebuilt,
 * all inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using System.IO;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.PlottingServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Acad = Autodesk.AutoCAD.ApplicationServices.Application;
using AcColor = Autodesk.AutoCAD.Colors.Color;
using AcRx = Autodesk.AutoCAD.Runtime;
using Color = System.Drawing.Color;
using DBObject = Autodesk.AutoCAD.DatabaseServices.DBObject;
using Directory = System.IO.Directory;
using File = System.IO.File;
using Path = System.IO.Path;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using Rectangle = System.Drawing.Rectangle;
using Telemetry = Test1.Telemetry.Telemetry;
using System.Xml.Linq;
using Autodesk.Windows;

namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        /// <summary>
        /// Returns a two-element array holding the target group's name and the added-panel count on
        /// success. The array holds two nulls when the pick is cancelled, the group is invalid or
        /// already extended, or Place mode runs. It is null when the target holds a panel rack
        /// handle. When demo is true, message boxes explain each step before the matching prompt.
        /// </summary>
        public string[] PanelGroupAddAdditionalPanels(bool demo = false)
        {
            // Both slots stay null unless a branch fills them, so callers receive a non-null array
            // with empty slots on most early exits.
            string[] results = new string[2];
            if (demo)
            {
                MessageBox.Show(
                    "Select the heading of the Panel Group that needs extra panels (look for the '+' value in the Panel Group's heading)");
            }

            EntityPickOptions pgro = new EntityPickOptions { Message = "\nSelect Panel Group to add panels to: " };
            pgro.RejectMessage = "\nInvalid selection";
            pgro.AllowedClasses.Add(new AllowedEntityClass(typeof(BlockReference), true));
            // Only a BlockReference can be picked here. Whether it is really a panel group is
            // decided afterwards by ReadBlockGroupData.
            EntityPickResult prr = mPrompt.GetEntity(pgro);
            PanelGroupData rackdata = null;

            if (prr.Status == PromptResultStatus.OK)
            {
                // Every read and write below shares this single transaction. It is committed at
                // the end or before each early return that follows a Commit call.
                using (Transaction transaction = mDb.TransactionManager.StartTransaction())
                {
                    try
                    {
                        // A failure while reading the group data is logged and leaves rackdata
                        // null, so the invalid-group message below covers both a read error and a
                        // block that is not a group.
                        rackdata = ReadBlockGroupData(transaction, prr.ObjectId);
                    }
                    catch (System.Exception ex)
                    {
                        mWriter.WriteMessage("\nException in PanelGroupAdd - Validating Panel Group: " + ex.Message);
                        Telemetry.TrackException(ex, "BranchCmd.PanelGroupAdd.ValidatePanelGroup");
                    }

                    // A group whose AddedPanelHandlesList is non-empty is refused. The deferred
                    // path below fills that list, so after a deferred claim the same group cannot
                    // be extended again.
                    if (rackdata == null)
                    {
                        mWriter.WriteMessage("\nSelected Block is Not a Valid Panel Group.");
                    }
                    else if (rackdata.panelGroupJson.AddedPanelHandlesList.Count > 0)
                    {
                        mWriter.WriteMessage("\nPanel Group Already Has Additional Panels.");
                    }
                    else
                    {
                        // The installation design is copied into the shared field before either
                        // mode runs, so Place mode sees the target group's design.
                        mInstallationDesign = rackdata.panelGroupJson.InstallationDesign;

                        // Mode picker: claiming an existing panel (from another group or unassociated)
                        // vs. placing a brand-new panel at a grid position that the validator approves.
                        if (demo)
                        {
                            MessageBox.Show(
                                "You can add panels to a group in two ways:\n\n" +
                                "• Claim - select existing panels from the drawing to move into this group\n" +
                                "• Place - click to create brand-new panels at valid grid positions\n\n" +
                                "At the command line, type 'P' for Place or press Enter for Claim.",
                                "Add Panels Mode",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
                        }

                        KeywordPromptOptions modeOptions = new KeywordPromptOptions
                        {
                            Message = "\nClaim existing panels or Place new ones [Claim/Place]: "
                        };
                        modeOptions.Keywords.Add("Claim");
                        modeOptions.Keywords.Add("Place");
                        modeOptions.DefaultKeyword = "Claim";
                        modeOptions.AllowNone = true;
                        // AllowNone lets the user press Enter. Any result other than Cancel or
                        // "Place", Enter included, falls through to Claim mode.
                        KeywordPromptResult modeResult = mPrompt.GetKeywords(modeOptions);

                        // Nothing has been changed at this point, so committing the transaction
                        // only ends it.
                        if (modeResult.Status == PromptResultStatus.Cancel)
                        {
                            transaction.Commit();
                            return results;
                        }

                        if (modeResult.StringResult == "Place")
                        {
                            // Place mode is handled entirely by PlaceNewPanelsInGroup. The result
                            // array is returned with empty slots.
                            PlaceNewPanelsInGroup(transaction, rackdata);
                            transaction.Commit();
                            return results;
                        }
                        // pglist collects every readable group. pgdict maps each uppercase panel
                        // handle to the first group found that lists it.
                        List<PanelGroupData> pglist = new List<PanelGroupData>();
                        Dictionary<string, PanelGroupData> pgdict = new Dictionary<string, PanelGroupData>();
                        try
                        {
                            // The filter keeps model-space INSERT entities whose block name
                            // matches "`*U*". In AutoCAD wildcards the backquote makes the first
                            // asterisk literal, so only anonymous names starting with "*U" match.
                            TypedValue[] filterList =
                                new TypedValue[]
                                {
                                    new TypedValue((int)DxfCode.Start, "INSERT"),
                                    new TypedValue((int)DxfCode.LayoutName, "Model"),
                                    new TypedValue((int)DxfCode.BlockName, "`*U*")
                                };

                            SelectionResult rackresult = mPrompt.SelectAll(filterList);

                            if (rackresult.Status == PromptResultStatus.OK)
                            {
                                SelectionResult grp = rackresult;
                                if (grp != null)
                                {
                                    foreach (ObjectId oid in grp)
                                    {
                                        var br = transaction.GetObject(oid, OpenMode.ForRead) as BlockReference;
                                        if (br != null)
                                        {
                                            // Each candidate block is passed through
                                            // ReadBlockGroupData. Blocks without group JSON are
                                            // skipped rather than treated as errors.
                                            PanelGroupData pgdata = ReadBlockGroupData(transaction, oid);
                                            if (pgdata?.panelGroupJson != null)
                                            {
                                                pglist.Add(pgdata);
                                                foreach (string handle in pgdata.panelGroupJson.PanelHandlesList)
                                                {
                                                    // Handles are upper-cased here and at every later
                                                    // comparison, so mixed-case handles in stored JSON
                                                    // still match selected panels.
                                                    string h = handle.ToUpper();
                                                    if (!pgdict.ContainsKey(h))
                                                    {
                                                        pgdict.Add(h, pgdata);
                                                    }
                                                    else
                                                    {
                                                        // When two groups list the same handle, the first
                                                        // group read keeps it in pgdict. Later claims are
                                                        // only reported.
                                                        mWriter.WriteMessage("\nPanel " + h + " in multiple Panel Groups");
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (System.Exception ex)
                        {
                            mWriter.WriteMessage("\nException in PanelGroupAdd - reading Panel Groups: " + ex.Message);
                            Telemetry.TrackException(ex, "BranchCmd.PanelGroupAdd.ReadPanelGroups");
                            // This return skips Commit, so disposing the transaction at the end of
                            // the using block rolls it back. No edits have been made yet at this
                            // point.
                            return results;
                        }

                        if (demo)
                        {
                            MessageBox.Show("Select panels to add to this group.");
                        }

                        bool toModelSpace;
                        bool behindPanels;
                        // Selected panels may include panels already in the target, panels in
                        // other groups, and panels in no group. The loop below sorts them.
                        List<Panel> panels = SelectPanels(transaction, "\nSelect panels to add to group", out toModelSpace,
                            out behindPanels, null, true, false, false);

                        // additionaldict groups the claimed panels by their current owner, so each
                        // source group is rebuilt once no matter how many of its panels are taken.
                        Dictionary<PanelGroupData, List<Panel>> additionaldict =
                            new Dictionary<PanelGroupData, List<Panel>>();

                        // List unassociated panels
                        List<Panel> unassociatedPanels = new List<Panel>();
                        List<Panel> associatedPanels = new List<Panel>();

                        foreach (Panel panel in panels)
                        {
                            // Panels already listed in the target group are ignored by this sort.
                            // A panel whose owner in pgdict is the target block itself is ignored
                            // as well.
                            string handle = panel.mHandle.ToUpper();
                            if (!rackdata.panelGroupJson.PanelHandlesList.Contains(handle))
                            {
                                if (!pgdict.ContainsKey(handle))
                                {
                                    // Panel not associated with any group
                                    unassociatedPanels.Add(panel);
                                }
                                else
                                {
                                    PanelGroupData pgdata = pgdict[handle];
                                    // Groups are compared by block ObjectId rather than object
                                    // reference, because pgdict holds separately read copies of
                                    // the group data.
                                    if (pgdata.blockObjectId != rackdata.blockObjectId)
                                    {
                                        associatedPanels.Add(panel);
                                        if (!additionaldict.ContainsKey(pgdata))
                                        {
                                            additionaldict.Add(pgdata, new List<Panel> { panel });
                                        }
                                        else
                                        {
                                            additionaldict[pgdata].Add(panel);
                                        }
                                    }
                                }
                            }
                        }

                        // If we have only unassociated panels, add them directly
                        if (additionaldict.Count == 0 && unassociatedPanels.Count > 0)
                        {
                            // The rebuilt handle list can't hold a panel rack, so the target is
                            // refused here as the deferred path refuses it.
                            if (rackdata.panelGroupJson.PanelHandlesList.Any(h => h.Contains(":")))
                            {
                                // The check runs before any block is touched. Returning null still
                                // commits, but nothing has been modified.
                                mWriter.WriteMessage("\nUnable to add panels to panel rack block.");
                                transaction.Commit();
                                return null;
                            }

                            // This path is taken only when no picked panel belongs to another
                            // group and at least one is unassociated. Any other mix, including a
                            // selection with nothing new in it, goes to the deferred path.
                            mWriter.WriteMessage($"\nDirectly adding {unassociatedPanels.Count} unassociated panels to group");

                            // Get the block reference directly
                            var br = transaction.GetObject(rackdata.blockObjectId, OpenMode.ForRead) as BlockReference;
                            Point3d br_Position = br.Position;
                            int colorIndex = br.ColorIndex;
                            ObjectId layerId = br.LayerId;
                            // The returned attribute is passed to the new block. Elsewhere its
                            // TextString serves as the group's displayed name.
                            AttributeReference attref = GetGroupAttribute(transaction, br);

                            // Create a list with both existing panels and new panels
                            List<Panel> allPanels = new List<Panel>();

                            // Add existing panels (read from their original locations)
                            foreach (string panelHandle in rackdata.panelGroupJson.PanelHandlesList)
                            {
                                // Handles containing ':' are panel racks, not panel entities, so
                                // they cannot be resolved to a single BlockReference or Polyline.
                                // A target holding one was refused above.
                                if (panelHandle.Contains(":")) continue; // Skip Panel Racks

                                // A handle that no longer resolves, or that points to an erased
                                // object, is dropped. Because the handle list is rebuilt from
                                // allPanels below, such stale handles disappear from the group.
                                ObjectId panelId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, panelHandle);
                                if (panelId != ObjectId.Null && !panelId.IsErased)
                                {
                                    // A panel entity is either a block reference or a polyline
                                    // profile, so at most one of these two casts succeeds. The
                                    // polyline form also needs the installation design.
                                    var panelBR = transaction.GetObject(panelId, OpenMode.ForRead) as BlockReference;
                                    var panelProfile = transaction.GetObject(panelId, OpenMode.ForRead) as Polyline;

                                    Panel existingPanel = null;
                                    if (panelBR != null)
                                    {
                                        existingPanel = new Panel(panelBR, rackdata.panelDef);
                                    }
                                    else if (panelProfile != null)
                                    {
                                        existingPanel = new Panel(panelProfile, rackdata.panelDef, rackdata.panelGroupJson.InstallationDesign);
                                    }

                                    if (existingPanel != null)
                                    {
                                        allPanels.Add(existingPanel);
                                    }
                                }
                            }

                            // Add the new unassociated panels
                            allPanels.AddRange(unassociatedPanels);

                            // Clear and rebuild the handles list properly
                            rackdata.panelGroupJson.PanelHandlesList.Clear();
                            // The new handle order is existing panels in their stored order,
                            // followed by the newly claimed panels in selection order.
                            foreach (Panel p in allPanels)
                            {
                                rackdata.panelGroupJson.PanelHandlesList.Add(p.mHandle.ToUpper());
                            }

                            // Also clear the AddedPanels list since we're doing direct addition
                            rackdata.panelGroupJson.AddedPanelHandlesList.Clear();

                            // Create new panel group with all panels at the original position
                            PanelGroup merged = new PanelGroup(allPanels[0].mAngle);
                            // allPanels is non-empty because this branch requires at least one
                            // unassociated panel. The merged group's angle is taken from the first
                            // existing panel, or from the first new panel if none of the old ones
                            // resolved.
                            merged.mPanels = allPanels;
                            merged.SetExtents();
                            // The shared command fields are refreshed from the merged group.
                            // mTotalPanels feeds the modifier calculation below.
                            mRowAngle = merged.mRowAngle;
                            mPanelDef = rackdata.panelDef;
                            mInstallationDesign = rackdata.panelGroupJson.InstallationDesign;
                            mTotalPanels = allPanels.Count;

                            WriteMatrixForPanelGroup(merged, rackdata);
                            // The two modifiers are the panels needed to fill the last sequence
                            // and the panels beyond the last full one. With 14 panels and 4 per
                            // sequence, 14 % 4 = 2, so Plus is 4 - 2 = 2 and Minus is 2. With 12
                            // panels, Plus is 4 and Minus is 0.
                            mModifyPlus = mPanelsInSequence - (mTotalPanels % mPanelsInSequence);
                            mModifyMinus = mTotalPanels % mPanelsInSequence;
                            rackdata.matrixJson.Modify = new List<int> { mModifyPlus, mModifyMinus };
                            // Sequences is reset to an empty list rather than recomputed here.
                            rackdata.matrixJson.Sequences = new List<int>();

                            // The replacement block goes at the old block's insertion point with
                            // rotation 0.0. It keeps the old color index and the old group
                            // attribute.
                            ObjectId brId = CreatePanelGroupBlock(
                                transaction,
                                br_Position,
                                0.0,
                                AcColor.FromColorIndex(ColorMethod.ByAci, (short)colorIndex),
                                rackdata.panelGroupJson,
                                allPanels,
                                attref
                            );

                            // When creation returns ObjectId.Null, the old block stays in place
                            // and no data is saved. The transaction is still committed at the end.
                            if (brId != ObjectId.Null)
                            {
                                // Delete the old group only once the new one exists
                                br.UpgradeOpen();
                                br.Erase();
                                // The new block is put on the old block's layer. rackdata is then
                                // pointed at the new id before it is saved, so the stored data
                                // refers to the surviving block.
                                var bref = transaction.GetObject(brId, OpenMode.ForWrite) as BlockReference;
                                bref.LayerId = layerId;
                                rackdata.blockObjectId = brId;

                                SaveBlockGroupData(rackdata);

                                // The saved panel count is the full size of the merged group, not
                                // only the panels just added.
                                mSettings.NumPanels = allPanels.Count;
                                mSettings.Save();
                                mDrawingProperties.Save();

                                results[0] = rackdata.name;
                                // The reported count covers only the unassociated panels added on
                                // this path.
                                results[1] = unassociatedPanels.Count.ToString();

                                mWriter.WriteMessage($"\nSuccessfully added {unassociatedPanels.Count} panels to {rackdata.name}");
                            }
                        }
                        else
                        {
                            // Handle complex case with associated panels
                            mWriter.WriteMessage("\nUsing deferred addition for panels from other groups");

                            // A rack handle in the target stops the command before any group changes.
                            if (rackdata.panelGroupJson.PanelHandlesList.Any(h => h.Contains(":")))
                            {
                                // This is the same rack refusal as the direct path. It runs before
                                // any source group is modified, so a rack target leaves every
                                // group unchanged.
                                mWriter.WriteMessage("\nUnable to add panels to panel rack block.");
                                transaction.Commit();
                                return null;
                            }

                            // Every selected panel not already in the target is appended to both
                            // the handle list and AddedPanelHandlesList, unassociated panels
                            // included. It is also queued in panelsToAdd.
                            foreach (Panel panel in panels)
                            {
                                string handle = panel.mHandle.ToUpper();
                                if (!rackdata.panelGroupJson.PanelHandlesList.Contains(handle))
                                {
                                    rackdata.panelsToAdd.Add(panel);
                                    rackdata.panelGroupJson.PanelHandlesList.Add(panel.mHandle.ToUpper());
                                    rackdata.panelGroupJson.AddedPanelHandlesList.Add(panel.mHandle.ToUpper());
                                }
                            }

                            // Each source group is handled in its own try block. A failure on one
                            // is logged and the loop moves on, so other source groups may already
                            // have been rebuilt.
                            foreach (KeyValuePair<PanelGroupData, List<Panel>> kvp in additionaldict)
                            {
                                PanelGroupData additionalPanelGroup = kvp.Key;
                                List<Panel> apanellist = kvp.Value;
                                try
                                {
                                    var abr = transaction.GetObject(additionalPanelGroup.blockObjectId, OpenMode.ForRead) as
                                        BlockReference;
                                    if (abr == null)
                                    {
                                        throw new System.Exception("Null block reference");
                                    }

                                    AttributeReference attref = GetGroupAttribute(transaction, abr);
                                    foreach (Panel newpanel in apanellist)
                                    {
                                        // The claimed handle leaves the source's handle list. Its
                                        // matrix entry, if one is found, keeps its slot but has Id
                                        // cleared to "" and Code set to 0.
                                        additionalPanelGroup.panelGroupJson.PanelHandlesList.Remove(
                                            newpanel.mHandle.ToUpper());
                                        PanelJson pp =
                                            additionalPanelGroup.matrixJson.GetPanel(newpanel.mHandle.ToUpper());
                                        if (pp != null)
                                        {
                                            pp.Id = "";
                                            pp.Code = 0;
                                        }
                                    }

                                    List<Panel> plist = new List<Panel>();
                                    // A source left with no handles is erased and not rebuilt. Its
                                    // data is not saved again, and the group name comes from the
                                    // attribute text, or "" when there is none.
                                    if (additionalPanelGroup.panelGroupJson.PanelHandlesList.Count == 0)
                                    {
                                        string groupname = "";
                                        if (attref != null)
                                        {
                                            groupname = attref.TextString;
                                        }

                                        mWriter.WriteMessage("\nDeleting empty panel group: " + groupname);
                                        abr.UpgradeOpen();
                                        abr.Erase();
                                    }
                                    else
                                    {
                                        // The source is rebuilt from its remaining handles. Rack
                                        // handles and handles that no longer resolve are skipped,
                                        // so they are not in plist, though they stay in the saved
                                        // handle list.
                                        foreach (string handle in additionalPanelGroup.panelGroupJson.PanelHandlesList)
                                        {
                                            if (handle.Contains(":"))
                                                continue;
                                            ObjectId oid = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handle);
                                            if (oid == ObjectId.Null || oid.IsErased)
                                                continue;
                                            var br = transaction.GetObject(oid, OpenMode.ForRead) as BlockReference;
                                            var pline = transaction.GetObject(oid, OpenMode.ForRead) as Polyline;
                                            Panel panel = null;

                                            if (br != null)
                                            {
                                                panel = new Panel(br, additionalPanelGroup.panelDef);
                                            }
                                            else if (pline != null)
                                            {
                                                panel = new Panel(pline, additionalPanelGroup.panelDef,
                                                    additionalPanelGroup.panelGroupJson.InstallationDesign);
                                            }

                                            if (panel != null)
                                            {
                                                plist.Add(panel);
                                            }
                                        }

                                        // The rebuilt source keeps its position, its true color
                                        // from abr.Color and its attribute. The old block is
                                        // erased only when the new id is valid.
                                        ObjectId brId = CreatePanelGroupBlock(
                                            transaction,
                                            abr.Position,
                                            0.0,
                                            abr.Color,
                                            additionalPanelGroup.panelGroupJson,
                                            plist,
                                            attref
                                        );

                                        if (brId != ObjectId.Null)
                                        {
                                            abr.UpgradeOpen();
                                            abr.Erase();
                                            additionalPanelGroup.blockObjectId = brId;
                                            SaveBlockGroupData(additionalPanelGroup);
                                        }
                                    }
                                }
                                catch (System.Exception ex)
                                {
                                    mWriter.WriteMessage(
                                        "\nException in PanelGroupAdd - removing panels from group: " +
                                        ex.Message);
                                    Telemetry.TrackException(ex, "BranchCmd.PanelGroupAdd.RemovePanelsFromGroup");
                                }
                            }

                            try
                            {
                                // The target is rebuilt last, after every source group has given
                                // up its panels, so the claimed handles belong to exactly one
                                // group when data is saved.
                                var br = transaction.GetObject(rackdata.blockObjectId, OpenMode.ForRead) as BlockReference;
                                if (br == null)
                                {
                                    throw new System.Exception("Null block reference");
                                }

                                AttributeReference attref = GetGroupAttribute(transaction, br);
                                List<Panel> plist = new List<Panel>();
                                foreach (string handle in rackdata.panelGroupJson.PanelHandlesList)
                                {
                                    // A rack handle aborts the rebuild of the target group.
                                    // results becomes null and the target's block is not replaced;
                                    // the check made before the source groups change normally
                                    // returns first.
                                    if (!handle.Contains(":"))
                                    {
                                        ObjectId oid = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handle);
                                        if (oid == ObjectId.Null || oid.IsErased)
                                            continue;
                                        var panelbr = transaction.GetObject(oid, OpenMode.ForRead) as BlockReference;
                                        var pline = transaction.GetObject(oid, OpenMode.ForRead) as Polyline;
                                        Panel panel = null;

                                        if (panelbr != null)
                                        {
                                            panel = new Panel(panelbr, rackdata.panelDef);
                                        }
                                        else if (pline != null)
                                        {
                                            panel = new Panel(pline, rackdata.panelDef, rackdata.panelGroupJson.InstallationDesign);
                                        }

                                        if (panel != null)
                                        {
                                            plist.Add(panel);
                                        }
                                    }
                                    else
                                    {
                                        mWriter.WriteMessage("\nUnable to add panels to panel rack block.");
                                        results = null;
                                        break;
                                    }
                                }

                                // results is null only when the loop above hit a rack handle. In
                                // that case the target's block and data are left as they were.
                                if (results != null)
                                {
                                    results[0] = rackdata.name;
                                    // The reported count is the whole selection, including any
                                    // panels that were already in the target.
                                    results[1] = panels.Count.ToString();

                                    // The new id is assigned straight to rackdata. If creation
                                    // fails, blockObjectId becomes ObjectId.Null and the old block
                                    // is neither erased nor saved over.
                                    rackdata.blockObjectId = CreatePanelGroupBlock(
                                        transaction,
                                        br.Position,
                                        0.0,
                                        br.Color,
                                        rackdata.panelGroupJson,
                                        plist,
                                        attref
                                    );

                                    if (rackdata.blockObjectId != ObjectId.Null)
                                    {
                                        br.UpgradeOpen();
                                        br.Erase();
                                        SaveBlockGroupData(rackdata);
                                    }
                                }
                            }
                            catch (System.Exception ex)
                            {
                                mWriter.WriteMessage("\nException in PanelGroupAdd - adding panels to group: " +
                                                     ex.Message);
                                Telemetry.TrackException(ex, "BranchCmd.PanelGroupAdd.AddPanelsToGroup");
                            }
                        }

                    }
                    // This single commit keeps every erase, new block and attribute change made in
                    // either Claim path, including partial work left by a caught exception.
                    transaction.Commit();
                }
            }
            // Paths that reach here without filling results return an array of two nulls. These
            // include the invalid and already-extended groups and a failed direct rebuild.
            return results;
        }

    }
}
