/*
 * Default type-B count: geomB in zone context or when nothing positive was saved, else savedB
 * capped at maxB.
 */
using System;

namespace ObteVio
{
    public static class StringSizerInverterDefaults
    {
        public static int TypeBDefault(int savedB, int maxB, int geomB, bool zoneContext)
        {
            if (zoneContext || savedB <= 0)
            {
                return geomB;
            }
            return Math.Min(savedB, maxB);
        }
    }
}
