using System;
using System.Globalization;

namespace ObteVio
{
    /// <summary>
    /// NEC conductor sizing for one run: current from power (or the given current), the smallest
    /// conductor (with parallel runs when needed) whose ampacity (Table 310.16, insulation column,
    /// derating) covers the current and whose running voltage drop stays within the budget, the
    /// small-conductor limits of 240.4(D), the motor starting drop and the short-circuit withstand
    /// (ICEA). (Written for the build: ProjectCableSizingService, NecConduitFillEngine,
    /// NecOcpdSizing, WireResistivityLookup and CableSizingBridge use it and no file defines it.
    /// Table values: NEC Chapter 9 Tables 8 and 9, Table 310.16.)
    /// </summary>
    public static class NecCableSizingEngine
    {
        /// <summary>Conductor sizes, smallest first; the row order matches NecOcpdSizing's EGC
        /// table and NecConduitFillEngine's area table.</summary>
        public static readonly string[] WireLabels = {
            "14", "12", "10", "8", "6", "4", "3", "2", "1", "1/0", "2/0", "3/0", "4/0",
            "250", "300", "350", "400", "500", "600", "700", "750", "800", "900", "1000"
        };

        public static readonly string[] WireUnits = {
            "AWG", "AWG", "AWG", "AWG", "AWG", "AWG", "AWG", "AWG", "AWG", "AWG", "AWG", "AWG", "AWG",
            "kcmil", "kcmil", "kcmil", "kcmil", "kcmil", "kcmil", "kcmil", "kcmil", "kcmil", "kcmil", "kcmil"
        };

        /// <summary>Column indexes of <see cref="Electrical"/>.</summary>
        private const int ColAreaCmil = 0, ColRdcCu = 2, ColRdcAl = 3, ColRacCu = 4, ColRacAl = 5, ColXlPvc = 6, ColXlSteel = 7;

        /// <summary>
        /// Per size: 0 area (cmil), 1 area (mm²), 2 DC resistance copper and 3 aluminium (Ω/1000 ft,
        /// Table 8), 4 AC resistance copper and 5 aluminium in PVC conduit, 6 reactance in PVC or
        /// aluminium conduit and 7 in steel conduit (Ω/1000 ft, Table 9; sizes Table 9 leaves out
        /// take the neighbouring values).
        /// </summary>
        public static readonly double[,] Electrical = {
            { 4110,    2.08,  3.07,   5.06,   3.1,   5.1,   0.058, 0.073 },  // 14
            { 6530,    3.31,  1.93,   3.18,   2.0,   3.2,   0.054, 0.068 },  // 12
            { 10380,   5.261, 1.21,   2.00,   1.2,   2.0,   0.050, 0.063 },  // 10
            { 16510,   8.367, 0.764,  1.26,   0.78,  1.3,   0.052, 0.065 },  // 8
            { 26240,  13.30,  0.491,  0.808,  0.49,  0.81,  0.051, 0.064 },  // 6
            { 41740,  21.15,  0.308,  0.508,  0.31,  0.51,  0.048, 0.060 },  // 4
            { 52620,  26.67,  0.245,  0.403,  0.25,  0.40,  0.047, 0.059 },  // 3
            { 66360,  33.62,  0.194,  0.319,  0.19,  0.32,  0.045, 0.057 },  // 2
            { 83690,  42.41,  0.154,  0.253,  0.15,  0.25,  0.046, 0.057 },  // 1
            { 105600, 53.49,  0.122,  0.201,  0.12,  0.20,  0.044, 0.055 },  // 1/0
            { 133100, 67.43,  0.0967, 0.159,  0.10,  0.16,  0.043, 0.054 },  // 2/0
            { 167800, 85.01,  0.0766, 0.126,  0.077, 0.13,  0.042, 0.052 },  // 3/0
            { 211600, 107.2,  0.0608, 0.100,  0.062, 0.10,  0.041, 0.051 },  // 4/0
            { 250000, 127,    0.0515, 0.0847, 0.052, 0.085, 0.041, 0.052 },  // 250
            { 300000, 152,    0.0429, 0.0707, 0.044, 0.071, 0.041, 0.051 },  // 300
            { 350000, 177,    0.0367, 0.0605, 0.038, 0.061, 0.040, 0.050 },  // 350
            { 400000, 203,    0.0321, 0.0529, 0.033, 0.054, 0.040, 0.049 },  // 400
            { 500000, 253,    0.0258, 0.0424, 0.027, 0.043, 0.039, 0.048 },  // 500
            { 600000, 304,    0.0214, 0.0353, 0.023, 0.036, 0.039, 0.048 },  // 600
            { 700000, 355,    0.0184, 0.0303, 0.021, 0.032, 0.039, 0.048 },  // 700
            { 750000, 380,    0.0171, 0.0282, 0.019, 0.029, 0.038, 0.048 },  // 750
            { 800000, 405,    0.0161, 0.0265, 0.018, 0.028, 0.038, 0.047 },  // 800
            { 900000, 456,    0.0143, 0.0235, 0.017, 0.026, 0.037, 0.047 },  // 900
            { 1000000, 507,   0.0129, 0.0212, 0.015, 0.023, 0.037, 0.046 },  // 1000
        };

