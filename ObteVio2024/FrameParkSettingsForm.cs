/*
 * Edits the frame presets held in a FramePresetStore through a tabbed dialog, working on a deep
 * copy of the selected preset in _working so that edits reach the store only when OK is pressed.
 * Every field change flows through OnFieldChanged into _working and then through RefreshDerived,
 * which updates the computed read-outs, the tracker-pack check, the Tracker tab's presence and the
 * preview panel. The _loadingPreset flag is raised while code fills the controls, so the change
 * handlers do not write half-loaded values back into _working. On OK, tracker settings are
 * validated and the preset is saved and made active. If the module specs changed, the user may
 * choose to queue a LEAFGENERATE command in the active AutoCAD document.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;

namespace ObteVio
{
    public partial class FrameParkSettingsForm : Form
    {

        /// <summary>
        /// Source of presets for listing, saving, deleting, import/export and the active-preset
        /// marker. It is set once in the constructor and is never null after that.
        /// </summary>
        private readonly FramePresetStore _store;
        /// <summary>
        /// Detached copy of the preset being edited. It is replaced on every preset load, changed
        /// by the field handlers and handed to the store only in OnOkClicked.
        /// </summary>
        private FramePreset _working;
        /// <summary>
        /// While true, OnFieldChanged, OnColorChanged and OnPresetSelectionChanged return early. It
        /// is raised around every block that fills controls from code.
        /// </summary>
        private bool _loadingPreset;

        // Tracker tab (own tab so the legacy "Frame creation" tab stays untouched).
        private System.Windows.Forms.TabPage _tabTracker;
        /// <summary>
        /// Tracker-tab inputs, created by BuildTrackerTab before the constructor wires any handler.
        /// OnFieldChanged parses their text leniently and ValidateTrackerFields parses it strictly.
        /// </summary>
        private System.Windows.Forms.TextBox _txtAxisAzimuth;
        private System.Windows.Forms.TextBox _txtRomMin;
        private System.Windows.Forms.TextBox _txtRomMax;
        private System.Windows.Forms.TextBox _txtHeightLow;
        private System.Windows.Forms.TextBox _txtHeightHigh;
        private System.Windows.Forms.TextBox _txtMaxNsSlope;
        private System.Windows.Forms.TextBox _txtMaxEwSlope;

        // Custom tracker-pack tab.
        private System.Windows.Forms.TabPage _tabTrackerPack;
        /// <summary>
        /// One row per pack segment, with a Kind combo cell and a Count text cell.
        /// ReadTrackerPackFromFields rebuilds the segment list from these rows in display order.
        /// </summary>
        private System.Windows.Forms.DataGridView _gridTrackerPack;
        private System.Windows.Forms.TextBox _txtPackJointGap;
        private System.Windows.Forms.TextBox _txtPackMotorGap;
        private System.Windows.Forms.CheckBox _chkPackMotorEnabled;
        private System.Windows.Forms.CheckBox _chkPackJointPiles;
        private System.Windows.Forms.Label _lblPackPreview;
        private System.Windows.Forms.Label _lblPackError;
        private System.Windows.Forms.Button _btnPackAdd;
        private System.Windows.Forms.Button _btnPackRemove;
        private System.Windows.Forms.Button _btnPackUp;
        private System.Windows.Forms.Button _btnPackDown;

        // Frame colour (ACI) control + preset import/export buttons.
        private System.Windows.Forms.NumericUpDown _numColorAci;
        /// <summary>
        /// Filled by UpdateSwatch from the value in _numColorAci.
        /// </summary>
        private System.Windows.Forms.Panel _swatchColor;
        private System.Windows.Forms.Label _lblColor;
        /// <summary>
        /// Export writes the store to a file; Import replaces presets and Append adds to them, both
        /// through OnImportPresets.
        /// </summary>
        private System.Windows.Forms.Button _btnExportPresets;
        private System.Windows.Forms.Button _btnImportPresets;
        private System.Windows.Forms.Button _btnAppendPresets;

        // Baseline module values captured when a preset is loaded - used to detect a module change so
        // we can prompt for a LEAFGENERATE regen right after save (otherwise BOM + shading analysis
        // will run against the new sizes while the geometry on screen still shows the old modules).
        private double _baselineModuleLength;
        /// <summary>
        /// Compared with _working in OnOkClicked: the lengths within a 1e-6 tolerance, the power as
        /// an exact integer.
        /// </summary>
        private double _baselineModuleWidth;
        private double _baselineModuleThickness;
        private int _baselineModulePower;

        // Default ctor used by AutoCAD/regression UI tasks; tests can still inject a store.
        public FrameParkSettingsForm() : this(new FramePresetStore())
        {
        }

        // Test/UI seam: callers (UI tasks and commands) can inject a store.
        public FrameParkSettingsForm(FramePresetStore store)
        {
            // The null check runs before any control is built, so a missing store fails at once
            // with ArgumentNullException.
            _store = store ?? throw new ArgumentNullException(nameof(store));
            // The Build* helpers below attach to controls that InitializeComponent creates
            // (tabControlMain, grpFrame and the form itself), so they must run after it.
            InitializeComponent();
            BuildTrackerTab();
            BuildTrackerPackTab();
            BuildColorControl();
            BuildPresetIoButtons();

            // Populate framing types / orientations in the right order for the ComboBox.
            cmbFramingType.Items.AddRange(new object[] { "Fixed tilt", "Single-axis tracker", "East-west" });
            // The item order must follow the numeric values of FramingType and ModuleOrientation.
            // LoadPresetIntoFields sets SelectedIndex from the enum cast to int, and
            // OnFieldChanged casts the index back. The items must also exist before the first load
            // sets those indices.
            cmbOrientation.Items.AddRange(new object[] { "Portrait", "Landscape" });

            // The first load happens before any change handler is attached, so filling the
            // controls here cannot echo back into _working.
            ReloadPresetCombo(_store.GetActive().Name);

            // A selection change loads another preset and discards unsaved edits in _working. Add,
            // duplicate and delete each go through the store and then rebuild the combo.
            cmbPreset.SelectedIndexChanged += (s, e) => OnPresetSelectionChanged();
            btnAddPreset.Click += (s, e) => OnAddPreset();
            btnDuplicatePreset.Click += (s, e) => OnDuplicatePreset();
            btnDeletePreset.Click += (s, e) => OnDeletePreset();

            // Every editable field routes to OnFieldChanged, which re-reads all fields at once
            // rather than only the one that changed.
            cmbFramingType.SelectedIndexChanged += (s, e) => OnFieldChanged();
            cmbOrientation.SelectedIndexChanged += (s, e) => OnFieldChanged();
            txtModuleLength.TextChanged += (s, e) => OnFieldChanged();
            txtModuleWidth.TextChanged += (s, e) => OnFieldChanged();
            txtModuleThickness.TextChanged += (s, e) => OnFieldChanged();
            txtModulePower.TextChanged += (s, e) => OnFieldChanged();
            txtRows.TextChanged += (s, e) => OnFieldChanged();
            txtColumns.TextChanged += (s, e) => OnFieldChanged();
            txtTilt.TextChanged += (s, e) => OnFieldChanged();
            txtHGap.TextChanged += (s, e) => OnFieldChanged();
            txtVGap.TextChanged += (s, e) => OnFieldChanged();
            // Piling - also flows through OnFieldChanged so PilesPerFrame display stays in sync.
            txtPilingHCount.TextChanged += (s, e) => OnFieldChanged();
            txtPilingVCount.TextChanged += (s, e) => OnFieldChanged();
            txtPilingDiameter.TextChanged += (s, e) => OnFieldChanged();
            txtPilingDepth.TextChanged += (s, e) => OnFieldChanged();
            // Tracker tab fields - OnFieldChanged writes them through to the _working preset.
            _txtAxisAzimuth.TextChanged += (s, e) => OnFieldChanged();
            _txtRomMin.TextChanged += (s, e) => OnFieldChanged();
            _txtRomMax.TextChanged += (s, e) => OnFieldChanged();
            _txtHeightLow.TextChanged += (s, e) => OnFieldChanged();
            _txtHeightHigh.TextChanged += (s, e) => OnFieldChanged();
            _txtMaxNsSlope.TextChanged += (s, e) => OnFieldChanged();
            _txtMaxEwSlope.TextChanged += (s, e) => OnFieldChanged();
            // Pack tab controls.
            _txtPackJointGap.TextChanged += (s, e) => OnFieldChanged();
            _txtPackMotorGap.TextChanged += (s, e) => OnFieldChanged();
            _chkPackMotorEnabled.CheckedChanged += (s, e) => OnFieldChanged();
            _chkPackJointPiles.CheckedChanged += (s, e) => OnFieldChanged();
            _btnPackAdd.Click += (s, e) => AddTrackerPackRow();
            _btnPackRemove.Click += (s, e) => RemoveSelectedTrackerPackRow();
            _btnPackUp.Click += (s, e) => MoveSelectedTrackerPackRow(-1);
            _btnPackDown.Click += (s, e) => MoveSelectedTrackerPackRow(1);
            // A combo-box cell normally keeps its new value pending until the cell loses focus.
            // Committing as soon as the cell turns dirty makes CellValueChanged fire right after a
            // Kind pick, so the pack preview updates immediately.
            _gridTrackerPack.CurrentCellDirtyStateChanged += (s, e) =>
            {
                if (_gridTrackerPack.IsCurrentCellDirty)
                    _gridTrackerPack.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            _gridTrackerPack.CellValueChanged += (s, e) => OnFieldChanged();
            // Covers rows removed by the grid itself. The Remove and Move buttons also call
            // ReadTrackerPackFromFields directly.
            _gridTrackerPack.RowsRemoved += (s, e) => OnFieldChanged();
            pnlPreview.Paint += PnlPreview_Paint;
            // btnOK carries DialogResult.OK, so the form closes after this handler unless
            // OnOkClicked resets DialogResult to None.
            btnOK.Click += (s, e) => OnOkClicked();
        }

        /// <summary>
        /// Builds the Tracker tab programmatically (the main designer file stays untouched).
        /// The tab is hidden until Framing type = Single-axis tracker — see OnFieldChanged.
        /// </summary>
        private void BuildTrackerTab()
        {
            // The page is built here but not added to tabControlMain. UpdateTrackerTabVisibility
            // inserts or removes it each time RefreshDerived runs.
            _tabTracker = new System.Windows.Forms.TabPage
            {
                Name = "tabTracker",
                Text = "Tracker",
                UseVisualStyleBackColor = true,
                Padding = new Padding(3)
            };

            var grp = new System.Windows.Forms.GroupBox
            {
                Text = "Single-axis tracker geometry",
                Location = new Point(10, 10),
                Size = new Size(390, 190)
            };

            // Each call puts a label at (x, y + 3) and its box right after it at x + labelWidth.
            // For example, the azimuth box starts at 12 + 135 = 147 and is 70 px wide. The
            // right-hand column starts at x = 205.
            _txtAxisAzimuth = AddTrackerBox(grp, "Axis azimuth (deg):", 12, 28, 135, 70);
            _txtRomMin = AddTrackerBox(grp, "ROM min (deg):", 12, 62, 120, 60);
            _txtRomMax = AddTrackerBox(grp, "ROM max (deg):", 205, 62, 120, 60);
            _txtHeightLow = AddTrackerBox(grp, "Height at low pose (m):", 12, 96, 135, 60);
            _txtHeightHigh = AddTrackerBox(grp, "Height at high pose (m):", 205, 96, 140, 40);
            _txtMaxNsSlope = AddTrackerBox(grp, "Max N/S slope (%):", 12, 130, 135, 60);
            _txtMaxEwSlope = AddTrackerBox(grp, "Max E/W rack-to-rack (%):", 205, 130, 158, 22);

            // AddTrackerBox returns unnamed boxes, so names are assigned here in the same txt…
            // style as the designer controls.
            _txtAxisAzimuth.Name = "txtAxisAzimuth";
            _txtRomMin.Name = "txtRomMin";
            _txtRomMax.Name = "txtRomMax";
            _txtHeightLow.Name = "txtHeightLow";
            _txtHeightHigh.Name = "txtHeightHigh";
            _txtMaxNsSlope.Name = "txtMaxNsSlope";
            _txtMaxEwSlope.Name = "txtMaxEwSlope";

            // The group box carries all seven label/box pairs, so adding it attaches the whole set
            // to the page.
            _tabTracker.Controls.Add(grp);
        }

        /// <summary>
        /// Builds the Tracker pack tab programmatically. The tab is hidden unless tracker type is
        /// selected, matching the Tracker tab visibility rule.
        /// </summary>
        private void BuildTrackerPackTab()
        {
            _tabTrackerPack = new System.Windows.Forms.TabPage
            {
                Name = "tabTrackerPack",
                Text = "Tracker pack",
                UseVisualStyleBackColor = true,
                Padding = new Padding(3)
            };

            // Users cannot add or delete rows in the grid, so rows change only through the Add,
            // Remove and Move buttons. Single full-row selection gives those buttons exactly one
            // SelectedRows[0] to act on.
            _gridTrackerPack = new DataGridView
            {
                Name = "gridTrackerPack",
                Location = new Point(10, 10),
                Size = new Size(285, 250),
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            var kindColumn = new DataGridViewComboBoxColumn
            {
                Name = "Kind",
                HeaderText = "Kind",
                FlatStyle = FlatStyle.Flat
            };
            // Kind cells hold enum names as strings. LoadTrackerPackIntoFields writes
            // seg.Kind.ToString() and ReadTrackerPackFromFields parses the text back with
            // TryParsePackKind, so cell values match these items.
            kindColumn.Items.AddRange(new object[] { PackSegmentKind.Modules.ToString(), PackSegmentKind.JointGap.ToString(), PackSegmentKind.Motor.ToString() });
            // Count is free text. ReadTrackerPackFromFields parses it with a default that depends
            // on the row's kind.
            var countColumn = new DataGridViewTextBoxColumn
            {
                Name = "Count",
                HeaderText = "Count"
            };
            _gridTrackerPack.Columns.Add(kindColumn);
            _gridTrackerPack.Columns.Add(countColumn);

            // The buttons sit to the right of the grid, whose right edge is at 10 + 285 = 295.
            _btnPackAdd = new Button { Text = "Add row", Location = new Point(305, 10), Size = new Size(85, 26) };
            _btnPackRemove = new Button { Text = "Remove", Location = new Point(305, 42), Size = new Size(85, 26) };
            _btnPackUp = new Button { Text = "Move up", Location = new Point(305, 84), Size = new Size(85, 26) };
            _btnPackDown = new Button { Text = "Move down", Location = new Point(305, 116), Size = new Size(85, 26) };

            AddPackLabel("Joint gap (m):", 10, 275);
            _txtPackJointGap = new TextBox { Name = "txtPackJointGap", Location = new Point(120, 272), Size = new Size(70, 23) };
            AddPackLabel("Motor gap (m):", 210, 275);
            _txtPackMotorGap = new TextBox { Name = "txtPackMotorGap", Location = new Point(315, 272), Size = new Size(70, 23) };

            _chkPackMotorEnabled = new CheckBox { Name = "chkPackMotorEnabled", Text = "Motor gap enabled", Location = new Point(10, 305), Size = new Size(160, 24) };
            _chkPackJointPiles = new CheckBox { Name = "chkPackJointPiles", Text = "Place piles at joints", Location = new Point(190, 305), Size = new Size(170, 24) };
            // With AutoSize off, a long preview string is clipped to the 380×24 area instead of
            // resizing the label.
            _lblPackPreview = new Label { Name = "lblPackPreview", AutoSize = false, Location = new Point(10, 340), Size = new Size(380, 24) };
            // Stays empty while the pack is valid. ValidateTrackerPack writes the mismatch message
            // here.
            _lblPackError = new Label { Name = "lblPackError", AutoSize = false, ForeColor = Color.Firebrick, Location = new Point(10, 365), Size = new Size(380, 40) };

            _tabTrackerPack.Controls.Add(_gridTrackerPack);
            _tabTrackerPack.Controls.Add(_btnPackAdd);
            _tabTrackerPack.Controls.Add(_btnPackRemove);
            _tabTrackerPack.Controls.Add(_btnPackUp);
            _tabTrackerPack.Controls.Add(_btnPackDown);
            _tabTrackerPack.Controls.Add(_txtPackJointGap);
            _tabTrackerPack.Controls.Add(_txtPackMotorGap);
            _tabTrackerPack.Controls.Add(_chkPackMotorEnabled);
            _tabTrackerPack.Controls.Add(_chkPackJointPiles);
            _tabTrackerPack.Controls.Add(_lblPackPreview);
            _tabTrackerPack.Controls.Add(_lblPackError);

            // Unlike the Tracker tab, this page is inserted once: just before Custom piling, or at
            // the end if that tab is missing.
            int insert = tabControlMain.TabPages.Contains(tabCustomPiling)
                ? tabControlMain.TabPages.IndexOf(tabCustomPiling)
                : tabControlMain.TabPages.Count;
            tabControlMain.TabPages.Insert(insert, _tabTrackerPack);
        }

        private void AddPackLabel(string text, int x, int y)
        {
            // Labels are shifted 3 px down so their text lines up with the 23 px text boxes placed
            // at the unshifted y.
            _tabTrackerPack.Controls.Add(new Label { Text = text, AutoSize = true, Location = new Point(x, y + 3) });
        }

        /// <summary>
        /// Adds the Frame-colour (ACI index) control and its swatch. The control lives on the already-generated
        /// Frame creation group box (named grpFrame), so it reuses the existing labelling/spacing.
        /// </summary>
        private void BuildColorControl()
        {
            // Placed at y = 218, below the frame-power row at y = 182, inside grpFrame, whose 255
            // px height leaves room for it.
            _lblColor = new Label { Text = "Frame colour (ACI):", AutoSize = true, Location = new Point(12, 218) };
            // The 1–255 range matches the AutoCAD Color Index. The start value 7 is also the
            // fallback LoadPresetIntoFields uses for stored values outside that range.
            _numColorAci = new NumericUpDown
            {
                Name = "numColorAci", Location = new Point(140, 215), Size = new Size(60, 23),
                Minimum = 1, Maximum = 255, Value = 7
            };
            _swatchColor = new Panel
            {
                Name = "swatchColor", Location = new Point(210, 215), Size = new Size(40, 23),
                BorderStyle = BorderStyle.FixedSingle
            };
            grpFrame.Controls.Add(_lblColor);
            grpFrame.Controls.Add(_numColorAci);
            grpFrame.Controls.Add(_swatchColor);
            _numColorAci.ValueChanged += (s, e) => OnColorChanged();
            // Paints the swatch for the start value 7 before any preset is loaded.
            UpdateSwatch();
        }

        private void OnColorChanged()
        {
            // The swatch is refreshed even during a preset load so it always matches the control.
            // _working is written only for user changes.
            UpdateSwatch();
            if (_loadingPreset || _working == null) return;
            _working.ColorIndex = (int)_numColorAci.Value;
        }

        // Swatch is a coarse preview - Color.FromColorIndex(ByLayer, n) is the real answer but
        // would require an AutoCAD runtime to draw, so use a small fixed mapping for the common idx.
        private void UpdateSwatch()
        {
            // Guard for calls made before BuildColorControl has created both controls.
            if (_swatchColor == null || _numColorAci == null) return;
            // Indexes 1–9 get an approximate system colour. Any other index, for example 42, falls
            // to DimGray.
            switch ((int)_numColorAci.Value)
            {
                case 1: _swatchColor.BackColor = Color.Red; break;
                case 2: _swatchColor.BackColor = Color.Yellow; break;
                case 3: _swatchColor.BackColor = Color.Lime; break;
                case 4: _swatchColor.BackColor = Color.Cyan; break;
                case 5: _swatchColor.BackColor = Color.Blue; break;
                case 6: _swatchColor.BackColor = Color.Magenta; break;
                case 7: _swatchColor.BackColor = Color.White; break;
                case 8: _swatchColor.BackColor = Color.Gray; break;
                case 9: _swatchColor.BackColor = Color.LightGray; break;
                default: _swatchColor.BackColor = Color.DimGray; break;
            }
        }

        // Presets Import / Export buttons placed along the bottom edge so they don't
        // collide with OK / Cancel. Forward to FramePresetStore.ExportToFile / ImportFromFile.
        private void BuildPresetIoButtons()
        {
            // The three buttons sit at x = 12, 103 and 194 on the row that OK and Cancel share at
            // y = 485, left of OK at x = 545.
            _btnExportPresets = new Button { Text = "Export…", Location = new Point(12, 485), Size = new Size(85, 28) };
            _btnImportPresets = new Button { Text = "Import…", Location = new Point(103, 485), Size = new Size(85, 28) };
            _btnAppendPresets = new Button { Text = "Append…", Location = new Point(194, 485), Size = new Size(85, 28) };
            Controls.Add(_btnExportPresets);
            Controls.Add(_btnImportPresets);
            Controls.Add(_btnAppendPresets);
            _btnExportPresets.Click += (s, e) => OnExportPresets();
            _btnImportPresets.Click += (s, e) => OnImportPresets(append: false);
            _btnAppendPresets.Click += (s, e) => OnImportPresets(append: true);
        }

        /// <summary>
        /// Returns quietly if the save dialog is cancelled. Any exception from the store is shown
        /// as a warning and the dialog stays open.
        /// </summary>
        private void OnExportPresets()
        {
            using (var dlg = new SaveFileDialog
            {
                Filter = "Frame presets (*.json)|*.json|All files (*.*)|*.*",
                FileName = "frame_presets_export.json",
                Title = "Export frame presets"
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // The count in the message comes from the store's List(), not from this call.
                    _store.ExportToFile(dlg.FileName, null);
                    MessageBox.Show(this, $"Exported {_store.List().Count} preset(s) to:\n{dlg.FileName}",
                        "Frame & park settings", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Export failed: " + ex.Message, "Frame & park settings",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Replace mode asks for confirmation first and Append does not. On success the combo is
        /// rebuilt, which reloads _working from the store and discards unsaved edits.
        /// </summary>
        private void OnImportPresets(bool append)
        {
            using (var dlg = new OpenFileDialog
            {
                Filter = "Frame presets (*.json)|*.json|All files (*.*)|*.*",
                Title = append ? "Append frame presets" : "Import frame presets (replace)"
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                if (!append)
                {
                    var confirm = MessageBox.Show(this,
                        "Replace all presets (except Default) with the file's presets?",
                        "Import frame presets", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (confirm != DialogResult.Yes) return;
                }
                try
                {
                    // The combo is rebuilt around whichever preset the store
                    // now marks active.
                    int n = _store.ImportFromFile(dlg.FileName, append: append);
                    // The store's active name after the import decides which preset the fields
                    // show. ReloadPresetCombo falls back to the first entry if that name is not
                    // listed.
                    ReloadPresetCombo(_store.GetActive().Name);
                    MessageBox.Show(this, $"{(append ? "Appended" : "Imported")} {n} preset(s).", "Frame & park settings",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Import failed: " + ex.Message, "Frame & park settings",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Label and box share the same y; the box's left edge is the label's left edge plus
        /// labelWidth. The caller receives only the box, so the label is never referenced again.
        /// </summary>
        private static TextBox AddTrackerBox(Control parent, string label, int x, int y,
            int labelWidth, int boxWidth)
        {
            var lbl = new Label
            {
                Text = label,
                AutoSize = false,
                Location = new Point(x, y + 3),
                Size = new Size(labelWidth, 22),
                TextAlign = ContentAlignment.MiddleLeft
            };
            var box = new TextBox
            {
                Location = new Point(x + labelWidth, y),
                Size = new Size(boxWidth, 23)
            };
            parent.Controls.Add(lbl);
            parent.Controls.Add(box);
            return box;
        }

        /// <summary>
        /// The Tracker tab only shows while the working preset's framing type is "Single-axis
        /// tracker" — keeping the tracker fields out of the way for fixed-tilt / east-west users.
        /// </summary>
        private void UpdateTrackerTabVisibility()
        {
            // Guard for calls made before BuildTrackerTab has run.
            if (_tabTracker == null || tabControlMain == null) return;
            // A null _working gives false, so with nothing loaded the tab is removed or stays
            // hidden.
            bool isTracker = _working?.FramingType == FramingType.SingleAxisTracker;
            bool shown = tabControlMain.TabPages.Contains(_tabTracker);
            // The page moves only when the state changes, so RefreshDerived can call this on every
            // keystroke without re-inserting it.
            if (isTracker && !shown)
            {
                // Insert ahead of the tracker pack tab (or the custom piling tab) so the tracker tabs sit together.
                int insert = tabControlMain.TabPages.Contains(_tabTrackerPack)
                    ? tabControlMain.TabPages.IndexOf(_tabTrackerPack)
                    : tabControlMain.TabPages.Contains(tabCustomPiling)
                        ? tabControlMain.TabPages.IndexOf(tabCustomPiling)
                        : tabControlMain.TabPages.Count;
                tabControlMain.TabPages.Insert(insert, _tabTracker);
            }
            else if (!isTracker && shown)
            {
                // Selection moves to Frame creation before the page is removed, so the visible
                // page is never the one being taken out.
                if (tabControlMain.SelectedTab == _tabTracker) tabControlMain.SelectedTab = tabFrameCreation;
                tabControlMain.TabPages.Remove(_tabTracker);
            }
        }

        /// <summary>
        /// Rebuilds the preset list and loads the preset whose name matches selectName. The flag
        /// keeps the index changes raised during the rebuild from loading anything.
        /// </summary>
        private void ReloadPresetCombo(string selectName)
        {
            _loadingPreset = true;
            cmbPreset.Items.Clear();
            // Names are sorted case-insensitively, for example "alpha", "Beta", "Default".
            foreach (var n in _store.List().Select(p => p.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            {
                cmbPreset.Items.Add(n);
            }
            // IndexOf uses string equality, so the match is case-sensitive. An unknown name
            // selects the first entry.
            int idx = cmbPreset.Items.IndexOf(selectName);
            cmbPreset.SelectedIndex = idx >= 0 ? idx : 0;
            _loadingPreset = false;
            // The load is called explicitly after the flag drops, because the SelectedIndexChanged
            // raised above was ignored and does not fire at all when the index stays the same.
            LoadPresetIntoFields((string)cmbPreset.SelectedItem);
        }

        private void LoadPresetIntoFields(string name)
        {
            // An unknown or deleted name falls back to the store's active preset.
            var src = _store.Get(name) ?? _store.GetActive();
            // Work on a copy so Cancel truly reverts.
            _working = Clone(src);
            // Baseline the module specs so OnOkClicked can detect whether the user changed a module
            // dimension/power and prompt for a regen afterwards.
            _baselineModuleLength = _working.ModuleLengthM;
            _baselineModuleWidth = _working.ModuleWidthM;
            _baselineModuleThickness = _working.ModuleThicknessM;
            _baselineModulePower = _working.ModulePowerWp;

            // The flag stays up until every control is filled. Otherwise the first TextChanged
            // would run OnFieldChanged and copy the still-old text of the other boxes into the new
            // _working.
            _loadingPreset = true;
            txtModuleLength.Text = _working.ModuleLengthM.ToString(CultureInfo.InvariantCulture);
            txtModuleWidth.Text = _working.ModuleWidthM.ToString(CultureInfo.InvariantCulture);
            txtModuleThickness.Text = _working.ModuleThicknessM.ToString(CultureInfo.InvariantCulture);
            txtModulePower.Text = _working.ModulePowerWp.ToString(CultureInfo.InvariantCulture);
            // The enum value is used directly as the index, which relies on the combo order set in
            // the constructor.
            cmbFramingType.SelectedIndex = (int)_working.FramingType;
            cmbOrientation.SelectedIndex = (int)_working.Orientation;
            txtRows.Text = _working.Rows.ToString(CultureInfo.InvariantCulture);
            txtColumns.Text = _working.Columns.ToString(CultureInfo.InvariantCulture);
            txtTilt.Text = _working.TiltDegrees.ToString(CultureInfo.InvariantCulture);
            txtHGap.Text = _working.HorizontalGapM.ToString(CultureInfo.InvariantCulture);
            txtVGap.Text = _working.VerticalGapM.ToString(CultureInfo.InvariantCulture);
            // A preset without piling gets a default PilingConfig on the copy, so the piling boxes
            // and OnFieldChanged never see null.
            if (_working.Piling == null) _working.Piling = new PilingConfig();
            txtPilingHCount.Text = _working.Piling.HorizontalPolesPerFrame.ToString(CultureInfo.InvariantCulture);
            txtPilingVCount.Text = _working.Piling.VerticalPolesPerGroup.ToString(CultureInfo.InvariantCulture);
            txtPilingDiameter.Text = _working.Piling.PileDiameterM.ToString(CultureInfo.InvariantCulture);
            txtPilingDepth.Text = _working.Piling.PileDepthM.ToString(CultureInfo.InvariantCulture);
            _txtAxisAzimuth.Text = _working.AxisAzimuthDeg.ToString(CultureInfo.InvariantCulture);
            _txtRomMin.Text = _working.RomMinDeg.ToString(CultureInfo.InvariantCulture);
            _txtRomMax.Text = _working.RomMaxDeg.ToString(CultureInfo.InvariantCulture);
            _txtHeightLow.Text = _working.HeightAtLowPoseM.ToString(CultureInfo.InvariantCulture);
            _txtHeightHigh.Text = _working.HeightAtHighPoseM.ToString(CultureInfo.InvariantCulture);
            _txtMaxNsSlope.Text = _working.MaxNsSlopePct.ToString(CultureInfo.InvariantCulture);
            _txtMaxEwSlope.Text = _working.MaxRowToRowEwSlopePct.ToString(CultureInfo.InvariantCulture);
            // Fills the pack grid, gap boxes and check boxes. Their change events are ignored
            // while the flag is up.
            LoadTrackerPackIntoFields(_working.TrackerPack);
            if (_numColorAci != null)
            {
                int ci = _working.ColorIndex;
                // NumericUpDown.Value throws for values outside 1–255, so a stored 0 or 300
                // becomes 7. The replacement is also written to _working, so it is saved that way.
                if (ci < 1 || ci > 255) ci = 7;
                _working.ColorIndex = ci;
                _numColorAci.Value = ci;
            }
            UpdateSwatch();
            _loadingPreset = false;
            // One refresh after all fields are set, instead of one per control.
            RefreshDerived();
        }

        private void OnPresetSelectionChanged()
        {
            // Ignores the SelectedIndexChanged raised while ReloadPresetCombo rebuilds the list.
            if (_loadingPreset) return;
            var name = cmbPreset.SelectedItem as string;
            if (string.IsNullOrEmpty(name)) return;
            LoadPresetIntoFields(name);
        }

        /// <summary>
        /// Reads the current field content into <see cref="_working"/>. We do this on every
        /// change (rather than only on OK) so the live preview reflects what the user has typed.
        /// </summary>
        private void OnFieldChanged()
        {
            // Also does nothing before the first preset load.
            if (_loadingPreset || _working == null) return;
            // Each ParseDouble falls back to the current _working value. Text that does not parse
            // in invariant culture, such as "1,2" or an empty box, leaves the value unchanged
            // instead of zeroing it.
            _working.ModuleLengthM = ParseDouble(txtModuleLength.Text, _working.ModuleLengthM);
            _working.ModuleWidthM = ParseDouble(txtModuleWidth.Text, _working.ModuleWidthM);
            _working.ModuleThicknessM = ParseDouble(txtModuleThickness.Text, _working.ModuleThicknessM);
            // Integer fields are rounded from a parsed double: "3.6" becomes 4, and "2.5" becomes
            // 2 under Math.Round's default round-half-to-even.
            _working.ModulePowerWp = (int)Math.Round(ParseDouble(txtModulePower.Text, _working.ModulePowerWp));
            // SelectedIndex is -1 when nothing is selected, and Math.Max maps that to 0, the first
            // enum value.
            _working.FramingType = (FramingType)Math.Max(0, cmbFramingType.SelectedIndex);
            _working.Orientation = (ModuleOrientation)Math.Max(0, cmbOrientation.SelectedIndex);
            _working.Rows = (int)Math.Round(ParseDouble(txtRows.Text, _working.Rows));
            _working.Columns = (int)Math.Round(ParseDouble(txtColumns.Text, _working.Columns));
            _working.TiltDegrees = ParseDouble(txtTilt.Text, _working.TiltDegrees);
            _working.HorizontalGapM = ParseDouble(txtHGap.Text, _working.HorizontalGapM);
            _working.VerticalGapM = ParseDouble(txtVGap.Text, _working.VerticalGapM);
            _working.AxisAzimuthDeg = ParseDouble(_txtAxisAzimuth.Text, _working.AxisAzimuthDeg);
            _working.RomMinDeg = ParseDouble(_txtRomMin.Text, _working.RomMinDeg);
            _working.RomMaxDeg = ParseDouble(_txtRomMax.Text, _working.RomMaxDeg);
            _working.HeightAtLowPoseM = ParseDouble(_txtHeightLow.Text, _working.HeightAtLowPoseM);
            _working.HeightAtHighPoseM = ParseDouble(_txtHeightHigh.Text, _working.HeightAtHighPoseM);
            _working.MaxNsSlopePct = ParseDouble(_txtMaxNsSlope.Text, _working.MaxNsSlopePct);
            _working.MaxRowToRowEwSlopePct = ParseDouble(_txtMaxEwSlope.Text, _working.MaxRowToRowEwSlopePct);
            // The axial and cross-axis limits have no boxes of their own; they are kept equal to
            // the N/S and E/W values.
            _working.MaxAxialSlopePct = _working.MaxNsSlopePct;
            _working.MaxCrossAxisSlopePct = _working.MaxRowToRowEwSlopePct;
            if (_working.Piling == null) _working.Piling = new PilingConfig();
            // Pole counts are floored at 1, so "0" or "-3" stores 1 while the box still shows the
            // typed text.
            _working.Piling.HorizontalPolesPerFrame = Math.Max(1, (int)Math.Round(ParseDouble(txtPilingHCount.Text, _working.Piling.HorizontalPolesPerFrame)));
            _working.Piling.VerticalPolesPerGroup = Math.Max(1, (int)Math.Round(ParseDouble(txtPilingVCount.Text, _working.Piling.VerticalPolesPerGroup)));
            _working.Piling.PileDiameterM = ParseDouble(txtPilingDiameter.Text, _working.Piling.PileDiameterM);
            _working.Piling.PileDepthM = ParseDouble(txtPilingDepth.Text, _working.Piling.PileDepthM);
            // The pack grid is re-read on every field change, so _working.TrackerPack matches the
            // grid before RefreshDerived checks it.
            ReadTrackerPackFromFields();
            RefreshDerived();
        }

        private void RefreshDerived()
        {
            // Frame power is computed by the preset and shown with two decimals in invariant
            // culture, or "0.00" with nothing loaded.
            txtFramePower.Text = _working != null
                ? _working.FramePowerKWp.ToString("F2", CultureInfo.InvariantCulture)
                : "0.00";
            // PilesPerFrame depends on HCount (and orientation), so refresh its read-only display here too.
            txtPilingPerFrame.Text = _working?.Piling != null
                ? _working.Piling.PilesPerFrame.ToString(CultureInfo.InvariantCulture)
                : "0";
            // RefreshTrackerPackPreview also re-runs ValidateTrackerPack, so the error label
            // follows each edit.
            RefreshTrackerPackPreview();
            UpdateTrackerTabVisibility();
            // Invalidate only queues a repaint; PnlPreview_Paint draws from _working when it runs.
            pnlPreview.Invalidate();
        }

        private void OnAddPreset()
        {
            // Ask for a name and create the new preset as a copy of the active one.
            var name = Prompt("New preset name", $"Preset {_store.List().Count + 1}");
            if (string.IsNullOrWhiteSpace(name)) return;
            if (_store.Get(name) != null)
            {
                MessageBox.Show(this, "A preset named '" + name + "' already exists.",
                    "Frame & park settings", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The new preset copies the store's active preset, not _working. Unsaved edits on
            // screen are not carried over and are dropped when the combo reloads.
            var clone = Clone(_store.GetActive());
            clone.Name = name;
            _store.Save(clone);
            _store.SetActive(name);
            ReloadPresetCombo(name);
        }

        private void OnDuplicatePreset()
        {
            // Unlike Add, Duplicate copies _working, so unsaved edits go into the copy while the
            // stored source preset stays as it was.
            var src = _working ?? _store.GetActive();
            var name = Prompt("Duplicate preset as", src.Name + " (copy)");
            if (string.IsNullOrWhiteSpace(name)) return;
            // A name clash returns without a message, unlike Add.
            if (_store.Get(name) != null) return;
            var clone = Clone(src);
            clone.Name = name;
            _store.Save(clone);
            _store.SetActive(name);
            ReloadPresetCombo(name);
        }

        private void OnDeletePreset()
        {
            var name = cmbPreset.SelectedItem as string;
            if (string.IsNullOrEmpty(name)) return;
            // The Default check ignores case, so "default" is refused too.
            if (string.Equals(name, "Default", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "The Default preset cannot be deleted.",
                    "Frame & park settings", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            _store.Delete(name);
            // After deletion the combo asks for "Default". If no exact match is listed,
            // ReloadPresetCombo selects the first entry.
            ReloadPresetCombo("Default");
        }

        private void OnOkClicked()
        {
            if (_working != null)
            {
                // Tracker fields are checked first. ValidateTrackerFields returns true at once for
                // other framing types.
                if (!ValidateTrackerFields())
                {
                    // Clearing DialogResult cancels the close that btnOK's DialogResult.OK would
                    // otherwise cause.
                    DialogResult = DialogResult.None;
                    return;
                }
                // The pack count is enforced only for tracker presets. On failure the pack tab is
                // brought forward so the error label is visible.
                if (_working.FramingType == FramingType.SingleAxisTracker && !ValidateTrackerPack())
                {
                    DialogResult = DialogResult.None;
                    if (tabControlMain != null && _tabTrackerPack != null)
                        tabControlMain.SelectedTab = _tabTrackerPack;
                    return;
                }
                // Make sure the _working state is exactly what's in the fields, then save the preset.
                _working.Name = (string)cmbPreset.SelectedItem ?? _working.Name;
                // Save runs before SetActive, so the active marker names the preset just written.
                _store.Save(_working);
                _store.SetActive(_working.Name);

                // If module dims/power changed, the layout currently in the drawing was generated
                // with the OLD module. Prompt to regenerate so the panels actually look like the
                // new module - otherwise the geometry on screen and the BOM / shading analysis
                // numbers we show next are inconsistent.
                bool moduleChanged =
                    Math.Abs(_working.ModuleLengthM - _baselineModuleLength) > 1e-6 ||
                    Math.Abs(_working.ModuleWidthM - _baselineModuleWidth) > 1e-6 ||
                    Math.Abs(_working.ModuleThicknessM - _baselineModuleThickness) > 1e-6 ||
                    _working.ModulePowerWp != _baselineModulePower;
                // Lengths compare within 1e-6 m, so 2.094 against 2.0940000001 counts as
                // unchanged, while any integer change in power counts.
                if (moduleChanged)
                {
                    // Yes is the default button, so Enter accepts the regeneration.
                    var answer = MessageBox.Show(this,
                        "Module specs have changed.\n\n" +
                        "Your existing panel layout was drawn with the OLD module dimensions. " +
                        "The geometry on screen will NOT match the new specs until you regenerate " +
                        "the layout. BOM export + shading analysis will use the NEW specs, which " +
                        "could ship inconsistent numbers downstream.\n\n" +
                        "Regenerate the layout now?",
                        "Regenerate layout?", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button1);
                    if (answer == DialogResult.Yes)
                    {
                        // Queue Esc Esc (cancel any pending command) + LEAFGENERATE; it runs once
                        // the modal dialog has closed.
                        try
                        {
                            // MdiActiveDocument is null when no drawing is open; the
                            // null-conditional call then sends nothing.
                            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                            // Per AutoCAD's SendStringToExecute, the first flag activates the
                            // document and the last false keeps the command string from being
                            // echoed.
                            doc?.SendStringToExecute("\x1b\x1bLEAFGENERATE\n", true, false, false);
                        }
                        catch
                        {
                            // Swallowed - the preset is already saved; the user can still run LEAFGENERATE.
                        }
                    }
                }
                // DialogResult defaults to OK once this fires.
            }
        }
        /// <summary>
        /// Shows a pack in the grid and the pack controls. The only caller holds _loadingPreset, so
        /// the grid events raised here are ignored.
        /// </summary>
        private void LoadTrackerPackIntoFields(TrackerPack pack)
        {
            if (_gridTrackerPack == null) return;
            // Clearing raises RowsRemoved, which reaches OnFieldChanged and returns early there
            // under the flag.
            _gridTrackerPack.Rows.Clear();
            // A missing pack, or one with no segments, is shown as DefaultUniform for the preset's
            // TargetModuleCount. That default reaches _working.TrackerPack only on the next
            // ReadTrackerPackFromFields.
            var src = pack ?? TrackerPack.DefaultUniform(_working?.TargetModuleCount ?? 0);
            var segments = src.Segments ?? new List<PackSegment>();
            if (segments.Count == 0) src = TrackerPack.DefaultUniform(_working?.TargetModuleCount ?? 0);
            foreach (var seg in src.Segments)
            {
                // Null entries in the segment list are skipped rather than shown as rows.
                if (seg == null) continue;
                _gridTrackerPack.Rows.Add(seg.Kind.ToString(), seg.Count);
            }
            _txtPackJointGap.Text = src.JointGapWidthM.ToString(CultureInfo.InvariantCulture);
            _txtPackMotorGap.Text = src.MotorGapWidthM.ToString(CultureInfo.InvariantCulture);
            _chkPackMotorEnabled.Checked = src.IsMotorGapEnabled;
            _chkPackJointPiles.Checked = src.PlacePilesAtJoints;
        }

        /// <summary>
        /// Rebuilds the segment list from the grid rows and copies the gap widths and check boxes
        /// into the pack on _working.
        /// </summary>
        private void ReadTrackerPackFromFields()
        {
            if (_working == null || _gridTrackerPack == null) return;
            // The existing pack object is reused, so properties this form does not edit survive. A
            // default is built only when _working has no pack.
            TrackerPack pack = _working.TrackerPack ?? TrackerPack.DefaultUniform(_working.TargetModuleCount);
            var segments = new List<PackSegment>();
            foreach (DataGridViewRow row in _gridTrackerPack.Rows)
            {
                if (row.IsNewRow) continue;
                // Kind text that does not parse becomes Modules.
                var kind = TryParsePackKind(Convert.ToString(row.Cells["Kind"].Value), out PackSegmentKind parsed)
                    ? parsed
                    : PackSegmentKind.Modules;
                // Empty or non-numeric Count defaults to 1 for Motor and 0 otherwise, and negative
                // counts clamp to 0. For example, ("Motor", "") gives 1 and ("Modules", "-2")
                // gives 0.
                int count = Math.Max(0, (int)Math.Round(ParseDouble(Convert.ToString(row.Cells["Count"].Value), kind == PackSegmentKind.Motor ? 1 : 0)));
                if (kind == PackSegmentKind.Motor) count = Math.Max(1, count);
                // Zero-count Modules and JointGap rows are left out of the pack but stay visible
                // in the grid.
                if (count == 0 && kind != PackSegmentKind.Motor) continue;
                segments.Add(new PackSegment(kind, count));
            }
            pack.Segments = segments;
            // Gap widths are floored at 0 m. Text that does not parse keeps the pack's previous
            // width.
            pack.JointGapWidthM = Math.Max(0.0, ParseDouble(_txtPackJointGap.Text, pack.JointGapWidthM));
            pack.MotorGapWidthM = Math.Max(0.0, ParseDouble(_txtPackMotorGap.Text, pack.MotorGapWidthM));
            pack.IsMotorGapEnabled = _chkPackMotorEnabled.Checked;
            pack.PlacePilesAtJoints = _chkPackJointPiles.Checked;
            _working.TrackerPack = pack;
        }

        private void AddTrackerPackRow()
        {
            // A new row starts as one module. Reading and refreshing here brings _working and the
            // preview up to date at once.
            _gridTrackerPack.Rows.Add(PackSegmentKind.Modules.ToString(), 1);
            ReadTrackerPackFromFields();
            RefreshDerived();
        }

        private void RemoveSelectedTrackerPackRow()
        {
            // Does nothing when no row is selected.
            if (_gridTrackerPack.SelectedRows.Count == 0) return;
            var row = _gridTrackerPack.SelectedRows[0];
            if (row.IsNewRow) return;
            // Removing raises RowsRemoved, which runs OnFieldChanged. The calls that follow repeat
            // the same read.
            _gridTrackerPack.Rows.Remove(row);
            ReadTrackerPackFromFields();
            RefreshDerived();
        }

        private void MoveSelectedTrackerPackRow(int delta)
        {
            if (_gridTrackerPack.SelectedRows.Count == 0) return;
            int from = _gridTrackerPack.SelectedRows[0].Index;
            int to = from + delta;
            // Out-of-range moves are ignored: Move up on row 0 gives to = -1, and Move down on the
            // last row gives to = Count.
            if (from < 0 || to < 0 || to >= _gridTrackerPack.Rows.Count) return;
            // The cell values are copied before RemoveAt, because the row goes with it.
            var kind = _gridTrackerPack.Rows[from].Cells["Kind"].Value;
            var count = _gridTrackerPack.Rows[from].Cells["Count"].Value;
            _gridTrackerPack.Rows.RemoveAt(from);
            // Inserting at the target after removing at the source shifts the row one step. With
            // from = 2 and delta = -1, the row lands at index 1 and the former row 1 moves to 2.
            _gridTrackerPack.Rows.Insert(to, kind, count);
            // Re-selecting keeps the moved row as SelectedRows[0], so repeated clicks keep moving
            // the same segment.
            _gridTrackerPack.Rows[to].Selected = true;
            ReadTrackerPackFromFields();
            RefreshDerived();
        }

        private void RefreshTrackerPackPreview()
        {
            if (_working == null || _lblPackPreview == null) return;
            var pack = _working.TrackerPack;
            // target is the preset's TargetModuleCount and total is the pack's ModuleCountTotal.
            // The length comes from the pack, given the module width.
            int target = _working.TargetModuleCount;
            int total = pack.ModuleCountTotal;
            double length = pack.TrackerLengthM(_working.ModuleWidthM);
            // Shows up to three decimals, for example "Modules: 26/28   Tracker length: 30.125 m".
            _lblPackPreview.Text = $"Modules: {total}/{target}   Tracker length: {length:0.###} m";
            ValidateTrackerPack();
        }

        private bool ValidateTrackerPack()
        {
            // With no preset or no label the check passes, so OnOkClicked is not blocked.
            if (_working == null || _lblPackError == null) return true;
            int target = _working.TargetModuleCount;
            int total = _working.TrackerPack.ModuleCountTotal;
            // Exact equality: 27 or 29 modules against a target of 28 both fail.
            bool ok = total == target;
            _lblPackError.Text = ok
                ? ""
                : $"Tracker pack module count ({total}) must match Rows x Columns ({target}).";
            return ok;
        }

        private static bool TryParsePackKind(string text, out PackSegmentKind kind)
        {
            // The match ignores case, so "motor" parses. A null cell value becomes an empty
            // string, which fails. Enum.TryParse also accepts numeric text such as "2".
            return Enum.TryParse(text ?? "", true, out kind);
        }

        private bool ValidateTrackerFields()
        {
            // Only tracker presets are checked; for other framing types the tracker boxes may hold
            // anything.
            if (_working?.FramingType != FramingType.SingleAxisTracker) return true;
            // Checks run in order and stop at the first failure, each showing its own message and
            // focusing the box at fault.
            if (!TryReadRequired(_txtAxisAzimuth, "Axis azimuth", out double axisAzimuth)) return false;
            // Bounds are inclusive, so -360 and 360 pass.
            if (axisAzimuth < -360.0 || axisAzimuth > 360.0)
                return ShowTrackerValidationError(_txtAxisAzimuth, "Axis azimuth must be between -360 and 360 degrees.");

            if (!TryReadRequired(_txtRomMin, "ROM min", out double romMin)) return false;
            if (!TryReadRequired(_txtRomMax, "ROM max", out double romMax)) return false;
            if (romMin < -90.0 || romMin > 90.0)
                return ShowTrackerValidationError(_txtRomMin, "ROM min must be between -90 and 90 degrees.");
            if (romMax < -90.0 || romMax > 90.0)
                return ShowTrackerValidationError(_txtRomMax, "ROM max must be between -90 and 90 degrees.");
            // Equal limits pass, for example min = max = 0.
            if (romMin > romMax)
                return ShowTrackerValidationError(_txtRomMin, "ROM min must be less than or equal to ROM max.");

            if (!TryReadRequired(_txtHeightLow, "Height at low pose", out double heightLow)) return false;
            if (!TryReadRequired(_txtHeightHigh, "Height at high pose", out double heightHigh)) return false;
            // Both heights must be strictly positive, and the low pose may equal the high pose.
            if (heightLow <= 0.0)
                return ShowTrackerValidationError(_txtHeightLow, "Height at low pose must be greater than 0.");
            if (heightHigh <= 0.0)
                return ShowTrackerValidationError(_txtHeightHigh, "Height at high pose must be greater than 0.");
            if (heightLow > heightHigh)
                return ShowTrackerValidationError(_txtHeightLow, "Height at low pose must be less than or equal to height at high pose.");

            if (!TryReadRequired(_txtMaxNsSlope, "Max N/S slope", out double maxNsSlope)) return false;
            if (!TryReadRequired(_txtMaxEwSlope, "Max E/W rack-to-rack", out double maxEwSlope)) return false;
            // A slope of exactly 0 is refused; any positive percentage passes.
            if (maxNsSlope <= 0.0)
                return ShowTrackerValidationError(_txtMaxNsSlope, "Max N/S slope must be greater than 0.");
            if (maxEwSlope <= 0.0)
                return ShowTrackerValidationError(_txtMaxEwSlope, "Max E/W rack-to-rack slope must be greater than 0.");

            // The strictly parsed values are written back, because OnFieldChanged may have kept an
            // older value when the text did not parse.
            _working.AxisAzimuthDeg = axisAzimuth;
            _working.RomMinDeg = romMin;
            _working.RomMaxDeg = romMax;
            _working.HeightAtLowPoseM = heightLow;
            _working.HeightAtHighPoseM = heightHigh;
            _working.MaxNsSlopePct = maxNsSlope;
            _working.MaxRowToRowEwSlopePct = maxEwSlope;
            _working.MaxAxialSlopePct = maxNsSlope;
            _working.MaxCrossAxisSlopePct = maxEwSlope;
            return true;
        }

        private bool TryReadRequired(TextBox box, string label, out double value)
        {
            // Unlike ParseDouble there is no fallback, so an empty box or "45°" fails.
            if (double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return true;
            // Shows the message and returns false through the shared helper.
            return ShowTrackerValidationError(box, label + " must be a numeric value.");
        }

        private bool ShowTrackerValidationError(Control control, string message)
        {
            MessageBox.Show(this, message, "Frame & park settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Switches to the Tracker tab first so focus lands on a visible control; every caller
            // passes a box on that tab.
            tabControlMain.SelectedTab = _tabTracker;
            control.Focus();
            // Always false, so callers can write return ShowTrackerValidationError(...).
            return false;
        }

        /// <summary>
        /// Live preview: top view (rows × columns grid) + a side view that uses the tilt angle to
        /// position the module's top edge. GDI-only; intentionally simple but reflects every
        /// field as soon as it's committed by <see cref="OnFieldChanged"/>.
        /// </summary>
        private void PnlPreview_Paint(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Color.White);
            // Clearing comes first, so a preset with zero rows or columns leaves a blank panel
            // instead of dividing by zero below.
            if (_working == null || _working.Rows <= 0 || _working.Columns <= 0) return;

            int rows = _working.Rows;
            int cols = _working.Columns;
            int panelW = pnlPreview.ClientSize.Width;
            int panelH = pnlPreview.ClientSize.Height;
            // The upper half holds the top-view grid and the lower half the side view.
            int halfH = panelH / 2;
            const int pad = 12;

            float cellW = (float)(panelW - 2 * pad) / cols;
            float cellH = (float)(halfH - 2 * pad) / rows;
            // Cells are square, sized by the tighter axis with a 4 px floor. A 270×430 client area
            // with 2 rows × 20 columns gives cellW = 246/20 = 12.3 and cellH = (215 − 24)/2 =
            // 95.5, so the cell is 12.3. From 62 columns the 4 px floor takes over and the grid
            // runs past the panel edge.
            float cell = Math.Max(4, Math.Min(cellW, cellH));

            using (var pen = new Pen(Color.DimGray))
            {
                float x0 = pad;
                float y0 = pad;
                for (int r = 0; r < rows; r++)
                {
                    for (int c = 0; c < cols; c++)
                    {
                        // Each rectangle is 1 px smaller than the cell step, which leaves a
                        // visible gap between modules.
                        var rect = new RectangleF(x0 + c * cell, y0 + r * cell, cell - 1, cell - 1);
                        g.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);
                    }
                }
                // The caption sits just below the top half.
                g.DrawString("Top", SystemFonts.DefaultFont, Brushes.Gray, pad, halfH + 2);
            }

            // Side view: ground line at y = halfH + 20; module length is the X extent on screen,
            // and the TiltDegrees angle determines the visible tip. The Rows × Columns / kWp
            // readout is drawn along the bottom edge.
            float sideY = halfH + 20;
            // The side view uses the full inner width as the drawn length, whatever ModuleLengthM
            // is.
            float sideLen = panelW - 2 * pad;
            // Rise = sin(tilt) * length
            double tiltRad = _working.TiltDegrees * Math.PI / 180.0;
            // Screen y grows downward, so the left end at sideY + rise is lower than the right end
            // at sideY. At a tilt of 30° over 246 px, rise is 123 px and dx is about 213 px.
            float rise = (float)(sideLen * Math.Sin(tiltRad));
            float dx = (float)(sideLen * Math.Cos(tiltRad));
            using (var pen = new Pen(Color.SteelBlue, 2))
            {
                g.DrawLine(pen, pad, sideY + rise, pad + dx, sideY);
                // A parallel copy 30 px lower gives the side view a second edge.
                g.DrawLine(pen, pad, sideY + rise + 30, pad + dx, sideY + 30);
            }
            g.DrawString($"Side (tilt {_working.TiltDegrees:0.##}°)", SystemFonts.DefaultFont,
                Brushes.Gray, pad, sideY - 14);
            // The footer is pinned 18 px above the panel's bottom edge.
            g.DrawString($"{rows} × {cols} ≈ {_working.FramePowerKWp:0.##} kWp", SystemFonts.DefaultFont,
                Brushes.Black, pad, pnlPreview.ClientSize.Height - 18);
        }


        // --- Helpers ---

        private static FramePreset Clone(FramePreset src) => new FramePreset
        {
            Name = src.Name,
            ModuleLengthM = src.ModuleLengthM,
            ModuleWidthM = src.ModuleWidthM,
            ModuleThicknessM = src.ModuleThicknessM,
            ModulePowerWp = src.ModulePowerWp,
            ColorIndex = src.ColorIndex,
            FramingType = src.FramingType,
            Orientation = src.Orientation,
            Rows = src.Rows,
            Columns = src.Columns,
            TiltDegrees = src.TiltDegrees,
            HorizontalGapM = src.HorizontalGapM,
            VerticalGapM = src.VerticalGapM,
            AxisAzimuthDeg = src.AxisAzimuthDeg,
            RomMinDeg = src.RomMinDeg,
            RomMaxDeg = src.RomMaxDeg,
            HeightAtLowPoseM = src.HeightAtLowPoseM,
            HeightAtHighPoseM = src.HeightAtHighPoseM,
            MaxNsSlopePct = src.MaxNsSlopePct,
            MaxRowToRowEwSlopePct = src.MaxRowToRowEwSlopePct,
            MaxAxialSlopePct = src.MaxAxialSlopePct,
            MaxCrossAxisSlopePct = src.MaxCrossAxisSlopePct,
            MaxRowToRowSlopeDeg = src.MaxRowToRowSlopeDeg,
            TrackerPack = CloneTrackerPack(src.TrackerPack),
            PileTemplateName = src.PileTemplateName,
            Piling = src.Piling == null ? new PilingConfig() : new PilingConfig
            {
                HorizontalPolesPerFrame = src.Piling.HorizontalPolesPerFrame,
                VerticalPolesPerGroup = src.Piling.VerticalPolesPerGroup,
                PileDiameterM = src.Piling.PileDiameterM,
                PileDepthM = src.Piling.PileDepthM,
                MinPileLengthM = src.Piling.MinPileLengthM,
                MaxPileLengthM = src.Piling.MaxPileLengthM
            }
        };

        /// <summary>
        /// Segments are copied into new PackSegment objects, so grid edits on _working never touch
        /// the stored preset's list. A null pack, or a null segment list, stays null.
        /// </summary>
        private static TrackerPack CloneTrackerPack(TrackerPack src)
        {
            if (src == null) return null;
            return new TrackerPack
            {
                JointGapWidthM = src.JointGapWidthM,
                MotorGapWidthM = src.MotorGapWidthM,
                IsMotorGapEnabled = src.IsMotorGapEnabled,
                PlacePilesAtJoints = src.PlacePilesAtJoints,
                Segments = src.Segments?.Select(s => new PackSegment(s.Kind, s.Count)).ToList()
            };
        }

        /// <summary>
        /// Uses invariant culture with NumberStyles.Float, so "2.5" and "1e3" parse on any machine
        /// locale, while "2,5" or "" return the fallback.
        /// </summary>
        private static double ParseDouble(string text, double fallback)
            => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                ? v : fallback;

        /// <summary>
        /// Tiny modal text prompt. Inline rather than a separate file because the only callers
        /// are the New / Duplicate flows in this dialog.
        /// </summary>
        private static string Prompt(string caption, string initial)
        {
            // A throwaway form, disposed by the using block once ShowDialog returns.
            using (var f = new Form())
            {
                f.Text = caption;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.ClientSize = new Size(320, 110);
                f.MinimizeBox = false;
                f.MaximizeBox = false;
                var box = new TextBox { Left = 12, Top = 20, Width = 296, Text = initial };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 150, Top = 60, Width = 70 };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 230, Top = 60, Width = 80 };
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                f.Controls.Add(box);
                f.Controls.Add(ok);
                f.Controls.Add(cancel);
                // Returns the trimmed text on OK and null on Cancel or close. Callers treat null
                // and whitespace alike as a cancel.
                return f.ShowDialog() == DialogResult.OK ? box.Text.Trim() : null;
            }
        }
    }
}
