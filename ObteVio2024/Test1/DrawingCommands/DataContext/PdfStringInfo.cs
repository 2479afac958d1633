using System;
using System.Collections.Generic;

namespace Test1.DrawingCommands.DataContext
{
    /// <summary>
    /// One string read from a SolarEdge stringing report: the inverter and input it lands on
    /// (label "2.3" is inverter 2, input 3), its place in the continuous numbering across all
    /// inverters, and the panel sequence numbers it covers.
    /// </summary>
    public class PdfStringInfo
    {
        public int InverterId { get; set; }
        public int StringInputNumber { get; set; }
        /// <summary>1-based number across every inverter's strings; 0 until numbered.</summary>
        public int ContinuousNumber { get; set; }
        public string Label { get; set; }
        public List<int> PanelSeqs { get; set; } = new List<int>();
    }

    /// <summary>A PDF colour, each channel from 0 to 1.</summary>
    public class RgbColor
    {
        public double R { get; set; }
        public double G { get; set; }
        public double B { get; set; }

        public RgbColor() { }

        public RgbColor(double r, double g, double b)
        {
            R = r;
            G = g;
            B = b;
        }

        /// <summary>
        /// True for a clearly coloured stroke (HSV saturation of at least 0.25 and not near
        /// black); greys, black and white are outlines and text, not wiring.
        /// </summary>
        public bool IsSaturated()
        {
            double max = Math.Max(R, Math.Max(G, B));
            double min = Math.Min(R, Math.Min(G, B));
            return max >= 0.15 && (max - min) / max >= 0.25;
        }

        public override bool Equals(object obj) =>
            obj is RgbColor c && Math.Abs(c.R - R) < 1e-3 && Math.Abs(c.G - G) < 1e-3 && Math.Abs(c.B - B) < 1e-3;

        public override int GetHashCode() =>
            ((int)Math.Round(R * 255) << 16) | ((int)Math.Round(G * 255) << 8) | (int)Math.Round(B * 255);
    }
}
