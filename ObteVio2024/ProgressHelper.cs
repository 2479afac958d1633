/*
 * Holds one progress state for the whole process and routes callers to one of two back ends. Show
 * and ShowDeterminate first Close any current state. They then start a ProgressSession when the
 * target is None or the thread is STA with an AutoCAD main window; otherwise they fall back to
 * writing messages to Trace with a legacy flag set. Update, UpdateProgress and RestartDeterminate
 * forward to the session when there is one, cancellation reads from the session or reports
 * nothing, and Close disposes the session and clears every static field.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;

namespace ObteVio
{
    /// <summary>
    /// Command-global Branch progress entry point.
    /// </summary>
    public static class ProgressHelper
    {
        /// <summary>
        /// Set only by the Trace fallback; it keeps IsActive true and lets Update write to Trace
        /// while no session exists.
        /// </summary>
        private static volatile bool legacyProgressActive;
        private static string legacyProgressMessage;
        private static ProgressSession progressSession;
        private static bool sessionHasNoRenderer;
        /// <summary>
        /// An int so Interlocked.Exchange can make the expiry message print once per session.
        /// </summary>
        private static int expiredSessionLogged;

        public static bool IsActive
        {
            get
            {
                ProgressSession session = progressSession;
                // A session with no renderer that has run past 30 minutes stops counting as
                // active, although it stays open until Close.
                if (session != null && sessionHasNoRenderer &&
                    session.ElapsedSeconds > TimeSpan.FromMinutes(30).TotalSeconds)
                {
                    if (Interlocked.Exchange(ref expiredSessionLogged, 1) == 0)
                        Trace.WriteLine("ProgressHelper: invisible progress session expired after 30 minutes.");

                    return legacyProgressActive;
                }

                return progressSession != null || legacyProgressActive;
            }
        }

        public static void Show(string message)
        {
            Show(message, false);
        }

        public static void Show(string message, bool canCancel)
        {
            Show(message, canCancel, ProgressRenderTarget.BranchDialog);
        }

        public static void Show(string message, bool canCancel, ProgressRenderTarget renderTarget)
        {
            Close();
            // Show always starts an indeterminate session (0 steps) with the message as its phase
            // and "Working" as the command name.
            if (renderTarget == ProgressRenderTarget.None || CanUseBranchProgressSession())
            {
                StartProgressSession("Working",
                    string.IsNullOrWhiteSpace(message) ? "Working" : message.Trim(),
                    0,
                    canCancel,
                    renderTarget);
                return;
            }

            ShowTraceProgress(message);
        }

        public static void ShowDeterminate(string commandName, string phase, int totalSteps, bool canCancel = false)
        {
            Close();
            if (CanUseBranchProgressSession())
            {
                StartProgressSession(commandName, phase, Math.Max(0, totalSteps), canCancel, ProgressRenderTarget.BranchDialog);
                return;
            }

            ShowTraceProgress(phase);
        }

        public static void RestartDeterminate(string phase, int totalSteps, string detail = null)
        {
            // Without a session this starts a fresh one, and a supplied detail replaces the count
            // text set at start; on the Trace fallback the session is still null, so the detail is
            // dropped.
            if (progressSession == null)
            {
                ShowDeterminate("Working", phase, totalSteps);
                if (!string.IsNullOrWhiteSpace(detail))
                    progressSession?.SetDetail(detail);
                return;
            }

            progressSession.SetPhase(phase, Math.Max(0, totalSteps));
            // A blank detail becomes a count line: 12 total steps gives "0 of 12 complete.", and 0
            // steps shows the phase name.
            progressSession.SetDetail(string.IsNullOrWhiteSpace(detail)
                ? BuildCountDetail(0, totalSteps, phase)
                : detail);
        }

        public static void UpdateProgress(string detail, int currentStep, int totalSteps)
        {
            if (progressSession != null)
            {
                progressSession.SetProgress(currentStep, totalSteps, detail);
            }
            else
            {
                // Without a session the step numbers are dropped and the detail is traced only
                // while the fallback is active.
                Update(detail);
            }
        }

        public static bool CancelRequested
        {
            get { return progressSession != null && progressSession.CancelRequested; }
        }

        public static CancellationToken CancellationToken
        {
            // Outside a session this is CancellationToken.None, which never cancels.
            get { return progressSession?.CancellationToken ?? CancellationToken.None; }
        }

        public static void RequestCancel()
        {
            progressSession?.RequestCancel();
        }

        /// <summary>
        /// Races the task against a completion source that the token's registration completes. The
        /// caller stops waiting as soon as cancellation is requested, while the task itself keeps
        /// running.
        /// </summary>
        internal static async Task<T> AwaitWithCancellation<T>(Task<T> task, CancellationToken cancellationToken)
        {
            if (!cancellationToken.CanBeCanceled)
                return await task;

            // RunContinuationsAsynchronously keeps the awaiting code from running inline on the
            // thread that calls Cancel.
            TaskCompletionSource<bool> canceled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using (cancellationToken.Register(() => canceled.TrySetResult(true)))
            {
                Task completed = await Task.WhenAny(task, canceled.Task);
                // Cancellation wins even when the task finished first but the token is already
                // cancelled.
                if (!ReferenceEquals(completed, task) || cancellationToken.IsCancellationRequested)
                {
                    // The abandoned result is disposed once the task completes successfully, so a
                    // cancelled wait does not leak an IDisposable nobody will receive; faulted or
                    // cancelled tasks are left alone.
                    task.ContinueWith(completedTask =>
                    {
                        if (!completedTask.IsFaulted && completedTask.Status == TaskStatus.RanToCompletion &&
                            completedTask.Result is IDisposable disposable)
                        {
                            disposable.Dispose();
                        }
                    }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

                    throw new OperationCanceledException(cancellationToken);
                }

                return await task;
            }
        }

        public static void Update(string message)
        {
            if (progressSession != null)
            {
                progressSession.SetDetail(message ?? "");
                return;
            }

            if (!legacyProgressActive)
                return;

            legacyProgressMessage = message ?? "";
            Trace.WriteLine(legacyProgressMessage);
        }

        public static void Close()
        {
            if (progressSession != null)
            {
                // Disposal failures are swallowed so Close always resets the static state below.
                try { progressSession.Dispose(); }
                catch { /* best effort */ }
                progressSession = null;
            }

            legacyProgressActive = false;
            legacyProgressMessage = null;
            sessionHasNoRenderer = false;
            expiredSessionLogged = 0;
        }

        private static string BuildCountDetail(int currentStep, int totalSteps, string noun)
        {
            if (totalSteps <= 0)
                return noun ?? "";

            // Negative steps show as 0, so (-1, 8) gives "0 of 8 complete.".
            return $"{Math.Max(0, currentStep)} of {totalSteps} complete.";
        }

        private static bool CanUseBranchProgressSession()
        {
            // The session path needs an STA thread and a live AutoCAD main window; anything else,
            // including an exception while reading the window, falls back to Trace.
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
                return false;

            try
            {
                IntPtr mainWindowHandle = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow?.Handle ?? IntPtr.Zero;
                return mainWindowHandle != IntPtr.Zero;
            }
            catch
            {
                return false;
            }
        }

        private static void StartProgressSession(
            string commandName,
            string phase,
            int totalSteps,
            bool canCancel,
            ProgressRenderTarget renderTarget = ProgressRenderTarget.BranchDialog)
        {
            sessionHasNoRenderer = renderTarget == ProgressRenderTarget.None;
            expiredSessionLogged = 0;
            // The headline is the command name prefixed with "Branch - ", e.g. "Branch - Working"
            // when started from Show.
            progressSession = new ProgressSession(commandName, "Branch - " + commandName, canCancel, renderTarget);
            progressSession.SetPhase(
                string.IsNullOrWhiteSpace(phase) ? "Working" : phase.Trim(),
                Math.Max(0, totalSteps));
            progressSession.SetDetail(BuildCountDetail(0, totalSteps, phase));
        }

        private static void ShowTraceProgress(string message)
        {
            legacyProgressMessage = string.IsNullOrWhiteSpace(message) ? "Working" : message.Trim();
            legacyProgressActive = true;
            Trace.WriteLine(legacyProgressMessage);
        }
    }
}
