/*
 * Drives the combiner step of the palette: it reads the setting that turns combiner placement on,
 * counts inverters, L2 collectors and assigned strings in the active AutoCAD drawing, and shows
 * progress, a per-box list and a SKU readout. Action buttons queue AutoCAD commands; each first
 * sets a shared in-flight flag and arms a one-shot listener. When the matching command ends, is
 * cancelled or fails, that listener unlocks the buttons and reruns Activate at the next Idle.
 * Activate is the only place the count fields behind CanAdvance and the displays are set. Resizing
 * writes box input counts directly, either one size for every L1 box or a per-box plan matched by
 * list index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using ObteVio.CombinerPlacement;

namespace ObteVio.Palette.Steps
{
    using Rectangle = System.Drawing.Rectangle;
    /// <summary>
    /// Step 5 panel: Place and configure L1/L2 combiner boxes.
    /// When UseL2Collectors is OFF (standard inverters), this step is a pass-through.
    /// When ON, it walks the L1 combiner placement flow:
    ///   Matches docked toolbar: triggers AddAllInverters for auto-placement.
    /// Updates live when gInverterList changes via CommandEnded handlers.
    /// </summary>
    public class CombinerStepPanel : UserControl, IStepPanel
    {
        /// <summary>
        /// Color is a struct, so each alias copies the theme value once, when the type is first
        /// used. A later change to PaletteTheme will not reach these fields.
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
        /// Returned by <see cref="ApplyPerBoxSkus"/> when the sizing plan no
        /// longer matches the drawing; no box is changed in that case.
        /// </summary>
        private const int PerBoxApplyStale = -1;

        // Live state
        private int _combinerCount = 0;
        /// <summary>
        /// Both counts are set only in Activate. _combinerCount is the size of gInverterList and
        /// _l2Count the size of gL2CollectorList, each taken as 0 when its list is null.
        /// </summary>
        private int _l2Count = 0;
        /// <summary>
        /// This is a snapshot taken in Activate. CanAdvance and HasDrawingPrerequisites read the
        /// setting again on each call instead of using this field.
        /// </summary>
        private bool _useL2;

        // Reentrancy guard: set to true while a button-click-triggered AutoCAD
        // command is in flight. LockActionButtons / UnlockActionButtons toggle
        // this and also disable the action buttons so rapid clicks cannot
        // queue up duplicate commands. SubscribeCommandRefresh clears the lock
        // and re-enables buttons when the command completes.
        private bool _commandInFlight;

        // UI references
        private Label _modeIndicator;
        /// <summary>
        /// Every reference below is assigned once in BuildLayout, which the constructor runs, and
        /// none is reassigned afterwards.
        /// </summary>
        private PlacementGuideCard _placementGuide;
        private Button _btnAutoPlace;
        private Button _btnPlaceOne;
        private Button _btnOptions;
        private Panel _progressCard;
        private ProgressBarPanel _progressBar;
        private Label _progressDetail;
        private FlowLayoutPanel _countPills;
        private Label _pillL1;
        private Label _pillUnassigned;
        private Button _btnAssign;
        private Button _btnBalance;
        private Label _equipmentSectionHeader;
        private ListView _equipmentList;
        private Label _skuSectionHeader;
        private Label _skuReadoutLabel;
        private Button _btnResizeCombiners;
        private Label _statusLabel;

        public string StepName => "Combiners";
        public string StepNumber => "5";
        public UserControl Control => this;
        public StepStatus Status { get; set; }

        /// <summary>
        /// Reads the setting live, so switching L2 mode off lets the wizard advance even before
        /// Activate has run again.
        /// </summary>
        public bool CanAdvance
        {
            get
            {
                // When L2 mode is off, there are no combiners to place.
                if (!Properties.Settings.Default.UseL2Collectors)
                    return true;
                // With L2 mode on, this relies on _combinerCount from the last Activate. An empty
                // or never-read inverter list blocks Next.
                return _combinerCount > 0;
            }
        }

        /// <summary>
        /// L2 mode OFF: no prerequisite.
        /// L2 mode ON: at least one inverter must be placed in the drawing.
        /// </summary>
        public bool HasDrawingPrerequisites()
        {
            // The same live setting check as CanAdvance: with L2 mode off there is nothing to
            // require from the drawing.
            if (!Properties.Settings.Default.UseL2Collectors)
                return true;
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return false;
                // GetAllInverters is called first so gInverterList reflects the drawing at this
                // moment rather than at the last Activate. If the handler is null, the existing
                // list is counted as it stands.
                App.gDocumentEventHandler?.GetAllInverters(doc);
                // Any placed inverter counts here.
                return (App.gInverterList?.Count ?? 0) > 0;
            }
            catch (Exception ex)
            {
                // The active document is fetched again with a null-conditional because the failure
                // may have come from there. The message goes to the AutoCAD command line, tagged
                // with StepName.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                    $"\n[Palette/{StepName}] prerequisite check failed: {ex.GetType().Name}: {ex.Message}\n");
                return false;
            }
        }

        /// <summary>
        /// The panel fills its host and builds every control before PaletteTheme.Apply runs, so any
        /// control Apply restyles already exists at that point.
        /// </summary>
        public CombinerStepPanel()
        {
            BackColor = PaletteTheme.Surface;
            Dock = DockStyle.Fill;
            BuildLayout();
            PaletteTheme.Apply(this);
        }

        private void BuildLayout()
        {
            // The outer panel supplies the scrollbar, while the flow inside grows and shrinks with
            // its content. A tall step then scrolls instead of clipping.
            Panel outerPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true };

            // TopDown with wrapping off keeps every control in one vertical column in the order
            // added below, and that order is the on-screen order.
            FlowLayoutPanel flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(12, 8, 12, 8),
            };

            Label descLabel = new Label
            {
                Text = "Place L1 combiner boxes between strings and central inverters, assign strings, and balance distribution.",
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Margin = new Padding(0, 0, 0, 6),
            };
            flow.Controls.Add(descLabel);

            _modeIndicator = new Label
            {
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 6),
            };
            flow.Controls.Add(_modeIndicator);

            // The guide starts hidden. RefreshPlacementGuide fills in its counts and shows it once
            // Activate runs with L2 mode on.
            _placementGuide = new PlacementGuideCard
            {
                Margin = new Padding(0, 0, 0, 6),
                Visible = false,
            };
            flow.Controls.Add(_placementGuide);

            // Primary placement actions - two buttons matching AutoCAD docked
            // toolbar: "Auto Place" (AddAllInverters) + "Place One" (AddInverter).
            _btnAutoPlace = new Button
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4),
                MinimumSize = new Size(0, 28),
                Text = "Auto-Place Combiners",
                Size = new Size(190, 32),
                FlatStyle = FlatStyle.Flat,
                Font = PaletteTheme.SectionHeader,
                ForeColor = PaletteTheme.OnPrimary,
                BackColor = BrandBlue,
                Margin = new Padding(0, 4, 0, 2),
            };
            // BorderSize 0 removes the flat-style outline, so the filled button is drawn with its
            // back colour only.
            _btnAutoPlace.FlatAppearance.BorderSize = 0;
            _btnAutoPlace.Click += BtnAutoPlace_Click;
            PaletteHelpText.Set(_btnAutoPlace,
                "Automatically place L1 combiner boxes between strings and central inverters.", null);
            flow.Controls.Add(_btnAutoPlace);

            // Holds Place Combiner and Options on one horizontal line under the primary button.
            FlowLayoutPanel placeRow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Margin = new Padding(0, 2, 0, 6),
            };

            _btnPlaceOne = new Button
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4),
                MinimumSize = new Size(0, 28),
                Text = "Place Combiner",
                Size = new Size(130, 26),
                FlatStyle = FlatStyle.Flat,
                Font = PaletteTheme.Helper,
                ForeColor = BrandBlue,
                Margin = new Padding(0, 0, 6, 0),
            };
            _btnPlaceOne.FlatAppearance.BorderColor = BrandBlue;
            _btnPlaceOne.Click += BtnPlaceOne_Click;
            PaletteHelpText.Set(_btnPlaceOne, "Place one combiner box in the drawing.", null);
            placeRow.Controls.Add(_btnPlaceOne);

            _btnOptions = new Button
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4),
                MinimumSize = new Size(0, 28),
                Text = "Options",
                Size = new Size(80, 26),
                FlatStyle = FlatStyle.Flat,
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                Margin = new Padding(0, 0, 0, 0),
            };
            _btnOptions.FlatAppearance.BorderColor = CardBorder;
            // Options queues its command without LockActionButtons or SubscribeCommandRefresh, so
            // it neither checks nor sets the in-flight flag and causes no refresh when it ends.
            _btnOptions.Click += (s, e) => SendCommand("BranchOptions");
            PaletteHelpText.Set(_btnOptions, "Open Branch options for combiner and equipment settings.", null);
            placeRow.Controls.Add(_btnOptions);
            flow.Controls.Add(placeRow);

            // String assignment progress block: L1 count + unassigned.
            _progressCard = new Panel
            {
                Size = new Size(440, 82),
                BackColor = CardBg,
                Margin = new Padding(0, 0, 0, 6),
                Visible = false,
            };
            // The card draws its own one-pixel border through PaintCardBorder rather than using a
            // BorderStyle.
            _progressCard.Paint += PaintCardBorder;
            _progressCard.Controls.Add(new Label
            {
                Text = "STRING ASSIGNMENT",
                Font = PaletteTheme.SectionHeader,
                ForeColor = TextSecondary,
                Location = new Point(10, 6),
                AutoSize = true,
            });
            _progressBar = new ProgressBarPanel
            {
                Location = new Point(10, 24),
                Size = new Size(420, 14),
                ParentBgColor = CardBg,
            };
            _progressCard.Controls.Add(_progressBar);
            _progressDetail = new Label
            {
                Font = PaletteTheme.Helper,
                ForeColor = TextPrimary,
                Location = new Point(10, 42),
                AutoSize = true,
            };
            _progressCard.Controls.Add(_progressDetail);

            _countPills = new FlowLayoutPanel
            {
                Location = new Point(8, 60),
                Size = new Size(420, 20),
                FlowDirection = FlowDirection.LeftToRight,
                BackColor = CardBg,
            };
            // Placeholder texts only; RefreshProgress rewrites both pills on each Activate.
            _pillL1 = MakePill("Combiners: 0");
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
                Margin = new Padding(0, 2, 0, 2),
                Visible = false,
            };
            _btnAssign.FlatAppearance.BorderColor = BrandBlue;
            // Same sequence as the other command buttons: ignore the click while a command is in
            // flight, lock, arm the listener, then queue the command. The listener is attached
            // before the command is queued, so its end cannot be missed.
            _btnAssign.Click += (s, e) =>
            {
                if (_commandInFlight) return;
                LockActionButtons();
                SubscribeCommandRefresh("AssignStrings");
                SendCommand("AssignStrings");
            };
            PaletteHelpText.Set(_btnAssign, "Assign strings to placed combiner boxes.", null);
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
                Margin = new Padding(0, 2, 0, 4),
                Visible = false,
            };
            _btnBalance.FlatAppearance.BorderColor = BrandBlue;
            _btnBalance.Click += (s, e) =>
            {
                if (_commandInFlight) return;
                LockActionButtons();
                SubscribeCommandRefresh("InvBalance");
                SendCommand("InvBalance");
            };
            PaletteHelpText.Set(_btnBalance, "Balance combiner string assignments across MPPT inputs.", null);
            flow.Controls.Add(_btnBalance);

            _equipmentSectionHeader = new Label
            {
                Text = "PLACED COMBINERS",
                Font = PaletteTheme.SectionHeader,
                ForeColor = TextSecondary,
                AutoSize = true,
                Margin = new Padding(0, 8, 0, 4),
                Visible = false,
            };
            flow.Controls.Add(_equipmentSectionHeader);

            // OwnerDraw hands row painting to the DrawItem and DrawSubItem handlers so the Fill
            // column can show a bar.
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
                OwnerDraw = true,
            };
            // Column order matters: EquipmentList_DrawSubItem treats index 0 specially and draws
            // the bar in index 2. The item text lands in column 0 and each SubItems.Add fills the
            // next column in order.
            _equipmentList.Columns.Add("#", 44);
            _equipmentList.Columns.Add("Strings", 52);
            _equipmentList.Columns.Add("Fill", 80);
            _equipmentList.Columns.Add("Zone", 100);
            _equipmentList.Columns.Add("Location", 100);
            // Unnamed narrow column for the arrow glyph added to each row. A click anywhere on a
            // row, not only here, zooms to that box.
            _equipmentList.Columns.Add("", 36);
            // Headers keep the system look; only the rows are custom drawn.
            _equipmentList.DrawColumnHeader += (s, e) => e.DrawDefault = true;
            _equipmentList.DrawItem += EquipmentList_DrawItem;
            _equipmentList.DrawSubItem += EquipmentList_DrawSubItem;
            _equipmentList.MouseClick += EquipmentList_MouseClick;
            flow.Controls.Add(_equipmentList);

            // SKU readout: combiner count, input size and worst-box fill.
            // The "Resize combiners…" button opens the hardware SKU dialog;
            // the label refreshes after the value is applied.
            _skuSectionHeader = new Label
            {
                Text = "COMBINER SKU",
                Font = PaletteTheme.SectionHeader,
                ForeColor = TextSecondary,
                AutoSize = true,
                Margin = new Padding(0, 8, 0, 4),
                Visible = false,
            };
            flow.Controls.Add(_skuSectionHeader);

            _skuReadoutLabel = new Label
            {
                Font = PaletteTheme.Helper,
                ForeColor = TextPrimary,
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Margin = new Padding(0, 0, 0, 4),
                Visible = false,
            };
            flow.Controls.Add(_skuReadoutLabel);

            _btnResizeCombiners = new Button
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 4),
                MinimumSize = new Size(0, 28),
                Text = "Resize combiners…",
                Size = new Size(150, 28),
                FlatStyle = FlatStyle.Flat,
                Font = PaletteTheme.Helper,
                ForeColor = BrandBlue,
                Margin = new Padding(0, 0, 0, 4),
                Visible = false,
            };
            _btnResizeCombiners.FlatAppearance.BorderColor = BrandBlue;
            _btnResizeCombiners.Click += BtnResizeCombiners_Click;
            PaletteHelpText.Set(_btnResizeCombiners, "Resize placed combiner boxes to match the required string input count.", null);
            flow.Controls.Add(_btnResizeCombiners);

            _statusLabel = new Label
            {
                Text = "",
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Margin = new Padding(0, 4, 0, 0),
            };
            flow.Controls.Add(_statusLabel);

            // Width-limited controls track the flow's client width minus its padding. For example,
            // a client width of 464 with 12 px padding on each side gives 440, and the progress
            // bar gets 420 to leave 10 px on each side inside the card.
            flow.SizeChanged += (s, e) =>
            {
                int w = flow.ClientSize.Width - flow.Padding.Horizontal;
                descLabel.MaximumSize = new Size(w, 0);
                _statusLabel.MaximumSize = new Size(w, 0);
                if (_placementGuide != null)
                {
                    _placementGuide.Width = w;
                    _placementGuide.SetBarWidth(w);
                }
                if (_progressCard != null)
                {
                    _progressCard.Width = w;
                    if (_progressBar != null)
                        _progressBar.Width = w - 20;
                }
                if (_equipmentList != null) _equipmentList.Width = w;
            };

            outerPanel.Controls.Add(flow);
            Controls.Add(outerPanel);
        }

        /// <summary>
        /// Shared Paint handler for card panels. It ignores senders that are not a Panel.
        /// </summary>
        private void PaintCardBorder(object sender, PaintEventArgs e)
        {
            Panel p = sender as Panel;
            if (p == null) return;
            // Width - 1 and Height - 1 keep the right and bottom edges inside the client area; a
            // rectangle the full size would draw those edges one pixel outside it.
            using (Pen pen = new Pen(CardBorder))
                e.Graphics.DrawRectangle(pen, 0, 0, p.Width - 1, p.Height - 1);
        }

        /// <summary>
        /// Builds a padded, auto-sized label used as a count pill. Its text and colours are changed
        /// later in RefreshProgress.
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
                Margin = new Padding(0, 0, 4, 0),
            };
        }

        /// <summary>
        /// Called whenever the step is shown and again by the command listener after each command.
        /// It takes one of three paths: demo mode, L2 mode off, or a full re-read of the drawing.
        /// </summary>
        public void Activate()
        {
            // The demo path zeroes both counts without touching the drawing, so CanAdvance depends
            // only on the setting here.
            if (PaletteController.Instance?.State?.DemoMode == true)
            {
                _useL2 = Properties.Settings.Default.UseL2Collectors;
                _combinerCount = 0;
                _l2Count = 0;
                _modeIndicator.Text = "Sample project - combiner walkthrough not yet wired for demo mode.";
                _statusLabel.Text = "Click Next to skip combiner placement in the sample project.";
                _btnAutoPlace.Enabled = false;
                SetL2SectionsVisible(false);
                return;
            }
            // The setting is cached before branching, so later refreshes in this call agree with
            // the mode that was read.
            _useL2 = Properties.Settings.Default.UseL2Collectors;

            // Pass-through mode: every L2 section is hidden and only the mode text and an empty
            // status remain. Counts are left as they were.
            if (!_useL2)
            {
                _modeIndicator.Text = "L1/L2 mode is OFF. This step is a pass-through - click Next to continue.";
                _modeIndicator.ForeColor = WarnAmber;
                _statusLabel.Text = "";
                _btnAutoPlace.Visible = false;
                SetL2SectionsVisible(false);
                return;
            }

            // Any exception in the drawing read leaves the visible state as it was before this
            // call and only restores layout.
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;

                // Layout is suspended across the many visibility and text changes below and
                // resumed once at the end.
                SuspendLayout();

                // Repopulate the shared inverter list before counting, so the counts match the
                // drawing and not an earlier read.
                App.gDocumentEventHandler?.GetAllInverters(doc);
                _combinerCount = App.gInverterList?.Count ?? 0;
                _l2Count = App.gL2CollectorList?.Count ?? 0;

                int assigned = 0;
                int total = 0;

                // The palette is modeless, so the document is locked before any transaction is
                // started from this UI code.
                using (doc.LockDocument())
                {
                    Database db = doc.Database;
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        // Refresh inverter cable connections
                        if (App.gInverterList != null)
                        {
                            // Cable links are refreshed for each inverter. A failure on one
                            // inverter is ignored so the rest still update, and the transaction is
                            // committed afterwards.
                            foreach (Inverter inv in App.gInverterList)
                            {
                                try { inv.FindConnectedCables(db, tr); }
                                catch { }
                            }
                        }
                        tr.Commit();
                    }

                    // Count strings assigned to any combiner box.
                    if (App.gInverterList != null)
                    {
                        // Assigned strings are the sum of every inverter's mStrings count, with
                        // null lists counting as 0.
                        foreach (Inverter inv in App.gInverterList)
                            assigned += inv.mStrings?.Count ?? 0;
                    }

                    // Total = every string polyline on the string layer in model space.
                    string stringLayer = new DrawingProperties().Default?.StringLayer;
                    if (!string.IsNullOrEmpty(stringLayer))
                    {
                        try
                        {
                            using (Transaction tr2 = db.TransactionManager.StartTransaction())
                            {
                                BlockTableRecord modelSpace = (BlockTableRecord)tr2.GetObject(
                                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                                // Every model-space entity is opened, but only Polyline entities
                                // on the string layer, compared case-insensitively, are counted.
                                // Any failure during the scan leaves total at whatever it had
                                // reached.
                                foreach (ObjectId id in modelSpace)
                                {
                                    Entity ent = (Entity)tr2.GetObject(id, OpenMode.ForRead);
                                    if (string.Equals(ent.Layer, stringLayer, StringComparison.OrdinalIgnoreCase)
                                        && ent is Polyline)
                                        total++;
                                }
                                tr2.Commit();
                            }
                        }
                        catch { }
                    }
                    // Keeps total at least as large as assigned so the progress fraction never
                    // exceeds 1. For example, 12 assigned with 10 polylines found becomes 12 of
                    // 12, shown as 100%.
                    if (total < assigned) total = assigned;
                }

                // SetL2SectionsVisible runs first because it hides the list and SKU sections,
                // which the later refresh methods may show again.
                SetL2SectionsVisible(true);
                RefreshModeIndicator();
                RefreshPlacementGuide();
                RefreshAutoPlaceButton();
                RefreshProgress(assigned, total);
                RefreshEquipmentList();
                RefreshSkuSection();
                // This must follow RefreshAutoPlaceButton. When no L2 inverters exist,
                // RefreshStatusLabel returns early, so the amber warning written there is kept.
                RefreshStatusLabel();

                ResumeLayout(true);
            }
            catch (Exception)
            {
                // ResumeLayout(false) undoes the suspend without forcing a layout pass.
                ResumeLayout(false);
            }
        }

        /// <summary>
        /// Nothing is torn down here. Any listener armed by SubscribeCommandRefresh stays attached
        /// until its command ends, is cancelled or fails.
        /// </summary>
        public void Deactivate()
        {
        }

        /// <summary>
        /// The first six controls follow the argument. The equipment list, SKU header, readout and
        /// resize button are hidden in both cases; RefreshEquipmentList and RefreshSkuSection show
        /// them when combiners exist.
        /// </summary>
        private void SetL2SectionsVisible(bool visible)
        {
            _placementGuide.Visible = visible;
            _btnAutoPlace.Visible = visible;
            _btnPlaceOne.Visible = visible;
            _progressCard.Visible = visible;
            _btnAssign.Visible = visible;
            _btnBalance.Visible = visible;
            _equipmentSectionHeader.Visible = false;
            _equipmentList.Visible = false;
            _skuSectionHeader.Visible = false;
            _skuReadoutLabel.Visible = false;
            _btnResizeCombiners.Visible = false;
        }

        /// <summary>
        /// Both numbers come from the counts set in Activate just before this runs.
        /// </summary>
        private void RefreshModeIndicator()
        {
            _modeIndicator.Text = $"L1/L2 mode: ON - {_l2Count} central inverter(s), {_combinerCount} combiner(s).";
            _modeIndicator.ForeColor = TextPrimary;
        }

        private void RefreshPlacementGuide()
        {
            // The target comes from a stored setting and the current count from _combinerCount.
            // Each RefreshGuide call redraws the guide with the values set just above.
            int suggested = Properties.Settings.Default.SuggestedCombinerCount;
            _placementGuide.TargetCount = suggested;
            _placementGuide.CurrentCount = _combinerCount;
            _placementGuide.ItemLabel = "combiner";
            _placementGuide.ShowTip = true;
            _placementGuide.TipText = "Auto-place uses alley detection and NEC Vdrop validation. Or place manually for precise control.";
            _placementGuide.Visible = true;
            _placementGuide.RefreshGuide();
        }

        /// <summary>
        /// Auto-place depends on L2 inverters only; the combiner count plays no part here.
        /// </summary>
        private void RefreshAutoPlaceButton()
        {
            // Primary placement action requires L2 inverters to exist.
            // When none are present, disable the action and surface guidance.
            bool hasL2 = _l2Count > 0;
            // With L2 inverters present the button is enabled in brand blue. Without them it is
            // disabled and grey, and the status label explains why.
            _btnAutoPlace.Enabled = hasL2;
            _btnAutoPlace.BackColor = hasL2 ? BrandBlue : PaletteTheme.Border;
            _btnAutoPlace.ForeColor = hasL2 ? PaletteTheme.Surface : TextSecondary;

            if (!hasL2)
            {
                _statusLabel.Text = "No L2 inverters found. Go back to Step 4 and place central inverters first.";
                _statusLabel.ForeColor = WarnAmber;
            }
        }

        /// <summary>
        /// Shows the card and the Assign and Balance buttons once either combiners or strings
        /// exist. For example, 30 assigned of 40 gives 75%, 10 unassigned and a blue bar; at 100%
        /// the bar and text turn green.
        /// </summary>
        private void RefreshProgress(int assigned, int total)
        {
            bool haveSomething = _combinerCount > 0 || total > 0;
            _progressCard.Visible = haveSomething;
            _btnAssign.Visible = haveSomething;
            _btnBalance.Visible = haveSomething;

            if (!haveSomething) return;

            // Math.Max guards against a negative count, although Activate already keeps total at
            // least equal to assigned.
            int unassigned = Math.Max(0, total - assigned);
            double pct = total > 0 ? (double)assigned / total : 0;

            _progressBar.Fraction = pct;
            _progressBar.BarColor = pct >= 1.0 ? SuccessGreen : BrandBlue;
            _progressBar.Invalidate();

            _progressDetail.Text = total > 0
                ? $"{assigned} / {total} strings assigned ({pct:P0})"
                : "No strings in drawing yet";
            _progressDetail.ForeColor = pct >= 1.0 ? SuccessGreen : TextPrimary;

            _pillL1.Text = $"Combiners: {_combinerCount}";
            _pillL1.BackColor = _combinerCount > 0 ? PaletteTheme.SurfaceSubtle : PillBg;
            _pillUnassigned.Text = $"Unassigned: {unassigned}";
            _pillUnassigned.BackColor = unassigned > 0 ? PaletteTheme.SurfaceSubtle : PaletteTheme.SurfaceSubtle;
            _pillUnassigned.ForeColor = unassigned > 0 ? WarnAmber : SuccessGreen;

            // The card is fitted to its contents: the pill row at y 60 with height 20 gives a
            // bottom of 80, so the card becomes 84 high.
            _progressCard.Height = _countPills.Bottom + 4;
        }

        /// <summary>
        /// Rebuilds one row per inverter from gInverterList. The list is cleared and hidden when
        /// there are no combiners.
        /// </summary>
        private void RefreshEquipmentList()
        {
            bool visible = _combinerCount > 0;
            _equipmentSectionHeader.Visible = visible;
            _equipmentList.Visible = visible;
            if (!visible)
            {
                _equipmentList.Items.Clear();
                return;
            }
            // Fallback capacity is MPPT count times strings per MPPT, for example 4 × 6 = 24. A
            // product of 0 or less is forced to 1 so the fill ratio always has a positive
            // denominator.
            int editableSpmppt = Properties.Settings.Default.NumMppt * Properties.Settings.Default.StringsPerMppt;
            if (editableSpmppt <= 0) editableSpmppt = 1;

            _equipmentList.BeginUpdate();
            try
            {
                _equipmentList.Items.Clear();
                if (App.gInverterList != null)
                {
                    // Rows are sorted by mNumber so their order is stable across refreshes,
                    // whatever order the global list is in.
                    foreach (Inverter inv in App.gInverterList.OrderBy(i => i.mNumber))
                    {
                        int strings = inv.mStrings?.Count ?? 0;
                        int cap = editableSpmppt;
                        // A box with its own input count set uses that as capacity. For example, 7
                        // strings on an 8-input box shows 7/8 with a fill of 0.875.
                        if (inv.BoxInputCount > 0) cap = inv.BoxInputCount;
                        string fillText = $"{strings}/{cap}";
                        double fillPct = cap > 0 ? (double)strings / cap : 0.0;
                        string zoneText = !string.IsNullOrEmpty(inv.ElectricalZoneName) ? inv.ElectricalZoneName : "-";
                        string locText = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            "({0:F0},{1:F0})", inv.mInsertPt.X, inv.mInsertPt.Y);

                        ListViewItem item = new ListViewItem(inv.DisplayName);
                        item.SubItems.Add(strings.ToString());
                        item.SubItems.Add(fillText);
                        item.SubItems.Add(zoneText);
                        item.SubItems.Add(locText);
                        item.SubItems.Add("➜");
                        // The tag carries the inverter for click-to-zoom and the raw fill ratio
                        // for the bar painter, so neither has to parse the cell text.
                        item.Tag = new EquipmentRowTag { Inv = inv, FillPct = fillPct };
                        _equipmentList.Items.Add(item);
                    }
                }

                // Height is 20 px per row plus 28 for the header, clamped to 60–240. For example,
                // 5 rows give 128, and 11 rows give 248, which is cut to 240.
                int h = _equipmentList.Items.Count * 20 + 28;
                _equipmentList.Height = Math.Min(Math.Max(h, 60), 240);
            }
            finally
            {
                _equipmentList.EndUpdate();
            }
        }

        /// <summary>
        /// Shows one uniform input size for all combiners, taken from the CombinerBoxConnections
        /// setting, next to the average assigned strings per box.
        /// </summary>
        private void RefreshSkuSection()
        {
            // OUTPUT SKU readout is combiner-only: a uniform SKU for every
            // combiner, value = Properties.Settings.Default.CombinerBoxConnections.
            int combinerCount = _combinerCount;
            int skuTarget = Properties.Settings.Default.CombinerBoxConnections;

            // Assigned strings per combiner, rounded up, read from inv.mStrings.Count.
            int totalAssigned = 0;
            if (App.gInverterList != null)
                foreach (Inverter inv in App.gInverterList)
                    totalAssigned += inv.mStrings?.Count ?? 0;
            // Integer ceiling division. For example, 23 strings over 4 combiners gives (23 + 3) /
            // 4 = 6 per box; with 0 combiners the result is 0.
            int stringsPerCombiner = combinerCount > 0
                ? (totalAssigned + combinerCount - 1) / combinerCount : 0;

            // The section appears only when combiners exist and a positive size is configured.
            // Otherwise the header, readout and resize button are all hidden.
            bool visible = combinerCount > 0 && skuTarget > 0;
            _skuSectionHeader.Visible = visible;
            _skuReadoutLabel.Visible = visible;
            _btnResizeCombiners.Visible = visible;

            if (visible)
            {
                // Utilisation is the per-box figure against the configured size. For example, 6 of
                // 8 gives 75%.
                double utilizationPct = (stringsPerCombiner > 0 && skuTarget > 0)
                    ? 100.0 * stringsPerCombiner / skuTarget : 0;

                _skuReadoutLabel.Text = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "{0} combiner(s) × {1}-input  •  worst box {2}/{1} ({3:F0}%)",
                    combinerCount, skuTarget,
                    stringsPerCombiner, utilizationPct);
                // Amber marks a per-box figure above the configured size, such as 9 against an
                // 8-input box.
                _skuReadoutLabel.ForeColor = stringsPerCombiner > skuTarget ? WarnAmber : TextPrimary;
            }
        }

        /// <summary>
        /// Sets the closing status line once the counts are known.
        /// </summary>
        private void RefreshStatusLabel()
        {
            // With no L2 inverters the status label is left as RefreshAutoPlaceButton set it.
            if (_l2Count == 0) return;
            if (_combinerCount > 0)
            {
                _statusLabel.Text = $"✓ {_combinerCount} combiner(s) placed. Assign strings and click Next.";
                _statusLabel.ForeColor = SuccessGreen;
            }
            else
            {
                _statusLabel.Text = "Click Auto-Place Combiners or place manually.";
                _statusLabel.ForeColor = TextSecondary;
            }
        }

        private void EquipmentList_DrawItem(object sender, DrawListViewItemEventArgs e)
        {
        }

        /// <summary>
        /// Paints each cell by hand. The Fill column gets a proportional bar and every other column
        /// gets plain text on the row background.
        /// </summary>
        private void EquipmentList_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            Rectangle itemBounds = e.SubItem.Bounds;
            // For column 0, WinForms reports the sub-item bounds as the whole row, so the
            // rectangle is narrowed to the first column's width.
            if (e.ColumnIndex == 0)
            {
                itemBounds = new Rectangle(e.Bounds.X, e.Bounds.Y,
                    _equipmentList.Columns[0].Width, e.Bounds.Height);
            }

            // Selected rows are filled with the primary colour and others with the list
            // background, cell by cell.
            using (SolidBrush bgBrush = new SolidBrush(
                    e.Item.Selected ? PaletteTheme.Primary : _equipmentList.BackColor))
            {
                e.Graphics.FillRectangle(bgBrush, itemBounds);
            }

            // Fill bar (sub-item column index 2 = "Fill" column)
            if (e.ColumnIndex == 2)
            {
                EquipmentRowTag tag = e.Item.Tag as EquipmentRowTag;
                if (tag != null)
                {
                    // The bar is inset 3 px on each side and 3 px top and bottom. For example, an
                    // 80 × 20 cell gives a 74 × 14 bar at y + 3, and the width never drops below
                    // 20.
                    int barPadX = 3;
                    int barH = itemBounds.Height - 6;
                    int barY = itemBounds.Y + 3;
                    int barW = itemBounds.Width - barPadX * 2;
                    if (barW < 20) barW = 20;

                    // Background
                    using (SolidBrush bgBrush = new SolidBrush(PaletteTheme.Border))
                    {
                        e.Graphics.FillRectangle(bgBrush, itemBounds.X + barPadX, barY, barW, barH);
                    }

                    // Fill (clamped to 100%)
                    double pct = Math.Min(tag.FillPct, 1.0);
                    int fillW = (int)(barW * pct);
                    // Over capacity is danger, 80% or more is the success colour, and anything
                    // lower is brand blue.
                    Color fillColor = tag.FillPct > 1.0
                        ? PaletteTheme.Danger
                        : tag.FillPct >= 0.8 ? SuccessGreen : BrandBlue;
                    if (fillW > 0)
                    {
                        using (SolidBrush fillBrush = new SolidBrush(fillColor))
                        {
                            e.Graphics.FillRectangle(fillBrush, itemBounds.X + barPadX, barY, fillW, barH);
                        }
                    }

                    // Label
                    TextRenderer.DrawText(
                        e.Graphics,
                        e.SubItem.Text,
                        _equipmentList.Font,
                        new Rectangle(itemBounds.X + barPadX, itemBounds.Y, barW, itemBounds.Height),
                        PaletteTheme.Surface,
                        TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
                    // Returning here skips the plain-text draw below, so the Fill cell's text
                    // appears only once, centred over the bar.
                    return;
                }
            }

            // All other cells, and a Fill cell without a row tag, use left-aligned text that ends
            // in an ellipsis when it is too wide.
            TextRenderer.DrawText(
                e.Graphics,
                e.SubItem.Text,
                _equipmentList.Font,
                itemBounds,
                e.Item.ForeColor,
                TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.LeftAndRightPadding);
        }

        /// <summary>
        /// A click on any row zooms to that row's inverter. Clicks on empty space or rows without a
        /// tag are ignored.
        /// </summary>
        private void EquipmentList_MouseClick(object sender, MouseEventArgs e)
        {
            ListViewHitTestInfo hit = _equipmentList.HitTest(e.X, e.Y);
            if (hit?.Item == null) return;
            EquipmentRowTag tag = hit.Item.Tag as EquipmentRowTag;
            if (tag?.Inv == null) return;

            // Locate on map: zoom AutoCAD to the equipment
            ZoomToEquipment(tag.Inv);
        }

        /// <summary>
        /// Centres the current view on the box with a fixed 200-unit view height. Any failure
        /// leaves the view unchanged.
        /// </summary>
        private void ZoomToEquipment(Inverter inv)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            try
            {
                double cx = inv.mInsertPt.X;
                double cy = inv.mInsertPt.Y;

                // Try to get the actual block reference position from the database.
                using (doc.LockDocument())
                {
                    Database db = doc.Database;
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        // The block reference's live position takes priority over the cached
                        // mInsertPt when the id opens as a BlockReference.
                        BlockReference br = tr.GetObject(inv.mId, OpenMode.ForRead) as BlockReference;
                        if (br != null)
                        {
                            cx = br.Position.X;
                            cy = br.Position.Y;
                        }
                        tr.Commit();
                    }

                    // Zoom to center on the equipment with a view 200 units high
                    Editor ed = doc.Editor;
                    ViewTableRecord view = ed.GetCurrentView();
                    // The view's width-to-height ratio is kept. For example, a 400 × 300 view
                    // gives 1.333, so the new view is 200 high and about 266.7 wide.
                    double aspect = view.Width / view.Height;
                    view.CenterPoint = new Point2d(cx, cy);
                    view.Height = 200;
                    view.Width = 200 * aspect; // maintain aspect
                    ed.SetCurrentView(view);
                }
            }
            catch
            {
            }
        }

        // =============================================================
        // Button click handlers
        // =============================================================

        private void BtnAutoPlace_Click(object sender, EventArgs e)
        {
            // Clicks are dropped while a command is in flight or in demo mode.
            if (_commandInFlight) return;
            if (PaletteController.Instance?.State?.DemoMode == true) return;
            LockActionButtons();
            // The shared flag is reset to false before the placement command is queued; Place
            // Combiner does the same.
            BranchCmd.PendingPlaceAsL2 = false;
            // Runs after the AddAllInverters refresh, so the two counts checked here are the ones
            // Activate just re-read. The buttons are locked again for HomerunsAuto, and its
            // listener unlocks and refreshes again when the command finishes.
            SubscribeCommandRefresh("AddAllInverters", () =>
            {
                // Chain HomerunsAuto after AddAllInverters so the home run
                // polylines exist before the print step checks for them.
                if (_combinerCount > 0 && _l2Count > 0)
                {
                    LockActionButtons();
                    SubscribeCommandRefresh("HomerunsAuto");
                    SendCommand("HomerunsAuto");
                }
            });
            // The listener was armed above, before this queues the command, so the end of
            // AddAllInverters cannot slip past it.
            SendCommand("AddAllInverters");
        }

        private void BtnPlaceOne_Click(object sender, EventArgs e)
        {
            if (_commandInFlight) return;
            if (PaletteController.Instance?.State?.DemoMode == true) return;
            LockActionButtons();
            BranchCmd.PendingPlaceAsL2 = false;
            SubscribeCommandRefresh("AddInverter");
            SendCommand("AddInverter");
        }

        /// <summary>
        /// Opens the sizing dialog for L1 combiners and applies either one size to every box or the
        /// per-box plan. Unlike the command buttons, this works in-process and does not use the
        /// in-flight lock.
        /// </summary>
        private void BtnResizeCombiners_Click(object sender, EventArgs e)
        {
            if (_commandInFlight) return;
            if (PaletteController.Instance?.State?.DemoMode == true) return;
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                // Combiner SKU dialog is combiner-only.
                // Operates exclusively on gInverterList entries with IsL2 == false.
                int skuTarget = Properties.Settings.Default.CombinerBoxConnections;

                // Snapshot per-combiner assigned-strings counts from the L1
                // inverter list. Used by the per-box sizing path in the SKU dialog.
                List<Inverter> l1Inverters = new List<Inverter>();
                // The snapshot keeps L1 entries only, and assigned[i] belongs to l1Inverters[i].
                // ApplyPerBoxSkus relies on that index match when it applies the plan.
                if (App.gInverterList != null)
                {
                    foreach (Inverter i in App.gInverterList)
                    {
                        if (i != null && !i.IsL2) l1Inverters.Add(i);
                    }
                }
                int n = l1Inverters.Count;
                List<int> assigned = new List<int>(n);
                int total = 0;
                for (int i = 0; i < n; i++)
                {
                    int c = l1Inverters[i].mStrings?.Count ?? 0;
                    assigned.Add(c);
                    total += c;
                }
                // There is nothing to size with no L1 boxes or no assigned strings, so the user is
                // told and the dialog is never opened.
                if (n == 0)
                {
                    MessageBox.Show(
                        "No combiner boxes in the current drawing.",
                        "Resize combiners", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (total == 0)
                {
                    MessageBox.Show(
                        "No strings are assigned to combiner boxes yet.",
                        "Resize combiners", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Per-box candidate plan, offered in the dialog next to the uniform size.
                PerBoxSizingPlan perBoxCandidate = CombinerBoxAutoResizer.RecommendPerBox(assigned, null);

                (CombinerResizeChoice Choice, int NewSkuValue) siz = CombinerResizeDialog.PromptFixedCount(
                    "combiner box", total, n, skuTarget, perBoxCandidate);
                // Cancel leaves both the drawing and the settings untouched.
                if (siz.Choice == CombinerResizeChoice.Cancelled) return;

                if (siz.Choice == CombinerResizeChoice.ApplyPerBox)
                {
                    // Apply per-box sizing to each combiner without touching
                    // string boxes.
                    if (perBoxCandidate == null || !perBoxCandidate.AllValid)
                    {
                        MessageBox.Show(
                            "Per-box sizing was not applied: at least one " +
                            "combiner carries more strings than the largest " +
                            "available box. Rebalance the strings first.",
                            "Resize combiners", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // The result is the number of boxes changed, or the stale sentinel when the
                    // plan no longer fits the current string counts.
                    int applied = ApplyPerBoxSkus(doc, l1Inverters, perBoxCandidate);
                    if (applied == PerBoxApplyStale)
                    {
                        MessageBox.Show(
                            "The combiner layout changed while this dialog was " +
                            "open, so the sizing plan no longer matches the " +
                            "drawing. Nothing was changed. Re-open Resize to " +
                            "size against the current layout.",
                            "Resize combiners", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        // The readout is refreshed even though nothing changed, so it reflects the
                        // current drawing.
                        RefreshSkuSection();
                        return;
                    }
                    MessageBox.Show(
                        $"Updated {applied} combiner(s) to per-box sizing across " +
                        $"{perBoxCandidate.DistinctSkuCount} size(s). {perBoxCandidate.BoxesDownsizedVsUniform} " +
                        $"box(es) came down from {perBoxCandidate.UniformSizePerBox}-input, " +
                        $"saving {perBoxCandidate.InputPositionsSavedVsUniform} input positions.",
                        "Combiners resized",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    RefreshSkuSection();
                    PaletteController.Instance?.NotifyStepStateChanged();
                    return;
                }

                // FIXED-N-input path (single SKU for all combiners).
                int newSku = siz.NewSkuValue;
                // Choosing the size already configured changes nothing and persists nothing.
                if (newSku == skuTarget) return;
                // Boxes are written first and the setting is saved afterwards, so the saved value
                // matches what was just applied.
                int updated = ApplySkuToAllCombiners(doc, newSku);
                Properties.Settings.Default.CombinerBoxConnections = newSku;
                Properties.Settings.Default.Save();

                MessageBox.Show(
                    $"Updated {updated} combiner(s) from {skuTarget}-input to {newSku}-input.",
                    "Combiners resized",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                RefreshSkuSection();
                PaletteController.Instance?.NotifyStepStateChanged();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Error resizing combiners: " + ex.Message,
                    "Resize combiners", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>Apply per-box input sizes from <paramref name="plan"/> to each
        /// L1 combiner, matched by array index. String boxes are not touched.</summary>
        /// <returns>
        ///   The number of combiners updated, or <see cref="PerBoxApplyStale"/>
        ///   when a planned box is out of order or smaller than its current
        ///   string count (no boxes are changed in that case).
        /// </returns>
        private static int ApplyPerBoxSkus(Document doc, List<Inverter> l1Inverters, PerBoxSizingPlan plan)
        {
            // Missing inputs, or a plan whose row count differs from the box count, return 0
            // rather than the stale sentinel, so the caller reports zero boxes updated.
            if (doc == null || l1Inverters == null || plan == null) return 0;

            if (plan.Assignments == null) return 0;
            if (plan.Assignments.Count != l1Inverters.Count) return 0;

            // Validate the whole plan before writing anything: every valid
            // assignment must sit at its own box index, and no box may be sized
            // below the strings it currently carries.
            for (int i = 0; i < plan.Assignments.Count; i++)
            {
                PerBoxAssignment a = plan.Assignments[i];
                if (a == null || !a.IsValid || a.SizePerBox <= 0) continue; // invalid rows are skipped by the write loop below
                if (a.BoxIndex != i) return PerBoxApplyStale;

                Inverter capCheck = l1Inverters[i];
                if (capCheck != null && !capCheck.IsL2
                    && (capCheck.mStrings?.Count ?? 0) > a.SizePerBox) return PerBoxApplyStale;
            }

            int updated = 0;
            // Write pass under one document lock and transaction. Boxes already at the planned
            // size are skipped and do not count as updated.
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                for (int i = 0; i < plan.Assignments.Count; i++)
                {
                    PerBoxAssignment a = plan.Assignments[i];
                    if (a == null || !a.IsValid || a.SizePerBox <= 0) continue;
                    if (a.BoxIndex != i) continue;

                    Inverter inv = l1Inverters[i];
                    if (inv == null || inv.IsL2) continue;
                    if (inv.BoxInputCount == a.SizePerBox) continue; // no-op

                    try
                    {
                        BlockReference br = tr.GetObject(inv.mId, OpenMode.ForRead) as BlockReference;
                        if (br == null) continue;
                        // AcadCommandBase.RegisterApp runs on the database before each box write,
                        // and the cached BoxInputCount is updated only after the write returns.
                        AcadCommandBase.RegisterApp(doc.Database);
                        Inverter.UpdateBoxInputCount(tr, br, a.SizePerBox);
                        inv.BoxInputCount = a.SizePerBox;
                        updated++;
                    }
                    catch
                    {
                        // One bad box must not abort the rest.
                    }
                }
                // The commit keeps every box that was written; a box whose write threw is simply
                // left at its old size.
                tr.Commit();
            }
            return updated;
        }

        /// <summary>Set the same input count on every L1 combiner. String boxes are
        /// NOT touched. The settings value is persisted by the caller.</summary>
        private static int ApplySkuToAllCombiners(Document doc, int newSku)
        {
            int updated = 0;
            if (App.gInverterList == null) return 0;
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (Inverter inv in App.gInverterList)
                {
                    if (inv.IsL2) continue; // L1 combiners only
                    try
                    {
                        BlockReference br = tr.GetObject(inv.mId, OpenMode.ForRead) as BlockReference;
                        if (br == null) continue;
                        AcadCommandBase.RegisterApp(doc.Database);
                        Inverter.UpdateBoxInputCount(tr, br, newSku);
                        inv.BoxInputCount = newSku;
                        updated++;
                    }
                    catch { }
                }
                tr.Commit();
            }
            return updated;
        }

        /// <summary>
        /// Lock all action buttons (Auto-Place, Place One, Assign, Balance, Resize) and
        /// set status text so the user sees that AutoCAD command line has control.
        /// </summary>
        private void LockActionButtons()
        {
            // Sets the in-flight flag first so click handlers bail out at once, then disables
            // every action button. The status text tells the user that the command line has
            // control.
            _commandInFlight = true;
            if (_btnAutoPlace != null) _btnAutoPlace.Enabled = false;
            if (_btnPlaceOne != null) _btnPlaceOne.Enabled = false;
            if (_btnAssign != null)   _btnAssign.Enabled = false;
            if (_btnBalance != null)  _btnBalance.Enabled = false;
            if (_btnResizeCombiners != null) _btnResizeCombiners.Enabled = false;
            if (_statusLabel != null)
            {
                _statusLabel.Text = "Working… follow the AutoCAD command line.";
                _statusLabel.ForeColor = BrandBlue;
            }
        }

        /// <summary>
        /// Re-enable all action buttons after a command completes or is
        /// cancelled. Drops the reentrancy lock.
        /// </summary>
        private void UnlockActionButtons()
        {
            // Clears the flag and enables the five action buttons again. The status text is left
            // for Activate to rewrite.
            _commandInFlight = false;
            if (_btnAutoPlace != null) _btnAutoPlace.Enabled = true;
            if (_btnPlaceOne != null) _btnPlaceOne.Enabled = true;
            if (_btnAssign != null)   _btnAssign.Enabled = true;
            if (_btnBalance != null)  _btnBalance.Enabled = true;
            if (_btnResizeCombiners != null) _btnResizeCombiners.Enabled = true;
        }

        /// <summary>
        /// Arm a one-shot listener for the expected command name. When the
        /// command ends, is cancelled or fails, refresh the combiner state and
        /// unlock the action buttons at the next Idle.
        /// </summary>
        private void SubscribeCommandRefresh(string expectedCommand, Action onRefreshed = null)
        {
            // Refresh at next Idle to let the command's writeback settle.
            EventHandler refresh = null;
            // Runs once on the first Idle after the command finishes. It unlocks the buttons,
            // re-reads the drawing, notifies the palette and only then calls the optional
            // follow-up, which can therefore see fresh counts.
            refresh = (ss, ee) =>
            {
                // The handler removes itself from Idle before doing any work, so later Idle events
                // do not repeat the refresh.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= refresh;
                try { UnlockActionButtons(); } catch { }
                try { Activate(); } catch { }
                // Tell the palette the combiner state changed so it rebuilds
                // its sidebar.
                PaletteController.Instance?.NotifyStepStateChanged();
                // Optional caller-supplied refresh (e.g. chain another
                // command once auto-placement settles).
                onRefreshed?.Invoke();
            };
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // With no active document no event can arrive, so the lock is released at once
                // instead of staying stuck.
                if (doc == null)
                {
                    UnlockActionButtons();
                    return;
                }
                CommandEventHandler handler = null;
                CommandEventHandler cancelHandler = null;
                Action unsubscribe = () =>
                {
                    doc.CommandEnded -= handler;
                    doc.CommandCancelled -= cancelHandler;
                    doc.CommandFailed -= cancelHandler;
                };
                // Events for other command names are ignored, so unrelated or nested commands do
                // not end the wait. A match removes all three subscriptions before the Idle
                // refresh is queued.
                handler = (s, ea) =>
                {
                    if (!string.Equals(ea.GlobalCommandName, expectedCommand, StringComparison.OrdinalIgnoreCase)) return;
                    unsubscribe();
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += refresh;
                };
                // Treat Cancelled AND Failed as terminal too, so the buttons
                // never stay locked.
                cancelHandler = (s, ea) =>
                {
                    if (!string.Equals(ea.GlobalCommandName, expectedCommand, StringComparison.OrdinalIgnoreCase)) return;
                    unsubscribe();
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += refresh;
                };
                // Ended, Cancelled and Failed all lead to the same unsubscribe-and-refresh, so one
                // of the three finishes the wait.
                doc.CommandEnded += handler;
                doc.CommandCancelled += cancelHandler;
                doc.CommandFailed += cancelHandler;
            }
            catch { }
        }

        /// <summary>
        /// Queues a command in the active document. With no active document nothing is sent.
        /// </summary>
        private void SendCommand(string commandName)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // The AutoCAD main window gets focus so the user can answer the command's prompts
            // without first clicking into the drawing.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Focus();
            // The two leading escape characters cancel any command already running, and the
            // trailing newline submits the name. The flags activate the document, skip wrapping up
            // an inactive one and turn off echo.
            doc.SendStringToExecute("\x1B\x1B" + commandName + "\n", true, false, false);
        }

        /// <summary>
        /// Wraps one row's display data for the OwnerDrawn Fill column.
        /// </summary>
        private class EquipmentRowTag
        {
            /// <summary>
            /// The inverter a row stands for, used by the click handler to zoom to it.
            /// </summary>
            public Inverter Inv { get; set; }
            /// <summary>
            /// Strings divided by capacity. Values above 1.0 are kept so the bar painter can show
            /// overfilled boxes in the danger colour.
            /// </summary>
            public double FillPct { get; set; } // 0.0 to 1.0+
        }
    }
}
