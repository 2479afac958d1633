/*
 * Keeps a searchable index of the WinForms UI for a test host, and acts on indexed elements by id.
 * Each open form, plus a palette control, becomes a root. Every control under a root is hooked,
 * and its change events mark that root dirty in State. The 100 ms flush timer and Application.Idle
 * both run OnIdle, which rebuilds dirty roots in 10 ms slices, resuming an unfinished walk on
 * later ticks. It then publishes all roots' entries together and swaps in a fresh
 * id-to-weak-reference map. Click reads that map, so it only finds ids from the most recent
 * publish.
 */
namespace ObteVio.TestHost;

using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Windows.Forms.Layout;

internal static class UiIndexCollector
{
    /// <summary>
    /// Hook and Walk share this limit, so controls more than 12 levels below their starting point
    /// are neither hooked nor indexed.
    /// </summary>
    const int MaxDepth = 12;
    /// <summary>
    /// OnIdle skips any call within 16 ms of the last collection, and each collection stops
    /// starting or resuming walks after 10 ms.
    /// </summary>
    const double FrameMilliseconds = 16;
    const long BudgetMilliseconds = 10;
    /// <summary>
    /// A root's walk ends once Pending exceeds this, so one root can contribute up to 10001
    /// entries.
    /// </summary>
    const int MaxEntriesPerRoot = 10000;
    const int MaxTotal = 10000;

    /// <summary>
    /// Hooked records which controls already have handlers, so repeated discovery and re-hooking
    /// never subscribe a control twice.
    /// </summary>
    static readonly Dictionary<Control, RootInfo> Roots = new();
    static readonly HashSet<Control> Hooked = new();
    /// <summary>
    /// Generation numbers are attached weakly, so indexing an object does not keep it alive after
    /// the UI drops it.
    /// </summary>
    static readonly ConditionalWeakTable<object, Identity> Identities = new();
    static readonly Dictionary<Type, FieldInfo[]> Fields = new();
    /// <summary>
    /// Replaced as a whole on each publish rather than edited in place, so Click always sees one
    /// consistent map.
    /// </summary>
    static Dictionary<string, WeakReference> _targets = new(StringComparer.Ordinal);
    internal static UiIndexState State { get; } = new();
    static Func<Control>? _paletteRoot;
    static System.Windows.Forms.Timer? _timer;
    static System.Windows.Forms.Timer? _flushTimer;
    static long _generation;
    static long _lastTurn;
    static long _collections;
    static double _lastCollectMs;
    static int _hookedCount;
    static int _tick;
    static bool _collecting;

    internal static Action<string>? Log { get; set; }

    /// <summary>
    /// A second call returns at once because the timer already exists. Discovering first means
    /// roots and hooks are in place before the first Idle or timer tick.
    /// </summary>
    internal static void Start(Func<Control> paletteRoot)
    {
        if (_timer is not null)
        {
            return;
        }
        _paletteRoot = paletteRoot;
        Discover();
        Application.Idle += OnIdle;
        // Sparse discovery: find roots and reconcile structure.
        _timer = new System.Windows.Forms.Timer { Interval = 500 };
        _timer.Tick += (_, _) =>
        {
            Discover();
            // Slow value refresh: not every state change raises a hooked event.
            if (++_tick % 4 == 0)
            {
                foreach (var root in Roots.Values)
                {
                    if (root.Control.Visible)
                    {
                        Dirty(root);
                    }
                }
            }
        };
        _timer.Start();
        // Fast flush: publishes a rebuilt snapshot promptly after hooks dirty a root.
        _flushTimer = new System.Windows.Forms.Timer { Interval = 100 };
        // The flush timer shares OnIdle, so the same 16 ms throttle and reentrancy guard apply to
        // both triggers.
        _flushTimer.Tick += OnIdle;
        _flushTimer.Start();
    }

    /// <summary>
    /// The first call for an object takes the next number, and later calls return the same one. A
    /// control replaced by a new instance at the same path therefore gets a new id, for example
    /// "Main:panel1/ok:7" becoming "Main:panel1/ok:12".
    /// </summary>
    static long Generation(object target) =>
        Identities.GetValue(target, _ => new Identity { Generation = ++_generation }).Generation;

    static void Dirty(RootInfo root)
    {
        root.Revision++;
        State.MarkDirty(root.Name);
    }

