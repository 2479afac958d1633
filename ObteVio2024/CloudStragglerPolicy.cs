/*
 * Runs pieceCount asynchronous pieces at once, each with its own cancellation source linked to the
 * caller's token, and collects one outcome per piece index. The loop wakes on any completion, on
 * outer cancellation or on a deadline timer. Once more pieces have finished than are still
 * running, CloudStragglerPolicy.Deadline sets a grace period after the latest completion. Pieces
 * still running when it passes are cancelled and reported as Straggled. A faulted piece or outer
 * cancellation aborts the whole gather. Cleanup continuations observe late faults and dispose
 * straggler values that finish after being abandoned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio
{
    public static class CloudStragglerPolicy
    {
        public const double GraceFactor = 4.0;
        public static readonly TimeSpan MinGrace = TimeSpan.FromSeconds(120);
        /// <summary>
        /// Returns null, meaning no deadline yet, until completions outnumber outstanding pieces;
        /// otherwise the deadline is the latest completion time plus the larger of GraceFactor
        /// times that time and the floor. Example: completions at 10s, 20s and 30s with 2
        /// outstanding give 30s + max(120s, 120s) = 150s; a latest completion at 60s gives 60s +
        /// 240s = 300s.
        /// </summary>
        public static TimeSpan? Deadline(IReadOnlyList<TimeSpan> completedAt, int outstanding, TimeSpan? minGrace = null)
        {
            if (outstanding <= 0 || completedAt == null || completedAt.Count <= outstanding) return null;
            var first = completedAt.Max();
            var remaining = TimeSpan.MaxValue - first;
            double grace = GraceFactor * first.Ticks;
            long floor = (minGrace ?? MinGrace).Ticks;
            // Returns TimeSpan.MaxValue instead of overflowing when the sum would pass it.
            if (grace >= remaining.Ticks || floor >= remaining.Ticks) return TimeSpan.MaxValue;
            return first + TimeSpan.FromTicks(Math.Max(floor, (long)grace));
        }
    }

    /// <summary>
    /// Elapsed is time since the gather started, not the piece's own run time; Value is default(T)
    /// for Straggled outcomes.
    /// </summary>
    public sealed class PieceOutcome<T>
    {
        public int Piece { get; }
        public PieceOutcomeKind Kind { get; }
        public T Value { get; }
        public TimeSpan Elapsed { get; }
        public PieceOutcome(int piece, PieceOutcomeKind kind, T value, TimeSpan elapsed) { Piece = piece; Kind = kind; Value = value; Elapsed = elapsed; }
    }
    /// <summary>
    /// Snapshot passed to the onWaiting callback: pieces still running, the total piece count and
    /// the time since start.
    /// </summary>
    public sealed class PieceWaitStatus
    {
        public IReadOnlyList<int> Outstanding { get; }
        public int Total { get; }
        public TimeSpan Elapsed { get; }
        public PieceWaitStatus(IReadOnlyList<int> outstanding, int total, TimeSpan elapsed) { Outstanding = outstanding; Total = total; Elapsed = elapsed; }
    }

    public static class CloudPieceGather
    {
        public static async System.Threading.Tasks.Task<System.Collections.Generic.List<PieceOutcome<T>>> GatherAsync<T>(
            int pieceCount,
            Func<int, System.Threading.CancellationToken, System.Threading.Tasks.Task<T>> start,
            System.Threading.CancellationToken outer,
            Action<PieceWaitStatus> onWaiting = null,
            TimeSpan? minGrace = null)
        {
            if (start == null) throw new ArgumentNullException(nameof(start));
            // Zero or negative pieceCount returns an empty list without calling start.
            if (pieceCount <= 0) return new System.Collections.Generic.List<PieceOutcome<T>>();
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var sources = new System.Collections.Generic.List<System.Threading.CancellationTokenSource>(pieceCount);
            var tasks = new System.Collections.Generic.List<System.Threading.Tasks.Task<PieceOutcome<T>>>(pieceCount);
            var results = new PieceOutcome<T>[pieceCount];
            var outstanding = new System.Collections.Generic.List<int>();
            var completedAt = new System.Collections.Generic.List<TimeSpan>();
            // Completes when the outer token is cancelled so that WhenAny below wakes up;
            // asynchronous continuations keep the loop from running on the thread that calls
            // Cancel.
            var cancelled = new System.Threading.Tasks.TaskCompletionSource<bool>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
            using (outer.Register(() => cancelled.TrySetResult(true)))
            try
            {
                for (int piece = 0; piece < pieceCount; piece++)
                {
                    // A separate source per piece lets one straggler be cancelled without touching
                    // the others or the caller's token.
                    var source = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(outer);
                    sources.Add(source);
                    System.Threading.Tasks.Task<T> task;
                    // A synchronous throw from start becomes a faulted task, so it surfaces
                    // through the same await path as an asynchronous failure.
                    try { task = start(piece, source.Token); }
                    catch (Exception ex) { task = System.Threading.Tasks.Task.FromException<T>(ex); }
                    tasks.Add(CompleteAsync(piece, task, clock));
                    outstanding.Add(piece);
                }

            while (outstanding.Count > 0)
            {
                outer.ThrowIfCancellationRequested();
                bool settled = false;
                // Iterates a copy because settled pieces are removed from outstanding inside the
                // loop.
                foreach (int piece in outstanding.ToArray())
                    if (tasks[piece].IsCompleted)
                    {
                        // Awaiting a faulted piece rethrows its exception and ends the gather
                        // through the catch below; if that exception is itself an
                        // AggregateException with a single inner exception, the inner one is
                        // rethrown with its stack preserved.
                        try { results[piece] = await tasks[piece]; }
                        catch (AggregateException aggregate) when (aggregate.InnerExceptions.Count == 1)
                        { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(aggregate.InnerException).Throw(); throw; }
                        completedAt.Add(results[piece].Elapsed); outstanding.Remove(piece); settled = true;
                    }
                if (outstanding.Count == 0) break;
                // Reports only after a pass in which at least one piece settled, and exceptions
                // thrown by the callback are swallowed.
                if (settled && onWaiting != null) try { onWaiting(new PieceWaitStatus(outstanding.ToArray(), pieceCount, clock.Elapsed)); } catch { }
                // Recomputed on every pass because each completion can move the deadline later.
                TimeSpan? deadline = CloudStragglerPolicy.Deadline(completedAt, outstanding.Count, minGrace);
                if (deadline.HasValue && clock.Elapsed >= deadline.Value)
                {
                    // Outer cancellation takes precedence over marking stragglers.
                    outer.ThrowIfCancellationRequested();
                    var elapsed = clock.Elapsed;
                    // All stragglers share one elapsed value; their tasks keep running in the
                    // background until they notice the cancellation.
                    foreach (int piece in outstanding) { Cancel(sources[piece]); results[piece] = new PieceOutcome<T>(piece, PieceOutcomeKind.Straggled, default(T), elapsed); }
                    break;
                }
                var waits = outstanding.Select(piece => (System.Threading.Tasks.Task)tasks[piece]).ToList();
                waits.Add(cancelled.Task);
                using (var delaySource = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(outer))
                {
                    System.Threading.Tasks.Task delay = null;
                    if (deadline.HasValue)
                    {
                        var wait = deadline.Value - clock.Elapsed;
                        // Task.Delay rejects waits above int.MaxValue milliseconds, so a far or
                        // MaxValue deadline is capped and the loop simply wakes and re-evaluates.
                        if (wait > TimeSpan.FromMilliseconds(int.MaxValue)) wait = TimeSpan.FromMilliseconds(int.MaxValue);
                        // A deadline already passed becomes a zero delay instead of a negative
                        // one.
                        delay = System.Threading.Tasks.Task.Delay(wait > TimeSpan.Zero ? wait : TimeSpan.Zero, delaySource.Token);
                        waits.Add(delay);
                    }
                    await System.Threading.Tasks.Task.WhenAny(waits);
                    // Cancels the timer when another task woke the loop first; the awaited delay
                    // then throws OperationCanceledException, which is ignored.
                    delaySource.Cancel();
                    if (delay != null) try { await delay; } catch (System.OperationCanceledException) { }
                    delay = null;
                }
            }
                // A cancellation that arrives just as the last piece settles still throws instead
                // of returning results.
                outer.ThrowIfCancellationRequested();
                return results.ToList();
            }
            catch
            {
                // Any failure cancels every piece; if the caller cancelled,
                // OperationCanceledException is thrown in place of the original exception.
                foreach (var source in sources) Cancel(source);
                outer.ThrowIfCancellationRequested();
                throw;
            }
            finally
            {
                // Runs for every started task: the continuation reads the exception of a late
                // fault so it is observed, and disposes the value of a straggler that completes
                // after being abandoned, since no caller receives it.
                for (int i = 0; i < tasks.Count; i++)
                {
                    bool straggled = results[i]?.Kind == PieceOutcomeKind.Straggled;
                    tasks[i].ContinueWith(t =>
                    {
                        if (t.IsFaulted) { var ignored = t.Exception; return; }
                        if (straggled && t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion && t.Result.Value is IDisposable disposable) disposable.Dispose();
                    }, System.Threading.CancellationToken.None, System.Threading.Tasks.TaskContinuationOptions.ExecuteSynchronously, System.Threading.Tasks.TaskScheduler.Default);
                }
                // Cancellation has already been requested on stragglers, and their tasks still
                // hold tokens from these sources.
                foreach (var source in sources) source.Dispose();
            }
        }

        /// <summary>
        /// Takes the timestamp at the moment the piece finishes, not when the polling loop notices
        /// it.
        /// </summary>
        private static async System.Threading.Tasks.Task<PieceOutcome<T>> CompleteAsync<T>(int piece, System.Threading.Tasks.Task<T> task, System.Diagnostics.Stopwatch clock)
        {
            var value = await task.ConfigureAwait(false);
            return new PieceOutcome<T>(piece, PieceOutcomeKind.Completed, value, clock.Elapsed);
        }
        /// <summary>
        /// Cancel can throw an AggregateException from registered callbacks; swallowing it lets the
        /// remaining sources still be cancelled.
        /// </summary>
        private static void Cancel(System.Threading.CancellationTokenSource source)
        {
            try { source.Cancel(); }
            catch (AggregateException) { }
        }
    }
}
