/*
 * Stores one grid cell's four corner points, its column and row numbers and flags for the grid
 * edges it lies on, and derives one placement point from those flags: a corner, an edge midpoint
 * or the cell centre.
 */
using Autodesk.AutoCAD.Geometry;
using System;

namespace ObteVio
{
  public class GridCell
  {
    public int mCellNum;
    // row / column
    public int mXGridPos; // column number
    public int mYGridPos; // row number
    /// <summary>
    /// The code uses mLl–mLr as the bottom edge, mUl–mUr as the top, mLl–mUl as the left and
    /// mLr–mUr as the right.
    /// </summary>
    public Point2d mLl, mUl, mUr, mLr;
    public double mWidth, mHeight;
    public bool mBottomRow, mTopRow;
    public bool mRightRow, mLeftRow;

    public GridCell(int cellNum, int xGridPos, int yGridPos, Point2d ll, Point2d ul, Point2d ur, Point2d lr,
      bool bottomRow, bool topRow, bool leftRow, bool rightRow)
    {
      mCellNum = cellNum;
      mXGridPos = xGridPos;//column
      mYGridPos = yGridPos;
      mLl = ll;
      mUl = ul;
      mUr = ur;
      mLr = lr;
      mBottomRow = bottomRow;
      mLeftRow = leftRow;
      mRightRow = rightRow;
      mTopRow = topRow;
      mWidth = Math.Abs(mLl.GetDistanceTo(mLr));
      mHeight = Math.Abs(mLl.GetDistanceTo(mUl));
    }

    public string GridPos()
    {
      return $"{mXGridPos},{mYGridPos}";
    }

    /// <summary>
    /// Bottom is tested before top and left before right, so a cell flagged on both opposite edges
    /// takes the bottom or left choice; bottom plus left gives mLl, top alone gives midTopLine, and
    /// no flags give cellCentre.
    /// </summary>
    public Point2d GetInvertorPos()
    {
      if (mBottomRow)
      {
        if (mLeftRow)
        {
          return mLl;
        }
        else if (mRightRow)
        {
          return mLr;
        }
        else
        {
          return midBottomLine();
        }
      }
      else if (mTopRow)
      {
        if (mLeftRow)
        {
          return mUl;
        }
        else if (mRightRow)
        {
          return mUr;
        }
        else
        {
          return midTopLine();
        }
      }
      else if (mLeftRow)
      {
        return midLeftLine();
      }
      else if (mRightRow)
      {
        return midRightLine();
      }
      else
      {
        return cellCentre();
      }
    }

    public Point2d cellCentre()
    {
      return mLl.MidpointTo(mUr);
    }

    public Point2d midBottomLine()
    {
      return mLl.MidpointTo(mLr);
    }

    public Point2d midTopLine()
    {
      return mUl.MidpointTo(mUr);
    }

    public Point2d midLeftLine()
    {
      return mLl.MidpointTo(mUl);
    }

    public Point2d midRightLine()
    {
      return mLr.MidpointTo(mUr);
    }
  }
}