    /// <summary>
    /// Only the nearest registered ancestor is dirtied. A control that is not under any root yet
    /// changes nothing.
    /// </summary>
    static void Changed(Control control)
    {
        for (var current = control; current is not null; current = current.Parent)
        {
            if (Roots.TryGetValue(current, out var root))
            {
                Dirty(root);
                return;
            }
        }
    }

    static void Hook(Control control, int depth)
    {
        if (control.IsDisposed || depth > MaxDepth)
        {
            return;
        }
        // Fixes the generation in the order controls are first seen, before any walk runs.
        Generation(control);
        if (Hooked.Add(control))
        {
            Volatile.Write(ref _hookedCount, Hooked.Count);
            // Every listener captures this control, not the sender, so the parent walk in Changed
            // starts from the hooked control itself.
            EventHandler changed = (_, _) => Changed(control);
            control.LocationChanged += changed;
            control.SizeChanged += changed;
            control.VisibleChanged += changed;
            control.EnabledChanged += changed;
            control.TextChanged += changed;
            control.HandleCreated += changed;
            control.HandleDestroyed += changed;
            control.ControlAdded += (sender, e) =>
            {
                // An added child is hooked with depth 0, so its depth limit is counted from itself
                // rather than from the root.
                Hook(e.Control, 0);
                Changed(control);
            };
            control.ControlRemoved += (_, _) => Changed(control);
            // Removing the control from Hooked on disposal keeps the set from holding dead
            // controls.
            control.Disposed += (_, _) =>
            {
                Changed(control);
                Hooked.Remove(control);
                Volatile.Write(ref _hookedCount, Hooked.Count);
            };
            if (control is Form form)
            {
                form.Shown += changed;
                form.FormClosed += (_, _) => Changed(control);
                form.Move += changed;
                form.Resize += changed;
            }
            if (control is ListView list)
            {
                list.ItemSelectionChanged += (_, _) => Changed(control);
            }
        }
        // Children are visited even when this control was already hooked, so descendants added
        // without a ControlAdded event still get handlers.
        foreach (Control child in control.Controls)
        {
            Hook(child, depth + 1);
        }
    }

    static void Discover()
    {
        var found = new Dictionary<Control, string>();
        // The palette is taken first and forms equal to it are skipped, so it is registered once,
        // under the name "palette".
        var palette = _paletteRoot?.Invoke();
        if (palette is not null && !palette.IsDisposed)
        {
            found[palette] = "palette";
        }
        foreach (Form form in Application.OpenForms)
        {
            if (!form.IsDisposed && !ReferenceEquals(form, palette))
            {
                // Forms are named by type name, so two open forms of one type share a root name
                // and are dirtied together.
                found[form] = form.GetType().Name;
            }
        }
        // ToArray copies the keys first, because removing from Roots while enumerating its keys
        // would throw.
        foreach (var key in Roots.Keys.Where(c => !found.ContainsKey(c)).ToArray())
        {
            var removed = Roots[key];
            removed.Walk?.Dispose();
            Roots.Remove(key);
            // Marking the removed name dirty makes the next publish run without that root's
            // entries.
            State.MarkDirty(removed.Name);
        }
        foreach (var kv in found)
        {
            if (Roots.ContainsKey(kv.Key))
            {
                continue;
            }
            var info = new RootInfo { Control = kv.Key, Name = kv.Value };
            Roots.Add(info.Control, info);
            Hook(info.Control, 0);
            // A new root starts dirty, so the next collection includes it.
            Dirty(info);
        }
    }

