using System;

namespace ObteVio
{
    /// <summary>
    /// Pure parser for circuit tags ("L/Number" or "P/Number" shapes):
    /// extracts the type letter and integer circuit number without AutoCAD.
    /// </summary>
    public static class CircuitTagParser
    {
        /// <summary>
        /// Resolves the integer portion of a circuit tag. The leading type
        /// letter (defaulting to 'A') is returned via the out parameter.
        /// Returns -1 when no number can be read.
        /// </summary>
        public static int Parse(string circuitStr, out char typeKey)
        {
            typeKey = 'A';
            int circuitNumber = -1;
            // A null tag throws here. A tag without '/' returns -1 and the type 'A'.
            int slash = circuitStr.IndexOf('/');
            if (slash >= 0)
            {
                // The part before '/' should be the type letter. Capital only;
                // any other lead char leaves the default type letter.
                string prefix = circuitStr.Substring(0, slash);
                if (prefix.Length > 0 && char.IsLetter(prefix[0]) && char.IsUpper(prefix[0]))
                    typeKey = prefix[0];
                string tail = circuitStr.Substring(slash + 1);
                string digits = "";
                foreach (char c in tail)
                {
                    // Only the leading digit run counts; for example, "L/12b" gives 12 and "L/x"
                    // gives -1.
                    if (char.IsDigit(c)) digits += c.ToString();
                    else break;
                }
                if (!string.IsNullOrEmpty(digits))
                {
                    // A digit run too large for int makes Convert throw, and the tag then reads as
                    // -1.
                    try { circuitNumber = Convert.ToInt32(digits); }
                    catch { circuitNumber = -1; }
                }
            }
            return circuitNumber;
        }

        /// <summary>
        /// Integer-only convenience overload; same parse, type letter discarded.
        /// </summary>
        public static int Parse(string circuitStr) => Parse(circuitStr, out _);
    }
}
