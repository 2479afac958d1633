/*
 * Builds and runs the String Sizer dialog, whose controls are created in code; on open it fills
 * the module and inverter lists and the project ZIP code. Calculate looks the inverter up, sends
 * the request from BuildRequest through StringSizerClient, and keeps the reply in results,
 * inverter and sizedModule. Each design standard picked then shows that standard's string length
 * and its cold Voc check. Use is enabled only after a calculation yields a positive length. Use
 * writes the module data to Settings, then either hands over to OptimizerResultForm or stores the
 * length in Settings and, through SaveToDrawing, in the drawing and zone. lastStandard and
 * demoActive are static and outlive the dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using ObteVio.Properties;
using ObteVio.StringSizer;

namespace ObteVio
{
    /// <summary>
    /// The String Sizer (STRINGSIZER command, BranchSettings' sizer button): picks module, inverter,
    /// project ZIP code and racking, asks the cloud string-length service (StringSizerClient, with
    /// the signed-in user's token) for the string length under each design standard, checks the
    /// chosen length against NEC 690.7(A)(3) cold Voc and, on Use, writes the result to Settings
    /// (NumPanelsInSequence, selections, module electrical data, LastStringSizerResponse), to the
    /// drawing (confirmed global string length and the Voc_cold record) and to the zone named by
    /// ZoneName. An optimizer inverter (SolarEdge) continues in OptimizerResultForm.
    /// </summary>
    public class StringSizeForm : Test1.BaseForm
    {
        /// <summary>
        /// One inverter's datasheet values as the inverter database stores them (text columns;
        /// the MPPT range split into min and max).
        /// </summary>
        public class InverterData
        {
            public string companyName;
            public string seriesName;
            public string modelName;
            public string maxDCPower;
            public string maxDCVoltage;
            public string minDCVoltageFeed;
            public string mpptVoltageRangeMin;
            public string mpptVoltageRangeMax;
            public string numMpptTrackers;
            public string DCInputers;
            public string maxACPower;
            public string nominalACVoltage;
            public string maxACCurrent;
            public string pdfDownload;
            public string inverterPicture;
            public string fullInverterName;
            public string lastNominalVoltage;
            /// <summary>
            /// The one non-text field; it is left out of nullCheck and, in UseResult, helps decide
            /// whether sizing continues in OptimizerResultForm.
            /// </summary>
            public bool solarEdgeOptimized;

            /// <summary>
            /// Per field, in declaration order (0 companyName ... 16 lastNominalVoltage): true when
            /// the field holds a value (is not null).
            /// </summary>
            public bool[] nullCheck()
            {
                // The array follows the field declaration order, so index n always refers to the
                // same field; its length is 17.
                return new[]
                {
                    companyName, seriesName, modelName, maxDCPower, maxDCVoltage, minDCVoltageFeed,
                    mpptVoltageRangeMin, mpptVoltageRangeMax, numMpptTrackers, DCInputers, maxACPower,
                    nominalACVoltage, maxACCurrent, pdfDownload, inverterPicture, fullInverterName,
                    lastNominalVoltage
                }.Select(v => v != null).ToArray();
            }
        }

        /// <summary>True while the guided demo runs the sizer (the inverter form shows its demo confirm).</summary>
        public static bool demoActive;

        /// <summary>Zone the result is written to; null or empty sizes the whole drawing only.</summary>
        public string ZoneName { get; set; }
        /// <summary>
        /// Not read by this form itself; it is only passed on to OptimizerResultForm.
        /// </summary>
        public int ZoneModuleCount { get; set; }

        /// <summary>
        /// The order matters: ResultFor maps each entry's index to one simulation result (index 3,
        /// "NSRDB", gives sims.nsrdb). The entries also fill standardComboBox, so reordering or
        /// renaming one changes which result is shown.
        /// </summary>
        internal static readonly string[] DesignStandards =
            { "Standard", "Conservative", "Day-Temp", "NSRDB", "ASHRAE 1%", "ASHRAE 2%" };
        /// <summary>
        /// Sent as thermal_model_type; the first entry is the default because BuildUI selects index
        /// 0.
        /// </summary>
        internal static readonly string[] ThermalModels =
            { "open_rack_glass_polymer", "close_mount", "insulated_back" };
        /// <summary>
        /// Array type items, compared with the combo's SelectedItem to tell a tracker from fixed
        /// tilt.
        /// </summary>
        private const string FixedTilt = "Fixed Tilt";
        private const string Tracker = "Tracker";

        // The design standard picked last is offered first the next time the sizer opens.
        private static string lastStandard = DesignStandards[0];

        private static readonly Color BranchBlue = Color.FromArgb(0, 120, 215);
        private static readonly Color TextSecondary = Color.FromArgb(100, 100, 100);
        private static readonly Color CautionRed = Color.FromArgb(200, 50, 50);

        private TextBox zipTextBox;
        private ComboBox moduleComboBox;
        private ComboBox inverterComboBox;
        private ComboBox arrayTypeComboBox;
        private ComboBox thermalModelComboBox;
        private TextBox tiltTextBox;
        private TextBox azimuthTextBox;
        private TextBox gcrTextBox;
        private TextBox maxAngleTextBox;
        private CheckBox backtrackCheckBox;
        private CheckBox bifacialCheckBox;
        private TextBox bifacialCoefficientTextBox;
        private Button calculateButton;
        private ComboBox standardComboBox;
        private Label stringLengthLabel;
        private Label resultDetailLabel;
        private Label vocColdLabel;
        private Label statusLabel;
        private Button useButton;
        private Button cancelButton;

        /// <summary>
        /// Set together only when a calculation succeeds, so Use writes the inverter and module
        /// that produced results; a failed calculation clears only results.
        /// </summary>
        private FunctionResults results;
        private InverterData inverter;
        private string sizedModule;

        public StringSizeForm(bool demoActive)
        {
            // Set before BuildUI because BuildUI reads it to add the demo banner. LoadChoices
            // comes after BuildUI because it fills the combos and may write to statusLabel.
            StringSizeForm.demoActive = demoActive;
            BuildUI();
            LoadChoices();
        }

        private void BuildUI()
        {
            SuspendLayout();
            Text = "Branch - String Sizer";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(560, 520);
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9.5f);
            // Positions below are in 96-DPI pixels and scale with the screen DPI.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);

            Controls.Add(new Panel { Location = new Point(0, 0), Size = new Size(ClientSize.Width, 6), BackColor = BranchBlue });

            // Running vertical cursor: each AddField row advances it by 34 pixels.
            int y = 18;
            if (demoActive)
            {
                Controls.Add(new Label
                {
                    Text = "Demo: pick a module and an inverter, enter the project ZIP code, press Calculate, then Use.",
                    ForeColor = CautionRed,
                    Location = new Point(16, y),
                    Size = new Size(528, 36)
                });
                // The banner is 36 pixels tall, plus a 4-pixel gap.
                y += 40;
            }

            zipTextBox = AddField("ZIP code", new TextBox { Name = "zipTextBox" }, ref y, 100);
            moduleComboBox = AddField("Module", new ComboBox { Name = "moduleComboBox", AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems }, ref y, 400);
            inverterComboBox = AddField("Inverter", new ComboBox { Name = "inverterComboBox", AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems }, ref y, 400);
            arrayTypeComboBox = AddField("Array type", new ComboBox { Name = "arrayTypeComboBox", DropDownStyle = ComboBoxStyle.DropDownList }, ref y, 160);
            arrayTypeComboBox.Items.AddRange(new object[] { FixedTilt, Tracker });
            thermalModelComboBox = AddField("Thermal model", new ComboBox { Name = "thermalModelComboBox", DropDownStyle = ComboBoxStyle.DropDownList }, ref y, 220);
            thermalModelComboBox.Items.AddRange(ThermalModels);

            // AddPair places the second box on the same row at x 230 and returns the first; the
            // second is assigned inline.
            tiltTextBox = AddPair("Tilt / azimuth (°)", new TextBox { Name = "tiltTextBox", Text = "20" }, azimuthTextBox = new TextBox { Name = "azimuthTextBox", Text = "180" }, ref y);
            gcrTextBox = AddPair("GCR / max angle (°)", new TextBox { Name = "gcrTextBox", Text = "0.4" }, maxAngleTextBox = new TextBox { Name = "maxAngleTextBox", Text = "60" }, ref y);
            // AddPair has already moved y down by 34, so y - 30 puts the checkbox on the GCR / max
            // angle row, at x 340.
            backtrackCheckBox = new CheckBox { Name = "backtrackCheckBox", Text = "Backtracking", Checked = true, AutoSize = true, Location = new Point(340, y - 30) };
            Controls.Add(backtrackCheckBox);
            bifacialCheckBox = new CheckBox { Name = "bifacialCheckBox", Text = "Bifacial, coefficient", AutoSize = true, Location = new Point(150, y) };
            bifacialCoefficientTextBox = new TextBox { Name = "bifacialCoefficientTextBox", Text = "0.7", Location = new Point(300, y - 2), Width = 60 };
            Controls.Add(bifacialCheckBox);
            Controls.Add(bifacialCoefficientTextBox);
            y += 34;

            // The handlers are attached before the indexes are set, so selecting Fixed Tilt runs
            // UpdateRackingFields once: tilt and azimuth are enabled, and the tracker fields are
            // disabled.
            arrayTypeComboBox.SelectedIndexChanged += (s, e) => UpdateRackingFields();
            bifacialCheckBox.CheckedChanged += (s, e) => bifacialCoefficientTextBox.Enabled = bifacialCheckBox.Checked;
            arrayTypeComboBox.SelectedIndex = 0;
            thermalModelComboBox.SelectedIndex = 0;
            // CheckedChanged fires only on a change, so the unchecked start state must disable the
            // coefficient box here.
            bifacialCoefficientTextBox.Enabled = false;

            calculateButton = new Button { Text = "Calculate", Location = new Point(150, y), Size = new Size(110, 30), BackColor = BranchBlue, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            // CalculateAsync catches its own errors; it disables this button while a request runs,
            // so a second click cannot overlap.
            calculateButton.Click += async (s, e) => await CalculateAsync();
            Controls.Add(calculateButton);
            y += 42;

            // Stays disabled until a calculation succeeds. Each selection change redraws the
            // result for that standard.
            standardComboBox = AddField("Design standard", new ComboBox { Name = "standardComboBox", DropDownStyle = ComboBoxStyle.DropDownList, Enabled = false }, ref y, 160);
            standardComboBox.Items.AddRange(DesignStandards);
            standardComboBox.SelectedIndexChanged += (s, e) => ShowSelectedResult();
            // y - 34 puts the length on the design standard row, to the right of its combo.
            stringLengthLabel = new Label { Location = new Point(330, y - 34), AutoSize = true, Font = new Font("Segoe UI", 14f, FontStyle.Bold), ForeColor = BranchBlue };
            Controls.Add(stringLengthLabel);
            resultDetailLabel = new Label { Location = new Point(16, y), Size = new Size(528, 40), ForeColor = TextSecondary };
            vocColdLabel = new Label { Location = new Point(16, y + 42), Size = new Size(528, 36) };
            statusLabel = new Label { Location = new Point(16, y + 80), Size = new Size(528, 36), ForeColor = TextSecondary, Text = "All values calculated in accordance with NEC 690.7(A)(3)." };
            Controls.AddRange(new Control[] { resultDetailLabel, vocColdLabel, statusLabel });

            // Enabled only by ShowSelectedResult, when the selected standard gives a length above
            // 0.
            useButton = new Button { Text = "Use", Enabled = false, Location = new Point(368, ClientSize.Height - 44), Size = new Size(80, 30) };
            cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(456, ClientSize.Height - 44), Size = new Size(80, 30) };
            useButton.Click += (s, e) => UseResult();
            Controls.Add(useButton);
            Controls.Add(cancelButton);
            // Esc closes the dialog with DialogResult.Cancel.
            CancelButton = cancelButton;
            ResumeLayout(false);
        }

        /// <summary>
        /// The caption sits at x 16, 3 pixels lower to line up with the control; the control sits
        /// at x 150. y moves to the next row.
        /// </summary>
        private T AddField<T>(string caption, T control, ref int y, int width) where T : Control
        {
            Controls.Add(new Label { Text = caption, Location = new Point(16, y + 3), AutoSize = true });
            control.Location = new Point(150, y);
            control.Width = width;
            Controls.Add(control);
            y += 34;
            return control;
        }

        private TextBox AddPair(string caption, TextBox first, TextBox second, ref int y)
        {
            AddField(caption, first, ref y, 70);
            // AddField has already moved y on, so first.Top gives the row both boxes share.
            second.Location = new Point(230, first.Top);
            second.Width = 70;
            Controls.Add(second);
            return first;
        }

        /// <summary>
        /// Fixed tilt uses tilt and azimuth; a tracker uses GCR, max angle and backtracking.
        /// BuildRequest likewise sends only the set for the chosen type. Bifacial is separate.
        /// </summary>
        private void UpdateRackingFields()
        {
            bool tracker = (string)arrayTypeComboBox.SelectedItem == Tracker;
            tiltTextBox.Enabled = !tracker;
            azimuthTextBox.Enabled = !tracker;
            gcrTextBox.Enabled = tracker;
            maxAngleTextBox.Enabled = tracker;
            backtrackCheckBox.Enabled = tracker;
        }

        /// <summary>
        /// Fills the module and inverter lists from the hardware databases and preselects the
        /// project's current choices and ZIP code. A missing database leaves the list empty and
        /// says so.
        /// </summary>
        private void LoadChoices()
        {
            // Starting with empty lists means a database error leaves empty combos, not a null
            // reference.
            List<string> modules = new List<string>();
            List<string> inverters = new List<string>();
            try
            {
                modules = DBUtils.GetAllModuleNames();
                inverters = DBUtils.GetAllInverterNames();
            }
            catch (Exception ex)
            {
                // statusLabel already exists because BuildUI ran first.
                statusLabel.Text = "Hardware database unavailable: " + ex.Message;
            }
            moduleComboBox.Items.AddRange(modules.Cast<object>().ToArray());
            inverterComboBox.Items.AddRange(inverters.Cast<object>().ToArray());

            // When no project default is returned, the placeholder text is shown; CalculateAsync
            // checks IsChosen before sizing.
            moduleComboBox.Text = StringSizerModuleChoice.ProjectDefaultTarget(
                Settings.Default.ModuleSelection, modules, false) ?? StringSizerModuleChoice.Placeholder;
            // The saved inverter is preselected only when it is in the loaded list; otherwise the
            // combo stays blank.
            if (inverters.Contains(Settings.Default.InverterSelection ?? ""))
                inverterComboBox.Text = Settings.Default.InverterSelection;

            try
            {
                // The ZIP code is read only with an active drawing; any error while reading it is
                // swallowed.
                if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument != null)
                    zipTextBox.Text = new DrawingProperties().Default?.ProjectZipCode ?? "";
            }
            catch
            {
                // Without a readable drawing the ZIP code is typed in.
            }
        }

        /// <summary>
        /// The request the cloud service sizes: the chosen module and inverter by name, the
        /// inverter's maximum DC voltage, the thermal model, ZIP code and racking parameters
        /// (tilt/azimuth for fixed tilt; axis, max angle, backtracking and GCR for trackers).
        /// </summary>
        internal static StringSizerRequest BuildRequest(
            string moduleName, InverterData inv, string zip, bool tracker, string thermalModel,
            string tilt, string azimuth, string gcr, string maxAngle, bool backtrack,
            bool bifacial, string bifacialCoefficient)
        {
            // Numeric fields go out as the typed text; the coefficient is null unless bifacial is
            // on.
            var request = new StringSizerRequest
            {
                module_name = moduleName,
                full_inverter_name = inv.fullInverterName,
                max_voltage = inv.maxDCVoltage,
                thermal_model_type = thermalModel,
                zip_code = zip,
                bifacial = bifacial,
                bifacial_coefficient = bifacial ? bifacialCoefficient : null,
            };
            request.racking_params.racking_type = tracker ? "single-axis" : "fixed-tilt";
            if (tracker)
            {
                // Tracker axis tilt and azimuth are fixed at 0 and 180, not taken from the tilt
                // and azimuth boxes.
                request.racking_params.axis_tilt = "0";
                request.racking_params.axis_azimuth = "180";
                request.racking_params.max_angle = maxAngle;
                request.racking_params.backtrack = backtrack;
                request.racking_params.gcr = gcr;
            }
            else
            {
                request.racking_params.surface_tilt = tilt;
                request.racking_params.surface_azimuth = azimuth;
            }
            return request;
        }

        /// <summary>The simulation for a design standard (see DesignStandards), or null.</summary>
        internal static SimulationResult ResultFor(FunctionResults fr, string standard)
        {
            var sims = fr?.simulation_results;
            if (sims == null) return null;
            // A standard missing from DesignStandards, or null, gives index -1 and so the default
            // null.
            switch (Array.IndexOf(DesignStandards, standard))
            {
                case 0: return sims.standard;
                case 1: return sims.conservative;
                case 2: return sims.day;
                case 3: return sims.nsrdb;
                case 4: return sims.ashrae1;
                case 5: return sims.ashrae2;
                default: return null;
            }
        }

        private async Task CalculateAsync()
        {
            // Text rather than SelectedItem, so a typed or auto-completed name counts as well as a
            // list pick.
            string moduleName = moduleComboBox.Text.Trim();
            string inverterName = inverterComboBox.Text.Trim();
            if (!StringSizerModuleChoice.IsChosen(moduleName) || inverterName.Length == 0)
            {
                statusLabel.Text = "Choose a module and an inverter first.";
                return;
            }

            InverterData inv;
            try { inv = DBUtils.GetInverterFromDB(inverterName); }
            catch (Exception ex) { statusLabel.Text = "Inverter database unavailable: " + ex.Message; return; }
            if (inv == null)
            {
                statusLabel.Text = "\"" + inverterName + "\" is not in the inverter database.";
                return;
            }

            bool tracker = (string)arrayTypeComboBox.SelectedItem == Tracker;
            var request = BuildRequest(moduleName, inv, zipTextBox.Text.Trim(), tracker,
                (string)thermalModelComboBox.SelectedItem, tiltTextBox.Text.Trim(), azimuthTextBox.Text.Trim(),
                gcrTextBox.Text.Trim(), maxAngleTextBox.Text.Trim(), backtrackCheckBox.Checked,
                bifacialCheckBox.Checked, bifacialCoefficientTextBox.Text.Trim());

            // Use stays disabled while the request runs and after a failure; only
            // ShowSelectedResult re-enables it. Calculate always comes back in finally.
            calculateButton.Enabled = false;
            useButton.Enabled = false;
            statusLabel.Text = "Calculating...";
            try
            {
                // inverter and sizedModule are updated only if SendAsync returns without throwing.
                results = await new StringSizerClient().SendAsync(request, Auth0Service.AccessToken);
                inverter = inv;
                sizedModule = moduleName;
                standardComboBox.Enabled = true;
                // Setting the item raises SelectedIndexChanged only when the index changes, so
                // ShowSelectedResult is called explicitly to redraw in every case.
                standardComboBox.SelectedItem = lastStandard;
                ShowSelectedResult();
                statusLabel.Text = "All values calculated in accordance with NEC 690.7(A)(3).";
            }
            catch (Exception ex)
            {
                // With results null, SelectedLength returns 0, so UseResult does nothing.
                results = null;
                statusLabel.Text = ex.Message;
            }
            finally
            {
                calculateButton.Enabled = true;
            }
        }

        /// <summary>
        /// The cast truncates, so 14.0 gives 14. A missing simulation gives 0, which keeps Use
        /// disabled.
        /// </summary>
        private int SelectedLength(out SimulationResult sim)
        {
            sim = ResultFor(results, (string)standardComboBox.SelectedItem);
            return sim == null ? 0 : (int)sim.string_length;
        }

        private void ShowSelectedResult()
        {
            int length = SelectedLength(out SimulationResult sim);
            useButton.Enabled = length > 0;
            if (sim == null)
            {
                stringLengthLabel.Text = "";
                resultDetailLabel.Text = "";
                vocColdLabel.Text = "";
                return;
            }
            stringLengthLabel.Text = length + " modules";
            // Invariant formatting keeps the decimal point whatever the user's culture.
            resultDetailLabel.Text = string.Format(CultureInfo.InvariantCulture,
                "Module: Voc {0:F1} V, Isc {1:F2} A, Pmp {2:F0} W, Vmp {3:F1} V, Imp {4:F2} A, min temp {5:F1} °C.  {6}",
                results.voc, results.isc, results.pmp, results.vmp, results.imp, results.mintemp, sim.short_note);
            var check = StringSizerVocColdGuard.Evaluate(results, length, sim);
            vocColdLabel.ForeColor = check.Passes ? ZalvaBex.GreenOnLight : CautionRed;
            // Three states: inputs incomplete, pass (for example 14 x 49.5 V = 693 V <= 1000 V
            // Vmax), or the guard's failure warning.
            vocColdLabel.Text = !check.HasCompleteInputs ? "Voc_cold not checked: the result has no Voc or design voltage."
                : check.Passes ? string.Format(CultureInfo.InvariantCulture, "Voc_cold PASS: {0} x {1:F1} V = {2:F0} V <= {3:F0} V Vmax.",
                    length, check.VocCold, check.StringVocCold, check.MaxDcVoltage)
                : check.Warning;
        }

        /// <summary>
        /// Writes the chosen result. A length that fails cold Voc is kept only as an explicit
        /// override the user confirms. An optimizer inverter hands over to OptimizerResultForm,
        /// which stores its own string length, selections and zone.
        /// </summary>
        private void UseResult()
        {
            int length = SelectedLength(out SimulationResult sim);
            if (length <= 0 || inverter == null) return;
            var check = StringSizerVocColdGuard.Evaluate(results, length, sim);
            bool overrideAccepted = false;
            // The override prompt appears only for a complete check that fails. With incomplete
            // inputs the result is used without a prompt, and VocColdPasses is stored as null.
            if (check.HasCompleteInputs && !check.Passes)
            {
                if (MessageBox.Show(this, check.Warning + "\n\nUse " + length + " modules anyway as an explicit override?",
                        "String length fails Voc_cold", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;
                overrideAccepted = true;
            }
            // Recorded only after the override question, so declining keeps the previous standard
            // for next time.
            lastStandard = (string)standardComboBox.SelectedItem;

            // The raw reply and module values go into Settings in both branches below.
            string response = JsonConvert.SerializeObject(results);
            var s = Settings.Default;
            s.LastStringSizerResponse = response;
            s.Vmp = results.vmp;
            s.Imp = results.imp;
            s.Pmp = results.pmp;
            s.Voc = results.voc;
            s.BVoc = results.bvoc;
            s.mintemp = results.mintemp;

            // The decision rests on the inverter's optimizer flag and on the family inferred from
            // its full name.
            var dispatch = StringSizerDispatchOrchestrator.DecideOptimizerDispatch(
                inverter.solarEdgeOptimized, OptimizerSizingEngine.InferOptimizerFamily(inverter.fullInverterName));
            if (dispatch.ShowOptimizerCard)
            {
                // This branch skips NumPanelsInSequence, the selections and SaveToDrawing; the
                // optimizer form stores its own.
                s.Save();
                ShowOptimizerResult(dispatch.OptimizerFamily, length);
                // Set only after the modal optimizer form closes.
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            s.NumPanelsInSequence = length;
            s.ModuleSelection = sizedModule;
            s.InverterSelection = inverter.fullInverterName;
            s.Save();
            SaveToDrawing(length, check, overrideAccepted, response);
            DialogResult = DialogResult.OK;
            Close();
        }

        private void ShowOptimizerResult(string family, int traditionalLength)
        {
            // An unparsable value becomes 0. acKw is multiplied by 1000 below ("7.6" gives 7600),
            // and the DC input count is truncated ("2.5" gives 2).
            double acKw = ParseDouble(inverter.maxACPower);
            int dcInputs = (int)ParseDouble(inverter.DCInputers);
            // The optimizer is picked by family, using the module's Isc and Pmp.
            var optimizer = DBUtils.AutoSelectOptimizer(family, results.isc, results.pmp);
            var sizing = OptimizerSizingEngine.Calculate(optimizer, results.pmp, results.isc, traditionalLength,
                acKw * 1000.0, dcInputs, results.voc, StringSizerVocColdGuard.BvocPercentPerC(results), results.mintemp);
            // The zone name and module count are passed on; the form is disposed once its modal
            // run ends.
            using (var form = new OptimizerResultForm(sizing, sizedModule, inverter.fullInverterName)
            {
                ZoneName = ZoneName,
                ZoneModuleCount = ZoneModuleCount
            })
            {
                form.ShowDialog(this);
            }
        }

        /// <summary>
        /// Confirms the drawing's global string length with its Voc_cold record and, for a zone
        /// sizing, stores the result on that zone. Without an open drawing only Settings change.
        /// </summary>
        private void SaveToDrawing(int length, StringSizerVocColdGuard.Result check, bool overrideAccepted, string response)
        {
            try
            {
                // Settings were saved before this call, so without a drawing only they change.
                if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == null)
                    return;
                var dp = new DrawingProperties();
                var d = dp.Default;
                if (d == null) return;
                d.PanelsInSequence = length;
                d.GlobalStringSizingConfirmed = true;
                // Null when the check lacked inputs; AuditSolveRunner.WriteAudit prints the cold
                // Voc line only when this has a value.
                d.VocColdPasses = check.HasCompleteInputs ? check.Passes : null;
                d.VocColdOverrideAccepted = overrideAccepted;
                d.VocColdSuggestedStringLength = check.SuggestedStringLength;
                d.VocColdPerModule = check.VocCold;
                d.VocColdStringVoltage = check.StringVocCold;
                d.VocColdMaxDcVoltage = check.MaxDcVoltage;

                // The zone is matched by name, case-insensitively, taking the first match; no
                // match leaves only the global values changed.
                var zone = string.IsNullOrEmpty(ZoneName) ? null : d.ElectricalZones?.FirstOrDefault(z =>
                    string.Equals(z.Name, ZoneName, StringComparison.OrdinalIgnoreCase));
                if (zone != null)
                {
                    zone.PanelsInSequence = length;
                    zone.StringSizerResponse = response;
                    zone.ModuleName = sizedModule;
                    zone.InverterModelName = inverter.fullInverterName;
                    zone.VocColdPasses = d.VocColdPasses;
                    zone.VocColdOverrideAccepted = overrideAccepted;
                    zone.VocColdSuggestedStringLength = check.SuggestedStringLength;
                    zone.VocColdPerModule = check.VocCold;
                    zone.VocColdStringVoltage = check.StringVocCold;
                    zone.VocColdMaxDcVoltage = check.MaxDcVoltage;
                    zone.StringSizerOutputLabel = StringSizerOutputConfig.NextVersionLabel(ZoneName);
                }
                // One save covers both the global and the zone changes.
                dp.Save();
            }
            catch (Exception ex)
            {
                // Any error here leaves the Settings write in place and only warns.
                MessageBox.Show(this, "The string length was saved to the settings, but not to the drawing: " + ex.Message,
                    "String Sizer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private static double ParseDouble(string text)
        {
            // Invariant parsing reads "7.6" the same way in every locale; an unparsable value
            // gives 0.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;
        }
    }
}
