using System.Collections.Generic;

namespace ObteVio
{
    /// <summary>
    /// One slope exceedance found by <see cref="TrackerSlopeValidator"/>: along one row's axis
    /// (Axial, one segment of it) or between two neighbouring rows (CrossAxis, RowToRowAngle, at
    /// the steepest sampled station). X0/Y0-X1/Y1 are the sampled points in drawing units.
    /// (Written for the build: the validator fills it and no file defines it.)
    /// </summary>
    public class TrackerSlopeViolation
    {
        public TrackerSlopeViolationType Type { get; set; }
        public int RowIndex { get; set; }
        /// <summary>The neighbouring row of a cross-axis or row-to-row violation; -1 for axial.</summary>
        public int OtherRowIndex { get; set; } = -1;
        public int SegmentIndex { get; set; }
        public double StartFraction { get; set; }
        public double EndFraction { get; set; }
        public double SlopePercent { get; set; }
        public double SlopeDegrees { get; set; }
        /// <summary>The limit that was exceeded (percent, or degrees for RowToRowAngle).</summary>
        public double Limit { get; set; }
        public double X0 { get; set; }
        public double Y0 { get; set; }
        public double X1 { get; set; }
        public double Y1 { get; set; }
    }

    /// <summary>The along-axis check of one tracker row. (Written for the build, as above.)</summary>
    public class TrackerSlopeReport
    {
        public TrackerSlopeReport(TrackerRow row)
        {
            Row = row;
        }

        public TrackerRow Row { get; }
        /// <summary>Segments with terrain under both ends.</summary>
        public int AxialSegmentsChecked { get; set; }
        public List<TrackerSlopeViolation> AxialViolations { get; } = new List<TrackerSlopeViolation>();
        /// <summary>Where along the row (0..1) a split is recommended.</summary>
        public List<double> RecommendedSplitFractions { get; } = new List<double>();
        public bool HasViolations => AxialViolations.Count > 0;
    }

    /// <summary>The slope check of a whole array. (Written for the build, as above.)</summary>
    public class TrackerSlopeBatchReport
    {
        public int TrackerCount { get; set; }
        public List<TrackerSlopeReport> RowReports { get; } = new List<TrackerSlopeReport>();
        public int AxialRowsChecked { get; set; }
        public int CrossAxisPairsChecked { get; set; }
        public int RowToRowPairsChecked { get; set; }
        public List<TrackerSlopeViolation> CrossAxisViolations { get; } = new List<TrackerSlopeViolation>();
        public List<TrackerSlopeViolation> RowToRowAngleViolations { get; } = new List<TrackerSlopeViolation>();

        /// <summary>Every axial violation of every row, in row order.</summary>
        public IEnumerable<TrackerSlopeViolation> AxialViolations
        {
            get
            {
                foreach (var r in RowReports)
                    foreach (var v in r.AxialViolations)
                        yield return v;
            }
        }

        public int AxialViolationCount
        {
            get
            {
                int n = 0;
                foreach (var r in RowReports) n += r.AxialViolations.Count;
                return n;
            }
        }

        public int TotalViolationCount => AxialViolationCount + CrossAxisViolations.Count + RowToRowAngleViolations.Count;
    }
}
