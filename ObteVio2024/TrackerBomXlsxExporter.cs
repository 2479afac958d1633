/*
 * Writes an Excel workbook with EPPlus from a computed BOM, the row layout, optional pile
 * coordinates and an optional harness list. Write creates seven worksheets in a fixed order in one
 * package, then saves it to the caller's stream. GeneratePileCoordinates can prepare the pile list
 * by spacing piles evenly along each row axis and sampling terrain height when given.
 * AggregateHarnessExtensions can prepare the harness data by counting module drops per type, gauge
 * and millimeter-rounded length for the Cable Tray tab. The BOM-style tabs share one header writer
 * and one row writer, so their columns stay Category, Description, Unit, Quantity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ObteVio
{
    /// <summary>
    /// Per-pile coordinate record. The exporter writes these
    /// rows verbatim into the "Piling" tab.
    /// </summary>
    public class PileRecord
    {
        /// <summary>
        /// In lists from GeneratePileCoordinates this is a 1-based running number across all rows,
        /// not within a row.
        /// </summary>
        public int PileIndex { get; set; }
        public int RowIndex { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        /// <summary>
        /// Set to 0 by GeneratePileCoordinates when no terrain interpolator is supplied.
        /// </summary>
        public double TerrainZ { get; set; }
        public double PileHeightAboveGrade { get; set; }
    }

    /// <summary>
    /// Per-(HarnessType × CableGaugeAwg × DropLengthM) count of module drops
    /// summed across all supplied harnesses, written to the "Cable Tray" tab.
    /// </summary>
    public class HarnessExtensionSummary
    {
        public HarnessType Type { get; set; }
        public int CableGaugeAwg { get; set; }
        public double DropLengthM { get; set; }
        public int Count { get; set; }
        /// <summary>
        /// Derived on each read, not stored. Example: a 1.5 m drop counted 4 times gives 6.0 m.
        /// </summary>
        public double TotalLengthM { get { return DropLengthM * Count; } }
    }

    /// <summary>
    /// Tracker BOM Excel exporter.
    /// Writes a multi-tab workbook:
    ///   Overview · By Area · Modules · Cable Tray · Layout · Electrical
    ///   · Piling (per-pile X/Y coordinates).
    /// </summary>
    public static class TrackerBomXlsxExporter
    {
        /// <summary>
        /// A static constructor runs once before any member of the class is first used, so the
        /// encodings are registered before Write runs.
        /// </summary>
        static TrackerBomXlsxExporter()
        {
            // Make code-page encodings available.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// Write the BOM workbook to <paramref name="outStream"/>.
        /// </summary>
        public static void Write(
            Stream outStream,
            TrackerBomResult bom,
            IReadOnlyList<TrackerRow> rows,
            IReadOnlyList<PileRecord> piles = null,
            IReadOnlyList<HarnessSpec> harnesses = null)
        {
            if (outStream == null) throw new ArgumentNullException(nameof(outStream));
            if (bom == null) throw new ArgumentNullException(nameof(bom));
            if (rows == null) throw new ArgumentNullException(nameof(rows));

            // The tabs appear in the order of these calls. Each writer adds its own uniquely named
            // sheet once per package.
            using (var pkg = new OfficeOpenXml.ExcelPackage())
            {
                WriteOverview(pkg, bom);
                WriteByArea(pkg, bom);
                WriteModules(pkg, bom);
                WriteCableTray(pkg, harnesses);
                WriteLayout(pkg, rows);
                WriteElectrical(pkg, bom);
                WritePiling(pkg, piles);
                // The whole package is written into outStream at this point. The stream itself is
                // supplied and owned by the caller.
                pkg.SaveAs(outStream);
            }
        }

        /// <summary>
        /// Generates a per-pile X/Y coordinate list along each row axis
        /// for the given pile spacing.
        /// </summary>
        public static List<PileRecord> GeneratePileCoordinates(
            IReadOnlyList<TrackerRow> rows,
            double pileSpacingM,
            TerrainGridInterpolator terrain = null,
            double pileHeightAboveGradeM = 1.2)
        {
            if (rows == null) throw new ArgumentNullException(nameof(rows));
            if (pileSpacingM <= 0) throw new ArgumentException("pileSpacingM must be > 0.", nameof(pileSpacingM));

            var list = new List<PileRecord>();
            int pileIdx = 1;
            foreach (var r in rows)
            {
                // The axis vector is in drawing units, which can differ from the physical meters
                // in PhysicalLengthMeters.
                double dx = r.AxisEnd.Item1 - r.AxisStart.Item1;
                double dy = r.AxisEnd.Item2 - r.AxisStart.Item2;
                double axisLen = Math.Sqrt(dx * dx + dy * dy);
                // A degenerate axis would divide by zero below, so the row is skipped. It yields
                // no piles and consumes no index.
                if (axisLen < 1e-9) continue;

                // scale the pile spacing from physical length to drawing axis length
                double railPerLen = r.PhysicalLengthMeters / axisLen;
                // Example: 100 drawing units for a 50 m rail gives 0.5 m per unit, so 5 m spacing
                // becomes 10 units. A zero physical length makes this infinite, which leads to the
                // two-pile minimum.
                double stepEach = pileSpacingM / railPerLen;
                // Intervals plus one end pile: 100 / 10 gives 11 piles. That is one more than the
                // calculator's Ceiling(length / spacing) estimate for the same row.
                int steps = (int)Math.Ceiling(axisLen / stepEach) + 1;
                if (steps < 2) steps = 2;
                // The actual step is shrunk so the steps divide the axis evenly. The first pile
                // lands exactly on AxisStart and the last on AxisEnd.
                double stepX = axisLen / (steps - 1);

                // The unit direction of the axis moves each pile along it.
                double cosA = dx / axisLen;
                double sinA = dy / axisLen;

                for (int s = 0; s < steps; s++)
                {
                    double alongT = s * stepX;
                    double x = r.AxisStart.Item1 + cosA * alongT;
                    double y = r.AxisStart.Item2 + sinA * alongT;
                    // Without an interpolator every pile gets height 0.
                    double z = terrain?.InterpolateZ(x, y) ?? 0.0;
                    list.Add(new PileRecord
                    {
                        PileIndex = pileIdx++,
                        RowIndex = r.RowIndex,
                        X = x,
                        Y = y,
                        TerrainZ = z,
                        PileHeightAboveGrade = pileHeightAboveGradeM
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// Groups a harness list into per-(HarnessType × CableGaugeAwg ×
        /// DropLengthM) summaries. Drop lengths bucket to 1 mm resolution.
        /// </summary>
        public static List<HarnessExtensionSummary> AggregateHarnessExtensions(IReadOnlyList<HarnessSpec> harnesses)
        {
            // Entries that are null, or whose drop list is null, are skipped below. Only the list
            // argument itself must be non-null.
            if (harnesses == null) throw new ArgumentNullException(nameof(harnesses));
            var dict = new Dictionary<(HarnessType type, int awg, long dl), int>();
            foreach (var h in harnesses)
            {
                if (h?.ModuleDropLengthsM == null) continue;
                foreach (var dl in h.ModuleDropLengthsM)
                {
                    // bucket to 1 mm resolution
                    long dlMm = (long)Math.Round(dl * 1000.0);
                    // Keying on whole millimeters merges lengths that differ only by
                    // floating-point noise, such as 1.2 and 1.2000000001.
                    var key = (h.Type, h.CableGaugeAwg, dlMm);
                    if (dict.ContainsKey(key)) dict[key]++;
                    else dict[key] = 1;
                }
            }
            var list = new List<HarnessExtensionSummary>(dict.Count);
            foreach (var kv in dict)
            {
                list.Add(new HarnessExtensionSummary
                {
                    Type = kv.Key.type,
                    CableGaugeAwg = kv.Key.awg,
                    DropLengthM = kv.Key.dl / 1000.0,
                    Count = kv.Value
                });
            }
            // deterministic ordering: Type asc → AWG asc → DropLengthM asc
            list.Sort((a, b) =>
            {
                // Types are ordered by their enum names compared ordinally, not by their numeric
                // values.
                int c = string.CompareOrdinal(a.Type.ToString(), b.Type.ToString());
                if (c != 0) return c;
                c = a.CableGaugeAwg.CompareTo(b.CableGaugeAwg);
                if (c != 0) return c;
                return a.DropLengthM.CompareTo(b.DropLengthM);
            });
            return list;
        }

        #region "Tab writers (EPPlus)"

        private static void WriteOverview(OfficeOpenXml.ExcelPackage pkg, TrackerBomResult bom)
        {
            var ws = pkg.Workbook.Worksheets.Add("Overview");
            ws.Cells[1, 1].Value = "Metric"; ws.Cells[1, 2].Value = "Value"; ws.Cells[1, 3].Value = "Unit";
            ws.Cells[1, 1, 1, 3].Style.Font.Bold = true;
            // The object cast on the last entry makes the tuple's middle member object. Without
            // it, the ints would be widened to double, so this keeps integer totals as integers in
            // the cells.
            var kvps = new[]
            {
                ("Total rows (sections)", bom.TotalRows, "ea"),
                ("Total modules", bom.TotalModules, "ea"),
                ("Total tube length", bom.TotalTubeLengthM, "m"),
                ("Total piles", bom.TotalPiles, "ea"),
                ("Total drive units", bom.TotalDriveUnits, "ea"),
                ("DC nameplate capacity", (object)bom.TotalDcCapacityKwp, "kWp")
            };
            for (int i = 0; i < kvps.Length; i++)
            {
                // EPPlus cells are 1-based, and data starts in row 2 under the header.
                ws.Cells[i + 2, 1].Value = kvps[i].Item1;
                ws.Cells[i + 2, 2].Value = kvps[i].Item2;
                ws.Cells[i + 2, 3].Value = kvps[i].Item3;
            }
        }

        private static void WriteByArea(OfficeOpenXml.ExcelPackage pkg, TrackerBomResult bom)
        {
            var ws = pkg.Workbook.Worksheets.Add("By Area");
            WriteBomHeader(ws);
            int row = 2;
            // GroupBy keeps categories in order of first appearance and gathers lines of the same
            // category together. A null category groups as an empty string.
            foreach (var grp in bom.Lines.GroupBy(l => l.Category ?? ""))
            {
                foreach (var l in grp)
                {
                    WriteBomRow(ws, row, l);
                    row++;
                }
            }
        }

        private static void WriteModules(OfficeOpenXml.ExcelPackage pkg, TrackerBomResult bom)
        {
            var ws = pkg.Workbook.Worksheets.Add("Modules");
            WriteBomHeader(ws);
            int r = 2;
            // This matches the calculator's "Module" category by exact, case-sensitive string.
            foreach (var l in bom.Lines.Where(l => l.Category == "Module"))
            {
                WriteBomRow(ws, r, l);
                r++;
            }
        }

        private static void WriteCableTray(OfficeOpenXml.ExcelPackage pkg, IReadOnlyList<HarnessSpec> harnesses)
        {
            var ws = pkg.Workbook.Worksheets.Add("Cable Tray");
            // A null list produces only a message with no header, while an empty list produces a
            // header with no rows.
            if (harnesses == null)
            {
                ws.Cells[1, 1].Value = "Cable / harness detail will be populated when Q27 (Harness Manager) ships. Placeholder tab for parity.";
                return;
            }
            string[] headerNames = { "HarnessType", "CableGaugeAwg", "DropLengthM", "Count", "TotalLengthM" };
            for (int i = 0; i < headerNames.Length; i++)
                ws.Cells[1, i + 1].Value = headerNames[i];
            ws.Cells[1, 1, 1, headerNames.Length].Style.Font.Bold = true;
            var summaries = AggregateHarnessExtensions(harnesses);
            int r = 2;
            foreach (var s in summaries)
            {
                ws.Cells[r, 1].Value = s.Type.ToString();
                ws.Cells[r, 2].Value = s.CableGaugeAwg;
                ws.Cells[r, 3].Value = s.DropLengthM;
                ws.Cells[r, 4].Value = s.Count;
                // This repeats the TotalLengthM calculation inline.
                ws.Cells[r, 5].Value = s.DropLengthM * s.Count;
                r++;
            }
        }

        private static void WriteLayout(OfficeOpenXml.ExcelPackage pkg, IReadOnlyList<TrackerRow> rows)
        {
            var ws = pkg.Workbook.Worksheets.Add("Layout");
            string[] headerNames = { "RowIndex", "AxisStartX", "AxisStartY", "AxisEndX", "AxisEndY",
                "LengthMeters", "RailOverhangM", "PhysicalLengthMeters", "ModuleSlots" };
            for (int i = 0; i < headerNames.Length; i++)
                ws.Cells[1, i + 1].Value = headerNames[i];
            ws.Cells[1, 1, 1, headerNames.Length].Style.Font.Bold = true;
            int r = 2;
            // One sheet row per TrackerRow, in input order.
            foreach (var row in rows)
            {
                ws.Cells[r, 1].Value = row.RowIndex;
                ws.Cells[r, 2].Value = row.AxisStart.Item1;
                ws.Cells[r, 3].Value = row.AxisStart.Item2;
                ws.Cells[r, 4].Value = row.AxisEnd.Item1;
                ws.Cells[r, 5].Value = row.AxisEnd.Item2;
                ws.Cells[r, 6].Value = row.LengthMeters;
                ws.Cells[r, 7].Value = row.RailOverhangM;
                ws.Cells[r, 8].Value = row.PhysicalLengthMeters;
                ws.Cells[r, 9].Value = row.ModuleSlots;
                r++;
            }
        }

        private static void WriteElectrical(OfficeOpenXml.ExcelPackage pkg, TrackerBomResult bom)
        {
            var ws = pkg.Workbook.Worksheets.Add("Electrical");
            WriteBomHeader(ws);
            int r = 2;
            foreach (var l in bom.Lines.Where(l => l.Category == "DC Capacity"))
            {
                WriteBomRow(ws, r, l);
                r++;
            }
            // r still being 2 means no "DC Capacity" line was found.
            if (r == 2) ws.Cells[r, 1].Value = "No electrical line items. Provide module.PmaxW to populate.";
        }

        private static void WritePiling(OfficeOpenXml.ExcelPackage pkg, IReadOnlyList<PileRecord> piles)
        {
            var ws = pkg.Workbook.Worksheets.Add("Piling");
            string[] headerNames = { "PileIndex", "RowIndex", "X", "Y", "TerrainZ", "PileHeightAboveGrade" };
            for (int i = 0; i < headerNames.Length; i++)
                ws.Cells[1, i + 1].Value = headerNames[i];
            ws.Cells[1, 1, 1, headerNames.Length].Style.Font.Bold = true;
            // A null list and an empty list both produce a header followed by a message row.
            if (piles == null || piles.Count == 0)
            {
                ws.Cells[2, 1].Value = "Pile coordinates not provided. Call GeneratePileCoordinates or supply a pile list to populate.";
                return;
            }
            int r = 2;
            foreach (var p in piles)
            {
                ws.Cells[r, 1].Value = p.PileIndex;
                ws.Cells[r, 2].Value = p.RowIndex;
                ws.Cells[r, 3].Value = p.X;
                ws.Cells[r, 4].Value = p.Y;
                ws.Cells[r, 5].Value = p.TerrainZ;
                ws.Cells[r, 6].Value = p.PileHeightAboveGrade;
                r++;
            }
        }

        /// <summary>
        /// Shared by the By Area, Modules and Electrical tabs so their four columns line up.
        /// </summary>
        private static void WriteBomHeader(OfficeOpenXml.ExcelWorksheet ws)
        {
            ws.Cells[1, 1].Value = "Category";
            ws.Cells[1, 2].Value = "Description";
            ws.Cells[1, 3].Value = "Unit";
            ws.Cells[1, 4].Value = "Quantity";
            ws.Cells[1, 1, 1, 4].Style.Font.Bold = true;
        }

        /// <summary>
        /// Writes a line's four fields in the same column order as WriteBomHeader.
        /// </summary>
        private static void WriteBomRow(OfficeOpenXml.ExcelWorksheet ws, int row, BomLine line)
        {
            ws.Cells[row, 1].Value = line.Category;
            ws.Cells[row, 2].Value = line.Description;
            ws.Cells[row, 3].Value = line.Unit;
            ws.Cells[row, 4].Value = line.Quantity;
        }
        #endregion
    }
}
