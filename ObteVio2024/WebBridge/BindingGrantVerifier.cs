/*
 * Checks a compact RS256 token that grants binding of a drawing to a platform drawing version. On
 * success it returns the token's claims with a SHA-256 digest of the whole token. TryVerify works
 * through fixed stages in order: size and shape, base64url decoding, an exact header, the trusted
 * key and signature, an exact payload, and finally the claims against the caller's document,
 * session and clock. Decode, Parse and Canonical together accept a single byte form per segment,
 * so each field sits at a fixed index. Each stage sets reason before it runs, so a false return,
 * including one caused by an exception, names the stage reached.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace ObteVio.WebBridge
{
    public static class BindingGrantVerifier
    {
        public const string Audience = "leaf-automation:autocad:drawing.bind:v1";
        /// <summary>
        /// Strict UTF-8 without a BOM: invalid byte sequences throw, and TryVerify's catch turns
        /// that into a false return.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        private static readonly string[] HeaderKeys = { "alg", "kid", "typ" };
        /// <summary>
        /// Parse and Canonical both follow this exact key order, and positions here are the indices
        /// TryVerify reads: 12 is pluginSessionId, and 0, 14 and 15 are the only integer claims.
        /// </summary>
        private static readonly string[] PayloadKeys = {
            "schemaVersion", "iss", "aud", "platformTenantId", "workspaceName",
            "projectId", "projectName", "drawingId", "drawingName", "drawingVersionId",
            "versionName", "actorBindingId", "pluginSessionId", "documentFingerprint",
            "iat", "exp", "nonce"
        };

        public static bool TryVerify(string grant, BindingGrantTrust trust,
            BindingGrantContext context, DateTimeOffset now, out VerifiedBindingGrant verified,
            out string reason)
        {
            verified = null;
            reason = "malformed_grant";
            try
            {
                if (grant == null) return false;
                reason = "grant_too_large";
                // Caps the input size before any decoding or signature work.
                if (grant.Length > 8192) return false;
                reason = "invalid_segments";
                var parts = grant.Split('.');
                if (parts.Length != 3) return false;
                reason = "invalid_base64url";
                if (!Decode(parts[0], out var headerBytes) || !Decode(parts[1], out var payloadBytes)
                    || !Decode(parts[2], out var signatureBytes)) return false;
                reason = "invalid_header";
                var header = Parse(headerBytes, HeaderKeys, false);
                // Re-serializing the parsed header and comparing bytes rejects any spacing,
                // escaping or key order other than the single exact form.
                if (header == null || !Canonical(HeaderKeys, header).SequenceEqual(headerBytes)) return false;
                reason = "invalid_algorithm";
                if ((string)header[0] != "RS256") return false;
                reason = "invalid_kid";
                var kid = (string)header[1];
                // The kid must be 1 to 64 URL-safe characters before it is used for the key
                // lookup.
                if (kid.Length < 1 || kid.Length > 64 || !kid.All(UrlChar)) return false;
                reason = "unknown_key";
                if (trust == null || !trust.TryGetKey(kid, out var parameters)) return false;
                reason = "invalid_type";
                if ((string)header[2] != "leaf-binding-grant+jws") return false;
                reason = "invalid_signature";
                // 384 bytes is the length of an RSA-3072 signature, and the key size check below
                // also requires a 3072-bit key.
                if (signatureBytes.Length != 384) return false;
                using (var rsa = RSA.Create())
                {
                    rsa.ImportParameters(parameters);
                    // The signature covers the first two segments exactly as sent; Decode already
                    // limited them to ASCII characters.
                    if (rsa.KeySize != 3072 || !rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]),
                        signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                        return false;
                }
                reason = "invalid_payload";
                // The payload is parsed only after the signature holds.
                var p = Parse(payloadBytes, PayloadKeys, true);
                if (p == null) return false;
                reason = "noncanonical_payload";
                if (!Canonical(PayloadKeys, p).SequenceEqual(payloadBytes)) return false;
                reason = "invalid_schema";
                if ((long)p[0] != 1L) return false;
                reason = "invalid_issuer";
                if ((string)p[1] != trust.Issuer) return false;
                reason = "invalid_audience";
                if ((string)p[2] != Audience) return false;
                reason = "invalid_uuid";
                foreach (var i in new[] { 3, 5, 7, 9, 11, 12 })
                {
                    // Round-tripping through ToString("D") admits only the lowercase hyphenated
                    // form, so an uppercase id fails; Guid.Empty also fails.
                    if (!Guid.TryParseExact((string)p[i], "D", out var g) || g == Guid.Empty
                        || g.ToString("D") != (string)p[i]) return false;
                }
                reason = "invalid_name";
                foreach (var i in new[] { 4, 6, 8, 10 })
                    if (!ValidName((string)p[i])) return false;
                reason = "invalid_fingerprint";
                var fingerprint = (string)p[13];
                // 71 characters is the 7-character "sha256:" prefix plus 64 lowercase hex digits.
                if (fingerprint.Length != 71 || !fingerprint.StartsWith("sha256:", StringComparison.Ordinal)
                    || !fingerprint.Substring(7).All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
                    return false;
                reason = "fingerprint_mismatch";
                if (context == null || fingerprint != context.DocumentFingerprint) return false;
                reason = "session_mismatch";
                if (Guid.Parse((string)p[12]) != context.PluginSessionId) return false;
                reason = "invalid_nonce";
                // 32 nonce bytes arrive as 43 base64url characters.
                if (!Decode((string)p[16], out var nonce) || nonce.Length != 32) return false;
                var issued = (long)p[14];
                var expires = (long)p[15];
                reason = "invalid_lifetime";
                // Decimal arithmetic stops exp minus iat from overflowing long. The lifetime must
                // be 1 to 300 seconds, so iat 1000 with exp 1300 passes, while exp 1301 fails.
                if ((decimal)expires - issued <= 0 || (decimal)expires - issued > 300) return false;
                reason = "issued_in_future";
                // Up to 30 seconds of clock skew is allowed for iat, but none for exp: at now
                // equal to exp the grant is already expired.
                if (issued > now.ToUnixTimeSeconds() + 30) return false;
                reason = "expired";
                if (now.ToUnixTimeSeconds() >= expires) return false;
                string grantDigest;
                // Lowercase hex of SHA-256 over the grant's ASCII bytes, 64 characters.
                using (var sha = SHA256.Create())
                    grantDigest = BitConverter.ToString(sha.ComputeHash(Encoding.ASCII.GetBytes(grant)))
                        .Replace("-", "").ToLowerInvariant();
                verified = new VerifiedBindingGrant(p, grantDigest);
                reason = null;
                return true;
            }
            catch (Exception) { verified = null; return false; }
        }

        /// <summary>
        /// The base64url alphabet without padding; it is also the allowed set for kid.
        /// </summary>
        private static bool UrlChar(char c) => c >=
            'A' && c <= 'Z' || c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '-' || c == '_';

        /// <summary>
        /// Accepts unpadded base64url only: it restores '+', '/' and the padding (43 characters get
        /// one '='), and a length of 1 mod 4 can never be valid. The round-trip comparison rejects
        /// text whose unused trailing bits are non-zero, so each byte string has one accepted
        /// spelling.
        /// </summary>
        private static bool Decode(string text, out byte[] bytes)
        {
            bytes = null;
            if (text.Length == 0 || !text.All(UrlChar) || text.Length % 4 == 1) return false;
            bytes = Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/')
                + new string('=', (4 - text.Length % 4) % 4));
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_') == text;
        }

        /// <summary>
        /// Reads one flat object whose keys appear exactly in the order of keys and returns the
        /// values by position. In the payload, indices 0, 14 and 15 must be integers that fit in
        /// long, and every other value must be a string. Missing, extra, duplicate or reordered
        /// keys, and any trailing token, give null.
        /// </summary>
        private static object[] Parse(byte[] bytes, string[] keys, bool payload)
        {
            using (var reader = new JsonTextReader(new StringReader(Utf8.GetString(bytes))))
            {
                // Keeps date-like strings as strings, so the String token check still sees them.
                reader.DateParseHandling = DateParseHandling.None;
                // Deeper nesting makes the reader throw, which TryVerify's catch turns into false.
                reader.MaxDepth = 2;
                if (!reader.Read() || reader.TokenType != JsonToken.StartObject) return null;
                var values = new object[keys.Length];
                for (var i = 0; i < keys.Length; i++)
                {
                    if (!reader.Read() || reader.TokenType != JsonToken.PropertyName
                        || (string)reader.Value != keys[i]) return null;
                    var numeric = payload && (i == 0 || i == 14 || i == 15);
                    if (!reader.Read() || reader.TokenType !=
                        (numeric ? JsonToken.Integer : JsonToken.String)) return null;
                    // Integers outside the long range still arrive as Integer tokens but not as
                    // long, so they are refused here.
                    if (numeric && !(reader.Value is long)) return null;
                    values[i] = reader.Value;
                }
                // The last Read must return false: nothing may follow the closing brace.
                if (!reader.Read() || reader.TokenType != JsonToken.EndObject || reader.Read()) return null;
                return values;
            }
        }

        private static byte[] Canonical(string[] keys, object[] values)
        {
            var builder = new StringBuilder("{");
            for (var i = 0; i < keys.Length; i++)
            {
                if (i != 0) builder.Append(',');
                builder.Append('"').Append(keys[i]).Append("\":");
                if (values[i] is long number) builder.Append(number.ToString(CultureInfo.InvariantCulture));
                else builder.Append('"').Append(((string)values[i]).Replace("\\", "\\\\").Replace("\"", "\\\"")).Append('"');
            }
            return Utf8.GetBytes(builder.Append('}').ToString());
        }

        /// <summary>
        /// Counts code points, with a surrogate pair counted as one, and accepts 1 to 200 of them.
        /// Control characters, the listed directional and format marks, and unpaired surrogates are
        /// refused. A name of 200 emoji is 400 UTF-16 units and still passes.
        /// </summary>
        private static bool ValidName(string name)
        {
            int measured = 0;
            for (var i = 0; i < name.Length; i++)
            {
                var c = name[i];
                if (char.IsControl(c) || c == '\u061c' || c == '\u200e' || c == '\u200f'
                    || c >= '\u202a' && c <= '\u202e' || c >= '\u2066' && c <= '\u206f')
                    return false;
                if (char.IsHighSurrogate(c) && (++i >= name.Length || !char.IsLowSurrogate(name[i])))
                    return false;
                if (char.IsLowSurrogate(c)) return false;
                if (++measured > 200) return false;
            }
            return measured > 0;
        }
    }
}
