/*
 * Builds and refreshes the palette's Equipment step. The step is a scrolling stack of cards,
 * buttons and a list that lets the user place inverters or central collectors, assign and balance
 * strings, and zoom to placed equipment. Each action button sends an AutoCAD command string to the
 * active document. SubscribeCommandRefresh then watches that document's command events, plus the
 * application Idle loop and a timed poll, until the command is over. At that point it unlocks the
 * buttons and calls Activate. Activate reloads the shared inverter and collector lists, counts
 * assigned and drawn strings, checks block definitions, and repaints every card from those
 * numbers. The _commandInFlight flag, set by LockActionButtons and cleared by UnlockActionButtons,
 * is checked by every action button before it sends anything.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using ObteVio;
using ObteVio.Calc;
using ObteVio.Palette;
using ObteVio.Palette.Calculator;
using ObteVio.Themes;
using Microsoft.VisualBasic;

namespace ObteVio.Palette.Steps
{
    /// <summary>
    /// Step panel hosted by the palette through IStepPanel. The palette reads StepName, StepNumber,
    /// Control, Status and CanAdvance, and calls Activate and Deactivate. All visible state is
    /// rebuilt from the cached counts and the shared App lists each time Activate runs.
    /// </summary>
    public class InverterStepPanel : UserControl, IStepPanel
    {
        /// <summary>
        /// Failure texts already written to the command line. The set is static, so it is shared by
        /// every instance for the life of the process, and a given message is printed once. It is
        /// locked in ReportRefreshFailure because that method is static.
        /// </summary>
        private static readonly HashSet<string> ReportedRefreshFailures = new HashSet<string>();

        /// <summary>
        /// Fixed Name values for the Move and Position buttons, so other code in the assembly can
        /// find these buttons by Control.Name.
        /// </summary>
        internal const string MoveInvButtonName = "_btnMoveInv";
        internal const string PositionInvButtonName = "_btnPositionInv";

        /// <summary>
        /// Local aliases for theme colours. SuccessGreen and BrandBlue both read
        /// PaletteTheme.Primary, so code that picks one or the other draws the same colour.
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
        /// Counts cached by Activate. _l1Count comes from App.gInverterList and _l2Count from
        /// App.gL2CollectorList. _inverterCount is their sum, unless the demo dialog overwrites it
        /// with the canned unit count.
        /// </summary>
        private int _inverterCount;
        private int _l1Count;
        private int _l2Count;
        /// <summary>
        /// Copied from the UseL2Collectors user setting on each real Activate. It switches the
        /// panel between the central-collector layout and the string-assignment layout.
        /// </summary>
        private bool _useL2;
        /// <summary>
        /// True from LockActionButtons until UnlockActionButtons. Every button handler returns
        /// early while it is set, so only one tracked command runs at a time.
        /// </summary>
        private bool _commandInFlight;
        /// <summary>
        /// Fallback delay in milliseconds passed to RunOnceWhenIdleOrPumped after the command ends.
        /// RefreshPollMs below is the interval of the pumped poll that re-runs the Idle check while
        /// waiting.
        /// </summary>
        private const int RefreshFallbackMs = 750;
        private const int RefreshPollMs = 500;
        /// <summary>
        /// Second gate on trace output. The two-argument Trace writes only when this is true and
        /// the automation environment flag is also set.
        /// </summary>
        private static bool _verboseEquipmentTrace = false;

        /// <summary>
        /// Controls of the configuration card: inverter model names, MPPT capacity text, block
        /// readiness text, and a Configure button that appears only on warnings.
        /// </summary>
        private Panel _configCard;
        private Label _configInverterLabel;
        private Label _configCapacityLabel;
        private Label _blockStatusLabel;
        private Button _btnConfigureFromCard;

        /// <summary>
        /// Banner shown above everything when either source of MPPT topology reads zero or less.
        /// Its button opens the hardware setup command.
        /// </summary>
        private Panel _topologyBanner;
        private Label _topologyBannerLabel;
        private Button _btnTopologyConfigure;

        /// <summary>
        /// Placement controls. _btnAddAll is hidden in central-collector mode, and _btnAssign and
        /// _btnBalance appear only in the string-assignment layout.
        /// </summary>
        private PlacementGuideCard _placementGuide;
        private Button _btnAddAll;
        private Button _btnPlaceOne;
        private Button _btnAssign;
        private Button _btnBalance;

        /// <summary>
        /// String-assignment progress card. It holds a bar, a detail line and two count pills, and
        /// is shown only outside central-collector mode.
        /// </summary>
        private Panel _progressCard;
        private Label _progressTitle;
        private ProgressBarPanel _progressBar;
        private Label _progressDetail;
        private FlowLayoutPanel _countPills;
        private Label _pillL1;
        private Label _pillUnassigned;

        /// <summary>
        /// Equipment list with its header, the running status line, and the ready line used in
        /// central-collector mode.
        /// </summary>
        private Label _equipmentSectionHeader;
        private ListView _equipmentList;
        private Label _statusLabel;
        private Label _readyLabel;

        public string StepName => "Equipment";
        public string StepNumber => "4";
        public UserControl Control => this;
        /// <summary>
        /// Set from outside the panel; nothing in this class reads or writes it.
        /// </summary>
        public StepStatus Status { get; set; }

        /// <summary>
        /// Uses the counts cached by the last Activate. In central-collector mode only collectors
        /// count; otherwise any placed item does. For example, with _useL2 true, _l1Count 3 and
        /// _l2Count 0, this is false.
        /// </summary>
        public bool CanAdvance => _useL2 ? _l2Count > 0 : _inverterCount > 0;

        /// <summary>
        /// Unlike CanAdvance, this re-reads the drawing, ignores _useL2, and changes no panel
        /// field. It is true when either shared list holds at least one item. With no active
        /// document, or on any exception, it returns false, and the exception is written to the
        /// command line.
        /// </summary>
        public bool HasDrawingPrerequisites()
        {
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return false;
                // Reloads the shared lists from the active document so the count on the next line
                // matches the current drawing rather than the last refresh.
                App.gDocumentEventHandler?.GetAllInverters(doc);
                return (App.gInverterList?.Count ?? 0) + (App.gL2CollectorList?.Count ?? 0) > 0;
            }
            catch (Exception ex)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                    $"\n[Palette/{StepName}] prerequisite check failed: {ex.GetType().Name}: {ex.Message}\n");
                return false;
            }
        }

        #region Equipment list row tag

        /// <summary>
        /// Stored in each row's Tag. DrawSubItem reads FillPct to paint the fill bar, and the mouse
        /// handler reads Inv to zoom to that item.
        /// </summary>
        private class EquipmentRowTag
        {
            public Inverter Inv { get; set; }
            public double FillPct { get; set; }
            public bool IsL2Mode { get; set; }
        }

        #endregion

        /// <summary>
        /// Builds every child control first, then applies the theme to the finished control tree.
        /// </summary>
        public InverterStepPanel()
        {
            BackColor = PaletteTheme.Surface;
            Dock = DockStyle.Fill;
            BuildLayout();
            PaletteTheme.Apply(this);
        }

        /// <summary>
        /// Adds all controls to one top-down FlowLayoutPanel, so the order of the Controls.Add
        /// calls is the order on screen. Several controls start hidden; the Refresh methods show or
        /// hide them on each Activate.
        /// </summary>
        private void BuildLayout()
        {
            // The flow panel is docked to the top and sizes itself to its content. When it grows
            // taller than this outer panel, the outer panel's AutoScroll supplies the scroll bar.
            var scrollPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true };

            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(12, 8, 12, 8)
            };

            // Hidden until RefreshTopologyBanner finds a zero topology value. The 440 width
            // matches the other cards and is reset to the live content width in SizeChanged.
            _topologyBanner = new Panel
            {
                Size = new Size(440, 64),
                BackColor = PaletteTheme.SurfaceSubtle,
                Margin = new Padding(0, 0, 0, 6),
                Padding = new Padding(8, 6, 8, 6),
                BorderStyle = BorderStyle.FixedSingle,
                Visible = false
            };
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
            // Placed at y 32 below the label. RefreshTopologyBanner grows the banner so the
            // button's bottom edge stays inside it.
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
            // Opens the hardware setup command without locking buttons or subscribing for a
            // refresh, so the panel updates only on its next Activate.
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

            // Evaluated once, while the layout is built. Activate does not re-read it, so the gate
            // label and the disabled Balance button reflect the design as it was when the panel
            // was created.
            bool isSolarEdgeMode = IsCurrentDesignSolarEdge();
            // Kept in a local so the SizeChanged handler can rewrap it. It stays null when the
            // gate does not apply, and the handler checks for that.
            Label _seGateLabel = null;
            if (isSolarEdgeMode)
            {
                _seGateLabel = new Label
                {
                    Text = "SolarEdge mode detected. The central-inverter workflow (combiners, MPPT balance) does not apply to SolarEdge optimized systems - use the StringSizer / Optimizer flow instead.\r\nRef: SolarEdge Fixed First-String Voltage (FFSV) App Note.",
                    Font = PaletteTheme.SectionHeader,
                    ForeColor = WarnAmber,
                    BackColor = PaletteTheme.SurfaceSubtle,
                    AutoSize = true,
                    MaximumSize = new Size(400, 0),
                    Padding = new Padding(8, 6, 8, 6),
                    Margin = new Padding(0, 0, 0, 8),
                    BorderStyle = BorderStyle.FixedSingle,
                };
                flow.Controls.Add(_seGateLabel);
            }

            // Starts 68 pixels tall; RefreshConfigCard later sets the height to fit the labels. A
            // plain Panel draws no border here, so PaintCardBorder draws one.
            _configCard = new Panel { Size = new Size(440, 68), BackColor = CardBg, Margin = new Padding(0, 2, 0, 6) };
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

            // The third line of the card. RefreshConfigCard measures the card to this label's
            // bottom only when it has text.
            _blockStatusLabel = new Label
            {
                Font = PaletteTheme.Helper,
                ForeColor = SuccessGreen,
                Location = new Point(10, 48),
                AutoSize = true
            };
            _configCard.Controls.Add(_blockStatusLabel);

            // Hidden by default and shown by RefreshConfigCard when any capacity line is a
            // warning. SizeChanged moves it to the card's right edge.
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

            // Filled by RefreshPlacementGuide with target, current count, label and tip text.
            _placementGuide = new PlacementGuideCard { Margin = new Padding(0, 0, 0, 6) };
            flow.Controls.Add(_placementGuide);

            // Primary action in the string-assignment layout. RefreshModeVisibility hides it in
            // central-collector mode, where placement goes through _btnPlaceOne.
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
            // Sends AddAllInverters, or shows the sample table in demo mode.
            _btnAddAll.Click += BtnAddAll_Click;
            PaletteHelpText.Set(_btnAddAll, "Automatically place all rooftop equipment based on the current stringing solution.");
            flow.Controls.Add(_btnAddAll);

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

            // Shown only in central-collector mode, once the collector count reaches a positive
            // projected target.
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

            // Hidden until RefreshModeVisibility finds placed items or drawn strings outside
            // central-collector mode.
            _progressCard = new Panel { Size = new Size(440, 82), BackColor = CardBg, Margin = new Padding(0, 0, 0, 6), Visible = false };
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

            // Given the card background so it can paint its unfilled area to match the card.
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

            // Pill row at y 60. RefreshModeVisibility sets the card height to this row's bottom
            // plus 4.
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
            // The handler subscribes before sending, so the command-event handlers are already
            // attached when the queued command starts and ends.
            _btnAssign.Click += (s, e) =>
            {
                if (_commandInFlight) return;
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
                SubscribeCommandRefresh("InvBalance");
                SendCommand("InvBalance");
            };
            PaletteHelpText.Set(_btnBalance, "Balance assigned strings across inverter MPPT inputs.");
            flow.Controls.Add(_btnBalance);

            // Disabled for designs with an IsSolarEdge inverter type; the help text is replaced to
            // give the reason.
            if (isSolarEdgeMode)
            {
                _btnBalance.Enabled = false;
                PaletteHelpText.Set(_btnBalance, "Not applicable to SolarEdge - MPPT balancing is handled per-panel at the optimizer level. See StringSizer / Optimizer flow.");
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

            // Owner-drawn list. Headers use default drawing, DrawItem paints nothing, and
            // DrawSubItem paints every cell, including column 0, so the Fill column can show a
            // bar.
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
            _equipmentList.DrawColumnHeader += (s, e) => { e.DrawDefault = true; };
            _equipmentList.DrawItem += EquipmentList_DrawItem;
            _equipmentList.DrawSubItem += EquipmentList_DrawSubItem;
            _equipmentList.MouseClick += EquipmentList_MouseClick;
            flow.Controls.Add(_equipmentList);

            // A one-pixel-high bordered label used as a divider line. Its width follows the
            // content width in SizeChanged.
            var sep = new Label
            {
                Text = "",
                Size = new Size(100, 1),
                BorderStyle = BorderStyle.Fixed3D,
                Margin = new Padding(0, 4, 0, 4)
            };
            flow.Controls.Add(sep);

            var placementLabel = new Label
            {
                Text = "PLACEMENT TOOLS",
                Font = PaletteTheme.SectionHeader,
                ForeColor = TextSecondary,
                AutoSize = true,
                Margin = new Padding(0, 2, 0, 4)
            };
            flow.Controls.Add(placementLabel);

            var smallButtonPanel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Margin = new Padding(0, 0, 0, 4)
            };
            var btnMoveInv = MakeSmallButton("Move Inverter");
            btnMoveInv.Name = MoveInvButtonName;
            // Move and Position check the in-flight flag but neither lock buttons nor subscribe
            // for a refresh. The panel keeps its current contents after these commands.
            btnMoveInv.Click += (s, e) => { if (_commandInFlight) return; SendCommand("MoveInv"); };
            smallButtonPanel.Controls.Add(btnMoveInv);
            var btnPositionInv = MakeSmallButton("Position Inv");
            btnPositionInv.Name = PositionInvButtonName;
            btnPositionInv.Click += (s, e) => { if (_commandInFlight) return; SendCommand("PositionInv"); };
            smallButtonPanel.Controls.Add(btnPositionInv);
            flow.Controls.Add(smallButtonPanel);

            // Reset by RefreshStatusLabel on each real Activate. LockActionButtons overwrites it
            // with a working message while a command runs.
            _statusLabel = new Label
            {
                Text = "No equipment placed yet.",
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                Margin = new Padding(0, 4, 0, 0)
            };
            flow.Controls.Add(_statusLabel);

            // Recomputes the content width as the flow's client width minus its 24 pixels of
            // horizontal padding, then resizes every width-bound control. For example, a client
            // width of 464 gives w = 440, which matches the initial card widths. The banner label
            // gets w - 20 for the banner's padding, and the progress bar gets w - 20 for its
            // 10-pixel inset on each side.
            flow.SizeChanged += (s, e) =>
            {
                int w = flow.ClientSize.Width - flow.Padding.Horizontal;
                descLabel.MaximumSize = new Size(w, 0);
                sep.Width = w;
                if (_seGateLabel != null) _seGateLabel.MaximumSize = new Size(w, 0);
                if (_topologyBanner != null)
                {
                    _topologyBanner.Width = w;
                    if (_topologyBannerLabel != null) _topologyBannerLabel.MaximumSize = new Size(w - 20, 0);
                }
                if (_configCard != null)
                {
                    _configCard.Width = w;
                    // Keeps the button 8 pixels from the card's right edge, but never left of x
                    // 10. With w = 440 and an 86-pixel button this gives x = 346, the same as the
                    // initial position.
                    if (_btnConfigureFromCard != null) _btnConfigureFromCard.Location = new Point(Math.Max(10, w - _btnConfigureFromCard.Width - 8), 26);
                }
                if (_placementGuide != null) { _placementGuide.Width = w; _placementGuide.SetBarWidth(w); }
                if (_progressCard != null)
                {
                    _progressCard.Width = w;
                    if (_progressBar != null) _progressBar.Width = w - 20;
                }
                if (_equipmentList != null) _equipmentList.Width = w;
            };

            scrollPanel.Controls.Add(flow);
            Controls.Add(scrollPanel);
        }

        /// <summary>
        /// Draws a one-pixel rectangle in the border colour. Width - 1 and Height - 1 keep the
        /// right and bottom edges inside the panel's drawable area. Any sender that is not a Panel
        /// is ignored.
        /// </summary>
        private void PaintCardBorder(object sender, PaintEventArgs e)
        {
            if (!(sender is Panel panel)) return;
            using (var pen = new Pen(CardBorder))
            {
                e.Graphics.DrawRectangle(pen, 0, 0, panel.Width - 1, panel.Height - 1);
            }
        }

        /// <summary>
        /// Outlined secondary button. The nested FlatAppearance initializer sets BorderColor on the
        /// button's existing FlatAppearance object.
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
                FlatAppearance =
                {
                    BorderColor = CardBorder
                }
            };
        }

        /// <summary>
        /// Rounded-looking count label for the progress card; the text is replaced on each refresh.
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
        /// Returns true as soon as any configured inverter type in a fresh DrawingProperties has
        /// IsSolarEdge set. It returns false when no types are configured or when reading them
        /// throws.
        /// </summary>
        private static bool IsCurrentDesignSolarEdge()
        {
            try
            {
                var props = new DrawingProperties();
                if (props?.Default?.InverterTypes != null)
                {
                    foreach (var kv in props.Default.InverterTypes)
                    {
                        if (kv.Value != null && kv.Value.IsSolarEdge) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        // Returns the InverterTypeConfig this inverter is assigned to, or null when none is recorded.
        private static InverterTypeConfig LookupInverterTypeConfig(DrawingProperties dp, int inverterNumber)
        {
            // Two-step lookup: inverter number to a type key character, then type key to config.
            // Any missing dictionary or entry gives null. For example, inverter 3 assigned to 'B'
            // with no 'B' entry in InverterTypes returns null.
            var props = dp?.Default;
            if (props?.InverterTypeAssignments != null
                && props.InverterTypeAssignments.TryGetValue(inverterNumber, out char typeKey)
                && props.InverterTypes != null
                && props.InverterTypes.TryGetValue(typeKey, out var cfg))
            {
                return cfg;
            }
            return null;
        }

        #region Refresh Methods

        /// <summary>
        /// Refreshes the panel. Demo mode only rewrites the status line. The real path reloads
        /// counts and string totals under a document lock, then the finally block runs each Refresh
        /// method in its own try, so one failing section does not stop the others. The finally
        /// block also runs when there is no active document; the methods then see null props and
        /// zero totals.
        /// </summary>
        public void Activate()
        {
            // Both totals stay 0 in central-collector mode and in demo mode, because only the
            // string-assignment branch counts strings.
            int assignedStrings = 0;
            int totalStringsInDrawing = 0;
            Trace($"Activate entry: _inverterCount={_inverterCount}, _l1Count={_l1Count}, assignedStrings={assignedStrings}, totalStringsInDrawing={totalStringsInDrawing}");

            // Demo mode reads nothing from the drawing. _inverterCount keeps its last value, which
            // the sample-table close callback sets to the canned unit count.
            if (PaletteController.Instance?.State?.DemoMode == true)
            {
                if (_statusLabel != null)
                {
                    if (_inverterCount > 0)
                    {
                        var canned = DemoModeController.Instance.GetCannedInverterResult();
                        string plural = canned.InverterCount == 1 ? "inverter" : "inverters";
                        _statusLabel.Text = $"✓  {canned.InverterCount} {plural} ({canned.PrimaryInverterName}) " +
                            $"with {canned.Mppts.Length} MPPTs assigned. Click Next to continue.";
                        _statusLabel.ForeColor = SuccessGreen;
                    }
                    else
                    {
                        _statusLabel.Text = "No equipment placed yet. Click Place All Equipment.";
                        _statusLabel.ForeColor = TextSecondary;
                    }
                }
                TraceActivateExit(assignedStrings, totalStringsInDrawing);
                return;
            }

            DrawingProperties props = null;
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                // Paired with ResumeLayout(true) in the inner finally, so layout resumes even when
                // reading the drawing throws.
                SuspendLayout();

                props = new DrawingProperties();

                // Read here, before the lists are reloaded, so the mode check below and every
                // Refresh method in the finally block use the current setting.
                _useL2 = ObteVio.Properties.Settings.Default.UseL2Collectors;

                App.gDocumentEventHandler?.GetAllInverters(doc);
                _l1Count = App.gInverterList?.Count ?? 0;
                _l2Count = App.gL2CollectorList?.Count ?? 0;
                // Combined count used by CanAdvance outside central-collector mode, by the
                // progress pill and by the status line.
                _inverterCount = _l1Count + _l2Count;

                // The palette runs outside a command, so the document is locked for the
                // transactions below. RefreshBlockReadiness, inside the same lock, may add block
                // definitions.
                using (doc.LockDocument())
                {
                    Autodesk.AutoCAD.DatabaseServices.Database db = doc.Database;

                    if (!_useL2)
                    {
                        // One transaction covers the cable lookup for every inverter and
                        // collector. A failure on one item is reported and the loop moves on to
                        // the next.
                        using (Transaction tr = db.TransactionManager.StartTransaction())
                        {
                            if (App.gInverterList != null)
                            {
                                foreach (Inverter inv in App.gInverterList)
                                {
                                    try { inv.FindConnectedCables(db, tr); }
                                    catch (Exception ex) { ReportRefreshFailure(ex, "FindConnectedCables"); }
                                }
                            }
                            if (App.gL2CollectorList != null)
                            {
                                foreach (Inverter l2 in App.gL2CollectorList)
                                {
                                    try { l2.FindConnectedCables(db, tr); }
                                    catch (Exception ex) { ReportRefreshFailure(ex, "FindConnectedCables"); }
                                }
                            }
                            tr.Commit();
                        }

                        // Summed only after the cable pass has run over every item. Each item adds
                        // the size of its mStrings collection, or 0 when that is null.
                        if (App.gInverterList != null)
                        {
                            foreach (Inverter inv in App.gInverterList)
                                assignedStrings += inv.mStrings?.Count ?? 0;
                        }
                        if (App.gL2CollectorList != null)
                        {
                            foreach (Inverter inv in App.gL2CollectorList)
                                assignedStrings += inv.mStrings?.Count ?? 0;
                        }

                        // Counts model-space polylines on the string layer, matching the layer
                        // name case-insensitively. Other entity types on that layer are not
                        // counted. When no layer name is set, the count stays 0.
                        string stringLayerName = props?.Default?.StringLayer;
                        if (!string.IsNullOrEmpty(stringLayerName))
                        {
                            try
                            {
                                using (Transaction tr = db.TransactionManager.StartTransaction())
                                {
                                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                                    foreach (ObjectId entId in ms)
                                    {
                                        var ent = (Entity)tr.GetObject(entId, OpenMode.ForRead);
                                        if (string.Equals(ent.Layer, stringLayerName, StringComparison.OrdinalIgnoreCase)
                                            && ent is Polyline)
                                            totalStringsInDrawing++;
                                    }
                                    tr.Commit();
                                }
                            }
                            catch (Exception ex) { ReportRefreshFailure(ex, "CountStrings"); }
                        }

                        // Keeps the total from falling below the assigned count, so the progress
                        // fraction never exceeds 1. For example, 10 polylines with 12 assigned
                        // strings gives a total of 12 and a full bar.
                        if (totalStringsInDrawing < assignedStrings)
                            totalStringsInDrawing = assignedStrings;
                    }

                    // Sets the block status text before the finally block runs RefreshConfigCard,
                    // which sizes the card from that text.
                    RefreshBlockReadiness(db);
                }
            }
            catch (Exception ex)
            {
                ReportRefreshFailure(ex, "ReadEquipment");
            }
            finally
            {
                // This order matters. RefreshConfigCard reads the block status text set earlier.
                // RefreshStatusLabel runs last, so it replaces any working message left by
                // LockActionButtons.
                try { RefreshTopologyBanner(props); } catch (Exception ex) { ReportRefreshFailure(ex, "RefreshTopologyBanner"); }
                try { RefreshConfigCard(props); } catch (Exception ex) { ReportRefreshFailure(ex, "RefreshConfigCard"); }
                try { RefreshPlacementGuide(totalStringsInDrawing); } catch (Exception ex) { ReportRefreshFailure(ex, "RefreshPlacementGuide"); }
                try { RefreshModeVisibility(assignedStrings, totalStringsInDrawing); } catch (Exception ex) { ReportRefreshFailure(ex, "RefreshModeVisibility"); }
                try { RefreshEquipmentList(); } catch (Exception ex) { ReportRefreshFailure(ex, "RefreshEquipmentList"); }
                try { RefreshStatusLabel(); } catch (Exception ex) { ReportRefreshFailure(ex, "RefreshStatusLabel"); }
                finally { ResumeLayout(true); TraceActivateExit(assignedStrings, totalStringsInDrawing); }
            }
        }

        /// <summary>
        /// Reads the BRANCH_AUTOMATION environment variable on every call; only the exact value "1"
        /// counts as automation.
        /// </summary>
        private void Trace(string message)
        {
            try { Trace(message, System.Environment.GetEnvironmentVariable("BRANCH_AUTOMATION") == "1"); }
            catch { }
        }

        /// <summary>
        /// Writes to the active editor only when automation is on and _verboseEquipmentTrace is
        /// true. It appends the managed thread id and InvokeRequired to help trace cross-thread
        /// calls. Any error while writing is swallowed.
        /// </summary>
        private void Trace(string message, bool automation)
        {
            try
            {
                if (!automation) return;
                if (!_verboseEquipmentTrace) return;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                    $"\n[Equipment trace] {message} (thread={System.Threading.Thread.CurrentThread.ManagedThreadId}, InvokeRequired={InvokeRequired})");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Checks the environment flag itself and then calls the one-argument Trace, which checks
        /// it again. The message includes the final status text and Assign button state.
        /// </summary>
        private void TraceActivateExit(int assignedStrings, int totalStringsInDrawing)
        {
            try
            {
                if (System.Environment.GetEnvironmentVariable("BRANCH_AUTOMATION") != "1") return;
                Trace($"Activate exit: _inverterCount={_inverterCount}, _l1Count={_l1Count}, assignedStrings={assignedStrings}, totalStringsInDrawing={totalStringsInDrawing}, status={_statusLabel?.Text}, _btnAssign.Enabled={_btnAssign?.Enabled}");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds one message from section, exception type and message. It writes that message to
        /// the command line the first time it is seen. Telemetry is sent on every call, tagged as
        /// an Activate section even when the caller is the command refresh.
        /// </summary>
        private static void ReportRefreshFailure(Exception ex, string section)
        {
            string message = $"[Equipment] refresh failed in {section}: {ex.GetType().Name}: {ex.Message}";
            try
            {
                lock (ReportedRefreshFailures)
                {
                    if (ReportedRefreshFailures.Add(message))
                    {
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\n{message}\n");
                    }
                }
            }
            catch
            {
            }
            try
            {
                Test1.Telemetry.Telemetry.TrackException(ex, $"InverterStepPanel.Activate.{section}");
            }
            catch
            {
            }
        }

        /// <summary>
        /// No teardown happens when the step is left; any pending command-refresh subscription
        /// stays attached until it completes.
        /// </summary>
        public void Deactivate()
        {
        }

        /// <summary>
        /// Lists every configured inverter type, ordered by type key; when there are none, it uses
        /// a config built from the global settings. Each type's capacity line is formatted from the
        /// global MPPT settings and that type's tracker and input counts. A warning from any type
        /// turns the capacity text amber and shows the Configure button. On failure the inverter
        /// line reads a fixed error text.
        /// </summary>
        private void RefreshConfigCard(DrawingProperties props)
        {
            try
            {
                string invText = "No inverter configured";
                string capText = "";

                var inverterTypes = new System.Collections.Generic.List<InverterTypeConfig>();
                if (props?.Default?.InverterTypes != null && props.Default.InverterTypes.Count > 0)
                {
                    foreach (var kvp in props.Default.InverterTypes.OrderBy(k => k.Key))
                    {
                        if (kvp.Value != null) inverterTypes.Add(kvp.Value);
                    }
                }

                // Fallback when the drawing has no inverter types: a single config from the global
                // settings, if the factory returns one.
                if (inverterTypes.Count == 0)
                {
                    var unassigned = InverterTypeConfigFactory.FromGlobalSettings();
                    if (unassigned != null) inverterTypes.Add(unassigned);
                }

                int mpptCount = ObteVio.Properties.Settings.Default.NumMppt;
                int stringsPerMppt = ObteVio.Properties.Settings.Default.StringsPerMppt;
                bool hasWarning = false;

                if (inverterTypes.Count > 0)
                {
                    var invParts = new System.Collections.Generic.List<string>();
                    var capParts = new System.Collections.Generic.List<string>();

                    foreach (var cfg in inverterTypes)
                    {
                        string modelName = !string.IsNullOrEmpty(cfg.ModelName)
                            ? cfg.ModelName
                            : $"Type {cfg.TypeKey}";
                        invParts.Add(modelName);

                        var result = MpptLabelFormatter.Format(mpptCount, stringsPerMppt, cfg.NumMpptTrackers, cfg.DcInputsPerMppt);
                        capParts.Add(result.Text);
                        if (result.IsWarning) hasWarning = true;
                    }

                    // Models are separated by a spaced bar and capacity lines by three spaces, all
                    // on one label each.
                    invText = string.Join("  |  ", invParts);
                    capText = string.Join("   ", capParts);
                }
                else
                {
                    // Reached only when the factory also returned nothing; capacity is formatted
                    // with zero trackers and inputs.
                    var result = MpptLabelFormatter.Format(mpptCount, stringsPerMppt, 0, 0);
                    capText = result.Text;
                    if (result.IsWarning) hasWarning = true;
                }

                _configInverterLabel.Text = invText;
                _configCapacityLabel.Text = capText;

                if (hasWarning)
                {
                    _configCapacityLabel.ForeColor = WarnAmber;
                    _configCapacityLabel.Font = PaletteTheme.Helper;
                }
                else
                {
                    _configCapacityLabel.ForeColor = TextSecondary;
                    _configCapacityLabel.Font = PaletteTheme.Helper;
                }

                if (_btnConfigureFromCard != null) _btnConfigureFromCard.Visible = hasWarning;

                // Fits the card to its lowest shown label plus 8 pixels, with a floor of 44. For
                // example, a block status label whose bottom is 63 gives a height of 71; with no
                // block text, a capacity bottom of 43 gives 51.
                int bottomEdge = _blockStatusLabel.Text.Length > 0 ? _blockStatusLabel.Bottom : _configCapacityLabel.Bottom;
                _configCard.Height = Math.Max(bottomEdge + 8, 44);
            }
            catch (Exception ex)
            {
                ReportRefreshFailure(ex, "RefreshConfigCard");
                _configInverterLabel.Text = "Unable to read config";
            }
        }

        /// <summary>
        /// Compares two topology sources: the global NumMppt and StringsPerMppt settings, and the
        /// drawing's NumMppt and StringPerMppt. The banner shows when either source has a value of
        /// zero or less, and names which one. For example, settings of 6 and 2 with null props give
        /// "per-drawing topology". On error the banner is hidden.
        /// </summary>
        private void RefreshTopologyBanner(DrawingProperties props)
        {
            if (_topologyBanner == null) return;
            try
            {
                int mpptCount = ObteVio.Properties.Settings.Default.NumMppt;
                int stringsPerMppt = ObteVio.Properties.Settings.Default.StringsPerMppt;
                int totalInputs = props?.Default?.NumMppt ?? 0;
                int stringsPerInput = props?.Default?.StringPerMppt ?? 0;

                bool hardwareOff = mpptCount <= 0 || stringsPerMppt <= 0;
                bool totalsOff = totalInputs <= 0 || stringsPerInput <= 0;

                if (!hardwareOff && !totalsOff)
                {
                    _topologyBanner.Visible = false;
                    return;
                }

                string offendingSource = hardwareOff && totalsOff
                    ? "Hardware Settings and per-drawing topology"
                    : hardwareOff ? "Hardware Settings" : "per-drawing topology";

                _topologyBannerLabel.Text =
                    "⚠ MPPT topology not configured (" + offendingSource + " at zero). " +
                    "Open Hardware Setup before placing equipment so string-to-MPPT math reads non-zero values.";
                // Grows the banner to fit the button plus 8 pixels. It never shrinks it. The
                // button sits at y 32 with a 28-pixel minimum height, so its bottom is at least 60
                // and the 64-pixel banner grows to at least 68.
                int bannerContentBottom = _btnTopologyConfigure.Bottom + 8;
                if (_topologyBanner.Height < bannerContentBottom)
                {
                    _topologyBanner.Height = bannerContentBottom;
                }
                _topologyBanner.Visible = true;
            }
            catch (Exception ex)
            {
                ReportRefreshFailure(ex, "RefreshTopologyBanner");
                _topologyBanner.Visible = false;
            }
        }

        /// <summary>
        /// Looks up the inverter and combiner block names from settings in the block table. A
        /// missing block is created through CreateInverterBlock, using the inverter block size for
        /// both, and counts as present when a non-null id comes back. Any exception leaves all
        /// flags false, so the status text is empty. The text turns blue when this pass created a
        /// block, and green otherwise.
        /// </summary>
        private void RefreshBlockReadiness(Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            string mpptBlock = ObteVio.Properties.Settings.Default.InverterBlock;
            string cbBlock = ObteVio.Properties.Settings.Default.CombinerBlock;
            double mpptSize = ObteVio.Properties.Settings.Default.InverterBlockSize;

            bool blockCreated = false;
            bool cbCreated = false;
            bool hasMpptBlock = false;
            bool hasCbBlock = false;
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);

                    if (!string.IsNullOrEmpty(mpptBlock))
                    {
                        if (bt.Has(mpptBlock))
                        {
                            hasMpptBlock = true;
                        }
                        else
                        {
                            blockCreated = AcadCommandBase.CreateInverterBlock(tr, db, mpptBlock, mpptSize) != ObjectId.Null;
                            hasMpptBlock = blockCreated;
                        }
                    }

                    if (!string.IsNullOrEmpty(cbBlock))
                    {
                        if (bt.Has(cbBlock))
                        {
                            hasCbBlock = true;
                        }
                        else
                        {
                            cbCreated = AcadCommandBase.CreateInverterBlock(tr, db, cbBlock, mpptSize) != ObjectId.Null;
                            hasCbBlock = cbCreated;
                        }
                    }

                    tr.Commit();
                }
            }
            catch { }

            var parts = new System.Collections.Generic.List<string>();
            if (hasMpptBlock)
                parts.Add(blockCreated ? $"✓ Block \"{mpptBlock}\" created" : $"✓ Block \"{mpptBlock}\" ready");
            if (hasCbBlock)
                parts.Add(cbCreated ? $"✓ CB \"{cbBlock}\" created" : $"✓ CB \"{cbBlock}\" ready");
            else if (string.IsNullOrEmpty(cbBlock) && _useL2)
                parts.Add("✓ CB uses shared inverter block");

            _blockStatusLabel.Text = string.Join("   ", parts);
            _blockStatusLabel.ForeColor = (blockCreated || cbCreated) ? BrandBlue : SuccessGreen;
        }

        /// <summary>
        /// Projects the target inverter count from the drawing's electrical zones, their allocated
        /// inverters and strings, and its allocation signature, given the current string total. It
        /// falls back to the SuggestedInverterCount setting when there is no document or the
        /// projection throws. Activate calls it twice: once for the placement guide and once for
        /// mode visibility.
        /// </summary>
        private int ProjectInverterTarget(int currentStrings)
        {
            try
            {
                var acDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (acDoc == null)
                    return ObteVio.Properties.Settings.Default.SuggestedInverterCount;

                using (acDoc.LockDocument())
                {
                    var dp = new DrawingProperties();
                    var root = dp.Default;
                    return InverterTargetCount.ProjectTarget(
                        root.ElectricalZones,
                        ObteVio.Properties.Settings.Default.SuggestedInverterCount,
                        root.ZoneAllocatedInverters,
                        root.ZoneAllocatedStrings,
                        currentStrings,
                        root.ZoneAllocatedSignature);
                }
            }
            catch
            {
                return ObteVio.Properties.Settings.Default.SuggestedInverterCount;
            }
        }

        /// <summary>
        /// In central-collector mode, progress counts collectors only; otherwise it counts
        /// inverters and collectors together.
        /// </summary>
        private void RefreshPlacementGuide(int currentStrings)
        {
            int target = ProjectInverterTarget(currentStrings);
            int current = _useL2 ? _l2Count : _inverterCount;
            string label = _useL2 ? "central inverter" : "inverter";

            _placementGuide.TargetCount = target;
            _placementGuide.CurrentCount = current;
            _placementGuide.ItemLabel = label;
            _placementGuide.ShowTip = true;
            _placementGuide.TipText = _useL2
                ? "Place near the electrical room or pad. L1 combiners will auto-route to the nearest L2 in the next step."
                : "Auto-place all at once, or place one at a time for precise positioning.";
            _placementGuide.RefreshGuide();
        }

        /// <summary>
        /// Central-collector mode hides Add All, Assign, Balance and the progress card. It styles
        /// the Place button as the primary action until the collector count reaches a positive
        /// projected target; for example, a target of 2 with 2 placed gives "Place Another" and
        /// shows the ready line. A target of 0 never counts as enough. The other mode restores the
        /// secondary Place button and fills the progress card.
        /// </summary>
        private void RefreshModeVisibility(int assignedStrings, int totalStrings)
        {
            bool hasItems = _inverterCount > 0;

            int target = ProjectInverterTarget(totalStrings);
            if (_useL2)
            {
                _btnAddAll.Visible = false;
                _btnPlaceOne.Text = "Place Central Inverter";

                bool hasEnough = target > 0 && _l2Count >= target;
                if (hasEnough)
                {
                    _btnPlaceOne.Text = "Place Another";
                    PaletteTheme.StyleSecondary(_btnPlaceOne);
                }
                else
                {
                    PaletteTheme.StylePrimary(_btnPlaceOne);
                    _btnPlaceOne.Size = new Size(190, 32);
                    _btnPlaceOne.Font = PaletteTheme.SectionHeader;
                }
                _readyLabel.Visible = hasEnough;

                _progressCard.Visible = false;
                _btnAssign.Visible = false;
                _btnBalance.Visible = false;
            }
            else
            {
                _btnAddAll.Visible = true;
                _btnPlaceOne.Text = "Place Inverter";
                PaletteTheme.StyleSecondary(_btnPlaceOne);
                _btnPlaceOne.Size = new Size(160, 28);
                _btnPlaceOne.Font = PaletteTheme.Helper;
                _readyLabel.Visible = false;

                // Shown once anything is placed or any string exists, so an empty drawing keeps
                // the card hidden.
                _progressCard.Visible = hasItems || totalStrings > 0;
                _btnAssign.Visible = true;
                _btnBalance.Visible = true;

                if (_progressCard.Visible)
                {
                    // Example: 9 assigned of 12 total gives 3 unassigned and a fraction of 0.75.
                    // The detail reads "9 / 12 strings assigned (75%)" in the current culture's
                    // percent format, and the bar stays brand-coloured until the fraction reaches
                    // 1.
                    int unassigned = Math.Max(0, totalStrings - assignedStrings);
                    double pct = totalStrings > 0 ? (double)assignedStrings / totalStrings : 0;

                    _progressBar.Fraction = pct;
                    _progressBar.BarColor = pct >= 1.0 ? SuccessGreen : BrandBlue;
                    _progressBar.Invalidate();

                    _progressDetail.Text = totalStrings > 0
                        ? $"{assignedStrings} / {totalStrings} strings assigned ({pct:P0})"
                        : "No strings in drawing yet";
                    _progressDetail.ForeColor = pct >= 1.0 ? SuccessGreen : TextPrimary;

                    _pillL1.Text = $"Inverters: {_inverterCount}";
                    _pillL1.BackColor = _inverterCount > 0 ? PaletteTheme.SurfaceSubtle : PillBg;
                    _pillUnassigned.Text = $"Unassigned: {unassigned}";
                    _pillUnassigned.BackColor = unassigned > 0 ? PaletteTheme.SurfaceSubtle : PaletteTheme.SurfaceSubtle;
                    _pillUnassigned.ForeColor = unassigned > 0 ? WarnAmber : SuccessGreen;

                    // Sizes the card so it ends 4 pixels below the pill row.
                    _progressCard.Height = _countPills.Bottom + 4;
                }
            }
        }

        /// <summary>
        /// Rebuilds the columns for the current mode on every call, then refills the rows. Outside
        /// central-collector mode, collectors are listed first and inverters after, each group
        /// sorted by mNumber. The list and its header are hidden when the mode's count is zero.
        /// </summary>
        private void RefreshEquipmentList()
        {
            if (_equipmentList == null) return;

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

            bool hasItems = (_useL2 ? _l2Count : _inverterCount) > 0;
            _equipmentSectionHeader.Visible = hasItems;
            _equipmentList.Visible = hasItems;

            if (!hasItems) { _equipmentList.Items.Clear(); return; }

            // Capacity used when an item has no type or box input count. For example, 6 MPPTs × 2
            // strings gives 12. It is kept at least 1.
            int defaultMpptInputs = ObteVio.Properties.Settings.Default.NumMppt
                                  * ObteVio.Properties.Settings.Default.StringsPerMppt;
            if (defaultMpptInputs <= 0) defaultMpptInputs = 1;

            DrawingProperties dp = null;
            // If reading drawing properties fails, dp stays null; LookupInverterTypeConfig then
            // returns null and rows use the default capacity.
            try { dp = new DrawingProperties(); } catch { }

            // BeginUpdate suspends repainting while rows are added; EndUpdate in the finally block
            // resumes it even if adding a row throws.
            _equipmentList.BeginUpdate();
            try
            {
                _equipmentList.Items.Clear();

                if (_useL2)
                {
                    if (App.gL2CollectorList != null)
                    {
                        foreach (var inv in App.gL2CollectorList.OrderBy(i => i.mNumber))
                            AddL2Row(inv);
                    }
                }
                else
                {
                    if (App.gL2CollectorList != null)
                    {
                        foreach (var l2 in App.gL2CollectorList.OrderBy(i => i.mNumber))
                            AddL1Row(l2, isL2: true, defaultMpptInputs, dp);
                    }

                    if (App.gInverterList != null)
                    {
                        foreach (var inv in App.gInverterList.OrderBy(i => i.mNumber))
                            AddL1Row(inv, isL2: false, defaultMpptInputs, dp);
                    }
                }

                // Allows about 20 pixels per row plus 28 for the header, clamped to 60–240. For
                // example, 3 rows give 88, and 12 rows give 268, which is clamped to 240.
                int lvContentHeight = _equipmentList.Items.Count * 20 + 28;
                _equipmentList.Height = Math.Min(Math.Max(lvContentHeight, 60), 240);
            }
            finally
            {
                _equipmentList.EndUpdate();
            }
        }

        /// <summary>
        /// Fills the four central-collector columns in order: name, type, location and arrow. The
        /// location is the insert point rounded to whole units with the invariant culture; for
        /// example, (1234.6, 50.2) shows as "(1235, 50)".
        /// </summary>
        private void AddL2Row(Inverter inv)
        {
            string xy = string.Format(CultureInfo.InvariantCulture, "({0:F0}, {1:F0})", inv.mInsertPt.X, inv.mInsertPt.Y);
            var item = new ListViewItem(inv.DisplayName);
            item.SubItems.Add("Central INV");
            item.SubItems.Add(xy);
            item.SubItems.Add("➜");
            item.Tag = new EquipmentRowTag { Inv = inv, FillPct = 0, IsL2Mode = true };
            item.ForeColor = BrandBlue;
            _equipmentList.Items.Add(item);
        }

        /// <summary>
        /// Capacity starts at the default, is replaced by the type's TotalDcInputs when that is
        /// positive, and then, for inverters only, by BoxInputCount when positive. For example, a
        /// default of 12, a type with 16 inputs and no box count give 16, so 10 strings show
        /// "10/16" with a fill of 0.625. The six sub-items line up with the six columns, and index
        /// 3 is the Fill bar.
        /// </summary>
        private void AddL1Row(Inverter inv, bool isL2, int defaultCapacity, DrawingProperties dp)
        {
            string typeLabel = isL2 ? "Central INV" : "Inverter";
            int sCount = inv.mStrings?.Count ?? 0;
            int capacity = defaultCapacity;
            var invCfg = LookupInverterTypeConfig(dp, inv.mNumber);
            if (invCfg != null && invCfg.TotalDcInputs > 0) capacity = invCfg.TotalDcInputs;
            if (!isL2 && inv.BoxInputCount > 0) capacity = inv.BoxInputCount;
            string counter = $"{sCount}/{capacity}";
            double fill = capacity > 0 ? (double)sCount / capacity : 0;
            string zoneText = !string.IsNullOrEmpty(inv.ElectricalZoneName) ? inv.ElectricalZoneName : "-";

            var item = new ListViewItem(inv.DisplayName);
            item.SubItems.Add(typeLabel);
            item.SubItems.Add(sCount.ToString());
            item.SubItems.Add(counter);
            item.SubItems.Add(zoneText);
            item.SubItems.Add("➜");
            item.Tag = new EquipmentRowTag { Inv = inv, FillPct = fill, IsL2Mode = false };
            if (isL2) item.ForeColor = BrandBlue;
            _equipmentList.Items.Add(item);
        }

        /// <summary>
        /// Left empty because every cell, column 0 included, is painted in DrawSubItem.
        /// </summary>
        private void EquipmentList_DrawItem(object sender, DrawListViewItemEventArgs e) { }

        /// <summary>
        /// Paints one cell: a background in Primary when the row is selected, otherwise the list
        /// colour; then either a fill bar with centred text for the Fill column outside
        /// central-collector mode, or plain left-aligned text with an ellipsis. For sub-item 0, the
        /// list reports the whole row as its bounds, so column 0 is narrowed to its own width.
        /// </summary>
        private void EquipmentList_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            var tag = e.Item.Tag as EquipmentRowTag;
            Rectangle bounds = e.SubItem.Bounds;
            if (e.ColumnIndex == 0)
            {
                bounds = new Rectangle(e.Bounds.X, e.Bounds.Y, _equipmentList.Columns[0].Width, e.Bounds.Height);
            }

            using (var bg = new SolidBrush(e.Item.Selected ? PaletteTheme.Primary : _equipmentList.BackColor))
            {
                e.Graphics.FillRectangle(bg, bounds);
            }

            bool showProgressBar = !_useL2 && e.ColumnIndex == 3;
            if (showProgressBar && tag != null)
            {
                // The bar is inset 3 pixels on each side and is at least 20 wide. For example, an
                // 80-pixel cell gives a 74-pixel bar; a fill of 0.625 paints 46 pixels in brand
                // blue. Fills of 0.8 and above use SuccessGreen, and anything over 1 uses Danger,
                // with the bar clamped to full width.
                int barInset = 3;
                int barHeight = bounds.Height - 6;
                int barY = bounds.Y + 3;
                int barWidth = bounds.Width - barInset * 2;
                if (barWidth < 20) barWidth = 20;

                using (var track = new SolidBrush(PaletteTheme.Border))
                {
                    e.Graphics.FillRectangle(track, bounds.X + barInset, barY, barWidth, barHeight);
                }
                double fill = Math.Min(tag.FillPct, 1.0);
                int fillWidth = (int)(barWidth * fill);
                Color barColor = tag.FillPct > 1.0 ? PaletteTheme.Danger
                    : tag.FillPct >= 0.8 ? SuccessGreen
                    : BrandBlue;
                if (fillWidth > 0)
                {
                    using (var fillBrush = new SolidBrush(barColor))
                    {
                        e.Graphics.FillRectangle(fillBrush, bounds.X + barInset, barY, fillWidth, barHeight);
                    }
                }
                TextRenderer.DrawText(e.Graphics, e.SubItem.Text, _equipmentList.Font,
                    new Rectangle(bounds.X + barInset, bounds.Y, barWidth, bounds.Height),
                    PaletteTheme.Surface, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            else
            {
                TextRenderer.DrawText(e.Graphics, e.SubItem.Text, _equipmentList.Font,
                    bounds, e.Item.ForeColor, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.LeftAndRightPadding);
            }
        }

        /// <summary>
        /// Zooms to the item under the cursor. Clicks on empty space or on rows without an
        /// equipment tag do nothing.
        /// </summary>
        private void EquipmentList_MouseClick(object sender, MouseEventArgs e)
        {
            var hit = _equipmentList.HitTest(e.X, e.Y);
            if (hit.Item == null) return;

            var tag = hit.Item.Tag as EquipmentRowTag;
            if (tag?.Inv == null) return;

            ZoomToInverter(tag.Inv);
        }

        /// <summary>
        /// Starts from the item's cached insert point and prefers the live position when mId opens
        /// as a block reference. It then centres the current view there with a height of 200
        /// drawing units, keeping the aspect ratio. For example, a 400×300 view becomes 266.7×200.
        /// Any exception abandons the zoom without a message.
        /// </summary>
        private void ZoomToInverter(Inverter inv)
        {
            if (inv == null) return;
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            try
            {
                double x = inv.mInsertPt.X, y = inv.mInsertPt.Y;

                using (doc.LockDocument())
                {
                    using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        var br = tr.GetObject(inv.mId, OpenMode.ForRead) as BlockReference;
                        if (br != null)
                        {
                            x = br.Position.X;
                            y = br.Position.Y;
                        }
                        tr.Commit();
                    }

                    Editor ed = doc.Editor;
                    ViewTableRecord view = ed.GetCurrentView();
                    double aspect = view.Width / view.Height;
                    view.CenterPoint = new Point2d(x, y);
                    view.Height = 200;
                    view.Width = 200 * aspect;
                    ed.SetCurrentView(view);
                }
            }
            catch { }
        }

        /// <summary>
        /// Shows the count for the current mode. Because Activate calls it last, it also replaces
        /// the working message shown during a command.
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
            }
            else
            {
                _statusLabel.Text = $"✓ {_inverterCount} inverter(s) placed.";
                _statusLabel.ForeColor = SuccessGreen;
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Demo mode shows the sample table instead of sending a command. Otherwise it locks the
        /// buttons, subscribes for the refresh, then sends AddAllInverters.
        /// </summary>
        private void BtnAddAll_Click(object sender, EventArgs e)
        {
            Trace("BtnAddAll_Click entry");
            if (_commandInFlight) { Trace("BtnAddAll_Click return: _commandInFlight"); return; }
            if (PaletteController.Instance?.State?.DemoMode == true)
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
        /// Does nothing in demo mode. Otherwise it locks the buttons and starts one placement
        /// round.
        /// </summary>
        private void BtnPlaceOne_Click(object sender, EventArgs e)
        {
            if (_commandInFlight) return;
            if (PaletteController.Instance?.State?.DemoMode == true) return;
            LockActionButtons();
            StartPlaceOneSequence();
        }

        /// <summary>
        /// In central-collector mode, it sets the static BranchCmd.PendingPlaceAsL2 flag before the
        /// command is sent. After each refresh, if collectors are still below the
        /// SuggestedInverterCount setting, it locks the buttons and starts another round, so
        /// placements repeat until the count is reached or the user cancels. That check uses the
        /// setting directly, not the projected target used by RefreshModeVisibility. For example,
        /// with a target of 3, one placed collector starts another round.
        /// </summary>
        private void StartPlaceOneSequence()
        {
            if (_useL2)
            {
                ObteVio.Commands.BranchCmd.PendingPlaceAsL2 = true;
            }

            SubscribeCommandRefresh("AddInverter", () =>
            {
                if (_useL2)
                {
                    int target = ObteVio.Properties.Settings.Default.SuggestedInverterCount;
                    if (target > 0 && _l2Count < target)
                    {
                        LockActionButtons();
                        StartPlaceOneSequence();
                        return;
                    }
                }
            });
            SendCommand("AddInverter");
        }

        /// <summary>
        /// Tracks one run of expectedCommand and refreshes the panel once it is over. Each call
        /// keeps its own flags and stopwatch in locals captured by the local functions below.
        /// Matching start and end events drive the normal path. The Idle handler, also run by a
        /// timed poll, asks CommandRefreshFallback whether to refresh when those events are not
        /// seen. All paths meet in CompleteRefresh, which runs once. With no active document it
        /// returns without subscribing.
        /// </summary>
        private void SubscribeCommandRefresh(string expectedCommand, Action onRefreshed = null)
        {
            bool automation = false;
            bool started = false;
            double lastBusySeconds = 0;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            bool completed = false;
            bool endedNormally = false;
            bool cancelled = false;
            int idleCount = 0;
            IDisposable refreshDispatch = null;
            IDisposable refreshPoll = null;
            try
            {
                automation = Environment.GetEnvironmentVariable("BRANCH_AUTOMATION") == "1";
                Trace($"SubscribeCommandRefresh entry: expectedCommand={expectedCommand}");
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (automation)
                {
                    try
                    {
                        Trace($"SubscribeCommandRefresh document: expectedCommand={expectedCommand}, documentNull={doc == null}, name={doc?.Name}", automation);
                    }
                    catch
                    {
                    }
                }
                if (doc == null)
                {
                    return;
                }

                // Removes every event handler, each in its own try, and disposes the pending
                // dispatch and the poll. It may run twice, once when the command ends and again in
                // CompleteRefresh; the second removal has no effect.
                void DetachHandlers()
                {
                    try { doc.CommandWillStart -= CommandWillStartHandler; } catch { }
                    try { doc.CommandEnded -= CommandEndedHandler; } catch { }
                    try { doc.CommandCancelled -= CommandCancelledHandler; } catch { }
                    try { doc.CommandFailed -= CommandFailedHandler; } catch { }
                    try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= IdleHandler; } catch { }
                    refreshDispatch?.Dispose();
                    refreshPoll?.Dispose();
                }

                // Runs once, guarded by completed. It detaches handlers, prints any fallback
                // message, unlocks the buttons, calls Activate, and notifies the palette.
                // Unlocking comes before the follow-up callback because that callback may lock
                // again to start the next placement round. A cancelled command skips the callback.
                void CompleteRefresh(string message)
                {
                    Trace($"CompleteRefresh: message={message ?? "<null>"}", automation);
                    if (completed) return;
                    completed = true;

                    DetachHandlers();

                    if (message != null)
                    {
                        try { doc.Editor.WriteMessage($"\n{message}\n"); } catch { }
                    }
                    try { UnlockActionButtons(); } catch { }
                    try { Activate(); } catch (Exception ex) { ReportRefreshFailure(ex, "CommandRefresh"); }
                    try { PaletteController.Instance?.NotifyStepStateChanged(); } catch (Exception ex) { ReportRefreshFailure(ex, "CommandRefresh"); }
                    if (!cancelled)
                    {
                        try { onRefreshed?.Invoke(); } catch (Exception ex) { ReportRefreshFailure(ex, "CommandRefresh"); }
                    }
                }

                // Ignores other commands. For the expected command, it records that the start was
                // seen and resets the last-busy time to now.
                void CommandWillStartHandler(object s, CommandEventArgs ea)
                {
                    Trace($"CommandWillStart: GlobalCommandName={ea.GlobalCommandName}, matched={string.Equals(ea.GlobalCommandName, expectedCommand, StringComparison.OrdinalIgnoreCase)}", automation);
                    if (!string.Equals(ea.GlobalCommandName, expectedCommand, StringComparison.OrdinalIgnoreCase)) return;
                    started = true;
                    lastBusySeconds = clock.Elapsed.TotalSeconds;
                }

                // Ignores other commands and any event after completion or a first end. It
                // detaches handlers at once so the Idle fallback stops deciding, then defers
                // CompleteRefresh until the application is idle or the pump runs, with
                // RefreshFallbackMs as the fallback delay.
                void CommandEndedHandler(object s, CommandEventArgs ea)
                {
                    Trace($"CommandEnded: GlobalCommandName={ea.GlobalCommandName}, matched={string.Equals(ea.GlobalCommandName, expectedCommand, StringComparison.OrdinalIgnoreCase)}", automation);
                    if (!string.Equals(ea.GlobalCommandName, expectedCommand, StringComparison.OrdinalIgnoreCase)) return;
                    if (completed | endedNormally) return;
                    endedNormally = true;
                    DetachHandlers();
                    refreshDispatch = PaletteUiDispatch.RunOnceWhenIdleOrPumped(() => CompleteRefresh(null), RefreshFallbackMs, path => Trace($"refresh path={path}", automation));
                }

                void CommandCancelledHandler(object s, CommandEventArgs ea)
                {
                    Trace($"CommandCancelled: GlobalCommandName={ea.GlobalCommandName}, matched={string.Equals(ea.GlobalCommandName, expectedCommand, StringComparison.OrdinalIgnoreCase)}", automation);
                    // A cancelled or failed command refreshes the panel like a normal end, whether
                    // or not the command succeeded. A cancel also skips the follow-up callback.
                    if (string.Equals(ea.GlobalCommandName, expectedCommand, StringComparison.OrdinalIgnoreCase) && !(completed || endedNormally)) cancelled = true;
                    // Goes through CommandEndedHandler, which applies the same name check and
                    // once-only guard as a normal end.
                    CommandEndedHandler(s, ea);
                }

                // A failure does not set cancelled, so the follow-up callback still runs. In
                // central-collector mode, a failed AddInverter below the target starts another
                // placement round.
                void CommandFailedHandler(object s, CommandEventArgs ea)
                {
                    Trace($"CommandFailed: GlobalCommandName={ea.GlobalCommandName}, matched={string.Equals(ea.GlobalCommandName, expectedCommand, StringComparison.OrdinalIgnoreCase)}", automation);
                    CommandEndedHandler(s, ea);
                }

                // Runs from the application Idle event and from the 500 ms poll. It stops checking
                // once the command has ended. A disposed document throws into the catch, which
                // abandons the refresh.
                void IdleHandler(object s, EventArgs ea)
                {
                    if (completed || endedNormally) return;

                    try
                    {
                        if (doc.IsDisposed)
                        {
                            throw new ObjectDisposedException("Document");
                        }

                        if (automation)
                        {
                            idleCount++;
                            if (idleCount == 1 || idleCount % 30 == 0)
                            {
                                Trace($"OnIdle: callback={idleCount}, started={started}, ended={endedNormally}, commandInProgress={doc.CommandInProgress}", automation);
                            }
                        }

                        // Each busy tick moves the last-busy time forward. Decide receives the
                        // start and end flags, whether a command is running, the seconds since the
                        // last busy tick, and the total elapsed time. For example, at 4.2 s
                        // elapsed with the last busy tick at 1.0 s, the idle span is 3.2 s. A None
                        // result keeps waiting; any other result completes with a message naming
                        // the case.
                        double elapsed = clock.Elapsed.TotalSeconds;
                        bool commandBusy = !string.IsNullOrEmpty(doc.CommandInProgress);
                        if (commandBusy) lastBusySeconds = elapsed;
                        FallbackAction action = CommandRefreshFallback.Decide(started, endedNormally, commandBusy,
                            elapsed - lastBusySeconds, elapsed);
                        if (action == FallbackAction.None) return;

                        CompleteRefresh(action == FallbackAction.EndedWithoutNotification
                            ? $"[Equipment] refreshed after {expectedCommand} without CommandEnded"
                            : $"[Equipment] refreshed after {expectedCommand}: start not observed");
                    }
                    catch (Exception ex)
                    {
                        // If the document is unavailable, the refresh is marked completed and the
                        // buttons are unlocked without calling Activate.
                        completed = true;
                        DetachHandlers();
                        try { UnlockActionButtons(); } catch { }
                        Trace($"OnIdle: document unavailable, refresh abandoned ({ex.GetType().Name})", automation);
                    }
                }

                // Both the Idle event and the poll are attached. Whichever sees a finished command
                // first calls CompleteRefresh, and its completed flag stops the other.
                doc.CommandWillStart += CommandWillStartHandler;
                doc.CommandEnded += CommandEndedHandler;
                doc.CommandCancelled += CommandCancelledHandler;
                doc.CommandFailed += CommandFailedHandler;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += IdleHandler;
                refreshPoll = PaletteUiDispatch.StartPumpedPoll(() => IdleHandler(null, EventArgs.Empty), RefreshPollMs);
                Trace("SubscribeCommandRefresh subscribed: handlerCount=5 (4 command, 1 Idle)", automation);
            }
            catch (Exception ex)
            {
                Trace($"SubscribeCommandRefresh failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Sets the in-flight flag, disables the four main action buttons, and shows a working
        /// message. The Move and Position buttons stay enabled but check the flag.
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
        /// Clears the flag and re-enables the four main buttons. It leaves the status text as it
        /// is; Activate's RefreshStatusLabel replaces it.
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
        /// Focuses the AutoCAD main window, then queues the command on the active document. The two
        /// escape characters cancel any command in progress, and the trailing newline submits the
        /// name. The flags request activation, leave inactive documents alone, and suppress echo.
        /// The command runs after this handler returns.
        /// </summary>
        private void SendCommand(string commandName)
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Trace($"SendCommand: command={commandName}, documentNull={doc == null}");
            if (doc == null) return;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Focus();
            doc.SendStringToExecute("\x1b\x1b" + commandName + "\n", true, false, false);
        }
        #endregion
        /// <summary>
        /// Shows a fixed sample of MPPT assignments in a modal dialog. The first delegate builds
        /// the dialog content. The second runs afterwards: it sets _inverterCount to the canned
        /// unit count and calls Activate, whose demo branch then shows the canned success line
        /// because the count is above zero.
        /// </summary>
        private void ShowDemoInverterTable()
        {
            var canned = DemoModeController.Instance.GetCannedInverterResult();
            if (canned == null) return;

            NoFocusDemoModal.Show("Sample Inverter Assignment", new Size(560, 600), dlg =>
            {
                int y = 14;
                // Adds a full-width label at the running y position and moves y down by its height
                // plus 4, so controls stack in call order.
                Action<string, Font, Color> AddLabel = (text, font, color) =>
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
                    // Measures the text wrapped at 524 pixels to get the height the label needs,
                    // then adds 2 pixels.
                    var sz = TextRenderer.MeasureText(text, font, new Size(524, 0), TextFormatFlags.WordBreak);
                    lbl.Size = new Size(524, sz.Height + 2);
                    dlg.Controls.Add(lbl);
                    y += lbl.Height + 4;
                };

                AddLabel("Sample Inverter Assignment", PaletteTheme.StepTitle, TextPrimary);
                y += 4;
                AddLabel($"Inverter: {canned.PrimaryInverterName} ({canned.InverterCount} unit, {canned.Mppts.Length} MPPTs)",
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
                foreach (var m in canned.Mppts)
                {
                    var item = new ListViewItem(m.InverterTag);
                    item.SubItems.Add(m.StringCount.ToString());
                    item.SubItems.Add(m.StringIscAmps.ToString("F2"));
                    item.SubItems.Add(m.ContinuousAmps.ToString("F2"));
                    item.SubItems.Add(m.MpptMaxAmps.ToString("F0"));
                    item.SubItems.Add(m.Margin);
                    // Colours rows by the start of the Margin text: OK green, TIGHT amber, OVER
                    // danger. Any other prefix keeps the default colour.
                    if (m.Margin.StartsWith("OK")) item.ForeColor = SuccessGreen;
                    else if (m.Margin.StartsWith("TIGHT")) item.ForeColor = WarnAmber;
                    else if (m.Margin.StartsWith("OVER")) item.ForeColor = PaletteTheme.Danger;
                    lv.Items.Add(item);
                }
                dlg.Controls.Add(lv);
                y += lv.Height + 8;

                AddLabel(canned.NecCitation, PaletteTheme.Helper, TextSecondary);
                y += 4;

                var sep = new Panel
                {
                    Location = new Point(18, y),
                    Size = new Size(524, 32),
                    BackColor = PaletteTheme.SurfaceSubtle
                };
                sep.Controls.Add(new Label
                {
                    Text = "Sample project - fixed data for walkthrough.",
                    Font = PaletteTheme.Helper,
                    ForeColor = TextSecondary,
                    Location = new Point(8, 4),
                    Size = new Size(508, 24)
                });
                dlg.Controls.Add(sep);
                y += sep.Height + 8;

                // Placed 114 pixels from the right and 44 from the bottom of the client area, and
                // anchored there. Making it the AcceptButton lets Enter close the dialog.
                var btnOk = new Button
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
                PaletteTheme.StylePrimary(btnOk);
                btnOk.FlatAppearance.BorderSize = 0;
                btnOk.Click += (s2, e2) => dlg.Close();
                dlg.AcceptButton = btnOk;
                dlg.Controls.Add(btnOk);
            },
            () =>
            {
                // The canned count makes Activate's demo branch report the sample inverters as
                // placed.
                _inverterCount = canned.InverterCount;
                try { Activate(); } catch { }
            });
        }
    }
}
