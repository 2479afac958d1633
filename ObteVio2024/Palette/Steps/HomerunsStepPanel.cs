/*
 * Drives step 6 of the palette: it builds a scrolling WinForms panel for picking the homerun
 * routing mode and starting routing, and decides whether the step is complete by looking for
 * model-space entities on the configured homerun layers. The Route and Adjust buttons lock the
 * action buttons, hook the active document's command end, cancel and failure events for the named
 * command, and then queue that command in AutoCAD. When the command stops, the next Idle pass
 * unlocks the buttons, reruns Activate and tells the palette controller the step state changed.
 * Activate writes _hasHomeruns, which CanAdvance reports, and _commandInFlight stops a second
 * command from being sent while one is pending. In demo mode no drawing is read; Route shows a
 * modal table of canned results instead, and closing it marks the step done.
 */
using System;
using Exception = System.Exception;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using acApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio.Palette.Steps
{
    using UI = ObteVio.Palette;
    /// <summary>
    /// Step 6 — Homeruns.
    ///
    /// Layout:
    ///   ROUTING MODE
    ///   ( ) Direct routing  ← bold (SectionHeader)
    ///       Each string runs straight to its inverter.
    ///   (×) Hub routing     ← bold (SectionHeader), disabled
    ///       Strings meet at a hub per inverter.
    ///       Hub routing is not available: every DC homerun is drawn as a straight line
    ///       from the string to its inverter.
    ///   [Route Homeruns]
    ///   [Adjust Homeruns] [Homerun Options] [Routing Config]
    /// </summary>
    public class HomerunsStepPanel : UserControl, ObteVio.Palette.IStepPanel
    {
        /// <summary>
        /// StepName also prefixes the error message that HasDrawingPrerequisites writes to the
        /// command line.
        /// </summary>
        public string StepName => "Homeruns";
        public string StepNumber => "6";
        public UserControl Control => this;
        /// <summary>
        /// Status is only stored here; nothing in this panel reads or writes it.
        /// </summary>
        public StepStatus Status { get; set; }

        /// <summary>
        /// These theme colours are copied once when the type initialises, so a later change to the
        /// PaletteTheme values does not reach these fields.
        /// </summary>
        private static readonly Color BrandBlue = PaletteTheme.Primary;
        private static readonly Color TextPrimary = PaletteTheme.TextPrimary;
        private static readonly Color TextSecondary = PaletteTheme.TextSecondary;
        private static readonly Color CardBorder = PaletteTheme.Border;

        // Stable control names for the routing-mode controls.
        internal const string DirectRadioName = "_rbDirect";
        internal const string HubRadioName = "_rbHub";
        internal const string HubNoteLabelName = "_lblHubNote";
        /// <summary>
        /// One string serves as both the hub radio's help text and the note label under it, so the
        /// two always show the same wording.
        /// </summary>
        internal const string HubUnavailableNote =
            "Hub routing is not available: every DC homerun is drawn as a " +
            "straight line from the string to its inverter.";

        /// <summary>
        /// Set by Activate from the drawing, or in demo mode when the sample dialog closes;
        /// CanAdvance returns it directly, so Next only changes state when one of those runs.
        /// </summary>
        private bool _hasHomeruns;

        // Controls we disable during an in-flight command so the user can't
        // spam AutoCAD with overlapping invocations.
        private bool _commandInFlight;
        /// <summary>
        /// Kept as fields so LockActionButtons and UnlockActionButtons can toggle them and Activate
        /// can rewrite the status text; BuildLayout, run by the constructor, assigns all of them.
        /// </summary>
        private RadioButton _rbHub;
        private RadioButton _rbDirect;
        private Button _btnRoute;
        private Button _btnAdjust;
        private Button _btnOptions;
        private Button _btnRoutingConfig;
        private Label _statusLabel;

        public bool CanAdvance => _hasHomeruns;

        /// <summary>
        /// Returns true only when a model-space entity sits on the homerun layer or the DC homerun
        /// layer named in DrawingProperties. For example, with HomeRunLayer set and no
        /// DcHomerunLayer, a drawing whose layer table lacks that layer returns false without
        /// scanning a single entity. The document is locked for the read, and any exception is
        /// written to the command line and reported as false.
        /// </summary>
        public bool HasDrawingPrerequisites()
        {
            try
            {
                Document doc = acApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return false;

                using (var docLock = doc.LockDocument())
                {
                    Database db = doc.Database;
                    var props = new DrawingProperties();

                    string hrLayer = props.Default.HomeRunLayer;
                    string dcHrLayer = props.Default.HomerunRouting?.DcHomerunLayer;

                    // With neither layer configured there is nothing to look for, so the check
                    // stops before a transaction is opened.
                    if (string.IsNullOrEmpty(hrLayer) && string.IsNullOrEmpty(dcHrLayer))
                        return false;

                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);

                        bool hasHomerunEnt = !string.IsNullOrEmpty(hrLayer) && lt.Has(hrLayer);
                        bool hasDcHrEnt = !string.IsNullOrEmpty(dcHrLayer) && lt.Has(dcHrLayer);

                        // A layer missing from the layer table cannot carry entities, so the
                        // model-space scan is skipped when neither layer exists.
                        if (!hasHomerunEnt && !hasDcHrEnt)
                        {
                            tr.Commit();
                            return false;
                        }

                        BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                            SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);

                        // The scan stops at the first match; the case-insensitive compare follows
                        // AutoCAD, which treats layer names without regard to case.
                        foreach (ObjectId id in ms)
                        {
                            Entity ent = (Entity)tr.GetObject(id, OpenMode.ForRead);
                            if (string.Equals(ent.Layer, hrLayer, StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(ent.Layer, dcHrLayer, StringComparison.OrdinalIgnoreCase))
                            {
                                tr.Commit();
                                return true;
                            }
                        }

                        tr.Commit();
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                acApp.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                    $"\n[Palette/{StepName}] prerequisite check failed: {ex.GetType().Name}: {ex.Message}\n");
                return false;
            }
        }

        /// <summary>
        /// The layout is built before PaletteTheme.Apply runs, so every child control already
        /// exists when the theme call is made.
        /// </summary>
        public HomerunsStepPanel()
        {
            BackColor = PaletteTheme.Surface;
            Dock = DockStyle.Fill;
            BuildLayout();
            PaletteTheme.Apply(this);
        }

        /// <summary>
        /// Build the single FlowLayoutPanel and populate it TOP-DOWN:
        ///   descLabel
        ///   ROUTING MODE (SectionHeader bold)
        ///   o Direct routing (RadioButton, SectionHeader)
        ///   o Hub routing (RadioButton, SectionHeader) + note (small Helper)
        ///   [Route Homeruns] (blue button)
        /// </summary>
        private void BuildLayout()
        {
            // ── Scroll container ──
            var scrollPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true };

            // ── Flow panel — TopDown stacks vertically ──
            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowOnly,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(12, 8, 12, 8),
            };

            // ── Description ──
            var descLabel = new Label
            {
                Text = "Route DC homeruns from string endpoints to inverters. " +
                       "Each string routes directly to its inverter.",
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Margin = new Padding(0, 0, 0, 6),
            };
            flow.Controls.Add(descLabel);

            // ── ROUTING MODE ──
            var modeTitle = new Label
            {
                Text = "ROUTING MODE",
                Font = PaletteTheme.SectionHeader,
                ForeColor = TextPrimary,
                AutoSize = true,
                Margin = new Padding(0, 4, 0, 2),
            };
            flow.Controls.Add(modeTitle);

            // ── Direct routing (Select) ──
            _rbDirect = new RadioButton
            {
                Name = DirectRadioName,
                Text = "Direct routing",
                AutoSize = true,
                Font = PaletteTheme.Helper,
                Checked = true,
                Margin = new Padding(0, 0, 0, 2),
            };
            UI.PaletteHelpText.Set(_rbDirect, "Route each string independently to the assigned inverter.");
            // SectionHeader (bold); radio circle is the indicator.
            _rbDirect.Font = PaletteTheme.SectionHeader;
            // Bordered segmented switch holding the routing choices.
            var directPanel = PaletteTheme.ModeSwitch();
            // Both radios are placed in the same ModeSwitch container, which in WinForms makes
            // them one mutually exclusive group. The two explanation lines and the hub note go
            // into the flow after that container, so all of them appear below the switch rather
            // than next to their own radio.
            flow.Controls.Add(directPanel);
            directPanel.Controls.Add(_rbDirect);
            flow.Controls.Add(PaletteTheme.ChoiceExplanation("Each string runs straight to its inverter."));

            // ── Hub routing — disabled. ──
            _rbHub = new RadioButton
            {
                Name = HubRadioName,
                Text = "Hub routing",
                AutoSize = true,
                Font = PaletteTheme.Helper,
                Enabled = false,
                Checked = false,
                Margin = new Padding(0, 0, 0, 0),
            };
            // The hub radio is created disabled and unchecked, so direct routing is the only
            // selectable mode and BtnRoute_Click passes false as the hub mode.
            UI.PaletteHelpText.Set(_rbHub, HubUnavailableNote);
            _rbHub.Font = PaletteTheme.SectionHeader;
            // Second bordered choice — joins the same segmented switch.
            directPanel.Controls.Add(_rbHub);
            flow.Controls.Add(PaletteTheme.ChoiceExplanation("Strings meet at a hub per inverter."));

            // ── Hub note (Small helper, muted grey, indented) ──
            var hubNote = new Label
            {
                Name = HubNoteLabelName,
                Text = HubUnavailableNote,
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Margin = new Padding(10, 0, 0, 8),
            };
            flow.Controls.Add(hubNote);

            // ── Route Homeruns (primary blue button) ──
            _btnRoute = new Button
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowOnly,
                Padding = new Padding(10, 4, 10, 4),
                MinimumSize = new Size(0, 28),
                Text = "Route Homeruns",
                Size = new Size(160, 32),
                FlatStyle = FlatStyle.Flat,
                Font = PaletteTheme.SectionHeader, // #L2P-DENSITY,
                ForeColor = PaletteTheme.OnPrimary,
                BackColor = BrandBlue,
                Margin = new Padding(0, 4, 0, 4),
            };
            _btnRoute.FlatAppearance.BorderSize = 0;
            // The primary action goes through BtnRoute_Click, which adds the demo-mode and
            // string-count checks that the other buttons do not have.
            _btnRoute.Click += BtnRoute_Click;
            UI.PaletteHelpText.Set(_btnRoute, "Route DC homeruns from string endpoints to assigned inverters.");
            flow.Controls.Add(_btnRoute);

            // ── Adjust row: Adjust Homeruns + Homerun Options + Routing Config ──
            var adjustRow = new TableLayoutPanel
            {
                ColumnCount = 1,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowOnly,
                Margin = new Padding(0, 2, 0, 8),
            };
            // With one 100% column and no fixed row count, the table adds a row for each control,
            // so the three buttons stack vertically and each fills the full width.
            adjustRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            _btnAdjust = new Button
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowOnly,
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
            _btnAdjust.Dock = DockStyle.Fill; // #L2P-DENSITY,
            // Adjust follows the same lock, subscribe, send order as Route; locking comes first
            // because SubscribeCommandRefresh unlocks at once when no document is open.
            _btnAdjust.Click += (s, e) =>
            {
                if (_commandInFlight) return;
                LockActionButtons();
                SubscribeCommandRefresh("HomerunAdjust");
                SendCommand("HomerunAdjust");
            };
            UI.PaletteHelpText.Set(_btnAdjust, "Adjust existing homerun routes in the drawing.");
            adjustRow.Controls.Add(_btnAdjust);

            _btnOptions = new Button
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowOnly,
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
            _btnOptions.Dock = DockStyle.Fill; // #L2P-DENSITY,
            // Options and Routing Config are refused while a command is pending, but they neither
            // lock the buttons nor wait for completion, so _commandInFlight and the status text
            // stay unchanged.
            _btnOptions.Click += (s, e) =>
            {
                if (_commandInFlight) return;
                SendCommand("HomerunOptions");
            };
            UI.PaletteHelpText.Set(_btnOptions, "Open homerun routing options.");
            adjustRow.Controls.Add(_btnOptions);

            _btnRoutingConfig = new Button
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowOnly,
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
            _btnRoutingConfig.Dock = DockStyle.Fill; // #L2P-DENSITY,
            _btnRoutingConfig.Click += (s, e) =>
            {
                if (_commandInFlight) return;
                SendCommand("HomerunRoutingConfig");
            };
            UI.PaletteHelpText.Set(_btnRoutingConfig, "Open detailed homerun routing configuration.");
            adjustRow.Controls.Add(_btnRoutingConfig);

            flow.Controls.Add(adjustRow);

            _statusLabel = new Label
            {
                Text = "No homeruns routed yet.",
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 0),
            };
            flow.Controls.Add(_statusLabel);

            // Keep every wrapped label / responsive row constrained to the usable panel width.
            int previousWidth = -1;
            // Each width change re-caps the description label and the button table at the client
            // width minus the flow padding; for example, 300 px wide with 12 px on each side gives
            // 276. previousWidth, captured by the lambda, skips repeats of the same width, and
            // Math.Max keeps the cap at 1 px or more when the panel collapses. The hub note keeps
            // its fixed 400 px cap.
            flow.SizeChanged += (s, e) =>
            {
                int contentWidth = Math.Max(1, flow.ClientSize.Width - flow.Padding.Horizontal);
                if (contentWidth == previousWidth) return;
                previousWidth = contentWidth;
                descLabel.MaximumSize = new Size(contentWidth, 0);
                adjustRow.MaximumSize = new Size(contentWidth, 0);
                adjustRow.Width = contentWidth;
            };

            // The flow is docked to the top inside an auto-scrolling panel, so content taller than
            // the palette scrolls instead of being cut off.
            scrollPanel.Controls.Add(flow);
            Controls.Add(scrollPanel);
        }

        /// <summary>
        /// Recomputes _hasHomeruns from the drawing and rewrites the status text; it runs again
        /// after each tracked command and after the demo dialog closes. In demo mode it only
        /// renders the status from _hasHomeruns and the canned result and never touches the
        /// drawing.
        /// </summary>
        public void Activate()
        {
            if (PaletteController.Instance?.State?.DemoMode == true)
            {
                if (_statusLabel != null)
                {
                    if (_hasHomeruns)
                    {
                        // For example, a canned result with HomerunCount 12 and ConductorSize "10
                        // AWG" shows "✓  12 homeruns routed (10 AWG). Click Next to continue."
                        var r = ObteVio.Palette.DemoModeController.Instance.GetCannedHomerunResult();
                        _statusLabel.Text =
                            $"✓  {r.HomerunCount} homeruns routed " +
                            $"({r.ConductorSize}). Click Next to continue.";
                        _statusLabel.ForeColor = PaletteTheme.Primary;
                    }
                    else
                    {
                        _statusLabel.Text = "No homeruns routed yet. Click Route Homeruns.";
                        _statusLabel.ForeColor = TextSecondary;
                    }
                }
                return;
            }

            try
            {
                Document doc = acApp.DocumentManager.MdiActiveDocument;
                // With no active document, _hasHomeruns keeps its previous value and the status
                // text stays as it was.
                if (doc == null) return;

                using (var docLock = doc.LockDocument())
                {
                    Database db = doc.Database;
                    var props = new DrawingProperties();

                    string hrLayer = props.Default.HomeRunLayer;
                    string dcHrLayer = props.Default.HomerunRouting?.DcHomerunLayer;

                    // The flag is reset before the scan, so a drawing whose homerun entities were
                    // erased goes back to not done. The layer logic matches
                    // HasDrawingPrerequisites, but here the result is stored instead of returned.
                    _hasHomeruns = false;
                    if (!string.IsNullOrEmpty(hrLayer) || !string.IsNullOrEmpty(dcHrLayer))
                    {
                        using (Transaction tr = db.TransactionManager.StartTransaction())
                        {
                            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                            bool hasHomerunEnt = !string.IsNullOrEmpty(hrLayer) && lt.Has(hrLayer);
                            bool hasDcHrEnt = !string.IsNullOrEmpty(dcHrLayer) && lt.Has(dcHrLayer);

                            if (hasHomerunEnt || hasDcHrEnt)
                            {
                                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                                foreach (ObjectId id in ms)
                                {
                                    Entity ent = (Entity)tr.GetObject(id, OpenMode.ForRead);
                                    if (string.Equals(ent.Layer, hrLayer, StringComparison.OrdinalIgnoreCase) ||
                                        string.Equals(ent.Layer, dcHrLayer, StringComparison.OrdinalIgnoreCase))
                                    {
                                        _hasHomeruns = true;
                                        break;
                                    }
                                }
                            }
                            tr.Commit();
                        }
                    }
                }

                // Only the text is set here, so the status colour stays whatever it was last set
                // to.
                _statusLabel.Text = _hasHomeruns
                    ? "Homeruns routed. Adjust if needed."
                    : "No homeruns routed yet.";
            }
            catch
            {
                // Any failure, whether while locking or while reading the drawing, leaves the step
                // not done, and the status text is not updated.
                _hasHomeruns = false;
            }
        }

        /// <summary>
        /// Nothing is released on leaving the step, so a pending command refresh still fires after
        /// the panel is left.
        /// </summary>
        public void Deactivate() { }

        private void BtnRoute_Click(object sender, EventArgs e)
        {
            // A click while a tracked command is pending is ignored.
            if (_commandInFlight) return;

            // Demo mode never sends a command or locks the buttons; the sample dialog stands in
            // for routing.
            if (PaletteController.Instance?.State?.DemoMode == true)
            {
                ShowDemoHomerunTable();
                return;
            }

            // Check the string layer up front and give the user a clear
            // in-palette message when nothing has been solved yet.
            try
            {
                Document doc = acApp.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    bool hasStrings = false;
                    using (var docLock = doc.LockDocument())
                    {
                        // Counting runs under a document lock. Only a zero count stops the
                        // command, and the message then points the user back to the solve step.
                        hasStrings = PaletteDrawingCounts.CountStringPolylines(doc.Database) > 0;
                    }
                    if (!hasStrings)
                    {
                        if (_statusLabel != null)
                        {
                            _statusLabel.Text =
                                "⚠  No strings found in drawing. Go back to " +
                                "Step 3 and run Solve first.";
                            _statusLabel.ForeColor = PaletteTheme.Warning;
                        }
                        return;
                    }
                }
            }
            catch { /* if the check throws, let the command surface its own error */ }

            // SendStringToExecute carries only text, so the hub choice travels through this
            // static, which is set before the command is queued.
            OptiHomerunCmd.PendingHubMode = _rbHub.Checked;
            LockActionButtons();
            SubscribeCommandRefresh("Homeruns");
            SendCommand("Homeruns");
        }

        /// <summary>
        /// Shows the canned routing in a modal built from top to bottom, with a running y position
        /// that each control advances. When there is no canned result it returns without a dialog
        /// and without marking the step done.
        /// </summary>
        private void ShowDemoHomerunTable()
        {
            var canned = ObteVio.Palette.DemoModeController.Instance.GetCannedHomerunResult();
            if (canned == null) return;

            NoFocusDemoModal.Show("Sample Homerun Routing", new Size(620, 600), dlg =>
            {
                int y = 14;

                // Adds a wrapped label at the current y and advances it.
                void AddLine(string text, Font font, Color color)
                {
                    var lbl = new Label
                    {
                        Text = text, Font = font, ForeColor = color, AutoSize = false,
                        Location = new Point(18, y),
                        Size = new Size(584, 0),
                    };
                    // Label height comes from measuring the wrapped text at 584 px width, plus 2
                    // px; for example, a 15 px measurement gives a 17 px label, and y then
                    // advances by 21.
                    var measured = TextRenderer.MeasureText(text, font, new Size(584, 0),
                        TextFormatFlags.WordBreak);
                    lbl.Size = new Size(584, measured.Height + 2);
                    dlg.Controls.Add(lbl);
                    y += lbl.Height + 4;
                }

                AddLine("Sample Homerun Routing", PaletteTheme.StepTitle, TextPrimary);
                y += 4;
                AddLine($"Conductor: {canned.ConductorSize}    Total runs: {canned.HomerunCount}",
                    PaletteTheme.Badge,
                    TextPrimary);
                y += 4;

                var list = new ListView
                {
                    Location = new Point(18, y),
                    Size = new Size(584, 320),
                    View = View.Details,
                    FullRowSelect = true,
                    GridLines = true,
                    HeaderStyle = ColumnHeaderStyle.Nonclickable,
                    Font = PaletteTheme.Helper,
                };
                list.Columns.Add("Tag", 70);
                list.Columns.Add("Length (ft)", 80);
                list.Columns.Add("Strings", 60);
                list.Columns.Add("Continuous (A)", 110);
                list.Columns.Add("Ampacity (A)", 90);
                list.Columns.Add("Vd (%)", 60);
                list.Columns.Add("Status", 100);
                // Each canned homerun becomes one row; length and ampacity are shown with no
                // decimals, and current and voltage drop with two.
                foreach (var hr in canned.Homeruns)
                {
                    var item = new ListViewItem(hr.Tag);
                    item.SubItems.Add(hr.TrunkLengthFt.ToString("F0"));
                    item.SubItems.Add(hr.Strings.ToString());
                    item.SubItems.Add(hr.ContinuousAmps.ToString("F2"));
                    item.SubItems.Add(hr.Ampacity.ToString("F0"));
                    item.SubItems.Add(hr.VoltageDropPct.ToString("F2"));
                    item.SubItems.Add(hr.Status);
                    // Status text is coloured by prefix: OK in primary, TIGHT as warning and OVER
                    // as danger. Any other status keeps the list's default colour.
                    if (hr.Status.StartsWith("OK"))
                        item.ForeColor = PaletteTheme.Primary;
                    else if (hr.Status.StartsWith("TIGHT"))
                        item.ForeColor = PaletteTheme.Warning;
                    else if (hr.Status.StartsWith("OVER"))
                        item.ForeColor = PaletteTheme.Danger;
                    list.Items.Add(item);
                }
                dlg.Controls.Add(list);
                y += list.Height + 8;

                AddLine(canned.NecAmpacityCitation,
                    PaletteTheme.Helper,
                    TextSecondary);
                AddLine(canned.NecVoltageDropCitation,
                    PaletteTheme.Helper,
                    TextSecondary);
                y += 4;

                var note = new Panel
                {
                    Location = new Point(18, y),
                    Size = new Size(584, 32),
                    BackColor = PaletteTheme.SurfaceSubtle,
                };
                var noteLabel = new Label
                {
                    Text = "Sample project - these numbers are fixed for the walkthrough. " +
                           "In a real project the routing runs the A* trunk router against " +
                           "your strings.",
                    Font = PaletteTheme.Helper,
                    ForeColor = TextSecondary,
                    Location = new Point(8, 4),
                    Size = new Size(568, 24),
                };
                note.Controls.Add(noteLabel);
                dlg.Controls.Add(note);
                y += note.Height + 8;

                // The OK button sits 18 px from the right and 14 px from the bottom of the client
                // area and is anchored there, so it follows that corner if the dialog is resized.
                var okBtn = new Button
                {
                    AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly, Padding = new Padding(10, 4, 10, 4), MinimumSize = new Size(0, 28),
                    Text = "OK",
                    Size = new Size(96, 30),
                    Location = new Point(dlg.ClientSize.Width - 96 - 18,
                                         dlg.ClientSize.Height - 30 - 14),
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
                // If the button's bottom plus a 14 px margin runs past the client area, the client
                // height is raised to fit it and the width is kept.
                int requiredY = okBtn.Bottom + 14;
                if (requiredY > dlg.ClientSize.Height)
                    dlg.ClientSize = new Size(dlg.ClientSize.Width, requiredY);
            }, onClosed: () =>
            {
                // Closing the sample counts as routing in demo mode. Activate then rebuilds the
                // status text from the canned result.
                _hasHomeruns = true;
                // Failures in Activate are swallowed so that the controller notification below
                // still runs.
                try { Activate(); } catch { }
                PaletteController.Instance?.NotifyStepStateChanged();
            });
        }

        /// <summary>Disable action buttons and show a "running…" status.</summary>
        private void LockActionButtons()
        {
            // The flag is set first, which makes every click handler return early even for a
            // button that is already disabled. The status text is then replaced with a progress
            // message in the primary colour.
            _commandInFlight = true;
            if (_btnRoute   != null) _btnRoute.Enabled   = false;
            if (_btnAdjust  != null) _btnAdjust.Enabled  = false;
            if (_btnOptions  != null) _btnOptions.Enabled  = false;
            if (_btnRoutingConfig  != null) _btnRoutingConfig.Enabled  = false;
            if (_statusLabel != null)
            {
                _statusLabel.Text = "Routing homeruns… check the AutoCAD command line for progress.";
                _statusLabel.ForeColor = PaletteTheme.Primary;
            }
        }

        /// <summary>
        /// Clears the flag and re-enables the four buttons but leaves the status text to Activate,
        /// which the idle refresh calls next.
        /// </summary>
        private void UnlockActionButtons()
        {
            _commandInFlight = false;
            if (_btnRoute   != null) _btnRoute.Enabled   = true;
            if (_btnAdjust  != null) _btnAdjust.Enabled  = true;
            if (_btnOptions  != null) _btnOptions.Enabled  = true;
            if (_btnRoutingConfig  != null) _btnRoutingConfig.Enabled  = true;
        }

        /// <summary>Listen for the named command's end/cancel once, then unlock + refresh.</summary>
        private void SubscribeCommandRefresh(string expectedCommand)
        {
            // The document is captured at call time; if none is open, the buttons are unlocked at
            // once, because no command event will arrive.
            Document doc = acApp.DocumentManager.MdiActiveDocument;
            if (doc == null) { UnlockActionButtons(); return; }

            void OnDone(object s, CommandEventArgs ea)
            {
                // Events for any other command are ignored; the global command name is compared
                // without regard to case.
                if (!string.Equals(ea.GlobalCommandName, expectedCommand, StringComparison.OrdinalIgnoreCase))
                    return;

                // All three handlers are removed on the first match, so each subscription handles
                // a single completion.
                Unsubscribe();

                // Run refresh whether the command completed or was cancelled, on the
                // next Idle pass rather than inside the command event.
                acApp.Idle += OnIdleRefresh;
            }

            // The handler detaches itself first so it runs only once. Unlock and Activate are each
            // guarded, so a failure in one still lets the next step and the controller
            // notification run.
            void OnIdleRefresh(object s, EventArgs ea)
            {
                acApp.Idle -= OnIdleRefresh;
                try { UnlockActionButtons(); } catch { }
                try { Activate(); } catch { }       // recompute _hasHomeruns
                PaletteController.Instance?.NotifyStepStateChanged();
            }

            void Unsubscribe()
            {
                doc.CommandEnded -= OnDone;
                doc.CommandCancelled -= OnDone;
                doc.CommandFailed -= OnDone;
            }

            // Hooking ended, cancelled and failed means the buttons are released after an Escape
            // or an error as well as after a normal finish.
            doc.CommandEnded += OnDone;
            doc.CommandCancelled += OnDone;
            doc.CommandFailed += OnDone;
        }

        /// <summary>Send a command to AutoCAD via SendStringToExecute.</summary>
        private void SendCommand(string commandName)
        {
            // Does nothing without an active document; a caller that locked the buttons has
            // already had them unlocked in that case by SubscribeCommandRefresh.
            Document doc = acApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            // Focus moves from the palette to the AutoCAD main window before the string is queued.
            // The string is sent with activation on, inactive-document wrap-up off and command
            // echo off.
            acApp.MainWindow.Focus();
            // Cancel any active command, then send the new command
            doc.SendStringToExecute("\x1B\x1B" + commandName + "\n", true, false, false);
        }
    }
}
