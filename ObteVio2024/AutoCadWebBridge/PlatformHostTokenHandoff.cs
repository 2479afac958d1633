/*
 * Decides whether the host's platform sign-in token may be handed to the web page, and builds the
 * script that places it in the page's local storage. Evaluate checks the token's shape, then the
 * issuer, audience and expiry read from its payload, and returns one of the status strings. Decide
 * combines that result with the hash of the last handed-off token to choose handoff, login or
 * skip. The origin and path checks limit which pages may receive the token and recognize login and
 * logout navigations on the identity origin.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ObteVio.Auth;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio.AutoCadWebBridge
{
    public static class PlatformHostTokenHandoff
    {
        public const string Accepted = "accepted";
        public const string NoSession = "no_session";
        public const string Malformed = "malformed";
        public const string WrongIssuer = "wrong_issuer";
        public const string WrongAudience = "wrong_audience";
        public const string Expired = "expired";
        public const string PageTokenKey = "leaf.jwt";
        public const string ActionHandoff = "handoff";
        public const string ActionLogin = "login";
        public const string ActionSkip = "skip";

        /// <summary>
        /// A token must stay valid at least this long after now; for example, one that expires 90
        /// seconds from now is reported as Expired.
        /// </summary>
        private static readonly TimeSpan MinimumRemaining = TimeSpan.FromMinutes(2);
        private static readonly string ExpectedIssuer = "https://identity.solar-platform.example/";
        private static readonly string[] HandoffHosts = { "app.solar-platform.example", "platform.solar-platform.example", "platform-staging.solar-platform.example" };
        /// <summary>
        /// Tokens longer than this are treated as malformed without their characters being scanned.
        /// </summary>
        private const int MaxTokenLength = 16384;

        public static string Evaluate(string token, DateTimeOffset now)
        {
            if (string.IsNullOrEmpty(token)) return NoSession;
            if (!WellFormed(token)) return Malformed;
            var claims = JwtDecoder.TryReadPayload(token);
            // A claims object with no values counts as malformed.
            if (!claims.HasValues) return Malformed;
            if (!string.Equals(claims.Value<string>("iss"), ExpectedIssuer, StringComparison.Ordinal)) return WrongIssuer;
            var aud = claims["aud"];
            // The audience may be a single string or an array; either way, the API audience must
            // appear exactly and case-sensitively.
            var values = (aud as JArray)?.Any(item => item.Type == JTokenType.String && string.Equals((string)item, "https://api.solar-platform.example", StringComparison.Ordinal)) == true || (aud != null && aud.Type == JTokenType.String && string.Equals((string)aud, "https://api.solar-platform.example", StringComparison.Ordinal));
            if (!values) return WrongAudience;
            var expToken = claims["exp"];
            if (expToken == null || (expToken.Type != JTokenType.Integer && expToken.Type != JTokenType.Float)) return Malformed;
            double seconds;
            try { seconds = expToken.Value<double>(); } catch (Exception) { return Malformed; }
            // Non-positive values and values above this bound are rejected before conversion, and
            // the cast truncates any fraction.
            if (double.IsNaN(seconds) || seconds <= 0 || seconds > 253402300799) return Malformed;
            if (DateTimeOffset.FromUnixTimeSeconds((long)seconds) <= now + MinimumRemaining) return Expired;
            return Accepted;
        }

        public static string Decide(string token, string lastHandoffHash, bool explicitRequest, DateTimeOffset now)
        {
            // Comparing hashes stops an unchanged token from being sent again; a new or changed
            // accepted token hashes differently and triggers a handoff.
            if (Evaluate(token, now) == Accepted && Hash(token) != lastHandoffHash) return ActionHandoff;
            return explicitRequest ? ActionLogin : ActionSkip;
        }

        private static bool WellFormed(string token)
        {
            // A token must have exactly two dots, and every other character must be an ASCII
            // letter, digit, '-' or '_'. For example, 'a.b.c' passes, while 'a.b' fails and so
            // does 'a.b.c=' because of the padding.
            if (token.Length > MaxTokenLength) return false;
            var dots = 0;
            foreach (var c in token)
            {
                if (c == '.') dots++;
                else if (!(c >= 'A' && c <= 'Z') && !(c >= 'a' && c <= 'z') && !(c >= '0' && c <= '9') && c != '-' && c != '_') return false;
            }
            return dots == 2;
        }

        public static bool OriginAccepts(Uri origin)
        {
            // Stricter than PellaLinGate's origin check: HTTPS only, default port only and no
            // loopback hosts, so a local development origin never receives the token.
            return origin != null && origin.IsAbsoluteUri && origin.Scheme == Uri.UriSchemeHttps && origin.IsDefaultPort && string.IsNullOrEmpty(origin.UserInfo) && HandoffHosts.Contains(origin.Host, StringComparer.OrdinalIgnoreCase);
        }

        public static bool IsUniversalLoginStart(Uri target, Uri authOrigin)
        {
            // Trailing slashes are trimmed and case is ignored, so '/Authorize/' also matches.
            return PellaLinGate.SameOrigin(target, authOrigin) && string.Equals(target.AbsolutePath.TrimEnd('/'), "/authorize", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsLogout(Uri target, Uri authOrigin)
        {
            return PellaLinGate.SameOrigin(target, authOrigin) && (string.Equals(target.AbsolutePath.TrimEnd('/'), "/v2/logout", StringComparison.OrdinalIgnoreCase) || string.Equals(target.AbsolutePath.TrimEnd('/'), "/oidc/logout", StringComparison.OrdinalIgnoreCase));
        }

        public static string BuildStoreScript(Uri origin, string token, bool overwrite)
        {
            if (!OriginAccepts(origin)) throw new ArgumentException("origin is not a handoff host", nameof(origin));
            if (string.IsNullOrEmpty(token) || !WellFormed(token)) throw new ArgumentException("token is malformed", nameof(token));
            // Every argument is JSON-encoded into a string literal before joining. In the page,
            // the script returns 'origin' if the page is on another origin, 'present' if a token
            // is already stored and overwrite is off, 'stored' after writing, or 'storage' if
            // local storage throws.
            return "(function(o,k,t,w){if(window.location.origin!==o)return 'origin';try{if(!w&&window.localStorage.getItem(k))return 'present';window.localStorage.setItem(k,t);return 'stored';}catch(e){return 'storage';}})(" + JsonConvert.ToString(origin.GetLeftPart(UriPartial.Authority)) + "," + JsonConvert.ToString(PageTokenKey) + "," + JsonConvert.ToString(token) + "," + (overwrite ? "true" : "false") + ")";
        }

        public static string Hash(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            // Produces the Base64 text of the SHA-256 digest of the token's UTF-8 bytes.
            using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(token)));
        }
    }
}
