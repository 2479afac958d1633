/*
 * Reads the active drawing's model space inside a read-only open-close transaction and turns
 * entities into JSON objects for the host's query verbs. DumpEntities reports handle, class name
 * and layer, with optional bounding boxes and XDATA. DumpGeometry adds per-kind geometry under
 * entity and point budgets, reporting truncation and error counts. EntityDetails runs EntityDetail
 * once per parsed handle and keeps a failure in its own result slot, so one bad handle does not
 * end the batch. Each method opens its own transaction and changes nothing, so they can be called
 * in any order.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;          // Document, DocumentManager
using Autodesk.AutoCAD.ApplicationServices.Core;     // Application.DocumentManager
using Autodesk.AutoCAD.Runtime;
using ObteVio.TestHost;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio.TestHost
{
    // Detailed entity dump for the targeted verbs. Layer/type/xdata filters are
    // optional — a missing filter returns everything.
    public partial class BTHostEntry : IExtensionApplication
    {
        /// <summary>
        /// Returns {entities, count}. A null filter array means no filtering, but an empty layer or
        /// type array yields a non-null empty set that matches nothing, so no entities come back.
        /// An empty XDATA app list is treated like a missing one and falls through to dumping all
        /// XDATA.
        /// </summary>
        static object DumpEntities(JArray layersArr, JArray typesArr, JArray xdataAppsArr, bool includeBbox)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) throw new InvalidOperationException("no active document");
            var layers = layersArr?.ToObject<List<string>>();
            // Layer names match case-insensitively, so a filter of "walls" keeps entities on layer
            // "WALLS".
            HashSet<string> layerSet = layers != null ? new HashSet<string>(layers, StringComparer.OrdinalIgnoreCase) : null;
            var types = typesArr?.ToObject<List<string>>();
            HashSet<string> typeSet = types != null ? new HashSet<string>(types, StringComparer.OrdinalIgnoreCase) : null;
            var xdataApps = xdataAppsArr?.ToObject<List<string>>();
            JArray entities = new JArray();
            // The transaction is never committed; objects are opened only for read, and disposing
            // it when the block ends closes them.
            using (OpenCloseTransaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                Autodesk.AutoCAD.DatabaseServices.BlockTable bt = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(bt[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace], OpenMode.ForRead);
                // Only model-space entities are visited; paper space and block definitions are not
                // walked.
                foreach (ObjectId id in ms)
                {
                    Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null) continue;
                    if (layerSet != null && !layerSet.Contains(e.Layer)) continue;
                    // Type filtering uses the runtime .NET class name, such as "Line", "Polyline"
                    // or "BlockReference", compared case-insensitively.
                    string typeName = e.GetType().Name;
                    if (typeSet != null && !typeSet.Contains(typeName)) continue;
                    JObject item = new JObject
                    {
                        ["handle"] = e.Handle.ToString(),
                        ["type"] = typeName,
                        ["layer"] = e.Layer,
                    };
                    if (includeBbox)
                    {
                        // GeometricExtents can throw for zero-extent entities
                        // — tolerate per-entity.
                        try
                        {
                            Extents3d ext = e.GeometricExtents;
                            item["bbox"] = new JObject
                            {
                                ["min"] = new JArray() { ext.MinPoint.X, ext.MinPoint.Y, ext.MinPoint.Z },
                                ["max"] = new JArray() { ext.MaxPoint.X, ext.MaxPoint.Y, ext.MaxPoint.Z },
                            };
                        }
                        catch { }
                    }
                    // xd stays null until some app actually returns data, so entities without
                    // matching XDATA carry no "xdata" key at all.
                    JObject xd = null;
                    if (xdataApps != null && xdataApps.Count > 0)
                    {
                        foreach (string app in xdataApps)
                        {
                            ResultBuffer rb = e.GetXDataForApplication(app);
                            if (rb == null) continue;
                            if (xd == null) xd = new JObject();
                            xd[app] = EncodeXDataPayload(rb);
                        }
                    }
                    else if (e.XData != null)
                    {
                        // XDATA can hold non-string values (Handle, Int64,
                        // Real, ObjectId...). Encode type-tagged, mirroring the
                        // app-list branch (same payload shape).
                        xd = EncodeAllXData(e.XData);
                        if (xd.Count == 0) xd = null;
                    }
                    if (xd != null) item["xdata"] = xd;
                    entities.Add(item);
                }
            }
            // count always equals the length of entities, because filtered entities are skipped
            // before they are added.
            return new JObject { ["entities"] = entities, ["count"] = entities.Count };
        }

        /// <summary>
        /// Returns {entities, count, total, truncated, errors}. Once either budget is exceeded,
        /// truncated turns true and no later entity is emitted, even one that would still fit; the
        /// loop keeps running only to finish counting total.
        /// </summary>
        static object DumpGeometry(JArray layersArr, int? maxEntities, int? maxPoints)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) throw new InvalidOperationException("no active document");
            // Clamped to 1..200000 with a default of 20000; for example 0 becomes 1, 500000
            // becomes 200000 and null becomes 20000.
            int entCap = Math.Max(1, Math.Min(200000, maxEntities ?? 20000));
            // The point budget is clamped the same way to 1..2000000, with a default of 200000.
            int ptCap = Math.Max(1, Math.Min(2000000, maxPoints ?? 200000));
            var layers = layersArr?.ToObject<List<string>>();
            HashSet<string> layerSet = layers != null ? new HashSet<string>(layers, StringComparer.OrdinalIgnoreCase) : null;
            // Convert geometry to [x,y,z] before JSON packing.
            Func<Point3d, JArray> pt = p => new JArray() { p.X, p.Y, p.Z };
            Func<Vector3d, JArray> nrm = n => new JArray() { n.X, n.Y, n.Z };
            JArray entities = new JArray();
            // total counts every live model-space entity reached, including those later rejected
            // by the layer filter, the entity cap or an exception, so it can exceed count.
            int total = 0, errors = 0, pointsUsed = 0;
            bool truncated = false;
            using (OpenCloseTransaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                Autodesk.AutoCAD.DatabaseServices.BlockTable bt = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(bt[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace], OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    try
                    {
                        if (id.IsErased) continue;
                        Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (e == null || e.IsErased) continue;
                        total++;
                        if (truncated) continue; // keep counting the total
                        if (layerSet != null && !layerSet.Contains(e.Layer)) continue;
                        // Reaching the cap marks the result truncated rather than stopping the
                        // loop, so total still covers the whole drawing.
                        if (entities.Count >= entCap) { truncated = true; continue; }
                        JObject g = new JObject()
                        {
                            ["handle"] = e.Handle.ToString(),
                            ["type"] = e.GetType().Name,
                            ["layer"] = e.Layer,
                        };
                        // remain is the point budget left before this entity; cost is what it will
                        // use, charged only if the entity is added.
                        int remain = ptCap - pointsUsed;
                        int cost = 0;
                        switch (e)
                        {
                            case Line ln:
                                g["kind"] = "line";
                                g["pts"] = new JArray() { pt(ln.StartPoint), pt(ln.EndPoint) };
                                cost = 2;
                                break;
                            case Polyline pl:
                                // The whole vertex count is checked before anything is built, so a
                                // polyline is either emitted complete or not at all.
                                if (pl.NumberOfVertices > remain) { truncated = true; continue; }
                                {
                                    JArray pts = new JArray(), bulges = new JArray(), widths = new JArray();
                                    for (int i = 0; i < pl.NumberOfVertices; i++)
                                    {
                                        pts.Add(pt(pl.GetPoint3dAt(i)));
                                        bulges.Add(pl.GetBulgeAt(i));
                                        // One width pair per segment: an open 3-vertex polyline
                                        // gets 3 points, 3 bulges and 2 width pairs; closed, it
                                        // gets 3 pairs, the last for the closing segment.
                                        if (pl.Closed || i < pl.NumberOfVertices - 1)
                                            widths.Add(new JArray() { pl.GetStartWidthAt(i), pl.GetEndWidthAt(i) });
                                    }
                                    g["kind"] = "polyline";
                                    g["pts"] = pts;
                                    g["bulges"] = bulges;
                                    g["closed"] = pl.Closed;
                                    g["normal"] = nrm(pl.Normal);
                                    // Widths are emitted only if some segment has a nonzero start
                                    // or end width, so plain polylines stay compact.
                                    if (widths.Any(w => (double)w[0] != 0.0 || (double)w[1] != 0.0)) g["widths"] = widths;
                                    cost = pts.Count;
                                }
                                break;
                            case Polyline2d p2:
                                {
                                    JArray pts = new JArray(), bulges = new JArray(), widths = new JArray();
                                    foreach (ObjectId vid in p2)
                                    {
                                        if (vid.IsErased) continue;
                                        Vertex2d v = tr.GetObject(vid, OpenMode.ForRead) as Vertex2d;
                                        // Spline control vertices are skipped so only vertices
                                        // that define the shape are reported, matching what the 2D
                                        // polyline displays.
                                        if (v == null || v.VertexType == Vertex2dType.SplineControlVertex) continue;
                                        // The budget is checked per vertex here because the count
                                        // of vertices to keep is only known by walking them; break
                                        // leaves the vertex loop only.
                                        if (pts.Count >= remain) { truncated = true; break; }
                                        pts.Add(pt(p2.VertexPosition(v)));
                                        bulges.Add(v.Bulge);
                                        widths.Add(new JArray() { v.StartWidth, v.EndWidth });
                                    }
                                    // Inside the switch, continue moves to the next model-space
                                    // entity, dropping this partly built polyline entirely.
                                    if (truncated) continue;
                                    g["kind"] = "polyline";
                                    g["pts"] = pts;
                                    g["bulges"] = bulges;
                                    g["closed"] = p2.Closed;
                                    g["normal"] = nrm(p2.Normal);
                                    // Widths were collected per vertex, but an open polyline's
                                    // last vertex starts no segment, so its pair is dropped to
                                    // match the per-segment layout above.
                                    if (!p2.Closed && widths.Count > 0) widths.RemoveAt(widths.Count - 1);
                                    if (widths.Any(w => (double)w[0] != 0.0 || (double)w[1] != 0.0)) g["widths"] = widths;
                                    cost = pts.Count;
                                }
                                break;
                            case Polyline3d p3:
                                {
                                    // Bulges are kept as all zeros so 3D polylines share the
                                    // "polyline" shape with the other kinds; they get no normal or
                                    // widths.
                                    JArray pts = new JArray(), bulges = new JArray();
                                    foreach (ObjectId vid in p3)
                                    {
                                        if (vid.IsErased) continue;
                                        PolylineVertex3d v = tr.GetObject(vid, OpenMode.ForRead) as PolylineVertex3d;
                                        // Control vertices of splined 3D polylines are skipped, as
                                        // for 2D polylines.
                                        if (v == null || v.VertexType == Vertex3dType.ControlVertex) continue;
                                        if (pts.Count >= remain) { truncated = true; break; }
                                        pts.Add(pt(v.Position));
                                        bulges.Add(0.0);
                                    }
                                    if (truncated) continue;
                                    g["kind"] = "polyline";
                                    g["pts"] = pts;
                                    g["bulges"] = bulges;
                                    g["closed"] = p3.Closed;
                                    cost = pts.Count;
                                }
                                break;
                            case Circle c:
                                g["kind"] = "circle";
                                g["c"] = pt(c.Center);
                                g["r"] = c.Radius;
                                g["normal"] = nrm(c.Normal);
                                // A circle or arc costs one point against the budget whatever its
                                // size.
                                cost = 1;
                                break;
                            case Arc a:
                                g["kind"] = "arc";
                                g["c"] = pt(a.Center);
                                g["r"] = a.Radius;
                                g["normal"] = nrm(a.Normal);
                                // Angles are converted from radians to degrees, e.g. π/2 gives 90.
                                g["start_deg"] = a.StartAngle * 180.0 / System.Math.PI;
                                g["end_deg"] = a.EndAngle * 180.0 / System.Math.PI;
                                cost = 1;
                                break;
                            case BlockReference ins:
                                g["kind"] = "insert";
                                {
                                    // The insert's block name comes from its block definition
                                    // record, opened read-only in the same transaction.
                                    BlockTableRecord def = (BlockTableRecord)tr.GetObject(ins.BlockTableRecord, OpenMode.ForRead);
                                    g["name"] = def.Name;
                                }
                                g["pt"] = pt(ins.Position);
                                g["rot_deg"] = ins.Rotation * 180.0 / System.Math.PI;
                                g["scale"] = new JArray() { ins.ScaleFactors.X, ins.ScaleFactors.Y, ins.ScaleFactors.Z };
                                // The full block transform is emitted as a flat 16-element array
                                // so consumers need not rebuild it from position, rotation and
                                // scale.
                                g["transform"] = new JArray(ins.BlockTransform.ToArray());
                                g["normal"] = nrm(ins.Normal);
                                cost = 1;
                                break;
                            case DBText t:
                                g["kind"] = "text";
                                g["pt"] = pt(t.Position);
                                g["text"] = t.TextString;
                                g["height"] = t.Height;
                                g["rot_deg"] = t.Rotation * 180.0 / System.Math.PI;
                                g["normal"] = nrm(t.Normal);
                                g["hmode"] = t.HorizontalMode.ToString();
                                g["vmode"] = t.VerticalMode.ToString();
                                // The alignment point is emitted only when the justification is
                                // not the default left/baseline, when it is the point the text is
                                // placed by.
                                if (t.HorizontalMode != TextHorizontalMode.TextLeft || t.VerticalMode != TextVerticalMode.TextBase)
                                    g["align_pt"] = pt(t.AlignmentPoint);
                                cost = 1;
                                break;
                            case MText m:
                                // MText shares the "text" kind with DBText but carries "attach"
                                // and "width" instead of hmode/vmode, which tells the two apart.
                                g["kind"] = "text";
                                g["pt"] = pt(m.Location);
                                g["text"] = m.Text;
                                g["height"] = m.TextHeight;
                                g["rot_deg"] = m.Rotation * 180.0 / System.Math.PI;
                                g["normal"] = nrm(m.Normal);
                                g["attach"] = m.Attachment.ToString();
                                g["width"] = m.Width;
                                cost = 1;
                                break;
                            // Other entity types are reduced to a bounding box costing two points;
                            // if extents throw, the entity is still emitted without a bbox at zero
                            // cost.
                            default:
                                g["kind"] = "other";
                                try
                                {
                                    Extents3d ext = e.GeometricExtents;
                                    g["bbox"] = new JObject { ["min"] = pt(ext.MinPoint), ["max"] = pt(ext.MaxPoint) };
                                    cost = 2;
                                }
                                catch { }
                                break;
                        }
                        // This check catches fixed-cost kinds; for example a Line with remain 1
                        // costs 2 and ends the dump here.
                        if (cost > remain) { truncated = true; continue; }
                        entities.Add(g);
                        pointsUsed += cost;
                    }
                    catch (System.Exception)
                    {
                        // The failed entity is neither added nor charged, but it was already
                        // counted in total if it got that far.
                        errors++; // per-entity isolation: skip the bad object
                    }
                }
            }
            return new JObject
            {
                ["entities"] = entities, ["count"] = entities.Count,
                ["total"] = total, ["truncated"] = truncated, ["errors"] = errors,
            };
        }

        /// <summary>
        /// Returns {details, count, errors}; count equals the number of parsed handles because each
        /// one adds exactly one entry.
        /// </summary>
        static object EntityDetails(JArray handles)
        {
            IReadOnlyList<string> parsedHandles = EntityDetailsRequest.Parse(handles);
            JArray details = new JArray();
            int errors = 0;
            foreach (string handle in parsedHandles)
            {
                // A failure, including an InvalidCastException if EntityDetail returns something
                // other than a JObject, is recorded as {handle, error} in the same position,
                // keeping details in input order.
                try { details.Add((JObject)EntityDetail(handle)); }
                catch (System.Exception ex) { details.Add(new JObject { ["handle"] = handle, ["error"] = ex.Message }); errors++; }
            }
            return new JObject { ["details"] = details, ["count"] = details.Count, ["errors"] = errors };
        }
    }
}
