using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.ApplicationServices.Core;
using System.Collections.Generic;
using Polyline = Autodesk.AutoCAD.GraphicsInterface.Polyline;

namespace ObteVio
{
    /// <summary>
    /// A jig for dragging a segment (edge) perpendicular to its direction.
    /// Only shows the segment being dragged, not all polylines.
    /// </summary>
    public class SegmentDragJig : DrawJig
    {
        private Point2d mSegmentStart;
        private Point2d mSegmentEnd;
        private Vector2d mSegmentDirection;
        private Vector2d mPerpDirection;
        private List<(ObjectId objectId, int vertexIndex)> mSharedPolylines;
        private Database mDb;
        private Point3d mCurrentPoint;
        private double mOffset; // Current perpendicular offset

        /// <summary>
        /// Creates a new SegmentDragJig
        /// </summary>
        /// <param name="segStart">Start point of segment</param>
        /// <param name="segEnd">End point of segment</param>
        /// <param name="segmentDirection">Direction vector of segment</param>
        /// <param name="perpDirection">Perpendicular direction (unit vector)</param>
        /// <param name="sharedPolylines">List of polylines that share this segment</param>
        /// <param name="db">The database</param>
        public SegmentDragJig(Point2d segStart, Point2d segEnd, Vector2d segmentDirection, 
                             Vector2d perpDirection, 
                             List<(ObjectId objectId, int vertexIndex)> sharedPolylines,
                             Database db)
        {
            mSegmentStart = segStart;
            mSegmentEnd = segEnd;
            mSegmentDirection = segmentDirection;
            mPerpDirection = perpDirection;
            mSharedPolylines = sharedPolylines;
            mDb = db;
            // A zero offset makes the first preview draw the dragged segment exactly over the
            // original.
            mOffset = 0.0;
        }

        /// <summary>
        /// Gets the final drag offset (perpendicular distance moved)
        /// </summary>
        public double GetOffset()
        {
            return mOffset;
        }

        /// <summary>
        /// Each sample turns the cursor into one signed scalar offset; movement along the segment's
        /// direction has no effect.
        /// </summary>
        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            JigPromptPointOptions jigOptions = new JigPromptPointOptions("\nClick to place segment: ");
            jigOptions.UseBasePoint = true;
            
            // Use segment midpoint as base point reference
            Point3d basePoint = new Point3d(
                (mSegmentStart.X + mSegmentEnd.X) / 2.0,
                (mSegmentStart.Y + mSegmentEnd.Y) / 2.0,
                0.0
            );
            // The midpoint only anchors the rubber-band line; the offset is measured from
            // mSegmentStart along the perpendicular, so using the midpoint gives the same result.
            jigOptions.BasePoint = basePoint;
            
            jigOptions.UserInputControls = UserInputControls.NullResponseAccepted | 
                                          UserInputControls.Accept3dCoordinates;

            PromptPointResult userInput = prompts.AcquirePoint(jigOptions);
            
            // Cancel ends the jig. Every other non-OK status, including the empty response allowed
            // by NullResponseAccepted, keeps the last offset.
            if (userInput.Status == PromptStatus.Cancel)
            {
                return SamplerStatus.Cancel;
            }
            
            if (userInput.Status != PromptStatus.OK)
            {
                return SamplerStatus.NoChange;
            }

            Point3d newPoint = userInput.Value;
            
            // Calculate perpendicular distance
            // Project the new point onto the perpendicular line
            Vector2d toNewPoint = new Vector2d(newPoint.X - mSegmentStart.X, newPoint.Y - mSegmentStart.Y);
            // Dot product of the cursor offset with mPerpDirection; it equals the signed distance
            // only while mPerpDirection is a unit vector. Example: start (0,0), perp (0,1), cursor
            // (5,3) gives 3, and the 5 along the segment is dropped.
            double perpDistance = toNewPoint.X * mPerpDirection.X + toNewPoint.Y * mPerpDirection.Y;
            
            // The offset is stored before the 1e-3 movement check, so a tiny cursor move still
            // updates what GetOffset and WorldDraw see, even when NoChange is returned.
            mOffset = perpDistance;
            
