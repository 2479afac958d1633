/*
 * Checks that a payload generation directory matches its JSON manifest. Every listed file must
 * exist with the recorded size and SHA-256, every .dll and .exe must pass a caller-supplied trust
 * check, and no unlisted file may sit in the tree. Verify wraps VerifyContents and adds a
 * comparison of the year's main DLL file version against the manifest version. VerifyCached skips
 * the full hashing pass when a cache entry matches both the manifest hash and a size/timestamp
 * fingerprint of the tree. The path helpers SafeFile and NoReparse, the lock helper and the size
 * limits are also used by the publishing code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ObteVio
{
    internal static class PayloadVerifier
    {
        /// <summary>
        /// Upper bound in bytes for the manifest, enforced when reading it, hashing it and writing
        /// it.
        /// </summary>
        internal const int ManifestLimit = 2097152;
        /// <summary>
        /// Cap applied separately to manifest entries, to on-disk files (the manifest excluded) and
        /// to subdirectories.
        /// </summary>
        internal const int FileLimit = 4000;
        internal const string ManifestName = "payload-manifest.json";

        /// <summary>
        /// A null cache falls back to uncached Verify. Any exception during hashing, lookup or the
        /// cache-hit checks does the same through the catch, so a cache failure never produces a
        /// cached pass.
        /// </summary>
        public static PayloadVerificationResult VerifyCached(
            string generationDir,
            int year,
            Func<string, bool> isTrustedLeafSigned,
            Func<string, Version> mainFileVersion,
            PayloadVerifyCache cache)
        {
            if (cache == null) return Verify(generationDir, year, isTrustedLeafSigned, mainFileVersion);
            try
            {
                // Normalised full path with no trailing separator, so the cache key is stable and
                // the relative-path slicing in Fingerprint lines up.
                string generation = Path.GetFullPath(generationDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string manifestHash = ManifestHash(generation);
                string fingerprint = Fingerprint(generation);
                // A hit needs the same path, year, manifest bytes and file fingerprint as when the
                // entry was stored.
                Version cached = cache.Find(generation, year, manifestHash, fingerprint);
                // On a hit the files are not rehashed; only the main DLL's trust check and its
                // file version against the cached version are redone.
                if (cached != null)
                {
                    string yearText = year.ToString(CultureInfo.InvariantCulture);
                    string main = SafeFile(generation, $"Contents/{yearText}/ObteVio{yearText}.dll");
                    if (isTrustedLeafSigned == null || !isTrustedLeafSigned(main)) return Invalid("Untrusted QuavaVik executable: Contents/" + yearText + "/ObteVio" + yearText + ".dll");
                    if (mainFileVersion == null) return Invalid("MainDllVersionUnreadable");
                    Version fileVersion = mainFileVersion(main);
                    if (fileVersion == null) return Invalid("MainDllVersionUnreadable");
                    if (!fileVersion.Equals(cached)) return Invalid("MainDllVersionMismatch");
                    return new PayloadVerificationResult { Valid = true, Version = cached, Reason = "cache hit" };
                }
                PayloadVerificationResult fresh = Verify(generationDir, year, isTrustedLeafSigned, mainFileVersion);
                // Hash and fingerprint are recomputed after the slow pass, so a tree that changed
                // while it was being verified is not cached under the earlier key.
                if (fresh.Valid && manifestHash == ManifestHash(generation) && fingerprint == Fingerprint(generation)) cache.Store(generation, year, manifestHash, fingerprint, fresh);
                return fresh;
            }
            catch { return Verify(generationDir, year, isTrustedLeafSigned, mainFileVersion); }
        }

        private static string ManifestHash(string directory)
        {
            // Opened with FileShare.Read so the manifest cannot be rewritten while it is being
            // hashed.
            using (FileStream fs = new FileStream(SafeFile(directory, ManifestName), FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha = SHA256.Create())
            {
                if (fs.Length > ManifestLimit) throw new InvalidDataException("JSON size limit exceeded.");
                return Hex(sha.ComputeHash(fs));
            }
        }

        /// <summary>
        /// Builds a change detector without reading file contents: one
        /// "relative|length|lastWriteTicks" line per file, e.g.
        /// "Contents/a.dll|1024|&lt;ticks&gt;". The lines are sorted ordinally so enumeration order
        /// does not matter, then joined with newlines and SHA-256 hashed.
        /// </summary>
        private static string Fingerprint(string directory)
        {
            List<string> entries = new List<string>();
            Stack<string> pending = new Stack<string>(); pending.Push(directory);
            int files = 0, dirs = 0;
            while (pending.Count > 0)
            {
                // Every directory and entry is reparse-checked, so the walk cannot leave the tree
                // through a link.
                string current = pending.Pop(); NoReparse(current);
                foreach (string entry in Directory.EnumerateFileSystemEntries(current))
                {
                    NoReparse(entry);
                    if ((File.GetAttributes(entry) & FileAttributes.Directory) != 0)
                    {
                        if (++dirs > FileLimit) throw new InvalidDataException("Too many payload directories.");
                        pending.Push(entry); continue;
                    }
                    // directory carries no trailing separator, so skipping Length + 1 characters
                    // drops the root and its separator.
                    string rel = entry.Substring(directory.Length + 1).Replace('\\', '/');
                    // The manifest is fingerprinted but not counted against FileLimit, matching
                    // the count in VerifyContents.
                    if (!rel.Equals(ManifestName, StringComparison.OrdinalIgnoreCase) && ++files > FileLimit) throw new InvalidDataException("Too many payload files.");
                    FileInfo fi = new FileInfo(entry);
                    entries.Add(rel + "|" + fi.Length.ToString(CultureInfo.InvariantCulture) + "|" + fi.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture));
                }
            }
            entries.Sort(StringComparer.Ordinal);
            using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", entries.ToArray()))));
        }

        public static PayloadVerificationResult Verify(string generationDir, int year, Func<string, bool> isTrustedLeafSigned)
        {
            try { return VerifyContents(generationDir, year, isTrustedLeafSigned, Path.GetFileName(Path.GetFullPath(generationDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))); }
            catch (Exception ex) { return Invalid(ex.GetType().Name); }
        }

        /// <summary>
        /// Adds a check that the main DLL's file version equals the manifest version. For year 2024
        /// the main DLL is Contents/2024/ObteVio2024.dll.
        /// </summary>
        public static PayloadVerificationResult Verify(
            string generationDir,
            int year,
            Func<string, bool> isTrustedLeafSigned,
            Func<string, Version> mainFileVersion)
        {
            // The content check runs first; the version comparison only runs on a payload that
            // already passed.
            PayloadVerificationResult contents = Verify(generationDir, year, isTrustedLeafSigned);
            if (!contents.Valid) return contents;
            try
            {
                if (mainFileVersion == null) return Invalid("MainDllVersionUnreadable");
                string yearText = year.ToString(CultureInfo.InvariantCulture);
                string main = SafeFile(generationDir, $"Contents/{yearText}/ObteVio{yearText}.dll");
                Version fileVersion = mainFileVersion(main);
                if (fileVersion == null) return Invalid("MainDllVersionUnreadable");
                return fileVersion.Equals(contents.Version) ? contents : Invalid("MainDllVersionMismatch");
            }
            catch { return Invalid("MainDllVersionUnreadable"); }
        }

        /// <summary>
        /// A null year drops the main-DLL requirement. A listed file that is missing makes the
        /// FileStream throw, and the catch turns that into an invalid result named after the
        /// exception type.
        /// </summary>
        internal static PayloadVerificationResult VerifyContents(
            string directory, int? year, Func<string, bool> trusted, string expectedVersion)
        {
            try
            {
                NoReparse(directory);
                PayloadJsonObject manifest = ReadObject(SafeFile(directory, ManifestName), ManifestLimit);
                string versionText = StringValue(manifest["version"]);
                Version version;
                // The schema must match exactly, and the version string must be canonical
                // four-part text equal to expectedVersion character for character.
                if (StringValue(manifest["schema"]) != "leaf.plugin-payload.v1" || !TryVersion(versionText, out version) || versionText != expectedVersion)
                    return Invalid("Invalid or mismatched manifest version/schema.");
                PayloadJsonArray files = manifest["files"] as PayloadJsonArray;
                if (files == null || files.Count == 0 || files.Count > FileLimit) return Invalid("Invalid manifest file count.");
                HashSet<string> listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                string expectedMain = year == null ? null : "Contents/" + year.Value.ToString(CultureInfo.InvariantCulture) + "/ObteVio" + year.Value.ToString(CultureInfo.InvariantCulture) + ".dll";
                // With no year there is nothing to look for, so the requirement counts as met.
                bool mainFound = year == null;
                foreach (PayloadJsonValue entry in files)
                {
                    string rel = StringValue(entry["path"]), sha = StringValue(entry["sha256"]);
                    PayloadJsonValue sizeToken = entry["size"];
                    // Rejects duplicate paths case-insensitively, a listing of the manifest
                    // itself, hashes that are not 64 lowercase hex digits, and sizes that are
                    // missing or not held as long. A null path is added as "" and then fails in
                    // SafeFile.
                    if (!listed.Add(rel ?? "") || rel == ManifestName || sha == null || sha.Length != 64 || sha.Any(c => !(c >= '0' && c <= '9') && !(c >= 'a' && c <= 'f')) || sizeToken == null || !(sizeToken.Value is long))
                        return Invalid("Invalid manifest file entry.");
                    long expectedSize = (long)sizeToken.Value; string path = SafeFile(directory, rel);
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // The size check runs before hashing, so a wrong-sized file is rejected
                        // without being read.
                        if (expectedSize < 0 || fs.Length != expectedSize) return Invalid("File size mismatch: " + rel);
                        using (SHA256 sha256 = SHA256.Create()) if (Hex(sha256.ComputeHash(fs)) != sha) return Invalid("File hash mismatch: " + rel);
                        string ext = Path.GetExtension(rel);
                        // Only .dll and .exe entries go through the trust callback; a null
                        // callback fails every such entry.
                        if (ext.Equals(".dll", StringComparison.OrdinalIgnoreCase) || ext.Equals(".exe", StringComparison.OrdinalIgnoreCase))
                            if (trusted == null || !trusted(path)) return Invalid("Untrusted QuavaVik executable: " + rel);
                    }
                    // Ordinal comparison, so the manifest must spell the main DLL path with the
                    // exact case.
                    if (rel == expectedMain) mainFound = true;
                }
                if (!mainFound) return Invalid("Requested year's main DLL is not listed.");
                // Second pass: the disk tree must hold nothing but listed files and the manifest,
                // bounded by the same counts as Fingerprint.
                int fileCount = 0, dirCount = 0;
                string root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                Stack<string> pending = new Stack<string>(); pending.Push(root);
                while (pending.Count > 0)
                {
                    string current = pending.Pop(); NoReparse(current);
                    foreach (string entry in Directory.EnumerateFileSystemEntries(current))
                    {
                        NoReparse(entry);
                        if ((File.GetAttributes(entry) & FileAttributes.Directory) != 0)
                        {
                            if (++dirCount > FileLimit) return Invalid("Too many payload directories.");
                            pending.Push(entry);
                            continue;
                        }
                        string rel = entry.Substring(root.Length + 1).Replace('\\', '/');
                        if (!rel.Equals(ManifestName, StringComparison.OrdinalIgnoreCase) && ++fileCount > FileLimit) return Invalid("Too many payload files.");
                        // Lookup uses the case-insensitive set, so a listed path that differs from
                        // the disk name only in case still matches.
                        if (!rel.Equals(ManifestName, StringComparison.OrdinalIgnoreCase) && !listed.Contains(rel)) return Invalid("UnlistedFile");
                    }
                }
                return new PayloadVerificationResult { Valid = true, Version = version, Reason = "Payload verified." };
            }
            catch (Exception ex) { return Invalid(ex.GetType().Name); }
        }

        internal static PayloadVerificationResult Invalid(string reason) { return new PayloadVerificationResult { Valid = false, Reason = reason }; }

        internal static bool TryVersion(string text, out Version version)
        {
            version = null;
            if (text == null || text.Split('.').Length != 4 || !Version.TryParse(text, out version) || version.Revision < 0 || version.ToString(4) != text) return false;
            return true;
        }

        internal static string StringValue(PayloadJsonValue token) { return token == null ? null : token.Value as string; }

        /// <summary>
        /// Checks the length up front, then reads into a buffer one byte larger than the limit, so
        /// a file that grew after the length check is still caught when total exceeds limit. The
        /// decoder throws on invalid UTF-8 rather than substituting characters.
        /// </summary>
        internal static PayloadJsonObject ReadObject(string path, int limit)
        {
            NoReparse(path);
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (fs.Length > limit) throw new InvalidDataException("JSON size limit exceeded.");
                byte[] bytes = new byte[limit + 1]; int total = 0, read;
                while (total < bytes.Length && (read = fs.Read(bytes, total, bytes.Length - total)) > 0) total += read;
                if (total > limit) throw new InvalidDataException("JSON size limit exceeded.");
                return PayloadJson.Parse(new UTF8Encoding(false, true).GetString(bytes, 0, total));
            }
        }

        /// <summary>
        /// Walks from the full path up to the volume root and throws if any level is a reparse
        /// point. File.GetAttributes throws for a missing path, so callers must pass existing
        /// paths.
        /// </summary>
        internal static void NoReparse(string path)
        {
            DirectoryInfo d = new DirectoryInfo(Path.GetFullPath(path));
            while (d != null) { if ((File.GetAttributes(d.FullName) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Reparse points are not payload paths."); d = d.Parent; }
        }

        /// <summary>
        /// Accepts only forward-slash relative paths whose components are plain names.
        /// "Contents/2024/a.dll" passes, while "a/../b", "a//b", "C:x", "a\b" and a component
        /// ending in a dot or a space all throw. The combined path is then reparse-checked, so it
        /// must already exist.
        /// </summary>
        internal static string SafeFile(string root, string relative)
        {
            if (string.IsNullOrEmpty(relative) || relative.Contains("\\") || relative.Contains(":") || Path.IsPathRooted(relative)) throw new InvalidDataException("Invalid relative path.");
            string[] parts = relative.Split('/');
            if (parts.Any(p => p.Length == 0 || p == "." || p == ".." || p.EndsWith(".", StringComparison.Ordinal) || p.EndsWith(" ", StringComparison.Ordinal) || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)) throw new InvalidDataException("Invalid path component.");
            string path = Path.Combine(root, Path.Combine(parts));
            NoReparse(path);
            return path;
        }

        /// <summary>
        /// Lowercase with no separators, the form the manifest's sha256 values are required to
        /// take.
        /// </summary>
        internal static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }

        /// <summary>
        /// Finds the deepest existing ancestor and reparse-checks it before creating the missing
        /// levels, then checks the created path as well. Throws if no ancestor exists at all.
        /// </summary>
        internal static void CreateSafeDirectory(string path)
        {
            DirectoryInfo missing = new DirectoryInfo(path);
            while (missing != null && !missing.Exists) missing = missing.Parent;
            if (missing == null) throw new DirectoryNotFoundException();
            NoReparse(missing.FullName);
            Directory.CreateDirectory(path);
            NoReparse(path);
        }

        /// <summary>
        /// Opens an exclusive lock file inside root. Sharing failures are retried every 50 ms and
        /// rethrown after 1200 retries, roughly a minute; the caller disposes the returned stream
        /// to release the lock.
        /// </summary>
        internal static FileStream Lock(string root, string name)
        {
            string path = Path.Combine(root, name); int attempts = 0;
            while (true)
            {
                // The reparse check runs only when the file exists, because NoReparse throws on a
                // missing path and the open below may be the one that creates it.
                if (File.Exists(path)) NoReparse(path);
                try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException)
                {
                    if (attempts >= 1200) throw;
                    System.Threading.Thread.Sleep(50);
                }
                attempts++;
            }
        }
    }
}
