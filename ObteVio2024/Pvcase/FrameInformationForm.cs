/*
 * Modal dialog that shows the active frame preset and drawing-derived layout totals as read-only
 * text and lets the user edit and persist park parameters. The constructor builds every control in
 * BuildUi and then fills them in LoadFields, so the control fields must exist before LoadFields
 * runs. LoadFields reads the preset store and the park store. When a document is active, it also
 * reads metrics computed from that document's database under a document lock. Save parses the
 * editable boxes with invariant culture into a new ParkParams and writes it through the park
 * store, while Copy puts the current text of every box on the clipboard.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace ObteVio.Pvcase
{
    /// <summary>
    /// Modal info panel.
    /// Shows active frame preset params, editable park params, and drawing-derived stats.
    /// </summary>
    public sealed class FrameInformationForm : Form
    {
        /// <summary>
        /// Kept for the dialog's lifetime: the preset store is only read, and the park store is
        /// read when the dialog opens and written on Save.
        /// </summary>
        private readonly FramePresetStore _presetStore;
        private readonly ParkParamsStore  _parkStore;

        // Active preset fields
        private TextBox _txtPresetName;
        /// <summary>
        /// Read-only boxes filled once in LoadFields; their text, not the preset object, is what
        /// CopySummaryToClipboard reports.
        /// </summary>
        private TextBox _txtModuleL, _txtModuleW, _txtModuleT, _txtModulePower;
        private TextBox _txtFrameType, _txtFrameOrient;
        private TextBox _txtRows, _txtCols;
        private TextBox _txtTilt;
        private TextBox _txtHGap, _txtVGap;
        private TextBox _txtFramePower;

        // Editable park params
        private TextBox _txtShadingAngle, _txtFlatPitch, _txtMinPitch, _txtMaxPitch;
        private TextBox _txtColSpacing, _txtAzimuth;
        /// <summary>
        /// Item index 0 is Portrait and index 1 is Landscape; LoadFields relies on that order when
        /// it sets SelectedIndex.
        /// </summary>
        private ComboBox _cmbParkOrient;

        // Drawing-derived
        private TextBox _txtRowCount, _txtTotalKwp, _txtTotalPiles;
        /// <summary>
        /// Multiline box holding one line per frame type as built by FormatFrameTypes, or "-" when
        /// there is nothing to show.
        /// </summary>
        private TextBox _txtFrameTypes;   // breakdown by frame type variant

        /// <param name="presetStore">Shared preset store instance.</param>
        /// <param name="parkStore">Shared park params store instance.</param>
        public FrameInformationForm(FramePresetStore presetStore, ParkParamsStore parkStore)
        {
            // A null argument gets a fresh store instead of failing, so the dialog still opens,
            // but that instance is then not shared with the caller.
            _presetStore = presetStore ?? new FramePresetStore();
            _parkStore   = parkStore   ?? new ParkParamsStore();

            // Order matters: LoadFields writes into the controls that BuildUi creates.
            BuildUi();
            LoadFields();
        }

        /// <summary>Programmatically constructs all controls, labels, and button wiring.</summary>
        private void BuildUi()
        {
            // ── Form shell ───────────────────────────────────────────────────────
            Text            = "Frame information";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox     = false;
            MinimizeBox     = false;
            StartPosition   = FormStartPosition.CenterParent;
            // The 660-pixel client height fits the four groups plus the button row, which lands at
            // y 634.
            ClientSize      = new Size(440, 660);

            // Running vertical offset: each section advances it by its height plus a 6-pixel gap,
            // or 8 before the buttons. For example, 10 becomes 38 after the preset bar and 149
            // after the module group.
            int y = 10;

            // Preset name bar
            Controls.Add(new Label { Text = "Active preset", Left = 12, Top = y + 4, Width = 90 });
            _txtPresetName = ReadOnlyBox(110, y, 200);
            Controls.Add(_txtPresetName);
            y += 28;

            // ── Module params group ──────────────────────────────────────────────
            var gbModule = new GroupBox { Text = "Module params", Left = 10, Top = y, Width = 415, Height = 105 };
            // The row and col arguments pick a cell in a two-column grid inside the group, so
            // Power sits in row 0 of the right column beside Length.
            _txtModuleL     = AddRO(gbModule, "Length (m)",   0);
            _txtModuleW     = AddRO(gbModule, "Width (m)",    1);
            _txtModuleT     = AddRO(gbModule, "Thickness (m)",2);
            _txtModulePower = AddRO(gbModule, "Power (Wp)",   0, col: 1);
            Controls.Add(gbModule);
            y += gbModule.Height + 6;

            // ── Frame params group ───────────────────────────────────────────────
            var gbFrame = new GroupBox { Text = "Frame params", Left = 10, Top = y, Width = 415, Height = 165 };
            _txtFrameType   = AddRO(gbFrame, "Framing type",    0);
            _txtFrameOrient = AddRO(gbFrame, "Orientation",     1);
            _txtRows        = AddRO(gbFrame, "Rows",            2);
            _txtCols        = AddRO(gbFrame, "Columns",         3);
            _txtTilt        = AddRO(gbFrame, "Tilt (°)",        0, col: 1);
            _txtHGap        = AddRO(gbFrame, "H-gap (m)",       1, col: 1);
            _txtVGap        = AddRO(gbFrame, "V-gap (m)",       2, col: 1);
            _txtFramePower  = AddRO(gbFrame, "Frame power (kWp)", 3, col: 1);
            Controls.Add(gbFrame);
            y += gbFrame.Height + 6;

            // ── Park params group (editable) ─────────────────────────────────────
            var gbPark = new GroupBox { Text = "Park params (editable)", Left = 10, Top = y, Width = 415, Height = 165 };
            _txtShadingAngle = AddRW(gbPark, "Shading limit (°)", 0);
            _txtFlatPitch    = AddRW(gbPark, "Flat pitch (m)",    1);
            _txtMinPitch     = AddRW(gbPark, "Min pitch (m)",     2);
            _txtMaxPitch     = AddRW(gbPark, "Max pitch (m)",     3);
            _txtColSpacing   = AddRW(gbPark, "Column spc (m)",    0, col: 1);
            _txtAzimuth      = AddRW(gbPark, "Azimuth (°)",       1, col: 1);

            // Frame orientation combo
            int cmbRow = 2;
            // Uses the same row formula as AddRow (top 28 + row × 32) so the label and combo line
            // up with row 2 of the right column; the combo is placed by hand at x 310.
            gbPark.Controls.Add(new Label { Text = "Frame orient.", Left = 215, Top = 28 + cmbRow * 32 + 3, Width = 90 });
            _cmbParkOrient = new ComboBox
            {
                Left = 310, Top = 28 + cmbRow * 32, Width = 80,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // This item order fixes the indexes used in LoadFields: 0 is Portrait and 1 is
            // Landscape.
            _cmbParkOrient.Items.AddRange(new object[] { "Portrait", "Landscape" });
            gbPark.Controls.Add(_cmbParkOrient);
            Controls.Add(gbPark);
            y += gbPark.Height + 6;

            // ── Drawing group ────────────────────────────────────────────────────
            var gbDraw = new GroupBox { Text = "Frame row params (from drawing)", Left = 10, Top = y, Width = 415, Height = 135 };
            _txtRowCount   = AddRO(gbDraw, "Rows in dwg", 0);
            _txtTotalKwp   = AddRO(gbDraw, "Total kWp",   1);
            _txtTotalPiles = AddRO(gbDraw, "Total piles",  0, col: 1);
            gbDraw.Controls.Add(new Label { Text = "Frame types", Left = 10, Top = 92, Width = 100 });
            _txtFrameTypes = new TextBox
            {
                Left = 110, Top = 88, Width = 280, Height = 38,
                ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical,
                BackColor = SystemColors.Control
            };
            gbDraw.Controls.Add(_txtFrameTypes);
            Controls.Add(gbDraw);
            y += gbDraw.Height + 8;

            // ── Buttons ──────────────────────────────────────────────────────────
            var btnCopy  = new Button { Text = "Copy",  Left = 12,  Top = y, Width = 80 };
            // SaveAndClose sets DialogResult OK, which closes the dialog, only once the save
            // succeeds; on failure the dialog stays open.
            var btnSave  = new Button { Text = "Save",  Left = 270, Top = y, Width = 70,
                                        BackColor = Color.Gold };
            // Close carries DialogResult.Cancel, so clicking it, or pressing Esc through
            // CancelButton, ends the modal dialog without saving.
            var btnClose = new Button { Text = "Close", Left = 345, Top = y, Width = 80, DialogResult = DialogResult.Cancel };
            btnCopy.Click  += (s, e) => CopySummaryToClipboard();
            btnSave.Click  += (s, e) => SaveAndClose();
            Controls.Add(btnCopy);
            Controls.Add(btnSave);
            Controls.Add(btnClose);
            // Enter triggers Save through AcceptButton, so pressing Enter in any park box attempts
            // a save.
            AcceptButton = btnSave;
            CancelButton = btnClose;
        }

        /// <summary>Populates all fields from stores and drawing metrics at open time.</summary>
        private void LoadFields()
        {
            // Frame preset
            var p = _presetStore.GetActive();
            _txtPresetName.Text  = p.Name;
            // Invariant culture always formats with a dot separator, and "0.###" drops trailing
            // zeros: 2.2781 shows as 2.278 and 2.0 shows as 2.
            _txtModuleL.Text     = p.ModuleLengthM.ToString("0.###", CultureInfo.InvariantCulture);
            _txtModuleW.Text     = p.ModuleWidthM.ToString("0.###",  CultureInfo.InvariantCulture);
            _txtModuleT.Text     = p.ModuleThicknessM.ToString("0.###", CultureInfo.InvariantCulture);
            _txtModulePower.Text = p.ModulePowerWp.ToString(CultureInfo.InvariantCulture);
            _txtFrameType.Text   = p.FramingType.ToString();
            _txtFrameOrient.Text = p.Orientation.ToString();
            _txtRows.Text        = p.Rows.ToString(CultureInfo.InvariantCulture);
            _txtCols.Text        = p.Columns.ToString(CultureInfo.InvariantCulture);
            _txtTilt.Text        = p.TiltDegrees.ToString("0.##", CultureInfo.InvariantCulture);
            _txtHGap.Text        = p.HorizontalGapM.ToString("0.###", CultureInfo.InvariantCulture);
            _txtVGap.Text        = p.VerticalGapM.ToString("0.###",   CultureInfo.InvariantCulture);
            _txtFramePower.Text  = p.FramePowerKWp.ToString("0.##",   CultureInfo.InvariantCulture);

            // Park params
            var park = _parkStore.Load();
            // Angles and pitches keep at most two decimals and column spacing keeps three, so a
            // stored 0.0504 shows as 0.05.
            _txtShadingAngle.Text = park.ShadingLimitAngleDeg.ToString("0.##", CultureInfo.InvariantCulture);
            _txtFlatPitch.Text    = park.FlatPitchM.ToString("0.##",           CultureInfo.InvariantCulture);
            _txtMinPitch.Text     = park.MinPitchM.ToString("0.##",            CultureInfo.InvariantCulture);
            _txtMaxPitch.Text     = park.MaxPitchM.ToString("0.##",            CultureInfo.InvariantCulture);
            _txtColSpacing.Text   = park.ColumnSpacingM.ToString("0.###",      CultureInfo.InvariantCulture);
            _txtAzimuth.Text      = park.AzimuthDeg.ToString("0.##",           CultureInfo.InvariantCulture);
            // Any value other than "Landscape" in any letter case, including null, selects
            // Portrait.
            _cmbParkOrient.SelectedIndex = string.Equals(park.FrameOrientation, "Landscape", StringComparison.OrdinalIgnoreCase) ? 1 : 0;

            // Drawing metrics — try to read from active document; show "-" if not available
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Without an open drawing, the four drawing stats show "-" instead of numbers.
            if (doc != null)
            {
                LayoutMetricsAggregator.LayoutMetrics m;
                // The lock is held only while the aggregator reads the database and is released
                // before the text boxes are filled.
                using (doc.LockDocument()) { m = LayoutMetricsAggregator.Compute(doc.Database); }
                // The frame count from the drawing fills the "Rows in dwg" box.
                _txtRowCount.Text   = m.Frames.ToString(CultureInfo.InvariantCulture);
                _txtTotalKwp.Text   = m.KwpTotal.ToString("0.##", CultureInfo.InvariantCulture);
                _txtTotalPiles.Text = m.Piles.ToString(CultureInfo.InvariantCulture);
                _txtFrameTypes.Text = FormatFrameTypes(m.FrameTypes);
            }
            else
            {
                _txtRowCount.Text = _txtTotalKwp.Text = _txtTotalPiles.Text = "-";
                _txtFrameTypes.Text = "-";
            }
        }

        /// <summary>Persists edited park params via the store. Shows an error and keeps the dialog open on failure.</summary>
        private void SaveAndClose()
        {
            try
            {
                // Blank text falls back to the default beside each field (for example an empty
                // Min pitch saves 4.5); text that does not parse throws, so the catch below
                // reports it and the dialog stays open.
                var park = new ParkParams
                {
                    ShadingLimitAngleDeg = ParseD(_txtShadingAngle.Text, 18),
                    FlatPitchM           = ParseD(_txtFlatPitch.Text,    6),
                    MinPitchM            = ParseD(_txtMinPitch.Text,     4.5),
                    MaxPitchM            = ParseD(_txtMaxPitch.Text,     8),
                    ColumnSpacingM       = ParseD(_txtColSpacing.Text,   0.05),
                    AzimuthDeg           = ParseD(_txtAzimuth.Text,      180),
                    FrameOrientation     = _cmbParkOrient.SelectedItem?.ToString() ?? "Portrait"
                };
                // Save runs before DialogResult is set, so an exception from the store skips the
                // OK result and goes to the catch.
                _parkStore.Save(park);
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                // For a parse failure, ex.Message carries ParseD's text, for example "'abc' is not
                // a valid number."
                MessageBox.Show("Couldn't save park params: " + ex.Message,
                    "Frame information", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>Copies a human-readable summary of current field values to the Windows clipboard.</summary>
        private void CopySummaryToClipboard()
        {
            // Built from the text boxes as they stand, so unsaved edits and "-" placeholders are
            // copied exactly as shown.
            var sb = new StringBuilder();
            sb.AppendLine($"Frame information - preset: {_txtPresetName.Text}");
            sb.AppendLine();
            sb.AppendLine($"Module:  L={_txtModuleL.Text}m  W={_txtModuleW.Text}m  T={_txtModuleT.Text}m  P={_txtModulePower.Text}Wp");
            sb.AppendLine($"Frame:   {_txtFrameType.Text} / {_txtFrameOrient.Text}  {_txtRows.Text}r × {_txtCols.Text}c  tilt {_txtTilt.Text}°  " +
                          $"gap H={_txtHGap.Text} V={_txtVGap.Text}  power {_txtFramePower.Text} kWp");
            sb.AppendLine($"Park:    shading {_txtShadingAngle.Text}°  flat {_txtFlatPitch.Text}m  " +
                          $"pitch [{_txtMinPitch.Text}-{_txtMaxPitch.Text}]m  col {_txtColSpacing.Text}m  " +
                          $"azim {_txtAzimuth.Text}°  orient {_cmbParkOrient.SelectedItem}");
            sb.AppendLine($"Drawing: {_txtRowCount.Text} rows  {_txtTotalKwp.Text} kWp  {_txtTotalPiles.Text} piles");
            sb.AppendLine("Frame types:");
            sb.AppendLine(_txtFrameTypes.Text);
            // Clipboard errors are swallowed, so Copy shows no message when the clipboard cannot
            // be set.
            try { Clipboard.SetText(sb.ToString()); } catch { }
        }

        /// <summary>Adds a read-only field row to a group box and returns the text box.</summary>
        private static TextBox AddRO(GroupBox parent, string label, int row, int col = 0)
            => AddRow(parent, label, row, col, readOnly: true);

        /// <summary>Adds an editable field row to a group box and returns the text box.</summary>
        private static TextBox AddRW(GroupBox parent, string label, int row, int col = 0)
            => AddRow(parent, label, row, col, readOnly: false);

        /// <summary>Generic helper that lays out a label + text box pair at the given grid position.</summary>
        private static TextBox AddRow(GroupBox parent, string label, int row, int col, bool readOnly)
        {
            // Labels sit at x 10 or 215 with their box 100 pixels to the right. Rows start 28
            // pixels below the group top and are 32 apart, so row 3 sits at y 124.
            int x = col == 0 ? 10 : 215;
            int y = 28 + row * 32;
            // The label is dropped 3 pixels so its text lines up with the text box.
            parent.Controls.Add(new Label { Text = label, Left = x, Top = y + 3, Width = 100 });
            var tb = new TextBox { Left = x + 100, Top = y, Width = 95, ReadOnly = readOnly,
                                   BackColor = readOnly ? SystemColors.Control : SystemColors.Window };
            parent.Controls.Add(tb);
            return tb;
        }

        /// <summary>Creates a read-only text box at the specified absolute position.</summary>
        private static TextBox ReadOnlyBox(int x, int y, int w) =>
            new TextBox { Left = x, Top = y, Width = w, ReadOnly = true, BackColor = SystemColors.Control };

        /// <summary>Invariant-culture parse helper with a default fallback for blank text.</summary>
        private static double ParseD(string s, double dflt) =>
            string.IsNullOrWhiteSpace(s) ? dflt
            : double.TryParse(s, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v
            : throw new FormatException($"'{s}' is not a valid number.");

        /// <summary>
        /// Renders the drawing's frame-type breakdown one line per type as "count x body",
        /// where body is "N-string @ slots cols" when a string count is known and "slots cols"
        /// otherwise, followed by module power and piles per frame when available.
        /// </summary>
        private static string FormatFrameTypes(System.Collections.Generic.IReadOnlyList<LayoutMetricsAggregator.FrameTypeMetric> types)
        {
            // A null or empty list shows "-", the same placeholder used when no document is open.
            if (types is null || types.Count == 0) return "-";
            var sb = new StringBuilder();
            foreach (var t in types)
            {
                // A newline goes between entries only, so the result has no trailing line break.
                if (sb.Length > 0) sb.AppendLine();
                // Example: Count 12, StringCount 2, ModuleSlots 28, power 550 and 3 piles give "12
                // x 2-string @ 28 cols (550 W), 3 piles".
                string body = t.StringCount > 0
                    ? $"{t.StringCount}-string @ {t.ModuleSlots} cols"
                    : $"{t.ModuleSlots} cols";
                sb.Append($"{t.Count} x {body}");
                // A power that is zero or negative and a null pile count are left out of the line.
                if (t.ModulePowerWatts > 0) sb.Append($" ({t.ModulePowerWatts} W)");
                if (t.PilesPerFrame.HasValue) sb.Append($", {t.PilesPerFrame.Value} piles");
            }
            return sb.ToString();
        }
    }
}
