/*
 * Picks and frames the jumper that links an existing panel group to newly added panels, and
 * rebuilds panel grids as rows of panel entries. Panel objects are built from drawing handles,
 * including outer:inner composite handles that point into a block definition.
 * GetAutoPanelSelection pairs the closest existing and new panels. GetUserPanelSelection walks the
 * user through highlighted origin and destination picks, zooming with ZoomToNewPanels between the
 * two. Both return an origin, a destination and a corner keyword such as TopRight.
 * BuildPanelGridRows sorts panels into rows and columns along the group's rotation, which
 * GetOriginalGroupAngle reads from the group matrix, and every database read uses the caller's
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Panel = ObteVio.Panels.Panel;

namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        #region Auto-Selection Methods

        /// <summary>
        /// Zooms to a specific Panel Group together with its added panels.
        /// </summary>
        private void ZoomToAddedPanels(Transaction tr, PanelGroupData pgdata, List<Panel> newPanels)
        {
            // Builds one box from the group outline and the new panel centres, pads it, and makes
            // it the current view. newPanels must hold at least one panel, because the first one
            // seeds the extents. An empty list throws at the indexer and is only reported by the
            // catch below, leaving the view unchanged.
            try
            {
                // The extents start at the first new panel, and each AddExtents or AddPoint call
                // widens them; a default Extents3d would hold the origin.
                Point3d first = newPanels[0].mCentrePt.as3d();
                Extents3d extents = new Extents3d(first, first);

                // Include the Panel Group outline bounds
                BlockReference pgBlock = tr.GetObject(pgdata.blockObjectId, OpenMode.ForRead) as BlockReference;
                // If the group block is missing or is not a BlockReference, the view is framed on
                // the new panels alone.
                if (pgBlock != null)
                {
                    extents.AddExtents(pgBlock.GeometricExtents);
                }

                // Add the new panels
                foreach (Panel p in newPanels)
                {
                    Point3d centre = p.mCentrePt.as3d();
                    // Only panel centres are added here, not panel outlines.
                    extents.AddPoint(centre);
                }

                // Add some padding
                Vector3d padding = (extents.MaxPoint - extents.MinPoint) * 0.1;
                // Padding is 10% of the box size on each side, per axis. A 200 by 100 box gets
                // (20, 10) added at both corners and becomes 240 by 120.
                extents.AddPoint(extents.MinPoint - padding);
                extents.AddPoint(extents.MaxPoint + padding);

                // Calculate view size
                double viewHeight = extents.MaxPoint.Y - extents.MinPoint.Y;
                double viewWidth = extents.MaxPoint.X - extents.MinPoint.X;

                // Minimum view size
                if (viewHeight < 50) viewHeight = 50;
                // The 50-unit floor keeps a zero-size or tiny box from producing a degenerate
                // view. Width and height are floored independently.
                if (viewWidth < 50) viewWidth = 50;

                // Position view centered on the extents
                ViewTableRecord view = mPrompt.GetCurrentView();
                // The view is centred on the padded box, which has the same centre as the unpadded
                // one because the padding is symmetric.
                view.CenterPoint = new Point2d(
                    (extents.MinPoint.X + extents.MaxPoint.X) / 2.0,
                    (extents.MinPoint.Y + extents.MaxPoint.Y) / 2.0);
                view.Height = viewHeight;
                view.Width = viewWidth;

                mPrompt.SetCurrentView(view);
                mWriter.WriteMessage($"\n\nZoomed to {pgdata.name} for panel selection");
            }
            catch (System.Exception ex)
            {
                // Any failure, including an empty panel list or a failed view update, is only sent
                // to telemetry. The method never rethrows, and the caller carries on with the
                // current view.
                Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.ZoomToAddedPanels");
            }
        }

        /// <summary>
        /// Zooms the view to show the new panels only (excludes original Panel Group).
        /// </summary>
        private void ZoomToNewPanels(List<Panel> newPanels)
        {
            // Frames the view the same way as ZoomToAddedPanels, but on the new panel centres only
            // and with twice the padding. Unlike that method, it returns quietly on a null or
            // empty list instead of throwing.
            try
            {
                if (newPanels == null || newPanels.Count == 0)
                    return;

                Point3d first = newPanels[0].mCentrePt.as3d();
                Extents3d extents = new Extents3d(first, first);

                // Add the new panels
                foreach (Panel p in newPanels)
                {
                    Point3d centre = p.mCentrePt.as3d();
                    extents.AddPoint(centre);
                }

                // Add some padding
                Vector3d padding = (extents.MaxPoint - extents.MinPoint) * 0.2;
                // With 20% per side, a 100 by 40 spread of centres grows to 140 by 56. A single
                // panel has zero size, gets zero padding, and falls to the 50 by 50 minimum
                // centred on it.
                extents.AddPoint(extents.MinPoint - padding);
                extents.AddPoint(extents.MaxPoint + padding);

                // Calculate view size
                double viewHeight = extents.MaxPoint.Y - extents.MinPoint.Y;
                double viewWidth = extents.MaxPoint.X - extents.MinPoint.X;

                // Minimum view size
                if (viewHeight < 50) viewHeight = 50;
                if (viewWidth < 50) viewWidth = 50;

                // Position view centered on the new panels
                ViewTableRecord view = mPrompt.GetCurrentView();
                view.CenterPoint = new Point2d(
                    (extents.MinPoint.X + extents.MaxPoint.X) / 2.0,
                    (extents.MinPoint.Y + extents.MaxPoint.Y) / 2.0);
                view.Height = viewHeight;
                view.Width = viewWidth;

                mPrompt.SetCurrentView(view);
                mWriter.WriteMessage($"\n\nZoomed to new panels for selection");
            }
            catch (System.Exception ex)
            {
                // Errors are logged to telemetry and swallowed, so the selection prompts that
                // follow still run.
                Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.ZoomToNewPanels");
            }
        }

        #endregion

        #region Matrix Rotation & Shift

        /// <summary>
        /// Returns a new matrix whose panel entries are turned half a turn: rows are taken last to
        /// first and each row is read right to left. So [[a,b,c],[d,e,f]] becomes
        /// [[f,e,d],[c,b,a]]. Dwgname, Modify and Sequences are assigned straight from the
        /// original, and rows of uneven length keep their own lengths.
        /// </summary>
        private MatrixJson RotateMatrix180(MatrixJson original)
        {
            MatrixJson rotated = new MatrixJson();
            rotated.Dwgname = original.Dwgname;
            rotated.Modify = original.Modify;
            rotated.Sequences = original.Sequences;

            // Reverse rows and within each row reverse panels
            for (int r = original.Rows.Count - 1; r >= 0; r--)
            {
                PanelRowJson newRow = new PanelRowJson();
                for (int c = original.Rows[r].Panels.Count - 1; c >= 0; c--)
                {
                    newRow.Panels.Add(original.Rows[r].Panels[c]);
                }
                rotated.Rows.Add(newRow);
            }
            return rotated;
        }

        /// <summary>
        /// Applies the same half-turn reordering as RotateMatrix180 to a bare row list. The input
        /// list itself is not modified.
        /// </summary>
        private List<PanelRowJson> RotateGridRows180(List<PanelRowJson> original)
        {
            List<PanelRowJson> rotated = new List<PanelRowJson>();
            for (int r = original.Count - 1; r >= 0; r--)
            {
                PanelRowJson newRow = new PanelRowJson();
                for (int c = original[r].Panels.Count - 1; c >= 0; c--)
                {
                    newRow.Panels.Add(original[r].Panels[c]);
                }
                rotated.Add(newRow);
            }
            return rotated;
        }

        /// <summary>
        /// Flips the grid top to bottom, so [[a,b,c],[d,e,f]] becomes [[d,e,f],[a,b,c]]. Applying
        /// it twice restores the original order.
        /// </summary>
        private List<PanelRowJson> MirrorGridRowsX(List<PanelRowJson> original)
        {
            // Mirror about the X axis: reverse the row order,
            // keeping the panel order within each row.
            List<PanelRowJson> mirrored = new List<PanelRowJson>();

            for (int r = original.Count - 1; r >= 0; r--)
            {
                PanelRowJson newRow = new PanelRowJson();
                for (int c = 0; c < original[r].Panels.Count; c++)
                {
                    newRow.Panels.Add(original[r].Panels[c]);
                }
                mirrored.Add(newRow);
            }

            return mirrored;
        }

        #endregion

        #region Panel Selection

        /// <summary>
        /// Resolves a grid member handle that may be a live panel or a composite key.
        /// For an <c>outer:inner</c> composite we look up the sub-block inside the outer
        /// panel's block definition and rebase its position through the outer
        /// panel's placement transform.
        /// Returns null when the handle cannot be resolved.
        /// </summary>
        private Panel ResolveCompositePanel(Transaction tr, string handle, PanelGroupData pgdata,
            Dictionary<string, Dictionary<string, Rectangle>> compositeRoots)
        {
            // First asks ResolveCompositePanelRectangle for a rectangle, passing the shared
            // compositeRoots dictionary through. Only when that yields null does it fall back to
            // opening the outer and inner entities directly.
            try
            {
                Rectangle r = ResolveCompositePanelRectangle(tr, handle, compositeRoots);
                Panel cp;
                if (r != null)
                {
                    // A rectangle result already carries its geometry, so no panel definition is
                    // passed here.
                    cp = new Panel(r, pgdata.panelGroupJson.InstallationDesign);
                }
                else
                {
                    string outerHandle;
                    string innerHandle;
                    // A handle that does not split into outer and inner parts cannot be resolved.
                    if (!HandleResolver.TrySplitComposite(handle, out outerHandle, out innerHandle))
                        return null;

                    ObjectId outerOid = HandleResolver.GetObjectIdFromHandle(mDb, outerHandle);
                    ObjectId inner1Oid = HandleResolver.GetObjectIdFromHandle(mDb, innerHandle);
                    if (outerOid.IsNull || inner1Oid.IsNull) return null;

                    Entity inner = tr.GetObject(inner1Oid, OpenMode.ForRead) as Entity;
                    BlockReference outer = tr.GetObject(outerOid, OpenMode.ForRead) as BlockReference;
                    // The inner entity must be owned by the block definition that the outer
                    // reference inserts. Otherwise the two handles are not a parent and child
                    // pair, and the composite is rejected.
                    if (inner == null || outer == null || inner.OwnerId != outer.BlockTableRecord)
                        return null;
                    cp = new Panel();
                    if (!cp.SetByEntity(inner, pgdata.panelDef, pgdata.panelGroupJson.InstallationDesign))
                        return null;
                    // The inner entity's centre is in block definition coordinates, and
                    // BlockTransform moves it into drawing space. The outer rotation is added so
                    // the angle is also in drawing terms.
                    cp.mCentrePt = cp.mCentrePt.as3d().TransformBy(outer.BlockTransform).as2d();
                    cp.mAngle = cp.mAngle + outer.Rotation;
                }
                // The composite handle is stored rather than the inner one, so the panel matches
                // composite entries in handle sets and grid ids.
                cp.mHandle = handle;
                return cp;
            }
            catch
            {
                // Any exception while resolving is treated the same as an unresolvable handle.
                return null;
            }
        }

        /// <summary>
        /// Automatically determines jumper origin and destination panels based on
        /// spatial proximity and generates a relationship string from the offset
        /// between their centre points.
        ///
        /// Auto logic:
        ///   1. Candidates are the new panels that are in the new grid (all new panels if none are).
        ///   2. Find the existing/new pair whose centres are closest together.
        ///   3. Origin = the existing panel of that pair.
        ///   4. Destination = the new panel of that pair.
        ///   5. Relationship computed from geometric offset between origin and destination centers.
        /// </summary>
        private (Panel originalJumper, Panel newJumper, string relationship) GetAutoPanelSelection(
            Transaction tr, PanelGroupData pgdata,
            HashSet<string> existingHandles, List<Panel> newPanels, HashSet<string> newGridIds)
        {
            // The editor is used only for the [AUTO] messages. The result is an all-null triple
            // whenever no pair can be chosen.
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

            // Build Panel objects from existing handles
            List<Panel> existingPanels = new List<Panel>();
            // The ignore-case dictionary is passed to every ResolveCompositePanel call in this
            // loop. Whatever ResolveCompositePanelRectangle keeps in it is therefore shared across
            // all composite handles.
            var compositeRoots = new Dictionary<string, Dictionary<string, Rectangle>>(System.StringComparer.OrdinalIgnoreCase);
            foreach (string handle in existingHandles)
            {
                try
                {
                    // Composite handles take the resolver path. Plain handles are opened directly
                    // and turned into panels with the group's panel definition.
                    if (HandleResolver.IsCompositeHandle(handle))
                    {
                        Panel cp = ResolveCompositePanel(tr, handle, pgdata, compositeRoots);
                        if (cp != null)
                            existingPanels.Add(cp);
                        continue;
                    }

                    ObjectId oid = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handle);
                    // Handles that no longer map to an object, or that map to a non-entity, are
                    // skipped.
                    if (oid == ObjectId.Null) continue;
                    Entity ent = tr.GetObject(oid, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;
                    Panel p = new Panel();
                    // A handle whose entity cannot become a panel, or whose lookup throws into the
                    // empty catch below, is dropped without a message.
                    if (p.SetByEntity(ent, pgdata.panelDef, pgdata.panelGroupJson.InstallationDesign))
                        existingPanels.Add(p);
                }
                catch { }
            }

            // If either list is empty, no pair can exist.
            if (existingPanels.Count == 0 || newPanels.Count == 0)
            {
                ed.WriteMessage("\n[AUTO] Cannot auto-select jumper panels: no existing or new panels loaded.");
                return (null, null, null);
            }

            // Filter new panels to only those in the new grid (ID-based newGridIds)
            List<Panel> gridNewPanels = newPanels.Where(p => newGridIds.Contains(p.mHandle)).ToList();
            // When none of the new panels' handles appear in newGridIds, all new panels are used
            // as candidates instead of returning nothing.
            if (gridNewPanels.Count == 0)
            {
                gridNewPanels = newPanels; // fallback: use all new panels
            }
            // The count message appears only when the filter actually removed some panels.
            if (gridNewPanels.Count < newPanels.Count)
            {
                ed.WriteMessage($"\n[AUTO] Jumper candidates: {gridNewPanels.Count} of {newPanels.Count} new panels are in the new grid");
            }

            // Find closest pair: nearest existing panel center to nearest grid new panel center
            Panel origin = null;
            Panel destination = null;
            // Every existing and candidate pair is compared, so the work grows with the product of
            // the two counts. On equal distances the first pair met keeps the slot, because the
            // test is strict. The order of existingPanels follows the HashSet's enumeration order.
            double bestDist = double.MaxValue;

            foreach (Panel existing in existingPanels)
            {
                foreach (Panel newP in gridNewPanels)
                {
                    double dx = existing.mCentrePt.X - newP.mCentrePt.X;
                    double dy = existing.mCentrePt.Y - newP.mCentrePt.Y;
                    double dist = Math.Sqrt(dx * dx + dy * dy);

                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        origin = existing;
                        destination = newP;
                    }
                }
            }

            // Both lists are non-empty by this point. This branch is only reached if no distance
            // compares below double.MaxValue, as with a NaN or infinite centre coordinate.
            if (origin == null || destination == null)
            {
                return (null, null, null);
            }

            // Compute relationship string from geometric offset
            double offsetX = destination.mCentrePt.X - origin.mCentrePt.X;
            double offsetY = destination.mCentrePt.Y - origin.mCentrePt.Y;

            // Zero offsets count as Top and Right. For example, origin centre (0, 0) and
            // destination (10, -5) give offsetY -5 and offsetX 10, so the relationship is
            // BottomRight. The strings match the keywords that the manual prompt offers.
            string vert = offsetY >= 0 ? "Top" : "Bottom";
            string horiz = offsetX >= 0 ? "Right" : "Left";
            string relationship = vert + horiz;

            ed.WriteMessage($"\n[AUTO] Jumper auto-selected: origin={origin.mHandle}, dest={destination.mHandle}");
            ed.WriteMessage($"\n[AUTO] Distance={bestDist:F1} units, relationship={relationship}");

            return (origin, destination, relationship);
        }

        private (Panel origin, Panel destination, string relationship) GetUserPanelSelection(
            Transaction tr, PanelGroupData pgdata, HashSet<string> existingHandles, List<Panel> newPanels)
        {
            // Runs three prompts in order: origin among the group's existing panels, destination
            // among the new panels, then the corner relationship. Each cancel goes through
            // ConfirmJumperCancel. Yes returns an all-null triple, and No repeats the same prompt.
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

            // Track highlighted entities
            List<Entity> highlightedEntities = new List<Entity>();

            // Every highlighted entity is recorded in highlightedEntities. The finally block can
            // then undo the highlights on any exit, including an early return or an exception.
            try
            {
                // Highlight ORIGINAL panel group block and its panels
                ed.WriteMessage("\n\n>>> ORIGINAL GROUP panels are now HIGHLIGHTED <<<");
                BlockReference blockRef = tr.GetObject(pgdata.blockObjectId, OpenMode.ForRead) as BlockReference;
                if (blockRef != null)
                {
                    blockRef.Highlight();
                    highlightedEntities.Add(blockRef);
                }

                // Existing handles are highlighted one by one, and a handle that fails to resolve
                // or open is skipped.
                foreach (string handle in existingHandles)
                {
                    try
                    {
                        ObjectId oid = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handle);
                        if (oid != ObjectId.Null)
                        {
                            Entity ent = tr.GetObject(oid, OpenMode.ForRead) as Entity;
                            if (ent != null)
                            {
                                ent.Highlight();
                                highlightedEntities.Add(ent);
                            }
                        }
                    }
                    catch { }
                }

                // UpdateScreen makes the highlighting visible before the pick prompt waits for
                // input.
                mPrompt.UpdateScreen();

                // Step 1: Ask for ORIGIN
                Panel origin = null;
                bool originSelected = false;

                while (!originSelected)
                {
                    EntityPickOptions originPickOpts = new EntityPickOptions { Message = "\nSelect jumper ORIGIN from HIGHLIGHTED panels in " + pgdata.name + ": " };
                    originPickOpts.RejectMessage = "\nMust select a panel (BlockReference or Polyline)";
                    originPickOpts.AllowedClasses.Add(new AllowedEntityClass(typeof(BlockReference), exactMatch: false));
                    originPickOpts.AllowedClasses.Add(new AllowedEntityClass(typeof(Polyline), exactMatch: false));
                    // AllowNone lets Enter return None, which is handled the same way as Cancel.
                    originPickOpts.AllowNone = true;

                    EntityPickResult result = mPrompt.GetEntity(originPickOpts);
                    if (result.Status == PromptResultStatus.Cancel || result.Status == PromptResultStatus.None)
                    {
                        if (!ConfirmJumperCancel())
                            continue;
                        return (null, null, null);
                    }

                    // Any other status falls through, and the loop prompts again.
                    if (result.Status == PromptResultStatus.OK)
                    {
                        Entity selectedEnt = tr.GetObject(result.ObjectId, OpenMode.ForRead) as Entity;
                        // The handle is uppercased before the lookup, so existingHandles must hold
                        // the handle in that form for a pick to match.
                        string selectedHandle = selectedEnt.Handle.ToString().ToUpper();

                        // Reject Panel Group block reference
                        BlockReference selBlock = selectedEnt as BlockReference;
                        // The group outline is an anonymous block whose name starts with *U and
                        // whose extension dictionary has a LEAF-PANELGROUP entry. It is a
                        // BlockReference too, so it passes the pick filter and has to be turned
                        // away here.
                        if (selBlock != null && selBlock.Name.StartsWith("*U") && selBlock.ExtensionDictionary != ObjectId.Null)
                        {
                            DBDictionary ext = tr.GetObject(selBlock.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
                            if (ext.Contains("LEAF-PANELGROUP"))
                            {
                                ed.WriteMessage("\nThat's a Panel Group outline, not a panel. Please select an individual panel.");
                                continue;
                            }
                        }

                        // Only members of the original group count. Other entities are rejected
                        // with a message, and the prompt repeats.
                        if (!existingHandles.Contains(selectedHandle))
                        {
                            ed.WriteMessage("\nSelected panel is NOT in the highlighted group. Please select a HIGHLIGHTED panel.");
                            continue;
                        }

                        // Create Panel object from entity
                        origin = new Panel();
                        // The origin is built fresh from the picked entity. A failed conversion
                        // clears it and asks again.
                        if (!origin.SetByEntity(selectedEnt, pgdata.panelDef, pgdata.panelGroupJson.InstallationDesign))
                        {
                            ed.WriteMessage("\nFailed to create panel from selected entity. Please try again.");
                            origin = null;
                            continue;
                        }

                        originSelected = true;
                    }
                }

                // Unhighlight existing panels, highlight new panels
                foreach (Entity ent in highlightedEntities)
                    ent.Unhighlight();
                // After the origin is fixed, the list is emptied so the finally block does not
                // unhighlight these entities a second time.
                highlightedEntities.Clear();

                ed.WriteMessage("\n\n>>> NEW PANELS are now HIGHLIGHTED <<<");
                // New panels are found by their stored handles. Ones whose handle no longer
                // resolves are simply not highlighted.
                foreach (Panel p in newPanels)
                {
                    try
                    {
                        ObjectId oid = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, p.mHandle);
                        if (oid != ObjectId.Null)
                        {
                            Entity ent = tr.GetObject(oid, OpenMode.ForRead) as Entity;
                            if (ent != null)
                            {
                                ent.Highlight();
                                highlightedEntities.Add(ent);
                            }
                        }
                    }
                    catch { }
                }
                // The screen is refreshed, then the view is framed on the new panels so the
                // destination pick can reach all of them.
                mPrompt.UpdateScreen();

                // Zoom to new panels
                ZoomToNewPanels(newPanels);

                // Step 2: Ask for DESTINATION
                Panel destination = null;
                bool destSelected = false;

                while (!destSelected)
                {
                    EntityPickOptions destPickOpts = new EntityPickOptions { Message = "\nSelect jumper DESTINATION from HIGHLIGHTED new panels: " };
                    destPickOpts.RejectMessage = "\nMust select a panel (BlockReference or Polyline)";
                    destPickOpts.AllowedClasses.Add(new AllowedEntityClass(typeof(BlockReference), exactMatch: false));
                    destPickOpts.AllowedClasses.Add(new AllowedEntityClass(typeof(Polyline), exactMatch: false));
                    destPickOpts.AllowNone = true;

                    EntityPickResult result = mPrompt.GetEntity(destPickOpts);
                    if (result.Status == PromptResultStatus.Cancel || result.Status == PromptResultStatus.None)
                    {
                        if (!ConfirmJumperCancel())
                            continue;
                        return (null, null, null);
                    }

                    if (result.Status == PromptResultStatus.OK)
                    {
                        Entity selectedEnt = tr.GetObject(result.ObjectId, OpenMode.ForRead) as Entity;
                        string selectedHandle = selectedEnt.Handle.ToString().ToUpper();

                        // Reject Panel Group block reference
                        BlockReference selBlock = selectedEnt as BlockReference;
                        if (selBlock != null && selBlock.Name.StartsWith("*U") && selBlock.ExtensionDictionary != ObjectId.Null)
                        {
                            DBDictionary ext = tr.GetObject(selBlock.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
                            if (ext.Contains("LEAF-PANELGROUP"))
                            {
                                ed.WriteMessage("\nThat's a Panel Group outline, not a panel. Please select an individual panel.");
                                continue;
                            }
                        }

                        // The destination is matched case-insensitively against the handles of the
                        // Panel objects already built for the new panels. That existing object is
                        // returned rather than a new one.
                        destination = newPanels.FirstOrDefault(p => p.mHandle.Equals(selectedHandle, StringComparison.OrdinalIgnoreCase));
                        if (destination == null)
                        {
                            ed.WriteMessage("\nSelected panel is NOT in the highlighted new panels. Please select a HIGHLIGHTED panel.");
                            continue;
                        }

                        destSelected = true;
                    }
                }

                // Unhighlight all
                foreach (Entity ent in highlightedEntities)
                    ent.Unhighlight();
                highlightedEntities.Clear();
                // Highlights are cleared before the keyword prompt, since no more picks follow.
                mPrompt.UpdateScreen();

                // Step 3: Ask for relationship
                KeywordPromptResult kwpr;
                while (true)
                {
                    KeywordPromptOptions kwpts = new KeywordPromptOptions { Message = $"\nWhere are the new panels relative to the old panels? "};
                    kwpts.Keywords.Add("TopLeft");
                    kwpts.Keywords.Add("TopRight");
                    kwpts.Keywords.Add("BottomLeft");
                    kwpts.Keywords.Add("BottomRight");
                    kwpts.DefaultKeyword = "TopLeft";
                    kwpts.AllowNone = true;

                    kwpr = mPrompt.GetKeywords(kwpts);
                    // Any status other than OK goes to the cancel confirmation.
                    if (kwpr.Status != PromptResultStatus.OK)
                    {
                        if (!ConfirmJumperCancel())
                            continue;
                        return (null, null, null);
                    }
                    break;
                }

                // The relationship is the chosen keyword exactly as returned.
                string relationship = kwpr.StringResult;
                ed.WriteMessage($"\nPlacing new panels at {relationship} of the selected existing panel");

                return (origin, destination, relationship);
            }
            finally
            {
                // Always unhighlight
                foreach (Entity ent in highlightedEntities)
                {
                    // Unhighlight errors are ignored, so one failing entity does not stop the
                    // others from being cleared.
                    try { ent.Unhighlight(); }
                    catch { }
                }
                // On a normal return the list is already empty, and this only refreshes the
                // screen.
                mPrompt.UpdateScreen();
            }
        }

        /// <summary>
        /// Asks in a modal Windows Forms box whether to go on without a jumper. True (Yes) tells
        /// the caller to return nulls, and false (No) sends it back to the same prompt.
        /// </summary>
        private bool ConfirmJumperCancel()
        {
            string msg = "The array will still be sent for stringing, but without the jumper location specified, the solution may contain errors.\n\n" +
                         "Branch will attempt to place the added based on their spatial coordinates, which may result in no solution or added panels being excluded.\n\n" +
                         "Click Yes to continue without defining a jumper, or No to go back and define one.";
            var result = System.Windows.Forms.MessageBox.Show(msg, "Cancel Jumper Selection?",
                System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning);
            return result == System.Windows.Forms.DialogResult.Yes;
        }

        #endregion

        #region Row/Column Index Builder

        /// <summary>
        /// Gets the panel rotation angle from the ORIGINAL group panels (the ones being branched from).
        /// Finds any panel in the Panel Group matrix and reads its current rotation angle.
        /// </summary>
        private double GetOriginalGroupAngle(Transaction tr, PanelGroupData pgdata)
        {
            // Scans the matrix row by row and returns the angle of the first filled cell (Code 1
            // with an Id) whose handle becomes a panel. Failures on a cell are ignored, and the
            // scan moves on.
            if (pgdata.matrixJson != null && pgdata.matrixJson.Rows.Count > 0)
            {
                foreach (var row in pgdata.matrixJson.Rows)
                {
                    foreach (var p in row.Panels)
                    {
                        if (p.Code == 1 && !string.IsNullOrEmpty(p.Id))
                        {
                            try
                            {
                                ObjectId oid = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, p.Id);
                                if (oid != ObjectId.Null)
                                {
                                    Entity ent = tr.GetObject(oid, OpenMode.ForRead) as Entity;
                                    Panel tempP = new Panel();
                                    if (tempP.SetByEntity(ent, pgdata.panelDef, pgdata.panelGroupJson.InstallationDesign))
                                    {
                                        return tempP.mAngle;
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            // No matrix, no rows or no resolvable panel yields 0, which means an unrotated grid.
            return 0.0;
        }

        private List<PanelRowJson> BuildPanelGridRows(List<Panel> panels, double rowAngle)
        {
            // Rows and columns come from each panel's signed distance to two axes through the
            // centre of the panel spread. One axis runs along rowAngle and the other at right
            // angles to it. Panels whose distances fall together within the alignment tolerance
            // share a row or column index.
            if (panels.Count == 0)
                return new List<PanelRowJson>();

            // Step 1: Build coordinate system axes using the panel's rotation angle
            // Calculate origin as the midpoint of all panels
            double minX = panels.Min(p => p.mCentrePt.X);
            double maxX = panels.Max(p => p.mCentrePt.X);
            double minY = panels.Min(p => p.mCentrePt.Y);
            double maxY = panels.Max(p => p.mCentrePt.Y);
            // The origin is the centre of the bounding box of panel centres, not their average.
            // Centres at x 0, 10 and 100 give an origin x of 50.
            Point2d origin = new Point2d((minX + maxX) / 2, (minY + maxY) / 2);

            // Use the bounding box diagonal as the axis length
            Point2d bbmin = new Point2d(minX, minY);
            // Every centre lies within half the diagonal of the origin, and each axis segment
            // reaches a full diagonal both ways. The foot of each panel's perpendicular therefore
            // falls inside the segment, so the distance to the segment equals the distance to the
            // infinite axis line.
            double maxDist = bbmin.GetDistanceTo(new Point2d(maxX, maxY));

            // Calculate the endpoints of the left and right side of the x axis
            Point2d x1 = origin.Polar(rowAngle + Math.PI, maxDist);
            Point2d x2 = origin.Polar(rowAngle, maxDist);

            // Calculate the endpoints of the top and bottom sides of the y axis
            Point2d y1 = origin.Polar(rowAngle - Math.PI / 2, maxDist);
            // The second axis is turned a quarter turn from the rows. With rowAngle 0, the first
            // runs along X and this one along Y.
            Point2d y2 = origin.Polar(rowAngle + Math.PI / 2, maxDist);

            // Step 2: Geometry: Calculate signed distance from panel center to each axis
            LineSegment2d xAxis = new LineSegment2d(x1, x2);
            LineSegment2d yAxis = new LineSegment2d(y1, y2);

            var tol = mDrawingProperties.Default.AlignmentTolerance;
            mWriter.WriteMessage($"\n=== Panel physical positions (angle={DoubleExtensions.RtoD(rowAngle):0.0}°) ===");

            foreach (Panel p in panels)
            {
                mWriter.WriteMessage($"\n  {p.mHandle}: Centre=({p.mCentrePt.X:0.00}, {p.mCentrePt.Y:0.00})");
                // FindSide gives each distance a sign, so panels on opposite sides of an axis get
                // opposite values. The distance to the second axis is also negated, which reverses
                // its sign convention.
                p.mDistanceToXaxis = xAxis.GetDistanceTo(p.mCentrePt) * p.mCentrePt.FindSide(xAxis);
                p.mDistanceToYaxis = yAxis.GetDistanceTo(p.mCentrePt) * p.mCentrePt.FindSide(yAxis) * -1;
                mWriter.WriteMessage($"\n  {p.mHandle}: DistToX={p.mDistanceToXaxis:0.00}, DistToY={p.mDistanceToYaxis:0.00}");
            }

            // Step 3: Bucket panels by rounded distance into sorted unique lists
            BranchCmdCore.BucketPanelsByDistance(panels, p => p.mDistanceToXaxis, tol, out var rowGroups, out var sortedXValues);
            // BranchCmdCore buckets each distance list using the drawing's AlignmentTolerance and
            // returns the sorted bucket values. Their counts set the grid size.
            BranchCmdCore.BucketPanelsByDistance(panels, p => p.mDistanceToYaxis, tol, out var colGroups, out var sortedYValues);

            int rows = sortedXValues.Count;
            int cols = sortedYValues.Count;

            // Step 4: Build index maps for all panels at once
            var xIndexMap = BranchCmdCore.BuildHandleToIndexMap(sortedXValues, rowGroups);
            // The maps give each panel handle a row index from the first bucketing and a column
            // index from the second.
            var yIndexMap = BranchCmdCore.BuildHandleToIndexMap(sortedYValues, colGroups);

            // Step 5: Build grid using the precomputed indices
            Panel[,] grid = new Panel[rows, cols];

            // Diagnostic: show computed grid bounds
            mWriter.WriteMessage($"\n=== Grid dimensions: {rows} rows x {cols} cols ===");
            mWriter.WriteMessage($"\nSorted X distances (for rows): {string.Join(", ", sortedXValues.Select(x => x.ToString("0.00")))}");
            mWriter.WriteMessage($"\nSorted Y distances (for cols): {string.Join(", ", sortedYValues.Select(y => y.ToString("0.00")))}");

            // Place panels into grid using the precomputed indices
            foreach (Panel panel in panels)
            {
                // A panel is placed only if its handle is in both maps. When two panels land on
                // the same cell, the first in list order keeps it. The later one gets no indices
                // from this call and does not appear in the output.
                if (xIndexMap.TryGetValue(panel.mHandle, out int rowIdx) &&
                    yIndexMap.TryGetValue(panel.mHandle, out int colIdx))
                {
                    if (grid[rowIdx, colIdx] == null)
                    {
                        grid[rowIdx, colIdx] = panel;
                        panel.mRowIndex = rowIdx;
                        panel.mColIndex = colIdx;
                        mWriter.WriteMessage($"\n  {panel.mHandle} -> [{rowIdx},{colIdx}]");
                    }
                }
            }

            // Convert grid to PanelRowJson format
            var gridRows = new List<PanelRowJson>();
            for (int r = 0; r < rows; r++)
            {
                var row = new PanelRowJson();
                for (int c = 0; c < cols; c++)
                {
                    var panel = grid[r, c];
                    // Empty cells are written as Code 0 with an empty Id, so every output row has
                    // the same number of entries. Seq is always 0 here.
                    row.Panels.Add(new PanelJson
                    {
                        Code = panel != null ? 1 : 0,
                        Id = panel != null ? panel.mHandle : "",
                        Seq = 0
                    });
                }
                gridRows.Add(row);
            }

            return gridRows;
        }

        /// <summary>
        /// Turns a jumper panel into its composite handle. An already composite handle is returned
        /// unchanged. Otherwise the source handles are searched for composites whose outer part
        /// equals the panel handle, ignoring case.
        /// </summary>
        private static string GetCompositeJumperHandle(Panel panel, IEnumerable<string> sourceHandles)
        {
            if (HandleResolver.IsCompositeHandle(panel.mHandle))
                return panel.mHandle;

            string composite = null;
            foreach (string source in sourceHandles)
            {
                string outer, inner;
                if (!HandleResolver.TrySplitComposite(source, out outer, out inner))
                    continue;
                if (!string.Equals(outer, panel.mHandle, System.StringComparison.OrdinalIgnoreCase))
                    continue;

                // The candidate is rebuilt from the split parts, joined with a colon.
                string candidate = outer + ":" + inner;
                // Two different composites under the same outer handle make the choice ambiguous,
                // so null is returned, while repeats of the same one are accepted. For a panel 1A,
                // sources 1A:2B and 1A:2B give 1A:2B, while 1A:2B and 1A:3C give null.
                if (composite != null &&
                    !string.Equals(composite, candidate, System.StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                composite = candidate;
            }
            // Null is also returned when no source composite has this panel as its outer part.
            return composite;
        }

        #endregion
    }
}
