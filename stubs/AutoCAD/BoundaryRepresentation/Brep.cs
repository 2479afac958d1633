// Stand-in for AutoCAD's Autodesk.AutoCAD.BoundaryRepresentation namespace (AutoCAD is not
// rebuilt). B-rep traversal is not modelled: opening a Brep throws NotSupportedException.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.BoundaryRepresentation
{
    public partial class Brep : IDisposable
    {
        public Brep(Entity entity) => throw new NotSupportedException("Brep(Entity)");
        public IEnumerable<Face> Faces => throw new NotSupportedException("Brep.Faces");
        public void Dispose() { }
    }

    public partial class Face
    {
        public IEnumerable<BoundaryLoop> Loops => throw new NotSupportedException("Face.Loops");
    }

    public partial class BoundaryLoop
    {
        public IEnumerable<Edge> Edges => throw new NotSupportedException("BoundaryLoop.Edges");
    }

    public partial class Edge
    {
        public Curve3d Curve => throw new NotSupportedException("Edge.Curve");
    }
}

namespace Autodesk.AutoCAD.Geometry
{
    public partial class ExternalCurve3d : Curve3d
    {
        public Curve3d NativeCurve => throw new NotSupportedException("ExternalCurve3d.NativeCurve");
    }
}
