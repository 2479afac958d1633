namespace ObteVio
{
    /// <summary>
    /// Render-only design state: the colour index cursor used when drawing
    /// block references.
    /// </summary>
    public interface IDesignState
    {
        /// <summary>Read or write the render colour cursor.</summary>
        int CurrentColorIndex { get; set; }
    }

    /// <summary>
    /// Null-object for headless execution: holds the colour cursor in memory,
    /// starting at 1.
    /// </summary>
    public sealed class NullDesignState : IDesignState
    {
        /// <summary>
        /// Colour indexing starts at 1, not 0.
        /// </summary>
        public int CurrentColorIndex { get; set; } = 1;
    }
}
