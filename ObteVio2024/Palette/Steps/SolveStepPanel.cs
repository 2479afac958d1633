/*
 * Drives the solve step of a palette hosted in AutoCAD. It sends the solver and manual stringing
 * commands to the active drawing, then reads model space to summarise string polylines by panel
 * count and to check how fully each panel group is strung. It also shows background search
 * progress, a result history that can revert or reapply saved snapshots, and an advisory what-if
 * table of string lengths. Activate subscribes to the search poller and starts a two-second poll
 * timer, and Deactivate undoes both. A Solve click locks the action buttons, hooks one-shot
 * command-end handlers and sends the command; the command events, the poller's SolveCompleted
 * event or a changed string count seen by the timer then unlock the buttons and repaint. The flag
 * _hasSolvedStrings drives both CanAdvance and the manual tools, and demo mode replaces every
 * drawing read with canned results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using ObteVio.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ObteVio.Palette.Steps
{
    using Core = Autodesk.AutoCAD.ApplicationServices.Core; // declared here so it is found before the ObteVio.Core namespace
    /// <summary>
    /// Step 3: Run the string solver and access manual stringing tools.
    ///
    /// Solve sends the Solve command, which places string polylines in the
    /// drawing. Manual tools (Swap, Add, Delete, Flip, Single, Multi) send
    /// their commands to the active drawing.
    ///
    /// Next is disabled until at least one string exists in the drawing.
    /// Completion is picked up from the document's command events, the
    /// poller's solve-completed event and a fallback poll.
    /// </summary>
    public class SolveStepPanel : UserControl, IStepPanel
    {
        /// <summary>
        /// Given to the what-if toggle label as its control Name, so code outside this class can
        /// find that label through the Controls tree by name rather than holding a field reference.
        /// </summary>
        internal const string WhatIfToggleName = "_lblWhatIfToggle";
        /// <summary>
        /// Fallback delay in milliseconds passed to RunOnceWhenIdleOrPumped after a Solve command
        /// ends. If no idle moment arrives within this time, the deferred Activate still runs.
        /// </summary>
        private const int RefreshFallbackMs = 750;

        private static readonly Color BrandBlue     = PaletteTheme.Primary;
        private static readonly Color TextPrimary   = PaletteTheme.TextPrimary;
        private static readonly Color TextSecondary = PaletteTheme.TextSecondary;
        private static readonly Color CardBorder    = PaletteTheme.Border;
        private static readonly Color SubtleGray    = PaletteTheme.SurfaceSubtle;
        /// <summary>
        /// Background for the what-if row whose string length matches the current setting. It uses
        /// the same theme colour as the overview card.
        /// </summary>
        private static readonly Color CurrentRowHighlight = PaletteTheme.SurfaceSubtle;

        // ── State ─────────────────────────────────────────────────────

        private bool _hasSolvedStrings;
        /// <summary>
        /// Set by LockActionButtons and cleared by UnlockActionButtons. The Solve click and all six
        /// manual tool clicks return at once while it is true, so a second command string cannot be
        /// typed into a command that is still prompting. Only the Solve path sets it; the manual
        /// tools send their commands without locking.
        /// </summary>
        private bool _commandInFlight;

        // ── Controls ─────────────────────────────────────────────────

        private Button _btnSolve;
        /// <summary>
        /// Single status line written by Activate, the poll timer, the solve completion handler and
        /// the demo paths. ApplyCoverage overwrites it only when the text starts with the check
        /// mark, so keep that leading character on success messages.
        /// </summary>
        private Label  _statusLabel;

        // String overview panel
        private Panel _stringOverviewPanel;
        /// <summary>
        /// Its first line is the headline, and any following lines list strings per length.
        /// ApplyCoverage replaces only the text before the first newline, so the per-length rows
        /// survive a coverage update.
        /// </summary>
        private Label _stringOverviewLabel;
        private Label _coverageWarningLabel;             // warning text under the overview when some panel groups are not fully strung
        private System.Collections.Generic.List<GroupStrungCount> _strungCoverage; // cached per-group coverage from the last overview refresh

        // Manual tool buttons
        private Button _btnSwap;
        private Button _btnAddString;
        private Button _btnDeleteString;
        private Button _btnFlipString;
        private Button _btnSingleString;
        private Button _btnMultiString;
        private Label  _manualHeaderLabel;
        /// <summary>
        /// Both tool rows flow top-down without wrapping, so each button sits on its own line
        /// inside its row.
        /// </summary>
        private FlowLayoutPanel _manualToolRow1;
        private FlowLayoutPanel _manualToolRow2;
        /// <summary>
        /// One ToolTip shared by the manual tools header and all six buttons.
        /// RefreshManualToolsEnabled sets its text to empty when the tools are enabled and to a
        /// hint when they are disabled.
        /// </summary>
        private ToolTip _manualToolsTip;

        // Optimizer option
        private CheckBox _chkOptimizers;

        // Deep-search results card
        private Panel _deepResultsCard;
        private Label _deepResultsStatus;
        /// <summary>
        /// Opens the modal search status dialog. Both the card and the history list are refreshed
        /// after the dialog closes.
        /// </summary>
        private Button _btnViewDeepResults;

        // Result history section
        private Label _historyToggleLabel;
        private Panel _historySection;
        private ListView _historyListView;
        private Button _historyActionButton;
        /// <summary>
        /// Toggled by clicks on the history header. While it is false the list is still reloaded,
        /// but its container stays hidden.
        /// </summary>
        private bool _historySectionExpanded = false;
        /// <summary>
        /// Replaced wholesale on each RefreshHistoryView. RefreshDeepResultsCard also reads its
        /// count, so the card can stay visible after all background jobs are gone.
        /// </summary>
        private List<DeepSearchHistoryEntry> _historyEntries = new List<DeepSearchHistoryEntry>();

        // Live-update glue - attach to DeepSearchPoller events while the panel
        // is visible so unseen-count changes and solve completions surface
        // immediately instead of waiting for the next panel re-activation.
        private bool _pollerEventsAttached;
        /// <summary>
        /// Created by StartPollFallback and set back to null by StopPollFallback. The null check
        /// makes a repeated Activate reuse the running timer instead of stacking a second one.
        /// </summary>
        private System.Windows.Forms.Timer _pollTimer;
        /// <summary>
        /// Activate overwrites it with the count it reads from the drawing. The timer therefore
        /// reacts only to changes that happen after activation, not to strings that were already
        /// present.
        /// </summary>
        private int _lastObservedStringCount = -1;   // -1 = unknown, forces first-pass render
        /// <summary>
        /// Static, so one flag serves every instance for the whole session.
        /// TryClaimStringScanZeroLog flips it once, and only ResetStringScanZeroLogForTests clears
        /// it again.
        /// </summary>
        private static bool s_didLogStringScanZero = false;

        // Demo-mode UI: shown only while DemoMode is on. The "cliff" banner
        // and fallback button are populated by ShowDemoCliffBanner when the
        // canned cliff result fires.
        private Panel _demoCliffBanner;
        private Label _demoCliffTitle;
        private Label _demoCliffBody;
        /// <summary>
        /// The Tag holds the recommended fallback length that ShowDemoCliffBanner stores.
        /// DemoCliffApply_Click reads it back when the button is pressed.
        /// </summary>
        private Button _demoCliffApply;

        // Advisory recommendations section (collapsible, sits at bottom).
        private Label _recsToggleLabel;
        private Panel _recsSection;
        private ListView _recsListView;
        private Label _recsNoteLabel;
        /// <summary>
        /// Toggled by the what-if header. While it is true, the poll timer and the solve completion
        /// path also rebuild the table.
        /// </summary>
        private bool _recsSectionExpanded = false;

        // ── IStepPanel ────────────────────────────────────────────────

        public string StepName => "Solve";
        public string StepNumber => "3";
        public UserControl Control => this;
        public StepStatus Status { get; set; } = StepStatus.NotStarted;
        /// <summary>
        /// Reads _hasSolvedStrings. That flag is set by Activate's drawing read, the poll timer,
        /// ApplySolveCompleted and the demo paths, so whichever of these ran last decides whether
        /// Next is available.
        /// </summary>
        public bool CanAdvance => _hasSolvedStrings;

        /// <summary>
        /// True when the active drawing already holds string polylines.
        /// Returns false when there is no drawing or the check fails.
        /// </summary>
        public bool HasDrawingPrerequisites()
        {
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return false;
                // Counts through PaletteDrawingCounts directly, without the bucketing or
                // foreign-layer tally that the overview uses. Any count above zero counts as met.
                return PaletteDrawingCounts.CountStringPolylines(doc.Database) > 0;
            }
            catch (Exception ex)
            {
                // Writes to the command line of the active document. The null-conditional skips
                // the message when no document is open at the moment of failure.
                Application.DocumentManager.MdiActiveDocument?.Editor
                   .WriteMessage($"\n[Palette/{StepName}] prerequisite check failed: {ex.GetType().Name}: {ex.Message}\n");
                return false;
            }
        }

        /// <summary>
        /// Rate limits the once-per-session zero-found diagnostic. Returns
        /// true only on the first call so the caller can emit a single
        /// breadcrumb without spamming the command line on every poll.
        /// </summary>
        internal static bool TryClaimStringScanZeroLog()
        {
            // The first call flips the flag and returns true. Every later call sees the flag set
            // and returns false, so the caller logs its breadcrumb only once.
            if (s_didLogStringScanZero) return false;
            s_didLogStringScanZero = true;
            return true;
        }

        /// <summary>
        /// Resets the once-per-session scan-zero log flag so tests can
        /// observe the breadcrumb path and restore the latch afterwards.
        /// </summary>
        internal static void ResetStringScanZeroLogForTests()
        {
            s_didLogStringScanZero = false;
        }

        // ── Constructor ───────────────────────────────────────────────

        public SolveStepPanel()
        {
            BackColor = PaletteTheme.Surface;
            Dock = DockStyle.Fill;
            // Builds every control before the theme pass, so PaletteTheme.Apply receives the
            // control with all its children already in place.
            BuildLayout();
            PaletteTheme.Apply(this);
        }

        private void BuildLayout()
        {
            // The outer panel fills the step area and scrolls. The top-docked flow inside it grows
            // with its content, so tall content scrolls instead of being clipped.
            var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                Padding = new Padding(12, 8, 12, 8)
            };

            // Starts at a width limit of 400 so the text wraps. The SizeChanged handler below
            // resets the limit to the current layout width.
            var descLabel = new Label
            {
                Text = "Solve assigns panel sequences within each panel group. Improvements to the current solution appear below automatically.",
                Font = PaletteTheme.Helper, ForeColor = TextSecondary,
                AutoSize = true, MaximumSize = new Size(400, 0),
                Margin = new Padding(0, 0, 0, 6)
            };
            flow.Controls.Add(descLabel);

            // Solve button
            _btnSolve = new Button
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10, 4, 10, 4), MinimumSize = new Size(0, 28),
                Text = "Solve All", Size = new Size(140, 32),
                FlatStyle = FlatStyle.Flat, Font = PaletteTheme.SectionHeader,
                ForeColor = PaletteTheme.OnPrimary, BackColor = BrandBlue,
                Margin = new Padding(0, 4, 0, 8)
            };
            // Removes the flat-style border so the button shows only its brand fill.
            _btnSolve.FlatAppearance.BorderSize = 0;
            _btnSolve.Click += BtnSolve_Click;
            PaletteHelpText.Set(_btnSolve, "Run the rooftop stringing solver for all panel groups.", null);
            flow.Controls.Add(_btnSolve);

            _statusLabel = new Label
            {
                Text = "Not yet solved.", Font = PaletteTheme.Helper,
                ForeColor = TextSecondary, AutoSize = true,
                Margin = new Padding(0, 0, 0, 6)
            };
            flow.Controls.Add(_statusLabel);

            // Starts from the saved UseOptimizers setting. Activate assigns it again from settings
            // on each entry.
            _chkOptimizers = new CheckBox
            {
                Text = "Include optimizers", Font = PaletteTheme.Helper,
                ForeColor = TextSecondary, AutoSize = true,
                Checked = ObteVio.Properties.Settings.Default.UseOptimizers,
                Margin = new Padding(0, 0, 0, 4)
            };
            // Saves the setting on every toggle. A WinForms CheckedChanged event fires only when
            // the value actually changes, so the re-sync in Activate triggers a save only if the
            // setting and the box disagree.
            _chkOptimizers.CheckedChanged += (s, e) => {
                ObteVio.Properties.Settings.Default.UseOptimizers = _chkOptimizers.Checked;
                ObteVio.Properties.Settings.Default.Save();
            };
            PaletteHelpText.Set(_chkOptimizers, "Include optimizer devices in downstream equipment schedules and project outputs.", null);
            // Overrides the Helper font set in the initializer, so the checkbox reads as a section
            // header.
            _chkOptimizers.Font = PaletteTheme.SectionHeader;
            flow.Controls.Add(_chkOptimizers);

            // Explain the choice instead of just labelling it.
            flow.Controls.Add(PaletteTheme.ChoiceExplanation(
                "Add optimizers to the equipment schedule."));

            // String overview panel (plain language results summary)
            BuildStringOverviewPanel(flow);

            // Demo-mode cliff banner. Hidden by default; populated when the
            // operator clicks Solve with DemoMode active and the canned
            // cliff result fires.
            BuildDemoCliffBanner(flow);

            // Deep search results card (auto-appears when background jobs running)
            BuildDeepResultsCard(flow);

            // Result history section
            BuildHistorySection(flow);

            // Separator
            var sep = new Label
            {
                Text = "",
                Size = new Size(100, 1),
                BorderStyle = BorderStyle.Fixed3D,
                Margin = new Padding(0, 4, 0, 4)
            };
            // Starts 100 pixels wide. The SizeChanged handler stretches it to the layout width.
            flow.Controls.Add(sep);

            // Manual tools header
            _manualHeaderLabel = new Label
            {
                Text = "MANUAL STRINGING TOOLS", Font = PaletteTheme.SectionHeader,
                ForeColor = TextSecondary, AutoSize = true,
                Margin = new Padding(0, 2, 0, 4)
            };
            flow.Controls.Add(_manualHeaderLabel);

            // Delays are in milliseconds: a tip appears after 400, stays up for 5000, and moving
            // to another control reshows after 200.
            _manualToolsTip = new ToolTip
            {
                AutoPopDelay = 5000,
                InitialDelay = 400,
                ReshowDelay = 200
            };

            // Tool row 1: common tools.
            _manualToolRow1 = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
                Margin = new Padding(0, 0, 0, 2)
            };

            // Each manual tool handler checks the in-flight flag and then sends its command
            // without calling LockActionButtons, so only a Solve run locks the panel.
            _btnSwap = MakeSmallButton("Swap Strings");
            _btnSwap.Click += (s, e) => { if (_commandInFlight) return; SendCommand("Swap"); };
            PaletteHelpText.Set(_btnSwap, "Swap panel assignments between two existing strings.", null);
            _manualToolRow1.Controls.Add(_btnSwap);

            _btnAddString = MakeSmallButton("Add String");
            _btnAddString.Click += (s, e) => { if (_commandInFlight) return; SendCommand("AddString"); };
            PaletteHelpText.Set(_btnAddString, "Manually add a new string by selecting panels in the drawing.", null);
            _manualToolRow1.Controls.Add(_btnAddString);

            _btnDeleteString = MakeSmallButton("Delete String");
            _btnDeleteString.Click += (s, e) => { if (_commandInFlight) return; SendCommand("DeleteString"); };
            PaletteHelpText.Set(_btnDeleteString, "Delete a selected string from the drawing.", null);
            _manualToolRow1.Controls.Add(_btnDeleteString);

            // Row 1 is added to the main flow before the row 2 buttons are built, which fixes the
            // on-screen order.
            flow.Controls.Add(_manualToolRow1);

            // Tool row 2: advanced tools
            _manualToolRow2 = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
                Margin = new Padding(0, 0, 0, 6)
            };

            _btnFlipString = MakeSmallButton("Flip String");
            _btnFlipString.Click += (s, e) => { if (_commandInFlight) return; SendCommand("FlipString"); };
            PaletteHelpText.Set(_btnFlipString, "Reverse the panel order of a selected string.", null);
            _manualToolRow2.Controls.Add(_btnFlipString);

            _btnSingleString = MakeSmallButton("Single String");
            _btnSingleString.Click += (s, e) => { if (_commandInFlight) return; SendCommand("SingleString"); };
            PaletteHelpText.Set(_btnSingleString, "Create one manual string from the selected panels.", null);
            _manualToolRow2.Controls.Add(_btnSingleString);

            _btnMultiString = MakeSmallButton("Multi String");
            _btnMultiString.Click += (s, e) => { if (_commandInFlight) return; SendCommand("MultiString"); };
            PaletteHelpText.Set(_btnMultiString, "Create multiple manual strings from the selected panels.", null);
            _manualToolRow2.Controls.Add(_btnMultiString);

            // Row 2 goes in after row 1 and before the what-if separator.
            flow.Controls.Add(_manualToolRow2);

            // Advisory recommendations section - collapsed by default.
            // Cursor.Hand signals the clickable header.
            var recsSep = new Label
            {
                Text = "",
                Size = new Size(100, 1),
                BorderStyle = BorderStyle.Fixed3D,
                Margin = new Padding(0, 4, 0, 4)
            };
            flow.Controls.Add(recsSep);

            _recsToggleLabel = new Label
            {
                Text = "▸  WHAT-IF ANALYSIS", AutoSize = true,
                Font = PaletteTheme.SectionHeader, ForeColor = TextSecondary,
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 0, 0, 4)
            };
            // The Name is what external lookups use, which is why it comes from the shared
            // constant rather than a literal.
            _recsToggleLabel.Name = WhatIfToggleName;
            _recsToggleLabel.Click += RecsToggle_Click;
            flow.Controls.Add(_recsToggleLabel);

            // Starts hidden; RecsToggle_Click shows it and fills the table on first expansion.
            _recsSection = new Panel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Visible = false,
                Margin = new Padding(0, 0, 0, 0)
            };
            BuildRecommendationsSection(_recsSection);
            flow.Controls.Add(_recsSection);

            // Keep the table and the wrapping notes at the layout width
            // as the panel resizes.
            var previousWidth = -1;
            // The handler keeps previousWidth in a closure, so each resize compares against the
            // last width it applied.
            flow.SizeChanged += (s, e) =>
            {
                // Client width minus the flow's left and right padding, and never below 1. For
                // example, a client width of 424 with 12 pixels of padding on each side gives 400.
                var layoutWidth = Math.Max(
                    1,
                    flow.ClientSize.Width - flow.Padding.Horizontal);
                // Returns early when the width is unchanged, so size events that do not change the
                // width leave the child sizes alone.
                if (layoutWidth == previousWidth) return;
                previousWidth = layoutWidth;
                descLabel.MaximumSize = new Size(layoutWidth, 0);
                sep.Width = layoutWidth;
                recsSep.Width = layoutWidth;
                // Only the what-if table tracks the width; the history list keeps its fixed size.
                _recsListView.Width = layoutWidth;
            };

            scroll.Controls.Add(flow);
            Controls.Add(scroll);
        }

        /// <summary>
        /// Every manual tool button starts disabled. Only RefreshManualToolsEnabled turns them on,
        /// and only once strings are known to exist.
        /// </summary>
        private Button MakeSmallButton(string text)
        {
            var b = new Button
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10, 4, 10, 4), MinimumSize = new Size(0, 28),
                Text = text, Size = new Size(96, 26),
                FlatStyle = FlatStyle.Flat, Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                Enabled = false,
                Margin = new Padding(0, 0, 4, 0)
            };
            // The flat border uses the card border colour so the small buttons read as secondary
            // to Solve.
            b.FlatAppearance.BorderColor = CardBorder;
            return b;
        }

        // ── Lifecycle ─────────────────────────────────────────────────

        public void Activate()
        {
            // Clearing unseen improvements first means the card refresh below already reflects
            // that the user is now looking at this step.
            DeepSearchPoller.ClearUnseen();
            AttachPollerEvents();
            // The two-second timer catches string count changes that neither command events nor
            // poller events report.
            StartPollFallback();
            RefreshDeepResultsCard();
            RefreshHistoryView();
            var state = PaletteController.Instance?.State;
            // In demo mode the method returns after resetting the idle text, hiding the banner and
            // refreshing. The drawing read, the last-count seed and the optimizer sync below are
            // skipped.
            if (state?.DemoMode == true)
            {
                // Demo mode: don't query the drawing - Solve is a simulation
                // and there's no real result to refresh. Reset to idle;
                // BtnSolve_Click repopulates after the next click.
                if (!_hasSolvedStrings && _statusLabel != null)
                {
                    // Resets the status only when no demo solve has succeeded. After a clean demo
                    // solve the success text stays.
                    _statusLabel.Text = "Not yet solved.";
                    _statusLabel.ForeColor = TextSecondary;
                }
                // The cliff banner is hidden on every demo entry. It reappears only from a new
                // Solve click that hits the cliff.
                HideDemoCliffBanner();
                RefreshStringOverview();
                RefreshManualToolsEnabled();
                return;
            }
            // Reflect what's in the drawing on (re)entry: if strings already exist the user
            // has solved before; otherwise leave the panel in the not-yet-solved state.
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    // Counts accepted string polylines in model space and sums them across
                    // lengths. For example, buckets {12:3, 11:1} give a total of 4.
                    var buckets = ReadStringLengthBuckets();
                    int total = buckets == null
                        ? 0
                        : buckets.Values.Sum();
                    _hasSolvedStrings = total > 0;
                    // Seeding the last observed count here means the next timer tick sees no
                    // change and does not repeat this refresh.
                    _lastObservedStringCount = total;
                    if (_statusLabel != null)
                    {
                        // With strings present the panel treats the step as solved even though no
                        // Solve ran in this session.
                        _statusLabel.Text = _hasSolvedStrings
                            ? $"✓  {total} string(s) in drawing. Click Next to continue, or use the manual tools to adjust."
                            : "Not yet solved.";
                        _statusLabel.ForeColor = _hasSolvedStrings ? BrandBlue : TextSecondary;
                    }
                }
            }
            catch (Exception) { }
            // Sync the optimizer setting to UI state
            if (_chkOptimizers != null)
            {
                // Pulls the saved setting back into the checkbox, in case another part of the
                // program changed it while this step was hidden.
                _chkOptimizers.Checked = ObteVio.Properties.Settings.Default.UseOptimizers;
            }

            RefreshStringOverview();
            RefreshManualToolsEnabled();
        }

        /// <summary>
        /// Stops live updates while the step is hidden. Document command handlers from a pending
        /// Solve are not removed here; they remove themselves when that command finishes and then
        /// call Activate.
        /// </summary>
        public void Deactivate()
        {
            DetachPollerEvents();
            StopPollFallback();
        }

        // ── Recommendations section ───────────────────────────────────

        private void BuildRecommendationsSection(Panel container)
        {
            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
            };

            var info = new Label
            {
                Text = "How would the design change if string length were different?",
                Font = PaletteTheme.Helper, ForeColor = TextSecondary,
                AutoSize = true, MaximumSize = new Size(400, 0),
                Margin = new Padding(0, 0, 0, 4)
            };
            flow.Controls.Add(info);

            // Column widths below are in pixels. The last column has an empty header and holds
            // only the current-length marker.
            _recsListView = new ListView
            {
                Size = new Size(300, 120),
                View = View.Details, FullRowSelect = true, GridLines = true,
                HideSelection = false, MultiSelect = false,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                Font = PaletteTheme.Helper,
                Margin = new Padding(0, 0, 0, 4)
            };
            // Columns in order: string length, total strings, full strings, remainder panels,
            // inverter count and DC/AC ratio.
            _recsListView.Columns.Add("Str Len",  52);
            _recsListView.Columns.Add("Strings",  52);
            _recsListView.Columns.Add("Full",     40);
            _recsListView.Columns.Add("Rem",      36);
            _recsListView.Columns.Add("Inv",      36);
            _recsListView.Columns.Add("DC/AC",    50);
            _recsListView.Columns.Add("",          60);
            flow.Controls.Add(_recsListView);

            _recsNoteLabel = new Label
            {
                Text = "Advisory only - change string length in the Configure step.",
                Font = PaletteTheme.Helper, ForeColor = TextSecondary,
                AutoSize = true, MaximumSize = new Size(400, 0),
                Margin = new Padding(0, 0, 0, 0)
            };
            flow.Controls.Add(_recsNoteLabel);

            container.Controls.Add(flow);
        }

        /// <summary>
        /// The table is rebuilt only on expansion, so the collapsed section triggers no drawing
        /// reads.
        /// </summary>
        private void RecsToggle_Click(object sender, EventArgs e)
        {
            _recsSectionExpanded = !_recsSectionExpanded;
            _recsSection.Visible = _recsSectionExpanded;
            // The arrow glyph shows state: pointing right when collapsed, pointing down when
            // expanded.
            _recsToggleLabel.Text = _recsSectionExpanded
                ? "▾  WHAT-IF ANALYSIS"
                : "▸  WHAT-IF ANALYSIS";
            if (_recsSectionExpanded)
            {
                RefreshRecommendations();
            }
        }

        private void RefreshRecommendations()
        {
            // Clearing first means a failed or skipped read leaves an empty table rather than
            // stale rows.
            _recsListView.Items.Clear();
            try
            {
                var doc = Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;

                int panelsInSeq  = 0;
                int totalPanels  = 0;
                int invStrings   = 0;
                double acKwPerStr = 0;
                double invAcKw   = 0;

                // The drawing-properties read and the panel estimate run under a document lock,
                // because a palette click is not inside a command.
                using (doc.LockDocument())
                {
                    var djson = new DrawingProperties().Default;
                    panelsInSeq = djson.PanelsInSequence;
                    // With a string number of 1 or less the estimate is skipped and stays 0, which
                    // sends the method to the placeholder row below.
                    totalPanels = djson.StringNumber > 1
                        ? CountTotalPanels()
                        : 0;

                    // The per-drawing inverter type keyed 'A' is preferred, with global settings
                    // as the fallback. If both are missing, strings per inverter and AC power stay
                    // 0.
                    InverterTypeConfig invCfg = null;
                    if (djson.InverterTypes != null && djson.InverterTypes.ContainsKey('A'))
                        invCfg = djson.InverterTypes['A'];
                    if (invCfg == null)
                        invCfg = InverterTypeConfigFactory.FromGlobalSettings();
                    if (invCfg != null)
                    {
                        invStrings = invCfg.StringsPerInverter;
                        invAcKw    = invCfg.MaxAcPowerKw;
                    }
                }

                // The placeholder is used when the string length is under 2 or no panel estimate
                // exists. For example, a string number of 1 gives totalPanels 0 and lands here.
                if (panelsInSeq < 2 || totalPanels <= 0)
                {
                    var placeholder = new ListViewItem("Run Solve first to see what-if analysis.");
                    placeholder.ForeColor = TextSecondary;
                    _recsListView.Items.Add(placeholder);
                    return;
                }

                // Per-group counts from the drawing's panel-group records, so
                // each group's remainder is computed on its own. Falls back
                // to the uniform estimate when no group records exist.
                var groupCounts = CountPanelsPerGroup();
                // The per-group path is used when any group records were read. Otherwise the
                // uniform total from CountTotalPanels is evaluated as one pool.
                var opts = (groupCounts != null && groupCounts.Count > 0)
                    ? StringLengthSensitivity.EvaluatePerGroup(
                        panelsInSeq, groupCounts, invStrings, acKwPerStr, invAcKw)
                    : StringLengthSensitivity.Evaluate(
                        panelsInSeq, totalPanels, invStrings, acKwPerStr, invAcKw);

                // BeginUpdate and EndUpdate batch the row inserts into a single repaint.
                _recsListView.BeginUpdate();
                foreach (var opt in opts)
                {
                    var item = new ListViewItem(opt.StringLength.ToString());
                    item.SubItems.Add(opt.TotalStrings.ToString());
                    item.SubItems.Add(opt.FullStrings.ToString());
                    item.SubItems.Add(opt.RemainderPanels.ToString());
                    // A value of zero or less means the model could not size it, and the cell
                    // shows a dash instead of 0.
                    item.SubItems.Add(opt.InverterCount > 0 ? opt.InverterCount.ToString() : "-");
                    item.SubItems.Add(opt.DcAcRatio > 0 ? opt.DcAcRatio.ToString("F2") : "-");
                    item.SubItems.Add(opt.IsCurrent ? "← current" : "");

                    // The current-length row gets the subtle background and the header font.
                    if (opt.IsCurrent)
                    {
                        item.BackColor = CurrentRowHighlight;
                        item.Font = PaletteTheme.SectionHeader;
                    }
                    // Other lengths that leave no remainder panels are tinted in the primary
                    // colour, so lengths that divide evenly stand out.
                    if (opt.RemainderPanels == 0 && !opt.IsCurrent)
                    {
                        item.ForeColor = PaletteTheme.Primary;
                    }

                    _recsListView.Items.Add(item);
                }
                _recsListView.EndUpdate();
            }
            catch
            {
                // Non-fatal - recommendations are best-effort.
            }
        }

        /// <summary>
        /// Returns a rough panel count taken from drawing settings, not from the entities. It
        /// returns 0 when no document is open, the string number is 1 or less, or the read throws.
        /// </summary>
        private int CountTotalPanels()
        {
            try
            {
                var doc = Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return 0;
                var db = doc.Database;
                int count = 0;
                using (var trans = db.TransactionManager.StartTransaction())
                {
                    var bt  = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
                    var btr = (BlockTableRecord)trans.GetObject(
                        bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);

                    foreach (ObjectId id in btr)
                    {
                        var ent = trans.GetObject(id, OpenMode.ForRead) as BlockReference;
                        if (ent == null) continue;
                    }

                    // Approximate as (numStrings - 1) × panelsInSeq.
                    // The sim just needs a ballpark.
                    var djson = new DrawingProperties().Default;
                    if (djson.StringNumber > 1 && djson.PanelsInSequence > 0)
                    {
                        // For example, a string number of 5 with 12 panels per sequence gives (5 −
                        // 1) × 12 = 48.
                        count = (djson.StringNumber - 1) * djson.PanelsInSequence;
                    }
                    trans.Commit();
                }
                return count;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Panel counts per panel group from the drawing's panel-group
        /// records - the sensitivity model's per-group path input.
        /// </summary>
        private List<int> CountPanelsPerGroup()
        {
            // When no document is open, the empty record list still goes through
            // StrungCoverage.GroupPanelCounts, so callers get whatever that method returns for no
            // groups.
            var recs = new List<GroupRecordText>();
            try
            {
                var doc = Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return StrungCoverage.GroupPanelCounts(recs);
                var db = doc.Database;
                using (var trans = db.TransactionManager.StartTransaction())
                {
                    var bt  = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
                    var btr = (BlockTableRecord)trans.GetObject(
                        bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                    foreach (ObjectId id in btr)
                    {
                        // Group records are block references whose extension dictionary holds a
                        // LEAF-PANELGROUP Xrecord. Other entities are skipped.
                        var br = trans.GetObject(id, OpenMode.ForRead) as BlockReference;
                        if (br == null) continue;
                        try
                        {
                            var extId = br.ExtensionDictionary;
                            if (extId == ObjectId.Null) continue;
                            var ext = trans.GetObject(extId, OpenMode.ForRead)
                                as DBDictionary;
                            if (ext == null || !ext.Contains("LEAF-PANELGROUP"))
                                continue;
                            var recId = ext.GetAt("LEAF-PANELGROUP");
                            var rec = trans.GetObject(recId, OpenMode.ForRead)
                                as Xrecord;
                            if (rec?.Data == null) continue;
                            var vals = rec.Data.AsArray();
                            // Fewer than two values cannot hold both strings, so such a record is
                            // skipped rather than half-read.
                            if (vals == null || vals.Length < 2) continue;
                            // posCap is a cursor shared by both reads and passed by ref. The first
                            // read leaves it where the panels string ends, so the second read
                            // starts at the positions string.
                            int posCap = 0;
                            string panelsStr = BranchCmdCore
                                .ReadChunkedStringPublic(vals, ref posCap);
                            string posStr = BranchCmdCore
                                .ReadChunkedStringPublic(vals, ref posCap);
                            recs.Add(new GroupRecordText(panelsStr, posStr));
                        }
                        catch { /* non-group owner - skip */ }
                    }
                    trans.Commit();
                }
            }
            catch { /* non-fatal - uniform fallback */ }
            // If the transaction fails part way, the records read before the failure are still
            // counted.
            return StrungCoverage.GroupPanelCounts(recs);
        }

        // ── Actions ───────────────────────────────────────────────────

        private void SendCommand(string commandName)
        {
            var doc = Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // Focuses the AutoCAD main window so the queued keystrokes reach the drawing rather
            // than the palette.
            Core.Application.MainWindow.Focus();
            // The two leading escape characters cancel any prompt still open, and the trailing
            // newline submits the command. The arguments ask AutoCAD to activate the document, not
            // wrap up an inactive one, and not echo the string. The command runs after this method
            // returns.
            doc.SendStringToExecute("\u001B\u001B" + commandName + "\n", true, false, false);
        }

        /// <summary>
        /// Disables every action button while a command is running.
        /// SendStringToExecute keystrokes from a second user action would
        /// land in the active command's prompt input and corrupt it, so the
        /// buttons stay locked until the command ends (or the fallback poll
        /// clears the lock).
        /// </summary>
        private void LockActionButtons()
        {
            _commandInFlight = true;
            // Only Solve and the six manual tools are locked; the history and search card buttons
            // stay usable.
            if (_btnSolve              != null) _btnSolve.Enabled              = false;
            if (_btnSwap               != null) _btnSwap.Enabled               = false;
            if (_btnAddString          != null) _btnAddString.Enabled          = false;
            if (_btnDeleteString       != null) _btnDeleteString.Enabled       = false;
            if (_btnFlipString         != null) _btnFlipString.Enabled         = false;
            if (_btnSingleString       != null) _btnSingleString.Enabled       = false;
            if (_btnMultiString        != null) _btnMultiString.Enabled        = false;
            if (_statusLabel           != null)
            {
                // The status text changes here because the command runs asynchronously, and its
                // progress appears only on the command line.
                _statusLabel.Text      = "Solving… check the AutoCAD command line for progress.";
                _statusLabel.ForeColor = BrandBlue;
            }
        }

        private void UnlockActionButtons()
        {
            _commandInFlight = false;
            // Solve is re-enabled without condition, while the manual tools follow
            // _hasSolvedStrings through RefreshManualToolsEnabled.
            if (_btnSolve != null) _btnSolve.Enabled = true;
            RefreshManualToolsEnabled();
        }

        private void BtnSolve_Click(object sender, EventArgs e)
        {
            // The order matters: the in-flight guard, then demo mode, the group pre-flight check,
            // the subscription, the lock, and finally the send.
            if (_commandInFlight) return;
            if (PaletteController.Instance?.State?.DemoMode == true)
            {
                RunDemoSolve();
                return;
            }
            // Pre-flight: if no panel groups have been created the solver has
            // nothing to operate on. Short-circuit with a clear status
            // message and never send the command.
            try
            {
                // An empty result means no LEAF-PANELGROUP records were read, so the solver is not
                // started.
                var counts = CountPanelsPerGroup();
                if (counts == null || counts.Count == 0)
                {
                    if (_statusLabel != null)
                    {
                        _statusLabel.Text = "⚠  No panel groups found. Go back to Step 2 and create panel groups first.";
                        _statusLabel.ForeColor = PaletteTheme.Warning;
                    }
                    return;
                }
            }
            catch { /* fall through and let the command handle it */ }

            // Refresh the panel as soon as the Solve command finishes,
            // instead of leaving it showing the pre-solve snapshot until the
            // user manually re-Activates the palette.
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                // The handlers are subscribed before the command is sent, so a fast CommandEnded
                // cannot be missed.
                SubscribeSolveRefresh(doc);
            }
            // Locking before the send rejects a second click that arrives while the command string
            // is still queued.
            LockActionButtons();
            SendCommand("Solve");
        }

        private void SubscribeSolveRefresh(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            // Re-activate the panel once Solve ends, cancels or fails. The
            // refresh waits for the UI to go idle, with a fallback timer for
            // when idle never arrives.
            IDisposable refreshDispatch = null;
            // Disposes the dispatch handle before the full Activate re-read, so neither the idle
            // trigger nor the fallback timer is left pending.
            void RunDeferredRefresh()
            {
                refreshDispatch?.Dispose();
                try { Activate(); } catch { }
            }
            void OnCmdEnded(object s, Autodesk.AutoCAD.ApplicationServices.CommandEventArgs ea)
            {
                // Other commands ending in the same document are ignored, and the handler stays
                // attached until a command with the global name Solve ends, cancels or fails.
                if (!string.Equals(ea.GlobalCommandName, "Solve", StringComparison.OrdinalIgnoreCase))
                    return;
                // The handler is removed from all three events whichever one fires, so each Solve
                // click gets exactly one refresh.
                doc.CommandEnded   -= OnCmdEnded;
                doc.CommandCancelled -= OnCmdEnded;
                doc.CommandFailed    -= OnCmdEnded;
                // Ended, cancelled and failed runs all release the lock and repaint on the same
                // idle-or-fallback gate, since a cancelled or failed Solve still wrote whatever
                // it left behind.
                try { UnlockActionButtons(); } catch { }
                // The refresh is deferred, not run inline, so that Activate reads the drawing
                // after the command's changes have settled.
                refreshDispatch = PaletteUiDispatch.RunOnceWhenIdleOrPumped(
                    () => RunDeferredRefresh(), RefreshFallbackMs, null);
            }
            doc.CommandEnded   += OnCmdEnded;
            doc.CommandCancelled += OnCmdEnded;
            doc.CommandFailed    += OnCmdEnded;
        }

        /// <summary>
        /// Builds the demo banner hidden. Its title, body and button texts are all overwritten by
        /// ShowDemoCliffBanner before it is ever made visible.
        /// </summary>
        private void BuildDemoCliffBanner(FlowLayoutPanel parent)
        {
            var bgColor     = PaletteTheme.SurfaceSubtle;
            var borderColor = PaletteTheme.Warning;
            var textColor   = PaletteTheme.Warning;

            _demoCliffBanner = new Panel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = bgColor,
                BorderStyle = BorderStyle.FixedSingle,
                Padding = new Padding(10, 8, 10, 8),
                Margin = new Padding(0, 0, 0, 8),
                Visible = false,
                Width = 380
            };

            var inner = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                BackColor = bgColor
            };

            _demoCliffTitle = new Label
            {
                Text = "⚠  Length 35 hits the cold-Voc cliff",
                Font = PaletteTheme.Badge, ForeColor = textColor, BackColor = bgColor,
                AutoSize = true, MaximumSize = new Size(360, 0),
                Margin = new Padding(0, 0, 0, 4)
            };
            inner.Controls.Add(_demoCliffTitle);

            _demoCliffBody = new Label
            {
                Text = "",
                Font = PaletteTheme.Helper, ForeColor = textColor, BackColor = bgColor,
                AutoSize = true, MaximumSize = new Size(360, 0),
                Margin = new Padding(0, 0, 0, 6)
            };
            inner.Controls.Add(_demoCliffBody);

            _demoCliffApply = new Button
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10, 4, 10, 4), MinimumSize = new Size(0, 28),
                Text = "Apply length 27", Size = new Size(150, 28),
                FlatStyle = FlatStyle.Flat, BackColor = PaletteTheme.Surface,
                ForeColor = textColor,
                Font = PaletteTheme.SectionHeader, Cursor = Cursors.Hand,
                Margin = new Padding(0, 0, 0, 0)
            };
            _demoCliffApply.FlatAppearance.BorderColor = borderColor;
            _demoCliffApply.Click += DemoCliffApply_Click;
            inner.Controls.Add(_demoCliffApply);

            _demoCliffBanner.Controls.Add(inner);
            parent.Controls.Add(_demoCliffBanner);
        }

        private void RunDemoSolve()
        {
            // A null canned result leaves the panel unchanged, and the buttons stay as they were.
            var canned = DemoModeController.Instance.GetCannedSolveResult();
            if (canned == null) return;

            if (canned.HitCliff)
            {
                _hasSolvedStrings = false;   // 0-string solve doesn't advance the workflow
                // The counts and requested length come straight from the canned result. The status
                // turns to the warning colour.
                _statusLabel.Text = $"Solved with {canned.LeftoverPanels} leftover panel(s) across {canned.InfeasibleGroupCount} group(s). 0 strings created at length {canned.RequestedStringLength}.";
                _statusLabel.ForeColor = PaletteTheme.Warning;
                ShowDemoCliffBanner(canned);
            }
            else
            {
                _hasSolvedStrings = true;
                HideDemoCliffBanner();
                _statusLabel.Text = $"✓  Solved cleanly at length {canned.RequestedStringLength}: {canned.StringsCreated} strings ({canned.FullLengthStrings} full, {canned.ShortLengthStrings} short), 0 leftover panels. Click Next to continue.";
                _statusLabel.ForeColor = PaletteTheme.Primary;
            }

            // In demo mode the overview reads its buckets from the same canned result. A cliff
            // result makes that read return null, which keeps the overview hidden.
            RefreshStringOverview();
            RefreshManualToolsEnabled();
        }

        private void ShowDemoCliffBanner(DemoModeController.DemoSolveResult canned)
        {
            if (_demoCliffBanner == null) return;
            _demoCliffTitle.Text = $"⚠  Length {canned.RequestedStringLength} hits the cold-Voc cliff";
            // Joins the clean lengths with a comma and space; for example, a list of 24 and 27
            // prints as "24, 27".
            var cleanLengths = string.Join(", ", canned.CleanAlternativeLengths);
            _demoCliffBody.Text =
                $"The solver tried length {canned.RequestedStringLength} and produced {canned.StringsCreated} strings - " +
                $"every group is infeasible.\n\n" +
                $"{canned.NecCitation}\n\n" +
                $"Clean-divisible lengths from the sweep: {cleanLengths}\n\n" +
                $"Recommended fallback: length {canned.RecommendedFallbackLength} " +
                $"(largest length that stays inside the inverter's voltage window).";
            _demoCliffApply.Text = $"Apply length {canned.RecommendedFallbackLength}";
            // Stores the number on the button's Tag so the click handler can apply the same value
            // shown in its text.
            _demoCliffApply.Tag  = canned.RecommendedFallbackLength;
            _demoCliffBanner.Visible = true;
        }

        private void HideDemoCliffBanner()
        {
            if (_demoCliffBanner != null) _demoCliffBanner.Visible = false;
        }

        private void DemoCliffApply_Click(object sender, EventArgs e)
        {
            // Passes the Tag set by ShowDemoCliffBanner and a literal default to
            // ApplyLengthEffect.ResolveLength, which decides the length to apply.
            int fallback = ApplyLengthEffect.ResolveLength(_demoCliffApply.Tag, 27);

            // Squirrel the recommendation into Settings so the configure
            // panel's NumSeq dropdown reflects it on the next visit.
            try
            {
                ObteVio.Properties.Settings.Default.NumPanelsInSequence = fallback;
                ObteVio.Properties.Settings.Default.Save();
            }
            catch { /* settings save failed - non-fatal */ }

            // Marks the step solved in the demo, so Next and the manual tools unlock.
            _hasSolvedStrings = true;
            HideDemoCliffBanner();

            // These fixed counts feed only the status text; they are not read from the canned
            // result.
            var canned_demo_strings = 30;
            var canned_demo_full    = 27;
            var canned_demo_short   = 3;

            _statusLabel.Text = $"✓  Solved cleanly at length {fallback}: {canned_demo_strings} strings ({canned_demo_full} full, {canned_demo_short} short), 0 leftover panels. Click Next to continue.";
            _statusLabel.ForeColor = PaletteTheme.Primary;
            // The overview still comes from the canned result. If that result hit the cliff, the
            // overview stays hidden even after this apply.
            RefreshStringOverview();
            RefreshManualToolsEnabled();
        }

        private void BuildStringOverviewPanel(FlowLayoutPanel parent)
        {
            // A flow panel stored in a Panel field. It stays hidden until RefreshStringOverview or
            // ApplySolveCompleted has text to show.
            _stringOverviewPanel = new FlowLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                BackColor = SubtleGray,
                BorderStyle = BorderStyle.FixedSingle,
                Padding = new Padding(8, 6, 8, 6),
                Margin = new Padding(0, 0, 0, 8),
                Visible = false
            };

            var header = new Label
            {
                Text = "STRING OVERVIEW", Font = PaletteTheme.SectionHeader,
                ForeColor = TextSecondary, BackColor = SubtleGray,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 2)
            };
            _stringOverviewPanel.Controls.Add(header);

            // Text is filled by RefreshStringOverview, or by ApplySolveCompleted when the scan
            // found nothing.
            _stringOverviewLabel = new Label
            {
                Text = "", Font = PaletteTheme.Helper,
                ForeColor = TextPrimary, BackColor = SubtleGray,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 0)
            };
            _stringOverviewPanel.Controls.Add(_stringOverviewLabel);

            // Warning line stays hidden until RefreshStringOverview finds
            // panel groups that are not fully strung.
            _coverageWarningLabel = new Label
            {
                MaximumSize = new Size(360, 0),
                Font = _stringOverviewLabel.Font,
                BackColor = _stringOverviewLabel.BackColor, AutoSize = true,
                ForeColor = PaletteTheme.Warning,
                Margin = new Padding(0, 4, 0, 0),
                Visible = false,
                Name = "_coverageWarningLabel"
            };
            // Sits under the overview text, so shortfall lines appear directly below the counts.
            _stringOverviewPanel.Controls.Add(_coverageWarningLabel);

            parent.Controls.Add(_stringOverviewPanel);
        }

        // ── Manual Tools Enable/Disable ──────────────────────────────

        private void RefreshManualToolsEnabled()
        {
            // Ignores _commandInFlight. If a refresh re-enables a button mid-command, that
            // button's click guard still stops it from sending.
            var enabled = _hasSolvedStrings;
            if (_btnSwap != null)
                _btnSwap.Enabled = enabled;
            if (_btnAddString != null)
                _btnAddString.Enabled = enabled;
            if (_btnDeleteString != null)
                _btnDeleteString.Enabled = enabled;
            if (_btnFlipString != null)
                _btnFlipString.Enabled = enabled;
            if (_btnSingleString != null)
                _btnSingleString.Enabled = enabled;
            if (_btnMultiString != null)
                _btnMultiString.Enabled = enabled;

            // Both branches of the ternary pick the same secondary colour, so the header colour
            // stays the same whether or not the tools are enabled.
            if (_manualHeaderLabel != null)
                _manualHeaderLabel.ForeColor = enabled ? TextSecondary : PaletteTheme.TextSecondary;

            if (_manualToolsTip != null)
            {
                // An empty tip clears the tooltip on enabled controls; the hint appears only while
                // the tools are locked.
                string tip = enabled
                    ? string.Empty
                    : "Available after Solve runs.";
                if (_manualHeaderLabel != null)
                    _manualToolsTip.SetToolTip(_manualHeaderLabel, tip);
                if (_btnSwap != null)
                    _manualToolsTip.SetToolTip(_btnSwap, tip);
                if (_btnAddString != null)
                    _manualToolsTip.SetToolTip(_btnAddString, tip);
                if (_btnDeleteString != null)
                    _manualToolsTip.SetToolTip(_btnDeleteString, tip);
                if (_btnFlipString != null)
                    _manualToolsTip.SetToolTip(_btnFlipString, tip);
                if (_btnSingleString != null)
                    _manualToolsTip.SetToolTip(_btnSingleString, tip);
                if (_btnMultiString != null)
                    _manualToolsTip.SetToolTip(_btnMultiString, tip);
            }
        }

        /// <summary>
        /// Read-only signal of whether the manual-tools button row is currently enabled -
        /// used by tests to confirm panel state without touching the controls themselves.
        /// </summary>
        internal bool ManualToolsAreEnabledForTests
        {
            get
            {
                // Returns false if any of the six buttons has not been built.
                if (_btnSwap == null || _btnAddString == null || _btnDeleteString == null
                    || _btnFlipString == null || _btnSingleString == null || _btnMultiString == null)
                    return false;
                // True only when all six buttons are enabled at once.
                return _btnSwap.Enabled && _btnAddString.Enabled
                    && _btnDeleteString.Enabled && _btnFlipString.Enabled
                    && _btnSingleString.Enabled && _btnMultiString.Enabled;
            }
        }

        /// <summary>
        /// Test-only setter so the panel can be exercised without going through
        /// RefreshStringOverview's drawing-database read. Forwards to the same
        /// RefreshManualToolsEnabled path the production read uses.
        /// </summary>
        internal void SetHasSolvedStringsForTests(bool value)
        {
            // Goes through the same enabling path as production, so tooltips update too.
            _hasSolvedStrings = value;
            RefreshManualToolsEnabled();
        }

        // Write whatever the live scan found into the warning line: hide it
        // when the result is absent or fully strung; otherwise list each
        // panel group that came up short.
        internal void ApplyCoverage(List<GroupStrungCount> coverage, int totalStrings)
        {
            // Caches the result even when it is null, so the diagnostic line in
            // RefreshStringOverview reports this refresh and not an earlier one.
            _strungCoverage = coverage;
            // Hidden first, so every early return below leaves no stale warning.
            _coverageWarningLabel.Visible = false;
            if (coverage == null
                || StrungCoverage.TotalPanels(coverage) == 0)
                return;
            // The headline reports the counted total, keeping the per-length
            // lines below it.
            var prev = _stringOverviewLabel.Text;
            // Keeps the text after the first line feed. For example, "5 strings, 60 panels"
            // followed by a line for 12-panel strings becomes the new headline over the same
            // per-length line; the carriage return that AppendLine adds on Windows is dropped
            // along with the old headline.
            int nl = prev.IndexOf('\n');
            _stringOverviewLabel.Text = StrungCoverage.OverviewHeadline(
                totalStrings, coverage)
                + (nl < 0 ? "" : Environment.NewLine + prev.Substring(nl + 1));
            // When every group is fully strung, the new headline is kept but no warning is shown.
            if (!StrungCoverage.IsShort(coverage)) return;
            _coverageWarningLabel.Text = StrungCoverage.ShortfallText(coverage, 6);
            _coverageWarningLabel.Visible = true;
            // Correct a panel-level "✓ Solved" line if coverage is actually
            // short, so the summary and the overview never contradict.
            if (_statusLabel != null && _statusLabel.Text.StartsWith("✓", StringComparison.Ordinal))
            {
                _statusLabel.Text = StrungCoverage.StatusText(coverage);
                _statusLabel.ForeColor = PaletteTheme.Warning;
            }
        }

        /// <summary>
        /// Recounts strung coverage per panel group from the drawing: string polylines
        /// contribute their member panel handles, and the panel-group records supply each
        /// group's members. Demo mode returns null so no coverage warning is shown.
        /// Returns null on any read error or when no group records are found.
        /// </summary>
        private List<GroupStrungCount> ReadStrungCoverage()
        {
            try
            {
                if (PaletteController.Instance?.State?.DemoMode == true)
                {
                    // Demo mode never warns: the cliff banner carries the
                    // meaningful shortfall information.
                    return null;
                }

                var doc = Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return null;
                var db = doc.Database;
                // The same string layer setting that the bucket scan uses, so both reads agree on
                // what counts as a string polyline.
                string stringLayer = new ObteVio.DrawingProperties().Default.StringLayer;

                // Handles are compared without regard to case, since hex handle text can differ
                // only in letter case.
                var strungHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var groupResults = new List<GroupPanels>();
                using (var trans = db.TransactionManager.StartTransaction())
                {
                    var bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
                    var btr = (BlockTableRecord)trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);

                    // One pass over model space collects the strung handles from string polylines
                    // and the member lists from group records.
                    foreach (ObjectId polyId in btr)
                    {
                        var ent = trans.GetObject(polyId, OpenMode.ForRead) as Entity;
                        if (ent == null) continue;

                        // String polylines carry their member panel handles in
                        // LEAF XData; add them to the strung set.
                        if (PaletteDrawingCounts
                            .TryGetStringPolylineInfo(ent, stringLayer,
                                out _, out _, false))
                        {
                            using (var rb = ent.GetXDataForApplication("LEAF"))
                            {
                                // A string polyline without LEAF XData aborts the whole read, so a
                                // partial strung set never produces a false shortfall.
                                if (rb == null) return null;
                                var cxd = new CableXData(rb);
                                if (!StrungCoverage.TryAddStringRecord(
                                    strungHandles, cxd.mValid, cxd.mWhich,
                                    cxd.mPanelHandles))
                                    return null;
                            }
                        }

                        // Group records are BlockReferences with an extension-dictionary Xrecord.
                        var br = ent as BlockReference;
                        // String polylines are not block references, so they leave the loop here
                        // after adding their handles.
                        if (br == null || br.ExtensionDictionary == ObjectId.Null) continue;
                        var ext = trans.GetObject(br.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
                        if (ext == null || !ext.Contains("LEAF-PANELGROUP")) continue;
                        var recId = ext.GetAt("LEAF-PANELGROUP");
                        var xrec = trans.GetObject(recId, OpenMode.ForRead) as Xrecord;

                        using (var buf = xrec?.Data)
                        {
                            // Strict: a partial count would either withhold the
                            // warning or show a false shortfall row.
                            var rvals = buf?.AsArray();
                            if (rvals == null || rvals.Length < 2) return null;

                            // The same two-string layout and shared cursor as CountPanelsPerGroup:
                            // the panel list first, then positions.
                            int posCap = 0;
                            string panelsStr = BranchCmdCore.ReadChunkedStringPublic(rvals, ref posCap);
                            string posStr    = BranchCmdCore.ReadChunkedStringPublic(rvals, ref posCap);
                            MatrixJson groupParsed = default;
                            List<string> memberHandles = default;
                            var state = StrungCoverage.ReadGroupRecord(
                                panelsStr, posStr, out groupParsed, out memberHandles);
                            // An unreadable record voids the whole coverage read, not just that
                            // group.
                            if (state == GroupRecordState.Unreadable) return null;
                            // Groups whose record reads as Excluded are left out of the coverage
                            // list entirely.
                            if (state == GroupRecordState.Excluded) continue;

                            // Recover the group name from the "Name" attribute.
                            string name = null;
                            foreach (ObjectId attId in br.AttributeCollection)
                            {
                                var att = trans.GetObject(attId, OpenMode.ForRead) as AttributeReference;
                                if (att == null || !string.Equals(att.Tag, "Name", StringComparison.OrdinalIgnoreCase)) continue;
                                // Keeps the text before the first '[' and trims it. For example,
                                // "Roof A [12]" becomes "Roof A". A group with no Name attribute
                                // keeps a null name.
                                name = att.TextString?.Split(new[] { '[' }, StringSplitOptions.None)[0].Trim();
                                break;
                            }

                            // Members are filtered through PendingPanelExists, so erased or
                            // unresolvable panels do not count against coverage.
                            groupResults.Add(new GroupPanels(
                                name, groupParsed,
                                memberHandles.Where(handle =>
                                    PendingPanelExists(db, handle))));
                        }
                    }
                    trans.Commit();
                }
                // No group records means there is nothing to compare, and null keeps the warning
                // hidden.
                return groupResults.Count == 0
                    ? null
                    : StrungCoverage.ForGroups(groupResults, strungHandles);
            }
            catch { return null; }
        }

        /// <summary>
        /// Unsaved "row:col" member tokens always count as present; plain
        /// handles must resolve to a live, non-erased object in the drawing.
        /// </summary>
        private static bool PendingPanelExists(Database db, string handle)
        {
            // A null handle fails this test and then the hex parse below, so it counts as absent.
            if (handle?.Contains(":") == true)
                return true;   // unsaved row/col entry - no live handle possible
            // Handles are hex text. For example, "2A3F" parses to 10815; anything that is not hex
            // returns false.
            if (!long.TryParse(handle, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out long h))
                return false;

            // Handles unknown to the database fail the lookup, and erased objects are excluded as
            // well.
            return db.TryGetObjectId(new Handle(h), out var id)
                && !id.IsNull && !id.IsErased;
        }

        private void RefreshStringOverview()
        {
            // Returns early until BuildStringOverviewPanel has run.
            if (_stringOverviewPanel == null || _stringOverviewLabel == null) return;

            var buckets = ReadStringLengthBuckets(out var foreignStrings, out var firstForeignLayer);
            // When the only hits are strings on other layers, the card still shows a "0 strings, 0
            // panels" headline above the not-counted line.
            if (buckets == null || (buckets.Count == 0 && foreignStrings == 0))
            {
                _stringOverviewPanel.Visible = false;
                _coverageWarningLabel.Visible = false;
                return;
            }

            // The bucket key is the panel count per string and the value is the number of strings.
            // For example, {12:4, 11:2} gives 6 strings and 4×12 + 2×11 = 70 panels.
            int totalStrings = buckets.Values.Sum();
            int totalPanels = buckets.Sum(kv => kv.Key * kv.Value);

            var sb = new System.Text.StringBuilder();
            sb.Append(totalStrings).Append(totalStrings == 1 ? " string" : " strings");
            sb.Append(", ").Append(totalPanels).Append(" panel").Append(totalPanels == 1 ? "" : "s");

            // Itemize by length, longest first.
            foreach (var kv in buckets.OrderByDescending(k => k.Key))
            {
                // Each length row goes on its own line, which keeps the headline alone on the
                // first line as ApplyCoverage expects.
                sb.AppendLine();
                sb.Append("  ").Append(kv.Key).Append("-panel: ").Append(kv.Value);
                sb.Append(kv.Value == 1 ? " string" : " strings");
            }

            // Strings stamped as strings but drawn on another layer are reported, not counted, and
            // the first such layer is named.
            if (foreignStrings > 0)
            {
                sb.AppendLine();
                sb.Append($"Not counted: {foreignStrings} strings already drawn on other layers (e.g. {firstForeignLayer}).");
            }

            // Suspending layout covers the text change, the visibility change and the coverage
            // update, so the panel reflows once.
            _stringOverviewPanel.SuspendLayout();
            _stringOverviewLabel.Text = sb.ToString();
            _stringOverviewPanel.Visible = true;
            // Pair the overview with the coverage warning on every refresh;
            // the warning stays hidden when every group is fully strung.
            ApplyCoverage(ReadStrungCoverage(), totalStrings);
            _stringOverviewPanel.ResumeLayout(performLayout: true);
            try
            {
                // Asks the parent flow to lay out again, because the card's auto-size may have
                // changed its height.
                _stringOverviewPanel.Parent?.PerformLayout();
                _stringOverviewPanel.Refresh();
            }
            catch { }
            try
            {
                var diagDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // The coverage suffix is empty when the coverage read returned null.
                string cov = _strungCoverage == null
                    ? ""
                    : $", {StrungCoverage.TotalStrung(_strungCoverage)} of {StrungCoverage.TotalPanels(_strungCoverage)} group panels strung";
                diagDoc?.Editor.WriteMessage($"\n[SolveStepPanel] StringOverview populated: {totalStrings} strings, {totalPanels} panels, {buckets.Count} length-bucket(s), foreign={foreignStrings}{cov}");
            }
            catch { }
        }

        /// <summary>
        /// Walks the active drawing's model space looking for solver-placed string polylines
        /// (polylines carrying LEAF XData that pass the string-polyline check). Buckets the
        /// matches by their panel count. Returns null only in demo mode when there is nothing
        /// to show; otherwise a dictionary that may be empty.
        /// </summary>
        private Dictionary<int, int> ReadStringLengthBuckets()
        {
            // Discards the foreign-layer outputs for callers that need only the counts.
            return ReadStringLengthBuckets(out _, out _);
        }

        private Dictionary<int, int> ReadStringLengthBuckets(
            out int foreignStrings, out string firstForeignLayer)
        {
            // The outputs are set before any exit, so a demo return or an exception still reports
            // zero foreign strings and no layer.
            foreignStrings = 0;
            firstForeignLayer = null;
            // Demo mode synthesises the bucket dictionary directly from the
            // canned demo result, without ever touching the drawing database.
            var state = PaletteController.Instance?.State;
            if (state?.DemoMode == true)
            {
                // Before a demo solve has succeeded there is nothing to show, and null hides the
                // overview.
                if (!_hasSolvedStrings) return null;
                var demoCanned = DemoModeController.Instance?.GetCannedSolveResult();
                if (demoCanned == null || demoCanned.HitCliff) return null;
                var synth = new Dictionary<int, int>();
                // Full strings go in at the requested length and short strings at one less, never
                // below 1. For example, length 12 with 8 full and 2 short gives {12:8, 11:2}.
                if (demoCanned.FullLengthStrings > 0)
                    synth[demoCanned.RequestedStringLength] = demoCanned.FullLengthStrings;
                if (demoCanned.ShortLengthStrings > 0)
                {
                    int shortLen = Math.Max(1, demoCanned.RequestedStringLength - 1);
                    // The two keys coincide only when the requested length is 1, because the short
                    // length is then clamped to 1 too; the counts are added rather than
                    // overwritten.
                    if (synth.ContainsKey(shortLen))
                        synth[shortLen] += demoCanned.ShortLengthStrings;
                    else
                        synth[shortLen] = demoCanned.ShortLengthStrings;
                }
                return synth;
            }

            var buckets = new Dictionary<int, int>();
            string foreignDiagnostic = null;
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // With no document the result is an empty dictionary, not null, so callers see
                // zero strings.
                if (doc == null) return buckets;
                var db = doc.Database;

                string stringLayer = new ObteVio.DrawingProperties().Default.StringLayer;
                // An empty layer setting is only logged. The scan still runs, and acceptance is
                // left to PaletteDrawingCounts.
                if (string.IsNullOrEmpty(stringLayer))
                {
                    // Breadcrumb the config gap so it can be told apart from
                    // a foreign-layer reject.
                    foreignDiagnostic = "StringLayer setting is empty";
                    try { doc.Editor.WriteMessage($"\n[SolveStepPanel] {foreignDiagnostic}"); }
                    catch { /* editor may be unavailable */ }
                }

                using (var trans = db.TransactionManager.StartTransaction())
                {
                    var bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
                    var btr = (BlockTableRecord)trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);

                    // These counters feed only the diagnostic messages. They do not affect the
                    // buckets.
                    int scanned = 0; int polysOnLayer = 0; int withXData = 0; int validCxd = 0; int matchedStringType = 0; int fallbackLayerStrings = 0;
                    foreach (ObjectId id in btr)
                    {
                        var ent = trans.GetObject(id, OpenMode.ForRead) as Entity;
                        if (ent == null) continue;
                        scanned++;

                        // Only lightweight, 2D and 3D polylines are considered; any other entity
                        // is skipped before its XData is read.
                        bool isPoly = ent is Polyline || ent is Polyline2d || ent is Polyline3d;
                        if (!isPoly) continue;

                        bool onStringLayer = !string.IsNullOrWhiteSpace(stringLayer) &&
                            string.Equals(ent.Layer, stringLayer, StringComparison.OrdinalIgnoreCase);
                        if (onStringLayer) polysOnLayer++;

                        // XData first so the diagnostic below can tell
                        // whether the entity was stamped as a string at all.
                        int outCount = 0; bool isStringType = false;
                        using (var rb = ent.GetXDataForApplication("LEAF"))
                        {
                            if (rb != null)
                            {
                                withXData++;
                                var cxd = new CableXData(rb);
                                if (cxd.mValid)
                                {
                                    validCxd++;
                                    if (string.Equals(cxd.mWhich, AppConstants.String, StringComparison.OrdinalIgnoreCase))
                                    {
                                        matchedStringType++;
                                        isStringType = true;
                                    }
                                }
                            }
                        }
                        // PaletteDrawingCounts decides acceptance and returns the string's panel
                        // count, which becomes the bucket key.
                        if (!PaletteDrawingCounts.TryGetStringPolylineInfo(
                            ent, stringLayer, out outCount, out _, false))
                        {
                            // A string-stamped polyline off the string layer
                            // neither counts nor leaks; tally it so the
                            // overview can report it.
                            if (PaletteDrawingCounts.StringAcceptDecision(
                                isPoly, isStringType, ent.Layer, stringLayer,
                                false)
                                == PaletteDrawingCounts.StringAcceptResult.ForeignRejected)
                            {
                                foreignStrings++;
                                if (firstForeignLayer == null) firstForeignLayer = ent.Layer;
                            }
                            continue;
                        }

                        // Strings accepted on the layer alone, without a
                        // string-type XData stamp.
                        if (onStringLayer && !isStringType) fallbackLayerStrings++;

                        // Adds one string to the bucket for its panel count.
                        if (buckets.ContainsKey(outCount)) buckets[outCount]++;
                        else buckets[outCount] = 1;
                    }
                    trans.Commit();

                    // Diagnostic: polylines sit on the configured StringLayer
                    // but none passed the filter.
                    if (buckets.Count == 0 && polysOnLayer > 0)
                    {
                        try
                        {
                            // This fires on every scan that finds polylines on the layer but
                            // accepts none, and it lists each counter so the failing stage can be
                            // seen.
                            doc.Editor.WriteMessage($"\n[SolveStepPanel] String overview filter miss on layer '{stringLayer}': " + $"scanned={scanned}, polylinesOnLayer={polysOnLayer}, withXData={withXData}, " + $"validCxd={validCxd}, matchedStringType={matchedStringType}, fallbackLayerStrings={fallbackLayerStrings}, finalBuckets=0");
                        }
                        catch { }
                    }
                    // Otherwise a one-line breadcrumb, rate-limited to once
                    // per session.
                    else if (buckets.Count == 0 &&
                        SolveStepPanel.TryClaimStringScanZeroLog())
                    {
                        try
                        {
                            // This once-per-session line covers scans with no accepted strings and
                            // no polylines on the layer.
                            doc.Editor.WriteMessage(
                                $"\n[SolveStepPanel] No polylines found on StringLayer '{stringLayer}' " +
                                $"(scanned {scanned} entities). " +
                                "(further occurrences this session suppressed)");
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                // On an exception the buckets gathered before the failure are still returned, and
                // the error goes to the command line.
                try
                {
                    var diagDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    diagDoc?.Editor.WriteMessage(
                        $"\n[SolveStepPanel] ReadStringLengthBuckets failed: {ex.Message}");
                }
                catch { }
            }
            return buckets;
        }

        // ── Deep-search results card ──────────────────────────────────

        private void BuildDeepResultsCard(FlowLayoutPanel parent)
        {
            // Hidden until RefreshDeepResultsCard finds jobs, unseen improvements or history
            // entries.
            _deepResultsCard = new Panel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = SubtleGray,
                BorderStyle = BorderStyle.FixedSingle,
                Padding = new Padding(10, 8, 10, 8),
                Margin = new Padding(0, 4, 0, 8),
                Width = 380,
                Visible = false
            };

            var inner = new FlowLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                BackColor = SubtleGray
            };

            var title = new Label
            {
                Text = "SEARCH PROGRESS", Font = PaletteTheme.SectionHeader,
                ForeColor = TextSecondary, AutoSize = true,
                Margin = new Padding(0, 0, 0, 4)
            };
            inner.Controls.Add(title);

            // Placeholder text; RefreshDeepResultsCard replaces it whenever the card is shown.
            _deepResultsStatus = new Label
            {
                Text = "Idle - run Solve to begin.", Font = PaletteTheme.Helper,
                ForeColor = TextPrimary, AutoSize = true,
                MaximumSize = new Size(360, 0),
                Margin = new Padding(0, 0, 0, 6)
            };
            inner.Controls.Add(_deepResultsStatus);

            _btnViewDeepResults = new Button
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10, 4, 10, 4), MinimumSize = new Size(0, 28),
                Text = "View Details…", Size = new Size(140, 26),
                FlatStyle = FlatStyle.Flat, Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                Margin = new Padding(0, 0, 0, 0),
                Cursor = Cursors.Hand
            };
            _btnViewDeepResults.FlatAppearance.BorderColor = CardBorder;
            _btnViewDeepResults.Click += BtnViewDeepResults_Click;
            inner.Controls.Add(_btnViewDeepResults);

            _deepResultsCard.Controls.Add(inner);
            parent.Controls.Add(_deepResultsCard);
        }

        private void BtnViewDeepResults_Click(object sender, EventArgs e)
        {
            try
            {
                // Opening the details counts as seeing the improvements, so the unseen count is
                // cleared first.
                DeepSearchPoller.ClearUnseen();
                // Shows the dialog modally inside AutoCAD, so the refreshes below run only after
                // it closes and reflect any change made in it.
                Application.ShowModalDialog(new DeepSearchStatusForm());
                RefreshHistoryView();
                RefreshDeepResultsCard();
            }
            catch (Exception) { }
        }

        private void RefreshDeepResultsCard()
        {
            if (_deepResultsCard == null || _deepResultsStatus == null) return;

            try
            {
                var ctx = DeepSearchPoller.ActiveContext;
                bool polling = DeepSearchPoller.IsPolling;
                int unseen = DeepSearchPoller.UnseenImprovementCount;
                int historyCount = _historyEntries?.Count ?? 0;

                // The card is hidden only when there are no jobs, no unseen improvements and no
                // history entries.
                if ((ctx == null || ctx.Jobs.Count == 0) && unseen == 0 && historyCount == 0)
                {
                    _deepResultsCard.Visible = false;
                    return;
                }
                _deepResultsCard.Visible = true;

                // With no jobs but some history or unseen count, the card points to the accepted
                // results instead of job progress.
                if (ctx == null || ctx.Jobs.Count == 0)
                {
                    _deepResultsStatus.Text = $"{historyCount} accepted result(s) - click View Details to review.";
                    _deepResultsStatus.ForeColor = TextSecondary;
                    return;
                }

                int total = ctx.Jobs.Count;
                int improved = ctx.ImprovedCount;
                int complete = ctx.Jobs.Count(j => j.IsComplete);

                if (unseen > 0 || improved > 0)
                {
                    // The best improvement among jobs that have an improved result, or 0 when none
                    // do. For example, 2.4 and 5.17 display as "+5.2%".
                    double best = ctx.Jobs
                        .Where(j => j.ImprovedResult != null)
                        .Select(j => j.ImprovedResult.Improvement)
                        .DefaultIfEmpty(0)
                        .Max();
                    _deepResultsStatus.Text = $"★ Improvement available: +{best:F1}%  -  click View Details to review.";
                    _deepResultsStatus.ForeColor = PaletteTheme.Primary;
                }
                else if (polling)
                {
                    _deepResultsStatus.Text = $"● Searching…  {complete}/{total} job(s) complete.";
                    _deepResultsStatus.ForeColor = PaletteTheme.Warning;
                }
                else if (ctx.AllComplete)
                {
                    _deepResultsStatus.Text = "✓ Done - no improvements beyond the initial solve.";
                    _deepResultsStatus.ForeColor = TextSecondary;
                }
                else
                {
                    _deepResultsStatus.Text = $"Stopped - {complete}/{total} job(s) complete.";
                    _deepResultsStatus.ForeColor = TextSecondary;
                }
            }
            catch (Exception) { }
        }

        // ── Result history ────────────────────────────────────────────

        private void BuildHistorySection(FlowLayoutPanel parent)
        {
            // The count in brackets is rewritten by each RefreshHistoryView.
            _historyToggleLabel = new Label
            {
                Text = "▸  RESULT HISTORY (0)", AutoSize = true,
                Font = PaletteTheme.SectionHeader, ForeColor = TextSecondary,
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 2, 0, 4)
            };
            _historyToggleLabel.Click += HistoryToggle_Click;
            parent.Controls.Add(_historyToggleLabel);

            _historySection = new Panel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Visible = false,
                Margin = new Padding(0, 0, 0, 6)
            };

            var inner = new FlowLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown, WrapContents = false
            };

            _historyListView = new ListView
            {
                Size = new Size(380, 110),
                View = View.Details, FullRowSelect = true, GridLines = true,
                HideSelection = false, MultiSelect = false,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                Font = PaletteTheme.Helper,
                Margin = new Padding(0, 0, 0, 4)
            };
            _historyListView.Columns.Add("Time",  60);
            _historyListView.Columns.Add("Job",   70);
            _historyListView.Columns.Add("Score", 80);
            _historyListView.Columns.Add("Δ%",    50);
            _historyListView.Columns.Add("State", 70);
            _historyListView.SelectedIndexChanged += HistoryList_SelectedIndexChanged;
            inner.Controls.Add(_historyListView);

            // Disabled until a row is selected. Its text flips between Revert and Reapply
            // according to the selected entry's state.
            _historyActionButton = new Button
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10, 4, 10, 4), MinimumSize = new Size(0, 28),
                Text = "Revert", Size = new Size(110, 26),
                FlatStyle = FlatStyle.Flat, Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                Cursor = Cursors.Hand,
                Enabled = false,
                Margin = new Padding(0, 0, 0, 0)
            };
            _historyActionButton.FlatAppearance.BorderColor = CardBorder;
            _historyActionButton.Click += HistoryAction_Click;
            inner.Controls.Add(_historyActionButton);

            _historySection.Controls.Add(inner);
            parent.Controls.Add(_historySection);
        }

        private void HistoryToggle_Click(object sender, EventArgs e)
        {
            // The list is reloaded on each toggle, so expanding always shows the current drawing's
            // history.
            _historySectionExpanded = !_historySectionExpanded;
            _historySection.Visible = _historySectionExpanded;
            RefreshHistoryView();
        }

        private void RefreshHistoryView()
        {
            if (_historyToggleLabel == null) return;
            try
            {
                // A failed load shows an empty history rather than keeping old entries.
                _historyEntries = LoadHistoryFromDrawing();
            }
            catch
            {
                _historyEntries = new List<DeepSearchHistoryEntry>();
            }

            _historyToggleLabel.Text = (_historySectionExpanded ? "▾" : "▸")
                + $"  RESULT HISTORY ({_historyEntries.Count})";

            if (_historyListView == null) return;
            _historyListView.BeginUpdate();
            _historyListView.Items.Clear();
            // Rows appear in the reverse of the stored order.
            foreach (var entry in _historyEntries.AsEnumerable().Reverse())
            {
                string time = entry.Timestamp.ToLocalTime().ToString("HH:mm");
                // Shows the first eight characters of longer IDs. Shorter IDs show whole, a null
                // ID shows a dash, and an empty ID shows empty. For example, "a1b2c3d4e5" shows as
                // "a1b2c3d4".
                string job  = (string.IsNullOrEmpty(entry.JobId) || entry.JobId.Length < 8)
                    ? (entry.JobId ?? "-")
                    : entry.JobId.Substring(0, 8);
                // Before and after scores to two decimals, such as "0.85→0.91". The percentage is
                // always prefixed with a plus sign.
                string score = $"{entry.BeforeScore:F2}→{entry.AfterScore:F2}";
                string pct   = $"+{entry.ImprovementPct:F1}%";
                string state = entry.IsReverted ? "Reverted" : "Applied";

                // The entry object rides on the row's Tag, so the selection and action handlers
                // can reach it directly.
                var item = new ListViewItem(time) { Tag = entry };
                item.SubItems.Add(job);
                item.SubItems.Add(score);
                item.SubItems.Add(pct);
                item.SubItems.Add(state);
                if (entry.IsReverted)
                    item.ForeColor = TextSecondary;
                else
                    item.ForeColor = PaletteTheme.Primary;
                _historyListView.Items.Add(item);
            }
            _historyListView.EndUpdate();
            // Clearing the items drops any selection, so the action button returns to a disabled
            // Revert until the user picks a row again.
            UpdateHistoryActionButton();
        }

        private List<DeepSearchHistoryEntry> LoadHistoryFromDrawing()
        {
            var doc = Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return new List<DeepSearchHistoryEntry>();
            // History lives in the drawing database, so switching documents switches the history
            // shown.
            return DeepSearchHistoryStore.Load(doc.Database);
        }

        private void HistoryList_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateHistoryActionButton();
        }

        private void UpdateHistoryActionButton()
        {
            if (_historyActionButton == null) return;
            if (_historyListView == null || _historyListView.SelectedItems.Count == 0)
            {
                _historyActionButton.Text = "Revert";
                _historyActionButton.Enabled = false;
                return;
            }
            // A row without an entry in its Tag leaves the button disabled.
            var entry = _historyListView.SelectedItems[0].Tag as DeepSearchHistoryEntry;
            if (entry == null)
            {
                _historyActionButton.Enabled = false;
                return;
            }
            _historyActionButton.Enabled = true;
            // An applied entry offers Revert and a reverted entry offers Reapply, matching the
            // snapshot HistoryAction_Click will use.
            _historyActionButton.Text = entry.IsReverted ? "Reapply" : "Revert";
        }

        private void HistoryAction_Click(object sender, EventArgs e)
        {
            if (_historyListView == null || _historyListView.SelectedItems.Count == 0) return;
            var entry = _historyListView.SelectedItems[0].Tag as DeepSearchHistoryEntry;
            if (entry == null) return;

            // If applied entry: revert to its before snapshot.
            // If reverted entry: reapply its after snapshot.
            string actionLabel = entry.IsReverted ? "Reapply" : "Revert";
            // Reverting an applied entry restores its before snapshot, and reapplying a reverted
            // entry restores its after snapshot.
            string matrixJson  = entry.IsReverted ? entry.AfterMatrixJson : entry.BeforeMatrixJson;

            if (string.IsNullOrEmpty(matrixJson))
            {
                MessageBox.Show(
                    "No snapshot available for this entry - nothing to " + actionLabel.ToLower() + ".",
                    "Branch - Result History",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            var confirm = MessageBox.Show(
                $"{actionLabel} this result?\n\nThis will erase the current strings and redraw them from the saved snapshot. Any homeruns will be cleared - you'll need to re-run LEAFHOMERUNS afterwards.",
                $"Branch - {actionLabel}",
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Warning);
            if (confirm != DialogResult.OK) return;

            var doc = Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            try
            {
                // The call returns a count. Only a positive count is treated as success; zero
                // shows the failure box.
                var applied = CableTransferEngine.ApplyMatrixSnapshot(
                    matrixJson, entry.PanelGroupBlockHandle,
                    new EditorMessageWriter(doc.Editor));
                if (applied > 0)
                {
                    // The entry's state flips only after a successful apply, so a failed apply
                    // leaves the history unchanged.
                    entry.IsReverted = !entry.IsReverted;
                    DeepSearchHistoryStore.UpdateEntry(doc.Database, entry);
                    // Other listeners hear about the change too. While attached, this panel's own
                    // OnDeepSearchHistoryChanged also reloads the list.
                    DeepSearchPoller.RaiseHistoryChanged();
                    RefreshHistoryView();
                }
                else
                {
                    MessageBox.Show(
                        $"{actionLabel} failed - check the command line for details.",
                        "Branch - " + actionLabel,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"{actionLabel} failed: {ex.Message}",
                    "Branch - " + actionLabel,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
        
        // ── Poller wiring ─────────────────────────────────────────────

        private void AttachPollerEvents()
        {
            // The flag keeps repeated Activate calls from subscribing the same handlers twice.
            if (_pollerEventsAttached) return;
            DeepSearchPoller.UnseenStateChanged += OnDeepSearchUnseenChanged;
            DeepSearchPoller.HistoryChanged += OnDeepSearchHistoryChanged;
            DeepSearchPoller.SolveCompleted += OnSolveCompleted;
            _pollerEventsAttached = true;
        }

        private void DetachPollerEvents()
        {
            // Without the flag, detaching a handler that was never attached would be harmless but
            // would hide mismatched calls; the flag keeps attach and detach paired.
            if (!_pollerEventsAttached) return;
            DeepSearchPoller.UnseenStateChanged -= OnDeepSearchUnseenChanged;
            DeepSearchPoller.HistoryChanged -= OnDeepSearchHistoryChanged;
            DeepSearchPoller.SolveCompleted -= OnSolveCompleted;
            _pollerEventsAttached = false;
        }

        private void StartPollFallback()
        {
            if (_pollTimer != null) return;
            // The interval is 2000 ms. A Windows Forms timer ticks on the UI thread, so the
            // handler can touch controls directly.
            _pollTimer = new System.Windows.Forms.Timer { Interval = 2000 };
            _pollTimer.Tick += PollTimer_Tick;
            _pollTimer.Start();
        }

        private void StopPollFallback()
        {
            if (_pollTimer == null) return;
            try
            {
                _pollTimer.Stop();
                _pollTimer.Tick -= PollTimer_Tick;
                // The timer is stopped, unhooked and disposed, then nulled, so a later
                // StartPollFallback builds a fresh one.
                _pollTimer.Dispose();
            }
            catch { }
            _pollTimer = null;
        }

        private void PollTimer_Tick(object sender, EventArgs e)
        {
            if (IsDisposed) return;
            // Demo mode owns the status line, so the timer never reads the drawing there.
            if (PaletteController.Instance?.State?.DemoMode == true) return;
            try
            {
                var buckets = ReadStringLengthBuckets();
                int total = buckets == null ? 0 : buckets.Values.Sum();
                // Only a change in the total triggers work. For example, going from 0 to 14
                // strings marks the step solved and lifts the Solve lock.
                if (total == _lastObservedStringCount) return;
                _lastObservedStringCount = total;
                // Refresh as soon as the count changes to drive CanAdvance + the overview.
                bool wasSolved = _hasSolvedStrings;
                _hasSolvedStrings = total > 0;
                // Strings appearing means a solve finished even if no command event arrived, so
                // the lock is released here too.
                if (_hasSolvedStrings && _statusLabel != null)
                {
                    // Strings present means the solve finished, so the
                    // fallback poll also lifts the in-flight lock.
                    try { UnlockActionButtons(); } catch { }
                    _statusLabel.Text = $"✓  {total} string(s) in drawing. Click Next to continue, or use the manual tools to adjust.";
                    _statusLabel.ForeColor = PaletteTheme.Primary;
                }
                else if (!_hasSolvedStrings && _statusLabel != null)
                {
                    // Falling back to zero strings, for example after strings were deleted,
                    // returns the panel to the unsolved text and locks the tools.
                    _statusLabel.Text = "Not yet solved.";
                    _statusLabel.ForeColor = TextSecondary;
                }
                RefreshStringOverview();
                RefreshManualToolsEnabled();
                if (_recsSectionExpanded) RefreshRecommendations();
                // The controller is told only when the solved state flips, not on every count
                // change.
                if (wasSolved != _hasSolvedStrings)
                {
                    try { PaletteController.Instance?.NotifyStepStateChanged(); }
                    catch { /* defensive: palette teardown can dispose the controller mid-tick */ }
                }
            }
            catch (Exception) { }
        }

        private void OnDeepSearchUnseenChanged(object sender, EventArgs e)
        {
            if (IsDisposed) return;
            try
            {
                // The poller may raise this off the UI thread, so the refresh is marshalled
                // through BeginInvoke when needed.
                if (InvokeRequired) BeginInvoke(new Action(RefreshDeepResultsCard));
                else RefreshDeepResultsCard();
            }
            catch { }
        }

        private void OnDeepSearchHistoryChanged(object sender, EventArgs e)
        {
            if (IsDisposed) return;
            try
            {
                // Same marshalling as the unseen handler, applied to the history reload.
                if (InvokeRequired) BeginInvoke(new Action(RefreshHistoryView));
                else RefreshHistoryView();
            }
            catch { }
        }

        private void OnSolveCompleted(object sender, DeepSearchPoller.SolveCompletedEventArgs e)
        {
            var doc = Core.Application.DocumentManager.MdiActiveDocument;
            try
            {
                // The arrival is logged before the disposed check, so the command line shows
                // completions even for a panel that has been torn down.
                doc?.Editor.WriteMessage(
                    $"\n[SolveStepPanel] OnSolveCompleted: groups={e?.GroupCount}, solved={e?.SolvedCount}, strings={e?.StringsDrawn}, disposed={IsDisposed}");
            }
            catch { /* editor may not be available */ }
            if (IsDisposed) return;
            try
            {
                if (InvokeRequired)
                {
                    try { doc?.Editor.WriteMessage("\n[SolveStepPanel] OnSolveCompleted: marshaling via BeginInvoke"); } catch { }
                    // The queued delegate catches its own exceptions, because anything thrown
                    // after BeginInvoke returns would not reach the outer catch.
                    BeginInvoke(new Action(() =>
                    {
                        // Catch-all around the work itself, not just the dispatch - the
                        // outer try already absorbs BeginInvoke failures, but anything that
                        // throws inside ApplySolveCompleted is otherwise invisible.
                        try { ApplySolveCompleted(e); }
                        catch (Exception innerEx)
                        {
                            try { doc?.Editor.WriteMessage(
                                $"\n[SolveStepPanel] ApplySolveCompleted threw inside BeginInvoke: {innerEx.Message}"); }
                            catch { }
                        }
                    }));
                }
                else
                {
                    ApplySolveCompleted(e);
                }
            }
            catch (Exception ex)
            {
                try { doc?.Editor.WriteMessage(
                    $"\n[SolveStepPanel] OnSolveCompleted BeginInvoke failed: {ex.Message}"); }
                catch { }
            }
        }

        private void ApplySolveCompleted(DeepSearchPoller.SolveCompletedEventArgs e)
        {
            // Unlocks before any early return, so a null event or demo mode still releases the
            // buttons.
            try { UnlockActionButtons(); } catch { }
            if (e == null) return;

            // Defensive: if demo mode is on, the RunDemoSolve path owns the
            // UI. A stale poller completion (e.g. user had a real solve in
            // flight when they enabled demo mode) shouldn't clobber it.
            if (PaletteController.Instance?.State?.DemoMode == true) return;

            // ErrorMessage == null with zeros means groups exist but nothing
            // has been solved yet, which Next should gate.
            if (!string.IsNullOrWhiteSpace(e.ErrorMessage))
            {
                _hasSolvedStrings = false;
                if (_statusLabel != null)
                {
                    // A non-empty error message takes priority over every count and is shown as
                    // is.
                    _statusLabel.Text = e.ErrorMessage;
                    _statusLabel.ForeColor = PaletteTheme.Warning;
                }
            }
            else if (e.GroupCount == 0)
            {
                // A group count of zero means the solver had nothing to work on.
                _hasSolvedStrings = false;
                if (_statusLabel != null)
                {
                    _statusLabel.Text = "No panel groups found in the drawing. Create panel groups in Step 2 first.";
                    _statusLabel.ForeColor = PaletteTheme.Warning;
                }
            }
            else if (e.SolvedCount == 0 && e.StringsDrawn <= 0)
            {
                // Both counts must be zero to reach this branch. A run with no solved groups but
                // some drawn strings falls through to success.
                _hasSolvedStrings = false;
                if (_statusLabel != null)
                {
                    _statusLabel.Text = $"Solver ran on {e.GroupCount} panel group(s) but produced no strings. Check the command line for details.";
                    _statusLabel.ForeColor = PaletteTheme.Warning;
                }
            }
            else
            {
                _hasSolvedStrings = true;
                if (_statusLabel != null)
                {
                    // The drawn-string count is left out when the poll saw none.
                    string failureTag   = e.HasFailures ? " (some groups failed)" : "";
                    string stringsTag   = e.StringsDrawn > 0 ? $" {e.StringsDrawn} string{(e.StringsDrawn == 1 ? "" : "s")} drawn." : "";
                    _statusLabel.Text = $"✓  Solved {e.SolvedCount}/{e.GroupCount} panel group(s){failureTag}.{stringsTag} Click Next to continue, or use the manual tools to adjust.";
                    _statusLabel.ForeColor = PaletteTheme.Primary;
                }
            }

            // The drawing scan runs first, and the event-based text below is only a fallback when
            // that scan left the card hidden.
            RefreshStringOverview();

            // Populate string overview if it's still hidden after solve
            if (e.SolvedCount > 0 || e.StringsDrawn > 0)
            {
                // This fills the card from the event counts when the drawing scan found no
                // accepted strings. For example, 14 strings over 3 of 3 groups reads "14 strings
                // drawn across 3/3 panel groups."
                if (_stringOverviewPanel != null && !_stringOverviewPanel.Visible && _stringOverviewLabel != null)
                {
                    string failureTag   = e.HasFailures ? " (some groups failed)" : "";
                    _stringOverviewLabel.Text = $"{e.StringsDrawn} string{(e.StringsDrawn == 1 ? "" : "s")} drawn "
                        + $"across {e.SolvedCount}/{e.GroupCount} panel group{(e.GroupCount == 1 ? "" : "s")}{failureTag}.";
                    _stringOverviewPanel.Visible = true;
                }
            }

            // The manual tools, the what-if table and the search card then catch up with the new
            // solved state.
            RefreshManualToolsEnabled();
            if (_recsSectionExpanded) RefreshRecommendations();
            RefreshDeepResultsCard();

            // Ping the controller so steps that depend on the solve state refresh.
            try { PaletteController.Instance?.NotifyStepStateChanged(); }
            catch { /* defensive: palette teardown can dispose the controller mid-notification */ }
        }
    }
}
