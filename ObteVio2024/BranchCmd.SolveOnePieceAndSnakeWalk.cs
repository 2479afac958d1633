/*
 * Solves one grid piece through a cloud solver and runs a snake-walk request, reporting progress
 * and telemetry along the way. SolveOneAsync resolves a batch-local index to a piece index into
 * jsonStrings. It rewrites the piece's Sequences, trims empty rows and columns, and records the
 * trim in the shared truncationInfo map. It then checks the size limit, sends the payload, and
 * records pieces that were accepted but will never be answered in acceptedNoAnswerPieces.
 * ReportPieceWait turns batch-local outstanding indices into a waiting message. RunSnakeWalkAsync
 * submits off the UI thread and marshals drawing and messages back through the dispatcher.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Leaf;
using Leaf.Branch.Utilities;
using ObteVio;
using ObteVio.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing.Design;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        /// <summary>
        /// Returns null when the server accepted the piece but will not answer it, and throws when
        /// the trimmed grid is too large for the API.
        /// </summary>
        private async Task<HttpResponseMessage> SolveOneAsync(
            HttpClient client,
            int localIdx,
            List<int> batch,
            CancellationToken pieceToken)
        {
            int pieceIdx = batch[localIdx];
            string jsonInput = jsonStrings[pieceIdx];
            MatrixJson originalMatrix = JsonConvert.DeserializeObject(jsonInput, typeof(MatrixJson)) as MatrixJson;
            // Splits the flat sequence list into two pairs, so [a, b, c, d] becomes [[a, b], [c,
            // d]]; this needs at least four entries, and only the first four are used.
            List<List<int>> sequences = new List<List<int>>
            {
                new List<int> { originalMatrix.Sequences[0], originalMatrix.Sequences[1] },
                new List<int> { originalMatrix.Sequences[2], originalMatrix.Sequences[3] },
            };
            // Reparses the raw input instead of serializing originalMatrix, so every input field
            // stays as written and only Sequences is replaced.
            JObject jsonOutput = JObject.Parse(jsonInput);
            jsonOutput["Sequences"] = JArray.FromObject(sequences);
            string gridJson = jsonOutput.ToString();
            // Track truncation info for this piece.
            int originalRows = (jsonOutput["Rows"] as JArray)?.Count ?? 0;
            // The column count is read from the first row's Panels array and stays 0 when there
            // are no rows.
            int originalCols = 0;
            JToken firstRowToken = (jsonOutput["Rows"] as JArray)?[0];
            if (firstRowToken != null)
                originalCols = (firstRowToken["Panels"] as JArray)?.Count ?? 0;
            List<int> keptRowIndices, keptColIndices;
            string truncatedGridJson = RowTruncationHelper.TruncateEmptyRowsAndColumns(gridJson, out keptRowIndices, out keptColIndices);
            // Stored before the size checks, so a rejected piece still leaves its entry; the tuple
            // holds kept row indices, original row count, kept column indices and original column
            // count.
            truncationInfo[pieceIdx] = Tuple.Create(keptRowIndices, originalRows, keptColIndices, originalCols);
            int rowsAfterTrunc = keptRowIndices.Count;
            int colsAfterTrunc = keptColIndices.Count;
            // API validation: reject pieces that exceed the dimension limit after truncation.
            int maxDimension = GridSplitHelper.MaxDimensionThreshold;
            // Limits apply to the trimmed size, so a piece with many empty rows can still pass;
            // the progress display is closed first so it does not stay open after the throw.
            if (rowsAfterTrunc > maxDimension)
            {
                ProgressHelper.Close();
                throw new System.Exception($"Grid piece {pieceIdx} has {rowsAfterTrunc} rows after truncation, exceeds API limit of {maxDimension}. The grid needs to be split further.");
            }
            if (colsAfterTrunc > maxDimension)
            {
                ProgressHelper.Close();
                throw new System.Exception($"Grid piece {pieceIdx} has {colsAfterTrunc} columns, exceeds API limit of {maxDimension}. The grid needs to be split further.");
            }
            // The solver receives the trimmed grid under "grid", while the request dump gets the
            // untrimmed input and the wire dump gets the exact payload.
            var payload = new JObject { ["grid"] = JToken.Parse(truncatedGridJson) };
            string cloudWire = payload.ToString();
            SolverDebugHelper.DumpRequest("cloud", $"piece_{pieceIdx}", jsonInput);
            SolverDebugHelper.DumpCloudWirePayload($"piece_{pieceIdx}", cloudWire);
            HttpResponseMessage response;
            try
            {
                // The first callback reports each server-busy retry; the second reports the time
                // from acceptance to answer, with the piece number shown 1-based.
                response = await CloudSolveTransport.SendAsync(
                    client,
                    cloudWire,
                    pieceToken,
                    retry =>
                    {
                        // Skips status updates once the piece is cancelled, so a stale retry
                        // message does not overwrite later progress.
                        if (pieceToken.IsCancellationRequested) return;
                        string statusText = CloudRetryPolicy.FormatServerBusyRetryMessage(retry);
                        ProgressHelper.Update(statusText);
                        mWriter.WriteMessage("\n[Solve] " + statusText);
                    },
                    answered => Test1.Telemetry.Telemetry.TrackEvent(
                        "CloudPieceAcceptToAnswer",
                        new Dictionary<string, string>
                        {
                            ["group"]   = GetPanelGroupNameForPiece(pieceIdx),
                            ["piece"]   = (pieceIdx + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                            ["pieces"]  = jsonStrings.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            ["seconds"] = answered.TotalSeconds.ToString("F3", System.Globalization.CultureInfo.InvariantCulture),
                        }));
            }
            catch (CloudSolveAcceptedNoAnswerException acceptedNoAnswer)
            {
                // The server accepted this piece but will never answer it: record the piece
                // so the solve lifecycle can report it, and return no response.
                pieceToken.ThrowIfCancellationRequested();
                // Cancellation is rethrown just before this, so a cancelled piece is never
                // recorded as unanswered.
                acceptedNoAnswerPieces[pieceIdx] = acceptedNoAnswer;
                response = null;
            }
            return response;
        }

        /// <summary>
        /// status.Outstanding holds batch-local indices that are mapped back to piece indices and
        /// shown 1-based; for example, batch [4, 7, 9] with outstanding [1, 2] prints "piece 8,
        /// 10". Group names are deduplicated.
        /// </summary>
        private void ReportPieceWait(List<int> batch, PieceWaitStatus status)
        {
            List<int> outstandingPieces = status.Outstanding.Select(i => batch[i]).ToList();
            string pieceList = string.Join(", ", outstandingPieces.Select(p => p + 1));
            string groupList = string.Join(", ", outstandingPieces.Select(GetPanelGroupNameForPiece).Distinct());
            string message = $"\n[Solve] Waiting on cloud piece {pieceList} of {jsonStrings.Count} for {groupList}";
            mWriter.WriteMessage(message);
            // The progress display gets the same text without the leading newline used for the
            // command line.
            ProgressHelper.Update(message.TrimStart('\n'));
        }

        /// <summary>
        /// Because of ConfigureAwait(false), code after the submit may run off the UI thread, so
        /// all drawing and writer output goes through PostToUi.
        /// </summary>
        private async Task RunSnakeWalkAsync(
            System.Windows.Threading.Dispatcher uiDispatcher,
            SnakeWalkerClient.SnakeWalkRequest request,
            string token)
        {
            // Queues work on the UI dispatcher and swallows every failure, both in queuing and in
            // reporting, so a UI fault never reaches the background task.
            void PostToUi(Action work)
            {
                try
                {
                    uiDispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            work();
                        }
                        catch (System.Exception ex)
                        {
                            try
                            {
                                mWriter.WriteMessage("\n[SnakeWalk] UI update failed: " + ex.GetType().Name + ": " + ex.Message);
                            }
                            catch
                            {
                            }
                        }
                    }));
                }
                catch
                {
                }
            }

            SnakeWalkOutcome outcome;
            System.Exception error = null;
            try
            {
                SnakeWalkerClient.SnakeWalkResponse response = await SnakeWalkerClient.SubmitAsync(request, token).ConfigureAwait(false);
                outcome = SnakeWalkOutcome.Classify(response, null);
                if (outcome.Kind == SnakeWalkOutcomeKind.Success)
                {
                    PostToUi(() =>
                    {
                        // Drawing needs an active document and its lock; with no active document
                        // the result is dropped without a message.
                        Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                        if (doc == null)
                            return;
                        using (doc.LockDocument())
                        {
                            DrawSnakeWalkResult(response);
                        }
                    });
                    // Success returns here and skips the telemetry and outcome message below.
                    return;
                }
            }
            catch (System.Exception ex)
            {
                error = ex;
                outcome = SnakeWalkOutcome.Classify(null, ex);
            }

            // Reached for a non-success response or an exception; a Failed outcome is tracked as
            // an exception with the captured error, and any other kind as an error with its
            // message.
            var properties = new Dictionary<string, string> { ["reason"] = outcome.Reason };
            try
            {
                if (outcome.Kind == SnakeWalkOutcomeKind.Failed)
                    Test1.Telemetry.Telemetry.TrackException(error, "SnakeWalk", properties);
                else
                    Test1.Telemetry.Telemetry.TrackError(outcome.Message, "SnakeWalk", properties);
            }
            finally
            {
                // Runs in finally so the outcome message is queued even if telemetry throws; that
                // exception still propagates afterwards.
                PostToUi(() => mWriter.WriteMessage("\n[SnakeWalk] " + outcome.Message));
            }
        }
    }
}
