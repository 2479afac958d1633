namespace ObteVio {
    /// <summary>
    /// How a PDF's panel matrix lines up against a panel group, cell for cell: the row and column
    /// offsets on each side, the size of the overlapping block, whether the match is exact and the
    /// orientation used.
    /// </summary>
    public sealed class PanelMatrixAlignment {
        /// <summary>
        /// The offsets say where the shared block starts in each matrix. Rows and Cols give its
        /// size.
        /// </summary>
        public int AutocadRowOffset;
        public int AutocadColOffset;
        public int PdfRowOffset;
        public int PdfColOffset;
        public int Rows;
        public int Cols;
        public bool Exact;
        public PanelMatrixOrientation Orientation;
    }
}
