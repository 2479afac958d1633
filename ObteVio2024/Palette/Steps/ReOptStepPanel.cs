/*
 * Provides the last palette step, which either queues AutoCAD commands into the active drawing or,
 * in demo mode, draws a sample summary in a modal window built from canned data. A click on the
 * summary or analysis button sets a shared in-flight flag, disables all three buttons, attaches
 * one-shot document command handlers and only then sends the command string. Those handlers later
 * clear the flag, re-enable the buttons and call Activate again. Activate reads the controller's
 * demo flag to decide which buttons show and what the status label says.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace ObteVio.Palette.Steps
{
    /// <summary>
    /// Step 8: "Project Summary". Sends the native LEAFPROJECTSUMMARY and ReOpt
    /// commands to the active drawing and opens the profile comparison report.
    /// In demo mode the summary button shows a canned sample summary instead.
    /// </summary>
    public class ReOptStepPanel : UserControl, IStepPanel
    {
        /// <summary>
        /// Colours are read once from the theme when the class is first used, so later changes to
        /// PaletteTheme.Primary or TextSecondary do not reach these fields.
        /// </summary>
        private static readonly Color BrandBlue = PaletteTheme.Primary;
        private static readonly Color TextSecondary = PaletteTheme.TextSecondary;

        // Fallback delay handed to the UI dispatcher when a sent command ends,
        // is cancelled or fails, so the panel refresh always runs.
        private const int RefreshFallbackMs = 750;

        private Button _btnReOpt;
        private Button _btnCompare;
        private Button _btnAnalysis;
        private Label _statusLabel;
        /// <summary>
        /// Shared by the summary and analysis buttons, so only one of the two commands can be
        /// pending at a time; the compare button never reads it.
        /// </summary>
        private bool _commandInFlight;

        public string StepName => "Project Summary";
        public string StepNumber => "8";
        public UserControl Control => this;
        /// <summary>
        /// Not read or written anywhere in this panel; whatever hosts the step sets and reads it.
        /// </summary>
        public StepStatus Status { get; set; }

        /// <summary>
        /// The last step never blocks moving on, and needs nothing from the drawing before it can
        /// be shown.
        /// </summary>
        public bool CanAdvance => true;

        public ReOptStepPanel()
        {
            BackColor = PaletteTheme.Surface;
            Dock = DockStyle.Fill;
            BuildLayout();
            // Theme is applied after BuildLayout so the controls it walks already exist.
            PaletteTheme.Apply(this);
        }

        public bool HasDrawingPrerequisites()
        {
            return true;
        }

        private void BuildLayout()
        {
            Panel root = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            FlowLayoutPanel flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(12, 8, 12, 8)
            };

            Label descLabel = new Label
            {
                Text = "Show the project summary: system totals, inverters, every sized cable, the checks run and the assumptions behind them.",
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Margin = new Padding(0, 0, 0, 6)
            };
            // The label is added first because the flow lays children out top-down in insertion
            // order.
            flow.Controls.Add(descLabel);

            _btnReOpt = new Button
            {
                Text = "Show Project Summary",
                Size = new Size(190, 32),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4),
                MinimumSize = new Size(0, 28),
                FlatStyle = FlatStyle.Flat,
                Font = PaletteTheme.SectionHeader,
                ForeColor = PaletteTheme.OnPrimary,
                BackColor = BrandBlue,
                Margin = new Padding(0, 4, 0, 8)
            };
            _btnReOpt.FlatAppearance.BorderSize = 0;
            _btnReOpt.Click += BtnReOpt_Click;
            PaletteHelpText.Set(_btnReOpt, "Show counts, power, cable sizing, checks and the assumptions behind them for this drawing.");
            // Primary action: filled brand colour with no border, while the two secondary buttons
            // below are outlined.
            flow.Controls.Add(_btnReOpt);

            // ReOpt Analysis: the web cost analysis, which requires LEAFLOGIN.
            _btnAnalysis = new Button
            {
                Text = "ReOpt Analysis",
                Size = new Size(190, 30),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4),
                MinimumSize = new Size(0, 28),
                FlatStyle = FlatStyle.Flat,
                Font = PaletteTheme.Body,
                ForeColor = BrandBlue,
                BackColor = PaletteTheme.Surface,
                Margin = new Padding(0, 0, 0, 8)
            };
            _btnAnalysis.FlatAppearance.BorderColor = BrandBlue;
            // Same sequence as the summary button but with no demo branch; Activate hides this
            // button in demo mode so it cannot be clicked there.
            _btnAnalysis.Click += (s, e) =>
            {
                if (_commandInFlight) return;
                _commandInFlight = true;
                SetCommandButtonsEnabled(false);
                // Handlers go on before the command is queued, so its end, cancel or fail event
                // cannot arrive before anything is listening for it.
                SubscribeCommandRefresh("ReOpt");
                SendCommand("ReOpt");
            };
            PaletteHelpText.Set(_btnAnalysis, "Open the ReOpt cost analysis (needs LEAFLOGIN and a geolocated drawing).");
            flow.Controls.Add(_btnAnalysis);

            _btnCompare = new Button
            {
                Text = "Compare Profiles",
                Size = new Size(190, 30),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4),
                MinimumSize = new Size(0, 28),
                FlatStyle = FlatStyle.Flat,
                Font = PaletteTheme.Body,
                ForeColor = BrandBlue,
                BackColor = PaletteTheme.Surface,
                Margin = new Padding(0, 0, 0, 8)
            };
            _btnCompare.FlatAppearance.BorderColor = BrandBlue;
            _btnCompare.Click += BtnCompare_Click;
            PaletteHelpText.Set(_btnCompare, "Compare saved ReOpt economics for two design profiles in the current drawing.");
            flow.Controls.Add(_btnCompare);

            _statusLabel = new Label
            {
                Text = "",
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 0)
            };
            // Starts empty; Activate, the demo summary and the command refresh fill it in.
            flow.Controls.Add(_statusLabel);

            // Keep descLabel wrapping to the panel width.
            flow.SizeChanged += (s, e) =>
            {
                // Subtracting the horizontal padding (12 + 12) keeps wrapped text inside the flow;
                // a 300-pixel-wide flow caps the label at 276 pixels, and a zero height means no
                // height limit.
                int availableWidth = flow.ClientSize.Width - flow.Padding.Horizontal;
                descLabel.MaximumSize = new Size(availableWidth, 0);
            };

            root.Controls.Add(flow);
            Controls.Add(root);
        }

        public void Activate()
        {
            // Null-conditional access treats a missing controller or state as non-demo mode.
            if (PaletteController.Instance?.State?.DemoMode == true)
            {
                if (_btnCompare != null) _btnCompare.Visible = false;
                if (_btnAnalysis != null) _btnAnalysis.Visible = false;
                if (_statusLabel != null)
                {
                    _statusLabel.Text = "Ready to show the sample project summary.";
                    _statusLabel.ForeColor = TextSecondary;
                }
                // Returning here leaves the demo status text in place instead of the live "Ready."
                // text.
                return;
            }
            if (_btnCompare != null) _btnCompare.Visible = true;
            if (_btnAnalysis != null) _btnAnalysis.Visible = true;
            // Only the text is reset here; a colour changed by the demo status stays as it was.
            if (_statusLabel != null) _statusLabel.Text = "Ready.";
        }

        public void Deactivate()
        {
        }

        /// <summary>
        /// In demo mode nothing is sent, so the flag and button states are left alone and the
        /// sample summary can be opened repeatedly.
        /// </summary>
        private void BtnReOpt_Click(object sender, EventArgs e)
        {
            // The _commandInFlight guard + button disable prevents a second
            // click from sending a duplicate command string while the first
            // run is still in progress.
            if (_commandInFlight) return;

            if (PaletteController.Instance?.State?.DemoMode == true)
            {
                ShowDemoProjectSummary();
                return;
            }

            _commandInFlight = true;
            SetCommandButtonsEnabled(false);
            SubscribeCommandRefresh("LEAFPROJECTSUMMARY");
            SendCommand("LEAFPROJECTSUMMARY");
        }

        /// <summary>
        /// Null checks let this run even if called before BuildLayout has created the buttons.
        /// </summary>
        private void SetCommandButtonsEnabled(bool enabled)
        {
            if (_btnReOpt != null) _btnReOpt.Enabled = enabled;
            if (_btnAnalysis != null) _btnAnalysis.Enabled = enabled;
            if (_btnCompare != null) _btnCompare.Enabled = enabled;
        }

        private void BtnCompare_Click(object sender, EventArgs e)
        {
            // Opens the profile comparison report form.
            using (ReoptCompareForm form = new ReoptCompareForm())
            {
                form.ShowDialog();
            }
        }

        /// <summary>
        /// Demo mode: opens a NoFocus-modal project-summary viewer with
        /// per-section labeled values and NEC references.
        /// </summary>
        private void ShowDemoProjectSummary()
        {
            // A null result makes the click do nothing, with no dialog and no status change.
            var canned = DemoModeController.Instance.GetCannedProjectSummaryResult();
            if (canned == null) return;

            NoFocusDemoModal.Show("Sample Project Summary", new Size(680, 720), dlg =>
            {
                // Running vertical cursor shared by addLine and the row code below; every control
                // is placed at the current y and then y moves past it.
                int y = 14;
                var labelColor = PaletteTheme.TextPrimary;
                var headingColor = PaletteTheme.Primary;
                Action<string, Font, Color> addLine = (text, font, color) =>
                {
                    var lbl = new Label
                    {
                        Text = text,
                        Font = font,
                        ForeColor = color,
                        AutoSize = false,
                        Location = new Point(18, y),
                        Size = new Size(644, 0)
                    };
                    // Height comes from measuring word-wrapped text at the fixed 644-pixel width;
                    // a line measuring 17 pixels at y = 14 gets height 19 and moves y to 37.
                    var measured = TextRenderer.MeasureText(text, font, new Size(644, 0), TextFormatFlags.WordBreak);
                    lbl.Size = new Size(644, measured.Height + 2);
                    dlg.Controls.Add(lbl);
                    y += lbl.Height + 4;
                };

                addLine(canned.ProjectName, PaletteTheme.StepTitle, labelColor);
                addLine(canned.Location, PaletteTheme.Body, TextSecondary);
                // Extra gap between the header block and the first section.
                y += 8;

                foreach (var section in canned.Sections)
                {
                    addLine(section.Heading, PaletteTheme.Badge, headingColor);
                    foreach (var line in section.Lines)
                    {
                        // Each row puts a 160-pixel label column at x = 28 and a 470-pixel value
                        // column at x = 192, both starting at the same y.
                        var labelLbl = new Label
                        {
                            Text = line.Label,
                            Font = PaletteTheme.Helper,
                            ForeColor = TextSecondary,
                            Location = new Point(28, y),
                            Size = new Size(160, 18)
                        };
                        var valueLbl = new Label
                        {
                            Text = line.Value,
                            Font = PaletteTheme.SectionHeader,
                            ForeColor = labelColor,
                            Location = new Point(192, y),
                            AutoSize = false,
                            Size = new Size(470, 0)
                        };
                        var measured = TextRenderer.MeasureText(line.Value, valueLbl.Font, new Size(470, 0), TextFormatFlags.WordBreak);
                        // A value never goes below 18 pixels tall; one measuring 16 gets 18, and
                        // one wrapping to 34 gets 36.
                        valueLbl.Size = new Size(470, Math.Max(18, measured.Height + 2));
                        dlg.Controls.Add(labelLbl);
                        dlg.Controls.Add(valueLbl);
                        // Single-line rows advance at least 20 pixels, so a value of height 18
                        // moves y by 20 while one of height 36 moves it by 38.
                        y += Math.Max(20, valueLbl.Height + 2);

                        // The reference line is drawn only when the row has one, directly under
                        // the value in the same column.
                        if (!string.IsNullOrEmpty(line.NecRef))
                        {
                            var refLbl = new Label
                            {
                                Text = line.NecRef,
                                Font = PaletteTheme.Helper,
                                ForeColor = PaletteTheme.TextSecondary,
                                Location = new Point(192, y),
                                AutoSize = false,
                                Size = new Size(470, 0)
                            };
                            var measured2 = TextRenderer.MeasureText(line.NecRef, refLbl.Font, new Size(470, 0), TextFormatFlags.WordBreak);
                            refLbl.Size = new Size(470, measured2.Height + 2);
                            dlg.Controls.Add(refLbl);
                            y += refLbl.Height + 4;
                        }
                    }
                    // Gap after each section before the next heading.
                    y += 8;
                }

                // Placed at the current y, right below the last section.
                var disclaimer = new Panel
                {
                    Location = new Point(18, y),
                    Size = new Size(644, 32),
                    BackColor = PaletteTheme.SurfaceSubtle
                };
                var disclaimerLbl = new Label
                {
                    Text = "Sample project - these numbers come from the bundled rooftop_demo.dwg walkthrough. Real projects render this report from your live design state.",
                    Font = PaletteTheme.Helper,
                    ForeColor = TextSecondary,
                    Location = new Point(8, 4),
                    Size = new Size(628, 24)
                };
                disclaimer.Controls.Add(disclaimerLbl);
                dlg.Controls.Add(disclaimer);
                y += disclaimer.Height + 8;

                var okBtn = new Button
                {
                    Text = "OK",
                    Size = new Size(96, 30),
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    Padding = new Padding(10, 4, 10, 4),
                    MinimumSize = new Size(0, 28),
                    Location = new Point(dlg.ClientSize.Width - 96 - 18, dlg.ClientSize.Height - 30 - 14),
                    Anchor = AnchorStyles.Right | AnchorStyles.Bottom,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = BrandBlue,
                    ForeColor = PaletteTheme.OnPrimary,
                    Font = PaletteTheme.SectionHeader
                };
                okBtn.FlatAppearance.BorderSize = 0;
                okBtn.Click += (s, e) => dlg.Close();
                // Makes Enter close the dialog through the same click handler.
                dlg.AcceptButton = okBtn;
                dlg.Controls.Add(okBtn);
                // The client area grows only when the button's bottom plus a 14-pixel margin
                // exceeds the current height, for example if AutoSize makes the button taller than
                // 30 pixels; it never shrinks.
                int neededHeight = okBtn.Bottom + 14;
                if (neededHeight > dlg.ClientSize.Height)
                {
                    dlg.ClientSize = new Size(dlg.ClientSize.Width, neededHeight);
                }
            }, () =>
            {
                // This last delegate passed to NoFocusDemoModal.Show marks the walkthrough as
                // complete in the panel's status label.
                if (_statusLabel != null)
                {
                    _statusLabel.Text = "✓  Project summary previewed. Walkthrough complete.";
                    _statusLabel.ForeColor = PaletteTheme.Primary;
                }
            });
        }

        /// <summary>
        /// Registers one-shot CommandEnded + CommandCancelled + CommandFailed
        /// handlers on the active document, filtered by the global command
        /// name. The handlers unsubscribe themselves and hand the panel
        /// refresh to PaletteUiDispatch, which re-enables the buttons and
        /// reactivates the panel.
        /// </summary>
        private void SubscribeCommandRefresh(string expectedCommand)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active drawing the command cannot be sent either, so the in-flight state is
            // undone at once; otherwise the buttons would stay disabled with no event to re-enable
            // them.
            if (doc == null)
            {
                _commandInFlight = false;
                SetCommandButtonsEnabled(true);
                return;
            }

            // Captured by the local functions below, so DoRefresh can dispose the handle that the
            // dispatch call returned.
            IDisposable? refreshDispatch = null;

            void OnEnd(object? s, CommandEventArgs ea)
            {
                // Events from other commands, including any that the leading escapes cancel, are
                // ignored and the handlers stay attached until the expected name arrives; the
                // comparison is case-insensitive.
                if (!string.Equals(ea.GlobalCommandName, expectedCommand, StringComparison.OrdinalIgnoreCase))
                    return;
                // Detaching before scheduling means a second matching event cannot queue a second
                // refresh.
                Unsubscribe();
                refreshDispatch = PaletteUiDispatch.RunOnceWhenIdleOrPumped(
                    DoRefresh, RefreshFallbackMs, null);
            }

            // One handler serves both the cancelled and the failed events, since either outcome
            // needs the same refresh as a normal end.
            void OnCancelOrFail(object? s, CommandEventArgs ea)
            {
                if (!string.Equals(ea.GlobalCommandName, expectedCommand, StringComparison.OrdinalIgnoreCase))
                    return;
                Unsubscribe();
                refreshDispatch = PaletteUiDispatch.RunOnceWhenIdleOrPumped(
                    DoRefresh, RefreshFallbackMs, null);
            }

            void DoRefresh()
            {
                refreshDispatch?.Dispose();
                // Clearing the flag here, not in the event handlers, keeps the buttons disabled
                // until the dispatched refresh actually runs.
                _commandInFlight = false;
                SetCommandButtonsEnabled(true);
                try { Activate(); } catch { /* Activate must not fail the refresh path */ }
            }

            void Unsubscribe()
            {
                // All three handlers are removed together because whichever event comes first ends
                // the wait.
                doc.CommandEnded     -= OnEnd;
                doc.CommandCancelled -= OnCancelOrFail;
                doc.CommandFailed    -= OnCancelOrFail;
            }

            doc.CommandEnded     += OnEnd;
            doc.CommandCancelled += OnCancelOrFail;
            doc.CommandFailed    += OnCancelOrFail;
        }

        private void SendCommand(string commandName)
        {
            // Two escapes cancel any active command before sending.
            Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Focus();
            // The trailing newline submits the command. Per the SendStringToExecute arguments, the
            // document is activated, inactive documents are not wrapped up, and the command is not
            // echoed on the command line.
            doc.SendStringToExecute("\x1B\x1B" + commandName + "\n", true, false, false);
        }
    }
}
