using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;
using ObteVio.Guardrails.Core;
using ObteVio.Guardrails.UI;
using ObteVio.Performance;
using ObteVio.ProjectSummaryLive;
using ObteVio.Pvcase;
using Xunit;

namespace ObteVio.Tests
{
    /// <summary>Design-rule checks, cable export and schedules, summary and layout metrics, BOM and
    /// piling, design profiles and drawing performance below the gate.</summary>
    public class ReportJobsTests
    {
        /// <summary>Two strings on inverter 1 (10 and 12 panels) with their start/end homeruns, as Homeruns leaves them.</summary>
        private static Drawing Strings()
        {
            Properties.Settings.Default.TaggingInformation = null;
            var d = new Drawing();
            d.Cable(AppConstants.String, "+1/1a", "10", 0, 0, 0, 100);
            d.Cable(AppConstants.HomeRunStart, "+1/1a", "NA", 0, 100, 0, 400);
            d.Cable(AppConstants.String, "+2/1b", "12", 20, 0, 20, 100);
            d.Cable(AppConstants.HomeRunEnd, "+2/1b", "NA", 20, 100, 20, 700);
            return d;
        }

        // GUARDRAILS: the snapshot is read from the drawing (site temperature from its coordinates, each device
        // once), the engine grades it and the report is exported as JSON.
        [Fact]
        public void Guardrails_CollectsSnapshotFromDrawingAndExports()
        {
            var d = new Drawing();
            var dp = new DrawingProperties();
            dp.Default.ProjectLatitude = 39.7;
            dp.Default.ProjectLongitude = -105.0;
            dp.Default.InverterTypes['A'] = new InverterTypeConfig { TypeKey = 'A', ModelName = "INV", MaxDcVoltage = 1500, MaxAcPowerKw = 10 };
            dp.Save();
            var shared = new Inverter { mNumber = 1, mHandle = "3F" };
            App.gInverterList.Add(shared);
            App.gL2CollectorList.AddRange(new[] { shared, new Inverter { mNumber = 2, mHandle = "3f", IsL2 = true }, new Inverter { mNumber = 3, mHandle = "40", IsL2 = true } });

            var snap = DesignSnapshotCollector.Collect();
            Assert.False(snap.CollectionIncomplete);
            Assert.Equal(2, snap.InverterCount);
            Assert.Equal(Engineering.DesignTemperatureLookup.GetMinTempC(39.7, -105.0), snap.DesignMinTempC);
            Assert.DoesNotContain("DesignMinTempC", snap.SyntheticFields);
            Assert.Equal("INV", snap.InverterTypes['A'].ModelName);

            var results = new GuardrailEngine().EvaluateAll(snap);
            string path = Path.GetTempFileName();
            GuardrailsReportExporter.ExportJson(path, results);
            var json = JObject.Parse(File.ReadAllText(path));
            File.Delete(path);
            Assert.Equal(results.Count, json.Descendants().OfType<JProperty>().Count(p => p.Name == "ruleId" || p.Name == "RuleId"));
        }

        // GUARDRAILS: the module Isc is the String Sizer answer's isc, saved beside Imp, not the module's Imp.
        [Fact]
        public void Guardrails_SnapshotTakesIscFromTheStringSizerAnswer()
        {
            new Drawing();
            var s = Properties.Settings.Default;
            var (imp, response) = (s.Imp, s.LastStringSizerResponse);
            s.Imp = 13.0;
            s.LastStringSizerResponse = "{\"isc\":14.0,\"imp\":13.0}";
            try { Assert.Equal(14.0, DesignSnapshotCollector.Collect().ModuleIsc); }
            finally { (s.Imp, s.LastStringSizerResponse) = (imp, response); }
        }

