/*
 * Plan checks the request, rotates every region and keep-out into the module frame, and walks each
 * region's candidate grid row by row. A candidate is rejected for lying outside the region, then
 * for being closer than EdgeSetback to its boundary, then for touching or nearing a keep-out. Each
 * rejection is counted once in RoofFillResult. Accepted candidates become FilledModule entries
 * rotated back to input coordinates. Polygon, Box and the distance helpers do every test in the
 * rotated frame.
 */
using System;
using System.Collections.Generic;

namespace ObteVio
{
  public struct FillPoint
  {
    public double X;
    public double Y;
    public FillPoint(double x, double y) { X = x; Y = y; }
  }

  // Pure IEEE-754 binary64 rectangular placement core for roof regions.
  // Rotate the problem by -angle, generate an exact grid from the rotated bounding
  // box, reject candidates by deterministic polygon tests, then rotate only the
  // centre and four corners. Callers own geometric unit conversion.
  public sealed class RoofFillRequest
  {
    public IReadOnlyList<IReadOnlyList<FillPoint>> Regions;
    public IReadOnlyList<IReadOnlyList<FillPoint>> KeepOuts;
    /// <summary>
    /// When true, ModuleLong runs along the rotated X axis and ModuleShort along Y; false swaps
    /// them.
    /// </summary>
    public bool Landscape = true;
    /// <summary>
    /// Pitches are the steps between module lower-left corners and must be at least the module size
    /// on their axis. Setback and clearance must be non-negative.
    /// </summary>
    public double ModuleLong, ModuleShort, ColumnPitch, RowPitch, AngleRad, EdgeSetback, KeepOutClearance;
    public int MaxModules = 200000;
  }

  public sealed class FilledModule
  {
    public double CentreX, CentreY, AngleRad;
    public FillPoint[] Corners;
    public int Region, Row, Column;
  }

  public sealed class RoofFillResult
  {
    public List<FilledModule> Modules = new List<FilledModule>();
    public int RejectedOutside, RejectedSetback, RejectedKeepOut;
  }

  public static class RoofFillPlanner
  {
    /// <summary>
    /// An absolute tolerance in input units, not scaled to the roof size.
    /// </summary>
    private const double Epsilon = 1e-8;

    public static RoofFillResult Plan(RoofFillRequest request)
    {
      if (request == null) throw new ArgumentException("Request is required.", "request");
      if (request.Regions == null) throw new ArgumentException("Regions are required.", "Regions");
      Require(Finite(request.ModuleShort) && request.ModuleShort > 0, "ModuleShort");
      Require(Finite(request.ModuleLong) && request.ModuleLong >= request.ModuleShort, "ModuleLong");
      var width = request.Landscape ? request.ModuleLong : request.ModuleShort;
      var height = request.Landscape ? request.ModuleShort : request.ModuleLong;
      Require(Finite(request.ColumnPitch) && request.ColumnPitch >= width, "ColumnPitch");
      Require(Finite(request.RowPitch) && request.RowPitch >= height, "RowPitch");
      Require(Finite(request.AngleRad), "AngleRad");
      Require(Finite(request.EdgeSetback) && request.EdgeSetback >= 0, "EdgeSetback");
      Require(Finite(request.KeepOutClearance) && request.KeepOutClearance >= 0, "KeepOutClearance");
      Require(request.MaxModules >= 1, "MaxModules");

      var cos = Math.Cos(request.AngleRad);
      var sin = Math.Sin(request.AngleRad);
      // Passing -sin rotates by -AngleRad, and Rotate with +sin later undoes it. With AngleRad =
      // π/2, (0,1) maps to (1,0) and back.
      var regions = Prepare(request.Regions, cos, -sin, "Regions");
      var keepOuts = Prepare(request.KeepOuts, cos, -sin, "KeepOuts");
      var result = new RoofFillResult();
      // Held as long so that 50 × MaxModules cannot overflow int.
      var limit = 50L * request.MaxModules;

      for (var r = 0; r < regions.Length; r++)
      {
        var region = regions[r];
        var left = region.Bounds.Left + request.EdgeSetback;
        var bottom = region.Bounds.Bottom + request.EdgeSetback;
        // The far side is not reduced by the setback here; the BoundaryDistance test enforces it.
        // Right minus left 10, width 2 and pitch 2.5 give floor(8 / 2.5) + 1 = 4 columns.
        var columns = GridCount(region.Bounds.Right - left - width, request.ColumnPitch);
        var rows = GridCount(region.Bounds.Top - bottom - height, request.RowPitch);
        if (columns == 0 || rows == 0) continue;
        // The counts are doubles, so the product is checked before any int cast can overflow.
        if (!Finite(columns) || !Finite(rows) || columns > int.MaxValue || rows > int.MaxValue ||
          columns * rows > limit)
          throw new InvalidOperationException("Region candidate count exceeds 50 x MaxModules.");

        for (var row = 0; row < (int)rows; row++)
          for (var column = 0; column < (int)columns; column++)
          {
            var x = left + column * request.ColumnPitch;
            var y = bottom + row * request.RowPitch;
            var box = new Box { Left = x, Bottom = y, Right = x + width, Top = y + height };
            if (!Inside(box, region.Points)) { result.RejectedOutside++; continue; }
            // The setback is the shortest distance between any box edge and any region edge, so it
            // covers concave notches too. A module exactly at the setback passes.
            if (request.EdgeSetback > 0 && BoundaryDistance(box, region.Points) + Epsilon < request.EdgeSetback)
            { result.RejectedSetback++; continue; }

            var excluded = false;
            foreach (var keepOut in keepOuts)
            {
              var clearance = request.KeepOutClearance;
              if (box.Right + clearance + Epsilon < keepOut.Bounds.Left ||
                box.Left - clearance - Epsilon > keepOut.Bounds.Right ||
                box.Top + clearance + Epsilon < keepOut.Bounds.Bottom ||
                box.Bottom - clearance - Epsilon > keepOut.Bounds.Top) continue;
              // Here a distance equal to the clearance excludes, unlike the setback. With zero
              // clearance, merely touching a keep-out edge excludes.
              if (Overlaps(box, keepOut.Points) || BoundaryDistance(box, keepOut.Points) <= clearance + Epsilon)
              { excluded = true; break; }
            }
            if (excluded) { result.RejectedKeepOut++; continue; }
            // The check runs before adding, so exactly MaxModules accepted modules are allowed and
            // the next one throws.
            if (result.Modules.Count >= request.MaxModules)
              throw new InvalidOperationException("Accepted count exceeds MaxModules.");

            var centre = Rotate(new FillPoint(x + width / 2, y + height / 2), cos, sin);
            var corners = new FillPoint[4];
            // Corners follow Box.Corner order: lower-left, lower-right, upper-right, upper-left in
            // the rotated frame, which is counterclockwise.
            for (var i = 0; i < 4; i++) corners[i] = Rotate(box.Corner(i), cos, sin);
            result.Modules.Add(new FilledModule
            {
              CentreX = centre.X, CentreY = centre.Y, AngleRad = request.AngleRad,
              Region = r, Row = row, Column = column, Corners = corners
            });
          }
      }

      return result;
    }

