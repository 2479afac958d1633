/*
 * Shows a SummaryDocument in a scrollable window: the title, the subtitle, a label/value grid for
 * each section and a read-only grid for each table, plus a button that copies a plain-text version
 * to the clipboard. The private constructor builds the empty shell. One public constructor fills
 * it at once. The other shows a placeholder and runs a loader on the first Shown event, replacing
 * the placeholder with the content or an error message. BuildContent clears and rebuilds the
 * single-column content panel and enables Copy only after a full build, so Copy stays disabled
 * while loading and after a failed load.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ObteVio.ProjectSummaryLive;

namespace ObteVio.Palette
{
    /// <summary>The read-only, copyable, richly formatted project summary.</summary>
    public sealed class ProjectSummaryForm : Form
    {
        private readonly Button copy;
        private readonly TableLayoutPanel content;
        /// <summary>
        /// The last document built, which the Copy handler reads. Copy is disabled until this has
        /// been set.
        /// </summary>
        private SummaryDocument document;

        /// <summary>
        /// Builds the content synchronously, before the form is shown.
        /// </summary>
        public ProjectSummaryForm(SummaryDocument document)
            : this()
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            BuildContent(document);
        }

        /// <summary>
        /// Opens at once and fills once shown. Building it does slow work (engine queries and a
        /// print-to-PDF), and building before opening froze the command line until everything
        /// was ready.
        /// </summary>
        public ProjectSummaryForm(Func<SummaryDocument> load)
            : this()
        {
            if (load == null) throw new ArgumentNullException(nameof(load));
            Add(content, new Label { Text = "Collecting the project summary...", AutoSize = true });
            // Guards against running load a second time if the Shown handler is invoked again.
            bool loaded = false;
            Shown += (s, e) =>
            {
                if (loaded) return;
                loaded = true;
                // The wait cursor is restored in finally, whether load succeeds or throws.
                Cursor originalCursor = Cursor.Current;
                Cursor.Current = Cursors.WaitCursor;
                try
                {
                    Update(); // make the placeholder visible before the slow collection starts
                    // load and the build both run on the UI thread inside the Shown handler, so
                    // the form does not respond until they return.
                    BuildContent(load());
                }
                catch (Exception ex)
                {
                    // Clears any rows left by a BuildContent that threw partway through before
                    // adding the error label. RowCount must be reset along with the styles because
                    // Add takes the next row index from it.
                    content.Controls.Clear();
                    content.RowStyles.Clear();
                    content.RowCount = 0;
                    copy.Enabled = false;
                    Add(content, new Label
                    {
                        Text = "The project summary could not be built: " + ex.Message,
                        AutoSize = true,
                    });
                }
                finally
                {
                    Cursor.Current = originalCursor;
                }
            };
        }

        private ProjectSummaryForm()
        {
            Text = "Project Summary";
            ClientSize = new Size(920, 760);
            MinimumSize = new Size(640, 480);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9F);

            var footer = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 48,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(8),
            };
            var close = new Button { Text = "Close", DialogResult = DialogResult.OK, Size = new Size(96, 30) };
            // Stays disabled until BuildContent finishes.
            copy = new Button { Text = "Copy as text", Size = new Size(110, 30), Enabled = false };
            copy.Click += (s, e) =>
            {
                try
                {
                    // A clipboard failure, such as the clipboard being held by another process, is
                    // shown in a message box rather than thrown.
                    Clipboard.SetText(ProjectSummaryDocument.ToPlainText(document));
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Could not copy the summary: " + ex.Message, Text);
                }
            };
            close.Click += (s, e) => Close();
            footer.Controls.Add(close);
            footer.Controls.Add(copy);
            // Enter and Esc both close the form.
            AcceptButton = close;
            CancelButton = close;

            // content is docked Top with AutoSize inside an AutoScroll panel, so it grows with its
            // rows and the outer panel provides the scrollbar.
            var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            content = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 1,
                Padding = new Padding(18),
                GrowStyle = TableLayoutPanelGrowStyle.AddRows,
            };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            scroll.Controls.Add(content);
            Controls.Add(scroll);
            // Added after the Fill panel, so the footer is docked first and the Fill panel takes
            // the area above it.
            Controls.Add(footer);
        }

        /// <summary>
        /// Used by both public constructors. It resets the rows first, so a rebuild replaces the
        /// content instead of appending to it.
        /// </summary>
        private void BuildContent(SummaryDocument document)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            this.document = document;
            content.Controls.Clear();
            content.RowStyles.Clear();
            content.RowCount = 0;
            Add(content, Heading(document.Title, 16F));
            Add(content, new Label
            {
                Text = document.Subtitle,
                AutoSize = true,
                ForeColor = Color.DimGray,
            });

            foreach (SummarySection section in document.Sections)
            {
                Add(content, Heading(section.Heading, 11F));
                var grid = new TableLayoutPanel
                {
                    AutoSize = true,
                    Dock = DockStyle.Top,
                    ColumnCount = 2,
                };
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200F));
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                foreach (SummaryLine line in section.Lines)
                {
                    // RowCount++ yields the old count as the new row index, for example 0 for the
                    // first line, and grows the grid by one row.
                    int row = grid.RowCount++;
                    grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                    grid.Controls.Add(new Label
                    {
                        Text = line.Label,
                        AutoSize = true,
                        ForeColor = Color.DimGray,
                        Margin = new Padding(6, 4, 6, 4),
                    }, 0, row);
                    // A nested one-column panel stacks the bold value above the optional italic
                    // NecRef text.
                    var values = new TableLayoutPanel
                    {
                        AutoSize = true,
                        Dock = DockStyle.Top,
                        ColumnCount = 1,
                    };
                    values.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                    var value = new Label
                    {
                        Text = line.Value,
                        AutoSize = true,
                        Dock = DockStyle.Top,
                        Font = new Font(Font, FontStyle.Bold),
                        Margin = new Padding(0, 4, 0, 4),
                    };
                    values.Controls.Add(value);
                    if (!string.IsNullOrEmpty(line.NecRef))
                    {
                        values.Controls.Add(new Label
                        {
                            Text = line.NecRef,
                            AutoSize = true,
                            Dock = DockStyle.Top,
                            Font = new Font("Segoe UI", 8F, FontStyle.Italic),
                            ForeColor = Color.Gray,
                        });
                    }
                    // Caps the value label at the panel's current width, with a minimum of 100 px,
                    // so the AutoSize label wraps instead of widening the row. A height of 0
                    // leaves the height unbounded.
                    values.SizeChanged += (s, e) => value.MaximumSize = new Size(
                        Math.Max(100, values.ClientSize.Width), 0);
                    grid.Controls.Add(values, 1, row);
                }
                Add(content, grid);
            }

            foreach (SummaryTable table in document.Tables)
            {
                Add(content, Heading(table.Title, 11F));
                // The grid is 52 px plus 24 per row, clamped to 80–360. For example, 3 rows give
                // 124, 0 rows give 80, and 20 rows give 360 with scrolling.
                var data = new DataGridView
                {
                    ReadOnly = true,
                    AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false,
                    RowHeadersVisible = false,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                    AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
                    ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
                    Dock = DockStyle.Top,
                    Height = Math.Min(360, Math.Max(80, 52 + table.Rows.Count * 24)),
                    BackgroundColor = Color.White,
                    BorderStyle = BorderStyle.FixedSingle,
                };
                data.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
                for (int i = 0; i < table.Columns.Length; i++)
                {
                    data.Columns.Add(new DataGridViewTextBoxColumn
                    {
                        Name = "Column" + i,
                        HeaderText = table.Columns[i],
                        SortMode = DataGridViewColumnSortMode.NotSortable,
                    });
                }
                // Each string array fills the cells from left to right in column order.
                foreach (string[] row in table.Rows) data.Rows.Add(row);
                Add(content, data);
            }
            // Reached only when every section and table has been added without throwing.
            copy.Enabled = true;
        }

        private static Label Heading(string text, float size)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Font = new Font("Segoe UI", size, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 90, 160),
                Margin = new Padding(0, 14, 0, 6),
            };
        }

        /// <summary>
        /// Appends the control as a new AutoSize row at the bottom of a single-column panel, using
        /// RowCount as the next index.
        /// </summary>
        private static void Add(TableLayoutPanel panel, Control control)
        {
            int row = panel.RowCount++;
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.Controls.Add(control, 0, row);
        }
    }
}
