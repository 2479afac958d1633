/*
 * Shows a dialog for entering a new inverter's specs, or completing an existing one, and saves
 * them to the SQLite Inverters table. The constructor either opens blank, editable name boxes or
 * fills the boxes from an existing InverterData. Each TextChanged handler re-parses its box,
 * stores a "bad value" flag and calls checkFlags, which enables Confirm only when max DC voltage,
 * MPPT count and strings per MPPT are valid. Confirm copies the box text into the inverter object
 * and merges the nominal voltage list. addOrUpdateInverter then inserts or updates by matching the
 * full name; on success the cache is invalidated, the dialog closes with OK, and Result exposes
 * the saved object.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using static ObteVio.StringSizeForm;

namespace ObteVio
{
    public partial class InverterDataForm : Test1.BaseForm
    {
        /// <summary>
        /// Each ...Bool field is true while its input is empty or fails to parse. The TextChanged
        /// handlers rewrite them, but checkFlags reads only vMaxBool, numMpptBool and dcInputsBool
        /// when deciding whether Confirm is enabled.
        /// </summary>
        private bool pMaxBool;
        private bool vMaxBool;
        private bool pNomBool;
        private bool iMaxBool;
        private bool vRangeMinBool;
        private bool vRangeMaxBool;
        private bool vStartBool;
        private bool numMpptBool;
        private bool dcInputsBool;
        /// <summary>
        /// Set once in the constructor and read again in confirmButton_Click: true builds a fresh
        /// record from the editable name boxes, false writes the boxes back into the object passed
        /// to the constructor.
        /// </summary>
        private bool isNewInverter;
        private InverterData inverter;
        /// <summary>
        /// Returns the object the dialog last worked on; after a successful Confirm in add mode
        /// this is the newly built record, not the one that was passed in.
        /// </summary>
        public InverterData Result => inverter;
        /// <summary>
        /// Starts true, unlike the other flags; it is recomputed whenever the combo box text
        /// changes and is not one of the conditions checkFlags uses.
        /// </summary>
        private bool vNomBool = true;

        public InverterDataForm(InverterData inverter, bool isNewInverter)
        {
            this.isNewInverter = isNewInverter;
            this.inverter = inverter;
            // InitializeComponent must run first so the boxes exist and their TextChanged handlers
            // are attached. Every Text assignment below then fires its handler, which re-parses
            // the value and overrides any flag set here.
            InitializeComponent();

            // The "Press confirm" hint is shown only while StringSizeForm.demoActive is true.
            d_confirm.Visible = StringSizeForm.demoActive;

            if (isNewInverter) // report missing specs only if in add mode
            {
                // For an existing inverter the name boxes stay read-only, and confirmButton_Click
                // does not copy them back, so the stored full name still finds the same row.
                inverterManuFacturerTextBox.ReadOnly = false;
                inverterModelTextBox.ReadOnly = false;
                inverterSeriesTextBox.ReadOnly = false;

                // These three start flagged because their boxes are empty and no TextChanged has
                // fired yet; checkFlags at the end then leaves Confirm disabled until all three
                // hold valid numbers.
                numMpptBool = true;
                dcInputsBool = true;
                vMaxBool = true;
            }
            else
            {
                inverterManuFacturerTextBox.Text = inverter.companyName;
                inverterModelTextBox.Text = inverter.modelName;
                inverterSeriesTextBox.Text = inverter.seriesName;
                // Only indexes 3 to 10 and 12 of this result are read. In each block below the
                // outcome depends on the stored string alone: an empty value raises the flag and
                // leaves the box blank, and any other value goes into the box. The index only
                // decides which branch does it.
                bool[] inverterCheck = inverter.nullCheck();
                
                // set bool as false if not empty

                if (inverterCheck[3])
                {
                    // Example: maxDCPower "" sets pMaxBool. "8.5" fills the box, whose handler
                    // parses it and clears the flag. "n/a" also fills the box, but the failed
                    // parse sets the flag again.
                    if (inverter.maxDCPower.Equals(""))
                    {
                        pMaxBool = true;
                    }
                    else
                    {
                        pMaxTextBox.Text = inverter.maxDCPower;
                    }
                }
                else
                {
                    pMaxTextBox.Text = inverter.maxDCPower;
                }

                if (inverterCheck[4])
                {
                    if (inverter.maxDCVoltage.Equals(""))
                    {
                        vMaxBool = true;
                    }
                    else
                    {
                        vMaxTextBox.Text = inverter.maxDCVoltage;
                    }
                }
                else
                {
                    // When the index is false the value is copied even if empty. Assigning "" to
                    // an already empty box does not raise TextChanged, so vMaxBool keeps its
                    // default of false in that case.
                    vMaxTextBox.Text = inverter.maxDCVoltage;
                }

                if (inverterCheck[5])
                {
                    if (inverter.minDCVoltageFeed.Equals(""))
                    {
                        vStartBool = true;
                    }
                    else
                    {
                        vStartTextBox.Text = inverter.minDCVoltageFeed;
                    }
                }
                else
                {
                    vStartTextBox.Text = inverter.minDCVoltageFeed;
                }

                if (inverterCheck[6])
                {
                    if (inverter.mpptVoltageRangeMin.Equals(""))
                    {
                        vRangeMinBool = true;
                    }
                    else
                    {
                        vRangeMinTextBox.Text = inverter.mpptVoltageRangeMin;
                    }
                }
                else
                {
                    vRangeMinTextBox.Text = inverter.mpptVoltageRangeMin;
                }

                if (inverterCheck[7])
                {
                    if (inverter.mpptVoltageRangeMax.Equals(""))
                    {
                        vRangeMaxBool = true;
                    }
                    else
                    {
                        vRangeMaxTextBox.Text = inverter.mpptVoltageRangeMax;
                    }
                }
                else
                {
                    vRangeMaxTextBox.Text = inverter.mpptVoltageRangeMax;
                }

                if (inverterCheck[8])
                {
                    if (inverter.numMpptTrackers.Equals(""))
                    {
                        numMpptBool = true;
                    }
                    else
                    {
                        numMpptTextBox.Text = inverter.numMpptTrackers;
                    }
                }
                else
                {
                    numMpptTextBox.Text = inverter.numMpptTrackers;
                }

                if (inverterCheck[9])
                {
                    if (inverter.DCInputers.Equals(""))
                    {
                        dcInputsBool = true;
                    }
                    else
                    {
                        dcInputTextBox.Text = inverter.DCInputers;
                    }
                }
                else
                {
                    dcInputTextBox.Text = inverter.DCInputers;
                }

                if (inverterCheck[10])
                {
                    if (inverter.maxACPower.Equals(""))
                    {
                        pNomBool = true;
                    }
                    else
                    {
                        pNomTextBox.Text = inverter.maxACPower;
                    }
                }
                else
                {
                    pNomTextBox.Text = inverter.maxACPower;
                }

                // The nominal AC voltage ignores the nullCheck result; it is stored as one
                // comma-separated list, and each entry becomes a combo item.
                if (inverter.nominalACVoltage.Equals(""))
                {
                    vNomBool = true;
                }
                else
                {
                    // Example: "230, 400" splits into "230" and " 400". Trim turns these into the
                    // items "230" and "400", which the Sorted combo keeps in text order.
                    List<string> values = inverter.nominalACVoltage.Split(',').ToList();
                    foreach(string val in values)
                    {
                        vNomComboBox.Items.Add(val.Trim());
                    }
                }

                // A single stored voltage is preselected as the combo text, which fires
                // vNomComboBox_TextChanged. With two or more, the text stays empty unless
                // lastNominalVoltage selects one below.
                if (vNomComboBox.Items.Count == 1)
                {
                    vNomComboBox.Text = vNomComboBox.Items[0].ToString();
                }

                if (inverterCheck[12])
                {
                    if (inverter.maxACCurrent.Equals(""))
                    {
                        iMaxBool = true;
                    }
                    else
                    {
                        iMaxTextBox.Text = inverter.maxACCurrent;
                    }
                }
                else
                {
                    iMaxTextBox.Text = inverter.maxACCurrent;
                }

                // Restores the voltage chosen at the previous Confirm. It runs after the list is
                // filled so the stored string can be matched against the items.
                if (inverter.lastNominalVoltage != "")
                {
                    vNomComboBox.SelectedItem = inverter.lastNominalVoltage;
                }

            }

            // Runs once after all fields are set, so the three flag strips and the Confirm button
            // reflect the loaded or empty state even where no TextChanged fired.
            checkFlags();
        }

        private void InverterDataForm_Load(object sender, EventArgs e) { }

        //method to centralize checks required pre-confirm
        private void checkFlags()
        {
            // Each of the three checked fields paints its strip red and blocks Confirm when
            // flagged, or transparent when valid. Any single flagged field disables the button.
            bool blockConfirm = false; // control flag

            if (vMaxBool)
            {
                vMaxFlag.BackColor = Color.Red;
                blockConfirm = true;
            }
            else
            {
                vMaxFlag.BackColor = Color.Transparent;
            }

            if (numMpptBool)
            {
                numMpptFlag.BackColor = Color.Red;
                blockConfirm = true;
            }
            else
            {
                numMpptFlag.BackColor = Color.Transparent;
            }
            
            if (dcInputsBool)
            {
                dcInputsFlag.BackColor = Color.Red;
                blockConfirm = true;
            }
            else
            {
                dcInputsFlag.BackColor = Color.Transparent;
            }

            confirmButton.Enabled = !blockConfirm;
        }

        /// <summary>
        /// Empty text counts as invalid without parsing. double.TryParse uses the current culture's
        /// number format, so the accepted decimal separator follows the system settings.
        /// </summary>
        private bool checkTextBoxDouble(TextBox textbox)
        {
            bool value = false;
            if (textbox.Text.Length > 0)
            {
                value = double.TryParse(textbox.Text, out _);
            }
            return value;
        }

        /// <summary>
        /// Used for counts: "2" passes, "2.5" fails, and empty text fails without parsing.
        /// </summary>
        private bool checkTextBoxInt(TextBox textbox)
        {
            bool value = false;
            if (textbox.Text.Length > 0)
            {
                value = int.TryParse(textbox.Text, out _);
            }
            return value;
        }
        /// <summary>
        /// Applies the same integer rule to the combo box's text, so a typed or selected voltage
        /// must be a whole number such as "230".
        /// </summary>
        private bool checkComboBoxInt(ComboBox comboBox)
        {
            bool value = false;
            if (comboBox.Text.Length > 0)
            {
                value = int.TryParse(comboBox.Text, out _);
            }
            return value;
        }

        private bool checkTextBoxString(TextBox textbox)
        {
            return textbox.Text.Length > 0;
        }

        /// <summary>
        /// Each handler below casts sender back to the box it is attached to, stores the inverse of
        /// the parse result as the flag, and refreshes the Confirm state. pMax, vMax, pNom, iMax,
        /// vStart and the MPPT range accept decimals; the two counts require integers.
        /// </summary>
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

        /// <summary>
        /// This is one of the three fields that control Confirm: an empty or non-integer value here
        /// disables the button immediately.
        /// </summary>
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
        //method to create new inverter data or update the existing one from the entered fields
        private void confirmButton_Click(object sender, EventArgs e)
        {
            // The hint turns green as soon as Confirm is pressed, whether or not the save
            // succeeds.
            d_confirm.ForeColor = ZalvaBex.GreenOnLight;
            // The combo text is captured before the item list is touched below.
            string nominalComboText = vNomComboBox.Text;

            if (isNewInverter)
            {
                // Add mode replaces the reference with a record whose string fields all start
                // empty. Fields the dialog has no box for, such as the PDF and picture entries,
                // are therefore saved as empty strings.
                InverterData newInverter = new InverterData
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

                inverter = newInverter;
            }

            // to stop the adding of the same values
            if (nominalComboText.Length > 0 && !vNomComboBox.Items.Contains(nominalComboText))
            {
                // Only a new, non-empty value rewrites nominalACVoltage: the items are sorted as
                // strings and joined with ", ". For example, items "230" and "400" plus a typed
                // "120" give "120, 230, 400", while "1000" would sort before "230". Choosing an
                // existing item leaves the stored list as it was.
                vNomComboBox.Items.Add(nominalComboText);
                List<string> comboList = vNomComboBox.Items
                .Cast<string>()
                .OrderBy(item => item)
                .ToList();
                string allComboItems = string.Join(", ", comboList);
                inverter.nominalACVoltage = allComboItems;
            }

            inverter.lastNominalVoltage = nominalComboText;
            // Every spec box is copied as raw text, empty or not; only the three fields that
            // control Confirm were required to parse.
            inverter.maxDCPower = pMaxTextBox.Text;
            inverter.maxDCVoltage = vMaxTextBox.Text;
            inverter.maxACPower = pNomTextBox.Text;
            inverter.maxACCurrent = iMaxTextBox.Text;
            inverter.mpptVoltageRangeMin = vRangeMinTextBox.Text;
            inverter.mpptVoltageRangeMax = vRangeMaxTextBox.Text;
            inverter.minDCVoltageFeed = vStartTextBox.Text;
            inverter.numMpptTrackers = numMpptTextBox.Text;
            inverter.DCInputers = dcInputTextBox.Text;

            if (isNewInverter)
            {
                string manu = inverterManuFacturerTextBox.Text;
                string model = inverterModelTextBox.Text;
                string series = inverterSeriesTextBox.Text;
                // The full name is the key used to find the row on save. Manufacturer "A", series
                // "S" and model "M1" give "A S M1"; an empty series still keeps both spaces,
                // giving "A  M1".
                string joinedName = manu + " " + series + " " + model;

                inverter.companyName = inverterManuFacturerTextBox.Text;
                inverter.modelName = inverterModelTextBox.Text;
                inverter.seriesName = inverterSeriesTextBox.Text;
                inverter.fullInverterName = joinedName;
            }

            try
            {
                // A false return means nothing was written or more than one row matched. It shows
                // a warning and keeps the dialog open so the user can retry or cancel.
                if (!addOrUpdateInverter(inverter))
                {
                    MessageBox.Show("Failed to save inverter to database.", "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The inverter cache is invalidated only after a successful write.
                HardwareListCache.InvalidateInverters();
            }
            catch (Exception ex)
            {
                // Exceptions from the database call are reported with their message and also leave
                // the dialog open.
                MessageBox.Show("Error saving inverter: " + ex.Message, "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Setting DialogResult before Close lets a ShowDialog caller see OK and then read
            // Result.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void vNomComboBox_TextChanged(object sender, EventArgs e)
        {
            vNomBool = !checkComboBoxInt((ComboBox)sender);
            checkFlags();
        }

        /// <summary>
        /// Opens its own connection on each call and chooses between insert and update by counting
        /// the rows that match inv.fullInverterName.
        /// </summary>
        private bool addOrUpdateInverter(InverterData inv)
        {
            using (var connection = new SQLiteConnection(App.inverterDbConnectionString))
            {
                connection.Open();

                // 1. Check if inverter exists by full name
                string checkQuery = @"SELECT COUNT(*) 
                                  FROM Inverters 
                                  WHERE (CompanyName || ' ' || SeriesName || ' ' || ModelName) = @search
                                     OR ((CompanyName || ' ' || ModelName) = @search
                                         AND ModelName LIKE (SeriesName || '-%'))
                                  COLLATE NOCASE";
                // A row matches when company, series and model joined by spaces equal the name, or
                // when company and model alone do and the stored model begins with the series plus
                // a hyphen. For example, company "A", series "S", model "S-5" matches both "A S
                // S-5" and "A S-5".
                var checkCmd = new SQLiteCommand(checkQuery, connection);
                checkCmd.Parameters.AddWithValue("@search", inv.fullInverterName);
                // COUNT(*) comes back as a 64-bit integer, hence the cast to long.
                long count = (long)checkCmd.ExecuteScalar();

                // No match inserts and exactly one match updates; two or more matches write
                // nothing and return false.
                if (count == 0)
                {
                    // INSERT new inverter
                    string insertQuery = @"
                        INSERT INTO Inverters (CompanyName, SeriesName, ModelName, MaximumDCPower, MaxDCVoltage, MinDCVoltageFeed, MPPTVoltageRange, NumMPPTTrackers, DCInputs, MaxACPower, NominalACVoltage, MaxACCurrent, PDFDownload, InverterPicture, SolarEdge)
                        VALUES(@company, @series, @model, @maxDCPower, @maxDCVoltage, @minDCVoltage, @mpptRange, @numMppt, @DCInputs, @maxACPower, @nomACVoltage, @macACCurrent, @PDFDownload, @inverterPicture, @solarEdge)";

                    var cmd = new SQLiteCommand(insertQuery, connection);
                    cmd.Parameters.AddWithValue("@company", inv.companyName);
                    cmd.Parameters.AddWithValue("@series", inv.seriesName);
                    cmd.Parameters.AddWithValue("@model", inv.modelName);
                    cmd.Parameters.AddWithValue("@maxDCPower", inv.maxDCPower);
                    cmd.Parameters.AddWithValue("@maxDCVoltage", inv.maxDCVoltage);
                    cmd.Parameters.AddWithValue("@minDCVoltage", inv.minDCVoltageFeed);
                    // The MPPT range is stored in one column, joining min and max with " ~ ":
                    // "200" and "800" become "200 ~ 800".
                    cmd.Parameters.AddWithValue("@mpptRange", inv.mpptVoltageRangeMin + " ~ " + inv.mpptVoltageRangeMax);
                    cmd.Parameters.AddWithValue("@numMppt", inv.numMpptTrackers);
                    cmd.Parameters.AddWithValue("@DCInputs", inv.DCInputers);
                    cmd.Parameters.AddWithValue("@maxACPower", inv.maxACPower);
                    cmd.Parameters.AddWithValue("@nomACVoltage", inv.nominalACVoltage);
                    cmd.Parameters.AddWithValue("@macACCurrent", inv.maxACCurrent);
                    cmd.Parameters.AddWithValue("@PDFDownload", inv.pdfDownload);
                    cmd.Parameters.AddWithValue("@inverterPicture", inv.inverterPicture);
                    // The boolean is written to the column as 1 or 0.
                    cmd.Parameters.AddWithValue("@solarEdge", inv.solarEdgeOptimized ? 1 : 0);

                    // True when at least one row was inserted.
                    return cmd.ExecuteNonQuery() > 0;
                }
                else if (count == 1)
                {
                    // UPDATE existing inverter
                    // First get its rowid (SQLite column name is rowid, not RowId)
                    string getRowIdQuery = @"SELECT rowid 
                                             FROM Inverters 
                                             WHERE (CompanyName || ' ' || SeriesName || ' ' || ModelName) = @search
                                                OR ((CompanyName || ' ' || ModelName) = @search
                                                    AND ModelName LIKE (SeriesName || '-%'))
                                             COLLATE NOCASE";
                    var getCmd = new SQLiteCommand(getRowIdQuery, connection);
                    getCmd.Parameters.AddWithValue("@search", inv.fullInverterName);

                    using (var reader = getCmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            int rowId = reader.GetInt32(0);
                        }
                    }


                    // The update reuses the name match from the count query, which found exactly
                    // one row, and rewrites every column, the three name columns included.
                    string updateQuery = @"UPDATE Inverters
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

                    var updateCmd = new SQLiteCommand(updateQuery, connection);
                    updateCmd.Parameters.AddWithValue("@company", inv.companyName);
                    updateCmd.Parameters.AddWithValue("@series", inv.seriesName);
                    updateCmd.Parameters.AddWithValue("@model", inv.modelName);
                    updateCmd.Parameters.AddWithValue("@maxDCPower", inv.maxDCPower);
                    updateCmd.Parameters.AddWithValue("@maxDCVoltage", inv.maxDCVoltage);
                    updateCmd.Parameters.AddWithValue("@minDCVoltage", inv.minDCVoltageFeed);
                    updateCmd.Parameters.AddWithValue("@mpptRange", inv.mpptVoltageRangeMin + " ~ " + inv.mpptVoltageRangeMax);
                    updateCmd.Parameters.AddWithValue("@numMppt", inv.numMpptTrackers);
                    updateCmd.Parameters.AddWithValue("@DCInputs", inv.DCInputers);
                    updateCmd.Parameters.AddWithValue("@maxACPower", inv.maxACPower);
                    updateCmd.Parameters.AddWithValue("@nomACVoltage", inv.nominalACVoltage);
                    updateCmd.Parameters.AddWithValue("@macACCurrent", inv.maxACCurrent);
                    updateCmd.Parameters.AddWithValue("@PDFDownload", inv.pdfDownload);
                    updateCmd.Parameters.AddWithValue("@inverterPicture", inv.inverterPicture);
                    updateCmd.Parameters.AddWithValue("@solarEdge", inv.solarEdgeOptimized ? 1 : 0);
                    // @search is bound to the same full name used for the count, so the WHERE
                    // clause targets the row that was counted.
                    updateCmd.Parameters.AddWithValue("@search", inv.fullInverterName);

                    // True when the update changed at least one row.
                    return updateCmd.ExecuteNonQuery() > 0;
                }
                else
                {
                    // ERROR: multiple matching inverters
                    return false;
                }
            }
        }
    }
}
