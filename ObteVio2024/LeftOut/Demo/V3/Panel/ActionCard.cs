/*
 * Renders a call-to-action card: a 4px colored strip on the left, and a content panel with a "DO
 * THIS" header, a wrapping description, a primary button, an optional secondary button and an
 * optional guidance line. The controls are built once in the constructor. After that, the public
 * properties change their text and visibility, and RecalculateLayout stacks them vertically and
 * sets the card's own Height to fit. Layout runs on every resize and whenever Description or
 * GuidanceText changes. Callers subscribe to PrimaryClicked and SecondaryClicked, and use
 * ShowExecuting and ShowReady to switch the primary button between a busy state and a clickable
 * one.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObteVio.Demo.V3.Panel
{
    /// <summary>
    /// "DO THIS" card — the primary call-to-action in a command step.
    /// Colored left border, prominent execute button, user action prompt.
    /// </summary>
    public class ActionCard : UserControl
    {
        private System.Windows.Forms.Panel _borderStrip;
        private System.Windows.Forms.Panel _contentPanel;
        private Label _headerLabel;
        private Label _descriptionLabel;
        private Button _primaryButton;
        private Button _secondaryButton;
        private Label _guidanceLabel;

        /// <summary>
        /// A new description changes the label's wrapped height, so the setter recomputes the
        /// button positions and the card height below it.
        /// </summary>
        public string Description
        {
            get => _descriptionLabel.Text;
            set { _descriptionLabel.Text = value; RecalculateLayout(); }
        }

        public string PrimaryButtonText
        {
            get => _primaryButton.Text;
            set => _primaryButton.Text = value;
        }

        /// <summary>
        /// A null or empty caption hides the secondary button, and any other text shows it.
        /// </summary>
        public string SecondaryButtonText
        {
            get => _secondaryButton.Text;
            set { _secondaryButton.Text = value; _secondaryButton.Visible = !string.IsNullOrEmpty(value); }
        }

        public string GuidanceText
        {
            get => _guidanceLabel.Text;
            // The guidance line follows the same show-on-nonempty rule as the secondary button,
            // then triggers a re-layout because it adds to the card height.
            set { _guidanceLabel.Text = value; _guidanceLabel.Visible = !string.IsNullOrEmpty(value); RecalculateLayout(); }
        }

        public bool PrimaryEnabled
        {
            get => _primaryButton.Enabled;
            set => _primaryButton.Enabled = value;
        }

        /// <summary>
        /// Both events are raised with the card as sender, not the inner button; with no
        /// subscribers a click does nothing.
        /// </summary>
        public event EventHandler PrimaryClicked;
        public event EventHandler SecondaryClicked;

        public ActionCard()
        {
            InitializeLayout();
        }

        private void InitializeLayout()
        {
            Dock = DockStyle.Top;
            BackColor = Color.White;
            Padding = new Padding(0, 4, 0, 4);

            _borderStrip = new System.Windows.Forms.Panel
            {
                Dock = DockStyle.Left,
                Width = 4,
                BackColor = DemoPanelControl.ActionBorder
            };
            Controls.Add(_borderStrip);

            _contentPanel = new System.Windows.Forms.Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(12, 8, 12, 8),
                BackColor = Color.FromArgb(252, 252, 252)
            };

            _headerLabel = new Label
            {
                Text = "DO THIS",
                Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                ForeColor = DemoPanelControl.ActionBorder,
                AutoSize = true,
                Location = new Point(12, 8)
            };
            _contentPanel.Controls.Add(_headerLabel);

            _descriptionLabel = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = DemoPanelControl.TextPrimary,
                Location = new Point(12, 28),
                AutoSize = false
            };
            _contentPanel.Controls.Add(_descriptionLabel);

            _primaryButton = new Button
            {
                Text = "Execute",
                Size = new Size(200, 35),
                FlatStyle = FlatStyle.Flat,
                BackColor = DemoPanelControl.BrandBlue,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            // The flat border is removed, so the only hover feedback is the BackColor swap below;
            // MouseLeave restores BrandBlue.
            _primaryButton.FlatAppearance.BorderSize = 0;
            _primaryButton.Click += (s, e) => PrimaryClicked?.Invoke(this, EventArgs.Empty);
            _primaryButton.MouseEnter += (s, e) => _primaryButton.BackColor = DemoPanelControl.BrandBlueHover;
            _primaryButton.MouseLeave += (s, e) => _primaryButton.BackColor = DemoPanelControl.BrandBlue;
            _contentPanel.Controls.Add(_primaryButton);

            _secondaryButton = new Button
            {
                Text = "",
                Size = new Size(120, 30),
                FlatStyle = FlatStyle.Flat,
                ForeColor = DemoPanelControl.TextSecondary,
                Font = new Font("Segoe UI", 9f),
                Visible = false,
                Cursor = Cursors.Hand
            };
            _secondaryButton.FlatAppearance.BorderColor = DemoPanelControl.CardBorder;
            _secondaryButton.Click += (s, e) => SecondaryClicked?.Invoke(this, EventArgs.Empty);
            _contentPanel.Controls.Add(_secondaryButton);

            _guidanceLabel = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 9f),
                ForeColor = DemoPanelControl.TextSecondary,
                AutoSize = false,
                Visible = false
            };
            _contentPanel.Controls.Add(_guidanceLabel);

            Controls.Add(_contentPanel);

            // The text column width comes from the card width, so each resize re-wraps the
            // description and re-places the buttons.
            Resize += (s, e) => RecalculateLayout();
        }

        private void RecalculateLayout()
        {
            // Returns early if called before the description label exists.
            if (_descriptionLabel == null) return;

            // Width left for text is the card width minus the 4px strip and 12px of padding on
            // each side, never below 100: a 400px card gives 372, and a 60px card gives 100.
            int contentWidth = Math.Max(Width - 4 - 24, 100);
            if (contentWidth < 100) contentWidth = 300;

            // A zero height in MaximumSize leaves the height unlimited, so with AutoSize the label
            // wraps at contentWidth and grows downward.
            _descriptionLabel.MaximumSize = new Size(contentWidth, 0);
            _descriptionLabel.AutoSize = true;

            int descHeight;
            // Once the handle exists, the auto-sized label's Bottom is read directly. Before that,
            // the text is measured with word wrap and the label's Top of 28 is added, counting at
            // least 20px of text: a 40px measurement gives descHeight 68.
            if (IsHandleCreated)
            {
                descHeight = _descriptionLabel.Bottom;
            }
            else
            {
                var size = TextRenderer.MeasureText(_descriptionLabel.Text, _descriptionLabel.Font,
                    new Size(contentWidth, int.MaxValue), TextFormatFlags.WordBreak);
                descHeight = _descriptionLabel.Top + Math.Max(size.Height, 20);
            }

            // Continuing the example, the buttons start 10px lower at 78, and in a 400px card the
            // 200px primary button is centered in the text column at x = (372 - 200) / 2 + 12 =
            // 98.
            int buttonY = descHeight + 10;
            _primaryButton.Location = new Point((contentWidth - _primaryButton.Width) / 2 + 12, buttonY);

            if (_secondaryButton.Visible)
            {
                // The secondary button sits 8px right of the primary and 2px lower, since it is
                // 30px tall against the primary's 35.
                _secondaryButton.Location = new Point(_primaryButton.Right + 8, buttonY + 2);
            }

            // The card ends 16px below its last visible element: with no guidance and the numbers
            // above, Height is 78 + 35 + 16 = 129.
            int bottomY = _primaryButton.Bottom;

            if (_guidanceLabel.Visible)
            {
                _guidanceLabel.Location = new Point(12, bottomY + 10);
                _guidanceLabel.MaximumSize = new Size(contentWidth, 0);
                _guidanceLabel.AutoSize = true;
                Height = _guidanceLabel.Bottom + 16;
            }
            else
            {
                Height = bottomY + 16;
            }
        }

        /// <summary>
        /// Disables and grays the primary button while a command runs and shows the command name in
        /// it; ShowReady re-enables it, restores BrandBlue and sets whatever caption the caller
        /// passes.
        /// </summary>
        public void ShowExecuting(string commandName)
        {
            _primaryButton.Enabled = false;
            _primaryButton.Text = $"Running {commandName}...";
            _primaryButton.BackColor = DemoPanelControl.TextSecondary;
        }

        public void ShowReady(string buttonText)
        {
            _primaryButton.Enabled = true;
            _primaryButton.Text = buttonText;
            _primaryButton.BackColor = DemoPanelControl.BrandBlue;
        }
    }
}
