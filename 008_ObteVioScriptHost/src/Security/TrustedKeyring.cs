using Newtonsoft.Json.Linq;
using Security = System.Security.Cryptography;

namespace ObteVio.ScriptHost.Security {
    public enum KeyScope { FirstParty, TenantAuthored }
    /// <summary>
    /// Bundled copies are preferred over downloaded ones with the same name and version.
    /// </summary>
    public enum EnvelopeSource { Bundled, Downloaded }
}
