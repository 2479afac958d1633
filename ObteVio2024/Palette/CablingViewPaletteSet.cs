/*
 * Keeps one dockable AutoCAD palette set that hosts a single CablingViewPaletteControl; it is
 * created on the first Show and reused afterwards. Show makes it visible and, given a file path,
 * hands loading to the control and returns the control's status text. ShowStudio goes through Show
 * first, so the instance exists before the control is asked to open the studio. Hide only makes
 * the palette invisible, so the control and whatever it loaded stay in memory until the next Show.
 */
using System;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;

namespace ObteVio.Palette
{
    /// <summary>
    /// AutoCAD dockable palette for the cabling redesign viewer. The PaletteSet wraps
    /// the <see cref="CablingViewPaletteControl"/> UserControl.
    /// </summary>
    public class CablingViewPaletteSet : PaletteSet
    {
        /// <summary>
        /// A fixed GUID lets AutoCAD recognise this palette set across sessions and restore its
        /// saved layout; changing it makes AutoCAD treat the palette as new.
        /// </summary>
        private static readonly Guid PaletteSetGuid =
            new Guid("3C1E7B92-6A48-4D1F-9E22-7B5C0A4E9F11");

        private static CablingViewPaletteSet _instance;
        private readonly CablingViewPaletteControl _control;

        private CablingViewPaletteSet()
            : base("Cabling redesign", "LeafCablingView", PaletteSetGuid)
        {
            MinimumSize = new System.Drawing.Size(420, 360);
            Size = new System.Drawing.Size(720, 600);
            DockEnabled = DockSides.Left | DockSides.Right;

            _control = new CablingViewPaletteControl();
            Add("Cabling redesign", _control);
        }

        /// <summary>Show the palette, optionally loading a pre-computed result JSON.</summary>
        public static string Show(string renderJsonPath)
        {
            if (_instance == null)
            {
                _instance = new CablingViewPaletteSet();
                // The right-side dock is applied only when the instance is created, so a position
                // the user picks later is kept on subsequent Shows.
                _instance.Dock = DockSides.Right;
            }
            if (!_instance.Visible)
            {
                _instance.Visible = true;
            }
            if (renderJsonPath == null)
            {
                return "opened (no pre-computed model; use Preview/Apply)";
            }
            return _instance._control.LoadFromFile(renderJsonPath);
        }

        /// <summary>
        /// Show the palette and open the full redesign studio.
        /// </summary>
        public static string ShowStudio(bool freeInverters)
        {
            Show(null);
            return _instance._control.OpenStudio(freeInverters);
        }

        public static void Hide()
        {
            if (_instance != null)
            {
                _instance.Visible = false;
            }
        }

        public static bool IsVisible => _instance != null && _instance.Visible;
    }
}
