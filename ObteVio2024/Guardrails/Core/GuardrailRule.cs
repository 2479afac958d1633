/*
 * Base for guardrail rules: each subclass supplies its id, title and category and returns its
 * findings from Evaluate, which GuardrailEngine.EvaluateAll calls once per snapshot. The Pass and
 * Result helpers build findings already stamped with the rule's identity, its NecCitation text and
 * its concrete class name as SourceRef, so a subclass only adds severity and details.
 */
using System.Collections.Generic;

namespace ObteVio.Guardrails.Core
{
    public abstract class GuardrailRule
    {
        public abstract string RuleId { get; }
        public abstract string Title { get; }
        public abstract string Category { get; }

        public abstract List<GuardrailResult> Evaluate(DesignSnapshot snapshot);

        /// <summary>
        /// Null unless a subclass overrides it; the helpers below copy it into every finding they
        /// build.
        /// </summary>
        public virtual string NecCitation => null;

        /// <summary>
        /// Leaves QuickFix null, and AffectedObjects keeps the empty list created by the
        /// GuardrailResult constructor.
        /// </summary>
        protected GuardrailResult Pass(
            string description,
            string actual = null,
            string limit = null)
        {
            return new GuardrailResult
            {
                RuleId = RuleId,
                RuleTitle = Title,
                Category = Category,
                Severity = GuardrailSeverity.Pass,
                NecCitation = NecCitation,
                Description = description,
                CurrentValue = actual,
                LimitValue = limit,
                SourceRef = GetType().Name
            };
        }

        /// <summary>
        /// A null affected list is replaced with an empty one, so findings from this helper never
        /// have a null AffectedObjects; a non-null list is stored as given.
        /// </summary>
        protected GuardrailResult Result(
            GuardrailSeverity severity,
            string description,
            string actual = null,
            string limit = null,
            string fix = null,
            List<string> affectedInverterTypes = null)
        {
            return new GuardrailResult
            {
                RuleId = RuleId,
                RuleTitle = Title,
                Category = Category,
                Severity = severity,
                NecCitation = NecCitation,
                Description = description,
                CurrentValue = actual,
                LimitValue = limit,
                QuickFix = fix,
                SourceRef = GetType().Name,
                AffectedObjects = affectedInverterTypes ?? new List<string>()
            };
        }
    }
}
