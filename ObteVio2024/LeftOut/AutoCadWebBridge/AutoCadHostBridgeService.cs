/*
 * Runs host commands one at a time on AutoCAD's Idle event and then reports the active drawing's
 * current selection. Other code queues commands through Submit, and Start hooks Idle only once.
 * Each Idle pass takes at most one due command from the queue. It dispatches that command with the
 * active document locked, passing the document's fingerprint, binding and command target, and
 * hands the result to CallbackReady subscribers. Every pass then publishes the implied selection.
 * The session generation is written and read only through Interlocked. Stop unhooks Idle, empties
 * the queue and starts a new selection session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using ObteVio.WebBridge;

namespace ObteVio.AutoCadWebBridge
{
    public sealed class AutoCadHostBridgeService
    {
        public static AutoCadHostBridgeService Current { get; } = new AutoCadHostBridgeService();
        private readonly HostCommandQueue _pending = new HostCommandQueue();
        private readonly HostCommandDispatcher _dispatcher = new HostCommandDispatcher();
        private readonly HostSelectionPublisher _selectionPublisher = new HostSelectionPublisher();
        /// <summary>
        /// Lets Start and Stop return at once when the service is already in the requested state,
        /// so OnIdle is attached at most once.
        /// </summary>
        private bool _started;
        /// <summary>
        /// Set by SetSessionGeneration with Interlocked.Exchange and read with Interlocked.Read on
        /// each dispatch, so the 64-bit value is never read half-written.
        /// </summary>
        private long _sessionGeneration;
        public event Action<HostCallback> CallbackReady;
        public event Action<HostSelectionEvent> SelectionChanged;
        public void Start() { if (_started) return; Application.Idle += OnIdle; _started = true; }
        public void Stop()
        {
            if (!_started) return;
            Application.Idle -= OnIdle;
            _started = false;
            _pending.Clear();
            // This is the same call as BeginSelectionSession, so stopping also begins a new
            // selection session.
            _selectionPublisher.BeginSession();
        }
        public void BeginSelectionSession() { _selectionPublisher.BeginSession(); }
        public void SetSessionGeneration(long generation) { Interlocked.Exchange(ref _sessionGeneration, generation); }
        /// <summary>
        /// Stamps the command with the current UTC time. A false result is the queue's refusal,
        /// passed back unchanged.
        /// </summary>
        public bool Submit(HostCommand command, string documentFingerprint, long sessionGeneration)
        {
            return _pending.TryEnqueue(command, documentFingerprint, sessionGeneration, DateTimeOffset.UtcNow);
        }
        public void InvalidateCommand(Guid commandId) { _dispatcher.Invalidate(commandId); }
        private void OnIdle(object sender, EventArgs eventArgs)
        {
            // Any exception, including one thrown by a CallbackReady subscriber, is traced here
            // and not allowed to leave the Idle handler.
            try { DispatchAndPublish(); }
            catch (Exception ex) { System.Diagnostics.Trace.TraceError("Leaf host bridge Idle failed: {0}", ex); }
        }

        private void DispatchAndPublish()
        {
            // Read once and used for both the dispatch and the selection publishing in this pass.
            var document = Application.DocumentManager.MdiActiveDocument;
            QueuedHostCommand pending;
            if (_pending.TryDequeue(DateTimeOffset.UtcNow, out pending))
            {
                HostCallback callback;
                // With no active document the command is still dispatched, with a null
                // fingerprint, binding and target and the version "unknown", so it still gets a
                // callback.
                if (document == null)
                    callback = _dispatcher.DispatchAtIdle(pending, Interlocked.Read(ref _sessionGeneration), null, null, null,
                        DateTimeOffset.UtcNow, PluginVersion(), "unknown");
                else
                {
                    // If locking or reading the document throws, the same null-target dispatch
                    // runs instead, so the dequeued command is not dropped.
                    try
                    {
                        using (document.LockDocument())
                            callback = _dispatcher.DispatchAtIdle(pending, Interlocked.Read(ref _sessionGeneration),
                                DrawingDocumentFingerprint.Create(document.Database),
                                DrawingPlatformBindingStore.Read(document.Database),
                                new AutoCadHostCommandTarget(document), DateTimeOffset.UtcNow, PluginVersion(),
                                AutoCadVersion());
                    }
                    catch
                    {
                        callback = _dispatcher.DispatchAtIdle(pending, Interlocked.Read(ref _sessionGeneration), null, null,
                            null, DateTimeOffset.UtcNow, PluginVersion(), "unknown");
                    }
                }
                // The handler is copied to a local first. ExportBytes is cleared in finally, so
                // the payload is released after subscribers run even if one of them throws.
                try { var handler = CallbackReady; if (handler != null) handler(callback); }
                finally { callback.ExportBytes = null; }
            }
            // Runs on every Idle pass, whether or not a command was dequeued.
            PublishSelection(document);
        }

        private void PublishSelection(Document document)
        {
            if (document == null) return;
            var drawing = DrawingPlatformBindingStore.Read(document.Database);
            // Only drawings with a stored platform binding publish a selection.
            if (drawing == null) return;
            var result = document.Editor.SelectImplied();
            // Any status other than OK gives an empty selection. Null and erased ids are filtered
            // out, and the rest are sent as handle strings.
            IEnumerable<string> ids = result.Status != PromptStatus.OK
                ? Array.Empty<string>()
                : result.Value.GetObjectIds()
                    .Where(id => !id.IsNull && !id.IsErased).Select(id => id.Handle.ToString());
            // The lambda resolves a bounded identifier to an object id in this document's
            // database. SelectionChanged is passed as the event delegate to raise.
            _selectionPublisher.Publish(drawing, ids, DateTimeOffset.UtcNow, PluginVersion(), AutoCadVersion(),
                bounded => DrawingObjectBindingStore.ResolveSingleObjectId(document.Database, bounded),
                SelectionChanged);
        }

        private static string AutoCadVersion()
        {
            // Reads the ACADVER system variable and falls back to "unknown" when it is null.
            return Application.GetSystemVariable("ACADVER")?.ToString() ?? "unknown";
        }

        private static string PluginVersion()
        {
            return typeof(AutoCadHostBridgeService).Assembly.GetName().Version?.ToString() ?? "unknown";
        }
    }
}
