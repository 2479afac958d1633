// Stand-in for the tool registry server (the platform's tool API cannot be had here): a small HTTP
// server on 127.0.0.1 that serves the packages of a folder in the shape RegistryClient reads, and
// signs each envelope and the revocation list with its own P-256 test key. Only a keyring that a
// test builds from PublicKeyHex trusts that key; it is made fresh at every start.
// Folder: <name>/<version>/package.zip (optional tiers.json: a JSON array, default ["self_hosted"]),
// revoked.json (a JSON array of revocation entries), and tenants/<id>/ laid out the same way.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObteVio.ScriptHost.Package;
using ObteVio.ScriptHost.Security;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace ToolRegistry
{
    /// <summary>
    /// Each instance makes a fresh P-256 key pair and finds a free loopback port by briefly binding
    /// a TcpListener to port 0 and releasing it before HttpListener claims that port. Serve then
    /// handles one request at a time until the listener stops, passing each to Answer and turning
    /// any exception into a 500 that carries its message. Answer reads from the folder root, or
    /// from tenants/&lt;id&gt; when a valid tenant query is given, and returns the catalog, the
    /// signed revocation list, or a package's zip or signed envelope. A non-GET request or an
    /// invalid tenant gets 400, and any other path gets 404. Dispose stops the listener and waits
    /// up to five seconds for the loop.
    /// </summary>
    public sealed class RegistryServer : IDisposable
    {
        private readonly string folder;
        private readonly HttpListener listener = new HttpListener();
        private readonly ECPrivateKeyParameters key;
        private readonly Task loop;

        private RegistryServer(string folder, string keyId)
        {
            this.folder = Path.GetFullPath(folder);
            KeyId = keyId;
            var curve = NistNamedCurves.GetByName("P-256");
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H), new SecureRandom()));
            var pair = generator.GenerateKeyPair();
            key = (ECPrivateKeyParameters)pair.Private;
            var q = ((ECPublicKeyParameters)pair.Public).Q.Normalize();
            PublicKeyHex = "04" + Hex(q.AffineXCoord.ToBigInteger().ToByteArrayUnsigned()) + Hex(q.AffineYCoord.ToBigInteger().ToByteArrayUnsigned());
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUri = new Uri("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");
            listener.Prefixes.Add(BaseUri.ToString());
            listener.Start();
            loop = Task.Run(Serve);
        }

        public Uri BaseUri { get; }
        public string KeyId { get; }
        /// <summary>The test key's public point, 04 || X || Y in hex, for a test's own keyring.</summary>
        public string PublicKeyHex { get; }

        public static RegistryServer Start(string folder, string keyId = "registry-test") => new RegistryServer(folder, keyId);

        public void Dispose()
        {
            try { listener.Stop(); listener.Close(); } catch (ObjectDisposedException) { }
            try { loop.Wait(5000); } catch (AggregateException) { }
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException) { return; }
                try { Answer(context); }
                catch (Exception e) { Send(context, 500, Encoding.UTF8.GetBytes(e.Message)); }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var tenant = context.Request.QueryString["tenant"];
            if (context.Request.HttpMethod != "GET" || (tenant != null && !ObteVio.ScriptHost.Catalog.CatalogPaths.ValidTenantId(tenant))) { Send(context, 400, null); return; }
            string root = tenant == null ? folder : Path.Combine(folder, "tenants", tenant);
            var parts = context.Request.Url.AbsolutePath.Trim('/').Split('/');
            byte[] body = null;
            if (parts.Length == 3 && parts[0] == "api" && parts[1] == "tools" && parts[2] == "catalog")
                body = Json(new JObject { ["tools"] = new JArray(Packages(root).Select(p => new JObject { ["name"] = p.Item1, ["version"] = p.Item2, ["package_digest"] = Digest(p.Item3) })) });
            else if (parts.Length == 3 && parts[2] == "revocations" && parts[0] == "api" && parts[1] == "tools")
                body = Json(Sign(new JObject
                {
                    ["schema"] = EnvelopeVerifier.RevocationSchema, ["key_id"] = KeyId,
                    ["issued_at"] = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                    ["expires_at"] = DateTimeOffset.UtcNow.AddDays(1).ToString("o", CultureInfo.InvariantCulture),
                    ["revoked"] = File.Exists(Path.Combine(root, "revoked.json")) ? JArray.Parse(File.ReadAllText(Path.Combine(root, "revoked.json"))) : new JArray()
                }));
            else if (parts.Length == 6 && parts[0] == "api" && parts[1] == "tools" && parts[2] == "packages")
            {
                var match = Packages(root).FirstOrDefault(p => p.Item1 == parts[3] && p.Item2 == parts[4]);
                if (match != null && parts[5] == "package.zip") body = File.ReadAllBytes(match.Item3);
                else if (match != null && parts[5] == "envelope.json")
                {
                    var tiers = Path.Combine(Path.GetDirectoryName(match.Item3), "tiers.json");
                    var envelope = new JObject
                    {
                        ["schema"] = tenant == null ? EnvelopeVerifier.SchemaV1 : EnvelopeVerifier.SchemaV2, ["key_id"] = KeyId,
                        ["name"] = match.Item1, ["version"] = match.Item2, ["package_digest"] = Digest(match.Item3),
                        ["tiers"] = File.Exists(tiers) ? JArray.Parse(File.ReadAllText(tiers)) : new JArray("self_hosted")
                    };
                    if (tenant != null) envelope["tenant_id"] = tenant;
                    body = Json(Sign(envelope));
                }
            }
            Send(context, body == null ? 404 : 200, body);
        }

        private static Tuple<string, string, string>[] Packages(string root) =>
            !Directory.Exists(root) ? new Tuple<string, string, string>[0] :
            Directory.GetDirectories(root).Where(d => Path.GetFileName(d) != "tenants").SelectMany(name => Directory.GetDirectories(name)
                .Where(version => File.Exists(Path.Combine(version, "package.zip")))
                .Select(version => Tuple.Create(Path.GetFileName(name), Path.GetFileName(version), Path.Combine(version, "package.zip")))).ToArray();

        private static string Digest(string zip)
        {
            using (var stream = File.OpenRead(zip)) return PackageIdentity.Digest(PackageReader.ReadZip(stream));
        }

        /// <summary>ECDSA P-256 / SHA-256 over the envelope's signing bytes, as strict DER in base64.</summary>
        private JObject Sign(JObject document)
        {
            byte[] hash;
            using (var sha = SHA256.Create()) hash = sha.ComputeHash(EnvelopeVerifier.SigningBytes(document));
            var signer = new ECDsaSigner(new HMacDsaKCalculator(new Sha256Digest()));
            signer.Init(true, key);
            var rs = signer.GenerateSignature(hash);
            var p1363 = new byte[64];
            Pad(rs[0].ToByteArrayUnsigned()).CopyTo(p1363, 0);
            Pad(rs[1].ToByteArrayUnsigned()).CopyTo(p1363, 32);
            document["signature"] = Convert.ToBase64String(EcdsaDer.P1363ToDer(p1363));
            return document;
        }

        private static byte[] Pad(byte[] value) { var padded = new byte[32]; Buffer.BlockCopy(value, 0, padded, 32 - value.Length, value.Length); return padded; }
        private static string Hex(byte[] value) => string.Concat(Pad(value).Select(b => b.ToString("x2")));
        private static byte[] Json(JObject value) => new UTF8Encoding(false).GetBytes(value.ToString(Formatting.None));

        private static void Send(HttpListenerContext context, int status, byte[] body)
        {
            context.Response.StatusCode = status;
            if (body != null) { context.Response.ContentLength64 = body.Length; context.Response.OutputStream.Write(body, 0, body.Length); }
            context.Response.Close();
        }
    }
}
