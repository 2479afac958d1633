/*
 * Sends panel-group pieces to a cloud solver in batches and merges extra panels into a group's
 * panel grid before solving. CallBatchStringer packs JSON pieces into batches of about 100 strings
 * and gathers each batch's responses through CloudPieceGather. It returns one result per input
 * piece, in input order, and records pieces that got no usable answer in the _last… lists for the
 * caller. ProcessSingleRequest is a separate POST with its own retries. PlaceIslandAndAddedPanels
 * snapshots a group and runs island handling and AddAdditionalPanels inside drawing transactions.
 * It restores the snapshot if the set of panels in the grid changed.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices.Filters;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using CabSize;
using ObteVio;
using ObteVio.Properties;
using Leaf.Branch.Core.Models;
using Leaf.Branch.Core.Utilities;
using Leaf.Branch.Services;
using Leaf.Branch.Utilities;
using Newtonsoft.Json;
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.Linq;

using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Test1.Telemetry;
using Panel = ObteVio.Panels.Panel;

namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        private async Task<List<string>> CallBatchStringer(List<string> jsonStrings, CancellationToken cancellationToken = default, IReadOnlyList<string> pieceLabels = null)
        {
            // Both lists describe only the current call, so they are cleared before any early exit
            // or throw can leave entries from an earlier run.
            _lastStragglerPieces.Clear();
            _lastAcceptedNoAnswerPieces.Clear();
            // Stores the inputs on the instance, likely for helpers such as SolveOneAsync and
            // GetPanelGroupNameForPiece, which receive only piece indexes.
            this.jsonStrings = jsonStrings; this.pieceLabels = pieceLabels;
            // These ServicePointManager settings apply to the whole process, not only to this
            // client, and they stay in force after the method returns.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            System.Net.ServicePointManager.DefaultConnectionLimit = 75;
            // Each piece's string count sets the batch sizes and the determinate progress total.
            List<int> stringCounts = jsonStrings.Select(new Func<string, int>(GetStringCountFromJson)).ToList();
            int totalStrings = stringCounts.Sum();
            List<List<int>> batches = new List<List<int>>();
            List<int> currentBatch = new List<int>();
            int currentBatchStrings = 0;
            for (int i = 0; i < jsonStrings.Count; i++)
            {
                // A new batch starts when adding this piece would push the batch past 100 strings.
                // The Count > 0 guard lets a single piece larger than 100 form a batch of its own.
                // For example, counts 60, 50, 30, 120 and 10 give batches [0], [1,2], [3] and [4].
                if (currentBatchStrings + stringCounts[i] > 100 && currentBatch.Count > 0)
                {
                    batches.Add(currentBatch);
                    currentBatch = new List<int>();
                    currentBatchStrings = 0;
                }
                currentBatch.Add(i);
                currentBatchStrings += stringCounts[i];
            }
            if (currentBatch.Count > 0)
            {
                batches.Add(currentBatch);
            }
            // With a cancellable token, the progress display is restarted rather than opened
            // fresh. The final Close is skipped in that case, so whoever owns the token also owns
            // the dialog.
            if (cancellationToken.CanBeCanceled)
            {
                cancellationToken.ThrowIfCancellationRequested();
                ProgressHelper.RestartDeterminate($"Processing {jsonStrings.Count} pieces ({totalStrings} strings) in {batches.Count} batch(es)", totalStrings, null);
            }
            else
            {
                ProgressHelper.ShowDeterminate("Solve", $"Processing {jsonStrings.Count} pieces ({totalStrings} strings) in {batches.Count} batch(es)", totalStrings, false);
            }
            // Slots are indexed by input piece. Straggled and accepted-without-answer pieces never
            // get a value, so their slots stay null in the returned list.
            string[] results = new string[jsonStrings.Count];
            // One slot per piece, sized here and then read back by piece index once the batch has
            // been gathered.
            acceptedNoAnswerPieces = new CloudSolveAcceptedNoAnswerException[jsonStrings.Count];
            truncationInfo = new Tuple<List<int>, int, List<int>, int>[jsonStrings.Count];
            int stringsProcessed = 0;
            // The five-minute client timeout covers each request. The client is shared by every
            // piece in every batch and is disposed in the finally block.
            var httpClient = Auth0Service.CreateAuthenticatedClient(new TimeSpan?(TimeSpan.FromMinutes(5.0)));
            try
            {
                int batchIdx = 0;
                while (batchIdx < batches.Count)
                {
                    List<int> batch = batches[batchIdx];
                    // Strings in this batch, added to stringsProcessed only once the whole batch
                    // has been handled.
                    int batchStrings = batch.Sum(i => stringCounts[i]);
                    ProgressHelper.UpdateProgress($"Batch {batchIdx + 1}/{batches.Count}: {batch.Count} pieces ({batchStrings} strings)", stringsProcessed, totalStrings);
                    // Runs all pieces of the batch concurrently. The piece number passed to
                    // SolveOneAsync is a position inside the batch, not an input index;
                    // ReportPieceWait gets the batch to map it.
                    List<PieceOutcome<HttpResponseMessage>> outcomes = await CloudPieceGather.GatherAsync<HttpResponseMessage>(batch.Count, (piece, ct) => SolveOneAsync(httpClient, piece, batch, ct), cancellationToken, (status) => ReportPieceWait(batch, status), null);
                    foreach (PieceOutcome<HttpResponseMessage> outcome in outcomes)
                    {
                        // outcome.Piece is a position within the batch, so it is mapped back to
                        // the input index used by results, the slot arrays and the user messages.
                        int pieceIdx = batch[outcome.Piece];
                        // A straggler is reported and skipped instead of failing the whole solve,
                        // and the other pieces still get their results.
                        if (outcome.Kind == PieceOutcomeKind.Straggled)
                        {
                            _lastStragglerPieces.Add(pieceIdx);
                            string strGroup = GetPanelGroupNameForPiece(pieceIdx);
                            string strElapsedSeconds = outcome.Elapsed.TotalSeconds.ToString("F0");
                            mWriter.WriteMessage($"\n[Solve] Cloud piece {pieceIdx + 1} of {jsonStrings.Count} for {strGroup} did not answer within {strElapsedSeconds} s and was stopped.");
                            Test1.Telemetry.Telemetry.TrackEvent("CloudPieceStraggler", new Dictionary<string, string>
                            {
                                { "group", strGroup },
                                { "piece", (pieceIdx + 1).ToString() },
                                { "pieces", jsonStrings.Count.ToString() },
                                { "elapsedSeconds", outcome.Elapsed.TotalSeconds.ToString("F0", System.Globalization.CultureInfo.InvariantCulture) }
                            });
                            // results[pieceIdx] stays null, and the caller can find this piece
                            // through _lastStragglerPieces.
                            continue;
                        }
                        cancellationToken.ThrowIfCancellationRequested();
                        // A non-null slot marks a piece the solver accepted but never answered. It
                        // is handled like a straggler but with its own telemetry, including the
                        // time since it was accepted.
                        CloudSolveAcceptedNoAnswerException? pieceAcceptedNoAnswer = acceptedNoAnswerPieces[pieceIdx];
                        if (pieceAcceptedNoAnswer != null)
                        {
                            _lastAcceptedNoAnswerPieces.Add(pieceIdx);
                            string strGroup = GetPanelGroupNameForPiece(pieceIdx);
                            Test1.Telemetry.Telemetry.TrackEvent("CloudPieceAcceptedNoAnswer", new Dictionary<string, string>
                            {
                                { "group", strGroup },
                                { "piece", (pieceIdx + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) },
                                { "pieces", jsonStrings.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                                { "seconds", outcome.Elapsed.TotalSeconds.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) },
                                { "sinceAcceptedSeconds", pieceAcceptedNoAnswer.SinceAccepted.TotalSeconds.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) }
                            });
                            continue;
                        }
                        // The using block disposes each successful response once its body is read.
                        // An auth error or a failed status ends the whole call, not just this
                        // piece.
                        using (HttpResponseMessage httpResponseMessage = outcome.Value)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            if (Auth0Service.IsAuthError(httpResponseMessage))
                            {
                                // Progress is closed before each throw here, so the dialog does
                                // not stay open while the error travels up. The outer catch closes
                                // it again.
                                ProgressHelper.Close();
                                throw new InvalidOperationException("Authentication failed. Please run LEAFLOGIN again.");
                            }
                            if (!httpResponseMessage.IsSuccessStatusCode)
                            {
                                string failedBody = await httpResponseMessage.Content.ReadAsStringAsync();
                                ProgressHelper.Close();
                                string failedBodyMessage = $"{httpResponseMessage.StatusCode} - {failedBody}";
                                // Overload-like failures get a server-busy message built by
                                // CloudRetryPolicy. Any other status becomes a generic API failure
                                // that includes the status code and body.
                                if (CloudRetryPolicy.IsLikelyTransientOverloadMessage(failedBodyMessage))
                                {
                                    throw new Exception(CloudRetryPolicy.BuildServerBusyFailureMessage("Solve All", failedBodyMessage));
                                }
                                throw new Exception("API request failed: " + failedBodyMessage);
                            }
                            string responseText = await ProgressHelper.AwaitWithCancellation<string>(httpResponseMessage.Content.ReadAsStringAsync(), cancellationToken);
                            cancellationToken.ThrowIfCancellationRequested();
                            // Collects distinct job ids across pieces and batches, so a piece that
                            // returns an id already seen adds nothing.
                            string pieceJobId = DeepSearchApiClient.ExtractJobId(responseText);
                            if (pieceJobId != null && !_deepSearchJobIds.Contains(pieceJobId))
                                _deepSearchJobIds.Add(pieceJobId);
                            SolverDebugHelper.DumpResponse("cloud", $"piece_{pieceIdx}", responseText);
                            Tuple<List<int>, int, List<int>, int> pieceTruncationInfo = truncationInfo[pieceIdx];
                            // The per-piece truncation tuple is used to put back the empty rows
                            // and columns, so the stored result matches the piece's original grid
                            // shape.
                            results[pieceIdx] = Leaf.Branch.Utilities.RowTruncationHelper.RestoreEmptyRowsAndColumns(responseText, pieceTruncationInfo.Item1, pieceTruncationInfo.Item2, pieceTruncationInfo.Item3, pieceTruncationInfo.Item4);
                        }
                    }
                    // Progress moves forward one batch at a time, even when some pieces in the
                    // batch straggled.
                    stringsProcessed += batchStrings;
                    ProgressHelper.UpdateProgress($"Processed {stringsProcessed}/{totalStrings} strings ({batchIdx + 1}/{batches.Count} batches)", stringsProcessed, totalStrings);
                    batchIdx++;
                }
            }
            catch (Exception)
            {
                // The catch only closes progress and rethrows, so cancellation and request
                // failures reach the caller unchanged.
                ProgressHelper.Close();
                throw;
            }
            finally
            {
                if (httpClient != null)
                    httpClient.Dispose();
            }
            // Only a non-cancellable call opened the dialog with ShowDeterminate, so only that
            // kind of call closes it on success.
            if (!cancellationToken.CanBeCanceled)
            {
                ProgressHelper.Close();
            }
            return results.ToList<string>();
        }

        private async Task<(int index, string responseText)> ProcessSingleRequest(HttpClient client, string json, int index)
        {
            // The loop makes up to four attempts, numbered 0 through 3. The waits between them are
            // about 2000, 4000 and 8000 ms, each shifted by a jitter from -500 to 499 ms.
            int maxRetries = 3;
            int retryDelayMs = 2000;
            int currentAttempt = 0;
            while (currentAttempt <= maxRetries)
            {
                try
                {
                    StringContent content = new StringContent(json, Encoding.UTF8, "application/json");
                    HttpResponseMessage response = await client.PostAsync("https://api.solver.example/api/ml/", content);
                    // A success status with an empty body is treated like a failure: the method
                    // waits and tries again.
                    if (response.IsSuccessStatusCode)
                    {
                        string responseText = await response.Content.ReadAsStringAsync();
                        if (!string.IsNullOrEmpty(responseText))
                        {
                            mWriter.WriteMessage($"\nRequest {index} completed successfully");
                            return (index, responseText);
                        }
                    }
                    else
                    {
                        mWriter.WriteMessage($"\nUnsuccessful HTTP Response: {response.StatusCode} for request {index}, attempt {currentAttempt + 1}");
                    }
                }
                catch (TaskCanceledException ex1)
                {
                    mWriter.WriteMessage($"\nRequest {index} timed out: {ex1.Message}, attempt {currentAttempt + 1}");
                    Test1.Telemetry.Telemetry.TrackException(ex1, "BranchCmd.SolveWithRetry.Timeout");
                }
                catch (Exception ex2)
                {
                    mWriter.WriteMessage($"\nError for request {index}: {ex2.Message}, attempt {currentAttempt + 1}");
                    Test1.Telemetry.Telemetry.TrackException(ex2, "BranchCmd.SolveWithRetry");
                }
                // There is no wait after the last attempt, so a full failure takes about 14
                // seconds of waiting plus the time of the requests.
                if (currentAttempt < maxRetries)
                {
                    int jitterMs = new Random().Next(-500, 500);
                    await Task.Delay(retryDelayMs + jitterMs);
                    retryDelayMs *= 2;
                }
                currentAttempt++;
            }
            mWriter.WriteMessage($"\nAll attempts failed for request {index}");
            // After every attempt fails, the result is an empty string rather than an exception,
            // so callers must check for that.
            return (index, "");
        }

        // Detect and handle isolated islands in a panel group

        private void PlaceIslandAndAddedPanels(PanelGroupData pgdata)
        {
            // With no added panels, the group needs work only when its grid splits into more than
            // one island. One island or none returns with nothing changed.
            if (pgdata.panelGroupJson.AddedPanelHandlesList.Count == 0)
            {
                if (DetectIslands(pgdata.matrixJson).Count <= 1)
                    return;
            }

            // Snapshot first and verify the whole pipeline preserved the panel set; on any difference restore the snapshot so the group solves exactly as it was.

            MatrixJson matrixBefore = JsonConvert.DeserializeObject<MatrixJson>(JsonConvert.SerializeObject(pgdata.matrixJson));
            List<string> handlesBefore = new List<string>(pgdata.panelGroupJson.PanelHandlesList);
            List<string> addedBefore = new List<string>(pgdata.panelGroupJson.AddedPanelHandlesList);

            // Puts back the matrix object and both handle lists together, so the group's grid and
            // handle lists stay in step.
            void RestoreGroup()
            {
                pgdata.matrixJson = matrixBefore;
                pgdata.panelGroupJson.PanelHandlesList = handlesBefore;
                pgdata.panelGroupJson.AddedPanelHandlesList = addedBefore;
            }

            try
            {
                // Island handling may move panels out of the grid and into AddedPanelHandlesList,
                // so the count is checked again afterwards.
                CheckAndHandleIslands(pgdata);

                if (pgdata.panelGroupJson.AddedPanelHandlesList.Count > 0)
                {
                    string keyword = string.Empty;
                    using (Transaction tr = mDb.TransactionManager.StartTransaction())
                    {
                        // The row-or-column keyword is found in its own committed transaction
                        // before the merge transaction opens.
                        keyword = DetermineRowOrColumn(tr, pgdata);
                        tr.Commit();
                    }

                    using (Transaction tr = mDb.TransactionManager.StartTransaction())
                    {
                        try
                        {
                            // A failure inside AddAdditionalPanels is logged and the transaction
                            // is still committed. The matrix then stays as it was, and the
                            // panel-set check below still runs.
                            pgdata.matrixJson = AddAdditionalPanels(tr, pgdata, keyword);
                        }
                        catch (Exception ex)
                        {
                            mWriter.WriteMessage("\nException adding panels to matrix: " + ex.Message);
                            Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.AddAdditionalPanels");
                        }
                        tr.Commit();
                    }
                }
            }
            catch
            {
                // Undo any half-done work before passing the error on
                RestoreGroup();
                // Only errors from CheckAndHandleIslands or the transactions reach here. The group
                // is restored before rethrowing, so callers never see a half-updated group.
                throw;
            }

            // Compares the panel sets before and after. Any panel that disappeared or now appears
            // twice means the whole pipeline is undone.
            List<string> groupLostPanels = GroupPanelSet.LostOrRepeated(matrixBefore, pgdata.matrixJson);
            if (groupLostPanels.Count > 0)
            {
                RestoreGroup();
                mWriter.WriteMessage($"\n[Leaf Solar] Panel group \"{pgdata.name}\": island handling would have lost or repeated {groupLostPanels.Count} panel(s), so the group was solved as it was.");
                Test1.Telemetry.Telemetry.TrackEvent("PanelGroupIslandRestore", new Dictionary<string, string>
                {
                    { "panel_group_name", pgdata.name },
                    { "panel_group_id", pgdata.handle ?? pgdata.blockObjectId.Handle.ToString() },
                    { "panels_affected", groupLostPanels.Count.ToString() }
                });
            }

            // Report added panels that did not make it into the grid, since they will not be strung
            List<string> notInMatrix = GroupPanelSet.NotInMatrix(pgdata.panelGroupJson.AddedPanelHandlesList, pgdata.matrixJson);
            if (notInMatrix.Count > 0)
            {
                mWriter.WriteMessage($"\n[Leaf Solar] Panel group \"{pgdata.name}\": {notInMatrix.Count} added panel(s) are not in the group's grid and will not be strung.");
                Test1.Telemetry.Telemetry.TrackEvent("PanelGroupPanelsUnplaced", new Dictionary<string, string>
                {
                    { "panel_group_name", pgdata.name },
                    { "panel_group_id", pgdata.handle ?? pgdata.blockObjectId.Handle.ToString() },
                    { "panels_unplaced", notInMatrix.Count.ToString() }
                });
            }
        }

        private MatrixJson AddAdditionalPanels(Transaction tr, PanelGroupData pgdata, string keyword)
        {
            // A local copy of the reference: a 180° rotation below replaces only this local, and
            // every return path hands back this possibly rotated matrix.
            MatrixJson matrixJson = pgdata.matrixJson;
            List<Panel> panelsToAdd = new List<Panel>();

            // Only the added panels that are not in the grid yet
            List<string> addedHandles = GroupPanelSet.NotInMatrix(pgdata.panelGroupJson.AddedPanelHandlesList, pgdata.matrixJson);
            if (addedHandles.Count == 0) return pgdata.matrixJson;
            
            bool needsRotation = false;
            bool orientationChecked = false;
            // Only non-ground designs are checked for orientation, using the first grid panel
            // (Code 1) whose handle resolves to a four-vertex polyline.
            if (pgdata.panelGroupJson.InstallationDesign != AppConstants.Ground && pgdata.matrixJson != null && pgdata.matrixJson.Rows.Count > 0)
            {
                foreach (var row in pgdata.matrixJson.Rows)
                {
                    foreach (var p in row.Panels)
                    {
                        if (p.Code == 1 && !string.IsNullOrEmpty(p.Id))
                        {
                            try
                            {
                                ObjectId objId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, p.Id);
                                if (objId != ObjectId.Null)
                                {
                                    Polyline pline = tr.GetObject(objId, OpenMode.ForRead) as Polyline;
                                    if (pline != null && pline.NumberOfVertices == 4)
                                    {
                                        Point2d a = pline.GetPoint2dAt(0);
                                        Point2d b = pline.GetPoint2dAt(1);
                                        Point2d c = pline.GetPoint2dAt(2);
                                        
                                        // Edge a→b is taken as the width and edge b→c as the
                                        // height, both measured from the polyline's first three
                                        // vertices.
                                        double widthX = b.X - a.X;
                                        double widthY = b.Y - a.Y;
                                        double heightX = c.X - b.X;
                                        double heightY = c.Y - b.Y;
                                        
                                        // Rotation is needed when a→b runs mostly toward +X and
                                        // b→c mostly toward +Y, each within 20%. For example,
                                        // a=(0,0), b=(2,0.1), c=(2.05,1) gives 0.1 < 0.4 and 0.05
                                        // < 0.18, so the matrix is rotated.
                                        if (Math.Abs(widthY) < Math.Abs(widthX) * 0.2 && widthX > 0 && Math.Abs(heightX) < Math.Abs(heightY) * 0.2 && heightY > 0)
                                        {
                                            needsRotation = true;
                                        }
                                        // Set only after a four-vertex polyline is found, so
                                        // panels that fail to resolve or throw let the search move
                                        // on to the next one.
                                        orientationChecked = true;
                                    }
                                }
                            }
                            catch { }
                        }
                        if (orientationChecked) break;
                    }
                    if (orientationChecked) break;
                }
            }

            if (needsRotation)
            {
                matrixJson = RotateMatrix180(matrixJson);
            }
            
            try
            {
                mWriter.WriteMessage("\n\nConfiguring panel placement for " + pgdata.name);
                mWriter.WriteMessage($"\nAdding {addedHandles.Count} panels to the group");
                
                foreach (string addedPanelHandle in addedHandles)
                {
                    try
                    {
                        ObjectId objId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, addedPanelHandle);
                        if (objId == ObjectId.Null) continue;
                        
                        Entity entity = tr.GetObject(objId, OpenMode.ForRead) as Entity;
                        BlockReference bRef = entity as BlockReference;
                        Polyline pline = entity as Polyline;
                        Polyline3d pline3d = entity as Polyline3d;
                        // A 3D polyline is turned into a 2D one first and then goes through the
                        // same rectangle check as plain polylines.
                        if (pline3d != null)
                            pline = AcadCommandBaseCore.ConvertPolyline3dTo2d(tr, pline3d);
                        
                        if (bRef != null)
                        {
                            // An array block can hold several rectangles. The first one's angle is
                            // the reference, and later rectangles are kept only if vClose at 0.001
                            // matches them to it.
                            if (pgdata.panelDef.mIsFromArray)
                            {
                                List<Rectangle> rectangles = ExtractRectanglesFromBlock(tr, bRef, bRef.Handle.ToString(), pgdata.panelDef.mSize);
                                double? refAngle = null;
                                foreach (Rectangle rect in rectangles)
                                {
                                    if (refAngle == null)
                                    {
                                        Panel panel = new Panel(rect, pgdata.panelGroupJson.InstallationDesign);
                                        panel.mPanelDef = pgdata.panelDef;
                                        refAngle = panel.mAngle;
                                        panelsToAdd.Add(panel);
                                    }
                                    else
                                    {
                                        Panel next = new Panel(rect, pgdata.panelGroupJson.InstallationDesign);
                                        if (next.mAngle.vClose(refAngle.Value, 0.001))
                                        {
                                            next.mPanelDef = pgdata.panelDef;
                                            panelsToAdd.Add(next);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // For a non-array block, the largest polyline only confirms that
                                // the block has usable geometry. The panel itself is built from
                                // the block reference.
                                var p = ExtractLargestPolylineFromBlock(tr, bRef);
                                if (p != null)
                                {
                                    Panel panel = new Panel(bRef, pgdata.panelDef);
                                    panelsToAdd.Add(panel);
                                }
                            }
                        }
                        else if (pline != null)
                        {
                            // A polyline becomes a panel only if it forms a rectangle. Entities
                            // that are neither blocks nor polylines are skipped without a message.
                            Rectangle rect = Rectangle.TryCreateFromPolyline(pline, pline.Handle.ToString());
                            if (rect != null)
                            {
                                Panel panel = new Panel(pline, pgdata.panelDef, pgdata.panelGroupJson.InstallationDesign);
                                panelsToAdd.Add(panel);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A single bad handle is logged and skipped, so the other added panels are
                        // still placed.
                        Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.AddAdditionalPanels.ProcessPanel");
                        continue;
                    }
                }

                if (panelsToAdd.Count == 0) return matrixJson;
                
                ZoomToAddedPanels(tr, pgdata, panelsToAdd);
                
                // The first added panel's angle sets the orientation of the whole new grid.
                double angle = panelsToAdd[0].mAngle;
                mWriter.WriteMessage($"\nBuilding new grid with angle: {angle.RtoD():0.0}°");
                
                List<PanelRowJson> rows = BuildPanelGridRows(panelsToAdd, panelsToAdd[0].mAngle);
                
                // Handles of the occupied cells in the new grid, compared without regard to case,
                // for use in choosing the jumper pair.
                HashSet<string> oldHandles = new HashSet<string>(
                    rows.SelectMany(r => r.Panels)
                        .Where(p => p.Code == 1).Select(p => p.Id),
                    StringComparer.OrdinalIgnoreCase);
                
                // Original panels are the group's handles minus the added ones, upper-cased. The
                // result holds the jumper panel on each side plus a third item that is passed to
                // MergeGrids.
                var jumpers = GetAutoPanelSelection(tr, pgdata, new HashSet<string>(
                    pgdata.panelGroupJson.PanelHandlesList.Where(h => !pgdata.panelGroupJson.AddedPanelHandlesList.Contains(h)).Select(h => h.ToUpper())),
                    panelsToAdd, oldHandles);
                
                // Without both jumpers, the two grids cannot be joined, so the matrix is returned
                // with no panels added.
                if (jumpers.originalJumper == null || jumpers.newJumper == null) return matrixJson;
                
                int totalPanels = rows.Sum(r => r.Panels.Count(p => p.Code == 1));
                int rowCount = rows.Count;
                int maxColCount = rows.Max(r => r.Panels.Count);
                // Fill ratio of the bounding grid. For example, 5 panels in 3 rows with up to 4
                // columns gives 5/12, about 0.42.
                double density = (double)totalPanels / (rowCount * maxColCount);
                
                mWriter.WriteMessage("\n=== New panel grid analysis ===");
                mWriter.WriteMessage($"\nInstallation: {pgdata.panelGroupJson.InstallationDesign}, Grid: {rowCount}x{maxColCount}, Panels: {totalPanels}, Density: {density:P0}");
                
                if (pgdata.panelGroupJson.InstallationDesign == AppConstants.Ground)
                {
                    // A ground grid is stacked into one column when it is sparse, with several
                    // rows and columns and density at most 0.6, or when it is a single row of two
                    // or more panels.
                    bool hasMultipleRowsAndCols = rowCount > 1 && maxColCount > 1 && density <= 0.6;
                    bool isTallNarrow = rowCount == 1 && maxColCount > 1 && totalPanels > 1;
                    bool needsColumnStack = hasMultipleRowsAndCols || isTallNarrow;
                    mWriter.WriteMessage($"\nColumn stack check: rowCount={rowCount}, maxColCount={maxColCount}, density={density:F2}, needsColumnStack={needsColumnStack}");
                    if (needsColumnStack)
                    {
                        mWriter.WriteMessage($"\n*** Groundmount jumper grid ({rowCount}x{maxColCount} with {totalPanels} panels, {density:P0} dense) needs column stacking...");
                        // Stacking rebuilds the rows around the new jumper, and jumperCol reports
                        // where the jumper ended up.
                        rows = ForceStackToColumn(rows, jumpers.newJumper.mHandle, out int jumperCol);
                        mWriter.WriteMessage($"\n*** Stacked {totalPanels} panels into column. Jumper at row {jumperCol}");
                    }
                }
                else
                {
                    mWriter.WriteMessage($"\nSkipping column stack for non-groundmount installation ({pgdata.panelGroupJson.InstallationDesign})");
                }
                
                // Every new grid is mirrored in X before the jumper search, so positions found
                // below refer to the mirrored layout.
                rows = MirrorGridRowsX(rows);

                mWriter.WriteMessage("\n=== Finding jumper positions ===");
                mWriter.WriteMessage($"\nSearching for original jumper handle: {jumpers.originalJumper.mHandle}");
                
                var originalJumperPos = FindPanelInMatrix(matrixJson, jumpers.originalJumper.mHandle);
                if (originalJumperPos.row == -1 || originalJumperPos.col == -1)
                {
                    // If the plain handle is not in the matrix, a composite handle built from the
                    // group's panel list is tried once.
                    string compositeOriginal = GetCompositeJumperHandle(jumpers.originalJumper, pgdata.panelGroupJson.PanelHandlesList);
                    if (compositeOriginal != null)
                    {
                        mWriter.WriteMessage($"\nOriginal jumper lookup tried: {jumpers.originalJumper.mHandle}, {compositeOriginal}");
                        originalJumperPos = FindPanelInMatrix(matrixJson, compositeOriginal);
                    }
                }
                mWriter.WriteMessage($"\nOriginal jumper found at matrix position: [{originalJumperPos.row},{originalJumperPos.col}]");
                
                // A jumper that still cannot be found aborts the merge, and the matrix is returned
                // without the added panels.
                if (originalJumperPos.row == -1 || originalJumperPos.col == -1)
                {
                    mWriter.WriteMessage($"\n*** ERROR: Could not find original panel in matrix!");
                    return matrixJson;
                }
                
                mWriter.WriteMessage($"\nSearching for new jumper handle: {jumpers.newJumper.mHandle}");
                
                var newJumperPos = FindPanelInRows(rows, jumpers.newJumper.mHandle);
                if (newJumperPos.row == -1 || newJumperPos.col == -1)
                {
                    string compositeNew = GetCompositeJumperHandle(jumpers.newJumper, pgdata.panelGroupJson.AddedPanelHandlesList);
                    if (compositeNew != null)
                    {
                        mWriter.WriteMessage($"\nNew jumper lookup tried: {jumpers.newJumper.mHandle}, {compositeNew}");
                        newJumperPos = FindPanelInRows(rows, compositeNew);
                    }
                }
                mWriter.WriteMessage($"\nNew jumper found at grid position: [{newJumperPos.row},{newJumperPos.col}]");
                
                if (newJumperPos.row == -1 || newJumperPos.col == -1)
                {
                    mWriter.WriteMessage($"\n*** ERROR: Could not find new panel in grid!");
                    return matrixJson;
                }
                
                // The new grid is placed next to the existing matrix so that the two jumper cells
                // line up.
                MatrixJson newMatrix = MergeGrids(matrixJson, rows, originalJumperPos, newJumperPos, jumpers.Item3, pgdata.panelGroupJson.InstallationDesign);

                List<List<(int row, int col)>> islandsAfterMerge = DetectIslands(newMatrix);
                // A merge that leaves more than one island is not accepted. The panels in the
                // smaller islands are added to the added list, and the unmerged matrix is
                // returned, so another solve will route them through the jumper flow.
                if (islandsAfterMerge.Count > 1)
                {
                    // When islands tie for size, the first one in DetectIslands order counts as
                    // the largest, because OrderByDescending keeps ties in their original order.
                    List<(int row, int col)> largestIsland = islandsAfterMerge.OrderByDescending(i => i.Count).First();
                    List<List<(int row, int col)>> smallerIslands = islandsAfterMerge.Where(i => i != largestIsland).ToList();
                    
                    List<string> allIslandHandles = new List<string>();
                    foreach (List<(int row, int col)> island in smallerIslands)
                    {
                        allIslandHandles.AddRange(ExtractIslandPanelHandles(newMatrix, island));
                    }
                    
                    foreach (string h in allIslandHandles)
                    {
                        // Compared without regard to case, so a handle already in the list with
                        // different casing is not added twice.
                        if (!pgdata.panelGroupJson.AddedPanelHandlesList.Contains(h, StringComparer.OrdinalIgnoreCase))
                            pgdata.panelGroupJson.AddedPanelHandlesList.Add(h);
                    }
                    
                    mWriter.WriteMessage($"\nIsland detected: {allIslandHandles.Count} panels added to jumper flow. Run SOLVE again.");
                    return matrixJson; // returning original unsolved matrix forces re-solve
                }

                if (pgdata.panelGroupJson.InstallationDesign == AppConstants.Ground)
                {
                    // After a ground merge, the sequence list is replaced by a single entry taken
                    // from the current settings.
                    int nextSequence = mSettings.NumPanelsInSequence;
                    newMatrix.Sequences = new List<int> { nextSequence };
                    mWriter.WriteMessage($"\n*** Groundmount merge: Reset Sequences to [{nextSequence}]");
                }

                return newMatrix;
            }
            catch (Exception ex)
            {
                // Any failure after the rotation check is logged and gives back the matrix as it
                // was before the merge, possibly rotated, with no added panels.
                Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.AddAdditionalPanels");
                return matrixJson;
            }
        }
    }
}
