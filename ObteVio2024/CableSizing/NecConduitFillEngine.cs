/*
 * Picks the smallest conduit trade size whose NEC Chapter 9 fill limit holds for a set of
 * conductors. SizeForCircuit parses gauge labels into ConduitConductor entries, repeating the
 * phase conductor and adding a bare EGC, then hands them to SizeConduit. SizeConduit sums
 * per-conductor areas from the ConductorArea table, picks the allowed fill fraction from the
 * conductor count, and walks the ConduitArea rows from 1/2 to 4 inch. Both tables are indexed by
 * enum integer values and by positions found in the shared wire-label list, so their row and
 * column order is part of the contract.
 */
using System;
using System.Collections.Generic;

namespace ObteVio.CableSizing
{
    /// <summary>
    /// Conductor entry for conduit fill calculation.
    /// </summary>
    public sealed class ConduitConductor
    {
        /// <summary>
        /// Gauge text as written before the first space, such as "4/0"; it is matched against
        /// NecCableSizingEngine.WireLabels when areas are looked up.
        /// </summary>
        public string Gauge { get; set; }
        public string GaugeUnit { get; set; }
        /// <summary>
        /// Its integer value selects the ConductorArea column, so only the first four values
        /// (THWN-2, USE-2, RHW-2, Bare order) resolve to an area.
        /// </summary>
        public NecInsulationType Insulation { get; set; }

        /// <summary>Parse a "12 AWG" or "4/0 AWG" string.</summary>
        public static ConduitConductor Parse(string gaugeLabel, NecInsulationType insulation = NecInsulationType.THWN2)
        {
            // Blank labels give null rather than a conductor; SizeForCircuit turns that into an
            // "Invalid conductor gauge" failure.
            if (string.IsNullOrWhiteSpace(gaugeLabel)) return null;
            // "4/0 AWG" splits into "4/0" and "AWG"; a label with no space, such as "12", keeps
            // the default unit "AWG".
            var parts = gaugeLabel.Trim().Split(' ');
            return new ConduitConductor
            {
                Gauge = parts[0],
                GaugeUnit = parts.Length > 1 ? parts[1] : "AWG",
                Insulation = insulation
            };
        }
    }

    /// <summary>
    /// Result from conduit sizing for a set of conductors.
    /// </summary>
    public sealed class ConduitSizingResult
    {
        /// <summary>
        /// Stays false on every failure path, where FailureReason is set instead and TradeSize
        /// stays null.
        /// </summary>
        public bool Success { get; set; }
        public string TradeSize { get; set; }
        public NecConduitType ConduitType { get; set; }
        public double ConduitAreaSqIn { get; set; }
        public double ConductorAreaSqIn { get; set; }
        /// <summary>
        /// Percent, not a fraction: a fill of 0.185 is stored as 18.5.
        /// </summary>
        public double FillPct { get; set; }
        public double MaxFillPct { get; set; }
        public int TotalConductors { get; set; }
        public string FailureReason { get; set; }
        public string Note { get; set; }
    }

    /// <summary>
    /// NEC Chapter 9 Table 1, Table 4, and Table 5 conduit fill engine.
    /// Uses the NecCableSizingEngine wire labels to index conductor areas.
    /// </summary>
    public static class NecConduitFillEngine
    {
        public const double NippleFillFraction = 0.6;
        /// <summary>
        /// Bounds the row walk over TradeSizes and ConduitArea; both tables have exactly this many
        /// rows.
        /// </summary>
        private const int TradeCount = 10;
        /// <summary>
        /// Row count of ConductorArea; a wire index at or past it is treated as an unknown size.
        /// </summary>
        private const int ConductorSizeCount = 21;

        /// <summary>NEC Table 1 max fill: 53% for 1 conductor, 31% for 2, 40% for more.</summary>
        public static double MaxFillFraction(int conductorCount)
        {
            // Zero or negative counts allow no fill at all, so a caller passing them gets a 0%
            // limit.
            if (conductorCount <= 0) return 0.0;
            if (conductorCount == 1) return 0.53;
            if (conductorCount == 2) return 0.31;
            return 0.40;
        }

