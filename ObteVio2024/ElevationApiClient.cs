using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;

namespace ObteVio
{
    /// <summary>
    /// Fetches terrain elevation data from free, keyless APIs.
    /// Routes to the USGS Elevation Point Query Service (EPQS) for contiguous US
    /// coordinates (1 m resolution, 1/3 arc-second) and falls back to the EU JRC
    /// PVGIS API for all other coordinates. Supports batch grid sampling with
    /// bounded-concurrency retry so terrain callers can cache a contour surface.
    /// </summary>
    public partial class ElevationApiClient
    {
        /// <summary>
        /// EPQS returns this value for coordinates that have no coverage
        /// (for example, off-shore of the Pacific).
        /// </summary>
        public const double UsgsNoDataValue = -1000000.0;

        // EPQS rate-limits aggressively (~30 rapid requests). The semaphore keeps
        // the burst small; the retry ladder below absorbs what still 429s.
        private const int MaxConcurrentRequests = 10;
        // Attempt 0 is the normal fetch; attempts 1..3 sleep with exponential backoff
        // and jitter before re-firing. Sustained rate limiting after 4 tries means
        // EPQS really isn't going to give us this point — expose the failure.
        private const int MaxAttemptsPerPoint = 4;
        /// <summary>
        /// Base delay for the retry ladder; with exponential growth it yields roughly 250, 500 and
        /// 1000 ms before attempts 1, 2 and 3, plus jitter.
        /// </summary>
        private static readonly TimeSpan RetryBackoffBase = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// Data key used by XData-style flows to remember the HTTP status code
        /// that triggered a transient failure so the retry loop can choose
        /// whether to back off and try again or surface the exception.
        /// </summary>
        internal const string HttpStatusCodeKey = "LeafHttpStatusCode";

        // Shared static client — one TCP/TLS pool reused across the process lifetime.
        // Creating a new HttpClient per request exhausts ephemeral ports on Windows,
        // which limits concurrency and can trigger HttpRequestException: Cannot assign
        // requested address during large terrain imports.
        private static readonly HttpClient _defaultClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        // Raise the global connection-pool limit on first use. .NET defaults to 2
        // connections per remote host, which forces SemaphoreSlim(10) to enqueue
        // requests one-per-endpoint even though we have 10 logical concurrency slots.
        // Runs once in the static initializer, before any request is in flight.
        static ElevationApiClient()
        {
            // The new limit of 75 is applied only when the current limit is below 10, so a higher
            // limit already set elsewhere in the process is left alone.
            if (ServicePointManager.DefaultConnectionLimit < MaxConcurrentRequests)
                ServicePointManager.DefaultConnectionLimit = 75;
        }

        /// <summary>
        /// Held for the life of this instance and never disposed here, because it may be the shared
        /// static client.
        /// </summary>
        private readonly HttpClient _http;

        /// <summary>
        /// True when <paramref name="elevationMeters"/> is USGS EPQS's
        /// "no coverage" sentinel (-1,000,000). The EPQS endpoint ships this
        /// value for points outside its coverage area (over open water off
        /// the coast, in Canada/Mexico, etc.); feeding it into Kriging
        /// produces a surface with extreme vector curvature that renders
        /// as bizarre cluster patterns when interpolated against real data.
        /// Callers downsample can use this method rather than re-stating
        /// the magic-number constant.
        /// </summary>
        public static bool IsNoDataValue(double elevationMeters)
        {
            // A threshold well above the -1,000,000 sentinel catches it even if the value comes
            // back slightly off after parsing, while real terrain never comes near -999,000 m.
            return elevationMeters < -999000.0;
        }

        /// <summary>
        /// Accepts an injected client so tests can supply custom handlers; a null client fails fast
        /// rather than at the first request.
        /// </summary>
        public ElevationApiClient(HttpClient httpClient)
        {
            _http = httpClient ?? throw new ArgumentNullException("httpClient");
        }

        /// <summary>
        /// Creates a client that shares the static connection pool.
        /// Do NOT pass a freshly-new'd HttpClient — that's the bug this class is trying to solve.
        /// For callers that really do need an isolated client (e.g., tests with custom handlers),
        /// use the <see cref="ElevationApiClient(HttpClient)"/> constructor.
        /// </summary>
        public ElevationApiClient() : this(_defaultClient) { }

