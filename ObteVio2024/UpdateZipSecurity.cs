/*
 * Unpacks update ZIP archives into a destination folder while refusing any entry path that would
 * land outside it, and admits executable payloads only after Windows Authenticode verification and
 * a check of the signer's organisation. Each extraction first goes through SafeExtractZip into a
 * fresh temporary folder, then RequireExecutablePayloadsSigned checks every staged executable, and
 * only then are files copied out, either under one root or split between the served plugin bundle
 * and its sibling bridge bundle. Signature validity comes from WinVerifyTrust in
 * HasValidAuthenticodeSignature. The publisher check reads the signing certificate's subject,
 * takes its O= attribute through GetPublisherOrganisation and compares it with the expected
 * publisher or the allowed list. GetSafeDestinationPath is the path guard that every extraction
 * and copy passes through.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace ObteVio
{
    /// <summary>
    /// Safe ZIP extraction helpers for ObteVio updates.
    /// Every entry path is validated against the destination root before extraction.
    /// </summary>
    public static class UpdateZipSecurity
    {
        /// <summary>
        /// Organisation named by the official publisher certificate. This is
        /// publisher identity for installer provenance, not a per-user binding token.
        /// </summary>
        public const string ExpectedPublisherName = "Contoso Plugin Works Ltd";

        /// <summary>
        /// Independent bridge payload projected for every AutoCAD profile.
        /// </summary>
        public const string BridgeBundleName = "PellaLin.bundle";

        /// <summary>
        /// Action identifier handed to WinVerifyTrust; HasValidAuthenticodeSignature parses it into
        /// a Guid on each call.
        /// </summary>
        private const string WintrustActionGenericVerifyV2 = "00AAC56B-CD44-11d0-8CC2-00C04FC295EE";

        /// <summary>
        /// WinVerifyTrust reports a verified file with status zero; any other status counts as
        /// failure.
        /// </summary>
        private const uint ERROR_SUCCESS = 0;
        /// <summary>
        /// These values fill WINTRUST_DATA: no UI so verification never shows a dialog, no
        /// revocation checking, and the file union choice so pFile is read as a WINTRUST_FILE_INFO
        /// pointer.
        /// </summary>
        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1u;
        /// <summary>
        /// The verify action opens provider state and the close action releases it, so
        /// HasValidAuthenticodeSignature issues them as a pair.
        /// </summary>
        private const uint WTD_STATEACTION_VERIFY = 1;
        private const uint WTD_STATEACTION_CLOSE = 2;
        private const uint WTD_SAFER_FLAG = 0x00000100;

        /// <summary>
        /// The Guid is marshalled as LPStruct, so the native side receives a pointer to it; the
        /// unsigned return value is the trust status.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U4)]
        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
        private static extern uint WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, IntPtr pWVTData);

        /// <summary>
        /// Managed mirror of the native file-info structure, copied to unmanaged memory with
        /// StructureToPtr, so field order and types must match the native layout exactly; cbStruct
        /// is set to the marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            /// <summary>
            /// The path is passed as a wide-string pointer; hFile and pgKnownSubject stay zero, so
            /// WinTrust opens the file by path.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Managed mirror of the native trust-data structure, read by offset on the native side;
        /// fields not set in HasValidAuthenticodeSignature remain zero.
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
    /// Organisations accepted for executables that are not leaf-named, compared case-insensitively
    /// with the decoded O= value; the expected publisher is included so its own non-leaf binaries
    /// also pass.
    /// </summary>
    private static readonly ReadOnlyCollection<string> TrustedPublisherOrganisations = Array.AsReadOnly(new[]
    {
        ExpectedPublisherName,
        "Microsoft Corporation",
        "Mistachkin Systems (Joseph Mistachkin)",
        "Json.NET (.NET Foundation)"
});

    /// <summary>
    /// Extracts the organisation (<c>O=</c>) from a certificate subject. The subject
    /// is decoded one attribute per line, so quoted commas inside values do not
    /// split the organisation. A missing or repeated organisation yields null.
    /// </summary>
    internal static string GetPublisherOrganisation(string subjectDistinguishedName)
    {
        // An empty or whitespace subject yields null, which every caller treats as untrusted.
        if (string.IsNullOrWhiteSpace(subjectDistinguishedName)) return null;
        try
        {
            // Decode with UseNewLines returns one relative distinguished name per line; a subject
            // that cannot be parsed throws and is mapped to null by the catch clauses below.
            string legacy = new X500DistinguishedName(subjectDistinguishedName).Decode(X500DistinguishedNameFlags.UseNewLines);
            var parts = new List<string>();
            // The flag flips at each double quote, so a line break inside a quoted value does not
            // split it; a doubled quote flips it twice and leaves the state unchanged.
            bool quoted = false;
            int start = 0;
            for (int i = 0; i < legacy.Length; i++)
            {
                if (legacy[i] == '"') quoted = !quoted;
                // Both characters split, so a CRLF pair produces an empty part between them, which
                // has no '=' and is ignored below.
                if (!quoted && (legacy[i] == '\r' || legacy[i] == '\n'))
                {
                    parts.Add(legacy.Substring(start, i - start));
                    start = i + 1;
                }
            }
            // Unbalanced quotes give null instead of a partly parsed organisation.
            if (quoted) return null;
            // Adds the text after the last separator, which the loop never adds.
            parts.Add(legacy.Substring(start));
            string organisation = null;
            foreach (string part in parts)
            {
                int equals = part.IndexOf('=');
                // The key is trimmed and must equal "O" as a whole, so " o " matches while "OU"
                // does not.
                if (equals >= 0 && part.Substring(0, equals).Trim().Equals("O", StringComparison.OrdinalIgnoreCase))
                {
                    // A second organisation attribute makes the subject ambiguous, so null is
                    // returned.
                    if (organisation != null) return null;
                    string value = part.Substring(equals + 1).Trim();
                    // Strips the outer quotes and collapses doubled quotes: "\"A, B\"" becomes A,
                    // B and "\"X \"\"Y\"\"\"" becomes X "Y".
                    if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"') value = value.Substring(1, value.Length - 2).Replace("\"\"", "\"");
                    organisation = value.Trim();
                }
            }
            // An organisation that is empty after trimming counts as missing.
            return string.IsNullOrWhiteSpace(organisation) ? null : organisation;
        }
        catch (System.Security.Cryptography.CryptographicException) { return null; }
        catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// Product-named binaries must be signed by the expected publisher. Other
    /// executables may be signed only by a publisher on the allowed list, so a
    /// third-party certificate cannot stand in for the expected publisher.
    /// </summary>
    internal static bool IsTrustedPublisherOrganisation(string subjectDistinguishedName, bool leafNamed)
    {
        // A missing, repeated or unparsable organisation fails for both kinds of binary.
        string organisation = GetPublisherOrganisation(subjectDistinguishedName);
        if (organisation == null) return false;
        // Leaf-named binaries accept only the expected publisher; the allowed list is not
        // consulted for them.
        if (leafNamed) return organisation.Equals(ExpectedPublisherName, StringComparison.OrdinalIgnoreCase);
        // Other executables pass when the organisation equals any allowed entry, ignoring case.
        foreach (string trusted in TrustedPublisherOrganisations)
        {
            if (organisation.Equals(trusted, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Extracts every file entry into destinationRoot, overwriting existing files, and returns the
    /// full destination paths in archive order; no signature check happens here, so callers that
    /// need one run it on the returned list.
    /// </summary>
    public static List<string> SafeExtractZip(string zipPath, string destinationRoot)
        {
            if (string.IsNullOrWhiteSpace(zipPath)) throw new ArgumentException("zipPath is required.", "zipPath");
            if (string.IsNullOrWhiteSpace(destinationRoot)) throw new ArgumentException("destinationRoot is required.", "destinationRoot");

            var extracted = new List<string>();
            using (var archive = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in archive.Entries)
                {
                    // Directory entries are skipped because files create parent folders.
                    if (string.IsNullOrEmpty(entry.Name)) continue;

                // Rooted or escaping entry names throw here, which stops extraction part-way and
                // leaves the files already written in place.
                string destinationFile = GetSafeDestinationPath(destinationRoot, entry.FullName);
                string parent = Path.GetDirectoryName(destinationFile);
                if (!Directory.Exists(parent)) Directory.CreateDirectory(parent);

                // Overwrite is on, so when two entries resolve to the same path the later one
                // wins.
                entry.ExtractToFile(destinationFile, true);
                extracted.Add(destinationFile);
                }
            }
            return extracted;
        }


        /// <summary>
        /// Extracts the update into a temporary folder, requires every executable
        /// payload to be validly signed, then copies the files into the destination.
        /// </summary>
        public static List<string> ExtractVerifiedUpdateFiles(string zipPath, string destinationRoot)
        {
            // zipPath is not checked here; SafeExtractZip rejects an empty value.
            if (string.IsNullOrWhiteSpace(destinationRoot)) throw new ArgumentException("destinationRoot is required.", "destinationRoot");

            // A unique temporary folder per call keeps concurrent runs apart; the finally block
            // removes it.
            string temp = Path.Combine(Path.GetTempPath(), "ObteVio_Update_Extract_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            try
            {
                // All files are extracted and all executables verified before any copy, so one
                // failing signature means nothing reaches the destination.
                List<string> stagedFiles = SafeExtractZip(zipPath, temp);
                RequireExecutablePayloadsSigned(stagedFiles);

                var copied = new List<string>(stagedFiles.Count);
                // The trailing separator makes the prefix test exact and lets Substring yield a
                // relative path without a leading separator.
                string sourceRoot = EnsureTrailingSeparator(Path.GetFullPath(temp));
                foreach (string stagedFile in stagedFiles)
                {
                    string fullStagedFile = Path.GetFullPath(stagedFile);
                    if (!fullStagedFile.StartsWith(sourceRoot, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Staged update file escaped temporary root: " + stagedFile);

                    // Example: temp\Contents\2024\x.dll gives Contents\2024\x.dll, which is then
                    // validated again against destinationRoot.
                    string relativePath = fullStagedFile.Substring(sourceRoot.Length);
                    string destinationFile = GetSafeDestinationPath(destinationRoot, relativePath);
                    string destinationDir = Path.GetDirectoryName(destinationFile);
                    if (!Directory.Exists(destinationDir)) Directory.CreateDirectory(destinationDir);

                    File.Copy(fullStagedFile, destinationFile, true);
                    copied.Add(destinationFile);
                }
                return copied;
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace the return value or an
                // exception already in flight.
                try { Directory.Delete(temp, true); } catch { }
            }
        }

        /// <summary>
        /// Routes a downloaded update per its <c>ApplicationPlugins</c> prefix. Paths under
        /// <c>PellaLin.bundle/</c> are staged only into ITS bundle; every
        /// other path is staged only into the plugin bundle being served. Traversal-shaped
        /// paths fail.
        /// </summary>
        public static RoutedExtractionResult ExtractVerifiedUpdateFilesRouted(string zipPath, string pluginBundlePath)
        {
            if (string.IsNullOrWhiteSpace(pluginBundlePath)) throw new ArgumentException("pluginBundlePath is required.", "pluginBundlePath");
            // The parent of the full bundle path is the folder holding both bundles, so the bridge
            // bundle is resolved as its sibling.
            string appPluginsDir = Path.GetDirectoryName(Path.GetFullPath(pluginBundlePath));
            if (string.IsNullOrEmpty(appPluginsDir))
                throw new InvalidDataException("Plugin bundle must have an ApplicationPlugins parent directory.");
            string bridgeBundlePath = Path.Combine(appPluginsDir, BridgeBundleName);

            string temp = Path.Combine(Path.GetTempPath(), "ObteVio_Update_Route_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            try
            {
                List<string> stagedFiles = SafeExtractZip(zipPath, temp);
                RequireExecutablePayloadsSigned(stagedFiles);

                var pluginBundleFiles = new List<string>();
                var bridgeBundleFiles = new List<string>();
                string sourceRoot = EnsureTrailingSeparator(Path.GetFullPath(temp));
                // The trailing separator means only files inside the bridge folder route there; a
                // name such as "PellaLin.bundleX" stays with the plugin.
                string bridgePrefix = BridgeBundleName + Path.DirectorySeparatorChar;
                foreach (string stagedFile in stagedFiles)
                {
                    string fullStagedFile = Path.GetFullPath(stagedFile);
                    if (!fullStagedFile.StartsWith(sourceRoot, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Staged update file escaped temporary root: " + stagedFile);

                    string relativePath = fullStagedFile.Substring(sourceRoot.Length);
                    // Example: PellaLin.bundle\Contents\a.dll goes to the bridge bundle as
                    // Contents\a.dll, while Contents\b.dll goes to the plugin bundle unchanged.
                    bool bridgePath = relativePath.StartsWith(bridgePrefix, StringComparison.OrdinalIgnoreCase);
                    string inBundle = bridgePath ? relativePath.Substring(bridgePrefix.Length) : relativePath;
                    // Each destination is validated against its own bundle root, so a
                    // bridge-prefixed path cannot climb into the plugin bundle or beyond.
                    string destinationFile = GetSafeDestinationPath(bridgePath ? bridgeBundlePath : pluginBundlePath, inBundle);

                    string destinationDir = Path.GetDirectoryName(destinationFile);
                    if (!Directory.Exists(destinationDir)) Directory.CreateDirectory(destinationDir);
                    File.Copy(fullStagedFile, destinationFile, true);
                    (bridgePath ? bridgeBundleFiles : pluginBundleFiles).Add(destinationFile);
                }
                // The two lists keep staged order and together hold every copied file.
                return new RoutedExtractionResult(pluginBundleFiles, bridgeBundleFiles);
            }
            finally
            {
                try { Directory.Delete(temp, true); } catch { }
            }
        }

        /// <summary>
        /// Result of router-based extraction: plugin-bundle files and bridge-bundle files.
        /// </summary>
        public sealed class RoutedExtractionResult
        {
            /// <summary>
            /// Both lists are stored as given, so later changes through the caller's references
            /// show here.
            /// </summary>
            public RoutedExtractionResult(List<string> pluginFiles, List<string> bridgeFiles)
            {
                PluginFiles = pluginFiles;
                BridgeFiles = bridgeFiles;
            }

            public List<string> PluginFiles { get; private set; }
            public List<string> BridgeFiles { get; private set; }
        }

    /// <summary>
        /// Extracts a root-level ZIP entry, such as the calling-process update helper
        /// or the safe wrapper launched by that helper.
        /// </summary>
        public static string ExtractRootFile(string zipPath, string rootFileName, string destinationDirectory, string destinationFileName)
        {
            // destinationDirectory is validated later by GetSafeDestinationPath and zipPath by
            // ZipFile.OpenRead.
            if (string.IsNullOrWhiteSpace(rootFileName)) throw new ArgumentException("rootFileName is required.", "rootFileName");
            if (string.IsNullOrWhiteSpace(destinationFileName)) throw new ArgumentException("destinationFileName is required.", "destinationFileName");

            using (var archive = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in archive.Entries)
                {
                    // Name is only the last path segment, so nested entries with this name also
                    // match at this point.
                    bool matchesName = entry.Name.Equals(rootFileName, StringComparison.OrdinalIgnoreCase);
                    if (!matchesName) continue;

                    string normalised = NormalizeZipPath(entry.FullName);
                    // A matching name that is not at the archive root throws instead of being
                    // skipped, so a nested copy fails the call even when a root copy comes later.
                    bool isRootPath = normalised.Equals(rootFileName, StringComparison.OrdinalIgnoreCase);
                    if (!isRootPath)
                        throw new InvalidDataException("Unsafe nested updater entry: " + entry.FullName);

                // The archive's own entry name never decides the output path; destinationFileName
                // is checked against destinationDirectory instead.
                string destinationFile = GetSafeDestinationPath(destinationDirectory, destinationFileName);
                string parent = Path.GetDirectoryName(destinationFile);
                if (!Directory.Exists(parent)) Directory.CreateDirectory(parent);
                entry.ExtractToFile(destinationFile, true);
                // The first root-level match is returned and later entries are not read.
                return destinationFile;
                }
            }

            // Null means no entry with that name exists, and callers must handle it.
            return null;
        }

        public static string GetSafeDestinationPath(string destinationRoot, string entryName)
        {
            if (string.IsNullOrWhiteSpace(destinationRoot)) throw new ArgumentException("destinationRoot is required.", "destinationRoot");
            if (string.IsNullOrWhiteSpace(entryName)) throw new InvalidDataException("ZIP entry has no file name.");

            // Both slash forms become the platform separator so the checks below see one form.
            string normalisedEntry = NormalizeZipPath(entryName);
            // The colon test also rejects drive-qualified names such as "C:x" and stream names
            // such as "a.txt:s", which IsPathRooted alone does not reject.
            if (Path.IsPathRooted(normalisedEntry) || normalisedEntry.IndexOf(':') >= 0)
                throw new InvalidDataException("Unsafe rooted ZIP entry: " + entryName);

            string baseFull = Path.GetFullPath(destinationRoot);
            // GetFullPath resolves ".." segments, so "a\..\..\x" lands outside the base and fails
            // the prefix test.
            string combinedFull = Path.GetFullPath(Path.Combine(baseFull, normalisedEntry));
            // The trailing separator stops a sibling folder from passing: with base C:\dest, entry
            // "..\dest2\f" becomes C:\dest2\f, which lacks the prefix C:\dest\.
            string requiredPrefix = EnsureTrailingSeparator(baseFull);

            if (!combinedFull.StartsWith(requiredPrefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("ZIP entry escapes destination root: " + entryName);

            return combinedFull;
        }

        /// <summary>
        /// Same rules as RequireExecutablePayloadsSigned, including the allowed list for non-leaf
        /// executables.
        /// </summary>
        public static void RequireLeafBinariesSigned(IEnumerable<string> filePaths)
        {
            RequireExecutablePayloadsSigned(filePaths);
        }

        /// <summary>
        /// Security requirement: every executable/native/plugin-bearing payload must carry
        /// a valid Authenticode signature before it can be copied into the installed bundle.
        /// Product runtime binaries must additionally be signed by the expected publisher.
        /// </summary>
        public static void RequireExecutablePayloadsSigned(IEnumerable<string> filePaths)
        {
            // Files whose extension is not executable are skipped entirely, so they need no
            // signature.
            foreach (string filePath in filePaths)
            {
                if (!IsExecutablePayload(filePath)) continue;

                // Leaf-named files get the stricter expected-publisher rule; others may use any
                // allowed organisation.
                bool leafNamed = IsLeafBinary(filePath);
                RequireTrustedPublisher(filePath, leafNamed);
            }
        }

        /// <summary>
        /// Verifies a pinned or pre-verified native executable before launch: it must
        /// present a valid Authenticode signature.
        /// </summary>
        public static void RequireAnyValidSignature(string filePath)
        {
            // Checks trust only; the signer's organisation is not examined here.
            if (!HasValidAuthenticodeSignature(filePath))
                throw new InvalidDataException("Update binary is unsigned or has an invalid signature: " + filePath);
        }

        /// <summary>
        /// Only the last extension counts, so "a.dll.txt" is not executable; a file without an
        /// extension yields an empty string and matches nothing.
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
            string name = Path.GetFileName(filePath);
            // A path ending in a separator has no file name and is not leaf-named.
            if (string.IsNullOrEmpty(name)) return false;
            // ObteVio*.dll plus the two fixed names must carry the expected publisher; all
            // other executables use the allowed list.
            return (name.StartsWith("ObteVio", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                || name.Equals("Cable Sizing.dll", StringComparison.OrdinalIgnoreCase)
                || name.Equals("LeafUpdate.exe", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Applies the leaf rule whatever the file is called.
        /// </summary>
        public static void RequireSignedByExpectedPublisher(string filePath)
        {
            RequireTrustedPublisher(filePath, true);
        }

        private static void RequireTrustedPublisher(string filePath, bool leafNamed)
        {
            // Signature validity is checked first and throws before the certificate is read.
            RequireAnyValidSignature(filePath);

            string subject = null;
            try
            {
                // An unreadable signer certificate leaves subject null, which fails the
                // organisation test below.
                using (var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath)))
                    subject = cert.Subject;
            }
            catch (System.Security.Cryptography.CryptographicException) { /* unreadable signature: fail below */ }

            // The message reports the organisation actually found so a rejection can be traced to
            // its signer.
            if (!IsTrustedPublisherOrganisation(subject, leafNamed))
                throw new InvalidDataException("Update binary " + filePath + " is validly signed by publisher organisation '" + (GetPublisherOrganisation(subject) ?? "(missing organisation)") + "' which is not on the allowed publisher list" + (leafNamed ? " for Leaf-named binaries (requires Contoso Plugin Works Ltd)" : "") + ".");
        }

        /// <summary>
        /// Checks that the file carries a valid Authenticode signature whose certificate
        /// names the expected organisation (optionally quoted and with doubled quote
        /// escapes). The check does not depend on the exact subject serialisation or
        /// whitespace. It is not a per-user activation-token mechanism.
        /// </summary>
        public static bool IsSignedByExpectedPublisher(string filePath, string expectedPublisher)
        {
            // Blank arguments or a missing file give false without calling WinTrust.
            if (string.IsNullOrWhiteSpace(filePath) || string.IsNullOrWhiteSpace(expectedPublisher) || !File.Exists(filePath)) return false;
            if (!HasValidAuthenticodeSignature(filePath)) return false;

            try
            {
                using (var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath)))
                {
                    // For the expected publisher name the leaf rule decides; any other name needs
                    // an exact, case-insensitive organisation match.
                    if (expectedPublisher.Trim().Equals(ExpectedPublisherName, StringComparison.OrdinalIgnoreCase))
                        return IsTrustedPublisherOrganisation(cert.Subject, true);
                    // Installer provenance: the exact named organisation must match.
                    return string.Equals(GetPublisherOrganisation(cert.Subject), expectedPublisher.Trim(), StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Startup repair treats the signed installer as provenance: no per-user
        /// activation token. WinTrust must validate the Authenticode signature and
        /// the certificate document must name the official publisher organisation.
        /// </summary>
        internal static bool IsTrustedLeafSignedFile(string path, out string reason)
        {
            // The reason is null on success and a fixed message otherwise.
            bool trusted = IsSignedByExpectedPublisher(path, ExpectedPublisherName);
            reason = trusted ? null : "Installer signature is invalid, missing, or not signed by " + ExpectedPublisherName + ".";
            return trusted;
        }

        /// <summary>
        /// Verifies the embedded Authenticode signature using the native Windows trust
        /// policy. Invalid, unsigned, expired, wrong-algorithm or untrusted files fail.
        /// </summary>
        public static bool HasValidAuthenticodeSignature(string filePath)
        {
            // Any exception during marshalling or the native call means the file is not treated as
            // validly signed.
            try
            {
                var actionId = new Guid(WintrustActionGenericVerifyV2);
                var fileInfo = new WINTRUST_FILE_INFO
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
                    pcwszFilePath = filePath
                };

                IntPtr fileInfoPtr = IntPtr.Zero;
                IntPtr trustDataPtr = IntPtr.Zero;
                try
                {
                    // WINTRUST_DATA points at the file info, so both structures live in unmanaged
                    // memory and are freed in the finally block.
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
                    // A zero window handle together with the no-UI choice keeps verification
                    // silent.
                    uint status = WinVerifyTrust(IntPtr.Zero, actionId, trustDataPtr);

                    // The close call releases provider state; its result is ignored and the verify
                    // status alone decides.
                    trustData.dwStateAction = WTD_STATEACTION_CLOSE;
                    Marshal.StructureToPtr(trustData, trustDataPtr, false);
                    WinVerifyTrust(IntPtr.Zero, actionId, trustDataPtr);

                    return status == ERROR_SUCCESS;
                }
                finally
                {
                    // Each pointer is freed only if its allocation succeeded.
                    if (trustDataPtr != IntPtr.Zero) Marshal.FreeHGlobal(trustDataPtr);
                    if (fileInfoPtr != IntPtr.Zero) Marshal.FreeHGlobal(fileInfoPtr);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Both '/' and '\\' become the platform separator, so mixed-slash entry names compare and
        /// combine consistently.
        /// </summary>
        private static string NormalizeZipPath(string entryName)
        {
            return entryName.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Either separator at the end is accepted as is; otherwise the primary separator is
        /// appended.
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
