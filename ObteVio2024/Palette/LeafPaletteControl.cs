/*
 * Builds the docked wizard palette that guides a drawing through the steps of a workflow. Its
 * regions are a header (project title, location subtitle, flow selector, settings cog), a progress
 * strip of step indicators, a content area hosting the current step's control, a footer with Back,
 * Next and a status line, and a hidden sample-mode banner. The singleton PaletteController owns
 * the step list, current index and flow. This control rebuilds itself in RefreshUI whenever the
 * controller raises StepChanged, and the Back, Next, indicator and selector clicks call back into
 * the controller. Project details are read from and written to DrawingProperties under a document
 * lock, and event subscriptions made at construction are removed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ObteVio.Palette
{
    using Rectangle = System.Drawing.Rectangle;
    /// <summary>
    /// UserControl hosted in the palette. It does not create a controller of its own; it attaches
    /// to the shared PaletteController instance when it is constructed.
    /// </summary>
    public class LeafPaletteControl : UserControl
    {
        /// <summary>
        /// Primary-colour aliases: brand, completed and active all resolve to the theme primary.
        /// Because these are static readonly fields, they are evaluated once when the type
        /// initializes, which is before the constructor's PaletteTheme.Refresh call.
        /// </summary>
        public static readonly System.Drawing.Color BrandBlue = PaletteTheme.Primary;
        public static readonly System.Drawing.Color StepCompleted = PaletteTheme.Primary;
        public static readonly System.Drawing.Color StepActive = PaletteTheme.Primary;

        /// <summary>Backward-only step navigation: a click may go only to a step before the current one.</summary>
        public static bool CanNavigateToStep(int targetIndex, int currentIndex)
            => targetIndex >= 0 && targetIndex < currentIndex;

        /// <summary>
        /// Expression-bodied properties read PaletteTheme on every access, so they follow later
        /// theme refreshes. Blocked steps share the border colour, and stale and
        /// ready-with-warnings steps share the warning colour.
        /// </summary>
        public static Color BackgroundWhite  => PaletteTheme.Surface;
        public static Color SubtleGray       => PaletteTheme.SurfaceSubtle;
        public static Color TextPrimary      => PaletteTheme.TextPrimary;
        public static Color TextSecondary    => PaletteTheme.TextSecondary;
        public static Color CardBorder       => PaletteTheme.Border;
        public static Color StepBlocked      => PaletteTheme.Border;
        public static Color StepStale        => PaletteTheme.Warning;
        public static Color StepReadyWithWarnings => PaletteTheme.Warning;
        /// <summary>
        /// Sample-mode banner colours: a subtle background, with the border rule and text both in
        /// the warning colour.
        /// </summary>
        public static Color DemoBannerBg => PaletteTheme.SurfaceSubtle;
        public static Color DemoBannerBorder => PaletteTheme.Warning;
        public static Color DemoBannerText => PaletteTheme.Warning;

        // Demo mode banner
        private Panel        _demoBanner;
        private Label        _demoBannerLabel;
        private Button       _demoExitButton;

        /// <summary>
        /// The four docked regions. Their stacking is decided by the order in which
        /// InitializeLayout adds them to Controls.
        /// </summary>
        private Panel        _headerPanel;
        private Panel        _progressPanel;
        private Panel        _contentPanel;
        private Panel        _footerPanel;
        private LinkLabel    _titleLabel;
        private Label        _subtitleLabel;
        private Button       _settingsCogButton;
        private ComboBox     _flowSelector;
        private Label        _flowHelpLabel;
        /// <summary>
        /// Created lazily on the first cog click and then reused. It is shown in place of the
        /// current step while _settingsVisible is true.
        /// </summary>
        private ObteVio.Palette.Steps.SettingsStepPanel _settingsPanel;
        /// <summary>
        /// True while the settings overlay occupies the content area. The cog's paint colour and
        /// RefreshUI's overlay-closing branch both read it.
        /// </summary>
        private bool         _settingsVisible;
        /// <summary>
        /// Re-entrancy guard for RefreshUI, set for the duration of one refresh and cleared in its
        /// finally block.
        /// </summary>
        private bool         _refreshing;
        private Button       _backButton;
        private Label        _statusLabel;
        private Button       _nextButton;
        /// <summary>
        /// Indicator labels in step order. The list is cleared and refilled on every
        /// RebuildProgressBar, so entries never outlive one rebuild.
        /// </summary>
        private List<Label>  _stepIndicators = new List<Label>();
        /// <summary>
        /// Each tooltip component is owned by this control and disposed in Dispose. _stepTooltip is
        /// emptied on each progress rebuild because its target labels are disposed there.
        /// </summary>
        private readonly ToolTip _stepTooltip = new ToolTip();
        private readonly ToolTip _flowTooltip = new ToolTip();
        private readonly ToolTip _backTooltip = new ToolTip();

        private PaletteController _controller;

        /// <summary>
        /// Order matters here. The theme must be refreshed before any control reads fonts and
        /// colours, and the layout must exist before AttachController, whose RefreshUI touches
        /// every panel.
        /// </summary>
        public LeafPaletteControl()
        {
            PaletteTheme.Refresh();
            InitializeLayout();
            AttachController();
        }

        /// <summary>
        /// Subscribes to the controller, demo-mode and deep-search events before the first
        /// RefreshUI, so changes raised during that refresh are still delivered.
        /// AlignFlowToDrawingLayers runs before the refresh so the first render uses the flow it
        /// settles on.
        /// </summary>
        private void AttachController()
        {
            _controller = PaletteController.Instance;
            _controller.StepChanged += Controller_StepChanged;
            DemoModeController.Instance.DemoModeChanged += DemoMode_Changed;
            DeepSearchPoller.UnseenStateChanged += DeepSearchUnseen_Changed;
            _controller.AlignFlowToDrawingLayers();
            RefreshUI();
            // Called after the refresh, with whatever flow the controller holds at that point.
            PaletteController.EnsureInstallationDesignMatchesFlow(_controller.CurrentFlowType);
        }

        /// <summary>
        /// Opens project setup only when the drawing lacks a project name or a ZIP code. If reading
        /// the properties throws, it returns without showing anything. Example: a drawing with a
        /// name but an empty ZIP opens the dialog prefilled with that name.
        /// </summary>
        private void ShowProjectSetupGateIfNeeded()
        {
            string existingName = "";
            string existingZip = "";
            string existingCity = "";
            string existingState = "";
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Document doc =
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    // Property reads happen under LockDocument, the same pattern used for every
                    // DrawingProperties access in this control.
                    using (doc.LockDocument())
                    {
                        DrawingProperties props = new DrawingProperties();
                        existingName = props.Default.ProjectName ?? "";
                        existingZip = props.Default.ProjectZipCode ?? "";
                        existingCity = props.Default.ProjectCity ?? "";
                        existingState = props.Default.ProjectState ?? "";
                    }
                }
            }
            catch
            {
                // A failed read ends the gate rather than prompting with blank fields.
                return;
            }

            // Both name and ZIP must be non-empty to skip the dialog; city and state are not
            // checked.
            if (!string.IsNullOrEmpty(existingName) && !string.IsNullOrEmpty(existingZip))
                return;

            ShowProjectSetupDialog(existingName, existingZip, existingCity, existingState);
        }

        /// <summary>
        /// Shows the modal project dialog prefilled with the given values and the current flow. On
        /// OK it saves name, ZIP, resolved city, state and coordinates, switches flow if the dialog
        /// chose a different one, and refreshes the title. On Cancel it records LeafProjectCanceled
        /// on the drawing. Any other result changes nothing.
        /// </summary>
        private void ShowProjectSetupDialog(
            string currentName,
            string currentZip,
            string currentCity,
            string currentState)
        {
            using (ProjectLocationDialog dialog =
                   new ProjectLocationDialog(currentName, currentZip, currentCity, currentState, _controller.CurrentFlowType))
            {
                // The palette is disabled while the dialog is open and restored in finally, so an
                // exception from ShowModalDialog still re-enables it. The prior Enabled value is
                // restored rather than forced to true.
                bool wasEnabled = this.Enabled;
                this.Enabled = false;
                DialogResult dr;
                try
                {
                    // AutoCAD's ShowModalDialog shows the dialog modally over the application
                    // window.
                    dr = AcAp.ShowModalDialog(dialog);
                }
                finally
                {
                    this.Enabled = wasEnabled;
                }

                if (dr == DialogResult.OK)
                {
                    try
                    {
                        Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application
                            .DocumentManager.MdiActiveDocument;
                        if (doc != null)
                        {
                            using (doc.LockDocument())
                            {
                                // City, state, latitude and longitude come from the dialog's
                                // resolved values, not from raw input. Save persists them to the
                                // drawing.
                                DrawingProperties props = new DrawingProperties();
                                props.Default.ProjectName = dialog.ProjectName;
                                props.Default.ProjectZipCode = dialog.ZipCode;
                                props.Default.ProjectCity = dialog.ResolvedCity;
                                props.Default.ProjectState = dialog.ResolvedState;
                                props.Default.ProjectLatitude = dialog.ResolvedLat;
                                props.Default.ProjectLongitude = dialog.ResolvedLon;
                                props.Save();
                            }
                        }
                    }
                    catch
                    {
                    }

                    // The flow change runs even if the save above threw, because that exception is
                    // caught and ignored.
                    if (dialog.SelectedFlowType != _controller.CurrentFlowType)
                        _controller.SetFlow(dialog.SelectedFlowType);

                    // Title and subtitle are re-read from the drawing, so they show what was
                    // actually stored.
                    RefreshLocationLabel();
                    return;
                }

                if (dr == DialogResult.Cancel)
                {
                    try
                    {
                        Document cancelDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application
                            .DocumentManager.MdiActiveDocument;
                        if (cancelDoc != null)
                        {
                            using (cancelDoc.LockDocument())
                            {
                                DrawingProperties props = new DrawingProperties();
                                // Records on the drawing that the user dismissed project setup.
                                props.Default.LeafProjectCanceled = true;
                                props.Save();
                            }
                        }
                    }
                    catch
                    {
                    }

                    return;
                }
            }
        }

        /// <summary>
        /// The deep-search poller may raise this event off the UI thread. BeginInvoke posts the
        /// rebuild to the control's thread, and the IsDisposed check skips work once the control is
        /// gone.
        /// </summary>
        private void DeepSearchUnseen_Changed(object sender, EventArgs e)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
                BeginInvoke(new Action(RebuildProgressBar));
            else
                RebuildProgressBar();
        }

        /// <summary>
        /// Uses the same marshalling as the deep-search handler, here to update the banner's
        /// visibility.
        /// </summary>
        private void DemoMode_Changed(object sender, EventArgs e)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
                BeginInvoke(new Action(RefreshDemoBanner));
            else
                RefreshDemoBanner();
        }

        /// <summary>
        /// Creates every child control once, with fixed starting sizes. Real widths and
        /// right-aligned positions come from RepositionControls, which runs at the end of this
        /// method and on every Resize.
        /// </summary>
        private void InitializeLayout()
        {
            BackColor = BackgroundWhite;
            Dock = DockStyle.Fill;
            Font = PaletteTheme.Body;

            // === HEADER PANEL ===
            _headerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 118,
                BackColor = BackgroundWhite,
                Padding = new Padding(14, 8, 14, 4)
            };

            // The title is a LinkLabel so that clicking it reopens the project dialog.
            // AutoEllipsis trims long project names.
            _titleLabel = new LinkLabel
            {
                Text = "Project Name",
                Font = PaletteTheme.StepTitle,
                ForeColor = TextPrimary,
                LinkColor = TextPrimary,
                ActiveLinkColor = BrandBlue,
                VisitedLinkColor = TextPrimary,
                AutoSize = false,
                AutoEllipsis = true,
                Size = new Size(260, 28),
                Location = new Point(14, 6)
            };
            _titleLabel.LinkClicked += TitleLabel_Click;
            _headerPanel.Controls.Add(_titleLabel);

            _subtitleLabel = new Label
            {
                Text = "",
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = false,
                AutoEllipsis = true,
                Size = new Size(260, 22),
                Location = new Point(15, 32)
            };
            _headerPanel.Controls.Add(_subtitleLabel);

            _flowSelector = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = PaletteTheme.Helper,
                Size = new Size(220, 24),
                FlatStyle = FlatStyle.Flat
            };
            // Item order matches the index switch in FlowSelector_Changed: 0 Rooftop, 1
            // GroundMount, 2 GroundMountPhysical, 3 SolarEdge, 4 PvcaseParity. Reordering the
            // items requires changing that switch as well.
            _flowSelector.Items.AddRange(new object[]
            {
                PaletteFlowDescriptions.DisplayName(FlowType.Rooftop),
                PaletteFlowDescriptions.DisplayName(FlowType.GroundMount),
                PaletteFlowDescriptions.DisplayName(FlowType.GroundMountPhysical),
                PaletteFlowDescriptions.DisplayName(FlowType.SolarEdge),
                PaletteFlowDescriptions.DisplayName(FlowType.PvcaseParity)
            });
            // Set before the handler is attached, so this initial selection does not trigger a
            // flow change.
            _flowSelector.SelectedIndex = 0;
            _flowSelector.SelectedIndexChanged += FlowSelector_Changed;
            _headerPanel.Controls.Add(_flowSelector);
            _flowHelpLabel = new Label
            {
                Text = PaletteFlowDescriptions.HelpText(FlowType.Rooftop),
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoEllipsis = true,
                TextAlign = System.Drawing.ContentAlignment.TopRight
            };
            _headerPanel.Controls.Add(_flowHelpLabel);
            // The tooltips repeat the help text because the label may be ellipsized.
            // UpdateFlowHelp keeps the label and both tooltips in sync.
            _flowTooltip.SetToolTip(_flowSelector, _flowHelpLabel.Text);
            _flowTooltip.SetToolTip(_flowHelpLabel, _flowHelpLabel.Text);

            // The button has no Text. SettingsCog_Paint draws a gear glyph whose colour shows
            // whether settings are open.
            _settingsCogButton = new Button
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4),
                MinimumSize = new Size(0, 28),
                Size = new Size(28, 28),
                FlatStyle = FlatStyle.Flat,
                BackColor = BackgroundWhite,
                ForeColor = TextSecondary,
                Cursor = Cursors.Hand,
                TabStop = false
            };
            _settingsCogButton.FlatAppearance.BorderSize = 0;
            _settingsCogButton.FlatAppearance.MouseOverBackColor = PaletteTheme.Border;
            _settingsCogButton.Paint += SettingsCog_Paint;
            _settingsCogButton.Click += SettingsCog_Click;
            _settingsCogButton.AccessibleName = "Settings";
            var workflowSettingsTooltip = new ToolTip();
            PaletteHelpText.Set(_settingsCogButton, "Open workflow settings for layers, display options, and StringSizer-derived defaults.", workflowSettingsTooltip);
            _headerPanel.Controls.Add(_settingsCogButton);

            // === PROGRESS PANEL ===
            _progressPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 40,
                BackColor = SubtleGray,
                Padding = new Padding(6, 4, 6, 4)
            };

            // === FOOTER PANEL ===
            _footerPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 76,
                BackColor = SubtleGray,
                Padding = new Padding(12, 7, 12, 7)
            };

            _backButton = new Button
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4),
                MinimumSize = new Size(0, 28),
                Text = "← Back",
                Size = new Size(72, 30),
                FlatStyle = FlatStyle.Flat,
                ForeColor = TextSecondary,
                Font = PaletteTheme.Helper,
                Location = new Point(12, 8)
            };
            PaletteTheme.StyleSecondary(_backButton);
            // Back delegates to the controller. RefreshUI enables the button only when the current
            // index is above zero.
            _backButton.Click += (s, e) => _controller?.GoBack();
            PaletteHelpText.Set(_backButton, "Return to the previous workflow step.", null);
            _footerPanel.Controls.Add(_backButton);

            _statusLabel = new Label
            {
                Text = "",
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = false,
                AutoEllipsis = true,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            };
            _footerPanel.Controls.Add(_statusLabel);

            _nextButton = new Button
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4),
                MinimumSize = new Size(0, 28),
                Text = "Next →",
                Size = new Size(72, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = BrandBlue,
                ForeColor = PaletteTheme.OnPrimary,
                Font = PaletteTheme.SectionHeader
            };
            PaletteTheme.StylePrimary(_nextButton);
            // Recolours Next on every change of Enabled: primary with a hand cursor when enabled,
            // border grey with secondary text and the default cursor when disabled.
            _nextButton.EnabledChanged += (s, e) =>
            {
                if (_nextButton.Enabled)
                {
                    _nextButton.BackColor = BrandBlue;
                    _nextButton.ForeColor = PaletteTheme.OnPrimary;
                    _nextButton.Cursor = Cursors.Hand;
                }
                else
                {
                    _nextButton.BackColor = PaletteTheme.Border;
                    _nextButton.ForeColor = PaletteTheme.TextSecondary;
                    _nextButton.Cursor = Cursors.Default;
                }
            };
            // The controller decides whether the step advances. RefreshUI mirrors step.CanAdvance
            // into Enabled, so a disabled button never raises Click.
            _nextButton.Click += (s, e) =>
            {
                _controller?.AdvanceStep();
            };
            PaletteHelpText.Set(_nextButton, "Advance to the next workflow step when the current step is complete.", null);
            _footerPanel.Controls.Add(_nextButton);

            // === CONTENT PANEL ===
            _contentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = BackgroundWhite
            };

            // Hidden until RefreshDemoBanner finds DemoMode set in the controller state.
            _demoBanner = new Panel
            {
                Dock = DockStyle.Top,
                Height = 36,
                BackColor = DemoBannerBg,
                Padding = new Padding(14, 6, 8, 6),
                Visible = false
            };
            // Draws a one-pixel warning-coloured rule along the banner's bottom edge. The pen is
            // created and disposed on each paint.
            _demoBanner.Paint += (s, e) =>
            {
                using (var p = new Pen(DemoBannerBorder, 1))
                {
                    e.Graphics.DrawLine(p, 0, _demoBanner.Height - 1,
                        _demoBanner.Width, _demoBanner.Height - 1);
                }
            };

            _demoBannerLabel = new Label
            {
                Text = "Sample project - changes are discarded when you exit",
                Font = PaletteTheme.SectionHeader,
                ForeColor = DemoBannerText,
                BackColor = DemoBannerBg,
                AutoSize = true,
                Location = new Point(14, 9)
            };
            _demoBanner.Controls.Add(_demoBannerLabel);

            _demoExitButton = new Button
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4),
                MinimumSize = new Size(0, 28),
                Text = "Exit Sample",
                Size = new Size(96, 24),
                FlatStyle = FlatStyle.Flat,
                BackColor = PaletteTheme.Surface,
                ForeColor = DemoBannerText,
                Font = PaletteTheme.SectionHeader,
                Cursor = Cursors.Hand,
                TabStop = false
            };
            _demoExitButton.FlatAppearance.BorderColor = DemoBannerBorder;
            _demoExitButton.Click += DemoExit_Click;
            _demoBanner.Controls.Add(_demoExitButton);

            // WinForms docks controls in reverse order of addition. Adding the Fill panel first
            // lets it take only the space left over, and the last-added top panel stacks highest:
            // banner above header above progress, with the footer at the bottom.
            Controls.Add(_contentPanel);   // Fill first
            Controls.Add(_footerPanel);    // Bottom
            Controls.Add(_progressPanel);  // Top
            Controls.Add(_headerPanel);    // Top
            Controls.Add(_demoBanner);     // Top-most so sample mode is unmissable

            Resize += (s, e) => RepositionControls();

            PaletteTheme.StyleSecondary(_demoExitButton);

            // First layout pass, run before the control has its final docked size; the Resize
            // handler repeats it.
            RepositionControls();
        }

        /// <summary>
        /// Recomputes positions and widths from the current client sizes. Each block is
        /// null-guarded, and each width is clamped to at least 1 so a collapsed palette never gets
        /// a zero or negative size.
        /// </summary>
        private void RepositionControls()
        {
            if (_demoExitButton != null && _demoBanner != null)
            {
                // Pins Exit Sample 8 px from the banner's right edge. Example: a 300 px banner and
                // a 96 px button give x = 196.
                _demoExitButton.Location = new Point(
                    _demoBanner.ClientSize.Width - _demoExitButton.Width - 8, 6);
            }

            if (_demoBannerLabel != null && _demoBanner != null && _demoExitButton != null)
            {
                // The label switches to a fixed size so AutoEllipsis can trim the message to the
                // space left of the exit button, which is its Left minus 20.
                _demoBannerLabel.AutoSize = false;
                _demoBannerLabel.AutoEllipsis = true;
                _demoBannerLabel.Size = new Size(
                    Math.Max(1, _demoExitButton.Left - 20), 24);
            }

            if (_flowSelector != null && _headerPanel != null)
            _flowSelector.Location = new Point(14, 56);

            // The selector leaves 64 px on the right for the cog button. Example: a 320 px header
            // gives a 256 px selector.
            if (_flowSelector != null && _headerPanel != null)
                _flowSelector.Width = Math.Max(1, _headerPanel.ClientSize.Width - 64);

            // The cog is right-aligned with a 14 px margin, at y 54, two pixels above the
            // selector's top.
            if (_settingsCogButton != null && _flowSelector != null && _headerPanel != null)
                _settingsCogButton.Location = new Point(_headerPanel.ClientSize.Width - _settingsCogButton.Width - 14, 54);

            if (_flowHelpLabel != null && _flowSelector != null && _headerPanel != null)
            {
                // The help label spans the header minus 14 px on each side and sits below the
                // selector at y 84, two text lines high.
                int labelWidth = Math.Max(1, _headerPanel.ClientSize.Width - 28);
                _flowHelpLabel.Size = new Size(labelWidth, 30);
                _flowHelpLabel.Location = new Point(14, 84);
            }

            if (_titleLabel != null && _headerPanel != null)
                _titleLabel.Size = new Size(Math.Max(1, _headerPanel.ClientSize.Width - 28), 28);

            if (_subtitleLabel != null && _headerPanel != null)
                _subtitleLabel.Size = new Size(Math.Max(1, _headerPanel.ClientSize.Width - 30), 22);

            // Next is right-aligned with a 12 px margin; Back keeps its fixed position on the
            // left.
            if (_nextButton != null && _footerPanel != null)
                _nextButton.Location = new Point(_footerPanel.ClientSize.Width - _nextButton.Width - 12, 8);

            if (_statusLabel != null && _footerPanel != null)
            {
                // The status line sits under the buttons at y 48 and spans the footer minus 12 px
                // per side. RefreshUI reapplies the same geometry.
                _statusLabel.Location = new Point(12, 48);
                _statusLabel.Size = new Size(
                    Math.Max(1, _footerPanel.ClientSize.Width - 24), 22);
            }

            // Indicator widths and row wrapping depend on the panel width, so the bar is rebuilt
            // on every reposition.
            RebuildProgressBar();
        }

        /// <summary>
        /// Discards and recreates every label in the progress strip. A title label at the top shows
        /// the active step's number and name. Below it, from y 40, one indicator per step is placed
        /// left to right, the active one wider, wrapping to a new row when it would pass the right
        /// edge. The panel height is then set to fit the last row.
        /// </summary>
        private void RebuildProgressBar()
        {
            _progressPanel.SuspendLayout();
            // Old controls are copied out before Clear so they can be disposed afterwards, because
            // Clear only removes them and does not release them.
            var oldControls = new Control[_progressPanel.Controls.Count];
            _progressPanel.Controls.CopyTo(oldControls, 0);
            _progressPanel.Controls.Clear();
            foreach (Control oldControl in oldControls)
                oldControl.Dispose();
            _stepIndicators.Clear();
            // The tooltip entries still point at the disposed labels, so they are dropped too.
            _stepTooltip.RemoveAll();

            // With no controller or no steps, the strip is left empty, and layout is still resumed
            // so the suspend is balanced.
            if (_controller == null || _controller.Steps.Count == 0) { _progressPanel.ResumeLayout(true); return; }

            int stepCount = _controller.Steps.Count;
            int availableWidth = _progressPanel.ClientSize.Width - 12;
            const int circleWidth = 26;
            // The active width is whatever remains after every other step takes 28 px (a 26 px
            // circle plus a 2 px gap), clamped to 100–140. Example: 8 steps in a 300 px panel
            // leave 288 − 7·28 = 92, raised to 100. With 3 steps, 288 − 56 = 232, capped at 140.
            int activeWidth = Math.Min(140, Math.Max(100, availableWidth - ((stepCount - 1) * (circleWidth + 2))));
            int rowHeight = 32;
            int x = 6;
            // Indicators start below the 32 px title label placed at y 4.
            int y = 40;

            // Indexing relies on CurrentStepIndex lying within Steps; the empty list was handled
            // above.
            IStepPanel activeStep = _controller.Steps[_controller.CurrentStepIndex];
            // A "GM: " prefix is stripped from step names wherever they are displayed, here and in
            // the indicators.
            _progressPanel.Controls.Add(new Label
            {
                Name = "CurrentStepTitle",
                Text = activeStep.StepNumber + "  " + activeStep.StepName.Replace("GM: ", ""),
                Font = PaletteTheme.StepTitle,
                ForeColor = PaletteTheme.TextPrimary,
                BackColor = PaletteTheme.SurfaceSubtle,
                AutoSize = false,
                AutoEllipsis = true,
                Location = new Point(6, 4),
                Size = new Size(Math.Max(1, availableWidth), 32)
            });

            for (int i = 0; i < stepCount; i++)
            {
                IStepPanel step = _controller.Steps[i];
                int width = i == _controller.CurrentStepIndex ? activeWidth : circleWidth;
                // Wrap check. Example: in a 300 px panel with x at 270, a 26 px circle ends at
                // 296, which exceeds 294, so it moves to x 6 on a row 34 px lower.
                if (x + width > _progressPanel.ClientSize.Width - 6)
                {
                    x = 6;
                    y += rowHeight + 2;
                }

                // Tag carries the step index so PaintStepIndicator can decide at paint time
                // whether this indicator is the current step.
                var indicator = new Label
                {
                    Text = i == _controller.CurrentStepIndex
                        ? step.StepNumber + " " + step.StepName.Replace("GM: ", "")
                        : step.StepNumber,
                    AutoEllipsis = true,
                    Size = new Size(width, rowHeight),
                    Location = new Point(x, y),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = PaletteTheme.SectionHeader,
                    ForeColor = PaletteTheme.OnPrimary,
                    Cursor = Cursors.Default,
                    Tag = i
                };

                // Sets the base colours and the cursor. The Paint handler below clears the surface
                // and draws its own circle and text.
                UpdateIndicatorColor(indicator, step.Status, i == _controller.CurrentStepIndex);
                x += indicator.Width + 2;
                // step is declared inside the loop body, so each lambda captures its own step.
                indicator.Paint += (s, e) => PaintStepIndicator(indicator, step, e.Graphics);

                // Copies i into a local so each click handler keeps its own index. A for-loop
                // variable is shared across iterations and would otherwise be seen at its final
                // value.
                int stepIndex = i;
                indicator.Click += (s, e) =>
                {
                    // Only earlier steps respond, so a click on the current or a later step is
                    // ignored.
                    if (CanNavigateToStep(stepIndex, _controller.CurrentStepIndex))
                        _controller.NavigateToStep(stepIndex);
                };

                _stepTooltip.SetToolTip(indicator, step.StepName);
                _stepIndicators.Add(indicator);
                _progressPanel.Controls.Add(indicator);

                // Red unseen dot on Step 3
                if (i == 2 && i != _controller.CurrentStepIndex
                    && DeepSearchPoller.UnseenImprovementCount > 0)
                {
                    // The dot appears only when index 2 is not the current step and the poller
                    // reports unseen improvements. It is a child of the indicator, anchored to its
                    // top-right corner. It repeats the backward-only click rule because clicks on
                    // a child label do not reach the indicator.
                    var dot = new Label
                    {
                        Text = "●",
                        AutoSize = false,
                        Size = new Size(12, 12),
                        TextAlign = ContentAlignment.MiddleCenter,
                        Font = PaletteTheme.Badge,
                        ForeColor = PaletteTheme.Danger,
                        BackColor = Color.Transparent,
                        Parent = indicator,
                        Location = new Point(indicator.Width - 14, 0),
                        Anchor = AnchorStyles.Top | AnchorStyles.Right
                    };
                    _stepTooltip.SetToolTip(dot,
                        "Deep search found a better solution - click Step 3 to review");
                    dot.Click += (s, e) =>
                    {
                        if (CanNavigateToStep(stepIndex, _controller.CurrentStepIndex))
                            _controller.NavigateToStep(stepIndex);
                    };
                }
            }

            // The height follows the last row. Example: a single row at y 40 gives 40 + 32 + 4 =
            // 76 px.
            _progressPanel.Height = y + rowHeight + 4;
            _progressPanel.ResumeLayout(true);
        }

        /// <summary>
        /// The hand cursor marks complete and stale steps. Which clicks actually navigate is
        /// decided separately by CanNavigateToStep.
        /// </summary>
        private void UpdateIndicatorColor(Label indicator, StepStatus status, bool isActive)
        {
            indicator.BackColor = PaletteTheme.SurfaceSubtle;
            indicator.ForeColor = isActive
                ? PaletteTheme.Primary
                : PaletteTheme.TextSecondary;

            indicator.Cursor = status == StepStatus.Complete || status == StepStatus.Stale
                ? Cursors.Hand
                : Cursors.Default;
        }

        /// <summary>
        /// Custom paint for one indicator. It clears the label to the subtle surface and draws a
        /// circle of at most 24 px at its left edge. The circle holds a check mark for completed
        /// non-active steps and the step number otherwise. The active indicator gets a 2 px primary
        /// ring plus its name beside the circle.
        /// </summary>
        private void PaintStepIndicator(Label indicator, IStepPanel step, Graphics graphics)
        {
            // Active state is recomputed from Tag on every paint instead of being captured when
            // the label was built.
            bool isActive = (int)indicator.Tag == _controller.CurrentStepIndex;
            bool isCompletedNumber = step.Status == StepStatus.Complete && !isActive;
            graphics.Clear(PaletteTheme.SurfaceSubtle);
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // The diameter fits the label with a 1 px margin and is capped at 24. Example: a 26×32
            // indicator gives min(24, 24, 30) = 24, centred at y (32 − 24) / 2 = 4.
            int diameter = Math.Min(24, Math.Min(indicator.Width - 2, indicator.Height - 2));
            var circle = new Rectangle(1, (indicator.Height - diameter) / 2, diameter, diameter);
            using (var fill = new SolidBrush(isCompletedNumber ? PaletteTheme.Primary : PaletteTheme.Surface))
            using (var pen = new Pen(isActive || isCompletedNumber ? PaletteTheme.Primary : PaletteTheme.Border, isActive ? 2 : 1))
            {
                graphics.FillEllipse(fill, circle);
                graphics.DrawEllipse(pen, circle);
            }

            // The check mark or number is centred in the circle's rectangle. Its colour is
            // on-primary over a filled circle, primary when active, and secondary text otherwise.
            TextRenderer.DrawText(
                graphics,
                isCompletedNumber ? "✓" : step.StepNumber,
                PaletteTheme.StepNumber,
                circle,
                isCompletedNumber ? PaletteTheme.OnPrimary : isActive ? PaletteTheme.Primary : PaletteTheme.TextSecondary,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            if (isActive)
            {
                // The name fills the width right of the circle plus a 4 px gap, kept at least 1 px
                // wide. It is drawn on a single line with an end ellipsis.
                TextRenderer.DrawText(
                    graphics,
                    step.StepName.Replace("GM: ", ""),
                    PaletteTheme.Helper,
                    new Rectangle(circle.Right + 4, 0, Math.Max(1, indicator.Width - circle.Right - 4), indicator.Height),
                    PaletteTheme.TextPrimary,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            }
        }

        /// <summary>
        /// Replaces the content area with the given control, docked to fill. A null view leaves the
        /// current content in place. Removed views are detached but not disposed, so step controls
        /// can be shown again later.
        /// </summary>
        private void SwapContentView(UserControl newView)
        {
            if (newView == null) return;

            _contentPanel.SuspendLayout();
            _contentPanel.Controls.Clear();
            newView.Dock = DockStyle.Fill;
            _contentPanel.Controls.Add(newView);
            _contentPanel.ResumeLayout(true);
        }

        /// <summary>
        /// Banner visibility follows the controller state's DemoMode, treated as false when the
        /// controller or state is null. PerformLayout re-docks the panels beneath the banner.
        /// </summary>
        private void RefreshDemoBanner()
        {
            if (_demoBanner == null) return;
            bool demo = PaletteController.Instance?.State?.DemoMode ?? false;
            _demoBanner.Visible = demo;
            PerformLayout();
        }

        /// <summary>
        /// Stops demo mode first, then asks AutoCAD to close the sample drawing. If that throws, a
        /// warning tells the user to close the window manually; demo mode has already stopped by
        /// then.
        /// </summary>
        private void DemoExit_Click(object sender, EventArgs e)
        {
            DemoModeController.Instance.StopDemo();
            try
            {
                Document doc = AcAp.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    // Clearing DBMOD marks the drawing unmodified before the close. A failure here
                    // is ignored so the close is still attempted.
                    try { AcAp.SetSystemVariable("DBMOD", 0); } catch { }
                    // Two escape characters cancel any command in progress before the queued
                    // CLOSE. SendStringToExecute only queues the input, so the drawing closes
                    // after this handler returns.
                    doc.SendStringToExecute("\x1B\x1B" + "_.CLOSE _N ", true, false, false);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "Could not close the sample drawing automatically:\n\n" + ex.Message +
                    "\n\nClose the drawing window manually to leave the sample.",
                    "Exit Sample", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Brings the whole palette in line with the controller in this order: demo banner,
        /// settings overlay closed, flow selector and help, current step activated and shown,
        /// progress bar, Back and Next state, footer status, and title. Any exception goes to
        /// telemetry rather than out of the event handler.
        /// </summary>
        private void RefreshUI()
        {
            if (_controller == null || _controller.Steps.Count == 0)
                return;
            // step.Activate() below notifies the controller, which raises StepChanged and comes back here.
            if (_refreshing) return;
            // Cleared in finally, so a failing refresh cannot block later refreshes.
            _refreshing = true;

            try
            {
                RefreshDemoBanner();

                // An open settings overlay is closed first, so a step change always returns to the
                // step view with the progress strip and footer visible.
                if (_settingsVisible)
                {
                    _settingsVisible = false;
                    _settingsCogButton?.Invalidate();
                    if (_settingsPanel != null)
                        _settingsPanel.Deactivate();
                    _progressPanel.Visible = true;
                    _footerPanel.Visible = true;
                }

                // The handler is detached while the index is set from code. Otherwise syncing the
                // selector would look like a user pick and could reach the reset prompt or
                // SetFlow.
                _flowSelector.SelectedIndexChanged -= FlowSelector_Changed;
                try
                {
                    _flowSelector.SelectedIndex = FlowSelectorIndex.Resolve(_controller.CurrentFlowType, _flowSelector.Items.Count);
                }
                finally { _flowSelector.SelectedIndexChanged += FlowSelector_Changed; }

                UpdateFlowHelp(_controller.CurrentFlowType);

                IStepPanel step = _controller.Steps[_controller.CurrentStepIndex];
                step.Activate();
                SwapContentView(step.Control);

                // Rebuilt after activation so indicator statuses reflect anything Activate
                // changed.
                RebuildProgressBar();

                bool hasPrevStep = _controller.CurrentStepIndex > 0;
                _backButton.Enabled = hasPrevStep;
                _backTooltip.SetToolTip(_backButton, hasPrevStep ? "Return to the previous step" : "No previous step");

                // The blue button is reserved for Next; wire guidance.
                _nextButton.Enabled = step.CanAdvance;
                // Colour is set explicitly because EnabledChanged does not fire when Enabled is
                // assigned the value it already has.
                _nextButton.BackColor = step.CanAdvance ? BrandBlue : PaletteTheme.TextSecondary;
                // A visible modal form belonging to this add-in is named in the footer. Together
                // with the warning flag, it decides the footer state and its colour.
                string blockingModal = DetectBlockingModalTitle();
                bool hasWarnings = StepHasWarnings(step);
                StepFooterState footerState = PaletteStepFooterStatus.ResolveState(
                    step.CanAdvance, step.Status, hasWarnings, blockingModal);
                _statusLabel.Text = PaletteStepFooterStatus.Format(
                    _controller.CurrentStepIndex,
                    _controller.Steps.Count,
                    step.StepName,
                    step.CanAdvance,
                    step.Status,
                    hasWarnings,
                    blockingModal);
                _statusLabel.ForeColor = ColorForFooterState(footerState);
                if (_footerPanel != null)
                {
                    // Reapplies the footer geometry also set in RepositionControls, after the
                    // status text changes.
                    _statusLabel.Location = new Point(12, 48);
                    _statusLabel.Size = new Size(
                        Math.Max(1, _footerPanel.ClientSize.Width - 24), 22);
                }

                RefreshLocationLabel();
            }
            catch (Exception ex)
            {
                // The telemetry call is itself guarded, so a reporting failure cannot escape the
                // handler.
                try { Test1.Telemetry.Telemetry.TrackException(ex, "LeafPaletteControl.RefreshUI"); } catch { }
            }
            finally { _refreshing = false; }
        }

        /// <summary>
        /// Reads an optional public HasWarnings property by reflection. A null step, a step without
        /// the property, or a non-bool value all count as having no warnings.
        /// </summary>
        private static bool StepHasWarnings(IStepPanel step)
        {
            return step?.GetType().GetProperty("HasWarnings")?.GetValue(step, null) is bool hasWarnings && hasWarnings;
        }

        /// <summary>
        /// Returns the title of the first visible modal form whose assembly name contains
        /// "ObteVio", ignoring case. A blank title falls back to the form's type name. Returns null
        /// when no such form exists or when enumerating throws.
        /// </summary>
        private static string DetectBlockingModalTitle()
        {
            try
            {
                FormCollection forms = System.Windows.Forms.Application.OpenForms;
                if (forms == null) return null;
                for (int i = 0; i < forms.Count; i++)
                {
                    Form form = forms[i];
                    if (form == null || !form.Visible || !form.Modal) continue;
                    System.Reflection.Assembly asm = form.GetType().Assembly;
                    if (asm == null) continue;
                    string name = asm.GetName().Name ?? "";
                    if (name.IndexOf("ObteVio", StringComparison.OrdinalIgnoreCase) < 0
                        && name.IndexOf("ObteVio", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    return string.IsNullOrWhiteSpace(form.Text) ? form.GetType().Name : form.Text;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Maps footer state to colour: stale and ready-with-warnings use the warning colour, ready
        /// and complete use the primary, and needs-action or any unknown state uses secondary text.
        /// </summary>
        private Color ColorForFooterState(StepFooterState state)
        {
            switch (state)
            {
                case StepFooterState.Stale:
                    return StepStale;
                case StepFooterState.Ready:
                case StepFooterState.Complete:
                    return StepCompleted;
                case StepFooterState.ReadyWithWarnings:
                    return StepReadyWithWarnings;
                case StepFooterState.NeedsAction:
                default:
                    return TextSecondary;
            }
        }

        /// <summary>
        /// Turns a user pick in the selector into a flow change, and does nothing if the pick
        /// matches the current flow. When the user is past the first step or any step is complete,
        /// a Yes/No warning is shown first. Answering No restores the selector to the current flow
        /// without re-entering this handler.
        /// </summary>
        private void FlowSelector_Changed(object sender, EventArgs e)
        {
            if (_controller == null) return;

            FlowType selected;
            int idx = _flowSelector.SelectedIndex;
            // Mirrors the item order set in InitializeLayout. An index of −1 or any unmapped index
            // falls back to Rooftop.
            switch (idx)
            {
                case 1: selected = FlowType.GroundMount; break;
                case 2: selected = FlowType.GroundMountPhysical; break;
                case 3: selected = FlowType.SolarEdge; break;
                case 4: selected = FlowType.PvcaseParity; break;
                default: selected = FlowType.Rooftop; break;
            }

            if (selected == _controller.CurrentFlowType) return;

            if (_controller.CurrentStepIndex > 0 ||
                _controller.Steps.Exists(s => s.Status == StepStatus.Complete))
            {
                string from = FlowDisplayName(_controller.CurrentFlowType);
                string to = FlowDisplayName(selected);
                var response = MessageBox.Show(this,
                    $"Switching from {from} to {to} will reset step progress " +
                    "and drawing defaults.\n\nExisting geometry (panels, strings, equipment) " +
                    "is not deleted, but steps will show as not started.\n\nContinue?",
                    "Change Workflow",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);
                if (response != DialogResult.Yes)
                {
                    _flowSelector.SelectedIndexChanged -= FlowSelector_Changed;
                    try
                    {
                        _flowSelector.SelectedIndex = FlowSelectorIndex.Resolve(_controller.CurrentFlowType, _flowSelector.Items.Count);
                    }
                    finally { _flowSelector.SelectedIndexChanged += FlowSelector_Changed; }
                    return;
                }
            }

            // Reached without a prompt when on the first step with no step complete, or after the
            // user confirms.
            _controller.SetFlow(selected);
        }

        /// <summary>
        /// May be raised off the UI thread. The handler re-posts itself through BeginInvoke, and
        /// the posted call checks IsDisposed and InvokeRequired again before refreshing.
        /// </summary>
        private void Controller_StepChanged(object sender, EventArgs e)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
                BeginInvoke(new Action(() => Controller_StepChanged(sender, e)));
            else
                RefreshUI();
        }

        /// <summary>
        /// Unlike the setup gate, this always opens the dialog; a failed read just leaves its
        /// fields empty.
        /// </summary>
        private void TitleLabel_Click(object sender, LinkLabelLinkClickedEventArgs e)
        {
            string existingName = "";
            string existingZip = "";
            string existingCity = "";
            string existingState = "";
            try
            {
                Document doc = AcAp.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    using (doc.LockDocument())
                    {
                        DrawingProperties props = new DrawingProperties();
                        existingName = props.Default.ProjectName ?? "";
                        existingZip = props.Default.ProjectZipCode ?? "";
                        existingCity = props.Default.ProjectCity ?? "";
                        existingState = props.Default.ProjectState ?? "";
                    }
                }
            }
            catch { }
            ShowProjectSetupDialog(existingName, existingZip, existingCity, existingState);
        }

        /// <summary>
        /// The title shows the project name, or "Workflow: " plus the flow name when no name is
        /// set. The subtitle joins the ZIP, "City, State" (or the city alone), the installation
        /// design and the flow with " - ", and is hidden when empty. Example: ZIP 12345, city A, no
        /// state, no design, name set and flow F give "12345 - A - F".
        /// </summary>
        private void RefreshLocationLabel()
        {
            if (_titleLabel == null) return;
            string projectName = "";
            string projectCity = "";
            string projectState = "";
            string projectZip = "";
            string installDesign = "";
            try
            {
                Document doc = AcAp.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    using (doc.LockDocument())
                    {
                        DrawingProperties props = new DrawingProperties();
                        projectName = props.Default.ProjectName ?? "";
                        projectCity = props.Default.ProjectCity ?? "";
                        projectState = props.Default.ProjectState ?? "";
                        projectZip = props.Default.ProjectZipCode ?? "";
                        installDesign = props.Default.InstallationDesign ?? "";
                    }
                }
            }
            catch { }

            if (!string.IsNullOrEmpty(projectName))
            {
                _titleLabel.Text = projectName;
            }
            else
            {
                string flowName = _controller != null
                    ? PaletteFlowDescriptions.DisplayName(_controller.CurrentFlowType)
                    : "Workflow";
                _titleLabel.Text = "Workflow: " + flowName;
            }

            if (_subtitleLabel != null)
            {
                var parts = new System.Collections.Generic.List<string>();
                if (!string.IsNullOrEmpty(projectZip))
                    parts.Add(projectZip);
                // State is shown only alongside a city; a state without a city is omitted.
                if (!string.IsNullOrEmpty(projectCity) && !string.IsNullOrEmpty(projectState))
                    parts.Add(projectCity + ", " + projectState);
                else if (!string.IsNullOrEmpty(projectCity))
                    parts.Add(projectCity);
                if (!string.IsNullOrEmpty(installDesign))
                    parts.Add("Installation: " + installDesign);
                // The flow is added only when the title shows the project name, because otherwise
                // the title already names the flow.
                if (!string.IsNullOrEmpty(projectName) && _controller != null)
                    parts.Add(PaletteFlowDescriptions.DisplayName(_controller.CurrentFlowType));
                _subtitleLabel.Text = parts.Count > 0 ? string.Join(" - ", parts) : "";
                _subtitleLabel.Visible = parts.Count > 0;
            }
        }

        private static string FlowDisplayName(FlowType flow)
        {
            return PaletteFlowDescriptions.DisplayName(flow);
        }

        /// <summary>
        /// Keeps the help label and both tooltips in step with the flow. Each target is
        /// null-checked on its own.
        /// </summary>
        private void UpdateFlowHelp(FlowType flow)
        {
            string text = PaletteFlowDescriptions.HelpText(flow);
            if (_flowHelpLabel != null)
                _flowHelpLabel.Text = text;
            if (_flowSelector != null)
                _flowTooltip.SetToolTip(_flowSelector, text);
            if (_flowHelpLabel != null)
                _flowTooltip.SetToolTip(_flowHelpLabel, text);
        }

        /// <summary>
        /// Draws the gear glyph centred over the button: primary while settings are open, secondary
        /// otherwise. The click handler invalidates the button so the colour updates.
        /// </summary>
        private void SettingsCog_Paint(object sender, PaintEventArgs e)
        {
            Button b = (Button)sender;
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var pen = new SolidBrush(_settingsVisible ? BrandBlue : TextSecondary))
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                Font gearFont = PaletteTheme.StepTitle;
                e.Graphics.DrawString("⚙", gearFont, pen, new RectangleF(0, 0, b.Width, b.Height), format);
            }
        }

        /// <summary>
        /// Toggles a settings overlay in the content area. Opening deactivates the current step,
        /// using DeactivateForOverlay when the step supports it, then activates the settings panel
        /// and hides the progress strip and footer. Closing reverses this and reactivates the
        /// current step. RefreshUI also closes the overlay when a step change arrives.
        /// </summary>
        private void SettingsCog_Click(object sender, EventArgs e)
        {
            _settingsVisible = !_settingsVisible;
            _settingsCogButton.Invalidate();

            if (_settingsVisible)
            {
                // Created on first use and reused on every later opening.
                if (_settingsPanel == null)
                    _settingsPanel = new ObteVio.Palette.Steps.SettingsStepPanel();

                if (_controller != null && _controller.Steps.Count > 0)
                {
                    IStepPanel step = _controller.Steps[_controller.CurrentStepIndex];
                    if (step is IOverlayAwareStep overlayAware)
                        overlayAware.DeactivateForOverlay();
                    else
                        step.Deactivate();
                }

                _settingsPanel.Activate();
                _contentPanel.SuspendLayout();
                // Clear detaches the step's control without disposing it, so closing the overlay
                // can show it again.
                _contentPanel.Controls.Clear();
                _settingsPanel.Dock = DockStyle.Fill;
                _contentPanel.Controls.Add(_settingsPanel);
                _contentPanel.ResumeLayout(true);
                _progressPanel.Visible = false;
                _footerPanel.Visible = false;
            }
            else
            {
                if (_settingsPanel != null)
                    _settingsPanel.Deactivate();

                _progressPanel.Visible = true;
                _footerPanel.Visible = true;

                if (_controller != null && _controller.Steps.Count > 0)
                {
                    IStepPanel step = _controller.Steps[_controller.CurrentStepIndex];
                    step.Activate();
                    SwapContentView(step.Control);
                }
            }
        }

        /// <summary>
        /// Unsubscribes from the singleton controller and the static event sources; otherwise they
        /// would keep referencing this control and calling into it after disposal. Each removal and
        /// each tooltip disposal is guarded on its own, so one failure does not skip the rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_controller != null)
                    _controller.StepChanged -= Controller_StepChanged;
                try { DemoModeController.Instance.DemoModeChanged -= DemoMode_Changed; } catch { }
                try { DeepSearchPoller.UnseenStateChanged -= DeepSearchUnseen_Changed; } catch { }
                try { _stepTooltip?.Dispose(); } catch { }
                try { _flowTooltip?.Dispose(); } catch { }
                try { _backTooltip?.Dispose(); } catch { }
            }
            base.Dispose(disposing);
        }
    }
}
