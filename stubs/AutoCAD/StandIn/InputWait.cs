// Part of the AutoCAD stand-in (AutoCAD is not rebuilt): waiting at the command prompt. AutoCAD raises
// Application.Idle while it sits at its top-level prompt waiting for input, and that is when work a
// plug-in hands over from another thread runs on the main thread: through the Idle event, a string
// sent to the command line, or a call into the application context. The session does the same:
// script lines are read on a reader thread, and while no line is ready at the top-level prompt the
// main thread runs the work posted from other threads (its own queue and the main thread's WPF
// dispatcher), then raises Idle, every IdleIntervalMs (pumping the messages of open forms too); at
// the script's end it runs the dispatcher's work once more. A script whose lines are ready runs
// exactly as before; inside a command the wait is plain, as before.
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace AcadStandIn
{
    public static partial class Session
    {
        private const int IdleIntervalMs = 50;
        private static TextReader readerSource;
        private static BlockingCollection<string> readyLines;
        private static bool formsUnavailable;
        private static readonly int mainThreadId = Thread.CurrentThread.ManagedThreadId;
        private static readonly ConcurrentQueue<System.Action> posted = new ConcurrentQueue<System.Action>();

        /// <summary>Off the main thread, queues the work for the main thread's next idle turn and returns true.</summary>
        internal static bool PostIfOffMainThread(System.Action work)
        {
            if (Thread.CurrentThread.ManagedThreadId == mainThreadId) return false;
            posted.Enqueue(work);
            return true;
        }

        /// <summary>Runs the work on the main thread: at once when called there, else at its next idle turn, waiting for it.</summary>
        internal static void RunOnMainThread(System.Action work)
        {
            System.Exception failure = null;
            using (var done = new ManualResetEventSlim())
            {
                if (!PostIfOffMainThread(() => { try { work(); } catch (System.Exception ex) { failure = ex; } finally { done.Set(); } })) { work(); return; }
                done.Wait();
            }
            if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }

        /// <summary>The next raw line of the script source, or null at its end (or once QUIT was asked for).</summary>
        private static string ReadSourceLine()
        {
            if (!ReferenceEquals(readerSource, source)) { readerSource = source; readyLines = StartReader(source); }
            while (true)
            {
                if (readyLines.TryTake(out var line, CommandActive ? Timeout.Infinite : IdleIntervalMs)) return line;
                if (readyLines.IsCompleted || quitRequested) { if (!CommandActive) RunDispatcherWork(); return null; }
                while (posted.TryDequeue(out var work)) work();
                RunDispatcherWork();
                RaiseIdle();
                PumpFormMessages();
            }
        }

        /// <summary>Runs the work other threads queued on the main thread's WPF dispatcher (Dispatcher.BeginInvoke), as AutoCAD's message loop does.</summary>
        private static void RunDispatcherWork()
        {
            var dispatcher = System.Windows.Threading.Dispatcher.FromThread(Thread.CurrentThread);
            if (dispatcher == null) return;
            var frame = new System.Windows.Threading.DispatcherFrame();
            dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Action(() => frame.Continue = false));
            System.Windows.Threading.Dispatcher.PushFrame(frame);
        }

        private static BlockingCollection<string> StartReader(TextReader reader)
        {
            var lines = new BlockingCollection<string>();
            // Console.In is synchronized: a ReadLine blocked on it would hold its lock, and the
            // host's own Dispose of it after QUIT would wait for input. Standard input is read
            // through a reader of its own instead.
            if (ReferenceEquals(reader, System.Console.In)) reader = new StreamReader(System.Console.OpenStandardInput());
            var thread = new Thread(() =>
            {
                try { string l; while ((l = reader.ReadLine()) != null) lines.Add(l); }
                catch (System.Exception) { }
                finally { lines.CompleteAdding(); }
            }) { IsBackground = true, Name = "script reader" };
            thread.Start();
            return lines;
        }

        private static void PumpFormMessages()
        {
            if (formsUnavailable) return;
            try { if (System.Windows.Forms.Application.OpenForms.Count > 0) System.Windows.Forms.Application.DoEvents(); }
            catch (System.Exception) { formsUnavailable = true; }
        }
    }
}
