/*
 * Holds one solar module's record: electrical ratings, optional temperature, current, cell and
 * bifacial data, physical size and import bookkeeping. Nullable properties stay null when a value
 * is unknown. MissingFields is a set, so adding the same field name twice keeps one entry. Source
 * starts as "manual" unless it is set otherwise.
 */
using System.Collections.Generic;

namespace ObteVio
{
    public class PVModule
    {
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public double Pmax { get; set; }
        public double Voc { get; set; }
        public double IpMax { get; set; }
        public double VpMax { get; set; }
        public double BVoc { get; set; }
        public string DatasheetUrl { get; set; }
        public string FullModuleName { get; set; }

        public double? AlphaIscPct { get; set; }
        public double? GammaPmaxPct { get; set; }
        public double? IscA { get; set; }
        public int? CellCount { get; set; }
        public double? TNoctC { get; set; }
        public bool Bifacial { get; set; }
        public double? BifacialityPct { get; set; }

        // Physical dimensions.
        public int? LengthMm { get; set; }
        public int? WidthMm { get; set; }
        public int? ThicknessMm { get; set; }
        public double? WeightKg { get; set; }

        public HashSet<string> MissingFields { get; set; } = new HashSet<string>();
        public string Source { get; set; } = "manual";
        public string ImportedFullName { get; set; }
        public string ImportedAt { get; set; }

        /// <summary>
        /// Lists and combo boxes that show the module display only its Model; a null Model yields
        /// null here.
        /// </summary>
        public override string ToString()
        {
            return Model;
        }
    }
}
