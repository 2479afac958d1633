using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.Windows;

namespace ObteVio.Demo.V3.Panel
{
    /// <summary>
    /// V3 DemoPaletteSet — dockable palette hosting the demo panel.
    /// 480x700 default size, 420x500 minimum, docks left or right.
    /// </summary>
    public class DemoPaletteSet : PaletteSet
    {
        private static DemoPaletteSet _instance;
        private DemoPanelControl _panelControl;
        private static readonly Guid PaletteSetGuid = new Guid("B3D7A1F2-8C4E-4D9B-A5F1-E7C2D8B6A930");

        /// <summary>
        /// The fixed GUID gives AutoCAD a stable identity under which it can persist this palette's
        /// size, position and docking between sessions.
        /// </summary>
        private DemoPaletteSet() : base("Leaf", "LeafDemoV3", PaletteSetGuid)
        {
            // Min stays 420 so the user can shrink the panel if they want the CAD
            // viewport — they'll just need to scroll the content.
            MinimumSize = new Size(420, 500);
            Size = new Size(480, 700);
            DockEnabled = DockSides.Left | DockSides.Right;

            _panelControl = new DemoPanelControl();
            Add("Leaf", _panelControl);
        }

        /// <summary>
        /// Lazily creates the single shared palette. Docking to the right is applied only at first
        /// creation, so any later docking the user chooses is left alone on repeated calls.
        /// </summary>
        public static void ShowDemo()
        {
            if (_instance == null)
            {
                _instance = new DemoPaletteSet();
                _instance.Dock = DockSides.Right;
            }
            _instance.Visible = true;
        }

        public static void HideDemo()
        {
            if (_instance != null)
            {
                _instance.Visible = false;
            }
        }

        /// <summary>
        /// False until ShowDemo has run at least once, because no instance exists before then.
        /// </summary>
        public static bool IsVisible => _instance != null && _instance.Visible;
        /// <summary>
        /// Null until ShowDemo has created the palette, so callers must handle a null panel.
        /// </summary>
        public static DemoPanelControl PanelControl => _instance?._panelControl;
    }
}
