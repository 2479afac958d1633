using System;
using Exception = System.Exception;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using ObteVio.Core;
using ObteVio.Core.Drawing;

namespace ObteVio.Palette
{
    /// <summary>
    /// The ObteVio palette — a persistent, dockable window.
    /// </summary>
    public class LeafPaletteSet : PaletteSet
    {
        #region Singleton

        /// <summary>
        /// Created on the first call to Show and reused afterwards; Hide only clears visibility, so
        /// the same panel and its state survive between showings.
        /// </summary>
        private static LeafPaletteSet _instance;
        private LeafPaletteControl _panelControl; // Full screen with nav + content

        /// <summary>
        /// Fixed identity for the palette set; changing it makes the saved size, dock side and
        /// position no longer apply.
        /// </summary>
        private static readonly Guid PaletteSetGuid = new Guid("A7F3C1D8-5B2E-4A9F-8E6D-C4B1F2A8D937");

        #endregion

        #region Constructor

        private LeafPaletteSet()
            : base("Branch", "Branch", PaletteSetGuid)
        {
            // Defaults that can be overridden by the user's saved layout.
            MinimumSize = new Size(420, 500);
            Size = new Size(480, 700);

            // The palette can be docked on the left or the right side.
            DockEnabled = DockSides.Left | DockSides.Right;

            // Turn auto-hide off where the property exists. It is set through
            // reflection because not every AutoCAD version exposes it.
            try
            {
                var ahP = GetType().GetProperty("AutoHide",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (ahP != null && ahP.CanWrite)
                    ahP.SetValue(this, false);
            }
            catch { }

            // Create the control
            _panelControl = new LeafPaletteControl();
            Add("Branch", _panelControl);

            // Listen for state changes to trigger auto-activation
            StateChanged += OnPaletteStateChanged;
        }

        /// <summary>
        /// Re-runs the current step each time the palette is shown, so state the step sets up is
        /// restored after a hide.
        /// </summary>
        private void OnPaletteStateChanged(object sender, PaletteSetStateEventArgs e)
        {
            if (e.NewState == StateEventIndex.Show)
            {
                // When palette becomes visible, ensure the current step activates
                try
                {
                    var pc = PaletteController.Instance;
                    // Guards against an empty step list or an index left out of range, for example
                    // -1 before any flow starts.
                    if (pc.Steps.Count > 0 && pc.CurrentStepIndex >= 0 && pc.CurrentStepIndex < pc.Steps.Count)
                    {
                        var step = pc.Steps[pc.CurrentStepIndex];
                        // Any exception from a step is swallowed here so that showing the palette
                        // never fails.
                        step.Activate();
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        #endregion

        #region Public static API

        /// <summary>
        /// Creates the palette if needed and shows it.
        /// </summary>
        public static void Show()
        {
            if (_instance == null)
                _instance = new LeafPaletteSet();

            if (!_instance.Visible)
                _instance.Visible = true;

            // Forces the palette to the right side on every call, overriding a saved left or
            // floating position.
            try { _instance.Dock = DockSides.Right; } catch {}

            // Turn AutoRollUp off after showing, when the palette is floating.
            try
            {
                var arP = _instance.GetType().GetProperty("AutoRollUp",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // Only applies when the palette ended up floating; a docked palette leaves the
                // setting as it is.
                if (arP != null && arP.CanWrite && _instance.Dock == DockSides.None)
                    arP.SetValue(_instance, false);
            }
            catch { }
        }

        /// <summary>
        /// Shows the palette and switches to the specified flow.
        /// </summary>
        public static void Show(FlowType flow)
        {
            Show();
            var pc = PaletteController.Instance;
            // Switching only on a change keeps the current flow and step when the same flow is
            // asked for again.
            if (pc.CurrentFlowType != flow)
                pc.SetFlow(flow);
        }

        /// <summary>
        /// Hides the palette.
        /// </summary>
        public static void Hide()
        {
            if (_instance != null)
                _instance.Visible = false;
        }

        /// <summary>
        /// Toggles palette visibility.
        /// </summary>
        public static void Toggle()
        {
            // Also covers the case where the palette was never created, because IsVisible is then
            // false and Show creates it.
            if (IsVisible)
                Hide();
            else
                Show();
        }

        /// <summary>
        /// Whether the palette is currently visible.
        /// </summary>
        public static bool IsVisible => _instance?.Visible == true;

        /// <summary>
        /// Gets the panel control so the controller can refresh steps.
        /// </summary>
        public static LeafPaletteControl PanelControl => _instance?._panelControl;

        #endregion
    }
}
