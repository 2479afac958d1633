/*
 * Lists a track's modules as clickable rows grouped under section headings, with a title above and
 * a bottom bar holding the total time, a Resume button and Change Track and Reset Progress links.
 * Populate stores the module list and state and rebuilds every row from scratch, so it must run
 * again after the state changes for icons and locks to update. The view changes no progress
 * itself. It raises ModuleSelected with a module id, ResetClicked after the user confirms, or
 * ChangeTrackClicked, and leaves the work to the listeners.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ObteVio.Demo.V3.Modules;

namespace ObteVio.Demo.V3.Panel
{
    /// <summary>
    /// Replaces the tile area with a clickable module list organized by section.
    /// Shows completion status and allows jumping to any unlocked module.
    /// </summary>
    public class ModuleHubView : UserControl
    {
        private Label m_trackTitleLabel;
        private System.Windows.Forms.Panel m_scrollPanel;
        private Label m_timeEstimateLabel;
        private Button m_resumeButton;

        /// <summary>
        /// Saved by Populate. The Resume handler reads the current module id from m_state at click
        /// time, so it sees the state as it is then rather than as it was when the rows were built.
        /// </summary>
        private List<IDemoModule> m_modules;
        private DemoStateV3 m_state;

        /// <summary>
        /// Carries the id of the chosen module and is raised by a click on an enabled row or by
        /// Resume.
        /// </summary>
        public event EventHandler<string> ModuleSelected;
        public event EventHandler ResetClicked;
        public event EventHandler ChangeTrackClicked;

        public ModuleHubView()
        {
            InitializeLayout();
        }

        private void InitializeLayout()
        {
            Dock = DockStyle.Fill;
            BackColor = DemoPanelControl.BackgroundWhite;

            m_trackTitleLabel = new Label
            {
                Text = "Rooftop Walkthrough",
                Font = new Font("Segoe UI", 14f, FontStyle.Bold),
                ForeColor = DemoPanelControl.TextPrimary,
                Dock = DockStyle.Top,
                Height = 36,
                Padding = new Padding(12, 6, 0, 0)
            };

            // Rows are placed at absolute coordinates, so scrolling depends on the
            // AutoScrollMinSize that Populate sets rather than on docking.
            m_scrollPanel = new System.Windows.Forms.Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(4, 4, 4, 4)
            };

            // Bottom bar: time estimate + resume
            System.Windows.Forms.Panel bottomPanel = new System.Windows.Forms.Panel
            {
                Dock = DockStyle.Bottom,
                Height = 64,
                BackColor = DemoPanelControl.SubtleGray,
                Padding = new Padding(12, 6, 12, 6)
            };

            m_timeEstimateLabel = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = DemoPanelControl.TextSecondary,
                Location = new Point(12, 6),
                AutoSize = true
            };
            bottomPanel.Controls.Add(m_timeEstimateLabel);

            // Starts hidden. Populate shows it only when the state names a current module, and
            // RepositionBottomControls sets its position.
            m_resumeButton = new Button
            {
                Text = "Resume",
                FlatStyle = FlatStyle.Flat,
                BackColor = DemoPanelControl.BrandBlue,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Size = new Size(90, 28),
                Visible = false
            };
            m_resumeButton.FlatAppearance.BorderSize = 0;
            m_resumeButton.Click += (s, e) =>
            {
                // Raises the same ModuleSelected event as a row click, so listeners treat resuming
                // like choosing the module last recorded as current.
                if (m_state?.CurrentModuleId != null)
                    ModuleSelected?.Invoke(this, m_state.CurrentModuleId);
            };
            bottomPanel.Controls.Add(m_resumeButton);

            // Track switcher link
            LinkLabel trackSwitchLink = new LinkLabel
            {
                Text = "Change Track",
                Font = new Font("Segoe UI", 8.5f),
                LinkColor = DemoPanelControl.BrandBlue,
                ActiveLinkColor = DemoPanelControl.BrandBlueHover,
                AutoSize = true,
                Location = new Point(12, 34)
            };
            trackSwitchLink.LinkClicked += (s, e) =>
                ChangeTrackClicked?.Invoke(this, EventArgs.Empty);
            bottomPanel.Controls.Add(trackSwitchLink);

            // Reset link
            LinkLabel resetLink = new LinkLabel
            {
                Text = "Reset Progress",
                Font = new Font("Segoe UI", 8.5f),
                LinkColor = DemoPanelControl.TextSecondary,
                ActiveLinkColor = DemoPanelControl.ErrorBorder,
                AutoSize = true,
                Location = new Point(120, 34)
            };
            resetLink.LinkClicked += (s, e) =>
            {
                // Only a Yes answer raises ResetClicked. No closes the dialog with no effect, and
                // clearing progress is left to the listener.
                if (MessageBox.Show(
                    "Reset all demo progress? This clears completion status for every module.",
                    "Reset Demo", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    ResetClicked?.Invoke(this, EventArgs.Empty);
                }
            };
            bottomPanel.Controls.Add(resetLink);

            // The Fill control must be added first. Docking is resolved from the last-added
            // control backwards, so the title takes the top, the bottom bar takes the bottom, and
            // the scroll panel fills what is left.
            Controls.Add(m_scrollPanel);
            Controls.Add(bottomPanel);
            Controls.Add(m_trackTitleLabel);

            // Reposition the resume button whenever the hub is resized.
            Resize += (s, e) => RepositionBottomControls(bottomPanel);
        }

        /// <summary>
        /// Keeps the Resume button 12 pixels from the bottom bar's right edge. Example: a bar 360
        /// pixels wide puts the 90-pixel button at x = 360 - 90 - 12 = 258.
        /// </summary>
        private void RepositionBottomControls(System.Windows.Forms.Panel bottomPanel)
        {
            if (m_resumeButton != null && bottomPanel != null)
            {
                m_resumeButton.Location = new Point(
                    bottomPanel.ClientSize.Width - m_resumeButton.Width - 12,
                    6
                );
            }
        }

        public void Populate(List<IDemoModule> modules, DemoStateV3 state, string trackDisplayName)
        {
            m_modules = modules;
            m_state = state;
            m_trackTitleLabel.Text = trackDisplayName;

            // Layout is suspended while the old rows are removed and the new ones added, then runs
            // once at the end.
            m_scrollPanel.SuspendLayout();
            m_scrollPanel.Controls.Clear();

            // Running top edge for the next control. Each heading adds 26, and each row adds its
            // 52-pixel height plus a 2-pixel gap.
            int y = 4;
            string lastSection = null;
            int index = 0;

            foreach (IDemoModule module in modules)
            {
                // Section header
                if (module.SectionName != lastSection)
                {
                    lastSection = module.SectionName;
                    Label sectionHeader = new Label
                    {
                        Text = lastSection.ToUpperInvariant(),
                        Font = new Font("Segoe UI", 8f, FontStyle.Bold),
                        ForeColor = DemoPanelControl.TextSecondary,
                        Location = new Point(8, y + 6),
                        AutoSize = true
                    };
                    m_scrollPanel.Controls.Add(sectionHeader);
                    y += 26;
                }

                // Module row
                System.Windows.Forms.Panel row = CreateModuleRow(module, index, state, y);
                // Example: two modules in one section, then one in another. The first heading
                // moves y from 4 to 30, and the rows sit at 30 and 84. The second heading moves y
                // from 138 to 164, and the last row ends at 218.
                m_scrollPanel.Controls.Add(row);
                y += row.Height + 2;
                index++;
            }

            // Continuing the example, a scroll height of 226 lets the last row scroll fully into
            // view.
            m_scrollPanel.AutoScrollMinSize = new Size(0, y + 8);
            m_scrollPanel.ResumeLayout(true);

            // Update time estimate
            int totalMinutes = 0;
            // Sums every module in the list, completed ones included, so this is the length of the
            // whole track rather than the time remaining.
            foreach (IDemoModule m in modules) totalMinutes += m.EstimatedMinutes;
            m_timeEstimateLabel.Text = $"~{totalMinutes} minutes total";

            // Show resume if there's a recent module
            m_resumeButton.Visible = !string.IsNullOrEmpty(state.CurrentModuleId);
            // The bottom bar is a local of InitializeLayout, so it is reached here through the
            // button's parent. This places the button even before any resize has happened.
            if (m_resumeButton.Parent is System.Windows.Forms.Panel bottomP)
                RepositionBottomControls(bottomP);
        }

        /// <summary>
        /// Builds one 52-pixel row at the given top edge. Index gives the 1-based number shown
        /// before the title, and the numbering continues across sections.
        /// </summary>
        private System.Windows.Forms.Panel CreateModuleRow(IDemoModule module, int index, DemoStateV3 state, int y)
        {
            bool isCompleted = state.IsModuleCompleted(module.ModuleId);
            bool isCurrent = module.ModuleId == state.CurrentModuleId;

            bool isEnabled = true;
            if (module.HardPrerequisiteIds != null && module.HardPrerequisiteIds.Count > 0)
            {
                // A module is locked until every one of its hard prerequisites is completed. A
                // null or empty prerequisite list leaves it open.
                isEnabled = System.Linq.Enumerable.All(module.HardPrerequisiteIds, id => state.IsModuleCompleted(id));
            }

            // Rows are 16 pixels narrower than the scroll area but never under 200 pixels, so a
            // panel that has not been sized yet still gets usable rows.
            int rowWidth = Math.Max(m_scrollPanel.ClientSize.Width - 16, 200);

            System.Windows.Forms.Panel row = new System.Windows.Forms.Panel
            {
                Location = new Point(0, y),
                Size = new Size(rowWidth, 52),
                BackColor = isCurrent ? Color.FromArgb(235, 245, 255) : Color.White,
                Cursor = isEnabled ? Cursors.Hand : Cursors.Default,
                Padding = new Padding(6)
            };

            // Status icon
            string statusIcon;
            Color statusColor;
            // The icon is chosen in order: completed first, then current, then locked. A completed
            // or current module therefore shows its check or arrow even when its prerequisites are
            // not all completed.
            if (isCompleted) { statusIcon = "✓"; statusColor = DemoPanelControl.ActionBorder; }
            else if (isCurrent) { statusIcon = "▶"; statusColor = DemoPanelControl.BrandBlue; }
            else if (!isEnabled) { statusIcon = "🔒"; statusColor = DemoPanelControl.TextSecondary; }
            else { statusIcon = "○"; statusColor = DemoPanelControl.TextSecondary; }

            Label iconLabel = new Label
            {
                Text = statusIcon,
                Font = new Font("Segoe UI", 11f),
                ForeColor = statusColor,
                Location = new Point(6, 10),
                Size = new Size(28, 28),
                TextAlign = ContentAlignment.MiddleCenter
            };
            row.Controls.Add(iconLabel);

            // Title
            Color titleColor = isEnabled ? DemoPanelControl.TextPrimary : DemoPanelControl.TextSecondary;
            Label titleLabel = new Label
            {
                Text = $"{index + 1}. {module.Title}",
                Font = new Font("Segoe UI", 10f, isCurrent ? FontStyle.Bold : FontStyle.Regular),
                ForeColor = titleColor,
                Location = new Point(38, 4),
                AutoSize = true
            };
            row.Controls.Add(titleLabel);

            // Summary
            Label summaryLabel = new Label
            {
                Text = module.ConceptSummary,
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = DemoPanelControl.TextSecondary,
                Location = new Point(38, 26),
                Size = new Size(rowWidth - 80, 18)
            };
            row.Controls.Add(summaryLabel);

            // Time
            Label timeLabel = new Label
            {
                Text = $"{module.EstimatedMinutes}m",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = DemoPanelControl.TextSecondary,
                Size = new Size(30, 20),
                TextAlign = ContentAlignment.MiddleRight,
                Location = new Point(rowWidth - 38, 14)
            };
            row.Controls.Add(timeLabel);

            // Locked rows get no click or hover handlers, so they can never raise ModuleSelected.
            if (isEnabled)
            {
                // Click handler - attach to row and all child controls
                string moduleId = module.ModuleId;
                EventHandler clickHandler = (s, e) =>
                    ModuleSelected?.Invoke(this, moduleId);

                row.Click += clickHandler;
                // WinForms does not pass a child label's click up to the row, so each child gets
                // the same handler to make the whole row clickable.
                foreach (Control child in row.Controls)
                    child.Click += clickHandler;

                // Hover effect
                row.MouseEnter += (s, e) => { if (!isCurrent) row.BackColor = Color.FromArgb(248, 252, 255); };
                row.MouseLeave += (s, e) => { if (!isCurrent) row.BackColor = Color.White; };
            }

            // Re-layout time label position on resize
            row.Resize += (s, e) =>
            {
                // Keeps the time label 38 pixels from the right edge and the summary 80 pixels
                // narrower than the row, the same offsets used when the row was built.
                timeLabel.Location = new Point(row.Width - 38, 14);
                summaryLabel.Width = row.Width - 80;
            };

            return row;
        }
    }
}