        /// <summary>Table 310.16 ampacities: copper 60/75/90 °C, aluminium 60/75/90 °C (0 = not listed).</summary>
        private static readonly double[,] Ampacity = {
            { 15, 20, 25, 0, 0, 0 }, { 20, 25, 30, 15, 20, 25 }, { 30, 35, 40, 25, 30, 35 },
            { 40, 50, 55, 35, 40, 45 }, { 55, 65, 75, 40, 50, 55 }, { 70, 85, 95, 55, 65, 75 },
            { 85, 100, 115, 65, 75, 85 }, { 95, 115, 130, 75, 90, 100 }, { 110, 130, 145, 85, 100, 115 },
            { 125, 150, 170, 100, 120, 135 }, { 145, 175, 195, 115, 135, 150 }, { 165, 200, 225, 130, 155, 175 },
            { 195, 230, 260, 150, 180, 205 }, { 215, 255, 290, 170, 205, 230 }, { 240, 285, 320, 195, 230, 260 },
            { 260, 310, 350, 210, 250, 280 }, { 280, 335, 380, 225, 270, 305 }, { 320, 380, 430, 260, 310, 350 },
            { 350, 420, 475, 285, 340, 385 }, { 385, 460, 520, 315, 375, 425 }, { 400, 475, 535, 320, 385, 435 },
            { 410, 490, 555, 330, 395, 445 }, { 435, 520, 585, 355, 425, 480 }, { 455, 545, 615, 375, 445, 500 },
        };

        /// <summary>240.4(D) overcurrent limits for 14, 12 and 10 AWG.</summary>
        private static readonly double[] SmallConductorMaxOcpd = { 15, 20, 30 };

        /// <summary>Smallest size that may be run in parallel (310.10(G)): 1/0 AWG.</summary>
        private const int MinParallelIndex = 9;

        /// <summary>Inferred absolute zero (°C) for the ICEA short-circuit formula, and its constants.</summary>
        private const double ZCu = 234.5, ZAl = 228.1, KCu = 0.0297, KAl = 0.0125;

        /// <summary>
        /// Load current: the override when given; otherwise P/V for DC, P/(V·pf·eff) single phase and
        /// P/(√3·V·pf·eff) three phase. Zero when voltage or power is not positive.
        /// </summary>
        public static double CalculateCurrent(NecCableSizingInput input)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            if (input.CurrentOverrideAmps.HasValue) return input.CurrentOverrideAmps.Value;
            if (input.VoltageV <= 0 || input.PowerKw <= 0) return 0.0;
            double watts = input.PowerKw * 1000.0;
            switch (input.Phase)
            {
                case NecPhase.DC: return watts / input.VoltageV;
                case NecPhase.SinglePhaseAC: return watts / (input.VoltageV * input.PowerFactor * input.Efficiency);
                default: return watts / (Math.Sqrt(3.0) * input.VoltageV * input.PowerFactor * input.Efficiency);
            }
        }

        /// <summary>
        /// 240.4(D): 14, 12 and 10 AWG may not sit behind more than 15, 20 and 30 A. Larger sizes
        /// (and indexes outside the table) are not limited.
        /// </summary>
        public static bool PassesSmallConductorCheck(int wireIndex, double breakerAmps)
        {
            if (wireIndex < 0 || wireIndex >= SmallConductorMaxOcpd.Length) return true;
            return breakerAmps <= SmallConductorMaxOcpd[wireIndex];
        }

