using System;

namespace ObteVio.Guardrails.Guards
{
    /// <summary>
    /// Input checks shared ahead of optimizer string sizing: the module current and every
    /// optimizer limit the sizing divides or floors by must be finite, and the optimizer must take
    /// at least one module and allow at least one optimizer per string. Throws ArgumentException
    /// with a readable message. (Written for the build: OptimizerSizingEngine.Calculate calls it
    /// and no file defines it.)
    /// </summary>
    public static class OptimizerInputGuard
    {
        public static void Validate(OptimizerData optimizer, double modulePmax, double moduleIsc)
        {
            if (optimizer == null) throw new ArgumentNullException(nameof(optimizer), "An optimizer must be selected.");
            string model = optimizer.Model ?? "optimizer";
            if (double.IsNaN(modulePmax) || double.IsInfinity(modulePmax) || modulePmax <= 0)
                throw new ArgumentException($"Module Pmax {modulePmax} W must be finite and above 0.", nameof(modulePmax));
            if (double.IsNaN(moduleIsc) || double.IsInfinity(moduleIsc) || moduleIsc < 0)
                throw new ArgumentException($"Module Isc {moduleIsc} A must be finite and not negative.", nameof(moduleIsc));
            if (optimizer.ModulesPerOptimizer < 1)
                throw new ArgumentException($"{model}: modules per optimizer is {optimizer.ModulesPerOptimizer}; at least 1 is required.", nameof(optimizer));
            if (optimizer.MaxOptimizersPerString < 1)
                throw new ArgumentException($"{model}: maximum optimizers per string is {optimizer.MaxOptimizersPerString}; at least 1 is required.", nameof(optimizer));
            Finite(model, "maximum input power", optimizer.MaxInputPower);
            Finite(model, "maximum input Isc", optimizer.MaxInputIsc);
            Finite(model, "maximum input voltage", optimizer.MaxInputVoltage);
            Finite(model, "maximum continuous power per string", optimizer.MaxContinuousPowerPerString);
            Finite(model, "maximum connected power per string", optimizer.MaxConnectedPowerPerString);
        }

        private static void Finite(string model, string what, double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0)
                throw new ArgumentException($"{model}: {what} {value} must be finite and not negative.", "optimizer");
        }
    }
}
