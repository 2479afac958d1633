/*
 * Solves selected panel groups locally and draws the resulting strings into the drawing.
 * PanelGroupsSolveLocal reads group data from the selected anonymous block references in one
 * transaction and prepares each solvable group. It then hands the list to SolveBatchLocal, which
 * builds one JSON solver request per group and returns what BatchStringerLocal makes of that list.
 * The drawing pass pairs result i with group i and builds a StringPlacement per group that reuses
 * block, layer and text style ids prepared once by a shared placement. Strings are written through
 * batch sessions committed every 1000 groups, while instance fields such as mMatrixJsonInput and
 * mPanelDef are reassigned per group.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using System.Windows.Forms;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using static ObteVio.BranchCmdCore;
using static ObteVio.Panels.PanelEnumerator;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Stringer;

namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        /// <summary>
        /// Nothing runs past the selection unless at least one object is picked, and drawing is
        /// skipped entirely if GetStringLength reports that no string length was entered. When demo
        /// is true, a message box explains the selection step first.
        /// </summary>
        public void PanelGroupsSolveLocal(bool demo = false)
        {
            // Refreshes the per-drawing defaults from global settings before any of them (tag
            // color, string layer and width, MPPT counts) are read below.
            mDrawingProperties.Default.SyncFromGlobalSettings();

            SelectionPromptOptions pselOptions = new SelectionPromptOptions();
            pselOptions.MessageForAdding = "\nSelect ALL Panel Groups: ";
            if (demo)
            {
                MessageBox.Show("Select all of the project's Panel Groups in one big selection then press Enter. Branch will filter your selection, so don't worry about including other elements.");
            }
            // Keeps only block references whose block name starts with *U, the anonymous blocks;
            // the backtick escapes the asterisk so it matches literally. Other picked objects are
            // dropped by the filter.
            TypedValue[] filList = new[]
            {
                new TypedValue((int)DxfCode.Start, "INSERT"),
                new TypedValue((int)DxfCode.BlockName, "`*U*")
            };
            // A null or empty result ends the command without further work.
            SelectionResult psr = mPrompt.GetSelection(pselOptions, filList);
            if (pselOptions != null)
            {
                if (psr != null && psr.Count > 0)
                {
                    int pgCount = 0;
                    List<PanelGroupData> pgDataList = new List<PanelGroupData>();
                    int stringLength;
                    // Asked once; the value is the same for every group in the loop below.
                    bool hasStrEntered = GetStringLength(false);
                    var groupDataById = new Dictionary<ObjectId, PanelGroupData>();
                    // The same case-insensitive dictionary instance is passed to every
                    // HealMatrixPositions call for this selection.
                    var gapMatrixPositions = new Dictionary<string, Dictionary<string, Rectangle>>(StringComparer.OrdinalIgnoreCase);
                    // All block data is read in one transaction before any solving, so later steps
                    // work on the loaded PanelGroupData objects rather than on open database
                    // objects.
                    using (Transaction loadTr = mDb.TransactionManager.StartTransaction())
                    {
                        foreach (ObjectId acId in psr)
                        {
                            var pgData = base.ReadBlockGroupData(loadTr, acId);
                            if (pgData != null)
                            {
                                HealMatrixPositions(loadTr, pgData, gapMatrixPositions);
                            }
                            // Stored even when null so the second loop can look up every selected
                            // id; such entries are left to HasSolvablePanelGroupData.
                            groupDataById[acId] = pgData;
                        }
                        loadTr.Commit();
                    }

                    // Walks the selection in the same order, so pgDataList keeps selection order
                    // and solver results can be matched back by index.
                    foreach (ObjectId acId in psr)
                    {
                        var pgData = groupDataById[acId];
                        if (!HasSolvablePanelGroupData(pgData))
                            continue;

                        if (hasStrEntered)
                        {
                            calculatePlusMinus();
                            // Plus/minus values are recalculated and island and added panels
                            // placed before this group's string length is resolved.
                            PlaceIslandAndAddedPanels(pgData);

                            stringLength = ResolveGroupStringLength(pgData);
                            // Counts cells coded as panels across all rows; cells with other codes
                            // are ignored.
                            int pv = pgData.matrixJson.Rows.Sum(r => r.Panels.Count(p => p.Code == (int)MatrixValues.Panel));
                            // When the cache rule asks for resolved sequences, they become the
                            // string length, one less, the string count and 0.
                            if (PreSolvedCacheRule.NeedsResolvedSequences(
                                    pgData.matrixJson.Sequences, stringLength, pv))
                            {
                                // Example: 50 panel cells with a string length of 12 give
                                // ceil(50/12) = 5 strings and sequences 12, 11, 5, 0. With no
                                // panel cells the count is 1.
                                int strings = pv > 0 ? (int)Math.Ceiling(pv / (double)stringLength) : 1;
                                pgData.matrixJson.Sequences = new List<int> { stringLength, stringLength - 1, strings, 0 };
                            }

                            pgDataList.Add(pgData);
                            pgCount += pgData.matrixJson.MatrixSize();
                            continue;
                        }

                        // Without an entered string length the list is discarded and the loop
                        // ends, so nothing is solved or drawn.
                        pgDataList = null;
                        break;
                    }

                    if (pgDataList != null && pgDataList.Count() > 0)
                    {
                        mDisplayProgress = true;
                        ProgressHelper.Show("Solving Panel Groups");
                        Autodesk.AutoCAD.Colors.Color tagColor = GetColorFromDescription(mDrawingProperties.Default.TagColor);
                        // Solver debug output goes to the command line for this session.
                        SolverDebugHelper.LogMessage = (string msg) => mWriter.WriteMessage(msg);
                        SolverDebugHelper.StartSession();
                        // json[i] is read as the result for pgDataList[i] below, so this list must
                        // keep one entry per group in the same order; an empty list means nothing
                        // is drawn.
                        List<string> json = SolveBatchLocal(pgDataList);
                        // Two steps past the groups: one for the final commit and one for the
                        // regen.
                        int localProgressTotal = json.Count + 2;
                        // Keeps updates to roughly 500. With 1200 groups the stride is 2, so
                        // progress updates at the first group, every second one and the last;
                        // below 1000 groups the stride is 1.
                        int localUpdateStride = Math.Max(1, json.Count / 500);

                        ProgressHelper.RestartDeterminate(
                            "Drawing strings into the drawing",
                            localProgressTotal,
                            $"0 of {json.Count} panel groups drawn.");

                        var stringingTimer = System.Diagnostics.Stopwatch.StartNew();
                        var preInitTimer = System.Diagnostics.Stopwatch.StartNew();
                        // Shared placement that creates the start and end block definitions, layer
                        // and text style once. Their ids are copied into every per-group placement
                        // so no group sets them up again.
                        StringPlacement sharedR = new StringPlacement(this, tagColor, false, false);
                        sharedR.mStringLayer = mDrawingProperties.Default.StringLayer;
                        sharedR.mStringWidth = mDrawingProperties.Default.StringWidth;
                        sharedR.ApplyModuleScale(mModuleScaleDU);
                        sharedR.EnsureSharedResources();
                        ObjectId sharedStartBlockId = sharedR.mStringStartBlockDefId;
                        ObjectId sharedEndBlockId = sharedR.mStringEndBlockDefId;
                        ObjectId sharedLayerId = sharedR.mPreInitLayerId;
                        ObjectId sharedTextStyleId = sharedR.mPreInitTextStyleId;
                        preInitTimer.Stop();
                        WriteStringingPerf($"\n[StringingPerf] LocalPreInitSharedResources: {preInitTimer.ElapsedMilliseconds}ms ({pgDataList.Count} groups queued)");

                        ObteVio.Panels.PanelEnumerator.PanelDefinitionCache panelDefCache = new ObteVio.Panels.PanelEnumerator.PanelDefinitionCache();
                        // From 1000 groups on, placements prefer stored panel geometry and skip
                        // optimizer blocks, as the log line reports.
                        bool largeLocalMatrix = json.Count >= 1000;
                        if (largeLocalMatrix)
                        {
                            WriteStringingPerf($"\n[StringingPerf] Local large-solve fast draw enabled for {json.Count} group(s). Visible tags/endpoints will be drawn; optimizer symbols are deferred.");
                        }
                        bool useSession = true;
                        // With batches of 1000, 2500 groups are written in three commits: after
                        // groups 1000 and 2000, then the remaining 500 at the end.
                        int sessionBatchSize = 1000;
                        WriteStringingPerf($"\n[StringingPerf] Local draw mode: skeleton=False, visibleAnnotations=True, storedPanelGeometry={largeLocalMatrix}, skipOptimizerBlocks={largeLocalMatrix}, batchSession={useSession}, batchSize={sessionBatchSize}.");
                        BatchStringingSession drawSession = null;
                        int drawSessionGroupCount = 0;
                        int drawSessionCommittedGroups = 0;
                        int drawSessionCommitCount = 0;
                        long drawSessionCommitMs = 0;

                        // Opens a new batch session on the drawing database with the shared start
                        // and end block ids preset.
                        BatchStringingSession BeginDrawSession()
                        {
                            BatchStringingSession session = BatchStringingSession.Begin(mDb);
                            session.StartBlockId = sharedStartBlockId;
                            session.EndBlockId = sharedEndBlockId;
                            return session;
                        }

                        // Commits and disposes the open session and adds its group count and time
                        // to the totals. Resetting drawSession to null makes the next group open a
                        // fresh session. Does nothing when no session is open.
                        void CommitDrawSessionIfOpen()
                        {
                            if (drawSession == null)
                            {
                                return;
                            }

                            var commitTimer = System.Diagnostics.Stopwatch.StartNew();
                            drawSession.Commit();
                            commitTimer.Stop();
                            drawSessionCommitMs += commitTimer.ElapsedMilliseconds;
                            drawSessionCommittedGroups += drawSessionGroupCount;
                            drawSessionCommitCount++;
                            drawSession.Dispose();
                            drawSession = null;
                            drawSessionGroupCount = 0;
                        }

                        long stringingCallMs = 0;
                        int stringsDrawnCount = 0;
                        int groupsWithStringsCount = 0;
                        Document drawDoc = AcadApp.DocumentManager.MdiActiveDocument;
                        // The bulk scope and document lock stay in place for the whole drawing
                        // pass, including the final commit.
                        using (DrawingPerformanceOptimizer.BulkScope(drawDoc, false))
                        using (drawDoc.LockDocument())
                        {
                            try
                            {
                                for (int i = 0; i < json.Count(); i++)
                                {
                                    if (i == 0 || ((i + 1) % localUpdateStride) == 0 || i == json.Count - 1)
                                    {
                                        ProgressHelper.UpdateProgress($"Drawing panel-group strings ({i + 1}/{json.Count})", i + 1, localProgressTotal);
                                    }
                                    var pgData = pgDataList[i];

                                    // Reassigned for each group so code using these fields during
                                    // placement sees the current group's input matrix and panel
                                    // definition.
                                    mMatrixJsonInput = pgData.matrixJson;
                                    mPanelDef = pgData.panelDef;  // Set per-group panel definition

                                    // Null or empty entries mark groups with no solver result;
                                    // they are skipped without drawing.
                                    if (!string.IsNullOrEmpty(json[i]))
                                    {
                                        try
                                        {
                                            // A parse failure is reported and logged, and only
                                            // this group is skipped.
                                            JObject jpgstr = JObject.Parse(json[i]);
                                            mMatrixJsonSolved = JsonConvert.DeserializeObject(jpgstr.ToString(), typeof(MatrixJson)) as MatrixJson;
                                        }
                                        catch (Exception parseEx)
                                        {
                                            mWriter.WriteMessage($"\nError parsing solver response for {pgData.name}: {parseEx.Message}");
                                            Test1.Telemetry.Telemetry.TrackException(parseEx, "BranchCmd.ParseLocalSolveResponse");
                                            continue;
                                        }
                                        // A fresh placement per group, sharing only the panel
                                        // definition cache and the ids assigned below.
                                        StringPlacement stringR = new StringPlacement(this, tagColor, false, false);
                                        stringR.mDrawSkeletonOnly = false;
                                        stringR.mPreferStoredPanelGeometry = largeLocalMatrix;
                                        stringR.mSkipOptimizerBlocks = largeLocalMatrix;
                                        stringR.SetPanelDefinitionCache(panelDefCache);
                                        stringR.ReadSolvedMatrix(mInstallationDesign);

                                        // Numbering continues from the placement's mPrevious
                                        // values. String and terminal numbers start one past the
                                        // previous value, while inverter number, MPPT settings and
                                        // color index reuse it. Without a previous value they fall
                                        // back to 1, the drawing defaults, or 0.
                                        stringR.mStringNumber = (stringR.mPreviousLargestStringNumber.HasValue) ? stringR.mPreviousLargestStringNumber.Value + 1 : 1;
                                        stringR.mInverterNumber = (stringR.mPreviousInverterNumber.HasValue) ? stringR.mPreviousInverterNumber.Value : 1;
                                        stringR.mNumStringPerMppt = (stringR.mPreviousNumStringPerMppt.HasValue) ? stringR.mPreviousNumStringPerMppt.Value : mDrawingProperties.Default.StringPerMppt;
                                        if (stringR.mNumStringPerMppt <= 0) stringR.mNumStringPerMppt = 3; // Default if not set
                                        stringR.mNumMppt = (stringR.mPreviousNumMppt.HasValue) ? stringR.mPreviousNumMppt.Value : mDrawingProperties.Default.NumMppt;
                                        if (stringR.mNumMppt <= 0) stringR.mNumMppt = 3; // Default if not set
                                        stringR.mTerminalNumber = (stringR.mPreviousTerminalNumber.HasValue) ? stringR.mPreviousTerminalNumber.Value + 1 : 1;

                                        if (stringR.mPreviousNumStringPerMppt.HasValue)
                                            stringR.mNumStringPerMppt = stringR.mPreviousNumStringPerMppt.Value;
                                        // The running string count on the inverter carries over;
                                        // otherwise it starts at 0.
                                        if (stringR.mPreviousNumInverterStrings.HasValue)
                                            stringR.mStringsOnInverter = stringR.mPreviousNumInverterStrings.Value;
                                        else
                                            stringR.mStringsOnInverter = 0;

                                        // Example: 3 MPPTs with 3 strings per MPPT allow 9 strings
                                        // per inverter.
                                        stringR.mMaxStringsPerInverter = stringR.mNumMppt * stringR.mNumStringPerMppt;

                                        stringR.mColorCtr = (stringR.mPreviousColorIndex.HasValue) ? stringR.mPreviousColorIndex.Value : 0;
                                        stringR.mModify = pgData.Modify;

                                        // Sequences are part of the solved/stringing identity, not
                                        // just initial solve input. Cached results can resume from
                                        // saved block JSON, so prefer the exact sequence snapshot
                                        // that produced this matrix.
                                        stringR.mSequences = mMatrixJsonSolved.Sequences
                                            ?? pgData.Sequences
                                            ?? pgData.matrixJson?.Sequences
                                            ?? new List<int> { mPanelsInSequence };
                                        stringR.mStringLayer = mDrawingProperties.Default.StringLayer;
                                        stringR.mStringWidth = mDrawingProperties.Default.StringWidth;
                                        stringR.ApplyModuleScale(mModuleScaleDU);
                                        // Uses the ids created once by the shared placement
                                        // instead of setting them up again for this group.
                                        stringR.mStringStartBlockDefId = sharedStartBlockId;
                                        stringR.mStringEndBlockDefId = sharedEndBlockId;
                                        stringR.mPreInitLayerId = sharedLayerId;
                                        stringR.mPreInitTextStyleId = sharedTextStyleId;
                                        stringR.mPreInitRegAppDone = true; // already handled once in EnsureSharedResources

                                        // Snapshot of the polyline counter so the strings added
                                        // for this group alone can be computed afterwards.
                                        int strBefore = stringR.mStringPolylinesAppended;
                                        System.Diagnostics.Stopwatch stringCallTimer = System.Diagnostics.Stopwatch.StartNew();
                                        if (useSession)
                                        {
                                            if (drawSession == null)
                                            {
                                                drawSession = BeginDrawSession();
                                            }

                        // The voltage window check runs before the strings are queued, using this
                        // group's inverter number.
                        WarnIfStringVoltageWindowViolated(stringR.mInverterNumber);
                        stringR.AddStringsToSession(drawSession);
                                            drawSessionGroupCount++;
                                            // Commits once the session holds sessionBatchSize
                                            // groups, which bounds how many groups one transaction
                                            // carries.
                                            if (drawSessionGroupCount >= sessionBatchSize)
                                            {
                                                CommitDrawSessionIfOpen();
                                            }
                                        }
                                        else
                                        {
        // The same voltage check, followed by drawing this group in its own call instead of a
        // shared session.
        WarnIfStringVoltageWindowViolated(stringR.mInverterNumber);
        stringR.AddStrings(true);
                                        }
                                        stringCallTimer.Stop();
                                        stringingCallMs += stringCallTimer.ElapsedMilliseconds;
                                        int thisGroupStrings = stringR.mStringPolylinesAppended - strBefore;
                                        // If the counter did not move but the placement reports
                                        // that strings were placed, the count is taken from the
                                        // solved matrix instead. Groups that still count zero are
                                        // not counted as having strings.
                                        if (thisGroupStrings <= 0 && stringR.mStringsWerePlaced)
                                        {
                                            thisGroupStrings = CountSolvedStrings(mMatrixJsonSolved);
                                        }
                                        if (thisGroupStrings > 0)
                                        {
                                            groupsWithStringsCount++;
                                            stringsDrawnCount += thisGroupStrings;
                                        }


                                    }
                                }

                                ProgressHelper.UpdateProgress("Committing drawn string geometry...", json.Count + 1, localProgressTotal);
                                // Commits the last partial batch. drawSession is null afterwards,
                                // so the finally block only disposes a session left open by an
                                // exception.
                                CommitDrawSessionIfOpen();
                            }
                            finally
                            {
                                drawSession?.Dispose();
                            }
                        }

                        ProgressHelper.UpdateProgress("Refreshing drawing graphics...", json.Count + 2, localProgressTotal);
                        // Skipped when no group received strings.
                        if (groupsWithStringsCount > 0)
                        {
                            // The live drawing view needs a redraw after direct database drawing.
                            mPrompt.Regen();
                        }

                        stringingTimer.Stop();
                        // Commit timing is reported only when at least one session was committed.
                        if (drawSessionCommitCount > 0)
                        {
                            WriteStringingPerf($"\n[StringingPerf] BatchStringingSessionCommit: {drawSessionCommitMs}ms ({drawSessionCommittedGroups} local groups across {drawSessionCommitCount} transaction(s))");
                        }
                        else if (!useSession)
                        {
                            WriteStringingPerf("\n[StringingPerf] Local fast per-group string transactions used for AutoCAD 2023/net48.");
                        }
                        // Cache statistics are printed only if the cache was used at all.
                        if (panelDefCache.Built > 0 || panelDefCache.Hits > 0 || panelDefCache.Empty > 0)
                        {
                            WriteStringingPerf($"\n[StringingPerf] Local PanelRef template cache: {panelDefCache.Built} built, {panelDefCache.Hits} hits, {panelDefCache.Empty} empty.");
                        }
                        WriteStringingPerf($"\n[StringingPerf] Local draw FINAL | wall {stringingTimer.ElapsedMilliseconds}ms ({stringingTimer.Elapsed.TotalSeconds:F1}s) | AddStrings cum {stringingCallMs}ms | groups {json.Count}");
                        mWriter.WriteMessage("\n" + BranchVerbose.StringingSummary(
                            stringsDrawnCount, groupsWithStringsCount,
                            stringingTimer.Elapsed.TotalSeconds));
                        // Only this path ever shows the progress window, so the early exits above
                        // have nothing to close.
                        ProgressHelper.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Builds one solver request per group in list order and returns BatchStringerLocal's
        /// result for that list. Groups without data, or rejected for having no usable second
        /// combination, get a null slot that keeps positions aligned with pgDataList.
        /// </summary>
        private List<string> SolveBatchLocal(List<PanelGroupData> pgDataList)
        {
            List<string> json = new List<string>();

            foreach (PanelGroupData pgData in pgDataList)
            {
                if (HasSolvablePanelGroupData(pgData))
                {
                    string pgJson = "";
                    MatrixJson matrixJson = pgData.matrixJson;

                    int stringLength = ResolveGroupStringLength(pgData);
                    // Resets Modify and Sequences on the group; the drawing pass falls back to
                    // pgData.Sequences only when the solved matrix carries none.
                    pgData.Modify = new List<int> { mModifyPlus, mModifyMinus };
                    pgData.Sequences = new List<int> { stringLength };

                    matrixJson.Modify = new List<int> { mModifyPlus, mModifyMinus };

                    int pvcells = matrixJson.Rows
                        .SelectMany(r => r.Panels)
                        .Count(p => p.Code == (int)MatrixValues.Panel);

                    // Only the first two combinations are read, each as a pair. A second pair of 0
                    // and 0 is treated as an invalid group.
                    var stringCombinations = StringComboCalculator.StringComboFunc(stringLength, pvcells);
                    var combo1 = stringCombinations[0];

                    int combo1First = combo1[0];
                    int combo1Second = combo1[1];

                    int combo2First = stringCombinations[1][0];
                    int combo2Second = stringCombinations[1][1];

                    if (combo2First == 0 && combo2Second == 0)
                    {
                        int sequenceLength = stringLength;
                        bool shouldShowProgress;
                        // If this returns false, the whole batch is abandoned: an empty list is
                        // returned without calling BatchStringerLocal, so nothing is drawn.
                        if (!ShouldContinueAfterInvalidPanelGroup(
                            pgData,
                            pvcells,
                            sequenceLength,
                            false,
                            out shouldShowProgress))
                        {
                            return new List<string>();
                        }

                        // Otherwise a null placeholder keeps this group's slot. When requested,
                        // the progress window is reshown and pending messages are pumped; a pump
                        // failure is logged without stopping the batch.
                        json.Add(null);
                        if (shouldShowProgress)
                        {
                            ProgressHelper.Show("Solving Panel Groups");
                            try
                            {
                                System.Windows.Forms.Application.DoEvents();
                            }
                            catch (Exception pumpEx)
                            {
                                Test1.Telemetry.Telemetry.TrackExceptionNoThrow(pumpEx, "BranchCmd.GetJsonList.ProgressPump");
                            }
                        }
                    }
                    else
                    {
                        // All combinations are flattened in order into the request's sequences,
                        // e.g. pairs (12, 3) and (11, 2) become 12, 3, 11, 2. This replaces any
                        // sequences set in the preparation loop.
                        matrixJson.Sequences = stringCombinations.SelectMany(combo => combo).ToList();
                        mMatrixJsonInput = pgData.matrixJson;
                        mPanelDef = pgData.panelDef;  // Set per-group panel definition

                        try
                        {
                            // If serialization fails, the exception is logged and the empty pgJson
                            // string is added for this group.
                            pgJson = JsonConvert.SerializeObject(matrixJson);
                        }
                        catch (Exception jsonEx)
                        {
                            Test1.Telemetry.Telemetry.TrackException(jsonEx, "BranchCmd.SerializeMatrixJson");
                        }
                        json.Add(pgJson);
                    }
                }
                else
                {
                    // Groups without solvable data get a null slot.
                    mWriter.WriteMessage($"\nPanel Group Data not found on selected anonymous block");
                    json.Add(null);
                }
            }

            return BatchStringerLocal(json);
        }

        /// <summary>
        /// Runs the RalreLio solver on one JSON request and returns its output. Any exception is
        /// rethrown as a plain Exception whose message names the original type, e.g. "Solver error
        /// (InvalidOperationException): " followed by the original message.
        /// </summary>
        private string RunRalreLio(string json, int timeoutMs = 30000)
        {
            try
            {
                return RalreLio.run(json, false);
            }
            catch (Exception ex)
            {
                throw new Exception($"Solver error ({ex.GetType().Name}): {ex.Message}");
            }
        }

    }
}
