/*
 * Lets an external test driver measure and change the active AutoCAD drawing and inspect desktop
 * windows, returning most results as Newtonsoft JSON objects. The two view conversions read the
 * current view system variables through AsXYZ and map between drawing coordinates and window
 * pixels. The entity edits turn a hex handle into an ObjectId, then change the entity while
 * holding the document lock inside one committed transaction. The remaining helpers hide palette
 * sets found by reflection, query top-level windows through UI Automation, turn XData result
 * buffers into JSON, and provide 2D polygon math plus an editor message writer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// AutoCAD glue & UI Automation method implementations (partial class BTHostEntry).
namespace ObteVio.TestHost
{
    public partial class BTHostEntry : IExtensionApplication
    {
        /// <summary>
        /// Maps a drawing point to window pixels for the current view. VIEWSIZE is the visible
        /// height, and the visible width scales it by the screen aspect ratio. The offset from
        /// VIEWCTR is rotated by VIEWTWIST and then normalized, so the view centre lands mid-screen
        /// and Y grows downward. Example: centre (0,0), VIEWSIZE 10, SCREENSIZE 800x600, twist 0,
        /// point (5,2.5) gives ww 13.333 and sx (0.375+0.5)*800=700, sy (0.5-0.25)*600=150.
        /// </summary>
        private static object WorldToScreen(double wx, double wy, double wz)
        {
            // The system variables read below describe the active document's view, so a document
            // must be open.
            if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == null)
                throw new InvalidOperationException("no active document");
            var center = AsXYZ(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("VIEWCTR"));
            // The unboxing casts require VIEWSIZE and VIEWTWIST to arrive as boxed doubles; any
            // other type throws InvalidCastException.
            double size = (double)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("VIEWSIZE");
            double twist = (double)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("VIEWTWIST");
            var screen = AsXYZ(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("SCREENSIZE"));
            double sw = screen[0], sh = screen[1];
            // Guards the divisions by sw and sh below.
            if (sw <= 0 || sh <= 0) throw new InvalidOperationException("world_to_screen: invalid SCREENSIZE");
            double wh = size, ww = wh * (sw / sh);
            double rx = wx - center[0];
            double ry = wy - center[1];
            double cosA = Math.Cos(twist), sinA = Math.Sin(twist);
            // Rotates the offset by the twist angle, which Math.Cos and Math.Sin take in radians.
            double vx = rx * cosA - ry * sinA;
            double vy = rx * sinA + ry * cosA;
            double sx = (vx / ww + 0.5) * sw;
            // Screen Y is measured downward, so the view-space Y is subtracted from the
            // half-height.
            double sy = (0.5 - vy / wh) * sh;
            // The view parameters are echoed back so a caller can check which view produced the
            // pixel; the resolution is truncated to integers.
            return new JObject { ["screen_x"] = sx, ["screen_y"] = sy,
                ["viewport"] = new JObject { ["center"] = new JArray(center[0], center[1], center[2]), ["height"] = wh, ["twist"] = twist, ["resolution_px"] = new JArray((int)sw, (int)sh) } };
        }

        /// <summary>
        /// Inverse of WorldToScreen. It turns pixels into view-space offsets, rotates them by minus
        /// the twist, and adds VIEWCTR. With the same 800x600, VIEWSIZE 10 view, pixel (700,150)
        /// gives vx (0.875-0.5)*13.333=5 and vy (0.5-0.25)*10=2.5, so the result is world (5,2.5).
        /// </summary>
        private static object ScreenToWorld(int screenX, int screenY)
        {
            if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == null)
                throw new InvalidOperationException("no active document");
            var center = AsXYZ(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("VIEWCTR"));
            double size = (double)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("VIEWSIZE");
            double twist = (double)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("VIEWTWIST");
            var screen = AsXYZ(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("SCREENSIZE"));
            double sw = screen[0], sh = screen[1];
            if (sw <= 0 || sh <= 0) throw new InvalidOperationException("screen_to_world: invalid SCREENSIZE");
            double wh = size, ww = wh * (sw / sh);
            double vx = ((double)screenX / sw - 0.5) * ww;
            double vy = (0.5 - (double)screenY / sh) * wh;
            double cosA = Math.Cos(-twist), sinA = Math.Sin(-twist);
            double rx = vx * cosA - vy * sinA;
            double ry = vx * sinA + vy * cosA;
            // world_z is reported as 0.0 rather than derived from the view.
            return new JObject { ["world_x"] = center[0] + rx, ["world_y"] = center[1] + ry, ["world_z"] = 0.0 };
        }

        /// <summary>
        /// Translates one entity by (dx,dy,dz) and reports its bounding box before and after the
        /// move, when AutoCAD can compute one.
        /// </summary>
        private static object MoveEntity(string handleHex, double dx, double dy, double dz)
        {
            if (string.IsNullOrEmpty(handleHex)) throw new ArgumentException("move_entity: 'handle' is required");
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) throw new InvalidOperationException("no active document");
            // Convert.ToInt64 with base 16 throws on non-hex text or values beyond 64 bits;
            // nothing here catches that.
            var h = new Handle(Convert.ToInt64(handleHex, 16));
            ObjectId oid;
            if (!doc.Database.TryGetObjectId(h, out oid)) throw new InvalidOperationException($"move_entity: handle '{handleHex}' not found");
            Extents3d oldExt = default(Extents3d), newExt = default(Extents3d);
            bool gotOld = false, gotNew = false;
            // The lock wraps the transaction, so the transaction is disposed before the lock is
            // released.
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                // The `as` cast yields null for non-entity objects. Throwing inside the using
                // block disposes the transaction without a commit, so nothing is changed.
                var ent = tr.GetObject(oid, OpenMode.ForWrite) as Entity;
                if (ent == null) throw new InvalidOperationException("move_entity: not an Entity");
                // GeometricExtents can throw for entities without extents; the flag then stays
                // false and old_bbox is left out of the reply.
                try { oldExt = ent.GeometricExtents; gotOld = true; } catch { }
                ent.TransformBy(Matrix3d.Displacement(new Vector3d(dx, dy, dz)));
                try { newExt = ent.GeometricExtents; gotNew = true; } catch { }
                // The commit comes after the new extents are read, so both boxes come from the
                // same open object.
                tr.Commit();
            }
            var result = new JObject { ["handle"] = handleHex, ["dx"] = dx, ["dy"] = dy, ["dz"] = dz };
            // The bbox keys exist only when the matching extents read succeeded.
            if (gotOld) result["old_bbox"] = new JObject { ["min"] = new JArray(oldExt.MinPoint.X, oldExt.MinPoint.Y, oldExt.MinPoint.Z), ["max"] = new JArray(oldExt.MaxPoint.X, oldExt.MaxPoint.Y, oldExt.MaxPoint.Z) };
            if (gotNew) result["new_bbox"] = new JObject { ["min"] = new JArray(newExt.MinPoint.X, newExt.MinPoint.Y, newExt.MinPoint.Z), ["max"] = new JArray(newExt.MaxPoint.X, newExt.MaxPoint.Y, newExt.MaxPoint.Z) };
            return result;
        }

        /// <summary>
        /// Moves one vertex to (newX,newY). On a lightweight Polyline any in-range index is
        /// allowed; on a Line, index 0 is the start and 1 is the end, and the Line keeps its
        /// existing Z.
        /// </summary>
        private static object StretchVertex(string handleHex, int vertexIndex, double newX, double newY)
        {
            if (string.IsNullOrEmpty(handleHex)) throw new ArgumentException("stretch_vertex: 'handle' is required");
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) throw new InvalidOperationException("no active document");
            var h = new Handle(Convert.ToInt64(handleHex, 16));
            ObjectId oid;
            if (!doc.Database.TryGetObjectId(h, out oid)) throw new InvalidOperationException($"stretch_vertex: handle '{handleHex}' not found");
            double[] oldCoord = null;
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var ent = tr.GetObject(oid, OpenMode.ForWrite) as Entity;
                if (ent == null) throw new InvalidOperationException("not an Entity");
                var pl = ent as Polyline;
                if (pl != null)
                {
                    // Valid indices are 0 to NumberOfVertices-1; a bad index throws before
                    // anything is written.
                    if (vertexIndex < 0 || vertexIndex >= pl.NumberOfVertices)
                        throw new ArgumentOutOfRangeException("vertexIndex", $"Polyline has {pl.NumberOfVertices} vertices; index {vertexIndex} out of range");
                    // The old point is captured before it is overwritten so the reply can show
                    // both values.
                    var oldPt = pl.GetPoint2dAt(vertexIndex);
                    oldCoord = new double[] { oldPt.X, oldPt.Y };
                    pl.SetPointAt(vertexIndex, new Point2d(newX, newY));
                }
                else
                {
                    var line = ent as Line;
                    if (line != null)
                    {
                        if (vertexIndex == 0)
                        {
                            oldCoord = new double[] { line.StartPoint.X, line.StartPoint.Y };
                            line.StartPoint = new Point3d(newX, newY, line.StartPoint.Z);
                        }
                        else if (vertexIndex == 1)
                        {
                            oldCoord = new double[] { line.EndPoint.X, line.EndPoint.Y };
                            line.EndPoint = new Point3d(newX, newY, line.EndPoint.Z);
                        }
                        else throw new ArgumentOutOfRangeException("vertexIndex", "Line has 2 vertices: 0 (start), 1 (end)");
                    }
                    else throw new InvalidOperationException("stretch_vertex not supported for entity type: " + ent.GetType().Name);
                }
                tr.Commit();
            }
            return new JObject
            {
                ["handle"] = handleHex,
                ["vertex_index"] = vertexIndex,
                ["old_coord"] = oldCoord == null ? null : new JArray(oldCoord[0], oldCoord[1]),
                ["new_coord"] = new JArray(newX, newY)
            };
        }

        /// <summary>
        /// Resolves each hex handle and makes the found objects the editor's implied (pickfirst)
        /// selection. Example: ["1A","zz",null], where only 1A exists, gives selected ["1A"],
        /// missing ["zz"] and count 1.
        /// </summary>
        private static object SelectEntities(JArray handles)
        {
            if (handles == null || handles.Count == 0) throw new ArgumentException("select_entity: 'handles' (array of hex strings) is required");
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) throw new InvalidOperationException("no active document");
            var ids = new ObjectIdCollection();
            var selected = new JArray();
            var missing = new JArray();
            foreach (var t in handles)
            {
                // Null or empty tokens are skipped silently and appear in neither list.
                var hex = t?.ToString();
                if (string.IsNullOrEmpty(hex)) continue;
                // A parse failure or an unknown handle puts the text into missing instead of
                // aborting the whole call.
                try
                {
                    var h = new Handle(Convert.ToInt64(hex, 16));
                    ObjectId oid;
                    if (doc.Database.TryGetObjectId(h, out oid)) { ids.Add(oid); selected.Add(hex); }
                    else missing.Add(hex);
                }
                catch { missing.Add(hex); }
            }
            // When nothing resolved, the current selection is left untouched.
            if (ids.Count == 0) return new JObject { ["selected"] = selected, ["missing"] = missing, ["count"] = 0 };
            // Clears any prior implied selection before setting the new one.
            doc.Editor.SetImpliedSelection(new ObjectId[0]);
            var arr2 = new ObjectId[ids.Count];
            ids.CopyTo(arr2, 0);
            doc.Editor.SetImpliedSelection(arr2);
            return new JObject { ["selected"] = selected, ["missing"] = missing, ["count"] = ids.Count };
        }

        /// <summary>
        /// Scans every type in every loaded assembly for static properties and fields whose type
        /// name contains "PaletteSet". It reads each value and sets its Visible property to false
        /// through reflection. Each success is recorded as Type.Member, and each failure to set
        /// Visible is recorded as an error.
        /// </summary>
        private static object PaletteCloseAll()
        {
            var closed = new JArray();
            var errors = new JArray();
            var asms = AppDomain.CurrentDomain.GetAssemblies();
            foreach (var asm in asms)
            {
                Type[] types;
                // When some types fail to load, the ones that did load are still scanned; that
                // array can hold nulls, which the null check below skips.
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException rtle) { types = rtle.Types; }
                catch { continue; }
                foreach (var t in types)
                {
                    if (t == null) continue;
                    try
                    {
                        var members = t.GetMembers(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                        foreach (var m in members)
                        {
                            Type ptype = null;
                            object val = null;
                            // The match is a substring test on the type name, so any type whose
                            // name contains that text qualifies.
                            if (m is PropertyInfo pi && pi.PropertyType.Name.Contains("PaletteSet"))
                            { ptype = pi.PropertyType; try { val = pi.GetValue(null, null); } catch { continue; } }
                            else if (m is FieldInfo fi && fi.FieldType.Name.Contains("PaletteSet"))
                            { ptype = fi.FieldType; try { val = fi.GetValue(null); } catch { continue; } }
                            // Members that matched neither branch, or whose value is null, are
                            // skipped here.
                            if (val == null) continue;
                            try
                            {
                                // Visible is looked up on the declared member type, not on the
                                // runtime type of the value.
                                var visP = ptype.GetProperty("Visible");
                                if (visP != null && visP.CanWrite)
                                {
                                    visP.SetValue(val, false, null);
                                    closed.Add(t.FullName + "." + m.Name);
                                }
                            }
                            catch (System.Exception e2) { errors.Add(t.FullName + ": " + e2.Message); }
                        }
                    }
                    catch { }
                }
            }
            // count equals the number of members whose Visible was set.
            return new JObject { ["closed"] = closed, ["errors"] = errors, ["count"] = closed.Count };
        }

        // --- UI Automation: find / list top-level windows ----------
        private static object UiaFindWindow(string title, string className)
        {
            // Searches only the direct children of the desktop root, always restricted to the
            // Window control type. Name and ClassName must match exactly when given, and only the
            // first match is reported.
            var root = AutomationElement.RootElement;
            Condition cond = Condition.TrueCondition;
            var conds = new List<Condition>();
            if (!string.IsNullOrEmpty(title))
                conds.Add(new PropertyCondition(AutomationElement.NameProperty, title));
            if (!string.IsNullOrEmpty(className))
                conds.Add(new PropertyCondition(AutomationElement.ClassNameProperty, className));
            conds.Add(new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Window));
            // With neither filter given, only the Window condition remains and is used on its own;
            // otherwise the conditions are combined with AND.
            if (conds.Count == 1) cond = conds[0];
            else cond = new AndCondition(conds.ToArray());
            var e = root.FindFirst(TreeScope.Children, cond);
            // A missing window yields found=false rather than an exception.
            if (e == null) return new JObject { ["found"] = false };
            var r = e.Current.BoundingRectangle;
            return new JObject {
                ["found"] = true,
                ["name"] = e.Current.Name,
                ["class_name"] = e.Current.ClassName,
                ["automation_id"] = e.Current.AutomationId,
                ["bounds"] = new JObject {
                    ["x"] = r.X, ["y"] = r.Y, ["width"] = r.Width, ["height"] = r.Height
                }
            };
        }

        /// <summary>
        /// Lists every direct child of the desktop whose control type is Window and whose bounding
        /// rectangle has a positive size.
        /// </summary>
        private static object UiaListTopWindows()
        {
            var root = AutomationElement.RootElement;
            var all = root.FindAll(TreeScope.Children,
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Window));
            var arr = new JArray();
            foreach (AutomationElement e in all)
            {
                // A property read that throws skips only that window.
                try {
                    var r = e.Current.BoundingRectangle;
                    // An empty or zero-sized rectangle fails this test, so such windows are left
                    // out.
                    if (r.Width <= 0 || r.Height <= 0) continue;
                    arr.Add(new JObject {
                        ["name"] = e.Current.Name,
                        ["class_name"] = e.Current.ClassName,
                        ["automation_id"] = e.Current.AutomationId,
                        ["x"] = r.X, ["y"] = r.Y, ["width"] = r.Width, ["height"] = r.Height
                    });
                }
                catch {}
            }
            return new JObject { ["windows"] = arr, ["count"] = arr.Count };
        }

        // encode XData payload as code/value rows (skip appreg row)
        private static JArray EncodeXDataPayload(ResultBuffer rb)
        {
            // Emits every row except the application-name rows (code 1001). The payloads of
            // several applications are therefore concatenated into one array.
            var arr = new JArray();
            var it = rb.GetEnumerator();
            while (it.MoveNext())
            {
                var tv = it.Current;
                if (tv.TypeCode == 1001) continue;
                arr.Add(new JObject { ["code"] = tv.TypeCode, ["value"] = EncodeTypedValue(tv) });
            }
            return arr;
        }
        // group ALL xdata rows by appreg
        private static JObject EncodeAllXData(ResultBuffer rb)
        {
            // Builds a JSON object keyed by application name. Example: rows 1001 "A", 1000 "x",
            // 1001 "B", 1070 5 give {"A":[{code:1000,value:"x"}],"B":[{code:1070,value:5}]}.
            var obj = new JObject();
            string curAppreg = null;
            JArray payload = null;
            var it = rb.GetEnumerator();
            while (it.MoveNext())
            {
                var tv = it.Current;
                if (tv.TypeCode == 1001) { // appreg start
                    // A null application name becomes the key "". A repeated name replaces the
                    // earlier array under that key.
                    curAppreg = (tv.Value?.ToString()) ?? "";
                    payload = new JArray();
                    obj[curAppreg] = payload;
                    continue;
                }
                // Rows before the first 1001 row have no group and are dropped.
                if (payload != null)
                    payload.Add(new JObject { ["code"] = tv.TypeCode, ["value"] = EncodeTypedValue(tv) });
            }
            return obj;
        }

        /// <summary>
        /// Points and vectors become coordinate arrays, and ObjectIds become their handle text, so
        /// the JSON never carries raw AutoCAD structs.
        /// </summary>
        private static JToken EncodeTypedValue(TypedValue tv)
        {
            if (tv.Value == null) return null;
            if (tv.Value is Point3d p3) return new JArray(p3.X, p3.Y, p3.Z);
            if (tv.Value is Point2d p2) return new JArray(p2.X, p2.Y);
            if (tv.Value is Vector3d v) return new JArray(v.X, v.Y, v.Z);
            if (tv.Value is ObjectId oid) return oid.Handle.ToString();
            // int16/int32/double/string → just pass through as JSON
            return JToken.FromObject(tv.Value);
        }

        /// <summary>
        /// Even-odd ray casting: a ray runs from the point toward +X, and each edge that straddles
        /// py with its crossing to the right flips the result. For the square
        /// (0,0),(2,0),(2,2),(0,2) and point (1,1), only edge x=2 counts, so the result is inside.
        /// Fewer than three vertices return false.
        /// </summary>
        private static bool PointInPolygon2d(double px, double py, List<Point2d> verts)
        {
            int n = verts.Count;
            if (n < 3) return false;
            bool inside = false;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                double xi = verts[i].X, yi = verts[i].Y;
                double xj = verts[j].X, yj = verts[j].Y;
                // The straddle test uses a strict > on both ends, so a vertex lying exactly on the
                // ray is counted for only one of its two edges.
                bool intersect = ((yi > py) != (yj > py)) &&
                    (px < (xj - xi) * (py - yi) / (yj - yi + 1e-30) + xi);
                if (intersect) inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Signed shoelace area, summing (xj+xi)(yj-yi) and halving. The square
        /// (0,0),(2,0),(2,2),(0,2) traced counter-clockwise gives sum -8 and area -4, so
        /// counter-clockwise rings are negative here and clockwise rings positive.
        /// </summary>
        private static double PolygonArea2d(List<Point2d> verts)
        {
            int n = verts.Count;
            if (n < 3) return 0;
            double sum = 0;
            for (int i = 0, j = n - 1; i < n; j = i++)
                sum += (verts[j].X + verts[i].X) * (verts[j].Y - verts[i].Y);
            return 0.5 * sum;
        }

        /// <summary>
        /// Normalizes point-like system variable values to three doubles, with a Z of 0 for 2D
        /// input.
        /// </summary>
        private static double[] AsXYZ(object v)
        {
            if (v is Point3d pt3) return new[] { pt3.X, pt3.Y, pt3.Z };
            if (v is Point2d pt2) return new[] { pt2.X, pt2.Y, 0.0 };
            if (v is Vector3d vec) return new[] { vec.X, vec.Y, vec.Z };
            // A double array needs at least two items; {3,4} becomes {3,4,0}, and items beyond the
            // third are ignored.
            if (v is double[] arr && arr.Length >= 2) return arr.Length >= 3 ? new[] { arr[0], arr[1], arr[2] } : new[] { arr[0], arr[1], 0.0 };
            // Any other shape, including null, throws InvalidCastException naming the received
            // type.
            throw new InvalidCastException("expected point-like sysvar value, got " + (v?.GetType().FullName ?? "null"));
        }

        // local editor WriteMessage that also remembers the last command line
        private static void WriteEditor(string s)
        {
            // Runs first, so the line is recorded even when no document is open or the write
            // throws.
            RememberCommandLine(s);
            // Each message starts on a new command-line row, and a missing document or a failed
            // write is ignored.
            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n" + s); } catch {}
        }
    }
}
