/*
 * Three design rules check how strings sit on inverter MPPTs and how DC power compares with AC
 * capacity. The two MPPT rules read the per-MPPT string lengths in InverterSummaries. The ratio
 * rule sums the flat Strings list. DesignSnapshotCollector.BuildInverterSummaries fills both
 * collections from the same cables. Both MPPT rules skip SolarEdge inverters. Each rule returns at
 * least one result and adds a pass when it finds nothing to report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObteVio.Guardrails.Core;

namespace ObteVio.Guardrails.Rules.Design
{
    // Written for the build: GuardrailEngine registers these design rules and no file defines them.

    /// <summary>
    /// Strings wired in parallel on one MPPT must have the same number of modules, or the tracker
    /// settles between their maximum-power voltages and both lose yield.
    /// </summary>
    public class MpptBalanceRule : GuardrailRule
    {
        public override string RuleId   => "DES-MPPT-BALANCE";
        public override string Title    => "MPPT string balance";
        public override string Category => "Design";

        public override List<GuardrailResult> Evaluate(DesignSnapshot snapshot)
        {
            var results = new List<GuardrailResult>();
            // Set when any MPPT is unbalanced; it decides whether the single pass is added at the
            // end.
            bool any = false;
            foreach (InverterSummary inv in snapshot.InverterSummaries ?? new List<InverterSummary>())
            {
                // SolarEdge inverters are skipped because their optimizers set the string voltage,
                // so unequal lengths are not compared there.
                if (inv == null || inv.IsSolarEdge) continue;
                foreach (var mppt in inv.StringsByMppt)
                {
                    // An MPPT with fewer than two strings has nothing to compare against.
                    if (mppt.Value == null || mppt.Value.Count < 2) continue;
                    // Only the shortest and longest lengths are reported. Example: strings of 10,
                    // 10 and 11 give min 10 and max 11, one warning, and actual "10/10/11".
                    int min = mppt.Value.Min(), max = mppt.Value.Max();
                    if (min == max) continue;
                    any = true;
                    // One warning is added per unbalanced MPPT, labelled by type key, inverter
                    // number and MPPT letter, for example "Inverter A2 MPPT b".
                    string label = $"Inverter {inv.TypeKey}{inv.InverterNumber} MPPT {mppt.Key}";
                    results.Add(Result(GuardrailSeverity.Warning,
                        $"{label}: strings of {min} and {max} modules share one MPPT. Parallel strings should have equal length.",
                        actual: string.Join("/", mppt.Value),
                        limit: "equal lengths per MPPT",
                        fix: $"Move the {max}-module or {min}-module strings to their own MPPT",
                        affectedInverterTypes: new List<string> { label }));
                }
            }
            if (!any)
                results.Add(Pass("Strings on each MPPT have equal lengths."));
            return results;
        }
    }

    /// <summary>
    /// DC/AC ratio between 1.0 and 1.55 passes; below wastes inverter capacity, above clips.
    /// DC comes from the strings (or, with none, from MPPTs × inputs × string length per inverter);
    /// AC from the inverter summaries (or the inverter count times the first type's rating).
    /// </summary>
    public class DcAcRatioRule : GuardrailRule
    {
        /// <summary>
        /// Both band edges pass, because the checks below use strict less-than and greater-than.
        /// </summary>
        public const double MinRatio = 1.0;
        public const double MaxRatio = 1.55;

        public override string RuleId   => "DES-DCAC";
        public override string Title    => "DC/AC ratio";
        public override string Category => "Design";

        public override List<GuardrailResult> Evaluate(DesignSnapshot snapshot)
        {
            var results = new List<GuardrailResult>();
            // Without a module power or string length no DC power can be computed, so the check
            // passes rather than warns.
            if (snapshot.ModulePmax <= 0 || snapshot.PanelsInSequence <= 0)
            {
                results.Add(Pass("No module power or string length - skipping DC/AC ratio check."));
                return results;
            }

            // Clamped to at least 1 so that both fallback formulas below still count one inverter
            // when the count is 0.
            int inverters = Math.Max(1, snapshot.InverterCount);
            // Drawn strings win. Example: 20 strings of 12 modules at 400 W give 96 kW, with
            // negative panel counts taken as 0. With no strings, the value is estimated as a full
            // layout: 2 MPPTs × 2 inputs × 10 modules × 400 W = 16 kW per inverter, times the
            // inverter count.
            double dcKw = snapshot.Strings != null && snapshot.Strings.Count > 0
                ? snapshot.Strings.Sum(s => Math.Max(0, s.PanelCount)) * snapshot.ModulePmax / 1000.0
                : (double)snapshot.NumMppt * snapshot.DcInputsPerMppt * snapshot.PanelsInSequence * snapshot.ModulePmax / 1000.0 * inverters;
            // A total of 0 means no strings and no configured MPPT inputs, so there is no ratio to
            // judge.
            if (dcKw <= 0)
            {
                results.Add(Pass("No strings or MPPT inputs - skipping DC/AC ratio check."));
                return results;
            }

            double acKw = 0.0;
            var types = snapshot.InverterTypes ?? new Dictionary<char, InverterTypeConfig>();
            // Each summary adds its own type's AC rating. A summary whose type key is missing from
            // the types adds nothing.
            if (snapshot.InverterSummaries != null && snapshot.InverterSummaries.Count > 0)
            {
                foreach (var s in snapshot.InverterSummaries)
                    if (s != null && types.TryGetValue(s.TypeKey, out var t) && t != null) acKw += t.MaxAcPowerKw;
            }
            else if (types.Count > 0)
            {
                // Without summaries, the type with the lowest key stands for every inverter.
                // Example: type A at 40 kW with 2 inverters gives 80 kW.
                var first = types.OrderBy(k => k.Key).First().Value;
                acKw = (first?.MaxAcPowerKw ?? 0.0) * inverters;
            }
            // With no AC rating the ratio cannot be computed, and this is a warning rather than a
            // pass.
            if (acKw <= 0)
            {
                results.Add(Result(GuardrailSeverity.Warning,
                    $"DC power {dcKw:F1} kW but no inverter AC rating is known - cannot check the DC/AC ratio.",
                    actual: $"{dcKw:F1} kW DC",
                    fix: "Set the inverter's AC power rating"));
                return results;
            }

            // Example: 96 kW DC over 80 kW AC gives 1.20, which is inside 1.00–1.55 and passes.
            double ratio = dcKw / acKw;
            string actual = $"{ratio:F2} ({dcKw:F1} kW DC / {acKw:F1} kW AC)";
            string limit = $"{MinRatio:F2}-{MaxRatio:F2}";
            if (ratio < MinRatio)
                results.Add(Result(GuardrailSeverity.Warning,
                    $"DC/AC ratio = {ratio:F2}, below {MinRatio:F2}: the inverters are under-used.",
                    actual: actual, limit: limit, fix: "Add strings or choose a smaller inverter"));
            else if (ratio > MaxRatio)
                results.Add(Result(GuardrailSeverity.Warning,
                    $"DC/AC ratio = {ratio:F2}, above {MaxRatio:F2}: expect inverter clipping.",
                    actual: actual, limit: limit, fix: "Remove strings or add inverter capacity"));
            else
                results.Add(Pass($"DC/AC ratio = {ratio:F2}, within {MinRatio:F2}-{MaxRatio:F2} band.", actual: actual, limit: limit));
            return results;
        }
    }

    /// <summary>
    /// No MPPT may carry more strings than it has DC inputs (the inverter type's inputs per MPPT,
    /// else the project setting).
    /// </summary>
    public class StringsPerMpptRule : GuardrailRule
    {
        public override string RuleId   => "DES-STRINGS-PER-MPPT";
        public override string Title    => "Strings per MPPT input";
        public override string Category => "Design";

        public override List<GuardrailResult> Evaluate(DesignSnapshot snapshot)
        {
            var results = new List<GuardrailResult>();
            // any records a violation. checkedAny records that at least one inverter had an input
            // count, and it picks which pass message is shown.
            bool any = false, checkedAny = false;
            foreach (InverterSummary inv in snapshot.InverterSummaries ?? new List<InverterSummary>())
            {
                // Combiner boxes and SolarEdge inverters are left out of this count check.
                if (inv == null || inv.IsSolarEdge || inv.IsCombinerBox) continue;
                // The inverter type's inputs per MPPT take precedence when above 0; otherwise the
                // project-wide setting is used.
                int inputs = snapshot.InverterTypes != null && snapshot.InverterTypes.TryGetValue(inv.TypeKey, out var t) && t != null && t.DcInputsPerMppt > 0
                    ? t.DcInputsPerMppt : snapshot.DcInputsPerMppt;
                // With no input count from either source the inverter is skipped and does not
                // count as checked.
                if (inputs <= 0) continue;
                checkedAny = true;
                foreach (var mppt in inv.StringsByMppt)
                {
                    int count = mppt.Value?.Count ?? 0;
                    // Equal to the input count is allowed. Example: with 2 inputs, 2 strings pass
                    // and 3 strings give an error.
                    if (count <= inputs) continue;
                    any = true;
                    string label = $"Inverter {inv.TypeKey}{inv.InverterNumber} MPPT {mppt.Key}";
                    results.Add(Result(GuardrailSeverity.Error,
                        $"{label}: {count} strings on an MPPT with {inputs} DC inputs.",
                        actual: $"{count} strings", limit: $"{inputs} inputs",
                        fix: "Move strings to another MPPT or inverter",
                        affectedInverterTypes: new List<string> { label }));
                }
            }
            // A single pass is added only when no MPPT exceeded its inputs. Its wording says
            // whether any inverter was actually checked.
            if (!any)
                results.Add(Pass(checkedAny ? "Every MPPT is within its DC input count." : "No MPPT input count configured - skipping strings-per-MPPT check."));
            return results;
        }
    }
}
