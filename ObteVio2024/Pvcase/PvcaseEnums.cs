/*
 * Plain unit and category enums for the Pvcase namespace: distance and slope units, grading
 * surface, setback kinds and shading object kinds.
 */
namespace ObteVio.Pvcase
{
    public enum DistanceUnit
    {
        Meters,
        Feet
    }

    public enum GradingSurface
    {
        Existing,
        Proposed
    }

    public enum SetbackKind
    {
        FenceSetback,
        ArraySetback,
        CollectionSetback
    }

    public enum ShadingObjectKind
    {
        Tree,
        Station,
        Fence,
        Vegetation
    }

    public enum SlopeUnit
    {
        Degrees,
        Percent
    }
}
