using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Demo;
using ObteVio.Demo.Tracks;
using ObteVio.Palette;
using ObteVio.Properties;
using Xunit;

namespace System.Runtime.CompilerServices { internal sealed class ModuleInitializerAttribute : Attribute { } }

namespace ObteVio.Tests
{
    /// <summary>Palette, demo, help, updates, privacy, customer drawings and settings: what the host shows, then the
    /// plug-in's classes below the subscription gate.</summary>
    public partial class PluginSetupJobsTests
    {
        private static readonly string Home = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "home");

        // Before any plug-in type reads a per-user folder: its settings and state go to a throw-away home.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void UseThrowAwayHome()
        {
            if (Directory.Exists(Home)) Directory.Delete(Home, true);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Home, "config")).FullName);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        }

        [Fact]
        public void Host_runs_the_studio_commands_and_vetoes_the_branch_ones()
        {
            var gated = new[] { "Branch", "LEAFFLOWPVCASE", "LEAFTBD", "Demo", "LEAFHELP", "BugReport", "LEAFTELEMETRY", "LEAFASSISTANTPROMOOFF",
                "LEAFOPENCUSTOMERDWG", "LEAFCUSTOMERDWGWARNINGS", "-BranchOptions", "LEAFIMPORTPAN", "LEAFKEEPOUTCLEARANCE", "LEAFUNITSYNC", "LEAFCECSYNC", "-LEAFROOFFILL" };
            var output = Repo.RunHost("LEAFVERSION\nLEAFUPDATE\nLEAFSAMPLE\nok\n" + string.Join("\n", gated) + "\n", Directory.CreateDirectory(Path.Combine(Home, "host")).FullName, "ObteVio.Loader2024.dll");
            string build = typeof(App).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
                .Cast<System.Reflection.AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "LeafBuildSha")?.Value ?? "unknown";
            Assert.Contains("\nLeaf Automation v" + typeof(App).Assembly.GetName().Version + " build " + build + "\n", output);
            Assert.Contains("Checking for updates...", output);
            // A session command: no lock at its start, so the gate does not see it before its own check of the sample drawing.
            Assert.Contains("** Sample drawing missing: Sample drawing not found:", output);
            // Telemetry posts fail on pool threads here and may print a line between a command and its answer.
            foreach (var c in gated) Assert.Matches("Command: " + System.Text.RegularExpressions.Regex.Escape(c.ToUpperInvariant()) + @"\s+(\[Telemetry[^\n]*\s+)*This is a Branch design command\. It needs a Branch subscription\.", output);
            Assert.DoesNotContain("; error:", output);
        }

        // ---- workflow palette ----

        [Fact]
        public void Palette_switches_flows_into_their_steps_and_remembers_them()
        {
            AcadStandIn.Session.NewDrawing();
            LeafPaletteSet.Show(FlowType.GroundMount);
            var pc = PaletteController.Instance;
            Assert.Equal(8, pc.Steps.Count(s => s.StepName.StartsWith("GM: ")));
            PaletteFlowDefaults.FlowWipeSummary wipe = null;
            PaletteController.ConfirmSolarEdgeWipe = w => { wipe = w; return false; };   // the user declines
            LeafPaletteSet.Show(FlowType.SolarEdge);
            Assert.Equal(FlowType.GroundMount, pc.CurrentFlowType);
            Assert.Contains("Installation design: Ground -> Roof", wipe.Changes);
            LeafPaletteSet.Show(FlowType.GroundMountPhysical);
            Assert.Equal(6, pc.Steps.Count);
            LeafPaletteSet.Show(FlowType.PvcaseParity);
            Assert.Equal((12, "Site from map"), (pc.Steps.Count, pc.Steps[0].StepName));
            Assert.Equal(FlowType.PvcaseParity, PaletteState.Load().FlowType);
            var drawing = new DrawingProperties().Default;
            Assert.Equal(("PvcaseParity", "Ground"), (drawing.FlowTypeMarker, drawing.InstallationDesign));
            LeafPaletteSet.Toggle();                                 // LEAFPALETTE
            Assert.False(LeafPaletteSet.IsVisible);
        }

        [Theory]
        [InlineData("SolarEdge", "Ground", "LEAF-ROOFTOP-A", FlowType.SolarEdge)]        // the drawing's marker wins
        [InlineData("", "Ground", "LEAF-TUBES,LEAF-GRADE", FlowType.GroundMountPhysical)]
        [InlineData("", "Roof", "LEAF-TRACKERS", FlowType.Rooftop)]                       // the saved design beats ground layers
        [InlineData("", "", "LEAF-TRACKERS", FlowType.PvcaseParity)]
        [InlineData("", "", "LEAF-TRACKERS-2", null)]                                     // whole-name signature
        [InlineData("", "Roof", "Panels_new,LEAF-ROOFTOP-1", null)]                       // asks the user
        public void Opened_drawing_picks_its_flow(string marker, string design, string layers, FlowType? want)
        {
            var props = new DrawingPropertiesJson { FlowTypeMarker = marker, InstallationDesign = design };
            Assert.Equal(want, PaletteController.DetectFlowForDocumentOpen(props, layers.Split(','), out _));
        }

        // ---- guided demo and sample project ----

        [Fact]
        public void Demo_walks_its_track_and_resumes_from_the_saved_step()
        {
            var demo = DemoController.Instance;
            demo.StartSolarEdgeDemo(SolarEdgeVariant.TwoToOne);
            Assert.Equal(8, demo.CurrentTrack.TotalSteps);
            Assert.EndsWith("solaredge_2to1_demo.dwg", demo.CurrentTrack.RequiredDrawingPath);
            demo.PreviousStep();
            demo.NextStep();
            demo.GoToErrorState("no panels");
            Assert.Equal((2, (int)DemoTrack.SolarEdge, true), (Settings.Default.DemoStepNumber, Settings.Default.DemoTrack, Settings.Default.DemoInErrorState));
            Assert.True(demo.ResumeDemo());
            Assert.Equal("BranchSettings", demo.GetCurrentStep().StepName);
            Settings.Default.DemoStepNumber = 9;                   // finished: nothing to resume, the state is cleared
            Assert.False(demo.ResumeDemo());
            Assert.Equal(DemoTrack.None, (DemoTrack)Settings.Default.DemoTrack);

            // LEAFSAMPLE's palette demo: Rooftop only; switching flow ends it.
            AcadStandIn.Session.NewDrawing();
            DemoModeController.Instance.StartDemo();
            LeafPaletteSet.Show(FlowType.Rooftop);
            Assert.True(DemoModeController.Instance.IsActive);
            Assert.Equal(27, DemoModeController.Instance.GetCannedSolveResult().RecommendedFallbackLength);
            LeafPaletteSet.Show(FlowType.GroundMount);
            Assert.False(DemoModeController.Instance.IsActive);
        }

        // ---- help: the command reference ----

        [Fact]
        public void Command_reference_names_registered_commands()
        {
            var registered = BranchSurfaceGate.BranchCommandNames(typeof(App).Assembly.GetCustomAttributes(typeof(CommandClassAttribute), false)
                .Cast<CommandClassAttribute>().Select(a => a.Type));
            IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
            using (var form = new CommandList())
            {
                var listed = All(form).OfType<TableLayoutPanel>().Where(t => t.ColumnCount == 3).SelectMany(t => t.Controls.Cast<Control>().Where((l, i) => i % 3 == 1)).Select(l => l.Text).ToList();
                Assert.Equal(32, listed.Count);
                Assert.Empty(listed.Where(n => !registered.Contains(n)));
            }
        }

        // ---- updates ----

        private const string Sha = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";

        [Fact]
        public void Update_check_falls_back_to_the_github_feed_and_keeps_its_own_assets()
        {
            var body = "{\"tag_name\":\"v1.2.0\",\"assets\":[{\"name\":\"x.msi\",\"browser_download_url\":\"https://evil.example/x.msi\"},"
                + "{\"name\":\"Branch.msi\",\"browser_download_url\":\"https://github.com/o/r/Branch.msi\"},"
                + "{\"name\":\"ObteVio-update-1.2.zip\",\"browser_download_url\":\"http://github.com/o/r/u.zip\"}],"
                + "\"leaf\":{\"assets\":{\"Branch.msi\":{\"sha256\":\"" + Sha + "\",\"size\":1000}}}}";
            var release = UpdateFeed.Choose(url => url == UpdateFeed.ChannelFeedUrl ? new FeedFetchResult { StatusCode = 503 } : new FeedFetchResult { Ok = true, Body = body }, out var why);
            Assert.Equal("channel: HTTP 503", why);
            Assert.Equal((new Version(1, 2, 0), "github", "https://github.com/o/r/Branch.msi", null), (release.Version, release.Source, release.MsiUrl, release.UpdateZipUrl));
            Assert.Equal(1000, release.MsiDigest.Size);
            Assert.True(UpdateAttemptResult.IsUpdateAvailable(typeof(App).Assembly.GetName().Version, release.Version, null));
        }

        [Theory]
        [InlineData("{\"tag_name\":\"v2\"}", "github", "Invalid release tag.")]
        [InlineData("{\"tag_name\":\"v2.0\",\"assets\":{}}", "github", "Assets must be an array.")]
        [InlineData("{\"tag_name\":\"v2.0\",\"assets\":[{\"name\":\"a.msi\",\"browser_download_url\":\"https://github.com/a.msi\"}],\"leaf\":{\"assets\":{\"a.msi\":{\"sha256\":\"" + Sha + "\",\"size\":10.0}}}}", "github", "Invalid asset digest.")]
        [InlineData("[]", "channel", "Feed must be a JSON object.")]
        [InlineData("{\"tag_name\":\"v2.0\"}", "mirror", "Unknown feed source.")]
        public void Update_feed_refuses_bad_releases(string json, string source, string error)
        {
            Assert.Null(UpdateFeed.Parse(json, source, out var why));
            Assert.Equal(error, why);
        }

        // ---- privacy ----

        [Fact]
        public void Telemetry_choice_names_the_stored_modes()
        {
            foreach (var mode in TelemetryModeChoice.Modes) Enum.Parse(typeof(TelemetryPrivacyMode), TelemetryModeChoice.Normalize(mode.ToLowerInvariant()));
            Assert.Equal("Full", TelemetryModeChoice.Normalize("bogus"));
            Assert.StartsWith("Telemetry set to Off from the next AutoCAD start. Off: only an anonymous", TelemetryModeChoice.StatusLine("Full", " off "));
            Assert.Equal("https://telemetry.example/api/telemetry/plugin", GoogleCloudTelemetry.ResolveTelemetryEndpoint("http://127.0.0.1/t"));
        }

        [Theory]
        [InlineData(@"Could not open C:\Users\ann\site.dwg.", "Could not open <path>.dwg")]
        [InlineData(@"   at Foo() in D:\src\Bar.cs:line 42", @"   at Foo() in <path>\Bar.cs:line 42")]
        [InlineData("share \\\\srv\\x y\r\nok ../a/b z", "share <path>\r\nok <path>")]
        [InlineData("id a:1 http://x", "id a:1 http://x")]
        public void Telemetry_redacts_local_paths(string text, string want) => Assert.Equal(want, TelemetryPathRedactor.Redact(text));

        // ---- customer drawings ----

        [Fact]
        public void Customer_drawing_is_recognised_and_welcomed_once()
        {
            var doc = AcadStandIn.Session.NewDrawing();
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var apps = (RegAppTable)tr.GetObject(doc.Database.RegAppTableId, OpenMode.ForWrite);
                var app = new RegAppTableRecord { Name = "LEAFTRACKERROW" };
                apps.Add(app); tr.AddNewlyCreatedDBObject(app, true);
                var layers = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForWrite);
                foreach (var name in new[] { "PVcase PV Area", "LEAF-TRACKERS" }) { var l = new LayerTableRecord { Name = name }; layers.Add(l); tr.AddNewlyCreatedDBObject(l, true); }
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                void Add(string layer, double x, ResultBuffer xdata = null)
                {
                    var p = new Polyline { Layer = layer, Closed = true };
                    foreach (var (i, pt) in new[] { (0, new Point2d(x, 0)), (1, new Point2d(x, 2)), (2, new Point2d(x + 50, 2)), (3, new Point2d(x + 50, 0)) }) p.AddVertexAt(i, pt, 0, 0, 0);
                    ms.AppendEntity(p); tr.AddNewlyCreatedDBObject(p, true);
                    if (xdata != null) p.XData = xdata;
                }
                Add("PVcase PV Area", 0); Add("PVcase PV Area", 100);
                Add("LEAF-TRACKERS", 200, new ResultBuffer(new TypedValue(1001, "LEAFTRACKERROW"), new TypedValue(1070, 0), new TypedValue(1070, 28), new TypedValue(1070, 550)));
                tr.Commit();
            }
            var ctx = CustomerDwgStartupAnalyzer.Analyze(doc, true);
            Assert.Equal((2, 1, 28, FlowType.PvcaseParity), (ctx.PvAreaCount, ctx.BranchTrackerCount, ctx.ModuleCount, ctx.InferredFlow));
            Assert.StartsWith("PVcase ground-mount project, 1 trackers", CustomerDwgStartupAnalyzer.FormatDetectedSummary(ctx));

            Assert.True(CustomerDwgWelcomeService.ShowForDocumentIfNeeded(doc));
            Assert.True(CustomerDwgWelcomeService.IsWelcomeActive);
            Assert.False(CustomerDwgWelcomeService.ShowForDocumentIfNeeded(doc));      // once per drawing and session
            foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Close();
            CustomerDwgWelcomeService.OpenWorkflow(ctx);                                // the welcome's "open workflow"
            var props = new DrawingProperties().Default;
            Assert.Equal(("Drawing", "Ground", true), (props.ProjectName, props.InstallationDesign, props.CustomerWelcomeDismissed));
            Assert.Equal(FlowType.PvcaseParity, PaletteController.Instance.CurrentFlowType);

            CustomerDwgStartupDialogPolicy.SetSuppressionEnabled(true);
            Assert.Equal((short)0, Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("PROXYNOTICE"));
            CustomerDwgStartupDialogPolicy.SetSuppressionEnabled(false);
            Assert.Equal((false, (short)1), (CustomerDwgStartupDialogPolicy.SuppressionEnabled, Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("PROXYNOTICE")));
        }

        // ---- project, hardware and unit settings ----

        [Fact]
        public void Pan_module_and_branch_options_reach_the_settings()
        {
            var pan = Path.Combine(Home, "m.pan");
            File.WriteAllText(pan, "PVObject_=pvModule\n  Manufacturer=Acme\n  Model=AX-550\n  PNom=550.0\n  Voc=49.5\n  Isc=14.0\n  muVocSpec=-135.0\n  NCelS=72\n  NCelP=2\n  Height=2.278\nEnd of PVObject pvModule\n");
            var parsed = LeafImportPanCommand.ProcessPath(pan);
            Assert.Equal("LEAFIMPORTPAN parsed: Acme AX-550 | Pmax=550 W | 9 field(s) recognised | 0 warning(s)", LeafImportPanCommand.FormatSummary(parsed));
            Assert.Equal((144, 2278), (parsed.Module.CellCount, parsed.Module.LengthMm));
            Assert.Equal(-0.2727, parsed.Module.BVoc, 4);

            AcadStandIn.Session.NewDrawing();
            var draft = new BranchOptionsValues { StringLength = 20, Mppt = 2, StringsPerMppt = 2, Pmp = 400, Installation = "Ground" };
            foreach (var (key, value) in new[] { ("Mppt", "4"), ("Installation", "roof"), ("MaxPanelGap", "12.5"), ("StringLength", "0") })
                if (BranchOptionsScript.TryApply(draft, key, value, out var next, out _)) draft = next;
            BranchSettings.SaveBranchOptions(draft, new DrawingProperties());
            var drawing = new DrawingProperties().Default;
            Assert.Equal((4, 20, "Roof", 12.5), (Settings.Default.NumMppt, Settings.Default.NumPanelsInSequence, drawing.InstallationDesign, drawing.BranchMaxOffset));
            var session = new BranchOptionsSession();
            session.Refuse("Module", "Nope 1");
            Assert.False(session.CanSave(out var refusal));
            Assert.Equal("not saved: Module \"Nope 1\" was not found in the hardware database", refusal);

            Pvcase.LayoutGenerationSettingsStore.Save(new Pvcase.LayoutGenerationSettings { Distance = Pvcase.DistanceUnit.Feet });
            Assert.Equal(2, Core.UnitSync.ToInsUnitsCode(LeafUnitSyncCommand.ToLengthUnit(Pvcase.LayoutGenerationSettingsStore.Load().Distance)));
        }

        // BranchOptions on fresh settings: OK saves, and a built-in preset's string tags pass its delimiter check.
        [Fact]
        public void Branch_options_save_on_ok_from_fresh_settings_with_a_built_in_preset()
        {
            AcadStandIn.Session.NewDrawing();
            Settings.Default.TaggingInformation = null;
            AcadStandIn.Session.RegisterCommands(typeof(App).Assembly);
            // Signed in with a subscription, as after LEAFLOGIN; a refusal's message box is answered by the script's end.
            Auth0Service.ApplyRefreshResult(new Auth.Auth0TokenResult { Success = true, AccessToken = "test", ExpiryUtc = DateTime.UtcNow.AddHours(1), SubscriptionStatus = "active" });
            try { AcadStandIn.Session.RunScript(new StringReader("BranchOptions\nselect presetComboBox Rooftop\nset stringLengthTextBox 21\nok\n")); }
            finally { Auth0Service.LogoutAsync().Wait(); }
            var tags = Settings.Default.TaggingInformation;
            Settings.Default.TaggingInformation = null;
            Assert.Equal((21, ".", "."), (Settings.Default.NumPanelsInSequence, tags?.Delim1, tags?.Delim2));
        }

        [Theory]
        [InlineData(1.0, 3.0, false, 3.0, true)]
        [InlineData(2.0, 9.0, false, 2.0, false)]     // above 8
        [InlineData(2.0, -1.0, false, 2.0, false)]
        [InlineData(2.0, 5.0, true, 2.0, false)]      // cancelled
        [InlineData(double.NaN, null, false, 1.0, false)] // a bad stored value reads as the default
        public void Keep_out_clearance_is_kept_within_0_to_8(double current, double? typed, bool cancelled, double value, bool changed)
        {
            var d = KeepOutClearanceSetting.Decide(current, typed, cancelled);
            Assert.Equal((value, changed), (d.Value, d.Changed));
        }
    }
}
