using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices.Filters;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Serialization;
using Panel = ObteVio.Panels.Panel;


namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        /// <summary>
        /// Adds panels to the selected panel group, by claiming panels already in the drawing or by
        /// placing new ones. Returns the group name and the count as text. Both entries stay null
        /// on cancel, on an invalid or refused group, and on the Place path. The whole array is
        /// null when the target holds an entry containing ':'.
        /// </summary>
        public string[] PanelGroupAddAdditionalPanels(bool demo = false)
        {
            string[] result = new string[2];
            if (demo)
            {
                MessageBox.Show("Select the heading of the Panel Group that needs extra panels (look for the '+' value in the Panel Group's heading)");
            }
            EntityPickOptions eo1 = new EntityPickOptions
            {
                Message = "\nSelect Panel Group to add panels to: "
            };
            eo1.RejectMessage = "\nInvalid selection";
            eo1.AllowedClasses.Add(new AllowedEntityClass(typeof(BlockReference), true));
            EntityPickResult dres = mPrompt.GetEntity(eo1);
            PanelGroupData pgData = null;
            if (dres.Status == PromptResultStatus.OK)
            {
                using (Transaction t = mDb.TransactionManager.StartTransaction())
                {
                    // Test if the selected block is a valid Panel Group
                    try
                    {
                        pgData = ReadBlockGroupData(t, dres.ObjectId);
                    }
                    catch (System.Exception exc)
                    {
                        mWriter.WriteMessage("\nException in PanelGroupAdd - Validating Panel Group: " + exc.Message);
                        Test1.Telemetry.Telemetry.TrackException(exc, "BranchCmd.PanelGroupAdd.ValidatePanelGroup");
                    }

                    // Test again to see if the selected block is a valid Panel Group
                    if (pgData == null)
                    {
                        mWriter.WriteMessage("\nSelected Block is Not a Valid Panel Group.");
                    }
                    else
                    {
                        // Get panel count from PanelGroupData to determine if panel(s) can be added
                        if (pgData.panelGroupJson.AddedPanelHandlesList.Count > 0)
                        {
                            mWriter.WriteMessage("\nPanel Group Already Has Additional Panels.");
                        }
                        else
                        {
                            // This is set before the mode prompt, so it holds the group's design
                            // on both the Claim and the Place path.
                            mInstallationDesign = pgData.panelGroupJson.InstallationDesign;
                            // Select panels to be added to the group
                            if (demo)
                            {
                                MessageBox.Show("You can add panels to a group in two ways:\n\n• Claim - select existing panels from the drawing to move into this group\n• Place - click to create brand-new panels at valid grid positions\n\nAt the command line, type 'P' for Place or press Enter for Claim.", "Add Panels Mode", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }
                            KeywordPromptOptions kwOptions = new KeywordPromptOptions()
                            {
                                Message = "\nClaim existing panels or Place new ones [Claim/Place]: "
                            };
                            kwOptions.Keywords.Add("Claim");
                            kwOptions.Keywords.Add("Place");
                            kwOptions.DefaultKeyword = "Claim";
                            kwOptions.AllowNone = true;
                            KeywordPromptResult kwRes = mPrompt.GetKeywords(kwOptions);

                            // With AllowNone, pressing Enter gives a None status rather than
                            // "Place", so it falls through to Claim like the default keyword. Only
                            // Cancel leaves early. Nothing in the drawing has changed yet, so the
                            // commit writes nothing.
                            if (kwRes.Status == PromptResultStatus.Cancel)
                            {
                                t.Commit();
                                return result;
                            }

                            if (kwRes.StringResult == "Place")
                            {
                                // The Place path commits whatever PlaceNewPanelsInGroup changed
                                // and returns a result with both entries still null.
                                PlaceNewPanelsInGroup(t, pgData);
                                t.Commit();
                                return result;
                            }

                            List<PanelGroupData> pgDataList = new List<PanelGroupData>();
                            Dictionary<string, PanelGroupData> pgDataHandleDict = new Dictionary<string, PanelGroupData>();
                            // Read all the PanelGroupData for all the Panel Groups in the drawing
                            try
                            {
                                // The backquote makes the first asterisk literal, so only block
                                // names starting with "*U" (anonymous blocks) match. Anonymous
                                // blocks that are not panel groups are dropped below when
                                // ReadBlockGroupData gives no panelGroupJson.
                                TypedValue[] tva =
                                [
                                    new TypedValue((int)DxfCode.Start, "INSERT"),                   // Block reference
                                    new TypedValue((int)DxfCode.LayoutName, "Model"),               // Block in drawing space
                                    new TypedValue((int)DxfCode.BlockName, "`*U*")                  // Anonymous Blocks (Panel Group Blocks)
                                ];
                                SelectionResult psr = mPrompt.SelectAll(tva);
                                if (psr.Status == PromptResultStatus.OK)
                                {
                                    if (psr != null)
                                    {
                                        foreach (ObjectId id in psr)
                                        {
                                            // Test if the selected block is a panel group
                                            if (t.GetObject(id, OpenMode.ForRead) is BlockReference br)
                                            {
                                                // An exception here ends the scan and the command,
                                                // so no panel is moved with a partial lookup.
                                                PanelGroupData pgDataTemp = ReadBlockGroupData(t, id);

                                                // If the selected block is a panel group, add the panels to the group's list
                                                if (pgDataTemp?.panelGroupJson != null)
                                                {
                                                    pgDataList.Add(pgDataTemp);
                                                    // Get existing panels in all the Panel Groups to check for duplicates
                                                    foreach (string hand in pgDataTemp.panelGroupJson.PanelHandlesList)
                                                    {
                                                        // Handles are keyed in upper case so matching
                                                        // ignores case. If a handle appears in several
                                                        // groups, the first group scanned owns it, and only
                                                        // that group gives the panel up.
                                                        string handleUpper = hand.ToUpper();
                                                        if (!pgDataHandleDict.ContainsKey(handleUpper))
                                                        {
                                                            // Add the panel handle to the dictionary
                                                            pgDataHandleDict.Add(handleUpper, pgDataTemp);
                                                        }
                                                        else
                                                        {
                                                            // Panel is in multiple Panel Groups
                                                            mWriter.WriteMessage("\nPanel " + handleUpper + " in multiple Panel Groups");
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            catch (System.Exception exc)
                            {
                                mWriter.WriteMessage("\nException in PanelGroupAdd - reading Panel Groups: " + exc.Message);
                                Test1.Telemetry.Telemetry.TrackException(exc, "BranchCmd.PanelGroupAdd.ReadPanelGroups");
                                return result;
                            }

                            if (demo)
                            {
                                MessageBox.Show("Select panels to add to this group.");
                            }
                            List<Panel> panels = SelectPanels(t, "\nSelect panels to add to group", out bool bAll, out bool bPopup, null, true, false, false);

                            // Panels to be deleted from their Panel Group
                            Dictionary<PanelGroupData, List<Panel>> deletedPanelsByPGD = new Dictionary<PanelGroupData, List<Panel>>();

                            // Panels to be directly added to the Panel Group
                            List<Panel> newPanels = new List<Panel>();

                            // Panels to be added from other Panel Groups
                            List<Panel> deletedPanels = new List<Panel>();

                            // Add existing panels to the first Panel Group and delete them from their old Panel Group

                            foreach (Panel panel in panels)
                            {
                                string panelHandleUpper = panel.mHandle.ToUpper();
                                // Handles are written to PanelHandlesList in upper case by this
                                // command, so the upper-cased handle is what gets compared.
                                if (!pgData.panelGroupJson.PanelHandlesList.Contains(panelHandleUpper))
                                {
                                    // Check if the panel is already in a Panel Group
                                    if (!pgDataHandleDict.ContainsKey(panelHandleUpper))
                                    {
                                        // Add the new panel to the Panel Group
                                        newPanels.Add(panel);
                                    }
                                    else
                                    {
                                        // Test if selected panels are in other Panel Groups
                                        {
                                            // pgDel comes from the scan and is a different object
                                            // from pgData even for the same block, so the two
                                            // groups are compared by block id.
                                            PanelGroupData pgDel = pgDataHandleDict[panelHandleUpper];
                                            // Do not add and delete panels from the first Panel Group - if selecting all panels, this could occur
                                            if (pgDel.blockObjectId != pgData.blockObjectId)
                                            {
                                                // Save to delete the panel later
                                                deletedPanels.Add(panel);

                                                // Every handle of one scanned group maps to the same
                                                // PanelGroupData object, so that group's panels
                                                // collect under one key.
                                                if (!deletedPanelsByPGD.ContainsKey(pgDel))
                                                {
                                                    deletedPanelsByPGD.Add(pgDel, [panel]);
                                                }
                                                else
                                                {
                                                    deletedPanelsByPGD[pgDel].Add(panel);
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // The direct path needs at least one unassociated panel and no panel
                            // from another group. Any other selection, including one with nothing
                            // new, goes to the deferred branch. That branch still rebuilds the
                            // target block.
                            if (deletedPanelsByPGD.Count == 0 && newPanels.Count > 0)
                            {
                                // The rebuilt handle list can't hold a ':' entry, so the target is
                                // refused here as the deferred branch refuses it.
                                if (pgData.panelGroupJson.PanelHandlesList.Any(h => h.Contains(":")))
                                {
                                    mWriter.WriteMessage("\nUnable to add panels to panel rack block.");
                                    t.Commit();
                                    return null;
                                }

                                // Directly add panels without processing track and cable for each panel
                                mWriter.WriteMessage($"\nDirectly adding {newPanels.Count} unassociated panels to group");

                                // Get details from the target Panel Group block
                                BlockReference targetBlock = t.GetObject(pgData.blockObjectId, OpenMode.ForRead) as BlockReference;
                                // Position, colour, layer and group attribute are read before the
                                // block is erased below, so the rebuilt block keeps them.
                                Point3d blockPos = targetBlock.Position;
                                int blockColor = targetBlock.ColorIndex;
                                ObjectId blockLayerId = targetBlock.LayerId;
                                AttributeReference groupIDAtt = GetGroupAttribute(t, targetBlock);

                                // Panels to be saved to PGD, TAC Blocks, and Panel Group matrix
                                List<Panel> groupPanels = new List<Panel>();

                                // Read existing panels from the target Panel Group
                                foreach (string handStr in pgData.panelGroupJson.PanelHandlesList)
                                {
                                    // Entries containing ':' were refused above. Handles that no
                                    // longer resolve, are erased, or are neither a block reference
                                    // nor a polyline are left out of groupPanels, and so they are
                                    // also dropped when PanelHandlesList is rebuilt from it.
                                    if (!handStr.Contains(":"))
                                    {
                                        ObjectId objectId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handStr);
                                        if (objectId != ObjectId.Null && !objectId.IsErased)
                                        {
                                            BlockReference blockRef = t.GetObject(objectId, OpenMode.ForRead) as BlockReference;
                                            Polyline polyline = t.GetObject(objectId, OpenMode.ForRead) as Polyline;
                                            Panel pan = null;
                                            if (blockRef != null)
                                            {
                                                pan = new Panel(blockRef, pgData.panelDef);
                                            }
                                            else if (polyline != null)
                                            {
                                                pan = new Panel(polyline, pgData.panelDef, pgData.panelGroupJson.InstallationDesign);
                                            }
                                            if (pan != null)
                                            {
                                                groupPanels.Add(pan);
                                            }
                                        }
                                    }
                                }

                                // Add the new panels to the panel list
                                groupPanels.AddRange(newPanels);

                                // Update PanelGroupData
                                pgData.panelGroupJson.PanelHandlesList.Clear();
                                // PanelHandlesList is rebuilt to match exactly the panels the new
                                // block is built from.
                                foreach (Panel panel in groupPanels)
                                {
                                    pgData.panelGroupJson.PanelHandlesList.Add(panel.mHandle.ToUpper());
                                }

                                // Clear the added panels list since we're directly adding them
                                pgData.panelGroupJson.AddedPanelHandlesList.Clear();

                                // The old block is erased only after the new one is created. If
                                // creation returns Null, the old block stays and the group data
                                // is not saved.

                                // Create a new PanelGroup with the selected group angle
                                var group = new PanelGroup(groupPanels[0].mAngle);
                                group.mPanels = groupPanels;
                                group.SetExtents();
                                mRowAngle = group.mRowAngle;
                                mPanelDef = pgData.panelDef;
                                mInstallationDesign = pgData.panelGroupJson.InstallationDesign;
                                mTotalPanels = groupPanels.Count;

                                // Update the matrix for the panel group
                                WriteMatrixForPanelGroup(group, pgData);

                                // Calculate modify plus and minus values - increase or decrease panel count in row
                                mModifyPlus = mPanelsInSequence - (mTotalPanels % mPanelsInSequence);
                                mModifyMinus = mTotalPanels % mPanelsInSequence;

                                pgData.matrixJson.Modify = new List<int> { mModifyPlus, mModifyMinus };
                                pgData.matrixJson.Sequences = [];

                                // Create a new Panel Group block
                                ObjectId newBlockId = CreatePanelGroupBlock(t, blockPos, 0, Color.FromColorIndex(ColorMethod.ByAci, (short)blockColor), pgData.panelGroupJson, groupPanels, groupIDAtt);

                                if (newBlockId != ObjectId.Null)
                                {
                                    // Delete the old Panel Group block
                                    targetBlock.UpgradeOpen();
                                    targetBlock.Erase();
                                    BlockReference br2 = t.GetObject(newBlockId, OpenMode.ForWrite) as BlockReference;
                                    // CreatePanelGroupBlock takes no layer, so the old block's
                                    // layer is put back here.
                                    br2.LayerId = blockLayerId;
                                    // The data must point at the new block before it is saved.
                                    pgData.blockObjectId = newBlockId;

                                    // Save the Panel Group data
                                    SaveBlockGroupData(pgData);

                                    // Set and save the number of panels created
                                    mSettings.NumPanels = groupPanels.Count;
                                    mSettings.Save();
                                    mDrawingProperties.Save();

                                    result[0] = pgData.name;
                                    // Only the newly added panels are counted.
                                    result[1] = newPanels.Count.ToString();
                                    mWriter.WriteMessage($"\nSuccessfully added {newPanels.Count} panels to {pgData.name}");
                                }
                            }
                            else
                            {
                                // Handle the case where we have panels from other groups that need to be removed
                                mWriter.WriteMessage("\nUsing deferred addition for panels from other groups");

                                // A ':' entry in the target stops the command before any group changes.
                                if (pgData.panelGroupJson.PanelHandlesList.Any(h => h.Contains(":")))
                                {
                                    mWriter.WriteMessage("\nUnable to add panels to panel rack block.");
                                    t.Commit();
                                    return null;
                                }

                                // Store the detailed information for panels that will be added to the target group
                                foreach (Panel panel in panels)
                                {
                                    string panelHandleUpper = panel.mHandle.ToUpper();
                                    if (!pgData.panelGroupJson.PanelHandlesList.Contains(panelHandleUpper))
                                    {
                                        // Claimed and unassociated panels alike are recorded in
                                        // panelsToAdd and AddedPanelHandlesList. The target
                                        // therefore refuses further additions until
                                        // AddedPanelHandlesList is cleared.
                                        pgData.panelsToAdd.Add(panel);
                                        pgData.panelGroupJson.PanelHandlesList.Add(panel.mHandle.ToUpper());
                                        pgData.panelGroupJson.AddedPanelHandlesList.Add(panel.mHandle.ToUpper());
                                    }
                                }

                                // Delete Panel references from old Panel Groups
                                foreach (KeyValuePair<PanelGroupData, List<Panel>> kvp in deletedPanelsByPGD)
                                {
                                    PanelGroupData pgDel = kvp.Key;
                                    List<Panel> panelsToDelete = kvp.Value;
                                    try
                                    {
                                        // Get the block reference for the panel group
                                        BlockReference br1 = t.GetObject(pgDel.blockObjectId, OpenMode.ForRead) as BlockReference;
                                        // The throw lands in the catch below, which logs it and
                                        // moves on to the next source group. One failing group
                                        // does not stop the others.
                                        if (br1 == null)
                                            throw new System.Exception("Null block reference");
                                        AttributeReference groupIDAtt = GetGroupAttribute(t, br1);

                                        foreach (Panel panel in panelsToDelete)
                                        {
                                            pgDel.panelGroupJson.PanelHandlesList.Remove(panel.mHandle.ToUpper());
                                            PanelJson panJson = pgDel.matrixJson.GetPanel(panel.mHandle.ToUpper());
                                            if (panJson != null)
                                            {
                                                // The matrix entry is kept but emptied, so the
                                                // removed panel's slot stays with no panel in it.
                                                panJson.Id = "";
                                                panJson.Code = 0;
                                            }
                                        }

                                        // Read remaining panels from the old Panel Group
                                        List<Panel> groupPanels = [];

                                        // Test if all panels have been removed from the panel group
                                        if (pgDel.panelGroupJson.PanelHandlesList.Count == 0)
                                        {
                                            // Erase the empty Panel Group
                                            string groupID1 = "";
                                            // With no group attribute, the message shows an empty
                                            // id.
                                            if (groupIDAtt != null)
                                            {
                                                groupID1 = groupIDAtt.TextString;
                                            }
                                            mWriter.WriteMessage("\nDeleting empty panel group: " + groupID1);
                                            br1.UpgradeOpen();
                                            // The emptied group's block is erased and its data is
                                            // not saved.
                                            br1.Erase();
                                        }
                                        else
                                        {
                                            // Delete the original group and create a new one
                                            foreach (string handStr in pgDel.panelGroupJson.PanelHandlesList)
                                            {
                                                if (handStr.Contains(":"))
                                                    continue;
                                                ObjectId objectId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handStr);
                                                if (objectId == ObjectId.Null || objectId.IsErased)
                                                    continue;
                                                BlockReference blockRef = t.GetObject(objectId, OpenMode.ForRead) as BlockReference;
                                                Polyline polyline = t.GetObject(objectId, OpenMode.ForRead) as Polyline;
                                                Panel pan = null;
                                                if (blockRef != null)
                                                {
                                                    pan = new Panel(blockRef, pgDel.panelDef);
                                                }
                                                else if (polyline != null)
                                                {
                                                    pan = new Panel(polyline, pgDel.panelDef, pgDel.panelGroupJson.InstallationDesign);
                                                }
                                                if (pan != null)
                                                {
                                                    groupPanels.Add(pan);
                                                }
                                            }

                                            // Create a new Panel Group block
                                            ObjectId newBlockId = CreatePanelGroupBlock(t, br1.Position, 0, br1.Color, pgDel.panelGroupJson, groupPanels, groupIDAtt);

                                            if (newBlockId != ObjectId.Null)
                                            {
                                                // Delete the original group
                                                br1.UpgradeOpen();
                                                br1.Erase();

                                                // The data must point at the new block before it is
                                                // saved.
                                                pgDel.blockObjectId = newBlockId;

                                                // Save the Panel Group data
                                                SaveBlockGroupData(pgDel);
                                            }
                                        }
                                    }
                                    catch (System.Exception exc)
                                    {
                                        mWriter.WriteMessage("\nException in PanelGroupAdd - removing panels from group: " + exc.Message);
                                        Test1.Telemetry.Telemetry.TrackException(exc, "BranchCmd.PanelGroupAdd.RemovePanelsFromGroup");
                                    }
                                }

                                // Replace the target Panel Group block
                                try
                                {
                                    // PanelHandlesList already holds the claimed handles added
                                    // above. Their panel entities were not erased with their old
                                    // group blocks, so they are rebuilt into the target here.
                                    BlockReference br1 = t.GetObject(pgData.blockObjectId, OpenMode.ForRead) as BlockReference;
                                    if (br1 == null)
                                        throw new System.Exception("Null block reference");
                                    AttributeReference groupIDAtt = GetGroupAttribute(t, br1);

                                    // Read existing panels from the target Panel Group
                                    List<Panel> groupPanels = [];
                                    foreach (string handStr in pgData.panelGroupJson.PanelHandlesList)
                                    {
                                        if (!handStr.Contains(":"))
                                        {
                                            ObjectId objectId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handStr);
                                            if (objectId == ObjectId.Null || objectId.IsErased)
                                                continue;
                                            BlockReference blockRef = t.GetObject(objectId, OpenMode.ForRead) as BlockReference;
                                            Polyline polyline = t.GetObject(objectId, OpenMode.ForRead) as Polyline;
                                            Panel pan = null;
                                            if (blockRef != null)
                                            {
                                                pan = new Panel(blockRef, pgData.panelDef);
                                            }
                                            else if (polyline != null)
                                            {
                                                pan = new Panel(polyline, pgData.panelDef, pgData.panelGroupJson.InstallationDesign);
                                            }
                                            if (pan != null)
                                            {
                                                groupPanels.Add(pan);
                                            }
                                        }
                                        else
                                        {
                                            // One ':' entry stops the rebuild of the target,
                                            // leaves its old block in place and makes the whole
                                            // result null. The check made before the source groups
                                            // change normally returns first.
                                            mWriter.WriteMessage("\nUnable to add panels to panel rack block.");
                                            result = null;
                                            break;
                                        }
                                    }

                                    if (result != null)
                                    {
                                        result[0] = pgData.name;
                                        result[1] = panels.Count.ToString();

                                        // Create a new Panel Group block
                                        pgData.blockObjectId = CreatePanelGroupBlock(t, br1.Position, 0, br1.Color, pgData.panelGroupJson, groupPanels, groupIDAtt);

                                        // blockObjectId is overwritten before this check. On Null
                                        // the data is not saved, and the old block and stored data
                                        // stay as they were.
                                        if (pgData.blockObjectId != ObjectId.Null)
                                        {
                                            br1.UpgradeOpen();
                                            br1.Erase();
                                            SaveBlockGroupData(pgData);
                                        }
                                    }
                                }
                                catch (System.Exception exc)
                                {
                                    mWriter.WriteMessage("\nException in PanelGroupAdd - adding panels to group: " + exc.Message);
                                    Test1.Telemetry.Telemetry.TrackException(exc, "BranchCmd.PanelGroupAdd.AddPanelsToGroup");
                                }
                            }
                        }
                    }
                    // Every path reaching here commits, including an invalid group and a refused
                    // one. In those cases nothing was changed.
                    t.Commit();
                }
            }
            return result;
        }
    }
}
