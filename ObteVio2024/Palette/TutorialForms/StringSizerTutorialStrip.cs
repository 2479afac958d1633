/*
 * Builds a docked help panel beside a string-sizing form, with a title, a live status banner and
 * three collapsible text sections. Relayout stacks the banner and sections under the subheader,
 * and it runs whenever the control resizes, the banner text changes or a section opens or closes,
 * so positions always follow current heights. Callers report form status through SetState and
 * per-field focus through OnFieldFocus. SetCollapsed narrows the panel so that only the toggle
 * button shows. The only shared state is the collapsed flag plus each section's own expanded flag.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObteVio.Palette.TutorialForms
{
    /// <summary>
    /// 320 px docked tutorial panel for StringSizer:
    /// collapse-to-32px, accordion of rationale/mistakes/thermal-model.
    /// </summary>
    internal sealed class StringSizerTutorialStrip : UserControl
    {
        /// <summary>
        /// The two widths SetCollapsed switches between; the fixed 292 px text and section widths
        /// fit inside the 320 px expanded width after the 12 px content offset and 16 px size
        /// reduction.
        /// </summary>
        public const int ExpandedWidth = 320;
        public const int CollapsedWidth = 32;

        private static readonly Color BgColor = Color.FromArgb(250, 250, 247);
        private static readonly Color AccentColor = ZalvaBex.GreenOnLight;
        private static readonly Color HeaderColor = Color.FromArgb(33, 33, 33);
        private static readonly Color BodyColor = Color.FromArgb(60, 60, 60);
        private static readonly Color MutedColor = Color.FromArgb(120, 120, 120);

        private readonly Panel _leftBorder;
        private readonly Button _collapseToggle;
        private readonly Panel _content;
        private readonly Label _header;
        private readonly Label _subheader;
        private readonly Label _liveStatus;
        private readonly Accordion _necSection;
        private readonly Accordion _mistakesSection;
        private readonly Accordion _thermalSection;
        /// <summary>
        /// Tracks whether the panel is collapsed; it controls the width, the toggle arrow and
        /// content visibility.
        /// </summary>
        private bool _collapsed;

        /// <summary>
        /// Filling has no case in SetState, so passing it leaves the banner text unchanged.
        /// </summary>
        public enum StripState { Empty, Filling, Ready, Blocked, Calculating }

        public StringSizerTutorialStrip()
        {
            Width = ExpandedWidth;
            BackColor = BgColor;

            _leftBorder = new Panel { Dock = DockStyle.Left, Width = 2, BackColor = AccentColor };
            Controls.Add(_leftBorder);

            _collapseToggle = new Button
            {
                Text = "▶", Size = new Size(24, 24), FlatStyle = FlatStyle.Flat,
                BackColor = BgColor, ForeColor = MutedColor, Font = new Font("Segoe UI", 8f),
                Cursor = Cursors.Hand, TabStop = false
            };
            _collapseToggle.FlatAppearance.BorderSize = 0;
            // Toggling goes through SetCollapsed so that the width, the arrow and the layout all
            // change together.
            _collapseToggle.Click += (s, e) => SetCollapsed(!_collapsed);

            _content = new Panel { Location = new Point(12, 8), AutoScroll = true, BackColor = BgColor };

            _header = new Label
            {
                Text = "StringSizer",
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                ForeColor = HeaderColor, Location = new Point(0, 0), AutoSize = true
            };
            _content.Controls.Add(_header);

            _subheader = new Label
            {
                Text = "Computes the target string length - the longest string that stays inside the inverter's cold-Voc window per NEC 690.7(A)(3). Runs on PVTools (pvlib).",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Italic),
                ForeColor = MutedColor, Location = new Point(0, 26), MaximumSize = new Size(292, 0), AutoSize = true
            };
            _content.Controls.Add(_subheader);

            // Live status banner: tells the user what to do next.
            _liveStatus = new Label
            {
                Text = "Fill fields top-to-bottom. Start with zip code - it drives Tmin via climate lookup.",
                Font = new Font("Segoe UI", 9f),
                ForeColor = BodyColor,
                Location = new Point(0, 76), MaximumSize = new Size(292, 0), AutoSize = true,
                Padding = new Padding(10, 8, 10, 8),
                BackColor = Color.FromArgb(240, 245, 237)
            };
            _content.Controls.Add(_liveStatus);

            _necSection = new Accordion("NEC 690.7(A)(3)",
                "NEC 690.7(A)(3) - maximum PV system voltage.\n" +
                "Voc_cold = Voc(STC) × (1 + β/100 × (Tmin − 25°C))\n" +
                "String total = n × Voc_cold, must stay ≤ inverter max DC.\n" +
                "Tmin comes from zip-code climate lookup. β from module datasheet.");
            _mistakesSection = new Accordion("Common mistakes",
                "• Calculate stays gray? Any required field empty disables it.\n" +
                "• Picked Fixed Tilt for a tracker project? GCR/max-angle won't appear.\n" +
                "• Blank zip → no Tmin → Calculate disabled.\n" +
                "• Dual-inverter design? Click \"+ Add Type B inverter\".\n" +
                "• SolarEdge without optimizer set = wrong sizing mode. Pick one or click Auto.");
            _thermalSection = new Accordion("Thermal model options",
                "• open rack glass polymer - rooftop ≥4\" standoff or fixed-tilt ground, monofacial (DEFAULT)\n" +
                "• open rack glass glass - bifacial ground-mount / tracker\n" +
                "• close mount glass glass - BIPV or tight rooftop (<4\" standoff)\n" +
                "• insulated back glass polymer - roof-integrated shingles (rare)");

            _necSection.ExpandedChanged += (s, e) => Relayout();
            _mistakesSection.ExpandedChanged += (s, e) => Relayout();
            _thermalSection.ExpandedChanged += (s, e) => Relayout();

            _content.Controls.Add(_necSection);
            _content.Controls.Add(_mistakesSection);
            _content.Controls.Add(_thermalSection);

            // The toggle is added after the content panel; WinForms paints later-added controls
            // underneath, so the toggle is brought to the front where the two overlap.
            Controls.Add(_content);
            Controls.Add(_collapseToggle);
            _collapseToggle.BringToFront();

            // Every resize re-anchors the toggle to the right edge and resizes the scrollable
            // content to match.
            Resize += (s, e) => Relayout();
            Relayout();
        }

        /// <summary>
        /// Positions depend on auto-sized label heights, so each element is placed below the
        /// previous one's Bottom. For example, if the subheader ends at 60, the banner goes at 72,
        /// and if the banner ends at 120, the first section goes at 136.
        /// </summary>
        private void Relayout()
        {
            // Keeps the toggle 28 px from the right edge: at x 292 when expanded (320 wide) and at
            // x 4 when collapsed (32 wide).
            _collapseToggle.Location = new Point(Width - 28, 4);
            _content.Size = new Size(Width - 16, Height - 16);

            int y = _subheader.Bottom + 12;
            _liveStatus.Location = new Point(0, y);
            y = _liveStatus.Bottom + 16;

            _necSection.Location = new Point(0, y);
            y = _necSection.Bottom + 8;
            _mistakesSection.Location = new Point(0, y);
            y = _mistakesSection.Bottom + 8;
            _thermalSection.Location = new Point(0, y);

            // Content is hidden rather than removed when collapsed, so its text and expanded
            // sections survive a later expand.
            _content.Visible = !_collapsed;
        }

        public void SetCollapsed(bool collapsed)
        {
            _collapsed = collapsed;
            // Changing Width raises Resize, which already calls Relayout. The explicit call below
            // is still needed so that the arrow and visibility update even when the width does not
            // change.
            Width = collapsed ? CollapsedWidth : ExpandedWidth;
            _collapseToggle.Text = collapsed ? "◀" : "▶";
            Relayout();
        }

        /// <summary>Called on focus-in for any input control.</summary>
        public void OnFieldFocus(string fieldKey)
        {
            // Null or empty keys are ignored entirely, so they neither change the banner nor touch
            // the thermal section.
            if (string.IsNullOrEmpty(fieldKey)) return;
            // Keys without an entry leave the banner text as it was, but the thermal-section line
            // below still runs.
            if (StringSizerTutorialCopy.FieldRationale.TryGetValue(fieldKey, out string rationale))
                SetLiveStatus(rationale);
            // Auto-expand the thermal model section when the user reaches the racking pick.
            _thermalSection.SetExpanded(fieldKey == "rackingMenu");
        }

        public void SetState(StripState state, string blockedReason = null)
        {
            switch (state)
            {
                case StripState.Empty:
                    SetLiveStatus("Fill fields top-to-bottom. Start with zip code - it drives Tmin via climate lookup.");
                    break;
                case StripState.Ready:
                    SetLiveStatus("Ready. PVTools will compute cold-Voc using module β + site Tmin + inverter max.");
                    break;
                case StripState.Blocked:
                    // A null or empty reason leaves the message ending at the colon; otherwise the
                    // reason is appended after one space.
                    SetLiveStatus("Calculate is disabled until you fill:" + (string.IsNullOrEmpty(blockedReason) ? "" : " " + blockedReason));
                    break;
                case StripState.Calculating:
                    SetLiveStatus("Sending to PVTools. pvlib computing cold-Voc at your zip's climate Tmin. Typical 2-10s.");
                    break;
            }
        }

        /// <summary>
        /// The banner is auto-sized, so new text can change its height, and Relayout shifts the
        /// sections below it.
        /// </summary>
        private void SetLiveStatus(string text)
        {
            _liveStatus.Text = text;
            Relayout();
        }

        /// <summary>
        /// Collapsible section made of a header button and a body label; its height is either the
        /// 22 px header alone or the header plus the body.
        /// </summary>
        private sealed class Accordion : Panel
        {
            private readonly Button _toggle;
            private readonly Label _body;
            private bool _expanded;

            public Accordion(string title, string body)
            {
                Width = 292;
                BackColor = StringSizerTutorialStrip.BgColor;

                _toggle = new Button
                {
                    Text = "▸  " + title,
                    FlatStyle = FlatStyle.Flat,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                    ForeColor = StringSizerTutorialStrip.BodyColor,
                    BackColor = StringSizerTutorialStrip.BgColor,
                    Size = new Size(Width, 22),
                    Location = new Point(0, 0),
                    Cursor = Cursors.Hand,
                    Padding = new Padding(2, 0, 0, 0),
                    TabStop = false
                };
                _toggle.FlatAppearance.BorderSize = 0;
                // Clicks route through SetExpanded so that programmatic and user toggles share one
                // path.
                _toggle.Click += (s, e) => SetExpanded(!_expanded);
                Controls.Add(_toggle);

                _body = new Label
                {
                    Text = body,
                    Font = new Font("Segoe UI", 8.5f),
                    ForeColor = StringSizerTutorialStrip.BodyColor,
                    MaximumSize = new Size(Width - 8, 0),
                    AutoSize = true,
                    Location = new Point(8, 24),
                    Visible = false
                };
                Controls.Add(_body);
                // Starts collapsed at the header height; the body is hidden until
                // SetExpanded(true).
                Height = 22;
            }

            public event EventHandler ExpandedChanged;

            /// <summary>
            /// Returns early when nothing changes, so repeated calls from OnFieldFocus raise no
            /// events and trigger no relayout.
            /// </summary>
            public void SetExpanded(bool expanded)
            {
                if (_expanded == expanded) return;
                _expanded = expanded;
                _body.Visible = expanded;
                // Swaps only the 3-character arrow prefix, which is the arrow plus two spaces. For
                // example, "▸  Common mistakes" becomes "▾  Common mistakes".
                _toggle.Text = (expanded ? "▾  " : "▸  ") + _toggle.Text.Substring(3);
                // The expanded height is the body's bottom edge plus 4: a body 60 px tall at y 24
                // gives 88.
                Height = expanded ? _body.Bottom + 4 : 22;
                // Raised after Height is updated, so the parent's Relayout reads the new Bottom
                // when it places the sections below.
                ExpandedChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
