/*
 * Extracts update ZIP archives into a temporary folder and checks each executable payload's
 * Authenticode signature and signer organisation before anything is copied to the destination.
 * GetSafeDestinationPath guards every write and copy: it rejects rooted entries, colons, and paths
 * that resolve outside the root. Signature checks call WinVerifyTrust with no UI, then compare the
 * signer subject's single O attribute with an allowlist. Leaf-named binaries are limited to the
 * expected publisher name. The routed variant sends entries under the bridge folder to a sibling
 * bundle and all other entries to the plugin bundle.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO.Compression;

namespace ObteVio
{
    /// <summary>
    /// Extracts update ZIP files without trusting ZIP entry paths. Release
    /// assets may keep safe relative folders, but absolute paths and ../ escapes
    /// are rejected before any file is written.
    /// </summary>
    public static class UpdateZipSecurity
    {
        /// <summary>
        /// Compared case-insensitively with a signer's O attribute; it is the only organisation
        /// accepted for Leaf-named binaries.
        /// </summary>
        public const string ExpectedPublisherName =
            "TelvaNo Inc";
        /// <summary>
        /// Allowlist used for executables that are not Leaf-named; entries match ignoring case.
        /// </summary>
        private static readonly ReadOnlyCollection<string> TrustedPublisherOrganisations = Array.AsReadOnly(new[]
        {
            ExpectedPublisherName,
            "Microsoft Corporation",
            "Mistachkin Systems (Joseph Mistachkin)",
            // Json.NET is a third-party dependency shipped inside release ZIPs
            // under its upstream publisher's signature.
            "Json.NET (.NET Foundation)"
        });
        /// <summary>
        /// Destination paths written by ExtractVerifiedUpdateFilesRouted, split by target bundle.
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
        /// Top-level ZIP folder whose contents are routed to the sibling bridge bundle.
        /// </summary>
        public const string BridgeBundleName = "PellaLin.bundle";
        /// <summary>
        /// Values placed in WINTRUST_DATA; a WinVerifyTrust result equal to ERROR_SUCCESS is the
        /// only one treated as a valid signature.
        /// </summary>
        private const uint ERROR_SUCCESS = 0;
        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_VERIFY = 1;
        private const uint WTD_STATEACTION_CLOSE = 2;
        private const uint WTD_SAFER_FLAG = 0x00000100;

        /// <summary>
        /// Returns zero when the file's signature verifies under the given action. Each check calls
        /// it twice: once to verify and once to close the verification state.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern uint WinVerifyTrust(
            IntPtr hwnd,
            [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID,
            IntPtr pWVTData);

        /// <summary>Extracts the organisation from a Subject Distinguished Name.</summary>
        /// <remarks>
        /// The name is decoded one RDN per line; line breaks inside quoted values
        /// do not split an RDN, and a name with unbalanced quotes is rejected.
        /// </remarks>
        internal static string GetPublisherOrganisation(string subjectDistinguishedName)
        {
            // Null or blank input yields null before any parsing.
            if (string.IsNullOrWhiteSpace(subjectDistinguishedName)) return null;

            var parts = new List<string>();
            try
            {
                // UseNewLines puts each RDN on its own line, so the loop below can split on CR or
                // LF.
                string decoded = new X500DistinguishedName(subjectDistinguishedName)
                    .Decode(X500DistinguishedNameFlags.UseNewLines);
                bool inQuotes = false;
                int start = 0;
                for (int i = 0; i < decoded.Length; i++)
                {
                    // Each quote flips the quoted state, so a doubled quote inside a value flips
                    // it twice and leaves the state unchanged.
                    if (decoded[i] == '"')
                        inQuotes = !inQuotes;
                    // A CRLF pair leaves an empty part between CR and LF; empty parts have no '='
                    // and are skipped below.
                    if (!inQuotes && (decoded[i] == '\r' || decoded[i] == '\n'))
                    {
                        parts.Add(decoded.Substring(start, i - start));
                        start = i + 1;
                    }
                }
                if (inQuotes)
                    return null;
                parts.Add(decoded.Substring(start));
            }
            catch (CryptographicException)
            {
                // Names that cannot be parsed or decoded count as having no organisation.
                return null;
            }
            catch (ArgumentException)
            {
                return null;
            }

            string organisation = null;
            foreach (string rawPart in parts)
            {
                string part = rawPart.Trim();
                // The key is the text before the first '=', so a value that itself contains '='
                // stays whole.
                int equals = part.IndexOf('=');
                if (equals < 0)
                    continue;

                string key = part.Substring(0, equals).Trim();
                if (!key.Equals("O", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (organisation != null)
                    return null; // Ambiguous/multi-valued O attribute.

                string value = part.Substring(equals + 1).Trim();
                // Outer quotes are removed and doubled quotes collapse; for example, "A ""B"" C"
                // in quotes becomes A "B" C.
                if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
                    value = value.Substring(1, value.Length - 2).Replace("\"\"", "\"");
                organisation = value.Trim();
            }
            // A blank or absent O value gives null, which every caller treats as untrusted.
            return string.IsNullOrWhiteSpace(organisation) ? null : organisation;
        }

        /// <summary>
        /// Determines whether a raw Subject Distinguished Name represents a trusted publisher
        /// organisation under the native platform rules.
        /// </summary>
        /// <param name="subjectDistinguishedName">The Subject Distinguished Name to inspect.</param>
        /// <param name="leafNamed">Whether the file being checked is a Leaf-named binary.</param>
        /// <returns>True when the organisation is trusted; otherwise false.</returns>
        internal static bool IsTrustedPublisherOrganisation(string subjectDistinguishedName, bool leafNamed)
        {
            string organisation = GetPublisherOrganisation(subjectDistinguishedName);
            if (organisation == null)
                return false;

            // Leaf-named files accept only the expected publisher name; other files accept any
            // allowlisted organisation.
            if (leafNamed)
                return organisation.Equals(ExpectedPublisherName, StringComparison.OrdinalIgnoreCase);

            foreach (string trusted in TrustedPublisherOrganisations)
            {
                if (organisation.Equals(trusted, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Writes each file entry under destinationRoot, overwriting existing files, and returns
        /// the full paths written. It checks no signatures, so callers must verify afterwards.
        /// </summary>
        public static List<string> SafeExtractZip(string zipPath, string destinationRoot)
        {
            if (string.IsNullOrWhiteSpace(zipPath))
                throw new ArgumentException("zipPath is required.", nameof(zipPath));
            if (string.IsNullOrWhiteSpace(destinationRoot))
                throw new ArgumentException("destinationRoot is required.", nameof(destinationRoot));

            var extracted = new List<string>();
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Entries with an empty Name are folder entries; their folders are created
                    // when a file under them is written.
                    if (string.IsNullOrEmpty(entry.Name))
                        continue;

                    // An unsafe entry throws before its file is written, which stops extraction;
                    // files already written stay in place.
                    string targetPath = GetSafeDestinationPath(destinationRoot, entry.FullName);
                    string targetDir = Path.GetDirectoryName(targetPath);
                    if (!Directory.Exists(targetDir))
                        Directory.CreateDirectory(targetDir);

                    entry.ExtractToFile(targetPath, true);
                    extracted.Add(targetPath);
                }
            }
            return extracted;
        }

        /// <summary>
        /// Extracts every file of an update ZIP into a temporary root and verifies that all
        /// executable payloads are signed by trusted publishers before any file is copied
        /// under the destination root.
        /// </summary>
        public static List<string> ExtractVerifiedUpdateFiles(string zipPath, string destinationRoot)
        {
            // zipPath is validated inside SafeExtractZip, after the staging folder exists.
            if (string.IsNullOrWhiteSpace(destinationRoot))
                throw new ArgumentException("destinationRoot is required.", nameof(destinationRoot));

            // A fresh GUID-named folder keeps unverified files out of destinationRoot until every
            // executable has passed.
            string stagingRoot = Path.Combine(
                Path.GetTempPath(),
                "ObteVio_Update_Extract_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stagingRoot);

            try
            {
                List<string> stagedFiles = SafeExtractZip(zipPath, stagingRoot);
                // One failing executable throws before any copy, so a rejected archive puts
                // nothing into the destination.
                RequireExecutablePayloadsSigned(stagedFiles);

                var installed = new List<string>(stagedFiles.Count);
                string stagedRootFull = EnsureTrailingSeparator(Path.GetFullPath(stagingRoot));
                foreach (string stagedPath in stagedFiles)
                {
                    string fullStaged = Path.GetFullPath(stagedPath);
                    // Containment is re-checked because the Substring below assumes each staged
                    // path starts with the staging root.
                    if (!fullStaged.StartsWith(stagedRootFull, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException($"Staged update file escaped temporary root: {stagedPath}");

                    // For example, staging root T\ and staged file T\Contents\a.dll give
                    // Contents\a.dll, which is validated again against destinationRoot.
                    string relative = fullStaged.Substring(stagedRootFull.Length);
                    string destinationPath = GetSafeDestinationPath(destinationRoot, relative);
                    string destinationDir = Path.GetDirectoryName(destinationPath);
                    if (!Directory.Exists(destinationDir))
                        Directory.CreateDirectory(destinationDir);

                    // Existing destination files are overwritten; if a copy fails, earlier copies
                    // stay.
                    File.Copy(fullStaged, destinationPath, true);
                    installed.Add(destinationPath);
                }
                return installed;
            }
            finally
            {
                // Cleanup errors are swallowed so they neither replace the result nor hide an
                // earlier exception.
                try { Directory.Delete(stagingRoot, true); } catch { }
            }
        }

        /// <summary>
        /// Entries under PellaLin.bundle\ go to a sibling bundle next to the plugin bundle;
        /// everything else goes into the plugin bundle.
        /// </summary>
        public static RoutedExtractionResult ExtractVerifiedUpdateFilesRouted(
            string zipPath, string pluginBundlePath)
        {
            if (string.IsNullOrWhiteSpace(pluginBundlePath))
                throw new ArgumentException("pluginBundlePath is required.", nameof(pluginBundlePath));
            // The bridge bundle sits beside the plugin bundle, so the plugin path needs a parent
            // folder; a drive root has none.
            string parent = Path.GetDirectoryName(Path.GetFullPath(pluginBundlePath));
            if (string.IsNullOrEmpty(parent))
                throw new InvalidDataException("Plugin bundle must have an ApplicationPlugins parent directory.");
            string bridgeRoot = Path.Combine(parent, BridgeBundleName);
            string stagingRoot = Path.Combine(Path.GetTempPath(),
                "ObteVio_Update_Route_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stagingRoot);
            try
            {
                List<string> staged = SafeExtractZip(zipPath, stagingRoot);
                RequireExecutablePayloadsSigned(staged);
                var plugin = new List<string>(); var bridge = new List<string>();
                string stagedRootFull = EnsureTrailingSeparator(Path.GetFullPath(stagingRoot));
                // The trailing separator limits routing to files inside a top-level folder with
                // exactly that name; a folder whose name only begins with it goes to the plugin
                // bundle.
                string bridgePrefix = BridgeBundleName + Path.DirectorySeparatorChar;
                foreach (string stagedPath in staged)
                {
                    string fullStaged = Path.GetFullPath(stagedPath);
                    if (!fullStaged.StartsWith(stagedRootFull, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException($"Staged update file escaped temporary root: {stagedPath}");
                    string relative = fullStaged.Substring(stagedRootFull.Length);
                    bool isBridge = relative.StartsWith(bridgePrefix, StringComparison.OrdinalIgnoreCase);
                    // The bridge prefix is removed so bridge files land at their inner paths, e.g.
                    // PellaLin.bundle\a.dll becomes bridgeRoot\a.dll.
                    string inner = isBridge ? relative.Substring(bridgePrefix.Length) : relative;
                    // Each inner path is validated against its own bundle root, so it cannot climb
                    // out of that bundle.
                    string destinationPath = GetSafeDestinationPath(isBridge ? bridgeRoot : pluginBundlePath, inner);
                    string destinationDir = Path.GetDirectoryName(destinationPath);
                    if (!Directory.Exists(destinationDir)) Directory.CreateDirectory(destinationDir);
                    File.Copy(fullStaged, destinationPath, true);
                    (isBridge ? bridge : plugin).Add(destinationPath);
                }
                return new RoutedExtractionResult(plugin, bridge);
            }
            finally { try { Directory.Delete(stagingRoot, true); } catch { } }
        }

        /// <summary>
        /// Takes the first entry whose file name matches rootFileName and extracts it only if it
        /// sits at the archive root; a match in a subfolder throws instead of moving on. Returns
        /// null when no entry has that name. The file is saved as destinationFileName, and its
        /// signature is not checked here.
        /// </summary>
        public static string ExtractRootFile(string zipPath, string rootFileName, string destinationDirectory, string destinationFileName)
        {
            if (string.IsNullOrWhiteSpace(rootFileName))
                throw new ArgumentException("rootFileName is required.", nameof(rootFileName));
            if (string.IsNullOrWhiteSpace(destinationFileName))
                throw new ArgumentException("destinationFileName is required.", nameof(destinationFileName));

            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    if (!entry.Name.Equals(rootFileName, StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (!NormalizeZipPath(entry.FullName).Equals(rootFileName, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException($"Unsafe nested updater entry: {entry.FullName}");

                    string targetPath = GetSafeDestinationPath(destinationDirectory, destinationFileName);
                    string targetDir = Path.GetDirectoryName(targetPath);
                    if (!Directory.Exists(targetDir))
                        Directory.CreateDirectory(targetDir);

                    entry.ExtractToFile(targetPath, true);
                    return targetPath;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the full target path for an entry. It throws InvalidDataException for a blank
        /// name, a rooted path, any colon, or a path that resolves outside the root.
        /// </summary>
        public static string GetSafeDestinationPath(string destinationRoot, string entryName)
        {
            if (string.IsNullOrWhiteSpace(destinationRoot))
                throw new ArgumentException("destinationRoot is required.", nameof(destinationRoot));
            if (string.IsNullOrWhiteSpace(entryName))
                throw new InvalidDataException("ZIP entry has no file name.");

            string normalized = NormalizeZipPath(entryName);
            // Rejecting every colon also blocks names such as a.dll:s, which IsPathRooted alone
            // would let through.
            if (Path.IsPathRooted(normalized) || normalized.IndexOf(':') >= 0)
                throw new InvalidDataException($"Unsafe rooted ZIP entry: {entryName}");

            string rootFull = Path.GetFullPath(destinationRoot);
            // GetFullPath collapses .. segments, so an entry like ..\x resolves to the root's
            // parent and fails the prefix test below.
            string targetFull = Path.GetFullPath(Path.Combine(rootFull, normalized));
            // With the trailing separator, a sibling such as R2 does not match root R, and an
            // entry that resolves to the root itself fails.
            string rootWithSep = EnsureTrailingSeparator(rootFull);

            if (!targetFull.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"ZIP entry escapes destination root: {entryName}");

            return targetFull;
        }

        /// <summary>
        /// Verifies that Leaf-named update binaries carry a valid signature from the
        /// expected publisher organisation, not merely any valid signature.
        /// </summary>
        public static void RequireLeafBinariesSigned(IEnumerable<string> filePaths)
        {
            // Delegates to the all-executables check, so executables that are not Leaf-named are
            // also checked, against the wider allowlist.
            RequireExecutablePayloadsSigned(filePaths);
        }

        /// <summary>
        /// Verifies that all release payload executables carry a valid signature from a trusted
        /// publisher; Leaf-named binaries must be signed by the expected publisher.
        /// Non-executable release files are not checked.
        /// </summary>
        public static void RequireExecutablePayloadsSigned(IEnumerable<string> filePaths)
        {
            // An empty sequence passes; the first untrusted executable throws and stops the loop.
            foreach (string filePath in filePaths)
            {
                if (!IsExecutablePayload(filePath))
                    continue;

                RequireTrustedPublisher(filePath, IsLeafBinary(filePath));
            }
        }

        /// <summary>Requires a valid Authenticode signature without assuming our publisher subject (for example DigiCert installers).</summary>
        public static void RequireAnyValidSignature(string filePath)
        {
            if (!HasValidAuthenticodeSignature(filePath))
                throw new InvalidDataException($"Update binary is unsigned or has an invalid signature: {filePath}");
        }

        /// <summary>
        /// Tests only the extension, ignoring case; a path without an extension gives an empty
        /// string and false.
        /// </summary>
        public static bool IsExecutablePayload(string filePath)
        {
            string ext = Path.GetExtension(filePath);
            return ext.Equals(".dll", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".exe", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".arx", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".dbx", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".crx", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".msi", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".sys", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".ocx", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".cpl", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".scr", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".com", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsLeafBinary(string filePath)
        {
            // Selects the stricter publisher rule: DLLs whose name starts with the product prefix,
            // plus the two fixed names, must carry the expected publisher.
            string name = Path.GetFileName(filePath);
            if (string.IsNullOrEmpty(name))
                return false;

            return (name.StartsWith("ObteVio", StringComparison.OrdinalIgnoreCase)
                    && name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                || name.Equals("Cable Sizing.dll", StringComparison.OrdinalIgnoreCase)
                || name.Equals("SelneTo.exe", StringComparison.OrdinalIgnoreCase);
        }

        public static void RequireSignedByExpectedPublisher(string filePath)
        {
            // Applies the Leaf rule whatever the file name, so only the expected publisher passes.
            RequireTrustedPublisher(filePath, true);
        }

        /// <summary>
        /// Verifies Authenticode signature and publisher against the trusted-publisher list.
        /// </summary>
        private static void RequireTrustedPublisher(string filePath, bool leafNamed)
        {
            // The signature is verified first; the certificate read afterwards only supplies the
            // subject.
            RequireAnyValidSignature(filePath);

            string signerSubject = null;
            try
            {
                using (var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath)))
                {
                    signerSubject = cert.Subject;
                }
            }
            catch (CryptographicException)
            {
                // signerSubject stays null; IsTrustedPublisherOrganisation rejects it
                // so the install fails the publisher check below even though the
                // wintrust signature itself verified.
            }

            bool trusted = IsTrustedPublisherOrganisation(signerSubject, leafNamed);

            if (!trusted)
            {
                // The organisation is looked up again for the message, so a null or unparsable
                // subject appears as missing organisation.
                throw new InvalidDataException(
                    $"Update binary {filePath} is validly signed by publisher organisation "
                    + $"'{GetPublisherOrganisation(signerSubject) ?? "(missing organisation)"}' which is not on the allowed publisher list"
                    + (leafNamed ? " for Leaf-named binaries (requires TelvaNo Inc)" : "") + ".");
            }
        }

        /// <summary>
        /// Returns false instead of throwing for blank arguments, a missing file, a failed
        /// signature or any certificate error. When the expected publisher is the expected
        /// publisher name, the Leaf rule applies; otherwise the signer's single O value must equal
        /// the trimmed argument, ignoring case.
        /// </summary>
        public static bool IsSignedByExpectedPublisher(string filePath, string expectedPublisher)
        {
            if (string.IsNullOrWhiteSpace(filePath) || string.IsNullOrWhiteSpace(expectedPublisher))
                return false;
            if (!File.Exists(filePath))
                return false;
            if (!HasValidAuthenticodeSignature(filePath))
                return false;

            try
            {
                using (var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath)))
                {
                    if (expectedPublisher.Trim().Equals(ExpectedPublisherName, StringComparison.OrdinalIgnoreCase))
                    {
                        // On-disk installer verification must share the exact native publisher allowlist.
                        // Otherwise a genuine native-installer upgrade is false-rejected.
                        return IsTrustedPublisherOrganisation(cert.Subject, true);
                    }

                    string organisation = GetPublisherOrganisation(cert.Subject);
                    return string.Equals(
                        organisation,
                        expectedPublisher.Trim(),
                        StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                return false;
            }
        }

        internal static bool IsTrustedLeafSignedFile(string path, out string reason)
        {
            // Supplies a failure reason only when the check fails; reason is null when the file is
            // trusted.
            bool trusted = IsSignedByExpectedPublisher(path, ExpectedPublisherName);
            reason = trusted
                ? null
                : "Installer signature is invalid, missing, or not signed by " + ExpectedPublisherName + ".";
            return trusted;
        }

        /// <summary>
        /// Managed copy of the native WinTrust data block, marshalled with sequential layout. Field
        /// order and sizes must match the native structure.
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
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// File block referenced by WINTRUST_DATA.pFile; hFile and pgKnownSubject stay zero, so the
        /// native call works from the path.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Any exception, including marshalling or P/Invoke failures, yields false. Both unmanaged
        /// buffers are freed in the finally block on every path.
        /// </summary>
        public static bool HasValidAuthenticodeSignature(string filePath)
        {
            try
            {
                // The same action GUID is passed to both the verify call and the close call.
                Guid wintrustVerifyAction = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
                var fileInfo = new WINTRUST_FILE_INFO
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
                    pcwszFilePath = filePath
                };

                IntPtr fileInfoPtr = IntPtr.Zero;
                IntPtr trustDataPtr = IntPtr.Zero;
                try
                {
                    fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
                    // fDeleteOld is false because the freshly allocated buffer holds no earlier
                    // structure to release.
                    Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

                    var trustData = new WINTRUST_DATA
                    {
                        cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                        pPolicyCallbackData = IntPtr.Zero,
                        pSIPClientData = IntPtr.Zero,
                        dwUIChoice = WTD_UI_NONE,
                        fdwRevocationChecks = WTD_REVOKE_NONE,
                        dwUnionChoice = WTD_CHOICE_FILE,
                        pFile = fileInfoPtr,
                        dwStateAction = WTD_STATEACTION_VERIFY,
                        hWVTStateData = IntPtr.Zero,
                        pwszURLReference = IntPtr.Zero,
                        dwProvFlags = WTD_SAFER_FLAG,
                        dwUIContext = 0,
                        pSignatureSettings = IntPtr.Zero
                    };

                    // The data block is copied only after pFile holds the file block's address,
                    // because the native call reads the file block through that pointer.
                    trustDataPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA)));
                    Marshal.StructureToPtr(trustData, trustDataPtr, false);

                    uint result = WinVerifyTrust(IntPtr.Zero, wintrustVerifyAction, trustDataPtr);

                    // Free state data when the request requested VERIFY/CLOSE lifecycle.
                    trustData.dwStateAction = WTD_STATEACTION_CLOSE;
                    // The changed state action must be copied again, because the native call reads
                    // the unmanaged buffer, not the managed struct.
                    Marshal.StructureToPtr(trustData, trustDataPtr, false);
                    WinVerifyTrust(IntPtr.Zero, wintrustVerifyAction, trustDataPtr);

                    // Only the verify result decides; the close call's result is ignored.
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

        private static string NormalizeZipPath(string entryName)
        {
            // Both slash kinds become the platform separator, so entries written with either form
            // combine and compare the same way.
            return entryName.Replace('/', Path.DirectorySeparatorChar)
                            .Replace('\\', Path.DirectorySeparatorChar);
        }

        private static string EnsureTrailingSeparator(string path)
        {
            // Adds a separator only when none is present, so prefix tests match whole folder
            // names.
            if (path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                || path.EndsWith(Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                return path;
            return path + Path.DirectorySeparatorChar;
        }
    }
}
