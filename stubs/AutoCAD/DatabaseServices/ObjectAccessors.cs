// Stand-in for AutoCAD (AutoCAD is not rebuilt): accessors the plug-in reads under their other
// names (DBObject.Id, Database.LayerZero). The curve helpers of the region-outline path
// (Curve.CreateFromGeCurve, Polyline.JoinEntity) are in RegionsAndBoundaries.cs.
using System;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract partial class DBObject
    {
        /// <summary>Same as <see cref="ObjectId"/>.</summary>
        public ObjectId Id => ObjectId;
    }

    public sealed partial class Database
    {
        /// <summary>The id of layer "0".</summary>
        public ObjectId LayerZero => ((LayerTable)LayerTableId.Target)["0"];
    }
}
