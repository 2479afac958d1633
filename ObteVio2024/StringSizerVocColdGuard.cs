/*
 * Checks whether a string of modules stays under the maximum DC voltage at the coldest expected
 * temperature. Evaluate takes module Voc, its coefficient and the minimum temperature from
 * FunctionResults, and the design voltage from SimulationResult. It converts the coefficient with
 * BvocPercentPerC, gets per-module cold Voc from NecVocGate.ComputeVocCold, and multiplies by the
 * string length. A failing result also carries a suggested length and a warning text.
 */
namespace ObteVio
{
    public static class StringSizerVocColdGuard
    {
        public static double BvocPercentPerC(FunctionResults functionResults)
        {
            // Expresses bvoc as a percentage of voc: voc 50 with bvoc -0.14 gives -0.28. A null
            // result or a non-positive voc gives 0.
            return functionResults == null || functionResults.voc <= 0
                ? 0
                : functionResults.bvoc / functionResults.voc * 100.0;
        }

        public static Result Evaluate(
            FunctionResults functionResults,
            int stringLength,
            SimulationResult simulation)
        {
            Result result = new Result { StringLength = stringLength };
            // Missing inputs return the default result: Passes true, HasCompleteInputs false and
            // no warning. Callers distinguish "not checked" through HasCompleteInputs.
            if (functionResults == null || simulation == null || stringLength <= 0)
            {
                return result;
            }

            double voc = functionResults.voc;
            double maxDcVoltage = simulation.string_design_voltage;
            if (voc <= 0 || maxDcVoltage <= 0)
            {
                return result;
            }

            result.HasCompleteInputs = true;
            result.MaxDcVoltage = maxDcVoltage;
            result.VocCold = NecVocGate.ComputeVocCold(
                voc,
                BvocPercentPerC(functionResults),
                functionResults.mintemp);
            result.StringVocCold = result.VocCold * stringLength;
            result.Passes = result.StringVocCold <= maxDcVoltage;

            if (!result.Passes && result.VocCold > 0)
            {
                // The floor of Vmax divided by per-module cold Voc, at least 1. With VocCold 50.2
                // and Vmax 1000 it is 19, since 20 modules give 1004 V and fail.
                result.SuggestedStringLength = System.Math.Max(
                    1,
                    (int)System.Math.Floor(maxDcVoltage / result.VocCold));
                result.Warning =
                    "Voc_cold FAIL: " + stringLength + " x " +
                    result.VocCold.ToString("F1") + " V = " +
                    result.StringVocCold.ToString("F0") + " V exceeds " +
                    maxDcVoltage.ToString("F0") + " V Vmax. Pick <= " +
                    result.SuggestedStringLength + " modules or override explicitly.";
            }

            return result;
        }

        public class Result
        {
            public bool HasCompleteInputs { get; set; }
            /// <summary>
            /// Passes is true by default, so results with incomplete inputs do not count as
            /// failures.
            /// </summary>
            public bool Passes { get; set; } = true;
            public string Warning { get; set; } = "";
            public int StringLength { get; set; }
            public int SuggestedStringLength { get; set; }
            public double VocCold { get; set; }
            public double StringVocCold { get; set; }
            public double MaxDcVoltage { get; set; }
        }
    }
}
