/*
 * Lets the user export the imported SolarEdge strings as JSON, and enables its one button only
 * when the import gate reports the drawing ready. Activating the panel, or clicking the button,
 * reads string counts and import properties from the active drawing under a document lock and
 * caches them in four fields. The gate is re-evaluated from those fields on every read. A click
 * that passes the gate locks the button, hooks the command's end, cancel and fail events, then
 * sends StringData; when that command finishes, a one-shot dispatch unlocks the button and rereads
 * the counts.
 */
using System.Windows.Forms;

namespace ObteVio.Palette.Steps
{
    public class SolarEdgeExportStepPanel : UserControl, IStepPanel
    {
        /// <summary>
        /// Fallback delay in milliseconds passed to PaletteUiDispatch.RunOnceWhenIdleOrPumped when
        /// scheduling the refresh after the export command ends.
        /// </summary>
        private const int RefreshFallbackMs = 750;

        /// <summary>
        /// Cached drawing snapshot written only by RefreshCounts; until the first refresh the zero
        /// count makes the gate report MissingImportedStrings.
        /// </summary>
        private int _stringCount;
        private int _importedStringCount;
        private int _duplicateStringCount;
        private bool _importConfirmed;
        /// <summary>
        /// True from LockButton until refreshOnce calls UnlockButton; it blocks repeat clicks and
        /// keeps UpdateStatus from re-enabling the button mid-command.
        /// </summary>
        private bool _commandInFlight;
        private Button _btnStringData;
        private Label _statusLabel, _detailLabel;

        public string StepName   => "Export / Tracking";
        public string StepNumber => "4";
        public UserControl Control => this;
        public StepStatus Status   { get; set; }
        /// <summary>
        /// Uses the cached fields, so it is only as fresh as the last Activate or post-command
        /// refresh.
        /// </summary>
        public bool CanAdvance     => CurrentGate.IsReady;
        /// <summary>
        /// Unlike CanAdvance, this reads the drawing directly and leaves the cached fields
        /// untouched.
        /// </summary>
        public bool HasDrawingPrerequisites() => HasConfirmedImportedStrings();

        private static readonly System.Drawing.Color BrandBlue = PaletteTheme.Primary;
        private static readonly System.Drawing.Color TextPrimary = PaletteTheme.TextPrimary;
        private static readonly System.Drawing.Color TextSecondary = PaletteTheme.TextSecondary;
        private static readonly System.Drawing.Color SuccessGreen = PaletteTheme.Primary;
        private static readonly System.Drawing.Color WarningOrange = PaletteTheme.Warning;

        /// <summary>
        /// Recomputed on every read from the four cached fields; no result is stored.
        /// </summary>
        private SolarEdgeImportGateResult CurrentGate =>
            SolarEdgeImportGate.Evaluate(_importConfirmed, _stringCount, _importedStringCount, _duplicateStringCount);

        public SolarEdgeExportStepPanel()
        {
            BackColor = PaletteTheme.Surface;
            Dock = DockStyle.Fill;
            BuildLayout();
            // Runs after BuildLayout so the child controls created there already exist.
            PaletteTheme.Apply(this);
        }

        private void BuildLayout()
        {
            // The flow panel auto-sizes vertically inside this scrolling panel, so content taller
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

            var header = new Label
            {
                Text = "EXPORT FOR SCHEDULES AND TRACKING",
                Font = PaletteTheme.SectionHeader,
                ForeColor = TextPrimary,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 2)
            };
            flow.Controls.Add(header);

            var descLabel = new Label
            {
                Text = "Export the imported SolarEdge strings for downstream schedules, QA, and project tracking. Cable schedule and homerun exports stay in the classic Branch electrical workflow because those require Branch-owned electrical properties.",
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(400, 0),
                Margin = new Padding(0, 0, 0, 8)
            };
            flow.Controls.Add(descLabel);

