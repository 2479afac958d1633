using ObteVio.CombinerPlacement;

namespace ObteVio
{
    public partial class CombinerAutoCmd
    {
        /// <summary>
        /// True when the combiner carries a trunk route of at least two points, the ones
        /// DrawCloudTrunkRoutePreviews draws; it skips every other combiner.
        /// </summary>
        private static bool WillDrawCloudTrunkRoute(PlacedCombiner combiner)
        {
            return combiner?.TrunkRoutePoints != null && combiner.TrunkRoutePoints.Count >= 2;
        }
    }
}
