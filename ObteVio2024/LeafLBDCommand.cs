/*
 * Adds two commands that place and inspect LBD markers in model space. AddLBD prompts for an
 * upstream entity and reads its position and handle in a read-only transaction. It turns the pick
 * point into a direction and asks LBDPlacement for the new point. It then makes sure the LEAF-LBDS
 * layer and the LEAFLBDDATA application exist, each in its own committed transaction, before a
 * final transaction appends a circle carrying the XData. LEAFLBDDIAG scans model space for
 * entities carrying LEAFLBDDATA XData, whatever their layer, and prints one line per entity. Both
 * commands run their work inside a telemetry command scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Core;
using Test1.Telemetry;

namespace ObteVio
{
    /// <summary>
    /// LBD placement + persistence. Two commands:
    ///   AddLBD: user picks an upstream device; the pick point gives the
    ///   cable direction. The placement primitive moves the LBD 1.5 m
    ///   down-cable-axis of the upstream anchor, creates a circle entity
    ///   on LEAF-LBDS, and writes the Leaf-namespaced XData tag
    ///   <c>LEAFLBDDATA</c> with two sub-fields:
    ///     - code 1005: handle of the upstream device (string)
    ///     - code 1071: kind integer (0 = Inverter, 1 = Combiner, 2 = LBD)
    ///
    ///   LEAFLBDDIAG: dump every LBD-tagged entity in the current
    ///   document with its downstream handle and kind. Analogous to
    ///   LEAFCIRCUITDIAG.
    /// </summary>
    public class LeafLBDCommand
    {
        [CommandMethod("AddLBD")]
        public void AddLBD()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active document the command returns silently, before any telemetry scope or
            // event.
            if (doc is null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            using (Telemetry.BeginCommandScope("AddLBD"))
            {
                RunAddLBD(doc, ed, db);
            }
        }

        /// <summary>
        /// Runs the placement steps in order. No exception is caught here, so one thrown from any
        /// step leaves through the telemetry scope opened in AddLBD.
        /// </summary>
        private void RunAddLBD(Document doc, Editor ed, Database db)
        {
            // Step 1: pick the upstream device (must be a combiner or
            // inverter anchor — block-reference or circle/polyline marker).
            PromptEntityOptions upstreamPeo = new PromptEntityOptions(
                "\nSelect an upstream device (combiner or inverter): ");
            upstreamPeo.SetRejectMessage("\nMust select an entity.");
            // exactMatch false also admits classes derived from the listed ones, so subclasses of
            // the three types pass the prompt filter.
            upstreamPeo.AddAllowedClass(typeof(BlockReference), exactMatch: false);
            upstreamPeo.AddAllowedClass(typeof(Circle), exactMatch: false);
            upstreamPeo.AddAllowedClass(typeof(Polyline), exactMatch: false);
            upstreamPeo.AllowNone = false;

            // The PickedPoint of this result is reused as the direction hint, so where the user
            // clicks on the entity changes where the LBD lands.
            PromptEntityResult upstream = ed.GetEntity(upstreamPeo);
            // Escape or any other non-OK status ends the command before anything is opened or
            // written, and the event is tagged Partial with reason cancelled.
            if (upstream.Status != PromptStatus.OK)
            {
                ed.WriteMessage("\nAddLBD: cancelled.\n");
                Telemetry.TrackEvent("AddLBD", new Dictionary<string, string>
                {
                    { "command_status", "Partial" },
                    { "reason", "cancelled" }
                });
                return;
            }

            // Step 2: read the upstream anchor's X/Y position in plan.
            Point3d upstreamPos;
            string upstreamHandle;
            // A read-only OpenCloseTransaction is enough here. The handle is captured as its hex
            // string form for the XData handle field.
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                Entity upstreamEnt = (Entity)tr.GetObject(upstream.ObjectId, OpenMode.ForRead);
                upstreamHandle = upstreamEnt.Handle.ToString();
                upstreamPos = GetPositionOfEntity(upstreamEnt);
                tr.Commit();
            }

            // Step 3: compute placement vector from the pick point (the
            // user clicks roughly along the intended cable path; we infer
            // the path direction from the upstream → pick vector and let
            // the placement primitive scale it to 1.5 m).
            double dx = upstream.PickedPoint.X - upstreamPos.X;
            double dy = upstream.PickedPoint.Y - upstreamPos.Y;
            // Example: an upstream at (10, 20) and a pick at (13, 24) give dx = 3 and dy = 4. Only
            // that direction is taken from the pick; the distance passed is 1.5. Z coordinates are
            // dropped from here on.
            LBDPoint lbdPos = LBDPlacement.OffsetFromUpstream(
                new LBDPoint(upstreamPos.X, upstreamPos.Y), dx, dy, 1.5);

            // Step 4: create the LBD circle + XData tag. Everything
            // wrapped in a transaction.
            EnsureLayer(db, "LEAF-LBDS", 6);
            // Both helpers commit their own transactions, so the layer and the registered
            // application already exist when the circle transaction sets Layer and XData. AutoCAD
            // rejects XData whose application name is not registered.
            EnsureRegApp(db, "LEAFLBDDATA");

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                    bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                // The circle has radius 0.5 drawing units, its normal along Z, and its centre at Z
                // = 0, whatever the upstream entity's elevation.
                using (var circle = new Circle(
                    new Point3d(lbdPos.X, lbdPos.Y, 0),
                    Vector3d.ZAxis,
                    0.5))
                {
                    circle.Layer = "LEAF-LBDS";
                    ms.AppendEntity(circle);
                    tr.AddNewlyCreatedDBObject(circle, true);

                    // XData payload under namespace LEAFLBDDATA: upstream
                    // handle and the kind value 2 (= LBD).
                    using (ResultBuffer rb = new ResultBuffer(
                        new TypedValue((int)DxfCode.ExtendedDataRegAppName, "LEAFLBDDATA"),
                        new TypedValue((int)DxfCode.ExtendedDataHandle, upstreamHandle),
                        new TypedValue((int)DxfCode.ExtendedDataInteger32, 2)))
                    {
                        // The application name must be the first TypedValue. The handle field
                        // holds the upstream entity's hex handle and 2 is the kind. Commit runs
                        // only after XData is assigned, so the circle and its tag are saved
                        // together.
                        circle.XData = rb;
                        tr.Commit();
                    }
                }
            }

            // The upstream handle is printed under the label downstream, the same label
            // LEAFLBDDIAG uses for this field.
            ed.WriteMessage($"\nAddLBD: placed LBD at ({lbdPos.X:F2}, {lbdPos.Y:F2}) " +
                $"on layer LEAF-LBDS; downstream={upstreamHandle}.\n");

            Telemetry.TrackEvent("AddLBD", new Dictionary<string, string>
            {
                { "command_status", "Succeeded" }
            });
        }

        /// <summary>
        /// Returns the geometric center of an entity (Point3d).
        /// BlockReference: insert point. Circle: center. Polyline: vertex
        /// centroid. Fallback: bounding-box center.
        /// </summary>
        private static Point3d GetPositionOfEntity(Entity ent)
        {
            // A block reference reports its insertion point, which need not be its visual centre.
            if (ent is BlockReference br) return br.Position;
            if (ent is Circle c) return c.Center;
            if (ent is Polyline pl)
            {
                // An empty polyline returns the origin instead of dividing by zero.
                if (pl.NumberOfVertices == 0) return Point3d.Origin;
                double sx = 0, sy = 0;
                for (int i = 0; i < pl.NumberOfVertices; i++)
                {
                    Autodesk.AutoCAD.Geometry.Point2d p = pl.GetPoint2dAt(i);
                    sx += p.X; sy += p.Y;
                }
                // Example: vertices (0,0), (4,0), (4,2) and (0,2) sum to (8,4) and give (2,1). Arc
                // bulges are ignored, and the result always has Z = 0.
                return new Point3d(sx / pl.NumberOfVertices, sy / pl.NumberOfVertices, 0);
            }
            // Any other entity type falls back to the centre of its extents. When Bounds is null,
            // the origin is returned.
            if (ent.Bounds.HasValue)
            {
                Autodesk.AutoCAD.DatabaseServices.Extents3d b = ent.Bounds.Value;
                return new Point3d((b.MinPoint.X + b.MaxPoint.X) / 2,
                                   (b.MinPoint.Y + b.MaxPoint.Y) / 2, 0);
            }
            return Point3d.Origin;
        }

        /// <summary>
        /// Creates the layer only when no layer of that name exists, so an existing layer keeps its
        /// current colour. colorIndex is an AutoCAD Color Index value.
        /// </summary>
        private static void EnsureLayer(Database db, string name, short colorIndex)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                if (!lt.Has(name))
                {
                    var layer = new LayerTableRecord
                    {
                        Name = name,
                        Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                            Autodesk.AutoCAD.Colors.ColorMethod.ByAci, colorIndex),
                    };
                    lt.Add(layer);
                    tr.AddNewlyCreatedDBObject(layer, true);
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Adds the registered application only when absent, so a second call with the same name
        /// adds nothing.
        /// </summary>
        private static void EnsureRegApp(Database db, string appName)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                RegAppTable rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForWrite);
                if (!rat.Has(appName))
                {
                    var ra = new RegAppTableRecord { Name = appName };
                    rat.Add(ra);
                    tr.AddNewlyCreatedDBObject(ra, true);
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// LEAFLBDDIAG: dump every LBD-tagged entity in the current
        /// document with its downstream handle and the LBD's kind (LBD/
        /// Combiner/Inverter).
        /// </summary>
        [CommandMethod("LEAFLBDDIAG")]
        public void LeafLBDDiag()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc is null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            using (Telemetry.BeginCommandScope("LEAFLBDDIAG"))
            {
                RunLeafLBDDiag(ed, db);
            }
        }

        /// <summary>
        /// Makes a single read-only pass over model space; paper space and block definitions are
        /// not visited. Every line is collected before printing, so the header totals include
        /// entities beyond the display cap.
        /// </summary>
        private void RunLeafLBDDiag(Editor ed, Database db)
        {
            int totalCount = 0, layerCount = 0;
            var sampleLines = new List<string>();

            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                    bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);

                foreach (ObjectId id in ms)
                {
                    Entity ent = (Entity)tr.GetObject(id, OpenMode.ForRead);
                    // The presence of LEAFLBDDATA XData, not the layer or the entity type, decides
                    // whether an entity is counted.
                    var rb = ent.GetXDataForApplication("LEAFLBDDATA");
                    if (rb == null) continue;

                    totalCount++;
                    // The layer match ignores case, so an entity on leaf-lbds also counts as on
                    // the canonical layer.
                    if (string.Equals(ent.Layer, "LEAF-LBDS",
                                       StringComparison.OrdinalIgnoreCase))
                        layerCount++;

                    string handle = "?";
                    int kind = -1;
                    // Only the first handle and the first 32-bit integer are kept. The defaults ?
                    // and -1 remain when a field is missing, and a missing kind prints as
                    // unknown(-1).
                    foreach (TypedValue tv in rb.AsArray())
                    {
                        if (tv.TypeCode == (short)DxfCode.ExtendedDataHandle && handle == "?") handle = tv.Value as string ?? "?";
                        else if (tv.TypeCode == (short)DxfCode.ExtendedDataInteger32 && kind == -1) kind = Convert.ToInt32(tv.Value);
                    }
                    // Maps the kind integers written by AddLBD and related tags to names; AddLBD
                    // itself always writes 2.
                    string kindName = kind switch
                    {
                        2 => "LBD",
                        1 => "Combiner",
                        0 => "Inverter",
                        _ => $"unknown({kind})"
                    };
                    // The alignment widths pad short values, and longer values push the later
                    // columns right instead of being cut.
                    sampleLines.Add($"  handle={ent.Handle,-8} layer={ent.Layer,-20} " +
                                    $"downstream={handle,-8} type={kindName}");
                }
                tr.Commit();
            }

            ed.WriteMessage($"\nLEAFLBDDIAG: {totalCount} LBD-tagged entit{(totalCount == 1 ? "y" : "ies")} found " +
                            $"({layerCount} on canonical layer {"LEAF-LBDS"}).\n");

            // The event is sent before the listing and carries only the two counts, never handles.
            Telemetry.TrackEvent("LEAFLBDDIAG", new Dictionary<string, string>
            {
                { "command_status", "Succeeded" },
                { "count_lbds", totalCount.ToString() },
                { "count_on_layer", layerCount.ToString() }
            });

            if (totalCount == 0)
            {
                ed.WriteMessage("  (No LBDs placed yet. Use AddLBD to attach an LBD to an upstream device.)\n");
                return;
            }
            int shown = 0;
            foreach (var line in sampleLines)
            {
                // Output is capped at 50 lines. With 73 tagged entities, 50 lines are printed and
                // then "... (23 more not shown)".
                if (shown >= 50) { ed.WriteMessage($"  ... ({totalCount - shown} more not shown)\n"); break; }
                ed.WriteMessage(line + "\n");
                shown++;
            }
        }
    }
}
