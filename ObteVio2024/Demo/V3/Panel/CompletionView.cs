/*
 * A completion screen built once by InitializeLayout and then refilled by ShowModuleCompletion or
 * ShowTrackCompletion each time a module or track ends. Both Show methods rewrite the headline,
 * rebuild the stats through PopulateStats, set the time and teaser labels, and toggle the
 * navigation buttons. Button clicks are passed on as the three events, with the view as sender;
 * the control does no navigation itself. The same controls are reused across calls, so each Show
 * method resets the state the other one may have changed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ObteVio.Demo.V3.Modules;

namespace ObteVio.Demo.V3.Panel
{
    /// <summary>
    /// Completion view — the "earned" screen shown after completing all steps in a module.
    /// 
    /// Shows:
    /// - "Module Complete" headline
    /// - Key design stats
    /// - Teaser for next module
    /// - Navigation buttons (Next Module, Back to Hub)
    /// </summary>
    public class CompletionView : UserControl
    {
        private Label _headlineLabel;
        /// <summary>
        /// Single top-down column of "key: value" labels, cleared and refilled on every Show call;
        /// AutoSize lets its height follow the number of rows.
        /// </summary>
        private FlowLayoutPanel _statsPanel;
        private Label _timeLabel;
        private Label _nextTeaserLabel;
        private Button _nextModuleButton;
        private Button _hubButton;
        /// <summary>
        /// Hidden by default; only ShowTrackCompletion makes it visible, and ShowModuleCompletion
        /// hides it again.
        /// </summary>
        private Button _tryOwnDrawingButton;

        /// <summary>Fired when user clicks "Next Module".</summary>
        public event EventHandler NextModuleClicked;

        /// <summary>Fired when user clicks "Back to Hub".</summary>
        public event EventHandler HubClicked;

        /// <summary>Fired when user clicks "Try on My Drawing".</summary>
        public event EventHandler TryOwnDrawingClicked;

        public CompletionView()
        {
            InitializeLayout();
        }

        /// <summary>
        /// Children are created once here; later calls only change their text and visibility, never
        /// add or remove them, except the stats rows.
        /// </summary>
        private void InitializeLayout()
        {
            Dock = DockStyle.Fill;
            BackColor = DemoPanelControl.BackgroundWhite;
            Padding = new Padding(20, 16, 20, 16);

            // Headline
            _headlineLabel = new Label
            {
                Text = "✓ Module Complete",
                Font = new Font("Segoe UI", 14f, FontStyle.Bold),
                ForeColor = DemoPanelControl.ActionBorder,
                Dock = DockStyle.Top,
                Height = 36,
                TextAlign = ContentAlignment.MiddleCenter
            };

            // Stats panel
            _statsPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BackColor = DemoPanelControl.SubtleGray,
                Padding = new Padding(16, 12, 16, 12),
                Margin = new Padding(0, 12, 0, 12)
            };

            // Time note
            _timeLabel = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 9f),
                ForeColor = DemoPanelControl.TextSecondary,
                Dock = DockStyle.Top,
                Height = 20,
                TextAlign = ContentAlignment.MiddleCenter,
                Visible = false
            };

            // Next teaser
            _nextTeaserLabel = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = DemoPanelControl.TextPrimary,
                Dock = DockStyle.Top,
                AutoSize = true,
                MaximumSize = new Size(340, 0),
                TextAlign = ContentAlignment.MiddleCenter,
                Padding = new Padding(0, 8, 0, 12),
                Visible = false
            };

            // Navigation buttons
            var buttonPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 120,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(40, 0, 40, 0)
            };

            // The text set here is overwritten to "Try Another Track" by ShowTrackCompletion.
            // ShowModuleCompletion sets it back.
            _nextModuleButton = new Button
            {
                Text = "Next Module",
                Size = new Size(220, 35),
                FlatStyle = FlatStyle.Flat,
                BackColor = DemoPanelControl.BrandBlue,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                Margin = new Padding(0, 4, 0, 4)
            };
            // A zero border makes the flat button read as a solid blue fill.
            _nextModuleButton.FlatAppearance.BorderSize = 0;
            // Handlers receive the CompletionView, not the inner button, as sender.
            _nextModuleButton.Click += (s, e) => NextModuleClicked?.Invoke(this, EventArgs.Empty);
            buttonPanel.Controls.Add(_nextModuleButton);

            _hubButton = new Button
            {
                Text = "Back to Hub",
                Size = new Size(220, 30),
                FlatStyle = FlatStyle.Flat,
                ForeColor = DemoPanelControl.TextSecondary,
                Font = new Font("Segoe UI", 9f),
                Margin = new Padding(0, 4, 0, 4)
            };
            // The hub button has no BackColor, so this border is what outlines it.
            _hubButton.FlatAppearance.BorderColor = DemoPanelControl.CardBorder;
            _hubButton.Click += (s, e) => HubClicked?.Invoke(this, EventArgs.Empty);
            buttonPanel.Controls.Add(_hubButton);

            _tryOwnDrawingButton = new Button
            {
                Text = "Try on My Drawing",
                Size = new Size(220, 30),
                FlatStyle = FlatStyle.Flat,
                ForeColor = DemoPanelControl.BrandBlue,
                Font = new Font("Segoe UI", 9f),
                Margin = new Padding(0, 4, 0, 4),
                Visible = false // Only shown after full track completion
            };
            _tryOwnDrawingButton.FlatAppearance.BorderColor = DemoPanelControl.BrandBlue;
            _tryOwnDrawingButton.Click += (s, e) => TryOwnDrawingClicked?.Invoke(this, EventArgs.Empty);
            buttonPanel.Controls.Add(_tryOwnDrawingButton);

            // WinForms docks Top-docked siblings in reverse order of addition, so adding the
            // button panel first and the headline last stacks them on screen as headline, stats,
            // time, teaser, then buttons; reordering these calls reorders the screen.
            Controls.Add(buttonPanel);
            Controls.Add(_nextTeaserLabel);
            Controls.Add(_timeLabel);
            Controls.Add(_statsPanel);
            Controls.Add(_headlineLabel);
        }

        /// <summary>
        /// Shows the completion view for a single module.
        /// </summary>
        public void ShowModuleCompletion(ModuleCompletionData data)
        {
            // The check mark is prefixed here, so a Headline of "Strings" shows as "✓ Strings".
            _headlineLabel.Text = $"✓ {data.Headline}";
            _headlineLabel.ForeColor = DemoPanelControl.ActionBorder;

            // Rebuilds the rows from data.Stats; a null Stats leaves the panel empty.
            PopulateStats(data.Stats);

            // When the note is empty the label is hidden, so no earlier completion's time stays
            // visible here.
            if (!string.IsNullOrEmpty(data.TimeNote))
            {
                _timeLabel.Text = data.TimeNote;
                _timeLabel.Visible = true;
            }
            else
            {
                _timeLabel.Visible = false;
            }

            // When the teaser is empty the label is hidden, in the same way as the time note.
            if (!string.IsNullOrEmpty(data.NextTeaser))
            {
                _nextTeaserLabel.Text = data.NextTeaser;
                _nextTeaserLabel.Visible = true;
            }
            else
            {
                _nextTeaserLabel.Visible = false;
            }

            // Restores the label and hides the drawing button, undoing what an earlier
            // ShowTrackCompletion on this reused control set.
            _nextModuleButton.Text = "Next Module";
            _nextModuleButton.Visible = true;
            _tryOwnDrawingButton.Visible = false;
        }

        /// <summary>
        /// Shows the completion view for an entire track.
        /// </summary>
        public void ShowTrackCompletion(string trackName, Dictionary<string, string> stats, string totalTime)
        {
            // The track name becomes the headline, e.g. "Rooftop" gives "✓ Rooftop Complete".
            _headlineLabel.Text = $"✓ {trackName} Complete";
            _headlineLabel.ForeColor = DemoPanelControl.ActionBorder;

            PopulateStats(stats);

            // Unlike the module path there is no emptiness check, so the time label is shown
            // whatever totalTime holds.
            _timeLabel.Text = totalTime;
            _timeLabel.Visible = true;
            // The teaser is a fixed sentence, replacing any module teaser left from before.
            _nextTeaserLabel.Text = "You've completed the full walkthrough. Ready to try on your own drawing?";
            _nextTeaserLabel.Visible = true;
            // NextModuleClicked still fires for this button; only its label changes, so handlers
            // must tell the two cases apart themselves.
            _nextModuleButton.Text = "Try Another Track";
            _nextModuleButton.Visible = true;
            _tryOwnDrawingButton.Visible = true;
        }

        private void PopulateStats(Dictionary<string, string> stats)
        {
            // Clearing runs before the null check, so a null dictionary yields an empty panel
            // instead of the previous module's rows.
            _statsPanel.Controls.Clear();
            if (stats == null) return;

            // One label per entry in the dictionary's enumeration order; an entry "Strings" → "12"
            // becomes the row "Strings: 12".
            foreach (var stat in stats)
            {
                var label = new Label
                {
                    Text = $"{stat.Key}: {stat.Value}",
                    Font = new Font("Segoe UI", 9.5f),
                    ForeColor = DemoPanelControl.TextPrimary,
                    AutoSize = true,
                    Margin = new Padding(0, 2, 0, 2)
                };
                _statsPanel.Controls.Add(label);
            }
        }
    }
}
