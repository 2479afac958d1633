/*
 * Runs the combiner step of a step-by-step palette inside AutoCAD. It builds a WinForms layout,
 * reads combiner and central-inverter data from the shared App lists and the active drawing, and
 * shows counts, string-assignment progress, a per-combiner table and a box-size readout. Most
 * action buttons queue an AutoCAD command through SendCommand after SubscribeCommandRefresh has
 * hooked the document's command events. _commandInFlight then blocks further clicks until an Idle
 * callback unlocks the buttons and calls Activate again. Resizing edits block references directly,
 * either per box from a recommender plan or with one size for every non-L2 box, which is also
 * saved to settings. Every transaction this class opens runs inside a document lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio.Palette.Steps
{
    /// <summary>
    /// Panel for the Palette Combiners step - Step 5.
    /// Places L1 combiner boxes between strings and L2 central inverters,
    /// assigns strings to boxes, and balances distribution.
    /// Only active when L1/L2 mode is on; otherwise a pass-through.
    ///
    /// Layout:
    ///   - 440px card, Card surfaces, action buttons, filled ProgressBarPanel
    ///   - Per-combiner ListView (# / Strings / Fill / Zone / Location) with
    ///     click-to-zoom
    ///   - Combiner SKU section showing the input count + worst-box readout
    ///   - Resize combiners button
    /// </summary>
    public class CombinerStepPanel : UserControl, IStepPanel
    {
        // ==================================================================
        // Section A: Fields & Properties
        // ==================================================================

        private const int PerBoxApplyStale = -1;

        /// <summary>
        /// Count of entries in App.gInverterList at the last Activate, or 0 in demo mode. It drives
        /// section visibility, the status text and the SKU arithmetic, and it is also the check
        /// that decides whether homeruns follow an auto-place.
        /// </summary>
        private int _combinerCount;
        /// <summary>
        /// Size of App.gL2CollectorList at the last Activate. When it is 0, RefreshAutoPlaceButton
        /// disables auto-place and RefreshStatusLabel leaves the missing-L2 warning in place.
        /// </summary>
        private int _l2Count;
        private bool _useL2;
        /// <summary>
        /// Set by LockActionButtons and cleared by UnlockActionButtons. Every action handler except
        /// Options returns early while it is true, so a second click cannot queue another command
        /// until the first one has ended, been cancelled or failed.
        /// </summary>
        private bool _commandInFlight;

        // UI elements
        private Label _modeIndicator;
        /// <summary>
        /// Starts hidden. RefreshPlacementGuide fills it and shows it on each L1/L2 Activate, and
        /// the flow's SizeChanged handler keeps its width and bar width in step with the panel.
        /// </summary>
        private PlacementGuideCard _placementGuide;
        private Button _btnAutoPlace;
        private Button _btnPlaceOne;
        private Button _btnOptions;

        /// <summary>
        /// The progress card's children are laid out at fixed coordinates inside it.
        /// RefreshProgress fills them and sets the card height from the pill row's bottom edge.
        /// </summary>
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

        // Brand colors
        private static readonly Color BrandBlue = PaletteTheme.Primary;
        private static readonly Color TextPrimary = PaletteTheme.TextPrimary;
        private static readonly Color TextSecondary = PaletteTheme.TextSecondary;
        private static readonly Color CardBorder = PaletteTheme.Border;
        private static readonly Color SuccessGreen = PaletteTheme.Primary;
        private static readonly Color WarnAmber = PaletteTheme.Warning;
        private static readonly Color CardBg = PaletteTheme.SurfaceSubtle;
        private static readonly Color PillBg = PaletteTheme.Border;

        // ---- IStepPanel Implementation ----
        public string StepName => "Combiners";

        public string StepNumber => "5";

        public UserControl Control => this;

        public StepStatus Status { get; set; }

        /// <summary>
        /// Reads the setting live rather than a cached field, so the step can advance as soon as
        /// L1/L2 is off. With it on, the step needs at least one combiner counted by the last
        /// Activate.
        /// </summary>
        public bool CanAdvance => !Properties.Settings.Default.UseL2Collectors || _combinerCount > 0;

        /// <summary>
        /// With L1/L2 on, this asks the document handler to refresh the shared inverter list and
        /// requires at least one entry. A missing document or any exception gives false, and the
        /// exception type and message are written to the command line when a document is open.
        /// </summary>
        public bool HasDrawingPrerequisites()
        {
            // When L1/L2 is OFF the panel is a traversable pass-through, so the shell may
            // advance it without waiting for drawing content.
            if (!Properties.Settings.Default.UseL2Collectors)
            {
                return true;
            }

            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                {
                    return false;
                }

                // Refresh App.gInverterList from the drawing and require at least one entry.
                App.gDocumentEventHandler?.GetAllInverters(doc);
                return (App.gInverterList?.Count ?? 0) > 0;
            }
            catch (Exception ex)
            {
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                    $"\n[Palette/{StepName}] prerequisite check failed: {ex.GetType().Name}: {ex.Message}\n");
                return false;
            }
        }

        // ==================================================================
        // Section B: Constructor & Layout
        // ==================================================================

        public CombinerStepPanel()
        {
            // BuildLayout runs before PaletteTheme.Apply, so Apply sees the complete control tree.
            BackColor = PaletteTheme.Surface;
            Dock = DockStyle.Fill;

            BuildLayout();
            PaletteTheme.Apply(this);
        }

        /// <summary>
        /// Flat 440px core. Header + description, mode indicator, placement guide,
        /// action buttons (Auto-Place primary, Place single, Options), progress card,
        /// string-assignment action buttons, per-combiner ListView,
        /// combiner SKU section, and status footer.
        /// </summary>
        private void BuildLayout()
        {
            // Outer scrolling host. The top-docked, auto-sized flow inside it grows with its
            // content, and the host shows scrollbars once the flow is taller than the visible
            // area.
            var scroll = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true
            };

            // Single top-down column without wrapping. The 12px left and right padding adds up to
            // the 24px that SizeChanged subtracts when it works out the usable width.
            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(12, 8, 12, 8)
            };

            // Step description
            var descLabel = new Label
            {
                Text = "Place L1 combiner boxes between strings and " +
                       "central inverters, assign strings, and balance distribution.",
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Margin = new Padding(0, 0, 0, 6)
            };
            flow.Controls.Add(descLabel);

            // Mode indicator
            _modeIndicator = new Label
            {
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 6)
            };
            flow.Controls.Add(_modeIndicator);

            // Placement guide
            _placementGuide = new PlacementGuideCard
            {
                Margin = new Padding(0, 0, 0, 6),
                Visible = false
            };
            flow.Controls.Add(_placementGuide);

            // Auto-Place Combiners button - primary action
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
                Margin = new Padding(0, 4, 0, 2)
            };
            _btnAutoPlace.FlatAppearance.BorderSize = 0;
            _btnAutoPlace.Click += BtnAutoPlace_Click;
            PaletteHelpText.Set(_btnAutoPlace, "Automatically place L1 combiner boxes between strings and central inverters.");
            flow.Controls.Add(_btnAutoPlace);

            // Place single + Options row
            var btnRow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Margin = new Padding(0, 2, 0, 6)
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
                Margin = new Padding(0, 0, 6, 0)
            };
            _btnPlaceOne.FlatAppearance.BorderColor = BrandBlue;
            _btnPlaceOne.Click += BtnPlaceOne_Click;
            PaletteHelpText.Set(_btnPlaceOne, "Place one combiner box in the drawing.");
            btnRow.Controls.Add(_btnPlaceOne);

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
                Margin = new Padding(0, 0, 0, 0)
            };
            _btnOptions.FlatAppearance.BorderColor = CardBorder;
            // Options sends its command without locking the buttons or subscribing for a refresh,
            // so the panel does not re-read the drawing after it.
            _btnOptions.Click += (s, e) => SendCommand("BranchOptions");
            PaletteHelpText.Set(_btnOptions, "Open Branch options for combiner and equipment settings.");
            btnRow.Controls.Add(_btnOptions);

            flow.Controls.Add(btnRow);

            // Progress card, 440px wide
            _progressCard = new Panel
            {
                Size = new Size(440, 82),
                BackColor = CardBg,
                Margin = new Padding(0, 0, 0, 6),
                Visible = false
            };
            // The border is painted on each Paint event, so it follows the width the SizeChanged
            // handler sets.
            _progressCard.Paint += PaintCardBorder;

            _progressCard.Controls.Add(new Label
            {
                Text = "STRING ASSIGNMENT",
                Font = PaletteTheme.SectionHeader,
                ForeColor = TextSecondary,
                Location = new Point(10, 6),
                AutoSize = true
            });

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

            // Count pills: Combiners -> Unassigned
            _countPills = new FlowLayoutPanel
            {
                Location = new Point(8, 60),
                Size = new Size(420, 20),
                FlowDirection = FlowDirection.LeftToRight,
                BackColor = CardBg
            };

            _pillL1 = MakePill("Combiners: 0");
            _countPills.Controls.Add(_pillL1);
            _pillUnassigned = MakePill("Unassigned: 0");
            _countPills.Controls.Add(_pillUnassigned);

            _progressCard.Controls.Add(_countPills);

            flow.Controls.Add(_progressCard);

            // Assign Strings button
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
                Visible = false
            };
            _btnAssign.FlatAppearance.BorderColor = BrandBlue;
            // Order matters here. The buttons lock first, then the end-of-command hook is
            // registered, and only then is the command queued, so the hook is already attached
            // when AssignStrings finishes or is cancelled.
            _btnAssign.Click += (s, e) =>
            {
                if (_commandInFlight) return;
                LockActionButtons();
                SubscribeCommandRefresh("AssignStrings");
                SendCommand("AssignStrings");
            };
            PaletteHelpText.Set(_btnAssign, "Assign strings to placed combiner boxes.");
            flow.Controls.Add(_btnAssign);

            // Balance MPPTs button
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
                Visible = false
            };
            _btnBalance.FlatAppearance.BorderColor = BrandBlue;
            // Follows the same lock, subscribe, send order as Assign Strings, keyed to the
            // InvBalance command name.
            _btnBalance.Click += (s, e) =>
            {
                if (_commandInFlight) return;
                LockActionButtons();
                SubscribeCommandRefresh("InvBalance");
                SendCommand("InvBalance");
            };
            PaletteHelpText.Set(_btnBalance, "Balance combiner string assignments across MPPT inputs.");
            flow.Controls.Add(_btnBalance);

            // Per-combiner ListView.
            _equipmentSectionHeader = new Label
            {
                Text = "PLACED COMBINERS",
                Font = PaletteTheme.SectionHeader,
                ForeColor = TextSecondary,
                AutoSize = true,
                Margin = new Padding(0, 8, 0, 4),
                Visible = false
            };
            flow.Controls.Add(_equipmentSectionHeader);

            // OwnerDraw is on, so every cell is painted by EquipmentList_DrawSubItem. Visibility
            // and height are set by RefreshEquipmentList and depend on how many combiners exist.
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
            // Column indices are fixed: 0 shows the name and 2 is the Fill column, which
            // DrawSubItem tests by index to draw the bar. Reordering these columns also means
            // changing those index checks.
            _equipmentList.Columns.Add("#", 44);
            _equipmentList.Columns.Add("Strings", 52);
            _equipmentList.Columns.Add("Fill", 80);
            _equipmentList.Columns.Add("Zone", 100);
            _equipmentList.Columns.Add("Location", 100);
            _equipmentList.Columns.Add("", 36); // zoom glyph column
            // Headers keep the system rendering. Only rows are custom-drawn.
            _equipmentList.DrawColumnHeader += (s, e) => { e.DrawDefault = true; };
            _equipmentList.DrawItem += EquipmentList_DrawItem;
            // Fill indicator on the "Fill" column (cell background + bar + text).
            _equipmentList.DrawSubItem += EquipmentList_DrawSubItem;
            // A click anywhere on a row zooms to that row's combiner, not only a click on the
            // glyph column.
            _equipmentList.MouseClick += EquipmentList_MouseClick;
            flow.Controls.Add(_equipmentList);

            // Combiner SKU section: input count readout + Resize button.
            _skuSectionHeader = new Label
            {
                Text = "COMBINER SKU",
                Font = PaletteTheme.SectionHeader,
                ForeColor = TextSecondary,
                AutoSize = true,
                Margin = new Padding(0, 8, 0, 4),
                Visible = false
            };
            flow.Controls.Add(_skuSectionHeader);

            _skuReadoutLabel = new Label
            {
                Font = PaletteTheme.Helper,
                ForeColor = TextPrimary,
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Margin = new Padding(0, 0, 0, 4),
                Visible = false
            };
            flow.Controls.Add(_skuReadoutLabel);

            // Opens the resize dialog via BtnResizeCombiners_Click. Its visibility follows the SKU
            // section.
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
                Visible = false
            };
            _btnResizeCombiners.FlatAppearance.BorderColor = BrandBlue;
            _btnResizeCombiners.Click += BtnResizeCombiners_Click;
            PaletteHelpText.Set(_btnResizeCombiners, "Resize placed combiner boxes to match the required string input count.");
            flow.Controls.Add(_btnResizeCombiners);

            // Status label
            _statusLabel = new Label
            {
                Text = "",
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                Margin = new Padding(0, 4, 0, 0)
            };
            flow.Controls.Add(_statusLabel);

            // Re-fits width-bound children whenever the flow resizes. Example: a client width of
            // 464 gives w = 464 - 24 = 440 for the card and list, and 420 for the progress bar,
            // which leaves the bar's 10px inset on each side of the card.
            flow.SizeChanged += (s, e) =>
            {
                var w = flow.ClientSize.Width - flow.Padding.Horizontal;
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

                if (_equipmentList != null)
                    _equipmentList.Width = w;
            };

            scroll.Controls.Add(flow);
            Controls.Add(scroll);
        }

        /// <summary>Paints the 1px CardBorder frame on a UI panel.</summary>
        private void PaintCardBorder(object sender, PaintEventArgs e)
        {
            // Shared handler for any Panel. Other senders are ignored, and the rectangle is drawn
            // one pixel in from the right and bottom edges so that the whole frame is visible.
            if (!(sender is Panel p))
            {
                return;
            }

            using (var pen = new Pen(CardBorder))
            {
                e.Graphics.DrawRectangle(pen, 0, 0, p.Width - 1, p.Height - 1);
            }
        }

        /// <summary>
        /// Builds the small count labels placed in the progress card's pill row. Their text and
        /// colors are rewritten by RefreshProgress.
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

        // ==================================================================
        // Section C: Activate & Refresh
        // ==================================================================

        /// <summary>
        /// Activate reads UseL2Collectors, enumerates App.gInverterList, and
        /// refreshes all section visibility + counts + string assignment totals
        /// + per-combiner ListView + SKU readout.
        /// </summary>
        public void Activate()
        {
            // Demo mode skips every drawing read. It zeroes both counts, disables and hides the
            // action sections, and leaves the step to be skipped with Next.
            if (PaletteController.Instance?.State?.DemoMode ?? false)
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

            // The setting is read fresh on each Activate, so toggling L1/L2 elsewhere takes effect
            // the next time the step is shown.
            _useL2 = Properties.Settings.Default.UseL2Collectors;

            // Pass-through mode shows only the amber notice. SetL2SectionsVisible(false) also
            // hides the list and SKU sections.
            if (!_useL2)
            {
                _modeIndicator.Text = "L1/L2 mode is OFF. This step is a pass-through - click Next to continue.";
                _modeIndicator.ForeColor = WarnAmber;
                _statusLabel.Text = "";
                _btnAutoPlace.Visible = false;
                SetL2SectionsVisible(false);
                return;
            }

            try
            {
                // With no active document, the method returns before SuspendLayout, so no layout
                // suspension is left unbalanced and the panel keeps its previous contents.
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;

                // Layout is suspended while the many labels and visibility flags change. Both the
                // success path and the catch block resume it.
                SuspendLayout();
                App.gDocumentEventHandler?.GetAllInverters(doc);
                _combinerCount = App.gInverterList?.Count ?? 0;
                // Both counts come from the shared lists right after GetAllInverters has run for
                // this document, so they reflect the current drawing rather than a previous one.
                _l2Count = App.gL2CollectorList?.Count ?? 0;

                int assigned = 0;
                int total = 0;

                // The palette code runs outside a command, so the document must be locked before
                // the transactions below read or commit.
                using (doc.LockDocument())
                {
                    Database db = doc.Database;

                    // Re-trace the connected cables of every inverter before
                    // counting assigned strings.
                    using (Transaction traceTr = db.TransactionManager.StartTransaction())
                    {
                        if (App.gInverterList != null)
                        {
                            // One transaction covers the trace of every inverter. A failure on one
                            // inverter is swallowed, so the rest are still traced and the
                            // transaction still commits.
                            foreach (Inverter inv in App.gInverterList)
                            {
                                try { inv.FindConnectedCables(db, traceTr); }
                                catch { /* tolerate single-inv trace fail */ }
                            }
                        }
                        traceTr.Commit();
                    }

                    // Count assigned strings after tracing.
                    if (App.gInverterList != null)
                    {
                        // Assigned is the sum of the string counts across every entry in
                        // App.gInverterList, with a null string list counting as 0.
                        foreach (Inverter inv in App.gInverterList)
                        {
                            assigned += inv.mStrings?.Count ?? 0;
                        }
                    }

                    // Count polylines on the string layer in model space as the
                    // total; never less than the assigned count.
                    string stringLayer = new DrawingProperties()?.Default?.StringLayer;
                    int wireCount = 0;
                    // With no string layer configured, wireCount stays 0 and the clamp below makes
                    // the total equal to the assigned count.
                    if (!string.IsNullOrEmpty(stringLayer))
                    {
                        try
                        {
                            using (Transaction tr = db.TransactionManager.StartTransaction())
                            {
                                var msId = SymbolUtilityServices.GetBlockModelSpaceId(db);
                                var ms = (BlockTableRecord)tr.GetObject(msId, OpenMode.ForRead);
                                // Every model-space entity is opened for read and filtered by a
                                // case-insensitive layer-name match.
                                foreach (ObjectId eid in ms)
                                {
                                    var ent = (Entity)tr.GetObject(eid, OpenMode.ForRead);
                                    if (!string.Equals(ent.Layer, stringLayer, StringComparison.OrdinalIgnoreCase))
                                    {
                                        continue;
                                    }

                                    // Only lightweight Polyline entities on the string layer
                                    // count. Other curve types on that layer are not included in
                                    // the total.
                                    if (ent is Polyline)
                                    {
                                        wireCount++;
                                    }
                                }
                                tr.Commit();
                            }
                        }
                        catch
                        {
                            // Tolerate query failure - the assigned count stays
                            // as the total fallback below.
                        }
                    }

                    // Keeps the total at least as large as the assigned count. Example: 12
                    // polylines with 15 assigned strings gives a total of 15, so the bar reads
                    // 100% rather than above it.
                    if (wireCount < assigned)
                    {
                        wireCount = assigned;
                    }

                    total = wireCount;
                }

                // SetL2SectionsVisible must run first because it hides the list and SKU sections,
                // which the later refreshes re-show. RefreshAutoPlaceButton must run before
                // RefreshStatusLabel, which keeps the missing-L2 message it sets.
                SetL2SectionsVisible(true);
                RefreshModeIndicator();
                RefreshPlacementGuide();
                RefreshAutoPlaceButton();
                RefreshProgress(assigned, total);
                RefreshEquipmentList();
                RefreshSkuSection();
                RefreshStatusLabel();

                ResumeLayout(performLayout: true);
            }
            catch (Exception)
            {
                // Any failure here resumes layout without a layout pass and leaves the panel
                // showing whatever was already set.
                ResumeLayout(performLayout: false);
            }
        }

        /// <summary>
        /// Deactivate is a no-op.
        /// </summary>
        public void Deactivate()
        {
        }

        /// <summary>
        /// Toggles the core L1/L2 controls together. The list and SKU controls are always hidden
        /// here and are re-shown only by RefreshEquipmentList and RefreshSkuSection when combiners
        /// exist.
        /// </summary>
        private void SetL2SectionsVisible(bool visible)
        {
            _placementGuide.Visible = visible;
            _btnAutoPlace.Visible = visible;
            _btnPlaceOne.Visible = visible;
            _progressCard.Visible = visible;
            _btnAssign.Visible = visible;
            _btnBalance.Visible = visible;
            _equipmentSectionHeader.Visible = false; // shown only when combiners exist
            _equipmentList.Visible = false; // shown only when combiners exist
            _skuSectionHeader.Visible = false; // shown only when combiners exist
            _skuReadoutLabel.Visible = false; // shown only when combiners exist
            _btnResizeCombiners.Visible = false; // shown only when combiners exist
        }

        private void RefreshModeIndicator()
        {
            // Example: 2 central inverters and 6 combiners read "L1/L2 mode: ON - 2 central
            // inverter(s), 6 combiner(s)."
            _modeIndicator.Text = $"L1/L2 mode: ON - {_l2Count} central inverter(s), {_combinerCount} combiner(s).";
            _modeIndicator.ForeColor = TextPrimary;
        }

        private void RefreshPlacementGuide()
        {
            // The target comes from the SuggestedCombinerCount setting and the current value from
            // the last Activate. The guide compares the two in RefreshGuide.
            int suggested = Properties.Settings.Default.SuggestedCombinerCount;
            _placementGuide.TargetCount = suggested;
            _placementGuide.CurrentCount = _combinerCount;
            _placementGuide.ItemLabel = "combiner";
            _placementGuide.ShowTip = true;
            _placementGuide.TipText = "Auto-place uses alley detection and NEC Vdrop validation. Or place manually for precise control.";
            _placementGuide.Visible = true;
            _placementGuide.RefreshGuide();
        }

        private void RefreshAutoPlaceButton()
        {
            // Auto-place is enabled only when at least one central (L2) inverter exists. The
            // status warning set here is the one RefreshStatusLabel leaves untouched.
            bool hasL2 = _l2Count > 0;
            _btnAutoPlace.Enabled = hasL2;
            _btnAutoPlace.BackColor = hasL2 ? BrandBlue : PaletteTheme.Border;
            _btnAutoPlace.ForeColor = hasL2 ? PaletteTheme.Surface : TextSecondary;

            if (!hasL2)
            {
                _statusLabel.Text = "No L2 inverters found. Go back to Step 4 and place central inverters first.";
                _statusLabel.ForeColor = WarnAmber;
            }
        }

        private void RefreshProgress(int assigned, int total)
        {
            // This overrides the visibility SetL2SectionsVisible gave the card and the Assign and
            // Balance buttons. They show once there is a combiner or any string in the drawing.
            bool visible = _combinerCount > 0 || total > 0;
            _progressCard.Visible = visible;
            _btnAssign.Visible = visible;
            _btnBalance.Visible = visible;
            if (!visible) return;

            // Example: 9 assigned of 12 total gives 3 unassigned, a fraction of 0.75 and the text
            // "9 / 12 strings assigned (75%)". With a total of 0, the fraction is 0 and the
            // no-strings text is shown.
            int unassigned = Math.Max(0, total - assigned);

            // Determinate fill via ProgressBarPanel
            double pct = total > 0 ? (double)assigned / total : 0;
            _progressBar.Fraction = pct;
            _progressBar.BarColor = pct >= 1.0 ? SuccessGreen : BrandBlue;
            _progressBar.Invalidate();

            _progressDetail.Text = total > 0
                ? $"{assigned} / {total} strings assigned ({pct:P0})"
                : $"No strings in drawing yet";
            _progressDetail.ForeColor = pct >= 1.0 ? SuccessGreen : TextPrimary;

            // Count pills
            _pillL1.Text = $"Combiners: {_combinerCount}";
            // The combiner pill changes background only when at least one combiner is counted.
            _pillL1.BackColor = _combinerCount > 0 ? PaletteTheme.SurfaceSubtle : PillBg;

            _pillUnassigned.Text = $"Unassigned: {unassigned}";
            _pillUnassigned.BackColor = unassigned > 0 ? PaletteTheme.SurfaceSubtle : PaletteTheme.SurfaceSubtle;
            _pillUnassigned.ForeColor = unassigned > 0 ? WarnAmber : SuccessGreen;

            // Sizes the card to its last child. With the pills at y=60 and 20 high, the card
            // becomes 84px tall.
            _progressCard.Height = _countPills.Bottom + 4;
        }

        /// <summary>
        /// Per-combiner ListView population. Data sources:
        ///   #       -> inv.DisplayName
        ///   Strings -> inv.mStrings?.Count
        ///   Fill    -> mStrings / BoxInputCount (fallback to NumMppt * StringsPerMppt)
        ///   Zone    -> inv.ElectricalZoneName
        ///   Location-> inv.mInsertPt (X, Y) rounded
        /// </summary>
        private void RefreshEquipmentList()
        {
            // With no combiners, the rows are cleared and the section stays hidden.
            bool hasItems = _combinerCount > 0;
            _equipmentSectionHeader.Visible = hasItems;
            _equipmentList.Visible = hasItems;
            if (!hasItems)
            {
                _equipmentList.Items.Clear();
                return;
            }

            // Drawing-wide fallback capacity. Example: 4 MPPTs × 3 strings gives 12. A product of
            // zero or less is forced to 1, so the fill ratio never divides by zero.
            int ratedInputs = Properties.Settings.Default.NumMppt
                              * Properties.Settings.Default.StringsPerMppt;
            if (ratedInputs <= 0)
            {
                ratedInputs = 1;
            }

            _equipmentList.BeginUpdate();
            try
            {
                _equipmentList.Items.Clear();
                if (App.gInverterList != null)
                {
                    // Rows are ordered by mNumber even though the first column shows DisplayName.
                    foreach (Inverter inv in App.gInverterList
                        .OrderBy(i => i.mNumber))
                    {
                        int strings = inv.mStrings?.Count ?? 0;

                        // Per-box cap: real per-combiner input count if set,
                        // else fall back to drawing-wide default.
                        int boxCap = ratedInputs;
                        // A positive BoxInputCount on the combiner overrides the fallback.
                        // Example: 10 strings in a box set to 16 inputs shows "10/16" with a fill
                        // of 0.625.
                        if (inv.BoxInputCount > 0)
                        {
                            boxCap = inv.BoxInputCount;
                        }

                        string fillText = $"{strings}/{boxCap}";
                        double fillPct = boxCap > 0 ? (double)strings / boxCap : 0;

                        string zoneText = !string.IsNullOrEmpty(inv.ElectricalZoneName)
                            ? inv.ElectricalZoneName
                            : "-";

                        // The invariant culture and F0 give whole-number coordinates with a fixed
                        // separator. Example: X 1234.6 and Y 88.2 read "(1235,88)".
                        string locationText = string.Format(
                            System.Globalization.CultureInfo.InvariantCulture,
                            "({0:F0},{1:F0})",
                            inv.mInsertPt.X,
                            inv.mInsertPt.Y);

                        var item = new ListViewItem(inv.DisplayName);
                        item.SubItems.Add(strings.ToString());
                        item.SubItems.Add(fillText);
                        item.SubItems.Add(zoneText);
                        item.SubItems.Add(locationText);
                        item.SubItems.Add("➜"); // zoom affordance

                        // The tag carries the combiner for click-to-zoom and the precomputed fill
                        // ratio for the bar, so drawing does not recompute it.
                        var rowTag = new EquipmentRowTag
                        {
                            Inv = inv,
                            FillPct = fillPct
                        };
                        item.Tag = rowTag;

                        _equipmentList.Items.Add(item);
                    }
                }

                // Grow ListView height to fit rows.
                int desiredHeight = (_equipmentList.Items.Count * 20) + 28;
                // About 20px per row plus 28 for the header, clamped to 60–240. Example: 3 rows
                // give 88, 1 row gives 60 and 12 rows give 240.
                _equipmentList.Height = Math.Min(Math.Max(desiredHeight, 60), 240);
            }
            finally
            {
                _equipmentList.EndUpdate();
            }
        }

        /// <summary>
        /// Combiner SKU section: the configured input count and the worst-case
        /// strings per box.
        /// </summary>
        private void RefreshSkuSection()
        {
            // Uses the full inverter-list count and the saved box size.
            int combiners = _combinerCount;
            int skuSetting = Properties.Settings.Default.CombinerBoxConnections;

            int stringsAssigned = 0;
            if (App.gInverterList != null)
            {
                foreach (Inverter inv in App.gInverterList)
                {
                    stringsAssigned += inv.mStrings?.Count ?? 0;
                }
            }

            // Ceiling of strings per combiner. Example: 24 strings over 4 combiners gives (24 + 3)
            // / 4 = 6. With no combiners it is 0.
            int worstWads = combiners > 0
                ? (stringsAssigned + combiners - 1) / combiners
                : 0;
            // Both a combiner and a positive saved box size are needed before the readout and the
            // Resize button appear.
            bool show = combiners > 0 && skuSetting > 0;

            _skuSectionHeader.Visible = show;
            _skuReadoutLabel.Visible = show;
            _btnResizeCombiners.Visible = show;

            if (show)
            {
                // Example: worst box 6 with an 8-input setting reads "worst box 6/8 (75%)".
                double fillPct = worstWads > 0 && skuSetting > 0
                    ? (100.0 * worstWads / skuSetting)
                    : 0;
                _skuReadoutLabel.Text = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "{0} combiner(s) × {1}-input  •  worst box {2}/{1} ({3:F0}%)",
                    combiners,
                    skuSetting,
                    worstWads,
                    fillPct);
                // The readout turns amber only when the worst box exceeds the configured input
                // count, that is, above 100%.
                _skuReadoutLabel.ForeColor = worstWads > skuSetting ? WarnAmber : TextPrimary;
            }
        }

        private void RefreshStatusLabel()
        {
            // No L2 inverters means RefreshAutoPlaceButton has already written the warning, so it
            // is left as is.
            if (_l2Count == 0)
            {
                // Keep the missing-L2 message set by RefreshAutoPlaceButton.
                return;
            }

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

        // ==================================================================
        // Section D: Equipment list rendering + zoom-to-equipment
        // ==================================================================

        /// <summary>
        /// Per-row tag carrying the Inverter and computed fill percentage so
        /// DrawSubItem can render the fill-indicator cell background + bar
        /// without re-deriving data.
        /// </summary>
        private class EquipmentRowTag
        {
            public Inverter Inv { get; set; }
            public double FillPct { get; set; }
        }

        /// <summary>
        /// Deliberately draws nothing. With OwnerDraw on, each cell is painted in DrawSubItem
        /// instead.
        /// </summary>
        private void EquipmentList_DrawItem(object sender, DrawListViewItemEventArgs e)
        {
            // Rows are drawn per sub-item in EquipmentList_DrawSubItem.
        }

        private void EquipmentList_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            // Selection-highlight backdrop.
            Rectangle fillBounds = e.SubItem.Bounds;
            // For the first column, the sub-item bounds span the whole row, so the backdrop is
            // narrowed to column 0's width to avoid painting over the other cells.
            if (e.ColumnIndex == 0)
            {
                fillBounds = new Rectangle(
                    e.Bounds.X, e.Bounds.Y,
                    _equipmentList.Columns[0].Width,
                    e.Bounds.Height);
            }

            // A selected row gets the Primary color in every cell. Otherwise the list's own
            // background is used.
            Color backColor = e.Item.Selected ? PaletteTheme.Primary : _equipmentList.BackColor;
            using (var backBrush = new SolidBrush(backColor))
            {
                e.Graphics.FillRectangle(backBrush, fillBounds);
            }

            // Fill-indicator cell + bar on the "Fill" column. The bar reads
            // strings / box-capacity, with red overage when greater than 1.0.
            if (e.ColumnIndex == 2)
            {
                // Rows without an EquipmentRowTag fall through to plain text, even in the Fill
                // column.
                if (e.Item.Tag is EquipmentRowTag tag)
                {
                    // The bar sits 3px inside the cell on every side, with a minimum width of 20.
                    // Example: an 80px Fill column gives a 74px bar.
                    const int barMargin = 3;
                    int barHeight = fillBounds.Height - 6;
                    int barTop = fillBounds.Y + barMargin;
                    int barWidth = fillBounds.Width - (barMargin * 2);
                    if (barWidth < 20)
                    {
                        barWidth = 20;
                    }

                    // Track (unfilled portion)
                    using (var trackBrush = new SolidBrush(PaletteTheme.Border))
                    {
                        e.Graphics.FillRectangle(
                            trackBrush,
                            fillBounds.X + barMargin,
                            barTop,
                            barWidth,
                            barHeight);
                    }

                    // Fill (filled portion) - red on overage, green from 80%
                    double capped = Math.Min(tag.FillPct, 1.0);
                    // Example: a fill of 0.625 on a 74px bar gives 46px. A fill of 1.25 is capped
                    // at 1.0, so the whole 74px is painted.
                    int fillPx = (int)(barWidth * capped);
                    // Above 1.0 is Danger, 0.8 up to 1.0 is SuccessGreen, and anything lower is
                    // BrandBlue. Example: 0.625 is blue and 0.8 is green.
                    Color barColor = tag.FillPct > 1.0
                        ? PaletteTheme.Danger
                        : tag.FillPct >= 0.8
                            ? SuccessGreen
                            : BrandBlue;

                    // An empty box leaves only the track visible.
                    if (fillPx > 0)
                    {
                        using (var fillBrush = new SolidBrush(barColor))
                        {
                            e.Graphics.FillRectangle(
                                fillBrush,
                                fillBounds.X + barMargin,
                                barTop,
                                fillPx,
                                barHeight);
                        }
                    }

                    // Centered count text over the bar
                    TextRenderer.DrawText(
                        e.Graphics,
                        e.SubItem.Text,
                        _equipmentList.Font,
                        new Rectangle(fillBounds.X + barMargin, fillBounds.Y, barWidth, fillBounds.Height),
                        PaletteTheme.Surface,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    // Returns so the plain-text draw below does not overwrite the bar. Every other
                    // cell, and any Fill cell without a tag, gets left-aligned text with ellipsis.
                    return;
                }
            }

            // Default text draw for every other sub-item
            TextRenderer.DrawText(
                e.Graphics,
                e.SubItem.Text,
                _equipmentList.Font,
                fillBounds,
                e.Item.ForeColor,
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.LeftAndRightPadding);
        }

        private void EquipmentList_MouseClick(object sender, MouseEventArgs e)
        {
            // Clicks on empty list space return without doing anything.
            ListViewHitTestInfo hit = _equipmentList.HitTest(e.X, e.Y);
            if (hit?.Item == null)
            {
                return;
            }

            // Resolve the row by its Tag.
            if (!(hit.Item.Tag is EquipmentRowTag rowTag) || rowTag.Inv == null)
            {
                return;
            }

            // Only rows carrying a tag with a combiner reach the zoom.
            ZoomToEquipment(rowTag.Inv);
        }

        /// <summary>
        /// Zooms the current view to the combiner. Uses the block reference's
        /// current position, falling back to the cached insertion point.
        /// </summary>
        private void ZoomToEquipment(Inverter inv)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            try
            {
                // Starts from the cached insertion point, which is kept if the id does not open as
                // a BlockReference.
                double cx = inv.mInsertPt.X;
                double cy = inv.mInsertPt.Y;

                using (doc.LockDocument())
                {
                    using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        // Prefer the block reference's current position.
                        if (tr.GetObject(inv.mId, OpenMode.ForRead) is BlockReference br)
                        {
                            // The live block position wins over the cached point, so a box moved
                            // since the last Activate is still centred.
                            cx = br.Position.X;
                            cy = br.Position.Y;
                        }
                        tr.Commit();
                    }

                    Editor ed = doc.Editor;
                    var view = ed.GetCurrentView();
                    // Keeps the view's aspect ratio while setting the height to 200 drawing units.
                    // Example: a 400 × 300 view becomes 200 tall and about 266.7 wide, centred on
                    // the box. Any exception leaves the view as it was.
                    double aspect = view.Width / view.Height;
                    view.CenterPoint = new Point2d(cx, cy);
                    view.Height = 200;
                    view.Width = 200 * aspect;
                    ed.SetCurrentView(view);
                }
            }
            catch
            {
                // Ignore zoom errors - drawing view unchanged.
            }
        }

        // ==================================================================
        // Section E: Action Button Handlers
        // (L1/L2: Auto-Place -> Place Single -> Options -> Assign -> Balance -> Resize)
        // ==================================================================

        private void BtnAutoPlace_Click(object sender, EventArgs e)
        {
            // Ignored while a command is running or in demo mode.
            if (_commandInFlight) return;
            if (PaletteController.Instance?.State?.DemoMode ?? false) return;
            LockActionButtons();

            // Place as L1 combiners, then run homeruns once combiners and L2 exist.
            BranchCmd.PendingPlaceAsL2 = false;
            // The follow-on runs after the Idle refresh, so the counts it checks have just been
            // re-read by Activate. Homeruns are queued only when at least one combiner and one
            // central inverter exist.
            SubscribeCommandRefresh("AddAllInverters", () =>
            {
                if (_combinerCount > 0 && _l2Count > 0)
                {
                    SubscribeCommandRefresh("HomerunsAuto");
                    SendCommand("HomerunsAuto");
                }
            });
            // Queued after the subscription is in place. Because the command runs asynchronously,
            // this handler returns before any placement happens.
            SendCommand("AddAllInverters");
        }

        private void BtnPlaceOne_Click(object sender, EventArgs e)
        {
            if (_commandInFlight) return;
            if (PaletteController.Instance?.State?.DemoMode ?? false) return;
            LockActionButtons();
            // Same flow as auto-place, but for a single box and with no follow-on command.
            BranchCmd.PendingPlaceAsL2 = false;
            SubscribeCommandRefresh("AddInverter");
            SendCommand("AddInverter");
        }

        /// <summary>
        /// Prompts for a combiner box size and applies it either uniformly to all
        /// placed L1 combiners (updating the SKU setting) or per box from the
        /// recommender's plan.
        /// </summary>
        private void BtnResizeCombiners_Click(object sender, EventArgs e)
        {
            if (_commandInFlight) return;
            if (PaletteController.Instance?.State?.DemoMode ?? false) return;

            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;

                // The saved size is passed to the dialog as the current SKU and compared against
                // the uniform pick.
                int currentSku = Properties.Settings.Default.CombinerBoxConnections;

                // Collect the placed L1 combiners and their string counts; the per-box
                // load profile drives the recommender and the total drives the preview.
                var l1Inverters = new List<Inverter>();
                // Null entries and central (L2) entries are excluded. The order kept here is the
                // box order that the recommender plan and ApplyPerBoxSkus use.
                if (App.gInverterList != null)
                {
                    foreach (Inverter inv in App.gInverterList)
                    {
                        if (inv != null && !inv.IsL2)
                        {
                            l1Inverters.Add(inv);
                        }
                    }
                }

                // perBoxCountsL1[i] is the string count of l1Inverters[i]. This index pairing is
                // what lets a plan assignment at position i be applied to the matching combiner.
                var perBoxCountsL1 = new List<int>(l1Inverters.Count);
                int totalInputsLoad = 0;
                for (int i = 0; i < l1Inverters.Count; i++)
                {
                    int count = l1Inverters[i].mStrings?.Count ?? 0;
                    perBoxCountsL1.Add(count);
                    totalInputsLoad += count;
                }

                // Returns with an information box when there are no L1 combiners, or when none of
                // them carries a string, before any recommendation is computed.
                if (perBoxCountsL1.Count == 0)
                {
                    MessageBox.Show(
                        "No combiner boxes in the current drawing.",
                        "Resize combiners",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                if (totalInputsLoad == 0)
                {
                    MessageBox.Show(
                        "No strings are assigned to combiner boxes yet.",
                        "Resize combiners",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                // No list of available box sizes is passed. The recommender's own defaults decide
                // the sizes in the plan.
                var recommendation = CombinerPlacement.CombinerBoxAutoResizer.RecommendPerBox(
                    perBoxCountsL1,
                    availableCaps: null);

                int imputedBoxCount = perBoxCountsL1.Count;
                // The dialog receives the total string load, the box count, the current size and
                // the per-box plan, and returns a choice plus a uniform size.
                var pick = CombinerResizeDialog.PromptFixedCount(
                    itemLabel: "combiner box",
                    qty: totalInputsLoad,
                    imputedBoxCount: imputedBoxCount,
                    currentSkuPositions: currentSku,
                    perBoxRecommendation: recommendation);

                if (pick.Choice == CombinerResizeChoice.Cancel)
                {
                    return;
                }

                if (pick.Choice == CombinerResizeChoice.ApplyPerBox)
                {
                    // Per-box mode is refused unless every assignment in the plan is valid, and
                    // the drawing is left untouched.
                    if (recommendation == null || !recommendation.AllValid)
                    {
                        MessageBox.Show(
                            "Per-box sizing was not applied: at least one combiner carries more " +
                            "strings than the largest available box. Rebalance the strings first.",
                            "Resize combiners",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        return;
                    }

                    // Returns the count of rewritten boxes, or PerBoxApplyStale when the plan no
                    // longer fits the combiners. A null plan list or a count mismatch returns 0
                    // instead.
                    int perBoxUpdated = ApplyPerBoxSkus(doc, l1Inverters, recommendation);
                    // On a stale plan nothing was written. The SKU readout is refreshed so it
                    // reflects the current layout.
                    if (perBoxUpdated == PerBoxApplyStale)
                    {
                        MessageBox.Show(
                            "The combiner layout changed while this dialog was open, so the sizing " +
                            "plan no longer matches the drawing. Nothing was changed. Re-open Resize " +
                            "to size against the current layout.",
                            "Resize combiners",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        RefreshSkuSection();
                        return;
                    }

                    MessageBox.Show(
                        $"Updated {perBoxUpdated} combiner(s) to per-box sizing across " +
                        $"{recommendation.DistinctSkuCount} " +
                        $"size(s). {recommendation.BoxesDownsizedVsUniform} " +
                        $"box(es) came down from {recommendation.UniformSizePerBox}-input, " +
                        $"saving {recommendation.InputPositionsSavedVsUniform} input positions.",
                        "Combiners resized",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    RefreshSkuSection();
                    PaletteController.Instance?.NotifyStepStateChanged();
                    return;
                }

                // Uniform mode: single SKU applied across all combiners.
                int newSku = pick.TotalStringsPerCombiner;
                // Picking the size already saved ends silently without touching the drawing or
                // settings.
                if (newSku == currentSku) return;

                // Every non-L2 entry in App.gInverterList is rewritten, not only those collected
                // above.
                int updated = ApplySkuToAllCombiners(doc, newSku);

                // The new size is saved after the block rewrite and regardless of how many boxes
                // succeeded, so the readout uses it from now on.
                Properties.Settings.Default.CombinerBoxConnections = newSku;
                Properties.Settings.Default.Save();

                MessageBox.Show(
                    $"Updated {updated} combiner(s) from {currentSku}-input to {newSku}-input.",
                    "Combiners resized",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                RefreshSkuSection();
                PaletteController.Instance?.NotifyStepStateChanged();
            }
            catch (Exception ex)
            {
                // Any exception, including one from the dialog or the recommender, ends in an
                // error box.
                MessageBox.Show("Error resizing combiners: " + ex.Message,
                    "Resize combiners", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Applies the per-box plan: plan.Assignments[i] sizes l1Inverters[i].
        /// First validates the whole plan against the current combiners and returns
        /// PerBoxApplyStale without changes if an assignment is out of order or too
        /// small for its box's load; then rewrites each box's input count.
        /// Returns the number of combiners updated.
        /// </summary>
        private static int ApplyPerBoxSkus(
            Autodesk.AutoCAD.ApplicationServices.Document doc,
            System.Collections.Generic.List<Inverter> l1Inverters,
            CombinerPlacement.PerBoxSizingPlan plan)
        {
            // Missing inputs, a missing assignment list, or a plan whose length differs from the
            // combiner list all return 0 without opening a transaction.
            if (doc == null || l1Inverters == null || plan == null)
            {
                return 0;
            }

            if (plan.Assignments == null)
            {
                return 0;
            }

            if (plan.Assignments.Count != l1Inverters.Count)
            {
                return 0;
            }

            // The first pass only validates. Nothing is written unless every usable assignment is
            // at its own index and at least as large as that box's current string count.
            for (int i = 0; i < plan.Assignments.Count; i++)
            {
                CombinerPlacement.PerBoxAssignment assignment = plan.Assignments[i];
                if (assignment == null || !assignment.IsValid || assignment.SizePerBox <= 0)
                {
                    continue;
                }

                // Example: an assignment at position 2 that reports BoxIndex 3 means the plan no
                // longer lines up with the list, so the whole apply is abandoned.
                if (assignment.BoxIndex != i) // out-of-order plan
                {
                    return PerBoxApplyStale;
                }

                Inverter inv = l1Inverters[i];
                if (inv == null || inv.IsL2)
                {
                    continue;
                }

                // Example: a box now holding 10 strings with a planned size of 8 fails, because
                // writing it would undersize that box.
                if ((inv.mStrings?.Count ?? 0) > assignment.SizePerBox) // too small for this box's load
                {
                    return PerBoxApplyStale;
                }
            }

            // The write pass uses one transaction for all boxes and skips the same entries the
            // validation pass skipped.
            int updated = 0;
            using (doc.LockDocument())
            {
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    for (int i = 0; i < plan.Assignments.Count; i++)
                    {
                        CombinerPlacement.PerBoxAssignment assignment = plan.Assignments[i];
                        if (assignment == null || !assignment.IsValid || assignment.SizePerBox <= 0 || assignment.BoxIndex != i)
                        {
                            continue;
                        }

                        Inverter inv = l1Inverters[i];
                        if (inv == null || inv.IsL2)
                        {
                            continue;
                        }

                        // Boxes already at the planned size are left alone and are not counted as
                        // updated.
                        if (inv.BoxInputCount == assignment.SizePerBox)
                        {
                            continue;
                        }

                        try
                        {
                            // Ids that do not open as a BlockReference are skipped. A failure on
                            // any single box is swallowed so the remaining boxes are still
                            // written.
                            if (!(tr.GetObject(inv.mId, OpenMode.ForRead) is BlockReference br))
                            {
                                continue;
                            }

                            AcadCommandBase.RegisterApp(doc.Database);
                            Inverter.UpdateBoxInputCount(tr, br, assignment.SizePerBox);
                            // The cached count is updated only after the block write succeeds, so
                            // the in-memory value matches the drawing.
                            inv.BoxInputCount = assignment.SizePerBox;
                            updated++;
                        }
                        catch
                        {
                            // One bad block reference must not wedge the whole resize.
                        }
                    }

                    // One commit covers every box written in the loop.
                    tr.Commit();
                }
            }

            return updated;
        }

        private static int ApplySkuToAllCombiners(
            Autodesk.AutoCAD.ApplicationServices.Document doc,
            int newSku)
        {
            // Rewrites the input count on every L1 combiner box block reference.
            int updated = 0;
            // A null list returns 0 before the document is locked.
            if (App.gInverterList == null)
            {
                return 0;
            }

            using (doc.LockDocument())
            {
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    // The whole list is rewritten in a single transaction. The returned count
                    // includes only blocks whose write did not throw.
                    foreach (Inverter inv in App.gInverterList)
                    {
                        if (inv.IsL2) // skip central (L2) boxes
                        {
                            continue;
                        }

                        try
                        {
                            if (!(tr.GetObject(inv.mId, OpenMode.ForRead) is BlockReference br))
                            {
                                continue;
                            }

                            AcadCommandBase.RegisterApp(doc.Database);
                            Inverter.UpdateBoxInputCount(
                                tr, br, newSku);
                            // The cached count changes only after the block write succeeds.
                            inv.BoxInputCount = newSku;
                            updated++;
                        }
                        catch
                        {
                            // Tolerate one bad block reference.
                        }
                    }
                    tr.Commit();
                }
            }

            return updated;
        }

        // ==================================================================
        // Section F: Command Lock & Panel Refresh Helpers
        // ==================================================================

        private void LockActionButtons()
        {
            // Sets the in-flight flag, disables the five action buttons and points the user to the
            // command line. Only the Idle callback from SubscribeCommandRefresh, or a missing
            // document there, reverses this.
            _commandInFlight = true;

            if (_btnAutoPlace != null) _btnAutoPlace.Enabled = false;
            if (_btnPlaceOne != null) _btnPlaceOne.Enabled = false;
            if (_btnAssign != null) _btnAssign.Enabled = false;
            if (_btnBalance != null) _btnBalance.Enabled = false;
            if (_btnResizeCombiners != null) _btnResizeCombiners.Enabled = false;

            if (_statusLabel != null)
            {
                _statusLabel.Text = "Working… follow the AutoCAD command line.";
                _statusLabel.ForeColor = BrandBlue;
            }
        }

        private void UnlockActionButtons()
        {
            _commandInFlight = false;

            // Re-enables all five buttons unconditionally. The Activate call that follows in the
            // Idle callback then disables auto-place again if there are still no L2 inverters.
            if (_btnAutoPlace != null) _btnAutoPlace.Enabled = true;
            if (_btnPlaceOne != null) _btnPlaceOne.Enabled = true;
            if (_btnAssign != null) _btnAssign.Enabled = true;
            if (_btnBalance != null) _btnBalance.Enabled = true;
            if (_btnResizeCombiners != null) _btnResizeCombiners.Enabled = true;
        }

        /// <summary>
        /// Subscribes a one-shot per-command handler. When the named command
        /// ends, is cancelled or fails, schedules a single Idle callback that
        /// unlocks the buttons, re-runs Activate() (so the panel reflects
        /// newly-placed combiner blocks, assigned strings, and SKU updates),
        /// notifies the controller, and then fires the optional follow-on
        /// action (e.g. send HomerunsAuto after AddAllInverters).
        /// </summary>
        private void SubscribeCommandRefresh(string expectedCommand, Action onRefreshed = null)
        {
            // Runs once: it removes itself from Idle first, so it cannot fire again on the next
            // idle tick.
            void OnIdle(object _, System.EventArgs __)
            {
                Application.Idle -= OnIdle;
                // The unlock must come before Activate, so the enabled states that Activate sets
                // are the ones that remain. Exceptions from either step are swallowed so the
                // notification and follow-on still run.
                try { UnlockActionButtons(); } catch { }
                try { Activate(); } catch { }
                PaletteController.Instance?.NotifyStepStateChanged();
                // The follow-on runs last, after the counts have been refreshed, so chained
                // commands can rely on fresh values.
                onRefreshed?.Invoke();
            }

            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                // Without a document nothing is hooked and the buttons are unlocked at once.
                // Otherwise they would stay disabled with no event to free them.
                if (doc == null)
                {
                    UnlockActionButtons();
                    return;
                }

                void OnEnded(object s, CommandEventArgs ea)
                {
                    // Events for other commands are ignored. Names are compared case-insensitively
                    // against the global command name.
                    if (!string.Equals(ea.GlobalCommandName, expectedCommand, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    // Detaches before scheduling the Idle callback, so a later run of the same
                    // command cannot trigger this refresh a second time.
                    Detach();
                    Application.Idle += OnIdle;
                }

                void OnCancelled(object s, CommandEventArgs ea)
                {
                    if (!string.Equals(ea.GlobalCommandName, expectedCommand, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    Detach();
                    Application.Idle += OnIdle;
                }

                // Removes all three handlers together. A failure is routed to the same handler as
                // a cancel, so ending, cancelling and failing each detach everything.
                void Detach()
                {
                    doc.CommandEnded -= OnEnded;
                    doc.CommandCancelled -= OnCancelled;
                    doc.CommandFailed -= OnCancelled;
                }

                // Hooks completion, cancellation and failure so the buttons unlock however the
                // command finishes.
                doc.CommandEnded += OnEnded;
                doc.CommandCancelled += OnCancelled;
                doc.CommandFailed += OnCancelled;
            }
            catch
            {
                // Ignore subscription errors - panel just won't auto-refresh.
            }
        }

        private void SendCommand(string commandName)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            // Moves focus to the AutoCAD main window so the queued string goes to the command line
            // rather than the palette.
            Application.MainWindow.Focus();
            // Two escape characters cancel any command already in progress, and the trailing
            // newline submits the name. The call activates the document, does not echo the
            // command, and queues it to run after this handler returns.
            doc.SendStringToExecute("\x1B" + "\x1B" + commandName + "\n", true, false, false);
        }
    }
}
