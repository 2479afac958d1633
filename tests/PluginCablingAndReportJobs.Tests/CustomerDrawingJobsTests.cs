using System;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using ObteVio.Performance;
using Xunit;

namespace ObteVio.Tests
{
    /// <summary>Opening a customer drawing and LEAFOPTIMIZE on a drawing that has a file, below the gate.</summary>
    public class CustomerDrawingJobsTests
    {
        // A grouped layout saved to a file and opened again: the customer-drawing scan finds its panel group and names
        // the project after the file; LEAFOPTIMIZE's cleanup backs the file up beside it and purges the unused layer.
        [Fact]
        public void CustomerDrawing_OpenedFromFileIsScannedAndOptimised()
        {
            var d = new Drawing();
            d.Add(Drawing.Pline("0", true, 0, 0, 40, 0, 40, 80, 0, 80), Drawing.Pline("0", true, 41, 0, 81, 0, 81, 80, 41, 80));
            using (var tr = d.Db.TransactionManager.StartTransaction())
            {
                var junk = new LayerTableRecord { Name = "JUNK" };
                ((LayerTable)tr.GetObject(d.Db.LayerTableId, OpenMode.ForWrite)).Add(junk);
                tr.AddNewlyCreatedDBObject(junk, true);
                tr.Commit();
            }
            AcadStandIn.Session.PushInput(new[] { "", "ALL" });
            new BranchCmd(false).CreatePanelGroups();
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "customer-dwg-" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                var file = Path.Combine(dir, "north_site-plan.dwg");
                d.Db.SaveAs(file, DwgVersion.Current);
                var doc = Application.DocumentManager.Open(file, false);

                var scan = CustomerDwgStartupAnalyzer.Analyze(doc, true);
                Assert.Equal((1, "North Site Plan", true), (scan.PanelGroupCount, scan.SuggestedProjectName, scan.IsCustomerDwg));

                var result = PerformanceCleanupService.Run(doc, true);
                Assert.True(result.Succeeded, result.Warning);
                Assert.StartsWith(Path.Combine(dir, "north_site-plan.leafperf-"), result.BackupPath);
                Assert.True(File.Exists(result.BackupPath));
                Assert.Equal(1, result.PurgedByCategory["layer"]);
                doc.CloseAndDiscard();
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
