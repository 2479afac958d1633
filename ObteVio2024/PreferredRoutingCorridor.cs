using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace ObteVio
{
    /// <summary>
    /// A band that MAY serve as a common trunk for the strings that choose to
    /// traverse it.
    /// </summary>
    internal sealed class PreferredRoutingCorridor
    {
        /// <param name="costMultiplier">
        /// Travel cost inside the corridor as a fraction of connector cost outside it
        /// (lower = more attractive). Non-positive values fall back to 1.0.
        /// </param>
        public PreferredRoutingCorridor(List<Point2d> vertices, double costMultiplier, string label)
        {
            Vertices = vertices ?? new List<Point2d>();
            // Zero or negative multipliers would make corridor travel free or rewarding, so they
            // are replaced with 1.0, which gives no benefit. Example: 0.35 stays 0.35, and -2
            // becomes 1.0.
            CostMultiplier = costMultiplier > 0 ? costMultiplier : 1.0;
            Label = label ?? "preferred corridor";
        }

        /// <summary>
        /// The list is held by reference, so later changes made by the caller also show here.
        /// </summary>
        public List<Point2d> Vertices { get; }

        /// <summary>
        /// Fraction of the outside-corridor cost for travel that is inside the band.
        /// 1.0 = corridor provides no shared-run benefit (equivalent to no corridor).
        /// 0.35 = corridor travel is ~1/0.35 ≈ 2.9x more attractive.
        /// </summary>
        public double CostMultiplier { get; }
        public string Label { get; }
    }
}
