/*
 * Kinds of drawing action: zooms, layer flash, view save and restore, and Composite.
 */
namespace ObteVio.Demo.V3.Drawing
{
    public enum DrawingActionType
    {
        ZoomToLayer,
        ZoomToEntity,
        FlashLayer,
        ZoomExtents,
        SaveView,
        RestoreView,
        Composite
    }
}