        /// <summary>
        /// Circular mils of a size: the table's area for a listed size (so a size's own area finds
        /// that size again); otherwise kcmil labels times 1000 and AWG by the gauge law
        /// d = 5 mil · 92^((36 − n)/39), with "k/0" read as n = 1 − k. Unreadable labels give 0.
        /// </summary>
        public static double AwgToCmil(string label, string unit)
        {
            if (string.IsNullOrWhiteSpace(label)) return 0.0;
            label = label.Trim();
            for (int i = 0; i < WireLabels.Length; i++)
                if (WireLabels[i] == label && string.Equals(WireUnits[i], unit, StringComparison.OrdinalIgnoreCase))
                    return Electrical[i, ColAreaCmil];
            if (string.Equals(unit, "kcmil", StringComparison.OrdinalIgnoreCase))
                return double.TryParse(label, NumberStyles.Float, CultureInfo.InvariantCulture, out double k) ? k * 1000.0 : 0.0;
            double n;
            if (label.EndsWith("/0", StringComparison.Ordinal))
            {
                if (!int.TryParse(label.Substring(0, label.Length - 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out int zeros) || zeros < 1) return 0.0;
                n = 1 - zeros;
            }
            else if (!double.TryParse(label, NumberStyles.Float, CultureInfo.InvariantCulture, out n)) return 0.0;
            double dMil = 5.0 * Math.Pow(92.0, (36.0 - n) / 39.0);
            return dMil * dMil;
        }

        /// <summary>The smallest size ("10 AWG", "250 kcmil") of at least minCmil, or null above 1000 kcmil.</summary>
        public static string FindSmallestWireAboveCmil(double minCmil)
        {
            for (int i = 0; i < WireLabels.Length; i++)
                if (Electrical[i, ColAreaCmil] >= minCmil) return WireLabels[i] + " " + WireUnits[i];
            return null;
        }

        /// <summary>
        /// Minimum conductor area (cmil) that carries the fault current for the clearing time
        /// without passing the final temperature (ICEA P-32-382):
        /// A = I·√(t / (K·log10((Tf + Z)/(Ti + Z)))), K 0.0297 copper, 0.0125 aluminium.
        /// Ti is the insulation rating, Tf the final temperature (250 °C when not given). Zero when
        /// there is no fault current or time, or Tf is not above Ti.
        /// </summary>
        public static double CalculateScMinCmil(NecCableSizingInput input, double inferredZeroC)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            double amps = (input.FaultCurrentKa ?? 0.0) * 1000.0;
            double t = input.ClearingTimeSeconds ?? 0.0;
            double ti = input.InsulationTempRatingC;
            double tf = input.FinalTempC ?? 250.0;
            if (amps <= 0 || t <= 0 || tf <= ti) return 0.0;
            double log = Math.Log10((tf + inferredZeroC) / (ti + inferredZeroC));
            if (!(log > 0)) return 0.0;
            double k = input.Material == NecConductorMaterial.Aluminum ? KAl : KCu;
            return amps * Math.Sqrt(t / (k * log));
        }

        /// <summary>Sizes one run; see the class summary. Motor loads size at 125 % of the current (430.22).</summary>
        public static NecCableSizingResult Size(NecCableSizingInput input)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            var r = new NecCableSizingResult();
            double current = CalculateCurrent(input);
            r.CalculatedCurrentAmps = current;
            if (!(current > 0) || double.IsInfinity(current))
                return Fail(r, "Load current must be above 0 A (check power, voltage and current).");
            if (!(input.VoltageV > 0))
                return Fail(r, "Voltage must be above 0 V.");
            if (input.LengthFeet < 0 || double.IsNaN(input.LengthFeet))
                return Fail(r, "Length must not be negative.");
            if (!(input.DeratingFactor > 0))
                return Fail(r, "Derating factor must be above 0.");

            bool al = input.Material == NecConductorMaterial.Aluminum;
            int tempCol = input.InsulationTempRatingC <= 60 ? 0 : input.InsulationTempRatingC <= 75 ? 1 : 2;
            double required = input.LoadType == NecLoadType.Motor ? current * 1.25 : current;
            int maxRuns = Math.Max(1, input.MaxParallelRuns);

            double minScCmil = 0.0;
            if (input.FaultCurrentKa.HasValue && input.ClearingTimeSeconds.HasValue)
            {
                minScCmil = CalculateScMinCmil(input, al ? ZAl : ZCu);
                r.MinScWireCmil = minScCmil;
                r.MinScWireSize = FindSmallestWireAboveCmil(minScCmil);
            }

