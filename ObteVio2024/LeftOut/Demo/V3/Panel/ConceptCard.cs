/*
 * Builds a colored-border information card with a small header, a wrapping body and an optional
 * collapse/expand link. Factory methods preset the accent color and header for five kinds of card.
 * RecalculateHeight computes the card height from the body text and the collapsed flag, and runs
 * on body text changes, resizes, handle creation and each toggle. Collapsing shrinks the card to a
 * fixed 32px strip and hides the body, and each toggle asks the parent to lay out again so that
 * stacked cards move. StartCollapsed is applied once, when the window handle is created, not when
 * the property is set.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObteVio.Demo.V3.Panel
{
    /// <summary>
    /// A card with colored left border.
    /// Types: Concept, Action, RealWorld, Warning and Error.
    /// Only Concept cards can collapse to a single line.
    /// </summary>
    public class ConceptCard : UserControl
    {
        private System.Windows.Forms.Panel _borderStrip;
        private System.Windows.Forms.Panel _contentPanel;
        private Label _headerLabel;
        private Label _bodyLabel;
        private LinkLabel _collapseLink;
        /// <summary>
        /// Current collapsed state, flipped only by ToggleCollapse.
        /// </summary>
        private bool _isCollapsed;
        /// <summary>
        /// Height from the most recent expanded recalculation.
        /// </summary>
        private int _expandedHeight;

        public Color AccentColor
        {
            get => _borderStrip.BackColor;
            set => _borderStrip.BackColor = value;
        }

        public string HeaderText
        {
            get => _headerLabel.Text;
            set => _headerLabel.Text = value;
        }

        /// <summary>
        /// Setting the body recalculates the height; header and accent changes do not, since they
        /// leave it unchanged.
        /// </summary>
        public string BodyText
        {
            get => _bodyLabel.Text;
            set { _bodyLabel.Text = value; RecalculateHeight(); }
        }

        /// <summary>
        /// Read only in OnHandleCreated, so setting it has an effect only before the card gets its
        /// window handle.
        /// </summary>
        public bool StartCollapsed { get; set; }
        /// <summary>
        /// Defaults to true. CreateConcept is the only factory that keeps it; the other four set it
        /// to false.
        /// </summary>
        public bool Collapsible { get; set; } = true;

        /// <summary>
        /// Creates a Concept card (educational).
        /// </summary>
        public static ConceptCard CreateConcept(string text)
        {
            return new ConceptCard
            {
                AccentColor = DemoPanelControl.ConceptBorder,
                HeaderText = "CONCEPT",
                BodyText = text
            };
        }

        /// <summary>
        /// Creates an Action card (user must do something).
        /// </summary>
        public static ConceptCard CreateAction(string text)
        {
            // BodyText is assigned before Collapsible here, so its recalculation still shows the
            // link; the link's visibility catches up at the next recalculation, on handle creation
            // or resize.
            return new ConceptCard
            {
                AccentColor = DemoPanelControl.ActionBorder,
                HeaderText = "DO THIS",
                BodyText = text,
                Collapsible = false
            };
        }

        /// <summary>
        /// Creates a Real-World card (field context).
        /// </summary>
        public static ConceptCard CreateRealWorld(string text)
        {
            return new ConceptCard
            {
                AccentColor = DemoPanelControl.RealWorldBorder,
                HeaderText = "IN A REAL PROJECT",
                BodyText = text,
                StartCollapsed = false,
                Collapsible = false
            };
        }

        /// <summary>
        /// Creates a Warning card (caution).
        /// </summary>
        public static ConceptCard CreateWarning(string text)
        {
            return new ConceptCard
            {
                AccentColor = DemoPanelControl.WarningBorder,
                HeaderText = "WARNING",
                BodyText = text,
                Collapsible = false
            };
        }

        /// <summary>
        /// Creates an Error card (something failed).
        /// </summary>
        public static ConceptCard CreateError(string text)
        {
            return new ConceptCard
            {
                AccentColor = DemoPanelControl.ErrorBorder,
                HeaderText = "ERROR",
                BodyText = text,
                Collapsible = false
            };
        }

        public ConceptCard()
        {
            InitializeLayout();
        }

        private void InitializeLayout()
        {
            Dock = DockStyle.Top;
            BackColor = Color.White;
            Padding = new Padding(0, 4, 0, 4);

            // Left border strip (4px wide, full height)
            _borderStrip = new System.Windows.Forms.Panel
            {
                Dock = DockStyle.Left,
                Width = 4,
                BackColor = DemoPanelControl.ConceptBorder
            };
            Controls.Add(_borderStrip);

            // Content area (fills remaining space, 12px left padding)
            _contentPanel = new System.Windows.Forms.Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(12, 8, 12, 8),
                BackColor = Color.FromArgb(252, 252, 252)
            };

            _headerLabel = new Label
            {
                Text = "CONCEPT",
                Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                ForeColor = DemoPanelControl.TextSecondary,
                AutoSize = true,
                Location = new System.Drawing.Point(12, 8)
            };
            _contentPanel.Controls.Add(_headerLabel);

            _collapseLink = new LinkLabel
            {
                Text = "collapse",
                Font = new Font("Segoe UI", 7.5f),
                AutoSize = true,
                LinkColor = DemoPanelControl.TextSecondary,
                ActiveLinkColor = DemoPanelControl.BrandBlue,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Visible = true
            };
            _collapseLink.LinkClicked += CollapseLink_Click;
            _contentPanel.Controls.Add(_collapseLink);

            // A MaximumSize of (0, 0) sets no limit until RecalculateHeight assigns the wrap
            // width.
            _bodyLabel = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = DemoPanelControl.TextPrimary,
                Location = new System.Drawing.Point(12, 28),
                AutoSize = false,
                MaximumSize = new Size(0, 0)
            };
            _contentPanel.Controls.Add(_bodyLabel);

            Controls.Add(_contentPanel);

            // On each resize the link moves back to the right edge and the height is recomputed
            // for the new wrap width.
            Resize += (s, e) => OnParentResized();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Apply collapse state before first paint
            if (StartCollapsed) ToggleCollapse();
            // When StartCollapsed is set, ToggleCollapse has already recalculated. This call
            // covers the expanded case, now that PreferredHeight can be read from the created
            // handle.
            RecalculateHeight();
        }

        private void OnParentResized()
        {
            if (_collapseLink != null && _contentPanel != null)
            {
                // Keeps the link 12px from the content panel's right edge on the header row: a
                // 376px panel and a 50px link give x = 314.
                _collapseLink.Location = new Point(
                    _contentPanel.ClientSize.Width - _collapseLink.Width - 12, 8);
            }
            RecalculateHeight();
        }

        private void RecalculateHeight()
        {
            if (_bodyLabel == null) return;

            // A 300px-wide card gives a 272px text column, and anything narrower than 128px is
            // floored at 100.
            int contentWidth = Math.Max(Width - 4 - 24, 100); // border + padding
            if (contentWidth < 100) contentWidth = 300;

            _bodyLabel.MaximumSize = new Size(contentWidth, 0);
            _bodyLabel.AutoSize = true;

            // A collapsed card keeps a fixed 32px, room for the header row only.
            if (_isCollapsed)
            {
                Height = 32;
            }
            else
            {
                // Use the label's preferred height when available (handle created),
                // otherwise fall back to TextRenderer measurement.
                int bodyHeight;
                if (IsHandleCreated)
                {
                    bodyHeight = _bodyLabel.PreferredHeight;
                }
                else
                {
                    var size = TextRenderer.MeasureText(_bodyLabel.Text, _bodyLabel.Font,
                        new Size(contentWidth, int.MaxValue), TextFormatFlags.WordBreak);
                    bodyHeight = size.Height;
                }
                bodyHeight = Math.Max(bodyHeight, 20); // minimum

                // Expanded height is the 28px header offset, the body and 16px below it: a 38px
                // body gives 82, and an empty body is floored to 20 and gives 64.
                _expandedHeight = 28 + bodyHeight + 16; // header + body + bottom padding
                Height = _expandedHeight;
            }

            // The body is hidden while collapsed, the link caption names what the next click will
            // do, and the link shows only on collapsible cards.
            _bodyLabel.Visible = !_isCollapsed;
            _collapseLink.Text = _isCollapsed ? "expand" : "collapse";
            _collapseLink.Visible = Collapsible;
        }

        private void CollapseLink_Click(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ToggleCollapse();
        }

        private void ToggleCollapse()
        {
            _isCollapsed = !_isCollapsed;
            RecalculateHeight();
            // Asking the parent to lay out makes docked sibling cards shift after the height
            // change; with no parent this step is skipped.
            Parent?.PerformLayout();
        }
    }
}
