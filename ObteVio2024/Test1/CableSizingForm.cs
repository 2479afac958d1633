/*
 * Keeps one shared set of cable choices in a static field, loaded lazily from a JSON file in the
 * roaming application data folder and rewritten whole on every save. The dialog builds its
 * labelled rows in code and fills them from that shared set. On Save it turns each box into a
 * trimmed string or null, stores the set, then refills the boxes so the warning text reflects what
 * was stored. Code that never opens the dialog reads the same set through the static accessor.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace Test1
{
    /// <summary>
    /// The Cable Sizing dialog: the user's cable choices (conductor material, NEC cable type,
    /// insulation temperature, conduit, installation, site conditions, voltage-drop limit, safety
    /// and derating factors) that cable sizing, the settings panes, project presets and CableExport
    /// read through retriveUserInformation. The choices are kept in the user's roaming application
    /// data folder (ObteVio\cable_user_information.json); until they are saved there is no stored
    /// information (null). Building a CableSizingForm loads them (an empty set when none is stored), so the
    /// settings panes can read them right after. It can stand alone or sit in a tab page.
    /// </summary>
    public class CableSizingForm : BaseForm
    {
        /// <summary>
        /// Every field is a string, kept exactly as typed. Newtonsoft.Json writes public fields by
        /// name, so renaming a field leaves any value already stored under the old name unread.
        /// </summary>
        public class UserInformation
        {
            public string material;
            public string necCableType;
            public string maxConductorTemp;
            public string conduitType;
            public string installationMethod;
            public string ambientTemperature;
            public string noGroupedConductors;
            public string distanceAboveRoof;
            public string cableTray;
            public string vdRunMax;
            public string safetyFactor;
            public string deratingfactor;

            public UserInformation()
            {
            }

            /// <summary>
            /// The constructor takes eleven values; deratingfactor is not among them and stays null
            /// unless it is set separately, as SaveChoices does with an object initializer.
            /// </summary>
            public UserInformation(string material, string necCableType, string maxConductorTemp,
                string conduitType, string installationMethod, string ambientTemperature,
                string noGroupedConductors, string distanceAboveRoof, string cableTray,
                string vdRunMax, string safetyFactor)
            {
                this.material = material;
                this.necCableType = necCableType;
                this.maxConductorTemp = maxConductorTemp;
                this.conduitType = conduitType;
                this.installationMethod = installationMethod;
                this.ambientTemperature = ambientTemperature;
                this.noGroupedConductors = noGroupedConductors;
                this.distanceAboveRoof = distanceAboveRoof;
                this.cableTray = cableTray;
                this.vdRunMax = vdRunMax;
                this.safetyFactor = safetyFactor;
            }
        }

        /// <summary>
        /// Every read and every write of the stored choices goes through this path, and Directory
        /// creation in UpdateUserInformation depends on its folder part.
        /// </summary>
        internal static string StorePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ObteVio", "cable_user_information.json");

        /// <summary>
        /// Shared by every form instance and by the static accessors; null means either nothing has
        /// been loaded yet or nothing is stored.
        /// </summary>
        private static UserInformation current;

        private ComboBox materialComboBox;
        private ComboBox cableTypeComboBox;
        private ComboBox conductorTempComboBox;
        private ComboBox conduitComboBox;
        private ComboBox installationComboBox;
        private TextBox ambientTextBox;
        private TextBox groupedTextBox;
        private TextBox aboveRoofTextBox;
        private ComboBox cableTrayComboBox;
        private TextBox vdTextBox;
        private TextBox safetyTextBox;
        private TextBox deratingTextBox;
        private Label warningLabel;

        public CableSizingForm(bool demoActive)
        {
            // After a form is built, current holds at least an empty set, so
            // retriveUserInformation returns that empty set instead of null until current is
            // reassigned.
            if (current == null)
                current = Load() ?? new UserInformation();
            BuildUI(demoActive);
            LoadUserInformation();
        }

        /// <summary>The stored cable choices, or null when none were ever saved.</summary>
        public static UserInformation retriveUserInformation()
        {
            // While nothing is stored, current stays null, so each call reads the disk again.
            if (current == null)
                current = Load();
            return current;
        }

        /// <summary>Makes these the current choices and stores them.</summary>
        public static void UpdateUserInformation(UserInformation userInformation)
        {
            // The in-memory choices change before the file is written, so if the write throws,
            // readers already see the new set.
            current = userInformation;
            var dir = Path.GetDirectoryName(StorePath);
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            // The whole file is replaced with indented JSON; nothing from the previous contents is
            // merged.
            File.WriteAllText(StorePath, JsonConvert.SerializeObject(userInformation, Formatting.Indented));
        }

        private static UserInformation Load()
        {
            try
            {
                return File.Exists(StorePath)
                    ? JsonConvert.DeserializeObject<UserInformation>(File.ReadAllText(StorePath))
                    : null;
            }
            catch
            {
                // An unreadable store counts as nothing saved.
                return null;
            }
        }

        private void BuildUI(bool demoActive)
        {
            SuspendLayout();
            Text = "Cable Sizing";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(440, 540);
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9.5f);

            // y is the top edge of the next row; the demo banner pushes every row down by 28 px.
            int y = 14;
            if (demoActive)
            {
                Controls.Add(new Label
                {
                    Text = "Demo: choose the cable and conduit, then Save.",
                    ForeColor = Color.FromArgb(200, 50, 50),
                    Location = new Point(16, y),
                    AutoSize = true
                });
                y += 28;
            }

            materialComboBox = AddChoice("Conductor material", ref y, "Copper", "Aluminum");
            cableTypeComboBox = AddChoice("NEC cable type", ref y, "PV Wire", "USE-2", "THWN-2", "XHHW-2", "RHW-2");
            conductorTempComboBox = AddChoice("Max conductor temp (°C)", ref y, "60", "75", "90");
            conduitComboBox = AddChoice("Conduit", ref y, "PVC", "Aluminum", "Steel");
            installationComboBox = AddChoice("Installation", ref y, "Raceway", "Cable Tray", "Direct Buried", "Free Air");
            ambientTextBox = AddText("Ambient temperature (°C)", ref y);
            groupedTextBox = AddText("Grouped conductors", ref y);
            aboveRoofTextBox = AddText("Distance above roof", ref y);
            cableTrayComboBox = AddChoice("Cable tray", ref y, "No", "Yes");
            vdTextBox = AddText("Max voltage drop per run (%)", ref y);
            safetyTextBox = AddText("Safety factor (%)", ref y);
            deratingTextBox = AddText("Derating factor (0-1]", ref y);

            // The label sits 4 px below the last row. Without the banner that is 14 + 12×32 + 4 =
            // 402, ending at 450; with it 430 to 478, still above the buttons at 540 − 44 = 496.
            warningLabel = new Label { Location = new Point(16, y + 4), Size = new Size(408, 48), ForeColor = Color.FromArgb(200, 50, 50) };
            Controls.Add(warningLabel);

            // Button positions are taken from ClientSize, so ClientSize must be set earlier in
            // this method.
            var save = new Button { Text = "Save", Location = new Point(254, ClientSize.Height - 44), Size = new Size(80, 30) };
            // Close carries DialogResult.Cancel and is the CancelButton, so Escape or Close ends a
            // modal showing; Save has no DialogResult, so the dialog stays open after saving.
            var close = new Button { Text = "Close", DialogResult = DialogResult.Cancel, Location = new Point(344, ClientSize.Height - 44), Size = new Size(80, 30) };
            save.Click += (s, e) => SaveChoices();
            Controls.Add(save);
            Controls.Add(close);
            CancelButton = close;
            ResumeLayout(false);
        }

        private ComboBox AddChoice(string caption, ref int y, params string[] items)
        {
            // DropDown style lets the user type a value that is not in the list, and that text is
            // stored as typed.
            var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Width = 180 };
            combo.Items.AddRange(items);
            AddRow(caption, combo, ref y);
            return combo;
        }

        private TextBox AddText(string caption, ref int y)
        {
            var box = new TextBox { Width = 100 };
            AddRow(caption, box, ref y);
            return box;
        }

        private void AddRow(string caption, Control control, ref int y)
        {
            Controls.Add(new Label { Text = caption, Location = new Point(16, y + 3), AutoSize = true });
            control.Location = new Point(230, y);
            Controls.Add(control);
            // Each row advances the layout by 32 px, whatever control it holds.
            y += 32;
        }

        /// <summary>
        /// Shows the current choices and refreshes the warning box with what cable sizing would
        /// refuse (no material chosen yet, a material or derating it cannot use).
        /// </summary>
        public void LoadUserInformation()
        {
            // The accessor can still return null when nothing is stored and no form has been
            // constructed yet, so an empty set stands in.
            var info = retriveUserInformation() ?? new UserInformation();
            materialComboBox.Text = info.material ?? "";
            cableTypeComboBox.Text = info.necCableType ?? "";
            conductorTempComboBox.Text = info.maxConductorTemp ?? "";
            conduitComboBox.Text = info.conduitType ?? "";
            installationComboBox.Text = info.installationMethod ?? "";
            ambientTextBox.Text = info.ambientTemperature ?? "";
            groupedTextBox.Text = info.noGroupedConductors ?? "";
            aboveRoofTextBox.Text = info.distanceAboveRoof ?? "";
            cableTrayComboBox.Text = info.cableTray ?? "";
            vdTextBox.Text = info.vdRunMax ?? "";
            safetyTextBox.Text = info.safetyFactor ?? "";
            deratingTextBox.Text = info.deratingfactor ?? "";

            // Only the material and derating values are checked here. A refusal text wins;
            // otherwise a blank material shows the built-in-defaults notice; otherwise the label
            // is cleared.
            string refusal = ObteVio.CableSizingStoredDefaults.FromStored(info.material, info.deratingfactor).Refusal;
            warningLabel.Text = refusal
                ?? (string.IsNullOrWhiteSpace(info.material) ? "No cable selected yet: cable sizing uses its built-in defaults." : "");
        }

        private void SaveChoices()
        {
            var info = new UserInformation(Value(materialComboBox), Value(cableTypeComboBox),
                Value(conductorTempComboBox), Value(conduitComboBox), Value(installationComboBox),
                Value(ambientTextBox), Value(groupedTextBox), Value(aboveRoofTextBox),
                Value(cableTrayComboBox), Value(vdTextBox), Value(safetyTextBox))
            {
                deratingfactor = Value(deratingTextBox)
            };
            // Reloading after the store shows the trimmed values that were saved and re-runs the
            // warning check against them.
            UpdateUserInformation(info);
            LoadUserInformation();
        }

        // A blank box is stored as "not chosen" (null), as before any save.
        private static string Value(Control control)
        {
            // Surrounding spaces are dropped, so " 75 " is stored as "75", and a box with only
            // spaces becomes null.
            string text = control.Text.Trim();
            return text.Length == 0 ? null : text;
        }
    }
}
