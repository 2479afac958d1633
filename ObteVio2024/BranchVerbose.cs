/*
 * Holds a switch for verbose branch output and builds the one-line stringing summary in invariant
 * culture.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System.Windows.Forms;

namespace ObteVio
{
    public static class BranchVerbose
    {
        // Off by default.
        public static bool Enabled { get; set; }

        /// <summary>
        /// Negative counts throw ArgumentOutOfRangeException. Seconds is not checked and is rounded
        /// to one decimal, so 3, 2 and 1.26 give "Strung 3 strings in 2 group(s) (1.3 s).".
        /// </summary>
        public static string StringingSummary(int strings, int groups, double seconds)
        {
            if (strings < 0)
                throw new ArgumentOutOfRangeException(nameof(strings));
            if (groups < 0)
                throw new ArgumentOutOfRangeException(nameof(groups));
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "Strung {0} strings in {1} group(s) ({2:0.0} s).",
                strings, groups, seconds);
        }
    }
}
