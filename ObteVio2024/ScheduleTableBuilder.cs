using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio
{
    /// <summary>
    /// Creates native AutoCAD Table objects for schedule data.
    ///
    /// A Table is an AutoCAD entity (like a block reference or dimension) that
    /// renders a grid of cells with borders. It supports:
    ///   - Text in any cell
    ///   - Merged headers
    ///   - Custom column widths
    ///   - Row/column banding
    ///   - Standard border display
    ///
    /// This produces professional-looking schedules that any AHJ/engineer
    /// recognizes as standard electrical design deliverables.
    /// </summary>
    internal class ScheduleTableBuilder
    {
        /// <summary>Schedule title (displayed in the title row).</summary>
        public string Title { get; set; }

        /// <summary>Column header names.</summary>
        public string[] Headers { get; set; }

        /// <summary>Data rows — each row is an array of cell strings.</summary>
        public List<string[]> Rows { get; set; } = new List<string[]>();

        /// <summary>
        /// Creates the schedule table at the specified position.
        /// Returns the table entity; the caller adds it to a space.
        /// </summary>
        public Table Build(Database db, Point3d insertionPt)
        {
            // The header count fixes the column count; without headers there is nothing to size
            // the table by.
            if (Headers == null || Headers.Length == 0)
                throw new InvalidOperationException("Headers must be set before building a table.");

            int numCols = Headers.Length;
            int numDataRows = Rows.Count;
            // Total rows: title + header + data rows
            int numRows = 2 + numDataRows;

            // Text height from drawing settings or default
            double textHeight = db.Textsize;
            // A zero or negative drawing text size falls back to 2.5, so widths and heights are
            // never zero.
            if (textHeight <= 0) textHeight = 2.5;
            double titleHeight = textHeight * 1.2;
            double headerHeight = textHeight;
            double rowHeight = textHeight * 2.5;

            // Calculate column widths based on content
            double[] colWidths = ComputeColumnWidths(textHeight);

            // Create the table
            Table table = new Table();
            // The style must be set before SetDatabaseDefaults and SetSize, because the cell
            // formatting comes from the style rather than from merges.
            table.TableStyle = db.Tablestyle;
            table.SetDatabaseDefaults();

            // Set position
            table.Position = insertionPt;

            // Set size
            table.SetSize(numRows, numCols);

            // Set row heights
            for (int r = 0; r < numRows; r++)
            {
                // Every row, including the title and header, gets the data row height. titleHeight
                // and headerHeight only size the text.
                table.Rows[r].Height = rowHeight;
            }

            // Set column widths
            for (int c = 0; c < numCols; c++)
            {
                table.Columns[c].Width = colWidths[c];
            }

            // ── Title row ──
            table.Cells[0, 0].TextString = Title ?? "SCHEDULE";
            table.Cells[0, 0].TextHeight = titleHeight;
            // Note: Merge cells not used — TableStyle controls visual formatting

            // ── Header row ──
            for (int c = 0; c < numCols; c++)
            {
                table.Cells[1, c].TextString = Headers[c];
                table.Cells[1, c].TextHeight = headerHeight;
            }

            // ── Data rows ──
            for (int r = 0; r < numDataRows; r++)
            {
                string[] row = Rows[r];
                // A row shorter than the header leaves its trailing cells blank. Extra values
                // beyond the header count are dropped.
                for (int c = 0; c < numCols && c < row.Length; c++)
                {
                    // Data cells reuse the header text height, while row height stays at 2.5 × the
                    // text height.
                    table.Cells[r + 2, c].TextString = row[c] ?? "";
                    table.Cells[r + 2, c].TextHeight = headerHeight;
                }
            }

            // Generate the table graphics
            table.GenerateLayout();

            return table;
        }

        /// <summary>
        /// Computes column widths based on header and content lengths.
        /// </summary>
        private double[] ComputeColumnWidths(double textHeight)
        {
            int numCols = Headers.Length;
            double[] widths = new double[numCols];

            // Approximate character width at this text height
            double charWidth = textHeight * 0.7;
            double minWidth = textHeight * 4;  // minimum cell width
            double maxWidth = textHeight * 25; // maximum cell width

            for (int c = 0; c < numCols; c++)
            {
                // A null header counts as zero characters, so the width comes from the data or
                // from the minimum.
                int maxLen = Headers[c]?.Length ?? 0;

                foreach (var row in Rows)
                {
                    // Short rows and null cells are ignored here, just as Build leaves those cells
                    // blank.
                    if (c < row.Length && row[c] != null)
                    {
                        maxLen = Math.Max(maxLen, row[c].Length);
                    }
                }

                // Add some padding (2 chars each side)
                widths[c] = Math.Max(minWidth, Math.Min(maxWidth, (maxLen + 4) * charWidth));
            }

            return widths;
        }

        // ═══════════════════════════════════════════════════════
        //  Static helpers — insert tables with a point prompt
        // ═══════════════════════════════════════════════════════

        /// <summary>
        /// Inserts a single schedule table with a point prompt.
        /// </summary>
        public static bool InsertSingle(ScheduleTableBuilder builder)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return false;

            Database db = doc.Database;
            Editor ed = doc.Editor;

            // Prompt for insertion point
            PromptPointOptions ppo = new PromptPointOptions(
                "\nPick table insertion point (top-left corner): ");
            ppo.AllowNone = false;

            PromptPointResult ppr = ed.GetPoint(ppo);
            // A cancel or any other non-OK result aborts before the document is locked, so nothing
            // is written.
            if (ppr.Status != PromptStatus.OK) return false;

            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The table is built inside the transaction and lock, so the layout runs against
                // the open database before the table is appended.
                Table table = builder.Build(db, ppr.Value);

                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(
                    db.CurrentSpaceId, OpenMode.ForWrite);
                btr.AppendEntity(table);
                tr.AddNewlyCreatedDBObject(table, true);
                tr.Commit();

                // The message reports only data rows; the title and header rows are not counted.
                ed.WriteMessage($"\nInserted {builder.Title} ({builder.Rows.Count} rows).");
            }
            return true;
        }

        /// <summary>
        /// Inserts all schedule tables stacked vertically starting at a picked point.
        /// </summary>
        public static int InsertAll(List<ScheduleTableBuilder> builders)
        {
            if (builders == null || builders.Count == 0) return 0;

            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return 0;

            Database db = doc.Database;
            Editor ed = doc.Editor;

            PromptPointOptions ppo = new PromptPointOptions(
                $"\nPick insertion point for {builders.Count} schedule(s) (top-left corner): ");
            ppo.AllowNone = false;

            PromptPointResult ppr = ed.GetPoint(ppo);
            if (ppr.Status != PromptStatus.OK) return 0;

            // The gap scales with the drawing text size; with Textsize 2.5 it is 10 units. A zero
            // or negative size falls back to a flat 10.
            double gapBetweenTables = db.Textsize > 0 ? db.Textsize * 4 : 10;
            int inserted = 0;

            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(
                    db.CurrentSpaceId, OpenMode.ForWrite);

                // The layer must exist before any table is assigned to it. Once it exists it is
                // reused unchanged, so a user's colour change on it survives later runs.
                EnsureLayer(db, tr, "LEAF-SCHEDULES");

                double currentY = ppr.Value.Y;

                foreach (var builder in builders)
                {
                    // A builder with no headers or no data rows is skipped, so it leaves no gap in
                    // the stack and is not counted in the returned total.
                    if (builder.Headers == null || builder.Rows.Count == 0) continue;

                    var insertPt = new Point3d(ppr.Value.X, currentY, 0);
                    Table table = builder.Build(db, insertPt);
                    table.Layer = "LEAF-SCHEDULES";
                    btr.AppendEntity(table);
                    tr.AddNewlyCreatedDBObject(table, true);

                    // Move down for next table
                    double tableHeight = table.Height;
                    // Tables stack downward: the next top edge sits this table's full height plus
                    // the gap below the last one. Table.Height is only final after Build has run
                    // GenerateLayout.
                    currentY -= (tableHeight + gapBetweenTables);
                    inserted++;
                }

                tr.Commit();
                ed.WriteMessage($"\nInserted {inserted} schedule table(s).");
            }

            return inserted;
        }

        /// <summary>Creates the schedule layer if it doesn't exist.</summary>
        private static void EnsureLayer(Database db, Transaction tr, string layerName)
        {
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (lt.Has(layerName)) return;

            // The table was opened for read to test for the name; it must be upgraded before a
            // record can be added.
            lt.UpgradeOpen();
            var ltr = new LayerTableRecord();
            ltr.Name = layerName;
            // Colour index 8 is gray, which marks the schedule layer.
            ltr.Color = Color.FromColorIndex(ColorMethod.ByAci, 8); // Gray
            lt.Add(ltr);
            tr.AddNewlyCreatedDBObject(ltr, true);
        }
    }
}