        /// <summary>
        /// Size the minimum conduit trade size for a set of conductors.
        /// </summary>
        public static ConduitSizingResult SizeConduit(
            NecConduitType conduitType,
            IReadOnlyList<ConduitConductor> conductors)
        {
            // ConduitType is set up front so even failed results report which conduit was asked
            // for.
            var result = new ConduitSizingResult { ConduitType = conduitType };
            if (conductors == null || conductors.Count == 0)
            {
                result.FailureReason = "No conductors specified.";
                return result;
            }

            double totalConductorArea = 0.0;
            int validCount = 0;
            for (int i = 0; i < conductors.Count; i++)
            {
                var c = conductors[i];
                // Null entries are skipped and left out of the conductor count, so they also do
                // not change the fill fraction.
                if (c == null) continue;
                var area = LookupConductorArea(c.Gauge, c.GaugeUnit, c.Insulation);
                // A zero area marks a gauge or insulation with no table entry, such as bare
                // conductors above 4/0. One such conductor fails the whole set, rather than being
                // skipped.
                if (area <= 0)
                {
                    result.FailureReason = "Unknown conductor: " + c.Gauge + " " + (c.GaugeUnit ?? "AWG") + " (" + c.Insulation + ")";
                    return result;
                }
                totalConductorArea += area;
                validCount++;
            }

            if (validCount == 0)
            {
                result.FailureReason = "No valid conductors specified.";
                return result;
            }

            result.ConductorAreaSqIn = totalConductorArea;
            result.TotalConductors = validCount;

            // The fraction depends on the count of non-null conductors. Example: two 10 AWG THWN-2
            // at 0.0211 sq in each total 0.0422 and allow 31%.
            var maxFill = MaxFillFraction(validCount);
            result.MaxFillPct = maxFill * 100.0;

            // Walk up trade sizes to find smallest that fits
            int typeIdx = (int)conduitType;
            for (int ti = 0; ti < TradeCount; ti++)
            {
                double conduitArea = ConduitArea[ti, typeIdx];
                // Zero cells mean the trade size is not tabulated for that type (LFNC-B above 2"),
                // so the walk moves on to the next size.
                if (conduitArea <= 0) continue;
                double fill = totalConductorArea / conduitArea;
                // Continuing the example above: 0.0422 / 0.304 in 1/2" EMT gives 13.9%, which is
                // within 31%, so the smallest size is returned at once.
                if (fill <= maxFill)
                {
                    result.Success = true;
                    result.TradeSize = TradeSizes[ti];
                    result.ConduitAreaSqIn = conduitArea;
                    result.FillPct = fill * 100.0;
                    string typeLabel = ConduitTypeLabel(conduitType);
                    result.Note = string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        "NEC Ch9 T1/T4 - {0} conductors in {1}\" {2}: fill {3:F1}% ≤ {4:F0}% max",
                        validCount, TradeSizes[ti], typeLabel, result.FillPct, result.MaxFillPct);
                    return result;
                }
            }

