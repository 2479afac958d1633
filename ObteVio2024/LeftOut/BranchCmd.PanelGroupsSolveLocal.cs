using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Test1.Telemetry;
using ObteVio.Models;
using ObteVio.Services;

namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        #region ApiV2

        // Local Enhanced Solver flow. Keeps the same command workflow:
        // Panel Groups is clicked and existing objects are selected first.
        // Then Branch reads each Panel Group block, solves locally with
        // Stringer/BranchCmdCore, deserializes each solution immediately, and
        // draws it immediately. TM_Code.txt is never loaded or wrapped.
        public void PanelGroupsSolveLocal(bool demo = false)
        {
            mDrawingProperties.Default.SyncFromGlobalSettings();

            SelectionPromptOptions selOps = new SelectionPromptOptions();
            selOps.MessageForAdding = "\nSelect ALL Panel Groups: ";
            if (demo)
            {
                MessageBox.Show("Select all of the project's Panel Groups in one big selection then press Enter. Branch will filter your selection, so don't worry about including other elements.");
            }
            TypedValue[] filter = new TypedValue[2]
            {
            new TypedValue(0, "INSERT"),
            new TypedValue(2, "`*U*")
            };
            SelectionResult acSSPrompt = mPrompt.GetSelection(selOps, filter);

            if (selOps != null && acSSPrompt is SelectionResult acSSPrompt1 && acSSPrompt1.Count > 0)
            {
                int nTotalPanelsRequested = 0;
                System.Collections.Generic.List<Models.PanelGroupData> panelGroups = new System.Collections.Generic.List<Models.PanelGroupData>();

                //Check if the correct text Style is loaded
                bool hasStringLength = GetStringLength(false);

                var rectByGroupPanel = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, Rectangle>>(StringComparer.OrdinalIgnoreCase);

                var localPanelGroupsData = new System.Collections.Generic.Dictionary<ObjectId, Models.PanelGroupData>();
                using (var tr = mDb.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId item in acSSPrompt1)
                    {
                        var p = ReadBlockGroupData(tr, item);
                        if (p != null)
                        {
                            // Healing runs inside the read transaction, before the commit, so
                            // repaired matrix positions are saved with the read.
                            HealMatrixPositions(tr, p, rectByGroupPanel);
                        }
                        // The entry is stored even when p is null. The second loop indexes by
                        // every selected id, and HasSolvablePanelGroupData then rejects the null
                        // entry.
                        localPanelGroupsData[item] = p;
                    }
                    tr.Commit();
                }

                foreach (ObjectId item in acSSPrompt1)
                {
                    var p = localPanelGroupsData[item];
                    if (HasSolvablePanelGroupData(p))
                    {
                        if (hasStringLength)
                        {
                            //Calc Modify, when zero if equal size. If positive there is extra panels needed. If less than add jumper.
                            calculatePlusMinus();
                            //Due to a PV designer requesting Island, add extra spaces, and no Stringline on non-panel areas we are place the
                            //Added Islands, Spaces, and changing the Number of Panels so out solver knows they exist and does not Letter the Modules
                            //incorrectly
                            PlaceIslandAndAddedPanels(p);
                            int resolvedStringLength = ResolveGroupStringLength(p);
                            // If group.Sequences only contains the PanelGroup/StringLength seed, the launch drops
                            // the R/Mppt/G/String rows. When the group has enough panels for string division,
                            // the resolved rows are supplied here.
                            int groupPanelCount = p.matrixJson.Rows.Sum(r => r.Panels.Count(pj => pj.Code == 1));
                            if (ObteVio.Services.PreSolvedCache.PreSolvedCacheRule.NeedsResolvedSequences(
                                p.matrixJson.Sequences, resolvedStringLength, groupPanelCount))
                            {
                                // Estimate of strings per MPPT from the panel count. Example: 47
                                // panels at string length 12 gives Ceiling(47/12) = 4. An empty
                                // group falls back to 1. A string length of zero would make this a
                                // division by zero.
                                int approxStringsPerMppt = groupPanelCount > 0 ? (int)Math.Ceiling((double)groupPanelCount / resolvedStringLength) : 1;
                                // The seed is [length, length-1, approx strings, 0], so the launch
                                // keeps the R/Mppt/G/String rows instead of dropping them. With
                                // length 12 and 4 strings it becomes [12, 11, 4, 0].
                                p.matrixJson.Sequences = new System.Collections.Generic.List<int> { resolvedStringLength, resolvedStringLength - 1, approxStringsPerMppt, 0 };
                            }
                            panelGroups.Add(p);
                            nTotalPanelsRequested += p.matrixJson.MatrixSize();
                        }
                        else
                        {
                            // One unsolvable group cancels the whole command. Nulling the list
                            // skips the solve and draw block below, so nothing is drawn and no
                            // progress window opens.
                            panelGroups = null;
                            break;
                        }
                    }
                }

                if (panelGroups != null && panelGroups.Count() > 0)
                {
                    mDisplayProgress = true;
                    ProgressHelper.Show("Solving Panel Groups");
                    // Resolved once per command instead of once per panel-group string.
                    var fontColor = AcadCommandBase.GetColorFromDescription(mDrawingProperties.Default.TagColor);
                    // Wire solver-engine debug output to the command line
                    SolverDebugHelper.LogMessage = msg =>
                    {
                        mWriter.WriteMessage(msg);
                    };
                    SolverDebugHelper.StartSession();
                    // Solve all panel-group JSON first. This keeps Branch's prepare/solve phase
                    // separate from AutoCAD drawing, with one progress entry per large group.
                    System.Collections.Generic.List<string> jsonList = SolveBatchLocal(panelGroups);
                    // One progress step per group, plus one for the final commit and one for the
                    // regen.
                    int solveSteps = jsonList.Count + 2;
                    // Progress is reported about 500 times at most. Example: 12,000 groups gives a
                    // stride of 24, so every 24th group updates. Below 1,000 groups the stride is
                    // 1.
                    int progressStride = Math.Max(1, jsonList.Count / 500);
                    ProgressHelper.RestartDeterminate("Drawing strings into the drawing", solveSteps, $"0 of {jsonList.Count} panel groups drawn.");
                    var stringingPerf = System.Diagnostics.Stopwatch.StartNew();
                    var localSharedResourcesPerf = System.Diagnostics.Stopwatch.StartNew();
                    // FAST DRAW SHARED RESOURCES:
                    // Populate the shared block/layer/text-style records once before any
                    // per-group StringPlacement object exists, so each group can reuse them.
                    StringPlacement localStringingDefaults = new StringPlacement(this, fontColor, false, false);
                    localStringingDefaults.mStringLayer = mDrawingProperties.Default.StringLayer;
                    localStringingDefaults.mStringWidth = mDrawingProperties.Default.StringWidth;
                    localStringingDefaults.ApplyModuleScale(mModuleScaleDU);
                    localStringingDefaults.EnsureSharedResources();
                    ObjectId sharedStartBlockId = localStringingDefaults.mStringStartBlockDefId;
                    ObjectId sharedEndBlockId = localStringingDefaults.mStringEndBlockDefId;
                    ObjectId sharedStringLayerId = localStringingDefaults.mPreInitLayerId;
                    ObjectId sharedTextStyleId = localStringingDefaults.mPreInitTextStyleId;
                    localSharedResourcesPerf.Stop();
                    WriteStringingPerf($"\n[StringingPerf] LocalPreInitSharedResources: {localSharedResourcesPerf.ElapsedMilliseconds}ms ({panelGroups.Count} groups queued)");
                    var localPanelDefinitionCache = new ObteVio.Panels.PanelEnumerator.PanelDefinitionCache();
                    // Runs of 1,000 or more groups switch to stored panel geometry, skip optimizer
                    // blocks and use batched session commits.
                    bool localUseLargeSolveFastDraw = jsonList.Count >= 1000;
                    if (localUseLargeSolveFastDraw)
                    {
                        WriteStringingPerf($"\n[StringingPerf] Local large-solve fast draw enabled for {jsonList.Count} group(s). Visible tags/endpoints will be drawn; optimizer symbols are deferred.");
                    }
                    bool localUseFastBatchStringSession = localUseLargeSolveFastDraw;
                    // Large runs commit every 500 groups instead of holding one very large open
                    // transaction.
                    int localBatchCommitSize = localUseLargeSolveFastDraw ? 500 : 1000;
                    WriteStringingPerf($"\n[StringingPerf] Local draw mode: skeleton=False, visibleAnnotations=True, storedPanelGeometry={localUseLargeSolveFastDraw}, skipOptimizerBlocks={localUseLargeSolveFastDraw}, batchSession={localUseFastBatchStringSession}, batchSize={localBatchCommitSize}.");
                    BatchStringingSession localDrawSession = null;
                    int localDrawSessionGroupCount = 0;
                    // DIAGNOSTIC: accumulate actual session commit time so the WHOLE
                    // batch-session save path is named separately from drawing itself.
                    int localDrawSessionCommittedGroups = 0;
                    int localDrawSessionCommitCount = 0;
                    long localDrawSessionCommitMs = 0L;
                    // Every session gets the shared start/end block ids, so batched groups reuse
                    // the records made above.
                    BatchStringingSession BeginLocalDrawSession()
                    {
                        var session = BatchStringingSession.Begin(mDb);
                        session.StartBlockId = sharedStartBlockId;
                        session.EndBlockId = sharedEndBlockId;
                        return session;
                    }
                    // Counters are updated before the session is released and nulled. Setting
                    // localDrawSession to null makes the finally block's Dispose a no-op after a
                    // normal commit.
                    void CommitLocalDrawSessionIfOpen()
                    {
                        if (localDrawSession == null) return;
                        var commitPerf = System.Diagnostics.Stopwatch.StartNew();
                        localDrawSession.Commit();
                        commitPerf.Stop();
                        localDrawSessionCommitMs += commitPerf.ElapsedMilliseconds;
                        localDrawSessionCommittedGroups += localDrawSessionGroupCount;
                        localDrawSessionCommitCount++;
                        localDrawSession.Dispose();
                        localDrawSession = null;
                        localDrawSessionGroupCount = 0;
                    }
                    long localAddStringsTotalMs = 0L;
                    int localDrawnGroups = 0;
                    int localDrawnStrings = 0;
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    // The bulk scope wraps the document lock, so it is exited after the lock is
                    // released. regenOnExit is false because a single regen is done below, and
                    // only when something was drawn.
                    using (ObteVio.Services.DrawingPerformanceOptimizer.BulkScope(doc, regenOnExit: false))
                    {
                    using (doc.LockDocument())
                    {
                        // Solve first, then draw one result at a time. Each iteration
                        // creates its own StringPlacement before moving on to the next group.
                        try
                        {
                        for (int i = 0; i < jsonList.Count(); i++)
                        {
                            // The first and last groups always update, so the bar starts and
                            // finishes even when the count is not a multiple of the stride.
                            if (i == 0 || (i + 1) % progressStride == 0 || i == jsonList.Count - 1)
                            {
                                ProgressHelper.UpdateProgress($"Drawing panel-group strings ({i + 1}/{jsonList.Count})", i + 1, solveSteps);
                            }
                            // panelGroups and jsonList must stay index-aligned. SolveBatchLocal
                            // adds exactly one entry per group, using null for any group it could
                            // not solve, so index i refers to the same group in both lists.
                            var pgData = panelGroups[i];
                            mMatrixJsonInput = pgData.matrixJson;
                            mPanelDef = pgData.panelDef;
                            string jsonStr = jsonList[i];

                            // Null or empty entries are groups the solver skipped. They draw
                            // nothing, and the loop still advances so the alignment holds.
                            if (!string.IsNullOrEmpty(jsonStr))
                            {
                                try
                                {
                                    //Used to convert Linq to MatrixJson
                                    JObject _jObject = JObject.Parse(jsonStr);

                                    mMatrixJsonSolved = JsonConvert.DeserializeObject(_jObject.ToString(), typeof(MatrixJson)) as MatrixJson;
                                }
                                catch (System.Exception ex)
                                {
                                    mWriter.WriteMessage("\nError parsing solver response for " + pgData.name + ": " + ex.Message);
                                    Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.ParseLocalSolveResponse");
                                    // A group whose response cannot be parsed is skipped. The loop
                                    // goes on to the next group, so one bad response does not stop
                                    // the draw.
                                    continue;
                                }
   
                                var stringPlacement = new StringPlacement(this, fontColor, false, false);
                                stringPlacement.mDrawSkeletonOnly = false;
                                stringPlacement.mPreferStoredPanelGeometry = localUseLargeSolveFastDraw;
                                stringPlacement.mSkipOptimizerBlocks = localUseLargeSolveFastDraw;
                                // Shared per-command panel definition cache across all groups.
                                stringPlacement.SetPanelDefinitionCache(localPanelDefinitionCache);
                                stringPlacement.ReadSolvedMatrix(mInstallationDesign);

                                // Need to update order based on Inverters
                                stringPlacement.mStringNumber = (stringPlacement.mPreviousLargestStringNumber.HasValue) ? stringPlacement.mPreviousLargestStringNumber.Value + 1 : 1;
                                stringPlacement.mInverterNumber = (stringPlacement.mPreviousInverterNumber.HasValue) ? stringPlacement.mPreviousInverterNumber.Value : 1;
                                stringPlacement.mNumStringPerMppt = (stringPlacement.mPreviousNumStringPerMppt.HasValue) ? stringPlacement.mPreviousNumStringPerMppt.Value : mDrawingProperties.Default.StringPerMppt; //Default to 3 if zero
                                // The StringPerMppt setting may be zero or negative. In that case
                                // 3 strings per MPPT is forced so the inverter capacity below
                                // stays positive.
                                if (stringPlacement.mNumStringPerMppt <= 0)
                                {
                                    stringPlacement.mNumStringPerMppt = 3;
                                }

                                stringPlacement.mNumMppt = (stringPlacement.mPreviousNumMppt.HasValue) ? stringPlacement.mPreviousNumMppt.Value : mDrawingProperties.Default.NumMppt; //Default to 3 if zero
                                if (stringPlacement.mNumMppt <= 0)
                                {
                                    stringPlacement.mNumMppt = 3; // Extra safety in case user creates again
                                }

                                // We need to pass this back to C# somehow so we don't create Terminal numbers without reading the last number
                                stringPlacement.mTerminalNumber = (stringPlacement.mPreviousTerminalNumber.HasValue) ? stringPlacement.mPreviousTerminalNumber.Value + 1 : 1;

                                // A previous strings-per-MPPT value, when present, overrides even
                                // the zero-guard default above.
                                if (stringPlacement.mPreviousNumStringPerMppt.HasValue)
                                {
                                    stringPlacement.mNumStringPerMppt = stringPlacement.mPreviousNumStringPerMppt.Value;
                                }

                                if (stringPlacement.mPreviousNumInverterStrings.HasValue)
                                {
                                    stringPlacement.mStringsOnInverter = stringPlacement.mPreviousNumInverterStrings.Value;
                                }
                                else
                                {
                                    stringPlacement.mStringsOnInverter = 0;
                                } //We can reset on new inverter

                                // Inverter capacity. Example: 3 MPPTs × 3 strings = 9 strings per
                                // inverter.
                                stringPlacement.mMaxStringsPerInverter = (stringPlacement.mNumMppt * stringPlacement.mNumStringPerMppt);

                                // Use previous number to begin color loop at the next color
                                stringPlacement.mColorCtr = (stringPlacement.mPreviousColorIndex.HasValue) ? stringPlacement.mPreviousColorIndex.Value : 0;
                                


                                //Some designs might come through without a zero that is attached to Modify, and we
                                //should not simply assign zeros. Passing in the PanelGroup Modify value
                                //to the StringPlacement object allows it to work so do not change this logic
                                stringPlacement.mModify = pgData.Modify;
                                // Keep this line of code. We use outside to match an index from the UI
                                stringPlacement.mSequences = mMatrixJsonSolved.Sequences ?? pgData.Sequences ?? pgData.matrixJson?.Sequences ?? new System.Collections.Generic.List<int> { mPanelsInSequence };

                                //Add These Required to match Block Insert now needed due to escape of RegAppTable
                                stringPlacement.mStringLayer = mDrawingProperties.Default.StringLayer;
                                stringPlacement.mStringWidth = mDrawingProperties.Default.StringWidth;
                                stringPlacement.ApplyModuleScale(mModuleScaleDU);

                                // FAST DRAW SHARED RESOURCES:
                                // Pass in the shared records prepared once above so the
                                // AddStrings calls can reuse them instead of creating them again.
                                stringPlacement.mStringStartBlockDefId = sharedStartBlockId;
                                stringPlacement.mStringEndBlockDefId = sharedEndBlockId;
                                stringPlacement.mPreInitLayerId = sharedStringLayerId;
                                stringPlacement.mPreInitTextStyleId = sharedTextStyleId;
                                // This is marked done because the shared records were already
                                // prepared before the loop.
                                stringPlacement.mPreInitRegAppDone = true;

                                int beforePolylines = stringPlacement.mStringPolylinesAppended;
                                var addStringsPerf = System.Diagnostics.Stopwatch.StartNew();
                                if (localUseFastBatchStringSession)
                                {
                                    if (localDrawSession == null)
                                    {
                                        localDrawSession = BeginLocalDrawSession();
                                    }
                                    WarnIfStringVoltageWindowViolated(stringPlacement.mInverterNumber);
                                    stringPlacement.AddStringsToSession(localDrawSession);
                                    localDrawSessionGroupCount++;
                                    // Reaching the batch size commits now. The next group then
                                    // opens a fresh session through the null check above.
                                    if (localDrawSessionGroupCount >= localBatchCommitSize)
                                    {
                                        CommitLocalDrawSessionIfOpen();
                                    }
                                }
                                else
                                {
                                    WarnIfStringVoltageWindowViolated(stringPlacement.mInverterNumber);
                                    stringPlacement.AddStrings(true);
                                }
                                addStringsPerf.Stop();
                                localAddStringsTotalMs += addStringsPerf.ElapsedMilliseconds;

                                int deltaPolylines = stringPlacement.mStringPolylinesAppended - beforePolylines;
                                int stringsInSolution = deltaPolylines;
                                // A batch session may append no polylines on this object even
                                // though strings were placed. In that case the count comes from
                                // the solved matrix instead.
                                if (stringsInSolution <= 0 && stringPlacement.mStringsWerePlaced)
                                {
                                    stringsInSolution = CountSolvedStrings(mMatrixJsonSolved);
                                }
                                // Only groups that produced strings are counted in the summary.
                                if (stringsInSolution > 0)
                                {
                                    localDrawnGroups++;
                                    localDrawnStrings += stringsInSolution;
                                }
                            }
                        }
                        ProgressHelper.UpdateProgress("Committing drawn string geometry...", jsonList.Count + 1, solveSteps);
                        // This commits the partial last batch, for example the remaining 300
                        // groups out of 1,300.
                        CommitLocalDrawSessionIfOpen();
                        }
                        finally
                        {
                            // On an exception the open session is disposed without a commit. Work
                            // done since the last batch commit is not committed.
                            localDrawSession?.Dispose();
                        }
                    }
                    } // end bulk perf scope

                    ProgressHelper.UpdateProgress("Refreshing drawing graphics...", jsonList.Count + 2, solveSteps);
                    // The regen is skipped when nothing was drawn.
                    if (localDrawnGroups > 0)
                    {
                        // Full regen once after the draw loop.
                        mPrompt.Regen();
                    }
                    stringingPerf.Stop();
                    if (localDrawSessionCommitCount > 0)
                    {
                        WriteStringingPerf($"\n[StringingPerf] BatchStringingSessionCommit: {localDrawSessionCommitMs}ms ({localDrawSessionCommittedGroups} local groups across {localDrawSessionCommitCount} transaction(s))");
                    }
                    else if (!localUseFastBatchStringSession)
                    {
                        WriteStringingPerf("\n[StringingPerf] Local fast per-group string transactions used for AutoCAD 2023/net48.");
                    }
                    if (localPanelDefinitionCache.Built > 0 || localPanelDefinitionCache.Hits > 0
                        || localPanelDefinitionCache.Empty > 0)
                    {
                        WriteStringingPerf($"\n[StringingPerf] Local PanelRef template cache: {localPanelDefinitionCache.Built} built, {localPanelDefinitionCache.Hits} hits, {localPanelDefinitionCache.Empty} empty.");
                    }
                    WriteStringingPerf($"\n[StringingPerf] Local draw FINAL | wall {stringingPerf.ElapsedMilliseconds}ms ({stringingPerf.Elapsed.TotalSeconds:F1}s) | AddStrings cum {localAddStringsTotalMs}ms | groups {jsonList.Count}");
                    mWriter.WriteMessage("\n" + BranchVerbose.StringingSummary(localDrawnStrings, localDrawnGroups, stringingPerf.Elapsed.TotalSeconds));
                    ProgressHelper.Close();
                }
            }
        }


        // Enhanced Solver-compatible batch stringer for local Branch solving.
        // It never uses TM_Code.txt.
        private System.Collections.Generic.List<string> SolveBatchLocal(System.Collections.Generic.List<Models.PanelGroupData> pgDataList)
        {
            System.Collections.Generic.List<string> resultsString = new System.Collections.Generic.List<string>();
            string jsonStr;
            bool foundzero;
            foreach (var pgData in pgDataList)
            {
                if (HasSolvablePanelGroupData(pgData))
                {
                    jsonStr = "";
                    var matrixJson = pgData.matrixJson;
                    int panelGroupDataSeqByRef = ResolveGroupStringLength(pgData);



    
                    //Modify the solve to take into account how many extra spaces get added (doesn't affect string count in solve) and how
                    //many jumpers need to be added (does affect string count in solver) or what side we are taking them from
                    pgData.Modify = new List<int> { mModifyPlus, mModifyMinus };
                    pgData.Sequences = new List<int> { panelGroupDataSeqByRef };

                    matrixJson.Modify = new List<int> { mModifyPlus, mModifyMinus };

                    //Create and Populate an array so we can solve in chuncks sizes 
                    int nPanelsTotal = matrixJson.Rows.SelectMany(r => r.Panels).Count(p => p.Code == 1);
                    // StringComboFunc returns two [strings, length] pairs. Indexes 0 and 1 are
                    // read directly, so it must return at least two entries.
                    List<List<int>> combos = BranchCmdCore.StringComboCalculator.StringComboFunc(panelGroupDataSeqByRef, nPanelsTotal);

                    int stringsPerInv1 = combos[0][0];
                    int stringLenPerInv1 = combos[0][1];
                    int stringsPerInv2 = combos[1][0];
                    int stringLenPerInv2 = combos[1][1];

                    // A second pair of [0, 0] marks an invalid split for this group.
                    if (stringsPerInv2 == 0 && stringLenPerInv2 == 0)
                    {
                        int calculatedStringLength = panelGroupDataSeqByRef;
                        bool continued = ShouldContinueAfterInvalidPanelGroup(pgData, nPanelsTotal, calculatedStringLength, false, out foundzero);
                        if (!continued)
                        {
                            // The user declined to continue, so an empty list is returned.
                            // jsonList.Count is then 0 and the draw loop does nothing.
                            return new System.Collections.Generic.List<string>();
                        }
                        // A null placeholder keeps the result aligned with panelGroups.
                        resultsString.Add(null);
                        if (foundzero)
                        {
                            // The progress window is shown again and messages are pumped after the
                            // invalid-group handling.
                            ProgressHelper.Show("Solving Panel Groups");
                            try
                            {
                                System.Windows.Forms.Application.DoEvents();
                            }
                            catch (System.Exception ex)
                            {
                                Test1.Telemetry.Telemetry.TrackExceptionNoThrow(ex, "BranchCmd.GetJsonList.ProgressPump");
                            }
                        }
                    }
                    else
                    {
                        // The two pairs are flattened into Sequences. Example: [[4,12],[1,11]]
                        // becomes [4,12,1,11].
                        matrixJson.Sequences = combos.SelectMany(combo => combo).ToList();

                        mMatrixJsonInput = pgData.matrixJson;
                        mPanelDef = pgData.panelDef;

                        // Serialize the matrix for the local solver and add it to the response list
                        try
                        {
                            // If serialization fails, jsonStr stays "" and the draw loop skips
                            // that group.
                            jsonStr = JsonConvert.SerializeObject(matrixJson);
                        }
                        catch (System.Exception ex)
                        {
                            Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.SerializeMatrixJson");
                        }
                        resultsString.Add(jsonStr);
                    }
                }
                else
                {
                    // A null placeholder is added so the index alignment with panelGroups still
                    // holds.
                    mWriter.WriteMessage("\nPanel Group Data not found on selected anonymous block");
                    resultsString.Add(null);
                }
            }
            return BatchStringerLocal(resultsString);
        }

        private string RunRalreLio(string json, int timeoutMs = 30000)
        {
            try
            {
                return Stringer.RalreLio.run(json, debug: false);
            }
            catch (System.Exception ex)
            {
                // The solver exception is rethrown with its type name in the message. The original
                // stack and inner exception are not attached.
                throw new System.Exception("Solver error (" + ex.GetType().Name + "): " + ex.Message);
            }
        }
        #endregion
    }
}
