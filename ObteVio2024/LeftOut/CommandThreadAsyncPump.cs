/*
 * Runs an async command body to completion on the calling thread. It installs a private
 * SynchronizationContext whose posted callbacks go into a blocking queue, then drains that queue
 * on this thread until the body's task finishes. A thread-pool continuation closes the queue when
 * the task ends, and the loop exits once the closed queue is empty. When no work arrives within
 * the idle interval, the loop calls an optional idle callback. Afterwards the prior context is
 * restored and the task's outcome is rethrown to the caller.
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
        /// <summary>
        /// Blocks the caller until the body's task completes. The idle interval is clamped to
        /// 1..1000 ms, so 0 becomes 1 and 5000 becomes 1000.
        /// </summary>
        public static void Run(Func<Task> body, Action onIdle = null, int idleIntervalMs = 50)
        {
            if (body == null) throw new ArgumentNullException(nameof(body));
            idleIntervalMs = Math.Max(1, Math.Min(1000, idleIntervalMs));

            SynchronizationContext priorContext = SynchronizationContext.Current;
            var pump = new PumpContext(priorContext);
            Task task;
            try
            {
                // Installed before body() runs so that awaits inside the body capture the pump and
                // resume on this thread.
                SynchronizationContext.SetSynchronizationContext(pump);
                task = body();
                if (task == null) throw new InvalidOperationException("The command body returned a null Task.");
                // Runs on the default scheduler rather than the pump, because the pump thread is
                // the one looping. Closing the queue still lets already-queued continuations drain
                // before IsCompleted turns true.
                task.ContinueWith(_ => pump.Complete(), TaskScheduler.Default);

                while (!pump.IsCompleted)
                {
                    // Waits at most idleIntervalMs and returns false on timeout, which is the only
                    // path that reaches the idle callback.
                    if (pump.TryTake(out var item, idleIntervalMs))
                    {
                        // Reasserted before each callback because an earlier callback may have
                        // replaced the thread's current context.
                        SynchronizationContext.SetSynchronizationContext(pump);
                        item.Key(item.Value);
                        continue;
                    }
                    if (!pump.IsCompleted && onIdle != null)
                    {
                        try { onIdle(); }
                        catch (Exception) { } // Heartbeat glue must never break the command body
                        finally { SynchronizationContext.SetSynchronizationContext(pump); }
                    }
                }
            }
            finally
            {
                // Restored on every exit, including when body() throws synchronously.
                SynchronizationContext.SetSynchronizationContext(priorContext);
            }

            // GetResult rethrows the body's own exception rather than an AggregateException, and
            // it does so after the prior context is back in place.
            task.GetAwaiter().GetResult();
        }

        private sealed class PumpContext : SynchronizationContext
        {
            private readonly SynchronizationContext fallback;
            /// <summary>
            /// Captured when Run constructs the context, so it identifies the pumping thread.
            /// </summary>
            private readonly int ownerThreadId = Thread.CurrentThread.ManagedThreadId;
            private readonly BlockingCollection<KeyValuePair<SendOrPostCallback, object>> queue =
                new BlockingCollection<KeyValuePair<SendOrPostCallback, object>>();

            public PumpContext(SynchronizationContext fallback) => this.fallback = fallback;
            /// <summary>
            /// True only after Complete() has been called and every queued item has been taken.
            /// </summary>
            public bool IsCompleted => queue.IsCompleted;

            public override void Post(SendOrPostCallback callback, object state)
            {
                // Once the queue is closed, nothing would drain it, so the callback is handed to
                // the prior context instead.
                if (!TryEnqueue(callback, state)) PostToFallback(callback, state);
            }

            public override void Send(SendOrPostCallback callback, object state)
            {
                // A Send from the pump thread runs inline, since waiting for the pump from the
                // pump itself would never return.
                if (Thread.CurrentThread.ManagedThreadId == ownerThreadId)
                {
                    callback(state);
                    return;
                }
                if (queue.IsAddingCompleted)
                {
                    SendToFallback(callback, state);
                    return;
                }
                // A cross-thread Send queues a wrapper and blocks until the pump runs it. The
                // wrapper's exception is captured and rethrown on the sending thread with its
                // original stack.
                ExceptionDispatchInfo failure = null;
                using (var completed = new ManualResetEventSlim(false))
                {
                    var wrapped = new SendOrPostCallback(_ =>
                    {
                        try { callback(state); }
                        catch (Exception ex) { failure = ExceptionDispatchInfo.Capture(ex); }
                        finally { completed.Set(); }
                    });
                    // The queue can be closed between the check above and this add, so a failed
                    // add also falls back.
                    if (!TryEnqueue(wrapped, null))
                    {
                        SendToFallback(callback, state);
                        return;
                    }
                    completed.Wait();
                }
                failure?.Throw();
            }

            private bool TryEnqueue(SendOrPostCallback callback, object state)
            {
                try
                {
                    // TryAdd throws InvalidOperationException after CompleteAdding, and that is
                    // turned into false here.
                    return queue.TryAdd(new KeyValuePair<SendOrPostCallback, object>(callback, state));
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
            }

            private void PostToFallback(SendOrPostCallback callback, object state)
            {
                if (fallback != null) fallback.Post(callback, state);
                else
                {
                    // Nothing can legitimately be pumped afterwards, but never drop a callback silently.
                    ThreadPool.QueueUserWorkItem(s => callback(s), state);
                }
            }

            private void SendToFallback(SendOrPostCallback callback, object state)
            {
                if (fallback != null) fallback.Send(callback, state);
                else callback(state);
            }

            /// <summary>
            /// Returns the same instance, so every copy shares one queue and owner thread.
            /// </summary>
            public override SynchronizationContext CreateCopy() => this;

            public bool TryTake(out KeyValuePair<SendOrPostCallback, object> work, int timeoutMs)
            {
                return queue.TryTake(out work, timeoutMs);
            }

            public void Complete() => queue.CompleteAdding();
        }
    }
}
