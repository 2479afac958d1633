/*
 * Checks that the COLLADA and PVC exporters both carry the ground out to the grid's far edge. Each
 * exporter writes a subset of the points of the same 10 x 10 elevation grid into a temp folder
 * made for this run. Each file's position array is read back as x y z triples, and the largest x
 * and the largest y must both be 200.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ObteVio.SiteFromMap;
using Xunit;

namespace ObteVio.Tests
{
    /// <summary>LEAFEXPORTSCENE: the decimated ground keeps the grid's last row and column.</summary>
    public class SceneExportEdgeTests
    {
        // A 10 x 10 grid over 0..200 m: the DAE (every 4th point) and the PVC (every 12th) ground both reach 200 m.
        [Fact]
        public void SceneGround_ReachesTheGridsFarEdges()
        {
            // Row-major values 100 + column index, so the ground rises 0 to 9 m west to east in
            // every row.
            var dtm = Enumerable.Range(0, 100).Select(i => 100.0 + i % 10).ToArray();
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "scene-" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                // Each exporter gets its own clone, so nothing one writer does to its array can
                // reach the other.
                ColladaExporter.Write(Path.Combine(dir, "s.dae"), (double[])dtm.Clone(), null, 10, 10, 0, 200, 0, 200);
                PvcExporter.Write(Path.Combine(dir, "s.pvc"), (double[])dtm.Clone(), null, 10, 10, 0, 200, 0, 200, null);
                // Pairs each file with the id of the element that holds its ground positions.
                foreach (var (file, id) in new[] { ("s.dae", "ground-positions-array"), ("s.pvc", "topography_mesh-positions-array") })
                {
                    // Single() fails if the id is missing or repeated; the text is split into
                    // space-separated numbers.
                    var xyz = XDocument.Load(Path.Combine(dir, file)).Descendants().Single(e => (string)e.Attribute("id") == id).Value
                        .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(double.Parse).ToList();
                    var xs = Enumerable.Range(0, xyz.Count / 3).Select(i => xyz[3 * i]).ToList();
                    var ys = Enumerable.Range(0, xyz.Count / 3).Select(i => xyz[3 * i + 1]).ToList();
                    Assert.Equal((200.0, 200.0), (xs.Max(), ys.Max()));
                }
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