            string lastReason = null;
            for (int runs = 1; runs <= maxRuns; runs++)
            {
                for (int i = runs > 1 ? MinParallelIndex : 0; i < WireLabels.Length; i++)
                {
                    double rated = Ampacity[i, (al ? 3 : 0) + tempCol];
                    if (rated <= 0) continue;
                    double derated = rated * input.DeratingFactor * runs;
                    if (derated < required) { lastReason = "ampacity"; continue; }
                    if (input.BreakerAmps.HasValue && !PassesSmallConductorCheck(i, input.BreakerAmps.Value)) { lastReason = "small-conductor OCPD limit (240.4(D))"; continue; }
                    if (minScCmil > 0 && Electrical[i, ColAreaCmil] * runs < minScCmil) { lastReason = "short-circuit withstand"; continue; }

                    double z = Impedance(i, al, input, input.PowerFactor, out double rOhm, out double xOhm);
                    double vdRun = DropPercent(input, current, z, runs);
                    if (vdRun > input.VdRunMaxPercent) { lastReason = "voltage drop"; continue; }

                    double? vdStart = null;
                    if (input.StartingMultiplier.HasValue && input.Phase != NecPhase.DC)
                    {
                        double pfStart = input.StartingPowerFactor ?? 0.3;
                        double zStart = Impedance(i, al, input, pfStart, out _, out _);
                        vdStart = DropPercent(input, current * input.StartingMultiplier.Value, zStart, runs);
                        if (input.VdStartMaxPercent.HasValue && vdStart > input.VdStartMaxPercent.Value) { lastReason = "starting voltage drop"; continue; }
                    }

                    r.Success = true;
                    r.WireSize = WireLabels[i];
                    r.WireSizeUnit = WireUnits[i];
                    r.WireAreaCmil = Electrical[i, ColAreaCmil];
                    r.WireAreaMm2 = Electrical[i, 1];
                    r.ParallelRuns = runs;
                    r.RatedAmpacity = rated;
                    r.DeratedAmpacity = derated;
                    r.VdRunPercent = vdRun;
                    r.VdStartPercent = vdStart;
                    r.Rac = rOhm;
                    r.X = xOhm;
                    double perFoot = DropPercent(input, current, z, runs, 1.0);
                    r.MaxLengthFeet = perFoot > 0 ? input.VdRunMaxPercent / perFoot : 0.0;
                    r.Notes.Add(string.Format(CultureInfo.InvariantCulture,
                        "{0} x {1} {2} {3}: {4:F0} A rated at {5:F0} °C x {6:F2} derating = {7:F0} A >= {8:F1} A (NEC 310.16)",
                        runs, WireLabels[i], WireUnits[i], al ? "Al" : "Cu", rated, new[] { 60, 75, 90 }[tempCol],
                        input.DeratingFactor, derated, required));
                    r.Notes.Add(string.Format(CultureInfo.InvariantCulture,
                        "Voltage drop {0:F2}% over {1:F0} ft (limit {2:F2}%)", vdRun, input.LengthFeet, input.VdRunMaxPercent));
                    return r;
                }
            }
            return Fail(r, string.Format(CultureInfo.InvariantCulture,
                "No conductor up to 1000 kcmil in {0} parallel run(s) meets the {1} requirement ({2:F1} A, {3:F2}% voltage drop over {4:F0} ft).",
                maxRuns, lastReason ?? "ampacity", required, input.VdRunMaxPercent, input.LengthFeet));
        }

        private static NecCableSizingResult Fail(NecCableSizingResult r, string reason)
        {
            r.Success = false;
            r.FailureReason = reason;
            r.Notes.Add(reason);
            return r;
        }

        /// <summary>Ω per 1000 ft seen by the drop: R for DC, R·cosθ + X·sinθ for AC.</summary>
        private static double Impedance(int i, bool al, NecCableSizingInput input, double powerFactor, out double r, out double x)
        {
            if (input.Phase == NecPhase.DC)
            {
                r = Electrical[i, al ? ColRdcAl : ColRdcCu];
                x = 0.0;
                return r;
            }
            r = Electrical[i, al ? ColRacAl : ColRacCu];
            x = Electrical[i, input.Conduit == NecConduitMaterial.Steel ? ColXlSteel : ColXlPvc];
            double pf = Math.Max(0.0, Math.Min(1.0, powerFactor));
            return r * pf + x * Math.Sqrt(1.0 - pf * pf);
        }

        /// <summary>Drop in percent of the system voltage: 2·L·I·Z for DC and single phase, √3·L·I·Z three phase.</summary>
        private static double DropPercent(NecCableSizingInput input, double amps, double ohmsPerKft, int runs, double? lengthFeet = null)
        {
            double k = input.Phase == NecPhase.ThreePhaseAC ? Math.Sqrt(3.0) : 2.0;
            double volts = k * (lengthFeet ?? input.LengthFeet) * amps * ohmsPerKft / 1000.0 / runs;
            return volts / input.VoltageV * 100.0;
        }
    }
}
