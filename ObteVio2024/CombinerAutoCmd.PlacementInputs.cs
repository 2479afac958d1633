/*
 * Turns drawing and panel-group data into the plain XY inputs that automatic combiner placement
 * consumes. These inputs are panel groups built from matrix JSON, string summaries made from
 * string cable polylines, road and access lines, tracker rack rows and an optional trench path.
 * The readers that touch the drawing open their own transactions on mDb. When one of them fails,
 * it writes the error through mWriter and returns an empty, partial or null result, so placement
 * can continue without that input. The string-summary builder first refreshes the shared
 * App.gCableDictionary and then reads the String cables from it.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Panels.StringBoxAutomation;
using ObteVio.Pvcase;
using Leaf.xServices.Settings;
using Leaf.xServices.LicenseManager;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using static System.Net.WebRequestMethods;
using Color = Autodesk.AutoCAD.Colors.Color;
using FileStream = System.IO.FileStream;
using Leaf_Project = ObteVio.Project_Manager.Project;
using ObteVio;
using ObteVio.Pages;

namespace ObteVio
{
    public partial class CombinerAutoCmd : AcadCommandBase
    {
        /// <summary>
        /// Classifies an L2 snapshot by its Number alone, by handing it to IsInverterSolarEdge.
        /// </summary>
        private bool IsL2SolarEdge(CombinerPlacement.L2Snapshot l2)
        {
            return IsInverterSolarEdge(l2.Number);
        }

        // Trench polyline layer name.
        private const string TRENCH_LAYER = "LEAF-TRENCH";

        /// <summary>
        /// Holds both ends of a feeder route: the L1 and L2 numbers, their entity handles as
        /// strings, the circuit label and the 2D points of each end.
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
        /// Counters for a pass that associates strings with combiners: strings assigned, failures,
        /// skips and how many panel groups were changed.
        /// </summary>
        private sealed class CombinerStringAssociationResult
        {
            public int StringsAssigned { get; set; }
            public int Failures { get; set; }
            public int Skipped { get; set; }
            public int PanelGroupsUpdated { get; set; }
        }

        /// <summary>
        /// Shared lookups for panel assignment work. Both dictionaries compare their string keys
        /// case-insensitively. ChangedGroups collects each changed group once, using
        /// PanelGroupData's own equality.
        /// </summary>
        private sealed class PanelAssignmentContext
        {
            public Dictionary<string, PanelGroupData> GroupsByPanelRefRoot { get; } =
                new Dictionary<string, PanelGroupData>(StringComparer.OrdinalIgnoreCase);

            public Dictionary<string, Tuple<PanelGroupData, PanelJson>> MatrixPanelsByHandle { get; } =
                new Dictionary<string, Tuple<PanelGroupData, PanelJson>>(StringComparer.OrdinalIgnoreCase);

            public HashSet<PanelGroupData> ChangedGroups { get; } = new HashSet<PanelGroupData>();
        }

        // Sub index -> string assignment. Stored panel assignments win; matrix panels
        // without a string_input_number fall back to Sequences[*], so seqs 1..Sequences[0]
        // map to 1, the next Sequences[1] seqs -> 2, etc.
        private static Dictionary<int, PanelStringAssignment> BuildPanelAssignmentsBySubIndex(PanelGroupData pg)
        {
            // Empty for a null group. Otherwise stored PanelAssignments are copied first, then the
            // matrix panels are walked.
            Dictionary<int, PanelStringAssignment> result = new Dictionary<int, PanelStringAssignment>();
            if (pg == null) return result;

            if (pg.panelGroupJson?.PanelAssignments != null)
            {
                foreach (KeyValuePair<int, PanelStringAssignment> kvp in pg.panelGroupJson.PanelAssignments)
                {
                    // Null assignment values are not copied.
                    if (!result.ContainsKey(kvp.Key) && kvp.Value != null) result.Add(kvp.Key, kvp.Value);
                }
            }

            MatrixJson matrix = pg.matrixJson;
            // With no matrix rows, only the stored assignments are returned.
            if (matrix?.Rows == null) return result;

            // Build seq -> inverter from array-level fields, used as fallback when
            // per-panel json doesn't carry string_input_number.
            Dictionary<int, int> seqToInverter = new Dictionary<int, int>();
            if (matrix.Sequences != null && matrix.Sequences.Count > 0)
            {
                int prefix = 1;
                for (int i = 0; i < matrix.Sequences.Count; i++)
                {
                    int n = matrix.Sequences[i];
                    if (n <= 0) continue;
                    // Each Sequences entry covers the next n sequence numbers and maps them to its
                    // own 1-based index. With Sequences = [3, 0, 2], seqs 1..3 map to 1. The zero
                    // entry is skipped without advancing the prefix, yet it still uses up index 2,
                    // so seqs 4..5 map to 3.
                    for (int k = 0; k < n; k++) seqToInverter[prefix++] = i + 1;
                }
            }

            foreach (PanelRowJson row in matrix.Rows)
            {
                if (row?.Panels == null) continue;
                foreach (PanelJson p in row.Panels)
                {
                    String panelId;
                    Int32 subIdx;
                    // Only panels with Code 1 are taken here, unlike the group-input builders
                    // below, which take every code except 0.
                    if (p == null || p.Code != 1) continue;
                    // The sub index comes out of the panel Id. Panels whose Id does not parse are
                    // left out.
                    if (!ObteVio.Panels.PanelRef.TryParsePanelId(p.Id, out panelId, out subIdx)) continue;
                    // Non-positive inverter ids and string input numbers both become 0.
                    Int32 invOff = p.InverterId > 0 ? p.InverterId : 0;
                    Int32 seq = p.StringInputNumber > 0 ? p.StringInputNumber : 0;
                    // The fallback applies only when the panel has no string input number but has
                    // a positive Seq. If Seq is missing from the map, TryGetValue leaves seq at 0.
                    // Example: Sequences [3, 2] with Seq 4 gives string 2.
                    if (seq == 0 && p.Seq > 0) seqToInverter.TryGetValue(p.Seq, out seq);
                    result[subIdx] = new PanelStringAssignment()
                    {
                        L2Number = invOff,
                        StringNumber = seq,
                        Seq = p.Seq
                    };
                }
            }

            return result;
        }

        /// <summary>
        /// Convenience overload that drops the string-number-to-cable map.
        /// </summary>
        internal List<CombinerPlacement.StringSummary> BuildStringSummariesFromCables(
            List<CombinerPlacement.L2Snapshot> l2Snapshots)
        {
            Dictionary<Int32, Cable> _unused;
            return BuildStringSummariesFromCables(l2Snapshots, out _unused);
        }

        /// <summary>
        /// Makes one StringSummary for each string cable polyline. Its panels are spaced evenly
        /// between the cable's first and last vertex, and the summary goes to the L2 snapshot
        /// nearest the cable centroid. Row inference runs on the whole list at the end.
        /// </summary>
        internal List<CombinerPlacement.StringSummary> BuildStringSummariesFromCables(
            List<CombinerPlacement.L2Snapshot> l2Snapshots,
            out Dictionary<Int32, Cable> cableByStringId)
        {
            List<CombinerPlacement.StringSummary> result = new List<CombinerPlacement.StringSummary>();
            cableByStringId = new Dictionary<Int32, Cable>();

            // Reloads the cable and circuit dictionaries into App.gCableDictionary and commits
            // that transaction before the cables are read back.
            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                GetCableAndCircuitDictionaries(mDb, tr);
                tr.Commit();
            }

            List<Cable> pvCables = null;
            // Only cables stored under the String key are turned into summaries. If there are
            // none, the result list and the map are both empty.
            if (App.gCableDictionary != null && App.gCableDictionary.ContainsKey(AppConstants.String))
            {
                pvCables = App.gCableDictionary[AppConstants.String];
            }
            if (pvCables == null || pvCables.Count == 0)
            {
                return result;
            }

            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                // stringIdx is advanced before the try block, so a skipped or failing cable still
                // uses up its number. String numbers therefore follow list position, and the keys
                // of cableByStringId can have gaps.
                Int32 stringIdx = 0;
                foreach (Cable pv in pvCables)
                {
                    stringIdx++;
                    try
                    {
                        // Anything that is not a lightweight Polyline, or has fewer than two
                        // vertices, is skipped.
                        Polyline pl = tr.GetObject(pv.mPolylineObjectId, OpenMode.ForRead) as Polyline;
                        if (pl == null || pl.NumberOfVertices < 2)
                        {
                            continue;
                        }

                        Double sumX = 0, sumY = 0;
                        // The endpoints are the first and last vertices. The centroid below is a
                        // plain vertex average, not weighted by segment length.
                        Point2d a = pl.GetPoint2dAt(0);
                        Point2d b = pl.GetPoint2dAt(pl.NumberOfVertices - 1);
                        for (Int32 i = 0; i < pl.NumberOfVertices; i++)
                        {
                            Point2d p = pl.GetPoint2dAt(i);
                            sumX += p.X;
                            sumY += p.Y;
                        }
                        Double cx = sumX / pl.NumberOfVertices;
                        Double cy = sumY / pl.NumberOfVertices;

                        // The row angle comes from the longest segment, folded into [0, pi).
                        Double baseRow = ResolveDominantPolylineAngle(pl);

                        Int32 panelCount = 0;
                        // The panel count comes from the cable data when it parses to a positive
                        // number. Otherwise it comes from the NumPanelsInSequence setting, and it
                        // is clamped to at least 1.
                        if (pv.mCableData != null &&
                            Int32.TryParse(pv.mCableData.mNumPanels, out Int32 parsedPanels) && parsedPanels > 0)
                        {
                            panelCount = parsedPanels;
                        }
                        else
                        {
                            panelCount = ObteVio.Properties.Settings.Default.NumPanelsInSequence;
                        }
                        if (panelCount <= 0)
                        {
                            panelCount = 1;
                        }

                        List<CombinerPlacement.PanelInputXY> panels = new List<CombinerPlacement.PanelInputXY>(panelCount);
                        for (Int32 k = 0; k < panelCount; k++)
                        {
                            // Panels lie on the straight chord from a to b, not along the
                            // polyline's path. For 4 panels, t is 0, 1/3, 2/3 and 1, so the first
                            // and last sit on the endpoints. A single panel sits at t = 0.5, the
                            // midpoint.
                            Double t = panelCount == 1 ? 0.5 : k / (Double)(panelCount - 1);
                            CombinerPlacement.XY center = new CombinerPlacement.XY(
                                a.X + (b.X - a.X) * t,
                                a.Y + (b.Y - a.Y) * t);
                            // The synthetic handle is the cable handle plus ":k".
                            // TryResolveCenterByHandle cuts at the colon, so it resolves such a
                            // handle to the cable polyline, not to the panel.
                            panels.Add(new CombinerPlacement.PanelInputXY
                            {
                                Handle = pv.mHandle + ":" + k.ToString(CultureInfo.InvariantCulture),
                                Center = center,
                                L2Number = 0,
                                StringNumber = stringIdx,
                                RowIndex = 0,
                                ColIndex = k
                            });
                        }

                        // The default is the first snapshot's Number, or 1 when there are no
                        // snapshots. Squared distances are enough to rank by distance. With strict
                        // less-than, the earliest snapshot wins a tie.
                        Int32 nearestL2 = l2Snapshots.Count > 0 ? l2Snapshots[0].Number : 1;
                        Double bestDist = Double.MaxValue;
                        foreach (CombinerPlacement.L2Snapshot s in l2Snapshots)
                        {
                            Double dx = cx - s.InsertPt.X;
                            Double dy = cy - s.InsertPt.Y;
                            Double dist = dx * dx + dy * dy;
                            if (dist < bestDist)
                            {
                                bestDist = dist;
                                nearestL2 = s.Number;
                            }
                        }

                        // Only the summary carries the chosen L2 number. Its panels keep L2Number
                        // 0. ColIndexMax is panelCount - 1 to match the ColIndex values given
                        // above.
                        result.Add(new CombinerPlacement.StringSummary
                        {
                            L2Number = nearestL2,
                            StringNumber = stringIdx,
                            Panels = panels,
                            Centroid = new CombinerPlacement.XY(cx, cy),
                            EndpointA = new CombinerPlacement.XY(a.X, a.Y),
                            EndpointB = new CombinerPlacement.XY(b.X, b.Y),
                            RowIndex = 0,
                            ColIndexMin = 0,
                            ColIndexMax = panelCount - 1,
                            RowAngleRad = baseRow,
                            GroupId = "cable-" + stringIdx.ToString()
                        });

                        // The cable is recorded only after its summary has been added, so every
                        // key in the map has a summary.
                        cableByStringId[stringIdx] = pv;
                    }
                    catch
                    {
                        // Best-effort skip on polylines that fail to read.
                    }
                }

                // Cables that threw an error have been skipped by the empty catch, with no message
                // written.
                tr.Commit();
            }

            // Row inference runs once, over the finished list, after the transaction has been
            // committed.
            CombinerPlacement.StringRowInference.InferRows(result);

            return result;
        }

        /// <summary>
        /// Returns the orientation of the polyline's longest segment, folded into [0, pi).
        /// </summary>
        private static Double ResolveDominantPolylineAngle(Polyline pl)
        {
            // Null or single-vertex input gives angle 0.
            if (pl == null || pl.NumberOfVertices < 2)
            {
                return 0;
            }
            Double bestLen = 0;
            Double bestAngle = 0;
            // Only segments between consecutive vertices are measured. Arc bulges count as their
            // straight chords, and for a closed polyline the closing segment is not checked.
            // Because the comparison is strict, the first of two equally long segments wins.
            for (Int32 i = 0; i < pl.NumberOfVertices - 1; i++)
            {
                Point2d p = pl.GetPoint2dAt(i);
                Point2d q = pl.GetPoint2dAt(i + 1);
                Double dx = q.X - p.X;
                Double dy = q.Y - p.Y;
                Double len2 = dx * dx + dy * dy;
                if (len2 > bestLen)
                {
                    bestLen = len2;
                    bestAngle = Math.Atan2(dy, dx);
                }
            }
            // Track-line convention: orientation, not direction. Modulo pi.
            while (bestAngle < 0.0) bestAngle += Math.PI;
            while (bestAngle >= Math.PI) bestAngle -= Math.PI;
            // Example: a longest segment from (0,0) to (-1,-1) has atan2 = -3pi/4. Adding pi gives
            // pi/4, the same line read the other way.
            return bestAngle;
        }

        /// <summary>
        /// Builds a panel with the given center and size, row and column 0, and no L2 or string
        /// assignment.
        /// </summary>
        private static CombinerPlacement.PanelInputXY MakeCornerPanel(string handle, double x, double y, double w, double h)
        {
            return new CombinerPlacement.PanelInputXY
            {
                Handle = handle,
                Center = new CombinerPlacement.XY(x, y),
                WidthAlongRow = w,
                HeightAcrossRow = h,
                L2Number = 0,
                StringNumber = 0,
                RowIndex = 0,
                ColIndex = 0
            };
        }

        /// <summary>
        /// Finds a point for a handle by its part before the first colon. A BlockReference gives
        /// its insertion point and a lightweight Polyline gives the average of its vertices. Any
        /// other object, an empty handle, an unknown handle or any exception gives false with a
        /// default center.
        /// </summary>
        private static bool TryResolveCenterByHandle(Database db, Transaction tr, string handle, out CombinerPlacement.XY center)
        {
            center = default(CombinerPlacement.XY);
            if (string.IsNullOrEmpty(handle))
            {
                return false;
            }
            string hexPart = handle.Contains(":") ? handle.Split(':')[0] : handle;
            ObjectId id;
            try
            {
                id = AcadCommandBaseCore.GetObjectIdFromHandle(db, hexPart);
            }
            catch
            {
                return false;
            }
            if (id == ObjectId.Null)
            {
                return false;
            }
            try
            {
                DBObject obj = tr.GetObject(id, OpenMode.ForRead);
                if (obj is BlockReference br)
                {
                    center = new CombinerPlacement.XY(br.Position.X, br.Position.Y);
                    return true;
                }
                if (obj is Polyline pl && pl.NumberOfVertices > 0)
                {
                    double sumX = 0, sumY = 0;
                    for (int i = 0; i < pl.NumberOfVertices; i++)
                    {
                        Point2d p = pl.GetPoint2dAt(i);
                        sumX += p.X;
                        sumY += p.Y;
                    }
                    center = new CombinerPlacement.XY(sumX / pl.NumberOfVertices, sumY / pl.NumberOfVertices);
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Does the same filtering as BuildPanelGroupInputs, but records one reason line for each
        /// rejected group. It also fills in missing string numbers from the Sequences map. A group
        /// is labelled by its handle or by "idx" plus its list position.
        /// </summary>
        internal static List<CombinerPlacement.PanelGroupInputXY> BuildPanelGroupInputsWithDiagnostics(List<PanelGroupData> pgDataList, out List<string> rejectionReasons)
        {
            rejectionReasons = new List<string>();
            List<CombinerPlacement.PanelGroupInputXY> result = new List<CombinerPlacement.PanelGroupInputXY>();
            if (pgDataList == null)
            {
                return result;
            }
            for (int it = 0; it < pgDataList.Count; it++)
            {
                PanelGroupData pg = pgDataList[it];
                string lbl = pg?.handle ?? ("idx" + it);
                if (pg == null) { rejectionReasons.Add("[" + lbl + "] null PanelGroupData"); continue; }
                if (pg.matrixJson == null) { rejectionReasons.Add("[" + lbl + "] matrixJson == null"); continue; }
                if (pg.matrixJson.Rows == null) { rejectionReasons.Add("[" + lbl + "] matrixJson.Rows == null"); continue; }
                if (pg.panelDef == null) { rejectionReasons.Add("[" + lbl + "] panelDef == null"); continue; }
                if (pg.panelGroupJson == null) { rejectionReasons.Add("[" + lbl + "] panelGroupJson == null"); continue; }
                // With no installation design given, Ground is used. Its column dimension becomes
                // the panel width along the row and its row dimension the height across it.
                string install = pg.panelGroupJson.InstallationDesign ?? AppConstants.Ground;
                double colDim = pg.panelDef.ColumnDimension(install);
                double rowDim = pg.panelDef.RowDimension(install);
                List<CombinerPlacement.PanelInputXY> panels = new List<CombinerPlacement.PanelInputXY>();
                int rawCount = 0, code0Count = 0;
                // Build a sequence->inverter map for fallback when per-panel json lacks
                // string_input_number.
                Dictionary<int, int> seqToInverter = new Dictionary<int, int>();
                if (pg.matrixJson.Sequences != null && pg.matrixJson.Sequences.Count > 0)
                {
                    int p = 1;
                    for (int i = 0; i < pg.matrixJson.Sequences.Count; i++)
                    {
                        int n = pg.matrixJson.Sequences[i];
                        // This gives the same seq-to-index mapping as in
                        // BuildPanelAssignmentsBySubIndex: entries of zero or less add no seqs but
                        // still use up their index.
                        for (int k = 0; k < n; k++) { seqToInverter[p] = i + 1; p++; }
                    }
                }
                for (int rIdx = 0; rIdx < pg.matrixJson.Rows.Count; rIdx++)
                {
                    PanelRowJson row = pg.matrixJson.Rows[rIdx];
                    if (row == null || row.Panels == null) continue;
                    for (int cIdx = 0; cIdx < row.Panels.Count; cIdx++)
                    {
                        PanelJson pj = row.Panels[cIdx];
                        if (pj == null) continue;
                        rawCount++;
                        // Every panel code except 0 is kept, and code 0 panels are counted so the
                        // rejection message can report them.
                        if (pj.Code == 0) { code0Count++; continue; } // dummy/vacant
                        int inv = pj.InverterId > 0 ? pj.InverterId : 0;
                        int seq = pj.StringInputNumber > 0 ? pj.StringInputNumber : 0;
                        // When Seq is not in the map, the string number stays 0.
                        if (seq == 0 && pj.Seq > 0 && seqToInverter.TryGetValue(pj.Seq, out int fallbackInv)) seq = fallbackInv;
                        panels.Add(new CombinerPlacement.PanelInputXY
                        {
                            Handle = pj.Id,
                            Center = new CombinerPlacement.XY(pj.X, pj.Y),
                            WidthAlongRow = colDim,
                            HeightAcrossRow = rowDim,
                            L2Number = inv,
                            StringNumber = seq,
                            RowIndex = rIdx,
                            ColIndex = cIdx
                        });
                    }
                }
                // A group whose panels are all vacant, such as raw=12 and code0=12, is rejected
                // with both counts in its message.
                if (panels.Count == 0)
                {
                    rejectionReasons.Add("[" + lbl + "] zero panels survived (raw=" + rawCount + ", code0=" + code0Count + ")");
                    continue;
                }
                result.Add(new CombinerPlacement.PanelGroupInputXY
                {
                    GroupId = string.IsNullOrEmpty(pg.handle) ? ("pg" + it) : pg.handle,
                    RowAngleRad = pg.rowAngle,
                    Panels = panels
                });
            }
            return result;
        }

        /// <summary>
        /// Same group conversion as the diagnostic version, but groups are rejected silently. There
        /// is no Sequences fallback, so a panel without a string input number gets StringNumber 0.
        /// </summary>
        internal static List<CombinerPlacement.PanelGroupInputXY> BuildPanelGroupInputs(List<PanelGroupData> pgDataList)
        {
            List<CombinerPlacement.PanelGroupInputXY> result = new List<CombinerPlacement.PanelGroupInputXY>();
            if (pgDataList == null)
            {
                return result;
            }
            for (int it = 0; it < pgDataList.Count; it++)
            {
                PanelGroupData pg = pgDataList[it];
                if (pg == null || pg.matrixJson == null || pg.matrixJson.Rows == null || pg.panelDef == null || pg.panelGroupJson == null)
                {
                    continue;
                }
                String install = pg.panelGroupJson.InstallationDesign ?? AppConstants.Ground;
                Double colDim = pg.panelDef.ColumnDimension(install);
                Double rowDim = pg.panelDef.RowDimension(install);
                List<CombinerPlacement.PanelInputXY> panels = new List<CombinerPlacement.PanelInputXY>();
                for (Int32 rIdx = 0; rIdx < pg.matrixJson.Rows.Count; rIdx++)
                {
                    PanelRowJson row = pg.matrixJson.Rows[rIdx];
                    if (row == null || row.Panels == null) continue;
                    for (Int32 cIdx = 0; cIdx < row.Panels.Count; cIdx++)
                    {
                        PanelJson p = row.Panels[cIdx];
                        if (p == null || p.Code == 0) continue;
                        panels.Add(new CombinerPlacement.PanelInputXY
                        {
                            Handle = p.Id,
                            Center = new CombinerPlacement.XY(p.X, p.Y),
                            WidthAlongRow = colDim,
                            HeightAcrossRow = rowDim,
                            L2Number = p.InverterId > 0 ? p.InverterId : 0,
                            StringNumber = p.StringInputNumber > 0 ? p.StringInputNumber : 0,
                            RowIndex = rIdx,
                            ColIndex = cIdx
                        });
                    }
                }
                if (panels.Count == 0) continue;
                result.Add(new CombinerPlacement.PanelGroupInputXY
                {
                    GroupId = String.IsNullOrEmpty(pg.handle) ? ("pg" + it) : pg.handle,
                    RowAngleRad = pg.rowAngle,
                    Panels = panels
                });
            }
            return result;
        }

        /// <summary>
        /// Collects every model-space entity on a road layer that reads as a linear shape with at
        /// least two vertices. Each is passed with its transform, so the vertices come out in world
        /// coordinates. Z is dropped.
        /// </summary>
        internal IReadOnlyList<IReadOnlyList<CombinerPlacement.XY>> ReadAccessRoadLinesForPlacement()
        {
            List<IReadOnlyList<CombinerPlacement.XY>> result = new List<IReadOnlyList<CombinerPlacement.XY>>();
            try
            {
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    CivilDrawingTraversal.ForEachModelSpaceEntity(tr, mDb, (Entity ent, Matrix3d transform) =>
                    {
                        if (ent == null || !CivilLayers.IsRoadLayer(ent.Layer)) return;
                        if (!CivilDrawingTraversal.TryReadLinearVertices3d(ent, tr, transform, false, out List<Point3d> vertices, out bool _, out bool _)) return;
                        if (vertices.Count < 2) return;
                        List<CombinerPlacement.XY> polyline = new List<CombinerPlacement.XY>(vertices.Count);
                        for (int v = 0; v < vertices.Count; v++) polyline.Add(new CombinerPlacement.XY(vertices[v].X, vertices[v].Y));
                        result.Add(polyline);
                    });
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: error reading road/access layers (ignored): " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Makes one placement row per tracker entity, with a single rack segment spanning the
        /// whole axis. Rows then go through physical-row clustering, and the merge is reported only
        /// when clustering lowered the count.
        /// </summary>
        internal List<CombinerPlacement.TrackerRowInputXY> ReadTrackerRowsForPlacement()
        {
            List<CombinerPlacement.TrackerRowInputXY> result = new List<CombinerPlacement.TrackerRowInputXY>();
            try
            {
                double mpu = ResolveMetersPerUnitForTrackerRows();
                List<TrackerRowReader.TrackerEntityGeometry> trackerGeometries =
                    TrackerRowReader.ReadTrackerEntities(mDb, mpu) ?? new List<TrackerRowReader.TrackerEntityGeometry>();
                foreach (TrackerRowReader.TrackerEntityGeometry trackerGeometry in trackerGeometries)
                {
                    TrackerRow tr = trackerGeometry?.Row;
                    if (tr == null) continue;
                    double chord = EstimateTrackerChordWidth(tr, trackerGeometry.Footprint);
                    result.Add(new CombinerPlacement.TrackerRowInputXY
                    {
                        Handle = "tracker-row-" + tr.RowIndex.ToString(CultureInfo.InvariantCulture),
                        AxisStart = new CombinerPlacement.XY(tr.AxisStart.Item1, tr.AxisStart.Item2),
                        AxisEnd = new CombinerPlacement.XY(tr.AxisEnd.Item1, tr.AxisEnd.Item2),
                        ChordWidth = chord,
                        RackSegments = new List<CombinerPlacement.TrackerRackSegmentXY>
                        {
                            new CombinerPlacement.TrackerRackSegmentXY
                            {
                                Handle = "tracker-row-" + tr.RowIndex.ToString(CultureInfo.InvariantCulture),
                                AxisStart = new CombinerPlacement.XY(tr.AxisStart.Item1, tr.AxisStart.Item2),
                                AxisEnd = new CombinerPlacement.XY(tr.AxisEnd.Item1, tr.AxisEnd.Item2),
                                ChordWidth = chord
                            }
                        }
                    });
                }
                int rawSegmentCount = result.Count;
                // If an exception happens before this line, the raw, unclustered list collected so
                // far is what gets returned.
                result = CombinerPlacement.TrackerRowClusterer.ClusterPhysicalRows(result);
                if (rawSegmentCount > 0 && result.Count > 0 && result.Count < rawSegmentCount)
                {
                    double typicalChord = CombinerPlacement.TrackerRowClusterer.EstimateTypicalChordWidthFt(result);
                    mWriter.WriteMessage("\nLEAFCOMBINERAUTO: Collapsed " + rawSegmentCount.ToString(CultureInfo.InvariantCulture) +
                        " tracker segment(s) into " + result.Count.ToString(CultureInfo.InvariantCulture) +
                        " physical rack row(s) using half-rack-width tolerance" +
                        (typicalChord > 0 ? " (" + (typicalChord * 0.5).ToString("F2", CultureInfo.InvariantCulture) + " ft)." : "."));
                }
            }
            catch (System.Exception ex)
            {
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: error reading tracker/rack rows (ignored): " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Tries the drawing-scale resolver first and takes any value above 1e-12. Next, a drawing
        /// unit set to feet gives 0.3048. Otherwise it assumes 1.0, meaning meters. A failure at
        /// either step falls through to the next one.
        /// </summary>
        private double ResolveMetersPerUnitForTrackerRows()
        {
            double mpu = 0.0;
            try { mpu = DrawingScaleResolver.ResolveMetersPerUnit(mDb); } catch { }
            if (mpu > 1e-12) return mpu;
            try
            {
                DrawingProperties dp = new DrawingProperties();
                if (dp.Default != null && dp.Default.DrawingUnitIsFeet) return 0.3048;
            }
            catch { }
            return 1.0;
        }

        /// <summary>
        /// Estimates the rack width across the tracker axis. It projects the footprint points onto
        /// the unit normal of the axis and takes their spread. Example: for an axis along +X the
        /// normal is (0,1), so footprint Y values from 2 to 5 give 3.
        /// </summary>
        private static double EstimateTrackerChordWidth(TrackerRow row, IReadOnlyList<Point2d> footprint = null)
        {
            if (row == null) return 0;
            double dx = row.AxisEnd.Item1 - row.AxisStart.Item1;
            double dy = row.AxisEnd.Item2 - row.AxisStart.Item2;
            double axisLength = Math.Sqrt(dx * dx + dy * dy);
            if (axisLength > 1e-9 && footprint != null && footprint.Count > 0)
            {
                double ax = dx / axisLength;
                double ay = dy / axisLength;
                double px = -ay;
                double py = ax;
                double min = double.MaxValue;
                double max = double.MinValue;
                for (int i = 0; i < footprint.Count; i++)
                {
                    Point2d p = footprint[i];
                    double proj = p.X * px + p.Y * py;
                    if (proj < min) min = proj;
                    if (proj > max) max = proj;
                }
                // A footprint whose points all project to the same value gives no width here and
                // falls through to the area estimate.
                if (min != double.MaxValue && max > min) return max - min;
            }
            // Fallback: coverage area divided by axis length, so area 200 over length 50 gives 4.
            // A zero-length axis with no usable area gives 0.
            if (axisLength > 1e-9 && row.CoverageAreaDrawingUnitsSq > 1e-9)
            {
                // This is drawing-unit area only. Leave conversion visible at the
                // call site rather than hiding a scaling decision in the reader.
                return row.CoverageAreaDrawingUnitsSq / axisLength;
            }
            return 0.0;
        }

        /// <summary>
        /// Returns the vertices of the first lightweight polyline found on the trench layer,
        /// compared case-insensitively, that has at least two vertices. Only top-level model-space
        /// entities are checked, in model-space order. It returns null when there is none or when
        /// reading fails.
        /// </summary>
        internal IReadOnlyList<CombinerPlacement.XY> ReadOptionalTrenchPolyline()
        {
            try
            {
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                    if (bt == null)
                    {
                        tr.Commit();
                        return null;
                    }
                    BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                    if (ms == null)
                    {
                        tr.Commit();
                        return null;
                    }

                    foreach (ObjectId entId in ms)
                    {
                        // Every model-space entity is opened for read here. Entities that are not
                        // lightweight polylines are then passed over.
                        Polyline pl = tr.GetObject(entId, OpenMode.ForRead) as Polyline;
                        if (pl == null) continue;
                        if (!string.Equals(pl.Layer, TRENCH_LAYER, StringComparison.OrdinalIgnoreCase)) continue;
                        List<CombinerPlacement.XY> verts = new List<CombinerPlacement.XY>(pl.NumberOfVertices);
                        for (int i = 0; i < pl.NumberOfVertices; i++)
                        {
                            Point2d p = pl.GetPoint2dAt(i);
                            verts.Add(new CombinerPlacement.XY(p.X, p.Y));
                        }
                        if (verts.Count >= 2)
                        {
                            tr.Commit();
                            return verts;
                        }
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                mWriter.WriteMessage("\nLEAFCOMBINERAUTO: error reading LEAF-TRENCH layer (ignored): " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Links one string cable to the combiner chosen for it, together with the string, terminal
        /// and circuit numbers and the tag and its formatted text.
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
    }
}
