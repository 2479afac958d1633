using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ObteVio.LightweightCabling;
using ObteVio.Pvcase;
using Xunit;

namespace ObteVio.Tests
{
    /// <summary>Shading scene and loss map, layout BOM, homerun routing branch and the cabling studio's commit
    /// below the gate.</summary>
    public class SlipJobsTests
    {
        // LEAFSHADINGOBJECT: the fence polyline lands on its own layer, so the shading scene casts its shadow.
        [Fact]
        public void ShadingObjectFence_OnItsLayerCastsShadow()
        {
            var d = new Drawing();
            // The dialog's object list reads "Tree" until another kind is picked.
            AcadStandIn.Session.PushInput(new[] { "select Tree Fence", "click OK", "-20,-20", "220,-20", "" });
            new LeafShadingObjectCommand().LeafShadingObject();
            Assert.Equal("LEAF-PVCASE-SHADING-FENCE", d.All<Polyline>().Single().Layer);
            Assert.Equal(2, ShadeProjection.DropShadowTails(d.Db, 45, 180, 6, 2.5, 2, 200, "LEAF-PVCASE-SHADOWS", 1));
        }

        // LEAFSHADE: each row's yearly loss (%) is kept under the row's block handle, which is what
        // LEAFSHADELOSSMAP and LEAFCLEARSHADEHEATMAP read back.
        [Fact]
        public void Shade_StoresEachRowsLossUnderItsBlockHandle()
        {
            var d = new Drawing();
            ShadingJobsTests.Track(d.Db, 5.0);
            string csv = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
            AcadStandIn.Session.PushInput(new[] { "Meters", "37", "0", "2.1", csv });
            new ShadeCommand().LeafShadeCommand();
            File.Delete(csv);

            var rows = TrackerRowReader.ReadTrackerEntities(d.Db, 1.0);
            var table = ShadeTableGenerator.Generate(rows.Select(r => r.Row).ToList(), 37, 0,
                new TrackerShadeGeometry { CollectorWidthM = 2.1, MetersPerUnit = 1.0, Backtracking = true });
            var stored = new DrawingProperties(d.Doc).Default.ShadeLossPerModule;
            Assert.Equal(rows.Count, stored.Count);
            using (var tr = d.Db.TransactionManager.StartTransaction())
                foreach (var kv in stored)
                {
                    Assert.True(d.Db.TryGetObjectId(new Handle(long.Parse(kv.Key, NumberStyles.HexNumber)), out ObjectId id));
                    Assert.IsType<BlockReference>(tr.GetObject(id, OpenMode.ForRead));
                    int j = rows.FindIndex(r => r.Handle == kv.Key);
                    Assert.Equal(table.Rows[j].AnnualEnergyWeightedShadeLoss, kv.Value);
                }
        }

        // LEAFLAYOUTINFO: the BOM's single total row shows the modules placed, not frames x 48.
        [Fact]
        public void LayoutInfoBom_TotalIsModulesPlaced()
        {
            var d = new Drawing();
            ShadingJobsTests.Track(d.Db, 6.0);
            var m = LayoutMetricsAggregator.Compute(d.Db);
            using (var bom = new Palette.LeafLayoutInfoBomControl())
            {
                bom.Populate();
                var total = bom.Controls.OfType<DataGridView>().Single().Rows[0];
                Assert.Equal(("Total", m.Modules.ToString()), ((string)total.Cells[0].Value, (string)total.Cells[3].Value));
            }
            Assert.NotEqual(m.Frames * 48, m.Modules);
        }

