/*
 * Provides the base WinForms panel for a palette workflow step that gates advancement on what the
 * active AutoCAD drawing contains. The constructor builds the whole layout once: header,
 * description, command buttons, optional custom controls and a status box. Activate subscribes to
 * the document's command end, cancel and fail events, and to the poller's solve completion when
 * Solve or SolveAuto is watched. Each of these queues a status refresh plus two delayed retries,
 * and Deactivate removes them. Gate results flow through SetGateStatus into CanAdvance, Status and
 * a controller notification. RunPaletteProcessing runs long work on the UI thread after a short
 * delay while a separate STA thread shows a spinner dialog. Static helpers count model-space
 * entities by layer under a document lock and swallow failures, returning zero or whatever was
 * counted so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ObteVio.Pvcase;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Timer = System.Windows.Forms.Timer;

namespace ObteVio.Palette.Steps.PvcaseParity
{
    /// <summary>
    /// Base class for the PVcase-parity palette steps. Renders a "Step N - Title" header,
    /// a one-line description, a stack of command buttons, and a status panel showing the gate
    /// state and last-seen counts. Subscribes to CommandEnded so counts refresh after the LISP
    /// runs without requiring the designer to click anything.
    /// </summary>
    public abstract class PvcaseParityStepBase : UserControl, IStepPanel
    {
        /// <summary>
        /// Created in BuildLayout after AddCustomControls has already run, so an override that sets
        /// status text from AddCustomControls would find this still null; SetStatusMessage checks
        /// for that.
        /// </summary>
        private Label _statusValueLabel;
        /// <summary>
        /// The first card built by BuildActionButton gets the primary style and every later one
        /// gets the secondary style. Command buttons are built before AddCustomControls, so the
        /// first command is primary unless Commands is empty.
        /// </summary>
        private bool _primaryActionAdded;
        /// <summary>
        /// Backs CanAdvance and is written only by SetGateStatus; it stays false until the first
        /// refresh reports a passing gate.
        /// </summary>
        private bool _gateSatisfied;
        /// <summary>
        /// One delegate is shared by the three command events so that unsubscribing removes the
        /// same instance. A non-null value means the events are currently subscribed.
        /// </summary>
        private CommandEventHandler _commandEndedHandler;
        /// <summary>
        /// Attached to the static DeepSearchPoller.SolveCompleted event, which keeps a reference to
        /// this control until UnsubscribeCommandEnded removes it.
        /// </summary>
        private EventHandler<DeepSearchPoller.SolveCompletedEventArgs> _solveCompletedHandler;
        /// <summary>
        /// Non-null and not disposed while a RunPaletteProcessing run is in flight; a second run is
        /// refused during that time.
        /// </summary>
        private PaletteProcessingSession _processingSession;
        /// <summary>
        /// Gap between starting the dialog thread and running the work on the UI thread, giving the
        /// dialog a chance to appear first.
        /// </summary>
        private const int PaletteProcessingStartDelayMs = 250;

        /// <summary>Step number, integer ("8.2"→"8"). Used in the header label.</summary>
        protected abstract int StepIndex { get; }

        /// <summary>Short, action-oriented step title (e.g. "DeepSearch site extents").</summary>
        protected abstract string Title { get; }

        /// <summary>One-line description of what the step accomplishes.</summary>
        protected abstract string Description { get; }

        /// <summary>The PVcase commands the designer should run, in order, with a friendly description.</summary>
        protected abstract CommandEntry[] Commands { get; }

        /// <summary>
        /// Layer the gate counts entities on. Null → step is non-gating; "Next" always enabled.
        /// </summary>
        protected virtual string GateLayer => null;

        /// <summary>Minimum entity count on <see cref="GateLayer"/> for the gate to pass.</summary>
        protected virtual int GateMinCount => 1;

        /// <summary>Commands whose CommandEnded events should trigger a status refresh.</summary>
        protected virtual string[] WatchedCommands => Array.Empty<string>();

        /// <summary>
        /// Fixed pixel height of the status panel. The panel does not grow with its autosized
        /// label, so longer status text needs a larger value.
        /// </summary>
        protected virtual int StatusBoxHeight => 116;

        /// <summary>
        /// When true, the step may run its commands automatically so the user doesn't have to
        /// click each one. Default false.
        /// </summary>
        protected virtual bool AutoRunEnabled => false;

        /// <summary>
        /// Format the "auto-run paused" status line so the message is consistent across step types.
        /// </summary>
        protected static string AutoRunPausedStatus(string label, string command)
            => label + ": auto-run paused; click " + command + " when ready.";

        public string StepName => this.Title;
        /// <summary>
        /// The integer StepIndex rendered as text, for example "8".
        /// </summary>
        public string StepNumber => this.StepIndex.ToString();
        public UserControl Control => this;
        /// <summary>
        /// Set by SetGateStatus to Complete when the gate passes and NotStarted otherwise.
        /// </summary>
        public StepStatus Status { get; set; }
        /// <summary>
        /// Reflects only the most recent gate result; it is not recomputed when read.
        /// </summary>
        public bool CanAdvance => _gateSatisfied;

        /// <summary>
        /// No drawing prerequisite is enforced here; advancing is controlled by the gate through
        /// CanAdvance.
        /// </summary>
        public bool HasDrawingPrerequisites() => true;

        /// <summary>
        /// Subscribes first, then refreshes at once, so the status reflects the drawing as it is
        /// when the step is shown.
        /// </summary>
        public void Activate()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc != null) SubscribeCommandEnded(doc);
            SafeRefreshStatus();
        }

        /// <summary>
        /// Removes the handlers from whichever document is active at the moment of deactivation.
        /// </summary>
        public void Deactivate()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc != null) UnsubscribeCommandEnded(doc);
        }

        /// <summary>
        /// BuildLayout reads abstract members such as Title and Commands during base construction.
        /// Derived overrides therefore run before the derived constructor body and must not rely on
        /// fields that constructor sets.
        /// </summary>
        protected PvcaseParityStepBase()
        {
            BackColor = PaletteTheme.Surface;
            Dock = DockStyle.Fill;
            BuildLayout();
            PaletteTheme.Apply(this);
        }

        /// <summary>
        /// Produces a single-column table, scrolled when content overflows, holding in order:
        /// header, description, command cards, custom controls, then the status box.
        /// </summary>
        private void BuildLayout()
        {
            var flow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                ColumnCount = 1,
                Margin = Padding.Empty,
                Padding = new Padding(12, 8, 12, 8)
            };
            flow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

            // For a StepIndex of 8 and a Title of "DeepSearch site extents", the header reads
            // "Step 8 - DeepSearch site extents".
            flow.Controls.Add(new Label
            {
                Text = $"Step {this.StepIndex} - {this.Title}",
                Font = PaletteTheme.Badge,
                ForeColor = TextPrimary,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 4)
            });

            flow.Controls.Add(new Label
            {
                Text = this.Description,
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 10)
            });

            // One card per entry, in array order; the first card becomes the primary-styled
            // button.
            foreach (var cmd in this.Commands)
                flow.Controls.Add(BuildCommandButton(cmd));

            // Custom controls land between the command cards and the status box.
            AddCustomControls(flow);

            var statusBox = new Panel
            {
                Margin = new Padding(0, 12, 0, 6),
                Dock = DockStyle.Top,
                Height = this.StatusBoxHeight,
                BackColor = PaletteTheme.SurfaceSubtle,
                Padding = new Padding(10, 8, 10, 8)
            };
            statusBox.Controls.Add(new Label
            {
                Text = "Status",
                Font = PaletteTheme.SectionHeader,
                ForeColor = TextSecondary,
                Location = new System.Drawing.Point(10, 8),
                AutoSize = true
            });

            // Shows "-" until the first refresh or message replaces it.
            _statusValueLabel = new Label
            {
                Text = "-",
                Font = PaletteTheme.Helper,
                ForeColor = TextPrimary,
                Location = new System.Drawing.Point(10, 28),
                AutoSize = true
            };
            statusBox.Controls.Add(_statusValueLabel);
            flow.Controls.Add(statusBox);

            Controls.Add(flow);
            // Only labels that are direct children of the table are passed here; labels inside the
            // status panel and inside button cards are not included.
            PaletteTheme.FitWidth(flow, flow.Controls.OfType<Label>());
        }

        /// <summary>Extra controls that step authors want to append below the command buttons.</summary>
        protected virtual void AddCustomControls(TableLayoutPanel flow)
        {
        }

        /// <summary>
        /// A click writes an interim "Running…" message without notifying the controller, then
        /// queues the command. The gate is re-evaluated later, when the command events fire.
        /// </summary>
        protected Control BuildCommandButton(CommandEntry cmd)
        {
            return BuildActionButton(cmd.Label, cmd.Sub, (s, e) => {
                // This text stays visible until a command event or a timer triggers the next
                // refresh, which overwrites it.
                SetStatusMessage($"Running {cmd.Command}... complete any AutoCAD command-line prompts, then this status will refresh.");
                RunCommand(cmd.Command);
            });
        }

        /// <summary>
        /// Builds a bordered card holding a Button and a description label. The same handler is
        /// attached to the card, the button and the label, so a click anywhere on the card invokes
        /// it.
        /// </summary>
        protected Control BuildActionButton(string label, string sub, EventHandler invoke)
        {
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                Padding = new Padding(12, 8, 12, 8),
                Margin = new Padding(0, 0, 0, 6),
                BackColor = PaletteTheme.Surface,
                Cursor = System.Windows.Forms.Cursors.Hand
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The border is redrawn on every paint at width-1 and height-1 so that the right and
            // bottom edges fall inside the client area.
            panel.Paint += (s, e) => {
                using (var borderPen = new System.Drawing.Pen(PaletteTheme.Border))
                    e.Graphics.DrawRectangle(borderPen, 0, 0, panel.Width - 1, panel.Height - 1);
            };

            var lbl = new Button
            {
                Dock = DockStyle.Top,
                TabStop = false,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4),
                MinimumSize = new System.Drawing.Size(0, 28),
                Text = label,
                Font = PaletteTheme.SectionHeader,
                ForeColor = BrandBlue,
                Location = new System.Drawing.Point(12, 8),
                AutoSize = true
            };

            var desc = new Label
            {
                Dock = DockStyle.Top,
                Text = sub,
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                Location = new System.Drawing.Point(12, 28),
                AutoSize = true
            };

            // Only the first action built on this instance is styled as primary.
            if (!_primaryActionAdded) {
                PaletteTheme.StylePrimary(lbl);
                _primaryActionAdded = true;
            } else {
                PaletteTheme.StyleSecondary(lbl);
            }

            panel.Controls.Add(lbl);
            panel.Controls.Add(desc);
            PaletteTheme.FitWidth(panel, new Control[] { lbl, desc });

            panel.Click += invoke;
            lbl.Click += invoke;
            desc.Click += invoke;
            return panel;
        }

        /// <summary>
        /// Two escape characters cancel any command in progress before the name and newline are
        /// queued. The flags activate the document and turn off command echo. Nothing happens when
        /// no document is open.
        /// </summary>
        protected static void RunCommand(string commandName)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            doc.SendStringToExecute("\x1B\x1B" + commandName + "\n", true, false, false);
        }

        /// <summary>
        /// Guarded by the stored handler, so repeated Activate calls do not attach duplicates.
        /// </summary>
        private void SubscribeCommandEnded(Document doc)
        {
            if (_commandEndedHandler != null) return;
            _commandEndedHandler = (s, e) => {
                // An empty WatchedCommands list means every command triggers a refresh. Otherwise
                // the global name must match case-insensitively: with {"Solve"}, an ending "SOLVE"
                // refreshes and "LINE" is ignored.
                var watched = WatchedCommands.Length == 0;
                foreach (var cmd in WatchedCommands)
                {
                    if (string.Equals(e.GlobalCommandName, cmd, StringComparison.OrdinalIgnoreCase))
                    {
                        watched = true;
                        break;
                    }
                }
                if (!watched) return;
                QueueRefreshStatus();
            };
            // The same handler listens for ended, cancelled and failed commands, so the status
            // refreshes whatever the outcome.
            doc.CommandEnded += _commandEndedHandler;
            doc.CommandCancelled += _commandEndedHandler;
            doc.CommandFailed += _commandEndedHandler;

            // Solve completion is followed only when Solve or SolveAuto is among the watched
            // commands; the null check prevents a second subscription.
            if (_solveCompletedHandler == null && WatchesSolveCompletion())
            {
                _solveCompletedHandler = (s, e) => QueueRefreshStatus();
                DeepSearchPoller.SolveCompleted += _solveCompletedHandler;
            }
        }

        /// <summary>
        /// A null handler means nothing is attached, so the solve handler is only ever removed
        /// together with the command handler.
        /// </summary>
        private void UnsubscribeCommandEnded(Document doc)
        {
            if (_commandEndedHandler == null) return;
            doc.CommandEnded -= _commandEndedHandler;
            doc.CommandCancelled -= _commandEndedHandler;
            doc.CommandFailed -= _commandEndedHandler;
            _commandEndedHandler = null;
            if (_solveCompletedHandler != null)
            {
                DeepSearchPoller.SolveCompleted -= _solveCompletedHandler;
                _solveCompletedHandler = null;
            }
        }

        /// <summary>
        /// Case-insensitive check; "solveauto" counts as a match.
        /// </summary>
        private bool WatchesSolveCompletion()
        {
            foreach (var cmd in WatchedCommands)
            {
                if (string.Equals(cmd, "Solve", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(cmd, "SolveAuto", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// With no GateLayer the gate always passes. Otherwise, with GateMinCount 1, a count of 0
        /// reads "need ≥1 to advance" and fails, while 5 reads "gate satisfied (5 ≥ 1)" and passes.
        /// </summary>
        protected virtual void RefreshStatus()
        {
            if (this.GateLayer == null) {
                SetGateStatus(true, "Ready - click a command above to begin. (Non-gating step; Next is always enabled.)");
                return;
            }
            // Xref-prefixed layers also count through LayerMatches. A failed scan returns 0, so
            // the gate fails instead of throwing.
            var count = CountEntitiesOnLayer(this.GateLayer);
            var passed = count >= this.GateMinCount;
            var msg = passed
                ? $"Layer {this.GateLayer}: {count} entities - gate satisfied ({count} ≥ {GateMinCount})."
                : $"Layer {this.GateLayer}: {count} entities - need ≥{GateMinCount} to advance.";
            SetGateStatus(passed, msg);
        }

        /// <summary>A failed gate check must not escape into CommandEnded or command-line handling.</summary>
        protected void SafeRefreshStatus()
        {
            try {
                RefreshStatus();
            } catch (Exception ex) {
                ReportStatusException("Status refresh", ex);
            }
        }

        /// <summary>
        /// The sole writer of _gateSatisfied. Every gate update also notifies the controller.
        /// </summary>
        protected void SetGateStatus(bool gateSatisfied, string message)
        {
            _gateSatisfied = gateSatisfied;
            Status = gateSatisfied ? StepStatus.Complete : StepStatus.NotStarted;
            SetStatusMessage(message, notifyController: true);
        }

        /// <summary>
        /// The controller is notified only when requested, and any exception from that notification
        /// is discarded.
        /// </summary>
        protected void SetStatusMessage(string message, bool notifyController = false)
        {
            if (_statusValueLabel != null) {
                _statusValueLabel.Text = message;
            }
            if (notifyController) {
                try { PaletteController.Instance.NotifyStepStateChanged(); } catch { }
            }
        }

        /// <summary>
        /// A session counts as busy until it has been disposed, which happens in the finally block
        /// of the timer tick.
        /// </summary>
        protected bool IsPaletteProcessing => _processingSession != null && !_processingSession.IsDisposed;

        /// <summary>
        /// Adapts work that takes no progress callback by wrapping it in one that ignores the
        /// reporter.
        /// </summary>
        protected void RunPaletteProcessing(string title, string message, Func<string> work, Action<string> completed)
        {
            if (work == null) return;
            RunPaletteProcessing(title, message, _ => work(), completed);
        }

        /// <summary>
        /// Returns without running, and without calling completed, when work is null, the control
        /// is disposed or a run is already active. Otherwise it records the session, opens or
        /// reuses shared progress, starts the dialog thread and defers the work to a one-shot
        /// timer.
        /// </summary>
        protected void RunPaletteProcessing(string title, string message, Func<Action<string>, string> work, Action<string> completed)
        {
            if (work == null || IsDisposed || IsPaletteProcessing) return;

            var session = new PaletteProcessingSession(title, message);
            _processingSession = session;
            // False when another caller already has progress showing; that display is updated but
            // left open at the end.
            var ownsProgress = BeginPaletteProgress(title, message);

            // Open the status window as its own UI step. Some heavier palette calls can stop an
            // immediately-following modeless window from receiving its first paint.
            session.Start();

            // A WinForms timer ticks on the UI thread, so the work runs there, after the dialog
            // thread has had the delay to start.
            var timer = new Timer { Interval = PaletteProcessingStartDelayMs };
            timer.Tick += (s, e) => {
                // Stopped and disposed before any work so that the tick runs only once.
                timer.Stop();
                timer.Dispose();

                string result = "";
                try {
                    ReportPaletteProgress(session, message);
                    // The reporter passed to work updates both the dialog and the shared progress
                    // display. A null result becomes "".
                    result = work(msg => ReportPaletteProgress(session, msg)) ?? "";
                } catch (Exception ex) {
                    // On failure the result is "" and the error is shown in the status label and
                    // on the command line.
                    result = "";
                    ReportStatusException("Palette processing", ex);
                } finally {
                    // Cleanup runs on success and failure alike. The session field is cleared only
                    // if it still points at this session.
                    session.Dispose();
                    EndPaletteProgress(ownsProgress);
                    if (ReferenceEquals(_processingSession, session)) {
                        _processingSession = null;
                    }
                }

                try {
                    // completed runs after cleanup, so IsPaletteProcessing is already false and
                    // completed can start another run. Its exceptions are reported under their own
                    // context.
                    completed?.Invoke(result);
                } catch (Exception ex) {
                    ReportStatusException("Palette processing completion", ex);
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Blank title and message fall back to "PVcase workflow" and "Processing…". Failures while
        /// showing progress are swallowed, and AutoCadUiPump.Pump is called on both branches.
        /// </summary>
        private static bool BeginPaletteProgress(string title, string message)
        {
            var ownsProgress = !ProgressHelper.IsActive;
            if (ownsProgress) {
                try { ProgressHelper.ShowDeterminate(string.IsNullOrWhiteSpace(title) ? "PVcase workflow" : title.Trim(), string.IsNullOrWhiteSpace(message) ? "Processing..." : message.Trim(), 0, false); } catch { }
            } else {
                UpdatePaletteProgress(message);
            }
            AutoCadUiPump.Pump();
            return ownsProgress;
        }

        /// <summary>
        /// A null session is tolerated; the shared progress display is updated either way.
        /// </summary>
        private static void ReportPaletteProgress(PaletteProcessingSession session, string message)
        {
            session?.Report(message);
            UpdatePaletteProgress(message);
        }

        /// <summary>
        /// A blank message is shown as "Processing…".
        /// </summary>
        private static void UpdatePaletteProgress(string message)
        {
            try { ProgressHelper.Update(string.IsNullOrWhiteSpace(message) ? "Processing..." : message); } catch { }
            AutoCadUiPump.Pump();
        }

        /// <summary>
        /// Closes progress only when this run opened it, leaving an outer caller's display in
        /// place.
        /// </summary>
        private static void EndPaletteProgress(bool ownsProgress)
        {
            if (!ownsProgress) return;
            try { ProgressHelper.Close(); } catch { }
        }

        /// <summary>
        /// Marshals onto the UI thread with BeginInvoke when a handle exists, and runs
        /// synchronously on the caller otherwise. The status is read three times: at once, after
        /// about 300 ms and after about 1200 ms, so changes landing shortly after the event are
        /// still picked up.
        /// </summary>
        private void QueueRefreshStatus()
        {
            if (IsDisposed) return;
            Action refresh = () => {
                if (IsDisposed) return;
                SafeRefreshStatus();
                ScheduleRefreshStatus(300);
                ScheduleRefreshStatus(1200);
            };
            if (IsHandleCreated) BeginInvoke(refresh);
            else refresh();
        }

        /// <summary>
        /// A one-shot timer. Math.Max keeps the interval at least 1, because a WinForms timer
        /// rejects intervals below 1.
        /// </summary>
        private void ScheduleRefreshStatus(int delayMs)
        {
            if (IsDisposed) return;
            var timer = new Timer { Interval = Math.Max(1, delayMs) };
            timer.Tick += (s, e) => {
                timer.Stop();
                timer.Dispose();
                if (!IsDisposed) SafeRefreshStatus();
            };
            timer.Start();
        }

        /// <summary>
        /// For context "Status refresh" and an unwrapped InvalidOperationException with message
        /// "x", this writes "Status refresh unavailable: InvalidOperationException - x" to the
        /// label without notifying the controller, and also to the command line.
        /// </summary>
        private void ReportStatusException(string context, Exception ex)
        {
            var inner = UnwrapException(ex);
            var detail = inner == null || string.IsNullOrWhiteSpace(inner.Message)
                ? "unknown error"
                : inner.Message;
            var message = $"{context} unavailable: {inner?.GetType().Name ?? "Exception"} - {detail}";
            SetStatusMessage(message);
            try {
                Application.DocumentManager.MdiActiveDocument?.Editor?.WriteMessage("\nPVcase palette " + message);
            } catch { }
        }

        /// <summary>
        /// Repeatedly peels TargetInvocationException and single-inner AggregateException. A
        /// TargetInvocationException wrapping a one-item AggregateException of ArgumentException
        /// yields the ArgumentException; an AggregateException with two inners is returned as is.
        /// </summary>
        private static Exception UnwrapException(Exception ex)
        {
            while (ex != null) {
                if (ex is System.Reflection.TargetInvocationException && ex.InnerException != null) {
                    ex = ex.InnerException;
                } else if (ex is AggregateException aggregate && aggregate.InnerExceptions != null
                           && aggregate.InnerExceptions.Count == 1) {
                    ex = aggregate.InnerExceptions[0];
                } else {
                    break;
                }
            }
            return ex;
        }

        // ---- Shared helpers ------------------------------------------------

        // Keep step cards on the same PVcase brand blue used by export and other utility cards.
        protected static readonly System.Drawing.Color BrandBlue = PaletteTheme.Primary;
        /// <summary>
        /// Read from the theme once, when the type is initialised.
        /// </summary>
        protected static readonly System.Drawing.Color TextSecondary = PaletteTheme.TextSecondary;
        protected static readonly System.Drawing.Color TextPrimary = PaletteTheme.TextPrimary;

        /// <summary>
        /// Returns 0 for a blank layer or no active document. The document is locked and a
        /// transaction is opened for the read, then committed. On an exception, the entities
        /// counted before the failure are still returned.
        /// </summary>
        protected static int CountEntitiesOnLayer(string layer)
        {
            if (string.IsNullOrWhiteSpace(layer)) return 0;
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return 0;
            var db = doc.Database;
            int count = 0;
            try {
                using (doc.LockDocument()) {
                    using (var tr = db.TransactionManager.StartTransaction()) {
                        CivilDrawingTraversal.ForEachModelSpaceEntity(tr, db, (ent, _) => {
                            if (ent != null && LayerMatches(ent.Layer, layer))
                                count++;
                        });
                        tr.Commit();
                    }
                }
            } catch {
                // eat - reporting is best-effort
            }
            return count;
        }

        /// <summary>
        /// Keys come from CreateLayerCountMap, and each entity is credited to at most one key by
        /// IncrementMatchingNamedLayer. When no document is open, the map is returned with every
        /// key at zero.
        /// </summary>
        protected static IDictionary<string, int> CountEntitiesOnLayers(IEnumerable<string> layers)
        {
            var counts = CreateLayerCountMap(layers);
            if (counts.Count == 0) return counts;

            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return counts;
            var db = doc.Database;
            try {
                using (doc.LockDocument()) {
                    using (var tr = db.TransactionManager.StartTransaction()) {
                        CivilDrawingTraversal.ForEachModelSpaceEntity(tr, db, (ent, _) => {
                            if (ent == null) return;
                            IncrementMatchingNamedLayer(counts, ent.Layer);
                        });
                        tr.Commit();
                    }
                }
            } catch {
            }
            return counts;
        }

        /// <summary>
        /// Case handling follows the dictionary's comparer; maps built by CreateLayerCountMap
        /// ignore case. A missing key or blank layer gives 0.
        /// </summary>
        protected static int LayerCount(IDictionary<string, int> counts, string layer)
        {
            if (counts == null || string.IsNullOrWhiteSpace(layer)) return 0;
            return counts.TryGetValue(layer, out var count) ? count : 0;
        }

        /// <summary>
        /// Same as CountEntitiesOnLayers, but only entities of the polyline family are credited.
        /// </summary>
        protected static IDictionary<string, int> CountPolylineEntitiesOnLayers(IEnumerable<string> layers)
        {
            var counts = CreateLayerCountMap(layers);
            if (counts.Count == 0) return counts;

            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return counts;
            var db = doc.Database;
            try {
                using (doc.LockDocument()) {
                    using (var tr = db.TransactionManager.StartTransaction()) {
                        CivilDrawingTraversal.ForEachModelSpaceEntity(tr, db, (ent, _) => {
                            if (ent == null || !IsPolylineFamily(ent)) return;
                            IncrementMatchingNamedLayer(counts, ent.Layer);
                        });
                        tr.Commit();
                    }
                }
            } catch {
                // eat - reporting is best-effort
            }
            return counts;
        }

        /// <summary>
        /// Builds a case-insensitive map with blank names skipped, keeping the first spelling of
        /// duplicates: {"A", "a", " "} becomes {"A": 0}.
        /// </summary>
        protected static Dictionary<string, int> CreateLayerCountMap(IEnumerable<string> layers)
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (layers == null) return counts;
            foreach (var layer in layers) {
                if (!string.IsNullOrWhiteSpace(layer) && !counts.ContainsKey(layer))
                    counts.Add(layer, 0);
            }
            return counts;
        }

        /// <summary>
        /// Keys are the actual layer names, xref prefixes included, and only layers that pass the
        /// predicate appear. A null layer is passed to the predicate as "", and can become a key.
        /// </summary>
        protected static IDictionary<string, int> CountPolylineEntitiesByLayerPredicate(Func<string, bool> layerPredicate)
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (layerPredicate == null) return counts;

            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return counts;
            var db = doc.Database;
            try {
                using (doc.LockDocument()) {
                    using (var tr = db.TransactionManager.StartTransaction()) {
                        CivilDrawingTraversal.ForEachModelSpaceEntity(tr, db, (ent, _) => {
                            if (ent == null || !IsPolylineFamily(ent)) return;
                            var actualLayer = ent.Layer ?? "";
                            if (!layerPredicate(actualLayer)) return;
                            if (counts.ContainsKey(actualLayer))
                                counts[actualLayer]++;
                            else
                                counts[actualLayer] = 1;
                        });
                        tr.Commit();
                    }
                }
            } catch {
            }
            return counts;
        }

        /// <summary>
        /// Same as the polyline variant, but filtered by CivilDrawingTraversal.IsLinearCivilEntity
        /// instead of the polyline family.
        /// </summary>
        protected static IDictionary<string, int> CountLinearEntitiesByLayerPredicate(Func<string, bool> layerPredicate)
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (layerPredicate == null) return counts;

            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return counts;
            var db = doc.Database;
            try {
                using (doc.LockDocument()) {
                    using (var tr = db.TransactionManager.StartTransaction()) {
                        CivilDrawingTraversal.ForEachModelSpaceEntity(tr, db, (ent, _) => {
                            if (ent == null || !CivilDrawingTraversal.IsLinearCivilEntity(ent)) return;
                            var actualLayer = ent.Layer ?? "";
                            if (!layerPredicate(actualLayer)) return;
                            if (counts.ContainsKey(actualLayer))
                                counts[actualLayer]++;
                            else
                                counts[actualLayer] = 1;
                        });
                        tr.Commit();
                    }
                }
            } catch {
            }
            return counts;
        }

        /// <summary>
        /// Counts every non-null entity whose actual layer passes the predicate, keyed by that
        /// actual name.
        /// </summary>
        protected static IDictionary<string, int> CountEntitiesByLayerPredicate(Func<string, bool> layerPredicate)
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (layerPredicate == null) return counts;

            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return counts;
            var db = doc.Database;
            try {
                using (doc.LockDocument()) {
                    using (var tr = db.TransactionManager.StartTransaction()) {
                        CivilDrawingTraversal.ForEachModelSpaceEntity(tr, db, (ent, _) => {
                            if (ent == null) return;
                            var actualLayer = ent.Layer ?? "";
                            if (!layerPredicate(actualLayer)) return;
                            if (counts.ContainsKey(actualLayer))
                                counts[actualLayer]++;
                            else
                                counts[actualLayer] = 1;
                        });
                        tr.Commit();
                    }
                }
            } catch {
            }
            return counts;
        }

        /// <summary>
        /// Covers lightweight, 2D and 3D polylines; other curve types are excluded.
        /// </summary>
        protected static bool IsPolylineFamily(Entity ent)
        {
            return ent is Polyline || ent is Polyline2d || ent is Polyline3d;
        }

        /// <summary>
        /// Returns false for a null visitor, no document, or any exception, including one thrown by
        /// the visitor. In that last case the visitor may already have seen some entities.
        /// </summary>
        protected static bool VisitModelSpaceEntities(Action<Entity> visitor)
        {
            if (visitor == null) return false;
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return false;
            var db = doc.Database;
            try {
                using (doc.LockDocument()) {
                    using (var tr = db.TransactionManager.StartTransaction()) {
                        CivilDrawingTraversal.ForEachModelSpaceEntity(tr, db, (ent, _) => {
                            if (ent != null) visitor(ent);
                        });
                        tr.Commit();
                    }
                }
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Tries three tiers, crediting only the first that hits: the exact key, then the leaf
        /// name, then a suffix match against each key. For keys {"B|C"}, the actual layer "A|B|C"
        /// fails the exact and leaf ("C") tiers but matches on the suffix "|B|C".
        /// </summary>
        protected static void IncrementMatchingNamedLayer(IDictionary<string, int> counts, string actualLayer)
        {
            if (counts == null || string.IsNullOrWhiteSpace(actualLayer)) return;
            if (counts.ContainsKey(actualLayer)) {
                counts[actualLayer]++;
                return;
            }

            var leafLayer = LeafLayerName(actualLayer);
            if (!string.IsNullOrWhiteSpace(leafLayer)
                && !string.Equals(leafLayer, actualLayer, StringComparison.OrdinalIgnoreCase)
                && counts.ContainsKey(leafLayer)) {
                // For keys {"Rows"}, the actual layer "Site|Rows" has the leaf name "Rows" and is
                // credited here.
                counts[leafLayer]++;
                return;
            }

            // Keys are checked in enumeration order, and only the first match is credited.
            foreach (var expected in counts.Keys) {
                if (!LayerMatches(actualLayer, expected)) continue;
                counts[expected]++;
                break;
            }
        }

        /// <summary>
        /// Uses the name as given, with no prefix stripping; blank names are skipped.
        /// </summary>
        protected static void IncrementActualLayerCount(IDictionary<string, int> counts, string actualLayer)
        {
            if (counts == null || string.IsNullOrWhiteSpace(actualLayer)) return;
            if (counts.ContainsKey(actualLayer))
                counts[actualLayer]++;
            else
                counts[actualLayer] = 1;
        }

        /// <summary>
        /// Matches exact names ignoring case, or names ending in "|name" (attached xref layers) or
        /// "$0$name" (bound xref layers). "Site|Rows" matches "Rows"; "SiteRows" does not. Two
        /// nulls match through string.Equals.
        /// </summary>
        protected static bool LayerMatches(string actualLayer, string expectedLayer)
        {
            if (string.Equals(actualLayer, expectedLayer, StringComparison.OrdinalIgnoreCase)) return true;
            if (string.IsNullOrWhiteSpace(actualLayer) || string.IsNullOrWhiteSpace(expectedLayer)) return false;
            return actualLayer.EndsWith("|" + expectedLayer, StringComparison.OrdinalIgnoreCase)
                || actualLayer.EndsWith("$0$" + expectedLayer, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Strips up to the last "|" and then up to the last "$0$". For example, "A|B$0$C" becomes
        /// "B$0$C" and then "C". A trailing separator leaves the name unchanged, so "A|" stays
        /// "A|".
        /// </summary>
        private static string LeafLayerName(string layer)
        {
            if (string.IsNullOrWhiteSpace(layer)) return "";
            int pipe = layer.LastIndexOf('|');
            if (pipe >= 0 && pipe + 1 < layer.Length) layer = layer.Substring(pipe + 1);
            int xref = layer.LastIndexOf("$0$", StringComparison.OrdinalIgnoreCase);
            if (xref >= 0 && xref + 3 < layer.Length) layer = layer.Substring(xref + 3);
            return layer;
        }

        /// <summary>
        /// Counts only block references, matched with the same xref-aware rule as LayerMatches.
        /// </summary>
        protected static int CountBlockReferencesOnLayer(string layer)
        {
            if (string.IsNullOrWhiteSpace(layer)) return 0;
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return 0;
            var db = doc.Database;
            int count = 0;
            try {
                using (doc.LockDocument()) {
                    using (var tr = db.TransactionManager.StartTransaction()) {
                        CivilDrawingTraversal.ForEachModelSpaceEntity(tr, db, (ent, _) => {
                            if (ent is BlockReference br && LayerMatches(br.Layer, layer))
                                count++;
                        });
                        tr.Commit();
                    }
                }
            } catch {
            }
            return count;
        }

        /// <summary>
        /// Delegates matching to SiteRasterSources.CountObjectsOfType inside a locked read
        /// transaction, returning 0 when no document is open or on any exception.
        /// </summary>
        protected static int CountEntitiesByObjectClass(string rxClassName, string dxfName)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return 0;
            var db = doc.Database;
            try {
                using (doc.LockDocument()) {
                    using (var tr = db.TransactionManager.StartTransaction()) {
                        var count = SiteRasterSources.CountObjectsOfType(tr, db, rxClassName, dxfName);
                        tr.Commit();
                        return count;
                    }
                }
            } catch {
            }
            return 0;
        }

        /// <summary>
        /// The out values are zeroed first, so they are defined on every path, including failure,
        /// where all three results stay 0.
        /// </summary>
        protected static int CountSiteRasterSources(out int leafSiteRasterCount, out int geoMapCount)
        {
            leafSiteRasterCount = 0;
            geoMapCount = 0;
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return 0;
            var db = doc.Database;
            try {
                using (doc.LockDocument()) {
                    using (var tr = db.TransactionManager.StartTransaction()) {
                        var counts = SiteRasterSources.CountSiteRasterSources(tr, db);
                        leafSiteRasterCount = counts.LeafSiteRaster;
                        geoMapCount = counts.GeoMap;
                        tr.Commit();
                        return counts.Total;
                    }
                }
            } catch {
            }
            return 0;
        }

        /// <summary>Tiny immutable holder for a button row on a step's command list.</summary>
        protected readonly struct CommandEntry
        {
            /// <summary>
            /// Text shown on the card's button.
            /// </summary>
            public string Label { get; }
            /// <summary>
            /// Description shown under the button.
            /// </summary>
            public string Sub { get; }
            /// <summary>
            /// Passed to RunCommand when the card is clicked.
            /// </summary>
            public string Command { get; }
            public CommandEntry(string label, string sub, string command) { Label = label; Sub = sub; Command = command; }
        }

        /// <summary>
        /// Shows the processing dialog on its own STA thread while palette work runs on the UI thread.
        /// </summary>
        private sealed class PaletteProcessingSession : IDisposable
        {
            /// <summary>
            /// The session's fields are shared between the UI thread and the dialog thread.
            /// </summary>
            private readonly string _title;
            private readonly object _messageLock = new object();
            private Thread _thread;
            /// <summary>
            /// Assigned on the dialog thread once the form exists; read from the UI thread by
            /// Report and Close.
            /// </summary>
            private PaletteProcessingDialog _dialog;
            /// <summary>
            /// Guarded by _messageLock so that a dialog created after several Report calls starts
            /// with the newest text.
            /// </summary>
            private string _latestMessage;
            /// <summary>
            /// Exchanged atomically so that Start launches the thread at most once.
            /// </summary>
            private int _started;
            /// <summary>
            /// Volatile because Close, FormClosed and failures on either thread set it, and both
            /// threads read it.
            /// </summary>
            private volatile bool _disposed;

            public PaletteProcessingSession(string title, string message)
            {
                _title = title;
                _latestMessage = NormalizeMessage(message);
            }

            public bool IsDisposed => _disposed;

            /// <summary>
            /// Does nothing after disposal or on a second call.
            /// </summary>
            public void Start()
            {
                if (_disposed) return;
                if (Interlocked.Exchange(ref _started, 1) != 0) return;

                _thread = new Thread(RunDialogThread) {
                    IsBackground = true,
                    Name = "PVcase palette processing dialog"
                };
                // WinForms needs an STA thread for its message loop. Marking the thread as
                // background stops it from keeping the process alive.
                _thread.SetApartmentState(ApartmentState.STA);
                _thread.Start();
            }

            /// <summary>
            /// The message is stored before the dialog check, so a dialog not yet created still
            /// opens with it. BeginInvoke hands the update to the dialog's thread, and any failure,
            /// such as a missing handle, is discarded.
            /// </summary>
            public void Report(string message)
            {
                var displayMessage = NormalizeMessage(message);
                lock (_messageLock) {
                    _latestMessage = displayMessage;
                }
                var dialog = _dialog;
                if (dialog == null || dialog.IsDisposed) return;
                try {
                    dialog.BeginInvoke(new Action(() => dialog.SetMessage(displayMessage)));
                } catch {
                }
                AutoCadUiPump.Pump();
            }

            /// <summary>
            /// The disposed flag is set first, so a dialog thread that has not yet shown its form
            /// either skips it or closes it on Shown.
            /// </summary>
            public void Close()
            {
                _disposed = true;
                var dialog = _dialog;
                if (dialog == null || dialog.IsDisposed) return;
                try {
                    dialog.BeginInvoke(new Action(dialog.Close));
                } catch {
                }
            }

            public void Dispose()
            {
                Close();
            }

            /// <summary>
            /// Checks _disposed before and after building the form, then runs a message loop on
            /// this thread until FormClosed ends it. Any exception just marks the session disposed.
            /// </summary>
            private void RunDialogThread()
            {
                try {
                    if (_disposed) return;
                    using (var dialog = new PaletteProcessingDialog(_title, LatestMessage())) {
                        if (_disposed) return;
                        _dialog = dialog;
                        // A Close that arrived before the window handle existed could not reach the
                        // dialog, so it is honoured once the dialog is shown.
                        dialog.Shown += (s, e) => {
                            if (_disposed) dialog.Close();
                        };
                        dialog.FormClosed += (s, e) => {
                            _disposed = true;
                            System.Windows.Forms.Application.ExitThread();
                        };
                        System.Windows.Forms.Application.Run(dialog);
                    }
                } catch {
                    _disposed = true;
                }
            }

            private string LatestMessage()
            {
                lock (_messageLock) return _latestMessage;
            }

            /// <summary>
            /// Blank text becomes "Processing…".
            /// </summary>
            private static string NormalizeMessage(string message)
                => string.IsNullOrWhiteSpace(message) ? "Processing..." : message;
        }

        /// <summary>
        /// A simple indeterminate processing window with elapsed time for palette actions.
        /// </summary>
        private sealed class PaletteProcessingDialog : Form
        {
            /// <summary>
            /// The form has no control box, is fixed-size and topmost, and can be closed only
            /// through the session.
            /// </summary>
            private readonly Label _messageLabel;
            private readonly Label _detailLabel;
            private readonly Timer _elapsedTimer;
            private readonly DateTime _startedUtc = DateTime.UtcNow;

            public PaletteProcessingDialog(string title, string message)
            {
                Text = string.IsNullOrWhiteSpace(title) ? "Processing" : title;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                StartPosition = FormStartPosition.CenterScreen;
                ShowInTaskbar = false;
                TopMost = true;
                MinimizeBox = false;
                MaximizeBox = false;
                ControlBox = false;
                Width = 392;
                Height = 152;
                BackColor = PaletteTheme.Surface;

                var spinner = new SpinnerControl {
                    Location = new System.Drawing.Point(16, 18),
                    Size = new System.Drawing.Size(34, 34)
                };
                _messageLabel = new Label {
                    Text = string.IsNullOrWhiteSpace(message) ? "Processing..." : message,
                    Font = PaletteTheme.SectionHeader,
                    ForeColor = TextPrimary,
                    Location = new System.Drawing.Point(58, 16),
                    Size = new System.Drawing.Size(312, 38)
                };
                // A marquee bar, since the work reports text rather than a fraction complete.
                var progress = new ProgressBar {
                    Style = ProgressBarStyle.Marquee,
                    MarqueeAnimationSpeed = 18,
                    Location = new System.Drawing.Point(16, 68),
                    Size = new System.Drawing.Size(354, 16)
                };
                _detailLabel = new Label {
                    Text = "Starting...",
                    Font = PaletteTheme.Helper,
                    ForeColor = TextSecondary,
                    Location = new System.Drawing.Point(16, 94),
                    Size = new System.Drawing.Size(354, 24)
                };

                Controls.Add(spinner);
                Controls.Add(_messageLabel);
                Controls.Add(progress);
                Controls.Add(_detailLabel);

                // Created on the dialog thread, so its ticks run there; it refreshes the elapsed
                // text every 500 ms.
                _elapsedTimer = new Timer { Interval = 500 };
                _elapsedTimer.Tick += (s, e) => UpdateElapsedText();
                _elapsedTimer.Start();
            }

            public void SetMessage(string message)
            {
                _messageLabel.Text = string.IsNullOrWhiteSpace(message) ? "Processing..." : message;
                UpdateElapsedText();
            }

            /// <summary>
            /// Stops the elapsed timer so no tick touches labels after the form closes.
            /// </summary>
            protected override void OnFormClosed(FormClosedEventArgs e)
            {
                try {
                    _elapsedTimer.Stop();
                    _elapsedTimer.Dispose();
                } catch {
                }
                base.OnFormClosed(e);
            }

            /// <summary>
            /// Under one second the text reads "Starting…". At 75 seconds it reads "Still working…
            /// 01:15 elapsed".
            /// </summary>
            private void UpdateElapsedText()
            {
                var elapsed = DateTime.UtcNow - _startedUtc;
                _detailLabel.Text = elapsed.TotalSeconds < 1
                    ? "Starting..."
                    : $"Still working... {elapsed:mm\\:ss} elapsed";
            }
        }

        /// <summary>Rotating brand-blue spokes shown in the processing dialog.</summary>
        private sealed class SpinnerControl : Control
        {
            /// <summary>
            /// _frame cycles through 0 to 11, one step every 80 ms, so the highlight completes a
            /// cycle in about 960 ms.
            /// </summary>
            private readonly Timer _timer;
            private int _frame;

            public SpinnerControl()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = PaletteTheme.Surface;

                _timer = new Timer { Interval = 80 };
                _timer.Tick += (s, e) => {
                    _frame = (_frame + 1) % 12;
                    Invalidate();
                };
                _timer.Start();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                var cx = ClientSize.Width / 2f;
                var cy = ClientSize.Height / 2f;
                // For the 34 by 34 control the radius is about 11.6, and each spoke runs from 45%
                // to 100% of it.
                var radius = Math.Min(ClientSize.Width, ClientSize.Height) * 0.34f;
                const int spokes = 12;

                for (int i = 0; i < spokes; i++) {
                    // Alpha ranges from 45 to 255. At frame 0, spoke 0 gets 45 and spoke 11 gets
                    // 255. The brightest spoke is the one where (i + frame) % 12 is 11, so it
                    // steps from index 11 down toward 0 as frames advance.
                    var alpha = 45 + (int)(210d * ((i + _frame) % spokes) / (spokes - 1));
                    var angle = Math.PI * 2d * i / spokes;
                    var x1 = cx + (float)Math.Cos(angle) * radius * 0.45f;
                    var y1 = cy + (float)Math.Sin(angle) * radius * 0.45f;
                    var x2 = cx + (float)Math.Cos(angle) * radius;
                    var y2 = cy + (float)Math.Sin(angle) * radius;

                    // A pen is created and disposed for each spoke because the alpha differs from
                    // spoke to spoke.
                    using (var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(alpha, BrandBlue), 3f)) {
                        pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                        pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                        e.Graphics.DrawLine(pen, x1, y1, x2, y2);
                    }
                }
            }

            /// <summary>
            /// Stops the animation timer on disposal so it no longer invalidates the control.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing) {
                    try {
                        _timer.Stop();
                        _timer.Dispose();
                    } catch {
                    }
                }
                base.Dispose(disposing);
            }
        }
    }
}
