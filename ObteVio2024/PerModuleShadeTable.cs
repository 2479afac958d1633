using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// Annual shade-loss result for a single module slot.
    /// </summary>
    public class ModuleShadeResult
    {
        /// <summary>Zero-based tracker row index.</summary>
        public int RowIndex { get; set; }

        /// <summary>Zero-based module slot index along the row's axial direction.</summary>
        public int ModuleIndex { get; set; }

        /// <summary>
        /// Irradiance-weighted mean fraction ∈ [0, 1] of this module slot
        /// shaded over a year.
        /// </summary>
        public double AnnualShadeLossFraction { get; set; }
    }

    /// <summary>
    /// Site-level annual shade-loss result plus the per-(row, slot) list of
    /// <see cref="ModuleShadeResult"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <see cref="Modules"/> is ordered row-major by slot: all slots of row 0,
    /// then all slots of row 1, and so on.</para>
    /// <para>
    /// <see cref="AnnualShadeLoss"/> is the irradiance-weighted mean shaded
    /// fraction over every module slot and daylight hour, multiplied by 100.</para>
    /// </remarks>
    public class PerModuleShadeTable
    {
        /// <summary>Site-wide annual shade loss in percent ∈ [0, 100].</summary>
        public double AnnualShadeLoss { get; set; }

        /// <summary>
        /// Per-row per-slot annual shade-loss fractions in row-major order.
        /// Length equals ∑ ModuleSlots across the input rows.
        /// </summary>
        public List<ModuleShadeResult> Modules { get; set; }
    }
}
