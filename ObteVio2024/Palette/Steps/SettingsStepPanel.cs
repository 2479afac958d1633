/*
 * Provides a palette step that shows drawing settings as a read-only summary, plus a collapsible
 * section for editing layer names, rack-block extraction, tag height and string width. Activate
 * copies values from a new DrawingProperties object into the controls while _loading is set, and
 * records the active document. Deactivate writes the controls back into that same document's
 * properties and saves only when something changed. The summary labels are set only by Activate,
 * so edits show there only after the step is activated again. A button in the detail section
 * cancels any running AutoCAD command and starts BranchOptions.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio.Palette.Steps
{
    public class SettingsStepPanel : UserControl, IStepPanel
    {
        /// <summary>
        /// Theme colors are copied once, when the type is first used, so later changes to
        /// PaletteTheme do not reach these fields.
        /// </summary>
        private static readonly Color BrandBlue = PaletteTheme.Primary;
        private static readonly Color TextPrimary = PaletteTheme.TextPrimary;
        private static readonly Color TextSecondary = PaletteTheme.TextSecondary;
        private static readonly Color CardBorder = PaletteTheme.Border;

        private DrawingProperties _drawingProperties;
        /// <summary>
        /// This is the document whose properties were read. SaveToDrawingProperties writes to it
        /// rather than to whichever drawing is active at save time. Null means there is nothing to
        /// save.
        /// </summary>
        private Document _loadedDocument;
        /// <summary>
        /// True while Activate fills the controls, so a save cannot run on half-loaded values.
        /// </summary>
        private bool _loading;

        // Summary mode controls
        private Label _summaryLabel;
        private Label _toggleLabel;
        private Panel _detailSection;
        /// <summary>
        /// Tracks whether the detail panel is open. It starts false, which matches the panel being
        /// created hidden.
        /// </summary>
        private bool _detailExpanded;

        // Detail mode controls (Layer & Display Settings)
        private TextBox _panelLayerBox;
        private CheckBox _rackBlocksCheck;
        private TextBox _stringLayerBox;
        private TextBox _panelGroupLayerBox;
        private TextBox _homeRunLayerBox;
        private NumericUpDown _tagHeightNud;
        private NumericUpDown _stringWidthNud;

        private Label _panelsInSeqLabel;
        private Label _inverterLabel;

        public string StepName => "Settings";
        public string StepNumber => "2";
        public UserControl Control => this;

        public StepStatus Status { get; set; }

        /// <summary>
        /// This step never blocks advancing and needs nothing from the drawing. Both checks return
        /// true unconditionally.
        /// </summary>
        public bool CanAdvance => true;

        public bool HasDrawingPrerequisites()
        {
            return true;
        }

        public SettingsStepPanel()
        {
            BackColor = PaletteTheme.Surface;
            Dock = DockStyle.Fill;
            // The layout is built before PaletteTheme.Apply, so theming reaches every child
            // control created here.
            BuildLayout();
            PaletteTheme.Apply(this);
        }

        // ---------- Layout Construction ----------

        private void BuildLayout()
        {
            // The outer panel fills the step and scrolls. The auto-sized flow inside grows with
            // its content and pushes past the panel's height when the detail section is expanded.
            var scroll = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true
            };

            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(12, 8, 12, 8)
            };

            // Header
            var headerLabel = new Label
            {
                Text = "Settings are auto-populated from StringSizer. Expand to customize.",
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Margin = new Padding(0, 0, 0, 6)
            };
            flow.Controls.Add(headerLabel);

            // Summary section (always visible)
            var summaryHeader = new Label
            {
                Text = "CURRENT VALUES",
                Font = PaletteTheme.SectionHeader,
                ForeColor = TextPrimary,
                AutoSize = true,
                Margin = new Padding(0, 4, 0, 2)
            };
            flow.Controls.Add(summaryHeader);

            // The placeholder text stays until Activate runs with a non-null active document.
            _panelsInSeqLabel = new Label
            {
                Text = "String length: --",
                Font = PaletteTheme.Helper,
                ForeColor = TextPrimary,
                AutoSize = true,
                Margin = new Padding(10, 0, 0, 2)
            };
            flow.Controls.Add(_panelsInSeqLabel);

            _inverterLabel = new Label
            {
                Text = "Inverter: --",
                Font = PaletteTheme.Helper,
                ForeColor = TextPrimary,
                AutoSize = true,
                Margin = new Padding(10, 0, 0, 2)
            };
            flow.Controls.Add(_inverterLabel);

            // The summary starts empty and is filled only by Activate, with the three layer names.
            _summaryLabel = new Label
            {
                Text = "",
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Margin = new Padding(10, 0, 0, 6)
            };
            flow.Controls.Add(_summaryLabel);

            // Separator
            var sep = new Label
            {
                Text = "",
                Size = new Size(100, 1),
                BorderStyle = BorderStyle.Fixed3D,
                Margin = new Padding(0, 2, 0, 4)
            };
            flow.Controls.Add(sep);

            // Toggle for detail section
            _toggleLabel = new Label
            {
                Text = "▸  LAYER & DISPLAY SETTINGS",
                AutoSize = true,
                Font = PaletteTheme.SectionHeader,
                ForeColor = TextSecondary,
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 0, 0, 4)
            };
            // Clicking the header label is the only way to show or hide the detail section.
            _toggleLabel.Click += Toggle_Click;
            flow.Controls.Add(_toggleLabel);

            // Detail section (collapsed by default)
            _detailSection = new Panel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Visible = false,
                Margin = new Padding(0, 0, 0, 0)
            };
            BuildDetailSection(_detailSection);
            flow.Controls.Add(_detailSection);

            // The last applied width is captured by the handler below, so it is shared across
            // SizeChanged events without being a field.
            int previousWidth = -1;
            flow.SizeChanged += (s, e) =>
            {
                // Available width is client width minus the 12 + 12 horizontal padding, with a
                // floor of 1. For example, 300 gives 276. A MaximumSize height of 0 leaves height
                // unbounded, so the labels wrap at that width.
                int contentWidth = Math.Max(1, flow.ClientSize.Width - flow.Padding.Horizontal);
                // Repeated size events at the same width return early, so wrapping limits are not
                // reassigned.
                if (contentWidth == previousWidth) return;
                previousWidth = contentWidth;
                headerLabel.MaximumSize = new Size(contentWidth, 0);
                _summaryLabel.MaximumSize = new Size(contentWidth, 0);
                sep.Width = contentWidth;
            };

            scroll.Controls.Add(flow);
            Controls.Add(scroll);
        }

        private void BuildDetailSection(Panel container)
        {
            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false
            };

            // ---- Panel detection ----
            var panelLayerRow = MakeFieldRow("Panel layer filter:");
            _panelLayerBox = new TextBox { Size = new Size(200, 22), Font = PaletteTheme.Helper };
            // Text boxes report on Leave rather than on every keystroke. FieldChanged has no body,
            // so all saving happens in Deactivate.
            _panelLayerBox.Leave += FieldChanged;
            panelLayerRow.Controls.Add(_panelLayerBox);
            flow.Controls.Add(panelLayerRow);

            _rackBlocksCheck = new CheckBox
            {
                Text = "Rack blocks",
                AutoSize = true,
                Font = PaletteTheme.Helper,
                Margin = new Padding(0, 2, 0, 2)
            };
            _rackBlocksCheck.CheckedChanged += FieldChanged;
            // The font set in the initializer is replaced here, so the checkbox uses the
            // section-header font.
            _rackBlocksCheck.Font = PaletteTheme.SectionHeader;
            flow.Controls.Add(_rackBlocksCheck);
            flow.Controls.Add(PaletteTheme.ChoiceExplanation("Extract panels from rack blocks."));

            // ---- Geometry / layer names ----
            var stringLayerRow = MakeFieldRow("String layer:");
            _stringLayerBox = new TextBox { Size = new Size(200, 22), Font = PaletteTheme.Helper };
            _stringLayerBox.Leave += FieldChanged;
            stringLayerRow.Controls.Add(_stringLayerBox);
            flow.Controls.Add(stringLayerRow);

            var panelGroupRow = MakeFieldRow("Panel group layer:");
            _panelGroupLayerBox = new TextBox { Size = new Size(200, 22), Font = PaletteTheme.Helper };
            _panelGroupLayerBox.Leave += FieldChanged;
            panelGroupRow.Controls.Add(_panelGroupLayerBox);
            flow.Controls.Add(panelGroupRow);

            var homeRunRow = MakeFieldRow("Homerun layer:");
            _homeRunLayerBox = new TextBox { Size = new Size(200, 22), Font = PaletteTheme.Helper };
            _homeRunLayerBox.Leave += FieldChanged;
            homeRunRow.Controls.Add(_homeRunLayerBox);
            flow.Controls.Add(homeRunRow);

            var tagHeightRow = MakeFieldRow("Tag height:");
            // Activate assigns TagHeight directly to Value. A stored value outside 0 to 1000
            // throws there, and the catch in Activate stops loading the remaining fields.
            _tagHeightNud = new NumericUpDown
            {
                Size = new Size(80, 22),
                DecimalPlaces = 2,
                Maximum = 1000,
                Minimum = 0,
                Increment = 0.5m,
                Font = PaletteTheme.Helper
            };
            _tagHeightNud.ValueChanged += FieldChanged;
            tagHeightRow.Controls.Add(_tagHeightNud);
            flow.Controls.Add(tagHeightRow);

            var stringWidthRow = MakeFieldRow("String width:");
            // The range here is 0 to 100. An out-of-range StringWidth in Activate also ends
            // loading through the catch, after every other control has been filled.
            _stringWidthNud = new NumericUpDown
            {
                Size = new Size(80, 22),
                DecimalPlaces = 2,
                Maximum = 100,
                Minimum = 0,
                Increment = 0.1m,
                Font = PaletteTheme.Helper
            };
            _stringWidthNud.ValueChanged += FieldChanged;
            stringWidthRow.Controls.Add(_stringWidthNud);
            flow.Controls.Add(stringWidthRow);

            // Button to open Branch Options dialog
            var optionsBtn = new Button
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4),
                MinimumSize = new Size(0, 28),
                Text = "All Options...",
                Size = new Size(110, 28),
                FlatStyle = FlatStyle.Flat,
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                Margin = new Padding(0, 6, 0, 0)
            };
            optionsBtn.FlatAppearance.BorderColor = CardBorder;
            PaletteTheme.StylePrimary(optionsBtn);
            // The button sends a command rather than opening a dialog directly. Edits still in the
            // fields are saved only when the step deactivates.
            optionsBtn.Click += (s, e) => SendCommand("BranchOptions");
            flow.Controls.Add(optionsBtn);

            container.Controls.Add(flow);
        }

        /// <summary>
        /// The returned row stacks its label above whatever the caller adds next, because the flow
        /// is top-down. The 130-pixel minimum width gives the labels a common width.
        /// </summary>
        private FlowLayoutPanel MakeFieldRow(string labelText)
        {
            var row = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Margin = new Padding(0, 2, 0, 2)
            };

            var label = new Label
            {
                Text = labelText,
                AutoSize = true,
                Font = PaletteTheme.Helper,
                ForeColor = TextPrimary,
                Margin = new Padding(0, 4, 6, 0),
                MinimumSize = new Size(130, 0)
            };
            row.Controls.Add(label);

            return row;
        }

        // ---------- IStepPanel Implementation ----------

        public void Activate()
        {
            // The flag is set before any control is assigned and cleared in finally, so it resets
            // even when loading throws.
            _loading = true;
            try
            {
                Document doc = AcadApp.DocumentManager.MdiActiveDocument;
                _loadedDocument = doc;
                // With no active document, controls keep their previous values and _loadedDocument
                // stays null, so the next Deactivate saves nothing.
                if (doc == null) return;

                using (doc.LockDocument())
                {
                    // A new DrawingProperties is created on each activation, and its Default
                    // values fill the controls. Null strings become empty text boxes.
                    _drawingProperties = new DrawingProperties();
                    var props = _drawingProperties.Default;

                    // Settings panel edits:
                    _panelLayerBox.Text = props.PanelLayerContains ?? "";
                    _rackBlocksCheck.Checked = props.ExtractPanelsFromRackBlocks;
                    _stringLayerBox.Text = props.StringLayer ?? "";
                    _panelGroupLayerBox.Text = props.PanelGroupLayer ?? "";
                    _homeRunLayerBox.Text = props.HomeRunLayer ?? "";
                    // The double-to-decimal cast feeds the NumericUpDown. A value past Maximum or
                    // below Minimum throws and ends loading in the catch.
                    _tagHeightNud.Value = (decimal)props.TagHeight;
                    _stringWidthNud.Value = (decimal)props.StringWidth;

                    // Read-only summary labels:
                    _panelsInSeqLabel.Text = props.PanelsInSequence > 0
                        ? $"String length: {props.PanelsInSequence} panels/string"
                        : "String length: not yet set";

                    // The inverter line switches label wording depending on whether a block name
                    // exists. Null and empty both count as unset.
                    _inverterLabel.Text = !string.IsNullOrEmpty(props.InverterBlock)
                        ? "Inverter block: " + props.InverterBlock
                        : "Inverter: not yet set";

                    // Null layer names interpolate as empty, so missing layers show as blank
                    // segments, for example "Layers: S /  / H".
                    _summaryLabel.Text = $"Layers: {props.StringLayer} / {props.PanelGroupLayer} / {props.HomeRunLayer}";
                }
            }
            catch
            {
                // Silently ignore — active doc may be locked or unavailable
                _loadedDocument = null;
            }
            finally
            {
                _loading = false;
            }
        }

        public void Deactivate()
        {
            // Leaving the step is the point at which edits are saved.
            SaveToDrawingProperties();
        }

        // ---------- Event Handlers ----------

        private void Toggle_Click(object sender, EventArgs e)
        {
            // Visibility and arrow glyph follow the same flag, so they cannot drift apart.
            _detailExpanded = !_detailExpanded;
            _detailSection.Visible = _detailExpanded;
            _toggleLabel.Text = _detailExpanded ? "▾  LAYER & DISPLAY SETTINGS" : "▸  LAYER & DISPLAY SETTINGS";
        }

        private void FieldChanged(object sender, EventArgs e)
        {
        }

        // ---------- Save to AutoCAD Drawing Properties ----------

        private void SaveToDrawingProperties()
        {
            // A save requested during loading is dropped instead of writing controls that are
            // still being filled.
            if (_loading) return;
            try
            {
                Document doc = _loadedDocument;
                // Returns when the recorded drawing was never loaded or has since been closed.
                if (doc == null || doc.IsDisposed) return;

                using (doc.LockDocument())
                {
                    // A fresh object is built from the recorded document, and the control values
                    // are written over its Default values.
                    _drawingProperties = new DrawingProperties(doc);
                    var props = _drawingProperties.Default;

                    // Settings panel edits:
                    var before = Newtonsoft.Json.JsonConvert.SerializeObject(_drawingProperties.Default);

                    // Text values are trimmed before storing, so stray spaces count neither as a
                    // change nor as part of a layer name.
                    props.PanelLayerContains = _panelLayerBox.Text.Trim();
                    props.ExtractPanelsFromRackBlocks = _rackBlocksCheck.Checked;
                    props.StringLayer = _stringLayerBox.Text.Trim();
                    props.PanelGroupLayer = _panelGroupLayerBox.Text.Trim();
                    props.HomeRunLayer = _homeRunLayerBox.Text.Trim();
                    // Decimal values convert back to double. Any value the control holds lies
                    // within its configured range.
                    props.TagHeight = (double)_tagHeightNud.Value;
                    props.StringWidth = (double)_stringWidthNud.Value;

                    var after = Newtonsoft.Json.JsonConvert.SerializeObject(_drawingProperties.Default);
                    // Save is skipped when both snapshots match, so an unchanged step leaves the
                    // drawing untouched.
                    if (before == after) return; // no change detected
                    _drawingProperties.Save();
                }
            }
            catch
            {
                // Silently ignore — active doc may be locked or unavailable
            }
        }

        // ---------- AutoCAD Command ----------

        private void SendCommand(string commandName)
        {
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            // Nothing is sent when no drawing is active.
            if (doc == null) return;
            // Focus moves to the main window so the queued command string is processed there
            // rather than staying with the palette.
            AcadApp.MainWindow.Focus();
            // Two Escape characters cancel any running command before the name. The trailing
            // newline submits it, with activation on and echo off.
            doc.SendStringToExecute("\x1B\x1B" + commandName + "\n", true, false, false);
        }
    }
}
