/*
 * Builds a docked AutoCAD palette titled Electrical Design with four tabs: stringing, inverter and
 * combiner devices, homerun cabling, and recolouring. Each button only queues a fixed command name
 * on the active document and calls no other code here. LeafElecDesignPaletteControl lays out every
 * control once in its constructor and exposes them as read-only properties.
 * LeafElecDesignPaletteSet keeps one lazily created palette holding a single such control. Show,
 * Hide and Toggle manage that instance, and PanelControl stays null until Show has run once.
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
    public class LeafElecDesignPaletteControl : UserControl
    {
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
            Name = "LeafElecDesignPaletteControl";
            Dock = DockStyle.Fill;

            Tabs = new TabControl { Name = "elecDesignTabs", Dock = DockStyle.Fill };

            // === Stringing tab ===
            TabStringing = new TabPage("Stringing") { Name = "tabStringing" };
            // Buttons on every tab step down by 48 pixels from top 16, and the 36-pixel height
            // leaves a 12-pixel gap. The third stringing button ends at 148, so the stringing hint
            // starts at 160.
            BtnAutoString      = MakeDispatchButton("Auto String",       "btnAutoString",       "Solve",         16);
            BtnOneString       = MakeDispatchButton("One String",        "btnOneString",        "SingleString",  64);
            BtnMultipleStrings = MakeDispatchButton("Multiple Strings",  "btnMultipleStrings",  "MultiString",  112);
            TabStringing.Controls.Add(BtnAutoString);
            TabStringing.Controls.Add(BtnOneString);
            TabStringing.Controls.Add(BtnMultipleStrings);
            TabStringing.Controls.Add(MakeStringingHint(
                "Auto String runs the full stringing solver on placed panel groups; One String / " +
                "Multiple Strings are the manual alternatives for selecting panels and creating " +
                "strings at the saved length. Place panel groups and inverters first."));

            // === Devices tab ===
            TabDevices = new TabPage("Electrical devices") { Name = "tabDevices" };
            // Each command string is sent exactly as written, case included, so renaming a command
            // elsewhere means changing it here too.
            BtnAddInverter      = MakeDispatchButton("Add",        "btnAddInverter",      "AddInverter",    16);
            BtnAddAllInverters  = MakeDispatchButton("Add All",    "btnAddAllInverters",  "AddAllInverters",64);
            BtnAssignStrings    = MakeDispatchButton("Assign",     "btnAssignStrings",    "AssignStrings", 112);
            BtnMoveInverter     = MakeDispatchButton("Move",       "btnMoveInverter",     "MoveInv",       160);
            BtnBalanceInverters = MakeDispatchButton("Balance",    "btnBalanceInverters", "InvBalance",    208);
            // The sixth device button at top 256 ends at 292, which is why the devices hint starts
            // at 304.
            BtnCombinerAuto     = MakeDispatchButton("Combiner Auto","btnCombinerAuto",   "LEAFCOMBINERAUTO",256);
            TabDevices.Controls.Add(BtnAddInverter);
            TabDevices.Controls.Add(BtnAddAllInverters);
            TabDevices.Controls.Add(BtnAssignStrings);
            TabDevices.Controls.Add(BtnMoveInverter);
            TabDevices.Controls.Add(BtnBalanceInverters);
            TabDevices.Controls.Add(BtnCombinerAuto);
            TabDevices.Controls.Add(MakeDevicesHint(
                "Add / Add All place inverter blocks. Assign maps unassigned strings to placed " +
                "inverters; Move repositions one. Balance spreads strings across MPPT inputs. " +
                "Combiner Auto runs the combiner placement engine over the current strings."));

            // === Cabling tab ===
            TabCabling = new TabPage("Cabling") { Name = "tabCabling" };
            // Three buttons again end at 148, so the cabling hint also starts at 160.
            BtnHomerunsGenerate = MakeDispatchButton("Generate", "btnHomerunsGenerate", "Homeruns",       16);
            BtnHomerunsAdjust   = MakeDispatchButton("Adjust",   "btnHomerunsAdjust",   "HomerunAdjust",  64);
            BtnCableExport      = MakeDispatchButton("Export",   "btnCableExport",      "CableExport",   112);
            TabCabling.Controls.Add(BtnHomerunsGenerate);
            TabCabling.Controls.Add(BtnHomerunsAdjust);
            TabCabling.Controls.Add(BtnCableExport);
            TabCabling.Controls.Add(MakeCablingHint(
                "Generate routes homeruns from strings to inverters using the K-means trunk router. " +
                "Adjust lets you add waypoints to fine-tune an existing homerun. Export opens the " +
                "cable BOM viewer with CSV export."));

            // === Color coding tab ===
            TabColorCoding = new TabPage("Color coding") { Name = "tabColorCoding" };
            // This tab has one button ending at 52, so the colour-coding hint starts at 64.
            BtnRecolorByInverter = MakeDispatchButton("Recolor by Inverter", "btnRecolorByInverter", "LEAFCOLORSTRINGS", 16);
            TabColorCoding.Controls.Add(BtnRecolorByInverter);
            TabColorCoding.Controls.Add(MakeColorCodingHint(
                "Recolor by Inverter walks every string on the String layer and recolours its " +
                "polyline plus the start / end blocks using the per-inverter-type color family from " +
                "Inverter Types. Strings that haven't been assigned to an inverter fall back to the " +
                "default (white) color."));

            // Page order sets tab order: Stringing, Electrical devices, Cabling, then Color
            // coding, with Stringing shown first.
            Tabs.TabPages.Add(TabStringing);
            Tabs.TabPages.Add(TabDevices);
            Tabs.TabPages.Add(TabCabling);
            Tabs.TabPages.Add(TabColorCoding);
            Controls.Add(Tabs);
        }

        /// <summary>
        /// Uses the same 240 by 36 size and 16-pixel left margin as the Civil palette buttons, but
        /// sends its command differently.
        /// </summary>
        private static Button MakeDispatchButton(string text, string name, string command, int top)
        {
            var btn = new Button
            {
                Text = text,
                Name = name,
                Location = new System.Drawing.Point(16, top),
                Size = new System.Drawing.Size(240, 36)
            };
            // The document is resolved at click time, so the command goes to whichever drawing is
            // active then; with none open, nothing is sent.
            btn.Click += (s, e) =>
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // The two escape characters cancel a command or prompt still running before the
                // new command starts, and the newline acts as Enter. The flags activate the
                // document, skip wrapping up an inactive one and turn off echo.
                doc?.SendStringToExecute("\x1B\x1B" + command + "\n", true, false, false);
            };
            return btn;
        }

        /// <summary>
        /// AutoSize is off so the text wraps inside a fixed 380 by 100 box. The other hints differ
        /// only in their top position and height.
        /// </summary>
        private static Label MakeStringingHint(string text) => new Label
        {
            Text = text,
            Name = "lblStringingHint",
            AutoSize = false,
            Location = new System.Drawing.Point(16, 160),
            Size = new System.Drawing.Size(380, 100),
            ForeColor = System.Drawing.Color.DimGray
        };

        /// <summary>
        /// Placed at 304, below the last device button, and 120 pixels tall for its longer text.
        /// </summary>
        private static Label MakeDevicesHint(string text) => new Label
        {
            Text = text,
            Name = "lblDevicesHint",
            AutoSize = false,
            Location = new System.Drawing.Point(16, 304),
            Size = new System.Drawing.Size(380, 120),
            ForeColor = System.Drawing.Color.DimGray
        };

        /// <summary>
        /// Starts at 160 under the three cabling buttons, with the same 120-pixel height as the
        /// devices hint.
        /// </summary>
        private static Label MakeCablingHint(string text) => new Label
        {
            Text = text,
            Name = "lblCablingHint",
            AutoSize = false,
            Location = new System.Drawing.Point(16, 160),
            Size = new System.Drawing.Size(380, 120),
            ForeColor = System.Drawing.Color.DimGray
        };

        /// <summary>
        /// The tallest hint, at 140 pixels, for the longest text; it sits right under the single
        /// recolour button.
        /// </summary>
        private static Label MakeColorCodingHint(string text) => new Label
        {
            Text = text,
            Name = "lblColorCodingHint",
            AutoSize = false,
            Location = new System.Drawing.Point(16, 64),
            Size = new System.Drawing.Size(380, 140),
            ForeColor = System.Drawing.Color.DimGray
        };
    }

    /// <summary>
    /// Uses the same single-instance pattern as the Civil palette set, with its own GUID and title
    /// and a larger default size.
    /// </summary>
    public class LeafElecDesignPaletteSet : PaletteSet
    {
        /// <summary>
        /// This GUID has to differ from the other palette sets so AutoCAD keeps separate saved size
        /// and dock settings for each.
        /// </summary>
        private static readonly Guid PaletteSetGuid = new Guid("C9F5E3DA-7D40-6CB1-A08F-E6D3B4CAF159");
        private static LeafElecDesignPaletteSet _instance;

        private LeafElecDesignPaletteControl _panelControl;

        /// <summary>
        /// Private, so Show is the only way the palette gets created.
        /// </summary>
        private LeafElecDesignPaletteSet()
            : base("Electrical Design", "LeafElecDesign", PaletteSetGuid)
        {
            // The default of 440 by 600 is larger than the minimum, to show the six device buttons
            // and their hint without scrolling.
            MinimumSize = new Size(360, 400);
            Size = new Size(440, 600);
            DockEnabled = DockSides.Left | DockSides.Right;
            _panelControl = new LeafElecDesignPaletteControl();
            Add("Electrical Design", _panelControl);
        }

        public static void Show()
        {
            // Created on the first Show only and docked right at that moment; later calls leave
            // the dock side untouched.
            if (_instance == null)
            {
                _instance = new LeafElecDesignPaletteSet();
                _instance.Dock = DockSides.Right;
            }
            // A hidden palette keeps its instance, so showing it again brings back the same
            // control, including the selected tab.
            if (!_instance.Visible) _instance.Visible = true;
        }

        public static void Hide()
        {
            // Before any Show there is no instance, and this does nothing.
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
        /// Returns null until Show has run once.
        /// </summary>
        public static LeafElecDesignPaletteControl PanelControl => _instance?._panelControl;
    }
}
