/*
 * Serves a line-delimited JSON protocol over a named pipe inside AutoCAD, one JSON request per
 * line in and one JSON reply per line out. HandleClientAsync reads each line, requires a
 * per-connection "auth" op first, and then sends the request either to DispatchManagedCadAsync,
 * whenever _managedCad is set, or to DispatchAsync. DispatchAsync applies the shipped-mode token
 * and op gates, checks argument names against OpSignatures, returns dry-run previews for mutating
 * ops, and runs most handlers through OnUiThreadAsync. Handler failures become ok=false replies
 * with the request id, so the connection survives them; only a failed read or write, or end of
 * stream, ends it. The LEAFVMCBEGIN and LEAFVMCEND LISP functions let LISP code report managed
 * call ids to _managedCad.
 */
#nullable disable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio.TestHost
{
    public partial class BTHostEntry : IExtensionApplication
    {
        /// <summary>
        /// Requests on one connection run strictly one after another, because the loop awaits each
        /// dispatch and writes its reply before reading the next line. Every line that is read gets
        /// exactly one reply line, unless writing that reply fails. The loop ends on cancellation,
        /// disconnection, end of stream, or any exception from a read or write.
        /// </summary>
        private static async Task HandleClientAsync(NamedPipeServerStream pipe, CancellationToken ct)
        {
            // Both wrappers leave the pipe open, so the caller keeps ownership of the stream. The
            // writer uses UTF-8 without a BOM and a bare "\n" so that each reply is exactly one
            // JSON line.
            var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, leaveOpen: true);
            // AutoFlush sends each reply as soon as WriteLineAsync finishes, so the client never
            // waits on a partly filled buffer.
            var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, leaveOpen: true)
            { AutoFlush = true, NewLine = "\n" };

            // Once this is set to true, nothing in the loop sets it back, so later requests on the
            // same connection skip the auth branch.
            bool authenticated = false;

            // The token is checked only here, between requests. ReadLineAsync is not given the
            // token, so a pending read keeps waiting until a line arrives or the pipe closes.
            while (!ct.IsCancellationRequested && pipe.IsConnected)
            {
                string line;
                // Any read exception, such as a broken pipe, ends the session without sending a
                // reply.
                try { line = await reader.ReadLineAsync().ConfigureAwait(false); }
                catch { break; }
                // A null line means the client closed its end of the pipe.
                if (line == null) break;

                JObject req;
                // JObject.Parse also throws for valid JSON that is not an object, such as an array
                // or a bare number, so those lines get the same id -1 reply.
                try { req = JObject.Parse(line); }
                catch (Exception e)
                {
                    // Unparseable lines get a reply with id -1, because no id can be read from
                    // them. The connection stays open for the next line.
                    try { await writer.WriteLineAsync(JsonConvert.SerializeObject(new { id = -1, ok = false, err = "bad json: " + e.Message })); }
                    catch { break; }
                    continue;
                }

                object resp;
                try
                {
                    // A missing id becomes 0, so replies to such requests carry id 0. A missing op
                    // becomes "", which matches none of the named ops.
                    var id = req.Value<int?>("id") ?? 0;
                    var op = req.Value<string>("op") ?? "";

                    // Authentication is kept per connection and starts false for each one. Until
                    // an "auth" op carries the matching session token, every request, including
                    // ping, gets an error reply.
                    if (!authenticated)
                    {
                        if (op == "auth")
                        {
                            // The token is read only from an args object. If args is absent or is
                            // not an object, provided is null.
                            var provided = (req["args"] as JObject)?.Value<string>("token");
                            // The comparison is made through FixedTimeEquals. A missing token
                            // arrives here as null, which is passed straight in.
                            if (FixedTimeEquals(provided, _sessionToken)) { authenticated = true; resp = new { id, ok = true, result = new { authed = true, version = Version } }; }
                            else resp = new { id, ok = false, err = "auth failed: invalid or missing token" };
                        }
                        else resp = new { id, ok = false, err = "auth required: first op on each connection must be 'auth' with the session token" };
                    }
                    else if (_managedCad != null)
                    {
                        // Once authenticated, a non-null _managedCad sends every op to the reduced
                        // dispatcher. This happens before the run gate and before DispatchAsync,
                        // so none of the full op set can be reached while the managed channel is
                        // active.
                        resp = await DispatchManagedCadAsync(req).ConfigureAwait(false);
                    }
                    else if (op == "run" && !_rawRunEnabled)
                    {
                        // This gate is checked only when _managedCad is null, and before
                        // DispatchAsync, which then applies its own shipped-mode checks to every
                        // other op.
                        resp = new { id, ok = false, err = "run refused: raw AutoCAD command execution is disabled in shipped (non-automation) mode" };
                    }
                    else
                    {
                        // DispatchAsync turns exceptions thrown inside its op switch into error
                        // envelopes itself. The catch below handles what escapes before that
                        // switch, and what escapes the auth and managed branches.
                        resp = await DispatchAsync(req).ConfigureAwait(false);
                    }
                }
                catch (Exception e)
                {
                    // This returns 0 when the id is absent, and the parse above has already
                    // succeeded, so req is never null here.
                    resp = new { id = req.Value<int?>("id") ?? 0, ok = false, err = e.GetType().Name + ": " + e.Message };
                }

                // The reply is written only after the whole request has finished. A failed write
                // ends the loop, because the client can no longer be answered.
                try { await writer.WriteLineAsync(JsonConvert.SerializeObject(resp)); }
                catch { break; }
            }
        }

        /// <summary>
        /// This is the reduced op set used while a managed CAD channel is active. It answers only
        /// ping, __meta_dispatch, vmc_status and lisp_eval, and any other op gets
        /// managed_cad_op_not_supported.
        /// </summary>
        private static async Task<object> DispatchManagedCadAsync(JObject request)
        {
            // Unlike HandleClientAsync, the op has no "" default here. A missing op stays null,
            // matches no case, and falls through to default.
            var id = request.Value<int?>("id") ?? 0;
            var op = request.Value<string>("op");
            switch (op)
            {
                case "ping":
                    // The process start time is converted to UTC and formatted with "O", the
                    // round-trip ISO 8601 pattern. This lets a client tell a restarted process
                    // from the one it met before.
                    var current = Process.GetCurrentProcess();
                    return new
                    {
                        id,
                        ok = true,
                        result = new
                        {
                            ready = true,
                            channel = "vmc-managed-cad.v1",
                            version = Version,
                            pid = current.Id,
                            pipe = PipeName,
                            process_started_at = current.StartTime.ToUniversalTime().ToString("O")
                        }
                    };
                // The ops array names three of the four ops that this switch answers.
                // __meta_dispatch itself is not in it.
                case "__meta_dispatch":
                    return new
                    {
                        id,
                        ok = true,
                        result = new
                        {
                            channel = "vmc-managed-cad.v1",
                            ops = new[] { "ping", "vmc_status", "lisp_eval" }
                        }
                    };
                // Status gets the call_id string from args, or null when args or call_id is
                // absent. The shape of the result is whatever _managedCad.Status returns.
                case "vmc_status":
                    return new
                    {
                        id,
                        ok = true,
                        result = _managedCad.Status((request["args"] as JObject)?.Value<string>("call_id"))
                    };
                // The LISP expression is sent to the active document's command line on the UI
                // thread. The trailing "\n" submits it. If no document is open, the send throws
                // managed_cad_document_missing.
                case "lisp_eval":
                    // EvaluateAsync receives the whole request and a callback that takes a wrapped
                    // expression string. The callback finishes once the string has been handed to
                    // SendStringToExecute on the UI thread. How the evaluation result is gathered
                    // and returned is left to EvaluateAsync.
                    return new
                    {
                        id,
                        ok = true,
                        result = await _managedCad.EvaluateAsync(request, async wrapped =>
                        {
                            await OnUiThreadAsync(() =>
                            {
                                var doc = Application.DocumentManager.MdiActiveDocument
                                    ?? throw new InvalidOperationException("managed_cad_document_missing");
                                // The flags activate the document, do not wrap up an inactive
                                // document, and echo the string on the command line.
                                doc.SendStringToExecute(wrapped + "\n", true, false, true);
                                // The return value only satisfies OnUiThreadAsync's result type.
                                return 0;
                            }).ConfigureAwait(false);
                        }).ConfigureAwait(false)
                    };
                // Ops from the full set, such as run or screenshot, also end up here while the
                // managed channel is active.
                default:
                    return new { id, ok = false, err = "managed_cad_op_not_supported" };
            }
        }

        /// <summary>
        /// This is the LISP entry that marks the start of a managed call. It returns false when
        /// there is no managed channel, when the argument is not a single string, or when anything
        /// throws.
        /// </summary>
        [LispFunction("LEAFVMCBEGIN")]
        public static bool ManagedCadBegin(ResultBuffer arguments)
        {
            try
            {
                // The && stops Begin from being called when no managed channel exists. A malformed
                // argument list still calls Begin, with a null id, and Begin decides the result.
                return _managedCad != null && _managedCad.Begin(ManagedCallId(arguments));
            }
            catch { return false; }
        }

        /// <summary>
        /// This is the end marker that pairs with LEAFVMCBEGIN. With no managed channel it returns
        /// false without calling End, and any exception from reading the id or from End also yields
        /// false.
        /// </summary>
        [LispFunction("LEAFVMCEND")]
        public static bool ManagedCadEnd(ResultBuffer arguments)
        {
            try
            {
                return _managedCad != null && _managedCad.End(ManagedCallId(arguments));
            }
            catch { return false; }
        }

        /// <summary>
        /// The call id is taken only from exactly one Text argument. Any other shape yields null.
        /// </summary>
        private static string ManagedCallId(ResultBuffer arguments)
        {
            // A null buffer gives null args and so a null call id, without throwing.
            var args = arguments?.AsArray();
            // For example, ("abc") gives "abc", while (1), ("abc" "def") or no arguments give
            // null.
            return args != null && args.Length == 1 && args[0].TypeCode == (int)LispDataType.Text
                ? args[0].Value as string
                : null;
        }

        /// <summary>
        /// This reports process, session, logon and document identity for the managed channel. It
        /// throws when no document is active or its name is blank.
        /// </summary>
        private static JObject ObserveManagedCad()
        {
            // The current process supplies the id, start time and session id in the reply. The
            // document check comes next, so a missing document fails before any token query.
            var current = Process.GetCurrentProcess();
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || string.IsNullOrWhiteSpace(doc.Name)) throw new InvalidOperationException("managed_cad_document_missing");
            string logon;
            // The identity is disposed when the block ends, so its token handle is used only
            // inside this block.
            using (var identity = WindowsIdentity.GetCurrent())
            {
                var data = Marshal.AllocHGlobal(64);
                try
                {
                    // Information class 10 is requested into a 64-byte buffer. The buffer is freed
                    // in the finally block, even when the call fails.
                    if (!GetTokenInformation(identity.Token, 10, data, 64, out _))
                        throw new InvalidOperationException("managed_cad_logon_unavailable");
                    // The two 32-bit words are printed high word first, as 8-digit hex, joined by
                    // ":". For example, 0x1 and 0x3e7 give "00000001:000003e7".
                    logon = ((uint)Marshal.ReadInt32(data, 12)).ToString("x8") + ":" + ((uint)Marshal.ReadInt32(data, 8)).ToString("x8");
                }
                finally { Marshal.FreeHGlobal(data); }
            }
            // The document name goes through Path.GetFullPath, so a relative name is resolved
            // against the process's current directory.
            return new JObject {
                ["process_id"] = current.Id,
                ["process_started_at"] = current.StartTime.ToUniversalTime().ToString("O"),
                ["session_id"] = current.SessionId,
                ["logon_id"] = logon,
                ["document_path"] = Path.GetFullPath(doc.Name)
            };
        }

        /// <summary>
        /// This returns null unless args holds _dry_run set to true. Otherwise it echoes the op and
        /// a copy of the args without the flag, and the op does not run.
        /// </summary>
        private static object DryRunPreview(string op, JObject args)
        {
            // DispatchAsync always passes a non-null object, because it replaces missing args with
            // an empty one. This check only matters for other callers.
            if (args == null) return null;
            // An absent or false _dry_run returns null, which lets the caller's `preview ?? ...`
            // run the real op.
            var dryRun = args.Value<bool?>("_dry_run") ?? false;
            if (!dryRun) return null;
            // The args are copied so that removing the flag does not change the caller's args.
            var copy = new JObject(args);
            copy.Remove("_dry_run");
            // For example, op "quit" with args {"_dry_run":true,"x":1} gives {_dry_run:true,
            // request:{name:"quit", args:{"x":1}}}.
            return new { _dry_run = true, request = new { name = op, args = copy } };
        }

        /// <summary>
        /// This returns null when args are acceptable. Ops missing from OpSignatures are not
        /// checked at all. Name matching is ordinal, so it is case-sensitive.
        /// </summary>
        private static string ValidateArgNames(string op, JObject args)
        {
            if (args == null) return null;
            // An op without a signature accepts any argument names.
            if (!OpSignatures.TryGetValue(op, out var allowed)) return null;
            var allowedSet = new HashSet<string>(allowed, StringComparer.Ordinal);
            // Only the first unknown name, in the order the properties appear in the JSON, is
            // reported, even when several are wrong.
            var bad = args.Properties().FirstOrDefault(p => !allowedSet.Contains(p.Name));
            if (bad == null) return null;
            // The _dry_run name is left out of the "expected" hint. If it was the only allowed
            // name, the full list is shown instead.
            var expected = allowed.Where(a => a != "_dry_run").ToArray();
            if (expected.Length == 0) expected = allowed;
            // "(none)" appears only when the signature itself is empty. Such a signature rejects
            // every argument name.
            var expectedList = expected.Length == 0 ? "(none)" : string.Join(", ", expected);
            // For example, allowed ["form","control","_dry_run"] with args {"form":"A","ctrl":"B"}
            // gives "unknown arg: ctrl. expected: form, control".
            return $"unknown arg: {bad.Name}. expected: {expectedList}";
        }

        /// <summary>
        /// Runs one authenticated request from the full op set and wraps it as {id, ok, result} or
        /// {id, ok:false, err}. Gating and argument validation happen before the try block.
        /// Handlers that read or change the drawing or forms are awaited through OnUiThreadAsync,
        /// while a few are called directly on the pipe thread.
        /// </summary>
        private static async Task<object> DispatchAsync(JObject req)
        {
            // Because op defaults to "", a request without an op reaches the default case and gets
            // "unknown op: ".
            var id = req.Value<int?>("id") ?? 0;
            var op = req.Value<string>("op") ?? "";

            // In shipped mode, a non-blank SessionAuthToken must also arrive as a top-level
            // "token" field, separate from args. Raw command and LISP ops are refused outright.
            if (IsShippedMode)
            {
                // When SessionAuthToken is blank, the per-request token check is skipped, but the
                // arbitrary-code gate below still applies.
                var expectedToken = SessionAuthToken;
                if (!string.IsNullOrWhiteSpace(expectedToken))
                {
                    // The token is read from the top level of the request. ValidateArgNames looks
                    // only at args, so this field never trips argument validation.
                    var providedToken = req.Value<string>("token");
                    if (!FixedTimeEquals(providedToken, expectedToken))
                    {
                        return new { id, ok = false, err = "unauthorized" };
                    }
                }
                // This check follows the token check, so a caller with a wrong token gets
                // "unauthorized" rather than the disabled-op message.
                if (IsArbitraryCodeOp(op))
                {
                    return new { id, ok = false, err = $"op '{op}' is disabled in shipped mode" };
                }
            }

            // A missing or non-object args value becomes an empty object. That way argument
            // validation and the lookups below never see null.
            var args = req["args"] as JObject ?? new JObject();
            // Validation runs before any dry-run check. A dry run that carries an unknown argument
            // name is rejected, and _dry_run must itself be listed in the signature of any op that
            // has one.
            var argError = ValidateArgNames(op, args);
            if (argError != null)
                return new { id, ok = false, err = argError };

            // Only the op switch is inside this try. Gating and validation failures above return
            // their own replies.
            try
            {
                // A handler that returns null still yields ok true with a null result.
                object result = null;
                switch (op)
                {
                    // The full-mode ping reports the current UTC time and a schema marker, in
                    // place of the managed-channel fields.
                    case "ping":
                        result = new
                        {
                            version = Version,
                            utc_now = DateTime.UtcNow,
                            ping_schema = "1",
                            pid = Process.GetCurrentProcess().Id
                        };
                        break;
                    // Sorting is ordinal, so "__meta_dispatch" sorts after any uppercase names and
                    // before lowercase ones like "accept_dialog", because '_' falls between the
                    // two letter ranges. Only ops present in OpSignatures are listed.
                    case "__meta_dispatch":
                        result = new
                        {
                            version = Version,
                            channel = "bthost_meta.v1",
                            ops = OpSignatures
                                .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                                .Select(kv => new { name = kv.Key, args = kv.Value })
                                .ToArray()
                        };
                        break;
                    case "plugin_info":
                        result = PluginInfo();
                        break;
                    case "run":
                        {
                            // "run" is the first op checked for a dry run. Any op that calls
                            // DryRunPreview returns its preview without touching the drawing.
                            var preview = DryRunPreview("run", args);
                            // An absent command is passed to RunCommand as null.
                            result = preview ?? await OnUiThreadAsync(()
                                => RunCommand(args.Value<string>("command")));
                        }
                        break;
                    // These five ops share one dispatcher. A RooftopOperationException from any of
                    // them reaches the catch below, which adds its details to the reply.
                    case "string_data_all":
                    case "run_and_wait":
                    case "create_panel_groups":
                    case "read_rooftop_receipt":
                    case "read_committed_state":
                        result = await DispatchRooftopAsync(op, args);
                        break;
                    case "screenshot":
                        result = await OnUiThreadAsync(()
                            => DumpScreenshot(args.Value<string>("target"), args.Value<string>("path")));
                        break;
                    case "dump_dwg":
                        result = await OnUiThreadAsync(()
                            => DumpDwgAs(args.Value<string>("path"),
                                                  args.Value<string>("version") ?? "2018"));
                        break;
                    case "list_forms":
                        result = await OnUiThreadAsync(() => ListForms());
                        break;
                    case "ui_find":
                    case "ui_list":
                        // This reads the UI index snapshot directly, without going through the UI
                        // thread. The query is timed with the raw Stopwatch ticks and frequency.
                        result = UiQueryWire(UiIndexQuery.Find(
                            UiIndexCollector.State.Current,
                            ReadUiQuery(args, list: op == "ui_list"),
                            Stopwatch.GetTimestamp(),
                            Stopwatch.Frequency));
                        break;
                    case "ui_wait":
                        // WaitUiIndexAsync is awaited on the pipe thread and gets the whole args
                        // object, so it reads its own settings.
                        result = await WaitUiIndexAsync(args);
                        break;
                    case "ui_stats":
                        // Stats are read directly, without marshalling to the UI thread.
                        result = UiIndexCollector.Stats();
                        break;
                    case "ui_click":
                        result = await OnUiThreadAsync(()
                            => UiIndexCollector.Click(args.Value<string>("id")));
                        break;
                    case "click":
                        // Unlike click_async, the reply waits until ClickControl returns on the UI
                        // thread.
                        result = await OnUiThreadAsync(()
                            => ClickControl(args.Value<string>("form"),
                                                     args.Value<string>("control")));
                        break;
                    case "click_async":
                    {
                        var acForm = args.Value<string>("form");
                        var acCtl  = args.Value<string>("control");
                        // The target is resolved on the UI thread first, so a missing control
                        // fails the request. The click itself is raised about 50 ms later, after
                        // the reply, so a modal dialog opened by the click cannot block the
                        // response.
                        var (acControl, acBtn) = await OnUiThreadAsync(()
                            => FindClickable(acForm, acCtl));
                        // This task is fire-and-forget. An exception raised by the delayed click
                        // is never reported to the client.
                        _ = Task.Run(async () =>
                        {
                            await Task.Delay(50);
                            await OnUiThreadAsync(() => RaiseButtonClick(acControl, acBtn));
                        });
                        // This reply is sent before the delayed click runs. It echoes only the
                        // names that were requested.
                        result = new { clicking = acCtl, form = acForm };
                        break;
                    }
                    case "set_text":
                        result = await OnUiThreadAsync(()
                            => SetText(args.Value<string>("form"),
                                               args.Value<string>("control"),
                                               args.Value<string>("value")));
                        break;
                    case "select":
                        result = await OnUiThreadAsync(()
                            => SelectItem(args.Value<string>("form"),
                                                    args.Value<string>("control"),
                                                    args.Value<string>("item")));
                        break;
                    case "inspect_combo":
                        // At most 50 combo items are requested unless max_items is given.
                        result = await OnUiThreadAsync(()
                            => InspectCombo(args.Value<string>("form"),
                                                     args.Value<string>("control"), args.Value<int?>("max_items") ?? 50));
                        break;
                    case "inspect_form_field":
                        // The field path is walked to a depth of 4 unless max_depth is given.
                        result = await OnUiThreadAsync(()
                            => InspectFormField(args.Value<string>("form"),
                                                         args.Value<string>("path"), args.Value<int?>("max_depth") ?? 4));
                        break;
                    case "palette_inspect_field":
                        result = await OnUiThreadAsync(()
                            => PaletteInspectField(
                                args.Value<string>("control"),
                                args.Value<int?>("max_depth") ?? 4));
                        break;
                    case "wait_for":
                        // WaitForAsync is not marshalled, so the pipe thread does the waiting. The
                        // default timeout is 10000 ms, which is 10 s.
                        result = await WaitForAsync(args.Value<string>("form"),
                                                     args.Value<int?>("timeout_ms") ?? 10000);
                        break;
                    case "dismiss_dialogs":
                        // A missing keep array gives an empty list, so no dialog title is
                        // exempted.
                        result = await OnUiThreadAsync(() => DismissDialogs(args.Value<JArray>("keep")?.ToObject<List<string>>() ?? new List<string>()));
                        break;
                    case "accept_dialog":
                        result = await OnUiThreadAsync(() => AcceptDialog(args));
                        break;
                    case "quit":
                    {
                        var preview = DryRunPreview("quit", args);
                        result = preview ?? await OnUiThreadAsync(() => {
                            // DBMOD is cleared so QUIT with _Y does not stop to ask about saving.
                            // If setting it fails, the quit still goes ahead.
                            try { Application.SetSystemVariable("DBMOD", 0); } catch { /* ignore */ }
                            // The "_" and "." prefixes are AutoCAD's standard forms for the
                            // English command name and the built-in, non-redefined command. "_Y"
                            // answers the quit prompt.
                            return RunCommand("_.QUIT _Y");
                        });
                        break;
                    }
                    case "open_dwg":
                        // read_only and close_others both default to false.
                        result = await OnUiThreadAsync(() =>
                            OpenDwg(args.Value<string>("path"),
                                            args.Value<bool?>("read_only") ?? false, args.Value<bool?>("close_others") ?? false));
                        break;
                    case "tail_cmdline":
                        // The last 20 command-line lines are requested unless lines is given.
                        result = await OnUiThreadAsync(() => TailCmdline(args.Value<int?>("lines") ?? 20));
                        break;
                    case "palette_state":
                        result = await OnUiThreadAsync(() => PaletteState());
                        break;
                    case "list_assemblies":
                        result = await OnUiThreadAsync(() => ListAssemblies(args.Value<string>("filter")));
                        break;
                    case "list_acad_commands":
                        result = await OnUiThreadAsync(() => ListAcadCommands(args.Value<string>("filter")));
                        break;
                    case "palette_list":
                        // Labels are left out unless include_labels is true.
                        result = await OnUiThreadAsync(() => PaletteList(args.Value<bool?>("include_labels") ?? false));
                        break;
                    case "palette_click":
                        result = await OnUiThreadAsync(() => PaletteClick(
                            args.Value<string>("control")));
                        break;
                    case "palette_set_text":
                        result = await OnUiThreadAsync(() => PaletteSetText(
                            args.Value<string>("control"),
                            args.Value<string>("value")));
                        break;
                    case "set_drawing_properties":
                    {
                        var preview = DryRunPreview("set_drawing_properties", args);
                        // Without a dry run, the whole args object goes to
                        // SetDrawingPropertiesWrite.
                        result = preview ?? await OnUiThreadAsync(()
                            => SetDrawingPropertiesWrite(args));
                        break;
                    }
                    case "get_drawing_properties":
                        result = await OnUiThreadAsync(() => GetDrawingProperties());
                        break;
                    case "get_settings":
                        result = await OnUiThreadAsync(() => GetSettings());
                        break;
                    case "list_panel_handles":
                        // An absent layer is passed on as null.
                        result = await OnUiThreadAsync(() => ListPanelHandles(args.Value<string>("layer")));
                        break;
                    case "list_layers":
                        result = await OnUiThreadAsync(() => ListLayers());
                        break;
                    case "entity_property":
                        // An absent entity_handle is passed on as null and comes back as
                        // entity_not_found. The same applies to the other handle-based entity ops.
                        result = await OnUiThreadAsync(() => GetEntityProperty(
                            args.Value<string>("entity_handle"),
                            args.Value<string>("property")));
                        break;
                    case "entity_bounds":
                        result = await OnUiThreadAsync(() => GetEntityBounds(
                            args.Value<string>("entity_handle")));
                        break;
                    case "entity_xdata":
                        result = await OnUiThreadAsync(() => ReadEntityXData(
                            args.Value<string>("entity_handle"), args.Value<string>("app_name")));
                        break;
                    case "read_panel_groups":
                        result = await OnUiThreadAsync(() => ReadPanelGroups());
                        break;
                    case "read_combiner_string_assignments":
                        result = await OnUiThreadAsync(() => ReadCombinerStringAssignments());
                        break;
                    case "read_estimator_artifacts":
                        result = await OnUiThreadAsync(() => ReadEstimatorArtifacts());
                        break;
                    case "read_resolve_journal":
                        result = await OnUiThreadAsync(() => ReadResolveJournal());
                        break;
                    case "read_block_xrecord":
                        // Both the handle and the key are passed through unchanged and may be
                        // null.
                        result = await OnUiThreadAsync(() => ReadBlockXrecord(
                            args.Value<string>("handle"),
                            args.Value<string>("key")));
                        break;
                    case "get_active_document":
                        result = await OnUiThreadAsync(() => GetActiveDocument());
                        break;
                    case "add_electrical_zone":
                    {
                        var preview = DryRunPreview("add_electrical_zone", args);
                        result = preview ?? await OnUiThreadAsync(()
                            => AddElectricalZone(args.Value<string>("name"), args.Value<int?>("color_index") ?? 1, args.Value<JArray>("panel_handles")));
                        break;
                    }
                    case "clear_electrical_zones":
                    {
                        var preview = DryRunPreview("clear_electrical_zones", args);
                        // This op takes no arguments other than the dry-run flag.
                        result = preview ?? await OnUiThreadAsync(
                            () => ClearElectricalZones());
                        break;
                    }
                    case "set_entity_xdata":
                    {
                        var preview = DryRunPreview("set_entity_xdata", args);
                        result = preview ?? await OnUiThreadAsync(()
                            => SetEntityXData(args));
                        break;
                    }
                    case "set_entity_property":
                    {
                        var preview = DryRunPreview("set_entity_property", args);
                        result = preview ?? await OnUiThreadAsync(()
                            => SetEntityProperty(args));
                        break;
                    }
                    case "update_electrical_zone":
                    {
                        var preview = DryRunPreview("update_electrical_zone", args);
                        result = preview ?? await OnUiThreadAsync(()
                            => UpdateElectricalZone(args));
                        break;
                    }
                    case "remove_electrical_zone":
                    {
                        var preview = DryRunPreview("remove_electrical_zone", args);
                        result = preview ?? await OnUiThreadAsync(()
                            => RemoveElectricalZone(args));
                        break;
                    }
                    case "upsert_annotation":
                    {
                        var preview = DryRunPreview("upsert_annotation", args);
                        result = preview ?? await OnUiThreadAsync(()
                            => UpsertAnnotation(args));
                        break;
                    }
                    case "upsert_schedule_table":
                    {
                        var preview = DryRunPreview("upsert_schedule_table", args);
                        result = preview ?? await OnUiThreadAsync(()
                            => UpsertScheduleTable(args));
                        break;
                    }
                    case "clear_estimator_artifact":
                    {
                        var preview = DryRunPreview("clear_estimator_artifact", args);
                        result = preview ?? await OnUiThreadAsync(()
                            => ClearEstimatorArtifact(args));
                        break;
                    }
                    // The batch submit and status ops run on the pipe thread. Only the confirm
                    // step is marshalled to the UI thread.
                    case "apply_batch_submit":
                        result = ApplyBatchSubmit(args);
                        break;
                    case "apply_batch_status":
                        result = ApplyBatchStatus(args);
                        break;
                    case "apply_batch_confirm":
                        result = await OnUiThreadAsync(() => ApplyBatchConfirm(args));
                        break;
                    case "palette_assign_strings_to_inverter":
                    {
                        var preview = DryRunPreview("palette_assign_strings_to_inverter", args);
                        // Any of the three values may be null when absent. The handler decides how
                        // to treat that.
                        result = preview ?? await OnUiThreadAsync(
                            () => PaletteAssignStringsToInverter(args.Value<string>("inverter_handle"), args.Value<JArray>("string_handles"), args.Value<string>("distribution_mode")));
                        break;
                    }
                    case "palette_advance":
                        result = await OnUiThreadAsync(() => PaletteAdvance());
                        break;
                    case "palette_back":
                        result = await OnUiThreadAsync(() => PaletteBack());
                        break;
                    case "palette_set_step":
                    {
                        // The values are read here, on the pipe thread, before marshalling.
                        // demo_mode, flow_type and scenario_name stay null when absent, while
                        // index defaults to 0.
                        var idx = args.Value<int?>("index") ?? 0;
                        var dm  = args.Value<bool?>("demo_mode");
                        var ft  = args.Value<int?>("flow_type");
                        var sn  = args.Value<string>("scenario_name");
                        result = await OnUiThreadAsync(() => PaletteSetStep(idx, dm, ft, sn));
                        break;
                    }
                    case "palette_refresh":
                        result = await OnUiThreadAsync(() => PaletteRefresh());
                        break;
                    case "palette_set_flow":
                        // flow_type defaults to 0. confirm_wipe is passed through as a string and
                        // may be null.
                        result = await OnUiThreadAsync(() => PaletteSetFlow(args.Value<int?>("flow_type") ?? 0, args.Value<string>("confirm_wipe")));
                        break;
                    // The native dialog and UIA ops also run off the UI thread. This lets them
                    // reach dialogs that may be blocking it.
                    case "dismiss_native_dialog":
                        // The button defaults to "OK".
                        result = DismissNativeDialog(
                            args.Value<string>("title"),
                            args.Value<string>("button") ?? "OK");
                        break;
                    case "native_dialog_set_text":
                        result = NativeDialogSetText(
                            args.Value<string>("title"),
                            args.Value<string>("control"),
                            args.Value<string>("text"));
                        break;
                    case "health_check":
                        // HealthCheck runs directly on the pipe thread.
                        result = HealthCheck();
                        break;
                    case "cancel_command":
                    {
                        var preview = DryRunPreview("cancel_command", args);
                        // CancelCommand is called directly, not through OnUiThreadAsync. By
                        // default it sends 3 escapes and verifies the result.
                        result = preview ?? CancelCommand(
                            args.Value<int?>("escapes") ?? 3,
                            args.Value<bool?>("verify") ?? true);
                        break;
                    }
                    case "palette_click_async":
                    {
                        var asyncCtl = args.Value<string>("control");
                        // This follows the click_async pattern. The palette button is resolved on
                        // the UI thread first, so an unresolved control fails the request, and the
                        // click runs about 50 ms later in an unobserved task.
                        var (control, btn) = await OnUiThreadAsync(() => ResolvePaletteButton(asyncCtl));
                        _ = Task.Run(async () =>
                        {
                            await Task.Delay(50);
                            await OnUiThreadAsync(() => RaiseButtonClick(control, btn));
                        });
                        result = new { clicking = asyncCtl };
                        break;
                    }
                    case "snapshot_form":
                        result = await OnUiThreadAsync(() => SnapshotForm(args.Value<string>("form")));
                        break;
                    case "dump_entities":
                        // Each filter array stays null when absent. Bounding boxes are included
                        // unless include_bbox is false.
                        result = await OnUiThreadAsync(() => DumpEntities(args.Value<JArray>("layers"), args.Value<JArray>("types"), args.Value<JArray>("xdata_apps"), args.Value<bool?>("include_bbox") ?? true));
                        break;
                    case "dump_geometry":
                        // Both limits stay null when absent, which leaves the cap to DumpGeometry.
                        result = await OnUiThreadAsync(() => DumpGeometry(args.Value<JArray>("layers"), args.Value<int?>("max_entities"), args.Value<int?>("max_points")));
                        break;
                    case "entity_detail":
                        result = await OnUiThreadAsync(() => EntityDetail(args.Value<string>("handle")));
                        break;
                    case "entity_details":
                        result = await OnUiThreadAsync(() => EntityDetails(
                            args["handles"] as JArray));
                        break;
                    case "lisp_eval":
                        // LispEvalAsync is awaited directly rather than through OnUiThreadAsync,
                        // with a 3000 ms timeout unless timeout_ms is given.
                        result = await LispEvalAsync(
                            args.Value<string>("expr"),
                            args.Value<int?>("timeout_ms") ?? 3000);
                        break;
                    case "viewport_transform":
                        result = await OnUiThreadAsync(() => ViewportTransform());
                        break;
                    case "point_at":
                        result = await OnUiThreadAsync(() => PointAt(
                            args.Value<int?>("screen_x") ?? 0,
                            args.Value<int?>("screen_y") ?? 0));
                        break;
                    case "world_to_screen":
                        result = await OnUiThreadAsync(() => WorldToScreen(
                            args.Value<double?>("world_x") ?? 0,
                            args.Value<double?>("world_y") ?? 0,
                            args.Value<double?>("world_z") ?? 0));
                        break;
                    case "screen_to_world":
                        result = await OnUiThreadAsync(() => ScreenToWorldView(
                            args.Value<double?>("screen_x") ?? 0,
                            args.Value<double?>("screen_y") ?? 0));
                        break;
                    case "move_entity":
                        result = await OnUiThreadAsync(() => MoveEntity(
                            args.Value<string>("handle"),
                            args.Value<double?>("dx") ?? 0,
                            args.Value<double?>("dy") ?? 0,
                            args.Value<double?>("dz") ?? 0));
                        break;
                    case "stretch_vertex":
                        result = await OnUiThreadAsync(() => StretchVertex(
                            args.Value<string>("handle"),
                            args.Value<int?>("vertex_index") ?? -1,
                            args.Value<double?>("new_x") ?? 0,
                            args.Value<double?>("new_y") ?? 0));
                        break;
                    case "select_entity":
                        result = await OnUiThreadAsync(() => SelectEntities(
                            args["handles"] as JArray));
                        break;
                    case "palette_close_all":
                        result = await OnUiThreadAsync(() => PaletteCloseAll());
                        break;
                    case "uia_find_window":
                        // The UI Automation ops also run on the pipe thread, like the native
                        // dialog ops.
                        result = UiaFindWindow(
                            args.Value<string>("title"),
                            args.Value<string>("class_name"));
                        break;
                    case "uia_click":
                        result = UiaClick(
                            args.Value<string>("window_title"),
                            args.Value<string>("button_name"));
                        break;
                    case "uia_list_top_windows":
                        result = UiaListTopWindows();
                        break;
                    case "zoom_to_layer":
                        result = await OnUiThreadAsync(() => ZoomToLayer(
                            args.Value<string>("layer") ?? "",
                            args.Value<double?>("margin") ?? 0.15));
                        break;
                    case "zoom_to_entity":
                        result = await OnUiThreadAsync(() => ZoomToEntity(
                            args.Value<string>("handle"), args.Value<double?>("margin") ?? 0.15));
                        break;
                    case "flash_layer":
                        result = await OnUiThreadAsync(() => FlashLayer(
                            args.Value<string>("layer") ?? "",
                            args.Value<int?>("count") ?? 3));
                        break;
                    case "validate_step":
                        // A missing step is passed as 0.
                        result = await OnUiThreadAsync(() => ValidateStep(args.Value<int?>("step") ?? 0));
                        break;
                    default:
                        // Unknown ops return directly with ok false and never reach the success
                        // envelope.
                        return new { id, ok = false, err = "unknown op: " + op };
                }
                // This is the only success envelope. Every case that breaks out of the switch
                // reaches it.
                return new { id, ok = true, result };
            }
            catch (RooftopOperationException ex)
            {
                // Only rooftop failures add the details field. All other exceptions get a plain
                // error string.
                return new { id, ok = false, err = ex.Message, details = ex.Details };
            }
            catch (Exception ex)
            {
                // For example, an ArgumentException with message "bad" gives "ArgumentException:
                // bad".
                return new { id, ok = false, err = ex.GetType().Name + ": " + ex.Message };
            }
        }

        // Ops that execute arbitrary AutoCAD commands or AutoLISP code.
        private static bool IsArbitraryCodeOp(string op)
        {
            // The shipped-mode gate in DispatchAsync uses this. lisp_eval on the managed channel
            // goes through DispatchManagedCadAsync instead, so this gate is never applied to it.
            switch (op)
            {
                case "run":
                case "run_and_wait":
                case "lisp_eval":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The list query turns off the actionable and visible filters no matter what the args say.
        /// The find query defaults both filters to true. Index -1 and limit 50 apply when they are
        /// not given.
        /// </summary>
        private static UiQuery ReadUiQuery(JObject args, bool list) => new()
        {
            Root = args.Value<string>("root"),
            Name = args.Value<string>("name"),
            Text = args.Value<string>("text"),
            Field = args.Value<string>("field"),
            Type = args.Value<string>("type"),
            ActionableOnly = !list && (args.Value<bool?>("actionable_only") ?? true),
            VisibleOnly = !list && (args.Value<bool?>("visible_only") ?? true),
            Index = args.Value<int?>("index") ?? -1,
            Limit = args.Value<int?>("limit") ?? 50
        };
    }
}
