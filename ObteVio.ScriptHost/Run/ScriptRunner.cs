/*
 * Runs one tool request and turns every outcome into a ToolResult carrying a decision, the elapsed
 * time, and either a JSON value or an error. The steps run in a fixed order: quarantine check,
 * argument binding, installing a new gate as HostGate.Current, binding and beginning the session,
 * building globals, and pumping the entry under ToolBudget. After that come the breach checks, the
 * result conversion and finally the commit. Thrown exceptions are unwrapped and mapped to
 * decisions. The finally block restores the previous gate and disposes the session.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using ObteVio.ScriptHost.Compile;

namespace ObteVio.ScriptHost.Run
{
    /// <summary>
    /// Runs one compiled tool: binds its args, opens the drawing session under a fresh HostGate, pumps
    /// the entry on this (the host) thread within the tool's budget, then commits the session only when
    /// the run ended cleanly, within its capabilities and with a JSON-safe result; anything else aborts
    /// it. A run that overruns its timeout is quarantined.
    /// </summary>
    public sealed class ScriptRunner
    {
        public ToolResult Run(RunRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            var clock = Stopwatch.StartNew();
            // Success is set only for Accept with no error. The elapsed time comes from the clock
            // started on entry, so it includes argument binding.
            ToolResult Result(ToolDecision decision, JToken value, string error) => new ToolResult(request.Tool, request.Version,
                request.PackageDigest, request.Generation, decision, decision == ToolDecision.Accept && error == null, value, error, clock.ElapsedMilliseconds);
            ToolResult TimedOut(string why)
            {
                // Quarantining the digest makes every later run of the same package stop at the
                // check below.
                request.Quarantine.Quarantine(request.PackageDigest, why);
                return Result(ToolDecision.Timeout, null, why);
            }
            // A quarantined package is reported as Timeout without running.
            if (request.Quarantine.IsQuarantined(request.PackageDigest)) return Result(ToolDecision.Timeout, null, "quarantined");
            var args = ArgsBinder.Bind(request.ParamsSchema, request.Args, out var argsError);
            // Binding fails before any gate or session exists, so nothing needs undoing.
            if (args == null) return Result(ToolDecision.Malformed, null, argsError);
            bool canWrite = request.Capabilities.Contains("drawing.write", StringComparer.Ordinal);
            var gate = new HostGate();
            // The previous gate is restored in finally, so whatever gate was current before the
            // run is current again afterwards.
            var previousGate = HostGate.Current;
            HostGate.Current = gate;
            // Linked to the gate's ClosedToken, so the token passed to globals and to the entry
            // follows the gate as well as explicit cancellation.
            var cancel = CancellationTokenSource.CreateLinkedTokenSource(gate.ClosedToken);
            IDrawingSession session = null;
            bool ended = false;
            try
            {
                // Only an IHostDrawingSession receives the gate and the write flag. Any other
                // session is used as given and never latches the gate.
                session = request.Session is IHostDrawingSession host ? host.BindHost(gate, canWrite) : request.Session;
                session.Begin();
                var globals = request.GlobalsFactory(args, cancel.Token);
                var limit = TimeSpan.FromMilliseconds(request.TimeoutMs);
                object value;
                bool abandoned;
                using (ToolBudget.Begin(limit, cancel.Token, gate, clock))
                    value = AsyncPump.Run(() => request.Entry(globals, cancel.Token), () => clock.Elapsed, limit, out abandoned);
                // Marks that the run reached an outcome, so the finally block does not abort a
                // second time.
                ended = true;
                if (abandoned)
                {
                    // The pump gave up at the limit. The token is cancelled before the abort so
                    // the abandoned entry is told to stop.
                    cancel.Cancel();
                    session.Abort();
                    return TimedOut("timed out after " + request.TimeoutMs + " ms");
                }
                // A gate violation is checked first, then a replaced transaction, then the
                // mutation count. The count check is what catches writes from a session that was
                // never bound to the gate.
                string breach = gate.Violated ? gate.ViolationMessage
                    : !session.IsHostTransactionIntact ? "the tool ended or replaced the host transaction"
                    : !canWrite && session.MutationCount > 0 ? "drawing changed without drawing.write" : null;
                if (breach != null) { session.Abort(); return Result(ToolDecision.CapabilityViolation, null, breach); }
                JToken json;
                // Converted before the commit, so an unsafe result still rolls back the tool's
                // drawing changes.
                try { json = SafeResult.ToJToken(value, ToolAssembly(request.Entry)); }
                catch (UnsafeResultException e) { session.Abort(); return Result(ToolDecision.ScriptError, null, "result: " + e.Message); }
                session.Commit();
                return Result(ToolDecision.Accept, json, null);
            }
            catch (Exception caught)
            {
                // For example, an AggregateException holding one TargetInvocationException is
                // peeled down to the tool's own exception, so it is classified by that exception.
                var e = Unwrap(caught);
                ended = true;
                // Errors raised while aborting are ignored, so the decision comes from the
                // original exception.
                try { session?.Abort(); } catch (Exception) { }
                if (e is ToolBudgetExceededException budget && budget.TimedOut) return TimedOut(budget.Message);
                // A latched gate outranks the exception's own type, since the exception may only
                // be a result of the breach.
                if (gate.Violated) return Result(ToolDecision.CapabilityViolation, null, gate.ViolationMessage);
                if (e is CapabilityViolationException) return Result(ToolDecision.CapabilityViolation, null, e.Message);
                return Result(ToolDecision.ScriptError, null, e.GetType().Name + ": " + e.Message);
            }
            finally
            {
                if (!ended) try { session?.Abort(); } catch (Exception) { }
                // The gate is closed and the previous current gate restored on every path,
                // including early returns.
                gate.Close();
                HostGate.Current = previousGate;
                // This comes after the abort or commit, so a session whose transaction has already
                // ended is only released here.
                try { session?.Dispose(); } catch (Exception) { }
                cancel.Dispose();
            }
        }

        private static Exception Unwrap(Exception e)
        {
            while (true)
            {
                // An AggregateException with two or more inner exceptions is returned as it is,
                // because no single cause can be chosen.
                if (e is AggregateException aggregate && aggregate.InnerExceptions.Count == 1) e = aggregate.InnerException;
                else if (e is TargetInvocationException invocation && invocation.InnerException != null) e = invocation.InnerException;
                else return e;
            }
        }

        /// <summary>The compiled tool's own assembly, whose plain objects SafeResult may read.</summary>
        private static Assembly ToolAssembly(Func<object, CancellationToken, System.Threading.Tasks.Task<object>> entry)
            => (entry.Target as CompiledScript)?.LoadContext?.Assemblies.FirstOrDefault();
    }
}
