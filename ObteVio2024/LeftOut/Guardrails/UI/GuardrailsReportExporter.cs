/*
 * Turns a list of guardrail results into two report files: a plain-text file grouped under
 * category headings and an indented JSON document. Both formats take the overall health and
 * per-severity counts from GuardrailEngine. The text report also takes its row order from
 * OrderForDisplay. Each call builds the whole report in memory and then overwrites the target file
 * in one write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ObteVio.Guardrails.Core;
using Newtonsoft.Json;

namespace ObteVio.Guardrails.UI
{
    public static class GuardrailsReportExporter
    {
        public static void ExportText(string filePath, List<GuardrailResult> results)
        {
            var sb = new StringBuilder();

            sb.AppendLine("=== Sunridge Tools - Guardrails Report ===");
            // This is local time without an offset, unlike the JSON export, whose "o" format is
            // round-trippable.
            sb.AppendLine($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"Overall Health: {GuardrailEngine.OverallHealth(results)}");
            sb.AppendLine();

            var counts = GuardrailEngine.CountBySeverity(results);
            // This line indexes the dictionary directly, so CountBySeverity must return a key for
            // all five severities, even at zero, or the indexer throws KeyNotFoundException.
            sb.AppendLine($"Pass: {counts[GuardrailSeverity.Pass]}  |  Info: {counts[GuardrailSeverity.Info]}  |  Warning: {counts[GuardrailSeverity.Warning]}  |  Error: {counts[GuardrailSeverity.Error]}  |  Critical: {counts[GuardrailSeverity.Critical]}");
            sb.AppendLine(new string('-', 70));

            var ordered = GuardrailEngine.OrderForDisplay(results);

            // A heading is printed whenever the category differs from the previous row's category.
            // Categories therefore need to be contiguous in the ordered list: an order of
            // Electrical, Hardware, Electrical prints ELECTRICAL twice.
            string currentCategory = null;
            foreach (var result in ordered)
            {
                var category = result.Category ?? "Other";
                // The ordinal comparison is case-sensitive, so "design" and "Design" start
                // separate headings even though both print as DESIGN.
                if (!string.Equals(category, currentCategory, StringComparison.Ordinal))
                {
                    currentCategory = category;
                    sb.AppendLine();
                    sb.AppendLine($"## {category.ToUpperInvariant()}");
                    sb.AppendLine();
                }

                sb.AppendLine($"[{result.Severity}] {result.RuleId} - {result.RuleTitle}");
                if (!string.IsNullOrEmpty(result.Description))
                    sb.AppendLine($"    {result.Description}");
                // The limit is printed only alongside a current value. A null LimitValue leaves
                // the text after "Limit:" blank.
                if (!string.IsNullOrEmpty(result.CurrentValue))
                    sb.AppendLine($"    Current: {result.CurrentValue}  |  Limit: {result.LimitValue}");
                if (!string.IsNullOrEmpty(result.NecCitation))
                    sb.AppendLine($"    Code: {result.NecCitation}");
                if (!string.IsNullOrEmpty(result.QuickFix))
                    sb.AppendLine($"    Fix: {result.QuickFix}");
                if (result.AffectedObjects != null && result.AffectedObjects.Count > 0)
                {
                    sb.AppendLine("    Affected:");
                    foreach (var obj in result.AffectedObjects)
                        sb.AppendLine($"      - {obj}");
                }
                sb.AppendLine();
            }

            File.WriteAllText(filePath, sb.ToString());
        }

        public static void ExportJson(string filePath, List<GuardrailResult> results)
        {
            // This anonymous object fixes the JSON top-level shape. Json.NET writes the
            // severity-keyed Counts dictionary with the enum names as keys and serializes each
            // result with all of its public properties.
            var report = new
            {
                Generated = DateTime.Now.ToString("o"),
                OverallHealth = GuardrailEngine.OverallHealth(results).ToString(),
                Counts = GuardrailEngine.CountBySeverity(results),
                Results = results
            };
            string json = JsonConvert.SerializeObject(report, Formatting.Indented);
            File.WriteAllText(filePath, json);
        }
    }
}
