/*
 * Part of an AutoCAD command class holding a layer-name constant and a combiner list, with a
 * task-returning wrapper around Run.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Branching;
using ObteVio.Panel_layout_Class;
using LeafBom;
using LeafPdf;
using Leaf_Solar_Backend.Commands;
using ObteVio.Core.IO;
using ObteVio.Core.Terrain;

namespace ObteVio
{
    public partial class CombinerAutoCmd : AcadCommandBase
    {
        private const string TRENCH_LAYER = "LEAF-TRENCH";

        private IReadOnlyList<ObteVio.CombinerPlacement.CombinerDrawnVdrop> _drawnCombinerVdrop;

        /// <summary>
        /// Run executes synchronously before returning an already-completed task, so its exceptions
        /// throw directly to the caller.
        /// </summary>
        public Task<CommandOutcome> RunAsync() => Task.FromResult(Run());
    }
}
