using System.Windows.Forms;

namespace ObteVio.Palette
{
    /// <summary>
    /// Help text for a palette control: shown as its tooltip and given to screen readers as its
    /// accessible description.
    /// </summary>
    public static class PaletteHelpText
    {
        private static readonly ToolTip SharedToolTip = new ToolTip
        {
            AutoPopDelay = 8000,
            InitialDelay = 400,
            ReshowDelay = 200,
            ShowAlways = true
        };

        /// <param name="toolTip">The tooltip component to use; null uses the palette's shared one.</param>
        public static void Set(Control control, string text, ToolTip toolTip = null)
        {
            if (control == null) return;
            control.AccessibleDescription = text;
            (toolTip ?? SharedToolTip).SetToolTip(control, text);
        }
    }
}
