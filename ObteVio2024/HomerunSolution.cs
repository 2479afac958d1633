using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// Complete solution containing all trunk and branch routes.
    /// </summary>
    public class HomerunSolution
    {
        public List<TrunkSegment> Trunks { get; set; }
        public List<BranchSegment> Branches { get; set; }
        public SolutionMetrics Metrics { get; set; }
        public Dictionary<int, List<RoutingNode>> InverterNodes { get; set; }  // Critical nodes by inverter
        public List<SegmentConductorReport> ConductorReport { get; set; }       // Per-segment circuit counts for drawing
        public List<string> VdropWarnings { get; set; }                          // DC V-drop warnings (empty = all OK)

        public HomerunSolution()
        {
            Trunks = new List<TrunkSegment>();
            Branches = new List<BranchSegment>();
            Metrics = new SolutionMetrics();
            InverterNodes = new Dictionary<int, List<RoutingNode>>();
            ConductorReport = new List<SegmentConductorReport>();
            // An empty list means no V-drop warnings.
            VdropWarnings = new List<string>();
        }

        public void CalculateMetrics()
        {
            // Metrics are not kept current on their own. Call this method again after changing
            // Trunks or Branches.
            Metrics.Calculate(Trunks, Branches);
        }
    }
}
