/*
 * Keeps the progress state of one long command under a lock and pushes each change to an optional
 * renderer and the Updated event. Callers set a phase with its step total, then report through
 * SetProgress or Tick. These clamp the step and derive a remaining-time estimate from the time
 * spent in the current phase. Renderers read the state back through GetSnapshot. Cancellation
 * works only for sessions created with canCancel and trips the token once. The snapshot type and
 * two renderers live here too: one forwards to BranchProgressDialog and one drives the AutoCAD
 * ProgressMeter.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace ObteVio
{
    /// <summary>
    /// Command-global progress state for slow Branch work, shown through an
    /// optional renderer chosen by the render target.
    /// </summary>
    public sealed partial class ProgressSession : IDisposable
    {
        /// <summary>
        /// Guards all mutable state; each setter calls NotifyChanged after releasing it, so the
        /// renderer and listeners run without holding the lock.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Runs for the whole session and feeds ElapsedSeconds.
        /// </summary>
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        /// <summary>
        /// Restarted by SetPhase, so the estimate only uses time spent in the current phase.
        /// </summary>
        private readonly Stopwatch _phaseStopwatch = Stopwatch.StartNew();
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private readonly IProgressSessionRenderer _renderer;
        private readonly Timer _timer;
        private Action _actionLinkHandler;
        private bool _disposed;

        public ProgressSession(
            string commandName,
            string headline = null,
            bool canCancel = false,
            ProgressRenderTarget renderTarget = ProgressRenderTarget.BranchDialog)
        {
            CommandName = string.IsNullOrWhiteSpace(commandName) ? "Branch command" : commandName.Trim();
            Headline = string.IsNullOrWhiteSpace(headline) ? CommandName : headline.Trim();
            CurrentPhase = "Starting";
            CanCancel = canCancel;

            _renderer = CreateRenderer(renderTarget);
            // The renderer is shown before any phase is set, so it first sees the phase
            // "Starting".
            _renderer?.Show(this);
            if (renderTarget == ProgressRenderTarget.BranchDialog)
            {
                // Only the dialog target gets a one-second timer; its callbacks run on thread-pool
                // threads and re-render so elapsed time keeps moving between progress calls.
                _timer = new Timer(_ => NotifyChanged(), null, 1000, 1000);
            }
        }

        public string CommandName { get; }
        public string Headline { get; private set; }
        public string CurrentPhase { get; private set; }
        public string Detail { get; private set; }
        public int CurrentStep { get; private set; }
        public int TotalSteps { get; private set; }
        public double ElapsedSeconds => _stopwatch.Elapsed.TotalSeconds;
        public double EstimatedRemainingSeconds { get; private set; }
        public bool CanCancel { get; }
        public bool CancelRequested { get; private set; }
        public CancellationToken CancellationToken => _cancellation.Token;

        internal event EventHandler Updated;

        public void SetHeadline(string headline)
        {
            if (string.IsNullOrWhiteSpace(headline)) return;
            lock (_sync)
            {
                Headline = headline.Trim();
            }
            NotifyChanged();
        }

        public void SetPhase(string description, int totalSteps)
        {
            lock (_sync)
            {
                CurrentPhase = string.IsNullOrWhiteSpace(description) ? "Working" : description.Trim();
                // A new phase resets the step, estimate and phase clock, so an estimate never
                // mixes rates from two phases.
                CurrentStep = 0;
                TotalSteps = Math.Max(0, totalSteps);
                EstimatedRemainingSeconds = 0;
                _phaseStopwatch.Restart();
            }
            NotifyChanged();
        }

        public void SetDetail(string detail)
        {
            lock (_sync)
            {
                Detail = detail ?? "";
            }
            NotifyChanged();
        }

        public void SetProgress(int currentStep, int totalSteps, string detail = null)
        {
            lock (_sync)
            {
                TotalSteps = Math.Max(0, totalSteps);
                CurrentStep = Math.Max(0, currentStep);
                // Steps are clamped to 0..TotalSteps when a total is known; with no total any
                // non-negative step is kept.
                if (TotalSteps > 0 && CurrentStep > TotalSteps)
                    CurrentStep = TotalSteps;
                // A null detail keeps the current one; an empty string clears it.
                if (detail != null)
                    Detail = detail;

                if (TotalSteps > 0 && CurrentStep > 0)
                {
                    // The estimate is the average time per step times the steps left. For example,
                    // 20 s into the phase at step 4 of 10 gives 5 s × 6 = 30 s.
                    double averageSeconds = _phaseStopwatch.Elapsed.TotalSeconds / CurrentStep;
                    EstimatedRemainingSeconds = Math.Max(0, averageSeconds * (TotalSteps - CurrentStep));
                }
                else
                {
                    EstimatedRemainingSeconds = 0;
                }
            }
            NotifyChanged();
        }

        public void SetActionLink(string text, Action handler)
        {
            lock (_sync)
            {
                ActionLinkText = text ?? "";
                _actionLinkHandler = handler;
            }
            NotifyChanged();
        }

        public void ClearActionLink()
        {
            lock (_sync)
            {
                ActionLinkText = "";
                _actionLinkHandler = null;
            }
            NotifyChanged();
        }

        public bool Tick(int stepsCompleted = 1)
        {
            bool cancelled;
            lock (_sync)
            {
                // Zero or negative counts add nothing but still refresh the estimate and notify.
                if (stepsCompleted > 0)
                {
                    CurrentStep += stepsCompleted;
                    if (TotalSteps > 0 && CurrentStep > TotalSteps)
                        CurrentStep = TotalSteps;
                }

                if (TotalSteps > 0 && CurrentStep > 0)
                {
                    double averageSeconds = _phaseStopwatch.Elapsed.TotalSeconds / CurrentStep;
                    EstimatedRemainingSeconds = Math.Max(0, averageSeconds * (TotalSteps - CurrentStep));
                }
                else
                {
                    EstimatedRemainingSeconds = 0;
                }
                cancelled = CancelRequested;
            }
            NotifyChanged();
            // Returns false once cancellation has been requested, so a work loop can continue
            // while Tick returns true.
            return !cancelled;
        }

        public void RequestCancel()
        {
            // Sessions created without canCancel ignore requests, so CancelRequested stays false
            // and the token never trips.
            if (!CanCancel) return;
            lock (_sync)
            {
                // Checked under the lock so only the first request cancels the token and notifies.
                if (CancelRequested) return;
                CancelRequested = true;
            }
            // Cancel runs outside the lock because it invokes token registrations synchronously.
            try { _cancellation.Cancel(); }
            catch { /* best effort */ }
            NotifyChanged();
        }

        public void MarkNetworkRequest(string label = null)
        {
            lock (_sync)
            {
                LastNetworkRequestUtc = DateTime.UtcNow;
                LastNetworkMessage = label ?? "";
            }

            NotifyChanged();
        }

        public void MarkNetworkResponse(string label = null)
        {
            lock (_sync)
            {
                LastNetworkResponseUtc = DateTime.UtcNow;
                // Response and error marks keep the last message when no label is given.
                LastNetworkMessage = label ?? LastNetworkMessage ?? "";
            }

            NotifyChanged();
        }

        public void MarkNetworkError(string label = null)
        {
            lock (_sync)
            {
                LastNetworkErrorUtc = DateTime.UtcNow;
                LastNetworkMessage = label ?? LastNetworkMessage ?? "";
            }

            NotifyChanged();
        }

        internal string ActionLinkText { get; private set; }
        internal DateTime? LastNetworkRequestUtc { get; private set; }
        internal DateTime? LastNetworkResponseUtc { get; private set; }
        internal DateTime? LastNetworkErrorUtc { get; private set; }
        internal string LastNetworkMessage { get; private set; }

        internal void InvokeActionLink()
        {
            Action handler;
            lock (_sync)
            {
                // The handler is copied under the lock and run outside it; its exceptions are
                // swallowed.
                handler = _actionLinkHandler;
            }

            try { if (handler != null) handler(); }
            catch { /* best effort */ }
        }

        /// <summary>
        /// Copies every field under one lock so a renderer sees a consistent set of values; null
        /// strings come back empty.
        /// </summary>
        internal ProgressSessionSnapshot GetSnapshot()
        {
            lock (_sync)
            {
                return new ProgressSessionSnapshot
                {
                    CommandName = CommandName,
                    Headline = Headline,
                    CurrentPhase = CurrentPhase,
                    Detail = Detail ?? "",
                    CurrentStep = CurrentStep,
                    TotalSteps = TotalSteps,
                    ElapsedSeconds = _stopwatch.Elapsed.TotalSeconds,
                    EstimatedRemainingSeconds = EstimatedRemainingSeconds,
                    CanCancel = CanCancel,
                    CancelRequested = CancelRequested,
                    ActionLinkText = ActionLinkText ?? "",
                    LastNetworkRequestUtc = LastNetworkRequestUtc,
                    LastNetworkResponseUtc = LastNetworkResponseUtc,
                    LastNetworkErrorUtc = LastNetworkErrorUtc,
                    LastNetworkMessage = LastNetworkMessage ?? ""
                };
            }
        }

        public void Dispose()
        {
            // A second Dispose does nothing. The timer is released first so it stops scheduling
            // updates, then the renderer closes its display, then the token source is released,
            // each step swallowing its own failure.
            if (_disposed) return;
            _disposed = true;
            try { _timer?.Dispose(); } catch { /* best effort */ }
            try { _renderer?.Dispose(); } catch { /* best effort */ }
            try { _cancellation.Dispose(); } catch { /* best effort */ }
        }

        private void NotifyChanged()
        {
            // Updates after Dispose are dropped, including a timer tick that arrives after
            // disposal.
            if (_disposed) return;
            try { _renderer?.Update(this); }
            catch { /* rendering must never break command work */ }
            try { Updated?.Invoke(this, EventArgs.Empty); }
            catch { /* listeners are best effort */ }
        }

        /// <summary>
        /// The None target gets no renderer, so the session only keeps state and raises Updated.
        /// </summary>
        private static IProgressSessionRenderer CreateRenderer(ProgressRenderTarget target)
        {
            switch (target)
            {
                case ProgressRenderTarget.AutoCadProgressMeter:
                    return new AutoCadProgressMeterRenderer();
                case ProgressRenderTarget.BranchDialog:
                    return new BranchProgressDialogRenderer();
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// A detached copy of the session state, taken under its lock, so renderers can read it without
    /// locking.
    /// </summary>
    internal sealed class ProgressSessionSnapshot
    {
        public string CommandName { get; set; }
        public string Headline { get; set; }
        public string CurrentPhase { get; set; }
        public string Detail { get; set; }
        public int CurrentStep { get; set; }
        public int TotalSteps { get; set; }
        public double ElapsedSeconds { get; set; }
        public double EstimatedRemainingSeconds { get; set; }
        public bool CanCancel { get; set; }
        public bool CancelRequested { get; set; }
        public string ActionLinkText { get; set; }
        public DateTime? LastNetworkRequestUtc { get; set; }
        public DateTime? LastNetworkResponseUtc { get; set; }
        public DateTime? LastNetworkErrorUtc { get; set; }
        public string LastNetworkMessage { get; set; }
    }

    internal sealed class BranchProgressDialogRenderer : IProgressSessionRenderer
    {
        /// <summary>
        /// Remembered by Show so Dispose closes the dialog for this session; Dispose before Show
        /// closes nothing.
        /// </summary>
        private ProgressSession _session;

        public void Show(ProgressSession session)
        {
            _session = session;
            BranchProgressDialog.ShowSession(session);
        }

        public void Update(ProgressSession session)
        {
            BranchProgressDialog.UpdateSession(session);
        }

        public void Dispose()
        {
            if (_session != null)
                BranchProgressDialog.CloseSession(_session);
            _session = null;
        }
    }

    internal sealed class AutoCadProgressMeterRenderer : IProgressSessionRenderer
    {
        private Autodesk.AutoCAD.Runtime.ProgressMeter _meter;
        private string _phase;
        private int _limit;
        private int _metered;

        public void Show(ProgressSession session)
        {
            Update(session);
        }

        public void Update(ProgressSession session)
        {
            ProgressSessionSnapshot snapshot = session.GetSnapshot();
            // Sessions without a step total never create an AutoCAD meter.
            if (snapshot.TotalSteps <= 0)
                return;

            // A new meter starts whenever the phase text or total changes, and the old one is
            // stopped first.
            if (_meter == null ||
                !string.Equals(_phase, snapshot.CurrentPhase, StringComparison.Ordinal) ||
                _limit != snapshot.TotalSteps)
            {
                Stop();
                _meter = new Autodesk.AutoCAD.Runtime.ProgressMeter();
                _phase = snapshot.CurrentPhase;
                _limit = snapshot.TotalSteps;
                _metered = 0;
                _meter.Start(snapshot.CurrentPhase);
                _meter.SetLimit(snapshot.TotalSteps);
            }

            // Each MeterProgress call counts one step, so this catches the meter up to the current
            // step. Going from 3 to 7 makes four calls, and a lower step makes none.
            while (_metered < snapshot.CurrentStep)
            {
                _meter.MeterProgress();
                _metered++;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void Stop()
        {
            if (_meter == null) return;
            // Stop and Dispose are tried separately so a failing Stop still lets the meter be
            // disposed, and the field is cleared either way.
            try { _meter.Stop(); } catch { /* best effort */ }
            try { _meter.Dispose(); } catch { /* best effort */ }
            _meter = null;
        }
    }
}
