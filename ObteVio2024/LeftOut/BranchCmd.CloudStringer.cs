/*
 * Solves panel groups by sending their matrix JSON to a cloud stringing service and stitching the
 * answers back together. PreSolveGroupsAsync fills the shared _preSolvedCache ahead of time, one
 * group at a time, and ignores any failure. SolveAsync solves a whole list in up to five passes.
 * Each pass splits groups into pieces and sends them through CallBatchStringer, keeps the groups
 * that succeed, and retries or locally solves the rest according to the piece sets
 * _lastAcceptedNoAnswerPieces and _lastStragglerPieces. It ends by sending one telemetry event
 * that sums up the run.
 */
using Leaf.Branch.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Test1.Telemetry;

namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        /// <summary>
        /// Works on each group independently and swallows every exception, so a bad group leaves no
        /// cache entry and does not stop the others.
        /// </summary>
        private static async Task PreSolveGroupsAsync(int panelsPerString, Dictionary<string, string> groupMatrixJsons, string bearerToken)
        {
            // A zero or negative panels-per-string value gives nothing to solve, so the cache is
            // left untouched.
            if (panelsPerString <= 0)
            {
                return;
            }
            CloudStringerClient client = new CloudStringerClient();
            foreach (KeyValuePair<string, string> group in groupMatrixJsons)
            {
                try
                {
                    MatrixJson matrixJson = JsonConvert.DeserializeObject<MatrixJson>(group.Value);
                    if (matrixJson?.Rows == null || matrixJson.Rows.Count == 0)
                    {
                        continue;
                    }
                    List<PanelRowJson> rows = matrixJson.Rows;
                    // Only panels whose Code is 1 are counted; for example, rows with codes
                    // [1,0,1] and [1] give 3.
                    int panelCount = rows.Sum((PanelRowJson r) => r.Panels.Count((PanelJson p) => p.Code == 1));
                    if (panelCount == 0)
                    {
                        continue;
                    }
                    int c = 0;
                    // c receives the string count computed from panelsPerString and panelCount and
                    // becomes the third sequence entry.
                    StringModifyMath.TryComputeStringCount(panelsPerString, panelCount, out c);
                    // For 20 panels per string this yields [20, 19, c, 0], which is serialized
                    // into the request payload.
                    matrixJson.Sequences = new List<int>
                    {
                        panelsPerString,
                        panelsPerString - 1,
                        c,
                        0
                    };
                    string input = JsonConvert.SerializeObject(matrixJson);
                    GridSplitHelper.ExtendedSplitMapping mapping;
                    // The single serialized matrix is split into pieces, and mapping records how
                    // to rejoin their responses.
                    List<string> pieces = GridSplitHelper.PrepareForApiWithDepth(new List<string> { input }, out mapping, 10, -1);
                    string[] responses = new string[pieces.Count];
                    // Pieces are awaited one after another; ConfigureAwait(false) lets
                    // continuations run off the caller's context.
                    for (int i = 0; i < pieces.Count; i++)
                    {
                        try
                        {
                            responses[i] = await client.StringGroupAsync(pieces[i], bearerToken).ConfigureAwait(continueOnCapturedContext: false);
                        }
                        catch
                        {
                            // A failed piece becomes an empty response, so restitching still sees
                            // one slot per piece.
                            responses[i] = "";
                        }
                    }
                    List<string> list = GridSplitHelper.RestitchResponses(new List<string>(responses), mapping);
                    // Only one input was split, so the first stitched entry is the whole group; an
                    // empty result is not cached.
                    if (list.Count > 0 && !string.IsNullOrEmpty(list[0]))
                    {
                        _preSolvedCache[group.Key] = new PreSolvedEntry
                        {
                            ResponseJson = list[0],
                            PanelsPerString = panelsPerString,
                            PanelCount = panelCount
                        };
                    }
                }
                catch
                {
                }
            }
        }

        private async Task<List<string>> SolveAsync(List<string> jsonList, CancellationToken cancellationToken, IReadOnlyList<string> groupNames)
        {
            // Pre-sized with nulls so results[i] always lines up with jsonList[i]; any group that
            // is never solved stays null.
            List<string> results = new List<string>(new string[jsonList.Count]);
            DateTime startTime = DateTime.UtcNow;
            int groupCount = jsonList.Count;
            int totalPanelCount = 0;
            int arraysSent = 0;
            int payloadSize = 0;
            int totalStringCount = 0;
            int successCount = 0;
            int failedCount = 0;
            int apiCallCount = 0;
            string errorType = "";
            // Counts Code 1 panels for telemetry only. A JSON that fails to parse, or whose panels
            // lack Code, adds nothing because the whole Count throws into the empty catch.
            foreach (string json in jsonList)
            {
                if (json == null)
                {
                    continue;
                }
                try
                {
                    if (JObject.Parse(json)["Rows"] is JArray source)
                    {
                        totalPanelCount += source.SelectMany((JToken r) => r["Panels"]).Count((JToken p) => (int)p["Code"] == 1);
                    }
                }
                catch
                {
                }
            }
            // Every non-null input starts with jogs 1 and depth 10; null inputs are never sent and
            // stay null in results.
            List<RetryState> pending = new List<RetryState>();
            for (int i = 0; i < jsonList.Count; i++)
            {
                if (jsonList[i] != null)
                {
                    pending.Add(new RetryState
                    {
                        OriginalIndex = i,
                        CurrentJogs = 1,
                        CurrentDepth = 10
                    });
                }
            }
            int pass = 0;
            HashSet<int> stragglerRetried = new HashSet<int>();
            // At most five passes run; anything still pending afterwards is counted as failed
            // below.
            while (pending.Count > 0 && pass < 5)
            {
                pass++;
                // The grouping is snapshotted at the start of the pass. A state whose jogs or
                // depth changes during the pass is regrouped only in the next pass.
                List<IGrouping<(int CurrentJogs, int CurrentDepth), RetryState>> groups = pending
                    .GroupBy((RetryState p) => (p.CurrentJogs, p.CurrentDepth))
                    .ToList();
                foreach (IGrouping<(int CurrentJogs, int CurrentDepth), RetryState> group in groups)
                {
                    int currentJogs = group.Key.CurrentJogs;
                    int currentDepth = group.Key.CurrentDepth;
                    List<RetryState> batch = group.ToList();
                    List<int> originalIndices = batch.Select((RetryState x) => x.OriginalIndex).ToList();
                    GridSplitHelper.ExtendedSplitMapping mapping;
                    // Each batch is split with its own depth and jogs, and mapping.PieceIndices[k]
                    // lists the piece positions that belong to batch entry k.
                    List<string> pieces = GridSplitHelper.PrepareIndicesForRetry(jsonList, originalIndices, out mapping, currentDepth, currentJogs);
                    arraysSent += pieces.Count;
                    payloadSize += pieces.Sum((string j) => j.Length);
                    apiCallCount++;
                    int count = pieces.Count;
                    if (pass == 1)
                    {
                        if (count > originalIndices.Count)
                        {
                            mWriter.WriteMessage($"\nSplit {originalIndices.Count} panel group(s) into {count} pieces (jogs={currentJogs}).");
                        }
                    }
                    else
                    {
                        // Depth is mentioned only when it is below the starting value of 10.
                        string settingsText = currentDepth < 10
                            ? $"depth={currentDepth}, jogs={currentJogs}"
                            : $"jogs={currentJogs}";
                        mWriter.WriteMessage($"\nRetrying {originalIndices.Count} group(s) with {settingsText}: {count} pieces.");
                    }
                    try
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        string[] contextNames = new string[pieces.Count];
                        // Each piece is labelled with its group's name. When groupNames is null,
                        // too short or holds null, index 2 becomes "Group 3".
                        for (int k = 0; k < batch.Count; k++)
                        {
                            int index = batch[k].OriginalIndex;
                            string contextName = (groupNames == null || index >= groupNames.Count)
                                ? $"Group {index + 1}"
                                : groupNames[index] ?? $"Group {index + 1}";
                            foreach (int item in mapping.PieceIndices[k])
                            {
                                contextNames[item] = contextName;
                            }
                        }
                        List<string> responses = await CallBatchStringer(pieces, cancellationToken, contextNames);
                        cancellationToken.ThrowIfCancellationRequested();
                        // The returned values are treated as batch positions, not jsonList
                        // indices; they are compared with m below.
                        List<int> failedOriginalIndices = GridSplitHelper.GetFailedOriginalIndices(responses, mapping.PieceIndices);
                        if (failedOriginalIndices.Count == 0)
                        {
                            List<string> stitched = GridSplitHelper.RestitchResponses(responses, mapping);
                            // Bounded by both counts so a short stitched list cannot index past
                            // its end.
                            for (int l = 0; l < batch.Count && l < stitched.Count; l++)
                            {
                                results[batch[l].OriginalIndex] = stitched[l];
                                try
                                {
                                    if (JObject.Parse(stitched[l])["Strings"] is JArray strings)
                                    {
                                        totalStringCount += strings.Count;
                                    }
                                }
                                catch
                                {
                                }
                            }
                            successCount += batch.Count;
                            foreach (RetryState retryState in batch)
                            {
                                pending.Remove(retryState);
                            }
                        }
                        else
                        {
                            List<string> partial = GridSplitHelper.RestitchSuccessfulOnly(responses, mapping);
                            HashSet<int> failedCanvasSlots = new HashSet<int>(failedOriginalIndices);
                            for (int m = 0; m < batch.Count && m < partial.Count; m++)
                            {
                                RetryState retryState = batch[m];
                                if (failedCanvasSlots.Contains(m))
                                {
                                    // Groups that had a piece accepted without an answer are not
                                    // escalated, because the loop below solves them locally
                                    // instead.
                                    if (!mapping.PieceIndices[m].Any((int piece) => _lastAcceptedNoAnswerPieces.Contains(piece)))
                                    {
                                        EscalateRetryState(retryState, 2, 10);
                                    }
                                }
                                else
                                {
                                    // Successful groups from a mixed batch are stored from the
                                    // partial restitch and leave pending right away.
                                    results[retryState.OriginalIndex] = partial[m];
                                    successCount++;
                                    pending.Remove(retryState);
                                    try
                                    {
                                        if (JObject.Parse(partial[m])["Strings"] is JArray strings)
                                        {
                                            totalStringCount += strings.Count;
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            // For example, a batch of 5 with 2 failed positions reports 3 solved
                            // and 2 needing retry.
                            int solvedCount = batch.Count - failedOriginalIndices.Count;
                            if (solvedCount > 0)
                            {
                                mWriter.WriteMessage($"\n{solvedCount} group(s) solved successfully, {failedOriginalIndices.Count} need retry.");
                            }
                        }
                        // Runs over every batch entry on both the full-success and partial paths.
                        // Pending.Remove on an entry already removed does nothing.
                        for (int p = 0; p < batch.Count; p++)
                        {
                            RetryState state = batch[p];
                            int index = state.OriginalIndex;
                            string groupName = (groupNames == null || index >= groupNames.Count)
                                ? $"Group {index + 1}"
                                : groupNames[index] ?? $"Group {index + 1}";
                            // Any piece the cloud accepted but never answered sends the whole
                            // group to the local solver.
                            if (mapping.PieceIndices[p].Any((int piece) => _lastAcceptedNoAnswerPieces.Contains(piece)))
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                // The budget's minutes are formatted with no decimals and an
                                // invariant culture, so 4.6 minutes shows as "5".
                                string dialogText = "[Solve] The cloud solver accepted " + groupName + " but did not answer within " + CloudSolveTransport.PostAcceptBudget.TotalMinutes.ToString("0", CultureInfo.InvariantCulture) + " min; solving it locally, which can take a few minutes.";
                                mWriter.WriteMessage("\n" + dialogText);
                                ProgressHelper.Update(dialogText);
                                try
                                {
                                    JObject localMatrix = JObject.Parse(jsonList[index]);
                                    // Sequences is cut down to its first value, so [12, 11, 4, 0]
                                    // would become [12].
                                    localMatrix["Sequences"] = new JArray((int)localMatrix["Sequences"][0]);
                                    PadMatrixJsonForSolver(localMatrix);
                                    string localJson = localMatrix.ToString();
                                    // RunRalreLio runs on the thread pool with 30000 as its second
                                    // argument. AwaitWithCancellation lets cancellation stop the
                                    // wait.
                                    string text = await ProgressHelper.AwaitWithCancellation(Task.Run(() => RunRalreLio(localJson, 30000), cancellationToken), cancellationToken);
                                    cancellationToken.ThrowIfCancellationRequested();
                                    JObject jObject = JObject.Parse(text);
                                    JArray jArray = jObject["Sequences"] as JArray;
                                    // A result without a Rows array or with an empty Sequences
                                    // array counts as a local failure.
                                    if (!(jObject["Rows"] is JArray) || jArray == null || jArray.Count == 0)
                                    {
                                        throw new InvalidOperationException("The local solver returned no strings.");
                                    }
                                    StripMatrixJsonPadding(jObject);
                                    results[index] = jObject.ToString();
                                    totalStringCount += jArray.Count;
                                    successCount++;
                                    pending.Remove(state);
                                    mWriter.WriteMessage($"\n[Solve] {groupName} solved locally: {jArray.Count} string(s).");
                                }
                                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                                {
                                    throw;
                                }
                                catch (Exception ex)
                                {
                                    // Exhausted states are removed and counted as failed at the
                                    // end of this pass.
                                    state.Exhausted = true;
                                    errorType = ex.GetType().Name;
                                    Telemetry.TrackExceptionNoThrow(ex, "BranchCmd.SolveAsync.AcceptedNoAnswerLocal");
                                    mWriter.WriteMessage("\n[Solve] " + groupName + " could not be solved locally either; it was left unsolved.");
                                }
                            }
                            else if (mapping.PieceIndices[p].Any((int piece) => _lastStragglerPieces.Contains(piece)))
                            {
                                // stragglerRetried lives across passes, so each group gets one
                                // straggler retry; the second straggler marks it exhausted.
                                if (stragglerRetried.Add(index))
                                {
                                    mWriter.WriteMessage("\n[Solve] " + groupName + ": a cloud piece did not answer in time; retrying this group once.");
                                }
                                else
                                {
                                    state.Exhausted = true;
                                    mWriter.WriteMessage("\n[Solve] " + groupName + ": a cloud piece did not answer in time, so this group was left unsolved.");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any batch exception, including cancellation, is recorded and rethrown.
                        // That ends SolveAsync, so the summary event below is not sent.
                        errorType = ex.GetType().Name;
                        Telemetry.TrackException(ex, "BranchCmd.SolveAsync.BatchProcess");
                        throw;
                    }
                }
                // Removing exhausted states after each pass keeps them out of later passes and
                // counts each of them once as failed.
                List<RetryState> exhausted = pending.Where((RetryState p) => p.Exhausted).ToList();
                foreach (RetryState retryState in exhausted)
                {
                    pending.Remove(retryState);
                    failedCount++;
                }
                if (exhausted.Count > 0)
                {
                    mWriter.WriteMessage($"\nWarning: {exhausted.Count} panel group(s) could not be solved after all retry attempts.");
                }
            }
            // States still pending after the pass limit are added to the failed count.
            failedCount += pending.Count;
            TimeSpan duration = DateTime.UtcNow - startTime;
            // solve_status is "success" when nothing failed, "partial" when some succeeded, and
            // otherwise "failed"; for example, 2 solved and 1 failed gives "partial".
            Telemetry.TrackEvent("SolveAsync", new Dictionary<string, string>
            {
                { "panel_group_count", groupCount.ToString() },
                { "total_panel_count", totalPanelCount.ToString() },
                { "arrays_sent_to_api", arraysSent.ToString() },
                { "total_string_count", totalStringCount.ToString() },
                { "total_payload_size_bytes", payloadSize.ToString() },
                { "api_call_count", apiCallCount.ToString() },
                { "duration_ms", duration.TotalMilliseconds.ToString("F0") },
                { "success_count", successCount.ToString() },
                { "failed_count", failedCount.ToString() },
                { "solve_status", failedCount == 0 ? "success" : successCount > 0 ? "partial" : "failed" },
                { "error_type", errorType },
                { "installation_type", mSettings.InstallationDesign },
                { "plugin_version", Assembly.GetExecutingAssembly().GetName().Version.ToString() }
            });
            return results;
        }
    }
}
