using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ObteVio.Core;

namespace ObteVio
{
    /// <summary>
    /// UserControl showing one MPPT group with its string rows.
    /// </summary>
    public class MpptGroupBox : UserControl
    {
        // Visual design constants
        private static readonly Color BalancedColor = Color.FromArgb(0xE8, 0xF5, 0xE9);
        private static readonly Color UnbalancedColor = Color.FromArgb(0xFF, 0xEB, 0xEE);
        private static readonly Color BottleneckRowColor = Color.FromArgb(0xFF, 0xCD, 0xB4);

        // Child controls
        private GroupBox groupBox;
        private ListView stringsListView;
        private Label statusLabel;

        // Data
        private MpptInfo mpptInfo;
        /// <summary>
        /// Supplied by the caller and may use its own key comparer; a null argument becomes an
        /// empty dictionary, so every row shows "-".
        /// </summary>
        private Dictionary<string, double> homerunLookup;
        private Dictionary<string, Cable> cableByCircuit;

        /// <summary>
        /// Fires when a string row is single-clicked.
        /// </summary>
        public event EventHandler<Cable> StringClicked;

        /// <summary>
        /// Fires when a string row is double-clicked. Never fired on single click.
        /// </summary>
        public event EventHandler<Cable> StringDoubleClicked;

        public MpptGroupBox()
        {
            // Circuit names are matched ignoring case, so "a1" and "A1" share one entry in the
            // lookup.
            cableByCircuit = new Dictionary<string, Cable>(StringComparer.OrdinalIgnoreCase);
            InitializeControls();
        }

        private void InitializeControls()
        {
            // MPPT control sizing
            Width = 200;  // Default width
            Height = 220; // Will be auto-recomputed when data loaded
            Margin = new Padding(3);

            // GroupBox
            groupBox = new GroupBox
            {
                Dock = DockStyle.Fill,
                Text = "MPPT",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
            };

            // ListView for strings
            stringsListView = new ListView
            {
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                MultiSelect = false,
                Font = new Font("Segoe UI", 8f),
                Dock = DockStyle.Fill
            };

            // Columns (widths in px)
            stringsListView.Columns.Add("Circuit", 60);
            stringsListView.Columns.Add("Panels", 45);
            stringsListView.Columns.Add("HR (ft)", 55);

            // Owner-draw for row coloring.
            stringsListView.OwnerDraw = true;
            stringsListView.DrawColumnHeader += StringsListView_DrawColumnHeader;
            stringsListView.DrawItem += StringsListView_DrawItem;
            stringsListView.DrawSubItem += StringsListView_DrawSubItem;

            // Mouse events
            stringsListView.Click += StringsListView_Click;
            stringsListView.DoubleClick += StringsListView_DoubleClick;

            // Status label below list
            statusLabel = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 20,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 7.5f)
            };