            // With AutoSize and GrowAndShrink the button's size follows its text; MinimumSize
            // keeps it at least 28 pixels tall.
            _btnStringData = new Button
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4), MinimumSize = new System.Drawing.Size(0, 28),
                Text = "Export String Data (JSON)", Size = new System.Drawing.Size(190, 32),
                FlatStyle = FlatStyle.Flat, Font = PaletteTheme.SectionHeader,
                ForeColor = PaletteTheme.OnPrimary, BackColor = BrandBlue,
                Margin = new Padding(0, 2, 0, 8)
            };
            _btnStringData.FlatAppearance.BorderSize = 0;
            _btnStringData.Click += BtnStringData_Click;
            flow.Controls.Add(_btnStringData);

            _statusLabel = new Label
            {
                Text = "", Font = PaletteTheme.Helper, ForeColor = TextSecondary, AutoSize = true,
                MaximumSize = new System.Drawing.Size(400, 0),
                Margin = new Padding(0, 0, 0, 8)
            };
            flow.Controls.Add(_statusLabel);

            _detailLabel = new Label
            {
                Text = "This flow skips the combiner, homerun, and cable-schedule gates. Inverters are placed only if you answered Yes at import, or later with AddInverter. Use Rooftop or Ground Mount (Electrical) when Branch is responsible for those calculations.",
                Font = PaletteTheme.Helper, ForeColor = TextSecondary, AutoSize = true,
                MaximumSize = new System.Drawing.Size(400, 0),
                Margin = new Padding(0, 0, 0, 0)
            };
            flow.Controls.Add(_detailLabel);

            // Replaces the fixed 400-pixel wrap width with the flow's client width minus its 24
            // pixels of horizontal padding; a 300-pixel-wide flow wraps labels at 276.
            flow.SizeChanged += (s, e) =>
            {
                int maxW = flow.ClientSize.Width - flow.Padding.Horizontal;
                descLabel.MaximumSize = new System.Drawing.Size(maxW, 0);
                _statusLabel.MaximumSize = new System.Drawing.Size(maxW, 0);
                _detailLabel.MaximumSize = new System.Drawing.Size(maxW, 0);
            };

            scroll.Controls.Add(flow);
            Controls.Add(scroll);
        }

        /// <summary>
        /// Deactivate does nothing, so any command subscription left pending keeps running after
        /// the user leaves the step.
        /// </summary>
        public void Activate() => RefreshCounts();
        public void Deactivate() { }

        private void BtnStringData_Click(object sender, System.EventArgs e)
        {
            if (_commandInFlight) return;
            // Rereads the drawing first so the gate reflects the current state rather than the
            // state at the last activation.
            RefreshCounts();
            SolarEdgeImportGateResult gate = CurrentGate;
            // A failing gate sends nothing and shows the gate's reason in the warning colour.
            if (!gate.IsReady) {
                _statusLabel.Text = gate.Message;
                _statusLabel.ForeColor = WarningOrange;
                return;
            }
            LockButton("Select the strings to export in the drawing, then press Enter. Only the strings you select are exported.");
            // Handlers are attached before the command is queued so its end, cancel or fail event
            // is not missed.
            SubscribeCommandRefresh("StringData");
            SendCommand("StringData");
        }

        private void RefreshCounts()
        {
            try {
                Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // With no active document the fields are reset, which the gate reports as
                // MissingImportedStrings.
                if (doc == null) {
                    _stringCount = 0;
                    _importedStringCount = 0;
                    _duplicateStringCount = 0;
                    _importConfirmed = false;
                    UpdateStatus();
                    return;
                }
                // The lock is held while both the database counts and the drawing properties are
                // read.
                using (doc.LockDocument()) {
                    PaletteDrawingCounts.DrawingCountSnapshot counts = PaletteDrawingCounts.ReadSnapshot(doc.Database, true);
                    _stringCount = counts.StringPolylineCount;
                    _duplicateStringCount = counts.DuplicateStringPolylineCount;
                    DrawingProperties properties = new DrawingProperties();
                    _importConfirmed = properties.Default.SolarEdgePdfImportConfirmed;
                    _importedStringCount = properties.Default.SolarEdgeImportedStringCount;
                }
            } catch { _stringCount = 0; _importedStringCount = 0; _duplicateStringCount = 0; _importConfirmed = false; }
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            SolarEdgeImportGateResult gate = CurrentGate;
            // The null checks let this run safely before BuildLayout has created the controls.
            if (_statusLabel != null) {
                _statusLabel.Text = gate.IsReady
                    ? $"Ready to export {_stringCount} imported SolarEdge string(s)."
                    : gate.Message;
                _statusLabel.ForeColor = gate.IsReady ? SuccessGreen : WarningOrange;
            }
            // The button is enabled only when no export is pending and the gate is ready.
            if (_btnStringData != null) _btnStringData.Enabled = !_commandInFlight && gate.IsReady;
            // Tells the palette controller that CanAdvance may have changed; errors from the
            // controller are ignored.
            try { PaletteController.Instance?.NotifyStepStateChanged(); } catch { }
        }

        private bool HasConfirmedImportedStrings()
        {
            try {
                Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return false;
                using (doc.LockDocument()) {
                    DrawingProperties properties = new DrawingProperties();
                    PaletteDrawingCounts.DrawingCountSnapshot counts = PaletteDrawingCounts.ReadSnapshot(doc.Database, true);
                    return SolarEdgeImportGate.Evaluate(properties.Default, counts.StringPolylineCount, counts.DuplicateStringPolylineCount).IsReady;
                }
            } catch (System.Exception ex) {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\n[Palette/{StepName}] prerequisite check failed: {ex.GetType().Name}: {ex.Message}\n");
                return false;
            }
        }

        private void LockButton(string status)
        {
            _commandInFlight = true;
            if (_btnStringData != null) _btnStringData.Enabled = false;
            if (_statusLabel != null) {
                _statusLabel.Text = status;
                _statusLabel.ForeColor = BrandBlue;
            }
        }

        /// <summary>
        /// Enables the button unconditionally; refreshOnce then calls RefreshCounts, whose
        /// UpdateStatus disables it again if the gate is not ready.
        /// </summary>
        private void UnlockButton()
        {
            _commandInFlight = false;
            if (_btnStringData != null) _btnStringData.Enabled = true;
        }

        private void SubscribeCommandRefresh(string expectedCommand)
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Without a document nothing is subscribed and the button is released at once;
            // SendCommand then also returns without sending.
            if (doc == null) { UnlockButton(); return; }

            // Declared before the lambdas so refreshOnce can capture it and dispose the dispatch
            // handle assigned later by a handler.
            System.IDisposable refreshDispatch = null;
            Autodesk.AutoCAD.ApplicationServices.CommandEventHandler onDone = null;
            Autodesk.AutoCAD.ApplicationServices.CommandEventHandler onFail = null;
            // Each step is wrapped separately so a failure in UnlockButton cannot skip the
            // recount.
            System.Action refreshOnce = () => {
                refreshDispatch?.Dispose();
                try { UnlockButton(); } catch { }
                try { RefreshCounts(); } catch { }
            };
            // Detaches all three handlers, so whichever event arrives first is the only one acted
            // on.
            System.Action unsubscribe = () => {
                doc.CommandEnded -= onDone;
                doc.CommandCancelled -= onFail;
                doc.CommandFailed -= onFail;
            };

            // Other commands ending in the meantime are ignored and leave the handlers attached
            // until the expected command ends.
            onDone = (s, ea) => {
                if (!string.Equals(ea.GlobalCommandName, expectedCommand, System.StringComparison.OrdinalIgnoreCase)) return;
                unsubscribe();
                refreshDispatch = PaletteUiDispatch.RunOnceWhenIdleOrPumped(refreshOnce, RefreshFallbackMs);
            };
            // One handler serves both CommandCancelled and CommandFailed, and does the same work
            // as onDone: a cancelled export still unlocks and recounts.
            onFail = (s, ea) => {
                if (!string.Equals(ea.GlobalCommandName, expectedCommand, System.StringComparison.OrdinalIgnoreCase)) return;
                unsubscribe();
                refreshDispatch = PaletteUiDispatch.RunOnceWhenIdleOrPumped(refreshOnce, RefreshFallbackMs);
            };

            doc.CommandEnded += onDone;
            doc.CommandCancelled += onFail;
            doc.CommandFailed += onFail;
        }

        private void SendCommand(string commandName)
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // Moves focus from the palette to the main window before the command is queued.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Focus();
            // The two escape characters cancel any running command, and the newline submits the
            // name; the flags activate the document, skip wrapping up the inactive document, and
            // do not echo the command.
            doc.SendStringToExecute("\x1B\x1B" + commandName + "\n", true, false, false);
        }
    }
}
