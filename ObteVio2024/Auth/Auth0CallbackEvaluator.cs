using System;
using System.Text;

namespace ObteVio.Auth
{
    /// <summary>
    /// PURE decision procedure for an Auth0 PKCE loopback callback. Any
    /// process on the developer's machine can race the redirect to the loopback
    /// port; a forged request with a junk state, or an Auth0 error redirect,
    /// must NOT consume the flow capability or tear down the listener - only a
    /// SATISFYING callback may.
    /// </summary>
    public static class Auth0CallbackEvaluator
    {
        /// <summary>
        /// Classify an incoming loopback callback.
        /// <list type="bullet">
        /// <item><description><see cref="Auth0CallbackDecision.Ignore"/> when the
        /// state does not match in-progress flow state (stray/forged): the
        /// listener must stay alive.</description></item>
        /// <item><description><see cref="Auth0CallbackDecision.ProviderError"/>
        /// when the state matches but Auth0 returned error=access_denied etc.:
        /// still fatal.</description></item>
        /// <item><description><see cref="Auth0CallbackDecision.MissingCode"/> for
        /// a matching state with no code.</description></item>
        /// <item><description><see cref="Auth0CallbackDecision.Proceed"/> only for
        /// a matching state AND a usable authorization code.</description></item>
        /// </list>
        /// </summary>
        public static Auth0CallbackDecision Evaluate(
            string expectedState, string returnedState, string code, string error)
        {
            // A mismatched or absent state is checked first so that an error or code carried by a
            // forged request is never acted on.
            if (!FixedTimeEquals(expectedState, returnedState))
            {
                return Auth0CallbackDecision.Ignore;
            }

            // Any error text, even when a code is also present, ends the flow as a provider error.
            if (!string.IsNullOrEmpty(error))
            {
                return Auth0CallbackDecision.ProviderError;
            }

            return string.IsNullOrEmpty(code)
                ? Auth0CallbackDecision.MissingCode
                : Auth0CallbackDecision.Proceed;
        }

        /// <summary>
        /// Constant-time equality. Returns false when either value is empty - an
        /// empty returned state can never satisfy an expected state, so a state-less
        /// request is always Ignored. Byte-wise XOR fold defeats timing attacks
        /// against the loopback state (a local threat, but cheap to defend).
        /// </summary>
        public static bool FixedTimeEquals(string a, string b)
        {
            // Null or empty on either side never matches, so an unset expected state can never be
            // satisfied by an empty returned one.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
            {
                return false;
            }

            byte[] aBytes = Encoding.UTF8.GetBytes(a);
            byte[] bBytes = Encoding.UTF8.GetBytes(b);

            // A length difference is folded into the result rather than returning early, and the
            // loop runs to the longer length, so the time taken does not show where the first
            // differing byte is.
            int diff = aBytes.Length ^ bBytes.Length;
            int len = Math.Max(aBytes.Length, bBytes.Length);
            for (int i = 0; i < len; i++)
            {
                // Missing bytes of the shorter value compare as zero; the length term above still
                // keeps a prefix from matching.
                byte x = i < aBytes.Length ? aBytes[i] : (byte)0;
                byte y = i < bBytes.Length ? bBytes[i] : (byte)0;
                diff |= x ^ y;
            }

            return diff == 0;
        }
    }
}
