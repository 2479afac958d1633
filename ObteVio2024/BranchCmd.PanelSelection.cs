/*
 * Lets the user pick PV panel entities (block references, lightweight polylines and old-style or
 * 3D polylines) and turns them into Panel objects for the branch command. SelectPanels builds a
 * type and layer filter, then runs either a plain selection or one with add/remove callbacks that
 * keep a live panel count. It then converts each picked entity: rack blocks become one panel per
 * extracted rectangle or one whole-block panel, and polylines get a polyline panel definition. The
 * result goes through FilterPanelOutliers, which groups panels by size and may drop odd sizes
 * after a dialog, and then through removal of already-assigned handles. PromptForNewPanelLayer can
 * change and save the module layer, after which SelectPanels calls itself again with the same
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcadGeom = Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.Colors;
using Panel = ObteVio.Panels.Panel;

namespace ObteVio
{
    /// <summary>
    /// Branch Command - Generates electrical components (conductors, conduits, junction boxes)
    /// based on PV module strings selected by the user.
    /// </summary>
    public partial class BranchCmd : AcadCommandBase
    {
        /// <summary>
        /// Selects panels from a selection set and converts them to Panel objects.
        /// </summary>
        /// <param name="tr">The active transaction.</param>
        /// <param name="prompt">The prompt to display for selection.</param>
        /// <param name="userCancelled">Set to true if user pressed Enter on empty selection or changed layers and cancelled.</param>
        /// <param name="hadZeroFound">Set to true if selection returned 0 panels (user should be retried).</param>
        /// <param name="excludeAssignedPanels">Optional dictionary of already-assigned panel handles to exclude (for additional mode).</param>
        /// <param name="useLayerFilter">If true, auto-filter by ModuleLayer setting and skip confirmation prompt.</param>
        /// <param name="allowLayerChange">If true, add Newlayer keyword to change panel layer during selection.</param>
        /// <param name="showStringComboFeedback">If true, report the running panel count against the string length while selecting.</param>
        /// <returns>List of Panel objects created from the selection.</returns>
        private List<Panel> SelectPanels(Transaction tr, string prompt, out bool userCancelled, out bool hadZeroFound, Dictionary<string, Cable> excludeAssignedPanels = null, bool useLayerFilter = false, bool allowLayerChange = false, bool showStringComboFeedback = false)
        {
            // The out flags are set before any early return, because C# requires them to be
            // assigned on every exit path.
            var resultPanels = new List<Panel>();
            Dictionary<ObjectId, ObjectId> frozenPanels = null;
            userCancelled = false;
            hadZeroFound = false;

            // Freeze already-assigned panel layers during selection (traditional mode only)
            if (excludeAssignedPanels != null && excludeAssignedPanels.Count > 0)
            {
                // Assigned panels are turned into object ids first; the dictionary
                // FreezeAssignedPanels returns is what the finally block hands back to
                // RestorePanelLayers.
                var assignedIds = GetAssignedPanelObjectIds(tr, excludeAssignedPanels);
                frozenPanels = FreezeAssignedPanels(tr, assignedIds);
            }

            // Every return below, including the recursive retries, passes through the finally
            // block, so the changes made to assigned panels are undone however selection ends.
            try
            {
            // Build filter to select panels or Polyline3d panel groups
            // Use ModuleLayer if set, otherwise use global PanelLayerContains as default filter
            string layerFilter = "*";
            if (useLayerFilter)
            {
                // With the layer filter on, the pattern comes from the saved ModuleLayer combined
                // with the drawing-wide PanelLayerContains text.
                layerFilter = PanelLayerFilter.Pattern(mSettings.ModuleLayer, mDrawingProperties.Default.PanelLayerContains);
            }
            else if (!string.IsNullOrEmpty(mDrawingProperties.Default.PanelLayerContains))
            {
                // Otherwise the contains text is wrapped in wildcards, e.g. "PV" becomes "*PV*"
                // and matches a layer named "E-PV-MOD"; with no contains text the filter stays "*"
                // and accepts any layer.
                layerFilter = $"*{mDrawingProperties.Default.PanelLayerContains}*";
            }
            // The filter limits picks to block inserts, lightweight polylines and POLYLINE
            // entities, which include 3D polylines, on layers matching the pattern.
            var filterDxf = new[]
            {
                new TypedValue((int)DxfCode.Start, "INSERT,LWPOLYLINE,POLYLINE"),
                new TypedValue((int)DxfCode.LayerName, layerFilter)
            };

            SelectionPromptOptions options = new SelectionPromptOptions();
            options.MessageForAdding = prompt;

            // Add Newlayer keyword if allowed
            if (allowLayerChange)
            {
                // Typing this keyword ends the prompt with a Keyword status, which is handled
                // after the selection returns.
                options.Keywords.Add("Newlayer");
            }

            // Running panel count for live string-combo feedback. The counter goes up
            // and down as the user picks and removes entities during the selection
            // prompt; the callback reports it against the target string length.
            int currentPanelCount = 0;
            // Both values are read once before the prompt, so the callbacks compare against the
            // settings as they stood when selection started.
            int targetStringLen = mSettings.NumPanelsInSequence;
            bool extractPanelsFromRackBlocks_local = mDrawingProperties.Default.ExtractPanelsFromRackBlocks;

            SelectionResult selResult;
            if (showStringComboFeedback)
            {
                // The callbacks run during the prompt, each in its own short transaction, because
                // the outer transaction is the one used for the final conversion below.
                selResult = mInteractive.GetSelectionWithCallbacks(
                    options,
                    filterDxf,
                    onAdded: (addedIds) =>
                    {
                        if (!showStringComboFeedback) return;
                        using (Transaction trCount = mDb.TransactionManager.StartTransaction())
                        {
                            foreach (var oid in addedIds)
                            {
                                // The same id is cast two ways, and at most one cast succeeds;
                                // entities that are neither, such as 3D polylines, leave the count
                                // unchanged.
                                var br = trCount.GetObject(oid, OpenMode.ForRead) as BlockReference;
                                var pl = trCount.GetObject(oid, OpenMode.ForRead) as Polyline;
                                if (br != null)
                                {
                                    // Blocks that carry block-group data are skipped here,
                                    // matching the conversion step, which also ignores them.
                                    if (ReadBlockGroupData(trCount, oid) != null) continue;
                                    if (extractPanelsFromRackBlocks_local)
                                    {
                                        var rects = ExtractRectanglesFromBlock(trCount, br, br.Handle.ToString());
                                        rects = FilterForBiggestGroup(rects);
                                        // A rack adds the size of its largest rectangle group, or
                                        // 1 if no rectangles were found, e.g. a rack with 12
                                        // rectangles adds 12 and an empty one adds 1.
                                        currentPanelCount += rects.Count > 0 ? rects.Count : 1;
                                    }
                                    else
                                    {
                                        // Count the rack as a single entity.
                                        currentPanelCount++;
                                    }
                                }
                                else if (pl != null)
                                {
                                    currentPanelCount++;
                                }
                            }
                        }
                        // The count is reported after every batch of additions, so the user sees
                        // progress toward the target string length while still picking.
                        DisplayStringComboFeedback(currentPanelCount, targetStringLen);
                    },
                    onRemoved: (removedIds) =>
                    {
                        // Removal mirrors the add callback exactly so a block counted on add
                        // subtracts the same amount when deselected.
                        if (!showStringComboFeedback) return;
                        using (Transaction trCount = mDb.TransactionManager.StartTransaction())
                        {
                            foreach (var oid in removedIds)
                            {
                                var br = trCount.GetObject(oid, OpenMode.ForRead) as BlockReference;
                                var pl = trCount.GetObject(oid, OpenMode.ForRead) as Polyline;
                                if (br != null)
                                {
                                    if (ReadBlockGroupData(trCount, oid) != null) continue;
                                    if (extractPanelsFromRackBlocks_local)
                                    {
                                        var rects = ExtractRectanglesFromBlock(trCount, br, br.Handle.ToString());
                                        rects = FilterForBiggestGroup(rects);
                                        currentPanelCount -= rects.Count > 0 ? rects.Count : 1;
                                    }
                                    else
                                    {
                                        // Count the rack as a single entity.
                                        currentPanelCount--;
                                    }
                                }
                                else if (pl != null)
                                {
                                    currentPanelCount--;
                                }
                            }
                        }
                        // The count is clamped so the feedback never shows a negative number.
                        if (currentPanelCount < 0) currentPanelCount = 0;
                        DisplayStringComboFeedback(currentPanelCount, targetStringLen);
                    });
            }
            else
            {
                selResult = mPrompt.GetSelection(options, filterDxf);
            }

            // Check if user wants to select a new layer
            if (allowLayerChange && selResult != null && selResult.Status == PromptResultStatus.Keyword)
            {
                // On success the whole selection reruns with the same arguments, and the recursive
                // call sets both out flags; declining marks the run as cancelled and returns an
                // empty list.
                if (PromptForNewPanelLayer())
                {
                    // Retry selection with new layer
                    return SelectPanels(tr, prompt, out userCancelled, out hadZeroFound, excludeAssignedPanels, useLayerFilter, allowLayerChange, showStringComboFeedback);
                }
                else
                {
                    userCancelled = true;
                    return resultPanels;
                }
            }

            SelectionResult ss = null;

            // Handle cancelled or failed selection
            if (selResult == null || selResult.Status == PromptResultStatus.Cancel || selResult.Status == PromptResultStatus.Error)
            {
                TryClearPreselection();

                // When using layer filter, offer to select a different layer
                if (allowLayerChange)
                {
                    // An empty module layer is shown as "*" so the message never quotes an empty
                    // filter.
                    string currentLayer = mSettings.ModuleLayer;
                    if (string.IsNullOrEmpty(currentLayer)) currentLayer = "*";

                    var message = $"No panels were found on the current layer.\n\n" +
                                 $"Current layer filter: \"{currentLayer}\"\n\n" +
                                 $"This may be because the panels are on a different layer.\n\n" +
                                 $"Would you like to select a new layer?";

                    if (System.Windows.Forms.MessageBox.Show(message, "No Panels Found",
                        System.Windows.Forms.MessageBoxButtons.YesNo,
                        System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                    {
                        if (PromptForNewPanelLayer())
                        {
                            // Restore frozen panels before retry
                            if (frozenPanels != null) RestorePanelLayers(tr, frozenPanels);
                            // The retry happens only if the user answers Yes and then picks a
                            // layer or presses Enter; otherwise the code falls through to the
                            // cancelled return.
                            return SelectPanels(tr, prompt, out userCancelled, out hadZeroFound, excludeAssignedPanels, useLayerFilter, allowLayerChange, showStringComboFeedback);
                        }
                    }
                }

                // This is also reached when the user declined the layer dialog, so callers treat
                // every failed prompt as a cancel.
                userCancelled = true;
                return resultPanels;
            }

            // Convert selected entities to panels
            if (selResult.Status == PromptResultStatus.OK)
            {
                ss = selResult;
                if (ss != null && ss.Count > 0)
                {
                    foreach (ObjectId oid in ss.ObjectIds)
                    {
                        // Each id is opened under three casts; a 3D polyline fails the first two
                        // and succeeds only the third.
                        BlockReference br = tr.GetObject(oid, OpenMode.ForRead) as BlockReference;
                        Polyline pl = tr.GetObject(oid, OpenMode.ForRead) as Polyline;
                        Polyline3d pl3d = tr.GetObject(oid, OpenMode.ForRead) as Polyline3d;

                        // Convert Polyline3d to Polyline so downstream code sees a standard 2D Polyline.
                        if (pl3d != null)
                        {
                            // After conversion pl is set and br is null, so a 3D polyline follows
                            // the polyline branch below.
                            pl = AcadCommandBaseCore.ConvertPolyline3dTo2d(tr, pl3d);
                        }

                        if (br != null)
                        {
                            // Check if it's a rack - dynamic populated blocks
                            if (ReadBlockGroupData(tr, oid) == null)
                            {
                                bool extractPanels = mDrawingProperties.Default.ExtractPanelsFromRackBlocks;
                                List<Rectangle> rects;
                                if (extractPanels)
                                {
                                    rects = ExtractRectanglesFromBlock(tr, br, br.Handle.ToString());
                                    // When extraction is on, only the rectangles kept by
                                    // FilterForBiggestGroup become panels, each tagged with the
                                    // parent block's handle.
                                    rects = FilterForBiggestGroup(rects);
                                }
                                else
                                {
                                    // Treat each block reference as one panel entity.
                                    rects = new List<Rectangle>();
                                }
                                // An empty list here means either extraction is off or the block
                                // yielded no rectangles; both cases fall back to treating the
                                // whole block as one panel.
                                if (rects.Count > 0)
                                {
                                    foreach (var rect in rects)
                                    {
                                        Panel p = new Panel(rect, mInstallationDesign);
                                        p.mPanelDef = AcadCommandBaseCore.PanelRectangleDefinition(rect, mInstallationDesign);
                                        // Rectangles from a rack are marked as array panels, and
                                        // the size is computed after that flag is set.
                                        p.mPanelDef.mIsFromArray = true;
                                        p.mPanelDef.SetSize();
                                        p.mIsRackPanel = true;
                                        p.mParentRackHandle = br.Handle.ToString();
                                        resultPanels.Add(p);
                                    }
                                }
                                else
                                {
                                    // Check for panel layer and block name
                                    PanelDef selPanelDef = ChoosePanelDefinition(tr, oid, mInstallationDesign);
                                    // A null definition means the block was not recognised as a
                                    // panel, so it is left out without a message.
                                    if (selPanelDef != null)
                                    {
                                        Panel p = new Panel(br, selPanelDef);
                                        p.mIsRackPanel = true;
                                        p.mParentRackHandle = br.Handle.ToString();
                                        resultPanels.Add(p);
                                    }
                                }
                            }
                        }
                        else if (pl != null)
                        {
                            PanelDef panelDef = AcadCommandBaseCore.PanelPolylineDefinition(tr, pl, mInstallationDesign);
                            // Polylines the definition helper rejects are dropped the same way.
                            if (panelDef != null)
                            {
                                Panel p = new Panel(pl, panelDef, mInstallationDesign);
                                resultPanels.Add(p);
                            }
                        }
                    }
                }
                else
                {
                    // An OK status with zero objects sets hadZeroFound; if matching entities exist
                    // on the layer, the method returns an empty list with userCancelled still
                    // false so the caller can retry.
                    hadZeroFound = true;
                    // Handle zero panels found — count blocks, polylines and 3D polylines on the panel layer.
                    int moduleCount = CountModuleLikeEntitiesOnLayer(
                        tr,
                        mSettings.ModuleLayer,
                        "INSERT,LWPOLYLINE,POLYLINE_3D",
                        mDrawingProperties.Default.PanelLayerContains);

                    // The layer dialog is offered only when nothing on the layer looks like a
                    // module and layer changes are allowed; declining sets userCancelled.
                    if (moduleCount == 0 && allowLayerChange)
                    {
                        string currentModuleLayer = mSettings.ModuleLayer;
                        if (string.IsNullOrEmpty(currentModuleLayer)) currentModuleLayer = "*";

                        var message = $"No panels were found on the current layer.\n\n" +
                                     $"Current layer filter: \"{currentModuleLayer}\"\n\n" +
                                     $"This may be because the panels are on a different layer.\n\n" +
                                     $"Would you like to select a new layer for setup?";

                        if (System.Windows.Forms.MessageBox.Show(message, "No Panels Found",
                            System.Windows.Forms.MessageBoxButtons.YesNo,
                            System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                        {
                            if (PromptForNewPanelLayer())
                            {
                                // Restore frozen panels before retry
                                if (frozenPanels != null) RestorePanelLayers(tr, frozenPanels);
                                return SelectPanels(tr, prompt, out userCancelled, out hadZeroFound, excludeAssignedPanels, useLayerFilter, allowLayerChange, showStringComboFeedback);
                            }
                        }
                        userCancelled = true;
                    }
                }
            }

            // Check for different panel dimensions — prompt user if mismatches found
            if (resultPanels.Count > 1)
            {
                // The outlier check needs at least two panels; if the user cancels it, the list
                // becomes empty and the exclusion step below is skipped.
                resultPanels = FilterPanelOutliers(resultPanels);
            }

            // Filter out already-assigned panels if excludeAssignedPanels provided (additional branch mode)
            if (excludeAssignedPanels != null && excludeAssignedPanels.Count > 0 && resultPanels.Count > 0)
            {
                int originalCount = resultPanels.Count;
                resultPanels = resultPanels.Where(p =>
                {
                    // Lookups use the uppercased handle and also its part before the first colon,
                    // e.g. "1a3f:2" checks "1A3F:2" and "1A3F", so a whole rack already assigned
                    // excludes every panel cut from it.
                    string handle = p.mHandle.ToUpper();
                    string baseHandle = handle.Contains(":") ? handle.Split(':')[0] : handle;
                    return !excludeAssignedPanels.ContainsKey(handle) && !excludeAssignedPanels.ContainsKey(baseHandle);
                }).ToList();

                int excludedCount = originalCount - resultPanels.Count;
                if (excludedCount > 0)
                {
                    // The count is only reported, not prompted, so excluded panels never reach the
                    // caller.
                    mWriter.WriteMessage($"\n{excludedCount} panel(s) already have strings and were excluded.");
                }
            }

            return resultPanels;

            } // end try
            finally
            {
                if (frozenPanels != null)
                    RestorePanelLayers(tr, frozenPanels);
            }
        }

        /// <summary>
        /// Detects and removes outlier panels whose dimensions differ significantly from the majority.
        /// Prompts the user with a dialog to either exclude outliers or proceed with all.
        /// </summary>
        /// <param name="panelList">The list of Panel objects from selection.</param>
        /// <returns>The filtered list (if user chose exclude), or the original list (if user chose proceed).</returns>
        private List<Panel> FilterPanelOutliers(List<Panel> panelList)
        {
            // Buckets are keyed by "short|long" in invariant culture, so a 1.0 by 1.7 panel and a
            // rotated 1.7 by 1.0 panel land in the same bucket.
            var sizeBuckets = new Dictionary<string, List<Panel>>();

            foreach (var panel in panelList)
            {
                // Panels without a definition join no bucket; they stay in the result when the
                // original list is returned but are lost if the user excludes outliers.
                if (panel.mPanelDef != null)
                {
                    double w = Math.Min(panel.mPanelDef.mWidth, panel.mPanelDef.mHeight);
                    double h = Math.Max(panel.mPanelDef.mWidth, panel.mPanelDef.mHeight);

                    string key = null;
                    foreach (var existingKey in sizeBuckets.Keys)
                    {
                        var parts = existingKey.Split('|');
                        double bw = double.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture);
                        double bh = double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
                        // A panel joins the first bucket whose key size is within 0.1 on both
                        // sides; the key is the first member's size, not an average, e.g. with
                        // bucket 1|1.7 a 1.05 by 1.75 panel joins it and a 1.12 by 1.7 panel
                        // starts a new one.
                        if (Math.Abs(w - bw) < 0.1 && Math.Abs(h - bh) < 0.1)
                        {
                            key = existingKey;
                            break;
                        }
                    }

                    if (key == null)
                    {
                        key = w.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + h.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        sizeBuckets[key] = new List<Panel>();
                    }
                    sizeBuckets[key].Add(panel);
                }
            }

            // With zero or one size bucket there is nothing to compare, so the list comes back
            // untouched and no dialog appears.
            if (sizeBuckets.Count <= 1)
                return panelList;

            List<Panel> largestGroup = null;
            string largestKey = null;
            foreach (var kvp in sizeBuckets)
            {
                // The strict comparison means that on a tie the bucket enumerated first stays the
                // majority.
                if (largestGroup == null || kvp.Value.Count > largestGroup.Count)
                {
                    largestGroup = kvp.Value;
                    largestKey = kvp.Key;
                }
            }

            var outliers = new List<Panel>();
            foreach (var kvp in sizeBuckets)
            {
                if (kvp.Key != largestKey)
                    outliers.AddRange(kvp.Value);
            }

            if (outliers.Count == 0)
                return panelList;

            var parts2 = largestKey.Split('|');
            // The majority size is shown to two decimals, e.g. key "1|1.7" appears as "1.00 x
            // 1.70".
            string sizeStr = $"{double.Parse(parts2[0], System.Globalization.CultureInfo.InvariantCulture):F2} x {double.Parse(parts2[1], System.Globalization.CultureInfo.InvariantCulture):F2}";

            var result = System.Windows.Forms.MessageBox.Show(
                $"{outliers.Count} of {panelList.Count} selected objects have different dimensions " +
                $"from the majority ({largestGroup.Count} panels at {sizeStr}).\n\n" +
                $"These may not be panels. Would you like to exclude them?\n\n" +
                $"Yes = exclude outliers, No = keep all, Cancel = abort selection",
                "Panel Size Mismatch Detected",
                System.Windows.Forms.MessageBoxButtons.YesNoCancel,
                System.Windows.Forms.MessageBoxIcon.Warning);

            // Yes returns only the majority bucket, Cancel returns an empty list that the caller
            // sees as nothing selected, and any other answer keeps every panel.
            if (result == System.Windows.Forms.DialogResult.Yes)
            {
                mWriter.WriteMessage($"\n{outliers.Count} outlier object(s) excluded.");
                return largestGroup;
            }
            else if (result == System.Windows.Forms.DialogResult.Cancel)
            {
                mWriter.WriteMessage($"\nSelection aborted.");
                return new List<Panel>();
            }

            return panelList;
        }

        /// <summary>
        /// Prompts the user to select a new panel layer via entity selection.
        /// </summary>
        private bool PromptForNewPanelLayer()
        {
            // The current layer, or "*" when unset, is shown as the default the user accepts by
            // pressing Enter.
            string currentLayer = mSettings.ModuleLayer;
            if (string.IsNullOrEmpty(currentLayer)) currentLayer = "*";

            var layerOptions = new EntityPickOptions();
            layerOptions.Message = $"\nSelect a panel/block on the desired layer or Enter to use [{currentLayer}]: ";
            layerOptions.RejectMessage = "\nInvalid selection";
            // Any entity type can be picked, since only its layer name is used.
            layerOptions.AllowedClasses.Add(new AllowedEntityClass(typeof(Entity), false));
            layerOptions.AllowNone = true;

            EntityPickResult layerPick = mPrompt.GetEntity(layerOptions);
            if (layerPick.Status == PromptResultStatus.OK)
            {
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    Entity ent = tr.GetObject(layerPick.ObjectId, OpenMode.ForRead) as Entity;
                    if (ent != null)
                    {
                        // Picking an entity stores its layer as the module layer and saves
                        // settings at once, so later runs of the command use it too.
                        mSettings.ModuleLayer = ent.Layer;
                        mSettings.Save();
                        mWriter.WriteMessage($"\nPanel layer set to: \"{ent.Layer}\"");
                        tr.Commit();
                        return true;
                    }
                    // The transaction is committed even when the pick was not an entity, and the
                    // method then falls through to return false.
                    tr.Commit();
                }
            }
            else if (layerPick.Status == PromptResultStatus.None)
            {
                // Pressing Enter keeps the saved setting but still returns true, so the caller
                // reruns selection with the same filter and this message shows it.
                string pattern = PanelLayerFilter.Pattern(mSettings.ModuleLayer, mDrawingProperties.Default.PanelLayerContains);
                mWriter.WriteMessage($"\nUsing panel layer filter: {PanelLayerFilter.Describe(pattern)}");
                return true;
            }

            // Cancelling the pick or any other status returns false, which callers treat as the
            // user giving up.
            return false;
        }
    }
}
