using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;
using ObteVio.CivilLayout;

namespace ObteVio.Palette
{
    /// <summary>
    /// Leaf palette hosting a small read-only "live metrics" panel that
    /// watches the active drawing and surfaces the frame count, total kWp,
    /// pile count, coverage ratio, boundary area, and average tilt without
    /// making the user open a modal, plus a bill of materials tab.
    /// </summary>
    public class LeafLayoutInfoPaletteSet : PaletteSet
    {
        /// <summary>
        /// The fixed GUID lets AutoCAD save and restore this palette's position and docking between
        /// sessions. Changing it loses the saved layout.
        /// </summary>
        private static readonly Guid PaletteSetGuid =
            new Guid("D7A4C821-9E53-4FD0-B81C-2F3A9E6D7B44");

        private static LeafLayoutInfoPaletteSet _instance;
        private LeafLayoutInfoPaletteControl _panelControl;
        private LeafLayoutInfoBomControl _bomControl;

        private LeafLayoutInfoPaletteSet()
            : base("Layout information", "LeafLayoutInfo", PaletteSetGuid)
        {
            MinimumSize = new Size(320, 320);
            Size = new Size(400, 420);
            DockEnabled = DockSides.Left | DockSides.Right;

            _panelControl = new LeafLayoutInfoPaletteControl();
            Add("Layout information", _panelControl);

            _bomControl = new LeafLayoutInfoBomControl();
            Add("Bill of materials", _bomControl);

            // Refresh on document-activated so the metrics follow whichever
            // DWG the user is working on.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated += OnDocActivated;
            // Also refresh when a drawing is destroyed, so the palette falls
            // back to its empty state once the last drawing closes.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentDestroyed += OnDocDestroyed;
        }

        private void OnDocActivated(object sender, DocumentCollectionEventArgs e)
        {
            // Exceptions are swallowed because this runs inside an AutoCAD event callback. A
            // failure there would surface in the host rather than in the palette.
            try { _panelControl?.Populate(); }
            catch { /* palette refresh must never break AutoCAD */ }
        }

        private void OnDocDestroyed(object sender, DocumentDestroyedEventArgs e)
        {
            // Defer the refresh to the next idle tick, so it runs after
            // AutoCAD has fully destroyed the active drawing and the new
            // active document (if any) is set.
            EventHandler oneShot = null;
            // The handler detaches itself before doing anything else, so it runs only once even if
            // Populate throws. Each destroyed drawing queues its own handler.
            oneShot = (s, ea) =>
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= oneShot;
                try { _panelControl?.Populate(); }
                catch { /* see above */ }
            };
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += oneShot;
        }

        public static void Show()
        {
            // There is a single instance for the process. The document event handlers attached in
            // the constructor are never removed, so creating a second instance would refresh
            // twice.
            if (_instance == null)
            {
                _instance = new LeafLayoutInfoPaletteSet();
                // Dock to the right side of the AutoCAD window.
                _instance.Dock = DockSides.Right;
            }
            // Only the metrics tab refreshes on activation and destroy events. The bill of
            // materials tab is refreshed only here, when the palette is shown.
            if (!_instance.Visible) _instance.Visible = true;
            // Always refresh on show so the user sees current drawing state.
            _instance._panelControl.Populate();
            _instance._bomControl.Populate();
        }

        public static void Hide()
        {
            if (_instance != null) _instance.Visible = false;
        }

        public static void Toggle()
        {
            if (IsVisible) Hide(); else Show();
        }

        public static bool IsVisible
            => _instance != null && _instance.Visible;

        /// <summary>
        /// This returns null until Show has been called at least once.
        /// </summary>
        public static LeafLayoutInfoPaletteControl PanelControl => _instance?._panelControl;
    }
}
