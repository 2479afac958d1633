/*
 * Schedules palette work on AutoCAD's UI thread. RunOnceWhenIdleOrPumped races the application
 * Idle event against a WinForms timer for a single run, and StartPumpedPoll repeats a callback on
 * a timer. Both return a Subscription: disposing it unhooks the handlers and stops and disposes
 * the timer, and Subscription.Dispose runs that cleanup at most once. The one-shot path disposes
 * its own subscription after the action, so a caller may also dispose it early to stop it. For
 * each call, exceptions from the callbacks are swallowed after the first one is written to the
 * active document's command line.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices.Core;
using WinFormsTimer = System.Windows.Forms.Timer;

namespace ObteVio.Palette {
    // Runs a palette UI callback on whichever fires first: AutoCAD's Idle event or the fallback
    // timer. The winning path is reported to the optional callback.
    internal static class PaletteUiDispatch {
        /// <summary>
        /// Returns at once. Later, an Idle event or a timer tick calls race.Fire, and OnceRace
        /// decides which of the two runs the action. Disposing the result before either fires
        /// unhooks both sources and calls Cancel on the race.
        /// </summary>
        public static IDisposable RunOnceWhenIdleOrPumped(
            Action action,
            int fallbackMs,
            Action<string> onWinner = null) {
            if (action == null) {
                throw new ArgumentNullException(nameof(action));
            }

            // Only the first exception in this call is printed. A later one from the action or
            // from onWinner is dropped.
            bool reported = false;
            Action<Exception> report = ex => {
                if (reported) {
                    return;
                }

                reported = true;
                // Reporting must not throw back into the UI event, so a missing document or a
                // failed write is ignored.
                try {
                    var doc = Application.DocumentManager.MdiActiveDocument;
                    doc?.Editor.WriteMessage(
                        $"\n[Leaf] palette refresh error: {ex.GetType().Name}: {ex.Message}\n");
                } catch {
                }
            };

            // The interval is clamped to 50–5000 ms. For example, fallbackMs 10 becomes 50 and
            // 20000 becomes 5000.
            var timer = new WinFormsTimer {Interval = Math.Max(50, Math.Min(5000, fallbackMs))};
            // Declared before the handlers and the subscription so their lambdas can capture it.
            // It is assigned below, before any handler is hooked.
            OnceRace race = null;
            EventHandler idle = (s, e) => race.Fire("idle");
            EventHandler tick = (s, e) => race.Fire("timer");
            // Each teardown step has its own try, so one failing unhook still lets the timer be
            // stopped and disposed.
            var subscription = new Subscription(() => {
                race.Cancel();
                try {
                    Application.Idle -= idle;
                } catch {
                }

                try {
                    timer.Tick -= tick;
                } catch {
                }

                try {
                    timer.Stop();
                } catch {
                }

                try {
                    timer.Dispose();
                } catch {
                }
            });

            // Cleanup runs in finally, so the Idle handler and the timer are released whether the
            // action succeeds or throws. onWinner is only invoked after that teardown.
            race = new OnceRace(() => {
                try {
                    action();
                } catch (Exception ex) {
                    report(ex);
                } finally {
                    subscription.Dispose();
                    try {
                        onWinner?.Invoke(race.WinningPath);
                    } catch (Exception ex) {
                        report(ex);
                    }
                }
            });

            // If hooking or starting fails, the partial setup is torn down and the exception is
            // rethrown, so the caller never receives a subscription.
            try {
                Application.Idle += idle;
                timer.Tick += tick;
                timer.Start();
            } catch {
                subscription.Dispose();
                throw;
            }

            return subscription;
        }

        // Runs the callback on every timer interval until the returned subscription is disposed.
        public static IDisposable StartPumpedPoll(Action tick, int intervalMs) {
            if (tick == null) {
                throw new ArgumentNullException(nameof(tick));
            }

            // Clamped to 100–5000 ms, a higher floor than the one-shot path. For example,
            // intervalMs 0 polls every 100 ms.
            var timer = new WinFormsTimer {Interval = Math.Max(100, Math.Min(5000, intervalMs))};
            bool reported = false;
            bool disposed = false;
            EventHandler handler = (s, e) => {
                // A tick already queued when disposal happened is ignored through this flag.
                if (disposed) {
                    return;
                }

                try {
                    tick();
                } catch (Exception ex) {
                    // A failing tick does not stop the timer. Only the first failure is printed,
                    // so a persistent error doesn't repeat on every interval.
                    if (reported) {
                        return;
                    }

                    reported = true;
                    try {
                        var doc = Application.DocumentManager.MdiActiveDocument;
                        doc?.Editor.WriteMessage(
                            $"\n[Equipment] refresh poll error: {ex.GetType().Name}: {ex.Message}\n");
                    } catch {
                    }
                }
            };

            var subscription = new Subscription(() => {
                disposed = true;
                try {
                    timer.Tick -= handler;
                } catch {
                }

                try {
                    timer.Stop();
                } catch {
                }

                try {
                    timer.Dispose();
                } catch {
                }
            });

            try {
                timer.Tick += handler;
                timer.Start();
            } catch {
                subscription.Dispose();
                throw;
            }

            return subscription;
        }

        /// <summary>
        /// Interlocked.Exchange takes the cleanup and clears it in one step, so repeated or
        /// concurrent Dispose calls run it at most once. Any exception it throws is swallowed.
        /// </summary>
        private sealed class Subscription : IDisposable {
            private Action _cleanup;

            internal Subscription(Action cleanup) {
                _cleanup = cleanup;
            }

            public void Dispose() {
                Action cleanup = null;
                try {
                    cleanup = System.Threading.Interlocked.Exchange(ref _cleanup, null);
                    cleanup?.Invoke();
                } catch {
                }
            }
        }
    }
}
