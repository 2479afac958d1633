using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ObteVio
{
    /// <summary>
    /// Decides whether a TargetInvocationException came from the plugin, by reading the stack-trace
    /// text of the wrapper and of its inner exceptions for an "at Namespace." frame line in one of the
    /// plugin's namespaces, and appends such findings to a size-bounded log file.
    /// </summary>
    public static class TargetInvocationLog
    {
        /// <summary>
        /// The size bound of the log. Above it the file keeps its most recent bytes (the length halved
        /// until it fits), starting at a UTF-8 character boundary.
        /// </summary>
        public const int MaxBytes = 256 * 1024;

        /// <summary>
        /// Serialises appends within this process; FileShare.Read keeps other writers out while the
        /// file is open.
        /// </summary>
        private static readonly object Sync = new object();

        // The namespaces whose frames count as the plugin's own.
        public static readonly string[] PluginNamespacePrefixes =
        {
            "ObteVio.", "ObteVio.", "Test1.",
        };

        /// <summary>
        /// True when either stack-trace string contains a frame line (after trimming whitespace, "at "
        /// followed by the name) that starts with one of the <paramref name="namespacePrefixes"/>.
        /// The match is ordinal and case-sensitive.
        /// </summary>
        public static bool IsPluginOriginated(string innerStackTrace, string invocationStackTrace,
            IReadOnlyList<string> namespacePrefixes)
        {
            // Any failure is read as not plugin-originated, so the check never throws into the
            // handler that called it.
            try
            {
                if (namespacePrefixes == null)
                    return false;
                return HasPluginFrame(innerStackTrace, namespacePrefixes)
                    || HasPluginFrame(invocationStackTrace, namespacePrefixes);
            }
            catch
            {
                return false;
            }
        }

        static bool HasPluginFrame(string trace, IReadOnlyList<string> namespacePrefixes)
        {
            if (string.IsNullOrEmpty(trace))
                return false;
            int inputLength = trace.Length;
            int lineStart = 0;
            while (lineStart < inputLength)
            {
                int lineEnd = lineStart;
                while (lineEnd < inputLength && trace[lineEnd] != '\r' && trace[lineEnd] != '\n')
                    lineEnd++;
                int next = lineEnd;
                // Runs of '\r' and '\n' are skipped together, so "\r\n" and blank lines make no
                // empty frame lines.
                while (next < inputLength && (trace[next] == '\r' || trace[next] == '\n'))
                    next++;
                // Trim whitespace at both ends of the line.
                int contentStart = lineStart;
                while (contentStart < lineEnd && char.IsWhiteSpace(trace[contentStart]))
                    contentStart++;
                int contentEnd = lineEnd;
                while (contentEnd > contentStart && char.IsWhiteSpace(trace[contentEnd - 1]))
                    contentEnd--;
                // "at " then the qualified name starting with a plugin namespace.
                bool frame = false;
                // Only the English "at " prefix is recognised, so localised stack traces find no
                // frame.
                if (contentEnd - contentStart >= 3 && trace[contentStart] == 'a' && trace[contentStart + 1] == 't'
                    && trace[contentStart + 2] == ' ')
                {
                    int qualifiedStart = contentStart + 3;
                    for (int p = 0; p < namespacePrefixes.Count; p++)
                    {
                        string prefix = namespacePrefixes[p];
                        // The length check keeps CompareOrdinal inside the trimmed line, so a
                        // trailing space is not matched as part of a prefix.
                        if (string.IsNullOrEmpty(prefix) || prefix.Length > contentEnd - qualifiedStart)
                            continue;
                        if (string.CompareOrdinal(trace, qualifiedStart, prefix, 0, prefix.Length) == 0)
                        {
                            frame = true;
                            break;
                        }
                    }
                }
                if (frame)
                    return true;
                lineStart = next;
            }
            return false;
        }

        public static bool IsPluginOriginated(Exception inner, System.Reflection.TargetInvocationException invocation,
            IReadOnlyList<string> namespacePrefixes)
        {
            if (inner == null || invocation == null || namespacePrefixes == null)
                return false;
            try
            {
                if (IsPluginOriginated(null, ReadStackTrace(invocation), namespacePrefixes))
                    return true;
                // Follows at most nine exceptions down the inner chain (the given one plus eight
                // inner), which bounds the walk on a very long chain.
                int walked = 0;
                while (inner != null)
                {
                    if (IsPluginOriginated(ReadStackTrace(inner), null, namespacePrefixes))
                        return true;
                    if (walked == 8)
                        break;
                    inner = inner.InnerException;
                    walked++;
                }
            }
            catch
            {
            }
            return false;
        }

        static string ReadStackTrace(Exception exception)
        {
            try
            {
                // Reading StackTrace is guarded because a custom exception type may throw from its
                // override.
                return exception.StackTrace;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// One inspectable record: a UTC timestamp, the installed plugin's version, the inner exception's
        /// type, message, and full trace, then the wrapper's own trace below it.
        /// </summary>
        public static string FormatRecord(string version, Exception inner, System.Reflection.TargetInvocationException invocation)
        {
            // The "O" format in UTC gives sortable timestamps whatever the machine's culture and
            // time zone.
            string moment = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            return moment + " | Plugin version: " + version + Environment.NewLine
                + inner.GetType().FullName + ": " + inner.Message + Environment.NewLine
                + "Inner StackTrace:" + Environment.NewLine + inner.StackTrace + Environment.NewLine
                + "TargetInvocationException StackTrace:" + Environment.NewLine + invocation.StackTrace + Environment.NewLine + Environment.NewLine;
        }

        /// <summary>
        /// Appends one record, creating the file (and its folder) on first use. Above <see cref="MaxBytes"/>
        /// the file is rewritten to its most recent bytes, the kept length halved until it fits.
        /// </summary>
        public static void Append(string path, string version, Exception inner, System.Reflection.TargetInvocationException invocation)
        {
            try
            {
                lock (Sync)
                {
                    byte[] record = Encoding.UTF8.GetBytes(FormatRecord(version, inner, invocation));
                    string folder = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(folder))
                        Directory.CreateDirectory(folder);
                    using (FileStream file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read))
                    {
                        // Writes the record first and trims afterwards, so the newest record is
                        // always among the kept bytes unless it is larger than MaxBytes by itself.
                        file.Seek(0L, SeekOrigin.End);
                        file.Write(record, 0, record.Length);
                        if (file.Length <= MaxBytes)
                            return;
                        // Keep the most recent part: halve the kept length until it fits the bound.
                        long tail = file.Length;
                        // Halving stops at or below the bound. A 300 KiB file keeps its last 150
                        // KiB, not the last 256 KiB.
                        while (tail > MaxBytes)
                            tail /= 2;
                        file.Position = file.Length - tail;
                        // The cast is safe: tail is at most MaxBytes.
                        byte[] kept = new byte[(int)tail];
                        int filled = 0;
                        int read;
                        while (filled < kept.Length && (read = file.Read(kept, filled, kept.Length - filled)) > 0)
                            filled += read;
                        // Skip UTF-8 continuation bytes so the kept bytes start at a character boundary.
                        int skip = 0;
                        while (skip < filled && (kept[skip] & 0xC0) == 0x80)
                            skip++;
                        file.Position = 0L;
                        // Data is copied over the front of the same file, and SetLength then drops
                        // the old rest.
                        file.Write(kept, skip, filled - skip);
                        file.SetLength(filled - skip);
                    }
                }
            }
            catch
            {
                // The log is a best-effort diagnostic aid: a read-only or full disk must not turn into
                // a command failure.
            }
        }
    }
}
