/*
 * Runs a fixed set of guardrail rules against one DesignSnapshot and prepares the findings for
 * display. The constructor registers each rule once, and EvaluateAll calls them in that order,
 * collecting their results and turning a thrown exception into a Warning result so one failing
 * rule does not stop the others. The static helpers then summarize a result list as the worst
 * severity or counts per severity, or reorder it by category and severity for display.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ObteVio.Guardrails.Rules.Design;
using ObteVio.Guardrails.Rules.Electrical;
using ObteVio.Guardrails.Rules.Hardware;
using ObteVio.Guardrails.Rules.CodeSafety;

namespace ObteVio.Guardrails.Core
{
    public class GuardrailEngine
    {
        /// <summary>
        /// Filled once by the constructor; insertion order is evaluation order and therefore the
        /// order of EvaluateAll's output.
        /// </summary>
        private readonly List<GuardrailRule> _rules = new List<GuardrailRule>();

        public GuardrailEngine()
        {
            RegisterAllRules();
        }

        /// <summary>
        /// Exposes the live list through a read-only interface; it holds exactly the 14 rules added
        /// in RegisterAllRules.
        /// </summary>
        public IReadOnlyList<GuardrailRule> Rules => _rules;

        /// <summary>
        /// Including a new rule in evaluation only takes adding it here; its position decides where
        /// its results appear before display ordering.
        /// </summary>
        private void RegisterAllRules()
        {
            _rules.Add(new ColdVocRule());
            _rules.Add(new CurrentSafetyFactorRule());
            _rules.Add(new MpptVoltageWindowRule());
            _rules.Add(new OvercurrentProtectionRule());
            _rules.Add(new OptimizerColdVocRule());

            _rules.Add(new OptimizerCompatibilityRule());
            _rules.Add(new StringLengthDeltaRule());
            _rules.Add(new OptimizerFamilyMatchRule());

            _rules.Add(new MpptBalanceRule());
            _rules.Add(new DcAcRatioRule());
            _rules.Add(new StringsPerMpptRule());

            _rules.Add(new GlobalStateNullRule());
            _rules.Add(new DivisionByZeroGuardRule());
            _rules.Add(new DatabaseValueIntegrityRule());
        }

        public List<GuardrailResult> EvaluateAll(DesignSnapshot snapshot)
        {
            // A null snapshot is rejected up front rather than handed to every rule.
            if (snapshot == null)
                throw new ArgumentNullException(nameof(snapshot));

            var results = new List<GuardrailResult>();

            foreach (var rule in _rules)
            {
                try
                {
                    var ruleResults = rule.Evaluate(snapshot);
                    // A rule that returns null adds nothing instead of failing.
                    if (ruleResults != null)
                        results.AddRange(ruleResults);
                }
                catch (Exception ex)
                {
                    // The failure result carries the rule's own id, title and category, so it is
                    // grouped and ordered with that rule's normal findings; citation, values and
                    // fix stay unset.
                    results.Add(new GuardrailResult
                    {
                        RuleId = rule.RuleId,
                        RuleTitle = rule.Title,
                        Category = rule.Category,
                        Severity = GuardrailSeverity.Warning,
                        Description = $"Rule evaluation failed: {ex.Message}",
                        SourceRef = rule.GetType().Name
                    });
                }
            }

            return results;
        }

        /// <summary>
        /// A null or empty list counts as Pass. Otherwise the highest enum value wins, so this
        /// relies on GuardrailSeverity values rising with seriousness; Info, Warning, Pass gives
        /// Warning.
        /// </summary>
        public static GuardrailSeverity OverallHealth(List<GuardrailResult> results)
        {
            if (results == null || results.Count == 0)
                return GuardrailSeverity.Pass;

            var worst = GuardrailSeverity.Pass;
            foreach (var r in results)
            {
                if (r.Severity > worst)
                    worst = r.Severity;
            }
            return worst;
        }

        public static Dictionary<GuardrailSeverity, int> CountBySeverity(List<GuardrailResult> results)
        {
            // All five levels start at 0 so callers can read any of them without a missing-key
            // check; a severity outside these five is not counted.
            var counts = new Dictionary<GuardrailSeverity, int>
            {
                { GuardrailSeverity.Pass, 0 },
                { GuardrailSeverity.Info, 0 },
                { GuardrailSeverity.Warning, 0 },
                { GuardrailSeverity.Error, 0 },
                { GuardrailSeverity.Critical, 0 }
            };
            if (results == null)
                return counts;
            foreach (var r in results)
            {
                if (counts.ContainsKey(r.Severity))
                    counts[r.Severity]++;
            }
            return counts;
        }

        /// <summary>
        /// Categories listed here come first, in this order; any other category follows them.
        /// </summary>
        public static readonly IReadOnlyList<string> DisplayCategoryOrder = new ReadOnlyCollection<string>(new[]
        {
            "Electrical", "Hardware", "Design", "Code Safety"
        });

        /// <summary>
        /// Listed categories that are present come first, each sorted worst-first, then the
        /// remaining categories in ordinal name order. OrderByDescending is stable, so equal
        /// severities keep evaluation order. Results with a null category are grouped as "Other",
        /// which is not listed and so lands among the extras. Example: Design, Zeta, Electrical
        /// comes out as Electrical, Design, Zeta.
        /// </summary>
        public static List<GuardrailResult> OrderForDisplay(List<GuardrailResult> results)
        {
            var ordered = new List<GuardrailResult>();
            if (results == null || results.Count == 0)
                return ordered;
            // The output holds exactly the input's results, so the capacity can be set in advance.
            ordered.Capacity = results.Count;
            var groups = GroupByCategory(results);
            var shown = new HashSet<string>(StringComparer.Ordinal);
            foreach (var category in DisplayCategoryOrder)
            {
                if (!groups.TryGetValue(category, out var group))
                    continue;
                shown.Add(category);
                ordered.AddRange(SortWorstFirst(group));
            }
            var extra = new List<string>();
            foreach (var category in groups.Keys)
                if (!shown.Contains(category))
                    extra.Add(category);
            extra.Sort(StringComparer.Ordinal);
            foreach (var category in extra)
                ordered.AddRange(SortWorstFirst(groups[category]));
            return ordered;
        }

        private static IEnumerable<GuardrailResult> SortWorstFirst(List<GuardrailResult> group) =>
            group.OrderByDescending(r => r.Severity);

        /// <summary>
        /// A result with a null category is filed under "Other"; every result lands in exactly one
        /// group.
        /// </summary>
        public static Dictionary<string, List<GuardrailResult>> GroupByCategory(List<GuardrailResult> results)
        {
            var grouped = new Dictionary<string, List<GuardrailResult>>();
            if (results == null)
                return grouped;

            foreach (var r in results)
            {
                var cat = r.Category ?? "Other";
                if (!grouped.ContainsKey(cat))
                    grouped[cat] = new List<GuardrailResult>();
                grouped[cat].Add(r);
            }
            return grouped;
        }
    }
}
