using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using AcadException = Autodesk.AutoCAD.Runtime.Exception;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Windows.Automation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio.TestHost
{
    public partial class BTHostEntry : IExtensionApplication
    {
        // Transform any entity (Polyline/Line/Circle/Text/MText/Solid etc.)
        // by translation (dx, dy, dz). Load-bearing for upstream cross-domain:
        // shade_sweep needs to recompute footprints after panel tilt changes;
        // NEC violator jump needs to position cursor at violation; ADS
        // Engineering/Templates need overlay-change re-render. All can now
        // call move_entity post-edit without re-creating entities.
        //
        // Schema:
        //   params: {handle: "1234ABCD",   required, hex
        //            dx: double,            required, world-x translation
        //            dy: double,            required
        //            dz: double}            default 0
        //   Response: {handle, dx, dy, dz, old_bbox: {min, max},
        //              new_bbox: {min, max}}
        // Uses Entity.TransformBy(Matrix3d.Displacement(Vector3d)), the
        // canonical AutoCAD API for any geometric transform. Captures
        // GeometricExtents before + after for caller verification.
        // move_entity covers cross-domain shade_sweep translate,
        // NEC jump cursor, overlay re-render.
        private static object MoveEntity(string handleHex, double dx, double dy, double dz)
        {
            if (string.IsNullOrEmpty(handleHex))
                throw new ArgumentException("move_entity: 'handle' is required");
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) throw new InvalidOperationException("no active document");

            // Handle text is parsed as base-16, so "1A" becomes handle 26; a non-hex string throws
            // FormatException here before the document is locked.
            var handle = new Handle(Convert.ToInt64(handleHex, 16));
            if (!doc.Database.TryGetObjectId(handle, out ObjectId id))
                throw new InvalidOperationException(
                    $"move_entity: handle '{handleHex}' not found");

            // These flags, not the default Extents3d values, decide whether each box is emitted.
            Extents3d oldBbox = default, newBbox = default;
            bool oldCaptured = false, newCaptured = false;

            // The document lock is required for writes when this runs outside a command context;
            // it must stay outside the transaction so the lock is released last.
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var ent = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                if (ent == null) throw new InvalidOperationException(
                    "move_entity: not an Entity");

                // GeometricExtents throws for some entities, so the box is optional; when it
                // fails, old_bbox is left out of the response rather than sent as zeros.
                try { oldBbox = ent.GeometricExtents; oldCaptured = true; }
                catch { /* entity may not have extents */ }

                // Displacement is a pure translation, so every point of the entity shifts by the
                // same vector; moving by (5, -2, 0) turns a box min of (10, 10, 0) into (15, 8,
                // 0).
                ent.TransformBy(Matrix3d.Displacement(new Vector3d(dx, dy, dz)));

                // This reads the extents after the transform but before Commit, so new_bbox
                // reflects the moved entity within the same transaction.
                try { newBbox = ent.GeometricExtents; newCaptured = true; }
                catch { }

                // Without Commit the transaction is disposed and rolled back, so the move would
                // not stick.
                tr.Commit();
            }

            var resp = new JObject {
                ["handle"]   = handleHex,
                ["dx"]       = dx,
                ["dy"]       = dy,
                ["dz"]       = dz
            };
            // The response carries old_bbox and new_bbox only when their capture succeeded, so a
            // caller must treat both keys as optional.
            if (oldCaptured)
                resp["old_bbox"] = new JObject {
                    ["min"] = new JArray { oldBbox.MinPoint.X, oldBbox.MinPoint.Y, oldBbox.MinPoint.Z },
                    ["max"] = new JArray { oldBbox.MaxPoint.X, oldBbox.MaxPoint.Y, oldBbox.MaxPoint.Z }
                };
            if (newCaptured)
                resp["new_bbox"] = new JObject {
                    ["min"] = new JArray { newBbox.MinPoint.X, newBbox.MinPoint.Y, newBbox.MinPoint.Z },
                    ["max"] = new JArray { newBbox.MaxPoint.X, newBbox.MaxPoint.Y, newBbox.MaxPoint.Z }
                };
            return resp;
        }

        // Move a single vertex of a Polyline or Line by absolute world (x, y) coordinate.
        // Load-bearing for upstream cross-domain: NEC violator jump-to-location can now
        // stretch the offending entity's vertex to expose the violation in the drawing,
        // Site tab stretch-select workflow can move panel corner verts, Engineering tab
        // shade-baseline propagation can re-position vertex after panel layout changes.
        //
        // Schema:
        //   params: {handle: "1234ABCD",     required, hex
        //            vertex_index: 2,         required, int (Polyline: 0..N-1, Line: 0 or 1)
        //            new_x: 42.0,             required, double (world WCS in source units)
        //            new_y: 36.0}             required, double
        //   Response: {handle, vertex_index, old_coord: [x, y]|null, new_coord: [x, y]}
        // Uses Polyline.SetPointAt for vertices and Line.StartPoint/EndPoint setters.
        // stretch_vertex Polyline vert + Line start/end coverage closes
        // NEC violator jump-to-location + stretch-select workflow gap.
        private static object StretchVertex(string handleHex, int vertexIndex, double newX, double newY)
        {
            if (string.IsNullOrEmpty(handleHex))
                throw new ArgumentException("stretch_vertex: 'handle' is required");
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) throw new InvalidOperationException("no active document");

            // The same base-16 rule applies here: a bad hex string throws before any lock or
            // transaction opens.
            var handle = new Handle(Convert.ToInt64(handleHex, 16));
            if (!doc.Database.TryGetObjectId(handle, out ObjectId id))
                throw new InvalidOperationException($"stretch_vertex: handle '{handleHex}' not found");

            // This stays null only if no branch assigned it; every supported branch sets it before
            // the change, so old_coord holds the pre-edit position.
            double[] oldCoord = null;

            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var ent = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                if (ent == null) throw new InvalidOperationException("not an Entity");

                // Polyline + Line vertex stretch coverage.
                if (ent is Polyline pl)
                {
                    // Valid polyline indices run from 0 to NumberOfVertices-1; a four-vertex
                    // polyline accepts 0..3 only.
                    if (vertexIndex < 0 || vertexIndex >= pl.NumberOfVertices)
                        throw new ArgumentOutOfRangeException(nameof(vertexIndex),
                            $"Polyline has {pl.NumberOfVertices} vertices; index {vertexIndex} out of range");
                    var oldPt = pl.GetPoint2dAt(vertexIndex);
                    oldCoord = new[] { oldPt.X, oldPt.Y };
                    // SetPointAt keeps the polyline's elevation and the vertex's bulge, changing
                    // only the 2D position.
                    pl.SetPointAt(vertexIndex, new Point2d(newX, newY));
                }
                else if (ent is Line ln)
                {
                    // For a Line, index 0 is the start point and index 1 is the end point; any
                    // other index throws.
                    if (vertexIndex == 0)
                    {
                        oldCoord = new[] { ln.StartPoint.X, ln.StartPoint.Y };
                        // Z is kept from the old point, so the stretch only moves the point in X
                        // and Y.
                        ln.StartPoint = new Point3d(newX, newY, ln.StartPoint.Z);
                    }
                    else if (vertexIndex == 1)
                    {
                        oldCoord = new[] { ln.EndPoint.X, ln.EndPoint.Y };
                        ln.EndPoint = new Point3d(newX, newY, ln.EndPoint.Z);
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException(nameof(vertexIndex),
                            "Line has 2 vertices: 0 (start), 1 (end)");
                    }
                }
                else
                {
                    // Only Polyline and Line are handled; other entity types throw before Commit,
                    // so nothing is changed.
                    throw new InvalidOperationException(
                        $"stretch_vertex not supported for entity type: {ent.GetType().Name}");
                }

                tr.Commit();
            }

            return new JObject
            {
                ["handle"]       = handleHex,
                ["vertex_index"] = vertexIndex,
                ["old_coord"]    = oldCoord == null ? null : new JArray(oldCoord[0], oldCoord[1]),
                ["new_coord"]    = new JArray(newX, newY),
            };
        }

        // Persistent entity selection so human user can SEE which rows / panels are
        // flagged. Sets the implied selection via Editor.SetImpliedSelection, which
        // AutoCAD renders as the standard "grip-ghost" highlight even without active user
        // selection. Load-bearing for upstream visual feedback: NEC violator list UI, Site
        // tab stretch-select grip-ghost, Engineering tab shade-baseline picker.
        //
        // Schema:
        //   params: {handles: ["1234ABCD", "5678DCBA"]}
        //   Response: {selected: [handle_hex...], missing: [handle_hex...], count: N}
        //   - Persists across attach_overlay redraws: AutoCAD keeps the implied-selection
        //     grip-ghost until explicitly cleared or replaced.
        private static object SelectEntities(JArray handles)
        {
            if (handles == null || handles.Count == 0)
                throw new ArgumentException("select_entity: 'handles' (array of hex strings) is required");
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) throw new InvalidOperationException("no active document");

            var ids = new ObjectIdCollection();
            var foundHex = new JArray();
            var missingHex = new JArray();
            foreach (var t in handles)
            {
                var hex = t?.ToString();
                // Null or empty entries are dropped silently and appear in neither the selected
                // nor the missing list.
                if (string.IsNullOrEmpty(hex)) continue;
                try
                {
                    var h = new Handle(Convert.ToInt64(hex, 16));
                    if (doc.Database.TryGetObjectId(h, out ObjectId id))
                    {
                        ids.Add(id);
                        foundHex.Add(hex);
                    }
                    else
                    {
                        missingHex.Add(hex);
                    }
                }
                catch { missingHex.Add(hex); }
            }

            // When nothing resolves, the existing implied selection is left as it is and count is
            // 0.
            if (ids.Count == 0)
            {
                return new JObject {
                    ["selected"] = foundHex,
                    ["missing"] = missingHex,
                    ["count"] = 0,
                };
            }

            // Clear previous implied selection before setting new (so stale ghosts don't accumulate)
            doc.Editor.SetImpliedSelection(new ObjectId[0]);

            // SetImpliedSelection takes an ObjectId[] array; wrap the collection.
            var arr = new ObjectId[ids.Count];
            ids.CopyTo(arr, 0);
            // Duplicate handles in the input are added twice, so count can exceed the number of
            // distinct entities.
            doc.Editor.SetImpliedSelection(arr);

            return new JObject
            {
                ["selected"] = foundHex,
                ["missing"] = missingHex,
                ["count"] = ids.Count,
            };
        }

        // Force-close any floating AutoCAD PaletteSet windows via reflection.
        // Load-bearing for upstream visual cleanup: after Engineering / Site / GetQuote /
        // Admin flows, stale floats can stay visible to the user.
        // palette_close_all enumerates static PaletteSet-typed properties and fields of
        // all loaded types via reflection and sets Visible=false on each. No-op when no
        // palettes alive.
        //
        // Schema:
        //   params: {} (no args)
        //   Response: {closed: [name...], errors: ["type: message"...], count: N}
        //   - Visible=false is the canonical "off" state for floating palettes.
        private static object PaletteCloseAll()
        {
            var closed = new JArray();
            var errors = new JArray();

            // Enumerate static properties and fields whose type name contains
            // PaletteSet. We can't easily walk an arbitrary AutoCAD class
            // hierarchy, so check every loaded assembly's types.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                // GetTypes can fail partway through; ReflectionTypeLoadException still gives the
                // loadable types, with nulls for the rest.
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types; }
                catch { continue; }

                foreach (var t in types)
                {
                    // This skips the null slots left by a partial type load.
                    if (t == null) continue;
                    try
                    {
                        // Static instances
                        foreach (var f in t.GetMembers(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                        {
                            object inst = null;
                            Type instType = null;
                            // The match is a substring test on the type name, so any type whose
                            // name contains "PaletteSet" is included, not only the AutoCAD one.
                            if (f is PropertyInfo pi && pi.PropertyType.Name.Contains("PaletteSet"))
                            {
                                instType = pi.PropertyType;
                                // A getter that throws skips only this member; the scan goes on.
                                try { inst = pi.GetValue(null, null); } catch { continue; }
                            }
                            if (f is FieldInfo fi && fi.FieldType.Name.Contains("PaletteSet"))
                            {
                                instType = fi.FieldType;
                                try { inst = fi.GetValue(null); } catch { continue; }
                            }
                            // Unset statics and members that do not match are skipped here, since
                            // inst stays null for them.
                            if (inst == null) continue;
                            try
                            {
                                // Visible is looked up on the declared member type, so a type with
                                // no writable Visible is neither closed nor counted as an error.
                                var visProp = instType.GetProperty("Visible");
                                if (visProp != null && visProp.CanWrite)
                                {
                                    visProp.SetValue(inst, false, null);
                                    // Each entry is named after the declaring type and member, so
                                    // the same palette reached through two statics is listed
                                    // twice.
                                    closed.Add($"{t.FullName}.{f.Name}");
                                }
                            }
                            catch (System.Exception e2)
                            {
                                errors.Add($"{t.FullName}: {e2.Message}");
                            }
                        }
                    }
                    catch { /* silent */ }
                }
            }
            return new JObject
            {
                ["closed"] = closed,
                ["errors"] = errors,
                ["count"] = closed.Count,
            };
        }

        // Locate a top-level window (e.g. AutoCAD's native outer MDI frame) via
        // UIAutomation. Companion to surface='autocad_window'. Load-bearing for
        // upstream: native-AutoCAD-button click dispatch (palette auto-open
        // assert, related downstream activation tests) needs the parent window's bounds.
        // Matches on exact window name and/or class name when given.
        //
        // Schema:
        //   params: {title: "AutoCAD 2023"    optional,
        //            class_name               optional}
        //   Response: {found, name, class_name, automation_id, bounds: {x, y, width, height}}
        //             or {found: false}
        // uia_find_window locator for AutoCAD outer MDI frame
        // unblocks UIAutomation flow-in-AutoCAD-main-window coverage.
        private static object UiaFindWindow(string title, string className)
        {
            var root = AutomationElement.RootElement;
            // Build PropertyCondition chain — AutomationElement.FindFirst takes Condition.
            var cond = Condition.TrueCondition;
            var list = new List<Condition>();
            if (!string.IsNullOrEmpty(title))
                list.Add(new PropertyCondition(AutomationElement.NameProperty, title));
            if (!string.IsNullOrEmpty(className))
                list.Add(new PropertyCondition(AutomationElement.ClassNameProperty, className));
            // Only direct children of the desktop root are searched, and they are always limited
            // to Window controls.
            list.Add(new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Window));
            // With no title and no class given, the Window condition is used alone and the first
            // top-level window found is returned.
            if (list.Count == 1) cond = list[0];
            else cond = new AndCondition(list.ToArray());

            // FindFirst with TreeScope.Children never searches nested windows, so an MDI child
            // will not match.
            var found = root.FindFirst(TreeScope.Children, cond);
            if (found == null)
                return new JObject { ["found"] = false };

            var rect = found.Current.BoundingRectangle;
            return new JObject {
                ["found"]         = true,
                ["name"]          = found.Current.Name,
                ["class_name"]    = found.Current.ClassName,
                ["automation_id"] = found.Current.AutomationId,
                ["bounds"]        = new JObject {
                    ["x"] = rect.X, ["y"] = rect.Y,
                    ["width"] = rect.Width, ["height"] = rect.Height,
                },
            };
        }

        // Cross-process non-intrusive click via UIA InvokePattern.
        // Closes the SendMessage P/Invoke gap — an earlier attempt used SendMessage on
        // BUTTON child of ATTACH dockbar AutoCAD parent, but UWP buttons
        // implement Invoke pattern (not Click pattern), so SendMessage's
        // WM_LBUTTONDOWN/-UP didn't translate to UWP's Click event. UIA's
        // InvokePattern is the canonical cross-process invocation API for UWP.
        // The button is located with AutomationElement.FindFirst using a
        // Name+ControlType.Button condition under the named top-level window.
        // Schema:
        //   params: {window_title: "IxmeTor - ATTACH Plan Sheet",
        //            button_name:  "Detect Address"}
        //   Response: {clicked: button_name, window: window_title, via: "UIA.Invoke"}
        private static object UiaClick(string windowTitle, string buttonName)
        {
            if (string.IsNullOrEmpty(windowTitle))
                throw new ArgumentException("uia_click: 'window_title' required");
            if (string.IsNullOrEmpty(buttonName))
                throw new ArgumentException("uia_click: 'button_name' required");

            var root = AutomationElement.RootElement;
            // The window is matched on exact Name, with no ControlType filter, so the first
            // top-level element with that name is the one used.
            var win = root.FindFirst(TreeScope.Children,
                new PropertyCondition(AutomationElement.NameProperty, windowTitle));
            if (win == null)
                throw new InvalidOperationException($"window not found: {windowTitle}");

            // The button is searched among all descendants, so a duplicate name deeper in the tree
            // may be matched instead if it comes first.
            var btn = win.FindFirst(TreeScope.Descendants,
                new AndCondition(
                    new PropertyCondition(AutomationElement.NameProperty, buttonName),
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button)));
            if (btn == null)
                throw new InvalidOperationException($"button '{buttonName}' not found in window '{windowTitle}'");

            object patternObj;
            // Elements that do not expose InvokePattern throw here, before anything is invoked.
            if (!btn.TryGetCurrentPattern(InvokePattern.Pattern, out patternObj))
                throw new InvalidOperationException($"button '{buttonName}' doesn't support Invoke pattern");
            ((InvokePattern)patternObj).Invoke();

            return new JObject
            {
                ["clicked"] = buttonName,
                ["window"]  = windowTitle,
                ["via"]     = "UIA.Invoke",
            };
        }

        // Enumerate top-level UIA windows for orchestrator discoverability
        // Surfaces [{name, class_name, automation_id, x, y, width, height}] for all
        // RootElement children with ControlType.Window so test orchestrators can
        // locate IxmeTor dockbars without FindSurfaceByUIA trying every known alias.
        // Invisible windows (Bounds == 0x0) are filtered.
        // Schema:
        //   params: none
        //   Response: {windows: [{name, class_name, automation_id, x, y, width, height}], count}
        // enum_uia_windows orchestrator-discoverable handler
        // enables flow-in-AutoCAD-main-window locator surface for UIA-targeted tests.
        private static object UiaListTopWindows()
        {
            var root = AutomationElement.RootElement;
            var children = root.FindAll(TreeScope.Children,
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Window));
            var windows = new JArray();
            foreach (AutomationElement win in children)
            {
                try
                {
                    var rect = win.Current.BoundingRectangle;
                    // Skip 0x0 / monitor-offscreen invisible windows
                    if (rect.Width <= 0 || rect.Height <= 0) continue;
                    windows.Add(new JObject {
                        ["name"]          = win.Current.Name,
                        ["class_name"]    = win.Current.ClassName,
                        ["automation_id"] = win.Current.AutomationId,
                        ["x"]             = rect.X,
                        ["y"]             = rect.Y,
                        ["width"]         = rect.Width,
                        ["height"]        = rect.Height,
                    });
                }
                catch { /* silent skip on inaccessible windows */ }
            }
            return new JObject { ["windows"] = windows, ["count"] = windows.Count };
        }

        // Encode a TypedValue list, skipping the 1001 regapp-name entries. Handles
        // Point3d/Point2d/Vector3d as JSON-numeric arrays (load-bearing for upstream
        // cross-domain — caller can xy_dist panel-corner XData Point3d without
        // reverse-engineering by value cast). ObjectId as hex handle string,
        // which fits downstream handle-based readback. Other
        // supported types (1 string, 5 handle, 40-46 numeric, 60-63 boolean,
        // 140-147 numeric vec) fall through to JToken.FromObject.
        //
        // Point3d/Point2d/Vector3d as numeric arrays obviates upstream
        // xy_dist panel-corner reverse-engineering.
        private static JArray EncodeXDataPayload(ResultBuffer rb)
        {
            var payload = new JArray();
            var it = rb.GetEnumerator();
            while (it.MoveNext())
            {
                var tv = it.Current;
                // Code 1001 regapp names are dropped, so payloads from several applications merge
                // into one flat list.
                if (tv.TypeCode == (short)DxfCode.ExtendedDataRegAppName) continue;
                payload.Add(new JObject {
                    ["code"]  = tv.TypeCode,
                    ["value"] = EncodeTypedValue(tv)
                });
            }
            return payload;
        }

        // Multi-regid XData encoder. AcDbEntity may carry multiple
        // 1001-bounded sections (one per regid). Each section emits a JArray
        // keyed by its regid string. Sections persist in document order so callers
        // iterating dict.Keys preserve regid insertion order. Values before the
        // first regid are skipped.
        private static JObject EncodeAllXData(ResultBuffer rb)
        {
            var result = new JObject();
            string currentRegid = null;
            JArray currentPayload = null;
            var it = rb.GetEnumerator();
            while (it.MoveNext())
            {
                var tv = it.Current;
                if (tv.TypeCode == (short)DxfCode.ExtendedDataRegAppName)
                {
                    // A repeated regid name replaces the earlier section under that key, so only
                    // the last section with that name is kept.
                    currentRegid = tv.Value?.ToString() ?? "";
                    currentPayload = new JArray();
                    result[currentRegid] = currentPayload;
                    continue;
                }
                // Values that come before the first 1001 entry have no section and are dropped.
                if (currentPayload != null)
                {
                    currentPayload.Add(new JObject {
                        ["code"]  = tv.TypeCode,
                        ["value"] = EncodeTypedValue(tv)
                    });
                }
            }
            return result;
        }

        private static JToken EncodeTypedValue(TypedValue tv)
        {
            // A null value is emitted as a JSON null.
            if (tv.Value == null) return null;
            // 3D/2D geometric types (load-bearing for spatial-identification UX).
            // Without these branches Point3d would fall through to generic
            // JToken.FromObject which produces an unstable object representation
            // downstream consumers can't reliably parse.
            switch (tv.Value)
            {
                case Point3d p3:
                    return new JArray { p3.X, p3.Y, p3.Z };
                case Point2d p2:
                    return new JArray { p2.X, p2.Y };
                case Vector3d v3:
                    return new JArray { v3.X, v3.Y, v3.Z };
                case ObjectId oid:
                    // Hex form of ObjectId.Handle.ToString(). Downstream consumers can locate
                    // the entity via TryGetObjectId(new Handle(Convert.ToInt64(hex, 16)), out id).
                    return oid.Handle.ToString();
            }
            // Primitive types (string, Int16/Int32/Double) fall to
            // JToken.FromObject — covers code 1 string, 5 handle, 40-46 numeric,
            // 60-63 boolean, 140-147 numeric vec.
            return JToken.FromObject(tv.Value);
        }

        // Even-odd ray-casting algorithm for point-in-polygon test in 2D.
        // Counts ray crossings, odd => inside. Boundary points may resolve either
        // way (don't care about boundary semantics for node colocation — nodes near
        // boundary belong contextually with the region they're labeling, which is
        // the user-visible expectation).
        private static bool PointInPolygon2d(double px, double py, List<Point2d> verts)
        {
            int n = verts.Count;
            // Fewer than three vertices cannot enclose an area, so the test is always false.
            if (n < 3) return false;
            bool inside = false;
            int j = n - 1;
            // j trails i by one, so the first edge joins the last vertex to vertex 0 and the
            // polygon is closed without a repeated point.
            for (int i = 0; i < n; j = i++)
            {
                double xi = verts[i].X, yi = verts[i].Y;
                double xj = verts[j].X, yj = verts[j].Y;
                // The half-open test (y > py) counts a vertex lying exactly on the ray once. The
                // 1e-30 term is never reached for horizontal edges, because the first operand is
                // already false for them.
                bool intersects = ((yi > py) != (yj > py)) &&
                                  (px < (xj - xi) * (py - yi) /
                                         ((yj - yi) + 1e-30) + xi);
                if (intersects) inside = !inside;
            }
            return inside;
        }

        // Shoelace computed 2D polygon signed area, caller takes abs.
        // Returns 0 for polygons with < 3 verts (and collinear ones come out as 0).
        // 2D polygon area, schema enables multi-polygon
        // per-region overlay watcher to disambiguate region identity by area
        // AND by (centroid, area) compound key in single envelope.
        private static double PolygonArea2d(List<Point2d> verts)
        {
            int n = verts.Count;
            // Degenerate input gives 0, the same value as a collinear polygon, so a zero area does
            // not show which case occurred.
            if (n < 3) return 0.0;
            double area = 0.0;
            int j = n - 1;
            for (int i = 0; i < n; j = i++)
            {
                // This is the trapezoid form of the shoelace sum. For the square
                // (0,0),(1,0),(1,1),(0,1) it gives 1 with counter-clockwise order and -1 with
                // clockwise order.
                area += (verts[j].X + verts[i].X) * (verts[j].Y - verts[i].Y);
            }
            return 0.5 * area;
        }

        // Cast a sysvar value to {x, y, z} doubles. AutoCAD sysvars that
        // return geometric types come back as Point3d, Point2d, Vector3d, or
        // (defensively) double[size]. Tech consumers need predictable shape;
        // cast to double[3] for leaf emission.
        private static double[] AsXYZ(object v)
        {
            switch (v)
            {
                case Point3d p3: return new[] { p3.X, p3.Y, p3.Z };
                // Point2d is given z = 0 so callers always get three components.
                case Point2d p2: return new[] { p2.X, p2.Y, 0.0 };
                case Vector3d v3: return new[] { v3.X, v3.Y, v3.Z };
                // Arrays shorter than two fall through to the default case and throw; a
                // two-element array gets z = 0, and elements past index 2 are ignored.
                case double[] arr when arr.Length >= 2:
                    return arr.Length >= 3 ? new[] { arr[0], arr[1], arr[2] } : new[] { arr[0], arr[1], 0.0 };
                default:
                    throw new InvalidCastException(
                        $"expected point-like sysvar value, got {v?.GetType().FullName ?? "null"}");
            }
        }

        // Echo a line to the active document's command line (and remember it).
        private static void WriteEditor(string s)
        {
            // The line is recorded before the write, so it is kept even when there is no document
            // or the write throws.
            RememberCommandLine(s);
            try
            {
                // With no active document, nothing is written and no error is raised.
                AcadApp.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n" + s);
            }
            catch { }
        }
    }
}
