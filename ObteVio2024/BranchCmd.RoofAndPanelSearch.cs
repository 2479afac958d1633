// Members that only 009's copy of BranchCmd has, copied from ObteVio2024/LeftOut/BranchCmd.RebuildAndFlipStrings.cs (010's copy is the one built).
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Leaf;
using Leaf.xServices.Design;
using ObteVio.Extensions;
using ObteVio.PanelGroups;
using Microsoft.ApplicationInsights.DataContracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Stringer;
using System;
using System.Collections.Generic;
using System.Linq;
using Panel = ObteVio.Panels.Panel;

namespace ObteVio
{
    public partial class BranchCmd
    {
        /// <summary>
        /// Returns the panel whose centre is closest to point and strictly less than tolerance
        /// away, or null when none qualifies. Only the 3x3 block of cells around the point's cell
        /// is searched. That block covers every panel within tolerance as long as tolerance does
        /// not exceed the cell size, which holds when the index came from BuildPanelSearchIndex
        /// with the same tolerance.
        /// </summary>
        private Panel FindPanelNearPoint(Point2d point, double tolerance, PanelSearchIndex index)
        {
            // An index with no buckets, including the one BuildPanelSearchIndex returns for a null
            // panel list, yields null without any search.
            if (index == null || index.Buckets == null || index.Buckets.Count == 0)
            {
                return null;
            }

            Panel bestPanel = null;
            double bestDistance = double.MaxValue;
            // Falls back to the same max(1, tolerance) rule the builder uses when the index
            // carries no positive cell size, so cell keys are computed the same way on both sides.
            double cellSize = index.CellSize > 0 ? index.CellSize : Math.Max(1.0, tolerance);
            // Floor, not truncation, keeps negative coordinates in the right cell. For example,
            // point (10.4, -0.2) with cell size 2 gives cell (5, -1), and the loops then visit x
            // 4..6 and y -2..0.
            int centerX = (int)Math.Floor(point.X / cellSize);
            int centerY = (int)Math.Floor(point.Y / cellSize);

            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    var key = Tuple.Create(centerX + dx, centerY + dy);
                    List<Panel> bucketPanels;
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

                        // The test is strict on both sides. A panel exactly tolerance away is
                        // rejected, and on an exact tie the first candidate visited (by dx, then
                        // dy, then bucket order) is kept.
                        double distance = candidate.mCentrePt.GetDistanceTo(point);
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
        /// Groups panels into square cells keyed by the floored cell coordinates of each panel's
        /// centre, for use by FindPanelNearPoint. Null panels are left out, and several panels may
        /// share one bucket.
        /// </summary>
        private PanelSearchIndex BuildPanelSearchIndex(List<Panel> panels, double tolerance)
        {
            // The cell size is never below 1, so a tolerance of 0.5 still gives cells of size 1.
            double cellSize = Math.Max(1.0, tolerance);
            PanelSearchIndex index = new PanelSearchIndex
            {
                CellSize = cellSize,
                Buckets = new Dictionary<Tuple<int, int>, List<Panel>>()
            };

            // A null list yields an index with an empty dictionary, which FindPanelNearPoint
            // treats as having no panels.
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

                // A centre at X = -0.3 with cell size 1 lands in column -1, matching the floor
                // used in FindPanelNearPoint.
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
            // Visits every panel-group block, skips groups whose data or group JSON cannot be
            // read, and creates one panel per handle in the group's handle list. Handles for which
            // CreatePanelForSearch returns null are dropped without notice.
            List<Panel> panels = new List<Panel>();
            List<ObjectId> panelGroupBlocks = GetAllPanelGroupBlocks(tr);

            foreach (ObjectId blockId in panelGroupBlocks)
            {
                PanelGroupData pgdata = ReadBlockGroupData(tr, blockId);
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
            // Both collections are created with the same capacity. Entries go in through a
            // Reserve/Commit pair further down rather than being added directly.
            InverterRoofEdge.OutlineCandidates roofCandidates = new InverterRoofEdge.OutlineCandidates(InverterRoofEdge.MaxOutlineCandidates);
            InverterRoofEdge.OutlineCandidates nonRoofKeepOuts = new InverterRoofEdge.OutlineCandidates(InverterRoofEdge.MaxOutlineCandidates);

            // Only entities directly in model space are scanned; the contents of nested blocks are
            // not visited.
            BlockTable blockTable = (BlockTable)tr.GetObject(mDb.BlockTableId, OpenMode.ForRead);
            BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);

            foreach (ObjectId objectId in modelSpace)
            {
                // Any exception while reading an entity skips just that entity, with nothing
                // counted.
                try
                {
                    Entity entity = tr.GetObject(objectId, OpenMode.ForRead) as Entity;
                    if (!(entity is Polyline) && !(entity is Polyline2d) && !(entity is Polyline3d))
                    {
                        continue;
                    }
                    string layerName = entity.Layer;
                    // Keep-out layers are left to CollectPathwayKeepOuts, so a polyline is never
                    // taken as both a roof outline and a pathway keep-out. The "LEAF-" prefix test
                    // ignores case.
                    if (excludedLayers.Contains(layerName)
                        || layerName.StartsWith("LEAF-", StringComparison.OrdinalIgnoreCase)
                        || InverterPathwayKeepOuts.IsKeepOutLayer(layerName, null))
                    {
                        continue;
                    }

                    bool roofLayer = InverterRoofEdge.IsRoofLayer(layerName);
                    if (roofLayer)
                    {
                        // counts may be null, and every tally call tolerates that.
                        counts?.NoteRoofNamed();
                    }
                    InverterRoofEdge.OutlineCandidates target = roofLayer
                        ? roofCandidates : nonRoofKeepOuts;

                    Extents3d e = entity.GeometricExtents;
                    if (roofLayer)
                    {
                        // A roof polyline must fully cover the array's bounding box, with touching
                        // edges allowed. For example, an array spanning 0..10 by 0..5 is enclosed
                        // by roof extents -1..10 by 0..6.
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
                    // Only X and Y are kept, so the elevation of every vertex is dropped.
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
                        // Any bulge rejects the whole lightweight polyline rather than flattening
                        // its arcs. This is tallied as curved only when the polyline is on a roof
                        // layer.
                        if (polyline.HasBulges)
                        {
                            if (roofLayer)
                            {
                                counts?.NoteRoofCurved();
                            }
                            continue;
                        }
                        closed = polyline.Closed;
                        // The vertex count is known in advance here, so all vertices are read
                        // directly without the per-vertex limit check the other kinds need.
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
                            // Each vertex of a 2D polyline is a separate object that has to be
                            // opened through the transaction.
                            foreach (ObjectId vertexId in polyline2d)
                            {
                                Vertex2d v = (Vertex2d)tr.GetObject(vertexId, OpenMode.ForRead);
                                // One non-zero bulge is enough to mark the outline as curved, and
                                // reading stops at that point.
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
                            // The type filter above guarantees that anything that is neither a
                            // Polyline nor a Polyline2d is a Polyline3d, so the direct cast holds.
                            Polyline3d polyline3d = (Polyline3d)entity;
                            if (polyline3d.PolyType != Poly3dType.SimplePoly)
                            {
                                if (roofLayer)
                                {
                                    counts?.NoteRoofCurved();
                                }
                                continue;
                            }
                            closed = polyline3d.Closed;
                            // 3D polylines carry no bulges, so no curve check is made here; only
                            // the vertex limit applies.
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

                    // Catches 2D and 3D polylines that went past the limit during reading, so an
                    // oversized outline is dropped whole.
                    if (vertices.Count > 501)
                    {
                        continue;
                    }
                    // An open polyline is only accepted when its ends coincide.
                    if (!closed)
                    {
                        // An open polyline is rejected if it has fewer than two vertices or if its
                        // first and last points differ by more than 1e-9 in X or Y. Roof and
                        // non-roof rejections are tallied separately.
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

                    // CleanOutline may return null. A null result, or one with more than
                    // MaxRoofVertices points, discards the polyline after its slot was reserved.
                    var cleaned = InverterPathwayKeepOuts.CleanOutline(vertices);
                    if (cleaned == null
                        || cleaned.Count > InverterRoofEdge.MaxRoofVertices)
                    {
                        continue;
                    }
                    // The box area passed here is the same one used for Reserve, so the entry is
                    // stored under the figure it was ranked by.
                    target.Commit(slot, cleaned, layerName, boxArea);
                }
                catch (System.Exception)
                {
                    continue;
                }
            }
            // The first item holds enclosing roof outlines and the second holds non-roof outlines
            // that hug the array.
            return new ValueTuple<InverterRoofEdge.OutlineCandidates, InverterRoofEdge.OutlineCandidates>(
                roofCandidates, nonRoofKeepOuts);
        }

        /// <summary>
        /// Collects closed outlines from polylines on keep-out layers in model space. It returns
        /// them with a parallel list of their layer names, a count of open polylines rejected, and
        /// a count of polylines that could not be turned into an outline. Unlike the roof scan,
        /// arcs are accepted here and their bulges are passed on.
        /// </summary>
        private ValueTuple<List<IReadOnlyList<ValueTuple<double, double>>>, List<string>, int, int> CollectPathwayKeepOuts(Transaction tr, ISet<string> excludedLayers)
        {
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
                    // A null excludedLayers is allowed here and simply excludes nothing.
                    if ((!(entity is Polyline) && !(entity is Polyline2d) && !(entity is Polyline3d))
                        || (excludedLayers != null && excludedLayers.Contains(entity.Layer))
                        || !InverterPathwayKeepOuts.IsKeepOutLayer(entity.Layer, null))
                    {
                        continue;
                    }

                    // Each vertex carries its bulge as a third item so FollowBulges receives the
                    // arc data along with the closed flag and normal Z.
                    var vertices = new List<ValueTuple<double, double, double>>();
                    bool closed;
                    double normalZ;
                    Polyline polyline = entity as Polyline;
                    if (polyline != null)
                    {
                        closed = polyline.Closed;
                        // The polyline's normal Z is passed on to FollowBulges. 3D polylines,
                        // which have no bulges, use 1.0.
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
                    // Uses the same closure rule as the roof scan: open polylines count only when
                    // their ends coincide within 1e-9.
                    if (!closed)
                    {
                        if (vertices.Count < 2
                            || System.Math.Abs(vertices[0].Item1 - vertices[vertices.Count - 1].Item1) > 1e-9
                            || System.Math.Abs(vertices[0].Item2 - vertices[vertices.Count - 1].Item2) > 1e-9)
                        {
                            openKeepOuts++;
                            continue;
                        }
                    }

                    // A null result from either FollowBulges or CleanOutline counts the polyline
                    // as invalid rather than open.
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
                    // Both lists grow in step, so keepOutLayers[i] is always the layer of
                    // keepOuts[i].
                    keepOuts.Add(outline);
                    keepOutLayers.Add(entity.Layer);
                    // Reaching MaxOutlines stops the whole scan. Later entities are not examined,
                    // and the open and invalid counts then cover only the entities scanned so far.
                    if (keepOuts.Count >= InverterPathwayKeepOuts.MaxOutlines)
                    {
                        break;
                    }
                }
                catch (System.Exception)
                {
                    // Unlike the roof scan, a read failure here is counted as invalid instead of
                    // being skipped silently.
                    invalidKeepOuts++;
                }
            }
            // The returned items are the outlines, their layers, the open count and the invalid
            // count, in that order.
            return new ValueTuple<List<IReadOnlyList<ValueTuple<double, double>>>, List<string>, int, int>(
                keepOuts, keepOutLayers, openKeepOuts, invalidKeepOuts);
        }
    }
}