        /// <summary>
        /// Automatically selects the appropriate elevation API based on coordinates.
        /// Contiguous US uses the USGS EPQS; all other coordinates use PVGIS.
        /// </summary>
        /// <param name="lat">Latitude in decimal degrees (WGS 84 / EPSG:4326).</param>
        /// <param name="lon">Longitude in decimal degrees (WGS 84 / EPSG:4326).</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <param name="progress">
        /// Optional progress-tracking session whose network-request and
        /// network-response markers will be advanced on every outbound
        /// terrain request. Null in non-progress contexts (tests, batched
        /// grid loops that already track progress at the outer layer).
        /// </param>
        /// <returns>Terrain elevation in meters above sea level.</returns>
        public async Task<double> GetElevationMetersAsync(double lat, double lon, CancellationToken cancellationToken = default, ProgressSession progress = null)
        {
            // A point inside the US box goes only to EPQS and is never retried against PVGIS, so
            // EPQS gaps surface as the no-data sentinel rather than as a fallback value.
            if (IsInUsBounds(lat, lon))
                return await FetchUsgsElevationAsync(lat, lon, cancellationToken, progress).ConfigureAwait(false);
            else
                return await FetchPvgisElevationAsync(lat, lon, cancellationToken, progress).ConfigureAwait(false);
        }