        // CableExport + InsertSchedules: two string circuits (default "+string/inverter mppt" tags) with their
        // homeruns; every non-empty schedule is inserted as a table at the picked point, the strings by inverter and MPPT.
        [Fact]
        public void Schedules_CircuitsAndTablesFromCables()
        {
            var d = Strings();
            var circuits = new StringCalculations().performCalc(null);
            Assert.Equal(new[] { "+1/1a", "+2/1b" }, circuits.Select(c => c[0].mCircuit));
            Assert.Equal("CableExport: 2 circuit(s), 2 homerun cable(s).", new StringExportCmd().Run(true, false).Title);

            AcadStandIn.Session.PushInput(new[] { "0,0" });
            new InsertSchedulesCmd().Run();
            var tables = d.All<Table>();
            Assert.True(tables.Count > 0, d.Log.ToString());
            Assert.All(tables, t => Assert.Equal("LEAF-SCHEDULES", t.Layer));
            Assert.Contains($"Inserted {tables.Count} schedule table(s).", d.Log.ToString());
            var strings = tables.Single(t => t.Cells[0, 0].TextString == "STRING SCHEDULE");
            Assert.Equal(new[] { "1 A 1 10", "1 B 2 12" }, Enumerable.Range(2, 2).Select(r => string.Join(" ", new[] { 0, 1, 2, 4 }.Select(c => strings.Cells[r, c].TextString))));
        }

        // InsertSchedules with optimizers at 2:1 (two modules per optimizer): the 22 modules of the two strings need 11.
        [Fact]
        public void Schedules_OptimizerQuantityAtTwoModulesPerOptimizer()
        {
            var d = Strings();
            var (use, ratio) = (Properties.Settings.Default.UseOptimizers, Properties.Settings.Default.OptimizerRatio);
            Properties.Settings.Default.UseOptimizers = true;
            Properties.Settings.Default.OptimizerRatio = "2:1";
            try
            {
                AcadStandIn.Session.PushInput(new[] { "0,0" });
                new InsertSchedulesCmd().Run();
            }
            finally { (Properties.Settings.Default.UseOptimizers, Properties.Settings.Default.OptimizerRatio) = (use, ratio); }
            var eq = d.All<Table>().Single(t => t.Cells[0, 0].TextString == "EQUIPMENT SCHEDULE");
            int optimizer = Enumerable.Range(0, eq.Rows.Count).First(r => eq.Cells[r, 0].TextString == "- OPTIMIZER -");
            int quantity = Enumerable.Range(optimizer, eq.Rows.Count - optimizer).First(r => eq.Cells[r, 0].TextString == "Quantity");
            Assert.Equal("11", eq.Cells[quantity, 1].TextString);
        }

        // LEAFPROJECTSUMMARY + LEAFLAYOUTINFO: circuits read from the drawing into the summary workbook; layout metrics
        // over drawn tracker rows and the site boundary.
        [Fact]
        public void Summary_AndLayoutMetricsFromDrawing()
        {
            var d = Strings();
            var input = ProjectSummaryLiveCollector.Collect(d.Doc);
            Assert.Equal(new[] { 10, 12 }, input.Strings.Select(s => s.PanelCount));
            Assert.Equal(new[] { 33.333333, 58.333333 }, input.Circuits.Select(c => Math.Round(c.LengthFt, 6)));   // string + homerun, inches to feet
            var result = ProjectSummaryWorkbook.Build(input);
            Assert.Equal(2, result.Circuits.Count);
            Assert.Contains("+2/1b", ProjectSummaryDocument.ToPlainText(ProjectSummaryDocument.Render(result, "P1")));

            var site = new Drawing();
            site.Db.Insunits = UnitsValue.Meters;
            ShadingJobsTests.Track(site.Db, 6.0);
            site.Add(Drawing.Pline("SITE", true, 0, 0, 30, 0, 30, 50, 0, 50));
            var m = LayoutMetricsAggregator.Compute(site.Db);
            Assert.Equal((5, 5 * 49), (m.Frames, m.Modules));
            Assert.Equal(1500, m.BoundaryAreaSqM, 6);
            Assert.InRange(m.CoverageRatio.Value, 0.3, 0.4);    // 5 rows x 2.1 m x ~50 m over 1500 m2
        }

