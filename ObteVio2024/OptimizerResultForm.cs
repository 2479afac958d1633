/*
 * Shows optimizer string sizing results in a resizable Windows Forms dialog inside AutoCAD, and
 * turns a total module count into string, inverter, combiner and DC/AC figures for inverter type A
 * and, when a second result is given, for type B. The constructor reads cached string sizer
 * responses from settings, builds the layout and saves the module and inverter selections. The
 * Shown handler then restores or locks the module count, restores inverter counts and inserts the
 * B panel below panel A. Every count or slider change goes through ArrayModuleCount_TextChanged,
 * whose _updating guard keeps the recalculation from re-entering itself when it moves sliders.
 * Closing the form writes the zone record, then the suggestion settings, then the zone design
 * contract, and each step reads the same slider and text state.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using ObteVio.Properties;
using Newtonsoft.Json;
using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Stringer;
using acApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ObteVio
{
    /// <summary>
    /// Holds one sizing result per inverter type. Panel A always exists after construction, while
    /// panel B exists only after Shown and only when TypeBResult was set before the form was shown.
    /// </summary>
    public class OptimizerResultForm : Form
    {
        /// <summary>
        /// Chooses the bottom bar layout in BuildUI: true gives Recalculate and OK buttons, false
        /// gives a footer note and a Close button. It is fixed for the life of the form.
        /// </summary>
        private readonly bool _leafSolveMode;
        /// <summary>
        /// This is the type A sizing result. Its ModulesPerString and PowerPerString are the
        /// fallbacks whenever _panelA is null, and its SelectedOptimizer is read without a null
        /// check in BuildUI and OnAnySliderChanged.
        /// </summary>
        private OptimizerSizingResult result;
        /// <summary>
        /// An empty value turns off both drawing writes on close: SaveToElectricalZone and
        /// ComputeAndStoreDesignContract each return at once without it.
        /// </summary>
        public string ZoneName { get; set; }
        /// <summary>
        /// A positive value makes the Shown handler hide the pick controls and fill the count box
        /// read-only with this number.
        /// </summary>
        public int ZoneModuleCount { get; set; }
        /// <summary>
        /// Read only in the Shown handler and in OnAnySliderChanged. It must be set before the form
        /// is shown, or no B panel is built.
        /// </summary>
        public OptimizerSizingResult TypeBResult { get; set; }
        private InverterPanelBuilder _panelA;
        private InverterPanelBuilder _panelB;

        private RadioButton pickFromDrawingRadio;
        private RadioButton manualEntryRadio;
        private Button pickFromDrawingButton;
        private Label pickedCountLabel;
        private TextBox arrayModuleCountTextBox;
        private Label arrayStringsLabel;
        private Label arrayInvertersLabel;
        private Label arrayCombinersLabel;
        private Label arrayUtilizationLabel;
        private Panel bottomBar;

        private Label typeBStringsLabel;
        private Label typeBUtilLabel;
        private Label typeBSummaryLabel;
        /// <summary>
        /// Set to true once in the Shown handler after panel B is built, and never reset. Every B
        /// count read elsewhere is forced to 0 while this is false.
        /// </summary>
        private bool typeBActive;
        /// <summary>
        /// The four B inverter figures are parsed in the Shown handler from the saved B inverter
        /// name. They stay 0 when no name is saved, the record is missing or a parse fails, and a
        /// zero typeBInverterAcKw stops the B slider setup and UpdateTypeBMetrics.
        /// </summary>
        private int typeBNumMppts;
        private int typeBTotalDcInputs;
        private double typeBMaxDcPowerKw;
        private double typeBInverterAcKw;
        /// <summary>
        /// Holds B's string length in modules. The constructor seeds it from the cached B response,
        /// and Shown and OnAnySliderChanged overwrite it. GetTypeBModulesPerString reads it only
        /// while _panelB is null.
        /// </summary>
        private int typeBStringLength;
        private FunctionResults typeBFunctionResults;
        /// <summary>
        /// The Y position and card X just below panel A. The Shown handler builds panel B there and
        /// moves every earlier control at or below this Y down by B's height.
        /// </summary>
        private int _typeBExplorerY;
        private int _typeBExplorerCardX;

        private Label moduleAllocationLabel;

        /// <summary>
        /// These are kept as fields only so ReflowLayout can resize or move them when the form
        /// width changes.
        /// </summary>
        private Panel _accentBar;
        private int _cardX;
        private Label _modNameLabel;
        private Label _modStatsLabel;
        private Label _arrayPlanningTitle;
        /// <summary>
        /// Type A inverter figures parsed in BuildUI from the inverter record. A missing record or
        /// a failed parse leaves 0, and a zero cachedInverterAcKw skips slider A setup in
        /// RecalculateArrayPlanning.
        /// </summary>
        private string inverterName;
        private double cachedInverterAcKw;
        private double cachedMaxDcPowerKw;
        private int cachedNumMppts;
        private int cachedTotalDcInputs;
        private bool cachedIsSolarEdge;
        /// <summary>
        /// Module Pmax in watts from the main cached response. 0 means unknown, so
        /// SaveToElectricalZone derives it from per-string power and UpdateTypeBMetrics falls back
        /// to A's string power.
        /// </summary>
        private double cachedModulePmax;

        private static readonly Color BranchBlue = Color.FromArgb(0, 120, 215);
        private static readonly Color SubtleGray = Color.FromArgb(248, 248, 248);
        private static readonly Color TextPrimary = Color.FromArgb(30, 30, 30);
        private static readonly Color TextSecondary = Color.FromArgb(100, 100, 100);
        private static readonly Color CardBorder = Color.FromArgb(228, 228, 228);
        private static readonly Color SuccessGreen = ZalvaBex.GreenOnLight;
        private static readonly Color WarningAmber = Color.FromArgb(200, 140, 0);
        private static readonly Color CautionRed = Color.FromArgb(200, 50, 50);

        public OptimizerResultForm(OptimizerSizingResult result, string moduleName, string inverterName, bool leafSolveMode = false)
        {
            // The given result becomes the A side. Its string length is saved below, and it serves
            // as the fallback wherever panel A is missing.
            this.result = result;
            this.inverterName = inverterName;
            // Must be set before BuildUI, which reads it to choose the bottom bar buttons.
            _leafSolveMode = leafSolveMode;

            // The type B string length is read from the cached B response. The Shown handler
            // overwrites it from TypeBResult when one is given.
            var typeBResponse = ObteVio.Properties.Settings.Default.LastStringSizerResponseB;
            // With no cached B response, typeBStringLength stays 0 until the Shown handler sets
            // it.
            if (!string.IsNullOrEmpty(typeBResponse))
            {
                try
                {
                    // A malformed response is swallowed by the empty catch, so typeBStringLength
                    // keeps 0 and construction carries on.
                    typeBFunctionResults = JsonConvert.DeserializeObject<FunctionResults>(typeBResponse);
                    if (typeBFunctionResults?.simulation_results?.standard != null)
                    {
                        // The cast drops any fraction, so a length of 23.9 becomes 23.
                        typeBStringLength = (int)typeBFunctionResults.simulation_results.standard.string_length;
                    }
                }
                catch { }
            }

            // This is reset to 0 before parsing, so a missing or malformed main response always
            // means unknown Pmax.
            cachedModulePmax = 0;
            var mainResponse = ObteVio.Properties.Settings.Default.LastStringSizerResponse;
            if (!string.IsNullOrEmpty(mainResponse))
            {
                try
                {
                    // Only pmp is taken from the main response. The other fields are read later
                    // from the raw settings string by SaveToElectricalZone.
                    FunctionResults mainFr = JsonConvert.DeserializeObject<FunctionResults>(mainResponse);
                    if (mainFr != null)
                        cachedModulePmax = mainFr.pmp;
                }
                catch { }
            }

            // BuildUI also fills the cached inverter fields and wires the Resize and Shown
            // handlers, so all of these are ready before the form first appears.
            BuildUI(result, moduleName, inverterName);

            // These are saved right away on open, so they persist even if the form closes
            // abnormally.
            Settings.Default.NumPanelsInSequence = result.ModulesPerString;
            // The chosen module and inverter names go to settings together with the string length,
            // and Save persists all three at once.
            Settings.Default.ModuleSelection = moduleName;
            Settings.Default.InverterSelection = inverterName;
            Settings.Default.Save();

            // Attached after BuildUI, because the close handler reads the count box and panel
            // sliders that BuildUI creates.
            FormClosed += OptimizerResultForm_FormClosed;
        }

        /// <summary>
        /// The zone is saved before the settings, and ComputeAndStoreDesignContract runs last. That
        /// last step reads the same slider and text state. It does not depend on the settings
        /// written here.
        /// </summary>
        private void OptimizerResultForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // The zone save takes its own document lock and calls its own DrawingProperties.Save,
            // separate from the settings Save further down.
            SaveToElectricalZone();

            // Save module count and inverter count
            int savedModCount;
            // Only a positive count is stored, so an empty or invalid box keeps the last good
            // value for the next open.
            if (int.TryParse(arrayModuleCountTextBox.Text, out savedModCount) && savedModCount > 0)
                ObteVio.Properties.Settings.Default.LastTotalModuleCount = savedModCount;
            // Panel A can be null only if BuildUI failed to create it. The null checks make the
            // inverter suggestions skip instead of throwing.
            var invSlider = _panelA?.InverterSlider;
            // A disabled slider means no valid module count produced a range, so saved inverter
            // suggestions are left untouched.
            if (invSlider != null && invSlider.Enabled && invSlider.Value > 0)
            {
                // The same A count is stored under both the general key and the A-specific key.
                var invCount = invSlider.Value;
                ObteVio.Properties.Settings.Default.SuggestedInverterCount = invCount;
                ObteVio.Properties.Settings.Default.SuggestedInverterCountA = invCount;

                int totalModules;
                if (int.TryParse(arrayModuleCountTextBox.Text, out totalModules) && totalModules > 0)
                {
                    // The string length comes from panel A's current slider in modules, not from
                    // the original result, so a moved slider is what gets saved.
                    int stringLengthMods = _panelA != null ? _panelA.ModulesPerString : result.ModulesPerString;
                    if (stringLengthMods > 0)
                    {
                        // Strings are rounded up, so a partial last string counts as one. Example:
                        // 1000 modules at 24 per string gives 42 strings.
                        int totalStrings = (int)Math.Ceiling((double)totalModules / stringLengthMods);
                        // These stay 0 unless B is active with at least one inverter, and in that
                        // case they are filled from the planner.
                        int stringsForB = 0;
                        int invCountB = 0;
                        int stringsPerInverter;

                        // Three cases write the type split: B active with inverters, B active with
                        // no inverters, and B off. Only the first asks the planner.
                        if (typeBActive)
                        {
                            // B's count is read straight from its slider with no Enabled check,
                            // unlike A's.
                            invCountB = _panelB?.InverterSlider?.Value ?? 0;
                            if (invCountB > 0)
                            {
                                int modPerStringB = GetTypeBModulesPerString();
                                // The planner gets both inverter counts, both AC ratings and both
                                // string lengths, and it returns whole-string counts for each
                                // type.
                                var alloc = StringSizingAllocationPlanner.DistributeModules(totalModules, invCount, invCountB, cachedInverterAcKw, typeBInverterAcKw, stringLengthMods, modPerStringB);
                                int stringsForA = alloc.StringsForA;
                                stringsForB = alloc.StringsForB;

                                ObteVio.Properties.Settings.Default.SuggestedStringsForTypeB = stringsForB;
                                ObteVio.Properties.Settings.Default.SuggestedStringsForTypeA = stringsForA;
                                ObteVio.Properties.Settings.Default.SuggestedInverterCountB = invCountB;
                                // When the planner puts no strings on A, all strings spread over
                                // the A inverters are used as the fallback.
                                stringsPerInverter = stringsForA > 0
                                    ? (int)Math.Ceiling((double)stringsForA / invCount)
                                    : (int)Math.Ceiling((double)totalStrings / invCount);
                            }
                            else
                            {
                                ObteVio.Properties.Settings.Default.SuggestedStringsForTypeA = totalStrings;
                                ObteVio.Properties.Settings.Default.SuggestedStringsForTypeB = 0;
                                ObteVio.Properties.Settings.Default.SuggestedInverterCountB = 0;
                                stringsPerInverter = (int)Math.Ceiling((double)totalStrings / invCount);
                            }
                        }
                        else
                        {
                            ObteVio.Properties.Settings.Default.SuggestedStringsForTypeA = totalStrings;
                            ObteVio.Properties.Settings.Default.SuggestedStringsForTypeB = 0;
                            ObteVio.Properties.Settings.Default.SuggestedInverterCountB = 0;
                            stringsPerInverter = (int)Math.Ceiling((double)totalStrings / invCount);
                        }

                        // Written in all three cases. The value is the rounded-up number of A
                        // strings per A inverter, so 42 strings on 4 inverters stores 11.
                        ObteVio.Properties.Settings.Default.SuggestedStringsPerInverter = stringsPerInverter;
                    }
                }
            }
            // Runs even when no suggestion changed above. It also persists the combiner
            // suggestions that UpdateInverterSliderMetrics wrote to settings without saving.
            ObteVio.Properties.Settings.Default.Save();

            // The same length the zone save used. The contract step rereads the sliders and count
            // box on its own.
            var finalStringLength = _panelA != null ? _panelA.ModulesPerString : result.ModulesPerString;
            ComputeAndStoreDesignContract(finalStringLength);
        }

        /// <summary>
        /// Computes the per-zone design contract and stores it in the drawing under ZoneName,
        /// replacing any earlier one. It does nothing without a zone, a positive module count and
        /// at least one enabled A inverter. All errors are swallowed so that closing the form never
        /// throws.
        /// </summary>
        private void ComputeAndStoreDesignContract(int finalStringLength)
        {
            if (string.IsNullOrEmpty(ZoneName)) return;

            int totalModules;
            // A null count box is read as "0", which fails the positive check and returns.
            if (!int.TryParse(arrayModuleCountTextBox?.Text ?? "0", out totalModules) || totalModules <= 0) return;

            try
            {
                var invSlider = _panelA?.InverterSlider;
                // A disabled slider counts as no inverters, so the contract is skipped in the same
                // cases where the close handler skips its suggestions.
                int inverterCountA = invSlider != null && invSlider.Enabled ? invSlider.Value : 0;
                if (inverterCountA <= 0) return;

                // B takes part only when it is active and its slider is above 0. Otherwise the B
                // string size and combiner argument are both 0.
                int inverterCountB = typeBActive ? (_panelB?.InverterSlider?.Value ?? 0) : 0;
                int stringSizeB = inverterCountB > 0 ? GetTypeBModulesPerString() : 0;
                // If the inverter record gave no DC input count, 18 is assumed.
                int mpptCount = cachedTotalDcInputs > 0 ? cachedTotalDcInputs : 18;
                // B's total DC input count is what goes into the contract's combiner argument, and
                // only when B has inverters and the count parsed as positive.
                int dcCombinerCount = inverterCountB > 0 && typeBTotalDcInputs > 0 ? typeBTotalDcInputs : 0;

                // When B is unused, A's length is passed as B's string length so the planner never
                // sees a zero length. B's count is 0, so the planner gives everything to A.
                int plannerStringSizeB = stringSizeB > 0 ? stringSizeB : finalStringLength;

                var alloc = StringSizingAllocationPlanner.DistributeModules(
                    totalModules, inverterCountA, inverterCountB,
                    cachedInverterAcKw, typeBInverterAcKw,
                    finalStringLength, plannerStringSizeB);

                // The Modules* fields are passed where the Compute arguments name strings, so the
                // contract receives module counts in those slots.
                int stringsForA = inverterCountB > 0 ? alloc.ModulesForA : totalModules;
                int stringsForB = inverterCountB > 0 ? alloc.ModulesForB : 0;

                // This repeats the assignment above. It keeps A at the full module count whenever
                // B has no inverters.
                if (inverterCountB <= 0)
                {
                    stringsForA = totalModules;
                    stringsForB = 0;
                }

                // Arguments are positional: A's string length, A's DC inputs and A's inverter
                // count come first, then B's string size, B's combiner figure, B's inverter count
                // and B's share.
                var contract = ZoneDesignContract.Compute(
                    ZoneName, totalModules, cachedIsSolarEdge,
                    finalStringLength, mpptCount, inverterCountA,
                    stringsForA, stringSizeB, dcCombinerCount,
                    inverterCountB, stringsForB);

                // Checked before taking the lock. With no active drawing, nothing is written or
                // printed.
                var doc = acApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return;

                // The document must be locked because this runs from a modeless form event outside
                // a command context.
                using (doc.LockDocument())
                {
                    // A new DrawingProperties is made inside the lock, so the read and the Save
                    // below both happen while the document is locked.
                    var dp = new DrawingProperties();
                    if (dp.Default == null) return;

                    // The dictionary is created on first use, so the first contract in a drawing
                    // gets a fresh map.
                    if (dp.Default.DesignContracts == null)
                        dp.Default.DesignContracts = new Dictionary<string, ZoneDesignContract>();

                    // The zone name is the key, so reopening and closing the form for the same
                    // zone replaces its contract rather than adding one.
                    dp.Default.DesignContracts[ZoneName] = contract;
                    dp.Save();
                }

                // The summary is printed after the lock is released, and only when every step
                // above succeeded.
                var ed = doc?.Editor;
                ed?.WriteMessage("\n" + contract.ToSummary() + "\n");
            }
            catch { }
        }

        /// <summary>
        /// Writes string length, inverter counts, module split and DC/AC ratios into the matching
        /// electrical zone, matched by name without regard to case. The zone's ratio and split
        /// fields are zeroed first, so a failed precondition leaves zeros rather than stale values.
        /// </summary>
        private void SaveToElectricalZone()
        {
            if (string.IsNullOrEmpty(ZoneName)) return;

            try
            {
                var doc = acApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return;

                using (doc.LockDocument())
                {
                    var dp = new DrawingProperties();
                    // With no zones list, or no zone whose name matches below, the method returns
                    // and writes nothing.
                    if (dp.Default?.ElectricalZones == null) return;

                    var zone = dp.Default.ElectricalZones.FirstOrDefault(z => 
                        string.Equals(z.Name, ZoneName, StringComparison.OrdinalIgnoreCase));
                    if (zone == null) return;

                    // Both lengths are in modules. B's comes from GetTypeBModulesPerString, which
                    // falls back to A's length when B has no length of its own.
                    var stringsPerStringLength = _panelA != null ? _panelA.ModulesPerString : result.ModulesPerString;
                    var stringsPerStringLengthB = GetTypeBModulesPerString();

                    var invSlider = _panelA?.InverterSlider;
                    // A disabled A slider is stored as 0 inverters, and that same 0 later stops
                    // the module split and ratio calculation.
                    var invCountA = invSlider != null && invSlider.Enabled ? invSlider.Value : 0;
                    var invCountB = typeBActive ? (_panelB?.InverterSlider?.Value ?? 0) : 0;

                    // String length and inverter counts are written before the ratio preconditions
                    // are checked, so they are stored even when the ratios stay 0.
                    zone.PanelsInSequence = stringsPerStringLength;
                    zone.InverterCountA = invCountA;
                    if (typeBActive)
                    {
                        zone.InverterCountB = invCountB;
                        // A null B selection in settings is stored as an empty name rather than
                        // null.
                        zone.InverterModelNameB = Settings.Default.InverterSelectionB ?? "";
                        zone.PanelsInSequenceB = stringsPerStringLengthB;
                    }
                    else
                    {
                        zone.InverterCountB = 0;
                        zone.InverterModelNameB = "";
                        zone.PanelsInSequenceB = 0;
                        // With B off, A's string length stands in for B so the planner call below
                        // stays valid. invCountB is 0 here, so everything goes to A.
                        stringsPerStringLengthB = stringsPerStringLength;
                    }

                    zone.ModulesForA = 0;
                    zone.ModulesForB = 0;
                    zone.DcAcRatio = 0;
                    zone.DcAcRatioA = 0;
                    zone.DcAcRatioB = 0;

                    // Pmax comes from the cached string sizer response. Failing that, it is
                    // derived as per-string power over modules per string, for example 9600 W / 24
                    // = 400 W.
                    double modulePmax = cachedModulePmax;
                    // With no cached Pmax and no usable per-string power, modulePmax stays 0 and
                    // the ratio block below is skipped.
                    if (modulePmax <= 0 && stringsPerStringLength > 0 && result.PowerPerString > 0)
                        modulePmax = result.PowerPerString / stringsPerStringLength;

                    int totalModules;
                    // All of these must hold before any split is stored: known Pmax, known A AC
                    // rating, at least one A inverter, and a positive typed module count. If any
                    // fails, the zeros set above remain.
                    if (modulePmax > 0 && cachedInverterAcKw > 0 && invCountA > 0 &&
                        int.TryParse(arrayModuleCountTextBox.Text, out totalModules) && totalModules > 0)
                    {
                        // Same split rule as the live metrics, so the stored ModulesForA and
                        // ModulesForB match what the form showed.
                        var alloc = StringSizingAllocationPlanner.DistributeModules(totalModules, invCountA, invCountB, cachedInverterAcKw, typeBInverterAcKw, stringsPerStringLength, stringsPerStringLengthB);
                        // With no B inverters, A's share is the full typed count, not the
                        // planner's rounded whole-string figure.
                        int modulesForA = invCountB > 0 ? alloc.ModulesForA : totalModules;
                        int modulesForB = invCountB > 0 ? alloc.ModulesForB : 0;

                        zone.ModulesForA = modulesForA;
                        zone.ModulesForB = modulesForB;

                        // DC kW = modules × Pmax(W) / 1000. Example: 480 modules × 400 W = 192 kW,
                        // and on 2 × 80 kW AC that is a ratio of 1.20.
                        double aDcKw = modulesForA * modulePmax / 1000.0;
                        double bDcKw = modulesForB * modulePmax / 1000.0;
                        // aRatio and bRatio hold each type's total AC kW, such as 2 × 80 = 160.
                        // They are the divisors for the per-type and system ratios.
                        double aRatio = invCountA * cachedInverterAcKw;
                        double bRatio = invCountB * typeBInverterAcKw;

                        // A ratio is 0 whenever its type has no installed AC, so an unused B gets
                        // 0 rather than a division by zero.
                        zone.DcAcRatioA = aRatio > 0 ? aDcKw / aRatio : 0;
                        zone.DcAcRatioB = bRatio > 0 ? bDcKw / bRatio : 0;

                        // The system ratio weighs both types by their AC capacity. It is not an
                        // average of DcAcRatioA and DcAcRatioB.
                        double totalRatio = aRatio + bRatio;
                        zone.DcAcRatio = totalRatio > 0 ? (aDcKw + bDcKw) / totalRatio : 0;
                    }

                    // Written whether or not the ratio block ran. The zone keeps the raw cached
                    // response text and the names chosen on this open.
                    zone.StringSizerResponse = Settings.Default.LastStringSizerResponse ?? "";
                    zone.ModuleName = Settings.Default.ModuleSelection ?? "";
                    zone.InverterModelName = inverterName ?? "";
                    zone.OptimizerModelName = result.SelectedOptimizer?.Model ?? "";
                    // A new version label is taken on every save, including every close of this
                    // form.
                    zone.StringSizerOutputLabel = StringSizerOutputConfig.NextVersionLabel(ZoneName);

                    // Saves the zone changes while the document lock from the using block is still
                    // held.
                    dp.Save();
                }
            }
            catch { }
        }

        private void BuildUI(OptimizerSizingResult r, string moduleName, string inverterName)
        {
            // Paired with ResumeLayout(false) at the end of this method. The Shown handler runs
            // later, outside this suspended span.
            SuspendLayout();

            Text = "Branch - Optimizer String Size Results";
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = true;
            MinimizeBox = false;
            // An initial size only. The height is replaced later from the laid-out content, and
            // the width drives every column calculation below.
            ClientSize = new Size(750, 680);
            MinimumSize = new Size(770, 400);
            AutoScroll = true;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9.5f);
            // Sizes are laid out for 96 DPI, and Windows Forms scales them by the ratio of the
            // screen DPI to this base.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);

            // Spans the full client width. ReflowLayout keeps its width equal to the form width on
            // resize.
            _accentBar = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(ClientSize.Width, 6),
                BackColor = BranchBlue
            };
            Controls.Add(_accentBar);

            int marginLeft = 16;
            int startY = 14;
            // Two cards share each row with a 12 px gap. At the initial 750 px width, pageW is 750
            // − 32 = 718, colW is (718 − 12) / 2 = 353, and the second column starts at 16 + 353 +
            // 12 = 381.
            int pageW = ClientSize.Width - (marginLeft * 2);
            _cardX = marginLeft;

            int gap = 12;
            int colW = (pageW - gap) / 2;
            int col2X = marginLeft + colW + gap;
            int rowY = startY;
            // Each column tracks its own Y, because the optimizer card and the power card can have
            // different row counts.
            int col1Y = rowY;
            int col2Y = rowY;

            var optHeader = CreateCardTitle("Optimizer", marginLeft, col1Y, colW);
            Controls.Add(optHeader);
            col1Y += 28;
            // Each AddSpecRow call adds a label and value pair and returns the next Y, 22 px
            // lower, with a 130 px label column.
            col1Y = AddSpecRow("Model", r.SelectedOptimizer.FullOptimizerName, marginLeft, col1Y, colW, 130);
            col1Y = AddSpecRow("Family", GetFamilyLabel(r.SelectedOptimizer.Family), marginLeft, col1Y, colW, 130);
            col1Y = AddSpecRow("Max Input Power", r.SelectedOptimizer.MaxInputPower.ToString("F0") + " W", marginLeft, col1Y, colW, 130);
            col1Y = AddSpecRow("Max Input Isc", r.SelectedOptimizer.MaxInputIsc.ToString("F1") + " A", marginLeft, col1Y, colW, 130);
            col1Y = AddSpecRow("Modules/Opt", r.SelectedOptimizer.ModulesPerOptimizer.ToString(), marginLeft, col1Y, colW, 130);
            // The fixed-voltage row appears only when the optimizer reports a positive output
            // voltage.
            if (r.SelectedOptimizer.OutputVoltage > 0)
                col1Y = AddSpecRow("String Voltage", r.SelectedOptimizer.OutputVoltage.ToString("F0") + " Vdc (fixed)", marginLeft, col1Y, colW, 130);
            if (!string.IsNullOrEmpty(r.SelectedOptimizer.DatasheetUrl))
            {
                var dsLink = new LinkLabel
                {
                    Text = "View datasheet (PDF)",
                    Location = new Point(marginLeft + 10, col1Y),
                    Size = new Size(colW - 20, 18),
                    Font = new Font("Segoe UI", 8.5f),
                    LinkColor = BranchBlue,
                    TextAlign = ContentAlignment.MiddleLeft
                };
                // The URL is copied to a local before the lambda captures it, so the click handler
                // does not reach back into the result object.
                string url = r.SelectedOptimizer.DatasheetUrl;
                dsLink.LinkClicked += (s, ev) =>
                {
                    // Opening goes through the shell only when ExternalLinkPolicy returns a
                    // launchable URL. If it does not, the click does nothing.
                    if (ExternalLinkPolicy.TryGetLaunchableHttpUrl(url, out var safeUrl))
                        Process.Start(new ProcessStartInfo(safeUrl) { UseShellExecute = true });
                };
                Controls.Add(dsLink);
                col1Y += 20;
            }

            var powerHeader = CreateCardTitle("Power Summary", col2X, col2Y, colW);
            Controls.Add(powerHeader);
            col2Y += 28;
            // The power rows appear only when the result has a positive maximum string length, so
            // the power card can be just its title.
            if (r.MaxStringLength > 0)
            {
                col2Y = AddSpecRow("Power/String", string.Format("{0:F1} kW", r.PowerPerString / 1000.0), col2X, col2Y, colW, 130);
                col2Y = AddSpecRow("Max Connected", string.Format("{0:F1} kW", r.ConnectedPowerPerString / 1000.0), col2X, col2Y, colW, 130);
                col2Y = AddSpecRow("Continuous Limit", string.Format("{0:F0} kW", r.SelectedOptimizer.MaxContinuousPowerPerString / 1000.0), col2X, col2Y, colW, 130);
                col2Y = AddSpecRow("Connected Limit", string.Format("{0:F0} kW", r.SelectedOptimizer.MaxConnectedPowerPerString / 1000.0), col2X, col2Y, colW, 130);
            }

            // The next full-width card starts 8 px below whichever column ended lower.
            rowY = Math.Max(col1Y, col2Y) + 8;

            var vocHeader = CreateCardTitle("Traditional Voc Reference", marginLeft, rowY, pageW);
            Controls.Add(vocHeader);
            rowY += 28;
            // Shows the traditional string length as a greyed reference only. No calculation in
            // this form reads it.
            var refNote = new Label
            {
                Text = string.Format("{0} modules (NEC 690.7 - not applicable for optimizer systems)",
                    r.TraditionalStringLength),
                Location = new Point(marginLeft + 10, rowY),
                Size = new Size(pageW - 20, 20),
                Font = new Font("Segoe UI", 9f, FontStyle.Italic),
                ForeColor = Color.FromArgb(180, 180, 180)
            };
            Controls.Add(refNote);
            rowY += 28;

            // One tooltip instance serves both module labels, with a 15 second display time.
            var tooltip = new ToolTip { AutoPopDelay = 15000, InitialDelay = 300, ReshowDelay = 200, IsBalloon = false };

            var moduleHeader = CreateCardTitle("Module", marginLeft, rowY, pageW);
            Controls.Add(moduleHeader);
            rowY += 22;
            // May return null. In that case the stats line is empty and no tooltip or datasheet
            // link is added.
            var mod = DBUtils.GetModuleFromDB(moduleName);
            // The module name is shown with underscores turned into spaces, while the tooltip
            // below keeps the raw name.
            _modNameLabel = new Label
            {
                Text = moduleName.Replace('_', ' '),
                Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
                ForeColor = TextPrimary,
                Location = new Point(marginLeft + 10, rowY),
                Size = new Size(pageW - 20, 16),
                AutoEllipsis = true
            };
            Controls.Add(_modNameLabel);
            rowY += 18;

            // Gives watts, open-circuit volts and max-power current on one line.
            var modStats = mod != null ? string.Format("{0}W | {1:F1}V | {2:F1}A", mod.Pmax, mod.Voc, mod.IpMax) : "";
            _modStatsLabel = new Label
            {
                Text = modStats,
                Font = new Font("Segoe UI", 7f),
                ForeColor = BranchBlue,
                Location = new Point(marginLeft + 10, rowY),
                Size = new Size(pageW - 20, 14),
                AutoEllipsis = true
            };
            Controls.Add(_modStatsLabel);
            rowY += 16;

            if (mod != null)
            {
                var modTip = string.Format(
                    "{0}\n\n  Pmax:   {1} W\n  Voc:    {2:F2} V\n  Vmp:    {3:F2} V\n  Imp:    {4:F2} A\n  BVoc:   {5:F3} %/°C",
                    moduleName, mod.Pmax, mod.Voc, mod.VpMax, mod.IpMax, mod.BVoc);
                tooltip.SetToolTip(_modNameLabel, modTip);
                tooltip.SetToolTip(_modStatsLabel, modTip);

                if (!string.IsNullOrEmpty(mod.DatasheetUrl))
                {
                    var modDs = new LinkLabel
                    {
                        Text = "Datasheet",
                        Location = new Point(marginLeft + 10, rowY),
                        AutoSize = true,
                        Font = new Font("Segoe UI", 7f),
                        LinkColor = BranchBlue
                    };
                    // Copied to a local for the same capture reason as the optimizer link.
                    string modUrl = mod.DatasheetUrl;
                    modDs.LinkClicked += (s, ev) =>
                    {
                        if (ExternalLinkPolicy.TryGetLaunchableHttpUrl(modUrl, out var safeUrl))
                            Process.Start(new ProcessStartInfo(safeUrl) { UseShellExecute = true });
                    };
                    Controls.Add(modDs);
                }
            }
            // Moves past the datasheet row height even when no link was added, so the layout below
            // does not depend on the link.
            rowY += 18;

            // Panel A is built first. The B panel is inserted later, at _typeBExplorerY, in the
            // Shown handler, and every control at or below that Y is pushed down.
            _panelA = new InverterPanelBuilder(r, inverterName, 'A');
            // Build adds panel A's controls to this form and advances rowY past them.
            _panelA.Build(this, marginLeft, ref rowY);
            // Both slider events of panel A lead to OnAnySliderChanged, which saves the string
            // length and reruns the planning through the guarded handler.
            _panelA.StringSliderChanged += delegate { OnAnySliderChanged(); };
            _panelA.InverterSliderChanged += delegate { OnAnySliderChanged(); };

            _typeBExplorerY = rowY;
            _typeBExplorerCardX = marginLeft;

            // Inverter fields arrive as strings. A failed parse leaves 0, which turns off slider
            // setup and the ratios that depend on it.
            var inv = DBUtils.GetInverterFromDB(inverterName);
            if (inv != null)
            {
                // Each parse treats a null field as "0". A failed parse sets its out field to 0.
                int.TryParse(inv.numMpptTrackers ?? "0", out cachedNumMppts);
                int.TryParse(inv.DCInputers ?? "0", out cachedTotalDcInputs);
                double.TryParse(inv.maxDCPower ?? "0", out cachedMaxDcPowerKw);
                double.TryParse(inv.maxACPower ?? "0", out cachedInverterAcKw);
                // The flag switches the DC/AC target in RecalculateArrayPlanning and the ratio
                // classification in UpdateInverterSliderMetrics.
                cachedIsSolarEdge = inv.solarEdgeOptimized;
            }

            _arrayPlanningTitle = CreateCardTitle("Array Planning", marginLeft, rowY, pageW);
            Controls.Add(_arrayPlanningTitle);
            rowY += 24;

            var modLabel = new Label { Text = "Total Modules:", Location = new Point(marginLeft + 10, rowY + 2), Size = new Size(100, 18), Font = new Font("Segoe UI", 9f), ForeColor = TextSecondary };
            Controls.Add(modLabel);

            // Pick mode starts checked, so the count box is created hidden and the pick button and
            // count label are shown instead.
            pickFromDrawingRadio = new RadioButton { Text = "Pick from Drawing", Font = new Font("Segoe UI", 7.5f), Location = new Point(marginLeft + 115, rowY + 1), AutoSize = true, Checked = true };
            pickFromDrawingRadio.CheckedChanged += ModuleCountMode_Changed;
            Controls.Add(pickFromDrawingRadio);
            // Both radios use the same handler, which reads only the pick radio's state.
            manualEntryRadio = new RadioButton { Text = "Manual", Font = new Font("Segoe UI", 7.5f), Location = new Point(marginLeft + 255, rowY + 1), AutoSize = true };
            manualEntryRadio.CheckedChanged += ModuleCountMode_Changed;
            Controls.Add(manualEntryRadio);
            rowY += 24;

            pickFromDrawingButton = new Button
            {
                Text = "△ Pick Layer",
                Font = new Font("Segoe UI", 8f),
                Size = new Size(80, 24),
                Location = new Point(marginLeft + 115, rowY - 2),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                BackColor = Color.White,
                ForeColor = BranchBlue
            };
            pickFromDrawingButton.FlatAppearance.BorderColor = BranchBlue;
            // Picking hides this form while the user selects in the drawing, then fills the count
            // box with the result.
            pickFromDrawingButton.Click += PickModulesFromDrawing_Click;
            Controls.Add(pickFromDrawingButton);

            // Its Tag later holds the last picked count as an int, which manual mode copies into
            // the count box.
            pickedCountLabel = new Label { Text = "", Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = TextPrimary, Location = new Point(marginLeft + 201, rowY), AutoSize = true };
            Controls.Add(pickedCountLabel);

            // Sits where the pick button sits. Only one of the two is visible at a time, depending
            // on the mode.
            arrayModuleCountTextBox = new TextBox { Location = new Point(marginLeft + 115, rowY - 2), Size = new Size(70, 22), Font = new Font("Segoe UI", 9f), Text = "", Visible = false };
            // Every text change, typed, picked or restored, reruns the planning through the
            // reentrancy guard.
            arrayModuleCountTextBox.TextChanged += ArrayModuleCount_TextChanged;
            Controls.Add(arrayModuleCountTextBox);

            // The strings label starts 340 px in and takes the rest of the page width.
            arrayStringsLabel = CreateMetricLabel(marginLeft + 340, rowY + 2, pageW - 350);
            Controls.Add(arrayStringsLabel);
            rowY += 28;

            // Placed right-aligned, 100 px wide at the page's right edge. ReflowLayout moves it
            // rather than resizing it.
            arrayInvertersLabel = CreateMetricLabel(marginLeft + pageW - 100, rowY + 2, 100);
            arrayInvertersLabel.Font = new Font("Segoe UI", 8.5f);
            arrayInvertersLabel.ForeColor = TextSecondary;
            Controls.Add(arrayInvertersLabel);
            rowY += 24;
            arrayCombinersLabel = CreateMetricLabel(marginLeft + 10, rowY, pageW - 20);
            Controls.Add(arrayCombinersLabel);
            rowY += 22;
            arrayUtilizationLabel = CreateMetricLabel(marginLeft + 10, rowY, pageW - 20);
            Controls.Add(arrayUtilizationLabel);
            rowY += 26;

            // The three B labels are laid out now but stay hidden until the Shown handler builds
            // panel B.
            typeBStringsLabel = CreateMetricLabel(marginLeft + 10, rowY, pageW - 20);
            typeBStringsLabel.Visible = false;
            Controls.Add(typeBStringsLabel);
            rowY += 22;
            typeBUtilLabel = CreateMetricLabel(marginLeft + 10, rowY, pageW - 20);
            typeBUtilLabel.Visible = false;
            Controls.Add(typeBUtilLabel);
            rowY += 22;

            typeBSummaryLabel = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = TextPrimary,
                Location = new Point(marginLeft + 10, rowY),
                Size = new Size(pageW - 20, 18),
                Visible = false
            };
            Controls.Add(typeBSummaryLabel);
            rowY += 22;

            // Shown only while B has at least one inverter, and RecalculateArrayPlanning sets that
            // visibility.
            moduleAllocationLabel = new Label
            {
                Text = "",
                Location = new Point(marginLeft + 10, rowY),
                Size = new Size(pageW - 20, 18),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = TextPrimary,
                Visible = false
            };
            Controls.Add(moduleAllocationLabel);
            rowY += 22;

            // The content height. The bottom bar starts here, and the form height is this plus the
            // bar's 50 px.
            var formHeight = rowY + 8;

            // Its Top equals formHeight, which is at or below the B insertion Y, so the Shown
            // handler moves it down along with the other lower controls.
            bottomBar = new Panel
            {
                Location = new Point(0, formHeight),
                Size = new Size(ClientSize.Width, 50),
                BackColor = SubtleGray
            };
            Controls.Add(bottomBar);

            // The right-anchored buttons keep their distance from the bar's right edge when the
            // bar widens.
            if (_leafSolveMode)
            {
                var solveBtn = new Button
                {
                    Text = "Recalculate",
                    Location = new Point(bottomBar.Width - 230, 9),
                    Size = new Size(100, 32),
                    Anchor = AnchorStyles.Top | AnchorStyles.Right,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 9f),
                    ForeColor = TextSecondary,
                    Cursor = Cursors.Hand
                };
                solveBtn.FlatAppearance.BorderColor = Color.LightGray; 
                solveBtn.Click += delegate 
                {
                    // The string sizer command runs first. Close is called after it returns, which
                    // raises FormClosed and its saves.
                    var cmds = new ObteVioCommands();
                    cmds.StringSizer(); 
                    this.Close(); 
                };
                bottomBar.Controls.Add(solveBtn);

                var okBtn = new Button
                {
                    Text = "OK",
                    Location = new Point(bottomBar.Width - 120, 9),
                    Size = new Size(100, 32),
                    Anchor = AnchorStyles.Top | AnchorStyles.Right,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                    BackColor = BranchBlue,
                    ForeColor = Color.White,
                    Cursor = Cursors.Hand
                };
                okBtn.FlatAppearance.BorderSize = 0;
                okBtn.FlatAppearance.MouseOverBackColor = Color.FromArgb(0, 100, 185);
                // OK only closes. Everything is saved by the FormClosed handler.
                okBtn.Click += delegate { Close(); };
                bottomBar.Controls.Add(okBtn);
                // Pressing Enter triggers OK. In the non-solve layout no AcceptButton is set.
                AcceptButton = okBtn;
            }
            else
            {
                var footerNote = new Label
                {
                    Text = "String sizing based on optimizer datasheet constraints, not NEC 690.7(A) voltage limits.",
                    Location = new Point(16, 16),
                    Size = new Size(500, 18),
                    Font = new Font("Segoe UI", 8f, FontStyle.Italic),
                    ForeColor = TextSecondary
                };
                bottomBar.Controls.Add(footerNote);

                var closeBtn = new Button
                {
                    Text = "Close",
                    Location = new Point(bottomBar.Width - 120, 9),
                    Size = new Size(100, 32),
                    Anchor = AnchorStyles.Top | AnchorStyles.Right,
                    Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                    BackColor = BranchBlue,
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat
                };
                closeBtn.FlatAppearance.BorderSize = 0;
                // Like OK, this only closes, and the close handler does the saving.
                closeBtn.Click += delegate { Close(); };
                bottomBar.Controls.Add(closeBtn);
            }

            // The width stays the same and the height fits the content plus the bottom bar. Shown
            // grows it again if panel B is added.
            ClientSize = new Size(ClientSize.Width, formHeight + 50);
            // Lets the form scroll when it is resized smaller than its content.
            AutoScrollMinSize = new Size(0, formHeight + 50);

            // Only widths and right-aligned positions change on resize. Heights and vertical
            // positions are fixed once laid out.
            Resize += delegate { ReflowLayout(); };

            // This runs once the form is visible. A zone's module count takes priority and is
            // locked read-only. Otherwise the last saved count is restored. Setting the text fires
            // the recalculation.
            Shown += delegate
            {
                if (ZoneModuleCount > 0)
                {
                    pickFromDrawingRadio.Visible = false;
                    manualEntryRadio.Visible = false;
                    pickFromDrawingButton.Visible = false;
                    pickedCountLabel.Visible = false;
                    arrayModuleCountTextBox.Visible = true;
                    // Setting the text raises TextChanged, which runs RecalculateArrayPlanning and
                    // sets slider A's range before the saved inverter count is checked below.
                    arrayModuleCountTextBox.Text = ZoneModuleCount.ToString();
                    arrayModuleCountTextBox.ReadOnly = true;
                    arrayModuleCountTextBox.BackColor = Color.FromArgb(245, 245, 245);
                }
                else
                {
                    // Used only when no zone count is given. A saved value of 0 leaves the box
                    // empty, and slider A stays disabled.
                    var savedModCount = ObteVio.Properties.Settings.Default.LastTotalModuleCount;
                    if (savedModCount > 0)
                        arrayModuleCountTextBox.Text = savedModCount.ToString();
                }

                var aSlider = _panelA?.InverterSlider;
                var savedInvCount = ObteVio.Properties.Settings.Default.SuggestedInverterCount;
                // The saved count is applied only when it fits the slider range set by the
                // recalculation just fired. Otherwise the slider's own suggestion is kept.
                if (savedInvCount > 0 && aSlider != null && aSlider.Enabled && savedInvCount >= aSlider.Minimum && savedInvCount <= aSlider.Maximum)
                {
                    // Changing the value raises the slider event, which recalculates with the
                    // restored count.
                    aSlider.Value = savedInvCount;
                }

                if (TypeBResult != null)
                {
                    // An empty name still builds panel B, but B's inverter figures stay 0, so the
                    // B slider range and B metrics are not set.
                    var savedInvBName = ObteVio.Properties.Settings.Default.InverterSelectionB ?? "";
                    int typeBY = _typeBExplorerY;
                    int typeBX = _typeBExplorerCardX;

                    // This snapshot separates existing controls from those panel B adds, so only
                    // the existing ones are shifted down by B's height.
                    var mainControls = new System.Collections.Generic.HashSet<Control>();
                    foreach (Control c in Controls) mainControls.Add(c);

                    int typeBCardH = 0;
                    _panelB = new InverterPanelBuilder(TypeBResult, savedInvBName, 'B');
                    int beforeBuild = typeBY;
                    // Build adds B's controls at the insertion point and moves typeBY down past
                    // them, so the difference is B's height.
                    _panelB.Build(this, typeBX, ref typeBY);
                    typeBCardH = typeBY - beforeBuild;

                    _panelB.StringSliderChanged += delegate { OnAnySliderChanged(); };
                    _panelB.InverterSliderChanged += delegate { OnAnySliderChanged(); };

                    // Controls not in the snapshot are B's own and keep their place. Earlier
                    // controls above the insertion Y, such as panel A, stay where they are.
                    foreach (Control c in Controls)
                    {
                        if (mainControls.Contains(c) && c.Top >= _typeBExplorerY)
                            c.Top += typeBCardH;
                    }
                    // The form and its scroll area grow by exactly B's height, which keeps the
                    // bottom bar visible.
                    ClientSize = new Size(ClientSize.Width, ClientSize.Height + typeBCardH);
                    AutoScrollMinSize = new Size(0, ClientSize.Height);

                    typeBStringsLabel.Visible = true;
                    typeBUtilLabel.Visible = true;
                    typeBSummaryLabel.Visible = true;
                    // typeBActive is set only after panel B exists. Recalculations fired earlier
                    // ignore B.
                    typeBActive = true;

                    // B's inverter figures are read only after typeBActive is set, so
                    // typeBInverterAcKw is still 0 for any recalculation raised before this point.
                    if (!string.IsNullOrEmpty(savedInvBName))
                    {
                        var invBData = DBUtils.GetInverterFromDB(savedInvBName);
                        if (invBData != null)
                        {
                            int.TryParse(invBData.numMpptTrackers ?? "0", out typeBNumMppts);
                            int.TryParse(invBData.DCInputers ?? "0", out typeBTotalDcInputs);
                            double.TryParse(invBData.maxDCPower ?? "0", out typeBMaxDcPowerKw);
                            double.TryParse(invBData.maxACPower ?? "0", out typeBInverterAcKw);
                        }

                    }

                    var bSlider = _panelB?.InverterSlider;
                    // Restored only when a recalculation has already enabled slider B. With no B
                    // inverter figures, the slider is never enabled, and this is skipped.
                    var savedInvCountB = ObteVio.Properties.Settings.Default.SuggestedInverterCountB;
                    // Unlike A, this does not check the slider minimum. The minimum is set to 0 by
                    // the recalculation.
                    if (savedInvCountB > 0 && bSlider != null && bSlider.Enabled && savedInvCountB <= bSlider.Maximum)
                    {
                        bSlider.Value = savedInvCountB;
                    }
                    // The B string length is in modules, meaning optimizers per string times
                    // modules per optimizer.
                    typeBStringLength = TypeBResult.RecommendedStringLength * TypeBResult.SelectedOptimizer.ModulesPerOptimizer;
                }
            };

            ResumeLayout(false);
        }

        /// <summary>
        /// Every slider change on either panel comes here, so the saved string length always
        /// follows panel A's string slider.
        /// </summary>
        private void OnAnySliderChanged()
        {
            if (_panelA?.StringSlider != null)
            {
                var modPerStr = _panelA.StringSlider.Value;
                // Read without a null check, so the A result must carry a selected optimizer.
                var modPerOpt = result.SelectedOptimizer.ModulesPerOptimizer;
                // The string slider counts optimizers, so it is converted to modules for the saved
                // sequence length. Example: 12 × 2 = 24.
                ObteVio.Properties.Settings.Default.NumPanelsInSequence = modPerStr * modPerOpt;
                // Saved on every slider move, not only on close.
                ObteVio.Properties.Settings.Default.Save();
            }
            if (_panelB?.StringSlider != null && TypeBResult != null)
            {
                // Keeps the cached B length in modules in line with B's slider, counted as
                // optimizers times modules per optimizer.
                typeBStringLength = _panelB.StringSlider.Value * TypeBResult.SelectedOptimizer.ModulesPerOptimizer;
            }
            // With an empty count box nothing is recalculated, and the metric labels keep their
            // last text.
            if (arrayModuleCountTextBox != null && !string.IsNullOrEmpty(arrayModuleCountTextBox.Text))
                ArrayModuleCount_TextChanged(arrayModuleCountTextBox, EventArgs.Empty);
        }

        /// <summary>
        /// True only while a recalculation is running. Nested calls return at once.
        /// </summary>
        private bool _updating;
        /// <summary>
        /// The reentrancy guard matters because the recalculation sets slider values. Those fire
        /// slider events, which call back into this handler.
        /// </summary>
        private void ArrayModuleCount_TextChanged(object sender, EventArgs e)
        {
            if (_updating) return;
            _updating = true;
            // The finally block clears the guard even when the recalculation throws, so later
            // edits still recalculate.
            try { RecalculateArrayPlanning(); }
            finally { _updating = false; }
        }

        private void ReflowLayout()
        {
            var w = ClientSize.Width;
            // Uses the left margin saved in BuildUI on both sides, the same rule as the initial
            // layout.
            var pageW = w - (_cardX * 2);

            if (_accentBar != null) _accentBar.Width = w;
            if (_modNameLabel != null) _modNameLabel.Width = pageW - 20;
            if (_modStatsLabel != null) _modStatsLabel.Width = pageW - 20;

            // Each panel resizes its own controls to the new form width.
            _panelA?.Reflow(w);
            _panelB?.Reflow(w);

            if (_arrayPlanningTitle != null) _arrayPlanningTitle.Width = pageW;
            // Keeps the 350 px offset used when the strings label was created at x + 340.
            if (arrayStringsLabel != null) arrayStringsLabel.Width = pageW - 350;
            // Only the X position changes. The label keeps its 100 px width and its row.
            if (arrayInvertersLabel != null) arrayInvertersLabel.Location = new Point(_cardX + pageW - 100, arrayInvertersLabel.Top);
            if (arrayCombinersLabel != null) arrayCombinersLabel.Width = pageW - 20;
            if (arrayUtilizationLabel != null) arrayUtilizationLabel.Width = pageW - 20;
            if (typeBStringsLabel != null) typeBStringsLabel.Width = pageW - 20;
            if (typeBUtilLabel != null) typeBUtilLabel.Width = pageW - 20;
            if (typeBSummaryLabel != null) typeBSummaryLabel.Width = pageW - 20;
            if (moduleAllocationLabel != null) moduleAllocationLabel.Width = pageW - 20;

            if (bottomBar != null) bottomBar.Width = w;
        }

        /// <summary>
        /// A count that is empty or not positive clears the metrics and disables slider A. That
        /// keeps the close handler from saving inverter suggestions.
        /// </summary>
        private void RecalculateArrayPlanning()
        {
            int totalModules;
            if (!int.TryParse(arrayModuleCountTextBox.Text, out totalModules) || totalModules <= 0)
            {
                arrayStringsLabel.Text = "";
                // Disabling slider A makes the close handler and the contract step treat the A
                // count as unset.
                if (_panelA?.InverterSlider != null) _panelA.InverterSlider.Enabled = false;
                arrayInvertersLabel.Text = "";
                arrayCombinersLabel.Text = "";
                arrayUtilizationLabel.Text = "";
                return;
            }

            var modulesPerString = _panelA != null ? _panelA.ModulesPerString : result.ModulesPerString;
            // Returns without clearing labels, so a zero string length leaves the previous figures
            // on screen.
            if (modulesPerString <= 0) return;

            int modulesPerStringB = GetTypeBModulesPerString();

            // Per-string power in kW, taken from panel A's current slider when there is one.
            double stringPowerKwA = _panelA != null ? _panelA.StringPowerKw : result.PowerPerString / 1000.0;
            if (stringPowerKwA <= 0) return;

            // Strings are counted at A's length alone for sizing the slider ranges, before any
            // split to B.
            int totalStrings = (int)Math.Ceiling((double)totalModules / modulesPerString);
            // The total DC kW of the whole array is taken as if every string were type A. Example:
            // 42 strings at 12 kW gives 504 kW.
            double totalStringPowerKw = totalStrings * stringPowerKwA;

            var invSlider = _panelA?.InverterSlider;
            var invSliderB = _panelB?.InverterSlider;
            if (cachedInverterAcKw > 0 && invSlider != null)
            {
                // The slider's upper bound is the count that reaches a 1.25 DC/AC ratio, plus 2
                // spare. Example: 504 kW on 100 kW units gives ceil(4.03) + 2 = 7.
                int maxInverterCount = (int)Math.Ceiling(totalStringPowerKw / (1.25 * cachedInverterAcKw)) + 2;
                // SolarEdge-optimized inverters aim for a higher 1.4 loading when suggesting a
                // count. Other inverters use 1.25.
                double targetDcAc = cachedIsSolarEdge ? 1.4 : 1.25;
                // Example: 504 kW on 100 kW units gives ceil(504 / 140) = 4 at the 1.4 target, or
                // ceil(504 / 125) = 5 at the 1.25 target.
                int suggestedLow = (int)Math.Ceiling(totalStringPowerKw / (targetDcAc * cachedInverterAcKw));
                // The suggestion is kept between 0 and the slider maximum, so it is always a valid
                // slider value.
                suggestedLow = Math.Max(0, Math.Min(suggestedLow, maxInverterCount));

                invSlider.Minimum = 0;
                // The maximum is at least 1, so the slider always has a range even for a very
                // small array.
                invSlider.Maximum = Math.Max(1, maxInverterCount);
                // The suggestion is applied only while the slider is still at 0, so a user's or
                // restored choice is never overwritten.
                if (invSlider.Value == 0 && suggestedLow > 0)
                    invSlider.Value = suggestedLow;
                // Enabled only here. That happens only when the A AC rating is known, so an
                // unknown rating keeps slider A disabled.
                invSlider.Enabled = true;
            }
            // B's range is set only after Shown has activated B and read a positive B AC rating.
            if (typeBActive && typeBInverterAcKw > 0 && invSliderB != null)
            {
                // B's bound uses the whole array's DC power, as if B took every string.
                int maxInverterCountB = (int)Math.Ceiling(totalStringPowerKw / (1.25 * typeBInverterAcKw)) + 2;
                invSliderB.Minimum = 0;
                invSliderB.Maximum = Math.Max(1, maxInverterCountB);
                // B's slider gets no suggested value. It stays at 0 or at the restored count until
                // the user moves it.
                invSliderB.Enabled = true;
            }

            // The counts are read after the ranges are set, so they include any suggestion just
            // applied.
            int invCountA = invSlider?.Value ?? 0;
            int invCountB = typeBActive ? (invSliderB?.Value ?? 0) : 0;

            // The split gives whole strings to each type. With B at 0 inverters, all strings go to
            // A.
            var alloc = StringSizingAllocationPlanner.DistributeModules(totalModules, invCountA, invCountB, cachedInverterAcKw, typeBInverterAcKw, modulesPerString, modulesPerStringB);

            int totalStringsCombined = alloc.StringsForA + alloc.StringsForB;

            // With B inverters, the line shows both types with their string lengths. Otherwise it
            // shows A's string count alone.
            if (invCountB > 0)
            {
                arrayStringsLabel.Text = string.Format("Strings: {0} ({1}A×{2} + {3}B×{4})",
                    totalStringsCombined, alloc.StringsForA, modulesPerString, alloc.StringsForB, modulesPerStringB);
            }
            else
            {
                arrayStringsLabel.Text = string.Format("Strings: {0}", alloc.StringsForA);
            }

            if (moduleAllocationLabel != null)
            {
                if (invCountB > 0)
                {
                    moduleAllocationLabel.Visible = true;
                    // The A and B module counts are whole strings times string length, so their
                    // total can differ from the typed module count.
                    moduleAllocationLabel.Text = string.Format("A: {0} modules ({1}×{2})  |  B: {3} modules ({4}×{5})  |  Total: {6}",
                        alloc.ModulesForA, alloc.StringsForA, modulesPerString, alloc.ModulesForB, alloc.StringsForB, modulesPerStringB, alloc.ModulesForA + alloc.ModulesForB);
                }
                else
                {
                    moduleAllocationLabel.Visible = false;
                }
            }

            if (typeBActive)
            {
                // Runs before the A metrics. Both compute the same split from the same slider
                // values.
                UpdateTypeBMetrics();
            }

            // Recomputes the allocation from the current controls rather than taking the one
            // computed above.
            UpdateInverterSliderMetrics();
        }

        /// <summary>
        /// This split rule gives A and B modules in proportion to their installed AC kW. Every
        /// caller in this class uses StringSizingAllocationPlanner.DistributeModules, not this
        /// method.
        /// </summary>
        private StringSizingAllocation DistributeModules(int totalModules, int aCount, int bCount, double aAcKw, double bAcKw, int modulesPerStringA, int modulesPerStringB)
        {
            // This local result hides the form's result field inside this method.
            var result = new StringSizingAllocation();

            // A zero or negative total or A length returns an empty allocation with all counts 0.
            if (totalModules <= 0 || modulesPerStringA <= 0)
                return result;

            // Without a usable B side, every module goes to A as whole strings rounded up.
            // ModulesForB stays 0.
            if (bCount <= 0 || modulesPerStringB <= 0 || bAcKw <= 0)
            {
                // Example: 1000 modules at 24 per string gives ceil(41.67) = 42 strings and 1008
                // modules.
                result.StringsForA = (int)Math.Ceiling((double)totalModules / modulesPerStringA);
                result.ModulesForA = result.StringsForA * modulesPerStringA;
                result.RemainderA = 0;
                result.TotalRemainder = 0;
                return result;
            }

            // When B is active but A has no inverters, all modules go to B.
            if (aCount <= 0)
            {
                // Example: 1000 modules at 20 per B string gives 50 strings and 1000 modules.
                result.StringsForB = (int)Math.Ceiling((double)totalModules / modulesPerStringB);
                result.ModulesForB = result.StringsForB * modulesPerStringB;
                result.RemainderB = 0;
                result.TotalRemainder = 0;
                return result;
            }

            // This is positive here because the B term is positive, so the division below is
            // defined.
            double totalAc = aCount * aAcKw + bCount * bAcKw;
            double bRatio = (bCount * bAcKw) / totalAc;

            // B's module share follows its share of total AC capacity. Example: 2×100 kW A and
            // 1×50 kW B gives bRatio 0.2, so 1000 modules put 200 on B, and at 24 per string that
            // rounds to 8 strings (192 modules).
            int modulesForB = (int)Math.Round(totalModules * bRatio);
            // B strings are rounded to the nearest whole string, not up, so B may take slightly
            // fewer or more modules than its AC share. Whatever B does not cover falls to A.
            result.StringsForB = (int)Math.Round((double)modulesForB / modulesPerStringB);
            // A negative count cannot come from non-negative inputs. The guard only clamps to 0.
            if (result.StringsForB < 0) result.StringsForB = 0;
            result.ModulesForB = result.StringsForB * modulesPerStringB;

            int remaining = totalModules - result.ModulesForB;
            // If rounding pushed B past the total, B is capped at the whole array and A gets
            // nothing. StringsForB is floored here, so ModulesForB may not equal StringsForB ×
            // modulesPerStringB afterwards.
            if (remaining < 0)
            {
                remaining = 0;
                result.ModulesForB = totalModules;
                // Integer division drops the fraction. Example: 100 modules at 24 gives 4 strings
                // while ModulesForB stays 100.
                result.StringsForB = totalModules / modulesPerStringB;
            }

            // A gets what B left over, rounded up to whole strings. With remaining 0 that is 0
            // strings and 0 modules.
            result.StringsForA = (int)Math.Ceiling((double)remaining / modulesPerStringA);
            // Ceiling makes the last A string full-length, so ModulesForA can exceed the remaining
            // count. Example: remaining 25 at 12 per string gives 3 strings and 36 modules, with
            // RemainderA 11.
            result.ModulesForA = result.StringsForA * modulesPerStringA;

            // This is the module count of the last A string. RemainderA is how many modules that
            // string is short of full. Example: remaining 25 at 12 per string gives a last string
            // of 1 and a remainder of 11.
            int lastStringModules = remaining - (result.StringsForA - 1) * modulesPerStringA;
            // With StringsForA 0 the expression gives a last string equal to the remaining count
            // plus one A length, so the StringsForA check keeps RemainderA at 0.
            result.RemainderA = lastStringModules < modulesPerStringA && result.StringsForA > 0
                ? modulesPerStringA - lastStringModules : 0;
            // Only A can carry a remainder here, so the total remainder equals A's.
            result.TotalRemainder = result.RemainderA;

            return result;
        }

        /// <summary>
        /// A metrics cover only the strings allocated to A. Combiner suggestions are written to
        /// settings here, but are saved only on the next Save call.
        /// </summary>
        private void UpdateInverterSliderMetrics()
        {
            int totalModules;
            // An empty or non-positive count returns and leaves the A labels unchanged.
            // RecalculateArrayPlanning clears them in that case before this is reached.
            if (!int.TryParse(arrayModuleCountTextBox.Text, out totalModules) || totalModules <= 0) return;

            var modulesPerString = _panelA != null ? _panelA.ModulesPerString : result.ModulesPerString;
            if (modulesPerString <= 0) return;

            int modulesPerStringB = GetTypeBModulesPerString();

            var invSlider = _panelA?.InverterSlider;
            var invSliderB = _panelB?.InverterSlider;
            int invCountA = invSlider?.Value ?? 0;
            int invCountB = typeBActive ? (invSliderB?.Value ?? 0) : 0;

            // The same planner call as RecalculateArrayPlanning, so both agree on A's strings.
            var alloc = StringSizingAllocationPlanner.DistributeModules(totalModules, invCountA, invCountB, cachedInverterAcKw, typeBInverterAcKw, modulesPerString, modulesPerStringB);

            double stringPowerKw = _panelA != null ? _panelA.StringPowerKw : result.PowerPerString / 1000.0;
            if (stringPowerKw <= 0) return;

            // Only A's strings are loaded onto A's inverters here. B's strings are handled by
            // UpdateTypeBMetrics.
            int stringsForSelectedInverter = alloc.StringsForA;
            int selectedInverterCount = invCountA;

            // With no A inverters or no A AC rating, only the slider range is shown. When B holds
            // inverters and A has none, the combiner line says that everything went to B.
            if (selectedInverterCount <= 0 || cachedInverterAcKw <= 0)
            {
                arrayInvertersLabel.Text = invSlider != null ? string.Format("0-{0}", invSlider.Maximum) : "";
                arrayCombinersLabel.Text = selectedInverterCount == 0 && invCountB > 0 ? "All strings assigned to Type B" : "";
                arrayUtilizationLabel.Text = "";
                return;
            }

            double stringPowerA = stringsForSelectedInverter * stringPowerKw;
            // Example: 42 strings at 9.6 kW is 403.2 kW, and over 4 × 100 kW AC that is 1.01.
            double dcAcRatio = stringPowerA / (selectedInverterCount * cachedInverterAcKw);

            arrayInvertersLabel.Text = invSlider != null ? string.Format("{0}-{1}", invSlider.Minimum, invSlider.Maximum) : "";

            // Rounded up, so the busiest inverter is counted. Example: 42 strings on 4 inverters
            // gives 11.
            int stringsPerInverter = (int)Math.Ceiling((double)stringsForSelectedInverter / selectedInverterCount);
            // This is the DC inputs per MPPT, for example 18 inputs over 6 MPPTs = 3. When MPPTs
            // are unknown, the total input count is used.
            int maxStringsPerInv = cachedNumMppts > 0 ? (int)Math.Ceiling((double)cachedTotalDcInputs / cachedNumMppts) : cachedTotalDcInputs;

            // Without a known MPPT count, no wiring line is shown and the saved combiner
            // suggestions are left as they were.
            if (cachedNumMppts > 0)
            {
                // Rounded up per inverter. Example: 11 strings on 6 MPPTs gives 2 per MPPT.
                int stringsPerMppt = (int)Math.Ceiling((double)stringsPerInverter / cachedNumMppts);
                // Combiners are suggested only when strings per MPPT exceed the inputs per MPPT.
                // Example: 30 strings on 6 MPPTs is 5 per MPPT against 3 inputs, so 2 combiners
                // per MPPT.
                if (maxStringsPerInv > 0 && stringsPerMppt > maxStringsPerInv)
                {
                    int stringsPerCombiner = maxStringsPerInv;
                    // Rounded up. Example: 5 strings per MPPT at 3 per combiner gives 2.
                    int combinersPerMppt = (int)Math.Ceiling((double)stringsPerMppt / stringsPerCombiner);
                    int totalCombinerCount = stringsPerCombiner * cachedNumMppts * selectedInverterCount;
                    arrayCombinersLabel.Text = string.Format("DC combiners: {0} ({1}/MPPT, {2} strings each)  |  {3} strings/inverter",
                        totalCombinerCount, stringsPerCombiner, combinersPerMppt, stringsPerInverter);
                    ObteVio.Properties.Settings.Default.SuggestedCombinerCount = totalCombinerCount;
                    ObteVio.Properties.Settings.Default.SuggestedStringsPerCombiner = combinersPerMppt;
                }
                else
                {
                    arrayCombinersLabel.Text = string.Format("Direct string-to-inverter wiring  |  {0} strings/inverter  |  {1} strings/MPPT",
                        stringsPerInverter, stringsPerMppt);
                    // Direct wiring resets both combiner suggestions to 0 in settings.
                    ObteVio.Properties.Settings.Default.SuggestedCombinerCount = 0;
                    ObteVio.Properties.Settings.Default.SuggestedStringsPerCombiner = 0;
                }
            }
            else
            {
                arrayCombinersLabel.Text = "";
            }

            // Panel A is given the rounded-up strings per inverter and A's total DC input count.
            _panelA?.UpdateActualStringsPerInverter(stringsPerInverter, cachedTotalDcInputs);

            // Per-inverter DC uses the rounded-up string count, so it shows the most heavily
            // loaded inverter.
            double inverterDcPowerKw = stringsPerInverter * stringPowerKw;
            // The percentage is of the inverter's max DC input, and it shows 0 when that maximum
            // is unknown.
            double dcPowerRatio = cachedMaxDcPowerKw > 0 ? (inverterDcPowerKw / cachedMaxDcPowerKw) * 100 : 0;
            arrayUtilizationLabel.Text = string.Format("DC/AC: {0:F2}x  |  {1:F0} kW DC/inverter  |  {2:F0}% of {3:F0} kW max DC input  |  {4:F0} kW total AC",
                dcAcRatio, inverterDcPowerKw, dcPowerRatio, cachedMaxDcPowerKw, selectedInverterCount * cachedInverterAcKw);

            // The ratio and the A inverter flag choose the colour. A level with no case here
            // leaves the label's last colour.
            switch (StringSizerDispatchOrchestrator.ClassifyDcAcUtilization(dcAcRatio, cachedIsSolarEdge))
            {
                case StringSizerDispatchOrchestrator.DcAcUtilizationLevel.TooLow:
                case StringSizerDispatchOrchestrator.DcAcUtilizationLevel.Excessive:
                    arrayUtilizationLabel.ForeColor = CautionRed;
                    break;
                case StringSizerDispatchOrchestrator.DcAcUtilizationLevel.Optimal:
                    arrayUtilizationLabel.ForeColor = SuccessGreen;
                    break;
                case StringSizerDispatchOrchestrator.DcAcUtilizationLevel.Elevated:
                    arrayUtilizationLabel.ForeColor = WarningAmber;
                    break;
            }
        }

        /// <summary>
        /// A single-line label 20 px high in the default metric style. The caller sets its text
        /// later.
        /// </summary>
        private Label CreateMetricLabel(int x, int y, int width)
        {
            return new Label
            {
                Location = new Point(x, y),
                Size = new Size(width, 20),
                Font = new Font("Segoe UI", 9f),
                ForeColor = TextPrimary
            };
        }

        /// <summary>
        /// The title text is upper-cased with the invariant culture, so it does not depend on the
        /// user's locale.
        /// </summary>
        private Label CreateCardTitle(string text, int x, int y, int w)
        {
            return new Label
            {
                Text = text.ToUpperInvariant(),
                Location = new Point(x, y),
                Size = new Size(w, 22),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = BranchBlue,
                Padding = new Padding(0, 0, 0, 2)
            };
        }

        /// <summary>
        /// The label is right-aligned in a lblW column at x + 10, and the value starts 10 px after
        /// it. Example: with cardW 353 and lblW 130, the value is 353 − 130 − 30 = 193 px wide.
        /// </summary>
        private int AddSpecRow(string label, string value, int x, int y, int cardW, int lblW = 180)
        {
            var lbl = new Label
            {
                Text = label,
                Location = new Point(x + 10, y),
                Size = new Size(lblW, 20),
                Font = new Font("Segoe UI", 9f),
                ForeColor = TextSecondary,
                TextAlign = ContentAlignment.MiddleRight
            };
            Controls.Add(lbl);

            var val = new Label
            {
                Text = value ?? "-",
                Location = new Point(x + lblW + 20, y),
                Size = new Size(cardW - lblW - 30, 20),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = TextPrimary,
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(val);

            return y + 22;
        }

        private static string GetFamilyLabel(string family)
        {
            switch (family)
            {
                // These are fixed labels for the known family codes. Any other code is shown as it
                // is.
                case "S": return "S-Series (Residential)";
                case "P": return "P-Series (Commercial)";
                case "H": return "H-Series (TerraMax)";
                // A null family falls through to default and returns null, which AddSpecRow shows
                // as a dash.
                default: return family;
            }
        }

        /// <summary>
        /// The B string length comes first from the live B panel, then from the cached B response,
        /// then falls back to A's length. It never returns B-specific zero once A has a length.
        /// </summary>
        private int GetTypeBModulesPerString()
        {
            // A live B panel always wins, even if its length is 0.
            if (_panelB != null) return _panelB.ModulesPerString;
            if (typeBStringLength > 0) return typeBStringLength;
            return _panelA != null ? _panelA.ModulesPerString : result.ModulesPerString;
        }

        /// <summary>
        /// Returns B's string count from the planner for the given total, or 0 when B has no
        /// inverters or no AC rating. It reads B's slider without checking typeBActive.
        /// </summary>
        private int ComputeStringsForB(int totalModules)
        {
            int invCountB = _panelB?.InverterSlider?.Value ?? 0;
            if (invCountB <= 0 || typeBInverterAcKw <= 0) return 0;

            int invCountA = _panelA?.InverterSlider?.Value ?? 0;
            int modPerStringA = _panelA != null ? _panelA.ModulesPerString : result.ModulesPerString;
            int modPerStringB = GetTypeBModulesPerString();

            var alloc = StringSizingAllocationPlanner.DistributeModules(totalModules, invCountA, invCountB, cachedInverterAcKw, typeBInverterAcKw, modPerStringA, modPerStringB);
            return alloc.StringsForB;
        }

        private void UpdateTypeBMetrics()
        {
            int invCountB = _panelB?.InverterSlider?.Value ?? 0;
            // With no B inverters, the three B labels are cleared and nothing else is computed.
            if (invCountB <= 0)
            {
                typeBStringsLabel.Text = "";
                typeBUtilLabel.Text = "";
                typeBSummaryLabel.Text = "";
                return;
            }
            // With an unknown B AC rating, the method returns before any division and keeps the B
            // labels' current text.
            if (typeBInverterAcKw <= 0) return;

            int totalModules;
            if (!int.TryParse(arrayModuleCountTextBox?.Text ?? "0", out totalModules) || totalModules <= 0) return;

            var modulesPerString = _panelA != null ? _panelA.ModulesPerString : result.ModulesPerString;
            if (modulesPerString <= 0) return;

            int invCountA = _panelA?.InverterSlider?.Value ?? 0;
            int modPerStringA = modulesPerString;
            int modPerStringB = GetTypeBModulesPerString();

            // Uses the same inputs as the A metrics, so both sides report one consistent split.
            var alloc = StringSizingAllocationPlanner.DistributeModules(totalModules, invCountA, invCountB, cachedInverterAcKw, typeBInverterAcKw, modPerStringA, modPerStringB);

            // Both per-string powers are in kW.
            double stringPowerKwA = _panelA != null ? _panelA.StringPowerKw : result.PowerPerString / 1000.0;
            double stringPowerKwB = _panelB != null ? _panelB.StringPowerKw : 0;
            // When panel B has no power, it is estimated as B modules × cached Pmax. If that is
            // not possible, A's per-string power is used.
            if (stringPowerKwB <= 0) stringPowerKwB = modPerStringB > 0 && cachedModulePmax > 0
                ? modPerStringB * cachedModulePmax / 1000.0 : stringPowerKwA;

            // Each type's DC kW is its string count times its per-string power.
            double outputKwA = alloc.StringsForA * stringPowerKwA;
            double outputKwB = alloc.StringsForB * stringPowerKwB;

            // Rounded up, so the busiest B inverter is counted. Example: 9 strings on 2 inverters
            // gives 5.
            int stringsPerInvB = invCountB > 0 ? (int)Math.Ceiling((double)alloc.StringsForB / invCountB) : 0;
            // A's ratio is 0 when A has no inverters or no AC rating, and so is the A figure in
            // the line below.
            double dcAcRatio = invCountA > 0 && cachedInverterAcKw > 0 ? (outputKwA / (invCountA * cachedInverterAcKw)) : 0;
            // The divisor is positive here, because both the B count and the B AC rating were
            // checked above.
            double dcAcRatioB = invCountB > 0 ? outputKwB / (invCountB * typeBInverterAcKw) : 0;

            _panelB?.UpdateActualStringsPerInverter(stringsPerInvB, typeBTotalDcInputs);

            typeBStringsLabel.Text = string.Format("Strings: {0}  |  {1} strings/inv  |  DC/AC: {2:F2}x",
                alloc.StringsForB, stringsPerInvB, dcAcRatioB);

            int totalInv = invCountA + invCountB;
            int stringsTotal = alloc.StringsForA + alloc.StringsForB;
            double invTotalAc = invCountA * cachedInverterAcKw + invCountB * typeBInverterAcKw;
            // Total DC over total AC across both types. Example: 400 kW A and 100 kW B on 300 kW
            // plus 100 kW AC gives 1.25.
            double systemDcAcRatio = invTotalAc > 0 ? (outputKwA + outputKwB) / invTotalAc : 0;

            typeBUtilLabel.Text = string.Format("A: {0} strings × {1} inv (DC/AC {2:F2}x)  |  B: {3} strings × {4} inv (DC/AC {5:F2}x)",
                alloc.StringsForA, invCountA, dcAcRatio, alloc.StringsForB, invCountB, dcAcRatioB);

            typeBSummaryLabel.Text = string.Format("System: {0} inverters, {1} strings, {2:F0} kW DC, {3:F0} kW AC, DC/AC: {4:F2}x",
                totalInv, stringsTotal, outputKwA + outputKwB, invTotalAc, systemDcAcRatio);
        }

        /// <summary>
        /// Both radios raise CheckedChanged on a switch, so this runs twice. Each run reads only
        /// the pick radio, so both runs give the same result.
        /// </summary>
        private void ModuleCountMode_Changed(object sender, EventArgs e)
        {
            bool pickMode = pickFromDrawingRadio.Checked;
            pickFromDrawingButton.Visible = pickMode;
            pickedCountLabel.Visible = pickMode;
            arrayModuleCountTextBox.Visible = !pickMode;
            // When switching to Manual, the last picked count stored in the label Tag is copied
            // into the box, so the manual entry starts from it.
            if (!pickMode) {
                int reappliedCount;
                object reappliedTag = pickedCountLabel.Tag;
                // The count is copied only when the Tag holds a positive int. Otherwise the box
                // keeps whatever text it had.
                if ((reappliedTag is int) && (reappliedCount = (int)reappliedTag) > 0)
                    arrayModuleCountTextBox.Text = reappliedCount.ToString();
                // Focus lets the user type at once after switching to manual.
                arrayModuleCountTextBox.Focus();
            }
        }

        private void PickModulesFromDrawing_Click(object sender, EventArgs e)
        {
            // The form is hidden so the user can select in the drawing. Every path, including the
            // errors caught below, shows it again.
            Hide();
            try
            {
                var doc = acApp.DocumentManager.MdiActiveDocument;
                // Each early exit shows the form again before returning, because the final Show
                // below is not reached from inside a return.
                if (doc == null) { MessageBox.Show("No active AutoCAD document.", "Pick Modules", MessageBoxButtons.OK, MessageBoxIcon.Warning); Show(); return; }
                var db = doc.Database; var ed = doc.Editor;
                var pEo = new PromptEntityOptions("\nSelect a panel/block on the layer to count (Esc to cancel): ");
                // Any entity can be picked. AllowNone lets Enter end the prompt, which comes back
                // with a status other than OK and counts as a cancel.
                pEo.SetRejectMessage("\nInvalid selection."); pEo.AddAllowedClass(typeof(Entity), false); pEo.AllowNone = true;
                var pEr = ed.GetEntity(pEo);
                if (pEr.Status != PromptStatus.OK) { ed.WriteMessage("\nModule count cancelled."); Show(); BringToFront(); return; }

                string layerName;
                // The first transaction only finds the picked entity's layer name, and it is
                // committed before the count starts.
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ent = tr.GetObject(pEr.ObjectId, OpenMode.ForRead) as Entity;
                    layerName = ((LayerTableRecord)tr.GetObject(ent.LayerId, OpenMode.ForRead)).Name;
                    tr.Commit();
                }

                // Each block insert on the layer counts as its nested panel count, or as 1 when it
                // holds no panels. A top-level Polyline counts as 1, and other entities only add
                // to the entity total.
                int totalCount = 0; int layerEntityCount = 0;
                // Keyed by block name without regard to case. Each value is the module total
                // across all inserts of that block.
                var blocksOnLayer = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                    var ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                    // Only model space is scanned, so entities inside layouts or other blocks are
                    // reached only through CountNestedPanels.
                    foreach (ObjectId id in ms)
                    {
                        var ent = tr.GetObject(id, OpenMode.ForRead) as Entity; if (ent == null) continue;
                        var layerRec = tr.GetObject(ent.LayerId, OpenMode.ForRead) as LayerTableRecord;
                        // The layer is matched by name without regard to case, the same as block
                        // names.
                        if (!string.Equals(layerRec.Name, layerName, StringComparison.OrdinalIgnoreCase)) continue;
                        layerEntityCount++;

                        if (ent is BlockReference br)
                        {
                            var btr = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                            string bName = btr.Name;
                            // The nested count depends only on the block definition, so every
                            // insert of the same block adds the same amount.
                            int nestedCount = CountNestedPanels(tr, btr);
                            int mult = nestedCount > 0 ? nestedCount : 1;
                            totalCount += mult;
                            // The block's module total grows by the same amount added to
                            // totalCount.
                            if (blocksOnLayer.ContainsKey(bName)) blocksOnLayer[bName] += mult;
                            else blocksOnLayer[bName] = mult;
                        }
                        else if (ent is Polyline)
                            totalCount++; // rectangle polylines count as 1 module each
                    }
                    tr.Commit();
                }

                // A zero total shows the form again and changes neither the count box nor the
                // label Tag.
                if (totalCount == 0) { ed.WriteMessage(string.Format("\nNo panels found on layer \"{0}\". Try a different layer or use Manual entry.", layerName)); Show(); BringToFront(); return; }

                var summary = string.Format("\n--- Module Count (layer: {0}) ---", layerName);
                // Blocks are listed from the largest module total down.
                foreach (var kv in blocksOnLayer.OrderByDescending(x => x.Value))
                {
                    int insertsOfSameBlock = 0;
                    // Each listed block rescans model space in its own transaction to count that
                    // block's inserts on the layer.
                    using (var tr2 = db.TransactionManager.StartTransaction())
                    {
                        var bt2 = tr2.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                        var ms2 = tr2.GetObject(bt2[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                        foreach (ObjectId id in ms2)
                        {
                            var ent = tr2.GetObject(id, OpenMode.ForRead) as Entity; if (ent == null) continue;
                            var br2 = ent as BlockReference;
                            if (br2 == null) continue;
                            var layerRec = tr2.GetObject(ent.LayerId, OpenMode.ForRead) as LayerTableRecord;
                            if (!string.Equals(layerRec.Name, layerName, StringComparison.OrdinalIgnoreCase)) continue;
                            var btr2 = tr2.GetObject(br2.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                            if (string.Equals(btr2.Name, kv.Key, StringComparison.OrdinalIgnoreCase))
                                insertsOfSameBlock++;
                        }
                        tr2.Commit();
                    }
                    // Modules per insert are recovered by dividing the block's total by a second
                    // count of its inserts. Example: 120 modules over 10 inserts shows as 10
                    // blocks x 12 modules.
                    int nested = insertsOfSameBlock > 0 ? kv.Value / insertsOfSameBlock : kv.Value;
                    // Blocks with more than one module per insert show the multiplication. Others
                    // show their total only.
                    if (nested > 1)
                        summary += string.Format("\n  {0}: {1} blocks x {2} modules = {3}", kv.Key, insertsOfSameBlock, nested, kv.Value);
                    else
                        summary += string.Format("\n  {0}: {1} modules", kv.Key, kv.Value);
                }
                summary += string.Format("\nTotal: {0} modules ({1} entities on layer)", totalCount, layerEntityCount);
                ed.WriteMessage(summary);

                // The label shows the count and its layer, and its Tag keeps the raw count for a
                // later switch to manual mode.
                pickedCountLabel.Text = string.Format("{0} modules (layer: {1})", totalCount, layerName);
                pickedCountLabel.Tag = totalCount;
                // Setting the text raises TextChanged even while the box is hidden in pick mode,
                // so the planning recalculates with the picked count.
                arrayModuleCountTextBox.Text = totalCount.ToString();
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                // The AutoCAD exception is caught first because it is more specific. Both handlers
                // only report the message and let the form reappear below.
                MessageBox.Show(string.Format("AutoCAD error counting modules:\n\n{0}", ex.Message), "Pick Modules", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(string.Format("Error counting modules:\n\n{0}", ex.Message), "Pick Modules", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // Reached after a full count or after either catch, so the form always comes back on
            // those paths.
            Show();
            BringToFront();
        }

        /// <summary>
        /// Counts Polylines and Polyline3d entities recursively through nested blocks. A nested
        /// block with nothing countable counts as 1. The count is per definition, so every insert
        /// of the same block gives the same value.
        /// </summary>
        private static int CountNestedPanels(Transaction tr, BlockTableRecord btr)
        {
            int count = 0;
            // Walks every entity of the definition. The transaction opens each one read-only.
            foreach (ObjectId entId in btr)
            {
                var ent = tr.GetObject(entId, OpenMode.ForRead) as Entity; if (ent == null) continue;
                if (ent is BlockReference br)
                {
                    var nested = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                    int nestedCount = CountNestedPanels(tr, nested);
                    // A nested block with nothing countable still adds 1. Example: a definition
                    // holding 3 empty nested inserts and 2 polylines counts 5.
                    count += nestedCount > 0 ? nestedCount : 1;
                }
                else if (ent is Polyline || ent is Polyline3d)
                {
                    count++;
                }
            }
            return count;
        }
    }
}
