/*
 * Performs HTTPS GET requests limited by capabilities and returns each response body as text. The
 * constructor gathers normalized hosts from net.http: capabilities and turns off automatic
 * redirects on every handler in the chain. GetStringAsync refuses any URI that is not plain HTTPS
 * on the default port to one of those hosts. It then joins the caller's token, the gate's
 * ClosedToken and the timeout into one linked token and reads at most 4 MiB. Refusals latch the
 * gate before the exception is thrown.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;

using ObteVio.ScriptHost.Run;

namespace ObteVio.ScriptHost.Services;

/// <summary>Capability-bound HTTPS service over one cached client.</summary>
public sealed class ToolHttp : IToolHttp, IDisposable
{
    private const int MaxBytes = 4 * 1024 * 1024;
    readonly HttpClient client;
    readonly HashSet<string> hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    readonly TimeSpan timeout;
    readonly HostGate? gate;

    /// <summary>
    /// The default handler turns off redirects, cookies, credentials and proxies. ownsHandler is
    /// true, so this handler is disposed if construction fails.
    /// </summary>
    public ToolHttp(IReadOnlyList<string> capabilities, TimeSpan? timeout = null, HostGate? gate = null)
        : this(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseDefaultCredentials = false,
            UseProxy = false,
            Credentials = null,
        }, capabilities, timeout, gate, true)
    { }

    /// <summary>
    /// Takes a handler from outside; ownsHandler is false, so that handler is left undisposed if
    /// construction fails.
    /// </summary>
    internal ToolHttp(HttpMessageHandler handler, IReadOnlyList<string> capabilities,
        TimeSpan? timeout = null, HostGate? gate = null)
        : this(handler, capabilities, timeout, gate, false) { }

    ToolHttp(HttpMessageHandler handler, IReadOnlyList<string> capabilities,
        TimeSpan? timeout, HostGate? gate, bool ownsHandler)
    {
        try
        {
            this.gate = gate;
            if (handler is null) throw new ArgumentNullException(nameof(handler));
            if (capabilities is null) throw new ArgumentNullException(nameof(capabilities));
            this.timeout = timeout ?? TimeSpan.FromSeconds(30);
            // The timeout must be positive and no more than int.MaxValue milliseconds; when none
            // is given it defaults to 30 seconds.
            if (this.timeout <= TimeSpan.Zero || this.timeout.TotalMilliseconds > int.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(timeout));
            foreach (var capability in capabilities)
            {
                if (capability is not null && capability.StartsWith("net.http:", StringComparison.Ordinal))
                {
                    // Removes the 9-character prefix and normalizes the host the same way request
                    // hosts are normalized, so both sides compare alike. A bad host makes
                    // construction fail.
                    if (!TryNormalizeHost(capability.Substring(9), out var host))
                        throw new ArgumentException("Invalid HTTP capability host.", nameof(capabilities));
                    hosts.Add(host);
                }
            }
            // Follows DelegatingHandler inner handlers, so redirects stay off even when a supplied
            // handler wraps one that would follow them.
            for (var current = handler; current is not null; current = (current as DelegatingHandler)?.InnerHandler)
            {
                if (current is HttpClientHandler classic) classic.AllowAutoRedirect = false;
                if (current is SocketsHttpHandler sockets) sockets.AllowAutoRedirect = false;
            }
            // The client has no timeout of its own; the linked token in each call applies the
            // timeout instead.
            client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        }
        catch
        {
            if (ownsHandler) handler?.Dispose();
            throw;
        }
    }

    public async Task<string> GetStringAsync(Uri uri, CancellationToken ct)
    {
        gate?.Enter("ToolHttp.GetStringAsync");
        // Uri.Host keeps the brackets around IPv6 literals, which TryNormalizeHost expects. An
        // explicit :443 still counts as the default port, while any other port, any user info or a
        // non-HTTPS scheme is refused.
        if (uri is null || !uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length != 0
            || !uri.IsDefaultPort || !TryNormalizeHost(uri.Host, out var normalizedHost)
            || !hosts.Contains(normalizedHost))
            throw Refuse("URI is outside the declared HTTPS capabilities.");
        using (var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, gate?.ClosedToken ?? CancellationToken.None))
        {
            linked.CancelAfter(timeout);
            using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
            using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false))
            using (linked.Token.Register(response.Dispose))
                try
                {
                    int status = (int)response.StatusCode;
                    // Because redirects are off, 3xx responses arrive here and are reported as
                    // errors instead of being followed.
                    if (status >= 300 && status < 400) throw new HttpRequestException(
                        "HTTP " + status + ": redirects are not followed.");
                    if (!response.IsSuccessStatusCode) throw new HttpRequestException(
                        "HTTP request failed with status code " + status + ".");
                    linked.Token.ThrowIfCancellationRequested();
                    if (response.Content is null) return string.Empty;
                    // A declared length over the cap is rejected early. The per-chunk check below
                    // still enforces the cap when no length is declared.
                    if (response.Content.Headers.ContentLength > MaxBytes) throw new InvalidDataException("Response exceeds 4 MiB.");
                    using (var stream = await AcquireStreamAsync(response.Content, linked.Token).ConfigureAwait(false))
                    using (var bytes = new MemoryStream())
                    {
                        var buffer = new byte[8192];
                        int count;
                        while ((count = await stream.ReadAsync(buffer, 0, buffer.Length, linked.Token).ConfigureAwait(false)) != 0)
                        {
                            if (bytes.Length + count > MaxBytes) throw new InvalidDataException("Response exceeds 4 MiB.");
                            bytes.Write(buffer, 0, count);
                        }
                        linked.Token.ThrowIfCancellationRequested();
                        // Encoding.UTF8 replaces invalid bytes instead of throwing, so any byte
                        // sequence decodes.
                        return System.Text.Encoding.UTF8.GetString(bytes.ToArray());
                    }
                }
                catch (Exception) when (linked.IsCancellationRequested)
                {
                    throw new OperationCanceledException(linked.Token);
                }
        }
    }

    public void Dispose()
    {
        gate?.Enter("ToolHttp.Dispose");
        ReleaseByHost();
    }

    /// <summary>
    /// Disposes the client without calling gate.Enter. An HttpClient built from a handler this way
    /// also disposes that handler.
    /// </summary>
    internal void ReleaseByHost() => client.Dispose();

    /// <summary>
    /// ReadAsStreamAsync is given no token, so it is raced against one. If cancellation wins, a
    /// continuation disposes the stream when it later arrives, or reads the fault so it counts as
    /// observed, and this method throws OperationCanceledException.
    /// </summary>
    static async Task<Stream> AcquireStreamAsync(HttpContent content, CancellationToken token)
    {
        var pending = content.ReadAsStreamAsync();
        var cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        using (token.Register(() => cancelled.TrySetResult(true)))
        {
            if (await Task.WhenAny(pending, cancelled.Task).ConfigureAwait(false) != pending)
            {
                pending.ContinueWith(task => { if (task.Status == TaskStatus.RanToCompletion) task.Result.Dispose();
                    else if (task.IsFaulted) { _ = task.Exception; } }, CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                throw new OperationCanceledException(token);
            }
            return await pending.ConfigureAwait(false);
        }
    }

    CapabilityViolationException Refuse(string message)
    {
        (gate ?? HostGate.Current)?.Latch(message);
        return new CapabilityViolationException(message);
    }

    /// <summary>
    /// A bracketed host must be an IPv6 literal with no zone index and is normalized through
    /// IPAddress.ToString. Any other host containing wildcard, port, path, query, fragment,
    /// userinfo or bracket characters is refused. Forms that IPAddress parses take its canonical
    /// text. Names are converted to ASCII with IdnMapping and must then classify as DNS names.
    /// </summary>
    static bool TryNormalizeHost(string host, out string normalized)
    {
        normalized = null!;
        if (string.IsNullOrEmpty(host)) return false;
        if (host[0] == '[' && host.EndsWith("]", StringComparison.Ordinal))
        {
            var literal = host.Substring(1, host.Length - 2);
            if (literal.IndexOf('%') >= 0 || !IPAddress.TryParse(literal, out var ipv6) || ipv6.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6) return false;
            normalized = ipv6.ToString();
            return true;
        }
        if (host.IndexOfAny(new[] { '*', ':', '/', '\\', '?', '#', '@', '[', ']' }) >= 0) return false;
        if (IPAddress.TryParse(host, out var ip)) { normalized = ip.ToString(); return true; }
        try { normalized = new IdnMapping().GetAscii(host); }
        catch (ArgumentException) { return false; }
        return Uri.CheckHostName(normalized) == UriHostNameType.Dns;
    }
}
