using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Test1;

namespace ObteVio
{
    public class InverterDataForm : BaseForm
    {
        private bool pMaxBool = false;
        private bool vMaxBool = false;
        private bool pNomBool = false;
        private bool iMaxBool = false;
        private bool vRangeMinBool = false;
        private bool vRangeMaxBool = false;
        private bool vStartBool = false;
        private bool numMpptBool = false;
        private bool dcInputsBool = false;
        private bool isNewInverter;
        private bool vNomBool = true;

        private StringSizeForm.InverterData inverter;
        public StringSizeForm.InverterData Result => inverter;

        private System.ComponentModel.IContainer components = null;

        private TextBox inverterModelTextBox;
        private Label label28;
        private GroupBox groupBox7;
        private TextBox dcInputTextBox;
        private Label label56;
        private TextBox numMpptTextBox;
        private Label label54;
        private Label label47;
        private Label label49;
        private TextBox vStartTextBox;
        private Label label48;
        private GroupBox groupBox5;
        private TextBox iMaxTextBox;
        private Label I_max;
        private Label label42;
        private Label label25;
        private TextBox pNomTextBox;
        private Label label34;
        private Label label40;
        private GroupBox groupBox4;
        private Label label20;
        private TextBox vMaxTextBox;
        private Label label36;
        private TextBox pMaxTextBox;
        private Label label35;
        private Label label27;
        private TextBox inverterManuFacturerTextBox;
        private Label label37;
        private Button confirmButton;
        private Panel dcInputsFlag;
        private Panel numMpptFlag;
        private Panel vStartFlag;
        private Panel iMaxFlag;
        private Panel vNomFlag;
        private Panel pNomFlag;
        private Panel vMaxFlag;
        private Panel pMaxFlag;
        private Label label1;
        private Panel vRangeMinFlag;
        private ComboBox vNomComboBox;
        private Label label2;
        private TextBox vRangeMaxTextBox;
        private TextBox vRangeMinTextBox;
        private Panel vRangeMaxFlag;
        private Label label3;
        private Label label4;
        private Label d_confirm;
        private TextBox inverterSeriesTextBox;
        private Label label5;

        public InverterDataForm(StringSizeForm.InverterData inverter, bool isNewInverter)
        {
            this.isNewInverter = isNewInverter;
            this.inverter = inverter;

            InitializeComponent();
            d_confirm.Visible = StringSizeForm.demoActive;

            if (isNewInverter)
            {
                inverterManuFacturerTextBox.ReadOnly = false;
                inverterModelTextBox.ReadOnly = false;
                inverterSeriesTextBox.ReadOnly = false;

                numMpptBool = true;
                dcInputsBool = true;
                vMaxBool = true;
            }
            else
            {
                //Get Inverter Data From Database
                inverterManuFacturerTextBox.Text = inverter.companyName;
                inverterModelTextBox.Text = inverter.modelName;
                inverterSeriesTextBox.Text = inverter.seriesName;

                bool[] nullCheck = inverter.nullCheck();
                // Input (DC)
                if (nullCheck[3])
                {
                    if (inverter.maxDCPower.Equals(""))
                        pMaxBool = true;
                    else
                        pMaxTextBox.Text = inverter.maxDCPower;
                }
                else
                    pMaxTextBox.Text = inverter.maxDCPower;

                if (nullCheck[4])
                {
                    if (inverter.maxDCVoltage.Equals(""))
                        vMaxBool = true;
                    else
                        vMaxTextBox.Text = inverter.maxDCVoltage;
                }
                else
                    vMaxTextBox.Text = inverter.maxDCVoltage;
                if (nullCheck[5])
                {
                    if (inverter.minDCVoltageFeed.Equals(""))
                        vStartBool = true;
                    else
                        vStartTextBox.Text = inverter.minDCVoltageFeed;
                }
                else
                    vStartTextBox.Text = inverter.minDCVoltageFeed;

                if (nullCheck[6])
                {
                    if (inverter.mpptVoltageRangeMin.Equals(""))
                        vRangeMinBool = true;
                    else
                        vRangeMinTextBox.Text = inverter.mpptVoltageRangeMin;
                }
                else
                    vRangeMinTextBox.Text = inverter.mpptVoltageRangeMin;

                if (nullCheck[7])
                {
                    if (inverter.mpptVoltageRangeMax.Equals(""))
                        vRangeMaxBool = true;
                    else
                        vRangeMaxTextBox.Text = inverter.mpptVoltageRangeMax;
                }
                else
                    vRangeMaxTextBox.Text = inverter.mpptVoltageRangeMax;

                if (nullCheck[8])
                {
                    if (inverter.numMpptTrackers.Equals(""))
                        numMpptBool = true;
                    else
                        numMpptTextBox.Text = inverter.numMpptTrackers;
                }
                else
                    numMpptTextBox.Text = inverter.numMpptTrackers;

                if (nullCheck[9])
                {
                    if (inverter.DCInputers.Equals(""))
                        dcInputsBool = true;
                    else
                        dcInputTextBox.Text = inverter.DCInputers;
                }
                else
                    dcInputTextBox.Text = inverter.DCInputers;

                //Output (AC)
                if (nullCheck[10])
                {
                    if (inverter.maxACPower.Equals(""))
                        pNomBool = true;
                    else
                        pNomTextBox.Text = inverter.maxACPower;
                }
                else
                    pNomTextBox.Text = inverter.maxACPower;

                if (inverter.nominalACVoltage.Equals(""))
                {
                    vNomBool = true;
                }
                else
                {
                    string[] voltageList = inverter.nominalACVoltage.Split(',');
                    List<string> voltageStrings = voltageList.ToList();

                    foreach (string voltageString in voltageStrings)
                    {
                        string trimmedVoltage = voltageString.Trim();
                        if (!vNomComboBox.Items.Contains(trimmedVoltage))
                            vNomComboBox.Items.Add(trimmedVoltage);
                    }
                }

                if (vNomComboBox.Items.Count == 1)
                {
                    vNomComboBox.Text = vNomComboBox.Items[0].ToString();
                }

                if (nullCheck[12])
                {
                    if (inverter.maxACCurrent.Equals(""))
                        iMaxBool = true;
                    else
                        iMaxTextBox.Text = inverter.maxACCurrent;
                }
                else
                    iMaxTextBox.Text = inverter.maxACCurrent;


                if (inverter.lastNominalVoltage != "")
                {
                    vNomComboBox.SelectedItem = inverter.lastNominalVoltage;
                }
            }

            checkFlags();
        }

