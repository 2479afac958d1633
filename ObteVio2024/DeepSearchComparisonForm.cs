/*
 * Builds a fixed-size dialog that shows one deep search result as a heading, three metric rows and
 * a note, then records whether the user chose Accept or Dismiss. All controls are created in code
 * from the constructor, and the caller reads UserChoice after the form closes. Each button handler
 * sets UserChoice before calling Close, and Enter and Escape are wired to the same two buttons.
 */
using System.Drawing;
using System.Windows.Forms;
using Test1;

namespace ObteVio
{
    public class DeepSearchComparisonForm : BaseForm
    {
        private static readonly Color BranchBlue = Color.FromArgb(0, 120, 215);
        private static readonly Color BranchBlueHover = Color.FromArgb(0, 100, 185);
        private static readonly Color SubtleGray = Color.FromArgb(248, 248, 248);
        private static readonly Color TextPrimary = Color.FromArgb(30, 30, 30);
        private static readonly Color TextSecondary = Color.FromArgb(100, 100, 100);
        private static readonly Color SuccessGreen = ZalvaBex.GreenOnLight;

        /// <summary>
        /// Starts as Dismiss, so a form closed from the title bar without pressing either button
        /// reports Dismiss.
        /// </summary>
        public Choice UserChoice { get; private set; } = Choice.Dismiss;
        private readonly DeepSearchContext _context;
        private readonly DeepSearchResult _result;

        public enum Choice { Accept, Dismiss }

        /// <summary>
        /// Both arguments are stored before InitializeModernUI runs because the labels read _result
        /// while they are built; a null result makes that first read throw.
        /// </summary>
        public DeepSearchComparisonForm(DeepSearchContext context, DeepSearchResult result)
        {
            _context = context;
            _result = result;
            InitializeModernUI();
        }

        private void InitializeModernUI()
        {
            // Layout is suspended while controls are added and resumed at the end with false, so
            // no extra layout pass is forced right away.
            this.SuspendLayout();

            this.Text = "Branch - Improved Stringing Available";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ClientSize = new Size(440, 320);
            this.BackColor = Color.White;
            this.Font = new Font("Segoe UI", 9.5f);
            // Positions below are in 96-DPI pixels; with Dpi scaling the form grows by the ratio
            // of the screen DPI to 96, e.g. 1.5 at 144 DPI.
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.AutoScaleDimensions = new SizeF(96f, 96f);

            // Top accent bar
            this.Controls.Add(new Panel
            {
                Location = new Point(0, 0), Size = new Size(440, 4),
                BackColor = BranchBlue
            });

            // Heading
            this.Controls.Add(new Label
            {
                Text = "A better stringing solution was found",
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                ForeColor = TextPrimary,
                Location = new Point(28, 20),
                AutoSize = true
            });
            this.Controls.Add(new Label
            {
                Text = $"{_result.SolutionsEvaluated} solutions evaluated by deep search",
                Font = new Font("Segoe UI", 9f),
                ForeColor = TextSecondary,
                Location = new Point(28, 48),
                AutoSize = true
            });

            // Metrics
            int y = 80;
            // Improvement comes from ParseDeepSearchResult as the absolute score difference
            // divided by (10000 - initial) times 100, and the plus sign is literal text; initial
            // 9000 and score 9200 give 200 / 1000 * 100, shown as +20.00%.
            y = AddMetricRow(y, "Score Improvement", $"+{_result.Improvement:F2}%", SuccessGreen);
            // Each AddMetricRow call returns y + 28, so the rows sit at y 80, 108 and 136, y
            // leaves at 164, and the note below starts at 174.
            y = AddMetricRow(y, "Score", $"{_result.InitialScore:F1} → {_result.Score:F1}", SuccessGreen);
            y = AddMetricRow(y, "Solutions Tested", _result.SolutionsEvaluated.ToString(), TextSecondary);
            y += 10; // extra spacing before separator

            // Note
            this.Controls.Add(new Label
            {
                Text = "Accepting will replace existing strings and clear homeruns.\nYou’ll need to re-run LEAFHOMERUNS after accepting.",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = TextSecondary,
                Location = new Point(28, y),
                Size = new Size(380, 36)
            });

            // Button bar
            var buttonPanel = new Panel
            {
                Location = new Point(0, 270), Size = new Size(440, 50),
                BackColor = SubtleGray
            };
            // The bar fills y 270 to 320, the bottom 50 pixels of the 320-pixel client area; the
            // buttons are its children, so their Locations are relative to the bar.
            this.Controls.Add(buttonPanel);

            var dismissBtn = new Button
            {
                Text = "Dismiss",
                Location = new Point(220, 10),
                Size = new Size(100, 32),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9f),
                ForeColor = TextSecondary,
                Cursor = Cursors.Hand
            };
            dismissBtn.FlatAppearance.BorderColor = Color.LightGray;
            dismissBtn.Click += (s, e) => { UserChoice = Choice.Dismiss; Close(); };
            buttonPanel.Controls.Add(dismissBtn);

            var acceptBtn = new Button
            {
                Text = "Accept",
                Location = new Point(330, 10),
                Size = new Size(95, 32),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                BackColor = BranchBlue,
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
            acceptBtn.FlatAppearance.BorderSize = 0;
            acceptBtn.FlatAppearance.MouseOverBackColor = BranchBlueHover;
            acceptBtn.Click += (s, e) => { UserChoice = Choice.Accept; Close(); };
            buttonPanel.Controls.Add(acceptBtn);

            // Enter clicks Accept and Escape clicks Dismiss, each going through the Click handlers
            // above.
            AcceptButton = acceptBtn;
            CancelButton = dismissBtn;

            this.ResumeLayout(false);
        }

        /// <summary>
        /// Adds a gray caption at x 28 and a bold value at x 195 on the same row, and returns the y
        /// for the next row 28 pixels lower.
        /// </summary>
        private int AddMetricRow(int y, string label, string value, Color valueColor)
        {
            this.Controls.Add(new Label
            {
                Text = label,
                Font = new Font("Segoe UI", 9f),
                ForeColor = TextSecondary,
                Location = new Point(28, y),
                Size = new Size(160, 22)
            });
            this.Controls.Add(new Label
            {
                Text = value,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = valueColor,
                Location = new Point(195, y),
                AutoSize = true
            });
            return y + 28;
        }
    }
}
