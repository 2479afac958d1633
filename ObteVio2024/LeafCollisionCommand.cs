/*
 * Finds overlapping tracker frames in Model Space and marks each overlap with a closed rectangle
 * on its own layer. The command reads back closed four-vertex polylines on LEAF-TRACKERS that
 * carry LEAFFRAMECELL XData and turns each into a FramePacker.PackedFrame with its row, column and
 * vertices. It passes that list to CollisionDetector.DetectOverlaps and then draws one rectangle
 * per reported overlap box. Reading and drawing use two separate transactions, so nothing is
 * written if reading or detection throws. This command never deletes markers, so each run adds new
 * ones beside those from earlier runs.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Test1.Telemetry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio
{
    // LEAFCOLLISION — runs CollisionDetector over all LEAF-TRACKERS polylines
    // in Model Space (re-derived into FramePacker.PackedFrame records from
    // the LEAFFRAMECELL XData row/col codes + polyline vertices) and writes
    // red bbox outline polylines on layer LEAF-COLLISION.
    //
    // Run LEAFCOLLISION after each LEAFGENERATE pass.
    public class LeafCollisionCommand
    {
        /// <summary>
        /// Markers take their color from this layer; EnsureLayer creates it on the first draw with
        /// ACI color CollisionColorAci.
        /// </summary>
        internal const string CollisionLayerName = "LEAF-COLLISION";
        private const short CollisionColorAci = 1; // red

        [CommandMethod("LEAFCOLLISION")]
        public void LeafCollision()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFCOLLISION"))
            {
                try
                {
                    // 1. Re-read Model Space LEAF-TRACKERS polylines into
                    //    PackedFrame records.
                    List<FramePacker.PackedFrame> frames = ReadTrackerFrames(db);
                    // An empty list means either that there are no tracker polylines at all, or
                    // that every candidate was skipped for its shape or missing XData; both cases
                    // are logged as Failed.
                    if (frames.Count == 0)
                    {
                        ed.WriteMessage("\nLEAFCOLLISION: no frames found on layer LEAF-TRACKERS. Run LEAFGENERATE first.");
                        Test1.Telemetry.Telemetry.TrackEvent("LEAFCOLLISION", new System.Collections.Generic.Dictionary<string, string> { ["command_status"] = "Failed" });
                        return;
                    }

                    // 2. Detect.
                    List<CollisionDetector.Collision> hits = CollisionDetector.DetectOverlaps(frames);
                    // No overlaps counts as success: nothing is drawn, the layer is not created,
                    // and count_collisions is logged as 0.
                    if (hits.Count == 0)
                    {
                        ed.WriteMessage($"\nLEAFCOLLISION: scanned {frames.Count} frame(s) - no overlaps detected.");
                        Test1.Telemetry.Telemetry.TrackEvent("LEAFCOLLISION", new System.Collections.Generic.Dictionary<string, string> { ["command_status"] = "Succeeded", ["count_collisions"] = "0" });
                        return;
                    }

                    // 3. Draw red bbox outlines.
                    int drawn = DrawCollisions(db, hits);
                    // Here drawn equals hits.Count, because DrawCollisions adds one polyline per
                    // hit and returns only after its commit.
                    ed.WriteMessage(
                        $"\nLEAFCOLLISION: {hits.Count} overlap(s) across {frames.Count} frame(s) - " +
                        $"drew {drawn} marker(s) on '{CollisionLayerName}'.");
                    foreach (var c in hits)
                    {
                        ed.WriteMessage(
                            $"\n  frames ({c.FrameARow},{c.FrameACol}) × ({c.FrameBRow},{c.FrameBCol}) " +
                            $"overlap: [{c.MinX:F2},{c.MinY:F2}]-[{c.MaxX:F2},{c.MaxY:F2}]");
                    }
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFCOLLISION", new System.Collections.Generic.Dictionary<string, string> { ["command_status"] = "Succeeded", ["count_collisions"] = hits.Count.ToString() });
                }
                catch (System.Exception ex)
                {
                    // A transaction disposed without Commit rolls back, so a throw inside either
                    // helper leaves no partial changes from that transaction.
                    ed.WriteMessage("\nLEAFCOLLISION error: " + ex.Message);
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFCOLLISION", new System.Collections.Generic.Dictionary<string, string> { ["command_status"] = "Failed" });
                    Test1.Telemetry.Telemetry.TrackException(ex, "LeafCollisionCommand.LeafCollision");
                }
            }
        }

        // --- Helpers ---

        // Read every 4-vertex closed polyline on LEAF-TRACKERS with LEAFFRAMECELL
        // XData into a PackedFrame. Skips malformed entries silently.
        private static List<FramePacker.PackedFrame> ReadTrackerFrames(Database db)
        {
            var frames = new List<FramePacker.PackedFrame>();
            // A read-only pass; the Commit at the end just closes the transaction normally, since
            // nothing is modified.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(
                    bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);

                foreach (ObjectId id in btr)
                {
                    Polyline poly = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                    if (poly == null) continue;
                    if (!poly.Closed) continue;
                    // The layer name is compared without regard to case, so "leaf-trackers" also
                    // qualifies.
                    if (!string.Equals(poly.Layer, "LEAF-TRACKERS", System.StringComparison.OrdinalIgnoreCase)) continue;
                    // Only polylines with exactly four vertices are read; a closed rectangle drawn
                    // with a fifth vertex repeating the first is skipped.
                    if (poly.NumberOfVertices != 4) continue;

                    // Read LEAFFRAMECELL XData (row, col ints).
                    int row = 0, col = 0;
                    // The buffer is null when the polyline has no LEAFFRAMECELL data. A continue
                    // inside the using block still disposes the buffer.
                    using (ResultBuffer rb = poly.GetXDataForApplication("LEAFFRAMECELL"))
                    {
                        if (rb == null) continue;
                        TypedValue[] vals = rb.AsArray();
                        int seen = 0;
                        // Row and column are taken as the first and second 16-bit integers in
                        // order, and other type codes such as the 1001 app-name entry are skipped.
                        // For example, [1001 "LEAFFRAMECELL", 1070 3, 1070 7] gives row 3 and col
                        // 7.
                        for (int i = 0; i < vals.Length && seen < 2; i++)
                        {
                            if (vals[i].TypeCode == (int)DxfCode.ExtendedDataInteger16)
                            {
                                if (seen == 0) row = Convert.ToInt32(vals[i].Value);
                                else col = Convert.ToInt32(vals[i].Value);
                                seen++;
                            }
                        }
                        // With fewer than two integers the cell is unknown, so the polyline is
                        // dropped instead of being given a default index of 0.
                        if (seen < 2) continue;
                    }

                    // Vertices are kept as (x, y) tuples in polyline order; bulges and elevation
                    // are not read.
                    var verts = new List<(double, double)>(4);
                    for (int i = 0; i < 4; i++)
                    {
                        var p = poly.GetPoint2dAt(i);
                        verts.Add((p.X, p.Y));
                    }
                    frames.Add(new FramePacker.PackedFrame { RowIndex = row, ColIndex = col, Vertices = verts });
                }
                tr.Commit();
            }
            return frames;
        }

        // Draw one closed polyline per Collision, bbox extent, colored by layer.
        internal static int DrawCollisions(Database db, IReadOnlyList<CollisionDetector.Collision> hits)
        {
            int drawn = 0;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                BlockTableRecord mspace = (BlockTableRecord)tr.GetObject(
                    bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                EnsureLayer(db, tr);

                foreach (var c in hits)
                {
                    var pl = new Polyline(4);
                    pl.Closed = true;
                    pl.Layer = CollisionLayerName;
                    // Color index 256 is ByLayer, so the red comes from the layer; changing the
                    // layer's color recolors every marker.
                    pl.Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
                    // Corners run counterclockwise from (MinX, MinY). For example, the box
                    // [1,2]-[4,6] gives (1,2), (4,2), (4,6), (1,6).
                    pl.AddVertexAt(0, new Autodesk.AutoCAD.Geometry.Point2d(c.MinX, c.MinY), 0, 0, 0);
                    pl.AddVertexAt(1, new Autodesk.AutoCAD.Geometry.Point2d(c.MaxX, c.MinY), 0, 0, 0);
                    pl.AddVertexAt(2, new Autodesk.AutoCAD.Geometry.Point2d(c.MaxX, c.MaxY), 0, 0, 0);
                    pl.AddVertexAt(3, new Autodesk.AutoCAD.Geometry.Point2d(c.MinX, c.MaxY), 0, 0, 0);
                    mspace.AppendEntity(pl);
                    tr.AddNewlyCreatedDBObject(pl, true);
                    drawn++;
                }
                tr.Commit();
            }
            return drawn;
        }

        private static void EnsureLayer(Database db, Transaction tr)
        {
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // An existing layer is left as it is, so a color the user changed on it is kept.
            if (lt.Has(CollisionLayerName))
                return;
            // The table is switched from read to write only when a new record has to be added.
            lt.UpgradeOpen();
            var rec = new LayerTableRecord();
            rec.Name = CollisionLayerName;
            rec.Color = Color.FromColorIndex(ColorMethod.ByAci, CollisionColorAci);
            lt.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }
    }
}
