/*
 * Buckets boundary polygons, by index, into a uniform square grid so that a point or segment query
 * returns only nearby candidate boundaries. Build must run before queries, and until it does every
 * query returns an empty result. Build pads the overall extent by one cell to set the grid origin.
 * It then registers each boundary in every cell its slightly enlarged bounding box covers. Results
 * are candidates only: callers still need an exact containment or intersection test.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace ObteVio
{
    internal class SpatialGrid
    {
        /// <summary>
        /// Maps a cell's (column, row) to the indices, in the Build input list, of the boundaries
        /// whose padded box overlaps that cell.
        /// </summary>
        private Dictionary<(int, int), List<int>> mGrid;
        private double mCellSize;
        private double mMinX, mMinY, mMaxX, mMaxY;
        private bool mIsBuilt;

        /// <summary>
        /// Cell size is in drawing units, and the same size is used for both axes.
        /// </summary>
        public SpatialGrid(double cellSize = 240.0)
        {
            mCellSize = cellSize;
            mGrid = new Dictionary<(int, int), List<int>>();
            mIsBuilt = false;
        }

        public void Build(IReadOnlyList<IReadOnlyList<Point2d>> boundaries)
        {
            mGrid.Clear();

            // An empty input leaves no cells, so later queries return empty results.
            if (boundaries.Count == 0)
            {
                mIsBuilt = true;
                return;
            }

            mMinX = double.MaxValue;
            mMinY = double.MaxValue;
            mMaxX = double.MinValue;
            mMaxY = double.MinValue;

            foreach (var boundary in boundaries)
            {
                for (int i = 0; i < boundary.Count; i++)
                {
                    var pt = boundary[i];
                    mMinX = Math.Min(mMinX, pt.X);
                    mMinY = Math.Min(mMinY, pt.Y);
                    mMaxX = Math.Max(mMaxX, pt.X);
                    mMaxY = Math.Max(mMaxY, pt.Y);
                }
            }

            // Shifting the origin one cell outward keeps every padded boundary box in non-negative
            // cell indices when cellSize is at least 1.
            mMinX -= mCellSize;
            mMinY -= mCellSize;
            mMaxX += mCellSize;
            mMaxY += mCellSize;

            for (int idx = 0; idx < boundaries.Count; idx++)
            {
                var boundary = boundaries[idx];

                double bMinX = double.MaxValue, bMinY = double.MaxValue;
                double bMaxX = double.MinValue, bMaxY = double.MinValue;

                for (int i = 0; i < boundary.Count; i++)
                {
                    var pt = boundary[i];
                    bMinX = Math.Min(bMinX, pt.X);
                    bMinY = Math.Min(bMinY, pt.Y);
                    bMaxX = Math.Max(bMaxX, pt.X);
                    bMaxY = Math.Max(bMaxY, pt.Y);
                }

                // A 1-unit margin keeps points lying on or just outside a boundary edge inside
                // that boundary's cells. Example: cellSize 240 and overall minimum X 0 give mMinX
                // = -240. A boundary spanning X 100 to 500 becomes 99 to 501, which covers columns
                // floor(339/240)=1 through floor(741/240)=3.
                bMinX -= 1.0; bMinY -= 1.0;
                bMaxX += 1.0; bMaxY += 1.0;

                int startGridX = (int)Math.Floor((bMinX - mMinX) / mCellSize);
                int endGridX = (int)Math.Floor((bMaxX - mMinX) / mCellSize);
                int startGridY = (int)Math.Floor((bMinY - mMinY) / mCellSize);
                int endGridY = (int)Math.Floor((bMaxY - mMinY) / mCellSize);

                for (int gx = startGridX; gx <= endGridX; gx++)
                {
                    for (int gy = startGridY; gy <= endGridY; gy++)
                    {
                        var key = (gx, gy);
                        if (!mGrid.ContainsKey(key))
                        {
                            mGrid[key] = new List<int>();
                        }
                        mGrid[key].Add(idx);
                    }
                }
            }

            mIsBuilt = true;
        }

        /// <summary>
        /// Returns the grid's own list for that cell rather than a copy, so a caller that modifies
        /// it changes the index. A point in an unregistered cell gets a new empty list.
        /// </summary>
        public List<int> GetPotentialBoundaries(Point2d pt)
        {
            if (!mIsBuilt)
            {
                return new List<int>();
            }

            int gridX = (int)Math.Floor((pt.X - mMinX) / mCellSize);
            int gridY = (int)Math.Floor((pt.Y - mMinY) / mCellSize);
            var key = (gridX, gridY);

            if (!mGrid.ContainsKey(key))
            {
                return new List<int>();
            }

            return mGrid[key];
        }

        /// <summary>
        /// Scans the whole rectangle of cells spanned by the two endpoints, which covers every cell
        /// the segment can pass through. Example: endpoints in cells (1,4) and (3,2) scan columns
        /// 1–3 and rows 2–4, nine cells. The HashSet removes indices of boundaries registered in
        /// several of those cells.
        /// </summary>
        public HashSet<int> GetPotentialBoundariesForSegment(Point2d start, Point2d end)
        {
            var result = new HashSet<int>();
            if (!mIsBuilt)
            {
                return result;
            }

            int startGridX = (int)Math.Floor((start.X - mMinX) / mCellSize);
            int startGridY = (int)Math.Floor((start.Y - mMinY) / mCellSize);
            int endGridX = (int)Math.Floor((end.X - mMinX) / mCellSize);
            int endGridY = (int)Math.Floor((end.Y - mMinY) / mCellSize);

            int minGridX = Math.Min(startGridX, endGridX);
            int maxGridX = Math.Max(startGridX, endGridX);
            int minGridY = Math.Min(startGridY, endGridY);
            int maxGridY = Math.Max(startGridY, endGridY);

            for (int gx = minGridX; gx <= maxGridX; gx++)
            {
                for (int gy = minGridY; gy <= maxGridY; gy++)
                {
                    var key = (gx, gy);
                    if (mGrid.ContainsKey(key))
                    {
                        foreach (var boundaryIdx in mGrid[key])
                        {
                            result.Add(boundaryIdx);
                        }
                    }
                }
            }

            return result;
        }
    }
}
