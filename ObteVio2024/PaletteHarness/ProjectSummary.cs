/*
 * Holds the end-of-run figures for a design. It writes them either as indented JSON of all public
 * properties through Newtonsoft.Json or as a two-column Metric,Value CSV.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace ObteVio.PaletteHarness
{
    public sealed class ProjectSummary
    {
        public int PanelCount { get; set; }
        public int InverterCount { get; set; }
        public int StringCount { get; set; }
        public double ModuleWatts { get; set; }
        public int SolverStringLength { get; set; }
        public double TotalDcKwp { get; set; }
        public double TotalAcKw { get; set; }
        public double DcAcRatio { get; set; }
        /// <summary>
        /// Starts empty so ToCsv's loops have something to enumerate when nothing was set.
        /// </summary>
        public Dictionary<int, int> StringsByLength { get; set; } = new Dictionary<int, int>();
        public double TotalTrunkLength { get; set; }
        public double TotalBranchLength { get; set; }
        public int CriticalFindings { get; set; }
        public int WarningFindings { get; set; }
        public int InfoFindings { get; set; }
        public List<string> LargestCableSizes { get; set; } = new List<string>();
        public string ToJson()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
        public string ToCsv()
        {
            // Invariant culture keeps a dot decimal separator and no digit grouping, so the output
            // is the same under any system locale. Doubles get three decimals and route lengths
            // two, so 12.5 becomes 12.500 or 12.50.
            var ci = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            sb.AppendLine("Metric,Value");
            sb.AppendLine($"PanelCount,{PanelCount.ToString(ci)}");
            sb.AppendLine($"InverterCount,{InverterCount.ToString(ci)}");
            sb.AppendLine($"StringCount,{StringCount.ToString(ci)}");
            sb.AppendLine($"ModuleWatts,{ModuleWatts.ToString("F3", ci)}");
            sb.AppendLine($"SolverStringLength,{SolverStringLength.ToString(ci)}");
            sb.AppendLine($"TotalDcKwp,{TotalDcKwp.ToString("F3", ci)}");
            sb.AppendLine($"TotalAcKw,{TotalAcKw.ToString("F3", ci)}");
            sb.AppendLine($"DcAcRatio,{DcAcRatio.ToString("F3", ci)}");
            sb.AppendLine($"TotalTrunkLength,{TotalTrunkLength.ToString("F2", ci)}");
            sb.AppendLine($"TotalBranchLength,{TotalBranchLength.ToString("F2", ci)}");
            sb.AppendLine($"CriticalFindings,{CriticalFindings.ToString(ci)}");
            sb.AppendLine($"WarningFindings,{WarningFindings.ToString(ci)}");
            sb.AppendLine($"InfoFindings,{InfoFindings.ToString(ci)}");
            // Writes one row per string length in ascending order; for example, {22:4, 20:10}
            // writes StringsOfLength_20,10 and then StringsOfLength_22,4.
            foreach (var kv in StringsByLength.OrderBy(k => k.Key))
                sb.AppendLine($"StringsOfLength_{kv.Key.ToString(ci)},{kv.Value.ToString(ci)}");
            // Cable sizes are numbered from 1 in list order and written as given, without quoting.
            for (int i = 0; i < LargestCableSizes.Count; i++)
                sb.AppendLine($"CableSize_{(i + 1).ToString(ci)},{LargestCableSizes[i]}");
            return sb.ToString();
        }
    }
}