            // Check if point changed significantly
            if (newPoint.DistanceTo(mCurrentPoint) < 1e-3)
            {
                // mCurrentPoint starts at the default origin, so the first sample is always
                // accepted unless the cursor sits within 1e-3 of the origin.
                return SamplerStatus.NoChange;
            }
            
            mCurrentPoint = newPoint;
            return SamplerStatus.OK;
        }

        /// <summary>
        /// Draw order is dragged segment, then connectors, then original, and each sets its colour
        /// first, so reordering these blocks means moving their colour assignments with them.
        /// </summary>
        protected override bool WorldDraw(WorldDraw draw)
        {
            WorldGeometry geom = draw.Geometry;
            SubEntityTraits traits = draw.SubEntityTraits;
            
            if (geom == null)
                return false;

            // Only show the segment being dragged (highlighted in green)
            traits.Color = 3; // Green for segment being dragged
            
            // Calculate the dragged segment position
            Point2d dragStart = new Point2d(
                mSegmentStart.X + mOffset * mPerpDirection.X,
                mSegmentStart.Y + mOffset * mPerpDirection.Y
            );
            // Both ends move by the same perpendicular offset, so the dragged segment stays
            // parallel to the original and keeps its length.
            Point2d dragEnd = new Point2d(
                mSegmentEnd.X + mOffset * mPerpDirection.X,
                mSegmentEnd.Y + mOffset * mPerpDirection.Y
            );
            
            // Draw the dragged segment
            Polyline dragLine = new Polyline();
            // The preview works in the XY plane at Z = 0, so any elevation or Z value of the
            // picked point is ignored.
            dragLine.Points = new Point3dCollection(new Point3d[]
            {
                new Point3d(dragStart.X, dragStart.Y, 0.0),
                new Point3d(dragEnd.X, dragEnd.Y, 0.0)
            });
            geom.Polyline(dragLine);
            
            // Draw the connections (shrinking and growing adjacent segments)
            traits.Color = 2; // Yellow for adjacent segments
            
            // The 1.0 threshold is in drawing units, so on a small-scale drawing the connecting
            // lines may never appear during a short drag.
            if (System.Math.Abs(mOffset) > 1.0) // Only show if dragged significantly
            {
                // Draw line from previous point to dragged segment start
                Polyline prevLine = new Polyline();
                prevLine.Points = new Point3dCollection(new Point3d[]
                {
                    new Point3d(mSegmentStart.X, mSegmentStart.Y, 0.0),
                    new Point3d(dragStart.X, dragStart.Y, 0.0)
                });
                geom.Polyline(prevLine);
                
                // Draw line from dragged segment end to next point
                Polyline nextLine = new Polyline();
                nextLine.Points = new Point3dCollection(new Point3d[]
                {
                    new Point3d(mSegmentEnd.X, mSegmentEnd.Y, 0.0),
                    new Point3d(dragEnd.X, dragEnd.Y, 0.0)
                });
                geom.Polyline(nextLine);
            }
            
            // Also show the original segment position as reference
            traits.Color = 8; // Dark gray for original position
            Polyline originalLine = new Polyline();
            originalLine.Points = new Point3dCollection(new Point3d[]
            {
                new Point3d(mSegmentStart.X, mSegmentStart.Y, 0.0),
                new Point3d(mSegmentEnd.X, mSegmentEnd.Y, 0.0)
            });
            geom.Polyline(originalLine);
            
            return true;
        }
        
        /// <summary>
        /// This always resolves the active document at call time, not the document that owns mDb.
        /// </summary>
        private Autodesk.AutoCAD.EditorInput.Editor Editor
        {
            get
            {
                return Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            }
        }
        
