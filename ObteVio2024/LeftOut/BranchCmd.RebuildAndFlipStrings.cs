/*
 * Gathers module panels from panel-group blocks in model space, indexes them for nearest-point
 * lookup, and collects roof outlines and keep-out outlines from model-space polylines.
 * GetAllPanelGroupBlocks finds the group blocks. GetAllPanelsForSearch and
 * GetModuleRectsForPlacement read each group's stored data and turn its handles into Panel objects
 * through CreatePanelForSearch, or ResolveCompositePanel for composite handles.
 * BuildPanelSearchIndex sorts panels into square grid cells so FindPanelNearPoint only has to look
 * at nearby cells. The two outline collectors each scan model space on their own, skip any entity
 * whose read throws, and keep only closed, cleaned outlines. The STRINGREBUILD command builds a
 * BranchCmd and runs RebuildStringPanelAssociations.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Leaf;
using Leaf.xServices.Design;
using ObteVio.Acad;
using ObteVio.Extensions;
using ObteVio.PanelGroups;
using Microsoft.ApplicationInsights.DataContracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Stringer;
using System;
using System.Collections.Generic;
using System.Linq;
using static ObteVio.MyWizard;

namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        /// <summary>
        /// Returns the panel whose centre is strictly closer than tolerance to the point and
        /// nearest among those, or null. Only the 3x3 block of cells around the point's own cell is
        /// examined, so panels more than one cell away in X or Y are never candidates. The index is
        /// expected to come from BuildPanelSearchIndex, which uses the same cell formula.
        /// </summary>
        private Panel FindPanelNearPoint(Point2d point, double tolerance, PanelSearchIndex index)
        {
            // With no index or no buckets there is nothing to search, so the result is null rather
            // than an exception.
            if (index == null || index.Buckets == null || index.Buckets.Count == 0)
            {
                return null;
            }

            Panel bestPanel = null;
            double bestDistance = double.MaxValue;
            // The fallback cell size matches BuildPanelSearchIndex's rule of max(1, tolerance).
            // Math.Floor keeps negative coordinates in the correct cell: the point (-0.5, 2.3)
            // with cell size 1 maps to cell (-1, 2), whereas plain truncation would give (0, 2).
            double cellSize = index.CellSize > 0 ? index.CellSize : Math.Max(1.0, tolerance);
            int centerX = (int)Math.Floor(point.X / cellSize);
            int centerY = (int)Math.Floor(point.Y / cellSize);

            // Checking neighbouring cells covers a point near a cell edge whose nearest panel was
            // bucketed in the adjacent cell.
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    var key = Tuple.Create(centerX + dx, centerY + dy);
                    List<Panel> bucketPanels;
                    // Empty cells have no dictionary entry at all, so a missing key just means no
                    // panels there.
                    if (!index.Buckets.TryGetValue(key, out bucketPanels))
                    {
                        continue;
                    }

                    foreach (Panel candidate in bucketPanels)
                    {
                        if (candidate == null)
                        {
                            continue;
                        }

                        double distance = candidate.mCentrePt.GetDistanceTo(point);
                        // The comparison is strict, so a panel exactly at the tolerance distance
                        // is not matched. On equal distances the first panel found is kept.
                        if (distance < tolerance && distance < bestDistance)
                        {
                            bestPanel = candidate;
                            bestDistance = distance;
                        }
                    }
                }
            }

            return bestPanel;
        }

        /// <summary>
        /// Buckets panels by floored centre coordinates into square cells of side max(1,
        /// tolerance). For example, tolerance 0.5 gives cell size 1.0, and a panel centred at (3.7,
        /// -1.2) lands in bucket (3, -2). Several panels may share a bucket, and buckets are
        /// created only when first needed.
        /// </summary>
        private PanelSearchIndex BuildPanelSearchIndex(List<Panel> panels, double tolerance)
        {
            // The lower bound of 1.0 keeps a tiny or zero tolerance from producing huge cell
            // indices or a division by zero.
            double cellSize = Math.Max(1.0, tolerance);
            PanelSearchIndex index = new PanelSearchIndex
            {
                CellSize = cellSize,
                Buckets = new Dictionary<Tuple<int, int>, List<Panel>>()
            };

            // A null list still yields a valid, empty index, which FindPanelNearPoint treats as
            // having no panels.
            if (panels == null)
            {
                return index;
            }

            foreach (Panel panel in panels)
            {
                if (panel == null)
                {
                    continue;
                }

                // This must stay the same formula as in FindPanelNearPoint, or lookups will probe
                // the wrong cells.
                int x = (int)Math.Floor(panel.mCentrePt.X / cellSize);
                int y = (int)Math.Floor(panel.mCentrePt.Y / cellSize);
                var key = Tuple.Create(x, y);

                List<Panel> bucket;
                if (!index.Buckets.TryGetValue(key, out bucket))
                {
                    bucket = new List<Panel>();
                    index.Buckets[key] = bucket;
                }

                bucket.Add(panel);
            }

            return index;
        }

        /// <summary>
        /// Gets all panels for spatial search only, using lightweight Panel objects.
        /// </summary>
        private List<Panel> GetAllPanelsForSearch(Transaction tr)
        {
            // Each group's PanelHandlesList is resolved through CreatePanelForSearch. Handles that
            // resolve to null are dropped, and the added-handle list is not consulted here.
            List<Panel> panels = new List<Panel>();
            List<ObjectId> panelGroupBlocks = GetAllPanelGroupBlocks(tr);

            foreach (ObjectId blockId in panelGroupBlocks)
            {
                PanelGroupData pgdata = ReadBlockGroupData(tr, blockId);
                // A group block whose stored data or group JSON cannot be read contributes no
                // panels.
                if (pgdata?.panelGroupJson == null)
                {
                    continue;
                }

                foreach (string handle in pgdata.panelGroupJson.PanelHandlesList)
                {
                    Panel panel = CreatePanelForSearch(tr, handle, pgdata);
                    if (panel != null)
                    {
                        panels.Add(panel);
                    }
                }
            }

            return panels;
        }

        // Roof-layer polylines that enclose the whole module array become roof
        // candidates; other polylines that hug the array become keep-outs.
        private ValueTuple<InverterRoofEdge.OutlineCandidates, InverterRoofEdge.OutlineCandidates> CollectRoofOutlineCandidates(Transaction tr, ISet<string> excludedLayers, double arrayMinX, double arrayMinY, double arrayMaxX, double arrayMaxY, double moduleLongSide, InverterRoofEdge.OutlineScanCounts counts)
        {
            // Both collections get the same capacity. Roof-layer outlines go into the first and
            // all other accepted outlines into the second, and they are returned in that order.
            InverterRoofEdge.OutlineCandidates roofCandidates = new InverterRoofEdge.OutlineCandidates(InverterRoofEdge.MaxOutlineCandidates);
            InverterRoofEdge.OutlineCandidates nonRoofKeepOuts = new InverterRoofEdge.OutlineCandidates(InverterRoofEdge.MaxOutlineCandidates);

            BlockTable blockTable = (BlockTable)tr.GetObject(mDb.BlockTableId, OpenMode.ForRead);
            BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);

            foreach (ObjectId objectId in modelSpace)
            {
                try
                {
                    Entity entity = tr.GetObject(objectId, OpenMode.ForRead) as Entity;
                    // Only lightweight, 2D and 3D polylines are considered. A non-entity object
                    // casts to null and fails all three type tests.
                    if (!(entity is Polyline) && !(entity is Polyline2d) && !(entity is Polyline3d))
                    {
                        continue;
                    }
                    string layerName = entity.Layer;
                    // Caller-excluded layers, layers prefixed "LEAF-" in any letter case, and
                    // keep-out layers are skipped. Keep-out layers are gathered separately by
                    // CollectPathwayKeepOuts.
                    if (excludedLayers.Contains(layerName)
                        || layerName.StartsWith("LEAF-", StringComparison.OrdinalIgnoreCase)
                        || InverterPathwayKeepOuts.IsKeepOutLayer(layerName, null))
                    {
                        continue;
                    }

                    // counts may be null, which is why every Note call uses the null-conditional
                    // operator.
                    bool roofLayer = InverterRoofEdge.IsRoofLayer(layerName);
                    if (roofLayer)
                    {
                        counts?.NoteRoofNamed();
                    }
                    InverterRoofEdge.OutlineCandidates target = roofLayer
                        ? roofCandidates : nonRoofKeepOuts;

                    // The extents serve both the enclosure test and the area used to reserve a
                    // slot. Non-roof polylines are kept only when BoxHugsArray accepts their
                    // extents relative to the array box and the module long side.
                    Extents3d e = entity.GeometricExtents;
                    if (roofLayer)
                    {
                        // The roof box must cover the whole array box, inclusive on every side.
                        // For an array (0,0)-(10,5), roof extents (-1,0)-(12,6) pass, because
                        // -1<=0, 0<=0, 12>=10 and 6>=5.
                        if (!(e.MinPoint.X <= arrayMinX && e.MinPoint.Y <= arrayMinY && e.MaxPoint.X >= arrayMaxX && e.MaxPoint.Y >= arrayMaxY))
                        {
                            continue;
                        }
                        counts?.NoteRoofEnclosing();
                    }
                    else if (!InverterRoofEdge.BoxHugsArray(
                        e.MinPoint.X, e.MinPoint.Y, e.MaxPoint.X, e.MaxPoint.Y,
                        arrayMinX, arrayMinY, arrayMaxX, arrayMaxY, moduleLongSide))
                    {
                        continue;
                    }

                    // Reserve a slot by extents area before the vertices are read.
                    double boxArea = (e.MaxPoint.X - e.MinPoint.X)
                        * (e.MaxPoint.Y - e.MinPoint.Y);
                    int slot = target.Reserve(boxArea);
                    // A negative slot means the collection declined the entry, and the polyline
                    // is skipped before any vertices are read.
                    if (slot < 0)
                    {
                        continue;
                    }
                    // Only X and Y are kept, so elevation and Z are dropped for every polyline
                    // kind.
                    List<ValueTuple<double, double>> vertices = new List<ValueTuple<double, double>>();
                    bool closed;

                    Polyline polyline = entity as Polyline;
                    if (polyline != null)
                    {
                        // More than 501 vertices is rejected before reading. The same limit is
                        // applied to the other polyline kinds and again after the vertices are read.
                        if (polyline.NumberOfVertices > 501)
                        {
                            continue;
                        }
                        // An outline with any arc segment is rejected as a whole rather than
                        // flattened. On roof layers it is counted as curved.
                        if (polyline.HasBulges)
                        {
                            if (roofLayer)
                            {
                                counts?.NoteRoofCurved();
                            }
                            continue;
                        }
                        closed = polyline.Closed;
                        for (int i = 0; i < polyline.NumberOfVertices; i++)
                        {
                            Point3d p = polyline.GetPoint3dAt(i);
                            vertices.Add(new ValueTuple<double, double>(p.X, p.Y));
                        }
                    }
                    else
                    {
                        Polyline2d polyline2d = entity as Polyline2d;
                        if (polyline2d != null)
                        {
                            // Only simple (unfitted, straight-segment) 2D polylines are read.
                            if (polyline2d.PolyType != Poly2dType.SimplePoly)
                            {
                                if (roofLayer)
                                {
                                    counts?.NoteRoofCurved();
                                }
                                continue;
                            }
                            closed = polyline2d.Closed;
                            bool hasCurve = false;
                            // The vertex walk stops at the first bulged vertex. The outline is
                            // then rejected after the loop instead of being read partially.
                            foreach (ObjectId vertexId in polyline2d)
                            {
                                Vertex2d v = (Vertex2d)tr.GetObject(vertexId, OpenMode.ForRead);
                                if (v.Bulge != 0.0)
                                {
                                    hasCurve = true;
                                    break;
                                }
                                Point3d p = polyline2d.VertexPosition(v);
                                vertices.Add(new ValueTuple<double, double>(p.X, p.Y));
                                // Reading stops one vertex past the limit. The check after the vertex loops
                                // then discards the outline rather than truncating it.
                                if (vertices.Count > 501)
                                {
                                    break;
                                }
                            }
                            if (hasCurve)
                            {
                                if (roofLayer)
                                {
                                    counts?.NoteRoofCurved();
                                }
                                continue;
                            }
                        }
                        else
                        {
                            // Only Polyline3d can reach this cast, since the type test at the
                            // start of the loop admitted just three kinds.
                            Polyline3d polyline3d = (Polyline3d)entity;
                            // Fitted or splined 3D polylines are rejected, so the vertex loop
                            // below does not need to filter out control vertices.
                            if (polyline3d.PolyType != Poly3dType.SimplePoly)
                            {
                                if (roofLayer)
                                {
                                    counts?.NoteRoofCurved();
                                }
                                continue;
                            }
                            closed = polyline3d.Closed;
                            foreach (ObjectId vertexId in polyline3d)
                            {
                                PolylineVertex3d v = (PolylineVertex3d)tr.GetObject(vertexId, OpenMode.ForRead);
                                vertices.Add(new ValueTuple<double, double>(v.Position.X, v.Position.Y));
                                if (vertices.Count > 501)
                                {
                                    break;
                                }
                            }
                        }
                    }

                    // Lightweight polylines over the limit were already skipped. This check
                    // catches 2D and 3D polylines whose reading stopped at 502 vertices.
                    if (vertices.Count > 501)
                    {
                        continue;
                    }
                    // An open polyline is only accepted when its ends coincide.
                    if (!closed)
                    {
                        // The ends must match within 1e-9 in both X and Y, and fewer than two
                        // vertices always counts as open. Roof and non-roof open outlines are
                        // tallied separately.
                        if (vertices.Count < 2
                            || System.Math.Abs(vertices[0].Item1 - vertices[vertices.Count - 1].Item1) > 1e-9
                            || System.Math.Abs(vertices[0].Item2 - vertices[vertices.Count - 1].Item2) > 1e-9)
                        {
                            if (roofLayer)
                            {
                                counts?.NoteRoofOpen();
                            }
                            else
                            {
                                counts?.NoteOtherOpen();
                            }
                            continue;
                        }
                    }

                    // CleanOutline returning null, or an outline longer than MaxRoofVertices,
                    // rejects the polyline. In that case the slot reserved earlier is never
                    // committed.
                    var cleaned = InverterPathwayKeepOuts.CleanOutline(vertices);
                    if (cleaned == null
                        || cleaned.Count > InverterRoofEdge.MaxRoofVertices)
                    {
                        continue;
                    }
                    // The same box area used for Reserve is passed back here with the cleaned
                    // outline and its layer.
                    target.Commit(slot, cleaned, layerName, boxArea);
                }
                catch (System.Exception)
                {
                    // A failure while reading one entity skips only that entity, and nothing is
                    // counted for it.
                    continue;
                }
            }
            return new ValueTuple<InverterRoofEdge.OutlineCandidates, InverterRoofEdge.OutlineCandidates>(
                roofCandidates, nonRoofKeepOuts);
        }

        private ValueTuple<List<IReadOnlyList<ValueTuple<double, double>>>, List<string>, int, int> CollectPathwayKeepOuts(Transaction tr, ISet<string> excludedLayers)
        {
            // Collects outlines from polylines on keep-out layers, following arcs through
            // FollowBulges and then cleaning them, up to MaxOutlines. It returns the outlines, a
            // parallel list of their layer names, the number rejected as open, and the number
            // rejected as invalid, which includes read failures.
            List<IReadOnlyList<ValueTuple<double, double>>> keepOuts =
                new List<IReadOnlyList<ValueTuple<double, double>>>();
            List<string> keepOutLayers = new List<string>();
            int openKeepOuts = 0, invalidKeepOuts = 0;
            BlockTable blockTable = (BlockTable)tr.GetObject(mDb.BlockTableId, OpenMode.ForRead);
            BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            foreach (ObjectId objectId in modelSpace)
            {
                try
                {
                    Entity entity = tr.GetObject(objectId, OpenMode.ForRead) as Entity;
                    // Unlike the roof collector, a null excludedLayers is accepted here and means
                    // nothing is excluded. Only layers that IsKeepOutLayer accepts pass.
                    if ((!(entity is Polyline) && !(entity is Polyline2d) && !(entity is Polyline3d))
                        || (excludedLayers != null && excludedLayers.Contains(entity.Layer))
                        || !InverterPathwayKeepOuts.IsKeepOutLayer(entity.Layer, null))
                    {
                        continue;
                    }

                    // The third item is the bulge stored at that vertex, so arcs can be followed
                    // later instead of being rejected.
                    var vertices = new List<ValueTuple<double, double, double>>();
                    bool closed;
                    double normalZ;
                    Polyline polyline = entity as Polyline;
                    if (polyline != null)
                    {
                        closed = polyline.Closed;
                        // The normal's Z component is handed to FollowBulges with the vertices. 3D
                        // polylines use 1.0 and a bulge of zero.
                        normalZ = polyline.Normal.Z;
                        for (int i = 0; i < polyline.NumberOfVertices; i++)
                        {
                            Point3d point = polyline.GetPoint3dAt(i);
                            vertices.Add(new ValueTuple<double, double, double>(
                                point.X, point.Y, polyline.GetBulgeAt(i)));
                        }
                    }
                    else
                    {
                        Polyline2d polyline2d = entity as Polyline2d;
                        if (polyline2d != null)
                        {
                            closed = polyline2d.Closed;
                            normalZ = polyline2d.Normal.Z;
                            // Spline control vertices are skipped.
                            foreach (ObjectId vertexId in polyline2d)
                            {
                                Vertex2d vertex = (Vertex2d)tr.GetObject(vertexId, OpenMode.ForRead);
                                // Spline control vertices are not points on the drawn outline, so
                                // they are left out of the vertex list.
                                if (vertex.VertexType == Vertex2dType.SplineControlVertex)
                                {
                                    continue;
                                }
                                Point3d position = polyline2d.VertexPosition(vertex);
                                vertices.Add(new ValueTuple<double, double, double>(
                                    position.X, position.Y, vertex.Bulge));
                            }
                        }
                        else
                        {
                            Polyline3d polyline3d = (Polyline3d)entity;
                            closed = polyline3d.Closed;
                            normalZ = 1.0;
                            // 3D polylines have no bulges; control vertices are skipped.
                            foreach (ObjectId vertexId in polyline3d)
                            {
                                PolylineVertex3d vertex = (PolylineVertex3d)tr.GetObject(vertexId, OpenMode.ForRead);
                                if (vertex.VertexType == Vertex3dType.ControlVertex)
                                {
                                    continue;
                                }
                                vertices.Add(new ValueTuple<double, double, double>(
                                    vertex.Position.X, vertex.Position.Y, 0.0));
                            }
                        }
                    }
                    if (!closed)
                    {
                        // The closure rule is the same as in the roof collector: an open polyline
                        // counts only when its first and last vertices coincide within 1e-9.
                        if (vertices.Count < 2
                            || System.Math.Abs(vertices[0].Item1 - vertices[vertices.Count - 1].Item1) > 1e-9
                            || System.Math.Abs(vertices[0].Item2 - vertices[vertices.Count - 1].Item2) > 1e-9)
                        {
                            openKeepOuts++;
                            continue;
                        }
                    }

                    // A null result from FollowBulges or CleanOutline counts as invalid, not as
                    // open.
                    var followed = InverterPathwayKeepOuts.FollowBulges(vertices, closed, normalZ);
                    if (followed == null)
                    {
                        invalidKeepOuts++;
                        continue;
                    }
                    var outline = InverterPathwayKeepOuts.CleanOutline(followed);
                    if (outline == null)
                    {
                        invalidKeepOuts++;
                        continue;
                    }
                    // Outlines and layer names are appended together, so index i refers to the
                    // same polyline in both lists.
                    keepOuts.Add(outline);
                    keepOutLayers.Add(entity.Layer);
                    // Scanning stops once MaxOutlines outlines are kept. Later polylines are
                    // neither read nor counted as open or invalid.
                    if (keepOuts.Count >= InverterPathwayKeepOuts.MaxOutlines)
                    {
                        break;
                    }
                }
                catch (System.Exception)
                {
                    // Unlike the roof collector, a read failure here is tallied as invalid.
                    invalidKeepOuts++;
                }
            }
            return new ValueTuple<List<IReadOnlyList<ValueTuple<double, double>>>, List<string>, int, int>(
                keepOuts, keepOutLayers, openKeepOuts, invalidKeepOuts);
        }

        private List<ModuleRect> GetModuleRectsForPlacement(Transaction tr, ISet<string> placementLayers = null)
        {
            // Builds one ModuleRect per unique placement handle across all group blocks, sized by
            // the first group that yields the handle. When placementLayers is given, the caller's
            // set is extended with every layer the groups and modules live on. Counts of each
            // outcome are reported through mWriter at the end.
            List<ModuleRect> moduleRects = new List<ModuleRect>();

            // Rectangle caches per group, used to resolve composite handles.
            var rectangleCachesByGroup =
                new Dictionary<string, Dictionary<string, Rectangle>>(StringComparer.OrdinalIgnoreCase);

            // Each module handle is placed only once, even if several groups list it.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // These counters feed only the summary message at the end of the method.
            int groupsSeen = 0;
            int noData = 0, noDef = 0;
            int handles = 0, plainOk = 0, plainNull = 0;
            int compOk = 0, compNull = 0;
            // Handles taken from the added list, and handles that are neither
            // in the group's handle list nor in the added list.
            int matrixCodeOneModulesAdded = 0;
            int matrixCodeOneModulesRejected = 0;

            List<ObjectId> panelGroupBlocks = GetAllPanelGroupBlocks(tr);
            foreach (ObjectId blockId in panelGroupBlocks)
            {
                groupsSeen++;

                // The group block's own layer counts as a placement layer.
                if (placementLayers != null)
                {
                    try
                    {
                        Entity obstacle = tr.GetObject(blockId, OpenMode.ForRead) as Entity;
                        if (obstacle != null)
                        {
                            // Errors reading the block are swallowed, so a failed layer lookup
                            // never stops module collection.
                            placementLayers.Add(obstacle.Layer);
                        }
                    }
                    catch { }
                }

                PanelGroupData pgdata = ReadBlockGroupData(tr, blockId);
                // Groups without JSON are counted and skipped. Groups without a panel definition
                // are still walked, so their handles are resolved and counted, but they add no
                // rectangles.
                if (pgdata?.panelGroupJson == null) { noData++; continue; }
                if (pgdata.panelDef == null) noDef++;

                // The installation-design string picks the column and row dimensions of each
                // rectangle further down.
                string rows = pgdata.panelGroupJson.InstallationDesign;

                // This is a lazy query: it yields the ids of code-1 panels in rows referenced by
                // the group, and it is null when the matrix data or its rows are missing. It is
                // evaluated only when PlacementMembership enumerates it.
                IEnumerable<string> matrixCodeOne = pgdata.matrixJson?.Rows
                    ?.Where(row => row != null && row.IsReferencedInPanelGroup)
                    .SelectMany(row => row.Panels)
                    .Where(panel => panel != null && panel.Code == 1)
                    .Select(panel => panel.Id);

                var groupHandles = pgdata.panelGroupJson.PanelHandlesList;
                var addedHandles = pgdata.panelGroupJson.AddedPanelHandlesList;
                var handleSet = new HashSet<string>(
                    groupHandles ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
                var addedSet = new HashSet<string>(
                    addedHandles ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
                // The seen set removes duplicates across groups, so a handle listed by two groups
                // is sized with the first group's panel definition.
                foreach (string handle in PanelGroupMergePlanner.PlacementMembership(
                    pgdata.panelGroupJson.PanelHandlesList, pgdata.panelGroupJson.AddedPanelHandlesList, matrixCodeOne))
                {
                    if (!seen.Add(handle)) continue;
                    handles++;
                    // A handle from the added list counts as added. Otherwise, a handle missing
                    // from the group's own list counts as matrix-only. Handles in the group's list
                    // count as neither.
                    if (addedSet.Contains(handle)) matrixCodeOneModulesAdded++;
                    else if (!handleSet.Contains(handle)) matrixCodeOneModulesRejected++;

                    bool isComposite = HandleResolver.IsCompositeHandle(handle);
                    // Composite handles share the per-group rectangle caches through
                    // ResolveCompositePanel, while plain handles go through CreatePanelForSearch.
                    Panel panel = isComposite
                        ? ResolveCompositePanel(tr, handle, pgdata, rectangleCachesByGroup)
                        : CreatePanelForSearch(tr, handle, pgdata);
                    if (isComposite)
                    {
                        if (panel != null) { compOk++; }
                        else { compNull++; }
                    }
                    else if (panel != null) { plainOk++; }
                    else { plainNull++; }

                    // Report details for the first few unresolved handles only.
                    if (panel == null && (plainNull + compNull) <= 3)
                    {
                        try
                        {
                            string detail;
                            try
                            {
                                if (isComposite)
                                {
                                    string rawParent, rawChild;
                                    // The out order here is parent, then child.
                                    if (!HandleResolver.TrySplitComposite(handle,
                                            out rawParent, out rawChild))
                                    {
                                        detail = "split=no";
                                    }
                                    else
                                    {
                                        ObjectId pid = HandleResolver.GetObjectIdFromHandle(mDb, rawParent);
                                        ObjectId cid = HandleResolver.GetObjectIdFromHandle(mDb, rawChild);
                                        DBObject pobj = pid.IsNull ? null : tr.GetObject(pid, OpenMode.ForRead);
                                        DBObject cobj = cid.IsNull ? null : tr.GetObject(cid, OpenMode.ForRead);
                                        Entity centity = cobj as Entity;
                                        BlockReference cref = pobj as BlockReference;
                                        // Identity must be the actual two-level
                                        // chain: parent references a block record,
                                        // and the child entity is owned by that
                                        // same block record.
                                        bool linked = centity != null && cref != null
                                            && centity.OwnerId == cref.BlockTableRecord;
                                        // The detail names the child and container object types
                                        // and whether the child's owner matches the container's
                                        // block record.
                                        detail = "child=" + (cobj?.GetType().Name ?? "missing")
                                               + " container=" + (pobj?.GetType().Name ?? "missing")
                                               + " owner_match=" + (linked ? "true" : "false");
                                    }
                                }
                                else
                                {
                                    // For a plain handle, the detail shows the object type the
                                    // handle resolves to and whether the group has a panel
                                    // definition.
                                    ObjectId aid = GetObjectIdFromHandle(mDb, handle);
                                    DBObject aobj = aid.IsNull ? null : tr.GetObject(aid, OpenMode.ForRead);
                                    detail = "object=" + (aobj?.GetType().Name ?? "missing")
                                           + " panel_def=" + (pgdata.panelDef != null ? "set" : "null");
                                }
                            }
                            catch (System.Exception ex)
                            {
                                // A failure while gathering the detail is reduced to the exception
                                // type name, so the message is still written.
                                detail = "error:" + ex.GetType().Name;
                            }
                            mWriter.WriteMessage(
                                "\nAddAllInverters: placement module unresolved handle="
                                + handle + " kind=" + (isComposite ? "composite" : "plain")
                                + " detail=" + detail);
                        }
                        catch { }
                    }
                    if (panel != null)
                    {
                        // Record the layer the module lives on.
                        if (placementLayers != null)
                        {
                            try
                            {
                                // A panel without its own object id is treated as composite, and
                                // the layer of every colon-separated part of the handle is
                                // recorded.
                                if (!panel.mId.IsNull)
                                {
                                    Entity eRef = tr.GetObject(panel.mId, OpenMode.ForRead) as Entity;
                                    if (eRef != null) placementLayers.Add(eRef.Layer);
                                }
                                else
                                {
                                    // A composite module records the layer of
                                    // each part of its handle.
                                    foreach (string part in handle.Split(':'))
                                    {
                                        ObjectId partId = HandleResolver.GetObjectIdFromHandle(mDb, part);
                                        Entity e = partId.IsNull ? null
                                            : tr.GetObject(partId, OpenMode.ForRead) as Entity;
                                        if (e != null) placementLayers.Add(e.Layer);
                                    }
                                }
                            }
                            catch { }
                        }
                        // The arguments are passed as centre X, centre Y, column dimension, row
                        // dimension, then the panel's angle.
                        if (pgdata.panelDef != null)
                        {
                            moduleRects.Add(new ModuleRect(
                                panel.mCentrePt.X, panel.mCentrePt.Y,
                                pgdata.panelDef.ColumnDimension(rows),
                                pgdata.panelDef.RowDimension(rows), panel.mAngle));
                        }
                    }
                }
            }
            try
            {
                // In this message, added counts handles taken from the added list and matrix_only
                // counts handles found in neither list. A failure writing it is ignored.
                mWriter.WriteMessage(string.Format(
                    "\nAddAllInverters: placement modules groups={0} no_group_data={1} no_panel_def={2} handles={3} "
                    + "plain_ok={4} plain_null={5} composite_ok={6} composite_null={7} "
                    + "rects={8} added={9} matrix_only={10}",
                    groupsSeen, noData, noDef, handles,
                    plainOk, plainNull, compOk, compNull,
                    moduleRects.Count, matrixCodeOneModulesAdded, matrixCodeOneModulesRejected));
            }
            catch { }
            return moduleRects;
        }
        
        /// <summary>
        /// Lightweight panel creation for search only. Used for spatial search
        /// where validation is not needed.
        /// </summary>
        private Panel CreatePanelForSearch(Transaction tr, string handle, PanelGroupData pgdata)
        {
            // A missing transaction or a blank handle returns null without touching the database.
            if (tr == null || string.IsNullOrWhiteSpace(handle))
            {
                return null;
            }

            try
            {
                // For a composite handle, the entity is looked up by the part
                // before the colon.
                string cacheAndSearchHandle = handle;
                // A composite handle such as "1A2:3B" looks up its entity by "1A2" only.
                int colonIndex = handle.IndexOf(':');
                if (colonIndex >= 0)
                {
                    cacheAndSearchHandle = handle.Substring(0, colonIndex);
                }

                ObjectId panelId = GetObjectIdFromHandle(mDb, cacheAndSearchHandle);
                // A block reference or a lightweight polyline becomes a Panel only when the group
                // has a panel definition. Any other object, or a missing definition, falls through
                // to the rectangle cache.
                if (panelId != ObjectId.Null)
                {
                    DBObject dbObj = tr.GetObject(panelId, OpenMode.ForRead);
                    if (dbObj is BlockReference br)
                    {
                        if (pgdata.panelDef != null)
                        {
                            return new Panel(br, pgdata.panelDef);
                        }
                    }
                    else if (dbObj is Polyline pline)
                    {
                        if (pgdata.panelDef != null)
                        {
                            return new Panel(pline, pgdata.panelDef, pgdata.panelGroupJson.InstallationDesign);
                        }
                    }
                }
                
                // Check cache as fallback
                string lowerHandle = handle.ToLower();
                if (mRectangleDictionary != null && mRectangleDictionary.ContainsKey(lowerHandle))
                {
                    Rectangle rect = mRectangleDictionary[lowerHandle];
                    return new Panel(rect, pgdata.panelGroupJson.InstallationDesign);
                }
            }
            catch
            {
                // Invalid handle or other error - skip this panel
            }
            
            // Reached when nothing resolves or an exception was swallowed above, so callers must
            // handle null.
            return null;
        }

        private List<ObjectId> GetAllPanelGroupBlocks(Transaction tr)
        {
            // Selects every block reference in the Model layout and keeps those whose extension
            // dictionary contains a "LEAF-PANELGROUP" entry. Objects that fail to open are
            // skipped, and the list is empty when the selection status is not OK.
            List<ObjectId> blocks = new List<ObjectId>();

            TypedValue[] filter = new TypedValue[]
            {
                new TypedValue((int)DxfCode.Operator, "<AND"),
                new TypedValue((int)DxfCode.Start, "INSERT"),
                new TypedValue((int)DxfCode.LayoutName, "Model"),
                new TypedValue((int)DxfCode.Operator, "AND>")
            };
            // SelectAll applies the filter across the whole drawing without prompting, so the
            // result does not depend on the current selection.
            SelectionResult sel = mPrompt.SelectAll(filter);

            if (sel.Status == PromptResultStatus.OK)
            {
                foreach (ObjectId objectId in sel.ObjectIds)
                {
                    try
                    {
                        BlockReference br = tr.GetObject(objectId, OpenMode.ForRead) as BlockReference;
                        if (br != null && br.ExtensionDictionary != ObjectId.Null)
                        {
                            DBDictionary dict = tr.GetObject(br.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
                            if (dict != null && dict.Contains("LEAF-PANELGROUP"))
                            {
                                blocks.Add(objectId);
                            }
                        }
                    }
                    catch { }
                }
            }

            return blocks;
        }

        /// <summary>
        /// The command entry point creates a fresh BranchCmd with the argument false and runs
        /// RebuildStringPanelAssociations on it.
        /// </summary>
        [CommandMethod("STRINGREBUILD")]
        public static void RebuildStringPanelAssociationsCommand()
        {
            new BranchCmd(false).RebuildStringPanelAssociations();
        }
    }
}