            groupBox.Controls.Add(stringsListView);
            groupBox.Controls.Add(statusLabel);
            Controls.Add(groupBox);
        }

        /// <summary>
        /// Loads MPPT data into the control: group title, balanced tint,
        /// and string rows from cables. Auto-recomputes height based on row count.
        /// </summary>
        public void LoadData(MpptInfo info, Dictionary<string, double> homerunLengthsByCircuit)
        {
            mpptInfo = info;
            // Kept as given, so circuit lookups follow whatever comparer the caller's dictionary
            // uses.
            homerunLookup = homerunLengthsByCircuit ?? new Dictionary<string, double>();

            // Set group title: "MPPT A (98.5%) 12.3kW" or similar
            string effStr = info.PanelCounts.Count > 0 ? $" ({info.Efficiency * 100:F1}%)" : "";
            string dcPowerStr = info.DcPowerKw > 0 ? $" {info.DcPowerKw:F1}kW" : "";
            groupBox.Text = $"MPPT {char.ToUpper(info.MpptLetter)}{effStr}{dcPowerStr}";

            // Balanced tint
            Color bgColor = info.IsBalanced ? BalancedColor : UnbalancedColor;
            groupBox.BackColor = bgColor;

            // Status label
            statusLabel.Text = info.NeedsLabel;
            statusLabel.ForeColor = info.IsBalanced ? ZalvaBex.GreenOnLight : Color.FromArgb(0xC6, 0x28, 0x28);

            // Clear and populate string rows
            stringsListView.Items.Clear();
            cableByCircuit.Clear();

            // Zero when there are no panel counts, so no row can count as shorter than the longest
            // and none is highlighted.
            int maxPanelCount = info.PanelCounts.Count > 0 ? info.PanelCounts.Max() : 0;

            foreach (Cable cable in info.Strings)
            {
                // Cables without data have no circuit to show and are skipped, so the row count
                // can be lower than Strings.Count.
                if (cable.mCableData == null) continue;

                string circuit = cable.mCableData.mCircuit;
                int panels;
                // A panel count that is not a number shows as 0, and in an unbalanced group it is
                // then highlighted as a short string.
                if (!int.TryParse(cable.mCableData.mNumPanels, out panels))
                    panels = 0;

                double hrft;
                // A missing circuit leaves hrft at 0, which displays as "-" rather than "0.0".
                homerunLookup.TryGetValue(circuit, out hrft);

                var item = new ListViewItem(circuit);
                item.SubItems.Add(panels.ToString());
                item.SubItems.Add(hrft > 0 ? hrft.ToString("F1") : "-");
                // The Tag holds the cable so that the click handlers and SetSelectedCable can map
                // a row back to it.
                item.Tag = cable;

                // Bottleneck highlighting: shorter string in unbalanced MPPT
                if (!info.IsBalanced && panels < maxPanelCount)
                {
                    item.BackColor = BottleneckRowColor;
                }

                stringsListView.Items.Add(item);

                // Track cable by circuit for later selection
                if (!cableByCircuit.ContainsKey(circuit))
                    cableByCircuit[circuit] = cable;
            }

            // Auto-size height based on content
            AutoSizeHeight();
        }

        /// <summary>
        /// Sets the selected (highlighted) string row in the ListView.
        /// Non-matching cables are deselected.
        /// </summary>
        public void SetSelectedCable(Cable cable)
        {
            foreach (ListViewItem item in stringsListView.Items)
            {
                // Matched by reference, so an equal but separate Cable instance selects nothing.
                if (item.Tag == cable)
                {
                    item.Selected = true;
                    item.EnsureVisible();
                }
                else
                {
                    item.Selected = false;
                }
            }
        }

        /// <summary>
        /// Clears the current selection in the string list.
        /// </summary>
        public void ClearSelection()
        {
            stringsListView.SelectedItems.Clear();
        }

        private void AutoSizeHeight()
        {
            // List header + rows, group box header and status label
            const int ListHeaderH = 20;
            const int GroupBoxHeaderH = 18;

            // Row bounds can only be measured once the handle exists and a row is present;
            // otherwise the height is estimated from the font.
            int rowH = stringsListView.IsHandleCreated && stringsListView.Items.Count > 0 ? stringsListView.Items[0].Bounds.Height : 0;
            if (rowH <= 0)
            {
                rowH = stringsListView.Font.Height + 6;
            }

            // Example: with 4 rows of 19px the list needs 20 + 76 + 4 = 100px, so the total is 18
            // + 100 + 20 + 8 = 146px.
            int listH = ListHeaderH + (stringsListView.Items.Count * rowH) + 4;

            // Minimum of 50px keeps an empty MPPT from collapsing.
            const int MinH = 50;
            listH = Math.Max(listH, MinH);

            // Total height = group box header + list + status label
            Height = GroupBoxHeaderH + listH + statusLabel.Height + 8;
        }

        /// <summary>
        /// Recomputes the height based on current row count.
        /// </summary>
        public void RecomputeHeight()
        {
            AutoSizeHeight();
        }

        /// <summary>
        /// Click reads SelectedItems, so it fires for whichever row the press left selected; a
        /// click on empty space raises no event.
        /// </summary>
        private void StringsListView_Click(object sender, EventArgs e)
        {
            if (stringsListView.SelectedItems.Count > 0)
            {
                var item = stringsListView.SelectedItems[0];
                if (item.Tag is Cable cable)
                {
                    StringClicked?.Invoke(this, cable);
                }
            }
        }

        private void StringsListView_DoubleClick(object sender, EventArgs e)
        {
            if (stringsListView.SelectedItems.Count > 0)
            {
                var item = stringsListView.SelectedItems[0];
                if (item.Tag is Cable cable)
                {
                    StringDoubleClicked?.Invoke(this, cable);
                }
            }
        }

        /// <summary>
        /// Let WinForms paint the header using the current theme.
        /// </summary>
        private void StringsListView_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            e.DrawDefault = true;
        }

        private void StringsListView_DrawItem(object sender, DrawListViewItemEventArgs e)
        {
            // Rows are painted per sub-item.
            e.DrawDefault = false;
        }

        private void StringsListView_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            // The selection colour overrides the short-string tint, so a selected short row does
            // not look highlighted.
            Color backColor = e.Item.BackColor;
            if (e.Item.Selected)
            {
                backColor = SystemColors.Highlight;
            }

            using (var brush = new SolidBrush(backColor))
            {
                e.Graphics.FillRectangle(brush, e.Bounds);
            }

            Color textColor = e.Item.Selected ? SystemColors.HighlightText : e.Item.ForeColor;
            // Sub-items without their own font fall back to the list font.
            TextRenderer.DrawText(e.Graphics, e.SubItem.Text, e.SubItem.Font ?? stringsListView.Font, e.Bounds, textColor, TextFormatFlags.VerticalCenter);
        }
    }
}
