/*
 * Tests the script host end to end: compiling scripts against a capability allowlist, running them
 * in an in-memory drawing under a time budget with quarantine, and checking registry packages for
 * signature, digest, revocation and entitlement. Other tests drive the host's commands through its
 * console and the palette. Compile, Package and Lines are shared helpers. Lines counts the
 * drawing's Line entities, which shows whether a run's change was committed or discarded. Each
 * test instance works only inside its own temp directory, which Dispose deletes, so registry
 * files, quarantine stores and HOME directories are never shared between tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json.Linq;
using ObteVio.ScriptHost;
using ObteVio.ScriptHost.Catalog;
using ObteVio.ScriptHost.Compile;
using ObteVio.ScriptHost.Run;
using ObteVio.ScriptHost.Security;
using ToolRegistry;
using Xunit;

namespace ObteVio.Tests
{
    /// <summary>
    /// xUnit creates one instance per test method, so every test gets a fresh temp directory and
    /// has it removed afterwards.
    /// </summary>
    public sealed class ScriptHostTests : IDisposable
    {
        /// <summary>
        /// The GUID suffix keeps repeated or parallel runs apart. FullName gives the absolute path
        /// that the catalog roots and HOME values are built from.
        /// </summary>
        private readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sht-" + Guid.NewGuid().ToString("N"))).FullName;

        static ScriptHostTests()
        {
            // What the stand-in host (a .NET host) sets: the framework's assemblies.
            var dir = Path.GetDirectoryName(typeof(object).Assembly.Location);
            // Entries are joined with the platform path separator, which is ':' on Unix and ';' on
            // Windows. Directory.GetFiles throws if the Facades subfolder does not exist.
            AppDomain.CurrentDomain.SetData("TRUSTED_PLATFORM_ASSEMBLIES", string.Join(Path.PathSeparator.ToString(),
                Directory.GetFiles(dir, "*.dll").Concat(Directory.GetFiles(Path.Combine(dir, "Facades"), "*.dll"))));
        }

        /// <summary>
        /// Recursive delete. An IOException, such as a file still held open by a host process, is
        /// swallowed so that a leftover file does not fail the test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(temp, true); } catch (IOException) { } }

        /// <summary>
        /// The script appends one Line from the origin to (n, 0, 0) in the current space through
        /// the already-open top transaction and returns its length, so n = 7 gives length 7.0. It
        /// opens the space ForWrite, and the first test shows this write is refused without
        /// drawing.write.
        /// </summary>
        private const string DrawLine = "using Autodesk.AutoCAD.DatabaseServices;\nusing Autodesk.AutoCAD.Geometry;\n" +
            "var tr = Ctx.Db.TransactionManager.TopTransaction;\nvar space = (BlockTableRecord)tr.GetObject(Ctx.Db.CurrentSpaceId, OpenMode.ForWrite);\n" +
            "var line = new Line(new Point3d(0, 0, 0), new Point3d((double)Ctx.Args[\"n\"], 0, 0));\n" +
            "space.AppendEntity(line); tr.AddNewlyCreatedDBObject(line, true);\nreturn new { length = line.Length };";

        /// <summary>
        /// Compiles a package whose only file is main.csx, encoded as UTF-8 and identified by the
        /// given digest. The capabilities passed are the ones the tool declares, and calls outside
        /// them come back as CapabilityViolation at compile time.
        /// </summary>
        private static CompileResult Compile(string source, string digest, params string[] capabilities) => new ScriptCompiler().Compile(
            new CompileRequest(digest, new Dictionary<string, byte[]> { ["main.csx"] = Encoding.UTF8.GetBytes(source) }, capabilities, ReferenceSet.ForCurrentProcess()));

        private static int Lines(Database db)
        {
            // Uses a separate transaction that is disposed without a commit, which is harmless
            // because it only reads. Erased ids are skipped, so only live lines in the current
            // space are counted.
            using (var tr = db.TransactionManager.StartTransaction())
                return ((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>().Count(id => !id.IsErased && tr.GetObject(id, OpenMode.ForRead) is Line);
        }

        [Fact]
        public void Compiled_tool_runs_and_commits_only_within_its_capabilities_and_budget()
        {
            // All three runs share this one drawing, so the line count carries over from one
            // assertion to the next.
            var doc = AcadStandIn.Session.NewDrawing();
            var quarantine = new FileQuarantineStore(Path.Combine(temp, "quarantine"));
            // Each request is for tool draw 1.0.0, generation 1, with args n = 7 and a 1500 ms
            // budget. The runner supplies args, cancellation and its gate to the factory, which
            // builds the Ctx the script sees, so the script's writes pass through that gate.
            ToolResult Run(CompileResult compiled, string digest, params string[] capabilities) => new ScriptRunner().Run(new RunRequest("draw", "1.0.0", digest, 1,
                capabilities, new JObject(), new JObject { ["n"] = 7 }, 1500, compiled.Script.Entry, new AcadDrawingSession(doc, null), quarantine,
                (args, cancel, gate) => new ToolGlobals { Ctx = new AcadToolContext(doc, args, new NoLog(), cancel, new Dictionary<Type, object>(), gate) }));

            // A 64-character digest serves as the tool's identity for running and quarantine. The
            // endless tool later gets a different digest so that it is tracked on its own.
            string digest = new string('1', 64);
            var compiled = Compile(DrawLine, digest, "drawing.write");
            Assert.Equal(ToolDecision.Accept, compiled.Decision);
            var ran = Run(compiled, digest, "drawing.write");
            Assert.True(ran.Ok, ran.Error);
            Assert.Equal(7.0, (double)ran.Result["length"]);
            // Exactly one line shows that the accepted run committed its change.
            Assert.Equal(1, Lines(doc.Database));
            // The same tool without drawing.write: the change is refused and rolled back.
            var readOnly = Run(compiled, digest);
            Assert.Equal(ToolDecision.CapabilityViolation, readOnly.Decision);
            // The count is still 1, not 2, because the refused run's line did not survive.
            Assert.Equal(1, Lines(doc.Database));
            // A tool that never ends is stopped by its budget and quarantined.
            string spin = new string('2', 64);
            // Compiled with no capabilities. The loop can only end through the 1500 ms budget, so
            // the decision must be Timeout.
            Assert.Equal(ToolDecision.Timeout, Run(Compile("while (true) { }", spin), spin).Decision);
            // Quarantine is looked up by digest, so the timed-out tool is found under spin.
            Assert.True(quarantine.IsQuarantined(spin));
        }

        [Theory]
        [InlineData("return System.IO.File.ReadAllText(\"/etc/hostname\");", "scan: denied namespace")]
        [InlineData("return typeof(string).Assembly.FullName;", "scan: denied type: System.Type")]
        [InlineData("return Ctx.Service<ObteVio.ScriptHost.IToolFiles>().ReadText(\"a.txt\");", "scan: files capability required")]
        [InlineData("return ObteVio.ScriptHost.Run.ToolBudget.Tick;", "scan: host internal")]
        public void Allowlist_refuses_forbidden_calls(string source, string finding)
        {
            // No capabilities are declared, so the files-service row is refused for lack of one,
            // alongside the denied namespace, type and host-internal rows.
            var compiled = Compile(source, new string('3', 64));
            Assert.Equal(ToolDecision.CapabilityViolation, compiled.Decision);
            // Matches by substring, so a diagnostic may carry more text around the expected
            // finding.
            Assert.Contains(compiled.Diagnostics, d => d.Contains(finding));
        }

        [Fact]
        public async Task Registry_package_verifies_then_stops_at_the_seat_gate_and_tampering_or_revocation_refuse_it()
        {
            // The registry root holds a single package under draw/1.0.0.
            var registry = Directory.CreateDirectory(Path.Combine(temp, "registry", "draw", "1.0.0")).FullName;
            File.WriteAllBytes(Path.Combine(registry, "package.zip"), Package(DrawLine));
            // The bundled root is empty and downloads go to their own root, so the catalog's
            // single entry can only come from the sync.
            var paths = new CatalogPaths(Directory.CreateDirectory(Path.Combine(temp, "bundled")).FullName, Path.Combine(temp, "downloads"));
            using (var server = RegistryServer.Start(Path.Combine(temp, "registry")))
            using (var client = new RegistryClient(server.BaseUri, new NoToken(), paths, () => DateTimeOffset.UtcNow, null))
            {
                var report = await client.SyncAsync(CancellationToken.None, true);
                // Exactly one download and no errors. Any errors are joined into the failure
                // message.
                Assert.True(report.Downloaded == 1 && report.Errors.Count == 0, string.Join("; ", report.Errors));
                // Trusting the server's own key as first-party lets the signature, digest and
                // revocation checks pass, which leaves the seat as the only refusal.
                var keyring = new TrustedKeyring().Add(server.KeyId, server.PublicKeyHex, KeyScope.FirstParty);
                // A new catalog is built per keyring over the same paths, with a seat that is
                // never active, host release 2024 and its own quarantine root.
                ToolCatalog Catalog(TrustedKeyring keys) => new ToolCatalog(paths, keys, new RefusingSeat(), new FileQuarantineStore(Path.Combine(temp, "q")),
                    new ScriptCompiler(), HostApi.Version, 2024, false, () => DateTimeOffset.UtcNow);
                // Single() also asserts that draw is the only catalogued tool.
                ToolDecision Decision(TrustedKeyring keys) => Catalog(keys).Refresh().Single().Decision;

                // Signature, digest and revocation list check out; the licence check refuses the seat.
                var catalog = Catalog(keyring);
                Assert.Equal(ToolDecision.Unentitled, Decision(keyring));
                ScriptHostCommands.Configure(catalog, typeof(ScriptHostCommands).Assembly.Location);
                var doc = AcadStandIn.Session.NewDrawing();
                var output = new StringWriter();
                // Captures the session output so the commands' printed lines can be asserted.
                AcadStandIn.Session.Out = output;
                ScriptHostCommands.ListTools(doc.Editor);
                // Queues the tool name and then its JSON args, in the order the run command reads
                // them.
                AcadStandIn.Session.PushInput(new[] { "draw", "{\"n\":2}" });
                ScriptHostCommands.RunTool(doc);
                // The listing shows the unentitled decision. The run reports a failed result with
                // "tool not available", and no line was drawn.
                Assert.Contains("\"decision\":\"unentitled\"", output.ToString());
                Assert.Contains("LEAF_TOOL_RESULT {\"ok\":false,\"tool\":\"draw\"", output.ToString());
                Assert.Contains("tool not available", output.ToString());
                Assert.Equal(0, Lines(doc.Database));
                // The palette and bridge path (HostToolRunner) refuses the same way.
                var core = new HostToolRunCore(new InstalledHostToolCatalog(catalog, new ScriptCompiler(), new FileQuarantineStore(Path.Combine(temp, "q")),
                    (d, gate) => new AcadDrawingSession((Autodesk.AutoCAD.ApplicationServices.Document)d, gate), (d, args, cancel, gate, services) => null, d => null), new NoPrompt());
                var row = core.Rows().Single();
                Assert.Equal("not run: unentitled", row.StatusText);
                // The refusal comes back as a reason field in the returned object.
                Assert.Equal("tool_not_available", (string)core.RunTool(doc, row.RunPayload())["reason"]);

                // The product's pinned keyring does not know the test key.
                Assert.Equal(ToolDecision.UnknownKey, Decision(ProductionKeyring.Load()));
                // A package changed after signing.
                var installed = Path.Combine(paths.DownloadRoot, "draw", "1.0.0", "package.zip");
                // The signed bytes are kept so each tampering case can be undone and the next
                // check sees only its own change.
                var signedBytes = File.ReadAllBytes(installed);
                // Moves the line's end off the x axis. The rebuilt package no longer matches the
                // signed digest.
                File.WriteAllBytes(installed, Package(DrawLine.Replace("0, 0));", "0, 1));")));
                Assert.Equal(ToolDecision.DigestMismatch, Decision(keyring));
                File.WriteAllBytes(installed, signedBytes);
                // An envelope changed after signing (a tier added).
                var envelope = Path.Combine(paths.DownloadRoot, "draw", "1.0.0", "envelope.json");
                var signedEnvelope = File.ReadAllText(envelope);
                // Widening the tier list changes the envelope itself, which is reported as
                // SignatureInvalid rather than DigestMismatch.
                File.WriteAllText(envelope, signedEnvelope.Replace("[\"self_hosted\"]", "[\"self_hosted\",\"studio_free\"]"));
                Assert.Equal(ToolDecision.SignatureInvalid, Decision(keyring));
                File.WriteAllText(envelope, signedEnvelope);
                // A package the registry revoked.
                File.WriteAllText(Path.Combine(temp, "registry", "revoked.json"), "[{\"name\":\"draw\",\"reason\":\"recalled\"}]");
                // Refetches only the revocation list. The unchanged package then verifies as
                // Revoked.
                Assert.Empty((await client.RefreshRevocationsAsync(CancellationToken.None)).Errors);
                Assert.Equal(ToolDecision.Revoked, Decision(keyring));
            }
        }

        // The registry replacement's package, synced by the product's client into the per-user root the plug-in scans; returns that HOME.
        async Task<string> SyncDrawPackageIntoHome()
        {
            // HOME lives inside the test's temp directory. The client downloads into the per-user
            // tools directory under .local/share beneath it.
            var home = Path.Combine(temp, "home");
            File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(temp, "registry", "draw", "1.0.0")).FullName, "package.zip"), Package(DrawLine));
            using (var server = RegistryServer.Start(Path.Combine(temp, "registry")))
            using (var client = new RegistryClient(server.BaseUri, new NoToken(), new CatalogPaths(temp, Path.Combine(home, ".local", "share", "ObteVio", "Tools")), () => DateTimeOffset.UtcNow, null))
                Assert.Equal(1, (await client.SyncAsync(CancellationToken.None, false)).Downloaded);
            return home;
        }

        [Fact]
        public async Task Studio_tool_commands_in_the_host_report_the_pinned_registry_unreachable_and_refuse_an_untrusted_package()
        {
            var home = await SyncDrawPackageIntoHome();
            // Runs the host under Mono with the loader plug-in as its only plug-in.
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Repo.Out, "acad-standin.exe") + "\" \"" + Path.Combine(Repo.Out, "ObteVio.Loader2024.dll") + "\"")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            // HOME and XDG_DATA_HOME both point at the synced directory, so the plug-in can find
            // the downloaded package.
            info.EnvironmentVariables["HOME"] = home;
            info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");
            var output = new StringBuilder();
            // Output arrives on a background callback, so reads and appends share a lock on the
            // builder.
            string Text() { lock (output) return output.ToString(); }
            using (var host = Process.Start(info))
            {
                // Lines are appended under the builder's lock.
                host.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                host.BeginOutputReadLine();
                // The sync runs in the background; its summary is written on an idle turn while the host waits for input.
                host.StandardInput.WriteLine("LEAFTOOLSYNC");
                // Polls every 100 ms, for up to 90 s, until the sync summary (which contains "
                // removed, ") appears before more input is sent.
                for (var clock = Stopwatch.StartNew(); !Text().Contains(" removed, ") && clock.Elapsed.TotalSeconds < 90;) Thread.Sleep(100);
                // Lists the tools, then runs draw with n = 2. Closing stdin afterwards ends the
                // session so the process can exit.
                host.StandardInput.Write("LEAFTOOLS\nLEAFTOOLRUN\ndraw\n{\"n\":2}\n");
                host.StandardInput.Close();
                Assert.True(host.WaitForExit(60000));
            }
            // The code pins its registry origin (no setting reaches 127.0.0.1): the catalog and revocation fetches fail.
            Assert.Contains("Leaf tools: syncing", Text());
            // Two errors: one for the catalog fetch and one for the revocation fetch. Nothing is
            // downloaded, kept or removed.
            Assert.Contains("Leaf tools: 0 downloaded, 0 unchanged, 0 removed, 2 errors", Text());
            // The product keyring pins no key, so verification refuses the package before the entitlement gate.
            Assert.Contains("LEAF_TOOL_ENTRY {\"name\":\"draw\",\"version\":\"1.0.0\",\"source\":\"downloaded\",\"decision\":\"unknown_key\"", Text());
            // Exactly one entry is listed, the package synced earlier.
            Assert.Contains("LEAF_TOOL_ENTRIES_END 1", Text());
            // The result reports no version, generation 1 and a malformed error code with the same
            // "tool not available" message as in-process.
            Assert.Contains("LEAF_TOOL_RESULT {\"ok\":false,\"tool\":\"draw\",\"version\":null,\"generation\":1,\"result\":null,\"error\":{\"code\":\"malformed\",\"message\":\"tool not available\"}", Text());
        }

        [Fact]
        public async Task Zalletor_palette_has_the_tools_tab_listing_the_catalogue()
        {
            var home = await SyncDrawPackageIntoHome();
            // ZALLETOR's palette (no WebView2 here: the browser offer is declined), its Tools tab brought to the front.
            var output = Repo.RunHost("ZALLETOR\nclick No\nclick Tools\ndump\n", home, "ObteVio.Loader2024.dll");
            Assert.Contains("Studio tools tab: 1 tool(s) listed", output);
            // The row shows the name, version, declared capability and the status text for an
            // unknown-key refusal.
            Assert.Contains("  row 0 \"draw\" \"1.0.0\" \"drawing.write\" \"not run: unknown key\"", output);
        }

        [Theory]
        [InlineData("https://platform-staging.example", "https://platform-staging.example/")]
        [InlineData("http://127.0.0.1:8080", "https://platform.example/")]
        public void Registry_origin_is_production_unless_staging_is_named_exactly(string setting, string expected)
        {
            // Only LEAF_PLATFORM_ORIGIN gets an answer, and every other lookup gets null. The
            // first row's origin is kept and gains a trailing slash, while the second row's
            // loopback origin falls back to production.
            Assert.Equal(expected, SyncSchedule.ResolveBaseUri(name => name == "LEAF_PLATFORM_ORIGIN" ? setting : null).ToString());
        }

        [Theory]
        [InlineData(false, "self_hosted", "approved", 2024, ToolDecision.Unentitled)]
        [InlineData(true, "studio_free", "approved", 2024, ToolDecision.Unentitled)]
        [InlineData(true, "self_hosted", "pending", 2024, ToolDecision.Unreviewed)]
        [InlineData(true, "self_hosted", "approved", 0, ToolDecision.HostApiTooLow)]
        public void Entitlement_gate_refuses_what_the_seat_or_host_does_not_allow(bool active, string tier, string review, int release, ToolDecision expected)
        {
            // Each row changes one input of an otherwise passing case: an inactive seat, tier
            // studio_free outside the allowed self_hosted list, review pending, or a release of 0
            // below 2024, which gives HostApiTooLow.
            Assert.Equal(expected, ObteVio.ScriptHost.Entitlement.EntitlementGate.Decide(new ObteVio.ScriptHost.Entitlement.EntitlementInput(ToolDecision.Accept,
                ObteVio.ScriptHost.Entitlement.ToolSource.Downloaded, review, 1, 2024, release, HostApi.Version, new[] { "self_hosted" }, active, tier, false)));
        }

        private static byte[] Package(string main)
        {
            // The manifest declares drawing.write, a numeric n defaulting to 1, a 5000 ms timeout
            // and requirements of host API 1 and release 2024.
            var manifest = new JObject
            {
                ["name"] = "draw", ["version"] = "1.0.0", ["review"] = new JObject { ["status"] = "approved" },
                ["hosts"] = new JObject { ["min_host_api"] = 1, ["min_release"] = 2024 }, ["capabilities"] = new JArray("drawing.write"),
                ["params"] = new JObject { ["properties"] = new JObject { ["n"] = new JObject { ["type"] = "number", ["default"] = 1 } } },
                ["timeout_ms"] = 5000
            };
            using (var bytes = new MemoryStream())
            {
                // leaveOpen is true so that disposing the archive writes its central directory
                // into the stream without closing it. ToArray runs only after that dispose, so the
                // zip is complete.
                using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create, true))
                    foreach (var file in new Dictionary<string, string> { ["manifest.json"] = manifest.ToString(), ["main.csx"] = main })
                        using (var writer = new StreamWriter(zip.CreateEntry(file.Key).Open())) writer.Write(file.Value);
                return bytes.ToArray();
            }
        }

        private sealed class NoLog : IToolLog { public void Info(string m) { } public void Warn(string m) { } public void Error(string m) { } }
        /// <summary>
        /// Declines every confirmation.
        /// </summary>
        private sealed class NoPrompt : IConfirmationPrompt { public bool Confirm(object d, string n, string v, IReadOnlyList<string> c) => false; }
        /// <summary>
        /// Returns a null token for every request.
        /// </summary>
        private sealed class NoToken : IAccessTokenProvider { public Task<string> GetAccessTokenAsync(CancellationToken ct) => Task.FromResult<string>(null); }
        /// <summary>The licence-server stand-in: it never grants a seat.</summary>
        private sealed class RefusingSeat : ISeatProvider { public SeatState Current() => new SeatState { Active = false }; }
    }
}