        // Homeruns: a small job is asked Hub/Direct and gets trunks HomerunAdjust can edit; only a very large one
        // (the 1000-string threshold) takes the direct utility-scale branch.
        [Fact]
        public void Homeruns_DirectBranchOnlyForVeryLargeJobs()
        {
            Properties.Settings.Default.TaggingInformation = null;
            var d = new Drawing();
            for (int i = 0; i < 4; i++) d.Cable(AppConstants.String, "+" + (i + 1) + "/1a", "10", i * 20, 0, i * 20, 100);
            App.gInverterList.Add(new Inverter { mNumber = 1, mHandle = "A1", mInsertPt = new Point2d(30, -100) });
            AcadStandIn.Session.PushInput(new[] { "Hub", "Auto" });
            new OptiHomerunCmd().Run(true, false);
            Assert.Contains("Routing mode [Hub/Direct]", d.Log.ToString());
            var trunk = d.All<Polyline>().First(p => p.Layer == "HOMERUN-TRUNK");
            var mid = trunk.GetPoint2dAt(0) + (trunk.GetPoint2dAt(1) - trunk.GetPoint2dAt(0)) / 2;
            AcadStandIn.Session.PushInput(new[] { "Insert", $"{mid.X},{mid.Y}", $"{mid.X + 7},{mid.Y + 9}" });
            new OptiAdjustCmd().Run();
            Assert.Contains(new Point2d(mid.X + 7, mid.Y + 9), Enumerable.Range(0, trunk.NumberOfVertices).Select(trunk.GetPoint2dAt));

            var large = new Drawing();
            for (int i = 0; i < 1000; i++) large.Cable(AppConstants.String, "+" + (i + 1) + "/1a", "10", i * 20, 0, i * 20, 100);
            App.gInverterList.Add(new Inverter { mNumber = 1, mHandle = "A1", mInsertPt = new Point2d(30, -100) });
            new OptiHomerunCmd().Run(true, true);
            Assert.Equal(2000, large.All<Polyline>().Count(p => p.Layer == "LEAF-DC-HOMERUN"));
        }

        // HOMERUNADJUST Angle: the intermediate vertex nearest the click moves, not an earlier one within 100 ft.
        [Fact]
        public void HomerunAdjust_AngleMovesTheClickedVertex()
        {
            var d = new Drawing();
            var trunk = d.Add(Drawing.Pline("HOMERUN-TRUNK", false, 0, 0, 30, 0, 60, 0, 90, 0))[0];
            AcadStandIn.Session.PushInput(new[] { "Angle", "60,1", "60,40" });
            new OptiAdjustCmd().Run();
            Assert.Equal(new[] { new Point2d(0, 0), new Point2d(30, 0), new Point2d(60, 40), new Point2d(90, 0) },
                Enumerable.Range(0, trunk.NumberOfVertices).Select(trunk.GetPoint2dAt));
        }

        // LEAFCABLEVIEW Commit: the combiner blocks of an earlier run are all replaced although each erase takes
        // the combiner out of the list the erase walks (the document handler's reaction to the erase).
        [Fact]
        public void CablingStudioCommit_ErasesEveryWatchedCombiner()
        {
            var d = new Drawing();
            AcadCommandBase.RegisterApp(d.Db);
            using (var tr = d.Db.TransactionManager.StartTransaction())
            {
                var def = AcadCommandBase.CreateInverterBlock(tr, d.Db, Properties.Settings.Default.InverterBlock, 10);
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(d.Db), OpenMode.ForWrite);
                for (int i = 1; i <= 3; i++)
                {
                    var br = new BlockReference(new Point3d(i * 50, 0, 0), def);
                    ms.AppendEntity(br);
                    tr.AddNewlyCreatedDBObject(br, true);
                    var number = new AttributeReference { Tag = "NUMBER", TextString = "A" + i };
                    br.AttributeCollection.AppendAttribute(number);
                    tr.AddNewlyCreatedDBObject(number, true);
                    Inverter.WriteInverterXData(tr, br, false, 'A', 4, null);
                }
                tr.Commit();
            }
            var strings = Enumerable.Range(0, 4).Select(i => new StringInput { Id = i, A = new CombinerPlacement.XY(0, i * 10), B = new CombinerPlacement.XY(0, i * 10 + 8) }).ToList();
            var opt = LightweightCablingOptions.CreateDefault();
            var res = LightweightCablingEngine.Place(new LightweightCablingRequest
            {
                Strings = strings, Options = opt, RackExtents = new RackExtent[0],
                ExistingInverters = new[] { new InverterInput { Number = 1, Pos = new CombinerPlacement.XY(100, -50) } },
            });
            var handler = new DocumentEventHandler();
            AcadStandIn.Session.RaiseIdle();
            App.gDocumentEventHandler = handler;
            try
            {
                Assert.Contains("replaced 3 combiners", LightweightCablingCommands.CommitResult(d.Doc, res, opt));
                Assert.Empty(d.All<BlockReference>());
            }
            finally
            {
                App.gDocumentEventHandler = null;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated -= handler.documentActivated;
            }
        }
    }
}
