/*
 * Appends one-line key=value records to a log in the temp directory: state snapshots from LogState
 * and flush markers from FlushMarker. Both public writers swallow every exception, so logging
 * never changes the caller's outcome. Each record opens the file in append mode under a shared
 * lock, writes through and flushes to disk, so a line already written survives a later crash. Text
 * fields are flattened to one line and capped in length.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace ObteVio.Diagnostics
{
    public static class Step4OptimizationForensics
    {
        private const string LogFileName = "branch-step4-optimization-forensics.log";
        private static readonly object s_fileLock = new object();

        public static string GetLogPath()
        {
            return Path.Combine(Path.GetTempPath(), LogFileName);
        }

        public static void LogState(
            string eventName,
            int currentInverterCount,
            int stringsAssigned,
            int stringsRemaining,
            int stringsPerInverter,
            int totalStrings,
            long elapsedMs,
            string detail = null)
        {
            try
            {
                AppendLine(FormatStateLine(
                    eventName,
                    currentInverterCount,
                    stringsAssigned,
                    stringsRemaining,
                    stringsPerInverter,
                    totalStrings,
                    elapsedMs,
                    detail));
            }
            catch
            {
                // Forensics must never alter Step 4 behavior or hide the original watchdog throw.
            }
        }

        public static void FlushMarker(string reason)
        {
            try
            {
                // The reason is capped at 300 characters; a null reason leaves reason= empty.
                AppendLine(string.Format(
                    CultureInfo.InvariantCulture,
                    "timestamp={0} event=flush reason={1}",
                    DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                    Sanitize(reason, 300)));
            }
            catch { }
        }

        internal static string FormatStateLine(
            string eventName,
            int currentInverterCount,
            int stringsAssigned,
            int stringsRemaining,
            int stringsPerInverter,
            int totalStrings,
            long elapsedMs,
            string detail)
        {
            // Blank detail drops the field altogether; otherwise the leading space separates it
            // from elapsed_ms.
            string detailText = string.IsNullOrWhiteSpace(detail) ? string.Empty : " detail=" + Sanitize(detail, 500);
            // InvariantCulture keeps numbers and the round-trip UTC timestamp in one format
            // whatever the user's locale, so lines can be parsed alike.
            return string.Format(
                CultureInfo.InvariantCulture,
                "timestamp={0} event={1} current_inverter_count={2} strings_assigned={3} strings_remaining={4} strings_per_inverter={5} total_strings={6} elapsed_ms={7}{8}",
                DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                Sanitize(eventName, 120),
                currentInverterCount,
                stringsAssigned,
                stringsRemaining,
                stringsPerInverter,
                totalStrings,
                elapsedMs,
                detailText);
        }

        private static void AppendLine(string line)
        {
            string path = GetLogPath();
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                // Runs outside the lock and does nothing when the directory already exists.
                Directory.CreateDirectory(dir);
            }
            lock (s_fileLock)
            {
                // FileShare.ReadWrite lets another process read or tail the log while this write
                // holds it open.
                using (var stream = new FileStream(
                    path,
                    FileMode.Append,
                    FileAccess.Write,
                    FileShare.ReadWrite,
                    4096,
                    FileOptions.WriteThrough))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                {
                    writer.WriteLine(line);
                    writer.Flush();
                    // Flush(true) also asks the operating system to write its own buffers to disk,
                    // not just the stream's.
                    stream.Flush(true);
                }
            }
        }

        /// <summary>
        /// CR, LF and tab become spaces, other control characters are dropped, then the text is
        /// trimmed; past maxLength it is cut and "..." added, so a 130-character event name yields
        /// 120 characters plus "...".
        /// </summary>
        private static string Sanitize(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            var sb = new StringBuilder(value.Length);
            foreach (char ch in value)
            {
                if (ch == '\r' || ch == '\n' || ch == '\t') sb.Append(' ');
                else if (ch >= 32) sb.Append(ch);
            }
            string trimmed = sb.ToString().Trim();
            return trimmed.Length > maxLength ? trimmed.Substring(0, maxLength) + "..." : trimmed;
        }
    }
}
