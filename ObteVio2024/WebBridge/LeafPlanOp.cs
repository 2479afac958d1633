/*
 * Holds one parsed plan operation: its kind, its geometry, styling fields and an optional nested
 * child operation. The internal constructor stores every array as given. The public getters hand
 * out clones of the coordinate arrays, and `Points` clones each point as well. `Members` is
 * exposed through a read-only wrapper. `PointCount` totals the coordinates an operation carries,
 * including those of its child.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio.WebBridge
{
    /// <summary>Immutable parsed mutation operation; arrays are copied on read so callers cannot
    /// mutate the operation in place.</summary>
    public sealed class LeafPlanOp
    {
        public LeafPlanOpKind Kind { get; }
        public string Layer { get; }
        readonly double[] _normal;
        public double[] Normal { get { return _normal == null ? null : (double[])_normal.Clone(); } }
        public double Elevation { get; }
        readonly double[][] _points;
        public IReadOnlyList<double[]> Points
        {
            // Each inner point array is cloned as well as the outer list, so no caller can reach
            // stored coordinates.
            get { return _points == null ? null : Array.AsReadOnly(_points.Select(point => (double[])point.Clone()).ToArray()); }
        }
        readonly double[] _start;
        readonly double[] _end;
        public double[] Start { get { return _start == null ? null : (double[])_start.Clone(); } }
        public double[] End { get { return _end == null ? null : (double[])_end.Clone(); } }
        public string Handle { get; }
        public string Name { get; }
        public string Style { get; }
        public string Text { get; }
        public bool Closed { get; }
        readonly double[] _center;
        public double[] Center { get { return _center == null ? null : (double[])_center.Clone(); } }
        public double Radius { get; }
        public double StartAngle { get; }
        public double EndAngle { get; }
        public double Rotation { get; }
        readonly double[] _scale;
        public double[] Scale { get { return _scale == null ? null : (double[])_scale.Clone(); } }
        readonly double[] _dimensionLine;
        public double[] DimensionLine { get { return _dimensionLine == null ? null : (double[])_dimensionLine.Clone(); } }
        public int Color { get; }
        public string Linetype { get; }
        public int Lineweight { get; }
        readonly string[] _members;
        /// <summary>
        /// This wraps the stored array rather than copying it, so it is read-only to callers.
        /// </summary>
        public IReadOnlyList<string> Members { get { return _members == null ? null : Array.AsReadOnly(_members); } }
        public int Ordinal { get; }
        public LeafPlanOp Child { get; }
        /// <summary>
        /// Counts each entry in the points list, plus one each for start, end, center and dimension
        /// line when present, plus the child's count. For example, three points, a start and a
        /// child with a center give 5. Normal and scale are not counted.
        /// </summary>
        internal int PointCount
        {
            get
            {
                return (_points == null ? 0 : _points.Length) +
                    (_start != null ? 1 : 0) + (_end != null ? 1 : 0) + (_center != null ? 1 : 0) +
                    (_dimensionLine != null ? 1 : 0) + (Child == null ? 0 : Child.PointCount);
            }
        }

        /// <summary>
        /// Arrays are stored by reference. Immutability depends on internal callers not changing
        /// them after construction.
        /// </summary>
        internal LeafPlanOp(LeafPlanOpKind kind, string layer = null, double[] normal = null,
            double elevation = 0, double[][] points = null, double[] start = null, double[] end = null,
            string handle = null, string name = null, string style = null, string text = null,
            bool closed = false, double[] center = null, double radius = 0, double startAngle = 0,
            double endAngle = 0, double rotation = 0, double[] scale = null, double[] dimensionLine = null,
            int color = 256, string linetype = null, int lineweight = -1, string[] members = null,
            int ordinal = 0, LeafPlanOp child = null)
        {
        Kind = kind; Layer = layer; _normal = normal; Elevation = elevation; _points = points;
        _start = start; _end = end; Handle = handle; Name = name; Style = style; Text = text;
        // An Add operation is always marked closed, whatever flag is passed.
        Closed = closed || kind == LeafPlanOpKind.Add; _center = center; Radius = radius;
        StartAngle = startAngle; EndAngle = endAngle; Rotation = rotation; _scale = scale;
        _dimensionLine = dimensionLine; Color = color; Linetype = linetype; Lineweight = lineweight;
        _members = members; Ordinal = ordinal; Child = child;
        }
    }
}
