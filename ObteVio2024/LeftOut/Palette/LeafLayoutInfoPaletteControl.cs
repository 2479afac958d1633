/*
 * Builds the content panel of the Layout information palette: seven caption/value label rows, two
 * action buttons, a hint label, and an overlay shown when no drawing is active. The constructor
 * lays controls out top-down with one running y offset. Populate resets every value to a dash,
 * switches the overlay on or off for the active document, and then, while holding a document lock,
 * fills only the metrics the aggregator reports as present. SetNoDrawingState swaps between the
 * overlay and the normal controls.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using ObteVio.CivilLayout;

namespace ObteVio.Palette
{
    /// <summary>
    /// Content panel for the Layout Information palette.
    ///
    /// Layout (top region):
    ///   Section                Label                    Source
    ///   ─────────────────────  ───────────────────────  ──────────────────────────
    ///   Totals                 Frames / Total kWp /      LayoutMetricsAggregator
    ///                          Piles for the active DWG
    ///   Area & coverage        Boundary area / Coverage  Same
    ///   Tracker geometry       Avg tilt / Slope budget   Same
    ///                          in N–S + E–W
    ///   Run BOM Export         button                    Runs the LEAFBOM command
    ///
    /// Values are read on demand from the active document inside a document
    /// lock each time Populate is called.
    /// </summary>
    public class LeafLayoutInfoPaletteControl : UserControl
    {
        // ── Empty-state overlay ────────────────────────────────────
        private const string Placeholder = "-";
        /// <summary>
        /// Placed at (16,16), the same spot as the first metric row, so it can only be read while
        /// SetNoDrawingState hides the other controls.
        /// </summary>
        private readonly Label _emptyStateLabel;

        /// <summary>
        /// Each value label comes from AddMetricRow, starts as "-", and is rewritten by Populate
        /// and ResetValues.
        /// </summary>
        public Label ValFrames { get; }
        public Label ValKwp { get; }
        public Label ValPiles { get; }
        public Label ValCoverage { get; }
        public Label ValBoundaryArea { get; }
        public Label ValAverageTilt { get; }
        public Label ValSlopeBudget { get; }
        public Button BtnRunBom { get; }
        public Button BtnFrameInfo { get; }

        public LeafLayoutInfoPaletteControl()
        {
            Name = "LeafLayoutInfoPaletteControl";
            Dock = DockStyle.Fill;
            BackColor = SystemColors.Control;

            // Running vertical offset shared by every row. Seven metric rows at 30 px each move it
            // from 16 to 226, the buttons then land at 241 and 283, and the hint at 331.
            int y = 16;

            // ── Totals (frame count, kWp, pile count) ──────────────
            ValFrames   = AddMetricRow("Frames",       "valFrames",   ref y);
            ValKwp      = AddMetricRow("Total kWp",    "valKwp",      ref y);
            ValPiles    = AddMetricRow("Piles",        "valPiles",    ref y);

            // ── Area & coverage (boundary + frame footprint) ───────
            ValCoverage = AddMetricRow("Coverage",     "valCoverage",     ref y);
            ValBoundaryArea = AddMetricRow("Boundary area", "valBoundaryArea", ref y);

            // ── Tracker geometry (slope-budget numbers) ────────────
            ValAverageTilt = AddMetricRow("Avg tracker tilt", "valAverageTilt", ref y);
            ValSlopeBudget = AddMetricRow("Slope budget",     "valSlopeBudget", ref y);

            // ── Action button ──────────────────────────────────────
            y += 15;
            BtnRunBom = new Button
            {
                Text = "Run BOM Export",
                Name = "btnRunBom",
                Location = new Point(16, y),
                Size = new Size(260, 36),
            };
            // The two escape characters cancel any command still in progress before LEAFBOM runs,
            // and the newline submits it. With no active document the click does nothing.
            BtnRunBom.Click += (s, e) =>
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                doc?.SendStringToExecute("\x1B\x1BLEAFBOM\n", true, false, false);
            };
            Controls.Add(BtnRunBom);

            // ── Frame information dialog ───────────────────────────
            y += 42;
            BtnFrameInfo = new Button
            {
                Text = "Frame information",
                Name = "btnFrameInfo",
                Location = new Point(16, y),
                Size = new Size(260, 32),
            };
            // Each click builds a new form with new preset and park-parameter stores; the using
            // declaration disposes the form once the modal dialog closes.
            BtnFrameInfo.Click += (s, e) =>
            {
                using var dlg = new ObteVio.Pvcase.FrameInformationForm(
                    new FramePresetStore(),
                    new ObteVio.Pvcase.ParkParamsStore());
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dlg);
            };
            Controls.Add(BtnFrameInfo);

            // ── Hint label ─────────────────────────────────────────
            y += 48;
            var hint = new Label
            {
                Text =
                    "Live readout of the current drawing's module layout. " +
                    "Run BOM Export launches the LEAFBOM command to write a " +
                    "full Tracker BOM to disk (CSV + XLSX).",
                Name = "lblLayoutInfoHint",
                AutoSize = false,
                Location = new Point(16, y),
                Size = new Size(360, 100),
                ForeColor = Color.DimGray,
            };
            Controls.Add(hint);

            // ── Empty-state overlay (hidden by default) ────────────
            _emptyStateLabel = new Label
            {
                Text =
                    "Open or create a drawing to begin.\n\n" +
                    "Use File → New (Ctrl+N) to start a fresh drawing, " +
                    "or File → Open (Ctrl+O) to resume an existing project.",
                Name = "lblLayoutInfoEmptyState",
                AutoSize = false,
                Location = new Point(16, 16),
                Size = new Size(360, 160),
                Font = new Font(Font, FontStyle.Italic),
                ForeColor = Color.FromArgb(0x6E, 0x6E, 0x6E),
                TextAlign = ContentAlignment.TopLeft,
                Visible = false,
            };
            _emptyStateLabel.BringToFront();
            Controls.Add(_emptyStateLabel);
            // Once the label is in Controls, this moves it to the top of the z-order, above the
            // first metric row it overlaps.
            _emptyStateLabel.BringToFront();
        }

        /// <summary>
        /// Toggle the empty-state overlay and disable the buttons when no
        /// document is loaded.
        /// </summary>
        public void SetNoDrawingState(bool noDrawing)
        {
            // Returns early if the overlay label has not been created yet.
            if (_emptyStateLabel == null) return;
            _emptyStateLabel.Visible = noDrawing;
            if (noDrawing) _emptyStateLabel.BringToFront();
            // The buttons are disabled as well as hidden by the loop below, so they cannot be
            // clicked while no drawing is open.
            BtnRunBom.Enabled = !noDrawing;
            BtnFrameInfo.Enabled = !noDrawing;
            // Shows or hides every control except the overlay. Passing false makes all of them
            // visible again, including the hint and caption labels.
            foreach (Control c in Controls)
            {
                if (ReferenceEquals(c, _emptyStateLabel)) continue;
                c.Visible = !noDrawing;
            }
        }

        /// <summary>Adds a "<caption>   <value>" metric row and returns the value label.</summary>
        private Label AddMetricRow(string caption, string valueName, ref int y)
        {
            // Captions sit at x=16 with a width of 130, and values start at x=150, which leaves a
            // 4 px gap between the columns.
            var lblCaption = new Label
            {
                Text = caption,
                AutoSize = false,
                Location = new Point(16, y),
                Size = new Size(130, 22),
                Font = new Font(Font, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
            };
            var lblValue = new Label
            {
                Text = "-",
                Name = valueName,
                AutoSize = false,
                Location = new Point(150, y),
                Size = new Size(220, 22),
                TextAlign = ContentAlignment.MiddleLeft,
            };
            Controls.Add(lblCaption);
            Controls.Add(lblValue);
            // Rows are 22 px tall, so a 30 px step leaves 8 px between rows.
            y += 30;
            return lblValue;
        }

        /// <summary>Reset every value label to the placeholder dash.</summary>
        public void ResetValues()
        {
            // The literal "-" is the same text as the Placeholder constant.
            ValFrames.Text       = "-";
            ValKwp.Text          = "-";
            ValPiles.Text        = "-";
            ValCoverage.Text     = "-";
            ValBoundaryArea.Text = "-";
            ValAverageTilt.Text  = "-";
            ValSlopeBudget.Text  = "-";
        }

        public void Populate()
        {
            // Resetting first means no value left over from the previous drawing survives when the
            // new drawing lacks that metric.
            ResetValues();
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            SetNoDrawingState(doc == null);
            if (doc == null) return;

            LayoutMetricsAggregator.LayoutMetrics m;
            // The lock is held only while Compute reads the database; the labels are updated after
            // it is released.
            using (doc.LockDocument())
                m = LayoutMetricsAggregator.Compute(doc.Database);

            // With zero frames, frames, kWp and piles all stay "-". Otherwise kWp uses the current
            // culture, so 1234.56 becomes "1234.6 kWp"; a total of zero or less shows "-" even
            // when frames exist.
            if (m.Frames > 0)
            {
                ValFrames.Text = m.Frames.ToString();
                ValKwp.Text    = m.KwpTotal > 0 ? m.KwpTotal.ToString("F1") + " kWp" : "-";
                ValPiles.Text  = m.Piles.ToString();
            }
            // A zero area keeps the dash. Otherwise the area goes through FormatArea.
            if (m.BoundaryAreaSqM > 0)
                ValBoundaryArea.Text = FormatArea(m.BoundaryAreaSqM);
            // The ratio is a fraction, so 0.4237 becomes "42.4%".
            if (m.CoverageRatio.HasValue)
                ValCoverage.Text = (100.0 * m.CoverageRatio.Value).ToString("F1") + "%";
            if (m.TrackerGeometry != null)
            {
                ValAverageTilt.Text = TrackerGeometryStatusFormatter.FormatNumber(m.TrackerGeometry.AverageTiltDeg) + "°";
                // Shows the largest north–south slope, then the largest row-to-row east–west
                // slope, each as a percentage joined by " / ".
                ValSlopeBudget.Text = TrackerGeometryStatusFormatter.FormatNumber(m.TrackerGeometry.MaxNsSlopePct) + "% / " + TrackerGeometryStatusFormatter.FormatNumber(m.TrackerGeometry.MaxRowToRowEwSlopePct) + "%";
            }
        }

        /// <summary>
        /// Uses the invariant culture, unlike the other values. Example: 25000 m² gives "2.50 ha",
        /// and 9500 m² gives "9500 m²".
        /// </summary>
        private static string FormatArea(double sqM)
        {
            // Large boundaries are shown in hectares, small ones in m².
            // Threshold at 1 ha = 10 000 m².
            if (sqM >= 10000.0) return (sqM / 10000.0).ToString("F2", CultureInfo.InvariantCulture) + " ha";
            return sqM.ToString("F0", CultureInfo.InvariantCulture) + " m²";
        }
    }
}
