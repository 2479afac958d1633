// Part of the AutoCAD stand-in (AutoCAD is not rebuilt): snapshots of an object's fields so that an
// aborted transaction restores what it opened for write.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;

namespace AcadStandIn
{
    public sealed partial class ObjectState
    {
        private readonly DBObject target;
        private readonly List<KeyValuePair<FieldInfo, object>> values = new List<KeyValuePair<FieldInfo, object>>();
        private ObjectState(DBObject target) { this.target = target; }

        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    if (!typeof(Delegate).IsAssignableFrom(f.FieldType)) yield return f;
        }

        /// <summary>
        /// Only List&lt;T&gt; values are copied, and only one level deep. Arrays, other collections
        /// and referenced objects stay shared with the live object, so changes made inside them are
        /// still there after Restore. AutoCAD's aborted transaction undoes every change to the
        /// objects it opened.
        /// </summary>
        private static object CopyValue(object value) =>
            value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>)
                ? Activator.CreateInstance(value.GetType(), list) : value;

        public static ObjectState Take(DBObject obj)
        {
            var s = new ObjectState(obj);
            foreach (var f in Fields(obj.GetType())) s.values.Add(new KeyValuePair<FieldInfo, object>(f, CopyValue(f.GetValue(obj))));
            return s;
        }

        public void Restore() { foreach (var kv in values) kv.Key.SetValue(target, kv.Value); }

        public static void DeepCopyLists(DBObject obj)
        {
            foreach (var f in Fields(obj.GetType())) { var v = f.GetValue(obj); var c = CopyValue(v); if (!ReferenceEquals(v, c)) f.SetValue(obj, c); }
        }

        /// <summary>Detaches an object whose creation was rolled back, so it is no longer in a database.</summary>
        public static void Detach(DBObject obj)
        {
            foreach (var f in Fields(typeof(DBObject)))
                if (f.FieldType == typeof(Database)) f.SetValue(obj, null);
                else if (f.FieldType == typeof(ObjectId)) f.SetValue(obj, ObjectId.Null);
        }
    }

    public static partial class GeometryMath
    {
        /// <summary>Intersection of two segments in the XY plane; the Z comes from the first segment.</summary>
        public static bool SegmentIntersection(Autodesk.AutoCAD.Geometry.Point3d a, Autodesk.AutoCAD.Geometry.Point3d b, Autodesk.AutoCAD.Geometry.Point3d c, Autodesk.AutoCAD.Geometry.Point3d d, out Autodesk.AutoCAD.Geometry.Point3d p)
        {
            p = default(Autodesk.AutoCAD.Geometry.Point3d);
            double rx = b.X - a.X, ry = b.Y - a.Y, sx = d.X - c.X, sy = d.Y - c.Y, den = rx * sy - ry * sx;
            if (Math.Abs(den) < 1e-15) return false;
            double t = ((c.X - a.X) * sy - (c.Y - a.Y) * sx) / den, u = ((c.X - a.X) * ry - (c.Y - a.Y) * rx) / den;
            if (t < -1e-12 || t > 1 + 1e-12 || u < -1e-12 || u > 1 + 1e-12) return false;
            p = new Autodesk.AutoCAD.Geometry.Point3d(a.X + t * rx, a.Y + t * ry, a.Z + t * (b.Z - a.Z));
            return true;
        }
    }
}

namespace AcadStandIn
{
    using System.Linq;
    using Autodesk.AutoCAD.Geometry;

    /// <summary>Offsets a chain of straight segments, mitring the corners; positive distances go right of the direction.</summary>
    public static partial class PolylineOffset
    {
        public static List<Point2d> Offset(List<Point2d> pts, bool closed, double d)
        {
            int n = pts.Count; var result = new List<Point2d>();
            if (n < 2) return pts.ToList();
            int segs = closed ? n : n - 1;
            var a = new Point2d[segs]; var b = new Point2d[segs];
            for (int i = 0; i < segs; i++)
            {
                var p = pts[i]; var q = pts[(i + 1) % n]; var dir = (q - p).GetNormal(); var nr = new Vector2d(dir.Y, -dir.X) * d;
                a[i] = p + nr; b[i] = q + nr;
            }
            for (int i = 0; i < n; i++)
            {
                if (!closed && i == 0) { result.Add(a[0]); continue; }
                if (!closed && i == n - 1) { result.Add(b[segs - 1]); continue; }
                int prev = (i - 1 + segs) % segs, next = i % segs;
                result.Add(LineLine(a[prev], b[prev], a[next], b[next]) ?? b[prev]);
            }
            return result;
        }

        private static Point2d? LineLine(Point2d p1, Point2d p2, Point2d p3, Point2d p4)
        {
            double rx = p2.X - p1.X, ry = p2.Y - p1.Y, sx = p4.X - p3.X, sy = p4.Y - p3.Y, den = rx * sy - ry * sx;
            if (Math.Abs(den) < 1e-15) return null;
            double t = ((p3.X - p1.X) * sy - (p3.Y - p1.Y) * sx) / den;
            return new Point2d(p1.X + t * rx, p1.Y + t * ry);
        }
    }
}
