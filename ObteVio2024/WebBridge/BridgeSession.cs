/*
 * Derives a per-session key from a long-lived host secret using HMAC-SHA256 over a labelled tuple
 * of session id, nonce and normalized origin. Create validates every input first. As a result, a
 * BridgeSession exists only with a 32-byte key and an origin that BridgeVerifier can compare
 * exactly.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ObteVio.WebBridge
{
    public sealed class BridgeSession
    {
        public string SessionId { get; }
        public string Nonce { get; }
        public string AllowedOrigin { get; }
        public byte[] SessionKey { get; }

        private BridgeSession(string sessionId, string nonce, string allowedOrigin, byte[] sessionKey)
        {
            SessionId = sessionId;
            Nonce = nonce;
            AllowedOrigin = allowedOrigin;
            SessionKey = sessionKey;
        }

        public static BridgeSession Create(byte[] hostSecret, string sessionId, string nonce, string allowedOrigin)
        {
            if (hostSecret == null || hostSecret.Length < 32)
                throw new ArgumentException("host secret must contain at least 256 bits", nameof(hostSecret));
            Require(sessionId, nameof(sessionId));
            Require(nonce, nameof(nonce));
            Require(allowedOrigin, nameof(allowedOrigin));

            // HTTPS origins pass for any host, but plain HTTP passes only on a loopback host, and
            // an origin with user info always fails.
            if (!Uri.TryCreate(allowedOrigin, UriKind.Absolute, out var origin) ||
                (origin.Scheme != Uri.UriSchemeHttps && (origin.Scheme != Uri.UriSchemeHttp || !origin.IsLoopback)) ||
                !string.IsNullOrEmpty(origin.UserInfo))
                throw new ArgumentException("allowed origin must be HTTPS or loopback HTTP without user info", nameof(allowedOrigin));

            // Only scheme, host and port remain, so a path or query in the input never reaches the
            // key or the origin check.
            var normalizedOrigin = origin.GetLeftPart(UriPartial.Authority);
            using (var hmac = new HMACSHA256(hostSecret))
            {
                // NUL separators after a fixed label keep different splits of the fields from
                // producing the same bytes, as long as no field contains NUL.
                var context = Encoding.UTF8.GetBytes(
                    "leaf-web-bridge-session-v1\0" + sessionId + "\0" + nonce + "\0" + normalizedOrigin);
                return new BridgeSession(sessionId, nonce, normalizedOrigin, hmac.ComputeHash(context));
            }
        }

        private static void Require(string value, string name)
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("value is required", name);
        }
    }
}
