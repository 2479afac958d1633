/*
 * Keeps local tool directories in step with a remote registry over HTTP. SyncAsync gets a bearer
 * token and tenant id once. It mirrors the shared download root, then the tenant root when a
 * tenant id was resolved, and last fetches revocation lists if forced or due;
 * RefreshRevocationsAsync does only that last step. Every request goes through Get, which limits
 * time and size and returns the body as bytes. A download is installed only after its recomputed
 * package digest equals the listed one, and failures on single items are gathered in the
 * SyncReport instead of stopping the sync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ObteVio.ScriptHost.Package;

namespace ObteVio.ScriptHost.Catalog
{
    /// <summary>
    /// Mirrors the tool registry into the catalog's download root (and the signed-in tenant's root).
    /// Registry API, relative to the base URI, each optionally with ?tenant=&lt;id&gt;:
    ///   GET api/tools/catalog                              {"tools":[{"name","version","package_digest"}]}
    ///   GET api/tools/packages/&lt;name&gt;/&lt;version&gt;/package.zip
    ///   GET api/tools/packages/&lt;name&gt;/&lt;version&gt;/envelope.json
    ///   GET api/tools/revocations                          the signed revocation list
    /// A download is installed only when its package digest is the one listed; signatures are left to
    /// the catalog, which verifies every package each time it loads. The bearer token goes only to an
    /// https base, or plain http on loopback.
    /// </summary>
    public sealed class RegistryClient : IDisposable
    {
        /// <summary>
        /// Byte caps that Get applies to the listing, one package, one envelope and the revocation
        /// list. MaxTools limits how many listing entries one root sync looks at, so entries past
        /// the 200th are ignored and, not being listed, any installed copies of them are removed.
        /// </summary>
        private const int MaxListing = 1024 * 1024, MaxPackage = 16 * 1024 * 1024, MaxEnvelope = 65536, MaxRevocations = 1048576, MaxTools = 200;
        /// <summary>
        /// \A and \z anchor the whole string, so a trailing newline is not accepted as it would be
        /// with $. Names are 1 to 64 characters and must start with a lower-case letter or digit,
        /// which rules out "." and ".." as directory names.
        /// </summary>
        private static readonly Regex NamePattern = new Regex("\\A[a-z0-9][a-z0-9._-]{0,63}\\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Three dot-separated runs of 1 to 9 digits, e.g. "1.20.3"; leading zeros pass here.
        /// </summary>
        private static readonly Regex VersionPattern = new Regex("\\A[0-9]{1,9}\\.[0-9]{1,9}\\.[0-9]{1,9}\\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// 64 lower-case hex characters, the form PackageIdentity.Digest returns, so a listed
        /// digest can be compared with a computed one by plain string equality.
        /// </summary>
        private static readonly Regex DigestPattern = new Regex("\\A[0-9a-f]{64}\\z", RegexOptions.CultureInvariant);
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
        private readonly Uri baseUri;
        private readonly IAccessTokenProvider tokens;
        private readonly CatalogPaths paths;
        private readonly Func<DateTimeOffset> now;
        private readonly ITenantProvider tenant;
        private readonly HttpClient client;

        /// <summary>
        /// Uses a handler that does not follow redirects, send cookies or use default credentials;
        /// with redirects off, a 3xx answer reaches Get as a non-200 status and fails instead of
        /// being followed.
        /// </summary>
        public RegistryClient(Uri baseUri, IAccessTokenProvider tokens, CatalogPaths paths, Func<DateTimeOffset> now, ITenantProvider tenant)
            : this(baseUri, tokens, paths, now, tenant, new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseDefaultCredentials = false }) { }

        /// <summary>
        /// Takes the handler as a separate argument so another HttpMessageHandler can be supplied.
        /// The scheme check admits https for any host and http only for a loopback host, and it
        /// rejects any user info in the URI.
        /// </summary>
        internal RegistryClient(Uri baseUri, IAccessTokenProvider tokens, CatalogPaths paths, Func<DateTimeOffset> now, ITenantProvider tenant, HttpMessageHandler handler)
        {
            if (baseUri == null) throw new ArgumentNullException(nameof(baseUri));
            if (!baseUri.IsAbsoluteUri || baseUri.UserInfo.Length != 0 || !(baseUri.Scheme == Uri.UriSchemeHttps || (baseUri.Scheme == Uri.UriSchemeHttp && baseUri.IsLoopback)))
                throw new ArgumentException("The registry must be https (or http on loopback) with no user info.", nameof(baseUri));
            this.baseUri = new Uri(baseUri.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/");
            this.tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
            this.paths = paths ?? throw new ArgumentNullException(nameof(paths));
            this.now = now ?? throw new ArgumentNullException(nameof(now));
            this.tenant = tenant;
            // The client's own timeout is off because Get applies a 30-second limit to each
            // request through a linked cancellation token, and that limit also covers reading the
            // body.
            client = new HttpClient(handler ?? throw new ArgumentNullException(nameof(handler))) { Timeout = Timeout.InfiniteTimeSpan };
        }

        /// <summary>Downloads new and changed packages, removes the ones the registry no longer lists,
        /// and fetches revocations when forced or when the cached list is due.</summary>
        public async Task<SyncReport> SyncAsync(CancellationToken ct, bool forceRevocations)
        {
            var report = new SyncReport();
            // The token and tenant id are fetched once and shared by every request of this sync.
            var (token, tenantId) = await Session(ct).ConfigureAwait(false);
            await SyncRoot(paths.DownloadRoot, null, token, report, ct).ConfigureAwait(false);
            // The tenant root is synced only when a tenant id was resolved, and its requests carry
            // ?tenant= with that id.
            if (tenantId != null) await SyncRoot(paths.TenantRoot(tenantId), tenantId, token, report, ct).ConfigureAwait(false);
            // Whether revocations are due is judged only from the download root's recorded fetch
            // time; LastFetched gives DateTimeOffset.MinValue when none can be read.
            if (forceRevocations || SyncSchedule.RevocationsDue(LastFetched(paths.DownloadRoot), now()))
                await Revocations(token, tenantId, report, ct).ConfigureAwait(false);
            return report;
        }

        public async Task<SyncReport> RefreshRevocationsAsync(CancellationToken ct)
        {
            var report = new SyncReport();
            var (token, tenantId) = await Session(ct).ConfigureAwait(false);
            await Revocations(token, tenantId, report, ct).ConfigureAwait(false);
            return report;
        }

        public void Dispose() => client.Dispose();

        private async Task<(string, string)> Session(CancellationToken ct)
        {
            string token = await tokens.GetAccessTokenAsync(ct).ConfigureAwait(false);
            string tenantId = await tenant.ResolveTenantIdAsync(baseUri, token, ct).ConfigureAwait(false);
            return (token, tenantId);
        }

        /// <summary>
        /// Mirrors one root against one listing: it fetches and parses the listing, installs each
        /// valid entry whose installed digest differs, then removes installed name/version
        /// directories the listing does not name.
        /// </summary>
        private async Task SyncRoot(string root, string tenantId, string token, SyncReport report, CancellationToken ct)
        {
            JArray tools;
            try
            {
                var listing = TextOf(await Get("api/tools/catalog", tenantId, token, MaxListing, ct).ConfigureAwait(false));
                tools = JObject.Parse(listing)["tools"] as JArray ?? throw new InvalidDataException("catalog has no tools list");
            }
            catch (Exception e) when (!(e is OperationCanceledException) || !ct.IsCancellationRequested)
            {
                // The filter lets cancellation through only when the caller's token asked for it;
                // Get's 30-second timeout also surfaces as OperationCanceledException but is
                // recorded here as an error. Returning before the removal pass means a failed
                // listing never deletes installed packages.
                report.Error("catalog" + (tenantId == null ? "" : " (tenant)") + ": " + e.Message);
                return;
            }
            var listed = new HashSet<string>(StringComparer.Ordinal);
            // OfType skips items that are not objects, and Take stops after MaxTools objects.
            foreach (var tool in tools.OfType<JObject>().Take(MaxTools))
            {
                string name = (string)tool["name"], version = (string)tool["version"], digest = (string)tool["package_digest"];
                // A missing field, a malformed value or a reserved directory name refuses the
                // entry. It is not added to listed, so any installed copy under that name and
                // version is removed below.
                if (name == null || version == null || digest == null || !NamePattern.IsMatch(name) || !VersionPattern.IsMatch(version) || !DigestPattern.IsMatch(digest)
                    || name == "tenant" || name == "quarantine")
                {
                    report.Error("catalog entry refused: " + name + " " + version);
                    continue;
                }
                // Recorded before the download is tried, so a failed download keeps the installed
                // version instead of having it removed.
                listed.Add(name + "/" + version);
                try
                {
                    // The installed digest is recomputed from the zip on disk each time, so a
                    // changed or damaged file counts as different and is downloaded again.
                    if (InstalledDigest(Path.Combine(root, name, version)) == digest) { report.Unchanged++; continue; }
                    string path = "api/tools/packages/" + name + "/" + version + "/";
                    var package = await Get(path + "package.zip", tenantId, token, MaxPackage, ct).ConfigureAwait(false);
                    var envelope = TextOf(await Get(path + "envelope.json", tenantId, token, MaxEnvelope, ct).ConfigureAwait(false));
                    using (var stream = new MemoryStream(package))
                        if (PackageIdentity.Digest(PackageReader.ReadZip(stream)) != digest) throw new InvalidDataException("downloaded package does not match the listed digest");
                    CatalogPaths.Install(root, name, version, package, envelope);
                    report.Downloaded++;
                }
                catch (Exception e) when (!(e is OperationCanceledException) || !ct.IsCancellationRequested)
                {
                    report.Error(name + " " + version + ": " + e.Message);
                }
            }
            // ToList takes a snapshot of the installed directories before any are deleted; each
            // item is "name/version", split back into its two parts.
            foreach (var installed in Installed(root).Where(i => !listed.Contains(i)).ToList())
            {
                try { var parts = installed.Split('/'); CatalogPaths.Remove(root, parts[0], parts[1]); report.Removed++; }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { report.Error(installed + ": " + e.Message); }
            }
        }

        /// <summary>
        /// Fetches the revocation list for the download root and, when a tenant id is known, for
        /// the tenant root; each attempt reports its own failure without stopping the other.
        /// </summary>
        private async Task Revocations(string token, string tenantId, SyncReport report, CancellationToken ct)
        {
            foreach (var (root, id) in new[] { (paths.DownloadRoot, (string)null) }.Concat(tenantId == null ? new (string, string)[0] : new[] { (paths.TenantRoot(tenantId), tenantId) }))
            {
                try
                {
                    var list = TextOf(await Get("api/tools/revocations", id, token, MaxRevocations, ct).ConfigureAwait(false));
                    Directory.CreateDirectory(root);
                    // The list is written before the metadata, so fetched_at changes only once the
                    // new list is in place; a failure between the two writes leaves the earlier
                    // timestamp.
                    WriteAtomically(Path.Combine(root, "revocations.json"), list);
                    // The round-trip "o" format keeps the offset, which LastFetched parses back
                    // with RoundtripKind.
                    WriteAtomically(Path.Combine(root, "revocations.meta.json"),
                        new JObject { ["fetched_at"] = now().ToString("o", CultureInfo.InvariantCulture) }.ToString());
                }
                catch (Exception e) when (!(e is OperationCanceledException) || !ct.IsCancellationRequested)
                {
                    report.Error("revocations" + (id == null ? "" : " (tenant)") + ": " + e.Message);
                }
            }
        }

        /// <summary>
        /// Falls back to DateTimeOffset.MinValue when the metadata file cannot be read, does not
        /// parse to an object, or has no parsable fetched_at.
        /// </summary>
        private DateTimeOffset LastFetched(string root)
        {
            try
            {
                var meta = TrustedKeyringParse(CatalogPaths.ReadText(Path.Combine(root, "revocations.meta.json"), 4096));
                if (meta != null && DateTimeOffset.TryParse((string)meta["fetched_at"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at)) return at;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
            return DateTimeOffset.MinValue;
        }

        private static JObject TrustedKeyringParse(string text) => Security.TrustedKeyring.ParseObject(text);

        /// <summary>
        /// Builds the URI under the base and adds the Bearer header only when a token is present.
        /// It accepts status 200 and nothing else, and reads the body in 8 KiB chunks under both
        /// the caller's token and the 30-second limit.
        /// </summary>
        private async Task<byte[]> Get(string relative, string tenantId, string token, int maxBytes, CancellationToken ct)
        {
            // The tenant id is escaped, so characters such as & or = inside it cannot change the
            // query.
            var uri = new Uri(baseUri, relative + (tenantId == null ? "" : "?tenant=" + Uri.EscapeDataString(tenantId)));
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(ct))
            using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
            {
                linked.CancelAfter(RequestTimeout);
                if (!string.IsNullOrEmpty(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // ResponseHeadersRead returns once the headers arrive, so the size checks below
                // run before the body is buffered.
                using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false))
                {
                    if (response.StatusCode != HttpStatusCode.OK) throw new HttpRequestException("HTTP " + (int)response.StatusCode + " for " + relative);
                    // A declared Content-Length over the cap fails early; a missing header gives
                    // null, and the comparison is then false.
                    if (response.Content.Headers.ContentLength > maxBytes) throw new InvalidDataException(relative + " exceeds " + maxBytes + " bytes");
                    using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var output = new MemoryStream())
                    {
                        var buffer = new byte[8192];
                        int count;
                        while ((count = await input.ReadAsync(buffer, 0, buffer.Length, linked.Token).ConfigureAwait(false)) > 0)
                        {
                            // The running count also catches bodies with no Content-Length or a
                            // wrong one: with maxBytes 65536, once 65536 bytes are held any
                            // further non-empty read throws.
                            if (output.Length + count > maxBytes) throw new InvalidDataException(relative + " exceeds " + maxBytes + " bytes");
                            output.Write(buffer, 0, count);
                        }
                        return output.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Strict UTF-8: invalid byte sequences throw DecoderFallbackException instead of becoming
        /// replacement characters, and the callers report that as an error.
        /// </summary>
        private static string TextOf(byte[] bytes) => new UTF8Encoding(false, true).GetString(bytes);

        /// <summary>
        /// Returns null, which leads to a fresh download, when the zip or its envelope is missing
        /// or when the zip cannot be opened or parsed.
        /// </summary>
        private static string InstalledDigest(string dir)
        {
            var zip = Path.Combine(dir, "package.zip");
            if (!File.Exists(zip) || !File.Exists(Path.Combine(dir, "envelope.json"))) return null;
            try { using (var stream = File.OpenRead(zip)) return PackageIdentity.Digest(PackageReader.ReadZip(stream)); }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException) { return null; }
        }

        private static IEnumerable<string> Installed(string root)
        {
            if (!Directory.Exists(root)) yield break;
            foreach (var nameDir in Directory.GetDirectories(root))
            {
                var name = Path.GetFileName(nameDir);
                // The same name rules and reserved names as the listing check, so the tenant and
                // quarantine directories and any name that breaks the pattern are never offered
                // for removal.
                if (!NamePattern.IsMatch(name) || name == "tenant" || name == "quarantine") continue;
                foreach (var dir in Directory.GetDirectories(nameDir))
                    if (VersionPattern.IsMatch(Path.GetFileName(dir))) yield return name + "/" + Path.GetFileName(dir);
            }
        }

        /// <summary>
        /// Writes to a uniquely named temporary file beside the target, then swaps it in with
        /// File.Replace, or Move when there is no target. Readers therefore see the whole old file
        /// or the whole new one, not a partly written file.
        /// </summary>
        private static void WriteAtomically(string path, string text)
        {
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temporary, text, new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
    }
}
