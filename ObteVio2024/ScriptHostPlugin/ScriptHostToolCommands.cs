/*
 * Provides the AutoCAD commands that list, sync and run script-host tools, a WinForms palette tab
 * that shows the tool catalogue, and a static scheduler that owns the catalogue sync. Each command
 * method calls a thin NoInlining wrapper into the script host or the scheduler and prints any
 * exception to the command line. The scheduler queues message producers from the sync and drains
 * them on the AutoCAD idle event, writing them to the active editor and then raising
 * CatalogChanged once per drained batch. The palette listens to that event, rebuilds its list from
 * the current HostToolRunner rows and runs the selected tool through the same runner.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Palette;
using ObteVio.WebBridge;
using Newtonsoft.Json.Linq;
using ObteVio.ScriptHost;
using ObteVio.ScriptHost.Catalog;
using RegistryClient = ObteVio.ScriptHost.Catalog.RegistryClient;

namespace ObteVio.ScriptHostPlugin
{
    /// <summary>
    /// Registers the host-tool verbs.
    /// </summary>
    public sealed class ScriptHostToolCommands
    {
        [CommandMethod("LEAFTOOLS", CommandFlags.Modal)]
        public void ListTools()
        {
            // The document is declared outside the try so the catch can still report to it. If the
            // lookup itself throws, it stays null and Report writes nothing.
            Document doc = null;
            try
            {
                doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // Pick up revocations between syncs so disabling a tool in
                // the registry is reflected here without waiting for the
                // next catalogue sync.
                RefreshRevocationsCore();
                if (doc != null)
                {
                    ListToolsCore(doc);
                }
            }
            catch (System.Exception ex)
            {
                Report(doc, ex);
            }
        }

        /// <summary>Force a catalogue sync now.</summary>
        [CommandMethod("LEAFTOOLSYNC", CommandFlags.Modal)]
        public void SyncTools()
        {
            Document doc = null;
            try
            {
                doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // The sync is requested even without an active document; the result line is only
                // printed when one exists.
                string line = SyncNowCore();
                if (doc != null)
                {
                    doc.Editor.WriteMessage("\n" + line);
                }
            }
            catch (System.Exception ex)
            {
                Report(doc, ex);
            }
        }

        /// <summary>
        /// Run a tool through <see cref="ScriptHostCommands.RunTool"/>.
        /// </summary>
        [CommandMethod("LEAFTOOLRUN", CommandFlags.Modal)]
        public void RunTool()
        {
            Document doc = null;
            try
            {
                doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    RunToolCore(doc);
                }
            }
            catch (System.Exception ex)
            {
                Report(doc, ex);
            }
        }

        /// <summary>
        /// NoInlining keeps the references to script-host types in a separate method. A failure to
        /// load or compile them then surfaces as an exception inside the calling command's try
        /// block, not when the command method itself is compiled.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void ListToolsCore(Document doc)
        {
            ObteVio.ScriptHost.ScriptHostCommands.ListTools(doc.Editor);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void RunToolCore(Document doc)
        {
            ObteVio.ScriptHost.ScriptHostCommands.RunTool(doc);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string SyncNowCore()
        {
            return ToolSyncScheduler.SyncNow();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void RefreshRevocationsCore()
        {
            ToolSyncScheduler.RefreshRevocations();
        }

        /// <summary>
        /// CR and LF are flattened to spaces so a multi-line exception message stays on one
        /// command-line line. Any exception while writing is swallowed, so reporting cannot itself
        /// fail the command.
        /// </summary>
        private static void Report(Document doc, System.Exception ex)
        {
            try
            {
                doc?.Editor.WriteMessage("\nScript host: " + ex.Message.Replace('\r', ' ').Replace('\n', ' '));
            }
            catch (System.Exception) { }
        }
    }

    /// <summary>
    /// The palette's Tools tab: lists the Studio tool catalogue and runs the
    /// selected tool.
    /// </summary>
    public sealed class StudioToolsPaletteControl : UserControl
    {
        /// <summary>
        /// True only while RunSelected waits on runner.RunTool. It blocks RefreshTools and a second
        /// run, and keeps the Run button disabled.
        /// </summary>
        bool running;
        public ListView ToolList { get; }
        public Button BtnRun { get; }
        public Button BtnRefresh { get; }
        public Label LblSummary { get; }
        public Label LblResult { get; }
        public Label LblTitle { get; }

        /// <summary>
        /// The rows from the last refresh. It starts empty and is replaced with an empty array on
        /// failure, so it is never null.
        /// </summary>
        IReadOnlyList<StudioToolRow> rows = System.Array.Empty<StudioToolRow>();
        /// <summary>
        /// Starts at -1 so the first refresh always announces, even when zero rows are listed (0
        /// differs from -1).
        /// </summary>
        int lastAnnouncedCount = -1;

        public StudioToolsPaletteControl()
        {
            Name = "StudioToolsPaletteControl";
            Dock = DockStyle.Fill;
            BackColor = PaletteTheme.Surface;
            Font = PaletteTheme.Base;
            Padding = new Padding(12);

            // The five rows are title, summary, tool list, buttons and result. The list row takes
            // the remaining height at 100 percent; the others size to their content.
            var layout = new TableLayoutPanel
            {
                Name = "studioToolsLayout",
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                BackColor = PaletteTheme.Surface,
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            LblTitle = new Label
            {
                Name = "lblStudioToolsTitle",
                Text = "Tools from Leaf Automation Studio",
                Font = PaletteTheme.SectionHeader,
                ForeColor = PaletteTheme.TextPrimary,
                AutoSize = true,
                AutoEllipsis = true,
                Margin = new Padding(0, 0, 0, 4),
            };

            // A MaximumSize height of 0 leaves the height unbounded. The 10000 width is a
            // placeholder until BoundLabelWidths sets the real width.
            LblSummary = new Label
            {
                Name = "lblStudioToolsSummary",
                Text = "No Studio tools synced yet. A tool published from Leaf"
                       + " Automation Studio appears here within 30 s.",
                Font = PaletteTheme.Helper,
                ForeColor = PaletteTheme.TextSecondary,
                AutoSize = true,
                Dock = DockStyle.Fill,
                MaximumSize = new System.Drawing.Size(10000, 0),
                Margin = new Padding(0, 0, 0, 8),
            };

            ToolList = new ListView
            {
                Name = "lvStudioTools",
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false,
                GridLines = false,
                ShowItemToolTips = true,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                Dock = DockStyle.Fill,
                Font = PaletteTheme.Helper,
                Margin = new Padding(0, 0, 0, 8),
            };
            ToolList.Columns.Add("Tool", 120);
            ToolList.Columns.Add("Version", 56);
            ToolList.Columns.Add("Capabilities", 110);
            ToolList.Columns.Add("Status", 100);
            // Double-click takes the same path as the Run button, so the same running, selection
            // and Runnable checks apply.
            ToolList.SizeChanged += (s, e) => FitColumns();
            ToolList.SelectedIndexChanged += (s, e) => UpdateButtons();
            ToolList.DoubleClick += (s, e) => RunSelected();

            var buttonRow = new FlowLayoutPanel
            {
                Name = "studioToolsButtons",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 8),
            };
            BtnRun = new Button
            {
                Name = "btnStudioToolRun",
                Text = "Run selected tool",
                Margin = new Padding(0, 0, 8, 0),
            };
            PaletteTheme.StylePrimary(BtnRun);
            BtnRun.Click += (s, e) => RunSelected();

            BtnRefresh = new Button
            {
                Name = "btnStudioToolsRefresh",
                Text = "Refresh",
                Margin = new Padding(0),
            };
            PaletteTheme.StyleGlyph(BtnRefresh);
            // Reads Run's minimum size after StylePrimary has been applied, so both buttons share
            // it.
            BtnRefresh.MinimumSize = BtnRun.MinimumSize;
            BtnRefresh.Click += (s, e) => RefreshTools();
            buttonRow.Controls.Add(BtnRun);
            buttonRow.Controls.Add(BtnRefresh);

            LblResult = new Label
            {
                Name = "lblStudioToolResult",
                Text = "",
                Font = PaletteTheme.Body,
                ForeColor = PaletteTheme.TextPrimary,
                AutoSize = true,
                AutoEllipsis = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                MaximumSize = new System.Drawing.Size(10000, 0),
            };

            layout.Controls.Add(LblTitle, 0, 0);
            layout.Controls.Add(LblSummary, 0, 1);
            layout.Controls.Add(ToolList, 0, 2);
            layout.Controls.Add(buttonRow, 0, 3);
            layout.Controls.Add(LblResult, 0, 4);
            Controls.Add(layout);

            // Bound the labels to the palette width so long text wraps
            // instead of widening the panel.
            layout.SizeChanged += (s, e) => BoundLabelWidths(layout.ClientSize.Width);

            // The static event holds a reference to this control until Dispose removes the
            // handler. Becoming visible also forces a refresh, so reopening the tab shows current
            // rows.
            ToolSyncScheduler.CatalogChanged += OnCatalogChanged;
            VisibleChanged += (s, e) => { if (Visible) RefreshTools(); };
            // Nothing is selected yet, so Run starts disabled.
            UpdateButtons();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Without this, the static scheduler event would keep the disposed control
                // reachable and keep calling OnCatalogChanged.
                ToolSyncScheduler.CatalogChanged -= OnCatalogChanged;
            }
            base.Dispose(disposing);
        }

        protected override void OnHandleCreated(System.EventArgs e)
        {
            base.OnHandleCreated(e);
            // The layout has not resized yet, so its width is approximated as this control's
            // client width minus its own padding.
            BoundLabelWidths(ClientSize.Width - Padding.Horizontal);
            FitColumns();
        }

        void BoundLabelWidths(int width)
        {
            // The floor is 120 logical units scaled to device pixels. Example at 100 percent
            // scaling: width 300 gives 296, and width 100 gives 120.
            var w = Math.Max(this.LogicalToDevice(120), width - 4);
            LblTitle.MaximumSize = new System.Drawing.Size(w, 0);
            LblSummary.MaximumSize = new System.Drawing.Size(w, 0);
            // The result label is limited to four lines.
            LblResult.MaximumSize = new System.Drawing.Size(w, LblResult.Font.Height * 4 + 2);
        }

        void FitColumns()
        {
            if (ToolList.Columns.Count != 4) return;
            // The vertical scrollbar width is always reserved, whether or not the scrollbar is
            // shown.
            var inner = ToolList.ClientSize.Width
                      - System.Windows.Forms.SystemInformation.VerticalScrollBarWidth;
            // The width named status goes to column 1 (Version), and the width named capabilities
            // is the total for columns 0, 2 and 3. Example at 100 percent with inner 400: status
            // is 56 and capabilities is max(220, 344) = 344. Tool and Capabilities each get
            // 344*32/100 = 110, and Status gets 344-220 = 124, for a total of 400.
            var status = this.LogicalToDevice(56);
            // The widths sum to the inner width, so no horizontal scrollbar
            // appears; the minimum keeps a narrow palette usable.
            var capabilities = Math.Max(this.LogicalToDevice(220), inner - status);
            ToolList.Columns[0].Width = capabilities * 32 / 100;
            ToolList.Columns[1].Width = status;
            ToolList.Columns[2].Width = capabilities * 32 / 100;
            ToolList.Columns[3].Width = capabilities - ToolList.Columns[0].Width - ToolList.Columns[2].Width;
        }

        void OnCatalogChanged()
        {
            // Called from the scheduler's idle flush on the UI thread; it stops if the control was
            // already disposed.
            if (IsDisposed) return;
            RefreshTools();
        }

        public void RefreshTools()
        {
            // Skipped while a run is in progress; RunSelected refreshes again once running is
            // cleared.
            if (IsDisposed || running) return;
            // The runner is null when the bridge is not a HostToolRunner. The list then empties
            // and the summary says tools are unavailable.
            var runner = HostToolBridge.Current as HostToolRunner;
            // The selected name is kept so the same tool can be reselected after the items are
            // rebuilt.
            var previous = Selected()?.Name;
            try
            {
                rows = runner != null ? runner.Rows() : System.Array.Empty<StudioToolRow>();
            }
            catch (System.Exception ex)
            {
                rows = System.Array.Empty<StudioToolRow>();
                // This message stays in the result label until a run overwrites it; a later
                // successful refresh does not clear it.
                LblResult.Text = "Tool list unavailable: " + ex.GetType().Name;
            }

            // EndUpdate sits in finally, so the list redraws once per rebuild and resumes drawing
            // even if building an item throws.
            ToolList.BeginUpdate();
            try
            {
                ToolList.Items.Clear();
                foreach (var row in rows)
                {
                    var item = new ListViewItem(new[]
                    {
                        row.Name, row.Version, row.CapabilitiesText, row.StatusText,
                    });
                    // The Tag keeps the row so Selected and the fallback selection can read it
                    // back.
                    item.Tag = row;
                    item.ToolTipText = row.Name + " " + row.Version + "\nsha256 "
                        + row.PackageDigest + "\nsource " + row.Source;
                    item.ForeColor = row.Runnable ? PaletteTheme.TextPrimary : PaletteTheme.TextSecondary;
                    ToolList.Items.Add(item);
                    // The previous selection is restored only if that tool is still runnable.
                    if (row.Name == previous && row.Runnable) item.Selected = true;
                }
                // Otherwise the first runnable row is selected. If no row is runnable, nothing is
                // selected and Run stays disabled.
                if (ToolList.SelectedItems.Count == 0)
                {
                    foreach (ListViewItem item in ToolList.Items)
                    {
                        if (((StudioToolRow)item.Tag).Runnable) { item.Selected = true; break; }
                    }
                }
            }
            finally
            {
                ToolList.EndUpdate();
            }

            LblSummary.Text = runner == null
                ? "Studio tools are not available in this AutoCAD session."
                : StudioToolsView.CountText(rows);
            UpdateButtons();
            // Tell the command line the first time (and again on change) so a
            // tool published while the palette sits in the background is
            // discoverable without being opened.
            if (rows.Count != lastAnnouncedCount)
            {
                lastAnnouncedCount = rows.Count;
                Write("Studio tools tab: " + rows.Count + " tool(s) listed");
            }
        }

        /// <summary>
        /// Returns null unless exactly one item is selected and its Tag is a StudioToolRow.
        /// </summary>
        StudioToolRow Selected()
        {
            return ToolList.SelectedItems.Count == 1
                ? ToolList.SelectedItems[0].Tag as StudioToolRow : null;
        }

        void UpdateButtons()
        {
            var row = Selected();
            BtnRun.Enabled = !running && row != null && row.Runnable;
        }

        public void RunSelected()
        {
            var row = Selected();
            // Repeats the button checks because double-click calls this directly, even while Run
            // is disabled.
            if (running || row == null || !row.Runnable) return;
            var runner = HostToolBridge.Current as HostToolRunner;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Without a runner or a drawing, only the result label is set; running stays false.
            if (runner == null || doc == null)
            {
                LblResult.Text = row.Name + " " + row.Version + ": not run (open a drawing first)";
                return;
            }

            // Set before the call so a catalogue refresh arriving during the run is ignored and
            // the Run button is disabled.
            running = true;
            UpdateButtons();
            JObject result;
            try
            {
                // The tool runs synchronously on the UI thread.
                result = runner.RunTool(doc, row.RunPayload());
            }
            catch (System.Exception ex)
            {
                // A failure is reported as a refusal: the tool did not run.
                result = ObteVio.WebBridge.HostToolBridge.Refused(
                    "run_tool_unavailable: " + ex.GetType().Name);
            }
            finally
            {
                // Cleared in finally so the control is not left locked if building the refusal
                // throws.
                running = false;
            }
            var line = StudioToolsView.ResultText(row, result);
            LblResult.Text = line;
            // A null result casts to a null decision, and anything other than "accept" is shown in
            // the danger colour.
            LblResult.ForeColor = ((string)result?["decision"]) == "accept"
                ? PaletteTheme.TextPrimary : PaletteTheme.Danger;
            Write("Leaf tool " + line);
            // Refreshes after the run to show status changes and to catch up on refreshes that
            // were skipped while running.
            RefreshTools();
        }

        /// <summary>
        /// Writes one flattened line with a trailing newline to the active editor, and swallows any
        /// failure.
        /// </summary>
        static void Write(string line)
        {
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Document doc =
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                doc?.Editor.WriteMessage("\n" + line
                    .Replace('\r', ' ').Replace('\n', ' ') + "\n");
            }
            catch (System.Exception) { }
        }
    }

    /// <summary>
    /// Keeps the host tool catalogue synced and backs the LEAFTOOLS /
    /// LEAFTOOLSYNC verbs plus the Tools tab. Everything a sync round emits
    /// is queued and flushed on the AutoCAD idle event, so command-line
    /// output is written on the UI thread.
    /// </summary>
    internal static class ToolSyncScheduler
    {
        /// <summary>
        /// Post drops new messages once 32 are waiting, so a stalled idle loop cannot grow the
        /// queue without bound.
        /// </summary>
        const int MaxPending = 32;
        /// <summary>
        /// Holds message producers rather than text; each one is invoked during OnIdle on the UI
        /// thread, so the line is built at flush time.
        /// </summary>
        static readonly System.Collections.Concurrent.ConcurrentQueue<System.Func<string>> Pending =
            new System.Collections.Concurrent.ConcurrentQueue<System.Func<string>>();
        /// <summary>
        /// Serializes Start and Stop, so only one schedule and one client are ever installed.
        /// </summary>
        static readonly object Gate = new object();
        static SyncSchedule schedule;
        static RegistryClient client;

        /// <summary>
        /// Raised on AutoCAD's UI thread after queued sync messages were
        /// flushed, so the palette tab refreshes without being reopened.
        /// </summary>
        internal static event System.Action CatalogChanged;

        /// <summary>
        /// Starts the sync schedule. Ownership of
        /// <paramref name="registry"/> passes here.
        /// </summary>
        internal static void Start(RegistryClient registry, ToolCatalog catalog,
                                   IReadOnlyList<CatalogEntry> current,
                                   System.TimeSpan? devInterval)
        {
            if (registry == null) throw new System.ArgumentNullException("registry");
            if (catalog == null) throw new System.ArgumentNullException("catalog");
            lock (Gate)
            {
                // A second Start disposes the registry it was given, in keeping with ownership
                // passing to this class.
                if (schedule != null)
                {
                    // Already running: release the second client instead of
                    // leaking it for the whole session.
                    registry.Dispose();
                    return;
                }
                // The schedule receives the registry and three callbacks: the catalogue refresh,
                // Post for command-line messages and Log for trace output.
                var sched = new SyncSchedule(
                    registry,
                    catalog.Refresh,
                    Post,
                    Log);
                // The idle flush is attached before the schedule starts, so messages from the
                // first round are already drained. Quitting AutoCAD runs Stop.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.BeginQuit += (sender, e) => Stop();
                client = registry;
                schedule = sched;
                // Starts from the current entries after SyncSchedule.StartupDelay, with the
                // optional dev interval.
                sched.Start(current, SyncSchedule.StartupDelay, devInterval);
            }
        }

        /// <summary>
        /// Result line for LEAFTOOLSYNC. Reads the field without the lock,
        /// so a command line never waits on Start.
        /// </summary>
        internal static string SyncNow()
        {
            // A local copy makes the null check and the call use the same instance even if Stop
            // clears the field meanwhile.
            var s = schedule;
            if (s == null) return "Leaf tools: registry sync is not running";
            // A non-null result from TrySyncNow means a new sync started; null means one was
            // already running.
            return s.TrySyncNow() != null
                ? "Leaf tools: syncing"
                : "Leaf tools: sync already running";
        }

        internal static void RefreshRevocations()
        {
            // Does nothing before Start or after Stop.
            schedule?.TryRefreshRevocations();
        }

        internal static void Log(string message)
        {
            // Failures are swallowed because Log is called from catch blocks and must not throw.
            try { System.Diagnostics.Trace.TraceWarning("[ToolSync] " + message); }
            catch (System.Exception) { }
        }

        static void Post(System.Func<string> message)
        {
            if (message == null) return;
            if (Pending.Count >= MaxPending)
            {
                Log("command-line queue full, message dropped");
                return;
            }
            Pending.Enqueue(message);
        }

        /// <summary>
        /// Drains until the queue is empty, including messages posted while draining, all on the UI
        /// thread.
        /// </summary>
        static void OnIdle(object sender, System.EventArgs e)
        {
            System.Func<string> message;
            bool drained = false;
            while (Pending.TryDequeue(out message))
            {
                drained = true;
                try
                {
                    var line = message();
                    // An empty line prints nothing but still counts as drained, so CatalogChanged
                    // still fires.
                    if (string.IsNullOrEmpty(line)) continue;
                    Autodesk.AutoCAD.ApplicationServices.Document doc =
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    // With no active document the message is discarded, not requeued.
                    if (doc != null)
                    {
                        doc.Editor.WriteMessage("\n" + line.Replace('\r', ' ').Replace('\n', ' ') + "\n");
                    }
                }
                catch (System.Exception ex)
                {
                    Log("command-line message failed: " + ex.GetType().Name);
                }
            }
            // An idle tick with nothing queued raises no event, so the palette is not refreshed on
            // every idle.
            if (!drained) return;
            // Refresh only after a full drain, still on the UI thread, so a
            // burst of sync messages costs one palette update instead of one
            // per row.
            try
            {
                CatalogChanged?.Invoke();
            }
            catch (System.Exception ex)
            {
                Log("catalog change listener failed: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Each step has its own try so one failing dispose does not skip the rest. The fields are
        /// nulled afterward so SyncNow reports that sync is not running.
        /// </summary>
        static void Stop()
        {
            lock (Gate)
            {
                // The idle handler is detached first so no flush runs against a schedule being
                // disposed.
                try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle; }
                catch (System.Exception) { }
                try { schedule?.Dispose(); }
                catch (System.Exception) { }
                try { client?.Dispose(); }
                catch (System.Exception) { }
                schedule = null;
                client = null;
            }
        }
    }
}
