/*
 * Builds a WinForms step panel for an AutoCAD palette wizard, with a header, buttons that send
 * commands to the active document, optional subclass rows and a status footer. Activate subscribes
 * to the active document's command ended, cancelled and failed events, plus Deep-Search solve
 * completions when a Solve command is watched. Each matching event queues a status refresh that
 * runs at once and again after 300 and 1200 ms. RefreshStatus counts entities on a gate layer and
 * sets the flag that CanAdvance exposes to the controller. Static helpers count model-space
 * entities by layer inside a document lock and a transaction, and return zero or empty maps when
 * no document is open or the traversal throws. RunPaletteProcessing runs long work on the UI
 * thread after a short delay while a progress dialog animates on its own STA thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.Geometry;
using ObteVio.Pvcase;

namespace ObteVio.Palette.Steps.PvcaseParity
{
    /// <summary>
    /// Shared layout for the PVcase-parity step panels. Each concrete
    /// step supplies its description, a list of action buttons (label
    /// + AutoCAD command to fire), and an optional layer-count gate.
    /// The base renders a column of bordered buttons followed by a status
    /// footer.
    /// </summary>
    public abstract class PvcaseParityStepBase : UserControl, IStepPanel
    {
        /// <summary>
        /// Theme colours are read once per type; the spinner in the processing dialog also draws
        /// its spokes in BrandBlue.
        /// </summary>
        protected static readonly Color BrandBlue = PaletteTheme.Primary;
        protected static readonly Color TextSecondary = PaletteTheme.TextSecondary;
        protected static readonly Color TextPrimary = PaletteTheme.TextPrimary;

        /// <summary>
        /// BuildLayout reads the abstract members from the base constructor, before any derived
        /// constructor body runs, so overrides must return their values without relying on instance
        /// fields those constructors set.
        /// </summary>
        protected abstract int StepIndex { get; }
        protected abstract string Title { get; }
        protected abstract string Description { get; }
        /// <summary>
        /// Read once, during construction. Each entry becomes one bordered row in array order, and
        /// the first row built on the panel gets primary styling.
        /// </summary>
        protected abstract CommandEntry[] Commands { get; }

        /// <summary>
        /// Layer that must accumulate at least <see cref="GateMinCount"/>
        /// entities before Next becomes available. Null disables the gate
        /// (Next is always enabled).
        /// </summary>
        protected virtual string? GateLayer => null;
        /// <summary>
        /// With the default of 1, one entity on GateLayer is enough. A value of 0 or less makes n
        /// &gt;= GateMinCount true even for an empty layer or a failed count, because counts are
        /// never negative.
        /// </summary>
        protected virtual int GateMinCount => 1;
        /// <summary>
        /// Global command names that should refresh this step after the user
        /// runs an AutoCAD command elsewhere. Empty means all commands.
        /// </summary>
        protected virtual string[] WatchedCommands => Array.Empty<string>();
        /// <summary>
        /// Fixed pixel height of the status footer panel. Steps whose status text runs to more
        /// lines override it to make room.
        /// </summary>
        protected virtual int StatusBoxHeight => 116;
        protected virtual bool AutoRunEnabled => false;

        /// <summary>
        /// Builds the footer text for a step that holds back an automatic command. For example,
        /// label "Arrays" and command "AddPVArray" give "Arrays: auto-run paused; click AddPVArray
        /// when ready."
        /// </summary>
        protected static string AutoRunPausedStatus(string label, string command)
        {
            return label + ": auto-run paused; click " + command + " when ready.";
        }

        // --- IStepPanel implementation ---
        public string StepName => Title;
        /// <summary>
        /// Decimal string of StepIndex, e.g. 3 gives "3".
        /// </summary>
        public string StepNumber => StepIndex.ToString();
        public UserControl Control => this;
        /// <summary>
        /// SetGateStatus only ever writes Completed or NotStarted here, following the gate flag.
        /// </summary>
        public StepStatus Status { get; set; } = StepStatus.NotStarted;
        /// <summary>
        /// Mirrors the last value given to SetGateStatus. It starts false, so even a non-gating
        /// step reports it cannot advance until the first refresh has run.
        /// </summary>
        public bool CanAdvance => _gateSatisfied;

        /// <summary>
        /// The base places no drawing prerequisite on any step.
        /// </summary>
        public bool HasDrawingPrerequisites() => true;

        /// <summary>
        /// Called when the step is shown. A repeated call keeps the existing subscription, and the
        /// immediate refresh makes the footer and gate match the current drawing.
        /// </summary>
        public void Activate()
        {
            // With no document open nothing is subscribed, but the refresh still runs and the
            // layer counts come back as 0.
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc != null) SubscribeCommandEnded(doc);
            SafeRefreshStatus();
        }

        /// <summary>
        /// Handlers are removed from whichever document is active now. The stored handler is
        /// cleared only when such a document exists.
        /// </summary>
        public void Deactivate()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc != null) UnsubscribeCommandEnded(doc);
        }

        // ===== Layout =====

        protected PvcaseParityStepBase()
        {
            BackColor = PaletteTheme.Surface;
            Dock = DockStyle.Fill;
            // Every row is created here, so the abstract members and AddCustomControls must
            // already be usable at this point.
            BuildLayout();
            PaletteTheme.Apply(this);
        }

        private void BuildLayout()
        {
            // Single full-width column. Rows stack in the order they are added: header,
            // description, command rows, custom rows, status footer. AutoScroll lets a tall step
            // scroll inside the palette.
            var flow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                ColumnCount = 1,
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100) },
                Margin = Padding.Empty,
                Padding = new Padding(12, 8, 12, 8)
            };

            // Step header
            flow.Controls.Add(new Label
            {
                Text = $"Step {StepIndex} - {Title}",
                Font = PaletteTheme.Badge,
                ForeColor = TextPrimary,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 4)
            });
            // The larger bottom margin separates the description from the first command row.
            flow.Controls.Add(new Label
            {
                Text = Description,
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 10)
            });

            // PVcase command buttons
            foreach (var c in Commands)
                flow.Controls.Add(BuildCommandButton(c));

            // Subclasses insert extra rows between the command buttons and the footer. The base
            // version adds nothing, and any action row built here follows the same
            // primary/secondary styling order.
            AddCustomControls(flow);

            // Status footer
            var box = new Panel
            {
                Margin = new Padding(0, 12, 0, 6),
                Dock = DockStyle.Top,
                Height = StatusBoxHeight,
                BackColor = PaletteTheme.SurfaceSubtle,
                Padding = new Padding(10, 8, 10, 8)
            };
            // The footer uses absolute positions inside a fixed-height panel: the caption at the
            // top and the value label 20 px below it.
            box.Controls.Add(new Label
            {
                Text = "Status",
                Font = PaletteTheme.SectionHeader,
                ForeColor = TextSecondary,
                Location = new Point(10, 8),
                AutoSize = true
            });
            // This is the only label SetStatusMessage writes to. It shows "-" until the first
            // refresh, and SetStatusMessage skips it while it is still null.
            _statusValueLabel = new Label
            {
                Text = "-",
                Font = PaletteTheme.Helper,
                ForeColor = TextPrimary,
                Location = new Point(10, 28),
                AutoSize = true
            };
            box.Controls.Add(_statusValueLabel);
            flow.Controls.Add(box);

            Controls.Add(flow);
            // Only direct Label children of the column are passed, meaning the header and the
            // description. Button rows fit their own contents in BuildActionButton.
            PaletteTheme.FitWidth(flow, flow.Controls.OfType<Label>());
        }

        protected virtual void AddCustomControls(TableLayoutPanel flow) { }

        /// <summary>
        /// The click handler shows an interim message and then sends the command. The footer
        /// updates again only when the document's command events trigger a refresh, so the
        /// "Running..." text stays until then.
        /// </summary>
        protected Control BuildCommandButton(CommandEntry cmd)
        {
            return BuildActionButton(cmd.Label, cmd.Sub, (_, _) =>
            {
                SetStatusMessage($"Running {cmd.Command}... complete any AutoCAD command-line prompts, then this status will refresh.");
                RunCommand(cmd.Command);
            });
        }

        /// <summary>
        /// Bordered row holding a command button and a helper label;
        /// clicking anywhere on the row invokes the action.
        /// </summary>
        protected Control BuildActionButton(string label, string sub, EventHandler invoke)
        {
            // Each row sizes itself to its button and helper label, with 6 px between rows. The
            // hand cursor marks the whole row as clickable.
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100) },
                Padding = new Padding(12, 8, 12, 8),
                Margin = new Padding(0, 0, 0, 6),
                BackColor = PaletteTheme.Surface,
                Cursor = Cursors.Hand
            };
            // Draws a one-pixel border on every repaint. Width - 1 and Height - 1 keep the right
            // and bottom edges inside the client area, because DrawRectangle's outline covers
            // width + 1 pixels.
            panel.Paint += (_, e) =>
            {
                using var pen = new Pen(PaletteTheme.Border);
                e.Graphics.DrawRectangle(pen, 0, 0, panel.Width - 1, panel.Height - 1);
            };

            // TabStop is false, so keyboard focus does not land on row buttons. MinimumSize keeps
            // the button at least 28 px tall.
            var primary = new Button
            {
                Dock = DockStyle.Top,
                TabStop = false,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4),
                MinimumSize = new Size(0, 28),
                Text = label,
                Font = PaletteTheme.SectionHeader,
                ForeColor = BrandBlue,
                Location = new Point(12, 8),
                AutoSize = true
            };

            var secondary = new Label
            {
                Dock = DockStyle.Top,
                Text = sub,
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                Location = new Point(12, 28),
                AutoSize = true
            };

            // The flag belongs to the panel instance. The first row built, normally Commands[0],
            // gets primary styling and every later row, including custom ones, gets secondary.
            // With an empty Commands array, the first custom action row becomes primary.
            if (!_primaryActionAdded)
            {
                PaletteTheme.StylePrimary(primary);
                _primaryActionAdded = true;
            }
            else
            {
                PaletteTheme.StyleSecondary(primary);
            }

            panel.Controls.Add(primary);
            panel.Controls.Add(secondary);
            PaletteTheme.FitWidth(panel, primary, secondary);
            // The same handler is attached to the row, button and label, so a click anywhere on
            // the row, including its padding, fires the action once.
            panel.Click += invoke;
            primary.Click += invoke;
            secondary.Click += invoke;

            return panel;
        }

        /// <summary>
        /// Sends an AutoCAD command to the active document, prefixed with
        /// two ESC characters and terminated with a newline.
        /// </summary>
        protected static void RunCommand(string commandName)
        {
            // With no active document the call does nothing, and the interim "Running..." message
            // stays in the footer.
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // ESC-ESC cancels any in-flight command, then run the target.
            doc.SendStringToExecute("\x1B\x1B" + commandName + "\n", true, false, false);
        }

        /// <summary>
        /// Non-null exactly while subscribed. It makes SubscribeCommandEnded idempotent and lets
        /// Unsubscribe remove the same delegate instance; a newly created lambda would not match.
        /// </summary>
        private CommandEventHandler? _commandEndedHandler;

        private void SubscribeCommandEnded(Document doc)
        {
            if (_commandEndedHandler != null) return;
            // One delegate handles ended, cancelled and failed events, so the step also re-counts
            // after the user aborts a command. Matching on GlobalCommandName ignores case:
            // watching "Solve" matches "SOLVE" but not "SOLVEAUTO".
            _commandEndedHandler = (_, e) =>
            {
                // An empty watch list means every command triggers a refresh.
                bool watched = WatchedCommands.Length == 0;
                foreach (var name in WatchedCommands)
                {
                    if (string.Equals(e.GlobalCommandName, name, StringComparison.OrdinalIgnoreCase))
                    {
                        watched = true;
                        break;
                    }
                }
                if (!watched) return;
                // Defer one layout-tick so the user-driven AddPVArray / Markup
                // / etc lands in the database before we re-count.
                QueueRefreshStatus();
            };
            doc.CommandEnded += _commandEndedHandler;
            doc.CommandCancelled += _commandEndedHandler;
            doc.CommandFailed += _commandEndedHandler;
            // The solve handler is added only together with the command handler, and only when
            // Solve or SolveAuto is watched. The event is reached through the type, so the panel
            // stays referenced by it until Unsubscribe removes the handler.
            if (_solveCompletedHandler == null && WatchesSolveCompletion())
            {
                _solveCompletedHandler = (_, _) => QueueRefreshStatus();
                DeepSearchPoller.SolveCompleted += _solveCompletedHandler;
            }
        }

        private void UnsubscribeCommandEnded(Document doc)
        {
            // The command and solve handlers are created together, so an early return here also
            // leaves no solve handler behind.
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
        /// Set only while subscribed and only for steps that watch a Solve command; cleared
        /// together with the command handler.
        /// </summary>
        private EventHandler<DeepSearchPoller.SolveCompletedEventArgs>? _solveCompletedHandler;

        /// <summary>True when a Solve command is watched, so Deep-Search solve completions also refresh the status.</summary>
        private bool WatchesSolveCompletion()
        {
            foreach (var name in WatchedCommands)
            {
                // Comparison ignores case, so "solveauto" in WatchedCommands also enables
                // solve-completion refreshes.
                if (string.Equals(name, "Solve", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, "SolveAuto", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        // ===== Status / gate =====

        protected virtual void RefreshStatus()
        {
            // Without a gate layer the gate counts as satisfied at once, so the controller enables
            // Next after the first refresh.
            if (GateLayer == null) { SetGateStatus(true, "Ready - click a command above to begin. (Non-gating step; Next is always enabled.)"); return; }
            // Any failure inside the count yields 0, so a broken drawing read shows an unsatisfied
            // gate instead of throwing.
            int n = CountEntitiesOnLayer(GateLayer);
            bool ok = n >= GateMinCount;
            // Example with GateMinCount 1 and 3 entities on layer PV: "Layer PV: 3 entities - gate
            // satisfied (3 ≥ 1)." With 0 entities it reads "need ≥1 to advance".
            string msg = ok
                ? $"Layer {GateLayer}: {n} entities - gate satisfied ({n} ≥ {GateMinCount})."
                : $"Layer {GateLayer}: {n} entities - need ≥{GateMinCount} to advance.";
            SetGateStatus(ok, msg);
        }

        /// <summary>
        /// Exceptions from a subclass RefreshStatus become footer text and a command-line message
        /// instead of escaping into AutoCAD's event dispatch. The gate keeps its previous value in
        /// that case.
        /// </summary>
        protected void SafeRefreshStatus()
        {
            try
            {
                RefreshStatus();
            }
            catch (Exception ex)
            {
                ReportStatusException("Status refresh", ex);
            }
        }

        /// <summary>
        /// The one place the gate flag changes. It always notifies the controller, so navigation
        /// re-reads CanAdvance after every refresh.
        /// </summary>
        protected void SetGateStatus(bool gateSatisfied, string message)
        {
            _gateSatisfied = gateSatisfied;
            Status = gateSatisfied ? StepStatus.Completed : StepStatus.NotStarted;
            SetStatusMessage(message, notifyController: true);
        }

        /// <summary>
        /// By default the controller is not notified, so interim messages such as "Running..." or
        /// error text do not re-evaluate navigation.
        /// </summary>
        protected void SetStatusMessage(string message, bool notifyController = false)
        {
            if (_statusValueLabel != null)
                _statusValueLabel.Text = message;

            if (notifyController)
            {
                // The controller instance may throw while the palette is still being built;
                // ignoring that lets early refreshes complete.
                try { PaletteController.Instance.NotifyStepStateChanged(); }
                catch { /* palette still initializing */ }
            }
        }

        /// <summary>
        /// True from session creation until the work finishes and clears the field, or until the
        /// dialog closes itself and marks the session disposed.
        /// </summary>
        protected bool IsPaletteProcessing => _processingSession != null && !_processingSession.IsDisposed;

        /// <summary>
        /// Adapter for work that reports no progress; its progress callback is simply ignored.
        /// </summary>
        protected void RunPaletteProcessing(string title, string message, Func<string> work, Action<string>? completed)
        {
            if (work == null) return;
            RunPaletteProcessing(title, message, _ => work(), completed);
        }

        /// <summary>
        /// Allows at most one run per panel: returns silently while a session is active or after
        /// disposal. The work itself runs on the UI thread inside a timer tick; only the dialog has
        /// its own thread.
        /// </summary>
        protected void RunPaletteProcessing(string title, string message, Func<Action<string>, string> work, Action<string>? completed)
        {
            if (work == null || IsDisposed || IsPaletteProcessing) return;

            var session = new PaletteProcessingSession(title, message);
            _processingSession = session;

            // Records whether this call opened the shared progress display, so only the call that
            // opened it closes it.
            bool ownsProgress = BeginPaletteProgress(title, message);
            session.Start();

            // A WinForms timer ticks on the UI thread. The 250 ms delay gives the dialog thread
            // time to show its window before the UI thread is busy with the work.
            var timer = new System.Windows.Forms.Timer { Interval = PaletteProcessingStartDelayMs };
            timer.Tick += (_, _) =>
            {
                // Stopping and disposing on the first tick makes the timer one-shot.
                timer.Stop();
                timer.Dispose();

                string resultMessage = "";
                try
                {
                    ReportPaletteProgress(session, message);
                    // The callback passed to the work updates both the dialog and the shared
                    // progress display. A null result becomes "", and a thrown exception also
                    // leaves "", so completed is still called.
                    resultMessage = work(msg => ReportPaletteProgress(session, msg)) ?? "";
                }
                catch
                {
                    resultMessage = "";
                }
                finally
                {
                    // Cleanup runs before completed, so the completion callback already sees
                    // IsPaletteProcessing as false and may start another run.
                    session.Dispose();
                    EndPaletteProgress(ownsProgress);
                    // Clears the field only if it still points to this session, so a newer session
                    // is never wiped.
                    if (ReferenceEquals(_processingSession, session))
                        _processingSession = null;
                }

                try
                {
                    // An exception thrown by the completion callback is shown in the footer and
                    // echoed on the command line.
                    completed?.Invoke(resultMessage);
                }
                catch (Exception ex)
                {
                    ReportStatusException("Palette processing completion", ex);
                }
            };
            timer.Start();
        }

        private static bool BeginPaletteProgress(string title, string message)
        {
            // When a progress display is already open, for example from an outer operation, this
            // call only updates its message and does not take ownership.
            bool ownsProgress = !ProgressHelper.IsActive;
            if (ownsProgress)
            {
                // Blank title or message fall back to defaults, and both are trimmed. Failures to
                // show progress are ignored.
                try { ProgressHelper.ShowDeterminate(string.IsNullOrWhiteSpace(title) ? "PVcase workflow" : title.Trim(), string.IsNullOrWhiteSpace(message) ? "Processing..." : message.Trim()); }
                catch { /* progress is best-effort */ }
            }
            else
            {
                UpdatePaletteProgress(message);
            }

            // Pumps pending UI messages so the progress display can paint before the work starts.
            AutoCadUiPump.Pump();
            return ownsProgress;
        }

        /// <summary>
        /// Session may be null; the shared progress display is still updated.
        /// </summary>
        private static void ReportPaletteProgress(PaletteProcessingSession session, string message)
        {
            session?.Report(message);
            UpdatePaletteProgress(message);
        }

        /// <summary>
        /// A blank message becomes "Processing..."; errors from the progress helper are ignored.
        /// </summary>
        private static void UpdatePaletteProgress(string message)
        {
            try { ProgressHelper.Update(string.IsNullOrWhiteSpace(message) ? "Processing..." : message); } catch { }
            AutoCadUiPump.Pump();
        }

        private static void EndPaletteProgress(bool ownsProgress)
        {
            if (!ownsProgress) return;
            try { ProgressHelper.Close(); } catch { }
        }

        /// <summary>
        /// Event handlers call this. BeginInvoke posts the refresh to the message loop so it runs
        /// after the current event dispatch returns; without a window handle it runs inline. Each
        /// queued refresh runs once now and again after 300 and 1200 ms to catch database changes
        /// that land later.
        /// </summary>
        private void QueueRefreshStatus()
        {
            if (IsDisposed) return;
            Action refresh = () =>
            {
                if (IsDisposed) return;
                SafeRefreshStatus();
                ScheduleRefreshStatus(300);
                ScheduleRefreshStatus(1200);
            };

            if (IsHandleCreated)
                BeginInvoke(refresh);
            else
                refresh();
        }

        /// <summary>
        /// One-shot UI timer. Math.Max(1, delayMs) is needed because a WinForms Timer interval must
        /// be greater than zero.
        /// </summary>
        private void ScheduleRefreshStatus(int delayMs)
        {
            if (IsDisposed) return;
            var timer = new System.Windows.Forms.Timer { Interval = Math.Max(1, delayMs) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                timer.Dispose();
                // The disposal check is repeated here because the panel may be disposed while the
                // timer is pending.
                if (!IsDisposed) SafeRefreshStatus();
            };
            timer.Start();
        }

        /// <summary>
        /// Example: context "Status refresh" and an InvalidOperationException "No layer" give
        /// "Status refresh unavailable: InvalidOperationException - No layer". The text goes to the
        /// footer without notifying the controller and is echoed on the command line with a "PVcase
        /// palette" prefix.
        /// </summary>
        private void ReportStatusException(string context, Exception ex)
        {
            Exception? actual = UnwrapException(ex);
            string detail = actual == null || string.IsNullOrWhiteSpace(actual.Message)
                ? "unknown error"
                : actual.Message;
            string message = $"{context} unavailable: {actual?.GetType().Name ?? "Exception"} - {detail}";
            SetStatusMessage(message);
            try { Application.DocumentManager.MdiActiveDocument?.Editor?.WriteMessage($"\nPVcase palette {message}"); }
            catch { /* diagnostics only */ }
        }

        /// <summary>
        /// Repeatedly unwraps reflection wrappers that have an inner exception and aggregates that
        /// hold exactly one inner exception. For example, a TargetInvocationException around an
        /// AggregateException holding one ArgumentException yields the ArgumentException; an
        /// aggregate with two inners is returned as is.
        /// </summary>
        private static Exception? UnwrapException(Exception? ex)
        {
            while (ex != null)
            {
                if (ex is TargetInvocationException { InnerException: { } inner })
                {
                    ex = inner;
                    continue;
                }
                if (ex is AggregateException { InnerExceptions.Count: 1 } aggregate)
                {
                    ex = aggregate.InnerExceptions[0];
                    continue;
                }
                break;
            }
            return ex;
        }

        /// <summary>Counts model-space entities on the named AutoCAD layer in the active document.</summary>
        protected static int CountEntitiesOnLayer(string layer)
        {
            // A blank layer name returns 0 without opening the drawing.
            if (string.IsNullOrWhiteSpace(layer)) return 0;
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return 0;
            var db = doc.Database;
            int count = 0;
            try
            {
                // An exception during locking or traversal is discarded, and whatever count was
                // reached before it is returned.
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // LayerMatches also counts xref-qualified names: for "PV-ARRAY", both
                    // "SITE|PV-ARRAY" and "SITE$0$PV-ARRAY" count.
                    CivilDrawingTraversal.ForEachModelSpaceEntity(tr, db, (ent, m) =>
                    {
                        if (ent != null && LayerMatches(ent.Layer, layer)) count++;
                    });
                    tr.Commit();
                }
            }
            catch { /* swallow - status check is non-critical */ }
            return count;
        }

        /// <summary>
        /// The result holds one zero-initialised entry per requested layer, and each entity
        /// increments at most one of them. Empty or all-blank input returns an empty map without
        /// touching the drawing.
        /// </summary>
        protected static IDictionary<string, int> CountEntitiesOnLayers(IEnumerable<string> layers)
        {
            var counts = CreateLayerCountMap(layers);
            if (counts.Count == 0) return counts;

            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return counts;
            var db = doc.Database;
            try
            {
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    CivilDrawingTraversal.ForEachModelSpaceEntity(tr, db, (ent, m) =>
                    {
                        if (ent == null) return;
                        IncrementMatchingNamedLayer(counts, ent.Layer);
                    });
                    tr.Commit();
                }
            }
            catch { /* swallow - status check is non-critical */ }
            return counts;
        }

        /// <summary>
        /// Missing layers read as 0. Lookup ignores case when the map came from
        /// CreateLayerCountMap.
        /// </summary>
        protected static int LayerCount(IDictionary<string, int>? counts, string layer)
        {
            if (counts == null || string.IsNullOrWhiteSpace(layer)) return 0;
            return counts.TryGetValue(layer, out int count) ? count : 0;
        }

        /// <summary>
        /// Same as CountEntitiesOnLayers, but only entities that pass IsPolylineFamily are counted.
        /// </summary>
        protected static IDictionary<string, int> CountPolylineEntitiesOnLayers(IEnumerable<string> layers)
        {
            var counts = CreateLayerCountMap(layers);
            if (counts.Count == 0) return counts;

            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return counts;
            var db = doc.Database;
            try
            {
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    CivilDrawingTraversal.ForEachModelSpaceEntity(tr, db, (ent, m) =>
                    {
                        if (ent == null || !IsPolylineFamily(ent)) return;
                        IncrementMatchingNamedLayer(counts, ent.Layer);
                    });
                    tr.Commit();
                }
            }
            catch { /* swallow - status check is non-critical */ }
            return counts;
        }

        /// <summary>
        /// Skips null and blank names and removes duplicates ignoring case, keeping the first
        /// spelling. For example, {"PV", "pv", " "} gives {"PV": 0}.
        /// </summary>
        protected static Dictionary<string, int> CreateLayerCountMap(IEnumerable<string> layers)
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (layers == null) return counts;
            foreach (var layer in layers)
            {
                if (string.IsNullOrWhiteSpace(layer)) continue;
                if (!counts.ContainsKey(layer)) counts.Add(layer, 0);
            }
            return counts;
        }

        /// <summary>
        /// Unlike the named-layer counters, keys here are the actual layer names seen, xref
        /// prefixes included. Only layers with at least one matching polyline appear, and a null
        /// layer name is tested and stored as "".
        /// </summary>
        protected static IDictionary<string, int> CountPolylineEntitiesByLayerPredicate(Func<string, bool> layerPredicate)
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (layerPredicate == null) return counts;

            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return counts;
            var db = doc.Database;
            try
            {
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    CivilDrawingTraversal.ForEachModelSpaceEntity(tr, db, (ent, m) =>
                    {
                        if (ent == null || !IsPolylineFamily(ent)) return;
                        string layer = ent.Layer ?? "";
                        if (!layerPredicate(layer)) return;
                        if (counts.ContainsKey(layer)) counts[layer]++;
                        else counts[layer] = 1;
                    });
                    tr.Commit();
                }
            }
            catch { /* swallow - status check is non-critical */ }
            return counts;
        }

        /// <summary>
        /// Same shape as the polyline predicate counter, but it counts entities that
        /// CivilDrawingTraversal.IsLinearCivilEntity accepts.
        /// </summary>
        protected static IDictionary<string, int> CountLinearEntitiesByLayerPredicate(Func<string, bool> layerPredicate)
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (layerPredicate == null) return counts;

            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return counts;
            var db = doc.Database;
            try
            {
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    CivilDrawingTraversal.ForEachModelSpaceEntity(tr, db, (ent, m) =>
                    {
                        if (ent == null || !CivilDrawingTraversal.IsLinearCivilEntity(ent)) return;
                        string layer = ent.Layer ?? "";
                        if (!layerPredicate(layer)) return;
                        if (counts.ContainsKey(layer)) counts[layer]++;
                        else counts[layer] = 1;
                    });
                    tr.Commit();
                }
            }
            catch { /* swallow - status check is non-critical */ }
            return counts;
        }

        /// <summary>
        /// Predicate counter over every non-null entity type.
        /// </summary>
        protected static IDictionary<string, int> CountEntitiesByLayerPredicate(Func<string, bool> layerPredicate)
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (layerPredicate == null) return counts;

            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return counts;
            var db = doc.Database;
            try
            {
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    CivilDrawingTraversal.ForEachModelSpaceEntity(tr, db, (ent, m) =>
                    {
                        if (ent == null) return;
                        string layer = ent.Layer ?? "";
                        if (!layerPredicate(layer)) return;
                        if (counts.ContainsKey(layer)) counts[layer]++;
                        else counts[layer] = 1;
                    });
                    tr.Commit();
                }
            }
            catch { /* swallow - status check is non-critical */ }
            return counts;
        }

        /// <summary>
        /// Accepts lightweight, 2D and 3D polylines; other curves such as lines or arcs are
        /// excluded.
        /// </summary>
        protected static bool IsPolylineFamily(Entity ent)
        {
            return ent is Polyline or Polyline2d or Polyline3d;
        }

        /// <summary>
        /// Returns true only when the traversal finishes. An exception from the visitor aborts the
        /// traversal and returns false. Entities come from an open transaction, so the visitor
        /// should read what it needs during the call.
        /// </summary>
        protected static bool VisitModelSpaceEntities(Action<Entity> visitor)
        {
            if (visitor == null) return false;
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return false;
            var db = doc.Database;
            try
            {
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    CivilDrawingTraversal.ForEachModelSpaceEntity(tr, db, (ent, m) =>
                    {
                        if (ent != null) visitor(ent);
                    });
                    tr.Commit();
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Tries three matches in order: the exact key, then the leaf name after an xref prefix,
        /// then the first key LayerMatches accepts. Each entity increments at most one key. For
        /// example, "SITE|PV" with keys {"PV"} is counted in the second stage.
        /// </summary>
        protected static void IncrementMatchingNamedLayer(IDictionary<string, int>? counts, string actualLayer)
        {
            if (counts == null || string.IsNullOrWhiteSpace(actualLayer)) return;
            if (counts.ContainsKey(actualLayer))
            {
                counts[actualLayer]++;
                return;
            }

            string shortName = LeafLayerName(actualLayer);
            if (!string.IsNullOrWhiteSpace(shortName)
                && !string.Equals(shortName, actualLayer, StringComparison.OrdinalIgnoreCase)
                && counts.ContainsKey(shortName))
            {
                counts[shortName]++;
                return;
            }

            // Returns right after the increment, so the loop never continues past a changed entry.
            foreach (var expected in counts.Keys)
            {
                if (!LayerMatches(actualLayer, expected)) continue;
                counts[expected]++;
                return;
            }
        }

        /// <summary>
        /// Unlike IncrementMatchingNamedLayer, unknown layers are added with a count of 1 instead
        /// of being ignored.
        /// </summary>
        protected static void IncrementActualLayerCount(IDictionary<string, int>? counts, string actualLayer)
        {
            if (counts == null || string.IsNullOrWhiteSpace(actualLayer)) return;
            if (counts.ContainsKey(actualLayer)) counts[actualLayer]++;
            else counts[actualLayer] = 1;
        }

        /// <summary>
        /// Matches when the names are equal ignoring case, or when the actual name ends with
        /// "|expected" or "$0$expected". For example, "A|B$0$PV" matches "PV", but "XPV" does not.
        /// Blank names match only through the first equality check.
        /// </summary>
        protected static bool LayerMatches(string actualLayer, string expectedLayer)
        {
            if (string.Equals(actualLayer, expectedLayer, StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.IsNullOrWhiteSpace(actualLayer) || string.IsNullOrWhiteSpace(expectedLayer))
                return false;
            return actualLayer.EndsWith("|" + expectedLayer, StringComparison.OrdinalIgnoreCase)
                || actualLayer.EndsWith("$0$" + expectedLayer, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Strips up to the last '|', then up to the last "$0$". A trailing separator leaves the
        /// name unchanged. For example, "SITE|BASE$0$PV" becomes "BASE$0$PV" and then "PV", while
        /// "SITE|" stays "SITE|".
        /// </summary>
        private static string LeafLayerName(string layer)
        {
            if (string.IsNullOrWhiteSpace(layer)) return "";
            int pipe = layer.LastIndexOf('|');
            if (pipe >= 0 && pipe + 1 < layer.Length)
                layer = layer.Substring(pipe + 1);
            int xref = layer.LastIndexOf("$0$", StringComparison.OrdinalIgnoreCase);
            if (xref >= 0 && xref + 3 < layer.Length)
                layer = layer.Substring(xref + 3);
            return layer;
        }

        /// <summary>Counts BlockReference instances on the named AutoCAD layer in the active document.</summary>
        protected static int CountBlockReferencesOnLayer(string layer)
        {
            // A blank layer name returns 0 without opening the drawing.
            if (string.IsNullOrWhiteSpace(layer)) return 0;
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return 0;
            var db = doc.Database;
            int count = 0;
            try
            {
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    CivilDrawingTraversal.ForEachModelSpaceEntity(tr, db, (ent, m) =>
                    {
                        // The type pattern also rejects null entities, and only block references
                        // count, whatever else sits on the layer.
                        if (ent is BlockReference br)
                        {
                            if (LayerMatches(br.Layer, layer)) count++;
                        }
                    });
                    tr.Commit();
                }
            }
            catch { /* swallow */ }
            return count;
        }
        /// <summary>
        /// Counting is left to SiteRasterSources inside the lock. Both a missing document and any
        /// failure return 0, so a failure reads as none found.
        /// </summary>
        protected static int CountEntitiesByObjectClass(string rxClassName, string dxfName)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return 0;
            var db = doc.Database;
            try
            {
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    int count = SiteRasterSources.CountObjectsOfType(tr, db, rxClassName, dxfName);
                    tr.Commit();
                    return count;
                }
            }
            catch { return 0; }
        }

        protected static int CountSiteRasterSources(out int leafSiteRasterCount, out int geoMapCount)
        {
            // The out values are zeroed before any early return, so failure paths leave both at 0.
            leafSiteRasterCount = 0;
            geoMapCount = 0;
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return 0;
            var db = doc.Database;
            try
            {
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var counts = SiteRasterSources.CountSiteRasterSources(tr, db);
                    leafSiteRasterCount = counts.LeafSiteRaster;
                    geoMapCount = counts.GeoMap;
                    tr.Commit();
                    // The total comes from SiteRasterSources as reported, not as a sum computed
                    // here.
                    return counts.Total;
                }
            }
            catch { return 0; }
        }

        // ===== Helper types + state =====

        protected readonly struct CommandEntry
        {
            /// <summary>
            /// Label is the button text, Sub the helper line under it, and Command the string
            /// RunCommand sends after the two ESC characters.
            /// </summary>
            public string Label { get; }
            public string Sub { get; }
            public string Command { get; }
            public CommandEntry(string label, string sub, string command)
            {
                Label = label;
                Sub = sub;
                Command = command;
            }
        }

        private Label? _statusValueLabel;
        /// <summary>
        /// Per-instance flag that gives only the first action row primary styling.
        /// </summary>
        private bool _primaryActionAdded;
        private bool _gateSatisfied;
        private PaletteProcessingSession? _processingSession;
        /// <summary>
        /// Delay before the work starts, so the dialog thread has time to show its window.
        /// </summary>
        private const int PaletteProcessingStartDelayMs = 250;

        /// <summary>
        /// Owns a progress dialog on its own STA thread with its own message loop, so the dialog
        /// keeps animating while the UI thread is blocked by the work. Report and Close talk to it
        /// only through BeginInvoke.
        /// </summary>
        private sealed class PaletteProcessingSession : IDisposable
        {
            private readonly string _title;
            private readonly object _messageLock = new object();
            private Thread? _thread;
            private PaletteProcessingDialog? _dialog;
            /// <summary>
            /// Guarded by _messageLock, because Report writes it on the UI thread and the dialog
            /// thread reads it when the form is created.
            /// </summary>
            private string _latestMessage;
            /// <summary>
            /// An int so Interlocked.Exchange can make Start run only once.
            /// </summary>
            private int _started;
            /// <summary>
            /// Volatile because both the UI thread and the dialog thread write and read it.
            /// </summary>
            private volatile bool _disposed;

            public PaletteProcessingSession(string title, string message)
            {
                _title = title;
                _latestMessage = NormalizeMessage(message);
            }

            public bool IsDisposed => _disposed;

            public void Start()
            {
                if (_disposed) return;
                // The first caller swaps 0 for 1 and continues; later calls see 1 and return.
                if (Interlocked.Exchange(ref _started, 1) != 0) return;

                _thread = new Thread(RunDialogThread)
                {
                    IsBackground = true,
                    Name = "PVcase palette processing dialog"
                };
                // WinForms forms need a single-threaded apartment thread.
                _thread.SetApartmentState(ApartmentState.STA);
                _thread.Start();
            }

            /// <summary>
            /// The message is stored first, so a dialog created later opens with the latest text.
            /// Calls on the form are posted with BeginInvoke because another thread owns it.
            /// </summary>
            public void Report(string message)
            {
                string displayMessage = NormalizeMessage(message);
                lock (_messageLock)
                    _latestMessage = displayMessage;

                var dialog = _dialog;
                if (dialog == null || dialog.IsDisposed) return;
                try { dialog.BeginInvoke(new Action(() => dialog.SetMessage(displayMessage))); } catch { }
                AutoCadUiPump.Pump();
            }

            /// <summary>
            /// Setting _disposed first makes a dialog thread that has not yet built its form return
            /// early. Otherwise Close is posted to the dialog's own thread.
            /// </summary>
            public void Close()
            {
                _disposed = true;
                var dialog = _dialog;
                if (dialog == null || dialog.IsDisposed) return;
                try { dialog.BeginInvoke(new Action(dialog.Close)); } catch { }
            }

            public void Dispose()
            {
                Close();
            }

            /// <summary>
            /// _disposed is checked both before and after building the form, so a Close that
            /// arrives while the form is being constructed stops the loop from starting.
            /// </summary>
            private void RunDialogThread()
            {
                try
                {
                    if (_disposed) return;
                    using (var dialog = new PaletteProcessingDialog(_title, LatestMessage()))
                    {
                        if (_disposed) return;
                        _dialog = dialog;
                        // Closing the form ends this thread's message loop and marks the session
                        // disposed, so IsPaletteProcessing turns false.
                        dialog.FormClosed += (_, _) =>
                        {
                            _disposed = true;
                            System.Windows.Forms.Application.ExitThread();
                        };
                        // Blocks the dialog thread until the form closes.
                        System.Windows.Forms.Application.Run(dialog);
                    }
                }
                catch
                {
                    // Any failure on the dialog thread marks the session disposed instead of
                    // ending the process.
                    _disposed = true;
                }
            }

            private string LatestMessage()
            {
                lock (_messageLock)
                    return _latestMessage;
            }

            private static string NormalizeMessage(string message)
            {
                return string.IsNullOrWhiteSpace(message) ? "Processing..." : message;
            }
        }

        /// <summary>
        /// Fixed-size, topmost window with no control box, so the user cannot close it; it closes
        /// only when the session posts Close.
        /// </summary>
        private sealed class PaletteProcessingDialog : Form
        {
            private readonly Label _messageLabel;
            private readonly Label _detailLabel;
            private readonly System.Windows.Forms.Timer _elapsedTimer;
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

                var spinner = new SpinnerControl
                {
                    Location = new Point(16, 18),
                    Size = new Size(34, 34)
                };

                _messageLabel = new Label
                {
                    Text = string.IsNullOrWhiteSpace(message) ? "Processing..." : message,
                    Font = PaletteTheme.SectionHeader,
                    ForeColor = TextPrimary,
                    Location = new Point(58, 16),
                    Size = new Size(312, 38)
                };

                var marquee = new ProgressBar
                {
                    Style = ProgressBarStyle.Marquee,
                    MarqueeAnimationSpeed = 18,
                    Location = new Point(16, 68),
                    Size = new Size(354, 16)
                };

                _detailLabel = new Label
                {
                    Text = "Starting...",
                    Font = PaletteTheme.Helper,
                    ForeColor = TextSecondary,
                    Location = new Point(16, 94),
                    Size = new Size(354, 24)
                };

                Controls.Add(spinner);
                Controls.Add(_messageLabel);
                Controls.Add(marquee);
                Controls.Add(_detailLabel);

                // Refreshes the elapsed-time line every half second on the dialog's own thread.
                _elapsedTimer = new System.Windows.Forms.Timer { Interval = 500 };
                _elapsedTimer.Tick += (_, _) => UpdateElapsedText();
                _elapsedTimer.Start();
            }

            public void SetMessage(string message)
            {
                _messageLabel.Text = string.IsNullOrWhiteSpace(message) ? "Processing..." : message;
                UpdateElapsedText();
            }

            protected override void OnFormClosed(FormClosedEventArgs e)
            {
                try
                {
                    _elapsedTimer.Stop();
                    _elapsedTimer.Dispose();
                }
                catch { }
                base.OnFormClosed(e);
            }

            /// <summary>
            /// Shows "Starting..." for the first second, then minutes and seconds, e.g. 65 s gives
            /// "Still working... 01:05 elapsed". Only the minutes component is shown, so hours are
            /// not displayed.
            /// </summary>
            private void UpdateElapsedText()
            {
                TimeSpan elapsed = DateTime.UtcNow - _startedUtc;
                _detailLabel.Text = elapsed.TotalSeconds < 1
                    ? "Starting..."
                    : $"Still working... {elapsed:mm\\:ss} elapsed";
            }
        }

        /// <summary>
        /// Twelve spokes advanced every 80 ms, giving a full rotation of brightness every 960 ms.
        /// </summary>
        private sealed class SpinnerControl : Control
        {
            private readonly System.Windows.Forms.Timer _timer;
            private int _frame;

            public SpinnerControl()
            {
                SetStyle(ControlStyles.UserPaint
                    | ControlStyles.AllPaintingInWmPaint
                    | ControlStyles.OptimizedDoubleBuffer
                    | ControlStyles.ResizeRedraw, true);
                BackColor = PaletteTheme.Surface;
                _timer = new System.Windows.Forms.Timer { Interval = 80 };
                _timer.Tick += (_, _) =>
                {
                    // The frame wraps 0 to 11, shifting which spoke is brightest.
                    _frame = (_frame + 1) % 12;
                    Invalidate();
                };
                _timer.Start();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                float cx = ClientSize.Width / 2f;
                float cy = ClientSize.Height / 2f;
                // Radius is 34% of the smaller side, and spokes run from 45% to 100% of it. For
                // 34x34 that is about 11.6 px, with spokes starting about 5.2 px from the centre.
                float radius = Math.Min(ClientSize.Width, ClientSize.Height) * 0.34f;

                for (int i = 0; i < 12; i++)
                {
                    // Alpha runs from 45 to 255: a position of 0 gives 45 and a position of 11
                    // gives 45 + 210 = 255. At frame 0, spoke 11 is the brightest.
                    int alpha = 45 + (int)(((double)((i + _frame) % 12) / 11d) * 210);
                    // Spokes are spaced π/6 radians, i.e. 30° apart.
                    double angle = (Math.PI / 6d) * i;
                    float x1 = cx + (float)Math.Cos(angle) * radius * 0.45f;
                    float y1 = cy + (float)Math.Sin(angle) * radius * 0.45f;
                    float x2 = cx + (float)Math.Cos(angle) * radius;
                    float y2 = cy + (float)Math.Sin(angle) * radius;
                    using var pen = new Pen(Color.FromArgb(alpha, BrandBlue), 3f);
                    pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    e.Graphics.DrawLine(pen, x1, y1, x2, y2);
                }
            }

            /// <summary>
            /// Stops the timer on dispose so it no longer invalidates a control that is being torn
            /// down.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    try
                    {
                        _timer.Stop();
                        _timer.Dispose();
                    }
                    catch { }
                }
                base.Dispose(disposing);
            }
        }
    }
}
