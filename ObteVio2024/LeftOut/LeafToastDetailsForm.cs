/*
 * Displays a command outcome in a resizable window with a blue accent strip, a bold title, a
 * name-and-status line, a read-only scrolling text box holding the outcome's detail text, and a
 * Close button. The constructor puts a failure outcome in place when none is given, calls
 * EnsureCollections on it, sets sizing and font, then builds every control once in BuildUi. When
 * the outcome carries a suggested next command, a second button passes that command to
 * LeafToast.RunSuggestedCommand and then closes the window. Controls are placed against the
 * 520x390 starting client size and anchored so they stretch or stay pinned on resize.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObteVio
{
    internal sealed class LeafToastDetailsForm : Form
    {
        private static readonly Color BranchBlue = Color.FromArgb(0, 120, 215);
        private static readonly Color SurfaceGray = Color.FromArgb(248, 249, 250);
        private static readonly Color TextPrimary = Color.FromArgb(28, 31, 35);
        private readonly CommandOutcome _outcome;

        public LeafToastDetailsForm(CommandOutcome outcome)
        {
            // A null outcome becomes a failure outcome, so BuildUi can read its members without
            // null checks; EnsureCollections runs before any control reads the outcome.
            _outcome = outcome ?? CommandOutcome.Failure("Command", "Command did not complete.", null, null, null);
            _outcome.EnsureCollections();
            Text = "Branch Command Details";
            // With Dpi scaling against 96x96 dimensions, the pixel sizes and locations below are
            // design values at 96 DPI that get scaled on other displays.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            ClientSize = new Size(520, 390);
            MinimumSize = new Size(420, 300);
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9.5f);
            ShowInTaskbar = false;
            // Must come after ClientSize is set, because every control position and size in
            // BuildUi is computed from ClientSize.
            BuildUi();
        }

        private void BuildUi()
        {
            var accent = new Panel
            {
                Dock = DockStyle.Top,
                Height = 4,
                BackColor = BranchBlue
            };
            Controls.Add(accent);

            var title = new Label
            {
                Text = _outcome.Title ?? _outcome.CommandName ?? "Command outcome",
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                ForeColor = TextPrimary,
                Location = new Point(18, 18),
                Size = new Size(ClientSize.Width - 36, 32),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                AutoEllipsis = true
            };
            Controls.Add(title);

            var meta = new Label
            {
                Text = _outcome.CommandName + " - " + _outcome.Status,
                ForeColor = Color.FromArgb(90, 96, 104),
                Location = new Point(18, 50),
                Size = new Size(ClientSize.Width - 36, 22),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            Controls.Add(meta);

            var detailsBox = new TextBox
            {
                Text = _outcome.ToDetailText(),
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = SurfaceGray,
                ForeColor = TextPrimary,
                Location = new Point(18, 82),
                Size = new Size(ClientSize.Width - 36, ClientSize.Height - 146),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            Controls.Add(detailsBox);

            var copy = new Button
            {
                Text = "Close",
                Location = new Point(ClientSize.Width - 110, ClientSize.Height - 46),
                Size = new Size(92, 32),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                FlatStyle = FlatStyle.Flat,
                BackColor = BranchBlue,
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
            copy.FlatAppearance.BorderSize = 0;
            copy.Click += (s, e) => Close();
            Controls.Add(copy);

            // The run button is added only when the suggestion has non-whitespace text.
            if (!string.IsNullOrWhiteSpace(_outcome.SuggestedNextCommand))
            {
                var run = new Button
                {
                    Text = "Run " + _outcome.SuggestedNextCommand.Trim(),
                    Location = new Point(ClientSize.Width - 292, ClientSize.Height - 46),
                    Size = new Size(170, 32),
                    Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.White,
                    ForeColor = BranchBlue,
                    Cursor = Cursors.Hand
                };
                run.FlatAppearance.BorderColor = BranchBlue;
                run.Click += (s, e) =>
                {
                    // The untrimmed suggestion is passed, although the button label shows the
                    // trimmed text.
                    LeafToast.RunSuggestedCommand(_outcome.SuggestedNextCommand);
                    Close();
                };
                Controls.Add(run);
            }

            // Makes the Escape key click the Close button.
            CancelButton = copy;
        }
    }
}
