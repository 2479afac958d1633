/*
 * Shows one guardrail result as a card with a coloured left strip and a content panel. The header,
 * severity badge and toggle link are always visible, while the body, citation, quick-fix and
 * source labels appear only when the card is expanded. SetResult fills every label from the
 * result, picks strip and badge colours by severity and chooses the starting collapse state.
 * RecalculateLayout then places the visible labels and sets the card height. The toggle link and
 * every resize rerun that layout, and until SetResult runs the labels stay empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ObteVio.Guardrails.Core;

namespace ObteVio.Guardrails.UI
{
    /// <summary>
    /// Rule card for a single guardrail result.
    /// 
    /// Collapsed by default for PASS/INFO.
    /// Expanded by default for ERROR/WARNING.
    /// Shows: severity color strip, rule title, body text,
    ///        NEC citation, quick-fix text and source reference.
    /// 
    /// Full-width, docks to parent with a colored left border
    /// for instant visual severity scanning.
    /// </summary>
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
        /// SetResult sets this flag and ToggleCollapse flips it. RecalculateLayout reads it to
        /// choose which labels show and how tall the card is.
        /// </summary>
        private bool _isCollapsed;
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

            // Starting height before any result arrives. RecalculateLayout replaces it, and when
            // collapsed it never goes below 52.
            Height = 52; // collapsed height

            // Left border strip (severity indicator)
            _borderStrip = new Panel
            {
                Dock = DockStyle.Left,
                Width = 4,
                BackColor = ObteVio.Demo.V3.Panel.DemoPanelControl.ActionBorder
            };
            Controls.Add(_borderStrip);

            // Content area
            _contentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(10, 6, 10, 6),
                BackColor = Color.FromArgb(252, 252, 252)
            };

            // Header
            _headerLabel = new Label
            {
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = ObteVio.Demo.V3.Panel.DemoPanelControl.TextPrimary,
                AutoSize = true,
                Location = new Point(10, 6)
            };
            _contentPanel.Controls.Add(_headerLabel);

            // Severity badge
            _severityBadge = new Label
            {
                Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
                AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                TextAlign = ContentAlignment.MiddleRight
            };
            _contentPanel.Controls.Add(_severityBadge);

            // Collapse/expand toggle
            _collapseLink = new LinkLabel
            {
                Text = "details",
                Font = new Font("Segoe UI", 7.5f),
                AutoSize = true,
                LinkColor = ObteVio.Demo.V3.Panel.DemoPanelControl.TextSecondary,
                ActiveLinkColor = ObteVio.Demo.V3.Panel.DemoPanelControl.BrandBlue,
                Location = new Point(10, 24)
            };
            // The link is the only caller of ToggleCollapse, so it is the only way to switch
            // between collapsed and expanded after SetResult.
            _collapseLink.LinkClicked += (s, e) => ToggleCollapse();
            _contentPanel.Controls.Add(_collapseLink);

            // Body (hidden until expanded)
            _bodyLabel = new Label
            {
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = ObteVio.Demo.V3.Panel.DemoPanelControl.TextPrimary,
                AutoSize = false,
                Location = new Point(10, 42),
                Visible = false
            };
            // The body starts with AutoSize off. The first expansion turns AutoSize on with a
            // width cap, so long text wraps inside the card.
            _contentPanel.Controls.Add(_bodyLabel);

            // NEC citation (italic, only when expanded)
            _necLabel = new Label
            {
                Font = new Font("Segoe UI", 8f, FontStyle.Italic),
                ForeColor = ObteVio.Demo.V3.Panel.DemoPanelControl.BrandBlue,
                AutoSize = true,
                Visible = false
            };
            _contentPanel.Controls.Add(_necLabel);

            // Quick fix (only when present)
            _quickFixLabel = new Label
            {
                Font = new Font("Segoe UI", 8f),
                ForeColor = ObteVio.Demo.V3.Panel.DemoPanelControl.ActionBorder,
                AutoSize = true,
                Visible = false
            };
            _contentPanel.Controls.Add(_quickFixLabel);

            // Source reference (data quality attribution)
            _sourceRefLabel = new Label
            {
                Font = new Font("Segoe UI", 7.5f),
                ForeColor = ObteVio.Demo.V3.Panel.DemoPanelControl.TextSecondary,
                AutoSize = true,
                Visible = false
            };
            _contentPanel.Controls.Add(_sourceRefLabel);

            Controls.Add(_contentPanel);

            // Recalculate layout on resize
            Resize += (s, e) => RecalculateLayout();
        }

        public void SetResult(GuardrailResult result)
        {
            Result = result;
            // A null result is stored, but every label and colour keeps whatever an earlier result
            // set.
            if (result == null) return;

            // Header
            _headerLabel.Text = result.RuleTitle ?? result.RuleId;

            // Severity configuration
            switch (result.Severity)
            {
                // Critical and Error share the ErrorBorder colour and differ only in badge text.
                // Warning uses WarningBorder and Info uses ConceptBorder.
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
                // Any severity outside the four named cases, Pass included, is drawn as PASS with
                // the ActionBorder colour.
                default:
                    _borderStrip.BackColor = ObteVio.Demo.V3.Panel.DemoPanelControl.ActionBorder;
                    _severityBadge.Text = "PASS";
                    _severityBadge.ForeColor = ObteVio.Demo.V3.Panel.DemoPanelControl.ActionBorder;
                    break;
            }

            // Body text
            var bodyParts = new List<string>();
            // The description and the current/limit pair go on separate lines. The pair is added
            // only when both values are non-empty, so a current value without a limit is dropped.
            if (!string.IsNullOrEmpty(result.Description))
                bodyParts.Add(result.Description);
            if (!string.IsNullOrEmpty(result.CurrentValue) && !string.IsNullOrEmpty(result.LimitValue))
                bodyParts.Add($"Current: {result.CurrentValue}  |  Limit: {result.LimitValue}");

            _bodyLabel.Text = string.Join("\n", bodyParts);
            // A missing citation, quick fix or source leaves empty text. RecalculateLayout shows
            // these labels only when their text is non-empty, so an empty one takes no vertical
            // space. All three are hidden here, and the layout pass decides their visibility.
            _necLabel.Text = result.NecCitation ?? "";
            _necLabel.Visible = false;
            _quickFixLabel.Text = !string.IsNullOrEmpty(result.QuickFix) ? "→ " + result.QuickFix : "";
            _quickFixLabel.Visible = false;
            _sourceRefLabel.Text = !string.IsNullOrEmpty(result.SourceRef) ? "Source: " + result.SourceRef : "";
            _sourceRefLabel.Visible = false;

            // Default collapse state based on severity
            _isCollapsed = result.Severity <= GuardrailSeverity.Info;
            // Info and anything ordered below it start collapsed. Warning and anything above it
            // start expanded, and this check wins if both conditions hold.
            if (result.Severity >= GuardrailSeverity.Warning) _isCollapsed = false;

            // Layout runs at once, so the height matches the new content without waiting for a
            // resize.
            RecalculateLayout();
        }

        private void ToggleCollapse()
        {
            _isCollapsed = !_isCollapsed;
            RecalculateLayout();
            // The parent relayout lets sibling cards docked above or below move to follow this
            // card's new height.
            Parent?.PerformLayout();
        }

        private void RecalculateLayout()
        {
            // The card width minus the 4-pixel strip and 20 pixels of horizontal content padding,
            // with a floor of 100. A 300-pixel card gives 276, and an 80-pixel card gives 100. The
            // badge sits 10 pixels from the panel's right edge but never left of x 200, so a
            // 400-wide panel with a 50-wide badge puts it at 340.
            int contentWidth = Math.Max(Width - 4 - 20, 100); // subtract border + padding

            // Position badge at right
            _severityBadge.Location = new Point(
                Math.Max(_contentPanel.ClientSize.Width - _severityBadge.Width - 10, 200), 
                6);

            // When collapsed, the height is the link's bottom plus the content panel's bottom
            // padding and the card's vertical padding, with 52 as the minimum.
            if (_isCollapsed)
            {
                Height = Math.Max(52, _collapseLink.Bottom + _contentPanel.Padding.Bottom + Padding.Vertical);
                _bodyLabel.Visible = false;
                _necLabel.Visible = false;
                _quickFixLabel.Visible = false;
                _sourceRefLabel.Visible = false;
                _collapseLink.Text = "details";
            }
            else
            {
                _bodyLabel.Visible = true;
                // A zero maximum height caps only the width, so AutoSize wraps the text and grows
                // the label downward.
                _bodyLabel.MaximumSize = new Size(contentWidth, 0);
                _bodyLabel.AutoSize = true;

                int bodyHeight;
                // PreferredHeight is used once the window handle exists. Before that, the text is
                // measured with word breaking at the same width, so a layout run during setup
                // still gets a usable height.
                if (IsHandleCreated)
                    bodyHeight = _bodyLabel.PreferredHeight;
                else
                {
                    var size = TextRenderer.MeasureText(_bodyLabel.Text, _bodyLabel.Font, 
                        new Size(contentWidth, int.MaxValue), TextFormatFlags.WordBreak);
                    bodyHeight = size.Height;
                }
                // The body gets at least 16 pixels, so an empty body still leaves a gap before the
                // optional labels.
                bodyHeight = Math.Max(bodyHeight, 16);

                // The optional labels start below the body, which begins at y 42, plus a 4-pixel
                // gap. With a 32-pixel body, the first one sits at 78.
                int optionalY = 42 + bodyHeight + 4;

                // Each optional label that is shown pushes the next one down, by 16 pixels after
                // the citation or quick fix and 14 after the source.
                if (!string.IsNullOrEmpty(_necLabel.Text))
                {
                    _necLabel.Location = new Point(10, optionalY);
                    _necLabel.Visible = true;
                    optionalY += 16;
                }

                if (!string.IsNullOrEmpty(_quickFixLabel.Text))
                {
                    _quickFixLabel.Location = new Point(10, optionalY);
                    _quickFixLabel.Visible = true;
                    optionalY += 16;
                }

                if (!string.IsNullOrEmpty(_sourceRefLabel.Text))
                {
                    _sourceRefLabel.Location = new Point(10, optionalY);
                    _sourceRefLabel.Visible = true;
                    optionalY += 14;
                }

                // The final height adds 8 pixels below the last line. With a 16-pixel body and all
                // three labels, optionalY runs 62, 78, 94, 108, giving a height of 116.
                Height = optionalY + 8;
                _collapseLink.Text = "collapse";
            }
        }
    }
}
