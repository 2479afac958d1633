/*
 * Runs an async entry point on the calling thread until it finishes or a deadline passes. It does
 * this by installing a private SynchronizationContext whose posted continuations are queued and
 * then run one at a time by the waiting loop. If time runs out first, Run reports abandoned and
 * returns null without waiting for the task. Disposing the context then drops any later posts, and
 * the previous context is restored in every case.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ObteVio.ScriptHost.Run
{
    internal static class AsyncPump
    {
        internal static object Run(Func<Task<object>> start, Func<TimeSpan> elapsed, TimeSpan deadline, out bool abandoned)
        {
            abandoned = false;
            SynchronizationContext previous = SynchronizationContext.Current;
            using (var context = new PumpContext())
            {
                SynchronizationContext.SetSynchronizationContext(context);
                try
                {
                    Task<object> task = start();
                    while (!task.IsCompleted)
                    {
                        TimeSpan remaining = deadline - elapsed();
                        if (remaining <= TimeSpan.Zero)
                        {
                            // Re-checks completion so that a task which finished since the loop
                            // condition was tested is returned rather than abandoned.
                            if (task.IsCompleted) break;
                            abandoned = true;
                            return null;
                        }
                        // Waits only when the queue is empty, clamped to 1..50 ms so the deadline
                        // is re-read at least every 50 ms: 12.3 ms remaining waits 13 ms, 2 s
                        // remaining waits 50 ms.
                        if (!context.TryRunOne())
                            context.Wait(Math.Max(1, (int)Math.Min(50, Math.Ceiling(remaining.TotalMilliseconds))));
                    }
                    // GetResult rethrows the task's own exception rather than an
                    // AggregateException.
                    return task.GetAwaiter().GetResult();
                }
                finally
                {
                    SynchronizationContext.SetSynchronizationContext(previous);
                }
            }
        }

        internal sealed class PumpContext : SynchronizationContext, IDisposable
        {
            /// <summary>
            /// Records the constructing thread; Send runs callbacks inline only on that thread.
            /// </summary>
            private readonly int owner = Environment.CurrentManagedThreadId;
            private readonly Queue<Action> callbacks = new Queue<Action>();
            private readonly AutoResetEvent ready = new AutoResetEvent(false);
            private int droppedPosts;
            private bool closed;

            internal int DroppedPosts => Volatile.Read(ref droppedPosts);

            /// <summary>
            /// Returning itself keeps every copy feeding the same queue.
            /// </summary>
            public override SynchronizationContext CreateCopy() { return this; }

            public override void Post(SendOrPostCallback callback, object state)
            {
                lock (callbacks)
                {
                    // After disposal, posts are counted and dropped, because the queue has been
                    // cleared and the event disposed.
                    if (closed)
                    {
                        Interlocked.Increment(ref droppedPosts);
                        return;
                    }
                    callbacks.Enqueue(() => callback(state));
                    ready.Set();
                }
            }

            public override void Send(SendOrPostCallback callback, object state)
            {
                if (Environment.CurrentManagedThreadId != owner)
                    throw new InvalidOperationException("Send requires the host thread.");
                lock (callbacks)
                {
                    if (closed) throw new InvalidOperationException("The pump has stopped.");
                }
                callback(state);
            }

            internal bool TryRunOne()
            {
                Action callback;
                // The callback runs outside the lock, so other threads can keep posting while it
                // executes.
                lock (callbacks)
                {
                    if (callbacks.Count == 0) return false;
                    callback = callbacks.Dequeue();
                }
                callback();
                return true;
            }

            internal void Wait(int milliseconds) { ready.WaitOne(milliseconds); }

            public void Dispose()
            {
                // Doing this under the same lock as Post means no post can enqueue or signal after
                // the event is disposed.
                lock (callbacks)
                {
                    closed = true;
                    callbacks.Clear();
                    ready.Dispose();
                }
            }
        }
    }
}
