/*
 * Holds a fallback layer pattern and tests a selected item's layer against it, for use as a filter
 * predicate.
 */
using System.Buffers;
using System.Drawing;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Leaf.Branch.Utilities;
using Color = Autodesk.AutoCAD.Colors.Color;
using Windows = System.Windows;

namespace ObteVio
{
    using Test1.Telemetry;

    public partial class BranchCmd
    {
        private sealed class lh
        {
            public string fallbackPattern;

            /// <summary>
            /// Same layer test as elsewhere, but against fallbackPattern, which must be set before
            /// the predicate runs.
            /// </summary>
            internal bool dvo(aa<ObjectId, string> selected)
            {
                return PanelLayerFilter.LayerMatches(selected.Layer, fallbackPattern);
            }
        }
    }
}
