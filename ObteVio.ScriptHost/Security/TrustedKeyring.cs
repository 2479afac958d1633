using Newtonsoft.Json.Linq;
using Security = System.Security.Cryptography;

namespace ObteVio.ScriptHost.Security {
    public enum KeyScope { FirstParty, TenantAuthored }
    /// <summary>
    /// Bundled copies are preferred over downloaded ones with the same name and version.
    /// </summary>
    public enum EnvelopeSource { Bundled, Downloaded }
}

namespace ObteVio.ScriptHost.Security {
    /// <summary>
    /// The pinned signing keys: P-256 public keys by key id, each first-party or bound to one tenant.
    /// Only what is added here can verify an envelope or a revocation list.
    /// </summary>
    public sealed class TrustedKeyring {
        private readonly System.Collections.Generic.Dictionary<string, TrustedKey> keys =
            new System.Collections.Generic.Dictionary<string, TrustedKey>(System.StringComparer.Ordinal);

        /// <summary>Adds a key given as the hex of its uncompressed point (04 || X || Y, 65 bytes).
        /// A tenant-authored key names its tenant; a first-party key names none.</summary>
        public TrustedKeyring Add(string keyId, string publicKeyHex, KeyScope scope, string tenantId = null) {
            if (string.IsNullOrEmpty(keyId)) throw new System.ArgumentException("Key id is required.", nameof(keyId));
            if ((scope == KeyScope.TenantAuthored) != (tenantId != null) || (tenantId != null && !Catalog.CatalogPaths.ValidTenantId(tenantId)))
                throw new System.ArgumentException("A tenant-authored key needs a valid tenant id; a first-party key has none.", nameof(tenantId));
            var point = DecodeHex(publicKeyHex);
            if (point.Length != 65 || point[0] != 4) throw new System.FormatException("P-256 public keys are 65-byte uncompressed points.");
            var x = new byte[32]; var y = new byte[32];
            System.Buffer.BlockCopy(point, 1, x, 0, 32); System.Buffer.BlockCopy(point, 33, y, 0, 32);
            keys.Add(keyId, new TrustedKey(keyId, scope, tenantId, x, y));
            return this;
        }

        internal bool TryGet(string keyId, out TrustedKey key) => keys.TryGetValue(keyId ?? "", out key);

        public static byte[] DecodeHex(string hex) {
            if (hex == null || hex.Length % 2 != 0) throw new System.FormatException("Hex text must have an even length.");
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++) bytes[i] = (byte)(Nibble(hex[2 * i]) << 4 | Nibble(hex[2 * i + 1]));
            return bytes;
        }

        private static int Nibble(char c) {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            throw new System.FormatException("Invalid hex digit.");
        }

        /// <summary>Strict parse of one JSON object (no duplicate keys, dates kept as text); null for anything else.</summary>
        public static JObject ParseObject(string json) {
            try { return string.IsNullOrWhiteSpace(json) ? null : Catalog.ToolArgsParser.Parse(json); }
            catch (System.FormatException) { return null; }
        }

        /// <summary>ECDSA P-256 with SHA-256 over data; the signature is strict DER.</summary>
        internal static bool Verify(TrustedKey key, byte[] data, byte[] derSignature) {
            if (!EcdsaDer.IsStrictDer(derSignature)) return false;
            var p1363 = EcdsaDer.DerToP1363(derSignature);
            try {
                using (var ecdsa = System.Security.Cryptography.ECDsa.Create(new System.Security.Cryptography.ECParameters {
                    Curve = System.Security.Cryptography.ECCurve.NamedCurves.nistP256, Q = new System.Security.Cryptography.ECPoint { X = key.X, Y = key.Y } }))
                    return ecdsa.VerifyData(data, p1363, System.Security.Cryptography.HashAlgorithmName.SHA256);
            } catch (System.Exception e) when (e is System.NotImplementedException || e is System.PlatformNotSupportedException) {
                // The runtime has no ECDSA (Mono): the same check in managed code.
                return P256Fallback.Verify(key.X, key.Y, data, p1363);
            } catch (System.Security.Cryptography.CryptographicException) {
                return false;
            }
        }
    }

    internal sealed class TrustedKey {
        internal TrustedKey(string keyId, KeyScope scope, string tenantId, byte[] x, byte[] y) { KeyId = keyId; Scope = scope; TenantId = tenantId; X = x; Y = y; }
        internal string KeyId { get; }
        internal KeyScope Scope { get; }
        internal string TenantId { get; }
        internal byte[] X { get; }
        internal byte[] Y { get; }
    }
}
