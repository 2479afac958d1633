/*
 * Runs palette work on the UI thread, driven by AutoCAD's Idle event and WinForms timers.
 * RunOnceWhenIdleOrPumped hands an action to a OnceRace that both the Idle event and a fallback
 * timer fire, each with its own path label. StartPumpedPoll calls a callback on every timer tick.
 * Each method returns a Subscription whose cleanup detaches the handlers and disposes the timer.
 * Each writes only the first exception it catches to the active drawing's command line, so a
 * failing callback prints one message and not one per tick.
 */
using System;
using System.Windows.Forms;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio.Palette
{
    internal static class PaletteUiDispatch
    {
        public static IDisposable RunOnceWhenIdleOrPumped(Action action, int fallbackMs, Action<string> onWinner = null)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));

            // Shared by the action and the onWinner callback, so only the first exception from
            // either is written and later ones are dropped.
            bool reported = false;

            void Report(Exception ex)
            {
                if (reported) return;
                reported = true;
                try
                {
                    Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                        "\n[Leaf] palette refresh error: " + ex.GetType().Name + ": " + ex.Message + "\n");
                }
                catch { }
            }

            // The fallback delay is clamped to 50..5000 ms, so a fallbackMs of 10 becomes 50 and
            // 20000 becomes 5000.
            var timer = new Timer { Interval = Math.Max(50, Math.Min(5000, fallbackMs)) };
            // Declared before assignment because the idle and tick lambdas and the cleanup all
            // capture it; it is assigned before the handlers are attached, so they never see null.
            OnceRace race = null;
            EventHandler idle = (_, __) => race.Fire("idle");
            EventHandler tick = (_, __) => race.Fire("timer");

            var subscription = new Subscription(() =>
            {
                race.Cancel();
                try { Application.Idle -= idle; } catch { }
                try { timer.Tick -= tick; } catch { }
                try { timer.Stop(); } catch { }
                try { timer.Dispose(); } catch { }
            });

            // The finally disposes the subscription, which detaches Idle and the timer whether the
            // action succeeds or throws; onWinner then gets the path label the race recorded.
            race = new OnceRace(() =>
            {
                try { action(); }
                catch (Exception ex) { Report(ex); }
                finally
                {
                    subscription.Dispose();
                    try { onWinner?.Invoke(race.WinningPath); } catch (Exception ex) { Report(ex); }
                }
            });

            // If attaching or starting throws, disposing the subscription undoes whatever
            // registration succeeded, and then the exception is rethrown.
            try
            {
                Application.Idle += idle;
                timer.Tick += tick;
                timer.Start();
                return subscription;
            }
            catch
            {
                subscription.Dispose();
                throw;
            }
        }

        public static IDisposable StartPumpedPoll(Action tick, int intervalMs)
        {
            if (tick == null) throw new ArgumentNullException(nameof(tick));

            // The poll interval is clamped to 100..5000 ms, so an intervalMs of 0 polls every 100
            // ms.
            var timer = new Timer { Interval = Math.Max(100, Math.Min(5000, intervalMs)) };
            bool reported = false;
            bool disposed = false;
            EventHandler handler = (_, __) =>
            {
                // A tick already queued when the subscription is disposed does nothing.
                if (disposed) return;
                try
                {
                    tick();
                }
                catch (Exception ex)
                {
                    // After the first reported failure, later exceptions are swallowed silently
                    // while polling continues.
                    if (reported) return;
                    reported = true;
                    try
                    {
                        Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                            "\n[Equipment] refresh poll error: " + ex.GetType().Name + ": " + ex.Message + "\n");
                    }
                    catch { }
                }
            };

            var subscription = new Subscription(() =>
            {
                disposed = true;
                try { timer.Tick -= handler; } catch { }
                try { timer.Stop(); } catch { }
                try { timer.Dispose(); } catch { }
            });

            try
            {
                timer.Tick += handler;
                timer.Start();
                return subscription;
            }
            catch
            {
                subscription.Dispose();
                throw;
            }
        }

        private sealed class Subscription : IDisposable
        {
            private Action _cleanup;

            internal Subscription(Action cleanup)
            {
                _cleanup = cleanup;
            }

            public void Dispose()
            {
                // Interlocked.Exchange takes the cleanup and leaves null, so only the first
                // Dispose, even across threads, runs it; later calls find null, and exceptions
                // from the cleanup are swallowed.
                try { System.Threading.Interlocked.Exchange(ref _cleanup, null)?.Invoke(); } catch { }
            }
        }
    }
}
