using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio
{
    /// <summary>
    /// What-if for the string length: for the current length and the three shorter and longer
    /// ones (at least 2 panels), how many full strings the panels make, how many panels are left
    /// over, how many inverters that needs and the DC/AC ratio.
    /// </summary>
    public static class StringLengthSensitivity
    {
        private const int Span = 3;

        /// <summary>One string length of the Solve step's what-if table.</summary>
        public sealed class Option
        {
            public int StringLength { get; set; }
            /// <summary>Full strings plus one short string per group with panels left over.</summary>
            public int TotalStrings { get; set; }
            public int FullStrings { get; set; }
            public int RemainderPanels { get; set; }
            /// <summary>Inverters needed for all strings; 0 when the strings per inverter are unknown.</summary>
            public int InverterCount { get; set; }
            /// <summary>DC kW of the full strings over the inverters' AC kW; 0 when either is unknown.</summary>
            public double DcAcRatio { get; set; }
            public bool IsCurrent { get; set; }
        }

        /// <summary>All panels treated as one pool.</summary>
        public static List<Option> Evaluate(int currentLength, int totalPanels, int stringsPerInverter, double dcKwPerString, double inverterAcKw)
        {
            return EvaluatePerGroup(currentLength, new List<int> { totalPanels }, stringsPerInverter, dcKwPerString, inverterAcKw);
        }

        /// <summary>Each panel group is strung on its own, so each group has its own remainder.</summary>
        public static List<Option> EvaluatePerGroup(int currentLength, List<int> groupPanelCounts, int stringsPerInverter, double dcKwPerString, double inverterAcKw)
        {
            var options = new List<Option>();
            List<int> groups = (groupPanelCounts ?? new List<int>()).Where(n => n > 0).ToList();
            if (currentLength < 2 || groups.Count == 0) return options;
            for (int length = Math.Max(2, currentLength - Span); length <= currentLength + Span; length++)
            {
                int full = groups.Sum(n => n / length);
                int remainder = groups.Sum(n => n % length);
                int total = full + groups.Count(n => n % length > 0);
                int inverters = stringsPerInverter > 0 ? (total + stringsPerInverter - 1) / stringsPerInverter : 0;
                // The DC power per string scales with its length from the current length's value.
                double dcKw = dcKwPerString > 0 ? full * dcKwPerString * length / currentLength : 0;
                options.Add(new Option
                {
                    StringLength = length,
                    TotalStrings = total,
                    FullStrings = full,
                    RemainderPanels = remainder,
                    InverterCount = inverters,
                    DcAcRatio = inverters > 0 && inverterAcKw > 0 && dcKw > 0 ? dcKw / (inverters * inverterAcKw) : 0,
                    IsCurrent = length == currentLength
                });
            }
            return options;
        }
    }
}
