/*
 * Holds one sizing outcome: a success flag or failure reason, the chosen wire size with its areas
 * and parallel runs, the currents, ampacities and percentages behind it, and short-circuit
 * minimums and notes.
 */
using System.Collections.Generic;

namespace ObteVio;

public class NecCableSizingResult
{
    public bool Success { get; set; }

    public string WireSize { get; set; }

    public string WireSizeUnit { get; set; }

    public double WireAreaMm2 { get; set; }

    public double WireAreaCmil { get; set; }

    public int ParallelRuns { get; set; } = 1;

    /// <summary>
    /// The list is get-only and created with the result, so callers append notes rather than
    /// replace the list.
    /// </summary>
    public List<string> Notes { get; } = new List<string>();

    public double CalculatedCurrentAmps { get; set; }

    public double RatedAmpacity { get; set; }

    public double DeratedAmpacity { get; set; }

    public double VdRunPercent { get; set; }

    public double MaxLengthFeet { get; set; }

    public double? VdStartPercent { get; set; }

    public double? MinScWireCmil { get; set; }

    public string MinScWireSize { get; set; }

    public double Rac { get; set; }

    public double X { get; set; }

    public string FailureReason { get; set; }
}
