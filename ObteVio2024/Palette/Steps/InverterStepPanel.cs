/*
 * Drives the equipment step of a stepped palette: it reads placed inverters and L2 collectors from
 * the active AutoCAD drawing, shows their counts, string-assignment progress, per-inverter fill
 * and MPPT topology warnings, and launches drawing commands from its buttons. Activate is the
 * single refresh entry point; it recomputes the counts and then calls each Refresh method in turn,
 * each inside its own guard so one failure still leaves the rest of the panel updated. Buttons
 * send command strings to AutoCAD, and for commands that change equipment SubscribeCommandRefresh
 * watches the document's command events, Idle ticks and a timed poll so Activate runs again once
 * the command is over. _commandInFlight, set by LockActionButtons and cleared by
 * UnlockActionButtons, keeps a second tracked command from being launched before that refresh
 * completes. In demo mode nothing touches AutoCAD and canned results are shown instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using ObteVio.Properties;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio.Palette.Steps
{
    using Rectangle = System.Drawing.Rectangle;
    /// <summary>
    /// Panel state is split between instance counters refreshed by Activate and the static lists
    /// App.gInverterList and App.gL2CollectorList, which are read after
    /// App.gDocumentEventHandler.GetAllInverters has processed the active document.
    /// </summary>
    public class InverterStepPanel : UserControl, IStepPanel
    {
        /// <summary>
        /// Messages already written to the command line by ReportRefreshFailure; static, so it is
        /// shared by every panel instance and each distinct message text is printed once per
        /// process. It is only touched under a lock on the set itself.
        /// </summary>
        private static readonly HashSet<string> ReportedRefreshFailures = new HashSet<string>();
        /// <summary>
        /// Local aliases for theme colours; SuccessGreen and BrandBlue both map to
        /// PaletteTheme.Primary, so success and brand states render in the same colour.
        /// </summary>
        private static readonly Color BrandBlue = PaletteTheme.Primary;
        private static readonly Color TextPrimary = PaletteTheme.TextPrimary;
        private static readonly Color TextSecondary = PaletteTheme.TextSecondary;
        private static readonly Color CardBorder = PaletteTheme.Border;
        private static readonly Color SuccessGreen = PaletteTheme.Primary;
        private static readonly Color WarnAmber = PaletteTheme.Warning;
        private static readonly Color CardBg = PaletteTheme.SurfaceSubtle;
        private static readonly Color PillBg = PaletteTheme.Border;

        /// <summary>
        /// After a non-demo Activate this always equals _l1Count + _l2Count; in demo mode
        /// ShowDemoInverterTable's second callback sets it directly from the canned result.
        /// </summary>
        private int _inverterCount;
        private int _l1Count;
        private int _l2Count;
        /// <summary>
        /// Re-read from Settings.Default.UseL2Collectors on each non-demo Activate; it selects
        /// which count, labels, list columns and buttons every Refresh method uses.
        /// </summary>
        private bool _useL2;
        /// <summary>
        /// True from LockActionButtons until UnlockActionButtons; every button handler returns
        /// early while it is set, so only one tracked command runs at a time.
        /// </summary>
        private bool _commandInFlight;
        /// <summary>
        /// RefreshFallbackMs is the fallback delay handed to the one-shot dispatch after
        /// CommandEnded; RefreshPollMs is the period of the pumped poll that re-runs the Idle
        /// check.
        /// </summary>
        private const int RefreshFallbackMs = 750;
        private const int RefreshPollMs = 500;

        /// <summary>
        /// Config card labels are stacked at y 8, 28 and 48; RefreshConfigCard sets the card height
        /// from the lowest label that has text.
        /// </summary>
        private Panel _configCard;
        private Label _configInverterLabel;
        private Label _configCapacityLabel;
        private Label _blockStatusLabel;
        private Button _btnConfigureFromCard;

        /// <summary>
        /// Hidden until RefreshTopologyBanner finds a zero MPPT or strings-per-MPPT value in
        /// settings or in the drawing.
        /// </summary>
        private Panel _topologyBanner;
        private Label _topologyBannerLabel;
        private Button _btnTopologyConfigure;

        private PlacementGuideCard _placementGuide;
        private Button _btnAddAll;
        private Button _btnPlaceOne;
        private Button _btnAssign;
        private Button _btnBalance;

        /// <summary>
        /// Shown only in non-L2 mode, and only once equipment or strings exist; see
        /// RefreshModeVisibility.
        /// </summary>
        private Panel _progressCard;
        private Label _progressTitle;
        private ProgressBarPanel _progressBar;
        private Label _progressDetail;
        private FlowLayoutPanel _countPills;
        private Label _pillL1;
        private Label _pillUnassigned;

        /// <summary>
        /// The header and list are visible only when the current mode's count is above zero.
        /// </summary>
        private Label _equipmentSectionHeader;
        private ListView _equipmentList;

        private Label _statusLabel;
        private Label _readyLabel;

        /// <summary>
        /// StepName also prefixes the log line written when the prerequisite check fails.
        /// </summary>
        public string StepName => "Equipment";
        public string StepNumber => "4";
        public UserControl Control => this;
        public StepStatus Status { get; set; }
        /// <summary>
        /// In L2 mode only central inverters count, so 3 inverters and 0 L2 collectors keep Next
        /// disabled; otherwise any placed item from either list allows advancing.
        /// </summary>
        public bool CanAdvance => _useL2 ? _l2Count > 0 : _inverterCount > 0;

        /// <summary>
        /// Counts both global lists for the active document; no document, or any exception, means
        /// not ready, and the exception text is written to the command line.
        /// </summary>
        public bool HasDrawingPrerequisites()
        {
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return false;
                // The lists are refreshed for this document before counting; with a null handler
                // whatever the lists already hold is counted.
                App.gDocumentEventHandler?.GetAllInverters(doc);
                int count = (App.gInverterList?.Count ?? 0) + (App.gL2CollectorList?.Count ?? 0);
                return count > 0;
            }
            catch (Exception ex)
            {
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                    $"\n[Palette/{StepName}] prerequisite check failed: {ex.GetType().Name}: {ex.Message}\n");
                return false;
            }
        }

        /// <summary>
        /// All controls are built once here; nothing is read from the drawing until Activate runs.
        /// </summary>
        public InverterStepPanel()
        {
            BackColor = PaletteTheme.Surface;
            Dock = DockStyle.Fill;
            BuildLayout();
            // Applied after BuildLayout so the theme reaches the finished control tree.
            PaletteTheme.Apply(this);
        }

        /// <summary>
        /// Assigned as the Control.Name of the two placement-tool buttons so they can be located by
        /// name.
        /// </summary>
        internal const string MoveInvButtonName = "_btnMoveInv";
        internal const string PositionInvButtonName = "_btnPositionInv";

        /// <summary>
        /// Every control is created once and added to a top-down FlowLayoutPanel, so the order of
        /// the flow.Controls.Add calls is the on-screen order; the Refresh methods later only
        /// toggle visibility, text and style.
        /// </summary>
        private void BuildLayout()
        {
            // The auto-sizing flow panel sits inside an auto-scrolling panel, so the step scrolls
            // when its content is taller than the palette.
            var scroller = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(12, 8, 12, 8)
            };

            // Banner: surfaces MPPT / strings-per-MPPT topology state.
            _topologyBanner = new Panel
            {
                Size = new Size(440, 64),
                BackColor = PaletteTheme.SurfaceSubtle,
                Margin = new Padding(0, 0, 0, 6),
                Padding = new Padding(8, 6, 8, 6),
                BorderStyle = BorderStyle.FixedSingle,
                Visible = false
            };
            // MaximumSize caps the width at 420 so the warning wraps inside the 440-pixel banner;
            // the SizeChanged handler later sets it to the usable width minus 20.
            _topologyBannerLabel = new Label
            {
                Text = string.Empty,
                Font = PaletteTheme.SectionHeader,
                ForeColor = WarnAmber,
                BackColor = PaletteTheme.SurfaceSubtle,
                Location = new Point(8, 6),
                AutoSize = true,
                MaximumSize = new Size(420, 0)
            };
            _topologyBanner.Controls.Add(_topologyBannerLabel);
            // Placed at y 32, below the first line of the label; RefreshTopologyBanner grows the
            // banner so the button's bottom edge fits inside it.
            _btnTopologyConfigure = new Button
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4),
                MinimumSize = new Size(0, 28),
                Text = "Open Hardware Setup",
                Size = new Size(160, 26),
                FlatStyle = FlatStyle.Flat,
                Font = PaletteTheme.SectionHeader,
                ForeColor = PaletteTheme.OnPrimary,
                BackColor = WarnAmber,
                Location = new Point(8, 32)
            };
            _btnTopologyConfigure.FlatAppearance.BorderSize = 0;
            // Both configure buttons, here and on the config card, send the same BranchOptions
            // command; neither locks the buttons nor subscribes for a refresh.
            _btnTopologyConfigure.Click += (s, e) => SendCommand("BranchOptions");
            _topologyBanner.Controls.Add(_btnTopologyConfigure);
            flow.Controls.Add(_topologyBanner);

            var descLabel = new Label
            {
                Text = "Place equipment, assign strings to MPPTs, then balance for even distribution.",
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Margin = new Padding(0, 0, 0, 6)
            };
            flow.Controls.Add(descLabel);

            // Evaluated once at construction: the gate label added below is never revisited by
            // Activate, so it reflects the inverter types present when the panel was built.
            bool  _isSolarEdgeMode = IsCurrentDesignSolarEdge();
            Label _seGateLabel = null;
            if (_isSolarEdgeMode)
            {
                _seGateLabel = new Label
                {
                    Text      = "SolarEdge mode detected. The central-inverter workflow " +
                                "(combiners, MPPT balance) does not apply to SolarEdge " +
                                "optimized systems - use the StringSizer / Optimizer flow " +
                                "instead.\r\nRef: SolarEdge Fixed First-String Voltage (FFSV) App Note.",
                    Font      = PaletteTheme.SectionHeader,
                    ForeColor = WarnAmber,
                    BackColor = PaletteTheme.SurfaceSubtle,
                    AutoSize  = true,
                    MaximumSize = new Size(400, 0),
                    Padding   = new Padding(8, 6, 8, 6),
                    Margin    = new Padding(0, 0, 0, 8),
                    BorderStyle = BorderStyle.FixedSingle
                };
                flow.Controls.Add(_seGateLabel);
            }

            // The 68-pixel height is only the starting size; RefreshConfigCard recomputes it after
            // the labels are filled.
            _configCard = new Panel
            {
                Size = new Size(440, 68),
                BackColor = CardBg,
                Margin = new Padding(0, 2, 0, 6)
            };
            // The card has no BorderStyle of its own; PaintCardBorder draws a one-pixel outline in
            // CardBorder.
            _configCard.Paint += PaintCardBorder;
            _configInverterLabel = new Label
            {
                Font = PaletteTheme.SectionHeader,
                ForeColor = TextPrimary,
                Location = new Point(10, 8),
                AutoSize = true
            };
            _configCard.Controls.Add(_configInverterLabel);
            _configCapacityLabel = new Label
            {
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                Location = new Point(10, 28),
                AutoSize = true
            };
            _configCard.Controls.Add(_configCapacityLabel);
            _blockStatusLabel = new Label
            {
                Font = PaletteTheme.Helper,
                ForeColor = SuccessGreen,
                Location = new Point(10, 48),
                AutoSize = true,
                Text = ""
            };
            _configCard.Controls.Add(_blockStatusLabel);
            // The initial X of 346 equals 440 - 86 - 8, the same right-aligned position the
            // SizeChanged handler computes for a 440-pixel usable width and an 86-pixel button.
            _btnConfigureFromCard = new Button
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4),
                MinimumSize = new Size(0, 28),
                Text = "Configure",
                Size = new Size(86, 22),
                FlatStyle = FlatStyle.Flat,
                Font = PaletteTheme.SectionHeader,
                ForeColor = PaletteTheme.OnPrimary,
                BackColor = WarnAmber,
                Location = new Point(346, 26),
                Visible = false
            };
            _btnConfigureFromCard.FlatAppearance.BorderSize = 0;
            _btnConfigureFromCard.Click += (s, e) => SendCommand("BranchOptions");
            _configCard.Controls.Add(_btnConfigureFromCard);
            flow.Controls.Add(_configCard);

            // The placement guide shows target versus placed counts; RefreshPlacementGuide fills
            // it on each Activate.
            _placementGuide = new PlacementGuideCard
            {
                Margin = new Padding(0, 0, 0, 6)
            };
            flow.Controls.Add(_placementGuide);

            // Hidden in L2 mode by RefreshModeVisibility; in demo mode its click shows the sample
            // table instead of sending a command.
            _btnAddAll = new Button
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4),
                MinimumSize = new Size(0, 28),
                Text = "Place All Equipment",
                Size = new Size(170, 32),
                FlatStyle = FlatStyle.Flat,
                Font = PaletteTheme.SectionHeader,
                ForeColor = PaletteTheme.OnPrimary,
                BackColor = BrandBlue,
                Margin = new Padding(0, 4, 0, 2)
            };
            _btnAddAll.FlatAppearance.BorderSize = 0;
            _btnAddAll.Click += BtnAddAll_Click;
            PaletteHelpText.Set(_btnAddAll, "Automatically place all rooftop equipment based on the current stringing solution.");
            flow.Controls.Add(_btnAddAll);

            // RefreshModeVisibility rewrites this button's text, style, size and font per mode, so
            // the values here are only its non-L2 starting look.
            _btnPlaceOne = new Button
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4),
                MinimumSize = new Size(0, 28),
                Text = "Place Inverter",
                Size = new Size(160, 28),
                FlatStyle = FlatStyle.Flat,
                Font = PaletteTheme.Helper,
                ForeColor = BrandBlue,
                Margin = new Padding(0, 2, 0, 4)
            };
            _btnPlaceOne.FlatAppearance.BorderColor = BrandBlue;
            _btnPlaceOne.Click += BtnPlaceOne_Click;
            PaletteHelpText.Set(_btnPlaceOne, "Place one inverter in the drawing and assign its placement point.");
            flow.Controls.Add(_btnPlaceOne);

            // Only shown in L2 mode once the projected inverter target has been met.
            _readyLabel = new Label
            {
                Text = "✓ Ready for combiner placement - click Next.",
                Font = PaletteTheme.SectionHeader,
                ForeColor = SuccessGreen,
                AutoSize = true,
                Margin = new Padding(0, 4, 0, 4),
                Visible = false
            };
            flow.Controls.Add(_readyLabel);

            // Card height is recomputed from the count pills' bottom edge whenever it is shown.
            _progressCard = new Panel
            {
                Size = new Size(440, 82),
                BackColor = CardBg,
                Margin = new Padding(0, 0, 0, 6),
                Visible = false
            };
            _progressCard.Paint += PaintCardBorder;
            _progressTitle = new Label
            {
                Text = "STRING ASSIGNMENT",
                Font = PaletteTheme.SectionHeader,
                ForeColor = TextSecondary,
                Location = new Point(10, 6),
                AutoSize = true
            };
            _progressCard.Controls.Add(_progressTitle);
            // ParentBgColor is given the card colour so the bar's unfilled area blends with the
            // card.
            _progressBar = new ProgressBarPanel
            {
                Location = new Point(10, 24),
                Size = new Size(420, 14),
                ParentBgColor = CardBg
            };
            _progressCard.Controls.Add(_progressBar);
            _progressDetail = new Label
            {
                Font = PaletteTheme.Helper,
                ForeColor = TextPrimary,
                Location = new Point(10, 42),
                AutoSize = true
            };
            _progressCard.Controls.Add(_progressDetail);
            // Two pills, inverter count and unassigned strings, rewritten by
            // RefreshModeVisibility.
            _countPills = new FlowLayoutPanel
            {
                Location = new Point(8, 60),
                Size = new Size(420, 20),
                FlowDirection = FlowDirection.LeftToRight,
                BackColor = CardBg
            };
            _pillL1 = MakePill("Inverters: 0");
            _countPills.Controls.Add(_pillL1);
            _pillUnassigned = MakePill("Unassigned: 0");
            _countPills.Controls.Add(_pillUnassigned);
            _progressCard.Controls.Add(_countPills);
            flow.Controls.Add(_progressCard);

            _btnAssign = new Button
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4),
                MinimumSize = new Size(0, 28),
                Text = "Assign Strings",
                Size = new Size(140, 28),
                FlatStyle = FlatStyle.Flat,
                Font = PaletteTheme.Helper,
                ForeColor = BrandBlue,
                Margin = new Padding(0, 2, 0, 2)
            };
            _btnAssign.FlatAppearance.BorderColor = BrandBlue;
            _btnAssign.Click += (s, e) =>
            {
                if (_commandInFlight) return;
                // Locking before subscribing and sending keeps a double click from queuing a
                // second command, and subscribing before SendCommand lets this command's
                // CommandWillStart be observed.
                LockActionButtons();
                SubscribeCommandRefresh("AssignStrings");
                SendCommand("AssignStrings");
            };
            PaletteHelpText.Set(_btnAssign, "Assign solved strings to placed inverter MPPT inputs.");
            flow.Controls.Add(_btnAssign);

            _btnBalance = new Button
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4),
                MinimumSize = new Size(0, 28),
                Text = "Balance MPPTs",
                Size = new Size(140, 28),
                FlatStyle = FlatStyle.Flat,
                Font = PaletteTheme.Helper,
                ForeColor = BrandBlue,
                Margin = new Padding(0, 2, 0, 4)
            };
            _btnBalance.FlatAppearance.BorderColor = BrandBlue;
            _btnBalance.Click += (s, e) =>
            {
                if (_commandInFlight) return;
                LockActionButtons();
                // Same lock, subscribe, send order as Assign Strings, watching InvBalance.
                SubscribeCommandRefresh("InvBalance");
                SendCommand("InvBalance");
            };
            PaletteHelpText.Set(_btnBalance, "Balance assigned strings across inverter MPPT inputs.");
            flow.Controls.Add(_btnBalance);

            // MPPT balancing does not apply to SolarEdge optimized systems,
            // where MPPT tracking is handled per-panel at the optimizer level.
            if (_isSolarEdgeMode)
            {
                // In the design mode flagged at construction, balancing is disabled and its help
                // text replaced to point to the other flow.
                _btnBalance.Enabled  = false;
                PaletteHelpText.Set(_btnBalance,
                    "Not applicable to SolarEdge - MPPT balancing is handled per-panel at the optimizer level. See StringSizer / Optimizer flow.");
            }

            _equipmentSectionHeader = new Label
            {
                Text = "PLACED EQUIPMENT",
                Font = PaletteTheme.SectionHeader,
                ForeColor = TextSecondary,
                AutoSize = true,
                Margin = new Padding(0, 8, 0, 4),
                Visible = false
            };
            flow.Controls.Add(_equipmentSectionHeader);

            // OwnerDraw is on so EquipmentList_DrawSubItem can paint the fill bar; headers still
            // use default drawing.
            _equipmentList = new ListView
            {
                Size = new Size(440, 160),
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                MultiSelect = false,
                Font = PaletteTheme.Helper,
                Margin = new Padding(0, 0, 0, 4),
                Visible = false,
                OwnerDraw = true
            };
            _equipmentList.DrawColumnHeader += (s, e) => e.DrawDefault = true;
            _equipmentList.DrawItem += EquipmentList_DrawItem;
            _equipmentList.DrawSubItem += EquipmentList_DrawSubItem;
            // A click anywhere on a row zooms the drawing view to that row's inverter.
            _equipmentList.MouseClick += EquipmentList_MouseClick;
            flow.Controls.Add(_equipmentList);

            var sep = new Label
            {
                Text = "",
                Size = new Size(100, 1),
                BorderStyle = BorderStyle.Fixed3D,
                Margin = new Padding(0, 4, 0, 4)
            };
            flow.Controls.Add(sep);

            var placementHeader = new Label
            {
                Text = "PLACEMENT TOOLS",
                Font = PaletteTheme.SectionHeader,
                ForeColor = TextSecondary,
                AutoSize = true,
                Margin = new Padding(0, 2, 0, 4)
            };
            flow.Controls.Add(placementHeader);

            var miscButtons = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Margin = new Padding(0, 0, 0, 4)
            };
            var moveInvBtn = MakeSmallButton("Move Inverter");
            moveInvBtn.Name = MoveInvButtonName;
            // Move and Position only check _commandInFlight; they neither lock the buttons nor
            // subscribe for a refresh, so the panel is not re-read after them.
            moveInvBtn.Click += (s, e) =>
            {
                if (_commandInFlight) return;
                SendCommand("MoveInv");
            };
            miscButtons.Controls.Add(moveInvBtn);
            var posInvBtn = MakeSmallButton("Position Inv");
            posInvBtn.Name = PositionInvButtonName;
            posInvBtn.Click += (s, e) =>
            {
                if (_commandInFlight) return;
                SendCommand("PositionInv");
            };
            miscButtons.Controls.Add(posInvBtn);
            flow.Controls.Add(miscButtons);

            _statusLabel = new Label
            {
                Text = "No equipment placed yet.",
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                Margin = new Padding(0, 4, 0, 0)
            };
            flow.Controls.Add(_statusLabel);

            // Keeps every full-width child matched to the flow's client width minus its horizontal
            // padding of 24, e.g. a client width of 464 gives a usable width of 440.
            flow.SizeChanged += (s, e) =>
            {
                int usable = flow.ClientSize.Width - flow.Padding.Horizontal;
                descLabel.MaximumSize = new Size(usable, 0);
                sep.Width = usable;
                if (_seGateLabel != null)
                    _seGateLabel.MaximumSize = new Size(usable, 0);
                if (_topologyBanner != null)
                {
                    _topologyBanner.Width = usable;
                    if (_topologyBannerLabel != null)
                        _topologyBannerLabel.MaximumSize = new Size(usable - 20, 0);
                }
                if (_configCard != null)
                {
                    _configCard.Width = usable;
                    if (_btnConfigureFromCard != null)
                        _btnConfigureFromCard.Location = new Point(Math.Max(10, usable - _btnConfigureFromCard.Width - 8), 26);
                }
                if (_placementGuide != null)
                {
                    _placementGuide.Width = usable;
                    // The guide also needs SetBarWidth so its inner bar follows the new width.
                    _placementGuide.SetBarWidth(usable);
                }
                if (_progressCard != null)
                {
                    _progressCard.Width = usable;
                    if (_progressBar != null)
                        _progressBar.Width = usable - 20;
                }
                if (_equipmentList != null) _equipmentList.Width = usable;
            };

            scroller.Controls.Add(flow);
            Controls.Add(scroller);
        }

        /// <summary>
        /// Outline for the config and progress cards; the width and height are reduced by one
        /// because a GDI+ rectangle outline covers width + 1 pixels and would otherwise be clipped
        /// on the right and bottom.
        /// </summary>
        private void PaintCardBorder(object sender, PaintEventArgs e)
        {
            var panel = sender as Panel;
            if (panel == null) return;
            using (var pen = new Pen(CardBorder))
                e.Graphics.DrawRectangle(pen, 0, 0, panel.Width - 1, panel.Height - 1);
        }

        /// <summary>
        /// Secondary-style button for the placement tools: auto-sized with a 28-pixel minimum
        /// height, flat with a CardBorder outline and grey text.
        /// </summary>
        private Button MakeSmallButton(string text)
        {
            return new Button
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4),
                MinimumSize = new Size(0, 28),
                Text = text,
                Size = new Size(100, 26),
                FlatStyle = FlatStyle.Flat,
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                Margin = new Padding(0, 0, 4, 0),
                FlatAppearance = { BorderColor = CardBorder }
            };
        }

        /// <summary>
        /// Rounded-look count badge: padded, auto-sized label on PillBg used for the two progress
        /// pills.
        /// </summary>
        private Label MakePill(string text)
        {
            return new Label
            {
                Text = text,
                Font = PaletteTheme.SectionHeader,
                ForeColor = TextPrimary,
                BackColor = PillBg,
                AutoSize = true,
                Padding = new Padding(6, 2, 6, 2),
                Margin = new Padding(0, 0, 4, 0)
            };
        }

        /// <summary>
        /// True if any inverter type configured in the active drawing is a
        /// SolarEdge inverter.
        /// </summary>
        private static bool IsCurrentDesignSolarEdge()
        {
            // Any exception while loading drawing properties is swallowed and reported as false,
            // so the panel falls back to the standard workflow.
            try
            {
                var dp = new ObteVio.DrawingProperties();
                if (dp?.Default?.InverterTypes != null)
                {
                    foreach (var kv in dp.Default.InverterTypes)
                    {
                        if (kv.Value != null && kv.Value.IsSolarEdge)
                            return true;
                    }
                }
            }
            catch { }

            // Global settings don't carry an IsSolarEdge bit; they live in the
            // per-drawing custom dict.
            return false;
        }

        /// <summary>
        /// Resolves an inverter's type in two steps, inverter number to type letter and letter to
        /// config; null at any missing map or key, so callers fall back to default capacity.
        /// </summary>
        private static ObteVio.InverterTypeConfig LookupInverterTypeConfig(
            ObteVio.DrawingProperties dp, int inverterNumber)
        {
            var d = dp?.Default;
            if (d?.InverterTypeAssignments == null) return null;
            if (!d.InverterTypeAssignments.TryGetValue(inverterNumber, out char letter)) return null;
            if (d.InverterTypes == null) return null;
            return d.InverterTypes.TryGetValue(letter, out var cfg) ? cfg : null;
        }

        /// <summary>
        /// Central refresh: reads counts and string totals from the drawing, then redraws every
        /// section. Also run by CompleteRefresh after tracked commands and by the demo table
        /// callback.
        /// </summary>
        public void Activate()
        {
            // Both totals start at zero and stay zero in L2 mode, where strings are never counted.
            int assignedStrings = 0;
            int totalStrings = 0;
            Trace($"Activate entry: _inverterCount={_inverterCount}, _l1Count={_l1Count}, assignedStrings={assignedStrings}, totalStringsInDrawing={totalStrings}");

            // Demo: never touch AutoCAD - render a guided status line.
            if (PaletteController.Instance?.State?.DemoMode ?? false)
            {
                // In demo mode the canned result only supplies the status text; the inverter count
                // itself comes from the demo table callback.
                if (_statusLabel != null)
                {
                    if (_inverterCount > 0)
                    {
                        var demo = DemoModeController.Instance.GetCannedInverterResult();
                        // A canned count of 1 reads as "1 inverter", any other count uses the
                        // plural.
                        var inverterWord = demo.InverterCount == 1 ? "inverter" : "inverters";
                        _statusLabel.Text = $"✓  {demo.InverterCount} {inverterWord} ({demo.PrimaryInverterName}) " +
                                            $"with {demo.Mppts.Length} MPPTs assigned. Click Next to continue.";
                        _statusLabel.ForeColor = SuccessGreen;
                    }
                    else
                    {
                        _statusLabel.Text = "No equipment placed yet. Click Place All Equipment.";
                        _statusLabel.ForeColor = TextSecondary;
                    }
                }
                TraceActivateExit(assignedStrings, totalStrings);
                return;
            }

            // Declared outside the try so the finally block can pass it on; it stays null if the
            // document is missing or construction throws.
            DrawingProperties dp = null;
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                // This return still passes through the finally block, so the sections are redrawn
                // from the counts of the previous activation and a null dp.
                if (doc == null) return;
                // Layout is suspended while many controls change and resumed once in the finally
                // block.
                SuspendLayout();
                dp = new DrawingProperties();
                _useL2 = Settings.Default.UseL2Collectors;
                App.gDocumentEventHandler?.GetAllInverters(doc);
                // _l1Count counts the inverter list and _l2Count the L2 collector list, both right
                // after GetAllInverters has run for this document.
                _l1Count = App.gInverterList?.Count ?? 0;
                _l2Count = App.gL2CollectorList?.Count ?? 0;
                _inverterCount = _l1Count + _l2Count;

                // A palette runs outside a command, so the document is locked before any
                // transaction reads or writes the database.
                using (doc.LockDocument())
                {
                    var db = doc.Database;

                    if (!_useL2)
                    {
                        // One transaction covers cable discovery for both lists; each item has its
                        // own try so one failing item neither stops the rest nor aborts the
                        // commit.
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            if (App.gInverterList != null)
                                foreach (var inv in App.gInverterList)
                                    try { inv.FindConnectedCables(db, tr); } catch (Exception ex) { ReportRefreshFailure(ex, "FindConnectedCables"); }
                            if (App.gL2CollectorList != null)
                                foreach (var l2 in App.gL2CollectorList)
                                    try { l2.FindConnectedCables(db, tr); } catch (Exception ex) { ReportRefreshFailure(ex, "FindConnectedCables"); }
                            tr.Commit();
                        }

                        // Assigned strings are the sum of mStrings counts over both lists, e.g.
                        // two inverters with 5 and 4 strings give 9.
                        if (App.gInverterList != null)
                            foreach (var inv in App.gInverterList)
                                assignedStrings += inv.mStrings?.Count ?? 0;
                        if (App.gL2CollectorList != null)
                            foreach (var l2 in App.gL2CollectorList)
                                assignedStrings += l2.mStrings?.Count ?? 0;

                        // Total strings are the Polyline entities in model space on the configured
                        // string layer; with no layer set, the scan is skipped and the total stays
                        // at the assigned count.
                        string stringLayer = dp != null ? dp.Default?.StringLayer : null;
                        if (!string.IsNullOrEmpty(stringLayer))
                        {
                            try
                            {
                                using (var tr = db.TransactionManager.StartTransaction())
                                {
                                    var ms = (BlockTableRecord)tr.GetObject(
                                        SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                                    foreach (ObjectId entId in ms)
                                    {
                                        var ent = (Entity)tr.GetObject(entId, OpenMode.ForRead);
                                        // The layer name is compared case-insensitively; only the
                                        // Polyline class matches, so Polyline2d and Polyline3d
                                        // entities on that layer are not counted.
                                        if (string.Equals(ent.Layer, stringLayer, StringComparison.OrdinalIgnoreCase)
                                            && ent is Polyline) totalStrings++;
                                    }
                                    tr.Commit();
                                }
                            }
                            catch (Exception ex)
                            {
                                ReportRefreshFailure(ex, "CountStrings");
                            }
                        }

                        // Keeps the total from falling below what is already assigned, e.g. 12
                        // assigned and 10 polylines found give a total of 12 and a 100% fill.
                        if (totalStrings < assignedStrings) totalStrings = assignedStrings;
                    }

                    // Runs in both modes and before RefreshConfigCard in the finally block, so the
                    // block status text already exists when the card height is computed.
                    RefreshBlockReadiness(db);
                }
            }
            catch (Exception ex)
            {
                ReportRefreshFailure(ex, "ReadEquipment");
            }
            finally
            {
                // Each section refresh has its own guard so one failure still leaves the others
                // updated; the banner and config card tolerate a null dp.
                try { RefreshTopologyBanner(dp); } catch (Exception ex) { ReportRefreshFailure(ex, "RefreshTopologyBanner"); }
                try { RefreshConfigCard(dp); } catch (Exception ex) { ReportRefreshFailure(ex, "RefreshConfigCard"); }
                // totalStrings feeds the target projection, so in L2 mode, where it stays zero,
                // the projection sees zero current strings.
                try { RefreshPlacementGuide(totalStrings); } catch (Exception ex) { ReportRefreshFailure(ex, "RefreshPlacementGuide"); }
                try { RefreshModeVisibility(assignedStrings, totalStrings); } catch (Exception ex) { ReportRefreshFailure(ex, "RefreshModeVisibility"); }
                try { RefreshEquipmentList(); } catch (Exception ex) { ReportRefreshFailure(ex, "RefreshEquipmentList"); }
                try { RefreshStatusLabel(); } catch (Exception ex) { ReportRefreshFailure(ex, "RefreshStatusLabel"); }
                ResumeLayout(true);
                TraceActivateExit(assignedStrings, totalStrings);
            }
        }

        /// <summary>
        /// Writes a refresh failure to the command line at most once per distinct message, then
        /// always forwards the exception to telemetry.
        /// </summary>
        private static void ReportRefreshFailure(Exception ex, string section)
        {
            // The message includes section, exception type and text, so the same exception from
            // two sections, or two different texts from one section, are each printed once.
            var message = $"[Equipment] refresh failed in {section}: {ex.GetType().Name}: {ex.Message}";
            try
            {
                // The set is static and shared, so access is serialized; any failure while
                // writing, including a missing document, is swallowed.
                lock (ReportedRefreshFailures)
                {
                    if (ReportedRefreshFailures.Add(message))
                    {
                        var ed = Application.DocumentManager.MdiActiveDocument?.Editor;
                        ed?.WriteMessage("\n" + message + "\n");
                    }
                }
            }
            catch { }

            // Telemetry runs on every call, including repeats suppressed above, always tagged
            // under Activate plus the section name.
            try { Test1.Telemetry.Telemetry.TrackException(ex, $"InverterStepPanel.Activate.{section}"); }
            catch { }
        }

        /// <summary>
        /// Nothing to release on leaving the step; a pending command subscription unsubscribes
        /// itself in CompleteRefresh or when the document becomes unavailable.
        /// </summary>
        public void Deactivate() { }

        /// <summary>
        /// Fills the config card with every inverter type's model name and MPPT topology text,
        /// marks topology problems in amber and shows the Configure button when any type warns.
        /// </summary>
        private void RefreshConfigCard(DrawingProperties props)
        {
            try
            {
                // Show consolidated info for all inverter types
                string inverterText = "No inverter configured";
                string detailsText = "";

                // Types are taken in key order, e.g. keys B then A are shown as A then B; null
                // entries are skipped.
                var typesByLetter = new System.Collections.Generic.List<InverterTypeConfig>();
                if (props?.Default?.InverterTypes != null && props.Default.InverterTypes.Count > 0)
                {
                    foreach (var kvp in props.Default.InverterTypes.OrderBy(k => k.Key))
                    {
                        if (kvp.Value != null) typesByLetter.Add(kvp.Value);
                    }
                }

                // With no per-drawing types, a single type built from global settings is shown
                // instead, if one can be built.
                if (typesByLetter.Count == 0)
                {
                    var fallback = InverterTypeConfigFactory.FromGlobalSettings();
                    if (fallback != null) typesByLetter.Add(fallback);
                }

                // Global MPPT topology (n-MPPT x m-strings-per-MPPT), read once for all labels.
                int numMppt = Settings.Default.NumMppt;
                int strPerMppt = Settings.Default.StringsPerMppt;
                bool topologyWarning = false;

                if (typesByLetter.Count > 0)
                {
                    var labels = new System.Collections.Generic.List<string>();
                    var detailsList = new System.Collections.Generic.List<string>();

                    foreach (var type in typesByLetter)
                    {
                        // A type without a model name is labelled by its key, e.g. two unnamed
                        // types A and B give "Type A  |  Type B".
                        string modelName = !string.IsNullOrEmpty(type.ModelName) ? type.ModelName : $"Type {type.TypeKey}";
                        labels.Add(modelName);

                        var label = MpptLabelFormatter.Format(numMppt, strPerMppt, type.NumMpptTrackers, type.DcInputsPerMppt);
                        detailsList.Add(label.Text);
                        // One warning from any type turns the whole card to warning state.
                        if (label.IsWarning) topologyWarning = true;
                    }

                    inverterText = string.Join("  |  ", labels);
                    detailsText  = string.Join("   ", detailsList);
                }
                else
                {
                    // No per-inverter config and no global inverter info either.
                    // Surface the topology gap so the next action is unambiguous.
                    var label = MpptLabelFormatter.Format(numMppt, strPerMppt, 0, 0);
                    detailsText = label.Text;
                    if (label.IsWarning) topologyWarning = true;
                }

                _configInverterLabel.Text = inverterText;
                _configCapacityLabel.Text = detailsText;
                _configCapacityLabel.ForeColor = topologyWarning ? WarnAmber : TextSecondary;
                // The Configure button appears exactly when a warning is shown, offering the same
                // BranchOptions command as the banner.
                _configCapacityLabel.Font = topologyWarning ? PaletteTheme.Helper : PaletteTheme.Helper;
                if (_btnConfigureFromCard != null)
                    _btnConfigureFromCard.Visible = topologyWarning;

                // Height follows the lowest label with text plus an 8-pixel margin, never below
                // 44; the block status label is counted only when RefreshBlockReadiness has filled
                // it.
                int cardBottom = _blockStatusLabel.Text.Length > 0
                    ? _blockStatusLabel.Bottom
                    : _configCapacityLabel.Bottom;
                _configCard.Height = Math.Max(cardBottom + 8, 44);
            }
            catch (Exception ex)
            {
                ReportRefreshFailure(ex, "RefreshConfigCard");
                // On failure the card keeps its previous detail text and height and only the model
                // line changes.
                _configInverterLabel.Text = "Unable to read config";
            }
        }

        /// <summary>
        /// Shows the MPPT / strings-per-MPPT topology banner with an "Open Hardware Setup"
        /// shortcut whenever the topology is zero in the hardware settings or in the
        /// drawing. Runs on every Activate so it hides once topology is configured.
        /// </summary>
        private void RefreshTopologyBanner(DrawingProperties props)
        {
            // Nothing to do before BuildLayout has created the banner.
            if (_topologyBanner == null) return;
            try
            {
                int settingsNumMppt = Settings.Default.NumMppt;
                int settingsStrPer  = Settings.Default.StringsPerMppt;
                int dwgNumMppt      = props?.Default?.NumMppt ?? 0;
                int dwgStrPer       = props?.Default?.StringPerMppt ?? 0;

                // gateA checks the hardware settings and gateB the drawing; either value at zero
                // or below trips its gate, e.g. settings 4 MPPTs with 0 strings each and a drawing
                // at 4 by 2 trips only gateA.
                bool gateA = settingsNumMppt <= 0 || settingsStrPer <= 0;
                bool gateB = dwgNumMppt <= 0      || dwgStrPer       <= 0;
                if (!gateA && !gateB)
                {
                    _topologyBanner.Visible = false;
                    return;
                }

                // The wording names which source is at zero: both, settings only, or the drawing
                // only.
                string missing = gateA && gateB ? "Hardware Settings and per-drawing topology"
                              : gateA            ? "Hardware Settings"
                                                  : "per-drawing topology";
                _topologyBannerLabel.Text =
                    $"⚠ MPPT topology not configured ({missing} at zero). " +
                    $"Open Hardware Setup before placing equipment so string-to-MPPT math reads non-zero values.";
                // The banner only grows to fit the button plus 8 pixels, e.g. a button bottom of
                // 62 needs 70 and grows the 64-pixel banner; it never shrinks here.
                int desiredH = _btnTopologyConfigure.Bottom + 8;
                if (_topologyBanner.Height < desiredH)
                    _topologyBanner.Height = desiredH;
                _topologyBanner.Visible = true;
            }
            catch (Exception ex)
            {
                ReportRefreshFailure(ex, "RefreshTopologyBanner");
                // On any failure the banner is hidden rather than left showing stale text.
                _topologyBanner.Visible = false;
            }
        }

        /// <summary>
        /// Ensures the inverter and combiner block definitions named in settings exist in the
        /// drawing, creating missing ones, and reports the result in the config card's status line.
        /// </summary>
        private void RefreshBlockReadiness(Database db)
        {
            string invBlockName = Settings.Default.InverterBlock;
            string cbBlockName = Settings.Default.CombinerBlock;
            double invScale = Settings.Default.InverterBlockSize;

            bool invCreated = false, cbCreated = false;
            bool invExists = false, cbExists = false;

            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);

                    // An empty block name skips the check entirely, so no status part is added for
                    // it.
                    if (!string.IsNullOrEmpty(invBlockName))
                    {
                        if (bt.Has(invBlockName))
                        {
                            invExists = true;
                        }
                        else
                        {
                            // A missing definition is created in this transaction and counts as
                            // existing only when creation returns a non-null id.
                            invCreated = AcadCommandBase.CreateInverterBlock(tr, db, invBlockName, invScale) != ObjectId.Null;
                            invExists = invCreated;
                        }
                    }

                    if (!string.IsNullOrEmpty(cbBlockName))
                    {
                        if (bt.Has(cbBlockName))
                        {
                            cbExists = true;
                        }
                        else
                        {
                            // The combiner block is created with the same creator call and the
                            // inverter block scale.
                            cbCreated = AcadCommandBase.CreateInverterBlock(tr, db, cbBlockName, invScale) != ObjectId.Null;
                            cbExists = cbCreated;
                        }
                    }

                    tr.Commit();
                }
            }
            catch { }

            // Text parts are joined with three spaces, e.g. both blocks present give "✓ Block "X"
            // ready   ✓ CB "Y" ready" for names X and Y.
            var parts = new List<string>();
            if (invExists)
                parts.Add(invCreated ? $"✓ Block \"{invBlockName}\" created" : $"✓ Block \"{invBlockName}\" ready");
            if (cbExists)
                parts.Add(cbCreated ? $"✓ CB \"{cbBlockName}\" created" : $"✓ CB \"{cbBlockName}\" ready");
            else if (string.IsNullOrEmpty(cbBlockName) && _useL2)
                parts.Add("✓ CB uses shared inverter block");

            _blockStatusLabel.Text = string.Join("   ", parts);
            // Blue when anything was created on this pass, green otherwise; on the next Activate
            // the created blocks exist and read as ready in green.
            _blockStatusLabel.ForeColor = (invCreated || cbCreated) ? BrandBlue : SuccessGreen;
        }

        /// <summary>
        /// Projects how many inverters the design needs from zone allocations and the current
        /// string count, falling back to SuggestedInverterCount when there is no document or
        /// anything throws.
        /// </summary>
        private int ProjectInverterTarget(int currentStrings)
        {
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                {
                    return Settings.Default.SuggestedInverterCount;
                }

                // DrawingProperties reads from the drawing, so the document is locked for the read
                // and the projection.
                using (doc.LockDocument())
                {
                    var props = new DrawingProperties();
                    DrawingPropertiesJson defaultProps = props.Default;
                    return InverterTargetCount.ProjectTarget(
                        defaultProps.ElectricalZones,
                        Settings.Default.SuggestedInverterCount,
                        defaultProps.ZoneAllocatedInverters,
                        defaultProps.ZoneAllocatedStrings,
                        currentStrings,
                        defaultProps.ZoneAllocatedSignature);
                }
            }
            catch
            {
                return Settings.Default.SuggestedInverterCount;
            }
        }

        /// <summary>
        /// Pushes target, placed count, item wording and tip into the placement guide, then asks it
        /// to redraw.
        /// </summary>
        private void RefreshPlacementGuide(int currentStrings)
        {
            int target = ProjectInverterTarget(currentStrings);
            // In L2 mode only central inverters count toward the target; otherwise both lists do.
            int placed = _useL2 ? _l2Count : _inverterCount;
            string itemLabel = _useL2 ? "central inverter" : "inverter";

            _placementGuide.TargetCount = target;
            _placementGuide.CurrentCount = placed;
            _placementGuide.ItemLabel = itemLabel;
            _placementGuide.ShowTip = true;
            _placementGuide.TipText = _useL2
                ? "Place near the electrical room or pad. L1 combiners will auto-route to the nearest L2 in the next step."
                : "Auto-place all at once, or place one at a time for precise positioning.";
            _placementGuide.RefreshGuide();
        }

        /// <summary>
        /// Switches the button set and progress card between L2 and non-L2 layouts and fills the
        /// progress card from the string totals.
        /// </summary>
        private void RefreshModeVisibility(int assignedStrings, int totalStrings)
        {
            bool hasEquipment = _inverterCount > 0;
            // The target is projected again here, with the same string total as the placement
            // guide.
            int target = ProjectInverterTarget(totalStrings);

            if (_useL2)
            {
                _btnAddAll.Visible = false;
                _btnPlaceOne.Text = "Place Central Inverter";

                // A target of 0 or less is never met, so the primary "Place Central Inverter" look
                // stays until a positive target is reached, e.g. target 3 with 3 placed switches
                // to "Place Another".
                bool targetMet = target > 0 && _l2Count >= target;
                if (targetMet)
                {
                    _btnPlaceOne.Text = "Place Another";
                    PaletteTheme.StyleSecondary(_btnPlaceOne);
                }
                else
                {
                    // Below target the place button becomes the primary action, larger and in the
                    // header font.
                    PaletteTheme.StylePrimary(_btnPlaceOne);
                    _btnPlaceOne.Size = new Size(190, 32);
                    _btnPlaceOne.Font = PaletteTheme.SectionHeader;
                }

                _readyLabel.Visible = targetMet;

                _progressCard.Visible = false;
                _btnAssign.Visible = false;
                _btnBalance.Visible = false;
            }
            else
            {
                // Non-L2 mode restores the secondary look and size that BuildLayout gave the place
                // button, undoing any L2 styling from a previous Activate.
                _btnAddAll.Visible = true;
                _btnPlaceOne.Text = "Place Inverter";
                PaletteTheme.StyleSecondary(_btnPlaceOne);
                _btnPlaceOne.Size = new Size(160, 28);
                _btnPlaceOne.Font = PaletteTheme.Helper;
                _readyLabel.Visible = false;

                // The card is shown once anything exists: placed equipment or at least one counted
                // string.
                _progressCard.Visible = hasEquipment || totalStrings > 0;
                _btnAssign.Visible = true;
                _btnBalance.Visible = true;

                if (_progressCard.Visible)
                {
                    // e.g. 9 assigned of 12 total gives 3 unassigned and a fraction of 0.75, shown
                    // as "9 / 12 strings assigned (75%)" in blue; only a full fraction turns
                    // green.
                    int unassigned = Math.Max(0, totalStrings - assignedStrings);
                    double fraction = totalStrings > 0 ? (double)assignedStrings / totalStrings : 0;

                    _progressBar.Fraction = fraction;
                    _progressBar.BarColor = fraction >= 1.0 ? SuccessGreen : BrandBlue;
                    _progressBar.Invalidate();

                    _progressDetail.Text = totalStrings > 0
                        ? $"{assignedStrings} / {totalStrings} strings assigned ({fraction:P0})"
                        : "No strings in drawing yet";
                    _progressDetail.ForeColor = fraction >= 1.0 ? SuccessGreen : TextPrimary;

                    // The inverter pill counts both lists, matching _inverterCount.
                    _pillL1.Text = $"Inverters: {_inverterCount}";
                    _pillL1.BackColor = _inverterCount > 0
                        ? PaletteTheme.SurfaceSubtle : PillBg;
                    _pillUnassigned.Text = $"Unassigned: {unassigned}";
                    _pillUnassigned.BackColor = unassigned > 0
                        ? PaletteTheme.SurfaceSubtle : PaletteTheme.SurfaceSubtle;
                    // The unassigned pill is amber while any string is unassigned and green at
                    // zero.
                    _pillUnassigned.ForeColor = unassigned > 0 ? WarnAmber : SuccessGreen;

                    // The card height is fitted to the pill row plus 4 pixels.
                    _progressCard.Height = _countPills.Bottom + 4;
                }
            }
        }

        /// <summary>
        /// Rebuilds the placed-equipment list for the current mode, with per-row fill data used by
        /// the owner-drawn cells.
        /// </summary>
        private void RefreshEquipmentList()
        {
            if (_equipmentList == null) return;

            // Columns are rebuilt on every call because the two modes use different sets; in
            // non-L2 mode the Fill column is index 3, which is where DrawSubItem paints its bar.
            _equipmentList.Columns.Clear();
            if (_useL2)
            {
                _equipmentList.Columns.Add("#", 50);
                _equipmentList.Columns.Add("Type", 100);
                _equipmentList.Columns.Add("Location", 140);
                _equipmentList.Columns.Add("", 36);
            }
            else
            {
                _equipmentList.Columns.Add("#", 44);
                _equipmentList.Columns.Add("Type", 76);
                _equipmentList.Columns.Add("Strings", 52);
                _equipmentList.Columns.Add("Fill", 80);
                _equipmentList.Columns.Add("Zone", 80);
                _equipmentList.Columns.Add("", 36);
            }

            // With nothing placed in the current mode the list is emptied and hidden with its
            // header.
            bool hasAny = (_useL2 ? _l2Count : _inverterCount) > 0;
            _equipmentSectionHeader.Visible = hasAny;
            _equipmentList.Visible = hasAny;
            if (!hasAny)
            {
                _equipmentList.Items.Clear();
                return;
            }

            // Default capacity is MPPTs times strings per MPPT, e.g. 6 by 2 gives 12; a zero or
            // negative product becomes 1 so the fill ratio always has a positive divisor.
            int defaultCapacity = Settings.Default.NumMppt * Settings.Default.StringsPerMppt;
            if (defaultCapacity <= 0) defaultCapacity = 1;

            DrawingProperties dp = null;
            // A failed DrawingProperties leaves dp null, which makes every row use the default
            // capacity.
            try { dp = new DrawingProperties(); } catch { }

            // BeginUpdate suspends repainting while rows are cleared and added; the finally block
            // always ends it.
            _equipmentList.BeginUpdate();
            try
            {
                _equipmentList.Items.Clear();

                if (_useL2)
                {
                    if (App.gL2CollectorList != null)
                        foreach (var l2 in App.gL2CollectorList.OrderBy(i => i.mNumber))
                            AddL2Row(l2);
                }
                else
                {
                    // In non-L2 mode the L2 collectors are listed first as "Central INV" rows,
                    // then the inverters, each group sorted by mNumber.
                    if (App.gL2CollectorList != null)
                        foreach (var l2 in App.gL2CollectorList.OrderBy(i => i.mNumber))
                            AddL1Row(l2, true, defaultCapacity, dp);

                    if (App.gInverterList != null)
                        foreach (var inv in App.gInverterList.OrderBy(i => i.mNumber))
                            AddL1Row(inv, false, defaultCapacity, dp);
                }

                // Height is 20 pixels per row plus 28 for the header, kept between 60 and 240,
                // e.g. 5 rows give 128, 1 row gives 60 and 15 rows give 240 with scrolling.
                int totalRowHeight = _equipmentList.Items.Count * 20 + 28;
                _equipmentList.Height = Math.Min(Math.Max(totalRowHeight, 60), 240);
            }
            finally
            {
                _equipmentList.EndUpdate();
            }
        }

        /// <summary>
        /// L2-mode row: name, type and insertion point rounded to whole units with invariant
        /// formatting, e.g. (1250, 480).
        /// </summary>
        private void AddL2Row(Inverter inv)
        {
            string locStr = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "({0:F0}, {1:F0})", inv.mInsertPt.X, inv.mInsertPt.Y);
            var item = new ListViewItem(inv.DisplayName);
            item.SubItems.Add("Central INV");
            item.SubItems.Add(locStr);
            item.SubItems.Add("➜");
            // FillPct is 0 because no fill bar is drawn in L2 mode.
            item.Tag = new EquipmentRowTag { Inv = inv, FillPct = 0, IsL2Mode = true };
            item.ForeColor = BrandBlue;
            _equipmentList.Items.Add(item);
        }

        /// <summary>
        /// Non-L2-mode row showing string count, fill against capacity and electrical zone for one
        /// inverter or L2 collector.
        /// </summary>
        private void AddL1Row(Inverter inv, bool isL2, int defaultCapacity, DrawingProperties dp)
        {
            string typeStr = isL2 ? "Central INV" : "Inverter";
            int strCount = inv.mStrings?.Count ?? 0;
            int capacity = defaultCapacity;

            // Capacity precedence: default, then the type's TotalDcInputs when positive, then a
            // linked box's input count when positive for a plain inverter, e.g. default 12, type 8
            // and box 6 give 6.
            var typeConfig = LookupInverterTypeConfig(dp, inv.mNumber);
            if (typeConfig != null && typeConfig.TotalDcInputs > 0)
                capacity = typeConfig.TotalDcInputs;

            // String Box count overrides per MPPT data when a box is linked
            if (!isL2 && inv.BoxInputCount > 0)
                capacity = inv.BoxInputCount;

            string fillStr = $"{strCount}/{capacity}";
            // With 7 strings on capacity 6 the text is "7/6" and fillPct about 1.17, drawn as a
            // full red bar; an empty zone name shows "-".
            double fillPct = capacity > 0 ? (double)strCount / capacity : 0;
            string zoneStr = !string.IsNullOrEmpty(inv.ElectricalZoneName) ? inv.ElectricalZoneName : "-";

            var item = new ListViewItem(inv.DisplayName);
            item.SubItems.Add(typeStr);
            item.SubItems.Add(strCount.ToString());
            item.SubItems.Add(fillStr);
            item.SubItems.Add(zoneStr);
            item.SubItems.Add("➜");
            // The tag carries the inverter for click-to-zoom and the fill ratio for the bar.
            item.Tag = new EquipmentRowTag { Inv = inv, FillPct = fillPct, IsL2Mode = false };
            if (isL2) item.ForeColor = BrandBlue;
            _equipmentList.Items.Add(item);
        }

        /// <summary>
        /// Left empty on purpose: in Details view every cell is painted by
        /// EquipmentList_DrawSubItem.
        /// </summary>
        private void EquipmentList_DrawItem(object sender, DrawListViewItemEventArgs e)
        {
        }

        /// <summary>
        /// Paints each cell: a selection-aware background, a fill bar with centred text in the
        /// non-L2 Fill column, and plain left-aligned text elsewhere.
        /// </summary>
        private void EquipmentList_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            var tag = e.Item.Tag as EquipmentRowTag;
            var bounds = e.SubItem.Bounds;
            // The first sub-item's bounds can span the whole row in a ListView, so column 0 is
            // narrowed to that column's width before painting.
            if (e.ColumnIndex == 0)
                bounds = new Rectangle(e.Bounds.X, e.Bounds.Y,
                    _equipmentList.Columns[0].Width, e.Bounds.Height);

            // Selected rows get the primary colour as background; others use the list background.
            using (var bgBrush = new SolidBrush(e.Item.Selected ? PaletteTheme.Primary : _equipmentList.BackColor))
                e.Graphics.FillRectangle(bgBrush, bounds);

            if (!_useL2 && e.ColumnIndex == 3 && tag != null)
            {
                // Bar geometry: a 3-pixel inset on each side and vertically, e.g. an 80-pixel
                // column gives a 74-pixel bar, never narrower than 20.
                int pad = 3;
                int barH = bounds.Height - 6;
                int barY = bounds.Y + 3;
                int barW = bounds.Width - pad * 2;
                if (barW < 20) barW = 20;

                using (var bgBarBrush = new SolidBrush(PaletteTheme.Border))
                    e.Graphics.FillRectangle(bgBarBrush, bounds.X + pad, barY, barW, barH);

                // The fill width is clamped at a full bar, e.g. 0.5 on 74 pixels gives 37, while
                // the colour still uses the unclamped ratio.
                double clamped = Math.Min(tag.FillPct, 1.0);
                int filled = (int)(barW * clamped);
                // Over capacity is Danger, 80% or more is SuccessGreen, anything lower is
                // BrandBlue.
                var fillColor = tag.FillPct > 1.0 ? PaletteTheme.Danger
                    : tag.FillPct >= 0.8 ? SuccessGreen
                    : BrandBlue;
                if (filled > 0)
                {
                    using (var fillBrush = new SolidBrush(fillColor))
                        e.Graphics.FillRectangle(fillBrush, bounds.X + pad, barY, filled, barH);
                }

                // The fill text is centred over the bar in the surface colour.
                TextRenderer.DrawText(e.Graphics, e.SubItem.Text,
                    _equipmentList.Font, new Rectangle(bounds.X + pad, bounds.Y, barW, bounds.Height),
                    PaletteTheme.Surface, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            else
            {
                // Other cells use the row's colour and are cut with an ellipsis when too long.
                TextRenderer.DrawText(e.Graphics, e.SubItem.Text,
                    _equipmentList.Font, bounds,
                    e.Item.ForeColor,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter |
                    TextFormatFlags.EndEllipsis | TextFormatFlags.LeftAndRightPadding);
            }
        }

        /// <summary>
        /// Zooms only when the click hits a row whose tag carries an inverter.
        /// </summary>
        private void EquipmentList_MouseClick(object sender, MouseEventArgs e)
        {
            var hit = _equipmentList.HitTest(e.X, e.Y);
            if (hit?.Item == null) return;
            var tag = hit.Item.Tag as EquipmentRowTag;
            if (tag?.Inv == null) return;
            ZoomToInverter(tag.Inv);
        }

        /// <summary>
        /// Centres the current view on the inverter with a 200-unit view height, keeping the view's
        /// aspect ratio.
        /// </summary>
        private void ZoomToInverter(Inverter inv)
        {
            if (inv == null) return;
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            try
            {
                // Starts from the cached insertion point; the live block position replaces it when
                // the id opens as a BlockReference.
                double x = inv.mInsertPt.X;
                double y = inv.mInsertPt.Y;

                using (doc.LockDocument())
                {
                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        var blk = tr.GetObject(inv.mId, OpenMode.ForRead) as BlockReference;
                        if (blk != null)
                        {
                            x = blk.Position.X;
                            y = blk.Position.Y;
                        }
                        tr.Commit();
                    }

                    var ed = doc.Editor;
                    var view = ed.GetCurrentView();
                    // Aspect is preserved, e.g. a 1000 by 500 view has aspect 2 and becomes 400 by
                    // 200 around the inverter.
                    double aspect = view.Width / view.Height;
                    view.CenterPoint = new Point2d(x, y);
                    view.Height = 200;
                    view.Width = 200 * aspect;
                    // Any failure, including an id that cannot be opened, is swallowed and leaves
                    // the view unchanged.
                    ed.SetCurrentView(view);
                }
            }
            catch { }
        }

        /// <summary>
        /// Status line for the current mode; also replaces the "Working…" text LockActionButtons
        /// sets when Activate runs after a command.
        /// </summary>
        private void RefreshStatusLabel()
        {
            if (_useL2)
            {
                if (_l2Count == 0)
                {
                    _statusLabel.Text = "No central inverters placed yet.";
                    _statusLabel.ForeColor = TextSecondary;
                }
                else
                {
                    _statusLabel.Text = $"✓ {_l2Count} central inverter(s) placed.";
                    _statusLabel.ForeColor = SuccessGreen;
                }
                return;
            }

            if (_inverterCount == 0)
            {
                _statusLabel.Text = "No equipment placed yet.";
                _statusLabel.ForeColor = TextSecondary;
                return;
            }

            _statusLabel.Text = $"✓ {_inverterCount} inverter(s) placed.";
            _statusLabel.ForeColor = SuccessGreen;
        }

        /// <summary>
        /// In demo mode shows the sample assignment table instead of sending AddAllInverters;
        /// otherwise locks, subscribes, then sends.
        /// </summary>
        private void BtnAddAll_Click(object sender, EventArgs e)
        {
            Trace("BtnAddAll_Click entry");
            if (_commandInFlight)
            {
                Trace("BtnAddAll_Click return: _commandInFlight");
                return;
            }
            if (PaletteController.Instance?.State?.DemoMode ?? false)
            {
                Trace("BtnAddAll_Click return: demo mode");
                ShowDemoInverterTable();
                return;
            }
            LockActionButtons();
            SubscribeCommandRefresh("AddAllInverters");
            SendCommand("AddAllInverters");
        }

        /// <summary>
        /// Placement is ignored in demo mode and while another command is in flight.
        /// </summary>
        private void BtnPlaceOne_Click(object sender, EventArgs e)
        {
            if (_commandInFlight) return;
            if (PaletteController.Instance?.State?.DemoMode ?? false) return;

            StartPlaceOneSequence();
        }

        /// <summary>
        /// Places one inverter per AddInverter command. In L2 mode it re-arms itself after each
        /// refresh of a command that was not cancelled, until the L2 count reaches
        /// SuggestedInverterCount. A target of 0 or less stops
        /// after one placement.
        /// </summary>
        private void StartPlaceOneSequence()
        {
            // Each placement, the first and every re-armed one, runs with the buttons locked.
            LockActionButtons();
            // Set before the command is sent so the AddInverter run can read it; it is only set in
            // L2 mode.
            if (_useL2)
                BranchCmd.PendingPlaceAsL2 = true;

            // The callback runs after Activate has refreshed _l2Count, e.g. with a target of 3 the
            // first two completed placements re-arm the sequence and the third stops it; a
            // cancelled command never re-arms.
            SubscribeCommandRefresh("AddInverter", () =>
            {
                if (_useL2)
                {
                    int target = Settings.Default.SuggestedInverterCount;
                    if (target > 0 && _l2Count < target)
                        StartPlaceOneSequence();
                }
            });
            SendCommand("AddInverter");
        }

        /// <summary>
        /// Watches the active document until expectedCommand finishes, then runs CompleteRefresh
        /// once: unlock buttons, Activate, notify the controller and, unless cancelled,
        /// onRefreshed. All state lives in locals captured by the local functions, so each call has
        /// its own independent subscription.
        /// </summary>
        private void SubscribeCommandRefresh(string expectedCommand, Action onRefreshed = null)
        {
            bool automation = false;
            try
            {
                // The automation flag only controls tracing; it does not change refresh behaviour.
                automation = Environment.GetEnvironmentVariable("BRANCH_AUTOMATION") == "1";
                Trace($"SubscribeCommandRefresh entry: expectedCommand={expectedCommand}", automation);
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (automation)
                {
                    try { Trace($"SubscribeCommandRefresh document: expectedCommand={expectedCommand}, documentNull={doc == null}, name={doc?.Name}", automation); } catch { }
                }
                // Without a document nothing is subscribed and no refresh will run for this call.
                if (doc == null) return;

                // The stopwatch gives the timeline the fallback check needs: time since
                // subscribing and since the document was last seen busy.
                var clock = System.Diagnostics.Stopwatch.StartNew();
                double lastBusySeconds = 0;
                bool started = false;
                bool endedNormally = false;
                bool completed = false;
                bool cancelled = false;
                int idleCount = 0;
                IDisposable refreshDispatch = null;
                IDisposable refreshPoll = null;

                // The pumped poll enters the same check as the Idle event, so the fallback can
                // fire through either path.
                void OnRefreshPoll()
                {
                    OnIdle(null, EventArgs.Empty);
                }

                // Only the expected command, compared case-insensitively, marks the run as started
                // and resets the busy clock.
                void OnWillStart(object s, CommandEventArgs ea)
                {
                    Trace($"CommandWillStart: GlobalCommandName={ea.GlobalCommandName}, matched={string.Equals(ea.GlobalCommandName, expectedCommand, StringComparison.OrdinalIgnoreCase)}", automation);
                    if (!string.Equals(ea.GlobalCommandName, expectedCommand, StringComparison.OrdinalIgnoreCase))
                        return;

                    started = true;
                    lastBusySeconds = clock.Elapsed.TotalSeconds;
                }

                // Normal end of the expected command: unsubscribe everything, then schedule
                // CompleteRefresh once through the dispatcher with RefreshFallbackMs as its
                // fallback.
                void OnEnded(object s, CommandEventArgs ea)
                {
                    Trace($"CommandEnded: GlobalCommandName={ea.GlobalCommandName}, matched={string.Equals(ea.GlobalCommandName, expectedCommand, StringComparison.OrdinalIgnoreCase)}", automation);
                    if (!string.Equals(ea.GlobalCommandName, expectedCommand, StringComparison.OrdinalIgnoreCase))
                        return;
                    // Guards against a second end event or an end arriving after a fallback
                    // refresh already completed.
                    if (completed || endedNormally) return;

                    endedNormally = true;
                    // StopCommandRefresh runs before refreshDispatch is assigned, so it cannot
                    // dispose the new dispatch; CompleteRefresh's own StopCommandRefresh disposes
                    // it later.
                    StopCommandRefresh();
                    refreshDispatch = PaletteUiDispatch.RunOnceWhenIdleOrPumped(
                        () => CompleteRefresh(null),
                        RefreshFallbackMs,
                        path => Trace($"refresh path={path}", automation));
                }

                // Marks a cancel only for the expected command before any end or completion, then
                // handles it as an end; the flag only suppresses onRefreshed.
                void OnCancelled(object s, CommandEventArgs ea)
                {
                    Trace($"CommandCancelled: GlobalCommandName={ea.GlobalCommandName}, matched={string.Equals(ea.GlobalCommandName, expectedCommand, StringComparison.OrdinalIgnoreCase)}", automation);
                    if (!completed && !endedNormally
                        && string.Equals(ea.GlobalCommandName, expectedCommand, StringComparison.OrdinalIgnoreCase))
                        cancelled = true;
                    OnEnded(s, ea);
                }

                // A failed command is handled as an ended one without setting cancelled, so
                // onRefreshed still runs after a failure.
                void OnFailed(object s, CommandEventArgs ea)
                {
                    Trace($"CommandFailed: GlobalCommandName={ea.GlobalCommandName}, matched={string.Equals(ea.GlobalCommandName, expectedCommand, StringComparison.OrdinalIgnoreCase)}", automation);
                    OnEnded(s, ea);
                }

                // Fallback for when the end event is never seen; once an end has been handled or
                // the refresh completed it returns at once.
                void OnIdle(object s, EventArgs ea)
                {
                    if (completed || endedNormally) return;

                    try
                    {
                        // A disposed document is turned into an exception so the catch below
                        // abandons the refresh.
                        if (doc.IsDisposed) throw new ObjectDisposedException("Document");

                        if (automation)
                        {
                            // With automation on, traces the first callback and every 30th after
                            // it.
                            int n = ++idleCount;
                            if (n == 1 || n % 30 == 0)
                                Trace($"OnIdle: callback={n}, started={started}, ended={endedNormally}, commandInProgress={doc.CommandInProgress}", automation);
                        }

                        double now = clock.Elapsed.TotalSeconds;
                        // Any command in progress, not only the expected one, counts as busy and
                        // resets the idle interval.
                        bool busy = !string.IsNullOrEmpty(doc.CommandInProgress);
                        if (busy)
                            lastBusySeconds = now;

                        // Decide gets the start and end flags, the current busy state, the seconds
                        // since the document was last busy and the total elapsed seconds; it
                        // returns None to keep waiting.
                        var action = CommandRefreshFallback.Decide(
                            started,
                            endedNormally,
                            busy,
                            now - lastBusySeconds,
                            now);

                        if (action == FallbackAction.None) return;

                        // The message says whether the end event was missed or the start was never
                        // observed, and is written to the command line.
                        CompleteRefresh(action == FallbackAction.RefreshAfterMissedEnd
                            ? $"[Equipment] refreshed after {expectedCommand} without CommandEnded"
                            : $"[Equipment] refreshed after {expectedCommand}: start not observed");
                    }
                    catch (Exception dispEx)
                    {
                        // completed is set before cleanup so a later Idle or poll tick returns at
                        // once. The buttons are unlocked without calling Activate.
                        completed = true;
                        StopCommandRefresh();
                        try { UnlockActionButtons(); } catch { }
                        Trace($"OnIdle: document unavailable, refresh abandoned ({dispEx.GetType().Name})", automation);
                    }
                }

                // Runs the refresh at most once per subscription; completed is set before anything
                // else so re-entry from another path returns.
                void CompleteRefresh(string message)
                {
                    Trace($"CompleteRefresh: message={message ?? "<null>"}", automation);
                    if (completed) return;
                    completed = true;
                    StopCommandRefresh();
                    if (message != null)
                    {
                        try { doc.Editor.WriteMessage("\n" + message + "\n"); } catch { }
                    }

                    // Buttons are unlocked before Activate so the refreshed panel shows them
                    // enabled, and onRefreshed runs last so a re-armed placement sees the new
                    // counts and can lock them again.
                    try { UnlockActionButtons(); } catch { }
                    try { Activate(); } catch (Exception ex) { ReportRefreshFailure(ex, "CommandRefresh"); }
                    try { PaletteController.Instance?.NotifyStepStateChanged(); } catch (Exception ex) { ReportRefreshFailure(ex, "CommandRefresh"); }
                    if (!cancelled)
                    {
                        try { onRefreshed?.Invoke(); } catch (Exception ex) { ReportRefreshFailure(ex, "CommandRefresh"); }
                    }
                }

                // Each removal is guarded separately so one failure does not leave the other
                // handlers attached; disposing the dispatch and poll stops their pending
                // callbacks.
                void StopCommandRefresh()
                {
                    try { doc.CommandWillStart -= OnWillStart; } catch { }
                    try { doc.CommandEnded -= OnEnded; } catch { }
                    try { doc.CommandCancelled -= OnCancelled; } catch { }
                    try { doc.CommandFailed -= OnFailed; } catch { }
                    try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle; } catch { }
                    refreshDispatch?.Dispose();
                    refreshPoll?.Dispose();
                }

                // Handlers are attached last, after all local functions and state exist.
                doc.CommandWillStart += OnWillStart;
                doc.CommandEnded += OnEnded;
                doc.CommandCancelled += OnCancelled;
                doc.CommandFailed += OnFailed;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
                // Polls every RefreshPollMs (500 ms) through PaletteUiDispatch in addition to the
                // Idle event.
                refreshPoll = PaletteUiDispatch.StartPumpedPoll(OnRefreshPoll, RefreshPollMs);
                Trace("SubscribeCommandRefresh subscribed: handlerCount=5 (4 command, 1 Idle)", automation);
            }
            catch (Exception ex)
            {
                // Failures while subscribing are only traced; the caller's locked state is not
                // changed here.
                Trace($"SubscribeCommandRefresh failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Second switch for tracing: output needs both this flag and the automation flag to be
        /// true.
        /// </summary>
        private static bool _verboseEquipmentTrace = false;

        /// <summary>
        /// Reads the automation flag from the environment on every call, then defers to the
        /// two-argument overload.
        /// </summary>
        private void Trace(string message)
        {
            try { Trace(message, Environment.GetEnvironmentVariable("BRANCH_AUTOMATION") == "1"); }
            catch { }
        }

        /// <summary>
        /// Writes trace lines with thread id and InvokeRequired to the command line; all failures
        /// are swallowed.
        /// </summary>
        private void Trace(string message, bool automation)
        {
            try
            {
                if (!automation) return;
                if (!_verboseEquipmentTrace) return;
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                    $"\n[Equipment trace] {message} (thread={System.Threading.Thread.CurrentThread.ManagedThreadId}, InvokeRequired={InvokeRequired})");
            }
            catch { }
        }

        /// <summary>
        /// Checks the automation flag first so the exit message is only built when tracing can run.
        /// </summary>
        private void TraceActivateExit(int assignedStrings, int totalStringsInDrawing)
        {
            try
            {
                if (Environment.GetEnvironmentVariable("BRANCH_AUTOMATION") != "1") return;
                Trace($"Activate exit: _inverterCount={_inverterCount}, _l1Count={_l1Count}, assignedStrings={assignedStrings}, totalStringsInDrawing={totalStringsInDrawing}, status={_statusLabel?.Text}, _btnAssign.Enabled={_btnAssign?.Enabled}");
            }
            catch { }
        }

        /// <summary>
        /// Sets the in-flight flag and disables the four action buttons; the status line shows a
        /// working message until Activate rewrites it.
        /// </summary>
        private void LockActionButtons()
        {
            _commandInFlight = true;
            if (_btnAddAll != null) _btnAddAll.Enabled = false;
            if (_btnPlaceOne != null) _btnPlaceOne.Enabled = false;
            if (_btnAssign != null) _btnAssign.Enabled = false;
            if (_btnBalance != null) _btnBalance.Enabled = false;
            if (_statusLabel != null)
            {
                _statusLabel.Text = "Working… follow the AutoCAD command line.";
                _statusLabel.ForeColor = BrandBlue;
            }
        }

        /// <summary>
        /// Clears the in-flight flag and enables the four action buttons; the status text is left
        /// for Activate to rewrite.
        /// </summary>
        private void UnlockActionButtons()
        {
            _commandInFlight = false;
            if (_btnAddAll != null) _btnAddAll.Enabled = true;
            if (_btnPlaceOne != null) _btnPlaceOne.Enabled = true;
            if (_btnAssign != null) _btnAssign.Enabled = true;
            if (_btnBalance != null) _btnBalance.Enabled = true;
        }

        /// <summary>
        /// Sends the command to the active document's command line; without a document nothing is
        /// sent.
        /// </summary>
        private void SendCommand(string commandName)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            Trace($"SendCommand: command={commandName}, documentNull={doc == null}");
            if (doc == null) return;
            // Focuses the main AutoCAD window so the queued string is executed there rather than
            // staying with the palette.
            Application.MainWindow.Focus();
            // Two ESC characters cancel any command already running, and the newline submits the
            // name; the flags activate the document, do not wrap up an inactive one, and do not
            // echo the command.
            doc.SendStringToExecute("\x1b\x1b" + commandName + "\n", true, false, false);
        }

        /// <summary>
        /// Demo-only modal with a fixed sample assignment; when no canned result exists nothing is
        /// shown.
        /// </summary>
        private void ShowDemoInverterTable()
        {
            var canned = DemoModeController.Instance.GetCannedInverterResult();
            if (canned == null) return;

            NoFocusDemoModal.Show(
                "Sample Inverter Assignment",
                new Size(560, 600),
                dlg =>
                {
                    // y is the running vertical position; every line, the list and the notice
                    // panel advance it by their height plus a gap.
                    int y = 14;

                    // Each text line is measured with word wrapping at 524 pixels and sized to
                    // that height plus 2, so long text wraps instead of being cut.
                    Action<string, Font, Color> addLine = (text, font, color) =>
                    {
                        var lbl = new Label
                        {
                            Text = text,
                            Font = font,
                            ForeColor = color,
                            AutoSize = false,
                            Location = new Point(18, y),
                            Size = new Size(524, 0)
                        };
                        Size sz = TextRenderer.MeasureText(text, font, new Size(524, 0),
                            TextFormatFlags.WordBreak);
                        lbl.Size = new Size(524, sz.Height + 2);
                        dlg.Controls.Add(lbl);
                        y += lbl.Height + 4;
                    };

                    addLine("Sample Inverter Assignment", PaletteTheme.StepTitle, TextPrimary);
                    y += 4;
                    addLine($"Inverter: {canned.PrimaryInverterName} ({canned.InverterCount} unit, {canned.Mppts.Length} MPPTs)",
                        PaletteTheme.Badge, TextPrimary);
                    y += 4;

                    var lv = new ListView
                    {
                        Location = new Point(18, y),
                        Size = new Size(524, 320),
                        View = View.Details,
                        FullRowSelect = true,
                        GridLines = true,
                        HeaderStyle = ColumnHeaderStyle.Nonclickable,
                        Font = PaletteTheme.Helper
                    };
                    lv.Columns.Add("MPPT", 80);
                    lv.Columns.Add("Strings", 60);
                    lv.Columns.Add("Isc (A)", 70);
                    lv.Columns.Add("Continuous (A)", 110);
                    lv.Columns.Add("Limit (A)", 80);
                    lv.Columns.Add("Status", 110);

                    foreach (var row in canned.Mppts)
                    {
                        var item = new ListViewItem(row.InverterTag);
                        item.SubItems.Add(row.StringCount.ToString());
                        item.SubItems.Add(row.StringIscAmps.ToString("F2"));
                        item.SubItems.Add(row.ContinuousAmps.ToString("F2"));
                        item.SubItems.Add(row.MpptMaxAmps.ToString("F0"));
                        item.SubItems.Add(row.Margin);

                        // Row colour follows the prefix of the margin text: OK green, TIGHT amber,
                        // OVER danger; any other prefix keeps the default colour.
                        if (row.Margin.StartsWith("OK")) item.ForeColor = SuccessGreen;
                        else if (row.Margin.StartsWith("TIGHT")) item.ForeColor = WarnAmber;
                        else if (row.Margin.StartsWith("OVER")) item.ForeColor = PaletteTheme.Danger;

                        lv.Items.Add(item);
                    }

                    dlg.Controls.Add(lv);
                    y += lv.Height + 8;

                    addLine(canned.NecCitation, PaletteTheme.Helper, TextSecondary);
                    y += 4;

                    var sepPanel = new Panel
                    {
                        Location = new Point(18, y),
                        Size = new Size(524, 32),
                        BackColor = PaletteTheme.SurfaceSubtle
                    };
                    sepPanel.Controls.Add(new Label
                    {
                        Text = "Sample project - fixed data for walkthrough.",
                        Font = PaletteTheme.Helper,
                        ForeColor = TextSecondary,
                        Location = new Point(8, 4),
                        Size = new Size(508, 24)
                    });
                    dlg.Controls.Add(sepPanel);
                    y += sepPanel.Height + 8;

                    // Placed from the dialog's client size and anchored bottom-right so it stays
                    // in the corner if the dialog is resized.
                    var okBtn = new Button
                    {
                        Text = "OK",
                        Size = new Size(96, 30),
                        Location = new Point(dlg.ClientSize.Width - 114, dlg.ClientSize.Height - 44),
                        Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                        FlatStyle = FlatStyle.Flat,
                        BackColor = BrandBlue,
                        ForeColor = PaletteTheme.OnPrimary,
                        Font = PaletteTheme.SectionHeader
                    };
                    PaletteTheme.StylePrimary(okBtn);
                    okBtn.FlatAppearance.BorderSize = 0;
                    okBtn.Click += (s2, e2) => dlg.Close();
                    dlg.AcceptButton = okBtn;
                    dlg.Controls.Add(okBtn);

                },
                () =>
                {
                    // The second callback adopts the canned count and re-runs Activate, which in
                    // demo mode only rewrites the status line; exceptions are swallowed.
                    _inverterCount = canned.InverterCount;
                    try { Activate(); }
                    catch { }
                });
        }

        /// <summary>
        /// Row tag read by the owner-draw and click handlers: the inverter for zooming and its fill
        /// ratio for the bar.
        /// </summary>
        private class EquipmentRowTag
        {
            public Inverter Inv { get; set; }
            public double FillPct { get; set; }
            public bool IsL2Mode { get; set; }
        }
    }
}
