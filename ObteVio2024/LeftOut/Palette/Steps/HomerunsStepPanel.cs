/*
 * Drives step 6 of the palette wizard, where DC homeruns are routed from strings to inverters, by
 * sending AutoCAD commands from WinForms buttons and reading the drawing to tell whether homerun
 * entities exist yet. The constructor builds every control once. Activate rescans model space for
 * entities on the configured homerun layers and caches the result in _hasHomeruns, which
 * CanAdvance reports to the palette. Route Homeruns and Adjust Homeruns set _commandInFlight and
 * disable the buttons, hook the document's command-finished events, then send the command. When
 * that command finishes, the buttons are unlocked, Activate runs again on the next Idle, and the
 * controller is notified. In demo mode, Route shows a canned results modal instead of touching the
 * drawing.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;

namespace ObteVio.Palette.Steps
{
    /// <summary>
    /// Step 6: Homeruns. Detects whether DC homerun lines exist on the drawing,
    /// offers the Direct vs Hub routing choice, and rebuilds / adjusts / configures
    /// via the <c>Homeruns</c>, <c>HomerunAdjust</c>, <c>HomerunOptions</c> and
    /// <c>HomerunRoutingConfig</c> commands.
    /// <list type="bullet">
    ///   <item><b>Hub routing</b> &mdash; the radio is kept (its choice goes to
    ///   <see cref="OptiHomerunCmd.PendingHubMode"/>) but disabled, with
    ///   <see cref="HubUnavailableNote"/> shown beside it.</item>
    ///   <item><b>Adjust / Options / Routing Config</b> &mdash; sent as commands
    ///   from the buttons below the route button.</item>
    /// </list>
    /// The body is pure WinForms: no AutoCAD managed types in the panel's fields;
    /// the document is touched only within a transaction and released at scope exit.
    /// </summary>
    public class HomerunsStepPanel : UserControl, IStepPanel
    {
        // --- theme ---
        private static readonly Color BrandBlue = PaletteTheme.Primary;
        private static readonly Color TextPrimary = PaletteTheme.TextPrimary;
        private static readonly Color TextSecondary = PaletteTheme.TextSecondary;
        private static readonly Color CardBorder = PaletteTheme.Border;

        // Control names.
        internal const string DirectRadioName = "_rbDirect";
        /// <summary>
        /// Names given to the radios and the note label, so the controls can be found by
        /// Control.Name.
        /// </summary>
        internal const string HubRadioName = "_rbHub";
        internal const string HubNoteLabelName = "_lblHubNote";
        /// <summary>What the hub note label shows, and what the hub radio's help text shows.</summary>
        internal const string HubUnavailableNote =
            "Hub routing is not available: every DC homerun is drawn as a straight line from the string to its inverter.";

        /// <summary>
        /// Cached answer from the last model-space scan in Activate, or set directly by the demo
        /// modal's callback; CanAdvance and the demo status text read it.
        /// </summary>
        private bool _hasHomeruns;
        /// <summary>
        /// True from LockActionButtons until UnlockActionButtons; every button handler returns
        /// early while it is set, so only one tracked command runs at a time.
        /// </summary>
        private bool _commandInFlight;

        /// <summary>
        /// Also used as the tag in the prerequisite-check error message.
        /// </summary>
        public string StepName { get { return "Homeruns"; } }
        public string StepNumber { get { return "6"; } }
        public UserControl Control { get { return this; } }
        public StepStatus Status { get; set; }

        private RadioButton _rbHub;
        private RadioButton _rbDirect;
        private Button _btnRoute;
        private Button _btnAdjust;
        private Button _btnOptions;
        private Button _btnRoutingConfig;
        private Label _statusLabel;

        /// <summary>
        /// Advance is allowed once homeruns exist on the drawing (the same check
        /// the step's status indicator uses). A freshly activated step with no
        /// homeruns yet keeps Next greyed until the user runs Route Homeruns.
        /// </summary>
        public bool CanAdvance
        {
            // Returns the cached flag, not a fresh scan, so the value changes only after Activate
            // runs or the demo callback sets it.
            get { return _hasHomeruns; }
        }

        /// <summary>
        /// True only when homerun lines already exist on the drawing.
        /// </summary>
        public bool HasDrawingPrerequisites()
        {
            // Runs the same scan as Activate but writes no fields, so the palette can query the
            // drawing without changing this panel's state. Any exception is echoed to the command
            // line and reported as false.
            try
            {
                // With no active document there is nothing to scan, so the answer is false.
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return false;
                // The document lock is held for the whole read and released when the using block
                // exits.
                using (DocumentLock docLock = doc.LockDocument())
                {
                    Database db = doc.Database;
                    DrawingProperties props = new DrawingProperties();
                    // Two layers can hold homeruns: the default homerun layer and the routing
                    // settings' DC homerun layer. The routing settings may be null, which leaves
                    // the second name null.
                    string dcLayer = props.Default.HomeRunLayer;
                    string dcTrunkLayer = props.Default.HomerunRouting?.DcHomerunLayer;
                    // With neither name configured there is no layer to look for.
                    if (string.IsNullOrEmpty(dcLayer) && string.IsNullOrEmpty(dcTrunkLayer)) return false;
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                        // A layer name counts only if it is non-empty and defined in the drawing's
                        // layer table. When neither counts, the model-space walk is skipped
                        // entirely.
                        bool layerExists =
                            (!string.IsNullOrEmpty(dcLayer) && lt.Has(dcLayer)) ||
                            (!string.IsNullOrEmpty(dcTrunkLayer) && lt.Has(dcTrunkLayer));
                        if (!layerExists) { tr.Commit(); return false; }
                        BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                            SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                        // Walks model space and stops at the first entity on either layer, so the
                        // worst case reads every entity.
                        foreach (ObjectId id in ms)
                        {
                            Entity ent = (Entity)tr.GetObject(id, OpenMode.ForRead);
                            // The match ignores case, so an entity on layer "hr" matches a
                            // configured name "HR". A null trunk name simply matches nothing here.
                            if (string.Equals(ent.Layer, dcLayer, StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(ent.Layer, dcTrunkLayer, StringComparison.OrdinalIgnoreCase))
                            {
                                // The transaction only reads, and it is committed before each
                                // return.
                                tr.Commit();
                                return true;
                            }
                        }
                        tr.Commit();
                    }
                }
                return false;
            }
            catch (System.Exception ex)
            {
                // doc is scoped inside the try, so the active document is fetched again here. The
                // ?. skips the message when no document is open.
                Document ecDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application
                    .DocumentManager.MdiActiveDocument;
                ecDoc?.Editor.WriteMessage("\n[Palette/" + StepName + "] prerequisite check failed: "
                    + ex.GetType().Name + ": " + ex.Message + "\n");
                return false;
            }
        }

        /// <summary>
        /// BuildLayout runs before the theme is applied, so PaletteTheme.Apply receives a panel
        /// that already holds its controls.
        /// </summary>
        public HomerunsStepPanel()
        {
            BackColor = PaletteTheme.Surface;
            Dock = DockStyle.Fill;
            BuildLayout();
            PaletteTheme.Apply(this);
        }

        /// <summary>
        /// An auto-scrolling outer panel holds a single top-down flow column. The order of
        /// flow.Controls.Add calls sets the vertical order: description, mode header, mode switch,
        /// both choice explanations, hub note, Route button, adjustment row, status label.
        /// </summary>
        private void BuildLayout()
        {
            // AutoScroll gives the palette a scrollbar when the flow grows taller than the visible
            // area.
            Panel outerPanel = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
            };
            // GrowAndShrink lets the flow's height follow its content, which is what the outer
            // panel scrolls. WrapContents false keeps everything in one column.
            FlowLayoutPanel flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(12, 8, 12, 8),
            };

            // Description strip
            Label descLabel = new Label
            {
                Text = "Route DC homeruns from string endpoints to inverters. " +
                       "Each string routes directly to its inverter.",
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Margin = new Padding(0, 0, 0, 6),
            };
            // The 400-pixel cap is only a starting value; the SizeChanged handler below replaces
            // it with the current working width.
            flow.Controls.Add(descLabel);

            // --- Routing mode ---
            Label modeHeader = new Label
            {
                Text = "ROUTING MODE",
                Font = PaletteTheme.SectionHeader,
                ForeColor = TextPrimary,
                AutoSize = true,
                Margin = new Padding(0, 4, 0, 2),
            };
            flow.Controls.Add(modeHeader);

            // Direct routing starts checked, and it is the only enabled choice.
            _rbDirect = new RadioButton { Name = DirectRadioName,
                Text = "Direct routing",
                AutoSize = true,
                Font = PaletteTheme.Helper,
                Checked = true,
                Margin = new Padding(0, 0, 0, 2) };
            PaletteHelpText.Set(_rbDirect, "Route each string independently to the assigned inverter.");
            // This replaces the Helper font set in the initializer, so the radio shows in the
            // section-header font.
            _rbDirect.Font = PaletteTheme.SectionHeader;

            // Both radios go into one container, which makes them a single mutually exclusive
            // group in WinForms. Their explanation labels go into the outer flow after that
            // container, so both appear below the switch row.
            FlowLayoutPanel modeSwitch = PaletteTheme.ModeSwitch();
            flow.Controls.Add(modeSwitch);
            modeSwitch.Controls.Add(_rbDirect);
            flow.Controls.Add(PaletteTheme.ChoiceExplanation("Each string runs straight to its inverter."));
            // Created disabled and unchecked, and nothing in this panel enables or checks it, so
            // the hub flag staged in BtnRoute_Click reads false.
            _rbHub = new RadioButton { Name = HubRadioName,
                Text = "Hub routing",
                AutoSize = true,
                Font = PaletteTheme.Helper,
                Enabled = false,
                Checked = false,
                Margin = new Padding(0, 0, 0, 0) };
            // Uses the same text as the note label below, so the help text and the visible note
            // cannot drift apart.
            PaletteHelpText.Set(_rbHub, HubUnavailableNote);
            _rbHub.Font = PaletteTheme.SectionHeader;

            modeSwitch.Controls.Add(_rbHub);
            flow.Controls.Add(PaletteTheme.ChoiceExplanation("Strings meet at a hub per inverter."));

            // Explanation, kept visible next to the disabled radio.
            Label hubNoteLabel = new Label
            {
                Name = HubNoteLabelName,
                Text = HubUnavailableNote,
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Margin = new Padding(10, 0, 0, 8),
            };
            // The 10-pixel left margin indents the note under the mode choices.
            flow.Controls.Add(hubNoteLabel);

            // AutoSize with GrowAndShrink fits the button to its text, with a 28-pixel minimum
            // height, so the 160×32 size is only a starting value.
            _btnRoute = new Button
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4),
                MinimumSize = new Size(0, 28),
                Text = "Route Homeruns",
                Size = new Size(160, 32),
                FlatStyle = FlatStyle.Flat,
                Font = PaletteTheme.SectionHeader,
                ForeColor = PaletteTheme.OnPrimary,
                BackColor = BrandBlue,
                Margin = new Padding(0, 4, 0, 4),
            };
            // A zero border leaves a flat, filled brand-colour button.
            _btnRoute.FlatAppearance.BorderSize = 0;
            _btnRoute.Click += BtnRoute_Click;
            PaletteHelpText.Set(_btnRoute, "Route DC homeruns from string endpoints to assigned inverters.");
            flow.Controls.Add(_btnRoute);

            // --- Adjustment row: Adjust Homeruns, Homerun Options and Routing
            // Config stacked full width in a single column.
            TableLayoutPanel adjustRow = new TableLayoutPanel
            {
                ColumnCount = 1,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 2, 0, 8),
            };
            // A single column at 100 percent, combined with Dock.Fill on each button, stacks the
            // three buttons at the full width of the row.
            adjustRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            _btnAdjust = new Button
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4),
                MinimumSize = new Size(0, 28),
                Text = "Adjust Homeruns",
                Size = new Size(140, 28),
                FlatStyle = FlatStyle.Flat,
                Font = PaletteTheme.Helper,
                ForeColor = BrandBlue,
                Margin = new Padding(0, 0, 6, 0),
            };
            _btnAdjust.FlatAppearance.BorderColor = BrandBlue;
            _btnAdjust.Dock = DockStyle.Fill;
            // The buttons are locked and the completion handlers hooked before the command is
            // sent, so the handlers are in place before the command can end.
            _btnAdjust.Click += (s, e) =>
            {
                if (_commandInFlight) return; // prior command still active
                LockActionButtons();
                // The name passed here is compared, ignoring case, with the finished command's
                // global name.
                SubscribeCommandRefresh("HomerunAdjust");
                SendCommand("HomerunAdjust");
            };
            PaletteHelpText.Set(_btnAdjust, "Adjust existing homerun routes in the drawing.");
            adjustRow.Controls.Add(_btnAdjust);

            _btnOptions = new Button
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4),
                MinimumSize = new Size(0, 28),
                Text = "Homerun Options",
                Size = new Size(140, 28),
                FlatStyle = FlatStyle.Flat,
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                Margin = new Padding(0, 0, 0, 0),
            };
            _btnOptions.FlatAppearance.BorderColor = CardBorder;
            _btnOptions.Dock = DockStyle.Fill;
            // Options does not lock the buttons or subscribe, so the buttons stay enabled while
            // that command runs and the panel is not refreshed when it ends.
            _btnOptions.Click += (s, e) =>
            {
                if (_commandInFlight) return; // fire-and-forget, prior command still active
                SendCommand("HomerunOptions");
            };
            PaletteHelpText.Set(_btnOptions, "Open homerun routing options.");
            adjustRow.Controls.Add(_btnOptions);

            _btnRoutingConfig = new Button
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4),
                MinimumSize = new Size(0, 28),
                Text = "Routing Config",
                Size = new Size(130, 28),
                FlatStyle = FlatStyle.Flat,
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                Margin = new Padding(6, 0, 0, 0),
            };
            _btnRoutingConfig.FlatAppearance.BorderColor = CardBorder;
            _btnRoutingConfig.Dock = DockStyle.Fill;
            // Same untracked send as Options: no lock, no completion refresh.
            _btnRoutingConfig.Click += (s, e) =>
            {
                if (_commandInFlight) return; // fire-and-forget, prior command still active
                SendCommand("HomerunRoutingConfig");
            };
            PaletteHelpText.Set(_btnRoutingConfig, "Open detailed homerun routing configuration.");
            adjustRow.Controls.Add(_btnRoutingConfig);

            flow.Controls.Add(adjustRow);

            // Status indicator
            _statusLabel = new Label
            {
                Text = "No homeruns routed yet.",
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 0),
            };
            flow.Controls.Add(_statusLabel);

            // Description and adjustment row follow the panel width (it grows as the user widens it).
            int previousWidth = -1;
            flow.SizeChanged += (s, e) =>
            {
                // Example: a flow 424 pixels wide with 12+12 padding gives a working width of 400.
                // Math.Max keeps the width at least 1 when the panel is narrower than its padding,
                // for example 10 - 24 gives 1.
                int workingWidth = Math.Max(1, flow.ClientSize.Width - flow.Padding.Horizontal);
                if (workingWidth == previousWidth) return;
                previousWidth = workingWidth;
                descLabel.MaximumSize = new Size(workingWidth, 0);
                adjustRow.MaximumSize = new Size(workingWidth, 0);
                // Width is set along with MaximumSize so the row spans the working width and its
                // fill-docked buttons stretch with it.
                adjustRow.Width = workingWidth;
            };

            outerPanel.Controls.Add(flow);
            Controls.Add(outerPanel);
        }

        /// <summary>
        /// In demo mode only the status text is refreshed, from the cached flag and the canned
        /// result, and the drawing is never read. Otherwise the drawing is rescanned. If the scan
        /// throws, _hasHomeruns is forced to false and the status text is left as it was.
        /// </summary>
        public void Activate()
        {
            // Comparing with == true treats a missing controller or state as "not demo".
            if (PaletteController.Instance?.State?.DemoMode == true)
            {
                if (_statusLabel != null)
                {
                    if (_hasHomeruns)
                    {
                        // Uses the canned count and conductor size, so the text matches the sample
                        // table shown by ShowDemoHomerunTable.
                        DemoModeController.DemoHomerunResult canned = DemoModeController.Instance.GetCannedHomerunResult();
                        _statusLabel.Text = $"✓  {canned.HomerunCount} homeruns routed " +
                                            $"({canned.ConductorSize}). Click Next to continue.";
                        _statusLabel.ForeColor = PaletteTheme.Primary;
                    }
                    else
                    {
                        _statusLabel.Text = "No homeruns routed yet. Click Route Homeruns.";
                        _statusLabel.ForeColor = TextSecondary;
                    }
                }
                // Returning here keeps demo mode from touching the document.
                return;
            }
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // With no document, both the flag and the status text keep their previous values.
                if (doc == null) return;
                using (DocumentLock docLock = doc.LockDocument())
                {
                    Database db = doc.Database;
                    DrawingProperties props = new DrawingProperties();
                    string dcLayer = props.Default.HomeRunLayer;
                    string dcTrunkLayer = props.Default.HomerunRouting?.DcHomerunLayer;

                    // Cleared before the scan, so a drawing whose homerun entities were deleted
                    // now reports none and CanAdvance turns false.
                    _hasHomeruns = false;
                    // Same condition and layer test as HasDrawingPrerequisites, written as nested
                    // checks instead of early returns.
                    if (!string.IsNullOrEmpty(dcLayer) || !string.IsNullOrEmpty(dcTrunkLayer))
                    {
                        using (Transaction tr = db.TransactionManager.StartTransaction())
                        {
                            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                            bool layerExists =
                                (!string.IsNullOrEmpty(dcLayer) && lt.Has(dcLayer)) ||
                                (!string.IsNullOrEmpty(dcTrunkLayer) && lt.Has(dcTrunkLayer));

                            if (layerExists)
                            {
                                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                                foreach (ObjectId id in ms)
                                {
                                    Entity ent = (Entity)tr.GetObject(id, OpenMode.ForRead);
                                    if (string.Equals(ent.Layer, dcLayer, StringComparison.OrdinalIgnoreCase) ||
                                        string.Equals(ent.Layer, dcTrunkLayer, StringComparison.OrdinalIgnoreCase))
                                    {
                                        _hasHomeruns = true;
                                        break;
                                    }
                                }
                            }
                            // Committed on both paths, whether or not the layers exist.
                            tr.Commit();
                        }
                    }
                }

                // Only the text is set here. Any colour set earlier by LockActionButtons or the
                // warning path stays as it is.
                _statusLabel.Text = _hasHomeruns ? "Homeruns routed. Adjust if needed." : "No homeruns routed yet.";
            }
            catch
            {
                // A failed scan counts as "no homeruns", which keeps Next disabled.
                _hasHomeruns = false;
            }
        }

        /// <summary>
        /// There is nothing to release: the command and Idle handlers added by
        /// SubscribeCommandRefresh remove themselves.
        /// </summary>
        public void Deactivate()
        {
            // No-op.
        }

        /// <summary>
        /// Order of steps: in-flight guard, demo short-cut, check that strings exist, stage the
        /// routing mode, lock the buttons, subscribe, send. Every early return comes before the
        /// lock, so the buttons stay enabled on those paths.
        /// </summary>
        private void BtnRoute_Click(object sender, EventArgs e)
        {
            if (_commandInFlight) return; // prior command still active

            // Demo mode: this command needs typed input that cannot be scripted
            // from a WinForms panel. Show the sample table instead.
            if (PaletteController.Instance?.State?.DemoMode == true)
            {
                ShowDemoHomerunTable();
                return;
            }

            // Block if there are no strings on the drawing to route.
            try
            {
                // Counts string polylines under a document lock. Zero strings shows an amber
                // warning and returns without sending anything.
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // With no document the check is skipped and the method carries on to the locking
                // steps.
                if (doc != null)
                {
                    bool hasStrings = false;
                    using (DocumentLock dlock = doc.LockDocument())
                    {
                        hasStrings = PaletteDrawingCounts.CountStringPolylines(doc.Database) > 0;
                    }
                    if (!hasStrings)
                    {
                        if (_statusLabel != null)
                        {
                            _statusLabel.Text = "⚠  No strings found in drawing. Go back to Step 3 and run Solve first.";
                            _statusLabel.ForeColor = PaletteTheme.Warning; // amber warning
                        }
                        return;
                    }
                }
            }
            catch
            {
                // If we can't check, proceed -- the command itself will handle it.
            }

            // Stage the routing-mode choice for the command, then run it.
            OptiHomerunCmd.PendingHubMode = _rbHub.Checked;
            // With no document, SubscribeCommandRefresh unlocks the buttons at once and
            // SendCommand sends nothing, so the panel is not left locked.
            LockActionButtons();
            SubscribeCommandRefresh("Homeruns");
            SendCommand("Homeruns");
        }

        /// <summary>
        /// Demo-mode sibling of the drawing check above: a modal listing the
        /// canned homerun assignments and their conductor check.
        /// </summary>
        private void ShowDemoHomerunTable()
        {
            // Without a canned result no modal is shown, and the second callback never runs.
            DemoModeController.DemoHomerunResult result = DemoModeController.Instance.GetCannedHomerunResult();
            if (result == null) return;

            // The first delegate builds the dialog's contents. The second delegate marks homeruns
            // as routed and refreshes this step.
            NoFocusDemoModal.Show("Sample Homerun Routing", new Size(620, 600), dlg =>
            {
                // y is the running top coordinate. Every control is placed at y, and y then moves
                // below it.
                int y = 14;
                // Measures the text wrapped at 584 pixels and sizes the label to fit. Example: a
                // text measuring 17 pixels tall gives a 19-pixel label and moves y down by 23.
                void AddLine(string text, Font font, Color color)
                {
                    Label line = new Label
                    {
                        Text = text,
                        Font = font,
                        ForeColor = color,
                        AutoSize = false,
                        Location = new Point(18, y),
                        Size = new Size(584, 0),
                    };
                    Size measured = TextRenderer.MeasureText(text, font, new Size(584, 0), TextFormatFlags.WordBreak);
                    line.Size = new Size(584, measured.Height + 2);
                    dlg.Controls.Add(line);
                    y += line.Height + 4;
                }

                AddLine("Sample Homerun Routing", PaletteTheme.StepTitle, TextPrimary);
                y += 4;
                AddLine($"Conductor: {result.ConductorSize}    " +
                        $"Total runs: {result.HomerunCount}", PaletteTheme.Badge, TextPrimary);
                y += 4;

                // Results table.
                ListView table = new ListView
                {
                    Location = new Point(18, y),
                    Size = new Size(584, 320),
                    View = View.Details,
                    FullRowSelect = true,
                    GridLines = true,
                    HeaderStyle = ColumnHeaderStyle.Nonclickable,
                    Font = PaletteTheme.Helper,
                };
                // The column widths add up to 570, which fits inside the 584-pixel table.
                table.Columns.Add("Tag", 70);
                table.Columns.Add("Length (ft)", 80);
                table.Columns.Add("Strings", 60);
                table.Columns.Add("Continuous (A)", 110);
                table.Columns.Add("Ampacity (A)", 90);
                table.Columns.Add("Vd (%)", 60);
                table.Columns.Add("Status", 100);

                foreach (DemoModeController.DemoHomerunRow row in result.Homeruns)
                {
                    ListViewItem item = new ListViewItem(row.Tag);
                    // Length and ampacity are shown as whole numbers (F0); current and voltage
                    // drop are shown to two decimals (F2).
                    item.SubItems.Add(row.TrunkLengthFt.ToString("F0"));
                    item.SubItems.Add(row.Strings.ToString());
                    item.SubItems.Add(row.ContinuousAmps.ToString("F2"));
                    item.SubItems.Add(row.Ampacity.ToString("F0"));
                    item.SubItems.Add(row.VoltageDropPct.ToString("F2"));
                    item.SubItems.Add(row.Status);
                    // The status prefix picks the row colour; any other status keeps the list's
                    // default colour.
                    if (row.Status.StartsWith("OK")) item.ForeColor = PaletteTheme.Primary;
                    else if (row.Status.StartsWith("TIGHT")) item.ForeColor = PaletteTheme.Warning;
                    else if (row.Status.StartsWith("OVER")) item.ForeColor = PaletteTheme.Danger;
                    table.Items.Add(item);
                }
                dlg.Controls.Add(table);
                y += table.Height + 8;

                // The two citation strings come from the canned result and wrap through AddLine.
                AddLine(result.NecAmpacityCitation, PaletteTheme.Helper, TextSecondary);
                AddLine(result.NecVoltageDropCitation, PaletteTheme.Helper, TextSecondary);
                y += 4;

                Panel sampleBanner = new Panel
                {
                    Location = new Point(18, y),
                    Size = new Size(584, 32),
                    BackColor = PaletteTheme.SurfaceSubtle,
                };
                Label sampleLabel = new Label
                {
                    Text = "Sample project - these numbers are fixed for the walkthrough. " +
                           "In a real project the routing runs the A* trunk router against your strings.",
                    Font = PaletteTheme.Helper,
                    ForeColor = TextSecondary,
                    Location = new Point(8, 4),
                    Size = new Size(568, 24),
                };
                sampleBanner.Controls.Add(sampleLabel);
                dlg.Controls.Add(sampleBanner);
                y += sampleBanner.Height + 8;

                // The OK button is placed 18 pixels from the right edge and 14 pixels from the
                // bottom of the current client area, and anchored there so it follows any resize.
                Button okBtn = new Button
                {
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    Padding = new Padding(10, 4, 10, 4),
                    MinimumSize = new Size(0, 28),
                    Text = "OK",
                    Size = new Size(96, 30),
                    Location = new Point(dlg.ClientSize.Width - 96 - 18, dlg.ClientSize.Height - 30 - 14),
                    Anchor = AnchorStyles.Right | AnchorStyles.Bottom,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = BrandBlue,
                    ForeColor = PaletteTheme.OnPrimary,
                    Font = PaletteTheme.SectionHeader,
                };
                okBtn.FlatAppearance.BorderSize = 0;
                okBtn.Click += (s, e) => dlg.Close();
                dlg.AcceptButton = okBtn;
                dlg.Controls.Add(okBtn);

                // Grows the dialog only when the OK button's bottom plus a 14-pixel margin would
                // fall below the client area.
                int neededHeight = okBtn.Bottom + 14;
                if (neededHeight > dlg.ClientSize.Height)
                {
                    dlg.ClientSize = new Size(dlg.ClientSize.Width, neededHeight);
                }
            }, () =>
            {
                // Mark homeruns as routed, then refresh this step's state.
                _hasHomeruns = true;
                // Activate takes the demo branch and shows the canned "routed" text. The
                // controller is then told to re-read CanAdvance, which is now true.
                try { Activate(); }
                catch { } // the next Activate() refreshes it anyway
                PaletteController.Instance?.NotifyStepStateChanged();
            });
        }

        /// <summary>
        /// Disables all action buttons at the start of a command to prevent a
        /// second SendCommand while the first is still running.
        /// </summary>
        private void LockActionButtons()
        {
            // Sets the in-flight flag first, so a click that arrives while the buttons are being
            // disabled is still rejected.
            _commandInFlight = true;
            if (_btnRoute != null)        _btnRoute.Enabled = false;
            if (_btnAdjust != null)       _btnAdjust.Enabled = false;
            if (_btnOptions != null)      _btnOptions.Enabled = false;
            if (_btnRoutingConfig != null) _btnRoutingConfig.Enabled = false;
            if (_statusLabel != null)
            {
                _statusLabel.Text = "Routing homeruns… check the AutoCAD command line for progress.";
                _statusLabel.ForeColor = PaletteTheme.Primary;
            }
        }

        /// <summary>
        /// Re-enables buttons when the command finishes (success, cancel, or fail).
        /// </summary>
        private void UnlockActionButtons()
        {
            // Leaves the status text unchanged; the Activate call that follows on Idle rewrites
            // it.
            _commandInFlight = false;
            if (_btnRoute != null)        _btnRoute.Enabled = true;
            if (_btnAdjust != null)       _btnAdjust.Enabled = true;
            if (_btnOptions != null)      _btnOptions.Enabled = true;
            if (_btnRoutingConfig != null) _btnRoutingConfig.Enabled = true;
        }

        /// <summary>
        /// Subscribes to CommandEnded / CommandCancelled / CommandFailed so the panel
        /// resets the <see cref="_commandInFlight"/> flag and re-enables buttons once
        /// the AutoCAD command finishes. On the next Idle it also calls Activate() to
        /// recheck whether homeruns now exist and whether Next should be enabled.
        /// </summary>
        private void SubscribeCommandRefresh(string expectedCommand)
        {
            // Each call adds its own set of handlers, built from local functions that capture doc
            // and expectedCommand. Callers guard with _commandInFlight, so only one set is
            // attached at a time.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // No document means no command-finished event will ever arrive, so the buttons are
            // unlocked at once.
            if (doc == null)
            {
                UnlockActionButtons();
                return;
            }

            void OnCommandDone(object s, Autodesk.AutoCAD.ApplicationServices.CommandEventArgs ea)
            {
                // Only the expected command counts; for example, a finished HOMERUNS matches
                // "Homeruns" because case is ignored.
                if (!string.Equals(ea.GlobalCommandName, expectedCommand, StringComparison.OrdinalIgnoreCase))
                    return; // some other command finishing — ignore
                // All three events share this handler, so removing it first makes sure it acts
                // only once per command.
                Unsubscribe();

                // Defer the panel refresh to Idle so the drawing has fully
                // committed its entities before we scan the model space.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdleRefresh;
            }

            // Removes itself before doing anything else, so the refresh runs on the first Idle
            // only.
            void OnIdleRefresh(object s, EventArgs ea)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdleRefresh;
                try
                {
                    UnlockActionButtons();
                }
                catch { /* non-fatal — panel re-display refreshes the done state */ }

                // Activate() scans the drawing for the homerun layers and updates
                // _hasHomeruns + _statusLabel. This is what makes CanAdvance true
                // so the palette's Next button becomes enabled.
                try { Activate(); }
                catch { /* non-fatal */ }

                PaletteController.Instance?.NotifyStepStateChanged();
            }

            // The later removal works because delegates made from the same local function and
            // closure compare equal.
            doc.CommandEnded  += OnCommandDone;
            doc.CommandCancelled += OnCommandDone;
            doc.CommandFailed += OnCommandDone;

            void Unsubscribe()
            {
                doc.CommandEnded  -= OnCommandDone;
                doc.CommandCancelled -= OnCommandDone;
                doc.CommandFailed -= OnCommandDone;
            }
        }

        /// <summary>
        /// Focuses the AutoCAD main window so the command line receives the input. Two escape
        /// characters cancel any command in progress, and the trailing newline submits the name.
        /// The flags ask AutoCAD to activate the document, skip wrap-up of an inactive document,
        /// and not echo the command. With no document, nothing is sent.
        /// </summary>
        private void SendCommand(string commandName)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Focus();
            doc.SendStringToExecute(new string('\x1b', 2) + commandName + "\n", true, false, false);
        }
    }
}
