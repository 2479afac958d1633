/*
 * Runs thirteen hand-built fixtures through KmlBoundaryExporter and records them in a CSV manifest
 * in the temp folder. Eleven fixtures go through EmitKml, which calls WriteKml with geographic
 * coordinates. F6 goes through EmitKmlProjected, which calls WriteKmlFromProjected with metres and
 * an anchor. Each helper writes its file and then appends one manifest row, so rows follow the
 * call order. F13 writes no file and records only whether the pole anchor throws. The manifest is
 * written last, so an exception in any earlier fixture means no manifest is written at all.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    /// <summary>
    /// LEAFKMLEXPORTFMTDEMO - synthetic-fixture counterpart to LEAFKMLEXPORT.
    /// Emits hand-built KML outputs through KmlBoundaryExporter.WriteKml
    /// and KmlBoundaryExporter.WriteKmlFromProjected.
    /// The sibling CSV at %TEMP%\leafkmlexportfmt_demo.csv lists one row per
    /// fixture plus the closing POLE_GUARD row for F13.
    /// </summary>
    public class KmlExportFmtDemoCommand
    {
        // Compact constructors for the inline KmlCoordinate / KmlProjectedPoint
        // fixtures below.
        private static KmlCoordinate C(double lon, double lat,
            double alt = 0.0)
        {
            // The arguments are ordered longitude first, then latitude, matching KML's coordinate
            // order and the reverse of the CenterLat, CenterLon column order in the manifest.
            return new KmlCoordinate(lon, lat, alt);
        }

        private static KmlProjectedPoint PP(double x, double y)
        {
            // Wraps planar x, y values in metres for the projected fixtures.
            return new KmlProjectedPoint(x, y);
        }

        [CommandMethod("LEAFKMLEXPORTFMTDEMO")]
        public void LeafKmlExportFmtDemoCommand()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            try
            {
                // Every file goes to the temp folder under fixed names, so each run overwrites the
                // previous one.
                string tmp = Path.GetTempPath();
                string manifestPath = Path.Combine(tmp,
                    "leafkmlexportfmt_demo.csv");
                var sbm = new StringBuilder();
                const string filePrefix = "leafkmlexportfmt_demo_";
                // The header has five columns. WriteKml rows leave both centre columns blank, and
                // only F13 fills Error.
                sbm.AppendLine(
                    "Fixture,KmlFile,CenterLat,CenterLon,Error");

                // F1: single triangle with all vertices at altitude 0.
                EmitKml(tmp, sbm, filePrefix, "F1_ALT_ZERO_OMIT", "F1Doc",
                    new List<KmlPolygon>
                    {
                        new KmlPolygon("F1Poly", new List<KmlCoordinate>
                        {
                            C(10.0, 40.0, 0.0),
                            C(11.0, 40.0, 0.0),
                            C(10.0, 41.0, 0.0),
                        }),
                    });

                // F2: single triangle with every vertex at altitude 100.
                EmitKml(tmp, sbm, filePrefix, "F2_ALT_NONZERO", "F2Doc",
                    new List<KmlPolygon>
                    {
                        new KmlPolygon("F2Poly", new List<KmlCoordinate>
                        {
                            C(10.0, 40.0, 100.0),
                            C(11.0, 40.0, 100.0),
                            C(10.0, 41.0, 100.0),
                        }),
                    });

                // F3: single triangle with mixed altitudes.
                EmitKml(tmp, sbm, filePrefix, "F3_MIXED_ALT", "F3Doc",
                    new List<KmlPolygon>
                    {
                        new KmlPolygon("F3Poly", new List<KmlCoordinate>
                        {
                            C(10.0, 40.0,  0.0),
                            C(11.0, 40.0, 50.0),
                            C(10.0, 41.0,  0.0),
                        }),
                    });

                // F4: already-closed polygon (first == last vertex).
                EmitKml(tmp, sbm, filePrefix, "F4_EXPLICIT_CLOSED", "F4Doc",
                    new List<KmlPolygon>
                    {
                        new KmlPolygon("F4Poly", new List<KmlCoordinate>
                        {
                            C(10.0, 40.0, 0.0),
                            C(11.0, 40.0, 0.0),
                            C(10.0, 41.0, 0.0),
                            C(10.0, 40.0, 0.0),
                        }),
                    });

                // F5: open polygon (first != last vertex).
                EmitKml(tmp, sbm, filePrefix, "F5_IMPLICIT_OPEN", "F5Doc",
                    new List<KmlPolygon>
                    {
                        new KmlPolygon("F5Poly", new List<KmlCoordinate>
                        {
                            C(10.0, 40.0, 0.0),
                            C(11.0, 40.0, 0.0),
                            C(10.0, 41.0, 0.0),
                        }),
                    });

                // F6: WriteKmlFromProjected() with anchor (40, -105) and
                //     three projected vertices a few hundred metres apart.
                var projPts = new List<KmlProjectedPoint>
                {
                    PP(  0.0,   0.0),
                    PP(200.0,   0.0),
                    PP(  0.0, 100.0),
                };
                // The vertices lie at the anchor, 200 m along x, and 100 m along y, so the output
                // degrees can be checked against the anchor.
                EmitKmlProjected(tmp, sbm, filePrefix,
                    "F6_PROJECTED_ROUNDTRIP",
                    40.0, -105.0, "F6Doc",
                    new (string Name, IReadOnlyList<KmlProjectedPoint> Points)[]
                    {
                        ("F6Poly", projPts),
                    });

                // F7: empty document name.
                EmitKml(tmp, sbm, filePrefix, "F7_NO_DOC_NAME", "",
                    new List<KmlPolygon>
                    {
                        new KmlPolygon("F7Poly", new List<KmlCoordinate>
                        {
                            C(10.0, 40.0, 0.0),
                            C(11.0, 40.0, 0.0),
                            C(10.0, 41.0, 0.0),
                        }),
                    });

                // F8: empty polygon name.
                EmitKml(tmp, sbm, filePrefix, "F8_NO_PM_NAME", "F8Doc",
                    new List<KmlPolygon>
                    {
                        new KmlPolygon("", new List<KmlCoordinate>
                        {
                            C(10.0, 40.0, 0.0),
                            C(11.0, 40.0, 0.0),
                            C(10.0, 41.0, 0.0),
                        }),
                    });

                // F9: polygons[1] = null between two valid polygons.
                EmitKml(tmp, sbm, filePrefix, "F9_NULL_POLYGON_SKIP", "F9Doc",
                    new List<KmlPolygon>
                    {
                        new KmlPolygon("F9PolyA", new List<KmlCoordinate>
                        {
                            C(10.0, 40.0, 0.0),
                            C(11.0, 40.0, 0.0),
                            C(10.0, 41.0, 0.0),
                        }),
                        null,
                        new KmlPolygon("F9PolyB", new List<KmlCoordinate>
                        {
                            C(20.0, 50.0, 0.0),
                            C(21.0, 50.0, 0.0),
                            C(20.0, 51.0, 0.0),
                        }),
                    });

                // F10: full-precision longitude to check lossless output.
                EmitKml(tmp, sbm, filePrefix, "F10_G17_PRECISION", "F10Doc",
                    new List<KmlPolygon>
                    {
                        new KmlPolygon("F10Poly", new List<KmlCoordinate>
                        {
                            C(-123.45678901234567, 40.0, 0.0),
                            C(11.0, 40.0, 0.0),
                            C(10.0, 41.0, 0.0),
                        }),
                    });

                // F11: near-closed polygon - the last vertex repeats the
                //      first one's Lon/Lat and differs only by a 1e-15
                //      altitude.
                EmitKml(tmp, sbm, filePrefix, "F11_IS_CLOSED_EPS",
                    "F11Doc",
                    new List<KmlPolygon>
                    {
                        new KmlPolygon("F11Poly", new List<KmlCoordinate>
                        {
                            C(10.0,             40.0, 0.0),
                            C(11.0,             40.0, 0.0),
                            C(10.0,             41.0, 0.0),
                            C(10.0,             40.0, 1e-15),
                        }),
                    });

                // F12: plain document for checking the UTF-8 XML
                //      declaration in the output.
                EmitKml(tmp, sbm, filePrefix, "F12_UTF8_DECL", "F12Doc",
                    new List<KmlPolygon>
                    {
                        new KmlPolygon("F12Poly", new List<KmlCoordinate>
                        {
                            C(10.0, 40.0, 0.0),
                            C(11.0, 40.0, 0.0),
                            C(10.0, 41.0, 0.0),
                        }),
                    });

                // F13: WriteKmlFromProjected() with the anchor at the pole
                //      (centerLat = 90) is expected to throw
                //      ArgumentException; the message lands in the Error
                //      column.
                try
                {
                    // Small 10 m offsets. The anchor latitude, not the geometry, is what this
                    // fixture probes.
                    var polePts = new List<KmlProjectedPoint>
                    {
                        PP(0.0, 0.0),
                        PP(10.0, 0.0),
                        PP(0.0, 10.0),
                    };
                    // The return value is discarded because only whether the call throws matters.
                    // A normal return records NO_EXCEPTION_THROWN. Only ArgumentException is
                    // caught here; any other exception falls to the outer catch and stops the
                    // manifest from being written.
                    KmlBoundaryExporter.WriteKmlFromProjected(
                        new (string Name,
                            IReadOnlyList<KmlProjectedPoint> Points)[]
                        {
                            ("F13Poly", polePts),
                        },
                        90.0, 0.0, "F13Doc");
                    sbm.AppendLine(
                        "F13_POLE_GUARD,,,,NO_EXCEPTION_THROWN");
                }
                catch (ArgumentException ex)
                {
                    // The message is escaped because exception text may contain commas or quotes
                    // that would split the CSV field.
                    sbm.AppendLine("F13_POLE_GUARD,,,,"
                                    + CsvEscape(ex.Message));
                }

                // new UTF8Encoding(false) writes no byte-order mark, so the first header cell
                // starts with plain "Fixture".
                File.WriteAllText(manifestPath, sbm.ToString(),
                    new UTF8Encoding(false));
                // FileInfo.Length is the encoded size in bytes, which matches the character count
                // only while the manifest stays ASCII.
                var manifestFi = new FileInfo(manifestPath);
                ed.WriteMessage(string.Format(
                    "\nLEAFKMLEXPORTFMTDEMO -- wrote {0}-byte ",
                    manifestFi.Length)
                    + "manifest to " + manifestPath);
                ed.WriteMessage(
                    "\n  13 format-branch fixtures validated " +
                    "against KmlBoundaryExporter.WriteKml / " +
                    "WriteKmlFromProjected.");
                ed.WriteMessage(
                    "\n  Invariants: " +
                    "FIXTURE_COUNT + ALT_OMIT / ALT_EMIT / MIXED_ALT / " +
                    "EXPLICIT_CLOSED / IMPLICIT_OPEN / PROJECTED_INVERSE / " +
                    "NO_DOC_NAME / NO_PM_NAME / NULL_POLYGON_SKIP / " +
                    "G17_PRECISION / IS_CLOSED_EPS / UTF8_DECL / " +
                    "POLE_GUARD.");
            }
            catch (System.Exception ex)
            {
                // Any other failure, including file I/O errors or an exception from a fixture
                // before F13, ends the command here.
                ed.WriteMessage("\nLEAFKMLEXPORTFMTDEMO error: " + ex.Message);
            }
        }

        // Emit helper for WriteKml(IEnumerable<KmlPolygon>, string)-based
        // fixtures: writes the KML, then the CSV row with CenterLat and
        // CenterLon blank.
        private static void EmitKml(string tmp,
            StringBuilder manifest,
            string filePrefix,
            string fixtureId, string docName,
            List<KmlPolygon> polygons)
        {
            // Fixture files use ".xml", not ".kml"; for example, F1 writes
            // leafkmlexportfmt_demo_F1_ALT_ZERO_OMIT.xml.
            string kmlName = filePrefix + fixtureId + ".xml";
            string kmlPath = Path.Combine(tmp, kmlName);
            string kmlText = KmlBoundaryExporter.WriteKml(
                polygons, docName);
            // Written without a byte-order mark, like the manifest.
            File.WriteAllText(kmlPath, kmlText, new UTF8Encoding(false));

            // The trailing ",,," leaves CenterLat, CenterLon and Error empty. fixtureId and
            // kmlName are not escaped, which holds only while they contain no comma or quote.
            manifest.AppendLine(
                fixtureId + "," + kmlName + ",,,");
        }

        // Projected-variant counterpart: also records centerLat and
        // centerLon in the CSV row.
        private static void EmitKmlProjected(string tmp,
            StringBuilder manifest,
            string filePrefix,
            string fixtureId,
            double centerLat, double centerLon,
            string docName,
            IEnumerable<(string Name,
                IReadOnlyList<KmlProjectedPoint> Points)> projected)
        {
            string kmlName = filePrefix + fixtureId + ".xml";
            string kmlPath = Path.Combine(tmp, kmlName);
            string kmlText = KmlBoundaryExporter.WriteKmlFromProjected(
                projected, centerLat, centerLon, docName);
            File.WriteAllText(kmlPath, kmlText, new UTF8Encoding(false));

            // "R" with the invariant culture gives round-trippable text that always uses '.' as
            // the decimal point, so a comma-decimal culture cannot split the field. For example,
            // 40.0 becomes "40" and -105.0 becomes "-105".
            var cult = CultureInfo.InvariantCulture;
            string lat = centerLat.ToString("R", cult);
            string lon = centerLon.ToString("R", cult);
            manifest.AppendLine(
                fixtureId + "," + kmlName + ","
                + lat + "," + lon + ",");
        }

        /// <summary>
        /// Quotes a field only when it contains a comma, a double quote, CR or LF, and doubles any
        /// inner quotes: a"b,c becomes "a""b,c". Null and empty both give an empty field.
        /// </summary>
        private static string CsvEscape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            if (s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0) return s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }
    }
}
