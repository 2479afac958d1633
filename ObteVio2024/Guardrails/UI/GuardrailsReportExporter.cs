/*
 * Writes a list of guardrail results to a file, either as a readable text report grouped by
 * category or as an indented JSON document. Both formats take the overall health and per-severity
 * counts from GuardrailEngine. Each export overwrites any existing file at the given path with a
 * single File.WriteAllText call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ObteVio.Guardrails.Core;
using Newtonsoft.Json;

namespace ObteVio.Guardrails.UI
{
    /// <summary>
    /// Exports guardrails rule results to TXT or JSON format for sharing with users.
    /// </summary>
    public static class GuardrailsReportExporter
    {
        /// <summary>
        /// Generate a plain-text report and write it to the specified file path.
        /// </summary>
        public static void ExportText(string filePath, List<GuardrailResult> results)
        {
            var sb = new StringBuilder();
            sb.AppendLine("=== QuavaVik - Guardrails Report ===");
            sb.AppendLine($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"Overall Health: {GuardrailEngine.OverallHealth(results)}");
            sb.AppendLine();

            var counts = GuardrailEngine.CountBySeverity(results);
            // The counts line always lists the five severities in the same order, from Pass to
            // Critical.
            sb.AppendLine($"Pass: {counts[GuardrailSeverity.Pass]}  |  Info: {counts[GuardrailSeverity.Info]}  |  Warning: {counts[GuardrailSeverity.Warning]}  |  Error: {counts[GuardrailSeverity.Error]}  |  Critical: {counts[GuardrailSeverity.Critical]}");
            sb.AppendLine(new string('-', 70));

            var ordered = GuardrailEngine.OrderForDisplay(results);
            string currentCategory = null;
            // Grouping works as in the panel: a section header is written whenever the category
            // changes between consecutive ordered results, ignoring case, and a null category
            // becomes Other.
            foreach (var r in ordered)
            {
                var cat = r.Category ?? "Other";
                if (!string.Equals(cat, currentCategory, StringComparison.OrdinalIgnoreCase))
                {
                    currentCategory = cat;
                    sb.AppendLine();
                    sb.AppendLine($"## {cat.ToUpperInvariant()}");
                    sb.AppendLine();
                }

                sb.AppendLine($"[{r.Severity}] {r.RuleId} - {r.RuleTitle}");
                if (!string.IsNullOrEmpty(r.Description))
                    sb.AppendLine($"    {r.Description}");
                // The limit is printed only next to a non-empty CurrentValue, so a result that has
                // a limit but no current value shows neither.
                if (!string.IsNullOrEmpty(r.CurrentValue))
                    sb.AppendLine($"    Current: {r.CurrentValue}  |  Limit: {r.LimitValue}");
                if (!string.IsNullOrEmpty(r.NecCitation))
                    sb.AppendLine($"    Code: {r.NecCitation}");
                if (!string.IsNullOrEmpty(r.QuickFix))
                    sb.AppendLine($"    Fix: {r.QuickFix}");
                // A null or empty AffectedObjects list writes no Affected block.
                if (r.AffectedObjects != null && r.AffectedObjects.Count > 0)
                {
                    sb.AppendLine("    Affected:");
                    foreach (var obj in r.AffectedObjects)
                        sb.AppendLine($"      - {obj}");
                }
                sb.AppendLine();
            }

            File.WriteAllText(filePath, sb.ToString());
        }

        /// <summary>
        /// Generate a structured JSON report and write it to the specified file path.
        /// </summary>
        public static void ExportJson(string filePath, List<GuardrailResult> results)
        {
            // Results holds the list in the order it was passed in, not the OrderForDisplay order,
            // so the JSON keeps the caller's order while the text report is regrouped.
            var report = new
            {
                GeneratedAt = DateTime.Now.ToString("o"),
                OverallHealth = GuardrailEngine.OverallHealth(results).ToString(),
                Counts = GuardrailEngine.CountBySeverity(results),
                Results = results,
            };

            // Newtonsoft serializes the anonymous object's four properties and, inside Results,
            // each result's public members, with indentation.
            var json = JsonConvert.SerializeObject(report, Formatting.Indented);
            File.WriteAllText(filePath, json);
        }
    }
}