    private static double GridCount(double available, double pitch)
    {
      // An available length below −Epsilon yields 0. Epsilon lets a length that is an exact
      // multiple of pitch, less rounding error, still count its last slot.
      return available < -Epsilon ? 0 : Math.Floor((available + Epsilon) / pitch) + 1;
    }

    private struct Box
    {
      public double Left, Bottom, Right, Top;
      public FillPoint Corner(int i) { return new FillPoint(i == 0 || i == 3 ? Left : Right, i < 2 ? Bottom : Top); }
      public bool Contains(FillPoint p)
      {
        return p.X >= Left - Epsilon && p.X <= Right + Epsilon &&
          p.Y >= Bottom - Epsilon && p.Y <= Top + Epsilon;
      }
    }

    private sealed class Polygon
    {
      public FillPoint[] Points;
      public Box Bounds;
    }

    private static Polygon[] Prepare(IReadOnlyList<IReadOnlyList<FillPoint>> input, double cos, double sin, string field)
    {
      // A null list yields no polygons, so KeepOuts may be null; Regions was checked earlier.
      var result = new Polygon[input == null ? 0 : input.Count];
      for (var r = 0; r < result.Length; r++)
      {
        var source = input[r];
        Require(source != null && source.Count >= 3, field);
        var points = new FillPoint[source.Count];
        var box = new Box { Left = double.PositiveInfinity, Bottom = double.PositiveInfinity,
          Right = double.NegativeInfinity, Top = double.NegativeInfinity };
        var area = 0.0;
        for (var i = 0; i < source.Count; i++)
        {
          Require(Finite(source[i].X) && Finite(source[i].Y), field);
          var p = Rotate(source[i], cos, sin);
          Require(Finite(p.X) && Finite(p.Y), field);
          points[i] = p;
          box.Left = Math.Min(box.Left, p.X); box.Right = Math.Max(box.Right, p.X);
          box.Bottom = Math.Min(box.Bottom, p.Y); box.Top = Math.Max(box.Top, p.Y);
        }
        // The fan of cross products sums to twice the signed area. Zero-area input such as
        // collinear points is rejected, and either winding is accepted.
        for (var i = 1; i + 1 < points.Length; i++) area += Cross(points[0], points[i], points[i + 1]);
        Require(Finite(area) && area != 0, field);
        result[r] = new Polygon { Points = points, Bounds = box };
      }
      return result;
    }

