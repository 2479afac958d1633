using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ObteVio.Pvcase;
using Xunit;

namespace ObteVio.Tests
{
    /// <summary>LEAFSETBACK below the gate: the inward ring it appends, or none when the setback is too large.</summary>
    public class SetbackOffsetTests
    {
        // An inward offset that collapses the boundary gives no ring (the "setback too large" branch), one that fits gives the inset ring.
        [Fact]
        public void Setback_TooLargeGivesNoRing()
        {
            var square = new Polyline();
            foreach (var (x, y) in new[] { (0.0, 0.0), (200.0, 0.0), (200.0, 200.0), (0.0, 200.0) }) square.AddVertexAt(square.NumberOfVertices, new Point2d(x, y), 0, 0, 0);
            square.Closed = true;
            var offsetInward = typeof(LeafSetbackCommand).GetMethod("OffsetInward", BindingFlags.NonPublic | BindingFlags.Static);
            List<Polyline> Rings(double distance) => (List<Polyline>)offsetInward.Invoke(null, new object[] { square, distance });
            Assert.Null(Rings(150));
            Assert.Null(Rings(100));
            Assert.Equal(80 * 80, Rings(60).Single().Area, 6);
        }
    }
}
