/*
 * Shows a status card while a command runs and then its outcome: a spinner glyph with a "Running:"
 * title, followed by optional "What's happening" and "What to watch for" blocks. ShowExecution
 * fills the title and both blocks, and it hides any block whose text is null or empty. ShowDone
 * turns the title into a finished marker in the ActionBorder colour, relabels the first block as
 * the result and hides the second. InitializeLayout builds all the controls once as a fixed stack
 * docked to the top.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ObteVio.Demo.V3.Panel
{
    /// <summary>
    /// Replaces tile content during command execution.
    /// Shows what's running, what should be happening, what to watch for.
    /// </summary>
    public class ExecutionView : UserControl
    {
        private Label m_commandLabel;
        private Label m_happeningLabel;
        private Label m_happeningText;
        private Label m_watchLabel;
        private Label m_watchText;
        /// <summary>
        /// Holds the spinner glyph and the command title side by side at fixed positions. Docking
        /// would stack them vertically instead.
        /// </summary>
        private System.Windows.Forms.Panel m_spinnerPanel;

        public ExecutionView()
        {
            InitializeLayout();
        }

        private void InitializeLayout()
        {
            Dock = DockStyle.Fill;
            BackColor = DemoPanelControl.BackgroundWhite;
            Padding = new Padding(16, 12, 16, 12);

            // Spinner
            m_spinnerPanel = new System.Windows.Forms.Panel
            {
                Dock = DockStyle.Top,
                Height = 36,
                BackColor = Color.Transparent
            };

            Label spinner = new Label
            {
                Text = "\u25F7",
                Font = new Font("Segoe UI", 14f),
                ForeColor = DemoPanelControl.BrandBlue,
                Location = new Point(0, 2),
                Size = new Size(28, 28)
            };
            m_spinnerPanel.Controls.Add(spinner);

            // Placeholder text until ShowExecution sets the real command name.
            m_commandLabel = new Label
            {
                Text = "Running: SOLVE",
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                ForeColor = DemoPanelControl.TextPrimary,
                Location = new Point(30, 6),
                AutoSize = true
            };
            m_spinnerPanel.Controls.Add(m_commandLabel);

            // The 12-pixel top padding inside a fixed 24-pixel height separates this heading from
            // the title strip above it.
            m_happeningLabel = new Label
            {
                Text = "What's happening:",
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = DemoPanelControl.TextSecondary,
                Dock = DockStyle.Top,
                Height = 24,
                Padding = new Padding(0, 12, 0, 0)
            };

            // A MaximumSize with zero height lets the auto-sized label wrap at 340 pixels and grow
            // downward to fit long explanations.
            m_happeningText = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = DemoPanelControl.TextPrimary,
                Dock = DockStyle.Top,
                AutoSize = true,
                MaximumSize = new Size(340, 0),
                Padding = new Padding(0, 4, 0, 8)
            };

            m_watchLabel = new Label
            {
                Text = "What to watch for:",
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = DemoPanelControl.TextSecondary,
                Dock = DockStyle.Top,
                Height = 24,
                Padding = new Padding(0, 4, 0, 0)
            };

            m_watchText = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = DemoPanelControl.TextPrimary,
                Dock = DockStyle.Top,
                AutoSize = true,
                MaximumSize = new Size(340, 0),
                Padding = new Padding(0, 4, 0, 0)
            };

            // Top-docked controls are stacked in reverse order of adding. Adding them bottom-first
            // places the spinner strip on top, then the happening heading and text, then the watch
            // heading and text.
            Controls.Add(m_watchText);
            Controls.Add(m_watchLabel);
            Controls.Add(m_happeningText);
            Controls.Add(m_happeningLabel);
            Controls.Add(m_spinnerPanel);
        }

        public void ShowExecution(string commandName, string whatsHappening, string whatToWatchFor)
        {
            m_commandLabel.Text = "Running: " + commandName;
            m_happeningText.Text = whatsHappening;
            m_watchText.Text = whatToWatchFor;
            // The heading and its text are toggled together, so an empty explanation leaves no
            // heading behind. Hidden top-docked labels take no space, so the next block moves up.
            m_happeningLabel.Visible = !string.IsNullOrEmpty(whatsHappening);
            m_happeningText.Visible = !string.IsNullOrEmpty(whatsHappening);
            m_watchLabel.Visible = !string.IsNullOrEmpty(whatToWatchFor);
            m_watchText.Visible = !string.IsNullOrEmpty(whatToWatchFor);
        }

        public void ShowDone(string resultSummary)
        {
            // The title now reads as finished and takes the ActionBorder colour, the same colour
            // the module hub uses for completed modules' check marks.
            m_commandLabel.Text = "✓ Done";
            m_commandLabel.ForeColor = DemoPanelControl.ActionBorder;
            m_happeningLabel.Text = "Result:";
            // The result heading and summary are shown whenever there is a summary, whatever the
            // last ShowExecution hid.
            m_happeningText.Text = resultSummary;
            m_happeningLabel.Visible = !string.IsNullOrEmpty(resultSummary);
            m_happeningText.Visible = !string.IsNullOrEmpty(resultSummary);
            // The watch block has no part in the finished state, so it is hidden whatever
            // ShowExecution showed.
            m_watchLabel.Visible = false;
            m_watchText.Visible = false;
        }
    }
}
