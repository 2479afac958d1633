// Part of the AutoCAD stand-in (AutoCAD is not rebuilt): picking and selecting entities from
// script answers (handles, points, windows, ALL) with AutoCAD's DXF selection filters.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace AcadStandIn
{
    public static partial class Picking
    {
        private static IEnumerable<Entity> SpaceEntities(Document doc)
        {
            var space = (BlockTableRecord)doc.Database.CurrentSpaceId.Target;
            foreach (ObjectId id in space) if (id.Target is Entity e && !e.IsErased) yield return e;
        }

        public static ObjectId Last(Document doc) => SpaceEntities(doc).Select(e => e.ObjectId).LastOrDefault();

        private static ObjectId ByHandle(Document doc, string text)
        {
            if (!long.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var h)) return ObjectId.Null;
            return doc.Database.TryGetObjectId(new Handle(h), out var id) && id.Target is Entity && !id.IsErased ? id : ObjectId.Null;
        }

        /// <summary>An answer to "Select object": a handle, L for the last entity, or a point near an entity.</summary>
        public static ObjectId Pick(Document doc, string answer, out Point3d picked)
        {
            picked = default(Point3d);
            var s = answer.Trim();
            if (s.Equals("L", StringComparison.OrdinalIgnoreCase) || s.Equals("last", StringComparison.OrdinalIgnoreCase)) return Last(doc);
            if (s.Contains(",") && doc.Editor.TryParsePoint(s, out var p))
            {
                picked = p;
                Entity best = null; double bestD = double.MaxValue;
                foreach (var e in SpaceEntities(doc))
                {
                    double d;
                    if (e is Curve c) { try { d = c.GetClosestPointTo(p, false).DistanceTo(p); } catch { continue; } }
                    else { try { var x = e.GeometricExtents; d = x.IsPointIn(new Point3d(p.X, p.Y, x.MinPoint.Z)) ? 0 : double.MaxValue; } catch { continue; } }
                    if (d < bestD) { bestD = d; best = e; }
                }
                // The pick tolerance is a hundredth of VIEWSIZE in drawing units, so a VIEWSIZE of
                // 200 gives 2. AutoCAD sizes its pickbox in screen pixels through PICKBOX.
                var aperture = Convert.ToDouble(SystemVariables.Get("VIEWSIZE"), CultureInfo.InvariantCulture) / 100;
                return best != null && bestD <= aperture ? best.ObjectId : ObjectId.Null;
            }
            var id = ByHandle(doc, s);
            if (!id.IsNull && id.Target is Entity en) { try { var x = en.GeometricExtents; picked = x.MinPoint + (x.MaxPoint - x.MinPoint) / 2; } catch { } }
            return id;
        }

        /// <summary>An answer to "Select objects": ALL, L, P, W/C with two corners, or handles separated by spaces or commas.</summary>
        public static ObjectId[] Select(Document doc, string answer, ObjectId[] previous, SelectionFilter filter)
        {
            var s = (answer ?? "").Trim();
            IEnumerable<ObjectId> ids;
            var parts = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (s.Length == 0) ids = Enumerable.Empty<ObjectId>();
            else if (s.Equals("ALL", StringComparison.OrdinalIgnoreCase)) ids = SpaceEntities(doc).Select(e => e.ObjectId);
            else if (s.Equals("L", StringComparison.OrdinalIgnoreCase)) ids = new[] { Last(doc) }.Where(i => !i.IsNull);
            else if (s.Equals("P", StringComparison.OrdinalIgnoreCase)) ids = previous.Where(i => !i.IsErased);
            else if (parts.Length == 3 && (parts[0].Equals("W", StringComparison.OrdinalIgnoreCase) || parts[0].Equals("C", StringComparison.OrdinalIgnoreCase))
                     && doc.Editor.TryParsePoint(parts[1], out var a) && doc.Editor.TryParsePoint(parts[2], out var b))
                return InBox(doc, a, b, parts[0].Equals("C", StringComparison.OrdinalIgnoreCase), filter);
            else ids = s.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(h => ByHandle(doc, h)).Where(i => !i.IsNull);
            return ids.Distinct().Where(i => Matches(i.Target, filter)).ToArray();
        }

        public static ObjectId[] InBox(Document doc, Point3d a, Point3d b, bool crossing, SelectionFilter filter)
        {
            double x0 = Math.Min(a.X, b.X), x1 = Math.Max(a.X, b.X), y0 = Math.Min(a.Y, b.Y), y1 = Math.Max(a.Y, b.Y);
            var poly = new[] { new Point3d(x0, y0, 0), new Point3d(x1, y0, 0), new Point3d(x1, y1, 0), new Point3d(x0, y1, 0) };
            return InPolygon(doc, poly, crossing, filter);
        }

        public static ObjectId[] InPolygon(Document doc, Point3d[] polygon, bool crossing, SelectionFilter filter)
        {
            var result = new List<ObjectId>();
            foreach (var e in SpaceEntities(doc))
            {
                if (!Matches(e, filter)) continue;
                List<Point3d> pts;
                if (e is Curve c) pts = c.Samples();
                else { try { var x = e.GeometricExtents; pts = new List<Point3d> { x.MinPoint, new Point3d(x.MaxPoint.X, x.MinPoint.Y, 0), x.MaxPoint, new Point3d(x.MinPoint.X, x.MaxPoint.Y, 0) }; } catch { continue; } }
                var inside = pts.Select(p => Inside(polygon, p)).ToList();
                if (crossing ? inside.Any(i => i) || Crosses(polygon, pts) : inside.All(i => i)) result.Add(e.ObjectId);
            }
            return result.ToArray();
        }

        private static bool Inside(Point3d[] poly, Point3d p)
        {
            bool c = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y) && p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X) c = !c;
            return c;
        }

        private static bool Crosses(Point3d[] poly, List<Point3d> pts)
        {
            for (int i = 0; i + 1 < pts.Count; i++)
                for (int j = 0; j < poly.Length; j++)
                    if (GeometryMath.SegmentIntersection(pts[i], pts[i + 1], poly[j], poly[(j + 1) % poly.Length], out _)) return true;
            return false;
        }

        private static Regex Wildcard(string pattern) =>
            new Regex("^(" + string.Join("|", pattern.Split(',').Select(p => WildcardPart(p.Trim()))) + ")$", RegexOptions.IgnoreCase);

        public static string DxfName(DBObject obj)
        {
            switch (obj)
            {
                case Polyline _: return "LWPOLYLINE";
                case Face _: return "3DFACE";
                case BlockReference _: return "INSERT";
                case DBText _ when obj is AttributeDefinition: return "ATTDEF";
                case DBText _ when obj is AttributeReference: return "ATTRIB";
                case DBText _: return "TEXT";
                case DBPoint _: return "POINT";
                // Other types give their upper-cased class name. Polyline2d and Polyline3d
                // therefore give POLYLINE2D and POLYLINE3D, and dimensions give their class names,
                // where AutoCAD's filter sees POLYLINE and DIMENSION.
                default: return obj.GetType().Name.ToUpperInvariant();
            }
        }

        /// <summary>AutoCAD's selection filter, for the codes the plug-in uses: all conditions must hold (with -4 OR groups).</summary>
        public static bool Matches(DBObject obj, SelectionFilter filter)
        {
            if (filter == null) return true;
            var values = filter.GetFilter();
            return Evaluate(obj, values, 0, values.Length, false);
        }

        private static bool Evaluate(DBObject obj, TypedValue[] v, int start, int end, bool or)
        {
            var results = new List<bool>();
            for (int i = start; i < end; i++)
            {
                var tv = v[i];
                if (tv.TypeCode == -4)
                {
                    var op = ((string)tv.Value).Trim().ToUpperInvariant();
                    if (op.StartsWith("<", StringComparison.Ordinal) && op != "<")
                    {
                        var name = op.Substring(1); int depth = 1, j = i + 1;
                        for (; j < end; j++)
                        {
                            if (v[j].TypeCode != -4) continue;
                            var o = ((string)v[j].Value).Trim().ToUpperInvariant();
                            if (o.StartsWith("<", StringComparison.Ordinal) && o.Length > 1) depth++;
                            else if (o.EndsWith(">", StringComparison.Ordinal) && o.Length > 1) { depth--; if (depth == 0) break; }
                        }
                        // XOR is evaluated like OR, true when any member holds. AutoCAD's XOR
                        // holds only when exactly one of its two members does.
                        var inner = name == "OR" || name == "XOR" ? Evaluate(obj, v, i + 1, j, true) : Evaluate(obj, v, i + 1, j, false);
                        results.Add(name == "NOT" ? !inner : inner);
                        i = j;
                    }
                    continue;
                }
                results.Add(Test(obj, tv));
            }
            return results.Count == 0 || (or ? results.Any(r => r) : results.All(r => r));
        }

        private static bool Test(DBObject obj, TypedValue tv)
        {
            var e = obj as Entity;
            switch (tv.TypeCode)
            {
                case 0: return Wildcard((string)tv.Value).IsMatch(DxfName(obj));
                case 8: return e != null && Wildcard((string)tv.Value).IsMatch(e.Layer);
                case 2: return obj is BlockReference br && Wildcard((string)tv.Value).IsMatch(br.Name);
                case 62: return e != null && e.ColorIndex == Convert.ToInt32(tv.Value, CultureInfo.InvariantCulture);
                // Space (67) and layout (410) conditions match every object here; AutoCAD compares
                // them with the entity's space and layout.
                case 67: return true;
                case 410: return true;
                case 1001: return Wildcard((string)tv.Value).IsMatch(string.Join(",", (obj.XData?.AsArray() ?? new TypedValue[0]).Where(x => x.TypeCode == 1001).Select(x => (string)x.Value))) || (obj.XData?.AsArray() ?? new TypedValue[0]).Any(x => x.TypeCode == 1001 && Wildcard((string)tv.Value).IsMatch((string)x.Value));
                // Subclass markers (100) and any group code not listed above also match every
                // object, unlike AutoCAD, which tests each condition.
                case 100: return true;
                default: return true;
            }
        }
    }
}
