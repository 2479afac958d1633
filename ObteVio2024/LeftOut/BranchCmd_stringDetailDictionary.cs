/*
 * Holds the lookup state used by the string-detail helpers. mj pairs a handle-to-Cable map with
 * the mi state of the sheet tail. mk keeps cables by handle, along with a delegate field that maps
 * a handle string to a Cable.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Windows = System.Windows;
using WinForms = System.Windows.Forms;

namespace ObteVio
{
    using Test1.Telemetry;

    public partial class BranchCmd
    {
        private sealed class mj
        {
            public Dictionary<string, Cable> addAllStringLookup;

            public BranchCmd.mi dxt;
        }

        private sealed partial class mk
        {
            public Dictionary<string, Cable> cablesByHandle;

            public System.Func<string, Cable> dxu;
        }
    }
}
