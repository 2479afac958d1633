/*
 * A reusable info card that shows a colored accent strip, a small header and wrapped body text,
 * and sizes its own height to fit that text. The body text setter, resizes and handle creation all
 * go through RecalculateHeight, which measures the body and sets Height. The collapse link flips a
 * shared collapsed flag, and the same method then shrinks the card to its header or restores the
 * full height. Static factory methods preset the accent color, header text and whether the card
 * may collapse for each kind of card.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObteVio.Demo.V3.Panel
{
    using Panel = System.Windows.Forms.Panel;

    /// <summary>
    /// A styled information card with a colored left border, header label, and body text.
    /// Supports collapsible behavior via click on the toggle link.
    /// </summary>
    public class ConceptCard : UserControl
    {
        private Panel _borderStrip;
        private Panel _contentPanel;
        private Label _headerLabel;
        private Label _bodyLabel;
        private LinkLabel _collapseLink;
        /// <summary>
        /// True while only the header row is shown; RecalculateHeight reads it to pick the 32-pixel
        /// height and to hide the body.
        /// </summary>
        private bool _isCollapsed;
        /// <summary>
        /// Last full height computed while expanded: header 28 + body + padding 16.
        /// </summary>
        private int _expandedHeight;

        /// <summary>Border accent color.</summary>
        public Color AccentColor
        {
            get => _borderStrip.BackColor;
            set => _borderStrip.BackColor = value;
        }

        /// <summary>Header text (e.g., "CONCEPT", "DO THIS", "WARNING").</summary>
        public string HeaderText
        {
            get => _headerLabel.Text;
            set => _headerLabel.Text = value;
        }

        /// <summary>Body text — wraps automatically.</summary>
        public string BodyText
        {
            get => _bodyLabel.Text;
            // Recalculates on every set so the card grows or shrinks with the text, even before a
            // window handle exists.
            set { _bodyLabel.Text = value; RecalculateHeight(); }
        }

        /// <summary>Whether this card starts collapsed.</summary>
        public bool StartCollapsed { get; set; }

        /// <summary>Whether this card supports collapse/expand toggle.</summary>
        public bool Collapsible { get; set; } = true;

        public ConceptCard()
        {
            InitializeLayout();
        }

        /// <summary>
        /// Builds the child controls once; the body label starts empty and gets its wrap width
        /// later in RecalculateHeight, because the card's width is unknown here.
        /// </summary>
        private void InitializeLayout()
        {
            Dock = DockStyle.Top;
            BackColor = Color.White;
            Padding = new Padding(0, 4, 0, 4);

            _borderStrip = new Panel
            {
                Dock = DockStyle.Left,
                Width = 4,
                BackColor = DemoPanelControl.ConceptBorder
            };
            Controls.Add(_borderStrip);

            _contentPanel = new Panel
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
                Location = new Point(12, 8)
            };
            _contentPanel.Controls.Add(_headerLabel);

            // Placed at the top-right corner by OnParentResized rather than here; the right anchor
            // keeps it there between resizes.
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
            // Clicking flips between collapsed and expanded; RecalculateHeight renames the link to
            // match and hides it when Collapsible is false.
            _collapseLink.LinkClicked += CollapseLink_Click;
            _contentPanel.Controls.Add(_collapseLink);

            _bodyLabel = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = DemoPanelControl.TextPrimary,
                Location = new Point(12, 28),
                AutoSize = false,
                MaximumSize = new Size(0, 0) // Set dynamically
            };
            _contentPanel.Controls.Add(_bodyLabel);

            Controls.Add(_contentPanel);

            // Every resize re-places the link and re-wraps the body, since a new width changes how
            // many lines the text needs.
            Resize += (s, e) => OnParentResized();
        }

        /// <summary>
        /// StartCollapsed and Collapsible are usually set in an object initializer after the
        /// constructor, so they are only acted on once the handle is created.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (StartCollapsed)
            {
                // ToggleCollapse flips the flag from its initial false, so the card starts
                // collapsed.
                ToggleCollapse();
            }
            RecalculateHeight();
        }

        /// <summary>
        /// Keeps the link 12 pixels from the right edge of the content panel: with a 300-pixel-wide
        /// panel and a 50-pixel link, it sits at x = 238, y = 8.
        /// </summary>
        private void OnParentResized()
        {
            if (_collapseLink != null && _contentPanel != null)
            {
                _collapseLink.Location = new Point(
                    _contentPanel.ClientSize.Width - _collapseLink.Width - 12, 8);
            }
            RecalculateHeight();
        }

        /// <summary>
        /// Central sizing step, shared by the text setter, resize, toggling and handle creation; it
        /// can run before all controls exist, hence the null guard.
        /// </summary>
        private void RecalculateHeight()
        {
            if (_bodyLabel == null) return;

            // Takes 4 for the accent strip and 24 for the content panel's left and right padding:
            // a 400-pixel card wraps text at 372 pixels, and any result under 100 becomes 100.
            int maxWidth = Math.Max(Width - 4 - 24, 100); // Strip + padding
            if (maxWidth < 100) maxWidth = 300; // Default when not yet laid out

            // A height of 0 in MaximumSize leaves the height unbounded, so with AutoSize on, the
            // label wraps at maxWidth and grows downward.
            _bodyLabel.MaximumSize = new Size(maxWidth, 0);
            _bodyLabel.AutoSize = true;

            int bodyHeight;
            if (_isCollapsed)
            {
                Height = 32; // Collapsed: just the header
            }
            else
            {
                // Once a handle exists the label's own PreferredHeight is used; before that, the
                // text is measured with word breaks at the same width.
                bodyHeight = IsHandleCreated
                    ? _bodyLabel.PreferredHeight
                    : TextRenderer.MeasureText(_bodyLabel.Text, _bodyLabel.Font,
                        new Size(maxWidth, int.MaxValue), TextFormatFlags.WordBreak).Height;

                // Enforces a 20-pixel floor so an empty body still leaves a visible row, which
                // makes the smallest expanded card 28 + 20 + 16 = 64 pixels.
                bodyHeight = Math.Max(bodyHeight, 20);
                // Example: a body measured at 40 pixels gives 28 + 40 + 16 = 84 pixels for the
                // card.
                _expandedHeight = 28 + bodyHeight + 16; // Header + body + padding
                Height = _expandedHeight;
            }

            // Runs in both branches so the body visibility and the link text always follow the
            // flag.
            _bodyLabel.Visible = !_isCollapsed;
            _collapseLink.Text = _isCollapsed ? "expand" : "collapse";
            _collapseLink.Visible = Collapsible;
        }

        private void CollapseLink_Click(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ToggleCollapse();
        }

        /// <summary>
        /// Changing Height alone does not move docked siblings, so the parent is asked to lay out
        /// again and the cards below shift up or down.
        /// </summary>
        private void ToggleCollapse()
        {
            _isCollapsed = !_isCollapsed;
            RecalculateHeight();
            Parent?.PerformLayout();
        }

        /// <summary>Creates a concept card for understanding moments.</summary>
        public static ConceptCard CreateConcept(string text)
        {
            return new ConceptCard
            {
                AccentColor = DemoPanelControl.ConceptBorder,
                HeaderText = "CONCEPT",
                BodyText = text
            };
        }

        /// <summary>Creates an action reminder card for do-this moments.</summary>
        public static ConceptCard CreateAction(string text)
        {
            // Action, warning and error cards turn Collapsible off, so their link is hidden once
            // RecalculateHeight runs.
            return new ConceptCard
            {
                AccentColor = DemoPanelControl.ActionBorder,
                HeaderText = "DO THIS",
                BodyText = text,
                Collapsible = false
            };
        }

        /// <summary>Creates a "in a real project" learning reinforcement card.</summary>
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

        /// <summary>Creates a warning card.</summary>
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

        /// <summary>Creates an error card.</summary>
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
    }
}