        private void InverterDataForm_Load(object sender, EventArgs e)
        {

        }

        private void checkFlags()
        {
            bool toggle = false;
            if (vMaxBool)
            {
                vMaxFlag.BackColor = Color.Red;
                toggle = true;
            }
            else { vMaxFlag.BackColor = Color.Transparent; }

            if (numMpptBool) { numMpptFlag.BackColor = Color.Red; toggle = true; }
            else { numMpptFlag.BackColor = Color.Transparent; }
            if (dcInputsBool) { dcInputsFlag.BackColor = Color.Red; toggle = true; }
            else { dcInputsFlag.BackColor = Color.Transparent; }

            confirmButton.Enabled = !toggle;
        }

        private bool checkTextBoxDouble(TextBox textbox)
        {
            bool good = false;
            if (textbox.Text.Length > 0)
            {
                good = double.TryParse(textbox.Text, out var unused);
            }
            return good;
        }

        private bool checkTextBoxInt(TextBox textbox)
        {
            bool good = false;
            if (textbox.Text.Length > 0)
            {
                good = int.TryParse(textbox.Text, out var unused);
            }
            return good;
        }

        private bool checkComboBoxInt(ComboBox comboBox)
        {
            bool good = false;
            if (comboBox.Text.Length > 0)
            {
                good = int.TryParse(comboBox.Text, out var unused);
            }
            return good;
        }

        private bool checkTextBoxString(TextBox textbox)
        {
            return textbox.Text.Length > 0;
        }

        private void pMaxTextBox_TextChanged(object sender, EventArgs e)
        {
            pMaxBool = !checkTextBoxDouble((TextBox)sender);
            checkFlags();
        }

        private void vMaxTextBox_TextChanged(object sender, EventArgs e)
        {
            vMaxBool = !checkTextBoxDouble((TextBox)sender);
            checkFlags();
        }

        private void pNomTextBox_TextChanged(object sender, EventArgs e)
        {
            pNomBool = !checkTextBoxDouble((TextBox)sender);
            checkFlags();
        }
        private void iMaxTextBox_TextChanged(object sender, EventArgs e)
        {
            iMaxBool = !checkTextBoxDouble((TextBox)sender);

            checkFlags();
        }

        private void vStartTextBox_TextChanged(object sender, EventArgs e)
        {
            vStartBool = !checkTextBoxDouble((TextBox)sender);
            checkFlags();
        }

        private void dcInputTextBox_TextChanged(object sender, EventArgs e)
        {
            dcInputsBool = !checkTextBoxInt((TextBox)sender);
            checkFlags();
        }

        private void numMpptTextBox_TextChanged(object sender, EventArgs e)
        {
            numMpptBool = !checkTextBoxInt((TextBox)sender);
            checkFlags();
        }

        private void vRangeMinTextBox_TextChanged(object sender, EventArgs e)
        {
            vRangeMinBool = !checkTextBoxDouble((TextBox)sender);
            checkFlags();
        }

        private void vRangeMaxTextBox_TextChanged(object sender, EventArgs e)
        {
            vRangeMaxBool = !checkTextBoxDouble((TextBox)sender);
            checkFlags();
        }