        // LEAFAREAS + LEAFLAYOUTINFO: two areas added in the Project Areas dialog, each picked its own boundary, are saved
        // on OK; the layout metrics give a row for each.
        [Fact]
        public void Areas_SavedOnOkGiveLayoutMetricRows()
        {
            var site = new Drawing();
            site.Db.Insunits = UnitsValue.Meters;
            ShadingJobsTests.Track(site.Db, 6.0);
            var b = site.Add(Drawing.Pline("0", true, 0, 0, 10, 0, 10, 50, 0, 50), Drawing.Pline("0", true, 10, 0, 30, 0, 30, 50, 10, 50));
            AcadStandIn.Session.PushInput(new[] { "click \"Add Area\"", "click \"Add Area\"", "click \"Pick Boundary on Canvas\"", b[0].Handle.ToString(),
                "select gridPvAreas 1", "click \"Pick Boundary on Canvas\"", b[1].Handle.ToString(), "ok" });
            new LeafAreasCommand().LeafAreas();
            var m = LayoutMetricsAggregator.Compute(site.Db);
            Assert.Equal(new[] { ("Area 1", 500.0), ("Area 2", 1000.0) }, m.AreaMetrics.Select(a => (a.Name, Math.Round(a.BoundaryAreaSqM, 6))));
        }

        // LEAFAREAS: Enter at "Edit Sub-Area Id" keeps the id shown as the default.
        [Fact]
        public void Areas_EnterAtSubAreaIdKeepsIt()
        {
            var site = new Drawing();
            AcadStandIn.Session.PushInput(new[] { "click \"Add Area\"", "click \"Edit Sub-Area Id\"", "A1", "click \"Edit Sub-Area Id\"", "", "ok" });
            new LeafAreasCommand().LeafAreas();
            Assert.Equal("A1", Assert.Single(PvAreaStore.Load(site.Db)).SubAreaId);
        }

        // LEAFBOM + LEAFPILEBLOCKMAP: the BOM CSV of drawn rows; the tracker polylines form one pile source, and a
        // mapping saved in the drawing is found again.
        [Fact]
        public void BomAndPileMapping_FromTrackerRows()
        {
            var d = new Drawing();
            ShadingJobsTests.Track(d.Db, 6.0);
            var bom = TrackerBomCalculator.Compute(TrackerRowReader.ReadTrackerRows(d.Db, 1.0), new TrackerModuleSpec(), 5.0);
            string csv = bom.ToCsv();
            Assert.Equal(bom.Lines.Count + 1, csv.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Length);

            var sources = PileBlockMappingStore.DetectSources(d.Db);
            var native = Assert.Single(sources);
            Assert.Equal(5, native.InstanceCount);
            Assert.Equal("unmapped", native.StatusText);
            var doc = new PileBlockMappingDocument();
            doc.Upsert(new PileBlockMapping { Signature = native.Signature, DisplayName = "rows" });
            doc.Upsert(new PileBlockMapping { Signature = native.Signature.ToUpperInvariant(), DisplayName = "rows 2" });
            PileBlockMappingStore.Write(d.Db, doc);
            Assert.Equal("rows 2", PileBlockMappingStore.Read(d.Db).Find(native.Signature).DisplayName);
            Assert.Equal("mapped", PileBlockMappingStore.DetectSources(d.Db).Single().StatusText);
        }

        // LEAFBOM under a culture with a decimal comma: the tube length stays one Quantity field.
        [Fact]
        public void BomCsv_UnderADecimalCommaCultureKeepsTheQuantityOneField()
        {
            var d = new Drawing();
            ShadingJobsTests.Track(d.Db, 6.0);
            var bom = TrackerBomCalculator.Compute(TrackerRowReader.ReadTrackerRows(d.Db, 1.0), new TrackerModuleSpec(), 5.0);
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            string csv;
            try { csv = bom.ToCsv(); }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
            string tube = csv.Split('\n').Select(l => l.TrimEnd('\r')).First(l => l.StartsWith("Torque Tube,") && l.Contains(",m,"));
            Assert.EndsWith(",m," + bom.TotalTubeLengthM.ToString("F2", System.Globalization.CultureInfo.InvariantCulture), tube);
        }

