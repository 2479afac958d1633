/*
 * Decides whether a panel matrix from AutoCAD and one read from a PDF describe the same layout,
 * and how to map cells between them. TryAlign first accepts an exact row-by-row match of codes.
 * Otherwise, for a PDF without grid breaks, extra sub-grids or bridges, it trims both matrices to
 * the bounding box of cells with code 1. It then compares every box cell under the chosen flip or
 * rotation. MapPdfRow and MapPdfCol use the returned offsets and orientation to convert AutoCAD
 * coordinates, and DescribeMismatch walks the same checks to explain a failure in text.
 */
namespace ObteVio
{
    using System;
    using Newtonsoft.Json;


    public static class PanelMatrixMatcher
    {
        /// <summary>
        /// For a concrete sub-grid (non-negative id), only an untransformed, exact match is
        /// accepted. A negative id also allows trimmed and transformed alignments.
        /// </summary>
        public static PanelMatrixAlignment TryAlignImportGrid(MatrixJson autocad, MatrixJson pdf,
            PanelMatrixOrientation orientation, int subGridId)
        {
            if (subGridId >= 0 && orientation != PanelMatrixOrientation.Identity)
            {
                return null;
            }

            PanelMatrixAlignment alignment = TryAlign(autocad, pdf, orientation);
            return subGridId < 0 || alignment == null || alignment.Exact ? alignment : null;
        }

        public static PanelMatrixAlignment TryAlign(MatrixJson autocad, MatrixJson pdf)
        {
            return TryAlign(autocad, pdf, PanelMatrixOrientation.Identity);
        }

        public static PanelMatrixAlignment TryAlign(MatrixJson autocad, MatrixJson pdf,
            PanelMatrixOrientation orientation)
        {
            if (!IsValid(autocad) || !IsValid(pdf))
            {
                return null;
            }

            // An exact match reports only Rows and the widest row; offsets and orientation are not
            // set on that result.
            if (orientation == PanelMatrixOrientation.Identity && IsExact(autocad, pdf))
            {
                return new PanelMatrixAlignment
                {
                    Exact = true,
                    Rows = autocad.Rows.Count,
                    Cols = Width(autocad)
                };
            }

            // Trimming and transforms are refused for a PDF matrix with grid breaks, several
            // sub-grids or bridges.
            if (!IsPlain(pdf))
            {
                return null;
            }

            Box ac = GetBox(autocad), pd = GetBox(pdf);
            if (ac == null || pd == null || ac.Rows != pd.Rows || ac.Cols != pd.Cols)
            {
                return null;
            }

            // Equal box sizes are not enough: every cell inside the box, including codes other
            // than 1, must agree after the orientation transform.
            if (FirstDifference(autocad, pdf, ac, pd, orientation) != null)
            {
                return null;
            }

            return new PanelMatrixAlignment
            {
                AutocadRowOffset = ac.Row,
                AutocadColOffset = ac.Col,
                PdfRowOffset = pd.Row,
                PdfColOffset = pd.Col,
                Rows = ac.Rows,
                Cols = ac.Cols,
                Orientation = orientation
            };
        }

        /// <summary>
        /// Both mappers expect an alignment from TryAlign and a coordinate inside the AutoCAD box.
        /// For example, with AutocadRowOffset 2, PdfRowOffset 0, Rows 4 and FlipRows, AutoCAD row 2
        /// maps to PDF row 0 + (4 - 1 - 0) = 3.
        /// </summary>
        public static int MapPdfRow(PanelMatrixAlignment a, int autocadRow)
        {
            return a.PdfRowOffset + TransformRow(autocadRow - a.AutocadRowOffset, a.Rows, a.Orientation);
        }

        public static int MapPdfCol(PanelMatrixAlignment a, int autocadCol)
        {
            return a.PdfColOffset + TransformCol(autocadCol - a.AutocadColOffset, a.Cols, a.Orientation);
        }

        /// <summary>
        /// Mirrors a box-relative row for FlipRows and Rotate180, e.g. row 0 of 4 becomes 3. Any
        /// other orientation leaves rows unchanged.
        /// </summary>
        private static int TransformRow(int row, int rows, PanelMatrixOrientation orientation)
        {
            switch (orientation)
            {
                case PanelMatrixOrientation.FlipRows:
                case PanelMatrixOrientation.Rotate180:
                    return rows - 1 - row;
                default:
                    return row;
            }
        }

        /// <summary>
        /// Columns mirror for FlipCols and Rotate180 only.
        /// </summary>
        private static int TransformCol(int col, int cols, PanelMatrixOrientation orientation)
        {
            return orientation == PanelMatrixOrientation.FlipCols ||
                orientation == PanelMatrixOrientation.Rotate180
                ? cols - 1 - col
                : col;
        }

        /// <summary>
        /// Follows TryAlign's order of checks but returns a message naming the first one that
        /// fails. The last case also reports when cells agree but a non-plain PDF blocks edge
        /// trimming, which TryAlign rejects.
        /// </summary>
        public static string DescribeMismatch(MatrixJson autocad, MatrixJson pdf,
            PanelMatrixOrientation orientation = PanelMatrixOrientation.Identity)
        {
            Box ac = IsValid(autocad) ? GetBox(autocad) : null;
            Box pd = IsValid(pdf) ? GetBox(pdf) : null;
            string prefix = Describe("autocad", autocad, ac) + " vs " +
                Describe("pdf", pdf, pd) + $" ({orientation}): ";
            if (!IsValid(autocad) || !IsValid(pdf))
            {
                return prefix + "null or empty matrix, row or panels";
            }

            if (orientation == PanelMatrixOrientation.Identity && IsExact(autocad, pdf))
            {
                return prefix + "exact match";
            }

            if (orientation != PanelMatrixOrientation.Identity && !IsPlain(pdf))
            {
                return prefix + "PDF multi-grid metadata prevents orientation transform";
            }

            if (ac == null || pd == null)
            {
                return prefix + "no panel bounding box";
            }

            if (ac.Rows != pd.Rows || ac.Cols != pd.Cols)
            {
                return prefix + "box sizes differ";
            }

            string diff = FirstDifference(autocad, pdf, ac, pd, orientation);
            return diff == null ? prefix + (IsPlain(pdf) ? "matches after trimming empty edges" :
                "PDF multi-grid metadata prevents edge trimming") : prefix + diff;
        }

