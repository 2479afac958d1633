/*
 * Runs the palette's export step: buttons that queue the CableExport, StringData and
 * InsertSchedules commands in the active AutoCAD drawing, or in demo mode show a canned cable
 * schedule preview or an information box instead. The buttons and status label are built once in
 * the constructor, and every click is ignored while _commandInFlight is set. CableExport and
 * InsertSchedules disable all three buttons, attach handlers to the document's command events, and
 * only then queue the command. When that same command ends, is cancelled or fails, the handlers
 * detach and wait for the next application Idle, which re-enables the buttons and refreshes the
 * status text through Activate.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio.Palette.Steps
{
    public partial class ExportStepPanel : UserControl, IStepPanel
    {
        internal const string CableExportHelpText = "Export the NEC-sized cable schedule for this project.";

        private Button _btnCableExport;
        private Button _btnStringData;
        private Button _btnInsertSchedules;
        private Label _statusLabel;
        /// <summary>
        /// Set only by the CableExport and InsertSchedules clicks and cleared only by
        /// UnlockActionButtons; while true, every button click returns at once.
        /// </summary>
        private bool _commandInFlight;

        /// <summary>
        /// These colours are read once from PaletteTheme when the class is initialised and then
        /// reused by every control built here.
        /// </summary>
        private static readonly Color BrandBlue = PaletteTheme.Primary;
        private static readonly Color TextSecondary = PaletteTheme.TextSecondary;
        private static readonly Color CardBorder = PaletteTheme.Border;

        /// <summary>
        /// Step contract: this step never blocks advancing and reports no drawing prerequisites.
        /// </summary>
        public string StepName => "Export";
        public string StepNumber => "7";
        public UserControl Control => this;
        public StepStatus Status { get; set; }
        public bool CanAdvance => true;
        public bool HasDrawingPrerequisites() => true;

        public ExportStepPanel()
        {
            BackColor = PaletteTheme.Surface;
            Dock = DockStyle.Fill;
            BuildLayout();
            // Runs after BuildLayout, so every child control already exists when the theme is
            // applied.
            PaletteTheme.Apply(this);
        }

        private void BuildLayout()
        {
            Panel outer = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true
            };

            // The flow panel docks to the top and sizes itself to its contents, so the outer
            // AutoScroll panel can scroll when the step is taller than the palette.
            FlowLayoutPanel flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(12, 8, 12, 8)
            };

            // Description label (at top)
            Label descLabel = new Label
            {
                Text = "Export cable schedule data for your project. CableExport generates a sized cable " +
                       "schedule with NEC-compliant calculations. StringData exports raw string/panel data to CSV.",
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Margin = new Padding(0, 0, 0, 6)
            };
            // The description gets a fixed 400 px width limit at first; the SizeChanged handler
            // below replaces it once the flow panel has a real size.
            flow.Controls.Add(descLabel);

            // Export Cable Schedule primary button (hero CTA)
            _btnCableExport = new Button
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4),
                MinimumSize = new Size(0, 28),
                Text = "Export Cable Schedule",
                Size = new Size(190, 32),
                FlatStyle = FlatStyle.Flat,
                Font = PaletteTheme.SectionHeader,
                ForeColor = PaletteTheme.OnPrimary,
                BackColor = BrandBlue,
                Margin = new Padding(0, 4, 0, 4)
            };
            _btnCableExport.FlatAppearance.BorderSize = 0;
            _btnCableExport.Click += BtnCableExport_Click;
            // The same constant is exposed internally, so other code can show identical help text
            // for this button.
            PaletteHelpText.Set(_btnCableExport, CableExportHelpText);
            flow.Controls.Add(_btnCableExport);

            // StringData export button
            _btnStringData = new Button
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4),
                MinimumSize = new Size(0, 28),
                Text = "Export String Data (JSON)",
                Size = new Size(180, 28),
                FlatStyle = FlatStyle.Flat,
                Font = PaletteTheme.Helper,
                ForeColor = BrandBlue,
                Margin = new Padding(0, 4, 0, 8)
            };
            _btnStringData.FlatAppearance.BorderColor = BrandBlue;
            // Unlike the other two actions, StringData neither disables the buttons nor watches
            // for the command to finish, so only the in-flight check guards it.
            _btnStringData.Click += (s, e) => { if (_commandInFlight) return; SendCommand("StringData"); };
            PaletteHelpText.Set(_btnStringData, "Export raw string and panel data to StringData.json.");
            flow.Controls.Add(_btnStringData);

            // Insert Schedules button
            _btnInsertSchedules = new Button
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4),
                MinimumSize = new Size(0, 28),
                Text = "Insert Schedules to Drawing",
                Size = new Size(210, 28),
                FlatStyle = FlatStyle.Flat,
                Font = PaletteTheme.Helper,
                ForeColor = BrandBlue,
                Margin = new Padding(0, 4, 0, 8)
            };
            _btnInsertSchedules.FlatAppearance.BorderColor = BrandBlue;
            _btnInsertSchedules.Click += BtnInsertSchedules_Click;
            PaletteHelpText.Set(_btnInsertSchedules, "Insert equipment, string, homerun, and feeder schedules as AutoCAD tables.");
            flow.Controls.Add(_btnInsertSchedules);

            // Status label
            _statusLabel = new Label
            {
                Text = "",
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 0)
            };
            flow.Controls.Add(_statusLabel);

            // Wire up SizeChanged to dynamically resize descLabel MaximumSize
            flow.SizeChanged += (s, e) =>
            {
                // Keeps the description wrapping inside the panel. For example, a 300 px client
                // width minus 12 + 12 px padding leaves 276 px.
                int availableWidth = flow.ClientSize.Width - flow.Padding.Horizontal;
                descLabel.MaximumSize = new Size(availableWidth, 0);
            };

            outer.Controls.Add(flow);
            Controls.Add(outer);
        }

        /// <summary>
        /// Called when the step becomes active and again from the Idle handler after a tracked
        /// command finishes, so it also resets the status text after an export.
        /// </summary>
        public void Activate()
        {
            // Demo mode — "Ready to export." is wrong when there's
            // nothing to export. Use canned-schedule language to telegraph the
            // button will do something demo-appropriate (preview, not file write).
            if (PaletteController.Instance?.State?.DemoMode == true)
            {
                // The null check covers a call made before BuildLayout has created the label.
                if (_statusLabel != null)
                {
                    _statusLabel.Text = "Ready to preview the cable schedule.";
                    _statusLabel.ForeColor = TextSecondary;
                }
                return;
            }
            if (_statusLabel != null)
                _statusLabel.Text = "Ready to export.";
        }

        /// <summary>
        /// Nothing is released here, so a command still in flight when the step is left keeps its
        /// handlers until that command ends.
        /// </summary>
        public void Deactivate() { }

        private void BtnCableExport_Click(object sender, EventArgs e)
        {
            if (_commandInFlight) return;

            // Demo CableExport — show a sample cable schedule
            if (PaletteController.Instance?.State?.DemoMode == true)
            {
                // The demo path returns before _commandInFlight is set, so the buttons stay
                // enabled and nothing is sent to AutoCAD.
                ShowDemoCableSchedule();
                return;
            }
            _commandInFlight = true;
            if (_btnCableExport != null) _btnCableExport.Enabled = false;
            if (_btnStringData != null) _btnStringData.Enabled = false;
            if (_btnInsertSchedules != null) _btnInsertSchedules.Enabled = false;
            // Handlers are attached before the command is queued so its end event is not missed.
            // With no active document, SubscribeCommandRefresh unlocks the buttons at once and
            // SendCommand does nothing.
            SubscribeCommandRefresh("CableExport");
            SendCommand("CableExport");
        }

        private void BtnInsertSchedules_Click(object sender, EventArgs e)
        {
            if (_commandInFlight) return;

            // Demo mode has no drawing to write tables into, so it only shows an explanation and
            // leaves the buttons untouched.
            if (PaletteController.Instance?.State?.DemoMode == true)
            {
                // Demo: explain what would happen in a real project — schedule insertion writes to the drawing, no demo equivalent.
                MessageBox.Show(
                    "Schedule insertion is not available in sample project mode.\n" +
                    "In a real project, this inserts Equipment, Inverter, String, Homerun, and Feeder schedules as native AutoCAD tables.",
                    "Solar Design Tools",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            _commandInFlight = true;
            if (_btnCableExport != null) _btnCableExport.Enabled = false;
            if (_btnStringData != null) _btnStringData.Enabled = false;
            if (_btnInsertSchedules != null) _btnInsertSchedules.Enabled = false;
            SubscribeCommandRefresh("InsertSchedules");
            SendCommand("InsertSchedules");
        }

        /// <summary>
        /// Show a sample cable schedule from the demo controller.
        /// </summary>
        private void ShowDemoCableSchedule()
        {
            DemoModeController.DemoCableScheduleResult canned =
                DemoModeController.Instance.GetCannedCableScheduleResult();

            // With no canned data, no dialog opens and the status label stays as it was.
            if (canned == null) return;

            // The first delegate fills the dialog. The second only updates the status label with a
            // fixed success message.
            NoFocusDemoModal.Show("Sample Cable Schedule Preview", new Size(720, 620), dlg =>
            {
                // y is a running vertical cursor. Each control is placed at the current y, and y
                // then moves past it.
                int y = 14;
                Color textColor = PaletteTheme.TextPrimary;

                Action<string, Font, Color> addLine = (lineText, font, color) =>
                {
                    Label lbl = new Label
                    {
                        Text = lineText,
                        Font = font,
                        ForeColor = color,
                        AutoSize = false,
                        Location = new Point(18, y),
                        Size = new Size(684, 0)
                    };
                    // Measures the wrapped text at the label's 684 px width so the label is
                    // exactly tall enough. For example, a 15 px tall line gets a 17 px label and
                    // moves y down by 21.
                    Size measured = TextRenderer.MeasureText(lineText, font,
                        new Size(684, 0), TextFormatFlags.WordBreak);
                    lbl.Size = new Size(684, measured.Height + 2);
                    dlg.Controls.Add(lbl);
                    y += lbl.Height + 4;
                };

                // Header
                addLine("Sample Cable Schedule Preview",
                    PaletteTheme.StepTitle, textColor);
                y += 4;
                addLine($"Conductor runs: {canned.Rows.Length}    " +
                        "Sized per NEC 310.16 + NEC 690.8(B)",
                    PaletteTheme.Badge, textColor);
                y += 4;

                // Drawing-style table as a ListView
                ListView lv = new ListView
                {
                    Location = new Point(18, y),
                    Size = new Size(684, 360),
                    View = View.Details,
                    FullRowSelect = true,
                    GridLines = true,
                    HeaderStyle = ColumnHeaderStyle.Nonclickable,
                    Font = PaletteTheme.Helper
                };
                lv.Columns.Add("Tag", 80);
                lv.Columns.Add("Type", 130);
                lv.Columns.Add("Length (ft)", 75);
                lv.Columns.Add("Cont (A)", 65);
                lv.Columns.Add("Required (A)", 85);
                lv.Columns.Add("Conductor", 130);
                lv.Columns.Add("Amp", 50);
                lv.Columns.Add("Notes", 200);

                // Lengths and ampacity are shown as whole numbers, and the continuous and required
                // currents with two decimals.
                foreach (var r in canned.Rows)
                {
                    ListViewItem item = new ListViewItem(r.Tag);
                    item.SubItems.Add(r.Type);
                    item.SubItems.Add(r.LengthFt.ToString("F0"));
                    item.SubItems.Add(r.ContinuousAmps.ToString("F2"));
                    item.SubItems.Add(r.NecRequiredAmps.ToString("F2"));
                    item.SubItems.Add(r.Conductor);
                    item.SubItems.Add(r.Ampacity.ToString("F0"));
                    item.SubItems.Add(r.Notes);

                    // Color the row based on whether required <= ampacity.
                    if (r.NecRequiredAmps <= r.Ampacity)
                        item.ForeColor = PaletteTheme.Primary;
                    else
                        item.ForeColor = PaletteTheme.Danger;

                    lv.Items.Add(item);
                }
                dlg.Controls.Add(lv);
                y += lv.Height + 8;

                // NEC reference block
                addLine(canned.NecAmpacityTable,
                    PaletteTheme.Helper, TextSecondary);
                addLine(canned.NecOcpdRule,
                    PaletteTheme.Helper, TextSecondary);
                y += 4;

                // Note panel
                Panel notePanel = new Panel();
                // The note panel starts at the cursor, after the table and the reference lines.
                notePanel.Location = new Point(18, y);
                notePanel.Size = new Size(684, 32);
                notePanel.BackColor = PaletteTheme.SurfaceSubtle;

                Label noteLbl = new Label
                {
                    Text = "Sample project - preview only, no PDF export. " +
                           "In a real project this generates a stamp-ready cable schedule " +
                           "via the CableSizingBridge engine.",
                    Font = PaletteTheme.Helper,
                    ForeColor = TextSecondary,
                    Location = new Point(8, 4),
                    Size = new Size(668, 24)
                };
                notePanel.Controls.Add(noteLbl);
                dlg.Controls.Add(notePanel);
                y += notePanel.Height + 8;

                // OK button
                Button btnOk = new Button
                {
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    Padding = new Padding(10, 4, 10, 4),
                    MinimumSize = new Size(0, 28),
                    Text = "OK",
                    Size = new Size(96, 30),
                    Location = new Point(
                        dlg.ClientSize.Width - 96 - 18,
                        dlg.ClientSize.Height - 30 - 14),
                    Anchor = AnchorStyles.Right | AnchorStyles.Bottom,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = BrandBlue,
                    ForeColor = PaletteTheme.OnPrimary,
                    Font = PaletteTheme.SectionHeader
                };
                btnOk.FlatAppearance.BorderSize = 0;
                btnOk.Click += (s, e) => dlg.Close();
                // Setting AcceptButton lets Enter close the dialog too.
                dlg.AcceptButton = btnOk;
                dlg.Controls.Add(btnOk);
                // If auto-sizing makes the button taller than the 30 px used to place it, the
                // client area grows to keep a 14 px bottom margin. For example, a 34 px button
                // needs 4 px more.
                int required = btnOk.Bottom + 14;
                if (required > dlg.ClientSize.Height)
                    dlg.ClientSize = new Size(dlg.ClientSize.Width,
                        required);
            }, () =>
            {
                if (_statusLabel != null)
                {
                    _statusLabel.Text = "✓  Cable schedule previewed (20 conductor runs).";
                    _statusLabel.ForeColor = PaletteTheme.Primary;
                }
            });
        }

        private void UnlockActionButtons()
        {
            // This is the only place the flag is cleared. It runs from the Idle handler after a
            // tracked command, or at once when there is no document.
            _commandInFlight = false;
            if (_btnCableExport != null) _btnCableExport.Enabled = true;
            if (_btnStringData != null) _btnStringData.Enabled = true;
            if (_btnInsertSchedules != null) _btnInsertSchedules.Enabled = true;
        }

        private void SubscribeCommandRefresh(string expectedCommand)
        {
            // Handlers are attached only to the document that is active now, so a command
            // finishing in another document is not seen.
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                UnlockActionButtons();
                return;
            }
            // The handlers are declared as null first so each lambda can refer to the others, and
            // onIdle to itself, when it is unsubscribed.
            CommandEventHandler onEnded = null;
            CommandEventHandler onCancelledOrFailed = null;
            EventHandler onIdle = null;
            // Removes all three document subscriptions together, so whichever outcome fires first
            // is the only one handled.
            Action detach = () =>
            {
                doc.CommandEnded -= onEnded;
                doc.CommandCancelled -= onCancelledOrFailed;
                doc.CommandFailed -= onCancelledOrFailed;
            };
            onIdle = (sIdle, eIdle) =>
            {
                // Unsubscribes first so the unlock runs once, on the first Idle after the command
                // instead of inside its end event.
                AcadApp.Idle -= onIdle;
                try
                {
                    UnlockActionButtons();
                    Activate();
                }
                catch { }
            };
            onEnded = (s, ea) =>
            {
                // Commands with other names are ignored, including one cancelled by the leading
                // escapes in SendCommand, so only the expected command unlocks the buttons.
                if (!string.Equals(ea.GlobalCommandName, expectedCommand, StringComparison.OrdinalIgnoreCase))
                    return;
                detach();
                AcadApp.Idle += onIdle;
            };
            onCancelledOrFailed = (s, ea) =>
            {
                // Cancel and failure are handled the same way as success, so the buttons are
                // re-enabled whatever the outcome.
                if (!string.Equals(ea.GlobalCommandName, expectedCommand, StringComparison.OrdinalIgnoreCase))
                    return;
                detach();
                AcadApp.Idle += onIdle;
            };
            // All three events must be watched. Otherwise a cancelled or failed command would
            // leave _commandInFlight set and the buttons disabled for good.
            doc.CommandEnded += onEnded;
            doc.CommandCancelled += onCancelledOrFailed;
            doc.CommandFailed += onCancelledOrFailed;
        }

        private void SendCommand(string commandName)
        {
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // Moves focus from the palette to the AutoCAD main window before the command string is
            // queued.
            AcadApp.MainWindow.Focus();
            // The two escape characters cancel any command already in progress, and the trailing
            // newline submits the command name. The command is not echoed on the command line.
            doc.SendStringToExecute("\x1b\x1b" + commandName + "\n", true, false, false);
        }
    }
}
