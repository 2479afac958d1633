/*
 * Builds a per-combiner-box cable schedule by routing each circuit through
 * ProjectCableSizingService, which wraps NecCableSizingEngine. Build turns the options into one
 * sizing-defaults object and computes the shared cold-Voc and string-fuse results once. It then
 * loops over the circuits: each one gets a trunk pick, a branch OCPD, an EGC, conduit sizing,
 * flags, and its share of the totals, the bill of materials (BOM) grouped by gauge, and the
 * per-inverter rollups. An audit trace records the derate knobs and each circuit's pick, so the
 * numbers can be explained after the run. The service validates its inputs before any engine call
 * and turns each engine result into a labelled CableSizingPick.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ObteVio.CableSizing
{
    #region Options & results

    /// <summary>One combiner-box circuit as the layout lists it
    /// (Circuits::ToCbList output - the single source of truth).</summary>
    public sealed class WorkbookCbInput
    {
        /// <summary>
        /// Combiner-box id, copied onto the result row and the trace entry; Build does not check
        /// that ids are unique.
        /// </summary>
        public int Cb { get; set; }
        /// <summary>Strings at this CB (parallel runs).</summary>
        public int N { get; set; }
        /// <summary>Inverter index - input leg for multi-MPPT parity.</summary>
        public int Inv { get; set; }
        /// <summary>Staging row index.</summary>
        public int Row { get; set; }
        /// <summary>Field wire feet: array perimeter + homeruns, per layout manager.</summary>
        public double FdFt { get; set; }
        /// <summary>String homerun feet (block -> CB), geometry.</summary>
        public double HrFt { get; set; }
    }

    /// <summary>Project settings feeding the workbook.</summary>
    public sealed class WorkbookOptions
    {
        /// <summary>
        /// Module Isc in amps; Build multiplies it by 1.25 and by the circuit's string count, and
        /// it also sizes the per-string fuse.
        /// </summary>
        public double PanelIscA { get; set; } = 14.0;
        public double PanelImpA { get; set; } = 12.2;
        /// <summary>
        /// Series module count; it multiplies PanelVmpV to give the DC voltage the trunk is sized
        /// at (26 x 45 = 1170 V with these defaults), and it feeds the cold-Voc check.
        /// </summary>
        public int PanelsPerString { get; set; } = 26;
        public double PanelVmpV { get; set; } = 45.0;
        public double VocV { get; set; } = 50.5;
        /// <summary>
        /// Percent per degree C; with TempMinC it goes straight into NecVocGate.Settings for the
        /// cold string-Voc check.
        /// </summary>
        public double TempCoeffVocPctC { get; set; } = -0.26;
        public double TempMinC { get; set; } = -10.0;
        public double InverterMaxDcVoltageV { get; set; } = 1500.0;
        /// <summary>
        /// DC kW per string; a row's DcKw is N x PstrKw, so 10 strings give 143 kW.
        /// </summary>
        public double PstrKw { get; set; } = 14.3;
        /// <summary>
        /// Divisor for each inverter's dcacRatio; zero or a negative value reports a ratio of 0
        /// instead of dividing.
        /// </summary>
        public double InverterAcKw { get; set; } = 5040.0;
        /// <summary>The per-RUN VD limit. It drives the sizing service's
        /// VdRunMaxPercent - it is NOT the combined homerun + feeder
        /// budget.</summary>
        public double VdLimitPct { get; set; } = 2.0;
        /// <summary>
        /// Passed unchanged into the sizing defaults, so every pick in one build uses this same
        /// factor.
        /// </summary>
        public double DeratingFactor { get; set; } = 0.88;
        /// <summary>
        /// Only "Copper", in any letter case, selects copper; any other text, null included, sizes
        /// aluminum.
        /// </summary>
        public string Material { get; set; } = "Aluminum";
    }

    /// <summary>
    /// One output row per circuit that passes the input filter; when the engine fails the row is
    /// still emitted with Success false, and it then carries only the common fields, the OCPD/EGC
    /// and the flags.
    /// </summary>
    public sealed class WorkbookCbResult
    {
        public int Cb { get; set; }
        public int N { get; set; }
        public int Inv { get; set; }
        public int Row { get; set; }
        public double FdFt { get; set; }
        public double HrFt { get; set; }
        public double DcKw { get; set; }
        public double DesignA { get; set; }
        public string DesignFormula { get; set; }
        public string GaugeLabel { get; set; }
        /// <summary>
        /// Engine-chosen count of parallel conductor sets; the BOM multiplies circuit feet by it.
        /// </summary>
        public int ParallelRuns { get; set; }
        public double DeratedAmpacityA { get; set; }
        public double VdPct { get; set; }
        public string Note { get; set; }
        public bool Success { get; set; }
        public string FailureReason { get; set; }
        public double VocColdV { get; set; }
        public bool VocOk { get; set; }
        public bool VocChecked { get; set; }
        public string VocNote { get; set; }
        /// <summary>NEC 690.9 branch OCPD (next standard size at 125% of the
        /// design current).</summary>
        public double OcpdA { get; set; }
        /// <summary>NEC 250.122 EGC for that OCPD.</summary>
        public string EgcGauge { get; set; }
        /// <summary>NEC 352/358 PVC conduit at 40%% fill for the harness.</summary>
        public string ConduitSize { get; set; }
        /// <summary>
        /// Conduit fill percent rounded to one decimal; it stays 0 when conduit sizing fails or the
        /// pick fails.
        /// </summary>
        public double ConduitFillPct { get; set; }
        /// <summary>Every out-of-band condition, by name: the design STAYS
        /// visible in the report, gated statuses alone
        /// hid the over-ampacity/conduit/max-fuse problems.</summary>
        public List<string> Flags { get; set; } = new List<string>();
    }

    /// <summary>
    /// Aggregate output; Totals, BomByGauge and Inverters use fixed string keys set in Build, so
    /// report readers depend on those exact names.
    /// </summary>
    public sealed class WorkbookResult
    {
        public List<WorkbookCbResult> Cbs { get; set; } = new List<WorkbookCbResult>();
        public Dictionary<string, double> Totals { get; set; }
            = new Dictionary<string, double>();
        public List<Dictionary<string, object>> BomByGauge { get; set; }
            = new List<Dictionary<string, object>>();
        public List<Dictionary<string, object>> Inverters { get; set; }
            = new List<Dictionary<string, object>>();
        public Dictionary<string, object> Engine { get; set; }
            = new Dictionary<string, object>();
        /// <summary>
        /// Counts only circuits whose trunk pick failed; an EGC or conduit failure adds a flag but
        /// leaves this count unchanged.
        /// </summary>
        public int Failures { get; set; }
    }

    #endregion

    #region Light-before audit data (defect 8 -- same object whole-circuit derate)

    /// <summary>The exact knobs resolved/applied, so a user can see the
    /// derate lights-before-committing (defect 8).</summary>
    public sealed class WorkbookDerateSnapshot
    {
        /// <summary>
        /// Filled from the resolved ProjectCableSizingDefaults rather than from the options, so it
        /// shows the values the engine actually received.
        /// </summary>
        public string Material { get; set; }
        public double DeratingFactor { get; set; }
        public double VdLimitPct { get; set; }
        public double InsulationTempRatingC { get; set; }
        public int MaxParallelRuns { get; set; }
        public double PanelIscA { get; set; }
        public int PanelsPerString { get; set; }
        public double PanelVmpV { get; set; }
        public double VocColdV { get; set; }
        public bool VocOk { get; set; }
        public bool VocChecked { get; set; }
        public string VocNote { get; set; }
        public double StringFuseA { get; set; }
        /// <summary>
        /// Always the fixed 30 A ceiling that Build compares the string fuse against.
        /// </summary>
        public double MaxSeriesFuseA { get; set; }
        public bool FuseOver { get; set; }
    }

    /// <summary>The engine inputs behind one CB, kept out of the wire-format
    /// <see cref="WorkbookCbResult"/> and served after the fact by the
    /// Workbook.CbTrace command (HTML dialog or Explain Calc card).</summary>
    public sealed class WorkbookCbTrace
    {
        /// <summary>
        /// Cb, Inv and N repeat the input, so a trace entry can be matched to its row.
        /// </summary>
        public int Cb { get; set; }
        public int Inv { get; set; }
        public int N { get; set; }
        public double FdFt { get; set; }
        public double DesignA { get; set; }
        public string DesignFormula { get; set; }
        public double OcpdA { get; set; }
        public string EgcGauge { get; set; }
        /// <summary>
        /// The same pick instance Build later gives Ocpd and Conduit, so the trace sees those
        /// additions.
        /// </summary>
        public CableSizingPick Pick { get; set; }
    }

    /// <summary>Process-local (non-serialized) trace a build captures so the
    /// CB explain dialog works and the HTML/markdown reports can show the
    /// derate that actually drove the numbers.</summary>
    public sealed class WorkbookAuditTrace
    {
        /// <summary>
        /// Replaced in full by Build; the initializers only keep a trace that is built by hand from
        /// being null.
        /// </summary>
        public WorkbookDerateSnapshot Snapshot { get; set; } = new WorkbookDerateSnapshot();
        public List<WorkbookCbTrace> CbTraces { get; set; }
            = new List<WorkbookCbTrace>();
    }

    #endregion

    /// <summary>
    /// Per-combiner-box workbook over <see cref="ProjectCableSizingService"/>
    /// - the one cable sizing path. It owns no NEC logic: current assembly
    /// (Isc x 1.25 x N strings), field gauge/length/VD/parallel resolution,
    /// OCPD, EGC and conduit all come from the service/engine.
    /// </summary>
    public static class ProjectElectricalWorkbook
    {
        /// <summary>
        /// Convenience overload that discards the audit trace.
        /// </summary>
        public static WorkbookResult Build(IReadOnlyList<WorkbookCbInput> cbs,
            WorkbookOptions opt)
            => Build(cbs, opt, out _);

        /// <summary>
        /// Both shared checks run once per build, not per circuit: cold Voc depends only on
        /// PanelsPerString and the Voc settings, and the string fuse only on Isc and material.
        /// </summary>
        public static WorkbookResult Build(IReadOnlyList<WorkbookCbInput> cbs,
            WorkbookOptions opt, out WorkbookAuditTrace trace)
        {
            // A null options object falls back to all defaults instead of failing.
            opt = opt ?? new WorkbookOptions();
            var material = string.Equals(opt.Material, "Copper",
                    StringComparison.OrdinalIgnoreCase)
                ? NecConductorMaterial.Copper
                : NecConductorMaterial.Aluminum;

            // Only material, per-run VD limit and derating come from the options; insulation
            // rating, conduit, installation and max parallel runs keep the defaults' values, which
            // the snapshot reads back.
            var settings = new ProjectCableSizingDefaults
            {
                ConductorMaterial = material,
                VdRunMaxPercent = opt.VdLimitPct,
                DeratingFactor = opt.DeratingFactor
            };
            var svc = new ProjectCableSizingService(settings);
            var vocSettings = new NecVocGate.Settings
            {
                ModuleName = "workbook-default",
                VocStc = opt.VocV,
                TempCoeffVocPercentPerC = opt.TempCoeffVocPctC,
                TempMinC = opt.TempMinC,
                InverterName = "workbook-default",
                MaxDcVoltage = opt.InverterMaxDcVoltageV
            };
            NecVocGate.Result voc = NecVocGate.Check(opt.PanelsPerString, vocSettings);
            OcpdSizingResult stringOcpd = NecOcpdSizing.SizePvSourceOcpd(
                opt.PanelIscA, material);
            // Every row gets the same fuse-over flag, because the string fuse does not vary by
            // circuit.
            bool fuseOver = stringOcpd.OcpdRatingA > 30.0;

            // Engine mixes plain numbers with whole settings and result objects, so callers must
            // not assume every value is numeric.
            var r = new WorkbookResult();
            r.Engine["name"] = "ProjectCableSizingService/NecCableSizingEngine";
            r.Engine["material"] = settings.ConductorMaterial.ToString();
            r.Engine["vdLimitPct"] = opt.VdLimitPct;
            r.Engine["deratingFactor"] = opt.DeratingFactor;
            r.Engine["iscA"] = opt.PanelIscA;
            r.Engine["panelsPerString"] = opt.PanelsPerString;
            r.Engine["panelVmpV"] = opt.PanelVmpV;
            r.Engine["vocSettings"] = vocSettings;
            r.Engine["stringFuseA"] = Math.Round(stringOcpd.OcpdRatingA, 2);
            r.Engine["stringFuse"] = stringOcpd;
            r.Engine["maxSeriesFuseA"] = 30.0;

            // The out parameter is assigned before the loop, so a caller gets a usable trace even
            // when no circuit passes the filter.
            trace = new WorkbookAuditTrace
            {
                Snapshot = new WorkbookDerateSnapshot
                {
                    Material = settings.ConductorMaterial.ToString(),
                    DeratingFactor = settings.DeratingFactor,
                    VdLimitPct = settings.VdRunMaxPercent,
                    InsulationTempRatingC = settings.InsulationTempRatingC,
                    MaxParallelRuns = settings.MaxParallelRuns,
                    PanelIscA = opt.PanelIscA,
                    PanelsPerString = opt.PanelsPerString,
                    PanelVmpV = opt.PanelVmpV,
                    VocColdV = Math.Round(voc.StringVoc, 1),
                    VocOk = voc.Passes,
                    VocChecked = voc.Checked,
                    VocNote = BuildVocNote(voc),
                    StringFuseA = Math.Round(stringOcpd.OcpdRatingA, 2),
                    MaxSeriesFuseA = 30.0,
                    FuseOver = fuseOver
                }
            };

            // Running sums for the totals; the dictionaries key per-gauge BOM rows by label and
            // per-inverter rollups by inverter index.
            double totalFt = 0, totalHrFt = 0, totalKw = 0;
            var bomByGauge = new Dictionary<string, double[]>();
            var inverters = new Dictionary<int, double[]>();

            // A null circuit list is treated as empty, which yields an empty result with zero
            // totals.
            foreach (WorkbookCbInput cb in cbs ?? Array.Empty<WorkbookCbInput>())
            {
                // Circuits with no strings or no field length are dropped entirely: no row, no
                // trace, and nothing added to the totals or the inverter rollups.
                if (cb.N <= 0 || cb.FdFt <= 0) continue;

                // Representative NEC 690.8(A) current, surfaced in the row
                // (formula string) before the certified path resolves size.
                CableSizingPick pick = svc.SizeCombinerTrunk(
                    cb.FdFt, opt.PanelIscA, cb.N, opt.PanelsPerString, opt.PanelVmpV);

                // Repeats the trunk current formula locally to drive the row, the OCPD and the
                // EGC; for example 14.0 A x 1.25 x 10 strings = 175 A, so the minimum OCPD is
                // 218.75 A before rounding up to a standard size.
                double designA = opt.PanelIscA * 1.25 * cb.N;
                double minOcpdA = designA * 1.25;                  // 690.9: >=125%
                double ocpdA = NecOcpdSizing.NextStandardOcpd(minOcpdA);
                string egc = NecOcpdSizing.SizeEgc(ocpdA, material);

                var row = new WorkbookCbResult
                {
                    Cb = cb.Cb, N = cb.N, Inv = cb.Inv, Row = cb.Row,
                    FdFt = cb.FdFt, HrFt = cb.HrFt,
                    DcKw = cb.N * opt.PstrKw,
                    DesignA = Math.Round(designA, 2),
                    DesignFormula = string.Format(CultureInfo.InvariantCulture,
                        "{0} x {1} A (Isc) x 1.25 = {2} A  [NEC 690.8(A)]",
                        cb.N, opt.PanelIscA, Math.Round(designA, 2)),
                    Success = pick.Success,
                    VocColdV = Math.Round(voc.StringVoc, 1),
                    VocOk = voc.Passes,
                    VocChecked = voc.Checked,
                    VocNote = BuildVocNote(voc),
                    OcpdA = ocpdA,
                    EgcGauge = egc
                };

                // Never silently shrink a design to
                // hide it. The design STAYS in the report with per-row
                // warning pills + these flags; statuses still gate.
                if (!voc.Passes) AddFlag(row, "voc-fail");
                // A row can carry both voc-fail and this flag; they come from separate properties
                // of the gate result.
                if (!row.VocChecked) AddFlag(row, "cold Voc not checked");
                if (fuseOver) AddFlag(row, "fuse-over");
                // The EGC helper is sized from the OCPD alone, so a null EGC is flagged even when
                // the trunk pick succeeds.
                if (egc == null) AddFlag(row, "engine-fail");

                // Gauge, ampacity, VD, conduit and BOM data exist only for a successful pick; a
                // failed row keeps the defaults for these.
                if (pick.Success)
                {
                    row.GaugeLabel = pick.GaugeLabel;
                    row.ParallelRuns = pick.ParallelRuns;
                    row.DeratedAmpacityA = Math.Round(pick.DeratedAmpacity, 1);
                    row.VdPct = Math.Round(pick.VdropPct, 3);
                    row.Note = pick.Note;
                    // Surface the NEC 690.9 branch OCPD + 250.122 EGC for
                    // THIS circuit pick on the sizing record.
                    pick.Ocpd = new OcpdSizingResult
                    {
                        ContinuousCurrentA = designA,
                        MinOcpdA = minOcpdA,
                        OcpdRatingA = ocpdA,
                        EgcGauge = egc,
                        Note = string.Format(CultureInfo.InvariantCulture,
                            "NEC 690.8(A)/690.9(B)/250.122 - {0:F1}A design current x 1.25 = {1:F1}A -> {2}A OCPD; EGC: {3}",
                            designA, minOcpdA, ocpdA, egc ?? "N/A")
                    };

                    // NEC 352/358: harness run in PVC conduit, 40% fill
                    // (3+ conductors), engine-resolved over the actual
                    // parallel-run count.
                    int conductorCount = Math.Max(1, pick.ParallelRuns) * 2;
                    // Conductor count is two per parallel set; Math.Max keeps it at least 2 even
                    // if the engine reports 0 runs.
                    ConduitSizingResult conduit =
                        NecConduitFillEngine.SizeForCircuit(
                            pick.GaugeLabel,
                            conductorCount,
                            egc,
                            NecConduitType.PvcSch40,
                            NecInsulationType.THWN2);
                    // Attached before the success check, so the trace also holds a failed conduit
                    // result.
                    pick.Conduit = conduit;
                    if (conduit.Success)
                    {
                        row.ConduitSize = conduit.TradeSize + " in "
                            + NecConduitFillEngine.ConduitTypeLabel(conduit.ConduitType);
                        row.ConduitFillPct = Math.Round(conduit.FillPct, 1);
                    }
                    else
                    {
                        // AddFlag ignores repeats, so a row with a null EGC and a conduit failure
                        // shows engine-fail once.
                        AddFlag(row, "engine-fail");
                    }

                    // Parallel picks are listed separately in the BOM; two runs of gauge G give
                    // the key "2x G", apart from single runs of G.
                    string gaugeLabel = pick.ParallelRuns <= 1
                        ? pick.GaugeLabel
                        : pick.ParallelRuns.ToString(CultureInfo.InvariantCulture)
                            + "x " + pick.GaugeLabel;
                    if (!bomByGauge.TryGetValue(gaugeLabel, out double[] bomRow))
                    {
                        // Slot 0 counts circuits and slot 1 sums conductor feet.
                        bomRow = new double[2];
                        bomByGauge[gaugeLabel] = bomRow;
                    }
                    bomRow[0] += 1;
                    // Feet scale by the run count: a 300 ft circuit with 2 parallel runs adds 600
                    // ft.
                    bomRow[1] += cb.FdFt * pick.ParallelRuns;
                }
                else
                {
                    // Failure text comes from the pick, so the row explains why the engine refused
                    // the circuit.
                    row.FailureReason = pick.FailureReason;
                    AddFlag(row, "engine-fail");
                    r.Failures++;
                }

                // The row and its trace entry are added for failed picks too, keeping Cbs and
                // CbTraces in the same order.
                r.Cbs.Add(row);
                trace.CbTraces.Add(new WorkbookCbTrace
                {
                    Cb = cb.Cb,
                    Inv = cb.Inv,
                    N = cb.N,
                    FdFt = cb.FdFt,
                    DesignA = row.DesignA,
                    DesignFormula = row.DesignFormula,
                    OcpdA = ocpdA,
                    EgcGauge = egc,
                    Pick = pick
                });
                // Totals include failed circuits, since they are summed after the success branch.
                totalFt += cb.FdFt;
                totalHrFt += cb.HrFt;
                totalKw += row.DcKw;

                if (!inverters.TryGetValue(cb.Inv, out double[] invRow))
                {
                    // Slots are circuit count, string count, DC kW, field feet and worst VD
                    // percent, in that order.
                    invRow = new double[5]; // cbs, strings, dcKw, fieldFt, worstVD
                    inverters[cb.Inv] = invRow;
                }
                invRow[0] += 1;
                invRow[1] += cb.N;
                invRow[2] += row.DcKw;
                invRow[3] += cb.FdFt;
                // Worst VD is a running maximum; failed picks keep VdPct at 0, so they never raise
                // it.
                if (row.VdPct > invRow[4]) invRow[4] = row.VdPct;
            }

            // Feet totals are rounded to whole feet and kW to one decimal only here, after exact
            // summing.
            r.Totals["fdFt"] = Math.Round(totalFt);
            r.Totals["hrFt"] = Math.Round(totalHrFt);
            r.Totals["dcKw"] = Math.Round(totalKw, 1);
            r.Totals["stringFuseA"] = Math.Round(stringOcpd.OcpdRatingA, 2);
            r.Totals["maxSeriesFuseA"] = 30.0;
            // Total out-of-band conditions so the banner can
            // report them even when no status gate blocks submit.
            r.Totals["flaggedCbs"] = r.Cbs.Count(row =>
                row.Flags != null && row.Flags.Count > 0);

            // BOM rows are ordered by total conductor feet, largest first.
            foreach (KeyValuePair<string, double[]> kv in bomByGauge
                .OrderByDescending(k => k.Value[1]))
            {
                r.BomByGauge.Add(new Dictionary<string, object>
                {
                    ["gauge"] = kv.Key,
                    ["circuits"] = (int)kv.Value[0],
                    ["conductorFt"] = Math.Round(kv.Value[1])
                });
            }
            // Inverter rows are ordered by inverter index, ascending.
            foreach (KeyValuePair<int, double[]> kv in inverters.OrderBy(k => k.Key))
            {
                r.Inverters.Add(new Dictionary<string, object>
                {
                    ["inv"] = kv.Key,
                    ["cbs"] = (int)kv.Value[0],
                    ["strings"] = (int)kv.Value[1],
                    ["dcKw"] = Math.Round(kv.Value[2], 1),
                    ["fdFt"] = Math.Round(kv.Value[3]),
                    ["worstVdPct"] = Math.Round(kv.Value[4], 3),
                    ["dcacRatio"] = opt.InverterAcKw > 0
                        ? Math.Round(kv.Value[2] / opt.InverterAcKw, 3) : 0.0
                });
            }
            return r;
        }

        /// <summary>
        /// Joins the gate's citation and hint with one space; a blank hint returns the citation
        /// alone, and a null result gives a null note.
        /// </summary>
        private static string BuildVocNote(NecVocGate.Result voc)
        {
            if (voc == null) return null;
            if (string.IsNullOrWhiteSpace(voc.Hint)) return voc.Citation;
            return voc.Citation + " " + voc.Hint;
        }

        /// <summary>
        /// Null rows and blank flag names are ignored, and duplicates are dropped, so flags stay
        /// unique in the order they were first added.
        /// </summary>
        private static void AddFlag(WorkbookCbResult row, string flag)
        {
            if (row == null || string.IsNullOrWhiteSpace(flag)) return;
            if (!row.Flags.Contains(flag)) row.Flags.Add(flag);
        }
    }

    /// <summary>
    /// IWireGaugeProvider adapter for the field DC feeder / trunk / homerun
    /// picks. Fronts <c>NecCableSizingEngine</c> - no model duplication.
    ///
    /// The workbook carries gauge labels (incl. kcmil) and formatted quads
    /// around the raw pick.
    /// </summary>
    public sealed class ProjectCableSizingService : IWireGaugeProvider
    {
        /// <summary>
        /// Every sizing call reads these defaults; they are fixed at construction, so one service
        /// gives consistent settings across calls.
        /// </summary>
        private readonly ProjectCableSizingDefaults _defaults;

        /// <summary>
        /// Shows the per-run VD budget that SizeDc uses when no explicit budget is passed.
        /// </summary>
        public double VdRunMaxPercent => _defaults.VdRunMaxPercent;

        /// <summary>
        /// Without defaults it falls back to CreateDefault, so the service always holds a non-null
        /// settings object.
        /// </summary>
        public ProjectCableSizingService(ProjectCableSizingDefaults defaults = null)
        {
            _defaults = defaults ?? ProjectCableSizingDefaults.CreateDefault();
        }

        /// <summary>String homerun: 1.25 x module Isc at the string's Vmp
        /// voltage, VD budget from the defaults.</summary>
        public CableSizingPick SizeStringHomerun(
            double lengthFt, double panelIscA, int panelsPerString, double panelVmpV)
        {
            // Current is per string with no string-count factor: 14.0 A Isc gives 17.5 A at 26 x
            // 45 = 1170 V.
            double currentA = panelIscA * 1.25;
            double voltageV = panelsPerString * panelVmpV;
            return SizeDc(lengthFt, currentA, voltageV,
                "String homerun (NEC 690.8(A))");
        }

        /// <summary>SolarEdge string homerun: the string's DC power at the
        /// optimizer-bus V, x 1.25 per NEC 690.8(A). The SE analog of
        /// <see cref="SizeStringHomerun"/>.</summary>
        public CableSizingPick SizeSolarEdgeHomerun(
            double lengthFt, double stringPowerW, double busVoltageV)
        {
            // Degenerate inputs reach sizing when the caller's bus-V probe
            // found nothing usable. Refuse them BEFORE the divide so no path
            // through the resolver can ever receive a divide-by-zero-derived
            // current.
            if (busVoltageV <= 0 || stringPowerW <= 0)
            {
                // Returned without calling the engine; the message keeps the raw inputs so the
                // caller can see which one was not positive.
                return new CableSizingPick
                {
                    Success = false,
                    FailureReason = "SolarEdge inputs must be > 0 (power=" + stringPowerW
                        + "W, bus=" + busVoltageV + "V).",
                    LengthFt = lengthFt,
                    VoltageV = busVoltageV,
                    Note = "SolarEdge homerun - sizing skipped (invalid inputs)."
                };
            }
            // Current is power over bus voltage times 1.25: 8000 W at 400 V gives 20 A, then 25 A.
            double currentA = (stringPowerW / busVoltageV) * 1.25;
            return SizeDc(lengthFt, currentA, busVoltageV,
                "SolarEdge homerun (NEC 690.8(A) on optimizer output)");
        }

        /// <summary>Combiner trunk (each CB -> inverter): Isc x 1.25 x total
        /// CB string count, VD budget from the defaults.</summary>
        public CableSizingPick SizeCombinerTrunk(
            double lengthFt, double panelIscA, int stringCount,
            int panelsPerString, double panelVmpV)
        {
            // Scales by the circuit's string count: 10 strings at 14.0 A Isc gives 175 A, the same
            // as the workbook's design current.
            double currentA = panelIscA * 1.25 * stringCount;
            double voltageV = panelsPerString * panelVmpV;
            return SizeDc(lengthFt, currentA, voltageV,
                "Combiner trunk (" + stringCount + " strings × Isc × 1.25)");
        }

        /// <summary>DC feeder or combiner trunk where the caller supplies the
        /// per-run current and voltage. Uses the template default VD budget.</summary>
        public CableSizingPick SizeDcFeeder(
            double lengthFt, double currentA, double voltageV, string label = null)
        {
            // Current and voltage are taken as given; only the label defaults when the caller
            // passes none.
            return SizeDc(lengthFt, currentA, voltageV, label ?? "DC feeder");
        }

        /// <summary>Size a DC feeder (or DC trunk) against an explicit VD
        /// budget, limited to a single run.</summary>
        public CableSizingPick SizeDcFeederWithinBudget(
            double lengthFt, double currentA, double voltageV,
            double vdBudgetPercent, string label = null)
        {
            // Capping parallel runs at 1 forces the engine to meet the VD budget with a single
            // conductor set.
            return SizeDc(lengthFt, currentA, voltageV, label ?? "DC feeder",
                vdBudgetPercent, maxParallelRuns: 1);
        }

        /// <summary>AC feeder sized via the same engine (3-phase default).</summary>
        public CableSizingPick SizeAcFeeder(
            double lengthFt, double currentA, double voltageV, int phase = 3,
            double powerFactor = 0.95)
        {
            // Feeds the same defaults as the DC path, but sets the phase and a power factor; the
            // current override skips the engine's own current calculation.
            var input = new NecCableSizingInput
            {
                Phase = phase == 1 ? NecPhase.SinglePhaseAC : NecPhase.ThreePhaseAC,
                LoadType = NecLoadType.Feeder,
                VoltageV = voltageV,
                CurrentOverrideAmps = currentA,
                PowerFactor = powerFactor,
                Material = _defaults.ConductorMaterial,
                Conduit = _defaults.Conduit,
                Installation = _defaults.Installation,
                LengthFeet = lengthFt,
                MaxParallelRuns = _defaults.MaxParallelRuns,
                InsulationTempRatingC = _defaults.InsulationTempRatingC,
                DeratingFactor = _defaults.DeratingFactor,
                VdRunMaxPercent = _defaults.VdRunMaxPercent
            };
            // The power factor is printed with two decimals in invariant culture, so the label
            // does not change with locale.
            return Resolve(input, "AC feeder (" + phase + "-phase, pf="
                + powerFactor.ToString("F2", CultureInfo.InvariantCulture) + ")");
        }

        public string PickStringHomerunGauge(
            double lengthFt, double currentA, double voltageV)
        {
            // Returns null on failure instead of a reason, so callers that need the cause must use
            // the pick-returning methods.
            CableSizingPick pick = SizeDc(lengthFt, currentA, voltageV, "String homerun");
            return pick.Success ? pick.GaugeLabel : null;
        }

        public string PickTrunkGauge(
            double lengthFt, double currentA, double voltageV)
        {
            // Same as the homerun picker apart from the label passed to the engine.
            CableSizingPick pick = SizeDc(lengthFt, currentA, voltageV, "Trunk");
            return pick.Success ? pick.GaugeLabel : null;
        }

        private CableSizingPick SizeDc(
            double lengthFt, double currentA, double voltageV, string label,
            double? vdBudgetPercent = null, int? maxParallelRuns = null)
        {
            // Any non-positive length, current or voltage is refused before the engine runs, with
            // an unsuccessful pick that still records the inputs.
            if (lengthFt <= 0 || currentA <= 0.0 || voltageV <= 0.0)
            {
                return new CableSizingPick
                {
                    Success = false,
                    FailureReason = "Invalid input: length=" + lengthFt
                        + ", current=" + currentA + ", voltage=" + voltageV,
                    LengthFt = lengthFt,
                    ContinuousCurrentA = currentA,
                    VoltageV = voltageV,
                    Note = label + " - sizing skipped (invalid inputs)."
                };
            }
            // DC sizing is always a feeder-type load with a fixed current override; the optional
            // arguments override only max parallel runs and the VD budget.
            var input = new NecCableSizingInput
            {
                Phase = NecPhase.DC,
                LoadType = NecLoadType.Feeder,
                VoltageV = voltageV,
                CurrentOverrideAmps = currentA,
                Material = _defaults.ConductorMaterial,
                Conduit = _defaults.Conduit,
                Installation = _defaults.Installation,
                LengthFeet = lengthFt,
                MaxParallelRuns = maxParallelRuns ?? _defaults.MaxParallelRuns,
                InsulationTempRatingC = _defaults.InsulationTempRatingC,
                DeratingFactor = _defaults.DeratingFactor,
                // Per-feeder-class VD lives HERE, not on the conductor; the
                // engine enforces this per-RUN budget.
                VdRunMaxPercent = vdBudgetPercent ?? _defaults.VdRunMaxPercent
            };
            return Resolve(input, label);
        }

        private static CableSizingPick Resolve(NecCableSizingInput input, string label)
        {
            // The single point where every service method reaches the engine; the pick copies the
            // inputs whether or not sizing succeeds.
            NecCableSizingResult result = NecCableSizingEngine.Size(input);
            var pick = new CableSizingPick
            {
                Success = result.Success,
                LengthFt = input.LengthFeet,
                ContinuousCurrentA = input.CurrentOverrideAmps
                    ?? result.CalculatedCurrentAmps,
                VoltageV = input.VoltageV,
                FailureReason = result.FailureReason
            };
            if (result.Success)
            {
                // Trim drops the trailing space when the engine returns no size unit.
                pick.GaugeLabel = (result.WireSize + " " + result.WireSizeUnit).Trim();
                pick.DeratedAmpacity = result.DeratedAmpacity;
                pick.VdropPct = result.VdRunPercent;
                pick.ParallelRuns = result.ParallelRuns;
                // Invariant formatting keeps the note identical across locales, with length and
                // voltage rounded to whole units, current to one decimal and VD to two.
                pick.Note = string.Format(CultureInfo.InvariantCulture,
                    "{0}: {1:F0} ft @ {2:F1} A, {3:F0} V → {4} (ampacity {5:F0} A, VD {6:F2}%)",
                    label, input.LengthFeet, pick.ContinuousCurrentA, input.VoltageV,
                    pick.GaugeLabel, pick.DeratedAmpacity, pick.VdropPct);
            }
            else
            {
                // A missing engine reason becomes "unknown", so the note always says why sizing
                // failed.
                pick.Note = label + " - sizing failed: "
                    + (result.FailureReason ?? "unknown");
            }
            return pick;
        }
    }
}
