/*
 * Hosts the export step of the palette, with three actions: cable schedule export, string data
 * export and schedule insertion. The cable export and schedule insertion buttons set
 * _commandInFlight and disable all three buttons. They then watch the active document for the
 * matching command to end, be cancelled or fail, and on the next AutoCAD idle they re-enable the
 * buttons and refresh the status text through Activate. The string data button sends its command
 * without locking or watching. In demo mode, cable export opens a preview of a canned schedule and
 * schedule insertion shows a message box; neither sends a command.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;

namespace ObteVio.Palette.Steps
{
    /// <summary>
    /// Step 7 - Export / documentation: CableExport + StringData buttons.
    /// Calls CableExport and StringData commands.
    /// </summary>
    public class ExportStepPanel : UserControl, IStepPanel
    {
        /// <summary>
        /// Used as the hover help for the cable export button, set through PaletteHelpText in
        /// BuildLayout.
        /// </summary>
        internal const string CableExportHelpText =
            "Export the NEC-sized cable schedule for this project.";

        /// <summary>
        /// The button and label fields are assigned only in BuildLayout, which runs from the
        /// constructor; the other methods still null-check them before use.
        /// </summary>
        private Button? _btnCableExport;
        private Button? _btnStringData;
        private Button? _btnInsertSchedules;
        private Label? _statusLabel;
        /// <summary>
        /// Set by the cable export and schedule insertion clicks and cleared only by
        /// UnlockActionButtons; while it is set, every click handler returns at once.
        /// </summary>
        private bool _commandInFlight;

        /// <summary>
        /// Theme colours are read once, when the type is initialised, and shared by all instances.
        /// </summary>
        private static readonly Color BrandBlue = PaletteTheme.Primary;
        private static readonly Color TextSecondary = PaletteTheme.TextSecondary;
        private static readonly Color CardBorder = PaletteTheme.Border;

        public string StepName => "Export";
        public string StepNumber => "7";
        public UserControl Control => this;
        public StepStatus Status { get; set; }
        /// <summary>
        /// The step never blocks advancing and never reports missing drawing prerequisites.
        /// </summary>
        public bool CanAdvance => true;

        public bool HasDrawingPrerequisites() => true;

        public ExportStepPanel()
        {
            BackColor = PaletteTheme.Surface;
            Dock = DockStyle.Fill;
            // The layout is built before PaletteTheme.Apply, so the child controls already exist
            // when Apply runs on this panel.
            BuildLayout();
            PaletteTheme.Apply(this);
        }

        private void BuildLayout()
        {
            // The auto-sized flow docks to the top inside a scrolling panel, so content taller
            // than the palette scrolls instead of being clipped.
            var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };

            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(12, 8, 12, 8)
            };

            // MaximumSize with height 0 limits only the width, which makes the auto-sized label
            // wrap; the starting 400 px width is replaced by the SizeChanged handler below.
            var descLabel = new Label
            {
                Text = "Export cable schedule data for your project. CableExport generates a sized cable schedule with NEC-compliant calculations. StringData exports raw string/panel data to CSV.",
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Margin = new Padding(0, 0, 0, 6)
            };
            flow.Controls.Add(descLabel);

            // CableExport button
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
            PaletteHelpText.Set(_btnCableExport, CableExportHelpText);
            flow.Controls.Add(_btnCableExport);

            // StringData button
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
            // This handler only checks the in-flight flag. It neither sets the flag, disables the
            // buttons nor subscribes for completion, so the buttons stay usable while StringData
            // runs.
            _btnStringData.Click += (_, _) =>
            {
                if (_commandInFlight) return;
                SendCommand("StringData");
            };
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

            _statusLabel = new Label
            {
                Text = "",
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 0)
            };
            flow.Controls.Add(_statusLabel);

            // Keeps the description wrapping inside the flow's inner width. For example, a client
            // width of 300 with 12 px padding on each side gives a 276 px limit.
            flow.SizeChanged += (_, _) =>
            {
                var w = flow.ClientSize.Width - flow.Padding.Horizontal;
                descLabel.MaximumSize = new Size(w, 0);
            };

            scroll.Controls.Add(flow);
            Controls.Add(scroll);
        }

        /// <summary>
        /// Runs when the step is shown and again from OnIdle after a watched command finishes, so
        /// the status returns to a ready message. Only the demo branch resets the text colour.
        /// </summary>
        public void Activate()
        {
            if (PaletteController.Instance?.State?.DemoMode == true)
            {
                if (_statusLabel is not null)
                {
                    _statusLabel.Text = "Ready to preview the cable schedule.";
                    _statusLabel.ForeColor = TextSecondary;
                }
                return;
            }
            if (_statusLabel is not null)
            {
                _statusLabel.Text = "Ready to export.";
            }
        }

        public void Deactivate() { }

        // ===================== EVENT HANDLERS =====================

        private void BtnCableExport_Click(object? sender, EventArgs e)
        {
            // A second click while CableExport is still running is ignored.
            if (_commandInFlight) return;

            // Demo mode -> pop a modeless preview of a canned cable schedule.
            if (PaletteController.Instance?.State?.DemoMode == true)
            {
                ShowDemoCableSchedule();
                return;
            }

            // The lock is taken and the handler subscribed before the command is sent. This way no
            // further click is accepted and the command's end event cannot fire before anything
            // listens for it.
            _commandInFlight = true;
            if (_btnCableExport != null) _btnCableExport.Enabled = false;
            if (_btnStringData != null) _btnStringData.Enabled = false;
            if (_btnInsertSchedules != null) _btnInsertSchedules.Enabled = false;
            SubscribeCommandRefresh("CableExport");
            SendCommand("CableExport");
        }

        private void BtnInsertSchedules_Click(object? sender, EventArgs e)
        {
            if (_commandInFlight) return;
            if (PaletteController.Instance?.State?.DemoMode == true)
            {
                MessageBox.Show(
                    "Schedule insertion is not available in sample project mode.\n" +
                    "In a real project, this inserts Equipment, Inverter, String, Homerun, and Feeder schedules as native AutoCAD tables.",
                    "Brightfield Tools",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
            // Same sequence as the cable export click: lock, disable all buttons, subscribe for
            // InsertSchedules, then send it.
            _commandInFlight = true;
            if (_btnCableExport != null) _btnCableExport.Enabled = false;
            if (_btnStringData != null) _btnStringData.Enabled = false;
            if (_btnInsertSchedules != null) _btnInsertSchedules.Enabled = false;
            SubscribeCommandRefresh("InsertSchedules");
            SendCommand("InsertSchedules");
        }

        /// <summary>
        /// Builds a dialog from the demo controller's canned result. If that result is null,
        /// nothing opens and the status label is not changed.
        /// </summary>
        private void ShowDemoCableSchedule()
        {
            var canned = DemoModeController.Instance.GetCannedCableScheduleResult();
            if (canned == null) return;

            NoFocusDemoModal.Show("Sample Cable Schedule Preview", new System.Drawing.Size(720, 620), dlg =>
            {
                // y is a running vertical cursor. Each label, list or panel is placed at y and
                // then moves it down past itself plus a gap.
                int y = 14;
                var initialFg = PaletteTheme.TextPrimary;
                // Labels have fixed widths, so the height is measured with word wrapping at 684
                // px. For example, text that wraps to two 15 px lines measures 30, gets a 32 px
                // label, and moves y down by 36.
                Action<string, Font, Color> addLabel = (text, font, color) =>
                {
                    var lbl = new Label
                    {
                        Text = text,
                        Font = font,
                        ForeColor = color,
                        AutoSize = false,
                        Location = new Point(18, y),
                        Size = new Size(684, 0)
                    };
                    var sz = TextRenderer.MeasureText(text, font, new Size(684, 0), TextFormatFlags.WordBreak);
                    lbl.Size = new Size(684, sz.Height + 2);
                    dlg.Controls.Add(lbl);
                    y += lbl.Height + 4;
                };

                addLabel("Sample Cable Schedule Preview", PaletteTheme.StepTitle, initialFg);
                y += 4;

                addLabel($"Conductor runs: {canned.Rows.Length}    Sized per NEC 310.16 + NEC 690.8(B)",
                    PaletteTheme.Badge, initialFg);
                y += 4;

                // The list's rows come from canned.Rows, one item per row, and its fixed 360 px
                // height is added to y after the loop.
                var lv = new ListView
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
                foreach (var r in canned.Rows)
                {
                    var item = new ListViewItem(r.Tag);
                    item.SubItems.Add(r.Type);
                    // Length and ampacity use zero decimals and the currents use two decimals. For
                    // example, 152.6 ft shows as 153 and 12.5 A shows as 12.50, formatted with the
                    // current culture.
                    item.SubItems.Add(r.LengthFt.ToString("F0"));
                    item.SubItems.Add(r.ContinuousAmps.ToString("F2"));
                    item.SubItems.Add(r.NecRequiredAmps.ToString("F2"));
                    item.SubItems.Add(r.Conductor);
                    item.SubItems.Add(r.Ampacity.ToString("F0"));
                    item.SubItems.Add(r.Notes);
                    // Highlight anything that fails NEC check (required > ampacity).
                    if (r.NecRequiredAmps <= r.Ampacity)
                        item.ForeColor = PaletteTheme.Primary;
                    else
                        item.ForeColor = PaletteTheme.Danger;
                    lv.Items.Add(item);
                }
                dlg.Controls.Add(lv);
                y += lv.Height + 8;

                // NEC notes
                addLabel(canned.NecAmpacityTable, PaletteTheme.Helper, TextSecondary);
                addLabel(canned.NecOcpdRule, PaletteTheme.Helper, TextSecondary);
                y += 4;

                // What-this-does-in-production notice
                var note = new Panel
                {
                    Location = new Point(18, y),
                    Size = new Size(684, 32),
                    BackColor = PaletteTheme.SurfaceSubtle
                };
                var noteLabel = new Label
                {
                    Text = "Sample project - preview only, no PDF export. In a real project this generates a stamp-ready cable schedule via the CableSizingBridge engine.",
                    Font = PaletteTheme.Helper,
                    ForeColor = TextSecondary,
                    Location = new Point(8, 4),
                    Size = new Size(668, 24)
                };
                note.Controls.Add(noteLabel);
                dlg.Controls.Add(note);
                y += note.Height + 8;

                // The button is placed from the dialog's client size at this moment, 18 px from
                // the right and 14 px from the bottom, and anchored so it follows later resizing;
                // its position does not depend on y.
                var ok = new Button
                {
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    Padding = new Padding(10, 4, 10, 4),
                    MinimumSize = new Size(0, 28),
                    Text = "OK",
                    Size = new Size(96, 30),
                    Location = new Point(dlg.ClientSize.Width - 96 - 18, dlg.ClientSize.Height - 30 - 14),
                    Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = BrandBlue,
                    ForeColor = PaletteTheme.OnPrimary,
                    Font = PaletteTheme.SectionHeader
                };
                ok.FlatAppearance.BorderSize = 0;
                ok.Click += (_, _) => dlg.Close();
                dlg.AcceptButton = ok;
                dlg.Controls.Add(ok);

                // Resize the form so the OK button is visible (ensures vertical room)
                int bottomReq = ok.Bottom + 14;
                // The form grows only when auto-sizing makes the button taller than 30 px. For
                // example, a 34 px button in a 620 px client area starts at 576, ends at 610,
                // needs 624, and the client height becomes 624.
                if (bottomReq > dlg.ClientSize.Height)
                    dlg.ClientSize = new Size(dlg.ClientSize.Width, bottomReq);
            }, onClosed: () =>
            {
                // Runs once the preview dialog closes and marks the step as previewed in the
                // primary colour.
                if (_statusLabel is not null)
                {
                    _statusLabel.Text = "✓  Cable schedule previewed (20 conductor runs).";
                    _statusLabel.ForeColor = PaletteTheme.Primary;
                }
            });
        }

        /// <summary>
        /// Clears the lock and enables all three buttons. It is called directly when no document is
        /// active, and otherwise from OnIdle.
        /// </summary>
        private void UnlockActionButtons()
        {
            _commandInFlight = false;
            if (_btnCableExport != null) _btnCableExport.Enabled = true;
            if (_btnStringData != null) _btnStringData.Enabled = true;
            if (_btnInsertSchedules != null) _btnInsertSchedules.Enabled = true;
        }

        /// <summary>
        /// Without an active document no command events can arrive, so the lock is released at once
        /// instead of being left in place.
        /// </summary>
        private void SubscribeCommandRefresh(string expectedCommand)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc is null) { UnlockActionButtons(); return; }

            // Both handlers are declared as null first so the local Detach can name them before
            // they are assigned.
            CommandEventHandler? onEnded = null;
            CommandEventHandler? onStopped = null;

            // Removes all three subscriptions together, so whichever of end, cancel or fail
            // arrives first is the only one handled.
            void Detach()
            {
                doc!.CommandEnded -= onEnded;
                doc!.CommandCancelled -= onStopped;
                doc!.CommandFailed -= onStopped;
            }

            onEnded = (s, ea) =>
            {
                // Command events for other command names are ignored, and the subscriptions stay
                // in place until the expected command reports.
                if (!string.Equals(ea.GlobalCommandName, expectedCommand,
                        StringComparison.OrdinalIgnoreCase)) return;
                Detach();
                // The unlock is deferred to the next idle instead of running inside the command
                // event.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
            };
            onStopped = (s, ea) =>
            {
                if (!string.Equals(ea.GlobalCommandName, expectedCommand,
                        StringComparison.OrdinalIgnoreCase)) return;
                Detach();
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
            };

            doc.CommandEnded += onEnded;
            doc.CommandCancelled += onStopped;
            doc.CommandFailed += onStopped;
        }

        private void OnIdle(object? sender, EventArgs ea)
        {
            // The handler removes itself first, so it runs once for each subscription made by the
            // command handlers.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
            // Exceptions from the unlock and the refresh are swallowed and never propagate out of
            // the idle handler.
            try { UnlockActionButtons(); } catch { }
            try { Activate(); } catch { }
        }

        private void SendCommand(string commandName)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active document the command is dropped silently; the caller's lock is
            // released by SubscribeCommandRefresh, which found the same null document.
            if (doc is null) return;
            // Focus moves to the main window so the queued string goes to the command line rather
            // than staying with the palette.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Focus();
            // The two escape characters cancel any command already running, then the name and
            // newline start the requested one. The arguments activate the document, do not wrap up
            // an inactive document, and do not echo the command.
            doc.SendStringToExecute(@"" + "\x1b\x1b" + commandName + "\n", true, false, false);
        }
    }
}
