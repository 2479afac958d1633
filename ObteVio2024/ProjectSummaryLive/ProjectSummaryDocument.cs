/*
 * Turns a computed ProjectSummaryResult into a SummaryDocument and then into tab-separated plain
 * text. Render reads the result's totals, fill figures, checks, assumptions, inverter rollups,
 * circuits and BOM rows, and turns each value into a string. Labelled values become lines under a
 * section heading, and lists become tables whose rows are string arrays. ToPlainText walks that
 * document in the order Render built it: sections first, then tables. The classes below it are
 * plain property bags with no logic of their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ObteVio.ProjectSummaryLive
{
    // The Project Summary document, built from the result model so every label is what the user
    // sees on the page. This file only says what the document contains.
    public static class ProjectSummaryDocument
    {
        /// <summary>
        /// The format goes straight through to ProjectSummaryWorkbook.Number. Callers here pass "0"
        /// for counts, "N0" for lengths, "0.00" for ratios and percents, and "0.##" for the average
        /// string count. The default "0.0" is left in place for kW values and current and voltage.
        /// </summary>
        private static string N(double? n, string format = "0.0") { return ProjectSummaryWorkbook.Number(n, format); }
        /// <summary>
        /// A null string becomes "not computed yet", the same wording the Circuits table uses for a
        /// missing gauge. An empty string stays empty.
        /// </summary>
        private static string Text(string value) { return value ?? "not computed yet"; }

        private static SummaryLine Line(string label, string value)
        {
            return new SummaryLine { Label = label, Value = value };
        }

        // The single-page document: one summary section, the checks, the assumptions, and three
        // tables (Inverters, Circuits, Conductor BOM).
        public static SummaryDocument Render(ProjectSummaryResult r, string projectName)
        {
            // Only r itself is checked. Totals, Fill and every list on it are dereferenced below,
            // so each must be set or Render throws.
            if (r == null) throw new ArgumentNullException("r");
            SummaryTotals t = r.Totals;
            // A null projectName is kept as is. ToPlainText then writes an empty second line,
            // because AppendLine with a null string adds only the line break.
            SummaryDocument doc = new SummaryDocument { Title = "Project Summary", Subtitle = projectName };

            SummarySection system = new SummarySection { Heading = "System", Lines = new List<SummaryLine>() };
            system.Lines.Add(Line("Modules", N(t.ModuleCount, "0")));
            system.Lines.Add(Line("Modules in panel groups", N(t.GroupedModuleCount, "N0")));
            system.Lines.Add(Line("DC capacity", N(t.DcKw)));
            system.Lines.Add(Line("Strings", N(t.StringCount, "0")));
            system.Lines.Add(Line("Inverters", N(t.InverterCount, "0")));
            system.Lines.Add(Line("Combiners", N(t.CombinerCount, "0")));
            system.Lines.Add(Line("AC capacity", N(t.AcKw)));
            system.Lines.Add(Line("DC:AC ratio", N(t.DcAcRatio, "0.00")));

            system.Lines.Add(Line("Homerun ft", N(t.HomerunFt, "N0")));
            system.Lines.Add(Line("DC feeder ft", N(t.DcFeederFt, "N0")));
            system.Lines.Add(Line("AC feeder ft", N(t.AcFeederFt, "N0")));
            system.Lines.Add(Line("Saved cable ft", N(t.CableFt, "N0")));
            // This is the only System value with a unit appended. With no unknown-kind cable it
            // reads just the formatted total followed by " ft".
            string condValue = N(t.ConductorFt, "N0") + " ft";
            // The note appears only for a positive length, so zero leaves the value plain.
            if (t.UnknownKindRunFt > 0) condValue += " (plus " + N(t.UnknownKindRunFt, "N0")
                + " ft of cable whose kind is not known)";
            system.Lines.Add(Line("Conductor ft", condValue));

            system.Lines.Add(Line("Circuits sized", N(t.CircuitsSized, "0")));
            system.Lines.Add(Line("Circuits over budget", N(t.CircuitsOverBudget, "0")));
            system.Lines.Add(Line("Circuits failed", N(t.CircuitsFailed, "0")));
            system.Lines.Add(Line("Circuits not sized this session", N(t.CircuitsUnknown, "0")));

            system.Lines.Add(Line("Minimum strings per inverter", N(r.Fill.MinStrings, "0")));
            system.Lines.Add(Line("Average strings per inverter", N(r.Fill.AvgStrings, "0.##")));
            system.Lines.Add(Line("Maximum strings per inverter", N(r.Fill.MaxStrings, "0")));
            system.Lines.Add(Line("Underfilled inverters", N(r.Fill.UnderFilledCount, "0")));

            // The list is created here with System first, so the two Adds below place Checks
            // second and Assumptions third.
            doc.Sections = new List<SummarySection> { system };

            // Each check's status and detail are joined as "Status: Detail". NecRef is carried
            // over so ToPlainText can print it under the line.
            doc.Sections.Add(new SummarySection
            {
                Heading = "Checks",
                Lines = r.Checks.Select(c => new SummaryLine
                {
                    Label = c.Name,
                    Value = c.Status + ": " + c.Detail,
                    NecRef = c.NecRef
                }).ToList()
            });
            // The source is appended in parentheses, so Value "40" with Source "user" shows as "40
            // (user)".
            doc.Sections.Add(new SummarySection
            {
                Heading = "Assumptions and sources",
                Lines = r.Assumptions.Select(a => Line(a.Label, a.Value + " (" + a.Source + ")")).ToList()
            });

            doc.Tables = new List<SummaryTable>();
            // Each rollup becomes ten cells in the same order as Columns. BandStatus goes in
            // unformatted, and a null there turns into an empty cell when the row is tab-joined.
            doc.Tables.Add(new SummaryTable
            {
                Title = "Inverters",
                Columns = new[] { "Inverter", "Model", "Strings", "DC kW", "AC kW", "DC:AC", "Band",
                    "Worst Vdrop %", "DC inputs", "Fill %" },
                Rows = r.Inverters.Select(i => new[] { N(i.Number, "0"), Text(i.Model), N(i.Strings, "0"),
                    N(i.DcKw), N(i.AcKw), N(i.DcAcRatio, "0.00"), i.BandStatus, N(i.WorstVdropPct, "0.00"),
                    N(i.DcInputs, "0"), N(i.FillPct, "0.00") }).ToList()
            });
            // In the gauge cell, a null GaugeLabel shows "not computed yet". ParallelRuns 2 with
            // label "4/0" gives "2x 4/0", and 1 or less gives the label alone. The Result cell
            // checks in a fixed order: ChangedSinceSizing wins even over a failure, then Success
            // null, then Success false with its reason, then BudgetNotMet. For example, Success
            // true with BudgetNotMet true gives "over budget". Kind prints as the enum member
            // name.
            doc.Tables.Add(new SummaryTable
            {
                Title = "Circuits",
                Columns = new[] { "Circuit", "Kind", "Inverter", "Strings", "Length ft", "Current A",
                    "Voltage V", "Gauge", "Ampacity A", "Vdrop %", "Result" },
                Rows = r.Circuits.Select(c => new[]
                {
                    Text(c.Circuit), c.Kind.ToString(), N(c.InverterNumber, "0"),
                    N(c.StringCount, "0"), N(c.LengthFt, "N0"), N(c.ContinuousCurrentA),
                    N(c.SystemVoltageV),
                    c.GaugeLabel == null ? "not computed yet" : (c.ParallelRuns > 1 ? c.ParallelRuns + "x " : "") + c.GaugeLabel,
                    N(c.DeratedAmpacityA), N(c.VdropPct, "0.00"),
                    c.ChangedSinceSizing ? "changed since sizing; run Homeruns"
                        : (c.Success == null ? "not sized this session"
                        : (c.Success == false ? "failed: " + c.FailureReason
                        : (c.BudgetNotMet ? "over budget" : "OK")))
                }).ToList()
            });
            // Kind and GaugeLabel are already strings and are copied unformatted. Only the counts
            // and lengths go through N.
            doc.Tables.Add(new SummaryTable
            {
                Title = "Conductor BOM",
                Columns = new[] { "Kind", "Gauge", "Runs", "Run ft", "Conductor ft" },
                Rows = r.Bom.Select(b => new[] { b.Kind, b.GaugeLabel, N(b.Runs, "0"),
                    N(b.RunFt, "N0"), N(b.ConductorFt, "N0") }).ToList()
            });
            return doc;
        }

        // The whole document as plain text with tab-separated tables so the user can paste it
        // into a spreadsheet or a letter.
        public static string ToPlainText(SummaryDocument d)
        {
            // Sections and Tables are not checked. Render always sets both, but a document built
            // elsewhere must set them too.
            if (d == null) throw new ArgumentNullException("d");
            StringBuilder b = new StringBuilder();
            b.AppendLine(d.Title);
            b.AppendLine(d.Subtitle);
            foreach (SummarySection s in d.Sections)
            {
                // A blank line before each heading keeps the sections apart when pasted.
                b.AppendLine();
                b.AppendLine(s.Heading);
                foreach (SummaryLine l in s.Lines)
                {
                    b.AppendLine(l.Label + ": " + l.Value);
                    // The reference goes on its own line, indented two spaces, and only when it is
                    // non-empty. Lines built by Line() never set NecRef, so in a rendered document
                    // only Checks lines can carry one.
                    if (!string.IsNullOrEmpty(l.NecRef)) b.AppendLine("  " + l.NecRef);
                }
            }
            foreach (SummaryTable t in d.Tables)
            {
                b.AppendLine();
                b.AppendLine(t.Title);
                // One header row and then one row per entry, each joined with tabs, so a
                // spreadsheet paste splits the cells into columns.
                b.AppendLine(string.Join("\t", t.Columns));
                foreach (string[] row in t.Rows) b.AppendLine(string.Join("\t", row));
            }
            return b.ToString();
        }
    }

    // ---------------------------------------------------------------------
    // Inputs: the model the surface fills in.
    // ---------------------------------------------------------------------
    public sealed class SummaryCircuit
    {
        public string Handle { get; set; }
        public bool ChangedSinceSizing { get; set; }
        public SummaryCircuitKind Kind { get; set; }
        public string Circuit { get; set; }
        public int? InverterNumber { get; set; }
        public int StringCount { get; set; }
        public double LengthFt { get; set; }
        public double? ContinuousCurrentA { get; set; }
        public double? SystemVoltageV { get; set; }
        public string GaugeLabel { get; set; }
        public double? DeratedAmpacityA { get; set; }
        public double? VdropPct { get; set; }
        /// <summary>
        /// This is a three-way flag. Null shows "not sized this session", false shows "failed: "
        /// plus FailureReason, and true hands the result to BudgetNotMet.
        /// </summary>
        public bool? Success { get; set; }
        public bool BudgetNotMet { get; set; }
        public string FailureReason { get; set; }
        /// <summary>
        /// With the default of 1 the gauge cell has no "Nx " prefix. Only values above 1 add it.
        /// </summary>
        public int ParallelRuns { get; set; } = 1;
        public int Phase { get; set; } = 3;
    }

    public sealed class SummaryInverter
    {
        public int Number { get; set; }
        public string Model { get; set; }
        public double? AcKw { get; set; }
        public double? MaxDcVoltageV { get; set; }
        public int? DcInputs { get; set; }
        public bool IsCombiner { get; set; }
    }

    public sealed class SummaryString
    {
        public string Circuit { get; set; }
        public int InverterNumber { get; set; }
        public int PanelCount { get; set; }
    }

    public sealed class ProjectSummaryInput
    {
        public string ProjectName { get; set; }
        public string ModuleName { get; set; }
        public double? ModulePmaxW { get; set; }
        public double? ModuleIscA { get; set; }
        public string IscSource { get; set; }
        public double? ModuleImpA { get; set; }
        public double? ModuleVmpV { get; set; }
        public double? ModuleVocV { get; set; }
        public double? VocTempCoeffPctPerC { get; set; }
        public double? DesignMinTempC { get; set; }
        public ISet<string> SyntheticInputs { get; set; }
        public int? PanelsPerStringNominal { get; set; }
        public int? GroupedModuleCount { get; set; }
        public double? VdBudgetPct { get; set; }
        public string ConductorMaterial { get; set; }
        public bool? ConservativeVoltageBasis { get; set; }
        public bool SizingFromThisSession { get; set; }
        public int CircuitsRemovedSinceSizing { get; set; }
        public bool SizingBasisStale { get; set; }
        public string SizedModuleName { get; set; }
        public List<SummaryString> Strings { get; set; }
        public List<SummaryInverter> Inverters { get; set; }
        public List<SummaryCircuit> Circuits { get; set; }
    }

    /// <summary>
    /// The nullable counts and kW values pass through N, while the non-nullable lengths and circuit
    /// counts always carry a number into their System lines.
    /// </summary>
    public sealed class SummaryTotals
    {
        public int? ModuleCount { get; set; }
        public int? GroupedModuleCount { get; set; }
        public double? DcKw { get; set; }
        public int? StringCount { get; set; }
        public int InverterCount { get; set; }
        public int CombinerCount { get; set; }
        public double? AcKw { get; set; }
        public double? DcAcRatio { get; set; }
        public double HomerunFt { get; set; }
        public double DcFeederFt { get; set; }
        public double AcFeederFt { get; set; }
        public double CableFt { get; set; }
        public double ConductorFt { get; set; }
        /// <summary>
        /// Render shows this only as a note on the Conductor ft line, and only when it is above
        /// zero.
        /// </summary>
        public double UnknownKindRunFt { get; set; }
        public int CircuitsSized { get; set; }
        public int CircuitsOverBudget { get; set; }
        public int CircuitsFailed { get; set; }
        public int CircuitsUnknown { get; set; }
    }

    /// <summary>
    /// One row of the Inverters table. Its properties map to the columns in declaration order.
    /// </summary>
    public sealed class InverterRollup
    {
        public int Number { get; set; }
        public string Model { get; set; }
        public int Strings { get; set; }
        public double? DcKw { get; set; }
        public double? AcKw { get; set; }
        public double? DcAcRatio { get; set; }
        public string BandStatus { get; set; }
        public double? WorstVdropPct { get; set; }
        public int? DcInputs { get; set; }
        public double? FillPct { get; set; }
    }

    /// <summary>
    /// Feeds the last four System lines. Render dereferences it without a check, so it must not be
    /// null.
    /// </summary>
    public sealed class SummaryFill
    {
        public int? MinStrings { get; set; }
        public double? AvgStrings { get; set; }
        public int? MaxStrings { get; set; }
        public int UnderFilledCount { get; set; }
    }

    /// <summary>
    /// One row of the Conductor BOM table. Render writes Kind before GaugeLabel, the reverse of
    /// their declaration order here.
    /// </summary>
    public sealed class GaugeBomRow
    {
        public string GaugeLabel { get; set; }
        public string Kind { get; set; }
        public int Runs { get; set; }
        public double RunFt { get; set; }
        public double? ConductorFt { get; set; }
    }

    /// <summary>
    /// Status and Detail end up joined in one value. NecRef stays separate and prints on its own
    /// indented line.
    /// </summary>
    public sealed class SummaryCheck
    {
        public string Name { get; set; }
        public string Status { get; set; }
        public string Detail { get; set; }
        public string NecRef { get; set; }
    }

    /// <summary>
    /// Rendered as the label, then the value followed by the source in parentheses.
    /// </summary>
    public sealed class SummaryAssumption
    {
        public string Label { get; set; }
        public string Value { get; set; }
        public string Source { get; set; }
    }

    /// <summary>
    /// Render reads every member of this class, so all of them must be set before it is called.
    /// </summary>
    public sealed class ProjectSummaryResult
    {
        public SummaryTotals Totals { get; set; }
        public List<InverterRollup> Inverters { get; set; }
        public SummaryFill Fill { get; set; }
        public List<GaugeBomRow> Bom { get; set; }
        public List<SummaryCheck> Checks { get; set; }
        public List<SummaryAssumption> Assumptions { get; set; }
        // The per-circuit rows the Circuits table is written from.
        public List<SummaryCircuit> Circuits { get; set; }
    }
}
