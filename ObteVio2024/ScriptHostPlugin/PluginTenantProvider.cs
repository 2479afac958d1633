/*
 * Finds the signed-in user's tenant id. Both paths first read a tenant claim from the access
 * token. When there is none, ResolveTenantIdAsync sends a GET to /api/entitlements under an https
 * or loopback-http base, with the token as bearer. It reads a size-capped JSON body and takes
 * tenant_id or org_id in lower case. Successes go into a static map keyed by the token's SHA-256
 * and shared by all instances. CurrentTenantId therefore sees a fetched tenant only after a
 * resolve succeeded for the same token. PluginTokenProvider returns the current access token.
 */
using System;
using System.Text;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using ObteVio.Auth;
using ObteVio.ScriptHost.Catalog;
using Newtonsoft.Json.Linq;
using ObteVio.ScriptHost;

namespace ObteVio.ScriptHostPlugin
{
    public sealed class PluginTenantProvider : ISessionTenantProvider, ITenantProvider
    {
        private const string TenantClaim = "https://melnolia.ai/tenant_id";
        /// <summary>
        /// 256 KiB limit, checked against Content-Length and again while the body is read.
        /// </summary>
        private const int MaxSessionBytes = 256 * 1024;
        /// <summary>
        /// When the cache reaches this count it is cleared completely rather than dropping single
        /// entries.
        /// </summary>
        private const int MaxCachedTokens = 64;
        /// <summary>
        /// Applied through a linked token source, so the limit covers the headers and every body
        /// read.
        /// </summary>
        private static readonly TimeSpan SessionTimeout = TimeSpan.FromSeconds(10);
        private static readonly ConcurrentDictionary<string, string> ResolvedByTokenHash =
            new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Created on first use. With redirects off, a 3xx response comes back as-is and fails the
        /// OK check. The client timeout is infinite because each request is cancelled through its
        /// own token instead.
        /// </summary>
        private static readonly Lazy<HttpClient> SharedClient = new Lazy<HttpClient>(() => new HttpClient(
            new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                UseDefaultCredentials = false
            }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan });
        private readonly HttpClient injectedClient;

        public PluginTenantProvider()
        {
        }

        /// <summary>
        /// disposeHandler is false, so the caller keeps ownership of the handler.
        /// </summary>
        public PluginTenantProvider(HttpMessageHandler handler)
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            injectedClient = new HttpClient(handler, false) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        }

        public string CurrentTenantId
        {
            get
            {
                // Signed out means null, even when the cache holds entries.
                if (!Auth0Service.IsAuthenticated) return null;
                string token = Auth0Service.AccessToken;
                string tenant = ClaimedTenant(token);
                if (tenant != null) return tenant;
                string key;
                // Skips hashing when nothing has been resolved yet.
                if (ResolvedByTokenHash.IsEmpty || string.IsNullOrEmpty(token))
                    return null;
                return ResolvedByTokenHash.TryGetValue(TokenHash(token), out key) ? key : null;
            }
        }

        public async Task<string> ResolveTenantIdAsync(
            Uri baseUri,
            string accessToken,
            CancellationToken ct)
        {
            // Checks the global sign-in state, not only the token passed in.
            if (!Auth0Service.IsAuthenticated || string.IsNullOrWhiteSpace(accessToken))
                return null;
            string tenant = ClaimedTenant(accessToken);
            if (tenant != null) return tenant;
            // A claimed tenant returns before this base check; only a network lookup needs an
            // allowed base.
            if (!AllowedBase(baseUri)) return null;
            string key = TokenHash(accessToken);
            string cached;
            if (ResolvedByTokenHash.TryGetValue(key, out cached)) return cached;
            var resolved = await FetchSessionTenantAsync(baseUri, accessToken, ct).ConfigureAwait(false);
            if (resolved != null)
            {
                // At 64 entries the map is emptied and then holds just this one.
                if (ResolvedByTokenHash.Count >= MaxCachedTokens) ResolvedByTokenHash.Clear();
                ResolvedByTokenHash[key] = resolved;
            }
            return resolved;
        }

        /// <summary>
        /// A missing payload, a non-string claim or an id that ValidTenantId rejects gives null. A
        /// claimed value is not lower-cased.
        /// </summary>
        private static string ClaimedTenant(string token)
        {
            var payload = JwtDecoder.TryReadPayload(token);
            JToken value = payload?[TenantClaim];
            string tenant = value != null && value.Type == JTokenType.String ? (string)value : null;
            return CatalogPaths.ValidTenantId(tenant) ? tenant : null;
        }

        private static bool AllowedBase(Uri uri)
        {
            // Requires an absolute URI without user info; plain http is allowed only for loopback
            // hosts.
            return uri != null && uri.IsAbsoluteUri
                && string.IsNullOrEmpty(uri.UserInfo)
                && (uri.Scheme == Uri.UriSchemeHttps
                    || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback));
        }

        private async Task<string> FetchSessionTenantAsync(Uri baseUri, string accessToken, CancellationToken ct)
        {
            try
            {
                var client = injectedClient ?? SharedClient.Value;
                // GetLeftPart drops any query and fragment and the trailing slash is trimmed, so a
                // base path "/v1/" becomes "/v1/api/entitlements".
                var uri = new Uri(baseUri.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/api/entitlements");
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
                {
                    cts.CancelAfter(SessionTimeout);
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                    // ResponseHeadersRead lets the body be streamed and capped instead of buffered
                    // whole.
                    using (var response = await client.SendAsync(
                        request, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false))
                    {
                        // Only 200 is accepted; any other status, including other 2xx codes, gives
                        // null.
                        if (response.StatusCode != HttpStatusCode.OK || response.Content == null)
                            return null;
                        // ContentLength is nullable and a null length compares false, so a body
                        // without a length still reaches the capped read loop.
                        if (response.Content.Headers.ContentLength > MaxSessionBytes) return null;
                        using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var output = new MemoryStream())
                        {
                            byte[] chunk = new byte[8192];
                            int read;
                            while ((read = await input.ReadAsync(chunk, 0, chunk.Length, cts.Token).ConfigureAwait(false)) != 0)
                            {
                                // Exactly 262144 bytes is allowed; one more byte gives null.
                                if (output.Length + read > MaxSessionBytes) return null;
                                output.Write(chunk, 0, read);
                            }
                            // The decoder throws on invalid UTF-8, and the general catch turns
                            // that into null. Valid JSON that is not an object also gives null.
                            var value = JToken.Parse(new UTF8Encoding(false, true).GetString(output.ToArray())) as JObject;
                            if (value == null) return null;
                            // tenant_id wins; org_id is used only when tenant_id is missing or not
                            // a string.
                            string tenant = StringValue(value["tenant_id"]) ?? StringValue(value["org_id"]);
                            tenant = tenant == null ? null : tenant.ToLowerInvariant();
                            return CatalogPaths.ValidTenantId(tenant) ? tenant : null;
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string StringValue(JToken token)
        {
            return token != null && token.Type == JTokenType.String ? (string)token : null;
        }

        private static string TokenHash(string token)
        {
            // Uppercase hex without dashes, 64 characters.
            using (var hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(token))).Replace("-", "");
        }
    }

    public sealed class PluginTokenProvider : IAccessTokenProvider
    {
        public Task<string> GetAccessTokenAsync(CancellationToken ct)
        {
            // Returns whatever token is current, possibly null, without refreshing it.
            return Task.FromResult(Auth0Service.AccessToken);
        }
    }
}
