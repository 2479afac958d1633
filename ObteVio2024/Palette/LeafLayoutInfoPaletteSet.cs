using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Windows;
using System;
using System.Windows.Forms;

namespace ObteVio.Palette
{
    /// <summary>
    /// AutoCAD PaletteSet hosting the Layout Information panel with two tabs:
    /// the live layout overview and the bill of materials.
    ///
    /// Lifecycle:
    ///  - <see cref="Show"/>: lazy-create the singleton and reveal it. Subscribes
    ///    DocumentManager.DocumentActivated/Destroyed to keep live values in sync.
    ///  - <see cref="Hide"/>: collapse without disposing.
    ///  - <see cref="Toggle"/>: show-or-hide based on current visibility.
    ///
    /// Singleton is intentional: the palette is identified by the PaletteSet
    /// constructor's GUID argument, and re-opening the palette must not create
    /// a new instance each time.
    /// </summary>
    public class LeafLayoutInfoPaletteSet : PaletteSet
    {
        private static readonly Guid PaletteSetGuid =
            new Guid("D7A4C821-9E53-4FD0-B81C-2F3A9E6D7B44");

        private static LeafLayoutInfoPaletteSet _instance;
        private LeafLayoutInfoPaletteControl _panelControl;
        private LeafLayoutInfoBomControl _bomControl;

        private LeafLayoutInfoPaletteSet()
            : base("Layout information", "LeafLayoutInfo", PaletteSetGuid)
        {
            MinimumSize = new System.Drawing.Size(320, 320);
            Size = new System.Drawing.Size(400, 420);
            DockEnabled = Autodesk.AutoCAD.Windows.DockSides.Left
                | Autodesk.AutoCAD.Windows.DockSides.Right;

            // Two tabs in field-design workflow order: live overview first, then
            // full BOM (which needs an export run before contents are populated).
            _panelControl = new LeafLayoutInfoPaletteControl();
            Add("Layout information", _panelControl);

            _bomControl = new LeafLayoutInfoBomControl();
            Add("Bill of materials", _bomControl);

            // Refresh on doc-switch. Populate() reads via MdiActiveDocument so it
            // self-corrects regardless of which event fires; live readouts stay in
            // sync whether the user toggles MDI tabs or closes the active drawing.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated
                += OnDocActivated;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentDestroyed
                += OnDocDestroyed;
        }

        private void OnDocActivated(object sender, DocumentCollectionEventArgs e)
        {
            // Exceptions are swallowed because an exception escaping a document event handler
            // would reach AutoCAD itself.
            try { _panelControl?.Populate(); } catch { /* defensive: never surface from event */ }
        }

        // DocumentDestroyed fires when a document is being torn down; its Database
        // can already be disposed by the time we look it up. Refresh on next Idle
        // tick so we read from a stable active document (or none, if CAD is empty).
        private void OnDocDestroyed(object sender, DocumentDestroyedEventArgs e)
        {
            // The handler removes itself on its first run, so each destroyed document triggers
            // exactly one refresh.
            void OnceIdle(object s2, EventArgs e2)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnceIdle;
                try { _panelControl?.Populate(); } catch { }
            }
            // Each destroyed document adds its own one-shot handler; several closed together
            // refresh several times on later idle ticks.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnceIdle;
        }

        /// <summary>
        /// Create the palette set on first call; reveal it on every call. The
        /// instance is intentionally retained between Show/Hide cycles so PaletteSet
        /// preserves its dock position and size between user-facing toggles.
        /// </summary>
        public static void Show()
        {
            // The instance is created only once and never disposed here, so the document event
            // subscriptions made in the constructor are also made only once.
            if (_instance == null)
            {
                _instance = new LeafLayoutInfoPaletteSet();
                // Docking to the right is set only at creation, so a position the user chose later
                // is kept on later Show calls.
                _instance.Dock = Autodesk.AutoCAD.Windows.DockSides.Right;
            }

            if (!_instance.Visible)
            {
                _instance.Visible = true;
            }

            // Both tabs refresh on every Show, including when the palette was already visible,
            // because document events are not the only way the drawing changes.
            _instance._panelControl.Populate();
            _instance._bomControl.Populate();
        }

        public static void Hide()
        {
            if (_instance != null)
            {
                _instance.Visible = false;
            }
        }

        public static void Toggle()
        {
            // Toggle goes through Show, so reopening the palette also refreshes its values.
            if (IsVisible) { Hide(); } else { Show(); }
        }

        /// <summary>True if the palette singleton exists and is currently visible.</summary>
        public static bool IsVisible => _instance != null && _instance.Visible;

        /// <summary>
        /// Direct accessor for the inner UserControl, or null if the palette
        /// has not been created yet.
        /// </summary>
        public static LeafLayoutInfoPaletteControl PanelControl => _instance?._panelControl;
    }
}
