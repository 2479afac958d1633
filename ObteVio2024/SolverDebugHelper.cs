/*
 * When enabled, writes solver requests, responses and cloud wire payloads as numbered JSON files
 * into a per-session temp folder, and prunes old session folders. StartSession must run first:
 * until it sets the session folder, every dump call returns without writing. All three dump kinds
 * share one counter, so file prefixes sort in call order within a session. SolverDebugRetention
 * picks the folders to prune.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio
{
    public static class SolverDebugHelper
    {
        public const bool DefaultEnabled = false;
        /// <summary>
        /// Read without the lock on every call. Turning it off stops further dumps but leaves the
        /// session folder set, so turning it back on writes into that same folder.
        /// </summary>
        public static bool Enabled      = DefaultEnabled;
        public static Action<string> LogMessage = null;

        /// <summary>
        /// Guards the counter increments and StartSession's reset of the counter and folder.
        /// </summary>
        private static readonly object _lock    = new object();
        private static string _sessionFolder    = null;
        private static int    _counter          = 0;

        // Call once at the start of each solve session.
        public static void StartSession()
        {
            if (!Enabled) return;
            lock (_lock)
            {
                _counter = 0;
                // The name has one-second resolution, so two sessions started in the same second
                // share a folder, and the second one restarts the counter at 0.
                string name = System.DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                _sessionFolder = Path.Combine(
                    Path.GetTempPath(), "LeafSolverDebug", name);
                Directory.CreateDirectory(_sessionFolder);
                // Pruning runs after the new folder exists, so the new folder counts toward the
                // kept sessions. A failure while listing or deleting is swallowed, so the session
                // still starts.
                try
                {
                    string root = Path.Combine(Path.GetTempPath(), "LeafSolverDebug");
                    var names = Array.ConvertAll(Directory.GetDirectories(root), Path.GetFileName);
                    foreach (var old in SolverDebugRetention.FoldersToDelete(
                        names, SolverDebugRetention.MaxSessions))
                    {
                        if (string.Equals(old, name, StringComparison.Ordinal)) continue;
                        try { Directory.Delete(Path.Combine(root, old), true); }
                        catch { }
                    }
                }
                catch { }
                LogMessage?.Invoke($"\n[SOLVER DEBUG] Session folder: {_sessionFolder}");
            }
        }

        // Write the pretty-printed request JSON to the session folder and log.
        public static void DumpRequest(string solverType, string groupName, string json)
        {
            if (!Enabled || _sessionFolder == null) return;
            int n;
            // Taking the number under the lock gives each dump its own index across threads. D3
            // pads to three digits, so 7 becomes 007 while 1000 stays 1000.
            lock (_lock) { n = _counter++; }
            string safe = SanitizeFileName(groupName);
            WriteJsonFile($"{n:D3}_{solverType}_req_{safe}.json", json);
        }

        public static void DumpResponse(string solverType, string groupName, string json)
        {
            if (!Enabled || _sessionFolder == null) return;
            string safe = SanitizeFileName(groupName);
            int n;
            lock (_lock) { n = _counter++; }
            WriteJsonFile($"{n:D3}_{solverType}_resp_{safe}.json", json);
        }

        public static void DumpCloudWirePayload(string groupName, string wrappedJson)
        {
            if (!Enabled || _sessionFolder == null) return;
            int n;
            lock (_lock) { n = _counter++; }
            string safe = SanitizeFileName(groupName);
            WriteJsonFile($"{n:D3}_cloud_wire_{safe}.json", wrappedJson);
        }

        private static void WriteJsonFile(string fileName, string json)
        {
            try
            {
                string path = Path.Combine(_sessionFolder, fileName);
                string pretty;
                // Text that is not valid JSON is written unchanged rather than dropped.
                try   { pretty = JToken.Parse(json).ToString(Formatting.Indented); }
                catch { pretty = json; }
                File.WriteAllText(path, pretty);
            }
            catch (Exception ex)
            {
                LogMessage?.Invoke("\n[SOLVER DEBUG] Write failed: " + ex.Message);
            }
        }

        private static string SanitizeFileName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "unknown";
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            // Truncation comes after character replacement, so a long group name keeps only its
            // first 60 characters in the file name.
            if (name.Length > 60) name = name.Substring(0, 60);
            return name;
        }
    }

    /// <summary>
    /// Session-folder retention plan. Keeps the newest sessions and lists the
    /// rest for deletion, picked by name, where newest-first is also
    /// reverse alphabetical order.
    /// </summary>
    public static class SolverDebugRetention
    {
        public const int MaxSessions = 20;

        public static bool IsSessionFolderName(string name)
        {
            // Anchored match of the exact timestamp pattern StartSession uses, so FoldersToDelete
            // never returns a folder with any other name.
            return name != null
                && System.Text.RegularExpressions.Regex.IsMatch(
                    name, @"\A\d{4}-\d{2}-\d{2}_\d{2}-\d{2}-\d{2}\z");
        }

        public static System.Collections.Generic.IReadOnlyList<string> FoldersToDelete(
            System.Collections.Generic.IEnumerable<string> names, int keep)
        {
            if (keep < 0) throw new ArgumentOutOfRangeException("keep");
            if (names == null) return Array.Empty<string>();
            // Filters to session names, drops duplicates, sorts newest first by ordinal order,
            // then skips the first keep. Ordinal order matches time order because every field is
            // zero-padded. With 21 session folders and keep 20, only the oldest is returned; with
            // keep 0, all of them are.
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Skip(
                System.Linq.Enumerable.OrderByDescending(
                    System.Linq.Enumerable.Distinct(
                        System.Linq.Enumerable.Where(names, IsSessionFolderName),
                        System.StringComparer.Ordinal),
                    name => name,
                    System.StringComparer.Ordinal),
                keep));
        }
    }

    /// <summary>
    /// The one-line readout of whether solver debug output is on and where it goes.
    /// </summary>
    public static class SolverDebugStatusText
    {
        public static string Line(bool enabled, string root)
        {
            if (!enabled)
                return "Solver debug is OFF.";
            // The 20 here is literal text and does not follow MaxSessions.
            return "Solver debug is ON for this AutoCAD session. Each solve writes its request"
                + " and response to " + root + ". The newest 20 sessions are kept.";
        }
    }
}
