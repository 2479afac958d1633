/*
 * Builds a docked AutoCAD palette with three tabs (slope, collision and grading). Its buttons and
 * its one checkbox do no analysis themselves; they type a command name into the active drawing's
 * command line. LeafCivilPaletteControl places the controls at fixed pixel positions and wires
 * each click to SendStringToExecute. LeafCivilPaletteSet is a lazily created singleton that hosts
 * one instance of that control. Callers go through the static Show, Hide or Toggle, and
 * PanelControl returns the control only after Show has run once.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace ObteVio.Palette
{
    /// <summary>
    /// Buttons, tabs and the checkbox are get-only properties set once in the constructor. Their
    /// event handlers are attached in the factory methods below, so outside code does not have to
    /// wire anything.
    /// </summary>
    public class LeafCivilPaletteControl : UserControl
    {
        public TabControl Tabs { get; }
        public TabPage TabSlope { get; }
        public TabPage TabCollision { get; }
        public TabPage TabGrading { get; }
        public Button BtnGradeSingle { get; }
        public Button BtnGradeMulti { get; }
        public Button BtnRunCollision { get; }
        public Button BtnRunCollisionRange { get; }
        public Button BtnRunSlope { get; }
        public CheckBox ChkHighlightTrackerViolations { get; }

        public LeafCivilPaletteControl()
        {
            Name = nameof(LeafCivilPaletteControl);
            // Fill stretches the control with the palette, but every child uses an absolute
            // Location, so the contents never reflow when the palette is resized.
            Dock = DockStyle.Fill;

            Tabs = new TabControl { Name = "civilTabs", Dock = DockStyle.Fill };

            // Slope tab.
            TabSlope = new TabPage("Slope") { Name = "tabSlope" };

            // Slots are 48 pixels apart: a 36-pixel button plus a 12-pixel gap, starting at top
            // 16. On this tab the checkbox takes the second slot at 64, and the hint starts at 96.
            BtnRunSlope = MakeGradeButton("Classify slope on LEAFTOPO grid", "btnRunSlope", "LEAFSLOPE", 16);
            ChkHighlightTrackerViolations = MakeSlopeHighlightToggle();

            TabSlope.Controls.Add(BtnRunSlope);
            TabSlope.Controls.Add(ChkHighlightTrackerViolations);
            // Hint labels are not kept in properties. Each tab uses its own hint factory only
            // because the position and height differ.
            TabSlope.Controls.Add(MakeSlopeHint(
                "Reads the LEAFTOPO elevation grid and emits a colored 2D-Solid cell per quad face on LEAF-SLOPE: green - less than 5% slope, yellow - 5 to 15%, red - above 15%. Tracker-violation overlay uses the active frame preset slope constraints."));

            // Collision tab.
            TabCollision = new TabPage("Collision") { Name = "tabCollision" };

            BtnRunCollision = MakeGradeButton("Detect cross-frame overlap", "btnRunCollision", "LEAFCOLLISION", 16);
            // Top 64 is 16 plus the 36-pixel button height plus a 12-pixel gap. This button ends
            // at 100, so the collision hint starts at 112.
            BtnRunCollisionRange = MakeGradeButton("Indicate out-of-range piles", "btnRunCollisionRange", "LEAFCOLLISIONRANGE", 64);

            TabCollision.Controls.Add(BtnRunCollision);
            TabCollision.Controls.Add(BtnRunCollisionRange);
            TabCollision.Controls.Add(MakeCollisionHint(
                "Cross-frame overlap scans LEAF-TRACKERS for axis-aligned frame intersections. Range scan reads pile lengths on LEAF-PILING against the preset window (PilingConfig.Min/MaxPileLengthM). Both mark flagged regions with red rectangles on LEAF-COLLISION."));

            // Grading tab.
            TabGrading = new TabPage("Ground grading") { Name = "tabGrading" };

            BtnGradeSingle = MakeGradeButton("Grade single pad", "btnGradeSingle", "LEAFGRADE", 16);
            BtnGradeMulti = MakeGradeButton("Grade multiple pads", "btnGradeMulti", "LEAFGRADEMULTI", 64);

            TabGrading.Controls.Add(BtnGradeSingle);
            TabGrading.Controls.Add(BtnGradeMulti);
            TabGrading.Controls.Add(MakeGradeHint(
                "Each action prompts at the AutoCAD command line for units, pad boundary, and target elevation. Run LEAFTOPO first for cut/fill volume calculation."));

            Tabs.TabPages.Add(TabSlope);
            Tabs.TabPages.Add(TabCollision);
            Tabs.TabPages.Add(TabGrading);
            Controls.Add(Tabs);
        }

        /// <summary>
        /// Despite its name, this builds every button on all three tabs. The third argument is the
        /// command name typed at the command line, so it must match a registered command exactly.
        /// </summary>
        private static Button MakeGradeButton(string text, string name, string command, int top)
        {
            var btn = new Button
            {
                Text = text,
                Name = name,
                Location = new Point(16, top),
                Size = new Size(240, 36)
            };
            btn.Click += (s, e) =>
            {
                // The document is looked up at click time, not captured, so the button targets
                // whichever drawing is active when pressed. If no drawing is open, the
                // null-conditional call sends nothing.
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // The trailing space acts as Enter on the AutoCAD command line. No ESC prefix is
                // sent here, unlike the Electrical Design dispatch, so the text goes to whatever
                // prompt is current.
                doc?.SendStringToExecute(command + " ", true, false, false);
            };
            return btn;
        }

        private static CheckBox MakeSlopeHighlightToggle()
        {
            var chk = new CheckBox
            {
                Text = "Highlight tracker violations",
                Name = "chkHighlightTrackerViolations",
                Location = new Point(16, 64),
                Size = new Size(240, 24),
            };
            // CheckedChanged fires on both check and uncheck. It also fires when code sets Checked
            // through the public property, so a programmatic change also sends a command.
            chk.CheckedChanged += (s, e) =>
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // With no drawing open, the box still changes state but no command is sent.
                if (doc == null) return;
                string cmd = chk.Checked ? "LEAFTRACKERSLOPEVIOLATIONS" : "LEAFCLEARTRACKERSLOPEVIOLATIONS";
                doc.SendStringToExecute(cmd + " ", true, false, false);
            };
            return chk;
        }

        private static Label MakeGradeHint(string text)
        {
            return new Label
            {
                Text = text,
                Name = "lblGradeHint",
                AutoSize = false,
                Location = new Point(16, 112),
                Size = new Size(300, 96),
                ForeColor = Color.DimGray,
            };
        }

        private static Label MakeCollisionHint(string text)
        {
            return new Label
            {
                Text = text,
                Name = "lblCollisionHint",
                AutoSize = false,
                Location = new Point(16, 112),
                Size = new Size(300, 140),
                ForeColor = Color.DimGray,
            };
        }

        private static Label MakeSlopeHint(string text)
        {
            return new Label
            {
                Text = text,
                Name = "lblSlopeHint",
                AutoSize = false,
                Location = new Point(16, 96),
                Size = new Size(300, 120),
                ForeColor = Color.DimGray,
            };
        }
    }

    public class LeafCivilPaletteSet : Autodesk.AutoCAD.Windows.PaletteSet
    {
        /// <summary>
        /// There is one palette set per session. It is created on the first Show and never cleared,
        /// so Hide keeps it alive for reuse.
        /// </summary>
        private static LeafCivilPaletteSet _instance;
        private LeafCivilPaletteControl _panelControl;
        /// <summary>
        /// The fixed GUID identifies this palette set to AutoCAD between sessions. It is distinct
        /// from the Electrical Design palette's GUID.
        /// </summary>
        private static readonly System.Guid PaletteSetGuid = new System.Guid("B8E4D2C9-6C3F-5BA0-9F7E-D5C2A3B9E048");

        private LeafCivilPaletteSet()
            : base("Civil Analysis", "LeafCivil", PaletteSetGuid)
        {
            MinimumSize = new Size(360, 400);
            Size = new Size(420, 560);
            // Docking is limited to the left and right edges.
            DockEnabled = Autodesk.AutoCAD.Windows.DockSides.Left |
                          Autodesk.AutoCAD.Windows.DockSides.Right;
            // The control is kept in a field so PanelControl can return it.
            _panelControl = new LeafCivilPaletteControl();
            Add("Civil Analysis", _panelControl);
        }

        public static void Show()
        {
            if (_instance == null)
            {
                _instance = new LeafCivilPaletteSet();
                // Docking to the right happens only on first creation, so later Show calls leave
                // the palette wherever the user moved it.
                _instance.Dock = Autodesk.AutoCAD.Windows.DockSides.Right;
            }
            if (!_instance.Visible) _instance.Visible = true;
        }

        public static void Hide()
        {
            // Hiding changes only visibility; the instance and its control survive.
            if (_instance != null) _instance.Visible = false;
        }

        public static void Toggle()
        {
            // IsVisible is false for a palette that was never created, so the first Toggle creates
            // it and shows it.
            if (IsVisible) Hide();
            else Show();
        }

        public static bool IsVisible => _instance != null && _instance.Visible;

        /// <summary>
        /// Null until Show has been called once.
        /// </summary>
        public static LeafCivilPaletteControl PanelControl => _instance?._panelControl;
    }
}
