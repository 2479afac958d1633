/*
 * Gathers the inputs for automatic combiner placement from the open drawing: string cables become
 * string summaries with evenly spaced synthetic panels, panel-group matrices are flattened into
 * panel rows, and road lines, tracker rows and an optional trench polyline are read from model
 * space. Each drawing reader opens its own transaction on mDb, opens entities ForRead and commits.
 * The road, tracker and trench readers catch any exception, report it through mWriter and return
 * what they have so far (a possibly partial list, or null for the trench).
 * BuildStringSummariesFromCables must refresh the global cable dictionaries before it reads
 * App.gCableDictionary, so those two steps stay in that order.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using ObteVio.CombinerPlacement;
using ObteVio.Pvcase;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ObteVio
{
    public partial class CombinerAutoCmd : AcadCommandBase
    {
        /// <summary>
        /// Layer that ReadOptionalTrenchPolyline matches against each polyline's layer, ignoring
        /// case.
        /// </summary>
        private const string TRENCH_LAYER = "LEAF-TRENCH";

        /// <summary>
        /// Build StringSummary objects directly from existing LEAF string cables.
        /// Each string cable's polyline provides centroid and endpoints.
        /// </summary>
        internal List<StringSummary> BuildStringSummariesFromCables(
            List<L2Snapshot> l2Snapshots,
            out System.Collections.Generic.Dictionary<int, Cable> cableByStringId)
        {
            // The result list and the out dictionary are both created before any early return, so
            // callers always get non-null collections.
            var result = new List<StringSummary>();
            cableByStringId = new System.Collections.Generic.Dictionary<int, Cable>();

            // This transaction only refreshes App.gCableDictionary; it is committed before the
            // string cables are read back from that shared dictionary.
            using (var tr = mDb.TransactionManager.StartTransaction())
            {
                AcadCommandBase.GetCableAndCircuitDictionaries(mDb, tr);
                tr.Commit();
            }

            System.Collections.Generic.List<Cable> stringCables = null;
            // A null dictionary or a missing String key falls through to the empty-result return.
            if (App.gCableDictionary != null && App.gCableDictionary.ContainsKey(AppConstants.String))
            {
                stringCables = App.gCableDictionary[AppConstants.String];
            }

            if (stringCables == null || stringCables.Count == 0)
            {
                return result;
            }

            using (var tr = mDb.TransactionManager.StartTransaction())
            {
                // sid is incremented for every cable, including ones skipped later, so a string
                // number is the cable's 1-based position in stringCables. If the second cable has
                // no usable polyline, the results hold sids 1 and 3 and there is no 2.
                int sid = 0;
                foreach (var cable in stringCables)
                {
                    sid++;
                    try
                    {
                        // The cast gives null for any entity that is not a Polyline, and such
                        // cables are skipped like ones with fewer than two vertices.
                        var pl = tr.GetObject(cable.mPolylineObjectId, OpenMode.ForRead) as Polyline;
                        if (pl == null || pl.NumberOfVertices < 2)
                        {
                            continue;
                        }

                        // Compute centroid
                        double sumX = 0, sumY = 0;
                        // The centroid is the plain average of the vertices, not an area or length
                        // centroid, so a cluster of vertices near one end pulls it toward that
                        // end.
                        for (int i = 0; i < pl.NumberOfVertices; i++)
                        {
                            var pt = pl.GetPoint2dAt(i);
                            sumX += pt.X;
                            sumY += pt.Y;
                        }
                        double cx = sumX / pl.NumberOfVertices;
                        double cy = sumY / pl.NumberOfVertices;

                        // Endpoints
                        var endpA = pl.GetPoint2dAt(0);
                        var endpB = pl.GetPoint2dAt(pl.NumberOfVertices - 1);

                        // Derive RowAngleRad from the dominant segment of the polyline.
                        double rowAngleRad = ResolveDominantPolylineAngle(pl);

                        // Synthetic panels spaced evenly between the endpoints so row
                        // planning works the same as for panel-group inputs. The panel
                        // count comes from the cable metadata.
                        int panelCount = 0;
                        // Uses the cable metadata's panel count only when it parses to a positive
                        // integer; any other value falls back to the settings value.
                        if (cable.mCableData != null &&
                            int.TryParse(cable.mCableData.mNumPanels, out int parsed)
                            && parsed > 0)
                        {
                            panelCount = parsed;
                        }
                        else
                        {
                            // Fallback: the configured number of panels in a sequence.
                            panelCount = Properties.Settings.Default.NumPanelsInSequence;
                        }
                        // Guards against a zero or negative settings value, so at least one
                        // synthetic panel is always built.
                        if (panelCount <= 0) { panelCount = 1; }

                        var synthetic = new System.Collections.Generic.List<PanelInputXY>(panelCount);
                        for (int i = 0; i < panelCount; i++)
                        {
                            // For 5 panels, t is 0, 0.25, 0.5, 0.75 and 1, so the first and last
                            // panels sit exactly on the endpoints. A single panel is placed at the
                            // midpoint (t = 0.5), which avoids dividing by zero.
                            double t = panelCount == 1
                                ? 0.5
                                : (double)i / (panelCount - 1);
                            // The handle is "cableHandle:index"; TryResolveCenterByHandle strips
                            // the ":index" part to reach the cable entity. WidthAlongRow and
                            // HeightAcrossRow are not set here, so they keep their default values.
                            synthetic.Add(new PanelInputXY
                            {
                                Handle = cable.mHandle + ":" + i.ToString(CultureInfo.InvariantCulture),
                                Center = new XY(
                                    endpA.X + (endpB.X - endpA.X) * t,
                                    endpA.Y + (endpB.Y - endpA.Y) * t),
                                L2Number = 0,
                                StringNumber = sid,
                                RowIndex = 0,
                                ColIndex = i,
                            });
                        }

                        // Attach the string to the nearest L2; default is the
                        // first snapshot handed in.
                        int attachedL2 = l2Snapshots.Count > 0 ? l2Snapshots[0].Number : 1;
                        // Distances are compared squared, which gives the same nearest L2 without
                        // a square root. On equal distances the earlier snapshot wins. With no
                        // snapshots the string is attached to L2 number 1.
                        double bestDist = double.MaxValue;
                        foreach (var l2 in l2Snapshots)
                        {
                            double dx = cx - l2.InsertPt.X;
                            double dy = cy - l2.InsertPt.Y;
                            double d = dx * dx + dy * dy;
                            if (d < bestDist)
                            {
                                bestDist = d;
                                attachedL2 = l2.Number;
                            }
                        }

                        // ColIndexMax matches the last synthetic panel's ColIndex, so the span
                        // covers all panelCount panels.
                        result.Add(new StringSummary
                        {
                            L2Number = attachedL2,
                            StringNumber = sid,
                            Panels = synthetic,
                            Centroid = new XY(cx, cy),
                            EndpointA = new XY(endpA.X, endpA.Y),
                            EndpointB = new XY(endpB.X, endpB.Y),
                            RowIndex = 0,
                            ColIndexMin = 0,
                            ColIndexMax = panelCount - 1,
                            RowAngleRad = rowAngleRad,
                            GroupId = "cable-" + sid,
                        });
                        // Written only after the summary is added, so every key matches a
                        // StringNumber in the result.
                        cableByStringId[sid] = cable;
                    }
                    catch { /* skip */ }
                }
                // Any exception for a single cable is swallowed inside the loop, so one bad cable
                // drops only its own summary and the transaction still commits.
                tr.Commit();
            }

            // Post-pass: infer approximate row structure.
            StringRowInference.InferRows(result);

            return result;
        }

        /// <summary>
        /// Resolve the polyline's dominant segment angle (angle of the longest
        /// edge), normalized to [0, π). Returns 0 for null or single-vertex polylines.
        /// </summary>
        private static double ResolveDominantPolylineAngle(Polyline pl)
        {
            // Bulges are ignored; only straight chords between consecutive vertices are measured.
            if (pl == null || pl.NumberOfVertices < 2) { return 0.0; }

            double bestLenSq = 0.0;
            double angle = 0.0;
            for (int i = 0; i < pl.NumberOfVertices - 1; i++)
            {
                var a = pl.GetPoint2dAt(i);
                var b = pl.GetPoint2dAt(i + 1);
                double dx = b.X - a.X;
                double dy = b.Y - a.Y;
                double lenSq = dx * dx + dy * dy;
                // The strict comparison keeps the first of several equally long segments. If every
                // segment has zero length, the angle stays 0.
                if (lenSq > bestLenSq)
                {
                    bestLenSq = lenSq;
                    angle = Math.Atan2(dy, dx);
                }
            }
            // Folds the Atan2 result into [0, π), so opposite directions give the same row angle.
            // A segment pointing straight down (−π/2) becomes π/2, and one pointing along −X (π)
            // becomes 0.
            while (angle < 0.0) { angle += Math.PI; }
            while (angle >= Math.PI) { angle -= Math.PI; }
            return angle;
        }

        /// <summary>
        /// Builds a placement panel centred at (x, y) with width w along the row and height h
        /// across it. The L2, string, row and column numbers are all zero.
        /// </summary>
        private static PanelInputXY MakeCornerPanel(string handle, double x, double y, double w, double h)
        {
            return new PanelInputXY
            {
                Handle = handle,
                Center = new XY(x, y),
                WidthAlongRow = w,
                HeightAcrossRow = h,
                L2Number = 0,
                StringNumber = 0,
                RowIndex = 0,
                ColIndex = 0,
            };
        }

        /// <summary>
        /// Looks up the entity behind a panel handle and returns its 2D position: the insertion
        /// point for a block reference, or the vertex average for a polyline. It returns false for
        /// an empty handle, a failed or null lookup, any other entity type, or any exception.
        /// </summary>
        private static bool TryResolveCenterByHandle(
            Database db,
            Transaction tr,
            string handle,
            out XY center)
        {
            center = default(XY);
            if (string.IsNullOrEmpty(handle)) { return false; }

            // Strip synthetic "parent:index" suffix if present.
            string root = handle.Contains(":") ? handle.Split(':')[0] : handle;
            ObjectId id;
            try
            {
                id = AcadCommandBaseCore.GetObjectIdFromHandle(db, root);
            }
            catch { return false; }
            // A handle that resolves to ObjectId.Null is treated as not found rather than passed
            // to GetObject.
            if (id == ObjectId.Null) { return false; }

            try
            {
                var obj = tr.GetObject(id, OpenMode.ForRead);
                var br = obj as BlockReference;
                if (br != null)
                {
                    center = new XY(br.Position.X, br.Position.Y);
                    return true;
                }
                var pl = obj as Polyline;
                // A polyline with no vertices falls through to false instead of dividing by zero.
                if (pl != null && pl.NumberOfVertices > 0)
                {
                    double sx = 0, sy = 0;
                    for (int i = 0; i < pl.NumberOfVertices; i++)
                    {
                        var p = pl.GetPoint2dAt(i);
                        sx += p.X; sy += p.Y;
                    }
                    center = new XY(sx / pl.NumberOfVertices, sy / pl.NumberOfVertices);
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Flatten panel-group matrices into placement panel rows and populate
        /// rejectionReasons with any PanelGroupData that was dropped
        /// (null matrix / null panelDef / no valid panels).
        /// </summary>
        internal static List<PanelGroupInputXY> BuildPanelGroupInputsWithDiagnostics(
            List<PanelGroupData> pgDataList,
            out List<string> rejectionReasons)
        {
            // Created first so callers always get a list, even when pgDataList is null.
            rejectionReasons = new List<string>();
            var panelGroups = new List<PanelGroupInputXY>();
            if (pgDataList == null)
            {
                return panelGroups;
            }
            for (int i = 0; i < pgDataList.Count; i++)
            {
                var pg = pgDataList[i];
                // The tag names the group in messages: its handle, or "idx" plus the list position
                // when the group or its handle is null (for example "idx3").
                string handleTag = pg?.handle ?? ("idx" + i);
                // The checks run in this order and only the first failing one is recorded, so each
                // rejected group adds exactly one reason.
                if (pg == null) { rejectionReasons.Add($"[{handleTag}] null PanelGroupData"); continue; }
                if (pg.matrixJson == null) { rejectionReasons.Add($"[{handleTag}] matrixJson == null"); continue; }
                if (pg.matrixJson.Rows == null) { rejectionReasons.Add($"[{handleTag}] matrixJson.Rows == null"); continue; }
                if (pg.panelDef == null) { rejectionReasons.Add($"[{handleTag}] panelDef == null"); continue; }
                if (pg.panelGroupJson == null) { rejectionReasons.Add($"[{handleTag}] panelGroupJson == null"); continue; }

                // A missing installation design is treated as Ground, and both panel dimensions
                // are looked up for that install type.
                string installType = pg.panelGroupJson.InstallationDesign ?? AppConstants.Ground;
                double colDim = pg.panelDef.ColumnDimension(installType);
                double rowDim = pg.panelDef.RowDimension(installType);

                List<PanelInputXY> rowsPanels = new List<PanelInputXY>();
                int rawPanelCount = 0;
                int code0 = 0;
                // Per-group lookup: matrix Seq (1-based panel index) -> 1-based inverter string input.
                // Used as a fallback when PanelJson.StringInputNumber is 0.
                var seqToStringInput = new System.Collections.Generic.Dictionary<int, int>();
                // Numbers panels across sequences in order. With Sequences [3, 2], Seq 1–3 map to
                // string input 1 and Seq 4–5 map to string input 2.
                if (pg.matrixJson.Sequences != null && pg.matrixJson.Sequences.Count > 0)
                {
                    int seqPanelIdx = 1;
                    for (int sequenceIndex = 0; sequenceIndex < pg.matrixJson.Sequences.Count; sequenceIndex++)
                    {
                        int countInSequence = pg.matrixJson.Sequences[sequenceIndex];
                        for (int k = 0; k < countInSequence; k++)
                        {
                            seqToStringInput[seqPanelIdx] = sequenceIndex + 1;
                            seqPanelIdx++;
                        }
                    }
                }
                for (int rowIndex = 0; rowIndex < pg.matrixJson.Rows.Count; rowIndex++)
                {
                    var row = pg.matrixJson.Rows[rowIndex];
                    if (row == null) { continue; }
                    var rowPanels = row.Panels;
                    if (rowPanels == null) { continue; }
                    for (int colIndex = 0; colIndex < rowPanels.Count; colIndex++)
                    {
                        var panel = rowPanels[colIndex];
                        if (panel == null) { continue; }
                        rawPanelCount++;
                        // Code-0 panels count toward the raw total and the code0 tally but are
                        // never placed; the rejection message reports both numbers.
                        if (panel.Code == 0) { code0++; continue; }

                        // Zero or negative inverter ids and string inputs become 0.
                        int l2Number = panel.InverterId > 0 ? panel.InverterId : 0;
                        int stringNumber = panel.StringInputNumber > 0 ? panel.StringInputNumber : 0;
                        // The sequence map is used only when the panel has no positive
                        // StringInputNumber and has a positive Seq found in the map; otherwise the
                        // string number stays 0.
                        if (stringNumber == 0 && panel.Seq > 0 && seqToStringInput.TryGetValue(panel.Seq, out int seqResolved))
                        {
                            stringNumber = seqResolved;
                        }

                        rowsPanels.Add(new PanelInputXY
                        {
                            Handle = panel.Id,
                            Center = new XY(panel.X, panel.Y),
                            WidthAlongRow = colDim,
                            HeightAcrossRow = rowDim,
                            L2Number = l2Number,
                            StringNumber = stringNumber,
                            RowIndex = rowIndex,
                            ColIndex = colIndex,
                        });
                    }
                }

                // A group is rejected when nothing survives, for example when every panel is code
                // 0 (raw=12, code0=12).
                if (rowsPanels.Count == 0)
                {
                    rejectionReasons.Add($"[{handleTag}] zero panels survived (raw={rawPanelCount}, code0={code0})");
                    continue;
                }

                // The fallback id uses the index in pgDataList, counting rejected entries too, so
                // ids such as pg0 and pg2 can appear without pg1.
                panelGroups.Add(new PanelGroupInputXY
                {
                    GroupId = string.IsNullOrEmpty(pg.handle) ? $"pg{i}" : pg.handle,
                    RowAngleRad = pg.rowAngle,
                    Panels = rowsPanels,
                });
            }
            return panelGroups;
        }

        /// <summary>
        /// Flatten panel-group matrices into placement panel rows without diagnostics.
        /// </summary>
        internal static List<PanelGroupInputXY> BuildPanelGroupInputs(List<PanelGroupData> pgDataList)
        {
            // Applies the same group filters as BuildPanelGroupInputsWithDiagnostics but records
            // no reasons and has no Seq-to-string-input fallback. A panel with no positive
            // StringInputNumber therefore keeps string number 0 here.
            var panelGroups = new List<PanelGroupInputXY>();
            if (pgDataList == null) { return panelGroups; }

            for (int groupIndex = 0; groupIndex < pgDataList.Count; groupIndex++)
            {
                var pg = pgDataList[groupIndex];
                if (pg == null || pg.matrixJson == null || pg.matrixJson.Rows == null ||
                    pg.panelDef == null || pg.panelGroupJson == null)
                {
                    continue;
                }

                string installType = pg.panelGroupJson.InstallationDesign ?? AppConstants.Ground;
                double colDim = pg.panelDef.ColumnDimension(installType);
                double rowDim = pg.panelDef.RowDimension(installType);

                List<PanelInputXY> rowsPanels = new List<PanelInputXY>();
                for (int rowIndex = 0; rowIndex < pg.matrixJson.Rows.Count; rowIndex++)
                {
                    var row = pg.matrixJson.Rows[rowIndex];
                    if (row == null) { continue; }
                    var rowPanels = row.Panels;
                    if (rowPanels == null) { continue; }
                    for (int colIndex = 0; colIndex < rowPanels.Count; colIndex++)
                    {
                        var panel = rowPanels[colIndex];
                        // Null panels and code-0 panels are dropped without being counted.
                        if (panel == null || panel.Code == 0) { continue; }

                        rowsPanels.Add(new PanelInputXY
                        {
                            Handle = panel.Id,
                            Center = new XY(panel.X, panel.Y),
                            WidthAlongRow = colDim,
                            HeightAcrossRow = rowDim,
                            L2Number = panel.InverterId > 0 ? panel.InverterId : 0,
                            StringNumber = panel.StringInputNumber > 0 ? panel.StringInputNumber : 0,
                            RowIndex = rowIndex,
                            ColIndex = colIndex,
                        });
                    }
                }

                if (rowsPanels.Count == 0)
                {
                    continue;
                }

                panelGroups.Add(new PanelGroupInputXY
                {
                    GroupId = string.IsNullOrEmpty(pg.handle) ? $"pg{groupIndex}" : pg.handle,
                    RowAngleRad = pg.rowAngle,
                    Panels = rowsPanels,
                });
            }

            return panelGroups;
        }

        /// <summary>
        /// Collects one XY polyline per model-space entity on a road layer, with Z dropped. The
        /// points come from the traversal's transformed vertices.
        /// </summary>
        internal IReadOnlyList<System.Collections.Generic.IReadOnlyList<XY>> ReadAccessRoadLinesForPlacement()
        {
            var result = new List<System.Collections.Generic.IReadOnlyList<XY>>();
            try
            {
                using (var tr = mDb.TransactionManager.StartTransaction())
                {
                    CivilDrawingTraversal.ForEachModelSpaceEntity(tr, mDb, (Entity ent, Matrix3d transform) =>
                    {
                        // Null entities and entities off road layers are ignored.
                        if (ent == null || !CivilLayers.IsRoadLayer(ent.Layer)) { return; }
                        if (!CivilDrawingTraversal.TryReadLinearVertices3d(ent, tr, transform, false, out List<Point3d> pts, out bool simLine, out bool simPoly))
                        {
                            return;
                        }
                        // Entities with fewer than two points cannot form a line, so they are
                        // skipped.
                        if (pts.Count < 2)
                        {
                            return;
                        }
                        var lst = new List<XY>(pts.Count);
                        for (int i = 0; i < pts.Count; i++)
                        {
                            lst.Add(new XY(pts[i].X, pts[i].Y));
                        }
                        result.Add(lst);
                    });
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                // Any lines gathered before the exception are still returned, so the caller may
                // receive a partial list.
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: error reading road/access layers (ignored): " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Builds one tracker row input per tracker entity, each with a single rack segment copied
        /// from the row axis. The rows are then merged by TrackerRowClusterer into physical rows.
        /// </summary>
        internal List<TrackerRowInputXY> ReadTrackerRowsForPlacement()
        {
            var result = new List<TrackerRowInputXY>();
            try
            {
                // The meters-per-unit scale passed to the reader comes from
                // ResolveMetersPerUnitForTrackerRows.
                double mpu = ResolveMetersPerUnitForTrackerRows();
                // A null reader result is treated as no tracker rows.
                var trackerRows = TrackerRowReader.ReadTrackerEntities(mDb, mpu) ?? new List<TrackerRowReader.TrackerEntityGeometry>();
                foreach (var e in trackerRows)
                {
                    var row = e?.Row;
                    if (row == null) { continue; }
                    // The chord width uses the footprint when one is present and the row's
                    // coverage area otherwise.
                    double chordWidth = EstimateTrackerChordWidth(row, e.Footprint);
                    result.Add(new TrackerRowInputXY
                    {
                        Handle = "tracker-row-" + row.RowIndex.ToString(CultureInfo.InvariantCulture),
                        AxisStart = new XY(row.AxisStart.Item1, row.AxisStart.Item2),
                        AxisEnd = new XY(row.AxisEnd.Item1, row.AxisEnd.Item2),
                        ChordWidth = chordWidth,
                        RackSegments = new List<TrackerRackSegmentXY>
                        {
                            new TrackerRackSegmentXY
                            {
                                // The rack segment repeats the row's handle, axis and chord, so
                                // every raw row starts with exactly one segment.
                                Handle = "tracker-row-" + row.RowIndex.ToString(CultureInfo.InvariantCulture),
                                AxisStart = new XY(row.AxisStart.Item1, row.AxisStart.Item2),
                                AxisEnd = new XY(row.AxisEnd.Item1, row.AxisEnd.Item2),
                                ChordWidth = chordWidth,
                            },
                        },
                    });
                }

                // The raw count is kept only to report how much clustering collapsed.
                int rawCount = result.Count;
                result = TrackerRowClusterer.ClusterPhysicalRows(result);
                // A message is written only when clustering reduced the count. The tolerance shown
                // is half the typical chord: 12 segments merged into 4 rows with a 6 ft typical
                // chord are reported as "(3.00 ft)".
                if (rawCount > 0 && result.Count > 0 && result.Count < rawCount)
                {
                    double typicalChord = TrackerRowClusterer.EstimateTypicalChordWidthFt(result);
                    mWriter.WriteMessage(
                        "\nLEAFCOMBINERAUTO: Collapsed " + rawCount.ToString(CultureInfo.InvariantCulture) +
                        " tracker segment(s) into " + result.Count.ToString(CultureInfo.InvariantCulture) +
                        " physical rack row(s) using half-rack-width tolerance" +
                        (typicalChord > 0.0
                            ? " (" + (typicalChord * 0.5).ToString("F2", CultureInfo.InvariantCulture) + " ft)."
                            : "."));
                }
            }
            catch (System.Exception ex)
            {
                // Depending on where the exception happened, the returned list may be the raw rows
                // or the clustered rows.
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: error reading tracker/rack rows (ignored): " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Tries three sources of scale in order: the drawing scale resolver, then 0.3048 when
        /// drawing units are feet, and 1.0 as the last resort.
        /// </summary>
        private double ResolveMetersPerUnitForTrackerRows()
        {
            double mpu = 0.0;
            try { mpu = DrawingScaleResolver.ResolveMetersPerUnit(mDb); } catch { }
            // Values at or below 1e-12, including the 0 left when the resolver throws, are
            // rejected as unusable.
            if (mpu > 1e-12)
            {
                return mpu;
            }
            try
            {
                DrawingProperties dp = new DrawingProperties();
                if (dp.Default != null && dp.Default.DrawingUnitIsFeet)
                {
                    return 0.3048;
                }
            }
            catch { }
            return 1.0;
        }

        /// <summary>
        /// Estimates a row's width across its axis. Returns 0 for a null row, a zero-length axis,
        /// or when neither a footprint nor a coverage area gives a positive width.
        /// </summary>
        private static double EstimateTrackerChordWidth(TrackerRow row, IReadOnlyList<Point2d> footprint = null)
        {
            if (row == null)
            {
                return 0.0;
            }
            double dx = row.AxisEnd.Item1 - row.AxisStart.Item1;
            double dy = row.AxisEnd.Item2 - row.AxisStart.Item2;
            double axisLen = Math.Sqrt(dx * dx + dy * dy);
            if (axisLen > 1e-9 && footprint != null && footprint.Count > 0)
            {
                // (nx, ny) is the unit normal to the axis, so projecting footprint points onto it
                // measures their spread across the row. For an axis along +X the normal is (0, 1);
                // footprint Y values from 10 to 16 give a width of 6.
                double ux = dx / axisLen;
                double uy = dy / axisLen;
                double nx = -uy;
                double ny = ux;
                double minProj = double.MaxValue;
                double maxProj = double.MinValue;
                for (int i = 0; i < footprint.Count; i++)
                {
                    var p = footprint[i];
                    double proj = p.X * nx + p.Y * ny;
                    if (proj < minProj) { minProj = proj; }
                    if (proj > maxProj) { maxProj = proj; }
                }
                // A footprint whose points all project to the same value gives no width, so the
                // coverage-area fallback is tried instead.
                if (minProj != double.MaxValue && maxProj > minProj)
                {
                    return maxProj - minProj;
                }
            }
            // Fallback width is area divided by axis length: 600 square units over a 100-unit axis
            // gives 6.
            if (axisLen > 1e-9 && row.CoverageAreaDrawingUnitsSq > 1e-9)
            {
                return row.CoverageAreaDrawingUnitsSq / axisLen;
            }
            return 0.0;
        }

        /// <summary>
        /// Read the optional user-drawn trench polyline (LEAF-TRENCH layer).
        /// Returns null if none exists or it cannot be read.
        /// </summary>
        internal IReadOnlyList<XY> ReadOptionalTrenchPolyline()
        {
            // Returns the first polyline, in model-space iteration order, that is on the trench
            // layer and has at least two vertices. Any other trench polylines are ignored. Only
            // entities of type Polyline are considered.
            try
            {
                using (var tr = mDb.TransactionManager.StartTransaction())
                {
                    var bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                    // Each early return commits the read-only transaction before leaving.
                    if (bt == null) { tr.Commit(); return null; }
                    var ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                    if (ms == null) { tr.Commit(); return null; }
                    foreach (ObjectId id in ms)
                    {
                        var pl = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                        if (pl == null) { continue; }
                        if (!string.Equals(pl.Layer, TRENCH_LAYER, StringComparison.OrdinalIgnoreCase)) { continue; }
                        List<XY> pts = new List<XY>(pl.NumberOfVertices);
                        for (int v = 0; v < pl.NumberOfVertices; v++)
                        {
                            Point2d p = pl.GetPoint2dAt(v);
                            pts.Add(new XY(p.X, p.Y));
                        }
                        // A trench polyline with fewer than two vertices is skipped, and the scan
                        // moves on to the next entity.
                        if (pts.Count >= 2)
                        {
                            tr.Commit();
                            return pts;
                        }
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                // Any read error is reported and treated the same as having no trench, so null is
                // returned.
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: error reading LEAF-TRENCH layer (ignored): " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Decides by the snapshot's L2 number alone.
        /// </summary>
        private bool IsL2SolarEdge(L2Snapshot l2)
        {
            return IsInverterSolarEdge(l2.Number);
        }

        /// <summary>
        /// Holds one feeder route's L1 and L2 numbers, handles and 2D points, plus its circuit
        /// text.
        /// </summary>
        private sealed class CloudFeederRouteContext
        {
            public int L1Number { get; set; }
            public int L2Number { get; set; }
            public string L1Handle { get; set; }
            public string L2Handle { get; set; }
            public string Circuit { get; set; }
            public Point2d L1Point { get; set; }
            public Point2d L2Point { get; set; }
        }

        /// <summary>
        /// Counters for a string-to-combiner association pass: strings assigned, failures, skipped
        /// strings and panel groups updated.
        /// </summary>
        private sealed class CombinerStringAssociationResult
        {
            public int StringsAssigned { get; set; }
            public int Failures { get; set; }
            public int Skipped { get; set; }
            public int PanelGroupsUpdated { get; set; }
        }

        /// <summary>
        /// One planned link between a string cable and a combiner, with its terminal, circuit
        /// number, tag and formatted tag text.
        /// </summary>
        private sealed class CombinerStringAssignment
        {
            public Cable Cable { get; set; }
            public Inverter Combiner { get; set; }
            public int StringNumber { get; set; }
            public int TerminalNumber { get; set; }
            public CircuitNumber CircuitNumber { get; set; }
            public string Tag { get; set; }
            public string FormattedTagText { get; set; }
        }

        /// <summary>
        /// Lookups shared during panel assignment, plus the set of groups changed by it.
        /// </summary>
        private sealed class PanelAssignmentContext
        {
            /// <summary>
            /// Keys are compared ignoring case, so handles that differ only in letter case reach
            /// the same entry.
            /// </summary>
            public Dictionary<string, PanelGroupData> GroupsByPanelRefRoot { get; } =
                new Dictionary<string, PanelGroupData>(StringComparer.OrdinalIgnoreCase);

            public Dictionary<string, Tuple<PanelGroupData, PanelJson>> MatrixPanelsByHandle { get; } =
                new Dictionary<string, Tuple<PanelGroupData, PanelJson>>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Being a set, each changed group is recorded once no matter how many of its panels
            /// change.
            /// </summary>
            public HashSet<PanelGroupData> ChangedGroups { get; } = new HashSet<PanelGroupData>();
        }
    }
}
