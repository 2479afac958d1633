// Stand-in for the maps proxy (the maker's maps server cannot be reached here): a small HTTP server on
// 127.0.0.1 with the endpoints SiteFromMapClient calls, each answer computed from one terrain file:
//   /maps/elevation?bbox=S,W,N,E&rows=R&cols=C   the heights of the terrain on that grid (row 0 south)
//   /maps/satellite?lat&lon&zoom&size=WxH&scale  a PNG of W*scale x H*scale pixels centred there, at the
//                                                client's metres per pixel, tinted by height and hill-shaded
//   /maps/tmy?lat&lon                            a clear-sky year for the site, as a TMY CSV
//   /maps/pvwatts?lat&lon&system_capacity&tilt&azimuth&losses   that year's yield on the tilted plane
// Every request must carry a Bearer token (any token: there is no account to check it against).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace MapsProxy
{
    public sealed class MapsServer : IDisposable
    {
        private readonly Terrain terrain;
        private readonly string source;
        private readonly HttpListener listener = new HttpListener();
        private readonly Task loop;

        private MapsServer(string terrainFile, double originLat, double originLon, int port)
        {
            terrain = new Terrain(terrainFile, originLat, originLon);
            source = "maps-proxy stand-in: clear sky over " + Path.GetFileName(terrainFile).Replace(',', ' ');
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            BaseUri = new Uri("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");
            listener.Prefixes.Add(BaseUri.ToString());
            listener.Start();
            loop = Task.Run(Serve);
        }

        public Uri BaseUri { get; }

        /// <summary>Serves the terrain of a LandXML file whose local origin lies at originLat, originLon (port 0: a free one).</summary>
        public static MapsServer Start(string terrainFile, double originLat, double originLon, int port = 0) => new MapsServer(terrainFile, originLat, originLon, port);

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
                _ = Task.Run(() =>
                {
                    try { Answer(context); }
                    catch (Exception e) { Send(context, 400, "text/plain", Encoding.UTF8.GetBytes(e.Message)); }
                });
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var q = context.Request.QueryString;
            if (!(context.Request.Headers["Authorization"] ?? "").StartsWith("Bearer ", StringComparison.Ordinal)) { Send(context, 401, "text/plain", Encoding.UTF8.GetBytes("Bearer token required")); return; }
            switch (context.Request.Url.AbsolutePath)
            {
                case "/maps/elevation":
                    var bbox = q["bbox"].Split(',').Select(Number).ToArray();
                    int rows = Int(q["rows"]), cols = Int(q["cols"]);
                    if (rows < 2 || cols < 2 || rows * (long)cols > 1000000) throw new ArgumentException("rows and cols must be 2 or more (at most 1e6 nodes)");
                    var grid = Enumerable.Range(0, rows).Select(r => Enumerable.Range(0, cols).Select(c =>
                        Math.Round(terrain.HeightAt(bbox[0] + r * (bbox[2] - bbox[0]) / (rows - 1), bbox[1] + c * (bbox[3] - bbox[1]) / (cols - 1)), 3)).ToArray()).ToArray();
                    Json(context, new { rows, cols, bbox = new { south = bbox[0], west = bbox[1], north = bbox[2], east = bbox[3] }, grid });
                    return;
                case "/maps/satellite":
                    var size = q["size"].Split('x').Select(Int).ToArray();
                    int scale = q["scale"] == null ? 1 : Int(q["scale"]);
                    Send(context, 200, "image/png", Satellite(Number(q["lat"]), Number(q["lon"]), Int(q["zoom"]), size[0] * scale, size[1] * scale, scale));
                    return;
                case "/maps/tmy":
                    Send(context, 200, "text/csv", Encoding.UTF8.GetBytes(Tmy(Number(q["lat"]), Number(q["lon"]))));
                    return;
                case "/maps/pvwatts":
                    Json(context, PvWatts(Number(q["lat"]), Number(q["lon"]), Number(q["system_capacity"]), Number(q["tilt"]), Number(q["azimuth"]), Number(q["losses"])));
                    return;
            }
            Send(context, 404, "text/plain", Encoding.UTF8.GetBytes("no such endpoint"));
        }

        /// <summary>Heights sampled every few pixels and interpolated between; colour from low green to
        /// high tan by the file's height range, shaded by a light from the north-west 45° up.</summary>
        private byte[] Satellite(double lat, double lon, int zoom, int width, int height, int scale)
        {
            if (width < 1 || height < 1 || width * (long)height > 16 * 1024 * 1024) throw new ArgumentException("size out of range");
            double mpp = 40_075_016.686 * Math.Cos(lat * Math.PI / 180.0) / Math.Pow(2.0, zoom + 8) / scale;
            var perDeg = Terrain.MetresPerDegree(lat);
            int step = Math.Max(1, (Math.Max(width, height) + 255) / 256), nx = (width - 1) / step + 2, ny = (height - 1) / step + 2;
            var z = new double[ny, nx];
            Parallel.For(0, ny, j =>
            {
                for (int i = 0; i < nx; i++)
                    z[j, i] = terrain.HeightAt(lat + (height / 2.0 - j * step - 0.5) * mpp / perDeg.lat, lon + (i * step + 0.5 - width / 2.0) * mpp / perDeg.lon);
            });
            var light = new[] { -0.5, 0.5, Math.Sqrt(0.5) };
            var shade = new double[ny, nx];
            for (int j = 0; j < ny; j++)
                for (int i = 0; i < nx; i++)
                {
                    double dzdx = (z[j, Math.Min(i + 1, nx - 1)] - z[j, Math.Max(i - 1, 0)]) / ((Math.Min(i + 1, nx - 1) - Math.Max(i - 1, 0)) * step * mpp);
                    double dzdy = (z[Math.Max(j - 1, 0), i] - z[Math.Min(j + 1, ny - 1), i]) / ((Math.Min(j + 1, ny - 1) - Math.Max(j - 1, 0)) * step * mpp);
                    shade[j, i] = (-dzdx * light[0] - dzdy * light[1] + light[2]) / Math.Sqrt(dzdx * dzdx + dzdy * dzdy + 1) / light[2];
                }
            double range = Math.Max(1e-9, terrain.MaxZ - terrain.MinZ);
            using (var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            {
                var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                var bytes = new byte[data.Stride * height];
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                    {
                        int i = x / step, j = y / step;
                        double tx = (double)(x % step) / step, ty = (double)(y % step) / step;
                        double h = Bilinear(z, i, j, tx, ty), s = Math.Max(0.35, Math.Min(1.4, Bilinear(shade, i, j, tx, ty)));
                        double t = Math.Max(0, Math.Min(1, (h - terrain.MinZ) / range));
                        int o = y * data.Stride + x * 3;
                        bytes[o + 2] = Channel((70 + 130 * t) * s);    // red
                        bytes[o + 1] = Channel((125 + 45 * t) * s);    // green
                        bytes[o] = Channel((60 + 60 * t) * s);         // blue
                    }
                Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);
                bitmap.UnlockBits(data);
                using (var png = new MemoryStream())
                {
                    bitmap.Save(png, ImageFormat.Png);
                    return png.ToArray();
                }
            }
        }

        private string Tmy(double lat, double lon)
        {
            double elevation = terrain.HeightAt(lat, lon);
            var csv = new StringBuilder();
            csv.Append("Source,Latitude,Longitude,Time Zone,Elevation\n");
            csv.Append(string.Format(CultureInfo.InvariantCulture, "{0},{1:R},{2:R},{3},{4:F1}\n", source, lat, lon, ClearSky.TimeZone(lon), elevation));
            csv.Append("Year,Month,Day,Hour,Minute,DNI,DHI,GHI\n");
            foreach (var h in ClearSky.Year8760(lat, lon, elevation))
                csv.Append(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4},{5},{6},{7}\n", h.Local.Year, h.Local.Month, h.Local.Day, h.Local.Hour, h.Local.Minute, h.Dni, h.Dhi, h.Ghi));
            return csv.ToString();
        }

        /// <summary>PVWatts' default system: the array's DC losses, a 96 % inverter sized at DC/1.2;
        /// plane-of-array light by the isotropic sky with ground albedo 0.2.</summary>
        private object PvWatts(double lat, double lon, double capacityKw, double tilt, double azimuth, double losses)
        {
            double elevation = terrain.HeightAt(lat, lon), t = tilt * Math.PI / 180.0;
            double[] ac = new double[12], dc = new double[12], poa = new double[12];
            foreach (var h in ClearSky.Year8760(lat, lon, elevation))
            {
                double z = h.ZenithDeg * Math.PI / 180.0;
                double cosAoi = Math.Cos(z) * Math.Cos(t) + Math.Sin(z) * Math.Sin(t) * Math.Cos((h.AzimuthDeg - azimuth) * Math.PI / 180.0);
                double light = h.Dni * Math.Max(0, cosAoi) + h.Dhi * (1 + Math.Cos(t)) / 2 + h.Ghi * 0.2 * (1 - Math.Cos(t)) / 2;
                // Each hour's DC energy here comes only from the plane-of-array light and the flat
                // loss percentage. PVWatts also models the cell temperature, which changes DC
                // output from hour to hour, and the reflection off the module cover at steep
                // angles of incidence. This stub models neither.
                double dcKwh = capacityKw * light / 1000.0 * (1 - losses / 100.0);
                int m = h.Local.Month - 1;
                poa[m] += light / 1000.0;
                dc[m] += dcKwh;
                // A flat 96 % applies at every load, clipped at the AC rating of DC/1.2. PVWatts
                // instead takes 96 % as the nominal efficiency and follows a part-load curve, so
                // its efficiency changes with the inverter's loading.
                ac[m] += Math.Min(dcKwh * 0.96, capacityKw / 1.2);
            }
            return new
            {
                outputs = new
                {
                    ac_annual = ac.Sum(), solrad_annual = poa.Sum() / 365.0,
                    capacity_factor = capacityKw > 0 ? ac.Sum() / (capacityKw * 8760.0) * 100.0 : 0.0,
                    ac_monthly = ac, poa_monthly = poa, dc_monthly = dc,
                },
                station_info = new { lat, lon, elev = elevation, city = "", state = "", weather_data_source = source },
            };
        }

        private static double Bilinear(double[,] g, int i, int j, double tx, double ty) =>
            (g[j, i] * (1 - tx) + g[j, i + 1] * tx) * (1 - ty) + (g[j + 1, i] * (1 - tx) + g[j + 1, i + 1] * tx) * ty;

        private static byte Channel(double value) => (byte)Math.Max(0, Math.Min(255, Math.Round(value)));
        private static double Number(string text) => double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        private static int Int(string text) => int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
        private static void Json(HttpListenerContext context, object value) => Send(context, 200, "application/json", new UTF8Encoding(false).GetBytes(JsonConvert.SerializeObject(value)));

        private static void Send(HttpListenerContext context, int status, string type, byte[] body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
