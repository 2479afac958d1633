namespace ObteVio.Shading
{
    /// <summary>
    /// Read-only query over the ground-surface grid.
    /// </summary>
    public interface ISurfaceGrid
    {
        /// <summary>Grid elevation under (x,y); <c>null</c> off-grid.</summary>
        double? InterpolateZ(double x, double y);
    }
}
