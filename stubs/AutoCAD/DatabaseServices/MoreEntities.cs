// Stand-in for AutoCAD's hatch, 3D face, 2D solid, spline, ellipse and 3D solid primitives (AutoCAD
// is not rebuilt): entities keep their data and report real extents. The plug-in only tests for
// splines and ellipses and never builds one, so their curve queries are not modelled.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum HatchPatternType { UserDefined = 0, PreDefined = 1, CustomDefined = 2 }

    /// <summary>
    /// Only two loop types exist here; AutoCAD's flags also mark polyline, derived, text-box and
    /// outermost loops.
    /// </summary>
    [Flags]
    public enum HatchLoopTypes { Default = 0, External = 1 }

    /// <summary>A hatch filling loops whose boundaries are other entities.</summary>
    public partial class Hatch : Entity
    {
        private readonly List<KeyValuePair<HatchLoopTypes, ObjectId[]>> loops = new List<KeyValuePair<HatchLoopTypes, ObjectId[]>>();
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public bool Associative { get; set; }
        internal HatchPatternType PatternType { get; private set; }
        internal string PatternName { get; private set; } = "";

        public void SetHatchPattern(HatchPatternType patType, string patName) { AssertWriteEnabled(); PatternType = patType; PatternName = patName ?? ""; }

        public void AppendLoop(HatchLoopTypes loopType, ObjectIdCollection dbObjIds)
        {
            AssertWriteEnabled();
            if (dbObjIds == null || dbObjIds.Count == 0 || dbObjIds.Any(id => !(id.Target is Entity)))
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "A hatch loop needs boundary entities.");
            // Any existing entities are accepted as a loop, closed or not; AutoCAD rejects loops
            // that do not form a closed boundary.
            loops.Add(new KeyValuePair<HatchLoopTypes, ObjectId[]>(loopType, dbObjIds.ToArray()));
        }

        /// <summary>
        /// Extents follow the boundary entities as they are now and skip erased ones; an AutoCAD
        /// hatch keeps its own loop geometry, so its extents do not change with its boundaries.
        /// </summary>
        protected override IEnumerable<Point3d> ExtentPoints()
        {
            foreach (var id in loops.SelectMany(l => l.Value))
            {
                if (!(id.Target is Entity e) || e.IsErased) continue;
                Extents3d x;
                try { x = e.GeometricExtents; } catch (Runtime.Exception) { continue; }
                yield return x.MinPoint; yield return x.MaxPoint;
            }
        }
    }

    /// <summary>A 3D face: four corners (a triangle repeats one) and the visibility of each edge.</summary>
    public partial class Face : Entity
    {
        private readonly Point3d[] corners = new Point3d[4];
        private readonly bool[] edgeVisible = { true, true, true, true };
        public Face() { }
        public Face(Point3d pointer1, Point3d pointer2, Point3d pointer3, Point3d pointer4, bool edge1Visibility, bool edge2Visibility, bool edge3Visibility, bool edge4Visibility)
        {
            corners[0] = pointer1; corners[1] = pointer2; corners[2] = pointer3; corners[3] = pointer4;
            edgeVisible[0] = edge1Visibility; edgeVisible[1] = edge2Visibility; edgeVisible[2] = edge3Visibility; edgeVisible[3] = edge4Visibility;
        }
        public Point3d GetVertexAt(short index) { Check(index); return corners[index]; }
        private static void Check(short index) { if (index < 0 || index > 3) throw new Runtime.Exception(ErrorStatus.InvalidIndex, "Face vertex index " + index + " out of range."); }
        protected override IEnumerable<Point3d> ExtentPoints() => corners;
        public override void TransformBy(Matrix3d transform) { for (int i = 0; i < 4; i++) corners[i] = corners[i].TransformBy(transform); }
    }

    /// <summary>A filled 2D solid: four corners in Z order (a triangle repeats the last).</summary>
    public partial class Solid : Entity
    {
        private readonly Point3d[] corners = new Point3d[4];
        public Solid() { }
        public Solid(Point3d pointer1, Point3d pointer2, Point3d pointer3, Point3d pointer4) { corners[0] = pointer1; corners[1] = pointer2; corners[2] = pointer3; corners[3] = pointer4; }
        protected override IEnumerable<Point3d> ExtentPoints() => corners;
        public override void TransformBy(Matrix3d transform) { for (int i = 0; i < 4; i++) corners[i] = corners[i].TransformBy(transform); }
    }

    public partial class Spline : Curve
    {
        /// <summary>
        /// Spline and ellipse curve queries throw NotSupportedException here, where AutoCAD
        /// computes them.
        /// </summary>
        public override double EndParam => throw new NotSupportedException("Spline.EndParam");
        public override Point3d GetPointAtParameter(double value) => throw new NotSupportedException("Spline.GetPointAtParameter");
        public override double GetDistanceAtParameter(double value) => throw new NotSupportedException("Spline.GetDistanceAtParameter");
        public override double GetParameterAtDistance(double dist) => throw new NotSupportedException("Spline.GetParameterAtDistance");
    }

    public partial class Ellipse : Curve
    {
        public override double EndParam => throw new NotSupportedException("Ellipse.EndParam");
        public override Point3d GetPointAtParameter(double value) => throw new NotSupportedException("Ellipse.GetPointAtParameter");
        public override double GetDistanceAtParameter(double value) => throw new NotSupportedException("Ellipse.GetDistanceAtParameter");
        public override double GetParameterAtDistance(double dist) => throw new NotSupportedException("Ellipse.GetParameterAtDistance");
    }

    /// <summary>A 3D solid built from a primitive: the shape is kept with the transforms applied since.</summary>
    public partial class Solid3d
    {
        private double height, baseX, baseY, topX;
        private bool hasShape;
        private Matrix3d placement = Matrix3d.Identity;

        /// <summary>A frustum (a cylinder when the radii match) centred on the origin along +Z.</summary>
        public void CreateFrustum(double height, double xRadius, double yRadius, double topXRadius)
        {
            if (height <= 0 || xRadius < 0 || yRadius < 0 || topXRadius < 0 || (xRadius == 0 && topXRadius == 0))
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "Invalid frustum dimensions.");
            this.height = height; baseX = xRadius; baseY = yRadius; topX = topXRadius; hasShape = true; placement = Matrix3d.Identity;
        }

        protected override IEnumerable<Point3d> ExtentPoints()
        {
            if (!hasShape) yield break;
            var topY = baseX == 0 ? topX : baseY * topX / baseX;
            for (int i = 0; i < 64; i++)
            {
                var a = 2 * Math.PI * i / 64;
                yield return new Point3d(baseX * Math.Cos(a), baseY * Math.Sin(a), -height / 2).TransformBy(placement);
                yield return new Point3d(topX * Math.Cos(a), topY * Math.Sin(a), height / 2).TransformBy(placement);
            }
        }

        public override void TransformBy(Matrix3d transform) { placement = transform * placement; }
    }

    public enum Poly2dType { SimplePoly = 0, FitCurvePoly = 1, QuadSplinePoly = 2, CubicSplinePoly = 3 }
    public enum Poly3dType { SimplePoly = 0, QuadSplinePoly = 1, CubicSplinePoly = 2 }

    public partial class Polyline2d
    {
        public Poly2dType PolyType { get; set; }
    }

    public partial class Polyline3d
    {
        public Poly3dType PolyType { get; set; }
    }
}