        // LeafProfile (+ LEAFSAMPLEBAKE, ReOpt): profiles made at the command line are saved in the drawing and read
        // back; ReOpt counts each string's panels once.
        [Fact]
        public void Profiles_CreateSwitchAndPersist()
        {
            var d = new Drawing();
            AcadStandIn.Session.PushInput(new[] { "New", "Base", "Yes", "New", "Alt", "Switch", "A", "Rename", "B", "Wide", "eXit" });
            new ProfileCommand().Execute();
            DesignProfileManager.InvalidateCache(d.Db);
            var mgr = DesignProfileManager.LoadFromDrawing(d.Db);
            Assert.Equal(new[] { "[A] Base", "[B] Wide" }, mgr.Profiles.Select(p => p.ToString()));
            Assert.Equal("A", mgr.ActivePrefix);

            var pairs = new[] { ("+1/1a", "10"), ("+1/1a", "10"), ("+2/1a", "12"), ("+3/1a", "NA") }
                .Select(p => new System.Collections.Generic.KeyValuePair<string, string>(p.Item1, p.Item2)).ToList();
            Assert.Equal(22, ReoptProjectFacts.CountPanelsOncePerString(pairs, out int parsed, out int unknown));
            Assert.Equal((2, 1), (parsed, unknown));
            Assert.Equal(8.8, ReoptProjectFacts.DcKw(22, 400), 9);
        }

        // A new profile freezes the active profile's layers; deleting a profile erases its entities in paper space too.
        [Fact]
        public void Profiles_NewFreezesActiveAndDeleteErasesPaperSpace()
        {
            var d = new Drawing();
            DesignProfileManager.InvalidateCache(d.Db);
            try
            {
                d.Add(new Line(new Point3d(0, 0, 0), new Point3d(1, 0, 0)) { Layer = "A_String" });
                var mgr = DesignProfileManager.For(d.Db);
                mgr.CreateProfile(d.Db, "Base", false);
                var paper = new Line(new Point3d(0, 0, 0), new Point3d(1, 0, 0)) { Layer = "A_String" };
                using (var tr = d.Db.TransactionManager.StartTransaction())
                {
                    var ps = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockPaperSpaceId(d.Db), OpenMode.ForWrite);
                    ps.AppendEntity(paper);
                    tr.AddNewlyCreatedDBObject(paper, true);
                    tr.Commit();
                }
                mgr.CreateProfile(d.Db, "Alt", false);
                using (var tr = d.Db.TransactionManager.StartTransaction())
                    Assert.True(((LayerTableRecord)tr.GetObject(((LayerTable)tr.GetObject(d.Db.LayerTableId, OpenMode.ForRead))["A_String"], OpenMode.ForRead)).IsFrozen);
                mgr.DeleteProfile(d.Db, "A");
                Assert.True(paper.IsErased);
            }
            finally { DesignProfileManager.InvalidateCache(d.Db); }
        }

