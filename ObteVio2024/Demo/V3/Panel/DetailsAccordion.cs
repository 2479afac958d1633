/*
 * Shows a stack of titled sections, each of which expands on click to reveal its text, and keeps
 * its own height equal to the sections' combined height. A top-down FlowLayoutPanel holds the
 * sections, and AddSection and ClearSections change its contents and then resize the whole
 * control. A section that toggles resizes itself, and its SizeChanged event feeds back into
 * RecalculateHeight, so the outer height follows every expand or collapse. A panel resize pushes a
 * new width into each section, and each expanded section then rewraps its text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ObteVio.Demo.V3.Panel
{
    /// <summary>
    /// Collapsible accordion showing raw supporting data for the current command(s).
    /// Each section has a clickable header that expands or collapses its content text.
    /// </summary>
    public class DetailsAccordion : UserControl
    {
        private FlowLayoutPanel m_sectionsPanel;
        /// <summary>
        /// Kept alongside the panel's Controls collection. RecalculateHeight sums heights from this
        /// list, so the list and the panel must always be filled and cleared together.
        /// </summary>
        private List<AccordionSection> m_sections = new List<AccordionSection>();

        public DetailsAccordion()
        {
            Dock = DockStyle.Top;
            AutoSize = true;
            BackColor = Color.White;

            m_sectionsPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(0)
            };
            // Keeps every section 2 pixels narrower than the panel's client area. A width change
            // makes an expanded section rewrap its text through its own Resize handler.
            m_sectionsPanel.Resize += (s, e) =>
            {
                foreach (Control c in m_sectionsPanel.Controls)
                    c.Width = m_sectionsPanel.ClientSize.Width - 2;
            };
            Controls.Add(m_sectionsPanel);
        }

        public void AddSection(string title, string content)
        {
            AccordionSection section = new AccordionSection(title, content);
            // Sized before it joins the panel so it matches the sections already shown, because
            // the panel's Resize handler only runs on later resizes.
            section.Width = m_sectionsPanel.ClientSize.Width - 2;
            // An expand or collapse changes the section's height, and this handler makes the
            // accordion grow or shrink with it.
            section.SizeChanged += (s, e) => RecalculateHeight();
            m_sections.Add(section);
            m_sectionsPanel.Controls.Add(section);
            RecalculateHeight();
        }

        /// <summary>
        /// Clears all sections.
        /// </summary>
        public void ClearSections()
        {
            m_sectionsPanel.Controls.Clear();
            m_sections.Clear();
            RecalculateHeight();
        }

        /// <summary>
        /// Sizes the accordion to the combined height of its sections.
        /// </summary>
        private void RecalculateHeight()
        {
            int totalHeight = 0;
            foreach (AccordionSection section in m_sections)
                totalHeight += section.Height;

            // The 4 extra pixels leave a margin under the last section, so with no sections the
            // panel is 4 pixels tall. Example: three collapsed sections of 28 give 84 + 4 = 88.
            m_sectionsPanel.Height = totalHeight + 4;
            Height = m_sectionsPanel.Height;
        }

        /// <summary>
        /// A single collapsible section: a toggle header and a content label shown when expanded.
        /// </summary>
        private class AccordionSection : UserControl
        {
            private Label m_headerLabel;
            private Label m_contentLabel;
            private bool m_isExpanded;
            /// <summary>
            /// Height of the header band. It is also the content label's top edge and the section's
            /// height whenever it is collapsed.
            /// </summary>
            private const int CollapsedHeight = 28;

            public AccordionSection(string title, string content)
            {
                Dock = DockStyle.Top;
                Height = CollapsedHeight;
                BackColor = Color.White;
                Cursor = Cursors.Hand;

                m_headerLabel = new Label
                {
                    Text = "> " + title,
                    Font = new Font("Segoe UI", 9f),
                    ForeColor = DemoPanelControl.BrandBlue,
                    Location = new Point(12, 4),
                    AutoSize = true,
                    Cursor = Cursors.Hand
                };
                // The header label covers part of the section and takes its own clicks, so it
                // needs its own handler. Clicks on the rest of the section reach the section's
                // Click handler.
                m_headerLabel.Click += (s, e) => Toggle();
                Controls.Add(m_headerLabel);

                m_contentLabel = new Label
                {
                    Text = content,
                    Font = new Font("Segoe UI", 9f),
                    ForeColor = DemoPanelControl.TextPrimary,
                    Location = new Point(20, CollapsedHeight),
                    AutoSize = false,
                    Visible = false,
                    Padding = new Padding(0, 0, 0, 8)
                };
                Controls.Add(m_contentLabel);

                Click += (s, e) => Toggle();
                Resize += (s, e) => RecalcContent();
            }

            private void Toggle()
            {
                m_isExpanded = !m_isExpanded;
                m_contentLabel.Visible = m_isExpanded;
                // Replaces the two-character "> " or "v " marker and keeps the rest of the header
                // text, so repeated toggles never alter the title itself.
                m_headerLabel.Text = (m_isExpanded ? "v " : "> ") + m_headerLabel.Text.Substring(2);
                RecalcContent();
            }

            private void RecalcContent()
            {
                // Only an expanded section that already has a window handle is measured. In every
                // other case, including before the handle exists, the section falls back to its
                // collapsed height.
                if (m_isExpanded && m_contentLabel != null && IsHandleCreated)
                {
                    // Example: a 300-wide section wraps its text at 268 pixels, and any section
                    // narrower than 112 still wraps at 80.
                    int contentWidth = Math.Max(Width - 32, 80);
                    // A zero height in MaximumSize leaves the height unbounded, so with AutoSize
                    // the label wraps at this width and grows downward.
                    m_contentLabel.MaximumSize = new Size(contentWidth, 0);
                    m_contentLabel.AutoSize = true;
                    // Example: content needing 40 pixels gives 28 + 40 + 12 = 80. The new height
                    // raises SizeChanged, which resizes the accordion.
                    Height = CollapsedHeight + m_contentLabel.PreferredHeight + 12;
                    return;
                }
                Height = CollapsedHeight;
            }
        }
    }
}
