using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ObteVio
{
    /// <summary>
    /// Renders one inverter's worth of controls (type label, power bar, sliders, info links)
    /// into a parent Form. Owns position math for everything it places inside the card.
    ///
    /// Slider events:
    ///   StringSliderChanged   — fired whenever the string slider value changes
    ///   InverterSliderChanged — fired whenever the inverter slider value changes
    /// Reflow(clientWidth) re-sizes the card's controls to a new width.
    /// </summary>

    public class InverterPanelBuilder
    {
        // ---- Theme palette ----
        private static readonly System.Drawing.Color BranchBlue = System.Drawing.Color.FromArgb(0, 120, 215);
        private static readonly System.Drawing.Color SubtleGray = System.Drawing.Color.FromArgb(248, 248, 248);
        private static readonly System.Drawing.Color TextPrimary = System.Drawing.Color.FromArgb(30, 30, 30);
        private static readonly System.Drawing.Color TextSecondary = System.Drawing.Color.FromArgb(100, 100, 100);
        private static readonly System.Drawing.Color CardBorder = System.Drawing.Color.FromArgb(228, 228, 228);
        private static readonly System.Drawing.Color SuccessGreen = ZalvaBex.GreenOnLight;
        private static readonly System.Drawing.Color WarningAmber = System.Drawing.Color.FromArgb(200, 140, 0);
        private static readonly System.Drawing.Color CautionRed = System.Drawing.Color.FromArgb(200, 50, 50);

        /// <summary>Maximum number of inverters in the inverter slider. Default 20.</summary>
        public int InverterSliderMax { get; set; } = 20;

        /// <summary>Fires whenever the string slider value changes.
        /// Caller reads back the change via ModulesPerString / StringPowerKw.</summary>
        public event EventHandler StringSliderChanged;
        public event EventHandler InverterSliderChanged;

        /// <summary>The result being rendered</summary>
        public OptimizerSizingResult Result { get; }

        /// <summary>The inverter name being rendered</summary>
        public string InverterName { get; }

        /// <summary>The type key (A, B, C...) for display</summary>
        public char TypeKey { get; }

        /// <summary>The string slider widget. Its ValueChanged is wired by this builder.</summary>
        public TrackBar StringSlider { get; private set; }

        /// <summary>The inverter slider widget. Its ValueChanged is wired by this builder.</summary>
        public TrackBar InverterSlider { get; private set; }

        /// <summary>The inverter slider value label</summary>
        public Label InverterSliderLabel { get; private set; }

        // ---- Slider metric labels — exposed so the form's smart layout helper can find/position them
        public Label SliderOptLabel { get; private set; }
        public Label SliderModLabel { get; private set; }
        public Label SliderPowerLabel { get; private set; }
        public Label SliderContLabel { get; private set; }
        public Label SliderConnLabel { get; private set; }
        public Label SliderClipLabel { get; private set; }
        public Label SliderStringsLabel { get; private set; }
        public Label SliderHomerunLabel { get; private set; }

        // ---- Hero approximations (kept for compatibility with existing reflow paths) ----
        public Label HeroRange { get; private set; }
        public Label HeroModules { get; private set; }
        public Label HeroRecommended { get; private set; }

        // ---- Power bar paint panel — resized by Reflow()
        private Panel barPanel;

        // ---- Card metadata captured at Build() time, used by Reflow()
        private int _cardX;
        private Label _titleLabel;
        private Label _rangeLabel;
        private Label _minLabel;
        private Label _maxLabel;
        private Label _invertersTextLabel;

        /// <summary>
        /// Computed values exposed for the form to consume (e.g. building pendingTypes for AddRun).
        /// </summary>
        public int ModulesPerString
        {
            get
            {
                // With no string slider (fewer than two options) or no selected optimizer, this
                // falls back to the fixed value in the result, or 0 when there is no result.
                if (StringSlider == null || Result == null || Result.SelectedOptimizer == null)
                    return Result?.ModulesPerString ?? 0;

                // The slider counts optimizers, so modules equal optimizers times modules per
                // optimizer. For example, 12 optimizers at 2 modules each gives 24.
                return StringSlider.Value * Result.SelectedOptimizer.ModulesPerOptimizer;
            }
        }

        public double StringPowerKw
        {
            get
            {
                // Without a slider or an option list, the result's fixed per-string power in watts
                // is used, converted to kW.
                if (StringSlider == null || Result == null || Result.Options == null)
                    return Result != null ? Result.PowerPerString / 1000.0 : 0;

                // Options holds one entry per optimizer count, starting at MinStringLength. For
                // example, with a minimum of 8, slider value 11 reads Options[3]. A value outside
                // the list returns 0, not a stale power.
                int idx = StringSlider.Value - Result.MinStringLength;
                if (idx >= 0 && idx < Result.Options.Count)
                    return Result.Options[idx].StringPowerW / 1000.0;

                return 0;
            }
        }

        public InverterPanelBuilder(OptimizerSizingResult result, string inverterName, char typeKey)
        {
            Result = result ?? throw new ArgumentNullException(nameof(result));
            InverterName = inverterName ?? "";
            TypeKey = typeKey;
        }

        /// <summary>
        /// Builds all controls for this inverter type into the parent form.
        /// </summary>
        /// <param name="parent">Host form</param>
        /// <param name="cardX">Left edge x for the card layout</param>
        /// <param name="cy">Cursor y, advanced as child controls are placed</param>
        /// <returns>Final cursor y after controls placed</returns>
        public int Build(Form parent, int cardX, ref int cy)
        {
            _cardX = cardX;
            int scrollClientWidth = parent.ClientSize.Width;
            // The card is inset by cardX on both sides. Reflow repeats this formula, so both
            // places must change together.
            int sizingCardW = scrollClientWidth - cardX * 2;

            OptimizerSizingResult result = Result;

            // Get full inverter data for hero section
            StringSizeForm.InverterData invData = DBUtils.GetInverterFromDB(InverterName);

            string invSpecs = invData != null
                ? $"{invData.maxACPower ?? "?"}kW | {invData.numMpptTrackers ?? "?"} MPPTs | {invData.maxDCVoltage ?? "?"}V"
                : "";

            // A zero MaxStringLength leaves the range label empty and does not show "0-0".
            string rangeText = result.MaxStringLength > 0
                ? $"{result.MinStringLength}-{result.MaxStringLength} opt, rec {result.RecommendedStringLength}"
                : "";

            // 1) TYPE label
            _titleLabel = new Label
            {
                Text = $"TYPE {TypeKey}: {InverterName}",
                Location = new Point(cardX, cy),
                Size = new Size(sizingCardW - 300, 18),
                Font = new System.Drawing.Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = BranchBlue,
                AutoEllipsis = true
            };
            parent.Controls.Add(_titleLabel);
            _rangeLabel = new Label
            {
                Text = rangeText,
                Location = new Point(cardX + sizingCardW - 290, cy),
                Size = new Size(290, 18),
                Font = new System.Drawing.Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = TextSecondary,
                TextAlign = ContentAlignment.MiddleRight
            };
            parent.Controls.Add(_rangeLabel);
            cy += 18;

            // 2) Inverter specs + datasheet link
            Label specsLabel = new Label
            {
                Text = invSpecs,
                Location = new Point(cardX + 10, cy),
                Size = new Size(300, 14),
                Font = new System.Drawing.Font("Segoe UI", 7f),
                ForeColor = BranchBlue
            };
            parent.Controls.Add(specsLabel);
            if (invData != null && !string.IsNullOrEmpty(invData.pdfDownload))
            {
                string pdfUrl = invData.pdfDownload;
                LinkLabel pdfLink = new LinkLabel
                {
                    Text = "Datasheet",
                    Location = new Point(cardX + 320, cy),
                    AutoSize = true,
                    Font = new System.Drawing.Font("Segoe UI", 7f),
                    LinkColor = BranchBlue
                };
                // pdfUrl is a local copy, so the handler keeps the URL it was built with.
                pdfLink.LinkClicked += (s, ev) => {
                    // Open only validated http/https links in the default browser.
                    if (ExternalLinkPolicy.TryGetLaunchableHttpUrl(pdfUrl, out string safeUrl))
                    {
                        // UseShellExecute is required on .NET 8 to open a URL in the default
                        // browser. Without it, Process.Start treats the URL as an executable.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(safeUrl)
                        {
                            UseShellExecute = true
                        });
                    }
                };
                parent.Controls.Add(pdfLink);
            }

            // 3) Tooltip linking title + specs labels to full inverter info
            if (invData != null)
            {
                // One tooltip provider serves both the title and the specs label, so they always
                // show the same text.
                ToolTip tt = new ToolTip { AutoPopDelay = 15000, InitialDelay = 300, ReshowDelay = 200 };
                string invTip = $"{InverterName}\n\n" +
                    $"DC: P_max {invData.maxDCPower ?? "?"} kW, V_max {invData.maxDCVoltage ?? "?"} V, V_start {invData.minDCVoltageFeed ?? "?"} V, MPPT {invData.mpptVoltageRangeMin ?? "?"}-{invData.mpptVoltageRangeMax ?? "?"} V\n" +
                    $"AC: P_nom {invData.maxACPower ?? "?"} kW, I_max {invData.maxACCurrent ?? "?"} A, V_nom {invData.lastNominalVoltage ?? "?"} V\n" +
                    $"MPPTs: {invData.numMpptTrackers ?? "?"}, DC Inputs: {invData.DCInputers ?? "?"}";
                tt.SetToolTip(_titleLabel, invTip);
                tt.SetToolTip(specsLabel, invTip);
            }

            cy += 18;

            // 4) Store refs so the form can find/update controls.
            HeroRange = _rangeLabel;
            // These are hidden placeholder labels. UpdateSliderMetrics still writes to them, so
            // form code that reads them keeps working.
            HeroModules = new Label { Visible = false };
            HeroRecommended = new Label { Visible = false };

            // Slider (dynamically sized). Min/Max auto-compute from selected inverter.
            if (result.SliderMaxLength > 0 && result.Options != null && result.Options.Count > 1)
            {
                // Min label (left of slider)
                _minLabel = new Label
                {
                    Text = result.MinStringLength.ToString(),
                    Location = new Point(cardX + 10, cy + 2),
                    Size = new Size(25, 18),
                    Font = new System.Drawing.Font("Segoe UI", 8f, FontStyle.Bold),
                    ForeColor = TextSecondary,
                    TextAlign = ContentAlignment.MiddleRight
                };
                parent.Controls.Add(_minLabel);

                StringSlider = new TrackBar
                {
                    Location = new Point(cardX + 40, cy - 2),
                    Size = new Size(sizingCardW - 75, 40),
                    Minimum = result.MinStringLength,
                    Maximum = result.SliderMaxLength,
                    Value = result.RecommendedStringLength,
                    TickFrequency = 1,
                    SmallChange = 1,
                    LargeChange = 1
                };
                // The handler is attached after Value is set, so building the card fires no change
                // event. The metrics are filled in explicitly below.
                StringSlider.ValueChanged += OnStringSliderChanged;
                parent.Controls.Add(StringSlider);

                // Max label (right of slider)
                _maxLabel = new Label
                {
                    Text = result.SliderMaxLength.ToString(),
                    Location = new Point(cardX + sizingCardW - 30, cy + 2),
                    Size = new Size(25, 18),
                    Font = new System.Drawing.Font("Segoe UI", 8f, FontStyle.Bold),
                    ForeColor = TextSecondary,
                    TextAlign = ContentAlignment.MiddleLeft
                };
                parent.Controls.Add(_maxLabel);
                cy += 36;

                // Metrics row (4 columns)
                int metricColW = (sizingCardW - 20 - 15) / 4;
                int metricX1 = cardX + 10;
                int metricX2 = metricX1 + metricColW + 5;
                int metricX3 = metricX2 + metricColW + 5;
                int metricX4 = metricX3 + metricColW + 5;

                SliderOptLabel = CreateMetricLabel(metricX1, cy, metricColW);
                parent.Controls.Add(SliderOptLabel);
                SliderModLabel = CreateMetricLabel(metricX2, cy, metricColW);
                parent.Controls.Add(SliderModLabel);
                SliderPowerLabel = CreateMetricLabel(metricX3, cy, metricColW);
                parent.Controls.Add(SliderPowerLabel);
                SliderClipLabel = CreateMetricLabel(metricX4, cy, metricColW);
                parent.Controls.Add(SliderClipLabel);
                cy += 22;

                SliderContLabel = CreateMetricLabel(metricX1, cy, metricColW);
                parent.Controls.Add(SliderContLabel);
                SliderConnLabel = CreateMetricLabel(metricX2, cy, metricColW);
                parent.Controls.Add(SliderConnLabel);
                SliderStringsLabel = CreateMetricLabel(metricX3, cy, metricColW);
                parent.Controls.Add(SliderStringsLabel);
                SliderHomerunLabel = CreateMetricLabel(metricX4, cy, metricColW);
                parent.Controls.Add(SliderHomerunLabel);
                cy += 24;

                // Power bar — full width of card minus inner padding, paint panel.
                barPanel = new Panel
                {
                    Location = new Point(cardX + 10, cy),
                    Size = new Size(sizingCardW - 20, 50),
                    BackColor = Color.White
                };
                barPanel.Paint += PaintPowerBar;
                parent.Controls.Add(barPanel);
                cy += 54;

                // Compute metrics for the recommended value so labels aren't empty on open.
                UpdateSliderMetrics(result.RecommendedStringLength);
            }

            // Inverter count slider — compact; sits directly under the bar/metrics
            _invertersTextLabel = new Label
            {
                Text = "Inverters:",
                Location = new Point(cardX + 10, cy + 2),
                Size = new Size(65, 16),
                Font = new System.Drawing.Font("Segoe UI", 8.5f),
                ForeColor = TextSecondary
            };
            parent.Controls.Add(_invertersTextLabel);

            InverterSliderLabel = new Label
            {
                Text = "0",
                Location = new Point(cardX + 75, cy + 1),
                Size = new Size(30, 18),
                Font = new System.Drawing.Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = BranchBlue,
                TextAlign = ContentAlignment.MiddleCenter
            };
            parent.Controls.Add(InverterSliderLabel);

            InverterSlider = new TrackBar
            {
                Location = new Point(cardX + 110, cy - 4),
                Size = new Size(sizingCardW - 120, 36),
                Minimum = 0,
                           Maximum = Math.Max(1, InverterSliderMax),
                           Value = 0,
                TickFrequency = 1,
                SmallChange = 1,
                LargeChange = 1,
                Enabled = false
            };
            InverterSlider.ValueChanged += OnInverterSliderChanged;
            parent.Controls.Add(InverterSlider);
            cy += 34;

            // Card body padding.
            cy += 6;

            return cy;
        }

        /// <summary>
        /// Re-positions the labels/slider/bar to match the new card width.
        /// Caller invokes this when the scroll viewport changes width.
        /// </summary>
        public void Reflow(int clientWidth)
        {
            // This uses the same geometry as Build. _cardX is the value captured there, so Reflow
            // must only run after Build.
            int sizingCardW = clientWidth - _cardX * 2;
            int innerW = sizingCardW - 20;

            if (_titleLabel != null) _titleLabel.Width = sizingCardW - 300;
            // Only the X position is recomputed. Each control keeps the Top it got in Build.
            if (_rangeLabel != null)
                _rangeLabel.Location = new Point(_cardX + sizingCardW - 290, _rangeLabel.Top);
            if (StringSlider != null) StringSlider.Width = sizingCardW - 75;
            if (_maxLabel != null)
                _maxLabel.Location = new Point(_cardX + sizingCardW - 30, _maxLabel.Top);

            // innerW - 15 equals Build's sizingCardW - 20 - 15, so the columns line up with those
            // created in Build.
            int metricColW = (innerW - 15) / 4;
            int mx1 = _cardX + 10;
            int mx2 = mx1 + metricColW + 5;
            int mx3 = mx2 + metricColW + 5;
            int mx4 = mx3 + metricColW + 5;
            ReflowLabel(SliderOptLabel, mx1, metricColW);
            ReflowLabel(SliderModLabel, mx2, metricColW);
            ReflowLabel(SliderPowerLabel, mx3, metricColW);
            ReflowLabel(SliderClipLabel, mx4, metricColW);
            ReflowLabel(SliderContLabel, mx1, metricColW);
            ReflowLabel(SliderConnLabel, mx2, metricColW);
            ReflowLabel(SliderStringsLabel, mx3, metricColW);
            ReflowLabel(SliderHomerunLabel, mx4, metricColW);

            if (barPanel != null)
            {
                barPanel.Width = innerW;
                // The bar scale depends on the panel width, so a resize needs a repaint.
                barPanel.Invalidate();
            }
            if (InverterSlider != null)
                InverterSlider.Width = sizingCardW - 120;
        }

        private static void ReflowLabel(Label lbl, int x, int w)
        {
            if (lbl == null) return;
            lbl.Location = new Point(x, lbl.Top);
            lbl.Width = w;
        }

        // ---- helpers ----

        private static Label CreateMetricLabel(int x, int y, int width)
        {
            return new Label
            {
                Location = new Point(x, y),
                Size = new Size(width, 20),
                Font = new System.Drawing.Font("Segoe UI", 9f),
                ForeColor = TextPrimary
            };
        }

        private static Label CreateCardTitle(string text, int x, int y, int w)
        {
            // Uppercase bold section header in BranchBlue.
            return new Label
            {
                Text = text.ToUpperInvariant(),
                Location = new Point(x, y),
                Size = new Size(w, 22),
                Font = new System.Drawing.Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = BranchBlue,
                Padding = new Padding(0, 0, 0, 2)
            };
        }

        // ---- metrics ----

        /// <summary>
        /// Updates the per-optimizer metric labels for a dynamic
        /// optimizer count. Called by the slider's ValueChanged handler; exposed publicly
        /// so the form can also force a refresh.
        /// </summary>
        public void UpdateSliderMetrics(int optimizers)
        {
            OptimizerSizingResult result = Result;
            if (result == null || result.Options == null) return;

            int idx = optimizers - result.MinStringLength;
            // A value outside the option list leaves every label showing its previous text.
            if (idx < 0 || idx >= result.Options.Count) return;

            StringLengthOption opt = result.Options[idx];

            if (SliderOptLabel != null)
            {
                SliderOptLabel.Text = $"Optimizers: {opt.Optimizers}";
                // A new Font is made on every slider move and is not disposed here.
                SliderOptLabel.Font = new System.Drawing.Font("Segoe UI", 9.5f, FontStyle.Bold);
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
                // The continuous limit may be exceeded (shown as peak clipping), so amber is used
                // here. Red is kept for the connected limit.
                SliderContLabel.ForeColor = opt.ExceedsContinuous ? WarningAmber : SuccessGreen;
            }
            if (SliderConnLabel != null)
            {
                SliderConnLabel.Text = opt.ExceedsConnected
                    ? $"Connected: {opt.ConnectedUtilPct:F0}% - EXCEEDS LIMIT"
                    : $"Connected: {opt.ConnectedUtilPct:F0}%";
                SliderConnLabel.ForeColor = opt.ExceedsConnected ? CautionRed :
                    (opt.ConnectedUtilPct > 95 ? WarningAmber : TextPrimary);
            }
            if (SliderClipLabel != null)
            {
                if (opt.ExceedsContinuous)
                {
                    // The clipping shown is the percentage over 100. For example, 112% continuous
                    // use shows "+12%".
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
            // String/homerun metrics depend on actual inverter configuration.
            // Here we display whatever's currently stored.
            if (SliderStringsLabel != null && SliderHomerunLabel != null)
            {
                // A StringsPerInverter of 0 means there is no inverter configuration yet. Both
                // labels are blanked, not shown as 0.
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
                    SliderHomerunLabel.ForeColor = opt.HomerunSavingsPct > 0 ? SuccessGreen : TextPrimary;
                }
                else
                {
                    SliderStringsLabel.Text = "";
                    SliderStringsLabel.ForeColor = TextPrimary;
                    SliderHomerunLabel.Text = "";
                }
            }

            // Hero labels
            if (HeroModules != null)
                HeroModules.Text = $"{opt.Modules} modules";
            if (HeroRecommended != null)
            {
                // The order matters. Exceeding the connected limit overrides even the recommended
                // value. The recommended value in turn wins over the continuous warning.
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

            // The bar reads the slider directly, so it only needs a repaint here.
            if (barPanel != null) barPanel.Invalidate();
        }

        /// <summary>
        /// Updates the "Strings/Inv" metric using the actual string count per inverter
        /// once inverters + combiner box state are known.
        /// </summary>
        public void UpdateActualStringsPerInverter(int actualStringsPerInv, int totalDcInputs)
        {
            if (SliderStringsLabel == null) return;
            // A zero or negative count keeps the current text from UpdateSliderMetrics.
            if (actualStringsPerInv <= 0) return;  // No inverters defined — leave the placeholder

            // A totalDcInputs of 0 means the count is unknown. It is never treated as an exceeded
            // limit and is shown as "?".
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

        // ---- Internal event handlers ----

        private void OnStringSliderChanged(object sender, EventArgs e)
        {
            int optimizers = StringSlider.Value;
            UpdateSliderMetrics(optimizers);
            // Metrics are updated before subscribers are notified, so they can read the labels and
            // properties in their new state.
            StringSliderChanged?.Invoke(this, e);
        }

        private void OnInverterSliderChanged(object sender, EventArgs e)
        {
            if (InverterSliderLabel != null)
                InverterSliderLabel.Text = InverterSlider.Value.ToString();
            InverterSliderChanged?.Invoke(this, e);
        }

        // ---- Power bar paint ----

        /// <summary>
        /// Custom paints the horizontal power bar that fills based on the current slider position.
        /// Color zones: red when exceeding connected, amber when exceeding
        /// continuous, green otherwise. Cont/Conn reference lines drawn at their values.
        /// </summary>
        private void PaintPowerBar(object sender, PaintEventArgs e)
        {
            OptimizerSizingResult result = Result;
            if (result == null || result.Options == null || result.Options.Count == 0) return;
            if (StringSlider == null) return;

            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            int barW = barPanel.Width - 20;
            int barH = 16;
            int barY = 2;
            int barX = 10;

            // Real rated values from inverter specs (not our safety limits)
            double realConnectedPower = result.SelectedOptimizer.MaxConnectedPowerPerString;
            // The bar's full width is the connected limit, and the continuous limit is a marker
            // inside it.
            double realContinuousPower = result.SelectedOptimizer.MaxContinuousPowerPerString;

            // A zero or negative connected limit would give a zero or negative scale, so nothing
            // past the cleared background is drawn.
            if (realConnectedPower <= 0) return;
            // Scale example: a 380 px bar and an 11,000 W connected limit give about 0.0345 px per
            // watt, so a 9,500 W string fills about 328 px.
            double pxPerWatt = barW / realConnectedPower;

            // Background bar
            using (SolidBrush bg = new SolidBrush(Color.FromArgb(240, 240, 240)))
                g.FillRectangle(bg, barX, barY, barW, barH);

            // Find string power for current slider selection
            int stringIdx = StringSlider.Value - result.MinStringLength;
            if (stringIdx < 0 || stringIdx >= result.Options.Count) return;
            double stringPower = result.Options[stringIdx].StringPowerW;

            // Fill bar based on position — clamped to the bar width
            int fillW = Math.Min((int)(stringPower * pxPerWatt), barW);
            // Color: red if above connected, amber if above continuous, green otherwise
            Color barColor = stringPower > realConnectedPower ? CautionRed :
                             realContinuousPower > 0 && stringPower > realContinuousPower ? WarningAmber : SuccessGreen;

            // Alpha 180 lets the background and the kW text stay readable through the fill.
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(180, barColor)))
                g.FillRectangle(fill, barX, barY, fillW, barH);

            using (Pen penB = new Pen(CardBorder))
                g.DrawRectangle(penB, barX, barY, barW, barH);

            // Draw the continuous line
            int continuousLineX = barX + (int)(realContinuousPower * pxPerWatt);
            using (Pen continuousPen = new Pen(WarningAmber, 2))
            {
                continuousPen.DashStyle = DashStyle.Dash;
                g.DrawLine(continuousPen, continuousLineX, barY - 2, continuousLineX, barY + barH + 2);
            }

            // Draw the connected line at its real value position
            int connectedLineX = barX + (int)(realConnectedPower * pxPerWatt);
            using (Pen connectedPen = new Pen(CautionRed, 2))
            {
                g.DrawLine(connectedPen, connectedLineX, barY - 2, connectedLineX, barY + barH + 2);
            }

            // Power label — dynamic: show available power + both reference values
            using (System.Drawing.Font lblFont = new System.Drawing.Font("Segoe UI", 7.5f))
            {
                using (SolidBrush lblBrush = new SolidBrush(TextPrimary))
                {
                    // Current value — left side, single line
                    g.DrawString($"{stringPower / 1000.0:F1} kW", lblFont, lblBrush, barX + 4, barY + 3);

                    // Reference labels below the bar: continuous next to its marker,
                    // connected right-aligned to the bar's end.
                    using (SolidBrush amber = new SolidBrush(WarningAmber))
                    using (SolidBrush gray = new SolidBrush(TextSecondary))
                    {
                        string contText = $"{realContinuousPower / 1000.0:F0} kW cont";
                        string connText = $"{realConnectedPower / 1000.0:F0} kW connected";
                        SizeF contSize = g.MeasureString(contText, lblFont);
                        SizeF connSize = g.MeasureString(connText, lblFont);

                        float contMarkerX = continuousLineX + 4;
                        float connRightX = barX + barW - connSize.Width;
                        // If the two labels would overlap, drop the connected label to a second line
                        if (contMarkerX + contSize.Width > connRightX - 4)
                        {
                            g.DrawString(contText, lblFont, amber, contMarkerX, barY + barH + 3);
                            g.DrawString(connText, lblFont, gray, connRightX, barY + barH + 3 + 13);
                        }
                        else
                        {
                            g.DrawString(contText, lblFont, amber, contMarkerX, barY + barH + 3);
                            g.DrawString(connText, lblFont, gray, connRightX, barY + barH + 3);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Logic-only helpers for collector/combiner placement, usable without the UI.
    /// </summary>
    internal static class InverterPlacementHelper
    {
        /// <summary>
        /// Whether the upcoming inverter should be placed as a combiner box rather than a
        /// standalone inverter string. L2 inverters bypass the L2 collector / combiner-box
        /// workflow even when those flags are true.
        /// </summary>
        internal static bool IsCombinerBox(bool isL2, bool useL2Collectors, bool useCombinerBox)
        {
            // An L2 inverter is never a combiner box, whatever the collector or box flags say.
            if (isL2)
                return false;
            return useL2Collectors || useCombinerBox;
        }

        /// <summary>
        /// Resolves the input count of the combiner box for the upcoming inverter.
        /// Returns 0 when the inverter is not a combiner box.
        /// </summary>
        internal static int ResolveBoxInputCount(
            bool isL2,
            bool useL2Collectors,
            bool useCombinerBox,
            int combinerBoxConnections)
        {
            // This returns 0 for anything that is not a combiner box, so callers can tell "no box"
            // apart from a box with a given input count. combinerBoxConnections is passed through
            // unchecked.
            if (!IsCombinerBox(isL2, useL2Collectors, useCombinerBox))
                return 0;
            return combinerBoxConnections;
        }
    }
}