            // Reached only when all ten sizes are exceeded or untabulated; the message reports the
            // total area and the allowed percent.
            result.FailureReason = string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "No {0} trade size (up to 4\") fits {1} conductors ({2:F4} sq in total, {3:F0}% max fill).",
                ConduitTypeLabel(conduitType), validCount, totalConductorArea, maxFill * 100.0);
            return result;
        }

        /// <summary>
        /// Convenience: size for one circuit's conductors plus EGC.
        /// </summary>
        public static ConduitSizingResult SizeForCircuit(
            string conductorGaugeLabel,
            int currentCarryingCount,
            string egcGaugeLabel,
            NecConduitType conduitType = NecConduitType.PvcSch40,
            NecInsulationType conductorInsulation = NecInsulationType.THWN2)
        {
            var conductors = new List<ConduitConductor>();
            var cond = ConduitConductor.Parse(conductorGaugeLabel, conductorInsulation);
            if (cond == null) return new ConduitSizingResult { FailureReason = "Invalid conductor gauge: " + conductorGaugeLabel };
            // The same parsed instance is added once per current-carrying conductor. A count of
            // zero or less adds none, leaving only the EGC, which then gets the single-conductor
            // 53% limit.
            for (int i = 0; i < currentCarryingCount; i++)
                conductors.Add(cond);
            if (!string.IsNullOrWhiteSpace(egcGaugeLabel))
            {
                // The EGC is always looked up in the Bare column, whatever insulation the phase
                // conductors use.
                var egc = ConduitConductor.Parse(egcGaugeLabel, NecInsulationType.Bare);
                if (egc != null) conductors.Add(egc);
            }
            return SizeConduit(conduitType, conductors);
        }

        // Trade sizes: 1/2, 3/4, 1, 1-1/4, 1-1/2, 2, 2-1/2, 3, 3-1/2, 4
        public static readonly string[] TradeSizes = {
            "1/2", "3/4", "1", "1-1/4", "1-1/2", "2", "2-1/2", "3", "3-1/2", "4"
        };

        // NEC Table 4 conduit areas (sq in) for 5 types x 10 sizes
        public static readonly double[,] ConduitArea = {
            // EMT, PvcSch40, PvcSch80, RMC, LFNC-B
            {0.304, 0.285, 0.217, 0.314, 0.275},   // 1/2
            {0.533, 0.508, 0.409, 0.549, 0.494},   // 3/4
            {0.864, 0.832, 0.688, 0.887, 0.817},   // 1
            {1.496, 1.453, 1.237, 1.526, 1.410},   // 1-1/4
            {2.036, 1.986, 1.711, 2.071, 1.927},   // 1-1/2
            {3.356, 3.291, 2.874, 3.408, 3.195},   // 2
            {5.858, 4.695, 3.647, 4.866, 0.000},   // 2-1/2
            {8.846, 7.268, 5.541, 7.499, 0.000},   // 3
            {11.545, 9.737, 7.845, 10.010, 0.000},  // 3-1/2
            {14.753, 12.554, 10.255, 12.882, 0.000} // 4
        };

        /// <summary>
        /// NEC Table 5 conductor areas (sq in) for common PV conductors.
        /// AWG: 14,12,10,8,6,4,3,2,1,1/0,2/0,3/0,4/0,250,300,350,400,500,600,700,750
        /// Insulation: THWN-2, USE-2, RHW-2, Bare
        /// </summary>
        public static readonly double[,] ConductorArea = {
            {0.0097, 0.0139, 0.0097, 0.0042},  // 14 AWG
            {0.0133, 0.0181, 0.0133, 0.0066},  // 12
            {0.0211, 0.0243, 0.0211, 0.0106},  // 10
            {0.0366, 0.0437, 0.0366, 0.0167},  // 8
            {0.0507, 0.0590, 0.0507, 0.0266},  // 6
            {0.0824, 0.0814, 0.0824, 0.0423},  // 4
            {0.0973, 0.0869, 0.0973, 0.0530},  // 3
            {0.1158, 0.1146, 0.1158, 0.0670},  // 2
            {0.1562, 0.1399, 0.1562, 0.0845},  // 1
            {0.1855, 0.1825, 0.1855, 0.1066},  // 1/0
            {0.2223, 0.2027, 0.2223, 0.1344},  // 2/0
            {0.2679, 0.2463, 0.2679, 0.1694},  // 3/0
            {0.3237, 0.2996, 0.3237, 0.2136},  // 4/0
            {0.3970, 0.3700, 0.3970, 0.0000},  // 250
            {0.4608, 0.4290, 0.4608, 0.0000},  // 300
            {0.5242, 0.4880, 0.5242, 0.0000},  // 350
            {0.5863, 0.5460, 0.5863, 0.0000},  // 400
            {0.7073, 0.6619, 0.7073, 0.0000},  // 500
            {0.8676, 0.8163, 0.8676, 0.0000},  // 600
            {1.0496, 0.9887, 1.0496, 0.0000},  // 700
            {1.3478, 1.2748, 1.3478, 0.0000},  // 750
        };

        /// <summary>
        /// Look up conductor area by gauge string.
        /// </summary>
        public static double LookupConductorArea(string gauge, string gaugeUnit, NecInsulationType insulation)
        {
            int wireIdx = FindWireIndex(gauge, gaugeUnit);
            if (wireIdx < 0 || wireIdx >= ConductorSizeCount) return 0.0;
            int insIdx = (int)insulation;
            // Only columns 0 to 3 exist in ConductorArea.
            if (insIdx < 0 || insIdx > 3) return 0.0;
            return ConductorArea[wireIdx, insIdx];
        }

        /// <summary>
        /// Look up conduit area by trade size string.
        /// </summary>
        public static double LookupConduitArea(string tradeSize, NecConduitType conduitType)
        {
            // Unknown trade sizes give 0.0, the same value used for untabulated cells.
            int idx = FindTradeIndex(tradeSize);
            if (idx < 0) return 0.0;
            return ConduitArea[idx, (int)conduitType];
        }

        /// <summary>Find wire index in NecCableSizingEngine.WireLabels.</summary>
        public static int FindWireIndex(string gauge, string gaugeUnit)
        {
            for (int i = 0; i < NecCableSizingEngine.WireLabels.Length; i++)
            {
                // Only the gauge text is compared, case-insensitively; gaugeUnit plays no part in
                // the match.
                if (string.Equals(NecCableSizingEngine.WireLabels[i], gauge, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        /// <summary>Find trade size index.</summary>
        public static int FindTradeIndex(string tradeSize)
        {
            for (int i = 0; i < TradeCount; i++)
            {
                if (string.Equals(TradeSizes[i], tradeSize, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        /// <summary>Human-readable conduit type label.</summary>
        public static string ConduitTypeLabel(NecConduitType t)
        {
            switch (t)
            {
                case NecConduitType.EMT: return "EMT";
                case NecConduitType.PvcSch40: return "PVC Sch 40";
                case NecConduitType.PvcSch80: return "PVC Sch 80";
                case NecConduitType.RMC: return "RMC";
                case NecConduitType.LFNC_B: return "LFNC-B";
                // Enum values without a case fall back to their enum name.
                default: return t.ToString();
            }
        }
    }
}
