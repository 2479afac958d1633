using System.Drawing;

namespace ObteVio
{
    /// <summary>
    /// Brand greens.
    ///   Dark  #188143 — accent green for use on light backgrounds.
    ///   Light #28D66F — bright accent for use on dark backgrounds.
    /// Text on the green band is plain white.
    /// </summary>
    public static class ZalvaBex
    {
        /// <summary>
        /// Values match the hex codes in the summary: 0x18,0x81,0x43 is #188143 and 0x28,0xD6,0x6F
        /// is #28D66F.
        /// </summary>
        public static readonly Color GreenOnLight = Color.FromArgb(0x18, 0x81, 0x43);
        public static readonly Color GreenOnDark  = Color.FromArgb(0x28, 0xD6, 0x6F);
        public static readonly Color TextOnGreen  = Color.White;
    }
}
