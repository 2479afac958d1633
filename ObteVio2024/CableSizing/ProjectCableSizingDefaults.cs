namespace ObteVio.CableSizing
{
    /// <summary>
    /// Project-level cable-sizing defaults the AutoCAD plugin can pass in place of
    /// loose primitives. Holds derating, insulation rating, VD ceiling, parallel
    /// fan-out bound, and conductor material / conduit / install class.
    /// </summary>
    public sealed class ProjectCableSizingDefaults
    {
        /// <summary>
        /// NEC Table 310.16 insulation rating column on which ampacity is published.
        /// 75 °C is the typical USE-2 / RHW / THWN-2 basis.
        /// </summary>
        public double InsulationTempRatingC { get; set; } = 75.0;

        /// <summary>Site-environment factor (NEC 310.15(B)(1)).</summary>
        public double DeratingFactor { get; set; } = 1.0;

        /// <summary>Voltage-drop ceiling (default 2 %).</summary>
        public double VdRunMaxPercent { get; set; } = 2.0;

        /// <summary>Upper bound on sub-conductors per phase.</summary>
        public int MaxParallelRuns { get; set; } = 6;

        /// <summary>Conductor material.</summary>
        public NecConductorMaterial ConductorMaterial { get; set; }

        /// <summary>Conduit material.</summary>
        public NecConduitMaterial Conduit { get; set; }

        /// <summary>Installation class.</summary>
        public NecInstallation Installation { get; set; }

        /// <summary>Returns a fully-populated default-defaults instance.</summary>
        public static ProjectCableSizingDefaults CreateDefault() => new ProjectCableSizingDefaults();
    }
}
