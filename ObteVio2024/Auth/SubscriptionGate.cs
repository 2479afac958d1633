/*
 * Decides entitlement. IsActive grants access for status "active", or for "trialing" while the
 * trial end is strictly after now; statuses are compared case-sensitively. GraceVerdict lets a
 * cached EntitlementSnapshot stand in only for the same non-empty subject. The snapshot must have
 * been verified no more than seven days ago and no more than five minutes in the future. It then
 * applies IsActive to the cached status at the current time, so an expired cached trial still
 * fails.
 */
using System;

namespace ObteVio.Auth
{
    public sealed class EntitlementSnapshot
    {
        public EntitlementSnapshot(string subject, string status, DateTime? trialEndsAtUtc, DateTime verifiedAtUtc)
        {
            Subject = subject;
            Status = status;
            TrialEndsAtUtc = trialEndsAtUtc;
            VerifiedAtUtc = verifiedAtUtc;
        }

        public string Subject { get; }
        public string Status { get; }
        public DateTime? TrialEndsAtUtc { get; }
        public DateTime VerifiedAtUtc { get; }
    }

    public static class SubscriptionGate
    {
        public static readonly TimeSpan GraceWindow = TimeSpan.FromDays(7);

        public static bool IsActive(string status, DateTime? trialEndsAtUtc, DateTime nowUtc)
        {
            if (string.IsNullOrEmpty(status)) return false;

            if (status == "active") return true;
            return status == "trialing" && trialEndsAtUtc.HasValue && trialEndsAtUtc.Value > nowUtc;
        }

        public static bool GraceVerdict(EntitlementSnapshot snapshot, string currentSubject, DateTime nowUtc)
        {
            if (snapshot == null) return false;
            if (string.IsNullOrEmpty(currentSubject) || !string.Equals(snapshot.Subject, currentSubject, StringComparison.Ordinal))
                return false;
            // Example: a snapshot verified exactly seven days ago passes, because the comparison
            // is strict; one verified seven days and one second ago fails.
            if (nowUtc - snapshot.VerifiedAtUtc > GraceWindow) return false;
            if (snapshot.VerifiedAtUtc > nowUtc + TimeSpan.FromMinutes(5)) return false;

            return IsActive(snapshot.Status, snapshot.TrialEndsAtUtc, nowUtc);
        }
    }
}
