/*
 * Settings panel, hosted in AutoCAD, for string length, the string, sub-array and module layers,
 * module, inverter and combiner-box choices, and the saved cable limits. Values are read from
 * ObteVio.Properties.Settings.Default and the active drawing at Load, and written back when a
 * group box is left. The group boxes act as click-to-edit sections: clicking one enables it and
 * snapshots its values, and leaving it calls HasChanges and then CommitChanges, which validates
 * and saves. The module list is filtered in memory by manufacturer and by search text after a
 * debounce, and the inverter combo filters as the user types. In guided mode a top panel steps
 * through the hardware and string-length groups, committing on Next, and finishes by clicking OK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using ObteVio;
using ObteVio.Core.Diagnostics;
using Autodesk.AutoCAD.ApplicationServices;
using Microsoft.VisualBasic;
using OpenMode = Autodesk.AutoCAD.DatabaseServices.OpenMode;
using static ObteVio.StringSizeForm;
using ObteVio.Demo;
using Stringer.Utilities;
using Test1;

namespace ObteVio
{
    /// <summary>
    /// Shared state: selectedGroupBox is the one editable group, groupBoxValues holds its snapshot,
    /// and module holds the current picks that CommitChanges writes to the settings.
    /// </summary>
    public class SettingsCondensed : BaseForm
    {
        /// <summary>
        /// Taken once from the active document in the constructor. Every later layer transaction
        /// and Regen uses these, even if another document becomes active.
        /// </summary>
        private Database mDb;
        private Editor mEd;
        private Document mDoc;
        /// <summary>
        /// Name of the drawing's current layer, which ListLayers fills. It stays "0" until
        /// ListLayers runs, and SetLayerCombo uses it as the second fallback.
        /// </summary>
        private string mClayer = "0";
        /// <summary>
        /// Full list of inverter names. TextUpdate shows a filtered copy, and
        /// SelectionChangeCommitted reloads this full list to find the picked item.
        /// </summary>
        private List<string> inverterList = new List<string>();
        /// <summary>
        /// The module picked in lstModules or loaded from the saved selection, or null for none.
        /// CommitChanges saves its FullModuleName, or null when it is null.
        /// </summary>
        private PVModule module;
        /// <summary>
        /// Inverter loaded from the saved selection during Load. CommitChanges does its own lookup
        /// from the combo text and does not read this field.
        /// </summary>
        private InverterData inverter;
        /// <summary>
        /// Sorted layer names that ListLayers rebuilds. They are the item source for all three
        /// layer combos.
        /// </summary>
        private List<string> mLayerNames;
        /// <summary>
        /// All modules from DBUtils, loaded once in the constructor and again after a custom module
        /// is saved. UpdateModuleList only filters this in-memory list.
        /// </summary>
        private List<PVModule> fullModuleList;
        /// <summary>
        /// The last text that inverterComboBox_TextUpdate left in the combo. If the handler fires
        /// again with that same text, it is ignored.
        /// </summary>
        private string inverterBoxSave = "";
        /// <summary>
        /// Null when no group is editable. DeselectGroupBox clears it, and GroupBox_Click and
        /// HighlightGroupBox set it.
        /// </summary>
        public GroupBox selectedGroupBox = null;
        /// <summary>
        /// Snapshot values keyed by control. TextBox and ComboBox map to their Text string, and
        /// CheckBox and RadioButton map to a bool, which matches the casts in HasChanges. Entries
        /// are overwritten on each selection and never removed.
        /// </summary>
        private Dictionary<Control, object> groupBoxValues = new Dictionary<Control, object>();
        /// <summary>
        /// "_All" followed by the distinct manufacturer names in sorted order. Its order matches
        /// the cboManufacturer items, so the indexes line up.
        /// </summary>
        private List<string> manufacturers;
        /// <summary>
        /// One-shot debounce timer. Each keystroke restarts it, and its Tick stops it before
        /// filtering.
        /// </summary>
        private Timer searchDebounceTimer;
        /// <summary>
        /// Upper limit on the number of lstModules items. The result label still reports the full
        /// match count.
        /// </summary>
        private const int MaxDisplayResults = 100;
        private readonly string customManufacturerString = "_Custom";
        /// <summary>
        /// Edit mode for the five module value boxes. TogglePanelLock flips it, and
        /// SetGroupBoxControlsEnabled applies it again so that a group-wide enable can't unlock
        /// those boxes.
        /// </summary>
        private bool isPanelFieldsEnabled = false;

        // Guided mode fields
        private bool _guidedMode = false;
        /// <summary>
        /// These guided controls are created only by SetupGuidedMode. UpdateGuidedStep reads them,
        /// so it may run only in guided mode.
        /// </summary>
        private Panel _guidedInfoPanel;
        private Label _guidedInfoLabel;
        private Label _guidedStepLabel;
        private Button _skipWalkthroughButton;
        private Button _nextStepButton;
        private Button _prevStepButton;
        /// <summary>
        /// One-based step index, kept between 1 and _totalGuidedSteps by the Next, Back and skip
        /// handlers.
        /// </summary>
        private int _guidedStep = 1;
        private int _totalGuidedSteps = 2; // Reduced: dropped optimization
        /// <summary>
        /// Can be null. A null value is treated as rooftop in both UpdateGuidedStep and the
        /// combiner-box default in Load.
        /// </summary>
        private BranchOptionsPresets _presets;

        /// <summary>
        /// InitializeComponent must run first, because the loop below walks the Controls it creates
        /// and the fields it assigns.
        /// </summary>
        public SettingsCondensed()
        {
            InitializeComponent();

            // The document, editor and database are fixed here, and mDoc is dereferenced straight
            // away.
            DocumentCollection dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            this.mDoc = dm.MdiActiveDocument;
            this.mEd = mDoc.Editor;
            this.mDb = mDoc.Database;

            // Only top-level group boxes are wired. Each one starts disabled, and a click on its
            // frame goes to GroupBox_Click, which makes it the editable group.
            foreach (var control in this.Controls)
            {
                if (control is GroupBox groupBox)
                {
                    groupBox.Click += GroupBox_Click;
                    SetGroupBoxControlsEnabled(groupBox, false);
                    groupBox.Cursor = Cursors.Hand;
                }
            }

            // The database is read once here. Searching and filtering later work only on this
            // list.
            fullModuleList = DBUtils.GetAllModules();

            // Initialize debounce timer for search
            components = new System.ComponentModel.Container();
            // The timer belongs to components, so Dispose releases it.
            searchDebounceTimer = new Timer(components);
            searchDebounceTimer.Interval = 150; // 150ms debounce
            searchDebounceTimer.Tick += SearchDebounceTimer_Tick;

            // The manufacturer list is sorted, with "_All" first. UpdateModuleList relies on index
            // 0 being that entry.
            manufacturers = fullModuleList
            .Select(m => m.Manufacturer)
            .Distinct()
            .OrderBy(m => m)
            .ToList();

            var specialItems = new List<string> { "_All" };
            manufacturers = specialItems.Concat(manufacturers).ToList();
        }

        /// <summary>
        /// Constructor with guided mode support for branch options walkthrough.
        /// </summary>
        public SettingsCondensed(bool guidedMode, BranchOptionsPresets presets) : this()
        {
            // Runs after the parameterless constructor, so the controls and lists already exist
            // when SetupGuidedMode adds its panel.
            this._guidedMode = guidedMode;
            this._presets = presets;

            // The first guided step is applied here, before Load. Load then sets the combiner
            // checkbox again from the same ground-mount condition so the step is not undone.
            if (_guidedMode)
            {
                _totalGuidedSteps = 2; // Reduced: dropped optimization step
                SetupGuidedMode();
            }
        }

        /// <summary>
        /// Also run by RefreshData and by SkipWalkthroughButton_Click, so every step rebuilds its
        /// combos and rereads the settings, and nothing is appended twice.
        /// </summary>
        private void SettingsCondensed_Load(object sender, EventArgs e)
        {
            // The saved string and sub-array layer names are added to the list even when they are
            // missing from the drawing, so the combos can still show them.
            ListLayers(new List<string> { ObteVio.Properties.Settings.Default.StringLayer, ObteVio.Properties.Settings.Default.PanelGroupLayer });
            SetLayerCombo(stringLayerComboBox, ObteVio.Properties.Settings.Default.StringLayer);
            // Selecting the sub-array layer fires subArrayLayerComboBox_SelectedIndexChanged,
            // which copies that layer's frozen state into the outlines checkbox.
            SetLayerCombo(subArrayLayerComboBox, ObteVio.Properties.Settings.Default.PanelGroupLayer);
            // The module layer isn't passed to ListLayers, so it is selectable only if it exists
            // in the drawing. Otherwise SetLayerCombo falls back.
            SetLayerCombo(panelLayerComboBox, ObteVio.Properties.Settings.Default.ModuleLayer);
            // Setting index 0 selects "_All" and fires cboManufacturer_SelectedIndexChanged, which
            // clears the search box and refreshes the list. This must happen before the saved
            // module's name is put into the search box.
            LoadComboBox(this.cboManufacturer, manufacturers);
            this.cboManufacturer.SelectedIndex = 0;
            // Lookup runs only for a non-empty saved name. Otherwise module keeps whatever value
            // it already had.
            if (!string.IsNullOrEmpty(ObteVio.Properties.Settings.Default.ModuleSelection))
            {
                module = DBUtils.GetModuleFromDB(ObteVio.Properties.Settings.Default.ModuleSelection);
            }
            if (module != null)
            {
                // LoadModule sets the manufacturer text, which can change the combo selection and
                // so clear the search box through its handler. That is why the full name is
                // written into the search box again afterward.
                LoadModule(module);
                txtModuleSearch.Text = module.FullModuleName;
            }
            // Called directly so the list matches the restored search text now, instead of after
            // the 150 ms timer that the text change also started.
            UpdateModuleList();
            // The string length is shown as saved. It is validated only when the group is
            // committed.
            stringLengthTextBox.Text = ObteVio.Properties.Settings.Default.NumPanelsInSequence.ToString();
            inverterList = DBUtils.GetAllInverterNames();
            LoadComboBox(inverterComboBox, inverterList);
            // Starts disabled. ToggleCombinerBox enables it when the hardware group is selected
            // with combiner boxes off.
            inverterComboBox.Enabled = false;
            // Read-only preview of the saved tag format, built with fixed sample numbers.
            this.tagStyleTextBox.Text = ExampleStringTag(ObteVio.Properties.Settings.Default.TaggingInformation);
            this.cbSizeComboBox.Text = ObteVio.Properties.Settings.Default.CombinerBoxSize.ToString();
            this.cbSizeComboBox.Enabled = false;
            this.cbStringsTextBox.Text = ObteVio.Properties.Settings.Default.CombinerBoxConnections.ToString();
            this.cbStringsTextBox.Enabled = false;
            // Only a non-empty saved inverter name is looked up. When no inverter is loaded, the
            // combo text is blanked.
            if (ObteVio.Properties.Settings.Default.InverterSelection != "")
            {
                inverter = DBUtils.GetInverterFromDB(ObteVio.Properties.Settings.Default.InverterSelection);
            }
            if (inverter != null)
            {
                LoadInverter(inverter);
            }
            else
            {
                this.inverterComboBox.Text = "";
            }
            bool hiding = false;
            // The checkbox reflects the frozen state of the saved sub-array layer. Setting Checked
            // below fires hideOutlines_CheckedChanged, which writes that state back to the layer
            // chosen in subArrayLayerComboBox.
            using (Transaction tr = mDb.TransactionManager.StartOpenCloseTransaction())
            {
                // Read-only pass with an open-close transaction that is never committed.
                LayerTable lt = tr.GetObject(mDb.LayerTableId, OpenMode.ForRead) as LayerTable;
                string layerName = ObteVio.Properties.Settings.Default.PanelGroupLayer;
                if (lt.Has(layerName))
                {
                    // Opened for write inside a read-only pass, but only IsFrozen is read and
                    // nothing is committed.
                    LayerTableRecord record = tr.GetObject(lt[layerName], OpenMode.ForWrite) as LayerTableRecord;
                    hiding = record.IsFrozen;
                }
            }
            this.hideOutlinesCheckBox.Checked = hiding;
            // Setting Checked fires combinerBoxCheckBox_CheckedChanged, which switches the
            // combiner fields against the inverter fields. The guided term keeps the box ticked
            // that step 1 ticked for ground mounts.
            this.combinerBoxCheckBox.Checked = ObteVio.Properties.Settings.Default.UseCombinerBox
                || (_guidedMode && _guidedStep == 1 && _presets != null && !_presets.IsRooftop);
            optimizerRadioButton1.Visible = false;
            optimizerRadioButton2.Visible = false;
            optimizerRadioButton3.Visible = false;
            optimizerRadioButton3.Checked = true; // optimization always off
            // Optimization is forced off on every load, and the optimizer radio buttons are
            // hidden.
            ObteVio.Properties.Settings.Default.OptimizationFrequency = -1;
            // Refills the cable summary and the limit boxes from the stored cable information.
            LoadCableSummary();
        }
        /// <summary>
        /// Wired to safetyFactorTextBox.TextChanged and does nothing. The value is checked only in
        /// CommitChanges.
        /// </summary>
        private void safetyFactor_TextChanged(object sender, EventArgs e)
        {

        }

        private void label7_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Builds a sorted list of layer names: all layers in the drawing, plus any default not
        /// already present. Duplicates are checked case-insensitively. It also records the current
        /// layer name for the fallback in SetLayerCombo.
        /// </summary>
        private void ListLayers(List<string> defaultLayers)
        {
            // Replaced, not appended, so running Load again doesn't duplicate names.
            mLayerNames = new List<string>();
            using (Transaction tr = mDb.TransactionManager.StartOpenCloseTransaction())
            {
                LayerTable lt = tr.GetObject(mDb.LayerTableId, OpenMode.ForRead) as LayerTable;
                foreach (ObjectId asObjId in lt)
                {
                    LayerTableRecord ltr = tr.GetObject(asObjId, OpenMode.ForRead) as LayerTableRecord;
                    mLayerNames.Add(ltr.Name);
                }
                // Current layer name, read from the Clayer id. SetLayerCombo uses it when the
                // requested layer isn't found.
                LayerTableRecord lr = tr.GetObject(mDb.Clayer, OpenMode.ForRead) as LayerTableRecord;
                mClayer = lr.Name;
            }
            // Example: the drawing has "strings" and the defaults are "Strings" and "Groups". Only
            // "Groups" is added, because the match ignores case under the current culture.
            foreach (string defaultLayer in defaultLayers)
            {
                bool isInLayerNames = false;
                foreach (string layerName in mLayerNames)
                {
                    if (layerName.Equals(defaultLayer, StringComparison.CurrentCultureIgnoreCase))
                    {
                        isInLayerNames = true;
                        break;
                    }
                }
                if (!isInLayerNames)
                {
                    mLayerNames.Add(defaultLayer);
                }
            }
            // Default string sort, so added defaults land in alphabetical order among the
            // drawing's layers.
            mLayerNames.Sort();
        }
        /// <summary>
        /// Selection order: the requested layer, then the current drawing layer, then index 0. An
        /// empty list would leave index 0 out of range.
        /// </summary>
        private void SetLayerCombo(ComboBox cb, string defaultLayer)
        {
            // Items are rebuilt from mLayerNames on each call, which resets the selection before a
            // new index is set.
            cb.Items.Clear();
            foreach (string l in mLayerNames)
                cb.Items.Add(l);
            // Set the active layer
            int n = cb.FindStringExact(defaultLayer);
            // FindStringExact ignores case. For example, a saved "PV-STRINGS" selects a listed
            // "pv-strings".
            if (n < 0)
                n = cb.FindStringExact(mClayer);
            if (n < 0)
                n = 0;
            cb.SelectedIndex = n;
        }
        /// <summary>
        /// The value boxes are cleared first, so a null module leaves them blank. The null path
        /// selects "_All", whose handler clears the search text.
        /// </summary>
        private void LoadModule(PVModule module)
        {
            // Clear fields
            vocTextBox.Clear();
            bVocTextBox.Clear();
            pMaxTextBox.Clear();
            vpMaxTextBox.Clear();
            ipMaxTextBox.Clear();
            if (module == null)
            {
                cboManufacturer.SelectedIndex = manufacturers.IndexOf("_All");
                return;
            }
            // Matches by FullModuleName only among the items shown now, which is at most 100 after
            // filtering. If the module isn't shown, nothing is selected. Setting the same index
            // again raises no event, so the call from lstModules_SelectedIndexChanged doesn't
            // loop.
            for (int i = 0; i < lstModules.Items.Count; i++)
            {
                PVModule mod = lstModules.Items[i] as PVModule;
                if (mod != null && mod.FullModuleName == module.FullModuleName)
                {
                    lstModules.SelectedIndex = i;
                    break;
                }
            }
            this.vocTextBox.Text = module.Voc.ToString();
            this.bVocTextBox.Text = module.BVoc.ToString();
            this.pMaxTextBox.Text = module.Pmax.ToString();
            this.vpMaxTextBox.Text = module.VpMax.ToString();
            this.ipMaxTextBox.Text = module.IpMax.ToString();

            // This text change starts the debounce timer, so 150 ms later the list is filtered to
            // this module.
            txtModuleSearch.Text = module.ToString();
            this.cboManufacturer.Text = module.Manufacturer;
        }

        /// <summary>
        /// Selects the combo item whose text equals fullInverterName exactly. The loop doesn't
        /// break, so with duplicate names the last one wins.
        /// </summary>
        private void LoadInverter(InverterData inverter)
        {
            stringPerMpptTextBox.Clear();
            numMpptTextBox.Clear();
            if (inverter == null)
            {
                return;
            }
            for (int i = 0; i < inverterComboBox.Items.Count; i++)
            {
                if (inverterComboBox.Items[i].ToString().Equals(inverter.fullInverterName))
                {
                    inverterComboBox.SelectedIndex = i;
                }
            }
            // Both counts fall back to 0 when the database text isn't an integer, because TryParse
            // writes 0 on failure.
            int mppt, cbString = 0;
            int.TryParse(inverter.numMpptTrackers, out mppt);
            int.TryParse(inverter.DCInputers, out cbString);

            // Ceiling division, so a remainder of inputs still gets a slot. Example: 10 DC inputs
            // over 3 MPPTs gives 4 strings per MPPT. When the tracker count is 0 or fails to
            // parse, every input is shown as one group.
            int stringsPerMppt = mppt > 0 ? (int)Math.Ceiling((double)cbString / mppt) : cbString;
            // Shows the parsed tracker count, which is 0 when the database text isn't numeric.
            numMpptTextBox.Text = mppt.ToString();
            stringPerMpptTextBox.Text = stringsPerMppt.ToString();
        }

        /// <summary>
        /// Replaces the items only. Callers set the selection or text afterward.
        /// </summary>
        private void LoadComboBox(ComboBox cb, List<string> source)
        {
            cb.Items.Clear();
            foreach (string n in source)
                cb.Items.Add(n);
        }

        /// <summary>
        /// The cable text comes from CableSizingForm.retriveUserInformation. A null material means
        /// no cable has been saved.
        /// </summary>
        private void LoadCableSummary()
        {
            CableSizingForm temp = new CableSizingForm(false);
            // Try to get values from the cables db
            CableSizingForm.UserInformation userInfo = CableSizingForm.retriveUserInformation();
            if (userInfo.material != null)
            {
                // Example: "Copper THWN cable in PVC conduit with max temp 90°C". The parts are
                // inserted from the stored record as they are.
                string summaryText = $"{userInfo.material} {userInfo.necCableType} cable in {userInfo.conduitType} conduit with max temp {userInfo.maxConductorTemp}°C";
                this.cableSummaryTextBox.Text = summaryText;
                this.safetyFactorTextBox.Text = userInfo.safetyFactor;
                this.maxVdTextBox.Text = userInfo.vdRunMax;
            }
            else
            {
                // With no saved cable, both limit boxes are blanked. An empty box still passes
                // CommitChanges.
                this.cableSummaryTextBox.Text = $"No cable selected yet.";
                this.safetyFactorTextBox.Text = "";
                this.maxVdTextBox.Text = "";
            }
        }

        /// <summary>
        /// Every child control is switched, then panel fields and combiner-box controls are set
        /// again. This means a group's blanket enable can't override those two rules.
        /// </summary>
        private void SetGroupBoxControlsEnabled(GroupBox groupBox, bool enabled)
        {
            // Every direct child is switched, labels and buttons included.
            foreach (Control control in groupBox.Controls)
            {
                control.Enabled = enabled;
            }
            // Applied for every group, not just hardware, so the module value boxes always follow
            // isPanelFieldsEnabled.
            EnablePanelFields(this.isPanelFieldsEnabled);
            // Only the hardware group holds the combiner and inverter controls, so only there are
            // they reset from the checkbox.
            if (groupBox == hardwareGroupBox)
            {
                ToggleCombinerBox(combinerBoxCheckBox.Checked);
            }
        }

        /// <summary>
        /// Returns false and keeps the group selected when CommitChanges rejects the input. The
        /// caller must then leave the selection unchanged.
        /// </summary>
        private bool DeselectGroupBox(GroupBox groupBox)
        {
            // Check for changes and commit them
            if (HasChanges(groupBox))
            {
                if (!CommitChanges(groupBox))
                    return false;  // Abort deselection if there were invalid changes
            }

            SetGroupBoxControlsEnabled(groupBox, false);
            // Uses selectedGroupBox, not the parameter. Callers always pass selectedGroupBox, so
            // both name the same group.
            selectedGroupBox.BackColor = System.Drawing.SystemColors.Control;
            selectedGroupBox = null;
            return true;
        }

        // Checks if any value in the selected group box has changed
        public bool HasChanges(GroupBox groupBox)
        {
            // Only controls with a snapshot are compared, and any other control counts as
            // unchanged. Example: string length "25" at selection and "24" now returns true.
            foreach (Control control in groupBox.Controls)
            {
                if (control is TextBox textBox)
                {
                    // Both sides are typed string here, so != compares contents, not references.
                    if (groupBoxValues.ContainsKey(textBox) && (string)groupBoxValues[textBox] != textBox.Text)
                        return true;
                }
                else if (control is ComboBox comboBox)
                {
                    if (groupBoxValues.ContainsKey(comboBox) && (string)groupBoxValues[comboBox] != comboBox.Text)
                        return true;
                }
                else if (control is CheckBox checkBox)
                {
                    if (groupBoxValues.ContainsKey(checkBox) && (bool)groupBoxValues[checkBox] != checkBox.Checked)
                        return true;
                }
                else if (control is RadioButton radioButton)
                {
                    if (groupBoxValues.ContainsKey(radioButton) && (bool)groupBoxValues[radioButton] != radioButton.Checked)
                        return true;
                }
            }
            return false;
        }

        // Commits changes from the current group box before deselection
        public bool CommitChanges(GroupBox groupBox)
        {
            // Starts true, so a group with no branch below returns true and saves nothing.
            bool validChanges = true;
            if (groupBox == this.stringLengthGroupBox)
            {
                int strLgth;
                // Only a whole integer passes. For example, "25" is saved, while "25.5" or an
                // empty box shows the warning and keeps the group open.
                validChanges = int.TryParse(this.stringLengthTextBox.Text, out strLgth);
                if (validChanges)
                {
                    // Saving a new string length also sets OptimizationFrequency to -1, the same
                    // as Load does.
                    ObteVio.Properties.Settings.Default.NumPanelsInSequence = strLgth;
                    ObteVio.Properties.Settings.Default.Save();
                    ObteVio.Properties.Settings.Default.OptimizationFrequency = -1;
                    ObteVio.Properties.Settings.Default.Save();
                }
                else
                {
                    InvalidChangesMessage();
                }
            }
            else if (groupBox == this.stringingGroupBox)
            {
                // The combo is a DropDownList, so this is one of the listed layers. That may be a
                // default name that doesn't exist in the drawing yet.
                ObteVio.Properties.Settings.Default.StringLayer = this.stringLayerComboBox.Text;
                ObteVio.Properties.Settings.Default.Save();
            }
            else if (groupBox == this.subArrayGroupingGroupBox)
            {
                // The sub-array and module layers are saved together from the same group.
                ObteVio.Properties.Settings.Default.PanelGroupLayer = this.subArrayLayerComboBox.Text;
                ObteVio.Properties.Settings.Default.ModuleLayer = this.panelLayerComboBox.Text;
                ObteVio.Properties.Settings.Default.Save();
            }
            else if (groupBox == this.hardwareGroupBox)
            {
                // Looked up by the combo's current text, which may be a partly typed filter that
                // matches no inverter.
                InverterData inv = DBUtils.GetInverterFromDB(this.inverterComboBox.Text);
                // A blank search box means no module was chosen, and that is allowed. Typed text
                // with no picked module is rejected.
                bool validModule = module != null || string.IsNullOrEmpty(this.txtModuleSearch.Text);
                bool validInverter = inv != null || string.IsNullOrEmpty(this.inverterComboBox.Text);
                bool validCombinerBox = true;
                if (combinerBoxCheckBox.Checked)
                {
                    // Only the strings-per-box count is checked here. The box size comes from a
                    // DropDownList of fixed sizes.
                    validCombinerBox = int.TryParse(cbStringsTextBox.Text, out _);
                }
                validChanges = validModule && validInverter && validCombinerBox;
                if (validChanges)
                {
                    // A blank module or inverter is stored as null.
                    ObteVio.Properties.Settings.Default.ModuleSelection = module?.FullModuleName;
                    ObteVio.Properties.Settings.Default.InverterSelection = inv?.fullInverterName;
                    if (combinerBoxCheckBox.Checked)
                    {
                        int cbSize;
                        // With no size item chosen the text is empty, the parse fails, and the
                        // saved size stays unchanged.
                        if (int.TryParse(cbSizeComboBox.Text, out cbSize))
                        {
                            ObteVio.Properties.Settings.Default.CombinerBoxSize = cbSize;
                        }
                        int cbPerString;
                        if (int.TryParse(cbStringsTextBox.Text, out cbPerString))
                        {
                            ObteVio.Properties.Settings.Default.CombinerBoxConnections = cbPerString;
                        }
                    }
                    ObteVio.Properties.Settings.Default.Save();
                }
                else
                {
                    InvalidChangesMessage();
                }
                // This value is set outside the validity check and after Save, so it reaches disk
                // only on the next Save call.
                ObteVio.Properties.Settings.Default.UseCombinerBox = combinerBoxCheckBox.Checked;
            }
            else if (groupBox == this.lastSavedCableGroupBox)
            {
                // An empty box is allowed and leaves validChanges unchanged. Only non-empty text
                // has to parse as an integer. The raw text, not the parsed number, is what gets
                // stored.
                if (this.maxVdTextBox.Text != "")
                    validChanges = int.TryParse(this.maxVdTextBox.Text, out _);
                // Example: Max Vd "3" with an empty safety factor passes. An empty Max Vd with
                // "1.25" fails, because only whole integers parse.
                if (this.safetyFactorTextBox.Text != "")
                    validChanges = validChanges && int.TryParse(this.safetyFactorTextBox.Text, out _);

                if (validChanges)
                {
                    // The stored record is read, two fields are replaced, and it is written back,
                    // so the other cable fields are kept.
                    var userInfo = CableSizingForm.retriveUserInformation();
                    userInfo.vdRunMax = maxVdTextBox.Text;
                    userInfo.safetyFactor = safetyFactorTextBox.Text;
                    CableSizingForm.UpdateUserInformation(userInfo);

                    // refresh warning box
                    var parentCableSizingForm = GetCableSizingForm();
                    // Null when the parent form has no tab page holding a CableSizingForm. In that
                    // case only this form's summary is refreshed.
                    parentCableSizingForm?.LoadUserInformation();

                    LoadCableSummary();
                }
                else
                {
                    InvalidChangesMessage();
                }
            }
            return validChanges;
        }

        private void InvalidChangesMessage()
        {
            MessageBox.Show(
                "One or more values entered are invalid. Please correct them before proceeding.",
                "Invalid Input",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning
            );
        }

        /// <summary>
        /// The handler is wired to each group box's frame, so clicks on its child controls don't
        /// reach it.
        /// </summary>
        private void GroupBox_Click(object sender, EventArgs e)
        {
            // Clicking the selected group does nothing. Switching groups commits the old one first
            // and stays put if that fails. Values are snapshotted after enabling, for HasChanges.
            GroupBox clickedGroupBox = (GroupBox)sender;
            if (clickedGroupBox == selectedGroupBox)
                return;
            if (selectedGroupBox != null)
            {
                if (!DeselectGroupBox(selectedGroupBox))
                {
                    return;
                }
            }
            SetGroupBoxControlsEnabled(clickedGroupBox, true);
            clickedGroupBox.BackColor = System.Drawing.Color.LightBlue;
            selectedGroupBox = clickedGroupBox;

            // The snapshot is taken after enabling, so a checkbox change that ToggleCombinerBox
            // makes is not counted as a user change.
            foreach (Control control in clickedGroupBox.Controls)
            {
                if (control is TextBox textBox)
                {
                    groupBoxValues[textBox] = textBox.Text;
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
        /// Fires only for user picks from the list, not for programmatic changes to the selection.
        /// </summary>
        private void inverterComboBox_SelectionChangeCommitted(object sender, EventArgs e)
        {
            if (inverterComboBox.Text == "")
            {  // Blank ine recognized.
                LoadInverter(null);
            }
            else
            {
                try
                {
                    // SelectedItem may be null after the list is rebuilt, or the lookup may find
                    // no inverter. Either case throws a NullReferenceException, which the catch
                    // below turns into a silent return.
                    InverterData invObj = DBUtils.GetInverterFromDB(inverterComboBox.SelectedItem.ToString());
                    // The full list is reloaded so the chosen inverter is found by its unfiltered
                    // index.
                    LoadComboBox(inverterComboBox, inverterList);
                    // The index comes from the full list, because the combo now holds the full
                    // list again rather than the filtered one.
                    int indexNoSearch = inverterList.IndexOf(invObj.fullInverterName);
                    inverterComboBox.SelectedIndex = indexNoSearch;
                    // Fills the MPPT and strings-per-MPPT boxes for the picked inverter.
                    LoadInverter(invObj);
                }
                catch (NullReferenceException)
                {
                    return;
                }
            }
        }
        private void inverterComboBox_TextUpdate(object sender, EventArgs e)
        {
            // Changing the text or the item list from this handler can raise TextUpdate again. If
            // the text equals the last value this handler saved, it returns here so the filter
            // does not run twice.
            if (inverterBoxSave.Equals(inverterComboBox.Text))
            {           // Rejects changes not to Combo Box Test
                return;
            }
            string filter_param = inverterComboBox.Text;                                   // Need to save Inverter Combo Box string in filter_param
            // Case-insensitive substring match. For example, "sun" matches "SunnyBoy 5.0".
            List<string> filteredList = inverterList.FindAll(x => x.ToLower().Contains(filter_param.ToLower()));
            // The selection is cleared before the items are swapped, so the old index never points
            // into the new list.
            inverterComboBox.SelectedIndex = -1;
            LoadComboBox(inverterComboBox, filteredList);
            // When nothing matches, the full list is restored but the user's typed text is kept,
            // with the caret at the end.
            if (filteredList.Count == 0)
            {
                LoadComboBox(inverterComboBox, inverterList);
                inverterComboBox.DroppedDown = false;
                inverterComboBox.Text = filter_param;
                inverterComboBox.SelectionStart = filter_param.Length;
                inverterComboBox.SelectionLength = 0;
                inverterBoxSave = inverterComboBox.Text;
            }
            // An empty filter shows the full list instead of every item that contains "".
            if (string.IsNullOrEmpty(filter_param))
            {
                LoadComboBox(inverterComboBox, inverterList);
            }

            // Reloading the items resets the edit text. So the typed filter is written back, the
            // caret goes to its end, and the dropdown is opened again.
            inverterComboBox.DroppedDown = true;
            inverterComboBox.SelectedIndex = -1;
            // A list shorter than 15 uses IntegralHeight so the dropdown holds whole items only.
            if (filteredList.Count < 15) {                              // Fit list to shorten Drop
                inverterComboBox.IntegralHeight = true;
            }
            inverterBoxSave = inverterComboBox.Text;                         // Saving text entry
            inverterComboBox.Text = filter_param;                            // Restoring search filter string
            inverterComboBox.SelectionStart = filter_param.Length;    // Setting insertion pointer to end of string (last letter entered)
            inverterComboBox.SelectionLength = 0;
            inverterComboBox.DroppedDown = true;
            Cursor.Current = Cursors.Default;                               // Restoring Cursor to usual display. DropDowns erase.
        }


        /// <summary>
        /// A click on the form's empty area commits and leaves the current group, the same as
        /// switching groups.
        /// </summary>
        private void SettingsCondensed_Click(object sender, EventArgs e)
        {
            if (selectedGroupBox != null)
            {
                // The result is ignored. If the commit fails, the group just stays selected.
                DeselectGroupBox(selectedGroupBox);
            }
        }

        // Only handles string numbers, inverter numbers, or MPPT numbers.
        private string ExampleStringTag(BranchSettings.TaggingInformation ti)
        {
            // A null tagging setting gives an empty preview.
            if (ti == null) return "";
            // Fixed sample values: "7" for a string, "1" for an inverter and "b" for an MPPT.
            string strNum = "7";
            string invNum = "1";
            string mppNum = "b";
            StringBuilder sb = new StringBuilder();
            if (ti.FirstTag.Equals("Inv. #"))
                sb.Append(invNum);
            if (ti.FirstTag.Equals("String #"))
                sb.Append(strNum);
            if (ti.FirstTag.Equals("MPPT #"))
                sb.Append(mppNum);
            // The delimiters are always added, even after an unrecognised tag. Example: "Inv. #",
            // "-", "String #", "_", "MPPT #" gives "1-7_b".
            sb.Append(ti.Delim1);
            if (ti.SecondTag.Equals("Inv. #"))
                sb.Append(invNum);
            if (ti.SecondTag.Equals("String #"))
                sb.Append(strNum);
            if (ti.SecondTag.Equals("MPPT #"))
                sb.Append(mppNum);
            sb.Append(ti.Delim2);
            if (ti.ThirdTag.Equals("Inv. #"))
                sb.Append(invNum);
            if (ti.ThirdTag.Equals("String #"))
                sb.Append(strNum);
            if (ti.ThirdTag.Equals("MPPT #"))
                sb.Append(mppNum);
            return sb.ToString();
        }

        /// <summary>
        /// Writes the checkbox state to the layer named in subArrayLayerComboBox, which may differ
        /// from the saved layer. A full transaction is used because it writes.
        /// </summary>
        private void hideOutlines_CheckedChanged(object sender, EventArgs e)
        {
            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                LayerTable lt = tr.GetObject(mDb.LayerTableId, OpenMode.ForRead) as LayerTable;
                string layerName = this.subArrayLayerComboBox.Text;
                if (lt.Has(layerName))
                {
                    LayerTableRecord record = tr.GetObject(lt[layerName], OpenMode.ForWrite) as LayerTableRecord;
                    // The same layer id, compared with Clayer to detect whether the layer is
                    // current.
                    ObjectId OutlinesLayerId = lt[layerName];
                    // AutoCAD won't freeze the current layer. So when the outlines layer is
                    // current and is about to be hidden, layer "0" becomes current first.
                    if (this.hideOutlinesCheckBox.Checked && mDb.Clayer == OutlinesLayerId)
                    {
                        // can't hide current layer, change to current layer to layer 0
                        mDb.Clayer = lt["0"];
                    }
                    record.IsFrozen = this.hideOutlinesCheckBox.Checked;
                    // The commit happens only when the layer exists. Otherwise the transaction is
                    // disposed without one, and only the Regen below runs.
                    tr.Commit();
                }
            }
            // Redraws the drawing so the frozen or thawed layer shows, even when the layer wasn't
            // found.
            mDoc.Editor.Regen();
        }

        /// <summary>
        /// Restarting the timer on each keystroke means the list filters only after 150 ms without
        /// typing.
        /// </summary>
        private void txtModuleSearch_TextChanged(object sender, EventArgs e)
        {
            // Debounce: delay filtering until user stops typing
            searchDebounceTimer.Stop();
            searchDebounceTimer.Start();
        }

        private void SearchDebounceTimer_Tick(object sender, EventArgs e)
        {
            // Stopped first so one pause in typing gives exactly one refresh.
            searchDebounceTimer.Stop();
            UpdateModuleList();
        }

        private void cboManufacturer_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Setting the search text triggers the debounce timer too, so UpdateModuleList also
            // runs once more afterward.
            txtModuleSearch.Text = "";
            UpdateModuleList();
        }

        /// <summary>
        /// Builds the visible module list from fullModuleList, applying the manufacturer filter
        /// first and then the search text.
        /// </summary>
        private void UpdateModuleList()
        {
            // Trimmed and lowercased to match against lowercased FullModuleName. For example, "
            // Mono " becomes "mono".
            string searchText = txtModuleSearch.Text.Trim().ToLower();
            // Index 0 is the "_All" entry that the constructor puts first, so it maps to null and
            // applies no manufacturer filter.
            string selectedManufacturer = cboManufacturer.SelectedIndex > 0
                ? cboManufacturer.SelectedItem.ToString()
                : null;

            // The filters below are deferred, so nothing is read until Take and Count run.
            IEnumerable<PVModule> filteredModules = fullModuleList;

            // The check for "_All" by name only matters if that entry is reached at an index other
            // than 0.
            if (selectedManufacturer != "_All" && selectedManufacturer != null)
            {
                filteredModules = filteredModules.Where(m => m.Manufacturer == selectedManufacturer);
            }

            if (!string.IsNullOrEmpty(searchText))
            {
                filteredModules = filteredModules.Where(m =>
                    m.FullModuleName.ToLower().Contains(searchText));
            }

            // Only the first MaxDisplayResults items are added to the list. The count below still
            // walks the whole filtered sequence, so the label can report the true total, e.g.
            // "Showing 100 of 2350 matches".
            var modulesToShow = filteredModules.Take(MaxDisplayResults).ToList();
            // The filters are deferred LINQ, so this enumerates fullModuleList a second time. Take
            // above stops early, but this count does not.
            int totalMatches = filteredModules.Count();

            lstModules.BeginUpdate();
            lstModules.Items.Clear();
            foreach (var module in modulesToShow)
            {
                lstModules.Items.Add(module);
            }
            lstModules.EndUpdate();

            // Example: 2350 matches gives "Showing 100 of 2350 matches", and 42 gives "42
            // matches".
            if (totalMatches > MaxDisplayResults)
            {
                lblResultCount.Text = $"Showing {MaxDisplayResults} of {totalMatches} matches";
            }
            else if (totalMatches > 0)
            {
                lblResultCount.Text = $"{totalMatches} matches";
            }
            else if (!string.IsNullOrEmpty(searchText) || selectedManufacturer != null)
            {
                lblResultCount.Text = "No matches";
            }
            else
            {
                // Reached only when nothing matched with no filter set, which means fullModuleList
                // is empty.
                lblResultCount.Text = "Type to search";
            }
        }

        private void lstModules_SelectedIndexChanged(object sender, EventArgs e)
        {
            // A cleared selection, such as during the list rebuild, is ignored and module keeps
            // its value.
            if (lstModules.SelectedItem == null) return;

            var selected = lstModules.SelectedItem as PVModule;

            if (selected != null)
            {
                // LoadModule runs before the field is set. It also writes the search text and
                // manufacturer, which refilters the list after the debounce.
                LoadModule(selected);
                module = selected;
            }
        }

        /// <summary>
        /// Public with an event signature so outside code can rerun the full Load.
        /// </summary>
        public void RefreshData(object sender, EventArgs e)
        {
            SettingsCondensed_Load(sender, e);
        }

        private void combinerBoxCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            ToggleCombinerBox(combinerBoxCheckBox.Checked);
        }

        /// <summary>
        /// The combiner-box inputs and the inverter inputs are enabled as opposites. The checkbox
        /// handler and the hardware group's enable both call this.
        /// </summary>
        private void ToggleCombinerBox(bool on)
        {
            if (on)
            {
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

        /// <summary>
        /// Searches only the first TabControl on the parent form, and returns the first
        /// CableSizingForm placed directly on any of its tab pages.
        /// </summary>
        private CableSizingForm GetCableSizingForm()
        {
            Form parentForm = this.ParentForm;
            if (parentForm == null) return null;
            // find the tabcontrol on the parent form
            TabControl tabControl = parentForm.Controls.OfType<TabControl>().FirstOrDefault();
            if (tabControl == null) return null;
            // grab any CableSizingForm assigned to a tabs controls
            return tabControl.TabPages
                             .Cast<TabPage>()
                              .SelectMany(tp => tp.Controls.OfType<CableSizingForm>())
                              .FirstOrDefault();
        }

        /// <summary>
        /// Switches the module value boxes in and out of edit mode through TogglePanelLock.
        /// </summary>
        private void addInverterButton_Click(object sender, EventArgs e)
        {
            TogglePanelLock();
        }

        private void TogglePanelLock()
        {
            // This toggles between two modes. In edit mode, a valid entry is saved as a "_Custom"
            // module. In view mode, the fields are cleared for new input. Cancelling the name
            // prompt or declining to clear returns before the toggle, so the mode stays the same.
            if (isPanelFieldsEnabled) // Save to database when clicked
            {
                // Saving is offered only after all five values parse.
                if (ValidateModule())
                {
                    var confirmResult = MessageBox.Show("Save this module configuration?", "Confirmation", MessageBoxButtons.YesNo);
                    if (confirmResult == DialogResult.Yes)
                    {
                        // An empty name or Cancel returns before the toggle, so edit mode stays
                        // on.
                        string moduleName = Interaction.InputBox("Enter your text:", "Input Required", "");
                        if (!string.IsNullOrEmpty(moduleName))
                        {
                            // Each double.Parse follows a successful ValidateModule on the same
                            // five boxes, so each one parses.
                            DBUtils.AddOrUpdateModule(new PVModule()
                            {
                                Manufacturer = this.customManufacturerString,
                                Model = moduleName,
                                Pmax = double.Parse(pMaxTextBox.Text),
                                IpMax = double.Parse(ipMaxTextBox.Text),
                                BVoc = double.Parse(bVocTextBox.Text),
                                Voc = double.Parse(vocTextBox.Text),
                                VpMax = double.Parse(vpMaxTextBox.Text)
                            });
                            // The cache is invalidated before reloading, so GetAllModules sees the
                            // new module.
                            HardwareListCache.InvalidateModules();
                            fullModuleList = DBUtils.GetAllModules();
                            manufacturers = fullModuleList
                                            .Select(m => m.Manufacturer)
                                            .Distinct()
                                            .OrderBy(m => m)
                                            .ToList();
                            var specialItems = new List<string> { "_All" };
                            manufacturers = specialItems.Concat(manufacturers).ToList();
                            // The combo items are reloaded first, so this index matches the items
                            // shown.
                            LoadComboBox(cboManufacturer, manufacturers);
                            // Selecting "_Custom" fires the manufacturer handler, which clears the
                            // search box and lists the custom modules, the new one among them.
                            cboManufacturer.SelectedIndex = manufacturers.IndexOf(customManufacturerString);
                        }
                        else
                        {
                            return;
                        }
                    }
                    else
                    {
                        // Declining to save still reaches the toggle below, so the boxes are
                        // cleared and edit mode ends.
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
                    var invalidResult = MessageBox.Show("Invalid entry. Clear?", "Confirmation", MessageBoxButtons.YesNo);
                    if (invalidResult == DialogResult.Yes)
                    {
                        vpMaxTextBox.Clear();
                        pMaxTextBox.Clear();
                        ipMaxTextBox.Clear();
                        bVocTextBox.Clear();
                        vocTextBox.Clear();
                        // Clearing after an invalid entry also ends edit mode at the toggle below.
                        addInverterButton.Text = "New";
                    }
                    else
                    {
                        return;
                    }
                }
            }
            else // Clear fields and prep for new
            {
                // Clearing the search text starts the debounce, which refreshes the list for the
                // current manufacturer.
                txtModuleSearch.Text = "";
                vpMaxTextBox.Clear();
                pMaxTextBox.Clear();
                ipMaxTextBox.Clear();
                bVocTextBox.Clear();
                vocTextBox.Clear();
                addInverterButton.Text = "Save";
            }

            // Reached on every path except the early returns.
            isPanelFieldsEnabled = !isPanelFieldsEnabled;
            EnablePanelFields(isPanelFieldsEnabled);
        }

        /// <summary>
        /// All five boxes must parse as double under the current culture. An empty box fails, and
        /// the check stops at the first failure.
        /// </summary>
        private bool ValidateModule()
        {
            double result;
            return Double.TryParse(vpMaxTextBox.Text, out result)
                && Double.TryParse(ipMaxTextBox.Text, out result)
                && Double.TryParse(bVocTextBox.Text, out result)
                && Double.TryParse(vocTextBox.Text, out result)
                && Double.TryParse(pMaxTextBox.Text, out result);
        }

        private void EnablePanelFields(bool enabled)
        {
            pMaxTextBox.Enabled = enabled;
            vocTextBox.Enabled = enabled;
            ipMaxTextBox.Enabled = enabled;
            vpMaxTextBox.Enabled = enabled;
            bVocTextBox.Enabled = enabled;
        }

        /// <summary>
        /// Exposes the OK button, which is private, to code outside the form.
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
        /// Null when no group is being edited.
        /// </summary>
        public GroupBox GetSelectedGroupBox()
        {
            return selectedGroupBox;
        }

        private void subArrayLayerComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            string selectedLayer = subArrayLayerComboBox.Text;

            // Read-only open-close transaction, and only IsFrozen is read.
            using (Transaction tr = mDb.TransactionManager.StartOpenCloseTransaction())
            {
                LayerTable lt = tr.GetObject(mDb.LayerTableId, OpenMode.ForRead) as LayerTable;
                foreach (ObjectId asObjId in lt)
                {
                    LayerTableRecord ltr = tr.GetObject(asObjId, OpenMode.ForRead) as LayerTableRecord;

                    // The name match is case-sensitive, unlike the check in ListLayers. No match
                    // leaves the checkbox as it was.
                    if (ltr.Name == selectedLayer)
                    {
                        // Setting Checked fires hideOutlines_CheckedChanged, which writes this
                        // same state back to this layer and regenerates the drawing.
                        hideOutlinesCheckBox.Checked = ltr.IsFrozen;  // Update checkbox based on hidden status
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Opens the inverter editor modally, then reloads all inverter names so a new entry can be
        /// picked. The reload clears the selection.
        /// </summary>
        private void inverterEditButton_Click(object sender, EventArgs e)
        {
            var _ = new InverterDataForm(null, true).ShowDialog();
            inverterList = DBUtils.GetAllInverterNames();
            LoadComboBox(inverterComboBox, inverterList);
        }

        // ============ Guided Mode Implementation ============

        private void SetupGuidedMode()
        {
            // Create guided info panel at the top
            _guidedInfoPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 100,
                BackColor = System.Drawing.Color.FromArgb(230, 243, 255),
                Padding = new Padding(10)
            };

            // Skip walkthrough button
            _skipWalkthroughButton = new Button
            {
                Text = "Use Defaults",
                Location = new System.Drawing.Point(10, 10),
                Size = new System.Drawing.Size(150, 25),
                FlatStyle = FlatStyle.Flat,
                ForeColor = System.Drawing.Color.Gray
            };
            // Muted border so this button stands apart from the blue Next button.
            _skipWalkthroughButton.FlatAppearance.BorderColor = System.Drawing.Color.LightGray;
            _skipWalkthroughButton.Click += SkipWalkthroughButton_Click;
            _guidedInfoPanel.Controls.Add(_skipWalkthroughButton);

            // Step indicator
            _guidedStepLabel = new Label
            {
                Location = new System.Drawing.Point(170, 13),
                Size = new System.Drawing.Size(150, 20),
                Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold),
                ForeColor = System.Drawing.Color.FromArgb(0, 100, 180)
            };
            // The step label's text is set by UpdateGuidedStep.
            _guidedInfoPanel.Controls.Add(_guidedStepLabel);

            // Info text
            _guidedInfoLabel = new Label
            {
                Location = new System.Drawing.Point(10, 40),
                Size = new System.Drawing.Size(_guidedInfoPanel.Width - 20, 55),
                Font = new System.Drawing.Font("Segoe UI", 9F),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            // The label width is taken from the panel width before the panel is added to the form.
            // The right anchor then stretches the label with the panel.
            _guidedInfoPanel.Controls.Add(_guidedInfoLabel);

            // Previous button
            _prevStepButton = new Button
            {
                Text = "< Back",
                Location = new System.Drawing.Point(_guidedInfoPanel.Width - 180, 10),
                Size = new System.Drawing.Size(80, 25),
                FlatStyle = FlatStyle.Flat,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            _prevStepButton.FlatAppearance.BorderColor = System.Drawing.Color.LightGray;
            _prevStepButton.Click += PrevStepButton_Click;
            // Back is visible only after step 1, as UpdateGuidedStep sets it.
            _guidedInfoPanel.Controls.Add(_prevStepButton);

            // Next button
            _nextStepButton = new Button
            {
                Text = "Next >",
                Location = new System.Drawing.Point(_guidedInfoPanel.Width - 90, 10),
                Size = new System.Drawing.Size(80, 25),
                FlatStyle = FlatStyle.Flat,
                BackColor = System.Drawing.Color.FromArgb(0, 120, 215),
                ForeColor = System.Drawing.Color.White,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            _nextStepButton.FlatAppearance.BorderSize = 0;
            _nextStepButton.Click += NextStepButton_Click;
            // Next reads "Done" on the last step, and its handler then clicks OK.
            _guidedInfoPanel.Controls.Add(_nextStepButton);

            // Add guided panel to form and move other controls down
            this.Controls.Add(_guidedInfoPanel);
            _guidedInfoPanel.BringToFront();

            // Move existing controls down
            foreach (Control c in this.Controls)
            {
                // The loop runs after the panel is added, so the panel itself must be skipped.
                if (c != _guidedInfoPanel)
                {
                    // The panel is docked at the top, so every other control is shifted down by
                    // its height so it isn't covered.
                    c.Top += _guidedInfoPanel.Height;
                }
            }

            // Shows step 1, which highlights and enables the hardware group.
            UpdateGuidedStep();
        }

        /// <summary>
        /// Colours are reset first. HighlightGroupBox then colours and enables one group and
        /// disables the one selected before.
        /// </summary>
        private void UpdateGuidedStep()
        {
            // Reset highlighting
            ResetGroupBoxHighlighting();

            // Example: "Step 2 of 2", with Next reading "Done".
            _guidedStepLabel.Text = $"Step {_guidedStep} of {_totalGuidedSteps}";
            _prevStepButton.Visible = _guidedStep > 1;
            _nextStepButton.Text = _guidedStep == _totalGuidedSteps ? "Done" : "Next >";

            // Ground mount is assumed only when presets exist and say not rooftop. No presets
            // means the rooftop text is shown.
            bool isGroundMount = _presets != null && !_presets.IsRooftop;

            // Steps other than 1 and 2 only update the labels and buttons.
            switch (_guidedStep)
            {
                case 1:
                    // Hardware is highlighted for both track types, and only the text and combiner
                    // tick differ.
                    HighlightGroupBox(hardwareGroupBox);
                    if (isGroundMount)
                    {
                        _guidedInfoLabel.Text = "GROUND MOUNT: Check 'Combiner Box' and enter the number of string connections per combiner box.\n\n" +
                            "This tells the solver how many strings can connect to each combiner box.";
                        // This is checked for the user, so the combiner-box fields become editable
                        // in the guided step.
                        combinerBoxCheckBox.Checked = true;
                    }
                    else
                    {
                        _guidedInfoLabel.Text = "ROOFTOP: Configure your inverter settings - # of MPPTs and strings per MPPT.\n\n" +
                            "These values determine how the solver groups strings to inverter inputs.";
                    }
                    break;

                case 2:
                    // Step 2 moves the editable group to string length, and the hardware group's
                    // edits must already be committed by Next.
                    HighlightGroupBox(stringLengthGroupBox);
                    _guidedInfoLabel.Text = "Set the number of panels per string (string length).\n\n" +
                        "The solver will create strings with this many panels. " +
                        "You can adjust individual strings later with SINGLESTRING or MULTISTRING commands.";
                    break;
            }
        }

        /// <summary>
        /// Selects the group without committing the previous one. Callers that need the previous
        /// one saved must commit it first. The snapshot makes HasChanges compare against the values
        /// at highlight time.
        /// </summary>
        private void HighlightGroupBox(GroupBox groupBox)
        {
            // Light green marks the guided highlight, while GroupBox_Click uses light blue.
            groupBox.BackColor = System.Drawing.Color.FromArgb(200, 255, 200);
            SetGroupBoxControlsEnabled(groupBox, true);

            // The previous group is disabled without a commit.
            if (selectedGroupBox != null && selectedGroupBox != groupBox)
            {
                selectedGroupBox.BackColor = System.Drawing.SystemColors.Control;
                SetGroupBoxControlsEnabled(selectedGroupBox, false);
            }

            selectedGroupBox = groupBox;

            // Store original values for this group box
            foreach (Control control in groupBox.Controls)
            {
                if (control is TextBox textBox)
                    groupBoxValues[textBox] = textBox.Text;
                else if (control is ComboBox comboBox)
                    groupBoxValues[comboBox] = comboBox.Text;
                else if (control is CheckBox checkBox)
                    groupBoxValues[checkBox] = checkBox.Checked;
                else if (control is RadioButton radioButton)
                    groupBoxValues[radioButton] = radioButton.Checked;
            }
        }

        /// <summary>
        /// Changes colours only. Enabled states and selectedGroupBox are left as they are.
        /// </summary>
        private void ResetGroupBoxHighlighting()
        {
            foreach (var control in Controls)
            {
                if (control is GroupBox gb)
                {
                    gb.BackColor = System.Drawing.SystemColors.Control;
                }
            }
        }

        /// <summary>
        /// Applies the track's preset and reloads the form. Then it advances without committing the
        /// open group, and on the last step it closes through OK.
        /// </summary>
        private void SkipWalkthroughButton_Click(object sender, EventArgs e)
        {
            // Apply default preset for current track first to ensure consistent settings
            // This guarantees the user gets proven-to-work configurations
            var demoCtrl = DemoController.Instance;
            // A missing controller or state skips the preset but still advances.
            if (demoCtrl?.CurrentState != null)
            {
                var applicator = DemoPresets.GetPresetApplicator(demoCtrl.CurrentState.Track);
                if (applicator != null)
                {
                    applicator.Invoke();

                    // Reload the form to show the applied defaults
                    SettingsCondensed_Load(sender, e);
                }
            }

            // Advances the same way as Next but without committing the open group.
            if (_guidedStep < _totalGuidedSteps)
            {
                _guidedStep++;
                UpdateGuidedStep();
            }
            else
            {
                _guidedMode = false;
                ResetGroupBoxHighlighting();
                // Raises the OK button's Click as a user click would.
                mOkButton.PerformClick();
            }
        }

        private void PrevStepButton_Click(object sender, EventArgs e)
        {
            // Commit current group box changes
            if (selectedGroupBox != null && HasChanges(selectedGroupBox))
            {
                // The result is ignored. Going back proceeds even when validation fails.
                CommitChanges(selectedGroupBox);
            }

            // On step 1 only the commit can happen, and the Back button is hidden there anyway.
            if (_guidedStep > 1)
            {
                _guidedStep--;
                UpdateGuidedStep();
            }
        }

        private void NextStepButton_Click(object sender, EventArgs e)
        {
            // Commit current group box changes
            if (selectedGroupBox != null && HasChanges(selectedGroupBox))
            {
                // Forward navigation stops on invalid input, unlike the Back button.
                if (!CommitChanges(selectedGroupBox))
                    return;  // Validation failed
            }

            // Example: on step 1 of 2 this goes to step 2, and on step 2 it finishes.
            if (_guidedStep < _totalGuidedSteps)
            {
                _guidedStep++;
                UpdateGuidedStep();
            }
            else
            {
                // Last step, finish walkthrough
                _guidedMode = false;
                ResetGroupBoxHighlighting();
                mOkButton.PerformClick();
            }
        }

        /// <summary>
        /// Becomes false once the walkthrough is finished by Next or the skip button.
        /// </summary>
        public bool IsGuidedMode => _guidedMode;

        /// <summary>
        /// components owns the debounce timer. The form's controls are released by the base
        /// Dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components is created in the constructor, so the null check only matters if
            // construction fails before that point.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the five group boxes and their children, and attaches every event handler the
        /// form uses, including Load and Click. cbSizeComboBox offers only the fixed sizes 4 to 32,
        /// and inverterComboBox keeps its items sorted. The MPPT boxes are read-only, the module
        /// value boxes and combiner controls start disabled, and the string length text "25" is
        /// replaced during Load.
        /// </summary>
        private void InitializeComponent()
        {
            lastSavedCableGroupBox = new GroupBox();
            cableSummaryTextBox = new RichTextBox();
            label3 = new Label();
            label2 = new Label();
            label1 = new Label();
            maxVdTextBox = new TextBox();
            safetyFactorTextBox = new TextBox();
            hardwareGroupBox = new GroupBox();
            inverterEditButton = new Button();
            addInverterButton = new Button();
            cbSizeLabel = new Label();
            cbSizeComboBox = new ComboBox();
            cbStringsLabel = new Label();
            cbStringsTextBox = new TextBox();
            combinerBoxCheckBox = new CheckBox();
            panelManufacturer = new Label();
            lblResultCount = new Label();
            cboManufacturer = new ComboBox();
            txtModuleSearch = new TextBox();
            stringPerMpptTextBox = new TextBox();
            stringPerMpptLabel = new Label();
            numMpptTextBox = new TextBox();
            numMpptLabel = new Label();
            inverterComboBox = new ComboBox();
            vocTextBox = new TextBox();
            label15 = new Label();
            label14 = new Label();
            label13 = new Label();
            label12 = new Label();
            label11 = new Label();
            bVocTextBox = new TextBox();
            vpMaxTextBox = new TextBox();
            ipMaxTextBox = new TextBox();
            pMaxTextBox = new TextBox();
            label6 = new Label();
            label5 = new Label();
            lstModules = new ListBox();
            subArrayGroupingGroupBox = new GroupBox();
            panelLayerComboBox = new ComboBox();
            panelLayerLabel = new Label();
            subArrayLayerComboBox = new ComboBox();
            label4 = new Label();
            hideOutlinesCheckBox = new CheckBox();
            stringingGroupBox = new GroupBox();
            label9 = new Label();
            label8 = new Label();
            stringLayerComboBox = new ComboBox();
            tagStyleTextBox = new TextBox();
            stringLengthTextBox = new TextBox();
            stringLengthGroupBox = new GroupBox();
            optimizerRadioButton3 = new RadioButton();
            optimizerRadioButton2 = new RadioButton();
            optimizerRadioButton1 = new RadioButton();
            mOkButton = new Button();
            mCancelButton = new Button();
            lastSavedCableGroupBox.SuspendLayout();
            hardwareGroupBox.SuspendLayout();
            subArrayGroupingGroupBox.SuspendLayout();
            stringingGroupBox.SuspendLayout();
            stringLengthGroupBox.SuspendLayout();
            SuspendLayout();
            // 
            // lastSavedCableGroupBox
            // 
            lastSavedCableGroupBox.Controls.Add(cableSummaryTextBox);
            lastSavedCableGroupBox.Controls.Add(label3);
            lastSavedCableGroupBox.Controls.Add(label2);
            lastSavedCableGroupBox.Controls.Add(label1);
            lastSavedCableGroupBox.Controls.Add(maxVdTextBox);
            lastSavedCableGroupBox.Controls.Add(safetyFactorTextBox);
            lastSavedCableGroupBox.Location = new System.Drawing.Point(12, 12);
            lastSavedCableGroupBox.Name = "lastSavedCableGroupBox";
            lastSavedCableGroupBox.Size = new System.Drawing.Size(302, 141);
            lastSavedCableGroupBox.TabIndex = 0;
            lastSavedCableGroupBox.TabStop = false;
            lastSavedCableGroupBox.Text = "Last saved cable";
            // 
            // cableSummaryTextBox
            // 
            cableSummaryTextBox.Location = new System.Drawing.Point(23, 42);
            cableSummaryTextBox.Name = "cableSummaryTextBox";
            cableSummaryTextBox.Size = new System.Drawing.Size(232, 49);
            cableSummaryTextBox.TabIndex = 10;
            cableSummaryTextBox.Text = "";
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new System.Drawing.Point(158, 107);
            label3.Name = "label3";
            label3.Size = new System.Drawing.Size(46, 13);
            label3.TabIndex = 9;
            label3.Text = "Max Vd:";
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(26, 107);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(70, 13);
            label2.TabIndex = 8;
            label2.Text = "Safety factor:";
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(25, 26);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(81, 13);
            label1.TabIndex = 7;
            label1.Text = "Cable summary:";
            // 
            // maxVdTextBox
            // 
            maxVdTextBox.Location = new System.Drawing.Point(210, 104);
            maxVdTextBox.Name = "maxVdTextBox";
            maxVdTextBox.Size = new System.Drawing.Size(41, 20);
            maxVdTextBox.TabIndex = 6;
            // 
            // safetyFactorTextBox
            // 
            safetyFactorTextBox.Location = new System.Drawing.Point(102, 104);
            safetyFactorTextBox.Name = "safetyFactorTextBox";
            safetyFactorTextBox.Size = new System.Drawing.Size(41, 20);
            safetyFactorTextBox.TabIndex = 5;
            safetyFactorTextBox.TextChanged += safetyFactor_TextChanged;
            // 
            // hardwareGroupBox
            // 
            hardwareGroupBox.Controls.Add(inverterEditButton);
            hardwareGroupBox.Controls.Add(addInverterButton);
            hardwareGroupBox.Controls.Add(cbSizeLabel);
            hardwareGroupBox.Controls.Add(cbSizeComboBox);
            hardwareGroupBox.Controls.Add(cbStringsLabel);
            hardwareGroupBox.Controls.Add(cbStringsTextBox);
            hardwareGroupBox.Controls.Add(combinerBoxCheckBox);
            hardwareGroupBox.Controls.Add(panelManufacturer);
            hardwareGroupBox.Controls.Add(lblResultCount);
            hardwareGroupBox.Controls.Add(cboManufacturer);
            hardwareGroupBox.Controls.Add(txtModuleSearch);
            hardwareGroupBox.Controls.Add(stringPerMpptTextBox);
            hardwareGroupBox.Controls.Add(stringPerMpptLabel);
            hardwareGroupBox.Controls.Add(numMpptTextBox);
            hardwareGroupBox.Controls.Add(numMpptLabel);
            hardwareGroupBox.Controls.Add(inverterComboBox);
            hardwareGroupBox.Controls.Add(vocTextBox);
            hardwareGroupBox.Controls.Add(label15);
            hardwareGroupBox.Controls.Add(label14);
            hardwareGroupBox.Controls.Add(label13);
            hardwareGroupBox.Controls.Add(label12);
            hardwareGroupBox.Controls.Add(label11);
            hardwareGroupBox.Controls.Add(bVocTextBox);
            hardwareGroupBox.Controls.Add(vpMaxTextBox);
            hardwareGroupBox.Controls.Add(ipMaxTextBox);
            hardwareGroupBox.Controls.Add(pMaxTextBox);
            hardwareGroupBox.Controls.Add(label6);
            hardwareGroupBox.Controls.Add(label5);
            hardwareGroupBox.Controls.Add(lstModules);
            hardwareGroupBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
            hardwareGroupBox.Location = new System.Drawing.Point(320, 12);
            hardwareGroupBox.Name = "hardwareGroupBox";
            hardwareGroupBox.Size = new System.Drawing.Size(290, 419);
            hardwareGroupBox.TabIndex = 1;
            hardwareGroupBox.TabStop = false;
            hardwareGroupBox.Text = "Hardware";
            // 
            // inverterEditButton
            // 
            inverterEditButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            inverterEditButton.Location = new System.Drawing.Point(231, 320);
            inverterEditButton.Name = "inverterEditButton";
            inverterEditButton.Size = new System.Drawing.Size(41, 23);
            inverterEditButton.TabIndex = 34;
            inverterEditButton.Text = "New";
            inverterEditButton.UseVisualStyleBackColor = true;
            inverterEditButton.Click += inverterEditButton_Click;
            // 
            // addInverterButton
            // 
            addInverterButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            addInverterButton.Location = new System.Drawing.Point(219, 194);
            addInverterButton.Name = "addInverterButton";
            addInverterButton.Size = new System.Drawing.Size(41, 27);
            addInverterButton.TabIndex = 33;
            addInverterButton.Text = "New";
            addInverterButton.UseVisualStyleBackColor = true;
            addInverterButton.Click += addInverterButton_Click;
            // 
            // cbSizeLabel
            // 
            cbSizeLabel.AutoSize = true;
            cbSizeLabel.Location = new System.Drawing.Point(12, 381);
            cbSizeLabel.Name = "cbSizeLabel";
            cbSizeLabel.Size = new System.Drawing.Size(48, 13);
            cbSizeLabel.TabIndex = 31;
            cbSizeLabel.Text = "CB Size:";
            // 
            // cbSizeComboBox
            // 
            cbSizeComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            cbSizeComboBox.Enabled = false;
            cbSizeComboBox.FormattingEnabled = true;
            cbSizeComboBox.Items.AddRange(new object[] { "4", "6", "8", "12", "16", "24", "32" });
            cbSizeComboBox.Location = new System.Drawing.Point(62, 378);
            cbSizeComboBox.Name = "cbSizeComboBox";
            cbSizeComboBox.Size = new System.Drawing.Size(48, 21);
            cbSizeComboBox.TabIndex = 32;
            // 
            // cbStringsLabel
            // 
            cbStringsLabel.AutoSize = true;
            cbStringsLabel.Location = new System.Drawing.Point(116, 381);
            cbStringsLabel.Name = "cbStringsLabel";
            cbStringsLabel.Size = new System.Drawing.Size(62, 13);
            cbStringsLabel.TabIndex = 33;
            cbStringsLabel.Text = "Strings/CB:";
            // 
            // cbStringsTextBox
            // 
            cbStringsTextBox.Enabled = false;
            cbStringsTextBox.Location = new System.Drawing.Point(180, 378);
            cbStringsTextBox.Name = "cbStringsTextBox";
            cbStringsTextBox.Size = new System.Drawing.Size(34, 20);
            cbStringsTextBox.TabIndex = 34;
            // 
            // combinerBoxCheckBox
            // 
            combinerBoxCheckBox.AutoSize = true;
            combinerBoxCheckBox.Enabled = false;
            combinerBoxCheckBox.Location = new System.Drawing.Point(15, 357);
            combinerBoxCheckBox.Name = "combinerBoxCheckBox";
            combinerBoxCheckBox.Size = new System.Drawing.Size(124, 17);
            combinerBoxCheckBox.TabIndex = 14;
            combinerBoxCheckBox.Text = "Use Combiner Boxes";
            combinerBoxCheckBox.UseVisualStyleBackColor = true;
            combinerBoxCheckBox.CheckedChanged += combinerBoxCheckBox_CheckedChanged;
            // 
            // panelManufacturer
            // 
            panelManufacturer.AutoSize = true;
            panelManufacturer.Location = new System.Drawing.Point(11, 20);
            panelManufacturer.Name = "panelManufacturer";
            panelManufacturer.Size = new System.Drawing.Size(25, 13);
            panelManufacturer.TabIndex = 30;
            panelManufacturer.Text = "Mfr.";
            // 
            // lblResultCount
            // 
            lblResultCount.AutoSize = true;
            lblResultCount.Location = new System.Drawing.Point(50, 177);
            lblResultCount.Margin = new Padding(2, 0, 2, 0);
            lblResultCount.Name = "lblResultCount";
            lblResultCount.Size = new System.Drawing.Size(96, 13);
            lblResultCount.TabIndex = 3;
            lblResultCount.Text = "Showing 0 out of 0";
            // 
            // cboManufacturer
            // 
            cboManufacturer.FormattingEnabled = true;
            cboManufacturer.Location = new System.Drawing.Point(53, 17);
            cboManufacturer.Margin = new Padding(2);
            cboManufacturer.Name = "cboManufacturer";
            cboManufacturer.Size = new System.Drawing.Size(219, 21);
            cboManufacturer.TabIndex = 29;
            cboManufacturer.SelectedIndexChanged += cboManufacturer_SelectedIndexChanged;
            // 
            // txtModuleSearch
            // 
            txtModuleSearch.Location = new System.Drawing.Point(53, 42);
            txtModuleSearch.Margin = new Padding(2);
            txtModuleSearch.Name = "txtModuleSearch";
            txtModuleSearch.Size = new System.Drawing.Size(219, 20);
            txtModuleSearch.TabIndex = 28;
            txtModuleSearch.TextChanged += txtModuleSearch_TextChanged;
            // 
            // stringPerMpptTextBox
            // 
            stringPerMpptTextBox.Location = new System.Drawing.Point(184, 321);
            stringPerMpptTextBox.Name = "stringPerMpptTextBox";
            stringPerMpptTextBox.ReadOnly = true;
            stringPerMpptTextBox.Size = new System.Drawing.Size(29, 20);
            stringPerMpptTextBox.TabIndex = 27;
            // 
            // stringPerMpptLabel
            // 
            stringPerMpptLabel.AutoSize = true;
            stringPerMpptLabel.Location = new System.Drawing.Point(101, 324);
            stringPerMpptLabel.Name = "stringPerMpptLabel";
            stringPerMpptLabel.Size = new System.Drawing.Size(77, 13);
            stringPerMpptLabel.TabIndex = 26;
            stringPerMpptLabel.Text = "Strings/MPPT:";
            // 
            // numMpptTextBox
            // 
            numMpptTextBox.Location = new System.Drawing.Point(70, 320);
            numMpptTextBox.Name = "numMpptTextBox";
            numMpptTextBox.ReadOnly = true;
            numMpptTextBox.Size = new System.Drawing.Size(25, 20);
            numMpptTextBox.TabIndex = 25;
            // 
            // numMpptLabel
            // 
            numMpptLabel.AutoSize = true;
            numMpptLabel.Location = new System.Drawing.Point(15, 324);
            numMpptLabel.Name = "numMpptLabel";
            numMpptLabel.Size = new System.Drawing.Size(45, 13);
            numMpptLabel.TabIndex = 24;
            numMpptLabel.Text = "MPPTs:";
            // 
            // inverterComboBox
            // 
            inverterComboBox.Enabled = false;
            inverterComboBox.FormattingEnabled = true;
            inverterComboBox.Location = new System.Drawing.Point(67, 278);
            inverterComboBox.Name = "inverterComboBox";
            inverterComboBox.Size = new System.Drawing.Size(209, 21);
            inverterComboBox.Sorted = true;
            inverterComboBox.TabIndex = 23;
            inverterComboBox.SelectionChangeCommitted += inverterComboBox_SelectionChangeCommitted;
            inverterComboBox.TextUpdate += inverterComboBox_TextUpdate;
            // 
            // vocTextBox
            // 
            vocTextBox.Enabled = false;
            vocTextBox.Location = new System.Drawing.Point(219, 232);
            vocTextBox.Name = "vocTextBox";
            vocTextBox.Size = new System.Drawing.Size(41, 20);
            vocTextBox.TabIndex = 21;
            // 
            // label15
            // 
            label15.AutoSize = true;
            label15.Location = new System.Drawing.Point(111, 235);
            label15.Name = "label15";
            label15.Size = new System.Drawing.Size(36, 13);
            label15.TabIndex = 20;
            label15.Text = "BVoc:";
            // 
            // label14
            // 
            label14.AutoSize = true;
            label14.Location = new System.Drawing.Point(190, 235);
            label14.Name = "label14";
            label14.Size = new System.Drawing.Size(29, 13);
            label14.TabIndex = 19;
            label14.Text = "Voc:";
            // 
            // label13
            // 
            label13.AutoSize = true;
            label13.Location = new System.Drawing.Point(114, 202);
            label13.Name = "label13";
            label13.Size = new System.Drawing.Size(39, 13);
            label13.TabIndex = 18;
            label13.Text = "IpMax:";
            // 
            // label12
            // 
            label12.AutoSize = true;
            label12.Location = new System.Drawing.Point(19, 203);
            label12.Name = "label12";
            label12.Size = new System.Drawing.Size(43, 13);
            label12.TabIndex = 17;
            label12.Text = "VpMax:";
            // 
            // label11
            // 
            label11.AutoSize = true;
            label11.Location = new System.Drawing.Point(19, 235);
            label11.Name = "label11";
            label11.Size = new System.Drawing.Size(37, 13);
            label11.TabIndex = 10;
            label11.Text = "PMax:";
            // 
            // bVocTextBox
            // 
            bVocTextBox.Enabled = false;
            bVocTextBox.Location = new System.Drawing.Point(143, 232);
            bVocTextBox.Name = "bVocTextBox";
            bVocTextBox.Size = new System.Drawing.Size(41, 20);
            bVocTextBox.TabIndex = 16;
            // 
            // vpMaxTextBox
            // 
            vpMaxTextBox.Enabled = false;
            vpMaxTextBox.Location = new System.Drawing.Point(67, 199);
            vpMaxTextBox.Name = "vpMaxTextBox";
            vpMaxTextBox.Size = new System.Drawing.Size(41, 20);
            vpMaxTextBox.TabIndex = 14;
            // 
            // ipMaxTextBox
            // 
            ipMaxTextBox.Enabled = false;
            ipMaxTextBox.Location = new System.Drawing.Point(159, 199);
            ipMaxTextBox.Name = "ipMaxTextBox";
            ipMaxTextBox.Size = new System.Drawing.Size(41, 20);
            ipMaxTextBox.TabIndex = 13;
            // 
            // pMaxTextBox
            // 
            pMaxTextBox.Enabled = false;
            pMaxTextBox.Location = new System.Drawing.Point(67, 232);
            pMaxTextBox.Name = "pMaxTextBox";
            pMaxTextBox.Size = new System.Drawing.Size(41, 20);
            pMaxTextBox.TabIndex = 10;
            // 
            // label6
            // 
            label6.AutoSize = true;
            label6.Location = new System.Drawing.Point(11, 45);
            label6.Name = "label6";
            label6.Size = new System.Drawing.Size(37, 13);
            label6.TabIndex = 12;
            label6.Text = "Panel:";
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Location = new System.Drawing.Point(15, 281);
            label5.Name = "label5";
            label5.Size = new System.Drawing.Size(46, 13);
            label5.TabIndex = 11;
            label5.Text = "Inverter:";
            // 
            // lstModules
            // 
            lstModules.FormattingEnabled = true;
            lstModules.Location = new System.Drawing.Point(53, 69);
            lstModules.Margin = new Padding(2);
            lstModules.Name = "lstModules";
            lstModules.Size = new System.Drawing.Size(219, 108);
            lstModules.TabIndex = 15;
            lstModules.SelectedIndexChanged += lstModules_SelectedIndexChanged;
            // 
            // subArrayGroupingGroupBox
            // 
            subArrayGroupingGroupBox.Controls.Add(panelLayerComboBox);
            subArrayGroupingGroupBox.Controls.Add(panelLayerLabel);
            subArrayGroupingGroupBox.Controls.Add(subArrayLayerComboBox);
            subArrayGroupingGroupBox.Controls.Add(label4);
            subArrayGroupingGroupBox.Controls.Add(hideOutlinesCheckBox);
            subArrayGroupingGroupBox.Location = new System.Drawing.Point(12, 331);
            subArrayGroupingGroupBox.Name = "subArrayGroupingGroupBox";
            subArrayGroupingGroupBox.Size = new System.Drawing.Size(302, 100);
            subArrayGroupingGroupBox.TabIndex = 1;
            subArrayGroupingGroupBox.TabStop = false;
            subArrayGroupingGroupBox.Text = "Sub-array grouping";
            // 
            // panelLayerComboBox
            // 
            panelLayerComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            panelLayerComboBox.FormattingEnabled = true;
            panelLayerComboBox.Location = new System.Drawing.Point(15, 73);
            panelLayerComboBox.Name = "panelLayerComboBox";
            panelLayerComboBox.Size = new System.Drawing.Size(176, 21);
            panelLayerComboBox.TabIndex = 13;
            // 
            // panelLayerLabel
            // 
            panelLayerLabel.AutoSize = true;
            panelLayerLabel.Location = new System.Drawing.Point(12, 59);
            panelLayerLabel.Name = "panelLayerLabel";
            panelLayerLabel.Size = new System.Drawing.Size(66, 13);
            panelLayerLabel.TabIndex = 12;
            panelLayerLabel.Text = "Panel Layer:";
            // 
            // subArrayLayerComboBox
            // 
            subArrayLayerComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            subArrayLayerComboBox.FormattingEnabled = true;
            subArrayLayerComboBox.Location = new System.Drawing.Point(15, 32);
            subArrayLayerComboBox.Name = "subArrayLayerComboBox";
            subArrayLayerComboBox.Size = new System.Drawing.Size(176, 21);
            subArrayLayerComboBox.TabIndex = 11;
            subArrayLayerComboBox.SelectedIndexChanged += subArrayLayerComboBox_SelectedIndexChanged;
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new System.Drawing.Point(12, 16);
            label4.Name = "label4";
            label4.Size = new System.Drawing.Size(48, 13);
            label4.TabIndex = 10;
            label4.Text = "To layer:";
            // 
            // hideOutlinesCheckBox
            // 
            hideOutlinesCheckBox.AutoSize = true;
            hideOutlinesCheckBox.Location = new System.Drawing.Point(201, 73);
            hideOutlinesCheckBox.Name = "hideOutlinesCheckBox";
            hideOutlinesCheckBox.Size = new System.Drawing.Size(87, 17);
            hideOutlinesCheckBox.TabIndex = 1;
            hideOutlinesCheckBox.Text = "Hide outlines";
            hideOutlinesCheckBox.UseVisualStyleBackColor = true;
            hideOutlinesCheckBox.CheckedChanged += hideOutlines_CheckedChanged;
            // 
            // stringingGroupBox
            // 
            stringingGroupBox.Controls.Add(label9);
            stringingGroupBox.Controls.Add(label8);
            stringingGroupBox.Controls.Add(stringLayerComboBox);
            stringingGroupBox.Controls.Add(tagStyleTextBox);
            stringingGroupBox.Location = new System.Drawing.Point(12, 251);
            stringingGroupBox.Name = "stringingGroupBox";
            stringingGroupBox.Size = new System.Drawing.Size(302, 74);
            stringingGroupBox.TabIndex = 1;
            stringingGroupBox.TabStop = false;
            stringingGroupBox.Text = "Stringing";
            // 
            // label9
            // 
            label9.AutoSize = true;
            label9.Location = new System.Drawing.Point(12, 47);
            label9.Name = "label9";
            label9.Size = new System.Drawing.Size(53, 13);
            label9.TabIndex = 15;
            label9.Text = "Tag style:";
            // 
            // label8
            // 
            label8.AutoSize = true;
            label8.Location = new System.Drawing.Point(12, 19);
            label8.Name = "label8";
            label8.Size = new System.Drawing.Size(48, 13);
            label8.TabIndex = 12;
            label8.Text = "To layer:";
            // 
            // stringLayerComboBox
            // 
            stringLayerComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            stringLayerComboBox.FormattingEnabled = true;
            stringLayerComboBox.Location = new System.Drawing.Point(66, 16);
            stringLayerComboBox.Name = "stringLayerComboBox";
            stringLayerComboBox.Size = new System.Drawing.Size(181, 21);
            stringLayerComboBox.TabIndex = 14;
            // 
            // tagStyleTextBox
            // 
            tagStyleTextBox.Location = new System.Drawing.Point(66, 44);
            tagStyleTextBox.Name = "tagStyleTextBox";
            tagStyleTextBox.ReadOnly = true;
            tagStyleTextBox.Size = new System.Drawing.Size(181, 20);
            tagStyleTextBox.TabIndex = 12;
            // 
            // stringLengthTextBox
            // 
            stringLengthTextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            stringLengthTextBox.Location = new System.Drawing.Point(201, 24);
            stringLengthTextBox.Name = "stringLengthTextBox";
            stringLengthTextBox.Size = new System.Drawing.Size(74, 44);
            stringLengthTextBox.TabIndex = 14;
            stringLengthTextBox.Text = "25";
            stringLengthTextBox.TextAlign = HorizontalAlignment.Center;
            // 
            // stringLengthGroupBox
            // 
            stringLengthGroupBox.Controls.Add(optimizerRadioButton3);
            stringLengthGroupBox.Controls.Add(optimizerRadioButton2);
            stringLengthGroupBox.Controls.Add(optimizerRadioButton1);
            stringLengthGroupBox.Controls.Add(stringLengthTextBox);
            stringLengthGroupBox.Location = new System.Drawing.Point(12, 159);
            stringLengthGroupBox.Name = "stringLengthGroupBox";
            stringLengthGroupBox.Size = new System.Drawing.Size(302, 86);
            stringLengthGroupBox.TabIndex = 2;
            stringLengthGroupBox.TabStop = false;
            stringLengthGroupBox.Text = "String length";
            // 
            // optimizerRadioButton3
            // 
            optimizerRadioButton3.AutoSize = true;
            optimizerRadioButton3.Location = new System.Drawing.Point(78, 59);
            optimizerRadioButton3.Name = "optimizerRadioButton3";
            optimizerRadioButton3.Size = new System.Drawing.Size(88, 17);
            optimizerRadioButton3.TabIndex = 17;
            optimizerRadioButton3.TabStop = true;
            optimizerRadioButton3.Text = "No optimizers";
            optimizerRadioButton3.UseVisualStyleBackColor = true;
            // 
            // optimizerRadioButton2
            // 
            optimizerRadioButton2.AutoSize = true;
            optimizerRadioButton2.Location = new System.Drawing.Point(78, 36);
            optimizerRadioButton2.Name = "optimizerRadioButton2";
            optimizerRadioButton2.Size = new System.Drawing.Size(98, 17);
            optimizerRadioButton2.TabIndex = 16;
            optimizerRadioButton2.TabStop = true;
            optimizerRadioButton2.Text = "2:1 optimization";
            optimizerRadioButton2.UseVisualStyleBackColor = true;
            // 
            // optimizerRadioButton1
            // 
            optimizerRadioButton1.AutoSize = true;
            optimizerRadioButton1.Location = new System.Drawing.Point(78, 13);
            optimizerRadioButton1.Name = "optimizerRadioButton1";
            optimizerRadioButton1.Size = new System.Drawing.Size(98, 17);
            optimizerRadioButton1.TabIndex = 15;
            optimizerRadioButton1.TabStop = true;
            optimizerRadioButton1.Text = "1:1 optimization";
            optimizerRadioButton1.UseVisualStyleBackColor = true;
            // 
            // mOkButton
            // 
            mOkButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            mOkButton.Location = new System.Drawing.Point(454, 437);
            mOkButton.Name = "mOkButton";
            mOkButton.Size = new System.Drawing.Size(75, 23);
            mOkButton.TabIndex = 141;
            mOkButton.Text = "OK";
            mOkButton.UseVisualStyleBackColor = true;
            // 
            // mCancelButton
            // 
            mCancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            mCancelButton.Location = new System.Drawing.Point(535, 437);
            mCancelButton.Name = "mCancelButton";
            mCancelButton.Size = new System.Drawing.Size(75, 23);
            mCancelButton.TabIndex = 142;
            mCancelButton.Text = "Cancel";
            mCancelButton.UseVisualStyleBackColor = true;
            // 
            // SettingsCondensed
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new System.Drawing.Size(622, 480);
            Controls.Add(mOkButton);
            Controls.Add(mCancelButton);
            Controls.Add(stringLengthGroupBox);
            Controls.Add(stringingGroupBox);
            Controls.Add(subArrayGroupingGroupBox);
            Controls.Add(hardwareGroupBox);
            Controls.Add(lastSavedCableGroupBox);
            MinimumSize = new System.Drawing.Size(638, 519);
            Name = "SettingsCondensed";
            Text = "Form1";
            Load += SettingsCondensed_Load;
            Click += SettingsCondensed_Click;
            lastSavedCableGroupBox.ResumeLayout(false);
            lastSavedCableGroupBox.PerformLayout();
            hardwareGroupBox.ResumeLayout(false);
            hardwareGroupBox.PerformLayout();
            subArrayGroupingGroupBox.ResumeLayout(false);
            subArrayGroupingGroupBox.PerformLayout();
            stringingGroupBox.ResumeLayout(false);
            stringingGroupBox.PerformLayout();
            stringLengthGroupBox.ResumeLayout(false);
            stringLengthGroupBox.PerformLayout();
            ResumeLayout(false);
        }

        /// <summary>
        /// Created in the constructor after InitializeComponent. It holds the debounce timer.
        /// </summary>
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// CommitChanges compares these group boxes by reference to choose which settings to save.
        /// </summary>
        public GroupBox lastSavedCableGroupBox;
        public GroupBox hardwareGroupBox;
        public GroupBox subArrayGroupingGroupBox;
        public GroupBox stringingGroupBox;
        public CheckBox hideOutlinesCheckBox;
        public TextBox maxVdTextBox;
        public TextBox safetyFactorTextBox;
        public TextBox tagStyleTextBox;
        public Label label2;
        public Label label1;
        public Label label3;
        public Label label5;
        public Label label4;
        public Label label6;
        public ComboBox subArrayLayerComboBox;
        public ComboBox stringLayerComboBox;
        public Label label9;
        public Label label8;
        public TextBox bVocTextBox;
        public TextBox vpMaxTextBox;
        public TextBox ipMaxTextBox;
        public TextBox pMaxTextBox;
        public TextBox vocTextBox;
        public Label label15;
        public Label label14;
        public Label label13;
        public Label label12;
        public Label label11;
        /// <summary>
        /// Filtered on each keystroke by inverterComboBox_TextUpdate and refilled in full after a
        /// pick.
        /// </summary>
        private ComboBox inverterComboBox;
        public TextBox numMpptTextBox;
        public Label numMpptLabel;
        public TextBox stringPerMpptTextBox;
        public Label stringPerMpptLabel;
        /// <summary>
        /// Its text is saved as NumPanelsInSequence only if it parses as an integer.
        /// </summary>
        public TextBox stringLengthTextBox;
        public GroupBox stringLengthGroupBox;
        private RichTextBox cableSummaryTextBox;
        /// <summary>
        /// Hidden on every Load, with optimizerRadioButton3 checked, so optimization stays off.
        /// </summary>
        private RadioButton optimizerRadioButton2;
        private RadioButton optimizerRadioButton1;
        public Label panelLayerLabel;
        public ComboBox panelLayerComboBox;
        /// <summary>
        /// Ticked, it enables the combiner size and count and disables the inverter fields. Its
        /// state is stored as UseCombinerBox.
        /// </summary>
        public CheckBox combinerBoxCheckBox;
        private TextBox txtModuleSearch;
        private ComboBox cboManufacturer;
        private Label lblResultCount;
        private ListBox lstModules;
        private Label panelManufacturer;
        private Label cbSizeLabel;
        /// <summary>
        /// A DropDownList, so its text is empty or one of the fixed box sizes.
        /// </summary>
        private ComboBox cbSizeComboBox;
        private Label cbStringsLabel;
        private TextBox cbStringsTextBox;
        /// <summary>
        /// Despite the name, this button toggles module edit mode through TogglePanelLock.
        /// </summary>
        private Button addInverterButton;
        /// <summary>
        /// Clicked in code to finish the guided walkthrough.
        /// </summary>
        private Button mOkButton;
        private Button mCancelButton;
        private RadioButton optimizerRadioButton3;
        /// <summary>
        /// Opens InverterDataForm and then reloads the inverter names.
        /// </summary>
        private Button inverterEditButton;
    }
}
