using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Xml;
using AppUpdateHelpers;

namespace ObteVio
{
    /// <summary>
    /// Result of retiring the legacy per-user application bundle.
    /// </summary>
    internal sealed class RetireLegacyResult
    {
        public bool Retired { get; internal set; }
        public bool Blocked { get; internal set; }
        public string Reason { get; internal set; }
        public string RetiredPath { get; internal set; }
        public IReadOnlyList<int> MissingYears { get; internal set; } = Array.Empty<int>();
    }

    /// <summary>
    /// Result shown to the user once staging has finished.
    /// </summary>
    internal sealed class AfterStagingDecision
    {
        public bool ShowRestart { get; internal set; }
        public string StatusText { get; internal set; }
    }

    /// <summary>
    /// Decision and planning logic for the version-bound payload update.
    /// </summary>
    internal static class UpdatePayloadPlan
    {
        /// <summary>
        /// Canonical bundle directory under Program Files containing the manifest.
        /// </summary>
        public static string ProgramFilesBundle => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Autodesk", "ApplicationPlugins", "ObteVio.bundle");

        /// <summary>
        /// Private payload staging root under %LOCALAPPDATA%.
        /// </summary>
        public static string UserPayloadRoot => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Contoso Plugin Works", "plugin");

        /// <summary>
        /// True only when the structured manifest names the indicated year loader.
        /// </summary>
        public static bool ProgramFilesHasLoader(string programFilesBundleDir, int year)
        {
            try
            {
                // Keeps the "./" prefix because the manifest's ModuleName is compared in that
                // form; the file-existence check strips it. Example: year 2024 gives
                // "./Contents/2024/ObteVio.Loader2024.dll".
                string entry = "./Contents/" + year + "/ObteVio.Loader" + year + ".dll";
                // The loader must exist on disk and also be listed in the manifest. If either is
                // missing, the result is false.
                if (!File.Exists(Path.Combine(programFilesBundleDir, entry.Substring(2))))
                    return false;

                using (FileStream stream = File.OpenRead(Path.Combine(programFilesBundleDir, "PackageContents.xml")))
                {
                    // The manifest is capped at 1048576 bytes. The buffer holds one byte more, so
                    // a file that grew after the Length check reads past the cap and is rejected
                    // below.
                    if (stream.Length > 1048576) return false;
                    byte[] bytes = new byte[1048577];
                    int total = 0;
                    int read;
                    while (total < bytes.Length && (read = stream.Read(bytes, total, bytes.Length - total)) > 0) total += read;
                    if (total > 1048576) return false;
                    // DTDs are prohibited and no resolver is set, so the XML cannot pull in
                    // external entities or expand entities past the character cap.
                    var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 1048576 };
                    bool found = false;
                    using (var ms = new MemoryStream(bytes, 0, total, false)) using (XmlReader reader = XmlReader.Create(ms, settings))
                    {
                        while (reader.Read())
                        {
                            // Matching is ordinal and case-sensitive on the ModuleName attribute.
                            // Any matching ComponentEntry anywhere in the document counts.
                            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "ComponentEntry" && reader.GetAttribute("ModuleName") == entry)
                                found = true;
                        }
                    }
                    return found;
                }
            }
            catch
            {
                // Any I/O, access or XML failure counts as a missing loader. That blocks migration
                // instead of repointing to a bundle that may be incomplete.
                return false;
            }
        }

        /// <summary>
        /// Version decoded from the staged payload file (four-part aware). The
        /// reader seam is for tests; production reads the file version resource.
        /// </summary>
        public static Version PayloadVersion(string extractedDir, int year, Func<string, Version> readVersion = null)
        {
            // Reads the main year assembly, not the loader. Example: year 2024 reads
            // Contents\2024\ObteVio2024.dll.
            string file = Path.Combine(extractedDir, "Contents", year.ToString(CultureInfo.InvariantCulture), "ObteVio" + year + ".dll");
            if (readVersion == null)
            {
                readVersion = path =>
                {
                    FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
                    return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
                };
            }

            Version version = readVersion(file);
            // A Version built with fewer parts reports Build or Revision as -1, so only a full
            // four-part version passes. The default reader always supplies four parts; this check
            // matters for injected readers.
            if (version == null || version.Build < 0 || version.Revision < 0)
                throw new InvalidDataException("A four-part payload file version is required.");
            return version;
        }

        /// <summary>
        /// Extracts the verified update into a temporary folder, reads the payload
        /// version and publishes the payload under the staging root. The extractor
        /// and version reader seams are for tests.
        /// </summary>
        public static Version Stage(string zipPath, string payloadRoot, int year, Action<string, string> extract = null, Func<string, Version> readVersion = null)
        {
            // A unique temp folder per call keeps concurrent stagings apart. The finally block
            // removes it whether publication succeeded or threw.
            string extractedDir = Path.Combine(Path.GetTempPath(), "leaf-payload-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(extractedDir);
                if (extract == null)
                    extract = (zip, destination) => UpdateZipSecurity.ExtractVerifiedUpdateFiles(zip, destination);

                extract(zipPath, extractedDir);
                Version version = PayloadVersion(extractedDir, year, readVersion);
                PayloadPublishResult result = PayloadStaging.Publish(payloadRoot, extractedDir, version);
                // AlreadyPresent counts as success, so staging the same version again does not
                // fail.
                if (result.Status != PayloadPublishStatus.Published && result.Status != PayloadPublishStatus.AlreadyPresent)
                    throw new InvalidDataException("Payload publication failed: " + result.Reason);
                return version;
            }
            finally
            {
                if (Directory.Exists(extractedDir))
                    Directory.Delete(extractedDir, true);
            }
        }

        /// <summary>
        /// Completed after-staging decision: restart only when publication has
        /// a selectable payload and migration is not blocked.
        /// </summary>
        public static AfterStagingDecision DecideAfterStaging(RetireLegacyResult retirement, Version staged)
        {
            if (retirement == null) throw new ArgumentNullException(nameof(retirement));
            // A restart is offered whenever migration is not blocked, including when no legacy
            // bundle was retired.
            return new AfterStagingDecision
            {
                ShowRestart = !retirement.Blocked,
                StatusText = retirement.Blocked
                    ? UpdateLoadAssessment.BlockedMigrationMessage(staged, retirement.MissingYears)
                    : "Verified update downloaded for your Windows account. When AutoCAD restarts it may ask once whether to load files signed by Contoso Plugin Works; choose Always Load. If you choose Do Not Load, AutoCAD keeps running the current version from Program Files."
            };
        }

        /// <summary>
        /// Production legacy removal and logical registry-pointer restoration.
        /// A missing Program Files loader or manifest entry blocks all mutation.
        /// </summary>
        public static RetireLegacyResult RetireLegacy(string appDataRoot, string programFilesBundleDir, Func<DateTime> clock, IUpdateLoaderRegistry registry)
        {
            string legacy = Path.Combine(appDataRoot, "Autodesk", "ApplicationPlugins", "ObteVio.bundle");
            string parent = Path.GetDirectoryName(legacy);
            // With no ApplicationPlugins folder there is nothing to retire. The default result is
            // neither Retired nor Blocked, and the registry is not touched.
            if (!Directory.Exists(parent))
                return new RetireLegacyResult();

            // Bundles renamed by earlier runs. Registry entries still pointing into them are
            // repointed as well.
            string[] priorRetiredBundles = Directory.GetDirectories(parent, "ObteVio.bundle.retired-*");
            var pointers = new List<KeyValuePair<string, int>>();
            var missing = new SortedSet<int>();
            foreach (string key in registry.ApplicationKeys())
            {
                string name = Path.GetFileName(key);
                // Only entries named ObteVio followed by a year from 2018 to 2026 are
                // considered, e.g. ObteVio2024.
                if (!name.StartsWith("ObteVio", StringComparison.OrdinalIgnoreCase)
                    || !int.TryParse(name.Substring("ObteVio".Length), out int year)
                    || year < 2018 || year > 2026)
                    continue;

                string loader = registry.ReadLoader(key);
                if (string.IsNullOrEmpty(loader))
                    continue;
                // The loader is normalised before the prefix test. The appended separator keeps a
                // sibling such as "ObteVio.bundle2" from matching.
                string fullLoader = Path.GetFullPath(loader);
                bool legacyPointer = Directory.Exists(legacy)
                    ? fullLoader.StartsWith(Path.GetFullPath(legacy) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    : false;
                foreach (string retiredBundle in priorRetiredBundles)
                {
                    legacyPointer |= fullLoader.StartsWith(Path.GetFullPath(retiredBundle) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                }
                // Entries pointing anywhere else, including Program Files, are left unchanged.
                if (!legacyPointer)
                    continue;

                pointers.Add(new KeyValuePair<string, int>(key, year));
                // Every year that would be repointed is checked. One missing year blocks the whole
                // migration.
                if (!ProgramFilesHasLoader(programFilesBundleDir, year))
                    missing.Add(year);
            }
            // Returns before any move or registry write, so the legacy bundle and the pointers to
            // it stay consistent.
            if (missing.Count > 0)
            {
                return new RetireLegacyResult
                {
                    Blocked = true,
                    MissingYears = new List<int>(missing).AsReadOnly(),
                    Reason = "Legacy bundle retained: Program Files loader missing for AutoCAD years " + string.Join(", ", missing) + "."
                };
            }

            DateTime retirementTime = clock();
            // The suffix is a 14-digit invariant-culture timestamp, which matches the "retired-*"
            // pattern used above on later runs.
            string retired = legacy + ".retired-" + retirementTime.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            bool legacyExists = Directory.Exists(legacy);
            if (legacyExists)
            {
                // On a name collision, the timestamp advances one second at a time until the name
                // is free.
                while (Directory.Exists(retired) || File.Exists(retired))
                {
                    retirementTime = retirementTime.AddSeconds(1);
                    retired = legacy + ".retired-" + retirementTime.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                }
                // The move comes before the registry writes. If the move throws, no pointer has
                // been changed.
                Directory.Move(legacy, retired);
            }

            // Pointers are rewritten even when the legacy folder is already gone and only retired
            // bundles were referenced.
            foreach (KeyValuePair<string, int> pointer in pointers)
            {
                registry.WriteLoader(pointer.Key, Path.Combine(
                    programFilesBundleDir,
                    "Contents",
                    pointer.Value.ToString(CultureInfo.InvariantCulture),
                    "ObteVio.Loader" + pointer.Value + ".dll"));
            }

            // Retired reflects whether the legacy folder existed. RetiredPath is null when nothing
            // was moved.
            return new RetireLegacyResult
            {
                Retired = legacyExists,
                RetiredPath = Directory.Exists(retired) ? retired : null
            };
        }
    }
}
