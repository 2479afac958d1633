/*
 * Modal editor for one OptimizerData record. The constructor stores the given object, or a new one
 * when null, builds a fixed grid of labelled inputs, and fills it from the record when editing or
 * with starting values when adding. On Save, the inputs are checked, written back onto that same
 * object and passed to DBUtils.AddOrUpdateOptimizer. The form closes with OK only when that call
 * returns true without throwing. Because the fields are written before the save, the caller's
 * object holds the edited values even when saving fails.
 */
using System;
using System.Windows.Forms;
using ObteVio;

namespace ObteVio
{
    /// <summary>
    /// Modal form to add or edit an Optimizer's specifications.
    /// </summary>
    public class OptimizerDataForm : Form
    {
        private ComboBox familyCombo;
        private TextBox modelTextBox;
        private TextBox maxPowerTextBox;
        private TextBox maxIscTextBox;
        private TextBox modulesPerOptTextBox;
        private TextBox outputVoltageTextBox;
        private TextBox minPerStringTextBox;
        private TextBox maxPerStringTextBox;
        private TextBox maxContinuousTextBox;
        private TextBox maxConnectedTextBox;
        private TextBox maxDeltaTextBox;
        private TextBox compatTextBox;
        private TextBox datasheetUrlTextBox;
        /// <summary>
        /// Save button; as the AcceptButton, Enter in any text box also runs OnConfirm.
        /// </summary>
        private Button confirmButton;

        // Brand blue
        private static readonly System.Drawing.Color BrandBlue = System.Drawing.Color.FromArgb(0, 120, 215);

        /// <summary>
        /// Edited in place by OnConfirm; never null after the constructor.
        /// </summary>
        private OptimizerData optimizer;
        /// <summary>
        /// Chooses the title, whether fields are prefilled from the record, and whether Model can
        /// be typed.
        /// </summary>
        private bool isNew;

        /// <summary>
        /// BuildUI must run before PopulateFields, because PopulateFields writes into controls that
        /// BuildUI creates.
        /// </summary>
        public OptimizerDataForm(OptimizerData optimizer, bool isNew)
        {
            this.optimizer = optimizer ?? new OptimizerData();
            this.isNew = isNew;
            BuildUI();
            PopulateFields();
        }

