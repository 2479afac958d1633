/*
 * Keeps the first capability violation of a run and refuses drawing access once the run is closed,
 * or when called from a thread other than the one that created the gate. Enter checks both
 * conditions, latches the message and throws. Latch stores only the first message, so later
 * violations do not overwrite it. Close runs once and cancels ClosedToken.
 */
using System.Threading;

namespace ObteVio.ScriptHost.Run
{
    /// <summary>Permanent failure latch shared by a run and its drawing-capability facades.</summary>
    public sealed class HostGate
    {
        private readonly int owner = System.Environment.CurrentManagedThreadId;
        private readonly CancellationTokenSource closedSource = new CancellationTokenSource();
        private readonly object closeLock = new object();
        /// <summary>
        /// Thread-static, so each thread sees its own value; AcadToolContext and RunRequest read it
        /// when building contexts and globals.
        /// </summary>
        [System.ThreadStatic] internal static HostGate Current;
        private int closed;
        private string violation;

        public bool Violated => Volatile.Read(ref violation) != null;
        public string ViolationMessage => Volatile.Read(ref violation);
        internal CancellationToken ClosedToken => closedSource.Token;

        public void Enter(string member)
        {
            string message = null;
            if (Volatile.Read(ref closed) != 0) message = "drawing access after the run ended: " + member;
            else if (System.Environment.CurrentManagedThreadId != owner) message = "drawing access off the host thread: " + member;
            if (message == null) return;
            Latch(message);
            throw new CapabilityViolationException(message);
        }

        public void Latch(string message) { Interlocked.CompareExchange(ref violation, message ?? "drawing capability violation", null); }

        public void Close()
        {
            lock (closeLock)
            {
                if (Volatile.Read(ref closed) != 0) return;
                Volatile.Write(ref closed, 1);
                closedSource.Cancel();
            }
        }
    }
}
