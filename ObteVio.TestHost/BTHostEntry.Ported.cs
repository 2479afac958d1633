/*
 * Runs the named-pipe accept loop, converts between world coordinates and screen pixels of the
 * current view, and holds the state of one call marshalled onto the UI thread. The accept loop
 * takes one client per pass and hands each connection off without awaiting it. The two coordinate
 * methods read the same four system variables and apply mutually inverse transforms. A
 * MarshalClosure's task completes once, by its timeout or by running fn, and the claimed flag lets
 * only one of the idle and fallback paths run fn.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json.Linq;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace ObteVio.TestHost
{
    /// <summary>
    /// Pieces this copy calls but only the older copy (LeftOut/) holds, ported from it (BTHostEntry.RooftopOperationAndPipeLoop.cs: the pipe loop;
    /// BTHostEntry.EntityEditsUiaAndXData.cs: the world/screen transforms, ScreenToWorld named as this dispatcher calls
    /// it; BTHostEntry.OpAndMarshalClosures.cs: the state of one marshalled UI-thread call).
    /// </summary>
    public partial class BTHostEntry : IExtensionApplication
    {
        private static async Task PipeServerLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                NamedPipeServerStream server = null;
                try
                {
                    try
                    {
                        // A fresh server instance is created on every pass, so a new client can
                        // connect while earlier ones are still being served.
                        server = CreatePipeServerInstance();
                        await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                        var connected = server;
                        // Clearing server hands ownership of the connected stream to the handler;
                        // without it the finally below would dispose the live connection.
                        server = null;
                        // Not awaited, so the loop goes straight back to accepting the next
                        // client.
                        HandleClientAndDisposeAsync(connected, ct);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    catch (System.Exception ex)
                    {
                        WriteEditor("[BTHOST] pipe error: " + ex.Message);
                        // If cancellation fires during this wait, the exception leaves the method
                        // through the finally rather than through the break above.
                        await Task.Delay(MaxCommandHistoryLines, ct).ConfigureAwait(false);
                    }
                }
                finally
                {
                    // Disposes only an instance that never connected or failed before hand-off.
                    try { server?.Dispose(); } catch { }
                }
            }
        }

        private static object WorldToScreen(double wx, double wy, double wz)
        {
            if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == null)
                throw new InvalidOperationException("no active document");
            var center = AsXYZ(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("VIEWCTR"));
            double size = (double)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("VIEWSIZE");
            double twist = (double)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("VIEWTWIST");
            var screen = AsXYZ(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("SCREENSIZE"));
            double sw = screen[0], sh = screen[1];
            if (sw <= 0 || sh <= 0) throw new InvalidOperationException("world_to_screen: invalid SCREENSIZE");
            // The view height in world units is VIEWSIZE, and the width follows the pixel aspect
            // ratio.
            double wh = size, ww = wh * (sw / sh);
            double rx = wx - center[0];
            double ry = wy - center[1];
            double cosA = Math.Cos(twist), sinA = Math.Sin(twist);
            double vx = rx * cosA - ry * sinA;
            double vy = rx * sinA + ry * cosA;
            // Example: VIEWCTR (10,20), VIEWSIZE 100, no twist, SCREENSIZE 800x600; world (10,20)
            // maps to (400,300), and world (10,70) gives vy 50, so sy is 0, the top edge.
            double sx = (vx / ww + 0.5) * sw;
            // Screen y grows downward while world y grows upward, hence the subtraction.
            double sy = (0.5 - vy / wh) * sh;
            return new JObject { ["screen_x"] = sx, ["screen_y"] = sy,
                ["viewport"] = new JObject { ["center"] = new JArray(center[0], center[1], center[2]), ["height"] = wh, ["twist"] = twist, ["resolution_px"] = new JArray((int)sw, (int)sh) } };
        }

        private static object ScreenToWorldView(double screenX, double screenY)
        {
            if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == null)
                throw new InvalidOperationException("no active document");
            var center = AsXYZ(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("VIEWCTR"));
            double size = (double)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("VIEWSIZE");
            double twist = (double)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("VIEWTWIST");
            var screen = AsXYZ(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("SCREENSIZE"));
            double sw = screen[0], sh = screen[1];
            if (sw <= 0 || sh <= 0) throw new InvalidOperationException("screen_to_world: invalid SCREENSIZE");
            double wh = size, ww = wh * (sw / sh);
            double vx = ((double)screenX / sw - 0.5) * ww;
            double vy = (0.5 - (double)screenY / sh) * wh;
            // Rotating by the negated twist undoes the rotation WorldToScreen applies.
            double cosA = Math.Cos(-twist), sinA = Math.Sin(-twist);
            double rx = vx * cosA - vy * sinA;
            double ry = vx * sinA + vy * cosA;
            // Z is always reported as 0 because only a 2D screen point is given.
            return new JObject { ["world_x"] = center[0] + rx, ["world_y"] = center[1] + ry, ["world_z"] = 0.0 };
        }

        private sealed class MarshalClosure<T>
        {
            public TaskCompletionSource<T> tcs;

            /// <summary>
            /// Element 0 is the flag; OnTimeout writes it and both run methods read it with
            /// Volatile.
            /// </summary>
            public bool[] timedOut;

            public Func<T> fn;

            public Action onLateCompletion;

            /// <summary>
            /// Element 0 is 0 until TryClaim swaps it to 1, which happens once.
            /// </summary>
            public int[] claimed;

            public Control fallbackControl;

            public Action fallbackAction;

            internal void OnTimeout(Task a)
            {
                if (!tcs.Task.IsCompleted)
                {
                    // The flag is written before the task is faulted, so a run starting afterwards
                    // skips fn entirely.
                    Volatile.Write(ref timedOut[0], true);
                    tcs.TrySetException(new TimeoutException("UI-thread marshal timed out after " + UiMarshalTimeoutMs + "ms (AutoCAD never went idle or the op blocked)"));
                }
            }

            internal void RunDirect()
            {
                if (Volatile.Read(ref timedOut[0]))
                {
                    return;
                }
                try
                {
                    T result = fn();
                    // TrySetResult fails when the timeout already faulted the task while fn was
                    // running; the late result is reported through onLateCompletion instead.
                    if (!tcs.TrySetResult(result))
                    {
                        NotifyLateCompletion(onLateCompletion);
                    }
                }
                catch (Exception exception)
                {
                    tcs.TrySetException(exception);
                }
            }

            internal bool TryClaim()
            {
                // Whichever of OnIdle and RunFallback swaps 0 to 1 first runs fn; the other
                // returns without running it.
                return Interlocked.CompareExchange(ref claimed[0], 1, 0) == 0;
            }

            internal void RunClaimed()
            {
                if (Volatile.Read(ref timedOut[0]))
                {
                    return;
                }
                try
                {
                    T result = fn();
                    if (!tcs.TrySetResult(result))
                    {
                        NotifyLateCompletion(onLateCompletion);
                    }
                }
                catch (Exception exception)
                {
                    tcs.TrySetException(exception);
                }
            }

            internal void OnIdle(object s, EventArgs e)
            {
                // Unsubscribes first so the handler fires at most once, even when the claim is
                // lost.
                Application.Idle -= new EventHandler(OnIdle);
                if (!TryClaim())
                {
                    return;
                }
                RunClaimed();
            }

            internal void OnFallbackDelay(Task a)
            {
                if (tcs.Task.IsCompleted)
                {
                    return;
                }
                // Already claimed means the idle path is running or has run fn, so no fallback is
                // queued.
                if (Volatile.Read(ref claimed[0]) != 0)
                {
                    return;
                }
                try
                {
                    if (!fallbackControl.IsHandleCreated || fallbackControl.IsDisposed)
                    {
                        return;
                    }
                    // Queues RunFallback on the control's thread and caches the delegate for
                    // reuse; a handle torn down between the check and this call throws, which the
                    // empty catch absorbs.
                    fallbackControl.BeginInvoke(fallbackAction ?? (fallbackAction = new Action(RunFallback)));
                }
                catch
                {
                }
            }

            internal void RunFallback()
            {
                if (!TryClaim())
                {
                    return;
                }
                // Counts the calls that completed through the fallback rather than the idle event.
                Interlocked.Increment(ref _marshalFallbackUsedCount);
                try
                {
                    // Removing the idle handler stops a later idle event from firing; the handler
                    // would lose the claim anyway.
                    Application.Idle -= new EventHandler(OnIdle);
                }
                catch
                {
                }
                RunClaimed();
            }
        }
    }
}
