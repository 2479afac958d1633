/*
 * Runs named rooftop operations from JSON arguments and runs the named-pipe accept loop. A rooftop
 * call must pass an automation-mode check, a single-flight busy flag and a check that no timed-out
 * UI work is still running. It is then dispatched to UI-marshalled helpers with per-operation
 * timeouts. Any failure other than a RooftopOperationException is rewrapped as one marked not
 * retry-safe. The pipe loop creates a server instance, waits for a client, hands the connected
 * stream to a handler, and repeats until cancelled.
 */
using System;
using System.IO.Pipes;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json.Linq;

namespace ObteVio.TestHost
{
    public partial class BTHostEntry : IExtensionApplication
    {
        private static async Task<object> ExecuteRooftopOperationAsync(string op, JObject args)
        {
            if (IsShippedMode)
                throw new InvalidOperationException("rooftop operations require automation mode");
            // Only the caller that moves the flag from 0 to 1 proceeds. A caller rejected here
            // throws before the try, so the finally never clears a flag it does not hold.
            if (Interlocked.CompareExchange(ref _rooftopBusy, 1, 0) != 0)
                throw new InvalidOperationException("another rooftop operation is active");
            try
            {
                // The busy flag is free again after a timeout, but the UI work from that call may
                // still be executing or queued. New work is therefore refused until it finishes.
                if (Volatile.Read(ref _rooftopUiExecuting) != 0 || (_rooftopPendingUi != null && !_rooftopPendingUi.IsCompleted))
                    throw new InvalidOperationException("a timed-out rooftop UI operation is still pending; do not retry");

                switch (op)
                {
                    case "create_panel_groups":
                        {
                            // Only "Balanced" is accepted, compared case-insensitively, so
                            // "balanced" also passes.
                            if (!string.Equals(RequiredRooftopString(args, "group_mode"), "Balanced", StringComparison.OrdinalIgnoreCase))
                                throw new ArgumentException("group_mode must be Balanced");
                            var handles = args["panel_handles"] as JArray;
                            // The count must be between 1 and RooftopHandleLimit, and every entry
                            // must be a JSON string of at most 256 characters. A number token such
                            // as 42 is rejected even though it converts to text.
                            if (handles == null || handles.Count == 0 || handles.Count > RooftopHandleLimit
                                || handles.Any(h => h.Type != JTokenType.String || h.ToString().Length > 256))
                                throw new ArgumentException("panel_handles must contain 1 to 100000 handle strings");
                            return await RooftopUiWithinAsync<JObject>(() => CreatePanelGroups(handles), Stopwatch.StartNew(), UiMarshalTimeoutMs);
                        }
                    case "string_data_all":
                        return await RooftopUiWithinAsync<JObject>(() => StringDataAll(), Stopwatch.StartNew(), 120000);
                    case "read_committed_state":
                        return await RooftopUiWithinAsync<JObject>(() => ReadRooftopState(), Stopwatch.StartNew(), 120000);
                    case "run_and_wait":
                        return await RunAndWaitAsync(RequiredRooftopString(args, "command"), RooftopTimeout(args));
                    // Any other operation name is treated as a state read. A missing "mode"
                    // defaults to "read", while an explicit null or non-string value goes through
                    // RequiredRooftopString.
                    default:
                        {
                            var mode = args["mode"] == null ? "read" : RequiredRooftopString(args, "mode");
                            if (mode == "save_close_reopen")
                                return await PersistRooftopReceiptAsync(RooftopTimeout(args));
                            if (mode != "read")
                                throw new ArgumentException("mode must be read or save_close_reopen");
                            return await RooftopUiWithinAsync<JObject>(() => ReadRooftopState(), Stopwatch.StartNew(), RooftopTimeout(args));
                        }
                }
            }
            catch (RooftopOperationException)
            {
                // Errors that already carry a structured payload pass through unchanged instead of
                // being wrapped again.
                throw;
            }
            catch (System.Exception ex)
            {
                // Reflection-based calls surface as TargetInvocationException, so the inner
                // exception is reported to give the real message and type name.
                var inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                throw new RooftopOperationException("rooftop_operation_failed", new JObject
                {
                    ["operation"] = op,
                    ["message"] = inner.Message,
                    ["exception"] = inner.GetType().Name,
                    ["retry_safe"] = false
                });
            }
            finally
            {
                Interlocked.Exchange(ref _rooftopBusy, 0);
            }
        }

        private static async Task PipeServerLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                NamedPipeServerStream server = null;
                try
                {
                    try
                    {
                        server = CreatePipeServerInstance();
                        await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                        // Clearing server moves ownership to the handler, so the finally below
                        // does not dispose a live connection.
                        var connected = server;
                        server = null;
                        // Not awaited, so the loop goes straight back to accepting the next client
                        // while this one is served.
                        HandleClientAndDisposeAsync(connected, ct);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    catch (System.Exception ex)
                    {
                        // Other errors are logged, and the loop pauses before creating a fresh
                        // server instance; the pause itself observes the token.
                        WriteEditor("[BTHOST] pipe error: " + ex.Message);
                        await Task.Delay(MaxCommandHistoryLines, ct).ConfigureAwait(false);
                    }
                }
                finally
                {
                    // This disposes only an instance that never reached a connection, and dispose
                    // errors are ignored so the loop continues.
                    try { server?.Dispose(); } catch { }
                }
            }
        }

        /// <summary>
        /// Callback shape for the Win32 EnumWindows API; returning false stops the enumeration.
        /// </summary>
        private delegate bool EnumWindowsProc(nint hWnd, nint lParam);
    }
}
