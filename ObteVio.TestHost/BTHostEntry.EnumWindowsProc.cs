/*
 * Delegate shape for a native callback that receives a window handle and a caller-supplied value.
 */
using System;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio.TestHost
{
    public partial class BTHostEntry : IExtensionApplication
    {
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
    }
}
