/*
 * Shows one guardrail result as a card. The card has a coloured left strip, a bold title, a
 * severity badge at the top right, and a "details"/"collapse" link that shows or hides the
 * description, code citation, quick fix and source lines. SetResult fills every label from the
 * result, picks colours by severity and sets the starting collapsed state. RecalculateLayout then
 * places the visible rows and sets the card's Height; it runs after SetResult, on every resize and
 * on every link click. Cards dock to the top, so several cards in one parent stack vertically. A
 * toggle asks the parent to lay out again so that the cards below move to fit the new height.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ObteVio.Guardrails.Core;

namespace ObteVio.Guardrails.UI
{
    public class RuleCard : UserControl
    {
        private Panel _borderStrip;
        private Panel _contentPanel;
        private Label _headerLabel;
        private Label _severityBadge;
        private Label _bodyLabel;
        private Label _necLabel;
        private Label _quickFixLabel;
        private Label _sourceRefLabel;
        private LinkLabel _collapseLink;

        /// <summary>
        /// When true, all detail labels are hidden. SetResult sets it from the severity, and
        /// ToggleCollapse flips it.
        /// </summary>
        private bool _isCollapsed;

        /// <summary>
        /// This can be null after SetResult(null), which leaves the labels showing the previous
        /// result.
        /// </summary>
        public GuardrailResult Result { get; private set; }

        public RuleCard()
        {
            InitializeLayout();
        }

        private void InitializeLayout()
        {
            Dock = DockStyle.Top;
            BackColor = Color.White;
            Padding = new Padding(0, 2, 0, 2);
            // The value 52 matches the minimum collapsed height used in RecalculateLayout.
            Height = 52;

            _borderStrip = new Panel
            {
                Dock = DockStyle.Left,
                Width = 4,
                BackColor = ObteVio.Demo.V3.Panel.DemoPanelControl.ActionBorder
            };
            Controls.Add(_borderStrip);

            _contentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(10, 6, 10, 6),
                BackColor = Color.FromArgb(252, 252, 252)
            };

            _headerLabel = new Label
            {
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = ObteVio.Demo.V3.Panel.DemoPanelControl.TextPrimary,
                AutoSize = true,
                Location = new Point(10, 6)
            };
            _contentPanel.Controls.Add(_headerLabel);

            _severityBadge = new Label
            {
                Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
                AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                TextAlign = ContentAlignment.MiddleRight
            };
            _contentPanel.Controls.Add(_severityBadge);

            _collapseLink = new LinkLabel
            {
                Text = "details",
                Font = new Font("Segoe UI", 7.5f),
                AutoSize = true,
                LinkColor = ObteVio.Demo.V3.Panel.DemoPanelControl.TextSecondary,
                ActiveLinkColor = ObteVio.Demo.V3.Panel.DemoPanelControl.BrandBlue,
                Location = new Point(10, 24)
            };
            _collapseLink.LinkClicked += (s, e) => ToggleCollapse();
            _contentPanel.Controls.Add(_collapseLink);

            // The body sits at y 42, below the link at y 24. AutoSize stays off until
            // RecalculateLayout expands the card and sets a wrapping width.
            _bodyLabel = new Label
            {
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = ObteVio.Demo.V3.Panel.DemoPanelControl.TextPrimary,
                AutoSize = false,
                Location = new Point(10, 42),
                Visible = false
            };
            _contentPanel.Controls.Add(_bodyLabel);

            _necLabel = new Label
            {
                Font = new Font("Segoe UI", 8f, FontStyle.Italic),
                ForeColor = ObteVio.Demo.V3.Panel.DemoPanelControl.BrandBlue,
                AutoSize = true,
                Visible = false
            };
            _contentPanel.Controls.Add(_necLabel);

            _quickFixLabel = new Label
            {
                Font = new Font("Segoe UI", 8f),
                ForeColor = ObteVio.Demo.V3.Panel.DemoPanelControl.ActionBorder,
                AutoSize = true,
                Visible = false
            };
            _contentPanel.Controls.Add(_quickFixLabel);

            _sourceRefLabel = new Label
            {
                Font = new Font("Segoe UI", 7.5f),
                ForeColor = ObteVio.Demo.V3.Panel.DemoPanelControl.TextSecondary,
                AutoSize = true,
                Visible = false
            };
            _contentPanel.Controls.Add(_sourceRefLabel);

            Controls.Add(_contentPanel);

            // Setting Height inside RecalculateLayout raises Resize again, but the width is
            // unchanged, so the second pass computes the same height and the layout settles.
            Resize += (s, e) => RecalculateLayout();
        }

        public void SetResult(GuardrailResult result)
        {
            Result = result;
            // A null result stops here, so the labels, colours and collapsed state from the
            // previous result stay on screen.
            if (result == null) return;

            // The title falls back to the RuleId when RuleTitle is null.
            _headerLabel.Text = result.RuleTitle ?? result.RuleId;

            // The default branch covers Pass and any other value with the Pass colours and badge.
            switch (result.Severity)
            {
                case GuardrailSeverity.Critical:
                    _borderStrip.BackColor = ObteVio.Demo.V3.Panel.DemoPanelControl.ErrorBorder;
                    _severityBadge.Text = "CRITICAL";
                    _severityBadge.ForeColor = ObteVio.Demo.V3.Panel.DemoPanelControl.ErrorBorder;
                    break;
                case GuardrailSeverity.Error:
                    _borderStrip.BackColor = ObteVio.Demo.V3.Panel.DemoPanelControl.ErrorBorder;
                    _severityBadge.Text = "ERROR";
                    _severityBadge.ForeColor = ObteVio.Demo.V3.Panel.DemoPanelControl.ErrorBorder;
                    break;
                case GuardrailSeverity.Warning:
                    _borderStrip.BackColor = ObteVio.Demo.V3.Panel.DemoPanelControl.WarningBorder;
                    _severityBadge.Text = "WARNING";
                    _severityBadge.ForeColor = ObteVio.Demo.V3.Panel.DemoPanelControl.WarningBorder;
                    break;
                case GuardrailSeverity.Info:
                    _borderStrip.BackColor = ObteVio.Demo.V3.Panel.DemoPanelControl.ConceptBorder;
                    _severityBadge.Text = "INFO";
                    _severityBadge.ForeColor = ObteVio.Demo.V3.Panel.DemoPanelControl.ConceptBorder;
                    break;
                default:
                    _borderStrip.BackColor = ObteVio.Demo.V3.Panel.DemoPanelControl.ActionBorder;
                    _severityBadge.Text = "PASS";
                    _severityBadge.ForeColor = ObteVio.Demo.V3.Panel.DemoPanelControl.ActionBorder;
                    break;
            }

            var detailLines = new List<string>();
            if (!string.IsNullOrEmpty(result.Description))
                detailLines.Add(result.Description);
            // The comparison line is added only when both the current and the limit values are
            // non-empty.
            if (!string.IsNullOrEmpty(result.CurrentValue) && !string.IsNullOrEmpty(result.LimitValue))
                detailLines.Add($"Current: {result.CurrentValue}  |  Limit: {result.LimitValue}");
            _bodyLabel.Text = string.Join("\n", detailLines);

            // The detail labels are hidden here. RecalculateLayout later shows each one only if
            // its text is non-empty and the card is expanded.
            _necLabel.Text = result.NecCitation ?? "";
            _necLabel.Visible = false;

            _quickFixLabel.Text = !string.IsNullOrEmpty(result.QuickFix) ? "→ " + result.QuickFix : "";
            _quickFixLabel.Visible = false;

            _sourceRefLabel.Text = !string.IsNullOrEmpty(result.SourceRef) ? "Source: " + result.SourceRef : "";
            _sourceRefLabel.Visible = false;

            // Pass and Info cards start collapsed, and Warning, Error and Critical cards start
            // expanded. The second check forces the expansion for Warning and above.
            _isCollapsed = result.Severity <= GuardrailSeverity.Info;

            if (result.Severity >= GuardrailSeverity.Warning)
                _isCollapsed = false;

            RecalculateLayout();
        }

        private void ToggleCollapse()
        {
            _isCollapsed = !_isCollapsed;
            RecalculateLayout();
            // PerformLayout on the parent re-docks the sibling cards so they move to fit this
            // card's new height.
            Parent?.PerformLayout();
        }

        private void RecalculateLayout()
        {
            // The width is the card width minus the 4-pixel strip and the content panel's 10-pixel
            // padding on each side, with a floor of 100. For example, a width of 300 gives 276.
            int contentWidth = Math.Max(this.Width - _borderStrip.Width - 20, 100);

            // The badge is right-aligned 10 pixels from the edge but never placed left of x 200.
            // For example, a client width of 300 and a badge width of 50 give x 240.
            _severityBadge.Location = new Point(Math.Max(_contentPanel.ClientSize.Width - _severityBadge.Width - 10, 200), 6);

            if (_isCollapsed)
            {
                // The collapsed height is the link's bottom plus 6 pixels of content padding plus
                // 4 pixels of card padding, with a floor of 52. A link ending at y 37 gives 47,
                // which is raised to 52.
                int collapsedHeight = 52;
                Height = Math.Max(
                    collapsedHeight,
                    _collapseLink.Bottom + _contentPanel.Padding.Bottom + this.Padding.Vertical);
                _bodyLabel.Visible = false;
                _necLabel.Visible = false;
                _quickFixLabel.Visible = false;
                _sourceRefLabel.Visible = false;
                _collapseLink.Text = "details";
            }
            else
            {
                _bodyLabel.Visible = true;
                // A maximum width with height 0 makes the auto-sized label wrap at contentWidth
                // and grow downward.
                _bodyLabel.MaximumSize = new Size(contentWidth, 0);
                _bodyLabel.AutoSize = true;
                // Before the handle exists, the height is measured directly with TextRenderer,
                // using word breaks at contentWidth.
                int bodyH = IsHandleCreated
                    ? _bodyLabel.PreferredHeight
                    : TextRenderer.MeasureText(_bodyLabel.Text, _bodyLabel.Font, new Size(contentWidth, int.MaxValue), TextFormatFlags.WordBreak).Height;
                // The floor of 16 keeps one line of space even when the body text is empty.
                bodyH = Math.Max(bodyH, 16);

                // Rows stack from the body bottom: 16 pixels each for the citation and the quick
                // fix, and 14 for the source. For example, a body height of 30 with all three rows
                // gives 76, 92, 108 and then 122.
                int y = 42 + bodyH + 4;
                if (!string.IsNullOrEmpty(_necLabel.Text))
                {
                    _necLabel.Location = new Point(10, y);
                    _necLabel.Visible = true;
                    y += 16;
                }
                if (!string.IsNullOrEmpty(_quickFixLabel.Text))
                {
                    _quickFixLabel.Location = new Point(10, y);
                    _quickFixLabel.Visible = true;
                    y += 16;
                }
                if (!string.IsNullOrEmpty(_sourceRefLabel.Text))
                {
                    _sourceRefLabel.Location = new Point(10, y);
                    _sourceRefLabel.Visible = true;
                    y += 14;
                }
                // The 8 is a bottom margin, so the example above ends with a Height of 130.
                Height = y + 8;
                _collapseLink.Text = "collapse";
            }
        }
    }
}
