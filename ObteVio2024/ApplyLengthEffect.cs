namespace ObteVio
{
    /// <summary>
    /// UI-free core of the panel-length effect.
    /// Reads the length from an int tag, or uses the fallback.
    /// </summary>
    public static class ApplyLengthEffect
    {
        /// <summary>
        /// Any tag that is not a boxed int, including null, gives the fallback.
        /// </summary>
        public static int ResolveLength(object tag, int fallback = 27)
        {
            return tag is int v ? v : fallback;
        }
    }
}
