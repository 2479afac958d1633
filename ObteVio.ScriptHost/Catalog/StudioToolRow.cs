using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ObteVio.ScriptHost.Catalog
{
    /// <summary>One line of the Studio Tools list.</summary>
    public sealed class StudioToolRow
    {
        public StudioToolRow(string name, string version, string packageDigest, string source, IReadOnlyList<string> capabilities, string decision, bool runnable)
        {
            Name = name; Version = version; PackageDigest = packageDigest; Source = source;
            Capabilities = (capabilities ?? Array.Empty<string>()).ToArray(); Decision = decision; Runnable = runnable;
        }
        public string Name { get; }
        public string Version { get; }
        public string PackageDigest { get; }
        public string Source { get; }
        public IReadOnlyList<string> Capabilities { get; }
        /// <summary>The catalog decision code, e.g. "accept" or "unentitled".</summary>
        public string Decision { get; }
        public bool Runnable { get; }
        public string CapabilitiesText => Capabilities.Count == 0 ? "none" : string.Join(", ", Capabilities);
        /// <summary>"ready" for a runnable tool; otherwise the decision code with spaces, e.g. "not run: unentitled".</summary>
        public string StatusText => Runnable ? "ready" : Decision == "accept" ? "older version" : "not run: " + (Decision ?? "").Replace('_', ' ');
        /// <summary>The run_tool payload for this row with empty args (name, version, packageDigest, args).</summary>
        public JObject RunPayload() => new JObject { ["name"] = Name, ["version"] = Version, ["packageDigest"] = PackageDigest, ["args"] = new JObject() };
    }
}
