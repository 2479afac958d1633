using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;

namespace ObteVio.ScriptHost.Security
{
    /// <summary>
    /// ECDSA P-256 verification for runtimes whose System.Security.Cryptography has no ECDsa (Mono
    /// throws NotImplementedException); used only when the platform's own ECDsa is missing.
    /// </summary>
    internal static class P256Fallback
    {
        internal static bool Verify(byte[] x, byte[] y, byte[] data, byte[] p1363)
        {
            var curve = NistNamedCurves.GetByName("P-256");
            var domain = new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H);
            Org.BouncyCastle.Math.EC.ECPoint q;
            try { q = curve.Curve.ValidatePoint(new BigInteger(1, x), new BigInteger(1, y)); }
            catch (System.ArgumentException) { return false; }
            var signer = new ECDsaSigner();
            signer.Init(false, new ECPublicKeyParameters(q, domain));
            byte[] hash;
            using (var sha = SHA256.Create()) hash = sha.ComputeHash(data);
            return signer.VerifySignature(hash, new BigInteger(1, p1363, 0, 32), new BigInteger(1, p1363, 32, 32));
        }
    }
}
