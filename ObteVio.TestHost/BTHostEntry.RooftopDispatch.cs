/*
 * Runs rooftop automation operations described by a JSON operation name and arguments, each on the
 * AutoCAD UI thread under a deadline. DispatchRooftopAsync lets one operation run at a time
 * through the _rooftopBusy flag. It also refuses to start while an earlier UI task stored in
 * _rooftopPendingUi, or marked running by _rooftopUiExecuting, is unfinished. From there, a
 * request either sends a raw command string and waits for command events and an idle prompt,
 * builds panel groups through plugin types found by reflection, or reads committed state. Failures
 * surface as RooftopOperationException payloads marked retry_safe false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TF = System.Runtime.InteropServices.UnmanagedFunctionPointerAttribute;
using AcWin = Autodesk.AutoCAD.Windows;

namespace ObteVio.TestHost
{
    public partial class BTHostEntry : IExtensionApplication
    {
        static async Task<object> DispatchRooftopAsync(string op, JObject args)
        {
            if (IsShippedMode) throw new InvalidOperationException("rooftop operations require automation mode");
            // CompareExchange returns the earlier value, so a nonzero result means another call
            // holds the flag. Because this throw comes before the try, the finally below cannot
            // clear a flag that another call owns.
            if (Interlocked.CompareExchange(ref _rooftopBusy, 1, 0) != 0) throw new InvalidOperationException("another rooftop operation is active");
            try
            {
                // A cancelled UI wait cannot abort work already marshaled to the UI thread.
                // Keep the busy lock until that exact task reaches a terminal state.
                if ((Volatile.Read(ref _rooftopUiExecuting) != 0) ||
                    (_rooftopPendingUi != null && !_rooftopPendingUi.IsCompleted))
                    throw new InvalidOperationException("a timed-out rooftop UI operation is still pending; do not retry");

                // Operation names not matched here fall through to the default branch, where the
                // mode argument picks read or save_close_reopen.
                switch (op)
                {
                    case "run_and_wait":
                        return await RunAndWaitAsync(RequiredRooftopString(args, "command"), RooftopTimeout(args));
                    case "create_panel_groups":
                        // Only the Balanced group mode is accepted, compared without regard to
                        // case; any other value throws before the UI thread is touched.
                        if (!string.Equals(RequiredRooftopString(args, "group_mode"), "Balanced", StringComparison.OrdinalIgnoreCase))
                            throw new ArgumentException("group_mode must be Balanced");
                        var handles = args["panel_handles"] as JArray;
                        // Each element must be a JSON string of at most 256 characters, and the
                        // count must be from 1 up to RooftopHandleLimit; a number element such as
                        // 123 is rejected even though it would print as text.
                        if (handles == null || handles.Count == 0 || handles.Count > RooftopHandleLimit ||
                            handles.Any(h => h.Type != JTokenType.String || h.ToString().Length > 256))
                            throw new ArgumentException("panel_handles must contain 1 to 100000 handle strings");
                        // The stopwatch starts at dispatch, and this branch uses
                        // UiMarshalTimeoutMs rather than any timeout_ms in the arguments.
                        return await RooftopUiWithinAsync(() => CreateRooftopPanelGroups(handles), Stopwatch.StartNew(), UiMarshalTimeoutMs);
                    case "string_data_all":
                        // The full string data read has a fixed 120000 ms deadline; a timeout_ms
                        // argument is ignored here.
                        return await RooftopUiWithinAsync(StringDataAll, Stopwatch.StartNew(), 120000);
                    case "read_committed_state":
                        return await RooftopUiWithinAsync(ReadRooftopState, Stopwatch.StartNew(), 120000);
                    default:
                        // A missing mode means read; a present mode must be a nonempty string, so
                        // {"mode": ""} throws instead of defaulting.
                        string mode = args["mode"] == null ? "read" : RequiredRooftopString(args, "mode");
                        switch (mode)
                        {
                            case "save_close_reopen":
                                return await PersistRooftopReceiptAsync(RooftopTimeout(args));
                            case "read": return await RooftopUiWithinAsync(ReadRooftopState, Stopwatch.StartNew(), RooftopTimeout(args));
                            default: throw new ArgumentException("mode must be read or save_close_reopen");
                        }
                }
            }
            catch (RooftopOperationException) { throw; }
            catch (System.Exception ex)
            {
                // Reflection calls wrap exceptions in TargetInvocationException, so the inner
                // exception is reported to give the real type and message.
                // RooftopOperationException was rethrown unchanged above so its structured payload
                // survives.
                var root = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                throw new RooftopOperationException("rooftop_operation_failed", new JObject {
                    ["operation"] = op, ["message"] = root.Message, ["exception"] = root.GetType().Name, ["retry_safe"] = false
                });
            }
            finally { Interlocked.Exchange(ref _rooftopBusy, 0); }
        }

        /// <summary>
        /// Missing, non-string and whitespace-only values all throw; for example {"command": 5}
        /// fails the type check even though a cast would yield "5".
        /// </summary>
        static string RequiredRooftopString(JObject args, string name)
        {
            var v = args[name];
            if (v == null || v.Type != JTokenType.String || string.IsNullOrWhiteSpace((string)args[name]))
                throw new ArgumentException(name + " must be a nonempty string");
            return (string)args[name];
        }
        /// <summary>
        /// With no timeout_ms the default is 120000. Non-integer JSON such as 500.0 or "500" is
        /// rejected. The value is read as long and checked against 100..600000 inclusive before the
        /// int cast, so 700000 or 2^40 throws instead of wrapping.
        /// </summary>
        static int RooftopTimeout(JObject args)
        {
            if (args["timeout_ms"] == null) return 120000;
            if (args["timeout_ms"].Type != JTokenType.Integer)
                throw new ArgumentException("timeout_ms must be an integer");
            long raw = args.Value<long>("timeout_ms");
            if (raw < 100 || raw > 600000) throw new ArgumentException("timeout_ms must be between 100 and 600000");
            return (int)raw;
        }

        /// <summary>
        /// The deadline counts from when the clock started, not from this call; with timeoutMs
        /// 120000 and the clock at 1500 ms, the wait gets 118500 ms.
        /// </summary>
        static async Task<T> RooftopUiWithinAsync<T>(Func<T> action, Stopwatch clock, int timeoutMs)
        {
            int remaining = timeoutMs - (int)clock.ElapsedMilliseconds;
            if (remaining <= 0) throw new TimeoutException("rooftop deadline exceeded");
            Task<T> work = null;
            // While the delegate runs on the UI thread, _rooftopUiExecuting stays 1, so a new
            // dispatch is refused even if this caller's wait has already timed out.
            work = OnUiThreadAsync(() => { Interlocked.Exchange(ref _rooftopUiExecuting, 1);
                try {
                // If the queued delegate only starts after the deadline, action never runs. If
                // action finishes late, its result is dropped with a TimeoutException, but any
                // changes it made remain.
                if (clock.ElapsedMilliseconds >= timeoutMs) throw new TimeoutException("rooftop operation expired before UI dispatch");
                var r = action();
                if (clock.ElapsedMilliseconds >= timeoutMs) throw new TimeoutException("rooftop operation completed after its deadline");
                return r; } finally { Interlocked.Exchange(ref _rooftopUiExecuting, 0); } });
            // The task is stored so the next dispatch can see whether this work is still
            // unfinished after the caller gave up.
            _rooftopPendingUi = work;
            if (await Task.WhenAny(work, Task.Delay(remaining)) != work)
            {
                // The abandoned task's exception is read so a later fault is observed rather than
                // left unobserved.
                work.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                throw new TimeoutException("rooftop operation timed out; outcome unknown; do not retry");
            }
            // Awaiting the finished task rethrows any exception from action or from the deadline
            // checks.
            return await work;
        }

        /// <summary>
        /// Requires an active document, no active command (GetCmdActive 0) and no modal dialog
        /// reported by HealthCheck. Passing writable also rejects a read-only document.
        /// </summary>
        static Document RooftopDocument(bool writable = false)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) throw new InvalidOperationException("no active document");
            if (GetCmdActive() != 0 || ((JObject)HealthCheck()).Value<bool>("modal_open"))
                throw new InvalidOperationException("document is not at an idle top-level prompt");
            if (writable && doc.IsReadOnly) throw new InvalidOperationException("active document is read-only");
            return doc;
        }
        /// <summary>
        /// TrimStart removes any run of leading underscores and dots, so " ._line" becomes "LINE",
        /// matching the global command names reported by command events.
        /// </summary>
        static string RooftopCommandName(string command)
        {
            return command.Trim().TrimStart('_', '.').ToUpperInvariant();
        }
        /// <summary>
        /// Subscribes to the document's command events and Application.Idle, then sends the string.
        /// It resolves when the expected command and any nested commands have finished and the
        /// prompt is idle again. It throws a RooftopOperationException if the command does not end
        /// normally or the timeout passes first.
        /// </summary>
        static async Task<JObject> RunAndWaitAsync(string command, int timeoutMs)
        {
            if (!_rawRunEnabled || IsShippedMode) throw new InvalidOperationException("raw command execution is disabled");
            // Newline, carriage return and tab are the only control characters allowed, since they
            // separate command input.
            if (command.Length > 16384 || command.Any(c => char.IsControl(c) && c != '\n' && c != '\r' && c != '\t'))
                throw new ArgumentException("command contains unsupported control characters or exceeds 16384 characters");
            // The dispatcher has already rejected whitespace-only strings, so the split yields at
            // least one token, and its normalized form is the command name to wait for.
            string expected = RooftopCommandName(command.TrimStart().Split(new[] { ' ', '\t', '\r', '\n' },
                StringSplitOptions.RemoveEmptyEntries)[0]);
            // A trailing newline is added when missing so the command line submits the input.
            string sent = command.EndsWith("\n", StringComparison.Ordinal) ? command : command + "\n";
            var clock = Stopwatch.StartNew();
            // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
            // the Idle handler that sets the result.
            var completion = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            Document doc = null; bool started = false; string outcome = null; int depth = 0, expired = 0;
            CommandEventHandler start = null, ended = null, failed = null, cancelled = null; EventHandler idle = null;
            // Document events are unsubscribed only if the document is still in the
            // DocumentManager, because after CLOSE the document no longer exists.
            Action detach = () => { Application.Idle -= idle; if (doc != null && Application.DocumentManager.Cast<Document>().Any(d => ReferenceEquals(d, doc)))
            { doc.CommandWillStart -= start; doc.CommandEnded -= ended; doc.CommandFailed -= failed; doc.CommandCancelled -= cancelled; } };
            // depth counts commands started since the expected one began. The outcome is recorded
            // only when it returns to zero; for example LINE starts (1), a transparent command
            // starts (2) and ends (1), then LINE ends (0) and the outcome becomes "ended".
            Action<string, CommandEventArgs> finish = (status, e) => { if (!started || depth <= 0) return; if (--depth == 0) outcome = status; };
            // Commands starting before the expected name are ignored; once it has started, every
            // later start adds to depth.
            start = (s, e) => { if (!started) { if (RooftopCommandName(e.GlobalCommandName) != expected) return; started = true; } ++depth; };
            ended = (s, e) => finish("ended", e); failed = (s, e) => finish("failed", e); cancelled = (s, e) => finish("cancelled", e);
            // The idle handler completes only after an outcome is recorded with depth zero and
            // HealthCheck shows no active command and no modal dialog; otherwise it waits for the
            // next idle.
            idle = (s, e) => {
                // After the timeout path sets expired, the next idle call only unsubscribes
                // everything.
                if (Volatile.Read(ref expired) != 0) { detach(); return; }
                if (started && expected == "CLOSE" && !Application.DocumentManager.Cast<Document>().Any(d => ReferenceEquals(d, doc)))
                { outcome = "ended"; depth = 0; }   // CLOSE has no CommandEnded after it destroys the document.
                if (outcome == null || depth != 0) return;
                try {
                    var health = (JObject)HealthCheck();
                    if (health.Value<int>("cmdactive") != 0 || health.Value<bool>("modal_open")) return;
                    var current = Application.DocumentManager.MdiActiveDocument;
                    health["outcome"] = outcome; health["sent"] = sent; health["started"] = started;
                    health["elapsed_ms"] = clock.ElapsedMilliseconds; health["retry_safe"] = false;
                    health["cmdline_tail"] = JObject.FromObject(TailCmdline(40))["lines"];
                    bool stillOpen = Application.DocumentManager.Cast<Document>().Any(d => ReferenceEquals(d, doc));
                    // If the original document is still open but another one is now active, the
                    // result would describe the wrong drawing, so this throws.
                    if (stillOpen && !ReferenceEquals(current, doc)) throw new InvalidOperationException("active document changed during command");
                    // dbmod is -1 when no document is active, for example after CLOSE of the last
                    // drawing.
                    health["document_closed"] = !stillOpen; health["dbmod"] = current == null ? -1 : Convert.ToInt32(Application.GetSystemVariable("DBMOD"));
                    detach(); completion.TrySetResult(health);
                } catch (System.Exception ex) { detach(); completion.TrySetException(ex); }
            };
            // Subscriptions are made before SendStringToExecute so the start event of the sent
            // command cannot be missed. The expired and clock checks stop a late-running dispatch
            // from sending anything.
            var dispatch = OnUiThreadAsync(() => {
                if (Volatile.Read(ref expired) != 0 || clock.ElapsedMilliseconds >= timeoutMs) throw new TimeoutException("command expired before dispatch");
                doc = RooftopDocument();
                doc.CommandWillStart += start; doc.CommandEnded += ended; doc.CommandFailed += failed; doc.CommandCancelled += cancelled;
                Application.Idle += idle;
                // The arguments ask AutoCAD to activate the document, not wrap up an inactive one,
                // and echo the command.
                try { doc.SendStringToExecute(sent, true, false, true); }
                catch { detach(); throw; }
                return true; });
            _rooftopPendingUi = dispatch;
            // One delay task serves both waits, so dispatch and completion together share a single
            // timeoutMs budget.
            var timeout = Task.Delay(timeoutMs);
            try {
                if (await Task.WhenAny(dispatch, timeout) == dispatch) {
                    await dispatch;
                    if (await Task.WhenAny(completion.Task, timeout) == completion.Task) {
                        var r = await completion.Task;
                        // A failed or cancelled command becomes command_failed or
                        // command_cancelled, carrying the full health payload.
                        if (r.Value<string>("outcome") != "ended") throw new RooftopOperationException("command_" + r.Value<string>("outcome"), r);
                        return r;
                    }
                }
                // Reached when either wait lost to the timeout; the command may still be running,
                // so the outcome is reported as unknown.
                var timedOut = (JObject)HealthCheck(); timedOut["outcome"] = "unknown_timeout"; timedOut["started"] = started;
                timedOut["elapsed_ms"] = clock.ElapsedMilliseconds; timedOut["retry_safe"] = false; timedOut["sent"] = sent;
                throw new RooftopOperationException("command_timeout", timedOut);
            } finally {
                // This runs on success as well: setting expired makes any pending idle call
                // detach, and a detach is also queued on the UI thread. Both fire-and-forget tasks
                // have their faults observed.
                Interlocked.Exchange(ref expired, 1);
                OnUiThreadAsync(() => { detach(); return true; }).ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                dispatch.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        /// <summary>
        /// The type is looked up in the plugin assembly first. If not found there, the code walks
        /// BranchCmd's base type chain and asks each base type's assembly.
        /// </summary>
        static Type RooftopPluginType(string name)
        {
            var asm = FindPluginAssembly() ?? throw new InvalidOperationException("plugin assembly not loaded");
            Type t = asm.GetType("ObteVio." + name);
            for (var b = asm.GetType("ObteVio.BranchCmd"); t == null && b != null; b = b.BaseType)
                t = b.Assembly.GetType("ObteVio." + name);
            return t ?? throw new TypeLoadException("ObteVio." + name);
        }
        /// <summary>
        /// A public instance property takes precedence over a public field of the same name; if
        /// neither exists, MissingMemberException is thrown.
        /// </summary>
        static object RooftopMember(object target, string name)
        {
            var t = target.GetType();
            var p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (p != null) return p.GetValue(target);
            var f = t.GetField(name, BindingFlags.Public | BindingFlags.Instance);
            if (f != null) return f.GetValue(target);
            throw new MissingMemberException(t.FullName, name);
        }
        /// <summary>
        /// Failure means ok is false, an error is present, warnings is nonempty, or skipped is a
        /// nonempty array or an integer above zero. {"ok":true,"skipped":0} passes, while
        /// {"skipped":["x"]} throws semantic_extraction_failed.
        /// </summary>
        static JObject RooftopStrict(object value, string reader)
        {
            var jo = value as JObject ?? JObject.FromObject(value);
            var skipped = jo["skipped"];
            if (jo.Value<bool?>("ok") == false || jo["error"] != null || (jo["warnings"] as JArray)?.Count > 0 ||
                (skipped is JArray && ((JArray)skipped).Count > 0) ||
                (skipped != null && skipped.Type == JTokenType.Integer && skipped.Value<int>() > 0))
                throw new RooftopOperationException("semantic_extraction_failed", new JObject { ["reader"] = reader, ["details"] = jo });
            return jo;
        }
        static JArray RooftopSort(IEnumerable<JToken> items, string key)
        {
            return new JArray(items.OrderBy(t => (string)t[key], StringComparer.Ordinal));
        }
        /// <summary>
        /// Validates the requested handles against the drawing and existing groups, then calls the
        /// plugin's CreatePanelGroupsFromHandles through reflection. It rereads the live groups to
        /// confirm every created group exists, and reports any valid handle that did not land in a
        /// group.
        /// </summary>
        static JObject CreateRooftopPanelGroups(JArray requested)
        {
            var doc = RooftopDocument(true);
            // Panels already in any existing group are collected first, so they are rejected
            // rather than grouped twice.
            var before = RooftopStrict(ReadPanelGroups(), "read_panel_groups");
            var assigned = new HashSet<string>(((JArray)before["groups"]).SelectMany(g => g["panelHandles"].Values<string>()),
                StringComparer.OrdinalIgnoreCase);
            var valid = new List<string>(); var rejected = new JArray(); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (var token in requested)
                {
                    // Handles are trimmed and uppercased, so " 1a" and "1A" count as duplicates.
                    // The checks run in order, and the first failing one gives the reason.
                    string handle = token.ToString().Trim().ToUpperInvariant(); string reason = null;
                    if (!TryParseHandle(handle, out Handle h)) reason = "invalid_handle";
                    else if (!seen.Add(handle)) reason = "duplicate_input";
                    else if (assigned.Contains(handle)) reason = "already_assigned";
                    else
                    {
                        if (!doc.Database.TryGetObjectId(h, out ObjectId id) || id.IsNull) reason = "handle_did_not_resolve";
                        else if (id.IsErased) reason = "entity_erased";
                        else { var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            // Only block references and polylines are accepted; any other entity
                            // type is rejected.
                            if (!(e is BlockReference) && !(e is Polyline)) reason = "unsupported_entity_type"; }
                    }
                    if (reason == null) valid.Add(handle);
                    else rejected.Add(new JObject { ["handle"] = handle, ["reason"] = reason });
                }
                // The transaction only read objects; committing ends it normally.
                tr.Commit();
            }
            // The plugin object is built with its non-public six-parameter constructor, using null
            // prompt and writer objects bound to this database.
            var uiActionType = RooftopPluginType("BranchCmdCore");
            var prompt = Activator.CreateInstance(RooftopPluginType("NullUserPrompt"));
            prompt.GetType().GetProperty("Db").SetValue(prompt, doc.Database);
            var writer = RooftopPluginType("NullMessageWriter").GetField("Instance").GetValue(null);
            var uiAction = uiActionType.GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance)
                .Single(c => c.GetParameters().Length == 6)
                .Invoke(new[] { doc.Database, writer, prompt, Activator.CreateInstance(RooftopPluginType("PropertiesSettingsAdapter")),
                    Activator.CreateInstance(RooftopPluginType("AppDesignStateAdapter")), Activator.CreateInstance(RooftopPluginType("DrawingProperties")) });
            var createdHandles = new List<string>();
            // The document is locked only when there is something to create; with no valid handles
            // the plugin is not called and createdHandles stays empty.
            if (valid.Count > 0) using (doc.LockDocument())
            {
                createdHandles = ((IEnumerable)uiActionType.GetMethod("CreatePanelGroupsFromHandles").Invoke(uiAction, new object[] { valid }))
                    .Cast<string>().ToList();
            }
            var saveError = RooftopMember(uiAction, "LastSaveBlockExceptionMessage") as string;
            var drops = JObject.FromObject(RooftopMember(uiAction, "LastDropStats"));
            // A save error, an outline failure message or any outline batch failures count as
            // failure, even if some groups were created.
            if (!string.IsNullOrEmpty(saveError) || !string.IsNullOrEmpty((string)drops["OutlineFailure"]) || (drops.Value<int?>("OutlineBatchFailures") ?? 0) > 0)
                throw new RooftopOperationException("group_creation_failed", new JObject {
                    ["save_error"] = saveError, ["drop_reasons"] = drops, ["retry_safe"] = false });
            var live = RooftopStrict(ReadPanelGroups(), "read_panel_groups");
            var liveHandles = new HashSet<string>(((JArray)live["groups"]).Select(g => (string)g["groupBlockHandle"]), StringComparer.OrdinalIgnoreCase);
            // Each created handle must appear as a group block handle in the reread.
            if (createdHandles.Any(h => !liveHandles.Contains(h))) throw new InvalidOperationException("created group missing from live reread");
            var assignedAfter = new HashSet<string>(((JArray)live["groups"]).SelectMany(g => g["panelHandles"].Values<string>()),
                StringComparer.OrdinalIgnoreCase);
            // Valid handles that are absent from every live group are added as not_in_live_group,
            // each with a copy of the drop statistics.
            foreach (var handle in valid.Where(h => !assignedAfter.Contains(h)))
                rejected.Add(new JObject { ["handle"] = handle, ["reason"] = "not_in_live_group", ["drop_reasons"] = drops.DeepClone() });
            // Created and live handle lists are sorted ordinally, while rejected_handles keeps the
            // order in which rejections were added.
            return new JObject { ["group_mode"] = "Balanced",
                ["created_handles"] = new JArray(createdHandles.OrderBy(h => h, StringComparer.Ordinal)),
                ["live_handles"] = new JArray(liveHandles.OrderBy(h => h, StringComparer.Ordinal)),
                ["rejected_handles"] = new JArray(rejected.Select(r => r["handle"])),
                ["rejections"] = rejected, ["drop_reasons"] = drops, ["live"] = live };
        }
    }
}
