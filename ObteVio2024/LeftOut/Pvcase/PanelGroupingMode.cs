namespace ObteVio.Pvcase
{
    /// <summary>
    /// Rendering options for PVCASE panel emission: per-module rectangles,
    /// grouped panel rows, and the module count at which grouping applies.
    /// </summary>
    public class PanelGroupingMode
    {
        /// <summary>Emit one PanelGroup summary row per module block instead of
        /// per-module rectangles. Off by default.</summary>
        public bool EmitPanelGroupOnly { get; set; } = false;

        /// <summary>Emit the one-row-per-module rectangle feed. On by default.</summary>
        public bool EmitPerModuleRectangles { get; set; } = true;

        /// <summary>Module count above which grouped emission is intended.</summary>
        public int AutoSwitchThresholdModules { get; set; } = 10000;
    }
}
