/*
 * Publishes a source directory as a versioned payload generation under a root. Publish holds an
 * exclusive publish lock while it copies the tree into a fresh staging folder, recording each
 * file's path, size and SHA-256. It then writes the manifest, reverifies the staged copy with
 * PayloadVerifier.VerifyContents, and moves it into place under a second load-state lock. Prune
 * keeps the two newest valid generations plus the recorded last-good one, and DeleteTree removes
 * trees while refusing reparse points.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace ObteVio
{
    internal sealed class PayloadPublishResult
    {
        public PayloadPublishStatus Status { get; internal set; }
        public string Reason { get; internal set; }
    }

    internal static class PayloadStaging
    {
        /// <summary>
        /// Returns a status instead of throwing: any exception becomes Failed with the exception
        /// type name. The finally block removes a staging folder that was not moved into place.
        /// </summary>
        public static PayloadPublishResult Publish(string root, string sourceDir, Version version)
        {
            string staging = null;
            try
            {
                Version parsed;
                // Round-trips through TryVersion, so only versions with all four components set
                // are accepted; a three-part Version prints as "1.2.3" and fails.
                if (version == null || !PayloadVerifier.TryVersion(version.ToString(), out parsed)) throw new InvalidDataException("A four-part version is required.");
                root = Path.GetFullPath(root); sourceDir = Path.GetFullPath(sourceDir); PayloadVerifier.NoReparse(sourceDir);
                string separator = Path.DirectorySeparatorChar.ToString();
                // A separator is appended before the prefix test, so sibling names like "pay" and
                // "payload" are not treated as nested. Either root lying inside the other is
                // rejected.
                if ((root.TrimEnd(Path.DirectorySeparatorChar) + separator).StartsWith(sourceDir.TrimEnd(Path.DirectorySeparatorChar) + separator, StringComparison.OrdinalIgnoreCase) || (sourceDir.TrimEnd(Path.DirectorySeparatorChar) + separator).StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + separator, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Source and payload roots must be disjoint.");
                PayloadVerifier.CreateSafeDirectory(root);
                using (PayloadVerifier.Lock(root, ".publish.lock"))
                {
                    // Staging folders older than an hour are deleted before a new one is made.
                    foreach (string old in Directory.GetDirectories(root, ".staging-*")) if (Directory.GetLastWriteTimeUtc(old) < DateTime.UtcNow.AddHours(-1)) DeleteTree(old);
                    string destination = Path.Combine(root, version.ToString(4));
                    // An existing valid generation with this version makes the publish a no-op.
                    // The trust callback accepts every executable here, and no year is required.
                    PayloadVerificationResult existing = PayloadVerifier.VerifyContents(destination, null, _ => true, version.ToString(4));
                    if (existing.Valid) { Prune(root); return Result(PayloadPublishStatus.AlreadyPresent, "Generation already present."); }
                    staging = Path.Combine(root, ".staging-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(staging);
                    PayloadJsonArray files = new PayloadJsonArray();
                    CopyTree(sourceDir, staging, "", files);
                    // Range(2018, 9) covers years 2018 through 2026; the payload must contain at
                    // least one year's main DLL at the exact path.
                    bool hasYear = Enumerable.Range(2018, 9).Any(year => files.Any(entry => PayloadVerifier.StringValue(entry["path"]) == "Contents/" + year.ToString(CultureInfo.InvariantCulture) + "/ObteVio" + year.ToString(CultureInfo.InvariantCulture) + ".dll"));
                    if (!hasYear) return Result(PayloadPublishStatus.Failed, "NoSupportedYear");
                    PayloadJsonObject manifest = new PayloadJsonObject { ["schema"] = "leaf.plugin-payload.v1", ["version"] = version.ToString(4), ["files"] = files };
                    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(manifest.ToString());
                    if (bytes.Length > PayloadVerifier.ManifestLimit) throw new InvalidDataException("Manifest too large.");
                    // CreateNew fails if a manifest is already present, and Flush(true) forces the
                    // bytes to disk before the staged copy is verified.
                    using (FileStream fs = new FileStream(Path.Combine(staging, "payload-manifest.json"), FileMode.CreateNew, FileAccess.Write, FileShare.None)) { fs.Write(bytes, 0, bytes.Length); fs.Flush(true); }
                    if (!PayloadVerifier.VerifyContents(staging, null, _ => true, version.ToString(4)).Valid) throw new InvalidDataException("Staged payload failed integrity verification.");
                    // Replacing the destination happens under the load-state lock, the same lock
                    // Prune takes, so the swap and pruning do not interleave.
                    using (PayloadVerifier.Lock(root, ".load-state.lock"))
                    {
                        if (Directory.Exists(destination))
                        {
                            PayloadStartGuard state = new PayloadStartGuard(root);
                            // An invalid folder at the destination is deleted before the move,
                            // unless it is the recorded last-good version; that folder is left in
                            // place and the publish fails.
                            if (version.Equals(state.LastGoodVersion)) return Result(PayloadPublishStatus.Failed, "LastGoodInvalid");
                            DeleteTree(destination);
                        }
                        Directory.Move(staging, destination);
                    }
                    // Clearing staging keeps the finally block from deleting the generation that
                    // was just moved.
                    staging = null; Prune(root);
                    return Result(PayloadPublishStatus.Published, "Generation published.");
                }
            }
            catch (Exception ex) { return Result(PayloadPublishStatus.Failed, ex.GetType().Name); }
            finally { if (staging != null) try { DeleteTree(staging); } catch { } }
        }

        private static PayloadPublishResult Result(PayloadPublishStatus status, string reason)
        { return new PayloadPublishResult { Status = status, Reason = reason }; }

        /// <summary>
        /// Copies files first, then recurses into subdirectories, adding one manifest entry per
        /// file with a forward-slash path built from prefix, e.g. "Contents/2024/" + "a.dll". Size
        /// and hash come from the written copy, not from the source. SafeFile is called only to
        /// validate each name.
        /// </summary>
        private static void CopyTree(string source, string destination, string prefix, PayloadJsonArray entries)
        {
            PayloadVerifier.NoReparse(source);
            foreach (string file in Directory.GetFiles(source))
            {
                string name = Path.GetFileName(file);
                // Only a manifest at the top level is skipped; one deeper in the tree is copied as
                // an ordinary file.
                if (prefix.Length == 0 && name.Equals("payload-manifest.json", StringComparison.OrdinalIgnoreCase)) continue;
                // Checked before adding, so at most FileLimit entries are produced, matching the
                // verifier's cap.
                if (entries.Count >= PayloadVerifier.FileLimit) throw new InvalidDataException("Too many payload files.");
                string rel = prefix + name; PayloadVerifier.SafeFile(source, name);
                string target = Path.Combine(destination, name);
                using (FileStream from = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read), to = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { from.CopyTo(to); to.Flush(true); }
                using (FileStream fs = File.OpenRead(target)) using (SHA256 sha = SHA256.Create()) entries.Add(new PayloadJsonObject { ["path"] = rel, ["size"] = fs.Length, ["sha256"] = PayloadVerifier.Hex(sha.ComputeHash(fs)) });
            }
            foreach (string dir in Directory.GetDirectories(source))
            {
                PayloadVerifier.NoReparse(dir); string name = Path.GetFileName(dir); PayloadVerifier.SafeFile(source, name);
                string target = Path.Combine(destination, name); Directory.CreateDirectory(target);
                CopyTree(dir, target, prefix + name + "/", entries);
            }
        }

        private static void Prune(string root)
        {
            try
            {
                using (PayloadVerifier.Lock(root, ".load-state.lock"))
                {
                    Version last = new PayloadStartGuard(root).LastGoodVersion;
                    List<KeyValuePair<Version, string>> valid = new List<KeyValuePair<Version, string>>();
                    foreach (string dir in Directory.GetDirectories(root))
                    {
                        Version parsed;
                        if (!PayloadVerifier.TryVersion(Path.GetFileName(dir), out parsed)) continue;
                        if (PayloadVerifier.VerifyContents(dir, null, _ => true, parsed.ToString(4)).Valid) valid.Add(new KeyValuePair<Version, string>(parsed, dir));
                    }
                    foreach (KeyValuePair<Version, string> item in valid.OrderByDescending(p => p.Key).Skip(2))
                        if (!item.Key.Equals(last)) DeleteTree(item.Value);
                }
            }
            catch { }
        }

        /// <summary>
        /// Depth-first delete that reparse-checks the directory and each file before removing it,
        /// so a linked entry stops the delete with an exception instead of being followed.
        /// </summary>
        private static void DeleteTree(string directory)
        {
            PayloadVerifier.NoReparse(directory);
            foreach (string file in Directory.GetFiles(directory)) { PayloadVerifier.NoReparse(file); File.Delete(file); }
            foreach (string child in Directory.GetDirectories(directory)) DeleteTree(child);
            Directory.Delete(directory);
        }
    }
}
