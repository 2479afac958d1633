namespace ObteVio
{
    /// <summary>
    /// Whether a span along a row lays module cells, a connector gap or a motor.
    /// </summary>
    public enum PackSegmentKind
    {
        /// <summary>One or more abutted module cells.</summary>
        Modules = 0,

        /// <summary>Connector gap between two strings.</summary>
        JointGap = 1,

        /// <summary>Motor drop.</summary>
        Motor = 2,
    }
}
