using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Color = Autodesk.AutoCAD.Colors.Color;
using Panel = ObteVio.Panels.Panel;

namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        // ═════════════════════════════════════════════════════════════════════
        // REBUILD — delete old block, create fresh from stored panel data
        // ═════════════════════════════════════════════════════════════════════

        private bool RebuildPanelGroupBlockFromPgd(Transaction tr, PanelGroupData pgd, int panelsPerString, bool merge = false)
        {
            var panels = new List<Panel>();
            var matrixPanelPowerById = new Dictionary<string, PanelJson>(StringComparer.OrdinalIgnoreCase);

            if (pgd.matrixJson?.Rows != null)
            {
                foreach (var row in pgd.matrixJson.Rows)
                {
                    foreach (var pj in row.Panels)
                    {
                        if (!string.IsNullOrEmpty(pj.Id) && pj.Code == (int)MatrixValues.Panel)
                            matrixPanelPowerById[pj.Id] = pj;
                    }
                }
            }

            foreach (string handle in pgd.panelGroupJson.PanelHandlesList)
            {
                // A handle containing ":" names one rectangle inside a template block. Only the
                // root part is looked up in the drawing, and the full handle is then matched
                // case-insensitively against the rectangles extracted from that block.
                if (handle.Contains(":"))
                {
                    // Power-option variant — extract from the template block
                    string rootHandle = HandleResolver.GetRootHandle(handle);
                    ObjectId rootId = GetObjectIdFromHandle(mDb, rootHandle);
                    // Unresolved handles are skipped rather than failing, so the panel list can be
                    // shorter than PanelHandlesList. Merge mode rejects that at the count check
                    // below.
                    if (rootId == ObjectId.Null) continue;
                    var rootBlock = tr.GetObject(rootId, OpenMode.ForRead) as BlockReference;
                    if (rootBlock == null) continue;
                    foreach (var rect in ExtractRectanglesFromBlock(tr, rootBlock, rootBlock.Handle.ToString()))
                    {
                        if (rect.mHandle != null && rect.mHandle.Equals(handle,StringComparison.OrdinalIgnoreCase))
                        {
                            var p = new Panel(rect, pgd.panelGroupJson.InstallationDesign);
                            p.mPanelDef = PanelRectangleDefinition(rect, pgd.panelGroupJson.InstallationDesign);
                            p.mPanelDef.mIsFromArray = true;
                            p.mPanelDef.SetSize();
                            panels.Add(p);
                            // Only the first rectangle that matches is taken. If no rectangle
                            // matches, this handle adds no panel.
                            break;
                        }
                    }
                }
                else
                {
                    ObjectId id = GetObjectIdFromHandle(mDb, handle);
                    if (id == ObjectId.Null) continue;
                    var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    // The same id is tried as a block reference first and then as a polyline. Any
                    // other entity type contributes no panel.
                    var pl = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                    Panel p = null;
                    if (br != null) p = new Panel(br, pgd.panelDef);
                    else if (pl != null) p = new Panel(pl, pgd.panelDef, pgd.panelGroupJson.InstallationDesign);
                    if (p != null) panels.Add(p);
                }
            }

            // If nothing resolves, the old block and the stored data are left untouched.
            if (panels.Count == 0) return false;

            // At this point nothing in the drawing or in pgd has been changed yet. Throwing here
            // keeps a partial merge from being written.
            if (merge && panels.Count != pgd.panelGroupJson.PanelHandlesList.Count)
                throw new InvalidOperationException("Panel group merge could not resolve every panel.");

            var oldBr = tr.GetObject(pgd.blockObjectId, OpenMode.ForRead) as BlockReference;
            // A group whose block can no longer be opened as a block reference returns false
            // before any state is changed.
            if (oldBr == null) return false;

            mWriter.WriteMessage($"\n  Rebuilding {pgd.name} ({panels.Count} panels)...");

            // Preserve position, color, layer
            Point3d oldPos   = oldBr.Position;
            // These are captured before the old block is erased further down. The new block is
            // inserted at the old position with rotation 0.0.
            Color   oldColor = oldBr.Color;
            ObjectId oldLayer = oldBr.LayerId;

            // Preserve GroupNumber attribute for new block
            AttributeReference oldGroupAttr = GetGroupAttribute(tr, oldBr);

            // Reconstruct PanelGroup for matrix writing and angle normalization
            var groupNew = new PanelGroup(panels[0].mAngle);
            groupNew.mPanels = panels;
            groupNew.SetExtents();
            // These instance fields keep this group's values after return, so the next rebuild
            // overwrites them.
            mRowAngle = groupNew.mRowAngle;
            mPanelDef = pgd.panelDef;
            mInstallationDesign = pgd.panelGroupJson.InstallationDesign;
            mTotalPanels = panels.Count;

            WriteMatrixForPanelGroup(groupNew, pgd);

            if (merge)
            {
                // Merge check on the rewritten matrix: the count of Panel-coded cells across all
                // rows must equal the resolved panel count. For example, 24 resolved panels
                // against 23 Panel cells throws, and the old block is still present because
                // erasing happens later.
                int powerPanels = pgd.matrixJson.Rows.Sum(r => r.Panels.Count(p => p.Code == (int)MatrixValues.Panel));
                if (powerPanels != panels.Count)
                    throw new InvalidOperationException("Panel group merge matrix lost panels.");
            }

            // Update Modify and clear Sequences (string layout changed)
            StringModifyMath.TryComputeModify(panelsPerString, mTotalPanels, out int mu1, out int mu2);
            // Modify is recomputed from panelsPerString and the new panel total. Sequences is
            // emptied because the previous string order no longer describes this layout.
            pgd.matrixJson.Modify = new List<int> { mu1, mu2 };
            pgd.matrixJson.Sequences = new List<int>();

            // Create new block
            ObjectId newBlockId = CreatePanelGroupBlock(tr, oldPos, 0.0, oldColor,
                                                         pgd.panelGroupJson, panels, oldGroupAttr);
            // On failure the old block stays, and pgd.blockObjectId still points to it. matrixJson
            // has already been changed in memory.
            if (newBlockId == ObjectId.Null) return false;

            // Erase old block and transfer layer to new block
            oldBr.UpgradeOpen();
            // The old block is erased only after the new one exists, so a failed create never
            // leaves the group without a block.
            oldBr.Erase();
            var newBr = tr.GetObject(newBlockId, OpenMode.ForWrite) as BlockReference;
            // The layer is copied here because CreatePanelGroupBlock receives no layer argument.
            newBr.LayerId = oldLayer;

            // Update block ID and persist to XRECORD
            pgd.blockObjectId = newBlockId;
            // The merge path also records the new block's handle and writes the XRECORD inside
            // this same transaction.
            if (merge)
            {
                pgd.handle = newBr.Handle.ToString();
                SaveXRecordInline(tr, pgd);
            }
            else
            {
                SaveBlockGroupData(pgd);
            }
            mWriter.WriteMessage(" OK");
            return true;
        }

        // ═════════════════════════════════════════════════════════════════════
        // SNAKE-WALK — fire-and-forget async job
        // ═════════════════════════════════════════════════════════════════════
        //
        // Builds the wirer request on the calling thread, then runs the
        // local wirer (falling back to the cloud service) on a threadpool
        // task and marshals the result back via Dispatcher.BeginInvoke.
        //
        // Failure modes are silent-fail-with-WriteMessage — the snake-walk
        // path never interferes with what the user already got.
        private void KickOffSnakeWalk(AutoFillSimulator.SimPlan simPlan,
                                       Dictionary<string, PanelGroupData> pgdataByHandle,
                                       int panelsPerString)
        {
            try
            {
                if (simPlan == null || simPlan.Groups == null || simPlan.Groups.Count == 0) return;

                // ── Main thread: build the request payload synchronously ─────
                // Same pattern as KickOffPreSolve — AutoCAD API calls happen
                // here on the main thread, only the wirer runs in the background.
                string token = null;
                // Any exception while reading the auth state is treated as having no token.
                try { if (Auth0Service.IsAuthenticated) token = Auth0Service.AccessToken; }
                catch { /* skip silently */ }

                // Without a token the local wirer does not run either, even though only the cloud
                // fallback uses the token.
                if (string.IsNullOrEmpty(token))
                {
                    mWriter.WriteMessage("\n[SnakeWalk] Skipped - no bearer token (run LEAFLOGIN).");
                    return;
                }

                var fixture = new SnakeWalkerClient.FixturePayload
                {
                    PanelsPerString = panelsPerString,
                    Drawing = simPlan.Drawing == null
                        ? null
                        : new SnakeWalkerClient.DrawingMeta
                        {
                            PanelWidth  = simPlan.Drawing.PanelWidth,
                            PanelHeight = simPlan.Drawing.PanelHeight,
                            Units       = simPlan.Drawing.Units,
                        },
                    Groups = new List<CloudAutofillClient.GroupInput>(),
                };

                foreach (var simG in simPlan.Groups)
                {
                    // Groups without original panels are left out. If every group is left out, the
                    // method returns at the next check without any message.
                    if (simG.OriginalPanels == null || simG.OriginalPanels.Count == 0) continue;
                    var g = new CloudAutofillClient.GroupInput
                    {
                        Handle    = simG.Handle,
                        Name      = simG.Name,
                        Count     = simG.OriginalCount,
                        CentroidX = simG.CentroidX,
                        CentroidY = simG.CentroidY,
                        Panels    = new List<CloudAutofillClient.PanelInput>(),
                    };
                    foreach (var sp in simG.OriginalPanels)
                    {
                        g.Panels.Add(new CloudAutofillClient.PanelInput
                        {
                            Handle = sp.Handle,
                            X      = sp.X,
                            Y      = sp.Y,
                            Angle  = sp.Angle,
                        });
                    }
                    fixture.Groups.Add(g);
                }

                if (fixture.Groups.Count == 0) return;

                var request = new SnakeWalkerClient.SnakeWalkRequest
                {
                    Fixture = fixture,
                    Options = new SnakeWalkerClient.SnakeWalkOptions { Threshold = 1.5 },
                };

                // The total is the sum of each group's OriginalCount, not the number of panel
                // entries sent.
                int totalPanels = fixture.Groups.Sum(g => g.Count);
                mWriter.WriteMessage(
                    $"\n[SnakeWalk] Submitting {totalPanels} panels across {fixture.Groups.Count} groups...");

                // ── Capture the UI dispatcher for marshal-back ──────────────
                // The async work runs on a threadpool thread; the draw step
                // needs to land back on the AutoCAD UI thread.
                System.Windows.Threading.Dispatcher uiDispatcher =
                    System.Windows.Threading.Dispatcher.CurrentDispatcher;

                // ── Fire-and-forget on threadpool ───────────────────────────
                System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        // From here on, messages are written from the threadpool thread, not the
                        // UI thread.
                        mWriter.WriteMessage(
                            $"\n[SnakeWalk] Running local wirer for {request.Fixture.Groups.Count} groups / {request.Fixture.Groups.Sum(g => g.Count)} panels...");

                        SnakeWalkerClient.SnakeWalkResponse response;
                        try
                        {
                            // The cloud is called only when the local wirer throws. A local result
                            // with no strings is reported as-is and does not fall back.
                            response = LocalSnakeWalker.WireLikeCloud(request.Fixture, request.Options);
                        }
                        catch (System.Exception localEx)
                        {
                            try
                            {
                                mWriter.WriteMessage(
                                    $"\n[SnakeWalk] Local wirer failed: {localEx.Message}. " +
                                    $"Falling back to cloud...");
                                response = await SnakeWalkerClient.SubmitAsync(request, token);
                            }
                            catch (System.Exception cloudEx)
                            {
                                try
                                {
                                    mWriter.WriteMessage(
                                        $"\n[SnakeWalk] Cloud fallback failed: {cloudEx.Message}");
                                }
                                catch { }
                                // When both wirers fail, nothing is drawn and the task ends
                                // quietly.
                                return;
                            }
                        }
                        if (response?.Strings == null || response.Strings.Count == 0)
                        {
                            mWriter.WriteMessage("\n[SnakeWalk] No strings produced.");
                            return;
                        }

                        mWriter.WriteMessage(
                            $"\n[SnakeWalk] Got {response.Strings.Count} strings " +
                            $"(wired {response.Stats?.WiredPct}%, " +
                            $"jumpers {response.Stats?.NJumperStrings}, " +
                            $"natives {response.Stats?.NNativeSolverStrings}, " +
                            $"{response.Stats?.ElapsedS}s). Drawing on LEAF-SNAKES...");

                        // ── Marshal back to UI thread for the draw step ────
                        // DrawSnakeWalkResult owns its own transaction and reports its own failures.
                        uiDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send, new Action(() => DrawSnakeWalkResult(response)));
                    }
                    catch (System.Exception ex)
                    {
                        // The writer call is wrapped so the fire-and-forget task never ends with
                        // an unobserved exception.
                        try { mWriter.WriteMessage($"\n[SnakeWalk] Failed: {ex.Message}"); } catch { }
                    }
                });
            }
            catch (System.Exception ex)
            {
                // Only failures in the synchronous part land here. Background failures are
                // reported inside the task.
                mWriter.WriteMessage("\n[SnakeWalk] Skipped - " + ex.Message);
            }
        }

        // ═════════════════════════════════════════════════════════════════════
        // SNAKE-WALK — draw string polylines on the LEAF-SNAKES layer
        // ═════════════════════════════════════════════════════════════════════
        //
        // Runs on the UI thread (marshalled via Dispatcher.BeginInvoke). For each
        // string in the response, looks up handle → 2D position of the block
        // references in model space and draws a polyline through every handle
        // that resolves, dropping the unresolved ones silently.
        private void DrawSnakeWalkResult(SnakeWalkerClient.SnakeWalkResponse response)
        {
            try
            {
                if (response?.Strings == null) return;

                int drawn = 0;
                using (Application.DocumentManager.GetDocument(mDb)?.LockDocument())
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    var lt = tr.GetObject(mDb.LayerTableId, OpenMode.ForRead) as LayerTable;
                    // The layer is created once with ACI 7. If it already exists, its properties
                    // are left as they are.
                    if (!lt.Has("LEAF-SNAKES"))
                    {
                        lt.UpgradeOpen();
                        var layer = new LayerTableRecord
                        {
                            Name  = "LEAF-SNAKES",
                            Color = Color.FromColorIndex(ColorMethod.ByAci, 7),
                        };
                        lt.Add(layer);
                        tr.AddNewlyCreatedDBObject(layer, true);
                    }

                    var ms = tr.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(mDb),
                        OpenMode.ForWrite) as BlockTableRecord;

                    // Build a handle → 2D position lookup by walking
                    // model space once up front.
                    var handleToPos = new Dictionary<string, Point2d>(
                        StringComparer.OrdinalIgnoreCase);
                    // Only block references are indexed. A string handle that names a polyline
                    // panel or an entity outside model space does not resolve.
                    foreach (ObjectId id in ms)
                    {
                        var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                        if (br == null) continue;
                        handleToPos[br.Handle.ToString()] = br.Position.as2d();
                    }

                    foreach (var s in response.Strings)
                    {
                        // A polyline needs at least two vertices, so strings with fewer listed
                        // panels are skipped.
                        if (s.Panels == null || s.Panels.Count < 2) continue;

                        var pl = new Polyline { Layer = "LEAF-SNAKES" };
                        int idx = 0;
                        foreach (string h in s.Panels)
                        {
                            // Handles not found in model space are skipped.
                            if (!handleToPos.TryGetValue(h, out var pos)) continue;
                            // Vertices follow the response's panel order. idx counts only resolved
                            // handles, so vertex indices stay contiguous; zero bulge and widths
                            // give straight segments between insertion points.
                            pl.AddVertexAt(idx, pos, 0, 0, 0);
                            idx++;
                        }
                        // The polyline was never added to the database, so it is disposed here.
                        if (idx < 2) { pl.Dispose(); continue; }

                        // Any Type other than exactly "jumper" (the comparison is case-sensitive)
                        // is drawn in color 8.
                        pl.ColorIndex = s.Type == "jumper" ? 1 : 8; // red (jumper) / dark gray (native)
                        pl.ConstantWidth = 0;

                        ms.AppendEntity(pl);
                        tr.AddNewlyCreatedDBObject(pl, true);
                        drawn++;
                    }

                    // The layer and all strings are committed together. An exception before this
                    // point discards everything drawn in this call.
                    tr.Commit();
                }
                // Without Stats, no summary is printed, including the drawn count.
                if (response.Stats != null)
                {
                    mWriter.WriteMessage(
                        $"\n[SnakeWalk] Drew {drawn} strings on LEAF-SNAKES " +
                        $"(wired {response.Stats.WiredPct}%, " +
                        $"jumpers {response.Stats.NJumperStrings}, " +
                        $"natives {response.Stats.NNativeSolverStrings}, " +
                        $"{response.Stats.ElapsedS}s).");
                }
            }
            catch (System.Exception ex)
            {
                mWriter.WriteMessage("\n[SnakeWalk] Draw failed: " + ex.Message);
            }
        }

        public string[] RevertLastAutoFill()
        {
            // Both elements stay null when there is nothing to revert.
            string[] result = new string[2];

            if (_lastAutoFillSnapshot == null || _lastAutoFillSnapshot.Count == 0)
            {
                mWriter.WriteMessage("\nNo auto-balance trades to revert. Run Auto-Balance first.");
                return result;
            }

            int panelsPerString = mSettings.NumPanelsInSequence;
            // A non-positive setting falls back to mPanelsInSequence.
            if (panelsPerString <= 0) panelsPerString = mPanelsInSequence;

            var snapshot = _lastAutoFillSnapshot;
            var restoredGroups = new Dictionary<string, PanelGroupData>(StringComparer.OrdinalIgnoreCase);
            int skippedGroups = 0;
            var stringsToRemove = GetStrings(true, null, false);
            var handlesToRemove = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int removedStringCount = 0;

            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                // Walk every panel-group block currently in the drawing and
                // restore from the snapshot. Snapshot records carry the
                // pre-balance PanelGroupJson (including PanelHandlesList)
                // and the pre-balance MatrixJson, so the rebuild below
                // works from the pre-balance panel list.
                TypedValue[] blockFilter = new TypedValue[]
                {
                    new TypedValue((int)DxfCode.Start, "INSERT"),
                    new TypedValue((int)DxfCode.LayoutName, "Model"),
                    new TypedValue((int)DxfCode.BlockName, "`*U*")
                };
                // The filter selects model-space inserts whose block name starts with a literal
                // "*U" (the backquote escapes the first "*"), i.e. anonymous blocks. If the
                // selection fails, no group is restored, but the string erase below still runs
                // with an empty handle set.
                SelectionResult blockSel = mPrompt.SelectAll(blockFilter);
                if (blockSel.Status == PromptResultStatus.OK)
                {
                    foreach (ObjectId blockId in blockSel)
                    {
                        try
                        {
                            PanelGroupData pgd = ReadBlockGroupData(tr, blockId);
                            if (pgd?.panelGroupJson == null) continue;
                            string blkHandle = blockId.Handle.ToString();
                            // The snapshot is keyed by block handle. A group whose block has since
                            // been replaced under a new handle is not matched and counts as
                            // skipped.
                            if (!snapshot.TryGetValue(blkHandle, out var snap)) continue;

                            // Members are collected before the lists are overwritten and again
                            // after, so strings touching a panel in either the balanced or the
                            // pre-balance layout are erased.
                            handlesToRemove.UnionWith(AutoFillRevertLogic.GroupMembers(
                                pgd.panelGroupJson.PanelHandlesList,
                                pgd.panelGroupJson.AddedPanelHandlesList));
                            pgd.panelGroupJson = JsonConvert.DeserializeObject<PanelGroupJson>(snap.PanelGroupJson);
                            pgd.matrixJson = JsonConvert.DeserializeObject<MatrixJson>(snap.MatrixJson);
                            handlesToRemove.UnionWith(AutoFillRevertLogic.GroupMembers(
                                pgd.panelGroupJson.PanelHandlesList,
                                pgd.panelGroupJson.AddedPanelHandlesList));

                            restoredGroups[blkHandle] = pgd;
                            UpdateGroupHeader(tr, pgd);
                            // Restored data is written in this transaction and persists only
                            // through the commit below. Block rebuilding happens after the commit.
                            SaveXRecordInline(tr, pgd);
                            mWriter.WriteMessage($"\n  Restored {pgd.name}: {pgd.panelGroupJson.PanelHandlesList.Count} panels");
                        }
                        catch (System.Exception ex)
                        {
                            // Defensive: one corrupted block shouldn't
                            // abort the whole revert. Keep going.
                            mWriter.WriteMessage($"\n  Revert: skipped block {blockId}: {ex.Message}");
                        }
                    }
                }

                // Strings are erased in the same transaction as the data restore, so both commit
                // or neither does.
                removedStringCount = EraseStringsTouching(tr, handlesToRemove, stringsToRemove);
                tr.Commit();
            }

            // Any snapshot group whose block is no longer present gets
            // skipped, not resurrected.
            foreach (string snapHandle in snapshot.Keys)
            {
                if (!restoredGroups.ContainsKey(snapHandle))
                    skippedGroups++;
            }

            // This runs after the restore transaction has committed.
            foreach (var rgData in restoredGroups.Values)
                RebuildPanelGroupBlockFromPgd(rgData, panelsPerString, nameof(RevertLastAutoFill) + ".Rebuild");

            if (skippedGroups > 0)
                mWriter.WriteMessage($"\nRevert: {skippedGroups} group(s) from snapshot no longer exist and were skipped.");

            mWriter.WriteMessage($"\nRevert complete: {restoredGroups.Count} group(s) restored.");
            if (removedStringCount > 0)
                mWriter.WriteMessage($"\nRevert: removed {removedStringCount} string(s) drawn on the balanced layout.");

            // The snapshot is cleared even when some groups were skipped or failed, so a second
            // revert reports nothing to revert.
            _lastAutoFillSnapshot = null;
            _preSolvedCache.Clear();

            result[0] = "Revert";
            result[1] = restoredGroups.Count.ToString();
            return result;
        }
        // ═════════════════════════════════════════════════════════════════════
        //  PRE-SOLVE: fire HIT-IT for all groups before the UI goes async
        // ═════════════════════════════════════════════════════════════════════

        /// <summary>
        /// Fires shiftsolve/solve API calls for ALL groups and caches the
        /// responses. Call this BEFORE Task.Run / UI.Close so that
        /// auth prompts don't conflict with the UI's main-thread marshal.
        /// </summary>
        private void KickOffPreSolve(Dictionary<string, PanelGroupData> pgdataByHandle, int panelsPerString,
            List<CloudAutofillClient.StringAssignment> cloudStrings = null)
        {
            // The cache is emptied on every call, so entries from an earlier run never survive.
            _preSolvedCache.Clear();

            // Groups filled from cloud strings are skipped at the ContainsKey check below, so they
            // need no API call.
            if (cloudStrings != null && cloudStrings.Count > 0)
                PopulateCacheFromCloudStrings(pgdataByHandle, panelsPerString, cloudStrings);

            try
            {
                string token = null;
                // Without a token, only entries from cloud strings remain in the cache.
                try { token = Auth0Service.AccessToken; }
                catch { return; }
                if (string.IsNullOrEmpty(token)) return;

                // Groups are batched by their own string length because each request carries a
                // single panelsPerString. For example, two groups of length 12 and one of length
                // 10 give two background tasks.
                var batchesByStringLength = new Dictionary<int, Dictionary<string, string>>();
                int groupCount = 0;

                foreach (var kvp in pgdataByHandle)
                {
                    if (kvp.Value.matrixJson == null) continue;
                    if (_preSolvedCache.ContainsKey(kvp.Key)) continue;

                    int stringLength = ResolveGroupStringLength(kvp.Value);
                    if (!batchesByStringLength.TryGetValue(stringLength, out var groupMatrixJsons))
                    {
                        groupMatrixJsons = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        batchesByStringLength[stringLength] = groupMatrixJsons;
                    }

                    // Matrices are serialized here, on the calling thread, so the background work
                    // never reads PanelGroupData.
                    groupMatrixJsons[kvp.Key] = JsonConvert.SerializeObject(kvp.Value.matrixJson);
                    groupCount++;
                }

                if (groupCount > 0)
                {
                    mWriter.WriteMessage($"\n[Pre-solve] Queuing background solve for {groupCount} group(s)...");
                    foreach (var batch in batchesByStringLength)
                    {
                        var capturedBatch = batch;
                        // The task is discarded on purpose. CallCloudStringerBatchFastAsync catches its
                        // own failures, and the batches run concurrently.
                        _ = Task.Run(() =>
                            CallCloudStringerBatchFastAsync(capturedBatch.Key, capturedBatch.Value, token));
                    }
                }
            }
            catch { /* Pre-solve is best-effort */ }
        }

        private void PopulateCacheFromCloudStrings(Dictionary<string, PanelGroupData> pgdataByHandle,
            int panelsPerString, List<CloudAutofillClient.StringAssignment> cloudStrings)
        {
            int populated = 0;
            foreach (var sa in cloudStrings)
            {
                if (string.IsNullOrEmpty(sa.GroupHandle) || sa.WalkOrder == null || sa.WalkOrder.Count == 0)
                    continue;
                if (!pgdataByHandle.TryGetValue(sa.GroupHandle, out var pgd)) continue;
                if (pgd.matrixJson == null) continue;

                int stringLength = ResolveGroupStringLength(pgd);
                // Only groups whose resolved length equals the requested panelsPerString are
                // filled here. The rest go to the API batches.
                if (stringLength != panelsPerString) continue;
                if (stringLength <= 0) continue;

                var mutated = CloudAutofillClient.ApplyStringAssignmentToMatrix(pgd.matrixJson, sa, stringLength);
                // An empty result leaves the group uncached, so it is queued for an API solve
                // instead.
                if (string.IsNullOrEmpty(mutated)) continue;

                int powerPanelCount = pgd.matrixJson.Rows.Sum(
                    r => r.Panels.Count(p => p.Code == (int)MatrixValues.Panel));

                // If several assignments share a group handle, the last one that applies
                // overwrites the earlier ones.
                _preSolvedCache[sa.GroupHandle] = new PreSolvedEntry
                {
                    ResponseJson = mutated,
                    PanelsPerString = stringLength,
                    PanelCount = powerPanelCount,
                };
                populated++;
            }
            if (populated > 0)
                mWriter.WriteMessage($"\n[Pre-solve] {populated} group(s) pre-solved from cloud autofill strings (no per-group API calls needed).");
        }

