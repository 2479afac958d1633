/*
 * Builds the WinForms controls for one inverter-type card and keeps them in step with a
 * precomputed OptimizerSizingResult. A small static helper first decides whether a component
 * counts as a combiner box and how many inputs it gets. Build adds the header, a string-length
 * slider, eight metric labels, a painted power bar and a disabled inverter-count slider, advancing
 * the caller's Y cursor row by row. Each slider value maps to Result.Options at index value minus
 * MinStringLength; UpdateSliderMetrics and PaintPowerBar both read that entry. Reflow reuses the
 * card X stored by Build, so Build must run first.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ObteVio
{
    /// <summary>
    /// Handles placement logic for inverter components.
    /// </summary>
    internal static class InverterPlacementHelper
    {
        /// <summary>
        /// Returns true if this component should be treated as a combiner box
        /// (not an L2 collector, and has DC input collectors enabled).
        /// </summary>
        internal static bool IsCombinerBox(bool isL2, bool useL2Collectors, bool useCombinerBox)
        {
            // L2 components are never combiner boxes, whatever the two collector flags say.
            if (isL2) return false;
            // Either flag alone is enough: isL2=false, useL2Collectors=true, useCombinerBox=false
            // gives true.
            return useL2Collectors || useCombinerBox;
        }

        /// <summary>
        /// Returns the number of strings to use when placing a combiner box,
        /// based on the user-configured DC input count.
        /// </summary>
        internal static int ResolveBoxInputCount(bool isL2, bool useL2Collectors, bool useCombinerBox,
            int combinerBoxConnections)
        {
            // Non-combiner components get zero inputs, so callers can read 0 as "no box".
            if (!IsCombinerBox(isL2, useL2Collectors, useCombinerBox)) return 0;
            // The configured count is passed through unchanged, with no clamping, so zero or
            // negative values reach the caller as given.
            return combinerBoxConnections;
        }
    }

    /// <summary>
    /// Builds a multi-type inverter configuration panel with optimizer sizing sliders.
    /// Each inverter type gets a card with a string length slider, power metrics,
    /// and an inverter count control with a power comparison bar.
    /// </summary>
    public class InverterPanelBuilder
    {
        /// <summary>
        /// Palette shared by every card. Green, amber and red mark within-limit, over-continuous
        /// and over-connected states in both the metric labels and the power bar.
        /// </summary>
        private static readonly Color BranchBlue = Color.FromArgb(0, 120, 215);
        private static readonly Color SubtleGray = Color.FromArgb(248, 248, 248);
        private static readonly Color TextPrimary = Color.FromArgb(30, 30, 30);
        private static readonly Color TextSecondary = Color.FromArgb(100, 100, 100);
        private static readonly Color CardBorder = Color.FromArgb(228, 228, 228);
        private static readonly Color SuccessGreen = ZalvaBex.GreenOnLight;
        private static readonly Color WarningAmber = Color.FromArgb(200, 140, 0);
        private static readonly Color CautionRed = Color.FromArgb(200, 50, 50);

        /// <summary>
        /// Never null after construction, because the constructor throws on a null result.
        /// </summary>
        public OptimizerSizingResult Result { get; }
        public string InverterName { get; }
        public char TypeKey { get; }

        /// <summary>Control geometry captured at Build() time for Reflow-on-resize.</summary>
        private int _cardX;
        /// <summary>
        /// Kept so Reflow can resize these controls later. barPanel and the min/max labels stay
        /// null when Build skips the slider row.
        /// </summary>
        private Panel barPanel;
        private Label _titleLabel;
        private Label _rangeLabel;
        private Label _minLabel;
        private Label _maxLabel;
        private Label _invertersTextLabel;

        /// <summary>String length slider (public so callers can attach events or query values).</summary>
        public TrackBar StringSlider { get; private set; }
        /// <summary>Inverter count slider (public so callers can attach events or set values).</summary>
        public TrackBar InverterSlider { get; private set; }
        /// <summary>
        /// Shows the inverter slider's value as text and is rewritten on each change of that
        /// slider.
        /// </summary>
        public Label InverterSliderLabel { get; private set; }

        /// <summary>Optimizer count & power per string labels, updated by slider.</summary>
        public Label SliderOptLabel { get; private set; }
        /// <summary>
        /// These metric labels are created only with the slider row, so they can be null.
        /// UpdateSliderMetrics and Reflow check each one before use.
        /// </summary>
        public Label SliderModLabel { get; private set; }
        public Label SliderPowerLabel { get; private set; }
        public Label SliderContLabel { get; private set; }
        public Label SliderConnLabel { get; private set; }
        public Label SliderClipLabel { get; private set; }
        public Label SliderStringsLabel { get; private set; }
        public Label SliderHomerunLabel { get; private set; }
        /// <summary>
        /// HeroRange is the header range label itself, while the other two hero labels are created
        /// hidden.
        /// </summary>
        public Label HeroRange { get; private set; }
        public Label HeroModules { get; private set; }
        public Label HeroRecommended { get; private set; }

        /// <summary>Current string length in modules (slider value × modules per optimizer).</summary>
        public int ModulesPerString => StringSlider != null && Result != null && Result.SelectedOptimizer != null
            ? StringSlider.Value * Result.SelectedOptimizer.ModulesPerOptimizer
            : Result?.ModulesPerString ?? 0;

        /// <summary>Current string power in kW at the slider's string length.</summary>
        public double StringPowerKw {
            get {
                // Without a slider, falls back to Result.PowerPerString in watts, divided by 1000;
                // a null Result gives 0.
                if (StringSlider == null || Result == null || Result.Options == null) return Result?.PowerPerString / 1000.0 ?? 0;
                // Options starts at MinStringLength: with Min=8 and the slider at 11, idx is 3.
                int idx = StringSlider.Value - Result.MinStringLength;
                // An index outside the option list yields 0 kW rather than throwing.
                if (idx < 0 || idx >= Result.Options.Count) return 0;
                return Result.Options[idx].StringPowerW / 1000.0;
            }
        }

        /// <summary>Fired when the string-length slider value changes (after metrics update).</summary>
        public event EventHandler StringSliderChanged;

        /// <summary>Fired when the inverter count slider value changes.</summary>
        public event EventHandler InverterSliderChanged;

        /// <summary>
        /// Read only inside Build, so it must be set before Build runs to take effect.
        /// </summary>
        public int InverterSliderMax { get; set; } = 20;

        public InverterPanelBuilder(OptimizerSizingResult result, string inverterName, char typeKey)
        {
            // A null result is rejected here, so the rest of the class can dereference Result. A
            // null name becomes an empty string.
            Result = result ?? throw new ArgumentNullException(nameof(result));
            InverterName = inverterName ?? "";
            TypeKey = typeKey;
        }

        /// <summary>
        /// Adds all controls for this inverter type to the parent form.
        /// Begins at the given X offset and Y position (passed as ref for incremental positioning).
        /// </summary>
        public int Build(Form parent, int cardX, ref int cy)
        {
            // Stored so Reflow can repeat the same geometry at a new width.
            _cardX = cardX;
            // Card width leaves an equal margin on both sides: a client width of 800 with cardX 20
            // gives cw 760.
            int cw = parent.ClientSize.Width - cardX * 2;

            var result = Result;

            // ── Card header ──────────────────────────────────────────────
            var invDb = DBUtils.GetInverterFromDB(InverterName);
            // Shows the DB strings exactly as stored, with "?" for any missing field, or nothing
            // when no DB record is found.
            string specLine = invDb != null
                ? $"{invDb.maxACPower ?? "?"}kW | {invDb.numMpptTrackers ?? "?"} MPPTs | {invDb.maxDCVoltage ?? "?"}V"
                : "";
            // The range text is shown only when a positive maximum string length exists.
            string rangeText = result.MaxStringLength > 0
                ? $"{result.MinStringLength}-{result.MaxStringLength} opt, rec {result.RecommendedStringLength}"
                : "";

            // Title width cw-300 leaves a 10 px gap before the 290 px right-aligned range label on
            // the same row.
            _titleLabel = new Label
            {
                Text = $"TYPE {TypeKey}: {InverterName}",
                Location = new Point(cardX, cy),
                Size = new Size(cw - 300, 18),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = BranchBlue,
                AutoEllipsis = true
            };
            parent.Controls.Add(_titleLabel);

            // Anchored to the card's right edge; Reflow moves it by the same formula.
            _rangeLabel = new Label
            {
                Text = rangeText,
                Location = new Point(cardX + cw - 290, cy),
                Size = new Size(290, 18),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = TextSecondary,
                TextAlign = ContentAlignment.MiddleRight
            };
            parent.Controls.Add(_rangeLabel);
            // The first header row is 18 px tall; cy is shared with the caller through ref, so
            // every row added advances it.
            cy += 18;

            // Spec line under the type name
            var specLabel = new Label
            {
                Text = specLine,
                Location = new Point(cardX + 10, cy),
                Size = new Size(300, 14),
                Font = new Font("Segoe UI", 7.0f),
                ForeColor = BranchBlue
            };
            // This label is kept only locally, so Reflow never resizes it.
            parent.Controls.Add(specLabel);

            // The datasheet link appears only when the DB record carries a pdfDownload value.
            if (invDb != null && !string.IsNullOrEmpty(invDb.pdfDownload))
            {
                var dsLink = new LinkLabel
                {
                    Text = "Datasheet",
                    Location = new Point(cardX + 320, cy),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 7.0f),
                    LinkColor = BranchBlue
                };
                // Copied into a local so the click handler captures this card's URL.
                string url = invDb.pdfDownload;
                dsLink.LinkClicked += (s, ev) =>
                {
                    // The process starts only when ExternalLinkPolicy returns a launchable HTTP
                    // URL; otherwise the click does nothing. UseShellExecute lets the OS open the
                    // URL with its default handler.
                    if (ExternalLinkPolicy.TryGetLaunchableHttpUrl(url, out var safeUrl))
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(safeUrl) { UseShellExecute = true });
                };
                parent.Controls.Add(dsLink);
            }

            if (invDb != null)
            {
                // Delays are in milliseconds, so the tooltip stays up for 15 s.
                var toolTip = new ToolTip { AutoPopDelay = 15000, InitialDelay = 300, ReshowDelay = 200 };
                // Repeats the full DC and AC specs from the DB record, using "?" for missing
                // fields.
                string tipText =
                    $"{InverterName}\n\n" +
                    $"DC: P_max {invDb.maxDCPower ?? "?"} kW, V_max {invDb.maxDCVoltage ?? "?"} V, V_start {invDb.minDCVoltageFeed ?? "?"} V, MPPT {invDb.mpptVoltageRangeMin ?? "?"}-{invDb.mpptVoltageRangeMax ?? "?"} V\n" +
                    $"AC: P_nom {invDb.maxACPower ?? "?"} kW, I_max {invDb.maxACCurrent ?? "?"} A, V_nom {invDb.lastNominalVoltage ?? "?"} V\n" +
                    $"MPPTs: {invDb.numMpptTrackers ?? "?"}, DC Inputs: {invDb.DCInputers ?? "?"}";
                // Title and spec line share one tooltip text.
                toolTip.SetToolTip(_titleLabel, tipText);
                toolTip.SetToolTip(specLabel, tipText);
            }
            // Moves cy past the spec and datasheet row.
            cy += 18;

            // ── Hero strip (hidden placeholders) ─────────────────────────
            HeroRange = _rangeLabel;
            // Created hidden and not added to the form here, so UpdateSliderMetrics can write to
            // them without null checks failing.
            HeroModules = new Label { Visible = false };
            HeroRecommended = new Label { Visible = false };

            // ── Slider row: min label | slider | max label ───────────────
            if (result.SliderMaxLength > 0 && result.Options != null && result.Options.Count > 1)
            {
                // The slider row is built only when there are at least two options; with one
                // option there is nothing to slide.
                _minLabel = new Label
                {
                    Text = result.MinStringLength.ToString(),
                    Location = new Point(cardX + 10, cy + 2),
                    Size = new Size(25, 18),
                    Font = new Font("Segoe UI", 8, FontStyle.Bold),
                    ForeColor = TextSecondary,
                    TextAlign = ContentAlignment.MiddleRight
                };
                parent.Controls.Add(_minLabel);

                // RecommendedStringLength must lie between MinStringLength and SliderMaxLength,
                // because TrackBar throws ArgumentOutOfRangeException for an out-of-range Value.
                StringSlider = new TrackBar
                {
                    Location = new Point(cardX + 40, cy - 2),
                    Size = new Size(cw - 75, 40),
                    Minimum = result.MinStringLength,
                    Maximum = result.SliderMaxLength,
                    Value = result.RecommendedStringLength,
                    TickFrequency = 1,
                    SmallChange = 1,
                    LargeChange = 1
                };
                // Subscribed only after the initial Value is set, so building does not fire
                // StringSliderChanged; the labels are filled by the explicit UpdateSliderMetrics
                // call at the end of this block.
                StringSlider.ValueChanged += OnStringSliderChanged;
                parent.Controls.Add(StringSlider);

                _maxLabel = new Label
                {
                    Text = result.SliderMaxLength.ToString(),
                    Location = new Point(cardX + cw - 30, cy + 2),
                    Size = new Size(25, 18),
                    Font = new Font("Segoe UI", 8, FontStyle.Bold),
                    ForeColor = TextSecondary,
                    TextAlign = ContentAlignment.MiddleLeft
                };
                parent.Controls.Add(_maxLabel);
                // The slider row takes 36 px of vertical space.
                cy += 36;

                // ── Metric grid (4 cols × 2 rows) ───────────────────────
                int colWidth = (cw - 20 - 15) / 4;
                // Column width is the card minus 10 px padding per side and three 5 px gaps,
                // divided by four. For example, cw 760 gives (760-35)/4 = 181, with columns at
                // cardX+10, +196, +382 and +568. Reflow uses the same formula.
                int col1 = cardX + 10;
                int col2 = col1 + colWidth + 5;
                int col3 = col2 + colWidth + 5;
                int col4 = col3 + colWidth + 5;

                // First row: optimizer count, module count, string power, clipping status.
                SliderOptLabel = CreateMetricLabel(col1, cy, colWidth);
                parent.Controls.Add(SliderOptLabel);
                SliderModLabel = CreateMetricLabel(col2, cy, colWidth);
                parent.Controls.Add(SliderModLabel);
                SliderPowerLabel = CreateMetricLabel(col3, cy, colWidth);
                parent.Controls.Add(SliderPowerLabel);
                SliderClipLabel = CreateMetricLabel(col4, cy, colWidth);
                parent.Controls.Add(SliderClipLabel);
                cy += 22;

                // Second row: continuous and connected utilisation, strings per inverter, homerun
                // savings.
                SliderContLabel = CreateMetricLabel(col1, cy, colWidth);
                parent.Controls.Add(SliderContLabel);
                SliderConnLabel = CreateMetricLabel(col2, cy, colWidth);
                parent.Controls.Add(SliderConnLabel);
                SliderStringsLabel = CreateMetricLabel(col3, cy, colWidth);
                parent.Controls.Add(SliderStringsLabel);
                SliderHomerunLabel = CreateMetricLabel(col4, cy, colWidth);
                parent.Controls.Add(SliderHomerunLabel);
                cy += 24;

                // ── Power comparison bar ────────────────────────────────
                barPanel = new Panel
                {
                    Location = new Point(cardX + 10, cy),
                    Size = new Size(cw - 20, 50),
                    BackColor = Color.White
                };
                // The bar is repainted from the current slider value on each Paint;
                // UpdateSliderMetrics invalidates it to force a redraw.
                barPanel.Paint += PaintPowerBar;
                parent.Controls.Add(barPanel);
                // 50 px panel plus a 4 px gap below it.
                cy += 54;

                // ── Populate labels with default slider value ───────────
                UpdateSliderMetrics(result.RecommendedStringLength);
            }

            // ── Inverter count slider ───────────────────────────────────
            _invertersTextLabel = new Label
            {
                Text = "Inverters:",
                Location = new Point(cardX + 10, cy + 2),
                Size = new Size(65, 16),
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = TextSecondary
            };
            parent.Controls.Add(_invertersTextLabel);

            // Starts at "0" to match the slider's initial Value.
            InverterSliderLabel = new Label
            {
                Text = "0",
                Location = new Point(cardX + 75, cy + 1),
                Size = new Size(30, 18),
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = BranchBlue,
                TextAlign = ContentAlignment.MiddleCenter
            };
            parent.Controls.Add(InverterSliderLabel);

            // Starts disabled at 0, so the caller must enable it through the public property. An
            // InverterSliderMax below 1 still gives a range of 0 to 1.
            InverterSlider = new TrackBar
            {
                Location = new Point(cardX + 110, cy - 4),
                Size = new Size(cw - 120, 36),
                Minimum = 0,
                Maximum = Math.Max(1, InverterSliderMax),
                Value = 0,
                TickFrequency = 1,
                SmallChange = 1,
                LargeChange = 1,
                Enabled = false
            };
            // Subscribed after the initial Value is set, so no change event fires while the card
            // is built.
            InverterSlider.ValueChanged += OnInverterSliderChanged;
            parent.Controls.Add(InverterSlider);
            cy += 34;
            cy += 6; // Breathing room before next inverter type card

            // Returns the same value now held in the ref cy, for callers that prefer the return
            // value.
            return cy;
        }

        // ================================================================
        // Slider metric refresh
        // ================================================================

        public void UpdateSliderMetrics(int optimizers)
        {
            // Takes a string length in optimizers, the same unit as the slider value, and updates
            // every metric label from the matching option.
            var result = Result;
            if (result == null || result.Options == null) return;

            int idx = optimizers - result.MinStringLength;
            // An out-of-range length leaves every label unchanged and skips the repaint below.
            if (idx < 0 || idx >= result.Options.Count) return;

            var opt = result.Options[idx];

            // Each label is null-checked, so calling this on a card without a slider row changes
            // only the hidden hero labels.
            if (SliderOptLabel != null)
            {
                SliderOptLabel.Text = $"Optimizers: {opt.Optimizers}";
                // A new bold Font is assigned on every update.
                SliderOptLabel.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            }
            if (SliderModLabel != null)
            {
                SliderModLabel.Text = $"Modules: {opt.Modules}";
            }
            if (SliderPowerLabel != null)
            {
                SliderPowerLabel.Text = $"String Power: {opt.StringPowerW / 1000.0:F1} kW";
            }
            if (SliderContLabel != null)
            {
                SliderContLabel.Text = $"Continuous: {opt.ContinuousUtilPct:F0}%";
                // Amber when the option exceeds the continuous limit, green otherwise.
                SliderContLabel.ForeColor = opt.ExceedsContinuous
                    ? WarningAmber
                    : SuccessGreen;
            }
            if (SliderConnLabel != null)
            {
                // Three states: the option's ExceedsConnected flag gives red text with a warning;
                // otherwise above 95% is amber (for example 97%), and anything lower is normal
                // text.
                SliderConnLabel.Text = opt.ExceedsConnected
                    ? $"Connected: {opt.ConnectedUtilPct:F0}% - EXCEEDS LIMIT"
                    : $"Connected: {opt.ConnectedUtilPct:F0}%";
                SliderConnLabel.ForeColor = opt.ExceedsConnected
                    ? CautionRed
                    : opt.ConnectedUtilPct > 95 ? WarningAmber : TextPrimary;
            }
            if (SliderClipLabel != null)
            {
                if (opt.ExceedsContinuous)
                {
                    // The clipping figure is continuous utilisation minus 100: 112% shows "+12%
                    // over continuous".
                    double clipPct = opt.ContinuousUtilPct - 100;
                    SliderClipLabel.Text = $"Peak clipping: +{clipPct:F0}% over continuous";
                    SliderClipLabel.ForeColor = WarningAmber;
                }
                else
                {
                    SliderClipLabel.Text = "Within continuous limit";
                    SliderClipLabel.ForeColor = SuccessGreen;
                }
            }
            // Both labels must exist, because they are filled or cleared together.
            if (SliderStringsLabel != null && SliderHomerunLabel != null)
            {
                // A StringsPerInverter of 0 or less blanks both labels instead of showing zeros.
                if (opt.StringsPerInverter > 0)
                {
                    if (opt.ExceedsDcInputs)
                    {
                        SliderStringsLabel.Text = $"Strings/Inv: {opt.StringsPerInverter} - EXCEEDS DC INPUTS";
                        SliderStringsLabel.ForeColor = CautionRed;
                    }
                    else
                    {
                        SliderStringsLabel.Text = $"Strings/Inv: {opt.StringsPerInverter}";
                        SliderStringsLabel.ForeColor = TextPrimary;
                    }
                    SliderHomerunLabel.Text = $"Homerun savings vs min: {opt.HomerunSavingsPct:F0}%";
                    // Green only for a positive saving compared with the minimum string length.
                    SliderHomerunLabel.ForeColor = opt.HomerunSavingsPct > 0
                        ? SuccessGreen
                        : TextPrimary;
                }
                else
                {
                    SliderStringsLabel.Text = "";
                    SliderStringsLabel.ForeColor = TextPrimary;
                    SliderHomerunLabel.Text = "";
                }
            }

            // ── Hero strip: reflect current slider position ─────────────
            if (HeroModules != null)
                HeroModules.Text = $"{opt.Modules} modules";
            // Priority order: an over-connected option beats being the recommended length, which
            // beats over-continuous. So a recommended length that exceeds connected shows red
            // "EXCEEDS CONNECTED".
            if (HeroRecommended != null)
            {
                if (opt.ExceedsConnected)
                {
                    HeroRecommended.Text = $"Selected: {optimizers} (EXCEEDS CONNECTED)";
                    HeroRecommended.ForeColor = CautionRed;
                }
                else if (optimizers == Result.RecommendedStringLength)
                {
                    HeroRecommended.Text = $"Recommended: {Result.RecommendedStringLength} optimizers";
                    HeroRecommended.ForeColor = SuccessGreen;
                }
                else if (opt.ExceedsContinuous)
                {
                    HeroRecommended.Text = $"Selected: {optimizers} (exceeds continuous)";
                    HeroRecommended.ForeColor = WarningAmber;
                }
                else
                {
                    HeroRecommended.Text = $"Selected: {optimizers} optimizers";
                    HeroRecommended.ForeColor = BranchBlue;
                }
            }

            // Forces PaintPowerBar to redraw for the new slider position.
            if (barPanel != null) barPanel.Invalidate();
        }

        /// <summary>
        /// Overwrites the strings label with the count the caller actually assigned. A later
        /// UpdateSliderMetrics call replaces it again with the option's value.
        /// </summary>
        public void UpdateActualStringsPerInverter(int actualStringsPerInv, int totalDcInputs)
        {
            if (SliderStringsLabel == null) return;
            // A missing label or a count of 0 or less leaves the current text untouched.
            if (actualStringsPerInv <= 0) return;

            // A totalDcInputs of 0 or less counts as unknown and is never flagged. For example, 5
            // strings with 4 inputs shows red "EXCEEDS 4 DC INPUTS", while 3 strings with 0 inputs
            // shows "3 of ?".
            if (totalDcInputs > 0 && actualStringsPerInv > totalDcInputs)
            {
                SliderStringsLabel.Text = $"Strings/Inv: {actualStringsPerInv} - EXCEEDS {totalDcInputs} DC INPUTS";
                SliderStringsLabel.ForeColor = CautionRed;
            }
            else
            {
                SliderStringsLabel.Text = $"Strings/Inv: {actualStringsPerInv} of {(totalDcInputs > 0 ? totalDcInputs.ToString() : "?")}";
                SliderStringsLabel.ForeColor = TextPrimary;
            }
        }

        /// <summary>
        /// Metrics are refreshed before the event is raised, so subscribers reading StringPowerKw
        /// or ModulesPerString see the new values.
        /// </summary>
        private void OnStringSliderChanged(object sender, EventArgs e)
        {
            int optimizers = StringSlider.Value;
            UpdateSliderMetrics(optimizers);
            StringSliderChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Updates the label text first, then notifies subscribers.
        /// </summary>
        private void OnInverterSliderChanged(object sender, EventArgs e)
        {
            if (InverterSliderLabel != null)
                InverterSliderLabel.Text = InverterSlider.Value.ToString();
            InverterSliderChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Draws a horizontal bar scaled so the connected-power limit sits at full track width,
        /// with markers for the continuous and connected limits.
        /// </summary>
        private void PaintPowerBar(object sender, PaintEventArgs e)
        {
            var result = Result;
            if (result == null || result.Options == null || result.Options.Count == 0 || StringSlider == null) return;

            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // The track keeps a 10 px margin on each side of the panel.
            int bw = barPanel.Width - 20;
            int bh = 16;
            int top = 2;
            int left = 10;

            // Use one limits family for the bar: connected AC (full-scale mark) and
            // continuous AC.
            double maxConn = result.SelectedOptimizer.MaxConnectedPowerPerString;
            double maxContinuous = result.SelectedOptimizer.MaxContinuousPowerPerString;

            // A connected limit of 0 or less draws nothing at all, not even the background track.
            if (maxConn <= 0) return;
            // Pixels per watt: a 720 px track with a 12000 W limit gives 0.06, so a 9000 W string
            // fills 540 px.
            double scale = bw / maxConn;

            // Background track
            using (var bg = new SolidBrush(Color.FromArgb(240, 240, 240)))
                g.FillRectangle(bg, left, top, bw, bh);

            // Active bar based on current slider position
            int idx = StringSlider.Value - result.MinStringLength;
            // An out-of-range slider leaves only the empty background track.
            if (idx < 0 || idx >= result.Options.Count) return;

            var opt = result.Options[idx];
            double currentW = opt.StringPowerW;
            // Capped at the track width, so power over the connected limit fills the track rather
            // than spilling past it.
            int barW = Math.Min((int)(currentW * scale), bw);
            // Red above the connected limit, amber above a positive continuous limit, otherwise
            // green.
            Color barColor = currentW > maxConn ? CautionRed :
                             maxContinuous > 0 && currentW > maxContinuous ? WarningAmber : SuccessGreen;
            using (var accent = new SolidBrush(Color.FromArgb(180, barColor)))
                g.FillRectangle(accent, left, top, barW, bh);

            // Border around the track
            using (var border = new Pen(CardBorder))
                g.DrawRectangle(border, left, top, bw, bh);

            // Continuous AC marker
            int contX = left + (int)(maxContinuous * scale);
            // A continuous limit of 0 puts this dashed marker on the track's left edge.
            var contMarker = new Pen(WarningAmber, 2) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
            using (contMarker) g.DrawLine(contMarker, contX, top - 2, contX, top + bh + 2);

            // Connected AC marker (100%)
            int connX = left + (int)(maxConn * scale);
            // Because the scale maps maxConn to bw, this marker always lands on the track's right
            // edge.
            using (var mr = new Pen(CautionRed, 2))
                g.DrawLine(mr, connX, top - 2, connX, top + bh + 2);

            // Labels — drawn on two rows when they would overlap.
            using (var markFont = new Font("Segoe UI", 7.5f))
            using (var nowFill = new SolidBrush(TextPrimary))
            using (var contFill = new SolidBrush(WarningAmber))
            using (var connFill = new SolidBrush(TextSecondary))
            {
                // The current string power is drawn inside the bar near its left end.
                g.DrawString($"{currentW / 1000:F1} kW", markFont, nowFill, left + 4, top + 3);
                string markText = $"{maxContinuous / 1000:F0} kW cont";
                string mrText = $"{maxConn / 1000:F0} kW connected";
                var markSize = g.MeasureString(markText, markFont);
                var markMrSize = g.MeasureString(mrText, markFont);
                float contTextX = contX + 4;
                // The connected label is right-aligned to the end of the track.
                float contTextX_clamped = left + bw - markMrSize.Width;
                // If the continuous label would come within 4 px of the connected label, the
                // connected label drops 13 px to a second row. Both rows fit within the 50 px
                // panel.
                if (contTextX + markSize.Width > contTextX_clamped - 4f)
                {
                    // Continuous label would overlap connected — move connected to its own row
                    g.DrawString(markText, markFont, contFill, contTextX, top + bh + 3);
                    g.DrawString(mrText, markFont, connFill, contTextX_clamped, top + bh + 3 + 13);
                }
                else
                {
                    // Both labels fit on one row
                    g.DrawString(markText, markFont, contFill, contTextX, top + bh + 3);
                    g.DrawString(mrText, markFont, connFill, contTextX_clamped, top + bh + 3);
                }
            }
        }

        /// <summary>
        /// Repeats Build's horizontal geometry for a new client width, using the stored _cardX.
        /// Only X positions and widths change; every Top stays as Build set it. Controls that were
        /// never created are skipped.
        /// </summary>
        public void Reflow(int clientWidth)
        {
            int cw = clientWidth - _cardX * 2;
            // Equals the cw-20 width that Build gave the power bar.
            int innerW = cw - 20;

            if (_titleLabel != null) _titleLabel.Width = cw - 300;
            if (_rangeLabel != null) _rangeLabel.Location = new Point(_cardX + cw - 290, _rangeLabel.Top);
            if (StringSlider != null) StringSlider.Width = cw - 75;
            if (_maxLabel != null) _maxLabel.Location = new Point(_cardX + cw - 30, _maxLabel.Top);

            // (innerW-15)/4 equals Build's (cw-20-15)/4, so the columns line up with their
            // original layout.
            int colWidth = (innerW - 15) / 4;
            int col1 = _cardX + 10;
            int col2 = col1 + colWidth + 5;
            int col3 = col2 + colWidth + 5;
            int col4 = col3 + colWidth + 5;
            ReflowLabel(SliderOptLabel, col1, colWidth);
            ReflowLabel(SliderModLabel, col2, colWidth);
            ReflowLabel(SliderPowerLabel, col3, colWidth);
            ReflowLabel(SliderClipLabel, col4, colWidth);
            ReflowLabel(SliderContLabel, col1, colWidth);
            ReflowLabel(SliderConnLabel, col2, colWidth);
            ReflowLabel(SliderStringsLabel, col3, colWidth);
            ReflowLabel(SliderHomerunLabel, col4, colWidth);
            if (barPanel != null)
            {
                barPanel.Width = innerW;
                // Invalidated because the scale depends on the new panel width.
                barPanel.Invalidate();
            }
            if (InverterSlider != null) InverterSlider.Width = cw - 120;
        }

        /// <summary>
        /// Moves a label horizontally and resizes it, keeping its vertical position; a null label
        /// is ignored.
        /// </summary>
        private static void ReflowLabel(Label lbl, int x, int w)
        {
            if (lbl == null) return;
            lbl.Location = new Point(x, lbl.Top);
            lbl.Width = w;
        }

        /// <summary>
        /// Metric labels start empty; UpdateSliderMetrics supplies their text.
        /// </summary>
        private static Label CreateMetricLabel(int x, int y, int width)
        {
            return new Label
            {
                Location = new Point(x, y),
                Size = new Size(width, 20),
                Font = new Font("Segoe UI", 9),
                ForeColor = TextPrimary
            };
        }

        private static Label CreateCardTitle(string text, int x, int y, int w)
        {
            // Upper-cases the title with invariant culture; a null text throws
            // NullReferenceException.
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
    }
}
