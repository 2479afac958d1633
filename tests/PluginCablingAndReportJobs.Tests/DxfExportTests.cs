using System;
using System.Security.Cryptography;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ObteVio.AutoCadWebBridge;
using Xunit;

namespace ObteVio.Tests
{
    /// <summary>ZALLETOR web palette below the gate: the host bridge's export_dxf.</summary>
    public class DxfExportTests
    {
        // export_dxf hands the page the drawing as DXF bytes with their SHA-256.
        [Fact]
        public void Bridge_ExportsDrawingAsDxf()
        {
            var d = new Drawing();
            d.Add(new Circle(new Point3d(200, 40, 0), Vector3d.ZAxis, 5));
            var export = new AutoCadHostCommandTarget(d.Doc).ExportDxf();
            Assert.Contains("CIRCLE", Encoding.ASCII.GetString(export.Bytes));
            using (var sha = SHA256.Create())
                Assert.Equal(BitConverter.ToString(sha.ComputeHash(export.Bytes)).Replace("-", "").ToLowerInvariant(), export.Sha256);
        }
    }
}