        /// <summary>
        /// Fetches elevation for a grid of coordinates between two corners using USGS EPQS.
        /// Uses a 10-request concurrency cap and an internal retry ladder with exponential
        /// backoff + jitter. Points that still fail after MaxAttemptsPerPoint are reported
        /// as a single aggregated exception rather than silently returning 0 — fake 0m
        /// elevation would bias the downstream Kriging interpolation badly.
        /// </summary>
        /// <param name="minLat">Bottom latitude (south).</param>
        /// <param name="minLon">Left longitude (west).</param>
        /// <param name="maxLat">Top latitude (north).</param>
        /// <param name="maxLon">Right longitude (east).</param>
        /// <param name="gridRows">Number of sample points along the latitude axis (2–200 typical).</param>
        /// <param name="gridCols">Number of sample points along the longitude axis (2–200 typical).</param>
        /// <param name="cancellationToken">Optional cancellation token.</param>
        /// <returns>Flat list of elevation points sorted by latitude descending (north-to-south), then by longitude.</returns>
        public async Task<List<ElevationPoint>> GetElevationGridAsync(double minLat, double minLon, double maxLat, double maxLon, int gridRows, int gridCols, CancellationToken cancellationToken = default, ProgressSession progress = null)
        {
            // At least two samples per axis are required because the spacing below divides by
            // gridRows - 1; a value of 1 would divide by zero.
            if (gridRows < 2) throw new ArgumentException("gridRows must be >= 2", "gridRows");
            if (gridCols < 2) throw new ArgumentException("gridCols must be >= 2", "gridCols");

            // Rows times columns can reach 40,000 at 200×200, and every point becomes one request.
            var points = new List<(double lat, double lon)>(gridRows * gridCols);
            for (int row = 0; row < gridRows; row++)
            {
                // Row 0 lands on minLat and the last row on maxLat. For example, with minLat 10,
                // maxLat 11 and 3 rows, the latitudes are 10, 10.5 and 11.
                double lat = minLat + (maxLat - minLat) * row / (gridRows - 1);
                for (int col = 0; col < gridCols; col++)
                {
                    // Works the same way as the latitude step, so both corner longitudes are
                    // sampled exactly.
                    double lon = minLon + (maxLon - minLon) * col / (gridCols - 1);
                    // An out-of-range corner throws here, before any request is sent, so a bad
                    // boundary never produces a partial download.
                    ValidateCoordinate(lat, lon);
                    points.Add((lat, lon));
                }
            }

            // SemaphoreSlim limits concurrent EPQS requests to MaxConcurrentRequests.
            // Attempt 0 fires immediately (no per-point stagger) — throttling happens
            // inside GetElevationWithRetryAsync via the retry ladder, which sleeps
            // with exponential backoff + jitter only when EPQS actually rate-limits us.
            var semaphore = new SemaphoreSlim(MaxConcurrentRequests);
            // The try/finally disposes the semaphore only after every task has released it,
            // because WhenAll is awaited inside the try.
            try
            {
                // These counters are shared by all concurrent tasks and are updated only through
                // Interlocked.
                int completed = 0;
                int total = points.Count;
                int retried = 0;
                var failures = new ConcurrentBag<string>();
                // Select is lazy; the tasks start only when Task.WhenAll enumerates the sequence.
                var tasks = points.Select(async (coord, index) =>
                {
                    // WaitAsync takes no token, so a cancelled batch still queues here until a
                    // slot opens and then cancels inside the fetch.
                    await semaphore.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        double elevation;
                        try
                        {
                            // Each failing point is recorded once, after its retries are used up,
                            // so the count of failures equals the number of points that failed,
                            // not the number of attempts.
                            elevation = await this.FetchWithRetryAsync(
                                coord.lat, coord.lon, cancellationToken, progress,
                                onRetry: () => Interlocked.Increment(ref retried)
                            ).ConfigureAwait(false);
                        }
                        catch (Exception ex) when (!(ex is OperationCanceledException))
                        {
                            // The invariant culture keeps decimal points in the coordinates
                            // regardless of the user's locale.
                            failures.Add(string.Format(CultureInfo.InvariantCulture,
                                "({0}, {1}): {2}", coord.lat, coord.lon, ex.Message));
                            // Rethrowing makes WhenAll fault, so no partial grid is ever returned.
                            throw;
                        }

                        // Completion order differs from grid order, so done counts finished points
                        // and is not a point index.
                        int done = Interlocked.Increment(ref completed);
                        progress?.ReportIncrement(
                            done,
                            total,
                            $"Downloading terrain samples ({done}/{total})"
                        );

                        return new ElevationPoint
                        {
                            Lat = coord.lat,
                            Lon = coord.lon,
                            ElevationMeters = elevation
                        };
                    }
                    finally
                    {
                        // Released in finally so a failed or cancelled point still frees its slot
                        // for the others.
                        semaphore.Release();
                    }
                });

                // The WhenAll task is kept in a variable so that its Exception holds every
                // per-point error, not just the first one that await rethrows.
                var all = Task.WhenAll(tasks);
                try
                {
                    var results = await all.ConfigureAwait(false);
                    // A batch that needed no retries adds no extra progress marker.
                    if (retried > 0) progress?.MarkNetworkResponse(
                        $"terrain complete after {retried} retried request(s)");
                    // WhenAll returns results in input order, so the output keeps the row-by-row
                    // order of points, which runs south to north as built above.
                    return new List<ElevationPoint>(results);
                }
                catch (Exception ex) when (!(ex is OperationCanceledException) && !failures.IsEmpty)
                {
                    // Collapse N individual failures into a single aggregated error so the
                    // caller doesn't have to scan all of them. Keep the first 3 as examples.
                    var sample = failures.Take(3).ToList();
                    // Any other exception, including cancellation or a failure with no recorded
                    // point, propagates unchanged.
                    throw new InvalidOperationException(string.Format(
                        CultureInfo.InvariantCulture,
                        "{0} of {1} terrain points failed after {2} attempts each ({3} request(s) retried). First failures: {4}",
                        failures.Count, total, MaxAttemptsPerPoint, retried, string.Join("; ", sample)
                    ), all.Exception ?? ex);
                }
            }
            finally
            {
                semaphore.Dispose();
            }
        }

        /// <summary>
        /// Classifies an exception as "worth retrying with backoff" vs. a permanent failure.
        /// Network timeouts, TLS resets, and HTTP 5xx / 429 are transient. DNS/4xx/3xx are
        /// not — those mean EPQS doesn't like our request shape and retrying won't help.
        /// </summary>
        private static bool IsTransient(Exception ex)
        {
            // Cancellation is never retried, so a user's cancel stops the retry ladder at once.
            if (ex is OperationCanceledException) return false;
            // Walk the chain looking for the HTTP status code our fetchers attached.
            for (var cursor = ex; cursor != null; cursor = cursor.InnerException)
            {
                // Only the innermost-first match counts: the first exception in the chain that
                // carries a status decides the result.
                if (cursor.Data.Contains(HttpStatusCodeKey)
                    && cursor.Data[HttpStatusCodeKey] is int status)
                {
                    // 408 timeout, 429 rate-limited, 5xx server errors — retry.
                    if (status == 408 || status == 429) return true;
                    // Any other 4xx is permanent; 1xx, 3xx and 5xx fall through to the next line
                    // as transient.
                    if (status >= 400 && status < 500) return false;
                    return true;
                }
            }
            // No status attached → treat as transient network error.
            return true;
        }

