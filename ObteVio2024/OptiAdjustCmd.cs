using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using acadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ObteVio
{
    /// <summary>
    /// OPTIHOMERUNADJUST - Interactively adjust HOMERUN-TRUNK polylines.
    /// Allows moving segments perpendicular to their direction.
    /// </summary>
    public class OptiAdjustCmd : AcadCommandBase
    {
        private const string TRUNK_LAYER = "HOMERUN-TRUNK";
        private const double PICK_TOLERANCE = 50.0; // Distance to pick segment (feet)
        private const double POINT_TOLERANCE = 1.0; // Tolerance for point comparison (feet)

        // Selected polyline and segment info
        private ObjectId mSelectedPolylineId;
        private int mSelectedSegmentIndex;
        private Point2d mSegmentStart;
        private Point2d mSegmentEnd;
        private bool mIsHorizontal;
        private double mSegmentAngle; // Direction angle in radians
        private Vector2d mSegmentDirection; // Unit vector along segment
        private Vector2d mPerpDirection; // Unit vector perpendicular to segment

        // All polylines that share this segment
        private List<(ObjectId id, int segmentIndex)> mSharedPolylines;

        /// <summary>
        /// Initializes a new instance of the OptiAdjustCmd class.
        /// </summary>
        public OptiAdjustCmd()
        {
            mSharedPolylines = new List<(ObjectId, int)>();
        }

        /// <summary>
        /// Main execution method.
        /// </summary>
        public void Run()
        {
            mDoc.Editor.WriteMessage("\nHOMERUNADJUST - Adjust HOMERUN-TRUNK polylines.");
            mDoc.Editor.WriteMessage("\nOptions: [M]ove segment, [A]ngle vertex, [I]nsert vertex, [D]elete vertex");
            mDoc.Editor.WriteMessage("\nPress ESC to exit.");

            while (true)
            {
                // Get operation choice
                var kotOptions = new PromptKeywordOptions("\nSelect operation [Move/Angle/Insert/Delete]: ");
                kotOptions.Keywords.Add("Move");
                kotOptions.Keywords.Add("Angle");
                kotOptions.Keywords.Add("Insert");
                kotOptions.Keywords.Add("Delete");
                kotOptions.Keywords.Default = "Move";
                kotOptions.AllowNone = true;

                var kotRes = mDoc.Editor.GetKeywords(kotOptions);
                if (kotRes.Status == PromptStatus.Cancel)
                {
                    mDoc.Editor.WriteMessage("\nCommand cancelled.");
                    break;
                }

                // Pressing Enter with no keyword gives the Move default. Only ESC (Cancel) leaves
                // the loop.
                string operation = kotRes.Status == PromptStatus.None ? "Move" : kotRes.StringResult;

                if (operation == "Move")
                {
                    RunMoveSegment();
                }
                else if (operation == "Angle")
                {
                    RunAngleVertex();
                }
                else if (operation == "Insert")
                {
                    RunInsertVertex();
                }
                else if (operation == "Delete")
                {
                    RunDeleteVertex();
                }
            }
        }

        /// <summary>
        /// Runs the Move Segment operation.
        /// </summary>
        private void RunMoveSegment()
        {
            mDoc.Editor.WriteMessage("\nClick on trunk segment to select, then drag perpendicular to move.");

        if (SelectSegment())
        {
            DragSegment();
        }
        }

        /// <summary>
        /// Runs the Angle Vertex operation.
        /// Moves a vertex by dragging, in all overlapping polylines that share it.
        /// </summary>
        private void RunAngleVertex()
        {
            mDoc.Editor.WriteMessage("\nClick near a vertex to select it, then drag to create angled segments.");
            mDoc.Editor.WriteMessage("\nAll overlapping polylines will be modified.");

            // Get point near vertex
            var pPtRes = mDoc.Editor.GetPoint(new PromptPointOptions("\nClick near vertex to move: "));
            if (pPtRes.Status != PromptStatus.OK)
            {
                return;
            }

            Point2d clickPt = new Point2d(pPtRes.Value.X, pPtRes.Value.Y);

            // Find the nearest vertex in any HOMERUN-TRUNK polyline
            Point2d selectedVertex = Point2d.Origin;
            List<(ObjectId id, int vertexIndex, Point2d vertex)> sharedVertices = new List<(ObjectId, int, Point2d)>();

            // This scan only reads, so it runs without a document lock. The lock is taken only for
            // the write below.
            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                try
                {
                    LayerTable lt = tr.GetObject(mDb.LayerTableId, OpenMode.ForRead) as LayerTable;
                    if (!lt.Has(TRUNK_LAYER))
                    {
                        mDoc.Editor.WriteMessage("\nNo HOMERUN-TRUNK layer found.");
                        tr.Commit();
                        return;
                    }

                    ObjectId trunkLayerId = lt[TRUNK_LAYER];

                    BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                    BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                    // Find all vertices near click point
                    foreach (ObjectId objId in ms)
                    {
                        var pl = tr.GetObject(objId, OpenMode.ForRead) as Polyline;
                        if (pl == null || pl.LayerId != trunkLayerId)
                            continue;

                        // Only intermediate vertices qualify, so endpoints never move.
                        int bestIdx = NearestInteriorVertex(pl, clickPt);
                        if (bestIdx >= 0)
                            sharedVertices.Add((objId, bestIdx, pl.GetPoint2dAt(bestIdx))); // One vertex per polyline
                    }
                }
                catch (Exception ex)
                {
                    mDoc.Editor.WriteMessage($"\nError: {ex.Message}");
                }

                tr.Commit();
            }

            if (sharedVertices.Count == 0)
            {
                mDoc.Editor.WriteMessage("\nNo vertex found near click point (must be an intermediate vertex, not first or last).");
                return;
            }

            // The jig starts from the vertex nearest the click. Only polylines with a vertex at
            // that position are kept, and each moves its own stored index to the new position.
            selectedVertex = sharedVertices[0].vertex;
            foreach (var sv in sharedVertices)
                if (clickPt.GetDistanceTo(sv.vertex) < clickPt.GetDistanceTo(selectedVertex))
                    selectedVertex = sv.vertex;
            sharedVertices.RemoveAll(sv => sv.vertex.GetDistanceTo(selectedVertex) > POINT_TOLERANCE);
            mDoc.Editor.WriteMessage($"\nSelected vertex at ({selectedVertex.X:F1}, {selectedVertex.Y:F1}). {sharedVertices.Count} polyline(s) share this vertex.");

            // Use drag to move vertex
            var jig = new AngleVertexJig(selectedVertex, sharedVertices, mDb);
            var result = mDoc.Editor.Drag(jig);

            if (result.Status != PromptStatus.OK)
            {
                mDoc.Editor.WriteMessage("\nAngle operation cancelled.");
                return;
            }

            Point2d newVertexPos = jig.GetNewVertexPosition();
            // A move under 1 ft is ignored, the same threshold as for segment moves.
            if (newVertexPos.GetDistanceTo(selectedVertex) < POINT_TOLERANCE)
            {
                mDoc.Editor.WriteMessage("\nNo movement detected.");
                return;
            }

            // Apply vertex movement to all shared polylines
            using (mDoc.LockDocument())
            {
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    int modifiedCount = 0;

                    foreach (var pl in sharedVertices)
                    {
                        ObjectId plId = pl.id;
                        int vertexIndex = pl.vertexIndex;

                        try
                        {
                            var plOpen = tr.GetObject(plId, OpenMode.ForWrite) as Polyline;
                            if (plOpen == null)
                                continue;

                            // Move just this vertex - no new vertices needed
                            plOpen.SetPointAt(vertexIndex, newVertexPos);

                            modifiedCount++;
                        }
                        catch (Exception ex)
                        {
                            mDoc.Editor.WriteMessage($"\nError: {ex.Message}");
                        }
                    }

                    tr.Commit();
                    mDoc.Editor.WriteMessage($"\nVertex moved to ({newVertexPos.X:F1}, {newVertexPos.Y:F1}) in {modifiedCount} polyline(s).");
                }
            }

            // This clears the list after the operation so that no stale indices carry over into
            // the next one.
            mSharedPolylines.Clear();
        }

        /// <summary>
        /// Runs the Insert Vertex operation.
        /// Inserts a new vertex at the clicked position on all polylines with matching segment.
        /// </summary>
        private void RunInsertVertex()
        {
            mDoc.Editor.WriteMessage("\nClick on a segment to select it, then click where to insert vertex.");
            mDoc.Editor.WriteMessage("\nAll overlapping polylines will be modified.");

            // First select a segment
            if (!SelectSegment())
            {
                return;
            }

            mDoc.Editor.WriteMessage($"\n{mSharedPolylines.Count} polyline(s) share this segment.");

            // Get the insertion point
            var pPtRes = mDoc.Editor.GetPoint(new PromptPointOptions("\nClick where to insert vertex: "));
            if (pPtRes.Status != PromptStatus.OK)
            {
                return;
            }

            Point2d insertPt = new Point2d(pPtRes.Value.X, pPtRes.Value.Y);

            // Apply insertion to all shared polylines
            using (mDoc.LockDocument())
            {
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    int modifiedCount = 0;

                    foreach (var pl in mSharedPolylines)
                    {
                        ObjectId plId = pl.id;
                        int segmentIndex = pl.segmentIndex;

                        try
                        {
                            var plOpen = tr.GetObject(plId, OpenMode.ForWrite) as Polyline;
                            if (plOpen == null)
                                continue;

                            // Insert vertex after the selected segment
                            plOpen.AddVertexAt(segmentIndex + 1, insertPt, 0.0, 0.0, 0.0);

                            modifiedCount++;
                        }
                        catch (Exception ex)
                        {
                            mDoc.Editor.WriteMessage($"\nError: {ex.Message}");
                        }
                    }

                    tr.Commit();
                    mDoc.Editor.WriteMessage($"\nVertex inserted at ({insertPt.X:F1}, {insertPt.Y:F1}) in {modifiedCount} polyline(s).");
                }
            }

            mSharedPolylines.Clear();
        }

        /// <summary>
        /// Runs the Delete Vertex operation.
        /// Deletes a vertex from all polylines that have a vertex at the clicked position.
        /// </summary>
        private void RunDeleteVertex()
        {
            mDoc.Editor.WriteMessage("\nClick near a vertex to delete it from all overlapping polylines.");

            var pPtRes = mDoc.Editor.GetPoint(new PromptPointOptions("\nClick near vertex to delete: "));
            if (pPtRes.Status != PromptStatus.OK)
            {
                return;
            }

            Point2d clickPt = new Point2d(pPtRes.Value.X, pPtRes.Value.Y);

            using (mDoc.LockDocument())
            {
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    // Find all HOMERUN-TRUNK polylines that have a vertex at this position
                    var verticesToDelete = new List<(Polyline pl, int vertexIndex, Point2d vertex)>();

                    try
                    {
                        LayerTable lt = tr.GetObject(mDb.LayerTableId, OpenMode.ForRead) as LayerTable;
                        if (!lt.Has(TRUNK_LAYER))
                        {
                            mDoc.Editor.WriteMessage("\nNo HOMERUN-TRUNK layer found.");
                            tr.Commit();
                            return;
                        }

                        ObjectId trunkLayerId = lt[TRUNK_LAYER];

                        BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                        BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                        // Find all polylines with a vertex near click point
                        foreach (ObjectId objId in ms)
                        {
                            var pl = tr.GetObject(objId, OpenMode.ForRead) as Polyline;
                            if (pl == null || pl.LayerId != trunkLayerId)
                                continue;

                            // This keeps at least two vertices after a removal. With two vertices
                            // the intermediate loop would find nothing anyway.
                            if (pl.NumberOfVertices <= 2)
                                continue; // Can't delete if only 2 vertices

                            int bestIdx = NearestInteriorVertex(pl, clickPt);
                            if (bestIdx >= 0)
                                verticesToDelete.Add((pl, bestIdx, pl.GetPoint2dAt(bestIdx))); // One vertex per polyline
                        }
                    }
                    catch (Exception ex)
                    {
                        mDoc.Editor.WriteMessage($"\nError: {ex.Message}");
                        // The transaction is committed, not aborted, even on error. Nothing has
                        // been written at this point.
                        tr.Commit();
                        return;
                    }

                    // The commit here is needed before returning, because the transaction was
                    // started inside a document lock.
                    if (verticesToDelete.Count == 0)
                    {
                        mDoc.Editor.WriteMessage("\nNo vertex found near click point (must be an intermediate vertex, not first or last).");
                        tr.Commit();
                        return;
                    }

                    // Get the vertex position for display: the one nearest the click. Only
                    // polylines with a vertex at that position lose a vertex.
                    Point2d deletedPos = verticesToDelete[0].vertex;
                    foreach (var item in verticesToDelete)
                        if (clickPt.GetDistanceTo(item.vertex) < clickPt.GetDistanceTo(deletedPos))
                            deletedPos = item.vertex;
                    verticesToDelete.RemoveAll(item => item.vertex.GetDistanceTo(deletedPos) > POINT_TOLERANCE);
                    int modifiedCount = 0;

                    // Delete vertices from each polyline
                    foreach (var item in verticesToDelete)
                    {
                        Polyline pl = item.pl;
                        int vertexIndex = item.vertexIndex;

                        try
                        {
                            // The polyline was opened for read in this same transaction. Opening
                            // it again ForWrite upgrades that open, so the stored index still
                            // refers to the same vertex.
                            var plOpen = tr.GetObject(pl.ObjectId, OpenMode.ForWrite) as Polyline;
                            if (plOpen == null)
                                continue;

                            // Delete the vertex
                            plOpen.RemoveVertexAt(vertexIndex);

                            modifiedCount++;
                        }
                        catch (Exception ex)
                        {
                            mDoc.Editor.WriteMessage($"\nError: {ex.Message}");
                        }
                    }

                    tr.Commit();
                    mDoc.Editor.WriteMessage($"\nVertex deleted at ({deletedPos.X:F1}, {deletedPos.Y:F1}) from {modifiedCount} polyline(s).");
                }
            }

            mSharedPolylines.Clear();
        }

        /// <summary>
        /// Index of the intermediate vertex nearest the click within 100 ft, or -1. The first and
        /// last vertices are skipped, so endpoints never move. The 100 ft radius is wider than
        /// PICK_TOLERANCE; callers narrow the candidates to those at the chosen vertex position.
        /// </summary>
        private static int NearestInteriorVertex(Polyline pl, Point2d clickPt)
        {
            int bestIdx = -1;
            double bestDist = 100.0;
            for (int i = 1; i < pl.NumberOfVertices - 1; i++)
            {
                double dist = clickPt.GetDistanceTo(pl.GetPoint2dAt(i));
                if (dist < bestDist)
                {
                    bestDist = dist;
                    bestIdx = i;
                }
            }
            return bestIdx;
        }

        /// <summary>
        /// Selects a segment by clicking.
        /// </summary>
        private bool SelectSegment()
        {
            var pPtOptions = new PromptPointOptions("\nClick on trunk segment to select (ESC to exit): ");
            // With AllowNone, Enter returns None and is treated like ESC: nothing is selected.
            pPtOptions.AllowNone = true;
            var pPtRes = mDoc.Editor.GetPoint(pPtOptions);

            if (pPtRes.Status != PromptStatus.OK)
            {
                return false;
            }

            Point2d clickPt = new Point2d(pPtRes.Value.X, pPtRes.Value.Y);
            return FindClosestSegment(clickPt);
        }

        /// <summary>
        /// Finds the closest polyline segment to the given point.
        /// </summary>
        private bool FindClosestSegment(Point2d clickPt)
        {
            mSelectedPolylineId = ObjectId.Null;
            mSelectedSegmentIndex = -1;
            double minDist = double.MaxValue;

            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                try
                {
                    LayerTable lt = tr.GetObject(mDb.LayerTableId, OpenMode.ForRead) as LayerTable;
                    if (!lt.Has(TRUNK_LAYER))
                    {
                        mDoc.Editor.WriteMessage($"\nNo {TRUNK_LAYER} layer found. Run OPTIHOMERUN first.");
                        tr.Commit();
                        return false;
                    }

                    ObjectId trunkLayerId = lt[TRUNK_LAYER];

                    BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                    BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                    foreach (ObjectId objId in ms)
                    {
                        var pl = tr.GetObject(objId, OpenMode.ForRead) as Polyline;
                        if (pl == null || pl.LayerId != trunkLayerId)
                            continue;

                        for (int i = 0; i < pl.NumberOfVertices - 1; i++)
                        {
                            Point2d p1 = pl.GetPoint2dAt(i);
                            Point2d p2 = pl.GetPoint2dAt(i + 1);

                            double dist = DistanceToSegment(clickPt, p1, p2);

                            // A strict comparison means that on a tie the segment found first in
                            // model space wins. Any hit must lie within PICK_TOLERANCE of the
                            // click.
                            if (dist < minDist && dist < PICK_TOLERANCE)
                            {
                                minDist = dist;
                                mSelectedPolylineId = objId;
                                mSelectedSegmentIndex = i;
                                mSegmentStart = p1;
                                mSegmentEnd = p2;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    mDoc.Editor.WriteMessage($"\nError finding segment: {ex.Message}");
                }

                tr.Commit();
            }

            if (mSelectedPolylineId == ObjectId.Null)
            {
                mDoc.Editor.WriteMessage("\nNo segment found at that location. Click directly on a trunk polyline segment.");
                return false;
            }

            // Calculate segment properties
            double dx = mSegmentEnd.X - mSegmentStart.X;
            double dy = mSegmentEnd.Y - mSegmentStart.Y;

            // Check for zero-length segment
            double dLength = Math.Sqrt(dx * dx + dy * dy);
            if (dLength < 1e-9)
            {
                mDoc.Editor.WriteMessage("\nSelected segment has zero length; cannot determine direction. Pick a different segment.");
                mSelectedPolylineId = ObjectId.Null;
                mSelectedSegmentIndex = -1;
                return false;
            }

            // Calculate angle of segment direction
            mSegmentAngle = Math.Atan2(dy, dx);

            // Calculate unit vectors
            mSegmentDirection = new Vector2d(dx / dLength, dy / dLength);
            // Perpendicular is 90 degrees rotated (pointing left of the segment direction)
            mPerpDirection = new Vector2d(-mSegmentDirection.Y, mSegmentDirection.X);

            // This holds the dominant axis, so a 45-degree segment counts as vertical.
            mIsHorizontal = Math.Abs(dx) > Math.Abs(dy);

            // Find all polylines that share this segment
            FindSharedPolylines();

            // Report segment direction
            double angleDegrees = mSegmentAngle * 180.0 / Math.PI;
            string direction;
            // Segments within 5 degrees of an axis are reported as horizontal or vertical;
            // everything else is reported with its angle.
            if (Math.Abs(angleDegrees) < 5 || Math.Abs(angleDegrees) > 175)
                direction = "horizontal";
            else if (Math.Abs(angleDegrees - 90) < 5 || Math.Abs(angleDegrees + 90) < 5)
                direction = "vertical";
            else
                direction = $"angled ({angleDegrees:F1}°)";

            mDoc.Editor.WriteMessage($"\nSelected {direction} segment. {mSharedPolylines.Count} polyline(s) share this segment.");
            mDoc.Editor.WriteMessage("\nDrag perpendicular to segment to move, click to place.");

            return true;
        }

        /// <summary>
        /// Finds all polylines that have a segment matching the selected segment.
        /// </summary>
        private void FindSharedPolylines()
        {
            mSharedPolylines.Clear();

            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                try
                {
                    LayerTable lt = tr.GetObject(mDb.LayerTableId, OpenMode.ForRead) as LayerTable;
                    // The layer is not checked here; this relies on FindClosestSegment having
                    // already found it.
                    ObjectId trunkLayerId = lt[TRUNK_LAYER];

                    BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                    BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                    foreach (ObjectId objId in ms)
                    {
                        var pl = tr.GetObject(objId, OpenMode.ForRead) as Polyline;
                        if (pl == null || pl.LayerId != trunkLayerId)
                            continue;

                        for (int i = 0; i < pl.NumberOfVertices - 1; i++)
                        {
                            Point2d p1 = pl.GetPoint2dAt(i);
                            Point2d p2 = pl.GetPoint2dAt(i + 1);

                            // Check if this segment matches (same direction and overlaps)
                            if (SegmentsMatch(p1, p2, mSegmentStart, mSegmentEnd))
                            {
                                mSharedPolylines.Add((objId, i));
                                // Only the first matching segment of each polyline is recorded.
                                // The picked polyline finds its own segment here, so it is
                                // included with the others.
                                break; // Found the matching segment for this polyline
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    mDoc.Editor.WriteMessage($"\nError finding shared polylines: {ex.Message}");
                }

                tr.Commit();
            }
        }

        /// <summary>
        /// Checks if two segments match (same line, overlapping extent).
        /// </summary>
        private bool SegmentsMatch(Point2d a1, Point2d a2, Point2d b1, Point2d b2)
        {
            // Check if segments are collinear (on same line)
            Vector2d dirA = new Vector2d(a2.X - a1.X, a2.Y - a1.Y);
            Vector2d dirB = new Vector2d(b2.X - b1.X, b2.Y - b1.Y);

            double lenA = dirA.Length;
            double lenB = dirB.Length;

            // Segments shorter than 2 ft never match, not even themselves. If the picked segment
            // is this short, the shared list stays empty and move or insert changes nothing.
            if (lenA < 2.0 || lenB < 2.0) // Too short
                return false;

            // Normalize direction vectors
            dirA /= lenA;
            dirB /= lenB;

            // Check if directions are parallel (within tolerance)
            double cross = dirA.X * dirB.X + dirA.Y * dirB.Y;
            if (Math.Abs(cross) < 0.99) // More than ~8 degrees off
                return false;

            // Check if segments are close to each other (on same line)
            Vector2d toB1 = new Vector2d(b1.X - a1.X, b1.Y - a1.Y);
            // This is the cross product of unit dirA with the vector to b1, which gives b1's
            // distance from line A. Only b1 is tested; b2 is covered by the angle test.
            double perpDist = Math.Abs(dirA.X * toB1.Y - dirA.Y * toB1.X); // Cross product for perpendicular distance

            if (perpDist > 2.0) // More than 2 feet apart perpedicularly
                return false;

            // Check if segments overlap along their length
            double a1Proj = 0.0;
            double a2Proj = dirA.X * (a2.X - a1.X) + dirA.Y * (a2.Y - a1.Y);
            double b1Proj = dirA.X * (b1.X - a1.X) + dirA.Y * (b1.Y - a1.Y);
            double b2Proj = dirA.X * (b2.X - a1.X) + dirA.Y * (b2.Y - a1.Y);

            double aMin = Math.Min(a1Proj, a2Proj);
            double aMax = Math.Max(a1Proj, a2Proj);
            double bMin = Math.Min(b1Proj, b2Proj);
            double bMax = Math.Max(b1Proj, b2Proj);

            double overlapStart = Math.Max(aMin, bMin);
            double overlapEnd = Math.Min(aMax, bMax);

            return (overlapEnd - overlapStart) > 2.0; // More than 2 feet overlap
        }

        /// <summary>
        /// Drags the selected segment perpendicular.
        /// </summary>
        private bool DragSegment()
        {
            // Create jig for dragging - offset perpendicular to segment direction
            var jig = new SegmentDragJig(
                mSegmentStart, mSegmentEnd,
                mSegmentDirection,
                mPerpDirection,
                mSharedPolylines,
                mDb);

            var result = mDoc.Editor.Drag(jig);

            if (result.Status != PromptStatus.OK)
            {
                mDoc.Editor.WriteMessage("\nDrag cancelled.");
                return false;
            }

            double offset = jig.GetOffset();
            // Offsets under 1 ft are treated as no movement, so a plain click does not add
            // connector vertices.
            if (Math.Abs(offset) < POINT_TOLERANCE)
            {
                mDoc.Editor.WriteMessage("\nNo movement detected.");
                return false;
            }

            // Apply the modification
            ApplyOffsetToPolylines(offset);

            return true;
        }

        /// <summary>
        /// Applies the offset to all shared polylines.
        /// </summary>
        private void ApplyOffsetToPolylines(double offset)
        {
            using (mDoc.LockDocument())
            {
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    int modifiedCount = 0;
                    int errorCount = 0;

                    foreach (var pl in mSharedPolylines)
                    {
                        ObjectId plId = pl.id;
                        int segmentIndex = pl.segmentIndex;

                        try
                        {
                            var plOpen = tr.GetObject(plId, OpenMode.ForWrite) as Polyline;
                            if (plOpen == null)
                                continue;

                            // Modify the segment
                            ModifyPolylineWithOffset(plOpen, segmentIndex, offset);

                            modifiedCount++;
                        }
                        catch (Exception ex)
                        {
                            // One failing polyline does not stop the rest. The successful ones are
                            // still committed below, and only the first error message is printed.
                            errorCount++;
                            if (errorCount == 1)
                            {
                                // Show first error only to avoid spam
                                mDoc.Editor.WriteMessage($"\nError on polyline: {ex.Message}");
                            }
                            // Continue with other polylines, don't delete
                        }
                    }

                    tr.Commit();
                    mDoc.Editor.WriteMessage($"\nModified {modifiedCount} polyline(s), {errorCount} error(s).");
                }
            }

            // Segment indices are cleared after every operation, because the inserted vertices
            // make them stale.
            mSharedPolylines.Clear();
        }

        /// <summary>
        /// Modifies a polyline by offsetting a segment perpendicular to its direction.
        /// </summary>
        private void ModifyPolylineWithOffset(Polyline polyline, int segmentIndex, double offset)
        {
            // An index from an earlier scan may no longer fit this polyline. In that case the
            // polyline is left unchanged but is still counted as modified by the caller.
            if (segmentIndex < 0 || segmentIndex + 1 >= polyline.NumberOfVertices)
                return;

            // Get current vertex positions
            Point2d pt1 = polyline.GetPoint2dAt(segmentIndex);
            Point2d pt2 = polyline.GetPoint2dAt(segmentIndex + 1);

            // Calculate new positions offset perpendicular to segment direction
            Point2d newPt1 = new Point2d(
                pt1.X + offset * mPerpDirection.X,
                pt1.Y + offset * mPerpDirection.Y
            );
            Point2d newPt2 = new Point2d(
                pt2.X + offset * mPerpDirection.X,
                pt2.Y + offset * mPerpDirection.Y
            );

            // Determine if we need to add vertices to keep adjacent segments intact
            // A new vertex is needed when an adjacent segment runs parallel to this one
            int vertexCount = polyline.NumberOfVertices;
            bool hasNextSegment = segmentIndex + 2 < vertexCount;
            bool hasPrevSegment = segmentIndex > 0;
            bool isFirstSegment = segmentIndex == 0;
            bool isLastSegment = segmentIndex == vertexCount - 2;

            // Check if adjacent segments (if they exist) are parallel to the selected one
            bool prevIsPerpendicular = false;
            bool nextIsPerpendicular = false;

            if (hasPrevSegment)
            {
                Point2d prevPt = polyline.GetPoint2dAt(segmentIndex - 1);
                Vector2d prevDir = new Vector2d(
                    pt1.X - prevPt.X,
                    pt1.Y - prevPt.Y
                );
                double prevLen = prevDir.Length;
                if (prevLen > 1.0) // Not too short
                {
                    prevDir /= prevLen;
                    double dot = prevDir.X * mSegmentDirection.X + prevDir.Y * mSegmentDirection.Y;
                    // The result is true when the neighbour runs within about 25 degrees of the
                    // segment's line, in either direction. A neighbour shorter than 1 ft leaves it
                    // false.
                    prevIsPerpendicular = Math.Abs(dot) > 0.9; // Within ~25 degrees of parallel
                }
            }

            if (hasNextSegment)
            {
                Point2d nextPt = polyline.GetPoint2dAt(segmentIndex + 2);
                Vector2d nextDir = new Vector2d(
                    nextPt.X - pt2.X,
                    nextPt.Y - pt2.Y
                );
                double nextLen = nextDir.Length;
                if (nextLen > 1.0) // Not too short
                {
                    nextDir /= nextLen;
                    double dot = nextDir.X * mSegmentDirection.X + nextDir.Y * mSegmentDirection.Y;
                    nextIsPerpendicular = Math.Abs(dot) > 0.9; // Within ~25 degrees of parallel
                }
            }

            // Add vertices when:
            // - First segment: always before; last segment: always after
            // - Otherwise: where the adjacent segment is parallel to this one
            bool needVertexBefore = isFirstSegment || (hasPrevSegment && prevIsPerpendicular);
            bool needVertexAfter = isLastSegment || (hasNextSegment && nextIsPerpendicular);

            // Add new vertex at end of this segment BEFORE modifying other vertices
            if (isLastSegment || needVertexAfter)
            {
                // Example: with vertices A,B,C,D, segmentIndex 1 and offset 10 along (0,1), this
                // gives A,B,C,C,D. The two SetPointAt calls then give A,B+10,C+10,C,D. The insert
                // below then gives A,B,B+10,C+10,C,D, so the moved segment is joined to the old
                // route by two connector legs.
                polyline.AddVertexAt(segmentIndex + 2, pt2, 0.0, 0.0, 0.0);
            }

            // Move the two vertices of the selected segment
            polyline.SetPointAt(segmentIndex, newPt1);
            polyline.SetPointAt(segmentIndex + 1, newPt2);

            // Add new vertex at start of this segment AFTER modifying other vertices
            if (needVertexBefore)
            {
                polyline.AddVertexAt(segmentIndex, pt1, 0.0, 0.0, 0.0);
            }
        }

        /// <summary>
        /// Removes redundant collinear vertices from a vertex list.
        /// </summary>
        private List<Point2d> CleanupVertices(List<Point2d> vertices)
        {
            if (vertices.Count <= 1)
                return vertices;

            // First pass: remove duplicate vertices (within 0.5 ft)
            var deduped = new List<Point2d>();
            deduped.Add(vertices[0]);

            for (int i = 1; i < vertices.Count; i++)
            {
                // Each point is compared with the last kept point, so a run of points each 0.4 ft
                // apart collapses into one.
                if (vertices[i].GetDistanceTo(deduped[deduped.Count - 1]) > 0.5)
                {
                    deduped.Add(vertices[i]);
                }
            }

            if (deduped.Count <= 2)
                return deduped;

            // Second pass: remove collinear vertices
            var result = new List<Point2d>();
            result.Add(deduped[0]);

            // prev is the last kept point, not the original neighbour, so removals can chain along
            // a straight run.
            for (int i = 1; i < deduped.Count - 1; i++)
            {
                Point2d prev = result[result.Count - 1];
                Point2d curr = deduped[i];
                Point2d next = deduped[i + 1];

                // Check if curr is collinear with prev and next
                if (!IsCollinear(prev, curr, next))
                {
                    result.Add(curr);
                }
            }

            result.Add(deduped[deduped.Count - 1]);
            return result;
        }

        /// <summary>
        /// Checks if three points are collinear.
        /// </summary>
        private bool IsCollinear(Point2d a, Point2d b, Point2d c)
        {
            double cross = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
            // The cross product is twice the triangle area in square feet, so the tolerance
            // depends on length. Example: with prev (0,0) and next (100,0), curr (50,0.005) gives
            // 0.5 and is removed, while (50,0.01) gives 1.0 and is kept.
            return Math.Abs(cross) < 1.0; // Tolerance for floating point errors
        }

        /// <summary>
        /// Calculates the distance from a point to a line segment.
        /// </summary>
        private double DistanceToSegment(Point2d pt, Point2d segStart, Point2d segEnd)
        {
            double dx = segEnd.X - segStart.X;
            double dy = segEnd.Y - segStart.Y;
            double segLenSq = dx * dx + dy * dy;

            // Near-zero-length segments are measured as a single point.
            if (segLenSq < 0.001)
                return pt.GetDistanceTo(segStart);

            double t = ((pt.X - segStart.X) * dx + (pt.Y - segStart.Y) * dy) / segLenSq;
            // Clamping t to [0,1] measures to the nearer endpoint beyond the segment ends.
            // Example: segment (0,0)-(10,0) with click (15,3) gives t 1.5, clamped to 1, distance
            // 5.
            t = Math.Max(0, Math.Min(1, t));

            Point2d projPt = new Point2d(
                segStart.X + t * dx,
                segStart.Y + t * dy);

            return pt.GetDistanceTo(projPt);
        }
    }
}
