// Stand-in for AutoCAD's Region entity (AutoCAD is not rebuilt). Region booleans and B-rep
// traversal are not modelled: the members the plug-in calls throw NotSupportedException.
using System;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum BooleanOperationType { BoolUnite = 0, BoolIntersect = 1, BoolSubtract = 2 }

    public partial class Region : Entity
    {
        public Region() { }
        public static DBObjectCollection CreateFromCurves(DBObjectCollection curveSegments) => throw new NotSupportedException("Region.CreateFromCurves");
        public void BooleanOperation(BooleanOperationType operation, Region otherRegion) => throw new NotSupportedException("Region.BooleanOperation");
        public double Area => throw new NotSupportedException("Region.Area");
        public bool IsNull => throw new NotSupportedException("Region.IsNull");
    }
}
