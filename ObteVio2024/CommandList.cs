/*
 * Builds a scrollable reference window that lists command names grouped by area. SetupForm runs
 * after InitializeComponent and overwrites the title and size set there. It then fills a
 * one-column TableLayoutPanel with a heading label, followed by a header strip and a body block
 * for each group. AddCommandPanel turns each group's (label, command, description) tuples into
 * rows of three plain labels, so the window only displays text and starts no command. The list is
 * fixed in code; changing a group means editing its tuple array.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Test1.Telemetry;

namespace ObteVio
{
    /// <summary>
    /// Windows Forms dialog whose content is built entirely in code at construction time; none of
    /// its controls handle input.
    /// </summary>
    public class CommandList : Test1.BaseForm
    {
        /// <summary>
        /// Single-column container that receives, in order, the heading and then each group's
        /// header and body, so the order of the Add calls is the display order.
        /// </summary>
        private TableLayoutPanel mainLayout;
        private Label headerLabel;
        private IContainer components;

        /// <summary>
        /// InitializeComponent must run first; SetupForm then replaces its 550x500 client size with
        /// a 580x650 outer size and sets centring on the parent.
        /// </summary>
        public CommandList()
        {
            InitializeComponent();
            SetupForm();
        }

        private void SetupForm()
        {
            Text = "Branch - Command Reference";
            Size = new Size(580, 650);
            StartPosition = FormStartPosition.CenterParent;
            // When the window is resized near this minimum, AutoScroll on mainLayout allows scroll
            // bars for the content.
            MinimumSize = new Size(500, 500);
            BackColor = Color.White;
            Padding = new Padding(15);

            mainLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                AutoScroll = true,
                BackColor = Color.White
            };
            // A single full-width column puts every control added to mainLayout on its own row.
            mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            headerLabel = new Label
            {
                Text = "Command Reference",
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
                ForeColor = ZalvaBex.GreenOnLight,
                AutoSize = true,
                Padding = new Padding(0, 0, 0, 10)
            };
            mainLayout.Controls.Add(headerLabel);

            // Each tuple holds the short label, the command name and a description; groups appear
            // top to bottom in the order of these calls.
            AddCommandPanel("Branch", new[]
            {
                ("Settings", "BranchOptions", "Open the Branch settings")
            });

            // Command names are shown exactly as written here, including any leading hyphen.
            AddCommandPanel("Panel Groups", new[]
            {
                ("Roof Fill", "-LEAFROOFFILL", "Fill roof regions by layer with module polylines"),
                ("Zone Options", "-LEAFZONEOPTIONS", "Set an electrical zone's string length from the command line"),
                ("Create", "PanelGroupCreate", "Identify and group panels into sub-arrays"),
                ("Add", "AddPanel", "Add panels to an existing sub-array group"),
                ("Remove", "RemovePanel", "Remove panels from a sub-array group")
            });

            AddCommandPanel("Inverters", new[]
            {
                ("Add", "AddInverter", "Add a single inverter block to the drawing"),
                ("Add All", "AddAllInverters", "Add all required inverters at once"),
                ("Assign", "AssignStrings", "Assign unassigned strings to placed inverters"),
                ("Move", "MoveInv", "Move an existing inverter to a new location"),
                ("Balance", "InvBalance", "Balance strings across inverter inputs")
            });

            AddCommandPanel("Strings", new[]
            {
                ("One String", "SingleString", "Select panels and create a single string"),
                ("Multiple Strings", "MultiString", "Select panels and string using saved length"),
                ("Auto String", "Solve", "Automatically generate optimal stringing"),
                ("Swap", "Swap", "Swap inverter assignments between two strings"),
                ("Flip", "FlipString", "Reverse the direction of a string"),
                ("Delete", "DeleteString", "Delete an existing string"),
                ("SolarEdge", "ImportSolarEdgePDF", "Import stringing from SolarEdge PDF")
            });

            AddCommandPanel("Home Runs", new[]
            {
                ("Generate", "Homeruns", "Generate homerun cables from strings to inverters"),
                ("Adjust", "HomerunAdjust", "Add waypoints to fine-tune homerun routing")
            });

            AddCommandPanel("Cables", new[]
            {
                ("Export", "CableExport", "View cable data and export to CSV")
            });

            // This group has the most entries, so it produces the tallest body block.
            AddCommandPanel("Performance", new[]
            {
                ("Perf Center", "LEAFPERF", "Open drawing performance diagnostics"),
                ("Health Check", "LEAFHEALTHCHECK", "Scan the active drawing for performance bottlenecks"),
                ("Storage Audit", "LEAFSTORAGEAUDIT", "Inspect XData and object-storage bloat"),
                ("Profile", "LEAFPERFPROFILE", "Show slow Branch command timings from this session"),
                ("Optimize Safe", "LEAFOPTIMIZESAFE", "Apply reversible AutoCAD performance settings"),
                ("Optimize", "LEAFOPTIMIZE", "Back up the drawing and purge cleanup-safe bloat"),
                ("Perf Reset", "LEAFPERFRESET", "Restore captured performance settings")
            });

            AddCommandPanel("Support", new[]
            {
                ("Commands", "CommandList", "Show this command reference"),
                ("Report Bug", "BugReport", "Submit a bug report or feedback"),
                ("Launch Demo", "Demo", "Launch the interactive demo tutorial"),
                ("Login", "LeafLogin", "Log in to your Branch account")
            });

            // The table is attached to the form only after all groups have been added to it.
            Controls.Add(mainLayout);
        }

        /// <summary>
        /// Adds two rows to mainLayout: a fixed 30-pixel coloured strip showing the group name,
        /// then an auto-sized light grey block with a three-column table of the group's commands.
        /// An empty array still adds both rows, leaving the body block empty.
        /// </summary>
        private void AddCommandPanel(string panelName, (string btnText, string command, string tooltip)[] commands)
        {
            Panel headerPanel = new Panel
            {
                Height = 30,
                Dock = DockStyle.Top,
                BackColor = ZalvaBex.GreenOnLight,
                Margin = new Padding(0, 10, 0, 0)
            };

            Label panelLabel = new Label
            {
                Text = panelName,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                ForeColor = Color.White,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Dock = DockStyle.Fill,
                Padding = new Padding(10, 0, 0, 0)
            };
            headerPanel.Controls.Add(panelLabel);
            // The header is added before the body so it sits above it in mainLayout's single
            // column.
            mainLayout.Controls.Add(headerPanel);

            Panel bodyPanel = new Panel
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                BackColor = Color.FromArgb(248, 248, 248),
                Padding = new Padding(10, 5, 10, 15)
            };

            TableLayoutPanel innerLayout = new TableLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                ColumnCount = 3,
                BackColor = Color.Transparent
            };
            // Widths are 100 px for the short label, 140 px for the command name, and the
            // remaining width for the description.
            innerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            innerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
            innerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // With ColumnCount 3, the three labels added per tuple fill one row in the order
            // label, command, description. Adding a different number of controls per tuple would
            // shift every later row across the columns.
            foreach (var (btnText, command, tooltip) in commands)
            {
                Label btn = new Label
                {
                    Text = btnText,
                    Font = new Font("Segoe UI", 9, FontStyle.Bold),
                    ForeColor = ZalvaBex.GreenOnLight,
                    AutoSize = true,
                    Padding = new Padding(0, 4, 0, 4)
                };
                innerLayout.Controls.Add(btn);

                // The monospaced font sets the command name apart from the surrounding descriptive
                // text.
                Label cmd = new Label
                {
                    Text = command,
                    Font = new Font("Consolas", 9),
                    ForeColor = Color.FromArgb(80, 80, 80),
                    AutoSize = true,
                    Padding = new Padding(5, 4, 0, 4)
                };
                innerLayout.Controls.Add(cmd);

                // The third tuple item is shown as ordinary grey text in the row, not as a hover
                // tooltip.
                Label tip = new Label
                {
                    Text = tooltip,
                    Font = new Font("Segoe UI", 9),
                    ForeColor = Color.FromArgb(120, 120, 120),
                    AutoSize = true,
                    Padding = new Padding(10, 4, 0, 4)
                };
                innerLayout.Controls.Add(tip);
            }

            bodyPanel.Controls.Add(innerLayout);
            mainLayout.Controls.Add(bodyPanel);
        }

        /// <summary>
        /// Disposes the components container when it is set, then lets the base form release its
        /// own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets DPI-based auto-scaling and loads the window icon from the form's resources under
        /// "$this.Icon", with layout suspended while these are applied.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(CommandList));
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(550, 500);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "CommandList";
            Text = "Branch - Command Reference";
            ResumeLayout(false);
        }
    }
}
