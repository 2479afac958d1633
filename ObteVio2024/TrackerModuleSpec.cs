using System;

namespace ObteVio
{
    /// <summary>
    /// Describes the physical dimensions and operational parameters of a single
    /// tracker module slot and the module seated in it.
    /// </summary>
    public class TrackerModuleSpec
    {
        /// <summary>
        /// Dimension along the tracker axis (short edge in portrait, m).
        /// Default: 1.0 m.
        /// </summary>
        public double AlongAxisM               { get; set; } = 1.0;

        /// <summary>
        /// Dimension across the tracker axis (long edge in portrait, m).
        /// Default: 2.1 m portrait — gives ~30% GCR at pitch = 7 m.
        /// </summary>
        public double CrossAxisM               { get; set; } = 2.1;

        /// <summary>
        /// Along-axis space between adjacent module slots (m). Default 0.02 m.
        /// Note: this is a separate concept from CorridorGapM.
        /// </summary>
        public double GapM                     { get; set; } = 0.02;

        /// <summary>Along-axis extent of one module slot = AlongAxisM + GapM (m). Computed.</summary>
        public double SlotM => AlongAxisM + GapM;

        /// <summary>Outer radius of the torque tube (m). Default 0.08 m (8 cm).</summary>
        public double TorqueTubeRadiusM        { get; set; } = 0.08;

        /// <summary>
        /// Clearance (m) between module back sheet and top of the torque tube.
        /// </summary>
        public double TorqueTubeTopGapM        { get; set; }

        /// <summary>
        /// Clearance (m) below the bottom of the torque tube.
        /// </summary>
        public double TorqueTubeBottomGapM     { get; set; }

        /// <summary>
        /// Horizontal module-rail end-overhang at each row end, in metres.
        /// Default 0.0 m.
        /// </summary>
        public double RailOverhangM              { get; set; }

        /// <summary>
        /// Corridor gap at the start/end of each row, in metres. Default 0.0 m.
        /// Distinct from <see cref="GapM"/>, which is the per-module gap between
        /// adjacent module panels along the axis.
        /// </summary>
        public double CorridorGapM               { get; set; }

        /// <summary>Secondary corridor gap, in metres. Default 0.0 m.</summary>
        public double SecondaryCorridorGapM      { get; set; }

        /// <summary>
        /// Periodic structural gap: every N modules along the row, StructuralGapM of
        /// empty space is inserted before the next module. Default 0 = no periodic gap.
        /// </summary>
        public int StructuralGapEveryNModules    { get; set; }

        /// <summary>
        /// Periodic structural gap length, in metres. Default 0.0 m.
        /// Both this and <see cref="StructuralGapEveryNModules"/> must be non-zero
        /// for the periodic gap to take effect.
        /// </summary>
        public double StructuralGapM             { get; set; }

        /// <summary>PMax per module (W).</summary>
        public double PmaxW                    { get; set; }

        /// <summary>
        /// Number of interior structural gaps in a row of <paramref name="moduleSlots"/>
        /// modules with a gap every <paramref name="everyNModules"/> modules. No gap is
        /// placed after the last complete group.
        /// </summary>
        public static int CountInteriorStructuralGaps(int moduleSlots, int everyNModules)
        {
            // Zero or negative inputs mean no periodic gap.
            if (moduleSlots <= 0 || everyNModules <= 0) return 0;
            int groups = moduleSlots / everyNModules;
            // A gap after the final full group would sit at the row end, so it is dropped.
            // Example: 40 slots every 10 gives 3 gaps; 10 slots every 7 gives 1.
            if (moduleSlots % everyNModules == 0)
                return Math.Max(0, groups - 1);
            return groups;
        }

        /// <summary>Row length (m) = slots × SlotM + interior structural gaps × StructuralGapM.</summary>
        public double RowLengthWithStructuralGapsMeters(int moduleSlots)
        {
            int interiorGaps = CountInteriorStructuralGaps(moduleSlots, StructuralGapEveryNModules);
            // Example: 40 slots, SlotM 1.02, gap 0.02 every 10: 40.8 + 3×0.02 = 40.86 m.
            return moduleSlots * SlotM + interiorGaps * StructuralGapM;
        }

        /// <summary>Throws <see cref="ArgumentException"/> when a dimension is out of range.</summary>
        public void Validate()
        {
            // Zero along or cross size would make slot counts or GCR divide by zero downstream.
            if (AlongAxisM <= 0.0)
                throw new ArgumentException($"AlongAxisM must be > 0, got {AlongAxisM}.");
            if (CrossAxisM <= 0.0)
                throw new ArgumentException($"CrossAxisM must be > 0, got {CrossAxisM}.");
            if (GapM < 0.0)
                throw new ArgumentException($"GapM must be >= 0, got {GapM}.");
            if (CorridorGapM < 0.0)
                throw new ArgumentException($"CorridorGapM must be >= 0, got {CorridorGapM}.");
            if (SecondaryCorridorGapM < 0.0)
                throw new ArgumentException($"SecondaryCorridorGapM must be >= 0, got {SecondaryCorridorGapM}.");
            if (StructuralGapEveryNModules < 0)
                throw new ArgumentException($"StructuralGapEveryNModules must be >= 0, got {StructuralGapEveryNModules}.");
            if (StructuralGapM < 0.0)
                throw new ArgumentException($"StructuralGapM must be >= 0, got {StructuralGapM}.");
            if (TorqueTubeTopGapM < 0.0)
                throw new ArgumentException($"TorqueTubeTopGapM must be >= 0, got {TorqueTubeTopGapM}.");
            if (TorqueTubeBottomGapM < 0.0)
                throw new ArgumentException($"TorqueTubeBottomGapM must be >= 0, got {TorqueTubeBottomGapM}.");
        }
    }
}