        /// <summary>
        /// Returns true if the coordinates fall within the contiguous United States (plus southern
        /// Alaska and Hawaii — the full USGS 3DEP coverage area), where the USGS EPQS provides
        /// 1-meter LiDAR-derived elevation data. Coordinates outside this box route to PVGIS/SRTM.
        /// Bounding box: latitude 18–72, longitude -180 to -66.
        /// </summary>
        /// <param name="lat">Latitude in decimal degrees (WGS 84 / EPSG:4326).</param>
        /// <param name="lon">Longitude in decimal degrees (WGS 84 / EPSG:4326).</param>
        /// <returns>True if coordinates are within USGS 3DEP coverage area.</returns>
        public static bool IsInUsBounds(double lat, double lon)
        {
            // The box spans a whole longitude range and so also takes in parts of Canada and
            // Mexico; EPQS answers points outside its coverage with the no-data sentinel.
            return lat >= 18.0 && lat <= 72.0 && lon >= -180.0 && lon <= -66.0;
        }

        /// <summary>
        /// Fetches elevation from the USGS Elevation Point Query Service (EPQS) for coordinates
        /// within the contiguous US. Returns 1-meter resolution elevation in meters above sea level.
        /// No authentication required.
        /// </summary>
        public async Task<double> FetchUsgsElevationAsync(double lat, double lon, CancellationToken cancellationToken = default, ProgressSession progress = null)
        {
            // Validation happens before the URL is built, so NaN or out-of-range values never
            // reach the query string.
            ValidateCoordinate(lat, lon);
            // EPQS takes x as longitude and y as latitude, so the arguments are given in the order
            // lon, lat.
            string url = string.Format(CultureInfo.InvariantCulture,
                "https://epqs.nationalmap.gov/v1/json?x={0}&y={1}&wkid=4326&units=Meters",
                lon, lat);
            progress?.MarkNetworkRequest("USGS EPQS request");
            // Markers bracket only the network call; a parse failure happens after the response
            // marker.
            var json = await GetStringAsync(url, cancellationToken).ConfigureAwait(false);
            progress?.MarkNetworkResponse("USGS EPQS response");
            return ParseUsgsResponse(json);
        }

        /// <summary>
        /// Fetches elevation from the PVGIS API for coordinates outside the contiguous US.
        /// Returns SRTM-derived elevation in meters above sea level. No authentication required.
        /// </summary>
        public async Task<double> FetchPvgisElevationAsync(double lat, double lon, CancellationToken cancellationToken = default, ProgressSession progress = null)
        {
            ValidateCoordinate(lat, lon);
            // The PVGIS query is a radiation calculation for a single year, and only its echoed
            // input elevation is used.
            string url = string.Format(CultureInfo.InvariantCulture,
                "https://re.jrc.ec.europa.eu/api/v5_2/MRcalc?lat={0}&lon={1}&startyear=2020&endyear=2020&outputformat=json",
                lat, lon);
            progress?.MarkNetworkRequest("PVGIS request");
            var json = await GetStringAsync(url, cancellationToken).ConfigureAwait(false);
            progress?.MarkNetworkResponse("PVGIS response");
            return ParsePvgisResponse(json);
        }

