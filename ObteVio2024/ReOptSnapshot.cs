/*
 * Holds cost figures and financial results of one design profile as plain properties. Costs are
 * doubles, several financial figures are kept as strings, and HasResults depends only on the
 * cashflow array.
 */
namespace ObteVio
{
    /// <summary>
    /// Captures REopt nDesigns analysis results for a single design profile.
    /// </summary>
    public class ReOptSnapshot
    {
        public double Wire1Cost { get; set; }
        public double Wire2Cost { get; set; }
        public double Wire3Cost { get; set; }
        public double Wire4Cost { get; set; }
        public double InverterUnitCost { get; set; }
        public double PanelUnitCost { get; set; }
        public double OtherCosts { get; set; }
        public double TotalCost { get; set; }
        public string InitialCostIncentives { get; set; }
        public string LifecycleCapitalCosts { get; set; }
        public string LifecycleOmCosts { get; set; }
        public string NetPresentValue { get; set; }
        public string SimplePaybackYears { get; set; }
        public string InternalRateOfReturn { get; set; }
        public double[] CumulativeCashflows { get; set; }
        public double BreakEvenYear { get; set; }

        public bool HasResults
        {
            // False when CumulativeCashflows is null or has length 0, whatever the cost values
            // are.
            get { return CumulativeCashflows != null && CumulativeCashflows.Length > 0; }
        }
    }
}
