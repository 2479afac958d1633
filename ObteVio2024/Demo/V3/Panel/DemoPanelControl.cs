/*
 * Drives the demo's on-screen navigation: a header with title, Hub button and module progress bar,
 * a swappable content area, and a footer with Back, Next and Skip controls. It listens to the
 * controller's StateChanged event, maps each change type to a Show method, and each Show method
 * fills a lazily built view, swaps it into the content area, and sets which header and footer
 * buttons are visible. Button clicks and view events call back into the controller, so the panel
 * holds no navigation state of its own beyond the active view. AttachController must run before
 * anything happens, since every handler does nothing while no controller is set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ObteVio.Demo.Tracks;
using ObteVio.Demo.V3.Modules;

namespace ObteVio.Demo.V3.Panel
{
    using Panel = System.Windows.Forms.Panel;

    /// <summary>
    /// Main UI panel for the v3 demo. Contains all views and manages navigation.
    /// Uses the Module/Step/Execution/Completion Stage layout.
    ///
    /// Layout:
    ///   Header:  Title + progress bar + Hub button
    ///   Content: Swappable views (Hub, Step, Execution, Completion)
    ///   Footer:  Back / Next buttons
    /// </summary>
    public class DemoPanelControl : UserControl
    {
        // ================================================================
        // Theme Constants
        // ================================================================
        public static readonly Color BrandBlue = Color.FromArgb(0, 120, 215);
        public static readonly Color BrandBlueHover = Color.FromArgb(0, 100, 185);
        public static readonly Color BackgroundWhite = Color.White;
        public static readonly Color SubtleGray = Color.FromArgb(248, 248, 248);
        public static readonly Color TextPrimary = Color.FromArgb(30, 30, 30);
        public static readonly Color TextSecondary = Color.FromArgb(100, 100, 100);
        public static readonly Color CardBorder = Color.FromArgb(0xE4, 0xE4, 0xE4);

        // ================================================================
        // Concept card colors
        // ================================================================
        public static readonly Color ConceptBorder = Color.FromArgb(0, 120, 215); // blue
        public static readonly Color ActionBorder = Color.FromArgb(16, 124, 16);  // green
        public static readonly Color WarningBorder = Color.FromArgb(200, 140, 0); // amber
        public static readonly Color ErrorBorder = Color.FromArgb(200, 50, 50);   // red
        public static readonly Color RealWorldBorder = Color.FromArgb(160, 160, 160); // gray

        // ================================================================
        // UI Controls
        // ================================================================
        private Panel _headerPanel;
        private Panel _contentPanel;
        private Panel _footerPanel;
        private SegmentedProgressBar _progressBar;
        private Label _titleLabel;
        private Button _hubButton;

        // Views (lazy-initialized)
        private ModuleHubView _hubView;
        private StepView _stepView;
        private ExecutionView _executionView;
        private CompletionView _completionView;
        private Control _activeView;

        // Footer buttons
        private Button _backButton;
        private Button _nextButton;
        private LinkLabel _skipLink;

        // Controller reference
        private DemoControllerV3 _controller;

        public DemoPanelControl()
        {
            InitializeLayout();
        }

        /// <summary>
        /// Unhooks the previous controller first so a reattached panel handles each state change
        /// only once.
        /// </summary>
        public void AttachController(DemoControllerV3 controller)
        {
            if (_controller != null)
                _controller.StateChanged -= Controller_StateChanged;

            _controller = controller;
            _controller.StateChanged += Controller_StateChanged;
        }

        // ================================================================
        // Layout Initialization
        // ================================================================

        private void InitializeLayout()
        {
            BackColor = BackgroundWhite;
            Dock = DockStyle.Fill;
            Font = new Font("Segoe UI", 9.5f);

            // ==== HEADER ====
            _headerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 66,
                BackColor = Color.White,
                Padding = new Padding(14, 8, 14, 0)
            };

            _titleLabel = new Label
            {
                Text = "Leaf Demo",
                Font = new Font("Segoe UI", 14f, FontStyle.Bold),
                ForeColor = TextPrimary,
                AutoSize = true,
                Location = new Point(14, 6)
            };
            _headerPanel.Controls.Add(_titleLabel);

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

            _progressBar = new SegmentedProgressBar
            {
                Dock = DockStyle.Bottom,
                Height = 28
            };
            _headerPanel.Controls.Add(_progressBar);

            // ==== FOOTER ====
            _footerPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 46,
                BackColor = SubtleGray,
                Padding = new Padding(12, 7, 12, 7)
            };

            _backButton = new Button
            {
                Text = "← Back",
                FlatStyle = FlatStyle.Flat,
                Size = new Size(72, 30),
                ForeColor = TextSecondary,
                Font = new Font("Segoe UI", 9f),
                Location = new Point(12, 8)
            };
            _backButton.FlatAppearance.BorderColor = CardBorder;
            _backButton.Click += (s, e) => _controller?.PreviousStep();
            _footerPanel.Controls.Add(_backButton);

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
                FlatStyle = FlatStyle.Flat,
                Size = new Size(72, 30),
                BackColor = BrandBlue,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            };
            _nextButton.FlatAppearance.BorderSize = 0;
            _nextButton.Click += (s, e) => _controller?.NextStep();
            _footerPanel.Controls.Add(_nextButton);

            // ==== CONTENT ====
            _contentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = BackgroundWhite
            };

            // Add all panels (order matters for Dock)
            Controls.Add(_contentPanel);
            // The Fill panel was added first, which puts it at the front of the z-order; docking
            // handles it last, so it only takes the space the header and footer leave.
            Controls.Add(_footerPanel);
            Controls.Add(_headerPanel);

            Resize += (s, e) => RepositionControls();
        }

        /// <summary>
        /// Pins the Hub and Next buttons 12 pixels from the right edge and the skip link 150 pixels
        /// from it; runs on every resize, because none of them is anchored.
        /// </summary>
        private void RepositionControls()
        {
            if (_hubButton != null && _headerPanel != null)
                _hubButton.Location = new Point(_headerPanel.ClientSize.Width - _hubButton.Width - 12, 5);
            if (_nextButton != null && _footerPanel != null)
                _nextButton.Location = new Point(_footerPanel.ClientSize.Width - _nextButton.Width - 12, 8);
            if (_skipLink != null && _footerPanel != null)
                _skipLink.Location = new Point(_footerPanel.ClientSize.Width - 150, 14);
        }

        /// <summary>
        /// Only one view sits in the content panel at a time; Clear detaches the old view, and
        /// because each view is cached in a field, it can be shown again later.
        /// </summary>
        private void SwapView(Control newView)
        {
            // The same view is skipped so refreshing its contents does not cause a
            // clear-and-re-add flicker; the Show methods fill the view before calling here.
            if (_activeView == newView) return;

            _contentPanel.SuspendLayout();
            _contentPanel.Controls.Clear();

            newView.Dock = DockStyle.Fill;
            _contentPanel.Controls.Add(newView);

            _activeView = newView;

            _contentPanel.ResumeLayout(true);
        }

        /// <summary>
        /// Built on first use; its events forward module picks and both reset and change-track
        /// clicks to the controller's ResetDemo.
        /// </summary>
        private ModuleHubView GetHubView()
        {
            if (_hubView == null)
            {
                _hubView = new ModuleHubView();
                _hubView.ModuleSelected += (s, moduleId) => _controller?.NavigateToModule(moduleId);
                _hubView.ResetClicked += (s, e) => _controller?.ResetDemo();
                _hubView.ChangeTrackClicked += (s, e) => _controller?.ResetDemo();
            }
            return _hubView;
        }

        private StepView GetStepView()
        {
            if (_stepView == null)
            {
                _stepView = new StepView();
                // Async lambdas await the controller's step execution; the progress screen is
                // driven by the controller's state events rather than by this handler.
                _stepView.PrimaryActionClicked += async (s, e) =>
                {
                    if (_controller != null) await _controller.ExecuteCurrentStep();
                };
                _stepView.SecondaryActionClicked += async (s, e) =>
                {
                    if (_controller != null) await _controller.ExecuteCurrentStepSecondary();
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
                    // Goes to the next unfinished module if there is one, otherwise back to the
                    // hub.
                    var nextModule = _controller?.GetNextIncompleteModule();
                    if (nextModule != null)
                        _controller.NavigateToModule(nextModule.ModuleId);
                    else
                        _controller?.ReturnToHub();
                };
                _completionView.HubClicked += (s, e) => _controller?.ReturnToHub();
            }
            return _completionView;
        }

        // ================================================================
        // Display Methods — called by controller event handlers
        // ================================================================

        /// <summary>
        /// Show the track selector dialog, then start the selected track.
        /// </summary>
        public void ShowTrackSelector()
        {
            // Opens the modal track chooser; with no controller there is nothing to start, so it
            // returns.
            if (_controller == null) return;

            var dialog = new DemoTrackSelector();
            if (dialog.ShowDialog() == DialogResult.OK && dialog.SelectedTrack != DemoTrack.None)
            {
                // A variant is passed only for the track that has variants; all other tracks pass
                // null.
                SolarEdgeVariant? variant = null;
                if (dialog.SelectedTrack == DemoTrack.SolarEdge)
                    variant = dialog.SelectedSolarEdgeVariant;

                _controller.StartDemo(dialog.SelectedTrack, variant);
            }
            else if (_controller.State.Track == DemoTrack.None)
            {
                // Default to Rooftop if user cancels
                _controller.StartDemo(DemoTrack.Rooftop, null);
            }
        }

        /// <summary>
        /// The hub needs a chosen track, so with Track still None it opens the selector instead of
        /// drawing an empty hub.
        /// </summary>
        public void ShowHub()
        {
            if (_controller == null) return;

            // If no track chosen yet, show track selector instead of hub
            if (_controller.State.Track == DemoTrack.None)
            {
                ShowTrackSelector();
                return;
            }

            var hub = GetHubView();
            // Any track other than Rooftop or GroundMount falls through to the third walkthrough
            // name.
            string trackName = _controller.State.Track == DemoTrack.Rooftop ? "Rooftop Walkthrough"
                : _controller.State.Track == DemoTrack.GroundMount ? "Ground Mount Walkthrough"
                : "SolarEdge Walkthrough";
            hub.Populate(_controller.Modules, _controller.State, trackName);
            SwapView(hub);
            _hubButton.Visible = false;
            _backButton.Visible = false;
            _nextButton.Visible = false;
            _skipLink.Visible = false;
            UpdateProgress();
        }

        /// <summary>
        /// Shows one step and sets the footer from its type: Back is hidden on the first step
        /// (index 0), and Next shows only for information steps; for other steps it appears after
        /// ExecutionCompleted.
        /// </summary>
        public void ShowStep(IDemoModule module, Steps.IDemoStep step, DemoStateV3 state)
        {
            var stepView = GetStepView();
            DemoStepType type = DetermineStepType(step);

            stepView.ShowStep(module, step, state.CurrentStepIndex, type, state);
            SwapView(stepView);

            _hubButton.Visible = true;
            _backButton.Visible = state.CurrentStepIndex > 0;

            // Auto-advance button shows for InfoOnly steps
            _nextButton.Visible = type == DemoStepType.InfoOnly;

            _skipLink.Visible = false;
            UpdateProgress();
        }

        /// <summary>
        /// Classifies a step from its command and button label. Examples: no command and label
        /// "Next" gives InfoOnly; label "Place" with CanSkip false gives Action; the same with
        /// CanSkip true gives Optional.
        /// </summary>
        private static DemoStepType DetermineStepType(Steps.IDemoStep step)
        {
            bool hasCommand = !string.IsNullOrEmpty(step.CommandToExecute);
            string label = step.PrimaryButtonLabel ?? "";
            // A null, empty, "Next" or "Continue" label counts as the default advance button, not
            // as a custom action.
            bool hasCustomButton = !string.IsNullOrEmpty(label)
                && label != "Next" && label != "Continue";

            if (!hasCommand && !hasCustomButton) return DemoStepType.InfoOnly;
            if (!step.CanSkip) return DemoStepType.Action;
            return DemoStepType.Optional;
        }

        /// <summary>
        /// Uses the step name as the heading when the step has no command text; every footer button
        /// stays hidden while the command runs.
        /// </summary>
        public void ShowExecution(IDemoModule module, Steps.IDemoStep step, string guidance)
        {
            var execView = GetExecutionView();
            execView.ShowExecution(
                step.CommandToExecute ?? step.StepName,
                guidance,
                "Watch your drawing - changes will appear in the viewport.");
            SwapView(execView);

            _hubButton.Visible = true;
            _backButton.Visible = false;
            _nextButton.Visible = false;
            _skipLink.Visible = false;
        }

        /// <summary>
        /// Leaves the Hub button visible so the user can return from a module's summary screen.
        /// </summary>
        public void ShowModuleCompletion(ModuleCompletionData data)
        {
            var compView = GetCompletionView();
            compView.ShowModuleCompletion(data);
            SwapView(compView);

            _hubButton.Visible = true;
            _backButton.Visible = false;
            _nextButton.Visible = false;
            _skipLink.Visible = false;
            UpdateProgress();
        }

        /// <summary>
        /// Hides every navigation button, so the completion view's own buttons are the only way on
        /// from here.
        /// </summary>
        public void ShowTrackCompletion(string trackName, Dictionary<string, string> stats, string totalTime)
        {
            var compView = GetCompletionView();
            compView.ShowTrackCompletion(trackName, stats, totalTime);
            SwapView(compView);

            _hubButton.Visible = false;
            _backButton.Visible = false;
            _nextButton.Visible = false;
            _skipLink.Visible = false;
        }

        /// <summary>
        /// Builds one message box text from up to three parts separated by blank lines: what went
        /// wrong, why it happened, then each fix step on its own line.
        /// </summary>
        public void ShowError(StepErrorInfo error)
        {
            string message = error.WhatWentWrong;
            if (!string.IsNullOrEmpty(error.WhyItHappened))
                message += "\n\n" + error.WhyItHappened;
            if (error.FixSteps != null && error.FixSteps.Count > 0)
                message += "\n\n" + string.Join("\n", error.FixSteps);

            // Retryable errors get a warning icon and the rest an information icon; the box is
            // modal and does not change the current view.
            MessageBox.Show(message, "Demo",
                MessageBoxButtons.OK,
                error.CanRetry ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }

        /// <summary>
        /// Feeds the segmented bar: one segment per module, completed modules filled, and the
        /// current module partly filled by its step position.
        /// </summary>
        private void UpdateProgress()
        {
            if (_controller == null) return;

            // Falls back to one segment when the module list is null.
            int total = _controller.Modules?.Count ?? 1;
            int completed = _controller.GetCompletedModuleCount();

            double currentProgress = 0;
            // Step 0 shows no partial fill; at step index 2 of a 5-step module, the current
            // segment is 2 / 5 = 0.4 full.
            if (_controller.CurrentModule != null && _controller.State.CurrentStepIndex > 0)
            {
                currentProgress = (double)_controller.State.CurrentStepIndex / _controller.CurrentModule.TotalSteps;
            }

            _progressBar.TotalSegments = total;
            _progressBar.CompletedSegments = completed;
            _progressBar.CurrentSegmentProgress = currentProgress;
            _progressBar.Label = $"{completed}/{total}";
        }

        // ================================================================
        // Event Handlers
        // ================================================================

        private void Controller_StateChanged(object sender, DemoV3StateChangedEventArgs e)
        {
            // Events can arrive after the panel is disposed or from another thread; touching
            // controls in either case would throw.
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                // Re-posts the same call to the UI thread asynchronously and returns, so the
                // switch below runs only on the UI thread.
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

                // Only the footer changes here: the execution view stays up while Next and Back
                // become available to move on.
                case DemoV3ChangeType.ExecutionCompleted:
                    _nextButton.Visible = true;
                    _backButton.Visible = true;
                    break;

                // Falls back to the hub when the event carries no completion data.
                case DemoV3ChangeType.ModuleCompleted:
                    if (e.CompletionData != null)
                        ShowModuleCompletion(e.CompletionData);
                    else
                        ShowHub();
                    break;

                // The track name shown is the enum value's name, and missing stats or time become
                // an empty dictionary and empty text.
                case DemoV3ChangeType.TrackCompleted:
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
        /// Unhooks from the controller so it no longer calls into a disposed panel or keeps it
        /// referenced through the event.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && _controller != null)
            {
                _controller.StateChanged -= Controller_StateChanged;
            }
            base.Dispose(disposing);
        }
    }
}
