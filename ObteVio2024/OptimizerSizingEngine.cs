using System;
using System.Collections.Generic;
using System.Linq;
using ObteVio.Guardrails.Guards;

namespace ObteVio
{
    /// <summary>
    /// Module-to-optimizer string sizing engine.
    /// Single source of truth for modules-per-string calculations.
    /// Never write Math.Floor(maxStringPower / powerPerOptimizer) inline elsewhere.
    /// </summary>
    public class OptimizerSizingResult
    {
        public OptimizerData SelectedOptimizer { get; set; }
        public int MinStringLength { get; set; }
        public int MaxStringLength { get; set; }
        public int SliderMaxLength { get; set; }
        public int RecommendedStringLength { get; set; }
        public double PowerPerString { get; set; }
        public double ConnectedPowerPerString { get; set; }
        public int ModulesPerString { get; set; }
        public int TraditionalStringLength { get; set; }
        public string Notes { get; set; }
        public List<StringLengthOption> Options { get; set; }
    }

    public class StringLengthOption
    {
        public int    Optimizers { get; set; }
        public int    Modules { get; set; }
        public double StringPowerW { get; set; }
        public double ContinuousUtilPct { get; set; }
        public double ConnectedUtilPct { get; set; }
        public bool   ExceedsContinuous { get; set; }
        public bool   ExceedsConnected { get; set; }
        public int    StringsPerInverter { get; set; }
        public bool   ExceedsDcInputs { get; set; }
        // Home-run savings of this string length against the minimum-length layout, in percent.
        public double HomerunSavingsPct { get; set; }
    }

