/*
 * Exercises the terrain commands below the subscription gate: survey and map import into the
 * stored LEAFTOPO grid, meshing, slope and profile analysis, frame overlap checks, terrain and
 * boundary exports, and pad grading. Most tests build a drawing with Topo and read it back through
 * TrackerCommand.TryReadTerrainInterpolator with a metres-per-unit scale. They then feed that
 * interpolator to the calculator under test, and ModelSpace reads back what the mesh calls drew.
 * One test instead drives the loader as a host process and checks only its refusals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ObteVio.Pvcase;
using ObteVio.SiteFromMap;
using Xunit;

// Mono 6.8 now and then aborts natively when test classes load assemblies side by side: one class at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObteVio.Tests
{
    /// <summary>Site and terrain import, terrain analysis, export and grading below the gate.</summary>
    public class TerrainJobsTests
    {
        /// <summary>A drawing whose LEAFTOPO grid (rows along Y from 0, cols along X from 0) holds z(x, y) metres.</summary>
        internal static Database Topo(Func<double, double, double> z, int rows, int cols, double xMax, double yMax)
        {
            // Row-major, r * cols + c; x and y run from 0 to xMax and yMax, so it needs at least
            // two rows and two columns, or 0/0 gives NaN coordinates.
            var v = new double[rows * cols];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++) v[r * cols + c] = z(c * xMax / (cols - 1), r * yMax / (rows - 1));
            var db = new Database(true, true);
            // This overload takes columns before rows.
            TerrainCommand.PersistElevationGrid(db, v, cols, rows, 0, xMax, 0, yMax);
            return db;
        }

        /// <summary>
        /// Reads model space in a transaction that is never committed, skipping erased entities and
        /// keeping only those of type T.
        /// </summary>
        internal static List<T> ModelSpace<T>(Database db) where T : Entity
        {
            using (var tr = db.TransactionManager.StartTransaction())
                return ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                    .Cast<ObjectId>().Where(id => !id.IsErased).Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>().ToList();
        }

        // Each site, terrain and layout command started from the loader: the subscription gate vetoes it before it prompts.
        [Fact]
        public void Host_VetoesEveryTerrainAndLayoutCommand()
        {
            // Each fragment ends with a space so Split(' ') yields the 32 names; a trailing space
            // at the end would add an empty command.
            var commands = ("LEAFSITEFROMMAP LEAFSITEFROMMAPFIT LEAFSITEFROMMAPSTATUS LEAFSITEUNDERLAY LEAFIMPORTLANDXML LEAFTERRAINMESH " +
                "LEAFSURVEY LEAFCROSS LEAFCIVIL LEAFSLOPE LEAFTRACKERSLOPEVIOLATIONS LEAFCLEARTRACKERSLOPEVIOLATIONS LEAFCOLLISION LEAFCOLLISIONRANGE " +
                "LEAFLANDXML LEAFTERRAINCSV LEAFKMLEXPORT LEAFEXPORTSCENE LEAFGRADE LEAFGRADEMULTI LEAFGRADECLEARANCE LEAFGRADINGPAD " +
                "LEAFSETBACK LEAFROAD LEAFDRAWROAD LEAFTUBE3D LEAFMODULE LEAFTRACK LEAFSAT LEAFSPACING LEAFOPTIMALSPACING LEAFCAPACITYITERATE").Split(' ');
            var home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "terrain-host-" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                // One command per input line, run by the host with a fresh home folder.
                string output = Repo.RunHost(string.Join("\n", commands) + "\n", home, "ObteVio.Loader2024.dll");
                // The veto text must appear as many times as there are commands.
                Assert.Equal(commands.Length, Regex.Matches(output, "This is a Branch design command. It needs a Branch subscription.").Count);
                Assert.DoesNotMatch("LEAF[A-Z0-9]* error", output);
            }
            finally { Directory.Delete(home, true); }
        }

        // LEAFIMPORTLANDXML: survey points (northing easting z) resampled, stored as LEAFTOPO as the command does, and meshed.
        [Fact]
        public void LandXmlImport_StoresResampledSurveyAndMeshesIt()
        {
            // Each P is northing, easting, z; z depends only on easting, 10 m at 0 and 14 m at 40.
            string xml = "<LandXML xmlns='http://www.landxml.org/schema/LandXML-1.2'><Surfaces><Surface><Definition><Pnts>" +
                "<P id='1'>0 0 10</P><P id='2'>0 40 14</P><P id='3'>20 0 10</P><P id='4'>20 40 14</P></Pnts></Definition></Surface></Surfaces></LandXML>";
            var grid = LandXmlImporter.ResampleToGrid(LandXmlImporter.ParsePoints(xml), 4);
            Assert.Equal((2, 4, 40.0, 20.0), (grid.Rows, grid.Cols, grid.DrawingXMax, grid.DrawingYMax)); // easting is X: the long axis

            var db = new Database(true, true);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // This overload takes rows before columns and wraps each elevation in an
                // ElevationPoint.
                TerrainCommand.PersistElevationGrid(tr, db, grid.Elevations.Select(e => new ElevationPoint { ElevationMeters = e }).ToList(),
                    grid.Rows, grid.Cols, 0, 0, grid.DrawingXMin, grid.DrawingXMax, grid.DrawingYMin, grid.DrawingYMax);
                // Commit is needed before the interpolator can read the grid back from the
                // database.
                tr.Commit();
            }
            var topo = TrackerCommand.TryReadTerrainInterpolator(db, 0.5);
            // The east edge at 14 m and the west edge at 10 m; x = 41 lies past DrawingXMax, so
            // the result is null.
            Assert.Equal(14.0, topo.InterpolateZ(40, 20).Value, 9);
            Assert.Equal(10.0, topo.InterpolateZ(0, 20).Value, 9);
            Assert.Null(topo.InterpolateZ(41, 0));

            // LEAFTERRAINMESH: one 3DFACE per cell, Z in drawing units (0.5 m/unit), replaced on the next run.
            var g = topo.AllNodes().Select(n => n.elevMetres).ToArray();
            // A 2 x 4 grid has 1 x 3 cells, hence three faces.
            TerrainCommand.DrawGridMesh(db, g, topo.Rows, topo.Cols, 0, 40, 0, 20, 0.5);
            var faces = ModelSpace<Face>(db);
            Assert.Equal(3, faces.Count);
            // 14 m at 0.5 m per unit becomes Z = 28.
            Assert.Equal(new Point3d(40, 20, 28), faces[2].GetVertexAt(2));
            // The returned count is the number of faces removed.
            Assert.Equal(3, TerrainCommand.ClearTerrainMesh(db));
            Assert.Empty(ModelSpace<Face>(db));
        }

        // LEAFSITEFROMMAP*: the map service is refused before any request while nobody is signed in.
        [Fact]
        public void SiteFromMap_RefusesWithoutSignIn()
        {
            // The trailing slash of the base URL is dropped (next line).
            var client = new SiteFromMapClient("http://127.0.0.1:9/");
            Assert.Equal("http://127.0.0.1:9", client.EffectiveBaseUrl);
            // The call fails with a message naming LEAFLOGIN, with no sign-in in place.
            var ex = Assert.Throws<InvalidOperationException>(() => client.FetchElevationAsync(0, 0, 1, 1, 3, 3, null).GetAwaiter().GetResult());
            Assert.Contains("LEAFLOGIN", ex.Message);
            // Blank span text selects the module layer extents as the source.
            Assert.Equal(SiteFromMapAutomation.SpanSource.ModuleLayerExtents, SiteFromMapAutomation.ResolveSpan(" ", 120.2).Source);
            // Unparsable text falls back to the measured 120.2, reported as 121; a huge typed span
            // is capped at 5000 even with no measured value.
            Assert.Equal(121, SiteFromMapAutomation.ResolveSpan("abc", 120.2).SpanMeters);
            Assert.Equal(5000, SiteFromMapAutomation.ResolveSpan("200000", double.NaN).SpanMeters);
        }

        // LEAFSURVEY / LEAFSLOPE / LEAFCROSS over one terrain: 2 % then 20 % grade along X.
        [Fact]
        public void TerrainAnalysis_SurveySlopeAndCrossSection()
        {
            // Nodes lie at x = 0, 25, 50, 75 and 100, giving z = 0, 0.5, 1, 6 and 11; y runs 0,
            // 25, 50.
            var db = Topo((x, y) => x <= 50 ? 0.02 * x : 1 + 0.2 * (x - 50), 3, 5, 100, 50);
            var topo = TrackerCommand.TryReadTerrainInterpolator(db, 1.0);
            TerrainCommand.DrawGridMesh(db, topo.AllNodes().Select(n => n.elevMetres).ToArray(), 3, 5, 0, 100, 0, 50, 1.0);

            // LEAFSURVEY reads each face's four corners and buckets its steepest edge.
            var survey = SurveyFaceAnalyzer.Analyze(ModelSpace<Face>(db).Select(f => Enumerable.Range(0, 4)
                .Select(i => f.GetVertexAt((short)i)).Select(p => new SurveyVertex { X = p.X, Y = p.Y, Z = p.Z }).ToArray()));
            // 8 cells: the western four rise 2 % and the eastern four rise 20 %, giving 4 green, 0
            // yellow and 4 red.
            Assert.Equal(new[] { 4, 0, 4 }, new[] { SlopeBucket.Green, SlopeBucket.Yellow, SlopeBucket.Red }.Select(b => survey.Count(s => s.Bucket == b)));

            var cells = SlopeHeatmapCalculator.ComputeCells(topo);
            // The heatmap from the grid must bucket the same cells as the survey of drawn faces.
            Assert.Equal(survey.Select(s => s.Bucket).OrderBy(b => b), cells.Select(c => c.Bucket).OrderBy(b => b));
            Assert.Equal(20.0, cells.Max(c => c.SlopePercent), 9);

            // LEAFCROSS along a polyline that leaves the grid: cumulative metres, NaN off the terrain.
            var profile = TerrainProfileCalculator.SamplePolyline(topo, new[] { (0.0, 25.0), (100.0, 25.0), (100.0, 60.0) }, 4);
            // The first leg samples x = 0..100 at y = 25, and the second leg heads north past y =
            // 50.
            Assert.Equal(9, profile.Count);
            Assert.Equal(new[] { 0, 0.5, 1, 6, 11 }, profile.Take(5).Select(p => Math.Round(p.ElevationM, 9)));
            // 100 m along X plus 35 m along Y.
            Assert.Equal(135.0, profile.Last().DistanceM, 9);
            // Only the two samples beyond y = 50 are off the grid.
            Assert.Equal(2, profile.Count(p => double.IsNaN(p.ElevationM)));
        }

        // LEAFCOLLISION: overlapping frame boxes are reported, frames that only touch are not.
        [Fact]
        public void Collision_ReportsAreaOverlapsOnly()
        {
            // An axis-aligned 2-unit-high box from x0 to x1.
            FramePacker.PackedFrame F(int col, double x0, double x1) => new FramePacker.PackedFrame
                { ColIndex = col, Vertices = { (x0, 0), (x1, 0), (x1, 2), (x0, 2) } };
            // Boxes [0,2] and [1,3] overlap; [1,3] and [3,5] only share the line x = 3 and are not
            // reported.
            var hit = Assert.Single(CollisionDetector.DetectOverlaps(new[] { F(0, 0, 2), F(1, 1, 3), F(2, 3, 5) }));
            // The overlap spans x = 1 to 2.
            Assert.Equal((0, 1, 1.0, 2.0), (hit.FrameAIndex, hit.FrameBCol, hit.MinX, hit.MaxX));
        }

        // LEAFLANDXML / LEAFTERRAINCSV (feet drawing, metres out) read back by the LandXML importer, and LEAFKMLEXPORT's KML.
        [Fact]
        public void TerrainExport_LandXmlCsvAndKmlRoundTrip()
        {
            // z = 100 + x/10 + y on a 2 x 3 grid (x 0, 10, 20; y 0, 10), with feet as drawing
            // units.
            var topo = TrackerCommand.TryReadTerrainInterpolator(Topo((x, y) => 100 + x / 10 + y, 2, 3, 20, 10), 0.3048);
            string[] csv = TerrainExporter.ToCsv(topo, 0.3048).TrimEnd().Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
            // One line more than the six nodes.
            Assert.Equal(7, csv.Length);
            // The last node (20, 10) gives 20 x 0.3048 = 6.096 and 10 x 0.3048 = 3.048; z = 100 +
            // 2 + 10 = 112 stays in metres.
            Assert.Equal("6.096,3.048,112.000", csv[6]);

            string xml = TerrainExporter.ToLandXml(topo, "LEAFTOPO", 0.3048);
            // Two cells, two triangles each.
            Assert.Equal(4, Regex.Matches(xml, "<F>").Count);
            var back = LandXmlImporter.ParsePoints(xml);
            // The sixth parsed point matches the last CSV node.
            Assert.Equal((6.096, 3.048, 112.0), (back[5].X, back[5].Y, back[5].Z));

            var square = new[] { (0.0, 0.0), (100.0, 0.0), (100.0, 50.0), (0.0, 50.0) }.Select(p => new KmlProjectedPoint(p.Item1, p.Item2)).ToList();
            // Projects about latitude 40, longitude -105.
            string kml = KmlBoundaryExporter.WriteKmlFromProjected(new[] { ("Site Boundary", (IReadOnlyList<KmlProjectedPoint>)square) }, 40, -105, "site");
            var poly = Assert.Single(KmlBoundaryParser.Parse(kml));
            Assert.Equal(("Site Boundary", 4), (poly.Name, poly.Vertices.Count)); // the ring is closed in the file, the repeat dropped on reading
            // KmlCoordinate takes longitude before latitude.
            var metres = KmlBoundaryParser.ProjectEquirectangular(poly, new KmlCoordinate(-105, 40, 0));
            // Each vertex must come back within 1e-6 m, summing its X and Y error.
            Assert.All(metres.Zip(square, (a, b) => Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y)), d => Assert.True(d < 1e-6));
            // A latitude of 90 is rejected.
            Assert.Throws<ArgumentException>(() => KmlBoundaryExporter.WriteKmlFromProjected(new[] { ("p", (IReadOnlyList<KmlProjectedPoint>)square) }, 90, 0, "x"));
        }

        // LEAFEXPORTSCENE: the stored arrays and the ground grid as a COLLADA scene whose highest ground point sits at -2 m.
        [Fact]
        public void ExportScene_WritesColladaGroundBelowZero()
        {
            // 5 x 5 grid over 40 x 40 with z = 50 + x/10, so the ground is highest, 54 m, along x
            // = 40.
            var db = Topo((x, y) => 50 + x / 10, 5, 5, 40, 40);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The array store lives in its own dictionary under the named objects dictionary.
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
                var arrays = new DBDictionary();
                nod.SetAt(LeafArrayStore.DictionaryName, arrays);
                tr.AddNewlyCreatedDBObject(arrays, true);
                // The JSON is split over two text values; ReadAll must join them to get CentreX 20
                // and TiltDeg 25.
                var xr = new Xrecord { Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, "{\"CentreX\":20,\"HalfX\":5,"), new TypedValue((int)DxfCode.Text, "\"TiltDeg\":25}")) };
                arrays.SetAt("A1", xr);
                tr.AddNewlyCreatedDBObject(xr, true);
                tr.Commit();
            }
            var record = Assert.Single(LeafArrayStore.ReadAll(db));
            Assert.Equal(("A1", 25.0, 20.0), (record.Key, record.TiltDeg, record.CentreX));

            var topo = TrackerCommand.TryReadTerrainInterpolator(db, 1.0);
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".dae");
            try
            {
                // The scene file is written to its own temp path, deleted in finally.
                ColladaExporter.Write(path, topo.AllNodes().Select(n => n.elevMetres).ToArray(), null, 5, 5, 0, 40, 0, 40);
                var floats = XDocument.Load(path).Descendants().First(e => e.Name.LocalName == "float_array").Value
                    .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(double.Parse).ToList();
                // The largest z among the x y z triples, 54 m in the terrain, comes out at -2.
                Assert.Equal(-2.0, Enumerable.Range(0, floats.Count / 3).Max(i => floats[3 * i + 2]), 9);
            }
            finally { File.Delete(path); }
        }

        // LEAFGRADE / LEAFGRADEMULTI on a 10 % grade: balance, cut = fill, clearance; LEAFGRADINGPAD's embankment toes.
        [Fact]
        public void Grading_BalancesPadsAndBuildsEmbankmentToes()
        {
            // z = 0.1x; the pad spans x 20 to 40, where the terrain runs from 2 to 4 m, averaging
            // 3.
            var topo = TrackerCommand.TryReadTerrainInterpolator(Topo((x, y) => 0.1 * x, 3, 5, 100, 50), 1.0);
            var pad = new[] { (20.0, 10.0), (40.0, 10.0), (40.0, 30.0), (20.0, 30.0) };
            double level = GradingCalculator.FindBalancedElevation(topo, pad);
            Assert.Equal(3.0, level, 2);
            var cf = GradingCalculator.ComputeFlat(topo, 3.0, pad);
            // Cut is the wedge east of x = 30: its average depth 0.5 m times 200 m² gives 100 m³;
            // the fill west of x = 30 mirrors it.
            Assert.Equal((400, 100.0, 100.0), (cf.SampleCount, Math.Round(cf.CutVolumeM3, 6), Math.Round(cf.FillVolumeM3, 6)));
            // 3.95 is 0.1 x 39.5; the 0.6 clearance is added on top.
            Assert.Equal(3.95 + 0.6, GradingCalculator.FindClearanceElevation(topo, pad, 0.6), 9);
            // Shifted 500 east, the pad lies off the 100-unit grid.
            Assert.Throws<InvalidOperationException>(() => GradingCalculator.FindClearanceElevation(topo, pad.Select(p => (p.Item1 + 500, p.Item2)).ToList(), 0.6));
            var multi = GradingCalculator.ComputeFlatPerPad(topo, new[]
            {
                new GradingCalculator.PadSpec { Name = "a", BoundaryDu = pad, ProposedElevationM = 0 },
                new GradingCalculator.PadSpec { Name = "b", BoundaryDu = pad, ProposedElevationM = 10 },
            });
            // Pad a at 0 cuts 3 m mean over 400 m² (1200), and pad b at 10 fills 7 m (2800); the
            // samples add up to 2 x 400.
            Assert.Equal((1200.0, 2800.0, 800), (Math.Round(multi.TotalCutVolumeM3, 6), Math.Round(multi.TotalFillVolumeM3, 6), multi.TotalSampleCount));

            // Uniform toe: |pad - reference| x H each side, in drawing units (0.5 m/unit). PerEdge: each edge from its own midpoint terrain.
            var rect = new GradingPadCalculator.PadRectangle(20, 10, 40, 30);
            // Pad 4, reference 3, slope 2: |4 - 3| x 2 = 2 m, which is 4 units at 0.5 m/unit,
            // moving corner (20, 10) to (16, 6).
            var uniform = GradingPadCalculator.ComputeEmbankmentToes(rect, 4.0, 3.0, 2.0, 0.5);
            Assert.Equal((2.0, (16.0, 6.0)), (uniform.HorizontalRunM, uniform.CornersDu[0]));
            // Pad at 2 m: the east midpoint has terrain 4, so the run is 4 and x reaches 44; the
            // south and north midpoints have terrain 3, so the run is 2 and y reaches 8 and 32.
            var perEdge = GradingPadCalculator.ComputeEmbankmentToesPerEdge(rect, 2.0, topo, 2.0);
            Assert.Equal(new[] { (20.0, 8.0), (44.0, 8.0), (44.0, 32.0), (20.0, 32.0) }, // west edge level with the pad
                perEdge.CornersDu.Select(c => (Math.Round(c.dX, 9), Math.Round(c.dY, 9))));

            // Encoded fields must decode to the same target elevation.
            var fields = new GradingPadXDataFields { SchemaVersion = 1, TargetElevM = 3.1, EmbankmentSlopeH = 2, EmbankmentMode = "per_edge", CutM3 = 1.5 };
            var lines = GradingPadXData.Encode(fields);
            Assert.Equal(3.1, GradingPadXData.Decode(lines).Value.TargetElevM);
            // An unknown embankment mode makes Decode return null.
            Assert.Null(GradingPadXData.Decode(lines.Select(l => l.Replace("per_edge", "diagonal")).ToList()));
        }
    }
}
