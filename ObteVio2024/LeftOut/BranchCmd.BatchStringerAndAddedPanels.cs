/*
 * Supports the solve step for panel groups. It works out whether added panels extend a group along
 * a row or a column, merges those panels and island fixes into the group's matrix with rollback,
 * and sends per-group JSON requests to a remote solver in batches capped by string count.
 * PlaceIslandAndAddedPanels calls DetermineRowOrColumn in its own transaction before
 * AddAdditionalPanels, then checks the new matrix against a deep copy taken first.
 * CallBatchStringer sizes each request with GetStringCountFromJson, groups requests greedily,
 * posts each batch's pieces concurrently through one client, and fills one result slot per input
 * index. It also clears and refills the straggler and accepted-no-answer index lists, and appends
 * job IDs to a list that is not cleared here.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Test1;
using AcApplication = Autodesk.AutoCAD.ApplicationServices.Application;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        #region Private Helper Methods

        /// <summary>
        /// Determines whether the added panels extend the panel group along a row or a column.
        /// </summary>
        /// <param name="tr">The transaction to use.</param>
        /// <param name="pgdata">The panel group data.</param>
        /// <returns>"Row" if the added panels lie further from the group centre horizontally than vertically, "Column" otherwise.</returns>
        private string DetermineRowOrColumn(Transaction tr, PanelGroupData pgdata)
        {
            // This value is also what the method returns when no centre can be found, when no
            // added panel resolves, or when the two offset totals tie.
            string RowColumn = "Column"; // Default to "Column"

            // Every step runs inside one catch-all, so a failure anywhere, including a missing
            // extents result, yields "Column" instead of an exception.
            try
            {
                // Get the panel group bounds
                Point2d panelGroupRectCentre = new Point2d();
                bool foundBounds = false;

                // The preferred centre is the midpoint of the group block's geometric extents; the
                // panel-based average below is used only when there is no block id or the object
                // is not an Entity.
                if (!pgdata.blockObjectId.IsNull)
                {
                    Entity blockEntity = tr.GetObject(pgdata.blockObjectId, OpenMode.ForRead) as Entity;
                    if (blockEntity != null)
                    {
                        // For example, extents from (0,0) to (20,10) give a centre of (10,5); Z is
                        // dropped because only the plan position matters for the comparison.
                        Extents3d bounds = blockEntity.GeometricExtents;
                        var centerPoint = new Point3d((bounds.MinPoint.X + bounds.MaxPoint.X) / 2,
                                                    (bounds.MinPoint.Y + bounds.MaxPoint.Y) / 2, 0);
                        panelGroupRectCentre = new Point2d(centerPoint.X, centerPoint.Y);
                        foundBounds = true;
                    }
                }

                // Fallback centre: the unweighted mean of the centre points of every matrix panel
                // that resolves to a drawing entity.
                if (!foundBounds)
                {
                    // Fallback: use panel handles to determine group center
                    var groupPanels = new Dictionary<string, Point2d>();

                    // First get original panels from matrix
                    foreach (var row in pgdata.matrixJson.Rows)
                    {
                        foreach (PanelJson panel in row.Panels)
                        {
                            // Only entries with Code 1 are looked up; any other code is treated as
                            // not being a real panel for this purpose.
                            if (panel.Code == 1) // Valid panel
                            {
                                // Each lookup has its own try block, so a stale handle or an
                                // unreadable entity skips that panel and does not abort the
                                // average.
                                try
                                {
                                    ObjectId panelId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, panel.Id);
                                    Entity panelEntity = tr.GetObject(panelId, OpenMode.ForRead) as Entity;
                                    if (panelEntity != null)
                                    {
                                        Panel p = new Panel();
                                        // Panels whose entity cannot be read as a panel of this
                                        // definition and installation design are left out of the
                                        // average.
                                        if (p.SetByEntity(panelEntity, pgdata.panelDef, pgdata.panelGroupJson.InstallationDesign))
                                        {
                                            // Keying by panel Id means an Id that appears more
                                            // than once in the matrix is counted once.
                                            groupPanels[panel.Id] = p.mCentrePt;
                                        }
                                    }
                                }
                                catch
                                {
                                    // Continue processing other panels
                                }
                            }
                        }
                    }

                    // Calculate center from existing panels if we have any
                    if (groupPanels.Count > 0)
                    {
                        // For example, centres at (0,0), (10,0) and (20,6) give a mean of (10,2).
                        var avgX = groupPanels.Values.Average(p => p.X);
                        var avgY = groupPanels.Values.Average(p => p.Y);
                        panelGroupRectCentre = new Point2d(avgX, avgY);
                        // Setting the flag here lets the orientation test below run on the
                        // panel-based centre.
                        foundBounds = true;
                    }
                }

                // Get positions of new panels (those with added handles)
                var newPanelPositions = new List<Point2d>();
                // Added panels are resolved the same way as matrix panels, and any that fail are
                // skipped without a message.
                foreach (string handle in pgdata.panelGroupJson.AddedPanelHandlesList)
                {
                    try
                    {
                        ObjectId panelId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handle);
                        Entity panelEntity = tr.GetObject(panelId, OpenMode.ForRead) as Entity;
                        if (panelEntity != null)
                        {
                            Panel p = new Panel();
                            if (p.SetByEntity(panelEntity, pgdata.panelDef, pgdata.panelGroupJson.InstallationDesign))
                            {
                                newPanelPositions.Add(p.mCentrePt);
                            }
                        }
                    }
                    catch
                    {
                        // Continue processing other panels
                    }
                }

                // If we have both group bounds and new panel positions, determine orientation
                if (foundBounds && newPanelPositions.Count > 0)
                {
                    // The test sums the absolute X and Y offsets of every added panel from the
                    // centre and compares the two totals.
                    double totalDX = 0;
                    double totalDY = 0;

                    foreach (Point2d pos in newPanelPositions)
                    {
                        // Example: centre (0,0) with added panels at (10,2) and (12,-1) gives
                        // totalDX 22 and totalDY 3, so the result is "Row".
                        totalDX += Math.Abs(pos.X - panelGroupRectCentre.X);
                        totalDY += Math.Abs(pos.Y - panelGroupRectCentre.Y);
                    }

                    // Determine if new panels are arranged horizontally (Row) or vertically (Column)
                    RowColumn = totalDX > totalDY ? "Row" : "Column";
                }
            }
            catch (System.Exception)
            {
                // If anything goes wrong, default to "Column"
                RowColumn = "Column";
            }

            // Callers receive only "Row" or "Column".
            return RowColumn;
        }
        /// <summary>
        /// Estimates how many strings one request will produce, for batching. The estimate is the
        /// sum of the third and fourth entries of the matrix's Sequences list, or 1 when the list
        /// is missing or shorter than four.
        /// </summary>
        private int GetStringCountFromJson(string json)
        {
            try
            {
                // Malformed JSON or a null result falls through to the fallback, so one bad
                // request still counts toward a batch.
                var matrixJson = JsonConvert.DeserializeObject(json, typeof(MatrixJson)) as MatrixJson; // Use MatrixJson here
                // For example, Sequences [4, 7, 3, 2] gives 3 + 2 = 5 strings.
                return (matrixJson?.Sequences != null && matrixJson.Sequences.Count >= 4)
                    ? matrixJson.Sequences[2] + matrixJson.Sequences[3]
                    : 1;
            }
            catch
            {
                // A parse failure is counted as one string, so the request still takes up room in
                // a batch.
                return 1; // Fallback
            }
        }

        /// <summary>
        /// Calls the Stringer API in batches using OpenAPI limit of 100 strings per request.
        /// Batches panel groups so that the string count of each batch stays within the 100-string limit.
        /// </summary>
        private async Task<List<string>> CallBatchStringer(List<string> jsonStrings, CancellationToken cancellationToken = default, IReadOnlyList<string> pieceLabels = null)
        {
            // These index lists are per call: they are emptied first so that callers read only the
            // stragglers and accepted-no-answer pieces of this run.
            _lastStragglerPieces.Clear();
            _lastAcceptedNoAnswerPieces.Clear();

            // Local helper that labels a piece in messages and telemetry, using the caller's label
            // when one exists for that index.
            string PieceLabel(int index)
            {
                // When no labels are given, or an index lies beyond the list, the numeric index is
                // used instead.
                return pieceLabels != null && index < pieceLabels.Count ? pieceLabels[index] : index.ToString();
            }

            // Configure ServicePointManager for better connection management
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            // These are static ServicePointManager settings, so they affect the whole process and
            // not only this call.
            System.Net.ServicePointManager.DefaultConnectionLimit = 75; // Allow up to 75 concurrent connections

            // Calculate string count for each JSON request and batch by string count
            var stringCounts = jsonStrings.Select(GetStringCountFromJson).ToList();
            // The total drives the determinate progress bar, which advances by strings and not by
            // requests.
            int totalStrings = stringCounts.Sum();
            // The string cap for one batch, compared with the running sum of estimated string
            // counts.
            int maxBatchSize = 100; // OpenAPI limit per request

            // Create batches ensuring no batch exceeds 100 strings
            var batches = new List<List<int>>(); // Each batch contains list of JSON indices
            var currentBatch = new List<int>();
            int currentBatchStringCount = 0;

            // Greedy packing in input order. For counts [60, 50, 30, 120], request 0 starts the
            // first batch; 1 would bring it to 110, so it starts a new batch; 2 joins it at 80; 3
            // would make 200, so it goes alone. The result is [[0], [1, 2], [3]].
            for (int i = 0; i < jsonStrings.Count; i++)
            {
                int requestStringCount = stringCounts[i];

                // If adding this request would exceed 100 strings, start a new batch
                if (currentBatchStringCount + requestStringCount > maxBatchSize && currentBatch.Count > 0)
                {
                    // The current batch is closed only when it is non-empty, so a single request
                    // over the cap still gets a batch of its own and is never dropped.
                    batches.Add(currentBatch);
                    currentBatch = new List<int>();
                    currentBatchStringCount = 0;
                }

                currentBatch.Add(i);
                currentBatchStringCount += requestStringCount;
            }

            // Add the final batch if it has any requests
            if (currentBatch.Count > 0)
            {
                // The last open batch is not flushed inside the loop, so it is added here.
                batches.Add(currentBatch);
            }

            // A cancellable token means the caller already owns a progress window, so restart it;
            // otherwise show our own window and close it on completion.
            if (cancellationToken.CanBeCanceled)
            {
                // The check runs before the window is restarted, so an already cancelled run never
                // resets the caller's progress display.
                cancellationToken.ThrowIfCancellationRequested();
                ProgressHelper.RestartDeterminate(
                    $"Processing {jsonStrings.Count} pieces ({totalStrings} strings) in {batches.Count} batch(es)",
                    totalStrings);
            }
            else
            {
                // Without a cancellable token this method owns the window, and it closes the
                // window on success or failure.
                ProgressHelper.ShowDeterminate("Solve",
                    $"Processing {jsonStrings.Count} pieces ({totalStrings} strings) in {batches.Count} batch(es)",
                    totalStrings);
            }

            // Prepare results array
            var results = new string[jsonStrings.Count];
            // Indexed by input position, like the results array; a non-null entry makes the
            // response loop record the piece as accepted without an answer and skip it.
            var acceptedNoAnswerPieces = new CloudSolveAcceptedNoAnswerException[jsonStrings.Count];
            // Per-input row and column data passed to RestoreEmptyRowsAndColumns; a null entry
            // means the response body is used unchanged.
            var truncationInfo = new Tuple<List<int>, int, List<int>, int>[jsonStrings.Count];
            // Running total of strings from completed batches, used only for progress.
            int stringsProcessed = 0;

            // Process each batch sequentially
            // Create ONE shared HttpClient for all batches (reuses connections)
            using (var client = Auth0Service.CreateAuthenticatedClient(TimeSpan.FromMinutes(5)))
            {
                // Any exception during the batches, including cancellation, closes the progress
                // window and is rethrown, so the results gathered so far are discarded.
                try
                {
                    // Batches run one after another, and only the pieces inside a batch run
                    // concurrently, so at most one batch of requests is in flight at a time.
                    for (int batchIdx = 0; batchIdx < batches.Count; batchIdx++)
                    {
                        var batch = batches[batchIdx];
                        // The string count of this batch, added to stringsProcessed once the batch
                        // finishes.
                        int batchStrings = batch.Sum(idx => stringCounts[idx]);

                        // Show progress for batch
                        ProgressHelper.UpdateProgress(
                            $"Batch {batchIdx + 1}/{batches.Count}: {batch.Count} pieces ({batchStrings} strings)",
                            stringsProcessed,
                            totalStrings);

                        // Gather the pieces of this batch concurrently; a piece that does not answer
                        // within the wait budget is reported as a straggler.
                        var batchOutcomes = await CloudPieceGather.GatherAsync<HttpResponseMessage>(
                            batch.Count,
                            async (slot, pieceCt) =>
                            {
                                // Gather slots are positions within the batch; this maps a slot
                                // back to the index of the request in the full input list.
                                int idx = batch[slot];
                                var content = new StringContent(jsonStrings[idx], Encoding.UTF8,
                                    "application/json");
                                // The per-piece token lets the gather stop this request on its own
                                // when it runs past the wait budget, without cancelling the rest
                                // of the batch.
                                return await client.PostAsync(
                                    "https://api.solver.example/api/ml/", content, pieceCt)
                                    .ConfigureAwait(false);
                            },
                            cancellationToken,
                            status =>
                            {
                                // Status callbacks only update the progress UI; they never change
                                // which results are kept.
                                switch (status.Kind)
                                {
                                    case PieceWaitStatusKind.Answered:
                                        // An answered piece only signals that the solve is still
                                        // alive; the bar does not move until the whole batch
                                        // completes.
                                        ProgressHelper.HeartbeatAlive();
                                        break;

                                    case PieceWaitStatusKind.PostAccepted:
                                    case PieceWaitStatusKind.ProgressBroadcast:
                                        // The update keeps the processed count as it is,
                                        // refreshing the display without advancing the bar.
                                        ProgressHelper.ReportProgress(
                                            progress => progress.ProcessedUnits);
                                        break;

                                    case PieceWaitStatusKind.Waiting:
                                        // For example, a known queue position of 4 in batch 2 of 3
                                        // gives "Batch 2 of 3 - Server busy, queue position 4 (max
                                        // 100)".
                                        string waitSummary = $"Batch {batchIdx + 1} of {batches.Count}"
                                            + (status.QueueStageKnown && status.QueuePosition > 0
                                                ? $" - Server busy, queue position {status.QueuePosition}"
                                                : " - Server busy, queued") + " (max 100)";
                                        // When neither server statistics nor the queue stage is
                                        // known, the detail text adds a generic waiting note after
                                        // the summary.
                                        bool waitDetailKnown = status.ServerStatisticsKnown
                                            || status.QueueStageKnown;
                                        string waitDetail = waitDetailKnown
                                            ? waitSummary
                                            : string.Format(
                                                CultureInfo.CurrentCulture,
                                                "{0} - Waiting for server response",
                                                waitSummary);
                                        // While waiting, the bar is reset to 0% in determinate
                                        // mode with a fixed busy label, and the batch summary is
                                        // shown as its text.
                                        ProgressHelper.ReportWaiting(
                                            wait =>
                                            {
                                                string label =
                                                    "- Server busy, waiting for service to start";
                                                wait.PhaseLabel = label;
                                                wait.TitlebarTitle = "Solve - " + label;
                                                wait.BarMode = WaitBarMode.Determinate;
                                                wait.BarPercent = 0d;
                                                wait.BarDisplayTextIfKnown = waitSummary
                                                    + @" (1 / 10 minute max, LMShift\MLOrange)";
                                                wait.UseComActiveObject = true;
                                                wait.DetailCurrentImplementationOptimized =
                                                    waitDetail;
                                            });
                                        break;
                                }
                            },
                            null);

                        //Process responses independently and track timed out requests
                        foreach (var piece in batchOutcomes)
                        {
                            // piece.Piece is the slot within the batch, not the input index.
                            int idx = batch[piece.Piece];

                            // A straggler leaves results[idx] null. Its input index is recorded
                            // for the caller, and the other pieces of the batch are still
                            // processed.
                            if (piece.Kind == PieceOutcomeKind.NoAnswer)
                            {
                                // The piece did not answer within the wait budget and was stopped;
                                // record it as a straggler and keep the rest of the batch.
                                _lastStragglerPieces.Add(idx);
                                string stragglerGroup = PieceLabel(idx);
                                // The user message formats the seconds with the current culture,
                                // and the telemetry copy below uses the invariant culture so that
                                // logged values parse the same everywhere.
                                string elapsedSeconds =
                                    piece.Elapsed.TotalSeconds.ToString("F0");
                                mWriter.WriteMessage(
                                    $"\n[Solve] Cloud piece {idx + 1} of {jsonStrings.Count} for {stragglerGroup}" +
                                    $" did not answer within {elapsedSeconds} s and was stopped.");
                                Test1.Telemetry.Telemetry.TrackEvent(
                                    "CloudPieceStraggler",
                                    new Dictionary<string, string>
                                    {
                                        { "group", stragglerGroup },
                                        { "piece", (idx + 1).ToString() },
                                        { "pieces", jsonStrings.Count.ToString() },
                                        { "elapsedSeconds",
                                            piece.Elapsed.TotalSeconds.ToString(
                                                "F0",
                                                System.Globalization.CultureInfo.InvariantCulture) }
                                    });
                                // Skips the cancellation check and response handling for this
                                // piece, because there is no response to read.
                                continue;
                            }

                            // Cancellation is checked for each answered piece, so a cancel between
                            // pieces stops before any further response is read.
                            cancellationToken.ThrowIfCancellationRequested();
                            // A piece flagged here also leaves results[idx] null, and its index
                            // goes to the accepted-no-answer list instead of the straggler list.
                            var acceptedNoAnswer = acceptedNoAnswerPieces[idx];
                            if (acceptedNoAnswer != null)
                            {
                                _lastAcceptedNoAnswerPieces.Add(idx);
                                Test1.Telemetry.Telemetry.TrackEvent(
                                    "CloudPieceAcceptedNoAnswer",
                                    new Dictionary<string, string>
                                    {
                                        { "group", PieceLabel(idx) },
                                        { "piece", (idx + 1).ToString(
                                            System.Globalization.CultureInfo.InvariantCulture) },
                                        { "pieces", jsonStrings.Count.ToString(
                                            System.Globalization.CultureInfo.InvariantCulture) },
                                        { "seconds",
                                            piece.Elapsed.TotalSeconds.ToString(
                                                "F3",
                                                System.Globalization.CultureInfo.InvariantCulture) },
                                        { "sinceAcceptedSeconds",
                                            acceptedNoAnswer.SinceAccepted.TotalSeconds.ToString(
                                                "F3",
                                                System.Globalization.CultureInfo.InvariantCulture) }
                                    });
                                continue;
                            }

                            // The response is disposed after its body is read, including when a
                            // check below throws.
                            using (var response = piece.Value)
                            {
                                cancellationToken.ThrowIfCancellationRequested();

                                // An authentication failure aborts the whole run, not just this
                                // piece, since every later request would fail the same way.
                                if (Auth0Service.IsAuthError(response))
                                {
                                    ProgressHelper.Close();
                                    throw new InvalidOperationException(
                                        "Authentication failed. Please run LEAFLOGIN again.");
                                }

                                // Any other non-success status also aborts the run; the body is
                                // read first so that it can be included in the error text.
                                if (!response.IsSuccessStatusCode)
                                {
                                    string errorContent = await response.Content.ReadAsStringAsync();
                                    ProgressHelper.Close();
                                    var errorDetail = $"{response.StatusCode} - {errorContent}";
                                    // Errors that look like a temporary overload get a server-busy
                                    // message, so they can be told apart from a hard API failure.
                                    if (CloudRetryPolicy.IsLikelyTransientOverloadMessage(errorDetail))
                                    {
                                        throw new Exception(
                                            CloudRetryPolicy.BuildServerBusyFailureMessage("Solve All", errorDetail));
                                    }
                                    throw new Exception($"API request failed: {errorDetail}");
                                }

                                // Extract string from response
                                var responseResult = await ProgressHelper.AwaitWithCancellation(
                                    response.Content.ReadAsStringAsync(), cancellationToken);
                                // A cancel that arrives while the body is being read stops
                                // processing before the result is stored.
                                cancellationToken.ThrowIfCancellationRequested();

                                // Track Deep Search job IDs if present
                                var returnedJobId = DeepSearchApiClient.ExtractJobId(responseResult);
                                // Job IDs are appended only once each. This list is not cleared at
                                // the start of the method, so IDs build up across calls.
                                if (returnedJobId != null && !_deepSearchJobIds.Contains(returnedJobId))
                                {
                                    _deepSearchJobIds.Add(returnedJobId);
                                }

                                // Dump the raw response body for debugging.
                                SolverDebugHelper.DumpResponse("cloud", $"piece_{idx}", responseResult);

                                // Restore the rows and columns that were removed before the request.
                                var truncation = truncationInfo[idx];
                                // When truncation data exists for this piece, the removed rows and
                                // columns are put back into the response before it is stored.
                                string actualResult = truncation == null
                                    ? responseResult
                                    : Leaf.Branch.Utilities.RowTruncationHelper.RestoreEmptyRowsAndColumns(
                                        responseResult, truncation.Item1, truncation.Item2, truncation.Item3, truncation.Item4);

                                // Results are stored by input index, so the returned order matches
                                // jsonStrings whatever order the pieces answered in.
                                results[idx] = actualResult;
                            }
                        }

                        // Update progress after batch completion
                        stringsProcessed += batchStrings;
                        // Progress advances by whole batches, by the estimated string count of the
                        // batch and not by the strings actually returned.
                        ProgressHelper.UpdateProgress(
                            $"Processed {stringsProcessed}/{totalStrings} strings ({batchIdx + 1}/{batches.Count} batches)",
                            stringsProcessed,
                            totalStrings);
                    }
                }
                catch (Exception)
                {
                    // The window is closed here even when it belongs to the caller, because the
                    // exception ends the solve.
                    ProgressHelper.Close();
                    throw;
                }
            }

            // Close our standard local solve progress window on normal completion.
            if (!cancellationToken.CanBeCanceled)
            {
                // Only a window this method opened is closed on success; a caller-owned window
                // stays open for the caller's later steps.
                ProgressHelper.Close();
            }

            // The list has one entry per input request; stragglers and accepted-no-answer pieces
            // are null, and callers can find them through the two index lists.
            return results.ToList();
        }

        /// <summary>
        /// Process a single request with retry logic
        /// </summary>
        private async Task<(int index, string result)> ProcessSingleRequest(HttpClient client, string json, int index)
        {
            // Up to four attempts are made (attempt 0 to 3). The waits between them are about 2, 4
            // and 8 seconds, each shifted by up to half a second of jitter.
            int maxRetries = 3;
            int retryDelayMs = 2000;
            int attempt = 0;

            while (attempt <= maxRetries)
            {
                try
                {
                    var content = new StringContent(json, Encoding.UTF8, "application/json");
                    var response = await client.PostAsync("https://api.solver.example/api/ml/", content);

                    // A success status with an empty body is not returned; it falls through to the
                    // delay and is retried like a failure.
                    if (response.IsSuccessStatusCode)
                    {
                        string responseResult = await response.Content.ReadAsStringAsync();
                        if (!string.IsNullOrEmpty(responseResult))
                        {
                            mWriter.WriteMessage($"\nRequest {index} completed successfully");
                            return (index, responseResult);
                        }
                    }
                    else
                    {
                        mWriter.WriteMessage($"\nUnsuccessful HTTP Response: {response.StatusCode} for request {index}, attempt {attempt + 1}");
                    }
                }
                catch (TaskCanceledException ex)
                {
                    // HttpClient reports a request timeout as TaskCanceledException, so timeouts
                    // are logged and tracked apart from other errors.
                    mWriter.WriteMessage($"\nRequest {index} timed out: {ex.Message}, attempt {attempt + 1}");
                    Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.SolveWithRetry.Timeout");
                }
                catch (Exception ex)
                {
                    mWriter.WriteMessage($"\nError for request {index}: {ex.Message}, attempt {attempt + 1}");
                    Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.SolveWithRetry");
                }

                // Exponential backoff with jitter before retry
                if (attempt < maxRetries)
                {
                    // Random.Next excludes its upper bound, so the jitter ranges from -500 to 499
                    // ms.
                    var jitter = new Random().Next(-500, 500); // ±500ms jitter
                    await Task.Delay(retryDelayMs + jitter);
                    retryDelayMs *= 2; // Double the delay for next attempt
                }

                // The counter rises after the delay, so no wait follows the last attempt.
                attempt++;
            }

            mWriter.WriteMessage($"\nAll attempts failed for request {index}");
            // Callers must treat an empty string as a failure; the request index is returned
            // either way so results can be matched to inputs.
            return (index, ""); // Return empty string if all retries fail
        }

        /// <summary>
        /// Handles adding new panels to their correct positions in the matrix and rebuilding.
        /// </summary>
        private void PlaceIslandAndAddedPanels(PanelGroupData pgdata)
        {
            // Skip if no islands and no new panels
            if (pgdata.panelGroupJson.AddedPanelHandlesList.Count == 0 && DetectIslands(pgdata.matrixJson).Count <= 1)
                return;

            // Keep untouched copies while island placement runs, so the original
            // group can be restored if placement would lose or repeat panels.
            var matrixBefore = JsonConvert.DeserializeObject<MatrixJson>(
                JsonConvert.SerializeObject(pgdata.matrixJson));
            // The serialize and deserialize round trip gives a deep copy of the matrix, and the
            // handle lists are copied into new lists, so changes made during placement cannot
            // reach the saved state.
            var handlesBefore = new List<string>(pgdata.panelGroupJson.PanelHandlesList);
            var addedBefore = new List<string>(pgdata.panelGroupJson.AddedPanelHandlesList);

            // Puts back the saved matrix and both handle lists. It runs when placement throws and
            // when the check below finds lost or repeated panels.
            void RestoreGroup()
            {
                pgdata.matrixJson = matrixBefore;
                pgdata.panelGroupJson.PanelHandlesList = handlesBefore;
                pgdata.panelGroupJson.AddedPanelHandlesList = addedBefore;
            }

            // Only exceptions from island handling or from the orientation and add transactions
            // reach this catch; the checks after it run outside it.
            try
            {
                // Always check for islands (if no added panels, islands are independent)
                CheckAndHandleIslands(pgdata);

                // Add missing panels if they exist
                if (pgdata.panelGroupJson.AddedPanelHandlesList.Count > 0)
                {
                    // Step 1: Determine if new panels are arranged as Row or Column
                    string RowColumn = "";
                    // Orientation is read in its own transaction and committed before the matrix
                    // is changed, so it reflects the drawing as it was before any additions.
                    using (Transaction tr = mDb.TransactionManager.StartTransaction())
                    {
                        RowColumn = DetermineRowOrColumn(tr, pgdata);
                        tr.Commit();
                    }

                    using (Transaction tr = mDb.TransactionManager.StartTransaction())
                    {
                        // A failure while adding panels is logged and does not throw, so the
                        // island result stays in place and the checks below still run.
                        try
                        {
                            // Step 2: Add panels to existing matrix data with correct positioning
                            pgdata.matrixJson = AddAdditionalPanels(tr, pgdata, RowColumn);
                        }
                        catch (System.Exception exAdd)
                        {
                            mWriter.WriteMessage("\nException adding panels to matrix: " + exAdd.Message);
                            Test1.Telemetry.Telemetry.TrackException(exAdd, "BranchCmd.AddAdditionalPanels");
                        }
                        // The transaction is committed whether or not AddAdditionalPanels
                        // succeeded.
                        tr.Commit();
                    }
                }
            }
            catch
            {
                // The group is restored before rethrowing, so callers never see a half-changed
                // matrix or handle lists.
                RestoreGroup();
                throw;
            }

            // Validate the result outside the restore-on-throw scope.
            var lost = GroupPanelSet.LostOrRepeated(matrixBefore, pgdata.matrixJson);
            // Each panel that is missing or appears more than once compared with the saved matrix
            // makes the group fall back to its original state, and it is then solved unchanged.
            if (lost.Count > 0)
            {
                RestoreGroup();
                mWriter.WriteMessage(
                    $"\n[Leaf Solar] Panel group \"{pgdata.name}\": island handling would " +
                    $"have lost or repeated {lost.Count} panel(s), so the group was " +
                    "solved as it was.");
                // The group id falls back to the block handle when the group has no handle of its
                // own.
                Test1.Telemetry.Telemetry.TrackEvent("PanelGroupIslandRestore",
                    new Dictionary<string, string>
                    {
                        { "panel_group_name", pgdata.name },
                        { "panel_group_id",
                            pgdata.handle ?? pgdata.blockObjectId.Handle.ToString() },
                        { "panels_affected", lost.Count.ToString() }
                    });
            }

            // Added handles that are still not in the matrix are only reported, not rolled back;
            // those panels get no strings.
            var orphans = GroupPanelSet.NotInMatrix(
                pgdata.panelGroupJson.AddedPanelHandlesList, pgdata.matrixJson);
            if (orphans.Count > 0)
            {
                mWriter.WriteMessage(
                    $"\n[Leaf Solar] Panel group \"{pgdata.name}\": {orphans.Count} added " +
                    "panel(s) are not in the group's grid and will not be strung.");
                Test1.Telemetry.Telemetry.TrackEvent("PanelGroupPanelsUnplaced",
                    new Dictionary<string, string>
                    {
                        { "panel_group_name", pgdata.name },
                        { "panel_group_id",
                            pgdata.handle ?? pgdata.blockObjectId.Handle.ToString() },
                        { "panels_unplaced", orphans.Count.ToString() }
                    });
            }
        }
        #endregion
    }
}
