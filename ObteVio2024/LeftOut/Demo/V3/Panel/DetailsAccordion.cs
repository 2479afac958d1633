/*
 * Stacks collapsible sections top-down in an auto-sized flow panel; each section has a clickable
 * header and a wrapped body that toggles open and shut. Width flows down: when the flow panel
 * resizes, every section is set to its width minus 2. Height flows up: a section changes its own
 * Height when toggled or resized, its SizeChanged event calls RecalculateHeight, and that sums all
 * section heights and resizes both the flow panel and the accordion.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ObteVio.Demo.V3.Panel
{
    /// <summary>
    /// Expandable sections for technical details (button actions, step routing).
    /// </summary>
    public class DetailsAccordion : UserControl
    {
        private FlowLayoutPanel _sectionsPanel;
        /// <summary>
        /// This list mirrors the sections held by _sectionsPanel so their heights can be summed;
        /// AddSection and ClearSections update both together.
        /// </summary>
        private List<AccordionSection> _sections = new List<AccordionSection>();

        public DetailsAccordion()
        {
            Dock = DockStyle.Top;
            AutoSize = true;
            BackColor = Color.White;

            _sectionsPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(0)
            };

            _sectionsPanel.Resize += (s, e) =>
            {
                foreach (Control c in _sectionsPanel.Controls)
                    c.Width = _sectionsPanel.ClientSize.Width - 2;
            };

            Controls.Add(_sectionsPanel);
        }

        public void AddSection(string title, string content)
        {
            var section = new AccordionSection(title, content);
            // The width is set before the section is added so the new section matches the existing
            // rows at once, without waiting for a flow-panel resize.
            section.Width = _sectionsPanel.ClientSize.Width - 2;
            section.SizeChanged += (s, e) => RecalculateHeight();
            _sections.Add(section);
            _sectionsPanel.Controls.Add(section);
            RecalculateHeight();
        }

        public void ClearSections()
        {
            _sectionsPanel.Controls.Clear();
            _sections.Clear();
            RecalculateHeight();
        }

        /// <summary>
        /// Worked example: three collapsed sections of 28 pixels give 84 + 4 = 88 for both the flow
        /// panel and the accordion. With no sections the height is 4.
        /// </summary>
        private void RecalculateHeight()
        {
            int totalHeight = 0;
            foreach (var section in _sections)
                totalHeight += section.Height;
            _sectionsPanel.Height = totalHeight + 4;
            Height = _sectionsPanel.Height;
        }

        /// <summary>Single expandable section header + hidden body.</summary>
        private class AccordionSection : UserControl
        {
            private Label _headerLabel;
            private Label _contentLabel;
            private bool _isExpanded;
            /// <summary>
            /// Also used as the body's y position, so an expanded body starts just below the header
            /// row.
            /// </summary>
            private const int CollapsedHeight = 28;

            public AccordionSection(string title, string content)
            {
                Dock = DockStyle.Top;
                Height = CollapsedHeight;
                BackColor = Color.White;
                Cursor = Cursors.Hand;

                _headerLabel = new Label
                {
                    Text = "> " + title,
                    Font = new Font("Segoe UI", 9),
                    ForeColor = DemoPanelControl.BrandBlue,
                    Location = new Point(12, 4),
                    AutoSize = true,
                    Cursor = Cursors.Hand
                };
                _headerLabel.Click += (s, e) => Toggle();
                Controls.Add(_headerLabel);

                _contentLabel = new Label
                {
                    Text = content,
                    Font = new Font("Segoe UI", 9),
                    ForeColor = DemoPanelControl.TextPrimary,
                    Location = new Point(20, CollapsedHeight),
                    AutoSize = false,
                    Visible = false,
                    Padding = new Padding(0, 0, 0, 8)
                };
                Controls.Add(_contentLabel);

                // Clicks on the header label and on the section itself both toggle, so the whole
                // row is clickable.
                Click += (s, e) => Toggle();

                // Recalculate when the section is resized (e.g. panel width
                // changes after construction).
                Resize += (s, e) => RecalcContent();
            }

            private void Toggle()
            {
                _isExpanded = !_isExpanded;
                _contentLabel.Visible = _isExpanded;
                // Substring(2) drops the two-character "> " or "v " marker and keeps the title, so
                // "> Routing" becomes "v Routing" and back.
                _headerLabel.Text = (_isExpanded ? "v " : "> ") + _headerLabel.Text.Substring(2);
                RecalcContent();
            }

            /// <summary>
            /// With AutoSize on, a MaximumSize of width w and height 0 makes the body wrap at w and
            /// grow downward. Example: at a width of 300, w = 268 and Height = 28 + preferred body
            /// height + 12; w never drops below 80. Until the handle exists, or while the section
            /// is collapsed, the height stays at 28.
            /// </summary>
            private void RecalcContent()
            {
                if (_isExpanded && _contentLabel != null && IsHandleCreated)
                {
                    int w = Math.Max(Width - 32, 80);
                    _contentLabel.MaximumSize = new Size(w, 0);
                    _contentLabel.AutoSize = true;
                    Height = CollapsedHeight + _contentLabel.PreferredHeight + 12;
                }
                else
                {
                    Height = CollapsedHeight;
                }
            }
        }
    }
}
