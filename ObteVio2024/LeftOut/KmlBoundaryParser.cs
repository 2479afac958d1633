using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace ObteVio
{
    /// <summary>
    /// A single KML polygon coordinate: longitude/latitude in degrees, altitude in metres.
    /// KML coordinate tuples are encoded as <c>lon,lat[,alt]</c>.
    /// </summary>
    public readonly struct KmlCoordinate
    {
        /// <summary>
        /// Stored in KML's lon,lat order, not the lat,lon order usually quoted.
        /// </summary>
        public readonly double LonDeg;
        public readonly double LatDeg;
        public readonly double AltitudeM;

        public KmlCoordinate(double lonDeg, double latDeg, double altitudeM)
        {
            LonDeg = lonDeg;
            LatDeg = latDeg;
            AltitudeM = altitudeM;
        }
    }

    /// <summary>A KML placemark's polygon outer-boundary ring (closed by convention — last
    /// coordinate equals first; consumers can drop the closing vertex when iterating).</summary>
    public sealed class KmlPolygon
    {
        public string Name { get; }
        public IReadOnlyList<KmlCoordinate> Vertices { get; }

        public KmlPolygon(string name, IReadOnlyList<KmlCoordinate> vertices)
        {
            Name = name;
            Vertices = vertices;
        }
    }

    /// <summary>
    /// Parses a KML document into a list of <see cref="KmlPolygon"/>s. Targets the
    /// <c>Placemark/Polygon/outerBoundaryIs/LinearRing/coordinates</c> shape. Inner
    /// boundaries are ignored. Uses <see cref="System.Xml.Linq"/> for straightforward
    /// element/attribute access without XmlNamespaceManager boilerplate (elements are
    /// matched by local name).
    /// </summary>
    public static class KmlBoundaryParser
    {
        /// <summary>
        /// Longitude spacing is scaled by cos(latitude) at projection time; this constant alone is
        /// the latitude spacing.
        /// </summary>
        private const double EarthMetresPerDegree = 111000.0; // ~111 km at all latitudes (close enough)

        /// <summary>
        /// Parse a KML string. Selects placemarks whose geometry contains a Polygon with
        /// at least 3 vertices in its outer ring; other geometry types (Point, LineString,
        /// nested MultiGeometry) are skipped silently. The closing vertex (first == last)
        /// is dropped from the returned ring.
        /// </summary>
        public static List<KmlPolygon> Parse(string kmlXml)
        {
            if (kmlXml == null) throw new ArgumentNullException(nameof(kmlXml));
            XDocument doc = XDocument.Parse(kmlXml);
            XElement root = doc.Root;
            if (root == null) throw new XmlException("KML document has no root element.");

            List<KmlPolygon> result = new List<KmlPolygon>();
            // Descendants match at any depth, so Placemarks inside Folders are found too.
            foreach (XElement placemark in DescendantsByLocalName(root, "Placemark"))
            {
                // Only the first Polygon per Placemark is read, and only its first outer ring;
                // further polygons in a MultiGeometry are skipped.
                XElement polyEl = DescendantsByLocalName(placemark, "Polygon").FirstOrDefault();
                if (polyEl == null) continue;
                XElement outerEl = DescendantsByLocalName(polyEl, "outerBoundaryIs").FirstOrDefault();
                if (outerEl == null) continue;
                XElement ringEl = DescendantsByLocalName(outerEl, "LinearRing").FirstOrDefault();
                if (ringEl == null) continue;
                XElement coordEl = DescendantsByLocalName(ringEl, "coordinates").FirstOrDefault();
                if (coordEl == null) continue;

                // Malformed numbers throw out of Parse rather than skipping that placemark.
                List<KmlCoordinate> verts = ParseCoordinateList(coordEl.Value);
                // The duplicate is dropped before the count check, so a closed triangle with four
                // tuples still passes as three vertices.
                verts = DropClosingDuplicate(verts);
                if (verts.Count < 3) continue;

                // Polygon name: prefer Placemark/name; fall back to empty.
                string name = (DescendantsByLocalName(placemark, "name").FirstOrDefault()?.Value?.Trim()) ?? string.Empty;
                result.Add(new KmlPolygon(name, verts));
            }
            return result;
        }

        /// <summary>Compute the lat/lon centroid of a polygon's vertices. Useful as the
        /// equirectangular projection's zero origin.</summary>
        public static KmlCoordinate Centroid(KmlPolygon polygon)
        {
            if (polygon == null) throw new ArgumentNullException(nameof(polygon));
            // Guards the division by n below.
            if (polygon.Vertices.Count == 0) throw new ArgumentException("Polygon has no vertices.", nameof(polygon));
            double sumLon = 0.0, sumLat = 0.0, sumAlt = 0.0;
            foreach (KmlCoordinate v in polygon.Vertices)
            {
                sumLon += v.LonDeg;
                sumLat += v.LatDeg;
                // Altitudes are averaged too, though projection ignores them.
                sumAlt += v.AltitudeM;
            }
            int n = polygon.Vertices.Count;
            // Plain vertex mean, not an area centroid; it is biased toward densely sampled edges
            // but is adequate as a projection origin.
            return new KmlCoordinate(sumLon / n, sumLat / n, sumAlt / n);
        }

        /// <summary>
        /// Convert lat/lon to local Leaf-plane coordinates (metres east / metres north),
        /// anchored at the polygon's centroid.
        /// </summary>
        public static List<KmlProjectedPoint> ProjectEquirectangular(KmlPolygon polygon)
        {
            KmlCoordinate anchor = Centroid(polygon);
            return ProjectEquirectangular(polygon, anchor);
        }

        /// <summary>Projection with an explicit anchor (e.g. you already have a shared
        /// site origin from the destination plan view's coordinate system).</summary>
        public static List<KmlProjectedPoint> ProjectEquirectangular(KmlPolygon polygon, KmlCoordinate anchor)
        {
            if (polygon == null) throw new ArgumentNullException(nameof(polygon));
            // Longitude is scaled at the anchor's latitude only, so distortion grows with
            // north-south distance from the anchor.
            double metersPerDegLon = EarthMetresPerDegree * Math.Cos(anchor.LatDeg * Math.PI / 180.0);

            List<KmlProjectedPoint> result = new List<KmlProjectedPoint>(polygon.Vertices.Count);
            foreach (KmlCoordinate v in polygon.Vertices)
            {
                double x = (v.LonDeg - anchor.LonDeg) * metersPerDegLon;
                double y = (v.LatDeg - anchor.LatDeg) * EarthMetresPerDegree;
                result.Add(new KmlProjectedPoint(x, y));
            }
            return result;
        }

        /// <summary>
        /// Build a minimal KML 2.2 string for a polygon — useful for round-trip tests and
        /// for hand-coding synthetic fixtures without writing out 30+ lines of XML.
        /// </summary>
        public static string ToKmlForTest(KmlPolygon polygon)
        {
            if (polygon == null) throw new ArgumentNullException(nameof(polygon));
            StringBuilder sb = new StringBuilder();
            // Altitude is always written here, unlike the exporter, which omits zero altitude.
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sb.AppendLine("<kml xmlns=\"http://www.opengis.net/kml/2.2\">");
            sb.AppendLine("  <Placemark>");
            if (!string.IsNullOrEmpty(polygon.Name))
                sb.AppendLine("    <name>" + System.Security.SecurityElement.Escape(polygon.Name) + "</name>");
            // This emitter adds a closing vertex unconditionally, so an already-closed input ends
            // up with two copies of the first vertex.
            sb.AppendLine("    <Polygon><outerBoundaryIs><LinearRing><coordinates>");
            // Leaf emits the ring open (no closing vertex); KML requires closed, so the
            // first vertex is repeated at the end.
            var inv = CultureInfo.InvariantCulture;
            foreach (KmlCoordinate v in polygon.Vertices)
            {
                sb.AppendLine("      " + v.LonDeg.ToString("R", inv)
                    + "," + v.LatDeg.ToString("R", inv)
                    + "," + v.AltitudeM.ToString("R", inv));
            }
            // closing vertex (= first vertex)
            KmlCoordinate first = polygon.Vertices[0];
            sb.AppendLine("      " + first.LonDeg.ToString("R", inv)
                + "," + first.LatDeg.ToString("R", inv)
                + "," + first.AltitudeM.ToString("R", inv));
            sb.AppendLine("    </coordinates></LinearRing></outerBoundaryIs></Polygon>");
            sb.AppendLine("  </Placemark>");
            sb.AppendLine("</kml>");
            return sb.ToString();
        }

        // ----- LINQ-to-XML helpers -----

        private static IEnumerable<XElement> DescendantsByLocalName(XElement root, string localName)
        {
            foreach (XElement el in root.Descendants())
            {
                // Matching on local name alone accepts KML in any namespace, including none.
                if (el.Name.LocalName == localName) yield return el;
            }
        }

        private static List<KmlCoordinate> ParseCoordinateList(string text)
        {
            // Tuples are whitespace-separated; commas only split fields inside a tuple, so "lon,
            // lat" with a space breaks.
            string[] tokens = text.Split(new[] { ' ', '\t', '\n', '\r' },
                                         StringSplitOptions.RemoveEmptyEntries);
            var result = new List<KmlCoordinate>(tokens.Length);
            foreach (string tok in tokens)
            {
                string[] parts = tok.Split(new[] { ',' });
                // A fourth or later component is accepted and ignored.
                if (parts.Length < 2)
                    throw new FormatException($"KML coordinate '{tok}' has fewer than 2 comma-separated components.");
                double lon = double.Parse(parts[0], CultureInfo.InvariantCulture);
                double lat = double.Parse(parts[1], CultureInfo.InvariantCulture);
                double alt = parts.Length >= 3
                    ? double.Parse(parts[2], CultureInfo.InvariantCulture)
                    : 0.0;
                result.Add(new KmlCoordinate(lon, lat, alt));
            }
            return result;
        }

        private static List<KmlCoordinate> DropClosingDuplicate(List<KmlCoordinate> ring)
        {
            if (ring.Count < 2) return ring;
            // Altitude is not compared, so ends differing only in height still count as closed.
            const double eps = 1e-9;
            KmlCoordinate first = ring[0];
            KmlCoordinate last = ring[ring.Count - 1];
            if (Math.Abs(first.LonDeg - last.LonDeg) < eps
                && Math.Abs(first.LatDeg - last.LatDeg) < eps)
            {
                // Only one closing duplicate is removed per call.
                return ring.Take(ring.Count - 1).ToList();
            }
            return ring;
        }
    }

    /// <summary>2D coordinate in local Leaf-plane metres east/north.</summary>
    public readonly struct KmlProjectedPoint
    {
        public readonly double X; // metres east
        public readonly double Y; // metres north

        public KmlProjectedPoint(double x, double y) { X = x; Y = y; }
    }
}
