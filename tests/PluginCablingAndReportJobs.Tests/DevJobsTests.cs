using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;
using ObteVio.Engineering;
using Xunit;

namespace ObteVio.Tests
{
    /// <summary>Diagnostics, automation sensors and smoke harnesses, and parity probes below the gate, and
    /// what a user sees of the routing, report, studio and developer commands in the host.</summary>
    public class DevJobsTests
    {
        // Every routing, cabling, shading, report and developer command typed after the loader started: the
        // subscription gate vetoes each one, the ~160 *DEMO probes included. ZALLETOR is a studio command: its palette
        // opens and, with no WebView2 here, offers the system browser instead.
        [Fact]
        public void Host_VetoesBranchCommandsAndOpensZalletor()
        {
            var probes = typeof(App).Assembly.GetTypes().SelectMany(t => t.GetMethods())
                .SelectMany(m => m.GetCustomAttributes(typeof(Autodesk.AutoCAD.Runtime.CommandMethodAttribute), false))
                .Select(a => ((Autodesk.AutoCAD.Runtime.CommandMethodAttribute)a).GlobalName).Where(n => n.EndsWith("DEMO")).Distinct().ToList();
            Assert.True(probes.Count > 150, probes.Count.ToString());
            var commands = ("Homeruns HomerunsAuto HomerunAdjust HomerunOptions HomerunRoutingConfig RouteL2Feeders LEAFTRENCH LEAFCABLETOTRAY " +
                "LEAFCABLEVIEW LEAFLITEPLACE LEAFLITEFREE LEAFLITEFEEDERS AddLBD LEAFPLACELBD LEAFLBDDIAG LEAFSHADING LEAFSHADINGOBJECT " +
                "LEAFVEGETATIONFROMCIVIL LEAFSHADINGSHOWAT LEAFSHADE LEAFSHADESIM LEAFSHADEEXPLAIN LEAFSHADOWEXPLAIN LEAFSHADOWCURTAIN " +
                "LEAFSHADECURTAIN LEAFSHADECOMPARE LEAFSHADELOSSMAP LEAFCLEARSHADEHEATMAP GUARDRAILS GUARDRAILSVALIDATE CableExport " +
                "InsertSchedules LEAFPROJECTSUMMARY LEAFLAYOUTINFO LEAFBOM LEAFPILEBLOCKMAP ReOpt LeafProfile LEAFSAMPLEBAKE LEAFHEALTHCHECK " +
                "LEAFPERF LEAFOPTIMIZESAFE LEAFOPTIMIZE LEAFPERFRESET LEAFPERFPROFILE LEAFPERFPROFILECLEAR LEAFSTORAGEAUDIT ZZDEV " +
                "LEAFSOLVERDEBUG LEAFCOMBINERDEBUG LEAFCOMBINERDIAG LEAFCOMBINERDUMP LEAFDIAG PanelGroupsSolveDebug LEAFDUMPSTATE " +
                "LEAFENTITYINSPECT LEAFCMDPROBE LEAFPICKMS LEAFRIBBONDUMP LEAFSMOKEZONEHEIGHT LEAFSMOKEHOMERUNOPTIONS " +
                "LEAFSMOKESTRINGSIZERPOPUP LEAFSMOKEDEVTOOLS LEAFSMOKEDEEPSEARCHSTATUS LEAFGRADINGPADHARNESS LEAFSETBACKHARNESS").Split(' ').Concat(probes).ToList();
            var home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dev-host-" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                string output = Repo.RunHost(string.Join("\n", commands) + "\nZALLETOR\nclick No\n", home, "ObteVio.Loader2024.dll");
                Assert.Equal(commands.Count, Regex.Matches(output, "This is a Branch design command. It needs a Branch subscription.").Count);
                Assert.Contains("** Leaf Platform: The in-palette view needs the Microsoft Edge WebView2 Runtime. Open QuavaVik Studio in your default browser instead?", output);
                Assert.DoesNotContain("; error:", output);
            }
            finally { Directory.Delete(home, true); }
        }

