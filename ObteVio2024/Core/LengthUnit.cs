namespace ObteVio.Core
{
    /// <summary>
    /// Length unit for a designer number field.
    /// </summary>
    public enum LengthUnit
    {
        Meters,
        Feet,
    }
}
