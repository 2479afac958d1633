/*
 * Displays a SummaryDocument as a scrolling stack of headings, label/value grids and read-only
 * data grids, with Close and "Copy as text" buttons. The public constructors take either a ready
 * document or a loader, and both chain to the private constructor that builds the frame. The
 * loader runs synchronously on the first Shown event, with a placeholder label and a wait cursor,
 * and any failure replaces the content with an error line. BuildContent clears and refills the
 * content panel, keeps the document for copying and enables Copy.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ObteVio.ProjectSummaryLive;

namespace ObteVio.Palette
{
    public sealed class ProjectSummaryForm : Form
    {
        private readonly Button copy;
        private readonly TableLayoutPanel content;
        /// <summary>
        /// Holds the document last passed to BuildContent and is null before that, which is why
        /// Copy starts disabled.
        /// </summary>
        private SummaryDocument document;

        public ProjectSummaryForm(SummaryDocument document) : this()
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            BuildContent(document);
        }

        public ProjectSummaryForm(Func<SummaryDocument> load) : this()
        {
            if (load == null) throw new ArgumentNullException(nameof(load));
            Add(content, new Label { Text = "Collecting the project summary...", AutoSize = true });
            // Makes the loader run at most once even if the Shown handler runs again.
            bool loaded = false;
            Shown += (_, __) =>
            {
                if (loaded) return;
                loaded = true;
                var previous = Cursor.Current;
                Cursor.Current = Cursors.WaitCursor;
                try
                {
                    // Paints the placeholder before load() holds the UI thread.
                    Update();
                    BuildContent(load());
                }
                catch (Exception ex)
                {
                    // BuildContent may have stored the document and added rows before throwing, so
                    // the panel is reset and Copy disabled before the error text is added at row
                    // 0.
                    content.Controls.Clear();
                    content.RowStyles.Clear();
                    content.RowCount = 0;
                    copy.Enabled = false;
                    Add(content, new Label { Text = "The project summary could not be built: " + ex.Message, AutoSize = true });
                }
                finally
                {
                    Cursor.Current = previous;
                }
            };
        }

        private ProjectSummaryForm()
        {
            Text = "Project Summary";
            ClientSize = new Size(920, 760);
            MinimumSize = new Size(640, 480);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9f);
            // With right-to-left flow, the first control added (Close) sits at the right edge and
            // Copy sits to its left.
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
            var close = new Button { Text = "Close", DialogResult = DialogResult.OK, Size = new Size(96, 30) };
            copy = new Button { Text = "Copy as text", Size = new Size(110, 30), Enabled = false };
            copy.Click += (_, __) =>
            {
                try { Clipboard.SetText(ProjectSummaryDocument.ToPlainText(document)); }
                catch (Exception ex) { MessageBox.Show(this, "Could not copy the summary: " + ex.Message, Text); }
            };
            close.Click += (_, __) => Close();
            bottom.Controls.Add(close);
            bottom.Controls.Add(copy);
            AcceptButton = close;
            // Enter and Esc both close the form.
            CancelButton = close;
            // The auto-sized content table is docked to the top inside this AutoScroll panel, so
            // it grows with its rows and the outer panel scrolls.
            var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            // AddRows lets Add place controls past the initial RowCount.
            content = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = new Padding(18), GrowStyle = TableLayoutPanelGrowStyle.AddRows };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            scroll.Controls.Add(content);
            Controls.Add(scroll);
            Controls.Add(bottom);
        }

        private void BuildContent(SummaryDocument document)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            this.document = document;
            content.Controls.Clear();
            content.RowStyles.Clear();
            content.RowCount = 0;
            Add(content, Heading(document.Title, 16));
            Add(content, new Label { Text = document.Subtitle, AutoSize = true, ForeColor = Color.DimGray });
            foreach (var section in document.Sections)
            {
                Add(content, Heading(section.Heading, 11));
                var grid = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 2 };
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                foreach (var line in section.Lines)
                {
                    // The row index is read before the increment, so RowCount 0 gives row 0 and
                    // leaves RowCount at 1.
                    int row = grid.RowCount++; grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                    grid.Controls.Add(new Label { Text = line.Label, AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(6, 4, 6, 4) }, 0, row);
                    // The value column is its own vertical stack: under the
                    // (possibly wrapped) value sits the regulation it cites.
                    // The value wraps at the width of this stack.
                    var values = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 1 };
                    values.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                    var value = new Label { Text = line.Value, AutoSize = true, Dock = DockStyle.Top, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(0, 4, 0, 4) };
                    values.Controls.Add(value);
                    if (!string.IsNullOrEmpty(line.NecRef))
                    {
                        values.Controls.Add(new Label { Text = line.NecRef, AutoSize = true, Dock = DockStyle.Top, Font = new Font("Segoe UI", 8f, FontStyle.Italic), ForeColor = Color.Gray });
                    }
                    // A zero height in MaximumSize limits only the width, so the value wraps at
                    // the stack's width, with a floor of 100 px.
                    values.SizeChanged += (_, __) => { value.MaximumSize = new Size(Math.Max(100, values.ClientSize.Width), 0); };
                    grid.Controls.Add(values, 1, row);
                }
                Add(content, grid);
            }
            foreach (var table in document.Tables)
            {
                Add(content, Heading(table.Title, 11));
                var grid = new DataGridView
                {
                    ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
                    ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize, Dock = DockStyle.Top,
                    Height = Math.Min(360, Math.Max(80, 52 + table.Rows.Count * 24)), BackgroundColor = Color.White, BorderStyle = BorderStyle.FixedSingle
                };
                grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
                for (int i = 0; i < table.Columns.Length; i++)
                    grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Column" + i, HeaderText = table.Columns[i], SortMode = DataGridViewColumnSortMode.Automatic });
                foreach (var row in table.Rows) grid.Rows.Add(row);
                Add(content, grid);
            }
            // Copy is enabled only after every section and table has been added.
            copy.Enabled = true;
        }

        private static Label Heading(string text, float size) => new Label
        {
            Text = text, AutoSize = true, Font = new Font("Segoe UI", size, FontStyle.Bold),
            ForeColor = Color.FromArgb(0, 90, 160), Margin = new Padding(0, 14, 0, 6)
        };

        private static void Add(TableLayoutPanel panel, Control control)
        {
            // Each call appends one auto-sized row to the single-column panel and puts the control
            // in it.
            int row = panel.RowCount++; panel.RowStyles.Add(new RowStyle(SizeType.AutoSize)); panel.Controls.Add(control, 0, row);
        }
    }
}
