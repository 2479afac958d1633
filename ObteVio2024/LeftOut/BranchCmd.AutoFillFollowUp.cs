/*
 * Rebuilds panel-group blocks from stored group data, sends group geometry to cloud string
 * services, seeds a pre-solve cache, and reverts or deletes auto-fill results.
 * RebuildPanelGroupBlockFromPgd turns stored panel handles back into Panel objects, regenerates
 * the matrix, replaces the group block and saves the data. RevertLastAutoFill restores JSON from
 * _lastAutoFillSnapshot inside one transaction, then rebuilds each restored group after commit.
 * KickOffSnakeWalk posts to the snake-walker service on a background task and sends the answer
 * back through the dispatcher captured on the calling thread; DrawSnakeWalkResult draws such a
 * response in its own transaction. KickOffPreSolve clears and reseeds _preSolvedCache, and revert
 * and delete clear both that cache and the snapshot.
 */
namespace ObteVio
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Test1.DesignMath;
    using Autodesk.AutoCAD.Colors;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Geometry;
    using Autodesk.Windows;
    using Newtonsoft.Json;
    using autocad = Autodesk.AutoCAD.DatabaseServices;
    using autocad_layer = Autodesk.AutoCAD.DatabaseServices;

    public partial class BranchCmd : AcadCommandBase
    {
        /// <summary>
        /// Resolves each handle in the group's PanelHandlesList to a Panel and builds a new
        /// PanelGroup from them. It rewrites the matrix and the string modify values, creates a
        /// replacement block that keeps the old position, color, layer and attribute, erases the
        /// old block and saves the group data. It returns false when no panel resolves, when the
        /// stored block is not a BlockReference, or when block creation returns ObjectId.Null. With
        /// merge set, an unresolved handle or a regenerated matrix whose Code 1 count differs
        /// throws InvalidOperationException, and the data is saved in the caller's transaction
        /// under the new handle.
        /// </summary>
        private bool RebuildPanelGroupBlockFromPgd(Transaction tr, PanelGroupData pgd, int panelsPerString, bool merge = false)
        {
            List<Panel> panelsInGroup = new List<Panel>();
            Dictionary<string, PanelJson> panelJsonLookup = new Dictionary<string, PanelJson>(StringComparer.OrdinalIgnoreCase);

            if (pgd.matrixJson?.Rows != null)
            {
                foreach (PanelRowJson rowJson in pgd.matrixJson.Rows)
                    foreach (PanelJson pj in rowJson.Panels)
                        if (!string.IsNullOrEmpty(pj.Id) && pj.Code == 1)
                            panelJsonLookup[pj.Id] = pj;
            }

            foreach (string handle in pgd.panelGroupJson.PanelHandlesList)
            {
                // A handle containing a colon names a rectangle inside a parent block. The root
                // handle finds the block, its rectangles are extracted, and the one whose mHandle
                // matches the full handle, ignoring case, becomes the panel. A handle that matches
                // no block or no rectangle adds nothing.
                if (handle.Contains(":"))
                {
                    string rootHandle = HandleResolver.GetRootHandle(handle);
                    ObjectId blockId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, rootHandle);
                    if (blockId == ObjectId.Null) continue;
                        if (!(tr.GetObject(blockId, OpenMode.ForRead) is BlockReference parentBlock)) continue;
                    {
                        List<Rectangle> allRects = ExtractRectanglesFromBlock(tr, parentBlock, parentBlock.Handle.ToString());
                        foreach (Rectangle rect in allRects)
                        {
                            if (rect.mHandle != null && rect.mHandle.Equals(handle, StringComparison.OrdinalIgnoreCase))
                            {
                                Panel panel = new Panel(rect, pgd.panelGroupJson.InstallationDesign);
                                // The definition is built from the rectangle itself rather than
                                // from pgd.panelDef, then flagged as array-derived and sized
                                // before the panel joins the group.
                                panel.mPanelDef = AcadCommandBaseCore.PanelRectangleDefinition(rect, pgd.panelGroupJson.InstallationDesign);
                                panel.mPanelDef.mIsFromArray = true;
                                panel.mPanelDef.SetSize();
                                panelsInGroup.Add(panel);
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // A plain handle names a standalone entity. A BlockReference is built with the
                    // group's panelDef, a Polyline also takes the installation design, and any
                    // other entity type is skipped.
                    ObjectId panelId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handle);
                    if (panelId == ObjectId.Null) continue;
                    BlockReference panelBlock = tr.GetObject(panelId, OpenMode.ForRead) as BlockReference;
                    autocad_layer.Polyline polylinePanel = tr.GetObject(panelId, OpenMode.ForRead) as autocad_layer.Polyline;
                    Panel panel = null;
                    if (panelBlock != null)
                        panel = new Panel(panelBlock, pgd.panelDef);
                    else if (polylinePanel != null)
                        panel = new Panel(polylinePanel, pgd.panelDef, pgd.panelGroupJson.InstallationDesign);
                    if (panel != null) panelsInGroup.Add(panel);
                }
            }

            if (panelsInGroup.Count == 0)
                return false;
            // In merge mode every stored handle must resolve: 12 handles with 11 resolved panels
            // throws instead of quietly shrinking the group.
            if (merge && panelsInGroup.Count != pgd.panelGroupJson.PanelHandlesList.Count)
                throw new InvalidOperationException("Panel group merge could not resolve every panel.");

            BlockReference existingBlockRef = tr.GetObject(pgd.blockObjectId, OpenMode.ForRead) as BlockReference;
            if (existingBlockRef == null) return false;

            mWriter.WriteMessage(string.Format("\n  Rebuilding {0} ({1} panels)...", pgd.name, panelsInGroup.Count));

            // Position, color, layer and group attribute are captured before the old block is
            // erased, so the replacement can keep them.
            Point3d oldPos = existingBlockRef.Position;
            Color oldColor = existingBlockRef.Color;
            ObjectId oldLayerId = existingBlockRef.LayerId;
            AttributeReference oldAttRef = GetGroupAttribute(tr, existingBlockRef);

            // The first panel's angle seeds the group, and SetExtents then computes the extents
            // over the assigned panel list.
            PanelGroup modifiedPanelGroup = new PanelGroup(panelsInGroup[0].mAngle);
            modifiedPanelGroup.mPanels = panelsInGroup;
            modifiedPanelGroup.SetExtents();

            // WriteMatrixForPanelGroup reads these command fields, so they must be set before that
            // call; they stay set after this method returns.
            mRowAngle = modifiedPanelGroup.mRowAngle;
            mPanelDef = pgd.panelDef;
            mInstallationDesign = pgd.panelGroupJson.InstallationDesign;
            mTotalPanels = panelsInGroup.Count;
            WriteMatrixForPanelGroup(modifiedPanelGroup, pgd);
            // The merge check counts Code 1 cells in the regenerated pgd.matrixJson. For example,
            // 11 rebuilt panels against 10 Code 1 cells throws.
            if (merge && pgd.matrixJson.Rows.Sum(r => r.Panels.Count(p => p.Code == 1)) != panelsInGroup.Count)
                throw new InvalidOperationException("Panel group merge matrix lost panels.");

            if (!StringModifyMath.TryComputeModify(panelsPerString, mTotalPanels, out int remainder, out int seqSize))
            {
                // Invalid inputs - keep old modify/sequences instead of writing garbage.
            }
            else
            {
                pgd.matrixJson.Modify = new List<int> { remainder, seqSize };
                pgd.matrixJson.Sequences = new List<int>();
            }

            // The replacement is created at the old insertion point with rotation 0.0, the old
            // color and the old attribute reference.
            ObjectId newBlockId = CreatePanelGroupBlock(
                tr, oldPos, 0.0, oldColor,
                pgd.panelGroupJson, panelsInGroup, oldAttRef);

            if (newBlockId != ObjectId.Null)
            {
                // The old block is erased only once a new block exists, so a failed creation
                // leaves the original block and pgd.blockObjectId unchanged.
                existingBlockRef.UpgradeOpen();
                existingBlockRef.Erase();

                BlockReference newBlockRef = tr.GetObject(newBlockId, OpenMode.ForWrite) as BlockReference;
                newBlockRef.LayerId = oldLayerId;

                pgd.blockObjectId = newBlockId;
                // A merge stores the new handle and writes the record in this transaction;
                // otherwise SaveBlockGroupData persists the group.
                if (merge)
                {
                    pgd.handle = newBlockRef.Handle.ToString();
                    SaveXRecordInline(tr, pgd);
                }
                else
                    SaveBlockGroupData(pgd);

                mWriter.WriteMessage(" OK");
            }

            return newBlockId != ObjectId.Null;
        }

        /// <summary>
        /// Sends the plan's groups to the cloud snake-walker service in the
        /// background and hands the resulting strings to the snake flyout.
        /// Every failure path is reported and swallowed.
        /// </summary>
        private void KickOffSnakeWalk(AutoFillSimulator.SimPlan simPlan,
            Dictionary<string, PanelGroupData> pgdataByHandle, int panelsPerString)
        {
            try
            {
                if (simPlan == null || simPlan.Groups == null || simPlan.Groups.Count == 0)
                    return;

                string token = null;
                // Errors while reading the token are ignored. An unauthenticated session or an
                // empty token skips the walk and prints a message.
                try { if (Auth0Service.IsAuthenticated) token = Auth0Service.AccessToken; } catch { }
                if (string.IsNullOrEmpty(token))
                {
                    mWriter.WriteMessage("\n[SnakeWalk] Skipped - no bearer token (run LEAFLOGIN).");
                    return;
                }

                // The fixture carries the string length, the panel size and units from the drawing
                // (null when the plan has none), and one GroupInput per group.
                SnakeWalkerClient.FixturePayload fixture = new SnakeWalkerClient.FixturePayload
                {
                    PanelsPerString = panelsPerString,
                    Drawing = simPlan.Drawing == null ? null : new SnakeWalkerClient.DrawingMeta
                    {
                        PanelWidth = simPlan.Drawing.PanelWidth,
                        PanelHeight = simPlan.Drawing.PanelHeight,
                        Units = simPlan.Drawing.Units
                    },
                    Groups = new List<CloudAutofillClient.GroupInput>()
                };
                foreach (AutoFillSimulator.SimGroup g in simPlan.Groups)
                {
                    // Groups without original panels are left out. If none remain, nothing is
                    // submitted.
                    if (g.OriginalPanels == null || g.OriginalPanels.Count == 0)
                        continue;
                    CloudAutofillClient.GroupInput gi = new CloudAutofillClient.GroupInput
                    {
                        Handle = g.Handle,
                        Name = g.Name,
                        Count = g.OriginalCount,
                        CentroidX = g.CentroidX,
                        CentroidY = g.CentroidY,
                        Panels = new List<CloudAutofillClient.PanelInput>()
                    };
                    foreach (AutoFillSimulator.SimPanel p in g.OriginalPanels)
                        gi.Panels.Add(new CloudAutofillClient.PanelInput { Handle = p.Handle, X = p.X, Y = p.Y, Angle = p.Angle });
                    fixture.Groups.Add(gi);
                }
                if (fixture.Groups.Count == 0)
                    return;

                SnakeWalkerClient.SnakeWalkRequest request = new SnakeWalkerClient.SnakeWalkRequest
                {
                    Fixture = fixture,
                    Options = new SnakeWalkerClient.SnakeWalkOptions { Threshold = 1.5 }
                };
                int totalPanels = fixture.Groups.Sum(gg => gg.Panels?.Count ?? 0);
                mWriter.WriteMessage(string.Format("\n[SnakeWalk] Submitting {0} panels across {1} groups...",
                    totalPanels, fixture.Groups.Count));

                // The dispatcher is captured here, before Task.Run, because inside the task
                // CurrentDispatcher would belong to the pool thread. Flyout updates and editor
                // messages are posted back through this captured dispatcher.
                System.Windows.Threading.Dispatcher uiDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

                System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        // ConfigureAwait(false) keeps the continuation on the pool thread. A
                        // response that is not Ok, or that has no strings, ends the task without
                        // any message.
                        SnakeWalkerClient.SnakeWalkResponse response =
                            await SnakeWalkerClient.PostSnakeWalkAsync(request, token).ConfigureAwait(false);
                        if (!response.Ok || response.Strings == null || response.Strings.Count == 0)
                            return;

                        // Stash for RestoringBranchState to draw once the
                        // balanced groups/panels exist and their handles are
                        // back in sync with the cloud's references.
                        LeafSnakeFlyout.LastSnakePayload = response;
                        uiDispatcher.BeginInvoke(new Action(() => LeafSnakeFlyout.Update(response)));
                    }
                    catch (Exception ex)
                    {
                        // A background failure is shown in the flyout, sent to telemetry and
                        // written to the editor. Each step is guarded on its own, so one failing
                        // step does not stop the others and no exception escapes the task.
                        uiDispatcher.BeginInvoke(new Action(() =>
                            LeafSnakeFlyout.ShowError(ex.Message)));
                        try { Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.KickOffSnakeWalk"); } catch { }
                        try
                        {
                            uiDispatcher.BeginInvoke(new Action(() =>
                            {
                                try { mDoc?.Editor?.WriteMessage("\n[SnakeWalk] Failed - " + ex.Message); } catch { }
                            }));
                        }
                        catch { }
                    }
                });
            }
            catch (Exception ex)
            {
                // This catch covers only the synchronous setup; errors in the background task are
                // handled by the inner catch.
                mWriter.WriteMessage("\n[SnakeWalk] Skipped - " + ex.Message);
            }
        }

        /// <summary>
        /// Renders cloud-solved snake strings as polylines on the LEAF-SNAKES
        /// layer, in its own transaction.
        /// </summary>
        private void DrawSnakeWalkResult(SnakeWalkerClient.SnakeWalkResponse response)
        {
            try
            {
                if (response?.Strings == null) return;
                int drawn = 0;
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    LayerTable lt = tr.GetObject(mDb.LayerTableId, OpenMode.ForRead) as LayerTable;
                    // The layer is created with ACI color 7 only when it is missing, and the layer
                    // table is opened for write only in that case.
                    if (!lt.Has("LEAF-SNAKES"))
                    {
                        lt.UpgradeOpen();
                        LayerTableRecord snakeLayer = new LayerTableRecord
                        {
                            Name = "LEAF-SNAKES",
                            Color = Color.FromColorIndex(ColorMethod.ByAci, 7)
                        };
                        lt.Add(snakeLayer);
                        tr.AddNewlyCreatedDBObject(snakeLayer, true);
                    }

                    BlockTableRecord ms = tr.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(mDb), OpenMode.ForWrite) as BlockTableRecord;

                    // Panel centre lookup, case-insensitive - handle strings
                    // crossing the JSON round-trip can change case styles.
                    Dictionary<string, Point2d> centers = new Dictionary<string, Point2d>(StringComparer.OrdinalIgnoreCase);
                    // Every BlockReference in model space adds its insertion point keyed by
                    // handle; other entity types are skipped.
                    foreach (ObjectId id in ms)
                    {
                        BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                        if (br == null) continue;
                        centers[br.Handle.ToString()] = br.Position.as2d();
                    }

                    foreach (SnakeWalkerClient.SnakeString s in response.Strings)
                    {
                        // Strings with fewer than two handles are skipped, and handles missing
                        // from the lookup are dropped. A 5-handle string with 3 found still draws
                        // a 3-vertex polyline, while one with only 1 found is disposed without
                        // being added.
                        if (s.Panels == null || s.Panels.Count < 2) continue;
                        autocad.Polyline pl = new autocad.Polyline { Layer = "LEAF-SNAKES" };
                        int vertex = 0;
                        foreach (string h in s.Panels)
                        {
                            Point2d pt;
                            if (!centers.TryGetValue(h, out pt)) continue;
                            pl.AddVertexAt(vertex, pt, 0, 0, 0);
                            vertex++;
                        }
                        if (vertex < 2) { pl.Dispose(); continue; }
                        pl.ColorIndex = s.Type == "jumper" ? 1 : 8; // red jumper / dark grey native
                        pl.ConstantWidth = 0;
                        ms.AppendEntity(pl);
                        tr.AddNewlyCreatedDBObject(pl, true);
                        drawn++;
                    }
                    tr.Commit();
                }
                // The summary prints only when Stats is present. drawn counts the polylines
                // actually appended.
                if (response.Stats != null)
                    mWriter.WriteMessage(string.Format(
                        "\n[SnakeWalk] Drew {0} strings on LEAF-SNAKES ", drawn)
                        + string.Format("(wired {0}%, jumpers {1}, ",
                            response.Stats.WiredPct, response.Stats.NJumperStrings)
                        + string.Format("natives {0}, {1}s).",
                            response.Stats.NNativeSolverStrings, response.Stats.ElapsedS));
            }
            catch (Exception ex)
            {
                mWriter.WriteMessage("\n[SnakeWalk] Draw failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Seeds _preSolvedCache from cloud string assignments when given, then
        /// buckets the remaining groups by resolved string length and queues one
        /// background solve per bucket.
        /// </summary>
        private void KickOffPreSolve(Dictionary<string, PanelGroupData> pgdataByHandle, int panelsPerString, List<CloudAutofillClient.StringAssignment> cloudStrings = null)
        {
            // The cache is cleared first, so entries from an earlier run never survive into this
            // one.
            _preSolvedCache.Clear();

            // Fast path: if we already have full-drawing string assignments from the cloud,
            // populate the cache directly from those without any API calls.
            if (cloudStrings != null && cloudStrings.Count > 0)
            {
                // Cloud seeding runs before the token check, so seeded entries exist even when no
                // token is available.
                PopulateCacheFromCloudStrings(pgdataByHandle, panelsPerString, cloudStrings);
            }

            try
            {
                string token = null;
                try { token = Auth0Service.AccessToken; } catch { }
                // Without a token the method stops after seeding, and no background solve is
                // queued.
                if (string.IsNullOrEmpty(token)) return;
                {

                // Bucket candidate groups (no existing plan) by their resolved
                // string length so each bucket is a single batched request.
                Dictionary<int, Dictionary<string, string>> groupsByStringLen =
                    new Dictionary<int, Dictionary<string, string>>();
                int total = 0;
                foreach (KeyValuePair<string, PanelGroupData> kv in pgdataByHandle)
                {
                    // Groups without a matrix cannot be solved and are skipped.
                    if (kv.Value.matrixJson == null) continue;
                    if (_preSolvedCache.ContainsKey(kv.Key)) continue; // Already seeded from cloud strings.

                    int resolvedStringLen = ResolveGroupStringLength(kv.Value);
                    Dictionary<string, string> bucket;
                    if (!groupsByStringLen.TryGetValue(resolvedStringLen, out bucket))
                    {
                        bucket = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        groupsByStringLen[resolvedStringLen] = bucket;
                    }
                    // Each bucket maps a group handle to its serialized matrix. Three groups
                    // resolving to lengths 10, 10 and 12 give two buckets and therefore two tasks.
                    bucket[kv.Key] = JsonConvert.SerializeObject(kv.Value.matrixJson);
                    total++;
                }

                if (total > 0)
                {
                    mWriter.WriteMessage(string.Format("\n[Pre-solve] Queuing background solve for {0} group(s)...", total));

                    // One background task per string-length bucket.
                    foreach (var batch in groupsByStringLen)
                    {
                        // Each task receives its bucket's handle-to-JSON map, that bucket's string
                        // length and the token.
                        var capturedBatch = batch;
                        System.Threading.Tasks.Task.Run(() =>
                            PreSolveGroupsInBackground(capturedBatch.Value, capturedBatch.Key, token));
                    }
                }
                }
            }
            catch { }
        }

        /// <summary>
        /// An assignment seeds the cache only when it has a group handle and a non-empty walk
        /// order, its handle is in pgdataByHandle with a matrix, and the group's resolved length is
        /// positive and equal to panelsPerString. Each accepted entry stores the matrix JSON with
        /// the cloud walk order applied, the length and the Code 1 panel count. A later assignment
        /// for the same handle replaces the earlier entry, but seeded counts both.
        /// </summary>
        private void PopulateCacheFromCloudStrings(Dictionary<string, PanelGroupData> pgdataByHandle, int panelsPerString, List<CloudAutofillClient.StringAssignment> cloudStrings)
        {
            int seeded = 0;
            foreach (var sa in cloudStrings)
            {
                if (string.IsNullOrEmpty(sa.GroupHandle) || sa.WalkOrder == null || sa.WalkOrder.Count == 0) continue;
                PanelGroupData pgd;
                if (!pgdataByHandle.TryGetValue(sa.GroupHandle, out pgd) || pgd.matrixJson == null) continue;

                int resolvedLen = ResolveGroupStringLength(pgd);
                // With panelsPerString 12, a group resolving to 10 is skipped and left for the
                // background bucketing.
                if (resolvedLen != panelsPerString || resolvedLen <= 0) continue;

                // Build an updated matrix JSON with the cloud's walk order.
                string updatedJson = CloudAutofillClient.ApplyStringAssignmentToMatrix(pgd.matrixJson, sa, resolvedLen);
                if (string.IsNullOrEmpty(updatedJson)) continue;

                int panelCount = 0;
                foreach (var row in pgd.matrixJson.Rows)
                    panelCount += row.Panels.Count(p => p.Code == 1);

                _preSolvedCache[sa.GroupHandle] = new PreSolvedEntry
                {
                    ResponseJson = updatedJson,
                    PanelsPerString = resolvedLen,
                    PanelCount = panelCount
                };
                seeded++;
            }
            if (seeded > 0)
            {
                mWriter.WriteMessage(string.Format("\n[Pre-solve] {0} group(s) pre-solved from cloud autofill strings (no per-group API calls needed).", seeded));
            }
        }

        private static async System.Threading.Tasks.Task PreSolveGroupsInBackground(
            Dictionary<string, string> groupMatrixJsons, int panelsPerString, string bearerToken)
        {
            await System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Restores every snapshot group that still exists as an anonymous block, erases strings
        /// touching the affected panels, and then rebuilds each restored block. It returns
        /// ["Revert", restored count], or two null entries when there is no snapshot.
        /// </summary>
        public string[] RevertLastAutoFill()
        {
            string[] result = new string[2];
            // Restores from the snapshot captured at the start of the most recent
            // auto-fill. Each group's PanelGroupJson + MatrixJson + block geometry are
            // rolled back to the pre-optimize state.
            if (_lastAutoFillSnapshot == null || _lastAutoFillSnapshot.Count == 0)
            {
                mWriter.WriteMessage("\nNo auto-balance trades to revert. Run Auto-Balance first.");
                return result;
            }

            // When the NumPanelsInSequence setting is not positive, the value falls back to
            // mPanelsInSequence.
            int panelsPerString = mSettings.NumPanelsInSequence;
            if (panelsPerString <= 0) panelsPerString = mPanelsInSequence;

            Dictionary<string, AutoFillSnapshotEntry> snapshot = _lastAutoFillSnapshot;
            Dictionary<string, PanelGroupData> pgdataByHandle =
                new Dictionary<string, PanelGroupData>(StringComparer.OrdinalIgnoreCase);
            int missing = 0;
            // Strings are gathered before the transaction so that those touching stale panel
            // handles can be erased in it.
            List<Cable> balanceStrings = GetStrings(true);
            HashSet<string> staleMembers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int erasedStrings = 0;

            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                // The filter selects model-space INSERTs whose block name starts with a literal
                // *U, because the backquote escapes the asterisk. These are the anonymous blocks.
                TypedValue[] tvs =
                {
                    new TypedValue((int)DxfCode.Start, "INSERT"),
                    new TypedValue((int)DxfCode.LayoutName, "Model"),
                    new TypedValue((int)DxfCode.BlockName, "`*U*")
                };

                SelectionResult selection = mPrompt.SelectAll(tvs);
                if (selection.Status == PromptResultStatus.OK)
                {
                    foreach (ObjectId objId in selection)
                    {
                        try
                        {
                            PanelGroupData pgd = ReadBlockGroupData(tr, objId);
                            if (pgd?.panelGroupJson == null) continue;

                            string objHandle = objId.Handle.ToString();
                            // Blocks whose handle is not in the snapshot are left untouched.
                            if (!snapshot.TryGetValue(objHandle, out AutoFillSnapshotEntry entry)) continue;

                            // Members are collected both before and after the restore, so strings
                            // touching panels of either the balanced layout or the restored layout
                            // are erased.
                            staleMembers.UnionWith(AutoFillRevertLogic.GroupMembers(
                                pgd.panelGroupJson.PanelHandlesList,
                                pgd.panelGroupJson.AddedPanelHandlesList));
                            pgd.panelGroupJson = JsonConvert.DeserializeObject<PanelGroupJson>(entry.PanelGroupJson);
                            pgd.matrixJson = JsonConvert.DeserializeObject<MatrixJson>(entry.MatrixJson);
                            staleMembers.UnionWith(AutoFillRevertLogic.GroupMembers(
                                pgd.panelGroupJson.PanelHandlesList,
                                pgd.panelGroupJson.AddedPanelHandlesList));

                            pgdataByHandle[objHandle] = pgd;
                            // Update the header attribute (e.g. "Ground Screw W 20'x28'")
                            // AND panel-count mtext to match the restored state. Without this,
                            // user sees the post-fill panel count until the next RestoringBranchState.
                            UpdateGroupHeader(tr, pgd);
                            SaveXRecordInline(tr, pgd);
                            mWriter.WriteMessage(string.Format("\n  Restored {0}: {1} panels", pgd.name, pgd.panelGroupJson.PanelHandlesList.Count));
                        }
                        catch (System.Exception ex)
                        {
                            // A failing block is reported and skipped, and the other blocks are
                            // still restored and committed.
                            mWriter.WriteMessage(string.Format("\n  Revert: skipped block {0}: {1}", objId, ex.Message));
                        }
                    }
                }

                erasedStrings = EraseStringsTouching(tr, staleMembers, balanceStrings);
                tr.Commit();
            }

            // Snapshot keys with no restored group are counted as missing.
            foreach (string handle in snapshot.Keys)
            {
                if (!pgdataByHandle.ContainsKey(handle))
                    missing++;
            }

            foreach (PanelGroupData pgd in pgdataByHandle.Values)
                RebuildPanelGroupBlockFromPgd(pgd, panelsPerString, "RevertLastAutoFill.Rebuild");

            if (missing > 0)
                mWriter.WriteMessage(string.Format("\nRevert: {0} group(s) from snapshot no longer exist and were skipped.", missing));
            mWriter.WriteMessage(string.Format("\nRevert complete: {0} group(s) restored.", pgdataByHandle.Count));

            if (erasedStrings > 0)
                mWriter.WriteMessage(string.Format("\nRevert: removed {0} string(s) drawn on the balanced layout.", erasedStrings));

            // Clearing the snapshot makes a second revert report that there is nothing to revert.
            _lastAutoFillSnapshot = null;
            _preSolvedCache.Clear();

            result[0] = "Revert";
            result[1] = pgdataByHandle.Count.ToString();
            return result;
        }

        /// <summary>
        /// Erases every model-space block reference recognised as a panel group, resets
        /// PanelGroupNumber to 1 and clears the snapshot and the pre-solve cache. It returns
        /// ["DeleteAll", erased count].
        /// </summary>
        public string[] DeleteAllPanelGroups()
        {
            string[] result = new string[2];
            int erased = 0;
            string panelGroupLayer = null;
            // If reading the setting fails, the layer stays null and only the dictionary test
            // applies.
            try { panelGroupLayer = mSettings.PanelGroupLayer; } catch { }

            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                try
                {
                    // Walks ModelSpace directly. A block is a panel-group if EITHER it has the
                    // LEAF-PANELGROUP XDictionary OR it sits on the configured panel-group layer.
                    BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                    BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                    // IDs are collected first and erased in a second pass, so model space is not
                    // modified while it is being enumerated.
                    List<ObjectId> toErase = new List<ObjectId>();
                    foreach (ObjectId entId in ms)
                    {
                        if (!entId.IsValid || entId.IsErased) continue;
                        autocad_layer.Entity ent = tr.GetObject(entId, OpenMode.ForRead) as autocad_layer.Entity;
                        if (ent == null) continue;

                        if (ent is BlockReference br)
                        {
                            bool isPgb = false;

                            // Path 1: has LEAF-PANELGROUP XDictionary.
                            ObjectId extDictId = br.ExtensionDictionary;
                            if (extDictId != ObjectId.Null)
                            {
                                DBDictionary extDict = tr.GetObject(extDictId, OpenMode.ForRead) as DBDictionary;
                                if (extDict != null && extDict.Contains("LEAF-PANELGROUP")) isPgb = true;
                            }

                            // Path 2: same layer as configured PanelGroupLayer (catches orphans whose xDict was stripped).
                            if (!isPgb && !string.IsNullOrEmpty(panelGroupLayer)
                                && string.Equals(br.Layer, panelGroupLayer, StringComparison.OrdinalIgnoreCase))
                            {
                                isPgb = true;
                            }

                            if (isPgb) toErase.Add(entId);
                        }
                    }
                    foreach (ObjectId id in toErase)
                    {
                        // A failed erase is reported for that entity only, and the loop continues.
                        try
                        {
                            autocad_layer.Entity entTarget = tr.GetObject(id, OpenMode.ForWrite) as autocad_layer.Entity;
                            if (entTarget != null && !entTarget.IsErased)
                            {
                                entTarget.Erase();
                                erased++;
                            }
                        }
                        catch (System.Exception eraseEx)
                        {
                            mWriter.WriteMessage(string.Format("\n  Delete: failed to erase {0}: {1}", id, eraseEx.Message));
                        }
                    }
                    tr.Commit();
                }
                catch (System.Exception ex)
                {
                    // On failure the transaction is still committed, so erasures made before the
                    // error are kept. The result is returned with null entries, and the counter,
                    // snapshot and cache are left unchanged.
                    mWriter.WriteMessage("\nDeleteAllPanelGroups failed: " + ex.Message);
                    Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.DeleteAllPanelGroups");
                    tr.Commit();
                    return result;
                }
            }

            try { mDrawingProperties.Default.PanelGroupNumber = 1; } catch { }
            _lastAutoFillSnapshot = null;
            _preSolvedCache.Clear();
            mWriter.WriteMessage(string.Format("\nDeleted {0} panel group(s).", erased));
            result[0] = "DeleteAll";
            result[1] = erased.ToString();
            return result;
        }
    }
}
