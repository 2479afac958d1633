using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ObteVio
{
    /// <summary>
    /// HTTP client for obtaining ground elevations from public elevation APIs.
    /// Uses USGS EPQS for US coordinates and PVGIS (EU JRC) for non-US coordinates.
    /// </summary>
    public class ElevationApiClient
    {
        /// <summary>
        /// EPQS reports points without data as this sentinel; IsNoDataValue tests a threshold
        /// rather than equality so float noise near it still counts.
        /// </summary>
        public const double UsgsNoDataValue = -1_000_000.0;
        private const int MaxConcurrentRequests = 10; // semaphore cap for parallel requests
        /// <summary>
        /// Attempts, not retries: a point fails for good after the fourth transient error, so at
        /// most three backoff waits run per point.
        /// </summary>
        private const int MaxAttemptsPerPoint = 4;   // 1 initial attempt + 3 retries
        private static readonly TimeSpan RetryBackoffBase = TimeSpan.FromMilliseconds(250);
        internal const string HttpStatusCodeKey = "LeafHttpStatusCode";

        /// <summary>
        /// Shared by every default-constructed client so connections are pooled across calls; the
        /// 30 s timeout applies per request, not per grid.
        /// </summary>
        private static readonly HttpClient _defaultClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30),
        };

        private readonly HttpClient _http;

        /// <summary>Returns true if the elevation value represents USGS no-data.</summary>
        public static bool IsNoDataValue(double elevationMeters)
            => elevationMeters < -999_000; // within 1000m of the sentinel

        /// <summary>
        /// Runs once per process. Raising the limit only when it is below 10 means a host setting
        /// already at or above 10 is left alone.
        /// </summary>
        static ElevationApiClient()
        {
            // Ensure the global connection limit is high enough for our semaphore cap
            if (ServicePointManager.DefaultConnectionLimit < MaxConcurrentRequests)
            {
                // Set well above the semaphore cap, so throttling comes from the semaphore and not
                // from the connection pool.
                ServicePointManager.DefaultConnectionLimit = 75;
            }
        }

        /// <summary>Creates an instance using the given HttpClient (primarily for testing).</summary>
        public ElevationApiClient(HttpClient httpClient)
        {
            _http = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        }

        /// <summary>Creates an instance using a shared default HttpClient with 30s timeout.</summary>
        public ElevationApiClient() : this(_defaultClient) { }

        /// <summary>
        /// Returns elevation in meters above sea level for the given coordinates.
        /// Dispatches to USGS EPQS for US bounds (18–72°N, -180–-66°W), PVGIS otherwise.
        /// </summary>
        public async Task<double> GetElevationMetersAsync(
            double lat,
            double lon,
            CancellationToken cancellationToken = default,
            ProgressSession? progress = null)
        {
            // The box is checked first, so Alaska, Hawaii and points in Canada or Mexico inside it
            // go to USGS; everything else goes to PVGIS.
            if (IsInUsBounds(lat, lon))
                return await FetchUsgsElevationAsync(lat, lon, cancellationToken, progress).ConfigureAwait(false);

            return await FetchPvgisElevationAsync(lat, lon, cancellationToken, progress).ConfigureAwait(false);
        }

        /// <summary>
        /// Fetches elevations for an evenly-spaced grid in parallel.
        /// Uses semaphore throttling (max 10 concurrent requests) and a shared HttpClient
        /// for connection pooling. Any single point failure faults the entire grid operation.
        /// </summary>
        /// <param name="minLat">South boundary.</param>
        /// <param name="minLon">West boundary.</param>
        /// <param name="maxLat">North boundary.</param>
        /// <param name="maxLon">East boundary.</param>
        /// <param name="gridRows">Number of grid rows (must be &gt;= 2).</param>
        /// <param name="gridCols">Number of grid columns (must be &gt;= 2).</param>
        /// <param name="cancellationToken">Cancellation token passed to all HTTP calls.</param>
        /// <returns>List of elevation points in row-major order.</returns>
        /// <exception cref="Exception">Wraps the first failure from any point in the grid.</exception>
        public async Task<List<ElevationPoint>> GetElevationGridAsync(
            double minLat,
            double minLon,
            double maxLat,
            double maxLon,
            int gridRows,
            int gridCols,
            CancellationToken cancellationToken = default,
            ProgressSession? progress = null)
        {
            // At least two rows and columns are needed because the spacing divides by gridRows - 1
            // and gridCols - 1; a value of 1 would divide by zero.
            if (gridRows < 2)
                throw new ArgumentException("gridRows must be >= 2", nameof(gridRows));
            if (gridCols < 2)
                throw new ArgumentException("gridCols must be >= 2", nameof(gridCols));

            // Pre-compute all coordinates before starting parallel fetches
            var coords = new List<(double Lat, double Lon)>(gridRows * gridCols);
            for (int r = 0; r < gridRows; r++)
            {
                // Row r is linearly interpolated from minLat to maxLat inclusive; with 3 rows over
                // 40.0..40.2 the latitudes are 40.0, 40.1, 40.2.
                double lat = minLat + (maxLat - minLat) * r / (gridRows - 1);
                for (int c = 0; c < gridCols; c++)
                {
                    double lon = minLon + (maxLon - minLon) * c / (gridCols - 1);
                    // Validation runs for every point before any request starts, so a bad boundary
                    // fails fast with no network traffic.
                    ValidateCoordinate(lat, lon);
                    coords.Add((lat, lon));
                }
            }

            // Semaphore to cap concurrent requests to MaxConcurrentRequests
            using var semaphore = new SemaphoreSlim(MaxConcurrentRequests);

            int completed = 0;
            int total = coords.Count;
            int retried = 0;
            var failures = new ConcurrentBag<string>();

            // Select is lazy; the tasks start only when Task.WhenAll enumerates them, and the
            // index is kept so results stay in row-major order.
            var tasks = coords.Select(async (coord, index) =>
            {
                // Waiting uses the cancellation token, so a cancelled grid never takes a slot for
                // points that have not started yet.
                await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    Exception? last = null;
                    for (int attempt = 1; attempt <= MaxAttemptsPerPoint; attempt++)
                    {
                        // Checked before every attempt so a cancel during a backoff or between
                        // attempts ends the point instead of sending another request.
                        cancellationToken.ThrowIfCancellationRequested();
                        try
                        {
                            var elevation = await GetElevationMetersAsync(
                                coord.Lat, coord.Lon, cancellationToken, progress).ConfigureAwait(false);

                            // USGS no-data at ocean edges: treat as sea level
                            bool fabricated = false;
                            // No-data is replaced with 0 m and flagged IsFabricated so callers can
                            // tell real sea level from a substituted value.
                            if (IsNoDataValue(elevation))
                            {
                                elevation = 0.0;
                                fabricated = true;
                            }

                            // Counted only on success, so the progress text shows points actually
                            // fetched, not attempts.
                            int doneCount = Interlocked.Increment(ref completed);
                            if (progress != null)
                            {
                                progress.SetDetail($"{doneCount} of {total} grid points fetched");
                                progress.Tick();
                            }
                            return new ElevationPoint
                            {
                                Lat = coord.Lat,
                                Lon = coord.Lon,
                                ElevationMeters = elevation,
                                IsFabricated = fabricated,
                            };
                        }
                        catch (Exception ex) when (attempt < MaxAttemptsPerPoint && IsTransient(ex))
                        {
                            // The filter lets the final attempt and any non-transient error pass
                            // straight out of the loop unretried.
                            last = ex;
                            Interlocked.Increment(ref retried);
                            progress?.MarkNetworkError($"terrain point retry {attempt} of {MaxAttemptsPerPoint - 1}");
                            // Back off outside the semaphore? No: the slot is what throttles the API,
                            // so a wedged service must wait while holding its slot.
                            await Task.Delay(TimeSpan.FromMilliseconds(RetryBackoffBase.TotalMilliseconds * attempt + (index % MaxConcurrentRequests) * 20), cancellationToken)
                                .ConfigureAwait(false);
                        }
                    }
                    // Reached only when every attempt hit a transient error; non-transient errors
                    // and the last attempt's error leave through the catch filter without being
                    // recorded here.
                    failures.Add(string.Format(CultureInfo.InvariantCulture,
                        "({0:F5}, {1:F5}): {2}", coord.Lat, coord.Lon, last?.GetBaseException().Message ?? "unknown error"));
                    progress?.MarkNetworkError("terrain request failed");
                    // Rethrowing the last transient error makes WhenAll fault; the message uses
                    // the failure bag rather than this exception.
                    throw last ?? new InvalidOperationException("Terrain point failed with no recorded error.");
                }
                finally
                {
                    semaphore.Release();
                }
            });

            // Kept in a variable so all.Exception, which aggregates every point's failure, can be
            // attached as the inner exception.
            var all = Task.WhenAll(tasks);
            try
            {
                var results = await all.ConfigureAwait(false);
                if (retried > 0)
                    progress?.MarkNetworkResponse($"terrain complete after {retried} retried request(s)");
                return new List<ElevationPoint>(results);
            }
            catch (Exception ex) when (ex is not OperationCanceledException && !failures.IsEmpty)
            {
                // Only three samples are shown to bound the message length on large grids; bag
                // order is not the grid order.
                var sample = failures.Take(3).ToList();
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    "{0} of {1} terrain points failed after {2} attempts each ({3} request(s) retried). First failures: {4}",
                    failures.Count, total, MaxAttemptsPerPoint, retried, string.Join("; ", sample)), all.Exception ?? ex);
            }
        }

        /// <summary>
        /// Walks the inner-exception chain looking for the status code stamped by
        /// BuildHttpRequestException; the first one found decides.
        /// </summary>
        private static bool IsTransient(Exception ex)
        {
            if (ex is OperationCanceledException)
                return false;
            for (Exception? current = ex; current != null; current = current.InnerException!)
            {
                if (current.Data.Contains(HttpStatusCodeKey)
                    && current.Data[HttpStatusCodeKey] is int code)
                {
                    // Request timeout and rate limiting are client-range codes that are still
                    // worth retrying.
                    if (code == 408 || code == 429)
                        return true;
                    // Other 4xx codes mean the request itself is rejected and retrying would
                    // repeat the same error; 5xx and below-400 codes are retried.
                    return code < 400 || code >= 500;
                }
            }
            // Errors with no status code, such as connection failures or parse errors, count as
            // transient.
            return true;
        }

        /// <summary>Returns true if the coordinates fall within the US bounding box.</summary>
        public static bool IsInUsBounds(double lat, double lon)
            => lat >= 18.0 && lat <= 72.0 && lon >= -180.0 && lon <= -66.0;

        /// <summary>Calls USGS EPQS API and returns parsed elevation in meters.</summary>
        public async Task<double> FetchUsgsElevationAsync(
            double lat,
            double lon,
            CancellationToken cancellationToken = default,
            ProgressSession? progress = null)
        {
            ValidateCoordinate(lat, lon);
            // EPQS takes x as longitude and y as latitude, so the order here is lon, lat;
            // invariant culture keeps a decimal point in the query.
            string url = string.Format(CultureInfo.InvariantCulture,
                "https://epqs.nationalmap.gov/v1/json?x={0}&y={1}&wkid=4326&units=Meters",
                lon, lat);
            progress?.MarkNetworkRequest("USGS EPQS request");
            string json = await GetStringAsync(url, cancellationToken).ConfigureAwait(false);
            progress?.MarkNetworkResponse("USGS EPQS response");
            return ParseUsgsResponse(json);
        }

        /// <summary>Calls PVGIS MRcalc API and returns parsed elevation in meters.</summary>
        public async Task<double> FetchPvgisElevationAsync(
            double lat,
            double lon,
            CancellationToken cancellationToken = default,
            ProgressSession? progress = null)
        {
            ValidateCoordinate(lat, lon);
            string url = string.Format(CultureInfo.InvariantCulture,
                "https://re.jrc.ec.europa.eu/api/v5_2/MRcalc?lat={0}&lon={1}&startyear=2020&endyear=2020&outputformat=json",
                lat, lon);
            progress?.MarkNetworkRequest("PVGIS request");
            string json = await GetStringAsync(url, cancellationToken).ConfigureAwait(false);
            progress?.MarkNetworkResponse("PVGIS response");
            return ParsePvgisResponse(json);
        }

        private async Task<string> GetStringAsync(string url, CancellationToken cancellationToken)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // The body is read before checking the status so the error message can include what
            // the service returned.
            string body = response.Content == null
                ? string.Empty
                : await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                throw BuildHttpRequestException(response.StatusCode, response.ReasonPhrase, body, url);
            }

            return body;
        }

        private static HttpRequestException BuildHttpRequestException(
            HttpStatusCode statusCode,
            string? reasonPhrase,
            string body,
            string url)
        {
            // Bodies are trimmed and cut to 500 characters so an HTML error page cannot flood the
            // message.
            string bodyPreview = string.IsNullOrWhiteSpace(body)
                ? "empty response body"
                : Truncate(body.Trim(), 500);
            string message = string.Format(
                CultureInfo.InvariantCulture,
                "HTTP {0} {1} from terrain service. Response: {2}. Request: {3}",
                (int)statusCode,
                string.IsNullOrWhiteSpace(reasonPhrase) ? statusCode.ToString() : reasonPhrase,
                bodyPreview,
                url);
            // The numeric status is stored in Data under HttpStatusCodeKey so IsTransient can
            // classify the error without parsing text.
            return new HttpRequestException(message)
            {
                Data = { [HttpStatusCodeKey] = (int)statusCode },
            };
        }

        private static string Truncate(string value, int maxLength)
        {
            // Strings at or under the limit are returned unchanged; longer ones get "..."
            // appended, so the result can be maxLength + 3 long.
            if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
                return value ?? string.Empty;
            return value.Substring(0, maxLength) + "...";
        }

        private static void ValidateCoordinate(double lat, double lon)
        {
            // NaN and infinity are checked explicitly because range comparisons alone are false
            // for NaN and would let it through.
            if (double.IsNaN(lat) || double.IsInfinity(lat) ||
                double.IsNaN(lon) || double.IsInfinity(lon) ||
                lat < -90 || lat > 90 || lon < -180 || lon > 180)
            {
                throw new ArgumentOutOfRangeException(nameof(lat), string.Format(
                    CultureInfo.InvariantCulture,
                    "LEAFTOPO generated an invalid terrain request coordinate ({0}, {1}). Check the selected site boundary and drawing units.",
                    lat,
                    lon));
            }
        }

        /// <summary>
        /// Parses the USGS EPQS JSON response and extracts the "value" field.
        /// The USGS API may return numeric or string values depending on endpoint version.
        /// </summary>
        public static double ParseUsgsResponse(string json)
        {
            var root = JObject.Parse(json);
            var valueToken = root["value"] ?? throw new InvalidOperationException("USGS EPQS response is missing the 'value' field.");

            // Quoted values are parsed with invariant culture so "100.5" reads the same on any
            // system locale.
            if (valueToken.Type == JTokenType.String)
                return double.Parse(valueToken.Value<string>()!, CultureInfo.InvariantCulture);

            return valueToken.Value<double>();
        }

        /// <summary>
        /// Parses the PVGIS MRcalc JSON response and extracts elevation from
        /// inputs.location.elevation.
        /// </summary>
        public static double ParsePvgisResponse(string json)
        {
            var root = JObject.Parse(json);
            // Null-conditional indexing turns a missing inputs or location object into the same
            // missing-field error as a missing elevation.
            var elevToken = root["inputs"]?["location"]?["elevation"]
                ?? throw new InvalidOperationException("PVGIS response is missing 'inputs.location.elevation'.");

            return elevToken.Value<double>();
        }
    }
}
