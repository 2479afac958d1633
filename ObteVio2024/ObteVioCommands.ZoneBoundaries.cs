/*
 * Draws and erases a colored outline around an electrical zone's panels, and provides a command
 * that assigns picked panels to a height zone. Drawing erases the previous outline first. It then
 * collects the bounding-box corners of each panel, takes their convex hull, pushes it outward and
 * adds a closed dashed polyline and a name label in model space. The handles of those two entities
 * are stored in the zone so the next erase can find them. The command reads the zone name the
 * palette left pending, lets the user pick a reference panel for the layer and size filter, and
 * moves the selected handles into that zone. It then saves the drawing properties and refreshes
 * the palette.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Palette;
using ObteVio.Palette.Steps;
using ObteVio.Utilities;
using Test1.Telemetry;
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.Linq;
using TelemetryClient = Test1.Telemetry.Telemetry;

namespace ObteVio
{
    public partial class ObteVioCommands
    {
        /// <summary>
        /// Asks for points one at a time until the prompt returns something other than a point;
        /// after the first point, each prompt rubber-bands from the last point entered. Only when
        /// Enter ends the loop with at least minimumPoints points are they passed to select, whose
        /// result is returned; cancel or too few points gives null.
        /// </summary>
        private static PromptSelectionResult SelectByPointCollection(
            Editor ed, string firstPrompt, string nextPrompt, int minimumPoints,
            Func<Point3dCollection, PromptSelectionResult> select)
        {
            Point3dCollection ptCol = new Point3dCollection();
            PromptPointResult ppr;
            while (true)
            {
                // Enter is allowed only once enough points exist, so with minimumPoints 3 the
                // first two prompts do not accept an empty reply.
                PromptPointOptions ppo = new PromptPointOptions(ptCol.Count == 0 ? firstPrompt : nextPrompt)
                {
                    AllowNone = ptCol.Count >= minimumPoints
                };
                if (ptCol.Count > 0)
                {
                    ppo.UseBasePoint = true;
                    ppo.BasePoint = ptCol[ptCol.Count - 1];
                }
                ppr = ed.GetPoint(ppo);
                if (ppr.Status != PromptStatus.OK) break;
                ptCol.Add(ppr.Value);
            }
            // PromptStatus.None means the user pressed Enter; Cancel or any other status falls
            // through to null.
            if (ppr.Status == PromptStatus.None && ptCol.Count >= minimumPoints)
                return select(ptCol);
            return null;
        }

        // ── Electrical zone boundary drawing ───────────────────────────────

        /// <summary>
        /// Draws (or redraws) a colored convex-hull boundary polyline around an electrical zone's panels.
        /// </summary>
        internal static void DrawElectricalZoneBoundary(Database db, ElectricalZone zone)
        {
            try
            {
                // Erasing first also clears BoundaryHandle, so a zone with no panels ends up with
                // no outline and no stored handles.
                EraseElectricalZoneBoundary(db, zone);

                if (zone.PanelHandles == null || zone.PanelHandles.Count == 0)
                    return;

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var allCorners = new List<Point2d>();
                    // Composite handles that share a root entity add that entity's extents once;
                    // plain handles are not de-duplicated.
                    var seenRootHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    foreach (var handle in zone.PanelHandles)
                    {
                        if (string.IsNullOrEmpty(handle)) continue;

                        string effectiveHandle = handle;
                        if (HandleResolver.IsCompositeHandle(handle))
                        {
                            effectiveHandle = HandleResolver.GetRootHandle(handle);
                            if (!seenRootHandles.Add(effectiveHandle))
                                continue;
                        }

                        var id = HandleResolver.GetObjectIdFromHandle(db, effectiveHandle);
                        if (id.IsNull || id.IsErased) continue;

                        var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (ent == null) continue;

                        // Each entity adds the four XY corners of its axis-aligned extents; Z is
                        // dropped because the outline is a 2D polyline.
                        Extents3d ext = ent.GeometricExtents;
                        allCorners.Add(new Point2d(ext.MinPoint.X, ext.MinPoint.Y));
                        allCorners.Add(new Point2d(ext.MaxPoint.X, ext.MinPoint.Y));
                        allCorners.Add(new Point2d(ext.MaxPoint.X, ext.MaxPoint.Y));
                        allCorners.Add(new Point2d(ext.MinPoint.X, ext.MaxPoint.Y));
                    }

                    // Every resolved entity adds four corners, so fewer than three means none
                    // resolved; the commit just ends the read-only transaction.
                    if (allCorners.Count < 3)
                    {
                        tr.Commit();
                        return;
                    }

                    List<Point2d> hull = ConvexHull2D(allCorners);

                    // The hull can have fewer than three points when all corners are collinear,
                    // for example a single entity with zero-width extents.
                    if (hull.Count < 3)
                    {
                        tr.Commit();
                        return;
                    }

                    // The margin is 2% of the larger span of the corners, with a floor of 0.5:
                    // spans of 200 by 50 give 4, a span of 10 gives 0.2 and is raised to 0.5.
                    double spanX_ = allCorners.Max(p => p.X) - allCorners.Min(p => p.X);
                    double spanY_ = allCorners.Max(p => p.Y) - allCorners.Min(p => p.Y);
                    double offset = Math.Max(spanX_, spanY_) * 0.02;
                    if (offset < 0.5) offset = 0.5;

                    // Moves every hull edge outward by the margin so the outline clears the panel
                    // edges.
                    hull = OffsetHull(hull, offset);

                    string boundaryLayer = DesignProfileManager.ResolveLayerName(db, ElecBoundaryLayerName);

                    var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    // A missing boundary layer is created with default properties inside the same
                    // transaction.
                    if (!lt.Has(boundaryLayer))
                    {
                        lt.UpgradeOpen();
                        var newLayer = new LayerTableRecord { Name = boundaryLayer };
                        lt.Add(newLayer);
                        tr.AddNewlyCreatedDBObject(newLayer, true);
                    }

                    var ltt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                    ObjectId dashedType = ObjectId.Null;
                    // If DASHED is not in the drawing it is loaded from acad.lin; a failed load is
                    // ignored and the polyline keeps its layer's linetype.
                    if (ltt.Has("DASHED"))
                    {
                        dashedType = ltt["DASHED"];
                    }
                    else
                    {
                        try
                        {
                            db.LoadLineTypeFile("DASHED", "acad.lin");
                            ltt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                            if (ltt.Has("DASHED")) dashedType = ltt["DASHED"];
                        }
                        catch { }
                    }

                    var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    // Model space is opened for write because both the outline and the label are
                    // appended to it.
                    var btr = (BlockTableRecord)tr.GetObject(
                        bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                    var poly = new Polyline(hull.Count);
                    for (int i = 0; i < hull.Count; i++)
                        poly.AddVertexAt(i, hull[i], 0, 0, 0);
                    poly.Closed = true;
                    poly.Layer = boundaryLayer;
                    poly.ColorIndex = zone.ColorIndex;
                    poly.LineWeight = LineWeight.LineWeight050;
                    if (!dashedType.IsNull)
                        poly.LinetypeId = dashedType;

                    btr.AppendEntity(poly);
                    tr.AddNewlyCreatedDBObject(poly, true);

                    // Stores the polyline handle as uppercase hex; the label handle is appended
                    // after a '|' further down, the format EraseElectricalZoneBoundary splits and
                    // parses.
                    zone.BoundaryHandle = poly.Handle.ToString().ToUpper();

                    // The label sits at the hull's leftmost X, half a margin above its top, and is
                    // 1.5 margins tall: a margin of 4 puts it 2 units above with height 6.
                    double labelX = hull.Min(p => p.X);
                    double labelY = hull.Max(p => p.Y) + offset * 0.5;
                    var label = new DBText();
                    label.Position = new Point3d(labelX, labelY, 0);
                    label.TextString = zone.Name;
                    label.Height = offset * 1.5;
                    label.Layer = boundaryLayer;
                    label.ColorIndex = zone.ColorIndex;
                    btr.AppendEntity(label);
                    tr.AddNewlyCreatedDBObject(label, true);

                    zone.BoundaryHandle += "|" + label.Handle.ToString().ToUpper();

                    tr.Commit();
                }
            }
            catch { }
        }

        internal static void EraseElectricalZoneBoundary(Database db, ElectricalZone zone)
        {
            // An empty BoundaryHandle means nothing was drawn, so there is nothing to erase.
            if (string.IsNullOrEmpty(zone.BoundaryHandle)) return;
            try
            {
                // Each '|'-separated part is read as a hexadecimal handle; handles that no longer
                // resolve or are already erased are skipped.
                string[] handles = zone.BoundaryHandle.Split('|');
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    foreach (string h in handles)
                    {
                        if (string.IsNullOrEmpty(h)) continue;
                        Handle handle = new Handle(long.Parse(h,
                            System.Globalization.NumberStyles.HexNumber));
                        ObjectId id;
                        if (!db.TryGetObjectId(handle, out id)) continue;
                        if (id.IsNull || id.IsErased) continue;
                        var ent = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                        ent?.Erase();
                    }
                    tr.Commit();
                }
            }
            catch { }
            // The stored handles are cleared even when the erase fails, so the next draw starts
            // with an empty BoundaryHandle.
            zone.BoundaryHandle = "";
        }

        /// <summary>
        /// Monotone-chain convex hull.
        /// </summary>
        internal static List<Point2d> ConvexHull2D(List<Point2d> pts)
        {
            // Duplicate points are removed and the rest sorted by X then Y, which the two sweeps
            // below rely on.
            var sorted = pts.Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
            int n = sorted.Count;
            // Zero or one distinct point is returned as the hull unchanged.
            if (n <= 1) return sorted;

            var hull = new List<Point2d>(n * 2);

            // The lower hull is built left to right; a point is popped whenever the last turn is
            // not strictly left (Cross <= 0), so collinear points are dropped and the result runs
            // counterclockwise.
            foreach (var p in sorted)
            {
                while (hull.Count >= 2 &&
                       Cross(hull[hull.Count - 2], hull[hull.Count - 1], p) <= 0)
                    hull.RemoveAt(hull.Count - 1);
                hull.Add(p);
            }

            // lowerCount stops the upper sweep from popping points that belong to the finished
            // lower hull.
            int lowerCount = hull.Count + 1;
            // The upper hull is built right to left starting at n-2, because the last sorted point
            // already ends the lower hull.
            for (int i = n - 2; i >= 0; i--)
            {
                while (hull.Count >= lowerCount &&
                       Cross(hull[hull.Count - 2], hull[hull.Count - 1], sorted[i]) <= 0)
                    hull.RemoveAt(hull.Count - 1);
                hull.Add(sorted[i]);
            }

            // The last point added is the first sorted point again, so it is removed to leave each
            // vertex once; a unit square comes out as (0,0),(1,0),(1,1),(0,1).
            hull.RemoveAt(hull.Count - 1);
            return hull;
        }

        private static double Cross(Point2d O, Point2d A, Point2d B)
        {
            // The z component of the cross product of OA and OB: positive for a left turn from O
            // through A to B, zero when collinear.
            return (A.X - O.X) * (B.Y - O.Y) - (A.Y - O.Y) * (B.X - O.X);
        }

        /// <summary>
        /// Offsets a convex hull outward by the given distance.
        /// </summary>
        private static List<Point2d> OffsetHull(List<Point2d> hull, double dist)
        {
            // Assumes a counterclockwise hull, as ConvexHull2D returns; with fewer than three
            // points there is no polygon to offset.
            int n = hull.Count;
            if (n < 3) return hull;

            var lines = new List<(Point2d A, Point2d B)>(n);
            for (int i = 0; i < n; i++)
            {
                Point2d a = hull[i];
                Point2d b = hull[(i + 1) % n];
                // The normal (ey, -ex) points to the right of the edge, which is outward for a
                // counterclockwise polygon: edge (0,0)→(1,0) with dist 2 moves to y = -2.
                double ex = b.X - a.X, ey = b.Y - a.Y;
                double len = Math.Sqrt(ex * ex + ey * ey);
                // A zero-length edge has no direction, so it is kept in place unshifted.
                if (len < 1e-12) { lines.Add((a, b)); continue; }
                double ox = ey / len * dist, oy = -ex / len * dist;
                lines.Add((new Point2d(a.X + ox, a.Y + oy),
                           new Point2d(b.X + ox, b.Y + oy)));
            }

            var result = new List<Point2d>(n);
            // Each new vertex is where shifted edge i meets shifted edge i+1, so result[i]
            // replaces hull[i+1]; parallel neighbours fall back to the original, unshifted vertex.
            for (int i = 0; i < n; i++)
            {
                var l1 = lines[i];
                var l2 = lines[(i + 1) % n];
                var pt = LineIntersect(l1.A, l1.B, l2.A, l2.B);
                if (pt.HasValue)
                    result.Add(pt.Value);
                else
                    result.Add(hull[(i + 1) % n]);
            }
            return result;
        }

        private static Point2d? LineIntersect(Point2d a1, Point2d a2, Point2d b1, Point2d b2)
        {
            // Intersects the two infinite lines through the point pairs, using the parameter t
            // along the first line; a near-zero denominator means parallel lines and returns null.
            double dx1 = a2.X - a1.X, dy1 = a2.Y - a1.Y;
            double dx2 = b2.X - b1.X, dy2 = b2.Y - b1.Y;
            double denom = dx1 * dy2 - dy1 * dx2;
            if (Math.Abs(denom) < 1e-12) return null;
            double t = ((b1.X - a1.X) * dy2 - (b1.Y - a1.Y) * dx2) / denom;
            return new Point2d(a1.X + t * dx1, a1.Y + t * dy1);
        }

        // ═══ HEIGHT ZONE PICK HANDLER ═════════════════════════════════════

        [CommandMethod("ObteVio", "LEAFZONEASSIGNPANELHEIGHT", "LEAFZONEASSIGNPANELHEIGHT", CommandFlags.Modal)]
        public void LeafZoneAssignPanelHeight()
        {
            // The command scope and start event are recorded before any checks, so early returns
            // are still counted.
            using (TelemetryClient.BeginCommandScope("LEAFZONEASSIGNPANELHEIGHT"))
            {
                TelemetryClient.TrackEvent("LEAFZONEASSIGNPANELHEIGHT");
            // The palette sets the pending zone name before running this command; without it the
            // command does nothing.
            string zoneName = ZonesStepPanel.PendingElevationZoneName;
            if (string.IsNullOrEmpty(zoneName)) return;

            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                var db = doc.Database;
                var ed = doc.Editor;

                DrawingProperties dp;
                List<ElevationZone> elevationZones;
                ElevationZone zone;

                // The drawing properties are read under a document lock, and the command stops if
                // the named zone is not found (name compared ignoring case).
                using (doc.LockDocument())
                {
                    dp = new DrawingProperties();
                    elevationZones = dp.Default.ElevationZones;
                    if (elevationZones == null) return;
                    zone = elevationZones.FirstOrDefault(
                        z => string.Equals(z.Name, zoneName, StringComparison.OrdinalIgnoreCase));
                    if (zone == null) return;
                }

                string moduleLayer = ObteVio.Properties.Settings.Default.ModuleLayer;
                // With no saved panel layer the layer filter falls back to "*", which matches any
                // layer.
                if (string.IsNullOrEmpty(moduleLayer)) moduleLayer = "*";

                PromptEntityOptions peo = new PromptEntityOptions(
                    $"\nSelect a panel/block on the desired layer or Enter to use [{moduleLayer}]: ");
                peo.SetRejectMessage("\nInvalid selection");
                peo.AddAllowedClass(typeof(Entity), false);
                peo.AllowNone = true;

                // Picking an entity takes its layer, saves it as the new default and builds a size
                // signature used to filter the selection; Enter keeps the saved layer with no size
                // filter, and cancel ends the command.
                PromptEntityResult peoRes = ed.GetEntity(peo);
                EntitySignature referenceSig = null;
                if (peoRes.Status == PromptStatus.OK)
                {
                    using (doc.LockDocument())
                    {
                        using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
                        {
                            Entity picked = tr.GetObject(peoRes.ObjectId, OpenMode.ForRead) as Entity;
                                if (picked != null)
                                {
                                    moduleLayer = picked.Layer;
                                    ObteVio.Properties.Settings.Default.ModuleLayer = moduleLayer;
                                    ObteVio.Properties.Settings.Default.Save();
                                    ed.WriteMessage($"\nPanel layer set to: \"{moduleLayer}\"");

                                referenceSig = EntitySignature.From(tr, peoRes.ObjectId);
                                if (referenceSig != null)
                                    ed.WriteMessage($"\nFiltering selection to rectangles matching size \"{referenceSig.SizeKey}\".");
                            }
                            tr.Commit();
                        }
                    }
                }
                else if (peoRes.Status != PromptStatus.None)
                {
                    return;
                }

                // Only block references and lightweight polylines on exactly the chosen layer can
                // be selected.
                var filter = new SelectionFilter(new[]
                {
                    new TypedValue((int)DxfCode.Start, "INSERT,LWPOLYLINE"),
                    new TypedValue((int)DxfCode.LayerName, ExactLayerPattern(moduleLayer))
                });

                var selResult = GetSelectionWithCommandLineMethods(ed, $"\nSelect panels on layer \"{moduleLayer}\" to assign to height zone \"{zoneName}\":", filter);
                if (selResult == null || selResult.Status != PromptStatus.OK || selResult.Value == null)
                    return;

                // The active document is fetched again after the interactive selection before the
                // database is written.
                doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                db = doc.Database;

                int skipped = 0;
                using (doc.LockDocument())
                {
                    using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        foreach (var id in selResult.Value.GetObjectIds())
                        {
                            // Each entity is opened for write because it is recolored to the zone
                            // color.
                            var picked = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                            if (picked == null) continue;

                            // With a reference signature, entities of a different size are counted
                            // as skipped and left unchanged.
                            if (referenceSig != null && !referenceSig.Matches(tr, picked))
                            {
                                skipped++;
                                continue;
                            }

                            var blockRef = picked as BlockReference;
                            List<string> panelHandles = new List<string>();

                            if (blockRef != null)
                            {
                                // A block reference contributes the panel handles found inside it;
                                // if there are none, the block's own handle is used.
                                List<string> innerHandles = HandleResolver.ExtractPanelHandlesFromBlock(tr, blockRef);
                                if (innerHandles.Count > 0)
                                    panelHandles.AddRange(innerHandles);
                                else
                                    panelHandles.Add(picked.Handle.ToString().ToUpper());
                            }
                            else
                            {
                                panelHandles.Add(picked.Handle.ToString().ToUpper());
                            }

                            foreach (var handleStr in panelHandles)
                            {
                                // Each handle is first removed from every height zone, the target
                                // included, and then added to the target once, so a panel belongs
                                // to at most one zone.
                                foreach (var z in elevationZones)
                                    z.PanelHandles.Remove(handleStr);

                                if (!zone.PanelHandles.Contains(handleStr))
                                    zone.PanelHandles.Add(handleStr);
                            }

                            picked.ColorIndex = zone.ColorIndex;
                        }
                        tr.Commit();
                    }

                // The updated zone list is written back and saved only after the transaction has
                // committed.
                dp.Default.ElevationZones = elevationZones;
                dp.Save();

                    ed.WriteMessage($"\n{zone.PanelHandles.Count} panel(s) now assigned to height zone \"{zoneName}\".");
                    if (skipped > 0)
                        ed.WriteMessage($"\n{skipped} entity/entities skipped (did not match reference signature).");
                }

                ed.Regen();

                // The pending name is cleared after a completed assignment.
                ZonesStepPanel.PendingElevationZoneName = null;
                if (LeafPaletteSet.PanelControl != null)
                {
                    // The refresh is posted with BeginInvoke to the palette control's thread and
                    // runs only if the zones step is the current step.
                    LeafPaletteSet.PanelControl.BeginInvoke(new Action(() =>
                    {
                        var pc = PaletteController.Instance;
                        if (pc.CurrentStepIndex == 0 && pc.Steps.Count > 0
                            && pc.Steps[0] is ZonesStepPanel zp)
                        {
                            zp.RefreshFromDrawingProperties();
                        }
                    }));
                }
            }
            catch (Exception ex)
            {
                // Any failure is reported on the command line and recorded as a failed run in
                // telemetry.
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                doc?.Editor.WriteMessage($"\nError assigning panels to height zone: {ex.Message}");
                TelemetryClient.TrackEvent("LEAFZONEASSIGNPANELHEIGHT", new Dictionary<string, string> { { "command_status", "Failed" } });
            }
        }
        }
    }
}
