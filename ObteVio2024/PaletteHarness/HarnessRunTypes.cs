using System.Collections.Generic;

namespace ObteVio.PaletteHarness
{
    // Written for the build: the run-report and solve-intent records the palette harness reads
    // (HandoffAdvisor, HarnessEndpointPlanner, HarnessSnapshotBuilder, ProjectSummaryReport) and
    // that no file defines. Members are the ones those callers read.

    /// <summary>What the solver means to do with each panel group at the chosen string length.</summary>
    public sealed class SolveIntent
    {
        public List<GroupSolveIntent> Groups { get; set; } = new List<GroupSolveIntent>();
        /// <summary>Panels left unstrung across all groups.</summary>
        public int TotalLeftoverPanels { get; set; }
        /// <summary>Groups that cannot be split into strings of the two lengths.</summary>
        public int InfeasibleGroups { get; set; }
    }

    /// <summary>One group's split: FirstStringQty strings of FirstStringLength panels and
    /// SecondStringQty strings of SecondStringLength panels.</summary>
    public sealed class GroupSolveIntent
    {
        public string GroupBlockHandle { get; set; }
        public int FirstStringLength { get; set; }
        public int FirstStringQty { get; set; }
        public int SecondStringLength { get; set; }
        public int SecondStringQty { get; set; }
        public int TotalStringsInGroup => FirstStringQty + SecondStringQty;
    }

    /// <summary>The solve intent at each swept string length.</summary>
    public sealed class StringLengthSweepResult
    {
        public List<StringLengthCandidate> Candidates { get; set; } = new List<StringLengthCandidate>();
    }

    public sealed class StringLengthCandidate
    {
        public int Length { get; set; }
        public int TotalStrings { get; set; }
        public int TotalLeftoverPanels { get; set; }
        public int InfeasibleGroups { get; set; }
        /// <summary>Every group splits with nothing left over.</summary>
        public bool CleanlyDivisible => TotalLeftoverPanels == 0 && InfeasibleGroups == 0;
    }

    /// <summary>The record of one harness run: per-step results, totals, notes and cable rows.</summary>
    public sealed class RunReport
    {
        public List<StepResult> Steps { get; set; } = new List<StepResult>();
        public AggregateMetrics Aggregate { get; set; }
        public List<EngineerNote> EngineerNotes { get; set; } = new List<EngineerNote>();
        public List<CableSizeRow> CableSizingResults { get; set; } = new List<CableSizeRow>();
    }

    public sealed class StepResult
    {
        public List<EngineerNote> Notes { get; set; } = new List<EngineerNote>();
    }

    public sealed class EngineerNote
    {
        public NoteSeverity Severity { get; set; }
    }

    public sealed class AggregateMetrics
    {
        public int PanelsInput { get; set; }
        public int PanelsAssignedToGroups { get; set; }
        public int StringsCreated { get; set; }
        public double ModuleWatts { get; set; }
        public int SolverStringLength { get; set; }
        public int InvertersPlaced { get; set; }
        public double TotalTrunkLength { get; set; }
        public double TotalBranchLength { get; set; }
        public double TotalDcKwp { get; set; }
        public double TotalAcKw { get; set; }
        public double DcAcRatio { get; set; }
    }
}
