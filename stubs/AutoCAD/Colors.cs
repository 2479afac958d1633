// Stand-in for AutoCAD's Autodesk.AutoCAD.Colors namespace (AutoCAD is not rebuilt): ACI and true colours.
using System;

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByLayer = 0xC0, ByBlock = 0xC1, ByColor = 0xC2, ByAci = 0xC3, ByPen = 0xC4, Foreground = 0xC5, LayerOff = 0xC6, LayerFrozen = 0xC7, None = 0xC8 }

    public sealed partial class Color : IEquatable<Color>
    {
        private Color(ColorMethod method, short index, byte r, byte g, byte b) { ColorMethod = method; ColorIndex = index; Red = r; Green = g; Blue = b; }
        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsByLayer => ColorIndex == 256;
        public bool IsByBlock => ColorIndex == 0;
        public bool IsByAci => ColorMethod == ColorMethod.ByAci;
        public bool IsByColor => ColorMethod == ColorMethod.ByColor;
        public bool IsNone => ColorMethod == ColorMethod.None;
        public string ColorName => IsByColor ? Red + "," + Green + "," + Blue : ColorIndex.ToString();
        public string ColorNameForDisplay => IsByLayer ? "BYLAYER" : IsByBlock ? "BYBLOCK" : ColorName;
        /// <summary>
        /// Always empty in this stub, so a colour never reports a colour-book name, whereas AutoCAD
        /// returns the book that a named colour came from.
        /// </summary>
        public string BookName => "";
        public EntityColor EntityColor => IsByColor ? new EntityColor(Red, Green, Blue) : new EntityColor(ColorMethod, ColorIndex);
        public System.Drawing.Color ColorValue => IsByColor ? System.Drawing.Color.FromArgb(Red, Green, Blue) : AciPalette.ToRgb(ColorIndex);

        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex)
        {
            var method = colorIndex == 256 ? ColorMethod.ByLayer : colorIndex == 0 ? ColorMethod.ByBlock : ColorMethod.ByAci;
            if (colorMethod == ColorMethod.ByLayer) { method = ColorMethod.ByLayer; colorIndex = 256; }
            var rgb = AciPalette.ToRgb(colorIndex);
            return new Color(method, colorIndex, rgb.R, rgb.G, rgb.B);
        }
        public static Color FromRgb(byte red, byte green, byte blue) => new Color(ColorMethod.ByColor, -1, red, green, blue);
        public static Color FromColor(System.Drawing.Color c) => FromRgb(c.R, c.G, c.B);
        /// <summary>
        /// Both arguments are ignored here and every call gives ACI 7, whereas AutoCAD looks up the
        /// named colour in the given colour book.
        /// </summary>
        public static Color FromNames(string colorName, string bookName) => FromColorIndex(ColorMethod.ByAci, 7);
        public static Color FromEntityColor(EntityColor c) => c.IsByColor ? FromRgb(c.Red, c.Green, c.Blue) : FromColorIndex(ColorMethod.ByAci, c.ColorIndex);
        public bool Equals(Color o) => o != null && o.ColorMethod == ColorMethod && o.ColorIndex == ColorIndex && o.Red == Red && o.Green == Green && o.Blue == Blue;
        public override bool Equals(object obj) => Equals(obj as Color);
        public override int GetHashCode() => ColorIndex ^ (Red << 16) ^ (Green << 8) ^ Blue;
        public override string ToString() => ColorNameForDisplay;
    }

    public partial struct EntityColor
    {
        public EntityColor(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; ColorMethod = ColorMethod.ByColor; ColorIndex = -1; }
        public EntityColor(ColorMethod method, short index) { ColorMethod = method; ColorIndex = index; var c = AciPalette.ToRgb(index); Red = c.R; Green = c.G; Blue = c.B; }
        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsByColor => ColorMethod == ColorMethod.ByColor;
        public int TrueColor => (Red << 16) | (Green << 8) | Blue;
        public static byte LookUpAci(byte red, byte green, byte blue) => AciPalette.Nearest(red, green, blue);
        public static int LookUpRgb(byte colorIndex) { var c = AciPalette.ToRgb(colorIndex); return (c.R << 16) | (c.G << 8) | c.B; }
    }

    public enum TransparencyMethod { ByLayer = 0, ByBlock = 1, ByAlpha = 2, ErrorValue = 3 }

    public partial struct Transparency
    {
        public Transparency(byte alpha) { Alpha = alpha; TransparencyMethod = TransparencyMethod.ByAlpha; }
        public Transparency(TransparencyMethod method) { Alpha = 255; TransparencyMethod = method; }
        public byte Alpha { get; }
        public TransparencyMethod TransparencyMethod { get; }
        public bool IsByAlpha => TransparencyMethod == TransparencyMethod.ByAlpha;
        public bool IsByLayer => TransparencyMethod == TransparencyMethod.ByLayer;
    }

    /// <summary>The AutoCAD Color Index: 1-9 named colours, then 10-249 hue rings, 250-255 greys.</summary>
    internal static partial class AciPalette
    {
        public static System.Drawing.Color ToRgb(int index)
        {
            switch (index)
            {
                case 1: return System.Drawing.Color.FromArgb(255, 0, 0);
                case 2: return System.Drawing.Color.FromArgb(255, 255, 0);
                case 3: return System.Drawing.Color.FromArgb(0, 255, 0);
                case 4: return System.Drawing.Color.FromArgb(0, 255, 255);
                case 5: return System.Drawing.Color.FromArgb(0, 0, 255);
                case 6: return System.Drawing.Color.FromArgb(255, 0, 255);
                case 7: case 0: case 256: return System.Drawing.Color.FromArgb(255, 255, 255);
                case 8: return System.Drawing.Color.FromArgb(128, 128, 128);
                case 9: return System.Drawing.Color.FromArgb(192, 192, 192);
            }
            if (index >= 250 && index <= 255) { var g = (int)(51 + (index - 250) * 40.8); g = Math.Min(255, g); return System.Drawing.Color.FromArgb(g, g, g); }
            if (index < 10 || index > 249) return System.Drawing.Color.White;
            var hue = (index - 10) / 10 * 15.0;
            var shade = (index - 10) % 10;
            double value = new[] { 1.0, 1.0, 0.8, 0.8, 0.6, 0.6, 0.5, 0.5, 0.3, 0.3 }[shade];
            double sat = shade % 2 == 0 ? 1.0 : 0.5;
            return FromHsv(hue, sat, value);
        }
        private static System.Drawing.Color FromHsv(double h, double s, double v)
        {
            double c = v * s, x = c * (1 - Math.Abs(h / 60 % 2 - 1)), m = v - c; double r, g, b;
            if (h < 60) { r = c; g = x; b = 0; } else if (h < 120) { r = x; g = c; b = 0; } else if (h < 180) { r = 0; g = c; b = x; }
            else if (h < 240) { r = 0; g = x; b = c; } else if (h < 300) { r = x; g = 0; b = c; } else { r = c; g = 0; b = x; }
            return System.Drawing.Color.FromArgb((int)((r + m) * 255), (int)((g + m) * 255), (int)((b + m) * 255));
        }
        public static byte Nearest(byte r, byte g, byte b)
        {
            int best = 1; double bestD = double.MaxValue;
            for (int i = 1; i < 256; i++) { var c = ToRgb(i); double d = (c.R - r) * (c.R - r) + (c.G - g) * (c.G - g) + (c.B - b) * (c.B - b); if (d < bestD) { bestD = d; best = i; } }
            return (byte)best;
        }
    }
}
