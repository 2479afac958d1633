/*
 * Shows a wizard step that reads panel-group and string-polyline counts from the active AutoCAD
 * drawing, together with the stored SolarEdge import state, and checks them against an import
 * gate. RefreshCounts locks the active document and reads a count snapshot and the drawing
 * properties into private fields. UpdateLabels then renders those fields, and the palette
 * controller is notified. CanAdvance evaluates the gate from those cached fields, so it reflects
 * the last refresh. HasDrawingPrerequisites instead re-reads the drawing on every call. Activate
 * runs the refresh, so the counts are re-read each time the step is shown.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio.Palette.Steps
{
    public class SolarEdgeReviewStepPanel : UserControl, IStepPanel
    {
        private static readonly Color BrandBlue = PaletteTheme.Primary;

        /// <summary>
        /// Values cached by the last RefreshCounts; they are all reset to zero or false when there
        /// is no active document or the read throws.
        /// </summary>
        private int _panelGroupCount;
        private int _panelCount;
        private int _stringCount;
        private int _importedStringCount;
        private int _duplicateStringCount;
        private bool _importConfirmed;

        private Label _summaryLabel;
        private Label _panelGroupLabel;
        private Label _stringLabel;
        private Label _scopeLabel;
        private Button _btnRefresh;
        private static readonly Color TextPrimary = PaletteTheme.TextPrimary;
        private static readonly Color TextSecondary = PaletteTheme.TextSecondary;
        private static readonly Color SuccessGreen = PaletteTheme.Primary;
        private static readonly Color WarningOrange = PaletteTheme.Warning;

        public string StepName => "Review Counts";
        public string StepNumber => "3";
        public UserControl Control => this;
        public StepStatus Status { get; set; }
        /// <summary>
        /// Reads the cached fields through CurrentGate, so the answer stays as it was until
        /// RefreshCounts runs again.
        /// </summary>
        public bool CanAdvance => CurrentGate.IsReady;
        public bool HasDrawingPrerequisites() => HasConfirmedImportedStrings();
        /// <summary>
        /// Recomputed on each access from the four cached fields; nothing about the gate result
        /// itself is stored.
        /// </summary>
        private SolarEdgeImportGateResult CurrentGate =>
            SolarEdgeImportGate.Evaluate(
                _importConfirmed,
                _stringCount,
                _importedStringCount,
                _duplicateStringCount);

        public SolarEdgeReviewStepPanel()
        {
            BackColor = PaletteTheme.Surface;
            Dock = DockStyle.Fill;

            BuildLayout();
            // Runs after BuildLayout because _btnRefresh is only created there; calling it earlier
            // would pass a null button.
            PaletteTheme.StylePrimary(_btnRefresh);

            PaletteTheme.Apply(this);
        }

        private void BuildLayout()
        {
            var scrollHost = new Panel { Dock = DockStyle.Fill, AutoScroll = true };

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
                Text = "REVIEW IMPORTED COUNTS",
                Font = PaletteTheme.SectionHeader,
                ForeColor = TextPrimary,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 2)
            };
            flow.Controls.Add(header);

            _summaryLabel = new Label
            {
                Text = "Checking imported SolarEdge objects...",
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Margin = new Padding(0, 0, 0, 8)
            };
            flow.Controls.Add(_summaryLabel);

            _panelGroupLabel = new Label
            {
                Text = "",
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Margin = new Padding(0, 0, 0, 4)
            };
            flow.Controls.Add(_panelGroupLabel);

            _stringLabel = new Label
            {
                Text = "",
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Margin = new Padding(0, 0, 0, 8)
            };
            flow.Controls.Add(_stringLabel);

            _scopeLabel = new Label
            {
                Text = "This step is a Branch-side count check only. SolarEdge remains responsible for the electrical design, inverter allocation, and optimizer/stringing decisions represented in the PDF.",
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Margin = new Padding(0, 0, 0, 8)
            };
            flow.Controls.Add(_scopeLabel);

            _btnRefresh = new Button
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4),
                MinimumSize = new Size(0, 28),
                Text = "Refresh Counts",
                Size = new Size(130, 28),
                FlatStyle = FlatStyle.Flat,
                Font = PaletteTheme.Helper,
                ForeColor = BrandBlue,
                BackColor = PaletteTheme.Surface,
                Margin = new Padding(0, 0, 0, 0)
            };
            _btnRefresh.FlatAppearance.BorderColor = BrandBlue;
            _btnRefresh.Click += (s, e) => RefreshCounts();
            flow.Controls.Add(_btnRefresh);

            flow.SizeChanged += (s, e) =>
            {
                // Wrap width is the flow's client width minus its left and right padding: a 300 px
                // wide flow with 12 + 12 padding gives labels a 276 px limit.
                int w = flow.ClientSize.Width - flow.Padding.Horizontal;
                _summaryLabel.MaximumSize = new Size(w, 0);
                _panelGroupLabel.MaximumSize = new Size(w, 0);
                _stringLabel.MaximumSize = new Size(w, 0);
                _scopeLabel.MaximumSize = new Size(w, 0);
            };

            // The flow is docked top and auto-sized inside an AutoScroll panel, so content taller
            // than the palette becomes scrollable instead of clipped.
            scrollHost.Controls.Add(flow);
            this.Controls.Add(scrollHost);
        }

        public void Activate()
        {
            RefreshCounts();
        }

        public void Deactivate()
        {
        }

        private void RefreshCounts()
        {
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                // With no open document the fields are cleared and the labels updated here,
                // because the early return skips the UpdateLabels call at the end of the try.
                if (doc == null)
                {
                    _panelGroupCount = 0;
                    _panelCount = 0;
                    _stringCount = 0;
                    _importedStringCount = 0;
                    _duplicateStringCount = 0;
                    _importConfirmed = false;
                    UpdateLabels();
                    return;
                }
                // The palette runs outside a command, so the document is locked for the database
                // read.
                using (doc.LockDocument())
                {
                    var counts = PaletteDrawingCounts.ReadSnapshot(doc.Database, true);
                    _panelGroupCount = counts.PanelGroupCount;
                    _panelCount = counts.PanelGroupPanelCount;
                    _stringCount = counts.StringPolylineCount;
                    _duplicateStringCount = counts.DuplicateStringPolylineCount;
                    // Stored import state is read inside the same lock as the counts, so both
                    // describe the drawing at the same moment.
                    var state = new DrawingProperties();
                    _importConfirmed = state.Default.SolarEdgePdfImportConfirmed;
                    _importedStringCount = state.Default.SolarEdgeImportedStringCount;
                }
            }
            catch
            {
                // Any failure during the read leaves the same cleared state as a missing document
                // rather than keeping stale counts.
                _panelGroupCount = 0;
                _panelCount = 0;
                _stringCount = 0;
                _importedStringCount = 0;
                _duplicateStringCount = 0;
                _importConfirmed = false;
            }
            // Reached after both a successful read and a caught failure, so the labels always
            // match the current field values.
            UpdateLabels();
            try
            {
                // Lets the controller re-check this step's state; errors here are swallowed so a
                // refresh from the button click never throws out of the handler.
                var ctrl = PaletteController.Instance;
                if (ctrl != null)
                    ctrl.NotifyStepStateChanged();
            }
            catch
            {
            }
        }

        private void UpdateLabels()
        {
            var gate = CurrentGate;

            // The null checks cover a call before BuildLayout has created the labels.
            if (_summaryLabel != null)
            {
                _summaryLabel.Text = gate.IsReady
                    ? "Imported SolarEdge objects are present. Compare these counts with the PDF before exporting."
                    : gate.Message;
                _summaryLabel.ForeColor = gate.IsReady ? SuccessGreen : WarningOrange;
            }

            if (_panelGroupLabel != null)
            {
                _panelGroupLabel.Text = $"Panel-group match base: {_panelGroupCount} group(s), {_panelCount} panel(s).";
                // Zero panel groups is flagged in warning colour on its own, independent of
                // whether the gate is ready.
                _panelGroupLabel.ForeColor = _panelGroupCount > 0 ? TextSecondary : WarningOrange;
            }

            if (_stringLabel != null)
            {
                // Messages are chosen in priority order: a changed string count first, then
                // duplicates, then confirmed versus unconfirmed. For example, a confirmed import
                // that recorded 12 strings while the drawing now holds 10 gives "expected 12,
                // found 10".
                _stringLabel.Text = gate.Status == SolarEdgeImportGateStatus.ImportedStringCountChanged
                    ? $"Imported strings changed: expected {_importedStringCount}, found {_stringCount}."
                    : gate.Status == SolarEdgeImportGateStatus.DuplicateImportedStrings
                        ? $"Duplicate imported strings found: {_duplicateStringCount} duplicate object(s)."
                        : _importConfirmed
                            ? $"Imported strings available for schedules/tracking: {_stringCount}."
                            : $"Unconfirmed strings on string layer: {_stringCount}.";
                // Colour follows gate readiness only, so the ready message is green even when
                // another label shows a warning.
                _stringLabel.ForeColor = gate.IsReady ? SuccessGreen : WarningOrange;
            }
        }

        /// <summary>
        /// Uses the Evaluate overload that takes the stored drawing properties directly and reads
        /// fresh counts, so its result can differ from CanAdvance until the next refresh.
        /// </summary>
        private bool HasConfirmedImportedStrings()
        {
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                    return false;

                using (doc.LockDocument())
                {
                    var state = new DrawingProperties();
                    var counts = PaletteDrawingCounts.ReadSnapshot(doc.Database, true);
                    return SolarEdgeImportGate.Evaluate(
                        state.Default,
                        counts.StringPolylineCount,
                        counts.DuplicateStringPolylineCount).IsReady;
                }
            }
            catch (Exception ex)
            {
                // The failure is written to the active document's command line when one exists,
                // and the check reports not ready.
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                    $"\n[Palette/{StepName}] prerequisite check failed: {ex.GetType().Name}: {ex.Message}\n");
                return false;
            }
        }
    }
}
