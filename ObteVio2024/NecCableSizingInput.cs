/*
 * Carries the inputs for a cable sizing calculation: load type, phase, voltage and power or an
 * override current, starting values, conductor, conduit and installation choices, limits, run
 * length, and fault data. Nullable members stay null when not supplied.
 */
namespace ObteVio;

public class NecCableSizingInput
{
    public NecLoadType LoadType { get; set; }

    /// <summary>
    /// Defaults give three-phase AC, power factor and efficiency of 1, up to 6 parallel runs, a
    /// VdRunMaxPercent of 3, a 75 °C insulation rating and a derating factor of 1.
    /// </summary>
    public NecPhase Phase { get; set; } = NecPhase.ThreePhaseAC;

    public double VoltageV { get; set; }

    public double PowerKw { get; set; }

    public double PowerFactor { get; set; } = 1.0;

    public double Efficiency { get; set; } = 1.0;

    public double? CurrentOverrideAmps { get; set; }

    public double? StartingMultiplier { get; set; }

    public double? StartingPowerFactor { get; set; }

    public double? VdStartMaxPercent { get; set; }

    public NecConductorMaterial Material { get; set; }

    public NecConduitMaterial Conduit { get; set; }

    public NecInstallation Installation { get; set; }

    public int MaxParallelRuns { get; set; } = 6;

    public double VdRunMaxPercent { get; set; } = 3.0;

    public double InsulationTempRatingC { get; set; } = 75.0;

    public double DeratingFactor { get; set; } = 1.0;

    public double LengthFeet { get; set; }

    public double? FaultCurrentKa { get; set; }

    public double? ClearingTimeSeconds { get; set; }

    public double? FinalTempC { get; set; }

    public double? BreakerAmps { get; set; }
}
