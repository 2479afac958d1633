/*
 * Prepares one grid piece for the cloud solver, sends it, and reports which pieces are still
 * pending. dwh takes a piece from the batch and regroups its first four sequence values into two
 * pairs. It trims empty rows and columns, records what was removed, checks the size limit, wraps
 * the grid in a request body and sends it. A piece the service accepted but did not answer is
 * recorded, and dwh returns null for it. Each send gets its own ls holding the piece index and
 * token, which the retry and timing callbacks read. lw keeps only handles not yet in a panel
 * group's added list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using WinForms = System.Windows.Forms;
using System.Text.Json.Nodes;
using Leaf.Branch.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RectangleD = System.Drawing.RectangleF;

namespace ObteVio
{
    using Test1;
    using Test1.Telemetry;

    public partial class BranchCmd
    {
        private sealed class lr
        {
            public List<int> batch;

            public lq dwf;

            public System.Func<int, int> dwg;

            /// <summary>
            /// localIdx indexes batch, which gives the global piece index used for jsonStrings,
            /// truncationInfo and acceptedNoAnswerPieces.
            /// </summary>
            internal async Task<HttpResponseMessage> dwh(int localIdx, CancellationToken pieceToken)
            {
                var callbacks = new ls();
                callbacks.dwk = this;
                callbacks.pieceToken = pieceToken;
                callbacks.pieceIdx = batch[localIdx];
                string text = dwf.dwe.jsonStrings[callbacks.pieceIdx];
                var matrixJson = JsonConvert.DeserializeObject(text, typeof(MatrixJson)) as MatrixJson;
                // Sequences must hold at least four values; e.g. [5, 7, 2, 9] becomes [[5, 7], [2,
                // 9]], and any values past the fourth are dropped.
                List<List<int>> list = new List<List<int>>();
                list.Add(new List<int>
                {
                    matrixJson.Sequences[0],
                    matrixJson.Sequences[1]
                });
                list.Add(new List<int>
                {
                    matrixJson.Sequences[2],
                    matrixJson.Sequences[3]
                });
                JObject jObject = JObject.Parse(text);
                jObject["Sequences"] = JArray.FromObject(list);
                string pairedJson = jObject.ToString();
                // Original sizes are read from the paired JSON before truncation. A missing Rows
                // array gives 0 rows, and an empty one makes the [0] access throw.
                int originalRowCount = (jObject["Rows"] as JArray)?.Count ?? 0;
                int originalColCount = 0;
                JToken firstRow = (jObject["Rows"] as JArray)?[0];
                if (firstRow != null)
                {
                    originalColCount = (firstRow["Panels"] as JArray)?.Count ?? 0;
                }
                string jsonString = RowTruncationHelper.TruncateEmptyRowsAndColumns(pairedJson, out List<int> removedRowIndices, out List<int> removedColIndices);
                // Stored before the size checks, so a piece that fails them still has its
                // truncation record.
                dwf.dwe.truncationInfo[callbacks.pieceIdx] = Tuple.Create(removedRowIndices, originalRowCount, removedColIndices, originalColCount);
                int count = removedRowIndices.Count;
                int count2 = removedColIndices.Count;
                // The progress window is closed before each throw so it is not left open when the
                // solve stops.
                if (count > GridSplitHelper.MaxDimensionThreshold)
                {
                    ProgressHelper.Close();
                    throw new System.Exception($"Grid piece {callbacks.pieceIdx} has {count} rows after truncation, exceeds API limit of {GridSplitHelper.MaxDimensionThreshold}. The grid needs to be split further.");
                }
                if (count2 > GridSplitHelper.MaxDimensionThreshold)
                {
                    ProgressHelper.Close();
                    throw new System.Exception($"Grid piece {callbacks.pieceIdx} has {count2} columns, exceeds API limit of {GridSplitHelper.MaxDimensionThreshold}. The grid needs to be split further.");
                }
                // The truncated grid goes under a grid key. The request dump gets the untruncated
                // input text, and the wire dump gets this final body.
                string text2 = new JObject
                {
                    ["grid"] = JToken.Parse(jsonString)
                }.ToString();
                SolverDebugHelper.DumpRequest("cloud", $"piece_{callbacks.pieceIdx}", text);
                SolverDebugHelper.DumpCloudWirePayload($"piece_{callbacks.pieceIdx}", text2);

                try
                {
                    // This piece's dwl and dwm are passed as the retry and answer callbacks, so
                    // their messages carry this piece's index and token.
                    return await CloudSolveTransport.SendAsync(dwf.client, text2, callbacks.pieceToken, callbacks.dwl, callbacks.dwm);
                }
                catch (CloudSolveAcceptedNoAnswerException ex)
                {
                    // Cancellation comes first: a cancelled token throws here instead of recording
                    // the accepted but unanswered piece.
                    callbacks.pieceToken.ThrowIfCancellationRequested();
                    dwf.dwe.acceptedNoAnswerPieces[callbacks.pieceIdx] = ex;
                    return null;
                }
            }

            internal void dwi(PieceWaitStatus status)
            {
                // Maps each outstanding local index to its global piece index through batch; e.g.
                // outstanding 0 and 2 with batch [4, 5, 6] give pieces 4 and 6.
                var outstandingPieces = status.Outstanding.Select(dwg ?? (dwg = dwj)).ToList();
                string waiting = string.Join(", ", outstandingPieces.Select(lc.dfq.dqg));
                // Group labels are deduplicated, so several pending pieces from one group name it
                // once.
                string groups = string.Join(", ", outstandingPieces.Select(dwf.dwe.dwd).Distinct());
                string note = $"\n[Solve] Waiting on cloud piece {waiting} of {dwf.dwe.jsonStrings.Count} for {groups}";
                dwf.dwe.dwa.mWriter.WriteMessage(note);
                ProgressHelper.Update(note.TrimStart('\n'));
            }

            internal int dwj(int i)
            {
                return batch[i];
            }
        }

        private sealed class ls
        {
            public CancellationToken pieceToken;

            public int pieceIdx;

            public lr dwk;

            /// <summary>
            /// Skips the busy-server note once this piece's token is cancelled, so no retry
            /// messages appear after a cancel.
            /// </summary>
            internal void dwl(CloudRetryPolicy.RetryInfo retry)
            {
                if (!pieceToken.IsCancellationRequested)
                {
                    string text = CloudRetryPolicy.FormatServerBusyRetryMessage(retry);
                    ProgressHelper.Update(text);
                    dwk.dwf.dwe.dwa.mWriter.WriteMessage("\n[Solve] " + text);
                }
            }

            /// <summary>
            /// Telemetry for the time from acceptance to answer. Seconds are written to three
            /// decimals in invariant culture, e.g. 2.5 s gives "2.500", and the piece number is
            /// one-based.
            /// </summary>
            internal void dwm(TimeSpan answered)
            {
                Dictionary<string, string> properties = new Dictionary<string, string>
                {
                    ["group"] = dwk.dwf.dwe.dwd(pieceIdx),
                    ["piece"] = (pieceIdx + 1).ToString(CultureInfo.InvariantCulture),
                    ["pieces"] = dwk.dwf.dwe.jsonStrings.Count.ToString(CultureInfo.InvariantCulture),
                    ["seconds"] = answered.TotalSeconds.ToString("F3", CultureInfo.InvariantCulture)
                };
                Test1.Telemetry.Telemetry.TrackEvent("CloudPieceAcceptToAnswer", properties);
            }
        }

        private sealed class lw
        {
            public PanelGroupData pgdata;

            /// <summary>
            /// True for handles not yet in AddedPanelHandlesList, so a filter using it keeps only
            /// new handles.
            /// </summary>
            internal bool dwn(string h)
            {
                return !pgdata.panelGroupJson.AddedPanelHandlesList.Contains(h);
            }
        }
    }
}
