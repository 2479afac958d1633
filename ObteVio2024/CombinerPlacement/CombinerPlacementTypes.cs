/*
 * Options for combiner placement: which kind of alley is used, how a row end is chosen, and which
 * rule produced a snapped position.
 */
namespace ObteVio.CombinerPlacement
{
    public enum AlleyKind
    {
        InnerRow,
        InterGroup,
        TrackerRow,
    }

    public enum EndPolicy
    {
        NearestInverter,
        Alternating,
        TrenchAdjacent,
    }

    public enum SnapSource
    {
        Centroid,
        RowEndNearestInverter,
        RowEndAlternating,
        AlleyMidpoint,
        TrenchPoint,
        RoadSideRowEnd,
        RowEndBeforeString,
    }
}
