using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObteVio.Demo.V3.Panel
{
    /// <summary>
    /// Action card — the call-to-action for the current demo step.
    /// Contains a colored border strip, description text, primary action button, and optional secondary button.
    /// 
    /// Visual: White card with a colored left border strip, "DO THIS" header,
    /// description text, prominent blue "Execute" button.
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

        /// <summary>Description text shown above the button.</summary>
        public string Description
        {
            get => _descriptionLabel.Text;
            set { _descriptionLabel.Text = value; RecalculateLayout(); }
        }

        /// <summary>Primary button text.</summary>
        public string PrimaryButtonText
        {
            get => _primaryButton.Text;
            set => _primaryButton.Text = value;
        }

        /// <summary>Secondary button text (hidden if empty).</summary>
        public string SecondaryButtonText
        {
            get => _secondaryButton.Text;
            set { _secondaryButton.Text = value; _secondaryButton.Visible = !string.IsNullOrEmpty(value); }
        }

        /// <summary>Additional guidance text below the buttons.</summary>
        public string GuidanceText
        {
            get => _guidanceLabel.Text;
            set { _guidanceLabel.Text = value; _guidanceLabel.Visible = !string.IsNullOrEmpty(value); RecalculateLayout(); }
        }

        /// <summary>Whether the primary button is enabled.</summary>
        public bool PrimaryEnabled
        {
            get => _primaryButton.Enabled;
            set => _primaryButton.Enabled = value;
        }

        /// <summary>Fired when the primary button is clicked.</summary>
        public event EventHandler PrimaryClicked;

        /// <summary>Fired when the secondary button is clicked.</summary>
        public event EventHandler SecondaryClicked;

        /// <summary>
        /// The layout is built eagerly so that the property setters can touch the child controls
        /// immediately after construction.
        /// </summary>
        public ActionCard()
        {
            InitializeLayout();
        }

        private void InitializeLayout()
        {
            Dock = DockStyle.Top;
            BackColor = Color.White;
            Padding = new Padding(0, 4, 0, 4);

            // Left border strip
            _borderStrip = new System.Windows.Forms.Panel
            {
                Dock = DockStyle.Left,
                Width = 4,
                BackColor = DemoPanelControl.ActionBorder
            };
            // The strip is added before the Fill panel, so docking gives it the left edge first
            // and the content panel fills whatever space remains.
            Controls.Add(_borderStrip);

            // Content area
            _contentPanel = new System.Windows.Forms.Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(12, 8, 12, 8),
                BackColor = Color.FromArgb(252, 252, 252)
            };

            // "DO THIS" header
            _headerLabel = new Label
            {
                Text = "DO THIS",
                Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                ForeColor = DemoPanelControl.ActionBorder,
                AutoSize = true,
                Location = new Point(12, 8)
            };
            _contentPanel.Controls.Add(_headerLabel);

            // Description
            _descriptionLabel = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = DemoPanelControl.TextPrimary,
                Location = new Point(12, 28),
                AutoSize = false // Enable word-wrap with fixed width
            };
            _contentPanel.Controls.Add(_descriptionLabel);

            // Primary button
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
            _primaryButton.FlatAppearance.BorderSize = 0;
            // Re-raised with this card as the sender, so subscribers never see the inner button.
            _primaryButton.Click += (s, e) => PrimaryClicked?.Invoke(this, EventArgs.Empty);
            // The hover colours are set by hand because flat buttons with a custom BackColor keep
            // that colour on hover. ShowExecuting's grey is overwritten as soon as the mouse
            // enters or leaves.
            _primaryButton.MouseEnter += (s, e) => _primaryButton.BackColor = DemoPanelControl.BrandBlueHover;
            _primaryButton.MouseLeave += (s, e) => _primaryButton.BackColor = DemoPanelControl.BrandBlue;
            _contentPanel.Controls.Add(_primaryButton);

            // Secondary button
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

            // Guidance text
            _guidanceLabel = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 9f),
                ForeColor = DemoPanelControl.TextSecondary,
                AutoSize = false,
                Visible = false
            };
            _contentPanel.Controls.Add(_guidanceLabel);

            // The content panel is added after the strip because a Fill-docked control has to come
            // after the edge-docked siblings in z-order to get only the leftover area.
            Controls.Add(_contentPanel);

            // Any width change re-wraps the text and recomputes the card height, so the height
            // always follows the text.
            Resize += (s, e) => RecalculateLayout();
        }

        private void RecalculateLayout()
        {
            // Guards against calls made before InitializeLayout has created the labels, for
            // example a Resize raised during base construction.
            if (_descriptionLabel == null) return;

            // The 4 is the border strip and the 24 is the 12 px left and right content padding.
            // For example, a 300 px card gives 272, and anything narrower than 128 is clamped to
            // 100.
            int width = Math.Max(Width - 4 - 24, 100); // Account for border strip + padding
            // After the Math.Max above, width is never below 100, so this branch never runs.
            if (width < 100) width = 300; // Safe fallback

            // Enable AutoSize with MaximumSize for word-wrap
            _descriptionLabel.MaximumSize = new Size(width, 0);
            // Setting MaximumSize with a height of 0 while AutoSize is on makes the label wrap at
            // that width and grow vertically.
            _descriptionLabel.AutoSize = true;

            // After AutoSize lays out, Bottom reflects actual text height
            // If handle isn't created yet (not shown), estimate from text + font
            int descriptionBottom;
            // Before the handle exists the label's Bottom may not reflect the wrapped height yet,
            // so the height is measured instead.
            if (IsHandleCreated)
            {
                descriptionBottom = _descriptionLabel.Bottom;
            }
            else
            {
                // Estimate text height using TextRenderer
                var estimated = System.Windows.Forms.TextRenderer.MeasureText(
                    _descriptionLabel.Text, _descriptionLabel.Font,
                    new System.Drawing.Size(width, int.MaxValue),
                    System.Windows.Forms.TextFormatFlags.WordBreak);
                // A minimum of 20 px keeps room for one line, even when the text is empty.
                descriptionBottom = _descriptionLabel.Top + Math.Max(estimated.Height, 20);
            }

            // Position buttons below description text
            int buttonY = descriptionBottom + 10;
            // Centres the button within the text column. The +12 matches the left padding offset
            // used by the labels.
            _primaryButton.Location = new Point((width - _primaryButton.Width) / 2 + 12, buttonY);

            // The secondary button sits to the right of the primary, 2 px lower because it is 5 px
            // shorter. It is not considered in centring, so it can extend past the width.
            if (_secondaryButton.Visible)
                _secondaryButton.Location = new Point(_primaryButton.Right + 8, buttonY + 2);

            int buttonsBottom = _primaryButton.Bottom;
            if (_guidanceLabel.Visible)
            {
                _guidanceLabel.Location = new Point(12, buttonsBottom + 10);
                _guidanceLabel.MaximumSize = new Size(width, 0);
                _guidanceLabel.AutoSize = true;
                // The card height follows the lowest visible child plus a 16 px margin. Because
                // Dock is Top, this height decides the card's share of the parent.
                Height = _guidanceLabel.Bottom + 16;
            }
            else
            {
                Height = buttonsBottom + 16;
            }
        }

        /// <summary>
        /// Shows the action card in "executing" state (disabled button showing the running command).
        /// </summary>
        public void ShowExecuting(string commandName)
        {
            // Only ShowReady restores this. The PrimaryButtonText and PrimaryEnabled setters do
            // not reset the grey colour.
            _primaryButton.Enabled = false;
            _primaryButton.Text = $"Running {commandName}...";
            _primaryButton.BackColor = DemoPanelControl.TextSecondary;
        }

        /// <summary>
        /// Resets to ready state.
        /// </summary>
        public void ShowReady(string buttonText)
        {
            _primaryButton.Enabled = true;
            _primaryButton.Text = buttonText;
            _primaryButton.BackColor = DemoPanelControl.BrandBlue;
        }
    }
}
