/*
 * Runs a ground-mount auto-fill by choosing one of three solvers and summarising the outcome.
 * RunGroundMount uses the cloud solver when it is enabled and a bearer token is present, else the
 * local optimal solver when requested, else the simulator's zone-partitioned run; it then counts
 * groups whose non-zero panel count is infeasible and logs the moves. RunCloudSolver calls the
 * cloud client synchronously, turns returned transactions or group targets into corrections on the
 * given groups and checks the result. On an unusable response or any exception it falls back to
 * the local solver, recording the reason in the shared Result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ObteVio
{
    /// <summary>
    /// UI-free orchestration of the AutoFill flow:
    ///   1) cloud solver, local optimal solver or simulated strategy
    ///   2) count of groups left infeasible
    /// </summary>
    public static class AutoFillOrchestrator
    {
        /// <summary>
        /// Caller settings; GroundMode, ForcedStrategy and SkipCorrections reach only the simulator
        /// path, while BearerToken and the panel sizes reach only the cloud path.
        /// </summary>
        public class Options
        {
            public bool GroundMode { get; set; }
            public AutoFillSimulator.Strategy? ForcedStrategy { get; set; }
            public bool SkipCorrections { get; set; }
            /// <summary>Use the local optimal solver instead of the simulator.</summary>
            public bool UseOptimalSolver { get; set; }
            /// <summary>Use cloud geometry-transaction solver (with local fallback).</summary>
            public bool UseCloudSolver { get; set; }
            /// <summary>
            /// Must be non-empty for UseCloudSolver to take effect; otherwise the choice drops to
            /// the next solver.
            /// </summary>
            public string BearerToken { get; set; }
            public double PanelWidth { get; set; }
            public double PanelHeight { get; set; }
        }

        /// <summary>
        /// Filled by RunGroundMount and, on the cloud path, also by RunCloudSolver, which adds log
        /// lines, fallback details and cloud strings.
        /// </summary>
        public class Result
        {
            public AutoFillSimulator Simulator { get; set; }
            public AutoFillSimulator.SimPlan Plan { get; set; }
            public AutoFillSimulator.Strategy SelectedStrategy { get; set; }
            /// <summary>
            /// Groups whose positive CurrentCount IsFeasibleCount rejects for panelsPerString;
            /// empty groups are not counted.
            /// </summary>
            public int InfeasibleAfter { get; set; }
            public List<string> Log { get; } = new List<string>();
            /// <summary>True when the cloud solver failed or gave no usable plan and the local DP solver was used.</summary>
            public bool UsedLocalFallback { get; set; }
            /// <summary>
            /// Set only together with UsedLocalFallback, and also copied into the log as a warning.
            /// </summary>
            public string FallbackReason { get; set; }
            /// <summary>
            /// Strings returned by the cloud solver, set when non-empty.
            /// </summary>
            public List<CloudAutofillClient.StringAssignment> CloudStrings { get; set; }
        }

        public static Result RunGroundMount(List<AutoFillSimulator.SimGroup> simGroups, int panelsPerString, Options options)
        {
            var result = new Result();
            var simulator = new AutoFillSimulator(panelsPerString);
            AutoFillSimulator.SimPlan plan;

            // Cloud takes precedence over UseOptimalSolver when both are set; both cloud and
            // optimal paths report the Scored strategy.
            if (options.UseCloudSolver && !string.IsNullOrEmpty(options.BearerToken))
            {
                plan = RunCloudSolver(simGroups, panelsPerString, options.BearerToken, result,
                    options.PanelWidth, options.PanelHeight);
                result.SelectedStrategy = AutoFillSimulator.Strategy.Scored;
            }
            else if (options.UseOptimalSolver)
            {
                plan = OptimalPlanSolver.RunSolver(simGroups, panelsPerString);
                result.SelectedStrategy = AutoFillSimulator.Strategy.Scored;
            }
            else
            {
                plan = simulator.SimulateZonePartitioned(
                    simGroups, options.ForcedStrategy, options.SkipCorrections, options.GroundMode);
                // Without a forced strategy the simulator path reports BalanceSweep.
                result.SelectedStrategy =
                    options.ForcedStrategy ?? AutoFillSimulator.Strategy.BalanceSweep;
            }

            result.Simulator = simulator;
            result.Plan = plan;

            result.InfeasibleAfter = plan.Groups.Count(g =>
                g.CurrentCount > 0 && !PanelGroupTradeCalculator.IsFeasibleCount(
                    panelsPerString, g.CurrentCount));

            if (plan != null)
                result.Log.Add($"Autofill: {plan.TotalMoved} panels moved, " +
                    $"{result.InfeasibleAfter} infeasible after solver.");

            return result;
        }

        /// <summary>
        /// Runs the cloud geometry-transaction solver, falling back to the local DP solver
        /// when it fails or returns no usable plan.
        /// </summary>
        private static AutoFillSimulator.SimPlan RunCloudSolver(
            List<AutoFillSimulator.SimGroup> groups, int panelsPerString, string bearerToken, Result result,
            double panelWidth = 0.0, double panelHeight = 0.0,
            Func<Task<CloudAutofillClient.AutofillResponse>> solveAsync = null)
        {
            // Any exception here, including one from reading a null response, lands in the catch
            // below and triggers the local fallback.
            try
            {
                var client = new CloudAutofillClient();
                var cloudOptions = new CloudAutofillClient.AutofillOptions
                {
                    LayoutMode = "geometryTransactions",
                    MaxTransactionChunk = panelsPerString
                };
                // Task.Run moves the async call onto the thread pool before GetResult blocks, so
                // its continuations do not need the caller's synchronization context; GetResult
                // rethrows the original exception rather than an AggregateException, and a
                // supplied solveAsync replaces the client call.
                var resp = Task.Run(() => solveAsync != null
                    ? solveAsync()
                    : client.SolveAsync(groups, panelsPerString,
                        bearerToken, cloudOptions, panelWidth, panelHeight)).GetAwaiter().GetResult();

                // A response is usable only when it is feasible and carries at least one group
                // target.
                if (!resp.Feasible || resp.GroupTargets == null || resp.GroupTargets.Count == 0)
                {
                    if (resp.Transactions != null && resp.Transactions.Count > 0)
                    {
                        // Returned transactions are applied even when the plan is marked infeasible.
                        result.Log.Add("Cloud geometry solver returned transactions but marked the plan infeasible.");
                        // This plan is marked invalid with the diagnostics as violations, and the
                        // per-group target and feasibility checks below are not run for it.
                        var appliedCorrections = CloudAutofillClient.ApplyTransactions(
                            groups, resp.Transactions, result.Log.Add);
                        return new AutoFillSimulator.SimPlan
                        {
                            Phase = "CloudSolver",
                            Groups = groups,
                            Trades = new List<AutoFillSimulator.SimTrade>(),
                            Corrections = appliedCorrections,
                            Valid = false,
                            Violations = new List<string>(resp.Diagnostics ?? new List<string>()),
                            TotalMoved = appliedCorrections.Sum(c => c.PanelHandles.Count)
                        };
                    }

                    // With no transactions to apply, the local DP solver runs on the same groups;
                    // the reason tells an infeasible plan from empty targets.
                    result.UsedLocalFallback = true;
                    result.FallbackReason = !resp.Feasible
                        ? "Cloud solver returned an infeasible plan."
                        : "Cloud solver returned no group targets.";
                    result.Log.Add("WARNING: " + result.FallbackReason +
                                    " The result came from the local DP solver, not the cloud solver.");
                    return OptimalPlanSolver.RunSolver(groups, panelsPerString);
                }

                // Null-safe defaults keep the log line working when strings or walk orders are
                // missing.
                int stringCount = resp.Strings?.Count ?? 0;
                int orderedPanels = resp.Strings?.Sum(s => s.WalkOrder?.Count ?? 0) ?? 0;
                result.Log.Add(
                    $"Cloud solver: {resp.GroupTargets.Count} targets, " +
                    $"disruption={resp.TotalDisruption}, clusters={resp.Clusters?.Count ?? 0}, " +
                    $"transactions={resp.Transactions?.Count ?? 0}, " +
                    $"strings={stringCount} ({orderedPanels} panels walked)");
                if (resp.Strings != null && resp.Strings.Count > 0)
                    result.CloudStrings = resp.Strings;

                List<AutoFillSimulator.SimCorrection> corrections;
                if (resp.Transactions != null && resp.Transactions.Count > 0)
                {
                    // Returned transactions take precedence over group targets.
                    corrections = CloudAutofillClient.ApplyTransactions(
                        groups, resp.Transactions, result.Log.Add);
                }
                else
                {
                    // Without transactions, the group targets are turned into corrections using
                    // the panel dimensions.
                    corrections = OptimalPlanSolver.RealizeTrades(
                        groups, resp.GroupTargets, result.Log.Add, panelWidth, panelHeight);
                }

                // Starts valid; the loop below clears Valid on any mismatch and appends one
                // violation per problem.
                var plan = new AutoFillSimulator.SimPlan
                {
                    Phase = "CloudSolver",
                    Groups = groups,
                    Trades = new List<AutoFillSimulator.SimTrade>(),
                    Corrections = corrections,
                    Valid = true,
                    Violations = new List<string>(resp.Diagnostics ?? new List<string>())
                };

                // Runs after the corrections step; a group absent from the targets gets only the
                // feasibility check, and one group can add both violations.
                foreach (var g in groups)
                {
                    int target;
                    if (resp.GroupTargets != null &&
                        resp.GroupTargets.TryGetValue(g.Handle, out target) &&
                        target != g.CurrentCount)
                    {
                        plan.Valid = false;
                        plan.Violations.Add(
                            $"Group {g.Name} target {target} did not match realized count {g.CurrentCount}.");
                    }
                    if (g.CurrentCount > 0 && !PanelGroupTradeCalculator.IsFeasibleCount(
                        panelsPerString, g.CurrentCount))
                    {
                        plan.Valid = false;
                        plan.Violations.Add(
                            $"Group {g.Name} count {g.CurrentCount} infeasible after cloud solver.");
                    }
                }

                // Counts panel handles, not corrections, so a correction moving 3 panels adds 3.
                plan.TotalMoved = corrections.Sum(c => c.PanelHandles.Count);
                return plan;
            }
            catch (Exception ex)
            {
                // Failures while applying transactions or realizing trades also come here; the
                // exception message is kept in FallbackReason and the local solver runs on the
                // same groups.
                result.UsedLocalFallback = true;
                result.FallbackReason = "Cloud solver failed (" + ex.Message + ").";
                result.Log.Add("WARNING: " + result.FallbackReason +
                                " The result came from the local DP solver, not the cloud solver.");
                return OptimalPlanSolver.RunSolver(groups, panelsPerString);
            }
        }
    }
}
