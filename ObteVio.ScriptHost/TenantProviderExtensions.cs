using System;
using System.Threading;
using System.Threading.Tasks;
using ObteVio.ScriptHost.Catalog;

namespace ObteVio.ScriptHost;

/// <summary>
/// Tenant resolution for the diagnostic command surface. A provider that implements <see cref="ISessionTenantProvider"/> resolves per session from the
/// request's access token; any other provider supplies its current tenant. An invalid tenant id resolves to null.
/// </summary>
public static class TenantProviderExtensions
{
    /// <summary>
    /// Returns null for a null provider as well as for an id that fails tenant validation, so
    /// callers treat both as "no tenant".
    /// </summary>
    public static async Task<string> ResolveTenantIdAsync(this ITenantProvider provider, Uri baseUri, string accessToken, CancellationToken ct)
    {
        if (provider == null)
        {
            return null;
        }
        // A session provider resolves from the supplied token per call; a plain provider reports
        // its current tenant and ignores the base URI and token.
        var resolved = provider is ISessionTenantProvider session ? await session.ResolveTenantIdAsync(baseUri, accessToken, ct).ConfigureAwait(false) : provider.CurrentTenantId;
        return CatalogPaths.ValidTenantId(resolved) ? resolved : null;
    }
}
