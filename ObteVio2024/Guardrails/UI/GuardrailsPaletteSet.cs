using System;
using Autodesk.AutoCAD.Windows;
using System.Drawing;
using System.Windows.Forms;

namespace ObteVio.Guardrails.UI
{
    /// <summary>
    /// PaletteSet hosting the Design Guardrails panel.
    /// </summary>
    public class GuardrailsPaletteSet : PaletteSet
    {
        /// <summary>
        /// A fixed GUID lets AutoCAD keep the palette's size and docking across sessions.
        /// </summary>
        static readonly Guid PaletteSetGuid = new Guid("D4E8B2C1-9F3A-4E7D-B6C2-F1A3D5E8C940");

        /// <summary>
        /// Single instance, created on first show and kept while hidden, so the panel state
        /// survives hiding.
        /// </summary>
        private static GuardrailsPaletteSet _instance;
        private GuardrailsPanelControl _panelControl;

        private GuardrailsPaletteSet() : base("Guardrails", "LeafGuardrails", PaletteSetGuid)
        {
            MinimumSize = new System.Drawing.Size(420, 500);
            Size = new System.Drawing.Size(480, 700);
            DockEnabled = DockSides.Left | DockSides.Right;

            this._panelControl = new GuardrailsPanelControl();
            Add("Guardrails", this._panelControl);
        }

        /// <summary>
        /// Show the Guardrails palette.
        /// </summary>
        public static void ShowGuardrails()
        {
            if (_instance == null)
            {
                _instance = new GuardrailsPaletteSet();
            }

            // Re-docks to the right on every show, overriding any position the user chose.
            _instance.Dock = DockSides.Right;

            if (!_instance.Visible)
            {
                _instance.Visible = true;
            }
        }

        /// <summary>
        /// Hide the Guardrails palette.
        /// </summary>
        public static void HideGuardrails()
        {
            if (_instance != null)
            {
                _instance.Visible = false;
            }
        }

        /// <summary>
        /// Toggle the Guardrails palette visibility.
        /// </summary>
        public static void ToggleGuardrails()
        {
            if (IsVisible)
                HideGuardrails();
            else
                ShowGuardrails();
        }

        /// <summary>
        /// Returns true when the palette is currently visible.
        /// </summary>
        public static bool IsVisible => _instance != null && _instance.Visible;

        /// <summary>
        /// The active GuardrailsPanelControl, or null when the palette is not open.
        /// </summary>
        public static GuardrailsPanelControl PanelControl => _instance?._panelControl;
    }
}
