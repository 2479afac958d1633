// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry namespace (AutoCAD is not rebuilt): points,
// vectors and matrices computed for real.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    public partial struct Tolerance
    {
        public Tolerance(double equalVector, double equalPoint) { EqualVector = equalVector; EqualPoint = equalPoint; }
        public double EqualVector { get; }
        public double EqualPoint { get; }
        public static Tolerance Global { get; set; } = new Tolerance(1e-12, 1e-10);
    }

    public partial struct Point2d : IEquatable<Point2d>
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public Point2d(double[] xy) : this(xy[0], xy[1]) { }
        public double X { get; }
        public double Y { get; }
        public static Point2d Origin => new Point2d(0, 0);
        public double this[int i] => i == 0 ? X : i == 1 ? Y : throw new IndexOutOfRangeException();
        public double GetDistanceTo(Point2d p) => Math.Sqrt((p.X - X) * (p.X - X) + (p.Y - Y) * (p.Y - Y));
        public Vector2d GetVectorTo(Point2d p) => new Vector2d(p.X - X, p.Y - Y);
        public Vector2d GetAsVector() => new Vector2d(X, Y);
        public Point3d Convert3d() => new Point3d(X, Y, 0);
        public Point2d Add(Vector2d v) => this + v;
        public Point2d Subtract(Vector2d v) => this - v;
        public Point2d TransformBy(Matrix2d m) => m.Apply(this);
        public Point2d RotateBy(double angle, Point2d center)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle), dx = X - center.X, dy = Y - center.Y;
            return new Point2d(center.X + dx * c - dy * s, center.Y + dx * s + dy * c);
        }
        public bool IsEqualTo(Point2d p) => IsEqualTo(p, Tolerance.Global);
        public bool IsEqualTo(Point2d p, Tolerance t) => GetDistanceTo(p) <= t.EqualPoint;
        public double[] ToArray() => new[] { X, Y };
        public static Point2d operator +(Point2d p, Vector2d v) => new Point2d(p.X + v.X, p.Y + v.Y);
        public static Point2d operator -(Point2d p, Vector2d v) => new Point2d(p.X - v.X, p.Y - v.Y);
        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Point2d operator *(Matrix2d m, Point2d p) => m.Apply(p);
        public static bool operator ==(Point2d a, Point2d b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Point2d a, Point2d b) => !(a == b);
        public bool Equals(Point2d other) => this == other;
        public override bool Equals(object obj) => obj is Point2d p && this == p;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397);
        public override string ToString() => "(" + X.ToString(CultureInfo.InvariantCulture) + "," + Y.ToString(CultureInfo.InvariantCulture) + ")";
        public string ToString(IFormatProvider provider) => "(" + X.ToString(provider) + "," + Y.ToString(provider) + ")";
    }

    public partial struct Vector2d : IEquatable<Vector2d>
    {
        public Vector2d(double x, double y) { X = x; Y = y; }
        public Vector2d(double[] xy) : this(xy[0], xy[1]) { }
        public double X { get; }
        public double Y { get; }
        public static Vector2d XAxis => new Vector2d(1, 0);
        public static Vector2d YAxis => new Vector2d(0, 1);
        public double this[int i] => i == 0 ? X : i == 1 ? Y : throw new IndexOutOfRangeException();
        public double Length => Math.Sqrt(X * X + Y * Y);
        public double LengthSqrd => X * X + Y * Y;
        /// <summary>Angle from the X axis, 0 to 2π.</summary>
        public double Angle { get { var a = Math.Atan2(Y, X); return a < 0 ? a + 2 * Math.PI : a; } }
        public Vector2d GetNormal() { var l = Length; return l == 0 ? this : new Vector2d(X / l, Y / l); }
        public Vector2d GetPerpendicularVector() => new Vector2d(-Y, X);
        public double DotProduct(Vector2d v) => X * v.X + Y * v.Y;
        public double GetAngleTo(Vector2d v)
        {
            var l = Length * v.Length;
            if (l == 0) return 0;
            return Math.Acos(Math.Max(-1, Math.Min(1, DotProduct(v) / l)));
        }
        public Vector2d Negate() => new Vector2d(-X, -Y);
        public Vector2d MultiplyBy(double f) => new Vector2d(X * f, Y * f);
        public Vector2d DivideBy(double f) => new Vector2d(X / f, Y / f);
        public Vector2d Add(Vector2d v) => this + v;
        public Vector2d Subtract(Vector2d v) => this - v;
        public Vector2d RotateBy(double angle) { double c = Math.Cos(angle), s = Math.Sin(angle); return new Vector2d(X * c - Y * s, X * s + Y * c); }
        public Vector2d TransformBy(Matrix2d m) => m.ApplyVector(this);
        public bool IsZeroLength() => Length <= Tolerance.Global.EqualVector;
        public bool IsZeroLength(Tolerance t) => Length <= t.EqualVector;
        public bool IsParallelTo(Vector2d v) => IsParallelTo(v, Tolerance.Global);
        public bool IsParallelTo(Vector2d v, Tolerance t) { var a = GetNormal(); var b = v.GetNormal(); return Math.Abs(a.X * b.Y - a.Y * b.X) <= t.EqualVector; }
        public bool IsPerpendicularTo(Vector2d v) { var a = GetNormal(); var b = v.GetNormal(); return Math.Abs(a.DotProduct(b)) <= Tolerance.Global.EqualVector; }
        public bool IsEqualTo(Vector2d v) => IsEqualTo(v, Tolerance.Global);
        public bool IsEqualTo(Vector2d v, Tolerance t) => (this - v).Length <= t.EqualVector;
        public bool IsUnitLength() => Math.Abs(Length - 1) <= Tolerance.Global.EqualVector;
        public Vector3d Convert3d() => new Vector3d(X, Y, 0);
        public double[] ToArray() => new[] { X, Y };
        public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.X + b.X, a.Y + b.Y);
        public static Vector2d operator -(Vector2d a, Vector2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Vector2d operator -(Vector2d a) => new Vector2d(-a.X, -a.Y);
        public static Vector2d operator *(Vector2d a, double f) => new Vector2d(a.X * f, a.Y * f);
        public static Vector2d operator *(double f, Vector2d a) => new Vector2d(a.X * f, a.Y * f);
        public static Vector2d operator /(Vector2d a, double f) => new Vector2d(a.X / f, a.Y / f);
        public static bool operator ==(Vector2d a, Vector2d b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Vector2d a, Vector2d b) => !(a == b);
        public bool Equals(Vector2d other) => this == other;
        public override bool Equals(object obj) => obj is Vector2d v && this == v;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397);
        public override string ToString() => "(" + X.ToString(CultureInfo.InvariantCulture) + "," + Y.ToString(CultureInfo.InvariantCulture) + ")";
    }

    public partial struct Point3d : IEquatable<Point3d>
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(double[] xyz) : this(xyz[0], xyz[1], xyz.Length > 2 ? xyz[2] : 0) { }
        public Point3d(Plane plane, Point2d p) : this() { var q = plane.PointOnPlane + plane.U * p.X + plane.V * p.Y; X = q.X; Y = q.Y; Z = q.Z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public double this[int i] => i == 0 ? X : i == 1 ? Y : i == 2 ? Z : throw new IndexOutOfRangeException();
        public double DistanceTo(Point3d p) => Math.Sqrt((p.X - X) * (p.X - X) + (p.Y - Y) * (p.Y - Y) + (p.Z - Z) * (p.Z - Z));
        public Vector3d GetVectorTo(Point3d p) => new Vector3d(p.X - X, p.Y - Y, p.Z - Z);
        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);
        public Point2d Convert2d(Plane plane) { var v = this - plane.PointOnPlane; return new Point2d(v.DotProduct(plane.U), v.DotProduct(plane.V)); }
        public Point3d Add(Vector3d v) => this + v;
        public Point3d Subtract(Vector3d v) => this - v;
        public Point3d MultiplyBy(double f) => new Point3d(X * f, Y * f, Z * f);
        public Point3d DivideBy(double f) => new Point3d(X / f, Y / f, Z / f);
        public Point3d TransformBy(Matrix3d m) => m.Apply(this);
        public Point3d RotateBy(double angle, Vector3d axis, Point3d center) => Matrix3d.Rotation(angle, axis, center).Apply(this);
        public Point3d ScaleBy(double f, Point3d center) => center + (this - center) * f;
        public Point3d OrthoProject(Plane plane) { var v = this - plane.PointOnPlane; var n = plane.Normal; return this - n * v.DotProduct(n); }
        public Point3d Project(Plane plane, Vector3d dir)
        {
            var n = plane.Normal; var d = dir.DotProduct(n);
            if (Math.Abs(d) < 1e-15) return OrthoProject(plane);
            var t = (plane.PointOnPlane - this).DotProduct(n) / d; return this + dir * t;
        }
        public bool IsEqualTo(Point3d p) => IsEqualTo(p, Tolerance.Global);
        public bool IsEqualTo(Point3d p, Tolerance t) => DistanceTo(p) <= t.EqualPoint;
        public double[] ToArray() => new[] { X, Y, Z };
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator *(Point3d p, double f) => new Point3d(p.X * f, p.Y * f, p.Z * f);
        public static Point3d operator *(double f, Point3d p) => new Point3d(p.X * f, p.Y * f, p.Z * f);
        public static Point3d operator /(Point3d p, double f) => new Point3d(p.X / f, p.Y / f, p.Z / f);
        public static Point3d operator *(Matrix3d m, Point3d p) => m.Apply(p);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public bool Equals(Point3d other) => this == other;
        public override bool Equals(object obj) => obj is Point3d p && this == p;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        public override string ToString() => "(" + X.ToString(CultureInfo.InvariantCulture) + "," + Y.ToString(CultureInfo.InvariantCulture) + "," + Z.ToString(CultureInfo.InvariantCulture) + ")";
        public string ToString(IFormatProvider provider) => "(" + X.ToString(provider) + "," + Y.ToString(provider) + "," + Z.ToString(provider) + ")";
    }

    public partial struct Vector3d : IEquatable<Vector3d>
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(double[] xyz) : this(xyz[0], xyz[1], xyz.Length > 2 ? xyz[2] : 0) { }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double this[int i] => i == 0 ? X : i == 1 ? Y : i == 2 ? Z : throw new IndexOutOfRangeException();
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double LengthSqrd => X * X + Y * Y + Z * Z;
        public Vector3d GetNormal() { var l = Length; return l == 0 ? this : new Vector3d(X / l, Y / l, Z / l); }
        public Vector3d GetPerpendicularVector() => Math.Abs(X) < 1.0 / 64 && Math.Abs(Y) < 1.0 / 64 ? YAxis.CrossProduct(this).GetNormal() : ZAxis.CrossProduct(this).GetNormal();
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public double GetAngleTo(Vector3d v)
        {
            var l = Length * v.Length;
            if (l == 0) return 0;
            return Math.Acos(Math.Max(-1, Math.Min(1, DotProduct(v) / l)));
        }
        /// <summary>Angle measured counter-clockwise about the reference axis, 0 to 2π.</summary>
        public double GetAngleTo(Vector3d v, Vector3d reference)
        {
            var a = GetAngleTo(v);
            return CrossProduct(v).DotProduct(reference) < 0 ? 2 * Math.PI - a : a;
        }
        public Vector3d Negate() => new Vector3d(-X, -Y, -Z);
        public Vector3d MultiplyBy(double f) => this * f;
        public Vector3d DivideBy(double f) => this / f;
        public Vector3d Add(Vector3d v) => this + v;
        public Vector3d Subtract(Vector3d v) => this - v;
        public Vector3d TransformBy(Matrix3d m) => m.ApplyVector(this);
        public Vector3d RotateBy(double angle, Vector3d axis) => Matrix3d.Rotation(angle, axis, Point3d.Origin).ApplyVector(this);
        public Vector2d Convert2d(Plane plane) => new Vector2d(DotProduct(plane.U), DotProduct(plane.V));
        public Vector3d OrthoProject(Vector3d normal) { var n = normal.GetNormal(); return this - n * DotProduct(n); }
        public bool IsZeroLength() => Length <= Tolerance.Global.EqualVector;
        public bool IsZeroLength(Tolerance t) => Length <= t.EqualVector;
        public bool IsParallelTo(Vector3d v) => IsParallelTo(v, Tolerance.Global);
        public bool IsParallelTo(Vector3d v, Tolerance t) => GetNormal().CrossProduct(v.GetNormal()).Length <= t.EqualVector;
        public bool IsPerpendicularTo(Vector3d v) => Math.Abs(GetNormal().DotProduct(v.GetNormal())) <= Tolerance.Global.EqualVector;
        public bool IsCodirectionalTo(Vector3d v) => IsParallelTo(v) && DotProduct(v) > 0;
        public bool IsEqualTo(Vector3d v) => IsEqualTo(v, Tolerance.Global);
        public bool IsEqualTo(Vector3d v, Tolerance t) => (this - v).Length <= t.EqualVector;
        public bool IsUnitLength() => Math.Abs(Length - 1) <= Tolerance.Global.EqualVector;
        public double[] ToArray() => new[] { X, Y, Z };
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static Vector3d operator *(Vector3d a, double f) => new Vector3d(a.X * f, a.Y * f, a.Z * f);
        public static Vector3d operator *(double f, Vector3d a) => new Vector3d(a.X * f, a.Y * f, a.Z * f);
        public static Vector3d operator /(Vector3d a, double f) => new Vector3d(a.X / f, a.Y / f, a.Z / f);
        public static Vector3d operator *(Matrix3d m, Vector3d v) => m.ApplyVector(v);
        public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
        public bool Equals(Vector3d other) => this == other;
        public override bool Equals(object obj) => obj is Vector3d v && this == v;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        public override string ToString() => "(" + X.ToString(CultureInfo.InvariantCulture) + "," + Y.ToString(CultureInfo.InvariantCulture) + "," + Z.ToString(CultureInfo.InvariantCulture) + ")";
    }

    /// <summary>A 4x4 affine transform, row-major, applied to column vectors.</summary>
    public partial struct Matrix3d : IEquatable<Matrix3d>
    {
        private readonly double[] m;
        public Matrix3d(double[] data) { if (data == null || data.Length != 16) throw new ArgumentException("16 values expected"); m = (double[])data.Clone(); }
        private double[] D => m ?? IdentityData;
        private static readonly double[] IdentityData = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        public static Matrix3d Identity => new Matrix3d(IdentityData);
        public double this[int row, int col] => D[row * 4 + col];
        public double[] ToArray() => (double[])D.Clone();
        public Point3d Apply(Point3d p)
        {
            var d = D;
            return new Point3d(d[0] * p.X + d[1] * p.Y + d[2] * p.Z + d[3], d[4] * p.X + d[5] * p.Y + d[6] * p.Z + d[7], d[8] * p.X + d[9] * p.Y + d[10] * p.Z + d[11]);
        }
        public Vector3d ApplyVector(Vector3d v)
        {
            var d = D;
            return new Vector3d(d[0] * v.X + d[1] * v.Y + d[2] * v.Z, d[4] * v.X + d[5] * v.Y + d[6] * v.Z, d[8] * v.X + d[9] * v.Y + d[10] * v.Z);
        }
        public Vector3d Translation => new Vector3d(D[3], D[7], D[11]);
        public Matrix3d PreMultiplyBy(Matrix3d left) => left * this;
        public Matrix3d PostMultiplyBy(Matrix3d right) => this * right;
        public double GetScale() => ApplyVector(Vector3d.XAxis).Length;
        public bool IsEqualTo(Matrix3d o) { for (int i = 0; i < 16; i++) if (Math.Abs(D[i] - o.D[i]) > 1e-10) return false; return true; }
        public CoordinateSystem3d CoordinateSystem3d => new CoordinateSystem3d(Apply(Point3d.Origin), ApplyVector(Vector3d.XAxis), ApplyVector(Vector3d.YAxis));
        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++) s += a.D[i * 4 + k] * b.D[k * 4 + j];
                    r[i * 4 + j] = s;
                }
            return new Matrix3d(r);
        }
        public static Matrix3d Displacement(Vector3d v) => new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });
        public static Matrix3d Scaling(double f, Point3d c) => new Matrix3d(new double[] { f, 0, 0, c.X * (1 - f), 0, f, 0, c.Y * (1 - f), 0, 0, f, c.Z * (1 - f), 0, 0, 0, 1 });
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            var u = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c, x = u.X, y = u.Y, z = u.Z;
            var r = new Matrix3d(new double[]
            {
                t*x*x + c,   t*x*y - s*z, t*x*z + s*y, 0,
                t*x*y + s*z, t*y*y + c,   t*y*z - s*x, 0,
                t*x*z - s*y, t*y*z + s*x, t*z*z + c,   0,
                0, 0, 0, 1
            });
            return Displacement(center.GetAsVector()) * r * Displacement(-center.GetAsVector());
        }
        public static Matrix3d Mirroring(Plane plane)
        {
            var n = plane.Normal.GetNormal(); var p = plane.PointOnPlane.GetAsVector(); var d = n.DotProduct(p);
            return new Matrix3d(new double[]
            {
                1 - 2*n.X*n.X, -2*n.X*n.Y, -2*n.X*n.Z, 2*d*n.X,
                -2*n.Y*n.X, 1 - 2*n.Y*n.Y, -2*n.Y*n.Z, 2*d*n.Y,
                -2*n.Z*n.X, -2*n.Z*n.Y, 1 - 2*n.Z*n.Z, 2*d*n.Z,
                0, 0, 0, 1
            });
        }
        public static Matrix3d Mirroring(Line3d line) => Rotation(Math.PI, line.Direction, line.PointOnLine);
        public static Matrix3d AlignCoordinateSystem(Point3d fromOrigin, Vector3d fromX, Vector3d fromY, Vector3d fromZ, Point3d toOrigin, Vector3d toX, Vector3d toY, Vector3d toZ)
        {
            var from = new Matrix3d(new double[] { fromX.X, fromY.X, fromZ.X, fromOrigin.X, fromX.Y, fromY.Y, fromZ.Y, fromOrigin.Y, fromX.Z, fromY.Z, fromZ.Z, fromOrigin.Z, 0, 0, 0, 1 });
            var to = new Matrix3d(new double[] { toX.X, toY.X, toZ.X, toOrigin.X, toX.Y, toY.Y, toZ.Y, toOrigin.Y, toX.Z, toY.Z, toZ.Z, toOrigin.Z, 0, 0, 0, 1 });
            return to * from.Inverse();
        }
        public static Matrix3d PlaneToWorld(Vector3d normal) { var p = new Plane(Point3d.Origin, normal); return AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, Point3d.Origin, p.U, p.V, p.Normal); }
        public static Matrix3d PlaneToWorld(Plane plane) => AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, plane.PointOnPlane, plane.U, plane.V, plane.Normal);
        public static Matrix3d WorldToPlane(Vector3d normal) => PlaneToWorld(normal).Inverse();
        public static Matrix3d WorldToPlane(Plane plane) => PlaneToWorld(plane).Inverse();
        public Matrix3d Inverse()
        {
            var a = D; var inv = new double[16];
            inv[0] = a[5] * a[10] * a[15] - a[5] * a[11] * a[14] - a[9] * a[6] * a[15] + a[9] * a[7] * a[14] + a[13] * a[6] * a[11] - a[13] * a[7] * a[10];
            inv[4] = -a[4] * a[10] * a[15] + a[4] * a[11] * a[14] + a[8] * a[6] * a[15] - a[8] * a[7] * a[14] - a[12] * a[6] * a[11] + a[12] * a[7] * a[10];
            inv[8] = a[4] * a[9] * a[15] - a[4] * a[11] * a[13] - a[8] * a[5] * a[15] + a[8] * a[7] * a[13] + a[12] * a[5] * a[11] - a[12] * a[7] * a[9];
            inv[12] = -a[4] * a[9] * a[14] + a[4] * a[10] * a[13] + a[8] * a[5] * a[14] - a[8] * a[6] * a[13] - a[12] * a[5] * a[10] + a[12] * a[6] * a[9];
            inv[1] = -a[1] * a[10] * a[15] + a[1] * a[11] * a[14] + a[9] * a[2] * a[15] - a[9] * a[3] * a[14] - a[13] * a[2] * a[11] + a[13] * a[3] * a[10];
            inv[5] = a[0] * a[10] * a[15] - a[0] * a[11] * a[14] - a[8] * a[2] * a[15] + a[8] * a[3] * a[14] + a[12] * a[2] * a[11] - a[12] * a[3] * a[10];
            inv[9] = -a[0] * a[9] * a[15] + a[0] * a[11] * a[13] + a[8] * a[1] * a[15] - a[8] * a[3] * a[13] - a[12] * a[1] * a[11] + a[12] * a[3] * a[9];
            inv[13] = a[0] * a[9] * a[14] - a[0] * a[10] * a[13] - a[8] * a[1] * a[14] + a[8] * a[2] * a[13] + a[12] * a[1] * a[10] - a[12] * a[2] * a[9];
            inv[2] = a[1] * a[6] * a[15] - a[1] * a[7] * a[14] - a[5] * a[2] * a[15] + a[5] * a[3] * a[14] + a[13] * a[2] * a[7] - a[13] * a[3] * a[6];
            inv[6] = -a[0] * a[6] * a[15] + a[0] * a[7] * a[14] + a[4] * a[2] * a[15] - a[4] * a[3] * a[14] - a[12] * a[2] * a[7] + a[12] * a[3] * a[6];
            inv[10] = a[0] * a[5] * a[15] - a[0] * a[7] * a[13] - a[4] * a[1] * a[15] + a[4] * a[3] * a[13] + a[12] * a[1] * a[7] - a[12] * a[3] * a[5];
            inv[14] = -a[0] * a[5] * a[14] + a[0] * a[6] * a[13] + a[4] * a[1] * a[14] - a[4] * a[2] * a[13] - a[12] * a[1] * a[6] + a[12] * a[2] * a[5];
            inv[3] = -a[1] * a[6] * a[11] + a[1] * a[7] * a[10] + a[5] * a[2] * a[11] - a[5] * a[3] * a[10] - a[9] * a[2] * a[7] + a[9] * a[3] * a[6];
            inv[7] = a[0] * a[6] * a[11] - a[0] * a[7] * a[10] - a[4] * a[2] * a[11] + a[4] * a[3] * a[10] + a[8] * a[2] * a[7] - a[8] * a[3] * a[6];
            inv[11] = -a[0] * a[5] * a[11] + a[0] * a[7] * a[9] + a[4] * a[1] * a[11] - a[4] * a[3] * a[9] - a[8] * a[1] * a[7] + a[8] * a[3] * a[5];
            inv[15] = a[0] * a[5] * a[10] - a[0] * a[6] * a[9] - a[4] * a[1] * a[10] + a[4] * a[2] * a[9] + a[8] * a[1] * a[6] - a[8] * a[2] * a[5];
            var det = a[0] * inv[0] + a[1] * inv[4] + a[2] * inv[8] + a[3] * inv[12];
            if (det == 0) throw new InvalidOperationException("Matrix is singular.");
            for (int i = 0; i < 16; i++) inv[i] /= det;
            return new Matrix3d(inv);
        }
        public static bool operator ==(Matrix3d a, Matrix3d b) => a.IsEqualTo(b);
        public static bool operator !=(Matrix3d a, Matrix3d b) => !a.IsEqualTo(b);
        public bool Equals(Matrix3d other) => IsEqualTo(other);
        public override bool Equals(object obj) => obj is Matrix3d o && IsEqualTo(o);
        public override int GetHashCode() => D[3].GetHashCode() ^ D[7].GetHashCode();
    }

    /// <summary>A 3x3 affine transform in the plane.</summary>
    public partial struct Matrix2d
    {
        private readonly double[] m;
        public Matrix2d(double[] data) { m = (double[])data.Clone(); }
        private double[] D => m ?? new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
        public static Matrix2d Identity => new Matrix2d(new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 });
        public Point2d Apply(Point2d p) { var d = D; return new Point2d(d[0] * p.X + d[1] * p.Y + d[2], d[3] * p.X + d[4] * p.Y + d[5]); }
        public Vector2d ApplyVector(Vector2d v) { var d = D; return new Vector2d(d[0] * v.X + d[1] * v.Y, d[3] * v.X + d[4] * v.Y); }
        public static Matrix2d Displacement(Vector2d v) => new Matrix2d(new double[] { 1, 0, v.X, 0, 1, v.Y, 0, 0, 1 });
        public static Matrix2d Rotation(double angle, Point2d c)
        {
            double co = Math.Cos(angle), s = Math.Sin(angle);
            return new Matrix2d(new double[] { co, -s, c.X - co * c.X + s * c.Y, s, co, c.Y - s * c.X - co * c.Y, 0, 0, 1 });
        }
        public static Matrix2d Scaling(double f, Point2d c) => new Matrix2d(new double[] { f, 0, c.X * (1 - f), 0, f, c.Y * (1 - f), 0, 0, 1 });
    }

    public partial struct CoordinateSystem3d
    {
        public CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis) { Origin = origin; Xaxis = xAxis; Yaxis = yAxis; }
        public Point3d Origin { get; }
        public Vector3d Xaxis { get; }
        public Vector3d Yaxis { get; }
        public Vector3d Zaxis => Xaxis.CrossProduct(Yaxis);
    }

    public abstract partial class Entity3d : ICloneable
    {
        public virtual object Clone() => MemberwiseClone();
        /// <summary>
        /// Dispose does nothing in this stub, unlike AutoCAD, where geometry entities wrap native
        /// objects and Dispose releases them.
        /// </summary>
        public void Dispose() { }
    }

    public partial class Plane : Entity3d
    {
        public Plane() : this(Point3d.Origin, Vector3d.ZAxis) { }
        public Plane(Point3d origin, Vector3d normal)
        {
            PointOnPlane = origin; Normal = normal.GetNormal();
            U = Normal.GetPerpendicularVector().GetNormal();
            if (Normal.IsParallelTo(Vector3d.ZAxis)) U = Vector3d.XAxis * (Normal.Z < 0 ? -1 : 1);
            V = Normal.CrossProduct(U).GetNormal();
        }
        public Plane(Point3d origin, Vector3d uAxis, Vector3d vAxis) { PointOnPlane = origin; U = uAxis.GetNormal(); Normal = uAxis.CrossProduct(vAxis).GetNormal(); V = Normal.CrossProduct(U); }
        public Point3d PointOnPlane { get; }
        public Vector3d Normal { get; }
        internal Vector3d U { get; }
        internal Vector3d V { get; }
        public double DistanceTo(Point3d p) => Math.Abs((p - PointOnPlane).DotProduct(Normal));
        public double SignedDistanceTo(Point3d p) => (p - PointOnPlane).DotProduct(Normal);
        public CoordinateSystem3d GetCoordinateSystem() => new CoordinateSystem3d(PointOnPlane, U, V);
    }

    public partial class Point3dCollection : System.Collections.ObjectModel.Collection<Point3d>
    {
        public Point3dCollection() { }
        public Point3dCollection(Point3d[] points) { foreach (var p in points) Add(p); }
        public void AddRange(IEnumerable<Point3d> points) { foreach (var p in points) Add(p); }
        public Point3d[] ToArray() { var a = new Point3d[Count]; CopyTo(a, 0); return a; }
        /// <summary>
        /// Dispose does nothing in this stub, unlike AutoCAD, where the collection wraps a native
        /// array and Dispose releases it.
        /// </summary>
        public void Dispose() { }
    }

    public partial class Point2dCollection : System.Collections.ObjectModel.Collection<Point2d>
    {
        public Point2dCollection() { }
        public Point2dCollection(Point2d[] points) { foreach (var p in points) Add(p); }
        public Point2d[] ToArray() { var a = new Point2d[Count]; CopyTo(a, 0); return a; }
    }

    public partial class DoubleCollection : System.Collections.ObjectModel.Collection<double>
    {
        public DoubleCollection() { }
        public DoubleCollection(double[] values) { foreach (var v in values) Add(v); }
        public double[] ToArray() { var a = new double[Count]; CopyTo(a, 0); return a; }
    }

    public partial class IntegerCollection : System.Collections.ObjectModel.Collection<int>
    {
        public IntegerCollection() { }
        public IntegerCollection(int[] values) { foreach (var v in values) Add(v); }
        public int[] ToArray() { var a = new int[Count]; CopyTo(a, 0); return a; }
    }

    public partial class Line3d : Entity3d
    {
        public Line3d() { }
        public Line3d(Point3d a, Point3d b) { PointOnLine = a; Direction = b - a; }
        public Line3d(Point3d p, Vector3d dir) { PointOnLine = p; Direction = dir; }
        public Point3d PointOnLine { get; protected set; }
        public Vector3d Direction { get; protected set; }
    }
}