        // LEAFSOLVERDEBUG + LEAFCOMBINERDUMP/DIAG: with the trace on, each solve writes numbered request/response files
        // into a session folder; the combiner dump writes the problem (devices of the drawing) and the engine's answer; the
        // diagnosis classes each combiner against the panel groups and alleys.
        [Fact]
        public void Diagnostics_SolverTraceAndCombinerDump()
        {
            SolverDebugHelper.Enabled = true;
            try
            {
                SolverDebugHelper.StartSession();
                SolverDebugHelper.DumpRequest("grid", "G/1", "{\"a\":1}");
                SolverDebugHelper.DumpResponse("grid", "G/1", "not json");
            }
            finally { SolverDebugHelper.Enabled = false; }
            var root = Path.Combine(Path.GetTempPath(), "LeafSolverDebug");
            var session = new DirectoryInfo(root).GetDirectories().OrderByDescending(s => s.Name).First();
            Assert.Equal(new[] { "000_grid_req_G_1.json", "001_grid_resp_G_1.json" }, session.GetFiles().Select(f => f.Name).OrderBy(n => n));
            Assert.Equal("not json", File.ReadAllText(Path.Combine(session.FullName, "001_grid_resp_G_1.json")));
            Assert.Equal(new[] { "2026-01-01_00-00-00" }, SolverDebugRetention.FoldersToDelete(new[] { "2026-01-01_00-00-00", "2026-01-02_00-00-00", "x" }, 1));
            Assert.Equal("Solver debug is OFF.", SolverDebugStatusText.Line(false, root));

            var d = new Drawing();
            App.gL2CollectorList.Add(new Inverter { mNumber = 4, mHandle = "4A", IsL2 = true, mInsertPt = new Point2d(10, 20) });
            string file = new CombinerPlacementDumpCmd().DumpProblemAndSolution();
            Assert.True(File.Exists(file), file);
            Assert.Contains("4A", File.ReadAllText(file));
            App.gInverterList.Add(new Inverter { mNumber = 1, mHandle = "AA", mInsertPt = new Point2d(30, -100) });
            new CombinerDebugCmd().RunDiag();
            Assert.Contains("1 outside detected alleys", d.Log.ToString());
        }

