/*
 * Computes photovoltaic sizing values and packages each with its article label, formula text with
 * the numbers filled in, named inputs, result and units, so a reader can follow how each figure
 * was reached. DesignTemperatureLookup gives a coldest design temperature from latitude or a
 * postal code, and a caller can pass it as tMin to MaxSystemVoltage_690_7A3. That method's cold
 * Voc can feed MaxStringLength_690_7A3, and ContinuousCurrent_690_8A's result can feed
 * OvercurrentDevice_690_9B. Each factory fills a fresh NecCitation, some attach a
 * RejectedAlternative, and those taking synthetic names call MarkSynthetic last. ToOneLiner and
 * ToMultiLine render a finished citation as text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ObteVio.Engineering
{
    public static class DesignTemperatureLookup
    {
        /// <summary>
        /// Matches the DesignMinTempC default set in the DesignSnapshot constructor, as
        /// GetDefaultMaxTempC matches DesignMaxTempC.
        /// </summary>
        public static double GetDefaultMinTempC()
        {
            return -40.0;
        }

        public static double GetDefaultMaxTempC()
        {
            return 65.0;
        }

        /// <summary>
        /// Returns null instead of a value when the position is unusable, leaving the fallback to
        /// the caller. Only latitude picks the band; longitude is read solely for the exact (0, 0)
        /// check.
        /// </summary>
        public static double? GetMinTempC(double latitudeDeg, double longitudeDeg)
        {
            // Only the exact (0, 0) pair is rejected as unset; any other point on latitude 0 still
            // gets the warmest band.
            if (latitudeDeg == 0.0 && longitudeDeg == 0.0)
                return null;
            if (double.IsNaN(latitudeDeg) || double.IsInfinity(latitudeDeg))
                return null;
            if (latitudeDeg < -90.0 || latitudeDeg > 90.0)
                return null;

            // The absolute value makes both hemispheres use the same bands. Each test's lower edge
            // is inclusive and the first match wins: 47.0 or -47.0 fails >= 50 and passes >= 45,
            // giving -25, while exactly 50.0 gives -32.
            var absLat = Math.Abs(latitudeDeg);
            if (absLat >= 60.0)
                return -40.0;
            if (absLat >= 50.0)
                return -32.0;
            if (absLat >= 45.0)
                return -25.0;
            if (absLat >= 40.0)
                return -18.0;
            if (absLat >= 35.0)
                return -10.0;
            if (absLat >= 30.0)
                return -5.0;
            if (absLat >= 23.5)
                return 0.0;
            // Reached for any latitude below 23.5 degrees either side of the equator.
            return 5.0;
        }

        /// <summary>
        /// Decides from the first character alone, except that codes starting with 99 split on
        /// their third digit. A blank string, fewer than five characters after trimming, or a
        /// non-digit first character gives null.
        /// </summary>
        public static double? GetMinTempC(string zipCode)
        {
            if (string.IsNullOrWhiteSpace(zipCode))
                return null;
            var trimmed = zipCode.Trim();
            if (trimmed.Length < 5)
                return null;
            var first = trimmed[0];
            // char.IsDigit also accepts non-ASCII Unicode digits; such a character passes here,
            // matches no case below and reaches the default, returning null.
            if (!char.IsDigit(first))
                return null;

            switch (first)
            {
                case '0': return -25.0;
                case '1': return -18.0;
                case '2': return -10.0;
                case '3': return -5.0;
                case '4': return -18.0;
                case '5': return -32.0;
                case '6': return -18.0;
                case '7': return -10.0;
                case '8': return -18.0;
                // Example: "99501" starts with 99 and its third character '5' is at least '5', so
                // -40; "99401" fails that test and gets -10, as does every other code starting
                // with 9.
                case '9':
                    if (trimmed.Length >= 3
                        && trimmed.StartsWith("99", StringComparison.Ordinal)
                        && char.IsDigit(trimmed[2])
                        && trimmed[2] >= '5')
                        return -40.0;
                    return -10.0;
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// One computed value plus everything needed to reproduce it: Formula shows the symbolic
    /// formula followed by the actual numbers substituted, and Inputs holds the same numbers by
    /// symbol name.
    /// </summary>
    public sealed class NecCitation
    {
        public string Article { get; set; }

        public string ShortDescription { get; set; }

        public string Formula { get; set; }

        /// <summary>
        /// Keys are the symbol names used in Formula; ToMultiLine prints them in the dictionary's
        /// enumeration order.
        /// </summary>
        public Dictionary<string, double> Inputs { get; set; } = new Dictionary<string, double>();

        public double Result { get; set; }

        public string Units { get; set; }

        public string SourceUrl { get; set; } = "https://www.nfpa.org/codes-and-standards/nfpa-70";

        /// <summary>
        /// Each entry holds the value a different formula would have given and the stated reason it
        /// was not used; only ToMultiLine prints them.
        /// </summary>
        public List<RejectedAlternative> RejectedAlternatives { get; set; } = new List<RejectedAlternative>();

        /// <summary>
        /// MarkSynthetic sets this flag but never clears it; both renderers also require
        /// SyntheticInputNames to be non-empty before showing a warning.
        /// </summary>
        public bool HasSyntheticInputs { get; set; }

        public List<string> SyntheticInputNames { get; set; } = new List<string>();

        /// <summary>
        /// Adds each non-empty name once, skipping names already present by exact case-sensitive
        /// match, and sets HasSyntheticInputs once the list holds any name. It returns the same
        /// instance so the factories can end with return c.MarkSynthetic(...). A null or all-empty
        /// sequence leaves the citation unchanged.
        /// </summary>
        public NecCitation MarkSynthetic(IEnumerable<string> names)
        {
            if (names == null)
                return this;
            foreach (var n in names)
            {
                if (string.IsNullOrEmpty(n))
                    continue;
                if (!SyntheticInputNames.Contains(n))
                    SyntheticInputNames.Add(n);
            }
            if (SyntheticInputNames.Count > 0)
                HasSyntheticInputs = true;
            return this;
        }

        /// <summary>
        /// G6 keeps at most six significant digits, e.g. 1.0/3 prints as 0.333333 and 1234567 as
        /// 1.23457E+06, and the invariant culture keeps '.' as the decimal separator on any machine
        /// locale.
        /// </summary>
        private static string Fmt(double v)
        {
            return v.ToString("G6", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Produces e.g. "NEC 690.8(A) - Continuous current for PV source circuit: I_continuous =
        /// I_sc × 1.25 = 10 × 1.25 = 12.5 A"; the unit and its space are dropped when Units is
        /// empty.
        /// </summary>
        public string ToOneLiner()
        {
            var sb = new StringBuilder();
            sb.Append(Article);
            sb.Append(" - ");
            sb.Append(ShortDescription);
            sb.Append(": ");
            sb.Append(Formula);
            sb.Append(" = ");
            sb.Append(Fmt(Result));
            if (!string.IsNullOrEmpty(Units))
            {
                sb.Append(' ');
                sb.Append(Units);
            }
            if (HasSyntheticInputs && SyntheticInputNames != null && SyntheticInputNames.Count > 0)
            {
                sb.Append(" [SYNTHETIC: ");
                sb.Append(string.Join(", ", SyntheticInputNames));
                sb.Append(']');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Emits the heading, formula, each input indented, result with units, any rejected
        /// alternatives, source, then the synthetic warning; every line ends with a newline except
        /// the warning, which is last.
        /// </summary>
        public string ToMultiLine()
        {
            var sb = new StringBuilder();
            sb.Append(Article).Append(" - ").AppendLine(ShortDescription);
            sb.Append("Formula: ").AppendLine(Formula);
            sb.AppendLine("Inputs:");
            foreach (var kv in Inputs)
            {
                sb.Append("  ").Append(kv.Key).Append(" = ").AppendLine(Fmt(kv.Value));
            }
            sb.Append("Result: ").Append(Fmt(Result));
            if (!string.IsNullOrEmpty(Units))
                sb.Append(' ').Append(Units);
            sb.AppendLine();
            if (RejectedAlternatives != null && RejectedAlternatives.Count > 0)
            {
                sb.AppendLine("Rejected alternatives:");
                foreach (var alt in RejectedAlternatives)
                {
                    sb.Append("  - ").Append(alt.Description).Append(" -> ")
                      .Append(Fmt(alt.WouldHaveResultedIn)).Append(" (").Append(alt.WhyRejected)
                      .AppendLine(")");
                }
            }
            sb.Append("Source: ").AppendLine(SourceUrl);
            if (HasSyntheticInputs && SyntheticInputNames != null && SyntheticInputNames.Count > 0)
            {
                sb.Append("WARNING - synthetic inputs (harness fallback, not real data): ");
                sb.Append(string.Join(", ", SyntheticInputNames));
            }
            return sb.ToString();
        }

        /// <summary>
        /// betaOc must be a fraction per degree Celsius, not a percent, because it multiplies
        /// directly into 1 + betaOc × (tMin - 25). maxSystemV is recorded in Inputs but plays no
        /// part in Result.
        /// </summary>
        public static NecCitation MaxSystemVoltage_690_7A3(
            double voc,
            double betaOc,
            double tMin,
            double maxSystemV,
            IEnumerable<string> syntheticInputs = null)
        {
            // Example: voc 40, betaOc -0.003, tMin -20 gives 40 × (1 + 0.135) = 45.4 V; a negative
            // coefficient raises the voltage below 25 °C.
            double vocCold = voc * (1.0 + betaOc * (tMin - 25.0));
            var c = new NecCitation
            {
                Article = "NEC 690.7(A)(3)",
                ShortDescription = "Maximum system voltage at coldest expected temperature",
                Formula = $"V_oc_cold = V_oc × (1 + beta_oc × (T_min - 25)) = {Fmt(voc)} × (1 + ({Fmt(betaOc)}) × ({Fmt(tMin)} - 25))",
                Inputs = new Dictionary<string, double>
                {
                    { "V_oc", voc },
                    { "beta_oc", betaOc },
                    { "T_min", tMin },
                    { "max_system_V", maxSystemV }
                },
                Result = vocCold,
                Units = "V"
            };
            return c.MarkSynthetic(syntheticInputs);
        }

        public static NecCitation MaxStringLength_690_7A3(
            double vocCold,
            double maxSystemV,
            IEnumerable<string> syntheticInputs = null)
        {
            int length;
            int ceilAlt;
            // A zero or negative cold Voc would give an infinite or negative quotient, so both
            // counts are set to 0 instead.
            if (vocCold <= 0)
            {
                length = 0;
                ceilAlt = 0;
            }
            else
            {
                // Floor guarantees length × vocCold <= maxSystemV for positive inputs. Example:
                // 600 / 45.4 = 13.2, so 13 modules (590.2 V) and a ceiling alternative of 14
                // (635.6 V); when the division is exact, e.g. 600 / 40, both are 15 and the
                // rejected value equals the result.
                length = (int)Math.Floor(maxSystemV / vocCold);
                ceilAlt = (int)Math.Ceiling(maxSystemV / vocCold);
            }

            var c = new NecCitation
            {
                Article = "NEC 690.7(A)(3)",
                ShortDescription = "Maximum modules per string (cold-Voc limited)",
                Formula = $"length = floor(max_system_V / V_oc_cold) = floor({Fmt(maxSystemV)} / {Fmt(vocCold)})",
                Inputs = new Dictionary<string, double>
                {
                    { "V_oc_cold", vocCold },
                    { "max_system_V", maxSystemV }
                },
                Result = length,
                Units = "modules",
                RejectedAlternatives = new List<RejectedAlternative>
                {
                    new RejectedAlternative
                    {
                        Description = "ceil(max_system_V / V_oc_cold)",
                        WouldHaveResultedIn = ceilAlt,
                        WhyRejected = "Ceil would exceed max system voltage in worst-case temperature."
                    }
                }
            };
            return c.MarkSynthetic(syntheticInputs);
        }

        public static NecCitation ContinuousCurrent_690_8A(
            double isc,
            IEnumerable<string> syntheticInputs = null)
        {
            // Example: I_sc 10 A gives 12.5 A, while the rejected alternative records the
            // unmultiplied 10 A.
            double iContinuous = isc * 1.25;
            var c = new NecCitation
            {
                Article = "NEC 690.8(A)",
                ShortDescription = "Continuous current for PV source circuit",
                Formula = $"I_continuous = I_sc × 1.25 = {Fmt(isc)} × 1.25",
                Inputs = new Dictionary<string, double>
                {
                    { "I_sc", isc }
                },
                Result = iContinuous,
                Units = "A",
                RejectedAlternatives = new List<RejectedAlternative>
                {
                    new RejectedAlternative
                    {
                        Description = "I_sc with no 1.25 factor",
                        WouldHaveResultedIn = isc,
                        WhyRejected = "NEC 690.8(A) requires the 125% factor for PV source circuits per the continuous-load definition."
                    }
                }
            };
            return c.MarkSynthetic(syntheticInputs);
        }

        /// <summary>
        /// Takes the already multiplied continuous current, not I_sc, so feeding it the
        /// ContinuousCurrent_690_8A result applies 1.25 twice: 10 A becomes 12.5 and then 15.625 A.
        /// It has no synthetic-names parameter, so HasSyntheticInputs stays false.
        /// </summary>
        public static NecCitation OvercurrentDevice_690_9B(double iContinuous)
        {
            double iOcpd = iContinuous * 1.25;
            return new NecCitation
            {
                Article = "NEC 690.9(B)",
                ShortDescription = "Minimum overcurrent device rating (cumulative 1.25 × 1.25 = 1.5625 vs I_sc)",
                Formula = $"I_ocpd = I_continuous × 1.25 = {Fmt(iContinuous)} × 1.25 (cumulative 1.5625 × I_sc)",
                Inputs = new Dictionary<string, double>
                {
                    { "I_continuous", iContinuous }
                },
                Result = iOcpd,
                Units = "A"
            };
        }

        public static NecCitation AmpacityCorrection_310_15B16(
            double baseAmpacity,
            double tempFactor,
            double conduitFactor)
        {
            // Example: 40 A × 0.82 × 0.8 = 26.24 A; the rejected alternative keeps the conduit
            // factor but drops the temperature factor, 40 × 0.8 = 32 A.
            double corrected = baseAmpacity * tempFactor * conduitFactor;
            return new NecCitation
            {
                Article = "NEC 310.16",
                ShortDescription = "Conductor ampacity with temperature and conduit-fill correction",
                Formula = $"I_corrected = I_base × temp_factor × conduit_factor = {Fmt(baseAmpacity)} × {Fmt(tempFactor)} × {Fmt(conduitFactor)}",
                Inputs = new Dictionary<string, double>
                {
                    { "I_base", baseAmpacity },
                    { "temp_factor", tempFactor },
                    { "conduit_factor", conduitFactor }
                },
                Result = corrected,
                Units = "A",
                RejectedAlternatives = new List<RejectedAlternative>
                {
                    new RejectedAlternative
                    {
                        Description = "I_base with no temperature correction",
                        WouldHaveResultedIn = baseAmpacity * conduitFactor,
                        WhyRejected = "Required when ambient exceeds 30°C."
                    }
                }
            };
        }

        public static NecCitation VoltageDrop(
            double current,
            double oneWayLengthFt,
            double resistivityOhmPer1000Ft,
            double sourceVoltage)
        {
            // The factor 2 covers the outgoing and return conductors over the one-way length, and
            // resistivity is per 1000 ft. Example: 10 A, 100 ft, 1.98 Ω/1000 ft, 400 V gives a
            // 3.96 V drop, 0.99 %.
            double voltageDropPercent = (2.0 * current * oneWayLengthFt * resistivityOhmPer1000Ft / 1000.0) / sourceVoltage * 100.0;
            return new NecCitation
            {
                Article = "Industry recommendation (NREL Best Practices)",
                ShortDescription = "DC voltage drop (industry recommendation: <= 3%; NEC 690 has no maximum DC VD requirement)",
                Formula = $"VD% = (2 × I × L × ρ / 1000 / V) × 100 = (2 × {Fmt(current)} × {Fmt(oneWayLengthFt)} × {Fmt(resistivityOhmPer1000Ft)} / 1000 / {Fmt(sourceVoltage)}) × 100",
                Inputs = new Dictionary<string, double>
                {
                    { "I", current },
                    { "L_ft", oneWayLengthFt },
                    { "rho_ohm_per_1000ft", resistivityOhmPer1000Ft },
                    { "V_source", sourceVoltage }
                },
                Result = voltageDropPercent,
                Units = "% (3% recommended max)"
            };
        }

        /// <summary>
        /// Weights resistance by cosφ and reactance by sinφ, multiplying by √3 for three-phase and
        /// 2 for single-phase.
        /// </summary>
        public static NecCitation VoltageDropAc(
            double currentA,
            double oneWayLengthFt,
            double rOhmPer1000Ft,
            double xOhmPer1000Ft,
            double powerFactor,
            int phase,
            double sourceVoltage)
        {
            // Any other phase count throws ArgumentException before anything is computed.
            if (phase != 1 && phase != 3)
                throw new ArgumentException("phase must be 1 or 3", nameof(phase));

            // The power factor is clamped to [0, 1] and the clamped value is what Inputs records,
            // so 1.2 is stored and used as 1, making sinφ 0.
            var pf = powerFactor;
            if (pf < 0.0) pf = 0.0;
            if (pf > 1.0) pf = 1.0;
            var cos = pf;
            // sinφ comes from the clamped cosφ, e.g. a power factor of 0.9 gives sinφ ≈ 0.4359.
            var sin = Math.Sqrt(Math.Max(0.0, 1.0 - cos * cos));

            var impedanceDrop = phase == 3 ? Math.Sqrt(3.0) : 2.0;
            var vDrop = impedanceDrop * currentA * (rOhmPer1000Ft * cos + xOhmPer1000Ft * sin) * oneWayLengthFt / 1000.0;
            // A zero or negative source voltage yields 0 % instead of dividing. Example:
            // three-phase, 20 A, R 0.2, X 0.05, pf 0.9, 200 ft, 480 V gives √3 × 20 × (0.18 +
            // 0.0218) × 0.2 ≈ 1.398 V, about 0.291 %.
            var voltageDropPercent = sourceVoltage > 0.0 ? (vDrop / sourceVoltage) * 100.0 : 0.0;
            // In the formula text sinφ is printed with three fixed decimals (F3) while every other
            // number goes through Fmt.
            return new NecCitation
            {
                Article = "NEC 210.19(A)(4) Informational Note 4 (AC)",
                ShortDescription = string.Format("AC voltage drop ({0}-phase, recommended <= 3% for inverter output)", phase),
                Formula = $"VD% = ({(phase == 3 ? "√3" : "2")} × I × (R·cosφ + X·sinφ) × L / 1000) / V × 100 = ({(phase == 3 ? "√3" : "2")} × {Fmt(currentA)} × ({Fmt(rOhmPer1000Ft)}·{Fmt(cos)} + {Fmt(xOhmPer1000Ft)}·{sin.ToString("F3", CultureInfo.InvariantCulture)}) × {Fmt(oneWayLengthFt)} / 1000) / {Fmt(sourceVoltage)} × 100",
                Inputs = new Dictionary<string, double>
                {
                    { "I", currentA },
                    { "L_ft", oneWayLengthFt },
                    { "R_ohm_per_1000ft", rOhmPer1000Ft },
                    { "X_ohm_per_1000ft", xOhmPer1000Ft },
                    { "powerFactor", pf },
                    { "phase", phase },
                    { "V_source", sourceVoltage }
                },
                Result = voltageDropPercent,
                Units = "% (3% recommended max)"
            };
        }
    }

    /// <summary>
    /// An alternative calculation kept beside a citation's result: what was computed, the value it
    /// would have produced and the reason given for not using it.
    /// </summary>
    public sealed class RejectedAlternative
    {
        public string Description { get; set; }

        public double WouldHaveResultedIn { get; set; }

        public string WhyRejected { get; set; }
    }
}
