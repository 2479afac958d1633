// Members that only 009's copy of ExportStepPanel has, copied from ObteVio2024/LeftOut/Palette/Steps/ExportStepPanel.cs (010's copy is the one built).
using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;

namespace ObteVio.Palette.Steps
{
    public partial class ExportStepPanel
    {
        private void OnIdle(object? sender, EventArgs ea)
        {
            // Removes itself first so the refresh runs once per idle event. An exception in the
            // refresh cannot leave the handler attached, and the empty catches keep it from
            // escaping into the AutoCAD idle loop.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
            try { UnlockActionButtons(); } catch { }
            try { Activate(); } catch { }
        }
    }
}
