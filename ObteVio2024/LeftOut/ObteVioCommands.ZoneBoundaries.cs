/*
 * Draws a dashed outline and a name label around the panels of an electrical zone, and assigns
 * selected panels to an elevation zone. DrawElectricalZoneBoundary first erases any earlier
 * outline through the handles stored in zone.BoundaryHandle. It then collects the bounding-box
 * corners of the zone's panel entities, passes them through ConvexHull2D and OffsetHull, adds the
 * resulting polyline and a text label to model space, and records both handles so
 * EraseElectricalZoneBoundary can remove them later. The LEAFZONEASSIGNPANELHEIGHT command reads
 * the zone name left pending by the palette, can take a layer and size signature from a sampled
 * entity, and moves the selected panels' handles into the target zone. It then recolors those
 * panels, saves the drawing properties and refreshes the palette on its UI thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Core;
using ObteVio.Palette;
using ObteVio.Palette.Steps;

#pragma warning disable CS0618, SYSLIB1045

using AcBlockReference = Autodesk.AutoCAD.DatabaseServices.BlockReference;
using AcPoint3d = Autodesk.AutoCAD.Geometry.Point3d;
using AcPoint2d = Autodesk.AutoCAD.Geometry.Point2d;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace ObteVio
{
    public partial class ObteVioCommands
    {
        // ============================================================
        // Per-zone electrical boundary enveloping
        // Builds a 2D convex hull around the panels assigned to a single
        // ElectricalZone and draws it as a closed LWPOLYLINE on the
        // resolved boundary layer. Color matches zone.ColorIndex
        // so the boundary visually pairs with the panel highlights.
        // ============================================================

        // Helper: collects picked points until the user stops picking, then runs the selection with them.
        private static PromptSelectionResult SelectByPointCollection(
            Editor ed,
            string firstPrompt,
            string nextPrompt,
            int minimumPoints,
            Func<Point3dCollection, PromptSelectionResult> select)
        {
            // The picked points collect here in pick order and are handed to the select callback
            // unchanged.
            var pts = new Point3dCollection();

            PromptPointOptions ppo;
            PromptPointResult ppr;

            // The loop stops on the first status that is not OK, whether the user ends with Enter
            // or cancels.
            while (true)
            {
                // AllowNone becomes true only once minimumPoints points exist, so an Enter that
                // ends the loop with status None is accepted only from that point on.
                ppo = new PromptPointOptions(pts.Count == 0 ? firstPrompt : nextPrompt)
                {
                    AllowNone = pts.Count >= minimumPoints
                };

                // After the first pick, the last point is used as the base point so the prompt
                // rubber-bands from it.
                if (pts.Count > 0)
                {
                    ppo.UseBasePoint = true;
                    ppo.BasePoint = pts[pts.Count - 1];
                }

                ppr = ed.GetPoint(ppo);

                if (ppr.Status != PromptStatus.OK)
                    break;

                pts.Add(ppr.Value);
            }

            // The selection runs only when the loop ended with None and enough points were
            // collected. For example, with minimumPoints 3, two picks followed by Esc return null,
            // so callers must handle a null result.
            if (ppr.Status == PromptStatus.None && pts.Count >= minimumPoints)
            {
                return select(pts);
            }

            return null;
        }

        /// <summary>
        /// Erases any existing boundary entities for this zone and creates a fresh convex hull boundary.
        /// </summary>
        internal static void DrawElectricalZoneBoundary(Database db, ElectricalZone zone)
        {
            // Every failure in this method is swallowed by the empty catch, so a caller cannot
            // tell whether a boundary was drawn.
            try
            {
                // Remove previous boundary entities first
                EraseElectricalZoneBoundary(db, zone);

                // Need panels with known positions to compute a meaningful hull.
                if (zone.PanelHandles == null || zone.PanelHandles.Count == 0) return;

                // One transaction both reads the panel entities and writes the new polyline and
                // label.
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // Collect corners of panel bounding boxes as candidate hull points.
                    var pts2d = new System.Collections.Generic.List<AcPoint2d>();
                    // Several composite handles can share one root block, and this set keeps that
                    // block's corners from being added more than once. Plain handles are not
                    // tracked here, but any repeated corners are removed later by Distinct in
                    // ConvexHull2D.
                    var seenRoots = new System.Collections.Generic.HashSet<string>(
                        StringComparer.OrdinalIgnoreCase);

                    foreach (string handle in zone.PanelHandles)
                    {
                        // Null or empty entries in PanelHandles are ignored.
                        if (string.IsNullOrEmpty(handle)) continue;

                        // Composite handle: "ROOT|SUB" → boundary uses the root block only
                        string rootHandle = handle;
                        if (HandleResolver.IsCompositeHandle(handle))
                        {
                            rootHandle = HandleResolver.GetRootHandle(handle);
                            // Add returns false for a root already seen, so the later sub-panels
                            // of the same block are skipped.
                            if (!seenRoots.Add(rootHandle)) continue;
                        }

                        ObjectId id = HandleResolver.GetObjectIdFromHandle(db, rootHandle);
                        // Handles that no longer resolve, or that point to erased objects,
                        // contribute no points.
                        if (id.IsNull || id.IsErased) continue;

                        Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (ent == null) continue;

                        // The extents are taken in world coordinates and Z is dropped, so the hull
                        // is the plan-view outline.
                        Extents3d ext = ent.GeometricExtents;

                        // Add bounding box corners as hull candidates
                        pts2d.Add(new AcPoint2d(ext.MinPoint.X, ext.MinPoint.Y));
                        // Each resolved entity adds exactly four corners, going counterclockwise
                        // from the minimum corner.
                        pts2d.Add(new AcPoint2d(ext.MaxPoint.X, ext.MinPoint.Y));
                        pts2d.Add(new AcPoint2d(ext.MaxPoint.X, ext.MaxPoint.Y));
                        pts2d.Add(new AcPoint2d(ext.MinPoint.X, ext.MaxPoint.Y));
                    }

                    // Because points come in groups of four, a count below 3 means no panel
                    // resolved. The transaction is still committed so that it ends cleanly.
                    if (pts2d.Count < 3) { tr.Commit(); return; }

                    // Compute convex hull
                    var hull = ConvexHull2D(pts2d);
                    // A hull of fewer than 3 points happens when all corners are collinear or
                    // coincide, for example panels whose extents have zero width.
                    if (hull.Count < 3) { tr.Commit(); return; }

                    // Offset outward by 2% of zone size to give visual breathing room
                    double spanX = hull.Max(p => p.X) - hull.Min(p => p.X);
                    double spanY = hull.Max(p => p.Y) - hull.Min(p => p.Y);
                    // The offset is 2% of the larger span. For example, spans of 200 by 50 give an
                    // offset of 4, while a span of 10 gives 0.2, which the next line raises to
                    // 0.5.
                    double offset = Math.Max(spanX, spanY) * 0.02;
                    if (offset < 0.5) offset = 0.5; // minimum 0.5 unit offset
                    hull = OffsetHull(hull, offset);

                    // Resolve/create boundary layer
                    string layerName = DesignProfileManager.ResolveLayerName(db, ElecBoundaryLayerName);
                    // If the resolved layer is missing, it is created. The table is opened for
                    // read and upgraded only when a layer has to be added.
                    var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    if (!lt.Has(layerName))
                    {
                        lt.UpgradeOpen();
                        var newLayer = new LayerTableRecord { Name = layerName };
                        lt.Add(newLayer);
                        tr.AddNewlyCreatedDBObject(newLayer, true);
                    }

                    // Set linetype to "DASHED" if available, else keep Continuous
                    var ltt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                    // DASHED stays ObjectId.Null if it is neither present nor loadable from
                    // acad.lin. Load errors are swallowed, and the polyline then keeps its layer's
                    // linetype.
                    ObjectId dashedId = ObjectId.Null;
                    if (ltt.Has("DASHED")) dashedId = ltt["DASHED"];
                    else
                    {
                        // After the load, the linetype table is fetched again before the lookup is
                        // retried.
                        try { db.LoadLineTypeFile("DASHED", "acad.lin"); ltt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead); if (ltt.Has("DASHED")) dashedId = ltt["DASHED"]; }
                        catch { }
                    }

                    BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    // Model space is opened for write because the polyline and the label are both
                    // appended to it.
                    BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                        bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                    // Create closed LWPOLYLINE for the hull boundary
                    var poly = new Polyline(hull.Count);
                    // Vertices follow the counterclockwise order from OffsetHull. A bulge of 0
                    // gives straight segments, and Closed adds the closing edge back to the first
                    // vertex.
                    for (int i = 0; i < hull.Count; i++)
                        poly.AddVertexAt(i, hull[i], 0.0, 0.0, 0.0);
                    poly.Closed = true;
                    poly.Layer = layerName;
                    poly.ColorIndex = zone.ColorIndex;
                    poly.LineWeight = LineWeight.LineWeight050;
                    if (!dashedId.IsNull) poly.LinetypeId = dashedId;
                    ms.AppendEntity(poly);
                    tr.AddNewlyCreatedDBObject(poly, true);

                    // Store handle so the boundary can be erased later
                    zone.BoundaryHandle = poly.Handle.ToString().ToUpper();

                    // Add zone name label at the top-left of the hull
                    double labelX = hull.Min(p => p.X);
                    // The label sits at the hull's minimum X, half an offset above its top, with a
                    // height of 1.5 times the offset. For example, an offset of 4 places the text
                    // 2 units above the top with a height of 6.
                    double labelY = hull.Max(p => p.Y) + offset * 0.5; // just outside top edge
                    var label = new DBText();
                    label.Position = new AcPoint3d(labelX, labelY, 0.0);
                    label.TextString = zone.Name;
                    label.Height = offset * 1.5;
                    label.Layer = layerName;
                    label.ColorIndex = zone.ColorIndex;
                    ms.AppendEntity(label);
                    tr.AddNewlyCreatedDBObject(label, true);

                    // Append label handle to the pipe-delimited handle string
                    zone.BoundaryHandle += "|" + label.Handle.ToString().ToUpper();

                    // The stored handles refer to committed objects only once this commit
                    // succeeds. If anything throws before it, the transaction is disposed without
                    // commit and no boundary is kept.
                    tr.Commit();
                }
            }
            catch
            {
                // Non-fatal — boundary drawing failure should not block panel assignment
            }
        }

        /// <summary>Deletes boundary entities by stored handles and clears the handle.</summary>
        internal static void EraseElectricalZoneBoundary(Database db, ElectricalZone zone)
        {
            // When no boundary has been recorded, the method returns without starting a
            // transaction.
            if (string.IsNullOrEmpty(zone.BoundaryHandle)) return;
            try
            {
                // Boundary and label handles are stored pipe-delimited
                string[] handles = zone.BoundaryHandle.Split('|');
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    foreach (string h in handles)
                    {
                        // Empty pieces, such as those from a leading or doubled separator, are
                        // skipped.
                        if (string.IsNullOrEmpty(h)) continue;
                        var handle = new Autodesk.AutoCAD.DatabaseServices.Handle(
                            long.Parse(h, System.Globalization.NumberStyles.HexNumber));
                        // TryGetObjectId returns false for handles unknown to this database, and
                        // those handles are ignored.
                        if (db.TryGetObjectId(handle, out var id) && !id.IsNull && !id.IsErased)
                        {
                            var ent = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                            ent?.Erase();
                        }
                    }
                    tr.Commit();
                }
            }
            catch { }
            // The stored handle is cleared even when the erasure failed, so the method never
            // retries the same handles.
            zone.BoundaryHandle = "";
        }

        // ── GEOMETRIC HELPERS ─────────────────────────────────────────────

        /// <summary>Andrew's monotone chain convex hull — O(n log n).</summary>
        internal static System.Collections.Generic.List<AcPoint2d> ConvexHull2D(
            System.Collections.Generic.List<AcPoint2d> pts)
        {
            // Points are sorted by X and then Y, and duplicates are removed, including corners
            // shared by adjacent panels.
            var p = pts.OrderBy(q => q.X).ThenBy(q => q.Y).Distinct().ToList();
            // Zero or one distinct point is returned as it is, without building a hull.
            if (p.Count <= 1) return p;

            // The capacity covers both passes, which together can push up to twice the number of
            // points.
            var hull = new System.Collections.Generic.List<AcPoint2d>(p.Count * 2);

            // Lower hull
            foreach (var pt in p)
            {
                // Points are popped while the last turn is not strictly counterclockwise. Because
                // the test is <= 0, collinear points are dropped too, so the hull keeps only true
                // corners.
                while (hull.Count >= 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], pt) <= 0)
                    hull.RemoveAt(hull.Count - 1);
                hull.Add(pt);
            }

            // Upper hull
            int lb = hull.Count + 1;
            // The upper pass walks back from the second-to-last point, because the last point
            // already ends the lower hull.
            for (int i = p.Count - 2; i >= 0; i--)
            {
                while (hull.Count >= lb && Cross(hull[hull.Count - 2], hull[hull.Count - 1], p[i]) <= 0)
                    hull.RemoveAt(hull.Count - 1);
                hull.Add(p[i]);
            }

            // The upper pass ends on the first point again, so that duplicate is removed. For
            // example, (0,0),(1,0),(2,0),(2,1),(0,1) yields (0,0),(2,0),(2,1),(0,1) in
            // counterclockwise order.
            hull.RemoveAt(hull.Count - 1);
            return hull;
        }

        // 2D cross product of OA × OB (positive = CCW turn)
        private static double Cross(AcPoint2d O, AcPoint2d A, AcPoint2d B)
            => (A.X - O.X) * (B.Y - O.Y) - (A.Y - O.Y) * (B.X - O.X);

        /// <summary>
        /// Offsets each edge of a convex hull outward by <paramref name="dist"/>.
        /// Uses per-edge normal offset + line intersection to produce a clean outset hull.
        /// </summary>
        private static System.Collections.Generic.List<AcPoint2d> OffsetHull(
            System.Collections.Generic.List<AcPoint2d> hull, double dist)
        {
            // Each edge runs from hull[i] to hull[i+1], with the last edge wrapping around to
            // index 0.
            int n = hull.Count;
            if (n < 3) return hull;

            // For each edge (i→i+1), compute the offset line (2 points)
            var offPts = new System.Collections.Generic.List<(AcPoint2d A, AcPoint2d B)>(n);
            for (int i = 0; i < n; i++)
            {
                var p0 = hull[i];
                var p1 = hull[(i + 1) % n];
                double dx = p1.X - p0.X, dy = p1.Y - p0.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                // A zero-length edge is kept unshifted so that offPts stays aligned with the edge
                // indices.
                if (len < 1e-12) { offPts.Add((p0, p1)); continue; }
                // Right-hand normal (outward for CCW winding)
                double nx = dy / len * dist, ny = -dx / len * dist;
                offPts.Add((new AcPoint2d(p0.X + nx, p0.Y + ny),
                            new AcPoint2d(p1.X + nx, p1.Y + ny)));
            }

            // Intersect consecutive offset lines to produce the new hull vertices
            var result = new System.Collections.Generic.List<AcPoint2d>(n);
            // Result i is where offset edges i and i+1 meet, so it corresponds to hull[i+1] and
            // the output is rotated by one vertex relative to the input.
            for (int i = 0; i < n; i++)
            {
                var a = offPts[i];
                var b = offPts[(i + 1) % n];
                var pt = LineIntersect(a.A, a.B, b.A, b.B);
                // When the two offset lines are parallel, the original vertex is used unshifted.
                result.Add(pt ?? hull[(i + 1) % n]); // fallback: vertex itself
            }
            return result;
        }

        /// <summary>Returns the intersection of two infinite lines, or null if parallel.</summary>
        private static AcPoint2d? LineIntersect(AcPoint2d a1, AcPoint2d a2, AcPoint2d b1, AcPoint2d b2)
        {
            // d is the cross product of the two direction vectors, and it is near zero when the
            // lines are parallel or degenerate.
            double d = (a1.X - a2.X) * (b1.Y - b2.Y) - (a1.Y - a2.Y) * (b1.X - b2.X);
            if (Math.Abs(d) < 1e-12) return null;
            // t is the parameter along line a. For example, a from (0,-1) to (2,-1) and b from
            // (3,0) to (3,1) give d = 2 and t = 1.5, which yields the point (3,-1).
            double t = ((a1.X - b1.X) * (b1.Y - b2.Y) - (a1.Y - b1.Y) * (b1.X - b2.X)) / d;
            return new AcPoint2d(a1.X + t * (a2.X - a1.X), a1.Y + t * (a2.Y - a1.Y));
        }

        /// <summary>
        /// The command is registered in the ObteVio group as a modal command under the same global
        /// and local name.
        /// </summary>
        [CommandMethod("ObteVio", "LEAFZONEASSIGNPANELHEIGHT", "LEAFZONEASSIGNPANELHEIGHT", CommandFlags.Modal)]
        public void LeafZoneAssignPanelHeight()
        {
            // The telemetry scope wraps the whole command, including the error path.
            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFZONEASSIGNPANELHEIGHT"))
            {
                Test1.Telemetry.Telemetry.TrackEvent("LEAFZONEASSIGNPANELHEIGHT");
                // The palette supplies the zone name through this static field, and without a
                // pending name the command exits silently. The field is cleared only after a
                // successful assignment, so early returns leave it set.
                string zoneName = Palette.Steps.ZonesStepPanel.PendingElevationZoneName;
                if (string.IsNullOrEmpty(zoneName)) return;

                try
                {
                    Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (doc == null) return;
                    Database db = doc.Database;
                    Editor ed = doc.Editor;

                    DrawingProperties dp;
                    List<ElevationZone> zones;
                    ElevationZone targetZone;
                    // The document is locked while drawing properties are loaded and the target
                    // zone is looked up.
                    using (doc.LockDocument())
                    {
                        dp = new DrawingProperties();
                        zones = dp.Default.ElevationZones;
                        if (zones == null) return;

                        // The zone name is matched without regard to case, and the first match is
                        // used.
                        targetZone = zones.FirstOrDefault(z => string.Equals(z.Name, zoneName, StringComparison.OrdinalIgnoreCase));
                        if (targetZone == null) return;
                    }

                    string layerName = Properties.Settings.Default.ModuleLayer;
                    // If no module layer is saved, "*" is used, which makes the layer filter match
                    // any layer.
                    if (string.IsNullOrEmpty(layerName)) layerName = "*";

                    PromptEntityOptions peo = new PromptEntityOptions($"\nSelect a panel/block on the desired layer or Enter to use [{layerName}]: ");
                    peo.SetRejectMessage("\nInvalid selection");
                    peo.AddAllowedClass(typeof(Entity), false);
                    // AllowNone lets Enter keep the saved layer, while a pick replaces it.
                    peo.AllowNone = true;
                    PromptEntityResult per = ed.GetEntity(peo);
                    EntitySignature signature = null;
                    // Picking an entity saves its layer to user settings and may build a size
                    // signature used to filter the later selection.
                    if (per.Status == PromptStatus.OK)
                    {
                        using (doc.LockDocument())
                        {
                            using (Transaction tr = db.TransactionManager.StartTransaction())
                            {
                                Entity ent = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Entity;
                                if (ent != null)
                                {
                                    layerName = ent.Layer;
                                    Properties.Settings.Default.ModuleLayer = layerName;
                                    Properties.Settings.Default.Save();
                                    ed.WriteMessage($"\nPanel layer set to: \"{layerName}\"");
                                    signature = EntitySignature.From(tr, per.ObjectId);
                                    if (signature != null)
                                        ed.WriteMessage($"\nFiltering selection to rectangles matching size \"{signature.SizeKey}\".");
                                }
                                tr.Commit();
                            }
                        }
                    }
                    else if (per.Status != PromptStatus.None)
                    {
                        // A status other than OK or None, such as Esc, ends the command.
                        return;
                    }

                    // Only block references and lightweight polylines are selected. Layer-name
                    // wildcard characters are escaped with a backquote so they match literally;
                    // for example, "PV-MOD" becomes "PV`-MOD".
                    var filter = new SelectionFilter(new[]
                    {
                        new TypedValue((int)DxfCode.Start, "INSERT,LWPOLYLINE"),
                        new TypedValue((int)DxfCode.LayerName, layerName == "*" ? "*" : System.Text.RegularExpressions.Regex.Replace(layerName, @"([#@.*?~\[\]\-,`])", "`$1"))
                    });
                    var psr = GetSelectionWithCommandLineMethods(ed, $"\nSelect panels on layer \"{layerName}\" to assign to height zone \"{zoneName}\":", filter);
                    // A cancelled or empty selection ends the command before anything is changed.
                    if (psr == null || psr.Status != PromptStatus.OK || psr.Value == null) return;

                    // The active document and its database are fetched again after the interactive
                    // selection.
                    doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (doc == null) return;
                    db = doc.Database;
                    int mismatchCount = 0;
                    using (doc.LockDocument())
                    {
                        using (Transaction tr = db.TransactionManager.StartTransaction())
                        {
                            foreach (ObjectId id in psr.Value.GetObjectIds())
                            {
                                // Each entity is opened for write because its color is changed
                                // below.
                                Entity ent = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                                if (ent == null) continue;
                                // Entities that do not match the reference signature are counted
                                // and left unassigned.
                                if (signature != null && !signature.Matches(tr, ent))
                                {
                                    mismatchCount++;
                                    continue;
                                }
                                var handles = new List<string>();
                                // For a block reference, the panel handles found inside the block
                                // are assigned. If none are found, the block's own handle is used
                                // instead.
                                if (ent is BlockReference br)
                                {
                                    var panelHandles = HandleResolver.ExtractPanelHandlesFromBlock(tr, br);
                                    if (panelHandles.Count > 0)
                                        handles.AddRange(panelHandles);
                                    else
                                        handles.Add(ent.Handle.ToString().ToUpper());
                                }
                                else
                                {
                                    handles.Add(ent.Handle.ToString().ToUpper());
                                }

                                foreach (string h in handles)
                                {
                                    // Each handle is removed from every elevation zone, including
                                    // the target, and then added to the target once. This keeps a
                                    // panel in only the target among these zones.
                                    foreach (var z in zones)
                                        z.PanelHandles.Remove(h);
                                    if (!targetZone.PanelHandles.Contains(h))
                                        targetZone.PanelHandles.Add(h);
                                }

                                // The entity takes the zone's color, so the assignment is visible
                                // in the drawing.
                                ent.ColorIndex = targetZone.ColorIndex;
                            }
                            tr.Commit();
                        }

                        // The modified zone list is written back and saved while the document is
                        // still locked.
                        dp.Default.ElevationZones = zones;
                        dp.Save();
                        // The count reported is the target zone's total number of panels, not only
                        // the panels in this selection.
                        ed.WriteMessage($"\n{targetZone.PanelHandles.Count} panel(s) now assigned to height zone \"{zoneName}\".");
                        if (mismatchCount > 0)
                            ed.WriteMessage($"\n{mismatchCount} entity/entities skipped (did not match reference signature).");
                    }
                    // Regen redraws the view so the recolored entities show.
                    ed.Regen();

                // The pending name is cleared so the palette does not trigger a second assignment
                // to the same zone.
                Palette.Steps.ZonesStepPanel.PendingElevationZoneName = null;
                if (Palette.LeafPaletteSet.PanelControl != null)
                {
                    // The refresh is queued on the palette control's thread. It runs only when the
                    // wizard is on the Site step and the first step is a ZonesStepPanel.
                    Palette.LeafPaletteSet.PanelControl.BeginInvoke((Action)(() =>
                    {
                        var ctrl = Palette.PaletteController.Instance;
                        if (ctrl.CurrentStepIndex == (int)WizardStep.Site && ctrl.Steps.Count > 0)
                        {
                            if (ctrl.Steps[0] is Palette.Steps.ZonesStepPanel elecStep)
                                elecStep.RefreshFromDrawingProperties();
                        }
                    }));
                }
                }
                catch (System.Exception ex)
                {
                    // A failure is reported on the command line and recorded in telemetry with a
                    // Failed status. Changes already committed are not undone.
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\nError assigning panels to height zone: " + ex.Message);
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFZONEASSIGNPANELHEIGHT", new System.Collections.Generic.Dictionary<string, string> {{ "command_status", "Failed" }});
                }
            }
        }
    }
}
