/*
 * Panel records one module placement in an AutoCAD drawing: its centre, its angle, its lowercase
 * handle and its object id. These come either from a block reference or from a polyline read
 * through Rectangle. CreatePolyline works the other way and rebuilds an outline from the PanelDef
 * sizes, the centre and the angle. PanelDef maps width and height to column and row sizes by
 * installation design. The design strings must match "Roof" or "Ground" exactly. PanelGroup
 * gathers panels that share a folded row angle and tracks the bounding box of their centres.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using Panel = ObteVio.Panels.Panel;
namespace ObteVio.Panels
{
    // Represents a single panel placement.
    // Relationship: list of panels ↔ list of polylines/block-refs on screen (matched by handle).
    public partial class Panel
    {
        /// <summary>
        /// mPanelDef stays null, so CreatePolyline returns null until a def is assigned.
        /// </summary>
        public Panel()
        {
            mPanelDef = null;
        }
        public Panel(PanelDef panelDef)
        {
            mPanelDef = panelDef;
        }
        public Panel(BlockReference br, PanelDef panelDef)
        {
            mPanelDef = panelDef;
            SetBlockReference(br, panelDef);
        }
        public Panel(Polyline polyline, PanelDef panelDef, string installationDesign)
        {
            mPanelDef = panelDef;
            SetByPolyline(polyline, panelDef, installationDesign);
        }
        /// <summary>
        /// This constructor never sets mPanelDef or mId. The panel therefore has no def,
        /// CreatePolyline returns null, and mId keeps ObjectId.Null.
        /// </summary>
        public Panel(Rectangle rect, string installationDesign)
        {
            SetRectangle(rect, installationDesign);
        }
        public void SetRectangle(Rectangle rect, string installationDesign)
        {
            // Every setter lowercases the handle, so handles from rectangles, polylines and block
            // references compare equal as strings.
            mHandle = rect.mHandle.ToLower();
            mCentrePt = rect.mLocation;
            // Only an exact "Ground" adds a quarter turn. "Roof", other casings and any other
            // value keep the rectangle's rotation as it is.
            if (installationDesign == "Ground")
            {
                mAngle = rect.mRotation + (Math.PI / 2);
            }
            else
            {
                mAngle = rect.mRotation;
            }
            // The angle is normalised after the quarter turn is added, so the added turn is folded
            // in as well.
            mAngle = mAngle.AngleRationalise();
            mHasEntity = true;
        }
        /// <summary>
        /// A Polyline is tested first. Any other entity type returns false and leaves the panel
        /// unchanged.
        /// </summary>
        public bool SetByEntity(Entity ent, PanelDef panelDef, string installationDesign)
        {
            Polyline polyline = ent as Polyline;
            BlockReference br = ent as BlockReference;
            if (polyline != null)
            {
                return SetByPolyline(polyline, panelDef, installationDesign);
            }
            if (br != null)
            {
                return SetBlockReference(br, panelDef);
            }
            return false;
        }
        public bool SetBlockReference(BlockReference br, PanelDef panelDef)
        {
            mPanelDef = panelDef;
            mId = br.Id;
            if (br != null)
            {
                // mCentre is given in block coordinates. BlockTransform maps it into the drawing,
                // and as2d drops Z.
                Point3d pt = new Point3d(panelDef.mCentre.X, panelDef.mCentre.Y, 0);
                mCentrePt = pt.TransformBy(br.BlockTransform).as2d();
                // The def's base angle is added to the block rotation, so a block drawn turned
                // inside its definition still reports its true direction.
                mAngle = br.Rotation + panelDef.mBaseAngle;
                mAngle = mAngle.AngleRationalise();
                mHandle = br.Handle.ToString().ToLower();
                mHasEntity = true;
                return true;
            }
            return false;
        }
        public bool SetByPolyline(Polyline polyline, PanelDef panelDef, string installationDesign)
        {
            bool success = false;
            mPanelDef = panelDef;
            if (polyline != null)
            {
                // The id and the handle are set before the shape test. When the polyline is not
                // accepted as a rectangle, they are still updated, but the centre and angle keep
                // their old values and the method returns false.
                mId = polyline.Id;
                mHandle = polyline.Handle.ToString().ToLower();
                Rectangle rect = Rectangle.TryCreateFromPolyline(polyline, mHandle);
                if (rect != null)
                {
                    SetRectangle(rect, installationDesign);
                    success = true;
                }
            }
            return success;
        }
        public string GetAngleKey()
        {
            return PanelAngleClusters.AngleKey(mAngle);
        }

        /// <summary>
        /// Returns null when mPanelDef is null. The new polyline is not added to db; only db's
        /// layer zero id is taken from it.
        /// </summary>
        public Polyline CreatePolyline(Database db, string installationDesign, double offset, int col)
        {
            Polyline polyline = null;
            if (mPanelDef != null)
            {
                // For Roof: width is along the slope (row), height is horizontal (column)
                // For Ground: width is along the row direction, height is across slope (column)
                double colDim = mPanelDef.ColumnDimension(installationDesign) + (2 * offset);
                // The offset grows each side by its full amount. For example, a roof panel with
                // width 1.0, height 1.7 and offset 0.05 gives colDim 1.8 and rowDim 1.1.
                double rowDim = mPanelDef.RowDimension(installationDesign) + (2 * offset);

                // Create corners relative to centre: column is X (horizontal span), row is Y (vertical span)
                Autodesk.AutoCAD.Geometry.Point2d p1 = new Autodesk.AutoCAD.Geometry.Point2d(-colDim / 2.0, -rowDim / 2.0);
                Autodesk.AutoCAD.Geometry.Point2d p2 = new Autodesk.AutoCAD.Geometry.Point2d(colDim / 2.0, -rowDim / 2.0);
                Autodesk.AutoCAD.Geometry.Point2d p3 = new Autodesk.AutoCAD.Geometry.Point2d(colDim / 2.0, rowDim / 2.0);
                Autodesk.AutoCAD.Geometry.Point2d p4 = new Autodesk.AutoCAD.Geometry.Point2d(-colDim / 2.0, rowDim / 2.0);
                double angle = mAngle;
                // The rotation pivots on mCentrePt, so the corners must first be translated out to
                // the centre. Rotating them while they still sit around the origin would swing
                // them to the wrong place.
                Autodesk.AutoCAD.Geometry.Matrix2d translateMat = Autodesk.AutoCAD.Geometry.Matrix2d.Displacement(new Autodesk.AutoCAD.Geometry.Vector2d(mCentrePt.X, mCentrePt.Y));
                Autodesk.AutoCAD.Geometry.Matrix2d rotateMat = Autodesk.AutoCAD.Geometry.Matrix2d.Rotation(angle, mCentrePt);
                p1 = p1.TransformBy(translateMat).TransformBy(rotateMat);
                p2 = p2.TransformBy(translateMat).TransformBy(rotateMat);
                p3 = p3.TransformBy(translateMat).TransformBy(rotateMat);
                p4 = p4.TransformBy(translateMat).TransformBy(rotateMat);

                polyline = new Polyline();
                polyline.LayerId = db.LayerZero;
                // The corners run counter-clockwise from bottom-left, and Closed adds the fourth
                // edge back to p1.
                polyline.AddVertexAt(0, p1, 0.0, 0.0, 0.0);
                polyline.AddVertexAt(1, p2, 0.0, 0.0, 0.0);
                polyline.AddVertexAt(2, p3, 0.0, 0.0, 0.0);
                polyline.AddVertexAt(3, p4, 0.0, 0.0, 0.0);
                polyline.ColorIndex = col;
                polyline.Closed = true;
            }
            return polyline;
        }
        public Point2d mCentrePt;
        public double mAngle;
        public string mHandle;
        public ObjectId mId = ObjectId.Null;
        public int mIndex = -1;
        // Row and column index when arranged in grid (-1 = not assigned)
        public int mColIndex = -1;
        public int mRowIndex = -1;
        /// <summary>
        /// Defaults to -1, like mIndex and the grid indices.
        /// </summary>
        public int mInverterId = -1;
        public double mDistanceToXaxis;
        public double mDistanceToYaxis;
        public int mCode;
        public int mSeq;
        public bool mHasEntity;
        public PanelDef mPanelDef;
        public int mStringInputNumber;
    }
}
namespace ObteVio
{
    // Panel definition: dimensions, base angle and the block name that connects it to placements.
    public class PanelDef
    {
        public double mWidth;
        public double mHeight;
        /// <summary>
        /// Added to the block rotation in SetBlockReference.
        /// </summary>
        public double mBaseAngle;
        public bool mIsFromArray;
        /// <summary>
        /// Used as the panel centre in block coordinates when a placement comes from a block
        /// reference.
        /// </summary>
        public Autodesk.AutoCAD.Geometry.Point2d mCentre = Autodesk.AutoCAD.Geometry.Point2d.Origin;
        public PanelOrientation mOrientation;
        public PanelDef()
        {
        }
        // For Roof: the column dimension is the larger dimension
        // For Ground: the column dimension is the smaller dimension
        public double ColumnDimension(string installationDesign)
        {
            // Only an exact "Roof" takes this branch. For a 1.0 by 1.7 panel, Roof gives column
            // 1.7, and any other design gives column 1.0.
            if (installationDesign == "Roof")
            {
                return Math.Max(mWidth, mHeight);
            }
            else
            {
                return Math.Min(mWidth, mHeight);
            }
        }
        // Get the row dimension based on installation design
        // For Ground: the row dimension is the larger dimension
        public double RowDimension(string installationDesign)
        {
            // Mirrors ColumnDimension, so the row and column always get opposite sides of the
            // panel.
            if (installationDesign == "Roof")
            {
                return Math.Min(mWidth, mHeight);
            }
            else
            {
                return Math.Max(mWidth, mHeight);
            }
        }
        public string SetSize()
        {
            // Height comes first, so height 1.7 and width 1.0 give "1.7x1.0". "F1" uses the
            // current culture's decimal separator.
            mSize = mHeight.ToString("F1") + "" + "x" + "" + mWidth.ToString("F1") + "";
            return mSize;
        }

        public string mSize = "";
        public string mLayerName = "";
        public string mBlockName = "";
    }
    public class PanelGroup
    {
        public double mRowAngle { get; }
        public PanelDef mPanelDeg;
        public List<Panel> mPanels = new List<Panel>();
        /// <summary>
        /// Each extent stays null until SetExtents sees a panel, so an empty group keeps all four
        /// null.
        /// </summary>
        public double? mMinX;
        public double? mMaxX;
        public double? mMinY;
        public double? mMaxY;
        public PanelGroup(double rowAngle)
        {
            // Subtracting π once folds a direction and its reverse together; for example, 3π/2
            // becomes π/2.
            double r = rowAngle.AngleRationalise();
            if (r >= Math.PI) r -= System.Math.PI;
            mRowAngle = r;
        }
        public void SetExtents()
        {
            // The extents are never reset, so calling SetExtents again can only widen them. They
            // bound the panel centres, not the panel outlines.
            foreach (Panel panel in mPanels)
            {
                if (mMinX == null || panel.mCentrePt.X < mMinX) mMinX = panel.mCentrePt.X;
                if (mMaxX == null || panel.mCentrePt.X > mMaxX) mMaxX = panel.mCentrePt.X;
                if (mMinY == null || panel.mCentrePt.Y < mMinY) mMinY = panel.mCentrePt.Y;
                if (mMaxY == null || panel.mCentrePt.Y > mMaxY) mMaxY = panel.mCentrePt.Y;
            }
        }
    }
}
