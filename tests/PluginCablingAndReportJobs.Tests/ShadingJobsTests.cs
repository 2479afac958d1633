using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ObteVio.Pvcase;
using Xunit;

namespace ObteVio.Tests
{
    /// <summary>Shading scene and shading simulation below the gate.</summary>
    public class ShadingJobsTests
    {
        /// <summary>LEAFTRACK's north-south rows over a 30 m x 50 m site at the given pitch, drawn as LEAFTRACK draws them.</summary>
        internal static void Track(Database db, double pitch, double width = 30)
        {
            var site = new[] { (0.0, 0.0), (width, 0.0), (width, 50.0), (0.0, 50.0) };
            TrackerDrawer.DrawRows(db, TrackerRowGenerator.Generate(site, pitch, new TrackerModuleSpec(), 1.0, 0.0, null), new TrackerModuleSpec(), 1.0, 0.0, pitch, "LEAFTRACK");
        }

        // LEAFSHADINGOBJECT + LEAFSHADINGSHOWAT: a tree (canopy circle) and a station (rectangle) cast tails away
        // from the sun, as long as height / tan(elevation), on the shadows layer.
        [Fact]
        public void ShowAt_DrawsShadowTailsAwayFromTheSun()
        {
            var sun = SunPositionCalculator.Calculate(40, 0, new DateTime(2026, 6, 21, 12, 0, 0, DateTimeKind.Utc));
            Assert.Equal(73.4, sun.ElevationDeg, 0);                       // 90 - 40 + 23.4
            Assert.InRange(sun.AzimuthDeg, 175, 185);                       // due south at solar noon
            Assert.True(SunPositionCalculator.Calculate(40, 0, new DateTime(2026, 6, 21, 0, 0, 0, DateTimeKind.Utc)).IsNighttime);

            var d = new Drawing();
            d.Add<Entity>(new Circle(new Point3d(10, 10, 0), Vector3d.ZAxis, 3) { Layer = "LEAF-PVCASE-SHADING-TREE" },
                Drawing.Pline("LEAF-PVCASE-SHADING-STATION", true, 50, 0, 54, 0, 54, 2, 50, 2),
                new Circle(new Point3d(0, 0, 0), Vector3d.ZAxis, 3) { Layer = "0" });
            int drawn = ShadeProjection.DropShadowTails(d.Db, 45, 180, 6, 2.5, 2, 200, "LEAF-PVCASE-SHADOWS", 0.5);
            Assert.Equal(5, drawn);
            var tree = d.All<Line>().Single(l => l.StartPoint.X == 10);
            Assert.Equal((10.0, 22.0), (Math.Round(tree.EndPoint.X, 9), Math.Round(tree.EndPoint.Y, 9)));   // north: 6 m / tan 45 at 0.5 m/unit
            Assert.Equal(200 / 0.5, ShadeProjection.TailLength(6, -5, 200) / 0.5);   // sun down: the cap
            Assert.Equal(6, ShadeProjection.WipeLayer(d.Db, "LEAF-PVCASE-SHADOWS") + 1);
        }

        // LEAFSHADINGOBJECT: far east (Tokyo) at 23:00 UTC it is 8 am solar time, so the sun stands in the east.
        [Fact]
        public void SunPosition_MorningFarEastIsInTheEast()
        {
            var sun = SunPositionCalculator.Calculate(35.7, 139.7, new DateTime(2026, 6, 20, 23, 0, 0, DateTimeKind.Utc));
            Assert.False(sun.IsNighttime);
            Assert.InRange(sun.AzimuthDeg, 45, 135);
        }

        // LEAFSHADE: the 8760-hour clear-sky table over drawn tracker rows; inner rows lose more than the edge
        // rows (shaded from one side only), closer rows lose more, and the CSV lists one line per row.
        [Fact]
        public void AnnualShade_RowsReadBackIntoTableAndCsv()
        {
            var d = new Drawing();
            Track(d.Db, 5.0);
            var rows = TrackerRowReader.ReadTrackerRows(d.Db, 1.0);
            Assert.Equal(6, rows.Count);
            var geom = new TrackerShadeGeometry { CollectorWidthM = 2.1, Backtracking = false };
            var table = ShadeTableGenerator.Generate(rows, 37, 0, geom);
            var loss = table.Rows.Select(r => r.AnnualEnergyWeightedShadeLoss).ToList();
            Assert.All(table.Rows, r => Assert.Equal(8760, r.HourlyFractions.Length));
            Assert.True(loss[0] < loss[2] && loss[5] < loss[2], string.Join(",", loss));
            Assert.InRange(table.AnnualShadeLoss, loss.Min(), loss.Max());

            var wide = new Drawing();
            Track(wide.Db, 10.0, 60);
            Assert.True(ShadeTableGenerator.Generate(TrackerRowReader.ReadTrackerRows(wide.Db, 1.0), 37, 0, geom).AnnualShadeLoss < table.AnnualShadeLoss);

            var csv = ShadeCommand.BuildCsv(table, 37, 0).Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            Assert.Equal("Row,Clear-Sky Energy-Weighted Shade Loss (%),Time-Weighted Shade Loss (%)", csv[6]);
            Assert.Equal(6, csv.Skip(7).Count(l => l.Length > 0));
        }

        // LEAFSHADELOSSMAP bins: inclusive upper edges, NaN and negatives in the first bin, all above 20 % in the last.
        [Theory]
        [InlineData(double.NaN, 0)]
        [InlineData(-1.0, 0)]
        [InlineData(0.5, 2)]
        [InlineData(0.51, 3)]
        [InlineData(20.0, 18)]
        [InlineData(55.0, 19)]
        public void ShadeLossGradient_Bins(double lossPct, int bin) => Assert.Equal(bin, ShadeLossGradient.GetBinIndex(lossPct));
    }
}
