/*
 * Draws a rounded progress track split into equal segments, with an optional text label to its
 * right. The numeric properties clamp their input and repaint. OnPaint turns the completed
 * segments plus the fraction of the current one into a filled width, then draws white divider
 * lines at the segment boundaries. Sizes are given at 96 DPI and scaled with LogicalToDevice.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ObteVio.Demo.V3.Panel
{
    /// <summary>
    /// A horizontal progress bar divided into discrete equal segments.
    /// Each completed command fills one segment.
    /// </summary>
    public class SegmentedProgressBar : UserControl
    {
        private int _totalSegments = 1;
        private int _completedSegments = 0;
        private double _currentSegmentProgress = 0;  // 0.0 to 1.0 for the segment being filled
        private string _label = "";

        public int TotalSegments
        {
            get { return _totalSegments; }
            // Clamped to at least 1, so OnPaint never divides by zero.
            set { _totalSegments = Math.Max(value, 1); Invalidate(); }
        }

        public int CompletedSegments
        {
            get { return _completedSegments; }
            // Negative values become 0. Values above TotalSegments are allowed, and OnPaint caps
            // the fill at the full width.
            set { _completedSegments = Math.Max(value, 0); Invalidate(); }
        }

        public double CurrentSegmentProgress
        {
            get { return _currentSegmentProgress; }
            // Clamped to the range 0 to 1, so a value of 1.5 draws as one whole segment.
            set { _currentSegmentProgress = Math.Max(0, Math.Min(value, 1)); Invalidate(); }
        }

        public string Label
        {
            get { return _label; }
            // Null becomes empty, which also removes the space reserved for the label.
            set { _label = value ?? ""; Invalidate(); }
        }

        public SegmentedProgressBar()
        {
            Dock = DockStyle.Top;
            Height = 30;
            DoubleBuffered = true;
            // UserPaint with double buffering lets OnPaint draw every pixel into an off-screen
            // buffer, which avoids flicker on the frequent Invalidate calls.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // Example at 96 DPI with a label and a Width of 400: padding 120 and barPadding 8 give
            // a barWidth of 272. The track starts at 8 and is 264 wide, so it ends at 272, and the
            // label occupies 280 to 400.
            int padding = string.IsNullOrEmpty(_label) ? 0 : this.LogicalToDevice(120);
            int barPadding = this.LogicalToDevice(8);
            int barWidth = Width - padding - barPadding;
            int barLeft = barPadding;
            int barHeight = this.LogicalToDevice(8);
            int barTop = (Height - barHeight) / 2;
            int trackWidth = barWidth - barLeft;
            int cornerRadius = this.LogicalToDevice(4);

            // Below 20 logical pixels no bar is drawn, and the control paints only its background.
            if (trackWidth < this.LogicalToDevice(20))
                return;

            // Background track
            using (SolidBrush trackBrush = new SolidBrush(Color.FromArgb(230, 230, 230)))
            using (GraphicsPath trackPath = RoundedRect(barLeft, barTop, trackWidth, barHeight, cornerRadius))
            {
                g.FillPath(trackBrush, trackPath);
            }

            // Completed portion (filled blue)
            double totalProgress = (_completedSegments + _currentSegmentProgress) / _totalSegments;
            int filledWidth = (int)(trackWidth * Math.Min(totalProgress, 1.0));

            if (filledWidth > 0)
            {
                using (SolidBrush filledBrush = new SolidBrush(DemoPanelControl.BrandBlue))
                using (GraphicsPath filledPath = RoundedRect(barLeft, barTop, filledWidth, barHeight, cornerRadius))
                {
                    g.FillPath(filledBrush, filledPath);
                }
            }

            // Segment dividers
            if (_totalSegments > 1)
            {
                using (Pen dividerPen = new Pen(Color.White, 1.0f))
                {
                    for (int i = 1; i < _totalSegments; i++)
                    {
                        // With 5 segments and a 264-pixel track, the dividers fall 52, 105, 158
                        // and 211 pixels into the track.
                        int x = barLeft + (int)(trackWidth * ((double)i / _totalSegments));
                        g.DrawLine(dividerPen, x, barTop, x, barTop + barHeight);
                    }
                }
            }

            // Label text
            if (!string.IsNullOrEmpty(_label))
            {
                using (Font labelFont = new Font("Segoe UI", 8.5f))
                using (SolidBrush labelBrush = new SolidBrush(DemoPanelControl.TextSecondary))
                {
                    // Starts barPadding past barWidth and spans the 120-pixel reserved area. The
                    // StringFormat centres the text vertically.
                    RectangleF labelRect = new RectangleF(barWidth + barPadding, 0, padding, Height);
                    StringFormat sf = new StringFormat { LineAlignment = StringAlignment.Center };
                    g.DrawString(_label, labelFont, labelBrush, labelRect, sf);
                }
            }
        }

        /// <summary>
        /// Joins four quarter-circle arcs clockwise from the top-left corner. AddArc connects each
        /// arc to the previous one with a straight edge, and CloseFigure adds the last edge back to
        /// the start.
        /// </summary>
        private GraphicsPath RoundedRect(int x, int y, int width, int height, int radius)
        {
            GraphicsPath path = new GraphicsPath();
            int diameter = radius * 2;
            path.AddArc(x, y, diameter, diameter, 180, 90);
            path.AddArc(x + width - diameter, y, diameter, diameter, 270, 90);
            path.AddArc(x + width - diameter, y + height - diameter, diameter, diameter, 0, 90);
            path.AddArc(x, y + height - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }
    }
}
