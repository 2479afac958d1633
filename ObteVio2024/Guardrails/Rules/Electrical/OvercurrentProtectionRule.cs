using System.Collections.Generic;
using ObteVio.Guardrails.Core;

namespace ObteVio.Guardrails.Rules.Electrical
{
    /// <summary>
    /// NEC 690.9: the string's overcurrent device must be at least Isc × 1.25 × 1.25; reports the
    /// smallest standard rating up to 60 A that covers it, or warns above 60 A. (Written for the
    /// build: GuardrailEngine registers it and no file defines it.)
    /// </summary>
    public class OvercurrentProtectionRule : GuardrailRule
    {
        /// <summary>Standard string fuse ratings, ascending; the first that covers the requirement is used.</summary>
        private static readonly int[] StandardOcpd = { 15, 20, 25, 30, 35, 40, 45, 50, 60 };

        public override string RuleId      => "NEC-690.9-OCPD";
        public override string Title       => "Overcurrent protection";
        public override string Category    => "Electrical";
        public override string NecCitation => "NEC 690.9(A)";

        public override List<GuardrailResult> Evaluate(DesignSnapshot snapshot)
        {
            var results = new List<GuardrailResult>();
            if (snapshot.ModuleIsc <= 0)
            {
                results.Add(Pass("No module Isc data - skipping overcurrent check."));
                return results;
            }

            var citation = ObteVio.Engineering.NecCitation.OvercurrentDevice_690_9B(snapshot.ModuleIsc * 1.25);
            double ocpdRequired = citation.Result;
            int found = 0;
            foreach (int rating in StandardOcpd)
                if (rating >= ocpdRequired) { found = rating; break; }

            GuardrailResult r;
            if (found == 0)
            {
                r = Result(GuardrailSeverity.Warning,
                    $"Minimum OCPD (cumulative Isc × 1.5625 = {ocpdRequired:F1}A per NEC 690.9(B)) exceeds standard OCPD ratings up to 60A. Verify conductor and fuse sizing for this high-current module.",
                    actual: $"{ocpdRequired:F1}A required",
                    limit: "60A max standard OCPD");
            }
            else
            {
                r = Pass($"Minimum {found}A OCPD required (cumulative Isc × 1.5625 = {ocpdRequired:F1}A per NEC 690.9(B)). Verify string conductor ampacity ≥ {found}A.",
                    actual: $"{ocpdRequired:F1}A (Isc × 1.5625)",
                    limit: $"{found}A OCPD");
            }
            r.StructuredCitation = citation;
            results.Add(r);
            return results;
        }
    }
}
