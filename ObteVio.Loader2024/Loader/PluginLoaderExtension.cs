/*
 * Runs when AutoCAD loads this extension and chooses one copy of the year's ObteVio plugin to
 * load. It logs its steps and writes the chosen version, origin and outcome to last-load.json
 * under the user root. Initialize checks the assembly year, then looks for a copy already in the
 * domain, then asks PluginLoaderPlan.Resolve for a user or machine DLL, passing callbacks that
 * check signatures and read file versions. A user payload gets a PayloadStartGuard attempt: it is
 * confirmed on the first Idle event, abandoned if the load is declined, or quarantined if loading
 * throws. The last two cases fall back to the machine DLL.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Globalization;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;

[assembly: ExtensionApplication(typeof(ObteVio.Loader.PluginLoaderExtension))]

namespace ObteVio.Loader {
    public sealed class PluginLoaderExtension : IExtensionApplication {
        /// <summary>
        /// Computed once when the type initializes; every later name built from Year, such as
        /// "ObteVio2024", depends on it.
        /// </summary>
        private static readonly int Year = ParseYear();
        /// <summary>
        /// Shared by Log and RecordDecision, so their writes under the user root run one at a time
        /// within the process.
        /// </summary>
        private static readonly object LogLock = new object();

        /// <summary>
        /// Accepts only names of the form "ObteVio.Loader" plus four digits, for example
        /// "ObteVio.Loader2024" gives 2024. Any other name, or a year outside 2018 to 2026, yields
        /// 0, and Initialize then logs and stops.
        /// </summary>
        private static int ParseYear() {
            var name = typeof(PluginLoaderExtension).Assembly.GetName().Name;
            if (name == null || !name.StartsWith("ObteVio.Loader", StringComparison.Ordinal) ||
                name.Length != "ObteVio.Loader".Length + 4)
                return 0;
            if (!int.TryParse(name.Substring("ObteVio.Loader".Length), NumberStyles.None,
                CultureInfo.InvariantCulture, out var year) || year < 2018 || year > 2026)
                return 0;
            return year;
        }

        public void Initialize() {
            string userRoot = null;
            try {
                userRoot = PluginLoaderPlan.DefaultUserRoot();
                if (Year == 0) { Log(userRoot, "invalid loader assembly name: " + typeof(PluginLoaderExtension).Assembly.GetName().Name); return; }
                Log(userRoot, "Initialize started for " + Year.ToString(CultureInfo.InvariantCulture));

                // If a "ObteVio<year>" assembly is already in the domain, loading again would add
                // a second copy, so only the existing origin is recorded. It counts as User when
                // its path lies under the user root.
                var loaded = LoadedPlugin();
                if (loaded != null) {
                    Log(userRoot, "already loaded from " + AssemblyPath(loaded));
                    // Appending the separator stops a sibling folder whose name only starts with
                    // the user root, such as "root2" for "root", from counting as User.
                    RecordDecision(userRoot, loaded.GetName().Version, AssemblyPath(loaded)
                        .StartsWith(userRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                            ? PayloadOrigin.User : PayloadOrigin.Machine, "Loaded");
                    return;
                }
                var machineDir = Path.GetDirectoryName(typeof(PluginLoaderExtension).Assembly.Location);
                var guard = new PayloadStartGuard(userRoot);
                var resolveTimer = Stopwatch.StartNew();
                // The verify callback sends paths for which IsLeafBinary is true to a check
                // against one fixed publisher name. All other paths only need a valid Authenticode
                // signature.
                var plan = PluginLoaderPlan.Resolve(Year, machineDir, userRoot,
                    path => UpdateZipSecurity.IsLeafBinary(path)
                        ? UpdateZipSecurity.IsSignedByExpectedPublisher(path, "Example Plugin Publisher Ltd")
                        : UpdateZipSecurity.HasValidAuthenticodeSignature(path),
                    guard, path => {
                        // The version comes from the file version resource, so all four parts are
                        // set even when some are zero.
                        var info = FileVersionInfo.GetVersionInfo(path);
                        return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
                    }, new PayloadVerifyCache(userRoot));
                resolveTimer.Stop();
                Log(userRoot, "Resolve elapsed milliseconds=" + resolveTimer.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture));
                foreach (var verified in plan.Verified) Log(userRoot, "verified generation " + verified.Directory + (verified.CacheHit ? " cache=hit" : " cache=miss"));
                foreach (var rejected in plan.Rejected) Log(userRoot, "rejected generation " + rejected.Directory + ": " + rejected.Reason);
                if (plan.QuarantinedNow != null) Log(userRoot, "quarantined crashed version " + plan.QuarantinedNow);
                Log(userRoot, plan.Reason + " Path=" + (plan.DllPath ?? "<none>"));
                if (plan.DllPath == null) { RecordDecision(userRoot, plan.Version, plan.Origin, "Failed"); return; }

                string attempt = null;
                try {
                    if (plan.Origin == PayloadOrigin.User) {
                        // The attempt token returned here is later passed to ConfirmHealthy or
                        // Abandon; machine payloads never get one, so attempt stays null.
                        attempt = guard.BeginStart(plan.Version);
                        Log(userRoot, "begin user start " + plan.Version + " attempt=" + attempt);
                    }
                    // Failed is written before the load, so it stays on disk if the process dies
                    // inside Load; later steps overwrite it with Loaded or Declined.
                    RecordDecision(userRoot, plan.Version, plan.Origin, "Failed");
                    ExtensionLoader.Load(plan.DllPath);
                } catch (Exception ex) {
                    Log(userRoot, "load failed: " + ex);
                    RecordDecision(userRoot, plan.Version, plan.Origin, "Failed");
                    if (plan.Origin != PayloadOrigin.User) return;
                    // If a same-named assembly reached the domain despite the exception, loading
                    // the machine DLL would add a second copy, so the loader stops here.
                    if (LoadedPlugin() != null) { Log(userRoot, "partial load detected; no machine retry"); return; }
                    try { guard.Quarantine(plan.Version); Log(userRoot, "quarantined failed version " + plan.Version); }
                    catch (Exception quarantine) { Log(userRoot, "quarantine failed: " + quarantine); }
                    LoadMachineFallback(machineDir, userRoot);
                    return;
                }
                // Load can return without loading anything. The check needs both the assembly name
                // and the exact full path, so a copy from another folder does not count.
                if (!IsPlannedPluginLoaded(plan.DllPath)) {
                    if (plan.Origin != PayloadOrigin.User) { Log(userRoot, "machine payload not loaded " + plan.DllPath); RecordDecision(userRoot, plan.Version, plan.Origin, "Failed"); return; }
                    Log(userRoot, "user payload not loaded (declined or blocked by AutoCAD security)");
                    RecordDecision(userRoot, plan.Version, plan.Origin, "Declined");
                    if (LoadedPlugin() != null) { Log(userRoot, "partial load detected; no machine retry"); return; }
                    // Unlike the exception path, a decline abandons the start attempt instead of
                    // quarantining the version.
                    try { guard.Abandon(attempt); } catch (Exception abandon) { Log(userRoot, "abandon start failed: " + abandon); }
                    LoadMachineFallback(machineDir, userRoot, preserveDeclined: true);
                    return;
                }
                Log(userRoot, "loaded " + plan.DllPath);
                RecordDecision(userRoot, plan.Version, plan.Origin, "Loaded");
                if (attempt != null) {
                    EventHandler healthy = null;
                    // The handler unsubscribes first, so it runs only once, on the first Idle
                    // event after the load has returned.
                    healthy = (sender, args) => {
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= healthy;
                        try { guard.ConfirmHealthy(attempt); Log(userRoot, "confirmed healthy " + plan.Version + " attempt=" + attempt); }
                        catch (Exception ex) { Log(userRoot, "health confirmation failed: " + ex); }
                    };
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += healthy;
                }
            }
            catch (Exception ex) {
                Log(userRoot, "loader failed: " + ex);
                RecordDecision(userRoot, null, PayloadOrigin.Machine, "Failed");
            }
        }

        /// <summary>
        /// Nothing is unloaded or cleaned up on shutdown.
        /// </summary>
        public void Terminate() { }

        /// <summary>
        /// The machine DLL is expected beside the loader, for example "ObteVio2024.dll".
        /// preserveDeclined keeps the Declined record instead of overwriting it with
        /// MachineFallback.
        /// </summary>
        private static void LoadMachineFallback(string contentsDir, string userRoot, bool preserveDeclined = false) {
            var machineDll = Path.Combine(contentsDir, "ObteVio" + Year + ".dll");
            if (!File.Exists(machineDll)) { Log(userRoot, "no machine fallback DLL available"); return; }
            Log(userRoot, "loading machine fallback " + machineDll);
            if (!preserveDeclined) {
                var info = FileVersionInfo.GetVersionInfo(machineDll);
                RecordDecision(userRoot, new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart),
                    PayloadOrigin.Machine, "MachineFallback");
            }
            ExtensionLoader.Load(machineDll);
            // If this load also fails, the Failed record replaces whatever was written before,
            // including a kept Declined record.
            if (IsPlannedPluginLoaded(machineDll)) { Log(userRoot, "loaded machine fallback " + machineDll); return; }
            Log(userRoot, "machine payload not loaded " + machineDll);
            var fallback = FileVersionInfo.GetVersionInfo(machineDll);
            RecordDecision(userRoot, new Version(fallback.FileMajorPart, fallback.FileMinorPart, fallback.FileBuildPart, fallback.FilePrivatePart),
                PayloadOrigin.Machine, "Failed");
        }

        private static void RecordDecision(string userRoot, Version version, PayloadOrigin origin, string outcome) {
            string temporary = null;
            try {
                lock (LogLock) {
                    PayloadVerifier.CreateSafeDirectory(userRoot);
                    var final = Path.Combine(userRoot, "last-load.json");
                    if (File.Exists(final)) PayloadVerifier.NoReparse(final);
                    var record = new PayloadJsonObject {
                        ["schema"] = "leaf.plugin-last-load.v1",
                        ["year"] = Year,
                        ["chosen_version"] = (version ?? new Version(0, 0, 0, 0)).ToString(4),
                        ["origin"] = origin.ToString(),
                        ["outcome"] = outcome,
                        ["at_utc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
                    };
                    var bytes = Encoding.UTF8.GetBytes(record.ToString());
                    // An oversized record is dropped silently; temporary is still null here, so
                    // the finally block deletes nothing.
                    if (bytes.Length > 4096) return;
                    // The unique name together with CreateNew keeps two writers from sharing one
                    // temporary file.
                    temporary = Path.Combine(userRoot, "last-load." + Guid.NewGuid().ToString("N") + ".tmp");
                    using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                        output.Write(bytes, 0, bytes.Length);
                        output.Flush(true);
                    }
                    // File.Replace swaps the new content in over an existing record; File.Move is
                    // used for the first write, when no record exists yet.
                    if (File.Exists(final)) File.Replace(temporary, final, null); else File.Move(temporary, final);
                }
            } catch (Exception ex) {
                Log(userRoot, "decision record failed: " + ex.Message);
            } finally {
                if (temporary != null) try { File.Delete(temporary); } catch { }
            }
        }

        private static bool IsPlannedPluginLoaded(string path) {
            var wanted = "ObteVio" + Year.ToString(CultureInfo.InvariantCulture);
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies()) {
                if (!string.Equals(assembly.GetName().Name, wanted, StringComparison.OrdinalIgnoreCase)) continue;
                // An assembly with an empty Location makes GetFullPath throw, and the catch skips
                // it instead of failing the search.
                try { if (string.Equals(Path.GetFullPath(assembly.Location), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)) return true; }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Matches by name only, whatever the path, so it reports any copy of the year's plugin in
        /// the domain.
        /// </summary>
        private static Assembly LoadedPlugin() {
            var wanted = "ObteVio" + Year.ToString(CultureInfo.InvariantCulture);
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies()) {
                if (string.Equals(assembly.GetName().Name, wanted, StringComparison.OrdinalIgnoreCase)) return assembly;
            }
            return null;
        }

        private static string AssemblyPath(Assembly assembly) {
            try { return assembly.Location; } catch { return "<unknown>"; }
        }

        private static void Log(string userRoot, string message) {
            try {
                lock (LogLock) {
                    PayloadVerifier.CreateSafeDirectory(userRoot);
                    var path = Path.Combine(userRoot, "loader.log");
                    if (File.Exists(path)) PayloadVerifier.NoReparse(path);
                    // Keeping each message on one line lets the rotation below cut at a newline
                    // without splitting an entry.
                    message = message.Replace('\r', ' ').Replace('\n', ' ');
                    // The cap counts characters, not bytes, so a long non-ASCII message can still
                    // encode to more than 8192 bytes.
                    if (message.Length > 8192) message = message.Substring(0, 8192);
                    var bytes = Encoding.UTF8.GetBytes(DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine);
                    using (var output = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read)) {
                        // Rotation keeps only the last 128 KiB. For example, a 260000-byte log
                        // plus a 3000-byte entry crosses 262144, so reading starts at offset
                        // 128928.
                        if (output.Length + bytes.Length >= 262144) {
                            const int keptTailBytes = 131072;
                            var keep = (int)Math.Min(output.Length, (long)keptTailBytes);
                            var buffer = new byte[keep];
                            output.Position = output.Length - keep;
                            var read = 0;
                            while (read < keep) {
                                var count = output.Read(buffer, read, keep - read);
                                if (count == 0) break;
                                read += count;
                            }
                            int start = 0;
                            while (start < read && buffer[start] != 10) start++;
                            if (start < read) start++;
                            output.Position = 0;
                            output.SetLength(0);
                            output.Write(buffer, start, read - start);
                        }
                        output.Position = output.Length;
                        output.Write(bytes, 0, bytes.Length);
                    }
                }
            } catch {
            }
        }
    }
}
