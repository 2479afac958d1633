/*
 * Builds a ProjectSummary from a run report and a design snapshot, either of which may be null.
 * Aggregate metrics are copied first, then the snapshot fills the fields they left empty, and the
 * summary's values are then written back into any non-positive fields of report.Aggregate. This
 * means Generate also changes the report it reads. Engineer notes from the steps and from the
 * report's own list are then counted by severity, each note once, and cable sizing rows are
 * tallied by conductor size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ObteVio.Guardrails.Core;
using StringInfo = ObteVio.Guardrails.Core.StringInfo;

namespace ObteVio.PaletteHarness
{
    public static class ProjectSummaryReport
    {
        public static ProjectSummary Generate(RunReport report, DesignSnapshot snapshot)
        {
            ProjectSummary summary = new ProjectSummary();

            if (report != null && report.Aggregate != null)
            {
                AggregateMetrics metrics = report.Aggregate;
                // Panels assigned to groups are preferred; PanelsInput is used only when that
                // count is zero or negative.
                summary.PanelCount = metrics.PanelsAssignedToGroups > 0 ? metrics.PanelsAssignedToGroups : metrics.PanelsInput;
                summary.StringCount = metrics.StringsCreated;
                summary.ModuleWatts = metrics.ModuleWatts;
                summary.SolverStringLength = metrics.SolverStringLength;
                summary.InverterCount = metrics.InvertersPlaced;
                summary.TotalTrunkLength = metrics.TotalTrunkLength;
                summary.TotalBranchLength = metrics.TotalBranchLength;
                summary.TotalDcKwp = metrics.TotalDcKwp;
                summary.TotalAcKw = metrics.TotalAcKw;
                summary.DcAcRatio = metrics.DcAcRatio;
            }

            if (snapshot != null)
            {
                // Replaces the aggregate's module wattage even when the snapshot's ModulePmax is
                // zero or negative.
                summary.ModuleWatts = snapshot.ModulePmax;

                // The snapshot's sequence length is used only when the aggregate gave no positive
                // string length.
                if (summary.SolverStringLength <= 0)
                {
                    summary.SolverStringLength = snapshot.PanelsInSequence;
                }

                if (snapshot.Strings != null && snapshot.Strings.Count > 0)
                {
                    if (summary.StringCount == 0)
                    {
                        summary.StringCount = snapshot.Strings.Count;
                    }

                    // Negative panel counts add nothing to the total, and strings with zero or
                    // fewer panels stay out of the StringsByLength histogram. For example, strings
                    // of 20, 20 and 18 panels give a total of 58 and the histogram {20: 2, 18: 1}.
                    int totalStringPanels = 0;
                    foreach (StringInfo stringInfo in snapshot.Strings)
                    {
                        totalStringPanels += Math.Max(0, stringInfo.PanelCount);
                        if (stringInfo.PanelCount > 0)
                        {
                            if (!summary.StringsByLength.ContainsKey(stringInfo.PanelCount))
                            {
                                summary.StringsByLength[stringInfo.PanelCount] = 0;
                            }

                            summary.StringsByLength[stringInfo.PanelCount]++;
                        }
                    }

                    // The summed string panels replace PanelCount only when it is exactly zero, so
                    // a count taken from the aggregate stays as it was.
                    if (summary.PanelCount == 0)
                    {
                        summary.PanelCount = totalStringPanels;
                    }
                }

                if (summary.TotalDcKwp <= 0 && snapshot.ModulePmax > 0 && summary.PanelCount > 0)
                {
                    // Worked example: 58 panels at 550 W give 58 * 550 / 1000 = 31.9 kWp.
                    summary.TotalDcKwp = summary.PanelCount * snapshot.ModulePmax / 1000.0;
                }

                // This path needs both the placed inverter summaries and the type table. Every
                // summary counts toward InverterCount, but a summary whose TypeKey has no entry,
                // or maps to a null type, adds no AC power.
                if (snapshot.InverterSummaries != null && snapshot.InverterSummaries.Count > 0 && snapshot.InverterTypes != null && snapshot.InverterTypes.Count > 0)
                {
                    if (summary.InverterCount == 0)
                    {
                        summary.InverterCount = snapshot.InverterSummaries.Count;
                    }

                    if (summary.TotalAcKw <= 0)
                    {
                        double totalAcKw = 0.0;
                        foreach (InverterSummary iv in snapshot.InverterSummaries)
                        {
                            if (iv != null && snapshot.InverterTypes.TryGetValue(iv.TypeKey, out InverterTypeConfig type) && type != null)
                            {
                                totalAcKw += type.MaxAcPowerKw;
                            }
                        }

                        summary.TotalAcKw = totalAcKw;
                    }
                }
                else if (snapshot.InverterTypes != null && snapshot.InverterTypes.Count > 0)
                {
                    // With no placed inverters, AC power is estimated from the type table,
                    // counting each type SuggestedCount times, or once when that is not positive.
                    // For example, a 50 kW type suggested twice plus a 30 kW type suggested zero
                    // times gives 130 kW.
                    double totalUsedAc = 0.0;
                    foreach (KeyValuePair<char, InverterTypeConfig> kvp in snapshot.InverterTypes)
                    {
                        InverterTypeConfig type = kvp.Value;
                        if (type != null)
                        {
                            int count = type.SuggestedCount > 0 ? type.SuggestedCount : 1;
                            totalUsedAc += type.MaxAcPowerKw * count;
                        }
                    }

                    if (summary.TotalAcKw <= 0)
                    {
                        summary.TotalAcKw = totalUsedAc;
                    }

                    if (summary.InverterCount == 0)
                    {
                        int inverterCount = 0;
                        foreach (KeyValuePair<char, InverterTypeConfig> kvp in snapshot.InverterTypes)
                        {
                            // A null type is skipped in the AC total above but still counts as one
                            // inverter here. The example above gives 3 inverters.
                            inverterCount += kvp.Value != null && kvp.Value.SuggestedCount > 0 ? kvp.Value.SuggestedCount : 1;
                        }

                        summary.InverterCount = inverterCount;
                    }
                }

                // Computed only when the aggregate supplied no ratio, and only inside the snapshot
                // branch. For example, 31.9 kWp over 25 kW gives 1.276.
                if (summary.DcAcRatio <= 0 && summary.TotalAcKw > 0)
                {
                    summary.DcAcRatio = summary.TotalDcKwp / summary.TotalAcKw;
                }
            }

            // Writes back into the caller's report object. Only a field that is zero or negative
            // is replaced, and only by a positive summary value, so existing aggregate results are
            // never overwritten.
            if (report != null && report.Aggregate != null)
            {
                AggregateMetrics metrics = report.Aggregate;
                if (metrics.TotalDcKwp <= 0 && summary.TotalDcKwp > 0)
                {
                    metrics.TotalDcKwp = summary.TotalDcKwp;
                }

                if (metrics.ModuleWatts <= 0 && summary.ModuleWatts > 0)
                {
                    metrics.ModuleWatts = summary.ModuleWatts;
                }

                if (metrics.TotalAcKw <= 0 && summary.TotalAcKw > 0)
                {
                    metrics.TotalAcKw = summary.TotalAcKw;
                }

                if (metrics.DcAcRatio <= 0 && summary.DcAcRatio > 0)
                {
                    metrics.DcAcRatio = summary.DcAcRatio;
                }

                if (metrics.InvertersPlaced <= 0 && summary.InverterCount > 0)
                {
                    metrics.InvertersPlaced = summary.InverterCount;
                }
            }

            // One set is shared by both note loops, so a note found both in a step and in
            // report.EngineerNotes is counted once. Matching uses EngineerNote's equality.
            // Severities other than the three listed increase no counter.
            HashSet<EngineerNote> counted = new HashSet<EngineerNote>();

            if (report != null && report.Steps != null)
            {
                foreach (StepResult step in report.Steps)
                {
                    if (step == null || step.Notes == null) continue;

                    foreach (EngineerNote note in step.Notes)
                    {
                        if (note == null || !counted.Add(note)) continue;

                        switch (note.Severity)
                        {
                            case NoteSeverity.Critical:
                                summary.CriticalFindings++;
                                break;
                            case NoteSeverity.Warning:
                                summary.WarningFindings++;
                                break;
                            case NoteSeverity.Info:
                                summary.InfoFindings++;
                                break;
                        }
                    }
                }
            }

            // Follows the same rules as the step loop: null notes and notes already in counted are
            // skipped.
            if (report != null && report.EngineerNotes != null)
            {
                foreach (EngineerNote note in report.EngineerNotes)
                {
                    if (note == null || !counted.Add(note)) continue;

                    switch (note.Severity)
                    {
                        case NoteSeverity.Critical:
                            summary.CriticalFindings++;
                            break;
                        case NoteSeverity.Warning:
                            summary.WarningFindings++;
                            break;
                        case NoteSeverity.Info:
                            summary.InfoFindings++;
                            break;
                    }
                }
            }

            // Rows that are null or have an empty size string are skipped. Without rows,
            // LargestCableSizes stays empty.
            if (report != null && report.CableSizingResults != null && report.CableSizingResults.Count > 0)
            {
                Dictionary<string, int> counts = new Dictionary<string, int>();

                foreach (CableSizeRow row in report.CableSizingResults)
                {
                    if (row == null || string.IsNullOrEmpty(row.AwgOrKcmil)) continue;

                    if (!counts.ContainsKey(row.AwgOrKcmil))
                    {
                        counts[row.AwgOrKcmil] = 0;
                    }

                    counts[row.AwgOrKcmil]++;
                }

                // Entries are ordered by how many rows use each size, not by conductor size. Each
                // entry is the size text plus " x" and its count formatted with the invariant
                // culture, such as "10 x12".
                foreach (KeyValuePair<string, int> kvp in counts.OrderByDescending(k => k.Value))
                {
                    summary.LargestCableSizes.Add(kvp.Key + " x" + kvp.Value.ToString(CultureInfo.InvariantCulture));
                }
            }

            // Always returns a non-null summary. With both inputs null, every field keeps its
            // default value.
            return summary;
        }
    }
}