        /// <summary>
        /// Lays out thirteen rows from top to bottom through AddRow, then the two buttons, and
        /// sizes the client area from the final y.
        /// </summary>
        private void BuildUI()
        {
            this.Text = isNew ? "Add Optimizer" : "Edit Optimizer";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;

            int formW = 440;
            int pad = 20;
            int lblW = 180;
            // With these values ctlW is 440 - 180 - 60 = 200, so inputs run from x 210 to 410,
            // leaving a 30 pixel right margin.
            int ctlW = formW - lblW - pad * 3;
            int rowH = 30;
            int y = pad;

            // Family combo
            AddRow("Family:", familyCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, ref y, pad, lblW, ctlW, rowH);
            // DropDownList limits Family to these three items, so SelectedItem is null only when
            // nothing is selected.
            familyCombo.Items.AddRange(new object[] { "S", "P", "H" });

            AddRow("Model:", modelTextBox = new TextBox(), ref y, pad, lblW, ctlW, rowH);
            AddRow("Max Input Power (W):", maxPowerTextBox = new TextBox(), ref y, pad, lblW, ctlW, rowH);
            AddRow("Max Input Isc (A):", maxIscTextBox = new TextBox(), ref y, pad, lblW, ctlW, rowH);
            AddRow("Modules per Optimizer:", modulesPerOptTextBox = new TextBox(), ref y, pad, lblW, ctlW, rowH);
            AddRow("Output Voltage (V):", outputVoltageTextBox = new TextBox(), ref y, pad, lblW, ctlW, rowH);
            AddRow("Min Optimizers/String:", minPerStringTextBox = new TextBox(), ref y, pad, lblW, ctlW, rowH);
            AddRow("Max Optimizers/String:", maxPerStringTextBox = new TextBox(), ref y, pad, lblW, ctlW, rowH);
            AddRow("Max Continuous Power (W):", maxContinuousTextBox = new TextBox(), ref y, pad, lblW, ctlW, rowH);
            AddRow("Max Connected Power (W):", maxConnectedTextBox = new TextBox(), ref y, pad, lblW, ctlW, rowH);
            AddRow("Max String Length Delta:", maxDeltaTextBox = new TextBox(), ref y, pad, lblW, ctlW, rowH);
            AddRow("Compatible Inverters:", compatTextBox = new TextBox(), ref y, pad, lblW, ctlW, rowH);
            AddRow("Datasheet URL:", datasheetUrlTextBox = new TextBox(), ref y, pad, lblW, ctlW, rowH);

            // Thirteen 30 pixel rows move y from 20 to 410, and this gap puts the buttons at 420.
            y += 10;

            // Cancel
            Button cancelButton = new Button
            {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                Location = new System.Drawing.Point(formW / 2 - 110, y),
                Size = new System.Drawing.Size(100, 35),
                Font = new System.Drawing.Font("Segoe UI", 10F)
            };
            // At x 110 and 230, each 100 wide, the two buttons sit 20 pixels apart and centred on
            // 220. Cancel's DialogResult closes the form without running OnConfirm.
            this.Controls.Add(cancelButton);
            this.CancelButton = cancelButton;

            // Confirm
            confirmButton = new Button
            {
                Text = "Save",
                Location = new System.Drawing.Point(formW / 2 + 10, y),
                Size = new System.Drawing.Size(100, 35),
                Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold),
                BackColor = BrandBlue,
                ForeColor = System.Drawing.Color.White,
                FlatStyle = FlatStyle.Flat
            };
            confirmButton.FlatAppearance.BorderSize = 0;
            // Save carries no DialogResult, so failed validation or saving keeps the form open;
            // OnConfirm sets OK itself.
            confirmButton.Click += OnConfirm;
            this.Controls.Add(confirmButton);
            this.AcceptButton = confirmButton;

            // Button height plus bottom padding: 420 + 35 + 20 gives a client height of 475.
            y += 35 + pad;
            this.ClientSize = new System.Drawing.Size(formW, y);
        }

        /// <summary>
        /// Puts a right-aligned label in the left column and the control beside it, then advances y
        /// by one row through the ref parameter so successive calls stack.
        /// </summary>
        private void AddRow(string label, Control ctl, ref int y, int pad,
                            int lblW, int ctlW, int rowH)
        {
            Label lbl = new Label
            {
                Text = label,
                Location = new System.Drawing.Point(pad, y + 3),
                Size = new System.Drawing.Size(lblW, rowH),
                Font = new System.Drawing.Font("Segoe UI", 9.5F),
                TextAlign = System.Drawing.ContentAlignment.MiddleRight
            };
            this.Controls.Add(lbl);

            // The control starts 10 pixels after the label column and is 4 pixels shorter than a
            // row, leaving a gap between rows.
            ctl.Location = new System.Drawing.Point(pad + lblW + 10, y);
            ctl.Size = new System.Drawing.Size(ctlW, rowH - 4);
            ctl.Font = new System.Drawing.Font("Segoe UI", 9.5F);
            this.Controls.Add(ctl);

            y += rowH;
        }

