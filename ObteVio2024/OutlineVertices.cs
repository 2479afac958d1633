/*
 * Point-list operations on FillPoint outlines: removing duplicates by grid snapping, dropping
 * consecutive and closing repeats, testing closure relative to outline size, building a convex
 * hull, and turning positions into a keep-out polygon. KeepOutFromPositions returns the hull when
 * it has area, and otherwise uses Distinct and FarthestPair to pass the two farthest positions to
 * SegmentBand. Every public method rejects non-finite coordinates.
 */
using System;
using System.Collections.Generic;

namespace ObteVio
{
  // Pure point-set helpers for roof outlines and keep-out regions.
  public static class OutlineVertices
  {
    /// <summary>
    /// Each point is keyed by its coordinates divided by tolerance and rounded, and only the first
    /// point per key is kept, in input order. A tolerance of 0 keys on exact coordinates. Keys are
    /// grid cells, not distances: with tolerance 0.1, X values 1.04 and 1.06 round to 10 and 11,
    /// and both survive.
    /// </summary>
    public static List<FillPoint> Distinct(IReadOnlyList<FillPoint> points, double tolerance)
    {
      Validate(points);
      ValidateTolerance(tolerance);
      var kept = new List<FillPoint>();
      var seen = new HashSet<Tuple<double, double>>();

      for (var i = 0; i < points.Count; i++)
      {
        var point = points[i];
        var key = tolerance == 0
          ? Tuple.Create(point.X, point.Y)
          : Tuple.Create(Math.Round(point.X / tolerance), Math.Round(point.Y / tolerance));
        if (seen.Add(key))
          kept.Add(point);
      }

      return kept;
    }

    public static List<FillPoint> Clean(IReadOnlyList<FillPoint> points, double tolerance)
    {
      Validate(points);
      ValidateTolerance(tolerance);
      var kept = new List<FillPoint>(points.Count);

      // Each point is compared with the last kept point, not the previous input point, so a run of
      // small steps collapses until it drifts more than tolerance from the kept one.
      for (var i = 0; i < points.Count; i++)
        if (kept.Count == 0 || !Coincide(kept[kept.Count - 1], points[i], tolerance))
          kept.Add(points[i]);
      // Trailing points within tolerance of the first are then dropped, which removes a repeated
      // closing vertex: [A, B, C, A] becomes [A, B, C]. The loop never removes the first point.
      while (kept.Count > 1 && Coincide(kept[0], kept[kept.Count - 1], tolerance))
        kept.RemoveAt(kept.Count - 1);

      return kept;
    }

    public static bool IsClosedByGeometry(IReadOnlyList<FillPoint> points, double relTol)
    {
      Validate(points);
      ValidateTolerance(relTol);
      if (points.Count < 2)
        return false;

      var minX = points[0].X;
      var maxX = minX;
      var minY = points[0].Y;
      var maxY = minY;
      for (var i = 1; i < points.Count; i++)
      {
        minX = Math.Min(minX, points[i].X);
        maxX = Math.Max(maxX, points[i].X);
        minY = Math.Min(minY, points[i].Y);
        maxY = Math.Max(maxY, points[i].Y);
      }

      // Tolerance scales with the bounding-box diagonal: points spanning 30 by 40 give a diagonal
      // of 50, so relTol 0.01 requires the ends to be within 0.5.
      return Coincide(points[0], points[points.Count - 1], relTol * Length(maxX - minX, maxY - minY));
    }

    // Andrew's monotone chain; collinear hull vertices are removed.
    public static List<FillPoint> ConvexHull(IReadOnlyList<FillPoint> points)
    {
      Validate(points);
      // The first slots hold the sorted unique points and the hull is built after them in the same
      // list; checked makes a huge count throw OverflowException.
      var sorted = new List<FillPoint>(checked(points.Count * 3));
      for (var i = 0; i < points.Count; i++)
        sorted.Add(points[i]);
      sorted.Sort(PointOrder);
      var unique = 0;
      for (var i = 0; i < points.Count; i++)
        if (unique == 0 || ComparePoints(sorted[unique - 1], sorted[i]) != 0)
          sorted[unique++] = sorted[i];
      sorted.RemoveRange(unique, sorted.Count - unique);

      // A hull drawn from fewer than three points is not a region.
      if (unique < 3)
      {
        sorted.Clear();
        return sorted;
      }

      for (var i = 0; i < unique; i++)
      {
        var point = sorted[i];
        // Entries at index unique and above form the stack. A cross product of zero or less pops a
        // right turn or a collinear point, so the lower chain turns only left.
        while (sorted.Count >= unique + 2 &&
          Cross(sorted[sorted.Count - 2], sorted[sorted.Count - 1], point) <= 0)
          sorted.RemoveAt(sorted.Count - 1);
        sorted.Add(point);
      }
      var lowerSize = sorted.Count;
      for (var i = unique - 2; i >= 0; i--)
      {
        var point = sorted[i];
        while (sorted.Count > lowerSize &&
          Cross(sorted[sorted.Count - 2], sorted[sorted.Count - 1], point) <= 0)
          sorted.RemoveAt(sorted.Count - 1);
        sorted.Add(point);
      }
      // The last point repeats the first. Removing it and then the sorted prefix leaves a
      // counterclockwise hull starting at the lowest-X point. Collinear input such as (0,0),
      // (1,0), (2,0) ends as two points and is cleared.
      sorted.RemoveAt(sorted.Count - 1);
      sorted.RemoveRange(0, unique);
      if (sorted.Count < 3)
        sorted.Clear();

      return sorted;
    }

