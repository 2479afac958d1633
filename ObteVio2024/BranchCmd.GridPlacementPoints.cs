// Members that only 009's copy of BranchCmd has, copied from ObteVio2024/LeftOut/BranchCmd.InverterPlacementAndAssignToInverter.cs (010's copy is the one built).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;
using Test1.Telemetry;

namespace ObteVio
{
    public partial class BranchCmd
    {
        /// <summary>
        /// Returns up to requestedInverterCount points at the cell centres of a grid laid over
        /// placementExtents; when requestedInverterCount is zero or negative the list is empty.
        /// When assignStrings is false the points have no strings attached.
        /// </summary>
        private List<InverterPlacementPoint> BuildGridPlacementPoints(List<Cable> unassignedStrings, int requestedInverterCount, int stringsPerInverter,
            Extents3d placementExtents, bool assignStrings)
        {
            var points = new List<InverterPlacementPoint>();
            if (requestedInverterCount <= 0) return points;

            double minX = placementExtents.MinPoint.X;
            double minY = placementExtents.MinPoint.Y;
            double maxX = placementExtents.MaxPoint.X;
            double maxY = placementExtents.MaxPoint.Y;
            // A zero or inverted span is widened to one unit, so width and height stay positive
            // and no cell size is zero.
            if (maxX <= minX) maxX = minX + 1;
            if (maxY <= minY) maxY = minY + 1;

            double width = maxX - minX;
            double height = maxY - minY;
            double aspect = height > 0 ? width / height : 1;
            // The column count grows with the square root of the count times the aspect ratio, and
            // the ratio is held at 0.25 or more, so wide areas get more columns. Example: 10
            // inverters over a 200 by 100 area gives aspect 2 and sqrt(20) ≈ 4.47, so 5 columns,
            // and 10/5 gives 2 rows.
            int columns = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(requestedInverterCount * Math.Max(0.25, aspect))));
            int rows = Math.Max(1, (int)Math.Ceiling((double)requestedInverterCount / columns));
            while (columns * rows < requestedInverterCount) columns++;

            double cellWidth = width / columns;
            double cellHeight = height / rows;
            // Points are filled row by row from the bottom-left and stop at the requested count,
            // so the top row may be partly empty.
            for (int row = 0; row < rows && points.Count < requestedInverterCount; row++)
            for (int column = 0; column < columns && points.Count < requestedInverterCount; column++)
                points.Add(new InverterPlacementPoint
                {
                    Position = new Point2d(minX + (column + 0.5) * cellWidth, minY + (row + 0.5) * cellHeight),
                });

            if (!assignStrings) return points;

            var midpointCache = GetCableMidpoints(unassignedStrings);
            // Null cables and blank handles are skipped. A string with no cached midpoint is
            // treated as lying at the origin. Sorting by X and then Y means strings that lie near
            // each other are handed out one after another.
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
                // FindNearestPlacementPoint picks the point, with stringsPerInverter and
                // preferCapacity passed along. Only the string handle is filled in; the other
                // three fields are left as empty strings.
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
    }
}