#if HITIT_CLIENT // Left out: the HIT-IT client it calls is in no part; the pre-solve runs through CallCloudStringerBatchFastAsync.
        /// <summary>
        /// Background task that calls HIT-IT for multiple groups and caches the results.
        /// Uses HitItClient directly — no AutoCAD objects touched.
        /// </summary>
        private static async Task PreSolveGroupsInBackground(
            Dictionary<string, string> groupMatrixJsons,
            int panelsPerString,
            string bearerToken)
        {
            try
            {
                // Use the /api/strings/pre-generate endpoint — returns
                // individual string shapes for the export modal with shade
                // analysis attached.
                var preGen = await HitItClient.PreGenerateStringsAsync(
                    groupMatrixJsons, panelsPerString, bearerToken).ConfigureAwait(false);

                if (preGen.Success)
                {
                    foreach (var kvp in preGen.GroupResults)
                    {
                        // Cache keys come from the response, not from the request dictionary.
                        _preSolvedCache[kvp.Key] = new PreSolvedEntry
                        {
                            ResponseJson = null,  // no powerOptions on the wire here
                            PanelsPerString = kvp.Value.PanelsPerString,
                            PanelCount = kvp.Value.TotalPanels,
                        };
                    }

                    int totalStrings = 0;
                    foreach (var kvp in preGen.GroupResults) totalStrings += kvp.Value.Strings.Count;
                    Test1.AppLogger.LogWarning(
                        $"[PreSolve] Cached {preGen.GroupResults.Count} groups " +
                        $"({totalStrings} strings) for revert support.");
                    // On success the legacy loop never runs.
                    return;
                }

                // Only an unsuccessful response reaches the legacy loop below.
                Test1.AppLogger.LogWarning("[PreSolve] /pre-generate returned no strings.");
            }
            catch (System.Exception ex)
            {
                Test1.AppLogger.LogWarning("[PreSolve] /pre-generate failed: " + ex.Message);
                // An exception ends the task here, without the legacy fallback.
                return;
            }

            // Legacy fallback: per-group /solve loop as a safety net for
            // workers without /pre-generate.
            Test1.AppLogger.LogWarning("[PreSolve] Falling back to legacy /generate-and-solve loop.");
            foreach (var kvp in groupMatrixJsons)
            {
                try
                {
                    var resp = await HitItClient.GenerateAndSolveAsync(
                        kvp.Value, panelsPerString, bearerToken, 10).ConfigureAwait(false);

                    // Failed or empty groups are left uncached. The catch below keeps one group's
                    // failure from stopping the rest.
                    if (!resp.Success || resp.Strings.Count == 0) continue;

                    int panelCount = 0;
                    // Panel count is computed only when PowerOptions is present; otherwise it
                    // stays 0.
                    if (resp.PowerOptions != null)
                    {
                        try
                        {
                            var matrix = JsonConvert.DeserializeObject<MatrixJson>(kvp.Value);
                            if (matrix?.Rows != null)
                                panelCount = matrix.Rows.Sum(r => r.Panels?.Count(p => p.Code == (int)MatrixValues.Panel) ?? 0);
                        }
                        catch { }
                    }

                    _preSolvedCache[kvp.Key] = new PreSolvedEntry
                    {
                        ResponseJson = JsonConvert.SerializeObject(resp),
                        PanelsPerString = panelsPerString,
                        PanelCount = panelCount,
                    };
                }
                catch (System.Exception exGroup)
                {
                    Test1.AppLogger.LogWarning($"[PreSolve] Failed for group {kvp.Key}: {exGroup.Message}");
                }
            }
        }