    // When the convex hull has no area, return a band of half-width 0.5 around the farthest pair of positions.
    public static List<FillPoint> KeepOutFromPositions(IReadOnlyList<FillPoint> points)
    {
      var hull = ConvexHull(points);
      if (hull.Count >= 3 || points.Count < 2)
        return hull;

      var minX = points[0].X;
      var maxX = minX;
      var minY = points[0].Y;
      var maxY = minY;
      for (var i = 1; i < points.Count; i++)
      {
        minX = Math.Min(minX, points[i].X);
        maxX = Math.Max(maxX, points[i].X);
        minY = Math.Min(minY, points[i].Y);
        maxY = Math.Max(maxY, points[i].Y);
      }
      var distinct = Distinct(points, 1e-6 * Length(maxX - minX, maxY - minY));
      // The farthest-pair scan is O(n^2). A caller with too many vertices gets
      // the hull above instead of a stall.
      if (distinct.Count > 4096)
        return hull;
      FillPoint a, b;
      if (!FarthestPair(distinct, out a, out b))
        return hull;

      // For positions (0,0), (5,0), (10,0) the band is (0,-0.5), (10,-0.5), (10,0.5), (0,0.5), in
      // input units.
      return SegmentBand(a, b, 0.5);
    }

    public static List<FillPoint> SegmentBand(FillPoint a, FillPoint b, double halfWidth)
    {
      Validate(new[] { a, b });
      if (halfWidth <= 0 || double.IsNaN(halfWidth) || double.IsInfinity(halfWidth))
        throw new ArgumentException("Half-width must be finite and positive.", nameof(halfWidth));

      var dx = b.X - a.X;
      var dy = b.Y - a.Y;
      var length = Length(dx, dy);
      if (length == 0)
        throw new ArgumentException("Segment endpoints must be distinct.", nameof(b));

      // (-dy, dx) is the left normal of a to b scaled to halfWidth, so the four corners run
      // counterclockwise.
      var nx = -dy / length * halfWidth;
      var ny = dx / length * halfWidth;
      return new List<FillPoint>
      {
        new FillPoint(a.X - nx, a.Y - ny),
        new FillPoint(b.X - nx, b.Y - ny),
        new FillPoint(b.X + nx, b.Y + ny),
        new FillPoint(a.X + nx, a.Y + ny),
      };
    }

    public static bool FarthestPair(IReadOnlyList<FillPoint> points, out FillPoint a, out FillPoint b)
    {
      if (points == null)
        throw new ArgumentNullException(nameof(points));
      if (points.Count > 4096)
        throw new ArgumentException("Farthest-pair input must not exceed 4096 points.", nameof(points));
      Validate(points);
      a = default(FillPoint);
      b = default(FillPoint);
      if (points.Count < 2)
        return false;

      var minX = points[0].X;
      var maxX = minX;
      var minY = points[0].Y;
      var maxY = minY;
      var maxD2 = 0.0;
      for (var i = 0; i < points.Count; i++)
      {
        minX = Math.Min(minX, points[i].X);
        maxX = Math.Max(maxX, points[i].X);
        minY = Math.Min(minY, points[i].Y);
        maxY = Math.Max(maxY, points[i].Y);
        for (var j = i + 1; j < points.Count; j++)
        {
          var distance = Length(points[j].X - points[i].X, points[j].Y - points[i].Y);
          if (distance > maxD2)
          {
            maxD2 = distance;
            a = points[i];
            b = points[j];
          }
        }
      }

      // When all points coincide no pair beats 0, so a and b stay default and the result is false.
      return maxD2 > 1e-9 * Length(maxX - minX, maxY - minY);
    }

    private static readonly Comparison<FillPoint> PointOrder = ComparePoints;

    // Lexicographic X then Y.
    private static int ComparePoints(FillPoint a, FillPoint b)
    {
      var x = a.X.CompareTo(b.X);
      return x == 0 ? a.Y.CompareTo(b.Y) : x;
    }

    private static double Cross(FillPoint a, FillPoint b, FillPoint c)
    {
      return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
    }

    private static bool Coincide(FillPoint a, FillPoint b, double tolerance)
    {
      return Length(a.X - b.X, a.Y - b.Y) <= tolerance;
    }

    private static double Length(double x, double y)
    {
      x = Math.Abs(x);
      y = Math.Abs(y);
      var max = Math.Max(x, y);
      if (max == 0)
        return 0;
      // Dividing by the larger component before squaring avoids overflow: for x = y = 1e200 the
      // direct x*x is infinite, while this gives about 1.414e200.
      return max * Math.Sqrt(x / max * (x / max) + y / max * (y / max));
    }

    private static void Validate(IReadOnlyList<FillPoint> points)
    {
      if (points == null)
        throw new ArgumentNullException(nameof(points));
      for (var i = 0; i < points.Count; i++)
        if (double.IsNaN(points[i].X) || double.IsInfinity(points[i].X) ||
          double.IsNaN(points[i].Y) || double.IsInfinity(points[i].Y))
          throw new ArgumentException("Outline coordinates must be finite.", nameof(points));
    }

    private static void ValidateTolerance(double tolerance)
    {
      if (tolerance < 0 || double.IsNaN(tolerance) || double.IsInfinity(tolerance))
        throw new ArgumentException("Tolerance must be finite and non-negative.", nameof(tolerance));
    }
  }
}