        /// <summary>
        /// A matrix is usable only when it has rows, no row or panel is null, and at least one
        /// panel exists anywhere. Rows may differ in length.
        /// </summary>
        private static bool IsValid(MatrixJson matrix)
        {
            if (matrix?.Rows == null || matrix.Rows.Count == 0)
            {
                return false;
            }

            bool hasPanels = false;
            foreach (PanelRowJson row in matrix.Rows)
            {
                if (row?.Panels == null)
                {
                    return false;
                }

                foreach (PanelJson panel in row.Panels)
                {
                    if (panel == null)
                    {
                        return false;
                    }

                    hasPanels = true;
                }
            }

            return hasPanels;
        }

        /// <summary>
        /// Requires identical row counts, identical row lengths and equal codes position by
        /// position, so trailing empty cells count.
        /// </summary>
        private static bool IsExact(MatrixJson a, MatrixJson pdf)
        {
            if (a.Rows.Count != pdf.Rows.Count)
            {
                return false;
            }

            for (int r = 0; r < a.Rows.Count; r++)
            {
                if (a.Rows[r].Panels.Count != pdf.Rows[r].Panels.Count)
                {
                    return false;
                }

                for (int c = 0; c < a.Rows[r].Panels.Count; c++)
                {
                    if (a.Rows[r].Panels[c].Code != pdf.Rows[r].Panels[c].Code)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        private static bool IsPlain(MatrixJson matrix)
        {
            return (matrix.GridBreakRows == null || matrix.GridBreakRows.Count == 0)
                && (matrix.GridBreakCols == null || matrix.GridBreakCols.Count == 0)
                && (matrix.SubGrids == null || matrix.SubGrids.Count <= 1)
                && (matrix.BridgeConnections == null || matrix.BridgeConnections.Count == 0);
        }

        private sealed class Box
        {
            public int Row, Col, Rows, Cols, Panels;
        }

        /// <summary>
        /// Only code 1 extends the box. For example, panels at (1,2) and (3,5) give Row 1, Col 2,
        /// Rows 3, Cols 4. Returns null when no cell has code 1.
        /// </summary>
        private static Box GetBox(MatrixJson matrix)
        {
            int minR = int.MaxValue, minC = int.MaxValue, maxR = -1, maxC = -1, count = 0;
            for (int r = 0; r < matrix.Rows.Count; r++)
                for (int c = 0; c < matrix.Rows[r].Panels.Count; c++)
                    if (matrix.Rows[r].Panels[c].Code == 1)
                    {
                        minR = Math.Min(minR, r); minC = Math.Min(minC, c);
                        maxR = Math.Max(maxR, r); maxC = Math.Max(maxC, c); count++;
                    }
            return count == 0 ? null : new Box
            {
                Row = minR, Col = minC, Rows = maxR - minR + 1,
                Cols = maxC - minC + 1, Panels = count
            };
        }

        private static int Width(MatrixJson matrix)
        {
            int width = 0;
            foreach (PanelRowJson row in matrix.Rows)
            {
                width = Math.Max(width, row.Panels.Count);
            }

            return width;
        }

        /// <summary>
        /// Rows can be shorter than the box is wide, so a column past a row's end reads as code 0.
        /// </summary>
        private static int CodeAt(MatrixJson matrix, int row, int col)
        {
            return col >= matrix.Rows[row].Panels.Count ? 0 : matrix.Rows[row].Panels[col].Code;
        }

        /// <summary>
        /// Walks the AutoCAD box in row-major order and reads the PDF cell at the transformed
        /// position. The reported coordinates are relative to the box, not the matrix.
        /// </summary>
        private static string FirstDifference(MatrixJson autocad, MatrixJson pdf, Box a, Box p,
            PanelMatrixOrientation orientation)
        {
            for (int r = 0; r < a.Rows; r++)
            {
                for (int c = 0; c < a.Cols; c++)
                {
                    int acCode = CodeAt(autocad, a.Row + r, a.Col + c);
                    int pdCode = CodeAt(pdf, p.Row + TransformRow(r, p.Rows, orientation),
                        p.Col + TransformCol(c, p.Cols, orientation));
                    if (acCode != pdCode)
                    {
                        return $"first difference at box cell ({r},{c}) autocad={acCode} pdf={pdCode}";
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the summary used in the message prefix, e.g. 'autocad 5x8 (12 panels, box 3x4 at
        /// 1,2)'.
        /// </summary>
        private static string Describe(string name, MatrixJson matrix, Box box)
        {
            return IsValid(matrix) ?
                $"{name} {matrix.Rows.Count}x{Width(matrix)} ({(box == null ? "0 panels, no box" : $"{box.Panels} panels, box {box.Rows}x{box.Cols} at {box.Row},{box.Col}")})" :
                name + " invalid";
        }
    }
}
