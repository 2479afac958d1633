using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio
{
    public partial class BranchCmd
    {
        /// <summary>
        /// Runs the local solver on the payloads SolveBatchLocal prepared and returns one answer
        /// per entry, in the same order. Null and empty entries (groups that cannot be solved or
        /// did not serialize) are passed through as they are. Each payload gets the solver's empty
        /// border, is solved with zig-zag suppression and, when that throws or returns nothing,
        /// without it; the answer has the border stripped again. A group both modes fail on gets
        /// "" and a diagnostic line. Groups are solved in parallel.
        /// </summary>
        private List<string> BatchStringerLocal(List<string> jsonList)
        {
            int totalPanelGroups = jsonList.Count;
            string[] results = new string[totalPanelGroups];
            var items = new List<(int Index, string Payload)>();
            for (int i = 0; i < totalPanelGroups; i++)
            {
                string json = jsonList[i];
                if (string.IsNullOrEmpty(json))
                {
                    results[i] = json;
                }
                else
                {
                    try
                    {
                        JObject payload = JObject.Parse(json);
                        PadMatrixJsonForSolver(payload);
                        items.Add((i, payload.ToString()));
                    }
                    catch (Exception ex)
                    {
                        // An unreadable payload is a failed group, like a group the solver fails on.
                        results[i] = "";
                        Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.SolveLocal.Prepare");
                    }
                }
                int prepared = i + 1;
                if (ProgressHelper.IsActive && (prepared % 100 == 0 || prepared == totalPanelGroups))
                    ProgressHelper.UpdateProgress($"Preparing panel-group solve payloads ({prepared}/{totalPanelGroups})", prepared, totalPanelGroups);
            }

            int solverCount = items.Count;
            int successCount = 0, stringCount = 0, failedCount = 0, completedCount = 0;
            string lastError = null;
            var clock = Stopwatch.StartNew();
            Parallel.ForEach(items, item =>
            {
                string result = null;
                Exception suppressException = null, secondaryException = null;
                bool retried = false;
                SolverDebugHelper.DumpRequest("local", $"group_{item.Index}", item.Payload);
                try { result = Stringer.RalreLio.run(item.Payload, true); }
                catch (Exception ex) { suppressException = ex; }
                if (string.IsNullOrEmpty(result))
                {
                    try
                    {
                        result = Stringer.RalreLio.run(item.Payload, false);
                        retried = !string.IsNullOrEmpty(result);
                    }
                    catch (Exception ex) { secondaryException = ex; }
                }

                if (!string.IsNullOrEmpty(result))
                {
                    try
                    {
                        JObject answer = JObject.Parse(result);
                        StripMatrixJsonPadding(answer);
                        results[item.Index] = answer.ToString();
                        SolverDebugHelper.DumpResponse("local", $"group_{item.Index}", results[item.Index]);
                        Interlocked.Increment(ref successCount);
                        if (retried)
                            mWriter.WriteMessage($"\n[DIAG] group_{item.Index}: solved on unsuppress-retry (suppressed mode threw: {suppressException?.Message ?? "n/a"})");
                        if (answer["Strings"] is JArray strings)
                            Interlocked.Add(ref stringCount, strings.Count);
                    }
                    catch (Exception ex)
                    {
                        results[item.Index] = "";
                        Interlocked.Increment(ref failedCount);
                        lastError = "PostProcess: " + ex.GetType().Name + ": " + ex.Message;
                        Test1.Telemetry.Telemetry.TrackException(ex, "BranchCmd.SolveLocal.PostProcess");
                    }
                }
                else
                {
                    results[item.Index] = "";
                    Interlocked.Increment(ref failedCount);
                    string suppressed = suppressException?.Message ?? "(no exception, returned empty)";
                    string unsuppressed = secondaryException?.Message ?? "(no exception, returned empty)";
                    lastError = $"BothModesFailed: suppress={suppressed} | unsuppress={unsuppressed}";
                    mWriter.WriteMessage($"\n[DIAG] group_{item.Index}: INFEASIBLE at this length. " +
                                         $"suppressZigZag=true: {suppressed}. suppressZigZag=false: {unsuppressed}. " +
                                         "Try a different string length.");
                    if (suppressException != null) Test1.Telemetry.Telemetry.TrackException(suppressException, "BranchCmd.SolveLocal.Suppress");
                    if (secondaryException != null) Test1.Telemetry.Telemetry.TrackException(secondaryException, "BranchCmd.SolveLocal.Unsuppress");
                }

                int completed = Interlocked.Increment(ref completedCount);
                if (ProgressHelper.IsActive && (completed % 25 == 0 || completed == solverCount))
                    ProgressHelper.UpdateProgress($"Solving local complex panel groups ({completed}/{solverCount})", completed, solverCount);
            });

            WriteStringingPerf($"\n[StringingPerf] Local solve: {successCount} of {solverCount} group(s) solved, {stringCount} string(s), {failedCount} failed, {clock.ElapsedMilliseconds}ms" +
                (lastError != null ? $" | last error: {lastError}" : ""));
            return results.ToList();
        }

        /// <summary>
        /// Solves the given panel groups on the cloud solver (SolveAsync, with its split and retry
        /// passes) and returns one answer per group, in the same order; a group that has no
        /// solvable data or was not solved gets null. Each group is sent as SolveBatchLocal
        /// prepares it: its string length, the Modify pair, and the string-count combinations as
        /// the flat Sequences list.
        /// </summary>
        private async Task<List<string>> SolveBatchAsync(List<PanelGroupData> pgDataList)
        {
            var jsonList = new List<string>();
            var groupNames = new List<string>();
            foreach (PanelGroupData pgData in pgDataList)
            {
                groupNames.Add(pgData?.name);
                if (!HasSolvablePanelGroupData(pgData))
                {
                    jsonList.Add(null);
                    continue;
                }
                MatrixJson matrixJson = pgData.matrixJson;
                int stringLength = ResolveGroupStringLength(pgData);
                pgData.Modify = new List<int> { mModifyPlus, mModifyMinus };
                pgData.Sequences = new List<int> { stringLength };
                matrixJson.Modify = new List<int> { mModifyPlus, mModifyMinus };
                int pvcells = matrixJson.Rows.SelectMany(r => r.Panels).Count(p => p.Code == (int)MatrixValues.Panel);
                matrixJson.Sequences = StringComboCalculator.StringComboFunc(stringLength, pvcells).SelectMany(combo => combo).ToList();
                jsonList.Add(JsonConvert.SerializeObject(matrixJson));
            }
            return await SolveAsync(groupNames, jsonList, ProgressHelper.CancellationToken);
        }

        /// <summary>
        /// Moves a group the cloud failed on to the given jog and depth limits for its next pass,
        /// so it is regrouped and split differently. A group already at those limits has no
        /// setting left to try and is marked exhausted.
        /// </summary>
        private static void EscalateRetryState(RetryState state, int jogs, int depth)
        {
            if (state.CurrentJogs >= jogs && state.CurrentDepth >= depth)
            {
                state.Exhausted = true;
                return;
            }
            state.CurrentJogs = jogs;
            state.CurrentDepth = depth;
        }
    }
}
