/*
 * Signs and checks bridge envelopes with HMAC-SHA256 under a BridgeSession key. BridgeSigner
 * builds one canonical UTF-8 JSON text of every field except the signature, with keys sorted
 * ordinally at every depth and times in UTC round-trip form, and signs it. Serialize sends that
 * same text with the signature appended. BridgeVerifier rebuilds the text from a received
 * envelope, checks session, origin, verb, drawing and lifetime, compares signatures, and then
 * records the message id under a lock to tell replays from conflicts. Both sides need the same
 * session key and drawing values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio.WebBridge
{
    public static class BridgeSigner
    {
        public const string ProtocolVersion = "leaf.web-bridge.v1";

        public static void Sign(BridgeEnvelope envelope, byte[] sessionKey)
        {
            if (envelope == null) throw new ArgumentNullException(nameof(envelope));
            envelope.Signature = Hex(Hmac(sessionKey, CanonicalUnsigned(envelope)));
        }

        /// <summary>
        /// Strips the final brace of the canonical text and appends the signature last, so the wire
        /// bytes before it are exactly the signed bytes.
        /// </summary>
        public static string Serialize(BridgeEnvelope envelope)
        {
            if (envelope == null) throw new ArgumentNullException(nameof(envelope));
            var unsigned = Encoding.UTF8.GetString(CanonicalUnsigned(envelope));
            return unsigned.Substring(0, unsigned.Length - 1)
                + ",\"signature\":" + JsonConvert.ToString(envelope.Signature) + "}";
        }

        internal static byte[] Hmac(byte[] key, byte[] value)
        {
            using (var mac = new HMACSHA256(key)) return mac.ComputeHash(value);
        }

        /// <summary>
        /// A null Payload is signed as an empty object; the verifier rebuilds the text the same
        /// way, so both sides agree.
        /// </summary>
        internal static byte[] CanonicalUnsigned(BridgeEnvelope envelope)
        {
            var unsigned = new JObject
            {
                ["protocolVersion"] = envelope.ProtocolVersion,
                ["sessionId"] = envelope.SessionId,
                ["messageId"] = envelope.MessageId,
                ["issuedAt"] = envelope.IssuedAt.ToUniversalTime().ToString("o"),
                ["expiresAt"] = envelope.ExpiresAt.ToUniversalTime().ToString("o"),
                ["origin"] = envelope.Origin,
                ["verb"] = envelope.Verb,
                ["drawingFingerprint"] = envelope.DrawingFingerprint,
                ["drawingRevision"] = envelope.DrawingRevision,
                ["payload"] = envelope.Payload?.DeepClone() ?? new JObject(),
            };
            return Encoding.UTF8.GetBytes(Canonical(unsigned));
        }

        /// <summary>
        /// Objects get ordinally sorted keys, arrays keep their order, and primitives use
        /// Json.NET's compact form, so payloads with the same content in a different key order sign
        /// identically.
        /// </summary>
        private static string Canonical(JToken token)
        {
            if (token is JObject obj)
                return "{" + string.Join(",", obj.Properties()
                    .OrderBy(p => p.Name, StringComparer.Ordinal)
                    .Select(p => JsonConvert.ToString(p.Name) + ":" + Canonical(p.Value))) + "}";
            if (token is JArray arr)
                return "[" + string.Join(",", arr.Select(Canonical)) + "]";
            return token.ToString(Formatting.None);
        }

        /// <summary>
        /// Lowercase, two digits per byte: the 32 HMAC bytes give the 64 characters ParseHex
        /// requires.
        /// </summary>
        internal static string Hex(byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("x2")));
    }

    public sealed class BridgeVerifier
    {
        /// <summary>
        /// Upper bound on remembered, unexpired message ids; once it is reached, new ids are
        /// rejected until entries expire.
        /// </summary>
        public const int ReplayCapacity = 1024;

        private readonly BridgeSession _session;
        private readonly string _drawingFingerprint;
        private readonly string _drawingRevision;
        private readonly TimeSpan _maxLifetime;
        private readonly TimeSpan _futureSkew;
        /// <summary>
        /// Maps each message id to the hex signature and expiry of its first accepted envelope.
        /// </summary>
        private readonly Dictionary<string, Tuple<string, DateTimeOffset>> _seen =
            new Dictionary<string, Tuple<string, DateTimeOffset>>(StringComparer.Ordinal);
        private readonly object _seenLock = new object();

        public BridgeVerifier(BridgeSession session, string drawingFingerprint, string drawingRevision,
            TimeSpan? maxLifetime = null, TimeSpan? futureSkew = null)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _drawingFingerprint = drawingFingerprint ?? throw new ArgumentNullException(nameof(drawingFingerprint));
            _drawingRevision = drawingRevision ?? throw new ArgumentNullException(nameof(drawingRevision));
            _maxLifetime = maxLifetime ?? TimeSpan.FromMinutes(2);
            _futureSkew = futureSkew ?? TimeSpan.FromSeconds(15);
        }

        /// <summary>
        /// Field checks run first and the HMAC next, and only envelopes that pass both reach the
        /// replay table, so unsigned traffic cannot fill it.
        /// </summary>
        public BridgeVerification Verify(BridgeEnvelope envelope, DateTimeOffset now)
        {
            if (envelope == null) return Reject("missing_envelope");
            if (envelope.ProtocolVersion != BridgeSigner.ProtocolVersion) return Reject("protocol_mismatch");
            if (!ConstantEquals(envelope.SessionId, _session.SessionId)) return Reject("session_mismatch");
            if (!ConstantEquals(envelope.Origin, _session.AllowedOrigin)) return Reject("origin_mismatch");
            if (!BridgeVerbs.Allowed.Contains(envelope.Verb)) return Reject("verb_not_allowed");
            if (!ConstantEquals(envelope.DrawingFingerprint, _drawingFingerprint) ||
                !ConstantEquals(envelope.DrawingRevision, _drawingRevision))
                return Reject("stale_drawing");
            if (string.IsNullOrWhiteSpace(envelope.MessageId)) return Reject("missing_message_id");
            // With the defaults, an envelope issued 20 seconds ahead fails the 15-second skew, and
            // one expiring 3 minutes after issue fails the 2-minute cap.
            if (envelope.IssuedAt > now + _futureSkew || envelope.ExpiresAt <= now ||
                envelope.ExpiresAt <= envelope.IssuedAt || envelope.ExpiresAt - envelope.IssuedAt > _maxLifetime)
                return Reject("invalid_lifetime");

            byte[] suppliedSignature;
            try { suppliedSignature = ParseHex(envelope.Signature); }
            catch { return Reject("invalid_signature"); }

            var expectedSignature = BridgeSigner.Hmac(_session.SessionKey, BridgeSigner.CanonicalUnsigned(envelope));
            if (!FixedEquals(suppliedSignature, expectedSignature)) return Reject("invalid_signature");

            // Stored from the expected bytes, so a resend written in uppercase hex still matches
            // as a duplicate.
            var signature = BridgeSigner.Hex(expectedSignature);
            lock (_seenLock)
            {
                // Expired ids are dropped before the lookup and the capacity check, so capacity
                // frees up as time passes.
                foreach (var key in _seen.Where(e => e.Value.Item2 <= now).Select(e => e.Key).ToArray())
                    _seen.Remove(key);
                // The same id with the same signature is the identical message again and is
                // reported as Duplicate; the same id with other content is a conflict.
                if (_seen.TryGetValue(envelope.MessageId, out var prior))
                    return ConstantEquals(prior.Item1, signature)
                        ? new BridgeVerification(BridgeVerificationStatus.Duplicate, "idempotent_replay")
                        : Reject("message_id_conflict");
                if (_seen.Count >= ReplayCapacity) return Reject("replay_capacity_reached");
                _seen.Add(envelope.MessageId, Tuple.Create(signature, envelope.ExpiresAt));
            }

            return new BridgeVerification(BridgeVerificationStatus.Accepted, "accepted");
        }

        private static BridgeVerification Reject(string reason) =>
            new BridgeVerification(BridgeVerificationStatus.Rejected, reason);

        /// <summary>
        /// Accepts exactly 64 hex digits; anything else throws, and Verify maps that to
        /// invalid_signature.
        /// </summary>
        private static byte[] ParseHex(string value)
        {
            if (value == null || value.Length != 64) throw new FormatException();
            var result = new byte[32];
            for (var i = 0; i < result.Length; i++) result[i] = Convert.ToByte(value.Substring(i * 2, 2), 16);
            return result;
        }

        /// <summary>
        /// A null value compares as empty.
        /// </summary>
        private static bool ConstantEquals(string left, string right) =>
            FixedEquals(Encoding.UTF8.GetBytes(left ?? ""), Encoding.UTF8.GetBytes(right ?? ""));

        /// <summary>
        /// Loops over the longer length, wrapping the shorter array with modulo, and folds the
        /// length difference in. For example, "ab" against "abab" starts with 2 XOR 4 = 6 and
        /// fails. The empty case returns early because modulo by zero would throw.
        /// </summary>
        private static bool FixedEquals(byte[] left, byte[] right)
        {
            if (left.Length == 0 || right.Length == 0) return left.Length == right.Length;
            var difference = left.Length ^ right.Length;
            var length = Math.Max(left.Length, right.Length);
            for (var i = 0; i < length; i++) difference |= left[i % left.Length] ^ right[i % right.Length];
            return difference == 0;
        }
    }
}
