/*
 * Holds the immutable outcome of one tool run and checks it on construction. The JSON result is
 * deep-cloned when stored and again on every read, so neither the caller's token nor a reader can
 * change it. ToJson builds the result object, and ToReceiptJson adds the package digest and
 * decision code.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio.ScriptHost;

public sealed class ToolResult
{
    public string Tool { get; }
    public string Version { get; }
    public int Generation { get; }
    public string PackageDigest { get; }
    public ToolDecision Decision { get; }
    public bool Ok { get; }
    private readonly JToken result;

    public JToken Result
    {
        get { return result?.DeepClone(); }
    }

    public string Error { get; }
    public long TimingMs { get; }

    public ToolResult(string tool, string version, string packageDigest, int generation, ToolDecision decision, bool ok, JToken result, string error, long timingMs)
    {
        if (generation < 1) { throw new ArgumentOutOfRangeException(nameof(generation), generation, "Generation must be at least 1."); }
        // Example: Accept with a null error needs ok true, Accept with an error needs ok false,
        // and any other decision needs ok false.
        if (ok != (decision == ToolDecision.Accept && error == null)) { throw new ArgumentException("Ok must match an accept decision with no error.", nameof(ok)); }
        Tool = tool; Version = version; Generation = generation; PackageDigest = packageDigest; Decision = decision; Ok = ok;
        this.result = result?.DeepClone(); Error = error; TimingMs = timingMs;
    }

    public JObject ToJson()
    {
        var json = new JObject { ["ok"] = Ok, ["tool"] = Tool, ["version"] = Version, ["generation"] = Generation };
        // A null result is written as explicit JSON null, so the key is always present.
        json["result"] = Result ?? JValue.CreateNull();
        // When Error is null, the message falls back to the decision code, so a failure object
        // always has both fields.
        json["error"] = Ok ? JValue.CreateNull() : new JObject { ["code"] = ToolDecisions.Code(Decision), ["message"] = Error ?? ToolDecisions.Code(Decision) };
        json["timing_ms"] = TimingMs;
        return json;
    }

    public JObject ToReceiptJson()
    {
        // Built from ToJson, so a receipt holds every result field plus the digest and decision.
        var json = ToJson();
        json["package_digest"] = PackageDigest;
        json["decision"] = ToolDecisions.Code(Decision);
        return json;
    }
}
