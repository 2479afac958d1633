/*
 * Plain result holders: one RowShadeProfile per tracker row inside a site-wide ShadeTable.
 */
using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>Shading results for one tracker row.</summary>
    public class RowShadeProfile
    {
        public string RowId { get; set; }
        /// <summary>
        /// BuildCsv prints the stored annual values rather than these arrays; ComputeRowAnnualLoss
        /// averages them.
        /// </summary>
        public double[] HourlyFractions { get; set; }
        public double[] HourlyClearSkyWeights { get; set; }
        public double AnnualEnergyWeightedShadeLoss { get; set; }
        public double AnnualTimeWeightedShadeLoss { get; set; }
    }

    /// <summary>Shading results for the whole site.</summary>
    public class ShadeTable
    {
        /// <summary>
        /// LEAFSHADE shows this in its editor message, while the CSV uses the other two totals.
        /// </summary>
        public double AnnualShadeLoss { get; set; }
        public double AnnualEnergyWeightedShadeLoss { get; set; }
        public double AnnualTimeWeightedShadeLoss { get; set; }
        public List<RowShadeProfile> Rows { get; set; }
    }
}
