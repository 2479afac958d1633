using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace ObteVio.ScriptHost.Run
{
    /// <summary>
    /// The execution budget of the running tool. BudgetRewriter puts Enter() at the start of every
    /// method, accessor, operator, local function and lambda body of tool code (not into a lambda that
    /// becomes an expression tree), and Tick() into every
    /// loop, catch and switch-section body, label and top-level statement list. Each call checks the
    /// deadline, cancellation and the gate; once the budget is spent every later call throws again, so
    /// tool code that catches the exception stops at its next check (catch bodies start with Tick()).
    /// </summary>
    public static class ToolBudget
    {
        [ThreadStatic] private static Scope current;

        public static void Enter()
        {
            Tick();
            // Deep recursion ends as a budget breach instead of a stack overflow that would end AutoCAD.
            try { RuntimeHelpers.EnsureSufficientExecutionStack(); }
            catch (InsufficientExecutionStackException) { current.Spend("call depth exceeded", false); }
        }

        public static void Tick()
        {
            var scope = current;
            // Tool code has no business on a thread that is not running it.
            if (scope == null) throw new ToolBudgetExceededException("tool code ran outside its run", false);
            scope.Check();
        }

        /// <summary>Starts the budget for a run on this thread; disposing it ends the budget.</summary>
        internal static IDisposable Begin(TimeSpan limit, CancellationToken cancel, HostGate gate, Stopwatch clock)
        {
            var scope = new Scope(limit, cancel, gate, clock, current);
            current = scope;
            return scope;
        }

        private sealed class Scope : IDisposable
        {
            private readonly TimeSpan limit;
            private readonly CancellationToken cancel;
            private readonly HostGate gate;
            private readonly Stopwatch clock;
            private readonly Scope previous;
            private ToolBudgetExceededException spent;

            internal Scope(TimeSpan limit, CancellationToken cancel, HostGate gate, Stopwatch clock, Scope previous)
            { this.limit = limit; this.cancel = cancel; this.gate = gate; this.clock = clock; this.previous = previous; }

            internal void Check()
            {
                if (spent != null) throw spent;
                if (clock.Elapsed > limit) Spend("timed out after " + (long)limit.TotalMilliseconds + " ms", true);
                if (cancel.IsCancellationRequested) Spend("cancelled", false);
                if (gate != null && gate.Violated) Spend(gate.ViolationMessage, false);
            }

            internal void Spend(string reason, bool timedOut) => throw (spent = new ToolBudgetExceededException(reason, timedOut));

            public void Dispose() { if (ReferenceEquals(current, this)) current = previous; }
        }
    }

    /// <summary>Thrown into tool code when its budget is spent; TimedOut tells a deadline from other stops.</summary>
    public sealed class ToolBudgetExceededException : Exception
    {
        internal ToolBudgetExceededException(string message, bool timedOut) : base(message) { TimedOut = timedOut; }
        public bool TimedOut { get; }
    }
}