        private void confirmButton_Click(object sender, EventArgs e)
        {
            d_confirm.ForeColor = ZalvaBex.GreenOnLight;

            // 1. Create a new inverter data model. And populate it with the fields
            string overrideNomVoltage = vNomComboBox.Text;

            if (isNewInverter)
            {
                inverter = new StringSizeForm.InverterData
                {
                    companyName = "",
                    seriesName = "",
                    modelName = "",
                    maxDCPower = "",
                    maxDCVoltage = "",
                    minDCVoltageFeed = "",
                    mpptVoltageRangeMin = "",
                    mpptVoltageRangeMax = "",
                    numMpptTrackers = "",
                    DCInputers = "",
                    maxACPower = "",
                    nominalACVoltage = "",
                    maxACCurrent = "",
                    pdfDownload = "",
                    inverterPicture = "",
                    fullInverterName = "",
                    lastNominalVoltage = ""
                };
            }

            if (!vNomComboBox.Items.Contains(overrideNomVoltage))
            {
                vNomComboBox.Items.Add(overrideNomVoltage);
                List<string> updatedNomVoltages = new List<string>();
                updatedNomVoltages.AddRange(vNomComboBox.Items.Cast<string>().OrderBy(item => item));
                string updatedSeriesString = string.Join(", ", updatedNomVoltages);
                inverter.nominalACVoltage = updatedSeriesString;
            }
            inverter.lastNominalVoltage = overrideNomVoltage;

            inverter.maxDCPower = pMaxTextBox.Text;
            inverter.maxDCVoltage = vMaxTextBox.Text;
            inverter.maxACPower = pNomTextBox.Text;
            inverter.maxACCurrent = iMaxTextBox.Text;
            inverter.mpptVoltageRangeMin = vRangeMinTextBox.Text;
            inverter.mpptVoltageRangeMax = vRangeMaxTextBox.Text;
            inverter.minDCVoltageFeed = vStartTextBox.Text;
            inverter.numMpptTrackers = numMpptTextBox.Text;
            inverter.DCInputers = dcInputTextBox.Text;


            //Create Inverter PN
            if (isNewInverter)
            {
                string manufacturerString = inverterManuFacturerTextBox.Text;
                string modelString = inverterModelTextBox.Text;
                string seriesString = inverterSeriesTextBox.Text;
                string name = manufacturerString + " " + seriesString + " " + modelString;

                inverter.companyName = inverterManuFacturerTextBox.Text;
                inverter.modelName = inverterModelTextBox.Text;
                inverter.seriesName = inverterSeriesTextBox.Text;
                inverter.fullInverterName = name;
            }

            try
            {
                // 2. Save the inverter information to the database
                bool success = addOrUpdateInverter(inverter);

                if (!success)
                {
                    MessageBox.Show("Failed to save inverter to database.", "Save Error",
                                   MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Invalidate the hardware list cache so the next read sees the new row.
                HardwareListCache.InvalidateInverters();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving inverter: {ex.Message}", "Save Error",
                               MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // close the form (user has saved the data)
            DialogResult = DialogResult.OK;
            Close();
        }

        private void vNomComboBox_TextChanged(object sender, EventArgs e)
        {
            vNomBool = !checkComboBoxInt((ComboBox)sender);
            checkFlags();
        }

        private bool addOrUpdateInverter(StringSizeForm.InverterData inv)
        {
            // Check against the full inverter name.
            // If the name does not exist, create new entry
            // If the name exists, update with the new information
            // if the name exists more than once, fail

            using (SQLiteConnection inverterDbConnection = new SQLiteConnection(App.inverterDbConnectionString))
            {
                inverterDbConnection.Open();
                const string checkDupeString = @"SELECT COUNT(*) 
                                                  FROM Inverters 
                                                  WHERE (CompanyName || ' ' || SeriesName || ' ' || ModelName) = @search
                                                     OR ((CompanyName || ' ' || ModelName) = @search
                                                         AND ModelName LIKE (SeriesName || '-%'))
                                                  COLLATE NOCASE";
                const string addString = @"
                        INSERT INTO Inverters (CompanyName, SeriesName, ModelName, MaximumDCPower, MaxDCVoltage, MinDCVoltageFeed, MPPTVoltageRange, NumMPPTTrackers, DCInputs, MaxACPower, NominalACVoltage, MaxACCurrent, PDFDownload, InverterPicture, SolarEdge)
                        VALUES(@company, @series, @model, @maxDCPower, @maxDCVoltage, @minDCVoltage, @mpptRange, @numMppt, @DCInputs, @maxACPower, @nomACVoltage, @macACCurrent, @PDFDownload, @inverterPicture, @solarEdge)";
                const string updateString = @"UPDATE Inverters
                                                            SET CompanyName = @company,
                                                                SeriesName = @series,
                                                                ModelName = @model,
                                                                MaximumDCPower = @maxDCPower,
                                                                MaxDCVoltage = @maxDCVoltage,
                                                                MinDCVoltageFeed = @minDCVoltage,
                                                                MPPTVoltageRange = @mpptRange,
                                                                NumMPPTTrackers = @numMppt,
                                                                DCInputs = @DCInputs,
                                                                MaxACPower = @maxACPower,
                                                                NominalACVoltage = @nomACVoltage,
                                                                MaxACCurrent = @macACCurrent,
                                                                PDFDownload = @PDFDownload,
                                                                InverterPicture = @inverterPicture,
                                                                SolarEdge = @solarEdge
                                                            WHERE (CompanyName || ' ' || SeriesName || ' ' || ModelName) = @search
                                                               OR ((CompanyName || ' ' || ModelName) = @search
                                                                   AND ModelName LIKE (SeriesName || '-%'))
                                                            COLLATE NOCASE";

                SQLiteCommand checkDupe = new SQLiteCommand(checkDupeString, inverterDbConnection);
                checkDupe.Parameters.AddWithValue("@search", inv.fullInverterName);
                long dupeCount = (long)checkDupe.ExecuteScalar();

                if (dupeCount == 0)
                {
                    // no dupes, this should be the most commen
                    SQLiteCommand addCommand = new SQLiteCommand(addString, inverterDbConnection);
                    addCommand.Parameters.AddWithValue("@company", inv.companyName);
                    addCommand.Parameters.AddWithValue("@series", inv.seriesName);
                    addCommand.Parameters.AddWithValue("@model", inv.modelName);
                    addCommand.Parameters.AddWithValue("@maxDCPower", inv.maxDCPower);
                    addCommand.Parameters.AddWithValue("@maxDCVoltage", inv.maxDCVoltage);
                    addCommand.Parameters.AddWithValue("@minDCVoltage", inv.minDCVoltageFeed);
                    addCommand.Parameters.AddWithValue("@mpptRange", inv.mpptVoltageRangeMin + " ~ " + inv.mpptVoltageRangeMax);
                    addCommand.Parameters.AddWithValue("@numMppt", inv.numMpptTrackers);
                    addCommand.Parameters.AddWithValue("@DCInputs", inv.DCInputers);
                    addCommand.Parameters.AddWithValue("@maxACPower", inv.maxACPower);
                    addCommand.Parameters.AddWithValue("@nomACVoltage", inv.nominalACVoltage);
                    addCommand.Parameters.AddWithValue("@macACCurrent", inv.maxACCurrent);
                    addCommand.Parameters.AddWithValue("@PDFDownload", inv.pdfDownload);
                    addCommand.Parameters.AddWithValue("@inverterPicture", inv.inverterPicture);
                    addCommand.Parameters.AddWithValue("@solarEdge", inv.solarEdgeOptimized ? 1 : 0);

                    int commandResult = addCommand.ExecuteNonQuery();
                    return commandResult > 0;
                }
                else if (dupeCount == 1)
                {
                    const string findDupeString = @"SELECT rowid 
                                                    FROM Inverters 
                                                    WHERE (CompanyName || ' ' || SeriesName || ' ' || ModelName) = @search
                                                       OR ((CompanyName || ' ' || ModelName) = @search
                                                           AND ModelName LIKE (SeriesName || '-%'))
                                                    COLLATE NOCASE";

                    SQLiteCommand getRowID = new SQLiteCommand(findDupeString, inverterDbConnection);
                    getRowID.Parameters.AddWithValue("@search", inv.fullInverterName);
                    using (SQLiteDataReader reader = getRowID.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            int rowid = reader.GetInt32(0);
                        }
                    }
                    // one dupe, edit the problem
                    SQLiteCommand updateCommand = new SQLiteCommand(updateString, inverterDbConnection);
                    updateCommand.Parameters.AddWithValue("@company", inv.companyName);
                    updateCommand.Parameters.AddWithValue("@series", inv.seriesName);
                    updateCommand.Parameters.AddWithValue("@model", inv.modelName);
                    updateCommand.Parameters.AddWithValue("@maxDCPower", inv.maxDCPower);
                    updateCommand.Parameters.AddWithValue("@maxDCVoltage", inv.maxDCVoltage);
                    updateCommand.Parameters.AddWithValue("@minDCVoltage", inv.minDCVoltageFeed);
                    updateCommand.Parameters.AddWithValue("@mpptRange", inv.mpptVoltageRangeMin + " ~ " + inv.mpptVoltageRangeMax);
                    updateCommand.Parameters.AddWithValue("@numMppt", inv.numMpptTrackers);
                    updateCommand.Parameters.AddWithValue("@DCInputs", inv.DCInputers);
                    updateCommand.Parameters.AddWithValue("@maxACPower", inv.maxACPower);
                    updateCommand.Parameters.AddWithValue("@nomACVoltage", inv.nominalACVoltage);
                    updateCommand.Parameters.AddWithValue("@macACCurrent", inv.maxACCurrent);
                    updateCommand.Parameters.AddWithValue("@PDFDownload", inv.pdfDownload);
                    updateCommand.Parameters.AddWithValue("@inverterPicture", inv.inverterPicture);
                    updateCommand.Parameters.AddWithValue("@solarEdge", inv.solarEdgeOptimized ? 1 : 0);
                    updateCommand.Parameters.AddWithValue("@search", inv.fullInverterName);

                    int commandResult = updateCommand.ExecuteNonQuery();
                    return commandResult > 0;

                }
                else
                {
                    return false;
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(InverterDataForm));
            inverterModelTextBox = new TextBox();
            label28 = new Label();
            groupBox7 = new GroupBox();
            vRangeMaxFlag = new Panel();
            label3 = new Label();
            label2 = new Label();
            vRangeMaxTextBox = new TextBox();
            vRangeMinFlag = new Panel();
            label1 = new Label();
            dcInputsFlag = new Panel();
            numMpptFlag = new Panel();
            vStartFlag = new Panel();
            dcInputTextBox = new TextBox();
            label56 = new Label();
            numMpptTextBox = new TextBox();
            label54 = new Label();
            label47 = new Label();
            vRangeMinTextBox = new TextBox();
            label49 = new Label();
            vStartTextBox = new TextBox();
            label48 = new Label();
            groupBox5 = new GroupBox();
            label4 = new Label();
            vNomComboBox = new ComboBox();
            vNomFlag = new Panel();
            iMaxFlag = new Panel();
            pNomFlag = new Panel();
            iMaxTextBox = new TextBox();
            I_max = new Label();
            label42 = new Label();
            label25 = new Label();
            pNomTextBox = new TextBox();
            label34 = new Label();
            label40 = new Label();
            groupBox4 = new GroupBox();
            vMaxFlag = new Panel();
            pMaxFlag = new Panel();
            label20 = new Label();
            vMaxTextBox = new TextBox();
            label36 = new Label();
            pMaxTextBox = new TextBox();
            label35 = new Label();
            label27 = new Label();
            inverterManuFacturerTextBox = new TextBox();
            label37 = new Label();
            confirmButton = new Button();
            d_confirm = new Label();
            inverterSeriesTextBox = new TextBox();
            label5 = new Label();
            groupBox7.SuspendLayout();
            groupBox5.SuspendLayout();
            groupBox4.SuspendLayout();
            SuspendLayout();
            // 
            // inverterModelTextBox
            // 
            inverterModelTextBox.Location = new Point(91, 61);
            inverterModelTextBox.Name = "inverterModelTextBox";
            inverterModelTextBox.ReadOnly = true;
            inverterModelTextBox.Size = new Size(194, 20);
            inverterModelTextBox.TabIndex = 2;
            // 
            // label28
            // 
            label28.AutoSize = true;
            label28.Location = new Point(17, 61);
            label28.Name = "label28";
            label28.Size = new Size(39, 13);
            label28.TabIndex = 55;
            label28.Text = "Model:";
            // 
            // groupBox7
            // 
            groupBox7.Controls.Add(vRangeMaxFlag);
            groupBox7.Controls.Add(label3);
            groupBox7.Controls.Add(label2);
            groupBox7.Controls.Add(vRangeMaxTextBox);
            groupBox7.Controls.Add(vRangeMinFlag);
            groupBox7.Controls.Add(label1);
            groupBox7.Controls.Add(dcInputsFlag);
            groupBox7.Controls.Add(numMpptFlag);
            groupBox7.Controls.Add(vStartFlag);
            groupBox7.Controls.Add(dcInputTextBox);
            groupBox7.Controls.Add(label56);
            groupBox7.Controls.Add(numMpptTextBox);
            groupBox7.Controls.Add(label54);
            groupBox7.Controls.Add(label47);
            groupBox7.Controls.Add(vRangeMinTextBox);
            groupBox7.Controls.Add(label49);
            groupBox7.Controls.Add(vStartTextBox);
            groupBox7.Controls.Add(label48);
            groupBox7.Location = new Point(20, 83);
            groupBox7.Name = "groupBox7";
            groupBox7.Size = new Size(122, 198);
            groupBox7.TabIndex = 54;
            groupBox7.TabStop = false;
            groupBox7.Text = "MPPT";
            // 
            // vRangeMaxFlag
            // 
            vRangeMaxFlag.BackColor = Color.Red;
            vRangeMaxFlag.Location = new Point(93, 43);
            vRangeMaxFlag.Margin = new Padding(2);
            vRangeMaxFlag.Name = "vRangeMaxFlag";
            vRangeMaxFlag.Size = new Size(4, 20);
            vRangeMaxFlag.TabIndex = 168;
            vRangeMaxFlag.Visible = false;
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new Point(52, 46);
            label3.Name = "label3";
            label3.Size = new Size(10, 13);
            label3.TabIndex = 167;
            label3.Text = "-";
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(96, 46);
            label2.Name = "label2";
            label2.Size = new Size(14, 13);
            label2.TabIndex = 170;
            label2.Text = "V";
            // 
            // vRangeMaxTextBox
            // 
            vRangeMaxTextBox.Location = new Point(66, 43);
            vRangeMaxTextBox.Name = "vRangeMaxTextBox";
            vRangeMaxTextBox.Size = new Size(28, 20);
            vRangeMaxTextBox.TabIndex = 5;
            vRangeMaxTextBox.TextChanged += vRangeMaxTextBox_TextChanged;
            // 
            // vRangeMinFlag
            // 
            vRangeMinFlag.BackColor = Color.Red;
            vRangeMinFlag.Location = new Point(34, 43);
            vRangeMinFlag.Margin = new Padding(2);
            vRangeMinFlag.Name = "vRangeMinFlag";
            vRangeMinFlag.Size = new Size(4, 20);
            vRangeMinFlag.TabIndex = 167;
            vRangeMinFlag.Visible = false;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(38, 46);
            label1.Name = "label1";
            label1.Size = new Size(14, 13);
            label1.TabIndex = 168;
            label1.Text = "V";
            // 
            // dcInputsFlag
            // 
            dcInputsFlag.BackColor = Color.Red;
            dcInputsFlag.Location = new Point(106, 120);
            dcInputsFlag.Margin = new Padding(2);
            dcInputsFlag.Name = "dcInputsFlag";
            dcInputsFlag.Size = new Size(4, 20);
            dcInputsFlag.TabIndex = 166;
            // 
            // numMpptFlag
            // 
            numMpptFlag.BackColor = Color.Red;
            numMpptFlag.Location = new Point(95, 96);
            numMpptFlag.Margin = new Padding(2);
            numMpptFlag.Name = "numMpptFlag";
            numMpptFlag.Size = new Size(4, 20);
            numMpptFlag.TabIndex = 167;
            // 
            // vStartFlag
            // 
            vStartFlag.BackColor = Color.Red;
            vStartFlag.Location = new Point(95, 71);
            vStartFlag.Margin = new Padding(2);
            vStartFlag.Name = "vStartFlag";
            vStartFlag.Size = new Size(4, 20);
            vStartFlag.TabIndex = 166;
            vStartFlag.Visible = false;
            // 
            // dcInputTextBox
            // 
            dcInputTextBox.Location = new Point(84, 120);
            dcInputTextBox.Name = "dcInputTextBox";
            dcInputTextBox.Size = new Size(22, 20);
            dcInputTextBox.TabIndex = 8;
            dcInputTextBox.TextChanged += dcInputTextBox_TextChanged;
            // 
            // label56
            // 
            label56.AutoSize = true;
            label56.Location = new Point(6, 123);
            label56.Name = "label56";
            label56.Size = new Size(72, 13);
            label56.TabIndex = 51;
            label56.Text = "String/MPPT:";
            // 
            // numMpptTextBox
            // 
            numMpptTextBox.Location = new Point(74, 96);
            numMpptTextBox.Name = "numMpptTextBox";
            numMpptTextBox.Size = new Size(22, 20);
            numMpptTextBox.TabIndex = 7;
            numMpptTextBox.TextChanged += numMpptTextBox_TextChanged;
            // 
            // label54
            // 
            label54.AutoSize = true;
            label54.Location = new Point(7, 99);
            label54.Name = "label54";
            label54.Size = new Size(61, 13);
            label54.TabIndex = 48;
            label54.Text = "Num_mppt:";
            // 
            // label47
            // 
            label47.AutoSize = true;
            label47.Location = new Point(15, 21);
            label47.Name = "label47";
            label47.Size = new Size(96, 13);
            label47.TabIndex = 36;
            label47.Text = "Operating V_range";
            // 
            // vRangeMinTextBox
            // 
            vRangeMinTextBox.Location = new Point(7, 43);
            vRangeMinTextBox.Name = "vRangeMinTextBox";
            vRangeMinTextBox.Size = new Size(28, 20);
            vRangeMinTextBox.TabIndex = 4;
            vRangeMinTextBox.TextChanged += vRangeMinTextBox_TextChanged;
            // 
            // label49
            // 
            label49.AutoSize = true;
            label49.Location = new Point(103, 74);
            label49.Name = "label49";
            label49.Size = new Size(14, 13);
            label49.TabIndex = 23;
            label49.Text = "V";
            // 
            // vStartTextBox
            // 
            vStartTextBox.Location = new Point(62, 71);
            vStartTextBox.Name = "vStartTextBox";
            vStartTextBox.Size = new Size(35, 20);
            vStartTextBox.TabIndex = 6;
            vStartTextBox.TextChanged += vStartTextBox_TextChanged;
            // 
            // label48
            // 
            label48.AutoSize = true;
            label48.Location = new Point(6, 74);
            label48.Name = "label48";
            label48.Size = new Size(43, 13);
            label48.TabIndex = 21;
            label48.Text = "V_start:";
            // 
            // groupBox5
            // 
            groupBox5.Controls.Add(label4);
            groupBox5.Controls.Add(vNomComboBox);
            groupBox5.Controls.Add(vNomFlag);
            groupBox5.Controls.Add(iMaxFlag);
            groupBox5.Controls.Add(pNomFlag);
            groupBox5.Controls.Add(iMaxTextBox);
            groupBox5.Controls.Add(I_max);
            groupBox5.Controls.Add(label42);
            groupBox5.Controls.Add(label25);
            groupBox5.Controls.Add(pNomTextBox);
            groupBox5.Controls.Add(label34);
            groupBox5.Controls.Add(label40);
            groupBox5.Location = new Point(156, 159);
            groupBox5.Name = "groupBox5";
            groupBox5.Size = new Size(129, 97);
            groupBox5.TabIndex = 31;
            groupBox5.TabStop = false;
            groupBox5.Text = "Output (AC)";
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new Point(81, 24);
            label4.Name = "label4";
            label4.Size = new Size(24, 13);
            label4.TabIndex = 167;
            label4.Text = "kW";
            // 
            // vNomComboBox
            // 
            vNomComboBox.AllowDrop = true;
            vNomComboBox.FormattingEnabled = true;
            vNomComboBox.Location = new Point(42, 43);
            vNomComboBox.Name = "vNomComboBox";
            vNomComboBox.Size = new Size(56, 21);
            vNomComboBox.Sorted = true;
            vNomComboBox.TabIndex = 12;
            vNomComboBox.TextChanged += vNomComboBox_TextChanged;
            // 
            // vNomFlag
            // 
            vNomFlag.BackColor = Color.Red;
            vNomFlag.Location = new Point(98, 43);
            vNomFlag.Margin = new Padding(2);
            vNomFlag.Name = "vNomFlag";
            vNomFlag.Size = new Size(4, 20);
            vNomFlag.TabIndex = 166;
            vNomFlag.Visible = false;
            // 
            // iMaxFlag
            // 
            iMaxFlag.BackColor = Color.Red;
            iMaxFlag.Location = new Point(75, 67);
            iMaxFlag.Margin = new Padding(2);
            iMaxFlag.Name = "iMaxFlag";
            iMaxFlag.Size = new Size(4, 20);
            iMaxFlag.TabIndex = 166;
            iMaxFlag.Visible = false;
            // 
            // pNomFlag
            // 
            pNomFlag.BackColor = Color.Red;
            pNomFlag.Location = new Point(75, 19);
            pNomFlag.Margin = new Padding(2);
            pNomFlag.Name = "pNomFlag";
            pNomFlag.Size = new Size(4, 20);
            pNomFlag.TabIndex = 166;
            pNomFlag.Visible = false;
            // 
            // iMaxTextBox
            // 
            iMaxTextBox.Anchor = AnchorStyles.None;
            iMaxTextBox.Location = new Point(42, 67);
            iMaxTextBox.Name = "iMaxTextBox";
            iMaxTextBox.Size = new Size(35, 20);
            iMaxTextBox.TabIndex = 13;
            iMaxTextBox.TextChanged += iMaxTextBox_TextChanged;
            // 
            // I_max
            // 
            I_max.Anchor = AnchorStyles.None;
            I_max.AutoSize = true;
            I_max.Location = new Point(1, 70);
            I_max.Name = "I_max";
            I_max.Size = new Size(38, 13);
            I_max.TabIndex = 21;
            I_max.Text = "I_max:";
            // 
            // label42
            // 
            label42.Anchor = AnchorStyles.None;
            label42.AutoSize = true;
            label42.Location = new Point(84, 70);
            label42.Name = "label42";
            label42.Size = new Size(14, 13);
            label42.TabIndex = 23;
            label42.Text = "A";
            // 
            // label25
            // 
            label25.Anchor = AnchorStyles.None;
            label25.AutoSize = true;
            label25.Location = new Point(1, 21);
            label25.Name = "label25";
            label25.Size = new Size(43, 13);
            label25.TabIndex = 2;
            label25.Text = "P_nom:";
            // 
            // pNomTextBox
            // 
            pNomTextBox.Anchor = AnchorStyles.None;
            pNomTextBox.Location = new Point(42, 19);
            pNomTextBox.Name = "pNomTextBox";
            pNomTextBox.Size = new Size(35, 20);
            pNomTextBox.TabIndex = 11;
            pNomTextBox.TextChanged += pNomTextBox_TextChanged;
            // 
            // label34
            // 
            label34.Anchor = AnchorStyles.None;
            label34.AutoSize = true;
            label34.Location = new Point(1, 44);
            label34.Name = "label34";
            label34.Size = new Size(43, 13);
            label34.TabIndex = 4;
            label34.Text = "V_nom:";
            // 
            // label40
            // 
            label40.Anchor = AnchorStyles.None;
            label40.AutoSize = true;
            label40.Location = new Point(104, 46);
            label40.Name = "label40";
            label40.Size = new Size(14, 13);
            label40.TabIndex = 20;
            label40.Text = "V";
            // 
            // groupBox4
            // 
            groupBox4.Controls.Add(vMaxFlag);
            groupBox4.Controls.Add(pMaxFlag);
            groupBox4.Controls.Add(label20);
            groupBox4.Controls.Add(vMaxTextBox);
            groupBox4.Controls.Add(label36);
            groupBox4.Controls.Add(pMaxTextBox);
            groupBox4.Controls.Add(label35);
            groupBox4.Controls.Add(label27);
            groupBox4.Location = new Point(156, 83);
            groupBox4.Name = "groupBox4";
            groupBox4.Size = new Size(129, 70);
            groupBox4.TabIndex = 30;
            groupBox4.TabStop = false;
            groupBox4.Text = "Input (DC)";
            // 
            // vMaxFlag
            // 
            vMaxFlag.BackColor = Color.Red;
            vMaxFlag.Location = new Point(98, 45);
            vMaxFlag.Margin = new Padding(2);
            vMaxFlag.Name = "vMaxFlag";
            vMaxFlag.Size = new Size(4, 20);
            vMaxFlag.TabIndex = 166;
            // 
            // pMaxFlag
            // 
            pMaxFlag.BackColor = Color.Red;
            pMaxFlag.Location = new Point(95, 20);
            pMaxFlag.Margin = new Padding(2);
            pMaxFlag.Name = "pMaxFlag";
            pMaxFlag.Size = new Size(4, 20);
            pMaxFlag.TabIndex = 166;
            pMaxFlag.Visible = false;
            // 
            // label20
            // 
            label20.AutoSize = true;
            label20.Location = new Point(102, 22);
            label20.Name = "label20";
            label20.Size = new Size(24, 13);
            label20.TabIndex = 28;
            label20.Text = "kW";
            // 
            // vMaxTextBox
            // 
            vMaxTextBox.Location = new Point(48, 48);
            vMaxTextBox.Name = "vMaxTextBox";
            vMaxTextBox.Size = new Size(53, 20);
            vMaxTextBox.TabIndex = 10;
            vMaxTextBox.TextChanged += vMaxTextBox_TextChanged;
            // 
            // label36
            // 
            label36.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            label36.AutoSize = true;
            label36.Location = new Point(7, 20);
            label36.Name = "label36";
            label36.Size = new Size(42, 13);
            label36.TabIndex = 2;
            label36.Text = "P_max:";
            // 
            // pMaxTextBox
            // 
            pMaxTextBox.Location = new Point(48, 21);
            pMaxTextBox.Name = "pMaxTextBox";
            pMaxTextBox.Size = new Size(50, 20);
            pMaxTextBox.TabIndex = 9;
            pMaxTextBox.TextChanged += pMaxTextBox_TextChanged;
            // 
            // label35
            // 
            label35.AutoSize = true;
            label35.Location = new Point(7, 48);
            label35.Name = "label35";
            label35.Size = new Size(42, 13);
            label35.TabIndex = 4;
            label35.Text = "V_max:";
            // 
            // label27
            // 
            label27.AutoSize = true;
            label27.Location = new Point(104, 48);
            label27.Name = "label27";
            label27.Size = new Size(14, 13);
            label27.TabIndex = 20;
            label27.Text = "V";
            // 
            // inverterManuFacturerTextBox
            // 
            inverterManuFacturerTextBox.Location = new Point(91, 11);
            inverterManuFacturerTextBox.Name = "inverterManuFacturerTextBox";
            inverterManuFacturerTextBox.ReadOnly = true;
            inverterManuFacturerTextBox.Size = new Size(194, 20);
            inverterManuFacturerTextBox.TabIndex = 1;
            // 
            // label37
            // 
            label37.AutoSize = true;
            label37.Location = new Point(17, 15);
            label37.Name = "label37";
            label37.Size = new Size(73, 13);
            label37.TabIndex = 0;
            label37.Text = "Manufacturer:";
            // 
            // confirmButton
            // 
            confirmButton.Location = new Point(210, 262);
            confirmButton.Name = "confirmButton";
            confirmButton.Size = new Size(75, 23);
            confirmButton.TabIndex = 30;
            confirmButton.Text = "Confirm";
            confirmButton.UseVisualStyleBackColor = true;
            confirmButton.Click += confirmButton_Click;
            // 
            // d_confirm
            // 
            d_confirm.AutoSize = true;
            d_confirm.ForeColor = Color.Red;
            d_confirm.Location = new Point(123, 268);
            d_confirm.Name = "d_confirm";
            d_confirm.Size = new Size(82, 13);
            d_confirm.TabIndex = 57;
            d_confirm.Text = "Press confirm ->";
            d_confirm.Visible = false;
            // 
            // inverterSeriesTextBox
            // 
            inverterSeriesTextBox.Location = new Point(91, 35);
            inverterSeriesTextBox.Name = "inverterSeriesTextBox";
            inverterSeriesTextBox.ReadOnly = true;
            inverterSeriesTextBox.Size = new Size(194, 20);
            inverterSeriesTextBox.TabIndex = 3;
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Location = new Point(17, 35);
            label5.Name = "label5";
            label5.Size = new Size(39, 13);
            label5.TabIndex = 58;
            label5.Text = "Series:";
            // 
            // InverterDataForm
            // 
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(302, 296);
            Controls.Add(inverterSeriesTextBox);
            Controls.Add(label5);
            Controls.Add(d_confirm);
            Controls.Add(groupBox7);
            Controls.Add(groupBox5);
            Controls.Add(inverterModelTextBox);
            Controls.Add(groupBox4);
            Controls.Add(label28);
            Controls.Add(confirmButton);
            Controls.Add(label37);
            Controls.Add(inverterManuFacturerTextBox);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "InverterDataForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Branch - Missing Inverter Specs";
            Load += InverterDataForm_Load;
            groupBox7.ResumeLayout(false);
            groupBox7.PerformLayout();
            groupBox5.ResumeLayout(false);
            groupBox5.PerformLayout();
            groupBox4.ResumeLayout(false);
            groupBox4.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
