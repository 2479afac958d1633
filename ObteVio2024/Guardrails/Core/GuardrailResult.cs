/*
 * One rule finding prepared for display: which rule produced it, its severity, the compared
 * current and limit values, an optional fix and the names of affected objects. NecCitation is a
 * plain text reference, while StructuredCitation can hold a full calculation record.
 */
using System.Collections.Generic;
using ObteVio.Engineering;

namespace ObteVio.Guardrails.Core
{
    public class GuardrailResult
    {
        public string RuleId { get; set; }
        public string RuleTitle { get; set; }
        public string Description { get; set; }
        public GuardrailSeverity Severity { get; set; }
        public string NecCitation { get; set; }
        public string CurrentValue { get; set; }
        public string LimitValue { get; set; }
        public string QuickFix { get; set; }
        public string SourceRef { get; set; }
        public string Category { get; set; }
        public List<string> AffectedObjects { get; set; }
        /// <summary>
        /// The type is written fully qualified because inside this class the simple name
        /// NecCitation binds to the string property above.
        /// </summary>
        public ObteVio.Engineering.NecCitation StructuredCitation { get; set; }

        public GuardrailResult()
        {
            AffectedObjects = new List<string>();
        }
    }
}
