#nullable disable
namespace ObteVio.CableSizing
{
    /// <summary>
    /// What one feeder resolves to once NEC sizing has run on it.
    /// </summary>
    public sealed class CableSizingPick
    {
        /// <summary>False when the sizing could not be satisfied.</summary>
        public bool Success { get; set; }

        /// <summary>Final design gauge, e.g. "#10 Al" or "1/0 Al".</summary>
        public string GaugeLabel { get; set; }

        /// <summary>Ampacity at the run's conditions of use (after derating).</summary>
        public double DeratedAmpacity { get; set; }

        /// <summary>Voltage drop in percent.</summary>
        public double VdropPct { get; set; }

        /// <summary>1 = single wire; &gt;1 = parallel runs.</summary>
        public int ParallelRuns { get; set; }

        public double ContinuousCurrentA { get; set; }
        public double VoltageV { get; set; }
        public double LengthFt { get; set; }

        /// <summary>Why success=false, when it is false.</summary>
        public string FailureReason { get; set; }

        /// <summary>One-line description of the sizing.</summary>
        public string Note { get; set; }

        /// <summary>The conduit pick behind GaugeLabel.</summary>
        public ConduitSizingResult Conduit { get; set; }

        /// <summary>The overcurrent protection pick for this conductor.</summary>
        public OcpdSizingResult Ocpd { get; set; }
    }

    /// <summary>
    /// One LEAF homerun/feeder polyline, reduced to just the fields the cable sizing needs.
    /// </summary>
    public sealed class HomerunCableInput
    {
        public string PolylineHandle { get; set; }

        /// <summary>Circuit designation for display only, e.g. "String circuit 17".</summary>
        public string Circuit { get; set; }

        public double LengthFt { get; set; }
        public double ContinuousCurrentA { get; set; }
        public double SystemVoltageV { get; set; }
        public int StringCount { get; set; }
        public int L1Number { get; set; }

        /// <summary>
        /// This wire's voltage-drop budget in percent; null = derive it from the feeder kind.
        /// </summary>
        public double? VdBudgetPercent { get; set; }

        /// <summary>True for an AC feeder.</summary>
        public bool IsAcFeeder { get; set; }

        /// <summary>Number of phases of the circuit. Default 3.</summary>
        public int Phase { get; set; } = 3;

        /// <summary>AC power factor. Default 0.95.</summary>
        public double PowerFactor { get; set; } = 0.95;
    }

    /// <summary>
    /// One sized cable, joined back to its polyline.
    /// </summary>
    public sealed class CableSizingReportRow
    {
        public string PolylineHandle { get; set; }
        public string Circuit { get; set; }
        public double LengthFt { get; set; }
        public double ContinuousCurrentA { get; set; }
        public double SystemVoltageV { get; set; }
        public CableSizingPick Pick { get; set; }
        public bool BudgetNotMet { get; set; }
    }

    /// <summary>
    /// Aggregate result of sizing a set of cables.
    /// </summary>
    public sealed class CableSizingReport
    {
        public System.Collections.Generic.List<CableSizingReportRow> Rows { get; set; } = new System.Collections.Generic.List<CableSizingReportRow>();

        public int FailureCount { get; set; }
        public int OverBudgetCount { get; set; }

        /// <summary>One-line summary, e.g. "12 ok, 2 over Vdrop budget, 0 failed (of 14 cable(s))".</summary>
        public string OneLine
        {
            get
            {
                int total = Rows.Count;
                // Assumes failed and over-budget rows are counted separately; a row counted in
                // both would make ok too low.
                int ok = total - FailureCount - OverBudgetCount;
                return ok + " ok, " + OverBudgetCount + " over Vdrop budget, " + FailureCount + " failed (of " + total + " cable(s))";
            }
        }

        /// <summary>Multi-line breakdown, one line per sized cable.</summary>
        public string ToDetail()
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < Rows.Count; i++)
            {
                CableSizingReportRow row = Rows[i];
                // Rows without a pick produce no line, so the line count can be less than
                // Rows.Count.
                if (row.Pick != null)
                    sb.AppendLine("  " + (string.IsNullOrEmpty(row.Circuit) ? row.PolylineHandle : row.Circuit) + "  " + row.Pick.Note);
            }
            return sb.ToString();
        }
    }
}
