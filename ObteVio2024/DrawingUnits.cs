namespace ObteVio
{
    /// <summary>
    /// Pure mapping from AutoCAD's <c>LUNITS</c> linear-unit-format setting to the number of
    /// meters per drawing unit. Kept independent of the AutoCAD API so the conversion rule is
    /// unit-testable outside a live AutoCAD session.
    /// </summary>
    public static class DrawingUnits
    {
        // LUNITS codes (AutoCAD):
        // 1 = Scientific, 2 = Decimal, 3 = Engineering, 4 = Architectural, 5 = Fractional.
        // Only the English, length-oriented formats are treated as inch-based; any other
        // format leaves the drawing unscaled.
        private const int LUnitEngineering = 3;
        private const int LUnitArchitectural = 4;

        /// <summary>
        /// Returns metres-per-drawing-unit for the given <c>LUNITS</c> value.
        /// Returns 0 when the format is not inch-based; callers treat <c>0</c> as
        /// "no unit conversion".
        /// </summary>
        public static double MetersPerUnitFromLinearUnitFormat(int lunits)
        {
            // Engineering/Architectural drawings are English foot-inch units:
            // 1 drawing unit = 1 inch = 0.0254 m exactly.
            if (lunits == LUnitEngineering || lunits == LUnitArchitectural)
            {
                // Exact inch-to-metre factor, so 120 drawing units = 3.048 m.
                return 0.0254;
            }

            // 0 is a sentinel, not a scale; multiplying by it would collapse every length to zero.
            return 0.0;
        }
    }
}
