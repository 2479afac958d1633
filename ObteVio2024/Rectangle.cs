/*
 * Models a rotated rectangle by its centre, a length measured along the rotation, a width, and an
 * axis through the centre, with a handle string carried along. TryCreateFromPolyline accepts a
 * closed or end-matching polyline: it reads the sides directly when IsRectangular passes and
 * otherwise uses IsNearRectangular's fitted centre, size and angle. Corners, outline segments and
 * a polyline are rebuilt from centre and rotation. TransformBy moves the centre and axis ends and
 * rescales the sizes.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio;

public class Rectangle
{
    /// <summary>
    /// The axis ends lie at the centre plus and minus half of mLength along mRotation. TransformBy
    /// reads scale and rotation back from them.
    /// </summary>
    public Point2d mAxisStart;
    public Point2d mAxisEnd;



    /// <summary>
    /// Returns null for null or open input and for shapes that are neither exactly nor nearly
    /// rectangular.
    /// </summary>
    public static Rectangle TryCreateFromPolyline(Autodesk.AutoCAD.DatabaseServices.Polyline polyline, string handle)
    {
        if (polyline is null)
            return null;

        if (polyline.Closed || PolylineExtensions.StartAndEndAreTheSame(polyline, GeometryTolerances.Precision.EqualPoint))
        {
            if (!polyline.IsRectangular())
            {
                if (!polyline.IsNearRectangular(out var fit, out _))
                    return null;

                return new Rectangle(new Point2d(fit.CentreX, fit.CentreY), fit.Width, fit.Height, fit.Angle, handle);
            }
            return new Rectangle(polyline, handle);
        }

        return null;
    }

    public Point2d mLocation
    {
        get;
        set;
    }

    public double mLength
    {
        get;
        set;
    }

    public double mWidth
    {
        get;
        set;
    }

    public double mRotation
    {
        get;
        set;
    }

    public string mHandle
    {
        get;
    }

    public double mArea
    {
        get;
        set;
    }

    public string mSize
    {
        get;
        set;
    }

    public List<LineSegment2d> mLineSegments = new List<LineSegment2d>();

    /// <summary>
    /// The outline segments come from CornerPts with "Roof" placement, so the longer of mLength and
    /// mWidth runs along the rotation.
    /// </summary>
    public Rectangle(Point2d centre, double width, double height, double angle, string handle)
    {
        mHandle = handle;
        mLocation = centre;
        mLength = width;
        mWidth = height;
        mRotation = angle;

        mAxisStart = mLocation.Polar(mRotation + Math.PI, mLength / 2);
        mAxisEnd = mLocation.Polar(mRotation, mLength / 2);

        Point2d[] nextPoints = CornerPts("Roof");
        for (int i = 0; i < 4; i++)
        {
            mLineSegments.Add(new LineSegment2d(nextPoints[i], nextPoints[(i + 1) % 4]));
        }
        SetSize();
    }

    /// <summary>
    /// Assumes a rectangular polyline with at least two segments. The longer of the first two sides
    /// sets mLength and the rotation, and the centre is the midpoint of the diagonal. For corners
    /// 0,0 4,0 4,2 0,2 this gives length 4, width 2, rotation 0 and centre 2,1.
    /// </summary>
    public Rectangle(Autodesk.AutoCAD.DatabaseServices.Polyline polyline, string handle)
    {
        mHandle = handle;

        mLineSegments = polyline.LineSegments();

        double len1 = mLineSegments[0].Length;
        double len2 = mLineSegments[1].Length;

        if (len1 >= len2)
        {
            mLength = len1;
            mWidth = len2;
            mRotation = mLineSegments[0].StartPoint.GetVectorTo(mLineSegments[0].EndPoint).Angle;
            mLocation = mLineSegments[0].StartPoint.MidpointTo(mLineSegments[1].EndPoint);
        }
        else
        {
            mLength = len2;
            mWidth = len1;
            mRotation = mLineSegments[1].StartPoint.GetVectorTo(mLineSegments[1].EndPoint).Angle;
            mLocation = mLineSegments[1].StartPoint.MidpointTo(mLineSegments[2].EndPoint);
        }

        mAxisStart = mLocation.Polar(mRotation + Math.PI, mLength / 2);
        mAxisEnd = mLocation.Polar(mRotation, mLength / 2);

        SetSize();
    }

    /// <summary>
    /// The box is built around the origin, shifted to mLocation, then rotated about mLocation, so
    /// its long side lies along mRotation. The returned closed polyline is not added to any
    /// database here.
    /// </summary>
    public Autodesk.AutoCAD.DatabaseServices.Polyline AsPolyline()
    {
        double longSide = Math.Max(mLength, mWidth);
        double shortSide = Math.Min(mLength, mWidth);

        Point2d pt1 = new Point2d(-longSide / 2, -shortSide / 2);
        Point2d pt2 = new Point2d(longSide / 2, -shortSide / 2);
        Point2d pt3 = new Point2d(longSide / 2, shortSide / 2);
        Point2d pt4 = new Point2d(-longSide / 2, shortSide / 2);

        var translationVector = new Vector2d(mLocation.X, mLocation.Y);
        var translationMatrix = Matrix2d.Displacement(translationVector);

        var rotationMatrix = Matrix2d.Rotation(mRotation, mLocation);

        pt1 = pt1.TransformBy(translationMatrix).TransformBy(rotationMatrix);
        pt2 = pt2.TransformBy(translationMatrix).TransformBy(rotationMatrix);
        pt3 = pt3.TransformBy(translationMatrix).TransformBy(rotationMatrix);
        pt4 = pt4.TransformBy(translationMatrix).TransformBy(rotationMatrix);

        Autodesk.AutoCAD.DatabaseServices.Polyline bnd = new Autodesk.AutoCAD.DatabaseServices.Polyline();
        bnd.SetDatabaseDefaults();
        bnd.AddVertexAt(0, pt1, 0, 0, 0);
        bnd.AddVertexAt(1, pt2, 0, 0, 0);
        bnd.AddVertexAt(2, pt3, 0, 0, 0);
        bnd.AddVertexAt(3, pt4, 0, 0, 0);
        bnd.Closed = true;

        return bnd;
    }

    /// <summary>
    /// Formats the size with one decimal each, so length 4 and width 2 read "4.0x2.0". The area is
    /// updated at the same time.
    /// </summary>
    public string SetSize()
    {
        mSize = mLength.ToString("F1") + "x" + mWidth.ToString("F1");
        mArea = mLength * mWidth;
        return mSize;
    }

    /// <summary>
    /// For "Roof" the long side runs along mRotation, and for any other design the short side does.
    /// "Ground" also turns the box by π, which leaves the same shape but shifts the corner order by
    /// two.
    /// </summary>
    public Point2d[] CornerPts(string installationDesign)
    {
        Point2d[] corners = new Point2d[4];
        double columnDim = ColumnDimension(installationDesign);
        double rowDim = RowDimension(installationDesign);
        Point2d pt1 = new Point2d(-columnDim / 2, -rowDim / 2);
        Point2d pt2 = new Point2d(columnDim / 2, -rowDim / 2);
        Point2d pt3 = new Point2d(columnDim / 2, rowDim / 2);
        Point2d pt4 = new Point2d(-columnDim / 2, rowDim / 2);

        double installationDesignRotation = mRotation;
        if (installationDesign == "Ground")
            installationDesignRotation = installationDesignRotation - Math.PI;

        var translationVector = new Vector2d(mLocation.X, mLocation.Y);
        var translationMatrix = Matrix2d.Displacement(translationVector);

        var rotationMatrix = Matrix2d.Rotation(installationDesignRotation, mLocation);

        corners[0] = pt1.TransformBy(translationMatrix).TransformBy(rotationMatrix);
        corners[1] = pt2.TransformBy(translationMatrix).TransformBy(rotationMatrix);
        corners[2] = pt3.TransformBy(translationMatrix).TransformBy(rotationMatrix);
        corners[3] = pt4.TransformBy(translationMatrix).TransformBy(rotationMatrix);

        return corners;
    }

    /// <summary>
    /// The scale factor is the axis length after the transform divided by the length before it,
    /// applied to both sides; an axis of 4 that becomes 8 doubles both. The rotation is then read
    /// back from the moved axis.
    /// </summary>
    public void TransformBy(Matrix3d blockTransform)
    {
        double originalLen = mAxisStart.GetDistanceTo(mAxisEnd);

        mLocation = mLocation.as3d().TransformBy(blockTransform).as2d();
        mAxisStart = mAxisStart.as3d().TransformBy(blockTransform).as2d();
        mAxisEnd = mAxisEnd.as3d().TransformBy(blockTransform).as2d();

        double resizingFactor = (mAxisStart.GetDistanceTo(mAxisEnd)) / originalLen;

        mLength *= resizingFactor;
        mWidth *= resizingFactor;

        mRotation = mAxisStart.GetVectorTo(mAxisEnd).Angle;
        mSize = mLength.ToString("F1") + "x" + mWidth.ToString("F1");
    }

    /// <summary>
    /// ColumnDimension and RowDimension swap the long and short side between "Roof" and every other
    /// design.
    /// </summary>
    public double ColumnDimension(string installationDesign)
    {
        return installationDesign == "Roof" ? Math.Max(mWidth, mLength) : Math.Min(mWidth, mLength);
    }

    public double RowDimension(string installationDesign)
    {
        return installationDesign == "Roof" ? Math.Min(mWidth, mLength) : Math.Max(mWidth, mLength);
    }
}
