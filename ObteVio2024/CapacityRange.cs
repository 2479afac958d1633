using System;
using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// An evenly-spaced sequence of double values from <see cref="MinValue"/> to <see cref="MaxValue"/>
    /// inclusive, with <see cref="Count"/> values total. Count=1 returns just <see cref="MinValue"/>.
    /// Throws <see cref="ArgumentException"/> if <c>Count &lt; 1</c> or <c>MaxValue &lt; MinValue</c>.
    /// </summary>
    /// <remarks>
    /// Used by CapacityIterationCalculator to scan GCR ×
    /// tilt space. Pure POCO, no IO. Lazy evaluation via IEnumerable.
    /// </remarks>
    public sealed class CapacityRange
    {
        /// <summary>Minimum value (inclusive).</summary>
        public double MinValue { get; }

        /// <summary>Maximum value (inclusive).</summary>
        public double MaxValue { get; }

        /// <summary>Number of values in the range (must be &gt;= 1).</summary>
        public int Count { get; }

        /// <summary>Constructs a CapacityRange with the specified min, max, count.</summary>
        public CapacityRange(double minValue, double maxValue, int count)
        {
            // A zero or negative count would make the step divide by zero or a negative number in
            // Values().
            if (count < 1)
            {
                throw new ArgumentException(
                    $"Count must be >= 1, got {count}.", nameof(count));
            }
            // Equal min and max is allowed and yields Count copies of the same value.
            if (maxValue < minValue)
            {
                throw new ArgumentException(
                    $"maxValue ({maxValue}) must be >= minValue ({minValue}).",
                    nameof(maxValue));
            }
            MinValue = minValue;
            MaxValue = maxValue;
            Count = count;
        }

        /// <summary>
        /// Lazy enumeration of the range. step = (Max - Min) / (Count - 1).
        /// Count==1 returns just {MinValue}. Count==2 returns {Min, Max}.
        /// </summary>
        public IEnumerable<double> Values()
        {
            // Count 1 is handled first, otherwise step would divide by zero (Count - 1 = 0).
            if (Count == 1)
            {
                yield return MinValue;
                yield break;
            }
            // Example: min 0.2, max 0.5, count 4 gives a step of 0.1 and the values 0.2, 0.3, 0.4,
            // 0.5. Each value is min + step*i, so floating error stays per value and does not
            // build up, though the last value can differ slightly from MaxValue.
            double step = (MaxValue - MinValue) / (Count - 1);
            for (int i = 0; i < Count; i++)
                yield return MinValue + step * i;
        }
    }
}