        // LeafProfile: profiles stored in the drawing that cannot be read are not overwritten, and New changes no layer.
        [Fact]
        public void Profiles_AnUnreadableStoreIsNotOverwritten()
        {
            var d = new Drawing();
            DesignProfileManager.InvalidateCache(d.Db);
            try
            {
                DesignProfileManager.For(d.Db).CreateProfile(d.Db, "Base", false);
                Xrecord Stored(Transaction tr) => (Xrecord)tr.GetObject(((DBDictionary)tr.GetObject(((DBDictionary)tr.GetObject(d.Db.NamedObjectsDictionaryId,
                    OpenMode.ForRead)).ExtensionDictionary, OpenMode.ForRead)).GetAt("LEAF-DESIGN-PROFILES"), OpenMode.ForWrite);
                string damaged;
                using (var tr = d.Db.TransactionManager.StartTransaction())
                {
                    var xrec = Stored(tr);
                    damaged = ((string)xrec.Data.AsArray()[0].Value).Substring(1);
                    xrec.Data = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataAsciiString, damaged));
                    tr.Commit();
                }
                DesignProfileManager.InvalidateCache(d.Db);
                var mgr = DesignProfileManager.For(d.Db);
                Assert.Empty(mgr.Profiles);
                d.Add(new Line(new Point3d(0, 0, 0), new Point3d(1, 0, 0)) { Layer = "String" });
                AcadStandIn.Session.PushInput(new[] { "New", "Alt", "Yes", "eXit" });
                new ProfileCommand().Execute();
                Assert.Contains("could not be read, so they are not overwritten", d.Log.ToString());
                Assert.Equal((0, null), (mgr.Profiles.Count, mgr.ActivePrefix));
                using (var tr = d.Db.TransactionManager.StartTransaction())
                {
                    Assert.Equal(damaged, (string)Stored(tr).Data.AsArray()[0].Value);
                    Assert.True(((LayerTable)tr.GetObject(d.Db.LayerTableId, OpenMode.ForRead)).Has("String"));
                }
            }
            finally { DesignProfileManager.InvalidateCache(d.Db); }
        }

        // LEAFHEALTHCHECK, LEAFSTORAGEAUDIT, LEAFPERFPROFILE(CLEAR): the scan counts what the drawing holds; the
        // profile lists measured commands until cleared.
        [Fact]
        public void Performance_HealthStorageAndProfile()
        {
            var d = Strings();
            d.Add(new Line(new Point3d(5e7, 0, 0), new Point3d(5e7, 1, 0)));
            var health = PerformanceHealthAnalyzer.Analyze(d.Doc);
            Assert.Equal((13, 4, 1), (health.ModelSpaceEntityCount, health.PolylineCount, health.HighCoordinateEntityCount));
            Assert.Contains("High", PerformanceHealthAnalyzer.Analyze(null).ToCommandLineText());
            var storage = PerformanceStorageAnalyzer.Analyze(d.Doc);
            Assert.Equal((13, 4), (storage.ScannedEntityCount, storage.XDataEntityCount));

            PerformanceCommandProfiler.Clear();
            using (PerformanceCommandProfiler.Measure("LEAFTEST", d.Doc, true)) { }
            Assert.Contains("LEAFTEST", PerformanceCommandProfiler.BuildReport());
            PerformanceCommandProfiler.Clear();
            Assert.Contains("No profiled commands", PerformanceCommandProfiler.BuildReport());
        }

        // LEAFPERF: the command center opens on its Performance tab (its designer reads the form's resource set).
        [Fact]
        public void Perf_OpensTheCommandCenter()
        {
            var d = new Drawing();
            AcadStandIn.Session.PushInput(new[] { "cancel" });
            new PerformanceCommands().LeafPerf();
            Assert.DoesNotContain("LEAFPERF failed", d.Log.ToString());
            Assert.Null(AcadStandIn.Session.ReadAnswer(""));
        }

        // LEAFPERF's command center, Settings tab: committing the Drawing group keeps the panel group and panel
        // layers chosen there, not only the string layer.
        [Fact]
        public void CommandCenterSettings_DrawingGroupSavesEveryLayer()
        {
            var d = new Drawing();
            d.Add(Drawing.Pline("Arrays", true, 0, 0, 1, 0, 1, 1), Drawing.Pline("Modules", true, 0, 0, 1, 0, 1, 1));
            var settings = Properties.Settings.Default;
            var saved = (settings.PanelGroupLayer, settings.ModuleLayer);
            try
            {
                using (var form = new SettingsCondensedLite())
                {
                    form.RefreshData(null, EventArgs.Empty);
                    form.subArrayLayerComboBox.SelectedItem = "Arrays";
                    form.panelLayerComboBox.SelectedItem = "Modules";
                    Assert.True(form.CommitChanges(form.drawingGroupBox));
                }
                Assert.Equal(("Arrays", "Modules"), (settings.PanelGroupLayer, settings.ModuleLayer));
            }
            finally
            {
                (settings.PanelGroupLayer, settings.ModuleLayer) = saved;
                settings.Save();
            }
        }
    }
}
