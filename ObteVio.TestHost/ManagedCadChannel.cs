using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ObteVio.TestHost
{
    /// <summary>
    /// The "managed CAD" channel (vmc-managed-cad.v1) that DispatchManagedCadAsync serves while it
    /// is active. Each lisp_eval is one managed call: the expression is wrapped between the LISP
    /// entry points LEAFVMCBEGIN and LEAFVMCEND with its call id, and the call's state moves from
    /// sent to begun to ended as AutoCAD evaluates it. Neither copy of the host sets
    /// BTHostEntry._managedCad, so the channel is written from its callers and never entered.
    /// </summary>
    internal sealed class ManagedCadChannel
    {
        private readonly ConcurrentDictionary<string, string> _states = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
        private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> _ended = new ConcurrentDictionary<string, TaskCompletionSource<bool>>(StringComparer.Ordinal);
        private readonly Func<JObject> _observe;

        /// <param name="observe">Reports process, session, logon and document identity (BTHostEntry.ObserveManagedCad).</param>
        internal ManagedCadChannel(Func<JObject> observe) { _observe = observe; }

        /// <summary>Only a call that was sent and has not begun can begin.</summary>
        internal bool Begin(string callId) => callId != null && _states.TryUpdate(callId, "begun", "sent");

        internal bool End(string callId)
        {
            if (callId == null || !_states.TryUpdate(callId, "ended", "begun")) return false;
            if (_ended.TryRemove(callId, out var done)) done.TrySetResult(true);
            return true;
        }

        internal JObject Status(string callId)
        {
            var status = _observe();
            status["call_id"] = callId;
            status["state"] = callId != null && _states.TryGetValue(callId, out var state) ? state : "unknown";
            return status;
        }

        internal async Task<object> EvaluateAsync(JObject request, Func<string, Task> send)
        {
            var args = request["args"] as JObject ?? new JObject();
            string expr = args.Value<string>("expr");
            if (string.IsNullOrWhiteSpace(expr)) throw new ArgumentException("lisp_eval: 'expr' is required");
            int timeoutMs = args.Value<int?>("timeout_ms") ?? 3000;
            string callId = Guid.NewGuid().ToString("N");
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _states[callId] = "sent";
            _ended[callId] = done;
            await send("(progn (LEAFVMCBEGIN \"" + callId + "\") " + expr + " (LEAFVMCEND \"" + callId + "\"))").ConfigureAwait(false);
            bool ended = await Task.WhenAny(done.Task, Task.Delay(timeoutMs)).ConfigureAwait(false) == done.Task;
            _ended.TryRemove(callId, out _);
            return new { call_id = callId, state = _states[callId], ended };
        }
    }
}
