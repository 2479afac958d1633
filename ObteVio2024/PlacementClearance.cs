/*
 * Computes placement and label spacing distances, and rejects negative, NaN or infinite arguments
 * and results with ArgumentOutOfRangeException. OutwardDistance and NeededShift give how far an
 * object must sit or move along a normal, while GroupLabelOffsets and LabelBandHeight derive
 * spacings as fixed multiples of text height.
 */
using System;

namespace ObteVio
{
    public static class PlacementClearance
    {
        public static double OutwardDistance(double halfExtentAlongNormal, double clearance,
            bool normalPointsUp, double labelBandHeight)
        {
            ValidateNonNegative(halfExtentAlongNormal, nameof(halfExtentAlongNormal));
            ValidateNonNegative(clearance, nameof(clearance));
            ValidateNonNegative(labelBandHeight, nameof(labelBandHeight));
            double result = halfExtentAlongNormal + clearance;
            // Example: half extent 2, clearance 1 and a band of 3.5 give 6.5 when the normal
            // points up and 3 otherwise.
            if (normalPointsUp) result += labelBandHeight;
            // Catches a sum that overflowed to infinity.
            ValidateNonNegative(result, nameof(halfExtentAlongNormal));
            return result;
        }

        public static double NeededShift(double currentDistance, double requiredDistance)
        {
            ValidateNonNegative(currentDistance, nameof(currentDistance));
            ValidateNonNegative(requiredDistance, nameof(requiredDistance));
            // Never negative: an object already farther out than required needs no shift.
            return Math.Max(0.0, requiredDistance - currentDistance);
        }

        public static (double EndOffset, double InnerOffset) GroupLabelOffsets(double textHeight)
        {
            ValidateHeight(textHeight);
            double inner = 3.0 * textHeight;
            double gap = 1.2 * textHeight;
            ValidateNonNegative(inner, nameof(textHeight));
            // For text height 1 this returns (3, 1.8).
            return (inner, inner - gap);
        }

        public static double LabelBandHeight(double textHeight)
        {
            ValidateHeight(textHeight);
            double result = 3.5 * textHeight;
            ValidateNonNegative(result, nameof(textHeight));
            return result;
        }

        private static void ValidateHeight(double value)
        {
            ValidateNonNegative(value, "textHeight");
            // Zero height passes the non-negative check, so it is rejected here.
            if (value == 0.0) throw new ArgumentOutOfRangeException("textHeight");
        }

        private static void ValidateNonNegative(double value, string name)
        {
            if (value < 0.0 || double.IsNaN(value) || double.IsInfinity(value)) throw new ArgumentOutOfRangeException(name);
        }
    }
}
