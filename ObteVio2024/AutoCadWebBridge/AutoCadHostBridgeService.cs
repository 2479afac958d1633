/*
 * Runs queued host commands and publishes the drawing selection from AutoCAD's Idle event. Submit
 * places a command in a queue, and each Idle tick takes at most one command from it. The command
 * is dispatched under a document lock with the active drawing's fingerprint, binding and command
 * target. When there is no active document, or that path throws, the command is dispatched with
 * nulls and "unknown" instead. The callback goes to CallbackReady subscribers before ExportBytes
 * is cleared. On every tick the implied selection of a bound drawing is then published through
 * SelectionChanged.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using ObteVio.WebBridge;

namespace ObteVio.AutoCadWebBridge
{
    /// <summary>
    /// All AutoCAD database access is delegated to an active-document Idle
    /// dispatch.
    /// </summary>
    public sealed class AutoCadHostBridgeService
    {
        /// <summary>
        /// Filled by Submit and drained at most one item per Idle tick by DispatchAndPublish.
        /// </summary>
        private readonly HostCommandQueue _pending = new HostCommandQueue();
        private readonly HostCommandDispatcher _dispatcher = new HostCommandDispatcher();
        private readonly HostSelectionPublisher _selectionPublisher = new HostSelectionPublisher();
        /// <summary>
        /// Keeps Start and Stop idempotent, so OnIdle is never subscribed twice to
        /// Application.Idle.
        /// </summary>
        private bool _started;
        /// <summary>
        /// Written with Interlocked.Exchange and read with Interlocked.Read, so the 64-bit value is
        /// never read half-written.
        /// </summary>
        private long _sessionGeneration;

        public static AutoCadHostBridgeService Current { get; } = new AutoCadHostBridgeService();
        public event Action<HostCallback> CallbackReady;
        public event Action<HostSelectionEvent> SelectionChanged;

        public void Start()
        {
            if (_started) return;
            Application.Idle += OnIdle;
            _started = true;
        }

        public void Stop()
        {
            if (!_started) return;
            Application.Idle -= OnIdle;
            _started = false;
            // Stopping discards every queued command and makes the same BeginSession call that
            // BeginSelectionSession makes.
            _pending.Clear();
            _selectionPublisher.BeginSession();
        }

        public void BeginSelectionSession()
        {
            _selectionPublisher.BeginSession();
        }

        public void SetSessionGeneration(long generation)
        {
            Interlocked.Exchange(ref _sessionGeneration, generation);
        }

        /// <summary>
        /// Only enqueues the command and returns the queue's answer; it runs later on an Idle tick.
        /// The caller's generation travels with the command, while the generation current at
        /// dispatch time is read from _sessionGeneration.
        /// </summary>
        public bool Submit(HostCommand command, string documentFingerprint, long sessionGeneration)
        {
            return _pending.TryEnqueue(
                command,
                documentFingerprint,
                sessionGeneration,
                DateTimeOffset.UtcNow);
        }

        public void InvalidateCommand(Guid commandId)
        {
            _dispatcher.Invalidate(commandId);
        }

        private void OnIdle(object sender, EventArgs eventArgs)
        {
            // Exceptions are traced rather than propagated into AutoCAD's Idle event, so the
            // handler stays subscribed for the next tick.
            try { DispatchAndPublish(); }
            catch (Exception exception) { Trace.TraceError("Leaf host bridge Idle failed: {0}", exception); }
        }

        private void DispatchAndPublish()
        {
            // Read once so that command dispatch and selection publishing in this tick use the
            // same document.
            Document active = Application.DocumentManager.MdiActiveDocument;
            QueuedHostCommand queued;
            if (_pending.TryDequeue(DateTimeOffset.UtcNow, out queued))
            {
                HostCallback callback;
                // Without an active document a callback is still produced, with no fingerprint,
                // binding or target and an AutoCAD version of "unknown".
                if (active == null)
                {
                    callback = _dispatcher.DispatchAtIdle(
                    queued,
                    Interlocked.Read(ref _sessionGeneration),
                    null,
                    null,
                    null,
                    DateTimeOffset.UtcNow,
                    PluginVersion(),
                    "unknown");
                }
                else
                {
                    try
                    {
                        // Idle runs in application context, where AutoCAD requires the document to
                        // be locked before its database is accessed.
                        using (active.LockDocument())
                        {
                            callback = _dispatcher.DispatchAtIdle(
                            queued,
                            Interlocked.Read(ref _sessionGeneration),
                            DrawingDocumentFingerprint.Create(active.Database),
                            DrawingPlatformBindingStore.Read(active.Database),
                            new AutoCadHostCommandTarget(active),
                            DateTimeOffset.UtcNow,
                            PluginVersion(),
                            AutoCadVersion());
                        }
                    }
                    catch
                    {
                        // Reached if locking, fingerprinting, reading the binding or the locked
                        // dispatch itself throws. The command is then dispatched again as if no
                        // document were open.
                        callback = _dispatcher.DispatchAtIdle(
                        queued,
                        Interlocked.Read(ref _sessionGeneration),
                        null,
                        null,
                        null,
                        DateTimeOffset.UtcNow,
                        PluginVersion(),
                        "unknown");
                    }
                }
                // Handlers run synchronously here. The finally clears ExportBytes even if a
                // handler throws; that exception then reaches OnIdle and skips PublishSelection
                // for this tick.
                try
                {
                    var callbackReady = CallbackReady;
                    if (callbackReady != null) callbackReady(callback);
                }
                finally { callback.ExportBytes = null; }
            }

            // Runs on every tick, whether or not a command was dequeued.
            PublishSelection(active);
        }

        private void PublishSelection(Document document)
        {
            if (document == null) return;
            HostDocumentIdentity identity = DrawingPlatformBindingStore.Read(document.Database);
            // A drawing without a stored platform binding publishes nothing.
            if (identity == null) return;

            // Reads the pickfirst set. Any status other than OK is published as an empty
            // selection.
            PromptSelectionResult result = document.Editor.SelectImplied();
            // Null and erased ids are dropped, and the rest are sent as handle strings.
            System.Collections.Generic.IEnumerable<string> objectIds = result.Status == PromptStatus.OK
                ? result.Value.GetObjectIds()
                    .Where(id => !id.IsNull && !id.IsErased)
                    .Select(id => id.Handle.ToString())
                : Array.Empty<string>();
            // The resolver lets the publisher map a value back to an object id in this drawing.
            // SelectionChanged is passed as its current delegate, which is null when nothing is
            // subscribed.
            _selectionPublisher.Publish(
                identity,
                objectIds,
                DateTimeOffset.UtcNow,
                PluginVersion(),
                AutoCadVersion(),
                bounded => DrawingObjectBindingStore.ResolveSingleObjectId(document.Database, bounded),
                SelectionChanged);
        }

        private static string AutoCadVersion()
        {
            // Falls back to "unknown" when ACADVER returns null.
            return Application.GetSystemVariable("ACADVER")?.ToString() ?? "unknown";
        }

        private static string PluginVersion()
        {
            return typeof(AutoCadHostBridgeService).Assembly.GetName().Version?.ToString() ?? "unknown";
        }
    }
}
