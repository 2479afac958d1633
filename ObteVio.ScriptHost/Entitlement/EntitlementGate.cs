using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio.ScriptHost.Entitlement
{
    public sealed class EntitlementInput
    {
        public EntitlementInput(ToolDecision verification, ToolSource source, string reviewStatus, int minHostApi, int minRelease,
            int runningRelease, int hostApi, IReadOnlyList<string> tiers, bool seatActive, string seatTier, bool developerMode)
        {
            Verification = verification; Source = source; ReviewStatus = reviewStatus; MinHostApi = minHostApi; MinRelease = minRelease;
            RunningRelease = runningRelease; HostApi = hostApi; Tiers = tiers?.ToArray() ?? Array.Empty<string>();
            SeatActive = seatActive; SeatTier = seatTier; DeveloperMode = developerMode;
        }
        public ToolDecision Verification { get; }
        public ToolSource Source { get; }
        public string ReviewStatus { get; }
        public int MinHostApi { get; }
        public int MinRelease { get; }
        public int RunningRelease { get; }
        public int HostApi { get; }
        /// <summary>The tiers the signed envelope grants the tool to.</summary>
        public IReadOnlyList<string> Tiers { get; }
        public bool SeatActive { get; }
        public string SeatTier { get; }
        public bool DeveloperMode { get; }
    }

    /// <summary>
    /// The seat and tier licence check after verification: a verified tool runs only when it was
    /// reviewed, the host is new enough, and an active seat's tier is one the signed envelope grants.
    /// </summary>
    public static class EntitlementGate
    {
        public static ToolDecision Decide(EntitlementInput input)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            // A refusal from verification stands unchanged.
            if (input.Verification != ToolDecision.Accept) return input.Verification;
            if (!string.Equals(input.ReviewStatus, "approved", StringComparison.Ordinal)) return ToolDecision.Unreviewed;
            // An unknown running release (0) is older than any release a package names.
            if (input.MinHostApi > input.HostApi || input.MinRelease > input.RunningRelease) return ToolDecision.HostApiTooLow;
            if (!input.SeatActive || string.IsNullOrEmpty(input.SeatTier) || !input.Tiers.Contains(input.SeatTier, StringComparer.Ordinal))
                return ToolDecision.Unentitled;
            return ToolDecision.Accept;
        }
    }
}
