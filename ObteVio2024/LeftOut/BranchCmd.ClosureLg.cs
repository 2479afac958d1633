/*
 * Pairs an ObjectId with the Entity it opens for read in the shared transaction tr.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Leaf.Branch.Utilities;
using Newtonsoft.Json;
using Windows = System.Windows;

namespace ObteVio
{
    using Test1.Telemetry;

    public partial class BranchCmd
    {
        private sealed class lg
        {
            public Transaction tr;

            /// <summary>
            /// tr must be set and still active; the Entity half is null when the object is not an
            /// Entity.
            /// </summary>
            internal global::q<ObjectId, Entity> dvn(ObjectId id)
            {
                return new global::q<ObjectId, Entity>(id, tr.GetObject(id, OpenMode.ForRead) as Entity);
            }
        }
    }
}
