/*
 * Builds a scrollable settings screen that loads per-drawing layer and display defaults from
 * DrawingProperties when the step is activated, and writes edited values back when it is
 * deactivated. Activate reads the active document under a document lock, fills the editors and
 * read-only labels, and records that document in _loadedDocument. SaveToDrawingProperties writes
 * only to that recorded document, and it does nothing while _loading is set. It also skips the
 * save when a JSON snapshot of the defaults is unchanged after the edits are applied. Saving
 * therefore needs a successful Activate first; a missing document or a failed load leaves nothing
 * to save to.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio.Palette.Steps
{
    /// <summary>
    /// Settings step — shows current CAD drawing settings.
    /// </summary>
    public class SettingsStepPanel : UserControl, IStepPanel
    {
        // Brand colors
        private static readonly Color BrandBlue = PaletteTheme.Primary;
        /// <summary>
        /// Theme colours are read once, when the type's static fields are initialized, and shared
        /// by every instance.
        /// </summary>
        private static readonly Color TextPrimary = PaletteTheme.TextPrimary;
        private static readonly Color TextSecondary = PaletteTheme.TextSecondary;
        private static readonly Color CardBorder = PaletteTheme.Border;

        private DrawingProperties _drawingProperties;
        /// <summary>
        /// This is the drawing the fields were loaded from, so edits go back to that drawing even
        /// if another one is active at deactivation. It is null when there was no active document
        /// or the load threw, and that turns saving off.
        /// </summary>
        private Document _loadedDocument;
        /// <summary>
        /// This is true only while Activate is filling the editors, so the save path cannot run
        /// against half-populated fields.
        /// </summary>
        private bool _loading;

        // Summary labels
        private Label _summaryLabel;

        // Mini-toggle for detail section
        private Label _toggleLabel;
        private Panel _detailSection;
        /// <summary>
        /// Starts false to match the detail section's initial Visible = false; Toggle_Click flips
        /// both together.
        /// </summary>
        private bool _detailExpanded = false;

        // Layer fields
        private TextBox _panelLayerBox;
        private CheckBox _rackBlocksCheck;
        private TextBox _stringLayerBox;
        private TextBox _panelGroupLayerBox;
        private TextBox _homeRunLayerBox;

        // Display fields
        private NumericUpDown _tagHeightNud;
        /// <summary>
        /// Both numeric editors have fixed Minimum/Maximum ranges set in BuildDetailSection, which
        /// Activate's loaded values must fall within.
        /// </summary>
        private NumericUpDown _stringWidthNud;

        // Read-only
        private Label _panelsInSeqLabel;
        private Label _inverterLabel;

        #region IStepPanel

        public string StepName => "Settings";
        public string StepNumber => "2";
        public UserControl Control => this;
        public StepStatus Status { get; set; }
        /// <summary>
        /// Settings never block moving on to the next step.
        /// </summary>
        public bool CanAdvance => true;

        public bool HasDrawingPrerequisites()
        {
            // Settings can always be viewed, even on an empty drawing.
            return true;
        }

        #endregion

        /// <summary>
        /// Apply runs after BuildLayout, so the whole control tree already exists when it is
        /// called.
        /// </summary>
        public SettingsStepPanel()
        {
            BackColor = PaletteTheme.Surface;
            Dock = DockStyle.Fill;
            BuildLayout();
            PaletteTheme.Apply(this);
        }

        private void BuildLayout()
        {
            // The flow panel is docked to the top and auto-sizes in height, so this outer panel's
            // AutoScroll supplies the scrollbar when the content grows taller than the palette.
            var scrollPanel = new Panel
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

            // Summary section
            var summaryTitle = new Label
            {
                Text = "CURRENT VALUES",
                Font = PaletteTheme.SectionHeader,
                ForeColor = TextPrimary,
                AutoSize = true,
                Margin = new Padding(0, 4, 0, 2)
            };
            flow.Controls.Add(summaryTitle);

            // These labels show "--" placeholders until Activate replaces them with drawing
            // values.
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
            // A 1-pixel-high Fixed3D label acts as a horizontal rule; its width is kept in step
            // with the panel by the SizeChanged handler below.
            flow.Controls.Add(sep);

            // Mini-toggle
            _toggleLabel = new Label
            {
                Text = "▸  LAYER & DISPLAY SETTINGS",
                AutoSize = true,
                Font = PaletteTheme.SectionHeader,
                ForeColor = TextSecondary,
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 0, 0, 4)
            };
            _toggleLabel.Click += Toggle_Click;
            flow.Controls.Add(_toggleLabel);

            // Detail section (hidden by default)
            _detailSection = new Panel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Visible = false,
                Margin = new Padding(0, 0, 0, 0)
            };
            // The detail section is built fully up front and only shown or hidden later, so the
            // editor fields exist before Activate writes into them.
            BuildDetailSection(_detailSection);
            flow.Controls.Add(_detailSection);

            // Only react to real width changes so label reflow cannot loop forever.

            int previousWidth = -1;
            // previousWidth is captured by this lambda and starts at -1, so the first event always
            // applies. Example: client width 300 with 12 + 12 padding gives w = 276; a later event
            // at the same width returns at once. Math.Max keeps w at least 1 when the panel is
            // narrower than its padding, so a client width of 10 becomes 1 rather than -14.
            flow.SizeChanged += (s, e) =>
            {
                int w = Math.Max(1, flow.ClientSize.Width - flow.Padding.Horizontal);
                if (w == previousWidth)
                {
                    return;
                }

                previousWidth = w;
                // A MaximumSize height of 0 means no height limit, so the labels wrap at width w
                // and grow downward.
                headerLabel.MaximumSize = new Size(w, 0);
                _summaryLabel.MaximumSize = new Size(w, 0);
                sep.Width = w;
            };

            scrollPanel.Controls.Add(flow);
            Controls.Add(scrollPanel);
        }

        /// <summary>
        /// Lays out label-and-editor rows top to bottom inside the hidden container and stores each
        /// editor in a field that Activate fills and SaveToDrawingProperties reads. The
        /// branch-options button is the only control here that acts immediately instead of waiting
        /// for deactivation.
        /// </summary>
        private void BuildDetailSection(Panel container)
        {
            var detailFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false
            };

            // -- Layer Filters --
            var panelLayerRow = MakeFieldRow("Panel layer filter:");
            _panelLayerBox = new TextBox
            {
                Size = new Size(200, 22),
                Font = PaletteTheme.Helper
            };
            _panelLayerBox.Leave += FieldChanged;
            panelLayerRow.Controls.Add(_panelLayerBox);
            detailFlow.Controls.Add(panelLayerRow);

            _rackBlocksCheck = new CheckBox
            {
                Text = "Rack blocks",
                AutoSize = true,
                Font = PaletteTheme.Helper,
                Margin = new Padding(0, 2, 0, 2)
            };
            _rackBlocksCheck.CheckedChanged += FieldChanged;
            // This assignment replaces the Helper font given in the initializer, so the checkbox
            // text uses the section-header font.
            _rackBlocksCheck.Font = PaletteTheme.SectionHeader;
            detailFlow.Controls.Add(_rackBlocksCheck);
            detailFlow.Controls.Add(PaletteTheme.ChoiceExplanation(
                "Extract panels from rack blocks."));

            var stringLayerRow = MakeFieldRow("String layer:");
            _stringLayerBox = new TextBox
            {
                Size = new Size(200, 22),
                Font = PaletteTheme.Helper
            };
            _stringLayerBox.Leave += FieldChanged;
            stringLayerRow.Controls.Add(_stringLayerBox);
            detailFlow.Controls.Add(stringLayerRow);

            var panelGroupLayerRow = MakeFieldRow("Panel group layer:");
            _panelGroupLayerBox = new TextBox
            {
                Size = new Size(200, 22),
                Font = PaletteTheme.Helper
            };
            _panelGroupLayerBox.Leave += FieldChanged;
            panelGroupLayerRow.Controls.Add(_panelGroupLayerBox);
            detailFlow.Controls.Add(panelGroupLayerRow);

            var homeRunLayerRow = MakeFieldRow("Homerun layer:");
            _homeRunLayerBox = new TextBox
            {
                Size = new Size(200, 22),
                Font = PaletteTheme.Helper
            };
            _homeRunLayerBox.Leave += FieldChanged;
            homeRunLayerRow.Controls.Add(_homeRunLayerBox);
            detailFlow.Controls.Add(homeRunLayerRow);

            // -- Display Settings --
            var tagHeightRow = MakeFieldRow("Tag height:");
            // Tag height accepts 0 to 1000 with two decimals, in steps of 0.5. Setting Value
            // outside that range throws, so a stored default of 1500 would make Activate fail and
            // leave _loadedDocument null.
            _tagHeightNud = new NumericUpDown
            {
                Size = new Size(80, 22),
                DecimalPlaces = 2,
                Maximum = 1000,
                Minimum = 0,
                Increment = 0.5M,
                Font = PaletteTheme.Helper
            };
            _tagHeightNud.ValueChanged += FieldChanged;
            tagHeightRow.Controls.Add(_tagHeightNud);
            detailFlow.Controls.Add(tagHeightRow);

            var stringWidthRow = MakeFieldRow("String width:");
            // String width accepts 0 to 100 with two decimals, in steps of 0.1; out-of-range
            // defaults fail the same way in Activate.
            _stringWidthNud = new NumericUpDown
            {
                Size = new Size(80, 22),
                DecimalPlaces = 2,
                Maximum = 100,
                Minimum = 0,
                Increment = 0.1M,
                Font = PaletteTheme.Helper
            };
            _stringWidthNud.ValueChanged += FieldChanged;
            stringWidthRow.Controls.Add(_stringWidthNud);
            detailFlow.Controls.Add(stringWidthRow);

            // -- Branch Options button --
            var optionsButton = new Button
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
            optionsButton.FlatAppearance.BorderColor = CardBorder;
            // StylePrimary runs after the local property settings, so anything it assigns takes
            // precedence over them.
            PaletteTheme.StylePrimary(optionsButton);
            // This opens the full BranchOptions command in the drawing rather than editing
            // anything on this panel.
            optionsButton.Click += (s, e) => SendCommand("BranchOptions");
            detailFlow.Controls.Add(optionsButton);

            container.Controls.Add(detailFlow);
        }

        /// <summary>
        /// Returns a row holding only its caption; callers append their own editor. The TopDown
        /// direction places that editor beneath the caption, and MinimumSize keeps captions at
        /// least 130 pixels wide.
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

        #region Activation

        /// <summary>
        /// Loads the defaults for the active drawing into the editors. Any exception is caught and
        /// clears _loadedDocument, which makes the later save a no-op. The finally block resets
        /// _loading on every path, including the early return when there is no document.
        /// </summary>
        public void Activate()
        {
            _loading = true;
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                _loadedDocument = doc;
                // Returning here leaves _loadedDocument null, so the next Deactivate writes
                // nothing.
                if (doc == null) return;

                // Palette code runs outside a command, so the document must be locked before its
                // database is read.
                using (doc.LockDocument())
                {
                    _drawingProperties = new DrawingProperties();
                    var defaults = _drawingProperties.Default;

                    // Populate layer fields
                    _panelLayerBox.Text = defaults.PanelLayerContains ?? "";
                    _rackBlocksCheck.Checked = defaults.ExtractPanelsFromRackBlocks;
                    _stringLayerBox.Text = defaults.StringLayer ?? "";
                    _panelGroupLayerBox.Text = defaults.PanelGroupLayer ?? "";
                    _homeRunLayerBox.Text = defaults.HomeRunLayer ?? "";

                    // Display fields
                    _tagHeightNud.Value = (decimal)defaults.TagHeight;
                    _stringWidthNud.Value = (decimal)defaults.StringWidth;

                    // Read-only fields
                    _panelsInSeqLabel.Text = defaults.PanelsInSequence > 0
                        ? $"String length: {defaults.PanelsInSequence} panels/string"
                        : "String length: not yet set";
                    _inverterLabel.Text = !string.IsNullOrEmpty(defaults.InverterBlock)
                        ? $"Inverter block: {defaults.InverterBlock}"
                        : "Inverter: not yet set";
                    // Raw values are used here, so a null layer shows as a gap, for example
                    // "Layers: STR /  / HR".
                    _summaryLabel.Text = $"Layers: {defaults.StringLayer} / {defaults.PanelGroupLayer} / {defaults.HomeRunLayer}";
                }
            }
            catch { _loadedDocument = null; }
            finally
            {
                _loading = false;
            }
        }

        #endregion

        #region Save

        /// <summary>
        /// Leaving the step is the only point where edits are written back to the drawing.
        /// </summary>
        public void Deactivate()
        {
            SaveToDrawingProperties();
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Flips the expanded flag and keeps the section's visibility and the label's arrow glyph
        /// in step with it.
        /// </summary>
        private void Toggle_Click(object sender, EventArgs e)
        {
            _detailExpanded = !_detailExpanded;
            _detailSection.Visible = _detailExpanded;
            _toggleLabel.Text = _detailExpanded
                ? "▾  LAYER & DISPLAY SETTINGS"
                : "▸  LAYER & DISPLAY SETTINGS";
        }

        private void FieldChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Writes the editor values into the loaded drawing's defaults and saves only when they
        /// differ from what was stored. Exceptions are swallowed, so a failed save leaves the panel
        /// usable and reports nothing.
        /// </summary>
        private void SaveToDrawingProperties()
        {
            if (_loading) return;

            try
            {
                var doc = _loadedDocument;
                // IsDisposed covers the case where the loaded drawing was closed after Activate.
                if (doc == null || doc.IsDisposed) return;

                using (doc.LockDocument())
                {
                    // The properties are rebuilt for the loaded document, so the comparison starts
                    // from what is currently stored rather than from the copy read in Activate.
                    _drawingProperties = new DrawingProperties(doc);
                    // This JSON snapshot of the defaults is taken before any field is changed, for
                    // the equality check below.
                    var before = Newtonsoft.Json.JsonConvert.SerializeObject(_drawingProperties.Default);

                    // Trimming means whitespace-only input is stored as an empty string, and
                    // adding only trailing spaces in a box leaves the snapshot unchanged.
                    _drawingProperties.Default.PanelLayerContains = _panelLayerBox.Text.Trim();
                    _drawingProperties.Default.ExtractPanelsFromRackBlocks = _rackBlocksCheck.Checked;
                    _drawingProperties.Default.StringLayer = _stringLayerBox.Text.Trim();
                    _drawingProperties.Default.PanelGroupLayer = _panelGroupLayerBox.Text.Trim();
                    _drawingProperties.Default.HomeRunLayer = _homeRunLayerBox.Text.Trim();
                    // The decimal editor values are converted back to double to match the stored
                    // type.
                    _drawingProperties.Default.TagHeight = (double)_tagHeightNud.Value;
                    _drawingProperties.Default.StringWidth = (double)_stringWidthNud.Value;

                    var after = Newtonsoft.Json.JsonConvert.SerializeObject(_drawingProperties.Default);
                    if (before == after)
                        return; // no-op. Avoids redundant saves.

                    _drawingProperties.Save();
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns silently when no drawing is open. The main window takes focus so the command
        /// goes to the drawing, and the two leading Escape characters cancel any command already
        /// running. The trailing newline submits the command name.
        /// </summary>
        private void SendCommand(string commandName)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Application.MainWindow.Focus();
            doc.SendStringToExecute("\x1B\x1B" + commandName + "\n", true, false, false);
        }

        #endregion
    }
}
