using ObteVio.ScriptHost.Security;

namespace ObteVio.ScriptHost
{
    /// <summary>
    /// The keyring the plug-in pins for the production registry. The publisher's production signing
    /// keys are not part of the sources, so none is pinned here: every package verifies as UnknownKey
    /// until the real public keys are added. Keys made for tests never belong here.
    /// </summary>
    public static class ProductionKeyring
    {
        public static TrustedKeyring Load() => new TrustedKeyring();
    }
}
