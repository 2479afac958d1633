/*
 * Fills a read-only grid with tracker rollup figures from LayoutMetricsAggregator.Compute, beside
 * a button that queues LEAFBOM and a fixed hint label. The constructor builds the six columns and
 * the controls once. The grid stays empty until Populate is called, and each call clears and
 * rebuilds every row. When the metrics carry areas, the grid shows one row per area and a summed
 * Total row; otherwise it shows a single Total row estimated from the frame count.
 */
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ObteVio.Geometry;

namespace ObteVio.Palette
{
    /// <summary>
    /// Embedded BoM panel for the Layout Info PaletteSet. Per-area rollup of the
    /// drawing's tracker population: 14-string vs 18-string counts, modules, KWp,
    /// and GCR from covered area by tracker outline. LEAFBOM stays available as a
    /// dedicated tube/pile/drive-unit planning table, while this rollup is the
    /// PVcase-like project delivery table.
    /// </summary>
    public class LeafLayoutInfoBomControl : UserControl
    {
        private DataGridView _grid;
        private Button _btnFullBom;
        private Label _lblHint;

        public LeafLayoutInfoBomControl()
        {
            Name = "LeafLayoutInfoBomControl";
            Dock = DockStyle.Fill;
            BackColor = SystemColors.Control;

            _grid = new DataGridView
            {
                Location = new System.Drawing.Point(12, 12),
                Size = new System.Drawing.Size(360, 170),
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                RowHeadersVisible = false,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = SystemColors.Window,
            };
            // Column order here must match the six values passed in every Rows.Add call below. The
            // fill weights add up to 100, so Area gets 28% of the width and GCR 10%.
            AddColumn("Area", 28f);
            AddColumn("14-str", 14f);
            AddColumn("18-str", 14f);
            AddColumn("Modules", 18f);
            AddColumn("kWp", 16f);
            AddColumn("GCR", 10f);
            Controls.Add(_grid);

            _btnFullBom = new Button
            {
                Text = "Full BoM export (LEAFBOM)",
                Location = new System.Drawing.Point(12, 195),
                Size = new System.Drawing.Size(260, 32),
            };
            // The escapes cancel any running command before LEAFBOM starts, and the newline
            // submits it. With no active document, nothing is sent.
            _btnFullBom.Click += (s, e) =>
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                doc?.SendStringToExecute("\x1B\x1BLEAFBOM\n", true, false, false);
            };
            Controls.Add(_btnFullBom);

            _lblHint = new Label
            {
                Text = "Rollup for planning. 'Full BoM export' runs LEAFBOM for the per-row tube / " +
                       "pile / drive-unit schedule. When project areas exist, this table follows the " +
                       "PVcase Project Overview structure.",
                Location = new System.Drawing.Point(12, 235),
                Size = new System.Drawing.Size(360, 100),
                AutoSize = false,
                ForeColor = System.Drawing.Color.DimGray,
            };
            Controls.Add(_lblHint);
        }

        private void AddColumn(string header, float fillWeight)
        {
            // Fill mode shares the grid width among columns by weight rather than by content
            // width.
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = header,
                FillWeight = fillWeight,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            });
        }

        /// <summary>
        /// Re-reads the drawing's metrics and rebuilds the BoM rows.
        /// </summary>
        public void Populate()
        {
            // Rows are cleared first, so repeated calls replace the table instead of appending to
            // it, on the placeholder paths as well.
            _grid.Rows.Clear();
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                AddPlaceholder();
                return;
            }

            LayoutMetricsAggregator.LayoutMetrics metrics;
            // The database is read from a palette outside any command, so the document is locked
            // only for Compute and released before the grid is filled.
            using (doc.LockDocument())
            {
                metrics = LayoutMetricsAggregator.Compute(doc.Database);
            }

            // A frame count of zero or less shows the placeholder row instead of an empty table.
            if (metrics.Frames <= 0)
            {
                AddPlaceholder();
                return;
            }

            // With areas present, one row is added per area in the order returned, then a Total
            // row summed from those same areas.
            if (metrics.AreaMetrics != null && metrics.AreaMetrics.Count > 0)
            {
                foreach (LayoutMetricsAggregator.AreaMetric area in metrics.AreaMetrics)
                {
                    AddAreaRow(area.Name, area);
                }
                AddTotalRow(metrics);
                return;
            }

            // Without areas, modules are estimated at 48 per frame (for example, 25 frames give
            // 1200). kWp comes straight from KwpTotal, and the string-count and GCR cells stay
            // blank.
            _grid.Rows.Add(
                "Total",
                "", "",
                (metrics.Frames * 48).ToString(),
                metrics.KwpTotal.ToString("0.##"),
                "");
        }

        private void AddPlaceholder()
        {
            // The dash under 14-str marks this as a message row rather than data; the other cells
            // stay empty.
            _grid.Rows.Add("No trackers in drawing", "-", "", "", "", "");
        }

        private void AddAreaRow(string label, LayoutMetricsAggregator.AreaMetric area)
        {
            // GCR shows CoverageRatio as a percentage: 0.4237 shows as 42.37% and 0.5 as 50%,
            // because the 0.## format drops trailing zeros. The cell is blank when the ratio is
            // null.
            _grid.Rows.Add(
                label,
                CountForString(area, 14).ToString(),
                CountForString(area, 18).ToString(),
                area.Modules.ToString(),
                area.KwpTotal.ToString("0.##"),
                area.CoverageRatio.HasValue ? (area.CoverageRatio.Value * 100.0).ToString("0.##") + "%" : "");
        }

        private void AddTotalRow(LayoutMetricsAggregator.LayoutMetrics metrics)
        {
            // Totals are summed from the per-area figures rather than read from the top-level
            // metrics, so they add up to the rows above.
            int stringFourteen = 0;
            int stringEighteen = 0;
            int modules = 0;
            double kwp = 0.0;
            double covered = 0.0;
            double boundary = 0.0;
            foreach (LayoutMetricsAggregator.AreaMetric area in metrics.AreaMetrics)
            {
                stringFourteen += CountForString(area, 14);
                stringEighteen += CountForString(area, 18);
                modules += area.Modules;
                kwp += area.KwpTotal;
                covered += area.CoveredAreaSqM;
                boundary += area.BoundaryAreaSqM;
            }

            // Total GCR divides summed covered area by summed boundary area instead of averaging
            // the per-area ratios. For example, 400 of 1000 and 100 of 500 square metres give 500
            // / 1500 = 33.33%, not the 30% mean of 40% and 20%. A zero boundary sum leaves the
            // cell blank.
            string gcr = boundary > 0.0 ? (covered / boundary * 100.0).ToString("0.##") + "%" : "";
            _grid.Rows.Add(
                "Total",
                stringFourteen.ToString(),
                stringEighteen.ToString(),
                modules.ToString(),
                kwp.ToString("0.##"),
                gcr);
        }

        /// <summary>
        /// Sums Count over frame types whose StringCount equals the requested value exactly, so
        /// types with any other string count fall into neither string column. A null FrameTypes
        /// list counts as zero.
        /// </summary>
        private static int CountForString(LayoutMetricsAggregator.AreaMetric area, int stringCount)
        {
            if (area.FrameTypes == null) return 0;
            int total = 0;
            foreach (LayoutMetricsAggregator.FrameTypeMetric type in area.FrameTypes)
            {
                if (type.StringCount == stringCount) total += type.Count;
            }
            return total;
        }
    }
}
