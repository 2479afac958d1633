/*
 * Holds settings choosing whether panels are emitted as a group or as per-module rectangles.
 */
#nullable enable


namespace ObteVio.Pvcase
{
    public class PanelGroupingMode
    {
        public bool EmitPanelGroupOnly { get; set; } = false;

        public bool EmitPerModuleRectangles { get; set; } = true;

        public int AutoSwitchThresholdModules { get; set; } = 10_000;
    }
}
