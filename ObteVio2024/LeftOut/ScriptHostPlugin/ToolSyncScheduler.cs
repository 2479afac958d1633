using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices.Core;
using ObteVio.ScriptHost.Catalog;

namespace ObteVio.ScriptHostPlugin
{
    /// <summary>
    /// Registry sync for Studio-published tools. The SyncSchedule does the work; this
    /// class binds it to the AutoCAD lifetime.
    ///
    /// The schedule hands its notice delegate a producer thunk; the thunk and the
    /// visible-surface update (catalog change listeners) run on the UI thread from
    /// Application.Idle. The pending queue is bounded: overflow drops the message with
    /// a diagnostic line, never blocks.
    /// </summary>
    internal static class ToolSyncScheduler
    {
        /// <summary>
        /// This bounds the messages queued between idle ticks; it does not bound the sync work
        /// itself.
        /// </summary>
        private const int MaxPending = 32;
        private static readonly ConcurrentQueue<Func<string>> Pending =
            new ConcurrentQueue<Func<string>>();
        private static readonly object Gate = new object();
        private static SyncSchedule schedule;
        private static RegistryClient client;

        internal static event Action CatalogChanged;

        /// <summary>Start background sync. If sync is already running,
        /// <paramref name="registry"/> is disposed; otherwise it is kept until Stop.</summary>
        internal static void Start(RegistryClient registry, ToolCatalog catalog,
            IReadOnlyList<CatalogEntry> current, TimeSpan? devInterval)
        {
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            if (catalog == null) throw new ArgumentNullException(nameof(catalog));
            lock (Gate)
            {
                // A second Start keeps the first schedule and disposes the new registry, so
                // ownership of the argument always ends here.
                if (schedule != null) { registry.Dispose(); return; }
                var created = new SyncSchedule(registry, catalog.Refresh,
                    Post, Log);
                // The handlers are attached only by the first successful Start, so Idle and
                // BeginQuit are never doubly subscribed.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.BeginQuit += (s, e) => Stop();
                client = registry;
                schedule = created;
                created.Start(current, SyncSchedule.StartupDelay, devInterval);
            }
        }

        /// <summary>User-requested sync now.</summary>
        internal static string SyncNow()
        {
            // The field is read once so a concurrent Stop cannot null it between the check and the
            // call.
            var running = schedule;
            if (running == null) return "Leaf tools: registry sync is not running";
            return running.TrySyncNow() != null ? "Leaf tools: syncing"
                : "Leaf tools: sync already running";
        }

        /// <summary>Refresh of the cached revocation document.</summary>
        internal static void RefreshRevocations() => schedule?.TryRefreshRevocations();

        /// <summary>Diagnostic line to the trace log. Delegated from SyncSchedule; never throws.</summary>
        internal static void Log(string message)
        {
            try { System.Diagnostics.Trace.TraceWarning("[ToolSync] " + message); }
            catch (Exception) { }
        }

        /// <summary>Queue a thunk for the next AutoCAD idle. The thunk runs on the UI
        /// thread. Bounded: overflow drops with a diagnostic line.</summary>
        private static void Post(Func<string> message)
        {
            if (message == null) return;
            // The Count check and Enqueue are not atomic, so concurrent posters can slightly
            // exceed the bound.
            if (Pending.Count >= MaxPending)
            {
                Log("command-line queue full, message dropped");
                return;
            }
            Pending.Enqueue(message);
        }

        private static void OnIdle(object sender, EventArgs e)
        {
            bool changed = false;
            while (Pending.TryDequeue(out Func<string> produce))
            {
                // Any dequeued thunk counts as a change, even one yielding no text, so listeners
                // still refresh.
                changed = true;
                try
                {
                    string message = produce();
                    if (string.IsNullOrEmpty(message)) continue;
                    Autodesk.AutoCAD.ApplicationServices.Document doc =
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    doc?.Editor.WriteMessage("\n" + message.Replace('\r', ' ').Replace('\n', ' ') + "\n");
                }
                catch (Exception ex) { Log("command-line message failed: " + ex.GetType().Name); }
            }
            // Listeners run once per idle batch, not once per message.
            if (!changed) return;
            try { CatalogChanged?.Invoke(); }
            catch (Exception ex) { Log("catalog change listener failed: " + ex.GetType().Name); }
        }

        private static void Stop()
        {
            lock (Gate)
            {
                // Each release step is isolated so one failure during quit does not stop the rest
                // from being disposed.
                try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle; }
                catch (Exception) { }
                try { schedule?.Dispose(); } catch (Exception) { }
                try { client?.Dispose(); } catch (Exception) { }
                schedule = null;
                client = null;
            }
        }
    }
}
