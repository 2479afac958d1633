/*
 * Collects a project name, an optional US ZIP code and a flow type in a fixed-size modal form,
 * prefilled from the caller's current values. Leaving the ZIP box with at least five characters
 * runs a synchronous GeocodeClient lookup. A successful lookup fills the Resolved* properties and
 * the grey label beside the box. When the form closes with OK, FormClosing checks the name and the
 * ZIP and keeps the form open with a red message if either fails. On any close it doesn't hold
 * open, it copies ProjectName, ZipCode and SelectedFlowType from the controls. The combo's item
 * order is mapped to FlowType in three places, and all three must follow the same order.
 */
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ObteVio.Palette {
    /// <summary>
    /// Compact dialog asking for project name, zip code, and
    /// flow type. On OK, exposes the validated values for the caller.
    /// </summary>
    internal class ProjectLocationDialog : Form {
        private TextBox _nameBox;
        private TextBox _zipBox;
        private Label _resolvedLabel;
        private Label _errorLabel;
        private ComboBox _flowCombo;
        private Label _flowHelpLabel;
        private ToolTip _toolTip;

        public string ProjectName { get; private set; }
        public string ZipCode { get; private set; }
        /// <summary>
        /// Seeded from the constructor and overwritten only by a successful lookup in ZipBox_Leave.
        /// ResolvedLat and ResolvedLon stay 0 until then.
        /// </summary>
        public string ResolvedCity { get; private set; }
        public string ResolvedState { get; private set; }
        public double ResolvedLat { get; private set; }
        public double ResolvedLon { get; private set; }
        public FlowType SelectedFlowType { get; private set; }

        /// <summary>
        /// Accepts five digits, optionally followed by a dash and four digits. For example, 12345
        /// and 12345-6789 match, while 1234 and 12345-67 do not.
        /// </summary>
        private static readonly Regex ZipPattern = new Regex(@"^\d{5}(-\d{4})?$", RegexOptions.Compiled);

        /// <summary>
        /// currentCity and currentState feed only the resolved label and the Resolved* properties.
        /// They are not checked against currentZip.
        /// </summary>
        public ProjectLocationDialog(string currentName, string currentZip,
                                     string currentCity, string currentState,
                                     FlowType currentFlow = FlowType.Rooftop) {
            Text = "Project Setup";
            Size = new Size(360, 270);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Segoe UI", 9F);

            ResolvedCity = currentCity ?? "";
            ResolvedState = currentState ?? "";
            SelectedFlowType = currentFlow;

            // A null, empty or whitespace name falls back to the active drawing's file name
            // through ResolveDefaultProjectName.
            string startingName = currentName ?? "";
            if (string.IsNullOrWhiteSpace(startingName)) {
                startingName = ResolveDefaultProjectName();
            }

            var nameLbl = new Label { Text = "Project:", Location = new Point(14, 18), AutoSize = true };
            _nameBox = new TextBox {
                Text = startingName,
                Location = new Point(90, 15),
                Size = new Size(310, 22),
            };

            var zipLbl = new Label { Text = "Zip Code:", Location = new Point(14, 50), AutoSize = true };
            _zipBox = new TextBox {
                Text = currentZip ?? "",
                Location = new Point(90, 47),
                Size = new Size(100, 22),
            };

            _toolTip = new ToolTip {
                AutoPopDelay = 8000,
                InitialDelay = 400,
                ReshowDelay = 200,
                ShowAlways = true,
            };
            _toolTip.SetToolTip(_zipBox, "Optional. Used for solar position calculations and ReOpt cloud handoff. You can fill it in later via BranchOptions.");
            _toolTip.SetToolTip(zipLbl, "Optional. Used for solar position calculations and ReOpt cloud handoff.");

            // Shows the city and state passed in until a lookup replaces them.
            _resolvedLabel = new Label {
                Text = FormatResolved(currentCity, currentState),
                Location = new Point(200, 50),
                AutoSize = true,
                ForeColor = Color.FromArgb(100, 100, 100),
            };

            var flowLbl = new Label {
                Text = "Project Type:",
                Location = new Point(14, 82),
                AutoSize = true,
            };
            _flowCombo = new ComboBox {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(90, 79),
                Size = new Size(230, 22),
            };
            // This order defines the index-to-FlowType mapping used by the switch below, by
            // FlowFromSelectedIndex and by FormClosing. Index 0 is Rooftop and index 4 is
            // PvcaseParity.
            _flowCombo.Items.AddRange(new object[] {
                "Rooftop",
                "Ground Mount",
                "Ground Mount - Physical",
                "SolarEdge",
                "PVcase Parity",
            });
            // Any flow without its own case, Rooftop included, selects index 0.
            switch (currentFlow) {
                case FlowType.GroundMount:
                    _flowCombo.SelectedIndex = 1;
                    break;
                case FlowType.GroundMountPhysical:
                    _flowCombo.SelectedIndex = 2;
                    break;
                case FlowType.SolarEdge:
                    _flowCombo.SelectedIndex = 3;
                    break;
                case FlowType.PvcaseParity:
                    _flowCombo.SelectedIndex = 4;
                    break;
                default:
                    _flowCombo.SelectedIndex = 0;
                    break;
            }
            _flowHelpLabel = new Label {
                Text = PaletteFlowDescriptions.HelpText(currentFlow),
                Location = new Point(90, 106),
                Size = new Size(310, 42),
                ForeColor = Color.FromArgb(100, 100, 100),
            };
            // The help text follows the combo as it changes. SelectedFlowType itself is set only
            // when the form closes.
            _flowCombo.SelectedIndexChanged += (s, e) => {
                _flowHelpLabel.Text = PaletteFlowDescriptions.HelpText(FlowFromSelectedIndex());
            };

            _zipBox.KeyPress += ZipBox_KeyPress;
            _zipBox.Leave += ZipBox_Leave;

            _errorLabel = new Label {
                Text = "",
                Location = new Point(14, 152),
                Size = new Size(320, 34),
                ForeColor = Color.FromArgb(170, 0, 0),
            };

            // A button's DialogResult closes the form and sets the form's DialogResult, which
            // FormClosing checks.
            var ok = new Button {
                Text = "OK",
                DialogResult = DialogResult.OK,
                Location = new Point(160, 188),
                Size = new Size(75, 28),
            };
            var cancel = new Button {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                Location = new Point(245, 188),
                Size = new Size(75, 28),
            };

            AcceptButton = ok;
            CancelButton = cancel;

            Controls.AddRange(new Control[] {
                nameLbl, _nameBox,
                zipLbl, _zipBox, _resolvedLabel,
                flowLbl, _flowCombo, _flowHelpLabel,
                _errorLabel,
                ok, cancel,
            });

            // Validation runs only for OK. Cancel, Esc or the title-bar close skip it but still
            // fall through and copy the control values below.
            FormClosing += (s, e) => {
                if (DialogResult == DialogResult.OK) {
                    // Setting e.Cancel keeps the dialog open with the message shown. For example,
                    // a name of only spaces trims to empty and is refused.
                    if (string.IsNullOrEmpty(_nameBox.Text.Trim())) {
                        _errorLabel.Text = "Enter a project name, or Cancel to keep browsing without setup.";
                        e.Cancel = true;
                        _nameBox.Focus();
                        return;
                    }
                    string z = _zipBox.Text.Trim();
                    // An empty ZIP is allowed, but anything typed must match ZipPattern. For
                    // example, 123-45 gets past the keypress filter but fails here.
                    if (!string.IsNullOrEmpty(z) && !ZipPattern.IsMatch(z)) {
                        _errorLabel.Text = "Enter a valid US zip code, or leave ZIP blank for browse-only workflows.";
                        e.Cancel = true;
                        _zipBox.Focus();
                        _zipBox.SelectAll();
                        return;
                    }
                }
                ProjectName = _nameBox.Text.Trim();
                ZipCode = _zipBox.Text.Trim();
                // Same index-to-FlowType mapping as FlowFromSelectedIndex.
                switch (_flowCombo.SelectedIndex) {
                    case 1: SelectedFlowType = FlowType.GroundMount; break;
                    case 2: SelectedFlowType = FlowType.GroundMountPhysical; break;
                    case 3: SelectedFlowType = FlowType.SolarEdge; break;
                    case 4: SelectedFlowType = FlowType.PvcaseParity; break;
                    default: SelectedFlowType = FlowType.Rooftop; break;
                }
            };
        }

        /// <summary>
        /// Returns the active drawing's file name without its extension. It returns Untitled when
        /// there is no document, no name or no stem, or when the stem matches DrawingN in any case,
        /// such as Drawing1. Any exception also gives Untitled.
        /// </summary>
        internal static string ResolveDefaultProjectName() {
            try {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application
                    .DocumentManager.MdiActiveDocument;
                if (doc == null) {
                    return "Untitled";
                }

                string path = doc.Name;
                if (string.IsNullOrWhiteSpace(path)) {
                    return "Untitled";
                }

                string stem = System.IO.Path.GetFileNameWithoutExtension(path);
                if (string.IsNullOrWhiteSpace(stem)) {
                    return "Untitled";
                }

                if (Regex.IsMatch(stem, @"^Drawing\d+$", RegexOptions.IgnoreCase)) {
                    return "Untitled";
                }

                return stem;
            } catch {
                return "Untitled";
            }
        }

        private FlowType FlowFromSelectedIndex() {
            switch (_flowCombo.SelectedIndex) {
                case 1: return FlowType.GroundMount;
                case 2: return FlowType.GroundMountPhysical;
                case 3: return FlowType.SolarEdge;
                case 4: return FlowType.PvcaseParity;
                default: return FlowType.Rooftop;
            }
        }

        /// <summary>
        /// Control characters such as Backspace still pass. Pasted text is not filtered here, and
        /// the ZipPattern check in FormClosing covers it.
        /// </summary>
        private static void ZipBox_KeyPress(object sender, KeyPressEventArgs e) {
            // Only digits and the optional dash for ZIP+4.
            if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar) && e.KeyChar != '-') {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Runs on every focus loss once there are five characters, even if the value is unchanged
        /// or doesn't match ZipPattern. For example, 123-4 has five characters and is looked up.
        /// </summary>
        private void ZipBox_Leave(object sender, EventArgs e) {
            string z = _zipBox.Text.Trim();
            if (z.Length < 5) return;
            _resolvedLabel.Text = "Looking up...";
            // Refresh repaints now, so "Looking up..." is visible while the synchronous Resolve
            // call runs.
            _resolvedLabel.Refresh();
            try {
                GeocodeResult r = GeocodeClient.Resolve(z);
                // A null result or an exception changes only the label and leaves the earlier
                // Resolved* values in place.
                if (r != null) {
                    ResolvedCity = r.City;
                    ResolvedState = r.State;
                    ResolvedLat = r.Latitude;
                    ResolvedLon = r.Longitude;
                    _resolvedLabel.Text = FormatResolved(r.City, r.State);
                } else {
                    _resolvedLabel.Text = "(not found)";
                }
            } catch {
                _resolvedLabel.Text = "(lookup failed)";
            }
        }

        /// <summary>
        /// Joins the two with a comma when both are present, so ("Springfield", "IL") gives
        /// "Springfield, IL". Otherwise it returns whichever one is non-empty, or an empty string.
        /// </summary>
        private static string FormatResolved(string city, string state) {
            if (!string.IsNullOrEmpty(city) && !string.IsNullOrEmpty(state)) {
                return city + ", " + state;
            }
            if (!string.IsNullOrEmpty(city)) return city;
            if (!string.IsNullOrEmpty(state)) return state;
            return "";
        }
    }
}
