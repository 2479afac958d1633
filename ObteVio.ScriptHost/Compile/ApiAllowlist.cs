/*
 * Loads an embedded JSON allowlist once, on first use, and turns it into an ApiPolicy of ordinal
 * string sets naming allowed, denied and capability-gated namespaces, types and members. Load
 * reads the resource bytes and hands them to Parse. Parse strips carriage returns, hashes the
 * result, checks the schema, reads each set, rejects any name that is both allowed and denied, and
 * compares the hash with the expected digest. No failure is thrown to callers: every error becomes
 * a policy whose Error is set.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ObteVio.ScriptHost.Compile;

public static class ApiAllowlist
{
    public const string ReflectionEmit = "System.Reflection.Emit";
    public const string Diagnostics = "System.Diagnostics";
    public const string RuntimeLoader = "System.Runtime.Loader";
    public const string IO = "System.IO";
    public const string Net = "System.Net";
    public const string AppDomain = "System.AppDomain";
    public const string Marshal = "System.Runtime.InteropServices.Marshal";
    public const string DllImport = "System.Runtime.InteropServices.DllImportAttribute";
    public const string Files = "ObteVio.ScriptHost.IToolFiles";
    public const string Http = "ObteVio.ScriptHost.IToolHttp";
    /// <summary>
    /// Expected lowercase hex SHA-256 of the resource after carriage-return bytes are removed; any
    /// edit to the JSON makes Parse return "digest mismatch" until this matches.
    /// </summary>
    internal const string Digest = "dac79c4a780d51b2d6f4f189caf5c14d35ab782de8598c567d51b26c9f3f8c30";
    internal const string ResourceName = "ObteVio.ScriptHost.api-allowlist.v2.json";
    /// <summary>
    /// Lazy runs Load at most once and caches its result, including an Unavailable one, so a failed
    /// load is not retried.
    /// </summary>
    internal static ApiPolicy Policy => policy.Value;

    static ApiPolicy Load()
    {
        try
        {
            using var s = typeof(ApiAllowlist).Assembly.GetManifestResourceStream(ResourceName);
            // GetManifestResourceStream returns null rather than throwing when no resource has
            // this name.
            if (s == null) return ApiPolicy.Unavailable("missing resource");
            using var m = new MemoryStream();
            s.CopyTo(m);
            return ApiPolicy.Parse(m.ToArray());
        }
        catch (Exception e)
        {
            return ApiPolicy.Unavailable("resource load: " + e.Message);
        }
    }

    internal static readonly string[] ToolFacingTypes =
    {
        "ObteVio.ScriptHost.ToolGlobals",
        "ObteVio.ScriptHost.IToolContext",
        "ObteVio.ScriptHost.IToolLog",
        "ObteVio.ScriptHost.IToolFiles",
        "ObteVio.ScriptHost.IToolHttp",
        "ObteVio.ScriptHost.HostApi"
    };

    private static readonly Lazy<ApiPolicy> policy = new Lazy<ApiPolicy>(Load);
}

/// <summary>
/// Error is null only on a successfully parsed policy; an Unavailable policy leaves every set null,
/// so callers must check Error first.
/// </summary>
internal sealed class ApiPolicy
{
    internal string Error { get; private set; }
    internal string Digest { get; private set; }
    internal System.Collections.Generic.HashSet<string> AllowedNamespaces;
    internal System.Collections.Generic.HashSet<string> AllowedTypes;
    internal System.Collections.Generic.HashSet<string> AllowedMembers;
    internal System.Collections.Generic.HashSet<string> IdentityTypes;
    internal System.Collections.Generic.HashSet<string> DeniedNamespaces;
    internal System.Collections.Generic.HashSet<string> DeniedTypes;
    internal System.Collections.Generic.HashSet<string> DeniedMembers;
    internal System.Collections.Generic.HashSet<string> MemberTypes;
    internal System.Collections.Generic.Dictionary<string, string> CapabilityGatedMembers;

    internal static ApiPolicy Unavailable(string reason) => new ApiPolicy { Error = reason };

    internal static ApiPolicy Parse(byte[] bytes)
    {
        try
        {
            if (bytes == null) return Unavailable("missing resource");
            // Dropping byte 13 makes CRLF and LF copies of the file hash and parse the same.
            var content = bytes.Where(b => b != 13).ToArray();
            string digest;
            using (var sha = SHA256.Create())
                digest = BitConverter.ToString(sha.ComputeHash(content)).Replace("-", "").ToLowerInvariant();
            // The throwing UTF-8 decoder turns invalid bytes into an exception, reported as a
            // parse failure.
            var text = new UTF8Encoding(false, true).GetString(content);
            var json = JObject.Parse(text);
            // A missing schema casts to null and so fails this comparison.
            if ((string)json["schema"] != "leaf.tool-api-allowlist.v2") return Unavailable("wrong schema");
            var p = new ApiPolicy
            {
                Digest = digest,
                AllowedNamespaces = ReadSet(json, "allowed_namespaces"),
                AllowedTypes = ReadSet(json, "allowed_types"),
                AllowedMembers = ReadSet(json, "allowed_members"),
                IdentityTypes = ReadSet(json, "identity_types"),
                DeniedNamespaces = ReadSet(json, "denied_namespaces"),
                DeniedTypes = ReadSet(json, "denied_types"),
                DeniedMembers = ReadSet(json, "denied_members"),
                CapabilityGatedMembers = ((JObject)json["capability_gated_members"]).Properties()
                    .ToDictionary(p => p.Name, p => (string)p.Value, StringComparer.Ordinal)
            };
            // The overlap test is exact ordinal equality, so a type allowed by name inside a
            // denied namespace is not caught here.
            var allow = new System.Collections.Generic.HashSet<string>(p.AllowedNamespaces, StringComparer.Ordinal);
            allow.UnionWith(p.AllowedTypes);
            allow.UnionWith(p.AllowedMembers);
            allow.UnionWith(p.IdentityTypes);
            allow.UnionWith(p.CapabilityGatedMembers.Keys);
            if (allow.Overlaps(p.DeniedNamespaces) || allow.Overlaps(p.DeniedTypes) || allow.Overlaps(p.DeniedMembers))
                return Unavailable("allow/deny overlap");
            // The digest is compared only after the content parses and passes the overlap test, so
            // malformed input reports those errors instead.
            if (digest != ApiAllowlist.Digest) return Unavailable("digest mismatch");
            // Owning type for every allowed or capability-gated member:
            // everything up to the last '.', except ctors (`System.T..ctor`) which own `System.T`.
            p.MemberTypes = new System.Collections.Generic.HashSet<string>(
                p.AllowedMembers.Concat(p.CapabilityGatedMembers.Keys)
                    .Select(n => n.Substring(0, n.EndsWith("..ctor", StringComparison.Ordinal) ? n.Length - 6 : n.LastIndexOf('.'))),
                StringComparer.Ordinal);
            return p;
        }
        catch (Exception e)
        {
            return Unavailable("parse failure: " + e.Message);
        }
    }

    private static System.Collections.Generic.HashSet<string> ReadSet(JObject json, string key)
    {
        // A missing or non-array key, or any null, non-string or empty element, throws
        // FormatException, which Parse reports as a parse failure; duplicates collapse silently
        // and matching is case-sensitive.
        var arr = json[key] as JArray ?? throw new FormatException("missing " + key);
        if (arr.Any(v => v.Type != JTokenType.String || string.IsNullOrEmpty((string)v)))
            throw new FormatException("invalid " + key);
        return new System.Collections.Generic.HashSet<string>(arr.Values<string>(), StringComparer.Ordinal);
    }
}
