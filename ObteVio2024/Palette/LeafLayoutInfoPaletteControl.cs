using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System.Windows.Forms;

namespace ObteVio.Palette
{
    /// <summary>
    /// Inner UserControl for the Layout Information palette. Holds the 7 value labels
    /// (Frames, Total kWp, Piles, Coverage, Boundary area, Avg tracker tilt,
    /// Slope budget) that Populate() fills from the active drawing.
    ///
    /// We also expose a "Run BOM Export" button that sends the LEAFBOM command to the
    /// active document, and a "Frame information" button that opens the frame settings dialog.
    /// </summary>
    public class LeafLayoutInfoPaletteControl : UserControl
    {
        private const string Placeholder = "-";
        private readonly System.Windows.Forms.Label _emptyStateLabel;

        public System.Windows.Forms.Label ValFrames { get; }
        public System.Windows.Forms.Label ValKwp { get; }
        public System.Windows.Forms.Label ValPiles { get; }
        public System.Windows.Forms.Label ValCoverage { get; }
        public System.Windows.Forms.Label ValBoundaryArea { get; }
        public System.Windows.Forms.Label ValAverageTilt { get; }
        public System.Windows.Forms.Label ValSlopeBudget { get; }
        public System.Windows.Forms.Button BtnRunBom { get; }
        public System.Windows.Forms.Button BtnFrameInfo { get; }

        public LeafLayoutInfoPaletteControl()
        {
            Name = "LeafLayoutInfoPaletteControl";
            Dock = System.Windows.Forms.DockStyle.Fill;
            BackColor = System.Drawing.SystemColors.Control;

            int y = 16;
            ValFrames = AddMetricRow("Frames", "valFrames", ref y);
            ValKwp = AddMetricRow("Total kWp", "valKwp", ref y);
            ValPiles = AddMetricRow("Piles", "valPiles", ref y);
            ValCoverage = AddMetricRow("Coverage", "valCoverage", ref y);
            ValBoundaryArea = AddMetricRow("Boundary area", "valBoundaryArea", ref y);
            ValAverageTilt = AddMetricRow("Avg tracker tilt", "valAverageTilt", ref y);
            ValSlopeBudget = AddMetricRow("Slope budget", "valSlopeBudget", ref y);

            y += 15;

            BtnRunBom = new System.Windows.Forms.Button
            {
                Text = "Run BOM Export",
                Name = "btnRunBom",
                Location = new System.Drawing.Point(16, y),
                Size = new System.Drawing.Size(260, 36),
            };
            BtnRunBom.Click += (s, e) =>
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // The two escape characters cancel any command already running before LEAFBOM is
                // typed, and the trailing newline submits it. Without the escapes the text would
                // be fed to whatever prompt is active.
                doc?.SendStringToExecute("\x1b\x1bLEAFBOM\n", true, false, false);
            };
            Controls.Add(BtnRunBom);
            y += 42;

            BtnFrameInfo = new System.Windows.Forms.Button
            {
                Text = "Frame information",
                Name = "btnFrameInfo",
                Location = new System.Drawing.Point(16, y),
                Size = new System.Drawing.Size(260, 32),
            };
            BtnFrameInfo.Click += (s,e) => {
                using var f = new ObteVio.Pvcase.FrameInformationForm(
                    new FramePresetStore(),
                    new ObteVio.Pvcase.ParkParamsStore());
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(f);
            };
            Controls.Add(BtnFrameInfo);
            y += 48;

            var hint = new System.Windows.Forms.Label
            {
                Text = "Live readout of the current drawing's module layout. Run BOM Export launches the LEAFBOM command to write a full Tracker BOM to disk (CSV + XLSX).",
                Name = "lblLayoutInfoHint",
                AutoSize = false,
                Location = new System.Drawing.Point(16, y),
                Size = new System.Drawing.Size(360, 100),
                ForeColor = System.Drawing.Color.DimGray,
            };
            Controls.Add(hint);

