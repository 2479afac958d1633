/*
 * Hosts a step-based workflow inside an AutoCAD palette, with a demo banner, a header holding
 * project details, a flow selector and a settings cog, a progress strip of step pills, a content
 * area and a Back/Next footer. Every step, flow and navigation decision is delegated to the shared
 * PaletteController singleton. This control subscribes to its StepChanged event and rebuilds the
 * visible state in RefreshUI. Project details are read from and written to DrawingProperties on
 * the active document, always under a document lock. The settings cog temporarily swaps the
 * current step's view for a settings panel and hides the progress strip and footer until it is
 * toggled off.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using ObteVio.Palette.Steps;
using Test1.Telemetry;

namespace ObteVio.Palette
{
    /// <summary>
    /// Custom palette UserControl hosting the step-based workflow:
    /// header (project info, flow selector, settings cog), step progress
    /// indicators, step content and a navigation footer.
    /// </summary>
    public class LeafPaletteControl : UserControl
    {
        // ═══════════════════════════════════════
        // HEADER CONTROLS
        // ═══════════════════════════════════════

        private Panel _demoBanner;
        private Label _demoBannerLabel;
        private Button _demoExitButton;

        private Panel _headerPanel;
        private Panel _progressPanel;
        private Panel _contentPanel;
        private Panel _footerPanel;

        private LinkLabel _titleLabel;
        private Label _subtitleLabel;
        /// <summary>
        /// These three colors are static readonly, so they capture PaletteTheme values once, when
        /// the type is initialized. The properties below re-read PaletteTheme on every access, so
        /// they follow the theme after PaletteTheme.Refresh.
        /// </summary>
        public static readonly Color BrandBlue = PaletteTheme.Primary;
        public static readonly Color StepCompleted = PaletteTheme.Primary;
        public static readonly Color StepActive = PaletteTheme.Primary;
        public static Color BackgroundWhite => PaletteTheme.Surface;
        public static Color SubtleGray => PaletteTheme.SurfaceSubtle;
        public static Color TextPrimary => PaletteTheme.TextPrimary;
        public static Color TextSecondary => PaletteTheme.TextSecondary;
        public static Color CardBorder => PaletteTheme.Border;
        public static Color StepBlocked => PaletteTheme.Border;
        public static Color StepStale => PaletteTheme.Warning;
        public static Color StepReadyWithWarnings => PaletteTheme.Warning;
        public static Color DemoBannerBg => PaletteTheme.SurfaceSubtle;
        public static Color DemoBannerBorder => PaletteTheme.Warning;
        public static Color DemoBannerText => PaletteTheme.Warning;

        /// <summary>
        /// Only backward jumps are allowed. For example, with currentIndex 3, targets 0 to 2 return
        /// true, while 3 (the current step), 4 (a later step) and -1 return false. Pill clicks and
        /// badge clicks both pass through this check before calling NavigateToStep.
        /// </summary>
        public static bool CanNavigateToStep(int targetIndex, int currentIndex)
        {
            return targetIndex >= 0 && targetIndex < currentIndex;
        }
        /// <summary>
        /// Cleared and refilled on every RebuildProgressBar call, so it only ever holds the pills
        /// of the latest build.
        /// </summary>
        private List<Label> _stepIndicators = new List<Label>();
        /// <summary>
        /// _stepTooltip is emptied with RemoveAll on each rebuild, because the labels it was bound
        /// to are discarded. The other two tooltips are re-pointed in place whenever the flow or
        /// the Back state changes.
        /// </summary>
        private ToolTip _stepTooltip = new ToolTip();
        private ToolTip _flowTooltip = new ToolTip();
        private ToolTip _backTooltip = new ToolTip();

        // Settings cog
        private Button _settingsCogButton;

        // Flow selector + help text
        private ComboBox _flowSelector;
        private Label _flowHelpLabel;

        // Settings overlay (null when not showing settings)
        private ObteVio.Palette.Steps.SettingsStepPanel _settingsPanel;
        /// <summary>
        /// Shared by SettingsCog_Click, which toggles it, SettingsCog_Paint, which picks the glyph
        /// color from it, and RefreshUI, which forces it back to false on a step change.
        /// </summary>
        private bool _settingsVisible;

        private Button _backButton;
        private Label _statusLabel;
        private Button _nextButton;

        /// <summary>
        /// Holds PaletteController.Instance once AttachController runs. It stays null during
        /// InitializeLayout, so the first RebuildProgressBar call exits early and leaves the strip
        /// empty.
        /// </summary>
        private PaletteController _controller;

        public LeafPaletteControl()
        {
            // The theme is refreshed before the layout is built so that the color properties read
            // by InitializeLayout reflect the current theme. The controller is attached last
            // because RefreshUI needs the controls to exist.
            PaletteTheme.Refresh();
            InitializeLayout();
            AttachController();
        }

        // ═══════════════════════════════════════
        // CONTROLLER WIRING
        // ═══════════════════════════════════════

        private void AttachController()
        {
            // Subscriptions go to singletons that outlive this control, so Dispose removes each
            // one again. Every handler checks IsDisposed and marshals to the UI thread with
            // BeginInvoke when needed.
            _controller = PaletteController.Instance;
            _controller.StepChanged += Controller_StepChanged;
            // Track demo mode toggles so the banner reflects state even when
            // the palette control is rebuilt (e.g. after AutoCAD palette close/reopen).
            DemoModeController.Instance.DemoModeChanged += DemoMode_Changed;
            DeepSearchPoller.UnseenStateChanged += DeepSearchUnseen_Changed;

            // Align flow dropdown with drawing's persisted layer mode;
            // if no layers exist, push controller's flow to rendering.
            _controller.AlignFlowToDrawingLayers();
            // The initial RefreshUI fills the content, progress strip, footer and header from
            // whatever step and flow the controller currently holds.
            RefreshUI();

            // Re-derive installation design on host reseat (AutoCAD restart).
            PaletteController.EnsureInstallationDesignMatchesFlow(_controller.CurrentFlowType);
        }

        /// <summary>
        /// Shows a modal Project Setup dialog when no validated location
        /// has been saved to the drawing. Checks the xdata:
        /// - If Default.ProjectName and ProjectZipCode are non-empty → skip.
        /// - Otherwise → show modal, save result to DrawingProperties.Default.
        /// </summary>
        private void ShowProjectSetupGateIfNeeded()
        {
            // Each value starts empty, so a missing document or null properties leave blanks
            // rather than nulls for the dialog.
            string currentName = "";
            string currentZip = "";
            string currentCity = "";
            string currentState = "";
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    using (doc.LockDocument())
                    {
                        var props = new DrawingProperties();
                        currentName = props.Default.ProjectName ?? "";
                        currentZip = props.Default.ProjectZipCode ?? "";
                        currentCity = props.Default.ProjectCity ?? "";
                        currentState = props.Default.ProjectState ?? "";
                    }
                }
            }
            catch { return; }

            // Hard gate: a saved name and zip mean a selection was already
            // committed. Do not re-prompt.
            if (!string.IsNullOrEmpty(currentName) && !string.IsNullOrEmpty(currentZip))
                return;

            // Reached when the name or the zip is empty. A drawing with a name but no zip still
            // prompts, and the existing name, city and state prefill the dialog.
            ShowProjectSetupDialog(currentName, currentZip, currentCity, currentState);
        }

        /// <summary>
        /// Opens the Project Setup dialog modally. On OK, writes the project data
        /// to DrawingProperties.Default and updates the header label.
        /// On Cancel, flags the project as canceled in the drawing.
        /// </summary>
        private void ShowProjectSetupDialog(string currentName, string currentZip,
                                            string currentCity, string currentState)
        {
            // The dialog is given the current flow type, and on OK its SelectedFlowType is
            // compared against the controller's flow to decide whether to switch.
            using (var dlg = new ProjectLocationDialog(currentName, currentZip, currentCity, currentState, _controller.CurrentFlowType))
            {
                // Disable the palette control while the dialog is open.
                bool wasEnabled = this.Enabled;
                // The finally block restores the earlier Enabled value even if ShowModalDialog
                // throws, so the palette never stays locked.
                this.Enabled = false;
                DialogResult result;
                try { result = Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dlg); }
                finally { this.Enabled = wasEnabled; }
                // On OK, the six location fields are written together and saved in one Save call.
                // Any exception is swallowed, but the flow switch and label refresh below still
                // run.
                if (result == DialogResult.OK)
                {
                    try
                    {
                        Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                        if (doc != null)
                        {
                            using (doc.LockDocument())
                            {
                                var props = new DrawingProperties();
                                props.Default.ProjectName = dlg.ProjectName;
                                props.Default.ProjectZipCode = dlg.ZipCode;
                                props.Default.ProjectCity = dlg.ResolvedCity;
                                props.Default.ProjectState = dlg.ResolvedState;
                                props.Default.ProjectLatitude = dlg.ResolvedLat;
                                props.Default.ProjectLongitude = dlg.ResolvedLon;
                                props.Save();
                            }
                        }
                    }
                    catch { }

                    // Apply selected project flow now that the dialog has completed.
                    if (dlg.SelectedFlowType != _controller.CurrentFlowType)
                        _controller.SetFlow(dlg.SelectedFlowType);

                    // Runs after SetFlow, so a title with no project name shows the newly selected
                    // flow's display name.
                    RefreshLocationLabel();
                }
                else if (result == DialogResult.Cancel)
                {
                    // Flag the cancel in the drawing so it can be detected elsewhere.
                    try
                    {
                        Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                        if (doc != null)
                        {
                            using (doc.LockDocument())
                            {
                                var props = new DrawingProperties();
                                // Only the cancel flag is saved. The project fields keep their
                                // earlier values. Other dialog results, such as closing by other
                                // means, write nothing.
                                props.Default.LeafProjectCanceled = true;
                                props.Save();
                            }
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Fires from the poller, possibly on another thread. It only rebuilds the progress strip,
        /// because the unseen-improvement badge on the third pill is the only part that depends on
        /// it.
        /// </summary>
        private void DeepSearchUnseen_Changed(object sender, EventArgs e)
        {
            if (this.IsDisposed) return;
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(RebuildProgressBar));
                return;
            }
            RebuildProgressBar();
        }

        /// <summary>
        /// Refreshes only the banner. The banner reads the flag from the controller's State rather
        /// than from the event sender.
        /// </summary>
        private void DemoMode_Changed(object sender, EventArgs e)
        {
            if (this.IsDisposed) return;
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(RefreshDemoBanner));
                return;
            }
            RefreshDemoBanner();
        }

        // ═══════════════════════════════════════
        // LAYOUT
        // ═══════════════════════════════════════

        private void InitializeLayout()
        {
            // Builds every control once. Sizes and positions that depend on width are set
            // afterwards in RepositionControls, which runs again on every Resize.
            BackColor = BackgroundWhite;
            Dock = DockStyle.Fill;
            Font = PaletteTheme.Body;

            // ═══════════════════════════════════════
            // HEADER — flow dropdown sits on its own
            // row below project info, flush-left with
            // a gear icon flush-right on the same row.
            // ═══════════════════════════════════════

            _headerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 118,
                BackColor = BackgroundWhite,
                Padding = new Padding(14, 8, 14, 4)
            };

            // A LinkLabel is used so that clicking the project title reopens the Project Setup
            // dialog through TitleLabel_Click.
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

            // Workflow selector — full-width dropdown on its own row.
            _flowSelector = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = PaletteTheme.Helper,
                Size = new Size(220, 24),
                FlatStyle = FlatStyle.Flat
            };
            // The item order is the index contract used by FlowSelector_Changed and
            // FlowSelectorIndex.Resolve: 0 Rooftop, 1 GroundMount, 2 GroundMountPhysical, 3
            // SolarEdge, 4 PvcaseParity. Reordering these items requires changing both.
            _flowSelector.Items.AddRange(new object[]
            {
                PaletteFlowDescriptions.DisplayName(FlowType.Rooftop),
                PaletteFlowDescriptions.DisplayName(FlowType.GroundMount),
                PaletteFlowDescriptions.DisplayName(FlowType.GroundMountPhysical),
                PaletteFlowDescriptions.DisplayName(FlowType.SolarEdge),
                PaletteFlowDescriptions.DisplayName(FlowType.PvcaseParity)
            });
            // The index is set before the handler is attached, so this initial selection does not
            // trigger a flow switch.
            _flowSelector.SelectedIndex = 0;
            _flowSelector.SelectedIndexChanged += FlowSelector_Changed;
            _headerPanel.Controls.Add(_flowSelector);

            _flowHelpLabel = new Label
            {
                Text = PaletteFlowDescriptions.HelpText(FlowType.Rooftop),
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.TopRight
            };
            _headerPanel.Controls.Add(_flowHelpLabel);
            // These start with the Rooftop help text to match SelectedIndex 0. UpdateFlowHelp
            // overwrites them once the controller's flow is known.
            _flowTooltip.SetToolTip(_flowSelector, _flowHelpLabel.Text);
            _flowTooltip.SetToolTip(_flowHelpLabel, _flowHelpLabel.Text);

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
            _settingsCogButton.FlatAppearance.MouseOverBackColor = CardBorder;
            _settingsCogButton.Paint += SettingsCog_Paint;
            _settingsCogButton.Click += SettingsCog_Click;
            _settingsCogButton.AccessibleName = "Settings";
            var _settingsCogToolTip = new System.Windows.Forms.ToolTip();
            // This tooltip lives in a local variable, not a field, so Dispose does not release it
            // the way it releases the three field tooltips.
            PaletteHelpText.Set(_settingsCogButton, "Open workflow settings for layers, display options, and StringSizer-derived defaults.", _settingsCogToolTip);
            _headerPanel.Controls.Add(_settingsCogButton);

            // ═══════════════════════════════════════
            // PROGRESS INDICATORS
            // ═══════════════════════════════════════

            _progressPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 40,
                BackColor = SubtleGray,
                Padding = new Padding(6, 4, 6, 4)
            };

            // ═══════════════════════════════════════
            // NAV FOOTER — back / status / primary CTA
            // ═══════════════════════════════════════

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
            // The null-conditional call keeps clicks harmless before the controller is attached.
            // RefreshUI also disables this button on the first step.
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
                TextAlign = ContentAlignment.MiddleLeft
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
            // Recolors the button only when its Enabled value actually changes. An enabled button
            // gets the brand color and a hand cursor, and a disabled one gets the border color and
            // the default cursor.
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
            // Advancing is decided by the controller. RefreshUI enables this button only when the
            // current step reports CanAdvance.
            _nextButton.Click += (s, e) => _controller?.AdvanceStep();
            PaletteHelpText.Set(_nextButton, "Advance to the next workflow step when the current step is complete.", null);
            _footerPanel.Controls.Add(_nextButton);

            // ═══════════════════════════════════════
            // CONTENT
            // ═══════════════════════════════════════

            _contentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = BackgroundWhite
            };

            // The banner starts hidden. RefreshDemoBanner shows it only while the controller state
            // reports DemoMode.
            _demoBanner = new Panel
            {
                Dock = DockStyle.Top,
                Height = 36,
                BackColor = DemoBannerBg,
                Padding = new Padding(14, 6, 8, 6),
                Visible = false
            };
            // Draws a one-pixel line in the banner border color along the bottom edge, at Height -
            // 1, to separate the banner from the header.
            _demoBanner.Paint += (s, e) =>
            {
                using (Pen borderPen = new Pen(DemoBannerBorder, 1f))
                {
                    e.Graphics.DrawLine(borderPen, 0, _demoBanner.Height - 1,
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

            // WinForms docks controls in reverse z-order, so the control added last is docked
            // first. The banner therefore takes the very top, the header sits below it, the
            // progress strip below that, the footer takes the bottom, and the content panel fills
            // what is left.
            Controls.Add(_contentPanel);
            Controls.Add(_footerPanel);
            Controls.Add(_progressPanel);
            Controls.Add(_headerPanel);
            Controls.Add(_demoBanner);

            // Keep demo banner button right-aligned on resize
            this.Resize += (s, e) => RepositionControls();

            PaletteTheme.StyleSecondary(_demoExitButton);
            // The exit button is styled before the first layout pass so that its auto-sized width
            // is known when it is right-aligned.
            RepositionControls();
        }

        /// <summary>
        /// Every position here is derived from the current client widths, so the method is safe to
        /// call repeatedly. The null guards cover calls made before all controls exist.
        /// </summary>
        private void RepositionControls()
        {
            // Demo banner: label is fixed to the left; the Exit
            // button hugs the right edge. Scales with dock width.
            if (_demoExitButton != null && _demoBanner != null)
            {
                // For example, with a banner client width of 300 and a button width of 96, the
                // button sits at x = 300 - 96 - 8 = 196, y = 6.
                _demoExitButton.Location = new Point(
                    _demoBanner.ClientSize.Width - _demoExitButton.Width - 8,
                    6);
            }
            if (_demoBannerLabel != null && _demoBanner != null && _demoExitButton != null)
            {
                _demoBannerLabel.AutoSize = false;
                _demoBannerLabel.AutoEllipsis = true;
                // The label stops 20 px short of the exit button and ellipsizes instead of running
                // under it. Math.Max keeps the width at least 1 on very narrow docks.
                _demoBannerLabel.Size = new Size(
                    Math.Max(1, _demoExitButton.Left - 20),
                    24);
            }

            // Flow selector row sits below project text, cog is right-aligned
            // on the same row, help label gets its own full-width row.
            if (_flowSelector != null && _headerPanel != null)
            {
                _flowSelector.Location = new Point(14, 56);
            }
            if (_flowSelector != null && _headerPanel != null)
            {
                // This leaves 64 px on the right for the cog. For example, a header client width
                // of 300 gives a selector that is 236 px wide, running from x 14 to x 250.
                _flowSelector.Width = Math.Max(1, _headerPanel.ClientSize.Width - 64);
            }
            if (_settingsCogButton != null && _flowSelector != null && _headerPanel != null)
            {
                // The cog is right-aligned with a 14 px margin. A 28 px cog at a header width of
                // 300 lands at x = 258, just past the selector's right end.
                _settingsCogButton.Location = new Point(
                    _headerPanel.ClientSize.Width - _settingsCogButton.Width - 14,
                    54);
            }
            if (_flowHelpLabel != null && _flowSelector != null && _headerPanel != null)
            {
                // The help text spans the header width minus 14 px on each side, on its own row at
                // y 84 below the selector.
                int helpW = Math.Max(1, _headerPanel.ClientSize.Width - 28);
                _flowHelpLabel.Size = new Size(helpW, 30);
                _flowHelpLabel.Location = new Point(14, 84);
            }

            if (_titleLabel != null && _headerPanel != null)
            {
                _titleLabel.Size = new Size(
                    Math.Max(1, _headerPanel.ClientSize.Width - 28),
                    28);
            }

            if (_subtitleLabel != null && _headerPanel != null)
            {
                _subtitleLabel.Size = new Size(
                    Math.Max(1, _headerPanel.ClientSize.Width - 30),
                    22);
            }

            // Footer: Next anchors to the right edge; Back stays left. The
            // status label fills a row below the buttons.
            if (_nextButton != null && _footerPanel != null)
            {
                // Next is right-aligned with a 12 px margin. Back keeps its fixed location at (12,
                // 8) from InitializeLayout.
                _nextButton.Location = new Point(
                    _footerPanel.ClientSize.Width - _nextButton.Width - 12,
                    8);
            }
            if (_statusLabel != null && _footerPanel != null)
            {
                _statusLabel.Location = new Point(12, 48);
                _statusLabel.Size = new Size(
                    Math.Max(1, _footerPanel.ClientSize.Width - 24),
                    22);
            }

            // Rebuild progress bar circles on resize
            RebuildProgressBar();
        }

        /// <summary>
        /// Discards and recreates the whole strip: a title row at y 4 and one pill per step
        /// starting at y 40, wrapping onto extra rows as needed. The panel height is then adjusted
        /// to fit. The method assumes CurrentStepIndex is a valid index into Steps.
        /// </summary>
        private void RebuildProgressBar()
        {
            _progressPanel.SuspendLayout();
            // The old controls are copied out before Clear so they can still be disposed once they
            // are detached.
            var oldControls = new Control[_progressPanel.Controls.Count];
            _progressPanel.Controls.CopyTo(oldControls, 0);
            _progressPanel.Controls.Clear();
            DisposeControlsLater(oldControls);
            _stepIndicators.Clear();
            _stepTooltip.RemoveAll();

            // With no controller or no steps, the strip is left empty after the old controls have
            // been removed.
            if (_controller == null || _controller.Steps.Count == 0)
            {
                _progressPanel.ResumeLayout(true);
                return;
            }

            int stepCount = _controller.Steps.Count;
            int availableWidth = _progressPanel.ClientSize.Width - 12;
            int inactiveWidth = 26;
            // The active pill width is clamped to the range 100 to 140. For example, a client
            // width of 300 gives 288 available; with 6 steps, 288 - 5 * 28 = 148, which is capped
            // at 140. A client width of 200 gives 188 - 140 = 48, which is raised to 100.
            int activeWidth = Math.Min(140, Math.Max(100, availableWidth - (stepCount - 1) * (inactiveWidth + 2)));
            int chipHeight = 32;
            int x = 6;
            int y = 40; // indicators start below the step title row

            // Step title row (above progress pills)
            var currentStep = _controller.Steps[_controller.CurrentStepIndex];
            // The current step's number and name are shown with any "GM: " prefix removed. The
            // same stripping is applied to the active pill and to the painted step name.
            var stepTitle = new Label
            {
                Name = "CurrentStepTitle",
                Text = currentStep.StepNumber + "  " + currentStep.StepName.Replace("GM: ", ""),
                Font = PaletteTheme.StepTitle,
                ForeColor = PaletteTheme.TextPrimary,
                BackColor = PaletteTheme.SurfaceSubtle,
                AutoSize = false,
                AutoEllipsis = true,
                Location = new Point(6, 4),
                Size = new Size(Math.Max(1, availableWidth), 32)
            };
            _progressPanel.Controls.Add(stepTitle);

            for (int i = 0; i < stepCount; i++)
            {
                var step = _controller.Steps[i];
                // Only the current step gets the wide pill. Every other pill is 26 px, showing
                // just its number.
                int pillWidth = (i == _controller.CurrentStepIndex) ? activeWidth : inactiveWidth;

                // A pill that would cross the right margin moves to a new row 34 px lower. For
                // example, at x 250 with a 140 px pill in a 300 px strip, 390 > 294, so the pill
                // wraps to x 6.
                if (x + pillWidth > _progressPanel.ClientSize.Width - 6)
                {
                    x = 6;
                    y += chipHeight + 2;
                }

                var indicator = new Label
                {
                    Text = i == _controller.CurrentStepIndex
                        ? step.StepNumber + " " + step.StepName.Replace("GM: ", "")
                        : step.StepNumber,
                    AutoEllipsis = true,
                    Size = new Size(pillWidth, chipHeight),
                    Location = new Point(x, y),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = PaletteTheme.SectionHeader,
                    ForeColor = PaletteTheme.OnPrimary,
                    Cursor = Cursors.Default,
                    Tag = i
                };

                // This sets the base colors and cursor. The Paint handler below clears the whole
                // surface and draws the circle and text itself.
                UpdateIndicatorColor(indicator, step.Status, i == _controller.CurrentStepIndex);

                x += indicator.Width + 2;

                // Because step is declared inside the loop body, each closure keeps its own step
                // object.
                indicator.Paint += (s, e) => PaintStepIndicator(indicator, step, e.Graphics);
                // i is copied so that each click handler keeps its own index instead of sharing
                // the loop variable.
                int stepIndex = i;
                indicator.Click += (s, e) =>
                {
                    if (CanNavigateToStep(stepIndex, _controller.CurrentStepIndex))
                        _controller.NavigateToStep(stepIndex);
                };

                _stepTooltip.SetToolTip(indicator, step.StepName);
                _stepIndicators.Add(indicator);
                _progressPanel.Controls.Add(indicator);

                // Step 3 unseen-improvement badge: a small filled dot in the
                // top-right corner of the Step 3 indicator. Only shown when at
                // least one unseen improvement exists AND Step 3 is not the
                // currently active step.
                if (i == 2 && i != _controller.CurrentStepIndex
                    && DeepSearchPoller.UnseenImprovementCount > 0)
                {
                    // The dot is parented to the pill itself and placed at its top-right corner.
                    // On a 26 px inactive pill it sits at x 12. A click on the dot follows the
                    // same backward-only rule as a click on the pill.
                    var badgeDot = new Label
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
                    _stepTooltip.SetToolTip(badgeDot,
                        "Deep search found a better solution - click Step 3 to review");
                    badgeDot.Click += (s, e) =>
                        { if (CanNavigateToStep(stepIndex, _controller.CurrentStepIndex))
                                _controller.NavigateToStep(stepIndex); };
                }
            }

            // The height follows the last row used. With a single row, y stays at 40, giving 40 +
            // 32 + 4 = 76. Each extra row adds 34.
            _progressPanel.Height = y + chipHeight + 4;
            _progressPanel.ResumeLayout(true);
        }

        /// <summary>
        /// BeginInvoke posts the disposal to the UI message queue, so it runs after the current
        /// event returns. Without a live handle there is no queue to post to, so the controls are
        /// disposed at once.
        /// </summary>
        private void DisposeControlsLater(Control[] controls)
        {
            // Deferred so a pill whose own click triggered the rebuild is not disposed mid-event.
            Action dispose = () => { foreach (var c in controls) c.Dispose(); };
            if (IsHandleCreated && !IsDisposed) BeginInvoke(dispose);
            else dispose();
        }

        // ═══════════════════════════════════════
        // VISUAL UPDATES
        // ═══════════════════════════════════════

        /// <summary>
        /// Sets the indicator's base colors: subtle background (paint handles
        /// the interior), primary text when active, secondary text otherwise.
        /// Completed and stale steps get a hand cursor.
        /// </summary>
        private void UpdateIndicatorColor(Label indicator, StepStatus status, bool isActive)
        {
            // A hand cursor appears on complete and stale steps. Clicks are still filtered by
            // CanNavigateToStep, so a hand cursor does not guarantee that navigation happens.
            indicator.BackColor = PaletteTheme.SurfaceSubtle; // paint handles the interior

            if (isActive)
                indicator.ForeColor = PaletteTheme.Primary;
            else
                indicator.ForeColor = PaletteTheme.TextSecondary;

            indicator.Cursor = (status == StepStatus.Complete || status == StepStatus.Stale)
                ? Cursors.Hand
                : Cursors.Default;
        }

        /// <summary>
        /// Per-frame paint callback. Owns background clear + circle geometry +
        /// text draw in one pass so completed / active / inactive
        /// states each get a single, predictable render path.
        /// </summary>
        private void PaintStepIndicator(Label indicator, IStepPanel step, Graphics graphics)
        {
            // The active state is read from the pill's Tag index against the controller at paint
            // time, so it follows the controller even between rebuilds. A step that is both
            // complete and current is drawn as active, not with a check mark.
            bool isActive = (int)indicator.Tag == _controller.CurrentStepIndex;
            bool isComplete = step.Status == StepStatus.Complete && !isActive;

            graphics.Clear(PaletteTheme.SurfaceSubtle);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;

            // The circle is at most 24 px and shrinks to fit the label. For a 26 x 32 pill,
            // min(24, 24, 30) = 24, placed at (1, 4).
            int diameter = Math.Min(24, Math.Min(indicator.Width - 2, indicator.Height - 2));
            var circle = new Rectangle(1, (indicator.Height - diameter) / 2, diameter, diameter);
            using (var fill = new SolidBrush(isComplete ? PaletteTheme.Primary : PaletteTheme.Surface))
            using (var border = new Pen(isActive || isComplete ? PaletteTheme.Primary : PaletteTheme.Border, isActive ? 2 : 1))
            {
                graphics.FillEllipse(fill, circle);
                graphics.DrawEllipse(border, circle);
            }

            // Complete steps show a check mark on a filled primary circle. Other steps show their
            // number, colored primary when active and secondary otherwise.
            TextRenderer.DrawText(graphics,
                isComplete ? "✓" : step.StepNumber,
                PaletteTheme.StepNumber,
                circle,
                isComplete ? PaletteTheme.OnPrimary : isActive ? PaletteTheme.Primary : PaletteTheme.TextSecondary,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            if (isActive)
            {
                // Only the active pill draws its name, in the space to the right of the circle, as
                // a single line ending in an ellipsis.
                TextRenderer.DrawText(graphics,
                    step.StepName.Replace("GM: ", ""),
                    PaletteTheme.Helper,
                    new Rectangle(circle.Right + 4, 0, Math.Max(1, indicator.Width - circle.Right - 4), indicator.Height),
                    PaletteTheme.TextPrimary,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        /// <summary>
        /// Swaps the content panel's single child control.
        /// Does NOT dispose or Activate/Deactivate — those are
        /// the controller's responsibility.
        /// </summary>
        private void SwapContentView(UserControl newView)
        {
            // A null view leaves the current content in place. The removed view is detached but
            // not disposed, so the controller can show it again later.
            if (newView == null) return;

            _contentPanel.SuspendLayout();
            _contentPanel.Controls.Clear();

            newView.Dock = DockStyle.Fill;
            _contentPanel.Controls.Add(newView);

            _contentPanel.ResumeLayout(true);
        }


        private void RefreshDemoBanner()
        {
            if (_demoBanner == null) return;
            // The null-conditional chain treats a missing controller or state as not in demo mode,
            // so the banner is hidden in that case.
            bool demoActive = PaletteController.Instance?.State?.DemoMode == true;
            _demoBanner.Visible = demoActive;
            // Re-layout to adjust top padding so progress bar doesn't overlap
            this.PerformLayout();
        }

        /// <summary>
        /// StopDemo runs before any check for a document, so demo mode is switched off even when
        /// there is no drawing to close.
        /// </summary>
        private void DemoExit_Click(object sender, EventArgs e)
        {
            // Flip demo flag off + clear session state before closing so any
            // pending block-save callbacks see demo=false and skip the save.
            DemoModeController.Instance.StopDemo();
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // With no active document, nothing is closed and no message is shown.
                if (doc == null) return;

                // Clear the modified flag, then close the drawing without saving.
                try
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("DBMOD", 0);
                }
                catch { }
                // The two escape characters cancel any running command. The underscore and dot
                // prefixes call the built-in English CLOSE command, and N answers no to saving.
                // The command is queued rather than run immediately.
                doc.SendStringToExecute("\x1b\x1b_.CLOSE _N ", true, false, false);
            }
            catch (Exception ex)
            {
                // Failures in finding the document or queuing the close fall through to here. A
                // failure to reset DBMOD is swallowed separately and does not stop the close.
                MessageBox.Show(this, "Could not close the sample drawing automatically:\n\n" + ex.Message + "\n\nClose the drawing window manually to leave the sample.", "Exit Sample", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Re-reads controller state and refreshes all UI elements.
        /// Called on StepChanged and on init.
        /// </summary>
        private void RefreshUI()
        {
            // This is the single entry point that syncs every visible element to the controller.
            // Any exception inside is only reported to telemetry, so a failed refresh can leave
            // the UI partly updated.
            if (_controller == null || _controller.Steps.Count == 0) return;
            try
            {

            RefreshDemoBanner();

            // If the settings overlay is open, close it so the workflow content
            // becomes visible again. StepChanged events should reset the overlay.
            if (_settingsVisible)
            {
                _settingsVisible = false;
                _settingsCogButton?.Invalidate();
                if (_settingsPanel != null) _settingsPanel.Deactivate();
                _progressPanel.Visible = true;
                _footerPanel.Visible = true;
            }

            // Update flow selector dropdown
            _flowSelector.SelectedIndexChanged -= FlowSelector_Changed;
            try
            {
                // The handler is detached around this assignment, so setting the index here does
                // not count as a user pick and cannot start a flow switch or show the confirmation
                // dialog.
                _flowSelector.SelectedIndex = FlowSelectorIndex.Resolve(
                    _controller.CurrentFlowType, _flowSelector.Items.Count);
            }
            finally
            {
                _flowSelector.SelectedIndexChanged += FlowSelector_Changed;
            }
            UpdateFlowHelp(_controller.CurrentFlowType);

            // CurrentStepIndex must be within Steps. The count check at the top only rules out an
            // empty list.
            var currentStep = _controller.Steps[_controller.CurrentStepIndex];

            // 1. Update content view
            SwapContentView(currentStep.Control);

            // 2. Update progress bar
            RebuildProgressBar();

            // 3. Update navigation buttons
            bool hasPreviousStep = _controller.CurrentStepIndex > 0;
            // Back is disabled on step 0, and its tooltip text changes to match the enabled state.
            _backButton.Enabled = hasPreviousStep;
            _backTooltip.SetToolTip(_backButton, hasPreviousStep ? "Return to the previous step" : "No previous step");

            _nextButton.Enabled = currentStep.CanAdvance;
            // This runs after the Enabled assignment, so its background color is the one left in
            // place. When the step cannot advance, the background is TextSecondary.
            _nextButton.BackColor = currentStep.CanAdvance ? BrandBlue : TextSecondary;

            // 4. Detect a visible modal form belonging to this plugin.
            string blockingModalTitle = DetectBlockingModalTitle();

            // 5. Update status label.
            bool hasWarnings = StepHasWarnings(currentStep);
            // The footer state is derived from the same inputs that Format receives, so the
            // label's color and text stay consistent.
            var footerState = PaletteStepFooterStatus.ResolveState(
                currentStep.CanAdvance,
                currentStep.Status,
                hasWarnings,
                blockingModalTitle);

            _statusLabel.Text = PaletteStepFooterStatus.Format(
                _controller.CurrentStepIndex,
                _controller.Steps.Count,
                currentStep.StepName,
                currentStep.CanAdvance,
                currentStep.Status,
                hasWarnings,
                blockingModalTitle);
            // Stale steps map to the warning color, ready or complete steps to the primary color,
            // ready-with-warnings to the warning color, and anything else to secondary text.
            _statusLabel.ForeColor = ColorForFooterState(footerState);

            // Re-apply location on each refresh.
            if (_footerPanel != null)
            {
                // The status label's size is recomputed here from the current footer width,
                // independently of RepositionControls.
                _statusLabel.Location = new Point(12, 48);
                _statusLabel.Size = new Size(
                    Math.Max(1, _footerPanel.ClientSize.Width - 24),
                    22);
            }

            // 6. Update header label
            RefreshLocationLabel();
            }
            catch (Exception ex)
            {
                // The inner try keeps a telemetry failure from escaping the refresh.
                try { Test1.Telemetry.Telemetry.TrackException(ex, "LeafPaletteControl.RefreshUI"); } catch { }
            }
        }

        /// <summary>
        /// HasWarnings is an optional convention found by reflection, not part of IStepPanel. The
        /// result is true only when a public HasWarnings property of type bool exists and its value
        /// is true. A null step, a missing property or another type all give false.
        /// </summary>
        private static bool StepHasWarnings(IStepPanel step)
        {
            var warningsProperty = step?.GetType().GetProperty("HasWarnings");
            return warningsProperty != null
                && warningsProperty.PropertyType == typeof(bool)
                && warningsProperty.GetValue(step, null) is bool hasWarnings
                && hasWarnings;
        }

        /// <summary>
        /// Returns the title of the first visible modal form that matches, or null when there is
        /// none. Any exception during the scan also gives null, which the footer treats as no
        /// blocking dialog.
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
                    // Only visible modal forms from an assembly whose name contains "ObteVio"
                    // count; the first match wins, and its type name is used when it has no title.
                    if (form == null || !form.Visible || !form.Modal) continue;
                    var asm = form.GetType().Assembly;
                    if (asm == null) continue;
                    string asmName = asm.GetName().Name ?? "";
                    if (asmName.IndexOf("ObteVio", StringComparison.OrdinalIgnoreCase) < 0
                        && asmName.IndexOf("ObteVio", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    // Blank titles fall back to the form's type name, so a match always yields
                    // non-empty text.
                    return string.IsNullOrWhiteSpace(form.Text) ? form.GetType().Name : form.Text;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Unlisted states, including any added later, fall through to secondary text.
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
                default:
                    return TextSecondary;
            }
        }

        /// <summary>
        /// Index 0 and any unexpected index, including -1, map to Rooftop.
        /// </summary>
        private void FlowSelector_Changed(object sender, EventArgs e)
        {
            if (_controller == null) return;

            // 0=Rooftop, 1=GM RYB, 2=GM Individual, 3=SolarEdge, 4=PVCase
            FlowType newFlow;
            switch (_flowSelector.SelectedIndex)
            {
                case 1: newFlow = FlowType.GroundMount; break;
                case 2: newFlow = FlowType.GroundMountPhysical; break;
                case 3: newFlow = FlowType.SolarEdge; break;
                case 4: newFlow = FlowType.PvcaseParity; break;
                default: newFlow = FlowType.Rooftop; break;
            }

            // Picking the flow that is already active does nothing, so there is no dialog and no
            // reset.
            if (newFlow == _controller.CurrentFlowType) return;

            // Confirm flow switch — resets step progress and clears drawing defaults
            bool hasProgress = _controller.CurrentStepIndex > 0
                || _controller.Steps.Exists(s => s.Status == StepStatus.Complete);

            // Progress means being past the first step or having any completed step. On a fresh
            // start on step 0 with nothing complete, the switch happens without confirmation.
            if (hasProgress)
            {
                string oldName = FlowDisplayName(_controller.CurrentFlowType);
                string newName = FlowDisplayName(newFlow);
                var result = MessageBox.Show(this,
                    "Switching from " + oldName + " to " + newName + " will reset step progress and drawing defaults.\n\n"
                    + "Existing geometry (panels, strings, equipment) is not deleted, but steps will show as not started.\n\n"
                    + "Continue?",
                    "Change Workflow",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                // Declining restores the selector to the controller's current flow while the
                // handler is detached, so this handler does not run again for the revert.
                if (result != DialogResult.Yes)
                {
                    // Revert the selector without triggering this handler again
                    _flowSelector.SelectedIndexChanged -= FlowSelector_Changed;
                    try { _flowSelector.SelectedIndex = FlowSelectorIndex.Resolve(_controller.CurrentFlowType, _flowSelector.Items.Count); }
                    finally { _flowSelector.SelectedIndexChanged += FlowSelector_Changed; }
                    return;
                }
            }

            // The controller performs the reset. The UI catches up when the controller raises
            // StepChanged, if it does.
            _controller.SetFlow(newFlow);
        }

        /// <summary>
        /// Calls from other threads re-post the same handler to the UI thread, where the else
        /// branch runs RefreshUI.
        /// </summary>
        private void Controller_StepChanged(object sender, EventArgs e)
        {
            if (this.IsDisposed) return;
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => Controller_StepChanged(sender, e)));
            }
            else
            {
                RefreshUI();
            }
        }

        // ═══════════════════════════════════════
        // PROJECT SETUP
        // ═══════════════════════════════════════

        /// <summary>
        /// Handles click on the header title label — opens/reopens Project Setup modal.
        /// </summary>
        private void TitleLabel_Click(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Unlike the startup gate, this always opens the dialog. A read failure just leaves
            // the prefill fields empty.
            string currentName = "";
            string currentZip = "";
            string currentCity = "";
            string currentState = "";
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    using (doc.LockDocument())
                    {
                        var props = new DrawingProperties();
                        currentName = props.Default.ProjectName ?? "";
                        currentZip = props.Default.ProjectZipCode ?? "";
                        currentCity = props.Default.ProjectCity ?? "";
                        currentState = props.Default.ProjectState ?? "";
                    }
                }
            }
            catch { }

            // The result is handled by the same OK and Cancel logic used by the startup gate.
            ShowProjectSetupDialog(currentName, currentZip, currentCity, currentState);
        }

        /// <summary>
        /// Re-reads project name, zip, city, state and installation design from
        /// drawing xdata and updates the header title and subtitle.
        /// </summary>
        private void RefreshLocationLabel()
        {
            // Reads all five values under one document lock. Any failure leaves them empty, so the
            // header falls back to the flow-based title.
            if (_titleLabel == null) return;

            string projectName = "";
            string projectCity = "";
            string projectState = "";
            string projectZip = "";
            string desiredInstall = "";
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    using (doc.LockDocument())
                    {
                        var props = new DrawingProperties();
                        projectName = props.Default.ProjectName ?? "";
                        projectCity = props.Default.ProjectCity ?? "";
                        projectState = props.Default.ProjectState ?? "";
                        projectZip = props.Default.ProjectZipCode ?? "";
                        desiredInstall = props.Default.InstallationDesign ?? "";
                    }
                }
            }
            catch { }

            // Title = Project Name. Fall back to flow type if no name set yet.
            if (!string.IsNullOrEmpty(projectName))
            {
                _titleLabel.Text = projectName;
            }
            else
            {
                // With no project name, the title shows the flow, for example "Workflow: "
                // followed by the display name, or "Workflow" when no controller is attached.
                string flowName = _controller != null
                    ? PaletteFlowDescriptions.DisplayName(_controller.CurrentFlowType)
                    : "Workflow";
                _titleLabel.Text = "Workflow: " + flowName;
            }

            // Subtitle = Zip - City, State - Installation - Workflow Name
            if (_subtitleLabel != null)
            {
                // Parts are joined with " - ". For example, with zip, city, state and a project
                // name set and no installation, the subtitle reads zip - city, state - flow name.
                // A city without a state is shown alone, and a state without a city is dropped.
                var subtitleParts = new System.Collections.Generic.List<string>();
                if (!string.IsNullOrEmpty(projectZip))
                    subtitleParts.Add(projectZip);
                if (!string.IsNullOrEmpty(projectCity) && !string.IsNullOrEmpty(projectState))
                    subtitleParts.Add(projectCity + ", " + projectState);
                else if (!string.IsNullOrEmpty(projectCity))
                    subtitleParts.Add(projectCity);
                if (!string.IsNullOrEmpty(desiredInstall))
                    subtitleParts.Add("Installation: " + desiredInstall);
                // The flow name is added only when a project name exists, because otherwise the
                // title already shows the flow.
                if (!string.IsNullOrEmpty(projectName) && _controller != null)
                    subtitleParts.Add(PaletteFlowDescriptions.DisplayName(_controller.CurrentFlowType));
                _subtitleLabel.Text = subtitleParts.Count > 0
                    ? string.Join(" - ", subtitleParts)
                    : "";
                // The subtitle is hidden when empty, rather than showing a blank row.
                _subtitleLabel.Visible = subtitleParts.Count > 0;
            }
        }

        // ═══════════════════════════════════════
        // FLOW DISPLAY
        // ═══════════════════════════════════════

        private static string FlowDisplayName(FlowType flow)
        {
            // A thin wrapper used for the flow names in the switch-confirmation message.
            return PaletteFlowDescriptions.DisplayName(flow);
        }

        private void UpdateFlowHelp(FlowType flow)
        {
            // Updates both the header help text and its tooltips, so they match the selected flow.
            string helpText = PaletteFlowDescriptions.HelpText(flow);

            if (_flowHelpLabel != null)
            {
                _flowHelpLabel.Text = helpText;
            }

            // Tooltip covers the dropdown itself and the help label so the user
            // reads the same explanation regardless of which surface they hover.
            if (_flowSelector != null)
            {
                _flowTooltip.SetToolTip(_flowSelector, helpText);
            }
            if (_flowHelpLabel != null)
            {
                _flowTooltip.SetToolTip(_flowHelpLabel, helpText);
            }
        }

        // ═══════════════════════════════════════
        // SETTINGS COG (in-palette overlay)
        // ═══════════════════════════════════════

        private void SettingsCog_Paint(object sender, PaintEventArgs e)
        {
            // The button has no text, so this glyph is its whole face. It is drawn in the brand
            // color while settings are open and in secondary text otherwise.
            var btn = (Button)sender;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var brush = new SolidBrush(_settingsVisible ? BrandBlue : TextSecondary))
            using (var fmt = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            })
            {
                // Gear icon (Unicode 2699) rendered at title-row size
                var font = PaletteTheme.StepTitle;
                // The glyph is centered in the button's full bounds using the step-title font.
                e.Graphics.DrawString("⚙", font, brush,
                    new RectangleF(0, 0, btn.Width, btn.Height), fmt);
            }
        }

        private void SettingsCog_Click(object sender, EventArgs e)
        {
            // Invalidating the cog repaints it so that its color follows the new state at once.
            _settingsVisible = !_settingsVisible;
            _settingsCogButton.Invalidate();

            if (_settingsVisible)
            {
                // Lazy-create settings panel on first open
                if (_settingsPanel == null)
                {
                    // The settings panel is created on first open and reused on later toggles. It
                    // is never added to the controller's step list.
                    _settingsPanel = new SettingsStepPanel();
                }

                // Deactivate current step so its suspended handlers don't stack
                if (_controller != null && _controller.Steps.Count > 0)
                {
                    // Steps that implement IOverlayAwareStep get a lighter overlay-specific
                    // deactivation. All other steps are fully deactivated and reactivated when the
                    // overlay closes.
                    IStepPanel currentStep = _controller.Steps[_controller.CurrentStepIndex];
                    var overlay = currentStep as IOverlayAwareStep;
                    if (overlay != null)
                        overlay.DeactivateForOverlay();
                    else
                        currentStep.Deactivate();
                }

                // The panel is activated before it is added, and it replaces the step view without
                // disposing it. RefreshUI or the close branch later puts the step view back.
                _settingsPanel.Activate();
                _contentPanel.SuspendLayout();
                _contentPanel.Controls.Clear();
                _settingsPanel.Dock = DockStyle.Fill;
                _contentPanel.Controls.Add(_settingsPanel);
                _contentPanel.ResumeLayout(true);

                // Hide step progress bar + footer - settings view is standalone
                _progressPanel.Visible = false;
                // Hiding the footer also hides Back and Next, so steps cannot be navigated while
                // settings are open.
                _footerPanel.Visible = false;
            }
            else
            {
                // Capture pending changes while defaults snapshot is still in memory.
                if (_settingsPanel != null)
                    _settingsPanel.Deactivate();

                // Restore header progress bar; reactivate current step
                _progressPanel.Visible = true;
                // The current step is reactivated and its view swapped back, which undoes both
                // deactivation paths taken when the overlay opened.
                _footerPanel.Visible = true;
                if (_controller != null && _controller.Steps.Count > 0)
                {
                    IStepPanel currentStep = _controller.Steps[_controller.CurrentStepIndex];
                    currentStep.Activate();
                    SwapContentView(currentStep.Control);
                }
            }
        }

        /// <summary>
        /// Unsubscribing from the singletons stops them from holding and calling into a disposed
        /// control. The demo and poller removals are wrapped in try blocks so one failure does not
        /// skip the rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_controller != null)
                {
                    _controller.StepChanged -= Controller_StepChanged;
                }
                try { DemoModeController.Instance.DemoModeChanged -= DemoMode_Changed; }
                catch { }
                try { DeepSearchPoller.UnseenStateChanged -= DeepSearchUnseen_Changed; }
                catch { }

                // Dispose tooltips to prevent AutoCAD REINIT timer crash.
                try { _stepTooltip?.Dispose(); } catch { }
                try { _flowTooltip?.Dispose(); } catch { }
                try { _backTooltip?.Dispose(); } catch { }
            }
            // Base disposal runs whether or not the managed cleanup above succeeded.
            base.Dispose(disposing);
        }
    }
}