        // LEAFSMOKE*: each dialog the smoke commands open builds and closes through AutoCAD's modal dialog
        // (StringHomeRunOptionsForm reads its icon from form resources this snapshot does not hold).
        [Fact]
        public void SmokeForms_OpenAndCancel()
        {
            var d = new Drawing();
            foreach (Func<Form> make in new Func<Form>[] { () => new ZoneHeightForm(),
                () => new StringSizerPopupForm(), () => new DevToolsForm(), () => new DeepSearchStatusForm() })
                using (var form = make())
                {
                    AcadStandIn.Session.PushInput(new[] { "cancel" });
                    Assert.Equal(DialogResult.Cancel, Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form));
                }
        }

        // ZONEHEIGHT: a string erased after it was assigned to a zone is skipped when the form draws the zone outlines.
        [Fact]
        public void ZoneHeightForm_OpensWithAStringErasedSinceAssigned()
        {
            var d = new Drawing();
            var strings = d.Add(Drawing.Pline("String", false, 0, 0, 10, 0), Drawing.Pline("String", false, 0, 5, 10, 5));
            var zone = new ElevationZone("North", 1.0, 3);
            zone.StringHandles.AddRange(strings.Select(s => s.Handle.ToString()));
            var dp = new DrawingProperties();
            dp.Default.ElevationZones = new System.Collections.Generic.List<ElevationZone> { zone };
            dp.Save();
            using (var tr = d.Db.TransactionManager.StartTransaction())
            {
                tr.GetObject(strings[0].ObjectId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite).Erase();
                tr.Commit();
            }
            using (var form = new ZoneHeightForm())
            {
                AcadStandIn.Session.PushInput(new[] { "cancel" });
                Assert.Equal(DialogResult.Cancel, Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form));
            }
        }

        // Parity probes, one representative per group: the value each probe writes to its JSON file.
        [Fact]
        public void Probes_NecCable_VoltageDrop()
        {
            Assert.Equal(0.645, NecCitation.VoltageDrop(10, 100, 1.29, 400).Result, 9);    // LEAFVDROPDEMO "basic"
            Assert.Equal(0.0, NecCitation.VoltageDrop(0, 100, 1.29, 400).Result);
            Assert.Equal(-0.645, NecCitation.VoltageDrop(-10, 100, 1.29, 400).Result, 9);  // "neg_I" mirrors "basic"
        }

        [Theory]                                     // LEAFCIRCUITTAGDEMO
        [InlineData("B5/10a", 10, 'B')]
        [InlineData("b5/10a", 10, 'A')]              // a lower-case lead is no type letter
        [InlineData("+33/12a", 12, 'A')]
        [InlineData("A1/9999999999", -1, 'A')]       // past Int32
        [InlineData("A1B2C3", -1, 'A')]
        public void Probes_Stringing_CircuitTag(string tag, int number, char type)
        {
            Assert.Equal(number, CircuitTagParser.Parse(tag, out char key));
            Assert.Equal(type, key);
        }

        [Fact]
        public void Probes_TrackerMath_Backtracking()   // LEAFBACKTRACKDEMO
        {
            Assert.Equal(-45.0, BacktrackingCalculator.IdealTrackingAngle(-45, 0, 0), 9);   // F1: equator at equinox follows the hour angle
            Assert.InRange(BacktrackingCalculator.SolarDeclination(172), 23.4, 23.5);       // F6: Spencer 1971 at the June solstice
            Assert.Throws<ArgumentException>(() => BacktrackingCalculator.BacktrackingAngle(30, 0, 1.0));
        }

        [Fact]
        public void Probes_TrackerMath_BacktrackingShadeLimit()   // LEAFBACKTRACKDEMO
        {
            Assert.Equal(50.0, BacktrackingCalculator.BacktrackingAngle(50, 0, 0.5), 9);                 // cos 50° > gcr: no shading, ideal tilt kept
            Assert.InRange(BacktrackingCalculator.BacktrackingAngle(75, 0, 0.5), 16.1, 16.3);           // 75° − acos(cos 75° / 0.5)
        }

        [Fact]
        public void Probes_Geometry_PolarAndAngles()    // LEAFPOLARDEMO, LEAFANGLERATDEMO, LEAFRTODDEMO
        {
            var p = new Point2d(2, 3).Polar(Math.PI / 4, Math.Sqrt(2));
            Assert.Equal((3.0, 4.0), (Math.Round(p.X, 12), Math.Round(p.Y, 12)));
            Assert.Equal(2 * Math.PI, (2 * Math.PI).AngleRationalise());                    // the 2 pi boundary stays
            Assert.Equal(Math.PI, (-Math.PI).AngleRationalise(), 12);
            Assert.Equal(90.0, (Math.PI / 2 - 1e-6).RtoD());                                // within 0.001 degrees snaps
        }

        // LEAFPICKMS: the 2 x 2 box goes round the given world point in a UCS moved 100 along X, and the user's view is
        // back once the pick is done.
        [Fact]
        public void PickModelspace_BoxIsInWorldCoordinatesUnderAnotherUcs()
        {
            var d = new Drawing();
            var line = d.Add(new Autodesk.AutoCAD.DatabaseServices.Line(new Point3d(0, 0, 0), new Point3d(10, 0, 0)))[0];
            d.Doc.Editor.CurrentUserCoordinateSystem = Matrix3d.Displacement(new Vector3d(100, 0, 0));
            var view = d.Doc.Editor.GetCurrentView();
            AcadStandIn.Session.PushInput(new[] { "5", "0" });
            new LeafSensorCmds().LeafPickModelspace();
            Assert.Contains("\"hits\":[\"" + line.Handle + "\"]", d.Log.ToString());
            var after = d.Doc.Editor.GetCurrentView();
            Assert.Equal((view.CenterPoint, view.Width, view.Height), (after.CenterPoint, after.Width, after.Height));
        }

        [Fact]
        public void Probes_Shading_CsvDemoRowLosses()   // LEAFSHADECSVDEMO
        {
            var d = new Drawing();
            new ShadeCsvDemoCommand().LeafShadeCsvDemoCommand();
            var csv = File.ReadAllLines(Path.Combine(Path.GetTempPath(), "leafshade_csvdemo.csv"));
            Assert.Equal("Clear-sky energy-weighted annual shading loss (%),42.31", csv[3]);
            Assert.Equal(new[] { "Row 0,10.00,10.00", "\"Row A, B\",25.75,25.75", "\"Say \"\"hi\"\"\",0.05,0.05", "\"R,\"\"X\"\"\",99.75,99.75",
                "ZeroRow,0.00,0.00", "FullRow,100.00,100.00" }, csv.Skip(7));
        }
    }
}
