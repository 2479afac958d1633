/*
 * Shows a card of placement progress toward a target count of items. The caller sets TargetCount,
 * CurrentCount, ItemLabel, TipText and ShowTip, then calls RefreshGuide. Nothing on screen changes
 * until that call. RefreshGuide rewrites the label texts, shows or hides each row, stacks the
 * visible rows and resizes the card. ProgressBarPanel draws a pill-shaped track and a fill sized
 * by Fraction. SetBarWidth fits the bar and the tip to a new card width.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

#pragma warning disable CA1416

namespace ObteVio.Palette.Steps
{
    internal class PlacementGuideCard : Panel
    {
        private static readonly Color CardBg       = PaletteTheme.SurfaceSubtle;
        private static readonly Color CardBorder   = PaletteTheme.Border;
        private static readonly Color TextPrimary  = PaletteTheme.TextPrimary;
        private static readonly Color TextSecondary= PaletteTheme.TextSecondary;
        /// <summary>
        /// SuccessGreen and BrandBlue both resolve to PaletteTheme.Primary. So the bar colour is
        /// the same whether or not the target is met, and only the text shows the difference.
        /// </summary>
        private static readonly Color SuccessGreen = PaletteTheme.Primary;
        private static readonly Color BrandBlue    = PaletteTheme.Primary;

        private Label _targetLabel;
        private Label _dotsLabel;
        private ProgressBarPanel _bar;
        private Label _countLabel;
        private Label _tipLabel;

        public int TargetCount { get; set; }
        public int CurrentCount { get; set; }
        public string TipText { get; set; }
        public bool ShowTip { get; set; }

        /// <summary>Singular noun for the target item, e.g. "inverter" or "meter".</summary>
        public string ItemLabel { get; set; } = "inverter";

        /// <summary>
        /// Is false whenever TargetCount is zero or less, however many items are placed.
        /// </summary>
        public bool TargetMet => TargetCount > 0 && CurrentCount >= TargetCount;

        public PlacementGuideCard()
        {
            BackColor = CardBg;
            // These sizes and label positions are only a starting layout. RefreshGuide moves the
            // rows and sets the height.
            Size = new Size(440, 90);
            Margin = new Padding(0, 2, 0, 6);
            Paint += PaintBorder;

            _targetLabel = new Label
            {
                Font = PaletteTheme.SectionHeader,
                ForeColor = TextPrimary,
                Location = new Point(10, 8),
                AutoSize = true
            };
            Controls.Add(_targetLabel);

            _dotsLabel = new Label
            {
                Font = PaletteTheme.StepTitle,
                ForeColor = TextPrimary,
                Location = new Point(10, 28),
                AutoSize = true
            };
            Controls.Add(_dotsLabel);

            _bar = new ProgressBarPanel
            {
                Location = new Point(10, 50),
                Size = new Size(420, 12),
                ParentBgColor = CardBg
            };
            Controls.Add(_bar);

            _countLabel = new Label
            {
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                Location = new Point(10, 66),
                AutoSize = true
            };
            Controls.Add(_countLabel);

            _tipLabel = new Label
            {
                Font = PaletteTheme.Helper,
                ForeColor = TextSecondary,
                Location = new Point(10, 84),
                AutoSize = true,
                MaximumSize = new Size(420, 0),
                Visible = false
            };
            Controls.Add(_tipLabel);
        }

        private void PaintBorder(object sender, PaintEventArgs e)
        {
            using (var pen = new Pen(CardBorder))
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }

        public void RefreshGuide()
        {
            bool hasTarget = TargetCount > 0;
            bool met = TargetMet;
            // The plural adds "s" for every count except 1. For example, 1 gives "inverter", and 0
            // or 3 give "inverters".
            string noun = TargetCount == 1 ? ItemLabel : ItemLabel + "s";
            string wordNoun = CurrentCount == 1 ? ItemLabel : ItemLabel + "s";

            // Target label
            if (hasTarget)
            {
                _targetLabel.Text = met
                    ? $"✓ Target reached: {TargetCount} {noun}"
                    : $"Target: {TargetCount} {noun}";
                _targetLabel.ForeColor = met ? SuccessGreen : TextPrimary;
            }
            else
            {
                _targetLabel.Text = CurrentCount > 0
                    ? $"{CurrentCount} {wordNoun} placed"
                    : $"Place {ItemLabel}s as needed";
                _targetLabel.ForeColor = CurrentCount > 0 ? SuccessGreen : TextPrimary;
            }

            // Dot indicators
            if (hasTarget && TargetCount <= 12)
            {
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < TargetCount; i++)
                {
                    if (i > 0) sb.Append(' ');
                    sb.Append(i < CurrentCount ? '\u25CF' : '\u25CB'); // ● or ○
                }
                _dotsLabel.Text = sb.ToString();
                _dotsLabel.Visible = true;
            }
            else
            {
                _dotsLabel.Visible = false;
            }

            // Progress bar
            if (hasTarget)
            {
                // For example, 3 of 4 gives 0.75, and 5 of 4 gives 1.25, which is clamped to 1.0.
                // Invalidate is called because setting Fraction does not repaint the bar by
                // itself.
                double fraction = (double)CurrentCount / TargetCount;
                _bar.Fraction = Math.Min(fraction, 1.0);
                _bar.BarColor = met ? SuccessGreen : BrandBlue;
                _bar.Visible = true;
                _bar.Invalidate();
            }
            else if (CurrentCount > 0)
            {
                // With no target but at least one item placed, the bar shows full.
                _bar.Fraction = 1.0;
                _bar.BarColor = SuccessGreen;
                _bar.Visible = true;
                _bar.Invalidate();
            }
            else
            {
                _bar.Visible = false;
            }

            // Count
            if (hasTarget)
            {
                _countLabel.Text = $"{CurrentCount} of {TargetCount} placed";
                _countLabel.Visible = true;
            }
            else if (CurrentCount > 0)
            {
                _countLabel.Text = $"{CurrentCount} placed";
                _countLabel.Visible = true;
            }
            else
            {
                _countLabel.Visible = false;
            }

            // Tip
            bool showTip = ShowTip && CurrentCount == 0 && !string.IsNullOrEmpty(TipText);
            _tipLabel.Text = TipText ?? "";
            _tipLabel.Visible = showTip;

            // Adjust card height based on visible rows
            int y = _targetLabel.Bottom + 4;
            if (_dotsLabel.Visible)
            {
                _dotsLabel.Location = new Point(10, y);
                y = _dotsLabel.Bottom + 4;
            }
            if (_bar.Visible)
            {
                _bar.Location = new Point(10, y);
                y = _bar.Bottom + 4;
            }
            if (_countLabel.Visible)
            {
                _countLabel.Location = new Point(10, y);
                y = _countLabel.Bottom + 2;
            }
            if (_tipLabel.Visible)
            {
                _tipLabel.Location = new Point(10, y);
                y = _tipLabel.Bottom + 4;
            }

            Height = Math.Max(40, y + 4);
        }

        public void SetBarWidth(int width)
        {
            // Subtracting 20 leaves the 10 px left margin that every row uses, plus a matching
            // right margin. The null checks let this run even if a child is missing.
            if (_bar != null)
                _bar.Width = width - 20;
            if (_tipLabel != null)
                _tipLabel.MaximumSize = new Size(width - 20, 0);
        }
    }

    internal class ProgressBarPanel : Panel
    {
        public double Fraction { get; set; }
        public Color BarColor { get; set; } = PaletteTheme.Primary;
        public Color ParentBgColor { get; set; } = PaletteTheme.SurfaceSubtle;

        public ProgressBarPanel()
        {
            // Double buffering with full user painting stops the bar from flickering when
            // Invalidate is called often.
            DoubleBuffered = true;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var gfx = e.Graphics;
            gfx.SmoothingMode = SmoothingMode.AntiAlias;
            // Clearing to the parent's colour makes the corners outside the rounded track blend
            // into the card.
            gfx.Clear(ParentBgColor);
            int h = Height, w = Width;

            // Track (full width)
            using (var trackBrush = new SolidBrush(PaletteTheme.Border))
                using (var trackPath = MakePillPath(0, 0, w, h))
                    gfx.FillPath(trackBrush, trackPath);

            // Fill (proportional)
            int fill = (int)(w * Math.Min(Fraction, 1.0));
            if (fill > 0)
            {
                // With a 12 px high bar, a fill of 5 px is widened to 12. This means tiny progress
                // still shows a round dot, even though it is wider than its true share.
                if (fill < h) fill = h; // minimum width to keep pill shape
                using (var fillBrush = new SolidBrush(BarColor))
                    using (var fillPath = MakePillPath(0, 0, fill, h))
                        gfx.FillPath(fillBrush, fillPath);
            }
        }

        private static GraphicsPath MakePillPath(int x, int y, int w, int h)
        {
            var path = new GraphicsPath();
            // A zero or negative size returns an empty path, so nothing is drawn.
            if (w <= 0 || h <= 0) return path;
            // The cap diameter equals the height, limited to the width. The first arc draws the
            // left half-circle and the second draws the right one. The figure joins them with
            // straight top and bottom edges, and CloseFigure closes the shape.
            int d = h;
            if (d > w) d = w;
            path.AddArc(x, y, d, d, 90, 180);
            path.AddArc(x + w - d, y, d, d, 270, 180);
            path.CloseFigure();
            return path;
        }
    }
}
