using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Leaf.Branch.Utilities;
using Windows = System.Windows;
using WinForms = System.Windows.Forms;

namespace ObteVio
{
    using Test1.Telemetry;

    public partial class BranchCmd
    {
    }
}
