/*
 * Holds one inverter model's ratings and name parts. Maximum DC power is worked out from the AC
 * rating unless it is set, and the display name is built from the name parts.
 */
using System.Linq;

namespace ObteVio
{
    public class InverterSpec
    {
        public string Manufacturer { get; set; }
        public string SeriesName { get; set; }
        public string ModelName { get; set; }
        public string[] Aliases { get; set; } = System.Array.Empty<string>();

        public double RatedAcKva { get; set; }

        double _maxDcKw;

        /// <summary>
        /// An explicit positive value wins. Otherwise the value is RatedAcKva × DcAcRatio, with 1.2
        /// used when the ratio is not positive; for example 840 × 1.25 = 1050. Setting 0 or a
        /// negative value goes back to the derived figure.
        /// </summary>
        public double MaxDcKw
        {
            get
            {
                if (_maxDcKw > 0)
                    return _maxDcKw;

                double ratio = DcAcRatio > 0 ? DcAcRatio : 1.2;
                return RatedAcKva > 0 ? RatedAcKva * ratio : 0;
            }
            set { _maxDcKw = value; }
        }

        public double DcAcRatio { get; set; } = 1.2;

        public int MaxStringsPerInverter { get; set; }

        public int MaxMpptInputs { get; set; }

        public int StringsPerMpptInput { get; set; }

        /// <summary>
        /// Joins the non-blank manufacturer, series and model with spaces, and drops the series
        /// when the model already starts with it. Example: "TMEIC", "NINJA", "NINJA-840" gives
        /// "TMEIC NINJA-840".
        /// </summary>
        public string DisplayName
        {
            get
            {
                string manufacturer = Manufacturer ?? "";
                string series = SeriesName ?? "";
                string model = ModelName ?? "";

                if (!string.IsNullOrWhiteSpace(series) &&
                    !string.IsNullOrWhiteSpace(model) &&
                    model.StartsWith(series, System.StringComparison.OrdinalIgnoreCase))
                {
                    series = "";
                }

                return string.Join(" ", new[] { manufacturer, series, model }
                    .Where(s => !string.IsNullOrWhiteSpace(s)));
            }
        }
    }
}
