/*
 * Builds a fixed-size modal dialog that shows one inverter's specs for the user to confirm.
 * Controls are stacked top to bottom by a running vertical offset, which the constructor advances
 * itself and also passes by reference to AddSpecRow for each spec row. Missing values appear as a
 * dash, either through FormatValue or a null fallback. The final offset sets the client height,
 * and the OK and Back buttons end the dialog with OK or Cancel.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace ObteVio
{
    public class InverterConfirmationForm : Form
    {
        public InverterConfirmationForm(StringSizeForm.InverterData inverter)
        {
            Text = "Confirm Hardware Selection";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            AutoScaleDimensions = new SizeF(96F, 96F);
            // The pixel sizes below are written against the 96 DPI baseline declared here and
            // scaled to the screen's DPI.
            AutoScaleMode = AutoScaleMode.Dpi;

            int panelWidth = 420;
            int padding = 20;
            int labelWidth = 160;
            // Example: 420 - 160 - 60 = 200, so the value column runs from x 190 to 390 and leaves
            // 30 pixels at the right edge.
            int valueWidth = panelWidth - labelWidth - padding * 3;
            int rowHeight = 24;
            int currentTop = padding;

            // ── Inverter Name ────────────────────────────────────────────────────
            Label lblInverterName = new Label
            {
                Text = inverter.fullInverterName ?? inverter.companyName + " " + inverter.seriesName + " " + inverter.modelName,
                Location = new Point(padding, currentTop),
                Size = new Size(panelWidth - padding * 2, 30),
                Font = new Font("Segoe UI", 11, FontStyle.Bold)
            };
            this.Controls.Add(lblInverterName);
            // The header label is 30 high, so advancing by 35 leaves a 5-pixel gap above the
            // divider.
            currentTop += 35;

            // ── Divider ──────────────────────────────────────────────────────────
            Label divider = new Label
            {
                BorderStyle = BorderStyle.Fixed3D,
                Location = new Point(padding, currentTop),
                Size = new Size(panelWidth - padding * 2, 2)
            };
            this.Controls.Add(divider);
            // The divider is only 2 high, so advancing by 10 leaves 8 pixels before the first spec
            // row.
            currentTop += 10;

            // ── Spec Rows ────────────────────────────────────────────────────────
            AddSpecRow("Max DC Power:", FormatValue(inverter.maxDCPower, "kW"), padding, labelWidth, valueWidth, rowHeight, ref currentTop);
            AddSpecRow("Max DC Voltage:", FormatValue(inverter.maxDCVoltage, "V"), padding, labelWidth, valueWidth, rowHeight, ref currentTop);
            AddSpecRow("Startup Voltage:", FormatValue(inverter.minDCVoltageFeed, "V"), padding, labelWidth, valueWidth, rowHeight, ref currentTop);
            // Both bounds are joined with one shared unit instead of going through FormatValue, so
            // a missing bound does not become a dash here.
            AddSpecRow("MPPT Voltage Range:", inverter.mpptVoltageRangeMin + " - " + inverter.mpptVoltageRangeMax + " V", padding, labelWidth, valueWidth, rowHeight, ref currentTop);
            // Only null becomes a dash at this point; an empty string is passed on unchanged and
            // AddSpecRow shows it blank.
            AddSpecRow("MPPT Count:", inverter.numMpptTrackers ?? "-", padding, labelWidth, valueWidth, rowHeight, ref currentTop);
            AddSpecRow("Total DC Inputs:", inverter.DCInputers ?? "-", padding, labelWidth, valueWidth, rowHeight, ref currentTop);
            AddSpecRow("Max AC Power:", FormatValue(inverter.maxACPower, "kW"), padding, labelWidth, valueWidth, rowHeight, ref currentTop);
            AddSpecRow("Nominal AC Voltage:", inverter.nominalACVoltage ?? "-", padding, labelWidth, valueWidth, rowHeight, ref currentTop);
            AddSpecRow("Max AC Current:", FormatValue(inverter.maxACCurrent, "A"), padding, labelWidth, valueWidth, rowHeight, ref currentTop);

            if (inverter.solarEdgeOptimized)
            {
                // The family is inferred from the same name string the header shows. H, P and S
                // get their own labels, and any other result falls back to the generic label.
                string family = OptimizerSizingEngine.InferOptimizerFamily(
                    inverter.fullInverterName ?? inverter.companyName + " " + inverter.seriesName + " " + inverter.modelName);
                string certifiedLabel = family == "H" ? "SolarEdge TerraMax (H-Series)" :
                                        family == "P" ? "SolarEdge Commercial (P-Series)" :
                                        family == "S" ? "SolarEdge Residential (S-Series)" :
                                        "SolarEdge Optimized";
                AddSpecRow("Optimizer:", certifiedLabel, padding, labelWidth, valueWidth, rowHeight, ref currentTop);
            }

            // Adds 15 pixels between the last spec row and the buttons.
            currentTop += 15;

            // ── Buttons ──────────────────────────────────────────────────────────
            int buttonWidth = 100;
            int buttonHeight = 35;
            int gap = 15;

            Button btnBack = new Button
            {
                Text = "Back",
                DialogResult = DialogResult.Cancel,
                Location = new Point(panelWidth / 2 - buttonWidth - gap / 2, currentTop),
                Size = new Size(buttonWidth, buttonHeight),
                Font = new Font("Segoe UI", 10)
            };
            this.Controls.Add(btnBack);

            Button btnOK = new Button
            {
                Text = "OK",
                DialogResult = DialogResult.OK,
                Location = new Point(panelWidth / 2 + gap / 2, currentTop),
                Size = new Size(buttonWidth, buttonHeight),
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                BackColor = System.Drawing.Color.FromArgb(0, 120, 215),
                ForeColor = System.Drawing.Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnOK.FlatAppearance.BorderSize = 0;
            this.Controls.Add(btnOK);

            // Enter triggers OK and Esc triggers Back. When the form is shown with ShowDialog,
            // each button's DialogResult closes it with that result.
            this.AcceptButton = btnOK;
            this.CancelButton = btnBack;

            // Adds the button height plus bottom padding, so the ClientSize set next fits every
            // control placed above.
            currentTop += buttonHeight + padding;

            // ── Resize ───────────────────────────────────────────────────────────
            ClientSize = new Size(panelWidth, currentTop);
        }

        /// <summary>
        /// Adds one row: a right-aligned name label, then a bold left-aligned value label after a
        /// 10-pixel gutter. Advancing the caller's offset by exactly rowHeight stacks the rows with
        /// no spacing between them.
        /// </summary>
        private void AddSpecRow(string label, string value, int padding, int labelWidth, int valueWidth, int rowHeight, ref int currentTop)
        {
            Label lblName = new Label
            {
                Text = label,
                Location = new Point(padding, currentTop),
                Size = new Size(labelWidth, rowHeight),
                Font = new Font("Segoe UI", 9.5f),
                TextAlign = System.Drawing.ContentAlignment.MiddleRight
            };
            this.Controls.Add(lblName);

            Label lblValue = new Label
            {
                Text = value ?? "-",
                Location = new Point(padding + labelWidth + 10, currentTop),
                Size = new Size(valueWidth, rowHeight),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            };
            this.Controls.Add(lblValue);

            currentTop += rowHeight;
        }

        /// <summary>
        /// Null or empty input becomes "-"; otherwise the unit is appended after a space, so "10"
        /// with "kW" gives "10 kW".
        /// </summary>
        private static string FormatValue(string value, string unit)
        {
            if (string.IsNullOrEmpty(value)) return "-";
            return value + " " + unit;
        }
    }
}
