/*
 * Drives the second palette step, where a PDF stringing report is imported into the active drawing
 * and checked against the panel groups made earlier. RefreshCounts reads group, panel and string
 * counts from the drawing plus two saved drawing properties into fields, and UpdateLabels turns
 * those fields into status text and button states through SolarEdgeImportGate. The Import and
 * Clear buttons do not change the drawing directly: each one locks the buttons, hooks the
 * document's command events, and sends an AutoCAD command string. When the matching command ends,
 * is cancelled or fails, a deferred callback unlocks the panel, re-reads the counts and either
 * saves the import confirmation or stores a status message. The hook must be in place before the
 * command string is sent, or the end event could be missed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace ObteVio.Palette.Steps
{
    public class SolarEdgeImportStepPanel : UserControl, IStepPanel
    {
        private static readonly Color BrandBlue = PaletteTheme.Primary;
        private static readonly Color TextPrimary = PaletteTheme.TextPrimary;
        private static readonly Color TextSecondary = PaletteTheme.TextSecondary;
        private static readonly Color SuccessGreen = PaletteTheme.Primary;
        private static readonly Color WarningOrange = PaletteTheme.Warning;
        private static readonly Color CardBorder = PaletteTheme.Border;
        /// <summary>
        /// Delay in milliseconds passed to PaletteUiDispatch.RunOnceWhenIdleOrPumped with each
        /// post-command refresh.
        /// </summary>
        private const int RefreshFallbackMs = 750;

        private int _panelGroupCount;
        private int _panelCount;
        private int _stringCount;
        private int _importedStringCount;
        /// <summary>
        /// The string count taken just before the import command is sent. After the command it is
        /// compared with the new count to decide whether to confirm the import.
        /// </summary>
        private int _stringCountBeforeImport;
        private int _duplicateStringCount;
        /// <summary>
        /// Copy of the drawing property SolarEdgePdfImportConfirmed, read on each RefreshCounts.
        /// </summary>
        private bool _importConfirmed;
        /// <summary>
        /// Set by LockButtons and cleared by UnlockButtons. While it is true, both click handlers
        /// return at once, so a second command cannot be queued on top of a running one.
        /// </summary>
        private bool _commandInFlight;
        /// <summary>
        /// A message that takes priority in the string status label while the gate is not ready.
        /// UpdateLabels clears it once the gate reports ready.
        /// </summary>
        private string _blockedStatusOverride;

        private Button _btnImport;
        private Button _btnClearStrings;
        private Button _btnRefresh;
        private Label _groupStatusLabel;
        private Label _stringStatusLabel;
        private Label _detailLabel;

        public string StepName { get { return "Import PDF"; } }
        public string StepNumber { get { return "2"; } }
        public UserControl Control { get { return this; } }
        public StepStatus Status { get; set; }

        /// <summary>
        /// Evaluated from the cached fields, so it is only as current as the last RefreshCounts.
        /// </summary>
        public bool CanAdvance { get { return CurrentGate.IsReady; } }

        /// <summary>
        /// Reads the drawing fresh instead of using the cached fields, so it can be called even
        /// when this step was never activated.
        /// </summary>
        public bool HasDrawingPrerequisites()
        {
            return HasConfirmedImportedStrings();
        }

        /// <summary>
        /// A new gate result is computed on every read from the four cached values. It is never
        /// stored.
        /// </summary>
        private SolarEdgeImportGateResult CurrentGate
        {
            get
            {
                return SolarEdgeImportGate.Evaluate(
                    _importConfirmed,
                    _stringCount,
                    _importedStringCount,
                    _duplicateStringCount);
            }
        }

        /// <summary>
        /// The layout is built before PaletteTheme.Apply runs, so all child controls already exist
        /// when the theme is applied to this control.
        /// </summary>
        public SolarEdgeImportStepPanel()
        {
            BackColor = PaletteTheme.Surface;
            Dock = DockStyle.Fill;
            BuildLayout();
            PaletteTheme.Apply(this);
        }

        private void BuildLayout()
        {
            // The flow panel is docked to the top and auto-sizes its height. When the content
            // grows taller than the palette, the outer panel shows a scrollbar instead of clipping
            // it.
            var scrollPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(12, 8, 12, 8)
            };

            var header = new Label
            {
                Text = "SOLAREDGE PDF IMPORT",
                Font = PaletteTheme.SectionHeader,
                ForeColor = TextPrimary,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 2)
            };
            flow.Controls.Add(header);

            var descLabel = new Label
            {
                Text = "Import a SolarEdge stringing report PDF and match it to the panel groups from Step 1. " +
                       "The PDF stays the electrical design source of truth; Branch uses the imported strings for counts, schedules, and tracking.",
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Margin = new Padding(0, 0, 0, 8)
            };
            flow.Controls.Add(descLabel);

            _groupStatusLabel = new Label
            {
                Text = "Checking panel groups...",
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Margin = new Padding(0, 0, 0, 4)
            };
            flow.Controls.Add(_groupStatusLabel);

            _stringStatusLabel = new Label
            {
                Text = "No imported strings found yet.",
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Margin = new Padding(0, 0, 0, 8)
            };
            flow.Controls.Add(_stringStatusLabel);

            _btnImport = new Button
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4),
                MinimumSize = new Size(0, 28),
                Text = "Import SolarEdge PDF",
                Size = new Size(190, 32),
                FlatStyle = FlatStyle.Flat,
                Font = PaletteTheme.SectionHeader,
                ForeColor = PaletteTheme.OnPrimary,
                BackColor = BrandBlue,
                Margin = new Padding(0, 2, 0, 4)
            };
            // With a zero border the flat button shows only its fill colour. The two outline
            // buttons below keep a coloured border instead.
            _btnImport.FlatAppearance.BorderSize = 0;
            _btnImport.Click += BtnImport_Click;
            flow.Controls.Add(_btnImport);

            _btnClearStrings = new Button
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4),
                MinimumSize = new Size(0, 28),
                Text = "Clear Existing Strings",
                Size = new Size(180, 28),
                FlatStyle = FlatStyle.Flat,
                Font = PaletteTheme.Helper,
                ForeColor = WarningOrange,
                BackColor = PaletteTheme.Surface,
                Margin = new Padding(0, 0, 0, 4)
            };
            _btnClearStrings.FlatAppearance.BorderColor = WarningOrange;
            _btnClearStrings.Click += BtnClearStrings_Click;
            flow.Controls.Add(_btnClearStrings);

            _btnRefresh = new Button
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4),
                MinimumSize = new Size(0, 28),
                Text = "Refresh Counts",
                Size = new Size(130, 28),
                FlatStyle = FlatStyle.Flat,
                Font = PaletteTheme.Helper,
                ForeColor = BrandBlue,
                BackColor = PaletteTheme.Surface,
                Margin = new Padding(0, 0, 0, 8)
            };
            _btnRefresh.FlatAppearance.BorderColor = BrandBlue;
            // Lets the user re-read the drawing after editing it by hand outside the palette's
            // commands.
            _btnRefresh.Click += (s, e) => RefreshCounts();
            flow.Controls.Add(_btnRefresh);

            _detailLabel = new Label
            {
                Text = "For ground-mount SolarEdge PDFs, choose Rack blocks in Step 1 before creating match groups. After the import matches the PDF, " +
                       "the command asks two questions on the command line: draw optimizers on the strings (default Yes, from the ratio detected in the PDF) and place inverters now (default Yes; answer No and place them later with AddInverter). " +
                       "It does not ask for homerun or cable-schedule placement.",
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Margin = new Padding(0, 0, 0, 0)
            };
            flow.Controls.Add(_detailLabel);

            // Keeps the labels wrapping to the visible width. For example, a client width of 424
            // minus 12 + 12 padding gives a maximum label width of 400.
            flow.SizeChanged += (s, e) =>
            {
                int w = flow.ClientSize.Width - flow.Padding.Horizontal;
                descLabel.MaximumSize = new Size(w, 0);
                _groupStatusLabel.MaximumSize = new Size(w, 0);
                _stringStatusLabel.MaximumSize = new Size(w, 0);
                _detailLabel.MaximumSize = new Size(w, 0);
            };

            scrollPanel.Controls.Add(flow);
            Controls.Add(scrollPanel);
        }

        /// <summary>
        /// Counts are re-read each time the step is shown, because the drawing may have changed
        /// while another step was active.
        /// </summary>
        public void Activate()
        {
            RefreshCounts();
        }

        /// <summary>
        /// Nothing is released here. A command subscription made earlier removes itself when its
        /// matching command event fires.
        /// </summary>
        public void Deactivate()
        {
        }

        /// <summary>
        /// The order matters. Counts are refreshed so the checks below see the current drawing; the
        /// old confirmation is cleared and saved before the command runs; then the events are
        /// hooked before the command string is sent.
        /// </summary>
        private void BtnImport_Click(object sender, EventArgs e)
        {
            if (_commandInFlight) return;
            RefreshCounts();

            if (_panelGroupCount <= 0)
            {
                _groupStatusLabel.Text = "Create panel groups in Step 1 before importing the SolarEdge PDF.";
                _groupStatusLabel.ForeColor = WarningOrange;
                return;
            }

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            if (!SolarEdgeImportGate.CanStartImport(_stringCount))
            {
                _stringStatusLabel.Text = SolarEdgeImportGate.GetImportStartMessage(_stringCount);
                _stringStatusLabel.ForeColor = WarningOrange;
                return;
            }

            // Snapshot used by the end-of-command callback. For example, 0 before and 12 after are
            // the two values given to ShouldConfirmCompletedImport.
            _stringCountBeforeImport = _stringCount;
            _blockedStatusOverride = null;

            // Clearing first means an import that is stopped or fails cannot leave an earlier
            // confirmation standing.
            ClearImportConfirmation();
            LockButtons("Importing SolarEdge PDF... prior PDF confirmation was cleared. Select the PDF and follow the command-line prompts.");
            SubscribeCommandRefresh(doc, "ImportSolarEdgePDF");

            Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Focus();
            // The two escape characters cancel any active command before ImportSolarEdgePDF runs,
            // and the newline submits it. The flags ask AutoCAD to activate the document, not to
            // wrap up an inactive document, and not to echo the command.
            doc.SendStringToExecute("\x1b\x1bImportSolarEdgePDF\n", true, false, false);
        }

        /// <summary>
        /// Removes existing strings through the DeleteString command after a Yes/No confirmation.
        /// It does nothing when the refreshed count is zero.
        /// </summary>
        private void BtnClearStrings_Click(object sender, EventArgs e)
        {
            if (_commandInFlight) return;
            RefreshCounts();
            if (_stringCount <= 0)
            {
                _stringStatusLabel.Text = "No existing strings to clear.";
                _stringStatusLabel.ForeColor = TextSecondary;
                return;
            }

            var result = MessageBox.Show(
                "This will clear existing string objects from the drawing before SolarEdge PDF import. Continue?",
                "Clear Existing Strings",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            if (result != DialogResult.Yes) return;

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            // Removing strings invalidates any earlier import, so the saved confirmation is reset
            // before the command is sent.
            ClearImportConfirmation();
            _blockedStatusOverride = null;
            LockButtons("Clearing existing strings...");
            SubscribeCommandRefresh(doc, "DeleteString");

            Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Focus();
            doc.SendStringToExecute("\x1b\x1bDeleteString\n", true, false, false);
        }

        /// <summary>
        /// Every failure path sets all counts to zero and the confirmation to false. The gate then
        /// reports not ready rather than keeping stale numbers.
        /// </summary>
        private void RefreshCounts()
        {
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // With no active document, the labels are updated and the method returns early.
                // NotifyStepStateChanged is not called on this path.
                if (doc == null)
                {
                    _panelGroupCount = 0;
                    _panelCount = 0;
                    _stringCount = 0;
                    _importedStringCount = 0;
                    _duplicateStringCount = 0;
                    _importConfirmed = false;
                    UpdateLabels();
                    return;
                }

                // The document is locked while its database and saved drawing properties are read.
                // This allows the read from palette events that run outside a command.
                using (doc.LockDocument())
                {
                    var counts = PaletteDrawingCounts.ReadSnapshot(doc.Database, true);
                    _panelGroupCount = counts.PanelGroupCount;
                    _panelCount = counts.PanelGroupPanelCount;
                    _stringCount = counts.StringPolylineCount;
                    _duplicateStringCount = counts.DuplicateStringPolylineCount;

                    // Both confirmation values come from the drawing's saved properties, so they
                    // persist with the drawing rather than with this panel.
                    var drawingProps = new DrawingProperties();
                    _importConfirmed = drawingProps.Default.SolarEdgePdfImportConfirmed;
                    _importedStringCount = drawingProps.Default.SolarEdgeImportedStringCount;
                }
            }
            catch
            {
                _panelGroupCount = 0;
                _panelCount = 0;
                _stringCount = 0;
                _importedStringCount = 0;
                _duplicateStringCount = 0;
                _importConfirmed = false;
            }

            UpdateLabels();

            try
            {
                PaletteController.Instance?.NotifyStepStateChanged();
            }
            catch
            {
                // Step refresh must never break the palette.
            }
        }

        /// <summary>
        /// The string label is chosen in priority order: first the stored override, then the
        /// start-blocked message, then the ready text, then the gate's own message. The first two
        /// are used only while the gate is not ready.
        /// </summary>
        private void UpdateLabels()
        {
            SolarEdgeImportGateResult gate = CurrentGate;

            if (_groupStatusLabel != null)
            {
                _groupStatusLabel.Text = _panelGroupCount > 0
                    ? $"Panel groups ready: {_panelGroupCount} group(s), {_panelCount} panel(s)."
                    : "No panel groups found. Go back to Step 1 and create panel groups first.";
                _groupStatusLabel.ForeColor = _panelGroupCount > 0 ? SuccessGreen : WarningOrange;
            }

            if (_stringStatusLabel != null)
            {
                if (gate.IsReady)
                    _blockedStatusOverride = null;

                _stringStatusLabel.Text = !string.IsNullOrWhiteSpace(_blockedStatusOverride) && !gate.IsReady
                    ? _blockedStatusOverride
                    : !SolarEdgeImportGate.CanStartImport(_stringCount) && !gate.IsReady
                        ? SolarEdgeImportGate.GetImportStartMessage(_stringCount)
                        : gate.IsReady
                            ? $"Imported SolarEdge strings found: {_stringCount}. Click Next to review counts."
                            : gate.Message;
                // A missing import is shown in the neutral secondary colour. Any other not-ready
                // status is shown in warning orange.
                _stringStatusLabel.ForeColor = gate.IsReady
                    ? SuccessGreen
                    : gate.Status == SolarEdgeImportGateStatus.MissingImportedStrings
                        ? TextSecondary
                        : WarningOrange;
            }

            // Import needs no command in flight, at least one panel group, and CanStartImport to
            // accept the current string count.
            if (_btnImport != null)
                _btnImport.Enabled = !_commandInFlight && _panelGroupCount > 0 &&
                    SolarEdgeImportGate.CanStartImport(_stringCount);

            // Clear is offered only when there are strings to remove.
            if (_btnClearStrings != null) _btnClearStrings.Enabled = !_commandInFlight && _stringCount > 0;
            if (_btnRefresh != null) _btnRefresh.Enabled = !_commandInFlight;
        }

        /// <summary>
        /// Uses the Evaluate overload that takes the drawing properties object directly, with
        /// freshly read string and duplicate counts.
        /// </summary>
        private bool HasConfirmedImportedStrings()
        {
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return false;

                using (doc.LockDocument())
                {
                    var drawingProps = new DrawingProperties();
                    var counts = PaletteDrawingCounts.ReadSnapshot(doc.Database, true);
                    return SolarEdgeImportGate.Evaluate(
                        drawingProps.Default,
                        counts.StringPolylineCount,
                        counts.DuplicateStringPolylineCount).IsReady;
                }
            }
            catch (Exception ex)
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                doc?.Editor.WriteMessage($"\n[Palette/{StepName}] prerequisite check failed: {ex.GetType().Name}: {ex.Message}\n");
                return false;
            }
        }

        /// <summary>
        /// Disables all three buttons and shows the progress text in the string label until the
        /// command callback runs.
        /// </summary>
        private void LockButtons(string status)
        {
            _commandInFlight = true;
            if (_btnImport != null) _btnImport.Enabled = false;
            if (_btnClearStrings != null) _btnClearStrings.Enabled = false;
            if (_btnRefresh != null) _btnRefresh.Enabled = false;
            if (_stringStatusLabel != null)
            {
                _stringStatusLabel.Text = status;
                _stringStatusLabel.ForeColor = BrandBlue;
            }
        }

        /// <summary>
        /// Only Refresh is re-enabled here. Import and Clear wait for the next RefreshCounts, whose
        /// UpdateLabels applies their full enable rules.
        /// </summary>
        private void UnlockButtons()
        {
            _commandInFlight = false;
            if (_btnRefresh != null) _btnRefresh.Enabled = true;
        }

        /// <summary>
        /// Subscribes one-shot handlers for a single named command. Command names are compared
        /// case-insensitively, and events for other commands leave the handlers in place.
        /// </summary>
        private void SubscribeCommandRefresh(Document doc, string expectedCommand)
        {
            // Declared before the lambdas so each callback can dispose its own dispatch handle
            // when it runs.
            IDisposable refreshDispatch = null;
            // The handlers start as null so the lambdas and Unsubscribe can refer to them before
            // they are assigned.
            CommandEventHandler endedHandler = null;
            CommandEventHandler finishedHandler = null;

            endedHandler = (s, ea) =>
            {
                if (!string.Equals(ea.GlobalCommandName, expectedCommand, StringComparison.OrdinalIgnoreCase))
                    return;
                // All three events are unhooked on the first match, so a later run of the same
                // command does not trigger this logic again.
                Unsubscribe();
                refreshDispatch = PaletteUiDispatch.RunOnceWhenIdleOrPumped(() =>
                {
                    refreshDispatch?.Dispose();
                    try { UnlockButtons(); } catch { }
                    // This first refresh makes _stringCount hold the post-command count before the
                    // outcome is decided below.
                    try { RefreshCounts(); } catch { }
                    try
                    {
                        // After a clear command, any leftover import message is dropped.
                        if (!SolarEdgeImportGate.IsImportCommand(expectedCommand))
                        {
                            _blockedStatusOverride = null;
                        }
                        else if (SolarEdgeImportGate.TakeImportStopped())
                        {
                            _blockedStatusOverride = SolarEdgeImportGate.GetImportStoppedMessage();
                        }
                        else if (SolarEdgeImportGate.ShouldConfirmCompletedImport(
                            _stringCountBeforeImport,
                            _stringCount))
                        {
                            // Saves the confirmation. The second RefreshCounts below loads it back
                            // into the fields so the gate can report ready.
                            MarkImportConfirmed(_stringCount);
                        }
                        else
                        {
                            // The import ended normally but did not qualify for confirmation, so
                            // the finished message built from the before and after counts is shown
                            // instead.
                            _blockedStatusOverride = SolarEdgeImportGate.GetImportFinishedMessage(
                                false,
                                _stringCountBeforeImport,
                                _stringCount);
                        }
                    }
                    catch { }
                    try { RefreshCounts(); } catch { }
                }, RefreshFallbackMs, null);
            };

            // Handles both cancellation and failure. No confirmation is saved on this path.
            finishedHandler = (s, ea) =>
            {
                if (!string.Equals(ea.GlobalCommandName, expectedCommand, StringComparison.OrdinalIgnoreCase))
                    return;
                Unsubscribe();
                refreshDispatch = PaletteUiDispatch.RunOnceWhenIdleOrPumped(() =>
                {
                    refreshDispatch?.Dispose();
                    try { UnlockButtons(); } catch { }
                    try { RefreshCounts(); } catch { }
                    // For the import command the finished message is built with the first argument
                    // true and the before and after counts. For DeleteString the override is
                    // cleared.
                    _blockedStatusOverride = SolarEdgeImportGate.IsImportCommand(expectedCommand)
                        ? SolarEdgeImportGate.GetImportFinishedMessage(
                            true,
                            _stringCountBeforeImport,
                            _stringCount)
                        : null;

                    try
                    {
                        // Labels are rebuilt explicitly because the override was set after the
                        // refresh above.
                        UpdateLabels();
                    }
                    catch
                    {
                    }
                    try { PaletteController.Instance?.NotifyStepStateChanged(); } catch { }
                }, RefreshFallbackMs, null);
            };

            // Normal completion and abnormal exits go to different handlers, because only a normal
            // end may confirm the import.
            doc.CommandEnded += endedHandler;
            doc.CommandCancelled += finishedHandler;
            doc.CommandFailed += finishedHandler;

            // A local function, so it captures the same document and handler instances that were
            // added above.
            void Unsubscribe()
            {
                doc.CommandEnded -= endedHandler;
                doc.CommandCancelled -= finishedHandler;
                doc.CommandFailed -= finishedHandler;
            }
        }

        /// <summary>
        /// The drawing properties are saved only when ApplyImportSuccess returns true.
        /// </summary>
        private void MarkImportConfirmed(int stringCount)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            using (doc.LockDocument())
            {
                var drawingProp = new DrawingProperties();
                if (SolarEdgeImportGate.ApplyImportSuccess(drawingProp.Default, stringCount))
                    drawingProp.Save();
            }
        }

        /// <summary>
        /// Resets the flag and the stored string count together and saves them. With no active
        /// document, nothing is changed.
        /// </summary>
        private void ClearImportConfirmation()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            using (doc.LockDocument())
            {
                var drawingProp = new DrawingProperties();
                drawingProp.Default.SolarEdgePdfImportConfirmed = false;
                drawingProp.Default.SolarEdgeImportedStringCount = 0;
                drawingProp.Save();
            }
        }
    }
}
