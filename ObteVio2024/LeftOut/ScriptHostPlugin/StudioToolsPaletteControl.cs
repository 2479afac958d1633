/*
 * Builds, in code, a palette tab that lists the tools supplied by the runner behind
 * HostToolBridge.Current and runs the selected one against the active drawing. The constructor
 * stacks a title, a summary, the list, a button bar and a result label in one table column, then
 * wires list selection, double-click and the buttons to UpdateButtons, RunSelected and
 * RefreshTools. RefreshTools rebuilds the list when the control becomes visible, when
 * ToolSyncScheduler raises CatalogChanged, when Refresh is pressed and after every run. A shared
 * running flag blocks refreshes and second runs during a run and keeps Run disabled meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices.Core;
using ObteVio.Palette;
using ObteVio.WebBridge;
using ObteVio.ScriptHost.Catalog;

namespace ObteVio.ScriptHostPlugin
{
    /// <summary>
    /// The "Tools" tab of the palette: the Studio-published tools synced into the
    /// catalog, runnable in place. Built from code. The control adds a busy latch and
    /// shows refused/unavailable states verbatim.
    /// </summary>
    public sealed class StudioToolsPaletteControl : UserControl
    {
        public ListView ToolList { get; }
        public Button BtnRun { get; }
        public Button BtnRefresh { get; }
        public Label LblSummary { get; }
        public Label LblResult { get; }
        public Label LblTitle { get; }

        /// <summary>
        /// Starts as an empty array so Count and enumeration work before the first refresh;
        /// RefreshTools replaces it wholesale and never sets it to null.
        /// </summary>
        private IReadOnlyList<StudioToolRow> rows = Array.Empty<StudioToolRow>();
        /// <summary>
        /// Busy latch, set only inside RunSelected around the RunTool call; while true,
        /// RefreshTools and RunSelected return at once and Run is disabled.
        /// </summary>
        private bool running;
        /// <summary>
        /// A count can never be -1, so the first refresh always announces, even with zero tools;
        /// later refreshes announce only when the count differs.
        /// </summary>
        private int lastAnnouncedCount = -1;

        public StudioToolsPaletteControl()
        {
            // Labels: AutoSize, wrap bounded by MaximumSize; button bar: AutoSize;
            // everything docked Fill inside its layout cell.
            Name = "StudioToolsPaletteControl";
            Dock = DockStyle.Fill;
            BackColor = PaletteTheme.Surface;
            Font = PaletteTheme.Base;
            Padding = new Padding(12);

            // The layout panel is the single Dock=Fill child; everything else flows inside it.
            var layout = new TableLayoutPanel
            {
                Name = "studioToolsLayout",
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                BackColor = PaletteTheme.Surface,
            };
            // Rows 0, 1, 3 and 4 size to their content; row 2, the tool list, takes all remaining
            // height.
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var title = new Label
            {
                Name = "lblStudioToolsTitle",
                Text = "Tools from Leaf Automation Studio",
                Font = PaletteTheme.SectionHeader,
                ForeColor = PaletteTheme.TextPrimary,
                AutoSize = true,
                AutoEllipsis = true,
                Margin = new Padding(0, 0, 0, 4),
            };
            LblTitle = title;

            LblSummary = new Label
            {
                Name = "lblStudioToolsSummary",
                Text = "No Studio tools synced yet. A tool published from Leaf Automation Studio appears here within 30 s.",
                Font = PaletteTheme.Helper,
                ForeColor = PaletteTheme.TextSecondary,
                AutoSize = true,
                Dock = DockStyle.Fill,
                MaximumSize = new System.Drawing.Size(10000, 0),
                Margin = new Padding(0, 0, 0, 8),
            };

            ToolList = new ListView
            {
                Name = "lvStudioTools",
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false,
                GridLines = false,
                ShowItemToolTips = true,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                Dock = DockStyle.Fill,
                Font = PaletteTheme.Helper,
                Margin = new Padding(0, 0, 0, 8),
            };
            ToolList.Columns.Add("Tool", 120);
            ToolList.Columns.Add("Version", 56);
            ToolList.Columns.Add("Capabilities", 110);
            ToolList.Columns.Add("Status", 100);
            // Columns scale with the list's width (Details columns take exact pixel widths).
            ToolList.SizeChanged += (s, e) => FitColumns();
            // Selection changes re-evaluate Run; double-click reaches RunSelected directly, so
            // RunSelected repeats the checks that enable the button.
            ToolList.SelectedIndexChanged += (s, e) => UpdateButtons();
            ToolList.DoubleClick += (s, e) => RunSelected();

            var buttons = new FlowLayoutPanel
            {
                Name = "studioToolsButtons",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 8),
            };
            BtnRun = new Button { Name = "btnStudioToolRun", Text = "Run selected tool", Margin = new Padding(0, 0, 8, 0) };
            PaletteTheme.StylePrimary(BtnRun);
            BtnRun.Click += (s, e) => RunSelected();
            BtnRefresh = new Button { Name = "btnStudioToolsRefresh", Text = "Refresh", Margin = new Padding(0) };
            PaletteTheme.StyleGlyph(BtnRefresh);
            // Copied after Run is styled, so Refresh gets the same minimum size as Run.
            BtnRefresh.MinimumSize = BtnRun.MinimumSize;
            BtnRefresh.Click += (s, e) => RefreshTools();
            buttons.Controls.Add(BtnRun);
            buttons.Controls.Add(BtnRefresh);

            LblResult = new Label
            {
                Name = "lblStudioToolResult",
                Text = "",
                Font = PaletteTheme.Body,
                ForeColor = PaletteTheme.TextPrimary,
                AutoSize = true,
                AutoEllipsis = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                MaximumSize = new System.Drawing.Size(10000, 0),
            };

            layout.Controls.Add(title, 0, 0);
            layout.Controls.Add(LblSummary, 0, 1);
            layout.Controls.Add(ToolList, 0, 2);
            layout.Controls.Add(buttons, 0, 3);
            layout.Controls.Add(LblResult, 0, 4);
            Controls.Add(layout);

            // AutoSize labels bound their wrap at MaximumSize, set from the layout width.
            layout.SizeChanged += (s, e) => BoundLabelWidths(layout.ClientSize.Width);

            // The static event holds a reference to this control until Dispose unsubscribes it.
            ToolSyncScheduler.CatalogChanged += OnCatalogChanged;
            // Rebuilds each time the tab is shown, so catalog changes made while it was hidden
            // appear on display.
            VisibleChanged += (s, e) => { if (Visible) RefreshTools(); };
            // Nothing is selected yet, so this leaves Run disabled.
            UpdateButtons();
        }

        protected override void Dispose(bool disposing)
        {
            // Only on the disposing path; the static event would otherwise keep calling into a
            // dead control.
            if (disposing) ToolSyncScheduler.CatalogChanged -= OnCatalogChanged;
            base.Dispose(disposing);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The layout fills the padded client area, so client width minus horizontal padding is
            // the layout width before its SizeChanged has run.
            BoundLabelWidths(ClientSize.Width - Padding.Horizontal);
            FitColumns();
        }

        /// <summary>Give each wrapping label the row width minus a small inset; the result
        /// label is limited to four lines.</summary>
        private void BoundLabelWidths(int width)
        {
            // Floor of 120 logical units scaled to the current DPI; for example width 400 gives
            // 396, while width 50 gives 120 at 100% scale.
            int text = Math.Max(LogicalToDeviceUnits(120), width - 4);
            LblTitle.MaximumSize = new System.Drawing.Size(text, 0);
            LblSummary.MaximumSize = new System.Drawing.Size(text, 0);
            // Height cap is four text lines plus 2 pixels; with a 15-pixel font that is 62, so a
            // long result is cut off with an ellipsis.
            LblResult.MaximumSize = new System.Drawing.Size(text, (LblResult.Font.Height * 4) + 2);
        }

        private void FitColumns()
        {
            if (ToolList.Columns.Count != 4) return;
            // The scroll bar width is always reserved, so columns fit whether or not the vertical
            // bar shows.
            int width = ToolList.ClientSize.Width - SystemInformation.VerticalScrollBarWidth;
            // This fixed width is given to column 1, Version, not to Status.
            int status = LogicalToDeviceUnits(56);
            int rest = Math.Max(LogicalToDeviceUnits(220), width - status);
            // Columns 0 and 2 get 32% each and column 3 the remainder, so widths sum exactly to
            // rest; for example rest 300 gives 96, 96 and 108.
            ToolList.Columns[0].Width = rest * 32 / 100;
            ToolList.Columns[1].Width = status;
            ToolList.Columns[2].Width = rest * 32 / 100;
            ToolList.Columns[3].Width = rest - ToolList.Columns[0].Width - ToolList.Columns[2].Width;
        }

        private void OnCatalogChanged()
        {
            // Guards a notification that reaches a control already disposed.
            if (IsDisposed) return;
            RefreshTools();
        }

        public void RefreshTools()
        {
            // Skipped during a run; RunSelected calls this itself after clearing the latch.
            if (IsDisposed || running) return;
            // Only a HostToolRunner supplies rows; a null or other bridge gives an empty list and
            // the "not available" summary.
            var runner = HostToolBridge.Current as HostToolRunner;
            // Captured before the list is cleared so the same tool can be reselected after the
            // rebuild.
            string selectedName = Selected()?.Name;
            try
            {
                rows = runner != null ? runner.Rows() : Array.Empty<StudioToolRow>();
            }
            catch (Exception ex)
            {
                // On failure the list empties and only the exception type is shown; the summary is
                // still computed from the empty rows.
                rows = Array.Empty<StudioToolRow>();
                LblResult.Text = "Tool list unavailable: " + ex.GetType().Name;
            }

            // Suppresses repainting during the rebuild; the finally ensures EndUpdate runs even if
            // adding an item throws.
            ToolList.BeginUpdate();
            try
            {
                ToolList.Items.Clear();
                foreach (var row in rows)
                {
                    var item = new ListViewItem(new[] { row.Name, row.Version, row.CapabilitiesText, row.StatusText })
                    {
                        // The row travels in Tag so Selected and the fallback loop can recover it
                        // without a lookup.
                        Tag = row,
                        ToolTipText = row.Name + " " + row.Version + "\nsha256 " + row.PackageDigest + "\nsource " + row.Source,
                        ForeColor = row.Runnable ? PaletteTheme.TextPrimary : PaletteTheme.TextSecondary,
                    };
                    ToolList.Items.Add(item);
                    // The previous tool is reselected only if it is still runnable.
                    if (row.Name == selectedName && row.Runnable) item.Selected = true;
                }
                // Fallback: select the first runnable row; if none is runnable nothing is selected
                // and Run stays disabled.
                if (ToolList.SelectedItems.Count == 0)
                {
                    foreach (ListViewItem item in ToolList.Items)
                    {
                        if (((StudioToolRow)item.Tag).Runnable) { item.Selected = true; break; }
                    }
                }
            }
            finally { ToolList.EndUpdate(); }

            LblSummary.Text = runner == null
                ? "Studio tools are not available in this AutoCAD session."
                : StudioToolsView.CountText(rows);
            UpdateButtons();

            if (rows.Count != lastAnnouncedCount)
            {
                lastAnnouncedCount = rows.Count;
                Write("Studio tools tab: " + rows.Count + " tool(s) listed");
            }
        }

        private StudioToolRow Selected()
        {
            // Anything other than exactly one selected item counts as no selection.
            if (ToolList.SelectedItems.Count != 1) return null;
            return ToolList.SelectedItems[0].Tag as StudioToolRow;
        }

        private void UpdateButtons()
        {
            var selected = Selected();
            // Enabled only when idle and exactly one runnable row is selected.
            BtnRun.Enabled = !running && selected != null && selected.Runnable;
        }

        public void RunSelected()
        {
            var row = Selected();
            // Repeats UpdateButtons' conditions because double-click does not check the button
            // state.
            if (running || row == null || !row.Runnable) return;
            var runner = HostToolBridge.Current as HostToolRunner;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Without a runner or an open drawing the run is refused here, before the latch is
            // set.
            if (runner == null || doc == null)
            {
                LblResult.Text = row.Name + " " + row.Version + ": not run (open a drawing first)";
                return;
            }

            // Latch and disabled button are in place before the synchronous call; the finally
            // clears the latch even if RunTool throws.
            running = true;
            UpdateButtons();
            Newtonsoft.Json.Linq.JObject result;
            try
            {
                // Exceptions become a Refused result, so a result line is still produced and
                // shown.
                result = runner.RunTool(doc, row.RunPayload());
            }
            catch (Exception ex)
            {
                result = HostToolBridge.Refused("run_tool_unavailable: " + ex.GetType().Name);
            }
            finally { running = false; }

            string line = StudioToolsView.ResultText(row, result);
            LblResult.Text = line;
            // Only a decision of "accept" shows in the primary colour; a null result or any other
            // decision shows in Danger.
            LblResult.ForeColor = (string)result?["decision"] == "accept"
                ? PaletteTheme.TextPrimary : PaletteTheme.Danger;
            Write("Leaf tool " + line);
            // Runs after the latch is cleared, otherwise RefreshTools would return early and row
            // status would go stale.
            RefreshTools();
        }

        /// <summary>
        /// Writes nothing without an active document, and swallows any exception so logging never
        /// breaks the caller.
        /// </summary>
        private static void Write(string line)
        {
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Document doc =
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // Line breaks inside the text become spaces, so each message stays on one
                // command-line line.
                doc?.Editor.WriteMessage("\n" + line.Replace('\r', ' ').Replace('\n', ' ') + "\n");
            }
            catch (Exception) { }
        }
    }
}
