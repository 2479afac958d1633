/*
 * Modal project setup form that collects a required project name, an optional US zip code and a
 * project type. The constructor seeds the controls from the caller's current values; an empty name
 * falls back to one derived from the active drawing's filename. When focus leaves the zip box,
 * GeocodeClient.Resolve fills the city, state and coordinate properties. On OK, FormClosing
 * validates the name and zip, and on any close it copies the name, zip and flow type into the
 * public properties for the caller to read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace ObteVio.Palette
{
    /// <summary>
    /// Project setup dialog. Captures project name, 5-digit zip and project
    /// type, and resolves city/state/lat/lon for the zip when the zip box
    /// loses focus.
    /// </summary>
    internal class ProjectLocationDialog : Form
    {
        private TextBox _nameBox;
        private TextBox _zipBox;
        /// <summary>
        /// Shows "City, ST", a lookup status such as "(not found)", or nothing.
        /// </summary>
        private Label   _resolvedLabel;
        private Label   _errorLabel;
        // Project type selector.
        private ComboBox _flowCombo;
        /// <summary>
        /// Its text follows the combo's selection through the SelectedIndexChanged handler.
        /// </summary>
        private Label    _flowHelpLabel;
        private ToolTip  _toolTip;

        /// <summary>
        /// ProjectName, ZipCode and SelectedFlowType are written in FormClosing, and the Resolved*
        /// values in ZipBox_Leave. ProjectName and ZipCode stay null until the form closes.
        /// </summary>
        public string ProjectName { get; private set; }
        public string ZipCode     { get; private set; }
        public string ResolvedCity  { get; private set; }
        public string ResolvedState { get; private set; }
        /// <summary>
        /// The constructor takes no coordinates, so ResolvedLat and ResolvedLon stay 0 until a zip
        /// lookup succeeds.
        /// </summary>
        public double ResolvedLat   { get; private set; }
        public double ResolvedLon   { get; private set; }
        public FlowType SelectedFlowType { get; private set; }

        public ProjectLocationDialog(string currentName, string currentZip,
                                     string currentCity, string currentState,
                                     FlowType currentFlow = FlowType.Rooftop)
        {
            Text = "Project Setup";
            Size = new Size(360, 270);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Segoe UI", 9f);

            // Seeded from the caller, so keeping the existing zip still returns the old city and
            // state without a new lookup.
            ResolvedCity = currentCity ?? "";
            ResolvedState = currentState ?? "";
            SelectedFlowType = currentFlow;

            string defaultName = currentName ?? "";
            // A whitespace-only name counts as empty and is replaced by the drawing-derived
            // default.
            if (string.IsNullOrWhiteSpace(defaultName))
            {
                defaultName = ResolveDefaultProjectName();
            }

            var nameLabel = new Label
            {
                Text = "Project:", Location = new Point(14, 18), AutoSize = true
            };
            _nameBox = new TextBox
            {
                Text = defaultName,
                Location = new Point(90, 15), Size = new Size(310, 22)
            };

            var zipLabel = new Label
            {
                Text = "Zip Code:", Location = new Point(14, 50), AutoSize = true
            };
            _zipBox = new TextBox
            {
                Text = currentZip ?? "",
                Location = new Point(90, 47), Size = new Size(100, 22)
            };

            // Tooltip explains why the user might leave zip blank (browse
            // only workflow with no solar-position calcs needed) and how
            // they can fill it in later if they change their mind.
            _toolTip = new ToolTip
            {
                AutoPopDelay = 8000,
                InitialDelay = 400,
                ReshowDelay = 200,
                ShowAlways = true,
            };
            _toolTip.SetToolTip(_zipBox,
                "Optional. Used for solar position calculations and ReOpt cloud handoff. You can fill it in later via BranchOptions.");
            _toolTip.SetToolTip(zipLabel,
                "Optional. Used for solar position calculations and ReOpt cloud handoff.");

            _resolvedLabel = new Label
            {
                Text = FormatResolved(currentCity, currentState),
                Location = new Point(200, 50), AutoSize = true,
                ForeColor = Color.FromArgb(100, 100, 100)
            };

            // Project type selector.
            var flowLabel = new Label
            {
                Text = "Project Type:", Location = new Point(14, 82), AutoSize = true
            };
            _flowCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(90, 79), Size = new Size(230, 22)
            };
            // The item order is tied to the indices in the switch below, in FormClosing and in
            // FlowFromSelectedIndex; reordering these items means changing all three.
            _flowCombo.Items.AddRange(new object[] { "Rooftop", "Ground Mount", "Ground Mount - Physical", "SolarEdge", "PVcase Parity" });
            // SelectedIndex is set before the SelectedIndexChanged handler is attached, so this
            // does not trigger the handler; the help label gets its first text directly from
            // currentFlow.
            switch (currentFlow)
            {
                case FlowType.GroundMount:    _flowCombo.SelectedIndex = 1; break;
                case FlowType.GroundMountPhysical: _flowCombo.SelectedIndex = 2; break;
                case FlowType.SolarEdge:       _flowCombo.SelectedIndex = 3; break;
                case FlowType.PvcaseParity:    _flowCombo.SelectedIndex = 4; break;
                default:                      _flowCombo.SelectedIndex = 0; break;
            }

            _flowHelpLabel = new Label
            {
                Text = PaletteFlowDescriptions.HelpText(currentFlow),
                Location = new Point(90, 106), Size = new Size(310, 42),
                ForeColor = Color.FromArgb(100, 100, 100)
            };
            _flowCombo.SelectedIndexChanged += (s, e) =>
            {
                _flowHelpLabel.Text = PaletteFlowDescriptions.HelpText(FlowFromSelectedIndex());
            };

            // KeyPress filters typed characters and Leave runs the geocode lookup.
            _zipBox.KeyPress += ZipBox_KeyPress;
            _zipBox.Leave += ZipBox_Leave;

            // Stays empty until FormClosing rejects input.
            _errorLabel = new Label
            {
                Text = "", Location = new Point(14, 152), Size = new Size(320, 34),
                ForeColor = Color.FromArgb(170, 0, 0)
            };

            var okBtn = new Button
            {
                Text = "OK",
                DialogResult = DialogResult.OK,
                Location = new Point(160, 188),
                Size = new Size(75, 28)
            };
            var cancelBtn = new Button
            {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                Location = new Point(245, 188),
                Size = new Size(75, 28)
            };

            // Enter acts as OK and Esc as Cancel; both set DialogResult and close the form, which
            // reaches the FormClosing handler.
            AcceptButton = okBtn;
            CancelButton = cancelBtn;

            Controls.AddRange(new Control[] {
                nameLabel, _nameBox,
                zipLabel, _zipBox, _resolvedLabel,
                flowLabel, _flowCombo, _flowHelpLabel,
                _errorLabel,
                okBtn, cancelBtn
            });

            FormClosing += (s, e) =>
            {
                // Only an OK close is validated; Cancel or any other result skips straight to
                // copying the values.
                if (DialogResult == DialogResult.OK)
                {
                    // Project name is required; an empty name keeps the
                    // dialog open with an error. Cancel exits without setup.
                    if (string.IsNullOrEmpty(_nameBox.Text.Trim()))
                    {
                        _errorLabel.Text =
                            "Enter a project name, or Cancel to keep browsing without setup.";
                        e.Cancel = true;
                        _nameBox.Focus();
                        return;
                    }

                    // Zip is optional. Empty is OK (browse-only workflow). If the
                    // user typed something, it must be a valid US zip so we don't
                    // quietly submit junk to the location service.
                    string zipAttempt = _zipBox.Text.Trim();
                    // For example, "12345" and "12345-6789" pass, while "1234", "123456" and
                    // "12345-" keep the dialog open.
                    if (!string.IsNullOrEmpty(zipAttempt)
                        && !ZipPattern.IsMatch(zipAttempt))
                    {
                        _errorLabel.Text =
                            "Enter a valid US zip code, or leave ZIP blank for browse-only workflows.";
                        e.Cancel = true;
                        _zipBox.Focus();
                        _zipBox.SelectAll();
                        return;
                    }
                }

                // Also runs on Cancel, so the properties reflect the boxes even when the user
                // backs out.
                ProjectName = _nameBox.Text.Trim();
                ZipCode     = _zipBox.Text.Trim();

                // Same index-to-flow mapping as FlowFromSelectedIndex; index -1 or an unlisted
                // index gives Rooftop.
                SelectedFlowType = _flowCombo.SelectedIndex switch
                {
                    1 => FlowType.GroundMount,
                    2 => FlowType.GroundMountPhysical,
                    3 => FlowType.SolarEdge,
                    4 => FlowType.PvcaseParity,
                    _ => FlowType.Rooftop
                };
            };
        }

        /// <summary>
        /// Chooses what the dialog shows for an empty project-name box.
        /// With no active drawing, no name, or AutoCAD's numbered default
        /// name (Drawing1.dwg and the like) it returns "Untitled"; any other
        /// drawing filename is returned without its extension.
        /// </summary>
        internal static string ResolveDefaultProjectName()
        {
            // Any exception while reading the active document also yields "Untitled".
            try
            {
                var drawing = Autodesk.AutoCAD.ApplicationServices.Core.Application
                    .DocumentManager.MdiActiveDocument;
                if (drawing == null) return "Untitled";

                string path = drawing.Name;
                if (string.IsNullOrWhiteSpace(path)) return "Untitled";

                // For example, a path ending in "Barn Roof.dwg" gives "Barn Roof", and
                // "Drawing3.dwg" gives "Drawing3", which the check below turns into "Untitled".
                string candidate = System.IO.Path.GetFileNameWithoutExtension(path);
                if (string.IsNullOrWhiteSpace(candidate)) return "Untitled";

                // ^Drawing\d+$ - AutoCAD's own numbered defaults. Anchored,
                // because "Drawing1" names nothing while a job called
                // "Drawing1 Rooftop Solar" is a real name.
                if (Regex.IsMatch(candidate, @"^Drawing\d+$", RegexOptions.IgnoreCase))
                {
                    return "Untitled";
                }

                return candidate;
            }
            catch
            {
                return "Untitled";
            }
        }

        /// <summary>
        /// Maps the current combo index to a flow; with no selection (-1) it returns Rooftop.
        /// </summary>
        private FlowType FlowFromSelectedIndex()
        {
            return _flowCombo.SelectedIndex switch
            {
                1 => FlowType.GroundMount,
                2 => FlowType.GroundMountPhysical,
                3 => FlowType.SolarEdge,
                4 => FlowType.PvcaseParity,
                _ => FlowType.Rooftop
            };
        }

        /// <summary>
        /// Only typed characters pass through KeyPress; pasted text bypasses it, which is why
        /// FormClosing still checks ZipPattern.
        /// </summary>
        private static void ZipBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Digits + control keys + dash (for "12345-6789" entry). Blocks letters,
            // spaces, punctuation that no zip can contain.
            if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar) && e.KeyChar != '-')
                e.Handled = true;
        }

        private void ZipBox_Leave(object sender, EventArgs e)
        {
            string zip = _zipBox.Text.Trim();
            // Only the length is checked here, so fewer than 5 characters leaves the label and
            // Resolved* values untouched. "12345-6789" is sent to Resolve whole, suffix included.
            if (zip.Length < 5) return;

            _resolvedLabel.Text = "Looking up...";
            // Refresh repaints the label at once so "Looking up..." shows while the synchronous
            // Resolve call holds the UI thread.
            _resolvedLabel.Refresh();

            try
            {
                GeocodeResult geo = GeocodeClient.Resolve(zip);
                // A null result keeps the previously resolved city, state and coordinates; only
                // the label changes.
                if (geo != null)
                {
                    ResolvedCity  = geo.City;
                    ResolvedState = geo.State;
                    ResolvedLat   = geo.Latitude;
                    ResolvedLon   = geo.Longitude;
                    _resolvedLabel.Text = FormatResolved(geo.City, geo.State);
                }
                else
                {
                    _resolvedLabel.Text = "(not found)";
                }
            }
            catch
            {
                // Any exception from the lookup is shown as this status and leaves the earlier
                // resolved values in place.
                _resolvedLabel.Text = "(lookup failed)";
            }
        }

        /// <summary>
        /// For example, ("Austin", "TX") gives "Austin, TX", ("", "TX") gives "TX", and two nulls
        /// give "".
        /// </summary>
        private static string FormatResolved(string city, string state)
        {
            if (!string.IsNullOrEmpty(city) && !string.IsNullOrEmpty(state))
                return city + ", " + state;
            if (!string.IsNullOrEmpty(city))  return city;
            if (!string.IsNullOrEmpty(state)) return state;
            return "";
        }

        /// <summary>
        /// Anchored at both ends, so it accepts exactly five digits with an optional dash and four
        /// digits. It is static and compiled once for all dialogs.
        /// </summary>
        private static readonly Regex ZipPattern = new Regex(@"^\d{5}(-\d{4})?$", RegexOptions.Compiled);
    }
}
