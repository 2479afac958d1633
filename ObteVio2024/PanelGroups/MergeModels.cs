using System.Collections.Generic;

namespace ObteVio.PanelGroups
{
    /// <summary>
    /// Plain data describing a panel group considered for merging.
    /// </summary>
    public sealed class MergeCandidate
    {
        public string Id;
        public string ZoneId;
        public int Count;
        public int StringLen;

        /// <summary>One outline (XY ring) per panel footprint of the candidate.</summary>
        public IReadOnlyList<IReadOnlyList<(double X, double Y)>> Outlines;

        /// <summary>False when the stored zone no longer resolves.</summary>
        public bool ZoneResolved = true;
    }

    /// <summary>
    /// This records one merge of an absorbed group into a survivor group within a zone.
    /// </summary>
    public sealed class MergeStep
    {
        public string SurvivorId;
        public string AbsorbedId;
        public string ZoneId;
        public double Gap;
        public int CombinedCount;
        public bool ExactMultiple;
        public int StringLen;
    }
}
