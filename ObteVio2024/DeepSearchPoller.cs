using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace ObteVio
{
    /// <summary>
    /// Background poller: polls the deep search API every 45 seconds for up to 15 minutes.
    /// When an improved result is found, shows a non-modal notification to the user.
    /// </summary>
    public static class DeepSearchPoller
    {
        private static CancellationTokenSource _cts;
        private static readonly object _lock = new object();

        /// <summary>
        /// All currently-polling deep-search sessions. Index 0 is the most recent (primary)
        /// context; subsequent entries are older sessions.
        /// </summary>
        public static System.Collections.Generic.List<DeepSearchContext> AllSessions { get; } = new System.Collections.Generic.List<DeepSearchContext>();

        private const int PollIntervalMs = 45000; // 45 seconds
        private const int MaxPollDurationMs = 15 * 60 * 1000; // 15 minutes

        /// <summary>
        /// Number of poll cycles that found new improvements since the counter was last cleared.
        /// UnseenStateChanged is raised on the polling thread whenever it changes.
        /// </summary>
        public static int UnseenImprovementCount { get; private set; }
        public static event EventHandler UnseenStateChanged;

        /// <summary>
        /// Raised on any thread after the history is updated. Subscribers that touch UI
        /// must marshal onto the UI thread.
        /// </summary>
        public static event EventHandler HistoryChanged;

        /// <summary>
        /// Raised when a solve run completes, with details about the run.
        /// </summary>
        public static event EventHandler<SolveCompletedEventArgs> SolveCompleted;

        public static void RaiseSolveCompleted(SolveCompletedEventArgs args)
        {
            try { SolveCompleted?.Invoke(null, args ?? new SolveCompletedEventArgs()); }
            catch (Exception) { /* non-fatal */ }
        }

        public class SolveCompletedEventArgs : EventArgs
        {
            public int GroupCount { get; set; }
            /// <summary>Number of groups actually solved this run.</summary>
            public int SolvedCount { get; set; }
            public int StringsDrawn { get; set; }
            public bool HasFailures { get; set; }
            public bool PollingStarted { get; set; }
            public string ErrorMessage { get; set; }
        }

        /// <summary>Reset the unseen counter.</summary>
        public static void ClearUnseen()
        {
            // Returning early avoids raising the event when the state has not changed.
            if (UnseenImprovementCount == 0) return;
            UnseenImprovementCount = 0;
            RaiseUnseenStateChanged();
        }

        public static void RaiseHistoryChanged()
        {
            try { HistoryChanged?.Invoke(null, EventArgs.Empty); }
            catch (Exception) { /* subscriber failures must not break the worker */ }
        }

        private static void RaiseUnseenStateChanged()
        {
            try { UnseenStateChanged?.Invoke(null, EventArgs.Empty); }
            catch (Exception) { /* subscriber failures must not break the poll loop */ }
        }

        /// <summary>
        /// Most-recent session (index 0 of AllSessions). Setting it pushes to the front of
        /// the list rather than replacing — older sessions survive.
        /// </summary>
        public static DeepSearchContext ActiveContext
        {
            get => AllSessions.Count > 0 ? AllSessions[0] : null;
            set
            {
                // Setting the same context again is a no-op, so repeated assignment does not
                // create duplicates.
                if (AllSessions.Count == 0 || !ReferenceEquals(AllSessions[0], value))
                {
                    AllSessions.Insert(0, value);
                    // Cap the list to avoid runaway growth in pathological cases.
                    while (AllSessions.Count > 20) AllSessions.RemoveAt(AllSessions.Count - 1);
                }
            }
        }

        public static void StartPolling(DeepSearchContext context)
        {
            if (context?.Jobs == null || context.Jobs.Count == 0)
                return;

            // The context is registered before the earlier loop is cancelled, so older sessions
            // stay listed even though only the newest one is polled.
            ActiveContext = context;

            lock (_lock)
            {
                // Cancel comes before Dispose so the old loop sees the cancellation. Only one loop
                // is meant to run at a time.
                _cts?.Cancel();
                _cts?.Dispose();
                _cts = new CancellationTokenSource();
            }

            // The token is read outside the lock, so a concurrent CancelPolling can clear _cts
            // between the lock and this line.
            var token = _cts.Token;
            Task.Run(async () =>
            {
                try
                {
                    await PollLoop(context, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { }
                catch (Exception) { }
            });
        }

        public static void CancelPolling()
        {
            lock (_lock)
            {
                _cts?.Cancel();
                _cts?.Dispose();
                _cts = null;
            }
        }

        public static bool IsPolling
        {
            get
            {
                lock (_lock)
                    return _cts != null && !_cts.IsCancellationRequested;
            }
        }

        private static async Task PollLoop(DeepSearchContext context, CancellationToken token)
        {
            var startTime = DateTime.UtcNow;

            while (!token.IsCancellationRequested)
            {
                // Check if 15 minutes have elapsed
                if ((DateTime.UtcNow - startTime).TotalMilliseconds > MaxPollDurationMs)
                    break;

                // The loop waits first, so the first status check happens 45 seconds after start.
                // A cancellation during the wait throws, which is caught in StartPolling.
                await Task.Delay(PollIntervalMs, token).ConfigureAwait(false);
                if (token.IsCancellationRequested) break;

                try
                {
                    bool anyNew = false;

                    foreach (var job in context.Jobs)
                    {
                        // Completed jobs are skipped, so finished jobs cost no further requests.
                        if (job.IsComplete) continue;

                        var status = await DeepSearchApiClient.GetJobStatusAsync(job.JobId)
                                                              .ConfigureAwait(false);
                        if (status == null) continue;

                        // Pick up the latest initial score on every poll.
                        if (status.InitialScore > 0) job.InitialScore = status.InitialScore;

                        if (status.IsComplete)
                            job.IsComplete = true;

                        // Only the first improvement per job is kept. Later, better results
                        // reported for the same job do not replace it.
                        if (status.BestResult != null && job.ImprovedResult == null)
                        {
                            job.ImprovedResult = status.BestResult;
                            anyNew = true;
                        }
                    }

                    if (anyNew)
                    {
                        // Show notification with the best result across all arrays
                        var best = context.Jobs
                            .Where(j => j.ImprovedResult != null)
                            .OrderByDescending(j => j.ImprovedResult.Score)
                            .FirstOrDefault();

                        if (best != null)
                            DeepSearchTrayNotifier.ShowImprovedBubble(context, best.ImprovedResult);

                        // The counter goes up once per cycle that found anything, not once per
                        // job.
                        UnseenImprovementCount++;
                        RaiseUnseenStateChanged();
                    }

                    if (context.AllComplete)
                        break;
                }
                catch (InvalidOperationException)
                {
                    // Auth error – stop polling
                    break;
                }
                catch (Exception)
                {
                    // Transient error – retry on next cycle if still within limit
                }
            }

            // This runs after the time limit, completion or an auth stop. A newer _cts created
            // by a later StartPolling is left alone.
            lock (_lock)
            {
                if (_cts != null && _cts.Token == token)
                {
                    _cts.Dispose();
                    _cts = null;
                }
            }
        }
    }
}
