/*
 * Turns a decoded ID token payload into subscription values. Read tries the canonical claim object
 * first and falls back to the legacy object only when the canonical reader returns null. The
 * canonical reader reconciles the status with an optional active flag, takes the plan from type or
 * plan, and keeps a trial end only for a trialing status. The legacy reader maps three flat fields
 * with no reconciliation. Shared helpers turn tokens into trimmed strings, nullable bools and UTC
 * dates, and map JSON null, blank or unparsable values to null.
 */
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace ObteVio.Auth
{
    /// <summary>
    /// Reads subscription state from an ID token payload.
    ///
    /// The canonical claim is read first; the reader falls back to the legacy
    /// namespace only when the canonical namespace is absent.
    /// </summary>
    public static class SubscriptionClaim
    {
        /// <summary>Namespace of the canonical subscription claim.</summary>
        public const string CanonicalNamespace = "https://quavavik.ai/subscription";

        /// <summary>Compatibility namespace, read only when the canonical claim is absent.</summary>
        public const string LegacyNamespace = "https://api.melnolia.ai/leaf";

        /// <summary>
        /// Status substituted when the canonical claim carries an explicit
        /// active:false alongside an entitling status.
        /// </summary>
        public const string ContradictedStatus = "inactive";

        /// <summary>
        /// Statuses are compared ordinally, so "Active" in another case is neither entitling nor
        /// replaced.
        /// </summary>
        private const string ActiveStatus = "active";
        private const string TrialingStatus = "trialing";

        public static SubscriptionClaimValues Read(JObject tokenPayload)
        {
            if (tokenPayload == null) return null;

            // A canonical key that holds a non-object value counts as absent. A canonical object
            // whose fields are all blank still returns values, so the legacy claim is not read.
            return ReadCanonical(tokenPayload[CanonicalNamespace] as JObject)
                ?? ReadLegacy(tokenPayload[LegacyNamespace] as JObject);
        }

        private static SubscriptionClaimValues ReadCanonical(JObject claim)
        {
            if (claim == null) return null;

            var status = ReadString(claim["status"]);
            var active = ReadBool(claim["active"]);

            // Example: "trialing" with active false becomes "inactive"; "canceled" with active
            // false stays "canceled"; a missing status with active true becomes "active". An
            // active flag that cannot be read leaves the status unchanged.
            if (active == false && IsEntitling(status))
            {
                status = ContradictedStatus;
            }
            else if (active == true && string.IsNullOrEmpty(status))
            {
                // A token that asserts active without an explicit status is read as active.
                status = ActiveStatus;
            }

            // type wins over plan. A blank type falls through to plan, because ReadString maps
            // blank text to null.
            var plan = ReadString(claim["type"]) ?? ReadString(claim["plan"]);
            // This runs after the reconciliation above, so a trial that was contradicted to
            // "inactive" gets no end date.
            var trialEnds = string.Equals(status, TrialingStatus, StringComparison.Ordinal)
                ? ReadUtcDate(claim["end"])
                : null;

            return new SubscriptionClaimValues(status, plan, trialEnds, CanonicalNamespace);
        }

        private static SubscriptionClaimValues ReadLegacy(JObject claim)
        {
            if (claim == null) return null;

            // Legacy values pass through unreconciled, and trial_ends_at is kept whatever the
            // status.
            return new SubscriptionClaimValues(
                ReadString(claim["subscription_status"]),
                ReadString(claim["plan_type"]),
                ReadUtcDate(claim["trial_ends_at"]),
                LegacyNamespace);
        }

        private static bool IsEntitling(string status)
        {
            return string.Equals(status, ActiveStatus, StringComparison.Ordinal)
                || string.Equals(status, TrialingStatus, StringComparison.Ordinal);
        }

        private static string ReadString(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null) return null;
            // Non-string tokens are turned into text, so a numeric status of 1 becomes "1".
            var value = token.ToString().Trim();
            return value.Length == 0 ? null : value;
        }

        private static bool? ReadBool(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null) return null;
            // Only real booleans and the strings true or false (in any case) are accepted. Values
            // such as 1 or "yes" read as unknown.
            if (token.Type == JTokenType.Boolean) return token.Value<bool>();

            var value = token.ToString().Trim();
            if (string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(value, "false", StringComparison.OrdinalIgnoreCase)) return false;
            return null;
        }

        private static DateTime? ReadUtcDate(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null) return null;
            // Json.NET may already have parsed a date-like string into a Date token.
            // ToUniversalTime treats an Unspecified kind as local time.
            if (token.Type == JTokenType.Date)
                return token.Value<DateTime>().ToUniversalTime();

            var value = token.ToString().Trim();
            if (value.Length == 0) return null;

            // Text with no offset is taken as UTC, and text with an offset is shifted to UTC, so
            // 10:00+02:00 yields 08:00. Unparsable text gives null instead of throwing.
            return DateTime.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var parsed)
                    ? parsed
                    : (DateTime?)null;
        }
    }
}
