/*
 * Holds one group of identical drops: type, cable gauge, drop length and count, with TotalLengthM
 * as drop length times count.
 */
using System;

namespace ObteVio
{
    public class HarnessExtensionSummary
    {
        public HarnessType Type            { get; set; }
        public int         CableGaugeAwg   { get; set; }
        public double      DropLengthM     { get; set; }
        public int         Count           { get; set; }
        public double      TotalLengthM    => DropLengthM * Count;
    }
}
