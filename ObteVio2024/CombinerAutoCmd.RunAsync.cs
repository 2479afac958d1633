// Members that only 009's copy of CombinerAutoCmd has, copied from ObteVio2024/LeftOut/CombinerAutoCmd.cs (010's copy is the one built).
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using ObteVio;
using ObteVio.Panel_layout_Class;
using LeafBom;
using LeafPdf;
using Leaf_Solar_Backend.Commands;
using ObteVio.Core.IO;
using ObteVio.Core.Terrain;

namespace ObteVio
{
    public partial class CombinerAutoCmd
    {
        /// <summary>
        /// Runs the command synchronously on the calling thread; the returned task is already
        /// completed when handed back, so callers awaiting it get no background work.
        /// </summary>
        public Task<CommandOutcome> RunAsync() => Task.FromResult(Run());
    }
}
