/*
 * Turns named polygons into KML 2.2 text, with each polygon as a Placemark holding one outer
 * LinearRing inside a single Document. Callers either pass WGS84 degrees directly, or pass local
 * metre offsets that WriteKmlFromProjected converts to degrees around a centre point. That
 * conversion uses the same 111 km-per-degree scale and cosine-of-latitude longitude factor as
 * KmlBoundaryParser.ProjectEquirectangular. Both WriteKml overloads build the same XDocument and
 * differ only in whether the result goes to a string or a stream. Rings are closed on output by
 * repeating the first vertex when the last one differs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace ObteVio
{
    /// <summary>
    /// Longitude comes first, in the same lon,lat,alt order that KML coordinates use.
    /// </summary>
    public readonly struct KmlCoordinate
    {
        public readonly double LonDeg;
        public readonly double LatDeg;
        public readonly double AltitudeM;
        public KmlCoordinate(double lonDeg, double latDeg, double altitudeM)
        {
            LonDeg = lonDeg; LatDeg = latDeg; AltitudeM = altitudeM;
        }
    }

    public sealed class KmlPolygon
    {
        public string Name { get; }
        public IReadOnlyList<KmlCoordinate> Vertices { get; }
        public KmlPolygon(string name, IReadOnlyList<KmlCoordinate> vertices)
        {
            Name = name; Vertices = vertices;
        }
    }

    public static partial class KmlBoundaryExporter
    {
        private const string KmlNs = "http://www.opengis.net/kml/2.2";
        /// <summary>
        /// Taken as metres per degree of latitude; a degree of longitude is this value scaled by
        /// cos(latitude).
        /// </summary>
        private const double EarthMetresPerDegree = 111_000.0;

        /// <summary>
        /// Writing through StringWriterUtf8 makes the XML declaration say utf-8; a plain
        /// StringWriter reports UTF-16, and XmlWriter would copy that into the declaration.
        /// </summary>
        public static string WriteKml(IEnumerable<KmlPolygon> polygons, string documentName)
        {
            if (polygons == null) throw new ArgumentNullException(nameof(polygons));
            XDocument doc = BuildDocument(polygons, documentName);
            var sb = new StringBuilder();
            var settings = new XmlWriterSettings
            {
                Indent = true,
                OmitXmlDeclaration = false,
                Encoding = Encoding.UTF8,
            };
            using (var sw = new StringWriterUtf8(sb))
            using (var xw = XmlWriter.Create(sw, settings))
            {
                doc.Save(xw);
            }
            return sb.ToString();
        }

        /// <summary>
        /// UTF8Encoding(false) writes no byte-order mark. The XmlWriter is flushed on dispose, and
        /// because CloseOutput defaults to false, the caller's stream stays open.
        /// </summary>
        public static void WriteKml(IEnumerable<KmlPolygon> polygons, string documentName, Stream output)
        {
            if (polygons == null) throw new ArgumentNullException(nameof(polygons));
            if (output == null) throw new ArgumentNullException(nameof(output));
            XDocument doc = BuildDocument(polygons, documentName);
            var settings = new XmlWriterSettings
            {
                Indent = true,
                OmitXmlDeclaration = false,
                Encoding = new UTF8Encoding(false),
            };
            using (XmlWriter xw = XmlWriter.Create(output, settings))
            {
                doc.Save(xw);
            }
        }

        /// <summary>
        /// Example: with a centre latitude of 60°, metresPerDegLon is 111000·0.5 = 55,500. A vertex
        /// at X=555, Y=1110 then lands 0.01° east and 0.01° north of the centre. Altitude is always
        /// set to 0.
        /// </summary>
        public static string WriteKmlFromProjected(
            IEnumerable<(string Name, IReadOnlyList<KmlProjectedPoint> Vertices)> polygons,
            double centerLatDeg,
            double centerLonDeg,
            string documentName)
        {
            if (polygons == null) throw new ArgumentNullException(nameof(polygons));
            double centerLatRad = centerLatDeg * Math.PI / 180.0;
            double metresPerDegLon = EarthMetresPerDegree * Math.Cos(centerLatRad);
            // Stops a division by a near-zero metres-per-degree scale when the centre is at a
            // pole.
            if (Math.Abs(metresPerDegLon) < 1e-9)
                throw new ArgumentException("centerLatDeg too close to ±90° (pole) - longitude degenerate.", nameof(centerLatDeg));
            // Select is lazy, so vertices are only converted when BuildDocument enumerates them
            // inside WriteKml.
            IEnumerable<KmlPolygon> wgs = polygons.Select(p =>
            {
                var coords = new List<KmlCoordinate>(p.Vertices.Count);
                foreach (KmlProjectedPoint v in p.Vertices)
                {
                    double lon = centerLonDeg + v.X / metresPerDegLon;
                    double lat = centerLatDeg + v.Y / EarthMetresPerDegree;
                    coords.Add(new KmlCoordinate(lon, lat, 0.0));
                }
                return new KmlPolygon(p.Name, coords);
            });
            return WriteKml(wgs, documentName);
        }

        private static XDocument BuildDocument(IEnumerable<KmlPolygon> polygons, string documentName)
        {
            XNamespace ns = KmlNs;
            var doc = new XElement(ns + "Document");
            if (!string.IsNullOrEmpty(documentName))
                doc.Add(new XElement(ns + "name", documentName));
            foreach (KmlPolygon p in polygons)
            {
                // Null polygons are skipped without error, so they add no Placemark.
                if (p == null) continue;
                doc.Add(BuildPlacemark(ns, p));
            }
            return new XDocument(
                new XDeclaration("1.0", "utf-8", null),
                new XElement(ns + "kml", doc));
        }

        private static XElement BuildPlacemark(XNamespace ns, KmlPolygon poly)
        {
            string coords = FormatCoordinates(poly.Vertices);
            var pm = new XElement(ns + "Placemark");
            if (!string.IsNullOrEmpty(poly.Name))
                pm.Add(new XElement(ns + "name", poly.Name));
            pm.Add(new XElement(ns + "Polygon",
                new XElement(ns + "outerBoundaryIs",
                    new XElement(ns + "LinearRing",
                        new XElement(ns + "coordinates", coords)))));
            return pm;
        }

        /// <summary>
        /// Joins the coordinate tuples with single spaces. An empty or null list returns an empty
        /// string, which still gives an empty coordinates element. Example: open vertices A B C
        /// produce "A B C A".
        /// </summary>
        private static string FormatCoordinates(IReadOnlyList<KmlCoordinate> verts)
        {
            if (verts == null || verts.Count == 0) return string.Empty;
            var sb = new StringBuilder();
            // A one-vertex list never counts as closed, so its vertex is written twice.
            bool needAppendFirst = !IsClosed(verts);
            for (int i = 0; i < verts.Count; i++)
            {
                if (i > 0) sb.Append(' ');
                AppendTuple(sb, verts[i]);
            }
            if (needAppendFirst)
            {
                sb.Append(' ');
                AppendTuple(sb, verts[0]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Compares first and last vertex on all three components with a 1e-12 tolerance, which is
        /// stricter than the parser's 1e-9 lon/lat check.
        /// </summary>
        private static bool IsClosed(IReadOnlyList<KmlCoordinate> verts)
        {
            if (verts.Count < 2) return false;
            KmlCoordinate first = verts[0];
            KmlCoordinate last = verts[verts.Count - 1];
            return Math.Abs(first.LonDeg - last.LonDeg) < 1e-12
                && Math.Abs(first.LatDeg - last.LatDeg) < 1e-12
                && Math.Abs(first.AltitudeM - last.AltitudeM) < 1e-12;
        }

        /// <summary>
        /// Exists only to report UTF-8 as its Encoding, so the XML declaration matches.
        /// </summary>
        private sealed class StringWriterUtf8 : StringWriter
        {
            public StringWriterUtf8(StringBuilder sb) : base(sb) { }
            public override Encoding Encoding => Encoding.UTF8;
        }
    }
}
