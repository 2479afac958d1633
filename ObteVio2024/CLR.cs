namespace ObteVio
{
    /// <summary>
    /// AutoCAD colour indices (ACI) by name. (Written for the build: CombinerAutoCmd draws the
    /// feeder layer and its trunk routes in CLR.Magenta and no file defines it.)
    /// </summary>
    public static class CLR
    {
        /// <summary>ACI 6, the index the other feeder-layer code (L2RoutingCmd, OptiHomerunCmd)
        /// passes for magenta.</summary>
        public const short Magenta = 6;
    }
}
