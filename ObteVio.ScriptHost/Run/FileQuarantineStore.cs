/*
 * Marks a package as quarantined by writing one JSON file named after its digest in a fixed
 * directory; whether that file exists is the only test. Quarantine writes the record to a uniquely
 * named temporary file, then moves it onto the final name or replaces the existing file. The final
 * file is therefore never written in place. Repeated calls for the same digest overwrite the
 * record with the newer reason and time.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio.ScriptHost.Run
{
    /// <summary>Crash-safe, package-digest keyed quarantine records.</summary>
    public sealed class FileQuarantineStore : IQuarantineStore
    {
        private readonly string directory;

        public FileQuarantineStore(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory))
                throw new ArgumentException("Directory is required.", nameof(directory));
            this.directory = Path.GetFullPath(directory);
            Directory.CreateDirectory(this.directory);
        }

        internal static void ValidateDigest(string packageDigest)
        {
            // The anchored pattern accepts exactly 64 characters from 0-9a-f, so uppercase
            // letters, whitespace or a trailing newline fail. The digest also cannot add path
            // characters to the file name.
            if (packageDigest == null || !Regex.IsMatch(packageDigest, "\\A[0-9a-f]{64}\\z"))
                throw new ArgumentException("Package digest must be 64 lowercase hexadecimal characters.", nameof(packageDigest));
        }

        public bool IsQuarantined(string packageDigest)
        {
            ValidateDigest(packageDigest);
            return File.Exists(Path.Combine(directory, packageDigest + ".quarantine.json"));
        }

        public void Quarantine(string packageDigest, string reason)
        {
            ValidateDigest(packageDigest);
            if (reason == null) throw new ArgumentNullException(nameof(reason));
            // Recreated here in case the directory was removed after construction.
            Directory.CreateDirectory(directory);
            string destination = Path.Combine(directory, packageDigest + ".quarantine.json");
            string temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
            // Reasons longer than 500 characters are cut to their first 500; the time is UTC in
            // round-trip format.
            var record = new JObject
            {
                ["package_digest"] = packageDigest,
                ["reason"] = reason.Length <= 500 ? reason : reason.Substring(0, 500),
                ["at"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            };
            try
            {
                File.WriteAllText(temporary, record.ToString(Formatting.None), new UTF8Encoding(false));
                if (File.Exists(destination)) File.Replace(temporary, destination, null);
                else
                {
                    // A concurrent writer may create the final file after the check.
                    try { File.Move(temporary, destination); }
                    catch (IOException) when (File.Exists(destination)) { File.Replace(temporary, destination, null); }
                }
            }
            finally
            {
                // Removes the temporary file only when the write, move or replace did not consume
                // it.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
    }
}
