// Stand-in for AutoCAD (AutoCAD is not rebuilt): the distance-unit converter of
// Autodesk.AutoCAD.Runtime (Converter.DistanceToString / StringToDistance and DistanceUnitFormat,
// formatting and parsing as the LUNITS modes do) and the raster image definition and image entity
// of Autodesk.AutoCAD.DatabaseServices (the definition keeps its file path, the image keeps its
// placement). Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>The linear unit modes (the LUNITS values); Current means the drawing's LUNITS.</summary>
    public enum DistanceUnitFormat { Current = 0, Scientific = 1, Decimal = 2, Engineering = 3, Architectural = 4, Fractional = 5 }

    public static partial class Converter
    {
        /// <summary>Formats a distance in the given unit mode; a negative precision means LUPREC.</summary>
        public static string DistanceToString(double value, DistanceUnitFormat format, int precision)
        {
            format = Resolve(format);
            if (precision < 0) precision = Convert.ToInt32(AcadStandIn.SystemVariables.Get("LUPREC"), CultureInfo.InvariantCulture);
            precision = Math.Min(precision, 8);
            var inv = CultureInfo.InvariantCulture;
            string sign = value < 0 ? "-" : "";
            double v = Math.Abs(value);
            switch (format)
            {
                case DistanceUnitFormat.Scientific:
                    return value.ToString("0." + new string('0', precision) + "E+00", inv).Replace(".E", "E");
                case DistanceUnitFormat.Engineering:
                {
                    // Feet and decimal inches: 1'-3.5000".
                    double feet = Math.Floor(v / 12.0);
                    double inches = Math.Round(v - feet * 12.0, precision);
                    if (inches >= 12.0) { feet += 1; inches -= 12.0; }
                    return sign + feet.ToString("0", inv) + "'-" + inches.ToString("F" + precision, inv) + "\"";
                }
                case DistanceUnitFormat.Architectural:
                {
                    // Feet and inches with a fraction of 1/2^precision: 1'-3 1/2".
                    long denom = 1L << precision;
                    long units = (long)Math.Round(v * denom, MidpointRounding.AwayFromZero);
                    long feet = units / (12 * denom);
                    long rest = units - feet * 12 * denom;
                    return sign + feet.ToString(inv) + "'-" + Fraction(rest / denom, rest % denom, denom, true) + "\"";
                }
                case DistanceUnitFormat.Fractional:
                {
                    long denom = 1L << precision;
                    long units = (long)Math.Round(v * denom, MidpointRounding.AwayFromZero);
                    return sign + Fraction(units / denom, units % denom, denom, false);
                }
                default:
                    return value.ToString("F" + precision, inv);
            }
        }

        /// <summary>Reads a distance typed in the given unit mode; throws eInvalidInput when it is not one.</summary>
        public static double StringToDistance(string value, DistanceUnitFormat format)
        {
            format = Resolve(format);
            string s = (value ?? "").Trim();
            var inv = CultureInfo.InvariantCulture;
            double sign = 1.0;
            if (s.StartsWith("-", StringComparison.Ordinal)) { sign = -1.0; s = s.Substring(1).TrimStart(); }
            else if (s.StartsWith("+", StringComparison.Ordinal)) s = s.Substring(1).TrimStart();
            // A plain number is read in every mode (inches in the feet-and-inches modes).
            if (Regex.IsMatch(s, @"^(\d+\.?\d*|\.\d+)([eE][+-]?\d+)?$"))
                return sign * double.Parse(s, NumberStyles.Float, inv);
            bool feetInches = format == DistanceUnitFormat.Engineering || format == DistanceUnitFormat.Architectural;
            bool fractions = format == DistanceUnitFormat.Architectural || format == DistanceUnitFormat.Fractional;
            const string inch = @"(?:(?<w>\d+)(?:\s+|-)(?<n>\d+)/(?<d>\d+)|(?<n>\d+)/(?<d>\d+)|(?<w>\d+\.?\d*|\.\d+))";
            Match m = feetInches ? Regex.Match(s, @"^(?:(?<ft>\d+\.?\d*)')?\s*-?\s*(?:" + inch + "\"?)?$") : Regex.Match(s, "^" + inch + "$");
            if (!m.Success || s.Length == 0 || (!fractions && m.Groups["d"].Success))
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "Invalid distance: " + value);
            double result = m.Groups["ft"].Success ? double.Parse(m.Groups["ft"].Value, inv) * 12.0 : 0.0;
            if (m.Groups["w"].Success) result += double.Parse(m.Groups["w"].Value, inv);
            if (m.Groups["d"].Success)
            {
                double d = double.Parse(m.Groups["d"].Value, inv);
                if (d == 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Invalid distance: " + value);
                result += double.Parse(m.Groups["n"].Value, inv) / d;
            }
            return sign * result;
        }

        private static DistanceUnitFormat Resolve(DistanceUnitFormat format)
        {
            if (format != DistanceUnitFormat.Current) return format;
            int lunits = Convert.ToInt32(AcadStandIn.SystemVariables.Get("LUNITS"), CultureInfo.InvariantCulture);
            return lunits >= 1 && lunits <= 5 ? (DistanceUnitFormat)lunits : DistanceUnitFormat.Decimal;
        }

        // Whole part and the reduced fraction num/denom: "3 1/2", "3", "1/2" (or "0" when both are 0;
        // the feet-and-inches form always shows the whole inches).
        private static string Fraction(long whole, long num, long denom, bool alwaysWhole)
        {
            while (num != 0 && num % 2 == 0) { num /= 2; denom /= 2; }
            string frac = num == 0 ? "" : num.ToString(CultureInfo.InvariantCulture) + "/" + denom.ToString(CultureInfo.InvariantCulture);
            if (frac.Length == 0) return whole.ToString(CultureInfo.InvariantCulture);
            return whole == 0 && !alwaysWhole ? frac : whole.ToString(CultureInfo.InvariantCulture) + " " + frac;
        }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>An image definition: the image file it names, kept in the drawing's image dictionary.</summary>
    public partial class RasterImageDef : DBObject
    {
        private const string ImageDictionaryKey = "ACAD_IMAGE_DICT";
        public string SourceFileName { get; set; } = "";

        /// <summary>Loads the image file; a file that is not there cannot be loaded.</summary>
        public void Load()
        {
            if (!File.Exists(SourceFileName)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Image file not found: " + SourceFileName);
        }

        public static ObjectId GetImageDictionary(Database database)
        {
            var nod = (DBDictionary)database.NamedObjectsDictionaryId.Target;
            return nod.Contains(ImageDictionaryKey) ? nod.GetAt(ImageDictionaryKey) : ObjectId.Null;
        }

        public static ObjectId CreateImageDictionary(Database database)
        {
            var nod = (DBDictionary)database.NamedObjectsDictionaryId.Target;
            return nod.Contains(ImageDictionaryKey) ? nod.GetAt(ImageDictionaryKey) : nod.SetAtInternal(ImageDictionaryKey, new DBDictionary());
        }
    }

    /// <summary>An image entity: the definition it shows and its placement (origin, width and height vectors).</summary>
    public partial class RasterImage : Entity
    {
        public ObjectId ImageDefId { get; set; }
        public CoordinateSystem3d Orientation { get; set; }
        public bool ShowImage { get; set; }

        public void AssociateRasterDef(RasterImageDef imageDef) { AssertWriteEnabled(); ImageDefId = imageDef.ObjectId; }

        protected override IEnumerable<Point3d> ExtentPoints()
        {
            var o = Orientation;
            return new[] { o.Origin, o.Origin + o.Xaxis, o.Origin + o.Yaxis, o.Origin + o.Xaxis + o.Yaxis };
        }

        public override void TransformBy(Matrix3d transform)
        {
            var o = Orientation;
            Orientation = new CoordinateSystem3d(o.Origin.TransformBy(transform), o.Xaxis.TransformBy(transform), o.Yaxis.TransformBy(transform));
        }
    }
}
