/*
 * Keeps the UI responsive during long loops on the UI thread by running pending window messages
 * and yielding the thread, and it swallows any errors from either step. Callers keep a counter and
 * a Stopwatch timestamp and pass both by reference.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace ObteVio {
    internal static class AutoCadUiPump {
        private const int DefaultIterationInterval = 256;
        private const int DefaultMinMilliseconds = 250;

        internal static long Timestamp() => Stopwatch.GetTimestamp();

        internal static void Pump() {
            try { Application.DoEvents(); } catch { }
            try { Thread.Sleep(0); } catch { }
        }

        internal static void PumpIfDue(
            ref int iterationsSincePump,
            ref long lastPumpTimestamp,
            int iterationInterval = DefaultIterationInterval,
            int minMilliseconds = DefaultMinMilliseconds) {
            iterationsSincePump++;
            // Pumping needs both 256 iterations and 250 ms. For example, 300 iterations in 100 ms
            // returns here without resetting the counter, so the next call checks the time again.
            if (iterationsSincePump < Math.Max(1, iterationInterval)) return;

            long now = Timestamp();
            double elapsedMs = (now - lastPumpTimestamp) * 1000.0 / Stopwatch.Frequency;
            if (elapsedMs < Math.Max(1, minMilliseconds)) return;

            iterationsSincePump = 0;
            lastPumpTimestamp = now;
            Pump();
        }
    }
}
