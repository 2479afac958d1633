using System;
using Newtonsoft.Json;

namespace ObteVio
{
    public class InverterTypeConfig
    {
        public char TypeKey { get; set; }
        public string ModelName { get; set; }
        public int NumMpptTrackers { get; set; }
        /// <summary>
        /// Total DC inputs on the inverter, which equals its matched string count.
        /// </summary>
        public int TotalDcInputs { get; set; } // total DC inputs on the inverter = its matched string count
        public double MaxDcPowerKw { get; set; }
        public double MaxDcVoltage { get; set; }
        public double MinDcVoltageFeed { get; set; }
        public double MpptVoltageRangeMin { get; set; }
        public double MpptVoltageRangeMax { get; set; }
        public double MaxAcPowerKw { get; set; }
        public double MaxAcCurrent { get; set; }
        public bool IsSolarEdge { get; set; }
        public int DcInputPairsPerUnit { get; set; }
        public double MaxStringPowerKw { get; set; }
        public int SuggestedCount { get; set; }
        public int Units { get; set; } = 1;

        // The matched string count (the model sheet's PV string count) is both the inverter's
        // DC input connection count and its count of preordained matched DC strings.
        [JsonIgnore] public int StringsPerInverter => TotalDcInputs;

        [JsonIgnore] public int DcInputsPerMppt =>
            NumMpptTrackers > 0 ? (int)Math.Ceiling((double)TotalDcInputs / NumMpptTrackers) : TotalDcInputs;

        // One fixed color per inverter type, as RGB bytes; types B and C have their own, all others share the default.
        [JsonIgnore] public int[] ColorFamily
        {
            // A new array is built on each read, so a caller that changes it does not change the
            // colors of later reads.
            get
            {
                switch (TypeKey)
                {
                    case 'A':
                    case 'S':
                        return new[] { 1, 2, 6 };
                    case 'B':
                        return new[] { 150, 4, 3 };
                    case 'C':
                        return new[] { 9, 30, 40 };
                }
                return new[] { 1, 2, 6 };
            }
        }
    }
}
