namespace ObteVio
{
    /// <summary>
    /// Cell codes of a panel matrix (MatrixJson rows): a cell holding a module has Code 1, the
    /// value the solver, the stringers and the matrix builders test for.
    /// </summary>
    public enum MatrixValues
    {
        Panel = 1,
    }
}
