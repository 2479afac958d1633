using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace ObteVio.WebBridge
{
    /// <summary>
    /// A pipe endpoint advertised by a host in one of its "pipe-ready" sentinel files.
    /// </summary>
    public sealed class BridgeHostEndpoint
    {
        public BridgeHostEndpoint(string hostVersion, string pipeName, int hostProcessId, DateTimeOffset writtenAt, string readySentinelPath)
        {
            HostVersion = hostVersion ?? throw new ArgumentNullException(nameof(hostVersion));
            PipeName = pipeName ?? throw new ArgumentNullException(nameof(pipeName));
            HostProcessId = hostProcessId;
            WrittenAt = writtenAt;
            ReadySentinelPath = readySentinelPath ?? throw new ArgumentNullException(nameof(readySentinelPath));
        }

        public string HostVersion { get; }
        public string PipeName { get; }
        public int HostProcessId { get; }
        public DateTimeOffset WrittenAt { get; }
        public string ReadySentinelPath { get; }
    }

    /// <summary>
    /// Host liveness, not inference: can a client open the pipe name right now?
    /// </summary>
    /// <remarks>
    /// WaitNamedPipe returns true while a server instance is available, and after the
    /// timeout ERROR_SEM_TIMEOUT means every instance is busy, so the pipe still exists.
    /// </remarks>
    public static class BridgeHostEndpointProbe
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool WaitNamedPipe(string name, int timeout);

        /// <summary>
        /// Win32 ERROR_SEM_TIMEOUT.
        /// </summary>
        private const int ErrorSemTimeout = 121;

        // A one-millisecond wait rather than zero, so a moment between two accepts on the
        // server side is not mistaken for a missing pipe.
        private const int NmpwaitNowait = 1;

        /// <summary>Per-user directory of sentinels.</summary>
        public static string DefaultSentinelDirectory
        {
            get
            {
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(appData, "BranchTestHost");
            }
        }

        /// <summary>
        /// The serving endpoint for <paramref name="processId"/>, or null when none exists.
        /// </summary>
        public static BridgeHostEndpoint FindForProcess(int processId, string sentinelDirectory = null)
        {
            string directory = string.IsNullOrWhiteSpace(sentinelDirectory)
                ? DefaultSentinelDirectory
                : sentinelDirectory;
            // A missing directory means no host has written a sentinel, so the result is null and
            // not an error.
            if (!Directory.Exists(directory))
                return null;

            string[] candidates;
            try { candidates = Directory.GetFiles(directory, "pipe-ready-*.txt"); }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }

            // Sentinels are matched by process id; a stale sentinel whose pipe no longer answers
            // is skipped, and the next one is tried.
            foreach (var path in candidates)
            {
                var endpoint = TryParse(path);
                if (endpoint == null || endpoint.HostProcessId != processId)
                    continue;
                if (PipeIsServing(endpoint.PipeName))
                    return endpoint;
            }
            return null;
        }

        private static bool PipeIsServing(string pipeName)
        {
            try
            {
                // The Win32 API takes the full local pipe path, so the bare name gets the
                // \\.\pipe\ prefix.
                if (WaitNamedPipe(@"\\.\pipe\" + pipeName, NmpwaitNowait))
                    return true;
                // Every instance busy = still serving; anything else means the pipe is not there.
                return Marshal.GetLastWin32Error() == ErrorSemTimeout;
            }
            catch (Exception)
            {
                // A failure in the interop call is treated as not serving.
                return false;
            }
        }

        /// <summary>Folds every IO/format failure into null.</summary>
        private static BridgeHostEndpoint TryParse(string path)
        {
            string content;
            try { content = File.ReadAllText(path); }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }

            // Format: version, pipe name, process id and write time, separated by tabs; any fields
            // after the fourth are ignored.
            var fields = content.Split('\t');
            if (fields.Length < 4) return null;
            var version = fields[0].Trim();
            var pipe = fields[1].Trim();
            if (version.Length == 0 || pipe.Length == 0) return null;
            if (!int.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int processId))
                return null;
            // RoundtripKind keeps the offset that the host wrote.
            if (!DateTimeOffset.TryParse(fields[3], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var writtenAt))
                return null;

            return new BridgeHostEndpoint(version, pipe, processId, writtenAt, path);
        }
    }
}
