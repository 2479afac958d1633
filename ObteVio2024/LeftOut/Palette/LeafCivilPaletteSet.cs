/*
 * Builds a docked AutoCAD palette titled Civil Analysis with three tabs of buttons and a checkbox,
 * each of which only queues a fixed command string on the active document. LeafCivilPaletteControl
 * creates and lays out all of its controls once in its constructor and exposes them as read-only
 * properties. LeafCivilPaletteSet keeps a single, lazily created palette that wraps one such
 * control. Callers reach it through the static Show, Hide and Toggle methods, and PanelControl
 * stays null until Show has run once.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Windows;

namespace ObteVio.Palette
{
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
            Name = "LeafCivilPaletteControl";
            Dock = DockStyle.Fill;

            Tabs = new TabControl { Name = "civilTabs", Dock = DockStyle.Fill };

            // === Slope tab ===
            TabSlope = new TabPage("Slope") { Name = "tabSlope" };
            // Buttons step down 48 pixels from top 16, and their 36-pixel height leaves a 12-pixel
            // gap. On this tab the checkbox takes the 64 slot and ends at 88, so the slope hint
            // starts at 96.
            BtnRunSlope      = MakeGradeButton("Classify slope on LEAFTOPO grid",       "btnRunSlope",       "LEAFSLOPE", 16);
            ChkHighlightTrackerViolations = MakeSlopeHighlightToggle();
            TabSlope.Controls.Add(BtnRunSlope);
            TabSlope.Controls.Add(ChkHighlightTrackerViolations);
            TabSlope.Controls.Add(MakeSlopeHint(
                "Reads the LEAFTOPO elevation grid and emits a colored 2D-Solid cell per quad face on " +
                "LEAF-SLOPE: green - less than 5% slope, yellow - 5 to 15%, red - above 15%. Tracker-" +
                "violation overlay uses the active frame preset slope constraints."));

            // === Collision tab ===
            TabCollision = new TabPage("Collision") { Name = "tabCollision" };
            BtnRunCollision      = MakeGradeButton("Detect cross-frame overlap",          "btnRunCollision",      "LEAFCOLLISION",      16);
            // The range button at 64 stacks under the overlap button, and the collision hint at
            // 112 sits below both.
            BtnRunCollisionRange = MakeGradeButton("Indicate out-of-range piles",         "btnRunCollisionRange", "LEAFCOLLISIONRANGE", 64);
            TabCollision.Controls.Add(BtnRunCollision);
            TabCollision.Controls.Add(BtnRunCollisionRange);
            TabCollision.Controls.Add(MakeCollisionHint(
                "Cross-frame overlap scans LEAF-TRACKERS for axis-aligned frame intersections. Range " +
                "scan reads pile lengths on LEAF-PILING against the preset window (PilingConfig.Min/" +
                "MaxPileLengthM). Both mark flagged regions with red rectangles on LEAF-COLLISION."));

            // === Grading tab ===
            TabGrading = new TabPage("Ground grading") { Name = "tabGrading" };
            BtnGradeSingle = MakeGradeButton("Grade single pad",   "btnGradeSingle", "LEAFGRADE",      16);
            BtnGradeMulti  = MakeGradeButton("Grade multiple pads","btnGradeMulti",  "LEAFGRADEMULTI",  64);
            TabGrading.Controls.Add(BtnGradeSingle);
            TabGrading.Controls.Add(BtnGradeMulti);
            TabGrading.Controls.Add(MakeGradeHint(
                "Each action prompts at the AutoCAD command line for units, pad boundary, and target elevation. " +
                "Run LEAFTOPO first for cut/fill volume calculation."));

            // Pages are added in this order, so Slope is the first tab and the one shown when the
            // palette opens.
            Tabs.TabPages.Add(TabSlope);
            Tabs.TabPages.Add(TabCollision);
            Tabs.TabPages.Add(TabGrading);
            // Tabs is docked Fill inside this control, which is itself docked Fill, so the tab
            // strip grows and shrinks with the palette.
            Controls.Add(Tabs);
        }

        private static Button MakeGradeButton(string text, string name, string command, int top)
        {
            var btn = new Button
            {
                Text = text,
                Name = name,
                Location = new System.Drawing.Point(16, top),
                Size = new System.Drawing.Size(240, 36)
            };
            // The active document is looked up at click time rather than captured, so the command
            // goes to whichever drawing is in front when clicked; with none open, the
            // null-conditional call sends nothing.
            btn.Click += (s, e) =>
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // The trailing space acts as Enter on the AutoCAD command line. No escape
                // characters are sent first, so the text is queued as typed. The flags activate
                // the document, skip wrapping up an inactive one and turn off echo.
                doc?.SendStringToExecute(command + " ", true, false, false);
            };
            return btn;
        }

        // Checking the box highlights tracker slope violations, unchecking clears them.
        // Each change sends the matching command with a trailing space to run it.
        private static CheckBox MakeSlopeHighlightToggle()
        {
            var chk = new CheckBox
            {
                Text = "Highlight tracker violations",
                Name = "chkHighlightTrackerViolations",
                Location = new System.Drawing.Point(16, 64),
                Size = new System.Drawing.Size(240, 24),
            };
            // CheckedChanged also fires when Checked is set from code, so changing the property
            // programmatically sends a command too.
            chk.CheckedChanged += (s, e) =>
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // With no drawing open the box still changes state, but no command is sent.
                if (doc == null) return;
                string next = chk.Checked
                    ? "LEAFTRACKERSLOPEVIOLATIONS"
                    : "LEAFCLEARTRACKERSLOPEVIOLATIONS";
                doc.SendStringToExecute(next + " ", true, false, false);
            };
            return chk;
        }

        /// <summary>
        /// AutoSize is off and the size is fixed, so long hint text wraps inside a 300 by 96 box
        /// instead of stretching into one line.
        /// </summary>
        private static Label MakeGradeHint(string text) => new Label
        {
            Text = text,
            Name = "lblGradeHint",
            AutoSize = false,
            Location = new System.Drawing.Point(16, 112),
            Size = new System.Drawing.Size(300, 96),
            ForeColor = System.Drawing.Color.DimGray
        };

        /// <summary>
        /// Same layout as the grading hint but 140 pixels tall to fit the longer collision text.
        /// </summary>
        private static Label MakeCollisionHint(string text) => new Label
        {
            Text = text,
            Name = "lblCollisionHint",
            AutoSize = false,
            Location = new System.Drawing.Point(16, 112),
            Size = new System.Drawing.Size(300, 140),
            ForeColor = System.Drawing.Color.DimGray
        };

        /// <summary>
        /// Starts at 96 instead of 112 because only one button and the 24-pixel checkbox sit above
        /// it.
        /// </summary>
        private static Label MakeSlopeHint(string text) => new Label
        {
            Text = text,
            Name = "lblSlopeHint",
            AutoSize = false,
            Location = new System.Drawing.Point(16, 96),
            Size = new System.Drawing.Size(300, 120),
            ForeColor = System.Drawing.Color.DimGray
        };
    }

    /// <summary>
    /// Wraps one LeafCivilPaletteControl in an AutoCAD PaletteSet; the private constructor and
    /// static accessors limit it to a single instance.
    /// </summary>
    public class LeafCivilPaletteSet : PaletteSet
    {
        /// <summary>
        /// A fixed GUID lets AutoCAD recognise this palette across sessions and restore its saved
        /// size and dock position; a new GUID would be treated as a different palette.
        /// </summary>
        private static readonly Guid PaletteSetGuid = new Guid("B8E4D2C9-6C3F-5BA0-9F7E-D5C2A3B9E048");
        private static LeafCivilPaletteSet _instance;

        private LeafCivilPaletteControl _panelControl;

        private LeafCivilPaletteSet()
            : base("Civil Analysis", "LeafCivil", PaletteSetGuid)
        {
            // A minimum width of 360 leaves room for the 300-pixel hints plus their 16-pixel left
            // margin. Docking is allowed only on the left and right sides.
            MinimumSize = new Size(360, 400);
            Size = new Size(420, 560);
            DockEnabled = DockSides.Left | DockSides.Right;
            _panelControl = new LeafCivilPaletteControl();
            Add("Civil Analysis", _panelControl);
        }

        public static void Show()
        {
            // The first call creates the palette and docks it right. Later calls skip this step,
            // so a dock side the user changed is kept.
            if (_instance == null)
            {
                _instance = new LeafCivilPaletteSet();
                _instance.Dock = DockSides.Right;
            }
            // Hide only clears Visible, so the instance and its control survive and the next Show
            // reuses them.
            if (!_instance.Visible) _instance.Visible = true;
        }

        public static void Hide()
        {
            // Before the first Show there is no instance, and this does nothing.
            if (_instance != null) _instance.Visible = false;
        }

        public static void Toggle()
        {
            // IsVisible is false both before creation and after Hide, so Toggle then calls Show,
            // which creates the palette if needed.
            if (IsVisible) Hide(); else Show();
        }

        public static bool IsVisible => _instance != null && _instance.Visible;

        /// <summary>
        /// Null until Show has run once, so callers must check it before touching the control's
        /// buttons or checkbox.
        /// </summary>
        public static LeafCivilPaletteControl PanelControl => _instance?._panelControl;
    }
}
