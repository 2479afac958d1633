/*
 * Keeps one lazily created palette set that holds the guardrails panel, and lets commands show,
 * hide or toggle it and reach its panel. The instance is created on the first ShowGuardrails call.
 * After that it is only hidden, never released, so the panel and its last results survive hiding.
 * Until that first show, PanelControl returns null and IsVisible returns false.
 */
using System;
using System.Drawing;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio.Guardrails.UI
{
    public class GuardrailsPaletteSet : PaletteSet
    {
        private static GuardrailsPaletteSet _instance;
        private GuardrailsPanelControl _panelControl;

        private static readonly Guid PaletteSetGuid = new Guid("D4E8B2C1-9F3A-4E7D-B6C2-F1A3D5E8C940");

        private GuardrailsPaletteSet()
            : base("Guardrails", "LeafGuardrails", PaletteSetGuid)
        {
            MinimumSize = new Size(420, 500);
            Size = new Size(480, 700);
            DockEnabled = DockSides.Left | DockSides.Right;

            _panelControl = new GuardrailsPanelControl();
            Add("Guardrails", _panelControl);
        }

        public static void ShowGuardrails()
        {
            if (_instance == null)
            {
                _instance = new GuardrailsPaletteSet();
            }

            // Docking is reset to the right side on every show, even if the user moved the
            // palette.
            _instance.Dock = DockSides.Right;
            if (!_instance.Visible)
            {
                _instance.Visible = true;
            }
        }

        public static void HideGuardrails()
        {
            if (_instance != null)
            {
                // Hiding keeps the instance, so a later show reuses the same panel.
                _instance.Visible = false;
            }
        }

        public static void ToggleGuardrails()
        {
            if (IsVisible)
            {
                HideGuardrails();
            }
            else
            {
                ShowGuardrails();
            }
        }

        public static bool IsVisible
        {
            get { return _instance != null && _instance.Visible; }
        }

        public static GuardrailsPanelControl PanelControl
        {
            get { return _instance?._panelControl; }
        }
    }
}
