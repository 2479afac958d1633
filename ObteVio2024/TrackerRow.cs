using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// One single-axis tracker row: a straight run of module slots
    /// along one axis direction inside the boundary polygon.
    /// </summary>
    public class TrackerRow
    {
        /// <summary>Start of the logical row extent (before overhang), drawing units.</summary>
        public (double X, double Y) AxisStart { get; set; }

        /// <summary>End of the logical row extent (before overhang), drawing units.</summary>
        public (double X, double Y) AxisEnd { get; set; }

        /// <summary>Number of module slots along this row.</summary>
        public int ModuleSlots { get; set; }

        /// <summary>Pile count override; -1 when not overridden.</summary>
        public int PileCountOverride { get; set; } = -1;

        /// <summary>Tracker pack assigned to this row.</summary>
        public TrackerPack TrackerPack { get; set; }

        /// <summary>Along-axis length from AxisStart to AxisEnd (logical, m).</summary>
        public double LengthMeters { get; set; }

        /// <summary>Rail end-overhang at each row end (m).</summary>
        public double RailOverhangM { get; set; } = 0.0;

        /// <summary>Computed: LengthMeters + 2 × RailOverhangM (m). No setter.</summary>
        public double PhysicalLengthMeters => LengthMeters + 2.0 * RailOverhangM;

        /// <summary>Joint offsets along the axis (m, from AxisStart).</summary>
        public List<double> JointOffsetsAlongAxisM { get; set; } = new List<double>();

        /// <summary>Zero-based index of this row in the generated array.</summary>
        public int RowIndex { get; set; }

        /// <summary>PMax per module (W).</summary>
        public int ModulePowerWatts { get; set; }

        /// <summary>Name of the matched pile template, or null when no match was found.</summary>
        public string PileTemplateName { get; set; }

        /// <summary>The pile template used for this row, or null when not yet matched.</summary>
        public PileTemplate PileTemplate { get; set; }

        /// <summary>Rotation range (degrees). Default -60 to +60.</summary>
        public double RomMinDeg { get; set; } = -60.0;
        /// <summary>
        /// Upper end of the rotation range; pairs with RomMinDeg.
        /// </summary>
        public double RomMaxDeg { get; set; } = 60.0;

        /// <summary>Logical installer area for this row, in square meters.</summary>
        public double CoverageAreaSqM { get; set; }

        /// <summary>Logical installer area in drawing units squared.</summary>
        public double CoverageAreaDrawingUnitsSq { get; set; }

        /// <summary>True when populated from a tracker spec data file.</summary>
        public bool HasTrackerGeometry { get; set; }

        /// <summary>Tilt of the row (degrees).</summary>
        public double TiltDegrees { get; set; }

        /// <summary>Height at the low pose, in the source data units.</summary>
        public double SourceHeightAtLowPose { get; set; }

        /// <summary>Height at the high pose, in the source data units.</summary>
        public double SourceHeightAtHighPose { get; set; }

        /// <summary>Heading in degrees (0 = north, 180 = south).</summary>
        public double AxisAzimuthDeg { get; set; } = 180.0;

        /// <summary>Height of the module front edge above the torque tube at the low pose (m).</summary>
        public double HeightAtLowPoseM { get; set; } = 0.800;

        /// <summary>Height of the module front edge above the torque tube at the high pose (m).</summary>
        public double HeightAtHighPoseM { get; set; } = 1.62;

        /// <summary>True when no piles could be estimated for this row.</summary>
        public bool NoPilesEstimated { get; set; }

        /// <summary>X coordinate of the row's geometric center (drawing units) for MText / dimension anchoring.</summary>
        public double CenterX { get; set; }

        /// <summary>Y coordinate of the row's geometric center (drawing units) for MText / dimension anchoring.</summary>
        public double CenterY { get; set; }

        /// <summary>Sub-area ID for multi-area support. Null = legacy single-area format.</summary>
        public string SubAreaId { get; set; }

        /// <summary>Row-to-row pitch in metres.</summary>
        public double PitchMeters { get; set; }

        /// <summary>Ground coverage ratio = CrossAxisM / PitchMeters (0.0–1.0).</summary>
        public double GcrRatio { get; set; }

        /// <summary>
        /// Maximum along-axis N–S terrain slope (rise/run percentage).
        /// </summary>
        public double MaxNsSlopePct { get; set; } = 8.5;

        /// <summary>
        /// Maximum elevation difference between any two adjacent module slots (percentage). Optional.
        /// </summary>
        public double MaxRowToRowEwSlopePct { get; set; } = 10.0;

        /// <summary>Source-data height units, preserved verbatim from the spec file (e.g. "ft", "m").</summary>
        public string SourceHeightUnits { get; set; } = "";
        /// <summary>
        /// Initialised so callers can read terrain-following settings without a null check.
        /// </summary>
        public TerrainFollowingConfig TerrainFollowing { get; set; } = new TerrainFollowingConfig();
    }
}
