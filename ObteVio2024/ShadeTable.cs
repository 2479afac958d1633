using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// 8,760-hour shading profile for one row of trackers.
    /// Each entry is the shading fraction [0, 1] for one hour of the simulated year.
    /// </summary>
    public class RowShadeProfile
    {
        public string RowId { get; set; }

        /// <summary>
        /// Per-hour shading fraction (0 = no shade, 1 = full shade).
        /// Index = hour of year (0 = Jan 1 00:00, 8759 = Dec 31 23:00).
        /// </summary>
        public double[] HourlyFractions { get; set; }

        /// <summary>
        /// Per-hour clear-sky point-source irradiance weight (Haurwitz DNI × sin(elevation)).
        /// Zero at night. Used to compute energy-weighted annual loss; a missing array means
        /// the profile did not retain its weights and the caller should fall back to time-weighted.
        /// </summary>
        public double[] HourlyClearSkyWeights { get; set; }

        /// <summary>
        /// Annual energy-weighted shading loss (%) for this row, integrated over the simulated year.
        /// </summary>
        public double AnnualEnergyWeightedShadeLoss { get; set; }

        /// <summary>
        /// Annual time-weighted shading loss (%) for this row — mean hourly shade fraction * 100.
        /// </summary>
        public double AnnualTimeWeightedShadeLoss { get; set; }
    }

    public class ShadeTable
    {
        /// <summary>
        /// Annual clear-sky energy-weighted shading loss (%) across all rows. This is the headline
        /// ship metric — Haurwitz point-source only, zero at night, no cloud / aerosol / transposition.
        /// </summary>
        public double AnnualShadeLoss { get; set; }

        /// <summary>
        /// Array-level annual clear-sky energy-weighted shading loss (%). Same value as <see cref="AnnualShadeLoss"/>.
        /// </summary>
        public double AnnualEnergyWeightedShadeLoss { get; set; }

        /// <summary>
        /// Array-level annual time-weighted shading loss (%) — legacy 8 760-hour average shade fraction.
        /// Preserved so downstream consumers can still read the older convention during transition.
        /// </summary>
        public double AnnualTimeWeightedShadeLoss { get; set; }

        public List<RowShadeProfile> Rows { get; set; }
    }
}