    /// <summary>
    /// All four corners must lie in or on the polygon, and no polygon edge may pass through the box
    /// interior, which catches a notch reaching in between the corners.
    /// </summary>
    private static bool Inside(Box box, FillPoint[] polygon)
    {
      for (var i = 0; i < 4; i++) if (!PointInside(box.Corner(i), polygon)) return false;
      for (var i = 0; i < polygon.Length; i++)
        if (EntersInterior(polygon[i], polygon[(i + 1) % polygon.Length], box)) return false;
      return true;
    }

    /// <summary>
    /// The edge is clipped to the box and the midpoint of the clipped part is tested. For edge
    /// (0,0)–(4,0) and box x 1..3, y 0..2, the midpoint (2,0) lies on the side, so the edge does
    /// not enter.
    /// </summary>
    private static bool EntersInterior(FillPoint a, FillPoint b, Box box)
    {
      var low = 0.0; var high = 1.0;
      if (!Clip(a.X, b.X - a.X, box.Left, box.Right, ref low, ref high) ||
        !Clip(a.Y, b.Y - a.Y, box.Bottom, box.Top, ref low, ref high)) return false;
      var mid = (low + high) / 2;
      var x = a.X + mid * (b.X - a.X);
      var y = a.Y + mid * (b.Y - a.Y);
      return x > box.Left + Epsilon && x < box.Right - Epsilon &&
        y > box.Bottom + Epsilon && y < box.Top - Epsilon;
    }

    private static bool Clip(double origin, double delta, double min, double max, ref double low, ref double high)
    {
      if (delta == 0) return origin >= min && origin <= max;
      var t0 = (min - origin) / delta;
      var t1 = (max - origin) / delta;
      low = Math.Max(low, Math.Min(t0, t1));
      high = Math.Min(high, Math.Max(t0, t1));
      return low <= high;
    }

    private static bool Overlaps(Box box, FillPoint[] polygon)
    {
      // Covers the box inside the polygon, the polygon inside the box, and crossing or touching
      // edges.
      for (var i = 0; i < 4; i++) if (PointInside(box.Corner(i), polygon)) return true;
      foreach (var point in polygon) if (box.Contains(point)) return true;
      return BoundaryDistance(box, polygon) <= Epsilon;
    }

    private static bool PointInside(FillPoint p, FillPoint[] polygon)
    {
      var inside = false;
      var previous = polygon.Length - 1;
      for (var i = 0; i < polygon.Length; previous = i++)
      {
        var a = polygon[previous];
        var b = polygon[i];
        if (PointDistance(p, a, b) <= Epsilon) return true;
        // Even-odd ray cast towards +X, where a point within Epsilon of an edge counts as inside.
        // Horizontal edges never pass the Y test, so the division never sees b.Y equal to a.Y.
        if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < a.X + (p.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y))
          inside = !inside;
      }
      return inside;
    }

    private static double BoundaryDistance(Box box, FillPoint[] polygon)
    {
      var distance = double.PositiveInfinity;
      for (var i = 0; i < polygon.Length; i++)
        for (var j = 0; j < 4; j++)
          distance = Math.Min(distance, SegmentDistance(polygon[i], polygon[(i + 1) % polygon.Length],
            box.Corner(j), box.Corner((j + 1) % 4)));
      return distance;
    }

    private static double SegmentDistance(FillPoint a, FillPoint b, FillPoint c, FillPoint d)
    {
      var ab = Cross(a, b, c);
      var abd = Cross(a, b, d);
      var cd = Cross(c, d, a);
      var cdb = Cross(c, d, b);
      // Strict sign changes mean a proper crossing with distance 0. Otherwise the smallest
      // endpoint-to-segment distance is the distance, and touching cases give 0 there.
      if (((ab < 0 && abd > 0) || (ab > 0 && abd < 0)) && ((cd < 0 && cdb > 0) || (cd > 0 && cdb < 0)))
        return 0;
      return Math.Min(Math.Min(PointDistance(a, c, d), PointDistance(b, c, d)),
        Math.Min(PointDistance(c, a, b), PointDistance(d, a, b)));
    }

    private static double PointDistance(FillPoint p, FillPoint a, FillPoint b)
    {
      var dx = b.X - a.X; var dy = b.Y - a.Y;
      var length2 = dx * dx + dy * dy;
      // u is the projection of p onto the line, clamped to the segment; a zero-length segment uses
      // a.
      var u = length2 == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / length2));
      dx = p.X - (a.X + u * dx); dy = p.Y - (a.Y + u * dy);
      return Math.Sqrt(dx * dx + dy * dy);
    }

    private static double Cross(FillPoint a, FillPoint b, FillPoint c)
    {
      return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
    }

    private static FillPoint Rotate(FillPoint p, double cos, double sin)
    {
      return new FillPoint(p.X * cos - p.Y * sin, p.X * sin + p.Y * cos);
    }

    private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    private static void Require(bool valid, string field)
    {
      if (!valid) throw new ArgumentException("Invalid " + field + ".", field);
    }
  }
}