        /// <summary>
        /// Returned fresh on every read from the active editor; the jig's points themselves are not
        /// transformed by it.
        /// </summary>
        public Matrix3d UCS
        {
            get
            {
                return Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.CurrentUserCoordinateSystem;
            }
        }
    }

    /// <summary>
    /// A jig for angling/moving a vertex, autoadjusting adjacent line segments
    /// </summary>
    public class AngleVertexJig : DrawJig
    {
        private Point2d mOriginalVertex;
        private List<(ObjectId objectId, int vertexIndex, Point2d originalPosition)> mPolylinesWithVertex;
        private Database mDb;
        private Point3d mCurrentPoint;
        private Point2d mNewVertexPosition;
        private List<(Point2d prevPoint, Point2d nextPoint)> mAdjacentPoints;

        /// <summary>
        /// Creates a new AngleVertexJig
        /// </summary>
        /// <param name="originalVertex">The original vertex position</param>
        /// <param name="polylinesWithVertex">List of polylines that share this vertex</param>
        /// <param name="db">The database</param>
        public AngleVertexJig(Point2d originalVertex, 
                            List<(ObjectId objectId, int vertexIndex, Point2d originalPosition)> polylinesWithVertex,
                            Database db)
        {
            mOriginalVertex = originalVertex;
            mPolylinesWithVertex = polylinesWithVertex;
            mDb = db;
            mNewVertexPosition = originalVertex;
            // mCurrentPoint starts at the vertex itself, so a first sample within 1e-3 of the
            // vertex returns NoChange and the preview stays at the original position.
            mCurrentPoint = new Point3d(originalVertex.X, originalVertex.Y, 0.0);
            mAdjacentPoints = new List<(Point2d prevPoint, Point2d nextPoint)>();
            
            // Cache adjacent points for preview
            CacheAdjacentPoints();
        }

        /// <summary>
        /// Caches the adjacent points for each polyline
        /// </summary>
        private void CacheAdjacentPoints()
        {
            // The neighbour points are read once, here, so the preview shows the geometry as it
            // was when the jig was created.
            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                // The originalPosition in each tuple is not used; the preview is drawn from
                // mOriginalVertex for every polyline.
                foreach (var (objectId, vertexIndex, _) in mPolylinesWithVertex)
                {
                    try
                    {
                        // A non-polyline object gives null here and is skipped, the same as a
                        // failed read.
                        Autodesk.AutoCAD.DatabaseServices.Polyline polyline = tr.GetObject(objectId, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Polyline;
                        if (polyline == null)
                            continue;
                        
                        // These reads assume an interior vertex. Index 0 or the last index throws
                        // here, and the catch skips that polyline, so a closed polyline's
                        // wrap-around neighbour is never previewed.
                        Point2d prevPoint = polyline.GetPoint2dAt(vertexIndex - 1);
                        Point2d nextPoint = polyline.GetPoint2dAt(vertexIndex + 1);
                        // Entries are added only for polylines that open and read successfully, so
                        // mAdjacentPoints can be shorter than mPolylinesWithVertex and must not be
                        // matched to it by index.
                        mAdjacentPoints.Add((prevPoint, nextPoint));
                    }
                    catch
                    {
                        // Skip if there's an error
                    }
                }
                // The transaction was opened read-only and only caches values, so committing it
                // changes nothing in the database.
                tr.Commit();
            }
        }

        /// <summary>
        /// Gets the final new position of the vertex
        /// </summary>
        public Point2d GetNewVertexPosition()
        {
            return mNewVertexPosition;
        }

        /// <summary>
        /// This returns OK only when the cursor moves at least 1e-3 from the last accepted point,
        /// which keeps redraws down while hovering.
        /// </summary>
        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            JigPromptPointOptions jigOptions = new JigPromptPointOptions("\nDrag vertex to new position: ");
            jigOptions.UseBasePoint = true;
            jigOptions.BasePoint = new Point3d(mOriginalVertex.X, mOriginalVertex.Y, 0.0);
            
            jigOptions.UserInputControls = UserInputControls.NullResponseAccepted | 
                                          UserInputControls.Accept3dCoordinates;

            PromptPointResult userInput = prompts.AcquirePoint(jigOptions);
            
            if (userInput.Status == PromptStatus.Cancel)
            {
                return SamplerStatus.Cancel;
            }
            
            // A non-OK status other than Cancel leaves mNewVertexPosition at its last accepted
            // value.
            if (userInput.Status != PromptStatus.OK)
            {
                return SamplerStatus.NoChange;
            }

            Point3d newPoint = userInput.Value;
            
            // Check if point changed significantly
            if (newPoint.DistanceTo(mCurrentPoint) < 1e-3)
            {
                return SamplerStatus.NoChange;
            }
            
            mCurrentPoint = newPoint;
            // The new position drops Z, which matches the 2D vertices read from the polylines.
            mNewVertexPosition = new Point2d(newPoint.X, newPoint.Y);
            
            return SamplerStatus.OK;
        }

        protected override bool WorldDraw(WorldDraw draw)
        {
            WorldGeometry geom = draw.Geometry;
            SubEntityTraits traits = draw.SubEntityTraits;
            
            if (geom == null)
                return false;

            // Only show adjacent line segments (not all polylines)
            // Draw adjacent line segments
            traits.Color = 3; // Green for adjacent segments
            // The green lines follow the cursor, and the gray loop below shows the fixed original
            // shape; if no neighbours were cached, only the marker is drawn.
            foreach (var (prevPoint, nextPoint) in mAdjacentPoints)
            {
                // Draw line from previous point to new vertex position
                Polyline prevLine = new Polyline();
                prevLine.Points = new Point3dCollection(new Point3d[]
                {
                    new Point3d(prevPoint.X, prevPoint.Y, 0.0),
                    new Point3d(mNewVertexPosition.X, mNewVertexPosition.Y, 0.0)
                });
                geom.Polyline(prevLine);
                
                // Draw line from new vertex position to next point
                Polyline nextLine = new Polyline();
                nextLine.Points = new Point3dCollection(new Point3d[]
                {
                    new Point3d(mNewVertexPosition.X, mNewVertexPosition.Y, 0.0),
                    new Point3d(nextPoint.X, nextPoint.Y, 0.0)
                });
                geom.Polyline(nextLine);
            }
            
            // Also show the original adjacent segments as reference
            traits.Color = 8; // Dark gray for original segments
            foreach (var (prevPoint, nextPoint) in mAdjacentPoints)
            {
                // Draw line from previous point to original vertex
                Polyline prevLine = new Polyline();
                prevLine.Points = new Point3dCollection(new Point3d[]
                {
                    new Point3d(prevPoint.X, prevPoint.Y, 0.0),
                    new Point3d(mOriginalVertex.X, mOriginalVertex.Y, 0.0)
                });
                geom.Polyline(prevLine);
                
                // Draw line from original vertex to next point
                Polyline nextLine = new Polyline();
                nextLine.Points = new Point3dCollection(new Point3d[]
                {
                    new Point3d(mOriginalVertex.X, mOriginalVertex.Y, 0.0),
                    new Point3d(nextPoint.X, nextPoint.Y, 0.0)
                });
                geom.Polyline(nextLine);
            }
            
            // Draw marker at new vertex position
            traits.Color = 2; // Yellow for new vertex position
            // The marker size is fixed in drawing units, not screen pixels, so its visible size
            // changes with zoom and drawing scale.
            double markerSize = 10.0; // Small marker size
            Polyline marker1 = new Polyline();
            marker1.Points = new Point3dCollection(new Point3d[]
            {
                new Point3d(mNewVertexPosition.X - markerSize, mNewVertexPosition.Y, 0.0),
                new Point3d(mNewVertexPosition.X + markerSize, mNewVertexPosition.Y, 0.0)
            });
            geom.Polyline(marker1);
            
            Polyline marker2 = new Polyline();
            marker2.Points = new Point3dCollection(new Point3d[]
            {
                new Point3d(mNewVertexPosition.X, mNewVertexPosition.Y - markerSize, 0.0),
                new Point3d(mNewVertexPosition.X, mNewVertexPosition.Y + markerSize, 0.0)
            });
            geom.Polyline(marker2);
            
            return true;
        }
        
        private Autodesk.AutoCAD.EditorInput.Editor Editor
        {
            get
            {
                return Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            }
        }
        
        public Matrix3d UCS
        {
            get
            {
                return Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.CurrentUserCoordinateSystem;
            }
        }
    }
}
