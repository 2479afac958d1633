/*
 * Builds a scrollable, read-only reference window that lists commands in titled groups, with each
 * entry shown as a row of display name, command text and description. The constructor first runs
 * InitializeComponent for scaling, icon and name. It then runs SetupForm, which builds every
 * control in code and whose size and title settings replace the earlier ones. SetupForm calls
 * AddCommandPanel once per group, and each call appends a coloured header row and a table of label
 * rows to one single-column layout. The labels carry no click handlers, so the command strings are
 * display text only.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace ObteVio
{
    public class CommandList : Test1.BaseForm
    {
        /// <summary>
        /// Single-column table that receives every header and group control in order. Because
        /// ColumnCount is 1 and no row count is set, each Controls.Add starts a new row.
        /// </summary>
        private TableLayoutPanel mainLayout;
        private Label headerLabel;
        private System.ComponentModel.IContainer components;

        public CommandList()
        {
            // InitializeComponent must run before SetupForm, because SetupForm's Size of 580 by
            // 650 then overrides the 550 by 500 client size set there.
            InitializeComponent();
            SetupForm();
        }

        private void SetupForm()
        {
            Text = "Branch - Command Reference";
            this.Size = new Size(580, 650);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MinimumSize = new Size(500, 500);
            this.BackColor = Color.White;
            this.Padding = new Padding(15);

            // Main layout
            mainLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                AutoScroll = true,
                BackColor = Color.White
            };
            // One full-width column, so every header and group table spans the window.
            mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // Header
            headerLabel = new Label
            {
                Text = "Command Reference",
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
                ForeColor = ZalvaBex.GreenOnLight,
                AutoSize = true,
                Padding = new Padding(0, 0, 0, 10)
            };
            // The header is added first, so it occupies the top row above all groups.
            mainLayout.Controls.Add(headerLabel);
            
            // Add command panels
            AddCommandPanel("Branch", new[]
            {
                ("Settings", "BranchOptions", "Open the Branch settings"),
            });

            // Command text is shown verbatim, so leading hyphens appear as written.
            AddCommandPanel("Panel Groups", new[]
            {
                ("Roof Fill", "-LEAFROOFFILL", "Fill roof regions by layer with module polylines"),
                ("Zone Options", "-LEAFZONEOPTIONS", "Set an electrical zone's string length from the command line"),
                ("Create", "PanelGroupCreate", "Identify and group panels into sub-arrays"),
                ("Add", "AddPanel", "Add panels to an existing sub-array group"),
                ("Remove", "RemovePanel", "Remove panels from a sub-array group"),
            });

            // These five entries become five rows of three labels in this group's table.
            AddCommandPanel("Inverters", new[]
            {
                ("Add", "AddInverter", "Add a single inverter block to the drawing"),
                ("Add All", "AddAllInverters", "Add all required inverters at once"),
                ("Assign", "AssignStrings", "Assign unassigned strings to placed inverters"),
                ("Move", "MoveInv", "Move an existing inverter to a new location"),
                ("Balance", "InvBalance", "Balance strings across inverter inputs"),
            });

            AddCommandPanel("Strings", new[]
            {
                ("One String", "SingleString", "Select panels and create a single string"),
                ("Multiple Strings", "MultiString", "Select panels and string using saved length"),
                ("Auto String", "Solve", "Automatically generate optimal stringing"),
                ("Swap", "Swap", "Swap inverter assignments between two strings"),
                ("Flip", "FlipString", "Reverse the direction of a string"),
                ("Delete", "DeleteString", "Delete an existing string"),
                ("SolarEdge", "ImportSolarEdgePDF", "Import stringing from SolarEdge PDF"),
            });

            AddCommandPanel("Home Runs", new[]
            {
                ("Generate", "Homeruns", "Generate homerun cables from strings to inverters"),
                ("Adjust", "HomerunAdjust", "Add waypoints to fine-tune homerun routing"),
            });

            // A single-entry group still gets its own header bar and table.
            AddCommandPanel("Cables", new[]
            {
                ("Export", "CableExport", "View cable data and export to CSV"),
            });

            AddCommandPanel("Performance", new[]
            {
                ("Perf Center", "LEAFPERF", "Open drawing performance diagnostics"),
                ("Health Check", "LEAFHEALTHCHECK", "Scan the active drawing for performance bottlenecks"),
                ("Storage Audit", "LEAFSTORAGEAUDIT", "Inspect XData and object-storage bloat"),
                ("Profile", "LEAFPERFPROFILE", "Show slow Branch command timings from this session"),
                ("Optimize Safe", "LEAFOPTIMIZESAFE", "Apply reversible AutoCAD performance settings"),
                ("Optimize", "LEAFOPTIMIZE", "Back up the drawing and purge cleanup-safe bloat"),
                ("Perf Reset", "LEAFPERFRESET", "Restore captured performance settings"),
            });

            // This group includes the command text for this same reference window.
            AddCommandPanel("Support", new[]
            {
                ("Commands", "CommandList", "Show this command reference"),
                ("Report Bug", "BugReport", "Submit a bug report or feedback"),
                ("Launch Demo", "Demo", "Launch the interactive demo tutorial"),
                ("Login", "LeafLogin", "Log in to your Branch account"),
            });

            // The layout is attached to the form only after every row has been added.
            this.Controls.Add(mainLayout);
        }

        /// <summary>
        /// Each call adds exactly two rows to mainLayout: a 30-pixel coloured bar holding the group
        /// name, then a light grey panel holding a three-column table. The order of groups on
        /// screen is the order of calls in SetupForm.
        /// </summary>
        private void AddCommandPanel(string panelName, (string displayName, string command, string description)[] commands)
        {
            // Panel header
            var panelHeader = new Panel
            {
                Height = 30,
                Dock = DockStyle.Top,
                BackColor = ZalvaBex.GreenOnLight,
                Margin = new Padding(0, 10, 0, 0)
            };

            var panelLabel = new Label
            {
                Text = panelName,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                ForeColor = Color.White,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Dock = DockStyle.Fill,
                Padding = new Padding(10, 0, 0, 0)
            };
            panelHeader.Controls.Add(panelLabel);
            // The bar is added before the commands panel so that it sits directly above its group.
            mainLayout.Controls.Add(panelHeader);

            // Commands container
            var commandsPanel = new Panel
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                BackColor = Color.FromArgb(248, 248, 248),
                Padding = new Padding(10, 5, 10, 15)
            };

            var commandTable = new TableLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                ColumnCount = 3,
                BackColor = Color.Transparent
            };
            // Fixed widths of 100 and 140 pixels hold the name and command, and the description
            // column takes the remaining width.
            commandTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            commandTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
            commandTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // Labels are added three per entry in column order. Because every entry adds exactly
            // three, each entry's name label starts a new row in column 0.
            foreach (var cmd in commands)
            {
                // Display name
                var nameLabel = new Label
                {
                    Text = cmd.displayName,
                    Font = new Font("Segoe UI", 9, FontStyle.Bold),
                    ForeColor = ZalvaBex.GreenOnLight,
                    AutoSize = true,
                    Padding = new Padding(0, 4, 0, 4)
                };
                commandTable.Controls.Add(nameLabel);

                // Command name
                var cmdLabel = new Label
                {
                    Text = cmd.command,
                    Font = new Font("Consolas", 9),
                    ForeColor = Color.FromArgb(80, 80, 80),
                    AutoSize = true,
                    Padding = new Padding(5, 4, 0, 4)
                };
                commandTable.Controls.Add(cmdLabel);

                // Description
                var descLabel = new Label
                {
                    Text = cmd.description,
                    Font = new Font("Segoe UI", 9),
                    ForeColor = Color.FromArgb(120, 120, 120),
                    AutoSize = true,
                    Padding = new Padding(10, 4, 0, 4)
                };
                commandTable.Controls.Add(descLabel);
            }

            commandsPanel.Controls.Add(commandTable);
            mainLayout.Controls.Add(commandsPanel);
        }

        /// <summary>
        /// Disposes the container if one exists, then lets the base form release the window and its
        /// child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }



        /// <summary>
        /// Sets DPI autoscaling against 96 dpi and loads the window icon from the form's resources.
        /// SuspendLayout and ResumeLayout(false) keep these assignments from triggering
        /// intermediate layouts.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CommandList));
            this.SuspendLayout();
            // 
            // CommandList
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(550, 500);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "CommandList";
            this.Text = "Branch - Command Reference";
            this.ResumeLayout(false);

        }
    }
}
