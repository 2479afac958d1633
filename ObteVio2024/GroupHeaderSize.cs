using System;

namespace ObteVio
{
    /// <summary>
    /// Pure sizing rule for the block-title group headers. The labels keep their
    /// long authored form, but the letters are downsized so the longest line fits
    /// its own group's extent: choosing the height off the <i>block</i> span instead
    /// would tie header size to the largest block, so many small blocks would all be
    /// dwarfed by one very long run.
    /// </summary>
    public static class GroupHeaderSize
    {
        // Approximate width of one character as a fraction of the text height.
        public const double CharWidthFactor = 0.75;

        // A header stays at least 25% of its authored height, so extremely
        // long labels become compact instead of invisible or negative.
        public const double MinFraction = 0.25;

        /// <summary>
        /// Label height for one group: the authored cap unless that line would
        /// overrun the group extent, in which case it shrinks (never below
        /// <see cref="MinFraction"/> of <paramref name="maxHeight"/>).
        /// Non-positive extents or counts are treated as "no clamp".
        /// </summary>
        public static double Fit(double maxHeight, double groupExtent, int longestLineChars)
        {
            // A bad maxHeight throws, while bad extents or counts only skip the clamp.
            if (double.IsNaN(maxHeight) || double.IsInfinity(maxHeight) || maxHeight <= 0)
                throw new ArgumentException("Header height must be finite and positive.", nameof(maxHeight));

            // NaN or infinite extents and non-positive counts leave the authored height unchanged.
            if (double.IsNaN(groupExtent) || double.IsInfinity(groupExtent)
                || groupExtent <= 0 || longestLineChars <= 0)
                return maxHeight;

            // Height that makes the line span the extent: e.g. extent 30, 20 chars gives
            // 30/(20*0.75)=2, kept between 0.25*maxHeight and maxHeight.
            return Math.Max(
                MinFraction * maxHeight,
                Math.Min(maxHeight, groupExtent / (longestLineChars * CharWidthFactor)));
        }
    }
}
