/*
 * Bundles the HttpClient used for cloud solve requests with the lp state of the current solve, so
 * piece senders share one client and one set of per-piece arrays.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Leaf.Branch.Utilities;
using WinForms = System.Windows.Forms;
using Windows = System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio
{
    using Test1.Telemetry;

    public partial class BranchCmd
    {
        private sealed class lq
        {
            public HttpClient client;

            public lp dwe;
        }
    }
}
