using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ObteVio.Core;
using ObteVio.LightweightCabling;
using ObteVio.Palette.Steps.PvcaseParity;
using ObteVio.Routing;
using Xunit;
using RPoint = ObteVio.Routing.Point2d;

namespace ObteVio.Tests
{
    /// <summary>Homerun, feeder and trench routing, the cabling studio and load-break disconnects below the gate.</summary>
    public class CablingJobsTests
    {
        private static Inverter Device(int n, double x, double y, bool l2 = false) =>
            new Inverter { mNumber = n, mHandle = (l2 ? "B" : "A") + n, mInsertPt = new Autodesk.AutoCAD.Geometry.Point2d(x, y), IsL2 = l2 };

        // RouteL2Feeders: each combiner goes to its nearest inverter with room (at most ceil(3/2) = 2 each);
        // the pairs are saved in the drawing and one LEAF feeder cable is drawn per pair.
        [Fact]
        public void RouteL2Feeders_AssignsNearestWithRoomAndDrawsFeeders()
        {
            var d = new Drawing();
            App.gInverterList.AddRange(new[] { Device(1, 0, 0), Device(2, 0, 100), Device(3, 500, 0) });
            App.gL2CollectorList.AddRange(new[] { Device(1, 50, 50, true), Device(2, 550, 50, true) });
            new OptiHomerunCmd().RouteL2Feeders();
            Assert.Equal(new Dictionary<int, int> { [1] = 1, [2] = 1, [3] = 2 }, new DrawingProperties().Default.L1ToL2Assignments);
            var status = PvcaseParityElectricalStatus.Read(d.Db);
            Assert.Equal((3, 0), (status.FeederCables, status.DcHomeruns));
            Assert.Contains("3 feeder cable(s) routed", d.Log.ToString());
        }

        // Homeruns / HomerunsAuto: every string gets a start and an end homerun from its end points to its inverter;
        // a second run replaces them.
        [Fact]
        public void Homeruns_RouteEachStringEndToItsInverter()
        {
            Properties.Settings.Default.TaggingInformation = null;
            var d = new Drawing();
            for (int i = 0; i < 4; i++) d.Cable(AppConstants.String, "+" + (i + 1) + "/1" + (i < 2 ? "a" : "b"), "10", i * 20, 0, i * 20, 100);
            App.gInverterList.Add(Device(1, 30, -100));
            new OptiHomerunCmd().Run(true, true);
            new OptiHomerunCmd().Run(true, true);
            var status = PvcaseParityElectricalStatus.Read(d.Db);
            Assert.Equal((4, 8), (status.Strings, status.DcHomeruns));
            var homeruns = d.All<Polyline>().Where(p => p.Layer == "HOMERUN-TRUNK").ToList();   // a small job: trunks
            Assert.Equal(8, homeruns.Count);
            Assert.All(homeruns, p => Assert.Equal(new Autodesk.AutoCAD.Geometry.Point2d(30, -100), p.GetPoint2dAt(0)));
            Assert.Equal(new[] { "+1/1a", "+1/1a", "+2/1a", "+2/1a", "+3/1b", "+3/1b", "+4/1b", "+4/1b" },
                homeruns.Select(p => new CableXData(p.GetXDataForApplication("LEAF")).mCircuit).OrderBy(c => c));
        }

        // String homeruns on document activation: each string gets its start and end homerun to its inverter, once.
        [Fact]
        public void StringHomeruns_ActivationDrawsEachOnce()
        {
            Properties.Settings.Default.TaggingInformation = null;
            var d = new Drawing();
            var inv = d.Add(new BlockReference(new Point3d(30, -100, 0), ObjectId.Null))[0];
            App.gInverterList.Add(new Inverter { mNumber = 1, mId = inv.ObjectId, mHandle = inv.Handle.ToString(), mInsertPt = new Autodesk.AutoCAD.Geometry.Point2d(30, -100) });
            for (int i = 0; i < 2; i++)
            {
                var pl = d.Cable(AppConstants.String, "+" + (i + 1) + "/1a", "10", i * 20, 0, i * 20, 100);
                var tag = d.Add(new MText { Contents = "+" + (i + 1) + "/1a", Location = new Point3d(i * 20, 110, 0) })[0];
                using (var tr = d.Db.TransactionManager.StartTransaction())
                {
                    var x = new CableXData(pl.GetXDataForApplication("LEAF")) { mCircuitTextHandle = tag.Handle.ToString() };
                    ((Polyline)tr.GetObject(pl.ObjectId, OpenMode.ForWrite)).XData = x.BuildResultBufferPanels();
                    tr.Commit();
                }
            }
            new StringHomeRunCmd(false).ActivateDocument();
            var homeruns = d.All<Polyline>().Select(p => new CableXData(p.GetXDataForApplication("LEAF"))).Where(x => x.mValid && x.mWhich != AppConstants.String).ToList();
            Assert.Equal(4, homeruns.Count);   // drawn once, not once more per inverter
        }

