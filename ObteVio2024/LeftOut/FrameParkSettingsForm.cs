/*
 * Edits frame presets from a FramePresetStore in a Windows Forms dialog whose controls are all
 * built in code. Selecting a preset deep-copies it into _working and fills every control from that
 * copy under the _loadingPreset guard, recording the module specs as a baseline. Each later text,
 * combo, checkbox or grid change reparses all fields back into _working. It then refreshes the
 * read-outs, the tracker tab and the preview. Adding, duplicating, deleting and importing presets
 * write to the store at once, but the edited copy is saved only when OK passes tracker validation.
 * If module specs changed, OK can queue a layout regeneration command in the active AutoCAD
 * document.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ObteVio
{
    // Self-contained: no resource designer file is added, so all controls are
    // created and laid out in code (mirroring the Windows Forms designer layout).
    public class FrameParkSettingsForm : Form
    {
        /// <summary>
        /// Source and sink for every preset action. The constructor requires it to be non-null, and
        /// OK writes the edited copy back through it.
        /// </summary>
        private readonly FramePresetStore _store;
        /// <summary>
        /// Comes from Clone, so edits never touch the stored preset until OnOkClicked saves it. It
        /// is replaced wholesale on each preset load.
        /// </summary>
        private FramePreset _working;          // edited copy of the active preset
        /// <summary>
        /// OnFieldChanged, OnColorChanged and OnPresetSelectionChanged all return early while this
        /// is true. That keeps half-filled controls from being read back into _working while code
        /// is writing to them.
        /// </summary>
        private bool _loadingPreset;           // guard against TextChanged feedback during load
        /// <summary>
        /// Created once in BuildTrackerTab. It is in tabControlMain only while
        /// UpdateTrackerTabVisibility sees single-axis tracker framing.
        /// </summary>
        private TabPage _tabTracker;
        private TextBox _txtAxisAzimuth;
        private TextBox _txtRomMin;
        private TextBox _txtRomMax;
        private TextBox _txtHeightLow;
        private TextBox _txtHeightHigh;
        private TextBox _txtMaxNsSlope;
        private TextBox _txtMaxEwSlope;
        private TabPage _tabTrackerPack;
        /// <summary>
        /// Editable form of the TrackerPack segments: each row holds a Kind combo cell and a Count
        /// text cell, read back by ReadTrackerPackFromFields.
        /// </summary>
        private DataGridView _gridTrackerPack;
        private TextBox _txtPackJointGap;
        private TextBox _txtPackMotorGap;
        private CheckBox _chkPackMotorEnabled;
        private CheckBox _chkPackJointPiles;
        private Label _lblPackPreview;
        /// <summary>
        /// Shows the module-count mismatch text from ValidateTrackerPack; it is empty when the
        /// counts match.
        /// </summary>
        private Label _lblPackError;
        private Button _btnPackAdd;
        private Button _btnPackRemove;
        private Button _btnPackUp;
        private Button _btnPackDown;
        private NumericUpDown _numColorAci;
        private Panel _swatchColor;
        private Label _lblColor;
        private Button _btnExportPresets;
        private Button _btnImportPresets;
        private Button _btnAppendPresets;
        /// <summary>
        /// Module specs as loaded. OnOkClicked compares them with the edited values to decide
        /// whether to offer a layout regeneration.
        /// </summary>
        private double _baselineModuleLength;
        private double _baselineModuleWidth;
        private double _baselineModuleThickness;
        private int _baselineModulePower;

        /// <summary>
        /// Builds its own FramePresetStore.
        /// </summary>
        public FrameParkSettingsForm()
            : this(new FramePresetStore())
        {
        }

        public FrameParkSettingsForm(FramePresetStore store)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));

            // Order matters here. InitializeComponent must create tabControlMain, tabCustomPiling
            // and grpFrame before the Build methods attach to them, and every control must exist
            // before the handlers below are wired.
            InitializeComponent();
            BuildTrackerTab();
            BuildTrackerPackTab();
            BuildColorControl();
            BuildPresetIoButtons();

            // The item order is cast by index to and from FramingType and ModuleOrientation
            // values, so it must follow the enum order. The items must also exist before
            // ReloadPresetCombo sets SelectedIndex from the loaded preset.
            cmbFramingType.Items.AddRange(new object[] { "Fixed tilt", "Single-axis tracker", "East-west" });
            cmbOrientation.Items.AddRange(new object[] { "Portrait", "Landscape" });

            // This first load runs before the handlers below are attached, so filling the controls
            // fires none of them. Only the colour handler wired in BuildColorControl runs, and the
            // loading guard stops it writing back.
            ReloadPresetCombo(_store.GetActive().Name);

            cmbPreset.SelectedIndexChanged += (s, e) => OnPresetSelectionChanged();
            btnAddPreset.Click += (s, e) => OnAddPreset();
            btnDuplicatePreset.Click += (s, e) => OnDuplicatePreset();
            btnDeletePreset.Click += (s, e) => OnDeletePreset();

            // Every edit funnels into OnFieldChanged, which reparses all fields at once rather
            // than only the one that changed.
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
            txtPilingHCount.TextChanged += (s, e) => OnFieldChanged();
            txtPilingVCount.TextChanged += (s, e) => OnFieldChanged();
            txtPilingDiameter.TextChanged += (s, e) => OnFieldChanged();
            txtPilingDepth.TextChanged += (s, e) => OnFieldChanged();
            _txtAxisAzimuth.TextChanged += (s, e) => OnFieldChanged();
            _txtRomMin.TextChanged += (s, e) => OnFieldChanged();
            _txtRomMax.TextChanged += (s, e) => OnFieldChanged();
            _txtHeightLow.TextChanged += (s, e) => OnFieldChanged();
            _txtHeightHigh.TextChanged += (s, e) => OnFieldChanged();
            _txtMaxNsSlope.TextChanged += (s, e) => OnFieldChanged();
            _txtMaxEwSlope.TextChanged += (s, e) => OnFieldChanged();
            _txtPackJointGap.TextChanged += (s, e) => OnFieldChanged();
            _txtPackMotorGap.TextChanged += (s, e) => OnFieldChanged();
            _chkPackMotorEnabled.CheckedChanged += (s, e) => OnFieldChanged();
            _chkPackJointPiles.CheckedChanged += (s, e) => OnFieldChanged();
            _btnPackAdd.Click += (s, e) => AddTrackerPackRow();
            _btnPackRemove.Click += (s, e) => RemoveSelectedTrackerPackRow();
            _btnPackUp.Click += (s, e) => MoveSelectedTrackerPackRow(-1);
            _btnPackDown.Click += (s, e) => MoveSelectedTrackerPackRow(1);
            // Commits a dirty cell at once, so picking a Kind in the combo cell raises
            // CellValueChanged immediately instead of only when the cell loses focus.
            _gridTrackerPack.CurrentCellDirtyStateChanged += (s, e) =>
            {
                if (_gridTrackerPack.IsCurrentCellDirty)
                {
                    _gridTrackerPack.CommitEdit(DataGridViewDataErrorContexts.Commit);
                }
            };
            _gridTrackerPack.CellValueChanged += (s, e) => OnFieldChanged();
            // Row removals reread the grid, including the removal step of a row move and
            // Rows.Clear during a load. During a load the _loadingPreset guard filters them out.
            _gridTrackerPack.RowsRemoved += (s, e) => OnFieldChanged();

            pnlPreview.Paint += PnlPreview_Paint;
            // btnOK already carries DialogResult.OK, so the dialog closes after this handler
            // unless the handler resets DialogResult.
            btnOK.Click += (s, e) => OnOkClicked();
        }

        private void BuildTrackerTab()
        {
            // Built here but not added to tabControlMain; UpdateTrackerTabVisibility inserts or
            // removes it.
            _tabTracker = new TabPage
            {
                Name = "tabTracker",
                Text = "Tracker",
                UseVisualStyleBackColor = true,
                Padding = new Padding(3)
            };

            GroupBox grpTracker = new GroupBox
            {
                Text = "Single-axis tracker geometry",
                Location = new Point(10, 10),
                Size = new Size(390, 190)
            };

            // The arguments are label text, x, y, label width and box width, and the box starts at
            // x plus the label width. ROM max at x 205 with a 120-pixel label puts its 60-pixel
            // box at 325 to 385, inside the 390-wide group.
            _txtAxisAzimuth = AddTrackerBox(grpTracker, "Axis azimuth (deg):", 12, 28, 135, 70);
            _txtRomMin = AddTrackerBox(grpTracker, "ROM min (deg):", 12, 62, 120, 60);
            _txtRomMax = AddTrackerBox(grpTracker, "ROM max (deg):", 205, 62, 120, 60);
            _txtHeightLow = AddTrackerBox(grpTracker, "Height at low pose (m):", 12, 96, 135, 60);
            _txtHeightHigh = AddTrackerBox(grpTracker, "Height at high pose (m):", 205, 96, 140, 40);
            _txtMaxNsSlope = AddTrackerBox(grpTracker, "Max N/S slope (%):", 12, 130, 135, 60);
            _txtMaxEwSlope = AddTrackerBox(grpTracker, "Max E/W rack-to-rack (%):", 205, 130, 158, 22);

            // Names are assigned here because AddTrackerBox leaves its text boxes unnamed.
            _txtAxisAzimuth.Name = "txtAxisAzimuth";
            _txtRomMin.Name = "txtRomMin";
            _txtRomMax.Name = "txtRomMax";
            _txtHeightLow.Name = "txtHeightLow";
            _txtHeightHigh.Name = "txtHeightHigh";
            _txtMaxNsSlope.Name = "txtMaxNsSlope";
            _txtMaxEwSlope.Name = "txtMaxEwSlope";

            _tabTracker.Controls.Add(grpTracker);
        }

        private void BuildTrackerPackTab()
        {
            _tabTrackerPack = new TabPage
            {
                Name = "tabTrackerPack",
                Text = "Tracker pack",
                UseVisualStyleBackColor = true,
                Padding = new Padding(3)
            };

            // Users cannot add or delete rows directly; the side buttons own creation, removal and
            // reordering. Full-row single selection gives those buttons exactly one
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

            DataGridViewComboBoxColumn kindColumn = new DataGridViewComboBoxColumn
            {
                Name = "Kind",
                HeaderText = "Kind",
                FlatStyle = FlatStyle.Flat
            };
            // These strings must parse as PackSegmentKind names. ReadTrackerPackFromFields
            // converts them with Enum.TryParse, and LoadTrackerPackIntoFields writes
            // Kind.ToString() into the cell.
            kindColumn.Items.AddRange("Modules", "JointGap", "Motor");
            DataGridViewTextBoxColumn countColumn = new DataGridViewTextBoxColumn
            {
                Name = "Count",
                HeaderText = "Count"
            };

            _gridTrackerPack.Columns.Add(kindColumn);
            _gridTrackerPack.Columns.Add(countColumn);

            _btnPackAdd = new Button
            {
                Text = "Add row",
                Location = new Point(305, 10),
                Size = new Size(85, 26)
            };

            _btnPackRemove = new Button
            {
                Text = "Remove",
                Location = new Point(305, 42),
                Size = new Size(85, 26)
            };

            _btnPackUp = new Button
            {
                Text = "Move up",
                Location = new Point(305, 84),
                Size = new Size(85, 26)
            };

            _btnPackDown = new Button
            {
                Text = "Move down",
                Location = new Point(305, 116),
                Size = new Size(85, 26)
            };

            AddPackLabel("Joint gap (m):", 10, 275);
            _txtPackJointGap = new TextBox
            {
                Name = "txtPackJointGap",
                Location = new Point(120, 272),
                Size = new Size(70, 23)
            };

            AddPackLabel("Motor gap (m):", 210, 275);
            _txtPackMotorGap = new TextBox
            {
                Name = "txtPackMotorGap",
                Location = new Point(315, 272),
                Size = new Size(70, 23)
            };

            _chkPackMotorEnabled = new CheckBox
            {
                Name = "chkPackMotorEnabled",
                Text = "Motor gap enabled",
                Location = new Point(10, 305),
                Size = new Size(160, 24)
            };

            _chkPackJointPiles = new CheckBox
            {
                Name = "chkPackJointPiles",
                Text = "Place piles at joints",
                Location = new Point(190, 305),
                Size = new Size(170, 24)
            };

            _lblPackPreview = new Label
            {
                Name = "lblPackPreview",
                AutoSize = false,
                Location = new Point(10, 340),
                Size = new Size(380, 24)
            };

            _lblPackError = new Label
            {
                Name = "lblPackError",
                AutoSize = false,
                ForeColor = Color.Firebrick,
                Location = new Point(10, 365),
                Size = new Size(380, 40)
            };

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

            // Puts the pack tab just before Custom piling, or last if that tab is absent. The
            // tracker tab is later inserted in front of this one.
            int insertAt = tabControlMain.TabPages.Contains(tabCustomPiling)
                ? tabControlMain.TabPages.IndexOf(tabCustomPiling)
                : tabControlMain.TabPages.Count;
            tabControlMain.TabPages.Insert(insertAt, _tabTrackerPack);
        }

        private void AddPackLabel(string text, int x, int y)
        {
            // The 3-pixel downward offset lines the label text up with the neighbouring 23-pixel
            // text boxes.
            _tabTrackerPack.Controls.Add(new Label
            {
                Text = text,
                AutoSize = true,
                Location = new Point(x, y + 3)
            });
        }

        private void BuildColorControl()
        {
            // Placed in grpFrame below the frame power row at y 182.
            _lblColor = new Label
            {
                Text = "Frame colour (ACI):",
                AutoSize = true,
                Location = new Point(12, 218)
            };
            // The 1 to 255 range bounds ColorIndex. LoadPresetIntoFields clamps stored values
            // first, because NumericUpDown throws when Value is set outside Minimum and Maximum.
            _numColorAci = new NumericUpDown
            {
                Name = "numColorAci",
                Location = new Point(140, 215),
                Size = new Size(60, 23),
                Minimum = 1,
                Maximum = 255,
                Value = 7
            };
            _swatchColor = new Panel
            {
                Name = "swatchColor",
                Location = new Point(210, 215),
                Size = new Size(40, 23),
                BorderStyle = BorderStyle.FixedSingle
            };

            grpFrame.Controls.Add(_lblColor);
            grpFrame.Controls.Add(_numColorAci);
            grpFrame.Controls.Add(_swatchColor);

            _numColorAci.ValueChanged += (s, e) => OnColorChanged();
            // Paints the swatch for the initial value 7 before any preset is loaded.
            UpdateSwatch();
        }

        private void OnColorChanged()
        {
            // The swatch follows the control even during loads; only the write to _working is
            // suppressed then.
            UpdateSwatch();
            if (_loadingPreset || _working == null)
            {
                return;
            }

            // This is the only place colour reaches _working; OnFieldChanged never reads
            // _numColorAci.
            _working.ColorIndex = (int)_numColorAci.Value;
        }

        private void UpdateSwatch()
        {
            // Guards against calls made before BuildColorControl has created both controls.
            if (_swatchColor == null || _numColorAci == null)
            {
                return;
            }

            // Values 1 to 9 get their own swatch colours, and every value from 10 to 255 shows the
            // same DimGray.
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

        private void BuildPresetIoButtons()
        {
            _btnExportPresets = new Button
            {
                Text = "Export…",
                Location = new Point(12, 485),
                Size = new Size(85, 28)
            };
            _btnImportPresets = new Button
            {
                Text = "Import…",
                Location = new Point(103, 485),
                Size = new Size(85, 28)
            };
            _btnAppendPresets = new Button
            {
                Text = "Append…",
                Location = new Point(194, 485),
                Size = new Size(85, 28)
            };

            // Added to the form itself at y 485, below the tab control and to the left of OK and
            // Cancel.
            Controls.Add(_btnExportPresets);
            Controls.Add(_btnImportPresets);
            Controls.Add(_btnAppendPresets);

            _btnExportPresets.Click += (s, e) => OnExportPresets();
            // Import replaces the store's presets and Append adds to them; both go through
            // OnImportPresets.
            _btnImportPresets.Click += (s, e) => OnImportPresets(append: false);
            _btnAppendPresets.Click += (s, e) => OnImportPresets(append: true);
        }

        private void OnExportPresets()
        {
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Filter = "Frame presets (*.json)|*.json|All files (*.*)|*.*";
                dlg.FileName = "frame_presets_export.json";
                dlg.Title = "Export frame presets";
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                try
                {
                    // Exports what the store holds, so unsaved edits in _working are not included.
                    _store.ExportToFile(dlg.FileName);
                    // The count is read from the store after the export call returns.
                    MessageBox.Show(this, $"Exported {_store.List().Count} preset(s) to:\n{dlg.FileName}",
                        "Frame & park settings", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    // Any exception from the store becomes a warning box, and the form's state is
                    // left as it was.
                    MessageBox.Show(this, "Export failed: " + ex.Message,
                        "Frame & park settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        private void OnImportPresets(bool append)
        {
            using (OpenFileDialog dlg = new OpenFileDialog
            {
                Filter = "Frame presets (*.json)|*.json|All files (*.*)|*.*"
            })
            {
                dlg.Title = append ? "Append frame presets" : "Import frame presets (replace)";
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                // Replace asks for confirmation only after the file is chosen, and No leaves the
                // store untouched. Append skips the question.
                if (!append && MessageBox.Show(this,
                        "Replace all presets (except Default) with the file's presets?",
                        "Import frame presets", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    return;
                }

                try
                {
                    // The combo is rebuilt to select whatever the store reports as active
                    // afterwards. That reload refills every field and drops unsaved edits in
                    // _working.
                    int count = _store.ImportFromFile(dlg.FileName, append: append, setActive: true);
                    ReloadPresetCombo(_store.GetActive().Name);
                    MessageBox.Show(this, $"{(append ? "Appended" : "Imported")} {count} preset(s).",
                        "Frame & park settings", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Import failed: " + ex.Message,
                        "Frame & park settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Places a label and text box pair on parent and returns the box; the caller assigns its
        /// Name. The label sits 3 pixels lower so its text lines up with the box.
        /// </summary>
        private static TextBox AddTrackerBox(Control parent, string label, int x, int y, int labelWidth, int boxWidth)
        {
            Label lbl = new Label
            {
                Text = label,
                AutoSize = false,
                Location = new Point(x, y + 3),
                Size = new Size(labelWidth, 22),
                TextAlign = ContentAlignment.MiddleLeft
            };
            TextBox txt = new TextBox
            {
                Location = new Point(x + labelWidth, y),
                Size = new Size(boxWidth, 23)
            };
            parent.Controls.Add(lbl);
            parent.Controls.Add(txt);
            return txt;
        }

        private void UpdateTrackerTabVisibility()
        {
            if (_tabTracker == null || tabControlMain == null)
            {
                return;
            }
            // A null _working counts as not a tracker, so the tab is removed.
            bool isTracker = _working?.FramingType == FramingType.SingleAxisTracker;
            bool hasTab = tabControlMain.TabPages.Contains(_tabTracker);
            if (isTracker && !hasTab)
            {
                // Keeps the tab order Tracker, Tracker pack, Custom piling. It inserts before the
                // pack tab if present, else before Custom piling, else at the end.
                int insertAt = tabControlMain.TabPages.Contains(_tabTrackerPack)
                    ? tabControlMain.TabPages.IndexOf(_tabTrackerPack)
                    : tabControlMain.TabPages.Contains(tabCustomPiling)
                        ? tabControlMain.TabPages.IndexOf(tabCustomPiling)
                        : tabControlMain.TabPages.Count;
                tabControlMain.TabPages.Insert(insertAt, _tabTracker);
            }
            else if (!isTracker && hasTab)
            {
                // If the tracker tab is showing when it disappears, the user is sent to Frame
                // creation.
                if (ReferenceEquals(tabControlMain.SelectedTab, _tabTracker))
                {
                    tabControlMain.SelectedTab = tabFrameCreation;
                }
                tabControlMain.TabPages.Remove(_tabTracker);
            }
        }

        private void ReloadPresetCombo(string selectName)
        {
            // Refilling the items and setting SelectedIndex would fire OnPresetSelectionChanged.
            // The guard stops that, so the fields load exactly once, from the explicit call at the
            // end.
            _loadingPreset = true;
            cmbPreset.Items.Clear();
            // Sorted case-insensitively, so "alpha", "Beta" and "default" list in that order.
            var names = _store.List().Select(p => p.Name)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
            foreach (string n in names)
            {
                cmbPreset.Items.Add(n);
            }
            // Items.IndexOf uses string equality, so selectName must match the stored name's case.
            // A name that isn't found falls back to the first sorted entry.
            int idx = cmbPreset.Items.IndexOf(selectName);
            cmbPreset.SelectedIndex = idx >= 0 ? idx : 0;
            _loadingPreset = false;

            LoadPresetIntoFields((string)cmbPreset.SelectedItem);
        }

        private void LoadPresetIntoFields(string name)
        {
            // A name missing from the store falls back to the active preset.
            FramePreset preset = _store.Get(name) ?? _store.GetActive();
            _working = Clone(preset);
            // The baseline is taken from the fresh copy before any control edits, so OnOkClicked
            // compares against what was loaded.
            _baselineModuleLength = _working.ModuleLengthM;
            _baselineModuleWidth = _working.ModuleWidthM;
            _baselineModuleThickness = _working.ModuleThicknessM;
            _baselineModulePower = _working.ModulePowerWp;

            // Every assignment below raises a change event, and the guard makes those handlers
            // skip.
            _loadingPreset = true;
            // Invariant culture matches ParseDouble, so a value such as 1.134 round-trips whatever
            // the system decimal separator is.
            txtModuleLength.Text = _working.ModuleLengthM.ToString(CultureInfo.InvariantCulture);
            txtModuleWidth.Text = _working.ModuleWidthM.ToString(CultureInfo.InvariantCulture);
            txtModuleThickness.Text = _working.ModuleThicknessM.ToString(CultureInfo.InvariantCulture);
            txtModulePower.Text = _working.ModulePowerWp.ToString(CultureInfo.InvariantCulture);
            // Enum values are used directly as item indices, so each value must be a valid index
            // into the combo lists filled in the constructor.
            cmbFramingType.SelectedIndex = (int)_working.FramingType;
            cmbOrientation.SelectedIndex = (int)_working.Orientation;
            txtRows.Text = _working.Rows.ToString(CultureInfo.InvariantCulture);
            txtColumns.Text = _working.Columns.ToString(CultureInfo.InvariantCulture);
            txtTilt.Text = _working.TiltDegrees.ToString(CultureInfo.InvariantCulture);
            txtHGap.Text = _working.HorizontalGapM.ToString(CultureInfo.InvariantCulture);
            txtVGap.Text = _working.VerticalGapM.ToString(CultureInfo.InvariantCulture);

            // Makes sure the piling boxes have values to show and later edits have an object to
            // write into.
            if (_working.Piling == null)
            {
                _working.Piling = new PilingConfig();
            }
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
            // Filled inside the guard, so the grid's Rows.Clear and Rows.Add don't trigger reads.
            LoadTrackerPackIntoFields(_working.TrackerPack);

            // _numColorAci is null only before BuildColorControl runs.
            if (_numColorAci != null)
            {
                int colourAci = _working.ColorIndex;
                // For example, a stored 0 or 300 becomes 7, both in _working and in the control.
                if (colourAci < 1 || colourAci > 255)
                {
                    colourAci = 7;
                }
                _working.ColorIndex = colourAci;
                _numColorAci.Value = colourAci;
            }
            UpdateSwatch();

            // The guard drops before RefreshDerived, so the read-outs and preview reflect the
            // freshly loaded copy.
            _loadingPreset = false;
            RefreshDerived();
        }

        private void OnPresetSelectionChanged()
        {
            // Ignores selection changes made by ReloadPresetCombo itself.
            if (_loadingPreset)
            {
                return;
            }
            // Switching presets replaces _working, so unsaved edits to the previous preset are
            // lost; only OK saves them.
            string name = cmbPreset.SelectedItem as string;
            if (!string.IsNullOrEmpty(name))
            {
                LoadPresetIntoFields(name);
            }
        }

        /// <summary>
        /// Reparses every control into _working on any edit, then refreshes the derived output.
        /// Tracker fields are read leniently here and strictly only in ValidateTrackerFields on OK.
        /// </summary>
        private void OnFieldChanged()
        {
            if (_loadingPreset || _working == null)
            {
                return;
            }

            // Each field uses its current value as the fallback. Text that doesn't parse, such as
            // "", "1,2" or "abc", therefore keeps the last good value instead of zeroing it.
            _working.ModuleLengthM = ParseDouble(txtModuleLength.Text, _working.ModuleLengthM);
            _working.ModuleWidthM = ParseDouble(txtModuleWidth.Text, _working.ModuleWidthM);
            _working.ModuleThicknessM = ParseDouble(txtModuleThickness.Text, _working.ModuleThicknessM);
            // Integer fields are parsed as doubles and rounded, so "450.6" gives 451.
            _working.ModulePowerWp = (int)Math.Round(ParseDouble(txtModulePower.Text, _working.ModulePowerWp));
            // A combo with no selection (index -1) maps to enum value 0.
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
            // The axial and cross-axis slope limits are kept equal to the entered N/S and E/W
            // values, as ValidateTrackerFields also does on OK.
            _working.MaxAxialSlopePct = _working.MaxNsSlopePct;
            _working.MaxCrossAxisSlopePct = _working.MaxRowToRowEwSlopePct;

            if (_working.Piling == null)
            {
                _working.Piling = new PilingConfig();
            }
            // Pole counts are rounded and kept at least 1, so "0" or "-2" become 1.
            _working.Piling.HorizontalPolesPerFrame =
                Math.Max(1, (int)Math.Round(ParseDouble(txtPilingHCount.Text, _working.Piling.HorizontalPolesPerFrame)));
            _working.Piling.VerticalPolesPerGroup =
                Math.Max(1, (int)Math.Round(ParseDouble(txtPilingVCount.Text, _working.Piling.VerticalPolesPerGroup)));
            _working.Piling.PileDiameterM =
                ParseDouble(txtPilingDiameter.Text, _working.Piling.PileDiameterM);
            _working.Piling.PileDepthM =
                ParseDouble(txtPilingDepth.Text, _working.Piling.PileDepthM);

            // The grid is read before RefreshDerived, whose pack preview uses
            // _working.TrackerPack.
            ReadTrackerPackFromFields();
            RefreshDerived();
        }

        /// <summary>
        /// Recomputes everything shown from _working: the power and pile read-outs, the pack
        /// preview and error, whether the tracker tab is present, and the preview panel.
        /// </summary>
        private void RefreshDerived()
        {
            // F2 with invariant culture, so 12.4 shows as "12.40"; with no working preset the box
            // shows "0.00".
            txtFramePower.Text = _working != null
                ? _working.FramePowerKWp.ToString("F2", CultureInfo.InvariantCulture)
                : "0.00";
            txtPilingPerFrame.Text = _working?.Piling != null
                ? _working.Piling.PilesPerFrame.ToString(CultureInfo.InvariantCulture)
                : "0";
            RefreshTrackerPackPreview();
            // Runs on every change, so switching the framing combo to or from single-axis tracker
            // adds or removes the tracker tab at once.
            UpdateTrackerTabVisibility();
            // Invalidate only queues a repaint; PnlPreview_Paint draws from _working.
            pnlPreview.Invalidate();
        }

        private void OnAddPreset()
        {
            // Suggests a number one past the current preset count, such as "Preset 4" when three
            // exist. A clash with an existing name is caught by the check below.
            string name = Prompt("New preset name", $"Preset {(_store.List().Count + 1)}");
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }
            if (_store.Get(name) != null)
            {
                MessageBox.Show(this, "A preset named '" + name + "' already exists.", "Frame & park settings",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The new preset copies the store's active preset, not _working, so unsaved edits are
            // not carried into it. The reload below then replaces _working with the new preset.
            FramePreset created = Clone(_store.GetActive());
            created.Name = name;
            _store.Save(created);
            _store.SetActive(name);
            ReloadPresetCombo(name);
        }

        private void OnDuplicatePreset()
        {
            // Copies the edited values, unsaved ones included, and falls back to the active preset
            // if nothing is loaded.
            FramePreset src = _working ?? _store.GetActive();
            string name = Prompt("Duplicate preset as", src.Name + " (copy)");
            // Empty input, Cancel or an existing name all return without a message.
            if (string.IsNullOrWhiteSpace(name) || _store.Get(name) != null)
            {
                return;
            }
            FramePreset dup = Clone(src);
            dup.Name = name;
            _store.Save(dup);
            _store.SetActive(name);
            ReloadPresetCombo(name);
        }

        private void OnDeletePreset()
        {
            string name = cmbPreset.SelectedItem as string;
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            // Default is protected case-insensitively, so "default" is refused too.
            if (string.Equals(name, "Default", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "The Default preset cannot be deleted.", "Frame & park settings",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Deletion hits the store at once, with no confirmation. The combo then returns to
            // Default, or to the first name if no exact "Default" is listed.
            _store.Delete(name);
            ReloadPresetCombo("Default");
        }

        private void OnOkClicked()
        {
            // Returns with DialogResult still OK, so the dialog closes with nothing saved.
            if (_working == null)
            {
                return;
            }
            // Tracker field checks apply only to single-axis tracker framing. Setting DialogResult
            // to None keeps the dialog open.
            if (!ValidateTrackerFields())
            {
                DialogResult = DialogResult.None;
                return;
            }
            // Rerunning ValidateTrackerPack also refreshes the error label, and the pack tab is
            // selected so the user sees the message.
            if (_working.FramingType == FramingType.SingleAxisTracker && !ValidateTrackerPack())
            {
                DialogResult = DialogResult.None;
                tabControlMain.SelectedTab = _tabTrackerPack;
                return;
            }
            // The name comes from the combo selection, so the copy is saved under the preset being
            // shown.
            _working.Name = (cmbPreset.SelectedItem as string) ?? _working.Name;
            _store.Save(_working);
            _store.SetActive(_working.Name);

            // Sizes count as changed only when they differ by more than 1e-6 m, and power is
            // compared exactly as an int. For example, 2.278 to 2.279 is a change, but
            // 2.2780000001 is not.
            bool specsChanged =
                Math.Abs(_working.ModuleLengthM - _baselineModuleLength) > 1e-6
                || Math.Abs(_working.ModuleWidthM - _baselineModuleWidth) > 1e-6
                || Math.Abs(_working.ModuleThicknessM - _baselineModuleThickness) > 1e-6
                || _working.ModulePowerWp != _baselineModulePower;
            // The copy is already saved, so answering No still keeps the new specs; only the
            // regeneration is skipped.
            if (specsChanged
                && MessageBox.Show(
                        this,
                        "Module specs have changed.\n\n"
                        + "Your existing panel layout was drawn with the OLD module dimensions. "
                        + "The geometry on screen will NOT match the new specs until you regenerate the layout. "
                        + "BOM export + shading analysis will use the NEW specs, which could ship inconsistent numbers downstream.\n\n"
                        + "Regenerate the layout now?",
                        "Regenerate layout?",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button1) == DialogResult.Yes)
            {
                try
                {
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    // Two Escape characters cancel any command in progress, then the command name
                    // and a newline run it. The string is queued on the active document, and
                    // nothing is sent when there is none.
                    doc?.SendStringToExecute("\x1B\x1BLEAFGENERATE\n", true, false, false);
                }
                catch
                {
                    // best effort only; settings are saved + returned to caller
                }
            }
        }

        /// <summary>
        /// Fills the pack grid and its gap and checkbox controls. Callers run this inside the
        /// loading guard.
        /// </summary>
        private void LoadTrackerPackIntoFields(TrackerPack pack)
        {
            // The grid is null until BuildTrackerPackTab runs.
            if (_gridTrackerPack == null)
            {
                return;
            }

            _gridTrackerPack.Rows.Clear();
            // A missing pack, or one without segments, is displayed as TrackerPack.DefaultUniform
            // for the target module count. _working.TrackerPack itself is not changed until the
            // grid is read back.
            TrackerPack source = pack ?? TrackerPack.DefaultUniform(_working?.TargetModuleCount ?? 0);
            if (source.Segments == null || source.Segments.Count == 0)
            {
                source = TrackerPack.DefaultUniform(_working?.TargetModuleCount ?? 0);
            }

            foreach (PackSegment segment in source.Segments)
            {
                // Null segments are skipped, so they drop out of the pack once the grid is read
                // back.
                if (segment == null)
                {
                    continue;
                }
                _gridTrackerPack.Rows.Add(segment.Kind.ToString(), segment.Count);
            }

            _txtPackJointGap.Text = source.JointGapWidthM.ToString(CultureInfo.InvariantCulture);
            _txtPackMotorGap.Text = source.MotorGapWidthM.ToString(CultureInfo.InvariantCulture);
            _chkPackMotorEnabled.Checked = source.IsMotorGapEnabled;
            _chkPackJointPiles.Checked = source.PlacePilesAtJoints;
        }

        /// <summary>
        /// Rebuilds the pack's segment list from the grid rows, then reads the gap widths and
        /// checkboxes into the pack.
        /// </summary>
        private void ReadTrackerPackFromFields()
        {
            if (_working == null || _gridTrackerPack == null)
            {
                return;
            }

            // Updates the working copy's own pack in place, since Clone gave it a separate one.
            // When _working has no pack, it starts from the default pack.
            TrackerPack pack = _working.TrackerPack ?? TrackerPack.DefaultUniform(_working.TargetModuleCount);
            List<PackSegment> segments = new List<PackSegment>();
            foreach (DataGridViewRow row in _gridTrackerPack.Rows)
            {
                if (row.IsNewRow)
                {
                    continue;
                }
                string kindText = Convert.ToString(row.Cells["Kind"].Value);
                PackSegmentKind kind;
                // Blank or unknown Kind text is treated as Modules.
                if (!TryParsePackKind(kindText, out kind))
                {
                    kind = PackSegmentKind.Modules;
                }
                // The count falls back to 1 for Motor rows and 0 otherwise, and is rounded and
                // floored at 0. So ("Motor", "") gives Motor 1, ("Modules", "-3") gives 0, and
                // ("JointGap", "2.4") gives 2.
                int count = Math.Max(0, (int)Math.Round(ParseDouble(Convert.ToString(row.Cells["Count"].Value), kind == PackSegmentKind.Motor ? 1 : 0)));
                if (kind == PackSegmentKind.Motor)
                {
                    count = Math.Max(1, count);
                }
                // Zero-count Modules and JointGap rows are left out of the pack but stay visible
                // in the grid.
                if (count == 0 && kind != PackSegmentKind.Motor)
                {
                    continue;
                }
                segments.Add(new PackSegment(kind, count));
            }

            pack.Segments = segments;
            // Negative widths become 0, and text that doesn't parse keeps the pack's previous
            // width.
            pack.JointGapWidthM = Math.Max(0d, ParseDouble(_txtPackJointGap.Text, pack.JointGapWidthM));
            pack.MotorGapWidthM = Math.Max(0d, ParseDouble(_txtPackMotorGap.Text, pack.MotorGapWidthM));
            pack.IsMotorGapEnabled = _chkPackMotorEnabled.Checked;
            pack.PlacePilesAtJoints = _chkPackJointPiles.Checked;
            _working.TrackerPack = pack;
        }

        private void AddTrackerPackRow()
        {
            // A new row starts as one module.
            _gridTrackerPack.Rows.Add("Modules", 1);
            // Read and refresh directly so the new row counts toward the module total at once.
            ReadTrackerPackFromFields();
            RefreshDerived();
        }

        private void RemoveSelectedTrackerPackRow()
        {
            if (_gridTrackerPack.SelectedRows.Count == 0)
            {
                return;
            }
            DataGridViewRow row = _gridTrackerPack.SelectedRows[0];
            if (row.IsNewRow)
            {
                return;
            }
            _gridTrackerPack.Rows.Remove(row);
            ReadTrackerPackFromFields();
            RefreshDerived();
        }

        private void MoveSelectedTrackerPackRow(int delta)
        {
            if (_gridTrackerPack.SelectedRows.Count == 0)
            {
                return;
            }
            int index = _gridTrackerPack.SelectedRows[0].Index;
            int target = index + delta;
            // Moves stop at the ends: the first row can't go up (target -1) and the last row can't
            // go down.
            if (index < 0 || target < 0 || target >= _gridTrackerPack.Rows.Count)
            {
                return;
            }

            // The values are captured before RemoveAt, because the row is gone afterwards.
            object kind = _gridTrackerPack.Rows[index].Cells["Kind"].Value;
            object count = _gridTrackerPack.Rows[index].Cells["Count"].Value;
            // RemoveAt raises RowsRemoved, which reads the grid while this row is briefly missing.
            // The explicit read below restores the complete order.
            _gridTrackerPack.Rows.RemoveAt(index);
            _gridTrackerPack.Rows.Insert(target, kind, count);
            // Reselecting the moved row lets repeated clicks keep moving the same row.
            _gridTrackerPack.Rows[target].Selected = true;
            ReadTrackerPackFromFields();
            RefreshDerived();
        }

        private void RefreshTrackerPackPreview()
        {
            if (_working == null || _lblPackPreview == null)
            {
                return;
            }

            TrackerPack pack = _working.TrackerPack;
            int target = _working.TargetModuleCount;
            int actual = pack.ModuleCountTotal;
            // The tracker length is computed from the pack using the module width.
            double trackerLength = pack.TrackerLengthM(_working.ModuleWidthM);
            // For example, 56 pack modules against a target of 58 with a 41.2 m length reads
            // "Modules: 56/58   Tracker length: 41.2 m".
            _lblPackPreview.Text = $"Modules: {actual}/{target}   Tracker length: {trackerLength:0.###} m";
            // Called only to update the error label; the result is not used here.
            ValidateTrackerPack();
        }

        private bool ValidateTrackerPack()
        {
            // Reports valid when there is nothing loaded or the error label does not exist yet.
            if (_working == null || _lblPackError == null)
            {
                return true;
            }

            int target = _working.TargetModuleCount;
            int actual = _working.TrackerPack.ModuleCountTotal;
            // Only an exact match passes; one module too many or too few shows the error.
            bool valid = actual == target;
            _lblPackError.Text = valid
                ? ""
                : $"Tracker pack module count ({actual}) must match Rows x Columns ({target}).";
            return valid;
        }

        private static bool TryParsePackKind(string text, out PackSegmentKind kind)
        {
            // Matches names case-insensitively, and a null text becomes "", which fails. Numeric
            // text also parses as an enum value.
            return Enum.TryParse(text ?? "", true, out kind);
        }

        /// <summary>
        /// Strictly checks the seven tracker boxes in screen order and stops at the first failure.
        /// Each failure shows a message, selects the tracker tab and focuses the bad box.
        /// </summary>
        private bool ValidateTrackerFields()
        {
            if (_working?.FramingType != FramingType.SingleAxisTracker)
            {
                return true;
            }

            double axisAzimuthDeg;
            // Unlike ParseDouble, a blank or non-numeric box fails here, so OK can't pass on a
            // stale fallback value.
            if (!TryReadRequired(_txtAxisAzimuth, "Axis azimuth", out axisAzimuthDeg))
            {
                return false;
            }
            // Inclusive range: -360 and 360 pass, 361 fails.
            if (axisAzimuthDeg < -360.0 || axisAzimuthDeg > 360.0)
            {
                return ShowTrackerValidationError(_txtAxisAzimuth, "Axis azimuth must be between -360 and 360 degrees.");
            }

            double romMinDeg;
            if (!TryReadRequired(_txtRomMin, "ROM min", out romMinDeg))
            {
                return false;
            }

            double romMaxDeg;
            if (!TryReadRequired(_txtRomMax, "ROM max", out romMaxDeg))
            {
                return false;
            }

            if (romMinDeg < -90.0 || romMinDeg > 90.0)
            {
                return ShowTrackerValidationError(_txtRomMin, "ROM min must be between -90 and 90 degrees.");
            }
            if (romMaxDeg < -90.0 || romMaxDeg > 90.0)
            {
                return ShowTrackerValidationError(_txtRomMax, "ROM max must be between -90 and 90 degrees.");
            }
            // For example, ROM min 60 and max 45 each pass the -90 to 90 test but fail here, with
            // focus on ROM min.
            if (romMinDeg > romMaxDeg)
            {
                return ShowTrackerValidationError(_txtRomMin, "ROM min must be less than or equal to ROM max.");
            }

            double heightLowM;
            if (!TryReadRequired(_txtHeightLow, "Height at low pose", out heightLowM))
            {
                return false;
            }

            double heightHighM;
            if (!TryReadRequired(_txtHeightHigh, "Height at high pose", out heightHighM))
            {
                return false;
            }

            // Both heights must be strictly positive; equal low and high heights are allowed.
            if (heightLowM <= 0.0)
            {
                return ShowTrackerValidationError(_txtHeightLow, "Height at low pose must be greater than 0.");
            }
            if (heightHighM <= 0.0)
            {
                return ShowTrackerValidationError(_txtHeightHigh, "Height at high pose must be greater than 0.");
            }
            if (heightLowM > heightHighM)
            {
                return ShowTrackerValidationError(_txtHeightLow, "Height at low pose must be less than or equal to height at high pose.");
            }

            double maxNsSlopePct;
            if (!TryReadRequired(_txtMaxNsSlope, "Max N/S slope", out maxNsSlopePct))
            {
                return false;
            }

            double maxEwSlopePct;
            if (!TryReadRequired(_txtMaxEwSlope, "Max E/W rack-to-rack", out maxEwSlopePct))
            {
                return false;
            }

            // Zero or negative slopes fail, and there is no upper limit.
            if (maxNsSlopePct <= 0.0)
            {
                return ShowTrackerValidationError(_txtMaxNsSlope, "Max N/S slope must be greater than 0.");
            }
            if (maxEwSlopePct <= 0.0)
            {
                return ShowTrackerValidationError(_txtMaxEwSlope, "Max E/W rack-to-rack slope must be greater than 0.");
            }

            // The strictly parsed values are written back only after every check passes,
            // overwriting what OnFieldChanged held.
            _working.AxisAzimuthDeg = axisAzimuthDeg;
            _working.RomMinDeg = romMinDeg;
            _working.RomMaxDeg = romMaxDeg;
            _working.HeightAtLowPoseM = heightLowM;
            _working.HeightAtHighPoseM = heightHighM;
            _working.MaxNsSlopePct = maxNsSlopePct;
            _working.MaxRowToRowEwSlopePct = maxEwSlopePct;
            _working.MaxAxialSlopePct = maxNsSlopePct;
            _working.MaxCrossAxisSlopePct = maxEwSlopePct;
            return true;
        }

        private bool TryReadRequired(TextBox box, string label, out double value)
        {
            // Same rules as ParseDouble, invariant culture with NumberStyles.Float. So "12.5" and
            // "1e2" pass but "12,5" fails.
            if (double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return true;
            }
            // ShowTrackerValidationError always returns false, so this reports failure after the
            // message.
            return ShowTrackerValidationError(box, label + " must be a numeric value.");
        }

        private bool ShowTrackerValidationError(Control control, string message)
        {
            MessageBox.Show(this, message, "Frame & park settings",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Every caller passes a tracker-tab box, so that tab is selected before the box gets
            // focus.
            tabControlMain.SelectedTab = _tabTracker;
            control.Focus();
            return false;
        }

        /// <summary>
        /// Paints a schematic from _working: a top-down module grid in the upper half, a tilted
        /// side view below it, and a power caption at the bottom.
        /// </summary>
        private void PnlPreview_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Color.White);
            // Non-positive rows or columns leave only the white background.
            if (_working == null || _working.Rows <= 0 || _working.Columns <= 0)
            {
                return;
            }

            // Crude schematic: top-down small module grid in the upper half of the panel.
            int rows = _working.Rows;
            int cols = _working.Columns;
            // The grid uses the panel's upper half, inset by the 12-pixel margin on each side.
            int pw = pnlPreview.ClientSize.Width;
            int ph = pnlPreview.ClientSize.Height / 2;
            int margin = 12;
            float cellW = (pw - 2 * margin) / (float)cols;
            float cellH = (ph - 2 * margin) / (float)rows;
            // Cells are square, sized by the smaller of the per-column and per-row space, with a
            // 4-pixel minimum. A 268 by 214 half-panel with 2 rows and 10 columns gives cellW 24.4
            // and cellH 95, so cells are 24.4 pixels.
            float cell = Math.Max(4, Math.Min(cellW, cellH));

            using (Pen pen = new Pen(Color.DimGray))
            {
                float ox = margin;
                float oy = margin;
                for (int r = 0; r < rows; r++)
                {
                    for (int c = 0; c < cols; c++)
                    {
                        // Each outline is drawn one pixel smaller than its cell.
                        RectangleF rect = new RectangleF(ox + c * cell, oy + r * cell, cell - 1, cell - 1);
                        g.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);
                    }
                }
                g.DrawString("Top", SystemFonts.DefaultFont, Brushes.Gray, margin, ph + 2);
            }

            // Side schematic: line of modules with the tilt angle cosine length + sine rise.
            float sideOy = ph + 20;
            // The side view starts 20 pixels below the grid half and spans the width inside the
            // margins.
            float sideLen = pw - 2 * margin;
            double rad = _working.TiltDegrees * Math.PI / 180.0;
            float dx = (float)(sideLen * Math.Cos(rad));
            // The line's run is width times cos(tilt) and its rise is width times sin(tilt). A
            // 244-pixel width at 30 degrees gives dx 211.3 and dy 122, so the left end sits 122
            // pixels lower than the right.
            float dy = (float)(sideLen * Math.Sin(rad));
            using (Pen pen = new Pen(Color.SteelBlue, 2))
            {
                g.DrawLine(pen, margin, sideOy + dy, margin + dx, sideOy);
                // A parallel copy 30 pixels lower gives the side view a second edge.
                g.DrawLine(pen, margin, sideOy + dy + 30, margin + dx, sideOy + 30);
            }
            g.DrawString($"Side (tilt {_working.TiltDegrees:0.##}°)", SystemFonts.DefaultFont, Brushes.Gray, margin, sideOy - 14);

            // Frame-power line at the bottom of the panel.
            g.DrawString($"{rows} × {cols} ≈ {_working.FramePowerKWp:0.##} kWp",
                         SystemFonts.DefaultFont, Brushes.Black, margin, pnlPreview.ClientSize.Height - 18);
        }

        /// <summary>
        /// Copies every listed property, building a new PilingConfig and a new tracker pack, so
        /// edits to the result never reach src. A null Piling on src becomes a default
        /// PilingConfig. Any FramePreset property not listed keeps its default instead of src's
        /// value.
        /// </summary>
        private static FramePreset Clone(FramePreset src)
        {
            FramePreset p = new FramePreset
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
                PileTemplateName = src.PileTemplateName
            };
            p.Piling = src.Piling != null
                ? new PilingConfig
                {
                    HorizontalPolesPerFrame = src.Piling.HorizontalPolesPerFrame,
                    VerticalPolesPerGroup = src.Piling.VerticalPolesPerGroup,
                    PileDiameterM = src.Piling.PileDiameterM,
                    PileDepthM = src.Piling.PileDepthM,
                    MinPileLengthM = src.Piling.MinPileLengthM,
                    MaxPileLengthM = src.Piling.MaxPileLengthM
                }
                : new PilingConfig();
            return p;
        }

        /// <summary>
        /// A null pack stays null. Segments are copied into new PackSegment objects, and a null
        /// Segments list stays null.
        /// </summary>
        private static TrackerPack CloneTrackerPack(TrackerPack src)
        {
            if (src == null)
            {
                return null;
            }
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
        /// Lenient parse used by OnFieldChanged and ReadTrackerPackFromFields. "3.5" gives 3.5,
        /// while "", null or "3,5" give the fallback.
        /// </summary>
        private static double ParseDouble(string text, double fallback)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : fallback;
        }

        /// <summary>
        /// Modal one-line name prompt. OK or Enter returns the trimmed text, so "  A  " becomes "A"
        /// and blank input becomes "". Cancel, Escape or closing the window returns null.
        /// </summary>
        private static string Prompt(string caption, string initial)
        {
            using (Form form = new Form())
            {
                form.Text = caption;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterParent;
                form.ClientSize = new Size(320, 110);
                form.MinimizeBox = false;
                form.MaximizeBox = false;

                TextBox tb = new TextBox { Left = 12, Top = 20, Width = 296, Text = initial };
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 150, Top = 60, Width = 70 };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 230, Top = 60, Width = 80 };
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                form.Controls.Add(tb);
                form.Controls.Add(ok);
                form.Controls.Add(cancel);

                return form.ShowDialog() == DialogResult.OK ? tb.Text.Trim() : null;
            }
        }


        // ----------------------------------------------------------------------
        // Hand-built control tree mirroring a designer layout: Module group,
        // Frame group (Framing / Orientation / Rows / Columns / Tilt / H gap /
        // V gap / frame power), Piling group (config fields), preset toolbar,
        // preview pane, OK / Cancel. Add new controls here and reference them
        // by name in the constructor / handlers above.
        // ----------------------------------------------------------------------

        private System.Windows.Forms.Label lblPreset;
        private System.Windows.Forms.ComboBox cmbPreset;
        private System.Windows.Forms.Button btnAddPreset;
        private System.Windows.Forms.Button btnDuplicatePreset;
        private System.Windows.Forms.Button btnDeletePreset;

        /// <summary>
        /// The four fixed tabs live here; the tracker and tracker-pack tabs are inserted relative
        /// to tabCustomPiling at run time.
        /// </summary>
        private System.Windows.Forms.TabControl tabControlMain;
        private System.Windows.Forms.TabPage tabFrameCreation;
        private System.Windows.Forms.TabPage tabPlacementSetup;
        private System.Windows.Forms.TabPage tabParkSettings;
        private System.Windows.Forms.TabPage tabCustomPiling;

        private System.Windows.Forms.GroupBox grpModule;
        private System.Windows.Forms.Label lblModuleLength;
        private System.Windows.Forms.TextBox txtModuleLength;
        private System.Windows.Forms.Label lblModuleWidth;
        private System.Windows.Forms.TextBox txtModuleWidth;
        private System.Windows.Forms.Label lblModuleThickness;
        private System.Windows.Forms.TextBox txtModuleThickness;
        private System.Windows.Forms.Label lblModulePower;
        private System.Windows.Forms.TextBox txtModulePower;

        private System.Windows.Forms.GroupBox grpFrame;
        private System.Windows.Forms.Label lblFramingType;
        private System.Windows.Forms.ComboBox cmbFramingType;
        private System.Windows.Forms.Label lblOrientation;
        private System.Windows.Forms.ComboBox cmbOrientation;
        private System.Windows.Forms.Label lblRows;
        private System.Windows.Forms.TextBox txtRows;
        private System.Windows.Forms.Label lblColumns;
        private System.Windows.Forms.TextBox txtColumns;
        private System.Windows.Forms.Label lblTilt;
        private System.Windows.Forms.TextBox txtTilt;
        private System.Windows.Forms.Label lblHGap;
        private System.Windows.Forms.TextBox txtHGap;
        private System.Windows.Forms.Label lblVGap;
        private System.Windows.Forms.TextBox txtVGap;
        private System.Windows.Forms.Label lblFramePower;
        /// <summary>
        /// Read-only output filled by RefreshDerived and never parsed back.
        /// </summary>
        private System.Windows.Forms.TextBox txtFramePower;

        private System.Windows.Forms.Label lblPlacementPlaceholder;
        private System.Windows.Forms.Label lblParkPlaceholder;

        private System.Windows.Forms.GroupBox grpPiling;
        private System.Windows.Forms.Label lblPilingHCount;
        private System.Windows.Forms.TextBox txtPilingHCount;
        private System.Windows.Forms.Label lblPilingVCount;
        private System.Windows.Forms.TextBox txtPilingVCount;
        private System.Windows.Forms.Label lblPilingDiameter;
        private System.Windows.Forms.TextBox txtPilingDiameter;
        private System.Windows.Forms.Label lblPilingDepth;
        private System.Windows.Forms.TextBox txtPilingDepth;
        private System.Windows.Forms.Label lblPilingPerFrame;
        /// <summary>
        /// Read-only piles-per-frame output from RefreshDerived.
        /// </summary>
        private System.Windows.Forms.TextBox txtPilingPerFrame;

        /// <summary>
        /// Painted only by PnlPreview_Paint; RefreshDerived invalidates it after each change.
        /// </summary>
        private System.Windows.Forms.Panel pnlPreview;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;

        /// <summary>
        /// Container disposed in Dispose when it is non-null.
        /// </summary>
        private IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the hand-laid controls and builds the hierarchy: module and frame groups on
        /// Frame creation, the piling group on Custom piling, and the tab control, preview and
        /// OK/Cancel on the form. OK and Cancel are the AcceptButton and CancelButton with
        /// DialogResult values. So Enter goes through the OK validation, and Escape closes without
        /// saving _working. It must run before the Build methods in the constructor.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblPreset = new System.Windows.Forms.Label();
            this.cmbPreset = new System.Windows.Forms.ComboBox();
            this.btnAddPreset = new System.Windows.Forms.Button();
            this.btnDuplicatePreset = new System.Windows.Forms.Button();
            this.btnDeletePreset = new System.Windows.Forms.Button();

            this.tabControlMain = new System.Windows.Forms.TabControl();
            this.tabFrameCreation = new System.Windows.Forms.TabPage();
            this.tabPlacementSetup = new System.Windows.Forms.TabPage();
            this.tabParkSettings = new System.Windows.Forms.TabPage();
            this.tabCustomPiling = new System.Windows.Forms.TabPage();

            this.grpModule = new System.Windows.Forms.GroupBox();
            this.lblModuleLength = new System.Windows.Forms.Label();
            this.txtModuleLength = new System.Windows.Forms.TextBox();
            this.lblModuleWidth = new System.Windows.Forms.Label();
            this.txtModuleWidth = new System.Windows.Forms.TextBox();
            this.lblModuleThickness = new System.Windows.Forms.Label();
            this.txtModuleThickness = new System.Windows.Forms.TextBox();
            this.lblModulePower = new System.Windows.Forms.Label();
            this.txtModulePower = new System.Windows.Forms.TextBox();

            this.grpFrame = new System.Windows.Forms.GroupBox();
            this.lblFramingType = new System.Windows.Forms.Label();
            this.cmbFramingType = new System.Windows.Forms.ComboBox();
            this.lblOrientation = new System.Windows.Forms.Label();
            this.cmbOrientation = new System.Windows.Forms.ComboBox();
            this.lblRows = new System.Windows.Forms.Label();
            this.txtRows = new System.Windows.Forms.TextBox();
            this.lblColumns = new System.Windows.Forms.Label();
            this.txtColumns = new System.Windows.Forms.TextBox();
            this.lblTilt = new System.Windows.Forms.Label();
            this.txtTilt = new System.Windows.Forms.TextBox();
            this.lblHGap = new System.Windows.Forms.Label();
            this.txtHGap = new System.Windows.Forms.TextBox();
            this.lblVGap = new System.Windows.Forms.Label();
            this.txtVGap = new System.Windows.Forms.TextBox();
            this.lblFramePower = new System.Windows.Forms.Label();
            this.txtFramePower = new System.Windows.Forms.TextBox();

            this.lblPlacementPlaceholder = new System.Windows.Forms.Label();
            this.lblParkPlaceholder = new System.Windows.Forms.Label();

            this.grpPiling = new System.Windows.Forms.GroupBox();
            this.lblPilingHCount = new System.Windows.Forms.Label();
            this.txtPilingHCount = new System.Windows.Forms.TextBox();
            this.lblPilingVCount = new System.Windows.Forms.Label();
            this.txtPilingVCount = new System.Windows.Forms.TextBox();
            this.lblPilingDiameter = new System.Windows.Forms.Label();
            this.txtPilingDiameter = new System.Windows.Forms.TextBox();
            this.lblPilingDepth = new System.Windows.Forms.Label();
            this.txtPilingDepth = new System.Windows.Forms.TextBox();
            this.lblPilingPerFrame = new System.Windows.Forms.Label();
            this.txtPilingPerFrame = new System.Windows.Forms.TextBox();

            this.pnlPreview = new System.Windows.Forms.Panel();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();

            // Preset row
            this.lblPreset.Text = "Current preset:";
            this.lblPreset.AutoSize = true;
            this.lblPreset.Location = new System.Drawing.Point(12, 15);
            this.cmbPreset.Name = "cmbPreset";
            this.cmbPreset.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbPreset.Location = new System.Drawing.Point(110, 12);
            this.cmbPreset.Size = new System.Drawing.Size(200, 23);
            this.btnAddPreset.Name = "btnAddPreset";
            this.btnAddPreset.Text = "+";
            this.btnAddPreset.Location = new System.Drawing.Point(316, 11);
            this.btnAddPreset.Size = new System.Drawing.Size(28, 25);
            this.btnDuplicatePreset.Name = "btnDuplicatePreset";
            this.btnDuplicatePreset.Text = "⎘";
            this.btnDuplicatePreset.Location = new System.Drawing.Point(346, 11);
            this.btnDuplicatePreset.Size = new System.Drawing.Size(28, 25);
            this.btnDeletePreset.Name = "btnDeletePreset";
            this.btnDeletePreset.Text = "×";
            this.btnDeletePreset.Location = new System.Drawing.Point(376, 11);
            this.btnDeletePreset.Size = new System.Drawing.Size(28, 25);

            // TabControl
            this.tabControlMain.Name = "tabControlMain";
            this.tabControlMain.Location = new System.Drawing.Point(12, 45);
            this.tabControlMain.Size = new System.Drawing.Size(420, 430);
            this.tabControlMain.Controls.Add(this.tabFrameCreation);
            this.tabControlMain.Controls.Add(this.tabPlacementSetup);
            this.tabControlMain.Controls.Add(this.tabParkSettings);
            this.tabControlMain.Controls.Add(this.tabCustomPiling);

            this.tabFrameCreation.Name = "tabFrameCreation";
            this.tabFrameCreation.Text = "Frame creation";
            this.tabFrameCreation.UseVisualStyleBackColor = true;
            this.tabFrameCreation.Padding = new System.Windows.Forms.Padding(3);

            this.tabPlacementSetup.Name = "tabPlacementSetup";
            this.tabPlacementSetup.Text = "Placement setup";
            this.tabPlacementSetup.UseVisualStyleBackColor = true;

            this.tabParkSettings.Name = "tabParkSettings";
            this.tabParkSettings.Text = "Park settings";
            this.tabParkSettings.UseVisualStyleBackColor = true;

            this.tabCustomPiling.Name = "tabCustomPiling";
            this.tabCustomPiling.Text = "Custom piling";
            this.tabCustomPiling.UseVisualStyleBackColor = true;

            // Module group
            this.grpModule.Text = "Module";
            this.grpModule.Location = new System.Drawing.Point(10, 10);
            this.grpModule.Size = new System.Drawing.Size(390, 115);

            this.lblModuleLength.Text = "Length (m):";
            this.lblModuleLength.AutoSize = true;
            this.lblModuleLength.Location = new System.Drawing.Point(12, 25);
            this.txtModuleLength.Name = "txtModuleLength";
            this.txtModuleLength.Location = new System.Drawing.Point(110, 22);
            this.txtModuleLength.Size = new System.Drawing.Size(80, 23);

            this.lblModuleWidth.Text = "Width (m):";
            this.lblModuleWidth.AutoSize = true;
            this.lblModuleWidth.Location = new System.Drawing.Point(210, 25);
            this.txtModuleWidth.Name = "txtModuleWidth";
            this.txtModuleWidth.Location = new System.Drawing.Point(300, 22);
            this.txtModuleWidth.Size = new System.Drawing.Size(80, 23);

            this.lblModuleThickness.Text = "Thickness (m):";
            this.lblModuleThickness.AutoSize = true;
            this.lblModuleThickness.Location = new System.Drawing.Point(12, 55);
            this.txtModuleThickness.Name = "txtModuleThickness";
            this.txtModuleThickness.Location = new System.Drawing.Point(110, 52);
            this.txtModuleThickness.Size = new System.Drawing.Size(80, 23);

            this.lblModulePower.Text = "Power (Wp):";
            this.lblModulePower.AutoSize = true;
            this.lblModulePower.Location = new System.Drawing.Point(210, 55);
            this.txtModulePower.Name = "txtModulePower";
            this.txtModulePower.Location = new System.Drawing.Point(300, 52);
            this.txtModulePower.Size = new System.Drawing.Size(80, 23);

            this.grpModule.Controls.Add(this.lblModuleLength);
            this.grpModule.Controls.Add(this.txtModuleLength);
            this.grpModule.Controls.Add(this.lblModuleWidth);
            this.grpModule.Controls.Add(this.txtModuleWidth);
            this.grpModule.Controls.Add(this.lblModuleThickness);
            this.grpModule.Controls.Add(this.txtModuleThickness);
            this.grpModule.Controls.Add(this.lblModulePower);
            this.grpModule.Controls.Add(this.txtModulePower);

            // Frame group
            this.grpFrame.Text = "Frame";
            this.grpFrame.Location = new System.Drawing.Point(10, 135);
            this.grpFrame.Size = new System.Drawing.Size(390, 255);

            this.lblFramingType.Text = "Framing type:";
            this.lblFramingType.AutoSize = true;
            this.lblFramingType.Location = new System.Drawing.Point(12, 25);
            this.cmbFramingType.Name = "cmbFramingType";
            this.cmbFramingType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbFramingType.Location = new System.Drawing.Point(110, 22);
            this.cmbFramingType.Size = new System.Drawing.Size(270, 23);

            this.lblOrientation.Text = "Orientation:";
            this.lblOrientation.AutoSize = true;
            this.lblOrientation.Location = new System.Drawing.Point(12, 55);
            this.cmbOrientation.Name = "cmbOrientation";
            this.cmbOrientation.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbOrientation.Location = new System.Drawing.Point(110, 52);
            this.cmbOrientation.Size = new System.Drawing.Size(270, 23);

            this.lblRows.Text = "Rows:";
            this.lblRows.AutoSize = true;
            this.lblRows.Location = new System.Drawing.Point(12, 85);
            this.txtRows.Name = "txtRows";
            this.txtRows.Location = new System.Drawing.Point(110, 82);
            this.txtRows.Size = new System.Drawing.Size(80, 23);

            this.lblColumns.Text = "Columns:";
            this.lblColumns.AutoSize = true;
            this.lblColumns.Location = new System.Drawing.Point(210, 85);
            this.txtColumns.Name = "txtColumns";
            this.txtColumns.Location = new System.Drawing.Point(300, 82);
            this.txtColumns.Size = new System.Drawing.Size(80, 23);

            this.lblTilt.Text = "Tilt (°):";
            this.lblTilt.AutoSize = true;
            this.lblTilt.Location = new System.Drawing.Point(12, 115);
            this.txtTilt.Name = "txtTilt";
            this.txtTilt.Location = new System.Drawing.Point(110, 112);
            this.txtTilt.Size = new System.Drawing.Size(80, 23);

            this.lblHGap.Text = "H gap (m):";
            this.lblHGap.AutoSize = true;
            this.lblHGap.Location = new System.Drawing.Point(12, 145);
            this.txtHGap.Name = "txtHGap";
            this.txtHGap.Location = new System.Drawing.Point(110, 142);
            this.txtHGap.Size = new System.Drawing.Size(80, 23);

            this.lblVGap.Text = "V gap (m):";
            this.lblVGap.AutoSize = true;
            this.lblVGap.Location = new System.Drawing.Point(210, 145);
            this.txtVGap.Name = "txtVGap";
            this.txtVGap.Location = new System.Drawing.Point(300, 142);
            this.txtVGap.Size = new System.Drawing.Size(80, 23);

            this.lblFramePower.Text = "Frame power (kWp):";
            this.lblFramePower.AutoSize = true;
            this.lblFramePower.Location = new System.Drawing.Point(12, 185);
            this.txtFramePower.Name = "txtFramePower";
            this.txtFramePower.ReadOnly = true;
            this.txtFramePower.Location = new System.Drawing.Point(140, 182);
            this.txtFramePower.Size = new System.Drawing.Size(100, 23);

            this.grpFrame.Controls.Add(this.lblFramingType);
            this.grpFrame.Controls.Add(this.cmbFramingType);
            this.grpFrame.Controls.Add(this.lblOrientation);
            this.grpFrame.Controls.Add(this.cmbOrientation);
            this.grpFrame.Controls.Add(this.lblRows);
            this.grpFrame.Controls.Add(this.txtRows);
            this.grpFrame.Controls.Add(this.lblColumns);
            this.grpFrame.Controls.Add(this.txtColumns);
            this.grpFrame.Controls.Add(this.lblTilt);
            this.grpFrame.Controls.Add(this.txtTilt);
            this.grpFrame.Controls.Add(this.lblHGap);
            this.grpFrame.Controls.Add(this.txtHGap);
            this.grpFrame.Controls.Add(this.lblVGap);
            this.grpFrame.Controls.Add(this.txtVGap);
            this.grpFrame.Controls.Add(this.lblFramePower);
            this.grpFrame.Controls.Add(this.txtFramePower);

            this.tabFrameCreation.Controls.Add(this.grpModule);
            this.tabFrameCreation.Controls.Add(this.grpFrame);

            // Placement setup placeholder
            this.lblPlacementPlaceholder.Text = "Placement setup - coming in a later slice.";
            this.lblPlacementPlaceholder.AutoSize = true;
            this.lblPlacementPlaceholder.Location = new System.Drawing.Point(20, 20);
            this.tabPlacementSetup.Controls.Add(this.lblPlacementPlaceholder);

            // Park settings placeholder
            this.lblParkPlaceholder.Text = "Park settings - coming in a later slice.";
            this.lblParkPlaceholder.AutoSize = true;
            this.lblParkPlaceholder.Location = new System.Drawing.Point(20, 20);
            this.tabParkSettings.Controls.Add(this.lblParkPlaceholder);

            // Piling group
            this.grpPiling.Text = "Piling";
            this.grpPiling.Location = new System.Drawing.Point(10, 10);
            this.grpPiling.Size = new System.Drawing.Size(390, 200);

            this.lblPilingHCount.Text = "Horizontal poles / frame:";
            this.lblPilingHCount.AutoSize = true;
            this.lblPilingHCount.Location = new System.Drawing.Point(12, 25);
            this.txtPilingHCount.Name = "txtPilingHCount";
            this.txtPilingHCount.Location = new System.Drawing.Point(175, 22);
            this.txtPilingHCount.Size = new System.Drawing.Size(80, 23);

            this.lblPilingVCount.Text = "Vertical poles / group:";
            this.lblPilingVCount.AutoSize = true;
            this.lblPilingVCount.Location = new System.Drawing.Point(12, 55);
            this.txtPilingVCount.Name = "txtPilingVCount";
            this.txtPilingVCount.Location = new System.Drawing.Point(175, 52);
            this.txtPilingVCount.Size = new System.Drawing.Size(80, 23);

            this.lblPilingDiameter.Text = "Pile diameter (m):";
            this.lblPilingDiameter.AutoSize = true;
            this.lblPilingDiameter.Location = new System.Drawing.Point(12, 85);
            this.txtPilingDiameter.Name = "txtPilingDiameter";
            this.txtPilingDiameter.Location = new System.Drawing.Point(175, 82);
            this.txtPilingDiameter.Size = new System.Drawing.Size(80, 23);

            this.lblPilingDepth.Text = "Pile depth (m):";
            this.lblPilingDepth.AutoSize = true;
            this.lblPilingDepth.Location = new System.Drawing.Point(12, 115);
            this.txtPilingDepth.Name = "txtPilingDepth";
            this.txtPilingDepth.Location = new System.Drawing.Point(175, 112);
            this.txtPilingDepth.Size = new System.Drawing.Size(80, 23);

            this.lblPilingPerFrame.Text = "Piles / frame:";
            this.lblPilingPerFrame.AutoSize = true;
            this.lblPilingPerFrame.Location = new System.Drawing.Point(12, 155);
            this.txtPilingPerFrame.Name = "txtPilingPerFrame";
            this.txtPilingPerFrame.ReadOnly = true;
            this.txtPilingPerFrame.Location = new System.Drawing.Point(175, 152);
            this.txtPilingPerFrame.Size = new System.Drawing.Size(80, 23);

            this.grpPiling.Controls.Add(this.lblPilingHCount);
            this.grpPiling.Controls.Add(this.txtPilingHCount);
            this.grpPiling.Controls.Add(this.lblPilingVCount);
            this.grpPiling.Controls.Add(this.txtPilingVCount);
            this.grpPiling.Controls.Add(this.lblPilingDiameter);
            this.grpPiling.Controls.Add(this.txtPilingDiameter);
            this.grpPiling.Controls.Add(this.lblPilingDepth);
            this.grpPiling.Controls.Add(this.txtPilingDepth);
            this.grpPiling.Controls.Add(this.lblPilingPerFrame);
            this.grpPiling.Controls.Add(this.txtPilingPerFrame);

            this.tabCustomPiling.Controls.Add(this.grpPiling);

            // Preview pane (right side)
            this.pnlPreview.Name = "pnlPreview";
            this.pnlPreview.Location = new System.Drawing.Point(445, 45);
            this.pnlPreview.Size = new System.Drawing.Size(270, 430);
            this.pnlPreview.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pnlPreview.BackColor = System.Drawing.Color.White;

            // OK / Cancel
            this.btnOK.Name = "btnOK";
            this.btnOK.Text = "OK";
            this.btnOK.Location = new System.Drawing.Point(545, 485);
            this.btnOK.Size = new System.Drawing.Size(80, 28);
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;

            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Text = "Cancel";
            this.btnCancel.Location = new System.Drawing.Point(635, 485);
            this.btnCancel.Size = new System.Drawing.Size(80, 28);
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;

            // Form
            this.Name = "FrameParkSettingsForm";
            this.Text = "Frame & park settings";
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(730, 525);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;

            this.Controls.Add(this.lblPreset);
            this.Controls.Add(this.cmbPreset);
            this.Controls.Add(this.btnAddPreset);
            this.Controls.Add(this.btnDuplicatePreset);
            this.Controls.Add(this.btnDeletePreset);
            this.Controls.Add(this.tabControlMain);
            this.Controls.Add(this.pnlPreview);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
        }
    }
}