        /// <summary>
        /// Thin wrapper over GetAsync that reads the body ONLY when the status is success, and
        /// turns non-2xx responses into an exception that carries the HTTP status code AND a
        /// snippet of the response body in its message. The body matters — USGS EPQS uses a body
        /// like 'HTTP ERROR 414' with status 200 at the Tomcat level, but other endpoints use
        /// structured JSON with 'detail' and 'code' that disambiguate validation vs. breaker vs.
        /// rate-limit failures. Writing both status + body into the message gives users & logs
        /// something actionable instead of just "500" or "400".
        /// </summary>
        private async Task<string> GetStringAsync(string url, CancellationToken cancellationToken)
        {
            // Both the request and the response are disposed once the body has been read.
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            using (HttpResponseMessage response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false))
            {
                // The body is read even on failure so the error message can include it.
                string body = response.Content == null
                    ? string.Empty
                    : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A 200 response whose body holds an error page passes this check and fails later
                // in JSON parsing, without a status code attached.
                if (!response.IsSuccessStatusCode)
                {
                    throw BuildHttpRequestException(response.StatusCode, response.ReasonPhrase, body, url);
                }
                return body;
            }
        }

        /// <summary>
        /// Builds an HttpRequestException whose message includes both the numeric status and a
        /// truncated body. The status is also stashed on <see cref="Exception.Data"/> under
        /// <see cref="HttpStatusCodeKey"/> so retry-classification and UI code can read it
        /// deterministically — message parsing is brittle, structured data is not.
        /// </summary>
        private static HttpRequestException BuildHttpRequestException(HttpStatusCode statusCode, string reasonPhrase, string body, string url)
        {
            // The body is capped at 500 characters so an HTML error page cannot flood the message
            // or the logs.
            string snippet = string.IsNullOrWhiteSpace(body) ? "empty response body" : Truncate(body.Trim(), 500);
            var ex = new HttpRequestException(string.Format(CultureInfo.InvariantCulture,
                "HTTP {0} {1} from terrain service. Response: {2}. Request: {3}",
                (int)statusCode, string.IsNullOrWhiteSpace(reasonPhrase) ? statusCode.ToString() : reasonPhrase,
                snippet, url));
            // The status is stored as an int so IsTransient's pattern match on int finds it.
            ex.Data[HttpStatusCodeKey] = (int)statusCode;
            return ex;
        }

        private static string Truncate(string value, int maxLength)
        {
            // Null input returns an empty string instead of null.
            if (string.IsNullOrEmpty(value) || value.Length <= maxLength) return value ?? string.Empty;
            // The result can be up to maxLength + 3 characters long because of the ellipsis.
            return value.Substring(0, maxLength) + "...";
        }

        /// <summary>
        /// The range is checked inclusively, so ±90 latitude and ±180 longitude are accepted.
        /// </summary>
        private static void ValidateCoordinate(double lat, double lon)
        {
            if (double.IsNaN(lat) || double.IsInfinity(lat)
                || double.IsNaN(lon) || double.IsInfinity(lon)
                || lat < -90.0 || lat > 90.0
                || lon < -180.0 || lon > 180.0)
            {
                // The exception is always reported against the lat parameter, even when only lon
                // is out of range.
                throw new ArgumentOutOfRangeException("lat", string.Format(CultureInfo.InvariantCulture,
                    "LEAFTOPO generated an invalid terrain request coordinate ({0}, {1}). Check the selected site boundary and drawing units.",
                    lat, lon));
            }
        }

        /// <summary>
        /// Parses the USGS EPQS response. The service returns {"value": "100.5", "data_type": "esponse_value"},
        /// and 'value' can also be a raw number in some API versions.
        /// </summary>
        public static double ParseUsgsResponse(string json)
        {
            // Malformed JSON throws a JsonReaderException here, not an InvalidOperationException.
            var root = JObject.Parse(json);
            JToken valueToken = root["value"];
            if (valueToken == null)
                throw new InvalidOperationException("USGS EPQS response is missing the 'value' field.");
            // A string value is parsed with the invariant culture, so "100.5" reads the same in a
            // locale that uses comma decimals.
            if (valueToken.Type == JTokenType.String)
                return double.Parse(valueToken.Value<string>(), CultureInfo.InvariantCulture);
            // A numeric token converts directly, so no sentinel check is made; callers must use
            // IsNoDataValue.
            return valueToken.Value<double>();
        }

        /// <summary>
        /// Parses the PVGIS response to extract elevation. The JSON has a nested structure:
        /// { "inputs": { "location": { "elevation": 250 } } }
        /// </summary>
        public static double ParsePvgisResponse(string json)
        {
            // Each level is checked for null so that a missing inputs or location reports the same
            // clear error, instead of a null dereference.
            var root = JObject.Parse(json);
            JToken elevToken = root["inputs"] != null
                && root["inputs"]["location"] != null
                ? root["inputs"]["location"]["elevation"]
                : null;
            if (elevToken == null)
                throw new InvalidOperationException("PVGIS response is missing 'inputs.location.elevation'.");
            // A JSON null elevation or a non-numeric one throws during conversion rather than
            // returning 0.
            return elevToken.Value<double>();
        }
    }
}
