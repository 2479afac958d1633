// Stand-in for AutoCAD's 3D polyline (AutoCAD is not rebuilt): its vertices are sub-objects that
// the stand-in does not model, so walking them throws NotSupportedException.
using System;
using System.Collections;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Polyline3d : Curve, IEnumerable
    {
        public Polyline3d() { }
        private bool closed;
        public override bool Closed { get => closed; set => closed = value; }
        public IEnumerator GetEnumerator() => throw new NotSupportedException("Polyline3d.GetEnumerator");
        public override double EndParam => throw new NotSupportedException("Polyline3d.EndParam");
        public override Point3d GetPointAtParameter(double value) => throw new NotSupportedException("Polyline3d.GetPointAtParameter");
        public override double GetDistanceAtParameter(double value) => throw new NotSupportedException("Polyline3d.GetDistanceAtParameter");
        public override double GetParameterAtDistance(double dist) => throw new NotSupportedException("Polyline3d.GetParameterAtDistance");
    }

    public partial class PolylineVertex3d : Entity
    {
        public Point3d Position { get; set; }
    }
}
