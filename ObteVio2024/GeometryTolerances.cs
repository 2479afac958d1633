using Autodesk.AutoCAD.Geometry;

namespace ObteVio
{
    /// <summary>
    /// Standard geometry tolerances for branch circuit routing.
    /// </summary>
    public static class GeometryTolerances
    {
        /// <summary>
        /// Points closer than 0.01 drawing units count as equal in Tolerance-based comparisons.
        /// </summary>
        public static readonly Tolerance Precision = new Tolerance(0.01, 0.01);
    }
}
