/*
 * Shows a modeless window that walks the user through the current demo track one step at a time,
 * driven by the shared DemoController instance. The constructor subscribes to the controller's
 * StateChanged event. Each change reaches Controller_StateChanged, which closes the form on
 * completion or reset and otherwise calls UpdateUI. UpdateUI reads the current state and step,
 * fills in the text, picks the button labels, and resizes the form through AdjustFormLayout. Most
 * button handlers only call the controller and let the resulting event redraw the form. The
 * primary and secondary actions hide and disable the form while the awaited step runs.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using System;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using System.Drawing;
using System.Windows.Forms;
using ObteVio.Demo.Steps;
using ObteVio.Demo.Tracks;
using ObteVio.Demo.Tracks.SolarEdge;
using Test1;

namespace ObteVio.Demo
{
    public class DemoFormV2 : BaseForm
    {
        /// <summary>
        /// Shared controller from DemoController.Instance; it outlives any one form, which is why
        /// FormClosed removes the StateChanged handler.
        /// </summary>
        private DemoController _controller;
        /// <summary>
        /// Step last resolved by UpdateUI; SecondaryButton_Click reads its CanSkip and labels, so
        /// it is only as current as the last UpdateUI call.
        /// </summary>
        private IDemoStep _currentStep;

        // UI Controls
        private Label _titleLabel;
        private Label _stepIndicatorLabel;
        private TextBox _explanationTextBox;
        private TextBox _detailsTextBox;
        private Button _backButton;
        private Button _secondaryButton;
        private Button _primaryButton;
        private Button _resetButton;
        private LinkLabel _bugReportLink;
        private ProgressBar _progressBar;

        public DemoFormV2()
        {
            _controller = DemoController.Instance;
            _controller.StateChanged += Controller_StateChanged;

            InitializeComponent();
            // The first UpdateUI can call Close before the form is ever shown, if the controller
            // has no track, no state, or no step for the current number.
            UpdateUI();
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();

            this.Text = "Branch Demo";
            this.MinimumSize = new Size(550, 300);
            this.Size = new Size(550, 380);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.White;
            this.FormClosed += DemoFormV2_FormClosed;

            // Progress bar at top
            this._progressBar = new ProgressBar
            {
                Location = new Point(0, 0),
                Size = new Size(this.ClientSize.Width, 5),
                Minimum = 0,
                Maximum = 100,
                Style = ProgressBarStyle.Continuous
            };
            this.Controls.Add(this._progressBar);

            // Step indicator
            _stepIndicatorLabel = new Label
            {
                Location = new Point(20, 15),
                Size = new Size(200, 20),
                Font = new Font("Segoe UI", 9F, FontStyle.Regular),
                ForeColor = Color.Gray
            };
            this.Controls.Add(_stepIndicatorLabel);

            // Reset button - upper right corner (for exiting demo)
            this._resetButton = new Button
            {
                Text = "Reset Demo",
                Location = new Point(this.ClientSize.Width - 110, 12),
                Size = new Size(90, 25),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.Gray
            };
            this._resetButton.FlatAppearance.BorderColor = Color.LightGray;
            this._resetButton.Click += ResetButton_Click;
            this.Controls.Add(_resetButton);

            // Title label
            _titleLabel = new Label
            {
                Location = new Point(20, 45),
                Size = new Size(this.ClientSize.Width - 40, 30),
                Font = new Font("Segoe UI", 14F, FontStyle.Bold)
            };
            this.Controls.Add(_titleLabel);

            // Main explanation
            _explanationTextBox = new TextBox
            {
                Location = new Point(20, 80),
                Size = new Size(this.ClientSize.Width - 40, 150),
                Multiline = true,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = Color.White,
                Font = new Font("Segoe UI", 10F, FontStyle.Regular)
            };
            this.Controls.Add(_explanationTextBox);

            // Details (smaller font, grayed out)
            _detailsTextBox = new TextBox
            {
                Location = new Point(20, 235),
                Size = new Size(this.ClientSize.Width - 40, 50),
                Multiline = true,
                ReadOnly = true,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(248, 248, 248),
                Font = new Font("Segoe UI", 9F, FontStyle.Regular),
                ForeColor = Color.Gray
            };
            this.Controls.Add(_detailsTextBox);

            // Bug report link (bottom left)
            _bugReportLink = new LinkLabel
            {
                Text = "Report an issue",
                Location = new Point(20, this.ClientSize.Height - 45),
                Size = new Size(100, 20),
                Font = new Font("Segoe UI", 9F, FontStyle.Regular)
            };
            _bugReportLink.LinkClicked += BugReportLink_LinkClicked;
            this.Controls.Add(_bugReportLink);

            // Back button
            _backButton = new Button
            {
                Text = "Back",
                Location = new Point(this.ClientSize.Width - 320, this.ClientSize.Height - 50),
                Size = new Size(90, 35),
                FlatStyle = FlatStyle.Flat
            };
            _backButton.FlatAppearance.BorderColor = Color.LightGray;
            _backButton.Click += BackButton_Click;
            this.Controls.Add(_backButton);

            // Secondary button
            _secondaryButton = new Button
            {
                Location = new Point(this.ClientSize.Width - 220, this.ClientSize.Height - 50),
                Size = new Size(100, 35),
                FlatStyle = FlatStyle.Flat
            };
            _secondaryButton.FlatAppearance.BorderColor = Color.LightGray;
            _secondaryButton.Click += SecondaryButton_Click;
            this.Controls.Add(_secondaryButton);

            // Primary button
            _primaryButton = new Button
            {
                Location = new Point(this.ClientSize.Width - 110, this.ClientSize.Height - 50),
                Size = new Size(90, 35),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White
            };
            _primaryButton.FlatAppearance.BorderSize = 0;
            _primaryButton.Click += PrimaryButton_Click;
            this.Controls.Add(_primaryButton);

            this.ResumeLayout(false);
        }

        private void UpdateUI()
        {
            var state = _controller.CurrentState;
            var track = _controller.CurrentTrack;

            // With no active track or state, or no step for the current number, there is nothing
            // to display, so the form closes itself.
            if (track == null || state == null)
            {
                Close();
                return;
            }

            _currentStep = track.GetStep(state.StepNumber);
            if (_currentStep == null)
            {
                Close();
                return;
            }

            // Update progress bar (thin line at top of form)
            int progress = (int)(((double)state.StepNumber / track.TotalSteps) * 100);
            _progressBar.Value = progress;

            // Update step indicator
            _stepIndicatorLabel.Text = $"{track.TrackName} - Step {state.StepNumber} of {track.TotalSteps}";

            // Check for error state
            if (state.InErrorState)
            {
                // The error display replaces the step content and buttons entirely; the progress
                // bar and step indicator above have already been refreshed.
                ShowErrorState();
                return;
            }

            // Update content - normalize line endings for proper display
            _titleLabel.Text = _currentStep.Title;
            var explanationText = NormalizeLineEndings(_currentStep.Explanation);
            string detailsText = NormalizeLineEndings(_currentStep.DetailedHelp);

            _detailsTextBox.Text = detailsText;
            // Visibility is based on the raw DetailedHelp, so null or empty hides the box and also
            // tells AdjustFormLayout to leave room only for the explanation.
            var hasDetails = !string.IsNullOrEmpty(_currentStep.DetailedHelp);
            _detailsTextBox.Visible = hasDetails;

            // Back is hidden on the first step, since steps are numbered from 1.
            _backButton.Visible = state.StepNumber > 1;

            // Set button text from step configuration (supports choice steps with custom labels)
            _primaryButton.Text = _currentStep.PrimaryButtonLabel;

            // Check if this step should offer a secondary button
            var stepAlreadyExists = _currentStep.OutputAlreadyExists(state);

            // The secondary button has three outcomes. If the step's output already exists and the
            // step has no secondary button of its own, a generic Skip is offered. If the output
            // exists and the step's own label does not contain "Skip", that label is kept and a
            // note is put before the explanation. Otherwise the step's own label and visibility
            // apply.
            if (stepAlreadyExists && !_currentStep.ShowSecondaryButton)
            {
                // Standard skip scenario
                _secondaryButton.Text = "Skip";
                // The literal text "Skip" is what SecondaryButton_Click tests in order to advance
                // without running the step.
                _secondaryButton.Visible = true;
            }
            else if (stepAlreadyExists && _currentStep.ShowSecondaryButton &&
                     !_currentStep.SecondaryButtonLabel.Contains("Skip"))
            {
                // Choice step with existing objects - show normal choices
                _secondaryButton.Text = _currentStep.SecondaryButtonLabel;
                _secondaryButton.Visible = true;

                // Add note about existing objects
                explanationText = NormalizeLineEndings(
                    "(Objects from this step already exist - you can skip if desired)\r\n\r\n" +
                    _currentStep.Explanation);
            }
            else
            {
                // Normal case - use step configuration
                _secondaryButton.Text = _currentStep.SecondaryButtonLabel;
                _secondaryButton.Visible = _currentStep.ShowSecondaryButton;
            }

            // Set after the branches because the second branch may have put the existing-objects
            // note in front of the explanation.
            _explanationTextBox.Text = explanationText;

            // Adjust form layout based on content
            AdjustFormLayout(hasDetails);
        }

        /// <summary>
        /// The title turns red, and only Controller_StateChanged sets it back. LastError is shown
        /// with recovery hints, and the buttons become Back, Troubleshoot and Try Again. While
        /// InErrorState holds, the click handlers map these to PreviousStep, EnterTroubleshoot and
        /// ReturnFromError.
        /// </summary>
        private void ShowErrorState()
        {
            var state = _controller.CurrentState;

            _titleLabel.Text = "Hmm... Something Didn't Work";
            _titleLabel.ForeColor = Color.FromArgb(200, 50, 50);

            _explanationTextBox.Text = NormalizeLineEndings(state.LastError + "\r\n\r\n" +
                "What you can do:\r\n" +
                "• Click 'Try Again' to retry the command\r\n" +
                "• Click 'Back' to go to the previous step\r\n" +
                "• Click 'Troubleshoot' for common solutions");

            _detailsTextBox.Visible = false;
            _backButton.Visible = true;
            _secondaryButton.Text = "Troubleshoot";
            _secondaryButton.Visible = true;
            _primaryButton.Text = "Try Again";

            AdjustFormLayout(false);
        }

        /// <summary>
        /// Runs the step's primary action through the controller and calls NextStep only when it
        /// reports success and the state is not in error; otherwise the step number is left
        /// unchanged.
        /// </summary>
        private async void PrimaryButton_Click(object sender, EventArgs e)
        {
            // Handle error state - "Try Again"
            if (_controller.CurrentState.InErrorState)
            {
                _controller.ReturnFromError();
                return; // UpdateUI triggered by StateChanged event
            }

            // Hide form while step executes so AutoCAD interactions
            // (selection, block reference, etc.) aren't fighting for focus.
            Hide();
            // Disabling as well as hiding blocks further clicks while the await is pending,
            // because an async void handler returns to the message loop at the await.
            Enabled = false;

            try
            {
                var success = await _controller.ExecuteCurrentStepPrimaryAction();

                if (success && !_controller.CurrentState.InErrorState)
                {
                    _controller.NextStep();
                }
            }
            finally
            {
                // The form may be closed and disposed during the await, for example by a Completed
                // or Reset state change, so it is only re-enabled and reshown if it still exists.
                if (!IsDisposed)
                {
                    Enabled = true;
                    Show();
                }
            }
        }

        /// <summary>
        /// Checks run in order: error state first, then the skip cases, then Finish Demo, and only
        /// when none of these match is the step's secondary action executed.
        /// </summary>
        private async void SecondaryButton_Click(object sender, EventArgs e)
        {
            // Handle error state - "Troubleshoot"
            if (_controller.CurrentState.InErrorState)
            {
                _controller.EnterTroubleshoot();
                return; // UpdateUI triggered by StateChanged event
            }

            // Handle skip case
            if (_secondaryButton.Text == "Skip" ||
                (_currentStep.CanSkip && _currentStep.SecondaryButtonLabel.Contains("Skip")))
            {
                // If this is the USE DEFAULTS button, populate settings first
                if (_currentStep.SecondaryButtonLabel.Contains("Defaults"))
                {
                    // Reached for a skip, meaning the button reads "Skip" or the step can be
                    // skipped and its label contains "Skip". If that label also mentions
                    // "Defaults", the track's settings preset is applied before advancing. A track
                    // without a preset gets null, so nothing is applied.
                    var presetApplicator = DemoPresets.GetPresetApplicator(_controller.CurrentState.Track);
                    presetApplicator?.Invoke();
                }

                // Every skip advances without executing the step's action.
                _controller.NextStep();
                return; // UpdateUI triggered by StateChanged event;
            }

            // Handle SKIP AND FINISH: just advance the step, don't execute
            if (_secondaryButton.Text == "Finish Demo")
            {
                // Finish Demo advances like a skip instead of running an action.
                _controller.NextStep();
                return; // UpdateUI triggered by StateChanged event;
            }

            // Hide form while step executes (same pattern as PrimaryButton_Click)
            Hide();
            Enabled = false;

            try
            {
                // Unlike the primary path, no success check or NextStep follows, so the step
                // number stays as it is unless the controller changes it.
                await _controller.ExecuteCurrentStepSecondaryAction();
            }
            finally
            {
                if (!IsDisposed)
                {
                    Enabled = true;
                    // SuppressFormReshow is used up here: it is cleared before closing so it
                    // affects only this one action.
                    if (_controller.CurrentState.SuppressFormReshow)
                    {
                        // The step already gave AutoCAD control back. Don't reshow — close the form.
                        _controller.CurrentState.SuppressFormReshow = false;
                        Close();
                    }
                    else
                    {
                        Show();
                    }
                }
            }
        }

        private void BackButton_Click(object sender, EventArgs e)
        {
            _controller.PreviousStep();
        }

        private void ResetButton_Click(object sender, EventArgs e)
        {
            var result = MessageBox.Show(
                "Are you sure you want to reset the demo? This will return you to the track selection screen.",
                "Reset Demo",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (result == DialogResult.Yes)
            {
                // The old form closes in any case; a new DemoFormV2 is created only if the user
                // picks a track, because a closed form cannot be shown again.
                _controller.ResetDemo();
                Close();

                // Reopen track selector
                var selector = new DemoTrackSelector();
                if (selector.ShowDialog() == DialogResult.OK &&
                    selector.SelectedTrack != DemoTrack.None)
                {
                    // SolarEdge also needs the variant chosen in the selector, so it uses its own
                    // start call; other tracks start from the enum value alone.
                    if (selector.SelectedTrack == DemoTrack.SolarEdge)
                    {
                        _controller.StartSolarEdgeDemo(selector.SelectedSolarEdgeVariant);
                    }
                    else
                    {
                        _controller.StartDemo(selector.SelectedTrack);
                    }

                    // The new form subscribes in its constructor and renders the freshly started
                    // state.
                    var newForm = new DemoFormV2();
                    newForm.Show();
                }
                // If cancelled or no selection, demo stays reset
            }
        }

        private void BugReportLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Close the demo form so the bug report dialog has the CAD frame to parent off of,
            // which in turn forces the bug report dialog to appear in front of other windows.
            Close();

            Application.ShowModalDialog(new BugReportForm());
        }

        private void Controller_StateChanged(object sender, DemoStateChangedEventArgs e)
        {
            if (IsDisposed) return;

            // Close form when demo completes
            if (e.ChangeType == DemoStateChangeType.Completed)
            {
                Close();
                return;
            }

            // Close form when demo is reset (user clicked Reset Demo)
            if (e.ChangeType == DemoStateChangeType.Reset)
            {
                Close();
                return;
            }

            // Reset title color
            _titleLabel.ForeColor = Color.Black;

            // The black title colour set just above undoes ShowErrorState's red, which UpdateUI
            // never changes; UpdateUI then rebuilds the form from the controller's current state.
            UpdateUI();
        }

        private void DemoFormV2_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Without this, the long-lived controller would keep a reference to the closed form
            // and keep raising events into it.
            _controller.StateChanged -= Controller_StateChanged;
        }

        /// <summary>
        /// Normalizes line endings to \r\n for proper Windows TextBox display.
        /// </summary>
        private string NormalizeLineEndings(string text)
        {
            // Null or empty is returned unchanged. Example: "a\r\nb\nc" first becomes "a\nb\nc"
            // and then "a\r\nb\r\nc"; collapsing to \n first stops existing \r\n pairs from
            // becoming \r\r\n.
            if (string.IsNullOrEmpty(text))
                return text;

            // First normalize to \n, then convert all \n to \r\n
            return text.Replace("\r\n", "\n").Replace("\n", "\r\n");
        }

        /// <summary>
        /// Example: a measured height of 42 gives max(52, 80) = 80, so a box whose top is at 80
        /// ends at 160. With details, the details box spans 170 to 220 and the client height
        /// becomes 290; without details it becomes 230. The buttons are then placed 50 pixels above
        /// the bottom, at 240 or 180.
        /// </summary>
        private void AdjustFormLayout(bool hasDetails)
        {
            // Measure explanation text height
            int explanationTextHeight = CalculateTextHeight(_explanationTextBox.Text, _explanationTextBox.Font, _explanationTextBox.Width);

            // Set text box height with generous padding to prevent clipping
            explanationTextHeight = Math.Max(explanationTextHeight + 10, 80); // Minimum 80px
            explanationTextHeight = Math.Min(explanationTextHeight, 250); // Maximum 250px
            _explanationTextBox.Height = explanationTextHeight;

            // Position details box if visible
            int explanationBottom = _explanationTextBox.Top + _explanationTextBox.Height;
            if (hasDetails)
            {
                _detailsTextBox.Location = new Point(20, explanationBottom + 10);
                _detailsTextBox.Height = 50;

                // Set form height with generous buttons space
                int formHeight = _detailsTextBox.Bottom + 10 + 60; // 60px for buttons and padding
                this.ClientSize = new Size(this.ClientSize.Width, formHeight);
            }
            else
            {
                int formHeight = explanationBottom + 10 + 60; // 60px for buttons and padding
                this.ClientSize = new Size(this.ClientSize.Width, formHeight);
            }

            // Position buttons at bottom with consistent spacing
            int buttonsY = this.ClientSize.Height - 50;

            // Position link label at bottom left
            _bugReportLink.Location = new Point(20, this.ClientSize.Height - 45);

            // The buttons are right-aligned by fixed offsets from the client width (320, 220 and
            // 110), matching their first placement in InitializeComponent.
            _backButton.Location = new Point(this.ClientSize.Width - 320, buttonsY);
            _secondaryButton.Location = new Point(this.ClientSize.Width - 220, buttonsY);
            _primaryButton.Location = new Point(this.ClientSize.Width - 110, buttonsY);
        }

        /// <summary>
        /// Returns 0 for null or empty text; otherwise it measures the text wrapped to the given
        /// width on a temporary Graphics, which the using disposes, and rounds the height up.
        /// </summary>
        private int CalculateTextHeight(string text, Font font, int width)
        {
            if (string.IsNullOrEmpty(text))
                return 0;

            using (Graphics g = this.CreateGraphics())
            {
                SizeF size = g.MeasureString(text, font, width);
                return (int)Math.Ceiling(size.Height);
            }
        }

    }
}
