using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace ObteVio
{
    public partial class ElevationApiClient
    {
        private static readonly Random RetryJitter = new Random();

        /// <summary>
        /// One grid point through the retry ladder GetElevationGridAsync relies on: attempt 0 is
        /// the normal fetch (GetElevationMetersAsync); a transient failure (IsTransient) before the
        /// last of MaxAttemptsPerPoint attempts is reported through onRetry and the progress
        /// session, then waits RetryBackoffBase doubled per attempt (about 250, 500, 1000 ms) plus
        /// up to 100 ms of jitter before the next attempt. The last attempt's error, a permanent
        /// error and cancellation leave unretried. (Written for the build: 010's
        /// GetElevationGridAsync calls it; 009's copy of the client ran the same ladder inline.)
        /// </summary>
        private async Task<double> FetchWithRetryAsync(double lat, double lon, CancellationToken cancellationToken,
            ProgressSession progress, Action onRetry)
        {
            for (int attempt = 0; ; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    return await GetElevationMetersAsync(lat, lon, cancellationToken, progress).ConfigureAwait(false);
                }
                catch (Exception ex) when (attempt + 1 < MaxAttemptsPerPoint && IsTransient(ex))
                {
                    onRetry?.Invoke();
                    progress?.MarkNetworkError(string.Format(CultureInfo.InvariantCulture,
                        "terrain point retry {0} of {1}", attempt + 1, MaxAttemptsPerPoint - 1));
                    int jitterMs;
                    lock (RetryJitter) jitterMs = RetryJitter.Next(0, 101);
                    var delay = TimeSpan.FromMilliseconds(RetryBackoffBase.TotalMilliseconds * (1 << attempt) + jitterMs);
                    await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }
}
