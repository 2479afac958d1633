/*
 * Turns a package zip into an in-memory map from file paths to bytes, checks that map's file set
 * and manifest, and computes the package's content digest. ReadZip builds each ToolPackage, and
 * Validate and Digest both read it through Files, which returns fresh copies on each access. The
 * digest depends only on paths and bytes, so entry order, timestamps and compression inside the
 * zip do not change it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio.ScriptHost.Package
{
    /// <summary>The files of one tool package (package.zip), keyed by package-relative path with forward slashes.</summary>
    public sealed class ToolPackage
    {
        /// <summary>
        /// Filled by ReadZip with ordinal keys and never handed out directly.
        /// </summary>
        private readonly Dictionary<string, byte[]> files;
        internal ToolPackage(Dictionary<string, byte[]> files) { this.files = files; }
        /// <summary>Copies, so no reader can change the bytes that were validated and digested.</summary>
        public IReadOnlyDictionary<string, byte[]> Files =>
            new ReadOnlyDictionary<string, byte[]>(files.ToDictionary(p => p.Key, p => (byte[])p.Value.Clone(), StringComparer.Ordinal));
    }

    public static class PackageReader
    {
        /// <summary>
        /// ReadZip checks the entry count against the central directory before reading anything,
        /// and checks the total of inflated bytes across all entries while reading.
        /// </summary>
        internal const int MaxEntries = 256;
        internal const long MaxTotalBytes = 16L * 1024 * 1024;

        /// <summary>Reads every file of the zip; refuses unsafe or duplicate names and more than 256
        /// entries or 16 MiB unpacked (counted while inflating, not taken from the headers).</summary>
        public static ToolPackage ReadZip(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            long total = 0;
            // leaveOpen is true, so disposing the archive leaves the caller's stream open for the
            // caller to dispose.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read, true))
            {
                if (zip.Entries.Count > MaxEntries) throw new InvalidDataException("package has more than " + MaxEntries + " entries");
                foreach (var entry in zip.Entries)
                {
                    // Directory entries, with a trailing slash and no content, are skipped and so
                    // appear neither in the file map nor in the digest.
                    if (entry.FullName.EndsWith("/", StringComparison.Ordinal) && entry.Length == 0) continue;
                    if (!SafeName(entry.FullName)) throw new InvalidDataException("unsafe package path: " + entry.FullName);
                    using (var input = entry.Open())
                    using (var output = new MemoryStream())
                    {
                        var buffer = new byte[8192];
                        int count;
                        while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // Counts the bytes actually inflated, so a header that understates a
                            // size cannot get past the 16 MiB limit.
                            total += count;
                            if (total > MaxTotalBytes) throw new InvalidDataException("package exceeds 16 MiB unpacked");
                            output.Write(buffer, 0, count);
                        }
                        // Checked after reading, so a duplicate's bytes still count toward the
                        // total; with ordinal keys, names that differ only in case are both kept.
                        if (files.ContainsKey(entry.FullName)) throw new InvalidDataException("duplicate package path: " + entry.FullName);
                        files.Add(entry.FullName, output.ToArray());
                    }
                }
            }
            return new ToolPackage(files);
        }

        /// <summary>
        /// Rejects empty or over-260-character names, backslashes, colons, NUL, and any empty, "."
        /// or ".." segment: "/etc/x" fails on its empty first segment and "lib/../x" on "..".
        /// </summary>
        private static bool SafeName(string name) =>
            name.Length > 0 && name.Length <= 260 && name.IndexOf('\\') < 0 && name.IndexOf(':') < 0 && name.IndexOf('\0') < 0
            && name.Split('/').All(part => part.Length > 0 && part != "." && part != "..");
    }

    public sealed class PackageValidation
    {
        internal PackageValidation(JObject manifest, IReadOnlyList<string> failures) { Manifest = manifest; Failures = failures; }
        /// <summary>
        /// Ok is true when no check added a failure. Manifest is null when manifest.json was
        /// missing or did not parse to an object.
        /// </summary>
        public bool Ok => Failures.Count == 0;
        public JObject Manifest { get; }
        public IReadOnlyList<string> Failures { get; }
    }

    /// <summary>Checks the manifest.json the catalog and runner rely on, and the package's file set.</summary>
    public static class PackageValidator
    {
        private static readonly Regex NamePattern = new Regex("\\A[a-z0-9][a-z0-9._-]{0,63}\\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Each part is 0 or has no leading zero, e.g. "1.2.10" passes and "1.02.0" does not.
        /// </summary>
        private static readonly Regex VersionPattern = new Regex("\\A(0|[1-9][0-9]{0,8})\\.(0|[1-9][0-9]{0,8})\\.(0|[1-9][0-9]{0,8})\\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Two exact capabilities plus three prefixed ones that need a non-empty suffix after the
        /// colon, so "files.read:" alone fails.
        /// </summary>
        private static readonly Regex CapabilityPattern = new Regex("\\A(drawing\\.read|drawing\\.write|files\\.read:.+|files\\.write:.+|net\\.http:.+)\\z", RegexOptions.CultureInvariant);

        public static PackageValidation Validate(ToolPackage package)
        {
            if (package == null) throw new ArgumentNullException(nameof(package));
            var failures = new List<string>();
            // Files copies the whole package, so it is taken once here and reused.
            var files = package.Files;
            JObject manifest = null;
            if (!files.TryGetValue("manifest.json", out var raw)) failures.Add("manifest.json missing");
            else
            {
                try
                {
                    // Strict UTF-8 decoding plus DateParseHandling.None keeps date-like text as
                    // string tokens for the type checks below, and a duplicate property name
                    // raises a JsonException.
                    using (var reader = new JsonTextReader(new StringReader(new UTF8Encoding(false, true).GetString(raw))) { DateParseHandling = DateParseHandling.None })
                        manifest = JToken.ReadFrom(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error }) as JObject;
                    // A top-level array or scalar parses but is not a JObject, so it is recorded
                    // here.
                    if (manifest == null) failures.Add("manifest.json is not an object");
                }
                catch (Exception e) when (e is JsonException || e is DecoderFallbackException) { failures.Add("manifest.json: " + e.Message); }
            }
            if (!files.ContainsKey("main.csx")) failures.Add("main.csx missing");
            // Only manifest.json, main.csx and .csx files under lib/ are allowed; nested paths
            // such as lib/a/b.csx also pass.
            foreach (var name in files.Keys)
                if (name != "manifest.json" && name != "main.csx" && !(name.StartsWith("lib/", StringComparison.Ordinal) && name.EndsWith(".csx", StringComparison.Ordinal)))
                    failures.Add("unexpected package file: " + name);
            // Failures accumulate rather than stopping at the first one, so one run lists every
            // problem found.
            if (manifest != null) CheckManifest(manifest, failures);
            return new PackageValidation(manifest, failures.AsReadOnly());
        }

        private static void CheckManifest(JObject m, List<string> failures)
        {
            void Require(bool ok, string message) { if (!ok) failures.Add("manifest: " + message); }
            // Each Require tests the token type before casting, so a value of the wrong type adds
            // a failure instead of throwing.
            Require(m["name"]?.Type == JTokenType.String && NamePattern.IsMatch((string)m["name"]), "name must be 1-64 of a-z 0-9 . _ -");
            Require(m["version"]?.Type == JTokenType.String && VersionPattern.IsMatch((string)m["version"]), "version must be major.minor.patch");
            Require(m["review"]?["status"]?.Type == JTokenType.String, "review.status missing");
            Require(m["hosts"]?["min_host_api"]?.Type == JTokenType.Integer && (long)m["hosts"]["min_host_api"] >= 0, "hosts.min_host_api must be a non-negative integer");
            // The upper bound keeps min_release within int range, the type EntitlementInput uses
            // for it.
            Require(m["hosts"]?["min_release"]?.Type == JTokenType.Integer && (long)m["hosts"]["min_release"] >= 0 && (long)m["hosts"]["min_release"] <= int.MaxValue, "hosts.min_release must be a year");
            var caps = m["capabilities"] as JArray;
            // A missing or non-array capabilities value short-circuits to a failure. Otherwise the
            // list has at most 32 entries, each a string matching the pattern, with no ordinal
            // duplicates.
            Require(caps != null && caps.Count <= 32 && caps.All(c => c.Type == JTokenType.String && CapabilityPattern.IsMatch((string)c))
                && caps.Select(c => (string)c).Distinct(StringComparer.Ordinal).Count() == caps.Count, "capabilities must be distinct known capability strings");
            Require(m["params"] is JObject, "params must be an object");
            // 600000 ms is ten minutes.
            Require(m["timeout_ms"]?.Type == JTokenType.Integer && (long)m["timeout_ms"] >= 1 && (long)m["timeout_ms"] <= 600000, "timeout_ms must be 1..600000");
        }
    }

    public static class PackageIdentity
    {
        /// <summary>SHA-256 (lower-case hex) over every file in ordinal path order, each as its UTF-8
        /// path, a zero byte, its length as 8 big-endian bytes, then its bytes.</summary>
        public static string Digest(ToolPackage package)
        {
            if (package == null) throw new ArgumentNullException(nameof(package));
            using (var sha = SHA256.Create())
            {
                // Ordinal path order makes the digest independent of the order of entries in the
                // zip.
                foreach (var file in package.Files.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    var name = Encoding.UTF8.GetBytes(file.Key);
                    var length = BitConverter.GetBytes((long)file.Value.Length);
                    // Big-endian on every host, e.g. a length of 5 hashes as 00 00 00 00 00 00 00
                    // 05.
                    if (BitConverter.IsLittleEndian) Array.Reverse(length);
                    sha.TransformBlock(name, 0, name.Length, null, 0);
                    // The zero byte ends the path and the fixed 8-byte length marks where the
                    // content ends, so each file's boundaries are fixed in the hashed stream.
                    sha.TransformBlock(new byte[1], 0, 1, null, 0);
                    sha.TransformBlock(length, 0, 8, null, 0);
                    sha.TransformBlock(file.Value, 0, file.Value.Length, null, 0);
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                // "x2" gives two lower-case hex digits per byte, 64 characters for SHA-256, which
                // matches the registry's digest pattern.
                return string.Concat(sha.Hash.Select(b => b.ToString("x2")));
            }
        }
    }
}
