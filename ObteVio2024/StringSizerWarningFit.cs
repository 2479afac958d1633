/*
 * Finds the largest font size, stepping down from startSize, at which the caller-measured text
 * height fits the available height.
 */
using System;

namespace ObteVio
{
    /// <summary>
    /// Fits warning-label text by testing measured heights at decreasing font sizes.
    /// </summary>
    public static class StringSizerWarningFit
    {
        public static float FitFontSize(
            Func<float, int> measuredHeight,
            int availableHeight,
            float startSize = 8.2f,
            float minSize = 7.0f,
            float step = 0.4f)
        {
            // A null callback, a non-positive step or minimum, or a start below the minimum throws
            // rather than looping.
            if (measuredHeight == null)
            {
                throw new ArgumentNullException(nameof(measuredHeight));
            }
            if (step <= 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(step));
            }
            if (minSize <= 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(minSize));
            }
            if (startSize < minSize)
            {
                throw new ArgumentOutOfRangeException(nameof(startSize));
            }
            // With no room at all, minSize is returned without calling the measure function.
            if (availableHeight <= 0)
            {
                return minSize;
            }

            // Counts the whole steps between startSize and minSize. The check inside the loop
            // stops any candidate that float rounding pushes below minSize.
            int steps = (int)Math.Floor((startSize - minSize) / step);
            for (int i = 0; i <= steps; i++)
            {
                float candidate = (float)(startSize - (i * step));
                if (candidate < minSize)
                {
                    break;
                }
                // The first size that fits wins. With 30 available, heights of 34 at 8.2 and 29 at
                // 7.8 return 7.8.
                if (measuredHeight(candidate) <= availableHeight)
                {
                    return candidate;
                }
            }
            // Nothing fits, so minSize is returned even though its measured height may exceed the
            // available height.
            return minSize;
        }
    }
}
