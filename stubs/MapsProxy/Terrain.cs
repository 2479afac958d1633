// Stand-in for the maps proxy (the maker's maps server cannot be reached here): the terrain it answers
// from, a LandXML surface read as the plug-in's own importer reads it (<P>northing easting elevation</P>),
// placed on the globe by the latitude and longitude of its local origin (x east, y north, metres).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace MapsProxy
{
    public sealed class Terrain
    {
        // The plug-in's spherical metres per degree (MapTileMath), so a bbox it builds maps back exactly.
        private const double MetresPerDegreeLat = 40_075_016.686 / 360.0;
        private readonly double originLat, originLon;
        private readonly List<double[]> points = new List<double[]>();      // x, y, z in metres
        private readonly List<double[][]> faces = new List<double[][]>();   // the TIN's triangles, when the file has <Faces>

        public Terrain(string landXmlFile, double originLat, double originLon)
        {
            this.originLat = originLat;
            this.originLon = originLon;
            var doc = XDocument.Load(landXmlFile);
            var unit = doc.Descendants().FirstOrDefault(e => e.Attribute("linearUnit") != null)?.Attribute("linearUnit").Value ?? "meter";
            double m = unit.StartsWith("USSurvey", StringComparison.OrdinalIgnoreCase) ? 1200.0 / 3937.0 : unit.IndexOf("foot", StringComparison.OrdinalIgnoreCase) >= 0 ? 0.3048 : 1.0;
            foreach (var surface in doc.Descendants().Where(e => e.Name.LocalName == "Surface"))
            {
                var byId = new Dictionary<string, double[]>();
                foreach (var p in surface.Descendants().Where(e => e.Name.LocalName == "P"))
                {
                    var v = ((string)p).Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(s => double.Parse(s, CultureInfo.InvariantCulture) * m).ToArray();
                    var point = new[] { v[1], v[0], v[2] };
                    points.Add(point);
                    byId[(string)p.Attribute("id") ?? points.Count.ToString(CultureInfo.InvariantCulture)] = point;
                }
                foreach (var f in surface.Descendants().Where(e => e.Name.LocalName == "F"))
                    faces.Add(((string)f).Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Take(3).Select(id => byId[id]).ToArray());
            }
            if (points.Count == 0) throw new ArgumentException("no surface points in " + landXmlFile);
            MinZ = points.Min(p => p[2]);
            MaxZ = points.Max(p => p[2]);
        }

        public double MinZ { get; }
        public double MaxZ { get; }

        /// <summary>Height in metres at a latitude and longitude.</summary>
        public double HeightAt(double lat, double lon) =>
            HeightAtLocal((lon - originLon) * MetresPerDegreeLat * Math.Cos(originLat * Math.PI / 180.0), (lat - originLat) * MetresPerDegreeLat);

        /// <summary>Inside a triangle of the TIN, the plane through its corners; outside it, the height of the
        /// nearest point of its edges. A file with points only: inverse-distance weighting of the points
        /// (power 2), as the plug-in resamples a LandXML surface.</summary>
        public double HeightAtLocal(double x, double y)
        {
            double best = double.MaxValue, edgeZ = 0;
            foreach (var t in faces)
            {
                double d = (t[1][1] - t[2][1]) * (t[0][0] - t[2][0]) + (t[2][0] - t[1][0]) * (t[0][1] - t[2][1]);
                if (Math.Abs(d) < 1e-12) continue;
                double a = ((t[1][1] - t[2][1]) * (x - t[2][0]) + (t[2][0] - t[1][0]) * (y - t[2][1])) / d;
                double b = ((t[2][1] - t[0][1]) * (x - t[2][0]) + (t[0][0] - t[2][0]) * (y - t[2][1])) / d;
                if (a >= -1e-9 && b >= -1e-9 && a + b <= 1 + 1e-9) return a * t[0][2] + b * t[1][2] + (1 - a - b) * t[2][2];
                for (int k = 0; k < 3; k++)
                {
                    double[] p = t[k], q = t[(k + 1) % 3];
                    double ex = q[0] - p[0], ey = q[1] - p[1];
                    double s = Math.Max(0, Math.Min(1, ((x - p[0]) * ex + (y - p[1]) * ey) / Math.Max(1e-12, ex * ex + ey * ey)));
                    double dist = (p[0] + s * ex - x) * (p[0] + s * ex - x) + (p[1] + s * ey - y) * (p[1] + s * ey - y);
                    if (dist < best) { best = dist; edgeZ = p[2] + s * (q[2] - p[2]); }
                }
            }
            if (best < double.MaxValue) return edgeZ;
            double sum = 0, weights = 0;
            foreach (var p in points)
            {
                double d2 = (p[0] - x) * (p[0] - x) + (p[1] - y) * (p[1] - y);
                if (d2 < 1e-12) return p[2];
                sum += p[2] / d2;
                weights += 1 / d2;
            }
            return sum / weights;
        }

        /// <summary>Metres per degree of latitude and of longitude at a latitude.</summary>
        public static (double lat, double lon) MetresPerDegree(double lat) => (MetresPerDegreeLat, MetresPerDegreeLat * Math.Cos(lat * Math.PI / 180.0));
    }
}
