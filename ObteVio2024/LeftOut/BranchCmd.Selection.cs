/*
 * Lets the user pick panels in the drawing, as block references, lightweight polylines or 3D
 * polylines, and turns them into Panel objects with a size definition. Before prompting, it calls
 * FreezeAssignedPanels on the objects behind panels that already have strings, so they can't be
 * picked, and restores them in a finally block. During the pick an optional pair of callbacks
 * keeps a running panel count for live feedback. Rack blocks can be split into one panel per
 * rectangle. The result is filtered for dimension outliers through a dialog and then for handles
 * already assigned. A "Newlayer" keyword or a yes in the no-panels dialog calls
 * PromptForNewPanelLayer, which saves a new module layer, and the selection then reruns by
 * recursion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Internal;
using System.Resources;
using System.Windows.Forms;
using System.Globalization;

namespace ObteVio
{
    // Partial: panel selection helpers.
    public partial class BranchCmd
    {
        #region support
        /// <summary>
        /// Selects panel objects, then filters out any that are already assigned.
        /// </summary>
        private List<Panel> SelectPanels(Transaction tr, string prompt, out bool userCancelled, out bool hadZeroFound, Dictionary<string, Cable>? excludeAssignedPanels = null, bool useLayerFilter = false, bool allowLayerChange = false, bool showStringComboFeedback = false)
        {
            // This is the list returned on every path, so the cancel and decline paths hand back
            // an empty list.
            List<Panel> panels = new List<Panel>();
            // This stays null when nothing is excluded. A non-null value tells the finally block,
            // and the retry paths, that RestorePanelLayers must be called.
            Dictionary<ObjectId, ObjectId>? frozenAssignedLayers = null;
            userCancelled = false;
            hadZeroFound = false;

            ////// Freeze layers of already-assigned panels so they can't be selected
            if (excludeAssignedPanels != null && excludeAssignedPanels.Count > 0)
            {
                // This maps the handle-keyed exclusion dictionary to ObjectIds, so that
                // FreezeAssignedPanels can act on the drawing objects.
                List<ObjectId> assignedIds = GetAssignedPanelObjectIds(tr, excludeAssignedPanels);
                frozenAssignedLayers = FreezeAssignedPanels(tr, assignedIds);
            }

            // The finally block runs on every return inside, including the early cancel returns,
            // so frozen layers are put back even when no panels come out.
            try
            {
                // "*" matches every layer, so when neither setting applies, the filter limits only
                // the entity type.
                string layerFilter = "*";
                if (useLayerFilter)
                {
                    // Filter to the module layer plus the "panel layer contains" substring.
                    layerFilter = PanelLayerFilter.Pattern(mSettings.ModuleLayer,
                        mDrawingProperties.Default.PanelLayerContains);
                }
                else if (!string.IsNullOrEmpty(mDrawingProperties.Default.PanelLayerContains))
                {
                    // For example, a PanelLayerContains of "PV" gives "*PV*", which matches a
                    // layer such as "A-PV-MOD".
                    layerFilter = $"*{mDrawingProperties.Default.PanelLayerContains}*";
                }
                // Block references, lightweight polylines and 3D polylines ("POLYLINE") pass
                // this filter; a Polyline3d is converted below.
                TypedValue[] filterlist = new TypedValue[2] {
                    new TypedValue((int)DxfCode.Start, "INSERT,LWPOLYLINE,POLYLINE"),
                    new TypedValue((int)DxfCode.LayerName, layerFilter)
                };

                SelectionPromptOptions options = new SelectionPromptOptions();
                options.MessageForAdding = prompt;

                // The keyword lets the user answer the prompt with "Newlayer" instead of objects.
                // That answer comes back as PromptResultStatus.Keyword and is handled after the
                // prompt.
                if (allowLayerChange)
                {
                    options.Keywords.Add("Newlayer");
                }

                SelectionResult selResult;

                if (showStringComboFeedback)
                {
                    // Both callbacks capture this counter, so it carries over across add and
                    // remove events within one prompt.
                    int currentPanelCount = 0;
                    int targetStringLen = mSettings.NumPanelsInSequence;
                    bool extractPanelsFromRackBlocks = mDrawingProperties.Default.ExtractPanelsFromRackBlocks;

                    // Callback for when panels are added
                    Action<ObjectId[]> onAdded = (addedIds) =>
                    {
                        if (!showStringComboFeedback) return;

                        // Each event opens its own read-only transaction, separate from the
                        // caller's tr, and disposes it without a commit.
                        using (Transaction tempTr = mDb.TransactionManager.StartTransaction())
                        {
                            foreach (ObjectId id in addedIds)
                            {
                                BlockReference? br = tempTr.GetObject(id, OpenMode.ForRead) as BlockReference;
                                // Only lightweight Polylines match here. A Polyline3d that passes
                                // the POLYLINE filter matches neither branch and does not change
                                // the live count.
                                Polyline? pl = tempTr.GetObject(id, OpenMode.ForRead) as Polyline;

                                if (br != null)
                                {
                                    // Check if it's a group first
                                    var groupData = ReadBlockGroupData(tempTr, id);
                                    // Group blocks add nothing to the count, just as they produce
                                    // no panels in the final loop.
                                    if (groupData != null) continue; // Groups are not panels themselves

                                    // Check if we need to extract panels
                                    // If not extracting, count as 1
                                    if (extractPanelsFromRackBlocks)
                                    {
                                        // Rectangles are extracted only when extraction is
                                        // enabled in the settings, in step with the panels that
                                        // are returned.
                                        var rects = ExtractRectanglesFromBlock(tempTr, br, br.Handle.ToString());
                                        rects = FilterForBiggestGroup(rects);
                                        // For example, a rack block whose biggest rectangle group
                                        // holds 12 rectangles adds 12. A block with no rectangles
                                        // adds 1, because it would become at most one panel.
                                        currentPanelCount += rects.Count > 0 ? rects.Count : 1;
                                    }
                                    else
                                    {
                                        currentPanelCount += 1;
                                    }
                                }
                                else if (pl != null)
                                {
                                    // Assume simple polyline is a panel
                                    currentPanelCount += 1;
                                }
                            }
                        }
                        DisplayStringComboFeedback(currentPanelCount, targetStringLen);
                    };

                    // Callback for when panels are removed
                    Action<ObjectId[]> onRemoved = (removedIds) =>
                    {
                        if (!showStringComboFeedback) return;

                        using (Transaction tempTr = mDb.TransactionManager.StartTransaction())
                        {
                            foreach (ObjectId id in removedIds)
                            {
                                BlockReference? br = tempTr.GetObject(id, OpenMode.ForRead) as BlockReference;
                                Polyline? pl = tempTr.GetObject(id, OpenMode.ForRead) as Polyline;

                                if (br != null)
                                {
                                    var groupData = ReadBlockGroupData(tempTr, id);
                                    if (groupData != null) continue;

                                    if (extractPanelsFromRackBlocks)
                                    {
                                        // The rectangles are read again from the block so the same
                                        // number is taken off as was added, provided the geometry
                                        // has not changed in between.
                                        var rects = ExtractRectanglesFromBlock(tempTr, br, br.Handle.ToString());
                                        rects = FilterForBiggestGroup(rects);
                                        currentPanelCount -= rects.Count > 0 ? rects.Count : 1;
                                    }
                                    else
                                    {
                                        currentPanelCount -= 1;
                                    }
                                }
                                else if (pl != null)
                                {
                                    currentPanelCount -= 1;
                                }
                            }
                        }
                        // The count is clamped so the feedback never shows a negative count, for
                        // example if a removal subtracts more than the matching add counted.
                        if (currentPanelCount < 0) currentPanelCount = 0;
                        DisplayStringComboFeedback(currentPanelCount, targetStringLen);
                    };

                    // The interactive selector is used only when feedback is wanted. Otherwise the
                    // plain prompt is used, without callbacks.
                    selResult = mInteractive.GetSelectionWithCallbacks(options, filterlist, onAdded, onRemoved);
                }
                else
                {
                    selResult = mPrompt.GetSelection(options, filterlist);
                }

                if (allowLayerChange && selResult != null && selResult.Status == PromptResultStatus.Keyword)
                {
                    if (PromptForNewPanelLayer())
                    {
                        // The retry uses the same arguments. When useLayerFilter is set, the layer
                        // filter is rebuilt from the module layer that PromptForNewPanelLayer may
                        // have just saved.
                        return SelectPanels(tr, prompt, out userCancelled, out hadZeroFound, excludeAssignedPanels, useLayerFilter, allowLayerChange, showStringComboFeedback);
                    }
                    else
                    {
                        // Declining the layer prompt is reported to the caller as a cancel.
                        userCancelled = true;
                        return panels;
                    }
                }

                SelectionResult? selResultAll = null;

                // A null result, Cancel and Error are all handled alike: as a cancel, unless the
                // user takes the offer to change layer.
                if (selResult == null || selResult.Status == PromptResultStatus.Cancel || selResult.Status == PromptResultStatus.Error)
                {
                    if (allowLayerChange)
                    {
                        string currentLayerInfo = mSettings.ModuleLayer;
                        if (string.IsNullOrEmpty(currentLayerInfo)) currentLayerInfo = "*";
                        // The message shows the module layer, or "*" when none is set, even if the
                        // active filter came from PanelLayerContains.
                        string noPanelsMessage = "No panels were found on the current layer.\n\nCurrent layer filter: \"" + currentLayerInfo + "\"\n\nThis may be because the panels are on a different layer.\n\nWould you like to select a new layer?";
                        if (MessageBox.Show(noPanelsMessage, "No Panels Found", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                        {
                            if (PromptForNewPanelLayer())
                            {
                                // Restore layers before retry recursion
                                if (frozenAssignedLayers != null)
                                {
                                    // Layers are restored before the nested call, which freezes
                                    // the assigned panels again for its own prompt.
                                    RestorePanelLayers(tr, frozenAssignedLayers);
                                }
                                return SelectPanels(tr, prompt, out userCancelled, out hadZeroFound, excludeAssignedPanels, useLayerFilter, allowLayerChange, showStringComboFeedback);
                            }
                        }
                    }
                    // This is reached whenever the retry is not taken, including when
                    // allowLayerChange is false.
                    userCancelled = true;
                    return panels;
                }
                else if (selResult.Status == PromptResultStatus.OK)
                {
                    selResultAll = selResult;
                    if (selResultAll != null && selResultAll.Count > 0)
                    {
                        foreach (ObjectId selId in selResultAll.ObjectIds)
                        {
                            // The caller's transaction is used here, so the Panel objects are
                            // built from objects opened in tr.
                            BlockReference? curBlockRef = tr.GetObject(selId, OpenMode.ForRead) as BlockReference;
                            Polyline? curPLine = tr.GetObject(selId, OpenMode.ForRead) as Polyline;
                            // Handle 3D polyline.
                            // Everything downstream assumes a 2D polyline, so convert.
                            Polyline3d? curPLine3d = tr.GetObject(selId, OpenMode.ForRead) as Polyline3d;
                            if (curPLine3d != null)
                            {
                                // After the conversion, curPLine holds the 2D result, and the 3D
                                // polyline goes through the polyline branch below.
                                curPLine = AcadCommandBaseCore.ConvertPolyline3dTo2d(tr, curPLine3d);
                            }

                            if (curBlockRef != null)
                            {
                                var groupData = ReadBlockGroupData(tr, selId);
                                // Group blocks are skipped entirely and produce no panel.
                                if (groupData != null) continue; // Skip groups

                                // Extract ALL rectangles first
                                List<Rectangle> foundRectangles = mDrawingProperties.Default.ExtractPanelsFromRackBlocks
                                    ? ExtractRectanglesFromBlock(tr, curBlockRef, curBlockRef.Handle.ToString())
                                    : new List<Rectangle>();

                                // Then filter to keep only the biggest group
                                foundRectangles = FilterForBiggestGroup(foundRectangles);

                                if (foundRectangles.Count > 0)
                                {
                                    // Treat each rectangle as a separate panel
                                    foreach (Rectangle rect in foundRectangles)
                                    {
                                        Panel panel = new Panel(rect, mInstallationDesign);
                                        panel.mPanelDef = AcadCommandBaseCore.PanelRectangleDefinition(rect, mInstallationDesign);
                                        // The array flag is set before SetSize, so the sizing sees
                                        // the panel as coming from a rack block.
                                        panel.mPanelDef.mIsFromArray = true;
                                        panel.mPanelDef.SetSize();
                                        panels.Add(panel);
                                    }
                                    continue; // Skip normal processing
                                }

                                // Use block geometry or ask user
                                PanelDef? pDef = ChoosePanelDefinition(tr, selId, mInstallationDesign);
                                // When no definition is chosen, the block is dropped without a
                                // message.
                                if (pDef != null)
                                {
                                    Panel panel = new Panel(curBlockRef, pDef);
                                    panels.Add(panel);
                                }
                            }
                            else if (curPLine != null)
                            {
                                // Simple polyline logic
                                PanelDef? pDef = AcadCommandBaseCore.PanelPolylineDefinition(tr, curPLine, mInstallationDesign);
                                // A polyline that yields no definition is dropped in the same way.
                                if (pDef != null)
                                {
                                    Panel panel = new Panel(curPLine, pDef, mInstallationDesign);
                                    panels.Add(panel);
                                }
                            }
                        }
                    }
                    else if (selResultAll == null || selResultAll.Count == 0)
                    {
                        // hadZeroFound is set only for an OK prompt with no objects, not for a
                        // cancel.
                        hadZeroFound = true;
                        if (allowLayerChange)
                        {
                            string currentLayerInfo = mSettings.ModuleLayer;
                            if (string.IsNullOrEmpty(currentLayerInfo)) currentLayerInfo = "*";
                            string noPanelsMessage = "No panels were found on the current layer.\n\nCurrent layer filter: \"" + currentLayerInfo + "\"\n\nThis may be because the panels are on a different layer.\n\nWould you like to select a new layer?";
                            if (MessageBox.Show(noPanelsMessage, "No Panels Found", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                            {
                                if (PromptForNewPanelLayer())
                                {
                                    // Restore layers before retry recursion
                                    if (frozenAssignedLayers != null)
                                    {
                                        RestorePanelLayers(tr, frozenAssignedLayers);
                                    }
                                    return SelectPanels(tr, prompt, out userCancelled, out hadZeroFound, excludeAssignedPanels, useLayerFilter, allowLayerChange, showStringComboFeedback);
                                }
                            }
                            // userCancelled is set here only when the layer-change option is on.
                            // Otherwise the caller gets an empty list with hadZeroFound true and
                            // userCancelled false.
                            userCancelled = true;
                        }
                    }
                }

                // Filter outliers BEFORE exclusion so dimension stats reflect all selected panels
                if (panels.Count > 1)
                {
                    // The outlier check can return an empty list if the user picks Cancel. The
                    // exclusion step below then does nothing, because it needs a non-empty list.
                    panels = FilterPanelOutliers(panels);
                }

                // Filter out already-assigned panels
                if (excludeAssignedPanels != null && excludeAssignedPanels.Count > 0 && panels.Count > 0)
                {
                    int beforeCount = panels.Count;
                    panels = panels.Where(p =>
                    {
                        // The handle is compared in upper case, so keys in the exclusion
                        // dictionary match only if they are stored in upper case. For example,
                        // "1a3f:2" checks both "1A3F:2" and "1A3F", so the panel is dropped if
                        // either key is present.
                        string handleUpper = p.mHandle.ToUpper();
                        // Also check the base handle before the ':' delimiter
                        string baseHandle = handleUpper.Contains(":") ? handleUpper.Split(':')[0] : handleUpper;
                        return !excludeAssignedPanels.ContainsKey(handleUpper) &&
                               !excludeAssignedPanels.ContainsKey(baseHandle);
                    }).ToList();

                    // The difference in count is used only for the console message. Panels removed
                    // earlier by the outlier filter are not counted here.
                    int excluded = beforeCount - panels.Count;
                    if (excluded > 0)
                    {
                        mWriter.WriteMessage($"\n{excluded} panel(s) already have strings and were excluded.");
                    }
                }
            }
            finally
            {
                // Always restore layers of frozen assigned panels
                if (frozenAssignedLayers != null)
                {
                    // This covers the normal path, the early returns, and any exception thrown
                    // inside the try block.
                    RestorePanelLayers(tr, frozenAssignedLayers);
                }
            }

            return panels;
        }

        /// <summary>
        /// Detects outlier panels whose dimensions differ significantly from the majority,
        /// and asks the user if they should be excluded.
        /// </summary>
        private List<Panel> FilterPanelOutliers(List<Panel> panelList)
        {
            // Group panels by (short side, long side) dimensions
            Dictionary<string, List<Panel>> dimGroups = new Dictionary<string, List<Panel>>();
            // Panels without a definition join no group. So a Yes answer drops them together with
            // the outliers, while No keeps them.
            foreach (Panel panel in panelList)
            {
                if (panel.mPanelDef == null) continue;
                // Using the short and long side makes the grouping independent of orientation: a
                // 1.0 x 1.7 panel and a 1.7 x 1.0 panel share one group.
                double shortSide = Math.Min(panel.mPanelDef.mWidth, panel.mPanelDef.mHeight);
                double longSide = Math.Max(panel.mPanelDef.mWidth, panel.mPanelDef.mHeight);
                // Group within a 0.1 tolerance
                string key = null;
                // Each group's key holds the dimensions of its first member and never changes. A
                // panel joins the first group within 0.1 on both sides. For example, 1.05 x 1.70
                // joins "1|1.7", while 1.12 x 1.70 starts a new group.
                foreach (string existingKey in dimGroups.Keys)
                {
                    string[] parts = existingKey.Split('|');
                    double eShort = double.Parse(parts[0], CultureInfo.InvariantCulture);
                    double eLong = double.Parse(parts[1], CultureInfo.InvariantCulture);
                    if (Math.Abs(shortSide - eShort) < 0.1 && Math.Abs(longSide - eLong) < 0.1)
                    {
                        key = existingKey;
                        break;
                    }
                }
                if (key == null)
                {
                    // The invariant culture keeps the decimal point, so the '|' split and the
                    // parse above round-trip under any locale.
                    key = shortSide.ToString(CultureInfo.InvariantCulture) + "|" + longSide.ToString(CultureInfo.InvariantCulture);
                    dimGroups[key] = new List<Panel>();
                }
                dimGroups[key].Add(panel);
            }

            // Only one dimension group — nothing to filter
            if (dimGroups.Count <= 1) return panelList;

            // Find the largest group (majority)
            List<Panel> majorityGroup = null;
            string majorityKey = null;
            foreach (KeyValuePair<string, List<Panel>> kvp in dimGroups)
            {
                // The strict comparison means that, on a tie, the group reached first in the
                // enumeration is kept as the majority.
                if (majorityGroup == null || kvp.Value.Count > majorityGroup.Count)
                {
                    majorityGroup = kvp.Value;
                    majorityKey = kvp.Key;
                }
            }

            // Collect outliers (all panels not in the majority group)
            List<Panel> outliers = new List<Panel>();
            foreach (KeyValuePair<string, List<Panel>> kvp in dimGroups)
            {
                if (kvp.Key != majorityKey)
                    outliers.AddRange(kvp.Value);
            }

            if (outliers.Count == 0) return panelList;

            // Parse dimensions for the message
            string[] majParts = majorityKey.Split('|');
            double majShort = double.Parse(majParts[0], CultureInfo.InvariantCulture);
            double majLong = double.Parse(majParts[1], CultureInfo.InvariantCulture);
            // For example, the key "1|1.7" is shown as "1.00 x 1.70".
            string majDimStr = $"{majShort:F2} x {majLong:F2}";

            // Ask user
            DialogResult result = MessageBox.Show(
                $"{outliers.Count} of {panelList.Count} selected objects have different dimensions " +
                $"from the majority ({majorityGroup.Count} panels at {majDimStr}).\n\n" +
                $"These may not be panels. Would you like to exclude them?\n\n" +
                $"Yes = exclude outliers, No = keep all, Cancel = abort selection",
                "Panel Size Mismatch Detected",
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Warning);

            if (result == DialogResult.Yes)
            {
                mWriter.WriteMessage($"\n{outliers.Count} outlier object(s) excluded.");
                // On Yes, the majority group's own list is returned, so every panel outside that
                // group is dropped.
                return majorityGroup;
            }
            else if (result == DialogResult.Cancel)
            {
                // On Cancel, an empty list is returned, and SelectPanels passes it on without
                // setting userCancelled.
                mWriter.WriteMessage("\nSelection aborted.");
                return new List<Panel>();
            }

            // No — keep all panels
            return panelList;
        }

        /// <summary>
        /// Lets the user select a new panel layer by picking a panel on the new layer.
        /// </summary>
        private bool PromptForNewPanelLayer()
        {
            // The current layer is used only in the prompt text, with "*" shown when none is set.
            string currentLayer = mSettings.ModuleLayer;
            if (string.IsNullOrEmpty(currentLayer)) currentLayer = "*";

            EntityPickOptions entOptions = new EntityPickOptions
            {
                Message = "\nSelect a panel/block on the desired layer or Enter to use [" + currentLayer + "]: "
            };
            entOptions.RejectMessage = "\nInvalid selection";
            // Passing false means derived types are accepted too, so any entity can be picked to
            // name a layer.
            entOptions.AllowedClasses.Add(new AllowedEntityClass(typeof(Entity), false));
            // AllowNone lets Enter return PromptResultStatus.None, which keeps the current layer.
            entOptions.AllowNone = true;

            EntityPickResult entRes = mPrompt.GetEntity(entOptions);

            if (entRes.Status == PromptResultStatus.OK)
            {
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    Entity? selectedEnt = tr.GetObject(entRes.ObjectId, OpenMode.ForRead) as Entity;

                    if (selectedEnt != null)
                    {
                        // The picked entity's layer is saved to settings at once, so the retried
                        // SelectPanels uses it when useLayerFilter is set.
                        mSettings.ModuleLayer = selectedEnt.Layer;
                        mSettings.Save();
                        mWriter.WriteMessage($"\nPanel layer set to: \"{selectedEnt.Layer}\"");
                        tr.Commit();
                        return true;
                    }
                    // If the picked object is not an Entity, the method falls through and returns
                    // false.
                    tr.Commit();
                }
            }
            else if (entRes.Status == PromptResultStatus.None)
            {
                string filter = PanelLayerFilter.Pattern(mSettings.ModuleLayer,
                    mDrawingProperties.Default.PanelLayerContains);
                mWriter.WriteMessage($"\nUsing panel layer filter: {PanelLayerFilter.Describe(filter)}");
                // Pressing Enter still returns true, so callers retry the selection with the
                // unchanged filter.
                return true;
            }

            // A cancel or any other status returns false, which the callers treat as the user
            // cancelling.
            return false;
        }
        #endregion support
    }
}
