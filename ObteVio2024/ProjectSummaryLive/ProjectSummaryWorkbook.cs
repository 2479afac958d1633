/*
 * Turns a drawing's strings, inverters and sized circuits into the rollups of a summary workbook:
 * totals, a row per inverter, string fill, a wire bill of materials, pass/warn/fail checks and a
 * list of design inputs with their sources. Build does all of the work in one pass and returns a
 * fresh ProjectSummaryResult. It filters null entries, sorts circuits and inverters, and then
 * derives each section from those shared lists and lookups. Missing numbers stay null, and Number
 * renders them as NotComputed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ObteVio.ProjectSummaryLive {
    /// <summary>
    /// The summary workbook: the same rollups as the report markdown, plus
    /// the per-row circuit detail behind them, as plain data. Does not edit the drawing.</summary>
    public static class ProjectSummaryWorkbook {
        /// <summary>Advisory DC:AC band; outside it the ratio is flagged, not failed, and sizing is unchanged.</summary>
        public const double DcAcBandLow = 0.90;
        public const double DcAcBandHigh = 1.35;

        /// <summary>Shown wherever a number the drawing has not supplied would go.</summary>
        public const string NotComputed = "not computed yet";

        /// <summary>A number for display, invariant and fixed-place; NotComputed when there is no number.</summary>
        internal static string Number(double? value, string format = "0.0") {
            // Uses invariant culture so the decimal point is a dot in every locale; for example,
            // 1.5 with "0.00" gives "1.50".
            return value == null ? NotComputed : value.Value.ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>DC: AC ratio, or null when either side is unknown or the AC side is zero.</summary>
        static double? Ratio(double? dc, double? ac) {
            // A zero AC side returns null instead of letting the division produce infinity.
            if (dc == null || ac == null || ac.Value == 0) { return null; }

            return dc / ac;
        }

        /// <summary>The advisory band name for a ratio, or NotComputed.</summary>
        static string Band(double? ratio) {
            if (ratio == null) { return NotComputed; }

            // The ratio is non-null here, so the lifted comparisons act as plain ones; 1.20 is "in
            // band" and 1.40 is "above 1.35".
            return ratio < DcAcBandLow ? "below 0.90" : ratio > DcAcBandHigh ? "above 1.35" : "in band";
        }

        /// <summary>Build the workbook rollups. Deterministic.</summary>
        public static ProjectSummaryResult Build(ProjectSummaryInput input) {
            // Every list input may be null and is treated as empty. Null entries inside a list are
            // dropped.
            if (input == null) { throw new ArgumentNullException(nameof(input)); }

            List<SummaryString> strings = (input.Strings ?? new List<SummaryString>()).Where(s => s != null).ToList();
            List<SummaryInverter> inverters = (input.Inverters ?? new List<SummaryInverter>()).Where(i => i != null).ToList();
            // Combiners are excluded from the inverter rows and from AC kW. They are counted only
            // in CombinerCount.
            List<SummaryInverter> panelInverters = inverters.Where(i => !i.IsCombiner).OrderBy(i => i.Number).ToList();
            // Sorting by Kind and then by ordinal circuit name gives the same circuit order for
            // the same input.
            List<SummaryCircuit> circuits = (input.Circuits ?? new List<SummaryCircuit>()).Where(c => c != null)
                .OrderBy(c => c.Kind).ThenBy(c => c.Circuit, StringComparer.Ordinal).ToList();
            // An ILookup indexer returns an empty sequence for a missing key, so an inverter with
            // no strings gets zero strings instead of an exception.
            ILookup<int, SummaryString> stringsByInverter = strings.ToLookup(s => s.InverterNumber);
            // Circuits without an inverter number are left out of every inverter's worst voltage
            // drop.
            ILookup<int, SummaryCircuit> circuitsByInverter = circuits.Where(c => c.InverterNumber != null).ToLookup(c => c.InverterNumber.Value);
            Dictionary<int, SummaryInverter> invertersByNumber = new Dictionary<int, SummaryInverter>();
            foreach (SummaryInverter inverter in panelInverters) {
                // When two panel inverters share a number, the first in the sorted list supplies
                // the voltage limit for the cold Voc check.
                if (!invertersByNumber.ContainsKey(inverter.Number)) { invertersByNumber.Add(inverter.Number, inverter); }
            }

            // Inputs the design snapshot filled with defaults rather than module or site data.
            bool? tempAssumed = input.SyntheticInputs?.Contains("DesignMinTempC");
            bool? vocAssumed = input.SyntheticInputs?.Contains("ModuleVoc");
            bool? cThermalSynth = input.SyntheticInputs?.Contains("ModuleBVocPct");

            // Circuits without a gauge label are left out. Cables go under "unknown", AC feeders
            // under "AC", and every other kind under "DC".
            List<GaugeBomRow> bom = circuits.Where(c => !string.IsNullOrWhiteSpace(c.GaugeLabel))
                .GroupBy(c => new {
                    Kind = c.Kind == SummaryCircuitKind.Cable ? "unknown" :
                           c.Kind == SummaryCircuitKind.AcFeeder ? "AC" : "DC",
                    c.GaugeLabel
                })
                .Select(g => new GaugeBomRow {
                    Kind = g.Key.Kind,
                    GaugeLabel = g.Key.GaugeLabel,
                    Runs = g.Count(),
                    RunFt = g.Sum(c => c.LengthFt),
                    ConductorFt = g.Key.Kind == "unknown" ? null : g.Sum(c =>
                        c.LengthFt * ((c.Kind == SummaryCircuitKind.AcFeeder) ? (c.Phase == 1 ? 2 : c.Phase) : 2) * c.ParallelRuns)
                })
                .OrderBy(b => b.Kind, StringComparer.Ordinal).ThenBy(b => b.GaugeLabel, StringComparer.Ordinal)
                .ToList();

            SummaryTotals totals = new SummaryTotals();
            totals.ModuleCount = strings.Count == 0 ? null : strings.Sum(s => s.PanelCount);
            totals.StringCount = strings.Count == 0 ? null : strings.Count;
            totals.GroupedModuleCount = input.GroupedModuleCount;
            totals.InverterCount = panelInverters.Count;
            totals.CombinerCount = inverters.Count(i => i.IsCombiner);
            // When any panel inverter lacks AcKw the total is null, so a partial sum is never
            // shown.
            totals.AcKw = panelInverters.Count == 0 ? null
                : panelInverters.Any(i => i.AcKw == null) ? null : panelInverters.Sum(i => i.AcKw.Value);
            totals.HomerunFt = circuits.Where(c => c.Kind == SummaryCircuitKind.Homerun).Sum(c => c.LengthFt);
            totals.DcFeederFt = circuits.Where(c => c.Kind == SummaryCircuitKind.DcFeeder).Sum(c => c.LengthFt);
            totals.AcFeederFt = circuits.Where(c => c.Kind == SummaryCircuitKind.AcFeeder).Sum(c => c.LengthFt);
            totals.CableFt = circuits.Where(c => c.Kind == SummaryCircuitKind.Cable).Sum(c => c.LengthFt);
            // Unknown-kind rows have a null ConductorFt and add nothing here.
            totals.ConductorFt = bom.Sum(b => b.ConductorFt ?? 0);
            totals.UnknownKindRunFt = circuits.Where(c => c.Kind == SummaryCircuitKind.Cable).Sum(c => c.LengthFt);

            // Four disjoint buckets: every circuit is counted in exactly one of them.
            totals.CircuitsSized = circuits.Count(c => !c.ChangedSinceSizing && c.Success == true && !c.BudgetNotMet);
            totals.CircuitsOverBudget = circuits.Count(c => !c.ChangedSinceSizing && c.Success == true && c.BudgetNotMet);
            totals.CircuitsFailed = circuits.Count(c => !c.ChangedSinceSizing && c.Success == false);
            totals.CircuitsUnknown = circuits.Count(c => c.ChangedSinceSizing || c.Success == null);
            // For example, 320 modules at 400 W give 320 × 400 / 1000 = 128.0 kW.
            totals.DcKw = totals.ModuleCount == null || input.ModulePmaxW == null
                ? null : totals.ModuleCount.Value * input.ModulePmaxW.Value / 1000.0;
            totals.DcAcRatio = Ratio(totals.DcKw, totals.AcKw);

            // Builds one row per panel inverter in number order, including inverters that have no
            // strings.
            List<InverterRollup> inverterRollups = panelInverters.Select(i => {
                List<SummaryString> rowStrings = stringsByInverter[i.Number].ToList();
                // DC kW is null when the drawing has no strings at all or when ModulePmaxW is
                // null, through lifted arithmetic. An inverter with no strings in a non-empty
                // drawing gets 0.0.
                double? dcKw = strings.Count == 0 ? null
                    : rowStrings.Sum(s => s.PanelCount) * input.ModulePmaxW / 1000.0;
                double? ratio = Ratio(dcKw, i.AcKw);
                // FillPct is strings over DC inputs, so 9 strings on 12 inputs gives 75.0.
                // WorstVdropPct takes the Max of nullable values, which skips nulls and yields
                // null when the inverter has no circuits or none has a drop.
                return new InverterRollup {
                    Number = i.Number,
                    Model = i.Model,
                    Strings = rowStrings.Count,
                    DcKw = dcKw,
                    AcKw = i.AcKw,
                    DcAcRatio = ratio,
                    BandStatus = Band(ratio),
                    DcInputs = i.DcInputs,
                    FillPct = strings.Count > 0 && i.DcInputs != null && i.DcInputs.Value != 0 ? rowStrings.Count * 100.0 / i.DcInputs.Value : null,
                    WorstVdropPct = circuitsByInverter[i.Number].Select(c => c.VdropPct).DefaultIfEmpty(null).Max()
                };
            }).ToList();

            SummaryFill fill = new SummaryFill();
            // The minimum, average and maximum include inverters with zero strings; for example,
            // 10, 12 and 11 strings average 11.0.
            fill.MinStrings = strings.Count == 0 || inverterRollups.Count == 0 ? null : inverterRollups.Min(i => i.Strings);
            fill.AvgStrings = strings.Count == 0 || inverterRollups.Count == 0 ? null : inverterRollups.Average(i => i.Strings);
            fill.MaxStrings = strings.Count == 0 || inverterRollups.Count == 0 ? null : inverterRollups.Max(i => i.Strings);
            // Inverters whose DcInputs is null are never counted as under-filled.
            fill.UnderFilledCount = strings.Count == 0 ? 0 : inverterRollups.Count(i => i.DcInputs != null && i.Strings < i.DcInputs.Value);

            List<SummaryCheck> checks = new List<SummaryCheck>();
            // Precedence is FAIL, then WARN, then not computed, then PASS. Erased cables or a
            // stale module still give WARN when no circuits remain.
            checks.Add(new SummaryCheck {
                Name = "Cable sizing", NecRef = "NEC 690.8(A), 310.15",
                Status = totals.CircuitsFailed > 0 ? "FAIL" :
                         totals.CircuitsOverBudget > 0 || totals.CircuitsUnknown > 0 || input.CircuitsRemovedSinceSizing > 0 || input.SizingBasisStale ? "WARN" :
                         circuits.Count == 0 ? NotComputed : "PASS",
                Detail = string.Format(CultureInfo.InvariantCulture, "{0} sized, {1} over the voltage-drop budget, {2} failed, {3} not sized this session (of {4})",
                       totals.CircuitsSized, totals.CircuitsOverBudget, totals.CircuitsFailed, totals.CircuitsUnknown, circuits.Count)
                        + (input.CircuitsRemovedSinceSizing > 0 ? "; " + input.CircuitsRemovedSinceSizing + " sized cable(s) erased since sizing" : "")
                        + (input.SizingBasisStale ? "; the module changed since sizing" : "")
            });

            // Cold Voc per string against its inverter's DC voltage limit: Voc rises as the module cools below 25 C,
            // so the string Voc is scaled by the temperature coefficient at the design minimum temperature.
            var coldChecks = strings
                .Where(s => s.PanelCount > 0)
                .Select(s => {
                    // The lookup holds only panel inverters, so a string assigned to a combiner or
                    // to an unknown number gets a null limit.
                    SummaryInverter inv; invertersByNumber.TryGetValue(s.InverterNumber, out inv);
                    double? limit = inv == null ? null : inv.MaxDcVoltageV;
                    // The coefficient's absolute value is used, so its sign does not matter. For
                    // example, 49.5 V × 16 modules × (1 + 0.0028 × (25 − (−10))) = 792 × 1.098 ≈
                    // 869.6 V. Above 25 C the factor drops below 1.
                    double? coldVoc = input.ModuleVocV == null || input.VocTempCoeffPctPerC == null || input.DesignMinTempC == null
                        ? null
                        : input.ModuleVocV.Value * s.PanelCount * (1.0 + (Math.Abs(input.VocTempCoeffPctPerC.Value) / 100.0) * (25.0 - input.DesignMinTempC.Value));
                    return new {
                        Limit = limit,
                        Cold = coldVoc
                    };
                })
                .ToList();
            // Only strings with both a limit and a cold Voc take part in the worst, over and count
            // figures.
            var coldKnown = coldChecks.Where(s => s.Limit != null && s.Cold != null).ToList();
            // The worst string is chosen by how close it comes to its own limit, not by its
            // highest voltage.
            var coldWorst = coldKnown.OrderByDescending(s => s.Cold.Value / s.Limit.Value).FirstOrDefault();
            // A string with no inverter limit is counted here even when its cold Voc is also
            // unknown.
            int coldNoInverter = coldChecks.Count(s => s.Limit == null);
            int coldOver = coldKnown.Count(s => s.Cold > s.Limit);
            // For example: "869.6 V at -10 C vs 1000 V inverter limit".
            string coldWorstText = coldWorst == null
                ? NotComputed
                : Number(coldWorst.Cold) + " V at " + Number(input.DesignMinTempC, "0.##") + " C vs " + Number(coldWorst.Limit, "0.##") + " V inverter limit";
            // Strings without a known limit produce WARN only when none is over the limit. The
            // note on them is appended only to the non-failing detail.
            var cold = new SummaryCheck {
                Name = "Cold Voc", NecRef = "NEC 690.7(A)",
                Status = coldWorst == null ? NotComputed :
                         coldOver > 0 ? "FAIL" :
                         coldNoInverter > 0 ? "WARN" : "PASS",
                Detail = coldWorst == null
                    ? NotComputed
                    : coldOver > 0
                        ? coldOver + " of " + coldKnown.Count + " strings over the limit; worst " + coldWorstText
                        : coldWorstText + " (worst of " + coldKnown.Count + " strings)"
                          + (coldNoInverter > 0 ? "; " + coldNoInverter + " strings without a known inverter limit" : "")
            };
            // Default-input notes are added only when the check produced a status, so a
            // NotComputed detail stays bare.
            if (cold.Status != NotComputed) {
                var assumedInputs = new List<string>();
                if (tempAssumed == true) { assumedInputs.Add("design minimum temperature"); }
                if (vocAssumed == true) { assumedInputs.Add("Voc"); }
                if (cThermalSynth == true) { assumedInputs.Add("Voc temperature coefficient"); }
                if (assumedInputs.Count > 0) { cold.Detail += " (uses default inputs: " + string.Join(", ", assumedInputs) + ")"; }
            }
            checks.Add(cold);
            // Outside the band this check warns and never fails, which keeps to the advisory band
            // described at the constants.
            checks.Add(new SummaryCheck { Name = "DC:AC ratio", Status = totals.DcAcRatio == null ? NotComputed : Band(totals.DcAcRatio) == "in band" ? "PASS" : "WARN",
                Detail = totals.DcAcRatio == null ? NotComputed : Number(totals.DcAcRatio, "0.00") + " (advisory band 0.90 to 1.35)" });
            // Shared by the Isc check detail and the Isc assumption row. It shows NotComputed when
            // ModuleIscA is null.
            string iscText = Number(input.ModuleIscA);
            // Only the three known IscSource strings map to a status. Any other value, including
            // null, gives NotComputed for both status and detail.
            checks.Add(new SummaryCheck {
                Name = "Module Isc",
                Status = input.IscSource == "module-catalog" ? "PASS" :
                         input.IscSource == "module-imp-bound" ? "WARN" :
                         input.IscSource == "unknown" ? "FAIL" : NotComputed,
                Detail = input.IscSource == "module-catalog"
                    ? iscText + " A from the module catalog"
                    :
                    input.IscSource == "module-imp-bound"
                        ? iscText + " A estimated as Imp x 1.083; add the module's Isc to the catalog"
                        : input.IscSource == "unknown"
                        ? "no Isc or Imp in the module catalog, so no cable was sized"
                        : NotComputed
            });

            // Phrases the same IscSource as the source column of the Isc assumption row.
            string iscSourceBasis = input.IscSource == "module-catalog" ? "module catalog"
                : input.IscSource == "module-imp-bound" ? "estimated from catalog Imp x 1.083"
                : input.IscSource == "unknown" ? "none" : NotComputed;

            // Every number the design rests on and where it came from, so a default is not
            // presented as a settled number.
            List<SummaryAssumption> assumptions = new List<SummaryAssumption>();
            // Fills a null value or source with NotComputed. The rows appear in the order of the
            // calls below.
            Action<string, string, string> assume = (label, value, source) => assumptions.Add(new SummaryAssumption {
                Label = label, Value = value ?? NotComputed, Source = source ?? NotComputed });
            assume("Module", input.ModuleName, "module catalog");
            assume("Isc", Number(input.ModuleIscA), iscSourceBasis);
            assume("Imp", Number(input.ModuleImpA), "module catalog");
            assume("Vmp", Number(input.ModuleVmpV), "module catalog");
            assume("Voc", Number(input.ModuleVocV), vocAssumed == true ? "default, not from the module datasheet" : "module catalog");
            assume("Voc temperature coefficient", Number(input.VocTempCoeffPctPerC, "0.00"), cThermalSynth == true ? "default, not from the module datasheet" : "module catalog");
            assume("Design minimum temperature", Number(input.DesignMinTempC), tempAssumed == true ? "default, no site temperature found" : "design snapshot");
            assume("Panels per string", Number(input.PanelsPerStringNominal, "0"), "drawing settings");
            assume("Voltage-drop budget", Number(input.VdBudgetPct, "0.00"), "cable sizing service");
            assume("Conductor material", input.ConductorMaterial, "cable sizing service");
            assume("Continuous current basis", "Isc x 1.25", "NEC 690.8(A)");
            // A null basis means the sizing run did not report one, and the value shows as
            // NotComputed.
            assume("Voltage basis", input.ConservativeVoltageBasis == null ? NotComputed :
                   input.ConservativeVoltageBasis.Value ? "conservative 41 V x 16 modules" : "panels per string x Vmp", "cable sizing run");
            // A stale module basis takes precedence over a sizing run from this session.
            assume("Cable sizing data", input.SizingBasisStale ? "sized for " + input.SizedModuleName + "; the module is now " + input.ModuleName + "; run Homeruns"
                  : input.SizingFromThisSession ? "this session's sizing run"
                  : "gauge and length saved in the drawing; run Homeruns to fill current and voltage drop", "drawing");

            // Circuits is the filtered and sorted list, so its rows are in the same order as the
            // bill of materials inputs.
            return new ProjectSummaryResult {
                Totals = totals,
                Inverters = inverterRollups,
                Fill = fill,
                Bom = bom,
                Checks = checks,
                Assumptions = assumptions,
                Circuits = circuits
            };
        }
    }
}
