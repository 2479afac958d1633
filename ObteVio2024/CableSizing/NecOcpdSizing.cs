/*
 * Sizes overcurrent devices and the matching equipment grounding conductor. Both sizing methods
 * scale the current by the NEC multipliers, round it up through NextStandardOcpd to the 240.6
 * ladder, and pass that rating to SizeEgc. SizeEgc reads the 250.122 table to get a wire index and
 * turns it into a label from NecCableSizingEngine. Each result carries the intermediate amps and a
 * formatted note, with "N/A" standing in when no EGC size applies.
 */
namespace ObteVio.CableSizing
{
    /// <summary>
    /// OCPD sizing result.
    /// </summary>
    public sealed class OcpdSizingResult
    {
        public double ContinuousCurrentA { get; set; }
        public double MinOcpdA { get; set; }
        public double OcpdRatingA { get; set; }
        public string EgcGauge { get; set; }
        public string Note { get; set; }
    }

    /// <summary>
    /// NEC Article 240 OCPD sizing and Article 250 EGC sizing.
    /// </summary>
    public static class NecOcpdSizing
    {
        /// <summary>NEC 240.6 standard OCPD sizes (amps).</summary>
        public static readonly double[] StandardOcpdSizes = {
            15, 20, 25, 30, 35, 40, 45, 50, 60, 70, 80, 90, 100,
            110, 125, 150, 175, 200, 225, 250, 300, 350, 400, 450,
            500, 600, 700, 800, 1000, 1200, 1600, 2000, 2500, 3000, 4000, 5000, 6000
        };

        /// <summary>NEC Table 250.122 EGC sizing.</summary>
        private static readonly (double max, int cu, int al)[] EgcTable = {
            (15, 0, 1), (20, 1, 2), (30, 2, 3), (40, 2, 3), (60, 2, 3),
            (100, 3, 4), (200, 4, 5), (300, 5, 7), (400, 6, 8), (500, 7, 9),
            (600, 8, 10), (800, 9, 11), (1000, 10, 12), (1200, 11, 13),
            (1600, 12, 15), (2000, 13, 16), (2500, 15, 18), (3000, 16, 18),
            (4000, 17, 19), (5000, 19, -1), (6000, 20, -1)
        };

        /// <summary>Find the next standard OCPD size ≥ minimumAmps.</summary>
        public static double NextStandardOcpd(double minimumAmps)
        {
            for (int i = 0; i < StandardOcpdSizes.Length; i++)
            {
                // The list is ascending, so the first size at or above the request is the smallest
                // that qualifies. Example: 15.625 A returns 20.
                if (StandardOcpdSizes[i] >= minimumAmps)
                    return StandardOcpdSizes[i];
            }
            // Requests above 6000 A come back unchanged, not as a standard size.
            return minimumAmps;
        }

        /// <summary>Size equipment grounding conductor per NEC 250.122.</summary>
        public static string SizeEgc(double ocpdAmps, NecConductorMaterial material = NecConductorMaterial.Copper)
        {
            for (int i = 0; i < EgcTable.Length; i++)
            {
                // Rows are ascending by max, so the first row whose limit reaches the rating
                // applies. Example: a 60 A rating uses the (60, 2, 3) row.
                if (ocpdAmps <= EgcTable[i].max)
                {
                    int idx = material == NecConductorMaterial.Copper ? EgcTable[i].cu : EgcTable[i].al;
                    // A -1 aluminum entry, or a rating above 6000 A, gives null instead of a
                    // label.
                    if (idx < 0) return null;
                    return NecCableSizingEngine.WireLabels[idx] + " " + NecCableSizingEngine.WireUnits[idx];
                }
            }
            return null;
        }

        /// <summary>
        /// Size a source-side OCPD per NEC 690.9(B).
        /// Isc × 1.25 × 1.25 = minimum OCPD.
        /// </summary>
        public static OcpdSizingResult SizePvSourceOcpd(double iscA, NecConductorMaterial egcMaterial = NecConductorMaterial.Copper)
        {
            // Two 1.25 factors apply in sequence. Example: Isc 10 A gives 12.5 A continuous,
            // 15.625 A minimum, and a 20 A OCPD.
            double cont = iscA * 1.25;
            double min = cont * 1.25;
            double ocpd = NextStandardOcpd(min);
            string egc = SizeEgc(ocpd, egcMaterial);
            return new OcpdSizingResult
            {
                ContinuousCurrentA = cont,
                MinOcpdA = min,
                OcpdRatingA = ocpd,
                EgcGauge = egc,
                Note = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "NEC 690.9(B) - Isc {0:F2}A × 1.25 × 1.25 = {1:F2}A → {2}A OCPD; EGC: {3} per NEC 250.122",
                    iscA, min, ocpd, egc ?? "N/A")
            };
        }

        /// <summary>
        /// Size a feeder OCPD per NEC 215.3 or 210.20(A).
        /// Continuous load × 1.25 for continuous loads; × 1.0 for non-continuous.
        /// </summary>
        public static OcpdSizingResult SizeFeederOcpd(double continuousCurrentA, bool isContinuous = true, NecConductorMaterial egcMaterial = NecConductorMaterial.Copper)
        {
            // Example: 40 A continuous needs 50 A and gets a 50 A OCPD; the same 40 A
            // non-continuous stays at 40 A and gets a 40 A OCPD.
            double req = isContinuous ? continuousCurrentA * 1.25 : continuousCurrentA;
            double ocpd = NextStandardOcpd(req);
            string egc = SizeEgc(ocpd, egcMaterial);
            string ruleCite = isContinuous ? "NEC 215.3" : "NEC 210.20(A)";
            return new OcpdSizingResult
            {
                ContinuousCurrentA = continuousCurrentA,
                MinOcpdA = req,
                OcpdRatingA = ocpd,
                EgcGauge = egc,
                Note = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0} - {1:F1}A{2} → {3}A OCPD; EGC: {4} per NEC 250.122",
                    ruleCite,
                    continuousCurrentA,
                    isContinuous ? " × 1.25 = " + req.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + "A" : "",
                    ocpd, egc ?? "N/A")
            };
        }
    }
}
