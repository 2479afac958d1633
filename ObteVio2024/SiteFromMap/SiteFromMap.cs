/*
 * Fetches satellite imagery, elevation grids, LiDAR grids, PVWatts output and TMY weather text
 * from a maps proxy, and builds synthetic satellite and elevation results that need no network.
 * Each fetch first rejects a null or empty bearer token, builds its query with culture-invariant
 * round-trip numbers, and sends a GET with headers-only completion under a per-request
 * cancellation deadline. It then reads the body through ReadBoundedAsync, which caps the byte
 * count and turns deadline cancellation into a fetch-named message. JSON bodies are deserialised
 * with Newtonsoft.Json into the lowercase wire-format classes. Both static HttpClient instances
 * are shared by every client object; only the base URL belongs to an instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

// SiteFromMap: read-only HTTPS client for the maps proxy.
//
// Security guardrails:
//   - Every request to the proxy carries an Authorization: Bearer header
//     supplied by the caller.
//   - Query parameters are typed doubles or ints; the one string parameter is escaped.
namespace ObteVio.SiteFromMap
{
    /// <summary>
    /// HTTPS client for the maps proxy. Every call requires a Bearer token.
    /// </summary>
    public sealed class SiteFromMapClient
    {
        /// <summary>
        /// Fallback base URL, used when neither the constructor argument nor the environment
        /// variable holds a non-blank value.
        /// </summary>
        public const string BaseUrl =
            "https://maps-proxy.example";
        public const string BaseUrlEnvironmentVariable =
            "LEAF_MAPS_PROXY_BASE_URL";

        // Captured once per process.
        private static readonly TimeSpan SharedTimeout =
            TimeSpan.FromMinutes(2);
        // The LiDAR fetch gets a longer deadline than the other proxy calls.
        private static readonly TimeSpan LidarTimeout =
            TimeSpan.FromMinutes(5);
        // Each request additionally owns a CancellationTokenSource set to the same
        // deadline, so a body that stalls mid-read surfaces as a fetch-specific
        // "did not arrive within the deadline" message.
        private static readonly HttpClient SharedClient = new HttpClient
        {
            Timeout = SharedTimeout
        };
        /// <summary>
        /// A separate client is needed because HttpClient.Timeout is set per client instance, and
        /// the LiDAR call needs the longer limit.
        /// </summary>
        private static readonly HttpClient LidarClient = new HttpClient
        {
            Timeout = LidarTimeout
        };
        /// <summary>
        /// 64 MiB (67,108,864 bytes); it bounds the satellite PNG and the LiDAR JSON body.
        /// </summary>
        private const long BinaryResponseMaxBytes = 64L * 1024L * 1024L;
        /// <summary>
        /// 16 MiB (16,777,216 bytes); it bounds the elevation, PVWatts and TMY bodies and satellite
        /// error bodies.
        /// </summary>
        private const long TextResponseMaxBytes = 16L * 1024L * 1024L;

        /// <summary>
        /// Already normalised, with no surrounding whitespace and no trailing slash, so appending
        /// "/maps/..." yields exactly one separator.
        /// </summary>
        private readonly string _baseUrl;

        /// <summary>
        /// Precedence is the non-blank argument, then the environment variable, then the BaseUrl
        /// constant; both branches pass through NormalizeBaseUrl, which returns an
        /// already-normalised value unchanged.
        /// </summary>
        public SiteFromMapClient(string baseUrl = null)
        {
            _baseUrl = NormalizeBaseUrl(
                string.IsNullOrWhiteSpace(baseUrl)
                    ? ResolveBaseUrlFromEnvironment()
                    : baseUrl);
        }

        public string EffectiveBaseUrl { get { return _baseUrl; } }

        /// <summary>
        /// Static, so callers can preview the URL a default-constructed client would use.
        /// </summary>
        public static string ResolveBaseUrlFromEnvironment()
        {
            string env = Environment.GetEnvironmentVariable(BaseUrlEnvironmentVariable);
            if (!string.IsNullOrWhiteSpace(env))
            {
                return NormalizeBaseUrl(env);
            }
            return BaseUrl;
        }

        /// <summary>
        /// Bearer fetch for /maps/satellite. Query: lat, lon, zoom, size=WXH, scale.
        ///
        /// The response body is read into memory under the same Content-Length bound
        /// and deadline that the other fetches use.
        /// </summary>
        public async Task<SatelliteResult> FetchSatelliteAsync(
            double lat, double lon, int zoom, int widthPx, int heightPx, int scale,
            string bearerToken)
        {
            // The token check comes before any URL building or network work, so a missing token
            // costs no request.
            if (string.IsNullOrEmpty(bearerToken))
            {
                throw new InvalidOperationException(
                    "SiteFromMap requires a Bearer auth token. Run LEAFLOGIN first.");
            }

            // D formats the coordinates with round-trip precision, and the invariant culture keeps
            // decimal commas out of the query in every locale.
            string url = string.Format(
                CultureInfo.InvariantCulture,
                "{0}/maps/satellite?lat={1}&lon={2}&zoom={3}",
                _baseUrl, D(lat), D(lon), zoom)
                + string.Format(CultureInfo.InvariantCulture,
                    "&size={0}x{1}&scale={2}",
                    widthPx, heightPx, scale);

            // The request message and timeout source are disposed after the response, in reverse
            // order of the using statements.
            using (var timeoutCts = new System.Threading.CancellationTokenSource())
            using (var msg = new HttpRequestMessage(HttpMethod.Get, url))
            {
                // The countdown starts before sending, so it covers waiting for headers and
                // reading the body; HttpClient.Timeout separately limits the SendAsync call.
                timeoutCts.CancelAfter(SharedTimeout);
                msg.Headers.Authorization =
                    new AuthenticationHeaderValue("Bearer", bearerToken);
                // ResponseHeadersRead returns as soon as headers arrive, leaving the body unread
                // so ReadBoundedAsync can enforce the size bound itself.
                using (var resp = await SharedClient
                    .SendAsync(
                        msg,
                        HttpCompletionOption.ResponseHeadersRead,
                        timeoutCts.Token)
                    .ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode)
                    {
                        // The error body is read under the text bound and copied into the
                        // exception message.
                        string body = await ReadBoundedStringAsync(
                            resp,
                            TextResponseMaxBytes,
                            timeoutCts.Token,
                            "Satellite",
                            deadline: SharedTimeout)
                            .ConfigureAwait(false);
                        throw new Exception(string.Format(CultureInfo.InvariantCulture,
                            "Satellite fetch failed: {0} {1} - {2}",
                            (int)resp.StatusCode, resp.StatusCode, body));
                    }
                    byte[] png = await ReadBoundedAsync(
                        resp,
                        BinaryResponseMaxBytes,
                        timeoutCts.Token,
                        "Satellite",
                        deadline: SharedTimeout)
                        .ConfigureAwait(false);

                    // Scale multiplies the pixel count while covering the same ground, so each
                    // pixel spans 1/scale as many metres; at scale 2 it halves.
                    double metersPerPixel = MapTileMath.MetersPerPixel(lat, zoom) / scale;
                    // Requested size times scale is the fallback; for example, 640x400 at scale 2
                    // gives 1280x800 unless the PNG header reports otherwise.
                    int pxW = widthPx * scale;
                    int pxH = heightPx * scale;
                    TryReadPngSize(png, ref pxW, ref pxH);

                    return new SatelliteResult
                    {
                        PngBytes = png,
                        PixelsWide = pxW,
                        PixelsHigh = pxH,
                        MetersPerPixel = metersPerPixel,
                        CenterLat = lat,
                        CenterLon = lon,
                        Zoom = zoom,
                    };
                }
            }
        }

        /// <summary>
        /// Bearer fetch for /maps/elevation: bbox=S,W,N,E&rows=N&cols=M.
        ///
        /// The body is read into memory through ReadBoundedAsync before
        /// deserialisation. A declared length above TextResponseMaxBytes (16 MB)
        /// throws before a single body byte is read; the deadline cancels a
        /// response that stalls mid-body.
        /// </summary>
        public async Task<ElevationResult> FetchElevationAsync(
            double south, double west, double north, double east, int rows, int cols,
            string bearerToken)
        {
            if (string.IsNullOrEmpty(bearerToken))
            {
                throw new InvalidOperationException(
                    "SiteFromMap requires a Bearer auth token. Run LEAFLOGIN first.");
            }
            // All four edges go in one comma-separated bbox value in south, west, north, east
            // order.
            string url = _baseUrl + "/maps/elevation"
                + "?bbox=" + D(south) + "," + D(west) + "," + D(north) + "," + D(east)
                + string.Format(CultureInfo.InvariantCulture, "&rows={0}&cols={1}", rows, cols);
            using (var timeoutCts = new System.Threading.CancellationTokenSource())
            using (var msg = new HttpRequestMessage(HttpMethod.Get, url))
            {
                timeoutCts.CancelAfter(SharedTimeout);
                msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
                using (var resp = await SharedClient
                    .SendAsync(
                        msg,
                        HttpCompletionOption.ResponseHeadersRead,
                        timeoutCts.Token)
                    .ConfigureAwait(false))
                {
                    // The body is read before the status check, so success and failure share one
                    // bounded read and the failure message can include the body.
                    string body = await ReadBoundedStringAsync(
                        resp,
                        TextResponseMaxBytes,
                        timeoutCts.Token,
                        "Elevation",
                        deadline: SharedTimeout)
                        .ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode)
                    {
                        throw new Exception(string.Format(CultureInfo.InvariantCulture,
                            "Elevation fetch failed: {0} {1} - {2}",
                            (int)resp.StatusCode, resp.StatusCode, body));
                    }
                    // Deserialisation maps JSON keys onto the lowercase property names of
                    // ElevationResult.
                    return (ElevationResult)Newtonsoft.Json.JsonConvert.DeserializeObject(
                        body, typeof(ElevationResult));
                }
            }
        }

        /// <summary>
        /// Bearer fetch for /maps/elevation-lidar. The body carries a DTM grid and,
        /// depending on kind, a DSM grid.
        /// </summary>
        public async Task<LidarResult> FetchLidarAsync(
            double south, double west, double north, double east, int rows, int cols,
            string kind, string bearerToken)
        {
            if (string.IsNullOrEmpty(bearerToken))
            {
                throw new InvalidOperationException(
                    "SiteFromMap requires a Bearer auth token. Run LEAFLOGIN first.");
            }
            // Unlike the elevation call, the edges go out as separate parameters; kind is the one
            // escaped string, and null becomes an empty value.
            string url = _baseUrl + "/maps/elevation-lidar"
                + "?south=" + D(south) + "&west=" + D(west)
                + string.Format(CultureInfo.InvariantCulture,
                    "&north={0}&east={1}&rows={2}&cols={3}",
                    D(north), D(east), rows, cols)
                + "&kind=" + Uri.EscapeDataString(kind ?? "");
            using (var timeoutCts = new System.Threading.CancellationTokenSource())
            using (var msg = new HttpRequestMessage(HttpMethod.Get, url))
            {
                // The five-minute LiDAR deadline matches LidarClient's timeout and is passed below
                // for the timeout message.
                timeoutCts.CancelAfter(LidarTimeout);
                msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
                using (var resp = await LidarClient
                    .SendAsync(
                        msg,
                        HttpCompletionOption.ResponseHeadersRead,
                        timeoutCts.Token)
                    .ConfigureAwait(false))
                {
                    // LiDAR text uses the 64 MiB bound rather than the 16 MiB text bound.
                    string body = await ReadBoundedStringAsync(
                        resp,
                        BinaryResponseMaxBytes,
                        timeoutCts.Token,
                        "Lidar",
                        deadline: LidarTimeout)
                        .ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode)
                    {
                        throw new Exception(string.Format(CultureInfo.InvariantCulture,
                            "Lidar fetch failed: {0} {1} - {2}",
                            (int)resp.StatusCode, resp.StatusCode, body));
                    }
                    return (LidarResult)Newtonsoft.Json.JsonConvert.DeserializeObject(
                        body, typeof(LidarResult));
                }
            }
        }

        /// <summary>
        /// Bearer fetch for /maps/pvwatts with
        /// lat/lon/system_capacity/tilt/azimuth/losses.
        /// </summary>
        public async Task<PvWattsResult> FetchPvWattsAsync(
            double lat, double lon, double systemCapacityKw,
            double tiltDeg, double azimuthDeg, double lossesPct,
            string bearerToken)
        {
            if (string.IsNullOrEmpty(bearerToken))
            {
                throw new InvalidOperationException(
                    "PVWatts fetch requires a Bearer auth token. Run LEAFLOGIN first.");
            }
            // Every numeric parameter goes through D, so tilt, azimuth and losses keep full
            // round-trip precision.
            string url = _baseUrl + "/maps/pvwatts?lat=" + D(lat) + "&lon=" + D(lon)
                + "&system_capacity=" + D(systemCapacityKw)
                + "&tilt=" + D(tiltDeg)
                + "&azimuth=" + D(azimuthDeg)
                + "&losses=" + D(lossesPct);
            using (var timeoutCts = new System.Threading.CancellationTokenSource())
            using (var msg = new HttpRequestMessage(HttpMethod.Get, url))
            {
                timeoutCts.CancelAfter(SharedTimeout);
                msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
                using (var resp = await SharedClient
                    .SendAsync(
                        msg,
                        HttpCompletionOption.ResponseHeadersRead,
                        timeoutCts.Token)
                    .ConfigureAwait(false))
                {
                    string body = await ReadBoundedStringAsync(
                        resp,
                        TextResponseMaxBytes,
                        timeoutCts.Token,
                        "PVWatts",
                        deadline: SharedTimeout)
                        .ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode)
                    {
                        throw new Exception(string.Format(CultureInfo.InvariantCulture,
                            "PVWatts fetch failed: {0} {1} - {2}",
                            (int)resp.StatusCode, resp.StatusCode, body));
                    }
                    return (PvWattsResult)Newtonsoft.Json.JsonConvert.DeserializeObject(
                        body, typeof(PvWattsResult));
                }
            }
        }

        /// <summary>
        /// Bearer fetch for /maps/tmy. Returns the weather text as delivered;
        /// callers parse it directly.
        /// </summary>
        public async Task<string> FetchTmyAsync(
            double lat, double lon,
            string bearerToken)
        {
            if (string.IsNullOrEmpty(bearerToken))
            {
                throw new InvalidOperationException(
                    "TMY fetch requires a Bearer auth token. Run LEAFLOGIN first.");
            }
            string url = _baseUrl + "/maps/tmy?lat=" + D(lat) + "&lon=" + D(lon);
            using (var timeoutCts = new System.Threading.CancellationTokenSource())
            using (var msg = new HttpRequestMessage(HttpMethod.Get, url))
            {
                timeoutCts.CancelAfter(SharedTimeout);
                msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
                using (var resp = await SharedClient
                    .SendAsync(
                        msg,
                        HttpCompletionOption.ResponseHeadersRead,
                        timeoutCts.Token)
                    .ConfigureAwait(false))
                {
                    string body = await ReadBoundedStringAsync(
                        resp,
                        TextResponseMaxBytes,
                        timeoutCts.Token,
                        "TMY",
                        deadline: SharedTimeout)
                        .ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode)
                    {
                        throw new Exception(string.Format(CultureInfo.InvariantCulture,
                            "TMY fetch failed: {0} {1} - {2}",
                            (int)resp.StatusCode, resp.StatusCode, body));
                    }
                    // The body is returned undecoded beyond charset conversion; callers parse the
                    // text themselves.
                    return body;
                }
            }
        }

        /// <summary>
        /// Buffers the whole body into memory in chunks, checking the declared length first and the
        /// running total after every read. Cancellation of ct, normally from the caller's
        /// CancelAfter, becomes an OperationCanceledException that names the fetch and its deadline
        /// in seconds.
        /// </summary>
        internal static async Task<byte[]> ReadBoundedAsync(
            HttpResponseMessage response, long maxBytes,
            System.Threading.CancellationToken ct,
            string fetchName = "SiteFromMap", TimeSpan? deadline = null)
        {
            // Zero is allowed and accepts only an empty body.
            if (maxBytes < 0)
            {
                throw new ArgumentOutOfRangeException("maxBytes");
            }
            // The filter rewrites an exception only when ct has actually fired and it is a
            // dispose, IO or cancel exception; size-bound failures and every other error propagate
            // unchanged.
            try
            {
                ct.ThrowIfCancellationRequested();
                // A response without Content-Length, such as a chunked one, skips this early check
                // and relies on the running total below.
                long? declaredLength = response.Content.Headers.ContentLength;
                if (declaredLength.HasValue && declaredLength.Value > maxBytes)
                {
                    throw new Exception(string.Format(CultureInfo.InvariantCulture,
                        "{0} fetch failed: response size {1} bytes exceeds bound {2} bytes.",
                        fetchName, declaredLength.Value, maxBytes));
                }

                // Disposing the response on cancellation breaks a read that is blocked on a stream
                // that ignores the token; the registration ends when this block exits.
                using (ct.Register(() => response.Dispose()))
                using (Stream stream =
                    await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var buffer = new MemoryStream())
                {
                    // 81,920 bytes per read.
                    byte[] chunk = new byte[81920];
                    long total = 0;
                    while (true)
                    {
                        ct.ThrowIfCancellationRequested();
                        int read = await stream.ReadAsync(
                            chunk, 0, chunk.Length, ct).ConfigureAwait(false);
                        // Checking again after the read keeps data that arrived as the deadline
                        // fired from being returned as a complete body.
                        ct.ThrowIfCancellationRequested();
                        if (read == 0)
                        {
                            return buffer.ToArray();
                        }
                        // The total is checked before writing, so the buffer never holds more than
                        // maxBytes; with a 16 MiB bound, one byte over throws on the chunk that
                        // crosses it.
                        total += read;
                        if (total > maxBytes)
                        {
                            throw new Exception(string.Format(CultureInfo.InvariantCulture,
                                "{0} fetch failed: response size {1} bytes exceeds bound {2} bytes.",
                                fetchName, total, maxBytes));
                        }
                        buffer.Write(chunk, 0, read);
                    }
                }
            }
            catch (Exception ex)
                when (ct.IsCancellationRequested
                    && (ex is ObjectDisposedException
                        || ex is IOException
                        || ex is OperationCanceledException))
            {
                // A null deadline reports SharedTimeout; the format drops trailing zeros, so two
                // minutes reads "120" and the LiDAR deadline "300".
                throw new OperationCanceledException(
                    fetchName + " fetch failed: response body did not arrive within the deadline of " +
                    (deadline ?? SharedTimeout).TotalSeconds.ToString("0.#######", CultureInfo.InvariantCulture) +
                    " seconds.",
                    ex,
                    ct);
            }
        }

        /// <summary>
        /// Applies the same byte bound, then decodes the text.
        /// </summary>
        private static async Task<string> ReadBoundedStringAsync(
            HttpResponseMessage response, long maxBytes,
            System.Threading.CancellationToken ct,
            string fetchName, TimeSpan deadline)
        {
            byte[] bytes = await ReadBoundedAsync(
                response, maxBytes, ct, fetchName, deadline).ConfigureAwait(false);
            using (var content = new ByteArrayContent(bytes))
            {
                // Copying the original Content-Type lets ReadAsStringAsync choose the encoding
                // from the response's charset rather than a default.
                content.Headers.ContentType = response.Content.Headers.ContentType;
                return await content.ReadAsStringAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Synthetic counterpart to FetchSatelliteAsync. Returns a gray
        /// checkerboard PNG so the overlay has something to draw on
        /// without network access.
        /// </summary>
        public SatelliteResult SimulateSatellite(
            double lat, double lon, int zoom, int widthPx, int heightPx, int scale)
        {
            // Pixel size matches FetchSatelliteAsync's fallback, and the checkerboard tiles are 64
            // pixels square.
            int pxW = widthPx * scale;
            int pxH = heightPx * scale;
            byte[] png = SyntheticPng.Checkerboard(pxW, pxH, 64);
            return new SatelliteResult
            {
                PngBytes = png,
                PixelsWide = pxW,
                PixelsHigh = pxH,
                MetersPerPixel = MapTileMath.MetersPerPixel(lat, zoom) / scale,
                CenterLat = lat,
                CenterLon = lon,
                Zoom = zoom,
            };
        }

        /// <summary>
        /// Synthetic counterpart to FetchElevationAsync. A gentle west-to-east
        /// ramp with the requested bbox echoed back.
        /// </summary>
        public ElevationResult SimulateElevation(
            double south, double west, double north, double east,
            int rows, int cols)
        {
            // Every row is identical because each value depends only on the column; with cols=4 a
            // row is 0, 0.01, 0.02, 0.03.
            double[][] grid = new double[rows][];
            for (int r = 0; r < rows; r++)
            {
                grid[r] = new double[cols];
                for (int c = 0; c < cols; c++)
                {
                    grid[r][c] = 0.01 * c;
                }
            }
            return new ElevationResult
            {
                rows = rows,
                cols = cols,
                bbox = new BoundingBox
                {
                    south = south,
                    west = west,
                    north = north,
                    east = east,
                },
                grid = grid,
            };
        }

        /// <summary>
        /// "R" produces a string that parses back to the same double, and the invariant culture
        /// keeps the decimal point a dot.
        /// </summary>
        private static string D(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Surrounding whitespace and every trailing slash are removed, so "x//" and "x" give the
        /// same base.
        /// </summary>
        private static string NormalizeBaseUrl(string baseUrl)
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                return BaseUrl;
            }
            return baseUrl.Trim().TrimEnd('/');
        }

        // Read width/height out of the PNG IHDR so the locator knows the
        // resolution the server actually delivered. Falls back to the request size.
        private static void TryReadPngSize(byte[] png, ref int width, ref int height)
        {
            // Twenty-four bytes is the minimum that holds the 8-byte signature, the first chunk's
            // 4-byte length and 4-byte type, and the 4-byte width and height.
            if (png == null || png.Length < 24)
            {
                return;
            }
            // Only the first four signature bytes are compared; any mismatch keeps the
            // request-based fallback size.
            if (png[0] != 0x89 || png[1] != 0x50 || png[2] != 0x4E || png[3] != 0x47)
            {
                return;
            }
            // Offsets 12 to 15 hold the first chunk's type in the PNG layout; the width and height
            // are read only when it matches.
            if (png[12] != 0x49 || png[13] != 0x48 || png[14] != 0x44 || png[15] != 0x52)
            {
                return;
            }
            // Width sits at offset 16 and height at 20, stored big-endian as PNG requires.
            width = ReadBigEndianInt32(png, 16);
            height = ReadBigEndianInt32(png, 20);
        }

        /// <summary>
        /// Combines four bytes most significant first.
        /// </summary>
        private static int ReadBigEndianInt32(byte[] bytes, int offset)
        {
            return (bytes[offset] << 24) | (bytes[offset + 1] << 16)
                 | (bytes[offset + 2] << 8) | bytes[offset + 3];
        }
    }

    /// <summary>
    /// Result of a /maps/satellite round trip: the PNG plus the
    /// Web-Mercator scale of the request.
    /// </summary>
    public class SatelliteResult
    {
        public byte[] PngBytes { get; set; }
        /// <summary>
        /// This and PixelsHigh come from the PNG header when readable, otherwise from the requested
        /// size times scale.
        /// </summary>
        public int PixelsWide { get; set; }
        public int PixelsHigh { get; set; }
        /// <summary>metres per pixel at the centre of the request</summary>
        public double MetersPerPixel { get; set; }
        public double CenterLat { get; set; }
        public double CenterLon { get; set; }
        public int Zoom { get; set; }
    }

    /// <summary>
    /// /maps/elevation response shape. The field names (rows,
    /// cols, bbox.{south,west,north,east}, grid[row][col]) are the wire-format
    /// contract.
    /// </summary>
    public class ElevationResult
    {
        /// <summary>
        /// The lowercase names must match the JSON keys, because deserialisation binds by name.
        /// </summary>
        public int rows { get; set; }
        public int cols { get; set; }
        public BoundingBox bbox { get; set; }
        public double[][] grid { get; set; }
    }

    /// <summary>
    /// /maps/elevation-lidar response. DTM is bare-earth; DSM is the surface.
    /// Both grids share the requested rows,cols.
    /// </summary>
    public class LidarResult
    {
        public int rows { get; set; }
        public int cols { get; set; }
        public BoundingBox bbox { get; set; }
        public double[][] dtm { get; set; }
        public double[][] dsm { get; set; }
        public string dtm_source { get; set; }
        public string dsm_source { get; set; }
        /// <summary>
        /// Left as an untyped dictionary, so values come back as whatever Newtonsoft.Json produces
        /// for each JSON value.
        /// </summary>
        public Dictionary<string, object> stats { get; set; }
    }

    /// <summary>
    /// /maps/pvwatts response: the annual scalars, the monthly series
    /// (Jan..Dec) and the station info.
    /// </summary>
    public class PvWattsResult
    {
        public PvWattsOutputs outputs { get; set; }
        public PvWattsStation station_info { get; set; }
    }

    public class PvWattsOutputs
    {
        public double ac_annual { get; set; }
        public double solrad_annual { get; set; }
        public double capacity_factor { get; set; }
        public double[] ac_monthly { get; set; }
        public double[] poa_monthly { get; set; }
        public double[] dc_monthly { get; set; }
    }

    public class PvWattsStation
    {
        public double lat { get; set; }
        public double lon { get; set; }
        public double elev { get; set; }
        public string city { get; set; }
        public string state { get; set; }
        public string weather_data_source { get; set; }
    }

    /// <summary>
    /// Geographic bounding box.
    /// </summary>
    public class BoundingBox
    {
        public double south { get; set; }
        public double west { get; set; }
        public double north { get; set; }
        public double east { get; set; }
    }

    /// <summary>
    /// Hand-rolled PNG encoder used by the simulate path so it still produces
    /// a usable overlay.
    /// </summary>
    public static class SyntheticPng
    {
        /// <summary>
        /// Every PNG begins with this fixed 8-byte signature; Checkerboard writes it first.
        /// </summary>
        private static readonly byte[] PngSig = new byte[]
        {
            0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A
        };

        // Cached CRC-32 table. Built once per process; write-once.
        private static uint[] _crcTable;

        /// <summary>
        /// Produces an 8-bit grayscale image, one byte per pixel, as signature, IHDR, one IDAT and
        /// IEND.
        /// </summary>
        public static byte[] Checkerboard(int width, int height, int tilePx)
        {
            // Non-positive sizes throw before any buffer is built.
            if (width <= 0 || height <= 0 || tilePx <= 0)
            {
                throw new ArgumentOutOfRangeException();
            }

            using (MemoryStream raw = new MemoryStream())
            {
                // Each scanline gets a leading filter-type byte (0 = None)
                // followed by width pixels; PNG deflate stream then takes that
                // unfiltered buffer.
                for (int row = 0; row < height; row++)
                {
                    // Each scanline starts with its filter byte, so the raw buffer is height *
                    // (width + 1) bytes.
                    raw.WriteByte(0); // filter type 0 (None)
                    for (int col = 0; col < width; col++)
                    {
                        // Tile parity picks the shade: with tilePx 64, pixel (10,10) lands in tile
                        // sum 0 and is dark, while (70,10) lands in tile sum 1 and is light.
                        bool dark = ((col / tilePx) + (row / tilePx)) % 2 == 0;
                        raw.WriteByte(dark ? (byte)0x80 : (byte)0xA0);
                    }
                }

                // The whole image goes into a single IDAT chunk.
                byte[] idatPayload = ZlibCompress(raw.ToArray());

                using (MemoryStream png = new MemoryStream())
                {
                    png.Write(PngSig, 0, PngSig.Length);

                    // IHDR data is 13 bytes: 4-byte width, 4-byte height, then five single-byte
                    // fields.
                    using (MemoryStream ihdr = new MemoryStream())
                    {
                        WriteInt32BE(ihdr, width);
                        WriteInt32BE(ihdr, height);
                        ihdr.WriteByte(8); // bit depth
                        ihdr.WriteByte(0); // color type: grayscale
                        ihdr.WriteByte(0); // compression
                        ihdr.WriteByte(0); // filter
                        ihdr.WriteByte(0); // interlace
                        WriteChunk(png, "IHDR", ihdr.ToArray());
                    }

                    WriteChunk(png, "IDAT", idatPayload);
                    // IEND has no data but still carries a length, a type and a CRC.
                    WriteChunk(png, "IEND", new byte[0]);

                    return png.ToArray();
                }
            }
        }

        /// <summary>
        /// The length field counts only the data, while the CRC covers the type bytes and the data,
        /// not the length. Type must have at least four characters, each cast directly to a byte.
        /// </summary>
        private static void WriteChunk(Stream dest, string type, byte[] data)
        {
            WriteInt32BE(dest, data.Length);
            byte[] typeBytes = new byte[4];
            for (int i = 0; i < 4; i++)
            {
                typeBytes[i] = (byte)type[i];
            }
            dest.Write(typeBytes, 0, 4);
            dest.Write(data, 0, data.Length);
            uint crc = Crc32(typeBytes, data);
            WriteUInt32BE(dest, crc);
        }

        /// <summary>
        /// Writes most significant byte first, as PNG and zlib require.
        /// </summary>
        private static void WriteInt32BE(Stream s, int v)
        {
            s.WriteByte((byte)((v >> 24) & 0xFF));
            s.WriteByte((byte)((v >> 16) & 0xFF));
            s.WriteByte((byte)((v >> 8) & 0xFF));
            s.WriteByte((byte)(v & 0xFF));
        }

        private static void WriteUInt32BE(Stream s, uint v)
        {
            s.WriteByte((byte)((v >> 24) & 0xFF));
            s.WriteByte((byte)((v >> 16) & 0xFF));
            s.WriteByte((byte)((v >> 8) & 0xFF));
            s.WriteByte((byte)(v & 0xFF));
        }

        /// <summary>
        /// DeflateStream emits raw deflate without zlib framing, so this method adds the 2-byte
        /// header before it and the Adler-32 trailer after it.
        /// </summary>
        private static byte[] ZlibCompress(byte[] data)
        {
            using (MemoryStream all = new MemoryStream())
            {
                // 78 9C = RFC 1950 zlib header, default compression.
                all.WriteByte(0x78);
                all.WriteByte(0x9C);

                // Disposing the deflate stream flushes its final block before the trailer is
                // appended; leaveOpen keeps the outer stream writable.
                using (DeflateStream deflate =
                    new DeflateStream(all, CompressionLevel.Fastest, leaveOpen: true))
                {
                    deflate.Write(data, 0, data.Length);
                }

                // The checksum is computed over the uncompressed data and stored big-endian.
                uint adler = Adler32(data);
                WriteUInt32BE(all, adler);

                return all.ToArray();
            }
        }

        /// <summary>
        /// 65521 is the largest prime below 65536; reducing after every byte keeps both sums below
        /// it, so the uint never overflows. For the single byte 1, s1=2 and s2=2, giving
        /// 0x00020002.
        /// </summary>
        private static uint Adler32(byte[] data)
        {
            const uint mod = 65521;
            uint s1 = 1;
            uint s2 = 0;
            for (int i = 0; i < data.Length; i++)
            {
                s1 = (s1 + data[i]) % mod;
                s2 = (s2 + s1) % mod;
            }
            return (s2 << 16) | s1;
        }

        /// <summary>
        /// Standard CRC-32 with the reflected polynomial 0xEDB88320, as PNG chunks use; the
        /// 256-entry table is filled on the first call and reused afterwards.
        /// </summary>
        private static uint Crc32(byte[] type, byte[] data)
        {
            if (_crcTable == null)
            {
                _crcTable = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++)
                    {
                        c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    }
                    _crcTable[n] = c;
                }
            }

            // Starts from all ones, feeds the type bytes and then the data, and inverts at the
            // end, matching the span the chunk CRC must cover.
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in type)
            {
                crc = _crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
            foreach (byte b in data)
            {
                crc = _crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
            return crc ^ 0xFFFFFFFFu;
        }
    }
}
