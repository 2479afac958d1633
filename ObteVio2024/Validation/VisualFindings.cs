/*
 * Defines the result record that visual sanity rules produce and the abstract base that every rule
 * derives from. A rule's Evaluate reads a DrawingStateSnapshot and returns findings built through
 * the Pass and Finding helpers, which copy the rule's id, title, category and citation into each
 * finding.
 */
using System.Collections.Generic;

namespace ObteVio.Validation
{
    /// <summary>One instance of a visual sanity rule's result on a specific drawing.</summary>
    public class VisualFinding
    {
        public string? RuleId { get; set; }
        public string? RuleTitle { get; set; }
        public string? Category { get; set; }
        public VisualSanitySeverity Severity { get; set; }
        public string? Description { get; set; }
        /// <summary>
        /// The helpers never leave this null; they substitute an empty list.
        /// </summary>
        public List<string> AffectedHandles { get; set; }

        /// <summary>The NEC/OSHA article a finding ties to, nullable.</summary>
        public string? NecCitation { get; set; }

        public string? QuickFix { get; set; }
        /// <summary>
        /// The helpers set this to the concrete rule's runtime type name.
        /// </summary>
        public string? SourceRef { get; set; }
    }

    public abstract class VisualSanityRule
    {
        public abstract string RuleId { get; }
        public abstract string Title { get; }
        public abstract string Category { get; }

        /// <summary>Runs against a point-in-time snapshot; never touches the drawing database.</summary>
        public abstract List<VisualFinding> Evaluate(DrawingStateSnapshot snapshot);

        /// <summary>The NEC/OSHA article this rule checks against, nullable.</summary>
        public virtual string? NecCitation => null;

        /// <summary>
        /// Builds a Pass finding and leaves QuickFix null.
        /// </summary>
        protected VisualFinding Pass(string description, List<string>? affectedHandles = null) =>
            new VisualFinding
            {
                RuleId = RuleId,
                RuleTitle = Title,
                Category = Category,
                Severity = VisualSanitySeverity.Pass,
                NecCitation = NecCitation,
                Description = description,
                AffectedHandles = affectedHandles ?? new List<string>(),
                SourceRef = GetType().Name
            };

        /// <summary>
        /// The caller chooses the severity; the validator ranks findings by this enum value and
        /// takes the highest as the overall severity.
        /// </summary>
        protected VisualFinding Finding(VisualSanitySeverity severity, string description,
            List<string>? affectedHandles = null, string? quickFix = null) =>
            new VisualFinding
            {
                RuleId = RuleId,
                RuleTitle = Title,
                Category = Category,
                Severity = severity,
                NecCitation = NecCitation,
                Description = description,
                AffectedHandles = affectedHandles ?? new List<string>(),
                QuickFix = quickFix,
                SourceRef = GetType().Name
            };
    }
}
