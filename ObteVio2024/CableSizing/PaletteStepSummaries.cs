/*
 * Turns one shared WorkbookResult plus WorkbookOptions into short per-step summaries for a step
 * picker. Build produces all seven steps in StepIds order. BuildStep and the named aliases return
 * single steps by calling the same private builders, so each step's text has one source. Each
 * builder reads only from the workbook and options passed in. It sets HasFlags from the same
 * counts and thresholds it prints.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ObteVio.CableSizing
{
    /// <summary>One step's picker summary: compact lines + flag state.</summary>
    public sealed class StepSummary
    {
        /// <summary>
        /// Matches an entry of StepIds. The alias builders still return the underlying step's id,
        /// such as "panelgroups" from BuildVocAudit.
        /// </summary>
        public string StepId { get; set; }
        public string Title { get; set; }
        public List<string> Lines { get; set; } = new List<string>();
        public bool HasFlags { get; set; }
    }

    /// <summary>
    /// The PALETTE-SUMMARIES contract: per-step one-liners derived from the
    /// SAME WorkbookResult the internal Excel export renders (this keeps
    /// the two views in parity - the picker shows state, the spreadsheet
    /// shows proof, and they can never disagree because this is the only
    /// source of the numbers). Values are passed in (catalog-driven), never
    /// re-constants.
    /// </summary>
    public static class PaletteStepSummaries
    {
        /// <summary>Ordered step ids matching the /api/steps state keys.</summary>
        public static readonly IReadOnlyList<string> StepIds = new[]
        {
            "settings", "panelgroups", "solve", "inverter",
            "homeruns", "combiner", "export"
        };

        /// <summary>
        /// Math.Round defaults to banker's rounding, so 2.5 shows as "2" and 3.5 as "4"; N0 then
        /// adds invariant thousands separators, so 12345.6 becomes "12,346".
        /// </summary>
        static string N0(double v) => Math.Round(v).ToString("N0", CultureInfo.InvariantCulture);

        /// <summary>Build every step summary from the shared WorkbookResult.</summary>
        public static List<StepSummary> Build(WorkbookResult wb, WorkbookOptions opt)
        {
            if (wb == null) throw new ArgumentNullException("wb");
            // A missing options object is replaced with defaults, so builders can read opt without
            // null checks.
            if (opt == null) opt = new WorkbookOptions();
            // The list order must stay aligned with StepIds.
            return new List<StepSummary>
            {
                BuildSettings(wb, opt),
                BuildPanelgroups(wb, opt),
                BuildSolve(wb, opt),
                BuildInverter(wb, opt),
                BuildHomeruns(wb, opt),
                BuildCombiner(wb, opt),
                BuildExport(wb, opt)
            };
        }

        /// <summary>Build one step by id (on-demand picker path).</summary>
        public static StepSummary BuildStep(string stepId, WorkbookResult wb, WorkbookOptions opt)
        {
            if (wb == null) throw new ArgumentNullException("wb");
            if (opt == null) opt = new WorkbookOptions();
            // The match is ordinal and case-sensitive; any id outside StepIds returns null instead
            // of throwing.
            switch (stepId)
            {
                case "settings": return BuildSettings(wb, opt);
                case "panelgroups": return BuildPanelgroups(wb, opt);
                case "solve": return BuildSolve(wb, opt);
                case "inverter": return BuildInverter(wb, opt);
                case "homeruns": return BuildHomeruns(wb, opt);
                case "combiner": return BuildCombiner(wb, opt);
                case "export": return BuildExport(wb, opt);
                default: return null;
            }
        }

        /// <summary>PANEL-GROUP SCALE: the strings and cold-Voc summary.
        /// Kept addressable by name for the deterministic harness - the
        /// picker step id is "panelgroups".</summary>
        public static StepSummary BuildPanelGroupCheck(WorkbookResult wb, WorkbookOptions opt)
        {
            if (wb == null) throw new ArgumentNullException("wb");
            return BuildPanelgroups(wb, opt ?? new WorkbookOptions());
        }

        /// <summary>VOC AUDIT summary: the panel-group strings and cold-Voc summary.</summary>
        public static StepSummary BuildVocAudit(WorkbookResult wb, WorkbookOptions opt)
        {
            if (wb == null) throw new ArgumentNullException("wb");
            return BuildPanelgroups(wb, opt ?? new WorkbookOptions());
        }

        /// <summary>VD REPORT summary: the combiner trunk sizing summary.</summary>
        public static StepSummary BuildVdReport(WorkbookResult wb, WorkbookOptions opt)
        {
            if (wb == null) throw new ArgumentNullException("wb");
            return BuildCombiner(wb, opt ?? new WorkbookOptions());
        }

        // ---------------- step content (Excel-mirrors) ----------------

        static StepSummary BuildSettings(WorkbookResult wb, WorkbookOptions opt)
        {
            // The formats carry no culture argument, so numbers here follow the current culture,
            // unlike the invariant N0 used elsewhere.
            return new StepSummary
            {
                StepId = "settings",
                Title = "Hardware & code basis",
                Lines =
                {
                    string.Format("module Isc {0} A · {1}/string · {2} kW/string",
                        opt.PanelIscA, opt.PanelsPerString, opt.PstrKw),
                    string.Format("{0} · VD ≤ {1}% trunk · derate {2}",
                        opt.Material, opt.VdLimitPct, opt.DeratingFactor),
                    string.Format("cold-Voc basis {0} V @ {1}%/°C, Tmin {2}°C",
                        opt.VocV, opt.TempCoeffVocPctC, opt.TempMinC)
                }
            };
        }

        static StepSummary BuildPanelgroups(WorkbookResult wb, WorkbookOptions opt)
        {
            var cbs = wb.Cbs ?? new List<WorkbookCbResult>();
            // Only the first combiner in list order drives the Voc line; there is no sorting by
            // Voc.
            var worst = cbs.FirstOrDefault();
            var s = new StepSummary { StepId = "panelgroups", Title = "Strings & cold-Voc" };
            s.Lines.Add(string.Format("{0:N0} strings across {1:N0} combiners", cbs.Sum(c => c.N), cbs.Count));
            // An unchecked first combiner shows NOT CHECKED. An empty list shows "no combiners"
            // and, since Any finds nothing, leaves HasFlags false.
            s.Lines.Add(worst != null && !worst.VocChecked
                ? "string Voc(cold) not checked - NOT CHECKED"
                : (worst != null
                    ? "string Voc(cold) " + N0(worst.VocColdV) + " V ≤ "
                        + N0(opt.InverterMaxDcVoltageV) + " V - "
                        + (worst.VocOk ? "PASS" : "FAIL")
                    : "no combiners"));
            // Flags come from every combiner, so a later FAIL raises HasFlags even when the line
            // shows the first combiner passing.
            s.HasFlags = cbs.Any(c => !c.VocOk);
            return s;
        }

        /// <summary>
        /// Totals and Inverters are read without null checks here; only missing dictionary keys are
        /// tolerated.
        /// </summary>
        static StepSummary BuildSolve(WorkbookResult wb, WorkbookOptions opt)
        {
            double dcKw, fdFt, hrFt;
            return new StepSummary
            {
                StepId = "solve",
                Title = "System rollup",
                Lines =
                {
                    string.Format("DC {0} kW · {1:N0} inverters",
                        N0(wb.Totals.TryGetValue("dcKw", out dcKw) ? dcKw : 0), wb.Inverters.Count),
                    "homerun " + N0(wb.Totals.TryGetValue("hrFt", out hrFt) ? hrFt : 0) + " ft · feeder " +
                        N0(wb.Totals.TryGetValue("fdFt", out fdFt) ? fdFt : 0) + " ft"
                }
            };
        }

        static StepSummary BuildInverter(WorkbookResult wb, WorkbookOptions opt)
        {
            // Each inverter is a keyed record. A missing "dcacRatio" counts as 0.0, and an empty
            // inverter list yields 0 through DefaultIfEmpty.
            var worstRatio = wb.Inverters
                .Select(i => i.TryGetValue("dcacRatio", out var r) ? Convert.ToDouble(r, CultureInfo.InvariantCulture) : 0.0)
                .DefaultIfEmpty(0).Max();
            return new StepSummary
            {
                StepId = "inverter",
                Title = "Inverters",
                Lines =
                {
                    string.Format("{0:N0} inverters · worst DC:AC {1}", wb.Inverters.Count, worstRatio.ToString("0.00", CultureInfo.InvariantCulture)),
                    "AC unit " + N0(opt.InverterAcKw) + " kW · max DC " + N0(opt.InverterMaxDcVoltageV) + " V"
                },
                HasFlags = worstRatio > 1.35
            };
        }

        static StepSummary BuildHomeruns(WorkbookResult wb, WorkbookOptions opt)
        {
            // HasFlags is never set here, so this step never raises a flag; a missing
            // "stringFuseA" prints as "?".
            return new StepSummary
            {
                StepId = "homeruns",
                Title = "Homeruns",
                Lines =
                {
                    string.Format("{0} ft homerun copper ({1} A Imp basis)", N0(wb.Totals.TryGetValue("hrFt", out var hrVal) ? hrVal : 0), opt.PanelImpA),
                    string.Format("string fuse {0} A", wb.Engine.TryGetValue("stringFuseA", out var sf) ? sf : "?")
                }
            };
        }

        static StepSummary BuildCombiner(WorkbookResult wb, WorkbookOptions opt)
        {
            var cbs = wb.Cbs ?? new List<WorkbookCbResult>();
            // A combiner counts once if it has any flags, however many it carries; a null Flags
            // list counts as none.
            var flagged = cbs.Count(c => (c.Flags?.Count ?? 0) > 0);
            // The highest voltage-drop percent across trunks; with no combiners it reports 0.00.
            var worstVd = cbs.Select(c => c.VdPct).DefaultIfEmpty(0).Max();
            return new StepSummary
            {
                StepId = "combiner",
                Title = "Combiner sizing (NEC authority)",
                Lines =
                {
                    string.Format("{0:N0} trunks sized · worst VD {1}%",
                        cbs.Count, worstVd.ToString("0.00", CultureInfo.InvariantCulture)),
                    string.Format("top gauge {0} · {1} failures · {2} flagged",
                        wb.BomByGauge.FirstOrDefault()?["gauge"] ?? "-", wb.Failures, flagged)
                },
                HasFlags = wb.Failures > 0 || flagged > 0
            };
        }

        static StepSummary BuildExport(WorkbookResult wb, WorkbookOptions opt)
        {
            // Uses the same flagged-combiner count as the combiner step, so the two steps flag
            // together.
            var flagged = (wb.Cbs ?? new List<WorkbookCbResult>()).Count(c => (c.Flags?.Count ?? 0) > 0);
            return new StepSummary
            {
                StepId = "export",
                Title = "Schedules",
                Lines =
                {
                    flagged == 0 && wb.Failures == 0
                        ? "ready - 0 open electrical flags"
                        : string.Format("{0} open items block schedules", flagged + wb.Failures),
                    "full detail: estimation workbench (:8125)"
                },
                HasFlags = flagged > 0 || wb.Failures > 0
            };
        }
    }
}
