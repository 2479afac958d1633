/*
 * Runs an async command body on the calling thread by installing a synchronization context that
 * queues posted continuations, then draining that queue in a loop until the body's task finishes.
 * PumpContext records the thread that created it as its owner. Posts and cross-thread Sends are
 * queued, while a Send from the owner thread runs inline. A continuation on the default scheduler
 * marks the queue complete when the task ends, which lets the loop exit. When a take times out, an
 * optional idle callback runs. The previous context is then restored and the task's result or
 * exception is observed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace ObteVio
{
    public static class CommandThreadAsyncPump
    {
        public static void Run(Func<Task> body, Action onIdle = null, int idleIntervalMs = 50)
        {
            if (body == null) throw new ArgumentNullException("body");
            // Clamps the wait per take to 1..1000 ms. For example, 0 becomes 1 and 5000 becomes
            // 1000, so the idle callback can only run after a wait of at most one second with
            // nothing queued.
            idleIntervalMs = Math.Max(1, Math.Min(1000, idleIntervalMs));

            var previous = SynchronizationContext.Current;
            // Created on this thread because the constructor captures the current managed thread
            // id, which Send treats as the owner.
            var pump = new PumpContext(previous);
            Task task;
            try
            {
                SynchronizationContext.SetSynchronizationContext(pump);
                // The body starts with the pump installed, so awaits inside it capture the pump
                // and their continuations come back here through Post.
                task = body() ?? throw new InvalidOperationException("The command body returned a null Task.");
                // Runs on the default scheduler so marking completion does not itself need this
                // loop to process it.
                task.ContinueWith(_ => pump.Complete(), TaskScheduler.Default);

                // BlockingCollection.IsCompleted is true only after CompleteAdding and once the
                // queue is empty, so work posted before completion still runs.
                while (!pump.IsCompleted)
                {
                    if (pump.TryTake(out var work, idleIntervalMs))
                    {
                        // Reinstalled before each item because earlier work may have changed the
                        // thread's current context.
                        SynchronizationContext.SetSynchronizationContext(pump);
                        work.Key(work.Value);
                        continue;
                    }

                    // Exceptions from the idle callback are swallowed so they cannot end the pump,
                    // and the pump context is put back afterwards.
                    if (!pump.IsCompleted && onIdle != null)
                    {
                        try { onIdle(); } catch (Exception) { }
                        finally { SynchronizationContext.SetSynchronizationContext(pump); }
                    }
                }
            }
            finally
            {
                // Restored even when the body throws synchronously, before the final observation
                // rethrows any task failure.
                SynchronizationContext.SetSynchronizationContext(previous);
            }

            // The task is already complete. Observe rather than spin-wait it.
            task.GetAwaiter().GetResult();
        }

        private sealed class PumpContext : SynchronizationContext
        {
            private readonly SynchronizationContext _fallback;
            private readonly int _ownerThreadId = Thread.CurrentThread.ManagedThreadId;
            /// <summary>
            /// Unbounded queue of callback and state pairs, drained only by Run's loop.
            /// </summary>
            private readonly BlockingCollection<KeyValuePair<SendOrPostCallback, object>> _queue =
                new BlockingCollection<KeyValuePair<SendOrPostCallback, object>>();

            public PumpContext(SynchronizationContext fallback) { _fallback = fallback; }
            public bool IsCompleted { get { return _queue.IsCompleted; } }

            public override void Post(SendOrPostCallback callback, object state)
            {
                if (!TryEnqueue(callback, state))
                    PostToFallback(callback, state);
            }

            /// <summary>
            /// The owner thread runs the callback inline, because waiting on its own queue would
            /// block the only thread that drains it.
            /// </summary>
            public override void Send(SendOrPostCallback callback, object state)
            {
                if (Thread.CurrentThread.ManagedThreadId == _ownerThreadId)
                {
                    callback(state);
                    return;
                }
                // After completion, sends go to the previous context instead of the closed queue.
                if (_queue.IsAddingCompleted)
                {
                    SendToFallback(callback, state);
                    return;
                }

                ExceptionDispatchInfo failure = null;
                using (var completed = new ManualResetEventSlim(false))
                {
                    // Captures the exception so it can be rethrown on the sending thread with its
                    // original stack trace.
                    SendOrPostCallback wrapped = _ =>
                    {
                        try { callback(state); }
                        catch (Exception ex) { failure = ExceptionDispatchInfo.Capture(ex); }
                        finally { completed.Set(); }
                    };
                    // Handles CompleteAdding racing the check above: the add fails and the
                    // callback goes to the fallback instead.
                    if (!TryEnqueue(wrapped, null))
                    {
                        SendToFallback(callback, state);
                        return;
                    }
                    // Blocks the sender until the pump thread has run the wrapper.
                    completed.Wait();
                }
                if (failure != null) failure.Throw();
            }

            private bool TryEnqueue(SendOrPostCallback callback, object state)
            {
                try
                {
                    // TryAdd throws InvalidOperationException once adding is complete, and that
                    // case is reported here as false.
                    return _queue.TryAdd(new KeyValuePair<SendOrPostCallback, object>(callback, state));
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
            }

            /// <summary>
            /// Late posts go to the previous context if there was one, otherwise to the thread
            /// pool.
            /// </summary>
            private void PostToFallback(SendOrPostCallback callback, object state)
            {
                if (_fallback != null)
                    _fallback.Post(callback, state);
                else
                    ThreadPool.QueueUserWorkItem(state2 => callback(state2), state);
            }

            private void SendToFallback(SendOrPostCallback callback, object state)
            {
                if (_fallback != null)
                    _fallback.Send(callback, state);
                else
                    callback(state);
            }

            /// <summary>
            /// Returns the same instance, so copies share the one queue and owner.
            /// </summary>
            public override SynchronizationContext CreateCopy() { return this; }
            public bool TryTake(out KeyValuePair<SendOrPostCallback, object> work, int timeoutMs) { return _queue.TryTake(out work, timeoutMs); }
            public void Complete() { _queue.CompleteAdding(); }
        }
    }
}
