/*
 * Pairs each Panel with the key at the same position in keys, for use as an indexed projection.
 */
using System;
using System.Buffers;
using System.Drawing;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Leaf.Branch.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Color = Autodesk.AutoCAD.Colors.Color;

namespace ObteVio
{
    using Test1.Telemetry;

    public partial class BranchCmd
    {
        private sealed class li
        {
            public string[] keys;

            public System.Func<Panel, int, ab<Panel, string>> dvp;

            /// <summary>
            /// index must lie within keys, or the array access throws IndexOutOfRangeException. dvp
            /// has the same signature as this method.
            /// </summary>
            internal ab<Panel, string> dvq(Panel panel, int index)
            {
                return new ab<Panel, string>(panel, keys[index]);
            }
        }
    }
}
