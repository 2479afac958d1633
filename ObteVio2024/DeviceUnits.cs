using System;
using System.Windows.Forms;

namespace ObteVio
{
    /// <summary>
    /// Logical-to-device size for a control, as Control.LogicalToDeviceUnits(int) gives it:
    /// the value scaled by the control's DPI over 96 and rounded. That member (.NET Framework 4.7)
    /// is missing under Mono, so the DPI is read from the control's own device context, which both
    /// runtimes have.
    /// </summary>
    internal static class DeviceUnits
    {
        internal static int LogicalToDevice(this Control control, int value)
        {
            using (var g = control.CreateGraphics())
                return (int)Math.Round(g.DpiX / 96.0 * value);
        }
    }
}
