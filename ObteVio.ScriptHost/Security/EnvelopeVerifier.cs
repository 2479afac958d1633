using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio.ScriptHost.Security
{
    public sealed class VerificationResult
    {
        internal VerificationResult(ToolDecision decision, string reason, string keyId) { Decision = decision; Reason = reason; KeyId = keyId; }
        public ToolDecision Decision { get; }
        public string Reason { get; }
        /// <summary>The envelope's key id whenever the envelope named one, trusted or not.</summary>
        public string KeyId { get; }
    }

    /// <summary>
    /// Checks a package's signed envelope (envelope.json) against the pinned keyring: the signature
    /// (ECDSA P-256, strict DER, base64) over the envelope without its "signature" member in
    /// canonical form (<see cref="SigningBytes"/>), the package digest, the tool's identity, the key's
    /// tenant, and the signed revocation lists.
    /// Envelope: schema, key_id, name, version, package_digest, tiers[], signature; v2 adds tenant_id.
    /// Revocation list: schema leaf.tool-revocations.v1, key_id, issued_at, expires_at,
    /// revoked[] of {package_digest} | {key_id} | {name, version}, signature.
    /// </summary>
    public static class EnvelopeVerifier
    {
        public const string SchemaV1 = "leaf.tool-envelope.v1";
        public const string SchemaV2 = "leaf.tool-envelope.v2";
        public const string RevocationSchema = "leaf.tool-revocations.v1";

        /// <summary>A v1 envelope checked against the one download-channel revocation list (null: none cached).</summary>
        public static VerificationResult VerifyEnvelope(string envelope, string packageDigest, string name, string version,
            TrustedKeyring keyring, string revocations, DateTimeOffset now, EnvelopeSource source, string tenantId)
            => Verify(envelope, packageDigest, name, version, keyring,
                revocations == null ? Array.Empty<string>() : new[] { revocations }, now, source, tenantId, false);

        /// <summary>Any envelope schema, checked against every list given; an empty list text is an unreadable list.</summary>
        public static VerificationResult VerifyEnvelope(string envelope, string packageDigest, string name, string version,
            TrustedKeyring keyring, IReadOnlyList<string> revocationLists, DateTimeOffset now, EnvelopeSource source, string tenantId)
            => Verify(envelope, packageDigest, name, version, keyring, revocationLists ?? throw new ArgumentNullException(nameof(revocationLists)),
                now, source, tenantId, true);

        /// <summary>What is signed: the object without "signature", members sorted ordinally at every level, no whitespace, UTF-8.</summary>
        public static byte[] SigningBytes(JObject document)
        {
            var copy = (JObject)Sorted(document);
            copy.Remove("signature");
            return new UTF8Encoding(false).GetBytes(copy.ToString(Formatting.None));
        }

        private static JToken Sorted(JToken token)
        {
            if (token is JObject obj) return new JObject(obj.Properties().OrderBy(p => p.Name, StringComparer.Ordinal).Select(p => new JProperty(p.Name, Sorted(p.Value))));
            if (token is JArray array) return new JArray(array.Select(Sorted));
            return token.DeepClone();
        }

        private static VerificationResult Verify(string text, string packageDigest, string name, string version, TrustedKeyring keyring,
            IReadOnlyList<string> revocationLists, DateTimeOffset now, EnvelopeSource source, string tenantId, bool anySchema)
        {
            if (keyring == null) throw new ArgumentNullException(nameof(keyring));
            var envelope = TrustedKeyring.ParseObject(text);
            if (envelope == null) return Fail(ToolDecision.Malformed, "envelope is not a JSON object", null);
            string schema = Text(envelope, "schema"), keyId = Text(envelope, "key_id");
            if (schema != SchemaV1 && !(anySchema && schema == SchemaV2)) return Fail(ToolDecision.Malformed, "unsupported envelope schema", keyId);
            string signed = Text(envelope, "package_digest"), signedName = Text(envelope, "name"), signedVersion = Text(envelope, "version"),
                signature = Text(envelope, "signature"), signedTenant = Text(envelope, "tenant_id");
            var tiers = envelope["tiers"] as JArray;
            if (keyId == null || signed == null || signedName == null || signedVersion == null || signature == null
                || tiers == null || tiers.Any(t => t.Type != JTokenType.String) || (schema == SchemaV2) != (signedTenant != null))
                return Fail(ToolDecision.Malformed, "envelope fields missing or of the wrong type", keyId);
            if (!keyring.TryGet(keyId, out var key)) return Fail(ToolDecision.UnknownKey, "signing key " + keyId + " is not trusted", keyId);
            if (!SignatureHolds(key, envelope, signature)) return Fail(ToolDecision.SignatureInvalid, "envelope signature does not verify", keyId);
            if (!string.Equals(signed, packageDigest, StringComparison.Ordinal)) return Fail(ToolDecision.DigestMismatch, "package digest differs from the signed digest", keyId);
            if (signedName != name || signedVersion != version) return Fail(ToolDecision.IdentityMismatch, "manifest identity differs from the signed identity", keyId);
            // A tenant's key signs only that tenant's packages, and they arrive only by download for
            // the tenant signed in now; a first-party envelope bound to a tenant is held to it too.
            if (key.Scope == KeyScope.TenantAuthored && (signedTenant != key.TenantId || source != EnvelopeSource.Downloaded))
                return Fail(ToolDecision.WrongTenant, "tenant key used outside its tenant", keyId);
            if (signedTenant != null && signedTenant != tenantId) return Fail(ToolDecision.WrongTenant, "package belongs to another tenant", keyId);
            foreach (var list in revocationLists)
            {
                var verdict = CheckRevocations(list, keyring, now, signed, keyId, name, version);
                if (verdict != null) return Fail(verdict.Value.Item1, verdict.Value.Item2, keyId);
            }
            return new VerificationResult(ToolDecision.Accept, "verified", keyId);
        }

        private static (ToolDecision, string)? CheckRevocations(string text, TrustedKeyring keyring, DateTimeOffset now, string digest, string keyId, string name, string version)
        {
            var list = TrustedKeyring.ParseObject(text);
            var revoked = list?["revoked"] as JArray;
            if (list == null || Text(list, "schema") != RevocationSchema || revoked == null || !revoked.All(r => r is JObject)
                || !DateTimeOffset.TryParse(Text(list, "expires_at"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var expires)
                || !keyring.TryGet(Text(list, "key_id"), out var signer) || Text(list, "signature") == null
                || !SignatureHolds(signer, list, Text(list, "signature")))
                return (ToolDecision.RevocationInvalid, "revocation list is malformed or not signed by a trusted key");
            if (now > expires) return (ToolDecision.StaleRevocationList, "revocation list expired at " + expires.ToString("o", CultureInfo.InvariantCulture));
            foreach (JObject entry in revoked)
            {
                if (Text(entry, "package_digest") == digest || Text(entry, "key_id") == keyId
                    || (Text(entry, "name") == name && (Text(entry, "version") == null || Text(entry, "version") == version) && Text(entry, "name") != null))
                    return (ToolDecision.Revoked, "revoked" + (Text(entry, "reason") is string why ? ": " + why : ""));
            }
            return null;
        }

        private static bool SignatureHolds(TrustedKey key, JObject document, string signature)
        {
            byte[] der;
            try { der = Convert.FromBase64String(signature); }
            catch (FormatException) { return false; }
            return TrustedKeyring.Verify(key, SigningBytes(document), der);
        }

        private static string Text(JObject obj, string name) => obj[name]?.Type == JTokenType.String ? (string)obj[name] : null;

        private static VerificationResult Fail(ToolDecision decision, string reason, string keyId) => new VerificationResult(decision, reason, keyId);
    }
}
