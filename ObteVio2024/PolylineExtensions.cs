/*
 * Geometry helpers on AutoCAD polylines that decide whether a boundary is a rectangle and test
 * points against a boundary. DedupedLineSegments is the shared front end: it welds near-duplicate
 * vertices and merges collinear runs into sides. IsRectangular checks those sides exactly, while
 * IsNearRectangular hands their start corners to NearRectangle.TryFit. PointIsInside converts
 * vertices to UV points and runs PointInPoly's quadrant winding test. ExpandOut offsets a polyline
 * both ways and keeps the larger-area result.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio;

public static class PolylineExtensions
{
    /// <summary>
    /// Returns true only when there are three or more vertices and the first and last vertex
    /// compare equal under vClose with the given tolerance. Any exception while reading vertices
    /// gives false, so unreadable geometry counts as open.
    /// </summary>
    public static bool StartAndEndAreTheSame(this Autodesk.AutoCAD.DatabaseServices.Polyline polyline, double tolerance)
    {
        try
        {
            int numVertices = polyline.NumberOfVertices;
            if (numVertices < 3)
                return false;

            Point2d firstVertex = polyline.GetPoint2dAt(0);
            Point2d lastVertex = polyline.GetPoint2dAt(numVertices - 1);
            if (firstVertex.vClose(lastVertex, tolerance))
                return true;
        }
        catch
        {
            return false;
        }
        return false;
    }

    public static bool IsRectangular(this Autodesk.AutoCAD.DatabaseServices.Polyline pline)
    {
        try
        {
            var areVectorsParallel = new Tolerance(0.001, 0.001);

            // The closing segment of a closed polyline sits at the last vertex index, which
            // DedupedLineSegments does not scan for arcs, so it is checked here.
            if (pline.Closed && pline.NumberOfVertices > 0 && pline.GetSegmentType(pline.NumberOfVertices - 1) == SegmentType.Arc)
                return false;

            var sides = DedupedLineSegments(pline);
            // Exactly four merged sides are required. A rectangle drawn with an extra midpoint on
            // one edge still passes, because the collinear pieces were merged.
            if (sides is null || sides.Count != 4)
                return false;

            var side1 = sides[0];
            var side2 = sides[1];
            var side3 = sides[2];
            var side4 = sides[3];
            if (side1 == null || side2 == null || side3 == null || side4 == null)
                return false;

            // Opposite sides must have equal length
            if (!side1.Length.vClose(side3.Length, 0.001) || !side2.Length.vClose(side4.Length, 0.001))
                return false;

            // Opposite sides parallel, neighbouring sides perpendicular
            if (!side1.IsParallelTo(side3, areVectorsParallel) || !side2.IsParallelTo(side4, areVectorsParallel))
                return false;

            if (!side1.IsPerpendicularTo(side2, areVectorsParallel) || !side3.IsPerpendicularTo(side4, areVectorsParallel))
                return false;
        }
        catch
        {
            // Any geometry exception is treated as "not rectangular" rather than passed to the
            // caller.
            return false;
        }

        return true;

    }

    /// <summary>
    /// Every failure path leaves a reason string. The reason starts as the open-boundary message,
    /// so the returns for null or open input carry that message. On success, fit holds
    /// NearRectangle's centre, width, height and angle.
    /// </summary>
    public static bool IsNearRectangular(this Autodesk.AutoCAD.DatabaseServices.Polyline pline, out NearRectangleFit fit, out string reason)
    {
        fit = null;
        reason = "closed boundary rule: polyline is null or open";

        if (pline is null)
            return false;

        try
        {
            // An open polyline still qualifies when its ends meet within the EqualPoint precision.
            if (!pline.Closed && !pline.StartAndEndAreTheSame(GeometryTolerances.Precision.EqualPoint))
                return false;

            if (pline.Closed && pline.NumberOfVertices > 0 && pline.GetSegmentType(pline.NumberOfVertices - 1) == SegmentType.Arc)
            {
                reason = "straight side rule: closing segment is an arc";
                return false;
            }

            var sides = DedupedLineSegments(pline);
            if (sides is null)
            {
                reason = "straight side rule: missing corners or arc segments";
                return false;
            }

            // Only the start point of each merged side is passed, so the fitter sees the corner
            // list. The side and angle tolerances are NearRectangle's module defaults.
            return NearRectangle.TryFit(
                sides.Select(s => s.StartPoint.X).ToArray(),
                sides.Select(s => s.StartPoint.Y).ToArray(),
                NearRectangle.ModuleSideTolerance,
                NearRectangle.ModuleAngleTolDeg,
                out fit,
                out reason);
        }
        catch (System.Exception ex)
        {
            reason = "boundary rule: " + ex.Message;
            return false;
        }
    }



    /// <summary>
    /// Uses the stored vertices as they are, with no welding and no added closing vertex;
    /// PointInPoly wraps from the last vertex back to the first itself. Arc bulges are ignored, so
    /// only the chord polygon is tested. A polyline with no vertices returns false. PointInPoly
    /// reports inside when the quadrant steps sum to +4 or -4, which is one full turn around the
    /// point.
    /// </summary>
    public static bool PointIsInside(this Autodesk.AutoCAD.DatabaseServices.Polyline a, Point2d p1)
    {
        var inside = false;

        List<Point2d> points = new List<Point2d>();
        for (var i = 0; i < a.NumberOfVertices; i++)
        {
            points.Add(a.GetPoint2dAt(i));
        }

        if (points.Count > 0)
        {
            PointInPoly pip = new PointInPoly();

            var uvs = new List<UV>();
            foreach (var point in points)
            {
                uvs.Add(TOUV(point));
            }

            if (uvs.Count > 0)
                inside = pip.PolygonContains(uvs, TOUV(p1));
        }

        return inside;
    }

    /// <summary>
    /// A null or empty vertex list returns false without running the test.
    /// </summary>
    public static bool PointIsInside(this IReadOnlyList<Point2d> verts, Point2d p1)
    {
        if (verts is null || verts.Count == 0) return false;

        var uvs = new List<UV>(verts.Count);
        for (int i = 0; i < verts.Count; i++)
            uvs.Add(verts[i].TOUV());

        var pip = new PointInPoly();
        return pip.PolygonContains(uvs, p1.TOUV());
    }

    public static UV TOUV(this Point2d point)
    {
        return new UV(point.X, point.Y);
    }

    /// <summary>
    /// Welds plugin-style duplicate corners, then merges collinear straight edges.
    /// A rectangle authored as 0,0→4,0→4,2→0,2→0,2 is the same geometry as
    /// 0,0→4,0→4,2→0,2; auto-generated roof footprints especially like this.
    /// </summary>
    public static List<LineSegment2d> DedupedLineSegments(this Autodesk.AutoCAD.DatabaseServices.Polyline polyline, double vertexTol = 0.01)
    {
        var vertexCount = polyline.NumberOfVertices;
        if (vertexCount < 3)
            return null;

        // Any arc makes the boundary not straight, so null is returned. The last index is skipped
        // because on a closed polyline it is the closing segment, which callers check on their
        // own.
        for (var i = 0; i < vertexCount - 1; i++)
            if (polyline.GetSegmentType(i) == SegmentType.Arc)
                return null;

        var verts = new List<Point2d>();
        verts.Add(polyline.GetPoint2dAt(0));
        for (var i = 1; i < vertexCount; i++)
        {
            var v = polyline.GetPoint2dAt(i);
            var last = verts[verts.Count - 1];
            // A vertex is kept only if it lies farther than vertexTol from the last kept vertex,
            // so a repeated 0,2 → 0,2 collapses to one point.
            if (v.GetDistanceTo(last) > vertexTol)
                verts.Add(v);
        }
        // A last vertex that returns to the first is dropped, so a drawn closing vertex plus the
        // closing edge added below do not give a zero-length side.
        if (verts.Count > 1 && verts[verts.Count - 1].GetDistanceTo(verts[0]) <= vertexTol)
            verts.RemoveAt(verts.Count - 1);
        if (verts.Count < 3)
            return null;

        var segments = new List<LineSegment2d>();
        for (var i = 0; i < verts.Count - 1; i++)
            segments.Add(new LineSegment2d(verts[i], verts[i + 1]));
        // The closing edge is added for closed polylines or ones whose ends meet; an open chain
        // with unmatched ends stays open.
        if (polyline.Closed || StartAndEndAreTheSame(polyline, vertexTol))
            segments.Add(new LineSegment2d(verts[verts.Count - 1], verts[0]));

        segments = MergeCollinearSegments(segments);
        return segments;
    }

    /// <summary>
    /// Grows a run while the next segment is parallel and starts within 0.01 of the run's end. For
    /// example, 0,0→2,0 followed by 2,0→4,0 becomes 0,0→4,0. Null input and lists of two or fewer
    /// segments are returned unchanged.
    /// </summary>
    internal static List<LineSegment2d> MergeCollinearSegments(List<LineSegment2d> segments)
    {
        if (segments is null || segments.Count <= 2)
            return segments;

        var areVectorsParallel = new Tolerance(0.001, 0.001);
        var merged = new List<LineSegment2d>();
        var run = segments[0];
        for (var i = 1; i < segments.Count; i++)
        {
            var next = segments[i];
            if (run.IsParallelTo(next, areVectorsParallel)
                && run.EndPoint.GetDistanceTo(next.StartPoint) < 0.01)
            {
                run = new LineSegment2d(run.StartPoint, next.EndPoint);
            }
            else
            {
                merged.Add(run);
                run = next;
            }
        }
        merged.Add(run);

        // The list is circular. When the last run is parallel to the first and ends where the
        // first starts, it is folded into the first. Without this step, a rectangle whose vertices
        // start mid-edge at 2,0 would count that edge as two sides.
        if (merged.Count > 1
            && merged[merged.Count - 1].IsParallelTo(merged[0], areVectorsParallel)
            && merged[merged.Count - 1].EndPoint.GetDistanceTo(merged[0].StartPoint) < 0.01)
        {
            var first = merged[0];
            var last = merged[merged.Count - 1];
            merged[0] = new LineSegment2d(last.StartPoint, first.EndPoint);
            merged.RemoveAt(merged.Count - 1);
        }

        return merged;
    }

    /// <summary>
    /// Unlike DedupedLineSegments, this keeps every vertex, including duplicates, and adds the
    /// closing edge only when Closed is set. An arc among the non-closing segments returns null.
    /// </summary>
    public static List<LineSegment2d> LineSegments(this Autodesk.AutoCAD.DatabaseServices.Polyline polyline)
    {
        List<LineSegment2d> segments = new List<LineSegment2d>();

        int numVertices = polyline.NumberOfVertices;
        for (int i = 0; i < numVertices - 1; i++)
        {
            if (polyline.GetSegmentType(i) == SegmentType.Arc)
                return null;

            Point2d p1 = polyline.GetPoint2dAt(i);
            Point2d p2 = polyline.GetPoint2dAt(i + 1);
            segments.Add(new LineSegment2d(p1, p2));
        }

        if (polyline.Closed)
        {
            Point2d lastVertex = polyline.GetPoint2dAt(numVertices - 1);
            Point2d firstVertex = polyline.GetPoint2dAt(0);
            segments.Add(new LineSegment2d(lastVertex, firstVertex));
        }

        return segments;
    }

    /// <summary>
    /// Offsets in both directions, because which sign grows the curve depends on its winding, and
    /// keeps the result with the larger area. The losing offset results are disposed. A zero or
    /// negative offset returns the input polyline itself.
    /// </summary>
    public static Polyline ExpandOut(this Polyline pline, double offset)
    {
        Polyline newpolyline = null;

        if (offset > 0)
        {
            var outer = pline.GetOffsetCurves(offset);
            var inner = pline.GetOffsetCurves(-offset);

            if (outer is not null && outer.Count > 0 && inner is not null && inner.Count > 0)
            {
                // Both returned results choose the larger area:
                var outerPl = outer[0] as Polyline;
                var innerPl = inner[0] as Polyline;

                if (outerPl is not null && innerPl is not null)
                {
                    if (outerPl.Area > innerPl.Area)
                    {
                        newpolyline = outerPl;
                        foreach (DBObject ent in inner) ent.Dispose();
                    }
                    else
                    {
                        newpolyline = innerPl;
                        foreach (DBObject ent in outer) ent.Dispose();
                    }
                }
            }
            else if (outer is not null && outer.Count > 0)
            {
                // Only the “outer” succeeded; use that:
                var outerPl = outer[0] as Polyline;
                if (outerPl is not null)
                {
                    newpolyline = outerPl;
                }
                // Dispose any inner results:
                foreach (DBObject ent in inner) ent.Dispose();
            }
            else if (inner is not null && inner.Count > 0)
            {
                // Only the “inner” succeeded; use that:
                var innerPl = inner[0] as Polyline;
                if (innerPl is not null)
                {
                    newpolyline = innerPl;
                }
                // Dispose the outer result (if anything came back):
                foreach (DBObject ent in outer) ent.Dispose();
            }
        }
        else
        {
            newpolyline = pline;
        }

        return newpolyline;
    }
}
