/*
 * Shows the end-of-module or end-of-track screen: a check-mark headline, a stacked list of "key:
 * value" stat lines, an optional time note, an optional teaser and a column of up to three
 * buttons. The controls are created once. ShowModuleCompletion and ShowTrackCompletion then refill
 * the same controls, so each call sets every caption and visibility it depends on instead of
 * relying on the previous state. PopulateStats serves both methods and rebuilds the stats list
 * from scratch. Button clicks are forwarded as NextModuleClicked, HubClicked and
 * TryOwnDrawingClicked, with the view as sender.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ObteVio.Demo.V3.Modules;

namespace ObteVio.Demo.V3.Panel
{
    /// <summary>
    /// View shown when a module finishes. Shows a check mark,
    /// the module headline, stat badges, time note, and next-module teaser.
    /// 
    /// User can click "Next Module" to advance.
    /// </summary>
    public class CompletionView : UserControl
    {
        private Label _headlineLabel;
        private FlowLayoutPanel _statsPanel;
        private Label _timeLabel;
        private Label _nextTeaserLabel;
        private Button _nextModuleButton;
        private Button _hubButton;
        private Button _tryOwnDrawingButton;

        public event EventHandler NextModuleClicked;
        public event EventHandler HubClicked;
        public event EventHandler TryOwnDrawingClicked;

        public CompletionView()
        {
            InitializeLayout();
        }

        private void InitializeLayout()
        {
            Dock = DockStyle.Fill;
            BackColor = DemoPanelControl.BackgroundWhite;
            Padding = new Padding(20, 16, 20, 16);

            _headlineLabel = new Label
            {
                Text = "\u2713 Module Complete",
                Font = new Font("Segoe UI", 14f, FontStyle.Bold),
                ForeColor = DemoPanelControl.ActionBorder,
                Dock = DockStyle.Top,
                Height = 36,
                TextAlign = ContentAlignment.MiddleCenter
            };

            // AutoSize with top-down flow and no wrapping lets the grey stats block grow to
            // exactly as many lines as there are stats.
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

            // AutoSize with a 340px MaximumSize width makes a long teaser wrap and grow taller
            // instead of running off the side.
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

            // The fixed 120px height fits all three buttons stacked: 35 + 30 + 30 plus 8px of
            // vertical margin around each comes to 119.
            var buttonPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 120,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(40, 0, 40, 0)
            };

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
            _nextModuleButton.FlatAppearance.BorderSize = 0;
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
            _hubButton.FlatAppearance.BorderColor = DemoPanelControl.CardBorder;
            _hubButton.Click += (s, e) => HubClicked?.Invoke(this, EventArgs.Empty);
            buttonPanel.Controls.Add(_hubButton);

            // Hidden until ShowTrackCompletion, the only method that shows it.
            _tryOwnDrawingButton = new Button
            {
                Text = "Try on My Drawing",
                Size = new Size(220, 30),
                FlatStyle = FlatStyle.Flat,
                ForeColor = DemoPanelControl.BrandBlue,
                Font = new Font("Segoe UI", 9f),
                Margin = new Padding(0, 4, 0, 4),
                Visible = false
            };
            _tryOwnDrawingButton.FlatAppearance.BorderColor = DemoPanelControl.BrandBlue;
            _tryOwnDrawingButton.Click += (s, e) => TryOwnDrawingClicked?.Invoke(this, EventArgs.Empty);
            buttonPanel.Controls.Add(_tryOwnDrawingButton);

            // Controls docked to the top stack in reverse order of adding, so adding the button
            // panel first and the headline last puts the headline at the top and the buttons at
            // the bottom.
            Controls.Add(buttonPanel);
            Controls.Add(_nextTeaserLabel);
            Controls.Add(_timeLabel);
            Controls.Add(_statsPanel);
            Controls.Add(_headlineLabel);
        }

        /// <summary>
        /// Shows the completion view with module-specific content.
        /// </summary>
        public void ShowModuleCompletion(ModuleCompletionData data)
        {
            // The headline is rebuilt from the check mark and the data's Headline on every call,
            // and its color is reset along with it.
            _headlineLabel.Text = $"\u2713 {data.Headline}";
            _headlineLabel.ForeColor = DemoPanelControl.ActionBorder;

            // A null Stats dictionary leaves the stats block empty.
            PopulateStats(data.Stats);

            // A null or empty time note or teaser hides its label, so text left over from an
            // earlier call never shows.
            if (!string.IsNullOrEmpty(data.TimeNote))
            {
                _timeLabel.Text = data.TimeNote;
                _timeLabel.Visible = true;
            }
            else
            {
                _timeLabel.Visible = false;
            }

            if (!string.IsNullOrEmpty(data.NextTeaser))
            {
                _nextTeaserLabel.Text = data.NextTeaser;
                _nextTeaserLabel.Visible = true;
            }
            else
            {
                _nextTeaserLabel.Visible = false;
            }

            // This restores the "Next Module" caption that a track completion changes.
            _nextModuleButton.Text = "Next Module";
            _nextModuleButton.Visible = true;
            // The drawing button belongs to track completion only, so it is hidden again here.
            _tryOwnDrawingButton.Visible = false;
        }

        /// <summary>
        /// Shows the track completion view (Graduation).
        /// </summary>
        public void ShowTrackCompletion(string trackName, Dictionary<string, string> stats, string totalTime)
        {
            // For a trackName of "Rooftop" the headline reads "✓ Rooftop Complete".
            _headlineLabel.Text = $"\u2713 {trackName} Complete";
            _headlineLabel.ForeColor = DemoPanelControl.ActionBorder;

            PopulateStats(stats);

            // Unlike the module view, the track view shows the time label whatever totalTime
            // holds.
            _timeLabel.Text = totalTime;
            _timeLabel.Visible = true;

            _nextTeaserLabel.Text = "You've completed the full walkthrough. " +
                                    "Ready to try on your own drawing?";
            _nextTeaserLabel.Visible = true;

            // The primary button is reused with a new caption but still raises NextModuleClicked;
            // ShowModuleCompletion puts "Next Module" back.
            _nextModuleButton.Text = "Try Another Track";
            _nextModuleButton.Visible = true;
            _tryOwnDrawingButton.Visible = true;
        }

        private void PopulateStats(Dictionary<string, string> stats)
        {
            // Old badges are removed first, so a second call never appends to the previous list,
            // and a null dictionary leaves the panel empty.
            _statsPanel.Controls.Clear();
            if (stats == null) return;

            // Adds one label per entry in the dictionary's enumeration order, so {"Strings": "12"}
            // becomes "Strings: 12".
            foreach (var kvp in stats)
            {
                var badge = new Label
                {
                    Text = $"{kvp.Key}: {kvp.Value}",
                    Font = new Font("Segoe UI", 9.5f),
                    ForeColor = DemoPanelControl.TextPrimary,
                    AutoSize = true,
                    Margin = new Padding(0, 2, 0, 2)
                };
                _statsPanel.Controls.Add(badge);
            }
        }
    }
}
