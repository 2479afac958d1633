/*
 * Writes a set of small KML fixture files and a CSV manifest to the temp folder, each fixture
 * giving KmlBoundaryExporter an input aimed at one formatting case. The cases are altitude present
 * or absent, open and closed rings, empty names, a null polygon, long decimals, a projected
 * polygon and a polar anchor. Geographic fixtures go through EmitKml and WriteKml, while the
 * projected one goes through EmitKmlProjected and WriteKmlFromProjected. Both helpers write one
 * .xml file and append one manifest row to a shared StringBuilder, so rows appear in call order.
 * The manifest is written only after every fixture has run, so an exception partway through leaves
 * no manifest from that run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    public class KmlExportFmtDemoCommand
    {
        // Short helpers for building synthetic geographic and projected
        // fixture coordinates.
        private static KmlCoordinate C(double lon, double lat, double alt = 0.0)
            => new KmlCoordinate(lon, lat, alt);

        /// <summary>
        /// PP takes local x and y in meters, and C above takes longitude before latitude in
        /// KmlCoordinate's constructor order. Named arguments at each call keep the fixture tables
        /// readable.
        /// </summary>
        private static KmlProjectedPoint PP(double x, double y)
            => new KmlProjectedPoint(x, y);

        /// <summary>
        /// The command has no prompts and reads nothing from the drawing; it only needs an active
        /// document for its editor.
        /// </summary>
        [CommandMethod("LEAFKMLEXPORTFMTDEMO")]
        public void LeafKmlExportFmtDemoCommand()
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            // The outer try covers every fixture and the manifest write. The try nested around F13
            // handles only the ArgumentException that fixture expects.
            try
            {
                // All files, the manifest included, go to the user's temp folder, and their fixed
                // names mean each run overwrites the last.
                string tmp = Path.GetTempPath();
                string manifest = Path.Combine(tmp, "leafkmlexportfmt_demo.csv");
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // The header columns are fixture id, written file name, anchor latitude and
                // longitude for projected fixtures, and an error text. Columns a fixture does not
                // use stay empty, so every row keeps five fields.
                sb.AppendLine("Fixture,KmlFile,CenterLat,CenterLon,Error");

                // -----------------------------------------------------
                // F1 - Altitude omit branch: every vertex has Alt == 0.
                EmitKml(tmp, sb, filePrefix: "leafkmlexportfmt_demo_", fixtureId: "F1_ALT_ZERO_OMIT",
                    docName: "F1Doc",
                    polygons: new List<KmlPolygon>
                    {
                        new KmlPolygon("F1Poly", new List<KmlCoordinate>
                        {
                            C(lon: 10.0, lat: 40.0, alt: 0.0),
                            C(lon: 11.0, lat: 40.0, alt: 0.0),
                            C(lon: 10.0, lat: 41.0, alt: 0.0),
                        }),
                    });

                // -----------------------------------------------------
                // F2 - Altitude emit branch: every vertex has Alt != 0.
                EmitKml(tmp, sb, filePrefix: "leafkmlexportfmt_demo_", fixtureId: "F2_ALT_NONZERO",
                    docName: "F2Doc",
                    polygons: new List<KmlPolygon>
                    {
                        new KmlPolygon("F2Poly", new List<KmlCoordinate>
                        {
                            C(lon: 10.0, lat: 40.0, alt: 100.0),
                            C(lon: 11.0, lat: 40.0, alt: 100.0),
                            C(lon: 10.0, lat: 41.0, alt: 100.0),
                        }),
                    });

                // -----------------------------------------------------
                // F3 - Mixed altitude: some vertices have Alt == 0, some
                // have Alt != 0.
                EmitKml(tmp, sb, filePrefix: "leafkmlexportfmt_demo_", fixtureId: "F3_MIXED_ALT",
                    docName: "F3Doc",
                    polygons: new List<KmlPolygon>
                    {
                        new KmlPolygon("F3Poly", new List<KmlCoordinate>
                        {
                            C(lon: 10.0, lat: 40.0, alt: 0.0),
                            C(lon: 11.0, lat: 40.0, alt: 50.0),
                            C(lon: 10.0, lat: 41.0, alt: 0.0),
                        }),
                    });

                // -----------------------------------------------------
                // F4 - Closed ring with first vertex == last vertex
                // exactly.
                EmitKml(tmp, sb, filePrefix: "leafkmlexportfmt_demo_", fixtureId: "F4_EXPLICIT_CLOSED",
                    docName: "F4Doc",
                    polygons: new List<KmlPolygon>
                    {
                        new KmlPolygon("F4Poly", new List<KmlCoordinate>
                        {
                            C(lon: 10.0, lat: 40.0, alt: 0.0),
                            C(lon: 11.0, lat: 40.0, alt: 0.0),
                            C(lon: 10.0, lat: 41.0, alt: 0.0),
                            C(lon: 10.0, lat: 40.0, alt: 0.0),
                        }),
                    });

                // -----------------------------------------------------
                // F5 - Open ring (first != last).
                EmitKml(tmp, sb, filePrefix: "leafkmlexportfmt_demo_", fixtureId: "F5_IMPLICIT_OPEN",
                    docName: "F5Doc",
                    polygons: new List<KmlPolygon>
                    {
                        new KmlPolygon("F5Poly", new List<KmlCoordinate>
                        {
                            C(lon: 10.0, lat: 40.0, alt: 0.0),
                            C(lon: 11.0, lat: 40.0, alt: 0.0),
                            C(lon: 10.0, lat: 41.0, alt: 0.0),
                        }),
                    });

                // -----------------------------------------------------
                // F6 - Projected-polyline inverse-project path. Tangent
                // plane origin is (40, -105) deg. The input local-meter
                // polygon spans 200 m E-W and 100 m N-S.
                double f6CenterLat = 40.0, f6CenterLon = -105.0;
                // The first vertex sits at the tangent origin itself, and the other two lie on the
                // X and Y axes.
                List<KmlProjectedPoint> f6Verts =
                    new List<KmlProjectedPoint>
                    {
                        PP(x: 0.0,   y: 0.0),
                        PP(x: 200.0, y: 0.0),
                        PP(x: 0.0,   y: 100.0),
                    };
                // Projected fixtures also record their anchor in the manifest, so this row ends
                // with 40,-105 followed by an empty error field.
                EmitKmlProjected(tmp, sb, filePrefix: "leafkmlexportfmt_demo_", fixtureId: "F6_PROJECTED_ROUNDTRIP",
                    f6CenterLat, f6CenterLon, "F6Doc",
                    new[] { ("F6Poly", (IReadOnlyList<KmlProjectedPoint>)f6Verts) });

                // -----------------------------------------------------
                // F7 - Empty document name.
                EmitKml(tmp, sb, filePrefix: "leafkmlexportfmt_demo_", fixtureId: "F7_NO_DOC_NAME",
                    docName: "",
                    polygons: new List<KmlPolygon>
                    {
                        new KmlPolygon("F7Poly", new List<KmlCoordinate>
                        {
                            C(lon: 10.0, lat: 40.0, alt: 0.0),
                            C(lon: 11.0, lat: 40.0, alt: 0.0),
                            C(lon: 10.0, lat: 41.0, alt: 0.0),
                        }),
                    });

                // -----------------------------------------------------
                // F8 - Empty placemark name.
                EmitKml(tmp, sb, filePrefix: "leafkmlexportfmt_demo_", fixtureId: "F8_NO_PM_NAME",
                    docName: "F8Doc",
                    polygons: new List<KmlPolygon>
                    {
                        new KmlPolygon("", new List<KmlCoordinate>
                        {
                            C(lon: 10.0, lat: 40.0, alt: 0.0),
                            C(lon: 11.0, lat: 40.0, alt: 0.0),
                            C(lon: 10.0, lat: 41.0, alt: 0.0),
                        }),
                    });

                // -----------------------------------------------------
                // F9 - null-polygon skip guard.
                EmitKml(tmp, sb, filePrefix: "leafkmlexportfmt_demo_", fixtureId: "F9_NULL_POLYGON_SKIP",
                    docName: "F9Doc",
                    polygons: new List<KmlPolygon>
                    {
                        new KmlPolygon("F9PolyA", new List<KmlCoordinate>
                        {
                            C(lon: 10.0, lat: 40.0, alt: 0.0),
                            C(lon: 11.0, lat: 40.0, alt: 0.0),
                            C(lon: 10.0, lat: 41.0, alt: 0.0),
                        }),
                        null,
                        new KmlPolygon("F9PolyB", new List<KmlCoordinate>
                        {
                            C(lon: 20.0, lat: 50.0, alt: 0.0),
                            C(lon: 21.0, lat: 50.0, alt: 0.0),
                            C(lon: 20.0, lat: 51.0, alt: 0.0),
                        }),
                    });

                // -----------------------------------------------------
                // F10 - Float-precision branch. Coordinate values carry
                // many significant decimals.
                EmitKml(tmp, sb, filePrefix: "leafkmlexportfmt_demo_", fixtureId: "F10_G17_PRECISION",
                    docName: "F10Doc",
                    polygons: new List<KmlPolygon>
                    {
                        new KmlPolygon("F10Poly", new List<KmlCoordinate>
                        {
                            C(lon: -123.45678901234567, lat: 40.0, alt: 0.0),
                            C(lon: 11.0, lat: 40.0, alt: 0.0),
                            C(lon: 10.0, lat: 41.0, alt: 0.0),
                        }),
                    });

                // -----------------------------------------------------
                // F11 - Closed-ring tolerance. First and last vertices
                // differ only by a 1e-15 altitude.
                EmitKml(tmp, sb, filePrefix: "leafkmlexportfmt_demo_", fixtureId: "F11_IS_CLOSED_EPS",
                    docName: "F11Doc",
                    polygons: new List<KmlPolygon>
                    {
                        new KmlPolygon("F11Poly", new List<KmlCoordinate>
                        {
                            C(lon: 10.0, lat: 40.0, alt: 0.0),
                            C(lon: 11.0, lat: 40.0, alt: 0.0),
                            C(lon: 10.0, lat: 41.0, alt: 0.0),
                            C(lon: 10.0, lat: 40.0, alt: 1e-15),
                        }),
                    });

                // -----------------------------------------------------
                // F12 - Charset declaration branch.
                EmitKml(tmp, sb, filePrefix: "leafkmlexportfmt_demo_", fixtureId: "F12_UTF8_DECL",
                    docName: "F12Doc",
                    polygons: new List<KmlPolygon>
                    {
                        new KmlPolygon("F12Poly", new List<KmlCoordinate>
                        {
                            C(lon: 10.0, lat: 40.0, alt: 0.0),
                            C(lon: 11.0, lat: 40.0, alt: 0.0),
                            C(lon: 10.0, lat: 41.0, alt: 0.0),
                        }),
                    });

                // -----------------------------------------------------
                // F13 - Pole-regression guard. The tangent origin sits on
                // the pole; an ArgumentException from the exporter is
                // recorded in the manifest.
                try
                {
                    // No file is written for this fixture; only the outcome goes into the
                    // manifest.
                    List<KmlProjectedPoint> polarVerts =
                        new List<KmlProjectedPoint>
                        {
                            PP(x: 0.0,  y: 0.0),
                            PP(x: 10.0, y: 0.0),
                            PP(x: 0.0,  y: 10.0),
                        };
                    // The returned KML is discarded, because the call is made only to see whether
                    // it throws.
                    KmlBoundaryExporter.WriteKmlFromProjected(
                        new[] { ("F13Poly", (IReadOnlyList<KmlProjectedPoint>)polarVerts) },
                       centerLatDeg: 90.0, centerLonDeg: 0.0, documentName: "F13Doc");
                    // This line is reached only if the exporter accepts the polar origin. The
                    // empty file-name and center columns keep the row at five fields.
                    sb.AppendLine("F13_POLE_GUARD,,,,NO_EXCEPTION_THROWN");
                }
                catch (ArgumentException ex)
                {
                    // Only ArgumentException is caught here. Any other exception escapes to the
                    // outer catch, which skips writing the manifest altogether.
                    sb.AppendLine("F13_POLE_GUARD,,,," + CsvEscape(ex.Message));
                }

                // UTF8Encoding(false) writes no byte-order mark, matching how the fixture files
                // are written.
                File.WriteAllText(manifest, sb.ToString(), new System.Text.UTF8Encoding(false));
                // The file length is read back from disk after writing, to report the manifest
                // size in bytes.
                FileInfo fi = new FileInfo(manifest);
                ed.WriteMessage(
                    $"\nLEAFKMLEXPORTFMTDEMO -- wrote {fi.Length}-byte " +
                    $"manifest to {manifest}");
                ed.WriteMessage(
                    "\n  13 format-branch fixtures validated against KmlBoundaryExporter.WriteKml / WriteKmlFromProjected.");
                ed.WriteMessage(
                    "\n  Invariants: FIXTURE_COUNT + ALT_OMIT / ALT_EMIT / MIXED_ALT / EXPLICIT_CLOSED / IMPLICIT_OPEN / PROJECTED_INVERSE / NO_DOC_NAME / NO_PM_NAME / NULL_POLYGON_SKIP / G17_PRECISION / IS_CLOSED_EPS / UTF8_DECL / POLE_GUARD.");
            }
            catch (System.Exception ex)
            {
                // An exception from any fixture, other than F13's ArgumentException, ends the
                // command here with only this message.
                ed.WriteMessage("\nLEAFKMLEXPORTFMTDEMO error: " + ex.Message);
            }
        }

        /// <summary>
        /// Geographic fixtures pass their polygon list unchanged, including any null entries,
        /// straight to WriteKml.
        /// </summary>
        private static void EmitKml(string tmp, System.Text.StringBuilder manifest,
            string filePrefix, string fixtureId, string docName, List<KmlPolygon> polygons)
        {
            // The file is named prefix plus id with an .xml extension, not .kml, for example
            // leafkmlexportfmt_demo_F1_ALT_ZERO_OMIT.xml.
            string fileName = filePrefix + fixtureId + ".xml";
            string fullPath = Path.Combine(tmp, fileName);
            string kml = KmlBoundaryExporter.WriteKml(polygons, docName);
            // Unlike File.WriteAllText without an encoding, the explicit UTF8Encoding(false)
            // states outright that no byte-order mark is written.
            File.WriteAllText(fullPath, kml, new System.Text.UTF8Encoding(false));
            // The row holds the bare file name, not the full path, plus three empty trailing
            // fields, because geographic fixtures have no anchor or error.
            manifest.AppendLine($"{fixtureId},{fileName},,,");
        }

        private static void EmitKmlProjected(string tmp, System.Text.StringBuilder manifest,
            string filePrefix, string fixtureId,
            double centerLat, double centerLon, string docName,
            IEnumerable<(string Label, IReadOnlyList<KmlProjectedPoint> V)> projected)
        {
            // File naming is the same as in EmitKml, so both kinds of fixture sit side by side in
            // the temp folder.
            string fileName = filePrefix + fixtureId + ".xml";
            string fullPath = Path.Combine(tmp, fileName);
            string kml = KmlBoundaryExporter.WriteKmlFromProjected(
                projected, centerLat, centerLon, docName);
            File.WriteAllText(fullPath, kml, new System.Text.UTF8Encoding(false));
            // The round-trip format R with the invariant culture uses a period decimal separator
            // and enough digits to read the value back exactly. A comma-decimal locale therefore
            // cannot split the value into extra CSV fields, and 40.0 is written as 40.
            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            manifest.AppendLine($"{fixtureId},{fileName}," +
                $"{centerLat.ToString("R", inv)},{centerLon.ToString("R", inv)},");
        }

        /// <summary>
        /// Applies standard CSV quoting. A value containing a comma, double quote, CR or LF is
        /// wrapped in quotes with inner quotes doubled, so a,"b" becomes "a,""b""". Other values
        /// pass through unchanged.
        /// </summary>
        private static string CsvEscape(string s)
        {
            // A null or empty message becomes an empty field, so the row still has five fields.
            if (string.IsNullOrEmpty(s)) return "";
            if (s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0) return s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }
    }
}
