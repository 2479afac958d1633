using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ObteVio.ScriptHost.Catalog
{
    /// <summary>
    /// Where tool packages live: the bundled root shipped beside the plug-in (read only), the per-user
    /// download root the registry sync writes, and per-tenant roots under "tenant" in the download
    /// root. Each root holds &lt;name&gt;/&lt;version&gt;/{package.zip, envelope.json}; dot-named folders are
    /// installs in progress, which discovery skips and recovery settles.
    /// </summary>
    public sealed class CatalogPaths
    {
        private static readonly Regex TenantPattern = new Regex("\\A[a-z0-9](?:[a-z0-9-]{0,62}[a-z0-9])?\\z", RegexOptions.CultureInvariant);

        /// <summary>A null download root means the per-user default (LocalApplicationData/ObteVio/Tools).</summary>
        public CatalogPaths(string bundledRoot, string downloadRoot)
        {
            if (bundledRoot == null) throw new ArgumentNullException(nameof(bundledRoot));
            BundledRoot = Path.GetFullPath(bundledRoot);
            DownloadRoot = Path.GetFullPath(downloadRoot ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObteVio", "Tools"));
        }

        public string BundledRoot { get; }
        public string DownloadRoot { get; }

        public string TenantRoot(string tenantId)
        {
            if (!ValidTenantId(tenantId)) throw new ArgumentException("Invalid tenant id.", nameof(tenantId));
            return Path.Combine(DownloadRoot, "tenant", tenantId);
        }

        /// <summary>Lower-case letters, digits and inner hyphens, 1 to 64 characters (a GUID fits).</summary>
        public static bool ValidTenantId(string tenantId) => tenantId != null && TenantPattern.IsMatch(tenantId);

        /// <summary>Reads a whole file as strict UTF-8, refusing one larger than maxBytes.</summary>
        public static string ReadText(string path, int maxBytes)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length > maxBytes) throw new InvalidDataException(Path.GetFileName(path) + " exceeds " + maxBytes + " bytes.");
                var bytes = new byte[stream.Length];
                int read = 0, count;
                while (read < bytes.Length && (count = stream.Read(bytes, read, bytes.Length - read)) > 0) read += count;
                if (stream.ReadByte() != -1) throw new InvalidDataException(Path.GetFileName(path) + " grew while it was read.");
                try { return new UTF8Encoding(false, true).GetString(bytes, 0, read); }
                catch (DecoderFallbackException e) { throw new InvalidDataException(Path.GetFileName(path) + " is not valid UTF-8.", e); }
            }
        }

        /// <summary>Throws IOException unless the path is a rooted, normalised local path (no UNC or device path).</summary>
        public static void RequireSafePath(string path)
        {
            string full;
            try { full = string.IsNullOrEmpty(path) || !Path.IsPathRooted(path) ? null : Path.GetFullPath(path); }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException) { full = null; }
            if (full == null || path.StartsWith("\\\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal)
                || !string.Equals(Trim(full), Trim(path), StringComparison.Ordinal))
                throw new IOException("Unsafe catalog path: " + path);
        }

        public static bool IsReparsePoint(string path) => (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

        /// <summary>Settles installs that stopped half way: a replaced version whose new copy never
        /// arrived is put back, and leftover staging or old copies are removed. Never throws.</summary>
        public void TryRecover(string tenantId)
        {
            Recover(DownloadRoot);
            if (ValidTenantId(tenantId)) Recover(TenantRoot(tenantId));
        }

        /// <summary>Installs one version atomically: written to a dot-named staging folder, then
        /// moved into place; an existing copy of the version is moved aside first and removed after.</summary>
        internal static void Install(string root, string name, string version, byte[] package, string envelope)
        {
            string nameDir = Path.Combine(root, name), final = Path.Combine(nameDir, version);
            string token = Guid.NewGuid().ToString("N");
            string staging = Path.Combine(nameDir, "." + version + ".staging-" + token), old = Path.Combine(nameDir, "." + version + ".old-" + token);
            Directory.CreateDirectory(staging);
            try
            {
                File.WriteAllBytes(Path.Combine(staging, "package.zip"), package);
                File.WriteAllText(Path.Combine(staging, "envelope.json"), envelope, new UTF8Encoding(false));
                bool replacing = Directory.Exists(final);
                if (replacing) Directory.Move(final, old);
                Directory.Move(staging, final);
                if (replacing) Directory.Delete(old, true);
            }
            finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
        }

        internal static void Remove(string root, string name, string version)
        {
            string nameDir = Path.Combine(root, name), doomed = Path.Combine(nameDir, "." + version + ".removing-" + Guid.NewGuid().ToString("N"));
            Directory.Move(Path.Combine(nameDir, version), doomed);
            Directory.Delete(doomed, true);
            if (Directory.GetFileSystemEntries(nameDir).Length == 0) Directory.Delete(nameDir);
        }

        private static void Recover(string root)
        {
            try
            {
                if (!Directory.Exists(root)) return;
                foreach (var nameDir in Directory.GetDirectories(root))
                {
                    foreach (var dir in Directory.GetDirectories(nameDir, ".*"))
                    {
                        try
                        {
                            var leaf = Path.GetFileName(dir);
                            int mark = leaf.LastIndexOf(".old-", StringComparison.Ordinal);
                            var final = mark > 1 ? Path.Combine(nameDir, leaf.Substring(1, mark - 1)) : null;
                            if (final != null && !Directory.Exists(final)) Directory.Move(dir, final);
                            else Directory.Delete(dir, true);
                        }
                        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
        }

        private static string Trim(string path) => path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }
}
