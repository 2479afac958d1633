/*
 * Edits the stringing tool's saved settings and a few layer states in the active drawing, one
 * group box at a time. Every group box starts with its children disabled; clicking a box enables
 * it, colours it and snapshots its control values into groupBoxValues. Leaving the box, by
 * clicking another box or the form background, compares the controls with that snapshot through
 * HasChanges. Any difference runs CommitChanges, which validates the box and writes
 * Settings.Default, and a failed check keeps the box open. Module picking filters an in-memory
 * list on a 150 ms debounce, and the inverter combo filters as the user types. An optional guided
 * mode adds a top panel that steps through the hardware and string-length boxes, committing on
 * each Next and clicking OK at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using ObteVio.Properties;

using EditorColor = Autodesk.AutoCAD.Colors.Color;
using System.ComponentModel;
using System.Drawing;
using ObteVio.Demo;

namespace ObteVio
{
    public partial class SettingsCondensed : Test1.BaseForm
    {
        /// <summary>
        /// Drawing database of the document that was active at construction. It is never re-read,
        /// so layer lists, the frozen-state read and the freeze toggle keep acting on that drawing,
        /// even when RefreshData re-runs the load.
        /// </summary>
        private Database mDb;
        private Editor mEd;
        /// <summary>
        /// Name of the drawing's current layer, written by ListLayers. SetLayerCombo falls back to
        /// it when a saved layer name is not in the list; "0" applies only until ListLayers first
        /// runs.
        /// </summary>
        private string mClayer = "0";
        private Autodesk.AutoCAD.ApplicationServices.Document mDoc;

        /// <summary>
        /// Module the hardware box will save. It is set on load from the saved selection and by
        /// lstModules_SelectedIndexChanged; LoadModule itself never assigns it. CommitChanges
        /// treats the hardware box as valid when this is non-null.
        /// </summary>
        private PVModule module;
        /// <summary>
        /// Full inverter name list. The combo's items are swapped for filtered subsets while
        /// typing, and this list is what restores them.
        /// </summary>
        private List<string> inverterList = new List<string>();

        /// <summary>
        /// Inverter restored from the saved selection on load. Being a field, it keeps its last
        /// value across RefreshData when the saved selection is empty.
        /// </summary>
        StringSizeForm.InverterData inverter;

        /// <summary>
        /// Sorted layer names shared by all three layer combos. ListLayers rebuilds it on every
        /// load.
        /// </summary>
        private List<string> mLayerNames;
        /// <summary>
        /// Every module, read once so that typing filters in memory. It is re-read only after a
        /// custom module is saved.
        /// </summary>
        private List<PVModule> fullModuleList;
        /// <summary>
        /// Last combo text the TextUpdate handler settled on. The handler returns at once when the
        /// text still equals it, so a repeated update does not filter again.
        /// </summary>
        private string inverterBoxSave = "";

        /// <summary>
        /// The one group box open for editing, or null. GroupBox_Click, HighlightGroupBox and
        /// DeselectGroupBox keep at most one box enabled and tinted at a time.
        /// </summary>
        public GroupBox selectedGroupBox;
        /// <summary>
        /// Snapshot taken when a box is selected. TextBox and ComboBox entries hold the Text
        /// string; CheckBox and RadioButton entries hold the Checked bool. HasChanges casts by
        /// control type, so each stored value must match its control's kind. Entries are
        /// overwritten on the next selection and never removed.
        /// </summary>
        private Dictionary<Control, object> groupBoxValues = new Dictionary<Control, object>();
        /// <summary>
        /// Distinct manufacturer names, sorted, with "_All" put at index 0. UpdateModuleList treats
        /// index 0 as no manufacturer filter.
        /// </summary>
        private List<string> manufacturers;
        /// <summary>
        /// Manufacturer given to modules saved through manual entry. After a save the manufacturer
        /// combo is moved to this entry.
        /// </summary>
        private readonly string customManufacturerString = "_Custom";

        /// <summary>
        /// Debounce timer for the search box. Each keystroke restarts it, so the list is filtered
        /// only after 150 ms without typing.
        /// </summary>
        private Timer searchDebounceTimer;
        /// <summary>
        /// Cap on how many matches go into the list box. The count label still reports the full
        /// number of matches.
        /// </summary>
        private const int MaxDisplayResults = 100;

        /// <summary>
        /// True while the five module value boxes are open for manual entry.
        /// SetGroupBoxControlsEnabled re-applies it after enabling a box, so those fields stay
        /// locked unless entry mode is on.
        /// </summary>
        private bool isPanelFieldsEnabled;

        // Guided mode state
        private bool _guidedMode;
        /// <summary>
        /// Only IsRooftop is read from it, to choose the step 1 text. A null preset is treated as
        /// rooftop.
        /// </summary>
        private BranchOptionsPresets _presets;
        private Panel _guidedInfoPanel;
        private Label _guidedInfoLabel;
        private Label _guidedStepLabel;
        private Button _skipWalkthroughButton;
        private Button _nextStepButton;
        private Button _prevStepButton;
        /// <summary>
        /// 1-based step counter that runs from 1 to _totalGuidedSteps. Next and Back move it, and
        /// UpdateGuidedStep renders it.
        /// </summary>
        private int _guidedStep = 1;
        private int _totalGuidedSteps = 2;

        /// <summary>
        /// Binds the form to the active document and leaves every group box disabled with a hand
        /// cursor. Clicking a box is therefore the only way to start editing it.
        /// </summary>
        public SettingsCondensed()
        {
            // Must run first: the controls are null until it has run, and the loop below walks
            // this.Controls.
            InitializeComponent();
            Autodesk.AutoCAD.ApplicationServices.DocumentCollection docs = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            mDoc = docs.MdiActiveDocument;
            mEd = this.mDoc.Editor;
            mDb = this.mDoc.Database;

            // Iterate through all GroupBox controls in the form
            foreach (Control ctrl in this.Controls)
            {
                // Only group boxes placed directly on the form are wired. The guided panel is
                // added later in SetupGuidedMode, so this loop never touches it.
                if (ctrl is GroupBox groupBox)
                {
                    // Assign the GroupBox_Click method to the Click event
                    groupBox.Click += GroupBox_Click;
                    // Besides disabling the children, this re-applies the module-field lock, and
                    // for the hardware box it also re-applies the combiner toggle.
                    SetGroupBoxControlsEnabled(groupBox, false);
                    groupBox.Cursor = Cursors.Hand;
                }
            }

            // Load modules once for fast filtering
            fullModuleList = DBUtils.GetAllModules();

            // Initialize debounce timer for search
            components = components ?? new System.ComponentModel.Container();
            // Passing the container ties the timer to the designer's Dispose, which disposes
            // components. The line above creates the container because InitializeComponent never
            // assigns it.
            searchDebounceTimer = new Timer(components);
            searchDebounceTimer.Interval = 150; // 150ms debounce
            searchDebounceTimer.Tick += SearchDebounceTimer_Tick;
            // Distinct, sorted names. Modules from makers B, A and A give A, B, which becomes
            // _All, A, B after the next two lines.
            this.manufacturers = fullModuleList.Select(m => m.Manufacturer).Distinct().OrderBy(m => m).ToList();
            var temp = new List<string> { "_All" };
            this.manufacturers = temp.Concat(manufacturers).ToList();
        }

        // Guided mode constructor with presets for new users
        public SettingsCondensed(bool guidedMode, BranchOptionsPresets presets) : this()
        {
            // Runs after the parameterless constructor, so the document, module list and timer are
            // already set up.
            _guidedMode = guidedMode;
            _presets = presets;
            
            if (_guidedMode)
            {
                // For guided mode, only 2 steps: hardware (module + inverter) and string length
                _totalGuidedSteps = 2; // Step 1: Hardware (module combobox + inverter), Step 2: String length
                // This runs inside the constructor, before Load fills the controls. Step 1's
                // snapshot is therefore taken from the empty designer values, and any value Load
                // writes into the hardware box later counts as a change when Next compares.
                SetupGuidedMode();
            }
        }

        /// <summary>
        /// Fills every control from saved settings and the drawing. RefreshData and the guided skip
        /// button also run it again, so each combo is cleared before it is refilled rather than
        /// appended to.
        /// </summary>
        private void SettingsCondensed_Load(object sender, EventArgs e)
        {
            //Load layers
            ListLayers(new List<string>() { ObteVio.Properties.Settings.Default.StringLayer, 
                                              ObteVio.Properties.Settings.Default.PanelGroupLayer });
            // If the saved layer is missing from the list, the combo falls back to the current
            // layer, then to the first entry.
            SetLayerCombo(stringLayerComboBox, ObteVio.Properties.Settings.Default.StringLayer);
            // Setting the selection raises subArrayLayerComboBox_SelectedIndexChanged, which
            // copies that layer's frozen state into the hide-outlines checkbox.
            SetLayerCombo(subArrayLayerComboBox, ObteVio.Properties.Settings.Default.PanelGroupLayer);
            // ModuleLayer is not one of the names ListLayers adds. When the drawing lacks that
            // layer, this combo shows the current layer or the first name instead.
            SetLayerCombo(panelLayerComboBox, ObteVio.Properties.Settings.Default.ModuleLayer);

            //load modules
            LoadComboBox(cboManufacturer, manufacturers);

            // Default to _All
            cboManufacturer.SelectedIndex = 0;

            // Restore saved module selection
            if (!string.IsNullOrEmpty(ObteVio.Properties.Settings.Default.ModuleSelection))
            {
                // Looks the module up by the saved full name. If the lookup returns null, nothing
                // is loaded.
                module = DBUtils.GetModuleFromDB(ObteVio.Properties.Settings.Default.ModuleSelection);
            }
            // module is a field, so on a re-run with an empty saved selection the module chosen
            // earlier is loaded again.
            if (module != null)
            {
                // Runs before the list is refiltered. It selects the module only if it is among
                // the items now shown.
                LoadModule(module);
                // Set after LoadModule because LoadModule changes the manufacturer text. When that
                // selects another item, its handler empties the search box, and this puts the
                // module's full name back.
                txtModuleSearch.Text = module.FullModuleName;
            }
            // Filters now instead of waiting for the debounce tick the text change just started,
            // so the list is filled before the form shows. The tick refilters once more later.
            UpdateModuleList();

            // The string length box shows the saved panel count. CommitChanges parses it back as
            // an int.
            stringLengthTextBox.Text = ObteVio.Properties.Settings.Default.NumPanelsInSequence.ToString();

            //load inverters
            inverterList = DBUtils.GetAllInverterNames();
            // Reloading the items also clears the combo's selection. LoadInverter below selects
            // the saved inverter again.
            LoadComboBox(inverterComboBox, inverterList);
            // Disabled regardless of the combiner setting. ToggleCombinerBox enables it again only
            // when the combiner checkbox is unchecked.
            inverterComboBox.Enabled = false;

            // Preview of the saved tag format built with sample numbers. The box is read-only.
            tagStyleTextBox.Text = ExampleStringTag(ObteVio.Properties.Settings.Default.TaggingInformation);

            // Combiner box inverter mode
            cbSizeComboBox.Text = ObteVio.Properties.Settings.Default.CombinerBoxSize.ToString();
            // The combo is a drop-down list, so only a saved size that matches one of its fixed
            // items, 4 through 32, shows as selected.
            cbSizeComboBox.Enabled = false;

            // The saved strings-per-combiner count is shown as text and disabled until the
            // combiner toggle enables it.
            cbStringsTextBox.Text = ObteVio.Properties.Settings.Default.CombinerBoxConnections.ToString();
            cbStringsTextBox.Enabled = false;

            // Restore saved inverter selection
            if (ObteVio.Properties.Settings.Default.InverterSelection != "")
            {
                // Looks the inverter up by the saved full name.
                inverter = DBUtils.GetInverterFromDB(ObteVio.Properties.Settings.Default.InverterSelection);
            }
            if (inverter != null)
            {
                LoadInverter(inverter);
            }
            else
            {
                // With no stored inverter, the combo text is cleared and LoadInverter is not
                // called, so the MPPT boxes keep their previous text.
                inverterComboBox.Text = "";
            }

            //check if sub-arrays are hidden
            bool isFrozen = false;

            // Reads the frozen state of the saved sub-array layer so the checkbox starts in sync
            // with the drawing.
            using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = mDb.TransactionManager.StartOpenCloseTransaction())
            {
                LayerTable Lt = tr.GetObject(mDb.LayerTableId, OpenMode.ForRead) as LayerTable;
                string LayerName = ObteVio.Properties.Settings.Default.PanelGroupLayer;
                // If the drawing has no such layer, isFrozen stays false and the checkbox ends up
                // unchecked.
                if (Lt.Has(LayerName))
                {
                    LayerTableRecord Ltr = tr.GetObject(Lt[LayerName], OpenMode.ForWrite) as LayerTableRecord;
                    isFrozen = Ltr.IsFrozen;
                }
            }

            // A change of Checked raises hideOutlines_CheckedChanged. That writes the same state
            // back to the layer named in subArrayLayerComboBox and regenerates the drawing.
            hideOutlinesCheckBox.Checked = isFrozen;
            // Load runs after the guided constructor, so this saved value replaces the check that
            // guided step 1 sets for ground mounts. A change raises ToggleCombinerBox.
            combinerBoxCheckBox.Checked = ObteVio.Properties.Settings.Default.UseCombinerBox;

            // All three optimizer buttons are hidden, so string length is the only visible choice
            // in that box.
            optimizerRadioButton1.Visible = false;
            optimizerRadioButton2.Visible = false;
            optimizerRadioButton3.Visible = false;
            // With the third button checked, CommitChanges for the string length box saves a
            // frequency of -1.
            optimizerRadioButton3.Checked = true;
            // Assigned without Save, so it reaches disk only when a later commit calls
            // Settings.Default.Save.
            ObteVio.Properties.Settings.Default.OptimizationFrequency = -1;

            // Fills the cable box last; its text boxes come from the stored cable sizing
            // information, not from Settings.
            LoadCableSummary();
        }

        /// <summary>
        /// Wired to the safety factor box by the designer. Edits there are picked up only when the
        /// box is left, through HasChanges and CommitChanges.
        /// </summary>
        private void safetyFactor_TextChanged(object sender, EventArgs e)
        {

        }

        private void label7_Click(object sender, EventArgs e)
        {

        }
        /// <summary>
        /// Lists every layer in the drawing plus any of the given default names that the drawing
        /// lacks, so a saved layer can still be chosen. Drawing layers 0 and Strings with defaults
        /// STRINGS and Groups give 0, Groups, Strings after sorting.
        /// </summary>
        private void ListLayers(List<string> defaultLayers)
        {
            mLayerNames = new List<string>();
            string curLayer;
            using (Autodesk.AutoCAD.DatabaseServices.Transaction tr =
                mDb.TransactionManager.StartOpenCloseTransaction())
            {
                Autodesk.AutoCAD.DatabaseServices.LayerTable lt = tr.GetObject(mDb.LayerTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.LayerTable;
                foreach (ObjectId layerId in lt)
                {
                    LayerTableRecord ltr = tr.GetObject(layerId, OpenMode.ForRead) as LayerTableRecord;
                    foreach(string defaultLayer in defaultLayers)
                    {
                        if (ltr.Name.Equals(defaultLayer, StringComparison.CurrentCultureIgnoreCase))
                        {
                            break;
                        }
                    }
                    // Every drawing layer is added, whatever its name.
                    mLayerNames.Add(ltr.Name);
                }

                // The current layer's name becomes the fallback that SetLayerCombo uses when a
                // saved name is not listed.
                LayerTableRecord curLtr = tr.GetObject(mDb.Clayer,
                    Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as LayerTableRecord;
                curLayer = curLtr.Name;
                mClayer = curLayer;
            }
            // Matching is case-insensitive, so a default that differs from a drawing layer only in
            // case is not added a second time.
            foreach(string defaultLayer in defaultLayers)
            {
                bool gotDefault = false;
                foreach(string layer in mLayerNames)
                {
                    if (layer.Equals(defaultLayer, StringComparison.CurrentCultureIgnoreCase))
                    {
                        gotDefault = true;
                        break;
                    }
                }
                if(!gotDefault)
                    mLayerNames.Add(defaultLayer);
            }
            // Sorted with the default string comparison before being copied into the combos.
            mLayerNames.Sort();
        }

        /// <summary>
        /// Refills one combo from mLayerNames and selects, in order, the default layer, the current
        /// layer, or the first item. FindStringExact ignores case, so a default of "strings"
        /// selects a "Strings" entry.
        /// </summary>
        private void SetLayerCombo(ComboBox cb, string defaultLayer)
        {
            cb.Items.Clear();
            foreach (string layerName in mLayerNames)
            {
                cb.Items.Add(layerName);
            }
            int index = cb.FindStringExact(defaultLayer);
            if (index < 0)
                index = cb.FindStringExact(mClayer);
            if (index < 0)
                index = 0;
            cb.SelectedIndex = index;
        }

        /// <summary>
        /// Shows a module's values in the hardware box and moves the search and manufacturer
        /// controls to it. All five fields are cleared first, so a null module leaves them blank.
        /// </summary>
        private void LoadModule(PVModule module)
        {
            vocTextBox.Clear();
            bVocTextBox.Clear();
            pMaxTextBox.Clear();
            vpMaxTextBox.Clear();
            ipMaxTextBox.Clear();
            // For a null module, returning to "_All" raises cboManufacturer_SelectedIndexChanged,
            // which clears the search text and refilters the list.
            if (module == null) { cboManufacturer.SelectedIndex = manufacturers.IndexOf("_All"); return; }

            // Select this module in the filtered list
            for (int i = 0; i < lstModules.Items.Count; i++)
            {
                // Matches on FullModuleName, not on the object. Selecting the item raises
                // lstModules_SelectedIndexChanged, which calls this method again with the list's
                // instance and stores it in module; the nested call finds the same index already
                // selected, so the recursion stops there.
                if (lstModules.Items[i] is PVModule pvMod && pvMod.FullModuleName == module.FullModuleName)
                {
                    lstModules.SelectedIndex = i;
                    break;
                }
            }

            // Written with default number formatting. ValidateModule and TogglePanelLock parse
            // these same boxes back when a custom module is saved.
            vocTextBox.Text = module.Voc.ToString();
            bVocTextBox.Text = module.BVoc.ToString();
            pMaxTextBox.Text = module.Pmax.ToString();
            vpMaxTextBox.Text = module.VpMax.ToString();
            ipMaxTextBox.Text = module.IpMax.ToString();
            // Changing the search text restarts the debounce timer, so the list refilters about
            // 150 ms later.
            txtModuleSearch.Text = module.ToString(); //module selection

            // When this text matches an item, the manufacturer selection changes and its handler
            // clears the search box set above.
            cboManufacturer.Text = module.Manufacturer;

        }

        /// <summary>
        /// Shows an inverter's tracker count and the strings each tracker takes. The two MPPT boxes
        /// are cleared first, so null leaves them empty.
        /// </summary>
        private void LoadInverter(StringSizeForm.InverterData inverter)
        {
            stringPerMpptTextBox.Clear();
            numMpptTextBox.Clear();
            if (inverter == null) return;

            //update inverter combobox
            for (int i = 0; i < inverterComboBox.Items.Count; i++)
            {
                // The comparison is exact and case-sensitive, and the loop does not break, so the
                // last matching item is selected. A programmatic selection does not raise
                // SelectionChangeCommitted.
                if (inverterComboBox.Items[i].ToString().Equals(inverter.fullInverterName))
                {
                    inverterComboBox.SelectedIndex = i;
                }
            }

            // A missing or non-numeric count is read as 0.
            int.TryParse(inverter.numMpptTrackers ?? "0", out int mppt);

            //Calculate strings per MPPT

            int.TryParse(inverter.DCInputers ?? "0", out int DCInputs);
            // Strings per MPPT is DC inputs divided by trackers, rounded up: 12 inputs on 5
            // trackers give ceil(2.4) = 3. With 0 trackers the input count is shown unchanged.
            int strMppt = mppt > 0 ? (int)Math.Ceiling((double)DCInputs / mppt) : DCInputs;

            numMpptTextBox.Text = mppt.ToString();
            stringPerMpptTextBox.Text = strMppt.ToString();
        }

        /// <summary>
        /// Replaces all items and thereby clears the selection. Callers that need a selection
        /// restore it afterwards.
        /// </summary>
        private void LoadComboBox(ComboBox cb, List<string> source)
        {
            cb.Items.Clear();
            foreach(string item in source)
            {
                cb.Items.Add(item);
            }
        }

        /// <summary>
        /// Shows the stored cable choice, or a placeholder when no material has been stored. A null
        /// material is what marks "no cable".
        /// </summary>
        private void LoadCableSummary()
        {
            new Test1.CableSizingForm(false);
            Test1.CableSizingForm.UserInformation userInfo = Test1.CableSizingForm.retriveUserInformation();

            if (userInfo.material != null)
            {
                string summaryStr = userInfo.material + ' ' +
                    userInfo.necCableType + " cable in " +
                    userInfo.conduitType + " conduit with max temp " +
                    userInfo.maxConductorTemp + "°C";
                // The safety factor and max Vd boxes take the stored text as is. CommitChanges
                // parses them back as ints.
                cableSummaryTextBox.Text = summaryStr;
                safetyFactorTextBox.Text = userInfo.safetyFactor;
                maxVdTextBox.Text = userInfo.vdRunMax;
            }
            else
            {
                cableSummaryTextBox.Text = "No cable selected yet.";
                // The fields are blanked rather than zeroed. CommitChanges accepts empty text for
                // both fields.
                safetyFactorTextBox.Text = "";
                maxVdTextBox.Text = "";
            }
        }

        // Method to enable/disable controls within a specific GroupBox
        private void SetGroupBoxControlsEnabled(GroupBox groupBox, bool enabled)
        {
            // Only the children are toggled. The group box itself stays enabled, which keeps its
            // Click event reaching GroupBox_Click.
            foreach (Control ctrl in groupBox.Controls)
            {
                ctrl.Enabled = enabled;
            }
            // Runs after the blanket loop, so the five module value boxes follow the manual-entry
            // flag rather than the enabled argument. This happens whichever box is being toggled.
            EnablePanelFields(isPanelFieldsEnabled);

            if (groupBox == hardwareGroupBox)
            {
                // Also runs after the loop. Whichever side of the combiner and inverter controls
                // the checkbox selects ends up enabled and the other side disabled, whatever the
                // enabled argument was.
                ToggleCombinerBox(combinerBoxCheckBox.Checked);
            }
        }

        // Deselect a selected group box
        private bool DeselectGroupBox(GroupBox groupBox)
        {
            //if changes, first make sure to commit changes
            if (HasChanges(groupBox))
            {
                // A failed validation leaves the box enabled and selected. The false return stops
                // GroupBox_Click from switching to the clicked box.
                if (!CommitChanges(groupBox))
                    return false;
            }
            SetGroupBoxControlsEnabled(groupBox, false);
            // Reset the appearance
            selectedGroupBox.BackColor = SystemColors.Control;
            // Cleared last so that GroupBox_Click can assign the next box.
            selectedGroupBox = null;
            return true;
        }

        /// <summary>
        /// Reports whether any snapshotted control now differs from the value stored when its box
        /// was selected. Controls without a snapshot count as unchanged. The RichTextBox in the
        /// cable box derives from TextBoxBase, not TextBox, so it is never compared.
        /// </summary>
        public bool HasChanges(GroupBox groupBox)
        {
            foreach (Control ctrl in groupBox.Controls)
            {
                switch (ctrl)
                {
                    case TextBox textBox:
                        // Ordinal string comparison, so "25" and "25 " count as a change.
                        if (groupBoxValues.ContainsKey(textBox) && (string)groupBoxValues[textBox] != textBox.Text)
                            return true;
                        break;
                    case ComboBox comboBox:
                        if (groupBoxValues.ContainsKey(comboBox) && (string)groupBoxValues[comboBox] != comboBox.Text)
                            return true;
                        break;
                    case CheckBox checkBox:
                        if (groupBoxValues.ContainsKey(checkBox) && (bool)groupBoxValues[checkBox] != checkBox.Checked)
                            return true;
                        break;
                    case RadioButton radioButton:
                        if (groupBoxValues.ContainsKey(radioButton) && (bool)groupBoxValues[radioButton] != radioButton.Checked)
                            return true;
                        break;
                }
            }
            return false;
        }

        /// <summary>
        /// Validates and saves the settings behind one group box and returns whether its input was
        /// valid. Boxes without validation, such as the layer boxes, always return true.
        /// </summary>
        public bool CommitChanges(GroupBox groupBox)
        {
            bool validInput = true;
            switch (groupBox)
            {
                case var _ when groupBox == stringLengthGroupBox:
                    // Validate numPanels input
                    validInput = int.TryParse(stringLengthTextBox.Text, out int numPanels);
                    if (validInput)
                    {
                        ObteVio.Properties.Settings.Default.NumPanelsInSequence = numPanels;
                        ObteVio.Properties.Settings.Default.Save();
                        // Only the 1:1 button maps to 1; every other state, including the hidden
                        // default, saves -1.
                        switch (optimizerRadioButton1.Checked)
                        {
                            case true:
                                ObteVio.Properties.Settings.Default.OptimizationFrequency = 1;
                                break;
                            default:
                                ObteVio.Properties.Settings.Default.OptimizationFrequency = -1;
                                break;
                        }
                        ObteVio.Properties.Settings.Default.Save();
                    }
                    else
                    {
                        // Invalid input, handle in your desired way
                        // Example: Show error message to the user
                        InvalidChangesMessage();
                    }
                    break;

                case var _ when groupBox == stringingGroupBox:
                    // Only the layer name is saved; the tag style box is read-only and not part of
                    // the commit.
                    ObteVio.Properties.Settings.Default.StringLayer = stringLayerComboBox.Text;
                    ObteVio.Properties.Settings.Default.Save();
                    break;

                case var _ when groupBox == subArrayGroupingGroupBox:
                    // Only the names are saved. Whether the layer exists is not checked here.
                    ObteVio.Properties.Settings.Default.PanelGroupLayer = subArrayLayerComboBox.Text;
                    ObteVio.Properties.Settings.Default.ModuleLayer = panelLayerComboBox.Text;
                    ObteVio.Properties.Settings.Default.Save();
                    break;

                // Validates the module, inverter and combiner inputs, then saves them, with one
                // validity rule for each.
                case var _ when groupBox == hardwareGroupBox:
                    // Validate moduleName input
                    StringSizeForm.InverterData inv = DBUtils.GetInverterFromDB(inverterComboBox.Text);

                    // Valid when a module has been picked or the search box is empty. Partial
                    // search text with an earlier pick still counts as valid.
                    bool validMod = (module != null || string.IsNullOrEmpty(txtModuleSearch.Text));
                    // The typed text must name an inverter the database returns, or be empty. A
                    // partial name like a filtered prefix fails.
                    bool validInv = (inv != null || string.IsNullOrEmpty(inverterComboBox.Text));
                    bool validCombiner = true;

                    if (combinerBoxCheckBox.Checked)
                    {
                        // Only the strings count is checked. The size comes from a fixed list, and
                        // an unparsable size is skipped when saving.
                        validCombiner = int.TryParse(cbStringsTextBox.Text, out int numstr);
                    }
                    else
                    {
                        validInv = (inv != null || string.IsNullOrEmpty(inverterComboBox.Text));
                    }
                        validInput = validMod && validInv && validCombiner;
                    if (validInput)
                    {
                        // module is not cleared when the search box is emptied, so the last list
                        // pick is what gets saved. With no pick, null is stored.
                        ObteVio.Properties.Settings.Default.ModuleSelection = module?.FullModuleName;
                        // An empty inverter text saves null, because inv is then null.
                        ObteVio.Properties.Settings.Default.InverterSelection = inv?.fullInverterName;

                        if (combinerBoxCheckBox.Checked)
                        {
                            // The size is saved only when it parses. A blank combo keeps the old
                            // saved size.
                            if (int.TryParse(cbSizeComboBox.Text, out int combinerSize))
                            {
                                ObteVio.Properties.Settings.Default.CombinerBoxSize = combinerSize;
                            }
                            if (int.TryParse(cbStringsTextBox.Text, out int combinerStrings))
                            {
                                ObteVio.Properties.Settings.Default.CombinerBoxConnections = combinerStrings;
                            }
                        }
                        ObteVio.Properties.Settings.Default.Save();
                    }
                    else
                    {
                        // Invalid input, handle in your desired way
                        // Example: Show error message to the user
                        InvalidChangesMessage();
                    }
                    // Assigned whether or not validation passed, and after the Save above. It
                    // reaches disk with a later Save.
                    ObteVio.Properties.Settings.Default.UseCombinerBox = combinerBoxCheckBox.Checked;
                    break;

                // Parses the safety factor and max voltage drop as whole numbers and writes them
                // into the stored cable information.
                case var _ when groupBox == lastSavedCableGroupBox:
                    // Validate cableSummary, safetyFactor, and MaxVD inputs
                    int maxVdRun = -1;
                    int safetyFactor = -1;
                    // An empty field skips parsing and counts as valid.
                    if (maxVdTextBox.Text != "")
                    {
                        validInput = int.TryParse(maxVdTextBox.Text, out maxVdRun);
                    }
                    if (safetyFactorTextBox.Text != "")
                    {
                        // Combined with the max Vd result, so a bad value in either field fails
                        // the box. For example "3" passes and "2.5" fails.
                        validInput = validInput && int.TryParse(safetyFactorTextBox.Text, out safetyFactor);
                    }

                    if (validInput)
                    {
                        // Call method in form9 to save the information given in this window
                        Test1.CableSizingForm.UserInformation userInfo = Test1.CableSizingForm.retriveUserInformation();
                        // The raw text is stored, not the parsed int.
                        userInfo.vdRunMax = maxVdTextBox.Text;
                        userInfo.safetyFactor = safetyFactorTextBox.Text;
                        //cableSummary remains the same

                        // Update the user information in CableSizingForm
                        Test1.CableSizingForm.UpdateUserInformation(userInfo);
                        // This CableSizingForm lives in a tab of the parent form. When it is absent only the
                        // stored user information is updated.
                        var form9 = GetCableSizingForm();
                        // Refreshes the cable sizing page if the host has one; otherwise only the
                        // stored information changes.
                        form9?.LoadUserInformation();

                        // Re-reads the stored information so the summary shows what was just
                        // saved.
                        LoadCableSummary();
                    }
                    else
                    {
                        // Invalid input, handle in your desired way
                        // Example: Show error message to the user
                        InvalidChangesMessage();
                    }
                    break;

                default:
                    break;
            }
            return validInput;
        }

        /// <summary>
        /// Every failed validation shows this same generic warning.
        /// </summary>
        private void InvalidChangesMessage()
        {
            MessageBox.Show("One or more values entered are invalid. Please correct them before proceeding.",
                   "Invalid Input", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Makes the clicked box the one open for editing. The previous box is committed first, and
        /// a failed commit cancels the switch.
        /// </summary>
        private void GroupBox_Click(object sender, EventArgs e)
        {
            GroupBox clickedGroupBox = (GroupBox)sender;

            // Clicking the open box again does nothing, so its snapshot is not retaken.
            if (clickedGroupBox == selectedGroupBox) { return; }
            if (selectedGroupBox != null)
            {
                // Stops here when the previous box fails validation; it stays open and the clicked
                // box stays disabled.
                if (!DeselectGroupBox(selectedGroupBox)) { return; }
            }

            // Enable controls within the clicked GroupBox
            SetGroupBoxControlsEnabled(clickedGroupBox, true);
            // Highlight the selected group box
            clickedGroupBox.BackColor = Color.LightBlue;
            // The snapshot below is taken after enabling. The baseline is what the user sees on
            // entry, and HasChanges compares against it on the next deselect.
            selectedGroupBox = clickedGroupBox;

            foreach (Control ctrl in clickedGroupBox.Controls)
            {
                switch (ctrl)
                {
                    case TextBox textBox:
                        groupBoxValues[textBox] = textBox.Text;
                        break;
                    case ComboBox comboBox:
                        groupBoxValues[comboBox] = comboBox.Text;
                        break;
                    case CheckBox checkBox:
                        groupBoxValues[checkBox] = checkBox.Checked;
                        break;
                    case RadioButton radioButton:
                        groupBoxValues[radioButton] = radioButton.Checked;
                        break;
                }
            }
        }

        /// <summary>
        /// Loads the inverter the user picked from the drop-down. It undoes any typing filter by
        /// reloading the full list and reselecting the pick in it.
        /// </summary>
        private void inverterComboBox_SelectionChangeCommitted(object sender, EventArgs e)
        {
            // clear info if inverterComboBox is empty
            if (inverterComboBox.Text.Equals(""))
            {
                // Clearing the text clears the MPPT boxes.
                LoadInverter(null);
                return;
            }

            // A null SelectedItem or a name the database does not return throws
            // NullReferenceException, which is swallowed. When the lookup returned null, the full
            // list has already been reloaded before the throw.
            try
            {
                //get inverter from selected item
                StringSizeForm.InverterData mySelectedInv = DBUtils.GetInverterFromDB(inverterComboBox.SelectedItem.ToString());

                // Reloading clears the selection, so the pick is found again by its position in
                // inverterList.
                LoadComboBox(inverterComboBox, inverterList);
                //select the inverter
                int mypos = inverterList.IndexOf(mySelectedInv.fullInverterName);
                inverterComboBox.SelectedIndex = mypos;

                //Load inverter information
                LoadInverter(mySelectedInv);
            }
            catch (NullReferenceException)
            { }
        }

        /// <summary>
        /// Filters the inverter drop-down to names containing the typed text, ignoring case. Typing
        /// "sun" keeps every name with "Sun" or "SUN" in it.
        /// </summary>
        private void inverterComboBox_TextUpdate(object sender, EventArgs e)
        {
            if (inverterBoxSave.Equals(inverterComboBox.Text)) return;


            string filter_param = inverterComboBox.Text;
            List<string> filteredResults = inverterList.FindAll(x => x.ToLower().Contains(filter_param.ToLower()));

            // Selection is cleared before the items are replaced, so no old item stays selected.
            inverterComboBox.SelectedIndex = -1;
            LoadComboBox(inverterComboBox, filteredResults);

            // With no matches, the full list is restored and the typed text and caret are put
            // back. Execution then continues below, so the drop-down reopens over the full list.
            if (filteredResults.Count == 0)
            {
                LoadComboBox(inverterComboBox, inverterList);
                inverterComboBox.DroppedDown = false;
                inverterComboBox.Text = filter_param;
                inverterComboBox.SelectionStart = filter_param.Length;
                inverterComboBox.SelectionLength = 0;
                inverterBoxSave = inverterComboBox.Text;
            }
            // An empty filter shows every inverter.
            if (string.IsNullOrEmpty(filter_param))
            {
                LoadComboBox(inverterComboBox, inverterList);
            }

            inverterComboBox.DroppedDown = true;

            inverterComboBox.SelectedIndex = -1;
            // With fewer than 15 matches the drop-down sizes to whole items.
            if (filteredResults.Count < 15) { inverterComboBox.IntegralHeight = true; }

            inverterBoxSave = inverterComboBox.Text;
            // Reloading items and clearing the selection change the edit text, so the typed text
            // and caret position are restored.
            inverterComboBox.Text = filter_param;
            inverterComboBox.SelectionStart = filter_param.Length;
            inverterComboBox.SelectionLength = 0;
            inverterComboBox.DroppedDown = true;
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Clicking the form background closes the open box through the usual commit. The result is
        /// ignored, so a box that fails validation stays open.
        /// </summary>
        private void SettingsCondensed_Click(object sender, EventArgs e)
        {
            if (selectedGroupBox != null) { DeselectGroupBox(selectedGroupBox); }
        }

        /// <summary>
        /// Builds a preview tag from the saved format, using string 7, inverter 1 and MPPT "b".
        /// Tags "Inv. #", "MPPT #" and "String #" with delimiters "-" and "." give "1-b.7".
        /// </summary>
        private string ExampleStringTag(BranchSettings.TaggingInformation ti)
        {
            // Without tagging information the preview is empty.
            if (ti == null) { return ""; }
            string strNum = "7";
            string invNum = "1";
            string mpptNum = "b";
            StringBuilder stb = new StringBuilder();

            //First tag:
            if (ti.FirstTag.Equals("Inv. #")) { stb.Append(invNum); }
            // An unrecognised tag label appends nothing, but the delimiters after it are still
            // appended.
            if (ti.FirstTag.Equals("String #")) { stb.Append(strNum); }
            if (ti.FirstTag.Equals("MPPT #")) { stb.Append(mpptNum); }

            //Inv Delim
            stb.Append(ti.Delim1);

            //Secon Tag:
            if (ti.SecondTag.Equals("Inv. #")) { stb.Append(invNum); }
            if (ti.SecondTag.Equals("String #")) { stb.Append(strNum); }
            if (ti.SecondTag.Equals("MPPT #")) { stb.Append(mpptNum); }

            //Inv Delim
            stb.Append(ti.Delim2);

            //Third Tag:
            if (ti.ThirdTag.Equals("Inv. #")) { stb.Append(invNum); }
            if (ti.ThirdTag.Equals("String #")) { stb.Append(strNum); }
            if (ti.ThirdTag.Equals("MPPT #")) { stb.Append(mpptNum); }

            return stb.ToString();
        }

        // Method to handle changes in the hideOutlines CheckBox
        private void hideOutlines_CheckedChanged(object sender, EventArgs e)
        {
            // Use a transaction to open the layer table
            using (Autodesk.AutoCAD.DatabaseServices.Transaction trans = mDb.TransactionManager.StartTransaction())
            {
                // Acts on the layer chosen in the combo, even one not yet committed, not on the
                // saved layer.
                LayerTable layerTbl = trans.GetObject(mDb.LayerTableId, OpenMode.ForRead) as LayerTable;
                string selectedLayer = subArrayLayerComboBox.Text;

                // If the layer is absent, nothing is committed and the transaction is discarded
                // when disposed. The regen still runs.
                if (layerTbl.Has(selectedLayer))
                {
                    LayerTableRecord Ltr = trans.GetObject(layerTbl[selectedLayer], OpenMode.ForWrite) as LayerTableRecord;
                    ObjectId selectedLayerId = layerTbl[selectedLayer];

                    // Check the state of the hideOutlines CheckBox
                    if (hideOutlinesCheckBox.Checked && mDb.Clayer == selectedLayerId)
                    {
                        // The drawing's current layer cannot be frozen, so the current layer is
                        // switched to 0 before the freeze.
                        mDb.Clayer = layerTbl["0"];
                    }
                    // Freeze the layer if hideOutlines is checked; otherwise, thaw it
                    Ltr.IsFrozen = hideOutlinesCheckBox.Checked;

                    // Commit the transaction to save the changes
                    trans.Commit();
                }
            }
            // Regenerate the drawing to reflect the layer changes
            mDoc.Editor.Regen();
        }

        /// <summary>
        /// Each keystroke restarts the countdown, so typing "abc" quickly filters once rather than
        /// three times.
        /// </summary>
        private void txtModuleSearch_TextChanged(object sender, EventArgs e)
        {
            // Debounce: restart timer on each keystroke
            searchDebounceTimer.Stop();
            searchDebounceTimer.Start();
        }

        private void SearchDebounceTimer_Tick(object sender, EventArgs e)
        {
            // Stopped first so that each quiet spell filters only once.
            searchDebounceTimer.Stop();
            UpdateModuleList();
        }

        private void cboManufacturer_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Clearing the search text also starts the debounce, so the list filters now and once
            // more about 150 ms later.
            txtModuleSearch.Text = "";
            UpdateModuleList();
        }

        /// <summary>
        /// Fills the list box with up to 100 modules that match the manufacturer and the search
        /// text, and updates the count label.
        /// </summary>
        private void UpdateModuleList()
        {
            string searchText = txtModuleSearch.Text.Trim().ToLower();
            // Index 0 ("_All") and -1 (typed text that selects no item) both mean no manufacturer
            // filter.
            string selectedManufacturer = cboManufacturer.SelectedIndex > 0
                ? cboManufacturer.SelectedItem.ToString() : null;

            // Filter modules using Where clauses
            var filtered = fullModuleList.AsEnumerable();

            // Filter 1: Manufacturer
            if (selectedManufacturer != null && selectedManufacturer != "_All")
            {
                // Exact, case-sensitive manufacturer match.
                filtered = filtered.Where(m => m.Manufacturer == selectedManufacturer);
            }

            // Filter 2: Search Text (searches full name like "Sil335 NGN2")
            if (!string.IsNullOrEmpty(searchText))
            {
                // Both sides are lower-cased, so the search is a case-insensitive substring match
                // on the full name.
                filtered = filtered.Where(m => m.FullModuleName.ToLower().Contains(searchText));
            }

            // Limit results for performance - Load only the first 100 results
            var filteredList = filtered.Take(MaxDisplayResults).ToList();
            // Count runs the whole filter again, so the label reports every match, not just the
            // 100 shown.
            var totalMatches = filtered.Count(); // Ensure this total is calculated after filtering

            // Populate ListBox (limit visible items)
            lstModules.BeginUpdate();
            // Clearing drops any selection. The selection handler returns on the null item, so
            // module keeps its value.
            lstModules.Items.Clear();

            foreach (var module in filteredList)
            {
                lstModules.Items.Add(module);
            }

            lstModules.EndUpdate();

            // Update count label 
            if (totalMatches > MaxDisplayResults)
            {
                // 250 matches show as "Showing 100 of 250 matches", while 40 matches show as "40
                // matches".
                lblResultCount.Text = $"Showing {MaxDisplayResults} of {totalMatches} matches";
            }
            else if (totalMatches > 0)
            {
                lblResultCount.Text = $"{totalMatches} matches";
            }
            else
            {
                // With neither filter set every module matches, so "Type to search" appears only
                // when the module list is empty.
                lblResultCount.Text = (string.IsNullOrEmpty(searchText) && selectedManufacturer == null) ? "Type to search" : "No matches";
            }
        }

        /// <summary>
        /// Items are PVModule objects, so a pick is loaded into the value boxes and becomes the
        /// module the hardware box commits.
        /// </summary>
        private void lstModules_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Null when Items.Clear drops the selection during refiltering.
            if (lstModules.SelectedItem == null) return;

            var selected = lstModules.SelectedItem as PVModule;
            if (selected != null)
            {
                LoadModule(selected);
                module = selected;
            }
        }

        /// <summary>
        /// Shaped as an event handler so a host can hook it to an event; it reruns the full load.
        /// </summary>
        public void RefreshData(object sender, EventArgs e)
        {
            SettingsCondensed_Load(sender, e);
        }

        /// <summary>
        /// Reapplies the combiner/inverter split whenever the box is ticked, including when Load or
        /// guided step 1 sets it.
        /// </summary>
        private void combinerBoxCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            ToggleCombinerBox(combinerBoxCheckBox.Checked);
        }

        /// <summary>
        /// Combiner mode enables the size and strings fields and disables the inverter and MPPT
        /// fields; inverter mode does the reverse. This is the only place that enables the inverter
        /// combo.
        /// </summary>
        private void ToggleCombinerBox (bool on)
        {
            if (on) {
                cbSizeComboBox.Enabled = true;
                cbStringsTextBox.Enabled = true;

                inverterComboBox.Enabled = false;
                numMpptTextBox.Enabled = false;
                stringPerMpptTextBox.Enabled = false;
            }
            else
            {
                cbSizeComboBox.Enabled = false;
                cbStringsTextBox.Enabled = false;

                inverterComboBox.Enabled = true;
                numMpptTextBox.Enabled = true;
                stringPerMpptTextBox.Enabled = true;
            }
        }

        private Test1.CableSizingForm GetCableSizingForm()
        {
            // Returns null when the form is not hosted, or when its parent has no tab control or
            // no CableSizingForm page.
            var form = this.ParentForm;
            if (form == null) return null;
            // Only the first TabControl placed directly on the parent form is searched, and only
            // controls placed directly on its pages.
            var tabs = form.Controls.OfType<TabControl>().FirstOrDefault();
            if (tabs == null) return null;
            return tabs.TabPages.Cast<TabPage>()
                .SelectMany(tp => tp.Controls.OfType<Test1.CableSizingForm>())
                .FirstOrDefault();
        }

        /// <summary>
        /// Drives manual module entry through TogglePanelLock.
        /// </summary>
        private void addInverterButton_Click(object sender, EventArgs e)
        {
            TogglePanelLock();
        }
        #region PVModule Add/Change
        /// <summary>
        /// Two-press manual module entry. The first press clears and unlocks the five value boxes.
        /// The second validates them and, after a confirmation and a name prompt, stores a custom
        /// module and refreshes the lists. Every path that continues to the end flips the lock.
        /// </summary>
        private void TogglePanelLock()
        {
            if (!isPanelFieldsEnabled)
            {
                // The search text is cleared too, so the debounce refills the list unfiltered.
                txtModuleSearch.Text = "";
                vpMaxTextBox.Clear();
                pMaxTextBox.Clear();
                ipMaxTextBox.Clear();
                bVocTextBox.Clear();
                vocTextBox.Clear();
                addInverterButton.Text = "Save"; ;
            }
            else
            {
                // All five values must parse as numbers before saving is offered.
                if (ValidateModule())
                {
                    DialogResult dr = MessageBox.Show("Save this module configuration?", "Confirmation", MessageBoxButtons.YesNo);
                    if (dr == DialogResult.Yes)
                    {
                        // An empty name and Cancel both return an empty string, which aborts
                        // without flipping the lock, so the fields stay open.
                        string newName = Microsoft.VisualBasic.Interaction.InputBox("Enter your text:", "Input Required", "", -1, -1); ;
                        if (string.IsNullOrEmpty(newName)) { return; }
                        else
                        {
                            // The parses here are preceded by ValidateModule, which accepted the
                            // same text.
                            DBUtils.AddOrUpdateModule(new PVModule
                            {
                                Manufacturer = customManufacturerString,
                                Model = newName,
                                Pmax = double.Parse(pMaxTextBox.Text),
                                IpMax = double.Parse(ipMaxTextBox.Text),
                                BVoc = double.Parse(bVocTextBox.Text),
                                Voc = double.Parse(vocTextBox.Text),
                                VpMax = double.Parse(vpMaxTextBox.Text)
                            });
                            HardwareListCache.InvalidateModules();
                            fullModuleList = DBUtils.GetAllModules();
                            // Rebuilt the same way as in the constructor, so "_All" stays at index
                            // 0.
                            this.manufacturers = fullModuleList.Select(m => m.Manufacturer).Distinct().OrderBy(m => m).ToList();
                            var temp = new List<string> { "_All" };
                            this.manufacturers = temp.Concat(manufacturers).ToList();
                            LoadComboBox(cboManufacturer, manufacturers);
                            // Selecting the custom manufacturer raises its handler, which clears
                            // the search and lists the custom modules. The new module is not
                            // selected, so module is unchanged.
                            cboManufacturer.SelectedIndex = manufacturers.IndexOf(customManufacturerString);
                        }
                    }
                    else
                    {
                        // Declining the save clears the values, and the lock flip below disables
                        // them again.
                        vpMaxTextBox.Clear();
                        pMaxTextBox.Clear();
                        ipMaxTextBox.Clear();
                        bVocTextBox.Clear();
                        vocTextBox.Clear();
                        addInverterButton.Text = "Save";
                    }
                }
                else
                {
                    // Invalid values: Yes clears, resets the button to "New" and relocks; No
                    // returns with the fields still open.
                    DialogResult dr = MessageBox.Show("Invalid entry. Clear?", "Confirmation", MessageBoxButtons.YesNo);
                    if (dr == DialogResult.Yes)
                    {
                        vpMaxTextBox.Clear();
                        pMaxTextBox.Clear();
                        ipMaxTextBox.Clear();
                        bVocTextBox.Clear();
                        vocTextBox.Clear();
                        addInverterButton.Text = "New";
                    }
                    else { return; }
                }
            }
            // Reached after every branch that did not return, so the lock state alternates.
            isPanelFieldsEnabled = !isPanelFieldsEnabled;
            EnablePanelFields(isPanelFieldsEnabled);
        }

        /// <summary>
        /// An empty box fails, so all five values are needed.
        /// </summary>
        private bool ValidateModule()
        {
            return double.TryParse(vpMaxTextBox.Text, out _) && double.TryParse(ipMaxTextBox.Text, out _) &&
                double.TryParse(bVocTextBox.Text, out _) && double.TryParse(vocTextBox.Text, out _) &&
                double.TryParse(pMaxTextBox.Text, out _);
        }

        /// <summary>
        /// Used by SetGroupBoxControlsEnabled, so it also decides these fields whenever any box is
        /// toggled.
        /// </summary>
        private void EnablePanelFields(bool enabled)
        {
            pMaxTextBox.Enabled = enabled;
            vocTextBox.Enabled = enabled;
            ipMaxTextBox.Enabled = enabled;
            vpMaxTextBox.Enabled = enabled;
            bVocTextBox.Enabled = enabled;
        }
        #endregion
        /// <summary>
        /// Guided mode ends by calling PerformClick on this button, so any handler a caller
        /// attaches here also runs when the walkthrough finishes.
        /// </summary>
        public Button GetOkButton()
        {
            return mOkButton;
        }

        public Button GetCancelButton()
        {
            return mCancelButton;
        }

        /// <summary>
        /// Together with the public HasChanges and CommitChanges, this lets a caller commit the box
        /// still open when the form closes.
        /// </summary>
        public GroupBox GetSelectedGroupBox()
        {
            return selectedGroupBox;
        }

        /// <summary>
        /// Copies the frozen state of the newly chosen layer into the hide-outlines checkbox.
        /// </summary>
        private void subArrayLayerComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            string selectedLayer = subArrayLayerComboBox.Text;

            // Start a transaction
            using (Autodesk.AutoCAD.DatabaseServices.Transaction transaction = mDb.TransactionManager.StartOpenCloseTransaction())
            {
                // Open the layer table
                LayerTable lt = transaction.GetObject(mDb.LayerTableId, OpenMode.ForRead) as LayerTable;

                // Iterate through the layers in the drawing
                foreach (ObjectId layerId in lt)
                {
                    // The name match is exact and case-sensitive. A listed default layer that the
                    // drawing lacks finds no match and leaves the checkbox as it was.
                    LayerTableRecord ltr = transaction.GetObject(layerId, OpenMode.ForRead) as LayerTableRecord;

                    // Check if the layer name matches the selected layer
                    if (ltr.Name == selectedLayer)
                    {
                        // Set the checkbox based on the frozen state of the layer
                        hideOutlinesCheckBox.Checked = ltr.IsFrozen;

                        // Exit the loop after finding the selected layer
                        break;
                    }
                }
            }
        }
        
        /// <summary>
        /// Opens the inverter editor modally, then reloads the names. Reloading clears the combo's
        /// selection.
        /// </summary>
        private void inverterEditButton_Click(object sender, EventArgs e)
        {
            InverterDataForm inverterDataForm = new InverterDataForm(null, true);
            inverterDataForm.ShowDialog();
            inverterList = DBUtils.GetAllInverterNames();
            LoadComboBox(inverterComboBox, inverterList);
        }

        #region Guided Mode Methods

        /// <summary>
        /// Builds the guided panel at the top of the form, shifts the existing controls below it
        /// and shows step 1.
        /// </summary>
        private void SetupGuidedMode()
        {
            // Create a guided info panel at the top of the form
            _guidedInfoPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 100,
                BackColor = Color.FromArgb(230, 243, 255), // Light blue background
                Padding = new Padding(10)
            };

            // Skip button at top-left
            _skipWalkthroughButton = new Button
            {
                Text = "Use Defaults",
                Location = new Point(10, 10),
                Size = new Size(150, 25),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.Gray
            };
            // The skip button applies presets rather than only skipping a step.
            _skipWalkthroughButton.FlatAppearance.BorderColor = Color.LightGray;
            _skipWalkthroughButton.Click += SkipWalkthroughButton_Click;
            _guidedInfoPanel.Controls.Add(_skipWalkthroughButton);

            // Step indicator
            _guidedStepLabel = new Label
            {
                Location = new Point(170, 13),
                Size = new Size(150, 20),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 100, 180)
            };
            // Filled with "Step n of m" by UpdateGuidedStep.
            _guidedInfoPanel.Controls.Add(_guidedStepLabel);

            // Info text
            _guidedInfoLabel = new Label
            {
                Location = new Point(10, 40),
                Size = new Size(_guidedInfoPanel.Width - 20, 55),
                Font = new Font("Segoe UI", 9F),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            // UpdateGuidedStep writes each step's instructions here.
            _guidedInfoPanel.Controls.Add(_guidedInfoLabel);

            // Back button
            _prevStepButton = new Button
            {
                Text = "< Back",
                Location = new Point(_guidedInfoPanel.Width - 180, 10),
                Size = new Size(80, 25),
                FlatStyle = FlatStyle.Flat,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            // Hidden on step 1 by UpdateGuidedStep.
            _prevStepButton.FlatAppearance.BorderColor = Color.LightGray;
            _prevStepButton.Click += PrevStepButton_Click;
            _guidedInfoPanel.Controls.Add(_prevStepButton);

            // Next button
            _nextStepButton = new Button
            {
                Text = "Next >",
                Location = new Point(_guidedInfoPanel.Width - 90, 10),
                Size = new Size(80, 25),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            // Renamed "Done" on the last step.
            _nextStepButton.FlatAppearance.BorderSize = 0;
            _nextStepButton.Click += NextStepButton_Click;
            _guidedInfoPanel.Controls.Add(_nextStepButton);

            // Add panel to form and bring to front
            this.Controls.Add(_guidedInfoPanel);
            // Kept in front so that the shifted controls cannot cover it.
            _guidedInfoPanel.BringToFront();

            // Move other controls down to make room
            foreach (Control ctrl in this.Controls)
            {
                if (ctrl != _guidedInfoPanel)
                {
                    // Every other top-level control, including OK and Cancel, moves down by the
                    // panel's 100-pixel height.
                    ctrl.Top += _guidedInfoPanel.Height;
                }
            }

            // Start the guided walkthrough
            UpdateGuidedStep();
        }

        /// <summary>
        /// Redraws the panel for the current step and opens that step's group box. Step 1 is the
        /// hardware box and step 2 the string length box.
        /// </summary>
        private void UpdateGuidedStep()
        {
            // Reset highlighting on all groupboxes
            ResetGroupBoxHighlighting();

            _guidedStepLabel.Text = $"Step {_guidedStep} of {_totalGuidedSteps}";

            // Update button visibility
            _prevStepButton.Visible = _guidedStep > 1;
            // On the last step the button reads "Done", and NextStepButton_Click then clicks OK.
            _nextStepButton.Text = _guidedStep == _totalGuidedSteps ? "Done" : "Next >";

            // A null preset counts as rooftop.
            bool isGroundMount = _presets != null && !_presets.IsRooftop;

            switch (_guidedStep)
            {
                case 1:
                    HighlightGroupBox(hardwareGroupBox);
                    if (isGroundMount)
                    {
                        // Ground mounts get combiner instructions and the checkbox ticked; ticking
                        // raises ToggleCombinerBox.
                        _guidedInfoLabel.Text = "GROUND MOUNT: Check 'Combiner Box' and enter the number of string connections per combiner box.\n\n" +
                            "This tells the solver how many strings can connect to each combiner box.";
                        // Auto-check combiner box checkbox for ground mount
                        combinerBoxCheckBox.Checked = true;
                    }
                    else
                    {
                        _guidedInfoLabel.Text = "ROOFTOP: Configure your inverter settings - # of MPPTs and strings per MPPT.\n\n" +
                            "These values determine how the solver groups strings to inverter inputs.";
                    }
                    break;

                case 2:
                    HighlightGroupBox(stringLengthGroupBox);
                    _guidedInfoLabel.Text = "Set the number of panels per string (string length).\n\n" +
                        "The solver will create strings with this many panels. You can adjust individual " +
                        "strings later with SINGLESTRING or MULTISTRING commands.";
                    break;
            }
        }

        /// <summary>
        /// Opens a box for guided editing. Unlike GroupBox_Click, it does not commit the box it
        /// replaces; it only disables it, so callers commit first.
        /// </summary>
        private void HighlightGroupBox(GroupBox groupBox)
        {
            // Highlight with green border/background to indicate next action
            groupBox.BackColor = Color.FromArgb(200, 255, 200); // Light green

            // Enable controls in this group box
            SetGroupBoxControlsEnabled(groupBox, true);

            // Also select it as the current group box for normal mode logic
            if (selectedGroupBox != null && selectedGroupBox != groupBox)
            {
                // Only the previous box's colour and enabled state are reset here.
                selectedGroupBox.BackColor = SystemColors.Control;
                SetGroupBoxControlsEnabled(selectedGroupBox, false);
            }
            // Set before the snapshot so Next and Back commit this box.
            selectedGroupBox = groupBox;
            
            // Capture current values for change detection
            foreach (Control ctrl in groupBox.Controls)
            {
                switch (ctrl)
                {
                    case TextBox textBox:
                        // Same snapshot as GroupBox_Click. It is the baseline HasChanges compares
                        // against when the step is left.
                        groupBoxValues[textBox] = textBox.Text;
                        break;
                    case ComboBox comboBox:
                        groupBoxValues[comboBox] = comboBox.Text;
                        break;
                    case CheckBox checkBox:
                        groupBoxValues[checkBox] = checkBox.Checked;
                        break;
                    case RadioButton radioButton:
                        groupBoxValues[radioButton] = radioButton.Checked;
                        break;
                }
            }
        }

        /// <summary>
        /// Only colours are reset; enabled states and selectedGroupBox are left as they are.
        /// </summary>
        private void ResetGroupBoxHighlighting()
        {
            foreach (Control ctrl in this.Controls)
            {
                if (ctrl is GroupBox groupBox)
                {
                    groupBox.BackColor = SystemColors.Control;
                }
            }
        }

        /// <summary>
        /// Applies the demo track's preset, reloads the form, then advances or finishes. Unlike
        /// Next, it does not commit the open box.
        /// </summary>
        private void SkipWalkthroughButton_Click(object sender, EventArgs e)
        {
            // Apply default presets when skipping
            var demo = DemoController.Instance;
            if (demo?.CurrentState != null)
            {
                var trackPreset = DemoPresets.GetPresetApplicator(demo.CurrentState.Track);
                if (trackPreset != null)
                {
                    // The preset writes the settings itself, and the reload below shows them.
                    trackPreset.Invoke();

                    // Refresh the UI to show the applied settings
                    SettingsCondensed_Load(sender, e);
                }
            }
            
            // Advance to the next step, or finish guided mode and click OK
            if (_guidedStep < _totalGuidedSteps)
            {
                _guidedStep++;
                UpdateGuidedStep();
            }
            else
            {
                // Exit guided mode
                _guidedMode = false;
                ResetGroupBoxHighlighting();
                // Finishing clicks OK for the user, so the host's OK handling runs.
                mOkButton.PerformClick();
            }
        }

        private void PrevStepButton_Click(object sender, EventArgs e)
        {
            // Save current changes before moving back
            if (selectedGroupBox != null && HasChanges(selectedGroupBox))
            {
                // The commit result is ignored, so Back still moves even when validation failed.
                CommitChanges(selectedGroupBox);
            }

            if (_guidedStep > 1)
            {
                _guidedStep--;
                UpdateGuidedStep();
            }
        }

        private void NextStepButton_Click(object sender, EventArgs e)
        {
            // Save current changes before moving forward
            if (selectedGroupBox != null && HasChanges(selectedGroupBox))
            {
                // A failed commit keeps the user on the current step.
                if (!CommitChanges(selectedGroupBox))
                    return; // Don't advance if validation fails
            }

            if (_guidedStep < _totalGuidedSteps)
            {
                _guidedStep++;
                UpdateGuidedStep();
            }
            else
            {
                // Done with guided mode
                _guidedMode = false;
                ResetGroupBoxHighlighting();
                // On the last step the walkthrough ends by clicking OK.
                mOkButton.PerformClick();
            }
        }

        /// <summary>
        /// Gets whether the form is in guided mode
        /// </summary>
        public bool IsGuidedMode => _guidedMode;

        #endregion
    }
}
