/*
 * Possible outcomes when classifying a sign-in callback, from ignoring it to proceeding.
 */
namespace ObteVio.Auth
{
    public enum Auth0CallbackDecision
    {
        Ignore = 0,
        ProviderError = 1,
        MissingCode = 2,
        Proceed = 3,
    }
}
