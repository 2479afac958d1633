// Stand-in for .NET Core's HttpContent.ReadAsStringAsync(CancellationToken) overload (not in .NET
// Framework 4.8), used by the plug-in: reads the body with the framework's ReadAsStringAsync() and
// stops waiting with OperationCanceledException when the token is cancelled.
using System.Threading;
using System.Threading.Tasks;

namespace System.Net.Http
{
    public static class HttpContentReadAsStringAsyncExtensions
    {
        public static async Task<string> ReadAsStringAsync(this HttpContent content, CancellationToken cancellationToken)
        {
            if (content == null) throw new ArgumentNullException(nameof(content));
            cancellationToken.ThrowIfCancellationRequested();
            Task<string> read = content.ReadAsStringAsync();
            if (!cancellationToken.CanBeCanceled) return await read.ConfigureAwait(false);
            var cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using (cancellationToken.Register(() => cancelled.TrySetResult(true)))
            {
                if (await Task.WhenAny(read, cancelled.Task).ConfigureAwait(false) != read)
                    throw new OperationCanceledException(cancellationToken);
            }
            return await read.ConfigureAwait(false);
        }
    }
}
