// Members that only 009's copy of FixedL2InverterAdoptionCmd has, copied from ObteVio2024/LeftOut/FixedL2InverterAdoptionCmd.cs (010's copy is the one built).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Test1.Telemetry;

namespace ObteVio
{
    public partial class FixedL2InverterAdoptionCmd
    {
        /// <summary>
        /// Reads a device label such as "INV-12": typeKey gets the upper-cased first character when
        /// it is a letter ('I'), and the number is 12.
        /// </summary>
        private static int ParseDeviceNumber(string text, out char typeKey)
        {
            typeKey = '\0';
            if (string.IsNullOrWhiteSpace(text))
                return 0;

            var t = text.Trim();
            if (char.IsLetter(t[0]))
                typeKey = char.ToUpperInvariant(t[0]);

            // Digits anywhere in the text are joined, so "A1-B2" gives 12.
            var digits = new string(t.Where(char.IsDigit).ToArray());
            // No digits, or too many digits to fit an int, gives 0.
            if (int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
                return number;

            return 0;
        }
    }
}
