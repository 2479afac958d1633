using System;
using System.Globalization;
using ObteVio.Guardrails.Core;

namespace ObteVio.Guardrails.Guards
{
    /// <summary>
    /// Checks one string length against the inverter's voltage window before strings are placed:
    /// the string's cold Voc must not exceed the inverter's maximum DC voltage (NEC 690.7(A)(3)),
    /// and its hot Vmp must reach the MPPT minimum. Returns the first violation (cold before hot),
    /// or null when the string fits, when inputs are missing, or for SolarEdge inverters (the
    /// optimizers hold the bus voltage, so the window does not apply). A zero limit skips its check.
    /// </summary>
    public static class StringCreationGuard
    {
        public const string ColdVocRuleId = "NEC-690.7-VOC-COLD";
        public const string HotVmpRuleId = "MPPT-WINDOW";

        public static GuardrailResult ValidateVoltageWindow(
            double moduleVoc, double moduleBVocPct, double moduleVmp,
            int panelsInString, double maxDcVoltage, double mpptVoltageMin,
            double designMinTempC, double designMaxTempC, bool isSolarEdge)
        {
            if (moduleVoc <= 0 || panelsInString <= 0 || isSolarEdge) return null;

            // The coefficient is a percent per degree C, applied from the 25 C rating point.
            double coefficient = moduleBVocPct / 100.0;
            CultureInfo ci = CultureInfo.InvariantCulture;

            if (maxDcVoltage > 0)
            {
                double vocCold = moduleVoc * (1.0 + coefficient * (designMinTempC - 25.0));
                double stringVocCold = vocCold * panelsInString;
                if (stringVocCold > maxDcVoltage)
                {
                    int maxModules = vocCold > 0 ? (int)Math.Floor(maxDcVoltage / vocCold) : 0;
                    return new GuardrailResult
                    {
                        RuleId = ColdVocRuleId,
                        RuleTitle = "Cold-temperature Voc limit",
                        Description = string.Format(ci, "String Voc at {0:F0}°C exceeds the inverter's maximum DC voltage.", designMinTempC),
                        Severity = GuardrailSeverity.Critical,
                        NecCitation = "NEC 690.7(A)(3)",
                        CurrentValue = string.Format(ci, "{0:F0}V ({1} modules)", stringVocCold, panelsInString),
                        LimitValue = string.Format(ci, "{0:F0}V max", maxDcVoltage),
                        QuickFix = string.Format(ci, "Reduce the string to at most {0} modules", maxModules),
                        Category = "Electrical"
                    };
                }
            }

            if (mpptVoltageMin > 0 && moduleVmp > 0)
            {
                double vmpHot = moduleVmp * (1.0 + coefficient * (designMaxTempC - 25.0));
                double stringVmpHot = vmpHot * panelsInString;
                if (stringVmpHot < mpptVoltageMin)
                {
                    int minModules = vmpHot > 0 ? (int)Math.Ceiling(mpptVoltageMin / vmpHot) : 0;
                    return new GuardrailResult
                    {
                        RuleId = HotVmpRuleId,
                        RuleTitle = "MPPT voltage window",
                        Description = string.Format(ci, "String Vmp at {0:F0}°C is below the MPPT minimum.", designMaxTempC),
                        Severity = GuardrailSeverity.Error,
                        NecCitation = "NEC 690.7(A)",
                        CurrentValue = string.Format(ci, "{0:F0}V Vmp(hot)", stringVmpHot),
                        LimitValue = string.Format(ci, "{0:F0}V MPPT min", mpptVoltageMin),
                        QuickFix = string.Format(ci, "Increase the string to at least {0} modules", minModules),
                        Category = "Electrical"
                    };
                }
            }
            return null;
        }
    }
}
