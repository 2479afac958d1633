/*
 * Finds every model-space block reference whose extension dictionary carries the panel-group key,
 * reads and heals each group's data, and then strings the groups in one pass. When merging is
 * enabled, merge steps from PanelGroupMergePlanner rebuild survivor blocks and erase absorbed ones
 * inside a single transaction. After that commit, the drawn list, the outline map, the id map and
 * the pre-solved cache are rewritten to match. Each solvable group is then sent to the
 * auto-balance cache, to an earlier group with the same pattern, to the local solver or to one
 * batched cloud request, and local results that leave modules unsequenced fall through to the
 * cloud. The draw phase parses each response into mMatrixJsonSolved, draws strings through
 * StringPlacement, saves all assignments in one batch and raises the drawing's next string number.
 * Both the empty-scan path and a completed draw raise DeepSearchPoller.RaiseSolveCompleted.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Data;
using System.Linq;
using System.Data.SQLite;
using System.IO.Compression;
using System.Collections.Concurrent;
using System.Diagnostics;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Input;
using Autodesk.AutoCAD.Runtime;
using System.Text.RegularExpressions;
using Leaf.xDialog.BannerStyle;
using Leaf;
using ObteVio;
using ObteVio.Panels.Shading;
using Leaf.Branch.Utilities;
using Attachment = Leaf.xNet.Attachment;
using Telemetry = Test1.Telemetry.Telemetry;
using static ObteVio.PanelGroupAssignments;
using Test1;
using ObteVio.Panels;
using Leaf.AutoCad;
using ObteVio.PanelGroups;

#pragma warning disable CA1416 // This call site is reachable on all platforms.

namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        /// <summary>
        /// The only await is the cloud batch, so scanning, merging, routing and local solving all
        /// finish before the method yields. Drawing, saving and the completion event follow once
        /// the cloud results are back.
        /// </summary>
        public async Task SolveGroups()
        {
            // Runs before the scan so that the invalid-group prompt used in the preflight below
            // starts from a reset state for this solve.
            ResetInvalidPanelGroupPromptForSolve();

            // Settings are synced before anything reads them; the merge toggle, tag colour, string
            // layer, string width and MPPT defaults used later all come from
            // mDrawingProperties.Default.
            mDrawingProperties.Default.SyncFromGlobalSettings();

            // Keeps the original scan result; merges later change only the copy in drawn, so the
            // final summary and the completion event still count the groups as scanned.
            List<ObjectId> panelGroupIds = new List<ObjectId>();
            // Read-only scan; nothing is opened for write here, so committing only ends the
            // transaction.
            using (Transaction mTransForScan = mDb.TransactionManager.StartTransaction())
            {
                // A block counts as a panel group when its extension dictionary holds the
                // PanelGroup key, whichever layer the block is inserted on.
                try
                {
                    // Only model space is walked, so panel-group blocks in paper-space layouts or
                    // nested inside other block definitions are not found.
                    var ms = (BlockTableRecord)mTransForScan.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(mDb), OpenMode.ForRead);
                    foreach (ObjectId blkId in ms)
                    {
                        // The as-cast skips lines, polylines, text and any other non-block entity
                        // in model space without throwing.
                        var br = mTransForScan.GetObject(blkId, OpenMode.ForRead) as BlockReference;
                        // Block references without an extension dictionary cannot hold the
                        // panel-group entry, so they are skipped before any dictionary is opened.
                        if (br == null)
                            continue;
                        var extId = br.ExtensionDictionary;
                        if (extId == ObjectId.Null)
                            continue;
                        var extDict = mTransForScan.GetObject(extId, OpenMode.ForRead) as DBDictionary;
                        if (extDict == null || !extDict.Contains("LEAF-PANELGROUP"))
                            continue;
                        panelGroupIds.Add(blkId);
                    }
                }
                catch (System.Exception ex)
                {
                    // A failure part-way through keeps the ids gathered so far, and the solve goes
                    // on with that partial list rather than stopping.
                    mWriter.WriteMessage($"\n[PanelGroupsSolveAsync] Panel-group scan failed: {ex.Message}");
                }
                // Commit runs on both the normal path and the failure path, because the catch does
                // not leave the using block.
                mTransForScan.Commit();
            }

            mWriter.WriteMessage($"\n{FormatPanelGroupsSolveStartMessage(panelGroupIds.Count)}");

            // With nothing to solve, listeners still receive a completion event, with every count
            // zero and no polling started.
            if (panelGroupIds.Count == 0)
            {
                DeepSearchPoller.RaiseSolveCompleted(new DeepSearchPoller.SolveCompletedEventArgs
                {
                    GroupCount = 0,
                    SolvedCount = 0,
                    StringsDrawn = 0,
                    HasFailures = false,
                    PollingStarted = false
                });
                return;
            }

            // Wraps the scanned ids in a SelectionResult so the rest of the method walks them the
            // same way as a user selection.
            SelectionResult result = new SelectionResult(PromptResultStatus.OK, panelGroupIds.ToArray());

            if (result != null && result.Count > 0)
            {
                List<PanelGroupData> pgDataList = new List<PanelGroupData>();
                int totalGridPtCount = 0;

                // Read once for the whole solve; when it is false, the per-group loop below
                // discards every collected group and nothing is solved or drawn.
                bool useStringLength = GetStringLength(fromSolvingPanelGroup: true);

                // One read transaction for the whole loop.
                var mergeOutlines = new Dictionary<ObjectId, PanelGroupData>();
                // One healing map is shared by every group in the loop and keyed
                // case-insensitively, so entries written while healing one group are visible when
                // the next group is healed.
                var mergeHealed =
                    new Dictionary<string, Dictionary<string, Rectangle>>(StringComparer.OrdinalIgnoreCase);
                using (var tr = mDb.TransactionManager.StartTransaction())
                {
                    foreach (var panelGroupId in result)
                    {
                        // ReadBlockGroupData may return null; healing is skipped in that case, but
                        // the null is still stored so every scanned id has an entry for the
                        // lookups by id that follow.
                        var pgData = ReadBlockGroupData(tr, panelGroupId);
                        if (pgData != null)
                            HealMatrixPositions(tr, pgData, mergeHealed);
                        mergeOutlines[panelGroupId] = pgData;
                    }
                    // Committing after the whole loop lets the healing step write through the same
                    // transaction that read the data.
                    tr.Commit();
                }
                // drawn starts as a copy of the scanned ids in scan order; merges overwrite a
                // survivor's slot and remove absorbed ids, and the solve loop walks this list
                // instead of panelGroupIds.
                var drawn = new List<ObjectId>(panelGroupIds);

                // ── PANEL GROUP MERGE (gated by the Panel Group Merge toggle) ────────
                // Planning runs from unioned membership and outline edges (PanelGroupMergePlanner).
                if (mDrawingProperties.Default.PanelGroupMergeEnabled)
                {
                    // Everything from collecting candidates to applying steps is inside this try,
                    // so a throw at any point lands in the catch below with the apply transaction
                    // never committed.
                    try
                    {
                        // Zone membership index; null = no evidence.
                        var panelZoneIndex = mDrawingProperties.Default?.BuildPanelZoneIndex();

                        // candidates feeds the planner, pgById maps each candidate id back to its
                        // data, and lengthsByZone gives the planner one string length per zone.
                        var candidates = new List<MergeCandidate>();
                        var pgById = new Dictionary<string, PanelGroupData>(StringComparer.Ordinal);
                        var lengthsByZone = new Dictionary<string, int>(StringComparer.Ordinal);
                        using (var tr = mDb.TransactionManager.StartTransaction())
                        {
                            foreach (var panelGroupId in drawn)
                            {
                                var pg = mergeOutlines[panelGroupId];
                                // Null or unsolvable groups never become candidates, so they can
                                // be neither merged nor erased.
                                if (!HasSolvablePanelGroupData(pg))
                                    continue;
                                var outlines = new List<IReadOnlyList<(double X, double Y)>>();
                                // The polylines are read only to copy their vertices into plain
                                // (X, Y) tuples; the finally block disposes them even if reading a
                                // vertex throws.
                                var pls = pg.GetPolylineOutlines(tr);
                                try
                                {
                                    foreach (var pl in pls)
                                    {
                                        var edges = new List<(double X, double Y)>();
                                        for (int vi = 0; vi < pl.NumberOfVertices; vi++)
                                        {
                                            var v = pl.GetPoint2dAt(vi);
                                            edges.Add((v.X, v.Y));
                                        }
                                        outlines.Add(edges);
                                    }
                                }
                                finally
                                {
                                    foreach (var pl in pls)
                                        pl.Dispose();
                                }
                                // The candidate id is the stored handle, falling back to the
                                // block's own handle; the plan steps and pgById both use this same
                                // id.
                                string cid = pg.handle ?? pg.blockObjectId.Handle.ToString();
                                // The zone starts as the group's own electrical zone name, or
                                // empty when the group has no JSON or no zone.
                                string zid = pg.panelGroupJson?.ElectricalZoneName ?? "";
                                var zset = new HashSet<string>(StringComparer.Ordinal);
                                // When a zone index exists, every member panel is looked up by
                                // upper-cased handle; if all members found map to exactly one
                                // zone, that zone replaces the JSON zone. Example: members in
                                // zones A and A give A; members in A and B keep the JSON zone and
                                // mark the candidate unresolved.
                                if (panelZoneIndex != null && panelZoneIndex.Count > 0)
                                {
                                    foreach (var h in PanelGroupMergePlanner.UnionMembership(
                                        pg.panelGroupJson.PanelHandlesList,
                                        pg.panelGroupJson.AddedPanelHandlesList))
                                    {
                                        string zRef;
                                        if (panelZoneIndex.TryGetValue(h.ToUpperInvariant(), out zRef)
                                            && !string.IsNullOrEmpty(zRef))
                                            zset.Add(zRef);
                                    }
                                    if (zset.Count == 1) zid = zset.Single();
                                }
                                // The group's own string length is resolved for the zone just
                                // chosen, so a zone taken from membership can change the length
                                // the planner sees.
                                int ownLen = ResolveGroupStringLength(pg, zid);
                                // ZoneResolved is true for zero or one membership zone, and Count
                                // is the number of matrix cells whose Code is 1.
                                candidates.Add(new MergeCandidate
                                {
                                    Id = cid, ZoneId = zid, StringLen = ownLen,
                                    ZoneResolved = zset.Count <= 1,
                                    Count = pg.matrixJson.Rows.Sum(r => r.Panels.Count(p => p.Code == 1)),
                                    Outlines = outlines,
                                });
                                // Add throws on a repeated id, which lands in the outer catch and
                                // skips merging for the whole solve.
                                pgById.Add(cid, pg);
                                // The first group met in a zone fixes that zone's length for the
                                // planner. Example: groups in zone Z1 resolving to 20 and then 18
                                // make the lookup return 20.
                                if (!lengthsByZone.ContainsKey(zid))
                                    lengthsByZone.Add(zid, ownLen);
                            }
                            tr.Commit();
                        }

                        // The zone lookup indexes lengthsByZone directly, so a step asking for an
                        // unknown zone throws into the outer catch; the last argument is four
                        // times the normalized module scale.
                        var plan = PanelGroupMergePlanner.Plan(
                            candidates,
                            z => lengthsByZone[z],
                            m => mWriter?.WriteMessage(m),
                            4d * ModuleScaleResolver.NormalizeScale(mModuleScaleDU));

                        // The working map is updated after every applied step, so a later step may
                        // name as its survivor a group produced by an earlier step.
                        var working = new Dictionary<string, PanelGroupData>(pgById, StringComparer.Ordinal);
                        // Each entry records the received and removed block ids, the merged data
                        // and every id or handle under which the two groups may be cached, for
                        // bookkeeping after commit.
                        var applied = new List<(ObjectId received, ObjectId removed, PanelGroupData data, string survivorId, string absorbedId, string[] merged)>();
                        var applyMessages = new List<string>();
                        // One transaction holds every step, so either all planned merges are
                        // committed together or none are.
                        using (var tr = mDb.TransactionManager.StartTransaction())
                        {
                            foreach (var step in plan)
                            {
                                // Both lookups throw when a step names an id that was absorbed
                                // earlier or was never a candidate.
                                var survivor = working[step.SurvivorId];
                                var absorbed = working[step.AbsorbedId];

                                // Merge mutates copies, never the working cache's objects.
                                ObjectId survivorId = survivor.blockObjectId;
                                // The JSON round trip gives the merged data its own panel-group
                                // and matrix objects, so the edits below leave the survivor's
                                // cached JSON untouched; the other fields are assigned directly
                                // from the survivor.
                                var merged = new PanelGroupData(survivorId)
                                {
                                    panelGroupJson = JsonConvert.DeserializeObject<PanelGroupJson>(JsonConvert.SerializeObject(survivor.panelGroupJson)),
                                    matrixJson = JsonConvert.DeserializeObject<MatrixJson>(JsonConvert.SerializeObject(survivor.matrixJson)),
                                    panelDef = survivor.panelDef, name = survivor.name, handle = survivor.handle,
                                    insPt = survivor.insPt, rowAngle = survivor.rowAngle, rowCount = survivor.rowCount,
                                    Modify = survivor.Modify, Sequences = survivor.Sequences,
                                };
                                // The survivor adopts the planned zone when it differs from its own.
                                if (!string.IsNullOrEmpty(step.ZoneId)
                                    && !string.Equals(merged.panelGroupJson.ElectricalZoneName,
                                                      step.ZoneId, StringComparison.Ordinal))
                                {
                                    // The old zone is kept only for the message that reports the
                                    // change.
                                    var originalZone = merged.panelGroupJson.ElectricalZoneName;
                                    merged.panelGroupJson.ElectricalZoneName = step.ZoneId;
                                    applyMessages.Add(
                                        $"\n[Leaf Solar] Panel group merge: \"{survivor.name}\" zone "
                                        + $"\"{originalZone}\" -> \"{step.ZoneId}\" (from module membership)");
                                }

                                // Pure union of both members' handles.
                                merged.panelGroupJson.PanelHandlesList =
                                    PanelGroupMergePlanner.UnionMembership(
                                        survivor.panelGroupJson.PanelHandlesList,
                                        survivor.panelGroupJson.AddedPanelHandlesList,
                                        absorbed.panelGroupJson.PanelHandlesList,
                                        absorbed.panelGroupJson.AddedPanelHandlesList);
                                // The added handles are now part of the main membership list, so
                                // the added list is cleared to avoid counting them twice.
                                merged.panelGroupJson.AddedPanelHandlesList = new List<string>();

                                // The merged membership must match the plan exactly. Example:
                                // survivor 30 and absorbed 24 planned as 54, but a list of 52
                                // throws and abandons every merge in this solve.
                                if (merged.panelGroupJson.PanelHandlesList.Count != step.CombinedCount)
                                    throw new InvalidOperationException(
                                        $"Panel group merge membership {merged.panelGroupJson.PanelHandlesList.Count} "
                                        + $"does not match the planned {step.CombinedCount}.");

                                // A throw propagates to the outer catch: the shared transaction is
                                // never committed, so this merge applies in full or not at all.
                                try
                                {
                                    // Rebuilds the survivor block from the merged data at the
                                    // step's string length while keeping existing string numbers;
                                    // a false return becomes an exception so it takes the same
                                    // path as a throw.
                                    if (!RebuildPanelGroupBlockFromPgd(tr, merged, step.StringLen,
                                            preserveStringNumbers: true))
                                        throw new InvalidOperationException("Panel group merge rebuild failed.");

                                    // Erase the absorbed block only once the rebuild has succeeded.
                                    ((DBObject)tr.GetObject(absorbed.blockObjectId, OpenMode.ForWrite)).Erase();
                                }
                                catch (System.Exception ex)
                                {
                                    // The failure is recorded under its own telemetry key before
                                    // being rethrown to the outer handler, which records it again
                                    // under the general merge key.
                                    Telemetry.TrackException(ex, "BranchCmd.PanelGroupMerge.Rebuild");
                                    throw;
                                }

                                // Both plan ids and both handle forms are recorded because the
                                // solve loop keys the pre-solved cache by pgd.handle or by the
                                // block handle, and either form may be present.
                                applied.Add((survivorId, absorbed.blockObjectId, merged, step.SurvivorId,
                                    step.AbsorbedId, new[]
                                    {
                                        step.SurvivorId,
                                        survivor.handle ?? survivorId.Handle.ToString(),
                                        step.AbsorbedId,
                                        merged.handle,
                                    }));
                                // Replacing the survivor and dropping the absorbed id keeps the
                                // working map in step with the drawing inside the open
                                // transaction.
                                working[step.SurvivorId] = merged;
                                working.Remove(step.AbsorbedId);
                                applyMessages.Add(
                                    $"\n[Leaf Solar] Panel group merge applied: \"{absorbed.name}\" " +
                                    $"into \"{survivor.name}\" ({step.CombinedCount} panels at {step.StringLen})");
                            }
                            // Reached only when every step rebuilt and erased without throwing.
                            tr.Commit();
                        }

                        // Bookkeeping runs only after the commit, so a skipped merge leaves drawn,
                        // mergeOutlines, pgById and the cache exactly as they were.
                        foreach (var a in applied)
                        {
                            mergeOutlines.Remove(a.removed);
                            mergeOutlines.Remove(a.received);
                            mergeOutlines[a.data.blockObjectId] = a.data;
                            // The merged data keeps the survivor's block id, so the survivor's
                            // slot in drawn is rewritten in place and solve order stays the scan
                            // order minus absorbed groups.
                            drawn[drawn.IndexOf(a.received)] = a.data.blockObjectId;
                            drawn.Remove(a.removed);
                            pgById[a.survivorId] = a.data;
                            pgById.Remove(a.absorbedId);
                            // Drop every cache entry for the merged groups.
                            foreach (var handle in a.merged)
                                _preSolvedCache.TryRemove(handle, out _);
                        }
                        // Messages are held until after the commit so they describe only merges
                        // that actually landed.
                        foreach (var line in applyMessages)
                            mWriter?.WriteMessage(line);
                        mWriter?.WriteMessage($"\n[Leaf Solar] Panel group merge: {applied.Count} merge(s) applied.");
                    }
                    catch (System.Exception ex)
                    {
                        // Conservative: a thrown plan leaves the drawing exactly as it was.
                        mWriter?.WriteMessage($"\n[Leaf Solar] Panel group merge skipped: {ex.Message} (no merges applied; the drawing is unchanged)");
                        Telemetry.TrackException(ex, "BranchCmd.PanelGroupMerge");
                    }
                }

                // Walks the possibly merged list; each id is still present in mergeOutlines
                // because bookkeeping re-inserts survivors and removes only absorbed ids.
                foreach (var panelGroupId in drawn)
                {
                    PanelGroupData pgData = mergeOutlines[panelGroupId];

                    // Groups failing this check are dropped quietly and are not listed among
                    // failed groups later.
                    if (HasSolvablePanelGroupData(pgData))
                    {
                        if (useStringLength)
                        {
                            // Recomputed for each group before that group's island and added
                            // panels are placed.
                            calculatePlusMinus();

                            //insert island and added panels
                            PlaceIslandAndAddedPanels(pgData);

                            // Give the matrix resolved sequences when it still needs them.
                            int groupStringLen = ResolveGroupStringLength(pgData);
                            int groupModuleCount = pgData.matrixJson.Rows.Sum(r => r.Panels.Count(p => p.Code == 1));
                            // When the matrix still needs sequences, they become [length,
                            // length-1, stacks, 0]. Example: 50 modules at length 20 give stacks =
                            // ceil(2.5) = 3 and sequences {20, 19, 3, 0}; a group with no modules
                            // gets one stack.
                            if (PreSolvedCacheRule.NeedsResolvedSequences(
                                pgData.matrixJson.Sequences, groupStringLen, groupModuleCount))
                            {
                                int groupStacks = groupModuleCount > 0 ? (int)Math.Ceiling(groupModuleCount / (double)groupStringLen) : 1;
                                pgData.matrixJson.Sequences = new List<int> { groupStringLen, groupStringLen - 1, groupStacks, 0 };
                            }

                            // Only groups that passed every step above reach the solve, and their
                            // order in pgDataList sets the index used by every array below.
                            pgDataList.Add(pgData);
                            totalGridPtCount += pgData.matrixJson.MatrixSize(); ;
                        }
                        else
                        {
                            // With string length off, the whole list is discarded, so the method
                            // ends without solving, drawing or raising the completion event.
                            pgDataList = null;
                            break;
                        }

                    }

                }

                if (pgDataList != null && pgDataList.Count() > 0)
                {
                    // ── Jumper planner ────────────────────────────────────────────
                    // Runs after the per-group island/added-panel transform above and before
                    // the solve. Rewrites the matrices in place and reports what it added.
                    if (pgDataList.Count > 0)
                    {
                        // Panel width and height come from the first group only and are used for
                        // all groups; the jumper planner is skipped when that definition is
                        // missing or has a non-positive size.
                        double pDu = pgDataList[0].panelDef?.mWidth ?? 0;
                        double pDv = pgDataList[0].panelDef?.mHeight ?? 0;
                        if (pDu > 0 && pDv > 0)
                        {
                            var jumperPlan = JumperPlanner.Plan(pgDataList, mPanelsInSequence, pDu, pDv,
                                msg => mWriter.WriteMessage(msg));
                            if (jumperPlan.Strings.Count > 0)
                            {
                                // ApplyToMatrices rewrites the groups' matrices in place, which is
                                // why every pre-solved entry is cleared and not only those for the
                                // changed groups.
                                JumperPlanner.ApplyToMatrices(jumperPlan, pgDataList, mPanelsInSequence);
                                // Matrices changed shape: any auto-balance pre-solved cache is for
                                // the old shape and must not be reused.
                                _preSolvedCache.Clear();
                                mWriter.WriteMessage(
                                    $"\nJumper planner: {jumperPlan.Strings.Count} jumper string(s) " +
                                    $"across {jumperPlan.Strings.Select(s => s.GroupHandle).Distinct().Count()} group(s)");
                            }
                            // Diagnostics are printed even when no jumper string was added.
                            foreach (var diag in jumperPlan.Diagnostics)
                                mWriter.WriteMessage($"\n  Jumper: {diag}");
                        }
                    }

                    ProgressHelper.Show("Solving Panel Groups");
                    // Set before solving starts so progress is reported during the solve and draw
                    // phases.
                    mDisplayProgress = true;

                    var tagColor = GetColorFromDescription(mDrawingProperties.Default.TagColor);

                    // The debug helper's output goes to the command line for the length of this
                    // session.
                    SolverDebugHelper.LogMessage = msg => mWriter.WriteMessage(msg);
                    SolverDebugHelper.StartSession();

                    // Groups with the same pattern signature are solved once; the solved
                    // string topology is reused for the repeats.
                    Func<PanelGroupData, bool> isCloudExact = pg =>
                    {
                        // Rows must all have the same length. A row passes when its Code-1 cells
                        // form one unbroken run, and zeros before the first or after the last
                        // module are allowed. Example: [0,1,1,1] passes, [1,0,1,1] returns false,
                        // and an all-zero row is skipped. A result of true sends the group to the
                        // local solver.
                        var rows = pg.matrixJson.Rows;
                        if (rows == null || rows.Count == 0)
                            return false;
                        int firstLen = rows[0].Panels.Count;
                        if (!rows.All(r => r.Panels.Count == firstLen))
                            return false; // ragged → cloud handles normalize/gap-split
                        bool hasHole = rows.Any(r => r.Panels.Any(p => p.Code != 1));
                        if (!hasHole)
                            return true; // clean rectangle
                        // Interior-gap shapes fit; end-trim shapes do not.
                        foreach (var r in rows)
                        {
                            int lo = -1, hi = -1;
                            for (int k = 0; k < r.Panels.Count; k++)
                                if (r.Panels[k].Code == 1) { if (lo == -1) lo = k; hi = k; }
                            if (lo == -1)
                                continue; // empty row
                            for (int k = lo; k <= hi; k++)
                                if (r.Panels[k].Code != 1)
                                    return false; // end-trim / internal concave notch
                        }
                        return true;
                    };
                    // Indexed like pgDataList; a null entry means no solution, and the draw phase
                    // lists that group as failed.
                    var solvedJsonArray = new string[pgDataList.Count];
                    var localIdx = new List<int>();
                    var cloudIdx = new List<int>();
                    // Counts groups dropped by the preflight; those groups keep a null slot and
                    // are reported as failed at draw time.
                    int patternUnstringableCount = 0;
                    // patternSources maps a signature to the first group that will carry a
                    // solution; reusedSources maps each later group to that source index, and a
                    // source's index is always lower than its target's.
                    var patternSources = new Dictionary<string, int>(StringComparer.Ordinal);
                    var reusedSources = new Dictionary<int, int>();
                    int autoBalancePreSolvedCount = 0;
                    for (int i = 0; i < pgDataList.Count; i++)
                    {
                        PanelGroupData pgd = pgDataList[i];
                        // This identity is the pre-solved cache key, matching the handle forms
                        // cleared after merges.
                        var identityHandle = pgd.handle ?? pgd.blockObjectId.Handle.ToString();
                        string stringLengthSource = pgd.panelGroupJson?.ElectricalZoneName;
                        // Item2 reports where the length came from; only zone- or tracker-derived
                        // lengths are printed, together with their basis.
                        var solveResolution = ResolveGroupStringLengthWithSource(pgd, stringLengthSource);
                        int resolvedStringLength = solveResolution.Item1;
                        if (solveResolution.Item2 != PanelGroupStringLengthSource.Fixed)
                        {
                            var basis = solveResolution.Item2 == PanelGroupStringLengthSource.Zone
                                ? $"zone \"{stringLengthSource}\""
                                : $"tracker, {pgd.panelGroupJson.ModuleSlots} module slots";
                            mWriter.WriteMessage(
                                $"\n{pgd.name ?? $"Group {i + 1}"}: {resolvedStringLength} modules per string ({basis}).");
                        }
                        int totalPanels = pgd.matrixJson.Rows.Sum(r => r.Panels.Count(p => p.Code == 1));
                        // Only splits[1] is read: its first entry is taken as the string count and
                        // its second as a candidate length, and the group is unstringable only
                        // when both are zero.
                        var splits = BranchCmdCore.StringComboCalculator.StringComboFunc(resolvedStringLength, totalPanels);
                        int numStrings = splits[1][0];
                        int candidateLen = splits[1][1];
                        // Unstringable only when nothing at all can be placed.
                        if (numStrings == 0 && candidateLen == 0)
                        {
                            // Declining the prompt closes progress and leaves the method without
                            // drawing anything or raising the completion event.
                            if (!ShouldContinueAfterInvalidPanelGroup(
                                    pgd, totalPanels, resolvedStringLength, candidateAvailable: false, out var drawProgressMayHaveMoved)) {
                                ProgressHelper.Close();
                                return;
                            }
                            patternUnstringableCount++;
                            solvedJsonArray[i] = null;
                            // The prompt may have disturbed the progress window, so it is shown
                            // again and the message queue is pumped once; a failure while pumping
                            // is only recorded.
                            if (drawProgressMayHaveMoved) {
                                ProgressHelper.Show("Solving Panel Groups");
                                try { System.Windows.Forms.Application.DoEvents(); } catch (System.Exception stepEx) { Telemetry.TrackExceptionNoThrow(stepEx, "BranchCmd.SolveGroups.ProgressPump"); }
                            }
                            continue;
                        }

                        // The signature combines the matrix and the resolved length; an empty
                        // signature turns pattern reuse off for this group.
                        string patternSignature = StringSolvePatternReuse.BuildSignature(pgd.matrixJson, resolvedStringLength);

                        // Reuse the auto-balance cache only when its strings fit the resolved length.
                        bool hasPreSolvedResult = _preSolvedCache.TryGetValue(identityHandle, out var cachedEntry);
                        int? cachedLargestString = hasPreSolvedResult
                            ? SolveResponseStringSizes.Largest(cachedEntry.ResponseJson)
                            : (int?)null;
                        // The message only explains the rejection; whether the cache is actually
                        // used is decided by PreSolvedCacheRule.Matches below.
                        if (hasPreSolvedResult && (!cachedLargestString.HasValue || cachedLargestString.Value > resolvedStringLength))
                        {
                            mWriter.WriteMessage(
                                $"\nGroup {i + 1}: cached auto-balance strings were " +
                                $"{(cachedLargestString.HasValue ? cachedLargestString.Value.ToString() : "unreadable")}" +
                                $" modules, not {resolvedStringLength}; solving again.");
                        }
                        // Branch order matters: a matching cache entry beats pattern reuse,
                        // pattern reuse beats local solving, and anything left goes to the cloud.
                        if (hasPreSolvedResult
                            && PreSolvedCacheRule.Matches(
                                cachedEntry.PanelsPerString, cachedEntry.PanelCount,
                                resolvedStringLength, totalPanels,
                                !string.IsNullOrEmpty(cachedEntry.ResponseJson),
                                cachedLargestString))
                        {
                            solvedJsonArray[i] = cachedEntry.ResponseJson;
                            autoBalancePreSolvedCount++;
                            // A cached group becomes a pattern source only when no earlier group
                            // already owns the signature.
                            if (!string.IsNullOrEmpty(patternSignature) && !patternSources.ContainsKey(patternSignature))
                                patternSources[patternSignature] = i;
                        }
                        else if (!string.IsNullOrEmpty(patternSignature)
                            && patternSources.TryGetValue(patternSignature, out int sourceIndex))
                        {
                            // The target takes no solver call; its response is derived after all
                            // solving from the source's response, which may be cached, local or
                            // cloud.
                            reusedSources[i] = sourceIndex;
                        }
                        else if (isCloudExact(pgd))
                        {
                            // Clean rectangles and interior-gap shapes are solved locally.
                            if (!string.IsNullOrEmpty(patternSignature))
                                patternSources[patternSignature] = i;
                            // Local and cloud candidates both register as sources before solving,
                            // because reuse runs only after every solve has filled
                            // solvedJsonArray.
                            localIdx.Add(i);
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(patternSignature))
                                patternSources[patternSignature] = i;
                            cloudIdx.Add(i);
                        }
                    }

                    if (autoBalancePreSolvedCount > 0)
                    {
                        mWriter.WriteMessage(
                            $"\n{autoBalancePreSolvedCount} group(s) - using pre-solved cache from auto-balance");
                    }

                    if (patternUnstringableCount > 0)
                    {
                        WriteStringingPerf($"\n[StringingPerf] Preflight skipped {patternUnstringableCount} unstringable panel group(s) before solver routing.");
                    }

                    if (reusedSources.Count > 0)
                    {
                        WriteStringingPerf($"\n[StringingPerf] Pattern reuse queued: {reusedSources.Count} repeated panel group(s) will reuse solved string topology.");
                    }

                    if (localIdx.Count > 0)
                    {
                        mWriter.WriteMessage($"\n{FormatPanelGroupsSolveRouteMessage(localIdx.Count, "simple", "local")}");
                        // Results come back in batch order, so localResults[k] belongs to group
                        // localIdx[k].
                        var localBatch = localIdx.Select(j => pgDataList[j]).ToList();
                        var localResults = SolveBatchLocal(localBatch);
                        for (int k = 0; k < localResults.Count; k++)
                        {
                            // A local solve that leaves modules unsequenced goes to the cloud pass.
                            bool cannotDraw = false;
                            // An empty local result, or one with any Code-1 cell left at Seq 0, is
                            // retried in the cloud pass.
                            if (!string.IsNullOrEmpty(localResults[k]))
                            {
                                try
                                {
                                    // A result that fails to parse leaves cannotDraw false and is
                                    // kept, so it is reported as failed when parsing in the draw
                                    // phase.
                                    var parsedLocal = JsonConvert.DeserializeObject<MatrixJson>(localResults[k]);
                                    if (parsedLocal?.Rows != null &&
                                        parsedLocal.Rows.SelectMany(r => r.Panels).Any(p => p.Code == 1 && p.Seq == 0))
                                        cannotDraw = true;
                                }
                                catch { }
                            }
                            else cannotDraw = true;

                            // Appending here keeps the retries in the single cloud request below.
                            if (cannotDraw)
                                cloudIdx.Add(localIdx[k]);
                            else
                                solvedJsonArray[localIdx[k]] = localResults[k];
                        }
                    }

                    // Route the rest to the cloud in one request.
                    if (cloudIdx.Count > 0)
                    {
                        mWriter.WriteMessage($"\n{FormatPanelGroupsSolveRouteMessage(cloudIdx.Count, "cloud-routed", "cloud")}");
                        var cloudBatch = cloudIdx.Select(j => pgDataList[j]).ToList();
                        // Results align by position with cloudIdx, so each one is written back to
                        // its group's slot.
                        var cloudResults = await SolveBatchAsync(cloudBatch);
                        for (int k = 0; k < cloudResults.Count; k++)
                            solvedJsonArray[cloudIdx[k]] = cloudResults[k];
                    }

                    int patternAppliedCount = 0;
                    int patternFallbackCount = 0;
                    // Snapshot of the cloud-solved indices taken before reuse adds more to
                    // cloudIdx.
                    var repeatedSources = new HashSet<int>(cloudIdx);
                    // Targets are handled in ascending order; a source that ended with no response
                    // makes TryBuildResponseForTarget fail, the target stays null and is counted
                    // as a fallback.
                    foreach (var assignment in reusedSources.OrderBy(kvp => kvp.Key))
                    {
                        if (StringSolvePatternReuse.TryBuildResponseForTarget(
                            solvedJsonArray[assignment.Value],
                            pgDataList[assignment.Key].matrixJson,
                            out string reusedResponseJson))
                        {
                            solvedJsonArray[assignment.Key] = reusedResponseJson;
                            patternAppliedCount++;
                            // A target copied from a cloud-solved source is added to cloudIdx
                            // alongside its source.
                            if (repeatedSources.Contains(assignment.Value))
                                cloudIdx.Add(assignment.Key);
                        }
                        else
                            patternFallbackCount++;
                    }

                    if (patternAppliedCount > 0)
                        WriteStringingPerf($"\n[StringingPerf] Pattern reuse applied: {patternAppliedCount} repeated panel group(s) skipped solver calls.");

                    if (patternFallbackCount > 0)
                    {
                        WriteStringingPerf($"\n[StringingPerf] Pattern reuse skipped for {patternFallbackCount} group(s); representative response was unavailable or mismatched.");
                    }

                    // ===================================================================
                    //  DRAW PHASE
                    // ===================================================================
                    var seenJsons = new List<string>(solvedJsonArray);

                    // The total is the group count plus three, for the final commit, the batched
                    // save and the regen steps that follow the per-group loop.
                    ProgressHelper.RestartDeterminate(
                        "Drawing strings into the drawing", seenJsons.Count + 3,
                        $"0 of {seenJsons.Count} panel groups drawn.");
                    var groupsFailed = new List<string>();
                    int groupsSolved = 0, totalStringsDrawn = 0;

                    // Only the inverter's optimized flag is used here, to choose the annotation
                    // style for every group.
                    var _stringInverter = DBUtils.GetInverterFromDB(mSettings.InverterSelection);
                    var _batchWatch = Stopwatch.StartNew();
                    long _batchAddStringsMs = 0;
                    int _stringCount = 0;
                    int _assignmentOnlyGroups = 0, _assignmentOnlyStrings = 0, _visibleStringGeometryGroups = 0;
                    // Falls back to the active document when no document is bound to this command.
                    Document _boundDoc = mDoc ?? Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    // The bulk scope encloses the document lock and the whole draw loop, so both
                    // remain in force until every group is drawn and saved.
                    using (var zz1 = DrawingPerformanceOptimizer.BulkScope(_boundDoc, includeHandleHighWater: false))
                    {
                    using (var dLock = _boundDoc.LockDocument())
                    {
                        var _preInitWatch = Stopwatch.StartNew();
                        // This placement only creates the shared start and end blocks, layer and
                        // text style once; every group's placement receives their ids instead of
                        // creating them again.
                        var _initSp = new StringPlacement(this, tagColor, isOptimized: false);
                        _initSp.mStringLayer = mDrawingProperties.Default.StringLayer;
                        _initSp.mStringWidth = mDrawingProperties.Default.StringWidth;
                        _initSp.ApplyModuleScale(mModuleScaleDU);
                        _initSp.EnsureSharedResources();
                        var _sharedStartBlockId = _initSp.mStringStartBlockDefId;
                        var _sharedEndBlockId = _initSp.mStringEndBlockDefId;
                        var _preInitLayerId = _initSp.mPreInitLayerId;
                        var _preInitTextStyleId = _initSp.mPreInitTextStyleId;
                        _preInitWatch.Stop();
                        WriteStringingPerf($"\n[StringingPerf] PreInitSharedResources: {_preInitWatch.ElapsedMilliseconds}ms ({pgDataList.Count} groups queued)");

                        // Shared panel-definition cache for every group's placement.
                        var panelDefCache = new ObteVio.Panels.PanelEnumerator.PanelDefinitionCache();

                        // At 1000 or more groups, placements use stored panel geometry, skip
                        // optimizer blocks and share a batch session committed every 500 groups;
                        // otherwise each group gets its own committed session.
                        bool largeSolveFastDraw = seenJsons.Count >= 1000;
                        bool optimizedInverterAnnotation = _stringInverter != null && _stringInverter.solarEdgeOptimized;
                        if (largeSolveFastDraw)
                        {
                            WriteStringingPerf($"\n[StringingPerf] Large-solve fast draw enabled for {seenJsons.Count} group(s). Visible tags/endpoints will be drawn; optimizer symbols are deferred.");
                        }

                        var savePendingGroups = new List<PanelGroupData>(pgDataList.Count);
                        // Example: 3000 groups give a perf line every 150 groups and a progress
                        // update every 6 groups; 200 groups give every 50 and every group.
                        int _progressEvery = Math.Max(50, seenJsons.Count / 20);
                        int _fitEvery = Math.Max(1, seenJsons.Count / 500);
                        bool useBatchStringingSession = largeSolveFastDraw;
                        int _batchCommitEvery = largeSolveFastDraw ? 500 : 1000;
                        WriteStringingPerf($"\n[StringingPerf] Draw mode: skeleton=False, visibleAnnotations=True, storedPanelGeometry={largeSolveFastDraw}, skipOptimizerBlocks={largeSolveFastDraw}, batchSession={useBatchStringingSession}, batchSize={_batchCommitEvery}, optimizedInverter={optimizedInverterAnnotation}.");

                        BatchStringingSession drawSession = null;
                        int drawSessionGroupCount = 0;
                        int drawSessionCommittedGroups = 0;
                        int drawSessionCommitCount = 0;
                        long drawSessionCommitMs = 0;

                        BatchStringingSession OpenDrawSession() =>
                            new BatchStringingSession(mDb, _sharedStartBlockId, _sharedEndBlockId);

                        // Does nothing when no session is open or no group was added; after
                        // committing it clears the session so the next batched group opens a fresh
                        // one. Example: 1200 groups at 500 commit after 500 and 1000, and the
                        // final 200 at the end.
                        void CommitDrawSession()
                        {
                            if (drawSession == null || drawSessionGroupCount == 0)
                                return;
                            var commitWatch = Stopwatch.StartNew();
                            drawSession.Commit();
                            commitWatch.Stop();
                            drawSessionCommitMs += commitWatch.ElapsedMilliseconds;
                            drawSessionCommittedGroups += drawSessionGroupCount;
                            drawSessionCommitCount++;
                            drawSession = null;
                            drawSessionGroupCount = 0;
                        }

                        try
                        {
                            // Existing string curves are read once before any group is drawn, and
                            // every group's erase step works from this same set.
                            var initialExistingStringCurves = GetStrings(getCurves: true);

                            for (int i = 0; i < seenJsons.Count; i++)
                            {
                                PanelGroupData pgd = pgDataList[i];
                                // These instance fields are reassigned for each group;
                                // mMatrixJsonInput is later handed to KeepInputLayout with the
                                // solved matrix.
                                mMatrixJsonInput = pgd.matrixJson;
                                mPanelDef = pgd.panelDef;
                                // A missing or empty response marks the group failed and moves on
                                // without creating a placement.
                                if (seenJsons[i] == null
                                    || seenJsons[i] == "")
                                {
                                    groupsFailed.Add(pgd.name ??
                                        $"Group {i + 1}");
                                    continue;
                                }

                                JObject obj;
                                bool isHexStitched = false;
                                try
                                {
                                    // Two response shapes are accepted: a matrix with Rows, or a
                                    // data wrapper holding final_grid and best_result; any other
                                    // shape is counted as failed.
                                    obj = JObject.Parse(seenJsons[i]);
                                    if (obj["Rows"] != null)
                                    {
                                        mMatrixJsonSolved = JsonConvert.DeserializeObject(
                                            obj.ToString(), typeof(MatrixJson)) as MatrixJson;
                                    }
                                    else if (obj["data"] != null
                                        && obj["data"]["final_grid"] != null
                                        && obj["data"]["best_result"] != null)
                                    {
                                        isHexStitched = GridSplitHelper.IsStitchedResponse(obj);
                                        // The solved sequence length is copied into the grid
                                        // before deserializing so the solved matrix carries
                                        // Sequences; a missing info node throws and the catch
                                        // counts the group as failed.
                                        obj["data"]["final_grid"]["Sequences"] =
                                            obj["data"]["best_result"]["info"]["sequence_length"];
                                        mMatrixJsonSolved = JsonConvert.DeserializeObject(
                                            obj["data"]["final_grid"].ToString(),
                                            typeof(MatrixJson)) as MatrixJson;
                                    }
                                    else
                                    {
                                        groupsFailed.Add(pgd.name ??
                                            $"Group {i + 1}");
                                        continue;
                                    }
                                }
                                catch (System.Exception ex)
                                {
                                    groupsFailed.Add(pgd.name ??
                                        $"Group {i + 1}");
                                    mWriter.WriteMessage(
                                        $"\nError parsing response for {pgd.name}: {ex.Message}");
                                    Telemetry.TrackException(ex,
                                        "BranchCmd.ParseSolveResponse");
                                    continue;
                                }

                                // Counts parsed responses, whether or not any string geometry is
                                // drawn for them.
                                groupsSolved++;
                                bool includeStringInfoOnCloudErr =
                                    BranchCmd.IsInBlockPanelRefGroup(pgd);
                                var _sp = new StringPlacement(this, tagColor, isOptimized: false);
                                _sp.isOptimized = optimizedInverterAnnotation;
                                _sp.mDrawSkeletonOnly = false;
                                _sp.mPreferStoredPanelGeometry = largeSolveFastDraw;
                                _sp.mSkipOptimizerBlocks = largeSolveFastDraw;
                                _sp.SetPanelDefinitionCache(panelDefCache);
                                // Reading the solved matrix fills the previous-value fields that
                                // the numbering below continues from.
                                _sp.ReadSolvedMatrix(mInstallationDesign);

                                // Numbering continues from earlier values. Example: a previous
                                // largest string 12 starts this group at 13, and with no previous
                                // terminal the terminal number starts at 1.
                                _sp.mStringNumber = _sp.mPreviousLargestStringNumber.HasValue
                                    ? _sp.mPreviousLargestStringNumber.Value + 1 : 1;
                                _sp.mInverterNumber = _sp.mPreviousInverterNumber.HasValue
                                    ? _sp.mPreviousInverterNumber.Value : 1;
                                _sp.mNumStringPerMppt = _sp.mPreviousNumStringPerMppt.HasValue
                                    ? _sp.mPreviousNumStringPerMppt.Value
                                    : mDrawingProperties.Default.StringPerMppt;
                                // A zero or negative strings-per-MPPT value falls back to 3; the
                                // same holds for the MPPT count below.
                                if (_sp.mNumStringPerMppt <= 0) _sp.mNumStringPerMppt = 3;
                                _sp.mNumMppt = _sp.mPreviousNumMppt.HasValue
                                    ? _sp.mPreviousNumMppt.Value
                                    : mDrawingProperties.Default.NumMppt;
                                if (_sp.mNumMppt <= 0) _sp.mNumMppt = 3;
                                _sp.mTerminalNumber = _sp.mPreviousTerminalNumber.HasValue
                                    ? _sp.mPreviousTerminalNumber.Value + 1 : 1;
                                if (_sp.mPreviousNumStringPerMppt.HasValue)
                                    _sp.mNumStringPerMppt = _sp.mPreviousNumStringPerMppt.Value;
                                if (_sp.mPreviousNumInverterStrings.HasValue)
                                    _sp.mStringsOnInverter = _sp.mPreviousNumInverterStrings.Value;
                                else
                                    _sp.mStringsOnInverter = 0;
                                // The inverter capacity is the product of the two. Example: 3
                                // MPPTs times 3 strings each allow 9 strings per inverter.
                                _sp.mMaxStringsPerInverter = _sp.mNumMppt * _sp.mNumStringPerMppt;
                                _sp.mColorCtr = _sp.mPreviousColorIndex.HasValue
                                    ? _sp.mPreviousColorIndex.Value
                                    : 0;

                                _sp.mModify = pgd.Modify;
                                // Sequences come from the solved matrix first, then the group,
                                // then the input matrix, and finally a single entry holding
                                // mPanelsInSequence.
                                _sp.mSequences = mMatrixJsonSolved.Sequences
                                                 ?? pgd.Sequences
                                                 ?? pgd.matrixJson?.Sequences
                                                 ?? new List<int> { mPanelsInSequence };
                                _sp.mStringLayer = mDrawingProperties.Default.StringLayer;
                                _sp.mStringWidth = mDrawingProperties.Default.StringWidth;
                                _sp.ApplyModuleScale(mModuleScaleDU);

                                // Reuse the shared start/end block definitions instead of
                                // creating them again for every group.
                                _sp.mStringStartBlockDefId = _sharedStartBlockId;
                                _sp.mStringEndBlockDefId = _sharedEndBlockId;
                                _sp.mPreInitLayerId = _preInitLayerId;
                                _sp.mPreInitTextStyleId = _preInitTextStyleId;
                                _sp.mPreInitRegAppDone = true;
                                _sp.isOptimized = optimizedInverterAnnotation;

                                // Marks the polyline count before drawing, so the difference
                                // afterwards is the number of strings this group produced.
                                int startPolylineMark = _sp.mStringPolylinesAppended;
                                var drawWatch = Stopwatch.StartNew();
                                if (useBatchStringingSession)
                                {
                                    // The shared session is opened lazily, so a new one starts
                                    // after each batch commit.
                                    if (drawSession == null)
                                        drawSession = OpenDrawSession();
                                    WarnIfStringVoltageWindowViolated(_sp.mInverterNumber);
                                    // Old strings for the group are erased in the same transaction
                                    // that adds the new ones, so both land in the same commit.
                                    EraseGroupStrings(drawSession.Trans, pgd, initialExistingStringCurves);
                                    _sp.AddStringsToSession(drawSession);
                                    drawSessionGroupCount++;
                                    if (drawSessionGroupCount >= _batchCommitEvery)
                                        CommitDrawSession();
                                }
                                else
                                {
                                    WarnIfStringVoltageWindowViolated(_sp.mInverterNumber);
                                    // Each group commits its own transaction here, so a later
                                    // failure leaves earlier groups drawn.
                                    using (BatchStringingSession groupSession = OpenDrawSession())
                                    {
                                        EraseGroupStrings(groupSession.Trans, pgd, initialExistingStringCurves);
                                        _sp.AddStringsToSession(groupSession);
                                        groupSession.Commit();
                                    }
                                }
                                drawWatch.Stop();
                                _batchAddStringsMs += drawWatch.ElapsedMilliseconds;

                                int drawnStrings = _sp.mStringPolylinesAppended - startPolylineMark;
                                // When strings were placed but no polylines were counted, the
                                // string count is taken from the solved matrix instead.
                                if (drawnStrings <= 0 && _sp.mStringsWerePlaced)
                                    drawnStrings =
                                        BranchCmd.CountSolvedStrings(mMatrixJsonSolved);

                                if (drawnStrings > 0)
                                {
                                    _stringCount += drawnStrings;
                                    totalStringsDrawn += drawnStrings;
                                    _visibleStringGeometryGroups++;
                                }
                                else if (includeStringInfoOnCloudErr)
                                {
                                    // For groups in a block panel reference group that drew
                                    // nothing, solved strings are still counted as
                                    // assignment-only, without visible geometry.
                                    int solvedStrings = BranchCmd.CountSolvedStrings(mMatrixJsonSolved);
                                    if (solvedStrings > 0)
                                    {
                                        _stringCount += solvedStrings;
                                        _assignmentOnlyStrings += solvedStrings;
                                        _assignmentOnlyGroups++;
                                    }
                                }

                                // The stored matrix keeps the input layout, and panel assignments
                                // are filled from the solved matrix; the group is only queued here
                                // and saved in one batch after the loop.
                                pgd.matrixJson = GroupPanelSet.KeepInputLayout(
                                    mMatrixJsonInput, mMatrixJsonSolved, isHexStitched);
                                PopulatePanelAssignments(pgd, mMatrixJsonSolved);
                                savePendingGroups.Add(pgd);
                                // Fires every _progressEvery groups and always on the last group.
                                if ((i + 1) % _progressEvery == 0
                                    || i == seenJsons.Count - 1)
                                {
                                    double _rateNow = _stringCount /
                                        Math.Max(0.001, _batchWatch.Elapsed.TotalSeconds);
                                    WriteStringingPerf($"\n[StringingPerf] {i + 1}/{seenJsons.Count} groups | wall {_batchWatch.ElapsedMilliseconds}ms | AddStrings cum {_batchAddStringsMs}ms | strings {_stringCount} | rate {_rateNow:F1}/s");
                                }

                                if (i == 0 || (i + 1) % _fitEvery == 0 || i == seenJsons.Count - 1)
                                    ProgressHelper.UpdateProgress($"Drawing panel-group strings ({i + 1}/{seenJsons.Count})",
                                        i + 1, seenJsons.Count + 3);
                            }

                            ProgressHelper.UpdateProgress("Committing drawn string geometry...",
                                seenJsons.Count + 1, seenJsons.Count + 3);
                            // Commits whatever the batched session still holds after the last
                            // group.
                            CommitDrawSession();
                            if (drawSessionCommitCount > 0)
                                WriteStringingPerf($"\n[StringingPerf] BatchStringingSessionCommit: {drawSessionCommitMs}ms ({drawSessionCommittedGroups} groups across {drawSessionCommitCount} transaction(s))");
                            else if (!useBatchStringingSession)
                                WriteStringingPerf("\n[StringingPerf] Fast per-group string transactions used for AutoCAD 2023/net48.");

                            if (_assignmentOnlyGroups > 0)
                            {
                                WriteStringingPerf($"\n[StringingPerf] PVcase assignment fallback: {_assignmentOnlyGroups} group(s), {_assignmentOnlyStrings} logical string(s), visible geometry could not be resolved.");
                            }
                            if (panelDefCache.Built > 0 || panelDefCache.Hits > 0 || panelDefCache.Empty > 0)
                            {
                                WriteStringingPerf($"\n[StringingPerf] PanelRef template cache: {panelDefCache.Built} built, {panelDefCache.Hits} hits, {panelDefCache.Empty} empty.");
                            }

                            // One batched save for every group instead of one per group.
                            ProgressHelper.UpdateProgress("Saving string assignments to panel groups...",
                                seenJsons.Count + 2, seenJsons.Count + 3);
                            var saveWatch = Stopwatch.StartNew();
                            // One batched write covers every group queued above.
                            if (savePendingGroups.Count > 0)
                                SaveBlockGroupDataBatch(savePendingGroups);
                            saveWatch.Stop();
                            WriteStringingPerf($"\n[StringingPerf] SaveBlockGroupDataBatch: {saveWatch.ElapsedMilliseconds}ms ({savePendingGroups.Count} groups)");

                            if (groupsSolved > 0)
                            {
                                // The next string number is the larger of solved groups plus one
                                // and strings counted plus one. Example: 4 groups with 37 strings
                                // give 38; the stored value is only raised, never lowered.
                                int nextStringNumber = Math.Max(groupsSolved + 1, _stringCount + 1);
                                if (mDrawingProperties.Default.StringNumber < nextStringNumber)
                                    mDrawingProperties.Default.StringNumber = nextStringNumber;
                                mDrawingProperties.Save();
                            }
                        }
                        finally
                        {
                            // On a throw the open session is disposed without a commit; after a
                            // normal run it is already null.
                            drawSession?.Dispose();
                        }
                    }
                    }

                    ProgressHelper.UpdateProgress("Refreshing drawing graphics...",
                        seenJsons.Count + 3, seenJsons.Count + 3);
                    var regenPerf = Stopwatch.StartNew();
                    // Regen runs only when at least one group drew visible string geometry.
                    if (_visibleStringGeometryGroups > 0)
                        mPrompt.Regen();
                    else
                        WriteStringingPerf("\n[StringingPerf] Regen skipped: no visible string geometry was drawn.");
                    regenPerf.Stop();
                    _batchWatch.Stop();
                    // The rate divides by at least a millisecond, so a near-instant run cannot
                    // divide by zero.
                    double rate = _stringCount / Math.Max(0.001, _batchWatch.Elapsed.TotalSeconds);
                    string assignmentDetail = _assignmentOnlyStrings > 0
                        ? $" | visible strings {totalStringsDrawn} | assignment-only strings {_assignmentOnlyStrings}"
                        : "";
                    WriteStringingPerf($"\n[StringingPerf] FINAL | wall {_batchWatch.ElapsedMilliseconds}ms ({_batchWatch.Elapsed.TotalSeconds:F1}s) | AddStrings cum {_batchAddStringsMs}ms | regen {regenPerf.ElapsedMilliseconds}ms | groups {groupsSolved}/{seenJsons.Count} | strings {_stringCount}{assignmentDetail} | rate {rate:F1}/s");
                    mWriter.WriteMessage($"\n{BranchVerbose.StringingSummary(_stringCount, groupsSolved, _batchWatch.Elapsed.TotalSeconds)}");
                    ProgressHelper.Close();

                    // Failed groups are those with no usable response or an unparseable one;
                    // groups dropped before solving because they were unsolvable are not listed
                    // here.
                    if (groupsFailed.Count > 0)
                    {
                        string failureMessage;
                        if (groupsFailed.Count == 1)
                            failureMessage = $"Could not find a stringing solution for:\n\n• {groupsFailed[0]}";
                        else
                            failureMessage = $"Could not find stringing solutions for {groupsFailed.Count} panel group(s):\n\n• {string.Join("\n• ", groupsFailed)}";
                        failureMessage += "\n\nTry splitting the infeasible group manually using the \"Add String\" button under MANUAL STRINGING TOOLS in this step (or the AddString cmdline command). Breaking the array into smaller panel groups upstream is another option.";
                        MessageBox.Show(failureMessage, "Stringing Incomplete", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    }

                    bool pollingStarted = false;
                    // Polling starts only when some group solved and deep-search jobs exist; the
                    // context holds every response, including null slots for failed groups.
                    if (groupsSolved > 0 && _deepSearchJobIds.Count > 0)
                    {
                        var deepSearchContext = new DeepSearchContext
                        {
                            InitialSolvedJsons = new List<string>(seenJsons),
                            DrawingName = mDb.Filename
                        };
                        foreach (var jobId in _deepSearchJobIds)
                            deepSearchContext.Jobs.Add(new DeepSearchJob { JobId = jobId });
                        mWriter.WriteMessage($"\nBackground search tracking {deepSearchContext.Jobs.Count} grid piece(s).");
                        DeepSearchPoller.ActiveContext = deepSearchContext;
                        DeepSearchPoller.StartPolling(deepSearchContext);
                        pollingStarted = true;
                        mWriter.WriteMessage("\nBackground search started - you'll be notified if a better solution is found.");
                    }

                    // The summary reports visible and assignment-only groups against the scanned
                    // count from before any merge.
                    mWriter.WriteMessage($"\n{SolveSummaryText.Line(SolveSummaryText.StrungGroups(_visibleStringGeometryGroups, _assignmentOnlyGroups, panelGroupIds.Count), panelGroupIds.Count, totalStringsDrawn, _assignmentOnlyStrings)}");
                    // Raised after drawing whether or not any group failed, reporting failures and
                    // whether background polling was started.
                    DeepSearchPoller.RaiseSolveCompleted(new DeepSearchPoller.SolveCompletedEventArgs
                    {
                        GroupCount = panelGroupIds.Count,
                        SolvedCount = groupsSolved,
                        StringsDrawn = totalStringsDrawn,
                        HasFailures = groupsFailed.Count > 0,
                        PollingStarted = pollingStarted
                    });
                }

            }
        }
    }
}
#pragma warning restore CA1416 // This call site is reachable on all platforms.
