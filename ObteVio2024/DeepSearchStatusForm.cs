/*
 * Lists the deep search sessions held by DeepSearchPoller, with one card per session and one row
 * per job, and lets the user apply an improved job result to the active drawing. The constructor
 * builds the layout, fills the list and clears the poller's unseen counter. It then starts a
 * 10-second refresh timer, but only if the poller is polling at that moment. Each refresh disposes
 * the old cards and their fonts before building new ones. Accepting a job follows a fixed order:
 * show a comparison dialog, capture a snapshot of the drawing, apply the result through
 * CableTransferEngine, then record a history entry in the drawing database and tell listeners that
 * the history changed.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ObteVio
{
    public class DeepSearchStatusForm : global::Test1.BaseForm
    {
        private static readonly Color BranchBlue = Color.FromArgb(0, 120, 215);
        private static readonly Color BranchBlueHover = Color.FromArgb(0, 100, 185);
        private static readonly Color SubtleGray = Color.FromArgb(248, 248, 248);
        private static readonly Color TextPrimary = Color.FromArgb(30, 30, 30);
        private static readonly Color TextSecondary = Color.FromArgb(100, 100, 100);
        private static readonly Color SuccessGreen = ZalvaBex.GreenOnLight;
        private static readonly Color WarningOrange = Color.FromArgb(200, 120, 0);

        /// <summary>
        /// The timer is created in the constructor after the first population and is stopped and
        /// disposed in OnFormClosed, so no tick runs against a closed form.
        /// </summary>
        private readonly Timer _refreshTimer;
        /// <summary>
        /// Holds only the session cards (or the empty-state hint); PopulateSessions empties and
        /// rebuilds it on every refresh.
        /// </summary>
        private Panel _sessionsPanel;
        private Label _headerLabel;
        private Button _closeButton;
        private Button _refreshButton;

        public DeepSearchStatusForm()
        {
            // InitializeModernUI must run first, because PopulateSessions writes to _sessionsPanel
            // and _headerLabel, which are null until it has run.
            InitializeModernUI();
            PopulateSessions();

            // Clear unseen counter
            DeepSearchPoller.ClearUnseen();

            // A Windows Forms timer, so Tick runs on the UI thread and may touch the controls
            // directly; 10000 ms is one refresh every 10 seconds.
            _refreshTimer = new Timer { Interval = 10000 };
            _refreshTimer.Tick += (s, e) =>
            {
                // The list is repopulated before the polling check, so the tick on which polling
                // turns out to have ended still shows the final state.
                PopulateSessions();
                if (!DeepSearchPoller.IsPolling)
                    _refreshTimer.Stop();
            };
            // If nothing is polling when the form opens, the list changes only when the user
            // clicks Refresh.
            if (DeepSearchPoller.IsPolling)
                _refreshTimer.Start();
        }

        private void InitializeModernUI()
        {
            SuspendLayout();
            Text = "Branch - Deep Search Status";
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new System.Drawing.Size(500, 300);
            // Child sizes below are computed from this client size: the sessions panel gets 450 -
            // 108 = 342 px of height from y 48, ending at 390, which leaves 60 px above the bottom
            // edge, where the 50 px footer docks.
            ClientSize = new System.Drawing.Size(560, 450);
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9.5f);
            // DPI scaling against a 96 DPI design base, so the pixel sizes in this file are at
            // 100% scale.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);

            // A 4 px accent strip across the top, anchored left and right so it stretches when the
            // form is resized.
            var topStripe = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(ClientSize.Width, 4),
                BackColor = BranchBlue,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            Controls.Add(topStripe);

            _headerLabel = new Label
            {
                Text = "Deep Search Sessions",
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                ForeColor = TextPrimary,
                Location = new Point(20, 16),
                AutoSize = true
            };
            Controls.Add(_headerLabel);

            // Anchored on all four sides so it grows with the form, and AutoScroll lets a long
            // list of cards scroll inside it.
            _sessionsPanel = new Panel
            {
                Location = new Point(0, 48),
                Size = new Size(ClientSize.Width, ClientSize.Height - 108),
                AutoScroll = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            Controls.Add(_sessionsPanel);

            var footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 50,
                BackColor = SubtleGray
            };
            Controls.Add(footer);

            // Both footer buttons are anchored Top and Right, so they keep their distance from the
            // footer's right edge as the form is resized.
            _refreshButton = new Button
            {
                Text = "Refresh",
                Size = new Size(90, 32),
                Location = new Point(footer.Width - 210, 9),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9f),
                ForeColor = TextSecondary,
                Cursor = Cursors.Hand
            };
            _refreshButton.FlatAppearance.BorderColor = Color.LightGray;
            _refreshButton.Click += (s, e) => PopulateSessions();
            footer.Controls.Add(_refreshButton);

            _closeButton = new Button
            {
                Text = "Close",
                Size = new Size(90, 32),
                Location = new Point(footer.Width - 110, 9),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                BackColor = BranchBlue,
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
            _closeButton.FlatAppearance.BorderSize = 0;
            _closeButton.FlatAppearance.MouseOverBackColor = BranchBlueHover;
            _closeButton.Click += (s, e) => Close();
            footer.Controls.Add(_closeButton);

            // Makes Esc close the form through the Close button.
            CancelButton = _closeButton;
            // Passing false skips an immediate layout pass. Docking and anchoring take effect on
            // the next layout.
            ResumeLayout(false);
        }

        /// <summary>
        /// Rebuilds the whole list from DeepSearchPoller.AllSessions. Nothing is updated in place,
        /// so every refresh creates fresh controls.
        /// </summary>
        private void PopulateSessions()
        {
            _sessionsPanel.SuspendLayout();
            // The controls are copied to a list before Clear detaches them, so they can still be
            // disposed afterwards. Without DisposeTree, every 10-second refresh would leave the
            // old controls' handles and fonts behind.
            var oldControls = _sessionsPanel.Controls.Cast<Control>().ToList();
            _sessionsPanel.Controls.Clear();
            foreach (var old in oldControls) DisposeTree(old);

            var sessions = DeepSearchPoller.AllSessions;
            // With no sessions, a hint label is shown and the method returns before the header
            // text is touched.
            if (sessions.Count == 0)
            {
                _sessionsPanel.Controls.Add(new Label
                {
                    Text = "No deep search sessions yet.\nRun Solve - deep search now runs automatically in the background.",
                    Font = new Font("Segoe UI", 10f),
                    ForeColor = TextSecondary,
                    Location = new Point(20, 20),
                    Size = new Size(500, 50)
                });
                _sessionsPanel.ResumeLayout();
                return;
            }

            // The polling state is read once, so every card in this pass judges "active" against
            // the same value.
            bool anyRunning = DeepSearchPoller.IsPolling;
            int yPos = 8;

            for (int i = 0; i < sessions.Count; i++)
            {
                var ctx = sessions[i];
                // Only the card at index 0 can be marked active. Later cards show as stopped or
                // complete even while polling runs.
                bool isActive = (i == 0 && anyRunning); // First session is still running if polling
                var sessionCard = CreateSessionCard(ctx, isActive, i);
                sessionCard.Location = new Point(12, yPos);
                // The card spans the panel's client width minus 36, with 12 px on the left and 24
                // px on the right. For example, a 560 px client width gives a 524 px card running
                // from x 12 to x 536.
                sessionCard.Width = _sessionsPanel.ClientSize.Width - 36;
                sessionCard.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                _sessionsPanel.Controls.Add(sessionCard);
                // Cards stack with an 8 px gap. For example, a first card at y 8 with three jobs
                // is 104 px tall, so the next card starts at y 120.
                yPos += sessionCard.Height + 8;
            }

            _headerLabel.Text = $"Deep Search Sessions ({sessions.Count})";
            _sessionsPanel.ResumeLayout();
        }

        /// <summary>
        /// Builds one session card: a summary line, then one row per job, each with an Accept
        /// button where an improved result is still unaccepted. Each Accept button carries the
        /// whole apply-and-record sequence in its click handler.
        /// </summary>
        private Panel CreateSessionCard(DeepSearchContext ctx, bool isActive, int sessionIndex)
        {
            int total = ctx.Jobs.Count;
            int completed = ctx.Jobs.Count(j => j.IsComplete);
            int improved = ctx.ImprovedCount;

            var card = new Panel
            {
                Height = 28 + (total * 22) + 10,
                BackColor = isActive ? Color.FromArgb(245, 250, 255) : SubtleGray,
                BorderStyle = BorderStyle.None,
                Padding = new Padding(12, 8, 12, 8)
            };

            // BorderStyle is None, so the border is drawn here. A blue border marks the active
            // session and a light gray one marks the others.
            card.Paint += (s, e) =>
            {
                using (var pen = new Pen(isActive ? BranchBlue : Color.FromArgb(220, 220, 220), 1))
                    e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
            };

            int y = 6;

            // Only the file name is shown, not its directory. When DrawingName is null, the text
            // "Unknown" is shown instead.
            string drawingName = Path.GetFileName(ctx.DrawingName ?? "Unknown");
            // Being active takes precedence. An inactive session reads Improved or No improvement
            // only when all of its jobs are complete, and Stopped otherwise.
            string status = isActive ? "● Searching" :
                            ctx.AllComplete ? (improved > 0 ? "✓ Improved" : "- No improvement") :
                            "○ Stopped";
            // The color ignores AllComplete. For example, a session that is inactive and not all
            // complete but has 2 improved jobs shows "○ Stopped" in green.
            Color statusColor = isActive ? WarningOrange :
                                improved > 0 ? SuccessGreen : TextSecondary;

            card.Controls.Add(new Label
            {
                Text = $"{drawingName}   {completed}/{total} pieces   {status}",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = statusColor,
                Location = new Point(12, y),
                AutoSize = true
            });
            y += 22;

            foreach (var job in ctx.Jobs)
            {
                string result;
                Color rColor;
                bool hasAccept = false;

                // Branch order matters: Accepted is checked before ImprovedResult and reads
                // ImprovedResult directly. In this file Accepted is set only on a job whose
                // ImprovedResult has just been applied.
                if (job.Accepted)
                {
                    // Already accepted — show improvement badge, no button
                    result = $"{job.ImprovedResult.InitialScore:F1} → {job.ImprovedResult.Score:F1} (+{job.ImprovedResult.Improvement:F1})  ✓ Accepted";
                    rColor = SuccessGreen;
                }
                else if (job.ImprovedResult != null)
                {
                    result = $"{job.ImprovedResult.InitialScore:F1} → {job.ImprovedResult.Score:F1} (+{job.ImprovedResult.Improvement:F1})";
                    rColor = SuccessGreen;
                    // Only this branch gets an Accept button. Accepted jobs show a badge instead,
                    // so the same result cannot be offered twice.
                    hasAccept = true;
                }
                else if (job.IsComplete)
                {
                    // An InitialScore of 0 or less is treated as unknown, and generic text
                    // replaces the number.
                    result = job.InitialScore > 0 ? $"{job.InitialScore:F1} - no improvement" : "Complete - no improvement";
                    rColor = TextSecondary;
                }
                else if (isActive)
                {
                    result = job.InitialScore > 0 ? $"{job.InitialScore:F1} - searching…" : "Searching…";
                    rColor = WarningOrange;
                }
                else
                {
                    // A job that is not complete in an inactive session is shown as stopped.
                    result = "Stopped";
                    rColor = TextSecondary;
                }

                card.Controls.Add(new Label
                {
                    Text = $"  {job.JobId.Substring(0, 8)}   {result}",
                    Font = new Font("Segoe UI", 8.5f),
                    ForeColor = rColor,
                    Location = new Point(12, y),
                    AutoSize = true
                });

                // Accept button for improved results (only if not already accepted)
                if (hasAccept)
                {
                    var capturedJob = job;
                    var capturedCtx = ctx;

                    var acceptBtn = new Button
                    {
                        Text = "Accept",
                        Size = new Size(60, 20),
                        FlatStyle = FlatStyle.Flat,
                        Font = new Font("Segoe UI", 7.5f),
                        BackColor = SuccessGreen,
                        ForeColor = Color.White,
                        Cursor = Cursors.Hand
                    };
                    acceptBtn.FlatAppearance.BorderSize = 0;
                    // The button is placed 82 px left of the card's current right edge. The Right
                    // anchor keeps that distance when PopulateSessions later sets the card's real
                    // width.
                    acceptBtn.Location = new Point(card.Width - 82, y - 1);
                    acceptBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;

                    acceptBtn.Click += (s, e) =>
                    {
                        // ShowDialog blocks until the comparison dialog closes, so UserChoice is
                        // read only after the user has decided.
                        var comparisonForm = new DeepSearchComparisonForm(capturedCtx, capturedJob.ImprovedResult);
                        comparisonForm.ShowDialog();

                        if (comparisonForm.UserChoice == DeepSearchComparisonForm.Choice.Accept)
                        {
                            // Apply improved solution in-place to the existing panel group
                            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                            // There may be no active document. In that case ed is null and the
                            // engine gets no message writer.
                            var ed = doc?.Editor;

                            WriteToCommandLine($"[DeepSearch] Accepting job {capturedJob.JobId.Substring(0, 8)}: score {capturedJob.ImprovedResult.InitialScore:F1} -> {capturedJob.ImprovedResult.Score:F1} (+{capturedJob.ImprovedResult.Improvement:F1}). Applying...");

                            // The first solved JSON is parsed only to pass the target layout to
                            // the snapshot capture. A parse failure is swallowed, and the snapshot
                            // call then receives null.
                            MatrixJson afterMatrixObj = null;
                            try
                            {
                                if (capturedJob.ImprovedResult?.SolvedJsons != null
                                    && capturedJob.ImprovedResult.SolvedJsons.Count > 0)
                                {
                                    afterMatrixObj = Newtonsoft.Json.JsonConvert.DeserializeObject<MatrixJson>(
                                        capturedJob.ImprovedResult.SolvedJsons[0]);
                                }
                            }
                            catch { }

                            string beforeMatrixJson = null;
                            try
                            {
                                // The snapshot is taken before ApplyImprovedSolution changes the
                                // drawing, so the history entry holds the pre-change layout needed
                                // for a revert. A failed capture records null.
                                beforeMatrixJson = CableTransferEngine.CaptureMatrixSnapshotForGroup(doc, null, afterMatrixObj);
                            }
                            catch
                            {
                                beforeMatrixJson = null;
                            }

                            string resolvedGroupHandle = null;
                            // The return value is the number of updated strings. The callback
                            // stores the panel group handle the engine resolved, and that handle
                            // goes into the history entry.
                            int updatedCount = CableTransferEngine.ApplyImprovedSolution(
                                capturedJob.ImprovedResult,
                                ed != null ? (global::ObteVio.IMessageWriter)new EditorMessageWriter(ed) : null,
                                knownPanelGroupHandle: null,
                                capturedHandleOut: (h) => resolvedGroupHandle = h);

                            if (updatedCount > 0)
                            {
                                // Marking the job Accepted makes later rebuilds show the Accepted
                                // badge instead of a button. The clicked button itself is disabled
                                // right away.
                                capturedJob.Accepted = true;
                                ((Button)s).Text = "✓";
                                ((Button)s).Enabled = false;
                                ((Button)s).BackColor = Color.FromArgb(200, 220, 200);

                                // Record history for revert capability
                                try
                                {
                                    string afterMatrixJson = null;
                                    if (capturedJob.ImprovedResult?.SolvedJsons != null
                                        && capturedJob.ImprovedResult.SolvedJsons.Count > 0)
                                    {
                                        // The raw first solved JSON string is stored as the
                                        // after-state, alongside the before-snapshot.
                                        afterMatrixJson = capturedJob.ImprovedResult.SolvedJsons[0];
                                    }

                                    var history = new DeepSearchHistoryEntry
                                    {
                                        JobId = capturedJob.JobId,
                                        PanelGroupBlockHandle = resolvedGroupHandle,
                                        BeforeScore = capturedJob.ImprovedResult.InitialScore,
                                        AfterScore = capturedJob.ImprovedResult.Score,
                                        ImprovementPct = capturedJob.ImprovedResult.Improvement,
                                        BeforeStringCount = capturedJob.InitialStringCount,
                                        AfterStringCount = updatedCount,
                                        BeforeMatrixJson = beforeMatrixJson,
                                        AfterMatrixJson = afterMatrixJson,
                                        IsReverted = false
                                    };
                                    // The entry is saved only when a document exists, but history
                                    // listeners are notified in either case.
                                    if (doc != null)
                                        DeepSearchHistoryStore.AppendEntry(doc.Database, history);
                                    DeepSearchPoller.RaiseHistoryChanged();
                                }
                                catch (Exception histEx)
                                {
                                    // A history failure is only logged: the drawing stays changed
                                    // and the job stays Accepted.
                                    WriteToCommandLine($"[DeepSearch] History append failed: {histEx.Message}");
                                }
                            }
                            else
                            {
                                // Distinguish partial-group skip from a genuine failure
                                if (updatedCount == CableTransferEngine.PartialGroupResult)
                                {
                                    WriteToCommandLine("[DeepSearch] Improvement not applied: it covers part of a panel group.");
                                    MessageBox.Show(
                                        "This improvement covers only part of a panel group, so it was not applied. Your strings are unchanged.",
                                        "Panel Layout Tools", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                }
                                else
                                {
                                    // Any other count that is not positive is reported as a
                                    // failure. The Accept button stays enabled, so the user can
                                    // try again.
                                    WriteToCommandLine("[DeepSearch] Failed to apply improved solution. Check command line for details.");
                                }
                            }
                        }
                    };
                    card.Controls.Add(acceptBtn);
                }

                y += 22;
            }

            return card;
        }

        /// <summary>
        /// Disposes a control with its children, and the fonts that labels and buttons were given.
        /// </summary>
        private static void DisposeTree(Control c)
        {
            // Children are disposed first, recursively, from a copied list, because disposing a
            // child removes it from the Controls collection being walked.
            foreach (var child in c.Controls.Cast<Control>().ToList()) DisposeTree(child);
            // Every label and button this form creates is given its own Font, so disposing that
            // font after its control does not affect a font shared with other controls.
            var font = (c is Label || c is Button) ? c.Font : null;
            c.Dispose();
            font?.Dispose();
        }

        /// <summary>
        /// Writes straight to the active document's editor. It does nothing when there is no editor
        /// and swallows any exception. The surrounding newlines keep the message on its own
        /// command-line line.
        /// </summary>
        private static void WriteToCommandLine(string message)
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                var ed = doc?.Editor;
                if (ed == null) return;
                ed.WriteMessage($"\n{message}\n");
            }
            catch { }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _refreshTimer.Stop();
            _refreshTimer.Dispose();
            base.OnFormClosed(e);
        }
    }
}
