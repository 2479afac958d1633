using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ObteVio.Palette
{
    /// <summary>
    /// Colours, fonts and control styles shared by the workflow palette, its step panels and the
    /// Studio tools palette. The step panels alias these (BrandBlue = Primary, SuccessGreen =
    /// Primary, CardBorder = Border, ...) so a palette change cascades. The values are the ones the
    /// panels used before they were routed through here: the brand green of ZalvaBex on white
    /// surfaces, the 248 grey for subtle surfaces, 30/100 greys for text, 228 for borders, amber
    /// for warnings and red for danger.
    /// </summary>
    public static class PaletteTheme
    {
        private const string FontFamilyName = "Segoe UI";

        public static Color Primary { get; private set; }
        public static Color OnPrimary { get; private set; }
        public static Color Surface { get; private set; }
        public static Color SurfaceSubtle { get; private set; }
        public static Color TextPrimary { get; private set; }
        public static Color TextSecondary { get; private set; }
        public static Color Border { get; private set; }
        public static Color Warning { get; private set; }
        public static Color Danger { get; private set; }

        /// <summary>Default font of a themed control tree.</summary>
        public static Font Base { get; private set; }
        public static Font Body { get; private set; }
        /// <summary>Small explanatory text under a control.</summary>
        public static Font Helper { get; private set; }
        /// <summary>Bold section and primary-button text.</summary>
        public static Font SectionHeader { get; private set; }
        public static Font StepTitle { get; private set; }
        public static Font Badge { get; private set; }
        /// <summary>Number inside the 24 px step circle.</summary>
        public static Font StepNumber { get; private set; }

        static PaletteTheme()
        {
            Refresh();
        }

        /// <summary>
        /// Rebuilds the colour and font set. The palette calls this before it builds any control;
        /// fonts already handed to live controls are left alone (they stay valid).
        /// </summary>
        public static void Refresh()
        {
            Primary = ZalvaBex.GreenOnLight;
            OnPrimary = ZalvaBex.TextOnGreen;
            Surface = Color.White;
            SurfaceSubtle = Color.FromArgb(248, 248, 248);
            TextPrimary = Color.FromArgb(30, 30, 30);
            TextSecondary = Color.FromArgb(100, 100, 100);
            Border = Color.FromArgb(228, 228, 228);
            Warning = Color.FromArgb(200, 140, 0);
            Danger = Color.FromArgb(200, 50, 50);

            Base = new Font(FontFamilyName, 9f);
            Body = new Font(FontFamilyName, 9f);
            Helper = new Font(FontFamilyName, 8.25f);
            SectionHeader = new Font(FontFamilyName, 9f, FontStyle.Bold);
            StepTitle = new Font(FontFamilyName, 11f, FontStyle.Bold);
            Badge = new Font(FontFamilyName, 8f, FontStyle.Bold);
            StepNumber = new Font(FontFamilyName, 8.25f, FontStyle.Bold);
        }

        /// <summary>
        /// Themes a control tree through its ambient properties: children that set no font or
        /// fore colour of their own take Base and TextPrimary from the root; an unset back colour
        /// becomes Surface.
        /// </summary>
        public static void Apply(Control root)
        {
            if (root == null) return;
            root.Font = Base;
            root.ForeColor = TextPrimary;
            if (root.BackColor == Control.DefaultBackColor)
                root.BackColor = Surface;
        }

        /// <summary>Filled brand button (or highlighted label): white bold text on Primary.</summary>
        public static void StylePrimary(Control control)
        {
            if (control == null) return;
            control.BackColor = Primary;
            control.ForeColor = OnPrimary;
            control.Font = SectionHeader;
            if (control is ButtonBase button)
            {
                StyleButtonFrame(button);
                button.FlatAppearance.BorderSize = 0;
            }
        }

        /// <summary>Outlined button (or label): Primary text and border on Surface.</summary>
        public static void StyleSecondary(Control control)
        {
            if (control == null) return;
            control.BackColor = Surface;
            control.ForeColor = Primary;
            control.Font = Body;
            if (control is ButtonBase button)
            {
                StyleButtonFrame(button);
                button.FlatAppearance.BorderSize = 1;
                button.FlatAppearance.BorderColor = Primary;
            }
        }

        /// <summary>Borderless icon-like button that shades on hover.</summary>
        public static void StyleGlyph(Control control)
        {
            if (control == null) return;
            control.BackColor = Surface;
            control.ForeColor = TextSecondary;
            control.Font = Body;
            control.Cursor = Cursors.Hand;
            if (control is ButtonBase button)
            {
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderSize = 0;
                button.FlatAppearance.MouseOverBackColor = Border;
                button.AutoSize = true;
                button.MinimumSize = new Size(28, 28);
            }
        }

        private static void StyleButtonFrame(ButtonBase button)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.AutoSize = true;
            if (button is Button b) b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            button.Padding = new Padding(10, 4, 10, 4);
            button.MinimumSize = new Size(0, 28);
            button.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Keeps the given controls as wide as the container's client area (less its padding and
        /// each control's margins), now and whenever the container is resized. Auto-sized controls
        /// get a maximum width so their text wraps; the others get that width.
        /// </summary>
        public static void FitWidth(Control container, params Control[] controls)
        {
            FitWidth(container, (IEnumerable<Control>)controls);
        }

        public static void FitWidth(Control container, IEnumerable<Control> controls)
        {
            if (container == null || controls == null) return;
            var list = controls.Where(c => c != null).ToList();
            void Fit()
            {
                int available = container.ClientSize.Width - container.Padding.Horizontal;
                foreach (var c in list)
                {
                    int width = Math.Max(1, available - c.Margin.Horizontal);
                    if (c.AutoSize)
                        c.MaximumSize = new Size(width, 0);
                    else
                        c.Width = width;
                }
            }
            container.SizeChanged += (s, e) => Fit();
            Fit();
        }

        /// <summary>
        /// Bordered segmented switch: the caller adds its radio buttons, which then share one
        /// parent and so form one exclusive group.
        /// </summary>
        public static FlowLayoutPanel ModeSwitch()
        {
            return new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = SurfaceSubtle,
                Padding = new Padding(6, 4, 6, 4),
                Margin = new Padding(0, 4, 0, 4)
            };
        }

        /// <summary>Small secondary text under a choice, indented to the choice's text.</summary>
        public static Label ChoiceExplanation(string text)
        {
            return new Label
            {
                Text = text,
                Font = Helper,
                ForeColor = TextSecondary,
                AutoSize = true,
                Margin = new Padding(20, 0, 0, 6)
            };
        }
    }
}
