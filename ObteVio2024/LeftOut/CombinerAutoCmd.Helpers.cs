/*
 * Helpers for the combiner auto command that connect string cables, combiner blocks and panel
 * group data in the drawing. ApplyCombinerStringAssignment gives a combiner's color to a string's
 * polyline, endpoint blocks and tag, then rewrites the tag and cable XData and links the cable to
 * the combiner. EnsureStringAnnotationMetadata rebuilds endpoint boxes and tag text for strings
 * whose stored handles are missing or point at the polyline itself, and erases the old markers
 * only after the new ones exist. TrackPanelStringAssignment writes string numbers back into panel
 * group JSON and matrix panels, using lookups that BuildPanelAssignmentContext must build first.
 * The remaining methods read panel groups and turn them into placement inputs, either from real
 * in-block panels or from four corner panels on the outline bounding box. The helpers share the
 * instance's mDb, mDrawingProperties and mModuleScaleDU, and TryResolveEntity is the common
 * handle-to-entity lookup.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using FileIO;
using Leaf;
using ObteVio.Anchors;
using ObteVio.CombinerPlacement;
using ObteVio.Panels;
using ObteVio.UI.Combiner;
using ObteVio.UI.ModuleMatrix;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using static FileIO.AppSettings;
using ACmgd = global::Autodesk.AutoCAD;

namespace ObteVio
{
    public partial class CombinerAutoCmd : AcadCommandBase
    {
        // ── Helpers ───────────────────────────────────────────────────────────


        private int ResolveCombinerInputCount(Inverter combiner, CombinerPlacement.PlacedCombiner placed)
        {
            // The first positive source wins: the combiner's own BoxInputCount, then the placed
            // combiner's SKU count, then the saved CombinerBoxConnections setting. For example, a
            // combiner count of 0 with a SKU count of 12 returns 12 whatever the setting holds.
            // ApplyCombinerStringAssignment passes null for placed, so there only the combiner and
            // the setting decide.
            if (combiner != null && combiner.BoxInputCount > 0)
                return combiner.BoxInputCount;

            if (placed != null && placed.InputCountSku > 0)
                return placed.InputCountSku;

            if (ObteVio.Properties.Settings.Default.CombinerBoxConnections > 0)
                return ObteVio.Properties.Settings.Default.CombinerBoxConnections;

            // Last fallback: a null placed combiner, or a used count of zero or less, yields 1, so
            // callers never get a count below 1.
            return Math.Max(1, placed?.InputCountUsed ?? 1);
        }

        private void ApplyCombinerStringAssignment(
            Transaction tr,
            StringPlacement stringPlacement,
            CombinerStringAssignment assignment)
        {
            // All required inputs are checked before any drawing object is opened for write, so a
            // bad payload throws before anything changes.
            if (tr == null || stringPlacement == null || assignment?.Cable == null || assignment.Combiner == null)
                throw new System.Exception("Invalid combiner string assignment payload.");

            Cable cable = assignment.Cable;
            Inverter combiner = assignment.Combiner;
            ObteVio.CableData cableData = cable.mCableData;
            if (cableData == null)
                throw new System.Exception("String cable has no cable XData.");

            // The combiner is opened for write because its color is changed just below. The
            // as-cast turns any object that is not a block reference into the same "not found"
            // error.
            BlockReference combinerBlock = tr.GetObject(combiner.mId, OpenMode.ForWrite) as BlockReference;
            if (combinerBlock == null)
                throw new System.Exception("Combiner block was not found.");

            // This one resolved color is shared by the combiner block, the string polyline, both
            // endpoint blocks and the tag XData, so they all match.
            int colorIndex = ResolveCombinerColorIndex(combiner, combinerBlock);
            combinerBlock.ColorIndex = colorIndex;

            Polyline stringLine = tr.GetObject(cable.mPolylineObjectId, OpenMode.ForWrite) as Polyline;
            if (stringLine == null)
                throw new System.Exception("String polyline was not found.");

            // If the tag text cannot be resolved, stringTag stays null: the tag update below is
            // skipped and the cable XData keeps the stored text handle.
            TryResolveEntity<MText>(tr, cableData.mCircuitTextHandle, out _, out MText stringTag);

            // On a failed lookup the ids come back as ObjectId.Null, which ApplyEntityColor
            // ignores. The id is kept when only the BlockReference cast fails, so whatever entity
            // is at that handle still gets recolored.
            TryResolveEntity<BlockReference>(tr, cableData.mFromHandle, out ObjectId fromId, out BlockReference fromBlock);
            TryResolveEntity<BlockReference>(tr, cableData.mToHandle, out ObjectId toId, out BlockReference toBlock);
            ApplyEntityColor(tr, fromId, colorIndex);
            ApplyEntityColor(tr, toId, colorIndex);

            stringLine.ColorIndex = colorIndex;

            // The tag records a single output row, and its MPPT width is taken equal to the
            // combiner input count.
            int outputRow = 1;
            int combinerInputs = ResolveCombinerInputCount(combiner, null);
            int mpptWidth = combinerInputs;

            if (stringTag != null)
            {
                // The tag text itself is forced to color 7 (white), while the combiner color
                // travels in the tag XData as its last argument.
                stringTag.ColorIndex = 7;
                stringTag.Contents = assignment.FormattedTagText;
                TagXData tagXData = new TagXData(
                    outputRow,
                    combinerInputs,
                    assignment.StringNumber,
                    combiner.mNumber,
                    assignment.CircuitNumber.mpptLetter.ToString(),
                    mpptWidth,
                    assignment.TerminalNumber,
                    colorIndex);

                // XData is replaced only when TagXData reports itself valid; otherwise the tag
                // keeps whatever XData it already had.
                if (tagXData.mValid)
                    stringTag.XData = tagXData.BuildResultBuffer();
            }

            // The cable XData is rebuilt as a String cable with the new tag, keeping its endpoint
            // handles, panel count and panel handles. The text handle prefers the live tag's
            // handle over the stored one.
            CableXData cableXData = new CableXData(
                AppConstants.String,
                assignment.Tag,
                cableData.mFromHandle,
                cableData.mToHandle,
                stringTag != null
                    ? stringTag.Handle.ToString()
                    : cableData.mCircuitTextHandle,
                cableData.mNumPanels,
                cableData.mPanelHandles);

            // As with the tag, invalid XData is not written, so the polyline keeps its previous
            // XData.
            if (cableXData.mValid)
                stringLine.XData = cableXData.BuildResultBufferPanels();

            // The in-memory cable and combiner models are updated after the drawing edits, so a
            // throw earlier leaves them untouched.
            cable.mCableData.mCircuit = assignment.Tag;
            cable.mInverterNumber = combiner.mNumber;
            if (combiner.mStrings == null)
                combiner.mStrings = new List<ObteVio.Cable>();

            // The cable is matched by handle, ignoring case, so assigning the same cable to the
            // same combiner again does not add a duplicate.
            if (!combiner.mStrings.Any(c => c != null
                && string.Equals(c.mHandle, cable.mHandle, StringComparison.OrdinalIgnoreCase)))
            {
                combiner.mStrings.Add(cable);
            }
        }

        private int ResolveCombinerColorIndex(Inverter combiner, BlockReference combinerBlock)
        {
            // A null block gives 0, which takes the ByBlock branch below.
            int blockColor = combinerBlock?.ColorIndex ?? 0;

            // A ByBlock or white combiner leaves the logical string color undefined.
            // Give String-AC a deterministic per-L2 color family, but preserve an intentional block color.
            switch (blockColor)
            {
                // Example: with a family of 6 colors, combiner number 8 picks index 8 % 6 = 2, and
                // number -8 picks the same entry through Math.Abs. A family entry of zero or less
                // is replaced by color 1.
                case 0:
                case 7:
                    int[] family = ModuleVisualScale.DefaultStringColorFamily();
                    int resolved = family[Math.Abs(combiner?.mNumber ?? 0) % family.Length];
                    return resolved > 0 ? resolved : 1;

                default:
                    return blockColor;
            }
        }

        private void ApplyEntityColor(Transaction tr, ObjectId id, int colorIndex)
        {
            // A null transaction or an unresolved id is a silent no-op, so callers can pass failed
            // lookups straight in.
            if (tr == null || id == ObjectId.Null)
                return;

            // Objects that are not entities are skipped by the as-cast.
            Entity entity = tr.GetObject(id, OpenMode.ForWrite, false) as Entity;
            if (entity != null)
                entity.ColorIndex = colorIndex;
        }

        private bool TryResolveEntity<T>(Transaction tr, string handle, out ObjectId id, out T entity) where T : Entity
        {
            // The outputs are reset first so that every early return leaves ObjectId.Null and a
            // null entity.
            id = ObjectId.Null;
            entity = null;

            if (tr == null || string.IsNullOrWhiteSpace(handle))
                return false;

            try
            {
                // Handle lookup and opening can throw on bad or stale handles. Any exception here
                // is swallowed and reported as false. The entity is opened for write so callers
                // can recolor or erase it.
                id = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handle);
                if (id == ObjectId.Null)
                    return false;

                // When the handle resolves but the object is not a T, this returns false but keeps
                // the resolved id.
                entity = tr.GetObject(id, OpenMode.ForWrite, false) as T;
                return entity != null;
            }
            catch
            {
                id = ObjectId.Null;
                entity = null;
                return false;
            }
        }

        private bool NeedsStringAnnotationHydration(Transaction tr, ObteVio.CableData cableData)
        {
            if (tr == null || cableData == null)
                return false;

            // Imported strings can use the polyline's own handle for their from, to or text
            // handle. Any such match means real annotations never existed, so hydration is needed
            // at once.
            string skeletonMarkerHandle = cableData.mPolylineHandle ?? "";
            if (string.Equals(cableData.mFromHandle, skeletonMarkerHandle, StringComparison.OrdinalIgnoreCase)
                || string.Equals(cableData.mToHandle, skeletonMarkerHandle, StringComparison.OrdinalIgnoreCase)
                || string.Equals(cableData.mCircuitTextHandle, skeletonMarkerHandle, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // The && chain stops at the first failure, so once one handle does not resolve to its
            // expected type the remaining lookups are skipped. Hydration is needed if any of the
            // three is unusable.
            bool fromUsable = TryResolveEntity<BlockReference>(tr, cableData.mFromHandle, out _, out _);
            bool toUsable = fromUsable && TryResolveEntity<BlockReference>(tr, cableData.mToHandle, out _, out _);
            bool textUsable = toUsable && TryResolveEntity<MText>(tr, cableData.mCircuitTextHandle, out _, out _);

            return !(fromUsable && toUsable && textUsable);
        }

        private ObteVio.CableData EnsureStringAnnotationMetadata(
            Transaction tr,
            StringPlacement stringPlacement,
            Cable cable,
            Polyline polyline,
            string formattedTagText,
            int endpointColorIndex)
        {
            ObteVio.CableData cableData = cable?.mCableData;
            // When inputs are missing, the current cable data (possibly null) is returned
            // unchanged and nothing is created.
            if (tr == null || stringPlacement == null || cable == null || polyline == null || cableData == null)
                return cableData;

            // Strings whose endpoint boxes and tag already resolve are left as they are.
            if (!NeedsStringAnnotationHydration(tr, cableData))
                return cableData;

            // The layer and width come from the drawing defaults and overwrite whatever the
            // placement object held before annotations are created.
            stringPlacement.mStringLayer = mDrawingProperties.Default.StringLayer;
            stringPlacement.mStringWidth = mDrawingProperties.Default.StringWidth;

            // Hydrate imported/skeleton-era strings to the same visual vocabulary
            // used by newly placed strings: endpoint boxes plus tag text.
            stringPlacement.ApplyModuleScale(mModuleScaleDU);

            // The out handles name the newly created endpoint boxes and tag text, and they become
            // the cable's new metadata below.
            bool hydrated = stringPlacement.TryCreateStringAnnotations(
                tr,
                polyline,
                formattedTagText,
                endpointColorIndex,
                out string fromHandle,
                out string toHandle,
                out string textHandle);

            // If creation fails, nothing is erased and the old metadata is returned, so the string
            // keeps its previous markers.
            if (!hydrated)
                return cableData;

            // Old markers are erased only after the replacements exist. Old point markers, any
            // surviving endpoint boxes and the old tag text are erased; the polyline handle is excluded.
            EraseSkeletonEndpointMarker(tr, cableData.mFromHandle, cableData.mPolylineHandle);
            // Each erase helper skips the polyline handle. The marker pass removes only DBPoints,
            // while the stale passes remove BlockReferences or MText, so each old handle is erased
            // by whichever pass matches its type.
            EraseSkeletonEndpointMarker(tr, cableData.mToHandle, cableData.mPolylineHandle);
            EraseStaleStringAnnotation<BlockReference>(tr, cableData.mFromHandle, cableData.mPolylineHandle);
            EraseStaleStringAnnotation<BlockReference>(tr, cableData.mToHandle, cableData.mPolylineHandle);
            EraseStaleStringAnnotation<MText>(tr, cableData.mCircuitTextHandle, cableData.mPolylineHandle);

            // Type, circuit, polyline handle and panel count carry over; only the three annotation
            // handles are new.
            ObteVio.CableData updated = new ObteVio.CableData(
                cableData.mCableType,
                cableData.mCircuit,
                cableData.mPolylineHandle,
                fromHandle,
                toHandle,
                textHandle,
                cableData.mNumPanels);

            // A new list is built so the updated record does not share its panel handle list with
            // the old one. A null list becomes empty.
            updated.mPanelHandles = cableData.mPanelHandles == null
                ? new List<string>()
                : new List<string>(cableData.mPanelHandles);

            // The cable now holds the new record, so later calls such as
            // ApplyCombinerStringAssignment resolve the fresh handles.
            cable.mCableData = updated;
            return updated;
        }

        private void EraseStaleStringAnnotation<T>(Transaction tr, string handle, string polylineHandle) where T : Entity
        {
            // The polyline handle is never erased, even when it was stored as an annotation
            // handle.
            if (string.Equals(handle, polylineHandle, StringComparison.OrdinalIgnoreCase))
                return;

            // Null or blank handles, unresolvable handles and objects of another type all fail
            // TryResolveEntity and are left alone.
            if (TryResolveEntity<T>(tr, handle, out _, out T entity) && !entity.IsErased)
                entity.Erase();
        }

        /// <summary>
        /// Erase an imported string endpoint marker after proper
        /// endpoint boxes/text have been hydrated.
        /// </summary>
        private void EraseSkeletonEndpointMarker(
            Transaction tr,
            string handle,
            string polylineHandle)
        {
            if (tr == null || string.IsNullOrWhiteSpace(handle))
                return;

            // Never erase the string polyline itself when it stands in as the marker.
            if (string.Equals(handle, polylineHandle, StringComparison.OrdinalIgnoreCase))
                return;

            try
            {
                ObjectId markerId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handle);
                if (markerId == ObjectId.Null)
                    return;

                // Only DBPoint markers are erased; any other object found at the handle is left in
                // place.
                if (!(tr.GetObject(markerId, OpenMode.ForWrite, false) is DBPoint marker))
                    return;

                if (!marker.IsErased)
                    marker.Erase();
            }
            catch
            {
                // Best-effort cleanup only.
            }
        }

        // ── String assignment context ─────────────────────────────────────────

        private PanelAssignmentContext BuildPanelAssignmentContext(Transaction tr)
        {
            // Two lookups are built. One maps tracker and group handles to their panel group; the
            // other maps matrix panel ids to their group and panel JSON. For a duplicate key the
            // first group or panel seen keeps it.
            PanelAssignmentContext context = new PanelAssignmentContext();
            BranchCmd branchCmd = new BranchCmd(false);

            foreach (PanelGroupData panelGroupData in branchCmd.GetPanelGroupData(tr))
            {
                if (panelGroupData?.panelGroupJson == null)
                    continue;

                // An empty PanelAssignments map is created in place so that
                // TrackPanelStringAssignment can write into it without a null check.
                if (panelGroupData.panelGroupJson.PanelAssignments == null)
                    panelGroupData.panelGroupJson.PanelAssignments = new System.Collections.Generic.Dictionary<int, PanelStringAssignment>();

                // A group is registered under both its tracker handle and its own handle, so panel
                // ids rooted at either one find it.
                if (!string.IsNullOrWhiteSpace(panelGroupData.panelGroupJson.TrackerHandle)
                    && !context.GroupsByPanelRefRoot.ContainsKey(panelGroupData.panelGroupJson.TrackerHandle))
                    context.GroupsByPanelRefRoot[panelGroupData.panelGroupJson.TrackerHandle] = panelGroupData;

                if (!string.IsNullOrWhiteSpace(panelGroupData.handle)
                    && !context.GroupsByPanelRefRoot.ContainsKey(panelGroupData.handle))
                    context.GroupsByPanelRefRoot[panelGroupData.handle] = panelGroupData;

                // A group without matrix rows is still registered above; only its matrix panels
                // are skipped.
                if (panelGroupData.matrixJson?.Rows == null)
                    continue;

                foreach (PanelRowJson row in panelGroupData.matrixJson.Rows)
                {
                    if (row?.Panels == null)
                        continue;

                    foreach (PanelJson panelJson in row.Panels)
                    {
                        if (panelJson == null || string.IsNullOrWhiteSpace(panelJson.Id))
                            continue;

                        if (!context.MatrixPanelsByHandle.ContainsKey(panelJson.Id))
                            context.MatrixPanelsByHandle[panelJson.Id] = Tuple.Create(panelGroupData, panelJson);
                    }
                }
            }

            return context;
        }

        private void TrackPanelStringAssignment(
            PanelAssignmentContext context,
            Cable cable,
            int inverterNumber,
            int stringNumber)
        {
            // A cable with no panel handles changes nothing.
            System.Collections.Generic.List<string> panelHandles = cable?.mCableData?.mPanelHandles;
            if (context == null || panelHandles == null || panelHandles.Count == 0)
                return;

            foreach (string rawPanelHandle in panelHandles)
            {
                if (string.IsNullOrWhiteSpace(rawPanelHandle))
                    continue;

                // Handles are trimmed so stray spaces still match the id-keyed lookups.
                string panelHandle = rawPanelHandle.Trim();

                // Only ids that parse as panel references with a known root (tracker or group
                // handle) update that group's PanelAssignments, keyed by sub-index.
                if (PanelRef.TryParsePanelId(panelHandle, out string rootHandle, out int subIndex)
                    && context.GroupsByPanelRefRoot.TryGetValue(rootHandle, out PanelGroupData group))
                {
                    PanelStringAssignment existingAssignment = null;
                    group.panelGroupJson.PanelAssignments
                        ?.TryGetValue(subIndex, out existingAssignment);

                    // Preserve any user string-Seq label. Do not use Seq as a substitute
                    // for connected string counting; Seq gaps/invalid values are metadata.
                    int resolvedSeq = existingAssignment?.Seq ?? 0;

                    // A matrix panel's Seq, when present, replaces the Seq kept from the existing
                    // assignment.
                    if (context.MatrixPanelsByHandle.TryGetValue(panelHandle, out Tuple<PanelGroupData, PanelJson> matrixPanel)
                        && matrixPanel.Item2 != null)
                    {
                        resolvedSeq = matrixPanel.Item2.Seq;
                    }

                    // Any earlier assignment for this sub-index is overwritten, including a
                    // different L2 or string number.
                    group.panelGroupJson.PanelAssignments[subIndex] = new PanelStringAssignment
                    {
                        L2Number = inverterNumber,
                        StringNumber = stringNumber,
                        Seq = resolvedSeq
                    };

                    context.ChangedGroups.Add(group);
                }

                // This check is independent of the one above, so a handle that is both a panel
                // reference and a matrix panel id updates both the group's PanelAssignments and
                // the matrix panel's inverter and string input fields.
                if (context.MatrixPanelsByHandle.TryGetValue(panelHandle, out Tuple<PanelGroupData, PanelJson> panelEntry)
                    && panelEntry.Item2 != null)
                {
                    panelEntry.Item2.InverterId = inverterNumber;
                    panelEntry.Item2.StringInputNumber = stringNumber;
                    context.ChangedGroups.Add(panelEntry.Item1);
                }
            }
        }

        /// <summary>
        /// Read PanelGroupData from loaded drawing.
        /// If healPositions is true, also repairs the matrix panel positions.
        /// </summary>
        internal System.Collections.Generic.List<PanelGroupData> ReadAllPanelGroupData(bool healPositions = false)
        {
            BranchCmd branchCmd = new BranchCmd(false);

            // The work runs in its own transaction, committed below, so the position repairs are
            // saved.
            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                System.Collections.Generic.List<PanelGroupData> list = branchCmd.GetPanelGroupData(tr);

                if (healPositions && list != null)
                {
                    // One cache with case-insensitive keys is shared across all groups during
                    // healing.
                    System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, ObteVio.UI.ModuleMatrix.Rectangle>> healCache =
                        new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, ObteVio.UI.ModuleMatrix.Rectangle>>(StringComparer.OrdinalIgnoreCase);

                    foreach (PanelGroupData pgData in list)
                    {
                        if (pgData == null)
                            continue;

                        branchCmd.HealMatrixPositions(tr, pgData, healCache);
                    }
                }

                // Pre-warm the PG outline cache for the downstream placement passes.
                // Errors are non-fatal.
                if (list != null)
                {
                    // A failure here, including a null entry, is caught inside the loop, so one
                    // bad group does not stop the others.
                    foreach (PanelGroupData pgData in list)
                    {
                        try { pgData.GetPolylineOutlines(tr); }
                        catch { /* tolerate malformed PG; placement code already guards */ }
                    }
                }

                tr.Commit();

                // A null result from GetPanelGroupData becomes an empty list for callers.
                return list ?? new System.Collections.Generic.List<PanelGroupData>();
            }
        }

        internal System.Collections.Generic.List<ObteVio.CombinerPlacement.PanelGroupInputXY>
            BuildPanelGroupInputsWithCoordResolution(
                System.Collections.Generic.List<PanelGroupData> pgDataList,
                Autodesk.AutoCAD.DatabaseServices.Database db,
                Autodesk.AutoCAD.DatabaseServices.Transaction tr,
                out System.Collections.Generic.List<string> rejectionReasons)
        {
            // rejectionReasons gets a line for every group, including successes (in-block panel
            // count or outline bbox), so it works as a per-group trace and not only a list of
            // rejections.
            rejectionReasons = new System.Collections.Generic.List<string>();
            System.Collections.Generic.List<ObteVio.CombinerPlacement.PanelGroupInputXY> results =
                new System.Collections.Generic.List<ObteVio.CombinerPlacement.PanelGroupInputXY>();

            if (pgDataList == null)
                return results;

            for (int i = 0; i < pgDataList.Count; i++)
            {
                PanelGroupData pg = pgDataList[i];
                // The log label falls back to "idx" plus the list position, while the GroupId
                // below falls back to "pg" plus the same position.
                string pgHandle = (pg != null ? pg.handle : null) ?? ("idx" + i);
                if (pg == null)
                {
                    rejectionReasons.Add("[" + pgHandle + "] null PanelGroupData");
                    continue;
                }
                if (pg.panelGroupJson == null)
                {
                    rejectionReasons.Add("[" + pgHandle + "] panelGroupJson == null");
                    continue;
                }
                if (pg.panelDef == null)
                {
                    rejectionReasons.Add("[" + pgHandle + "] panelDef == null");
                    continue;
                }

                // A missing installation design counts as Ground when choosing the panel
                // definition's column and row dimensions.
                string mode = pg.panelGroupJson.InstallationDesign ?? AppConstants.Ground;
                double effectiveColW = pg.panelDef.ColumnDimension(mode);
                double effectiveRowH = pg.panelDef.RowDimension(mode);

                // ── 1) Migrated Surface/RPV path: enumerate actual in-block panel BRefs.
                //
                // It requires BRef access; if it fails we fall through to the
                // outline fallback below.
                if (pg.panelGroupJson.UsesInBlockPanelRefs
                    && !string.IsNullOrWhiteSpace(pg.panelGroupJson.TrackerHandle))
                {
                    try
                    {
                        ObjectId refId = AcadCommandBaseCore.GetObjectIdFromHandle(db, pg.panelGroupJson.TrackerHandle);
                        BlockReference wrapper = refId == ObjectId.Null
                            ? null
                            : tr.GetObject(refId, OpenMode.ForRead, false) as BlockReference;

                        // If enumeration fails or finds no panels without throwing, control falls
                        // through to the outline path with no log line for the in-block attempt.
                        if (wrapper != null
                            && PanelEnumerator.TryEnumeratePanels(wrapper, tr, out var enumResult)
                            && enumResult != null
                            && enumResult.Panels != null
                            && enumResult.Panels.Count > 0)
                        {
                            // Each size takes the first positive value: the enumerated size, then
                            // the JSON module size, then the panel definition's size for this
                            // mode.
                            double widthDU = enumResult.WidthAlongRow > 0
                                ? enumResult.WidthAlongRow
                                : pg.panelGroupJson.ModuleWidthAlongRow > 0
                                    ? pg.panelGroupJson.ModuleWidthAlongRow
                                    : effectiveColW;
                            double heightDU = enumResult.HeightAcrossRow > 0
                                ? enumResult.HeightAcrossRow
                                : pg.panelGroupJson.ModuleHeightAcrossRow > 0
                                    ? pg.panelGroupJson.ModuleHeightAcrossRow
                                    : effectiveRowH;
                            // Stored ModuleColumns wins over the enumerated count, which is
                            // clamped to at least 1.
                            int columnCount = pg.panelGroupJson.ModuleColumns > 0
                                ? pg.panelGroupJson.ModuleColumns
                                : Math.Max(1, enumResult.ColumnCount);

                            System.Collections.Generic.Dictionary<int, PanelStringAssignment> assignBySubIdx =
                                BuildPanelAssignmentsBySubIndex(pg);

                            System.Collections.Generic.List<ObteVio.CombinerPlacement.PanelInputXY> panelsFromParent =
                                new System.Collections.Generic.List<ObteVio.CombinerPlacement.PanelInputXY>(enumResult.Panels.Count);

                            // Row and column come from the enumeration position. For example, p =
                            // 7 with 5 columns gives row 1, column 2.
                            for (int p = 0; p < enumResult.Panels.Count; p++)
                            {
                                var pr = enumResult.Panels[p];
                                var subIndex = pr.SubIndex;

                                PanelStringAssignment asgn;
                                // A panel with no entry leaves asgn null, so its L2 and string
                                // numbers become 0.
                                assignBySubIdx.TryGetValue(subIndex, out asgn);

                                // The handle is built with FormatPanelId from the tracker handle
                                // and sub-index, the same form that TrackPanelStringAssignment
                                // parses back.
                                panelsFromParent.Add(new ObteVio.CombinerPlacement.PanelInputXY
                                {
                                    Handle = ObteVio.Panels.PanelRef.FormatPanelId(pg.panelGroupJson.TrackerHandle, subIndex),
                                    Center = new ObteVio.CombinerPlacement.XY(pr.WorldPosition.X, pr.WorldPosition.Y),
                                    WidthAlongRow = widthDU,
                                    HeightAcrossRow = heightDU,
                                    L2Number = (asgn != null && asgn.L2Number > 0) ? asgn.L2Number : 0,
                                    StringNumber = (asgn != null && asgn.StringNumber > 0) ? asgn.StringNumber : 0,
                                    RowIndex = columnCount > 0 ? (p / columnCount) : 0,
                                    ColIndex = columnCount > 0 ? (p % columnCount) : p
                                });
                            }

                            results.Add(new ObteVio.CombinerPlacement.PanelGroupInputXY
                            {
                                GroupId = string.IsNullOrEmpty(pg.handle) ? ("pg" + i) : pg.handle,
                                RowAngleRad = enumResult.RowAngleRad,
                                Panels = panelsFromParent
                            });

                            rejectionReasons.Add(
                                "[" + pgHandle + "] in-block panels=" + panelsFromParent.Count.ToString());
                            // A successful in-block group skips the outline fallback entirely.
                            continue;
                        }
                    }
                    catch (System.Exception refEx)
                    {
                        // The failure is logged and the same group then goes on to the outline
                        // approximation.
                        rejectionReasons.Add("[" + pgHandle + "] in-block panel resolution failed: " + refEx.Message);
                        // fall through to legacy outline approximation.
                    }
                }

                // ── 2) Non-migrated/fallback path: derive corner panels from outline bbox.

                double minX = double.MaxValue, minY = double.MaxValue;
                // Sentinel bounds: the first vertex read replaces them all, and the vertex count
                // shows whether any vertex was read.
                double maxX = double.MinValue, maxY = double.MinValue;
                int totalOutlineVerts = 0;

                // The bounding box uses vertex positions only, across all outline polylines
                // together.
                try
                {
                    System.Collections.Generic.List<Autodesk.AutoCAD.DatabaseServices.Polyline> outlines =
                        pg.GetPolylineOutlines(tr);

                    foreach (Autodesk.AutoCAD.DatabaseServices.Polyline pl in outlines)
                    {
                        for (int v = 0; v < pl.NumberOfVertices; v++)
                        {
                            Autodesk.AutoCAD.Geometry.Point2d pt = pl.GetPoint2dAt(v);
                            if (pt.X < minX) minX = pt.X;
                            if (pt.X > maxX) maxX = pt.X;
                            if (pt.Y < minY) minY = pt.Y;
                            if (pt.Y > maxY) maxY = pt.Y;
                            totalOutlineVerts++;
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    rejectionReasons.Add("[" + pgHandle + "] outline read failed: " + ex.Message);
                    // Unlike the in-block path, an outline read failure rejects the group.
                    continue;
                }

                // A group with no outline vertices is rejected rather than given a zero-size box.
                if (totalOutlineVerts == 0 || minX == double.MaxValue)
                {
                    rejectionReasons.Add("[" + pgHandle + "] no outline polylines found");
                    continue;
                }

                // Four synthetic panels mark the box corners with the mode's column and row sizes.
                // For example, a box from (0,0) to (100,40) gives corners at (0,0), (100,0),
                // (100,40) and (0,40).
                System.Collections.Generic.List<ObteVio.CombinerPlacement.PanelInputXY> synthPanels =
                    new System.Collections.Generic.List<ObteVio.CombinerPlacement.PanelInputXY>
                    {
                        MakeCornerPanel(pgHandle + ":SW", minX,  minY,  effectiveColW, effectiveRowH),
                        MakeCornerPanel(pgHandle + ":SE", maxX,  minY,  effectiveColW, effectiveRowH),
                        MakeCornerPanel(pgHandle + ":NE", maxX,  maxY,  effectiveColW, effectiveRowH),
                        MakeCornerPanel(pgHandle + ":NW", minX,  maxY,  effectiveColW, effectiveRowH),
                    };

                // The bbox is logged with coordinates rounded to whole units.
                rejectionReasons.Add(
                    "[" + pgHandle + "] outline bbox=" +
                    "(" + minX.ToString("F0") + "," + minY.ToString("F0") + ")" +
                    "..(" + maxX.ToString("F0") + "," + maxY.ToString("F0") + ")" +
                    " from " + totalOutlineVerts.ToString() + " outline vertices");

                // The row angle here comes from the stored group value rather than from
                // enumeration, and the group is flagged as synthesized from its outline.
                results.Add(new ObteVio.CombinerPlacement.PanelGroupInputXY
                {
                    GroupId = string.IsNullOrEmpty(pg.handle) ? ("pg" + i) : pg.handle,
                    RowAngleRad = pg.rowAngle,
                    Panels = synthPanels,
                    IsSynthesizedFromOutline = true
                });
            }

            return results;
        }

        /// <summary>
        /// Builds a lookup of per-panel string assignments for a PG, keyed by sub-index.
        /// </summary>
        private static System.Collections.Generic.Dictionary<int, PanelStringAssignment>
            BuildPanelAssignmentsBySubIndex(PanelGroupData pg)
        {
            System.Collections.Generic.Dictionary<int, PanelStringAssignment> map =
                new System.Collections.Generic.Dictionary<int, PanelStringAssignment>();

            if (pg == null)
                return map;

            // Seed with the persisted panelGroupJson.PanelAssignments; matrix panels
            // enumerated below override entries with the same sub-index.
            System.Collections.Generic.Dictionary<int, PanelStringAssignment> jsonAssignments = pg.panelGroupJson?.PanelAssignments;
            // Stored assignments are copied first, skipping null values. Matrix panels below then
            // overwrite any entry with the same sub-index.
            if (jsonAssignments != null)
            {
                foreach (System.Collections.Generic.KeyValuePair<int, PanelStringAssignment> kv in jsonAssignments)
                {
                    if (!map.ContainsKey(kv.Key) && kv.Value != null)
                        map.Add(kv.Key, kv.Value);
                }
            }

            if (pg.matrixJson?.Rows == null)
                return map;

            // Live-cell map for legacy Sequences-based numbering.
            System.Collections.Generic.Dictionary<int, int> seqToStringNumber =
                new System.Collections.Generic.Dictionary<int, int>();
            // Each Sequences entry is a run of Seq numbers belonging to string col + 1, numbered
            // cumulatively from 1. For example, [3, 0, 2] maps Seq 1 to 3 to string 1, skips the
            // zero-length run, and maps Seq 4 and 5 to string 3.
            if (pg.matrixJson.Sequences != null && pg.matrixJson.Sequences.Count > 0)
            {
                int cumulative = 1;
                for (int col = 0; col < pg.matrixJson.Sequences.Count; col++)
                {
                    int blockLen = pg.matrixJson.Sequences[col];
                    if (blockLen <= 0) continue;
                    for (int i = 0; i < blockLen; i++)
                        seqToStringNumber[cumulative++] = col + 1;
                }
            }

            foreach (PanelRowJson row in pg.matrixJson.Rows)
            {
                if (row?.Panels == null)
                    continue;

                foreach (PanelJson panel in row.Panels)
                {
                    // Only matrix panels with Code 1 take part.
                    if (panel == null || panel.Code != 1)
                        continue;

                    // The sub-index is parsed from the panel's own id; panels whose id is not a
                    // panel reference are skipped.
                    if (!PanelRef.TryParsePanelId(panel.Id, out string _, out int subIdx))
                        continue;

                    // An explicit StringInputNumber wins. Otherwise the Seq is looked up in the
                    // run map, and a Seq with no run leaves the number at 0.
                    int assignedStringNumber = panel.StringInputNumber > 0 ? panel.StringInputNumber : 0;
                    if (assignedStringNumber == 0 && panel.Seq > 0)
                        seqToStringNumber.TryGetValue(panel.Seq, out assignedStringNumber);

                    // This overwrites any seeded entry for the sub-index. A non-positive inverter
                    // id is stored as 0.
                    map[subIdx] = new PanelStringAssignment
                    {
                        L2Number = panel.InverterId > 0 ? panel.InverterId : 0,
                        StringNumber = assignedStringNumber,
                        Seq = panel.Seq
                    };
                }
            }

            return map;
        }

        internal System.Collections.Generic.List<ObteVio.CombinerPlacement.StringSummary> BuildStringSummariesFromCables(System.Collections.Generic.List<ObteVio.CombinerPlacement.L2Snapshot> l2Snapshots)
        {
            // This overload discards the dictionary that the two-argument overload returns through
            // its out parameter.
            System.Collections.Generic.Dictionary<int, ObteVio.Cable> _;
            return BuildStringSummariesFromCables(l2Snapshots, out _);
        }
    }
}
