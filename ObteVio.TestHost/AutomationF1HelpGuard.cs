/*
 * Installs a Windows keyboard hook on the calling thread that swallows F1 key messages and passes
 * every other message down the hook chain. Install and Remove share the static hook handle, which
 * IsInstalled reads; Install must run on the thread whose keyboard input should be filtered.
 */
using System;
using System.Runtime.InteropServices;

namespace ObteVio.TestHost
{
    /// <summary>
    /// Suppresses AutoCAD F1 context help without starting a menu or Express Tools command.
    /// </summary>
    internal static class AutomationF1HelpGuard
    {
        private const int WH_KEYBOARD = 2;
        private const int HC_ACTION = 0;
        internal const int VK_F1 = 0x70;
        /// <summary>
        /// Kept in a static field so the delegate stays reachable while Windows holds its function
        /// pointer; a delegate created inline could be garbage-collected while the hook is still
        /// live.
        /// </summary>
        private static readonly KeyboardProc HookProc = KeyboardHookProc;
        private static IntPtr _hook = IntPtr.Zero;

        private delegate IntPtr KeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
        private static extern uint GetCurrentThreadId();

        [DllImport("user32.dll", EntryPoint = "SetWindowsHookEx", SetLastError = true)]
        private static extern IntPtr SetWindowsHookEx(int idHook, KeyboardProc lpfn, IntPtr hmod, uint dwThreadId);

        [DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx", SetLastError = true)]
        private static extern bool UnhookWindowsHookEx(IntPtr hhk);

        [DllImport("user32.dll", EntryPoint = "CallNextHookEx")]
        private static extern IntPtr CallNextHookEx(
            IntPtr hhk,
            int nCode,
            IntPtr wParam,
            IntPtr lParam);

        public static bool IsInstalled
        {
            get { return _hook != IntPtr.Zero; }
        }

        /// <summary>Sticky Win32 error from the last failed SetWindowsHookEx, or 0 if none.</summary>
        public static int LastInstallError { get; private set; }

        public static void Install()
        {
            // Repeated calls keep the first hook instead of installing a second one.
            if (_hook != IntPtr.Zero) return;
            try
            {
                LastInstallError = 0;
                uint threadId = GetCurrentThreadId();
                IntPtr hook = SetWindowsHookEx(
                    WH_KEYBOARD,
                    HookProc,
                    IntPtr.Zero,
                    threadId);
                if (hook == IntPtr.Zero)
                {
                    // Read straight after the failed call, which relies on SetLastError = true in
                    // the import.
                    LastInstallError = Marshal.GetLastWin32Error();
                    return;
                }
                _hook = hook;
            }
            catch
            {
                // -1 marks an exception rather than a Win32 error code.
                LastInstallError = -1;
            }
        }

        public static void Remove()
        {
            IntPtr hook = _hook;
            // The field is cleared before unhooking, so a second Remove returns early and
            // IsInstalled reads false even if unhooking fails.
            _hook = IntPtr.Zero;
            if (hook == IntPtr.Zero) return;
            try
            {
                UnhookWindowsHookEx(hook);
            }
            catch
            {
            }
        }

        internal static bool ShouldSuppressKey(int nCode, IntPtr wParam)
        {
            // For WH_KEYBOARD, wParam carries the virtual-key code; lParam is not checked, so both
            // the press and the release of F1 match.
            return nCode == HC_ACTION && wParam.ToInt64() == VK_F1;
        }

        private static IntPtr KeyboardHookProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (ShouldSuppressKey(nCode, wParam))
            {
                // TRUE tells Windows not to dispatch this message to AutoCAD.
                return new IntPtr(1);
            }
            // Unmatched messages, including any with a negative nCode, go to the next hook
            // unchanged.
            return CallNextHookEx(_hook, nCode, wParam, lParam);
        }
    }
}
