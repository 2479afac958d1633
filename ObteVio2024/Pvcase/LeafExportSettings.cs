/*
 * Holds default module dimensions, spacing, tilt, maintenance margin and module names as mutable
 * public fields; Orientation and DefaultAzimuthDeg are left at zero.
 */
namespace ObteVio.Pvcase
{
    /// <summary>
    /// Module-spec defaults for the export commands.
    /// </summary>
    public class LeafExportSettings
    {
        public double ModuleWidthM = 0.992;
        public double ModuleHeightM = 1.64;
        public double ModuleXSpacingM = 0.02;
        public double ModuleYSpacingM = 0.02;
        public int Orientation;
        public double DefaultTiltDeg = 15.0;
        public double DefaultAzimuthDeg;
        public double MaintenanceMarginM = 2.0;
        public string ModuleManufacturer = "generic";
        public string ModuleName = "generic";
    }
}
