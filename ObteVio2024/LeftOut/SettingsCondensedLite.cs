/*
 * Shows saved settings for string length, inverter and combiner hardware, and drawing layers in
 * three group boxes, and writes edits back to the application settings. Every group box starts
 * locked. Clicking one unlocks its controls and snapshots their values into groupBoxValues.
 * Clicking another box or the form background runs HasChanges and CommitChanges on the open box,
 * then locks it again. The Load handler, which RefreshData reruns, fills the layer combos from the
 * active drawing and reads settings into the controls. The hide-outlines checkbox and the panel
 * group layer combo read and set that layer's freeze state directly in the drawing, outside the
 * commit flow.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices.Core;
using System.Linq;
using System.Text;

namespace ObteVio
{
    public class SettingsCondensedLite : Test1.BaseForm
	{
		/// <summary>
		/// Name of the drawing's current layer, set by ListLayers. SetLayerCombo uses it as the
		/// second choice when a stored layer name is not in a combo.
		/// </summary>
		private string mClayer = "0";
		private Autodesk.AutoCAD.DatabaseServices.Database mDb;
		private Autodesk.AutoCAD.EditorInput.Editor mEd;
		private Autodesk.AutoCAD.ApplicationServices.Document mDoc;
		/// <summary>
		/// Sorted layer names shared by all three layer combos, rebuilt on each ListLayers call.
		/// </summary>
		private List<string> mLayerNames;
		public GroupBox selectedGroupBox;
		/// <summary>
		/// Snapshot taken when a group box is selected: strings for text and combo boxes, bools for
		/// check and radio buttons. HasChanges casts by control type, so the stored type must
		/// match. Entries are overwritten on reselection and never removed.
		/// </summary>
		private Dictionary<Control, object> groupBoxValues = new Dictionary<Control, object>();

		private System.ComponentModel.IContainer components;
		public GroupBox hardwareGroupBox;
		public GroupBox drawingGroupBox;
		public CheckBox hideOutlinesCheckBox;
		public TextBox tagStyleTextBox;
		public Label label4;
		public ComboBox subArrayLayerComboBox;
		public ComboBox stringLayerComboBox;
		public Label label9;
		public Label label8;
		public TextBox numMpptTextBox;
		public Label numMpptLabel;
		public TextBox stringPerMpptTextBox;
		public Label stringPerMpptLabel;
		public TextBox stringLengthTextBox;
		public GroupBox stringLengthGroupBox;
		private RadioButton optimizerRadioButton2;
		private RadioButton optimizerRadioButton1;
		public Label panelLayerLabel;
		public ComboBox panelLayerComboBox;
		public CheckBox combinerBoxCheckBox;
		private Label cbSizeLabel;
		private ComboBox cbSizeComboBox;
		private Label cbStringsLabel;
		private TextBox cbStringsTextBox;
		private Button mOkButton;
		private Button mCancelButton;
		private RadioButton optimizerRadioButton3;

		public SettingsCondensedLite()
		{
			InitializeComponent();

			// Binds to the document active when the form is built. The form keeps using that
			// database and editor for its whole lifetime.
			DocumentCollection documentManager = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
			mDoc = documentManager.MdiActiveDocument;
			mEd = mDoc.Editor;
			mDb = mDoc.Database;

			// Only group boxes placed directly on the form are wired. Each starts locked, with all
			// of its children disabled.
			foreach (Control control in Controls)
			{
				if (control is GroupBox groupBox)
				{
					groupBox.Click += GroupBox_Click;
					SetGroupBoxControlsEnabled(groupBox, false);
					groupBox.Cursor = Cursors.Hand; // Optional: Change cursor to indicate interactivity
				}
			}
		}

		private void SenttingsCondensedLite_Load(object sender, EventArgs e)
		{
			// Passing the stored string and panel group layers makes them appear in the lists even
			// when the drawing lacks them. This must run before SetLayerCombo, which fills the
			// combos from mLayerNames.
			ListLayers(new List<string>(new string[] { ObteVio.Properties.Settings.Default.StringLayer, ObteVio.Properties.Settings.Default.PanelGroupLayer }));

			SetLayerCombo(stringLayerComboBox, ObteVio.Properties.Settings.Default.StringLayer);
			// Selecting an item raises subArrayLayerComboBox_SelectedIndexChanged. That can change
			// hideOutlinesCheckBox and so run hideOutlines_CheckedChanged during load.
			SetLayerCombo(subArrayLayerComboBox, ObteVio.Properties.Settings.Default.PanelGroupLayer);
			SetLayerCombo(panelLayerComboBox, ObteVio.Properties.Settings.Default.ModuleLayer);

			stringLengthTextBox.Text = ObteVio.Properties.Settings.Default.NumPanelsInSequence.ToString();

			numMpptTextBox.Text = ObteVio.Properties.Settings.Default.NumMppt.ToString();
			stringPerMpptTextBox.Text = ObteVio.Properties.Settings.Default.StringsPerMppt.ToString();

			tagStyleTextBox.Text = ExampleStringTag(ObteVio.Properties.Settings.Default.TaggingInformation);

			cbSizeComboBox.Text = ObteVio.Properties.Settings.Default.CombinerBoxSize.ToString();
			// Both combiner fields start disabled. ToggleCombinerBox enables them only after the
			// hardware box is selected with combiner boxes on.
			cbSizeComboBox.Enabled = false;
			cbStringsTextBox.Text = ObteVio.Properties.Settings.Default.CombinerBoxConnections.ToString();
			cbStringsTextBox.Enabled = false;

			bool bIsFrozen = false;

			using (Transaction tr = mDb.TransactionManager.StartOpenCloseTransaction())
			{
				LayerTable layerTable = tr.GetObject(mDb.LayerTableId, OpenMode.ForRead) as LayerTable;

				//get state of panel group layer freeze
				string layerNameForPanelGroup = ObteVio.Properties.Settings.Default.PanelGroupLayer;

				// If the stored panel group layer is not in the drawing, bIsFrozen stays false.
				if (layerTable.Has(layerNameForPanelGroup))
				{
					LayerTableRecord layerTableRecord = tr.GetObject(layerTable[layerNameForPanelGroup], OpenMode.ForWrite) as LayerTableRecord;
					bIsFrozen = layerTableRecord.IsFrozen;
				}
			}

			// Changing Checked raises hideOutlines_CheckedChanged. That handler writes the freeze
			// state back using the layer shown in subArrayLayerComboBox, not the stored name.
			hideOutlinesCheckBox.Checked = bIsFrozen;

			// Combiner box settings
			combinerBoxCheckBox.Checked = ObteVio.Properties.Settings.Default.UseCombinerBox;

			// Optimizer radio buttons are hidden
			optimizerRadioButton1.Visible = false;
			optimizerRadioButton2.Visible = false;
			optimizerRadioButton3.Visible = false;

			// "no optimizers" is selected and optimization frequency is neutral
			optimizerRadioButton3.Checked = true;
			// Reset to -1 on every load, in memory only. It is persisted by the next Save call,
			// such as those in CommitChanges.
			ObteVio.Properties.Settings.Default.OptimizationFrequency = -1;

		// Show second inverter type info if multi-string mode was used
		string inverterBName = ObteVio.Properties.Settings.Default.InverterSelectionB;
		int suggestedCountB = ObteVio.Properties.Settings.Default.SuggestedInverterCountB;
		// Both conditions are needed. Example: name "X", NumMpptB 4, StringsPerMpptB 2, count 3
		// gives "Type B: X (4×2=8, 3 inv)", placed 20 px above the group box's bottom edge.
		if (!string.IsNullOrEmpty(inverterBName) && suggestedCountB > 0)
		{
			int mpptB = ObteVio.Properties.Settings.Default.NumMpptB;
			int spmB = ObteVio.Properties.Settings.Default.StringsPerMpptB;
			Label typeBLabel = new System.Windows.Forms.Label
			{
				Text = $"Type B: {inverterBName} ({mpptB}×{spmB}={mpptB * spmB}, {suggestedCountB} inv)",
				Font = new System.Drawing.Font("Segoe UI", 7.5f),
				ForeColor = System.Drawing.Color.FromArgb(0, 100, 200),
				Location = new System.Drawing.Point(12, hardwareGroupBox.Height - 20),
				AutoSize = true
			};
			hardwareGroupBox.Controls.Add(typeBLabel);
		}
		}

		private void safetyFactor_TextChanged(object sender, EventArgs e)
		{

		}

		private void label7_Click(object sender, EventArgs e)
		{

		}

		/// <summary>
		/// Collects every layer name in the drawing, appends each default not already present
		/// (case-insensitive), sorts the list, and records the current layer's name.
		/// </summary>
		private void ListLayers(List<string> defaultLayers)
		{
			mLayerNames = new List<string>();

			using (Transaction transaction = mDb.TransactionManager.StartOpenCloseTransaction())
			{
				foreach (ObjectId objectId in (LayerTable)transaction.GetObject(mDb.LayerTableId, OpenMode.ForRead))
				{
					LayerTableRecord layerTableRecord = transaction.GetObject(objectId, OpenMode.ForRead) as LayerTableRecord;

					//exclude defaults
					foreach (string defaultLayer in defaultLayers)
					{
						if (layerTableRecord.Name.Equals(defaultLayer, StringComparison.CurrentCultureIgnoreCase))
							break;
					}

					//ok add
					mLayerNames.Add(layerTableRecord.Name);
				}

				LayerTableRecord currentLayer = transaction.GetObject(mDb.Clayer, OpenMode.ForRead) as LayerTableRecord;
				mClayer = currentLayer.Name;
			}

			// Example: drawing layers "0" and "Strings", defaults "strings" and "Groups".
			// "strings" matches case-insensitively and is skipped, "Groups" is appended, and the
			// sorted result is "0", "Groups", "Strings".
			foreach (string defaultLayer in defaultLayers)
			{
				bool bFound = false;
				foreach (string layerName in mLayerNames)
				{
					if (layerName.Equals(defaultLayer, StringComparison.CurrentCultureIgnoreCase))
					{
						bFound = true;
						break;
					}
				}
				if (!bFound)
					mLayerNames.Add(defaultLayer);
			}

			mLayerNames.Sort();
		}

		/// <summary>
		/// Chooses in order: the stored name, then the current layer, then the first item.
		/// FindStringExact ignores case. Setting SelectedIndex raises the combo's
		/// SelectedIndexChanged.
		/// </summary>
		private void SetLayerCombo(ComboBox cb, string defaultLayer)
		{
			//fill combo
			foreach (string layerName in mLayerNames)
			{
				cb.Items.Add(layerName);
			}

			//set combo
			int selectedIndex = cb.FindStringExact(defaultLayer);
			if (selectedIndex < 0)
				selectedIndex = cb.FindStringExact(mClayer);
			if (selectedIndex < 0)
				selectedIndex = 0;

			cb.SelectedIndex = selectedIndex;
		}

		private void LoadComboBox(ComboBox cb, List<string> source)
		{
			cb.Items.Clear(); // Clear existing items

			foreach (string item in source)
			{
				cb.Items.Add(item);
			}
		}

		/// <summary>
		/// Toggles every direct child, labels included, so a combiner or MPPT field unlocked here
		/// may then be turned off again by ToggleCombinerBox.
		/// </summary>
		private void SetGroupBoxControlsEnabled(GroupBox groupBox, bool enabled)
		{
			foreach (Control control in groupBox.Controls)
			{
				control.Enabled = enabled;
			}
			// When enabling, ToggleCombinerBox runs after the loop, so it has the last say on the hardware
			// fields. With combiner boxes on, only the CB size and strings fields are editable.
			// With them off, only the two MPPT fields are.
			if (groupBox == hardwareGroupBox && enabled)
				ToggleCombinerBox(combinerBoxCheckBox.Checked);
		}

		/// <summary>
		/// Returns false and leaves the box selected and unlocked when the commit fails validation.
		/// It clears selectedGroupBox rather than the argument, so callers pass selectedGroupBox.
		/// </summary>
		private bool DeselectGroupBox(GroupBox groupBox)
		{
			// Commit or discard changes before deselecting
			if (HasChanges(groupBox) && !CommitChanges(groupBox))
			{
				return false; // Deselection canceled due to invalid changes
			}

			// Reset group box visual state
			SetGroupBoxControlsEnabled(groupBox, false);
			selectedGroupBox.BackColor = SystemColors.Control;
			selectedGroupBox = null;

			return true;
		}

		/// <summary>
		/// Controls with no snapshot entry count as unchanged. The first differing control returns
		/// true.
		/// </summary>
		public bool HasChanges(GroupBox groupBox)
		{
			// Compare current control values with stored values to detect changes
			foreach (Control control in groupBox.Controls)
			{
				if (control is TextBox textBox)
				{
					if (groupBoxValues.ContainsKey(textBox) && (string)groupBoxValues[textBox] != textBox.Text)
					{
						return true;
					}
				}
				else if (control is ComboBox comboBox)
				{
					if (groupBoxValues.ContainsKey(comboBox) && (string)groupBoxValues[comboBox] != comboBox.Text)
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
		/// Returns false after showing a warning when parsing fails. The hardware branch still sets
		/// UseCombinerBox in either case, and that value is saved by a later Save call.
		/// </summary>
		public bool CommitChanges(GroupBox groupBox)
		{
			// Commit groupBox changes
			bool valid = true;
			if (groupBox == stringLengthGroupBox)
			{
				// Any integer passes, including 0 or negative values. "25.5" or an empty box
				// fails.
				valid = int.TryParse(stringLengthTextBox.Text, out int n);

				if (valid)
				{
					{
						ObteVio.Properties.Settings.Default.NumPanelsInSequence = n;
						ObteVio.Properties.Settings.Default.Save();

						// Keep optimization frequency neutral while the optimizer radio buttons are shown
						if (optimizerRadioButton1.Visible)
						{
							ObteVio.Properties.Settings.Default.OptimizationFrequency = -1; // neutral — optimizer chosen via radio buttons
						}

						ObteVio.Properties.Settings.Default.Save();
					}
				}
				else
					InvalidChangesMessage();
			}
			else if (groupBox == drawingGroupBox)
			{
				// These combos are drop-down lists, so their text is always a listed name and is
				// saved without validation.
				ObteVio.Properties.Settings.Default.StringLayer = stringLayerComboBox.Text;
				ObteVio.Properties.Settings.Default.PanelGroupLayer = subArrayLayerComboBox.Text;
				ObteVio.Properties.Settings.Default.ModuleLayer = panelLayerComboBox.Text;
				ObteVio.Properties.Settings.Default.Save();
			}
			else if (groupBox == hardwareGroupBox)
			{
				// Validate CB parameters (when enabled)
				bool cbValid = true;
				if (combinerBoxCheckBox.Checked)
				{
					// Only the strings field is checked. The size comes from a fixed drop-down
					// list and is parsed at save time.
					cbValid = int.TryParse(cbStringsTextBox.Text, out _);
				}

				// Validate MPPT parameters
				bool valid2 = int.TryParse(numMpptTextBox.Text, out int nMppt);
				// The parse runs before the && so that nString is always assigned. Both fields are
				// validated even when the first fails.
				valid2 = int.TryParse(stringPerMpptTextBox.Text, out int nString) && valid2;

				valid = cbValid && valid2;

				if (valid)
				{
					// Save CB settings
					if (combinerBoxCheckBox.Checked)
					{
						// A failed parse here leaves the stored value unchanged.
						if (int.TryParse(cbSizeComboBox.Text, out int cbSize))
							ObteVio.Properties.Settings.Default.CombinerBoxSize = cbSize;
						if (int.TryParse(cbStringsTextBox.Text, out int cbConn))
							ObteVio.Properties.Settings.Default.CombinerBoxConnections = cbConn;
					}

					// Save MPPT settings
					ObteVio.Properties.Settings.Default.NumMppt = nMppt;
					ObteVio.Properties.Settings.Default.StringsPerMppt = nString;

					ObteVio.Properties.Settings.Default.Save();
				}
				else
					InvalidChangesMessage();

				// Save CB check state
				ObteVio.Properties.Settings.Default.UseCombinerBox = combinerBoxCheckBox.Checked;
			}
			return valid;
		}

		private void InvalidChangesMessage()
		{
			MessageBox.Show("One or more values entered are invalid. Please correct them before proceeding.",
						"Invalid Input",
						MessageBoxButtons.OK,
						MessageBoxIcon.Warning);
		}

		private void GroupBox_Click(object sender, EventArgs e)
		{
			GroupBox clickedGroupBox = (GroupBox)sender;
			// Clicking the open box again does nothing, so its snapshot is not refreshed.
			if (clickedGroupBox == selectedGroupBox)
				return;
			if (selectedGroupBox != null)
			{
				if (!DeselectGroupBox(selectedGroupBox))
				{
					return; // Deselection canceled
				}
			}

			// Select the clicked group box
			SetGroupBoxControlsEnabled(clickedGroupBox, true);
			clickedGroupBox.BackColor = Color.LightBlue;
			selectedGroupBox = clickedGroupBox;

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

		private void SenttingsCondensedLite_Click(object sender, EventArgs e)
		{
			if (selectedGroupBox != null)
			{
				// The return value is ignored. With invalid input, the warning shows and the box
				// stays selected.
				DeselectGroupBox(selectedGroupBox);
			}
		}
		/// <summary>
		/// Builds a sample tag from fixed values: inverter 1, string 7, MPPT b. Example: tags "Inv.
		/// #", "String #", "MPPT #" with delimiters "-" and "." give "1-7.b". An unrecognised tag
		/// adds nothing, but its delimiters remain.
		/// </summary>
		private string ExampleStringTag(BranchSettings.TaggingInformation ti)
		{
			if (ti == null)
				return "";

			const string iString = "7";
			const string iInv = "1";
			const string iMppt = "b";

			StringBuilder sb = new StringBuilder();
			if (ti.FirstTag.Equals("Inv. #")) { sb.Append(iInv); }
			if (ti.FirstTag.Equals("String #")) { sb.Append(iString); }
			if (ti.FirstTag.Equals("MPPT #")) { sb.Append(iMppt); }

			sb.Append(ti.Delim1);

			if (ti.SecondTag.Equals("Inv. #")) { sb.Append(iInv); }
			if (ti.SecondTag.Equals("String #")) { sb.Append(iString); }
			if (ti.SecondTag.Equals("MPPT #")) { sb.Append(iMppt); }

			sb.Append(ti.Delim2);

			if (ti.ThirdTag.Equals("Inv. #")) { sb.Append(iInv); }
			if (ti.ThirdTag.Equals("String #")) { sb.Append(iString); }
			if (ti.ThirdTag.Equals("MPPT #")) { sb.Append(iMppt); }

			return sb.ToString();
		}

		private void hideOutlines_CheckedChanged(object sender, EventArgs e)
		{
			// A full transaction is used because the layer record is modified. It is committed
			// only when the layer exists.
			using (Transaction transaction = mDb.TransactionManager.StartTransaction())
			{
				LayerTable layerTable = transaction.GetObject(mDb.LayerTableId, OpenMode.ForRead) as LayerTable;
				// Freeze the panel group layer
				string layerName = subArrayLayerComboBox.Text;
				if (layerTable.Has(layerName))
				{
					LayerTableRecord layerTableRecord = transaction.GetObject(layerTable[layerName], OpenMode.ForWrite) as LayerTableRecord;
					ObjectId lid = layerTable[layerName];
					if (this.hideOutlinesCheckBox.Checked)
					{
						// If we're about to freeze the current layer, switch to layer "0"
						if (mDb.Clayer == lid)
						{
							mDb.Clayer = layerTable["0"];
						}
					}
					layerTableRecord.IsFrozen = this.hideOutlinesCheckBox.Checked;
					transaction.Commit();
				}
			}

			// Regenerate the editor
			mDoc.Editor.Regen();
		}

		public void RefreshData(object sender, EventArgs e)
		{
			// Reruns the whole load sequence, reading settings and layer state again.
			SenttingsCondensedLite_Load(sender, e);
		}

		private void combinerBoxCheckBox_CheckedChanged(object sender, EventArgs e)
		{
			// Load also sets Checked; a locked hardware group keeps its fields disabled.
			if (combinerBoxCheckBox.Enabled)
				ToggleCombinerBox(combinerBoxCheckBox.Checked);
		}

		/// <summary>
		/// Makes the two pairs mutually exclusive. Combiner on unlocks size and strings and locks
		/// both MPPT fields; off does the reverse.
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
		/// Looks in the first TabControl on the parent form and returns the first CableSizingForm
		/// that is a direct child of any tab page. Returns null if there is no parent, no
		/// TabControl or no match.
		/// </summary>
		private Test1.CableSizingForm GetCableSizingForm()
		{
			Form parent = this.ParentForm;
			if (parent == null) return null;
			var tabControl = parent.Controls.OfType<TabControl>().FirstOrDefault();
			if (tabControl == null) return null;
			return tabControl.TabPages.Cast<TabPage>()
				.SelectMany(tp => tp.Controls.OfType<Test1.CableSizingForm>())
				.FirstOrDefault();
		}

		/// <summary>
		/// Lets the host form wire the OK and Cancel buttons and find the open group box.
		/// </summary>
		public Button GetOkButton() => mOkButton;
		public Button GetCancelButton() => mCancelButton;
		public GroupBox GetSelectedGroupBox() => selectedGroupBox;

		private void subArrayLayerComboBox_SelectedIndexChanged(object sender, EventArgs e)
		{
			string layerName = subArrayLayerComboBox.Text;

			using (Transaction tr = mDb.TransactionManager.StartOpenCloseTransaction())
			{
				LayerTable layerTable = tr.GetObject(mDb.LayerTableId, OpenMode.ForRead) as LayerTable;
				
				//get state of panel group layer freeze
				foreach (ObjectId id in layerTable)
				{
					LayerTableRecord layerTableRecord = tr.GetObject(id, OpenMode.ForRead) as LayerTableRecord;
					// Compares names exactly, including case. If no layer matches, the checkbox
					// keeps its state. A change here runs hideOutlines_CheckedChanged, which
					// writes the same frozen state back.
					if (layerTableRecord.Name == layerName)
					{
						hideOutlinesCheckBox.Checked = layerTableRecord.IsFrozen;
						break;
					}
				}
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The MPPT text boxes are read-only, so enabling them does not make them editable. The
		/// "25" in stringLengthTextBox is replaced on load.
		/// </summary>
		private void InitializeComponent()
		{
			this.hardwareGroupBox = new System.Windows.Forms.GroupBox();
			this.cbSizeLabel = new System.Windows.Forms.Label();
			this.cbSizeComboBox = new System.Windows.Forms.ComboBox();
			this.cbStringsLabel = new System.Windows.Forms.Label();
			this.cbStringsTextBox = new System.Windows.Forms.TextBox();
			this.combinerBoxCheckBox = new System.Windows.Forms.CheckBox();
			this.stringPerMpptTextBox = new System.Windows.Forms.TextBox();
			this.stringPerMpptLabel = new System.Windows.Forms.Label();
			this.numMpptTextBox = new System.Windows.Forms.TextBox();
			this.numMpptLabel = new System.Windows.Forms.Label();
			this.panelLayerComboBox = new System.Windows.Forms.ComboBox();
			this.panelLayerLabel = new System.Windows.Forms.Label();
			this.subArrayLayerComboBox = new System.Windows.Forms.ComboBox();
			this.label4 = new System.Windows.Forms.Label();
			this.hideOutlinesCheckBox = new System.Windows.Forms.CheckBox();
			this.drawingGroupBox = new System.Windows.Forms.GroupBox();
			this.label9 = new System.Windows.Forms.Label();
			this.label8 = new System.Windows.Forms.Label();
			this.stringLayerComboBox = new System.Windows.Forms.ComboBox();
			this.tagStyleTextBox = new System.Windows.Forms.TextBox();
			this.stringLengthTextBox = new System.Windows.Forms.TextBox();
			this.stringLengthGroupBox = new System.Windows.Forms.GroupBox();
			this.optimizerRadioButton3 = new System.Windows.Forms.RadioButton();
			this.optimizerRadioButton2 = new System.Windows.Forms.RadioButton();
			this.optimizerRadioButton1 = new System.Windows.Forms.RadioButton();
			this.mOkButton = new System.Windows.Forms.Button();
			this.mCancelButton = new System.Windows.Forms.Button();
			this.hardwareGroupBox.SuspendLayout();
			this.drawingGroupBox.SuspendLayout();
			this.stringLengthGroupBox.SuspendLayout();
			this.SuspendLayout();
			// 
			// hardwareGroupBox
			// 
			this.hardwareGroupBox.Controls.Add(this.cbSizeLabel);
			this.hardwareGroupBox.Controls.Add(this.cbSizeComboBox);
			this.hardwareGroupBox.Controls.Add(this.cbStringsLabel);
			this.hardwareGroupBox.Controls.Add(this.cbStringsTextBox);
			this.hardwareGroupBox.Controls.Add(this.combinerBoxCheckBox);
			this.hardwareGroupBox.Controls.Add(this.stringPerMpptTextBox);
			this.hardwareGroupBox.Controls.Add(this.stringPerMpptLabel);
			this.hardwareGroupBox.Controls.Add(this.numMpptTextBox);
			this.hardwareGroupBox.Controls.Add(this.numMpptLabel);
			this.hardwareGroupBox.Location = new System.Drawing.Point(12, 12);
			this.hardwareGroupBox.Name = "hardwareGroupBox";
			this.hardwareGroupBox.Size = new System.Drawing.Size(302, 136);
			this.hardwareGroupBox.TabIndex = 1;
			this.hardwareGroupBox.TabStop = false;
			this.hardwareGroupBox.Text = "Hardware";
			// 
			// cbSizeLabel
			// 
			this.cbSizeLabel.AutoSize = true;
			this.cbSizeLabel.Location = new System.Drawing.Point(12, 87);
			this.cbSizeLabel.Name = "cbSizeLabel";
			this.cbSizeLabel.Size = new System.Drawing.Size(48, 13);
			this.cbSizeLabel.TabIndex = 31;
			this.cbSizeLabel.Text = "CB Size:";
			// 
			// cbSizeComboBox
			// 
			this.cbSizeComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbSizeComboBox.Enabled = false;
			this.cbSizeComboBox.FormattingEnabled = true;
			this.cbSizeComboBox.Items.AddRange(new object[] {
			"4",
			"6",
			"8",
			"12",
			"16",
			"24",
			"32"});
			this.cbSizeComboBox.Location = new System.Drawing.Point(62, 84);
			this.cbSizeComboBox.Name = "cbSizeComboBox";
			this.cbSizeComboBox.Size = new System.Drawing.Size(48, 21);
			this.cbSizeComboBox.TabIndex = 32;
			// 
			// cbStringsLabel
			// 
			this.cbStringsLabel.AutoSize = true;
			this.cbStringsLabel.Location = new System.Drawing.Point(116, 87);
			this.cbStringsLabel.Name = "cbStringsLabel";
			this.cbStringsLabel.Size = new System.Drawing.Size(62, 13);
			this.cbStringsLabel.TabIndex = 33;
			this.cbStringsLabel.Text = "Strings/CB:";
			// 
			// cbStringsTextBox
			// 
			this.cbStringsTextBox.Enabled = false;
			this.cbStringsTextBox.Location = new System.Drawing.Point(180, 84);
			this.cbStringsTextBox.Name = "cbStringsTextBox";
			this.cbStringsTextBox.Size = new System.Drawing.Size(34, 20);
			this.cbStringsTextBox.TabIndex = 34;
			// 
			// combinerBoxCheckBox
			// 
			this.combinerBoxCheckBox.AutoSize = true;
			this.combinerBoxCheckBox.Enabled = false;
			this.combinerBoxCheckBox.Location = new System.Drawing.Point(15, 59);
			this.combinerBoxCheckBox.Name = "combinerBoxCheckBox";
			this.combinerBoxCheckBox.Size = new System.Drawing.Size(124, 17);
			this.combinerBoxCheckBox.TabIndex = 14;
			this.combinerBoxCheckBox.Text = "Use Combiner Boxes";
			this.combinerBoxCheckBox.UseVisualStyleBackColor = true;
			this.combinerBoxCheckBox.CheckedChanged += new System.EventHandler(this.combinerBoxCheckBox_CheckedChanged);
			// 
			// stringPerMpptTextBox
			// 
			this.stringPerMpptTextBox.Location = new System.Drawing.Point(177, 21);
			this.stringPerMpptTextBox.Name = "stringPerMpptTextBox";
			this.stringPerMpptTextBox.ReadOnly = true;
			this.stringPerMpptTextBox.Size = new System.Drawing.Size(29, 20);
			this.stringPerMpptTextBox.TabIndex = 27;
			// 
			// stringPerMpptLabel
			// 
			this.stringPerMpptLabel.AutoSize = true;
			this.stringPerMpptLabel.Location = new System.Drawing.Point(94, 24);
			this.stringPerMpptLabel.Name = "stringPerMpptLabel";
			this.stringPerMpptLabel.Size = new System.Drawing.Size(77, 13);
			this.stringPerMpptLabel.TabIndex = 26;
			this.stringPerMpptLabel.Text = "Strings/MPPT:";
			// 
			// numMpptTextBox
			// 
			this.numMpptTextBox.Location = new System.Drawing.Point(63, 19);
			this.numMpptTextBox.Name = "numMpptTextBox";
			this.numMpptTextBox.ReadOnly = true;
			this.numMpptTextBox.Size = new System.Drawing.Size(25, 20);
			this.numMpptTextBox.TabIndex = 25;
			// 
			// numMpptLabel
			// 
			this.numMpptLabel.AutoSize = true;
			this.numMpptLabel.Location = new System.Drawing.Point(12, 24);
			this.numMpptLabel.Name = "numMpptLabel";
			this.numMpptLabel.Size = new System.Drawing.Size(45, 13);
			this.numMpptLabel.TabIndex = 24;
			this.numMpptLabel.Text = "MPPTs:";
			// 
			// panelLayerComboBox
			// 
			this.panelLayerComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.panelLayerComboBox.FormattingEnabled = true;
			this.panelLayerComboBox.Location = new System.Drawing.Point(15, 115);
			this.panelLayerComboBox.Name = "panelLayerComboBox";
			this.panelLayerComboBox.Size = new System.Drawing.Size(273, 21);
			this.panelLayerComboBox.TabIndex = 13;
			// 
			// panelLayerLabel
			// 
			this.panelLayerLabel.AutoSize = true;
			this.panelLayerLabel.Location = new System.Drawing.Point(12, 99);
			this.panelLayerLabel.Name = "panelLayerLabel";
			this.panelLayerLabel.Size = new System.Drawing.Size(66, 13);
			this.panelLayerLabel.TabIndex = 12;
			this.panelLayerLabel.Text = "Panel Layer:";
			// 
			// subArrayLayerComboBox
			// 
			this.subArrayLayerComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.subArrayLayerComboBox.FormattingEnabled = true;
			this.subArrayLayerComboBox.Location = new System.Drawing.Point(15, 75);
			this.subArrayLayerComboBox.Name = "subArrayLayerComboBox";
			this.subArrayLayerComboBox.Size = new System.Drawing.Size(273, 21);
			this.subArrayLayerComboBox.TabIndex = 11;
			this.subArrayLayerComboBox.SelectedIndexChanged += new System.EventHandler(this.subArrayLayerComboBox_SelectedIndexChanged);
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(12, 59);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(98, 13);
			this.label4.TabIndex = 10;
			this.label4.Text = "Panel Group Layer:";
			// 
			// hideOutlinesCheckBox
			// 
			this.hideOutlinesCheckBox.AutoSize = true;
			this.hideOutlinesCheckBox.Location = new System.Drawing.Point(201, 142);
			this.hideOutlinesCheckBox.Name = "hideOutlinesCheckBox";
			this.hideOutlinesCheckBox.Size = new System.Drawing.Size(87, 17);
			this.hideOutlinesCheckBox.TabIndex = 1;
			this.hideOutlinesCheckBox.Text = "Hide outlines";
			this.hideOutlinesCheckBox.UseVisualStyleBackColor = true;
			this.hideOutlinesCheckBox.CheckedChanged += new System.EventHandler(this.hideOutlines_CheckedChanged);
			// 
			// drawingGroupBox
			// 
			this.drawingGroupBox.Controls.Add(this.panelLayerComboBox);
			this.drawingGroupBox.Controls.Add(this.label9);
			this.drawingGroupBox.Controls.Add(this.panelLayerLabel);
			this.drawingGroupBox.Controls.Add(this.label8);
			this.drawingGroupBox.Controls.Add(this.subArrayLayerComboBox);
			this.drawingGroupBox.Controls.Add(this.stringLayerComboBox);
			this.drawingGroupBox.Controls.Add(this.label4);
			this.drawingGroupBox.Controls.Add(this.tagStyleTextBox);
			this.drawingGroupBox.Controls.Add(this.hideOutlinesCheckBox);
			this.drawingGroupBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
			| System.Windows.Forms.AnchorStyles.Right)));
			this.drawingGroupBox.Location = new System.Drawing.Point(320, 22);
			this.drawingGroupBox.Name = "drawingGroupBox";
			this.drawingGroupBox.Size = new System.Drawing.Size(302, 218);
			this.drawingGroupBox.TabIndex = 1;
			this.drawingGroupBox.TabStop = false;
			this.drawingGroupBox.Text = "Drawing";
			// 
			// label9
			// 
			this.label9.AutoSize = true;
			this.label9.Location = new System.Drawing.Point(13, 177);
			this.label9.Name = "label9";
			this.label9.Size = new System.Drawing.Size(53, 13);
			this.label9.TabIndex = 15;
			this.label9.Text = "Tag style:";
			// 
			// label8
			// 
			this.label8.AutoSize = true;
			this.label8.Location = new System.Drawing.Point(12, 19);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(66, 13);
			this.label8.TabIndex = 12;
			this.label8.Text = "String Layer:";
			// 
			// stringLayerComboBox
			// 
			this.stringLayerComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.stringLayerComboBox.FormattingEnabled = true;
			this.stringLayerComboBox.Location = new System.Drawing.Point(15, 35);
			this.stringLayerComboBox.Name = "stringLayerComboBox";
			this.stringLayerComboBox.Size = new System.Drawing.Size(273, 21);
			this.stringLayerComboBox.TabIndex = 14;
			// 
			// tagStyleTextBox
			// 
			this.tagStyleTextBox.Location = new System.Drawing.Point(64, 174);
			this.tagStyleTextBox.Name = "tagStyleTextBox";
			this.tagStyleTextBox.ReadOnly = true;
			this.tagStyleTextBox.Size = new System.Drawing.Size(181, 20);
			this.tagStyleTextBox.TabIndex = 12;
			// 
			// stringLengthTextBox
			// 
			this.stringLengthTextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.stringLengthTextBox.Location = new System.Drawing.Point(201, 24);
			this.stringLengthTextBox.Name = "stringLengthTextBox";
			this.stringLengthTextBox.Size = new System.Drawing.Size(74, 44);
			this.stringLengthTextBox.TabIndex = 14;
			this.stringLengthTextBox.Text = "25";
			this.stringLengthTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			// 
			// stringLengthGroupBox
			// 
			this.stringLengthGroupBox.Controls.Add(this.optimizerRadioButton3);
			this.stringLengthGroupBox.Controls.Add(this.optimizerRadioButton2);
			this.stringLengthGroupBox.Controls.Add(this.optimizerRadioButton1);
			this.stringLengthGroupBox.Controls.Add(this.stringLengthTextBox);
			this.stringLengthGroupBox.Location = new System.Drawing.Point(12, 154);
			this.stringLengthGroupBox.Name = "stringLengthGroupBox";
			this.stringLengthGroupBox.Size = new System.Drawing.Size(302, 86);
			this.stringLengthGroupBox.TabIndex = 2;
			this.stringLengthGroupBox.TabStop = false;
			this.stringLengthGroupBox.Text = "String length";
			// 
			// optimizerRadioButton3
			// 
			this.optimizerRadioButton3.AutoSize = true;
			this.optimizerRadioButton3.Location = new System.Drawing.Point(78, 59);
			this.optimizerRadioButton3.Name = "optimizerRadioButton3";
			this.optimizerRadioButton3.Size = new System.Drawing.Size(88, 17);
			this.optimizerRadioButton3.TabIndex = 17;
			this.optimizerRadioButton3.TabStop = true;
			this.optimizerRadioButton3.Text = "No optimizers";
			this.optimizerRadioButton3.UseVisualStyleBackColor = true;
			// 
			// optimizerRadioButton2
			// 
			this.optimizerRadioButton2.AutoSize = true;
			this.optimizerRadioButton2.Location = new System.Drawing.Point(78, 36);
			this.optimizerRadioButton2.Name = "optimizerRadioButton2";
			this.optimizerRadioButton2.Size = new System.Drawing.Size(98, 17);
			this.optimizerRadioButton2.TabIndex = 16;
			this.optimizerRadioButton2.TabStop = true;
			this.optimizerRadioButton2.Text = "2:1 optimization";
			this.optimizerRadioButton2.UseVisualStyleBackColor = true;
			// 
			// optimizerRadioButton1
			// 
			this.optimizerRadioButton1.AutoSize = true;
			this.optimizerRadioButton1.Location = new System.Drawing.Point(78, 13);
			this.optimizerRadioButton1.Name = "optimizerRadioButton1";
			this.optimizerRadioButton1.Size = new System.Drawing.Size(98, 17);
			this.optimizerRadioButton1.TabIndex = 15;
			this.optimizerRadioButton1.TabStop = true;
			this.optimizerRadioButton1.Text = "1:1 optimization";
			this.optimizerRadioButton1.UseVisualStyleBackColor = true;
			// 
			// mOkButton
			// 
			this.mOkButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.mOkButton.Location = new System.Drawing.Point(452, 246);
			this.mOkButton.Name = "mOkButton";
			this.mOkButton.Size = new System.Drawing.Size(75, 23);
			this.mOkButton.TabIndex = 141;
			this.mOkButton.Text = "OK";
			this.mOkButton.UseVisualStyleBackColor = true;
			// 
			// mCancelButton
			// 
			this.mCancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.mCancelButton.Location = new System.Drawing.Point(533, 246);
			this.mCancelButton.Name = "mCancelButton";
			this.mCancelButton.Size = new System.Drawing.Size(75, 23);
			this.mCancelButton.TabIndex = 142;
			this.mCancelButton.Text = "Cancel";
			this.mCancelButton.UseVisualStyleBackColor = true;
			// 
			// SettingsCondensedLite
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.ClientSize = new System.Drawing.Size(632, 287);
			this.Controls.Add(this.mOkButton);
			this.Controls.Add(this.mCancelButton);
			this.Controls.Add(this.stringLengthGroupBox);
			this.Controls.Add(this.drawingGroupBox);
			this.Controls.Add(this.hardwareGroupBox);
			this.MinimumSize = new System.Drawing.Size(648, 326);
			this.Name = "SettingsCondensedLite";
			this.Text = "Form1";
			this.Load += new System.EventHandler(this.SenttingsCondensedLite_Load);
			this.Click += new System.EventHandler(this.SenttingsCondensedLite_Click);
			this.hardwareGroupBox.ResumeLayout(false);
			this.hardwareGroupBox.PerformLayout();
			this.drawingGroupBox.ResumeLayout(false);
			this.drawingGroupBox.PerformLayout();
			this.stringLengthGroupBox.ResumeLayout(false);
			this.stringLengthGroupBox.PerformLayout();
			this.ResumeLayout(false);
		}
	}
}
