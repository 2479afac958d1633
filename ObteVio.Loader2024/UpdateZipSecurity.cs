/*
 * Extracts update ZIP archives into a new temporary folder and rejects any entry whose resolved
 * path would leave its target root. It then requires every executable-type file to carry a valid
 * Authenticode signature from an allowed certificate Organisation, and only after that copies
 * files into place. ExtractVerifiedUpdateFiles and ExtractVerifiedUpdateFilesRouted both run
 * SafeExtractZip, then RequireExecutablePayloadsSigned, then a copy loop that passes each path
 * through GetSafeDestinationPath again. WinVerifyTrust is called by P/Invoke to check signatures,
 * and GetPublisherOrganisation parses the signer certificate's subject to find the Organisation.
 * Files matched by IsLeafBinary must name ExpectedPublisherName; other executable payloads may
 * name any organisation in the trusted list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ObteVio
{
    public static class UpdateZipSecurity
    {
        /// <summary>
        /// The only Organisation accepted for leaf-named binaries, and also the first entry of the
        /// general trusted list.
        /// </summary>
        public const string ExpectedPublisherName = "Sample Publisher Corp";
        /// <summary>
        /// Folder name used twice: as the top-level folder inside an archive whose files are routed
        /// to the bridge bundle, and as the name of the bridge bundle folder created beside the
        /// plugin bundle.
        /// </summary>
        public const string BridgeBundleName = "PellaLin.bundle";

        // Publisher Organisation values accepted for signed executable payloads.
        private static readonly System.Collections.ObjectModel.ReadOnlyCollection<string> TrustedPublisherOrganisations =
            Array.AsReadOnly(new[]
            {
                ExpectedPublisherName,
                "Microsoft Corporation",
                "Mistachkin Systems (Joseph Mistachkin)",
                "Json.NET (.NET Foundation)"
            });

        /// <summary>
        /// WinVerifyTrust returns zero for a trusted file, so any other return code counts as a
        /// failed verification.
        /// </summary>
        private const uint ERROR_SUCCESS = 0;

        /// <summary>
        /// These values fill WINTRUST_DATA: no UI, no revocation checking, a file subject, and the
        /// verify and close state actions used by the two calls in HasValidAuthenticodeSignature.
        /// </summary>
        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_VERIFY = 1;
        private const uint WTD_STATEACTION_CLOSE = 2;

        /// <summary>
        /// Passed as dwProvFlags for the verify call.
        /// </summary>
        private const uint WTD_SAFER_FLAG = 0x00000100;

        /// <summary>
        /// Called twice per check, first with the verify action and then with the close action,
        /// with the same action GUID and the same unmanaged data block each time.
        /// </summary>
        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
        private static extern uint WinVerifyTrust(
            IntPtr hwnd,
            [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID,
            IntPtr pWVTData);

        /// <summary>
        /// Managed mirror of the native file-subject structure; the field order and sequential
        /// layout must match the native layout, because Marshal.StructureToPtr copies it field by
        /// field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            /// <summary>
            /// Must hold the marshalled size of this struct; HasValidAuthenticodeSignature sets it
            /// from Marshal.SizeOf.
            /// </summary>
            public uint cbStruct;
            /// <summary>
            /// Marshalled as a pointer to a UTF-16 path string; hFile and pgKnownSubject are left
            /// zero, so the path alone identifies the file.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Managed mirror of the native trust-data structure handed to WinVerifyTrust; only the
        /// fields set in HasValidAuthenticodeSignature are non-zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            /// <summary>
            /// Points at the unmanaged WINTRUST_FILE_INFO copy, which is valid because
            /// dwUnionChoice is set to the file choice.
            /// </summary>
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// Returns the single O (Organisation) value from a certificate subject, or null when the
        /// input is blank, unparsable, has an unbalanced quote, has no O attribute or has more than
        /// one. For example, a subject with O="A, B" yields A, B without splitting at the comma,
        /// and a quoted value "a""b" yields a"b.
        /// </summary>
        internal static string GetPublisherOrganisation(string subjectDistinguishedName)
        {
            if (string.IsNullOrWhiteSpace(subjectDistinguishedName))
                return null;
            try
            {
                // Parse an X.500 subject instead of scanning the string for ", O=": quoted RDN
                // values may contain embedded ", " or '=' characters. Decode with newline-separated
                // components, then accept only one unquoted or single-quoted O attribute value.
                string formatted = new X500DistinguishedName(subjectDistinguishedName)
                    .Decode(X500DistinguishedNameFlags.UseNewLines);
                // The string is split by hand rather than with Split, so that a line break inside
                // a quoted value does not start a new component.
                var components = new List<string>();
                bool inQuotedValue = false;
                int start = 0;
                for (int i = 0; i < formatted.Length; i++)
                {
                    if (formatted[i] == '"')
                        inQuotedValue = !inQuotedValue;
                    if (!inQuotedValue && (formatted[i] == '\r' || formatted[i] == '\n'))
                    {
                        components.Add(formatted.Substring(start, i - start));
                        start = i + 1;
                    }
                }
                // An odd number of quote characters leaves the last value unterminated, so the
                // subject is rejected instead of being guessed at.
                if (inQuotedValue)
                    return null;
                components.Add(formatted.Substring(start));

                string organisation = null;
                foreach (string component in components)
                {
                    // A component without '=' or with a key other than O (compared
                    // case-insensitively, after trimming) is skipped; other attributes such as CN
                    // or OU are never read.
                    int equalsIndex = component.IndexOf('=');
                    if (equalsIndex < 0 || !component.Substring(0, equalsIndex).Trim()
                        .Equals("O", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // A second O attribute makes the result null, so a subject cannot pass by
                    // carrying an allowed Organisation next to another one.
                    if (organisation != null)
                        return null;
                    string value = component.Substring(equalsIndex + 1).Trim();
                    // Only a value that is wrapped in quotes at both ends is unquoted, and doubled
                    // quotes inside it collapse to one.
                    if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
                        value = value.Substring(1, value.Length - 2).Replace("\"\"", "\"");
                    organisation = value.Trim();
                }
                return string.IsNullOrWhiteSpace(organisation) ? null : organisation;
            }
            catch (CryptographicException)
            {
                return null;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// With leafNamed true, only ExpectedPublisherName is accepted. Otherwise any entry of
        /// TrustedPublisherOrganisations is accepted. Both comparisons ignore case, and a null
        /// Organisation fails in both modes.
        /// </summary>
        internal static bool IsTrustedPublisherOrganisation(string subjectDistinguishedName, bool leafNamed)
        {
            string organisation = GetPublisherOrganisation(subjectDistinguishedName);
            if (organisation == null)
                return false;
            if (leafNamed)
                return organisation.Equals(ExpectedPublisherName, StringComparison.OrdinalIgnoreCase);
            foreach (string trusted in TrustedPublisherOrganisations)
                if (organisation.Equals(trusted, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// Writes every file entry under destinationRoot and returns the written full paths in
        /// archive order. Entries with the same normalized path overwrite one another, and each
        /// write adds its path to the list, so the list can hold the same path more than once. No
        /// signature checks happen here.
        /// </summary>
        public static List<string> SafeExtractZip(string zipPath, string destinationRoot)
        {
            if (string.IsNullOrWhiteSpace(zipPath))
                throw new ArgumentException("zipPath is required.", "zipPath");
            if (string.IsNullOrWhiteSpace(destinationRoot))
                throw new ArgumentException("destinationRoot is required.", "destinationRoot");

            var extractedFiles = new List<string>();
            using (var archive = System.IO.Compression.ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in archive.Entries)
                {
                    // Entry names ending in a slash have an empty Name; their folders are created
                    // on demand when a file beneath them is extracted.
                    if (string.IsNullOrEmpty(entry.Name))
                        continue; // directory entry

                    // Throws InvalidDataException for rooted, drive-qualified or escaping names,
                    // which aborts the whole extraction and leaves the files already written in
                    // place.
                    string destinationPath = GetSafeDestinationPath(destinationRoot, entry.FullName);
                    string parentDir = Path.GetDirectoryName(destinationPath);
                    if (!Directory.Exists(parentDir))
                        Directory.CreateDirectory(parentDir);

                    System.IO.Compression.ZipFileExtensions.ExtractToFile(
                        entry,
                        destinationPath,
                        overwrite: true);

                    extractedFiles.Add(destinationPath);
                }
            }

            return extractedFiles;
        }

        /// <summary>
        /// Extracts and validates an update ZIP in a temporary directory, then copies the
        /// extracted files below destinationRoot and returns the copied paths.
        /// </summary>
        public static List<string> ExtractVerifiedUpdateFiles(string zipPath, string destinationRoot)
        {
            if (string.IsNullOrWhiteSpace(destinationRoot))
                throw new ArgumentException("destinationRoot is required.", "destinationRoot");

            // A GUID-named folder under the temp path gives each call its own staging area, so
            // concurrent updates do not mix files.
            string tempExtractRoot = Path.Combine(Path.GetTempPath(), "ObteVio_Update_Extract_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempExtractRoot);
            try
            {
                List<string> extracted = SafeExtractZip(zipPath, tempExtractRoot);
                // Every executable payload is verified before anything is copied, so a single
                // unsigned or foreign-signed file throws and leaves destinationRoot untouched.
                RequireExecutablePayloadsSigned(extracted);

                var staged = new List<string>(extracted.Count);
                // The trailing separator makes the prefix test below reject a sibling folder that
                // only shares the name prefix, such as a root ending in "Extract_ab" against a
                // path under "Extract_ab2".
                string rootFull = EnsureTrailingSeparator(Path.GetFullPath(tempExtractRoot));
                foreach (string sourcePath in extracted)
                {
                    string sourceFull = Path.GetFullPath(sourcePath);
                    if (!sourceFull.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException(
                            "Staged update file escaped temporary root: " + sourcePath);

                    // Cutting the temp root prefix gives an archive-relative path such as
                    // Contents\a.dll, which is validated again against destinationRoot before the
                    // copy.
                    string relativePath = sourceFull.Substring(rootFull.Length);
                    string stagedPath = GetSafeDestinationPath(destinationRoot, relativePath);
                    string stagedPathDir = Path.GetDirectoryName(stagedPath);
                    if (!Directory.Exists(stagedPathDir))
                        Directory.CreateDirectory(stagedPathDir);
                    // An existing file at the target is overwritten; if a copy throws, files
                    // copied earlier stay in destinationRoot.
                    File.Copy(sourceFull, stagedPath, overwrite: true);
                    staged.Add(stagedPath);
                }

                return staged;
            }
            finally
            {
                // Deletion runs after success and after failure alike; errors such as a locked
                // file are swallowed, so the folder may remain in the temp directory.
                try
                {
                    Directory.Delete(tempExtractRoot, recursive: true);
                }
                catch
                {
                    // best-effort temp cleanup
                }
            }
        }

        /// <summary>
        /// Holds the destination paths written by ExtractVerifiedUpdateFilesRouted, split by target
        /// bundle; the lists are the same instances that the method filled.
        /// </summary>
        public sealed class RoutedExtractionResult
        {
            public RoutedExtractionResult(List<string> pluginFiles, List<string> bridgeFiles)
            {
                PluginFiles = pluginFiles;
                BridgeFiles = bridgeFiles;
            }

            public List<string> PluginFiles { get; private set; }
            public List<string> BridgeFiles { get; private set; }
        }

        /// <summary>
        /// Extracts and signature-validates one update archive, then routes root files to the
        /// plugin bundle path and files under the archive's bridge bundle subtree to the bridge
        /// bundle that sits beside the plugin bundle.
        /// </summary>
        public static RoutedExtractionResult ExtractVerifiedUpdateFilesRouted(string zipPath, string pluginBundlePath)
        {
            if (string.IsNullOrWhiteSpace(pluginBundlePath))
                throw new ArgumentException("pluginBundlePath is required.", "pluginBundlePath");
            // For a plugin bundle at C:\P\X.bundle, this gives C:\P, and the bridge bundle becomes
            // C:\P\PellaLin.bundle. A drive root has no parent, which gives null and the exception
            // below.
            string applicationPluginsRoot = Path.GetDirectoryName(Path.GetFullPath(pluginBundlePath));
            if (string.IsNullOrEmpty(applicationPluginsRoot))
                throw new InvalidDataException("Plugin bundle must have an ApplicationPlugins parent directory.");
            string bridgeRoot = Path.Combine(applicationPluginsRoot, BridgeBundleName);

            string tempExtractRoot = Path.Combine(Path.GetTempPath(), "ObteVio_Update_Route_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempExtractRoot);
            try
            {
                List<string> extracted = SafeExtractZip(zipPath, tempExtractRoot);
                RequireExecutablePayloadsSigned(extracted);

                var pluginFiles = new List<string>();
                var bridgeFiles = new List<string>();
                string rootFull = EnsureTrailingSeparator(Path.GetFullPath(tempExtractRoot));
                // The marker includes the separator, so only files inside a top-level
                // PellaLin.bundle folder count as bridge files; a root-level file with that exact
                // name, or a nested PellaLin.bundle folder, goes to the plugin bundle.
                string bundleMarker = BridgeBundleName + Path.DirectorySeparatorChar;
                foreach (string sourcePath in extracted)
                {
                    string sourceFull = Path.GetFullPath(sourcePath);
                    if (!sourceFull.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Staged update file escaped temporary root: " + sourcePath);

                    string relativePath = sourceFull.Substring(rootFull.Length);
                    bool inBridge = relativePath.StartsWith(bundleMarker, StringComparison.OrdinalIgnoreCase);
                    // The bridge folder prefix is removed so that, for example,
                    // PellaLin.bundle\Contents\a.dll is copied to
                    // <bridgeRoot>\Contents\a.dll.
                    string bundleRelative = inBridge ? relativePath.Substring(bundleMarker.Length) : relativePath;
                    // Both targets still go through the escape check, so a bridge file cannot be
                    // written outside bridgeRoot, nor a plugin file outside pluginBundlePath.
                    string stagedPath = GetSafeDestinationPath(
                        inBridge ? bridgeRoot : pluginBundlePath,
                        bundleRelative);

                    string stagedPathDir = Path.GetDirectoryName(stagedPath);
                    if (!Directory.Exists(stagedPathDir))
                        Directory.CreateDirectory(stagedPathDir);
                    File.Copy(sourceFull, stagedPath, overwrite: true);
                    (inBridge ? bridgeFiles : pluginFiles).Add(stagedPath);
                }

                return new RoutedExtractionResult(pluginFiles, bridgeFiles);
            }
            finally
            {
                try
                {
                    Directory.Delete(tempExtractRoot, recursive: true);
                }
                catch
                {
                    // best-effort temp cleanup
                }
            }
        }

        /// <summary>
        /// Extracts the first entry whose file name equals rootFileName, ignoring case, and saves
        /// it as destinationFileName under destinationDirectory. Returns that path, or null if no
        /// entry has that name. The extracted file is not signature-checked here.
        /// </summary>
        public static string ExtractRootFile(
            string zipPath,
            string rootFileName,
            string destinationDirectory,
            string destinationFileName)
        {
            if (string.IsNullOrWhiteSpace(rootFileName))
                throw new ArgumentException("rootFileName is required.", "rootFileName");
            if (string.IsNullOrWhiteSpace(destinationFileName))
                throw new ArgumentException("destinationFileName is required.", "destinationFileName");

            using (var archive = System.IO.Compression.ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in archive.Entries)
                {
                    // The match uses the last path segment, so nested entries with the same file
                    // name are found too and handled by the check below.
                    if (!entry.Name.Equals(rootFileName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // A same-named entry inside a folder throws instead of being skipped. For
                    // example, tools/x.exe aborts the call even if a root-level x.exe appears
                    // later in the archive.
                    if (!NormalizeZipPath(entry.FullName).Equals(rootFileName, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Unsafe nested updater entry: " + entry.FullName);

                    // Blank destinationDirectory throws ArgumentException here, and
                    // destinationFileName is checked against escape like any archive entry.
                    string destinationPath = GetSafeDestinationPath(destinationDirectory, destinationFileName);
                    string destinationParent = Path.GetDirectoryName(destinationPath);
                    if (!Directory.Exists(destinationParent))
                        Directory.CreateDirectory(destinationParent);
                    System.IO.Compression.ZipFileExtensions.ExtractToFile(
                        entry,
                        destinationPath,
                        overwrite: true);
                    return destinationPath;
                }
            }

            return null;
        }

        /// <summary>
        /// Resolves entryName under destinationRoot and returns the full path, or throws if the
        /// entry is rooted, contains a colon, or resolves outside the root. With root C:\U, the
        /// entry a/b.dll gives C:\U\a\b.dll, and ../b.dll resolves to C:\b.dll and throws.
        /// </summary>
        public static string GetSafeDestinationPath(string destinationRoot, string entryName)
        {
            if (string.IsNullOrWhiteSpace(destinationRoot))
                throw new ArgumentException("destinationRoot is required.", "destinationRoot");
            if (string.IsNullOrWhiteSpace(entryName))
                throw new InvalidDataException("ZIP entry has no file name.");

            string normalizedEntry = NormalizeZipPath(entryName);
            // The colon test also catches names like C:x.dll that are drive-relative but not
            // reported as rooted.
            if (Path.IsPathRooted(normalizedEntry) || normalizedEntry.IndexOf(':') >= 0)
                throw new InvalidDataException("Unsafe rooted ZIP entry: " + entryName);

            string rootFull = Path.GetFullPath(destinationRoot);
            // GetFullPath folds any . and .. segments before the prefix test, so escapes hidden in
            // the middle of a name are caught too.
            string combinedFull = Path.GetFullPath(Path.Combine(rootFull, normalizedEntry));
            string rootWithSeparator = EnsureTrailingSeparator(rootFull);
            // The root with a trailing separator must be a prefix of the result, so an entry such
            // as "." that resolves to the root itself is rejected, as is a sibling folder whose
            // name merely starts with the root's name.
            if (!combinedFull.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("ZIP entry escapes destination root: " + entryName);

            return combinedFull;
        }

        /// <summary>
        /// Applies the full executable-payload rule to every given path, not only to leaf-named
        /// files.
        /// </summary>
        public static void RequireLeafBinariesSigned(IEnumerable<string> filePaths)
        {
            RequireExecutablePayloadsSigned(filePaths);
        }

        /// <summary>
        /// Every executable or loadable payload must be validly signed by a trusted publisher
        /// Organisation; files with other extensions are not signature-checked.
        /// </summary>
        public static void RequireExecutablePayloadsSigned(IEnumerable<string> filePaths)
        {
            // Stops at the first file that fails by throwing InvalidDataException; files without
            // an executable extension are skipped and never opened.
            foreach (string staged in filePaths)
            {
                if (!IsExecutablePayload(staged))
                    continue;
                // Leaf-named files are held to ExpectedPublisherName alone; other payloads may use
                // any trusted Organisation.
                RequireTrustedPublisher(staged, IsLeafBinary(staged));
            }
        }

        /// <summary>
        /// Accepts any signature that WinVerifyTrust approves, whatever its publisher.
        /// </summary>
        public static void RequireAnyValidSignature(string filePath)
        {
            if (!HasValidAuthenticodeSignature(filePath))
                throw new InvalidDataException(
                    "Update binary is unsigned or has an invalid signature: " + filePath);
        }

        /// <summary>
        /// Matches on the last extension only, ignoring case: a.DLL counts, but a.dll.txt and
        /// extension-less files do not.
        /// </summary>
        public static bool IsExecutablePayload(string filePath)
        {
            string extension = Path.GetExtension(filePath);
            return extension.Equals(".dll", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".exe", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".arx", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".dbx", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".crx", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".msi", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".sys", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".ocx", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".cpl", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".scr", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".com", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Examples: ObteVio.Core.dll is a leaf binary, but ObteVioTool.exe is not, because the
        /// ObteVio prefix rule requires a .dll extension.
        /// </summary>
        public static bool IsLeafBinary(string filePath)
        {
            string fileName = Path.GetFileName(filePath);
            if (string.IsNullOrEmpty(fileName))
                return false;

            // Any ObteVio*.dll and the two fixed file names count as the add-in's own binaries;
            // the comparison ignores case.
            return (fileName.StartsWith("ObteVio", StringComparison.OrdinalIgnoreCase) &&
                fileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) ||
                fileName.Equals("Cable Sizing.dll", StringComparison.OrdinalIgnoreCase) ||
                fileName.Equals("LeafUpdate.exe", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Requires a valid signature whose Organisation equals ExpectedPublisherName, regardless
        /// of the file's name.
        /// </summary>
        public static void RequireSignedByExpectedPublisher(string filePath)
        {
            RequireTrustedPublisher(filePath, leafNamed: true);
        }

        /// <summary>
        /// Runs the signature check first, so an unsigned file fails with the signature message
        /// before its certificate is read. Afterwards, a missing or unreadable certificate leaves
        /// subject null, which fails the Organisation test with "(missing organisation)" in the
        /// message.
        /// </summary>
        private static void RequireTrustedPublisher(string filePath, bool leafNamed)
        {
            RequireAnyValidSignature(filePath);

            string subject = null;
            try
            {
                // CreateFromSignedFile reads the signer certificate embedded in the file; the
                // Organisation test runs on this certificate's Subject.
                using (var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath)))
                    subject = cert.Subject;
            }
            catch (CryptographicException)
            {
                // Certificate unreadable even though signature validation passed: no trusted publisher.
            }

            if (!IsTrustedPublisherOrganisation(subject, leafNamed))
                throw new InvalidDataException(
                    "Update binary " + filePath + " is validly signed by publisher organisation '" +
                    (GetPublisherOrganisation(subject) ?? "(missing organisation)") +
                    "' which is not on the allowed publisher list" +
                    (leafNamed
                        ? " for Leaf-named binaries (requires Sample Publisher Corp)."
                        : "."));
        }

        /// <summary>
        /// Returns false rather than throwing for blank arguments, a missing file, an invalid
        /// signature, or any error while reading the certificate.
        /// </summary>
        public static bool IsSignedByExpectedPublisher(string filePath, string expectedPublisher)
        {
            if (string.IsNullOrWhiteSpace(filePath) ||
                string.IsNullOrWhiteSpace(expectedPublisher) ||
                !File.Exists(filePath))
                return false;
            // The certificate's Organisation is only examined after WinVerifyTrust has accepted
            // the file.
            if (!HasValidAuthenticodeSignature(filePath))
                return false;

            try
            {
                using (var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath)))
                {
                    // The expected publisher name is held to the pinned Organisation; any other
                    // expected publisher must match the certificate's Organisation exactly.
                    if (expectedPublisher.Trim().Equals(ExpectedPublisherName, StringComparison.OrdinalIgnoreCase))
                        return IsTrustedPublisherOrganisation(cert.Subject, true);
                    // Trimmed, case-insensitive equality against the single parsed Organisation; a
                    // subject with none or several O values gives null and therefore false.
                    return string.Equals(
                        GetPublisherOrganisation(cert.Subject),
                        expectedPublisher.Trim(),
                        StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// On success reason is null; on failure it carries a fixed message that does not tell
        /// which of the checks failed.
        /// </summary>
        internal static bool IsTrustedLeafSignedFile(string path, out string reason)
        {
            bool trusted = IsSignedByExpectedPublisher(path, ExpectedPublisherName);
            reason = trusted
                ? null
                : "Installer signature is invalid, missing, or not signed by Sample Publisher Corp.";
            return trusted;
        }

        /// <summary>
        /// Returns true only when the verify call returns zero. Any other code, or any exception
        /// thrown while marshalling or calling wintrust.dll, gives false.
        /// </summary>
        public static bool HasValidAuthenticodeSignature(string filePath)
        {
            try
            {
                // The same GUID value is passed to both WinVerifyTrust calls.
                Guid actionGuid = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

                var fileInfo = new WINTRUST_FILE_INFO
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
                    pcwszFilePath = filePath
                };

                IntPtr fileInfoPtr = IntPtr.Zero;
                IntPtr trustDataPtr = IntPtr.Zero;
                try
                {
                    // The structs are copied into unmanaged memory because WINTRUST_DATA refers to
                    // the file info by pointer; both blocks are freed in the finally block, even
                    // when the call throws.
                    fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
                    Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

                    var trustData = new WINTRUST_DATA
                    {
                        cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                        dwUIChoice = WTD_UI_NONE,
                        fdwRevocationChecks = WTD_REVOKE_NONE,
                        dwUnionChoice = WTD_CHOICE_FILE,
                        pFile = fileInfoPtr,
                        dwStateAction = WTD_STATEACTION_VERIFY,
                        dwProvFlags = WTD_SAFER_FLAG
                    };

                    trustDataPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA)));
                    Marshal.StructureToPtr(trustData, trustDataPtr, false);

                    // The verify result is saved before the close call, so only the verify outcome
                    // decides the return value.
                    uint result = WinVerifyTrust(IntPtr.Zero, actionGuid, trustDataPtr);

                    // The close call reuses the same unmanaged block after its state action is
                    // changed to close.
                    trustData.dwStateAction = WTD_STATEACTION_CLOSE;
                    Marshal.StructureToPtr(trustData, trustDataPtr, false);
                    WinVerifyTrust(IntPtr.Zero, actionGuid, trustDataPtr);

                    return result == ERROR_SUCCESS;
                }
                finally
                {
                    if (trustDataPtr != IntPtr.Zero)
                        Marshal.FreeHGlobal(trustDataPtr);
                    if (fileInfoPtr != IntPtr.Zero)
                        Marshal.FreeHGlobal(fileInfoPtr);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Converts both slash kinds to the platform separator, so for example a/b\c.dll becomes
        /// a\b\c.dll on Windows before the rooted and escape checks.
        /// </summary>
        private static string NormalizeZipPath(string entryName)
        {
            return entryName
                .Replace('/', Path.DirectorySeparatorChar)
                .Replace('\\', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Adds a separator only when the path ends with neither separator kind: C:\T becomes
        /// C:\T\, and C:\T\ is returned unchanged.
        /// </summary>
        private static string EnsureTrailingSeparator(string path)
        {
            if (path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ||
                path.EndsWith(Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                return path;
            return path + Path.DirectorySeparatorChar;
        }
    }
}