        // LEAFTRENCH / LEAFCABLETOTRAY: the grid router walks round a panel-group outline, scales its grid to the
        // drawing units and refuses a grid too fine; the tray's bend check refuses a cable of no diameter.
        [Fact]
        public void TrenchRouter_DetoursAroundObstacles()
        {
            var block = new RoutingObstacle(new[] { new RPoint(8, -5), new RPoint(12, -5), new RPoint(12, 5), new RPoint(8, 5) });
            var opts = new RoutingOptions { GridStepM = 1, GridPaddingM = 2 };
            var open = TrenchRouting.RoutePath(new RPoint(0, 0), new RPoint(20, 0), null, null, opts);
            Assert.Equal((true, 20.0), (open.Success, open.TotalLengthM));
            var round = TrenchRouting.RoutePath(new RPoint(0, 0), new RPoint(20, 0), new[] { block }, null, opts);
            Assert.True(round.Success);
            Assert.True(round.TotalLengthM > 20.5);
            Assert.DoesNotContain(round.Segments, s => s.End.X > 8 && s.End.X < 12 && s.End.Y > -5 && s.End.Y < 5);
            Assert.Equal(round.Segments[0].Start, new RPoint(0, 0));

            // A millimetre drawing (INSUNITS 4) routes on a 1000-unit grid; too fine a grid is refused.
            Assert.Equal(1000.0, TrenchRouting.OptionsForDrawingUnits(4).GridStepM);
            Assert.Contains("MaxGridCellsPerAxis", TrenchRouting.RoutePath(new RPoint(0, 0), new RPoint(500, 0), null, null, opts).ErrorMessage);
            Assert.False(BendRadiusValidator.IsValid(90, 0, BendRadiusStandard.Nec300_34_PowerLowVoltage));
        }

        // LEAFLITEPLACE / LEAFLITEFEEDERS: the studio's engine groups two columns of strings into combiners, row by
        // row, for the one inverter; committing its feeders and rerouting them replaces the run instead of stacking it.
        [Fact]
        public void CablingStudio_PlacesCombinersAndReplacesFeeders()
        {
            var d = new Drawing();
            var strings = new List<StringInput>();
            for (int col = 0; col < 2; col++)
                for (int i = 0; i < 20; i++)
                    strings.Add(new StringInput { Id = strings.Count, A = new CombinerPlacement.XY(col * 200, i * 10), B = new CombinerPlacement.XY(col * 200, i * 10 + 8) });
            var opt = LightweightCablingOptions.CreateDefault();
            var res = LightweightCablingEngine.Place(new LightweightCablingRequest
            {
                Strings = strings, Options = opt,
                ExistingInverters = new[] { new InverterInput { Number = 1, Pos = new CombinerPlacement.XY(100, -50) } },
                RackExtents = new RackExtent[0],
            });
            Assert.True(res.Success, string.Join("; ", res.Warnings));
            Assert.Equal(Enumerable.Range(0, 40), res.Combiners.SelectMany(c => c.StringIds).OrderBy(i => i));
            // A row's short tail box joins a neighbour up to FillCap + 4; boxes never mix the two rows.
            Assert.All(res.Combiners, c => Assert.InRange(c.StringIds.Count, 1, opt.FillCap + 4));
            Assert.All(res.Combiners, c => Assert.Single(c.StringIds.Select(id => id / 20).Distinct()));
            Assert.All(res.L1ToL2Assignments.Values, inv => Assert.Equal(1, inv));

            string first = LightweightCablingCommands.CommitFeedersFromResult(d.Doc, res, opt);
            Assert.StartsWith(res.Combiners.Count + " comb feeder(s) committed", first);
            App.gInverterList.AddRange(res.Combiners.Select(c => Device(c.Number, c.Location.X, c.Location.Y)));
            App.gL2CollectorList.Add(Device(1, 100, -50, true));
            string again = LightweightCablingCommands.RerouteFeeders(d.Doc, new LightweightCablingOptions { DirectFeeders = true });
            Assert.Equal($"{res.Combiners.Count} direct feeder(s) drawn (replaced {res.Combiners.Count}).", again);
            Assert.Equal(res.Combiners.Count, PvcaseParityElectricalStatus.Read(d.Db).FeederCables);
            Assert.Equal("environment: 0 strings, 1 inverters - Simulate to string.", Palette.CablingViewPaletteSet.ShowStudio(false));
        }

