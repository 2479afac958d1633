/*
 * Keeps a searchable index of the Windows Forms controls in this process and can act on them by
 * id. Discover finds the root windows, and Hook subscribes to change events across each root's
 * tree; every change marks the owning root dirty through State. OnIdle, which runs on
 * Application.Idle and on a 100 ms timer, takes the dirty set and advances each root's lazy Walk
 * in time slices of about 10 ms. Only a finished walk replaces that root's entries, and then all
 * roots are published together with a map from id to weak reference. Click resolves ids through
 * that map and queues the action with BeginInvoke. Start must run first, because only its timers
 * and handlers drive the rest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace ObteVio.TestHost
{
    internal static class UiIndexCollector
    {
        /// <summary>
        /// The shared index state: OnIdle drains its dirty set and publishes snapshots into it,
        /// change events mark roots dirty in it, and Stats reads the current snapshot from it.
        /// </summary>
        internal static UiIndexState State { get; } = new UiIndexState();

        private const uint GA_ROOT = 2;
        /// <summary>
        /// Each root control maps to its walk and entry state. Discover adds and removes the keys,
        /// and OnIdle walks and publishes only the roots listed here.
        /// </summary>
        private static readonly Dictionary<Control, RootInfo> Roots = new Dictionary<Control, RootInfo>();
        /// <summary>
        /// Holds the controls whose events are already subscribed, so revisiting a subtree adds no
        /// duplicate handlers. A control is removed from the set when it is disposed.
        /// </summary>
        private static readonly HashSet<Control> Hooked = new HashSet<Control>();
        /// <summary>
        /// Replaced as a whole after each collection, so Click can resolve only ids from the latest
        /// publish. The weak references do not keep closed controls alive.
        /// </summary>
        private static Dictionary<string, WeakReference> _targets = new Dictionary<string, WeakReference>();
        /// <summary>
        /// Gives each object a number that stays the same while it lives. Ids include this number,
        /// so a new control created at the same path gets a different id.
        /// </summary>
        private static readonly ConditionalWeakTable<object, Identity> Identities = new ConditionalWeakTable<object, Identity>();
        /// <summary>
        /// Reflection results cached per root type, because FieldNames is called at the start of
        /// every walk.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> Fields = new Dictionary<Type, FieldInfo[]>();
        private static Func<Control> _paletteRoot;
        private static Timer _timer, _flushTimer;
        private static long _generation, _lastTurn, _collections;
        private static double _lastCollectMs;
        private static int _hookedCount, _tick;
        /// <summary>
        /// Stops OnIdle from running again while a collection is already in progress.
        /// </summary>
        private static bool _collecting;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int GetWindowTextLengthW(IntPtr hwnd);
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int GetWindowTextW(IntPtr hwnd, StringBuilder text, int maxCount);

        // Walk to the native root window and read its own title.
        private static string HostWindowTitle(Control control)
        {
            // GA_ROOT climbs to the top-level native window, so a control hosted inside another
            // window reports the outer window's title. Any failure gives null instead of an
            // exception.
            try
            {
                if (control == null || control.IsDisposed || !control.IsHandleCreated)
                    return null;
                var root = GetAncestor(control.Handle, GA_ROOT);
                if (root == IntPtr.Zero)
                    return null;
                int len = GetWindowTextLengthW(root);
                // One extra slot leaves room for the terminating null, so a title of len
                // characters is not cut short.
                var title = new StringBuilder(len + 1);
                GetWindowTextW(root, title, title.Capacity);
                return title.ToString();
            }
            catch
            {
                return null;
            }
        }

        internal static Action<string> Log { get; set; }

        internal static void Start(Func<Control> paletteRoot)
        {
            // A second call does nothing, so handlers and timers are created only once.
            if (_timer != null) return;
            _paletteRoot = paletteRoot;
            Discover();
            Application.Idle += OnIdle;
            _timer = new Timer { Interval = 500 };
            // Every 500 ms the roots are found again. Every fourth tick, about every 2 s, all
            // visible roots are marked dirty, so changes that raise none of the hooked events
            // still reach the index.
            _timer.Tick += (a, b) =>
            {
                Discover();
                if (++_tick % 4 == 0)
                    foreach (var r in Roots.Values)
                        if (r.Control.Visible) Dirty(r);
            };
            _timer.Start();
            // Runs collection turns even when no Idle event arrives, so a walk split into slices
            // keeps moving.
            _flushTimer = new Timer { Interval = 100 };
            _flushTimer.Tick += OnIdle;
            _flushTimer.Start();
        }
        /// <summary>
        /// GetValue creates the Identity the first time it sees an object and raises the global
        /// counter. The first object seen gets 1 and the next gets 2, and each later lookup of the
        /// same object returns its first number.
        /// </summary>
        private static long Generation(object target) => Identities.GetValue(target, _ => new Identity { Generation = ++_generation }).Generation;
        private static void Dirty(RootInfo root) { root.Revision++; State.MarkDirty(root.Name); }
        /// <summary>
        /// Climbs through the parents until it reaches a root and marks that root dirty. A control
        /// outside every root changes nothing.
        /// </summary>
        private static void Changed(Control control)
        {
            var c = control;
            while (c != null)
            {
                RootInfo root;
                if (Roots.TryGetValue(c, out root)) { Dirty(root); return; }
                c = c.Parent;
            }
        }
        /// <summary>
        /// Events are subscribed once per control, but the children are visited on every call, so
        /// controls added later are still reached. A child added through ControlAdded starts again
        /// at depth 0.
        /// </summary>
        private static void Hook(Control control, int depth)
        {
            if (control.IsDisposed || depth > 12) return;
            Generation(control);
            if (Hooked.Add(control))
            {
                // Written with Volatile so that Stats reads an up-to-date count.
                Volatile.Write(ref _hookedCount, Hooked.Count);
                EventHandler changed = (a, b) => Changed(control);
                control.ControlAdded += (sender, e) => { Hook(e.Control, 0); Changed(control); };
                control.ControlRemoved += (a, b) => Changed(control);
                control.VisibleChanged += changed;
                control.EnabledChanged += changed;
                control.TextChanged += changed;
                control.LocationChanged += changed;
                control.SizeChanged += changed;
                control.HandleCreated += changed;
                control.HandleDestroyed += changed;
                // Removing the control from Hooked lets the set shrink as controls are disposed.
                control.Disposed += (a, b) => { Changed(control); Hooked.Remove(control); Volatile.Write(ref _hookedCount, Hooked.Count); };
                var form = control as Form;
                if (form != null) { form.Shown += changed; form.FormClosed += (a, b) => Changed(control); form.Move += changed; form.Resize += changed; }
                var list = control as ListView;
                if (list != null) list.ItemSelectionChanged += (a, b) => Changed(control);
            }
            foreach (Control child in control.Controls) Hook(child, depth + 1);
        }
        /// <summary>
        /// Builds the current set of roots: the palette root named "palette", and each open form
        /// named by its type name. Roots that are gone are dropped, and new ones are hooked and
        /// marked dirty.
        /// </summary>
        private static void Discover()
        {
            var found = new Dictionary<Control, string>();
            var pal = _paletteRoot();
            if (pal != null && !pal.IsDisposed) found[pal] = "palette";
            // The palette is skipped here if it is also a form, so it is not registered twice.
            foreach (Form f in Application.OpenForms)
                if (!f.IsDisposed && f != pal) found[f] = f.GetType().Name;
            // Removed roots keep their event hooks; only their index state is dropped.
            foreach (var gone in Roots.Keys.Where(c => !found.ContainsKey(c)).ToArray())
            {
                var oldRoot = Roots[gone];
                // A walk that was still in progress for a closed root is disposed.
                if (oldRoot.Walk != null) oldRoot.Walk.Dispose();
                Roots.Remove(gone);
                // Marking the old name dirty makes the next OnIdle turn publish, which leaves out
                // the removed root's entries.
                State.MarkDirty(oldRoot.Name);
            }
            foreach (var pair in found)
                if (!Roots.ContainsKey(pair.Key))
                { var info = new RootInfo { Control = pair.Key, Name = pair.Value }; Roots.Add(pair.Key, info); Hook(pair.Key, 0); Dirty(info); }
        }
        /// <summary>
        /// Maps controls to the names of the non-public instance fields that hold them, on the
        /// root's type and its base types up to Control. If two fields hold the same control, the
        /// first one read keeps its name.
        /// </summary>
        private static Dictionary<Control, string> FieldNames(Control root)
        {
            FieldInfo[] fields;
            var type = root.GetType();
            if (!Fields.TryGetValue(type, out fields))
            {
                var controlFields = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(Control); t = t.BaseType)
                    controlFields.AddRange(t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic)
                        .Where(f => typeof(Control).IsAssignableFrom(f.FieldType)));
                fields = controlFields.ToArray();
                Fields.Add(type, fields);
            }
            var names = new Dictionary<Control, string>();
            foreach (var f in fields)
            {
                var c = f.GetValue(root) as Control;
                if (c != null && !names.ContainsKey(c)) names.Add(c, f.Name);
            }
            return names;
        }
        /// <summary>
        /// Only sets a flag on the published element. Click acts on a narrower set of types.
        /// </summary>
        private static bool IsActionable(Control control)
        {
            // A plain Label, PictureBox or bare UserControl is not actionable.
            return control is Button || control is CheckBox || control is RadioButton ||
                control is ComboBox || control is TextBox || control is NumericUpDown ||
                control is LinkLabel || control is TrackBar || control is TabPage;
        }
        /// <summary>
        /// The control counts as visible only if it and every one of its ancestors has Visible set
        /// to true.
        /// </summary>
        private static bool IsVisible(Control control)
        {
            if (control == null) return false;
            for (var c = control; c != null; c = c.Parent)
                if (!c.Visible) return false;
            return true;
        }
        /// <summary>
        /// True when the control or one of its ancestors is a current root that is not disposed.
        /// Click uses this to refuse controls whose window has left the index.
        /// </summary>
        private static bool InLiveRoot(Control control)
        {
            for (var c = control; c != null; c = c.Parent)
                if (Roots.ContainsKey(c) && !c.IsDisposed) return true;
            return false;
        }
        /// <summary>
        /// A lazy iterator that yields entries depth first, each parent before its children, so
        /// OnIdle can stop after any entry. A control without a handle, or deeper than 12 levels,
        /// is skipped together with its subtree.
        /// </summary>
        private static IEnumerable<Entry> Walk(RootInfo root, Control control, string parentPath, string parentId, int depth, Dictionary<Control, string> fields, string rootTitle)
        {
            if (depth > 12 || control.IsDisposed)
                yield break;
            if (!control.IsHandleCreated)
                yield break;
            string fieldName;
            fields.TryGetValue(control, out fieldName);
            // The path segment is the control's Name, or else its field name, or else its type
            // name. For example, an unnamed field okButton under a panel named "main" in root
            // "palette" gives path "main/okButton" and an id like "palette:main/okButton:7".
            var seg = string.IsNullOrEmpty(control.Name) ? fieldName ?? control.GetType().Name : control.Name;
            var path = parentPath.Length == 0 ? seg : parentPath + "/" + seg;
            var id = root.Name + ":" + path + ":" + Generation(control);
            var rect = control.RectangleToScreen(control.ClientRectangle);
            bool elementVisible = IsVisible(control);
            var tabPage = control as TabPage;
            var tabs = control.Parent as TabControl;
            // A TabPage is reported by the rectangle of its tab header and by the visibility of
            // its TabControl, because an unselected page is hidden while its header can still be
            // clicked.
            if (tabPage != null && tabs != null)
            {
                rect = tabs.RectangleToScreen(tabs.GetTabRect(tabs.TabPages.IndexOf(tabPage)));
                elementVisible = IsVisible(tabs);
            }
            yield return new Entry
            {
                Element = new UiElement(id, root.Name, rootTitle, path, control.Name, fieldName, control.GetType().Name, control.Text,
                    rect.Left, rect.Top, rect.Width, rect.Height, control.Enabled, elementVisible, IsActionable(control), -1, parentId),
                Target = new WeakReference(control)
            };
            // Each ListView row becomes its own entry, with path "row[i]", its index, and the
            // list's id as parent. It uses the list's Enabled value and visibility.
            var list = control as ListView;
            if (list != null)
                for (var i = 0; i < list.Items.Count; i++)
                {
                    var item = list.Items[i];
                    var rowPath = path + "/row[" + i + "]";
                    var rowId = root.Name + ":" + rowPath + ":" + Generation(item);
                    var rr = list.RectangleToScreen(item.Bounds);
                    yield return new Entry
                    {
                        Element = new UiElement(rowId, root.Name, rootTitle, rowPath, item.Name, null,
                            "ListViewItem", item.Text, rr.Left, rr.Top, rr.Width, rr.Height, list.Enabled, elementVisible, true, i, id),
                        Target = new WeakReference(item)
                    };
                }
            // Nested iterators pass the children's entries up through every level.
            foreach (Control child in control.Controls)
                foreach (var e in Walk(root, child, path, id, depth + 1, fields, rootTitle))
                    yield return e;
        }
        /// <summary>
        /// Runs one collection turn under a time budget. Each dirty root either continues its walk
        /// or begins a new one. A root that finishes within the budget gets its new entries, and
        /// then all roots are published again.
        /// </summary>
        private static void OnIdle(object sender, EventArgs args)
        {
            var turn = Stopwatch.GetTimestamp();
            // Turns are at least 16 ms apart. A call that comes 10 ms after the last turn returns
            // without doing anything.
            if (_collecting || (turn - _lastTurn) * 1000.0 / Stopwatch.Frequency < 16) return;
            IList<string> names;
            // When nothing is dirty, nothing is published.
            if (!State.TakeDirty(out names, out bool all)) return;
            _collecting = true; _lastTurn = turn;
            var sw = Stopwatch.StartNew();
            try
            {
                var nameset = new HashSet<string>(names, StringComparer.Ordinal);
                foreach (var r in Roots.Values.Where(r => all || nameset.Contains(r.Name)).ToArray())
                {
                    // After 10 ms, the remaining roots are marked dirty again and left for a later
                    // turn.
                    if (sw.ElapsedMilliseconds >= 10) { State.MarkDirty(r.Name); continue; }
                    try
                    {
                        // A walk started before the root's latest revision is abandoned. Resuming
                        // it would merge entries from two different states of the tree. Only one
                        // restart is made, so a root that changes every slice still publishes.
                        if (r.Walk != null && r.WalkRevision != r.Revision && !r.Restarted) { r.Walk.Dispose(); r.Walk = null; r.Restarted = true; }
                        if (r.Walk == null)
                        {
                            // The revision is captured when the walk begins. A change arriving
                            // during a sliced walk therefore bumps Revision past WalkRevision and
                            // forces a restart on the next turn, unless this walk is itself a restart.
                            r.Pending = new List<Entry>(); r.WalkRevision = r.Revision;
                            var rootTitle = UiRootTitle.Choose(HostWindowTitle(r.Control), r.Control.Text);
                            r.Walk = Walk(r, r.Control, "", null, 0, FieldNames(r.Control), rootTitle).GetEnumerator();
                        }
                        bool finished = false;
                        while (sw.ElapsedMilliseconds < 10) {
                            if (!r.Walk.MoveNext()) { finished = true; break; }
                            r.Pending.Add(r.Walk.Current);
                            // A root stops after 10,001 entries and publishes what it has.
                            if (r.Pending.Count > 10000) { finished = true; break; }
                        }
                        if (finished)
                        {
                            r.Walk.Dispose(); r.Walk = null; r.Restarted = false;
                            r.Entries = r.Pending;
                            r.Pending = null;
                        }
                        else State.MarkDirty(r.Name);
                    }
                    catch (Exception ex)
                    {
                        // After a failure the walk is thrown away and started again later. The
                        // root's last complete entries stay published.
                        if (r.Walk != null) r.Walk.Dispose();
                        r.Walk = null; r.Pending = null; State.MarkDirty(r.Name);
                        // Each root logs a failure at most once every 60 seconds, and the first
                        // failure is always logged.
                        if (r.LastFailure == 0 || (turn - r.LastFailure) / (double)Stopwatch.Frequency >= 60)
                        {
                            r.LastFailure = turn;
                            try { if (Log != null) Log("[ui_index] " + r.Name + ": " + ex.Message); } catch { }
                        }
                    }
                }
                // Click can resolve at most 10,000 ids, while the publish can carry one element
                // more.
                var all_entries = Roots.Values.SelectMany(r => r.Entries).Take(10001).ToArray();
                _targets = all_entries.Take(10000).ToDictionary(e => e.Element.Id, e => e.Target);
                // The snapshot is marked complete only when no root is still dirty after this
                // turn.
                State.Publish(all_entries.Select(e => e.Element), Roots.Values.Select(r => r.Name).Distinct(),
                    State.DirtyCount == 0 && !State.AllDirty, Stopwatch.GetTimestamp());
                Interlocked.Increment(ref _collections);
                Volatile.Write(ref _lastCollectMs, sw.Elapsed.TotalMilliseconds);
            }
            finally { _collecting = false; }
        }
        /// <summary>
        /// Returns a snapshot of the index size, the dirty state and the collector counters.
        /// </summary>
        internal static object Stats()
        {
            var s = State.Current;
            return new
            {
                version = s.Version, roots = s.Roots, element_count = s.Elements.Count,
                dirty_count = State.DirtyCount, all_dirty = State.AllDirty,
                last_collect_ms = Volatile.Read(ref _lastCollectMs),
                collections = Interlocked.Read(ref _collections),
                hooked_count = Volatile.Read(ref _hookedCount)
            };
        }
        /// <summary>
        /// A result of clicked = true only means the action was queued. It runs later on the
        /// control's thread.
        /// </summary>
        internal static object Click(string id)
        {
            // Ids are resolved through the index built by the last collection
            // rather than by re-deriving a control from its path.
            WeakReference wr;
            if (id == null || !_targets.TryGetValue(id, out wr))
                return new { clicked = false, why = "element is gone" };
            object target = wr.Target;
            var item = target as ListViewItem;
            var control = target as Control ?? (item != null ? item.ListView : null);
            if (control == null || control.IsDisposed || !control.IsHandleCreated ||
                !InLiveRoot(control) || !control.Enabled ||
                !(control is TabPage ? IsVisible(control.Parent) : IsVisible(control)))
                return new { clicked = false, why = "element is gone, invisible or disabled" };
            // A row that was removed from its list has no ListView or has an index below 0.
            if (item != null && (item.ListView == null || item.Index < 0))
                return new { clicked = false, why = "element is gone" };
            // The other control types are refused. Their screen rectangle is returned so the
            // caller can act by coordinates.
            if (item == null && !(control is Button || control is CheckBox || control is RadioButton) && !(control is TabPage && control.Parent is TabControl))
            {
                // No single identity-driven action applies to this control type,
                // so decline rather than click blindly at the node center.
                var rect = control.RectangleToScreen(control.ClientRectangle);
                return new { clicked = false, why = "not identity-clickable", rect = new[] { rect.X, rect.Y, rect.Width, rect.Height } };
            }
            control.BeginInvoke(() =>
            {
                // The checks run again here because the control may have changed before the queued
                // delegate runs.
                if (control.IsDisposed || !control.IsHandleCreated || !InLiveRoot(control) || !control.Enabled ||
                    !(control is TabPage ? IsVisible(control.Parent) : IsVisible(control))) return;
                if (item != null)
                {
                    // The row must still be in the same list as when the click was requested.
                    if (item.ListView != control || item.Index < 0) return;
                    item.Selected = true; item.Focused = true; item.EnsureVisible();
                }
                else if (control is Button) ((Button)control).PerformClick();
                else if (control is CheckBox) ((CheckBox)control).Checked = !((CheckBox)control).Checked;
                else if (control is RadioButton) ((RadioButton)control).Checked = true;
                else if (control is TabPage && control.Parent is TabControl) ((TabControl)control.Parent).SelectedTab = (TabPage)control;
                // Marks the root dirty so the next collection shows the result of the action.
                Changed(control);
            });
            return new { clicked = true, method = "BeginInvoke", control_type = item != null ? "ListViewItem" : control.GetType().Name };
        }
        private sealed class Identity { internal long Generation; }
        private sealed class Entry { internal UiElement Element; internal WeakReference Target; }
        /// <summary>
        /// Entries holds the last complete walk, and Pending the walk in progress. WalkRevision
        /// records the Revision at which Walk began. Restarted allows only one abandon of a walk
        /// before it must finish. LastFailure is the Stopwatch timestamp used to limit logging.
        /// </summary>
        private sealed class RootInfo { internal Control Control; internal string Name; internal List<Entry> Entries = new List<Entry>(); internal List<Entry> Pending; internal IEnumerator<Entry> Walk; internal bool Restarted; internal long Revision, WalkRevision, LastFailure; }
    }
}
