/*
 * Builds the demo panel: a header with the title, a hub button and a segmented progress bar, a
 * footer with back, skip and next controls, and a content area that shows one of four lazily
 * created views at a time. A controller is attached after construction. Its StateChanged events
 * are moved onto the UI thread and routed by change type to ShowHub, ShowStep, ShowExecution, the
 * completion screens or an error dialog. Input flows the other way: button clicks and view events
 * call back into the controller, each through a null check, so they do nothing until a controller
 * is attached. Each Show method also sets which header and footer controls are visible, and most
 * of them refresh the progress bar from controller state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ObteVio.Demo.V3;
using ObteVio.Demo.V3.Modules;
using ObteVio.Demo.Steps;
using ObteVio.Demo.Tracks;

namespace ObteVio.Demo.V3.Panel
{
    /// <summary>
    /// Main panel control. Root UserControl hosted by DemoPaletteSet.
    /// Houses 4 swappable views: HubView, StepView, ExecutionView, CompletionView.
    /// Owns header bar (title + hub button + progress bar) and footer (back/next).
    /// </summary>
    public class DemoPanelControl : UserControl
    {
        // Colors
        public static readonly Color BrandBlue = Color.FromArgb(0, 120, 215);
        /// <summary>
        /// These colors are public and static so the other panel views share one palette;
        /// ExecutionView and DetailsAccordion read BrandBlue, TextPrimary, TextSecondary,
        /// BackgroundWhite and ActionBorder from here.
        /// </summary>
        public static readonly Color BrandBlueHover = Color.FromArgb(0, 100, 185);
        public static readonly Color BackgroundWhite = Color.White;
        public static readonly Color SubtleGray = Color.FromArgb(248, 248, 248);
        public static readonly Color TextPrimary = Color.FromArgb(30, 30, 30);
        public static readonly Color TextSecondary = Color.FromArgb(100, 100, 100);
        public static readonly Color CardBorder = Color.FromArgb(228, 228, 228);
        public static readonly Color ConceptBorder = Color.FromArgb(0, 120, 215);
        public static readonly Color ActionBorder = Color.FromArgb(16, 124, 16);
        public static readonly Color WarningBorder = Color.FromArgb(200, 140, 0);
        public static readonly Color ErrorBorder = Color.FromArgb(200, 50, 50);
        public static readonly Color RealWorldBorder = Color.FromArgb(160, 160, 160);

        // Header
        private System.Windows.Forms.Panel _headerPanel;
        private System.Windows.Forms.Panel _contentPanel;
        private System.Windows.Forms.Panel _footerPanel;
        private SegmentedProgressBar _progressBar;
        private Label _titleLabel;
        private Button _hubButton;

        // Views
        private ModuleHubView _hubView;
        private StepView _stepView;
        private ExecutionView _executionView;
        private CompletionView _completionView;
        /// <summary>
        /// Holds the view currently inside _contentPanel, so SwapView can tell when it is asked to
        /// show the view that is already there.
        /// </summary>
        private Control _activeView;

        // Footer
        private Button _backButton;
        private Button _nextButton;
        private LinkLabel _skipLink;

        // Controller
        private DemoControllerV3 _controller;

        /// <summary>
        /// Only the layout is built here; the panel has no controller until AttachController is
        /// called.
        /// </summary>
        public DemoPanelControl()
        {
            InitializeLayout();
        }

        /// <summary>
        /// Unsubscribing from the previous controller before switching keeps a reattached panel
        /// from reacting to two controllers at once.
        /// </summary>
        public void AttachController(DemoControllerV3 controller)
        {
            if (_controller != null)
            {
                _controller.StateChanged -= Controller_StateChanged;
            }

            _controller = controller;
            _controller.StateChanged += Controller_StateChanged;
        }

        // -------------------------------------------------------
        // Layout
        // -------------------------------------------------------

        private void InitializeLayout()
        {
            BackColor = BackgroundWhite;
            Dock = DockStyle.Fill;
            Font = new Font("Segoe UI", 9.5f);

            // === HEADER ===
            _headerPanel = new System.Windows.Forms.Panel
            {
                Dock = DockStyle.Top,
                Height = 66,
                BackColor = BackgroundWhite,
                Padding = new Padding(14, 8, 14, 0)
            };

            _titleLabel = new Label
            {
                Text = "Leaf Demo",
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
                ForeColor = TextPrimary,
                AutoSize = true,
                Location = new Point(14, 6)
            };
            _headerPanel.Controls.Add(_titleLabel);

            // No Location is set here because the hub button is right-aligned; RepositionControls
            // places it from the header width on every Resize.
            _hubButton = new Button
            {
                Text = "⌂ Hub",
                FlatStyle = FlatStyle.Flat,
                Size = new Size(60, 26),
                ForeColor = BrandBlue,
                Font = new Font("Segoe UI", 8.5f),
                Visible = false
            };
            _hubButton.FlatAppearance.BorderColor = CardBorder;
            _hubButton.Click += (s, e) => _controller?.ReturnToHub();
            _headerPanel.Controls.Add(_hubButton);

            // Docked to the bottom of the 66-pixel header, the 28-pixel bar takes the lower part
            // and leaves the space above for the title label at y 6.
            _progressBar = new SegmentedProgressBar
            {
                Dock = DockStyle.Bottom,
                Height = 28
            };
            _headerPanel.Controls.Add(_progressBar);

            // === FOOTER ===
            _footerPanel = new System.Windows.Forms.Panel
            {
                Dock = DockStyle.Bottom,
                Height = 46,
                BackColor = SubtleGray,
                Padding = new Padding(12, 7, 12, 7)
            };

            _backButton = new Button
            {
                Text = "← Back",
                Size = new Size(72, 30),
                FlatStyle = FlatStyle.Flat,
                ForeColor = TextSecondary,
                Font = new Font("Segoe UI", 9f),
                Location = new Point(12, 8)
            };
            _backButton.FlatAppearance.BorderColor = CardBorder;
            _backButton.Click += (s, e) => _controller?.PreviousStep();
            _footerPanel.Controls.Add(_backButton);

            // The skip link and the next button get their positions only in RepositionControls,
            // because both are measured from the footer's right edge.
            _skipLink = new LinkLabel
            {
                Text = "Skip Module",
                Font = new Font("Segoe UI", 8.5f),
                LinkColor = TextSecondary,
                ActiveLinkColor = BrandBlue,
                AutoSize = true,
                Visible = false
            };
            _skipLink.LinkClicked += (s, e) => _controller?.SkipModule();
            _footerPanel.Controls.Add(_skipLink);

            _nextButton = new Button
            {
                Text = "Next →",
                Size = new Size(72, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = BrandBlue,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            };
            _nextButton.FlatAppearance.BorderSize = 0;
            _nextButton.Click += (s, e) => _controller?.NextStep();
            _footerPanel.Controls.Add(_nextButton);

            // === CONTENT AREA ===
            _contentPanel = new System.Windows.Forms.Panel
            {
                Dock = DockStyle.Fill,
                BackColor = BackgroundWhite
            };

            // WinForms docks controls starting from the last one added, so the header and footer,
            // added after the content panel, claim their top and bottom edges first and the Fill
            // content panel gets what remains.
            Controls.Add(_contentPanel);
            Controls.Add(_footerPanel);
            Controls.Add(_headerPanel);

            // Right-aligned controls are placed only by this handler, so their positions follow
            // the panel's current width.
            Resize += (s, e) => RepositionControls();
        }

        /// <summary>Reposition controls that depend on panel width (anchor-right).</summary>
        private void RepositionControls()
        {
            // Worked example at a client width of 480: the hub button goes to x = 480 - 60 - 12 =
            // 408, the next button to 480 - 72 - 12 = 396, and the skip link to 480 - 150 = 330.
            if (_hubButton != null && _headerPanel != null)
                _hubButton.Location = new Point(_headerPanel.ClientSize.Width - _hubButton.Width - 12, 5);
            if (_nextButton != null && _footerPanel != null)
                _nextButton.Location = new Point(_footerPanel.ClientSize.Width - _nextButton.Width - 12, 8);
            if (_skipLink != null && _footerPanel != null)
                _skipLink.Location = new Point(_footerPanel.ClientSize.Width - 150, 14);
        }

        /// <summary>
        /// Controls.Clear removes the old view without disposing it, so the cached view instances
        /// can be added again later. SuspendLayout and ResumeLayout batch the remove and add into
        /// one layout pass.
        /// </summary>
        private void SwapView(Control newView)
        {
            // Returning early when the view is already active avoids clearing and re-adding the
            // same control on repeated updates.
            if (_activeView == newView) return;

            _contentPanel.SuspendLayout();
            _contentPanel.Controls.Clear();

            newView.Dock = DockStyle.Fill;
            _contentPanel.Controls.Add(newView);
            _activeView = newView;

            _contentPanel.ResumeLayout(true);
        }

        /// <summary>
        /// Each view is created once and cached, and its events are wired only at creation, so
        /// showing it again never adds duplicate handlers.
        /// </summary>
        private ModuleHubView GetHubView()
        {
            if (_hubView == null)
            {
                _hubView = new ModuleHubView();
                _hubView.ModuleSelected += (s, moduleId) => _controller?.NavigateToModule(moduleId);
                _hubView.ResetClicked += (s, e) => _controller?.ResetDemo();
                // Changing the track goes through the same ResetDemo call as the reset button.
                _hubView.ChangeTrackClicked += (s, e) => _controller?.ResetDemo();
            }
            return _hubView;
        }

        private StepView GetStepView()
        {
            if (_stepView == null)
            {
                _stepView = new StepView();
                // The handler awaits the controller's step execution and changes nothing in the
                // panel itself.
                _stepView.PrimaryActionClicked += async (s, e) =>
                {
                    if (_controller != null)
                        await _controller.ExecuteCurrentStep();
                };
                _stepView.SecondaryActionClicked += async (s, e) =>
                {
                    if (_controller != null)
                        await _controller.ExecuteCurrentStepSecondary();
                };
            }
            return _stepView;
        }

        private ExecutionView GetExecutionView()
        {
            if (_executionView == null)
            {
                _executionView = new ExecutionView();
            }
            return _executionView;
        }

        private CompletionView GetCompletionView()
        {
            if (_completionView == null)
            {
                _completionView = new CompletionView();
                _completionView.NextModuleClicked += (s, e) =>
                {
                    // When the controller reports no incomplete module, the user is sent back to
                    // the hub instead.
                    var next = _controller?.GetNextIncompleteModule();
                    if (next != null)
                        _controller.NavigateToModule(next.ModuleId);
                    else
                        _controller?.ReturnToHub();
                };
                _completionView.HubClicked += (s, e) => _controller?.ReturnToHub();
            }
            return _completionView;
        }

        // -------------------------------------------------------
        // Public methods called by backend events
        // -------------------------------------------------------

        public void ShowTrackSelector()
        {
            // Opens a modal track picker. A confirmed choice starts that track, and a SolarEdge
            // variant is passed only when the SolarEdge track is chosen. If the dialog is
            // cancelled or returns None while no track has been chosen yet, the Rooftop track is
            // started, so the demo ends up with a track in every case.
            if (_controller == null) return;

            // Show the track selector dialog with variant picker for SolarEdge
            var selector = new DemoTrackSelector();
            if (selector.ShowDialog() == DialogResult.OK && selector.SelectedTrack != DemoTrack.None)
            {
                SolarEdgeVariant? variant = null;
                if (selector.SelectedTrack == DemoTrack.SolarEdge)
                    variant = selector.SelectedSolarEdgeVariant;

                _controller.StartDemo(selector.SelectedTrack, variant);
            }
            else if (_controller.State.Track == DemoTrack.None)
            {
                _controller.StartDemo(DemoTrack.Rooftop, null);
            }
        }

        public void ShowHub()
        {
            if (_controller == null) return;

            // The hub needs a track to display, so with no track yet the selector is shown
            // instead.
            if (_controller.State.Track == DemoTrack.None)
            {
                ShowTrackSelector();
                return;
            }

            var hub = GetHubView();
            // Any track other than Rooftop or GroundMount gets the SolarEdge title.
            string trackName = _controller.State.Track == DemoTrack.Rooftop ? "Rooftop Walkthrough"
                : (_controller.State.Track == DemoTrack.GroundMount ? "Ground Mount Walkthrough" : "SolarEdge Walkthrough");
            hub.Populate(_controller.Modules, _controller.State, trackName);
            SwapView(hub);

            // The hub is the navigation root, so the hub button and all footer navigation are
            // hidden while it is shown.
            _hubButton.Visible = false;
            _backButton.Visible = false;
            _nextButton.Visible = false;
            _skipLink.Visible = false;

            UpdateProgress();
        }

        public void ShowStep(IDemoModule module, IDemoStep step, DemoStateV3 state)
        {
            var stepView = GetStepView();
            var stepType = DetermineStepType(step);
            stepView.ShowStep(module, step, state.CurrentStepIndex, stepType, state);
            SwapView(stepView);

            _hubButton.Visible = true;
            // Back is offered only after the first step, when CurrentStepIndex is above 0.
            _backButton.Visible = state.CurrentStepIndex > 0;
            // NEXT is shown only for info-only steps.
            _nextButton.Visible = stepType == DemoStepType.InfoOnly;
            _skipLink.Visible = false;

            UpdateProgress();
        }

        /// <summary>
        /// Classifies a step from its fields. A null label counts as empty, and the labels "Next"
        /// and "Continue" count as no custom label. Examples: no command and label "Continue" gives
        /// InfoOnly; label "Place panels" with CanSkip false gives Action; a command with CanSkip
        /// true gives Optional.
        /// </summary>
        private static DemoStepType DetermineStepType(IDemoStep step)
        {
            bool hasCommand = !string.IsNullOrEmpty(step.CommandToExecute);
            var label = step.PrimaryButtonLabel ?? "";
            bool hasCustomLabel = !string.IsNullOrEmpty(label)
                && label != "Next" && label != "Continue";

            if (!hasCommand && !hasCustomLabel)
                return DemoStepType.InfoOnly;
            if (!step.CanSkip)
                return DemoStepType.Action;
            return DemoStepType.Optional;
        }

        public void ShowExecution(IDemoModule module, IDemoStep step, string guidance)
        {
            var exec = GetExecutionView();
            // The ?? operator falls back to the step name only when CommandToExecute is null, not
            // when it is an empty string.
            exec.ShowExecution(
                step.CommandToExecute ?? step.StepName,
                guidance,
                "Watch your drawing - changes will appear in the viewport.");
            SwapView(exec);

            _hubButton.Visible = true;
            // All footer navigation is hidden while a command runs; the ExecutionCompleted case in
            // Controller_StateChanged shows next and back again.
            _backButton.Visible = false;
            _nextButton.Visible = false;
            _skipLink.Visible = false;
        }

        public void ShowModuleCompletion(ModuleCompletionData data)
        {
            var completion = GetCompletionView();
            completion.ShowModuleCompletion(data);
            SwapView(completion);

            _hubButton.Visible = true;
            _backButton.Visible = false;
            _nextButton.Visible = false;
            _skipLink.Visible = false;

            UpdateProgress();
        }

        public void ShowTrackCompletion(string trackName, Dictionary<string, string> stats, string totalTime)
        {
            var completion = GetCompletionView();
            completion.ShowTrackCompletion(trackName, stats, totalTime);
            SwapView(completion);

            // Unlike module completion, this screen also hides the hub button and does not refresh
            // the progress bar.
            _hubButton.Visible = false;
            _backButton.Visible = false;
            _nextButton.Visible = false;
            _skipLink.Visible = false;
        }

        /// <summary>
        /// Joins the error parts into one message box, skipping parts that are empty. For example,
        /// "X", "Y" and fix steps ["a","b"] give "X\n\nY\n\na\nb". A retryable error gets the
        /// warning icon, any other error the information icon.
        /// </summary>
        public void ShowError(StepErrorInfo error)
        {
            string msg = error.WhatWentWrong;
            if (!string.IsNullOrEmpty(error.WhyItHappened))
                msg += "\n\n" + error.WhyItHappened;
            if (error.FixSteps != null && error.FixSteps.Count > 0)
                msg += "\n\n" + string.Join("\n", error.FixSteps);

            MessageBox.Show(msg, "Demo", MessageBoxButtons.OK,
                error.CanRetry ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }

        /// <summary>
        /// Worked example: 5 modules, 2 completed, at step index 3 of a 6-step module gives a
        /// current-segment progress of 0.5 and the label "2/5". A null module list counts as 1
        /// segment, and at step index 0 or with no current module the progress stays 0.
        /// </summary>
        private void UpdateProgress()
        {
            if (_controller == null) return;

            int totalModules = _controller.Modules?.Count ?? 1;
            int completedModules = _controller.GetCompletedModuleCount();
            double moduleProgress = 0;
            if (_controller.CurrentModule != null && _controller.State.CurrentStepIndex > 0)
            {
                moduleProgress = (double)_controller.State.CurrentStepIndex / _controller.CurrentModule.TotalSteps;
            }

            _progressBar.TotalSegments = totalModules;
            _progressBar.CompletedSegments = completedModules;
            _progressBar.CurrentSegmentProgress = moduleProgress;
            _progressBar.Label = $"{completedModules}/{totalModules}";
        }

        private void Controller_StateChanged(object sender, DemoV3StateChangedEventArgs e)
        {
            // Checking IsDisposed first keeps a late event from touching a disposed control. The
            // call posted by BeginInvoke passes through this check again.
            if (IsDisposed) return;

            // StateChanged can be raised off the UI thread. BeginInvoke queues the same call on
            // the UI thread without blocking the sender, and returns here.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => Controller_StateChanged(sender, e)));
                return;
            }

            switch (e.ChangeType)
            {
                case DemoV3ChangeType.TrackStarted:
                case DemoV3ChangeType.TrackResumed:
                case DemoV3ChangeType.HubRequested:
                    ShowHub();
                    break;

                case DemoV3ChangeType.ModuleStarted:
                case DemoV3ChangeType.StepChanged:
                    if (e.CurrentModule != null && e.CurrentStep != null)
                        ShowStep(e.CurrentModule, e.CurrentStep, e.State);
                    break;

                case DemoV3ChangeType.ExecutionStarted:
                    if (e.CurrentModule != null && e.CurrentStep != null)
                        ShowExecution(e.CurrentModule, e.CurrentStep, e.ExecutionGuidance ?? "");
                    break;

                // Only the buttons change here; the execution view stays on screen until another
                // change type swaps it out.
                case DemoV3ChangeType.ExecutionCompleted:
                    // Show next/back after execution
                    _nextButton.Visible = true;
                    _backButton.Visible = true;
                    break;

                case DemoV3ChangeType.ModuleCompleted:
                    if (e.CompletionData != null)
                        ShowModuleCompletion(e.CompletionData);
                    else
                        ShowHub();
                    break;

                case DemoV3ChangeType.TrackCompleted:
                    // The track name here is the enum's ToString value, not the friendly title
                    // used on the hub.
                    ShowTrackCompletion(
                        _controller.State.Track.ToString(),
                        e.CompletionData?.Stats ?? new Dictionary<string, string>(),
                        e.CompletionData?.TimeNote ?? "");
                    break;

                case DemoV3ChangeType.ErrorOccurred:
                    if (e.ErrorInfo != null)
                        ShowError(e.ErrorInfo);
                    break;

                case DemoV3ChangeType.Reset:
                    ShowHub();
                    break;
            }
        }

        /// <summary>
        /// Unsubscribing here keeps the controller from holding onto, and raising events into, a
        /// disposed panel.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_controller != null)
                    _controller.StateChanged -= Controller_StateChanged;
            }
            base.Dispose(disposing);
        }
    }
}
