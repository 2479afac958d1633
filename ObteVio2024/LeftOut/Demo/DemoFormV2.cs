using Autodesk.AutoCAD.ApplicationServices;
using ObteVio.Demo.Steps;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObteVio.Demo
{
    /// <summary>
    /// Main demo form that covers the entire drawing window.
    /// </summary>
    public class DemoFormV2 : Test1.BaseForm
    {
        private DemoController _controller;
        private IDemoStep? _currentStep;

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

        /// <summary>
        /// Initializes a new instance of the DemoFormV2 class.
        /// </summary>
        public DemoFormV2()
        {
            _controller = DemoController.Instance;
            _controller.StateChanged += Controller_StateChanged;
            InitializeComponent();
            UpdateUI();
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();

            // Form settings - compact window that allows drawing window to be visible during commands
            Text = "Branch Demo";
            MinimumSize = new Size(550, 300);
            Size = new Size(550, 380);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            FormClosed += DemoFormV2_FormClosed;

            // Progress bar at the top
            _progressBar = new ProgressBar
            {
                Location = new Point(0, 0),
                Size = new Size(ClientSize.Width, 5),
                Minimum = 0,
                Maximum = 100,
                Style = ProgressBarStyle.Continuous
            };
            Controls.Add(_progressBar);

            // Step indicator - top left
            _stepIndicatorLabel = new Label
            {
                Location = new Point(20, 15),
                Size = new Size(200, 20),
                Font = new Font("Segoe UI", 9),
                ForeColor = Color.Gray
            };
            Controls.Add(_stepIndicatorLabel);

            // Reset button - top right (always visible so user can reset/change selections)
            _resetButton = new Button
            {
                Text = "Reset Demo",
                Location = new Point(ClientSize.Width - 110, 12),
                Size = new Size(90, 25),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.Gray
            };
            _resetButton.FlatAppearance.BorderColor = Color.LightGray;
            _resetButton.Click += ResetButton_Click;
            Controls.Add(_resetButton);

            // Title
            _titleLabel = new Label
            {
                Location = new Point(20, 45),
                Size = new Size(ClientSize.Width - 40, 30),
                Font = new Font("Segoe UI", 14, FontStyle.Bold)
            };
            Controls.Add(_titleLabel);

            // Explanation text - sized to fit content
            _explanationTextBox = new TextBox
            {
                Location = new Point(20, 80),
                Size = new Size(ClientSize.Width - 40, 150),
                Multiline = true,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = Color.White,
                Font = new Font("Segoe UI", 10)
            };
            Controls.Add(_explanationTextBox);

            // Details text (optional, smaller font) - sized to fit content
            _detailsTextBox = new TextBox
            {
                Location = new Point(20, 235),
                Size = new Size(ClientSize.Width - 40, 50),
                Multiline = true,
                ReadOnly = true,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(248, 248, 248),
                Font = new Font("Segoe UI", 9),
                ForeColor = Color.Gray
            };
            Controls.Add(_detailsTextBox);

            // Question/Issue link (bottom left)
            _bugReportLink = new LinkLabel
            {
                Text = "Report an issue",
                Location = new Point(20, ClientSize.Height - 45),
                Size = new Size(100, 20),
                Font = new Font("Segoe UI", 9)
            };
            _bugReportLink.LinkClicked += BugReportLink_LinkClicked;
            Controls.Add(_bugReportLink);

            // Back button - moved left to accommodate two buttons
            _backButton = new Button
            {
                Text = "Back",
                Location = new Point(ClientSize.Width - 320, ClientSize.Height - 50),
                Size = new Size(90, 35),
                FlatStyle = FlatStyle.Flat
            };
            _backButton.FlatAppearance.BorderColor = Color.LightGray;
            _backButton.Click += BackButton_Click;
            Controls.Add(_backButton);

            // Secondary button (for "Use Panels Instead", "Create Rack Here", etc.) - wider to accommodate text
            _secondaryButton = new Button
            {
                Location = new Point(ClientSize.Width - 220, ClientSize.Height - 50),
                Size = new Size(100, 35),
                FlatStyle = FlatStyle.Flat
            };
            _secondaryButton.FlatAppearance.BorderColor = Color.LightGray;
            _secondaryButton.Click += SecondaryButton_Click;
            Controls.Add(_secondaryButton);

            // Primary button
            _primaryButton = new Button
            {
                Location = new Point(ClientSize.Width - 110, ClientSize.Height - 50),
                Size = new Size(90, 35),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White
            };
            _primaryButton.FlatAppearance.BorderSize = 0;
            _primaryButton.Click += PrimaryButton_Click;
            Controls.Add(_primaryButton);

            this.ResumeLayout(false);
        }

        private void UpdateUI()
        {
            var state = _controller.CurrentState;
            var track = _controller.CurrentTrack;

            // With no active track or state, the form has nothing to show and closes itself. This
            // is also how it closes after a reset.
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

            // Update progress
            int progressPercent = (int)((state.StepNumber / (double)track.TotalSteps) * 100);
            _progressBar.Value = progressPercent;

            // Update step indicator
            _stepIndicatorLabel.Text = $"{track.TrackName} - Step {state.StepNumber} of {track.TotalSteps}";

            // Update content
            if (state.InErrorState)
            {
                // Show error UI
                ShowErrorState();
            }
            else
            {
                _titleLabel.Text = _currentStep.Title;
                string explanation = NormalizeLineEndings(_currentStep.Explanation);
                _detailsTextBox.Text = NormalizeLineEndings(_currentStep.DetailedHelp);

                // The check uses the raw help text. NormalizeLineEndings returns null or empty
                // input unchanged.
                bool hasDetails = !string.IsNullOrEmpty(_currentStep.DetailedHelp);

                // Update details visibility before layout adjustment
                _detailsTextBox.Visible = hasDetails;

                _backButton.Visible = state.StepNumber > 1;
                _primaryButton.Text = _currentStep.PrimaryButtonLabel;

                // Handle button logic for already-placed step:
                // - If OutputAlreadyExists and there is no secondary button: show Skip button
                // - If OutputAlreadyExists and the secondary button is not a skip button: show notice
                // - Otherwise, show Secondary button normally
                bool outputExists = _currentStep.OutputAlreadyExists(state);

                // When a step has no secondary action of its own but its output already exists,
                // the secondary button becomes Skip. SecondaryButton_Click recognises it by that
                // exact text.
                if (outputExists && !_currentStep.ShowSecondaryButton)
                {
                    // Step already done: offer to skip
                    _secondaryButton.Text = "Skip";
                    _secondaryButton.Visible = true;
                }
                else if (outputExists && _currentStep.ShowSecondaryButton && !_currentStep.SecondaryButtonLabel.Contains("Skip"))
                {
                    // Output exists and button is NOT a skip button: add prominent notice
                    _secondaryButton.Text = _currentStep.SecondaryButtonLabel;
                    _secondaryButton.Visible = true;

                    // Prepend notice to explanation
                    explanation = NormalizeLineEndings("(Objects from this step already exist - you can skip if desired)\r\n\r\n" + _currentStep.Explanation);
                }
                else
                {
                    _secondaryButton.Text = _currentStep.SecondaryButtonLabel;
                    _secondaryButton.Visible = _currentStep.ShowSecondaryButton;
                }

                _explanationTextBox.Text = explanation;

                // Layout is recalculated after the text is set, because the height is measured
                // from the explanation box's contents.
                AdjustFormLayout(hasDetails);
            }
        }

        private void ShowErrorState()
        {
            var state = _controller.CurrentState;
            _titleLabel.Text = "Hmm... Something Didn't Work";
            // This red is reset to black in Controller_StateChanged on the next state change.
            _titleLabel.ForeColor = Color.FromArgb(200, 50, 50);

            // Error state condenses the explanation box by removing details box
            _explanationTextBox.Text = NormalizeLineEndings(state.LastError + "\r\n\r\nWhat you can do:\r\n• Click 'Try Again' to retry the command\r\n• Click 'Back' to go to the previous step\r\n• Click 'Troubleshoot' for common solutions");
            _detailsTextBox.Visible = false;

            _backButton.Visible = true;
            _secondaryButton.Text = "Troubleshoot";
            _secondaryButton.Visible = true;
            _primaryButton.Text = "Try Again";

            // Adjust form layout to be shorter since we're not showing details in error state
            AdjustFormLayout(false);
        }

        private async void PrimaryButton_Click(object sender, EventArgs e)
        {
            // ReturnFromError only clears the flags and raises StepChanged; the form then redraws
            // the normal step so the user can press the primary button again.
            if (_controller.CurrentState!.InErrorState)
            {
                // Retry - just close form, command will validate and re-run
                _controller.ReturnFromError();
                return;
            }

            // Hide form so user can interact with drawing window while commands run
            Hide();
            // The form is disabled as well as hidden, which keeps a second click from starting
            // another action while the first is still awaited.
            Enabled = false;

            try
            {
                var result = await _controller.ExecuteCurrentStepPrimaryAction();

                // InErrorState is checked again because validation may have entered the error
                // state even when the action itself reported success.
                if (result && !_controller.CurrentState.InErrorState)
                {
                    _controller.NextStep();
                }
            }
            finally
            {
                // Check if form is still disposed before updating UI
                // (FormClosed handler may have disposed the form)
                if (!this.IsDisposed)
                {
                    Enabled = true;
                    Show();
                }
            }
        }

        private async void SecondaryButton_Click(object? sender, EventArgs e)
        {
            if (_controller.CurrentState!.InErrorState)
            {
                _controller.EnterTroubleshoot();
                return;
            }

            // Check if this is a "Skip" button
            // Also allow skipping if output already exists (e.g., FinalCheckStep with existing panels)
            if (_secondaryButton.Text == "Skip" || (_currentStep!.CanSkip && _currentStep.SecondaryButtonLabel.Contains("Skip")))
            {
                // Reapply presets for steps with Skip buttons that set up default configuration
                // This provides visual feedback that something happened
                if (_currentStep.SecondaryButtonLabel.Contains("Defaults"))
                {
                    // Presets are applied only when the label also contains "Defaults", and they
                    // are chosen by track. An unknown track gives a null applicator and nothing is
                    // applied.
                    var mode = _controller.CurrentState.Track;

                    // Use centralized preset applicator - single source of truth
                    var applyPresets = DemoPresets.GetPresetApplicator(mode);
                    applyPresets?.Invoke();
                }

                _controller.NextStep();
                return;
            }

            // Check if this is a "Finish" button on the last step
            if (_secondaryButton.Text == "Finish Demo")
            {
                _controller.NextStep();
                return;
            }

            // Execute secondary action and hide form during execution
            Hide();
            Enabled = false;

            try
            {
                await _controller.ExecuteCurrentStepSecondaryAction();
            }
            finally
            {
                // Check if form is still disposed before updating UI
                // (FormClosed handler may have disposed the form)
                if (!this.IsDisposed)
                {
                    Enabled = true;

                    // Check if form close was signaled by the action
                    if (_controller.CurrentState!.SuppressFormReshow)
                    {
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

        private void BackButton_Click(object? sender, EventArgs e)
        {
            _controller.PreviousStep();
        }

        private void ResetButton_Click(object? sender, EventArgs e)
        {
            if (MessageBox.Show(
                "Are you sure you want to reset the demo? This will return you to the track selection screen.",
                "Reset Demo",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // ResetDemo raises Reset, and this form's handler closes it. The extra Close makes
                // sure it is closed before the selector opens.
                _controller.ResetDemo();
                this.Close();

                // Re-show track selector
                var selector = new DemoTrackSelector();
                var result = selector.ShowDialog();
                if (result == DialogResult.OK && selector.SelectedTrack != DemoTrack.None)
                {
                    // Handle SolarEdge variant selection
                    if (selector.SelectedTrack == DemoTrack.SolarEdge)
                    {
                        _controller.StartSolarEdgeDemo(selector.SelectedSolarEdgeVariant);
                    }
                    else
                    {
                        _controller.StartDemo(selector.SelectedTrack);
                    }

                    // A new form is created because this one has been closed. It subscribes to the
                    // controller again in its constructor.
                    var newDemoForm = new DemoFormV2();
                    newDemoForm.Show();
                }
            }
        }

        private void BugReportLink_LinkClicked(object? sender, LinkLabelLinkClickedEventArgs e)
        {
            // Close demo form temporarily and open bug report
            Close();
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(new BugReportForm());
        }

        private void Controller_StateChanged(object? sender, DemoStateChangedEventArgs e)
        {
            // Events can still arrive after disposal, if the form was disposed without FormClosed
            // firing.
            if (IsDisposed)
                return;

            // If demo completed, close the form
            if (e.ChangeType == DemoStateChangeType.Completed)
            {
                Close();
                return;
            }

            // If demo was reset, close the form
            if (e.ChangeType == DemoStateChangeType.Reset)
            {
                Close();
                return;
            }

            // Reset title color when moving to a new step (clears error state color)
            _titleLabel.ForeColor = Color.Black;
            UpdateUI();
        }

        private void DemoFormV2_FormClosed(object? sender, FormClosedEventArgs e)
        {
            // Unsubscribe from controller events to prevent memory leaks
            _controller.StateChanged -= Controller_StateChanged;
        }

        private string NormalizeLineEndings(string? text)
        {
            if (string.IsNullOrEmpty(text))
                return text!;
            // Lone "\n" and "\r\n" are both turned into "\r\n", which a multiline TextBox needs in
            // order to break lines. Example: "a\nb\r\nc" becomes "a\r\nb\r\nc".
            return text.Replace("\r\n", "\n").Replace("\n", "\r\n");
        }

        private void AdjustFormLayout(bool hasDetails)
        {
            // Calculate explanation text height based on actual content
            int explanationHeight = CalculateTextHeight(_explanationTextBox.Text, _explanationTextBox.Font, _explanationTextBox.Width);
            // Example: 40px of measured text becomes 50 with padding and is then raised to the
            // 80px minimum. Anything over 250 is capped, and the box keeps that height.
            explanationHeight = Math.Max(explanationHeight + 10, 80); // Add padding, minimum 80px
            explanationHeight = Math.Min(explanationHeight, 250); // Cap at max height
            _explanationTextBox.Height = explanationHeight;

            int contentBottom = _explanationTextBox.Top + _explanationTextBox.Height;

            int buttonHeight = 60;
            int buttonAreaTop;

            if (hasDetails)
            {
                _detailsTextBox.Location = new Point(20, contentBottom + 10);
                _detailsTextBox.Height = 50;
                // Example: explanation at 80 with height 80 ends at 160. Details go at 170 and end
                // at 220, so the client height is 220 + 10 + 60 = 290.
                int neededHeight = _detailsTextBox.Bottom + 10 + buttonHeight;
                ClientSize = new Size(ClientSize.Width, neededHeight);
            }
            else
            {
                int neededHeight = contentBottom + 10 + buttonHeight;
                ClientSize = new Size(ClientSize.Width, neededHeight);
            }

            // Reposition buttons relative to actual form height.
            // The form is FixedDialog which has no Resize event, so we must
            // reposition controls here whenever the layout changes.
            buttonAreaTop = ClientSize.Height - 50;
            _bugReportLink.Location = new Point(20, ClientSize.Height - 45);
            _backButton.Location = new Point(ClientSize.Width - 320, buttonAreaTop);
            _secondaryButton.Location = new Point(ClientSize.Width - 220, buttonAreaTop);
            _primaryButton.Location = new Point(ClientSize.Width - 110, buttonAreaTop);
        }

        private int CalculateTextHeight(string? text, Font font, int width)
        {
            if (string.IsNullOrEmpty(text))
                return 0;

            // CreateGraphics must be disposed. MeasureString wraps the text at the box width to
            // get the height.
            using (var graphics = this.CreateGraphics())
            {
                var size = graphics.MeasureString(text!, font, width);
                return (int)Math.Ceiling(size.Height);
            }
        }
    }
}
