/*
 * Sends panel-group matrices, as JSON, to a cloud string solver and keeps the solved JSON.
 * CallCloudStringerBatchFastAsync solves each named group in advance and stores the answer in
 * _preSolvedCache under the group's key. SolveAsync batches groups by retry level, splits them
 * through GridSplitHelper and sends them via CallBatchStringer. It then restitches the answers and
 * retries failed groups over up to five passes. Groups the cloud accepted but never answered are
 * solved locally instead. Both routines share the fields _preSolvedCache,
 * _lastAcceptedNoAnswerPieces and _lastStragglerPieces.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Test1;
using Leaf;
using System.Net.Http;
using System.Text.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Test1.Telemetry;
using Leaf.Branch.Utilities;
using Microsoft.ApplicationInsights;

namespace ObteVio
{
	public partial class BranchCmd : AcadCommandBase
	{
		/// <summary>
		/// Does nothing unless panelsPerString is positive. Any exception within one group is
		/// swallowed, so that group gets no cache entry and the loop moves on to the next.
		/// </summary>
		private static async Task CallCloudStringerBatchFastAsync(int panelsPerString, Dictionary<string, string> groupMatrixJsons, string bearerToken)
		{
			if (panelsPerString > 0)
			{
				CloudStringerClient client = new CloudStringerClient();
				foreach (KeyValuePair<string, string> kvp in groupMatrixJsons)
				{
					try
					{
						string originalJson = kvp.Value;
						MatrixJson matrix = JsonConvert.DeserializeObject<MatrixJson>(originalJson);
						if (matrix?.Rows == null || matrix.Rows.Count == 0)
						{
							continue;
						}
						// Counts only cells whose Code is 1. For example, rows with codes [1,1,0]
						// and [1,0] give 3.
						int panelCount = matrix.Rows.Sum((PanelRowJson r) => r.Panels.Count((PanelJson p) => p.Code == 1));
						if (panelCount == 0)
						{
							continue;
						}
						int stringCount;
						StringModifyMath.TryComputeStringCount(panelsPerString, panelCount, out stringCount);
						// For example, with panelsPerString 12 Sequences becomes [12, 11,
						// stringCount, 0].
						matrix.Sequences = new List<int> { panelsPerString, panelsPerString - 1, stringCount, 0 };
						string updatedJson = JsonConvert.SerializeObject(matrix);
						List<string> apiCalls = GridSplitHelper.PrepareForApiWithDepth(new List<string> { updatedJson }, out GridSplitHelper.ExtendedSplitMapping mapping, 10, -1);
						// Responses are stored by piece position, so RestitchResponses receives
						// them in the same order as apiCalls.
						string[] apiResponses = new string[apiCalls.Count];
						for (int i = 0; i < apiCalls.Count; i++)
						{
							try
							{
								// Pieces are sent one at a time, and each call is awaited before
								// the next starts.
								apiResponses[i] = await client.StringGroupAsync(apiCalls[i], bearerToken).ConfigureAwait(continueOnCapturedContext: false);
							}
							catch
							{
								// A failed piece is recorded as an empty string instead of
								// aborting, and RestitchResponses receives it that way.
								apiResponses[i] = "";
							}
						}
						List<string> stitched = GridSplitHelper.RestitchResponses(new List<string>(apiResponses), mapping);
						// Only a non-empty first stitched result is cached, and it replaces any
						// earlier entry with the same key.
						if (stitched.Count > 0 && !string.IsNullOrEmpty(stitched[0]))
						{
							PreSolvedEntry entry = new PreSolvedEntry
							{
								ResponseJson = stitched[0],
								PanelsPerString = panelsPerString,
								PanelCount = panelCount
							};
							_preSolvedCache[kvp.Key] = entry;
						}
					}
					catch
					{
					}
				}
			}
		}

		/// <summary>
		/// Returns a list aligned with jsonList: each slot holds the solved JSON, or stays null
		/// when the input was null or the group was never solved.
		/// </summary>
		public async Task<List<string>> SolveAsync(IReadOnlyList<string> groupNames, List<string> jsonList, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
		{
			// Starts as a list of nulls, so results can be assigned by original index.
			List<string> finalResults = new List<string>(new string[jsonList.Count]);
			DateTime solveStartTimeUtc = DateTime.UtcNow;
			int panelGroupCount = jsonList.Count;
			int totalPanelCount = 0;
			// The panel total feeds only telemetry. Malformed JSON is skipped, and a group that
			// throws partway through adds nothing.
			foreach (string json in jsonList)
			{
				if (json == null)
				{
					continue;
				}
				try
				{
					JArray rowsProp = JObject.Parse(json)["Rows"] as JArray;
					if (rowsProp != null)
					{
						totalPanelCount += rowsProp.SelectMany((JToken r) => r["Panels"]).Count((JToken p) => (int)p["Code"] == 1);
					}
				}
				catch
				{
				}
			}
			int arraysSentToApi = 0;
			int totalPayloadSizeBytes = 0;
			int totalStringCount = 0;
			int apiCallCount = 0;
			int successCount = 0;
			int failedCount = 0;
			string lastErrorType = "";
			List<RetryState> activeGroups = new List<RetryState>();
			for (int i = 0; i < jsonList.Count; i++)
			{
				if (jsonList[i] != null)
				{
					// Every non-null group starts at jogs 1 and depth 10.
					activeGroups.Add(new RetryState
					{
						OriginalIndex = i,
						CurrentJogs = 1,
						CurrentDepth = 10
					});
				}
			}
			int pass = 0;
			HashSet<int> stragglerRetried = new HashSet<int>();
			// At most five passes run. Groups still active afterwards are counted as failed below.
			while (activeGroups.Count > 0 && pass < 5)
			{
				pass++;
				// Groups with the same (jogs, depth) pair go out in one batch, so groups whose
				// levels were escalated are sent separately on the next pass.
				List<IGrouping<(int, int), RetryState>> retryBatches = (from p in activeGroups
					group p by (p.CurrentJogs, p.CurrentDepth)).ToList();
				foreach (IGrouping<(int JogLevel, int DepthLevel), RetryState> group in retryBatches)
				{
					int curJogs = group.Key.JogLevel;
					int curDepth = group.Key.DepthLevel;
					List<RetryState> groupStates = group.ToList();
					List<int> indices = groupStates.Select((RetryState x) => x.OriginalIndex).ToList();
					// batchMapping.PieceIndices[m] lists the piece positions of groupStates[m],
					// and the loops below rely on this alignment.
					List<string> apiCalls = GridSplitHelper.PrepareIndicesForRetry(jsonList, indices, out GridSplitHelper.ExtendedSplitMapping batchMapping, curDepth, curJogs);
					arraysSentToApi += apiCalls.Count;
					totalPayloadSizeBytes += apiCalls.Sum((string j) => j.Length);
					// Counts batches, not individual pieces.
					apiCallCount++;
					if (pass == 1)
					{
						if (apiCalls.Count > indices.Count)
						{
							mWriter.WriteMessage($"\nSplit {indices.Count} panel group(s) into {apiCalls.Count} pieces (jogs={curJogs}).");
						}
					}
					else
					{
						// Depth is shown only when it is below its starting value of 10.
						string attempt = ((curDepth < 10) ? $"depth={curDepth}, jogs={curJogs}" : $"jogs={curJogs}");
						mWriter.WriteMessage($"\nRetrying {indices.Count} group(s) with {attempt}: {apiCalls.Count} pieces.");
					}
					try
					{
						cancellationToken.ThrowIfCancellationRequested();
						string[] pieceLogNames = new string[apiCalls.Count];
						for (int m = 0; m < groupStates.Count; m++)
						{
							int origIdx = groupStates[m].OriginalIndex;
							// Falls back to a 1-based label such as "Group 3" when no name is
							// available.
							string logName = ((groupNames == null || origIdx >= groupNames.Count) ? $"Group {origIdx + 1}" : (groupNames[origIdx] ?? $"Group {origIdx + 1}"));
							foreach (int piece in batchMapping.PieceIndices[m])
							{
								pieceLogNames[piece] = logName;
							}
						}
						// After this call, _lastAcceptedNoAnswerPieces and _lastStragglerPieces
						// are read using this batch's piece positions.
						List<string> responses = await CallBatchStringer(apiCalls, cancellationToken, pieceLogNames);
						cancellationToken.ThrowIfCancellationRequested();
						List<int> failedOriginalIndices = GridSplitHelper.GetFailedOriginalIndices(responses, batchMapping.PieceIndices);
						if (failedOriginalIndices.Count == 0)
						{
							List<string> restitched = GridSplitHelper.RestitchResponses(responses, batchMapping);
							// The loop is bounded by both counts, in case restitched holds fewer
							// entries than the batch.
							for (int n = 0; n < groupStates.Count && n < restitched.Count; n++)
							{
								int originalIdx = groupStates[n].OriginalIndex;
								finalResults[originalIdx] = restitched[n];
								try
								{
									// The string count is only a statistic, so a parse failure
									// here does not undo the success.
									JArray strsProp = JObject.Parse(restitched[n])["Strings"] as JArray;
									if (strsProp != null)
									{
										totalStringCount += strsProp.Count;
									}
								}
								catch
								{
								}
							}
							successCount += groupStates.Count;
							foreach (RetryState state in groupStates)
							{
								activeGroups.Remove(state);
							}
						}
						else
						{
							List<string> successfulRestitched = GridSplitHelper.RestitchSuccessfulOnly(responses, batchMapping);
							HashSet<int> failedOriginalSet = new HashSet<int>(failedOriginalIndices);
							for (int j = 0; j < groupStates.Count && j < successfulRestitched.Count; j++)
							{
								RetryState state = groupStates[j];
								// failedOriginalSet holds original indices, yet it is tested
								// against j, the position within this batch, so the two only
								// agree when a batch's indices start at zero and run in order.
								if (failedOriginalSet.Contains(j))
								{
									// A group with a piece the cloud accepted but never answered
									// is not escalated. The local fallback below handles it
									// instead.
									if (!Enumerable.Any(batchMapping.PieceIndices[j], (int piece) => _lastAcceptedNoAnswerPieces.Contains(piece)))
									{
										EscalateRetryState(state, 2, 10);
									}
									continue;
								}
								int originalIdx = state.OriginalIndex;
								finalResults[originalIdx] = successfulRestitched[j];
								successCount++;
								activeGroups.Remove(state);
								try
								{
									JArray strsProp = JObject.Parse(successfulRestitched[j])["Strings"] as JArray;
									if (strsProp != null)
									{
										totalStringCount += strsProp.Count;
									}
								}
								catch
								{
								}
							}
							int solvedCount = groupStates.Count - failedOriginalIndices.Count;
							if (solvedCount > 0)
							{
								mWriter.WriteMessage($"\n{solvedCount} group(s) solved successfully, {failedOriginalIndices.Count} need retry.");
							}
						}
						// Runs over every state in the batch, including ones already solved above.
						for (int k = 0; k < groupStates.Count; k++)
						{
							RetryState state = groupStates[k];
							int origIdx = state.OriginalIndex;
							string logName = ((groupNames == null || origIdx >= groupNames.Count) ? $"Group {origIdx + 1}" : (groupNames[origIdx] ?? $"Group {origIdx + 1}"));
							if (Enumerable.Any(batchMapping.PieceIndices[k], (int piece) => _lastAcceptedNoAnswerPieces.Contains(piece)))
							{
								cancellationToken.ThrowIfCancellationRequested();
								// Minutes are formatted with the invariant culture and no
								// decimals.
								string localMsg = $"[Solve] The cloud solver accepted {logName} but did not answer within {CloudSolveTransport.PostAcceptBudget.TotalMinutes.ToString("0", CultureInfo.InvariantCulture)} min; solving it locally, which can take a few minutes.";
								mWriter.WriteMessage("\n" + localMsg);
								ProgressHelper.Update(localMsg);
								try
								{
									JObject local = JObject.Parse(jsonList[origIdx]);
									// Keeps only the first Sequences value, so [12,11,5,0] becomes
									// [12]. A missing value throws and is caught below.
									local["Sequences"] = new JArray((int)local["Sequences"][0]);
									PadMatrixJsonForSolver(local);
									string localJson = local.ToString();
									// The local solver runs on the thread pool, and
									// AwaitWithCancellation lets cancellation end the wait.
									string localResponse = await ProgressHelper.AwaitWithCancellation(Task.Run(() => RunRalreLio(localJson, 30000), cancellationToken), cancellationToken);
									cancellationToken.ThrowIfCancellationRequested();
									JObject localResult = JObject.Parse(localResponse);
									JArray localStrings = localResult["Sequences"] as JArray;
									// An answer counts as solved only when it has a Rows array and
									// a non-empty Sequences array.
									if (!(localResult["Rows"] is JArray) || localStrings == null || localStrings.Count == 0)
									{
										throw new InvalidOperationException("The local solver returned no strings.");
									}
									// Removes the padding added before solving, before the result
									// is stored.
									StripMatrixJsonPadding(localResult);
									finalResults[origIdx] = localResult.ToString();
									totalStringCount += localStrings.Count;
									successCount++;
									activeGroups.Remove(state);
									mWriter.WriteMessage($"\n[Solve] {logName} solved locally: {localStrings.Count} string(s).");
								}
								catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
								{
									throw;
								}
								catch (Exception ex)
								{
									// An exhausted group is removed at the end of the pass and
									// counted as failed.
									state.Exhausted = true;
									lastErrorType = ex.GetType().Name;
									Telemetry.TrackExceptionNoThrow(ex, "BranchCmd.SolveAsync.AcceptedNoAnswerLocal");
									mWriter.WriteMessage("\n[Solve] " + logName + " could not be solved locally either; it was left unsolved.");
								}
								continue;
							}
							if (Enumerable.Any(batchMapping.PieceIndices[k], (int piece) => _lastStragglerPieces.Contains(piece)))
							{
								// HashSet.Add returns false on a repeat. So the first straggler
								// keeps the group active for another pass, and a second one
								// exhausts it.
								if (stragglerRetried.Add(origIdx))
								{
									mWriter.WriteMessage("\n[Solve] " + logName + ": a cloud piece did not answer in time; retrying this group once.");
								}
								else
								{
									state.Exhausted = true;
									mWriter.WriteMessage("\n[Solve] " + logName + ": a cloud piece did not answer in time, so this group was left unsolved.");
								}
							}
						}
					}
					catch (Exception ex)
					{
						lastErrorType = ex.GetType().Name;
						Telemetry.TrackException(ex, "BranchCmd.SolveAsync.BatchProcess");
						throw;
					}
				}
				// Exhausted groups are taken out only after every batch of the pass has been
				// handled.
				List<RetryState> exhausted = activeGroups.Where((RetryState p) => p.Exhausted).ToList();
				foreach (RetryState state in exhausted)
				{
					activeGroups.Remove(state);
					failedCount++;
				}
				if (exhausted.Count > 0)
				{
					mWriter.WriteMessage($"\nWarning: {exhausted.Count} panel group(s) could not be solved after all retry attempts.");
				}
			}
			// Groups still active after the pass limit count as failed.
			failedCount += activeGroups.Count;
			TimeSpan solveDuration = DateTime.UtcNow - solveStartTimeUtc;
			// solve_status is "success" when nothing failed, "partial" when some groups succeeded,
			// and "failed" otherwise.
			Telemetry.TrackEvent("SolveAsync", new Dictionary<string, string>
			{
				{ "panel_group_count", panelGroupCount.ToString() },
				{ "total_panel_count", totalPanelCount.ToString() },
				{ "arrays_sent_to_api", arraysSentToApi.ToString() },
				{ "total_string_count", totalStringCount.ToString() },
				{ "total_payload_size_bytes", totalPayloadSizeBytes.ToString() },
				{ "api_call_count", apiCallCount.ToString() },
				{ "duration_ms", solveDuration.TotalMilliseconds.ToString("F0") },
				{ "success_count", successCount.ToString() },
				{ "failed_count", failedCount.ToString() },
				{ "solve_status", (failedCount == 0) ? "success" : ((successCount > 0) ? "partial" : "failed") },
				{ "error_type", lastErrorType },
				{ "installation_type", mSettings.InstallationDesign },
				{
					"plugin_version",
					Assembly.GetExecutingAssembly().GetName().Version.ToString()
				}
			});
			return finalResults;
		}
	}
}
