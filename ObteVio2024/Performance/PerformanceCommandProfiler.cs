/*
 * Times commands and keeps the most recent results in a bounded, lock-protected in-memory list for
 * a text report. Measure returns a scope that starts a stopwatch when it is created. When
 * disposed, the scope appends one entry and, for runs of 1500 ms or more, writes a notice to the
 * document's command line. BuildReport copies the list under the lock and formats the copy outside
 * it, so formatting never holds up commands that are finishing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;

namespace ObteVio.Performance
{
    internal static class PerformanceCommandProfiler
    {
        /// <summary>
        /// Only the newest 80 entries are kept; Add drops the older ones.
        /// </summary>
        private const int MaxEntries = 80;
        private const int SlowCommandMilliseconds = 1500;
        private static readonly object SyncRoot = new object();
        private static readonly List<PerformanceCommandProfileEntry> Entries =
            new List<PerformanceCommandProfileEntry>();

        public static IPerformanceCommandProfileScope Measure(
            string commandName,
            Document doc,
            bool bulkDrawingMode)
        {
            return new Scope(commandName, doc, bulkDrawingMode);
        }

        public static string BuildReport()
        {
            List<PerformanceCommandProfileEntry> items;
            lock (SyncRoot)
            {
                items = Entries.ToList();
            }

            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("Leaf Performance Profile");
            sb.AppendLine("------------------------");

            if (items.Count == 0)
            {
                sb.AppendLine("No profiled commands in this session yet.");
                return sb.ToString();
            }

            // The first section lists up to 25 entries, newest first; the second lists up to 10 by
            // elapsed time, so one slow command can appear in both.
            foreach (var entry in items.OrderByDescending(e => e.CompletedAtUtc).Take(25))
            {
                sb.AppendLine(
                    entry.CompletedAtUtc.ToLocalTime().ToString("HH:mm:ss") +
                    "  " + entry.CommandName +
                    "  " + entry.ElapsedMilliseconds.ToString("N0") + " ms" +
                    (entry.BulkDrawingMode ? "  bulk" : "") +
                    (entry.Succeeded ? "" : "  failed"));
            }

            sb.AppendLine();
            sb.AppendLine("Slowest commands:");
            foreach (var entry in items.OrderByDescending(e => e.ElapsedMilliseconds).Take(10))
            {
                sb.AppendLine(
                    "  " + entry.CommandName + ": " +
                    entry.ElapsedMilliseconds.ToString("N0") + " ms at " +
                    entry.CompletedAtUtc.ToLocalTime().ToString("HH:mm:ss"));
            }

            return sb.ToString();
        }

        public static void Clear()
        {
            lock (SyncRoot)
            {
                Entries.Clear();
            }
        }

        /// <summary>
        /// Trims from the front, which holds the oldest entries because Add only appends: adding
        /// the 81st entry removes the one at index 0 and leaves 80.
        /// </summary>
        private static void Add(PerformanceCommandProfileEntry entry)
        {
            lock (SyncRoot)
            {
                Entries.Add(entry);
                if (Entries.Count > MaxEntries)
                    Entries.RemoveRange(0, Entries.Count - MaxEntries);
            }
        }

        private sealed class Scope : IPerformanceCommandProfileScope
        {
            private readonly string _commandName;
            private readonly Document _doc;
            private readonly bool _bulkDrawingMode;
            private readonly Stopwatch _stopwatch;
            private bool _disposed;
            private bool _succeeded = true;

            public Scope(string commandName, Document doc, bool bulkDrawingMode)
            {
                // A null or blank name is recorded as (unknown).
                _commandName = string.IsNullOrWhiteSpace(commandName) ? "(unknown)" : commandName;
                _doc = doc;
                _bulkDrawingMode = bulkDrawingMode;
                _stopwatch = Stopwatch.StartNew();
            }

            public void Succeed()
            {
                _succeeded = true;
            }

            public void Dispose()
            {
                // Only the first Dispose records an entry; later calls return at once, so
                // disposing twice cannot add a duplicate.
                if (_disposed)
                    return;

                _disposed = true;
                _stopwatch.Stop();
                PerformanceCommandProfiler.Add(new PerformanceCommandProfileEntry
                {
                    CommandName = _commandName,
                    CompletedAtUtc = DateTime.UtcNow,
                    ElapsedMilliseconds = _stopwatch.ElapsedMilliseconds,
                    BulkDrawingMode = _bulkDrawingMode,
                    Succeeded = _succeeded
                });

                // The threshold is inclusive, so a command taking exactly 1500 ms is reported. A
                // null document or editor is skipped and write errors are ignored, so the notice
                // cannot break disposal.
                if (_stopwatch.ElapsedMilliseconds >= SlowCommandMilliseconds)
                {
                    try
                    {
                        _doc?.Editor?.WriteMessage(
                            "\n[LeafPerf] " + _commandName + " completed in " +
                            _stopwatch.ElapsedMilliseconds.ToString("N0") + " ms" +
                            (_bulkDrawingMode ? " with bulk drawing mode." : "."));
                    }
                    catch
                    {
                    }
                }
            }
        }
    }

    /// <summary>
    /// One recorded run; CompletedAtUtc is stored in UTC and converted to local time only in the
    /// report.
    /// </summary>
    internal sealed class PerformanceCommandProfileEntry
    {
        public string CommandName { get; set; }
        public DateTime CompletedAtUtc { get; set; }
        public long ElapsedMilliseconds { get; set; }
        public bool BulkDrawingMode { get; set; }
        public bool Succeeded { get; set; }
    }
}
