/*
 * Provides the Electrical Design palette: a control with tabs of buttons, each sending one fixed
 * command name to the active drawing, and a singleton PaletteSet that hosts it. The buttons hold
 * no state and do no electrical work; all behavior lives in the commands they dispatch. Every
 * button is built by MakeDispatchButton, which cancels any running command before submitting its
 * own, so a button can be pressed mid-command. LeafElecDesignPaletteSet creates its control on the
 * first Show and keeps it across Hide and Toggle, so PanelControl is null only before that first
 * Show.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using WF = System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

// Electrical Design palette. Four sub-tabs:
// Stringing (Auto / Single / Multiple), Devices (Add / Add All /
// Assign / Move / Balance / Combiner Auto), Cabling (Generate /
// Adjust / Export), Color Coding (Recolor by inverter).
//
// Each button dispatches its command via SendStringToExecute, so the
// palette exposes the commands without requiring command-line use.
namespace ObteVio.Palette
{
    /// <summary>
    /// UserControl for the Electrical Design palette.
    /// </summary>
    public class LeafElecDesignPaletteControl : UserControl
    {
        /// <summary>
        /// Tabs and buttons are get-only properties assigned only in the constructor, so outside
        /// code can reach them but cannot replace them.
        /// </summary>
        public TabControl Tabs { get; }
        public TabPage TabStringing { get; }
        public TabPage TabDevices { get; }
        public TabPage TabCabling { get; }
        public TabPage TabColorCoding { get; }

        public Button BtnAutoString { get; }
        public Button BtnOneString { get; }
        public Button BtnMultipleStrings { get; }

        public Button BtnAddInverter { get; }
        public Button BtnAddAllInverters { get; }
        public Button BtnAssignStrings { get; }
        public Button BtnMoveInverter { get; }
        public Button BtnBalanceInverters { get; }
        public Button BtnCombinerAuto { get; }

        public Button BtnHomerunsGenerate { get; }
        public Button BtnHomerunsAdjust { get; }
        public Button BtnCableExport { get; }

        public Button BtnRecolorByInverter { get; }

        public LeafElecDesignPaletteControl()
        {
            Name = nameof(LeafElecDesignPaletteControl);
            Dock = DockStyle.Fill;

            Tabs = new TabControl { Name = "elecDesignTabs", Dock = DockStyle.Fill };

            // --- Stringing tab ---
            TabStringing = new TabPage("Stringing") { Name = "tabStringing" };

            // Buttons stack at tops 16, 64 and 112: a 36-pixel button plus a 12-pixel gap gives a
            // 48-pixel step. The third argument is the exact command name sent, so it must match a
            // registered command.
            BtnAutoString = MakeDispatchButton("Auto String", "btnAutoString", "Solve", 16);
            BtnOneString = MakeDispatchButton("One String", "btnOneString", "SingleString", 64);
            BtnMultipleStrings = MakeDispatchButton("Multiple Strings", "btnMultipleStrings", "MultiString", 112);

            TabStringing.Controls.Add(BtnAutoString);
            TabStringing.Controls.Add(BtnOneString);
            TabStringing.Controls.Add(BtnMultipleStrings);
            // The stringing hint starts at 160, one 48-pixel step below the third button at 112.
            TabStringing.Controls.Add(MakeStringingHint(
                "Auto String runs the full stringing solver on placed panel groups; One String / Multiple Strings are the manual alternatives for selecting panels and creating strings at the saved length. Place panel groups and inverters first."));

            // --- Devices tab ---
            TabDevices = new TabPage("Electrical devices") { Name = "tabDevices" };

            // The six device buttons run from top 16 to 256 in 48-pixel steps. The last one ends
            // at 292, so the devices hint starts at 304.
            BtnAddInverter = MakeDispatchButton("Add", "btnAddInverter", "AddInverter", 16);
            BtnAddAllInverters = MakeDispatchButton("Add All", "btnAddAllInverters", "AddAllInverters", 64);
            BtnAssignStrings = MakeDispatchButton("Assign", "btnAssignStrings", "AssignStrings", 112);
            BtnMoveInverter = MakeDispatchButton("Move", "btnMoveInverter", "MoveInv", 160);
            BtnBalanceInverters = MakeDispatchButton("Balance", "btnBalanceInverters", "InvBalance", 208);
            BtnCombinerAuto = MakeDispatchButton("Combiner Auto", "btnCombinerAuto", "LEAFCOMBINERAUTO", 256);

            TabDevices.Controls.Add(BtnAddInverter);
            TabDevices.Controls.Add(BtnAddAllInverters);
            TabDevices.Controls.Add(BtnAssignStrings);
            TabDevices.Controls.Add(BtnMoveInverter);
            TabDevices.Controls.Add(BtnBalanceInverters);
            TabDevices.Controls.Add(BtnCombinerAuto);
            TabDevices.Controls.Add(MakeDevicesHint(
                "Add / Add All place inverter blocks. Assign maps unassigned strings to placed inverters; Move repositions one. Balance spreads strings across MPPT inputs. Combiner Auto runs the combiner placement engine over the current strings."));

            // --- Cabling tab ---
            TabCabling = new TabPage("Cabling") { Name = "tabCabling" };

            // The cabling tab uses the same three slots as the stringing tab, so its hint also
            // starts at 160.
            BtnHomerunsGenerate = MakeDispatchButton("Generate", "btnHomerunsGenerate", "Homeruns", 16);
            BtnHomerunsAdjust = MakeDispatchButton("Adjust", "btnHomerunsAdjust", "HomerunAdjust", 64);
            BtnCableExport = MakeDispatchButton("Export", "btnCableExport", "CableExport", 112);

            TabCabling.Controls.Add(BtnHomerunsGenerate);
            TabCabling.Controls.Add(BtnHomerunsAdjust);
            TabCabling.Controls.Add(BtnCableExport);
            TabCabling.Controls.Add(MakeCablingHint(
                "Generate routes homeruns from strings to inverters using the K-means trunk router. Adjust lets you add waypoints to fine-tune an existing homerun. Export opens the cable BOM viewer with CSV export."));

            // --- Color Coding tab ---
            TabColorCoding = new TabPage("Color coding") { Name = "tabColorCoding" };

            // The single recolor button sits in the first slot at 16, and its hint takes the
            // second slot at 64.
            BtnRecolorByInverter = MakeDispatchButton("Recolor by Inverter", "btnRecolorByInverter", "LEAFCOLORSTRINGS", 16);

            TabColorCoding.Controls.Add(BtnRecolorByInverter);
            TabColorCoding.Controls.Add(MakeColorCodingHint(
                "Recolor by Inverter walks every string on the String layer and recolours its polyline plus the start / end blocks using the per-inverter-type color family from Inverter Types. Strings that haven't been assigned to an inverter fall back to the default (white) color."));

            // Pages appear in the order they are added.
            Tabs.TabPages.Add(TabStringing);
            Tabs.TabPages.Add(TabDevices);
            Tabs.TabPages.Add(TabCabling);
            Tabs.TabPages.Add(TabColorCoding);
            Controls.Add(Tabs);
        }

        // Dispatch helper — prefix ESC-ESC + trailing newline so any
        // active command is cancelled before our command takes the line.
        // Trailing \n submits the command.
        private static Button MakeDispatchButton(string text, string name, string command, int top)
        {
            var btn = new Button
            {
                Text = text,
                Name = name,
                Location = new Point(16, top),
                Size = new Size(240, 36),
            };
            // The document is read at click time, so the button acts on whichever drawing is
            // active when pressed. With no drawing open, the null-conditional call sends nothing.
            btn.Click += (s, e) =>
            {
                // Application here is the AutoCAD alias declared at the top, not
                // System.Windows.Forms.Application, which the WinForms using also brings into
                // scope.
                var doc = Application.DocumentManager.MdiActiveDocument;
                // This string ends in a newline, whereas the civil palette ends its commands with
                // a space. The final false means the sent text is not echoed on the command line.
                doc?.SendStringToExecute("\u001B\u001B" + command + "\n", true, false, false);
            };
            return btn;
        }

        /// <summary>
        /// The hint factories differ only in name, position and height. Each position must clear
        /// the last button on its tab.
        /// </summary>
        private static Label MakeStringingHint(string text)
        {
            return new Label
            {
                Text = text,
                Name = "lblStringingHint",
                AutoSize = false,
                Location = new Point(16, 160),
                Size = new Size(380, 100),
                ForeColor = Color.DimGray,
            };
        }

        private static Label MakeDevicesHint(string text)
        {
            return new Label
            {
                Text = text,
                Name = "lblDevicesHint",
                AutoSize = false,
                Location = new Point(16, 304),
                Size = new Size(380, 120),
                ForeColor = Color.DimGray,
            };
        }

        private static Label MakeCablingHint(string text)
        {
            return new Label
            {
                Text = text,
                Name = "lblCablingHint",
                AutoSize = false,
                Location = new Point(16, 160),
                Size = new Size(380, 120),
                ForeColor = Color.DimGray,
            };
        }

        private static Label MakeColorCodingHint(string text)
        {
            return new Label
            {
                Text = text,
                Name = "lblColorCodingHint",
                AutoSize = false,
                Location = new Point(16, 64),
                Size = new Size(380, 140),
                ForeColor = Color.DimGray,
            };
        }
    }

    /// <summary>
    /// PaletteSet host for the Electrical Design UserControl. Singleton
    /// with a fixed GUID.
    /// </summary>
    public class LeafElecDesignPaletteSet : Autodesk.AutoCAD.Windows.PaletteSet
    {
        /// <summary>
        /// There is one palette set per session. It is created on the first Show and never cleared,
        /// so Hide keeps it for reuse.
        /// </summary>
        private static LeafElecDesignPaletteSet _instance;
        private LeafElecDesignPaletteControl _panelControl;
        /// <summary>
        /// The fixed GUID identifies this palette set to AutoCAD between sessions. It differs from
        /// the civil palette's GUID so that the two are kept apart.
        /// </summary>
        private static readonly System.Guid PaletteSetGuid = new System.Guid("C9F5E3DA-7D40-6CB1-A08F-E6D3B4CAF159");

        private LeafElecDesignPaletteSet()
            : base("Electrical Design", "LeafElecDesign", PaletteSetGuid)
        {
            MinimumSize = new Size(360, 400);
            // The devices tab content reaches 424 pixels (hint at 304 plus a height of 120), which
            // fits inside the default height of 600.
            Size = new Size(440, 600);
            DockEnabled = Autodesk.AutoCAD.Windows.DockSides.Left |
                          Autodesk.AutoCAD.Windows.DockSides.Right;
            // The control is kept in a field so PanelControl can return it.
            _panelControl = new LeafElecDesignPaletteControl();
            Add("Electrical Design", _panelControl);
        }

        public static void Show()
        {
            if (_instance == null)
            {
                _instance = new LeafElecDesignPaletteSet();
                // Docking to the right is applied only when the palette is first created, so later
                // Show calls keep the user's placement.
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
            // IsVisible is false before the first creation, so Toggle creates the palette then.
            if (IsVisible) Hide();
            else Show();
        }

        public static bool IsVisible => _instance != null && _instance.Visible;

        /// <summary>
        /// Null until Show has been called once.
        /// </summary>
        public static LeafElecDesignPaletteControl PanelControl => _instance?._panelControl;
    }
}
