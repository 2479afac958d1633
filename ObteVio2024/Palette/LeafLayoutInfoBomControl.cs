/*
 * Fills a read-only grid with a planning rollup of tracker frames for the active drawing, and
 * offers a button that launches the full BoM command. Nothing is computed until outside code calls
 * Populate. Populate clears the grid, locks the document and asks LayoutMetricsAggregator.Compute
 * for metrics. It then writes one row per project area followed by a total, a single whole-drawing
 * row, or a placeholder row. Each row supplies six values in the order of the columns added in the
 * constructor.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using WF = System.Windows.Forms;

namespace ObteVio.Palette
{
    /// <summary>
    /// BoM tab. Shows the rollup derived from LayoutMetricsAggregator:
    /// per-area 14- and 18-string frame counts, module and kWp totals,
    /// ground coverage ratio, and a button to launch the full LEAFBOM
    /// viewer for the detailed export.
    ///
    /// When the drawing carries project areas, rows are grouped by area
    /// and followed by a total row.
    /// </summary>
    public class LeafLayoutInfoBomControl : UserControl
    {
        private DataGridView _grid;
        private Button _btnFullBom;
        private Label _lblHint;

        public LeafLayoutInfoBomControl()
        {
            Name = nameof(LeafLayoutInfoBomControl);
            Dock = DockStyle.Fill;
            BackColor = SystemColors.Control;

            _grid = new DataGridView
            {
                Location = new Point(12, 12),
                Size = new Size(360, 170),
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                RowHeadersVisible = false,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = SystemColors.Window
            };
            // Fill weights 28, 14, 14, 18, 16 and 10 sum to 100, so each is roughly that column's
            // percentage of the grid width. Row values in Populate and its helpers must follow
            // this column order.
            AddColumn("Area", 28);
            AddColumn("14-str", 14);
            AddColumn("18-str", 14);
            AddColumn("Modules", 18);
            AddColumn("kWp", 16);
            AddColumn("GCR", 10);
            Controls.Add(_grid);

            _btnFullBom = new Button
            {
                Text = "Full BoM export (LEAFBOM)",
                Location = new Point(12, 195),
                Size = new Size(260, 32)
            };
            _btnFullBom.Click += (s, e) =>
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // In C#, \x takes up to four hex digits, so a command beginning with A-F right
                // after it would be swallowed into the escape. LEAFBOM begins with L, so both ESC
                // characters stay separate.
                doc?.SendStringToExecute("\x1B\x1BLEAFBOM\n", true, false, false);
            };
            Controls.Add(_btnFullBom);

            _lblHint = new Label
            {
                Text = "Rollup for planning. 'Full BoM export' runs LEAFBOM for the per-row tube / pile / drive-unit schedule. When project areas exist, this table follows the PVcase Project Overview structure.",
                Location = new Point(12, 235),
                Size = new Size(360, 100),
                AutoSize = false,
                ForeColor = Color.DimGray
            };
            Controls.Add(_lblHint);
        }

        private void AddColumn(string header, float fillWeight)
        {
            var col = new DataGridViewTextBoxColumn
            {
                HeaderText = header,
                FillWeight = fillWeight,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            };
            _grid.Columns.Add(col);
        }

        public void Populate()
        {
            // Clearing first means each call replaces the previous rollup rather than appending to
            // it.
            _grid.Rows.Clear();

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application
                .DocumentManager.MdiActiveDocument;
            // With no drawing open, a placeholder row is shown instead of an empty grid.
            if (doc == null)
            {
                AddPlaceholder();
                return;
            }

            LayoutMetricsAggregator.LayoutMetrics m;
            // The document lock is held only while Compute reads the database, and it is released
            // before the grid is touched.
            using (doc.LockDocument())
            {
                m = LayoutMetricsAggregator.Compute(doc.Database);
            }

            // A frame count of zero or less also yields the placeholder, whatever the other
            // metrics hold.
            if (m.Frames <= 0)
            {
                AddPlaceholder();
                return;
            }

            // A null or empty area list falls through to a single whole-drawing row. In that row
            // the 14-str, 18-str and GCR cells stay blank because only the module and kWp totals
            // are read.
            if (m.AreaMetrics != null && m.AreaMetrics.Count > 0)
            {
                foreach (var area in m.AreaMetrics)
                {
                    AddAreaRow(area.Name, area);
                }
                AddTotalRow(m);
                return;
            }

            // Single row for the whole drawing.
            _grid.Rows.Add(
                "Total",
                "",
                "",
                m.Modules.ToString(),
                m.KwpTotal.ToString("0.##"),
                ""
            );
        }

        private void AddPlaceholder()
        {
            // The dash sits in the 14-str column. All six cells are given so the row matches the
            // column count.
            _grid.Rows.Add("No trackers in drawing", "-", "", "", "", "");
        }

        private void AddAreaRow(string label, LayoutMetricsAggregator.AreaMetric area)
        {
            // CoverageRatio is a fraction shown as a percentage, so 0.4235 becomes 42.35%, and
            // null leaves the cell blank. The "0.##" format drops trailing zeros, so a kWp of
            // 120.0 shows as 120.
            _grid.Rows.Add(
                label,
                CountForString(area, 14).ToString(),
                CountForString(area, 18).ToString(),
                area.Modules.ToString(),
                area.KwpTotal.ToString("0.##"),
                area.CoverageRatio.HasValue
                    ? (area.CoverageRatio.Value * 100.0).ToString("0.##") + "%"
                    : ""
            );
        }

        /// <summary>
        /// Totals are summed again from the per-area metrics rather than taken from the
        /// drawing-wide fields of m, so the total row always matches the area rows above it.
        /// </summary>
        private void AddTotalRow(LayoutMetricsAggregator.LayoutMetrics m)
        {
            int total14 = 0;
            int total18 = 0;
            int totalModules = 0;
            double totalKwp = 0;
            double coveredArea = 0;
            double boundaryArea = 0;
            foreach (var area in m.AreaMetrics)
            {
                total14 += CountForString(area, 14);
                total18 += CountForString(area, 18);
                totalModules += area.Modules;
                totalKwp += area.KwpTotal;
                coveredArea += area.CoveredAreaSqM;
                boundaryArea += area.BoundaryAreaSqM;
            }
            // GCR is area-weighted: summed covered area over summed boundary area, not the mean of
            // the per-area ratios. For example, 1000/4000 (25%) and 3000/6000 (50%) give
            // 4000/10000 = 40%, not 37.5%. A zero total boundary leaves the cell blank.
            string gcr = boundaryArea > 0
                ? ((coveredArea / boundaryArea) * 100.0).ToString("0.##") + "%"
                : "";
            _grid.Rows.Add(
                "Total",
                total14.ToString(),
                total18.ToString(),
                totalModules.ToString(),
                totalKwp.ToString("0.##"),
                gcr
            );
        }

        /// <summary>
        /// Sums Count over the frame types whose StringCount matches exactly. Types with any other
        /// string count are counted in neither column, and a null FrameTypes list yields 0.
        /// </summary>
        private static int CountForString(LayoutMetricsAggregator.AreaMetric area, int stringCount)
        {
            if (area.FrameTypes == null)
            {
                return 0;
            }
            int total = 0;
            foreach (var type in area.FrameTypes)
            {
                if (type.StringCount == stringCount)
                {
                    total += type.Count;
                }
            }
            return total;
        }
    }
}
