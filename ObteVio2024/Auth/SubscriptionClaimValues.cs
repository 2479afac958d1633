using System;
using Newtonsoft.Json.Linq;

namespace ObteVio.Auth
{
    /// <summary>
    /// Immutable value bag for subscription state read from token claims.
    /// All values are advisory only.
    /// Intentionally separate from <see cref="Auth0TokenResult"/> so the claim shape can
    /// evolve independently without reaching into login paths.
    /// </summary>
    public sealed class SubscriptionClaimValues
    {
        public SubscriptionClaimValues(
            string status,
            string planType,
            DateTime? trialEndsAtUtc,
            string claimNamespace)
        {
            Status = status;
            PlanType = planType;
            TrialEndsAtUtc = trialEndsAtUtc;
            ClaimNamespace = claimNamespace;
        }

        /// <summary>Subscription status; null if absent.</summary>
        public string Status { get; }

        /// <summary>Plan type; null if absent.</summary>
        public string PlanType { get; }

        /// <summary>UTC instant at which a trial expires; null if absent.</summary>
        public DateTime? TrialEndsAtUtc { get; }

        /// <summary>Which claim namespace the values came from.</summary>
        public string ClaimNamespace { get; }
    }
}
