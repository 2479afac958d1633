/*
 * Declares a nested AutoFillSimulator enum that names seven strategies.
 */
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio;

public partial class AutoFillSimulator
{
    public enum Strategy
    {
        /// <summary>
        /// As the zero value, Scored is what an unassigned Strategy holds by default.
        /// </summary>
        Scored,

        ResidueMatching,

        Greedy2Opt,

        SimulatedAnnealing,

        BalanceSweep,

        BalanceSweepBidirectional,

        AdjacentWave
    }
}
