/*
 * Runs the local solver over panel-group payloads in parallel and reports progress. lm holds the
 * shared results array and the counts. ln handles one (group index, JSON) item. It tries the
 * solver with zigzag suppression, and retries without it on an exception or empty result. A parsed
 * answer has its padding stripped and is stored in the group's slot. Otherwise an empty string is
 * stored and both failures are logged. Counters shared across threads are changed with
 * Interlocked. lo runs a single payload through RunRalreLio, passing 30000.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Leaf.Branch.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio
{
    using Test1;
    using Test1.Telemetry;

    public partial class BranchCmd
    {
        private sealed class lm
        {
            public int totalPanelGroups;

            public BranchCmd dvu;

            public string[] results;

            public int solverCount;

            internal void dvv(int prepared)
            {
                // Updates on every 100th prepared payload and on the last one; e.g. 250 groups
                // update at 100, 200 and 250.
                if (ProgressHelper.IsActive && (prepared % 100 == 0 || prepared == totalPanelGroups))
                {
                    ProgressHelper.UpdateProgress($"Preparing panel-group solve payloads ({prepared}/{totalPanelGroups})", prepared, totalPanelGroups);
                }
            }
        }

        private sealed class ln
        {
            public int parallelSuccessCount;

            public int parallelStringCount;

            public int parallelFailedCount;

            public string parallelLastError;

            public int parallelCompletedCount;

            public BranchCmd.lm dvw;

            /// <summary>
            /// Each item writes only the results slot at Item1, so parallel calls touch separate
            /// slots as long as their indices differ.
            /// </summary>
            internal void dvx(System.ValueTuple<int, string> item)
            {
                Stopwatch stopwatch = Stopwatch.StartNew();
                string result = null;
                // mode records which attempt produced the result: "suppress" for the first, and
                // "unsuppress-retry" when only the second returned text.
                string mode = "suppress";
                Exception suppressException = null;
                Exception secondaryException = null;
                SolverDebugHelper.DumpRequest("local", $"group_{item.Item1}", item.Item2);
                try
                {
                    result = global::Stringer.RalreLio.run(item.Item2, true);
                }
                catch (Exception ex)
                {
                    suppressException = ex;
                }
                // An exception and an empty or null result both lead to the retry with suppression
                // off.
                if (string.IsNullOrEmpty(result))
                {
                    try
                    {
                        result = global::Stringer.RalreLio.run(item.Item2, false);
                        if (!string.IsNullOrEmpty(result))
                        {
                            mode = "unsuppress-retry";
                        }
                    }
                    catch (Exception ex2)
                    {
                        secondaryException = ex2;
                    }
                }
                stopwatch.Stop();
                if (!string.IsNullOrEmpty(result))
                {
                    try
                    {
                        // Text that does not parse as a JSON object, or that fails padding
                        // removal, falls to the post-process catch and counts as a failure, even
                        // though the solver returned something.
                        Newtonsoft.Json.Linq.JObject jObject = Newtonsoft.Json.Linq.JObject.Parse(result);
                        dvw.dvu.StripMatrixJsonPadding(jObject);
                        dvw.results[item.Item1] = ((object)jObject).ToString();
                        SolverDebugHelper.DumpResponse("local", $"group_{item.Item1}", dvw.results[item.Item1]);
                        Interlocked.Increment(ref parallelSuccessCount);
                        if (mode == "unsuppress-retry")
                        {
                            string value = suppressException?.Message ?? "n/a";
                            dvw.dvu.mWriter.WriteMessage($"\n[DIAG] group_{item.Item1}: solved on unsuppress-retry (suppressed mode threw: {value})");
                        }
                        try
                        {
                            // The string count is best effort: errors here are swallowed so they
                            // cannot undo a stored success, and a missing Strings array adds
                            // nothing.
                            Newtonsoft.Json.Linq.JArray jArray = jObject["Strings"] as Newtonsoft.Json.Linq.JArray;
                            if (jArray != null)
                            {
                                Interlocked.Add(ref parallelStringCount, ((Newtonsoft.Json.Linq.JContainer)jArray).Count);
                            }
                        }
                        catch
                        {
                        }
                    }
                    catch (Exception ex4)
                    {
                        dvw.results[item.Item1] = "";
                        Interlocked.Increment(ref parallelFailedCount);
                        // parallelLastError is a plain field, so after several failures it holds
                        // whichever message was written last.
                        parallelLastError = "PostProcess: " + ex4.GetType().Name + ": " + ex4.Message;
                        Test1.Telemetry.Telemetry.TrackException(ex4, "BranchCmd.SolveLocal.PostProcess");
                    }
                }
                else
                {
                    // Both attempts threw or returned empty. The slot gets an empty string, and an
                    // attempt that returned empty without throwing is shown by a placeholder
                    // message. Each exception that did occur is tracked separately.
                    dvw.results[item.Item1] = "";
                    Interlocked.Increment(ref parallelFailedCount);
                    string text = suppressException?.Message ?? "(no exception, returned empty)";
                    string text2 = secondaryException?.Message ?? "(no exception, returned empty)";
                    parallelLastError = $"BothModesFailed: suppress={text} | unsuppress={text2}";
                    dvw.dvu.mWriter.WriteMessage($"\n[DIAG] group_{item.Item1}: INFEASIBLE at this length. " +
                                                 $"suppressZigZag=true: {text}. " +
                                                 $"suppressZigZag=false: {text2}. " +
                                                 "Try a different string length (the iteration-7 sweep shows neighboring lengths often solve cleanly).");
                    if (suppressException != null)
                    {
                        Test1.Telemetry.Telemetry.TrackException(suppressException, "BranchCmd.SolveLocal.Suppress");
                    }
                    if (secondaryException != null)
                    {
                        Test1.Telemetry.Telemetry.TrackException(secondaryException, "BranchCmd.SolveLocal.Unsuppress");
                    }
                }
                // Completion counts successes and failures alike; progress updates every 25th
                // completion and at solverCount, e.g. 60 groups update at 25, 50 and 60.
                int value2 = Interlocked.Increment(ref parallelCompletedCount);
                if (ProgressHelper.IsActive && (value2 % 25 == 0 || value2 == dvw.solverCount))
                {
                    ProgressHelper.UpdateProgress($"Solving local complex panel groups ({value2}/{dvw.solverCount})", value2, dvw.solverCount);
                }
            }
        }

        private sealed class lo
        {
            public string localJson;

            public BranchCmd dvy;

            internal string dvz()
            {
                // Runs the single localJson payload through dvy's RunRalreLio, passing 30000.
                return dvy.RunRalreLio(localJson, 30000);
            }
        }
    }
}
