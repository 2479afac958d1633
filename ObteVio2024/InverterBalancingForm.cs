using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Test1;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio
{
    public partial class InverterBalancingForm : BaseForm
    {
        // AutoCAD database references
        protected Database mDb;
        protected Editor mEd;
        protected Document mDoc;

        // Colors
        private static readonly Color BalancedRowColor = Color.FromArgb(232, 245, 233); // light green
        private static readonly Color WarningRowColor = Color.FromArgb(255, 249, 196); // light yellow
        private static readonly Color CriticalRowColor = Color.FromArgb(255, 235, 238); // light pink
        private static readonly Color BestSwapRowColor = Color.FromArgb(200, 230, 201); // medium green
        private static readonly Color GoodSwapRowColor = Color.FromArgb(232, 245, 233); // light green

        // Brand green for good-result text
        private static readonly Color GoodTextColor = ZalvaBex.GreenOnLight;
        private static readonly Color BadTextColor = Color.FromArgb(198, 40, 40);

        // Raised with the handle of a string the user asked to zoom to
        public static event EventHandler<string> HandleSelected;

        // Track which handle to zoom to
        private static string LastSelectedHandle = null;
        private List<InverterBalanceSummary> allSummaries;
        private InverterBalanceSummary selectedSummary;

        // Swap suggestions currently shown for the selected inverter
        private List<SwapSuggestion> currentSuggestions = new List<SwapSuggestion>();

        // Track manual swap selection
        private Cable manualSwapSource;
        private Cable manualSwapTarget;
        private int manualSwapSourceInverterNum;
        private int manualSwapTargetInverterNum;

        // Distance lookup for cross-inverter HR impact
        private Dictionary<string, double> distanceMap;

        // Swap history for undo/revert
        private List<SwapHistoryEntry> swapHistory = new List<SwapHistoryEntry>();
        private int nextBatchId = 1;

        // List of active MPPT controls
        private List<MpptGroupBox> activeMpptBoxes = new List<MpptGroupBox>();

        // Module Pmax for DC/AC ratio calculation
        private double modulePmaxW;
        private double inverterAcPowerKw;
        private Dictionary<int, double> inverterAcPowerByNumber = new Dictionary<int, double>();

        public InverterBalancingForm(bool demo)
        {
            InitializeComponent();

            // Demo mode is no longer supported - require active document
            var docMgr = Application.DocumentManager;
            mDoc = docMgr.MdiActiveDocument;

            if (mDoc == null)
            {
                // The form reads and edits the active drawing from the moment it is built, so it
                // cannot be created without one.
                throw new InvalidOperationException("InverterBalancingForm requires an active drawing - open a DWG before opening this dialog.");
            }

            mEd = mDoc.Editor;
            mDb = mDoc.Database;

            // Load commonly used specifications once
            LoadModuleAndInverterSpecs();

            // Specs must load first, because the analysis uses module Pmax and the DC/AC ratios
            // need the AC ratings.
            LoadAllInverterData();
            // History loads after the inverter data. Undo relies only on the handles stored in
            // each entry.
            LoadPersistedHistory();

            // The L2 tab is built last. It is removed when the drawing has no central inverters.
            LoadL2Tab();
        }

        /// <summary>
        /// Load module Pmax and inverter AC rating once for efficiency calculations
        /// (avoids repeated DB/settings access during ComputeDcAcRatios calls)
        /// </summary>
        private void LoadModuleAndInverterSpecs()
        {
            modulePmaxW = 0;
            inverterAcPowerKw = 0;
            inverterAcPowerByNumber.Clear();

            // Get module spec
            try
            {
                string moduleName = Properties.Settings.Default.ModuleSelection;
                if (!string.IsNullOrEmpty(moduleName))
                {
                    PVModule module = DBUtils.GetModuleFromDB(moduleName);
                    if (module != null)
                    {
                        modulePmaxW = module.Pmax;
                    }
                }
            }
            catch (Exception ex)
            {
                mDoc?.Editor.WriteMessage(
                    $"\n[InverterBalancing:LoadSpecs] Spec load failed - DC/AC ratios may show 0.00: {ex.GetType().Name}: {ex.Message}\n");
            }

            // Get inverter spec
            try
            {
                string inverterName = Properties.Settings.Default.InverterSelection;
                if (!string.IsNullOrEmpty(inverterName))
                {
                    StringSizeForm.InverterData inverter = DBUtils.GetInverterFromDB(inverterName);
                    if (inverter != null)
                    {
                        // InverterRating.AcKw converts the stored max AC power to kW before it is
                        // used in the ratio.
                        inverterAcPowerKw = InverterRating.AcKw(inverter.maxACPower);
                    }
                }
            }
            catch (Exception ex)
            {
                mDoc?.Editor.WriteMessage(
                    $"\n[InverterBalancing:LoadSpecs] Spec load failed - DC/AC ratios may show 0.00: {ex.GetType().Name}: {ex.Message}\n");
            }

            try
            {
                var dp = new DrawingProperties();
                var jsonProps = dp?.Default;
                if (jsonProps?.InverterTypeAssignments != null && jsonProps.InverterTypes != null)
                {
                    foreach (var kvp in jsonProps.InverterTypeAssignments)
                    {
                        // Only types with a positive AC rating are stored. Inverters without one
                        // fall back to the global inverter spec in ComputeDcAcRatios.
                        if (jsonProps.InverterTypes.TryGetValue(kvp.Value, out InverterTypeConfig cfg) &&
                            cfg.MaxAcPowerKw > 0)
                        {
                            inverterAcPowerByNumber[kvp.Key] = cfg.MaxAcPowerKw;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                mDoc?.Editor.WriteMessage(
                    $"\n[InverterBalancing:LoadSpecs] Spec load failed - DC/AC ratios may show 0.00: {ex.GetType().Name}: {ex.Message}\n");
            }
        }

        /// <summary>
        /// Compute DC/AC ratio and per-MPPT DC kW using pre-loaded specs
        /// </summary>
        private void ComputeDcAcRatios(InverterBalanceSummary summary)
        {
            // Without a module Pmax, per-MPPT DC power and the DC/AC ratio are left at their
            // defaults, so the list shows "-".
            if (modulePmaxW <= 0) return;

            foreach (var mppt in summary.Mppts)
            {
                // For example, 24 panels at 550 W give 13.2 kW DC.
                mppt.DcPowerKw = mppt.TotalPanels * modulePmaxW / 1000.0;
            }

            summary.TotalDcPowerKw = summary.Mppts.Sum(m => m.DcPowerKw);
            double acKw = inverterAcPowerKw;
            // A rating assigned to this specific inverter overrides the global inverter spec. Only
            // positive ratings are used. For example, 150 kW DC on a 125 kW unit gives a ratio of
            // 1.20.
            if (inverterAcPowerByNumber.TryGetValue(summary.Inverter.mNumber, out double perInverterAc) && perInverterAc > 0)
                acKw = perInverterAc;

            if (acKw > 0)
            {
                summary.DcAcRatio = summary.TotalDcPowerKw / acKw;
            }
        }

        /// <summary>
        /// Load data for all inverters and compute MPPT balance analysis.
        /// </summary>
        private void LoadAllInverterData()
        {
            allSummaries = new List<InverterBalanceSummary>();

            if (App.gInverterList == null || App.gInverterList.Count == 0)
            {
                statusSummaryLabel.Text = "No inverters found in drawing";
                return;
            }

            // Derive panel-to-inverter zone mappings so per-zone limit checks work during rebalancing.
            DeriveInverterZones();

            // Load drawing properties once up front so the per-inverter loop doesn't pay the JSON
            // load cost once per unit. LookupInverterTypeConfig below uses this preloaded instance.
            DrawingProperties sharedDrawingProps = new DrawingProperties();

            // Read combiner box settings once outside the loop.
            var useCombinerBox = Properties.Settings.Default.UseCombinerBox;
            var combinerBoxConnections = Properties.Settings.Default.CombinerBoxConnections;

            foreach (var inverter in App.gInverterList)
            {
                var lookup = MpptBalanceAnalyzer.BuildHomerunLookup(inverter);
                var typeConfig = LookupInverterTypeConfig(sharedDrawingProps, inverter.mNumber);
                var summary = MpptBalanceAnalyzer.Analyze(inverter, lookup, typeConfig, modulePmaxW, useCombinerBox, combinerBoxConnections);
                ComputeDcAcRatios(summary);
                allSummaries.Add(summary);
            }

            PopulateInverterList();
            UpdateStatusBar();
        }

        private static InverterTypeConfig LookupInverterTypeConfig(DrawingProperties dp, int inverterNumber)
        {
            var json = dp?.Default;
            if (json?.InverterTypeAssignments != null &&
                json.InverterTypeAssignments.TryGetValue(inverterNumber, out char typeLetter) &&
                json.InverterTypes != null &&
                json.InverterTypes.TryGetValue(typeLetter, out var cfg))
            {
                return cfg;
            }
            return null;
        }

        /// <summary>
        /// Derive each inverter's ElectricalZoneName from its connected strings' panel handles.
        /// No-op when no electrical zones are defined.
        /// </summary>
        private void DeriveInverterZones()
        {
            try
            {
                DrawingProperties dp = new DrawingProperties();
                DrawingPropertiesJson jsonProps = dp?.Default;
                if (jsonProps?.ElectricalZones == null || jsonProps.ElectricalZones.Count == 0)
                    return;

                var panelToZone = jsonProps.BuildPanelZoneIndex();

                foreach (Inverter inv in App.gInverterList)
                {
                    // An inverter that already has a zone is left unchanged. RefreshAfterSwap
                    // clears all zones before calling this.
                    if (!string.IsNullOrEmpty(inv.ElectricalZoneName))
                        continue;
                    if (inv.mStrings == null)
                        continue;

                    foreach (Cable cable in inv.mStrings)
                    {
                        if (cable == null)
                            continue;
                        // The zone comes from the string's panel handles first, then from its From
                        // end, then from its To end. The first string with a zone sets it for the
                        // whole inverter.
                        string zone = ZoneInverterAllocation.ZoneOfModules(
                            cable.mCableData?.mPanelHandles, panelToZone);
                        if (zone == null && cable.mCableData != null)
                            zone = jsonProps.GetElectricalZoneForPanel(cable.mCableData.mFromHandle);
                        if (string.IsNullOrEmpty(zone) && cable.mCableData != null)
                            zone = jsonProps.GetElectricalZoneForPanel(cable.mCableData.mToHandle);
                        if (!string.IsNullOrEmpty(zone))
                        {
                            inv.ElectricalZoneName = zone;
                            break;
                        }
                    }
                }
            }
            catch
            {
                // Best effort: if drawing properties can't be read, leave ElectricalZoneName
                // unset and fall back to per-inverter MPPT analysis.
            }
        }
        /// <summary>
        /// Populate the inverter list view with all inverters sorted by efficiency.
        /// </summary>
        private void PopulateInverterList()
        {
            inverterListView.Items.Clear();

            // Sort: least efficient inverters first, then by wasted panel count descending
            var sorted = allSummaries
                .OrderBy(s => s.OverallEfficiency)
                .ThenByDescending(s => s.TotalWastedPanels)
                .ToList();

            foreach (var summary in sorted)
            {
                // Determine status indicator
                string status = summary.TotalWastedPanels == 0 ? "✓" : "!";

                string effStr = summary.TotalStrings > 0
                    ? $"{summary.OverallEfficiency * 100:F1}%"
                    : "N/A";

                string wastedStr = summary.TotalWastedPanels.ToString();
                string stringsStr = summary.TotalStrings.ToString();

                string dcAcStr = summary.DcAcRatio > 0
                    ? summary.DcAcRatio.ToString("F2")
                    : "-";

                var item = new ListViewItem(status);
                item.SubItems.Add(summary.Inverter.DisplayName);
                item.SubItems.Add(effStr);
                item.SubItems.Add(wastedStr);
                item.SubItems.Add(stringsStr);
                item.SubItems.Add(dcAcStr);
                item.Tag = summary;

                // Row color based on status
                if (summary.TotalWastedPanels == 0)
                {
                    item.BackColor = BalancedRowColor;
                }
                else if (summary.OverallEfficiency >= 0.95)
                {
                    item.BackColor = WarningRowColor;
                }
                else
                {
                    item.BackColor = CriticalRowColor;
                }

                inverterListView.Items.Add(item);
            }

            if (inverterListView.Items.Count > 0)
            {
                inverterListView.Items[0].Selected = true;
            }
        }

        /// <summary>
        /// Update the status bar with overall summary.
        /// Solar Edge inverters are shown grouped separately since they don't shift strings.
        /// </summary>
        private void UpdateStatusBar()
        {
            int totalCount = allSummaries.Count;
            int seCount = allSummaries.Count(s => s.IsSolarEdge);
            int combinerCount = allSummaries.Count(s => s.IsCombinerBox);
            // Central counts exclude SolarEdge and combiner units. These three groups are reported
            // separately and never overlap in the totals.
            int centralCount = totalCount - seCount - combinerCount;
            int centralBalancedCount = allSummaries.Count(s => !s.IsSolarEdge && !s.IsCombinerBox && s.TotalWastedPanels == 0);
            int centralWastedPanels = allSummaries.Where(s => !s.IsSolarEdge && !s.IsCombinerBox).Sum(s => s.TotalWastedPanels);
            int combinerBalancedCount = allSummaries.Count(s => s.IsCombinerBox && s.TotalWastedPanels == 0);
            int combinerWastedPanels = allSummaries.Where(s => s.IsCombinerBox).Sum(s => s.TotalWastedPanels);
            // Critical findings are counted across all units, not only SolarEdge and combiner
            // units.
            int criticalCount = allSummaries.Sum(s => s.Findings == null ? 0 : s.Findings.Count(f => f.Severity == BalanceFindingSeverity.Critical));

            StringBuilder statusText = new StringBuilder();
            if (centralCount > 0)
            {
                statusText.Append($"{centralBalancedCount}/{centralCount} central balanced");
                if (centralWastedPanels > 0)
                    statusText.Append($" ({centralWastedPanels} wasted)");
            }
            if (combinerCount > 0)
            {
                if (statusText.Length > 0) statusText.Append("  |  ");
                statusText.Append($"{combinerBalancedCount}/{combinerCount} combiners balanced");
                if (combinerWastedPanels > 0)
                    statusText.Append($" ({combinerWastedPanels} wasted)");
            }
            if (seCount > 0)
            {
                if (statusText.Length > 0) statusText.Append("  |  ");
                statusText.Append($"{seCount} SolarEdge (per-unit DC/AC, FFSV - string-length N/A)");
            }
            if (criticalCount > 0)
            {
                if (statusText.Length > 0) statusText.Append("  |  ");
                statusText.Append($"⚠ {criticalCount} critical");
            }
            // The plain count is shown only when no group produced text.
            if (statusText.Length == 0)
                statusText.Append($"{totalCount} inverters loaded");

            statusSummaryLabel.Text = statusText.ToString();
        }

        /// <summary>
        /// Handle inverter selection - update detail panel and swap suggestions.
        /// </summary>
        private void inverterListView_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (inverterListView.SelectedItems.Count == 0)
                return;

            var item = inverterListView.SelectedItems[0];
            selectedSummary = item.Tag as InverterBalanceSummary;
            if (selectedSummary == null)
                return;

            // Clear manual swap selection, but only if we're not in the middle of one
            // (one string selected as Source, waiting for Target). An accidental second
            // inverter-list click in that window must not blow away the pending source.
            if (manualSwapSource != null && manualSwapTarget != null)
            {
                ClearManualSwapSelection();
            }
            else if (manualSwapSource == null)
            {
                ClearManualSwapSelection();
            }

            // Update detail header
            string effStr = selectedSummary.TotalStrings > 0
                ? $"{selectedSummary.OverallEfficiency * 100:F1}% Efficient"
                : "No strings";
            string wastedStr = selectedSummary.TotalWastedPanels > 0
                ? $" - {selectedSummary.TotalWastedPanels} Panels Wasted"
                : "";
            string dcAcStr = selectedSummary.DcAcRatio > 0
                ? $" - DC/AC {selectedSummary.DcAcRatio:F2}"
                : "";

            inverterDetailHeader.Text = $"INVERTER {selectedSummary.Inverter.mNumber} - {effStr}{wastedStr}{dcAcStr}";

            // Build MPPT columns
            BuildMpptColumns(selectedSummary);

            // Populate swap suggestions and history
            BuildSwapSuggestions(selectedSummary);
        }

        /// <summary>
        /// Build visual cards for each MPPT showing panel counts and strings.
        /// </summary>
        private void BuildMpptColumns(InverterBalanceSummary summary)
        {
            // Clear existing control internals
            foreach (var box in activeMpptBoxes)
            {
                box.StringClicked -= MpptBox_StringClicked;
                box.StringDoubleClicked -= MpptBox_StringDoubleClicked;
                box.Dispose();
            }
            activeMpptBoxes.Clear();
            mpptFlowPanel.Controls.Clear();

            if (summary.Mppts == null || summary.Mppts.Count == 0)
                return;

            // Add MPPT columns in a horizontal flow panel
            foreach (var mppt in summary.Mppts)
            {
                var mpptBox = new MpptGroupBox();
                mpptBox.LoadData(mppt, summary.HomerunLengthsByCircuit);
                mpptBox.StringClicked += MpptBox_StringClicked;
                mpptBox.StringDoubleClicked += MpptBox_StringDoubleClicked;
                activeMpptBoxes.Add(mpptBox);
                mpptFlowPanel.Controls.Add(mpptBox);
                // Height is recomputed after the box is added to the panel, so layout uses its
                // final parent.
                mpptBox.RecomputeHeight();
            }

            // Set height based on tallest column
            int maxHeight = activeMpptBoxes.Count > 0
                ? activeMpptBoxes.Max(b => b.Height)
                : 100;
            // The panel is at least 120 pixels high and has 12 pixels of room above the tallest
            // column.
            mpptFlowPanel.Height = Math.Max(maxHeight + 12, 120);
        }

        /// <summary>
        /// Compute the numeric sort tier for a swap suggestion. Lower = better.
        /// 0 = both MPPTs improve or hold their efficiency and the homerun does not grow.
        /// 1 = both MPPTs improve or hold their efficiency but the homerun grows.
        /// 2 = everything else.
        /// </summary>
        private static int GetSwapTier(SwapSuggestion swap)
        {
            // Ties count as holding, so a swap that leaves both MPPTs unchanged still ranks in
            // tier 0 or 1.
            bool effImprovesOrHolds = swap.EfficiencyAfterA >= swap.EfficiencyBeforeA
                                      && swap.EfficiencyAfterB >= swap.EfficiencyBeforeB;

            if (effImprovesOrHolds)
            {
                // A homerun change of zero or less counts as not growing. Intra-inverter swaps,
                // which have no geometry, fall here when their delta is 0.
                return swap.HomerunDeltaFt <= 0 ? 0 : 1;
            }
            return 2;
        }

        /// <summary>
        /// Green-tinted row color for a swap suggestion based on its quality tier.
        /// </summary>
        private static Color GetSwapRowColor(SwapSuggestion swap)
        {
            int tier = GetSwapTier(swap);
            if (tier == 0)
            {
                return BestSwapRowColor; // medium green - ideal swap (no HR increase)
            }
            if (tier == 1)
            {
                return GoodSwapRowColor; // light green - qualifying swap (some HR increase)
            }
            return SystemColors.Window;
        }

        /// <summary>
        /// Find and display swap suggestions for the selected inverter.
        /// Generates both intra-inverter and cross-inverter swaps.
        /// </summary>
        /// <remarks>
        /// Suggestions are sorted by tier (see GetSwapTier), then by net efficiency gain,
        /// then by smallest homerun change.
        /// </remarks>
        private void BuildSwapSuggestions(InverterBalanceSummary summary)
        {
            suggestionsListView.Items.Clear();
            currentSuggestions.Clear();

            // Find intra-inverter swaps
            var intraSwaps = MpptBalanceAnalyzer.FindIntraInverterSwaps(summary);

            // Find cross-inverter swaps (only if distance map is available)
            var crossSwaps = new List<SwapSuggestion>();
            // Cross-inverter swaps are offered only after a distance map is set or computed. Until
            // then only intra-inverter swaps are listed.
            if (distanceMap != null && distanceMap.Count > 0)
            {
                // 2400 is passed to the analyzer as a fixed limit for cross-inverter candidates.
                crossSwaps = MpptBalanceAnalyzer.FindCrossInverterSwaps(summary, allSummaries, distanceMap, 2400);
            }

            // Combine and sort by tier (0 = best, 2 = worst), then by net efficiency
            // gain (descending), then by smallest homerun magnitude (ascending).
            var allSwapped = new List<SwapSuggestion>(intraSwaps.Count + crossSwaps.Count);
            allSwapped.AddRange(intraSwaps);
            allSwapped.AddRange(crossSwaps);

            // Results are ranked by tier, then by largest net gain, then by smallest absolute
            // homerun change. Only the top 15 are kept. The same list is stored in
            // currentSuggestions.
            var suggestions = allSwapped
                .OrderBy(s => GetSwapTier(s))
                .ThenByDescending(s => s.NetImprovement)
                .ThenBy(s => Math.Abs(s.HomerunDeltaFt))
                .Take(15)
                .ToList();

            currentSuggestions = suggestions;

            foreach (var swap in suggestions)
            {
                var item = new ListViewItem(swap.Description);
                item.SubItems.Add(swap.ImpactDescription);
                item.SubItems.Add(swap.IsCrossInverter
                    ? $"{swap.HomerunDeltaFt:+0;-0;same} ft"
                    : "same");
                item.SubItems.Add("Apply");
                item.Tag = swap;

                // Green tint for good swaps so the eye goes straight to them
                item.BackColor = GetSwapRowColor(swap);

                suggestionsListView.Items.Add(item);
            }

            // SolarEdge / combiner box findings: show each rule with its citation.
            if ((summary.IsSolarEdge || summary.IsCombinerBox) && summary.Findings != null && summary.Findings.Count > 0)
            {
                foreach (var finding in summary.Findings)
                {
                    string prefix = finding.Severity == BalanceFindingSeverity.Critical ? "\u26a0 CRITICAL"
                        : finding.Severity == BalanceFindingSeverity.Warning ? "\u26a0 Warning" : "\u2139 Info";
                    var item = new ListViewItem($"{prefix} - {finding.Message}");
                    string citation = finding.Citation ?? "";
                    if (finding.UnitIndex.HasValue)
                        citation = $"Unit {finding.UnitIndex.Value + 1}: {citation}";
                    item.SubItems.Add(citation);
                    item.SubItems.Add("");
                    item.SubItems.Add("");
                    item.ForeColor = finding.Severity == BalanceFindingSeverity.Critical ? BadTextColor
                        : finding.Severity == BalanceFindingSeverity.Warning ? Color.FromArgb(180, 100, 0)
                        : GoodTextColor;
                    suggestionsListView.Items.Add(item);
                }
                return;
            }

            // The no-swap message appears only when there is waste. A balanced inverter gets the
            // balanced message even though the swap list is empty.
            if (suggestions.Count == 0 && summary.TotalWastedPanels > 0)
            {
                var noSwapItem = new ListViewItem("No intra-inverter swaps available. Try cross-inverter manual swaps.");
                noSwapItem.ForeColor = Color.Gray;
                suggestionsListView.Items.Add(noSwapItem);
            }
            else if (summary.TotalWastedPanels == 0)
            {
                var balancedItem = new ListViewItem("All MPPTs are balanced on this inverter.");
                balancedItem.ForeColor = GoodTextColor;
                suggestionsListView.Items.Add(balancedItem);
            }
        }

        /// <summary>
        /// Handle string click in MPPT boxes for manual swapping.
        /// First click selects source, second click selects target, then swap executes.
        /// </summary>
        private void MpptBox_StringClicked(object sender, Cable cable)
        {
            if (cable == null) return;

            // If no source selected, set as source
            if (manualSwapSource == null)
            {
                manualSwapSource = cable;
                manualSwapSourceInverterNum = selectedSummary != null ? selectedSummary.Inverter.mNumber : 0;
                int panels;
                // An unparseable panel count shows as 0p. The swap is still allowed.
                int.TryParse(cable.mCableData.mNumPanels, out panels);
                manualSwapSourceLabel.Text = $"Selected: {cable.mCableData.mCircuit} ({panels}p)";
                manualSwapTargetLabel.Text = "→ Click another string to set target";
                manualSwapButton.Enabled = false;
                return;
            }

            // If source is already selected and target not set, set as target
            if (manualSwapTarget == null && cable != manualSwapSource)
            {
                manualSwapTarget = cable;
                manualSwapTargetInverterNum = selectedSummary != null ? selectedSummary.Inverter.mNumber : 0;
                int panels;
                int.TryParse(cable.mCableData.mNumPanels, out panels);
                manualSwapTargetLabel.Text = $"→ Target: {cable.mCableData.mCircuit} ({panels}p)";
                manualSwapButton.Enabled = true;
                return;
            }

            // If both already selected, reset and start over
            ClearManualSwapSelection();
            // Re-trigger with this cable as new source
            MpptBox_StringClicked(sender, cable);
        }

        /// <summary>
        /// Handle string double-click in MPPT boxes for zooming to the cable.
        /// </summary>
        private void MpptBox_StringDoubleClicked(object sender, Cable cable)
        {
            if (cable == null || cable.mCableData == null)
                return;

            // Zoom to the string's polyline
            ZoomToString(cable.mCableData.mPolylineHandle);
        }

        /// <summary>
        /// Clear the manual swap selection state.
        /// </summary>
        private void ClearManualSwapSelection()
        {
            manualSwapSource = null;
            manualSwapTarget = null;
            manualSwapSourceInverterNum = 0;
            manualSwapTargetInverterNum = 0;
            manualSwapSourceLabel.Text = "Select a string from above";
            manualSwapTargetLabel.Text = "";
            manualSwapButton.Enabled = false;

            // Clear visual selection in all MPPT boxes
            foreach (var box in activeMpptBoxes)
            {
                box.ClearSelection();
            }
        }

        /// <summary>
        /// Execute a swap between two strings and refresh all inverter data.
        /// </summary>
        private void ExecuteSwap(Cable cableA, Cable cableB, SwapSuggestion suggestion = null, int batchId = 0)
        {
            if (cableA == null || cableB == null) return;
            if (cableA.mCableData == null || cableB.mCableData == null) return;

            var docMgr = Application.DocumentManager;
            mDoc = docMgr.MdiActiveDocument;
            if (mDoc == null) return;

            mEd = mDoc.Editor;
            mDb = mDoc.Database;

            bool swapSucceeded = false;

            using (mDoc.LockDocument())
            {
                var swapper = new BranchCmd(debug: false);

                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    // The transaction is committed even when SwapStrings reports failure. In that
                    // case history, renumbering and refresh are all skipped, so nothing is
                    // recorded for a swap that did not happen.
                    swapSucceeded = swapper.SwapStrings(tr, cableA.mCableData, cableB.mCableData);
                    tr.Commit();
                }

                if (!swapSucceeded)
                {
                    MessageBox.Show(
                        "Could not complete the swap. One or more string entities may have been\n" +
                        "modified or deleted since this view was loaded.\n\n" +
                        "Close and reopen the Inverter Balance window to refresh.",
                        "Swap Failed",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);

                    return;
                }

                // Refresh cable data after swap
                using (Transaction refreshTr = mDb.TransactionManager.StartTransaction())
                {
                    // Every inverter's cables are re-read after the swap, not only the two
                    // affected ones, because a cross-inverter swap changes the string lists of two
                    // inverters.
                    foreach (var inverter in App.gInverterList)
                    {
                        inverter.FindConnectedCables(mDb, refreshTr);
                    }
                    refreshTr.Commit();
                }
            }

            // Record swap in history
            RecordSwapHistory(cableA, cableB, suggestion, batchId);

            // Persist swap history to drawing for cross-session restore
            PersistHistory();

            // Renumber all strings for consistency after swap
            RenumberAllStrings();

            // Recompute analysis and refresh display
            RefreshAfterSwap();

            // Refresh history list
            RefreshHistoryListView();
        }

        /// <summary>
        /// Record a swap in the history list with cumulative metrics.
        /// </summary>
        private void RecordSwapHistory(Cable cableA, Cable cableB,
            SwapSuggestion suggestion, int batchId)
        {
            // StepNumber is always history count + 1, so step numbers stay equal to list position
            // + 1. Revert-to-step depends on this.
            int stepNum = swapHistory.Count + 1;
            // Cumulative values build on the previous entry. For example, a previous cumulative of
            // +1.2% followed by a +0.5% swap gives +1.7%. After entries are removed,
            // RecalculateCumulatives rebuilds these from the start.
            double prevCumEff = swapHistory.Count > 0
                ? swapHistory[swapHistory.Count - 1].CumulativeEfficiencyGain
                : 0;
            double prevCumHr = swapHistory.Count > 0
                ? swapHistory[swapHistory.Count - 1].CumulativeHomerunDeltaFt
                : 0;

            double netImpr = suggestion != null ? suggestion.NetImprovement : 0;
            double hrDelta = suggestion != null ? suggestion.HomerunDeltaFt : 0;
            string desc = suggestion != null
                ? suggestion.Description
                : "Manual: " + cableA.mCableData.mCircuit + " ↔ " + cableB.mCableData.mCircuit;

            int panelsA, panelsB;
            int.TryParse(cableA.mCableData.mNumPanels, out panelsA);
            int.TryParse(cableB.mCableData.mNumPanels, out panelsB);

            var entry = new SwapHistoryEntry
            {
                StepNumber = stepNum,
                HandleA = cableA.mHandle,
                HandleB = cableB.mHandle,
                CircuitA = cableA.mCableData.mCircuit,
                CircuitB = cableB.mCableData.mCircuit,
                PanelsA = panelsA,
                PanelsB = panelsB,
                Description = desc,
                NetEfficiencyImprovement = netImpr,
                HomerunDeltaFt = hrDelta,
                CumulativeEfficiencyGain = prevCumEff + netImpr,
                CumulativeHomerunDeltaFt = prevCumHr + hrDelta,
                IsCrossInverter = suggestion != null && suggestion.IsCrossInverter,
                IsBatchEntry = batchId > 0,
                BatchId = batchId
            };

            swapHistory.Add(entry);
        }

        /// <summary>
        /// Recompute all analysis after a swap and refresh the UI.
        /// </summary>
        private void RefreshAfterSwap()
        {
            // For the re-selected inverter after refresh
            int reselectInverterNum = selectedSummary != null
                ? selectedSummary.Inverter.mNumber
                : -1;

            // Clear stale zone assignment so the re-derive considers ALL inverters again.
            foreach (var inv in App.gInverterList)
            {
                inv.ElectricalZoneName = null;
            }
            DeriveInverterZones();

            // Re-run analysis on all inverters
            allSummaries.Clear();
            DrawingProperties dp = new DrawingProperties();
            bool useCombiner = Properties.Settings.Default.UseCombinerBox;
            int combinerConnections = Properties.Settings.Default.CombinerBoxConnections;
            foreach (var inverter in App.gInverterList)
            {
                var lookup = MpptBalanceAnalyzer.BuildHomerunLookup(inverter);
                var typeConfig = LookupInverterTypeConfig(dp, inverter.mNumber);
                var summary = MpptBalanceAnalyzer.Analyze(inverter, lookup, typeConfig, modulePmaxW, useCombiner, combinerConnections);
                ComputeDcAcRatios(summary);
                allSummaries.Add(summary);
            }

            // Refresh inverter list
            PopulateInverterList();
            UpdateStatusBar();

            // Clear manual swap selection
            ClearManualSwapSelection();

            // Re-select the original inverter
            if (reselectInverterNum >= 0)
            {
                foreach (ListViewItem item in inverterListView.Items)
                {
                    var sum = item.Tag as InverterBalanceSummary;
                    if (sum != null && sum.Inverter.mNumber == reselectInverterNum)
                    {
                        item.Selected = true;
                        item.EnsureVisible();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Refresh the swap history ListView from the in-memory swapHistory list.
        /// </summary>
        private void RefreshHistoryListView()
        {
            historyListView.Items.Clear();

            foreach (var entry in swapHistory)
            {
                var item = new ListViewItem(entry.StepNumber.ToString());
                string desc = entry.IsBatchEntry ? "[Auto] " + entry.Description : entry.Description;
                item.SubItems.Add(desc);
                item.SubItems.Add(FormatEffPercent(entry.NetEfficiencyImprovement));
                item.SubItems.Add(FormatHRDelta(entry.HomerunDeltaFt));
                item.SubItems.Add(FormatEffPercent(entry.CumulativeEfficiencyGain));
                item.SubItems.Add(FormatHRDelta(entry.CumulativeHomerunDeltaFt));
                item.Tag = entry;
                historyListView.Items.Add(item);
            }

            // Update cumulative label
            if (swapHistory.Count > 0)
            {
                var last = swapHistory[swapHistory.Count - 1];
                cumulativeLabel.Text = $"Total: {FormatEffPercent(last.CumulativeEfficiencyGain)} efficiency, {FormatHRDelta(last.CumulativeHomerunDeltaFt)} homerun";
            }
            else
            {
                cumulativeLabel.Text = "No swaps applied";
            }

            // Enable/disable buttons
            undoLastButton.Enabled = swapHistory.Count > 0;
            revertToSelectedButton.Enabled = false;

            // Scroll to bottom
            if (historyListView.Items.Count > 0)
            {
                historyListView.Items[historyListView.Items.Count - 1].EnsureVisible();
            }
        }

        private static string FormatEffPercent(double val)
        {
            if (val == 0) return "0%";
            return (val * 100).ToString("+0.0;-0.0") + "%";
        }

        private static string FormatHRDelta(double val)
        {
            if (val == 0) return "same";
            return val.ToString("+0;-0") + " ft";
        }

        /// <summary>
        /// Core undo/revert logic. Reverts the last N swaps by finding strings
        /// by handle and re-issuing the swap (self-canceling).
        /// </summary>
        private void RevertSwaps(int count)
        {
            if (count <= 0 || count > swapHistory.Count)
                return;

            var docMgr = Application.DocumentManager;
            mDoc = docMgr.MdiActiveDocument;
            if (mDoc == null) return;

            mEd = mDoc.Editor;
            mDb = mDoc.Database;

            bool succeeded = true;

            using (mDoc.LockDocument())
            {
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    var swapper = new BranchCmd(debug: false);

                    // Revert in reverse order (LIFO)
                    for (int i = 0; i < count; i++)
                    {
                        // Entries are taken from the end of the history backwards (LIFO). Each
                        // pair is swapped again by handle, which puts the strings back. Undoing
                        // step N before step N-1 matters when the two swaps share a string.
                        var entry = swapHistory[swapHistory.Count - 1 - i];

                        // Find cable data by handle
                        CableData cableDataA = FindCableDataByHandle(tr, entry.HandleA);
                        CableData cableDataB = FindCableDataByHandle(tr, entry.HandleB);

                        // If either string of any step cannot be found, the loop stops. The whole
                        // transaction is then aborted, so no partial revert reaches the drawing
                        // and the history is left unchanged.
                        if (cableDataA == null || cableDataB == null || !swapper.SwapStrings(tr, cableDataA, cableDataB))
                        {
                            MessageBox.Show(
                                $"Could not find string objects for step #{entry.StepNumber}.\n" +
                                "The drawing may have been modified outside the Inverter Manager.",
                                "Revert Failed",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                            succeeded = false;
                            break;
                        }
                    }

                    if (succeeded)
                    {
                        tr.Commit();
                    }
                    else
                    {
                        tr.Abort();
                    }
                }

                // Refresh cable data after revert
                if (succeeded)
                {
                    using (Transaction refreshTr = mDb.TransactionManager.StartTransaction())
                    {
                        foreach (var inverter in App.gInverterList)
                        {
                            inverter.FindConnectedCables(mDb, refreshTr);
                        }
                        refreshTr.Commit();
                    }
                }
            }

            if (succeeded)
            {
                // Remove the reverted entries from history
                swapHistory.RemoveRange(swapHistory.Count - count, count);

                // Recalculate cumulative metrics
                RecalculateCumulatives();

                // Persist swap history to drawing for cross-session restore
                PersistHistory();

                // Renumber all strings for consistency after revert
                RenumberAllStrings();

                // Recompute analysis and refresh display
                RefreshAfterSwap();

                // Refresh history list
                RefreshHistoryListView();
            }
        }

        /// <summary>
        /// Recalculate cumulative efficiency and home run metrics after revert.
        /// </summary>
        private void RecalculateCumulatives()
        {
            double cumEff = 0;
            double cumHr = 0;

            for (int i = 0; i < swapHistory.Count; i++)
            {
                cumEff += swapHistory[i].NetEfficiencyImprovement;
                cumHr += swapHistory[i].HomerunDeltaFt;
                swapHistory[i].CumulativeEfficiencyGain = cumEff;
                swapHistory[i].CumulativeHomerunDeltaFt = cumHr;
            }
        }

        /// <summary>
        /// Load persisted swap history from drawing properties database.
        /// Called during construction — if no history exists, the list stays empty.
        /// </summary>
        private void LoadPersistedHistory()
        {
            try
            {
                var loaded = SwapHistoryStorage.Load(mDb);
                // Item1 replaces the in-memory history and Item2 is the next batch id to hand out.
                // Any load failure leaves the empty list and batch id 1 in place.
                swapHistory = loaded.Item1;
                nextBatchId = loaded.Item2;
                RefreshHistoryListView();
            }
            catch { }
        }

        /// <summary>
        /// Persist current swap history to drawing properties database.
        /// </summary>
        private void PersistHistory()
        {
            try
            {
                // Saving to the drawing requires the document lock. Errors are swallowed, so a
                // failed save leaves the in-memory history as the only copy.
                using (mDoc.LockDocument())
                {
                    SwapHistoryStorage.Save(mDb, swapHistory, nextBatchId);
                }
            }
            catch { }
        }

        /// <summary>
        /// Find CableData for a string by searching loaded inverter data.
        /// </summary>
        private CableData FindCableDataByHandle(Transaction tr, string handle)
        {
            // First, search through loaded MPPT strings (most efficient)
            foreach (var summary in allSummaries)
            {
                foreach (var mppt in summary.Mppts)
                {
                    foreach (var str in mppt.Strings)
                    {
                        if (string.Equals(str.mHandle, handle, StringComparison.OrdinalIgnoreCase))
                        {
                            return str.mCableData;
                        }
                    }
                }
            }

            // Fallback: query database directly for the polyline
            try
            {
                var objectId = HandleResolver.GetObjectIdFromHandle(mDb, handle);
                if (!objectId.IsValid) return null;

                var poly = tr.GetObject(objectId, OpenMode.ForRead) as Polyline;
                if (poly == null) return null;

                // A polyline without valid application XData is treated as not a string, and null
                // is returned.
                var xcd = new CableXData(poly.GetXDataForApplication("LEAF"));
                if (!xcd.mValid) return null;

                return new CableData(
                    which: xcd.mWhich,
                    circuit: xcd.mCircuit,
                    polylineHandle: handle,
                    fromHandle: xcd.mFromHandle,
                    toHandle: xcd.mToHandle,
                    circuitTextHandle: xcd.mCircuitTextHandle,
                    numPanels: xcd.mNumPanels
                );
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Compute hypothetical MPPT efficiencies for a manual swap.
        /// Uses basic MPPT-level metrics (panel counts) without geometry.
        /// </summary>
        private SwapSuggestion ComputeManualSwapMetrics(Cable cableA, Cable cableB)
        {
            if (selectedSummary == null) return null;

            // Find MPPTs for both strings
            MpptInfo mpptA = null;
            MpptInfo mpptB = null;
            foreach (var mppt in selectedSummary.Mppts)
            {
                // Both strings must be in the currently selected inverter's MPPTs. If the target
                // was picked on another inverter, this returns null and the swap is applied
                // without metrics.
                if (mppt.Strings.Contains(cableA)) mpptA = mppt;
                if (mppt.Strings.Contains(cableB)) mpptB = mppt;
            }

            if (mpptA == null || mpptB == null) return null;

            // Parse panel counts
            int panelsA, panelsB;
            if (!int.TryParse(cableA.mCableData.mNumPanels, out panelsA)) return null;
            if (!int.TryParse(cableB.mCableData.mNumPanels, out panelsB)) return null;

            // Compute hypothetical MPPT panel counts
            var countsA = new List<int>(mpptA.PanelCounts);
            var countsB = new List<int>(mpptB.PanelCounts);

            // The first string in each MPPT with the same panel count is replaced. Strings of
            // equal length are interchangeable for efficiency, so which one is picked does not
            // change the result. If the count is not listed, no metrics are produced and the swap
            // is recorded with zero impact.
            int idxA = countsA.IndexOf(panelsA);
            int idxB = countsB.IndexOf(panelsB);

            if (idxA < 0 || idxB < 0) return null;

            countsA[idxA] = panelsB;
            countsB[idxB] = panelsA;

            double effA = MpptBalanceAnalyzer.ComputeEfficiency(countsA);
            double effB = MpptBalanceAnalyzer.ComputeEfficiency(countsB);

            return new SwapSuggestion
            {
                StringA = cableA,
                StringB = cableB,
                PanelsA = panelsA,
                PanelsB = panelsB,
                MpptA = mpptA.MpptLetter,
                MpptB = mpptB.MpptLetter,
                InverterA = selectedSummary.Inverter.mNumber,
                InverterB = selectedSummary.Inverter.mNumber,
                EfficiencyBeforeA = mpptA.Efficiency,
                EfficiencyAfterA = effA,
                EfficiencyBeforeB = mpptB.Efficiency,
                EfficiencyAfterB = effB,
                HomerunDeltaFt = 0, // Manual swaps: no geometry available
                IsCrossInverter = false,
                Description = $"Manual: {cableA.mCableData.mCircuit} ({panelsA}p) ↔ {cableB.mCableData.mCircuit} ({panelsB}p)",
                ImpactDescription = "Manual swap"
            };
        }

        /// <summary>
        /// Auto-Balance All button - applies all non-conflicting intra-inverter swaps in priority order.
        /// </summary>
        private void autoBalanceButton_Click(object sender, EventArgs e)
        {
            // Find all suggested swaps across all intra-inverter summaries
            var allSwaps = MpptBalanceAnalyzer.FindAutoBalanceSwaps(allSummaries);

            if (allSwaps.Count == 0)
            {
                MessageBox.Show("No auto-balance swaps available. All intra-inverter MPPTs are already balanced.",
                    "Auto-Balance",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            int totalWasted = allSummaries.Sum(s => s.TotalWastedPanels);

            var confirm = MessageBox.Show(
                $"Apply {allSwaps.Count} swap(s) across {allSwaps.Select(s => s.InverterA).Distinct().Count()} inverter(s)?\n\n" +
                $"Current wasted panels: {totalWasted}\n" +
                "This will apply all non-conflicting intra-inverter swaps.",
                "Auto-Balance All",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (confirm != DialogResult.Yes)
                return;

            var docMgr = Application.DocumentManager;
            mDoc = docMgr.MdiActiveDocument;
            if (mDoc == null)
            {
                MessageBox.Show("No active drawing - open a DWG first.", "Branch", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            mEd = mDoc.Editor;
            mDb = mDoc.Database;

            // Assign a batch ID for this auto-balance operation
            int batchId = nextBatchId++;
            int appliedCount = 0;

            using (mDoc.LockDocument())
            {
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    var swapper = new BranchCmd(debug: false);
                    // All batch swaps go into one transaction. The suggestions were computed
                    // against the state before the batch, so the analyzer is expected to return
                    // non-conflicting pairs. Each swap is recorded as it is applied, so history
                    // order matches apply order.
                    foreach (var swap in allSwaps)
                    {
                        if (swapper.SwapStrings(tr, swap.StringA.mCableData, swap.StringB.mCableData))
                        {
                            RecordSwapHistory(swap.StringA, swap.StringB, swap, batchId);
                            appliedCount++;
                        }
                    }
                    tr.Commit();
                }

                // Refresh cable data
                using (Transaction refreshTr = mDb.TransactionManager.StartTransaction())
                {
                    foreach (var inverter in App.gInverterList)
                    {
                        inverter.FindConnectedCables(mDb, refreshTr);
                    }
                    refreshTr.Commit();
                }
            }

            // Persist swap history to drawing for cross-session restore
            PersistHistory();

            // Renumber strings after batch swap
            RenumberAllStrings();

            // Refresh everything
            RefreshAfterSwap();
            RefreshHistoryListView();

            // allSummaries has been rebuilt by RefreshAfterSwap by this point, so this total
            // reflects the drawing after the swaps.
            int newWasted = allSummaries.Sum(s => s.TotalWastedPanels);
            MessageBox.Show($"Applied {appliedCount} swap(s).\nWasted panels: {totalWasted} → {newWasted}", "Auto-Balance Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Manual swap button - executes when both strings are selected.
        /// </summary>
        private void manualSwapButton_Click(object sender, EventArgs e)
        {
            if (manualSwapSource == null || manualSwapTarget == null) return;

            var suggestion = ComputeManualSwapMetrics(manualSwapSource, manualSwapTarget);
            ExecuteSwap(manualSwapSource, manualSwapTarget, suggestion);
        }

        /// <summary>
        /// Double-click a suggestion to apply the swap.
        /// </summary>
        private void suggestionsListView_DoubleClick(object sender, EventArgs e)
        {
            if (suggestionsListView.SelectedItems.Count == 0) return;

            var item = suggestionsListView.SelectedItems[0];
            var swap = item.Tag as SwapSuggestion;

            // Validate swap state before proceeding
            if (swap == null)
                return;

            if (swap.StringA == null || swap.StringB == null ||
                swap.StringA.mCableData == null || swap.StringB.mCableData == null)
            {
                MessageBox.Show("Swap data is stale. Please close and reopen the Inverter Balance window.",
                    "Swap Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var confirm = MessageBox.Show(
                $"Apply swap?\n\n{swap.Description}\n{swap.ImpactDescription}",
                "Apply Swap",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (confirm == DialogResult.Yes)
            {
                try
                {
                    ExecuteSwap(swap.StringA, swap.StringB, swap);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        "Swap failed: " + ex.Message,
                        "Swap Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    Test1.Telemetry.Telemetry.TrackException(ex, "InverterBalancingForm.suggestionsListView_DoubleClick");
                }
            }
        }

        /// <summary>
        /// Undo Last button - revert the most recent swap or batch.
        /// </summary>
        private void undoLastButton_Click(object sender, EventArgs e)
        {
            if (swapHistory.Count == 0) return;

            var last = swapHistory[swapHistory.Count - 1];

            // If last entry is part of a batch, revert the whole batch
            int revertCount = 1;
            // Auto-balance entries share one BatchId, so Undo Last removes the whole batch. The
            // count is taken over the entire history. This relies on a batch's entries being the
            // last ones appended, which holds because batch ids come from nextBatchId++.
            if (last.IsBatchEntry && last.BatchId > 0)
            {
                int batchSwapCount = swapHistory.Count(h => h.BatchId == last.BatchId);
                revertCount = batchSwapCount;
            }

            var confirm = MessageBox.Show(
                revertCount == 1
                    ? $"Undo swap #{last.StepNumber}?\n\n{last.Description}"
                    : $"Undo {revertCount} auto-balance swap(s) (batch #{last.BatchId})?",
                "Undo",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (confirm != DialogResult.Yes)
                return;

            RevertSwaps(revertCount);
        }

        /// <summary>
        /// Revert to Here button - revert all swaps back to the selected history step.
        /// </summary>
        private void revertToSelectedButton_Click(object sender, EventArgs e)
        {
            if (historyListView.SelectedItems.Count == 0) return;

            var selectedEntry = historyListView.SelectedItems[0].Tag as SwapHistoryEntry;
            if (selectedEntry == null) return;

            int targetStep = selectedEntry.StepNumber;
            // Step numbers are 1-based and run without gaps. So reverting to step N removes
            // everything after index N-1. For example, with 7 entries and step 4 selected, 3 swaps
            // are reverted (steps 5, 6 and 7).
            int revertCount = swapHistory.Count - targetStep;

            if (revertCount <= 0)
                return;

            var confirm = MessageBox.Show(
                $"Revert {revertCount} swap(s) back to step #{targetStep}?\n\n" +
                $"Steps to undo: {string.Join(", ", swapHistory.Skip(targetStep).Select(h => "#" + h.StepNumber))}",
                "Revert Swaps",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (confirm != DialogResult.Yes)
                return;

            RevertSwaps(revertCount);
        }

        /// <summary>
        /// Update button states when a history row is selected.
        /// </summary>
        private void historyListView_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (historyListView.SelectedItems.Count == 0)
            {
                revertToSelectedButton.Enabled = false;
                return;
            }

            var selectedEntry = historyListView.SelectedItems[0].Tag as SwapHistoryEntry;
            // Can't revert to current state or beyond
            revertToSelectedButton.Enabled = selectedEntry != null &&
                selectedEntry.StepNumber < swapHistory.Count;
        }

        private void mCloseButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Zooms to the cable with the given handle.
        /// </summary>
        /// <param name="handleString">The handle of the cable to zoom to.</param>
        private void ZoomToString(string handleString)
        {
            if (string.IsNullOrEmpty(handleString))
                return;

            // Only the last handle is remembered. It is static, so it is shared across form
            // instances.
            LastSelectedHandle = handleString;

            // Set up timer to zoom after form hides
            SetupZoomActions(handleString);

            // Hide the form but don't close it (keeps settings in memory)
            Hide();
        }

        /// <summary>
        /// Sets up timer-based actions to zoom to cable after form hides.
        /// </summary>
        /// <param name="handleToZoom">The handle of the cable to zoom to.</param>
        private void SetupZoomActions(string handleToZoom)
        {
            if (string.IsNullOrEmpty(handleToZoom))
                return;

            // Create a timer to handle zooming after the form hides
            var timer = new System.Windows.Forms.Timer();
            // The zoom waits 200 ms so the form has finished hiding before the editor receives the
            // command.
            timer.Interval = 200;
            timer.Tick += (s, args) =>
            {
                // Each timer stops and disposes itself on its first tick, so it fires only once.
                timer.Stop();
                timer.Dispose();

                // Log the handle we're going to zoom to
                try
                {
                    Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nProcessing handle: " + handleToZoom);
                }
                catch { }

                // Also trigger the event for other listeners
                HandleSelected?.Invoke(null, handleToZoom);

                // Try to zoom to the handle directly
                ZoomToHandle(handleToZoom);

                // After the control is zoomed, re-show the dialog after a delay
                var zoomWaitTimer = new System.Windows.Forms.Timer();
                // The form is shown again after 500 ms without confirming that the queued ZOOM has
                // finished.
                zoomWaitTimer.Interval = 500; // Wait for zoom to complete (500ms)
                zoomWaitTimer.Tick += (sz, argz) =>
                {
                    zoomWaitTimer.Stop();
                    zoomWaitTimer.Dispose();

                    // Show the dialog again
                    this.Show();
                };
                zoomWaitTimer.Start();
            };
            timer.Start();
        }
        /// <summary>
        /// Zooms to a specific object by its handle
        /// </summary>
        /// <param name="handleString">The handle string of the object to zoom to</param>
        private static void ZoomToHandle(string handleString)
        {
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                Database db = doc.Database;

                using (DocumentLock docLock = doc.LockDocument())
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        // Get the ObjectId from the handle
                        ObjectId objId = HandleResolver.GetObjectIdFromHandle(db, handleString);

                        if (!objId.IsNull && objId.IsValid)
                        {
                            // Get the entity
                            Entity ent = tr.GetObject(objId, OpenMode.ForRead) as Entity;
                            if (ent != null)
                            {
                                // Get the extents of the entity
                                Extents3d extents = ent.GeometricExtents;

                                // Add a margin of 10% of the larger dimension around the entity
                                double margin = Math.Max(extents.MaxPoint.X - extents.MinPoint.X, extents.MaxPoint.Y - extents.MinPoint.Y) * 0.1;
                                Point3d minPt = new Point3d(extents.MinPoint.X - margin, extents.MinPoint.Y - margin, extents.MinPoint.Z);
                                Point3d maxPt = new Point3d(extents.MaxPoint.X + margin, extents.MaxPoint.Y + margin, extents.MaxPoint.Z);

                                // Zoom to the window around the entity
                                doc.SendStringToExecute(FormattableString.Invariant($"_.ZOOM _W {minPt.X},{minPt.Y} {maxPt.X},{maxPt.Y} "), true, false, false);

                                // Also select the entity
                                doc.Editor.SetImpliedSelection(new ObjectId[] { objId });

                                doc.Editor.WriteMessage("\nZoomed to object with handle: " + handleString);
                            }
                        }

                        tr.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nError zooming to object: " + ex.Message);
                }
                catch { }
            }
        }

        private void inverterListView_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            e.DrawDefault = true;
        }

        private void inverterListView_DrawItem(object sender, DrawListViewItemEventArgs e)
        {
            e.DrawDefault = false;
        }

        /// <summary>
        /// Owner-draw inverter rows: keep the row color and tint the status glyph.
        /// </summary>
        private void inverterListView_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            Color backColor = e.Item.BackColor;
            if (e.Item.Selected)
            {
                backColor = SystemColors.Highlight;
            }

            using (var brush = new SolidBrush(backColor))
            {
                e.Graphics.FillRectangle(brush, e.Bounds);
            }

            // The selected row uses highlight colors. Otherwise the status glyph column is green
            // for no waste and red for any waste.
            Color textColor = e.Item.Selected ? SystemColors.HighlightText : e.Item.ForeColor;
            if (e.ColumnIndex == 0 && !e.Item.Selected)
            {
                var summary = e.Item.Tag as InverterBalanceSummary;
                if (summary != null)
                {
                    textColor = summary.TotalWastedPanels == 0 ? GoodTextColor : BadTextColor;
                }
            }

            TextRenderer.DrawText(e.Graphics, e.SubItem.Text, e.SubItem.Font ?? inverterListView.Font, e.Bounds, textColor, TextFormatFlags.VerticalCenter);
        }

        private void suggestionsListView_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            e.DrawDefault = true;
        }

        private void suggestionsListView_DrawItem(object sender, DrawListViewItemEventArgs e)
        {
            e.DrawDefault = false;
        }

        /// <summary>
        /// Owner-draw suggestion rows: color the balance and homerun impact by direction.
        /// </summary>
        private void suggestionsListView_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            var swap = e.Item.Tag as SwapSuggestion;

            using (var brush = new SolidBrush(e.Item.Selected ? SystemColors.Highlight : e.Item.BackColor))
            {
                e.Graphics.FillRectangle(brush, e.Bounds);
            }

            Color textColor = e.Item.Selected ? SystemColors.HighlightText : e.Item.ForeColor;
            if (swap != null && !e.Item.Selected)
            {
                if (e.ColumnIndex == 1)
                {
                    // Impact text holds both MPPTs separated by "%, " - color each part by its own change
                    string text = e.SubItem.Text;
                    // The balance-impact text is split at the first "%, " so each MPPT's part gets
                    // its own color. The "%" stays with part A (splitIndex + 1) and part B starts
                    // three characters later, after the ", ". If the text has no "%, ", the whole
                    // cell falls through to a single color based on NetImprovement.
                    int splitIndex = text.IndexOf("%, ");
                    if (splitIndex >= 0)
                    {
                        string partA = text.Substring(0, splitIndex + 1);
                        string separator = ", ";
                        string partB = text.Substring(splitIndex + 3);

                        // Each half is colored by that MPPT's own efficiency change, not the net
                        // change. So a swap that helps A but hurts B shows green then red.
                        double deltaA = swap.EfficiencyAfterA - swap.EfficiencyBeforeA;
                        double deltaB = swap.EfficiencyAfterB - swap.EfficiencyBeforeB;
                        Color colorA = deltaA > 0 ? GoodTextColor : deltaA < 0 ? BadTextColor : e.Item.ForeColor;
                        Color colorB = deltaB > 0 ? GoodTextColor : deltaB < 0 ? BadTextColor : e.Item.ForeColor;

                        var font = e.SubItem.Font ?? suggestionsListView.Font;
                        var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
                        var sizeA = TextRenderer.MeasureText(e.Graphics, partA, font, e.Bounds.Size, flags);
                        var sizeSeparator = TextRenderer.MeasureText(e.Graphics, separator, font, e.Bounds.Size, flags);

                        // Each part is measured with NoPadding and laid out left to right from a
                        // 2-pixel inset, so the three pieces join without gaps. Part B takes
                        // whatever width is left in the cell.
                        var rectA = new System.Drawing.Rectangle(e.Bounds.X + 2, e.Bounds.Y, sizeA.Width, e.Bounds.Height);
                        TextRenderer.DrawText(e.Graphics, partA, font, rectA, colorA, flags);

                        var rectSeparator = new System.Drawing.Rectangle(rectA.Right, e.Bounds.Y, sizeSeparator.Width, e.Bounds.Height);
                        TextRenderer.DrawText(e.Graphics, separator, font, rectSeparator, e.Item.ForeColor, flags);

                        var rectB = new System.Drawing.Rectangle(rectSeparator.Right, e.Bounds.Y, e.Bounds.Right - rectSeparator.Right, e.Bounds.Height);
                        TextRenderer.DrawText(e.Graphics, partB, font, rectB, colorB, flags);
                        return;
                    }

                    textColor = swap.NetImprovement > 0 ? GoodTextColor : swap.NetImprovement < 0 ? BadTextColor : e.Item.ForeColor;
                }
                else if (e.ColumnIndex == 2)
                {
                    textColor = swap.HomerunDeltaFt < 0 ? GoodTextColor : swap.HomerunDeltaFt > 0 ? BadTextColor : Color.Gray;
                }
            }

            TextRenderer.DrawText(e.Graphics, e.SubItem.Text, e.SubItem.Font ?? suggestionsListView.Font, e.Bounds, textColor, TextFormatFlags.VerticalCenter);
        }

        private void historyListView_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            e.DrawDefault = true;
        }

        private void historyListView_DrawItem(object sender, DrawListViewItemEventArgs e)
        {
            e.DrawDefault = false;
        }

        /// <summary>
        /// Owner-draw history rows: color efficiency and homerun columns by direction.
        /// </summary>
        private void historyListView_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            var entry = e.Item.Tag as SwapHistoryEntry;

            // History rows always fill with the window color. Direction is shown only through the
            // text colors below.
            using (var brush = new SolidBrush(e.Item.Selected ? SystemColors.Highlight : SystemColors.Window))
            {
                e.Graphics.FillRectangle(brush, e.Bounds);
            }

            Color textColor = e.Item.Selected ? SystemColors.HighlightText : e.Item.ForeColor;
            if (entry != null && !e.Item.Selected)
            {
                if (e.ColumnIndex == 2)
                {
                    textColor = entry.NetEfficiencyImprovement > 0 ? GoodTextColor : entry.NetEfficiencyImprovement < 0 ? BadTextColor : e.Item.ForeColor;
                }
                else if (e.ColumnIndex == 3)
                {
                    textColor = entry.HomerunDeltaFt < 0 ? GoodTextColor : entry.HomerunDeltaFt > 0 ? BadTextColor : Color.Gray;
                }
                else if (e.ColumnIndex == 4)
                {
                    textColor = entry.CumulativeEfficiencyGain > 0 ? GoodTextColor : entry.CumulativeEfficiencyGain < 0 ? BadTextColor : e.Item.ForeColor;
                }
                else if (e.ColumnIndex == 5)
                {
                    textColor = entry.CumulativeHomerunDeltaFt < 0 ? GoodTextColor : entry.CumulativeHomerunDeltaFt > 0 ? BadTextColor : Color.Gray;
                }
            }

            TextRenderer.DrawText(e.Graphics, e.SubItem.Text, e.SubItem.Font ?? historyListView.Font, e.Bounds, textColor, TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Extract the leading string number from a circuit label for sort ordering.
        /// E.g. "+1/5A" -> 1, "-2/1B" -> 2. Returns int.MaxValue when unparseable.
        /// </summary>
        private static int ExtractStringNumber(string circuit)
        {
            if (string.IsNullOrEmpty(circuit))
                return int.MaxValue;

            // Leading signs are dropped. Labels with no number before the "/" sort last as
            // int.MaxValue. For example, "+1/5A" gives 1, "/5A" gives MaxValue, and "x" gives
            // MaxValue.
            string trimmed = circuit.TrimStart('+', '-');
            int slash = trimmed.IndexOf('/');
            if (slash <= 0)
                return int.MaxValue;

            int n;
            return int.TryParse(trimmed.Substring(0, slash), out n) ? n : int.MaxValue;
        }

        /// <summary>
        /// Renumber all strings after a swap for consistency.
        /// Sorts strings by: inverter number → MPPT letter → number parsed from the circuit label.
        /// Then assigns sequential numbers within each inverter (1, 2, 3, 4, ...).
        /// </summary>
        private void RenumberAllStrings()
        {
            if (App.gInverterList == null || App.gInverterList.Count == 0)
                return;

            // Get system configuration
            int numMppt = Properties.Settings.Default.NumMppt;
            int stringsPerMppt = Properties.Settings.Default.StringsPerMppt;
            // If the settings hold non-positive values, 2 MPPTs with 3 strings each are used so
            // CircuitNumber always gets positive sizes.
            if (numMppt <= 0) numMppt = 2;
            if (stringsPerMppt <= 0) stringsPerMppt = 3;

            // Build list of all strings grouped by inverter and MPPT
            var stringsByInverterAndMppt = new List<Tuple<int, char, Cable>>();

            foreach (var inverter in App.gInverterList.OrderBy(i => i.mNumber))
            {
                if (inverter.mStrings == null) continue;

                // Group strings by MPPT within this inverter
                var mpptGroups = new Dictionary<char, List<Cable>>();
                foreach (var str in inverter.mStrings)
                {
                    if (str.mCableData == null) continue;

                    string circuit = str.mCableData.mCircuit;
                    // Strings with no label or "-" are left out, keep their label, and do not use
                    // a number.
                    if (string.IsNullOrEmpty(circuit) || circuit == "-")
                        continue;

                    char mpptLetter = MpptBalanceAnalyzer.GetMpptLetter(circuit);
                    // A label with no MPPT letter is grouped under 'a'.
                    if (mpptLetter == '\0')
                        mpptLetter = 'a';

                    if (!mpptGroups.ContainsKey(mpptLetter))
                        mpptGroups[mpptLetter] = new List<Cable>();

                    mpptGroups[mpptLetter].Add(str);
                }

                // For each MPPT, sort strings by the number parsed from the circuit label
                // so renumbering keeps the existing order.
                foreach (var mpptKvp in mpptGroups.OrderBy(k => k.Key))
                {
                    char mpptLetter = mpptKvp.Key;
                    var strings = mpptKvp.Value;

                    var sorted = strings.OrderBy(s => ExtractStringNumber(s.mCableData.mCircuit)).ToList();
                    foreach (var str in sorted)
                    {
                        stringsByInverterAndMppt.Add(Tuple.Create(inverter.mNumber, mpptLetter, str));
                    }
                }
            }

            if (stringsByInverterAndMppt.Count == 0)
                return;

            // Now assign new numbers sequentially for each inverter
            // Track global string counter across all inverters (continuous numbering)
            var newCircuits = new List<Tuple<Cable, int, string, CircuitNumber>>();
            var labelMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // globalStringNumber runs across all inverters in inverter-number order and is never
            // reset. currentStringNumInMppt restarts at 1 for each inverter. For example, inverter
            // 1 with 6 strings uses global numbers 1 to 6, and inverter 2 starts at 7.
            int globalStringNumber = 1;

            int currentInverterNum = int.MinValue;
            int currentStringNumInMppt = 0;

            foreach (var entry in stringsByInverterAndMppt)
            {
                int inverterNum = entry.Item1;
                Cable str = entry.Item3;
                string oldCircuit = str.mCableData.mCircuit;

                // Reset string counter when moving to the next inverter
                if (inverterNum != currentInverterNum)
                {
                    currentInverterNum = inverterNum;
                    currentStringNumInMppt = 0;
                }

                currentStringNumInMppt++;

                // Create circuit number (inverterNum, stringNum, numMppt, stringsPerMppt, globalStringNumber)
                var circuitNum = new CircuitNumber(inverterNum, currentStringNumInMppt, numMppt, stringsPerMppt, globalStringNumber);
                string newCircuit = circuitNum.mTagText;

                // Only update if the circuit actually changed
                if (!string.Equals(oldCircuit, newCircuit, StringComparison.OrdinalIgnoreCase))
                {
                    newCircuits.Add(Tuple.Create(str, inverterNum, oldCircuit, circuitNum));

                    // Store mapping from old circuit label to new circuit label for homerun entity lookup.
                    if (!labelMap.ContainsKey(oldCircuit))
                    {
                        labelMap[oldCircuit] = newCircuit;
                    }
                }

                globalStringNumber++;
            }

            // Nothing is written when every label already matches. No lock or transaction is
            // opened in that case.
            if (newCircuits.Count == 0)
                return;

            // Get document and update the entities
            var docMgr = Application.DocumentManager;
            mDoc = docMgr.MdiActiveDocument;
            if (mDoc == null)
                return;

            mDb = mDoc.Database;

            try
            {
                using (mDoc.LockDocument())
                {
                    using (var tr = mDb.TransactionManager.StartTransaction())
                    {
                        // Update each cable's polyline (XData) and circuit number text (MText)
                        foreach (var item in newCircuits)
                        {
                            var str = item.Item1;
                            int inverterNum = item.Item2;
                            var circuitNum = item.Item4;
                            string newCircuit = circuitNum.mTagText;

                            // Update polyline XData with new circuit number
                            var polyObjId = str.mPolylineObjectId;
                            if (polyObjId != ObjectId.Null)
                            {
                                var poly = tr.GetObject(polyObjId, OpenMode.ForWrite) as Polyline;
                                if (poly != null)
                                {
                                    var cableXData = new CableXData(poly.GetXDataForApplication("LEAF"));
                                    if (cableXData.mValid)
                                    {
                                        cableXData.mCircuit = newCircuit;
                                        // XData is rebuilt from the parsed copy with only the
                                        // circuit changed. An invalid XData block is left
                                        // untouched.
                                        poly.XData = cableXData.BuildResultBufferPanels();
                                    }
                                }
                            }

                            // Update circuit number MText entity
                            string circuitTextHandle = str.mCableData.mCircuitTextHandle;
                            if (!string.IsNullOrEmpty(circuitTextHandle))
                            {
                                var textObjId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, circuitTextHandle);
                                if (textObjId != ObjectId.Null)
                                {
                                    var mtext = tr.GetObject(textObjId, OpenMode.ForWrite) as MText;
                                    if (mtext != null)
                                    {
                                        // Format the MText contents properly with header/trailer
                                        mtext.Contents = "{\\fArial|b0|i0|c0|p34;\\T0.85;" + newCircuit + "}";

                                        // Update TagXData to reflect the new string number and MPPT
                                        var existingXdata = mtext.GetXDataForApplication("LEAF");
                                        var tagXData = new TagXData(existingXdata);

                                        // Total strings is the configured per-inverter capacity,
                                        // not the number of strings actually found.
                                        int totalStrings = numMppt * stringsPerMppt;

                                        // Create new TagXData with updated values
                                        var newTagXData = new TagXData(
                                            numMppt,
                                            stringsPerMppt,
                                            circuitNum.mStringNumber,
                                            inverterNum,
                                            circuitNum.mpptLetter.ToString(),
                                            totalStrings,
                                            tagXData.mValid ? tagXData.mTerminalNumber : 0,
                                            tagXData.mValid ? tagXData.mColorCtr : 0
                                        );

                                        if (newTagXData.mValid)
                                        {
                                            mtext.XData = newTagXData.BuildResultBuffer();
                                        }
                                    }
                                }
                            }

                            // Update cable data
                            str.mCableData.mCircuit = newCircuit;
                        }

                        // Cross-reference: update homerun entities to match the new string circuit numbers.
                        foreach (var inv in App.gInverterList)
                        {
                            if (inv.mHomeRuns == null) continue;

                            foreach (var homerun in inv.mHomeRuns)
                            {
                                if (homerun.mCableData == null) continue;

                                string circuit = homerun.mCableData.mCircuit;
                                string newCircuit;
                                if (!string.IsNullOrEmpty(circuit) && labelMap.TryGetValue(circuit, out newCircuit))
                                {
                                    // Update homerun polyline XData
                                    var polyObjId = homerun.mPolylineObjectId;
                                    if (polyObjId != ObjectId.Null)
                                    {
                                        var poly = tr.GetObject(polyObjId, OpenMode.ForWrite) as Polyline;
                                        if (poly != null)
                                        {
                                            var cableXData = new CableXData(poly.GetXDataForApplication("LEAF"));
                                            if (cableXData.mValid)
                                            {
                                                cableXData.mCircuit = newCircuit;
                                                poly.XData = cableXData.BuildResultBufferPanels();
                                            }
                                        }
                                    }

                                    // Update homerun cable data
                                    homerun.mCableData.mCircuit = newCircuit;
                                }
                            }
                        }

                        tr.Commit();
                    }
                }
            }
            catch (Exception)
            {
                // If renumbering fails, don't crash the swap operation;
                // string numbering is secondary to swapping.
            }
        }

        /// <summary>
        /// Set the distance map for cross-inverter HR impact analysis.
        /// </summary>
        public void SetDistanceMap(Dictionary<string, double> map)
        {
            distanceMap = map;
        }

        /// <summary>
        /// Compute straight-line distance from each string's start point to each other inverter.
        /// Enables cross-inverter HR impact analysis.
        /// </summary>
        public void ComputeDistanceMap()
        {
            distanceMap = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            try
            {
                var docMgr = Application.DocumentManager;
                var doc = docMgr.MdiActiveDocument;
                var db = doc.Database;

                using (doc.LockDocument())
                {
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        foreach (var summary in allSummaries)
                        {
                            foreach (var mppt in summary.Mppts)
                            {
                                foreach (var str in mppt.Strings)
                                {
                                    if (str.mCableData == null || string.IsNullOrEmpty(str.mHandle))
                                        continue;

                                    // Compute string start (where homerun attaches) in world coordinates
                                    Point3d stringStart;
                                    try
                                    {
                                        var objId = HandleResolver.GetObjectIdFromHandle(db, str.mHandle);
                                        if (!objId.IsValid) continue;

                                        var curve = tr.GetObject(objId, OpenMode.ForRead) as Curve;
                                        if (curve == null) continue;

                                        // A string's start point is treated as the point where its
                                        // homerun attaches. Distance is a straight line to each
                                        // other inverter's insertion point, in 2D (Z is 0).
                                        stringStart = curve.StartPoint;
                                    }
                                    catch { continue; }

                                    // Compute distance to each inverter
                                    foreach (var otherSummary in allSummaries)
                                    {
                                        // Distances to the string's own inverter are not stored.
                                        // Only cross-inverter keys exist in the map.
                                        if (otherSummary.Inverter.mNumber == summary.Inverter.mNumber)
                                            continue;

                                        var invPos = otherSummary.Inverter.mInsertPt;
                                        var invPt3d = new Point3d(invPos.X, invPos.Y, 0);
                                        double dist = stringStart.DistanceTo(invPt3d);

                                        string key = MpptBalanceAnalyzer.DistanceKey(str.mHandle, otherSummary.Inverter.mNumber);
                                        distanceMap[key] = dist;
                                    }
                                }
                            }
                        }

                        tr.Commit();
                    }
                }
            }
            catch
            {
                // Distance computation failed - leave map as built so far
            }

            // Refresh suggestions if an inverter is currently selected
            if (selectedSummary != null)
            {
                BuildSwapSuggestions(selectedSummary);
            }
        }

        /// <summary>
        /// Load L2 central inverter tab from drawing inventory and saved assignments.
        /// Populates the master list with L2 units and their assigned L1 counts.
        /// </summary>
        private void LoadL2Tab()
        {
            bool hasL2 = App.gL2CollectorList != null && App.gL2CollectorList.Count > 0;
            if (!hasL2)
            {
                // Drawing has no central inverters - remove the tab
                mainTabControl.TabPages.Remove(l2TabPage);
                return;
            }
            
            // Update tab label to show whether we're balancing string inverters or combiner boxes
            bool useCombinerBox = Properties.Settings.Default.UseCombinerBox;
            l1TabPage.Text = useCombinerBox ? "Combiner Boxes" : "String Inverters";

            var dp = new DrawingProperties();
            var l1ToL2 = dp.Default.L1ToL2Assignments ?? new Dictionary<int, int>();
            var l1ToL2Inputs = dp.Default.L1ToL2InputAssignments;

            // Backfill: drawings saved before input assignments existed still have L1ToL2 set.
            // Seed default input assignments so balancing doesn't bail with zero input assignments.
            if ((l1ToL2Inputs == null || l1ToL2Inputs.Count == 0)
                && l1ToL2.Count > 0)
            {
                int inputsPerL2 = Properties.Settings.Default.L2NumMppt;
                if (inputsPerL2 > 0)
                {
                    l1ToL2Inputs = MpptBalanceAnalyzer.SeedDefaultL1ToL2InputAssignments(l1ToL2, inputsPerL2);
                    dp.Default.L1ToL2InputAssignments = l1ToL2Inputs;
                    try { dp.Save(); } catch { }
                }
            }
            // An L2 unit shows as full when its assigned L1 count reaches inputs × strings per
            // input. If that product is 0, it never shows as full and its capacity shows as "-".
            int totalStringsL2 = Properties.Settings.Default.L2NumMppt * Properties.Settings.Default.L2StringsPerMppt;

            foreach (var l2Inverter in App.gL2CollectorList)
            {
                int assignedCount = l1ToL2.Count(kvp => kvp.Value == l2Inverter.mNumber);
                var item = new ListViewItem(totalStringsL2 > 0 && assignedCount >= totalStringsL2 ? "✓" : "...");
                item.SubItems.Add(l2Inverter.mNumber.ToString());
                item.SubItems.Add(totalStringsL2 > 0 ? totalStringsL2.ToString() : "-");
                item.SubItems.Add(assignedCount.ToString());
                item.Tag = l2Inverter;
                l2InverterListView.Items.Add(item);
            }

            if (l2InverterListView.Items.Count > 0)
            {
                l2InverterListView.Items[0].Selected = true;
            }
        }

        /// <summary>
        /// Handle selection change in L2 central inverter list.
        /// Populate L1 assignments detail panel.
        /// </summary>
        private void l2InverterListView_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (l2InverterListView.SelectedItems.Count == 0)
            {
                l2DetailHeader.Text = "Select a central inverter from the list";
                l2AssignmentListView.Items.Clear();
                return;
            }

            var l2Inverter = l2InverterListView.SelectedItems[0].Tag as Inverter;
            if (l2Inverter == null)
                return;

            string equipmentType = Properties.Settings.Default.UseCombinerBox ? "Combiner Box" : "String Inverter";
            l2DetailHeader.Text = $"Central Inverter {l2Inverter.mNumber} - Assigned {equipmentType}s";

            var dp = new DrawingProperties();
            var l1ToL2 = dp.Default.L1ToL2Assignments ?? new Dictionary<int, int>();

            // Populate L1 assignments
            l2AssignmentListView.Items.Clear();
            // Assigned units are listed by L1 number. Input numbers are given in that order,
            // starting at 1.
            var assignedL1s = l1ToL2
                .Where(kvp => kvp.Value == l2Inverter.mNumber)
                .Select(kvp => kvp.Key)
                .OrderBy(n => n)
                .ToList();

            int inputNum = 1;
            foreach (var l1Num in assignedL1s)
            {
                var l1Inverter = App.gInverterList?.FirstOrDefault(i => i.mNumber == l1Num);
                // An L1 number not found in the inverter list still appears, with 0 strings and a
                // null tag.
                int stringCount = l1Inverter?.mStrings?.Count ?? 0;

                var item = new ListViewItem(l1Num.ToString());
                item.SubItems.Add(equipmentType);
                item.SubItems.Add(stringCount.ToString());
                item.SubItems.Add($"Input {inputNum}");
                item.Tag = l1Inverter;
                l2AssignmentListView.Items.Add(item);
                inputNum++;
            }

            if (assignedL1s.Count == 0)
            {
                var emptyItem = new ListViewItem("-");
                emptyItem.SubItems.Add($"No {equipmentType.ToLower()}s assigned");
                emptyItem.SubItems.Add("");
                emptyItem.SubItems.Add("");
                l2AssignmentListView.Items.Add(emptyItem);
            }
        }
    }
}
