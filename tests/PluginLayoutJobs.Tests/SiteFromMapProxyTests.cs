using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using MapsProxy;
using ObteVio.Pvcase;
using ObteVio.Shading;
using ObteVio.SiteFromMap;
using Xunit;

namespace ObteVio.Tests
{
    /// <summary>Site from map and shading simulation through the maps proxy's stand-in (stubs/MapsProxy) serving a
    /// surveyed LandXML TIN.</summary>
    public class SiteFromMapProxyTests
    {
        // LEAFSITEFROMMAPFIT's import of a 100 m square centred 50 m east and north of the site location (the file's
        // origin), as LeafSiteFromMapCommand.Import does it: bbox, fetch, LEAFTOPO, mesh. The surveyed plane rises
        // 0.05 m/m east and 0.1 m/m north, so the grid's rows must run south to north and its columns west to east.
        // LEAFSITEUNDERLAY's image is sized from its own header; LEAFSHADESIM weights a shade table by the site's TMY year.
        [Fact]
        public void SiteFromMap_ImportsTheSurveyedTerrainImageAndWeather()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sitefrommap-" + Guid.NewGuid().ToString("N"))).FullName;
            string xml = Path.Combine(dir, "site.xml");
            var nodes = new[] { (0, 0), (0, 100), (100, 100), (100, 0) };   // northing, easting
            File.WriteAllText(xml, "<LandXML xmlns='http://www.landxml.org/schema/LandXML-1.2'><Surfaces><Surface name='s'><Definition><Pnts>" +
                string.Concat(nodes.Select((n, i) => $"<P id='{i + 1}'>{n.Item1} {n.Item2} {100 + 0.05 * n.Item2 + 0.1 * n.Item1}</P>")) +
                "</Pnts><Faces><F>1 2 3</F><F>1 3 4</F></Faces></Definition></Surface></Surfaces></LandXML>");
            const double lat = 45.5, lon = -73.6;
            try
            {
                using (var server = MapsServer.Start(xml, lat, lon))
                {
                    var client = new SiteFromMapClient(server.BaseUri.ToString());
                    var perM = MapTileMath.DegreesPerMeter(lat);
                    var grid = client.FetchElevationAsync(lat, lon, lat + 100 * perM.lat, lon + 100 * perM.lon, 11, 6, "t").GetAwaiter().GetResult();
                    var values = Enumerable.Range(0, grid.rows).SelectMany(r => grid.grid[r]).ToArray();
                    var db = new Database(true, true);
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        TerrainCommand.WriteGrid(tr, db, TerrainCommand.TopoDictionary, values, grid.rows, grid.cols, lat + 50 * perM.lat, lon + 50 * perM.lon, 0, 100, 0, 100);
                        tr.Commit();
                    }
                    var topo = TrackerCommand.TryReadTerrainInterpolator(db, 1.0);
                    Assert.Equal(100 + 0.05 * 80 + 0.1 * 30, topo.InterpolateZ(80, 30).Value, 3);
                    Assert.Equal((100.0, 115.0), topo.GetElevationRange());
                    TerrainCommand.DrawGridMesh(db, values, grid.rows, grid.cols, 0, 100, 0, 100, 1.0);
                    Assert.Equal(50, TerrainJobsTests.ModelSpace<Autodesk.AutoCAD.DatabaseServices.Face>(db).Count);

                    var image = client.FetchSatelliteAsync(lat, lon, 18, 40, 30, 2, "t").GetAwaiter().GetResult();
                    Assert.Equal((80, 60, MapTileMath.MetersPerPixel(lat, 18) / 2), (image.PixelsWide, image.PixelsHigh, image.MetersPerPixel));

                    var tmy = TmyHourly.Parse(client.FetchTmyAsync(lat, lon, "t").GetAwaiter().GetResult());
                    var angles = new[] { 10.0, 60.0 }.SelectMany(alt => new[] { 90.0, 180.0, 270.0 }.Select(az => (alt, az)))
                        .Select((a, i) => new SunAngle { Index = i, AltitudeDeg = a.alt, AzimuthDeg = a.az }).ToList();
                    var shade = new ShadeResult { SunAngles = angles, ShadeByPanelAndAngle = new double[1, 6] { { 1, 1, 1, 0, 0, 0 } } };   // shaded below 10° only
                    ShadingEngine.AggregateWithTmy(shade, tmy.Hours, h => (h.Utc, h.DniWPerM2, h.DhiWPerM2, h.GhiWPerM2),
                        utc => { var sp = SunPositionCalculator.Calculate(lat, lon, utc); return (sp.AzimuthDeg, sp.ElevationDeg); }, 20, 180);
                    Assert.Equal(8760, tmy.Hours.Count);
                    Assert.InRange(shade.BeamShadeTmyWeighted.Value, 0.2, 0.8);   // both the low (shaded) and the high sun of the year count
                }
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
