using System.Collections.Generic;

namespace ObteVio.ProjectSummaryLive
{
    /// <summary>
    /// One key/value line of a summary section.
    /// </summary>
    public sealed class SummaryLine
    {
        public string Label { get; set; }
        public string Value { get; set; }
        /// <summary>NEC citation column.</summary>
        public string NecRef { get; set; }
    }

    /// <summary>One summary section: a heading plus optional key/value lines.</summary>
    public sealed class SummarySection
    {
        public string Heading { get; set; }
        /// <summary>
        /// May be empty for a heading-only section.
        /// </summary>
        public List<SummaryLine> Lines { get; set; }
    }

    /// <summary>A titled multi-column table.</summary>
    public sealed class SummaryTable
    {
        public string Title { get; set; }
        public string[] Columns { get; set; }
        /// <summary>
        /// Each row is expected to align with Columns by position.
        /// </summary>
        public List<string[]> Rows { get; set; }
    }

    /// <summary>A whole summary document: title, subtitle, sections and tables.</summary>
    public sealed class SummaryDocument
    {
        /// <summary>Report title.</summary>
        public string Title { get; set; }
        /// <summary>Source notes.</summary>
        public string Subtitle { get; set; }
        public List<SummarySection> Sections { get; set; }
        /// <summary>Tables in render order.</summary>
        public List<SummaryTable> Tables { get; set; }
    }
}
