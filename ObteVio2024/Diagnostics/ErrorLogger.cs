using System;
using System.IO;
using System.Text;

namespace ObteVio.Diagnostics
{
    /// <summary>
    /// Durable on-disk error log for the plugin's command handlers.
    /// The editor transcript is cleared by AutoCAD on the next command, so a summary
    /// there alone makes it impossible to see what went wrong after the fact.
    /// Each exception is written to <c>branch-error.log</c> in the user's <c>%TEMP%</c>
    /// directory, so the log path never depends on the DLL directory and stays writable
    /// even if the DLL is deployed to a read-only location.
    /// </summary>
    public static class ErrorLogger
    {
        /// <summary>
        /// Once the file passes 512 KB it is cut back to the newest 256 KB. That leaves headroom,
        /// so a trim happens only about every 256 KB of new entries.
        /// </summary>
        private const long TrimTriggerBytes = 512 * 1024;       // 512 KB
        private const long TrimTargetBytes  = 256 * 1024;       // 256 KB - latest entries kept

        /// <summary>
        /// Write the full exception (with inner chain) to the on-disk log and return a
        /// short editor summary suitable for <c>_Editor.WriteMessage</c>. The return
        /// string always begins with a leading newline so the summary does NOT merge
        /// onto the user's trailing <c>Command:</c> prompt in the AutoCAD command line.
        /// If the log write itself fails (e.g. <c>%TEMP%</c> is read-only), the in-memory
        /// summary still ships so the user sees that something went wrong even though
        /// the on-disk log doesn't exist.
        /// </summary>
        public static string LogAndSummarize(Exception ex, string context)
        {
            // A null exception is not logged; it only returns a summary, and that summary still
            // points at the log file.
            if (ex == null)
                return "\nError: (no exception detail available). See %TEMP%\\branch-error.log for details.";
            // Resolved outside the try, so a failure in Path.GetTempPath propagates instead of
            // being swallowed.
            string logPath = GetLogPath();
            try
            {
                string entry = FormatEntry(ex, context);
                Append(logPath, entry);
            }
            catch { /* If logging itself fails (read-only %TEMP%, etc.) the summary still ships. */ }

            // Keep the editor line short - it's a pointer to the on-disk log, not a dump.
            return "\nError: " + Sanitize(ex.Message) + " - details in %TEMP%\\branch-error.log";
        }

        public static string GetLogPath()
        {
            return Path.Combine(Path.GetTempPath(), "branch-error.log");
        }

        private static string FormatEntry(Exception ex, string context)
        {
            var sb = new StringBuilder();
            sb.AppendLine("---");
            // UTC in round-trip "O" format, so entries written from different time zones still
            // sort and compare correctly.
            sb.Append("timestamp=").AppendLine(DateTime.UtcNow.ToString("O"));
            sb.Append("context=").AppendLine(context ?? "(unspecified)");
            sb.Append("type=").AppendLine(ex.GetType().FullName);
            sb.Append("message=").AppendLine(ex.Message);
            if (!string.IsNullOrEmpty(ex.StackTrace))
            {
                sb.AppendLine("stack=");
                sb.AppendLine(ex.StackTrace);
            }
            // Walk the inner-exception chain explicitly; the actual cause may sit several
            // levels deep, and a single ToString() only shows the outer header.
            int depth = 0;
            Exception inner = ex.InnerException;
            // Capped at 10 levels so a cyclic or very deep inner chain cannot make the entry grow
            // without bound.
            while (inner != null && depth < 10)
            {
                sb.Append("inner[").Append(depth).Append("]type=").AppendLine(inner.GetType().FullName);
                sb.Append("inner[").Append(depth).Append("]message=").AppendLine(inner.Message);
                if (!string.IsNullOrEmpty(inner.StackTrace))
                {
                    sb.Append("inner[").Append(depth).AppendLine("]stack=");
                    sb.AppendLine(inner.StackTrace);
                }
                inner = inner.InnerException;
                depth++;
            }
            return sb.ToString();
        }

        // Serialized across threads: concurrent appends to the same path could otherwise
        // leave the log file with torn lines or a half-written entry.
        private static readonly object s_fileLock = new object();

        private static void Append(string path, string entry)
        {
            lock (s_fileLock)
            {
                // The entry is appended before any trim, so a failed trim never loses the new
                // entry.
                File.AppendAllText(path, entry);
                // Trim only when the file is past the threshold. This keeps
                // the worst-case log size bounded (~512 KB + one entry) without
                // rewriting on every call.
                try
                {
                    var fi = new FileInfo(path);
                    if (fi.Exists && fi.Length > TrimTriggerBytes)
                    {
                        var bytes = File.ReadAllBytes(path);
                        // The cut is by bytes, not lines, so the kept tail can start mid-entry or
                        // mid-UTF-8 character. Readers should resync on the next "---" marker.
                        int keep = (int)Math.Min(bytes.Length, TrimTargetBytes);
                        int start = bytes.Length - keep;
                        File.WriteAllBytes(path, Slice(bytes, start, keep));
                    }
                }
                catch { /* Trim is a courtesy - never let it mask the actual entry we already wrote. */ }
            }
        }

        private static byte[] Slice(byte[] src, int start, int len)
        {
            var dst = new byte[len];
            Buffer.BlockCopy(src, start, dst, 0, len);
            return dst;
        }

        private static string Sanitize(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "(no message)";
            // AutoCAD editor strings must not contain CR/LF; collapse newlines to spaces and trim long messages.
            var sb = new StringBuilder(raw.Length);
            foreach (var ch in raw)
            {
                // Any other control character below 32 is dropped outright rather than replaced
                // with a space.
                if (ch == '\r' || ch == '\n' || ch == '\t') sb.Append(' ');
                else if (ch >= 32) sb.Append(ch);
            }
            var trimmed = sb.ToString().Trim();
            // The cap is 200 characters, plus an ellipsis when the message is cut.
            return trimmed.Length > 200 ? trimmed.Substring(0, 200) + "…" : trimmed;
        }
    }
}