        /// <summary>
        /// Edit mode copies every property into its control, using empty text for null strings. Add
        /// mode sets only the family, module count, string limits, delta and output voltage, so
        /// power, current and connected-power fields must be typed before Save.
        /// </summary>
        private void PopulateFields()
        {
            if (!isNew && optimizer != null)
            {
                // A Family value that isn't one of the three items leaves nothing selected, and
                // Save will then demand a choice.
                familyCombo.SelectedItem = optimizer.Family;
                modelTextBox.Text = optimizer.Model ?? "";
                maxPowerTextBox.Text = optimizer.MaxInputPower.ToString();
                maxIscTextBox.Text = optimizer.MaxInputIsc.ToString();
                modulesPerOptTextBox.Text = optimizer.ModulesPerOptimizer.ToString();
                outputVoltageTextBox.Text = optimizer.OutputVoltage.ToString();
                minPerStringTextBox.Text = optimizer.MinOptimizersPerString.ToString();
                maxPerStringTextBox.Text = optimizer.MaxOptimizersPerString.ToString();
                maxContinuousTextBox.Text = optimizer.MaxContinuousPowerPerString.ToString();
                maxConnectedTextBox.Text = optimizer.MaxConnectedPowerPerString.ToString();
                maxDeltaTextBox.Text = optimizer.MaxStringLengthDelta.ToString();
                compatTextBox.Text = optimizer.CompatibleInverterSeries ?? "";
                datasheetUrlTextBox.Text = optimizer.DatasheetUrl ?? "";
            }
            else
            {
                familyCombo.SelectedIndex = 0;
                modulesPerOptTextBox.Text = "1";
                minPerStringTextBox.Text = "8";
                maxPerStringTextBox.Text = "25";
                maxDeltaTextBox.Text = "0";
                outputVoltageTextBox.Text = "0";
            }

            // Model can be typed only for a new record; when editing, it stays as loaded.
            modelTextBox.ReadOnly = !isNew;
        }

        private void OnConfirm(object sender, EventArgs e)
        {
            // Only Family and Model are required; the compatibility and datasheet text may be
            // empty.
            if (familyCombo.SelectedItem == null ||
                string.IsNullOrEmpty(modelTextBox.Text))
            {
                MessageBox.Show("Family and Model are required.",
                                "Validation",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                return;
            }

            // All nine numeric fields must parse in the current culture's format, and the first
            // failure stops the rest before anything is written to the record. Integer fields
            // reject decimals, so 8.5 in Min Optimizers/String fails.
            if (!double.TryParse(maxPowerTextBox.Text, out double maxPower) ||
                !double.TryParse(maxIscTextBox.Text, out double maxIsc) ||
                !int.TryParse(modulesPerOptTextBox.Text, out int modsPerOpt) ||
                !double.TryParse(outputVoltageTextBox.Text, out double outV) ||
                !int.TryParse(minPerStringTextBox.Text, out int minPerStr) ||
                !int.TryParse(maxPerStringTextBox.Text, out int maxPerStr) ||
                !double.TryParse(maxContinuousTextBox.Text, out double maxCont) ||
                !double.TryParse(maxConnectedTextBox.Text, out double maxConn) ||
                !int.TryParse(maxDeltaTextBox.Text, out int maxDelta))
            {
                MessageBox.Show("Please enter valid numeric values for all fields.",
                                "Validation",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                return;
            }

            // SelectedItem is non-null here because of the first check.
            optimizer.Family = familyCombo.SelectedItem.ToString();
            optimizer.Model = modelTextBox.Text.Trim();
            optimizer.MaxInputPower = maxPower;
            optimizer.MaxInputIsc = maxIsc;
            optimizer.ModulesPerOptimizer = modsPerOpt;
            optimizer.OutputVoltage = outV;
            optimizer.MinOptimizersPerString = minPerStr;
            optimizer.MaxOptimizersPerString = maxPerStr;
            optimizer.MaxContinuousPowerPerString = maxCont;
            optimizer.MaxConnectedPowerPerString = maxConn;
            optimizer.MaxStringLengthDelta = maxDelta;
            optimizer.CompatibleInverterSeries = compatTextBox.Text.Trim();
            optimizer.DatasheetUrl = datasheetUrlTextBox.Text.Trim();

            // A false return and an exception both keep the form open, so the user can retry or
            // cancel.
            try
            {
                bool success = DBUtils.AddOrUpdateOptimizer(optimizer);
                if (!success)
                {
                    MessageBox.Show("Failed to save optimizer.", "Save Error",
                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving optimizer: {ex.Message}",
                                "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Reached only after a successful save; setting DialogResult ends ShowDialog with OK.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
