/*
 * Shows an AutoCAD dialog that compares how panel strings are spread across each inverter's MPPT
 * inputs, and lets the user swap strings to even them out. On open it loads module and inverter
 * ratings, runs MpptBalanceAnalyzer over every inverter in App.gInverterList, restores the stored
 * swap history and fills the central-inverter tab. Selecting an inverter builds its MPPT boxes and
 * a ranked list of swaps. A manual swap, suggested swap, auto-balance batch or undo edits the
 * drawing in a locked transaction, rescans cables, renumbers circuits, saves the history and
 * rebuilds every summary. allSummaries, swapHistory and the manual-swap fields are the state these
 * paths share.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Properties;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Test1;
using static ObteVio.DBUtils;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;
using View = System.Windows.Forms.View;

namespace ObteVio
{
    /// <summary>
    /// Central hub dialog for managing MPPT balance across all inverters.
    /// </summary>
    public class InverterBalancingForm : BaseForm
    {
        /// <summary>
        /// Raised from the zoom timer with a null sender and the handle string, just before the
        /// view zooms. Because it is static, every subscriber hears about zooms from any instance
        /// of the form.
        /// </summary>
        public static event EventHandler<string> HandleSelected;
        /// <summary>
        /// Written by ZoomToString each time a string is double-clicked. Being static, the value
        /// outlives this dialog instance.
        /// </summary>
        private static string LastSelectedHandle = null;
        /// <summary>
        /// These three references are refreshed from the active document before every edit, so they
        /// follow the drawing that is current when a swap runs, not only the one open at
        /// construction.
        /// </summary>
        protected Database mDb;
        protected Editor mEd;
        protected Document mDoc;

        /// <summary>
        /// Inverter row backgrounds: balanced when no panels are wasted, warning when some are
        /// wasted but efficiency is at least 95%, critical below that.
        /// </summary>
        private static readonly Color BalancedRowColor = Color.FromArgb(232, 245, 233);
        private static readonly Color WarningRowColor = Color.FromArgb(255, 249, 196);
        private static readonly Color CriticalRowColor = Color.FromArgb(255, 235, 238);
        /// <summary>
        /// Suggestion row backgrounds for swap tier 0 and tier 1. Tier 2 rows fall back to the
        /// system window colour.
        /// </summary>
        private static readonly Color BestSwapRowColor = Color.FromArgb(200, 230, 201);
        private static readonly Color GoodSwapRowColor = Color.FromArgb(232, 245, 233);
        /// <summary>
        /// Shared text colours for positive and negative changes in the owner-drawn lists. Green
        /// marks an efficiency gain or a shorter homerun, red marks a loss.
        /// </summary>
        private static readonly Color GoodTextColor = ZalvaBex.GreenOnLight;
        private static readonly Color BadTextColor = Color.FromArgb(198, 40, 40);

        // Data
        private List<InverterBalanceSummary> allSummaries;
        /// <summary>
        /// Set by the inverter list selection. It is read by the manual swap metrics and, by
        /// inverter number, to restore the selection after a refresh.
        /// </summary>
        private InverterBalanceSummary selectedSummary;
        /// <summary>
        /// Two-click manual pick. The source is filled on the first click and the target on the
        /// second, and the Swap button is enabled only once both are set.
        /// </summary>
        private Cable manualSwapSource;
        private Cable manualSwapTarget;

        private Dictionary<string, double> distanceMap; // cableHandle → distance to other inverters

        // Swap history tracking (undo/revert)
        private List<SwapHistoryEntry> swapHistory = new List<SwapHistoryEntry>();
        /// <summary>
        /// Loaded from stored history. Each auto-balance run takes the current value as its batch
        /// id and increments it. Batch id 0 marks a swap that belongs to no batch.
        /// </summary>
        private int nextBatchId = 1;
        private double modulePmaxW;           // cached from Settings + module DB
        private double inverterAcPowerKw;     // fallback AC power for DC/AC ratio (kW)
        private Dictionary<int, double> inverterAcPowerByNumber = new Dictionary<int, double>(); // per-inverter AC power from L1 → type assignment
        /// <summary>
        /// Inverter numbers captured when each end of the manual pick was clicked. They are 0 when
        /// nothing is picked or no inverter was selected at the time.
        /// </summary>
        private int manualSwapSourceInverterNum;
        private int manualSwapTargetInverterNum;
        /// <summary>
        /// Boxes currently shown in mpptFlowPanel. They are kept here so their click handlers can
        /// be detached and the controls disposed before the next inverter is shown.
        /// </summary>
        private List<MpptGroupBox> activeMpptBoxes = new List<MpptGroupBox>();
        /// <summary>
        /// The up-to-15 suggestions last listed, in the same order as the non-finding rows of
        /// suggestionsListView.
        /// </summary>
        private List<SwapSuggestion> currentSuggestions = new List<SwapSuggestion>();

        // Designer
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Panel topPanel;
        private System.Windows.Forms.Label statusSummaryLabel;
        private System.Windows.Forms.Button autoBalanceButton;
        private System.Windows.Forms.Button mCloseButton;
        private System.Windows.Forms.SplitContainer mainSplitContainer;
        private System.Windows.Forms.ListView inverterListView;
        private System.Windows.Forms.ColumnHeader colStatus;
        private System.Windows.Forms.ColumnHeader colInv;
        private System.Windows.Forms.ColumnHeader colEff;
        private System.Windows.Forms.ColumnHeader colWasted;
        private System.Windows.Forms.ColumnHeader colStrings;
        private System.Windows.Forms.ColumnHeader colDcAc;
        private System.Windows.Forms.Panel rightPanel;
        private System.Windows.Forms.Label inverterDetailHeader;
        private System.Windows.Forms.FlowLayoutPanel mpptFlowPanel;
        private System.Windows.Forms.SplitContainer suggestionsHistorySplit;
        private System.Windows.Forms.GroupBox suggestionsGroupBox;
        private System.Windows.Forms.ListView suggestionsListView;
        private System.Windows.Forms.ColumnHeader colSwap;
        private System.Windows.Forms.ColumnHeader colImpact;
        private System.Windows.Forms.ColumnHeader colHR;
        private System.Windows.Forms.ColumnHeader colApply;
        private System.Windows.Forms.GroupBox historyGroupBox;
        private System.Windows.Forms.ListView historyListView;
        private System.Windows.Forms.ColumnHeader colHistStep;
        private System.Windows.Forms.ColumnHeader colHistSwap;
        private System.Windows.Forms.ColumnHeader colHistEff;
        private System.Windows.Forms.ColumnHeader colHistHR;
        private System.Windows.Forms.ColumnHeader colHistCumEff;
        private System.Windows.Forms.ColumnHeader colHistCumHR;
        private System.Windows.Forms.Panel historyButtonPanel;
        private System.Windows.Forms.Label cumulativeLabel;
        private System.Windows.Forms.Button undoLastButton;
        private System.Windows.Forms.Button revertToSelectedButton;
        private System.Windows.Forms.Panel manualSwapPanel;
        private System.Windows.Forms.Label manualSwapSourceLabel;
        private System.Windows.Forms.Label manualSwapTargetLabel;
        private System.Windows.Forms.Button manualSwapButton;
        /// <summary>
        /// Holds the string-inverter tab (l1TabPage) and the central-inverter tab (l2TabPage). The
        /// second tab is removed by LoadL2Tab when the drawing has no central collectors.
        /// </summary>
        private System.Windows.Forms.TabControl mainTabControl;
        private System.Windows.Forms.TabPage l1TabPage;
        private System.Windows.Forms.TabPage l2TabPage;
        private System.Windows.Forms.SplitContainer l2SplitContainer;
        private System.Windows.Forms.ListView l2InverterListView;
        private System.Windows.Forms.ColumnHeader l2ColStatus;
        private System.Windows.Forms.ColumnHeader l2ColInv;
        private System.Windows.Forms.ColumnHeader l2ColInputs;
        private System.Windows.Forms.ColumnHeader l2ColAssigned;
        private System.Windows.Forms.Panel l2DetailPanel;
        private System.Windows.Forms.Label l2DetailHeader;
        private System.Windows.Forms.ListView l2AssignmentListView;
        private System.Windows.Forms.ColumnHeader l2ColL1Num;
        private System.Windows.Forms.ColumnHeader l2ColL1Type;
        private System.Windows.Forms.ColumnHeader l2ColL1Strings;
        private System.Windows.Forms.ColumnHeader l2ColL1Input;

        /// <summary>
        /// Loading order matters. Specs come first because ComputeDcAcRatios reads them while each
        /// summary is built. The swap history is restored after the summaries exist, and the
        /// central-inverter tab is filled last.
        /// </summary>
        public InverterBalancingForm(bool demo)
        {
            InitializeComponent();

            // An InvalidOperationException is thrown before any loading when no drawing is open,
            // so mDb, mEd and mDoc are never null once construction succeeds.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                throw new System.InvalidOperationException("InverterBalancingForm requires an active drawing - open a DWG before opening this dialog.");
            }
            mDoc = doc;
            mEd = mDoc.Editor;
            mDb = mDoc.Database;

            LoadModuleAndInverterSpecs();
            LoadAllInverterData();
            // Replaces the empty swapHistory and the default batch counter with what
            // SwapHistoryStorage returns for this database, then shows it in the history list.
            LoadPersistedHistory();
            LoadL2Tab();
        }

        /// <summary>
        /// Load module Pmax (W) from Settings + module DB, and inverter MaxAcPower (kW)
        /// from Settings + inverter DB.  Both are cached for DC/AC ratio computation.
        /// </summary>
        private void LoadModuleAndInverterSpecs()
        {
            // All three cached values are reset first, so each block below starts from zero. A
            // failed block leaves its value at 0 instead of a stale number.
            modulePmaxW = 0.0;
            inverterAcPowerKw = 0.0;
            inverterAcPowerByNumber.Clear();

            // Module
            try
            {
                // The module name comes from user settings. An empty name skips the database
                // lookup and leaves modulePmaxW at 0.
                string moduleName = ObteVio.Properties.Settings.Default.ModuleSelection;
                if (!string.IsNullOrEmpty(moduleName))
                {
                    PVModule mod = DBUtils.GetModuleFromDB(moduleName);
                    if (mod != null)
                    {
                        modulePmaxW = mod.Pmax;
                    }
                }
            }
            catch (Exception ex)
            {
                // Each of the three lookups has its own try, so a failure in one still lets the
                // others fill their values. The error is only written to the command line.
                mDoc?.Editor.WriteMessage("\n[InverterBalancing:LoadSpecs] Spec load failed - DC/AC ratios may show 0.00: " + ex.GetType().Name + ": " + ex.Message + "\n");
            }

            // Inverter AC power (fallback global best guess)
            try
            {
                string invName = ObteVio.Properties.Settings.Default.InverterSelection;
                if (!string.IsNullOrEmpty(invName))
                {
                    StringSizeForm.InverterData inv = DBUtils.GetInverterFromDB(invName);
                    if (inv != null)
                    {
                        // The result is the global AC rating in kW. It is used only for inverters
                        // that have no positive per-inverter rating in inverterAcPowerByNumber.
                        inverterAcPowerKw = InverterRating.AcKw(inv.maxACPower);
                    }
                }
            }
            catch (Exception ex)
            {
                mDoc?.Editor.WriteMessage("\n[InverterBalancing:LoadSpecs] Spec load failed - DC/AC ratios may show 0.00: " + ex.GetType().Name + ": " + ex.Message + "\n");
            }

            // Per-inverter AC power from L1 → type assignment
            try
            {
                // Walks the drawing's inverter-number → type-key assignments and resolves each key
                // through InverterTypes to that type's AC rating.
                DrawingProperties dp = new DrawingProperties();
                if (dp?.Default?.InverterTypeAssignments != null && dp.Default.InverterTypes != null)
                {
                    foreach (var kv in dp.Default.InverterTypeAssignments)
                    {
                        int invNum = kv.Key;
                        char typeKey = kv.Value;
                        if (dp.Default.InverterTypes.TryGetValue(typeKey, out InverterTypeConfig cfg))
                        {
                            // Only positive ratings are stored. An inverter whose type has
                            // MaxAcPowerKw of 0 is left out of the map and falls back to
                            // inverterAcPowerKw.
                            if (cfg.MaxAcPowerKw > 0) inverterAcPowerByNumber[invNum] = cfg.MaxAcPowerKw;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                mDoc?.Editor.WriteMessage("\n[InverterBalancing:LoadSpecs] Spec load failed - DC/AC ratios may show 0.00: " + ex.GetType().Name + ": " + ex.Message + "\n");
            }

        }

        /// <summary>
        /// Compute DC/AC ratio from total panel count × module Pmax / inverter MaxAcPower.
        /// </summary>
        private void ComputeDcAcRatios(InverterBalanceSummary summary)
        {
            // Without a module rating no DC power can be computed. The summary keeps the DC values
            // and ratio that Analyze produced.
            if (modulePmaxW <= 0) return;

            foreach (MpptInfo mppt in summary.Mppts)
            {
                // Example: 20 panels × 400 W ÷ 1000 gives 8.0 kW for that MPPT.
                mppt.DcPowerKw = mppt.TotalPanels * modulePmaxW / 1000.0;
            }

            summary.TotalDcPowerKw = summary.Mppts.Sum(m => m.DcPowerKw);

            double acKw = inverterAcPowerKw;
            // A positive per-inverter rating wins over the global fallback. Example: three MPPTs
            // at 8 kW make 24 kW, and with a 20 kW type the ratio is 1.20.
            if (inverterAcPowerByNumber.TryGetValue(summary.Inverter.mNumber, out double perInv) && perInv > 0)
                acKw = perInv;
            // When neither rating is positive, DcAcRatio is not written. The list then shows "-"
            // because it prints the ratio only when it is above 0.
            if (acKw > 0)
                summary.DcAcRatio = summary.TotalDcPowerKw / acKw;
        }

        #region Data Loading

        /// <summary>
        /// Builds one InverterBalanceSummary per inverter into a fresh allSummaries list, then
        /// fills the inverter list and status bar. RefreshAfterSwap repeats the same loop after
        /// edits.
        /// </summary>
        private void LoadAllInverterData()
        {
            allSummaries = new List<InverterBalanceSummary>();

            // With no inverters, allSummaries stays empty, the status label says so, and neither
            // the list nor the status summary is built.
            if (App.gInverterList == null || App.gInverterList.Count == 0)
            {
                statusSummaryLabel.Text = "No inverters found in drawing";
                return;
            }

            // Zone names are filled in on the Inverter objects before the analysis loop reads
            // those inverters.
            DeriveInverterZones();

            DrawingProperties drawingProps = new DrawingProperties();
            // The combiner-box settings are read once and passed to Analyze for every inverter.
            bool isCombinerBox = ObteVio.Properties.Settings.Default.UseCombinerBox;
            int combinerBoxConnections = ObteVio.Properties.Settings.Default.CombinerBoxConnections;

            foreach (Inverter inv in App.gInverterList)
            {
                // The homerun lookup and type config are computed per inverter. typeConfig is null
                // when the inverter has no type assignment.
                Dictionary<string, double> homerunLookup = MpptBalanceAnalyzer.BuildHomerunLookup(inv);
                InverterTypeConfig typeConfig = LookupInverterTypeConfig(drawingProps, inv.mNumber);
                InverterBalanceSummary summary = MpptBalanceAnalyzer.Analyze(inv, homerunLookup, typeConfig, modulePmaxW,
                    isCombinerBox, combinerBoxConnections);
                ComputeDcAcRatios(summary);
                allSummaries.Add(summary);
            }

            PopulateInverterList();
            UpdateStatusBar();
        }

        /// <summary>
        /// Follows inverter number → type key → type config. It returns null if the drawing data,
        /// either dictionary, or either key is missing.
        /// </summary>
        private static InverterTypeConfig LookupInverterTypeConfig(DrawingProperties dp, int inverterNumber)
        {
            DrawingPropertiesJson dpj = dp?.Default;
            if (dpj?.InverterTypeAssignments != null &&
                dpj.InverterTypeAssignments.TryGetValue(inverterNumber, out char typeKey) &&
                dpj.InverterTypes != null &&
                dpj.InverterTypes.TryGetValue(typeKey, out InverterTypeConfig cfg))
            {
                return cfg;
            }
            return null;
        }

        /// <summary>
        /// Gives each inverter that lacks a zone the zone of its first string that resolves to one.
        /// Any exception is swallowed, so zones may be only partly filled.
        /// </summary>
        private void DeriveInverterZones()
        {
            try
            {
                DrawingProperties dp = new DrawingProperties();
                if (dp?.Default?.ElectricalZones == null || dp.Default.ElectricalZones.Count == 0)
                    return;

                // The panel → zone index is built once here and reused for every string of every
                // inverter.
                var moduleZoneIndex = dp.Default.BuildPanelZoneIndex();

                foreach (Inverter inv in App.gInverterList)
                {
                    // An existing zone name is kept. RefreshAfterSwap clears all names first so
                    // that swapped strings are re-zoned.
                    if (!string.IsNullOrEmpty(inv.ElectricalZoneName))
                        continue;

                    if (inv.mStrings != null)
                    {
                        foreach (Cable cable in inv.mStrings)
                        {
                            if (cable == null) continue;

                            // Primary: zone by panel CONTENT, not from-stamp. A moved string keeps its
                            // original-zone panels and crawls across the building under the destination
                            // inverter, so the content-majority is the authoritative string-level zone.
                            string zone = ZoneInverterAllocation.ZoneOfModules(cable.mCableData?.mPanelHandles, moduleZoneIndex);
                            // Fallback (no persisted panel set): the string FROM end, then stringTo.
                            if (zone == null && cable.mCableData != null)
                                zone = dp.Default.GetElectricalZoneForPanel(cable.mCableData.mFromHandle);
                            // The FROM lookup runs only when the content lookup returned null.
                            // This TO lookup runs when the result is still null or empty, so an
                            // empty string from the first step also falls through to it.
                            if (string.IsNullOrEmpty(zone) && cable.mCableData != null)
                                zone = dp.Default.GetElectricalZoneForPanel(cable.mCableData.mToHandle);

                            // The first string that yields a zone decides the inverter's zone, and
                            // the remaining strings are not examined.
                            if (!string.IsNullOrEmpty(zone))
                            {
                                inv.ElectricalZoneName = zone;
                                break;
                            }
                        }
                    }
                }
            }
            catch { }
        }

        #endregion

        #region UI Population

        /// <summary>
        /// Refills the left list from allSummaries. Each row's Tag holds its summary, which the
        /// selection handler and owner drawing read back.
        /// </summary>
        private void PopulateInverterList()
        {
            inverterListView.Items.Clear();

            // Least efficient inverters come first, and ties go to the one wasting more panels.
            // Example: 0.92 with 6 wasted sorts above 0.92 with 2 wasted, and both sort above
            // 0.97.
            var sorted = allSummaries
                .OrderBy(s => s.OverallEfficiency)
                .ThenByDescending(s => s.TotalWastedPanels)
                .ToList();

            foreach (var summary in sorted)
            {
                // The tick or exclamation mark depends only on wasted panels. The DrawSubItem
                // handler colours it green or red by the same test.
                string statusIcon = summary.TotalWastedPanels == 0 ? "✓" : "!";
                // An inverter with no strings shows N/A rather than a percentage. Otherwise 0.934
                // prints as "93.4%".
                string effText = summary.TotalStrings > 0 ? $"{summary.OverallEfficiency * 100:F1}%" : "N/A";
                string wastedText = summary.TotalWastedPanels.ToString();
                string stringsText = summary.TotalStrings.ToString();
                // A ratio of 0 (not computed) shows "-". Otherwise it prints with two decimals,
                // such as "1.20".
                string dcAcText = summary.DcAcRatio > 0 ? summary.DcAcRatio.ToString("F2") : "-";

                var item = new ListViewItem(statusIcon);
                item.SubItems.Add(summary.Inverter.DisplayName);
                item.SubItems.Add(effText);
                item.SubItems.Add(wastedText);
                item.SubItems.Add(stringsText);
                item.SubItems.Add(dcAcText);
                item.Tag = summary;

                // Example: 3 wasted panels at 0.96 efficiency gives the warning colour, while 3
                // wasted at 0.90 gives the critical colour.
                if (summary.TotalWastedPanels == 0)
                    item.BackColor = BalancedRowColor;
                else if (summary.OverallEfficiency >= 0.95)
                    item.BackColor = WarningRowColor;
                else
                    item.BackColor = CriticalRowColor;

                inverterListView.Items.Add(item);
            }

            // Selecting the first row raises SelectedIndexChanged, which fills the detail header,
            // MPPT boxes and suggestions for the worst inverter.
            if (inverterListView.Items.Count > 0)
                inverterListView.Items[0].Selected = true;
        }

        /// <summary>
        /// Builds one status line with up to four " | "-separated parts: central balance, combiner
        /// balance, the per-unit group, and the critical count. Each part appears only when its
        /// count is above 0.
        /// </summary>
        private void UpdateStatusBar()
        {
            int total = allSummaries.Count;
            int solarEdge = allSummaries.Count(s => s.IsSolarEdge);
            int combiner = allSummaries.Count(s => s.IsCombinerBox);
            // Central means neither flag is set. Example: 10 summaries with 2 of the first kind
            // and 3 combiners leave 5 central inverters.
            int central = total - solarEdge - combiner;
            // Balanced and wasted totals for the central part leave out both flagged kinds, so
            // combiners are reported on their own.
            int balancedCount = allSummaries.Count(s => !s.IsSolarEdge && !s.IsCombinerBox && s.TotalWastedPanels == 0);
            int totalWasted = allSummaries.Where(s => !s.IsSolarEdge && !s.IsCombinerBox).Sum(s => s.TotalWastedPanels);
            int balancedCombiners = allSummaries.Count(s => s.IsCombinerBox && s.TotalWastedPanels == 0);
            int combinerWasted = allSummaries.Where(s => s.IsCombinerBox).Sum(s => s.TotalWastedPanels);
            // Critical findings are counted over all summaries, whatever their kind. A null
            // Findings list counts as 0.
            int criticalCount = allSummaries.Sum(s => s.Findings?.Count(f => f.Severity == BalanceFindingSeverity.Critical) ?? 0);

            var sb = new System.Text.StringBuilder();
            if (central > 0)
            {
                sb.Append($"{balancedCount}/{central} central balanced");
                if (totalWasted > 0)
                    sb.Append($" ({totalWasted} wasted)");
            }
            if (combiner > 0)
            {
                if (sb.Length > 0) sb.Append("  |  ");
                sb.Append($"{balancedCombiners}/{combiner} combiners balanced");
                if (combinerWasted > 0)
                    sb.Append($" ({combinerWasted} wasted)");
            }
            if (solarEdge > 0)
            {
                if (sb.Length > 0) sb.Append("  |  ");
                sb.Append($"{solarEdge} SolarEdge (per-unit DC/AC, FFSV - string-length N/A)");
            }
            if (criticalCount > 0)
            {
                if (sb.Length > 0) sb.Append("  |  ");
                sb.Append($"⚠ {criticalCount} critical");
            }

            // Reached when every count is 0, for example when allSummaries is empty.
            if (sb.Length == 0)
                sb.Append($"{total} inverters loaded");

            statusSummaryLabel.Text = sb.ToString();
        }

        #endregion

        #region Selection Logic

        /// <summary>
        /// Fills the right-hand panel for the newly selected inverter: header text, MPPT boxes,
        /// then suggestions.
        /// </summary>
        private void inverterListView_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (inverterListView.SelectedItems.Count == 0) return;

            var item = inverterListView.SelectedItems[0];
            selectedSummary = item.Tag as InverterBalanceSummary;
            if (selectedSummary == null) return;

            // Clear manual swap selection when changing inverters
            if (manualSwapSource != null && manualSwapTarget != null)
            {
                // A finished source-and-target pair is dropped when the inverter changes.
                ClearManualSwapSelection();
            }
            else if (manualSwapSource == null)
            {
                // With no source picked, this only resets labels and box highlights. A source
                // picked without a target is kept on purpose, so the target can be clicked on
                // another inverter's boxes.
                ClearManualSwapSelection();
            }

            // Update detail header
            string effText = selectedSummary.TotalStrings > 0
                ? $"{selectedSummary.OverallEfficiency * 100:F1}% Efficient"
                : "No strings";
            string wastedText = selectedSummary.TotalWastedPanels > 0
                ? $" - {selectedSummary.TotalWastedPanels} Panels Wasted"
                : "";
            string dcAcText = selectedSummary.DcAcRatio > 0
                ? $" - DC/AC {selectedSummary.DcAcRatio:F2}"
                : "";

            // Example header: "INVERTER 4 - 93.4% Efficient - 3 Panels Wasted - DC/AC 1.20". The
            // wasted and ratio parts are left out when they are 0.
            inverterDetailHeader.Text = $"INVERTER {selectedSummary.Inverter.mNumber} - {effText}{wastedText}{dcAcText}";

            // Build MPPT columns
            BuildMpptColumns(selectedSummary);

            // Build swap suggestions
            BuildSwapSuggestions(selectedSummary);
        }

        #endregion

        #region MPPT Column Building

        /// <summary>
        /// Replaces the MPPT boxes. Old boxes are unsubscribed and disposed first, so their events
        /// never reach this form after they leave the panel.
        /// </summary>
        private void BuildMpptColumns(InverterBalanceSummary summary)
        {
            foreach (var box in activeMpptBoxes)
            {
                box.StringClicked -= MpptBox_StringClicked;
                box.StringDoubleClicked -= MpptBox_StringDoubleClicked;
                box.Dispose();
            }
            activeMpptBoxes.Clear();
            mpptFlowPanel.Controls.Clear();
            // An inverter with no MPPTs leaves the panel empty and keeps its previous height.
            if (summary.Mppts == null || summary.Mppts.Count == 0) return;

            foreach (MpptInfo mppt in summary.Mppts)
            {
                MpptGroupBox box = new MpptGroupBox();
                box.LoadData(mppt, summary.HomerunLengthsByCircuit);
                box.StringClicked += MpptBox_StringClicked;
                box.StringDoubleClicked += MpptBox_StringDoubleClicked;
                activeMpptBoxes.Add(box);
                mpptFlowPanel.Controls.Add(box);
                // The height is recomputed after the box joins the panel, and the tallest box then
                // sets the panel height below.
                box.RecomputeHeight();
            }

            // The panel is 12 px taller than the tallest box, with a floor of 120. Example: boxes
            // of 180 and 210 px give a 222 px panel.
            int height = activeMpptBoxes.Count > 0
                ? activeMpptBoxes.Max(b => b.Height)
                : 100;
            mpptFlowPanel.Height = Math.Max(height + 12, 120);
        }

        #endregion

        #region Swap Suggestions

        /// <summary>
        /// Sort tier for suggestion: 0=improves both (best), 1=acceptable, 2=degrades both.
        /// </summary>
        private static int GetSwapTier(SwapSuggestion swap)
        {
            // Equal before and after counts as improving, so a swap that leaves one side unchanged
            // can still be tier 0 or 1.
            bool bothImprove = swap.EfficiencyAfterA >= swap.EfficiencyBeforeA
                            && swap.EfficiencyAfterB >= swap.EfficiencyBeforeB;
            // Tier 0 needs both sides no worse and a homerun change of zero or less. Example: both
            // sides improve and the homerun changes by -20 ft, so tier 0. With +20 ft it is tier
            // 1. Any side losing efficiency gives tier 2.
            if (bothImprove && swap.HomerunDeltaFt <= 0) return 0;
            if (bothImprove) return 1;
            return 2;
        }

        /// <summary>
        /// Maps the tier from GetSwapTier to the row background, so the colour and sort order
        /// always agree.
        /// </summary>
        private static Color GetSwapRowColor(SwapSuggestion swap)
        {
            int tier = GetSwapTier(swap);
            if (tier == 0) return BestSwapRowColor;
            if (tier == 1) return GoodSwapRowColor;
            return SystemColors.Window;
        }

        /// <summary>
        /// Lists up to 15 swaps for the selected inverter: intra-inverter swaps, plus
        /// cross-inverter swaps when a distance map exists. Findings rows or a status message are
        /// then appended as the summary calls for.
        /// </summary>
        private void BuildSwapSuggestions(InverterBalanceSummary summary)
        {
            suggestionsListView.Items.Clear();
            currentSuggestions.Clear();

            var intraSwaps = MpptBalanceAnalyzer.FindIntraInverterSwaps(summary);

            // Cross-inverter suggestions (show even if no intra-inverter swaps available)
            var crossSwaps = new List<SwapSuggestion>();
            // Cross-inverter swaps are searched only after ComputeDistanceMap or SetDistanceMap
            // has supplied distances, with 2400.0 passed as the analyzer's last argument.
            if (distanceMap != null && distanceMap.Count > 0)
            {
                crossSwaps = MpptBalanceAnalyzer.FindCrossInverterSwaps(summary, allSummaries, distanceMap, 2400.0);
            }

            // Sorted by tier first, then by larger net improvement, then by smaller absolute
            // homerun change, and cut to 15 rows.
            var allSuggestions = intraSwaps.Concat(crossSwaps)
                .OrderBy(s => GetSwapTier(s))
                .ThenByDescending(s => s.NetImprovement)
                .ThenBy(s => Math.Abs(s.HomerunDeltaFt))
                .Take(15)
                .ToList();

            currentSuggestions = allSuggestions;

            foreach (var swap in allSuggestions)
            {
                var item = new ListViewItem(swap.Description);
                item.SubItems.Add(swap.ImpactDescription);
                // Cross-inverter rows print a signed rounded delta: -35.4 prints as "-35 ft" and 0
                // prints as "same ft". Intra-inverter rows always print "same".
                item.SubItems.Add(swap.IsCrossInverter ? $"{swap.HomerunDeltaFt:+0;-0;same} ft" : "same");
                item.SubItems.Add("Apply");
                item.Tag = swap;
                item.BackColor = GetSwapRowColor(swap);
                suggestionsListView.Items.Add(item);
            }

            // Findings (SolarEdge / CombinerBox)
            if (summary.IsSolarEdge || summary.IsCombinerBox)
            {
                if (summary.Findings != null && summary.Findings.Count > 0)
                {
                    foreach (var f in summary.Findings)
                    {
                        // Findings rows have no Tag, so double-clicking them does nothing and the
                        // owner drawing uses only their ForeColor.
                        var fitem = new ListViewItem((f.Severity == BalanceFindingSeverity.Critical ? "⚠ CRITICAL" : f.Severity == BalanceFindingSeverity.Warning ? "⚠ Warning" : "ℹ Info") + " - " + f.Message);
                        string citation = f.Citation ?? "";
                        // UnitIndex is zero-based and shown one-based. Index 0 prints as "Unit 1:
                        // " before the citation.
                        if (f.UnitIndex.HasValue) citation = $"Unit {f.UnitIndex.Value + 1}: {citation}";
                        fitem.SubItems.Add(citation);
                        fitem.SubItems.Add("");
                        fitem.SubItems.Add("");
                        fitem.ForeColor = f.Severity == BalanceFindingSeverity.Critical ? BadTextColor : (f.Severity == BalanceFindingSeverity.Warning ? Color.FromArgb(180, 100, 0) : GoodTextColor);
                        suggestionsListView.Items.Add(fitem);
                    }
                    return;
                }
            }

            // These message rows also carry no Tag. The first appears only when waste exists but
            // nothing could be suggested, and the second when the inverter wastes no panels.
            if (allSuggestions.Count == 0 && summary.TotalWastedPanels > 0)
            {
                var info = new ListViewItem("No intra-inverter swaps available. Try cross-inverter manual swaps.");
                info.ForeColor = Color.Gray;
                suggestionsListView.Items.Add(info);
            }
            else if (summary.TotalWastedPanels == 0)
            {
                var ok = new ListViewItem("All MPPTs are balanced on this inverter.");
                ok.ForeColor = GoodTextColor;
                suggestionsListView.Items.Add(ok);
            }
        }

        #endregion

        #region Manual Swap

        /// <summary>
        /// Two-click state machine. The first click sets the source, a click on a different string
        /// sets the target, and any further click starts over with the clicked string as the new
        /// source.
        /// </summary>
        private void MpptBox_StringClicked(object sender, Cable cable)
        {
            if (cable == null) return;

            if (manualSwapSource == null)
            {
                manualSwapSource = cable;
                manualSwapSourceInverterNum = selectedSummary != null ? selectedSummary.Inverter.mNumber : 0;
                // A panel count that does not parse is shown as 0, as in "(0p)". The swap itself
                // does not use this value.
                int.TryParse(cable.mCableData.mNumPanels, out int srcPanels);
                string srcLabel = $"{cable.mCableData.mCircuit} ({srcPanels}p)";
                manualSwapSourceLabel.Text = "Selected: " + srcLabel;
                manualSwapTargetLabel.Text = "→ Click another string to set target";
                manualSwapButton.Enabled = false;
            }
            else if (manualSwapTarget == null && cable != manualSwapSource)
            {
                // The target's inverter number comes from the inverter selected now, which may
                // differ from the source's when the user changed inverters between clicks.
                manualSwapTarget = cable;
                manualSwapTargetInverterNum = selectedSummary != null ? selectedSummary.Inverter.mNumber : 0;
                int.TryParse(cable.mCableData.mNumPanels, out int tgtPanels);
                string tgtLabel = $"{cable.mCableData.mCircuit} ({tgtPanels}p)";
                manualSwapTargetLabel.Text = "→ Target: " + tgtLabel;
                manualSwapButton.Enabled = true;
            }
            else
            {
                // Reached when both ends are set or the source is clicked again. After the clear
                // the source is null, so the recursive call takes the first branch and makes this
                // string the new source.
                ClearManualSwapSelection();
                MpptBox_StringClicked(sender, cable);
            }
        }

        /// <summary>
        /// Double-clicking a string with a polyline handle zooms the drawing to it.
        /// </summary>
        private void MpptBox_StringDoubleClicked(object sender, Cable cable)
        {
            if (cable == null || cable.mCableData == null) return;
            ZoomToString(cable.mCableData.mPolylineHandle);
        }

        /// <summary>
        /// Resets both picks, their inverter numbers and labels, and removes the highlight from
        /// every current MPPT box.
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
            foreach (var box in activeMpptBoxes)
            {
                box.ClearSelection();
            }
        }

        /// <summary>
        /// Swaps two strings in the drawing, rescans every inverter's cables, records and saves the
        /// history, renumbers circuits and rebuilds the view. suggestion supplies the metrics
        /// stored in history, and batchId is 0 for single swaps.
        /// </summary>
        private void ExecuteSwap(Cable cableA, Cable cableB, SwapSuggestion suggestion = null, int batchId = 0)
        {
            if (cableA == null || cableB == null) return;
            if (cableA.mCableData == null || cableB.mCableData == null) return;

            // The active document is read again because it may differ from the one open when the
            // form was built. All later DB work uses it.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            mDoc = doc;
            mEd = mDoc.Editor;
            mDb = mDoc.Database;

            bool success = false;
            // The document lock covers both the swap transaction and the rescan transaction below.
            using (doc.LockDocument())
            {
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    BranchCmd cmd = new BranchCmd(showStatusMessages: false);
                    success = cmd.SwapStrings(tr, cableA.mCableData, cableB.mCableData);
                    tr.Commit();
                }

                // On a failed swap the user is told to reopen the window, and the method returns
                // before any history, renumbering or refresh.
                if (!success)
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

                // A separate transaction rebuilds each inverter's connected-cable lists from the
                // drawing, so the summaries rebuilt later match the swapped strings.
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    foreach (var inv in App.gInverterList)
                    {
                        inv.FindConnectedCables(mDb, tr);
                    }
                    tr.Commit();
                }
            }

            // Record to history
            RecordSwapHistory(cableA, cableB, suggestion, batchId);
            // History is saved before renumbering. Its circuit text therefore shows the
            // pre-renumber names, while revert finds strings by handle.
            PersistHistory();

            // Renumber all strings after swap to ensure proper circuit numbering
            RenumberAllStrings();

            // Refresh
            RefreshAfterSwap();
            RefreshHistoryListView();
        }

        #endregion

        #region Swap History

        /// <summary>
        /// Record a swap in the history list.
        /// </summary>
        private void RecordSwapHistory(Cable cableA, Cable cableB, SwapSuggestion suggestion, int batchId)
        {
            // Step numbers are 1-based positions in swapHistory. Revert and "revert to here"
            // depend on this, and they keep it true by removing only from the end.
            int step = swapHistory.Count + 1;
            double prevCumEff = swapHistory.Count > 0
                ? swapHistory[swapHistory.Count - 1].CumulativeEfficiencyGain : 0;
            double prevCumHR = swapHistory.Count > 0
                ? swapHistory[swapHistory.Count - 1].CumulativeHomerunDeltaFt : 0;

            // A manual swap with no metrics is recorded with zero efficiency and homerun change
            // and a "Manual: A ↔ B" description.
            double netEff = suggestion != null ? suggestion.NetImprovement : 0;
            double hrDelta = suggestion != null ? suggestion.HomerunDeltaFt : 0;
            string desc = suggestion != null ? suggestion.Description
                : "Manual: " + cableA.mCableData.mCircuit + " ↔ " + cableB.mCableData.mCircuit;

            int panelsA = 0;
            int panelsB = 0;
            // A panel count that does not parse is stored as 0.
            int.TryParse(cableA.mCableData.mNumPanels, out panelsA);
            int.TryParse(cableB.mCableData.mNumPanels, out panelsB);

            var entry = new SwapHistoryEntry
            {
                StepNumber = step,
                HandleA = cableA.mHandle,
                HandleB = cableB.mHandle,
                CircuitA = cableA.mCableData.mCircuit,
                CircuitB = cableB.mCableData.mCircuit,
                PanelsA = panelsA,
                PanelsB = panelsB,
                Description = desc,
                NetEfficiencyImprovement = netEff,
                HomerunDeltaFt = hrDelta,
                CumulativeEfficiencyGain = prevCumEff + netEff,
                CumulativeHomerunDeltaFt = prevCumHR + hrDelta,
                IsCrossInverter = suggestion != null && suggestion.IsCrossInverter,
                IsBatchEntry = batchId > 0,
                BatchId = batchId
            };

            swapHistory.Add(entry);
        }

        /// <summary>
        /// Refresh all analysis after swaps are applied.
        /// </summary>
        private void RefreshAfterSwap()
        {
            // The selected inverter number is remembered before the rebuild. It is -1 when nothing
            // was selected.
            int selectedNum = selectedSummary != null ? selectedSummary.Inverter.mNumber : -1;

            // Zone names are cleared so DeriveInverterZones re-derives them from the strings each
            // inverter now owns.
            foreach (var inv in App.gInverterList)
                inv.ElectricalZoneName = null;
            DeriveInverterZones();

            // Repeats the load loop from LoadAllInverterData over the rescanned inverters, with
            // the same settings and type lookup.
            allSummaries.Clear();
            DrawingProperties drawingProps = new DrawingProperties();
            bool isCombinerBox = ObteVio.Properties.Settings.Default.UseCombinerBox;
            int combinerBoxConnections = ObteVio.Properties.Settings.Default.CombinerBoxConnections;
            foreach (Inverter inv in App.gInverterList)
            {
                Dictionary<string, double> homerunLookup = MpptBalanceAnalyzer.BuildHomerunLookup(inv);
                InverterTypeConfig typeConfig = LookupInverterTypeConfig(drawingProps, inv.mNumber);
                InverterBalanceSummary summary = MpptBalanceAnalyzer.Analyze(inv, homerunLookup, typeConfig, modulePmaxW,
                    isCombinerBox, combinerBoxConnections);
                ComputeDcAcRatios(summary);
                allSummaries.Add(summary);
            }

            PopulateInverterList();
            UpdateStatusBar();
            // Drops any half-made manual pick, since its highlights belonged to the boxes that are
            // about to be rebuilt.
            ClearManualSwapSelection();

            // PopulateInverterList has already selected the worst row. Because the list allows one
            // selection, selecting the matching inverter here moves the selection back and
            // rebuilds its detail panel.
            if (selectedNum >= 0)
            {
                foreach (ListViewItem item in inverterListView.Items)
                {
                    if (item.Tag is InverterBalanceSummary s && s.Inverter.mNumber == selectedNum)
                    {
                        item.Selected = true;
                        item.EnsureVisible();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Refresh swap history ListView.
        /// </summary>
        private void RefreshHistoryListView()
        {
            // Rewrites every history row from swapHistory, then updates the total label and button
            // states.
            historyListView.Items.Clear();

            foreach (var entry in swapHistory)
            {
                var item = new ListViewItem(entry.StepNumber.ToString());
                // Rows from an auto-balance batch get an "[Auto] " prefix.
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
                cumulativeLabel.Text = "Total: " + FormatEffPercent(last.CumulativeEfficiencyGain) +
                    " efficiency, " + FormatHRDelta(last.CumulativeHomerunDeltaFt) + " homerun";
            }
            else
            {
                cumulativeLabel.Text = "No swaps applied";
            }

            undoLastButton.Enabled = swapHistory.Count > 0;
            // "Revert to Here" stays disabled until a history row is selected; see
            // historyListView_SelectedIndexChanged.
            revertToSelectedButton.Enabled = false;

            if (historyListView.Items.Count > 0)
                historyListView.Items[historyListView.Items.Count - 1].EnsureVisible();
        }

        /// <summary>
        /// The fraction is shown as a signed percent with one decimal. Example: 0.0123 prints
        /// "+1.2%" and -0.005 prints "-0.5%". Exactly 0 prints "0%", while 0.0004 prints "+0.0%".
        /// </summary>
        private static string FormatEffPercent(double val)
        {
            if (val == 0) return "0%";
            return string.Format("{0:+0.0;-0.0}%", val * 100);
        }

        /// <summary>
        /// Feet are rounded to whole numbers with a sign. Example: 12.6 prints "+13 ft" and -4.2
        /// prints "-4 ft". Exactly 0 prints "same".
        /// </summary>
        private static string FormatHRDelta(double val)
        {
            if (val == 0) return "same";
            return string.Format("{0:+0;-0} ft", val);
        }

        /// <summary>
        /// Revert swaps back to a specific step (re-swaps steps beyond that point in reverse).
        /// </summary>
        private void RevertSwaps(int count)
        {
            // count must lie between 1 and the history length. Anything else returns without
            // touching the drawing.
            if (count <= 0 || count > swapHistory.Count) return;

            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            mDoc = doc;
            mEd = mDoc.Editor;
            mDb = mDoc.Database;

            bool success = true;
            using (doc.LockDocument())
            {
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    BranchCmd cmd = new BranchCmd(showStatusMessages: false);
                    // Revert in reverse order (LIFO)
                    for (int i = 0; i < count; i++)
                    {
                        // Walks from the newest entry backwards. Example: with 5 entries and count
                        // 2, index 4 (step 5) is undone first and then index 3 (step 4), so a
                        // string touched by both steps returns to its earlier place.
                        var entry = swapHistory[swapHistory.Count - 1 - i];
                        // Re-do the swap (A↔B swapped back)
                        CableData dataA = FindCableDataByHandle(tr, entry.HandleA);
                        CableData dataB = FindCableDataByHandle(tr, entry.HandleB);
                        if (dataA == null || dataB == null)
                        {
                            MessageBox.Show(
                                $"Could not find string objects for step #{entry.StepNumber}.\n" +
                                "The drawing may have been modified outside the Inverter Manager.",
                                "Revert Failed",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                            success = false;
                            break;
                        }
                        // Swapping the same pair again moves each string back to where it was
                        // before that step.
                        if (!cmd.SwapStrings(tr, dataA, dataB))
                        {
                            MessageBox.Show(
                                $"Could not swap back the strings for step #{entry.StepNumber}.\n" +
                                "The drawing may have been modified outside the Inverter Manager.",
                                "Revert Failed",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                            success = false;
                            break;
                        }
                    }
                    // If any step fails, the transaction is aborted, so none of the swaps in this
                    // revert reach the drawing and the history stays as it was.
                    if (success) tr.Commit(); else tr.Abort();
                }

                if (success)
                {
                    using (Transaction tr = mDb.TransactionManager.StartTransaction())
                    {
                        foreach (var inv in App.gInverterList)
                            inv.FindConnectedCables(mDb, tr);
                        tr.Commit();
                    }
                }
            }

            if (success)
            {
                // Remove reverted entries from history
                swapHistory.RemoveRange(swapHistory.Count - count, count);

                // Recalculate cumulative
                RecalculateCumulatives();
                // After the history is trimmed, the same save, renumber and refresh sequence as
                // ExecuteSwap runs.
                PersistHistory();
                RenumberAllStrings();
                RefreshAfterSwap();
                RefreshHistoryListView();
            }
        }

        /// <summary>
        /// Rebuilds the running totals from the first entry. Example: gains of 0.02, 0.01 and
        /// -0.005 give cumulative values of 0.02, 0.03 and 0.025.
        /// </summary>
        private void RecalculateCumulatives()
        {
            double cumEff = 0;
            double cumHR = 0;
            for (int i = 0; i < swapHistory.Count; i++)
            {
                cumEff += swapHistory[i].NetEfficiencyImprovement;
                cumHR += swapHistory[i].HomerunDeltaFt;
                swapHistory[i].CumulativeEfficiencyGain = cumEff;
                swapHistory[i].CumulativeHomerunDeltaFt = cumHR;
            }
        }

        /// <summary>
        /// Any load failure is swallowed, leaving the empty history and a batch counter of 1.
        /// </summary>
        private void LoadPersistedHistory()
        {
            try
            {
                var (history, batchId) = SwapHistoryStorage.Load(mDb);
                swapHistory = history;
                nextBatchId = batchId;
                RefreshHistoryListView();
            }
            catch { }
        }

        /// <summary>
        /// Saves under a document lock. A failed save is swallowed, so the history remains only in
        /// memory for this session.
        /// </summary>
        private void PersistHistory()
        {
            try
            {
                using (mDoc.LockDocument())
                    SwapHistoryStorage.Save(mDb, swapHistory, nextBatchId);
            }
            catch { }
        }

        /// <summary>
        /// Find a CableData by polyline handle from any inverter's MPPT data.
        /// </summary>
        private CableData FindCableDataByHandle(Transaction tr, string handle)
        {
            // Search all MPPT strings across all summaries for the handle
            foreach (var s in allSummaries)
            {
                // Searches in-memory MPPT strings of every summary, comparing handles without
                // regard to case, and returns the first match.
                foreach (var m in s.Mppts)
                {
                    foreach (var c in m.Strings)
                    {
                        if (string.Equals(c.mHandle, handle, StringComparison.OrdinalIgnoreCase))
                            return c.mCableData;
                    }
                }
            }

            // Fallback: try direct DB read
            try
            {
                // Fallback for a handle not found in the summaries: an invalid ObjectId, a
                // non-polyline or invalid LEAF XData returns null, and so does any exception.
                ObjectId oid = HandleResolver.GetObjectIdFromHandle(mDb, handle);
                if (!oid.IsValid) return null;
                Polyline poly = tr.GetObject(oid, OpenMode.ForRead) as Polyline;
                if (poly == null) return null;
                // A new CableData is built from the stored XData fields, with the handle as the
                // polyline handle.
                CableXData cableData = new CableXData(poly.GetXDataForApplication("LEAF"));
                if (!cableData.mValid) return null;
                return new CableData(cableData.mWhich, cableData.mCircuit, handle,
                    cableData.mFromHandle, cableData.mToHandle, cableData.mCircuitTextHandle,
                    cableData.mNumPanels);
            }
            catch { return null; }
        }

        /// <summary>
        /// Compute swap metrics for a manual swap without relying on FindIntraInverterSwaps.
        /// </summary>
        private SwapSuggestion ComputeManualSwapMetrics(Cable cableA, Cable cableB)
        {
            // Works out before and after efficiency for a manual pick when both strings lie on the
            // selected inverter's MPPTs. For a cross-inverter pick, or an unparseable panel count,
            // it returns null.
            if (selectedSummary == null) return null;

            MpptInfo mpptA = null, mpptB = null;
            foreach (var m in selectedSummary.Mppts)
            {
                if (m.Strings.Contains(cableA)) mpptA = m;
                if (m.Strings.Contains(cableB)) mpptB = m;
            }

            if (mpptA == null || mpptB == null) return null;

            if (!int.TryParse(cableA.mCableData.mNumPanels, out int panelsA)) return null;
            if (!int.TryParse(cableB.mCableData.mNumPanels, out int panelsB)) return null;

            List<int> newCountsA = new List<int>(mpptA.PanelCounts);
            List<int> newCountsB = new List<int>(mpptB.PanelCounts);

            // The first MPPT entry equal to the string's panel count is replaced. Any entry with
            // that value gives the same counts. Example: A [20, 20, 18] swapping 18 with B [20,
            // 22] swapping 22 gives A [20, 20, 22] and B [20, 18].
            int idxA = newCountsA.IndexOf(panelsA);
            int idxB = newCountsB.IndexOf(panelsB);

            if (idxA < 0 || idxB < 0) return null;

            newCountsA[idxA] = panelsB;
            newCountsB[idxB] = panelsA;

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
                EfficiencyAfterA = MpptBalanceAnalyzer.ComputeEfficiency(newCountsA),
                EfficiencyBeforeB = mpptB.Efficiency,
                EfficiencyAfterB = MpptBalanceAnalyzer.ComputeEfficiency(newCountsB),
                HomerunDeltaFt = 0,
                IsCrossInverter = false,
                Description = $"Manual: {cableA.mCableData.mCircuit} ({panelsA}p) ↔ {cableB.mCableData.mCircuit} ({panelsB}p)",
                ImpactDescription = "Manual swap"
            };
        }

        #endregion

        #region Auto-Balance All

        /// <summary>
        /// Applies every swap that FindAutoBalanceSwaps returns, after one confirmation, inside a
        /// single transaction under one new batch id.
        /// </summary>
        private void autoBalanceButton_Click(object sender, EventArgs e)
        {
            var swaps = MpptBalanceAnalyzer.FindAutoBalanceSwaps(allSummaries);
            if (swaps.Count == 0)
            {
                MessageBox.Show(
                    "No auto-balance swaps available. All intra-inverter MPPTs are already balanced.",
                    "Auto-Balance",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // The waste total before the batch sums all summaries, including both flagged kinds,
            // and the after figure below sums the same way.
            int totalWastedBefore = allSummaries.Sum(s => s.TotalWastedPanels);
            string message = $"Apply {swaps.Count} swap(s) across {swaps.Select(s => s.InverterA).Distinct().Count()} inverter(s)?\n\n" +
                $"Current wasted panels: {totalWastedBefore}\n" +
                $"This will apply all non-conflicting intra-inverter swaps.";

            var result = MessageBox.Show(message, "Auto-Balance All",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            if (result != DialogResult.Yes)
                return;

            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                MessageBox.Show(
                    "No active drawing - open a DWG first.",
                    "Branch",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
            mDoc = doc;
            mEd = mDoc.Editor;
            mDb = mDoc.Database;

            // Batch all swaps in a single transaction
            int batchId = nextBatchId++;
            // The batch id is taken before any swap runs, so every entry recorded in this run
            // shares it, even if some swaps fail.
            int appliedCount = 0;
            using (mDoc.LockDocument())
            {
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    BranchCmd cmd = new BranchCmd(showStatusMessages: false);
                    foreach (var swap in swaps)
                    {
                        // A swap that fails is skipped and not recorded, so appliedCount and the
                        // history cover only swaps that succeeded.
                        if (!cmd.SwapStrings(tr, swap.StringA.mCableData, swap.StringB.mCableData))
                            continue;
                        RecordSwapHistory(swap.StringA, swap.StringB, swap, batchId);
                        appliedCount++;
                    }
                    // One commit writes every successful swap in the batch.
                    tr.Commit();
                }

                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    foreach (var inv in App.gInverterList)
                        inv.FindConnectedCables(mDb, tr);
                    tr.Commit();
                }
            }

            // Same save, renumber and refresh sequence as a single swap, run once for the whole
            // batch.
            PersistHistory();

            // Renumber all strings after swaps to ensure proper circuit numbering
            RenumberAllStrings();

            RefreshAfterSwap();
            RefreshHistoryListView();

            // allSummaries was rebuilt by RefreshAfterSwap, so this total reflects the drawing
            // after the batch.
            int totalWastedAfter = allSummaries.Sum(s => s.TotalWastedPanels);
            MessageBox.Show(
                $"Applied {appliedCount} swap(s).\n" +
                $"Wasted panels: {totalWastedBefore} → {totalWastedAfter}",
                "Auto-Balance Complete",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        #endregion

        #region Button Handlers

        /// <summary>
        /// Metrics can be null for a cross-inverter pick, in which case the history entry records
        /// zero gain and a "Manual" description.
        /// </summary>
        private void manualSwapButton_Click(object sender, EventArgs e)
        {
            if (manualSwapSource == null || manualSwapTarget == null)
                return;

            SwapSuggestion metrics = ComputeManualSwapMetrics(manualSwapSource, manualSwapTarget);

            ExecuteSwap(manualSwapSource, manualSwapTarget, metrics);
        }

        private void suggestionsListView_DoubleClick(object sender, EventArgs e)
        {
            if (suggestionsListView.SelectedItems.Count == 0)
                return;

            // Only swap rows carry a SwapSuggestion Tag. Findings and message rows return here.
            SwapSuggestion swap = suggestionsListView.SelectedItems[0].Tag as SwapSuggestion;
            if (swap == null)
                return;

            if (swap.StringA == null || swap.StringB == null
                || swap.StringA.mCableData == null || swap.StringB.mCableData == null)
            {
                MessageBox.Show("Swap data is stale. Please close and reopen the Inverter Balance window.",
                    "Swap Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var result = MessageBox.Show(
                "Apply swap?\n\n" + swap.Description + "\n" + swap.ImpactDescription,
                "Apply Swap",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (result == DialogResult.Yes)
            {
                try
                {
                    // Exceptions from the swap are shown to the user and sent to telemetry instead
                    // of escaping the event handler.
                    ExecuteSwap(swap.StringA, swap.StringB, swap);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Swap failed: " + ex.Message,
                        "Swap Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    Test1.Telemetry.Telemetry.TrackException(ex, "InverterBalancingForm.suggestionsListView_DoubleClick");
                }
            }
        }

        /// <summary>
        /// Undoes the last step, or the whole auto-balance batch when the last entry belongs to
        /// one.
        /// </summary>
        private void undoLastButton_Click(object sender, EventArgs e)
        {
            if (swapHistory.Count == 0) return;
            var last = swapHistory[swapHistory.Count - 1];
            int count = 1;
            if (last.IsBatchEntry && last.BatchId > 0)
            {
                // Every entry with the batch id is counted. Batch entries are appended together by
                // one run, so they form the tail. Example: 3 manual steps followed by a 4-swap
                // batch give a count of 4.
                count = swapHistory.Count(h => h.BatchId == last.BatchId);
            }

            var result = MessageBox.Show(
                count == 1
                    ? $"Undo swap #{last.StepNumber}?\n\n{last.Description}"
                    : $"Undo {count} auto-balance swap(s) (batch #{last.BatchId})?",
                "Undo",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (result == DialogResult.Yes)
                RevertSwaps(count);
        }

        /// <summary>
        /// Undoes every step after the selected one. Example: with 6 entries and step 4 selected,
        /// count is 2 and the steps listed are "#5, #6".
        /// </summary>
        private void revertToSelectedButton_Click(object sender, EventArgs e)
        {
            if (historyListView.SelectedItems.Count == 0) return;
            var selected = historyListView.SelectedItems[0].Tag as SwapHistoryEntry;
            if (selected == null) return;

            int count = swapHistory.Count - selected.StepNumber;
            if (count <= 0) return;

            string stepsList = string.Join(", ",
                swapHistory.Skip(selected.StepNumber).Select(h => "#" + h.StepNumber));
            var result = MessageBox.Show(
                $"Revert {count} swap(s) back to step #{selected.StepNumber}?\n\n" +
                $"Steps to undo: {stepsList}",
                "Revert Swaps",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (result == DialogResult.Yes)
                RevertSwaps(count);
        }

        /// <summary>
        /// Enabled only for a row that has later steps; choosing the newest entry would have
        /// nothing to revert.
        /// </summary>
        private void historyListView_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (historyListView.SelectedItems.Count == 0)
            {
                revertToSelectedButton.Enabled = false;
                return;
            }

            var entry = historyListView.SelectedItems[0].Tag as SwapHistoryEntry;
            revertToSelectedButton.Enabled = entry != null && entry.StepNumber < swapHistory.Count;
        }

        private void mCloseButton_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        #endregion

        #region Zoom to Object

        /// <summary>
        /// Records the handle, then hides the dialog while the zoom sequence runs on timers.
        /// </summary>
        private void ZoomToString(string handleString)
        {
            if (string.IsNullOrEmpty(handleString))
                return;

            LastSelectedHandle = handleString;
            SetupZoomActions(handleString);
            this.Hide();
        }

        /// <summary>
        /// Runs the zoom in two timed stages. After 200 ms it raises HandleSelected and zooms; 500
        /// ms later it shows the dialog again.
        /// </summary>
        private void SetupZoomActions(string handleToZoom)
        {
            if (string.IsNullOrEmpty(handleToZoom))
                return;

            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, args) =>
            {
                // Each timer stops and disposes itself on its first tick, so every stage runs
                // once.
                timer.Stop();
                timer.Dispose();

                try
                {
                    Application.DocumentManager.MdiActiveDocument.Editor
                        .WriteMessage("\nProcessing handle: " + handleToZoom);
                }
                catch { }

                HandleSelected?.Invoke(null, handleToZoom);

                ZoomToHandle(handleToZoom);

                // SendStringToExecute only queues the ZOOM command, so the dialog waits before
                // reappearing to let the zoom run.
                System.Windows.Forms.Timer zoomWaitTimer = new System.Windows.Forms.Timer { Interval = 500 };
                zoomWaitTimer.Tick += (sz, argz) =>
                {
                    zoomWaitTimer.Stop();
                    zoomWaitTimer.Dispose();
                    this.Show();
                };
                zoomWaitTimer.Start();
            };
            timer.Start();
        }

        /// <summary>
        /// Zooms to the entity's extents plus a margin and selects it. Any error is written to the
        /// command line instead of being thrown.
        /// </summary>
        private static void ZoomToHandle(string handleString)
        {
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                var db = doc.Database;

                using (doc.LockDocument())
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        ObjectId objId = HandleResolver.GetObjectIdFromHandle(db, handleString);

                        if (objId != ObjectId.Null && objId.IsValid)
                        {
                            Entity ent = tr.GetObject(objId, OpenMode.ForRead) as Entity;

                            if (ent != null)
                            {
                                Autodesk.AutoCAD.DatabaseServices.Extents3d ext = ent.GeometricExtents;

                                // The margin is 10% of the larger extent. Example: a 100 × 40
                                // extent gets 10 units on every side.
                                double padding = Math.Max(
                                    ext.MaxPoint.X - ext.MinPoint.X,
                                    ext.MaxPoint.Y - ext.MinPoint.Y) * 0.1;

                                var minPt = new Autodesk.AutoCAD.Geometry.Point3d(
                                    ext.MinPoint.X - padding,
                                    ext.MinPoint.Y - padding,
                                    ext.MinPoint.Z);

                                var maxPt = new Autodesk.AutoCAD.Geometry.Point3d(
                                    ext.MaxPoint.X + padding,
                                    ext.MaxPoint.Y + padding,
                                    ext.MaxPoint.Z);

                                // Invariant formatting keeps a period as the decimal separator
                                // whatever the UI culture. The trailing space ends the second
                                // window corner.
                                doc.SendStringToExecute(
                                    FormattableString.Invariant($"_.ZOOM _W {minPt.X},{minPt.Y} {maxPt.X},{maxPt.Y} "), true, false, false);

                                doc.Editor.SetImpliedSelection(new ObjectId[] { objId });
                                doc.Editor.WriteMessage("\nZoomed to object with handle: " + handleString);
                            }
                        }

                        // The transaction only reads, and committing it ends it normally.
                        tr.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    Application.DocumentManager.MdiActiveDocument.Editor
                        .WriteMessage("\nError zooming to object: " + ex.Message);
                }
                catch { }
            }
        }

        #endregion

        #region ListView Rendering

        /// <summary>
        /// Headers use the default look, and the item handler below hands all row drawing to
        /// DrawSubItem.
        /// </summary>
        private void inverterListView_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            e.DrawDefault = true;
        }

        /// <summary>
        /// Default drawing is turned off here so DrawSubItem paints every cell, including the row
        /// background.
        /// </summary>
        private void inverterListView_DrawItem(object sender, DrawListViewItemEventArgs e)
        {
            e.DrawDefault = false;
        }

        private void inverterListView_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            // A selected row uses the highlight colour. Otherwise the row keeps the efficiency
            // colour set by PopulateInverterList.
            Color bgColor = e.Item.BackColor;
            if (e.Item.Selected)
            {
                bgColor = SystemColors.Highlight;
            }

            using (SolidBrush brush = new SolidBrush(bgColor))
            {
                e.Graphics.FillRectangle(brush, e.Bounds);
            }

            Color textColor = e.Item.Selected ? SystemColors.HighlightText : e.Item.ForeColor;
            // Only the status column is recoloured: green for no waste, red otherwise, matching
            // the tick or mark it shows.
            if (e.ColumnIndex == 0 && !e.Item.Selected)
            {
                var summary = e.Item.Tag as InverterBalanceSummary;
                if (summary != null)
                {
                    textColor = summary.TotalWastedPanels == 0 ? GoodTextColor : BadTextColor;
                }
            }

            TextRenderer.DrawText(
                e.Graphics,
                e.SubItem.Text,
                e.SubItem.Font ?? inverterListView.Font,
                e.Bounds,
                textColor,
                TextFormatFlags.VerticalCenter);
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
        /// Paints suggestion cells. Swap rows colour the impact and homerun columns by whether each
        /// change helps. Findings and message rows, which have no swap Tag, use their own
        /// ForeColor.
        /// </summary>
        private void suggestionsListView_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            var swap = e.Item.Tag as SwapSuggestion;

            using (SolidBrush brush = new SolidBrush(e.Item.Selected ? SystemColors.Highlight : e.Item.BackColor))
            {
                e.Graphics.FillRectangle(brush, e.Bounds);
            }

            Color textColor = e.Item.Selected ? SystemColors.HighlightText : e.Item.ForeColor;
            if (swap != null && !e.Item.Selected)
            {
                if (e.ColumnIndex == 1)
                {
                    string text = e.SubItem.Text;
                    // The impact text is split at the first "%, ". The part up to and including
                    // the percent sign is coloured by side A's change, and the rest by side B's.
                    // Text without that marker takes the single colour below.
                    int pctPos = text.IndexOf("%, ");
                    if (pctPos >= 0)
                    {
                        string leftPart = text.Substring(0, pctPos + 1);
                        string sep = ", ";
                        string rightPart = text.Substring(pctPos + 3);

                        double leftDelta = swap.EfficiencyAfterA - swap.EfficiencyBeforeA;
                        double rightDelta = swap.EfficiencyAfterB - swap.EfficiencyBeforeB;
                        Color leftColor = leftDelta > 0 ? GoodTextColor : leftDelta < 0 ? BadTextColor : e.Item.ForeColor;
                        Color rightColor = rightDelta > 0 ? GoodTextColor : rightDelta < 0 ? BadTextColor : e.Item.ForeColor;

                        Font font = e.SubItem.Font ?? suggestionsListView.Font;
                        TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
                        // Each piece is measured with NoPadding so the three draws sit end to end
                        // without gaps.
                        Size leftSize = TextRenderer.MeasureText(e.Graphics, leftPart, font, e.Bounds.Size, flags);
                        Size sepSize = TextRenderer.MeasureText(e.Graphics, sep, font, e.Bounds.Size, flags);

                        var leftBounds = new Rectangle(e.Bounds.X + 2, e.Bounds.Y, leftSize.Width, e.Bounds.Height);
                        TextRenderer.DrawText(e.Graphics, leftPart, font, leftBounds, leftColor, flags);

                        var sepBounds = new Rectangle(leftBounds.Right, e.Bounds.Y, sepSize.Width, e.Bounds.Height);
                        TextRenderer.DrawText(e.Graphics, sep, font, sepBounds, e.Item.ForeColor, flags);

                        // The right part takes all remaining width of the cell.
                        var rightBounds = new Rectangle(sepBounds.Right, e.Bounds.Y, e.Bounds.Right - sepBounds.Right, e.Bounds.Height);
                        TextRenderer.DrawText(e.Graphics, rightPart, font, rightBounds, rightColor, flags);
                        return;
                    }
                    else
                    {
                        // Without a split point, the whole impact cell is coloured by the sign of
                        // the net improvement.
                        textColor = swap.NetImprovement > 0 ? GoodTextColor : swap.NetImprovement < 0 ? BadTextColor : e.Item.ForeColor;
                    }
                }
                else if (e.ColumnIndex == 2)
                {
                    // A negative homerun change means less cable and shows green; zero shows grey.
                    textColor = swap.HomerunDeltaFt < 0 ? GoodTextColor : swap.HomerunDeltaFt > 0 ? BadTextColor : Color.Gray;
                }
            }

            TextRenderer.DrawText(
                e.Graphics,
                e.SubItem.Text,
                e.SubItem.Font ?? suggestionsListView.Font,
                e.Bounds,
                textColor,
                TextFormatFlags.VerticalCenter);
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
        /// Paints history cells on a plain window background. The per-step and cumulative columns
        /// are coloured by sign, in the same way as the suggestions list.
        /// </summary>
        private void historyListView_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            var entry = e.Item.Tag as SwapHistoryEntry;

            using (SolidBrush brush = new SolidBrush(e.Item.Selected ? SystemColors.Highlight : SystemColors.Window))
            {
                e.Graphics.FillRectangle(brush, e.Bounds);
            }

            Color textColor = e.Item.Selected ? SystemColors.HighlightText : e.Item.ForeColor;
            if (entry != null && !e.Item.Selected)
            {
                // Columns 2 to 5 are step gain, step homerun, cumulative gain and cumulative
                // homerun, matching the order in which RefreshHistoryListView adds them.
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

            TextRenderer.DrawText(
                e.Graphics,
                e.SubItem.Text,
                e.SubItem.Font ?? historyListView.Font,
                e.Bounds,
                textColor,
                TextFormatFlags.VerticalCenter);
        }

        #endregion

        #region String Renumbering

        /// <summary>
        /// Extract string number from circuit designator for sorting.
        /// </summary>
        private static int ExtractStringNumber(string circuit)
        {
            // Reads the integer before the first slash after stripping leading '+' and '-'.
            // Example: "+12/b" gives 12. "/b", "x/b", text with no slash and null all give
            // int.MaxValue, so those strings sort last.
            if (string.IsNullOrEmpty(circuit)) return int.MaxValue;

            string core = circuit.TrimStart('+', '-');
            int slashPos = core.IndexOf('/');
            if (slashPos <= 0) return int.MaxValue;
            int stringNum;
            if (int.TryParse(core.Substring(0, slashPos), out stringNum)) return stringNum;
            return int.MaxValue;
        }

        /// <summary>
        /// Renumber all strings across all inverters to ensure contiguous circuit numbering.
        /// Ordered by inverter number, then MPPT letter, then existing string number.
        /// Called after swaps and reverts.
        /// </summary>
        private void RenumberAllStrings()
        {
            // Gives every string a new circuit in order of inverter, MPPT letter and current
            // string number. The XData, tag text and home runs whose circuit changed are rewritten
            // in one transaction, and any failure is swallowed.
            if (App.gInverterList == null || App.gInverterList.Count == 0) return;

            int numMppt = ObteVio.Properties.Settings.Default.NumMppt;
            int stringsPerMppt = ObteVio.Properties.Settings.Default.StringsPerMppt;
            // Zero or negative settings fall back to 2 MPPTs and 3 strings per MPPT.
            if (numMppt <= 0) numMppt = 2;
            if (stringsPerMppt <= 0) stringsPerMppt = 3;

            // Collect all strings with their inverter and MPPT
            var ordered = new List<Tuple<int, char, Cable>>();
            foreach (var inv in App.gInverterList.OrderBy(i => i.mNumber))
            {
                if (inv.mStrings == null) continue;
                var byMppt = new Dictionary<char, List<Cable>>();
                foreach (var cable in inv.mStrings)
                {
                    if (cable.mCableData == null) continue;
                    string circuit = cable.mCableData.mCircuit;
                    // Strings with no circuit or the "-" placeholder are left out and keep their
                    // text.
                    if (string.IsNullOrEmpty(circuit) || circuit == "-") continue;
                    char mppt = MpptBalanceAnalyzer.GetMpptLetter(circuit);
                    // A circuit without an MPPT letter is grouped under 'a'.
                    if (mppt == '\0') mppt = 'a';
                    if (!byMppt.ContainsKey(mppt)) byMppt[mppt] = new List<Cable>();
                    byMppt[mppt].Add(cable);
                }
                foreach (var kvp in byMppt.OrderBy(k => k.Key))
                {
                    // Within each MPPT, strings keep their existing string-number order, and
                    // unparseable numbers go to the end.
                    var sorted = kvp.Value.OrderBy(c => ExtractStringNumber(c.mCableData.mCircuit)).ToList();
                    foreach (var c in sorted)
                        ordered.Add(Tuple.Create(inv.mNumber, kvp.Key, c));
                }
            }

            if (ordered.Count == 0) return;

            // Compute new circuit numbers
            var renames = new List<Tuple<Cable, int, string, CircuitNumber>>();
            var handleToNew = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // expectedString counts up across all inverters, while strInInv restarts at 1 for each
            // inverter. Both are passed to CircuitNumber, which produces the new tag text.
            int expectedString = 1;
            int lastInv = int.MinValue;
            int strInInv = 0;

            foreach (var item in ordered)
            {
                int inv = item.Item1;
                Cable cable = item.Item3;
                string oldCircuit = cable.mCableData.mCircuit;

                if (inv != lastInv) { lastInv = inv; strInInv = 0; }
                strInInv++;

                var cn = new CircuitNumber(inv, strInInv, numMppt, stringsPerMppt, expectedString);
                string newCircuit = cn.mTagText;

                // Only strings whose text actually changes (ignoring case) are rewritten.
                if (!string.Equals(oldCircuit, newCircuit, StringComparison.OrdinalIgnoreCase))
                {
                    renames.Add(Tuple.Create(cable, inv, oldCircuit, cn));
                    // Keyed by old circuit text, not by handle. The first mapping for a given text
                    // is kept, and home runs below are matched by that text.
                    if (!handleToNew.ContainsKey(oldCircuit))
                        handleToNew[oldCircuit] = newCircuit;
                }
                expectedString++;
            }

            // Nothing changed, so the drawing is not opened.
            if (renames.Count == 0) return;

            // Single DB transaction - update XData and tags
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            mDoc = doc;
            mDb = doc.Database;

            try
            {
                using (doc.LockDocument())
                {
                    using (Transaction tr = mDb.TransactionManager.StartTransaction())
                    {
                        foreach (var rename in renames)
                        {
                            Cable cable = rename.Item1;
                            int invNum = rename.Item2;
                            CircuitNumber cn = rename.Item4;
                            string newCircuit = cn.mTagText;

                            // Update polyline XData
                            ObjectId polyId = cable.mPolylineObjectId;
                            // The polyline's LEAF XData is rewritten only when it parses as valid.
                            // Other polylines keep their data.
                            if (polyId != ObjectId.Null)
                            {
                                Polyline poly = tr.GetObject(polyId, OpenMode.ForWrite) as Polyline;
                                if (poly != null)
                                {
                                    CableXData cx = new CableXData(poly.GetXDataForApplication("LEAF"));
                                    if (cx.mValid)
                                    {
                                        cx.mCircuit = newCircuit;
                                        poly.XData = cx.BuildResultBufferPanels();
                                    }
                                }
                            }

                            // Update circuit text
                            string tagHandle = cable.mCableData.mCircuitTextHandle;
                            // The circuit tag, when present, gets new MText contents built from a
                            // fixed formatting prefix wrapped around the new circuit.
                            if (!string.IsNullOrEmpty(tagHandle))
                            {
                                ObjectId textId = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, tagHandle);
                                if (textId != ObjectId.Null)
                                {
                                    Autodesk.AutoCAD.DatabaseServices.MText text = tr.GetObject(textId, OpenMode.ForWrite) as Autodesk.AutoCAD.DatabaseServices.MText;
                                    if (text != null)
                                    {
                                        text.Contents = "{\\fArial|b0|i0|c0|p34;\\T0.85;" + newCircuit + "}";
                                        TagXData tx = new TagXData(text.GetXDataForApplication("LEAF"));
                                        // Inputs per inverter equals MPPTs × strings per MPPT.
                                        // Example: 2 × 3 = 6.
                                        int itc = numMppt * stringsPerMppt;
                                        TagXData ut = new TagXData(numMppt, stringsPerMppt, cn.mStringNumber, invNum,
                                            cn.mpptLetter.ToString(), itc,
                                            tx.mValid ? tx.mTerminalNumber : 0, tx.mValid ? tx.mColorCtr : 0);
                                        if (ut.mValid)
                                            text.XData = ut.BuildResultBuffer();
                                    }
                                }
                            }

                            // The in-memory text is updated too, so later lookups and refreshes
                            // see the new name without rereading the drawing.
                            cable.mCableData.mCircuit = newCircuit;
                        }

                        // Update home run circuit numbers to match renumbered strings
                        foreach (var inv in App.gInverterList)
                        {
                            // Inverters with no home-run list are skipped.
                            if (inv.mHomeRuns == null) continue;
                            foreach (var cable in inv.mHomeRuns)
                            {
                                if (cable.mCableData == null) continue;
                                string oldCircuit = cable.mCableData.mCircuit;
                                if (string.IsNullOrEmpty(oldCircuit)) continue;
                                // A home run follows a string only when its current circuit text
                                // exactly matches a renamed string's old text, ignoring case.
                                if (!handleToNew.TryGetValue(oldCircuit, out string newCircuit)) continue;

                                ObjectId polyId = cable.mPolylineObjectId;
                                if (polyId != ObjectId.Null)
                                {
                                    Polyline poly = tr.GetObject(polyId, OpenMode.ForWrite) as Polyline;
                                    if (poly != null)
                                    {
                                        CableXData cx = new CableXData(poly.GetXDataForApplication("LEAF"));
                                        if (cx.mValid)
                                        {
                                            cx.mCircuit = newCircuit;
                                            poly.XData = cx.BuildResultBufferPanels();
                                        }
                                    }
                                }
                                cable.mCableData.mCircuit = newCircuit;
                            }
                        }

                        // A single commit writes all string and home-run renames.
                        tr.Commit();
                    }
                }
            }
            catch (Exception)
            {
                // Renumbering failures are silently ignored
            }
        }

        #endregion

        /// <summary>
        /// Set the distance map for cable-to-inverter distances.
        /// </summary>
        public void SetDistanceMap(Dictionary<string, double> map)
        {
            // Takes an external map as is. Suggestions built afterwards use it, but the panel
            // already shown is not rebuilt.
            distanceMap = map;
        }

        /// <summary>
        /// Compute distance from each string to every other inverter's physical location.
        /// </summary>
        public void ComputeDistanceMap()
        {
            // Rebuilds the map from scratch, so a failure part-way leaves only the entries written
            // so far. The panel is refreshed at the end either way.
            distanceMap = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                Database db = doc.Database;
                using (doc.LockDocument())
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        foreach (var s in allSummaries)
                        {
                            // Get string positions for this inverter
                            foreach (var m in s.Mppts)
                            {
                                foreach (var c in m.Strings)
                                {
                                    if (c.mCableData == null || string.IsNullOrEmpty(c.mHandle))
                                        continue;

                                    Point3d stringPt;
                                    try
                                    {
                                        ObjectId oid = HandleResolver.GetObjectIdFromHandle(db, c.mHandle);
                                        // Strings whose handle does not resolve, or that are not
                                        // curves, get no distance entries.
                                        if (!oid.IsValid) continue;
                                        Curve curve = tr.GetObject(oid, OpenMode.ForRead) as Curve;
                                        if (curve == null) continue;
                                        // The string's position is its curve start point, and the
                                        // inverter's is its 2D insertion point lifted to Z = 0.
                                        stringPt = curve.StartPoint;
                                    }
                                    catch { continue; }

                                    // Measure distance to every OTHER inverter
                                    foreach (var other in allSummaries)
                                    {
                                        // Distances are stored only to other inverters, one entry
                                        // per string and other inverter.
                                        if (other.Inverter.mNumber == s.Inverter.mNumber)
                                            continue;

                                        Point2d invPos = other.Inverter.mInsertPt;
                                        Point3d invPt = new Point3d(invPos.X, invPos.Y, 0);
                                        double dist = stringPt.DistanceTo(invPt);

                                        // Store: handle→distance, keyed by other inverter
                                        string key = MpptBalanceAnalyzer.DistanceKey(c.mHandle, other.Inverter.mNumber);
                                        // The key comes from MpptBalanceAnalyzer.DistanceKey, so
                                        // the cross-inverter search can look up the same pairs.
                                        distanceMap[key] = dist;
                                    }
                                }
                            }
                        }
                        tr.Commit();
                    }
                }

            }
            catch (Exception)
            {
                // Distance computation failed - cross-inverter balance analysis
                // will be unavailable but DC/AC efficiency is unaffected.
            }

            // Refresh the detail panel with fresh cross-inverter suggestions
            if (selectedSummary != null)
            {
                // The selected inverter's suggestions are rebuilt now that cross-inverter
                // candidates can be searched.
                BuildSwapSuggestions(selectedSummary);
            }
        }

        /// <summary>
        /// Fills the central-inverter tab. Each collector shows its input capacity and how many
        /// string inverters or combiners are assigned to it.
        /// </summary>
        private void LoadL2Tab()
        {
            if (App.gL2CollectorList == null || App.gL2CollectorList.Count == 0)
            {
                mainTabControl.TabPages.Remove(l2TabPage);
                return;
            }

            bool isCombinerBox = ObteVio.Properties.Settings.Default.UseCombinerBox;
            // The first tab is labelled after the combiner setting, the same test that chooses the
            // L1 type text in the detail view.
            l1TabPage.Text = isCombinerBox ? "Combiner Boxes" : "String Inverters";

            var dp = new DrawingProperties();
            // A missing assignment map is treated as empty, so every collector shows 0 assigned.
            var assignments = dp.Default.L1ToL2Assignments ?? new Dictionary<int, int>();
            var inputAssignments = dp.Default.L1ToL2InputAssignments;
            // When no input assignments exist yet but collector assignments do, defaults are
            // seeded from the L2 MPPT count and saved. A failed save is ignored.
            if (inputAssignments == null || inputAssignments.Count == 0)
            {
                if (assignments.Count > 0)
                {
                    int l2Mppt = ObteVio.Properties.Settings.Default.L2NumMppt;
                    if (l2Mppt > 0)
                    {
                        inputAssignments = MpptBalanceAnalyzer.SeedDefaultL1ToL2InputAssignments(assignments, l2Mppt);
                        dp.Default.L1ToL2InputAssignments = inputAssignments;
                        try { dp.Save(); } catch { }
                    }
                }
            }
            // Capacity is L2 MPPTs × strings per MPPT. Example: 4 × 2 = 8 inputs, so a tick
            // appears once 8 or more are assigned.
            int l2Inputs = ObteVio.Properties.Settings.Default.L2NumMppt * ObteVio.Properties.Settings.Default.L2StringsPerMppt;

            foreach (var l2 in App.gL2CollectorList)
            {
                var assigned = assignments.Count(kvp => kvp.Value == l2.mNumber);
                // With 0 or negative capacity, the row always shows "..." and "-" for inputs.
                var statusIcon = l2Inputs > 0 && assigned >= l2Inputs ? "✓" : "...";
                var item = new ListViewItem(statusIcon);
                item.SubItems.Add(l2.mNumber.ToString());
                item.SubItems.Add(l2Inputs > 0 ? l2Inputs.ToString() : "-");
                item.SubItems.Add(assigned.ToString());
                item.Tag = l2;
                l2InverterListView.Items.Add(item);
            }

            if (l2InverterListView.Items.Count > 0)
                l2InverterListView.Items[0].Selected = true;
        }

        /// <summary>
        /// Lists the string inverters or combiners assigned to the selected collector, in ascending
        /// number order.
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
            if (l2Inverter == null) return;

            string l1Type = ObteVio.Properties.Settings.Default.UseCombinerBox ? "Combiner Box" : "String Inverter";
            l2DetailHeader.Text = $"Central Inverter {l2Inverter.mNumber} - Assigned {l1Type}s";

            var dp = new DrawingProperties();
            var assignments = dp.Default.L1ToL2Assignments ?? new Dictionary<int, int>();

            l2AssignmentListView.Items.Clear();
            var assigned = assignments
                .Where(kvp => kvp.Value == l2Inverter.mNumber)
                .Select(kvp => kvp.Key)
                .OrderBy(n => n)
                .ToList();

            // Input labels are numbered 1, 2, 3… in that sorted order.
            int input = 1;
            foreach (var l1Num in assigned)
            {
                // An assigned number with no matching inverter in App.gInverterList still gets a
                // row, showing 0 strings and a null Tag.
                var inv = App.gInverterList?.FirstOrDefault(i => i.mNumber == l1Num);
                int stringCount = inv?.mStrings?.Count ?? 0;
                var li = new ListViewItem(l1Num.ToString());
                li.SubItems.Add(l1Type);
                li.SubItems.Add(stringCount.ToString());
                li.SubItems.Add($"Input {input}");
                li.Tag = inv;
                l2AssignmentListView.Items.Add(li);
                input++;
            }

            // A collector with nothing assigned shows a single placeholder row.
            if (assigned.Count == 0)
            {
                var li = new ListViewItem("-");
                li.SubItems.Add($"No {l1Type.ToLower()}s assigned");
                li.SubItems.Add("");
                li.SubItems.Add("");
                l2AssignmentListView.Items.Add(li);
            }
        }

        #region Designer

        /// <summary>
        /// Disposes the designer container when disposing. MPPT boxes are disposed separately each
        /// time the MPPT columns are rebuilt.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the control tree. topPanel is added last, so it takes the Top dock before the
        /// Fill tab control takes the remaining area. The inverter, suggestion and history lists
        /// are owner-drawn with the handlers above, while the two central-inverter lists use
        /// default drawing.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(InverterBalancingForm));
            this.topPanel = new System.Windows.Forms.Panel();
            this.statusSummaryLabel = new System.Windows.Forms.Label();
            this.autoBalanceButton = new System.Windows.Forms.Button();
            this.mCloseButton = new System.Windows.Forms.Button();
            this.mainSplitContainer = new System.Windows.Forms.SplitContainer();
            this.inverterListView = new System.Windows.Forms.ListView();
            this.colStatus = new System.Windows.Forms.ColumnHeader();
            this.colInv = new System.Windows.Forms.ColumnHeader();
            this.colEff = new System.Windows.Forms.ColumnHeader();
            this.colWasted = new System.Windows.Forms.ColumnHeader();
            this.colStrings = new System.Windows.Forms.ColumnHeader();
            this.colDcAc = new System.Windows.Forms.ColumnHeader();
            this.rightPanel = new System.Windows.Forms.Panel();
            this.suggestionsHistorySplit = new System.Windows.Forms.SplitContainer();
            this.suggestionsGroupBox = new System.Windows.Forms.GroupBox();
            this.suggestionsListView = new System.Windows.Forms.ListView();
            this.colSwap = new System.Windows.Forms.ColumnHeader();
            this.colImpact = new System.Windows.Forms.ColumnHeader();
            this.colHR = new System.Windows.Forms.ColumnHeader();
            this.colApply = new System.Windows.Forms.ColumnHeader();
            this.historyGroupBox = new System.Windows.Forms.GroupBox();
            this.historyListView = new System.Windows.Forms.ListView();
            this.colHistStep = new System.Windows.Forms.ColumnHeader();
            this.colHistSwap = new System.Windows.Forms.ColumnHeader();
            this.colHistEff = new System.Windows.Forms.ColumnHeader();
            this.colHistHR = new System.Windows.Forms.ColumnHeader();
            this.colHistCumEff = new System.Windows.Forms.ColumnHeader();
            this.colHistCumHR = new System.Windows.Forms.ColumnHeader();
            this.historyButtonPanel = new System.Windows.Forms.Panel();
            this.cumulativeLabel = new System.Windows.Forms.Label();
            this.revertToSelectedButton = new System.Windows.Forms.Button();
            this.undoLastButton = new System.Windows.Forms.Button();
            this.mpptFlowPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.inverterDetailHeader = new System.Windows.Forms.Label();
            this.manualSwapPanel = new System.Windows.Forms.Panel();
            this.manualSwapSourceLabel = new System.Windows.Forms.Label();
            this.manualSwapTargetLabel = new System.Windows.Forms.Label();
            this.manualSwapButton = new System.Windows.Forms.Button();
            this.topPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.mainSplitContainer)).BeginInit();
            this.mainSplitContainer.Panel1.SuspendLayout();
            this.mainSplitContainer.Panel2.SuspendLayout();
            this.mainSplitContainer.SuspendLayout();
            this.rightPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.suggestionsHistorySplit)).BeginInit();
            this.suggestionsHistorySplit.Panel1.SuspendLayout();
            this.suggestionsHistorySplit.Panel2.SuspendLayout();
            this.suggestionsHistorySplit.SuspendLayout();
            this.suggestionsGroupBox.SuspendLayout();
            this.historyGroupBox.SuspendLayout();
            this.historyButtonPanel.SuspendLayout();
            this.manualSwapPanel.SuspendLayout();
            this.mainTabControl = new System.Windows.Forms.TabControl();
            this.l1TabPage = new System.Windows.Forms.TabPage();
            this.l2TabPage = new System.Windows.Forms.TabPage();
            this.l2SplitContainer = new System.Windows.Forms.SplitContainer();
            this.l2InverterListView = new System.Windows.Forms.ListView();
            this.l2ColStatus = new System.Windows.Forms.ColumnHeader();
            this.l2ColInv = new System.Windows.Forms.ColumnHeader();
            this.l2ColInputs = new System.Windows.Forms.ColumnHeader();
            this.l2ColAssigned = new System.Windows.Forms.ColumnHeader();
            this.l2DetailPanel = new System.Windows.Forms.Panel();
            this.l2DetailHeader = new System.Windows.Forms.Label();
            this.l2AssignmentListView = new System.Windows.Forms.ListView();
            this.l2ColL1Num = new System.Windows.Forms.ColumnHeader();
            this.l2ColL1Type = new System.Windows.Forms.ColumnHeader();
            this.l2ColL1Strings = new System.Windows.Forms.ColumnHeader();
            this.l2ColL1Input = new System.Windows.Forms.ColumnHeader();
            this.mainTabControl.SuspendLayout();
            this.l1TabPage.SuspendLayout();
            this.l2TabPage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.l2SplitContainer)).BeginInit();
            this.l2SplitContainer.Panel1.SuspendLayout();
            this.l2SplitContainer.Panel2.SuspendLayout();
            this.l2SplitContainer.SuspendLayout();
            this.l2DetailPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // topPanel
            // 
            this.topPanel.BackColor = System.Drawing.Color.FromArgb(245, 245, 245);
            this.topPanel.Controls.Add(this.statusSummaryLabel);
            this.topPanel.Controls.Add(this.autoBalanceButton);
            this.topPanel.Controls.Add(this.mCloseButton);
            this.topPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.topPanel.Location = new System.Drawing.Point(0, 0);
            this.topPanel.Name = "topPanel";
            this.topPanel.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            this.topPanel.Size = new System.Drawing.Size(1084, 35);
            this.topPanel.TabIndex = 0;
            // 
            // statusSummaryLabel
            // 
            this.statusSummaryLabel.AutoSize = true;
            this.statusSummaryLabel.Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Bold);
            this.statusSummaryLabel.Location = new System.Drawing.Point(8, 8);
            this.statusSummaryLabel.Name = "statusSummaryLabel";
            this.statusSummaryLabel.Size = new System.Drawing.Size(200, 17);
            this.statusSummaryLabel.TabIndex = 0;
            this.statusSummaryLabel.Text = "Loading inverter data...";
            // 
            // autoBalanceButton
            // 
            this.autoBalanceButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.autoBalanceButton.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.autoBalanceButton.Location = new System.Drawing.Point(859, 4);
            this.autoBalanceButton.Name = "autoBalanceButton";
            this.autoBalanceButton.Size = new System.Drawing.Size(130, 26);
            this.autoBalanceButton.TabIndex = 1;
            this.autoBalanceButton.Text = "Auto-Balance All";
            this.autoBalanceButton.UseVisualStyleBackColor = true;
            this.autoBalanceButton.Click += new System.EventHandler(this.autoBalanceButton_Click);
            // 
            // mCloseButton
            // 
            this.mCloseButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.mCloseButton.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.mCloseButton.Location = new System.Drawing.Point(1001, 4);
            this.mCloseButton.Name = "mCloseButton";
            this.mCloseButton.Size = new System.Drawing.Size(75, 26);
            this.mCloseButton.TabIndex = 2;
            this.mCloseButton.Text = "Close";
            this.mCloseButton.UseVisualStyleBackColor = true;
            this.mCloseButton.Click += new System.EventHandler(this.mCloseButton_Click);
            // 
            // mainSplitContainer
            // 
            this.mainSplitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainSplitContainer.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.mainSplitContainer.Location = new System.Drawing.Point(0, 0);
            this.mainSplitContainer.Name = "mainSplitContainer";
            this.mainSplitContainer.Panel1.Controls.Add(this.inverterListView);
            this.mainSplitContainer.Panel1MinSize = 250;
            this.mainSplitContainer.Panel2.Controls.Add(this.rightPanel);
            this.mainSplitContainer.Size = new System.Drawing.Size(1084, 626);
            this.mainSplitContainer.SplitterDistance = 280;
            this.mainSplitContainer.TabIndex = 1;
            // 
            // inverterListView
            // 
            this.inverterListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
                this.colStatus,
                this.colInv,
                this.colEff,
                this.colWasted,
                this.colStrings,
                this.colDcAc});
            this.inverterListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.inverterListView.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.inverterListView.FullRowSelect = true;
            this.inverterListView.GridLines = true;
            this.inverterListView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.inverterListView.HideSelection = false;
            this.inverterListView.Location = new System.Drawing.Point(0, 0);
            this.inverterListView.MultiSelect = false;
            this.inverterListView.Name = "inverterListView";
            this.inverterListView.OwnerDraw = true;
            this.inverterListView.Size = new System.Drawing.Size(280, 626);
            this.inverterListView.TabIndex = 0;
            this.inverterListView.UseCompatibleStateImageBehavior = false;
            this.inverterListView.View = System.Windows.Forms.View.Details;
            this.inverterListView.DrawColumnHeader += new System.Windows.Forms.DrawListViewColumnHeaderEventHandler(this.inverterListView_DrawColumnHeader);
            this.inverterListView.DrawItem += new System.Windows.Forms.DrawListViewItemEventHandler(this.inverterListView_DrawItem);
            this.inverterListView.DrawSubItem += new System.Windows.Forms.DrawListViewSubItemEventHandler(this.inverterListView_DrawSubItem);
            this.inverterListView.SelectedIndexChanged += new System.EventHandler(this.inverterListView_SelectedIndexChanged);
            // 
            // colStatus
            // 
            this.colStatus.Text = "";
            this.colStatus.Width = 24;
            // 
            // colInv
            // 
            this.colInv.Text = "Inv";
            this.colInv.Width = 45;
            // 
            // colEff
            // 
            this.colEff.Text = "Eff%";
            this.colEff.Width = 60;
            // 
            // colWasted
            // 
            this.colWasted.Text = "Wasted";
            this.colWasted.Width = 55;
            // 
            // colStrings
            // 
            this.colStrings.Text = "Strings";
            this.colStrings.Width = 50;
            // 
            // colDcAc
            // 
            this.colDcAc.Text = "DC/AC";
            this.colDcAc.Width = 50;
            // 
            // rightPanel
            // 
            this.rightPanel.Controls.Add(this.suggestionsHistorySplit);
            this.rightPanel.Controls.Add(this.mpptFlowPanel);
            this.rightPanel.Controls.Add(this.inverterDetailHeader);
            this.rightPanel.Controls.Add(this.manualSwapPanel);
            this.rightPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.rightPanel.Location = new System.Drawing.Point(0, 0);
            this.rightPanel.Name = "rightPanel";
            this.rightPanel.Size = new System.Drawing.Size(800, 626);
            this.rightPanel.TabIndex = 0;
            // 
            // inverterDetailHeader
            // 
            this.inverterDetailHeader.BackColor = System.Drawing.Color.FromArgb(240, 240, 240);
            this.inverterDetailHeader.Dock = System.Windows.Forms.DockStyle.Top;
            this.inverterDetailHeader.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.inverterDetailHeader.Location = new System.Drawing.Point(0, 0);
            this.inverterDetailHeader.Name = "inverterDetailHeader";
            this.inverterDetailHeader.Padding = new System.Windows.Forms.Padding(8, 0, 0, 0);
            this.inverterDetailHeader.Size = new System.Drawing.Size(800, 30);
            this.inverterDetailHeader.TabIndex = 0;
            this.inverterDetailHeader.Text = "Select an inverter from the list";
            this.inverterDetailHeader.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // mpptFlowPanel
            // 
            this.mpptFlowPanel.AutoScroll = true;
            this.mpptFlowPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.mpptFlowPanel.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
            this.mpptFlowPanel.Location = new System.Drawing.Point(0, 30);
            this.mpptFlowPanel.Name = "mpptFlowPanel";
            this.mpptFlowPanel.Padding = new System.Windows.Forms.Padding(4);
            this.mpptFlowPanel.Size = new System.Drawing.Size(800, 240);
            this.mpptFlowPanel.TabIndex = 1;
            this.mpptFlowPanel.WrapContents = false;
            // 
            // suggestionsHistorySplit
            // 
            this.suggestionsHistorySplit.Dock = System.Windows.Forms.DockStyle.Fill;
            this.suggestionsHistorySplit.FixedPanel = System.Windows.Forms.FixedPanel.Panel2;
            this.suggestionsHistorySplit.Location = new System.Drawing.Point(0, 270);
            this.suggestionsHistorySplit.Name = "suggestionsHistorySplit";
            this.suggestionsHistorySplit.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.suggestionsHistorySplit.Panel1.Controls.Add(this.suggestionsGroupBox);
            this.suggestionsHistorySplit.Panel2.Controls.Add(this.historyGroupBox);
            this.suggestionsHistorySplit.Panel2MinSize = 100;
            this.suggestionsHistorySplit.Size = new System.Drawing.Size(800, 321);
            this.suggestionsHistorySplit.SplitterDistance = 180;
            this.suggestionsHistorySplit.TabIndex = 2;
            // 
            // suggestionsGroupBox
            // 
            this.suggestionsGroupBox.Controls.Add(this.suggestionsListView);
            this.suggestionsGroupBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.suggestionsGroupBox.Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Bold);
            this.suggestionsGroupBox.Location = new System.Drawing.Point(0, 0);
            this.suggestionsGroupBox.Name = "suggestionsGroupBox";
            this.suggestionsGroupBox.Padding = new System.Windows.Forms.Padding(4);
            this.suggestionsGroupBox.Size = new System.Drawing.Size(800, 180);
            this.suggestionsGroupBox.TabIndex = 0;
            this.suggestionsGroupBox.TabStop = false;
            this.suggestionsGroupBox.Text = "Suggested Swaps";
            // 
            // suggestionsListView
            // 
            this.suggestionsListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
                this.colSwap,
                this.colImpact,
                this.colHR,
                this.colApply});
            this.suggestionsListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.suggestionsListView.Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Regular);
            this.suggestionsListView.FullRowSelect = true;
            this.suggestionsListView.GridLines = true;
            this.suggestionsListView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.suggestionsListView.HideSelection = false;
            this.suggestionsListView.Location = new System.Drawing.Point(4, 20);
            this.suggestionsListView.MultiSelect = false;
            this.suggestionsListView.Name = "suggestionsListView";
            this.suggestionsListView.OwnerDraw = true;
            this.suggestionsListView.Size = new System.Drawing.Size(792, 156);
            this.suggestionsListView.TabIndex = 0;
            this.suggestionsListView.UseCompatibleStateImageBehavior = false;
            this.suggestionsListView.View = System.Windows.Forms.View.Details;
            this.suggestionsListView.DrawColumnHeader += new System.Windows.Forms.DrawListViewColumnHeaderEventHandler(this.suggestionsListView_DrawColumnHeader);
            this.suggestionsListView.DrawItem += new System.Windows.Forms.DrawListViewItemEventHandler(this.suggestionsListView_DrawItem);
            this.suggestionsListView.DrawSubItem += new System.Windows.Forms.DrawListViewSubItemEventHandler(this.suggestionsListView_DrawSubItem);
            this.suggestionsListView.DoubleClick += new System.EventHandler(this.suggestionsListView_DoubleClick);
            // 
            // colSwap
            // 
            this.colSwap.Text = "Swap";
            this.colSwap.Width = 310;
            // 
            // colImpact
            // 
            this.colImpact.Text = "Balance Impact";
            this.colImpact.Width = 260;
            // 
            // colHR
            // 
            this.colHR.Text = "HR Impact";
            this.colHR.Width = 90;
            // 
            // colApply
            // 
            this.colApply.Text = "Action";
            this.colApply.Width = 70;
            // 
            // historyGroupBox
            // 
            this.historyGroupBox.Controls.Add(this.historyListView);
            this.historyGroupBox.Controls.Add(this.historyButtonPanel);
            this.historyGroupBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.historyGroupBox.Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Bold);
            this.historyGroupBox.Location = new System.Drawing.Point(0, 0);
            this.historyGroupBox.Name = "historyGroupBox";
            this.historyGroupBox.Padding = new System.Windows.Forms.Padding(4);
            this.historyGroupBox.Size = new System.Drawing.Size(800, 137);
            this.historyGroupBox.TabIndex = 0;
            this.historyGroupBox.TabStop = false;
            this.historyGroupBox.Text = "Swap History";
            // 
            // historyListView
            // 
            this.historyListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
                this.colHistStep,
                this.colHistSwap,
                this.colHistEff,
                this.colHistHR,
                this.colHistCumEff,
                this.colHistCumHR});
            this.historyListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.historyListView.Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Regular);
            this.historyListView.FullRowSelect = true;
            this.historyListView.GridLines = true;
            this.historyListView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.historyListView.HideSelection = false;
            this.historyListView.Location = new System.Drawing.Point(4, 20);
            this.historyListView.MultiSelect = false;
            this.historyListView.Name = "historyListView";
            this.historyListView.OwnerDraw = true;
            this.historyListView.Size = new System.Drawing.Size(792, 81);
            this.historyListView.TabIndex = 0;
            this.historyListView.UseCompatibleStateImageBehavior = false;
            this.historyListView.View = System.Windows.Forms.View.Details;
            this.historyListView.DrawColumnHeader += new System.Windows.Forms.DrawListViewColumnHeaderEventHandler(this.historyListView_DrawColumnHeader);
            this.historyListView.DrawItem += new System.Windows.Forms.DrawListViewItemEventHandler(this.historyListView_DrawItem);
            this.historyListView.DrawSubItem += new System.Windows.Forms.DrawListViewSubItemEventHandler(this.historyListView_DrawSubItem);
            this.historyListView.SelectedIndexChanged += new System.EventHandler(this.historyListView_SelectedIndexChanged);
            // 
            // colHistStep
            // 
            this.colHistStep.Text = "#";
            this.colHistStep.Width = 30;
            // 
            // colHistSwap
            // 
            this.colHistSwap.Text = "Swap";
            this.colHistSwap.Width = 220;
            // 
            // colHistEff
            // 
            this.colHistEff.Text = "Eff. Gain";
            this.colHistEff.Width = 75;
            // 
            // colHistHR
            // 
            this.colHistHR.Text = "HR Impact";
            this.colHistHR.Width = 75;
            // 
            // colHistCumEff
            // 
            this.colHistCumEff.Text = "Cum. Eff.";
            this.colHistCumEff.Width = 75;
            // 
            // colHistCumHR
            // 
            this.colHistCumHR.Text = "Cum. HR";
            this.colHistCumHR.Width = 75;
            // 
            // historyButtonPanel
            // 
            this.historyButtonPanel.Controls.Add(this.cumulativeLabel);
            this.historyButtonPanel.Controls.Add(this.revertToSelectedButton);
            this.historyButtonPanel.Controls.Add(this.undoLastButton);
            this.historyButtonPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.historyButtonPanel.Location = new System.Drawing.Point(4, 101);
            this.historyButtonPanel.Name = "historyButtonPanel";
            this.historyButtonPanel.Padding = new System.Windows.Forms.Padding(4, 2, 4, 2);
            this.historyButtonPanel.Size = new System.Drawing.Size(792, 32);
            this.historyButtonPanel.TabIndex = 1;
            // 
            // cumulativeLabel
            // 
            this.cumulativeLabel.AutoSize = true;
            this.cumulativeLabel.Dock = System.Windows.Forms.DockStyle.Left;
            this.cumulativeLabel.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.cumulativeLabel.Location = new System.Drawing.Point(4, 2);
            this.cumulativeLabel.Name = "cumulativeLabel";
            this.cumulativeLabel.Padding = new System.Windows.Forms.Padding(0, 5, 0, 0);
            this.cumulativeLabel.Size = new System.Drawing.Size(120, 20);
            this.cumulativeLabel.TabIndex = 0;
            this.cumulativeLabel.Text = "No swaps applied";
            // 
            // undoLastButton
            // 
            this.undoLastButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.undoLastButton.Enabled = false;
            this.undoLastButton.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.undoLastButton.Location = new System.Drawing.Point(604, 3);
            this.undoLastButton.Name = "undoLastButton";
            this.undoLastButton.Size = new System.Drawing.Size(85, 26);
            this.undoLastButton.TabIndex = 1;
            this.undoLastButton.Text = "Undo Last";
            this.undoLastButton.UseVisualStyleBackColor = true;
            this.undoLastButton.Click += new System.EventHandler(this.undoLastButton_Click);
            // 
            // revertToSelectedButton
            // 
            this.revertToSelectedButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.revertToSelectedButton.Enabled = false;
            this.revertToSelectedButton.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.revertToSelectedButton.Location = new System.Drawing.Point(697, 3);
            this.revertToSelectedButton.Name = "revertToSelectedButton";
            this.revertToSelectedButton.Size = new System.Drawing.Size(90, 26);
            this.revertToSelectedButton.TabIndex = 2;
            this.revertToSelectedButton.Text = "Revert to Here";
            this.revertToSelectedButton.UseVisualStyleBackColor = true;
            this.revertToSelectedButton.Click += new System.EventHandler(this.revertToSelectedButton_Click);
            // 
            // manualSwapPanel
            // 
            this.manualSwapPanel.BackColor = System.Drawing.Color.FromArgb(245, 245, 245);
            this.manualSwapPanel.Controls.Add(this.manualSwapSourceLabel);
            this.manualSwapPanel.Controls.Add(this.manualSwapTargetLabel);
            this.manualSwapPanel.Controls.Add(this.manualSwapButton);
            this.manualSwapPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.manualSwapPanel.Location = new System.Drawing.Point(0, 591);
            this.manualSwapPanel.Name = "manualSwapPanel";
            this.manualSwapPanel.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            this.manualSwapPanel.Size = new System.Drawing.Size(800, 35);
            this.manualSwapPanel.TabIndex = 3;
            // 
            // manualSwapSourceLabel
            // 
            this.manualSwapSourceLabel.AutoSize = true;
            this.manualSwapSourceLabel.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.manualSwapSourceLabel.Location = new System.Drawing.Point(8, 9);
            this.manualSwapSourceLabel.Name = "manualSwapSourceLabel";
            this.manualSwapSourceLabel.Size = new System.Drawing.Size(180, 15);
            this.manualSwapSourceLabel.TabIndex = 0;
            this.manualSwapSourceLabel.Text = "Select a string from above";
            // 
            // manualSwapTargetLabel
            // 
            this.manualSwapTargetLabel.AutoSize = true;
            this.manualSwapTargetLabel.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.manualSwapTargetLabel.Location = new System.Drawing.Point(310, 9);
            this.manualSwapTargetLabel.Name = "manualSwapTargetLabel";
            this.manualSwapTargetLabel.Size = new System.Drawing.Size(100, 15);
            this.manualSwapTargetLabel.TabIndex = 1;
            this.manualSwapTargetLabel.Text = "";
            // 
            // manualSwapButton
            // 
            this.manualSwapButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.manualSwapButton.Enabled = false;
            this.manualSwapButton.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.manualSwapButton.Location = new System.Drawing.Point(710, 4);
            this.manualSwapButton.Name = "manualSwapButton";
            this.manualSwapButton.Size = new System.Drawing.Size(80, 26);
            this.manualSwapButton.TabIndex = 2;
            this.manualSwapButton.Text = "Swap";
            this.manualSwapButton.UseVisualStyleBackColor = true;
            this.manualSwapButton.Click += new System.EventHandler(this.manualSwapButton_Click);
            // 
            // mainTabControl
            // 
            this.mainTabControl.Controls.Add(this.l1TabPage);
            this.mainTabControl.Controls.Add(this.l2TabPage);
            this.mainTabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainTabControl.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.mainTabControl.Location = new System.Drawing.Point(0, 35);
            this.mainTabControl.Name = "mainTabControl";
            this.mainTabControl.SelectedIndex = 0;
            this.mainTabControl.TabIndex = 10;
            // 
            // l1TabPage
            // 
            this.l1TabPage.Controls.Add(this.mainSplitContainer);
            this.l1TabPage.Location = new System.Drawing.Point(4, 24);
            this.l1TabPage.Name = "l1TabPage";
            this.l1TabPage.Padding = new System.Windows.Forms.Padding(0);
            this.l1TabPage.Size = new System.Drawing.Size(1076, 598);
            this.l1TabPage.TabIndex = 0;
            this.l1TabPage.Text = "String Inverters";
            this.l1TabPage.UseVisualStyleBackColor = true;
            // 
            // l2TabPage
            // 
            this.l2TabPage.Controls.Add(this.l2SplitContainer);
            this.l2TabPage.Location = new System.Drawing.Point(4, 24);
            this.l2TabPage.Name = "l2TabPage";
            this.l2TabPage.Padding = new System.Windows.Forms.Padding(0);
            this.l2TabPage.Size = new System.Drawing.Size(1076, 598);
            this.l2TabPage.TabIndex = 1;
            this.l2TabPage.Text = "Central Inverters";
            this.l2TabPage.UseVisualStyleBackColor = true;
            // 
            // l2SplitContainer
            // 
            this.l2SplitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.l2SplitContainer.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.l2SplitContainer.Location = new System.Drawing.Point(0, 0);
            this.l2SplitContainer.Name = "l2SplitContainer";
            this.l2SplitContainer.Panel1.Controls.Add(this.l2InverterListView);
            this.l2SplitContainer.Panel1MinSize = 250;
            this.l2SplitContainer.Panel2.Controls.Add(this.l2DetailPanel);
            this.l2SplitContainer.Size = new System.Drawing.Size(1076, 598);
            this.l2SplitContainer.SplitterDistance = 280;
            this.l2SplitContainer.TabIndex = 0;
            // 
            // l2InverterListView
            // 
            this.l2InverterListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
                this.l2ColStatus,
                this.l2ColInv,
                this.l2ColInputs,
                this.l2ColAssigned});
            this.l2InverterListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.l2InverterListView.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.l2InverterListView.FullRowSelect = true;
            this.l2InverterListView.GridLines = true;
            this.l2InverterListView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.l2InverterListView.HideSelection = false;
            this.l2InverterListView.MultiSelect = false;
            this.l2InverterListView.Name = "l2InverterListView";
            this.l2InverterListView.Size = new System.Drawing.Size(280, 598);
            this.l2InverterListView.TabIndex = 0;
            this.l2InverterListView.UseCompatibleStateImageBehavior = false;
            this.l2InverterListView.View = System.Windows.Forms.View.Details;
            this.l2InverterListView.SelectedIndexChanged += new System.EventHandler(this.l2InverterListView_SelectedIndexChanged);
            // 
            // l2ColStatus
            // 
            this.l2ColStatus.Text = "";
            this.l2ColStatus.Width = 24;
            // 
            // l2ColInv
            // 
            this.l2ColInv.Text = "Inv";
            this.l2ColInv.Width = 50;
            // 
            // l2ColInputs
            // 
            this.l2ColInputs.Text = "Inputs";
            this.l2ColInputs.Width = 60;
            // 
            // l2ColAssigned
            // 
            this.l2ColAssigned.Text = "Assigned";
            this.l2ColAssigned.Width = 70;
            // 
            // l2DetailPanel
            // 
            this.l2DetailPanel.Controls.Add(this.l2AssignmentListView);
            this.l2DetailPanel.Controls.Add(this.l2DetailHeader);
            this.l2DetailPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.l2DetailPanel.Location = new System.Drawing.Point(0, 0);
            this.l2DetailPanel.Name = "l2DetailPanel";
            this.l2DetailPanel.Size = new System.Drawing.Size(792, 598);
            this.l2DetailPanel.TabIndex = 0;
            // 
            // l2DetailHeader
            // 
            this.l2DetailHeader.BackColor = System.Drawing.Color.FromArgb(240, 240, 240);
            this.l2DetailHeader.Dock = System.Windows.Forms.DockStyle.Top;
            this.l2DetailHeader.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.l2DetailHeader.Location = new System.Drawing.Point(0, 0);
            this.l2DetailHeader.Name = "l2DetailHeader";
            this.l2DetailHeader.Padding = new System.Windows.Forms.Padding(8, 0, 0, 0);
            this.l2DetailHeader.Size = new System.Drawing.Size(792, 30);
            this.l2DetailHeader.TabIndex = 0;
            this.l2DetailHeader.Text = "Select a central inverter from the list";
            this.l2DetailHeader.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // l2AssignmentListView
            // 
            this.l2AssignmentListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
                this.l2ColL1Num,
                this.l2ColL1Type,
                this.l2ColL1Strings,
                this.l2ColL1Input});
            this.l2AssignmentListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.l2AssignmentListView.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.l2AssignmentListView.FullRowSelect = true;
            this.l2AssignmentListView.GridLines = true;
            this.l2AssignmentListView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.l2AssignmentListView.HideSelection = false;
            this.l2AssignmentListView.Location = new System.Drawing.Point(0, 30);
            this.l2AssignmentListView.Name = "l2AssignmentListView";
            this.l2AssignmentListView.Size = new System.Drawing.Size(792, 568);
            this.l2AssignmentListView.TabIndex = 1;
            this.l2AssignmentListView.UseCompatibleStateImageBehavior = false;
            this.l2AssignmentListView.View = System.Windows.Forms.View.Details;
            // 
            // l2ColL1Num
            // 
            this.l2ColL1Num.Text = "#";
            this.l2ColL1Num.Width = 50;
            // 
            // l2ColL1Type
            // 
            this.l2ColL1Type.Text = "Type";
            this.l2ColL1Type.Width = 120;
            // 
            // l2ColL1Strings
            // 
            this.l2ColL1Strings.Text = "Strings";
            this.l2ColL1Strings.Width = 80;
            // 
            // l2ColL1Input
            // 
            this.l2ColL1Input.Text = "MPPT Input";
            this.l2ColL1Input.Width = 100;
            // 
            // InverterBalancingForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(1084, 661);
            this.Controls.Add(this.mainTabControl);
            this.Controls.Add(this.topPanel);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new System.Drawing.Size(900, 500);
            this.Name = "InverterBalancingForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Branch Inverter Manager";
            this.topPanel.ResumeLayout(false);
            this.topPanel.PerformLayout();
            this.mainTabControl.ResumeLayout(false);
            this.l1TabPage.ResumeLayout(false);
            this.l2TabPage.ResumeLayout(false);
            this.mainSplitContainer.Panel1.ResumeLayout(false);
            this.mainSplitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.mainSplitContainer)).EndInit();
            this.mainSplitContainer.ResumeLayout(false);
            this.rightPanel.ResumeLayout(false);
            this.suggestionsHistorySplit.Panel1.ResumeLayout(false);
            this.suggestionsHistorySplit.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.suggestionsHistorySplit)).EndInit();
            this.suggestionsHistorySplit.ResumeLayout(false);
            this.suggestionsGroupBox.ResumeLayout(false);
            this.historyGroupBox.ResumeLayout(false);
            this.historyButtonPanel.ResumeLayout(false);
            this.historyButtonPanel.PerformLayout();
            this.manualSwapPanel.ResumeLayout(false);
            this.manualSwapPanel.PerformLayout();
            this.l2SplitContainer.Panel1.ResumeLayout(false);
            this.l2SplitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.l2SplitContainer)).EndInit();
            this.l2SplitContainer.ResumeLayout(false);
            this.l2DetailPanel.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
