/*
 * Retires a per-user legacy plugin bundle in favour of the Program Files bundle, and stages
 * verified update payloads into a per-user payload root. UpdateLoaderRegistry lists AutoCAD
 * application keys under HKEY_CURRENT_USER and reads or writes their LOADER value. RetireLegacy
 * uses it to find keys whose loader points into the legacy bundle or a retired copy of it. It
 * renames the bundle and repoints those keys only when ProgramFilesHasLoader confirms a Program
 * Files loader for every affected year. Stage extracts a ZIP into a temporary folder, reads the
 * four-part version of the year's main DLL, publishes the result and always deletes the temporary
 * folder. DecideAfterStaging turns the retirement result into a restart flag and status text.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;

namespace ObteVio
{
    /// <summary>
    /// Registry access behind IUpdateLoaderRegistry; every path it takes or returns is relative to
    /// HKEY_CURRENT_USER, and each key it opens is disposed before the method returns.
    /// </summary>
    internal sealed class UpdateLoaderRegistry : IUpdateLoaderRegistry
    {
        /// <summary>
        /// Walks three levels under the current user's AutoCAD key (product, then release, then
        /// Applications) and returns one path per application subkey. For example, product P,
        /// release R and application A give Software\Autodesk\AutoCAD\P\R\Applications\A. A missing
        /// level is skipped, and a missing AutoCAD key yields an empty list.
        /// </summary>
        public System.Collections.Generic.IEnumerable<string> ApplicationKeys()
        {
            var result = new System.Collections.Generic.List<string>();
            using var autodesk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Autodesk\AutoCAD");
            if (autodesk == null) return result;
            foreach (var product in autodesk.GetSubKeyNames())
            {
                using var productKey = autodesk.OpenSubKey(product);
                if (productKey == null) continue;
                foreach (var release in productKey.GetSubKeyNames())
                {
                    using var applications = productKey.OpenSubKey(release + @"\Applications");
                    if (applications == null) continue;
                    foreach (var application in applications.GetSubKeyNames())
                        result.Add($@"Software\Autodesk\AutoCAD\{product}\{release}\Applications\{application}");
                }
            }
            return result;
        }
        public string ReadLoader(string path)
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path);
            // Null results when the key is missing, or when LOADER is absent or not a string
            // value.
            return key?.GetValue("LOADER") as string;
        }
        public void WriteLoader(string path, string loader)
        {
            // The key is opened writable; if it no longer exists the write is skipped, so no key
            // is created.
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path, true);
            key?.SetValue("LOADER", loader, Microsoft.Win32.RegistryValueKind.String);
        }
    }

    /// <summary>
    /// Outcome of RetireLegacy. Blocked, MissingYears and Reason are set when a Program Files
    /// loader is absent. Otherwise Retired tells whether the bundle folder was renamed, and
    /// RetiredPath tells where it went.
    /// </summary>
    internal sealed class RetireLegacyResult
    {
        public bool Retired { get; internal set; }
        public bool Blocked { get; internal set; }
        /// <summary>
        /// Defaults to an empty array so readers need no null check on an unblocked result.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<int> MissingYears { get; internal set; } = new int[0];
        public string Reason { get; internal set; }
        public string RetiredPath { get; internal set; }
    }

    /// <summary>
    /// UI outcome after staging, built by DecideAfterStaging from a retirement result.
    /// </summary>
    internal sealed class AfterStagingDecision
    {
        public bool ShowRestart { get; internal set; }
        public string StatusText { get; internal set; }
    }

    internal static class UpdatePayloadPlan
    {
        /// <summary>
        /// Machine-wide bundle folder, recomputed on every read.
        /// </summary>
        public static string ProgramFilesBundle =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Autodesk", "ApplicationPlugins", "ObteVio.bundle");
        /// <summary>
        /// Per-user root under local application data, recomputed on every read.
        /// </summary>
        public static string UserPayloadRoot =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "QuavaVik", "plugin");
        /// <summary>
        /// True only when the year's loader DLL exists and PackageContents.xml lists a
        /// ComponentEntry whose ModuleName matches exactly. Any exception, such as a missing
        /// manifest or malformed XML, gives false.
        /// </summary>
        public static bool ProgramFilesHasLoader(string programFilesBundleDir, int year)
        {
            try
            {
                // ModuleName is compared as written in the manifest, e.g. year 2024 gives
                // "./Contents/2024/ObteVio.Loader2024.dll"; the "./" is stripped to build the file
                // path.
                string moduleName = "./Contents/" + year + "/ObteVio.Loader" + year + ".dll";
                string dll = Path.Combine(programFilesBundleDir, moduleName.Substring(2));
                if (!File.Exists(dll)) return false;
                using var stream = File.OpenRead(Path.Combine(programFilesBundleDir, "PackageContents.xml"));
                // Manifests over 1 MiB are refused before reading.
                if (stream.Length > 1024 * 1024) return false;
                // The buffer is one byte larger than the limit, so a file that grew after the
                // Length check shows up as total exceeding 1 MiB.
                byte[] content = new byte[1024 * 1024 + 1];
                int total = 0, read;
                while (total < content.Length && (read = stream.Read(content, total, content.Length - total)) > 0) total += read;
                if (total > 1024 * 1024) return false;
                // DTDs are prohibited and no resolver is set, so the parser loads no external
                // entities or documents; the character cap matches the byte cap.
                var settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = 1024L * 1024L
                };
                bool found = false;
                using var memory = new MemoryStream(content, 0, total, false);
                using var reader = XmlReader.Create(memory, settings);
                // Reading continues after a match, so malformed XML later in the file still throws
                // and the method returns false.
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "ComponentEntry" &&
                        reader.GetAttribute("ModuleName") == moduleName)
                        found = true;
                }
                return found;
            }
            catch { return false; }
        }
        /// <summary>
        /// The version comes from the year-specific main DLL, e.g. Contents\2024\ObteVio2024.dll,
        /// and must have all four parts.
        /// </summary>
        public static Version PayloadVersion(string extractedDir, int year, Func<string, Version> readVersion = null)
        {
            string dll = Path.Combine(extractedDir, "Contents", year.ToString(CultureInfo.InvariantCulture), "ObteVio" + year + ".dll");
            // The default reader builds the version from the file's version resource; callers may
            // pass another reader.
            readVersion ??= file =>
            {
                var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(file);
                return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
            };
            var version = readVersion(dll);
            // A Version built from fewer parts reports -1 for the missing ones, so new Version(1,
            // 2) has Build -1 and is rejected; a null result is rejected as well.
            if (version == null || version.Build < 0 || version.Revision < 0)
                throw new InvalidDataException("A four-part payload file version is required.");
            return version;
        }
        /// <summary>
        /// Returns the staged version only after publication reports Published or AlreadyPresent;
        /// any other outcome throws. The temporary folder is removed in the finally block either
        /// way.
        /// </summary>
        public static Version Stage(string zipPath, string payloadRoot, int year, Action<string, string> extract = null, Func<string, Version> readVersion = null)
        {
            // A new GUID per call keeps concurrent stagings from sharing a folder.
            string staging = Path.Combine(Path.GetTempPath(), "leaf-payload-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(staging);
                // The default extractor checks executable signatures before copying anything into
                // the staging folder.
                extract ??= (zip, destination) => UpdateZipSecurity.ExtractVerifiedUpdateFiles(zip, destination);
                extract(zipPath, staging);
                var version = PayloadVersion(staging, year, readVersion);
                // AlreadyPresent counts as success, so staging the same version again does not
                // fail.
                var publish = PayloadStaging.Publish(payloadRoot, staging, version);
                if (publish.Status != PayloadPublishStatus.Published && publish.Status != PayloadPublishStatus.AlreadyPresent)
                    throw new InvalidDataException("Payload publication failed: " + publish.Reason);
                return version;
            }
            finally
            {
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
            }
        }
        public static AfterStagingDecision DecideAfterStaging(RetireLegacyResult retirement, Version staged)
        {
            // A null retirement throws. A blocked retirement hides the restart prompt and reports
            // the missing years; otherwise the prompt is shown with fixed guidance text.
            if (retirement == null) throw new ArgumentNullException(nameof(retirement));
            return new AfterStagingDecision
            {
                ShowRestart = !retirement.Blocked,
                StatusText = retirement.Blocked
                    ? UpdateLoadAssessment.BlockedMigrationMessage(staged, retirement.MissingYears)
                    : "Verified update downloaded for your Windows account. When AutoCAD restarts it may ask once whether to load files signed by QuavaVik; choose Always Load. If you choose Do Not Load, AutoCAD keeps running the current version from Program Files."
            };
        }
        /// <summary>
        /// Works in two passes. First it collects every application key for years 2018 to 2026
        /// whose LOADER lies inside the legacy bundle or a retired copy. If any collected year
        /// lacks a Program Files loader, it returns Blocked without changing disk or registry.
        /// Otherwise it renames the bundle with a timestamp suffix and repoints each collected key
        /// to the Program Files loader for its year.
        /// </summary>
        public static RetireLegacyResult RetireLegacy(string appDataRoot, string programFilesBundleDir, Func<DateTime> clock, IUpdateLoaderRegistry registry)
        {
            string bundle = Path.Combine(appDataRoot, "Autodesk", "ApplicationPlugins", "ObteVio.bundle");
            string parent = Path.GetDirectoryName(bundle);
            // Without an ApplicationPlugins folder under the root there is nothing to retire; the
            // default result has Retired and Blocked both false.
            if (!Directory.Exists(parent)) return new RetireLegacyResult();
            // Copies retired by earlier runs are included, so keys that still point into them are
            // repointed too.
            var retired = Directory.GetDirectories(parent, "ObteVio.bundle.retired-*");
            var owned = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>>();
            // A sorted set drops duplicate years and orders the message; for example, keys for
            // 2024, 2022 and 2024 give "2022, 2024".
            var missing = new System.Collections.Generic.SortedSet<int>();
            foreach (var keyPath in registry.ApplicationKeys())
            {
                string key = Path.GetFileName(keyPath);
                // The prefix test ignores case.
                if (!key.StartsWith("ObteVio", StringComparison.OrdinalIgnoreCase)) continue;
                // Only keys named ObteVio followed by a year from 2018 to 2026 are considered,
                // e.g. "ObteVio2024" gives 2024.
                if (!int.TryParse(key.Substring("ObteVio".Length), out int year) || year < 2018 || year > 2026) continue;
                string value = registry.ReadLoader(keyPath);
                // Keys without a LOADER value are neither collected nor repointed.
                if (string.IsNullOrEmpty(value)) continue;
                // GetFullPath normalises relative segments before the prefix test.
                string full = Path.GetFullPath(value);
                // The trailing separator keeps a sibling such as "ObteVio.bundle2" from matching
                // the bundle prefix.
                bool isLegacy = (Directory.Exists(bundle) || retired.Length != 0) && full.StartsWith(Path.GetFullPath(bundle) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                foreach (var directory in retired) isLegacy |= full.StartsWith(Path.GetFullPath(directory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                if (!isLegacy) continue;
                owned.Add(new System.Collections.Generic.KeyValuePair<string, int>(keyPath, year));
                // A key is collected even when its year is missing, but collected keys are only
                // written when no year is missing.
                if (!ProgramFilesHasLoader(programFilesBundleDir, year)) missing.Add(year);
            }
            if (missing.Count > 0)
                return new RetireLegacyResult { Blocked = true, MissingYears = new System.Collections.Generic.List<int>(missing).AsReadOnly(), Reason = "Legacy bundle retained: Program Files loader missing for AutoCAD years " + string.Join(", ", missing) + "." };
            DateTime now = clock();
            // The suffix has fourteen digits, from year down to second, in invariant culture.
            string target = bundle + ".retired-" + now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            bool legacyExists = Directory.Exists(bundle);
            if (legacyExists)
            {
                // If a folder or file already has that name, the timestamp moves forward one
                // second at a time until a free name is found.
                while (Directory.Exists(target) || File.Exists(target)) { now = now.AddSeconds(1); target = bundle + ".retired-" + now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture); }
                Directory.Move(bundle, target);
            }
            // Keys are repointed even when no bundle folder exists, for example when only retired
            // copies remain.
            foreach (var item in owned)
                registry.WriteLoader(item.Key, Path.Combine(programFilesBundleDir, "Contents", item.Value.ToString(CultureInfo.InvariantCulture), "ObteVio.Loader" + item.Value + ".dll"));
            // RetiredPath is set only when a folder with the target name exists, which holds after
            // a successful move.
            return new RetireLegacyResult { Retired = legacyExists, RetiredPath = Directory.Exists(target) ? target : null };
        }
    }
}
