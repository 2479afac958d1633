/*
 * Signed-out users get an inactive seat with a null tier; signed-in users get "self_hosted" with
 * an active subscription, else "studio_free".
 */
using ObteVio.ScriptHost.Catalog;

namespace ObteVio.ScriptHostPlugin
{
    public sealed class PluginSeatProvider : ISeatProvider
    {
        public SeatState Current()
        {
            bool signedIn = Auth0Service.IsAuthenticated;
            return new SeatState
            {
                Active = signedIn,
                Tier = !signedIn ? null
                    : Auth0Service.HasActiveSubscription ? "self_hosted"
                    : "studio_free"
            };
        }
    }
}
