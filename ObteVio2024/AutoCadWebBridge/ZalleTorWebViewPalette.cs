/*
 * Hosts the web platform view and a tools view as two tabs of one dockable AutoCAD palette set,
 * created lazily and reused through ShowPlatform.
 */
#nullable enable
using System;
using System.Windows.Forms;
using Autodesk.AutoCAD.Windows;

namespace ObteVio.AutoCadWebBridge
{
    public sealed class ZalleTorWebViewPalette : PaletteSet
    {
        private static readonly Guid PaletteId = Guid.Parse("7e8a4800-2472-4c35-8d7d-3ce6f22bfcb4");
        private static ZalleTorWebViewPalette? _instance;

        private ZalleTorWebViewPalette()
            : base("Leaf Platform", "ZalleTor", PaletteId)
        {
            Style = PaletteSetStyles.ShowTabForSingle
                  | PaletteSetStyles.ShowAutoHideButton
                  | PaletteSetStyles.ShowCloseButton;
            DockEnabled = DockSides.Left | DockSides.Right;
            MinimumSize = new System.Drawing.Size(420, 520);
            Add("Platform", new ZalleTorWebViewControl());
            Add("Tools", new ObteVio.ScriptHostPlugin.StudioToolsPaletteControl());
        }

        public static void ShowPlatform()
        {
            // The palette is built on the first call only; later calls show the same instance
            // again with its existing controls.
            if (_instance == null) _instance = new ZalleTorWebViewPalette();
            _instance.Visible = true;
        }
    }
}
