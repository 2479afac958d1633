/*
 * Fills its parent with a stacked status screen: a top row holding a clock glyph and a "Running:"
 * headline, followed by a "What's happening" pair and a "What to watch for" pair, each a bold
 * caption over a wrapped text. ShowExecution sets the headline and both texts, and hides any
 * caption-and-text pair whose text is null or empty. ShowDone turns the headline into a
 * check-marked "Done" in the ActionBorder color, relabels the first caption "Result:" with the
 * given summary, and hides the second pair.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ObteVio.Demo.V3.Panel
{
    /// <summary>
    /// Transition screen shown when a command is fired and waiting for AutoCAD to respond.
    /// Shows what command is running, so the user knows their click registered.
    /// </summary>
    public class ExecutionView : UserControl
    {
        private Label _commandLabel;
        private Label _happeningLabel;
        private Label _happeningText;
        private Label _watchLabel;
        private Label _watchText;

        private System.Windows.Forms.Panel _spinnerPanel;

        public ExecutionView()
        {
            InitializeLayout();
        }

        private void InitializeLayout()
        {
            Dock = DockStyle.Fill;
            BackColor = DemoPanelControl.BackgroundWhite;
            Padding = new Padding(16, 12, 16, 12);

            // Running indicator at top
            _spinnerPanel = new System.Windows.Forms.Panel
            {
                Dock = DockStyle.Top,
                Height = 36,
                BackColor = Color.Transparent
            };

            var dot = new Label
            {
                Text = "\u25F7", // clock face
                Font = new Font("Segoe UI", 14),
                ForeColor = DemoPanelControl.BrandBlue,
                Location = new Point(0, 2),
                Size = new Size(28, 28)
            };
            _spinnerPanel.Controls.Add(dot);

            // The headline starts at x 30, just to the right of the 28-pixel glyph.
            _commandLabel = new Label
            {
                Text = "Running: SOLVE",
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                ForeColor = DemoPanelControl.TextPrimary,
                Location = new Point(30, 6),
                AutoSize = true
            };
            _spinnerPanel.Controls.Add(_commandLabel);

            // What's happening info
            _happeningLabel = new Label
            {
                Text = "What's happening:",
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = DemoPanelControl.TextSecondary,
                Dock = DockStyle.Top,
                Height = 24,
                Padding = new Padding(0, 12, 0, 0)
            };

            // MaximumSize with width 340 and height 0 makes the auto-sized label wrap at 340
            // pixels and grow in height, however wide the panel is.
            _happeningText = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = DemoPanelControl.TextPrimary,
                Dock = DockStyle.Top,
                AutoSize = true,
                MaximumSize = new Size(340, 0),
                Padding = new Padding(0, 4, 0, 8)
            };

            // What to watch for
            _watchLabel = new Label
            {
                Text = "What to watch for:",
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = DemoPanelControl.TextSecondary,
                Dock = DockStyle.Top,
                Height = 24,
                Padding = new Padding(0, 4, 0, 0)
            };

            _watchText = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = DemoPanelControl.TextPrimary,
                Dock = DockStyle.Top,
                AutoSize = true,
                MaximumSize = new Size(340, 0),
                Padding = new Padding(0, 4, 0, 0)
            };

            // Top-docked controls stack from the last one added, so they are added in reverse:
            // _spinnerPanel, added last, sits at the top and _watchText at the bottom.
            Controls.Add(_watchText);
            Controls.Add(_watchLabel);
            Controls.Add(_happeningText);
            Controls.Add(_happeningLabel);
            Controls.Add(_spinnerPanel);
        }

        /// <summary>
        /// Set the execution info to display while a command is running.
        /// </summary>
        public void ShowExecution(string commandName, string whatsHappening, string whatToWatchFor)
        {
            _commandLabel.Text = "Running: " + commandName;
            _happeningText.Text = whatsHappening;
            _watchText.Text = whatToWatchFor;

            // Hide empty sections
            _happeningLabel.Visible = !string.IsNullOrEmpty(whatsHappening);
            _happeningText.Visible = !string.IsNullOrEmpty(whatsHappening);
            _watchLabel.Visible = !string.IsNullOrEmpty(whatToWatchFor);
            _watchText.Visible = !string.IsNullOrEmpty(whatToWatchFor);
        }

        /// <summary>
        /// Called when execution completes — transition to "Done" state.
        /// </summary>
        public void ShowDone(string resultSummary)
        {
            // The watch pair is hidden here, so only the result remains below the "Done" headline.
            _commandLabel.Text = "\u2713 Done";
            _commandLabel.ForeColor = DemoPanelControl.ActionBorder;
            _happeningLabel.Text = "Result:";
            _happeningText.Text = resultSummary;
            _watchLabel.Visible = false;
            _watchText.Visible = false;
        }
    }
}
