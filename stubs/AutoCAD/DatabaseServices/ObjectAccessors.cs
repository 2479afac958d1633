// Stand-in for AutoCAD (AutoCAD is not rebuilt): accessors the plug-in reads under their other
// names (DBObject.Id, Database.LayerZero), and curve helpers that only the region-outline path
// uses (not modelled: they throw NotSupportedException).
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

    public abstract partial class Curve
    {
        public static Curve CreateFromGeCurve(Curve3d geCurve) => throw new NotSupportedException("Curve.CreateFromGeCurve");
    }

    public partial class Polyline
    {
        public void JoinEntity(Entity entity) => throw new NotSupportedException("Polyline.JoinEntity");
    }
}
