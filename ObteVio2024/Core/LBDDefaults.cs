/*
 * Shared constants for LBD work: unit codes for drawing units, the default offset, marker radius,
 * layer name, color and xdata app name, device type numbers, and the status of a midpoint
 * placement attempt.
 */
namespace ObteVio.Core
{
    /// <summary>Autodesk InsUnits codes. 0 is unspecified.</summary>
    public static class InsUnitsCode
    {
        /// <summary>
        /// Code 3 has no named constant here.
        /// </summary>
        public const short Unspecified = 0;
        public const short Inches = 1;
        public const short Feet = 2;
        public const short Millimeters = 4;
        public const short Centimeters = 5;
        public const short Meters = 6;
        public const short Kilometers = 7;
    }

    public static class LBDDefaults
    {
        public const double DefaultOffsetM = 1.5;
        public const double DefaultMarkerRadiusM = 0.5;
        public const string DefaultLayerName = "LEAF-LBDS";
        /// <summary>ACI color index 6 = magenta — the LBD marker color.</summary>
        public const short DefaultLayerColorIndex = 6;
        public const string DefaultXDataAppName = "LEAFLBDDATA";
    }

    public static class LBDDeviceType
    {
        /// <summary>
        /// Device types are plain ints, not an enum, so stored values are compared as numbers.
        /// </summary>
        public const int Inverter = 0;
        public const int Combiner = 1;
        public const int LBD = 2;
    }

    public enum MidpointPlacementStatus
    {
        Ok,
        EndpointMissing,
        DifferentGroups,
        NoPath,
        TraversalTooShort,
    }
}
