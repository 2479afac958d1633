using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ObteVio.TestHost
{
    /// <summary>One indexed WinForms element (a control or a ListView row), as UiIndexCollector saw it.</summary>
    internal sealed class UiElement
    {
        internal UiElement(string id, string root, string rootTitle, string path, string name, string field, string type, string text,
            int x, int y, int width, int height, bool enabled, bool visible, bool actionable, int row, string parentId)
        {
            Id = id; Root = root; RootTitle = rootTitle; Path = path; Name = name; Field = field; Type = type; Text = text;
            X = x; Y = y; Width = width; Height = height; Enabled = enabled; Visible = visible; Actionable = actionable; Row = row; ParentId = parentId;
        }
        internal string Id { get; }
        internal string Root { get; }
        internal string RootTitle { get; }
        internal string Path { get; }
        internal string Name { get; }
        internal string Field { get; }
        internal string Type { get; }
        internal string Text { get; }
        internal int X { get; }
        internal int Y { get; }
        internal int Width { get; }
        internal int Height { get; }
        internal bool Enabled { get; }
        internal bool Visible { get; }
        internal bool Actionable { get; }
        /// <summary>The row index of a ListView item, -1 for a control.</summary>
        internal int Row { get; }
        internal string ParentId { get; }
    }

    /// <summary>A published, immutable index: readers on the pipe threads see one whole snapshot.</summary>
    internal sealed class UiIndexSnapshot
    {
        internal static readonly UiIndexSnapshot Empty = new UiIndexSnapshot(0, new string[0], new UiElement[0], false, 0);
        internal UiIndexSnapshot(long version, string[] roots, IReadOnlyList<UiElement> elements, bool complete, long timestamp)
        {
            Version = version; Roots = roots; Elements = elements; Complete = complete; Timestamp = timestamp;
        }
        internal long Version { get; }
        internal string[] Roots { get; }
        internal IReadOnlyList<UiElement> Elements { get; }
        /// <summary>False while some root is dirty, i.e. the index may lag the screen.</summary>
        internal bool Complete { get; }
        internal long Timestamp { get; }
    }

    /// <summary>
    /// The dirty set the collector works through on the UI thread, and the snapshot it publishes.
    /// Dirtying and taking happen on the UI thread; Current is read from any thread.
    /// </summary>
    internal sealed class UiIndexState
    {
        private readonly object _gate = new object();
        private readonly HashSet<string> _dirty = new HashSet<string>(StringComparer.Ordinal);
        private bool _allDirty = true;
        private UiIndexSnapshot _current = UiIndexSnapshot.Empty;

        internal UiIndexSnapshot Current => Volatile.Read(ref _current);
        internal int DirtyCount { get { lock (_gate) return _dirty.Count; } }
        internal bool AllDirty { get { lock (_gate) return _allDirty; } }

        /// <summary>Marks one root for re-collection; a null name marks every root.</summary>
        internal void MarkDirty(string root)
        {
            lock (_gate) { if (root == null) _allDirty = true; else _dirty.Add(root); }
        }

        /// <summary>Takes the dirty roots (all flag included), clearing them; false when nothing is dirty.</summary>
        internal bool TakeDirty(out IList<string> names, out bool all)
        {
            lock (_gate)
            {
                names = _dirty.ToList(); all = _allDirty;
                _dirty.Clear(); _allDirty = false;
                return names.Count > 0 || all;
            }
        }

        internal void Publish(IEnumerable<UiElement> elements, IEnumerable<string> roots, bool complete, long timestamp)
        {
            var previous = Current;
            Volatile.Write(ref _current, new UiIndexSnapshot(previous.Version + 1, roots.ToArray(), elements.ToList().AsReadOnly(), complete, timestamp));
        }
    }

    internal static class UiRootTitle
    {
        /// <summary>The native root window's title when it has one (a palette hosted in AutoCAD's frame), else the control's own text.</summary>
        internal static string Choose(string hostWindowTitle, string controlText) =>
            !string.IsNullOrWhiteSpace(hostWindowTitle) ? hostWindowTitle : controlText ?? "";
    }

    /// <summary>Filters of ui_find / ui_list / ui_wait; null filters match everything.</summary>
    internal sealed class UiQuery
    {
        internal string Root { get; set; }
        internal string Name { get; set; }
        internal string Text { get; set; }
        internal string Field { get; set; }
        internal string Type { get; set; }
        internal bool ActionableOnly { get; set; }
        internal bool VisibleOnly { get; set; }
        /// <summary>When 0 or more, only the match at this position is returned.</summary>
        internal int Index { get; set; }
        internal int Limit { get; set; }
    }

    internal sealed class UiQueryResult
    {
        internal UiIndexSnapshot Snapshot;
        internal int Total;
        internal List<UiElement> Matches;
        internal double AgeMs;
    }

    internal static class UiIndexQuery
    {
        internal static UiQueryResult Find(UiIndexSnapshot snapshot, UiQuery query, long nowTimestamp, long frequency)
        {
            Func<string, string, bool> same = (a, b) => b == null || string.Equals((a ?? "").Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
            var matches = snapshot.Elements.Where(e => same(e.Root, query.Root) && same(e.Name, query.Name) && same(e.Text, query.Text)
                && same(e.Field, query.Field) && same(e.Type, query.Type)
                && (!query.ActionableOnly || (e.Actionable && e.Enabled)) && (!query.VisibleOnly || e.Visible)).ToList();
            int total = matches.Count;
            if (query.Index >= 0) matches = matches.Skip(query.Index).Take(1).ToList();
            matches = matches.Take(Math.Max(0, query.Limit)).ToList();
            double age = snapshot.Timestamp == 0 ? -1 : (nowTimestamp - snapshot.Timestamp) * 1000.0 / frequency;
            return new UiQueryResult { Snapshot = snapshot, Total = total, Matches = matches, AgeMs = age };
        }
    }

    public partial class BTHostEntry
    {
        private static object UiQueryWire(UiQueryResult r) => new
        {
            version = r.Snapshot.Version,
            complete = r.Snapshot.Complete,
            age_ms = Math.Round(r.AgeMs, 1),
            roots = r.Snapshot.Roots,
            total = r.Total,
            elements = r.Matches.Select(e => new
            {
                id = e.Id, root = e.Root, root_title = e.RootTitle, path = e.Path, name = e.Name, field = e.Field, type = e.Type, text = e.Text,
                rect = new[] { e.X, e.Y, e.Width, e.Height }, enabled = e.Enabled, visible = e.Visible, actionable = e.Actionable,
                row = e.Row, parent = e.ParentId
            }).ToArray()
        };

        /// <summary>Polls the index until the query matches (timeout_ms, default 5000); a miss throws TimeoutException.</summary>
        private static async Task<object> WaitUiIndexAsync(JObject args)
        {
            int timeoutMs = args.Value<int?>("timeout_ms") ?? 5000;
            var query = ReadUiQuery(args, list: false);
            var clock = Stopwatch.StartNew();
            while (true)
            {
                var found = UiIndexQuery.Find(UiIndexCollector.State.Current, query, Stopwatch.GetTimestamp(), Stopwatch.Frequency);
                if (found.Matches.Count > 0) return UiQueryWire(found);
                if (clock.ElapsedMilliseconds >= timeoutMs) throw new TimeoutException("ui_wait: nothing matched within " + timeoutMs + " ms");
                await Task.Delay(100).ConfigureAwait(false);
            }
        }
    }
}
