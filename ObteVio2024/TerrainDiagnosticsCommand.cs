/*
 * Prints a terrain diagnostic report for the active drawing to the command line as the LEAFDIAG
 * command. The document is locked and one transaction is opened. Five reports then run in a fixed
 * order: the LEAFTOPO grid XRecord, 3DFACE entities, civil layer counts, setback checks and view
 * variables. The transaction is then committed. AutoCAD objects are reduced to plain values inside
 * the transaction, and TerrainDiagnosticsOrchestrator does the decoding and aggregation. A
 * telemetry scope wraps the run and records a success or failure event. An exception in any report
 * skips the reports after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Test1.Telemetry;

namespace ObteVio
{
    /// <summary>
    /// Diagnostic command for terrain debugging. Dumps:
    ///   1. The LEAFTOPO grid XRecord (center lat/lon, grid rows x cols,
    ///      drawing X/Y extents, elevation min/max).
    ///   2. Every 3DFACE entity in every layout, with per-layout and
    ///      per-layer counts and the overall bounding box.
    ///   3. The civil layer inventory and setback compliance.
    ///   4. The current view variables (VIEWDIR, VIEWCTR, VIEWSIZE, VIEWMODE).
    /// </summary>
    public class TerrainDiagnosticsCommand
    {
        /// <summary>
        /// Command entry point. Every database access goes through the single transaction opened
        /// below and passed to each report, and every object is opened ForRead.
        /// </summary>
        [CommandMethod("LEAFDIAG")]
        public void LeafDiagCommand()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;

            // The scope spans the error path and the closing banner too, so a failed run is still
            // inside it.
            using (Telemetry.BeginCommandScope("LEAFDIAG"))
            {
                ed.WriteMessage("\n== LEAFDIAG ==");
                try
                {
                    // Lock and transaction are shared by all five reports. ReportViewContext reads
                    // only system variables but runs inside the same block, so its output comes
                    // after the database reports.
                    using (doc.LockDocument())
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        ReportLeafTopoXRecord(ed, tr, db);
                        Report3DFaceEntities(ed, tr, db);
                        ReportCivilLayerInventory(ed, tr, db);
                        ReportSetbackCompliance(ed, tr, db);
                        ReportViewContext(ed, db);
                        // Nothing was opened for write, so the commit only ends the transaction.
                        // If an exception reaches the catch, the using block disposes the
                        // transaction without this commit.
                        tr.Commit();
                    }
                    // Reached only when every report returned normally; a failed view-variable
                    // read is caught inside ReportViewContext and still counts as success.
                    Telemetry.TrackEvent("LEAFDIAG", new Dictionary<string, string>
                    {
                        ["command_status"] = "Succeeded"
                    });
                }
                catch (System.Exception ex)
                {
                    // The exception is handed to ErrorLogger.LogAndSummarize and whatever text it
                    // returns is printed; the reports after the failing one produce no output.
                    ed.WriteMessage(ObteVio.Diagnostics.ErrorLogger.LogAndSummarize(ex, "LEAFDIAG"));
                    Telemetry.TrackEvent("LEAFDIAG", new Dictionary<string, string>
                    {
                        ["command_status"] = "Failed"
                    });
                }
                // Printed after both the success and the failure path.
                ed.WriteMessage("\n== end LEAFDIAG ==\n");
            }
        }

        // ===== 1. LEAFTOPO XRecord decode =======================================
        // The grid XRecord lives at
        //   NamedObjectsDictionary > LEAFTOPO > grid
        // and contains, in order:
        //   [0] centerLat (double)        [1] centerLon (double)
        //   [2] rows (int32)               [3] cols (int32)
        //   [4 .. 4+N-1] elevations (double, metres)
        //   [4+N]   drawingXMin             [4+N+1]   drawingXMax
        //   [4+N+2]  drawingYMin             [4+N+3]  drawingYMax
        private static void ReportLeafTopoXRecord(
            Editor ed, Transaction tr, Database db)
        {
            ed.WriteMessage("\n-- LEAFTOPO XRecord --");

            // Each missing level prints a one-line note and returns early, so the later reports
            // still run.
            var nod = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead)
                as DBDictionary;
            if (nod == null || !nod.Contains("LEAFTOPO"))
            {
                ed.WriteMessage("\n  LEAFTOPO dictionary: NOT PRESENT");
                return;
            }
            var leafTopo = tr.GetObject(nod.GetAt("LEAFTOPO"), OpenMode.ForRead)
                as DBDictionary;
            if (leafTopo == null || !leafTopo.Contains("grid"))
            {
                ed.WriteMessage("\n  LEAFTOPO dictionary present but no 'grid' key");
                return;
            }
            var xrec = tr.GetObject(leafTopo.GetAt("grid"), OpenMode.ForRead)
                as Xrecord;
            // If the "grid" entry is not an Xrecord or holds no data, values stays null and
            // rawValues stays empty. The decoder then reports "0 values (need >= 4)".
            var rb = xrec?.Data;
            var values = rb?.AsArray();
            // Collapse to a plain object list for the decoder, which works
            // on .NET types only.
            var rawValues = new System.Collections.Generic.List<object>();
            if (values != null)
            {
                for (int i = 0; i < values.Length; i++)
                    rawValues.Add(values[i].Value);
            }
            // Present is false only when fewer than four values exist. Example: rows=3, cols=3
            // gives 9 cells and ExpectedBase=13. Elevations then sit at indices 4..12 and the
            // extents at 13..16, so a complete record holds 17 values.
            var grid = TerrainDiagnosticsOrchestrator.DecodeLeafTopoGrid(rawValues);
            if (!grid.Present)
            {
                ed.WriteMessage("\n  " + grid.Note);
                return;
            }

            double centerLat = grid.CenterLat;
            double centerLon = grid.CenterLon;
            int rows = grid.Rows;
            int cols = grid.Cols;
            ed.WriteMessage(
                $"\n  centerLat = {centerLat:F4}");
            ed.WriteMessage(
                $"\n  centerLon = {centerLon:F4}");
            ed.WriteMessage(
                $"\n  rows = {rows}, cols = {cols}");
            // The "+ 2" threshold is the decoder's condition for the two X extents, so the printed
            // expectation matches what the X line below needs.
            ed.WriteMessage(
                $"\n  total values = {grid.ValueCount} (expected >= {grid.ExpectedBase + 2})");

            // Post-elevation values carry the four drawing extents.
            if (grid.ValueCount >= grid.ExpectedBase + 2)
            {
                // X extents need two values past the elevations; Y extents need four
                // (HasDrawingExtents). Example: a 3x3 grid with 15 values prints drawingX but not
                // drawingY.
                ed.WriteMessage(
                    $"\n  drawingX = [{grid.DrawingXMin:F3} .. {grid.DrawingXMax:F3}]");
            }
            if (grid.HasDrawingExtents)
            {
                ed.WriteMessage(
                    $"\n  drawingY = [{grid.DrawingYMin:F3} .. {grid.DrawingYMax:F3}]");
            }

            // Elevation range of the stored slab, to compare with the
            // 3DFACE Z report below.
            if (grid.HasElevRange)
            {
                // HasElevRange is false when no elevation was scanned, for instance when rows*cols
                // is zero or negative or the record stops at index 4. A short record yields a
                // range over only the cells present: 3x3 with 6 values scans just indices 4 and 5.
                ed.WriteMessage(
                    $"\n  elev range (metres) = [{grid.ElevMin:F2} .. {grid.ElevMax:F2}]  span={grid.ElevSpan:F2}m");
            }
        }

        // ===== 2. 3DFACE entities =================================================
        // Walk every layout block table record and count faces; report the
        // bounding-box extent across all vertices so the Z span can be
        // compared to the XRecord's stored elevation range.
        private static void Report3DFaceEntities(
            Editor ed, Transaction tr, Database db)
        {
            ed.WriteMessage("\n-- 3DFACE entities in drawing --");
            // Collect raw vertex data inside the transaction; the
            // aggregation (AggregateFaces) then works on plain .NET types.
            var collectedFaces = new System.Collections.Generic.List<
                TerrainDiagnosticsOrchestrator.FaceRecord>();
            // Unlike CountModelSpaceEntitiesByLayer, this uses an as-cast and does not check the
            // result.
            var blockTable = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
            int spaceCount = 0;
            int spacesWithFaces = 0;
            foreach (ObjectId blockId in blockTable)
            {
                var btr = tr.GetObject(blockId, OpenMode.ForRead) as BlockTableRecord;
                // Only layout records (model space and paper space layouts) are walked; faces
                // inside block definitions are not counted. spaceCount counts every layout, with
                // or without faces.
                if (btr == null || !btr.IsLayout) continue;
                spaceCount++;
                int faceCount = 0;
                foreach (ObjectId entId in btr)
                {
                    // The as-cast to Face keeps 3DFACE entities and skips every other entity type.
                    var face = tr.GetObject(entId, OpenMode.ForRead) as Face;
                    if (face == null) continue;
                    faceCount++;
                    var verts = new System.Collections.Generic.List<
                        TerrainDiagnosticsOrchestrator.FaceVertex>(4);
                    // All four corners are read for every face; a three-sided face repeats a
                    // corner, which leaves the min/max bounds unchanged.
                    for (short vIdx = 0; vIdx < 4; vIdx++)
                    {
                        var v = face.GetVertexAt(vIdx);
                        verts.Add(new TerrainDiagnosticsOrchestrator.FaceVertex(v.X, v.Y, v.Z));
                    }
                    collectedFaces.Add(new TerrainDiagnosticsOrchestrator.FaceRecord
                    {
                        Layer = face.Layer,
                        Vertices = verts,
                    });
                }
                // Layouts without faces print no line but are still included in spaceCount.
                if (faceCount > 0)
                {
                    spacesWithFaces++;
                    ed.WriteMessage(
                        $"\n  space '{btr.Name}': {faceCount} face(s)");
                }
            }
            // TotalFaces is the length of the collected list; per-layer counts group layer names
            // case-insensitively.
            var agg = TerrainDiagnosticsOrchestrator.AggregateFaces(collectedFaces);
            ed.WriteMessage(
                $"\n  total 3DFACE entities = {agg.TotalFaces} across {spaceCount} layout(s), {spacesWithFaces} layout(s) contained faces");
            // With no faces the aggregator returns zero bounds, so the report stops here rather
            // than print a misleading box.
            if (agg.TotalFaces == 0)
            {
                ed.WriteMessage("\n  => NO 3DFACE entities anywhere in the drawing.");
                ed.WriteMessage("\n     LEAFTOPO's face loop either never ran, or threw before Commit.");
                return;
            }

            ed.WriteMessage("\n  bounding box:");
            ed.WriteMessage($"\n    X = [{agg.XMin:F3} .. {agg.XMax:F3}]  (span {agg.XMax - agg.XMin:F3})");
            ed.WriteMessage($"\n    Y = [{agg.YMin:F3} .. {agg.YMax:F3}]  (span {agg.YMax - agg.YMin:F3})");
            ed.WriteMessage($"\n    Z = [{agg.ZMin:F3} .. {agg.ZMax:F3}]  (span {agg.ZMax - agg.ZMin:F3})");

            ed.WriteMessage("\n  by layer:");
            // Layer state stays "?" when the layer table cannot be read, the name is not in the
            // table, or the record does not open as a LayerTableRecord.
            var lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
            foreach (var kv in agg.PerLayerCounts)
            {
                string openState = "?";
                if (lt != null)
                {
                    if (lt.Has(kv.Key))
                    {
                        var ltr = tr.GetObject(lt[kv.Key], OpenMode.ForRead) as LayerTableRecord;
                        if (ltr != null)
                            openState = $"IsOff={ltr.IsOff}, IsFrozen={ltr.IsFrozen}";
                    }
                }
                ed.WriteMessage($"\n    '{kv.Key}': {kv.Value} face(s)  [{openState}]");
            }
        }

        /// <summary>
        /// Raster counts and bounds come from SiteRasterSources, and the bounds line appears only
        /// when TryGetSiteRasterBounds returns true. One model-space pass counts InventoryLayers.
        /// Roads, fence, setbacks and awareness are then formatted from that same dictionary, so
        /// any group layer absent from InventoryLayers shows 0.
        /// </summary>
        private static void ReportCivilLayerInventory(Editor ed, Transaction tr, Database db)
        {
            ed.WriteMessage("\n-- civil layer inventory --");
            var rasterCounts = ObteVio.Pvcase.SiteRasterSources.CountSiteRasterSources(tr, db);
            ed.WriteMessage("\n  Site rasters: " +
                $"{rasterCounts.LeafSiteRaster} LEAF-SITE-RASTER + " +
                $"{rasterCounts.GeoMap} AcDbGeoMap.");
            Extents3d rasterBounds;
            if (ObteVio.Pvcase.SiteRasterSources.TryGetSiteRasterBounds(tr, db, out rasterBounds))
                ed.WriteMessage("\n  Site raster bounds: " + FormatBounds(rasterBounds));

            var counts = CountModelSpaceEntitiesByLayer(
                tr,
                db,
                ObteVio.Pvcase.CivilLayers.InventoryLayers);
            ed.WriteMessage("\n  Roads: " +
                FormatLayerCounts(counts, ObteVio.Pvcase.CivilLayers.RoadCenterlineLayers, " + ") + ".");
            ed.WriteMessage("\n  Fence: " +
                FormatLayerCounts(counts, ObteVio.Pvcase.CivilLayers.FenceLayers, " + ") + ".");
            ed.WriteMessage("\n  Setbacks present: " +
                FormatLayerCounts(counts, ObteVio.Pvcase.CivilLayers.SetbackLayers, ", ") + ".");

            // The awareness total only decides between listing the per-layer counts and printing
            // the fixed "none detected" line.
            int awarenessTotal = 0;
            foreach (var layer in ObteVio.Pvcase.CivilLayers.AwarenessLayers)
                awarenessTotal += GetCount(counts, layer);
            if (awarenessTotal > 0)
            {
                ed.WriteMessage("\n  Civil awareness: " +
                    FormatLayerCounts(counts, ObteVio.Pvcase.CivilLayers.AwarenessLayers, ", ") + ".");
            }
            else
            {
                ed.WriteMessage("\n  Civil awareness: no substation/conduit/power/wetland/boundary layers detected.");
            }
        }

        /// <summary>
        /// Tracker and fence checks each print either their status or a "No &lt;layer&gt; polylines
        /// present" line. The collection setback gets its own model-space count and prints only
        /// when that count is above zero.
        /// </summary>
        private static void ReportSetbackCompliance(Editor ed, Transaction tr, Database db)
        {
            ed.WriteMessage("\n-- setback compliance --");
            var arraySetback = ObteVio.Pvcase.SetbackZones.CheckTrackerCompliance(tr, db);
            if (arraySetback.HasSetbacks)
                ed.WriteMessage("\n  " + arraySetback.FormatStatus("trackers"));
            else
                ed.WriteMessage("\n  No " + ObteVio.Pvcase.SetbackZones.LayerName(ObteVio.Pvcase.SetbackKind.ArraySetback) + " polylines present.");

            var fenceSetback = ObteVio.Pvcase.SetbackZones.CheckFenceCompliance(tr, db);
            if (fenceSetback.HasSetbacks)
                ed.WriteMessage("\n  " + fenceSetback.FormatStatus("fence polylines"));
            else
                ed.WriteMessage("\n  No " + ObteVio.Pvcase.SetbackZones.LayerName(ObteVio.Pvcase.SetbackKind.FenceSetback) + " polylines present.");

            // A second full model-space pass with a one-element layer list, separate from the
            // inventory pass.
            var collectionCounts = CountModelSpaceEntitiesByLayer(
                tr,
                db,
                new[] { ObteVio.Pvcase.SetbackZones.LayerName(ObteVio.Pvcase.SetbackKind.CollectionSetback) });
            int collectionCount = GetCount(collectionCounts, ObteVio.Pvcase.SetbackZones.LayerName(ObteVio.Pvcase.SetbackKind.CollectionSetback));
            if (collectionCount > 0)
            {
                ed.WriteMessage($"\n  Collection setback: {collectionCount} " +
                    ObteVio.Pvcase.SetbackZones.LayerName(ObteVio.Pvcase.SetbackKind.CollectionSetback) +
                    " polyline(s) present; collection footprint placement check is not wired yet.");
            }
        }

        /// <summary>
        /// Counts model-space entities per expected layer. Each non-blank layer is seeded with
        /// zero, so layers without entities report 0. Keys are case-insensitive, so "FENCE" and
        /// "fence" share one entry. An entity is counted once, under the first matching layer in
        /// array order.
        /// </summary>
        private static Dictionary<string, int> CountModelSpaceEntitiesByLayer(
            Transaction tr,
            Database db,
            string[] layers)
        {
            var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var layer in layers)
            {
                if (!string.IsNullOrWhiteSpace(layer) && !result.ContainsKey(layer))
                    result.Add(layer, 0);
            }

            // Direct casts: a missing block table or model space throws and ends LEAFDIAG through
            // the outer catch.
            var blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            var model = (BlockTableRecord)tr.GetObject(
                blockTable[BlockTableRecord.ModelSpace],
                OpenMode.ForRead);
            foreach (ObjectId entId in model)
            {
                var ent = tr.GetObject(entId, OpenMode.ForRead) as Entity;
                if (ent == null) continue;
                // A null layer becomes "", which LayerMatches never matches because blank expected
                // layers are skipped.
                string entLayer = ent.Layer ?? "";
                foreach (var expected in layers)
                {
                    if (string.IsNullOrWhiteSpace(expected)) continue;
                    if (LayerMatches(entLayer, expected))
                    {
                        result[expected]++;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Matches exactly, ignoring case, or by suffix after "|" (xref-dependent layer names) or
        /// "$0$" (bound xref names). Example: "SITE|ROAD-CL" and "SITE$0$ROAD-CL" match "ROAD-CL",
        /// but "MYROAD-CL" does not, because a separator is required.
        /// </summary>
        private static bool LayerMatches(string actualLayer, string expectedLayer)
        {
            if (string.Equals(actualLayer, expectedLayer, StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.IsNullOrWhiteSpace(actualLayer) || string.IsNullOrWhiteSpace(expectedLayer))
                return false;
            return actualLayer.EndsWith("|" + expectedLayer, StringComparison.OrdinalIgnoreCase)
                || actualLayer.EndsWith("$0$" + expectedLayer, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds "count name" pairs joined by separator in array order. Example: counts {A:2},
        /// layers [A, B], " + " gives "2 A + 0 B". An empty array gives "".
        /// </summary>
        private static string FormatLayerCounts(
            Dictionary<string, int> counts,
            string[] layers,
            string separator)
        {
            string result = "";
            for (int i = 0; i < layers.Length; i++)
            {
                if (i > 0) result += separator;
                result += GetCount(counts, layers[i]) + " " + layers[i];
            }
            return result;
        }

        /// <summary>
        /// A null dictionary or a missing key reads as 0, so unseeded layers still format.
        /// </summary>
        private static int GetCount(Dictionary<string, int> counts, string layer)
        {
            int value;
            return counts != null && counts.TryGetValue(layer, out value) ? value : 0;
        }

        /// <summary>
        /// Only X and Y are printed, rounded to three decimals; Z from the extents is dropped.
        /// </summary>
        private static string FormatBounds(Extents3d bounds)
        {
            // Format: "X=[a .. b], Y=[c .. d]".
            return "X=[" + bounds.MinPoint.X.ToString("F3") + " .. " + bounds.MaxPoint.X.ToString("F3") + "], " +
                   "Y=[" + bounds.MinPoint.Y.ToString("F3") + " .. " + bounds.MaxPoint.Y.ToString("F3") + "]";
        }

        // ===== 3. View / UCS context =============================================
        // Reports the view system variables so a top-down plan view can be
        // told apart from a 3D view when judging how the mesh looks.
        private static void ReportViewContext(Editor ed, Database db)
        {
            // This report has its own try/catch, so a failed read or cast prints one line and
            // LEAFDIAG still ends as succeeded.
            ed.WriteMessage("\n-- view / UCS context --");
            try
            {
                // The casts assume the boxed types returned for these variables; a mismatch throws
                // into the local catch and skips all the view lines.
                var viewDir = (Point3d)Application.GetSystemVariable("VIEWDIR");
                var viewCtr = (Point3d)Application.GetSystemVariable("VIEWCTR");
                double viewSize = Convert.ToDouble(Application.GetSystemVariable("VIEWSIZE"));
                int viewMode = Convert.ToInt32(Application.GetSystemVariable("VIEWMODE"));
                ed.WriteMessage(
                    $"\n  VIEWDIR = {viewDir.X:F2}, {viewDir.Y:F2}, {viewDir.Z:F2}");
                ed.WriteMessage(
                    $"\n  VIEWCTR = {viewCtr.X:F2}, {viewCtr.Y:F2}, {viewCtr.Z:F2}");
                ed.WriteMessage(
                    $"\n  VIEWSIZE = {viewSize:F2}  (height of the screen in drawing units)");
                ed.WriteMessage($"\n  VIEWMODE = {viewMode}");
                ed.WriteMessage(
                    "\n  Tip: if VIEWDIR is (0,0,1) you're in top/plan view and the mesh "
                    + "should project visibly; if VIEWDIR shows anything else you're in a 3D view.");
            }
            catch (System.Exception vex)
            {
                ed.WriteMessage("\n  failed to read view vars: " + vex.Message);
            }
        }
    }
}