    public static class OptimizerSizingEngine
    {
        /// <summary>
        /// Computes string length, power, and utilization for a given optimizer and module spec.
        /// </summary>
        /// <param name="optimizer">Selected optimizer. Null returns a result with only a note.</param>
        /// <param name="modulePmax">Module STC power (W).</param>
        /// <param name="moduleIsc">Module STC short-circuit current (A), checked against the optimizer's input current limit.</param>
        /// <param name="traditionalStringLength">Module count ignoring optimizer voltage limits, for comparison.</param>
        /// <param name="inverterAcPowerW">Inverter AC rating, for the optimizer-savings slicer home-run column. 0 (default)
        /// leaves HomerunSavingsPct at 0. MODULES TAB spec v20.</param>
        /// <param name="totalDcInputs">Inverter total DC input count, for the slicer's exceeds-inverter-inputs caption. 0 leaves it unset.</param>
        public static OptimizerSizingResult Calculate(OptimizerData optimizer, double modulePmax, double moduleIsc, int traditionalStringLength, double inverterAcPowerW = 0, int totalDcInputs = 0, double moduleVoc = 0, double moduleBVocPct = 0, double designMinTempC = -40.0)
        {
            var result = new OptimizerSizingResult
            {
                SelectedOptimizer = optimizer,
                TraditionalStringLength = traditionalStringLength,
                Options = new List<StringLengthOption>()
            };

            if (optimizer == null)
            {
                result.Notes = "An optimizer must be selected to compute a string length.";
                return result;
            }

            // Power the optimizer sees from all its modules; a 2-module optimizer with 400 W
            // modules gives 800 W.
            double powerPerOptimizer = modulePmax * optimizer.ModulesPerOptimizer;

            // NaN, infinite or non-positive power would make the later floor divisions meaningless
            // or divide by zero, so the method stops with a note and zero lengths.
            if (double.IsNaN(modulePmax) || double.IsInfinity(modulePmax) || modulePmax <= 0 || double.IsNaN(powerPerOptimizer) || double.IsInfinity(powerPerOptimizer) || powerPerOptimizer <= 0)
            {
                result.Notes = $"Module power modulePmax {modulePmax} W and powerPerOptimizer {powerPerOptimizer} W for {optimizer.Model} must be finite and above 0 to compute a string length.";
                return result;
            }

            // Shared upstream input guard. Runs after the zero-power check so that edge case keeps its
            // prior behaviour.
            try
            {
                OptimizerInputGuard.Validate(optimizer, modulePmax, moduleIsc);
            }
            catch (ArgumentException argEx)
            {
                // Guard failures become the note instead of an exception, so callers always
                // receive a result object.
                result.Notes = argEx.Message;
                return result;
            }

            // 1. Compatibility Check (Soft)
            bool isCompatible = moduleIsc <= optimizer.MaxInputIsc && powerPerOptimizer <= optimizer.MaxInputPower;
            if (!isCompatible)
            {
                result.MinStringLength = 0;
                result.MaxStringLength = 0;
                result.RecommendedStringLength = 0;
                result.ModulesPerString = 0;
                result.Notes = $"Module incompatible with {optimizer.Model}: " +
                               $"Isc {moduleIsc:F1}A (max {optimizer.MaxInputIsc:F1}A), " +
                               $"Power {powerPerOptimizer:F0}W (max {optimizer.MaxInputPower:F0}W). " +
                               $"Note: downstream conductor sizing must additionally apply NEC 690.8(A) 1.25x continuous current factor (Isc×1.25 = {moduleIsc * 1.25:F2}A) - see CurrentSafetyFactorRule.";
                return result;
            }

            // 1b. Voltage-limit check. Cold-Voc guard:
            // the STC Voc of the modules on one optimizer (in series) lifted to the design min
            // temperature must not exceed the optimizer's Absolute Maximum Input Voltage per
            // NEC 690.7(A)(3). beta_oc is negative
            // (Voc rises as temp falls). Skipped when moduleVoc or MaxInputVoltage is 0.
            if (moduleVoc > 0 && optimizer.MaxInputVoltage > 0)
            {
                double betaOc = moduleBVocPct / 100.0;
                // Cold Voc rises as temperature falls because beta is negative; 49.5 V with beta
                // -0.25 %/°C at -40 °C gives 49.5 × (1 + 0.1625) ≈ 57.5 V.
                double vocCold = optimizer.ModulesPerOptimizer * moduleVoc * (1 + betaOc * (designMinTempC - 25.0));
                if (vocCold > optimizer.MaxInputVoltage)
                {
                    result.MinStringLength = 0;
                    result.MaxStringLength = 0;
                    result.RecommendedStringLength = 0;
                    result.ModulesPerString = 0;
                    result.Notes = $"Optimizer input cold Voc at {designMinTempC:F0}°C = {vocCold:F1}V EXCEEDS {optimizer.Model} Absolute Maximum Input Voltage {optimizer.MaxInputVoltage:F0} Vdc per NEC 690.7(A)(3). Voc(STC) = {moduleVoc:F1}V with beta_oc = {moduleBVocPct:F3}%/°C. Select a module with lower Voc(STC) or a higher-rated optimizer. See F13b2.";
                    return result;
                }
            }

            // 2. String length limits
            int maxByCount = optimizer.MaxOptimizersPerString;
            // A zero connected-power limit falls back to the optimizer count, so it never
            // constrains the maximum; 11400 W over 800 W per optimizer floors to 14.
            int maxByConnectedPower = optimizer.MaxConnectedPowerPerString > 0 ? (int)Math.Floor(optimizer.MaxConnectedPowerPerString / powerPerOptimizer) : maxByCount;
            int maxByContinuousPower = optimizer.MaxContinuousPowerPerString > 0 ? (int)Math.Floor(optimizer.MaxContinuousPowerPerString / powerPerOptimizer) : maxByCount;

            // Only the count and connected-power limits bound the maximum; the continuous limit
            // sets just the recommendation.
            int maxStringLen = Math.Min(maxByCount, maxByConnectedPower);
            int minStringLen = optimizer.MinOptimizersPerString;
            // The slider reaches one optimizer past the maximum string length, clamped to the
            // optimizer-count cap.
            int sliderMaxLen = Math.Min(maxStringLen + 1, maxByCount);
            // Connected power so low that even the minimum string cannot be reached; no lengths or
            // options are produced.
            if (maxStringLen < minStringLen)
            {
                result.Notes = $"Module power {modulePmax} W is incompatible with {optimizer.Model}: " +
                               $"its connected-power limit of {optimizer.MaxConnectedPowerPerString} W " +
                               $"and optimizer count cap allow a maximum string length of {maxStringLen}, " +
                               $"below the minimum string length of {minStringLen}.";
                return result;
            }
            // Keeps the slider range non-empty when the count cap sits below the minimum string
            // length.
            if (sliderMaxLen < minStringLen)
                sliderMaxLen = minStringLen;

            // The recommended length follows the continuous-power limit, capped at the maximum string
            // length and raised to the minimum string length.
            int recommendedStringLen = Math.Min(maxByContinuousPower, maxStringLen);

            if (recommendedStringLen < minStringLen)
                recommendedStringLen = minStringLen;

            result.MinStringLength = minStringLen;
            result.MaxStringLength = maxStringLen;
            result.SliderMaxLength = sliderMaxLen;
            result.RecommendedStringLength = recommendedStringLen;
            result.ModulesPerString = recommendedStringLen * optimizer.ModulesPerOptimizer;
            result.PowerPerString = recommendedStringLen * powerPerOptimizer;
            // Reported at the maximum string length, not the recommended one.
            result.ConnectedPowerPerString = maxStringLen * powerPerOptimizer;

            // Names the limit that sets the maximum string length.
            string capReason = "";
            // Ties go to connected power, so when both limits give the same length the note names
            // connected power.
            if (maxByConnectedPower <= maxByCount)
            {
                capReason = $"connected power ({optimizer.MaxConnectedPowerPerString/1000.0:F0}kW)";
            }
            else
            {
                capReason = $"max optimizer count ({optimizer.MaxOptimizersPerString})";
            }
            result.Notes = $"{recommendedStringLen} optimizers recommended ({result.ModulesPerString} modules), max {maxStringLen} by {capReason}. Traditional Voc sizing: {traditionalStringLength} modules.";

            // Optimizer-savings slicer options, one per selectable string length (min..slider max).
            // Home-run savings compare each length's strings per inverter with the strings per
            // inverter of the minimum-length layout.
            int homerunStringsPerInverter = inverterAcPowerW > 0
                ? (int)Math.Ceiling(inverterAcPowerW / (minStringLen * powerPerOptimizer))
                : 0;
            for (int len = minStringLen; len <= sliderMaxLen; len++)
            {
                double stringPower = len * powerPerOptimizer;
                double contUtil = optimizer.MaxContinuousPowerPerString > 0 ? (stringPower / optimizer.MaxContinuousPowerPerString) * 100.0 : 0;
                double connUtil = optimizer.MaxConnectedPowerPerString > 0 ? (stringPower / optimizer.MaxConnectedPowerPerString) * 100.0 : 0;

                int stringsPerInv = 0;
                double savingsPct = 0;
                if (inverterAcPowerW > 0)
                {
                    stringsPerInv = (int)Math.Ceiling(inverterAcPowerW / stringPower);
                    if (homerunStringsPerInverter > 0)
                        savingsPct = (1.0 - stringsPerInv / (double)homerunStringsPerInverter) * 100.0;
                }

                result.Options.Add(new StringLengthOption
                {
                    Optimizers = len,
                    Modules = len * optimizer.ModulesPerOptimizer,
                    StringPowerW = stringPower,
                    ContinuousUtilPct = contUtil,
                    ConnectedUtilPct = connUtil,
                    ExceedsContinuous = optimizer.MaxContinuousPowerPerString > 0 && stringPower > optimizer.MaxContinuousPowerPerString,
                    ExceedsConnected = optimizer.MaxConnectedPowerPerString > 0 && stringPower > optimizer.MaxConnectedPowerPerString,
                    StringsPerInverter = stringsPerInv,
                    ExceedsDcInputs = totalDcInputs > 0 && stringsPerInv > totalDcInputs,
                    HomerunSavingsPct = savingsPct
                });
            }

            return result;
        }