#endif


        public string[] DeleteAllPanelGroups()
        {
            string[] result = new string[2];
            int deleted = 0;

            // Also treat anything on the configured panel-group layer as a group, even if
            // its XRECORD is missing or unreadable — this catches legacy and corrupt blocks.
            string panelGroupLayer = null;
            // If the setting cannot be read, the layer match is disabled and only the
            // extension-dictionary test applies.
            try { panelGroupLayer = mSettings.PanelGroupLayer; } catch { }

            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                try
                {
                    var bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                    var ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                    // Snapshot ObjectIds first — erasing during iteration invalidates the enumerator.
                    var toErase = new List<ObjectId>();
                    // Erased or invalid ids are skipped, and so is anything that is not a block
                    // reference.
                    foreach (ObjectId id in ms)
                    {
                        if (!id.IsValid || id.IsErased) continue;
                        var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (!(ent is BlockReference br)) continue;

                        bool isGroup = false;
                        ObjectId xdictId = br.ExtensionDictionary;
                        if (xdictId != ObjectId.Null)
                        {
                            var xd = tr.GetObject(xdictId, OpenMode.ForRead) as DBDictionary;
                            // A block counts as a group when its extension dictionary holds the
                            // LEAF-PANELGROUP entry.
                            if (xd != null && xd.Contains("LEAF-PANELGROUP")) isGroup = true;
                        }
                        // The layer match is case-insensitive and catches any block reference on
                        // that layer, whether or not it has group data.
                        if (!isGroup
                            && !string.IsNullOrEmpty(panelGroupLayer)
                            && string.Equals(br.Layer, panelGroupLayer, StringComparison.OrdinalIgnoreCase))
                        {
                            isGroup = true;
                        }

                        if (isGroup) toErase.Add(id);
                    }

                    foreach (ObjectId id in toErase)
                    {
                        try
                        {
                            var e = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                            // The erased check is repeated because the state may have changed
                            // since the ids were collected.
                            if (e != null && !e.IsErased)
                            {
                                e.Erase();
                                deleted++;
                            }
                        }
                        catch (System.Exception exE)
                        {
                            // One failed erase is reported, and the loop keeps going.
                            mWriter.WriteMessage($"\n  Delete: failed to erase {id}: {exE.Message}");
                        }
                    }

                    tr.Commit();
                }
                catch (System.Exception ex)
                {
                    mWriter.WriteMessage($"\nDeleteAllPanelGroups failed: {ex.Message}");
                    Test1.Telemetry.Telemetry.TrackException(ex, nameof(BranchCmd) + ".DeleteAllPanelGroups");
                    // The commit runs even on failure, so erasures already made are kept. The
                    // early return skips the numbering reset and the cache clear.
                    tr.Commit();
                    return result;
                }
            }

            // Reset group numbering to 1 so deletes + recreates stay consistent.
            try { mDrawingProperties.Default.PanelGroupNumber = 1; } catch { }
            // Snapshot and cache refer to groups that no longer exist. After this, a revert
            // reports nothing to revert.
            _lastAutoFillSnapshot = null;
            _preSolvedCache.Clear();

            mWriter.WriteMessage($"\nDeleted {deleted} panel group(s).");
            result[0] = "DeleteAll";
            result[1] = deleted.ToString();
            return result;
        }
    }
}
