using System;

namespace ObteVio.Core
{
    /// <summary>
    /// Single source of truth for the length-unit ↔ AutoCAD INSUNITS conversion
    /// table. Forward/reverse mapping lives HERE and nowhere else.
    /// </summary>
    public static class UnitSync
    {
        /// <summary>
        /// Map our LengthUnit enum to AutoCAD's InsUnits numeric code.
        /// Throws ArgumentOutOfRangeException for a LengthUnit we haven't
        /// explicitly handled.
        /// </summary>
        public static short ToInsUnitsCode(LengthUnit u)
        {
            // Only Meters and Feet are mapped; a new LengthUnit member falls through to the throw
            // below until a case is added here and in FromInsUnitsCode.
            switch (u)
            {
                case LengthUnit.Meters: return 6; // InsUnits.Meters
                case LengthUnit.Feet:   return 2; // InsUnits.Feet
            }
            throw new ArgumentOutOfRangeException(nameof(u), $"unmapped LengthUnit: {u}");
        }

        /// <summary>
        /// Reverse of ToInsUnitsCode: the reliable read direction. Returns
        /// null for any code we don't have a LengthUnit for (including 0 =
        /// Unitless) -- callers must decide how to surface "no canonical
        /// unit" rather than silently defaulting.
        /// </summary>
        public static LengthUnit? FromInsUnitsCode(short code)
        {
            // Must stay the exact inverse of ToInsUnitsCode, so a unit written and read back
            // round-trips; any other code, including 0, yields null.
            switch (code)
            {
                case 2: return LengthUnit.Feet;   // InsUnits.Feet
                case 6: return LengthUnit.Meters; // InsUnits.Meters
                default: return null;             // Unitless or anything unexpected
            }
        }

        /// <summary>
        /// Single source of truth for LengthUnit -> human-readable string.
        /// </summary>
        public static string Label(LengthUnit u)
        {
            // Throws for unmapped members the same way ToInsUnitsCode does, so a new unit fails
            // loudly rather than showing a blank label.
            switch (u)
            {
                case LengthUnit.Meters: return "Meters";
                case LengthUnit.Feet:   return "Feet";
            }
            throw new ArgumentOutOfRangeException(nameof(u), $"unmapped LengthUnit: {u}");
        }
    }
}
