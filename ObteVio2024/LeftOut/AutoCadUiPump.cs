/*
 * Keeps the UI responsive during long loops by draining the Windows message queue, but only after
 * both an iteration count and a minimum elapsed time have passed. The caller owns the counter and
 * the last-pump timestamp. That timestamp is in Stopwatch ticks, so seed it from Timestamp().
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace ObteVio
{
    internal static class AutoCadUiPump
    {
        private const int DefaultIterationInterval = 256;
        private const int DefaultMinMilliseconds = 250;

        internal static long Timestamp()
        {
            return Stopwatch.GetTimestamp();
        }

        internal static void Pump()
        {
            try { Application.DoEvents(); }
            catch { /* best-effort: must never throw into a long-running command */ }
            try { Thread.Sleep(0); }
            catch { /* best-effort */ }
        }

        internal static void PumpIfDue(
            ref int iterationsSincePump,
            ref long lastPumpTimestamp,
            int iterationInterval = DefaultIterationInterval,
            int minMilliseconds = DefaultMinMilliseconds)
        {
            iterationsSincePump++;
            // The counter is not reset when too little time has passed, so after the 256th call
            // each later call checks the clock until 250 ms have elapsed. Values below 1 act as 1.
            if (iterationsSincePump < Math.Max(1, iterationInterval))
                return;

            long now = Stopwatch.GetTimestamp();
            double elapsedMs = (now - lastPumpTimestamp) * 1000.0 / Stopwatch.Frequency;
            if (elapsedMs < Math.Max(1, minMilliseconds))
                return;

            iterationsSincePump = 0;
            lastPumpTimestamp = now;
            Pump();
        }
    }
}
