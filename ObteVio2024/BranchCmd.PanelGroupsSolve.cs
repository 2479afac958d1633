/*
 * Finds every model-space block reference whose extension dictionary holds a "LEAF-PANELGROUP"
 * entry, solves a stringing layout for each such panel group and draws the resulting strings into
 * the drawing. Data moves in stages: scan ids, read and heal group data, optionally merge
 * neighbouring groups, build the solvable list and jumper plan, route each group to the pre-solved
 * cache, pattern reuse, the local solver or the cloud solver, then draw, save assignments and
 * regenerate. pgDataList, solvedJsons and solvedList are index-aligned, so position i means the
 * same group in each. The per-group fields mMatrixJsonInput, mMatrixJsonSolved and mPanelDef are
 * overwritten on each drawing pass, and _preSolvedCache entries are dropped whenever merges or
 * jumper planning change the matrices they were solved from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Colors;
using Test1.Telemetry;
using System.Threading.Tasks;
using System.Net.Http;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Leaf.Branch.Utilities;
using Test1;
using Exception = System.Exception;
using System.Diagnostics;
using ObteVio.Panels;
using ObteVio.PanelGroups;
using System.Text.Json;
using Leaf;
using DBObject = Autodesk.AutoCAD.DatabaseServices.DBObject;
using System.Security.Cryptography;
using ObteVio.Core;

namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        /// <summary>
        /// Only the cloud batch is awaited. The method can return early when the scan finds no
        /// groups, when the string length is unavailable, or when the user declines to continue
        /// after an unstringable group. Of these early returns, only the empty-scan path raises
        /// SolveCompleted; the other raise comes at the very end.
        /// </summary>
        public async Task PanelGroupsSolveAsync()
        {
            ResetInvalidPanelGroupPromptForSolve();
            // The sync runs before any later read of mDrawingProperties.Default, such as the merge
            // flag, tag colour, string layer, width, MPPT settings and string number, so those
            // reads all see the synced values.
            mDrawingProperties.Default.SyncFromGlobalSettings();

            List<ObjectId> panelGroupIds = new List<ObjectId>();
            // This first transaction only collects ids and opens everything ForRead. The commit
            // sits outside the try, so a scan error still closes the transaction normally and
            // keeps whatever ids were gathered before the failure.
            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                try
                {
                    BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(mDb), OpenMode.ForRead);
                    foreach (ObjectId entId in modelSpace)
                    {
                        // The `as` cast yields null for lines, text and any other non-block
                        // entity, which are skipped.
                        BlockReference blockRef = tr.GetObject(entId, OpenMode.ForRead) as BlockReference;
                        if (blockRef == null) continue;

                        ObjectId extDictId = blockRef.ExtensionDictionary;
                        if (extDictId == ObjectId.Null) continue;

                        DBDictionary extDict = tr.GetObject(extDictId, OpenMode.ForRead) as DBDictionary;
                        // The presence of this dictionary key is the only test for a panel group;
                        // the entry's contents are not read at this stage.
                        if (extDict != null && extDict.Contains("LEAF-PANELGROUP"))
                        {
                            panelGroupIds.Add(entId);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The scan does not rethrow, so the method carries on with a partial or empty
                    // id list.
                    mWriter.WriteMessage("\n[PanelGroupsSolveAsync] Panel-group scan failed: " + ex.Message);
                }
                tr.Commit();
            }

            mWriter.WriteMessage("\n" + FormatPanelGroupsSolveStartMessage(panelGroupIds.Count));
            if (panelGroupIds.Count == 0)
            {
                // Listeners still get a completion event with all counts at zero, so UI waiting
                // for the solve to end is released.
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

            SelectionResult selResult = new SelectionResult(PromptResultStatus.OK, panelGroupIds.ToArray());
            if (selResult == null || selResult.Count <= 0) return;

            List<PanelGroupData> pgDataList = new List<PanelGroupData>();
            // The result only matters later: when it is false, the first solvable group makes the
            // loop discard pgDataList and the method returns without solving.
            bool hasStringLength = GetStringLength(true);
            var groupDataById = new Dictionary<ObjectId, PanelGroupData>();
            // The dictionary is shared across all groups in HealMatrixPositions and keys are
            // compared case-insensitively, so the same name in different letter case refers to one
            // entry.
            var healedPositions = new Dictionary<string, Dictionary<string, Rectangle>>(StringComparer.OrdinalIgnoreCase);

            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in selResult)
                {
                    // ReadBlockGroupData may return null; healing is skipped for it, but the null
                    // is still stored below.
                    PanelGroupData pgd = ReadBlockGroupData(tr, id);
                    if (pgd != null)
                    {
                        HealMatrixPositions(tr, pgd, healedPositions);
                    }
                    // Every scanned id gets a key, even a null one, so the indexer lookups at the
                    // merge stage and at the solvable-list loop never miss for an id taken from
                    // orderedIds.
                    groupDataById[id] = pgd;
                }
                tr.Commit();
            }

            // This copy lets merges replace and remove ids without touching panelGroupIds, whose
            // Count stays the pre-merge total used in the final summary and event.
            List<ObjectId> orderedIds = new List<ObjectId>(panelGroupIds);
            if (mDrawingProperties.Default.PanelGroupMergeEnabled)
            {
                // If anything throws inside the rebuild transaction, that transaction is disposed
                // uncommitted, which aborts every rebuild and erase of the pass. groupDataById,
                // orderedIds and the cache are only edited after the commit succeeds, so a failure
                // leaves them as they were.
                try
                {
                    // Lookups below upper-case each panel handle first, so this index is queried
                    // with upper-cased handles only.
                    Dictionary<string, string> panelZoneIndex = mDrawingProperties.Default?.BuildPanelZoneIndex();
                    var candidates = new List<MergeCandidate>();
                    var groupsById = new Dictionary<string, PanelGroupData>(StringComparer.Ordinal);
                    // The first string length seen for a zone wins. The planner's zone lambda
                    // indexes this dictionary directly, so asking for a zone never added here
                    // throws KeyNotFoundException, which the outer catch reports as "merge
                    // skipped".
                    var lengthsByZone = new Dictionary<string, int>(StringComparer.Ordinal);

                    using (Transaction tr = mDb.TransactionManager.StartTransaction())
                    {
                        foreach (ObjectId id in orderedIds)
                        {
                            PanelGroupData pgd = groupDataById[id];
                            // Unsolvable groups never become merge candidates, though they keep
                            // their slot in orderedIds.
                            if (!HasSolvablePanelGroupData(pgd)) continue;

                            // The vertex rings are copied into plain tuples first, so the
                            // polylines can be disposed in the finally even if reading a vertex
                            // throws part-way.
                            var outlines = new List<IReadOnlyList<(double, double)>>();
                            List<Polyline> polylines = pgd.GetPolylineOutlines(tr);
                            try
                            {
                                foreach (Polyline outline in polylines)
                                {
                                    var ring = new List<(double, double)>();
                                    for (int v = 0; v < outline.NumberOfVertices; v++)
                                    {
                                        Point2d pt = outline.GetPoint2dAt(v);
                                        ring.Add((pt.X, pt.Y));
                                    }
                                    outlines.Add(ring);
                                }
                            }
                            finally
                            {
                                foreach (Polyline outline in polylines)
                                {
                                    outline.Dispose();
                                }
                            }

                            // Both the planner ids and the groupsById keys use the stored handle
                            // when one is present; otherwise they fall back to the block
                            // reference's own handle string.
                            string groupId = pgd.handle ?? pgd.blockObjectId.Handle.ToString();
                            string zoneName = pgd.panelGroupJson?.ElectricalZoneName ?? "";
                            var memberZones = new HashSet<string>(StringComparer.Ordinal);
                            // The zone is taken from member modules when they agree. If the
                            // members with a known zone all share one zone, that zone replaces the
                            // group's own name. If they span two or more zones, ZoneResolved
                            // becomes false and the json name is kept. If no member zone is known,
                            // the json name is kept as resolved. Example: members in zones A and A
                            // give A; members in A and B keep the json name and set ZoneResolved
                            // to false.
                            if (panelZoneIndex != null && panelZoneIndex.Count > 0)
                            {
                                // Passing null for the second group's lists makes the union cover
                                // only this group's own plus added panel handles.
                                foreach (string panelHandle in PanelGroupMergePlanner.UnionMembership(
                                    pgd.panelGroupJson.PanelHandlesList, pgd.panelGroupJson.AddedPanelHandlesList, null, null))
                                {
                                    if (panelZoneIndex.TryGetValue(panelHandle.ToUpperInvariant(), out string panelZone) && !string.IsNullOrEmpty(panelZone))
                                    {
                                        memberZones.Add(panelZone);
                                    }
                                }
                            }
                            if (memberZones.Count == 1)
                            {
                                zoneName = memberZones.Single();
                            }

                            // The length is resolved against the possibly replaced zone, so a
                            // group relabelled by its modules takes that zone's string length.
                            int stringLen = ResolveGroupStringLength(pgd, zoneName);
                            candidates.Add(new MergeCandidate
                            {
                                Id = groupId,
                                ZoneId = zoneName,
                                StringLen = stringLen,
                                ZoneResolved = memberZones.Count <= 1,
                                Count = pgd.matrixJson.Rows.Sum(r => r.Panels.Count(p => p.Code == 1)),
                                Outlines = outlines
                            });
                            // Add throws on a duplicate group id, so two groups sharing a handle
                            // abort the whole merge pass through the outer catch.
                            groupsById.Add(groupId, pgd);
                            if (!lengthsByZone.ContainsKey(zoneName))
                            {
                                lengthsByZone.Add(zoneName, stringLen);
                            }
                        }
                        tr.Commit();
                    }

                    // The last argument scales with the module size: a normalized scale of 1
                    // passes 4.0, and a scale of 2 passes 8.0.
                    IReadOnlyList<MergeStep> steps = PanelGroupMergePlanner.Plan(
                        candidates,
                        zone => lengthsByZone[zone],
                        msg => mWriter?.WriteMessage(msg),
                        4.0 * ModuleScaleResolver.NormalizeScale(mModuleScaleDU));

                    // Steps are applied in plan order against this live map. After each step the
                    // survivor's id points at the merged data and the absorbed id is gone, so a
                    // later step with the same survivor builds on the earlier merge. A later step
                    // naming an id that was already absorbed throws.
                    var liveById = new Dictionary<string, PanelGroupData>(groupsById, StringComparer.Ordinal);
                    var applied = new List<(ObjectId SurvivorBlockId, ObjectId AbsorbedBlockId, PanelGroupData Merged, string SurvivorId, string AbsorbedId, string[] CacheKeys)>();
                    var mergeMessages = new List<string>();

                    using (Transaction tr = mDb.TransactionManager.StartTransaction())
                    {
                        foreach (MergeStep step in steps)
                        {
                            PanelGroupData survivor = liveById[step.SurvivorId];
                            PanelGroupData absorbed = liveById[step.AbsorbedId];
                            ObjectId survivorBlockId = survivor.blockObjectId;

                            // The JSON round-trip deep-copies the two json objects, so rewriting
                            // membership and zone on merged leaves survivor's objects untouched.
                            // panelDef, Modify and Sequences are assigned directly and still
                            // reference the survivor's values.
                            PanelGroupData merged = new PanelGroupData(survivorBlockId)
                            {
                                panelGroupJson = JsonConvert.DeserializeObject<PanelGroupJson>(JsonConvert.SerializeObject(survivor.panelGroupJson)),
                                matrixJson = JsonConvert.DeserializeObject<MatrixJson>(JsonConvert.SerializeObject(survivor.matrixJson)),
                                panelDef = survivor.panelDef,
                                name = survivor.name,
                                handle = survivor.handle,
                                insPt = survivor.insPt,
                                rowAngle = survivor.rowAngle,
                                rowCount = survivor.rowCount,
                                Modify = survivor.Modify,
                                Sequences = survivor.Sequences
                            };

                            if (!string.IsNullOrEmpty(step.ZoneId) && !string.Equals(merged.panelGroupJson.ElectricalZoneName, step.ZoneId, StringComparison.Ordinal))
                            {
                                string previousZone = merged.panelGroupJson.ElectricalZoneName;
                                merged.panelGroupJson.ElectricalZoneName = step.ZoneId;
                                mergeMessages.Add($"\n[Leaf Solar] Panel group merge: \"{survivor.name}\" zone \"{previousZone}\" -> \"{step.ZoneId}\" (from module membership)");
                            }

                            // The union joins both groups' original and added handles into one
                            // membership list. The added list is then emptied because its handles
                            // are now part of PanelHandlesList.
                            merged.panelGroupJson.PanelHandlesList = PanelGroupMergePlanner.UnionMembership(
                                survivor.panelGroupJson.PanelHandlesList,
                                survivor.panelGroupJson.AddedPanelHandlesList,
                                absorbed.panelGroupJson.PanelHandlesList,
                                absorbed.panelGroupJson.AddedPanelHandlesList);
                            merged.panelGroupJson.AddedPanelHandlesList = new List<string>();

                            // A count that differs from the plan means the union and the planner
                            // disagree, for example through duplicate handles. Throwing here
                            // aborts the transaction, so none of this pass's merges reach the
                            // drawing.
                            if (merged.panelGroupJson.PanelHandlesList.Count != step.CombinedCount)
                            {
                                throw new InvalidOperationException($"Panel group merge membership {merged.panelGroupJson.PanelHandlesList.Count} does not match the planned {step.CombinedCount}.");
                            }

                            try
                            {
                                // The survivor block is rebuilt in place at the step's string
                                // length, and the absorbed block reference is erased only after
                                // that rebuild succeeds.
                                if (!RebuildPanelGroupBlockFromPgd(tr, merged, step.StringLen, true))
                                {
                                    throw new InvalidOperationException("Panel group merge rebuild failed.");
                                }
                                ((BlockReference)tr.GetObject(absorbed.blockObjectId, OpenMode.ForWrite)).Erase();
                            }
                            catch (Exception ex)
                            {
                                // The exception is logged under its own name and rethrown so the
                                // outer catch still skips the whole merge pass.
                                Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.PanelGroupMerge.Rebuild");
                                throw;
                            }

                            // The cache keys cover both planner ids and both handle forms of the
                            // survivor. merged.handle can be null when the survivor had no stored
                            // handle, which is why nulls are filtered when the keys are used.
                            applied.Add((
                                survivorBlockId,
                                absorbed.blockObjectId,
                                merged,
                                step.SurvivorId,
                                step.AbsorbedId,
                                new string[]
                                {
                                    step.SurvivorId,
                                    survivor.handle ?? survivorBlockId.Handle.ToString(),
                                    step.AbsorbedId,
                                    merged.handle
                                }));

                            liveById[step.SurvivorId] = merged;
                            liveById.Remove(step.AbsorbedId);
                            mergeMessages.Add($"\n[Leaf Solar] Panel group merge applied: \"{absorbed.name}\" into \"{survivor.name}\" ({step.CombinedCount} panels at {step.StringLen})");
                        }
                        tr.Commit();
                    }

                    // merged was built with survivorBlockId, so the survivor's slot in orderedIds
                    // keeps its position and data, while the absorbed id drops out of the solve
                    // order.
                    foreach (var mergeResult in applied)
                    {
                        groupDataById.Remove(mergeResult.SurvivorBlockId);
                        groupDataById.Remove(mergeResult.AbsorbedBlockId);
                        groupDataById[mergeResult.Merged.blockObjectId] = mergeResult.Merged;
                        orderedIds[orderedIds.IndexOf(mergeResult.SurvivorBlockId)] = mergeResult.Merged.blockObjectId;
                        orderedIds.Remove(mergeResult.AbsorbedBlockId);
                        groupsById[mergeResult.SurvivorId] = mergeResult.Merged;
                        groupsById.Remove(mergeResult.AbsorbedId);
                        foreach (string cacheKey in mergeResult.CacheKeys)
                        {
                            if (cacheKey != null)
                            {
                                // Pre-solved results for either group no longer match the merged
                                // membership, so they are dropped and both groups are solved
                                // again.
                                _preSolvedCache.TryRemove(cacheKey, out PreSolvedEntry _);
                            }
                        }
                    }

                    // The merge messages are printed only after a successful commit, so a failed
                    // pass shows just the skip line.
                    foreach (string line in mergeMessages)
                    {
                        mWriter?.WriteMessage(line);
                    }
                    mWriter?.WriteMessage($"\n[Leaf Solar] Panel group merge: {applied.Count} merge(s) applied.");
                }
                catch (Exception ex)
                {
                    mWriter?.WriteMessage("\n[Leaf Solar] Panel group merge skipped: " + ex.Message + " (no merges applied; the drawing is unchanged)");
                    Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.PanelGroupMerge");
                }
            }

            // Each solvable group first runs calculatePlusMinus and PlaceIslandAndAddedPanels,
            // which can change its matrix, before its string length and panel count are taken.
            foreach (ObjectId id in orderedIds)
            {
                PanelGroupData pgd = groupDataById[id];
                if (!HasSolvablePanelGroupData(pgd)) continue;

                if (hasStringLength)
                {
                    calculatePlusMinus();
                    PlaceIslandAndAddedPanels(pgd);
                    int stringLen = ResolveGroupStringLength(pgd);
                    int panelCount = pgd.matrixJson.Rows.Sum(r => r.Panels.Count(p => p.Code == 1));
                    if (PreSolvedCacheRule.NeedsResolvedSequences(pgd.matrixJson.Sequences, stringLen, panelCount))
                    {
                        // Example: 25 placed panels at a length of 12 give ceil(25/12) = 3 strings
                        // and sequences [12, 11, 3, 0]. Zero panels give a string count of 1.
                        int stringCount = panelCount > 0 ? (int)Math.Ceiling(panelCount / (double)stringLen) : 1;
                        pgd.matrixJson.Sequences = new List<int> { stringLen, stringLen - 1, stringCount, 0 };
                    }
                    pgDataList.Add(pgd);
                }
                else
                {
                    // A missing string length discards every group, including ones already added,
                    // and ends the method at the next check.
                    pgDataList = null;
                    break;
                }
            }

            if (pgDataList == null || pgDataList.Count() <= 0) return;

            if (pgDataList.Count > 0)
            {
                // The first group's panel size is used for the whole jumper plan, and planning is
                // skipped if either dimension is missing or not positive.
                double panelWidth = pgDataList[0].panelDef?.mWidth ?? 0.0;
                double panelHeight = pgDataList[0].panelDef?.mHeight ?? 0.0;
                if (panelWidth > 0.0 && panelHeight > 0.0)
                {
                    JumperPlan jumperPlan = JumperPlanner.Plan(pgDataList, mPanelsInSequence, panelWidth, panelHeight, msg => mWriter.WriteMessage(msg));
                    if (jumperPlan.Strings.Count > 0)
                    {
                        // Applying the plan edits group matrices, so the entire pre-solved cache
                        // is cleared rather than only the affected groups.
                        JumperPlanner.ApplyToMatrices(jumperPlan, pgDataList, mPanelsInSequence);
                        _preSolvedCache.Clear();
                        mWriter.WriteMessage($"\nJumper planner: {jumperPlan.Strings.Count} jumper string(s) " +
                                             $"across {jumperPlan.Strings.Select(s => s.GroupHandle).Distinct().Count()} group(s)");
                    }
                    // Diagnostics are printed even when the plan produced no jumper strings.
                    foreach (string diagnostic in jumperPlan.Diagnostics)
                    {
                        mWriter.WriteMessage("\n  Jumper: " + diagnostic);
                    }
                }
            }

            ProgressHelper.Show("Solving Panel Groups");
            mDisplayProgress = true;
            var tagColor = GetColorFromDescription(mDrawingProperties.Default.TagColor);
            SolverDebugHelper.LogMessage = msg => mWriter.WriteMessage(msg);
            SolverDebugHelper.StartSession();

            // A layout counts as simple when every row has the same length and, in each row, the
            // Code 1 cells form one unbroken run, with gaps allowed only at the row ends. Example:
            // [0,1,1,0] passes, [1,0,1] fails. A matrix with no rows fails, and a row with no Code
            // 1 cell passes.
            Func<PanelGroupData, bool> isSimpleLayout = pg =>
            {
                List<PanelRowJson> rows = pg.matrixJson.Rows;
                if (rows == null || rows.Count == 0) return false;

                int firstLen = rows[0].Panels.Count;
                if (!rows.All(r => r.Panels.Count == firstLen)) return false;

                if (!rows.Any(r => r.Panels.Any(p => p.Code != 1))) return true;

                foreach (PanelRowJson row in rows)
                {
                    int first = -1;
                    int last = -1;
                    for (int c = 0; c < row.Panels.Count; c++)
                    {
                        if (row.Panels[c].Code == 1)
                        {
                            if (first == -1) first = c;
                            last = c;
                        }
                    }
                    if (first != -1)
                    {
                        for (int c = first; c <= last; c++)
                        {
                            if (row.Panels[c].Code != 1) return false;
                        }
                    }
                }
                return true;
            };

            string[] solvedJsons = new string[pgDataList.Count];
            List<int> cloudIndices = new List<int>();
            int cachedCount = 0;
            int skippedCount = 0;
            List<int> localIndices = new List<int>();
            // The first group to claim a signature becomes its representative, whether it was
            // served from cache, local or cloud. Later groups with that signature go into
            // reuseTargets and copy the representative's solved topology instead of being solved
            // again.
            var representativeBySignature = new Dictionary<string, int>(StringComparer.Ordinal);
            var reuseTargets = new Dictionary<int, int>();

            for (int i = 0; i < pgDataList.Count; i++)
            {
                PanelGroupData pgd = pgDataList[i];
                string cacheKey = pgd.handle ?? pgd.blockObjectId.Handle.ToString();
                string zoneName = pgd.panelGroupJson?.ElectricalZoneName;
                (int stringLen, PanelGroupStringLengthSource lengthSource) = ResolveGroupStringLengthWithSource(pgd, zoneName);
                if (lengthSource != PanelGroupStringLengthSource.Global)
                {
                    string sourceText = lengthSource == PanelGroupStringLengthSource.Zone
                        ? "zone \"" + zoneName + "\""
                        : $"tracker, {pgd.panelGroupJson.ModuleSlots} module slots";
                    string groupName = pgd.name ?? $"Group {i + 1}";
                    mWriter.WriteMessage($"\n{groupName}: {stringLen} modules per string ({sourceText}).");
                }

                int panelCount = pgd.matrixJson.Rows.Sum(r => r.Panels.Count(p => p.Code == 1));
                // When both entries of combos[1] are zero, no string combination fits this panel
                // count at this length, and the group is treated as unstringable.
                List<List<int>> combos = BranchCmdCore.StringComboCalculator.StringComboFunc(stringLen, panelCount);
                int comboLong = combos[1][0];
                int comboShort = combos[1][1];

                if (comboLong == 0 && comboShort == 0)
                {
                    // Declining aborts the whole solve, after closing the progress window, before
                    // anything is drawn. Continuing leaves a null result, which the drawing loop
                    // later reports as a failed group.
                    if (!ShouldContinueAfterInvalidPanelGroup(pgd, panelCount, stringLen, false, out bool reshowProgress))
                    {
                        ProgressHelper.Close();
                        return;
                    }
                    skippedCount++;
                    solvedJsons[i] = null;
                    // The dialog may have hidden the progress window, so it is shown again and
                    // pumped once. A pump failure is only logged.
                    if (reshowProgress)
                    {
                        ProgressHelper.Show("Solving Panel Groups");
                        try
                        {
                            System.Windows.Forms.Application.DoEvents();
                        }
                        catch (Exception ex)
                        {
                            Test1.Telemetry.Telemetry.TrackExceptionNoThrow(ex, "BranchCmd.SolveGroups.ProgressPump");
                        }
                    }
                }
                else
                {
                    // An empty signature turns off pattern reuse for this group in both
                    // directions: it neither claims a representative slot nor looks one up.
                    string signature = StringSolvePatternReuse.BuildSignature(pgd.matrixJson, stringLen);
                    bool hasCached = _preSolvedCache.TryGetValue(cacheKey, out PreSolvedEntry cached);
                    // Largest returns null when the cached response cannot be read, which the
                    // mismatch message shows as "unreadable".
                    int? cachedLargest = hasCached ? SolveResponseStringSizes.Largest(cached.ResponseJson) : null;

                    if (hasCached)
                    {
                        // This block only reports a stale cache entry. Whether the cached response
                        // is actually used is decided by PreSolvedCacheRule.Matches below.
                        if (!cachedLargest.HasValue || cachedLargest.Value > stringLen)
                        {
                            string cachedText = cachedLargest.HasValue ? cachedLargest.Value.ToString() : "unreadable";
                            mWriter.WriteMessage($"\nGroup {i + 1}: cached auto-balance strings were {cachedText} modules, not {stringLen}; solving again.");
                        }
                    }

                    // The routes are tried in a fixed order: matching cache entry, then reuse of
                    // an earlier representative, then the local solver for simple layouts, then
                    // the cloud solver for everything else.
                    if (hasCached && PreSolvedCacheRule.Matches(cached.PanelsPerString, cached.PanelCount, stringLen, panelCount, !string.IsNullOrEmpty(cached.ResponseJson), cachedLargest))
                    {
                        solvedJsons[i] = cached.ResponseJson;
                        cachedCount++;
                        if (!string.IsNullOrEmpty(signature) && !representativeBySignature.ContainsKey(signature))
                        {
                            representativeBySignature[signature] = i;
                        }
                    }
                    else if (!string.IsNullOrEmpty(signature) && representativeBySignature.TryGetValue(signature, out int representative))
                    {
                        reuseTargets[i] = representative;
                    }
                    else if (isSimpleLayout(pgd))
                    {
                        if (!string.IsNullOrEmpty(signature))
                        {
                            representativeBySignature[signature] = i;
                        }
                        localIndices.Add(i);
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(signature))
                        {
                            representativeBySignature[signature] = i;
                        }
                        cloudIndices.Add(i);
                    }
                }
            }

            if (cachedCount > 0)
            {
                mWriter.WriteMessage($"\n{cachedCount} group(s) - using pre-solved cache from auto-balance");
            }
            if (skippedCount > 0)
            {
                WriteStringingPerf($"\n[StringingPerf] Preflight skipped {skippedCount} unstringable panel group(s) before solver routing.");
            }
            if (reuseTargets.Count > 0)
            {
                WriteStringingPerf($"\n[StringingPerf] Pattern reuse queued: {reuseTargets.Count} repeated panel group(s) will reuse solved string topology.");
            }

            // localResults is read by position, so it must line up with localGroups. An empty
            // result, or a solved matrix that still has a Code 1 panel with Seq 0, sends the group
            // on to the cloud batch instead.
            if (localIndices.Count > 0)
            {
                mWriter.WriteMessage("\n" + FormatPanelGroupsSolveRouteMessage(localIndices.Count, "simple", "local"));
                List<PanelGroupData> localGroups = localIndices.Select(idx => pgDataList[idx]).ToList();
                List<string> localResults = SolveBatchLocal(localGroups);
                for (int i = 0; i < localResults.Count; i++)
                {
                    bool needsCloud = false;
                    if (!string.IsNullOrEmpty(localResults[i]))
                    {
                        try
                        {
                            MatrixJson solved = JsonConvert.DeserializeObject<MatrixJson>(localResults[i]);
                            if (solved?.Rows != null)
                            {
                                if (solved.Rows.SelectMany(r => r.Panels).Any(p => p.Code == 1 && p.Seq == 0))
                                {
                                    needsCloud = true;
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        needsCloud = true;
                    }

                    if (needsCloud)
                    {
                        cloudIndices.Add(localIndices[i]);
                    }
                    else
                    {
                        solvedJsons[localIndices[i]] = localResults[i];
                    }
                }
            }

            if (cloudIndices.Count > 0)
            {
                mWriter.WriteMessage("\n" + FormatPanelGroupsSolveRouteMessage(cloudIndices.Count, "cloud-routed", "cloud"));
                List<PanelGroupData> cloudGroups = cloudIndices.Select(idx => pgDataList[idx]).ToList();
                // Local fallbacks were appended to cloudIndices above, so this single batch covers
                // both the cloud-routed groups and the local failures, with results matched back
                // by position.
                List<string> cloudResults = await SolveBatchAsync(cloudGroups);
                for (int i = 0; i < cloudResults.Count; i++)
                {
                    solvedJsons[cloudIndices[i]] = cloudResults[i];
                }
            }

            int reusedCount = 0;
            int reuseFailedCount = 0;
            var cloudIndexSet = new HashSet<int>(cloudIndices);
            // By now every representative has its result from cache, the local solver or the cloud
            // solver. Targets are filled in ascending index order. A target whose source was
            // cloud-solved is also recorded in cloudIndices.
            foreach (KeyValuePair<int, int> kvp in reuseTargets.OrderBy(kvp => kvp.Key))
            {
                int targetIndex = kvp.Key;
                int sourceIndex = kvp.Value;
                string reusedResponse = null;
                if (StringSolvePatternReuse.TryBuildResponseForTarget(solvedJsons[sourceIndex], pgDataList[targetIndex].matrixJson, out reusedResponse))
                {
                    solvedJsons[targetIndex] = reusedResponse;
                    reusedCount++;
                    if (cloudIndexSet.Contains(sourceIndex))
                    {
                        cloudIndices.Add(targetIndex);
                    }
                }
                else
                {
                    reuseFailedCount++;
                }
            }
            if (reusedCount > 0)
            {
                WriteStringingPerf($"\n[StringingPerf] Pattern reuse applied: {reusedCount} repeated panel group(s) skipped solver calls.");
            }
            if (reuseFailedCount > 0)
            {
                WriteStringingPerf($"\n[StringingPerf] Pattern reuse skipped for {reuseFailedCount} group(s); representative response was unavailable or mismatched.");
            }

            List<string> solvedList = new List<string>(solvedJsons);
            // Three extra progress steps cover the final commit, the assignment save and the
            // regen. Example: 10 groups give a total of 13.
            int progressTotal = solvedList.Count + 3;
            ProgressHelper.RestartDeterminate("Drawing strings into the drawing", progressTotal, $"0 of {solvedList.Count} panel groups drawn.");

            List<string> failedGroups = new List<string>();
            int solvedGroupCount = 0;
            int totalStrings = 0;
            StringSizeForm.InverterData inverter = DBUtils.GetInverterFromDB(mSettings.InverterSelection);
            Stopwatch totalWatch = Stopwatch.StartNew();
            long addStringsMs = 0L;
            int assignmentOnlyStrings = 0;
            int visibleStrings = 0;
            int visibleGroups = 0;
            int assignmentOnlyGroups = 0;
            Document doc = mDoc ?? Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            // The bulk scope and the document lock stay held for all drawing, committing and
            // saving. Regen runs only after both are released.
            using (IDisposable bulkScope = DrawingPerformanceOptimizer.BulkScope(doc, false))
            using (DocumentLock docLock = doc.LockDocument())
            {
                Stopwatch preInitWatch = Stopwatch.StartNew();
                // The shared placement creates the start and end block definitions, layer and text
                // style once. Their ids are copied into every per-group placement, which is also
                // told that the registered application is already set up.
                StringPlacement sharedPlacement = new StringPlacement(this, tagColor, false, false);
                sharedPlacement.mStringLayer = mDrawingProperties.Default.StringLayer;
                sharedPlacement.mStringWidth = mDrawingProperties.Default.StringWidth;
                sharedPlacement.ApplyModuleScale(mModuleScaleDU);
                sharedPlacement.EnsureSharedResources();

                PerRegionCtx drawState = new PerRegionCtx();
                drawState.sharedStartBlockId = sharedPlacement.mStringStartBlockDefId;
                drawState.sharedEndBlockId = sharedPlacement.mStringEndBlockDefId;
                ObjectId preInitLayerId = sharedPlacement.mPreInitLayerId;
                ObjectId preInitTextStyleId = sharedPlacement.mPreInitTextStyleId;
                preInitWatch.Stop();
                WriteStringingPerf($"\n[StringingPerf] PreInitSharedResources: {preInitWatch.ElapsedMilliseconds}ms ({pgDataList.Count} groups queued)");

                PanelEnumerator.PanelDefinitionCache panelDefCache = new PanelEnumerator.PanelDefinitionCache();
                // Groups at or above 1000 switch to stored panel geometry and skip optimizer
                // blocks, keeping tags and endpoints visible.
                bool largeSolve = solvedList.Count >= 1000;
                bool optimizedInverter = inverter != null && inverter.solarEdgeOptimized;
                if (largeSolve)
                {
                    WriteStringingPerf($"\n[StringingPerf] Large-solve fast draw enabled for {solvedList.Count} group(s). Visible tags/endpoints will be drawn; optimizer symbols are deferred.");
                }

                List<PanelGroupData> drawnGroups = new List<PanelGroupData>(pgDataList.Count);
                // Example for 2000 groups: a perf line every 100 groups, and a progress update
                // every 4 groups. Small runs use intervals of 50 and 1.
                int perfInterval = Math.Max(50, solvedList.Count / 20);
                int progressInterval = Math.Max(1, solvedList.Count / 500);
                bool useBatchSession = true;
                int batchSize = 1000;
                WriteStringingPerf($"\n[StringingPerf] Draw mode: skeleton=False, visibleAnnotations=True, storedPanelGeometry={largeSolve}, skipOptimizerBlocks={largeSolve}, batchSession={useBatchSession}, batchSize={batchSize}, optimizedInverter={optimizedInverter}.");

                drawState.drawSession = null;
                drawState.drawSessionGroupCount = 0;
                drawState.drawSessionCommittedGroups = 0;
                drawState.drawSessionCommitCount = 0;
                drawState.drawSessionCommitMs = 0L;

                try
                {
                    // Existing strings are collected once before the loop and passed to
                    // EraseGroupStrings for each group, instead of being queried again per group.
                    List<Cable> existingStrings = GetStrings(true, null, false);
                    for (int i = 0; i < solvedList.Count; i++)
                    {
                        PanelGroupData pgd = pgDataList[i];
                        // These fields hold per-group state and are overwritten at the start of
                        // each iteration, before the placement for that group is built.
                        mMatrixJsonInput = pgd.matrixJson;
                        mPanelDef = pgd.panelDef;

                        if (solvedList[i] == null || solvedList[i] == "")
                        {
                            failedGroups.Add(pgd.name ?? $"Group {i + 1}");
                        }
                        else
                        {
                            bool stitched = false;
                            try
                            {
                                // Two response shapes are accepted: a bare matrix with Rows, or a
                                // wrapper with data.final_grid and data.best_result. For the
                                // wrapper, best_result.info.sequence_length is copied into
                                // final_grid.Sequences before deserializing. Any other shape, or a
                                // parse error, marks the group as failed and skips drawing it.
                                JObject response = JObject.Parse(solvedList[i]);
                                if (response["Rows"] != null)
                                {
                                    mMatrixJsonSolved = JsonConvert.DeserializeObject(response.ToString(), typeof(MatrixJson)) as MatrixJson;
                                }
                                else if (response["data"] != null && response["data"]["final_grid"] != null && response["data"]["best_result"] != null)
                                {
                                    stitched = GridSplitHelper.IsStitchedResponse(response);
                                    response["data"]["final_grid"]["Sequences"] = response["data"]["best_result"]["info"]["sequence_length"];
                                    mMatrixJsonSolved = JsonConvert.DeserializeObject(response["data"]["final_grid"].ToString(), typeof(MatrixJson)) as MatrixJson;
                                }
                                else
                                {
                                    failedGroups.Add(pgd.name ?? $"Group {i + 1}");
                                    continue;
                                }
                            }
                            catch (Exception ex)
                            {
                                failedGroups.Add(pgd.name ?? $"Group {i + 1}");
                                mWriter.WriteMessage("\nError parsing response for " + pgd.name + ": " + ex.Message);
                                Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.ParseSolveResponse");
                                continue;
                            }

                            // This counts parsed responses, not drawn strings, so a group whose
                            // drawing adds no polylines still counts as solved.
                            solvedGroupCount++;
                            bool inBlockPanelRefGroup = IsInBlockPanelRefGroup(pgd);

                            StringPlacement placement = new StringPlacement(this, tagColor, false, false);
                            placement.isOptimized = optimizedInverter;
                            placement.mDrawSkeletonOnly = false;
                            placement.mPreferStoredPanelGeometry = largeSolve;
                            placement.mSkipOptimizerBlocks = largeSolve;
                            placement.SetPanelDefinitionCache(panelDefCache);
                            placement.ReadSolvedMatrix(mInstallationDesign);
                            // Numbering continues from the values that ReadSolvedMatrix found in
                            // the drawing. Example: a previous largest string number of 14 makes
                            // this group start at 15, and a missing one starts at 1.
                            placement.mStringNumber = placement.mPreviousLargestStringNumber.HasValue ? placement.mPreviousLargestStringNumber.Value + 1 : 1;
                            placement.mInverterNumber = placement.mPreviousInverterNumber.HasValue ? placement.mPreviousInverterNumber.Value : 1;
                            // Strings per MPPT and MPPT count fall back to the drawing properties
                            // and then to 3 when not positive, so the inverter capacity below is
                            // never zero.
                            placement.mNumStringPerMppt = placement.mPreviousNumStringPerMppt.HasValue ? placement.mPreviousNumStringPerMppt.Value : mDrawingProperties.Default.StringPerMppt;
                            if (placement.mNumStringPerMppt <= 0)
                            {
                                placement.mNumStringPerMppt = 3;
                            }
                            placement.mNumMppt = placement.mPreviousNumMppt.HasValue ? placement.mPreviousNumMppt.Value : mDrawingProperties.Default.NumMppt;
                            if (placement.mNumMppt <= 0)
                            {
                                placement.mNumMppt = 3;
                            }
                            placement.mTerminalNumber = placement.mPreviousTerminalNumber.HasValue ? placement.mPreviousTerminalNumber.Value + 1 : 1;
                            if (placement.mPreviousNumStringPerMppt.HasValue)
                            {
                                placement.mNumStringPerMppt = placement.mPreviousNumStringPerMppt.Value;
                            }
                            if (placement.mPreviousNumInverterStrings.HasValue)
                            {
                                placement.mStringsOnInverter = placement.mPreviousNumInverterStrings.Value;
                            }
                            else
                            {
                                placement.mStringsOnInverter = 0;
                            }
                            // Example: 3 MPPTs times 3 strings each give at most 9 strings per
                            // inverter.
                            placement.mMaxStringsPerInverter = placement.mNumMppt * placement.mNumStringPerMppt;
                            placement.mColorCtr = placement.mPreviousColorIndex.HasValue ? placement.mPreviousColorIndex.Value : 0;
                            placement.mModify = pgd.Modify;
                            // The first non-null sequences win: solved matrix, then group data,
                            // then input matrix, then a single-entry list holding
                            // mPanelsInSequence.
                            placement.mSequences = mMatrixJsonSolved.Sequences
                                ?? pgd.Sequences
                                ?? pgd.matrixJson?.Sequences
                                ?? new List<int> { mPanelsInSequence };
                            placement.mStringLayer = mDrawingProperties.Default.StringLayer;
                            placement.mStringWidth = mDrawingProperties.Default.StringWidth;
                            placement.ApplyModuleScale(mModuleScaleDU);
                            placement.mStringStartBlockDefId = drawState.sharedStartBlockId;
                            placement.mStringEndBlockDefId = drawState.sharedEndBlockId;
                            placement.mPreInitLayerId = preInitLayerId;
                            placement.mPreInitTextStyleId = preInitTextStyleId;
                            placement.mPreInitRegAppDone = true;
                            placement.isOptimized = optimizedInverter;

                            int polylinesBefore = placement.mStringPolylinesAppended;
                            Stopwatch addWatch = Stopwatch.StartNew();
                            if (useBatchSession)
                            {
                                if (drawState.drawSession == null)
                                {
                                    // The session is opened lazily on the first drawn group and
                                    // committed once batchSize groups have accumulated, so at most
                                    // one open transaction holds a batch.
                                    drawState.drawSession = BeginBatchStringingSession(ref drawState);
                                }
                                WarnIfStringVoltageWindowViolated(placement.mInverterNumber);
                                EraseGroupStrings(drawState.drawSession.Trans, pgd, existingStrings);
                                placement.AddStringsToSession(drawState.drawSession);
                                drawState.drawSessionGroupCount++;
                                if (drawState.drawSessionGroupCount >= batchSize)
                                {
                                    CommitBatchDrawSession(ref drawState);
                                }
                            }
                            else
                            {
                                WarnIfStringVoltageWindowViolated(placement.mInverterNumber);
                                using (BatchStringingSession session = BeginBatchStringingSession(ref drawState))
                                {
                                    EraseGroupStrings(session.Trans, pgd, existingStrings);
                                    placement.AddStringsToSession(session);
                                    session.Commit();
                                }
                            }
                            addWatch.Stop();
                            addStringsMs += addWatch.ElapsedMilliseconds;

                            int newStrings = placement.mStringPolylinesAppended - polylinesBefore;
                            // When no polylines were appended but placement reports strings, the
                            // count comes from the solved matrix. Block panel-ref groups with no
                            // visible strings are counted as assignment-only.
                            if (newStrings <= 0 && placement.mStringsWerePlaced)
                            {
                                newStrings = CountSolvedStrings(mMatrixJsonSolved);
                            }
                            if (newStrings > 0)
                            {
                                totalStrings += newStrings;
                                visibleStrings += newStrings;
                                visibleGroups++;
                            }
                            else if (inBlockPanelRefGroup)
                            {
                                int logicalStrings = CountSolvedStrings(mMatrixJsonSolved);
                                if (logicalStrings > 0)
                                {
                                    totalStrings += logicalStrings;
                                    assignmentOnlyStrings += logicalStrings;
                                    assignmentOnlyGroups++;
                                }
                            }

                            // The saved matrix keeps the input layout merged with the solved
                            // assignment, and the stitched flag is passed from the wrapper
                            // response.
                            pgd.matrixJson = GroupPanelSet.KeepInputLayout(mMatrixJsonInput, mMatrixJsonSolved, stitched);
                            PopulatePanelAssignments(pgd, mMatrixJsonSolved);
                            drawnGroups.Add(pgd);

                            if ((i + 1) % perfInterval == 0 || i == solvedList.Count - 1)
                            {
                                double rate = totalStrings / Math.Max(0.001, totalWatch.Elapsed.TotalSeconds);
                                WriteStringingPerf($"\n[StringingPerf] {i + 1}/{solvedList.Count} groups | wall {totalWatch.ElapsedMilliseconds}ms | AddStrings cum {addStringsMs}ms | strings {totalStrings} | rate {rate:F1}/s");
                            }
                            if (i == 0 || (i + 1) % progressInterval == 0 || i == solvedList.Count - 1)
                            {
                                ProgressHelper.UpdateProgress($"Drawing panel-group strings ({i + 1}/{solvedList.Count})", i + 1, progressTotal);
                            }
                        }
                    }

                    ProgressHelper.UpdateProgress("Committing drawn string geometry...", solvedList.Count + 1, progressTotal);
                    // This final commit writes the partial last batch that never reached
                    // batchSize.
                    CommitBatchDrawSession(ref drawState);
                    if (drawState.drawSessionCommitCount > 0)
                    {
                        WriteStringingPerf($"\n[StringingPerf] BatchStringingSessionCommit: {drawState.drawSessionCommitMs}ms ({drawState.drawSessionCommittedGroups} groups across {drawState.drawSessionCommitCount} transaction(s))");
                    }
                    else if (!useBatchSession)
                    {
                        WriteStringingPerf("\n[StringingPerf] Fast per-group string transactions used for AutoCAD 2023/net48.");
                    }
                    if (assignmentOnlyGroups > 0)
                    {
                        WriteStringingPerf($"\n[StringingPerf] PVcase assignment fallback: {assignmentOnlyGroups} group(s), {assignmentOnlyStrings} logical string(s), visible geometry could not be resolved.");
                    }
                    if (panelDefCache.Built > 0 || panelDefCache.Hits > 0 || panelDefCache.Empty > 0)
                    {
                        WriteStringingPerf($"\n[StringingPerf] PanelRef template cache: {panelDefCache.Built} built, {panelDefCache.Hits} hits, {panelDefCache.Empty} empty.");
                    }

                    ProgressHelper.UpdateProgress("Saving string assignments to panel groups...", solvedList.Count + 2, progressTotal);
                    Stopwatch saveWatch = Stopwatch.StartNew();
                    if (drawnGroups.Count > 0)
                    {
                        SaveBlockGroupDataBatch(drawnGroups);
                    }
                    saveWatch.Stop();
                    WriteStringingPerf($"\n[StringingPerf] SaveBlockGroupDataBatch: {saveWatch.ElapsedMilliseconds}ms ({drawnGroups.Count} groups)");

                    if (solvedGroupCount > 0)
                    {
                        // The stored counter only ever rises. Example: 5 solved groups with 40
                        // strings give 41, and a stored value of 60 stays at 60.
                        int nextStringNumber = Math.Max(solvedGroupCount + 1, totalStrings + 1);
                        if (mDrawingProperties.Default.StringNumber < nextStringNumber)
                        {
                            mDrawingProperties.Default.StringNumber = nextStringNumber;
                        }
                        mDrawingProperties.Save();
                    }
                }
                finally
                {
                    // Any session still open, including after an exception, is disposed here
                    // before the lock and bulk scope are released.
                    drawState.drawSession?.Dispose();
                }
            }

            ProgressHelper.UpdateProgress("Refreshing drawing graphics...", solvedList.Count + 3, progressTotal);
            Stopwatch regenWatch = Stopwatch.StartNew();
            // Regen is skipped when only assignment-only or no strings were drawn.
            if (visibleGroups > 0)
            {
                mPrompt.Regen();
            }
            else
            {
                WriteStringingPerf("\n[StringingPerf] Regen skipped: no visible string geometry was drawn.");
            }
            regenWatch.Stop();
            totalWatch.Stop();

            // The 0.001-second floor avoids dividing by zero on an instant run.
            double finalRate = totalStrings / Math.Max(0.001, totalWatch.Elapsed.TotalSeconds);
            string assignmentText = assignmentOnlyStrings > 0 ? $" | visible strings {visibleStrings} | assignment-only strings {assignmentOnlyStrings}" : "";
            WriteStringingPerf($"\n[StringingPerf] FINAL | wall {totalWatch.ElapsedMilliseconds}ms ({totalWatch.Elapsed.TotalSeconds:F1}s) | AddStrings cum {addStringsMs}ms | regen {regenWatch.ElapsedMilliseconds}ms | groups {solvedGroupCount}/{solvedList.Count} | strings {totalStrings}{assignmentText} | rate {finalRate:F1}/s");
            mWriter.WriteMessage("\n" + BranchVerbose.StringingSummary(totalStrings, solvedGroupCount, totalWatch.Elapsed.TotalSeconds));
            ProgressHelper.Close();

            // Failed groups include null solver results, unreadable responses and groups skipped
            // as unstringable.
            if (failedGroups.Count > 0)
            {
                string message;
                if (failedGroups.Count == 1)
                {
                    message = "Could not find a stringing solution for:\n\n• " + failedGroups[0];
                }
                else
                {
                    message = $"Could not find stringing solutions for {failedGroups.Count} panel group(s):\n\n• {string.Join("\n• ", failedGroups)}";
                }
                message += "\n\nTry splitting the infeasible group manually using the \"Add String\" button under MANUAL STRINGING TOOLS in this step (or the AddString cmdline command). Breaking the array into smaller panel groups upstream is another option.";
                MessageBox.Show(message, "Stringing Incomplete", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            bool pollingStarted = false;
            // Background polling starts only when at least one group solved and deep-search job
            // ids exist. The context gets its own copy of the results as its starting point.
            if (solvedGroupCount > 0 && _deepSearchJobIds.Count > 0)
            {
                DeepSearchContext context = new DeepSearchContext
                {
                    InitialSolvedJsons = new List<string>(solvedList),
                    DrawingName = mDb.Filename
                };
                foreach (string jobId in _deepSearchJobIds)
                {
                    context.Jobs.Add(new DeepSearchJob { JobId = jobId });
                }
                mWriter.WriteMessage($"\nBackground search tracking {context.Jobs.Count} grid piece(s).");
                DeepSearchPoller.ActiveContext = context;
                DeepSearchPoller.StartPolling(context);
                pollingStarted = true;
                mWriter.WriteMessage("\nBackground search started - you'll be notified if a better solution is found.");
            }

            // The total is panelGroupIds.Count from the scan, so merged-away groups still count
            // toward the reported total.
            mWriter.WriteMessage("\n" + SolveSummaryText.Line(
                SolveSummaryText.StrungGroups(visibleGroups, assignmentOnlyGroups, panelGroupIds.Count),
                panelGroupIds.Count, visibleStrings, assignmentOnlyStrings));
            DeepSearchPoller.RaiseSolveCompleted(new DeepSearchPoller.SolveCompletedEventArgs
            {
                GroupCount = panelGroupIds.Count,
                SolvedCount = solvedGroupCount,
                StringsDrawn = visibleStrings,
                HasFailures = failedGroups.Count > 0,
                PollingStarted = pollingStarted
            });
        }
    }
}
