/*
 * Serializes polygon outer rings to KML 2.2 markup, either as a string or onto a stream, and can
 * first convert planar metre offsets to longitude and latitude. Both WriteKml overloads build the
 * same XDocument through BuildDocument, which emits one Placemark per non-null polygon.
 * FormatCoordinates then turns each ring into space-separated lon,lat[,alt] tuples and closes the
 * ring when needed. WriteKmlFromProjected only maps coordinates and then delegates to the string
 * overload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace ObteVio
{
    /// <summary>
    /// Builds a KML 2.2 string from a list of <see cref="KmlPolygon"/>s. Each polygon
    /// becomes a Placemark/Polygon/outerBoundaryIs/LinearRing/coordinates block.
    /// Closure is enforced: KML rings must be closed (first vertex repeated at end),
    /// but Leaf's convention drops the closing vertex. The writer appends the first
    /// vertex at the end if the input ring is not already closed (within eps=1e-12).
    /// Uses System.Xml.Linq (.NET Framework 4.8 default).
    /// </summary>
    public static class KmlBoundaryExporter
    {
        private const string KmlNs = "http://www.opengis.net/kml/2.2";
        /// <summary>
        /// Flat degrees-to-metres factor used for latitude; for longitude it is scaled by the
        /// cosine of the centre latitude.
        /// </summary>
        private const double EarthMetresPerDegree = 111000.0;

        /// <summary>Build the KML 2.2 string (UTF-8 declaration).</summary>
        public static string WriteKml(IEnumerable<KmlPolygon> polygons, string documentName)
        {
            if (polygons == null) throw new ArgumentNullException(nameof(polygons));
            XDocument doc = BuildDocument(polygons, documentName);

            StringBuilder sb = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings
            {
                Indent = true,
                OmitXmlDeclaration = false,
                Encoding = Encoding.UTF8,
            };
            using (StringWriterUtf8 sw = new StringWriterUtf8(sb))
            using (XmlWriter w = XmlWriter.Create(sw, settings))
            {
                doc.Save(w);
            }
            // Read only after both using blocks have disposed the writers, which flushes the
            // XmlWriter's buffered output into sb.
            return sb.ToString();
        }

        /// <summary>Write KML to a stream.</summary>
        public static void WriteKml(IEnumerable<KmlPolygon> polygons, string documentName, Stream output)
        {
            if (polygons == null) throw new ArgumentNullException(nameof(polygons));
            if (output == null) throw new ArgumentNullException(nameof(output));
            XDocument doc = BuildDocument(polygons, documentName);
            XmlWriterSettings settings = new XmlWriterSettings
            {
                Indent = true,
                OmitXmlDeclaration = false,
                Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            };
            // Disposing the writer flushes it, and the caller's stream stays open because
            // CloseOutput keeps its default of false.
            using (XmlWriter w = XmlWriter.Create(output, settings))
            {
                doc.Save(w);
            }
        }

        /// <summary>
        /// Convert Leaf-plane projected coordinates (metres east/north of an arbitrary
        /// anchor) to lon/lat degrees, then write KML. <paramref name="centerLatDeg"/>
        /// is the latitude of the plane origin.
        /// </summary>
        public static string WriteKmlFromProjected(
            IEnumerable<(string Name, IReadOnlyList<KmlProjectedPoint> Vertices)> polygons,
            double centerLatDeg, double centerLonDeg, string documentName)
        {
            if (polygons == null) throw new ArgumentNullException(nameof(polygons));
            // Worked example: at centerLatDeg 60 the cosine is 0.5, so one degree of longitude
            // spans 55,500 m; a vertex at X = 555 m maps to centerLon + 0.01, and one at Y = 1,110
            // m maps to centerLat + 0.01.
            double metresPerDegLon = EarthMetresPerDegree
                * Math.Cos(centerLatDeg * Math.PI / 180.0);
            // Near either pole the cosine goes to zero and the division below would explode; at
            // exactly 90° the factor is only about 7e-12, so it is rejected here.
            if (Math.Abs(metresPerDegLon) < 1e-9)
                throw new ArgumentException($"centerLatDeg too close to ±90° (pole) - longitude degenerate.", nameof(centerLatDeg));

            // Select is lazy, so each polygon is projected only when BuildDocument enumerates it.
            return WriteKml(
                polygons.Select(p =>
                {
                    List<KmlCoordinate> coords = new List<KmlCoordinate>(p.Vertices.Count);
                    foreach (KmlProjectedPoint v in p.Vertices)
                    {
                        double lon = centerLonDeg + (v.X / metresPerDegLon);
                        double lat = centerLatDeg + (v.Y / EarthMetresPerDegree);
                        coords.Add(new KmlCoordinate(lon, lat, 0.0));
                    }
                    return new KmlPolygon(p.Name, coords);
                }),
                documentName);
        }

        // ----- internals -----

        private static XDocument BuildDocument(IEnumerable<KmlPolygon> polygons, string documentName)
        {
            XNamespace ns = KmlNs;
            XElement docEl = new XElement(ns + "Document");
            if (!string.IsNullOrEmpty(documentName))
            {
                docEl.Add(new XElement(ns + "name", documentName));
            }
            foreach (KmlPolygon p in polygons)
            {
                // Null entries are skipped rather than rejected and produce no Placemark.
                if (p == null) continue;
                docEl.Add(BuildPlacemark(ns, p));
            }
            // Every element shares the KML namespace, so it is serialized once as the default
            // xmlns on the kml root.
            return new XDocument(
                new XDeclaration("1.0", "utf-8", null),
                new XElement(ns + "kml", docEl));
        }

        private static XElement BuildPlacemark(XNamespace ns, KmlPolygon poly)
        {
            // A null or empty vertex list still yields a Placemark, with an empty coordinates
            // element.
            string coordinatesText = FormatCoordinates(poly.Vertices);
            XElement placemark = new XElement(ns + "Placemark");
            if (!string.IsNullOrEmpty(poly.Name))
            {
                placemark.Add(new XElement(ns + "name", poly.Name));
            }
            placemark.Add(new XElement(ns + "Polygon",
                new XElement(ns + "outerBoundaryIs",
                    new XElement(ns + "LinearRing",
                        new XElement(ns + "coordinates", coordinatesText)))));
            return placemark;
        }

        private static string FormatCoordinates(IReadOnlyList<KmlCoordinate> verts)
        {
            if (verts == null || verts.Count == 0) return string.Empty;
            StringBuilder sb = new StringBuilder();
            // Checked before writing, so the closing tuple is appended only to open rings; a
            // one-vertex ring counts as open and comes out as the same tuple twice.
            bool needsClose = !IsClosed(verts);
            for (int i = 0; i < verts.Count; i++)
            {
                if (i > 0) sb.Append(' ');
                AppendTuple(sb, verts[i]);
            }
            if (needsClose)
            {
                sb.Append(' ');
                AppendTuple(sb, verts[0]);
            }
            return sb.ToString();
        }

        private static bool IsClosed(IReadOnlyList<KmlCoordinate> verts)
        {
            if (verts.Count < 2) return false;
            KmlCoordinate a = verts[0];
            KmlCoordinate b = verts[verts.Count - 1];
            const double eps = 1e-12;
            // Altitude must match too, so a ring whose last vertex differs only in height counts
            // as open and gets an extra closing tuple.
            return Math.Abs(a.LonDeg - b.LonDeg) < eps
                && Math.Abs(a.LatDeg - b.LatDeg) < eps
                && Math.Abs(a.AltitudeM - b.AltitudeM) < eps;
        }

        private static void AppendTuple(StringBuilder sb, KmlCoordinate c)
        {
            // G17 with invariant culture writes up to 17 significant digits with a dot separator,
            // so values round-trip and commas stay tuple separators; e.g. (10.5, 45, 0) is written
            // as "10.5,45".
            sb.Append(c.LonDeg.ToString("G17", CultureInfo.InvariantCulture));
            sb.Append(',');
            sb.Append(c.LatDeg.ToString("G17", CultureInfo.InvariantCulture));
            // KML allows omitting altitude (defaults to 0). Only emit when nonzero to keep files tight.
            if (Math.Abs(c.AltitudeM) > 1e-12)
            {
                sb.Append(',');
                sb.Append(c.AltitudeM.ToString("G17", CultureInfo.InvariantCulture));
            }
        }

        // StringWriter that reports UTF-8 so the declaration says utf-8 (else .NET defaults to UTF-16).
        private sealed class StringWriterUtf8 : StringWriter
        {
            public StringWriterUtf8(StringBuilder sb) : base(sb) { }
            public override Encoding Encoding => Encoding.UTF8;
        }
    }
}
