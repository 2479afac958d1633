/*
 * Reads polygon boundaries out of KML text and provides helpers to find a polygon's centre and
 * flatten it to metres. Parse visits every Placemark by local name, ignoring namespaces. It
 * follows the first Polygon, outerBoundaryIs, LinearRing and coordinates chain, parses the tuples,
 * drops a repeated closing vertex and keeps rings that still have at least three vertices.
 * Centroid and ProjectEquirectangular turn a polygon into metre offsets around its vertex mean,
 * using the same scale KmlBoundaryExporter uses to convert back. ToKmlForTest writes a minimal
 * single-placemark document by hand.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace ObteVio
{
    /// <summary>
    /// X is the east offset and Y the north offset, both in metres from the projection anchor.
    /// </summary>
    public readonly struct KmlProjectedPoint
    {
        public readonly double X;
        public readonly double Y;
        public KmlProjectedPoint(double x, double y) { X = x; Y = y; }
    }

    public static class KmlBoundaryParser
    {
        private const double EarthMetresPerDegree = 111_000.0;

        /// <summary>
        /// Throws on null input, on malformed XML and on bad coordinate tuples. A Placemark that
        /// lacks any link of the element chain is skipped rather than treated as an error. When
        /// nothing qualifies, the result is an empty list.
        /// </summary>
        public static List<KmlPolygon> Parse(string kmlXml)
        {
            if (kmlXml == null)
                throw new ArgumentNullException(nameof(kmlXml));

            XDocument doc = XDocument.Parse(kmlXml);
            if (doc.Root == null)
                throw new XmlException("KML document has no root element.");

            var polygons = new List<KmlPolygon>();

            // Searches all descendants, so Placemarks nested in folders are found too.
            foreach (XElement placemark in DescendantsByLocalName(doc.Root, "Placemark"))
            {
                // Only the first Polygon of a placemark is used, and inner boundaries are never
                // read.
                XElement polygonNode = DescendantsByLocalName(placemark, "Polygon").FirstOrDefault();
                if (polygonNode == null) continue;

                XElement outerNode = DescendantsByLocalName(polygonNode, "outerBoundaryIs").FirstOrDefault();
                if (outerNode == null) continue;

                XElement ringNode = DescendantsByLocalName(outerNode, "LinearRing").FirstOrDefault();
                if (ringNode == null) continue;

                XElement coordsNode = DescendantsByLocalName(ringNode, "coordinates").FirstOrDefault();
                if (coordsNode == null) continue;

                List<KmlCoordinate> verts = ParseCoordinateList(coordsNode.Value);
                // Example: ring A B C A becomes A B C and is kept. Ring A B A becomes A B and is
                // dropped for having fewer than three vertices.
                verts = DropClosingDuplicate(verts);
                if (verts.Count < 3) continue;

                // Takes the first name element in document order anywhere inside the placemark,
                // trimmed; it is an empty string when absent.
                string name = DescendantsByLocalName(placemark, "name").FirstOrDefault()?.Value?.Trim()
                              ?? string.Empty;

                polygons.Add(new KmlPolygon(name, verts));
            }

            return polygons;
        }

        /// <summary>
        /// Returns the plain average of the vertices, not the area centroid; for example, square
        /// (0,0),(2,0),(2,2),(0,2) gives (1,1). Altitude is averaged as well.
        /// </summary>
        public static KmlCoordinate Centroid(KmlPolygon polygon)
        {
            if (polygon == null) throw new ArgumentNullException(nameof(polygon));
            if (polygon.Vertices.Count == 0) throw new ArgumentException("Polygon has no vertices.", nameof(polygon));
            double sumLon = 0.0, sumLat = 0.0, sumAlt = 0.0;
            foreach (KmlCoordinate c in polygon.Vertices)
            { sumLon += c.LonDeg; sumLat += c.LatDeg; sumAlt += c.AltitudeM; }
            int n = polygon.Vertices.Count;
            return new KmlCoordinate(sumLon / n, sumLat / n, sumAlt / n);
        }

        public static List<KmlProjectedPoint> ProjectEquirectangular(KmlPolygon polygon)
        {
            KmlCoordinate anchor = Centroid(polygon);
            return ProjectEquirectangular(polygon, anchor);
        }

        /// <summary>
        /// Example: with an anchor at latitude 60°, a vertex 0.01° east and 0.01° north maps to X =
        /// 0.01·55,500 = 555 m and Y = 1110 m. The anchor's altitude is not used.
        /// </summary>
        public static List<KmlProjectedPoint> ProjectEquirectangular(KmlPolygon polygon, KmlCoordinate anchor)
        {
            if (polygon == null) throw new ArgumentNullException(nameof(polygon));
            double latRad = anchor.LatDeg * Math.PI / 180.0;
            double metresPerDegLon = EarthMetresPerDegree * Math.Cos(latRad);
            double metresPerDegLat = EarthMetresPerDegree;
            var projected = new List<KmlProjectedPoint>(polygon.Vertices.Count);
            foreach (KmlCoordinate c in polygon.Vertices)
            {
                double dLon = (c.LonDeg - anchor.LonDeg) * metresPerDegLon;
                double dLat = (c.LatDeg - anchor.LatDeg) * metresPerDegLat;
                projected.Add(new KmlProjectedPoint(dLon, dLat));
            }
            return projected;
        }

        /// <summary>
        /// The name is escaped with SecurityElement.Escape. Each vertex gets its own line in
        /// round-trip invariant format. The first vertex is always repeated at the end, even if the
        /// ring is already closed, so the polygon needs at least one vertex.
        /// </summary>
        public static string ToKmlForTest(KmlPolygon polygon)
        {
            if (polygon == null) throw new ArgumentNullException(nameof(polygon));
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sb.AppendLine("<kml xmlns=\"http://www.opengis.net/kml/2.2\">");
            sb.AppendLine("  <Placemark>");
            if (!string.IsNullOrEmpty(polygon.Name))
                sb.AppendLine($"    <name>{System.Security.SecurityElement.Escape(polygon.Name)}</name>");
            sb.AppendLine("    <Polygon><outerBoundaryIs><LinearRing><coordinates>");
            CultureInfo inv = CultureInfo.InvariantCulture;
            foreach (KmlCoordinate v in polygon.Vertices)
            {
                sb.AppendLine($"      {v.LonDeg.ToString("R", inv)},{v.LatDeg.ToString("R", inv)},{v.AltitudeM.ToString("R", inv)}");
            }
            // Close the ring.
            KmlCoordinate first = polygon.Vertices[0];
            sb.AppendLine($"      {first.LonDeg.ToString("R", inv)},{first.LatDeg.ToString("R", inv)},{first.AltitudeM.ToString("R", inv)}");
            sb.AppendLine("    </coordinates></LinearRing></outerBoundaryIs></Polygon>");
            sb.AppendLine("  </Placemark>");
            sb.AppendLine("</kml>");
            return sb.ToString();
        }

        /// <summary>
        /// Matching on LocalName alone accepts KML with any namespace or none. Results are yielded
        /// lazily in document order.
        /// </summary>
        private static IEnumerable<XElement> DescendantsByLocalName(XElement root, string localName)
        {
            foreach (XElement e in root.Descendants())
            {
                if (e.Name.LocalName == localName)
                    yield return e;
            }
        }

        /// <summary>
        /// Tuples are split on whitespace and their components on commas, so a tuple must contain
        /// no spaces. Example: "10.5,45.2,0 10.6,45.2" gives two coordinates, the second with
        /// altitude 0. Components after the third are ignored, and a non-numeric component makes
        /// double.Parse throw FormatException.
        /// </summary>
        private static List<KmlCoordinate> ParseCoordinateList(string text)
        {
            string[] tokens = text.Split(new[] { ' ', '\t', '\n', '\r' },
                                         StringSplitOptions.RemoveEmptyEntries);
            var list = new List<KmlCoordinate>(tokens.Length);
            foreach (string tok in tokens)
            {
                string[] parts = tok.Split(',');
                if (parts.Length < 2)
                    throw new FormatException($"KML coordinate '{tok}' has fewer than 2 comma-separated components.");
                double lon = double.Parse(parts[0], CultureInfo.InvariantCulture);
                double lat = double.Parse(parts[1], CultureInfo.InvariantCulture);
                double alt = parts.Length >= 3
                    ? double.Parse(parts[2], CultureInfo.InvariantCulture)
                    : 0.0;
                list.Add(new KmlCoordinate(lon, lat, alt));
            }
            return list;
        }

        /// <summary>
        /// Checks only longitude and latitude, within 1e-9°, and ignores altitude. It returns the
        /// same list when nothing is dropped, and a new shortened copy otherwise.
        /// </summary>
        private static List<KmlCoordinate> DropClosingDuplicate(List<KmlCoordinate> ring)
        {
            if (ring.Count < 2) return ring;
            KmlCoordinate first = ring[0];
            KmlCoordinate last = ring[ring.Count - 1];
            const double elementwiseWgs84AbsTolDeg = 1e-9;
            if (Math.Abs(first.LonDeg - last.LonDeg) < elementwiseWgs84AbsTolDeg
                && Math.Abs(first.LatDeg - last.LatDeg) < elementwiseWgs84AbsTolDeg)
                return ring.Take(ring.Count - 1).ToList();
            return ring;
        }
    }
}
