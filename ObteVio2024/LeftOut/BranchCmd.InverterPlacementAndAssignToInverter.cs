/*
 * Places inverter points on a grid over a rectangle and can hand unassigned string cables to the
 * nearest point that still has room. It also builds a JSON request that adds each inverter's
 * remaining string capacity, reads panel-group blocks, and assigns combiner boxes to L2 collectors
 * automatically or by picking. Finally it assigns a string cable to an inverter. That step creates
 * or repairs the string's endpoint blocks and circuit tag first, then recolours them and writes
 * XData. Cable midpoints come from the cable's polyline in the drawing database, opened inside a
 * transaction. Any failure leaves the midpoint at the origin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;
using Test1.Telemetry;

namespace ObteVio
{
    public class BranchCmd : AcadCommandBase
    {
        /// <summary>
        /// Builds up to requestedInverterCount cell-centre points, filled row by row from the
        /// bottom-left of the extents. When assignStrings is set, strings are taken in order of
        /// midpoint X, then Y, and each goes to the nearest point holding fewer than
        /// stringsPerInverter strings. Example: 6 inverters on a 200 by 100 region gives aspect 2,
        /// ceil(sqrt(12)) = 4 columns and 2 rows. The cells are 50 by 50, so the points are
        /// (25,25), (75,25), (125,25), (175,25), (25,75) and (75,75).
        /// </summary>
        private List<InverterPlacementPoint> BuildGridPlacementPoints(List<Cable> unassignedStrings, int requestedInverterCount, int stringsPerInverter,
            Extents3d placementExtents, bool assignStrings)
        {
            var points = new List<InverterPlacementPoint>();
            // Returning here also keeps the nearest-point search below from ever running on an
            // empty list.
            if (requestedInverterCount <= 0) return points;

            double minX = placementExtents.MinPoint.X;
            double minY = placementExtents.MinPoint.Y;
            double maxX = placementExtents.MaxPoint.X;
            double maxY = placementExtents.MaxPoint.Y;
            // A flat or inverted extent is widened to one unit, so cell sizes stay positive and
            // the aspect ratio stays finite.
            if (maxX <= minX) maxX = minX + 1;
            if (maxY <= minY) maxY = minY + 1;

            double width = maxX - minX;
            double height = maxY - minY;
            double aspect = height > 0 ? width / height : 1;
            // The aspect ratio is held at 0.25 or more, so a tall, narrow region still gets at
            // least sqrt(count/4) columns.
            int columns = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(requestedInverterCount * Math.Max(0.25, aspect))));
            int rows = Math.Max(1, (int)Math.Ceiling((double)requestedInverterCount / columns));
            while (columns * rows < requestedInverterCount) columns++;

            double cellWidth = width / columns;
            double cellHeight = height / rows;
            for (int row = 0; row < rows && points.Count < requestedInverterCount; row++)
            for (int column = 0; column < columns && points.Count < requestedInverterCount; column++)
                points.Add(new InverterPlacementPoint
                {
                    Position = new Point2d(minX + (column + 0.5) * cellWidth, minY + (row + 0.5) * cellHeight),
                });

            // Without assignment, every point comes back with an empty string list.
            if (!assignStrings) return points;

            var midpointCache = GetCableMidpoints(unassignedStrings);
            // Strings whose polyline gave no midpoint are placed at (0,0), so they sort first and
            // claim the points nearest the origin before any others.
            var sortedStrings = (unassignedStrings ?? new List<Cable>())
                .Where(c => c != null && !string.IsNullOrWhiteSpace(c.mHandle))
                .Select(c => new
                {
                    Cable = c,
                    Midpoint = midpointCache.TryGetValue(c.mHandle, out var midpoint)
                        ? midpoint
                        : new Point2d(0, 0),
                })
                .OrderBy(s => s.Midpoint.X)
                .ThenBy(s => s.Midpoint.Y)
                .ToList();

            foreach (var item in sortedStrings)
            {
                // Because strings are handled in sorted order, earlier strings fill the nearest
                // points. Once a point reaches capacity, later strings spill to farther points.
                // When all points are full, a string goes to the nearest point anyway.
                int bestIndex = FindNearestPlacementPoint(points, item.Midpoint, stringsPerInverter, preferCapacity: true);
                points[bestIndex].Strings.Add(new Dictionary<string, string>
                {
                    { "string_handle", item.Cable.mHandle },
                    { "group_handle", "" },
                    { "start_coordinate", "" },
                    { "end_coordinate", "" },
                });
            }

            return points;
        }

        /// <summary>
        /// Reads all midpoints in one transaction and keys them by handle, ignoring case, so a
        /// repeated handle keeps the last cable's value. A cable whose polyline can't be opened or
        /// isn't a polyline gets no entry.
        /// </summary>
        private Dictionary<string, Point2d> GetCableMidpoints(List<Cable> cables)
        {
            var midpoints = new Dictionary<string, Point2d>(StringComparer.OrdinalIgnoreCase);
            if (cables == null || cables.Count == 0) return midpoints;

            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                foreach (var cable in cables)
                {
                    if (cable == null || string.IsNullOrWhiteSpace(cable.mHandle)) continue;
                    try
                    {
                        Polyline polyline = tr.GetObject(cable.mPolylineObjectId, OpenMode.ForRead, false) as Polyline;
                        if (polyline != null && polyline.Length > 0)
                        {
                            // The point halfway along the polyline's length, with its Z dropped.
                            var mid = polyline.GetPointAtDist(polyline.Length / 2.0);
                            midpoints[cable.mHandle] = new Point2d(mid.X, mid.Y);
                        }
                        else if (polyline != null && polyline.NumberOfVertices > 0)
                        {
                            // A zero-length polyline that still has vertices uses its first
                            // vertex.
                            midpoints[cable.mHandle] = polyline.GetPoint2dAt(0);
                        }
                    }
                    catch
                    {
                    }
                }
                // Only reads were made, so committing just ends the transaction.
                tr.Commit();
            }

            return midpoints;
        }

        /// <summary>
        /// Gives the midpoint of a single cable in its own transaction, by the same rules as
        /// GetCableMidpoints. It returns (0,0) when the polyline is missing or empty, or when any
        /// call throws, including when cable is null.
        /// </summary>
        private Point2d GetCableMidpoint(Cable cable)
        {
            try
            {
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    Polyline polyline = tr.GetObject(cable.mPolylineObjectId, OpenMode.ForRead) as Polyline;
                    if (polyline != null && polyline.Length > 0)
                    {
                        var mid = polyline.GetPointAtDist(polyline.Length / 2.0);
                        tr.Commit();
                        return new Point2d(mid.X, mid.Y);
                    }
                    if (polyline != null && polyline.NumberOfVertices > 0)
                    {
                        var pt = polyline.GetPoint2dAt(0);
                        tr.Commit();
                        return pt;
                    }
                    tr.Commit();
                }
            }
            catch
            {
            }

            return new Point2d(0, 0);
        }

        /// <summary>
        /// Compares squared distances, which rank the points the same way as true distances. It
        /// tracks the overall nearest point and the nearest point below capacity together, and
        /// returns the second if one was found. A capacity below 1 counts as 1. The list must not
        /// be empty, or index 0 is returned for a point that doesn't exist.
        /// </summary>
        private int FindNearestPlacementPoint(List<InverterPlacementPoint> points, Point2d target, int capacity, bool preferCapacity)
        {
            int bestIndexWithinCapacity = 0;
            double bestDistanceWithinCapacity = double.MaxValue;
            int fallbackIndex = 0;
            double fallbackDistance = double.MaxValue;

            int finalCapacity = Math.Max(1, capacity);
            for (int i = 0; i < points.Count; i++)
            {
                double dx = target.X - points[i].Position.X;
                double dy = target.Y - points[i].Position.Y;
                double dist = dx * dx + dy * dy;

                if (dist < fallbackDistance)
                {
                    fallbackDistance = dist;
                    fallbackIndex = i;
                }

                // With preferCapacity false, every point counts as having room, so the result is
                // simply the nearest point.
                if (preferCapacity && points[i].Strings.Count >= finalCapacity)
                    continue;

                if (dist < bestDistanceWithinCapacity)
                {
                    bestDistanceWithinCapacity = dist;
                    bestIndexWithinCapacity = i;
                }
            }

            return bestDistanceWithinCapacity < double.MaxValue ? bestIndexWithinCapacity : fallbackIndex;
        }

        /// <summary>
        /// Even-odd ray test: counts the polygon edges that cross a horizontal ray running from the
        /// point toward +X. An odd count means inside. Outlines with fewer than three vertices are
        /// skipped, and the first outline that contains the point ends the search. Example: for the
        /// square (0,0),(10,0),(10,10),(0,10), the point (5,5) crosses only the right edge, an odd
        /// count, so it is inside.
        /// </summary>
        private static bool IsInsideAnyOutline(double px, double py, List<List<Point2d>> outlines)
        {
            foreach (var poly in outlines)
            {
                int n = poly.Count;
                if (n < 3) continue;
                int crossings = 0;
                int j = n - 1;
                for (int i = 0; i < n; i++)
                {
                    var pi = poly[i];
                    var pj = poly[j];
                    // Only edges that straddle the ray's Y are tested. This also keeps pj.Y - pi.Y
                    // from being zero in the division below.
                    if ((pi.Y > py) != (pj.Y > py))
                    {
                        double xIntersect = (pj.X - pi.X) * (py - pi.Y) / (pj.Y - pi.Y) + pi.X;
                        if (px < xIntersect)
                            crossings++;
                    }
                    j = i;
                }
                if ((crossings & 1) == 1) return true;
            }
            return false;
        }

        /// <summary>
        /// Starts from the string data JSON that StringHomeRunCmd produces for the unassigned
        /// strings. It then adds a fixed_centroids array with one entry per inverter, in
        /// inverter-number order, giving each inverter's insert position and its remaining
        /// capacity.
        /// </summary>
        private string BuildAssignmentRequestBody(List<Cable> unassignedStrings, List<Inverter> inverters, int stringsPerInverter)
        {
            StringHomeRunCmd stringCmd = new StringHomeRunCmd(false);
            JObject request = JObject.Parse(stringCmd.GetStringData(unassignedStrings));

            JArray fixedCentroids = new JArray();
            foreach (Inverter inv in inverters.OrderBy(i => i.mNumber))
            {
                // Remaining capacity is the per-inverter limit minus the strings already assigned,
                // floored at zero. For example, a limit of 12 with 14 strings assigned gives 0.
                int capacity = GetStringsPerInverter(inv.mNumber) - inv.mStrings.Count;
                if (capacity < 0) capacity = 0;
                fixedCentroids.Add(new JObject
                {
                    ["id"] = inv.mNumber,
                    ["position"] = new JObject
                    {
                        ["x"] = inv.mInsertPt.X,
                        ["y"] = inv.mInsertPt.Y,
                    },
                    ["capacity"] = capacity,
                });
            }

            request["fixed_centroids"] = fixedCentroids;
            return request.ToString();
        }

        /// <summary>
        /// Collects every model-space block reference whose group data carries a panel-group JSON.
        /// On any exception it writes a message, records telemetry, and returns whatever was
        /// collected up to that point.
        /// </summary>
        public List<PanelGroupData> GetPanelGroupData (Transaction tr)
        {
            List<PanelGroupData> panelGroupslist = new List<PanelGroupData>();
            try
            {
                TypedValue[] types = new TypedValue[]
                {
                    new TypedValue((int)DxfCode.Start, "INSERT"),
                    new TypedValue((int)DxfCode.LayoutName, "Model"),
                    new TypedValue((int)DxfCode.BlockName, "`*U*"),
                };

                SelectionResult dxfResult = mPrompt.SelectAll(types);
                if (dxfResult.Status == PromptResultStatus.OK)
                {
                    SelectionResult selectionSet = dxfResult;
                    if (selectionSet != null)
                    {
                        foreach (ObjectId id in selectionSet)
                        {
                            if ((tr.GetObject(id, OpenMode.ForRead) as BlockReference) != null)
                            {
                                PanelGroupData panelGroupData = ReadBlockGroupData(tr, id);
                                if (panelGroupData?.panelGroupJson != null)
                                {
                                    panelGroupslist.Add(panelGroupData);
                                }
                            }
                        }
                    }
                }
            } 
            catch (System.Exception ex)
            {
                mWriter.WriteMessage("\nException in PanelGroupAdd - reading Panel Groups: " + ex.Message);
                Telemetry.TrackException(ex, "BranchCmd.InverterAddAll.ReadPanelGroups");
            }
            return panelGroupslist;
        }

        public void AssignL2Collectors()
        {
            // Both collector lists must be populated. Otherwise the method returns before loading
            // drawing properties or prompting.
            if (App.gL2CollectorList == null || App.gL2CollectorList.Count == 0)
            {
                mWriter.WriteMessage("\nNo L2 collectors (inverters) found. Place inverters first using ADDINVERTER.");
                return;
            }

            if (App.gInverterList == null || App.gInverterList.Count == 0)
            {
                mWriter.WriteMessage("\nNo L1 collectors (combiner boxes) found. Place combiner boxes first.");
                return;
            }

            mDrawingProperties = new DrawingProperties();

            // Pressing Enter leaves the result as something other than Manual, so it counts as
            // Auto. Only Cancel leaves without saving.
            KeywordPromptOptions kwOpts = new KeywordPromptOptions { Message = "\nAssign combiner boxes to inverters [Auto/Manual] <Auto>: " };
            kwOpts.Keywords.Add("Auto");
            kwOpts.Keywords.Add("Manual");
            kwOpts.DefaultKeyword = "Auto";
            kwOpts.AllowNone = true;

            KeywordPromptResult kwResult = mPrompt.GetKeywords(kwOpts);
            if (kwResult.Status == PromptResultStatus.Cancel)
                return;

            bool isAuto = kwResult.StringResult != "Manual";

            // Existing assignments map combiner box number to L2 number. countPerL2 is built from
            // them, so limits take earlier assignments into account.
            Dictionary<int, int> currentAssignments = mDrawingProperties.Default.L1ToL2Assignments ?? new Dictionary<int, int>();
            // A limit of zero or less turns off the per-L2 cap in Auto mode. Manual picks are
            // never checked against this cap.
            int maxPerL2 = mSettings.L1CollectorsPerL2;

            Dictionary<int, int> countPerL2 = new Dictionary<int, int>();
            foreach (var kvp in currentAssignments)
            {
                int l2Number = kvp.Value;
                if (!countPerL2.ContainsKey(l2Number))
                    countPerL2[l2Number] = 0;
                countPerL2[l2Number]++;
            }

            // Auto mode is greedy, taking combiner boxes in list order. Each box goes to the
            // nearest L2 that is still below the cap, so a box that comes early can fill an L2
            // that a later box is closer to.
            if (isAuto)
            {
                foreach (Inverter combinerBox in App.gInverterList)
                {
                    double minDist = double.MaxValue;
                    Inverter closestL2 = null;

                    foreach (Inverter l2 in App.gL2CollectorList)
                    {
                        if (maxPerL2 > 0)
                        {
                            int currentCount = countPerL2.TryGetValue(l2.mNumber, out int c) ? c : 0;
                            // The box's own current slot isn't counted against it. Example: with a
                            // cap of 2 and L2 #1 holding boxes 3 and 4, box 3 sees a count of 1
                            // and can stay on #1.
                            if (currentAssignments.TryGetValue(combinerBox.mNumber, out int assignedL2) && assignedL2 == l2.mNumber && currentCount > 0)
                                currentCount--;
                            if (currentCount >= maxPerL2)
                                continue;
                        }

                        double dist = combinerBox.mInsertPt.GetDistanceTo(l2.mInsertPt);
                        if (dist < minDist)
                        {
                            minDist = dist;
                            closestL2 = l2;
                        }
                    }

                    // If every L2 is at the cap, the box keeps whatever assignment it already had.
                    if (closestL2 != null)
                    {
                        // The old L2's count is reduced before the new one is increased. This
                        // keeps countPerL2 matching currentAssignments, including when the box
                        // stays on the same L2.
                        if (currentAssignments.TryGetValue(combinerBox.mNumber, out int oldL2))
                        {
                            if (countPerL2.ContainsKey(oldL2) && countPerL2[oldL2] > 0)
                                countPerL2[oldL2]--;
                        }

                        currentAssignments[combinerBox.mNumber] = closestL2.mNumber;

                        if (!countPerL2.ContainsKey(closestL2.mNumber))
                            countPerL2[closestL2.mNumber] = 0;
                        countPerL2[closestL2.mNumber]++;

                        mWriter.WriteMessage($"\nCombiner box {combinerBox.mNumber} → Inverter {closestL2.mNumber} (dist: {minDist:F0})");
                    }
                }
            }
            else
            {
                // Looks up picked entities by ObjectId. When two collectors share an id, the first
                // in the list is used.
                var l2ByHandle = new Dictionary<ObjectId, Inverter>();
                foreach (Inverter l2 in App.gL2CollectorList)
                {
                    if (l2 == null) continue;
                    if (!l2ByHandle.ContainsKey(l2.mId))
                        l2ByHandle[l2.mId] = l2;
                }

                var boxByHandle = new Dictionary<ObjectId, Inverter>();
                foreach (Inverter box in App.gInverterList)
                {
                    if (box == null) continue;
                    if (!boxByHandle.ContainsKey(box.mId))
                        boxByHandle[box.mId] = box;
                }

                mWriter.WriteMessage("\nSelect an inverter (L2) block, then select combiner boxes to assign.");
                // Repeats pick-inverter, then select-boxes, until a pick returns anything but OK,
                // such as Enter or Escape. Assignments made so far are kept and saved below.
                while (true)
                {
                    EntityPickOptions epOpts = new EntityPickOptions { Message = "\nSelect inverter (L2) block [or Enter to finish]: ", AllowNone = true };
                    EntityPickResult epResult = mPrompt.GetEntity(epOpts);
                    if (epResult.Status != PromptResultStatus.OK)
                        break;

                    l2ByHandle.TryGetValue(epResult.ObjectId, out var selectedL2);
                    if (selectedL2 == null)
                    {
                        mWriter.WriteMessage("\nSelected block is not an L2 collector. Try again.");
                        continue;
                    }

                    SelectionPromptOptions selOpts = new SelectionPromptOptions();
                    selOpts.MessageForAdding = $"\nSelect combiner boxes to assign to inverter {selectedL2.mNumber}: ";

                    SelectionResult selResult = mPrompt.GetSelection(selOpts, null);
                    if (selResult.Status == PromptResultStatus.OK)
                    {
                        foreach (ObjectId id in selResult.ObjectIds)
                        {
                            // Selected entities that aren't known combiner boxes are skipped
                            // without a message.
                            boxByHandle.TryGetValue(id, out var box);
                            if (box != null)
                            {
                                currentAssignments[box.mNumber] = selectedL2.mNumber;
                                mWriter.WriteMessage($"\nCombiner box {box.mNumber} → Inverter {selectedL2.mNumber}");
                            }
                        }
                    }
                }
            }

            // The count reported below covers all stored assignments, including boxes left
            // untouched in this run.
            mDrawingProperties.Default.L1ToL2Assignments = currentAssignments;
            mDrawingProperties.Save();

            mWriter.WriteMessage($"\n{currentAssignments.Count} combiner box(es) assigned to inverters.");
        }

        /// <summary>
        /// Opens the entity for write. Callers that only read should use the overload that takes an
        /// OpenMode.
        /// </summary>
        private bool TryResolveEntity<T>(Transaction tr, string handle, out ObjectId id, out T entity)
            where T : Entity
        {
            return TryResolveEntity(tr, handle, OpenMode.ForWrite, out id, out entity);
        }

        /// <summary>
        /// Returns true only when the handle is not blank, maps to an existing id, and opens as
        /// type T. An erased object isn't opened. On any exception both out values are reset to
        /// null.
        /// </summary>
        private bool TryResolveEntity<T>(Transaction tr, string handle, OpenMode openMode, out ObjectId id, out T entity)
            where T : Entity
        {
            id = ObjectId.Null;
            entity = null;
            if (tr == null || string.IsNullOrWhiteSpace(handle)) return false;

            try
            {
                id = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handle);
                if (id == ObjectId.Null) return false;
                entity = tr.GetObject(id, openMode, false) as T;
                return entity != null;
            }
            catch
            {
                id = ObjectId.Null;
                entity = null;
                return false;
            }
        }

        /// <summary>
        /// A string needs new annotations when its from, to or tag handle equals the polyline's own
        /// handle. It also needs them when any of those handles fails to open as a block reference,
        /// a block reference and an MText respectively.
        /// </summary>
        private bool NeedsStringAnnotationHydration(Transaction tr, CableData cableData)
        {
            if (tr == null || cableData == null) return false;

            string polylineHandle = cableData.mPolylineHandle ?? "";
            if (string.Equals(cableData.mFromHandle, polylineHandle, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(cableData.mToHandle, polylineHandle, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(cableData.mCircuitTextHandle, polylineHandle, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return !TryResolveEntity<BlockReference>(tr, cableData.mFromHandle, OpenMode.ForRead, out _, out _) ||
                   !TryResolveEntity<BlockReference>(tr, cableData.mToHandle, OpenMode.ForRead, out _, out _) ||
                   !TryResolveEntity<MText>(tr, cableData.mCircuitTextHandle, OpenMode.ForRead, out _, out _);
        }

        /// <summary>
        /// Creates annotations only when they are missing, then erases the old ones and swaps in a
        /// new CableData that points at the new handles. The original cableData is returned
        /// unchanged when an input is null, when nothing is needed, or when creation fails.
        /// mDrawingProperties must already be loaded.
        /// </summary>
        private CableData EnsureStringAnnotationMetadata(Transaction tr, StringPlacement stringPlacement, Cable cable, Polyline polyline,
            string formattedTagText, int endpointColorIndex)
        {
            CableData cableData = cable?.mCableData;
            if (tr == null || stringPlacement == null || cable == null || polyline == null || cableData == null)
                return cableData;
            if (!NeedsStringAnnotationHydration(tr, cableData))
                return cableData;

            // Layer, width and module scale are set before creation, so the new annotations use
            // the current drawing settings.
            stringPlacement.mStringLayer = mDrawingProperties.Default.StringLayer;
            stringPlacement.mStringWidth = mDrawingProperties.Default.StringWidth;
            stringPlacement.ApplyModuleScale(mModuleScaleDU);

            if (!stringPlacement.TryCreateStringAnnotations(tr, polyline, formattedTagText, endpointColorIndex,
                out string fromHandle, out string toHandle, out string circuitTextHandle))
            {
                return cableData;
            }

            // The point markers, and any endpoint boxes and tag that survived, are erased only after
            // the new annotations exist. A handle equal to the polyline's is never erased.
            EraseSkeletonEndpointMarker(tr, cableData.mFromHandle, cableData.mPolylineHandle);
            EraseSkeletonEndpointMarker(tr, cableData.mToHandle, cableData.mPolylineHandle);
            if (TryResolveEntity<BlockReference>(tr, cableData.mFromHandle, OpenMode.ForWrite, out _, out BlockReference oldFrom)) oldFrom.Erase();
            if (TryResolveEntity<BlockReference>(tr, cableData.mToHandle, OpenMode.ForWrite, out _, out BlockReference oldTo)) oldTo.Erase();
            if (TryResolveEntity<MText>(tr, cableData.mCircuitTextHandle, OpenMode.ForWrite, out _, out MText oldTag)) oldTag.Erase();

            // Everything but the three annotation handles is carried over. The panel handle list
            // is copied, so the new object doesn't share the old list.
            CableData hydrated = new CableData(
                cableData.mCableType,
                cableData.mCircuit,
                cableData.mPolylineHandle,
                fromHandle,
                toHandle,
                circuitTextHandle,
                cableData.mNumPanels);
            hydrated.mPanelHandles = cableData.mPanelHandles == null
                ? new List<string>()
                : new List<string>(cableData.mPanelHandles);
            cable.mCableData = hydrated;
            return hydrated;
        }

        /// <summary>
        /// Erases the handle's object only if it is a DBPoint that isn't already erased. Other
        /// entity types are left alone, and errors are ignored.
        /// </summary>
        private void EraseSkeletonEndpointMarker(Transaction tr, string handle, string polylineHandle)
        {
            if (tr == null || string.IsNullOrWhiteSpace(handle)) return;
            if (string.Equals(handle, polylineHandle, StringComparison.OrdinalIgnoreCase)) return;

            try
            {
                ObjectId id = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handle);
                if (id == ObjectId.Null) return;
                if (tr.GetObject(id, OpenMode.ForWrite, false) is DBPoint marker && !marker.IsErased)
                    marker.Erase();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Both the inverter block and the string polyline must open for write. If either doesn't,
        /// an exception goes to the catch below, which only writes a message, and none of the later
        /// steps run. If the string has no CableData, nothing happens. Passing saveSettings false
        /// lets a caller assign many strings and save once.
        /// </summary>
        private void AssignStringToInverter(Transaction tr, StringPlacement stringPlacement, Cable cable, Inverter inverter,
            int stringNumber, bool saveSettings = true, int? mpptInputNumber = null, int? allocationNumMppt = null,
            int? allocationStringsPerMppt = null)
        {
            try
            {
                CableData cableData = cable.mCableData;
                if (cableData != null)
                {
                    BlockReference block = tr.GetObject(inverter.mId, OpenMode.ForWrite) as BlockReference;
                    if (block == null) throw new System.Exception("Null BlockReference");

                    Polyline polyline = tr.GetObject(cable.mPolylineObjectId, OpenMode.ForWrite) as Polyline;
                    if (polyline == null) throw new System.Exception("String polyline was not found.");

                    int numMpptPerInv = allocationNumMppt ?? GetCollectorNumMppt(inverter);
                    int stringsPerMppt = allocationStringsPerMppt ?? GetCollectorStringsPerMppt(inverter);
                    CircuitNumber circuitNum = new CircuitNumber(
                        inverter.mNumber,
                        mpptInputNumber.GetValueOrDefault(stringNumber),
                        numMpptPerInv,
                        stringsPerMppt,
                        stringNumber);
                    string strTag = circuitNum.mTagText;
                    // MText formatting codes: Arial font with no bold or italic, and a tracking
                    // factor of 0.85 around the tag text.
                    string strTagFormatted = "{\\fArial|b0|i0|c0|p34;\\T0.85;" + strTag + "}";

                    // This can replace cable.mCableData, so the handles below are read from the
                    // returned object.
                    cableData = EnsureStringAnnotationMetadata(tr, stringPlacement, cable, polyline, strTagFormatted, block.ColorIndex);
                    // A tag that doesn't resolve leaves tagText null, and the tag update below is
                    // skipped.
                    TryResolveEntity<MText>(tr, cableData.mCircuitTextHandle, out _, out MText tagText);
                    TryResolveEntity<BlockReference>(tr, cableData.mFromHandle, out ObjectId fromBlockId, out BlockReference _);
                    TryResolveEntity<BlockReference>(tr, cableData.mToHandle, out ObjectId toBlockId, out BlockReference _);

                    List<ObjectId> strObjects = new List<ObjectId>();
                    strObjects.Add(fromBlockId);
                    strObjects.Add(toBlockId);
                    foreach (ObjectId id in strObjects)
                    {
                        // Endpoints that didn't resolve keep ObjectId.Null and are skipped. The
                        // endpoint blocks and the polyline take the inverter block's colour.
                        if (id != ObjectId.Null && tr.GetObject(id, OpenMode.ForWrite) is Entity ent)
                            ent.ColorIndex = block.ColorIndex;
                    }

                    polyline.ColorIndex = block.ColorIndex;

                    // The MPPT count per inverter times the strings per MPPT, passed to TagXData.
                    int _numModules = numMpptPerInv * stringsPerMppt;

                    if (tagText != null)
                    {
                        // The tag itself is always set to colour index 7.
                        tagText.ColorIndex = 7;
                        tagText.Contents = strTagFormatted;

                        TagXData tagXData = new TagXData(numMpptPerInv, stringsPerMppt, stringNumber, inverter.mNumber, 
                            circuitNum.mpptLetter.ToString(), _numModules, 
                            stringPlacement.mTerminalNumber, block.ColorIndex);
                        if (tagXData.mValid)
                        {
                            tagText.XData = tagXData.BuildResultBuffer();
                        }
                    }

                    // The tag handle comes from the resolved MText when there is one, and
                    // otherwise from the stored handle.
                    CableXData cableXData = new CableXData(AppConstants.String, strTag, cableData.mFromHandle, 
                        cableData.mToHandle, tagText?.Handle.ToString() ?? cableData.mCircuitTextHandle, 
                        cableData.mNumPanels, cableData.mPanelHandles);
                    if (cableXData.mValid)
                    {
                        polyline.XData = cableXData.BuildResultBufferPanels();
                    }

                    cable.mCableData.mCircuit = strTag;
                    cable.mInverterNumber = inverter.mNumber;
                    // Recording the inverter number and registering the string with its collector
                    // comes last, after the drawing objects have been updated.
                    AddAssignedStringToRegisteredCollector(inverter, cable);

                    if (saveSettings)
                        mSettings.Save();
                }
            }
            catch (System.Exception ex)
            {
                mWriter.WriteMessage("\nException in AssignStringToInverter: " + ex.Message);
            }
        }
    }
}
