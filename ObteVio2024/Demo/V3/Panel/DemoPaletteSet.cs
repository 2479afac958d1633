/*
 * Hosts the demo panel inside a dockable AutoCAD palette set that is created lazily and kept as
 * one static instance. ShowDemo builds it on first use, docks it right and makes it visible;
 * HideDemo only hides it, so the panel and its state survive until shown again.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.Windows;

namespace ObteVio.Demo.V3.Panel
{
    /// <summary>
    /// Dockable palette set for the v3 demo.
    /// Contains the DemoPanelControl with the Module/Step/Execution/Completion Stage UI.
    /// </summary>
    public class DemoPaletteSet : PaletteSet
    {
        /// <summary>
        /// Single shared palette; stays null until the first ShowDemo call.
        /// </summary>
        private static DemoPaletteSet _instance;
        private DemoPanelControl _panelControl;

        private static readonly Guid PaletteSetGuid = new Guid("B3D7A1F2-8C4E-4D9B-A5F1-E7C2D8B6A930");

        /// <summary>
        /// Private so instances come only from ShowDemo; docking is limited to the left and right
        /// sides.
        /// </summary>
        private DemoPaletteSet()
            : base("Leaf", "LeafDemoV3", PaletteSetGuid)
        {
            MinimumSize = new Size(420, 500);
            Size = new Size(480, 700);
            DockEnabled = DockSides.Left | DockSides.Right;

            _panelControl = new DemoPanelControl();
            Add("Leaf", _panelControl);
        }

        public static void ShowDemo()
        {
            // Later calls skip creation and the default right dock, so a palette the user has
            // moved keeps its position.
            if (_instance == null)
            {
                _instance = new DemoPaletteSet();
                _instance.Dock = DockSides.Right; // Default dock right
            }

            _instance.Visible = true;
        }

        /// <summary>
        /// Hides without disposing, so ShowDemo brings back the same panel with its current view.
        /// </summary>
        public static void HideDemo()
        {
            if (_instance != null)
            {
                _instance.Visible = false;
            }
        }

        public static bool IsVisible => _instance != null && _instance.Visible;

        /// <summary>
        /// Null until ShowDemo has run once, so callers must check before attaching a controller.
        /// </summary>
        public static DemoPanelControl PanelControl => _instance?._panelControl;
    }
}