        // LEAFLITEPLACE: string ids need not be list positions (here they start at 1); each row-aware home run
        // starts at its own string's A terminal.
        [Fact]
        public void CablingStudio_HomerunsFollowStringIds()
        {
            var strings = new List<StringInput>();
            for (int col = 0; col < 2; col++)
                for (int i = 0; i < 20; i++)
                    strings.Add(new StringInput { Id = strings.Count + 1, A = new CombinerPlacement.XY(col * 200, i * 10), B = new CombinerPlacement.XY(col * 200, i * 10 + 8) });
            var res = LightweightCablingEngine.Place(new LightweightCablingRequest
            {
                Strings = strings, Options = LightweightCablingOptions.CreateDefault(),
                ExistingInverters = new[] { new InverterInput { Number = 1, Pos = new CombinerPlacement.XY(100, -50) } },
                RackExtents = new RackExtent[0],
            });
            Assert.True(res.Success, string.Join("; ", res.Warnings));
            Assert.Equal(Enumerable.Range(1, 40), res.HomerunPaths.Select(h => h.StringId).OrderBy(i => i));
            Assert.All(res.HomerunPaths, h => Assert.Equal(res.StringATerminals[h.StringId], h.Points[0]));
        }

        // Homeruns, hub mode: a panel group wider than the split span is routed as zones; every zone of the first
        // group keeps that group's row angle, so its three rows of strings get rows 0, 1 and 2.
        [Fact]
        public void TrunkRouter_SplitFirstGroupKeepsItsRows()
        {
            Autodesk.AutoCAD.Geometry.Point2d P(double x, double y) => new Autodesk.AutoCAD.Geometry.Point2d(x, y);
            var router = new TrunkRouter();
            router.AddPanelGroupBoundary(new[] { P(-50, -50), P(2100, -50), P(2100, 250), P(-50, 250) }, 0, "NON TRACKING", 3);
            for (int x = 0; x <= 2000; x += 2000)
                for (int y = 0; y <= 200; y += 100)
                    router.AddStringEndpoints(P(x, y), P(x + 40, y), P(1000, -500), 1, "S" + x + "_" + y, "", "1." + y);
            var ends = router.ComputeRouting().Trunks.Select(t => t.EndpointData).Distinct().ToList();
            Assert.Equal(12, ends.Count);
            Assert.All(ends, e => Assert.Equal((int)e.Position.Y / 100, e.RowIndex));
        }

        // AddLBD / LEAFPLACELBD / LEAFLBDDIAG: 1.5 m down the picked direction (east when none); the LBD block
        // is defined once and tagged with its parent feeder.
        [Fact]
        public void LoadBreakDisconnect_OffsetAndBlock()
        {
            var p = LBDPlacement.OffsetFromUpstream(new LBDPoint(10, 10), 3, 4);
            Assert.Equal((10.9, 11.2), (System.Math.Round(p.X, 9), System.Math.Round(p.Y, 9)));
            Assert.Equal(11.5, LBDPlacement.OffsetFromUpstream(new LBDPoint(10, 0), 0, 0).X);
            Assert.Equal(-1.5, LBDPlacement.PlaceBetween(new LBDPoint(0, 0), new[] { new LBDPoint(-4, 0), new LBDPoint(-2, 0) }).X);

            var d = new Drawing();
            using (var tr = d.Db.TransactionManager.StartTransaction())
            {
                LbdBlockFactory.EnsureLbdRegApp(tr, d.Db);
                var id = LbdBlockFactory.EnsureLbdBlockExists(tr, d.Db);
                Assert.Equal(id, LbdBlockFactory.EnsureLbdBlockExists(tr, d.Db));
                Assert.Equal(3, ((BlockTableRecord)tr.GetObject(id, OpenMode.ForRead)).Cast<ObjectId>().Count());
                tr.Commit();
            }
            var tags = LbdBlockFactory.BuildLbdXData("2F").AsArray();
            var back = LbdBlockFactory.DecodeLbdXData(tags.Select(t => ((int)t.TypeCode, t.Value)).ToList());
            Assert.Equal(("2F", 2), (back.ParentFeederHandleHex, back.DeviceTypeMarker));
        }
    }
}
