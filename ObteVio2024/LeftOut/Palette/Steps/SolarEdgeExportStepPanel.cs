/*
 * Shows whether the imported SolarEdge strings in the active drawing pass the import gate, and
 * runs the StringData export command when they do. RefreshCounts reads string-polyline counts and
 * import markers from the drawing into cached fields. CurrentGate turns those fields into a
 * SolarEdgeImportGateResult, which drives the status text, the button's enabled state and
 * CanAdvance. A click locks the button, subscribes to the command's end, cancel and failure
 * events, then sends the command. The first matching event detaches the handlers and schedules a
 * refresh that unlocks the button and re-evaluates the gate.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio.Palette.Steps
{
    /// <summary>
    /// SolarEdge export and tracking step. This replaces the legacy Branch exporter
    /// flow for imported SolarEdge one-line data because this data is not shaped like
    /// legacy branch electrical observations.
    /// </summary>
    public class SolarEdgeExportStepPanel : UserControl, IStepPanel
    {
        private static readonly Color BrandBlue = PaletteTheme.Primary;
        private static readonly Color TextPrimary = PaletteTheme.TextPrimary;
        private static readonly Color TextSecondary = PaletteTheme.TextSecondary;
        private static readonly Color SuccessGreen = PaletteTheme.Primary;
        private static readonly Color WarningOrange = PaletteTheme.Warning;

        /// <summary>
        /// This value is passed as the time argument to PaletteUiDispatch.RunOnceWhenIdleOrPumped
        /// when scheduling the post-command refresh.
        /// </summary>
        private const int RefreshFallbackMs = 750;

        /// <summary>
        /// These cached values are rewritten by each RefreshCounts and reset to zero or false when
        /// there is no drawing or reading it fails.
        /// </summary>
        private int _stringCount;
        private int _importedStringCount;
        private int _duplicateStringCount;
        private bool _importConfirmed;
        /// <summary>
        /// Set by LockButton and cleared by UnlockButton; while it is set, clicks are ignored and
        /// UpdateStatus keeps the button disabled.
        /// </summary>
        private bool _commandInFlight;

        private Button _btnStringData;
        private Label _statusLabel;
        private Label _detailLabel;

        #region IStepPanel

        public string StepName => "Export / Tracking";
        public string StepNumber => "4";
        public UserControl Control => this;
        public StepStatus Status { get; set; }
        /// <summary>
        /// Uses the cached counts, so it reflects the drawing as of the last RefreshCounts rather
        /// than reading the drawing again.
        /// </summary>
        public bool CanAdvance => CurrentGate.IsReady;

        /// <summary>
        /// Unlike CanAdvance, this reads the drawing afresh each time it is called.
        /// </summary>
        public bool HasDrawingPrerequisites()
        {
            return HasConfirmedImportedStrings();
        }
        
        #endregion

        /// <summary>
        /// The gate is re-evaluated from the four cached fields on every access; nothing caches the
        /// result itself.
        /// </summary>
        private SolarEdgeImportGateResult CurrentGate =>
            SolarEdgeImportGate.Evaluate(
                _importConfirmed,
                _stringCount,
                _importedStringCount,
                _duplicateStringCount);

        public SolarEdgeExportStepPanel()
        {
            BackColor = PaletteTheme.Surface;
            Dock = DockStyle.Fill;
            BuildLayout();
            PaletteTheme.Apply(this);
        }

        private void BuildLayout()
        {
            var scrollPanel = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true
            };

            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(12, 8, 12, 8)
            };

            var title = new Label
            {
                Text = "EXPORT FOR SCHEDULES AND TRACKING",
                Font = PaletteTheme.SectionHeader,
                ForeColor = TextPrimary,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 2)
            };
            flow.Controls.Add(title);

            var descLabel = new Label
            {
                Text = "Export the imported SolarEdge strings for downstream schedules, QA, and project tracking. Cable schedule and homerun exports stay in the classic Branch electrical workflow because those require Branch-owned electrical properties.",
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Margin = new Padding(0, 0, 0, 8)
            };
            flow.Controls.Add(descLabel);

            // FlatAppearance = { BorderSize = 0 } sets a property on the button's existing
            // FlatAppearance object rather than assigning a new one.
            _btnStringData = new Button
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4),
                MinimumSize = new Size(0, 28),
                Text = "Export String Data (JSON)",
                Size = new Size(190, 32),
                FlatStyle = FlatStyle.Flat,
                Font = PaletteTheme.SectionHeader,
                ForeColor = PaletteTheme.OnPrimary,
                BackColor = BrandBlue,
                Margin = new Padding(0, 2, 0, 8),
                FlatAppearance = { BorderSize = 0 }
            };
            _btnStringData.Click += BtnStringData_Click;
            flow.Controls.Add(_btnStringData);

            _statusLabel = new Label
            {
                Text = "",
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Margin = new Padding(0, 0, 0, 8)
            };
            flow.Controls.Add(_statusLabel);

            _detailLabel = new Label
            {
                Text = "This flow skips the combiner, homerun, and cable-schedule gates. " +
                       "Inverters are placed only if you answered Yes at import, or later with AddInverter. " +
                       "Use Rooftop or Ground Mount (Electrical) when Branch is responsible for those calculations.",
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Margin = new Padding(0, 0, 0, 0)
            };
            flow.Controls.Add(_detailLabel);

            // Keeps the three wrapping labels at the available inner width whenever the flow panel
            // resizes.
            flow.SizeChanged += (s, e) =>
            {
                int w = flow.ClientSize.Width - flow.Padding.Horizontal;
                descLabel.MaximumSize = new Size(w, 0);
                _statusLabel.MaximumSize = new Size(w, 0);
                _detailLabel.MaximumSize = new Size(w, 0);
            };

            scrollPanel.Controls.Add(flow);
            Controls.Add(scrollPanel);
        }

        /// <summary>
        /// Counts are re-read each time the step is shown, so edits made elsewhere in the drawing
        /// are picked up.
        /// </summary>
        public void Activate()
        {
            RefreshCounts();
        }

        public void Deactivate()
        {
            // No persisted fields on this screen.
        }

        /// <summary>
        /// Refreshes the counts first so the gate reflects the drawing at click time. If the gate
        /// is not ready, it shows the gate's message in warning colour and stops. Otherwise it
        /// subscribes to the command events before sending the command, because SendStringToExecute
        /// only queues the command to run later.
        /// </summary>
        private void BtnStringData_Click(object sender, System.EventArgs e)
        {
            if (_commandInFlight) return;

            RefreshCounts();
            var gate = CurrentGate;
            if (!gate.IsReady)
            {
                _statusLabel.Text = gate.Message;
                _statusLabel.ForeColor = WarningOrange;
                return;
            }

            LockButton("Select the strings to export in the drawing, then press Enter. Only the strings you select are exported.");
            SubscribeCommandRefresh("StringData");
            SendCommand("StringData");
        }

        /// <summary>
        /// Every path ends with exactly one UpdateStatus call: the no-document path calls it before
        /// returning, and the success and error paths reach the call at the end.
        /// </summary>
        private void RefreshCounts()
        {
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                {
                    _stringCount = 0;
                    _importedStringCount = 0;
                    _duplicateStringCount = 0;
                    _importConfirmed = false;
                    UpdateStatus();
                    return;
                }

                using (doc.LockDocument())
                {
                    // The string and duplicate counts come from the drawing geometry, while the
                    // confirmation flag and the expected count come from the stored drawing
                    // properties.
                    var snapshot = PaletteDrawingCounts.ReadSnapshot(doc.Database, true);
                    _stringCount = snapshot.StringPolylineCount;
                    _duplicateStringCount = snapshot.DuplicateStringPolylineCount;

                    var drawingProperties = new DrawingProperties();
                    _importConfirmed = drawingProperties.Default.SolarEdgePdfImportConfirmed;
                    _importedStringCount = drawingProperties.Default.SolarEdgeImportedStringCount;
                }
            }
            catch
            {
                _stringCount = 0;
                _importedStringCount = 0;
                _duplicateStringCount = 0;
                _importConfirmed = false;
            }

            UpdateStatus();
        }

        /// <summary>
        /// Pushes the current gate result into the label colour and text and the button's enabled
        /// state, then notifies the palette controller. Errors from the controller are swallowed so
        /// they cannot interrupt the status update.
        /// </summary>
        private void UpdateStatus()
        {
            var gate = CurrentGate;

            if (_statusLabel != null)
            {
                // For example, a ready gate with 12 strings shows "Ready to export 12 imported
                // SolarEdge string(s).".
                _statusLabel.Text = gate.IsReady
                    ? $"Ready to export {_stringCount} imported SolarEdge string(s)."
                    : gate.Message;
                _statusLabel.ForeColor = gate.IsReady ? SuccessGreen : WarningOrange;
            }

            // The button is enabled only when no export is running and the gate is ready.
            if (_btnStringData != null)
                _btnStringData.Enabled = !_commandInFlight && gate.IsReady;

            try { PaletteController.Instance?.NotifyStepStateChanged(); } catch { }
        }

        /// <summary>
        /// Uses the Evaluate overload that takes the stored defaults directly. A failure is written
        /// to the command line and treated as not ready.
        /// </summary>
        private bool HasConfirmedImportedStrings()
        {
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return false;

                using (doc.LockDocument())
                {
                    var drawingProperties = new DrawingProperties();
                    var snapshot = PaletteDrawingCounts.ReadSnapshot(doc.Database, true);
                    return SolarEdgeImportGate.Evaluate(
                        drawingProperties.Default,
                        snapshot.StringPolylineCount,
                        snapshot.DuplicateStringPolylineCount).IsReady;
                }
            }
            catch (System.Exception ex)
            {
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                    $"\n[Palette/{StepName}] prerequisite check failed: {ex.GetType().Name}: {ex.Message}\n");
                return false;
            }
        }

        /// <summary>
        /// Marks an export as running, disables the button and shows the selection instruction in
        /// brand colour.
        /// </summary>
        private void LockButton(string status)
        {
            _commandInFlight = true;
            if (_btnStringData != null)
                _btnStringData.Enabled = false;

            if (_statusLabel != null)
            {
                _statusLabel.Text = status;
                _statusLabel.ForeColor = BrandBlue;
            }
        }

        /// <summary>
        /// Enables the button unconditionally; Finish then calls RefreshCounts, whose UpdateStatus
        /// disables the button again if the gate is no longer ready.
        /// </summary>
        private void UnlockButton()
        {
            _commandInFlight = false;
            if (_btnStringData != null)
                _btnStringData.Enabled = true;
        }

        /// <summary>
        /// Local handlers capture the document and the expected command name. Only the first end,
        /// cancel or failure of that command counts; it detaches all three handlers so one run
        /// schedules one refresh. CommandFailed shares the cancel handler. With no active document
        /// the button is unlocked at once, since SendCommand will also do nothing.
        /// </summary>
        private void SubscribeCommandRefresh(string expectedCommand)
        {
            // Captured so Finish can dispose the dispatch handle once the refresh has run.
            IDisposable refreshDispatch = null;
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                UnlockButton();
                return;
            }

            void onCommandEnded(object s, CommandEventArgs ea)
            {
                // Events from other commands are ignored; the name match is case-insensitive.
                if (!string.Equals(ea.GlobalCommandName, expectedCommand,
                    System.StringComparison.OrdinalIgnoreCase))
                    return;

                // Detaching before scheduling keeps a later matching event from queuing a second
                // refresh.
                Detach();
                refreshDispatch = PaletteUiDispatch.RunOnceWhenIdleOrPumped(() =>
                {
                    Finish();
                }, RefreshFallbackMs);
            }

            void onCommandCancelled(object s, CommandEventArgs ea)
            {
                if (!string.Equals(ea.GlobalCommandName, expectedCommand,
                    System.StringComparison.OrdinalIgnoreCase))
                    return;

                Detach();
                refreshDispatch = PaletteUiDispatch.RunOnceWhenIdleOrPumped(() =>
                {
                    Finish();
                }, RefreshFallbackMs);
            }

            void Finish()
            {
                // Each step is guarded separately, so a failure while unlocking does not prevent
                // the counts from being refreshed.
                refreshDispatch?.Dispose();
                try { UnlockButton(); } catch { }
                try { RefreshCounts(); } catch { }
            }

            void Detach()
            {
                doc.CommandEnded -= onCommandEnded;
                doc.CommandCancelled -= onCommandCancelled;
                doc.CommandFailed -= onCommandCancelled;
            }

            // The handlers are attached only after all the local functions are defined, so Detach
            // can remove exactly these delegates.
            doc.CommandEnded += onCommandEnded;
            doc.CommandCancelled += onCommandCancelled;
            doc.CommandFailed += onCommandCancelled;
        }

        /// <summary>
        /// Same behaviour as the settings panel: Escape characters cancel any running command
        /// before the new command name is submitted.
        /// </summary>
        private void SendCommand(string commandName)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Application.MainWindow.Focus();
            doc.SendStringToExecute("\x1B\x1B" + commandName + "\n", true, false, false);
        }
    }
}
