/*
 * Builds and checks the payload for an evidence-root signature request. Create fills the four
 * properties and runs IsValid on the result, throwing when it fails. This catches a malformed
 * rootSha256 at build time.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ObteVio.WebBridge
{
    /// <summary>
    /// Payload builder/validator for an evidence-root signature request: exactly four
    /// properties, two non-empty GUIDs, a lowercase SHA-256 hex root and the contract name.
    /// </summary>
    public static class EvidenceRootPayload
    {
        public const string SignatureContract = "leaf.review-signature.v1";

        public static JObject Create(Guid bundleId, string rootSha256, Guid signatureId)
        {
            var payload = new JObject
            {
                ["bundleId"] = bundleId.ToString(),
                ["rootSha256"] = rootSha256,
                ["signatureId"] = signatureId.ToString(),
                ["signatureContract"] = SignatureContract,
            };
            if (!IsValid(payload))
                throw new ArgumentException("invalid evidence-root delivery payload");
            return payload;
        }

        public static bool IsValid(JObject payload)
        {
            // Exactly four properties, together with the named lookups below, means no extra key
            // can pass.
            if (payload == null || payload.Properties().Count() != 4) return false;
            // TryParseExact with "D" requires the hyphenated form, and a missing property casts to
            // null and fails here.
            if (!Guid.TryParseExact((string)payload["bundleId"], "D", out var bundleId) || bundleId == Guid.Empty)
                return false;
            if (!Guid.TryParseExact((string)payload["signatureId"], "D", out var signatureId) || signatureId == Guid.Empty)
                return false;
            if (!string.Equals((string)payload["signatureContract"], SignatureContract, StringComparison.Ordinal))
                return false;
            // Must be 64 lowercase hex digits; uppercase hex is refused.
            var root = (string)payload["rootSha256"];
            return root != null && root.Length == 64
                && root.All(character => (character >= '0' && character <= '9') || (character >= 'a' && character <= 'f'));
        }
    }
}
