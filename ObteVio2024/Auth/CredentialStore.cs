/*
 * Stores the access token, the refresh token and an entitlement snapshot as three files in a
 * per-user local application data folder, each encrypted with Windows DPAPI under the current
 * user's scope. Every file holds "DPAPI1:" followed by Base64 ciphertext, and each kind uses its
 * own entropy bytes, which must be supplied again to decrypt it. Writers, loaders and clear
 * methods swallow all errors: a failed write leaves nothing behind, and a loader returns null for
 * a missing, malformed or undecryptable file. JSON payloads are read back through
 * ParseWithoutDateCoercion, so date strings keep their stored round-trip form.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio.Auth
{
    public static class CredentialStore
    {
        internal static string OverrideDirectory;

        public static string CredentialDirectory
        {
            get
            {
                if (!string.IsNullOrEmpty(OverrideDirectory))
                {
                    // Test override path; production code never sets this.
                    return OverrideDirectory;
                }
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ObteVio");
            }
        }
        /// <summary>
        /// The folder is created on every path lookup, so even the Clear and Load methods create it
        /// when it is missing.
        /// </summary>
        private static string EnsureDirAndCombine(string fileName)
        {
            var dir = CredentialDirectory;
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            return Path.Combine(dir, fileName);
        }

        // ----- Access token persistence (DPAPI-encrypted, survives AutoCAD process restart) -----

        // Separate entropy from ".rt" / ".ent" so each DPAPI-wrapped artifact is cryptographically
        // distinct even if an attacker captures all three.
        private static readonly byte[] s_atDpapiEntropy = Encoding.UTF8.GetBytes("ObteVio.Auth0.AccessToken.v1");

        /// <summary>
        /// The three files share one folder and differ only by name: .at, .rt and .ent.
        /// </summary>
        public static string GetAccessTokenPath()
        {
            return EnsureDirAndCombine(".at");
        }

        public static void PersistAccessToken(string accessToken, DateTime expiryUtc)
        {
            try
            {
                var path = GetAccessTokenPath();
                // Short keys keep the payload small; "o" writes an ISO 8601 round-trip string,
                // ending in "Z" for a UTC expiry.
                var payload = new JObject
                {
                    ["t"] = accessToken,
                    ["e"] = expiryUtc.ToString("o")
                };
                var plaintext = Encoding.UTF8.GetBytes(payload.ToString(Formatting.None));
                var protectedData = ProtectedData.Protect(plaintext, s_atDpapiEntropy, DataProtectionScope.CurrentUser);
                // WriteAllText replaces any earlier file, so only the latest token is kept.
                File.WriteAllText(path, "DPAPI1:" + Convert.ToBase64String(protectedData));
            }
            catch
            {
                // Persistence is best-effort; the in-memory session still works.
            }
        }

        public static PersistedAccessToken LoadPersistedAccessToken()
        {
            try
            {
                var path = GetAccessTokenPath();
                if (!File.Exists(path))
                    return null;

                var stored = File.ReadAllText(path);
                // Unlike the refresh-token loader, a file without the prefix is rejected here
                // instead of being read as an older format.
                if (string.IsNullOrEmpty(stored) || !stored.StartsWith("DPAPI1:", StringComparison.Ordinal))
                    return null;

                var protectedData = Convert.FromBase64String(stored.Substring("DPAPI1:".Length));
                var plaintext = ProtectedData.Unprotect(protectedData, s_atDpapiEntropy, DataProtectionScope.CurrentUser);
                var json = Encoding.UTF8.GetString(plaintext);
                var parsed = ParseWithoutDateCoercion(json);
                var tokenValue = parsed["t"]?.ToString();
                var expiryValue = parsed["e"]?.ToString();
                if (string.IsNullOrEmpty(tokenValue) || string.IsNullOrEmpty(expiryValue))
                    return null;

                // RoundtripKind keeps the UTC kind given by a trailing "Z", so the conversion
                // below only changes values stored with an offset or as local time.
                if (!DateTime.TryParse(expiryValue, null, System.Globalization.DateTimeStyles.RoundtripKind, out var expiryUtc))
                    return null;

                // The caller decides whether the token is stale by comparing ExpiryUtc with the
                // current time.
                return new PersistedAccessToken(tokenValue, expiryUtc.ToUniversalTime());
            }
            catch
            {
                return null;
            }
        }

        public static void ClearAccessToken()
        {
            try
            {
                var path = GetAccessTokenPath();
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch { }
        }

        // ----- Refresh token persistence (DPAPI-encrypted, survives AutoCAD process restart) -----

        // Fixed entropy string fed to DPAPI in addition to the CurrentUser scope.
        private static readonly byte[] s_dpapiEntropy = Encoding.UTF8.GetBytes("ObteVio.Auth0.RefreshToken.v1");

        public static string GetRefreshTokenPath()
        {
            return EnsureDirAndCombine(".rt");
        }

        public static void PersistRefreshToken(string refreshToken)
        {
            try
            {
                var path = GetRefreshTokenPath();
                // The refresh token is encrypted as its raw UTF-8 text, with no JSON wrapper and
                // no expiry.
                var plaintext = Encoding.UTF8.GetBytes(refreshToken);
                var protectedData = ProtectedData.Protect(plaintext, s_dpapiEntropy, DataProtectionScope.CurrentUser);
                File.WriteAllText(path, "DPAPI1:" + Convert.ToBase64String(protectedData));
            }
            catch
            {
                // Persistence is best-effort; the in-memory session still works.
            }
        }

        public static string LoadPersistedRefreshToken()
        {
            try
            {
                var path = GetRefreshTokenPath();
                if (!File.Exists(path))
                    return null;

                var stored = File.ReadAllText(path);
                if (string.IsNullOrEmpty(stored))
                    return null;

                // v1 = DPAPI-encrypted; decrypt. Otherwise the file holds the older
                // plain Base64 form, which is rewritten as DPAPI1.
                if (stored.StartsWith("DPAPI1:", StringComparison.Ordinal))
                {
                    // Decryption fails with this entropy if the file was written by another
                    // Windows user or with the other entropy values, and the catch block then
                    // returns null.
                    var protectedData = Convert.FromBase64String(stored.Substring("DPAPI1:".Length));
                    var plaintext = ProtectedData.Unprotect(protectedData, s_dpapiEntropy, DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(plaintext);
                }

                // Predecessor (no DPAPI) — upgrade on read.
                var legacy = Encoding.UTF8.GetString(Convert.FromBase64String(stored));
                // Rewrites the file in the DPAPI1 form; if the stored text is not valid Base64,
                // the decode above throws first and the loader returns null.
                try { PersistRefreshToken(legacy); } catch { }
                return legacy;
            }
            catch
            {
                return null;
            }
        }

        public static void ClearRefreshToken()
        {
            try
            {
                var path = GetRefreshTokenPath();
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch { }
        }

        // ===== Auth0 Entitlement cache =====

        // DPAPI entropy string. Distinct from s_dpapiEntropy so refresh-token and
        // entitlement ciphertexts cannot be confused or swapped on disk.
        private static readonly byte[] s_entDpapiEntropy = Encoding.UTF8.GetBytes("ObteVio.Auth0.Entitlement.v1");

        /// <summary>Returns the on-disk path for the entitlement cache, creating the directory if needed.</summary>
        public static string GetEntitlementPath()
        {
            return EnsureDirAndCombine(".ent");
        }

        /// <summary>Persist an entitlement snapshot. Best-effort; failures are silent.</summary>
        public static void PersistEntitlement(EntitlementSnapshot snapshot)
        {
            // A null snapshot leaves any existing file untouched.
            if (snapshot == null) return;
            try
            {
                var path = GetEntitlementPath();
                // A missing trial end is written as a JSON null under "t", which the loader reads
                // back as an empty string and so as no trial.
                var json = new JObject
                {
                    ["u"] = snapshot.Subject,
                    ["s"] = snapshot.Status,
                    ["t"] = snapshot.TrialEndsAtUtc?.ToString("o"),
                    ["v"] = snapshot.VerifiedAtUtc.ToString("o")
                }.ToString(Formatting.None);
                var plaintext = Encoding.UTF8.GetBytes(json);
                var protectedData = ProtectedData.Protect(plaintext, s_entDpapiEntropy, DataProtectionScope.CurrentUser);
                File.WriteAllText(path, "DPAPI1:" + Convert.ToBase64String(protectedData));
            }
            catch
            {
                // best-effort
            }
        }

        /// <summary>Returns the last-persisted snapshot, or null if missing/unreadable.</summary>
        public static EntitlementSnapshot LoadPersistedEntitlement()
        {
            try
            {
                var path = GetEntitlementPath();
                if (!File.Exists(path)) return null;
                var stored = File.ReadAllText(path);
                if (string.IsNullOrEmpty(stored) || !stored.StartsWith("DPAPI1:", StringComparison.Ordinal))
                    return null;
                var protectedData = Convert.FromBase64String(stored.Substring("DPAPI1:".Length));
                var plaintext = ProtectedData.Unprotect(protectedData, s_entDpapiEntropy, DataProtectionScope.CurrentUser);
                var json = ParseWithoutDateCoercion(Encoding.UTF8.GetString(plaintext));
                var sub = json["u"]?.ToString();
                var status = json["s"]?.ToString();
                var verified = json["v"]?.ToString();
                // Subject, status and verification time are required; if any one is missing, the
                // whole snapshot is discarded.
                if (string.IsNullOrEmpty(sub) || string.IsNullOrEmpty(status) || string.IsNullOrEmpty(verified))
                    return null;
                if (!DateTime.TryParse(verified, null, System.Globalization.DateTimeStyles.RoundtripKind, out var verifiedAt))
                    return null;
                DateTime? trialEnd = null;
                var trialStr = json["t"]?.ToString();
                // The trial end is optional: an empty or unparseable value leaves trialEnd null
                // without rejecting the snapshot.
                if (!string.IsNullOrEmpty(trialStr) &&
                    DateTime.TryParse(trialStr, null, System.Globalization.DateTimeStyles.RoundtripKind, out var trialParsed))
                    trialEnd = trialParsed.ToUniversalTime();
                return new EntitlementSnapshot(sub, status, trialEnd, verifiedAt.ToUniversalTime());
            }
            catch
            {
                return null;
            }
        }

        public static void ClearEntitlement()
        {
            try
            {
                var path = GetEntitlementPath();
                if (File.Exists(path)) File.Delete(path);
            }
            catch { }
        }

        // Parse with DateParseHandling disabled so date values stay as the stored
        // strings and are read back with RoundtripKind by the callers.
        private static JObject ParseWithoutDateCoercion(string json)
        {
            using (JsonTextReader reader = new JsonTextReader(new StringReader(json)))
            {
                // With DateParseHandling.None, Json.NET keeps ISO date text as plain strings, so
                // ToString returns the exact stored text for TryParse to read.
                reader.DateParseHandling = DateParseHandling.None;
                return JObject.Load(reader);
            }
        }
    }

    /// <summary>
    /// Access token and its expiry as loaded from the credential store.
    /// The expiry is kept for local staleness checks.
    /// </summary>
    public sealed class PersistedAccessToken
    {
        public PersistedAccessToken(string token, DateTime expiryUtc)
        {
            Token = token;
            ExpiryUtc = expiryUtc;
        }

        public string Token { get; }
        public DateTime ExpiryUtc { get; }
    }
}
