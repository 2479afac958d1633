using System;

using Autodesk.AutoCAD.EditorInput;

namespace ObteVio
{
    /// <summary>
    /// Local helpers for Terrain commands. Builds a numeric prompt (with the
    /// embedded <c>&lt;N&gt;</c> default suffix stripped) and reads the user's
    /// response, falling back to the caller-supplied default on Enter and
    /// returning <c>null</c> on any other non-OK status (e.g. Escape) so the
    /// caller can distinguish a "use default" Enter from a "cancel the whole
    /// command" Escape.
    /// </summary>
    internal static class TerrainPrompt
    {
        internal static PromptDoubleOptions Double(
            string label,
            double defaultValue,
            bool allowNegative = false,
            bool allowZero = true)
        {
            var opts = new PromptDoubleOptions(NumericPromptLabel.StripEmbeddedDefault(label))
            {
                DefaultValue = defaultValue
            };
            // AllowNone lets a bare Enter come back as PromptStatus.None, which Read turns into
            // the default.
            opts.AllowNone = true;
            opts.AllowNegative = allowNegative;
            opts.AllowZero = allowZero;
            return opts;
        }

        internal static double? Read(Editor ed, PromptDoubleOptions opts)
        {
            var r = ed.GetDouble(opts);
            // Enter returns the default. Escape and other non-OK statuses return null so the
            // caller can cancel.
            if (r.Status == PromptStatus.None) return opts.DefaultValue;
            if (r.Status != PromptStatus.OK) return null;
            return r.Value;
        }
    }

    public class TerrainSlopeQuery
    {
        private readonly double[] _elevations;
        private readonly int _rows;
        private readonly int _cols;
        private readonly double _drawingXMin;
        private readonly double _drawingXMax;
        private readonly double _metersPerUnit;

        public double DrawingXMin => _drawingXMin;
        public double DrawingXMax => _drawingXMax;

        public TerrainSlopeQuery(
            double[] elevations,
            int rows,
            int cols,
            double drawingXMin,
            double drawingXMax,
            double metersPerUnit = 1.0)
        {
            _elevations  = elevations ?? throw new ArgumentNullException(nameof(elevations));
            _rows        = rows;
            _cols        = cols;
            _drawingXMin = drawingXMin;
            _drawingXMax = drawingXMax;
            _metersPerUnit = metersPerUnit > 0 ? metersPerUnit : 1.0;
        }

        /// <summary>
        /// Get EW slope (rad) at the specified Drawing X.
        /// Takes the column pair bracketing <paramref name="drawingX"/> and returns
        /// the average of atan2(dZ, gridCellSize) across all rows.
        /// Positive = terrain rises eastward (toward higher X).
        /// </summary>
        public double GetEWSlopeRad(double drawingX)
        {
            if (_cols < 2) return 0.0;
            double rangeX = _drawingXMax - _drawingXMin;
            // A zero or reversed X range gives no usable spacing, so the slope is reported as
            // flat.
            if (rangeX <= 0) return 0.0;

            // Find the fractional column, clamped to valid interpolation range
            double fractionalCol = (drawingX - _drawingXMin) / rangeX * (_cols - 1);
            // Clamping just below cols-1 keeps colHigh within range. Queries outside the grid use
            // the edge column pair, not null.
            fractionalCol = Math.Max(0.0, Math.Min(_cols - 1d - 1e-9, fractionalCol));
            int colLow  = (int)fractionalCol;
            int colHigh = colLow + 1;

            // Grid spacing scaled by metersPerUnit to get the dZ/dx
            // denominator in metres.
            double gridCellSize = rangeX * _metersPerUnit / (_cols - 1);
            if (gridCellSize <= 0) return 0.0;

            double sumSlopeRad = 0.0;
            // _rows is not checked against the length of _elevations. A mismatched array throws on
            // indexing.
            for (int row = 0; row < _rows; row++)
            {
                double zLow  = _elevations[row * _cols + colLow];
                double zHigh = _elevations[row * _cols + colHigh];
                // Example: dZ = 1 m over a 10 m cell gives atan2(1,10), about 0.0997 rad. Angles
                // are averaged, not the raw slopes.
                sumSlopeRad += Math.Atan2(zHigh - zLow, gridCellSize);
            }
            return _rows > 0 ? sumSlopeRad / _rows : 0.0;
        }
    }

    /// <summary>
    /// Prompts the user for the unit of their AutoCAD drawing — Meters or Feet
    /// — and converts that to a metres-per-drawing-unit factor for the
    /// terrain tooling.
    /// </summary>
    public static class TerrainUnitsPrompt
    {
        /// <summary>Prompt label used by <see cref="PromptMetersPerDrawingUnit"/>.</summary>
        internal const string PromptText = "Drawing units";

        /// <summary>Keyword label for the meters option.</summary>
        internal const string MetersKeyword = "Meters";

        /// <summary>Keyword label for the feet option.</summary>
        internal const string FeetKeyword = "Feet";

