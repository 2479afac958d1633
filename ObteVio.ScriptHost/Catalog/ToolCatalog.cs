/*
 * Builds the list of script tools from the bundled root, the download root and the current
 * tenant's folder, then compiles and runs one of them by name. Refresh walks each root through
 * Discover, which caps directory counts and skips reparse points. Load turns each version folder
 * into a CatalogEntry: it reads package.zip, validates it, verifies envelope.json against the
 * keyring and revocation text, then applies the entitlement gate and the quarantine store. Refresh
 * then keeps at most one runnable entry per name and replaces entries and LastScan. Run calls
 * Refresh on every call, bumps a per-name generation under a lock, compiles the package files and
 * hands the result to a new ScriptRunner.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ObteVio.ScriptHost.Compile;
using ObteVio.ScriptHost.Entitlement;
using ObteVio.ScriptHost.Package;
using ObteVio.ScriptHost.Run;
using ObteVio.ScriptHost.Security;
using ObteVio.ScriptHost.Services;
using Newtonsoft.Json.Linq;
using SysIO = System.IO;

namespace ObteVio.ScriptHost.Catalog {
    // Discover → verify → gate (①..⑤) → compile → run.
    public sealed class ToolCatalog {
        private readonly CatalogPaths paths;
        private readonly TrustedKeyring keyring;
        private readonly ISeatProvider seat;
        private readonly ITenantProvider tenant;
        private readonly IQuarantineStore quarantine;
        private readonly ScriptCompiler compiler;
        /// <summary>
        /// Passed to the entitlement gate together with the manifest's min_host_api and
        /// min_release.
        /// </summary>
        private readonly int hostApi;
        private readonly int runningRelease;
        // Developer mode is fixed off; the constructor argument does not change it.
        private const bool developerMode = false;
        /// <summary>
        /// Called once per verifier call in Load, so each package is checked against the time of
        /// its own load.
        /// </summary>
        private readonly Func<DateTimeOffset> clock;
        /// <summary>
        /// Invoked once per Run, not once at construction.
        /// </summary>
        private readonly Func<ReferenceSet> references;
        public bool DeveloperMode => developerMode;
        /// <summary>
        /// Uses ReferenceSet.ForCurrentProcess as the reference provider and supplies no tenant
        /// provider.
        /// </summary>
        public ToolCatalog(CatalogPaths paths, TrustedKeyring keyring, ISeatProvider seat,
            IQuarantineStore quarantine, ScriptCompiler compiler, int hostApi, int runningRelease,
            bool developerMode, Func<DateTimeOffset> clock)
            : this(paths, keyring, seat, quarantine, compiler, hostApi, runningRelease, developerMode, clock, ReferenceSet.ForCurrentProcess)
        { }
        /// <summary>
        /// Passes a null tenant provider, which the full constructor replaces with
        /// DefaultTenantProvider.
        /// </summary>
        public ToolCatalog(CatalogPaths paths, TrustedKeyring keyring, ISeatProvider seat,
            IQuarantineStore quarantine, ScriptCompiler compiler, int hostApi, int runningRelease,
            bool developerMode, Func<DateTimeOffset> clock, Func<ReferenceSet> references)
            : this(paths, keyring, seat, quarantine, compiler, hostApi, runningRelease, developerMode, clock, references, null) { }
        /// <summary>
        /// Every dependency except tenant throws ArgumentNullException when null; developerMode is
        /// accepted but never stored.
        /// </summary>
        public ToolCatalog(CatalogPaths paths, TrustedKeyring keyring, ISeatProvider seat,
            IQuarantineStore quarantine, ScriptCompiler compiler, int hostApi, int runningRelease,
            bool developerMode, Func<DateTimeOffset> clock, Func<ReferenceSet> references, ITenantProvider tenant) {
            this.paths = paths ?? throw new ArgumentNullException(nameof(paths));
            this.keyring = keyring ?? throw new ArgumentNullException(nameof(keyring));
            this.seat = seat ?? throw new ArgumentNullException(nameof(seat));
            this.tenant = tenant ?? new DefaultTenantProvider();
            this.quarantine = quarantine ?? throw new ArgumentNullException(nameof(quarantine));
            this.compiler = compiler ?? throw new ArgumentNullException(nameof(compiler));
            this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
            this.references = references ?? throw new ArgumentNullException(nameof(references));
            this.hostApi = hostApi; this.runningRelease = runningRelease;
        }
        /// <summary>
        /// Per-tool-name count of compile attempts, shared by concurrent Run calls and so touched
        /// only under its lock; Refresh never resets it.
        /// </summary>
        private readonly Dictionary<string, int> generations = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Replaced wholesale by each Refresh rather than mutated in place.
        /// </summary>
        private IReadOnlyList<CatalogEntry> entries = Array.Empty<CatalogEntry>();
        // Surfaced (internal) so the Catalog status page can show how many candidates path caps
        // ignored without opening logs. Replaced by Refresh.
        internal IReadOnlyList<CatalogScan> LastScan { get; private set; } = Array.Empty<CatalogScan>();
        public IReadOnlyList<CatalogEntry> Refresh() {
            // Tenant snapshotted once for recovery and discovery.
            string tenantId = tenant.CurrentTenantId;
            paths.TryRecover(tenantId);
            var scans = new List<CatalogScan>();
            // ①b revocations: read the download-channel cache at most once; a failure degrades to
            // "no revocations" (the channel comes from a download).
            string revocations = null;
            // The revocation file is read with a 1 MiB cap; an exception from either read,
            // including the metadata read, also discards revocation text that was already read.
            try {
                string rp = SysIO.Path.Combine(paths.DownloadRoot, "revocations.json");
                if (SysIO.File.Exists(rp)) revocations = CatalogPaths.ReadText(rp, 1048576);
                string mp = SysIO.Path.Combine(paths.DownloadRoot, "revocations.meta.json");
                if (SysIO.File.Exists(mp)) CatalogPaths.ReadText(mp, 4096); // bounded read; metadata is advisory
            } catch (Exception e) {
                revocations = null;
                Trace.TraceWarning("Revocation cache absent: " + e.Message);
            }
            var found = new List<CatalogEntry>();
            var bundled = new HashSet<string>(StringComparer.Ordinal);
            // Bundled is scanned first so its identities fill `bundled` before the downloaded and
            // tenant roots are checked against it.
            Discover(paths.BundledRoot, EnvelopeSource.Bundled, revocations, found, bundled, scans);
            Discover(paths.DownloadRoot, EnvelopeSource.Downloaded, revocations, found, bundled, scans);
            // The tenant pass runs only for a valid tenant id; its revocation inputs are the
            // shared download text followed by the tenant's own file, read with the same 1 MiB
            // cap.
            if (CatalogPaths.ValidTenantId(tenantId)) {
                string root = paths.TenantRoot(tenantId);
                var tenantRevocations = new List<string>();
                if (revocations != null) tenantRevocations.Add(revocations);
                try {
                    string tenantRp = SysIO.Path.Combine(root, "revocations.json");
                    if (SysIO.File.Exists(tenantRp)) tenantRevocations.Add(CatalogPaths.ReadText(tenantRp, 1048576));
                } catch (Exception e) {
                    tenantRevocations.Add("");
                    Trace.TraceWarning("Tenant revocation cache unreadable: " + e.Message);
                }
                // Passing a non-null list makes Load use the list overload of the verifier even
                // for v1 envelopes.
                Discover(root, EnvelopeSource.Downloaded, revocations, found, bundled, scans, tenantRevocations);
            }
            // One runnable version per tool name — highest version wins. With multiple
            // signing keys (tenant keys joining first party) an older version under a second
            // registry namespace must not run alongside the newer one.
            foreach (var group in found.Where(e => e.Runnable).GroupBy(e => e.Name, StringComparer.Ordinal)) {
                // Aggregate keeps the left entry on ties, so with equal versions the one found
                // first wins: bundled before downloaded before tenant, then ordinal folder order
                // within a root. Example: with 1.10.0 and 1.9.3, 1.10.0 stays runnable and 1.9.3
                // is marked not runnable.
                var high = group.Aggregate((a, b) => CompareVersions(a.Version, b.Version) >= 0 ? a : b);
                foreach (var e in group) e.Runnable = ReferenceEquals(e, high);
            }
            entries = found.AsReadOnly();
            LastScan = scans.AsReadOnly();
            return entries;
        }
        // Bundled before downloaded: same name/version keeps the bundled copy.
        private void Discover(string root, EnvelopeSource source, string revocations,
                List<CatalogEntry> found, HashSet<string> bundled, List<CatalogScan> scan,
                IReadOnlyList<string> revocationLists = null) {
            var rootScan = new CatalogScan { Level = "root", Path = root }; scan.Add(rootScan);
            try {
                CatalogPaths.RequireSafePath(root);
                // A reparse root is counted as ignored and leaves Retained at 0.
                if (CatalogPaths.IsReparsePoint(root)) { Ignore(rootScan, "reparse root: " + root); return; }
                rootScan.Retained = 1;
                var namesScan = new CatalogScan { Level = "name", Path = root }; scan.Add(namesScan);
                foreach (string nameDir in Directories(root, 200, namesScan)) {
                    string name = SysIO.Path.GetFileName(nameDir);
                    var versionsScan = new CatalogScan { Level = "version", Path = nameDir }; scan.Add(versionsScan);
                    try {
                        if (CatalogPaths.IsReparsePoint(nameDir)) { Ignore(namesScan, nameDir); continue; }
                        foreach (string dir in Directories(nameDir, 10, versionsScan)) {
                            // Under the download root, folders inside a name folder called tenant
                            // whose own name is a valid tenant id are skipped, not loaded as
                            // versions of a tool named tenant.
                            if (root == paths.DownloadRoot && name == "tenant" && CatalogPaths.ValidTenantId(SysIO.Path.GetFileName(dir))) continue;
                            try {
                                if (CatalogPaths.IsReparsePoint(dir)) { Ignore(versionsScan, dir); continue; }
                                // Probe the version directory with a single entry before any
                                // larger IO, so an unreadable directory is ignored early.
                                using (var _cap = SysIO.Directory.EnumerateFileSystemEntries(dir).GetEnumerator()) { _cap.MoveNext(); }
                                string packageZip = "package.zip", envelopeJson = "envelope.json";
                                // If either input file is a reparse point, the whole version
                                // folder is rejected.
                                if (new[] { packageZip, envelopeJson }.Select(f => SysIO.Path.Combine(dir, f)).Any(f => SysIO.File.Exists(f) && CatalogPaths.IsReparsePoint(f))) { Ignore(versionsScan, "reparse input: " + dir); continue; }
                                string version = SysIO.Path.GetFileName(dir);
                                string identity = name + "/" + version;
                                // This check runs before Load, so a downloaded or tenant copy with
                                // a bundled name/version is never opened.
                                if (source == EnvelopeSource.Downloaded && bundled.Contains(identity)) continue;
                                if (source == EnvelopeSource.Bundled) bundled.Add(identity);
                                // Load returns a refused entry instead of throwing for package
                                // problems, so a bad package still appears in the list, just not
                                // runnable.
                                found.Add(Load(dir, name, version, source, revocations, revocationLists));
                            } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
                                Ignore(versionsScan, dir + ": " + e.Message);
                            }
                        }
                    } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
                        Ignore(namesScan, nameDir + ": " + e.Message);
                    }
                }
            } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
                Ignore(rootScan, root + ": " + e.Message);
            }
        }

        private static void Ignore(CatalogScan scan, string reason) {
            scan.Ignored++;
            Trace.TraceWarning("Catalog ignored 1 candidate: " + reason);
        }

        // Bounded directory enumeration: hidden (dot) and reparse children are skipped, intake stops
        // at 1000 entries, and at most `cap` directories are returned in sorted ordinal order; the
        // rest are counted as ignored on `scan`. The listing itself is still walked in full, so very
        // large parent directories cost CPU and latency, not retained memory.
        internal static string[] Directories(string root, int cap, CatalogScan scan=null) {
            // A null scan gets a throwaway object so the counters can be updated without checks.
            scan = scan ?? new CatalogScan();
            var list = new List<string>();
            // Per-child errors are caught inside the loop, so one bad child does not stop
            // enumeration; an error from the enumeration itself ends it and keeps what was
            // gathered.
            try { foreach (var child in SysIO.Directory.EnumerateDirectories(root)) try {
                    if (SysIO.Path.GetFileName(child).StartsWith(".", StringComparison.Ordinal) || list.Count == 1000 || CatalogPaths.IsReparsePoint(child)) { scan.Ignored++; continue; }
                    list.Add(child); } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { Ignore(scan, child + ": " + e.Message); } }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { Ignore(scan, root + ": " + e.Message); }
            list.Sort(StringComparer.Ordinal);
            scan.Retained = list.Count;
            scan.Ignored += Math.Max(0, list.Count - cap);
            if (scan.Ignored > 0) Trace.TraceWarning("Catalog ignored {0} directories in {1}", scan.Ignored, root);
            return list.Take(cap).ToArray();
        }
        private CatalogEntry Load(string dir, string name, string version, EnvelopeSource source,
                string revocations, IReadOnlyList<string> revocationLists = null) {
            JObject manifest = null;
            string digest = null, keyId = null;
            try {
                // The zip stream is closed before validation; everything after this works on the
                // in-memory package.
                ToolPackage package; using (var stream = SysIO.File.OpenRead(SysIO.Path.Combine(dir, "package.zip"))) package = PackageReader.ReadZip(stream);
                var validation = PackageValidator.Validate(package);
                manifest = validation.Manifest;
                // A validation failure returns a Malformed refusal with no digest, carrying the
                // first failure text and whatever manifest was read.
                if (!validation.Ok) return Refusal(name, version, source, validation.Failures.FirstOrDefault(), manifest);
                digest = PackageIdentity.Digest(package);
                // The envelope read is capped at 64 KiB.
                string envelope = CatalogPaths.ReadText(SysIO.Path.Combine(dir, "envelope.json"), 65536);
                // The tenant id is read again here for each package instead of reusing Refresh's
                // snapshot.
                string snapshot = tenant.CurrentTenantId;
                // Envelope schema selects the verifier overload.
                VerificationResult verdict = revocationLists == null && (string)TrustedKeyring.ParseObject(envelope)?["schema"] == "leaf.tool-envelope.v1"
                    ? EnvelopeVerifier.VerifyEnvelope(envelope, digest, (string)manifest["name"], (string)manifest["version"], keyring, revocations, clock(), source, snapshot)
                    : EnvelopeVerifier.VerifyEnvelope(envelope, digest, (string)manifest["name"], (string)manifest["version"], keyring, revocationLists ?? (revocations == null ? (IReadOnlyList<string>)Array.Empty<string>() : new[] { revocations }), clock(), source, snapshot);
                keyId = verdict.KeyId;
                // Identity is compared after verification so the key id is still recorded on a
                // mismatch entry; manifest name and version must equal the folder names exactly,
                // ordinally.
                if ((string)manifest["name"] != name || (string)manifest["version"] != version) {
                    return new CatalogEntry(name, version, digest, source, ToolDecision.IdentityMismatch,
                        "catalog path differs from package identity", manifest, false, keyId);
                }
                var seatState = seat.Current();
                // C5-R4 ⑤: gate on the tiers carried by the signed envelope, not the account-level
                // tier alone.
                string[] decisionTiers = verdict.Decision == ToolDecision.Accept
                    ? JObject.Parse(envelope)["tiers"].Values<string>().ToArray() : null;
                var decision = EntitlementGate.Decide(new EntitlementInput(verdict.Decision,
                    source == EnvelopeSource.Bundled ? Entitlement.ToolSource.Bundled : Entitlement.ToolSource.Downloaded,
                    (string)manifest["review"]["status"],
                    (int)Math.Min(int.MaxValue, (long)manifest["hosts"]["min_host_api"]),
                    (int)manifest["hosts"]["min_release"], runningRelease, hostApi,
                    decisionTiers,
                    seatState?.Active ?? false, seatState?.Tier,
                    developerMode));
                // If the gate kept the verifier's decision, the verifier's reason is kept; if it
                // changed the decision, the reason becomes that decision's code.
                var reason = decision == verdict.Decision
                    ? verdict.Reason : ToolDecisions.Code(decision);
                // Quarantine is checked last, so it overrides even an accepted decision and leaves
                // the entry not runnable.
                if (quarantine.IsQuarantined(digest)) { decision = ToolDecision.Timeout; reason = "quarantined"; }
                // Only this path attaches the Package, which Run needs for compiling.
                return new CatalogEntry(name, version, digest, source, decision, reason, manifest,
                    decision == ToolDecision.Accept, keyId) { Package = package };
            } catch (Exception e) {
                return new CatalogEntry(name, version, digest, source, ToolDecision.Malformed,
                    e.Message, manifest, false, keyId);
            }
        }
        private static CatalogEntry Refusal(string name, string version, EnvelopeSource source,
                string reason, JObject manifest = null) {
            return new CatalogEntry(name, version, null, source, ToolDecision.Malformed, reason, manifest, false, null);
        }
        // Dotted numeric version comparison over the first three parts.
        private static int CompareVersions(string a, string b) {
            var x = a.Split('.'); var y = b.Split('.');
            for (int i = 0; i < 3; i++) {
                int c = x[i].Length.CompareTo(y[i].Length);
                if (c == 0) c = string.CompareOrdinal(x[i], y[i]);
                if (c != 0) return c;
            }
            return 0;
        }
        // Refresh, resolve the runnable entry for `name`, then compile → run under the script gate.
        // Host errors map to Malformed.
        public ToolResult Run(string name, JObject args, IDrawingSession session,
            Func<JObject, System.Threading.CancellationToken, HostGate, ToolGlobals> globals) {
            // Adapts the three-argument callback by dropping the capability list; a null callback
            // stays null.
            return Run(name, args, session, globals == null ? null : (bound, cancel, gate, capabilities) => globals(bound, cancel, gate));
        }
        public ToolResult Run(string name, JObject args, IDrawingSession session,
            Func<JObject, System.Threading.CancellationToken, HostGate, IReadOnlyList<string>, ToolGlobals> globals) {
            // gen stays 1 for failures before the counter is bumped, so those results report
            // generation 1.
            CatalogEntry entry = null; int gen = 1;
            try {
                // Each call rescans every root, so availability and decisions reflect the disk at
                // call time; only a runnable entry with exactly this name is used.
                entry = Refresh().FirstOrDefault(e => e.Name == name && e.Runnable);
                if (entry == null) return new ToolResult(name, null, null, 1, ToolDecision.Malformed,
                    false, null, "tool not available", 0);
                var manifest = entry.Manifest;
                // Capabilities come from the manifest and feed both compilation and the services
                // callback.
                string[] capabilities = manifest["capabilities"].Values<string>().ToArray();
                // Fresh reference snapshot per run (default) so an SDK upgrade mid-session reaches
                // the next compile; fixed host providers keep their stable set (tests).
                var rs = references();
                var request = new CompileRequest(entry.PackageDigest, entry.Package.Files,
                    capabilities, rs);
                // The generation is bumped before compiling, so failed compiles also use up a
                // number; the checked add throws at int.MaxValue, and the catch below reports that
                // as Malformed.
                lock (generations) { generations.TryGetValue(name, out var g); gen = checked(g + 1); generations[name] = gen; }
                var compiled = compiler.Compile(request);
                // A rejected compile returns the compiler's decision and its first diagnostic
                // without running anything.
                if (compiled.Decision != ToolDecision.Accept) return new ToolResult(name, entry.Version,
                    entry.PackageDigest, gen, compiled.Decision, false, null,
                    compiled.Diagnostics.FirstOrDefault(), 0L);
                var runner = new ScriptRunner();
                // Host services are built per invocation under the same gate as the script's entry.
                Func<JObject, System.Threading.CancellationToken, HostGate, ToolGlobals> servicesGlobals =
                    globals == null ? null : (bound, cancel, gate) => globals(bound, cancel, gate, capabilities);
                // The manifest supplies the params object and timeout_ms; a missing timeout_ms
                // throws on the cast and is reported as a host error.
                return runner.Run(new RunRequest(name, entry.Version, entry.PackageDigest, gen, capabilities,
                    (JObject)manifest["params"], args, (int)manifest["timeout_ms"], compiled.Script.Entry, session,
                    quarantine, servicesGlobals));
            } catch (Exception e) {
                // Reading Message is guarded because an exception's Message can itself throw; the
                // result also names the exception type.
                string text; try { text = e.Message; } catch { text = "message unavailable"; }
                return new ToolResult(name, entry?.Version, entry?.PackageDigest, gen,
                    ToolDecision.Malformed, false, null, "host error: " + e.GetType().Name + ": " + text, 0L);
            }
        }

        /// <summary>
        /// Used when no tenant provider is supplied; it always reports a null tenant id.
        /// </summary>
        private sealed class DefaultTenantProvider : ITenantProvider {
            public string CurrentTenantId => null; // first-party only until the host supplies a tenant
        }
    }
}
