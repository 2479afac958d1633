/*
 * Terrain for shading: elevation at x, y, possibly null, and a step size.
 */
namespace ObteVio.Shading
{
    internal interface IShadeTerrain
    {
        double? ZAt(double x, double y);
        double NormalStep();
    }
}