    /// <summary>
    /// Maps each control referenced by a non-public instance field to that field's name. Fields are
    /// gathered from the concrete type up to, but not including, Control, and cached per type. When
    /// two fields hold the same control, the first one found keeps it.
    /// </summary>
    static Dictionary<Control, string> FieldNames(Control root)
    {
        var type = root.GetType();
        if (!Fields.TryGetValue(type, out var infos))
        {
            var list = new List<FieldInfo>();
            for (var current = type; current is not null && current != typeof(Control); current = current.BaseType)
            {
                list.AddRange(current.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => typeof(Control).IsAssignableFrom(f.FieldType)));
            }
            infos = list.ToArray();
            Fields.Add(type, infos);
        }
        var values = new Dictionary<Control, string>();
        foreach (var f in infos)
        {
            if (f.GetValue(root) is Control child && !values.ContainsKey(child))
            {
                values.Add(child, f.Name);
            }
        }
        return values;
    }

    static bool IsActionable(Control control) =>
        control is Button or CheckBox or RadioButton or ComboBox or TextBox or NumericUpDown or LinkLabel or TrackBar or TabPage;

    /// <summary>
    /// False for null or when the control or any ancestor has Visible false.
    /// </summary>
    static bool IsVisible(Control? control)
    {
        if (control is null)
        {
            return false;
        }
        for (var c = control; c is not null; c = c.Parent)
        {
            if (!c.Visible)
            {
                return false;
            }
        }
        return true;
    }

    static bool InLiveRoot(Control control)
    {
        for (var c = control; c is not null; c = c.Parent)
        {
            if (Roots.ContainsKey(c) && !c.IsDisposed)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A lazy pre-order walk: the control, then its ListView rows, then each child subtree. The
    /// local name is Control.Name, else the field name, else the type name. Ids join the root name,
    /// the slash path and the generation, for example "palette:toolbar/okButton:7".
    /// </summary>
    static IEnumerable<Entry> Walk(RootInfo root, Control control, string parentPath, string? parentId, int depth, Dictionary<Control, string> fields, string rootTitle)
    {
        if (depth > MaxDepth || control.IsDisposed)
        {
            yield break;
        }
        // Returning here also skips the whole subtree under this control.
        if (!control.IsHandleCreated)
        {
            // An unrealized tab or panel has no meaningful screen geometry yet.
            yield break;
        }
        var name = fields.GetValueOrDefault(control);
        var local = string.IsNullOrEmpty(control.Name) ? name ?? control.GetType().Name : control.Name;
        var path = parentPath.Length == 0 ? local : $"{parentPath}/{local}";
        var id = $"{root.Name}:{path}:{Generation(control)}";
        var bounds = control.RectangleToScreen(control.ClientRectangle);
        var visible = IsVisible(control);
        if (control is TabPage page && control.Parent is TabControl tabs)
        {
            // A tab page is located by its header rectangle on the TabControl, and its visibility
            // is judged by the TabControl.
            bounds = tabs.RectangleToScreen(tabs.GetTabRect(tabs.TabPages.IndexOf(page)));
            visible = IsVisible(tabs);
        }
        yield return new Entry
        {
            Element = new UiElement(
                id, root.Name, rootTitle, path, control.Name, name, control.GetType().Name, control.Text,
                bounds.Left, bounds.Top, bounds.Width, bounds.Height,
                control.Enabled, visible, IsActionable(control), RowIndex: -1, ParentId: parentId),
            Target = new WeakReference(control)
        };
        if (control is ListView list)
        {
            // Rows get paths like "list1/row[3]", carry their list's id as ParentId, and take
            // visibility and enabled state from the list.
            for (var i = 0; i < list.Items.Count; i++)
            {
                var item = list.Items[i];
                var itemPath = $"{path}/row[{i}]";
                var itemId = $"{root.Name}:{itemPath}:{Generation(item)}";
                var itemBounds = list.RectangleToScreen(item.Bounds);
                yield return new Entry
                {
                    Element = new UiElement(
                        itemId, root.Name, rootTitle, itemPath, item.Name, null, "ListViewItem", item.Text,
                        itemBounds.Left, itemBounds.Top, itemBounds.Width, itemBounds.Height,
                        list.Enabled, visible, IsClickable: true, RowIndex: i, ParentId: id),
                    Target = new WeakReference(item)
                };
            }
        }
        foreach (Control child in control.Controls)
        {
            foreach (var entry in Walk(root, child, path, id, depth + 1, fields, rootTitle))
            {
                yield return entry;
            }
        }
    }

    static void OnIdle(object? sender, EventArgs args)
    {
        var turn = System.Diagnostics.Stopwatch.GetTimestamp();
        // Stopwatch ticks are converted to milliseconds. A call 10 ms after the last collection
        // returns here, as does any call made while a collection is running.
        if (_collecting || (turn - _lastTurn) * 1000.0 / System.Diagnostics.Stopwatch.Frequency < FrameMilliseconds)
        {
            return;
        }
        // Nothing dirty means nothing is rebuilt or published.
        if (!State.TakeDirty(out var names, out var all))
        {
            return;
        }
        _collecting = true;
        _lastTurn = turn;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var selected = new HashSet<string>(names, StringComparer.Ordinal);
            foreach (var info in Roots.Values.Where(r => all || selected.Contains(r.Name)).ToArray())
            {
                // Roots reached after the budget runs out are re-marked so a later tick handles
                // them.
                if (watch.ElapsedMilliseconds >= BudgetMilliseconds)
                {
                    State.MarkDirty(info.Name);
                    continue;
                }
                try
                {
                    // A walk started before the root changed again would mix old and new
                    // structure, so it is dropped and restarted from the current revision once;
                    // the restarted walk runs to completion so a busy root still publishes.
                    if (info.Walk is not null && info.WalkRevision != info.Revision && !info.Restarted)
                    {
                        info.Walk.Dispose();
                        info.Walk = null;
                        info.Restarted = true;
                    }
                    // A new walk records the revision it started from, which the restart check
                    // above compares against.
                    if (info.Walk is null)
                    {
                        info.Pending = new List<Entry>();
                        info.WalkRevision = info.Revision;
                        var title = UiRootTitle.Choose(HostWindowTitle(info.Control), info.Control.Text);
                        info.Walk = Walk(info, info.Control, "", null, 0, FieldNames(info.Control), title).GetEnumerator();
                    }
                    var complete = false;
                    while (watch.ElapsedMilliseconds < BudgetMilliseconds)
                    {
                        if (!info.Walk.MoveNext())
                        {
                            complete = true;
                            break;
                        }
                        info.Pending!.Add(info.Walk.Current);
                        // Exceeding the per-root cap ends the walk early and publishes what was
                        // gathered as complete.
                        if (info.Pending.Count > MaxEntriesPerRoot)
                        {
                            complete = true;
                            break;
                        }
                    }
                    if (complete)
                    {
                        info.Walk.Dispose();
                        info.Walk = null;
                        info.Restarted = false;
                        // Entries is replaced only when a walk finishes, so a partial walk is
                        // never published; until then the root keeps its previous entries.
                        info.Entries = info.Pending!;
                        info.Pending = null;
                    }
                    else
                    {
                        // The enumerator and Pending are kept, and the root is re-marked so the
                        // next tick resumes where this one stopped.
                        State.MarkDirty(info.Name);
                    }
                }
                catch (Exception ex)
                {
                    if (info.Walk is not null)
                    {
                        info.Walk.Dispose();
                    }
                    info.Walk = null;
                    info.Pending = null;
                    State.MarkDirty(info.Name);
                    // Same failure on every tick is just noise.
                    if (info.LastFailure == 0 || (turn - info.LastFailure) / (double)System.Diagnostics.Stopwatch.Frequency >= 60)
                    {
                        info.LastFailure = turn;
                        try { Log?.Invoke($"[ui_index] {info.Name}: {ex.Message}"); } catch { }
                    }
                }
            }
            // Roots are concatenated in dictionary order. Only the first 10000 ids enter _targets,
            // so a Click on an element past that point reports it gone.
            var elements = Roots.Values.SelectMany(r => r.Entries).Take(MaxTotal + 1).ToArray();
            _targets = elements.Take(MaxTotal).ToDictionary(e => e.Element.Id, e => e.Target, StringComparer.Ordinal);
            // The snapshot is flagged complete only when no root is left dirty after this pass.
            State.Publish(elements.Select(e => e.Element), Roots.Values.Select(r => r.Name).Distinct(),
                State.DirtyCount == 0 && !State.AllDirty, System.Diagnostics.Stopwatch.GetTimestamp());
            Interlocked.Increment(ref _collections);
            Volatile.Write(ref _lastCollectMs, watch.Elapsed.TotalMilliseconds);
        }
        finally
        {
            _collecting = false;
        }
    }

    /// <summary>
    /// Counters are read with Volatile and Interlocked, matching how they are written.
    /// </summary>
    internal static object Stats()
    {
        var snapshot = State.Current;
        return new
        {
            version = snapshot.Version, roots = snapshot.Roots, elements = snapshot.Elements.Count,
            dirty = State.DirtyCount, all_dirty = State.AllDirty, last_collect_ms = Volatile.Read(ref _lastCollectMs),
            collections = Interlocked.Read(ref _collections), hooked = Volatile.Read(ref _hookedCount)
        };
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int GetWindowTextLengthW(IntPtr hwnd);
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int GetWindowTextW(IntPtr hwnd, System.Text.StringBuilder text, int maxCount);
    /// <summary>
    /// GA_ROOT asks GetAncestor for the top-level window containing the handle.
    /// </summary>
    const uint GA_ROOT = 2;

    // The top-level native title of the window hosting this control.
    // Control.Text is only the fallback.
    static string? HostWindowTitle(Control control)
    {
        try
        {
            if (control is null || control.IsDisposed || !control.IsHandleCreated)
            {
                return null;
            }
            var window = GetAncestor(control.Handle, GA_ROOT);
            if (window == IntPtr.Zero)
            {
                return null;
            }
            // The extra character leaves room for the terminating null that GetWindowTextW writes.
            var buffer = new System.Text.StringBuilder(GetWindowTextLengthW(window) + 1);
            GetWindowTextW(window, buffer, buffer.Capacity);
            return buffer.ToString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Looks the id up in the last published map, re-validates the target, and posts the action
    /// with BeginInvoke. A posted result means the action was queued, not that it ran.
    /// </summary>
    internal static object Click(string? id)
    {
        if (id is null || !_targets.TryGetValue(id, out var weak))
        {
            return new { posted = false, reason = "element is gone" };
        }
        var target = weak.Target;
        var item = target as ListViewItem;
        var control = target as Control ?? item?.ListView;
        if (control is null || control.IsDisposed || !control.IsHandleCreated || !InLiveRoot(control) || !control.Enabled ||
            !(control is TabPage ? IsVisible(control.Parent) : IsVisible(control)))
        {
            return new { posted = false, reason = "element is gone, invisible or disabled" };
        }
        // A row must still belong to a list, so a removed item is rejected even while its list
        // stays valid.
        if (item is not null)
        {
            if (item.ListView is null || item.Index < 0)
            {
                return new { posted = false, reason = "element is gone" };
            }
        }
        else if (control is not Button and not CheckBox and not RadioButton &&
                 (control is not TabPage || control.Parent is not TabControl))
        {
            var bounds = control.RectangleToScreen(control.ClientRectangle);
            return new { posted = false, reason = "not identity-clickable", bounds = new[] { bounds.X, bounds.Y, bounds.Width, bounds.Height } };
        }
        control.BeginInvoke(() =>
        {
            // The checks are repeated because the control can be hidden, disabled, disposed or
            // detached between posting and running.
            if (control.IsDisposed || !control.IsHandleCreated || !InLiveRoot(control) || !control.Enabled ||
                !(control is TabPage ? IsVisible(control.Parent) : IsVisible(control)))
            {
                return;
            }
            // The item must still belong to the captured list, so a row moved to another list is
            // not selected.
            if (item is not null && (!ReferenceEquals(item.ListView, control) || item.Index < 0))
            {
                return;
            }
            if (item is not null)
            {
                // EnsureVisible may scroll without changing bounds or structure,
                // so the change is reported explicitly below.
                item.Selected = true;
                item.Focused = true;
                item.EnsureVisible();
            }
            else if (control is Button button) button.PerformClick();
            else if (control is CheckBox checkbox) checkbox.Checked = !checkbox.Checked;
            else if (control is RadioButton radio) radio.Checked = true;
            else if (control is TabPage { Parent: TabControl tabs }) tabs.SelectedTab = (TabPage)control;
            // Changed dirties the owning root, so the next snapshot shows the new selection or
            // state.
            Changed(control);
        });
        return new { posted = true, reason = "BeginInvoke", type = item is not null ? "ListViewItem" : control.GetType().Name };
    }

    /// <summary>
    /// Holds the per-object number handed out by Generation.
    /// </summary>
    sealed class Identity
    {
        internal long Generation;
    }

    /// <summary>
    /// Pairs a published element with a weak reference to its control or ListViewItem, for Click.
    /// </summary>
    sealed class Entry
    {
        internal UiElement Element = null!;
        internal WeakReference Target = null!;
    }

    sealed class RootInfo
    {
        internal Control Control = null!;
        internal string Name = null!;
        internal List<Entry>? Pending;
        internal IEnumerator<Entry>? Walk;
        /// <summary>
        /// Revision rises on each Dirty. WalkRevision is the revision the current walk started at,
        /// and Restarted allows that walk to be restarted only once.
        /// </summary>
        internal long Revision;
        internal long WalkRevision;
        internal bool Restarted;
        internal long LastFailure;
        internal List<Entry> Entries = new();
    }
}
