/*
 * Two AutoCAD commands, one that routes and draws trench polylines and one that moves cable
 * polylines onto them. LEAFTRENCH reads model space for obstacles (panel-group polylines and
 * outlines, inverter blocks) and existing trench segments. It passes them with two picked points
 * to TrenchRouting.RoutePath and draws the result on the trench layer with LEAF_TRENCH XData.
 * LEAFCABLETOTRAY takes a cable polyline carrying LEAF XData and finds the trench-layer polyline
 * nearest its middle vertex. It moves the interior vertices onto that trench, checks the sharpest
 * joint against a bend-radius rule, and writes the geometry and the trench handle back. The second
 * command needs a trench already drawn, for example by the first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Windows.Forms.DataVisualization.Charting;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Snap = Autodesk.AutoCAD.GraphicsInterface;
using BlockReference = Autodesk.AutoCAD.DatabaseServices.BlockReference;
using Acad = Autodesk.AutoCAD;
using Acap = Autodesk.AutoCAD.ApplicationServices;
using Color = Autodesk.AutoCAD.Colors.Color;
using Cad = Autodesk.AutoCAD.ApplicationServices.Application;
using Point2d = ObteVio.Routing.Point2d;
using Test1;
using ObteVio.Outlines;
using Test1.Structures;
using ObteVio.Cabling;
using ObteVio.Routing;
using Test1.Sizing;

namespace ObteVio
{
    public partial class ObteVioCommands
    {
        /// <summary>
        /// Runs in four stages: two point prompts, one read-only scan of model space, the route
        /// computation, then one write transaction that creates the polyline.
        /// </summary>
        [CommandMethod("ObteVio", "LEAFTRENCH", "LEAFTRENCH", CommandFlags.Modal)]
        public void LeafTrenchCmd()
        {
            // This is set before the try so the finally block clears it on every exit, including
            // the early returns after authentication, a missing document or a cancelled prompt.
            Test1.Telemetry.Telemetry.CurrentCommand = "LEAFTRENCH";
            try
            {
                Test1.Telemetry.Telemetry.TrackEvent("LEAFTRENCH");
                if (!checkAuthentication())
                    return;

                var doc = Acad.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                var ed = doc.Editor;
                var db = doc.Database;

                var startRes = ed.GetPoint(new PromptPointOptions("\nPick start point: "));
                if (startRes.Status != PromptStatus.OK) { ed.WriteMessage("\nLEAFTRENCH: cancelled.\n"); return; }

                // Passing the start point as base point gives a rubber-band line from it while the
                // end point is picked.
                var endOpts = new PromptPointOptions("\nPick end point: ")
                {
                    UseBasePoint = true,
                    BasePoint = startRes.Value
                };
                var endRes = ed.GetPoint(endOpts);
                if (endRes.Status != PromptStatus.OK) { ed.WriteMessage("\nLEAFTRENCH: cancelled.\n"); return; }

                // Only X and Y are kept, so elevation is dropped; this Point2d is the routing type
                // aliased at the top, not AutoCAD's geometry type.
                var start2d = new Point2d(startRes.Value.X, startRes.Value.Y);
                var end2d = new Point2d(endRes.Value.X, endRes.Value.Y);

                DrawingProperties drawingProperties = new DrawingProperties();
                // An empty or missing trench layer setting falls back to "LEAF-PVCASE-TRENCH". A
                // missing panel-group layer becomes "", which turns off the obstacle branch for
                // polylines below.
                string trenchLayer = string.IsNullOrEmpty(drawingProperties.Default?.TrenchLayer) ? "LEAF-PVCASE-TRENCH" : drawingProperties.Default.TrenchLayer;
                string forbiddenLayer = drawingProperties.Default?.PanelGroupLayer ?? "";

                var obstacles = new List<RoutingObstacle>();
                var existingTrenches = new List<TrenchSegment>();

                // An open-close transaction is enough here because every object is only opened for
                // read.
                using (var t = db.TransactionManager.StartOpenCloseTransaction())
                {
                    var bt = (BlockTable)t.GetObject(db.BlockTableId, OpenMode.ForRead);
                    var ms = (BlockTableRecord)t.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                    foreach (ObjectId oid in ms)
                    {
                        var e = t.GetObject(oid, OpenMode.ForRead) as Entity;
                        if (e == null) continue;

                        if (e is Polyline pl)
                        {
                            // The panel-group test comes first, so if both settings name the same
                            // layer its polylines count as obstacles, not trenches. Fewer than
                            // three vertices cannot form an outline, so such polylines are
                            // skipped.
                            if (!string.IsNullOrEmpty(forbiddenLayer) &&
                                string.Equals(pl.Layer, forbiddenLayer, StringComparison.OrdinalIgnoreCase))
                            {
                                var verts = new List<Point2d>(pl.NumberOfVertices);
                                for (int i = 0; i < pl.NumberOfVertices; i++)
                                {
                                    var p = pl.GetPoint2dAt(i);
                                    verts.Add(new Point2d(p.X, p.Y));
                                }
                                if (verts.Count >= 3)
                                    obstacles.Add(new RoutingObstacle(verts));
                            }
                            else if (string.Equals(pl.Layer, trenchLayer, StringComparison.OrdinalIgnoreCase))
                            {
                                // Each pair of consecutive vertices becomes one TrenchSegment with
                                // the fixed values 0.5, 1.0 and 0.6, so a polyline with 4 vertices
                                // adds 3 segments.
                                for (int i = 1; i < pl.NumberOfVertices; i++)
                                {
                                    var a = pl.GetPoint2dAt(i - 1);
                                    var b = pl.GetPoint2dAt(i);
                                    existingTrenches.Add(new TrenchSegment(
                                        new Point2d(a.X, a.Y),
                                        new Point2d(b.X, b.Y),
                                        0.5, 1.0, 0.6));
                                }
                            }
                        }
                        else if (e is BlockReference br)
                        {
                            // When the outline helper returns true, the block counts as a panel
                            // group even if no points came back. It then never reaches the
                            // inverter test.
                            if (TryGetTrenchPanelGroupOutline(br, t, out var pgPoints))
                            {
                                if (pgPoints != null)
                                    obstacles.Add(new RoutingObstacle(pgPoints));
                            }
                            else if ((br.Name ?? "").IndexOf("inverter", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                try
                                {
                                    // If reading the extents throws, the empty catch skips that
                                    // block and the scan goes on.
                                    var ext = br.GeometricExtents;
                                    // Axis-aligned bounding box, corners listed counterclockwise
                                    // from the minimum corner.
                                    var box = new Point2d[]
                                    {
                                        new Point2d(ext.MinPoint.X, ext.MinPoint.Y),
                                        new Point2d(ext.MaxPoint.X, ext.MinPoint.Y),
                                        new Point2d(ext.MaxPoint.X, ext.MaxPoint.Y),
                                        new Point2d(ext.MinPoint.X, ext.MaxPoint.Y),
                                    };
                                    obstacles.Add(new RoutingObstacle(box));
                                }
                                catch { }
                            }
                        }
                    }
                    t.Commit();
                }

                // The grid padding and step are given in metres and adapted to the drawing's unit
                // setting, which is passed as its integer code.
                RoutingOptions opts = TrenchRouting.OptionsForDrawingUnits(
                    (int)db.Insunits,
                    gridPaddingM: 1.0,
                    gridStepM: 5.0);

                var result = TrenchRouting.RoutePath(start2d, end2d, obstacles, existingTrenches, opts);
                // A failed route, or one with no segments, stops here, before any layer,
                // registration or entity change is made.
                if (!result.Success || result.Segments == null || result.Segments.Count == 0)
                {
                    ed.WriteMessage($"\nLEAFTRENCH: route failed - {result.ErrorMessage}\n");
                    return;
                }

                AcadCommandBase.GetLayer(db, trenchLayer, 30);
                using (var t = db.TransactionManager.StartTransaction())
                {
                    RegAppTable regAppTable = (RegAppTable)t.GetObject(db.RegAppTableId, OpenMode.ForRead);
                    // The LEAF_TRENCH application is registered only when absent. The table is
                    // upgraded to write access just for that case.
                    if (!regAppTable.Has("LEAF_TRENCH"))
                    {
                        regAppTable.UpgradeOpen();
                        var rat = new RegAppTableRecord { Name = "LEAF_TRENCH" };
                        regAppTable.Add(rat);
                        t.AddNewlyCreatedDBObject(rat, true);
                    }

                    var ms = (BlockTableRecord)t.GetObject(
                        ((BlockTable)t.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace],
                        OpenMode.ForWrite);

                    // The vertices are the first segment's start followed by every segment's end,
                    // which assumes the segments join end to start. Three segments give four
                    // vertices.
                    var pl = new Polyline();
                    try
                    {
                        pl.Layer = trenchLayer;
                        var first = result.Segments[0].Start;
                        pl.AddVertexAt(0, new Acad.Geometry.Point2d(first.X, first.Y), 0, 0, 0);
                        for (int i = 0; i < result.Segments.Count; i++)
                        {
                            var v = result.Segments[i].End;
                            pl.AddVertexAt(i + 1, new Acad.Geometry.Point2d(v.X, v.Y), 0, 0, 0);
                        }
                        // The polyline is appended to model space and added to the transaction
                        // before its XData is set.
                        ms.AppendEntity(pl);
                        t.AddNewlyCreatedDBObject(pl, true);

                        // The fields are fixed for every trench drawn by this command. Encode
                        // returns (typeCode, value) pairs, which are copied one by one into
                        // TypedValues.
                        var xdata = TrenchXData.Encode(
                            new TrenchXData.TrenchXDataFields(1, 1.0, 0.6, "MIXED"));
                        var typedValues = new TypedValue[xdata.Count];
                        for (int i = 0; i < xdata.Count; i++)
                            typedValues[i] = new TypedValue(xdata[i].typeCode, xdata[i].value);
                        using (var rb = new ResultBuffer(typedValues))
                        {
                            pl.XData = rb;
                        }

                        t.Commit();

                        ed.WriteMessage(
                            $"\nLEAFTRENCH: trench drawn on {trenchLayer}, " +
                            $"length={result.TotalLengthM:F2}m, " +
                            $"segments={result.Segments.Count}, " +
                            $"voltage=MIXED.\n");
                    }
                    finally
                    {
                        // This runs after a commit and also when an exception occurs before the
                        // polyline reaches model space.
                        pl?.Dispose();
                    }
                }
                return;
            }
            catch (System.Exception ex)
            {
                // The editor from the try block is out of scope here, so it is fetched again; the
                // null-conditional handles a closed document.
                var ed = Acad.ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage("\nException in LEAFTRENCH: " + ex.Message);
                Test1.Telemetry.Telemetry.TrackException(ex, "Commands.LEAFTRENCH");
            }
            finally
            {
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }

        /// <summary>
        /// Works in three stages: one read-only pass that copies the cable and the nearest trench
        /// vertices, an in-memory snap and angle check, then one write transaction that updates the
        /// same polyline.
        /// </summary>
        [CommandMethod("ObteVio", "LEAFCABLETOTRAY", "LEAFCABLETOTRAY", CommandFlags.Modal)]
        public void LeafCableToTrayCmd()
        {
            Test1.Telemetry.Telemetry.CurrentCommand = "LEAFCABLETOTRAY";
            try
            {
                Test1.Telemetry.Telemetry.TrackEvent("LEAFCABLETOTRAY");
                if (!checkAuthentication())
                    return;

                var doc = Acad.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                var ed = doc.Editor;
                var db = doc.Database;

                var peo = new PromptEntityOptions("\nPick cable polyline: ");
                peo.SetRejectMessage("\nMust be a Polyline.");
                // With exactMatch false, classes derived from Polyline are accepted too.
                peo.AddAllowedClass(typeof(Polyline), false);
                var per = ed.GetEntity(peo);
                if (per.Status != PromptStatus.OK) { ed.WriteMessage("\nLEAFCABLETOTRAY: cancelled.\n"); return; }

                DrawingProperties drawingProperties = new DrawingProperties();
                string trenchLayer = string.IsNullOrEmpty(drawingProperties.Default?.TrenchLayer) ? "LEAF-PVCASE-TRENCH" : drawingProperties.Default.TrenchLayer;

                List<(double x, double y)> cablePts;
                List<(double x, double y)> nearestTrayPts = null;
                string nearestTrayHandle = null;
                var cableObjectId = per.ObjectId;

                using (var t = db.TransactionManager.StartOpenCloseTransaction())
                {
                    var cable = (Polyline)t.GetObject(cableObjectId, OpenMode.ForRead);
                    // Only cables carrying XData for the "LEAF" application continue; the same
                    // data is extended with the trench handle at the end.
                    var xdata = cable.GetXDataForApplication("LEAF");
                    if (xdata == null)
                    {
                        ed.WriteMessage("\nLEAFCABLETOTRAY: selected polyline has no LEAF XData. Re-run Homeruns / RouteL2Feeders or pick a registered cable.\n");
                        t.Commit();
                        return;
                    }

                    // The vertices are copied into tuples so the rest of the command can use them
                    // after this read transaction closes.
                    cablePts = new List<(double x, double y)>(cable.NumberOfVertices);
                    for (int i = 0; i < cable.NumberOfVertices; i++)
                    {
                        var p = cable.GetPoint2dAt(i);
                        cablePts.Add((p.X, p.Y));
                    }

                    if (cablePts.Count < 2)
                    {
                        ed.WriteMessage("\nLEAFCABLETOTRAY: cable polyline has fewer than 2 vertices.\n");
                        t.Commit();
                        return;
                    }

                    // Integer division picks the middle vertex: 5 vertices give index 2, and 4
                    // vertices also give index 2, the third vertex.
                    var midIdx = cablePts.Count / 2;
                    var mid = cablePts[midIdx];

                    var bt = (BlockTable)t.GetObject(db.BlockTableId, OpenMode.ForRead);
                    var ms = (BlockTableRecord)t.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);

                    double bestDist = double.PositiveInfinity;
                    // Every model-space polyline on the trench layer with at least two vertices is
                    // a candidate. Distance is planar from the middle vertex to the closest point
                    // on the trench itself, because extension is off.
                    foreach (ObjectId oid in ms)
                    {
                        var trench = t.GetObject(oid, OpenMode.ForRead) as Polyline;
                        if (trench == null) continue;
                        if (!string.Equals(trench.Layer, trenchLayer, StringComparison.OrdinalIgnoreCase)) continue;
                        if (trench.NumberOfVertices < 2) continue;

                        var closest = trench.GetClosestPointTo(new Point3d(mid.x, mid.y, 0), false);
                        double dx = closest.X - mid.x;
                        double dy = closest.Y - mid.y;
                        double dist = Math.Sqrt(dx * dx + dy * dy);
                        // The strict comparison keeps the first trench found when two are equally
                        // close. Vertices are copied only for a new best.
                        if (dist < bestDist)
                        {
                            bestDist = dist;
                            nearestTrayHandle = trench.Handle.ToString();
                            var pts = new List<(double x, double y)>(trench.NumberOfVertices);
                            for (int i = 0; i < trench.NumberOfVertices; i++)
                            {
                                var pp = trench.GetPoint2dAt(i);
                                pts.Add((pp.X, pp.Y));
                            }
                            nearestTrayPts = pts;
                        }
                    }
                    t.Commit();

                    // The 5.0 limit is compared directly with the distance in drawing units.
                    // Returning here also disposes the transaction.
                    if (nearestTrayPts == null || bestDist > 5.0)
                    {
                        ed.WriteMessage($"\nLEAFCABLETOTRAY: No trench within {5.0:F1}m " +
                            $"of selected cable. Run LEAFTRENCH first.\n");
                        return;
                    }
                }

                // The first and last vertices keep their places. Each interior vertex is replaced
                // by what ProjectToPolyline returns for it against the trench's vertex list, so a
                // two-vertex cable keeps its geometry.
                var snapped = new List<(double x, double y)>(cablePts.Count);
                snapped.Add(cablePts[0]);
                for (int i = 1; i < cablePts.Count - 1; i++)
                {
                    var p = cablePts[i];
                    var proj = ProjectToPolyline(p.x, p.y, nearestTrayPts);
                    snapped.Add(proj);
                }
                snapped.Add(cablePts[cablePts.Count - 1]);

                // For each interior point this finds the turn angle between the incoming and
                // outgoing directions: 0 means straight on and 180 a full reversal. With a=(0,0),
                // b=(1,0) and c=(1,1) the directions are (1,0) and (0,1), so cos is 0 and the
                // angle is 90.
                double worstAngleDeg = 0;
                for (int i = 1; i < snapped.Count - 1; i++)
                {
                    var a = snapped[i - 1];
                    var b = snapped[i];
                    var c = snapped[i + 1];
                    double v1x = b.x - a.x, v1y = b.y - a.y;
                    double v2x = c.x - b.x, v2y = c.y - b.y;
                    double m1 = Math.Sqrt(v1x * v1x + v1y * v1y);
                    double m2 = Math.Sqrt(v2x * v2x + v2y * v2y);
                    // Legs shorter than 1e-9 come from snapped points that coincide. They have no
                    // direction, so that joint is skipped.
                    if (m1 < 1e-9 || m2 < 1e-9) continue;
                    double cos = (v1x * v2x + v1y * v2y) / (m1 * m2);
                    // Clamping keeps Math.Acos from returning NaN when rounding pushes the cosine
                    // just past ±1.
                    if (cos > 1.0) cos = 1.0;
                    if (cos < -1.0) cos = -1.0;
                    double ang = Math.Acos(cos) * 180.0 / Math.PI;
                    if (ang > worstAngleDeg) worstAngleDeg = ang;
                }
                // Only the largest joint angle is checked, with a fixed 12.0 mm conductor
                // diameter, against the NEC 300.34 low-voltage power rule.
                bool bendOk = BendRadiusValidator.IsValid(
                    worstAngleDeg, conductorDiameterMm: 12.0,
                    standard: BendRadiusStandard.Nec300_34_PowerLowVoltage);

                using (var t = db.TransactionManager.StartTransaction())
                {
                    var pl = (Polyline)t.GetObject(cableObjectId, OpenMode.ForWrite);
                    // snapped has as many points as the cable had vertices when it was read. These
                    // loops resize the polyline only if its vertex count changed since; added
                    // vertices start at (0,0) and are overwritten next.
                    while (pl.NumberOfVertices > snapped.Count)
                        pl.RemoveVertexAt(pl.NumberOfVertices - 1);
                    while (pl.NumberOfVertices < snapped.Count)
                        pl.AddVertexAt(pl.NumberOfVertices, new Acad.Geometry.Point2d(0, 0), 0, 0, 0);
                    for (int i = 0; i < snapped.Count; i++)
                        pl.SetPointAt(i, new Acad.Geometry.Point2d(snapped[i].x, snapped[i].y));

                    // The trench handle is added as an extended-data handle entry after the
                    // existing LEAF values. Each run on the same cable adds one more entry.
                    var xdata = pl.GetXDataForApplication("LEAF");
                    if (xdata != null && !string.IsNullOrEmpty(nearestTrayHandle))
                    {
                        var existingValues = new List<TypedValue>(xdata.AsArray());
                        existingValues.Add(new TypedValue((int)DxfCode.ExtendedDataHandle, nearestTrayHandle));
                        using (var rb = new ResultBuffer(existingValues.ToArray()))
                            pl.XData = rb;
                    }
                    t.Commit();
                }

                string summary = $"\nLEAFCABLETOTRAY: cable snapped to trench (handle=" +
                    nearestTrayHandle + "); " +
                    $"vertices={snapped.Count}, worst_joint={worstAngleDeg:F1}deg.\n";
                ed.WriteMessage(summary);

                // The snapped geometry is already committed whether or not the check passed. A
                // failed check only adds this warning after the summary.
                if (!bendOk)
                {
                    ed.WriteMessage(
                        "\nWARNING: snapped cable has a joint angle that violates NEC 300.34 bend-radius " +
                        "for low-voltage power cable. Review the route or run LEAFCABLERESIZE (G59) to upsize.\n");
                }
                return;
            }
            catch (System.Exception ex)
            {
                // The editor is looked up again because the one from the try block is out of
                // scope; the null-conditional covers a missing document.
                var ed = Acad.ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage("\nException in LEAFCABLETOTRAY: " + ex.Message);
                Test1.Telemetry.Telemetry.TrackException(ex, "Commands.LEAFCABLETOTRAY");
            }
            finally
            {
                Test1.Telemetry.Telemetry.CurrentCommand = null;
            }
        }
    }
}
