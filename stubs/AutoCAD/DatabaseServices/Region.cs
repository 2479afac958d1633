// Stand-in for AutoCAD's Region entity (AutoCAD is not rebuilt). The members the plug-in calls
// (CreateFromCurves, the union, Area, IsNull) are in RegionsAndBoundaries.cs.
using System;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum BooleanOperationType { BoolUnite = 0, BoolIntersect = 1, BoolSubtract = 2 }

    public partial class Region : Entity
    {
        public Region() { }
    }
}