        /// <summary>
        /// Drawing-unit → metres conversion factor for a feet-based drawing.
        /// </summary>
        internal const double FeetMetersPerUnit = 0.3048;

        /// <summary>
        /// Builds the keyword options the prompt advertises — exposed for
        /// diagnostics + tests. Always includes a default keyword so a bare
        /// Enter keystroke picks Meters (or Feet when
        /// <paramref name="defaultIsFeet"/> is true).
        /// </summary>
        internal static PromptKeywordOptions CreateOptions(bool defaultIsFeet = false)
        {
            var opts = new PromptKeywordOptions($"\n{PromptText}");
            opts.Keywords.Add(MetersKeyword);
            opts.Keywords.Add(FeetKeyword);
            // The default keyword is what AutoCAD shows in angle brackets, and it is what a bare
            // Enter resolves to below.
            opts.Keywords.Default = defaultIsFeet ? FeetKeyword : MetersKeyword;
            opts.AllowNone = true;
            return opts;
        }

        /// <summary>
        /// Prompts the user for a Meters / Feet answer and returns the
        /// drawing-unit → metres conversion factor. On <c>PromptStatus.OK</c>
        /// the chosen keyword decides. Otherwise (e.g. plain Enter) the
        /// configured default (Meters unless <paramref name="defaultIsFeet"/>
        /// is true) wins. On <c>PromptStatus.Cancel</c> returns false with
        /// <paramref name="metersPerUnit"/> set to NaN; the caller should abort
        /// the command.
        /// </summary>
        public static bool TryPromptMetersPerDrawingUnit(Editor ed, out double metersPerUnit, bool defaultIsFeet = false)
        {
            return TryPromptMetersPerDrawingUnit(ed, out metersPerUnit, defaultIsFeet, null);
        }

        /// <summary>
        /// Same as <see cref="TryPromptMetersPerDrawingUnit(Editor,out double,bool)"/>
        /// but, when <paramref name="db"/> is supplied, persists the answer
        /// to the drawing via <c>DrawingScaleResolver.PersistPvcaseDrawingUnits</c>.
        /// </summary>
        public static bool TryPromptMetersPerDrawingUnit(
            Editor ed,
            out double metersPerUnit,
            bool defaultIsFeet,
            Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            if (ed == null) throw new ArgumentNullException(nameof(ed));

            var opts = CreateOptions(defaultIsFeet);
            var result = ed.GetKeywords(opts);

            // Only Cancel aborts. Any other non-OK status falls through to the default unit.
            if (result.Status == PromptStatus.Cancel)
            {
                metersPerUnit = double.NaN;
                return false;
            }

            // PromptStatus.OK compares the keyword; any other status resolves
            // to the configured default.
            bool isFeet = result.Status == PromptStatus.OK
                ? string.Equals(result.StringResult, FeetKeyword, StringComparison.OrdinalIgnoreCase)
                : defaultIsFeet;
            metersPerUnit = isFeet ? FeetMetersPerUnit : 1.0;

            // Persist the user's choice so the next run defaults to the
            // same unit.
            if (db != null)
                DrawingScaleResolver.PersistPvcaseDrawingUnits(db, metersPerUnit);

            return true;
        }

        /// <summary>
        /// Prompts for the unit of the AutoCAD drawing and returns the conversion
        /// factor to metres. The user picks Meters (default) or Feet.
        /// </summary>
        /// <param name="ed">AutoCAD editor to drive the prompt on.</param>
        /// <param name="defaultIsFeet">When true, bare Enter resolves to
        /// <c>Feet</c> instead of <c>Meters</c>.</param>
        /// <returns>The metres-per-drawing-unit factor (1.0 for meters, 0.3048
        /// for feet). Returns <see cref="double.NaN"/> on cancel.</returns>
        public static double PromptMetersPerDrawingUnit(Editor ed, bool defaultIsFeet = false)
        {
            // NaN marks a cancel. Callers must test for it with double.IsNaN, because NaN == NaN
            // is false.
            return TryPromptMetersPerDrawingUnit(ed, out var factor, defaultIsFeet) ? factor : double.NaN;
        }

        /// <summary>
        /// Internal: returns the rendered prompt string the
        /// <see cref="PromptKeywordOptions"/> object would produce, so the
        /// spec test can verify the prompt label and keyword set without
        /// driving the editor. Format mirrors AutoCAD's keyword-prompt
        /// rendering: <c>"Label [Key1/Key2] &lt;Default&gt;: "</c>.
        /// </summary>
        internal static string ExpectedRenderedPrompt(bool defaultIsFeet = false)
        {
            string def = defaultIsFeet ? FeetKeyword : MetersKeyword;
            // Don't include the leading "\n" line terminator — that's a
            // command-line control character, not part of the rendered prompt.
            return $"{PromptText} [{MetersKeyword}/{FeetKeyword}] <{def}>: ";
        }
    }
}
