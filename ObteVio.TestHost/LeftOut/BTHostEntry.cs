/*
 * Serves a line-based JSON request and reply protocol over a named pipe inside AutoCAD.
 * HandleClientAsync reads one request per line, holds each connection until a correct "auth" op
 * arrives, then sends requests to DispatchManagedCadAsync when _managedCad is set and to
 * DispatchAsync otherwise. Every reply is a single JSON line carrying the request id, an ok flag,
 * and either a value or an error. Most ops that touch drawings or WinForms run on the UI thread
 * through OnUiThreadAsync, and many writing ops first check for a "_dry_run" preview. The
 * LEAFVMCBEGIN and LEAFVMCEND Lisp functions report the begin and end of a call id back to
 * _managedCad.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using acApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using System.Diagnostics;

namespace ObteVio.TestHost
{
    public partial class BTHostEntry : IExtensionApplication
    {
        // Reads one JSON request per line; the first op on each connection
        // must be "auth" with the session token.
        private static async Task HandleClientAsync(NamedPipeServerStream pipe, System.Threading.CancellationToken ct)
        {
            // Passing false for BOM detection means input is always read as UTF-8, and leaveOpen
            // keeps the pipe owned by the caller rather than by this reader.
            var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, leaveOpen: true);
            // UTF8Encoding(false) writes no byte order mark, which would otherwise prefix the
            // first reply line; AutoFlush sends each reply at once, and NewLine "\n" replaces the
            // Windows "\r\n" default so each reply ends in a single LF.
            var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true, NewLine = "\n" };
            // Held per connection, so a client that reconnects starts unauthenticated and must
            // send "auth" again.
            bool authenticated = false;
            // The loop ends on cancellation, on disconnect, at end of stream, or when any read or
            // write throws.
            while (!ct.IsCancellationRequested && pipe.IsConnected)
            {
                string line;
                // A failed read, such as on a broken pipe, ends this session instead of escaping
                // the method.
                try { line = await reader.ReadLineAsync().ConfigureAwait(false); }
                catch { break; }
                // ReadLineAsync returns null once the client has closed its end of the pipe.
                if (line == null) break;

                JObject req;
                // A line that is not a JSON object gets an error reply with id -1, because no id
                // could be read, and the connection stays open for the next line.
                try { req = JObject.Parse(line); }
                catch (System.Exception ex)
                {
                    try { await writer.WriteLineAsync(JsonConvert.SerializeObject(new { id = -1, ok = false, error = "bad json: " + ex.Message })); }
                    catch { break; }
                    continue;
                }

                object resp;
                try
                {
                    // A missing or null id becomes 0 and a missing op becomes "", so these cases
                    // fall through to the error replies below.
                    int id = req.Value<int?>("id") ?? 0;
                    string op = req.Value<string>("op") ?? "";
                    // Before auth, no op is dispatched; each one only gets an error reply, and the
                    // connection stays open so the client can still authenticate.
                    if (!authenticated)
                    {
                        if (op == "auth")
                        {
                            var aArgs = req["args"] as JObject;
                            // gotTok is null when args is missing, is not an object, or has no
                            // token, and FixedTimeEquals then decides the result against
                            // _sessionToken.
                            var gotTok = aArgs?.Value<string>("token");
                            if (FixedTimeEquals(gotTok, _sessionToken))
                            {
                                authenticated = true;
                                // The success reply carries the host Version, so the client learns
                                // it at login.
                                resp = new { id, ok = true, value = new { ok = true, version = Version } };
                            }
                            else
                            {
                                resp = new { id, ok = false, error = "auth failed: invalid or missing token" };
                            }
                        }
                        else
                        {
                            resp = new { id, ok = false, error = "auth required: first op on each connection must be 'auth' with the session token" };
                        }
                    }
                    else if (_managedCad != null)
                    {
                        // Once _managedCad is set, every authenticated request goes to its small
                        // op set, and neither the raw-run gate below nor DispatchAsync is reached.
                        resp = await DispatchManagedCadAsync(req).ConfigureAwait(false);
                    }
                    else if (op == "run" && !_rawRunEnabled)
                    {
                        // Only "run" is refused here; DispatchAsync separately refuses "run",
                        // "run_and_wait" and "lisp_eval" when IsShippedMode is true.
                        resp = new { id, ok = false, error = "run refused: raw AutoCAD command execution is disabled in shipped (non-automation) mode" };
                    }
                    else
                    {
                        resp = await DispatchAsync(req).ConfigureAwait(false);
                    }
                }
                catch (System.Exception ex)
                {
                    // Any exception from dispatch becomes an error reply of the form "TypeName:
                    // message", so one failing request does not end the connection.
                    resp = new {
                        id = (req.Value<int?>("id") ?? 0),
                        ok = false,
                        error = ex.GetType().Name + ": " + ex.Message
                    };
                }

                // A failed write means the client is gone, so the session ends.
                try { await writer.WriteLineAsync(JsonConvert.SerializeObject(resp)); }
                catch { break; }
            }
        }

        /// <summary>
        /// Handles exactly four ops, "ping", "__meta_dispatch", "vmc_status" and "lisp_eval", and
        /// returns "managed_cad_op_not_supported" for any other op, including "auth" and "run".
        /// HandleClientAsync calls it only while _managedCad is non-null.
        /// </summary>
        private static async Task<object> DispatchManagedCadAsync(JObject request)
        {
            int id = request.Value<int?>("id") ?? 0;
            string op = request.Value<string>("op");
            object value;
            switch (op)
            {
                case "ping":
                    // The pid and process start time, written in UTC with the "O" round-trip
                    // format, together tell apart a restarted AutoCAD that happens to reuse the
                    // same pid.
                    value = new
                    {
                        managed_cad = true,
                        contract = "vmc-managed-cad.v1",
                        version = Version,
                        pid = Process.GetCurrentProcess().Id,
                        pipe = PipeName,
                        process_started_at = Process.GetCurrentProcess().StartTime.ToUniversalTime().ToString("O")
                    };
                    break;
                case "__meta_dispatch":
                    // The listed ops are the ones this method answers besides "__meta_dispatch"
                    // itself.
                    value = new
                    {
                        contract = "vmc-managed-cad.v1",
                        ops = new[] { "ping", "vmc_status", "lisp_eval" }
                    };
                    break;
                case "vmc_status":
                    // call_id is null when args is missing or has no such field, and Status
                    // receives that null unchanged.
                    value = _managedCad.Status((request["args"] as JObject)?.Value<string>("call_id"));
                    break;
                case "lisp_eval":
                    // EvaluateAsync receives the request and a callback; the callback takes the
                    // wrapped Lisp text and submits it to the active document on the UI thread.
                    value = await _managedCad.EvaluateAsync(request, async wrapped =>
                    {
                        await OnUiThreadAsync(() =>
                        {
                            // With no active document the submission throws, and the exception
                            // becomes an error reply in HandleClientAsync.
                            var doc = acApp.DocumentManager.MdiActiveDocument
                                ?? throw new InvalidOperationException("managed_cad_document_missing");
                            // The trailing "\n" acts as Enter so the command line runs the
                            // expression; the flags ask AutoCAD to activate the document, not wrap
                            // up an inactive one, and echo the string.
                            doc.SendStringToExecute(wrapped + "\n", true, false, true);
                            // The dummy 0 only satisfies the value-returning signature of
                            // OnUiThreadAsync.
                            return 0;
                        }).ConfigureAwait(false);
                    }).ConfigureAwait(false);
                    break;
                default:
                    return new { id, ok = false, error = "managed_cad_op_not_supported" };
            }
            // Every supported op shares the same success envelope, with its result under "value".
            return new { id, ok = true, value };
        }

        /// <summary>
        /// Callable from Lisp; it returns false when _managedCad is unset, when the argument is not
        /// a single string, when Begin returns false, or when Begin throws.
        /// </summary>
        [LispFunction("LEAFVMCBEGIN")]
        public static bool ManagedCadBegin(ResultBuffer arguments)
        {
            try { return _managedCad != null && _managedCad.Begin(ManagedCallId(arguments)); }
            catch { return false; }
        }

        [LispFunction("LEAFVMCEND")]
        public static bool ManagedCadEnd(ResultBuffer arguments)
        {
            // Mirrors ManagedCadBegin for End, with the same false results on missing state, bad
            // arguments or an exception.
            try { return _managedCad != null && _managedCad.End(ManagedCallId(arguments)); }
            catch { return false; }
        }

        /// <summary>
        /// Accepts exactly one text argument; no argument, two arguments, or a single number all
        /// give null, and that null is then passed on to Begin or End.
        /// </summary>
        private static string ManagedCallId(ResultBuffer arguments)
        {
            var values = arguments?.AsArray();
            if (values == null || values.Length != 1 || values[0].TypeCode != (short)LispDataType.Text) return null;
            return values[0].Value as string;
        }

        /// <summary>
        /// Builds a JObject describing the current AutoCAD process and its active drawing: pid,
        /// start time, Windows session, a logon id taken from the process token, and the full
        /// drawing path. It throws when no document is active or the document has a blank name.
        /// </summary>
        private static JObject ObserveManagedCad()
        {
            var process = Process.GetCurrentProcess();
            var doc = acApp.DocumentManager.MdiActiveDocument;
            if (doc == null || string.IsNullOrWhiteSpace(doc.Name))
                throw new InvalidOperationException("managed_cad_document_missing");
            string logon;
            using (var identity = WindowsIdentity.GetCurrent())
            {
                // The 64-byte unmanaged buffer receives the token information, and the finally
                // block frees it even when the call fails or the read throws.
                IntPtr buffer = Marshal.AllocHGlobal(64);
                try
                {
                    if (!GetTokenInformation(identity.Token, 10, buffer, 64, out _))
                        throw new InvalidOperationException("managed_cad_logon_unavailable");
                    // The logon id joins the 32-bit values at offsets 12 and 8 as two groups of
                    // eight lowercase hex digits; for example 0 and 0x3E7 give
                    // "00000000:000003e7".
                    logon = ((uint)Marshal.ReadInt32(buffer, 12)).ToString("x8") + ":" + ((uint)Marshal.ReadInt32(buffer, 8)).ToString("x8");
                }
                finally { Marshal.FreeHGlobal(buffer); }
            }
            // Path.GetFullPath normalizes doc.Name, so the reported document_path is always
            // absolute.
            return new JObject {
                ["process_id"] = process.Id,
                ["process_started_at"] = process.StartTime.ToUniversalTime().ToString("O"),
                ["session_id"] = process.SessionId,
                ["logon_id"] = logon,
                ["document_path"] = Path.GetFullPath(doc.Name)
            };
        }

        /// <summary>
        /// Returns null unless args has "_dry_run" set to true; callers chain it with "??", so null
        /// means the real operation runs. For {"command":"X","_dry_run":true} on "run" it returns
        /// {dry_run:true, would:{op:"run", args:{command:"X"}}} and nothing is executed.
        /// </summary>
        private static object DryRunPreview(string op, JObject args)
        {
            if (args == null) return null;
            if (args.Value<bool?>("_dry_run") != true) return null;
            // The copy lets the flag be removed for the preview without changing the caller's
            // args.
            var real = new JObject(args);
            real.Remove("_dry_run");
            return new { dry_run = true, would = new { op, args = real } };
        }

        /// <summary>
        /// Returns null when args is null, when the op has no entry in OpSignatures, or when every
        /// property name is allowed. Otherwise it names the first unknown property, compared
        /// ordinally and so case-sensitively.
        /// </summary>
        private static string ValidateArgNames(string op, JObject args)
        {
            if (args == null) return null;
            if (!OpSignatures.TryGetValue(op, out var allowed)) return null;
            var allowedSet = new HashSet<string>(allowed, StringComparer.Ordinal);
            var unknown = args.Properties().FirstOrDefault(p => !allowedSet.Contains(p.Name));
            if (unknown == null) return null;
            // "_dry_run" is left out of the expected list unless it is the only allowed name. For
            // example, allowed ["command","_dry_run"] with args {"cmd":1} gives "unknown arg: cmd.
            // expected: command", and an empty allowed list prints "(none)".
            var shown = allowed.Where(a => a != "_dry_run").ToArray();
            if (shown.Length == 0) shown = allowed;
            var expected = shown.Length > 0 ? string.Join(", ", shown) : "(none)";
            return "unknown arg: " + unknown.Name + ". expected: " + expected;
        }

        /// <summary>
        /// Runs shipped-mode checks, defaults and validates args, then switches on op, wrapping
        /// each result in the id, ok and value envelope. Exceptions are turned into error replies,
        /// and RooftopOperationException also returns its Details.
        /// </summary>
        private static async Task<object> DispatchAsync(JObject req)
        {
            int id = req.Value<int?>("id") ?? 0;
            string op = req.Value<string>("op") ?? "";
            if (IsShippedMode)
            {
                string token = SessionAuthToken;
                // A blank SessionAuthToken turns off this per-request token check; otherwise each
                // request must also carry a top-level "token" field.
                if (!string.IsNullOrWhiteSpace(token) && !FixedTimeEquals(req.Value<string>("token"), token))
                    return new { id, ok = false, error = "unauthorized" };
                if (IsArbitraryCodeOp(op))
                    return new { id, ok = false, error = "op '" + op + "' is disabled in shipped mode" };
            }
            // A missing or non-object args becomes an empty object, so the handlers below read
            // fields without null checks and DryRunPreview never sees null from here.
            var args = req["args"] as JObject ?? new JObject();
            // Validation runs before the switch, so an op listed in OpSignatures cannot run with
            // an unexpected argument name.
            string argError = ValidateArgNames(op, args);
            if (argError != null)
                return new { id, ok = false, error = argError };
            try
            {
                object value;
                switch (op)
                {
                    case "ping":
                        value = new { version = Version, time_utc = DateTime.UtcNow, protocol = "1", pid = Process.GetCurrentProcess().Id };
                        break;
                    case "__meta_dispatch":
                        value = new
                        {
                            version = Version,
                            contract = "bthost_meta.v1",
                            ops = OpSignatures.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                                .Select(kv => new { op = kv.Key, args = kv.Value })
                                .ToArray()
                        };
                        break;
                    case "plugin_info":
                        value = PluginInfo();
                        break;
                    case "run":
                        value = DryRunPreview("run", args)
                            ?? await OnUiThreadAsync<object>(() => RunCommand(args.Value<string>("command")));
                        break;
                    case "string_data_all":
                    case "run_and_wait":
                    case "create_panel_groups":
                    case "read_rooftop_receipt":
                    case "read_committed_state":
                        // These five ops share DispatchRooftopAsync, whose
                        // RooftopOperationException is caught below together with its details.
                        value = await DispatchRooftopAsync(op, args);
                        break;
                    case "screenshot":
                        value = await OnUiThreadAsync<object>(() => Screenshot(args));
                        break;
                    case "dump_dwg":
                        value = await OnUiThreadAsync<object>(() => DumpDwg(args));
                        break;
                    case "list_forms":
                        value = await OnUiThreadAsync<object>(() => ListForms());
                        break;
                    case "ui_find":
                    case "ui_list":
                        // ui_find and ui_list read the collector's current state on the dispatch
                        // thread, not the UI thread, and pass a Stopwatch timestamp and frequency
                        // to the query.
                        value = UiQueryWire(UiIndexQuery.Find(UiIndexCollector.State.Current, ReadUiQuery(args, op == "ui_list"), Stopwatch.GetTimestamp(), Stopwatch.Frequency));
                        break;
                    case "ui_wait":
                        value = await WaitUiIndexAsync(args);
                        break;
                    case "ui_stats":
                        value = UiIndexCollector.Stats();
                        break;
                    case "ui_click":
                        value = await OnUiThreadAsync<object>(() => UiClick(args));
                        break;
                    case "click":
                        value = await OnUiThreadAsync<object>(() => Click(args));
                        break;
                    case "click_async":
                    {
                        string acForm = args.Value<string>("form");
                        string acCtl = args.Value<string>("control");
                        // The form and control are first looked up on the UI thread; the click
                        // itself is then started with Task.Run and not awaited, so the reply
                        // returns before the click completes and a failure during the click is not
                        // part of it.
                        await OnUiThreadAsync<(Control, Control)>(() => FindFormControl(acForm, acCtl));
                        _ = Task.Run(() => ClickFormControlAsync(acForm, acCtl));
                        value = new { control = acCtl, form = acForm };
                        break;
                    }
                    case "set_text":
                        value = await OnUiThreadAsync<object>(() => SetText(args));
                        break;
                    case "select":
                        value = await OnUiThreadAsync<object>(() => Select(args));
                        break;
                    case "inspect_combo":
                        value = await OnUiThreadAsync<object>(() => InspectCombo(args));
                        break;
                    case "inspect_form_field":
                        value = await OnUiThreadAsync<object>(() => InspectFormField(args));
                        break;
                    case "palette_inspect_field":
                        value = await OnUiThreadAsync<object>(() => PaletteInspectField(args));
                        break;
                    case "wait_for":
                        // wait_for uses a 10000 ms timeout when timeout_ms is absent.
                        value = await WaitForAsync(args.Value<string>("form"), args.Value<int?>("timeout_ms") ?? 10000);
                        break;
                    case "dismiss_dialogs":
                        value = await OnUiThreadAsync<object>(() => DismissDialogs(args));
                        break;
                    case "accept_dialog":
                        value = await OnUiThreadAsync<object>(() => AcceptDialog(args));
                        break;
                    case "quit":
                        value = DryRunPreview("quit", args)
                            ?? await OnUiThreadAsync<object>(() =>
                            {
                                // Setting DBMOD to 0 is attempted first, with any error ignored,
                                // and the quit then goes through RunCommand with "_.QUIT _Y".
                                try { acApp.SetSystemVariable("DBMOD", 0); }
                                catch { }
                                return RunCommand("_.QUIT _Y");
                            });
                        break;
                    case "open_dwg":
                        value = await OnUiThreadAsync<object>(() => OpenDwg(args));
                        break;
                    case "tail_cmdline":
                        value = await OnUiThreadAsync<object>(() => TailCmdline(args));
                        break;
                    case "palette_state":
                        value = await OnUiThreadAsync<object>(() => PaletteState());
                        break;
                    case "list_assemblies":
                        value = await OnUiThreadAsync<object>(() => ListAssemblies(args));
                        break;
                    case "list_acad_commands":
                        value = await OnUiThreadAsync<object>(() => ListAcadCommands(args));
                        break;
                    case "palette_list":
                        value = await OnUiThreadAsync<object>(() => PaletteList(args));
                        break;
                    case "palette_click":
                        value = await OnUiThreadAsync<object>(() => PaletteClick(args));
                        break;
                    case "palette_set_text":
                        value = await OnUiThreadAsync<object>(() => PaletteSetText(args));
                        break;
                    case "set_drawing_properties":
                        value = DryRunPreview("set_drawing_properties", args)
                            ?? await OnUiThreadAsync<object>(() => SetDrawingProperties(args));
                        break;
                    case "get_drawing_properties":
                        value = await OnUiThreadAsync<object>(() => GetDrawingProperties());
                        break;
                    case "get_settings":
                        value = await OnUiThreadAsync<object>(() => GetSettings());
                        break;
                    case "list_panel_handles":
                        value = await OnUiThreadAsync<object>(() => ListPanelHandles(args));
                        break;
                    case "list_layers":
                        value = await OnUiThreadAsync<object>(() => ListLayers());
                        break;
                    case "entity_property":
                        value = await OnUiThreadAsync<object>(() => EntityProperty(args));
                        break;
                    case "entity_bounds":
                        value = await OnUiThreadAsync<object>(() => EntityBounds(args));
                        break;
                    case "entity_xdata":
                        value = await OnUiThreadAsync<object>(() => EntityXdata(args));
                        break;
                    case "read_panel_groups":
                        value = await OnUiThreadAsync<object>(() => ReadPanelGroups());
                        break;
                    case "read_combiner_string_assignments":
                        value = await OnUiThreadAsync<object>(() => ReadCombinerStringAssignments());
                        break;
                    case "read_estimator_artifacts":
                        value = await OnUiThreadAsync<object>(() => ReadEstimatorArtifacts());
                        break;
                    case "read_resolve_journal":
                        value = await OnUiThreadAsync<object>(() => ReadResolveJournal());
                        break;
                    case "read_block_xrecord":
                        value = await OnUiThreadAsync<object>(() => ReadBlockXrecord(args));
                        break;
                    case "get_active_document":
                        value = await OnUiThreadAsync<object>(() => GetActiveDocument());
                        break;
                    case "add_electrical_zone":
                        value = DryRunPreview("add_electrical_zone", args)
                            ?? await OnUiThreadAsync<object>(() => AddElectricalZone(args));
                        break;
                    case "clear_electrical_zones":
                        value = DryRunPreview("clear_electrical_zones", args)
                            ?? await OnUiThreadAsync<object>(() => ClearElectricalZones());
                        break;
                    case "set_entity_xdata":
                        value = DryRunPreview("set_entity_xdata", args)
                            ?? await OnUiThreadAsync<object>(() => SetEntityXdata(args));
                        break;
                    case "set_entity_property":
                        value = DryRunPreview("set_entity_property", args)
                            ?? await OnUiThreadAsync<object>(() => SetEntityProperty(args));
                        break;
                    case "update_electrical_zone":
                        value = DryRunPreview("update_electrical_zone", args)
                            ?? await OnUiThreadAsync<object>(() => UpdateElectricalZone(args));
                        break;
                    case "remove_electrical_zone":
                        value = DryRunPreview("remove_electrical_zone", args)
                            ?? await OnUiThreadAsync<object>(() => RemoveElectricalZone(args));
                        break;
                    case "upsert_annotation":
                        value = DryRunPreview("upsert_annotation", args)
                            ?? await OnUiThreadAsync<object>(() => UpsertAnnotation(args));
                        break;
                    case "upsert_schedule_table":
                        value = DryRunPreview("upsert_schedule_table", args)
                            ?? await OnUiThreadAsync<object>(() => UpsertScheduleTable(args));
                        break;
                    case "clear_estimator_artifact":
                        value = DryRunPreview("clear_estimator_artifact", args)
                            ?? await OnUiThreadAsync<object>(() => ClearEstimatorArtifact(args));
                        break;
                    case "apply_batch_submit":
                        // Submit and status run on the dispatch thread, while confirm is
                        // marshalled to the UI thread.
                        value = ApplyBatchSubmit(args);
                        break;
                    case "apply_batch_status":
                        value = ApplyBatchStatus(args);
                        break;
                    case "apply_batch_confirm":
                        value = await OnUiThreadAsync<object>(() => ApplyBatchConfirm(args));
                        break;
                    case "palette_assign_strings_to_inverter":
                        value = DryRunPreview("palette_assign_strings_to_inverter", args)
                            ?? await OnUiThreadAsync<object>(() => PaletteAssignStringsToInverter(args));
                        break;
                    case "palette_advance":
                        value = await OnUiThreadAsync<object>(() => PaletteAdvance());
                        break;
                    case "palette_back":
                        value = await OnUiThreadAsync<object>(() => PaletteBack());
                        break;
                    case "palette_set_step":
                    {
                        // index defaults to 0, while demo_mode, flow_type and scenario_name reach
                        // PaletteSetStep as null when they are absent.
                        int stepIndex = args.Value<int?>("index") ?? 0;
                        bool? demoMode = args.Value<bool?>("demo_mode");
                        int? flowType = args.Value<int?>("flow_type");
                        string scenarioName = args.Value<string>("scenario_name");
                        value = await OnUiThreadAsync<object>(() => PaletteSetStep(stepIndex, demoMode, flowType, scenarioName));
                        break;
                    }
                    case "palette_refresh":
                        value = await OnUiThreadAsync<object>(() => PaletteRefresh());
                        break;
                    case "palette_set_flow":
                        value = await OnUiThreadAsync<object>(() => PaletteSetFlow(args));
                        break;
                    case "dismiss_native_dialog":
                        // The native-dialog ops run on the dispatch thread, and the button
                        // defaults to "OK".
                        value = DismissNativeDialog(args.Value<string>("title"), args.Value<string>("button") ?? "OK");
                        break;
                    case "native_dialog_set_text":
                        value = NativeDialogSetText(args.Value<string>("title"), args.Value<string>("control"), args.Value<string>("text"));
                        break;
                    case "health_check":
                        value = HealthCheck();
                        break;
                    case "cancel_command":
                        value = DryRunPreview("cancel_command", args)
                            ?? CancelCommand(args.Value<int?>("escapes") ?? 3, args.Value<bool?>("verify") ?? true);
                        break;
                    case "palette_click_async":
                    {
                        string asyncCtl = args.Value<string>("control");
                        // Same pattern as click_async: the palette button is looked up on the UI
                        // thread, then the click runs in the background and is not awaited.
                        await OnUiThreadAsync<(Control, Button)>(() => FindPaletteButton(asyncCtl));
                        _ = Task.Run(() => PaletteClickButtonAsync(asyncCtl));
                        value = new { control = asyncCtl };
                        break;
                    }
                    case "snapshot_form":
                        value = await OnUiThreadAsync<object>(() => SnapshotForm(args));
                        break;
                    case "dump_entities":
                        value = await OnUiThreadAsync<object>(() => DumpEntities(args));
                        break;
                    case "dump_geometry":
                        value = await OnUiThreadAsync<object>(() => DumpGeometry(args));
                        break;
                    case "entity_detail":
                        value = await OnUiThreadAsync<object>(() => EntityDetail(args));
                        break;
                    case "entity_details":
                        value = await OnUiThreadAsync<object>(() => EntityDetails(args));
                        break;
                    case "lisp_eval":
                        // lisp_eval waits 3000 ms by default when timeout_ms is absent.
                        value = await LispEvalAsync(args.Value<string>("expr"), args.Value<int?>("timeout_ms") ?? 3000);
                        break;
                    case "viewport_transform":
                        value = await OnUiThreadAsync<object>(() => ViewportTransform());
                        break;
                    case "point_at":
                        value = await OnUiThreadAsync<object>(() => PointAt(args));
                        break;
                    case "world_to_screen":
                        value = await OnUiThreadAsync<object>(() => WorldToScreen(args));
                        break;
                    case "screen_to_world":
                        value = await OnUiThreadAsync<object>(() => ScreenToWorld(args));
                        break;
                    case "move_entity":
                        value = await OnUiThreadAsync<object>(() => MoveEntity(args));
                        break;
                    case "stretch_vertex":
                        value = await OnUiThreadAsync<object>(() => StretchVertex(args));
                        break;
                    case "select_entity":
                        value = await OnUiThreadAsync<object>(() => SelectEntity(args));
                        break;
                    case "palette_close_all":
                        value = await OnUiThreadAsync<object>(() => PaletteCloseAll());
                        break;
                    case "uia_find_window":
                        // The UI Automation ops run on the dispatch thread, not the UI thread.
                        value = UiaFindWindow(args.Value<string>("title"), args.Value<string>("class_name"));
                        break;
                    case "uia_click":
                        value = UiaClick(args.Value<string>("window_title"), args.Value<string>("button_name"));
                        break;
                    case "uia_list_top_windows":
                        value = UiaListTopWindows();
                        break;
                    case "zoom_to_layer":
                        value = await OnUiThreadAsync<object>(() => ZoomToLayer(args));
                        break;
                    case "zoom_to_entity":
                        value = await OnUiThreadAsync<object>(() => ZoomToEntity(args));
                        break;
                    case "flash_layer":
                        value = await OnUiThreadAsync<object>(() => FlashLayer(args));
                        break;
                    case "validate_step":
                        value = await OnUiThreadAsync<object>(() => ValidateStep(args));
                        break;
                    default:
                        // An op that is missing from OpSignatures passes ValidateArgNames, so an
                        // unknown op reaches this branch and gets its error here.
                        return new { id, ok = false, error = "unknown op: " + op };
                }
                return new { id, ok = true, value };
            }
            catch (RooftopOperationException ex)
            {
                // Rooftop failures keep their structured Details in the reply, not just the
                // message.
                return new { id, ok = false, error = ex.Message, details = ex.Details };
            }
            catch (System.Exception ex)
            {
                // Other failures are reported as "TypeName: message", the same format
                // HandleClientAsync uses.
                return new { id, ok = false, error = ex.GetType().Name + ": " + ex.Message };
            }
        }

        /// <summary>
        /// These three ops are the ones DispatchAsync refuses in shipped mode.
        /// </summary>
        private static bool IsArbitraryCodeOp(string op)
        {
            return op == "run" || op == "run_and_wait" || op == "lisp_eval";
        }

        /// <summary>
        /// For ui_list, list is true and forces ActionableOnly and VisibleOnly to false whatever
        /// args says; for ui_find both default to true. Index defaults to -1 and Limit to 50.
        /// </summary>
        private static UiQuery ReadUiQuery(JObject args, bool list)
        {
            return new UiQuery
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
}
