/*
 * Builds a side strip of fixed help text for the string-sizing form: a header, a live status box
 * and three collapsible sections, all inside a scrolling panel. The host drives it through
 * SetState, OnFieldFocus and SetCollapsed. Each of these ends in Relayout, which restacks the
 * status box and sections below the subheader, so a change in wrapped text height or section
 * height pushes later items down. A nested Accordion raises ExpandedChanged when it opens or
 * closes, and the strip answers that with Relayout as well.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObteVio.Palette.TutorialForms
{
    internal sealed class StringSizerTutorialStrip : UserControl
    {
        /// <summary>
        /// SetCollapsed switches between these two widths. At 32 the toggle, placed at Width - 28,
        /// sits 4 pixels from the left edge.
        /// </summary>
        public const int ExpandedWidth = 320;
        public const int CollapsedWidth = 32;

        /// <summary>
        /// Filling is the only state for which SetState leaves the status text unchanged.
        /// </summary>
        public enum StripState { Empty, Filling, Ready, Blocked, Calculating }

        /// <summary>
        /// These colours are static so the nested Accordion can paint with BgColor and BodyColor
        /// too.
        /// </summary>
        private static readonly Color BgColor     = Color.FromArgb(250, 250, 247);
        private static readonly Color AccentColor = ZalvaBex.GreenOnLight;
        private static readonly Color HeaderColor = Color.FromArgb(33, 33, 33);
        private static readonly Color BodyColor   = Color.FromArgb(60, 60, 60);
        private static readonly Color MutedColor  = Color.FromArgb(120, 120, 120);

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
        /// Starts false, so the strip opens expanded at ExpandedWidth.
        /// </summary>
        private bool _collapsed;

        public StringSizerTutorialStrip()
        {
            Width = ExpandedWidth;
            BackColor = BgColor;

            _leftBorder = new Panel { Dock = DockStyle.Left, Width = 2, BackColor = AccentColor };
            Controls.Add(_leftBorder);

            _collapseToggle = new Button
            {
                Text = "\u25B6",
                Size = new Size(24, 24),
                FlatStyle = FlatStyle.Flat,
                BackColor = BgColor,
                ForeColor = MutedColor,
                Font = new Font("Segoe UI", 8f),
                Cursor = Cursors.Hand,
                TabStop = false
            };
            _collapseToggle.FlatAppearance.BorderSize = 0;
            // The toggle only flips the current state. SetCollapsed handles the width, the glyph
            // and the layout.
            _collapseToggle.Click += (s, e) => SetCollapsed(!_collapsed);

            _content = new Panel
            {
                Location = new Point(12, 8),
                AutoScroll = true,
                BackColor = BgColor
            };

            _header = new Label
            {
                Text = "StringSizer",
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                ForeColor = HeaderColor,
                Location = new Point(0, 0),
                AutoSize = true
            };
            _content.Controls.Add(_header);

            // MaximumSize with height 0 lets the label wrap at 292 pixels and grow downward. This
            // is the same width as each Accordion, so the text lines up with the sections.
            _subheader = new Label
            {
                Text = "Computes the target string length - the longest string that stays inside the inverter's cold-Voc window per NEC 690.7(A)(3). Runs on PVTools (pvlib).",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Italic),
                ForeColor = MutedColor,
                Location = new Point(0, 26),
                MaximumSize = new Size(292, 0),
                AutoSize = true
            };
            _content.Controls.Add(_subheader);

            _liveStatus = new Label
            {
                Text = "Fill fields top-to-bottom. Start with zip code - it drives Tmin via climate lookup.",
                Font = new Font("Segoe UI", 9f),
                ForeColor = BodyColor,
                Location = new Point(0, 76),
                MaximumSize = new Size(292, 0),
                AutoSize = true,
                Padding = new Padding(10, 8, 10, 8),
                BackColor = Color.FromArgb(240, 245, 237)
            };
            _content.Controls.Add(_liveStatus);

            // Each section starts folded to its 22-pixel header and shows its body only when
            // expanded.
            _necSection = new Accordion(
                "NEC 690.7(A)(3)",
                "NEC 690.7(A)(3) - maximum PV system voltage.\n" +
                "Voc_cold = Voc(STC) \u00D7 (1 + \u03B2/100 \u00D7 (Tmin \u2212 25\u00B0C))\n" +
                "String total = n \u00D7 Voc_cold, must stay \u2264 inverter max DC.\n" +
                "Tmin comes from zip-code climate lookup. \u03B2 from module datasheet.");
            _mistakesSection = new Accordion(
                "Common mistakes",
                "\u2022 Calculate stays gray? Any required field empty disables it.\n" +
                "\u2022 Picked Fixed Tilt for a tracker project? GCR/max-angle won't appear.\n" +
                "\u2022 Blank zip \u2192 no Tmin \u2192 Calculate disabled.\n" +
                "\u2022 Dual-inverter design? Click \"+ Add Type B inverter\".\n" +
                "\u2022 SolarEdge without optimizer set = wrong sizing mode. Pick one or click Auto.");
            _thermalSection = new Accordion(
                "Thermal model options",
                "\u2022 open rack glass polymer - rooftop \u22654\" standoff or fixed-tilt ground, monofacial (DEFAULT)\n" +
                "\u2022 open rack glass glass - bifacial ground-mount / tracker\n" +
                "\u2022 close mount glass glass - BIPV or tight rooftop (<4\" standoff)\n" +
                "\u2022 insulated back glass polymer - roof-integrated shingles (rare)");

            // Opening or closing a section changes its Height, so everything below it must be
            // moved.
            _necSection.ExpandedChanged += (s, e) => Relayout();
            _mistakesSection.ExpandedChanged += (s, e) => Relayout();
            _thermalSection.ExpandedChanged += (s, e) => Relayout();

            _content.Controls.Add(_necSection);
            _content.Controls.Add(_mistakesSection);
            _content.Controls.Add(_thermalSection);

            Controls.Add(_content);
            // The toggle is added after the content panel and overlaps it. Relayout brings it to
            // the front each time so it stays clickable.
            Controls.Add(_collapseToggle);

            // Resizing changes the content panel size and the toggle position, so both are
            // recomputed.
            Resize += (s, e) => Relayout();
            // Runs once at the starting width so the stack is placed before the control is first
            // shown.
            Relayout();
        }

        /// <summary>
        /// Stacks the items from the subheader's actual bottom, with gaps of 12, 16 and 8 pixels.
        /// For example, if the subheader ends at y 60, the status box goes to 72. If the status box
        /// then ends at 130, the NEC section starts at 146. While that section is folded at 22
        /// pixels high, the mistakes section starts at 176.
        /// </summary>
        private void Relayout()
        {
            _collapseToggle.Location = new Point(Width - 28, 4);
            _collapseToggle.BringToFront();
            // Content is inset 16 pixels on each axis, matching its 12,8 origin, so it stays clear
            // of the 2-pixel accent border. The toggle it overlaps is kept in front.
            _content.Size = new Size(Width - 16, Height - 16);

            int y = _subheader.Bottom + 12;
            _liveStatus.Location = new Point(0, y);
            y = _liveStatus.Bottom + 16;
            _necSection.Location = new Point(0, y);
            y = _necSection.Bottom + 8;
            _mistakesSection.Location = new Point(0, y);
            y = _mistakesSection.Bottom + 8;
            _thermalSection.Location = new Point(0, y);

            // When collapsed, only the toggle and the accent border stay visible.
            _content.Visible = !_collapsed;
        }

        public void SetCollapsed(bool collapsed)
        {
            _collapsed = collapsed;
            // A width change raises Resize, which already runs Relayout. The explicit call below
            // still updates the content visibility when the width does not change, such as
            // expanding a strip that is already expanded.
            Width = collapsed ? CollapsedWidth : ExpandedWidth;
            _collapseToggle.Text = collapsed ? "\u25C0" : "\u25B6";
            Relayout();
        }

        /// <summary>
        /// An empty key does nothing. A key with no entry in FieldRationale keeps the current
        /// status text but still affects the thermal section.
        /// </summary>
        public void OnFieldFocus(string fieldKey)
        {
            if (string.IsNullOrEmpty(fieldKey)) return;
            if (StringSizerTutorialCopy.FieldRationale.TryGetValue(fieldKey, out var msg))
                SetLiveStatus(msg);

            // The thermal section opens only for the racking field and closes for any other key.
            // SetExpanded ignores calls that would not change its state.
            bool wantThermal = fieldKey == "rackingMenu";
            _thermalSection.SetExpanded(wantThermal);
        }

        public void SetState(StripState state, string blockedReason = null)
        {
            switch (state)
            {
                case StripState.Empty:
                    SetLiveStatus("Fill fields top-to-bottom. Start with zip code - it drives Tmin via climate lookup.");
                    break;
                case StripState.Filling:
                    break;
                case StripState.Ready:
                    SetLiveStatus("Ready. PVTools will compute cold-Voc using module \u03B2 + site Tmin + inverter max.");
                    break;
                case StripState.Blocked:
                    // With a null or empty reason, the message ends at the colon.
                    SetLiveStatus("Calculate is disabled until you fill:" +
                        (string.IsNullOrEmpty(blockedReason) ? "" : " " + blockedReason));
                    break;
                case StripState.Calculating:
                    SetLiveStatus("Sending to PVTools. pvlib computing cold-Voc at your zip's climate Tmin. Typical 2-10s.");
                    break;
            }
        }

        /// <summary>
        /// New text can wrap to a different number of lines, which changes the status box height,
        /// so the sections below are restacked.
        /// </summary>
        private void SetLiveStatus(string text)
        {
            _liveStatus.Text = text;
            Relayout();
        }

        // ---------------------------------------------------------------
        // Accordion: tiny expand/collapse panel with caret + label header.
        // ---------------------------------------------------------------
        private sealed class Accordion : Panel
        {
            private readonly Button _toggle;
            private readonly Label _body;
            /// <summary>
            /// Starts false, which matches the hidden body and the 22-pixel height set in the
            /// constructor.
            /// </summary>
            private bool _expanded;

            public event EventHandler ExpandedChanged;

            public Accordion(string title, string body)
            {
                // Width is set first because the toggle size and the body's wrap width are both
                // taken from it.
                Width = 292;
                BackColor = BgColor;

                _toggle = new Button
                {
                    Text = "\u25B8  " + title,
                    FlatStyle = FlatStyle.Flat,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                    ForeColor = BodyColor,
                    BackColor = BgColor,
                    Size = new Size(Width, 22),
                    Location = new Point(0, 0),
                    Cursor = Cursors.Hand,
                    Padding = new Padding(2, 0, 0, 0),
                    TabStop = false
                };
                _toggle.FlatAppearance.BorderSize = 0;
                _toggle.Click += (s, e) => SetExpanded(!_expanded);

                Controls.Add(_toggle);

                _body = new Label
                {
                    Text = body,
                    Font = new Font("Segoe UI", 8.5f),
                    ForeColor = BodyColor,
                    MaximumSize = new Size(Width - 8, 0),
                    AutoSize = true,
                    Location = new Point(8, 24),
                    Visible = false
                };
                Controls.Add(_body);

                // The panel starts folded, with only the header button showing.
                Height = 22;
            }

            public void SetExpanded(bool expanded)
            {
                // Returning early avoids raising ExpandedChanged, and so an extra Relayout, when
                // the state is already the one requested.
                if (_expanded == expanded) return;
                _expanded = expanded;
                _body.Visible = expanded;
                // Substring(3) drops the caret and its two spaces and keeps the title, so the
                // prefix must stay three characters long. For example, "▸  Common mistakes"
                // becomes "▾  Common mistakes".
                _toggle.Text = (expanded ? "\u25BE  " : "\u25B8  ") + _toggle.Text.Substring(3);
                // The body starts at y 24, so a body 60 pixels tall gives an expanded height of 24
                // + 60 + 4 = 88.
                Height = expanded ? (_body.Bottom + 4) : 22;
                ExpandedChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
