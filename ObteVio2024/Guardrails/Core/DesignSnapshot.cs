/*
 * Holds the design values that guardrail rules read: module electrical data, optimizer and
 * inverter configuration, string layout, strings grouped per inverter, and the design temperature
 * range, plus flags recording which collections were null or incomplete. The constructor makes
 * every collection non-null so rules can iterate at once, though the public setters can still
 * replace any of them with null.
 */
using System.Collections.Generic;

namespace ObteVio.Guardrails.Core
{
    public class DesignSnapshot
    {
        public double ModuleVoc { get; set; }
        public double ModuleBVocPct { get; set; }
        public double ModulePmax { get; set; }
        public double ModuleIsc { get; set; }
        public double ModuleVmp { get; set; }
        public string ModuleName { get; set; }
        /// <summary>
        /// Uses the default string comparer, so field names match only by exact, case-sensitive
        /// equality.
        /// </summary>
        public HashSet<string> SyntheticFields { get; set; } = new HashSet<string>();

        public OptimizerData Optimizer { get; set; }
        public string OptimizerFamily { get; set; }

        public Dictionary<char, InverterTypeConfig> InverterTypes { get; set; }
        public int PanelsInSequence { get; set; }

        public List<StringInfo> Strings { get; set; }
        public int NumMppt { get; set; }
        public int DcInputsPerMppt { get; set; }

        public int InverterCount { get; set; }
        public List<InverterSummary> InverterSummaries { get; set; }

        public bool CableDictionaryNull { get; set; }
        public bool InverterListNull { get; set; }
        public bool TagDictionaryNull { get; set; }
        public bool CollectionIncomplete { get; set; }

        public bool HasDesignInDrawing { get; set; }
        public double DesignMinTempC { get; set; }
        public double DesignMaxTempC { get; set; }

        public DesignSnapshot()
        {
            InverterTypes = new Dictionary<char, InverterTypeConfig>();
            Strings = new List<StringInfo>();
            InverterSummaries = new List<InverterSummary>();
            // Same values as DesignTemperatureLookup.GetDefaultMinTempC and GetDefaultMaxTempC,
            // kept unless a caller overwrites them.
            DesignMinTempC = -40.0;
            DesignMaxTempC = 65.0;
        }
    }

    public class StringInfo
    {
        public int PanelCount { get; set; }
        public int InverterNumber { get; set; }
        public char MpptLetter { get; set; }
        public char InverterTypeKey { get; set; }
        public string Circuit { get; set; }
    }

    public class InverterSummary
    {
        public int InverterNumber { get; set; }
        public char TypeKey { get; set; }
        public Dictionary<char, List<int>> StringsByMppt { get; set; }
        public bool IsSolarEdge { get; set; }
        public bool IsCombinerBox { get; set; }

        public InverterSummary()
        {
            StringsByMppt = new Dictionary<char, List<int>>();
        }
    }
}