        /// <summary>
        /// Returns true if the inverter belongs to SolarEdge's USA-DC (Domestic Content)
        /// inverter category.
        ///
        /// Detection: seriesName contains "USA-DC", OR the inverter's model string contains
        /// "SIN-US", OR the model contains one of the SE80KUS, SE100KUS, SE110KUS or
        /// SE120KUS part numbers.
        /// </summary>
        public static bool IsDomesticContentInverter(string inverterName, string seriesName = null)
        {
            // An empty inverter name returns false even when the series name would match.
            if (string.IsNullOrEmpty(inverterName))
                return false;

            if (!string.IsNullOrEmpty(seriesName) &&
                seriesName.IndexOf("USA-DC", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            string upper = inverterName.ToUpperInvariant();

            if (upper.IndexOf("SIN-US") >= 0)
                return true;

            // Substring match, so any model containing one of these part numbers counts, whatever
            // else the name contains.
            if (upper.IndexOf("SE80KUS") >= 0 ||
                upper.IndexOf("SE100KUS") >= 0 ||
                upper.IndexOf("SE110KUS") >= 0 ||
                upper.IndexOf("SE120KUS") >= 0)
                return true;

            return false;
        }

        /// <summary>
        /// Infer the optimizer family (first letter of the part number) from the selected
        /// inverter's model name. SolarEdge selection follows the inverter, not the other way round.
        ///
        /// Recognized markers (case-insensitive substring match, checked in this order):
        /// - TerraMAX / SE330K -> H-series
        /// - SE14/SE16/SE25/SE27/SE33/SE40/SE50/SE55/SE66/SE82/SE100 -> P-series
        /// - SE3K/SE3.8/SE5K/SE6K/SE7/SE10K/SE11/HD-Wave -> S-series
        /// - any other SolarEdge name -> P-series
        ///
        /// Returns null for unrecognized inputs (caller falls back to legacy behaviour).
        /// </summary>
        public static string InferOptimizerFamily(string inverterName)
        {
            if (string.IsNullOrEmpty(inverterName))
                return null;

            string u = inverterName.ToUpperInvariant();

            // H-series.
            if (u.Contains("TERRAMAX") || u.Contains("SE330K"))
                return "H";

            // P-series canonical (3-phase commercial).
            if (u.Contains("SE14") || u.Contains("SE16") || u.Contains("SE25") ||
                u.Contains("SE27") || u.Contains("SE33") || u.Contains("SE40") ||
                u.Contains("SE50") || u.Contains("SE55") || u.Contains("SE66") ||
                u.Contains("SE82") || u.Contains("SE100"))
                return "P";

            // S-series canonical (single-phase USA + 3-phase EU lower-power).
            if (u.Contains("SE3K") || u.Contains("SE3.8") || u.Contains("SE5K") ||
                u.Contains("SE6K") || u.Contains("SE7") || u.Contains("SE10K") ||
                u.Contains("SE11") || u.Contains("HD-WAVE") || u.Contains("HD WAVE"))
                return "S";

            // Generic SolarEdge prefix falls to P-family (the broader commercial line).
            if (u.Contains("SOLAREDGE"))
                return "P";

            // Null lets the caller fall back to its own behaviour rather than guess a family.
            return null;
        }
    }
}
