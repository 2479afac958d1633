/*
 * Result of HandoffAdvisor: leftover panels and infeasible groups at the user's target length, an
 * optional nearest clean length with its string count and signed offset from the target, a banner
 * with its severity, and every clean length found.
 */
using System.Collections.Generic;

namespace ObteVio.PaletteHarness
{
    public sealed class HandoffAdvice
    {
        public int CurrentTarget { get; set; }
        public int LeftoverPanelsAtCurrentTarget { get; set; }
        public int InfeasibleGroupsAtCurrentTarget { get; set; }
        public int? RecommendedLength { get; set; }
        public int RecommendedLengthStrings { get; set; }
        public int RecommendedLengthDeltaFromTarget { get; set; }
        public string BannerMessage { get; set; }
        public HandoffSeverity Severity { get; set; }
        public List<int> AllCleanLengths { get; set; } = new List<int>();
    }
}
