/*
 * Lets the user edit saved settings for string length, drawing layers and hardware counts in
 * separate GroupBoxes, reading layer data from the active AutoCAD drawing. Each group starts
 * locked. Clicking a group unlocks it and stores a snapshot of its control values in
 * groupBoxValues. Clicking another group or the form background compares the group against that
 * snapshot and, if anything differs, validates it and writes it to Properties.Settings.Default.
 * The hide-outlines checkbox is the exception: it freezes or thaws a layer in the drawing as soon
 * as it changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;

namespace ObteVio
{
    public partial class SettingsCondensedLite : Test1.BaseForm
    {
        /// <summary>
        /// Taken from the drawing that was active when the form was built; every later transaction
        /// uses this database, even if another drawing becomes active.
        /// </summary>
        private Database mDb;
        private Editor mEd;
        private Document mDoc;
        /// <summary>
        /// Sorted layer names that fill all three layer combo boxes; ListLayers builds a new list
        /// on each load.
        /// </summary>
        List<String> mLayerNames;

        /// <summary>
        /// The group currently unlocked for editing, or null when none is. Hosting code can read it
        /// directly or through GetSelectedGroupBox.
        /// </summary>
        public GroupBox selectedGroupBox;

        /// <summary>
        /// Only GroupBoxes placed directly on the form get the click handler and start locked; a
        /// GroupBox nested inside another container is left as designed.
        /// </summary>
        public SettingsCondensedLite()
        {
            InitializeComponent();
            DocumentCollection docs = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            mDoc = docs.MdiActiveDocument;
            mEd = mDoc.Editor;
            mDb = mDoc.Database;

            foreach (Control control in this.Controls)
            {
                if (control is GroupBox groupBox)
                {
                    groupBox.Click += new EventHandler(GroupBox_Click);
                    SetGroupBoxControlsEnabled(groupBox, false);
                    groupBox.Cursor = Cursors.Hand;
                }
            }
        }

        /// <summary>
        /// Fills every control from the stored settings; RefreshData runs it again.
        /// </summary>
        private void SenttingsCondensedLite_Load(object sender, EventArgs e)
        {
            // The stored string and panel group layers are passed in so they appear even when the
            // drawing lacks them. The module layer is not passed, so if it is missing its combo
            // falls back to the current layer.
            ListLayers(new List<String>() { ObteVio.Properties.Settings.Default.StringLayer,
                                                ObteVio.Properties.Settings.Default.PanelGroupLayer });
            SetLayerCombo(stringLayerComboBox, ObteVio.Properties.Settings.Default.StringLayer);
            SetLayerCombo(subArrayLayerComboBox, ObteVio.Properties.Settings.Default.PanelGroupLayer);
            SetLayerCombo(panelLayerComboBox, ObteVio.Properties.Settings.Default.ModuleLayer);

            stringLengthTextBox.Text = ObteVio.Properties.Settings.Default.NumPanelsInSequence.ToString();
            numMpptTextBox.Text = ObteVio.Properties.Settings.Default.NumMppt.ToString();
            stringPerMpptTextBox.Text = ObteVio.Properties.Settings.Default.StringsPerMppt.ToString();
            tagStyleTextBox.Text = ExampleStringTag(ObteVio.Properties.Settings.Default.TaggingInformation);

            // The combiner fields start disabled here; ToggleCombinerBox enables them only once
            // the hardware group is unlocked with the checkbox on.
            cbSizeComboBox.Text = ObteVio.Properties.Settings.Default.CombinerBoxSize.ToString();
            cbSizeComboBox.Enabled = false;
            cbStringsTextBox.Text = ObteVio.Properties.Settings.Default.CombinerBoxConnections.ToString();
            cbStringsTextBox.Enabled = false;

            // Stays false when the drawing has no layer with the stored panel group name.
            bool outlinesAreHidden = false;

            // This transaction only reads IsFrozen and is disposed without Commit.
            using (Transaction t = mDb.TransactionManager.StartOpenCloseTransaction())
            {
                LayerTable lt = t.GetObject(mDb.LayerTableId, OpenMode.ForRead) as LayerTable;
                string layerName = ObteVio.Properties.Settings.Default.PanelGroupLayer;
                if (lt.Has(layerName))
                {
                    LayerTableRecord layerTableRecord = t.GetObject(lt[layerName], OpenMode.ForWrite) as LayerTableRecord;
                    outlinesAreHidden = layerTableRecord.IsFrozen;
                }
            }

            hideOutlinesCheckBox.Checked = outlinesAreHidden;
            combinerBoxCheckBox.Checked = ObteVio.Properties.Settings.Default.UseCombinerBox;
            // The optimizer radio buttons are hidden with the third one checked.
            // OptimizationFrequency is set to -1 in memory only; it is persisted by the next Save
            // that runs.
            optimizerRadioButton1.Visible = false;
            optimizerRadioButton2.Visible = false;
            optimizerRadioButton3.Visible = false;
            optimizerRadioButton3.Checked = true;
            ObteVio.Properties.Settings.Default.OptimizationFrequency = -1;

            // Show Type B string info in hardware box
            string invTypeB = ObteVio.Properties.Settings.Default.InverterSelectionB;
            int invCountB = ObteVio.Properties.Settings.Default.SuggestedInverterCountB;
            // For a type B inverter named X with 2 MPPT, 3 strings per MPPT and 4 inverters, the
            // label reads "Type B: X (2×3=6, 4 inv)". It sits 20 pixels above the bottom edge of
            // the hardware group.
            if (!string.IsNullOrEmpty(invTypeB) && invCountB > 0)
            {
                int mppt = ObteVio.Properties.Settings.Default.NumMpptB;
                int spm = ObteVio.Properties.Settings.Default.StringsPerMpptB;
                Label b = new Label();
                b.Text = $"Type B: {invTypeB} ({mppt}×{spm}={mppt*spm}, {invCountB} inv)";
                b.Font = new System.Drawing.Font("Segoe UI", 7.5f);
                b.ForeColor = System.Drawing.Color.FromArgb(0, 100, 200);
                b.Location = new System.Drawing.Point(12, hardwareGroupBox.Height - 20);
                b.AutoSize = true;
                hardwareGroupBox.Controls.Add(b);
            }
        }

        private void safetyFactor_TextChanged(object sender, EventArgs e)
        {

        }

        private void label7_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Reads every layer name in the drawing and records the current layer's name in mClayer.
        /// It then appends each default name that is not already present, compared
        /// case-insensitively in the current culture, and sorts the list. Example: a drawing with
        /// "0" and "Panels" and defaults "panels" and "Strings" gives "0", "Panels", "Strings",
        /// because "panels" counts as a duplicate.
        /// </summary>
        private void ListLayers(List<String> defaultLayers)
        {
            mLayerNames = new List<string>();
            using (Transaction t = mDb.TransactionManager.StartOpenCloseTransaction())
            {
                LayerTable lt = t.GetObject(mDb.LayerTableId, OpenMode.ForRead) as LayerTable;
                foreach (ObjectId id in lt)
                {
                    LayerTableRecord layer = t.GetObject(id, OpenMode.ForRead) as LayerTableRecord;

                    mLayerNames.Add(layer.Name);
                }

                LayerTableRecord cLayer = t.GetObject(mDb.Clayer, OpenMode.ForRead) as LayerTableRecord;
                // mClayer is the fallback selection SetLayerCombo uses when a stored layer name is
                // not in the list.
                mClayer = cLayer.Name;
            }
            foreach (String ds in defaultLayers)
            {
                bool found = false;
                foreach (String name in mLayerNames)
                {
                    if (name.Equals(ds, StringComparison.CurrentCultureIgnoreCase))
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    mLayerNames.Add(ds);
                }
            }
            mLayerNames.Sort();
        }

        /// <summary>
        /// Appends mLayerNames to the combo without clearing its items, then selects the given
        /// layer, else the current layer, else the first item. FindStringExact ignores case, so a
        /// stored "panels" selects "Panels".
        /// </summary>
        private void SetLayerCombo(ComboBox cb, String defaultLayer)
        {
            int index;
            foreach (String layer in mLayerNames)
            {
                cb.Items.Add(layer);
            }
            index = cb.FindStringExact(defaultLayer);
            if (index < 0)
            {
                index = cb.FindStringExact(mClayer);
            }
            if (index < 0)
            {
                index = 0;
            }
            cb.SelectedIndex = index;
        }

        /// <summary>
        /// Replaces all items of the combo with the given list; nothing is selected afterwards.
        /// </summary>
        private void LoadComboBox(ComboBox cb, List<String> source)
        {
            cb.Items.Clear();
            foreach (String layer in source)
            {
                cb.Items.Add(layer);
            }
        }

        /// <summary>
        /// Changes only the group's direct children. After unlocking the hardware group,
        /// ToggleCombinerBox disables either the combiner fields or the MPPT fields again, so only
        /// one of the two sets is editable.
        /// </summary>
        private void SetGroupBoxControlsEnabled(GroupBox groupBox, bool enabled)
        {
            foreach (Control control in groupBox.Controls)
            {
                control.Enabled = enabled;
            }
            if (groupBox == hardwareGroupBox && enabled)
            {
                ToggleCombinerBox(combinerBoxCheckBox.Checked);
            }
        }

        /// <summary>
        /// Holds the value each control had when its group was selected: strings for text boxes and
        /// combos, bools for check and radio buttons. Keys are never removed, but HasChanges only
        /// looks up the controls of the group it is given.
        /// </summary>
        private Dictionary<Control, object> groupBoxValues = new Dictionary<Control, object>();

        /// <summary>
        /// Returns false when a changed group fails validation, leaving it selected and editable.
        /// Otherwise it locks the group, restores the default colour and clears the selection. Both
        /// callers pass selectedGroupBox, so the parameter and the field refer to the same box.
        /// </summary>
        private bool DeselectGroupBox(GroupBox groupBox)
        {
            if (HasChanges(groupBox))
            {
                if (!CommitChanges(groupBox))
                {
                    return false; // Abort deselect
                }
            }

            SetGroupBoxControlsEnabled(groupBox, false);
            selectedGroupBox.BackColor = SystemColors.Control;
            selectedGroupBox = null;
            return true;
        }

        /// <summary>
        /// Returns true at the first direct child whose value differs from its snapshot; a control
        /// with no snapshot counts as unchanged. Text uses plain string inequality, so "12" and "12
        /// " count as a change.
        /// </summary>
        public bool HasChanges(GroupBox groupBox)
        {
            foreach (Control control in groupBox.Controls)
            {
                if (control is TextBox textBox)
                {
                    if (groupBoxValues.ContainsKey(textBox) && groupBoxValues[textBox] as string != textBox.Text)
                    {
                        return true;
                    }
                }
                else if (control is ComboBox comboBox)
                {
                    if (groupBoxValues.ContainsKey(comboBox) && groupBoxValues[comboBox] as string != comboBox.Text)
                    {
                        return true;
                    }
                }
                else if (control is CheckBox checkBox)
                {
                    if (groupBoxValues.ContainsKey(checkBox) && (bool)groupBoxValues[checkBox] != checkBox.Checked)
                    {
                        return true;
                    }
                }
                else if (control is RadioButton radioButton)
                {
                    if (groupBoxValues.ContainsKey(radioButton) && (bool)groupBoxValues[radioButton] != radioButton.Checked)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Validates and saves one group. It shows a warning and returns false when a number does
        /// not parse. The drawing group has no checks and always succeeds, and any other group
        /// returns true without saving anything.
        /// </summary>
        public bool CommitChanges(GroupBox groupBox)
        {
            bool goodData = true;

            //STRING LENGTH GROUP
            if (groupBox == stringLengthGroupBox)
            {
                int sLen;
                // TryParse rejects empty text, non-numeric text and values outside the Int32
                // range; zero and negative lengths are accepted.
                goodData = int.TryParse(stringLengthTextBox.Text, out sLen);
                if (goodData)
                {
                    ObteVio.Properties.Settings.Default.NumPanelsInSequence = sLen;
                    ObteVio.Properties.Settings.Default.Save();
                    
                    // Runs only while optimizerRadioButton1 is visible, and the load routine hides
                    // it.
                    if (optimizerRadioButton1.Visible)
                    {
                        ObteVio.Properties.Settings.Default.OptimizationFrequency = -1;
                    }
                    ObteVio.Properties.Settings.Default.Save();
                }
                else
                {
                    InvalidChangesMessage();
                }
            }
            //DRAWING GROUP
            else if (groupBox == drawingGroupBox)
            {
                // Stores each combo's Text without checking it against the layers in the drawing.
                ObteVio.Properties.Settings.Default.StringLayer = stringLayerComboBox.Text;
                ObteVio.Properties.Settings.Default.PanelGroupLayer = subArrayLayerComboBox.Text;
                ObteVio.Properties.Settings.Default.ModuleLayer = panelLayerComboBox.Text;
                ObteVio.Properties.Settings.Default.Save();
            }
            //HARDWARE GROUP
            else if (groupBox == hardwareGroupBox)
            {
                // The connection count is checked only while the combiner box is in use. Both MPPT
                // counts are always checked, even while their text boxes are disabled.
                bool goodC = true;
                if (combinerBoxCheckBox.Checked)
                {
                    goodC = int.TryParse(cbStringsTextBox.Text, out _);
                }
                bool goodP = int.TryParse(numMpptTextBox.Text, out int numM);
                // TryParse comes first in the && so the second field is parsed even when the first
                // one failed.
                goodP = int.TryParse(stringPerMpptTextBox.Text, out int perM) && goodP;
                goodData = goodC && goodP;

                if (goodData)
                {
                    // Save Combiner Box settings if checked
                    if (combinerBoxCheckBox.Checked)
                    {
                        // A combiner size that does not parse is skipped without rejecting the
                        // group.
                        if (int.TryParse(cbSizeComboBox.Text, out int cbSize))
                        {
                            ObteVio.Properties.Settings.Default.CombinerBoxSize = cbSize;
                        }
                        if (int.TryParse(cbStringsTextBox.Text, out int cbStrings))
                        {
                            ObteVio.Properties.Settings.Default.CombinerBoxConnections = cbStrings;
                        }
                    }
                    
                    ObteVio.Properties.Settings.Default.NumMppt = numM;
                    ObteVio.Properties.Settings.Default.StringsPerMppt = perM;
                    ObteVio.Properties.Settings.Default.Save();
                }
                else
                {
                    InvalidChangesMessage();
                }

                // UseCombinerBox is set whether or not validation passed, and no Save follows
                // here, so it is persisted only by a later Save.
                ObteVio.Properties.Settings.Default.UseCombinerBox = combinerBoxCheckBox.Checked;
            }

            return goodData;
        }

        private void InvalidChangesMessage()
        {
            MessageBox.Show("One or more values entered are invalid. Please correct them before proceeding.",
                   "Invalid Input", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Clicking the group that is already selected does nothing. If the current group fails
        /// validation, the click is refused and that group stays selected.
        /// </summary>
        private void GroupBox_Click(object sender, EventArgs e)
        {
            GroupBox clickedGroupBox = (GroupBox)sender;
            
            // If clicking on the already selected group box, do nothing
            if (clickedGroupBox == selectedGroupBox)
            {
                return;
            }
            
            // Deselect current group box if there is one
            if (selectedGroupBox != null)
            {
                if (!DeselectGroupBox(selectedGroupBox))
                {
                    return; // Keep current group box selected if user aborts
                }
            }

            // Select new group box
            SetGroupBoxControlsEnabled(clickedGroupBox, true);
            clickedGroupBox.BackColor = Color.LightBlue;
            selectedGroupBox = clickedGroupBox;

            // Save current values of all the TextBoxes and ComboBoxes
            foreach (Control control in clickedGroupBox.Controls)
            {
                // The snapshot is taken after the group is unlocked; enabling controls does not
                // change their values. Entries left from an earlier selection of this group are
                // overwritten.
                if (control is TextBox)
                {
                    TextBox tb = (TextBox)control;
                    groupBoxValues[tb] = tb.Text;
                }
                else if (control is ComboBox comboBox)
                {
                    groupBoxValues[comboBox] = comboBox.Text;
                }
                else if (control is CheckBox checkBox)
                {
                    groupBoxValues[checkBox] = checkBox.Checked;
                }
                else if (control is RadioButton radioButton)
                {
                    groupBoxValues[radioButton] = radioButton.Checked;
                }
            }
        }

        /// <summary>
        /// Clicking the form background commits and locks the selected group; if validation fails,
        /// the group stays selected.
        /// </summary>
        private void SenttingsCondensedLite_Click(object sender, EventArgs e)
        {
            // Deselect any selected group box
            if (selectedGroupBox != null)
            {
                DeselectGroupBox(selectedGroupBox);
            }
        }

        /// <summary>
        /// Builds a preview tag from the sample values 7 for the string, 1 for the inverter and b
        /// for the MPPT, in the order of the three tag positions, joined by the two delimiters.
        /// Example: "Inv. #", "-", "String #", ".", "MPPT #" gives "1-7.b". A tag matching none of
        /// the three labels adds nothing, but its delimiter is still appended. A null ti gives an
        /// empty string.
        /// </summary>
        private String ExampleStringTag(BranchSettings.TaggingInformation ti)
        {
            if (ti == null)
            {
                return "";
            }
            String si = "7";
            String ii = "1";
            String mi = "b";

            StringBuilder sb = new StringBuilder();

            if (ti.FirstTag.Equals("Inv. #"))
            {
                sb.Append(ii);
            }
            if (ti.FirstTag.Equals("String #"))
            {
                sb.Append(si);
            }
            if (ti.FirstTag.Equals("MPPT #"))
            {
                sb.Append(mi);
            }

            sb.Append(ti.Delim1);

            if (ti.SecondTag.Equals("Inv. #"))
            {
                sb.Append(ii);
            }
            if (ti.SecondTag.Equals("String #"))
            {
                sb.Append(si);
            }
            if (ti.SecondTag.Equals("MPPT #"))
            {
                sb.Append(mi);
            }

            sb.Append(ti.Delim2);

            if (ti.ThirdTag.Equals("Inv. #"))
            {
                sb.Append(ii);
            }
            if (ti.ThirdTag.Equals("String #"))
            {
                sb.Append(si);
            }
            if (ti.ThirdTag.Equals("MPPT #"))
            {
                sb.Append(mi);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Acts on the layer currently named in subArrayLayerComboBox, not on the stored setting,
        /// and applies the change at once.
        /// </summary>
        private void hideOutlines_CheckedChanged(object sender, EventArgs e)
        {
            using (Transaction t = mDb.TransactionManager.StartTransaction())
            {
                LayerTable lt = t.GetObject(mDb.LayerTableId, OpenMode.ForRead) as LayerTable;
                string layerName = subArrayLayerComboBox.Text;
                if (lt.Has(layerName))
                {
                    LayerTableRecord layerTableRecord = t.GetObject(lt[layerName], OpenMode.ForWrite) as LayerTableRecord;

                    ObjectId panelOutlinesLayerID = lt[layerName];
                    // AutoCAD cannot freeze the current layer, so the current layer is switched to
                    // "0" before freezing the outline layer.
                    if (hideOutlinesCheckBox.Checked && mDb.Clayer == panelOutlinesLayerID)
                    {
                        mDb.Clayer = lt["0"];
                    }
                    layerTableRecord.IsFrozen = hideOutlinesCheckBox.Checked;
                    // Commits only when the layer exists; otherwise the transaction is disposed
                    // and nothing changes. Regen runs in both cases so the drawing shows the new
                    // state.
                    t.Commit();
                }
            }
            mDoc.Editor.Regen();
        }

        /// <summary>
        /// Has the EventHandler signature so it can be attached to an event; it re-runs the whole
        /// load routine.
        /// </summary>
        public void RefreshData(object sender, EventArgs e)
        {
            SenttingsCondensedLite_Load(sender, e);
        }

        private void combinerBoxCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // Load also sets Checked; a locked hardware group keeps its fields disabled.
            if (combinerBoxCheckBox.Enabled)
                ToggleCombinerBox(combinerBoxCheckBox.Checked);
        }

        /// <summary>
        /// The combiner fields and the MPPT fields are kept mutually exclusive. On enables combiner
        /// size and connections and disables the MPPT count and strings per MPPT; off does the
        /// reverse.
        /// </summary>
        private void ToggleCombinerBox(bool on)
        {
            if (on)
            {
                cbSizeComboBox.Enabled = true;
                cbStringsTextBox.Enabled = true;
                numMpptTextBox.Enabled = false;
                stringPerMpptTextBox.Enabled = false;
            }
            else
            {
                cbSizeComboBox.Enabled = false;
                cbStringsTextBox.Enabled = false;
                numMpptTextBox.Enabled = true;
                stringPerMpptTextBox.Enabled = true;
            }
        }

        /// <summary>
        /// Looks only in the first TabControl of the parent form. Returns null when the form has no
        /// parent or no CableSizingForm is found.
        /// </summary>
        private Test1.CableSizingForm GetCableSizingForm()
        {
            Form parentForm = this.ParentForm;
            if (parentForm != null)
            {
                var tabControl = parentForm.Controls.OfType<TabControl>().FirstOrDefault();
                // Only controls placed directly on a tab page are searched, so a CableSizingForm
                // nested inside another container on the page is not found.
                return tabControl?.TabPages
                                .Cast<TabPage>()
                                .SelectMany(tp => tp.Controls.OfType<Test1.CableSizingForm>())
                                .FirstOrDefault();
            }
            return null;
        }

        /// <summary>
        /// Gives hosting code access to the OK and Cancel buttons.
        /// </summary>
        public System.Windows.Forms.Button GetOkButton()
        {
            return this.mOkButton;
        }

        public System.Windows.Forms.Button GetCancelButton()
        {
            return this.mCancelButton;
        }

        public GroupBox GetSelectedGroupBox()
        {
            return this.selectedGroupBox;
        }

        /// <summary>
        /// Updates the hide-outlines checkbox to the frozen state of the newly chosen layer,
        /// matching names case-sensitively. If no layer matches, for example a stored name the
        /// drawing lacks, the checkbox keeps its state.
        /// </summary>
        private void subArrayLayerComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            string selectedLayer = subArrayLayerComboBox.Text;

            using (Transaction t = mDb.TransactionManager.StartOpenCloseTransaction())
            {
                LayerTable lt = t.GetObject(mDb.LayerTableId, OpenMode.ForRead) as LayerTable;

                foreach (ObjectId layerId in lt)
                {
                    LayerTableRecord ltr = t.GetObject(layerId, OpenMode.ForRead) as LayerTableRecord;

                    if (ltr.Name == selectedLayer)
                    {
                        hideOutlinesCheckBox.Checked = ltr.IsFrozen;
                        break;
                    }
                }
            }
        }
    }
}
