/*
 * Provides two diagnostic commands for combiner box placement that rebuild the same panel-group
 * inputs and alley set, then report on them. RunDebug reads panel-group data through
 * CombinerAutoCmd and builds per-group panel inputs inside a transaction. It then writes group
 * outlines and combiner positions to a JSON file in the temp folder and runs AlleyDetector.Detect.
 * After that it rewrites that file to fill in the inter-group aisles, prints alley tables, and
 * draws alleys and group centroids on a debug layer. RunDiag repeats the read, build and detect
 * steps with the same default arguments. It then classifies every box in App.gInverterList using
 * point-in-polygon tests against group outlines and the distance to alley centerlines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using ObteVio.CombinerPlacement;

namespace ObteVio
{
    /// <summary>
    /// Diagnostics for combiner box placement.
    ///
    /// RunDebug
    ///   - Reads panel group data.
    ///   - Runs BuildPanelGroupInputsWithCoordResolution.
    ///   - Runs AlleyDetector.Detect.
    ///   - Reports diagnostic info to the command line: number of
    ///     panel groups, number of detected alleys split by
    ///     kind (inner-row / inter-group / tracker), and a listing of
    ///     each.
    ///   - Writes group outlines, combiner positions and aisles to a
    ///     JSON file in the temp folder.
    ///   - Draws cyan polylines for inner-row gaps and magenta
    ///     polylines for inter-group aisles on the LEAF-DEBUG layer.
    ///
    /// RunDiag
    ///   - For each combiner box currently in App.gInverterList,
    ///     reports whether it sits inside a panel group (bad), in an
    ///     inner-row gap (bad), or in an inter-group aisle (good).
    /// </summary>
    public class CombinerDebugCmd : AcadCommandBase
    {
        /// <summary>
        /// Layer that holds every entity DrawDebugGeometry creates. EraseAllOnLayer clears this
        /// layer by name before each redraw, so anything else placed on it is erased too.
        /// </summary>
        private const string DEBUG_LAYER = "LEAF-DEBUG";
        /// <summary>
        /// AutoCAD Color Index values. Cyan and magenta tell the alley kinds apart, and yellow
        /// marks group centroids and their labels.
        /// </summary>
        private const short COLOR_CYAN    = 4;
        private const short COLOR_MAGENTA = 6;
        private const short COLOR_YELLOW  = 2;
        private const short COLOR_GREEN   = 3;
        private const short COLOR_RED     = 1;

        /// <summary>
        /// Later steps depend on earlier ones: alleys come from the built groups, and the aisle
        /// patch expects the JSON file from step 2b. A failure to read groups or to detect alleys
        /// ends the command. Failures in the JSON and drawing steps are only reported, and the
        /// command goes on.
        /// </summary>
        public void RunDebug()
        {
            mWriter.WriteMessage("\n\n=== LEAFCOMBINERDEBUG ===");

            // 1. Read panel groups.
            var pGroupCommand = new CombinerAutoCmd();
            List<PanelGroupData> pGroupList;
            try
            {
                // Any exception here ends the command, because every later step needs this list.
                pGroupList = pGroupCommand.ReadAllPanelGroupData(false);
            }
            catch (Exception ex)
            {
                mWriter.WriteMessage("\nFailed to read panel groups: " + ex.Message);
                return;
            }

            // A null list is reported as 0 entries, and the sample listing below is skipped for
            // it.
            mWriter.WriteMessage($"\n\nRaw PanelGroupData entries from GetPanelGroupData: {pGroupList?.Count ?? 0}");
            if (pGroupList != null)
            {
                // Only the first five entries are printed. For example, 8 entries print [0] to [4]
                // followed by "... (3 more)".
                int sample = Math.Min(pGroupList.Count, 5);
                for (int i = 0; i < sample; i++)
                {
                    var pg = pGroupList[i];
                    if (pg == null) { mWriter.WriteMessage($"\n  [{i}] null"); continue; }
                    // Missing fields print as NULL so incomplete groups stand out. rowAngle is
                    // stored in radians and converted for display; for example, 0.5236 prints as
                    // 30.0°.
                    mWriter.WriteMessage(
                        $"\n  [{i}] handle={pg.handle ?? "null"} " +
                        $"matrixJson={(pg.matrixJson == null ? "NULL" : "set(" + (pg.matrixJson.Rows?.Count ?? 0) + " rows)")} " +
                        $"panelDef={(pg.panelDef != null ? "set" : "NULL")} " +
                        $"panelGroupJson={(pg.panelGroupJson != null ? "set" : "NULL")} " +
                        $"rowAngle={(pg.rowAngle * 180 / Math.PI):F1}°");
                }
                if (pGroupList.Count > sample)
                    mWriter.WriteMessage($"\n  ... ({pGroupList.Count - sample} more)");
            }

            // 2. Build the per-group inputs.
            List<PanelGroupInputXY> groups;
            List<string> rejections;
            // The transaction is only used for reads during the build. Committing it simply ends
            // it.
            using (var tr = mDb.TransactionManager.StartTransaction())
            {
                groups = pGroupCommand.BuildPanelGroupInputsWithCoordResolution(
                    pGroupList, mDb, tr, out rejections);
                tr.Commit();
            }

            mWriter.WriteMessage($"\n\nPanel groups passing BuildPanelGroupInputs filters: {groups.Count}");
            if (rejections.Count > 0)
            {
                mWriter.WriteMessage($"\nRejected by BuildPanelGroupInputs:");
                // Up to ten rejection reasons are listed. For example, 14 rejections print ten
                // lines and then "... (4 more rejections)".
                int max = Math.Min(rejections.Count, 10);
                for (int i = 0; i < max; i++) mWriter.WriteMessage($"\n  {rejections[i]}");
                if (rejections.Count > max)
                    mWriter.WriteMessage($"\n  ... ({rejections.Count - max} more rejections)");
            }

            // Dump bbox and centroid of every group so the array extents
            // can be sanity-checked.
            for (int i = 0; i < groups.Count; i++)
            {
                var g = groups[i];
                // The centroid is the plain mean of panel centers. The bounding box is built from
                // the same centers, so it spans panel midpoints rather than panel edges. The min
                // and max values start at the extreme doubles so that the first panel sets both
                // bounds.
                double cx = 0, cy = 0;
                double minX = double.MaxValue, maxX = double.MinValue;
                double minY = double.MaxValue, maxY = double.MinValue;
                for (int j = 0; j < g.Panels.Count; j++)
                {
                    var c = g.Panels[j].Center;
                    cx += c.X; cy += c.Y;
                    if (c.X < minX) minX = c.X;
                    if (c.X > maxX) maxX = c.X;
                    if (c.Y < minY) minY = c.Y;
                    if (c.Y > maxY) maxY = c.Y;
                }
                cx /= g.Panels.Count;
                cy /= g.Panels.Count;
                double angDeg = g.RowAngleRad * 180 / Math.PI;
                // InvariantCulture keeps '.' as the decimal mark on every locale. F0 rounds the
                // coordinates to whole drawing units.
                mWriter.WriteMessage(string.Format(CultureInfo.InvariantCulture,
                    "\n  [{0}] id={1} panels={2} rowAngle={3:F1}° " +
                    "bbox=({4:F0},{5:F0})..({6:F0},{7:F0}) " +
                    "centroid=({8:F0},{9:F0})",
                    i, g.GroupId, g.Panels.Count, angDeg, minX, minY, maxX, maxY, cx, cy));
            }

            // 2b. Dump per-group polyline(s) of the panel-group outline
            //     so external tools can draw the actual shape, not just
            //     the bounding rect.
            //     Output JSON: groupHandle, polylineIndex, vertices.
            try
            {
                // The JSON is assembled by hand. firstG controls comma placement across all
                // groups, so outlines from different groups join into one flat "groups" array.
                var sb = new System.Text.StringBuilder();
                sb.Append("{\"groups\":[");
                bool firstG = true;
                using (var tr = mDb.TransactionManager.StartTransaction())
                {
                    for (int gi = 0; gi < pGroupList.Count; gi++)
                    {
                        var pg = pGroupList[gi];
                        if (pg == null) continue;
                        // A group without a handle gets a positional name; for example, the fourth
                        // entry becomes "pg3".
                        string gname = pg.handle ?? ("pg" + gi);
                        try
                        {
                            // A group may have several outline polylines. Each outline with at
                            // least three vertices becomes its own entry, and polyIdx keeps the
                            // original index, so skipped outlines leave gaps in the numbering.
                            var polys = pg.GetPolylineOutlines(tr);
                            for (int poly = 0; poly < polys.Count; poly++)
                            {
                                var p = polys[poly];
                                if (p.NumberOfVertices < 3) continue;
                                if (!firstG) sb.Append(",");
                                firstG = false;
                                sb.Append($"{{\"group\":\"{gname}\",\"polyIdx\":{poly},\"verts\":[");
                                for (int v = 0; v < p.NumberOfVertices; v++)
                                {
                                    var pt = p.GetPoint2dAt(v);
                                    if (v > 0) sb.Append(",");
                                    // Coordinates are written with one decimal in InvariantCulture
                                    // so the decimal mark is always '.', which JSON number syntax
                                    // requires.
                                    sb.Append(
                                        $"[{pt.X.ToString("F1", CultureInfo.InvariantCulture)},{pt.Y.ToString("F1", CultureInfo.InvariantCulture)}]");
                                }
                                sb.Append("]}");
                            }
                        }
                        catch { /* polyline read failure; skip */ }
                    }
                    tr.Commit();
                }
                sb.Append("],\"combiners\":[");
                // Combiners come from the static list as it stands before the GetAllInverters call
                // in step 4. Each entry carries the box number and the insert point's X and Y.
                if (App.gInverterList != null)
                {
                    bool firstCombiner = true;
                    foreach (var inv in App.gInverterList)
                    {
                        if (!firstCombiner) sb.Append(",");
                        firstCombiner = false;
                        sb.Append(
                            $"{{\"id\":{inv.mNumber},\"x\":{inv.mInsertPt.X.ToString("F1", CultureInfo.InvariantCulture)},\"y\":{inv.mInsertPt.Y.ToString("F1", CultureInfo.InvariantCulture)}}}");
                    }
                }
                // The aisles array is written empty with exactly the text that the later Replace
                // searches for. Changing the spacing here would make that patch match nothing.
                sb.Append("],\"aisles\":[");
                // (placeholder – aisles are appended after AlleyDetector.Detect runs,
                //  so we leave the array empty here and patch it below.)
                sb.Append("]}");
                // The fixed file name in the user temp folder means each run overwrites the
                // previous file.
                string jsonPath = Path.Combine(Path.GetTempPath(), "combiner_debug_shapes.json");
                File.WriteAllText(jsonPath, sb.ToString());
                mWriter.WriteMessage($"\nShape data written to: {jsonPath}");
            }
            catch (Exception ex)
            {
                mWriter.WriteMessage($"\nFailed to write shape data: {ex.Message}");
            }

            // 3. Detect alleys.
            IReadOnlyList<Alley> alleys;
            // A detection failure ends the command, because the counts, the table and the drawing
            // all need the alley list.
            try
            {
                // The arguments are AlleyDetector's defaults (the parallel tolerance is 5° in
                // radians). RunDiag passes the same values so both commands see the same alleys.
                alleys = AlleyDetector.Detect(groups, AlleyDetector.DefaultMinAlleyWidth, AlleyDetector.DefaultMaxRoadWidth, AlleyDetector.DefaultParallelToleranceRad, AlleyDetector.DefaultMinAisleWidth);
            }
            catch (Exception ex)
            {
                mWriter.WriteMessage($"\nAlleyDetector failed: {ex.Message}");
                return;
            }

            // Patch the shape JSON with alley data too, so the polygon
            // viewer can render aisles without a second tool run.
            try
            {
                // Re-reads the file written in step 2b. If that write failed, the read throws and
                // the catch below skips the patch.
                string jsonPath = Path.Combine(Path.GetTempPath(), "combiner_debug_shapes.json");
                string existing = File.ReadAllText(jsonPath);
                // Build alley JSON to splice in
                var asb = new System.Text.StringBuilder();
                asb.Append("[");
                bool first = true;
                foreach (var al in alleys)
                {
                    // Only inter-group aisles are written to the JSON, and inner-row and tracker
                    // alleys are left out. Each entry holds the start (sx, sy), the end (ex, ey)
                    // and the width w.
                    if (al.Kind != AlleyKind.InterGroup) continue;
                    if (!first) asb.Append(",");
                    first = false;
                    asb.Append(
                        $"{{\"sx\":{al.StartWorld.X.ToString("F1", CultureInfo.InvariantCulture)}," +
                        $"\"sy\":{al.StartWorld.Y.ToString("F1", CultureInfo.InvariantCulture)}," +
                        $"\"ex\":{al.EndWorld.X.ToString("F1", CultureInfo.InvariantCulture)}," +
                        $"\"ey\":{al.EndWorld.Y.ToString("F1", CultureInfo.InvariantCulture)}," +
                        $"\"w\":{al.Width.ToString("F1", CultureInfo.InvariantCulture)}}}");
                }
                asb.Append("]");
                // Replace the placeholder "aisles":[] with actual data.
                existing = existing.Replace("\"aisles\":[]",
                    $"\"aisles\":{asb.ToString()}");
                // With no inter-group aisles, asb is "[]", so the replace leaves the file text as
                // it was.
                File.WriteAllText(jsonPath, existing);
            }
            catch { /* best-effort */ }

            // Per-kind counts for the summary line. Each count is a separate pass over the alley
            // list.
            int innerRow = alleys.Count(a => a.Kind == AlleyKind.InnerRow);
            int interGroup = alleys.Count(a => a.Kind == AlleyKind.InterGroup);
            int trackerW = alleys.Count(a => a.Kind == AlleyKind.TrackerRow);
            mWriter.WriteMessage(
                $"\n\nAlleys detected: {alleys.Count} total  " +
                $"({innerRow} inner-row, {interGroup} inter-group aisles, {trackerW} tracker)");

            if (alleys.Count > 0)
            {
                // The header columns follow the format widths below. Kind is left-aligned in 12
                // characters, width uses 6 with one decimal, angle uses 5, and coordinates use 7,
                // rounded to whole units.
                mWriter.WriteMessage("\n\n  kind         width    angle       start            end");
                for (int i = 0; i < alleys.Count; i++)
                {
                    var a = alleys[i];
                    double deg = a.RowAngleRad * 180 / Math.PI;
                    mWriter.WriteMessage(string.Format(CultureInfo.InvariantCulture,
                        "\n  {0,-12} {1,6:F1}  {2,5:F1}°  " +
                        "({3,7:F0},{4,7:F0})  " +
                        "({5,7:F0},{6,7:F0})",
                        a.Kind.ToString(), a.Width, deg, a.StartWorld.X, a.StartWorld.Y, a.EndWorld.X, a.EndWorld.Y));
                }
            }

            // 4. Also report current equipment count in the drawing.
            App.gDocumentEventHandler?.GetAllInverters(mDoc);
            // Both equipment lists are read after GetAllInverters. If the handler is null, that
            // call is skipped and the lists are read as they are. A null list counts as 0.
            int boxCount = App.gInverterList?.Count ?? 0;
            int l2Count  = App.gL2CollectorList?.Count ?? 0;
            mWriter.WriteMessage($"\n\nEquipment in drawing: {boxCount} L1 (combiner boxes) + {l2Count} L2 (central inverters)");

            // 5. Draw debug visualization.
            try
            {
                // Drawing runs last, so a failure here is reported without affecting the text
                // output above.
                int drawn = DrawDebugGeometry(groups, alleys);
                mWriter.WriteMessage($"\nDrew {drawn} debug entities on layer '{DEBUG_LAYER}'. " +
                    "(Cyan = inner-row gaps, magenta = inter-group aisles, yellow dots = group centroids.)");
            }
            catch (Exception ex)
            {
                mWriter.WriteMessage($"\nFailed to draw debug geometry: {ex.Message}");
            }

            mWriter.WriteMessage("\n\n=== END LEAFCOMBINERDEBUG ===\n");
        }

        /// <summary>
        /// Builds groups, alleys and outline polygons fresh on each run, then prints one
        /// classification line per combiner box followed by a summary. Unlike RunDebug, the group
        /// read and alley detection here are not wrapped in try/catch, so their exceptions leave
        /// the command.
        /// </summary>
        public void RunDiag()
        {
            mWriter.WriteMessage("\n\n=== LEAFCOMBINERDIAG ===");

            App.gDocumentEventHandler?.GetAllInverters(mDoc);
            int boxCount = App.gInverterList?.Count ?? 0;
            // With no boxes there is nothing to classify, so the command stops before reading and
            // building the groups.
            if (boxCount == 0)
            {
                mWriter.WriteMessage("\nNo combiner boxes in drawing. Run Place All Equipment first.");
                return;
            }

            // Re-derive groups + alleys so we can classify each combiner.
            var pGroupCommand = new CombinerAutoCmd();
            var pGroupList = pGroupCommand.ReadAllPanelGroupData(false);
            List<PanelGroupInputXY> groups;
            using (var tr = mDb.TransactionManager.StartTransaction())
            {
                groups = pGroupCommand.BuildPanelGroupInputsWithCoordResolution(
                    pGroupList, mDb, tr, out _);
                tr.Commit();
            }
            // Uses the same default arguments as RunDebug, so both commands classify against the
            // same alleys.
            var alleys = AlleyDetector.Detect(groups, AlleyDetector.DefaultMinAlleyWidth, AlleyDetector.DefaultMaxRoadWidth, AlleyDetector.DefaultParallelToleranceRad, AlleyDetector.DefaultMinAisleWidth);

            // Build polygon outlines too, so we can tell whether a combiner
            // is inside a panel group (bad) vs in an inner-row gap (bad)
            // vs in an inter-group aisle (good).
            var groupPolygons = new List<List<Point2d>>();
            // Outlines from all groups are flattened into one list. A box counts as inside if any
            // outline contains it, whichever group that outline came from.
            using (var tr = mDb.TransactionManager.StartTransaction())
            {
                foreach (var pg in pGroupList)
                {
                    try
                    {
                        var polylines = pg.GetPolylineOutlines(tr);
                        foreach (var pl in polylines)
                        {
                            var verts = new List<Point2d>();
                            for (int i = 0; i < pl.NumberOfVertices; i++)
                                verts.Add(pl.GetPoint2dAt(i));
                            // Outlines with fewer than three vertices enclose no area, and
                            // PointInPolygon returns false for them anyway.
                            if (verts.Count >= 3) groupPolygons.Add(verts);
                        }
                    }
                    catch { /* missing polyline; skip */ }
                }
                tr.Commit();
            }

            // Classify each combiner box.
            mWriter.WriteMessage($"\n\nClassifying {boxCount} combiner box(es) against {groupPolygons.Count} panel-group outline(s) and {alleys.Count} detected alley(s)...");

            int inPanel = 0, inRowGap = 0, inAisle = 0, unclassified = 0;

            mWriter.WriteMessage("\n\n  # | location                | classification");
            mWriter.WriteMessage("\n  --+-------------------------+-----------------------------");

            // Boxes are listed in mNumber order, so the rows follow the box numbering.
            foreach (var inv in App.gInverterList.OrderBy(i => i.mNumber))
            {
                var pos = inv.mInsertPt;
                // Only X and Y are used. The insert point's Z is dropped for the 2D tests.
                var p2 = new Point2d(pos.X, pos.Y);

                // Check panel group membership
                bool insidePanelGroup = false;
                foreach (var poly in groupPolygons)
                {
                    if (PointInPolygon(p2, poly))
                    {
                        insidePanelGroup = true;
                        break;
                    }
                }

                string classification;
                // Polygon membership is checked first and takes precedence. A box inside an
                // outline is never tested against the alleys.
                if (insidePanelGroup)
                {
                    classification = "⚠ INSIDE panel group (bad)";
                    inPanel++;
                }
                else
                {
                    // Find nearest alley centerlines, by kind.
                    var (nearestRowGap, distGap) = FindNearestAlleyCenter(p2, alleys, AlleyKind.InnerRow);
                    // Each lookup returns (null, double.MaxValue) when no alley of that kind
                    // exists. The distance tests below then fail for that kind.
                    var (nearestAisle, distAisle) = FindNearestAlleyCenter(p2, alleys, AlleyKind.InterGroup);

                    // An alley counts as "containing" the point if the
                    // point is within the given distance of its centerline.
                    // Prefer the inner-row gap only when it is the closer one.
                    const double innerHalfMax = 5.0;    // ft
                    const double aisleHalfMax = 20.0;   // ft

                    // Worked cases. With distGap 3 and distAisle 2, the first test fails because 3
                    // is not below 2, and the second passes because 2 < 20, so the box is in an
                    // aisle. With distGap 3 and no aisles, the box is in a row gap. With distGap 8
                    // and distAisle 25, the box is unclassified.
                    if (distGap < innerHalfMax &&
                        (nearestAisle == null || distGap < distAisle))
                    {
                        classification = string.Format(CultureInfo.InvariantCulture,
                            "⚠ in inner-row gap (bad; {0:F0} ft from gap centerline)", distGap);
                        inRowGap++;
                    }
                    else if (nearestAisle != null && distAisle < aisleHalfMax)
                    {
                        classification = string.Format(CultureInfo.InvariantCulture,
                            "✓ in inter-group aisle (good; {0:F0} ft from aisle centerline)", distAisle);
                        inAisle++;
                    }
                    else
                    {
                        classification = "outside detected alleys (near row-end or unknown)";
                        unclassified++;
                    }
                }

                // Each row prints the box number right-aligned in 2 characters and the insert X
                // and Y rounded to whole units in 7 characters, followed by the classification
                // text.
                mWriter.WriteMessage(string.Format(CultureInfo.InvariantCulture,
                    "\n  {0,2} | ({1,7:F0}, {2,7:F0})  | {3}", inv.mNumber, pos.X, pos.Y, classification));
            }

            mWriter.WriteMessage($"\n\nSummary:");
            mWriter.WriteMessage($"\n  {inPanel} inside a panel group (bad - should never be inside)");
            mWriter.WriteMessage($"\n  {inRowGap} in an inner-row gap (bad - those are row spacing, not aisles)");
            mWriter.WriteMessage($"\n  {inAisle} in an inter-group aisle (good - where they belong)");
            mWriter.WriteMessage($"\n  {unclassified} outside detected alleys (could be row-ends, edges, or unclassifiable)");

            // The hint block prints only when at least one box is inside a group outline or in a
            // row gap.
            if (inRowGap > 0 || inPanel > 0)
            {
                mWriter.WriteMessage("\n\n!! Bad placements detected. This means:");
                mWriter.WriteMessage("\n   (a) the cloud API is returning positions in row gaps, OR");
                mWriter.WriteMessage("\n   (b) there's a post-process moving positions into row gaps, OR");
                mWriter.WriteMessage("\n   (c) the panel-group outline polylines include internal row gaps");
                mWriter.WriteMessage("\n   Try running LEAFCOMBINERAUTO (local engine) as a comparison point.");
            }

            mWriter.WriteMessage("\n\n=== END LEAFCOMBINERDIAG ===\n");
        }

        // ---- internals ----

        private int DrawDebugGeometry(IReadOnlyList<PanelGroupInputXY> groups, IReadOnlyList<Alley> alleys)
        {
            // Counts every entity added: one polyline per alley, one circle per group, and one
            // label for each group whose text creation succeeded.
            int drawn = 0;

            // Ensure debug layer exists.
            AcadCommandBase.GetLayer(mDb, DEBUG_LAYER, COLOR_MAGENTA);

            // Erase any prior debug entities so repeated runs don't pile up.
            EraseAllOnLayer(DEBUG_LAYER);

            // The document lock is held for the whole transaction that appends to model space. The
            // block table is opened for read, and model space is opened for write.
            using (var docLock = mDoc.LockDocument())
            using (var tr = mDb.TransactionManager.StartTransaction())
            {
                var bt = tr.GetObject(mDb.BlockTableId,
                    Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as BlockTable;
                var ms = tr.GetObject(bt[BlockTableRecord.ModelSpace],
                    Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite) as BlockTableRecord;

                // Alley centerlines (as polylines) on two colors.
                foreach (var a in alleys)
                {
                    // Each alley becomes a two-vertex polyline from StartWorld to EndWorld, with
                    // the Z values dropped.
                    var pl = new Polyline();
                    pl.SetDatabaseDefaults();
                    pl.AddVertexAt(0, new Point2d(a.StartWorld.X, a.StartWorld.Y), 0, 0, 0);
                    pl.AddVertexAt(1, new Point2d(a.EndWorld.X, a.EndWorld.Y), 0, 0, 0);
                    pl.Layer = DEBUG_LAYER;
                    // Inter-group aisles get a constant width of 2.0 drawing units so they stand
                    // out. Every other kind, including tracker alleys, is drawn as a thin cyan
                    // line.
                    if (a.Kind == AlleyKind.InterGroup)
                    {
                        pl.ColorIndex = COLOR_MAGENTA;
                        pl.ConstantWidth = 2.0;
                    }
                    else
                    {
                        pl.ColorIndex = COLOR_CYAN;
                        pl.ConstantWidth = 0;
                    }
                    // Both calls are needed so that the transaction owns the new object and
                    // commits or discards it together with the rest.
                    ms.AppendEntity(pl);
                    tr.AddNewlyCreatedDBObject(pl, true);
                    drawn++;
                }

                // Group centroids (yellow circles).
                foreach (var g in groups)
                {
                    // Uses the same mean-of-panel-centers centroid as RunDebug's printout, so the
                    // circles land on the printed centroid values.
                    double cx = 0, cy = 0;
                    for (int i = 0; i < g.Panels.Count; i++)
                    {
                        cx += g.Panels[i].Center.X;
                        cy += g.Panels[i].Center.Y;
                    }
                    cx /= g.Panels.Count;
                    cy /= g.Panels.Count;

                    // Circle of radius 10 drawing units in the XY plane at the centroid.
                    var circle = new Circle(new Point3d(cx, cy, 0), Vector3d.ZAxis, 10);
                    circle.Layer = DEBUG_LAYER;
                    circle.ColorIndex = COLOR_YELLOW;
                    ms.AppendEntity(circle);
                    tr.AddNewlyCreatedDBObject(circle, true);
                    drawn++;

                    // Short label.
                    try
                    {
                        var txt = new DBText();
                        // The label is offset by 12 in X and Y so it starts beyond the circle's
                        // radius of 10. For example, a group with id "A" and a row angle of 0.5236
                        // rad reads "A (30°)", and a null id shows "?".
                        txt.Position = new Point3d(cx + 12, cy + 12, 0);
                        txt.Height = 8;
                        txt.TextString = string.Format(CultureInfo.InvariantCulture,
                            "{0} ({1:F0}°)", g.GroupId ?? "?", g.RowAngleRad * 180 / Math.PI);
                        txt.Layer = DEBUG_LAYER;
                        txt.ColorIndex = COLOR_YELLOW;
                        ms.AppendEntity(txt);
                        tr.AddNewlyCreatedDBObject(txt, true);
                        drawn++;
                    }
                    catch { /* font/height issues non-fatal */ }
                }

                // All polylines, circles and labels are committed together in this one
                // transaction.
                tr.Commit();
            }

            return drawn;
        }

        /// <summary>
        /// Runs in its own locked transaction before drawing begins. Any failure is swallowed,
        /// which leaves earlier debug entities in place and lets drawing proceed.
        /// </summary>
        private void EraseAllOnLayer(string layerName)
        {
            try
            {
                using (var docLock = mDoc.LockDocument())
                using (var tr = mDb.TransactionManager.StartTransaction())
                {
                    var bt = tr.GetObject(mDb.BlockTableId,
                        Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as BlockTable;
                    var ms = tr.GetObject(bt[BlockTableRecord.ModelSpace],
                        Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite) as BlockTableRecord;
                    var toErase = new List<ObjectId>();
                    // Every model-space object is opened for read to check its layer. The ids are
                    // collected first and erased in a second loop, so model space is not changed
                    // while it is being enumerated.
                    foreach (ObjectId id in ms)
                    {
                        var ent = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Entity;
                        // The layer name is compared without regard to case.
                        if (ent != null && string.Equals(ent.Layer, layerName, StringComparison.OrdinalIgnoreCase))
                            toErase.Add(id);
                    }
                    foreach (var id in toErase)
                    {
                        var ent = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite) as Entity;
                        if (ent != null) ent.Erase();
                    }
                    tr.Commit();
                }
            }
            catch { /* fine to fail silently */ }
        }

        // Cast a horizontal ray from p toward +X. Count edge crossings;
        // odd = inside. Standard ray-cast point-in-polygon.
        private static bool PointInPolygon(Point2d p, List<Point2d> polygon)
        {
            // Returns false for fewer than three vertices, since such a list encloses no area.
            int n = polygon.Count;
            if (n < 3) return false;
            int crossings = 0;
            // j trails i, and starting j at n-1 adds the closing edge from the last vertex back to
            // the first, so the vertex list need not repeat its first point.
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                var a = polygon[i];
                var b = polygon[j];
                // The first test is true only when the edge straddles the ray's Y. Because &&
                // short-circuits, b.Y - a.Y is never zero when the division runs. The right side
                // is the X where the edge meets the ray. For the square
                // (0,0),(10,0),(10,10),(0,10) and p=(5,5), only the edge at X=10 lies to the
                // right, giving one crossing.
                if (((a.Y > p.Y) != (b.Y > p.Y)) &&
                    (p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X))
                {
                    crossings++;
                }
            }
            // An odd number of crossings means inside, so the square example above returns true.
            return (crossings & 1) == 1;
        }

        /// <summary>
        /// Linear scan restricted to one alley kind, measuring the distance to each centerline
        /// segment. On equal distances the first alley found is kept. With no match, the result is
        /// (null, double.MaxValue).
        /// </summary>
        private static (Alley nearest, double dist) FindNearestAlleyCenter(
            Point2d p, IReadOnlyList<Alley> alleys, AlleyKind kind)
        {
            Alley best = null;
            double bestD = double.MaxValue;
            foreach (var a in alleys)
            {
                if (a.Kind != kind) continue;
                double d = DistancePointToSegment(p,
                    new Point2d(a.StartWorld.X, a.StartWorld.Y),
                    new Point2d(a.EndWorld.X, a.EndWorld.Y));
                if (d < bestD) { bestD = d; best = a; }
            }
            return (best, bestD);
        }

        /// <summary>
        /// Projects p onto the line through a and b, clamps the parameter t to the segment, and
        /// returns the distance to that closest point. For example, a=(0,0), b=(10,0), p=(15,4)
        /// gives t=1.5, clamped to 1, so the closest point is (10,0) and the distance is about 6.4.
        /// </summary>
        private static double DistancePointToSegment(Point2d p, Point2d a, Point2d b)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double len2 = dx * dx + dy * dy;
            // A segment whose squared length is below 1e-12 is treated as the single point a,
            // which avoids dividing by a near-zero length.
            if (len2 < 1e-12) return p.GetDistanceTo(a);
            double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
            if (t < 0) t = 0; else if (t > 1) t = 1;
            double cx = a.X + t * dx, cy = a.Y + t * dy;
            double ex = p.X - cx, ey = p.Y - cy;
            return Math.Sqrt(ex * ex + ey * ey);
        }
    }
}