            // Empty-state message. Dim italic. Hidden until
            // SetNoDrawingState(true) is called; stays in the Controls
            // collection permanently so toggling visibility is cheap.
            _emptyStateLabel = new System.Windows.Forms.Label
            {
                Text = "Open or create a drawing to begin.\n\nUse File → New (Ctrl+N) to start a fresh drawing, "
                     + "or File → Open (Ctrl+O) to resume an existing project.",
                Name = "lblLayoutInfoEmptyState",
                AutoSize = false,
                Location = new System.Drawing.Point(16, 16),
                Size = new System.Drawing.Size(360, 160),
                Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Italic),
                ForeColor = System.Drawing.Color.FromArgb(110, 110, 110),
                TextAlign = System.Drawing.ContentAlignment.TopLeft,
                Visible = false,
            };
            _emptyStateLabel.BringToFront();
            Controls.Add(_emptyStateLabel);
            // Called again after Add because adding the label appends it behind the controls
            // already in the collection; the first BringToFront call has no parent to reorder in.
            _emptyStateLabel.BringToFront();  // ensure label sits ABOVE metric/hint controls
        }

        /// <summary>
        /// Toggle empty-state visibility based on whether a drawing is open.
        /// When noDrawing == true the empty-state text is shown and all
        /// other controls are hidden. Called from Populate().
        /// </summary>
        public void SetNoDrawingState(bool noDrawing)
        {
            // Guards against calls made before construction has assigned the label.
            if (_emptyStateLabel == null) return;
            _emptyStateLabel.Visible = noDrawing;
            if (noDrawing) _emptyStateLabel.BringToFront();
            // The buttons are disabled while no document is open
            BtnRunBom.Enabled = !noDrawing;
            BtnFrameInfo.Enabled = !noDrawing;
            // Hide every other control while in empty state. They are
            // restored by SetNoDrawingState(false).
            foreach (System.Windows.Forms.Control ctl in Controls)
            {
                // Skipped so the loop does not undo the visibility just set on the empty-state
                // label.
                if (ctl == _emptyStateLabel) continue;
                ctl.Visible = !noDrawing;
            }
        }

        /// <summary>
        /// Adds a bold caption and its value label on the same row and advances y by 30 pixels for
        /// the next row; only the value label is returned so callers can update it.
        /// </summary>
        private System.Windows.Forms.Label AddMetricRow(string caption, string valueName, ref int y)
        {
            var cap = new System.Windows.Forms.Label
            {
                Text = caption,
                AutoSize = false,
                Location = new System.Drawing.Point(16, y),
                Size = new System.Drawing.Size(130, 22),
                Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold),
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            };
            var val = new System.Windows.Forms.Label
            {
                Text = Placeholder,
                Name = valueName,
                AutoSize = false,
                Location = new System.Drawing.Point(150, y),
                Size = new System.Drawing.Size(220, 22),
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            };
            Controls.Add(cap);
            Controls.Add(val);
            y += 30;
            return val;
        }

        /// <summary>
        /// Reset every value label back to its placeholder. Called
        /// at the start of every <see cref="Populate"/> pass so stale values
        /// from the previously-active document don't linger when the new
        /// document has no modules.
        /// </summary>
        public void ResetValues()
        {
            ValFrames.Text = Placeholder;
            ValKwp.Text = Placeholder;
            ValPiles.Text = Placeholder;
            ValCoverage.Text = Placeholder;
            ValBoundaryArea.Text = Placeholder;
            ValAverageTilt.Text = Placeholder;
            ValSlopeBudget.Text = Placeholder;
        }

        /// <summary>
        /// Refresh every value label from the currently-active AutoCAD
        /// document. The metrics are computed while the document is locked.
        /// </summary>
        public void Populate()
        {
            // Reset first so a drawing with no frames, no boundary or no tracker geometry shows
            // the placeholder instead of values left over from the previous document.
            ResetValues();

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // This runs before the null check so the empty-state view is applied even when the
            // method returns early, and is cleared again once a document is active.
            SetNoDrawingState(doc == null);
            if (doc == null) return;

            LayoutMetricsAggregator.LayoutMetrics m;
            // The lock is released before any label is touched, so only the read of the database
            // happens under it.
            using (doc.LockDocument())
            {
                m = LayoutMetricsAggregator.Compute(doc.Database);
            }

            // Frames, kWp and piles are shown only together; a zero frame count leaves all three
            // as placeholders even if piles were counted.
            if (m.Frames > 0)
            {
                ValFrames.Text = m.Frames.ToString();
                // A layout with frames but no capacity figure shows the placeholder rather than
                // "0.0 kWp".
                ValKwp.Text = m.KwpTotal > 0
                    ? $"{m.KwpTotal:F1} kWp"
                    : Placeholder;
                ValPiles.Text = m.Piles.ToString();
            }

            if (m.BoundaryAreaSqM > 0)
            {
                ValBoundaryArea.Text = FormatArea(m.BoundaryAreaSqM);
            }

            // Coverage is nullable rather than zero-guarded, so a computed ratio of 0 is still
            // shown as "0.0%". The ratio is a fraction, e.g. 0.4237 shows as "42.4%".
            if (m.CoverageRatio.HasValue)
            {
                ValCoverage.Text = $"{m.CoverageRatio.Value * 100.0:F1}%";
            }

            if (m.TrackerGeometry != null)
            {
                ValAverageTilt.Text = $"{TrackerGeometryStatusFormatter.FormatNumber(m.TrackerGeometry.AverageTiltDeg)}°";
                // Shown as north-south limit then row-to-row east-west limit, e.g. "5% / 3%"
                // depending on how FormatNumber renders each value.
                ValSlopeBudget.Text = $"{TrackerGeometryStatusFormatter.FormatNumber(m.TrackerGeometry.MaxNsSlopePct)}% / "
                    + $"{TrackerGeometryStatusFormatter.FormatNumber(m.TrackerGeometry.MaxRowToRowEwSlopePct)}%";
            }
        }

        /// <summary>
        /// Areas of one hectare or more switch to hectares with two decimals, e.g. 123456 m² gives
        /// "12.35 ha"; smaller areas are whole square metres, e.g. 9876.4 gives "9876 m²".
        /// Invariant culture keeps the decimal point independent of the user's locale.
        /// </summary>
        private static string FormatArea(double sqM)
        {
            if (sqM >= 10000.0)
            {
                return (sqM / 10000.0).ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + " ha";
            }
            return sqM.ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + " m²";
        }
    }
}
