using System.Collections.Generic;
using Test1.DrawingCommands.DataContext;

namespace ObteVio
{
    /// <summary>A point on a PDF page (PDF units, y up).</summary>
    public struct PdfXY
    {
        public double X;
        public double Y;
        public PdfXY(double x, double y) { X = x; Y = y; }
    }

    /// <summary>One module rectangle of a SolarEdge layout page: centre, size and its row.</summary>
    public class SolarEdgePanel
    {
        public int Id { get; set; }
        public double Cx { get; set; }
        public double Cy { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        /// <summary>Row of the panel within its array (panels whose centres share a height).</summary>
        public int Row { get; set; }
        /// <summary>Index of the array (group of touching panels) the panel belongs to.</summary>
        public int GridIndex { get; set; }
    }

    /// <summary>One power optimizer: centre, the label printed on it ("2.3" marks the first
    /// optimizer of inverter 2's string 3; "" when none) and the panels it serves (one or two).</summary>
    public class SolarEdgeOptimizer
    {
        public int Id { get; set; }
        public double Cx { get; set; }
        public double Cy { get; set; }
        public string Label { get; set; } = "";
        public List<int> PanelIds { get; set; } = new List<int>();
    }

    /// <summary>A straight wire stroke between two points.</summary>
    public class LineSegment
    {
        public PdfXY Start { get; set; }
        public PdfXY End { get; set; }
        public RgbColor StrokeColor { get; set; }

        public double LengthSquared
        {
            get
            {
                double dx = End.X - Start.X, dy = End.Y - Start.Y;
                return dx * dx + dy * dy;
            }
        }
    }

    /// <summary>A curved wire stroke; only its ends matter for connectivity, and its length is
    /// measured between them.</summary>
    public class BezierCurve : LineSegment
    {
        public PdfXY Control1 { get; set; }
        public PdfXY Control2 { get; set; }
    }
}
