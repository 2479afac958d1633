using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.Windows;

namespace ObteVio.Palette
{
    /// <summary>
    /// Singleton palette set hosting one LeafPaletteControl under a fixed GUID.
    /// </summary>
    public class LeafPaletteSet : PaletteSet
    {
        private static LeafPaletteSet _instance;
        private LeafPaletteControl _panelControl;

        // Unique GUID for this palette set - generate once and keep it
        private static readonly Guid PaletteSetGuid = new Guid("A7F3C1D8-5B2E-4A9F-8E6D-C4B1F2A8D937");

        private LeafPaletteSet() : base("Branch", "Branch", PaletteSetGuid)
        {
            MinimumSize = new Size(420, 500);
            Size = new Size(480, 700);
            DockEnabled = DockSides.Left | DockSides.Top;

            // Prevent autohide (rolls back into dock when mouse leaves)
            try
            {
                // AutoHide is set through reflection and any failure is ignored, so the palette
                // still builds where that property is missing.
                var autoHideProp = this.GetType().GetProperty("AutoHide",
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Instance);
                if (autoHideProp != null && autoHideProp.CanWrite)
                {
                    autoHideProp.SetValue(this, false);
                }
            }
            catch
            {
            }

            _panelControl = new LeafPaletteControl();
            Add("Branch", _panelControl);

            this.StateChanged += OnPaletteStateChanged;
        }

        /// <summary>
        /// Fires when the palette transitions state.
        /// Activates the current step when the palette is shown so its event subscriptions are set up.
        /// </summary>
        private void OnPaletteStateChanged(object sender, PaletteSetStateEventArgs e)
        {
            if (e.NewState == StateEventIndex.Show)
            {
                try
                {
                    var controller = PaletteController.Instance;
                    // The index is range-checked first because the controller may have no steps
                    // yet, or an index left over from an earlier flow.
                    if (controller.Steps.Count > 0
                        && controller.CurrentStepIndex >= 0
                        && controller.CurrentStepIndex < controller.Steps.Count)
                    {
                        controller.Steps[controller.CurrentStepIndex].Activate();
                    }
                }
                catch (System.Exception)
                {
                    // Swallow — a malformed event subscription shouldn't crash the palette
                }
            }
        }

        public static void Show()
        {
            // The palette set is created lazily once and reused, so its control and state-changed
            // subscription exist only once per session.
            if (_instance == null)
            {
                _instance = new LeafPaletteSet();
            }
            if (!_instance.Visible)
            {
                _instance.Visible = true;
            }

            // Assert docking after the window is visible.
            try
            {
                // Docking is forced to the top on every Show, which overrides wherever the user
                // last moved the panel; failures are ignored.
                _instance.Dock = DockSides.Top;
            }
            catch
            {
            }

            // Turn off roll-up only while the palette is floating.
            try
            {
                // AutoRollUp is looked up by reflection, so on a host that lacks it or makes it
                // read-only the step is skipped rather than failing.
                var autoRollUpProp = _instance.GetType().GetProperty("AutoRollUp",
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Instance);
                // The Dock check runs after the docking attempt above, so roll-up is only turned
                // off when the palette ended up floating anyway.
                if (autoRollUpProp != null && autoRollUpProp.CanWrite && _instance.Dock == DockSides.None)
                {
                    autoRollUpProp.SetValue(_instance, false);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Show the palette and switch to the requested flow if it is not already active.
        /// </summary>
        public static void Show(FlowType flow)
        {
            Show();
            // Switching is skipped when the flow already matches, so showing again keeps the
            // current step instead of restarting the flow.
            if (PaletteController.Instance.CurrentFlowType != flow)
                PaletteController.Instance.SetFlow(flow);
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
            if (IsVisible)
                Hide();
            else
                Show();
        }

        public static bool IsVisible
        {
            get { return _instance != null && _instance.Visible; }
        }

        public static LeafPaletteControl PanelControl
        {
            // Null until Show has run for the first time.
            get { return _instance?._panelControl; }
        }
    }
}
