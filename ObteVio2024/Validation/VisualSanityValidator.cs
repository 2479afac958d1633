using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio.Validation
{
    /// <summary>
    /// Runs a fixed, ordered set of visual sanity rules against a
    /// <see cref="DrawingStateSnapshot"/> and returns the
    /// <see cref="VisualFinding"/> items of every rule, in rule order.
    /// </summary>
    public class VisualSanityValidator
    {
        private readonly List<VisualSanityRule> _rules = new List<VisualSanityRule>();

        public VisualSanityValidator()
        {
        }

        /// <param name="rules">
        /// Rules to run, in order. Null is treated as no rules.
        /// </param>
        public VisualSanityValidator(IEnumerable<VisualSanityRule>? rules)
        {
            if (rules == null)
            {
                return;
            }

            foreach (VisualSanityRule rule in rules)
            {
                if (rule != null)
                {
                    _rules.Add(rule);
                }
            }
        }

        /// <summary>The registered rules, in the order they will run.</summary>
        public IReadOnlyList<VisualSanityRule> Rules => _rules;

        /// <summary>
        /// Registers a rule, ignoring null and any rule whose <see cref="VisualSanityRule.RuleId"/>
        /// matches one already registered.
        /// </summary>
        public void RegisterRule(VisualSanityRule? rule)
        {
            if (rule == null)
            {
                return;
            }

            // The first rule registered with an id wins; ids are compared ordinally, so case
            // differs.
            if (_rules.Any(r => string.Equals(r.RuleId, rule.RuleId, StringComparison.Ordinal)))
            {
                return;
            }

            _rules.Add(rule);
        }

        public List<VisualFinding> EvaluateAll(DrawingStateSnapshot snapshot)
        {
            if (snapshot == null)
            {
                throw new ArgumentNullException(nameof(snapshot));
            }

            List<VisualFinding> findings = new List<VisualFinding>();
            foreach (VisualSanityRule rule in _rules)
            {
                // Isolate a throwing rule rather than let it abort the whole gate.
                try
                {
                    List<VisualFinding> ruleFindings = rule.Evaluate(snapshot);
                    // A rule returning null adds nothing rather than failing.
                    if (ruleFindings != null)
                    {
                        findings.AddRange(ruleFindings);
                    }
                }
                catch (Exception ex)
                {
                    // A throwing rule yields one Warning finding, so CameraReady is false and
                    // StampRisk is not raised by it.
                    findings.Add(new VisualFinding
                    {
                        RuleId = rule.RuleId,
                        RuleTitle = rule.Title,
                        Category = rule.Category,
                        Severity = VisualSanitySeverity.Warning,
                        Description = "Rule evaluation failed: " + ex.Message,
                        SourceRef = rule.GetType().Name,
                        AffectedHandles = new List<string>()
                    });
                }
            }

            return findings;
        }

        /// <summary>The most severe level across all findings, or Pass when there are none.</summary>
        public static VisualSanitySeverity OverallSeverity(List<VisualFinding>? findings)
        {
            if (findings == null || findings.Count == 0)
            {
                return VisualSanitySeverity.Pass;
            }

            VisualSanitySeverity worst = VisualSanitySeverity.Pass;
            foreach (VisualFinding finding in findings)
            {
                // Relies on the enum values ordering from Pass up to Critical.
                if (finding.Severity > worst)
                {
                    worst = finding.Severity;
                }
            }

            return worst;
        }

        /// <summary>Counts findings per severity level, for a summary readout.</summary>
        public static Dictionary<VisualSanitySeverity, int> CountBySeverity(List<VisualFinding>? findings)
        {
            Dictionary<VisualSanitySeverity, int> counts = new Dictionary<VisualSanitySeverity, int>
            {
                { VisualSanitySeverity.Pass, 0 },
                { VisualSanitySeverity.Info, 0 },
                { VisualSanitySeverity.Warning, 0 },
                { VisualSanitySeverity.Error, 0 },
                { VisualSanitySeverity.Critical, 0 }
            };

            if (findings == null)
            {
                return counts;
            }

            foreach (VisualFinding finding in findings)
            {
                // A severity outside the five seeded keys is not counted.
                if (counts.ContainsKey(finding.Severity))
                {
                    counts[finding.Severity]++;
                }
            }

            return counts;
        }

        /// <summary>Groups findings by <see cref="VisualFinding.Category"/>, in rule-encounter order.</summary>
        public static Dictionary<string, List<VisualFinding>> GroupByCategory(List<VisualFinding>? findings)
        {
            Dictionary<string, List<VisualFinding>> grouped = new Dictionary<string, List<VisualFinding>>();
            if (findings == null)
            {
                return grouped;
            }

            foreach (VisualFinding finding in findings)
            {
                // Findings with no category are grouped under "Other".
                string key = finding.Category ?? "Other";
                if (!grouped.ContainsKey(key))
                {
                    grouped[key] = new List<VisualFinding>();
                }

                grouped[key].Add(finding);
            }

            return grouped;
        }

        /// <summary>True when any finding is an <see cref="VisualSanitySeverity.Error"/> or worse.</summary>
        public static bool StampRisk(List<VisualFinding>? findings)
        {
            if (findings == null)
            {
                return false;
            }

            foreach (VisualFinding finding in findings)
            {
                if (finding.Severity == VisualSanitySeverity.Error
                    || finding.Severity == VisualSanitySeverity.Critical)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when no finding is a Warning or worse. Info is intentionally
        /// allowed through, since it is advisory design nudging rather than
        /// something that should hold a capture.
        /// </summary>
        public static bool CameraReady(List<VisualFinding>? findings)
        {
            if (findings == null)
            {
                return true;
            }

            foreach (VisualFinding finding in findings)
            {
                if (finding.Severity == VisualSanitySeverity.Warning
                    || finding.Severity == VisualSanitySeverity.Error
                    || finding.Severity == VisualSanitySeverity.Critical)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
