/*
 * Defines AutoCAD commands that move terrain between the drawing and files, plus two demo
 * commands. LEAFLANDXML and LEAFTERRAINCSV read the stored LEAFTOPO grid through
 * TrackerCommand.TryReadTerrainInterpolator and write it out with TerrainExporter.
 * LEAFIMPORTLANDXML goes the other way: it parses LandXML points, can clip them to a polyline's
 * extents, resamples them to a grid, stores the grid with TerrainCommand.PersistElevationGrid and
 * then draws a face mesh colored by slope. LEAFLANDXMLDEMO writes a synthetic grid, reads it back
 * and exports it. LEAFKMLROUNDTRIPDEMO records KML serializer output for fixed inputs as JSON. The
 * three non-demo commands run inside a telemetry command scope and send a Succeeded or Failed
 * event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Test1.Telemetry;

namespace ObteVio
{
    // -----------------------------------------------------------------
    // KmlRoundtripDemoCommand — serialization probes for the KML
    // exporter (xml-escape, unicode, lon/lat/alt order, null argument),
    // written as JSON to the temp folder.
    // -----------------------------------------------------------------
    public class KmlRoundtripDemoCommand
    {
        /// <summary>
        /// Builds every probe in one pass and serializes the list once. An exception from AddProbe,
        /// from JSON serialization or from the file write reaches the single catch, so the JSON
        /// file is written only if all of these steps succeed.
        /// </summary>
        [CommandMethod("LEAFKMLROUNDTRIPDEMO")]
        public void LeafKmlRoundtripDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active document the editor is null. Every message below is guarded, so the
            // probes still run and the file is still written.
            Editor ed = doc != null ? doc.Editor : null;
            try
            {
                List<Probe> probes = new List<Probe>();

                // Identity / sentinel probes
                AddProbe(probes, "simple_ascii_name", "Site A", Triangle());
                // The empty and null names both go through ToKmlForTest. PolygonName keeps the
                // value as given, so the JSON can tell "" apart from null.
                AddProbe(probes, "empty_name", "", Triangle());
                AddProbe(probes, "null_name", null, Triangle());

                // Paired-invariant probes
                // (a) xml-escape: name contains XML-special chars
                AddProbe(probes, "xml_special_amp", "A & B", Triangle());
                AddProbe(probes, "xml_special_lt_gt", "<tag>", Triangle());
                AddProbe(probes, "xml_special_quotes", "It's \"fine\"", Triangle());
                AddProbe(probes, "xml_special_all", "< > & ' \"", Triangle());

                // (b) unicode: Latin-1 ext, CJK, astral plane (U+1F33F)
                AddProbe(probes, "unicode_latin_ext", "Zoné Ñorte", Triangle());
                AddProbe(probes, "unicode_cjk", "東京発電所", Triangle());
                AddProbe(probes, "unicode_emoji", "Leaf \U0001F33F Farm", Triangle());

                // (c) coordinate ordering: lon/lat/alt
                AddProbe(probes, "coord_triangle", "Tri", Triangle());
                AddProbe(probes, "coord_square", "Sq", Square());
                // The first vertex has seven decimal places, so the output shows how many digits
                // survive formatting.
                AddProbe(probes, "coord_high_precision", "HP",
                    new List<KmlCoordinate>
                    {
                        new KmlCoordinate(-122.1234567, 37.7654321, 10.5),
                        new KmlCoordinate(-122.123, 37.765, 11.0),
                        new KmlCoordinate(-122.1225, 37.7655, 10.8)
                    });
                // Every vertex here has both a negative first and a negative second value, so sign
                // handling is visible in the output.
                AddProbe(probes, "coord_negative_lon_lat", "SW",
                    new List<KmlCoordinate>
                    {
                        new KmlCoordinate(-73.5, -40.2, 5.0),
                        new KmlCoordinate(-73.6, -40.3, 5.0),
                        new KmlCoordinate(-73.4, -40.4, 5.0)
                    });
                // All altitudes are exactly zero, so the output shows how a zero altitude is
                // formatted.
                AddProbe(probes, "coord_zero_alt", "Z",
                    new List<KmlCoordinate>
                    {
                        new KmlCoordinate(10.0, 20.0, 0.0),
                        new KmlCoordinate(11.0, 21.0, 0.0),
                        new KmlCoordinate(12.0, 22.0, 0.0)
                    });

                // (d) null-arg raises
                AddNullArgProbe(probes, "null_arg");

                // Probe properties that a kind leaves unset, such as CapturedKml on the null_arg
                // probe, are written as JSON null under Newtonsoft's default settings.
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(probes,
                    Newtonsoft.Json.Formatting.Indented);
                // The file name is fixed, so each run overwrites the previous output in the TEMP
                // folder.
                string outPath = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafkmlroundtrip_probes.json");
                File.WriteAllText(outPath, json);

                if (ed != null)
                {
                    ed.WriteMessage(
                        "\nLEAFKMLROUNDTRIPDEMO: emitted " + probes.Count
                        + " ToKmlForTest probes to " + outPath);
                    // This message is only a list of labels. Nothing in this command checks any of
                    // these invariants.
                    ed.WriteMessage(
                        "\n  Invariants: I1 xml-decl / I2 kml-ns / I3 placemark / I4 name-optional"
                        + " / I5 xml-escape / I6 lon,lat,alt order / I7 ring-closure"
                        + " / I8 R-roundtrip / I9 CRLF / I10 close-tags / I11 null-raises"
                        + " / I12 unicode / I13 vertex-count / I14 py-reimpl byte-exact.");
                }
            }
            catch (System.Exception ex)
            {
                // The editor may be null here too, in which case the error is swallowed silently
                // and the command just returns.
                if (ed != null)
                {
                    ed.WriteMessage("\nLEAFKMLROUNDTRIPDEMO error: " + ex.Message);
                }
                return;
            }
        }

        /// <summary>
        /// Three vertices at altitude 10. The last vertex differs from the first, so the list is an
        /// open ring. A new list is built on each call, so no two probes share an instance.
        /// </summary>
        private static List<KmlCoordinate> Triangle()
        {
            return new List<KmlCoordinate>
            {
                new KmlCoordinate(-122.40, 37.80, 10.0),
                new KmlCoordinate(-122.30, 37.90, 10.0),
                new KmlCoordinate(-122.20, 37.70, 10.0)
            };
        }

        /// <summary>
        /// Unit square at altitude 0, visiting (0,0), (1,0), (1,1), (0,1) in that order. The first
        /// vertex is not repeated at the end.
        /// </summary>
        private static List<KmlCoordinate> Square()
        {
            return new List<KmlCoordinate>
            {
                new KmlCoordinate(0.0, 0.0, 0.0),
                new KmlCoordinate(1.0, 0.0, 0.0),
                new KmlCoordinate(1.0, 1.0, 0.0),
                new KmlCoordinate(0.0, 1.0, 0.0)
            };
        }

        /// <summary>
        /// Serializes a KmlPolygon built from polyName and verts, then copies each vertex into a
        /// VertexDto so the record holds the inputs beside the captured KML. ThrownExceptionType
        /// stays null for these records.
        /// </summary>
        private static void AddProbe(List<Probe> probes,
            string name, string polyName, List<KmlCoordinate> verts)
        {
            // Serialization runs before anything is copied. If it throws, no probe is added and
            // the exception reaches the command's catch.
            string kml = KmlBoundaryParser.ToKmlForTest(new KmlPolygon(polyName, verts));
            List<VertexDto> vDtos = new List<VertexDto>();
            foreach (KmlCoordinate v in verts)
            {
                vDtos.Add(new VertexDto
                {
                    Lon = v.LonDeg,
                    Lat = v.LatDeg,
                    Alt = v.AltitudeM
                });
            }
            probes.Add(new Probe
            {
                Name = name,
                Kind = "serialize",
                PolygonName = polyName,
                Vertices = vDtos,
                CapturedKml = kml
            });
        }

        private static void AddNullArgProbe(List<Probe> probes, string name)
        {
            string thrown = "<none>";
            try
            {
                KmlBoundaryParser.ToKmlForTest(null);
            }
            catch (System.ArgumentNullException)
            {
                // C# requires this more specific catch to come before the general System.Exception
                // catch.
                thrown = "ArgumentNullException";
            }
            catch (System.Exception anyEx)
            {
                thrown = anyEx.GetType().Name;
            }
            probes.Add(new Probe
            {
                Name = name,
                Kind = "null_arg",
                ThrownExceptionType = thrown
            });
        }

        /// <summary>
        /// One JSON record. Kind "serialize" fills PolygonName, Vertices and CapturedKml. Kind
        /// "null_arg" fills only ThrownExceptionType.
        /// </summary>
        private class Probe
        {
            public string Name { get; set; }
            public string Kind { get; set; }
            public string PolygonName { get; set; }
            public List<VertexDto> Vertices { get; set; }
            public string CapturedKml { get; set; }
            public string ThrownExceptionType { get; set; }
        }

        /// <summary>
        /// Mirrors KmlCoordinate's LonDeg, LatDeg and AltitudeM so the input values appear in the
        /// JSON unchanged.
        /// </summary>
        private class VertexDto
        {
            public double Lon { get; set; }
            public double Lat { get; set; }
            public double Alt { get; set; }
        }
    }

    /// <summary>
    /// Two export commands that follow the same sequence and differ only in output format,
    /// extension and messages. Both pass the user's meters-per-drawing-unit factor to the reader
    /// and to the exporter.
    /// </summary>
    public class LandXmlExportCommand
    {
        [CommandMethod("LEAFLANDXML")]
        public void LeafLandXmlCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            // The scope is disposed on every exit from the block, including early returns and the
            // return inside the catch.
            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFLANDXML"))
            {
                try
                {
                    // NaN from the units prompt is the stop signal; the command ends without a
                    // message or event.
                    double metersPerDrawingUnit = PromptUnits(ed);
                    if (double.IsNaN(metersPerDrawingUnit)) return;

                    // A null interpolator means the drawing has no stored LEAFTOPO terrain to
                    // export.
                    TerrainGridInterpolator interpolator = TrackerCommand.TryReadTerrainInterpolator(db, metersPerDrawingUnit);
                    if (interpolator == null)
                    {
                        ed.WriteMessage("\nNo LEAFTOPO terrain data found. Run LEAFTOPO first to import terrain.");
                        return;
                    }

                    string dwgPath = db.Filename;
                    // Example: C:\proj\site.dwg gives C:\proj\site_terrain.xml. An unsaved drawing
                    // with a blank Filename gives terrain_terrain.xml in My Documents.
                    string baseName = string.IsNullOrWhiteSpace(dwgPath) ? "terrain" : Path.GetFileNameWithoutExtension(dwgPath);
                    string defaultFilename = Path.Combine(
                        string.IsNullOrWhiteSpace(dwgPath) ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) : Path.GetDirectoryName(dwgPath),
                        baseName + "_terrain.xml");

                    PromptStringOptions pso = new PromptStringOptions("\nOutput LandXML file path <" + defaultFilename + ">: ")
                    {
                        AllowSpaces = true,
                        DefaultValue = defaultFilename
                    };
                    PromptResult pr = ed.GetString(pso);
                    // Only Cancel stops the command. Any other result with a blank string falls
                    // back to the default path below.
                    if (pr.Status == PromptStatus.Cancel) return;

                    string outputPath = string.IsNullOrWhiteSpace(pr.StringResult) ? defaultFilename : pr.StringResult.Trim();
                    // The extension check ignores case: "out" becomes "out.xml", while "out.XML"
                    // is kept as typed.
                    if (!outputPath.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) outputPath += ".xml";

                    // Points are Rows×Cols, and triangles are two per grid cell. A 21×21 grid
                    // gives 441 points and 800 triangles; a grid with a single row or column gives
                    // 0 triangles.
                    ed.WriteMessage($"\nExporting {interpolator.Rows} × {interpolator.Cols} grid " +
                                    $"({interpolator.Rows * interpolator.Cols} points, " +
                                    $"{(interpolator.Rows - 1) * (interpolator.Cols - 1) * 2} triangles)…");

                    // The whole LandXML document is built in memory as one string before anything
                    // is written to disk.
                    string xml = TerrainExporter.ToLandXml(interpolator, "LEAFTOPO", metersPerDrawingUnit);
                    // File.WriteAllText with Encoding.UTF8 writes a UTF-8 byte order mark at the
                    // start of the file.
                    File.WriteAllText(outputPath, xml, Encoding.UTF8);

                    ed.WriteMessage("\nLEAFLANDXML - Exported to: " + outputPath);
                    ed.WriteMessage($"\n  Grid: {interpolator.Rows} rows × {interpolator.Cols} cols");
                    ed.WriteMessage($"\n  Points: {interpolator.Rows * interpolator.Cols}");
                    ed.WriteMessage($"\n  Triangles: {(interpolator.Rows - 1) * (interpolator.Cols - 1) * 2}");

                    // The Succeeded event is sent only on this path. The early returns above send
                    // no event at all.
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFLANDXML", new Dictionary<string, string>
                    {
                        { "command_status", "Succeeded" },
                        { "count_points", (interpolator.Rows * interpolator.Cols).ToString() }
                    });
                }
                catch (System.Exception ex)
                {
                    // On failure the user sees the message and a Failed event is sent. The
                    // telemetry scope is still disposed by the using block.
                    ed.WriteMessage("\nLEAFLANDXML error: " + ex.Message);
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFLANDXML", new Dictionary<string, string>
                    {
                        { "command_status", "Failed" }
                    });
                    return;
                }
            }
        }

        /// <summary>
        /// Same sequence as LEAFLANDXML: units prompt, terrain read, default path beside the
        /// drawing, path prompt, export and telemetry. The output is CSV with a .csv extension.
        /// </summary>
        [CommandMethod("LEAFTERRAINCSV")]
        public void LeafTerrainCsvCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFTERRAINCSV"))
            {
                try
                {
                    double metersPerDrawingUnit = PromptUnits(ed);
                    if (double.IsNaN(metersPerDrawingUnit)) return;

                    TerrainGridInterpolator interpolator = TrackerCommand.TryReadTerrainInterpolator(db, metersPerDrawingUnit);
                    if (interpolator == null)
                    {
                        ed.WriteMessage("\nNo LEAFTOPO terrain data found. Run LEAFTOPO first to import terrain.");
                        return;
                    }

                    string dwgPath = db.Filename;
                    string baseName = string.IsNullOrWhiteSpace(dwgPath) ? "terrain" : Path.GetFileNameWithoutExtension(dwgPath);
                    string defaultFilename = Path.Combine(
                        string.IsNullOrWhiteSpace(dwgPath) ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) : Path.GetDirectoryName(dwgPath),
                        baseName + "_terrain.csv");

                    PromptStringOptions pso = new PromptStringOptions("\nOutput CSV file path <" + defaultFilename + ">: ")
                    {
                        AllowSpaces = true,
                        DefaultValue = defaultFilename
                    };
                    PromptResult pr = ed.GetString(pso);
                    if (pr.Status == PromptStatus.Cancel) return;

                    string outputPath = string.IsNullOrWhiteSpace(pr.StringResult) ? defaultFilename : pr.StringResult.Trim();
                    if (!outputPath.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)) outputPath += ".csv";

                    // Computed once and reused for the progress message, the summary and the
                    // telemetry count.
                    int totalPts = interpolator.Rows * interpolator.Cols;
                    ed.WriteMessage($"\nExporting {totalPts} terrain points…");

                    // The exporter receives the same meters-per-drawing-unit factor that was used
                    // to read the grid.
                    string csv = TerrainExporter.ToCsv(interpolator, metersPerDrawingUnit);
                    File.WriteAllText(outputPath, csv, Encoding.UTF8);

                    ed.WriteMessage("\nLEAFTERRAINCSV - Exported to: " + outputPath);
                    ed.WriteMessage($"\n  Points: {totalPts}");
                    ed.WriteMessage($"\n  Grid: {interpolator.Rows} rows × {interpolator.Cols} cols");

                    Test1.Telemetry.Telemetry.TrackEvent("LEAFTERRAINCSV", new Dictionary<string, string>
                    {
                        { "command_status", "Succeeded" },
                        { "count_points", totalPts.ToString() }
                    });
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage("\nLEAFTERRAINCSV error: " + ex.Message);
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFTERRAINCSV", new Dictionary<string, string>
                    {
                        { "command_status", "Failed" }
                    });
                    return;
                }
            }
        }

        /// <summary>
        /// Both export commands call this one wrapper, so they share the same prompt and the same
        /// NaN cancel result.
        /// </summary>
        private static double PromptUnits(Editor ed)
        {
            return TerrainUnitsPrompt.PromptMetersPerDrawingUnit(ed);
        }
    }

    public class LandXmlExportDemoCommand
    {
        /// <summary>
        /// Writes a known synthetic grid into the active drawing, reads it back and exports it in
        /// both triangulation modes. This exercises persist, read and export without any imported
        /// terrain.
        /// </summary>
        [CommandMethod("LEAFLANDXMLDEMO")]
        public void LeafLandXmlDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            try
            {
                // Build a 21×21 synthetic terrain grid:
                //   X: -100 to 100 m (spacing 10)
                //   Y: -100 to 100 m (spacing 10)
                //   Z: 2 × sin(2π X / 200) × cos(2π Y / 200) meters — small undulating field
                double xSpacing = 10.0;
                double ySpacing = 10.0;
                double cycleMeters = 200.0;
                // omega = 2π/200 ≈ 0.0314 radians per meter, so one full sine cycle spans the 200
                // m extent on each axis.
                double omega = 2.0 * Math.PI / cycleMeters;
                // Row-major layout: index r*21+c holds the node at x = -100+10c and y = -100+10r.
                // For example, r=0, c=20 is index 20 at (100, -100).
                double[] grid = new double[21 * 21];
                for (int r = 0; r < 21; r++)
                {
                    double y = -100.0 + r * ySpacing;
                    for (int c = 0; c < 21; c++)
                    {
                        double x = -100.0 + c * xSpacing;
                        // Example: at x=50, y=0 this gives 2·sin(π/2)·cos(0) = 2, the peak. At
                        // x=-50, y=0 it gives -2, and at the corners it gives about 0.
                        grid[r * 21 + c] = 2.0 * Math.Sin(omega * x) * Math.Cos(omega * y);
                    }
                }

                // Persist as LEAFTOPO XRecord (extents -100..100 on both axes).
                TerrainCommand.PersistElevationGrid(
                    db, grid, 21, 21,
                    -100.0, 100.0,
                    -100.0, 100.0);

                ed.WriteMessage("\nLEAFLANDXMLDEMO - seeded synthetic LEAFTOPO XRecord " +
                    $"({21}x{21} grid, z = 2 sin(2pi x/200) cos(2pi y/200) m).");

                // Round-trip read.
                TerrainGridInterpolator interp = TrackerCommand.TryReadTerrainInterpolator(db, 1.0);
                // Reading back with 1.0 meters per drawing unit treats the demo's drawing units as
                // meters. A null result means the record just written could not be read.
                if (interp == null)
                {
                    ed.WriteMessage("\nLEAFLANDXMLDEMO: TryReadTerrainInterpolator returned null " +
                        "after PersistElevationGrid - round-trip FAILED.");
                    return;
                }

                string tempDir = Path.GetTempPath();
                string fixedPath = Path.Combine(tempDir, "leaflandxml_fixed.xml");
                string delaunayPath = Path.Combine(tempDir, "leaflandxml_delaunay.xml");

                // The same interpolator is exported twice, and the two calls differ only in
                // TriangulationMode. Both file names are fixed, so each run overwrites the
                // previous files.
                string xmlFixed = TerrainExporter.ToLandXml(interp, "LEAFLANDXMLDEMO",
                    metersPerUnit: 1.0, TerrainExporter.TriangulationMode.Fixed);
                File.WriteAllText(fixedPath, xmlFixed, Encoding.UTF8);

                string xmlDelaunay = TerrainExporter.ToLandXml(interp, "LEAFLANDXMLDEMO",
                    metersPerUnit: 1.0, TerrainExporter.TriangulationMode.Delaunay);
                File.WriteAllText(delaunayPath, xmlDelaunay, Encoding.UTF8);

                // These are constants, not counts taken from the generated XML. The comparison
                // with the files is left to whoever reads the message.
                int expectedPts = 441;                    // 21 × 21
                int expectedTris = 800;                   // (21-1)² × 2

                // Length counts UTF-16 characters in the string, not bytes in the written file.
                ed.WriteMessage($"\n  Wrote Fixed    LandXML: {fixedPath}  ({xmlFixed.Length} chars)");
                ed.WriteMessage($"\n  Wrote Delaunay LandXML: {delaunayPath}  ({xmlDelaunay.Length} chars)");
                ed.WriteMessage($"\n  Expected: {expectedPts} points, {expectedTris} triangles in each.");
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nLEAFLANDXMLDEMO error: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Parses LandXML points, asks for units, an optional clip boundary and a grid size, then
    /// resamples the points. It then stores the grid as LEAFTOPO terrain and draws a slope-colored
    /// face mesh, one face per grid cell.
    /// </summary>
    public class LandXmlImportCommand
    {
        /// <summary>
        /// Used both as the default shown in the prompt and as the value taken when the user
        /// presses Enter.
        /// </summary>
        private const int DefaultTargetCells = 30;
        private const string TerrainLayer = "LEAF-TERRAIN";

        [CommandMethod("LEAFIMPORTLANDXML")]
        public void LeafImportLandXmlCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db  = doc.Database;
            Editor ed    = doc.Editor;

            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFIMPORTLANDXML"))
            {
                try
                {
                    // 1. File path
                    PromptStringOptions pso = new PromptStringOptions("\nLandXML file path (.xml): ")
                    {
                        AllowSpaces = true
                    };
                    PromptResult pr = ed.GetString(pso);
                    // Any result other than OK, including an empty entry, ends the command.
                    if (pr.Status != PromptStatus.OK) return;

                    string path = pr.StringResult.Trim();
                    // When the path starts with a quote, the first and last characters are
                    // removed, so "D:/site.xml" in quotes becomes D:/site.xml.
                    if (path.Length > 1 && path[0] == '"')
                        path = path.Substring(1, path.Length - 2);

                    if (!File.Exists(path))
                    {
                        ed.WriteMessage("\nFile not found: " + path);
                        return;
                    }

                    // 2. Parse
                    ed.WriteMessage("\nParsing LandXML...");
                    string xmlText;
                    // Read failures get their own message through this inner try. Exceptions other
                    // than IOException fall through to the outer catch.
                    try
                    {
                        xmlText = File.ReadAllText(path, Encoding.UTF8);
                    }
                    catch (IOException ioEx)
                    {
                        ed.WriteMessage("\nRead error: " + ioEx.Message);
                        return;
                    }

                    List<LandXmlImporter.TerrainPoint> rawPoints;
                    try
                    {
                        // Malformed XML raises XmlException, which gets a specific message here.
                        // Other exceptions from parsing reach the outer catch.
                        rawPoints = LandXmlImporter.ParsePoints(xmlText);
                    }
                    catch (XmlException xmlEx)
                    {
                        ed.WriteMessage("\nXML error: " + xmlEx.Message);
                        return;
                    }

                    // Three points is the minimum accepted here, and the same limit is checked
                    // again after clipping.
                    if (rawPoints.Count < 3)
                    {
                        ed.WriteMessage($"\nOnly {rawPoints.Count} points found - need >= 3.");
                        return;
                    }
                    ed.WriteMessage($"\nParsed {rawPoints.Count} terrain points.");

                    // 3. Elevation units
                    PromptKeywordOptions elevKwd = new PromptKeywordOptions(
                        "\nElevation units [Meters/Feet] <Meters>: ");
                    elevKwd.Keywords.Add("Meters");
                    elevKwd.Keywords.Add("Feet");
                    elevKwd.AllowNone = true;
                    PromptResult elevR = ed.GetKeywords(elevKwd);
                    if (elevR.Status == PromptStatus.Cancel) return;
                    // Pressing Enter returns None, which keeps 1.0. Only an OK result with "Feet"
                    // gives 0.3048 meters per foot.
                    double elevToMeters = (elevR.Status == PromptStatus.OK
                        && string.Equals(elevR.StringResult, "Feet", StringComparison.OrdinalIgnoreCase))
                        ? 0.3048 : 1.0;

                    // 4. Drawing units (also tells us imperial vs metric)
                    double metersPerDrawingUnit;
                    // A false result ends the command with no message and no telemetry event.
                    if (!TerrainUnitsPrompt.TryPromptMetersPerDrawingUnit(ed, out metersPerDrawingUnit))
                        return;
                    // Any factor below 0.5 counts as feet. For example, 0.3048 gives true and 1.0
                    // gives false.
                    bool drawingUnitIsFeet = metersPerDrawingUnit < 0.5;
                    try
                    {
                        DrawingProperties dp = new DrawingProperties();
                        dp.Default.DrawingUnitIsFeet = drawingUnitIsFeet;
                        dp.Save();
                    }
                    catch { /* persistence is advisory */ }

                    // 5. Optional boundary clip
                    PromptEntityOptions peo = new PromptEntityOptions(
                        "\nBoundary polyline to clip (Enter = all points): ");
                    peo.SetRejectMessage("\nSelect an LWPolyline.");
                    peo.AddAllowedClass(typeof(Polyline), false);
                    peo.AllowNone = true;
                    // Selecting the boundary is optional. Enter returns None, and then no clipping
                    // is done.
                    PromptEntityResult per = ed.GetEntity(peo);
                    if (per.Status == PromptStatus.Cancel) return;

                    if (per.Status == PromptStatus.OK)
                    {
                        double clx1, clx2, cly1, cly2;
                        using (Transaction tr = db.TransactionManager.StartTransaction())
                        {
                            // Only the polyline's axis-aligned extents are used, so points inside
                            // the box but outside a non-rectangular outline are kept.
                            Polyline poly = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Polyline;
                            var ext = poly.GeometricExtents;
                            clx1 = ext.MinPoint.X; clx2 = ext.MaxPoint.X;
                            cly1 = ext.MinPoint.Y; cly2 = ext.MaxPoint.Y;
                            tr.Commit();
                        }
                        int before = rawPoints.Count;
                        // The bounds are inclusive, and point X/Y are compared with drawing
                        // coordinates directly, with no unit conversion. FindAll returns a new
                        // list, which replaces the old one.
                        rawPoints = rawPoints.FindAll(p =>
                            p.X >= clx1 && p.X <= clx2 && p.Y >= cly1 && p.Y <= cly2);
                        ed.WriteMessage($"\nClipped: {rawPoints.Count} of {before} points retained.");
                        if (rawPoints.Count < 3)
                        {
                            ed.WriteMessage("\nToo few points in boundary.");
                            return;
                        }
                    }

                    // 6. Target cells
                    PromptIntegerOptions cellOpts = new PromptIntegerOptions(
                        $"\nGrid cells (longer axis) <{DefaultTargetCells}>: ")
                    {
                        DefaultValue = DefaultTargetCells,
                        AllowNone = true,
                        LowerLimit = 2,
                        UpperLimit = 200
                    };
                    PromptIntegerResult cellR = ed.GetInteger(cellOpts);
                    if (cellR.Status == PromptStatus.Cancel) return;
                    // The prompt itself enforces the 2–200 range. A None result, from pressing
                    // Enter, takes the default.
                    int targetCells = cellR.Status == PromptStatus.None
                        ? DefaultTargetCells : cellR.Value;

                    // 7. Resample + persist
                    ed.WriteMessage($"\nResampling {rawPoints.Count} points to " +
                                    $"~{targetCells}-cell grid...");
                    LandXmlImporter.ResampledGrid grid;
                    try
                    {
                        // An ArgumentException from resampling is reported here. Any other
                        // exception reaches the outer catch.
                        grid = LandXmlImporter.ResampleToGrid(rawPoints, targetCells);
                    }
                    catch (System.ArgumentException argEx)
                    {
                        ed.WriteMessage("\nResample error: " + argEx.Message);
                        return;
                    }
                    ed.WriteMessage($"\nGrid: {grid.Rows} rows x {grid.Cols} cols.");

                    // Synthesize an ElevationPoint list that the
                    // existing TerrainCommand.PersistElevationGrid can consume.
                    double stepX = grid.Cols > 1
                        ? (grid.DrawingXMax - grid.DrawingXMin) / (grid.Cols - 1) : 0.0;
                    double stepY = grid.Rows > 1
                        ? (grid.DrawingYMax - grid.DrawingYMin) / (grid.Rows - 1) : 0.0;

                    // Nodes are added in row-major order, matching the index r*Cols+c used for
                    // grid.Elevations. Drawing Y goes into Lat and drawing X into Lon. Elevations
                    // are converted to meters, so 100 ft becomes 30.48.
                    var epList = new List<ElevationPoint>(grid.Rows * grid.Cols);
                    for (int r = 0; r < grid.Rows; r++)
                    for (int c = 0; c < grid.Cols; c++)
                    {
                        epList.Add(new ElevationPoint
                        {
                            Lat = grid.DrawingYMin + r * stepY,
                            Lon = grid.DrawingXMin + c * stepX,
                            ElevationMeters = grid.Elevations[r * grid.Cols + c] * elevToMeters
                        });
                    }

                    // The grid is persisted and committed in its own transaction before drawing
                    // begins, so the stored terrain remains even if mesh drawing later fails.
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        TerrainCommand.PersistElevationGrid(tr, db, epList,
                            grid.Rows, grid.Cols,
                            0.0, 0.0,                    // refLat / refLon (synthesized; not from XML)
                            grid.DrawingXMin, grid.DrawingXMax,
                            grid.DrawingYMin, grid.DrawingYMax);
                        tr.Commit();
                    }

                    // 8. Draw mesh on LEAF-TERRAIN layer
                    ed.WriteMessage("\nDrawing terrain mesh...");
                    int drawn = 0;
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        // Faces go into the current space, which is model space or paper space
                        // depending on what is active, opened for write once for the whole loop.
                        BlockTableRecord ms = (BlockTableRecord)
                            tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                        // The layer is created in the same transaction, before any face is
                        // assigned to it.
                        EnsureLayer(tr, db, TerrainLayer, 8);

                        // The loops run over cells rather than nodes, so drawn ends at
                        // (Rows-1)×(Cols-1). For example, a 31×21 grid gives 600 faces.
                        for (int r = 0; r < grid.Rows - 1; r++)
                        for (int c = 0; c < grid.Cols - 1; c++)
                        {
                            // Corner coordinates use the same step math as epList, so each face
                            // lines up with the persisted nodes.
                            double x1 = grid.DrawingXMin + c * stepX;
                            double x2 = grid.DrawingXMin + (c + 1) * stepX;
                            double y1 = grid.DrawingYMin + r * stepY;
                            double y2 = grid.DrawingYMin + (r + 1) * stepY;

                            // Grid elevations are in the chosen elevation units; multiplying by
                            // elevToMeters gives metres for the slope maths. The factor is 0.3048
                            // for Feet, which turns feet into metres.
                            double z11 = grid.Elevations[r * grid.Cols + c]       * elevToMeters;
                            double z12 = grid.Elevations[r * grid.Cols + (c + 1)] * elevToMeters;
                            double z22 = grid.Elevations[(r + 1) * grid.Cols + (c + 1)] * elevToMeters;
                            double z21 = grid.Elevations[(r + 1) * grid.Cols + c] * elevToMeters;

                            // Slope along each cell edge, then the
                            // maximum as the per-cell slope%.
                            double s01 = EdgeSlope(x1, y1, z11, x2, y1, z12, metersPerDrawingUnit);
                            double s12 = EdgeSlope(x2, y1, z12, x2, y2, z22, metersPerDrawingUnit);
                            double s23 = EdgeSlope(x2, y2, z22, x1, y2, z21, metersPerDrawingUnit);
                            double s30 = EdgeSlope(x1, y2, z21, x1, y1, z11, metersPerDrawingUnit);
                            double faceSlope = Math.Max(Math.Max(s01, s12), Math.Max(s23, s30));

                            // Z is converted from meters back into drawing units. For example, 100
                            // ft of elevation becomes 30.48 m, and at 0.3048 m per unit that is z
                            // = 100. The four true flags make all edges visible.
                            Face face = new Face(
                                new Point3d(x1, y1, z11 / metersPerDrawingUnit),
                                new Point3d(x2, y1, z12 / metersPerDrawingUnit),
                                new Point3d(x2, y2, z22 / metersPerDrawingUnit),
                                new Point3d(x1, y2, z21 / metersPerDrawingUnit),
                                true, true, true, true);

                            // Color by slope using the shared TerrainColors palette.
                            face.Color = TerrainColors.BucketColor(
                                TerrainMeshBuilder.ClassifySlope(faceSlope));
                            face.Layer = TerrainLayer;
                            ms.AppendEntity(face);
                            // A new entity must be registered with the transaction after
                            // AppendEntity so that the commit keeps it.
                            tr.AddNewlyCreatedDBObject(face, true);
                            drawn++;
                        }
                        tr.Commit();
                    }

                    // rawPoints.Count here is the count after clipping, not the count parsed from
                    // the file.
                    ed.WriteMessage(
                        $"\nLEAFIMPORTLANDXML complete: " +
                        $"{rawPoints.Count} source pts, " +
                        $"{grid.Rows}×{grid.Cols} grid, " +
                        $"{drawn} mesh faces.");
                    ed.WriteMessage("\nTerrain stored as LEAFTOPO - run LEAFTRACK, " +
                                    "LEAFGRADE, LEAFHEATMAP.");

                    // Both counts reflect the clipped point set and the faces actually drawn.
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFIMPORTLANDXML",
                        new Dictionary<string, string>
                        {
                            { "command_status", "Succeeded" },
                            { "count_source_points", rawPoints.Count.ToString() },
                            { "count_mesh_faces", drawn.ToString() }
                        });
                }
                catch (System.Exception ex)
                {
                    // Everything not handled by the inner catches ends up here, including
                    // transaction and drawing failures, and is reported with a Failed event.
                    ed.WriteMessage("\nLEAFIMPORTLANDXML error: " + ex.Message);
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFIMPORTLANDXML",
                        new Dictionary<string, string>
                        {
                            { "command_status", "Failed" }
                        });
                }
            }
        }

        // -----------------------------------------------------------------
        // Creates the layer with the given color if it does not exist.
        // -----------------------------------------------------------------
        private static void EnsureLayer(Transaction tr, Database db, string name, short colorIndex)
        {
            // The table is opened for read and upgraded to write only when a layer must be added.
            // An existing layer is left as it is, including its color.
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!lt.Has(name))
            {
                lt.UpgradeOpen();
                LayerTableRecord ltr = new LayerTableRecord { Name = name };
                // The color is set as an ACI index taken from the caller's argument.
                ltr.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, colorIndex);
                lt.Add(ltr);
                tr.AddNewlyCreatedDBObject(ltr, true);
            }
        }

        // Per-edge slope as percent.
        private static double EdgeSlope(double x1, double y1, double z1m,
                                         double x2, double y2, double z2m,
                                         double mpu)
        {
            // Horizontal deltas are converted from drawing units to meters, while the z values are
            // already in meters. For example, a 10-unit run at 0.3048 is 3.048 m, and a 0.3048 m
            // rise gives 10%.
            double dx = (x2 - x1) * mpu, dy = (y2 - y1) * mpu;
            double horiz = Math.Sqrt(dx * dx + dy * dy);
            // A zero-length edge, as happens when the step is 0, returns 0 rather than dividing by
            // zero.
            if (horiz < 1e-9) return 0.0;
            return Math.Abs(z2m - z1m) / horiz * 100.0;
        }
    }
}
