using System;

namespace ObteVio
{
    /// <summary>
    /// OptiHomerunCmd member its feeder sizing calls and no part declares.
    /// </summary>
    public partial class OptiHomerunCmd
    {
        /// <summary>
        /// Line current of a balanced three-phase load: I = P / (sqrt(3) x V x pf). Example:
        /// 102.4 kW at 480 V and pf 1.0 gives about 123.2 A. A voltage or power factor that is
        /// not positive gives 0.
        /// </summary>
        public double CalculateThreePhaseCurrentA(double powerW, double lineVoltageV, double powerFactor)
        {
            if (!(lineVoltageV > 0) || !(powerFactor > 0)) return 0.0;
            return powerW / (Math.Sqrt(3.0) * lineVoltageV * powerFactor);
        }
    }
}
