using System;
using System.Collections.Generic;
using System.Net.Http;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio
{
    /// <summary>
    /// Feed parse and verified-release decision for the update check. The caller
    /// supplies the actual fetch.
    ///
    /// The feeds are public static assets — no token, no secret.
    ///
    /// Order is Channel first, then the public GitHub release feed fallback.
    /// </summary>
    internal static class UpdateFeed
    {
        /// <summary>
        /// Public static asset; its host must match the "channel" host accepted by AllowedUrl, or
        /// every channel asset URL is dropped.
        /// </summary>
        public const string ChannelFeedUrl =
            "https://downloads.pvplugin.example/plugin/latest.json";

        /// <summary>
        /// GitHub API endpoint; asset download URLs in this feed are accepted only when their host
        /// is exactly github.com.
        /// </summary>
        public const string GitHubFeedUrl =
            "https://api.github.com/repos/example-org/Branch_release/releases/latest";

        /// <summary>Fixed feed handling order: first the channel, then the GitHub fallback.</summary>
        public static IReadOnlyList<string> FeedOrder { get; } =
            Array.AsReadOnly(new[] { ChannelFeedUrl, GitHubFeedUrl });

        /// <summary>Cap on how much of a feed response is read (256 KiB).</summary>
        public const int MaxFeedBytes = 256 * 1024;

        /// <summary>
        /// Parse one feed body into a verified release, or null with <paramref name="error"/>.
        /// Pure: no I/O, no AutoCAD/WinForms.
        ///
        /// Asset URLs are only kept when they come from their channel's own host.
        /// </summary>
        public static ReleaseInfo Parse(string json, string source, out string error)
        {
            error = null;
            try
            {
                // Only these two source names select a host in AllowedUrl; any other value is
                // refused here instead of silently falling into the GitHub host rule.
                if (source != "channel" && source != "github")
                {
                    error = "Unknown feed source.";
                    return null;
                }
                // The cap counts UTF-16 chars, not bytes, so multi-byte text can exceed 256 KiB on
                // the wire and still pass.
                if (string.IsNullOrWhiteSpace(json) || json.Length > MaxFeedBytes)
                {
                    error = "Feed is empty or too large.";
                    return null;
                }

                JToken rootToken = JToken.Parse(json);
                if (!(rootToken is JObject root))
                {
                    error = "Feed must be a JSON object.";
                    return null;
                }

                // GitHub releases are "v"-prefixed; the channel currently is too.
                string tag = StringValue(root["tag_name"]);
                string normalized = tag;
                // Strips one leading v or V only; "v1.2.3" parses as 1.2.3, while "vv1.2" or
                // "release-1.2" fails and rejects the whole feed.
                if (!string.IsNullOrEmpty(tag) && (tag[0] == 'v' || tag[0] == 'V'))
                    normalized = tag.Substring(1);
                // Version.TryParse needs two to four numeric parts, so a tag like "v2" is invalid.
                if (!Version.TryParse(normalized, out Version version))
                {
                    error = "Invalid release tag.";
                    return null;
                }

                JToken assetsToken = root["assets"];
                // A missing assets key is allowed and yields a release with no download URLs; a
                // non-array is rejected.
                if (assetsToken != null && assetsToken.Type != JTokenType.Array)
                {
                    error = "Assets must be an array.";
                    return null;
                }

                string msiUrl = null;
                string workspaceUrl = null;
                string workspaceName = null;
                string msiName = null;
                if (assetsToken is JArray assets)
                {
                    foreach (JToken token in assets)
                    {
                        if (!(token is JObject asset)) continue;
                        string name = StringValue(asset["name"]);
                        if (name == null) continue;
                        string downloadUrl = AllowedUrl(
                            StringValue(asset["browser_download_url"]), source);
                        // Assets off the source's host are skipped, not fatal, so a later matching
                        // asset can still be picked.
                        if (downloadUrl == null) continue;

                        // The first allowed .msi wins; later .msi assets fall through and can
                        // never match the zip rule.
                        if (msiUrl == null && name.EndsWith(".msi",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            msiUrl = downloadUrl;
                            msiName = name;
                            continue;
                        }
                        if (workspaceUrl == null
                            && name.StartsWith("ObteVio-update",
                                StringComparison.OrdinalIgnoreCase)
                            && name.EndsWith(".zip",
                                StringComparison.OrdinalIgnoreCase))
                        {
                            workspaceUrl = downloadUrl;
                            workspaceName = name;
                        }
                    }
                }

                // The feed may declare each installer asset's exact SHA-256 and size.
                AssetDigest msiDigest = null, workspaceDigest = null;
                // The digest block is optional, but once present any malformed part rejects the
                // whole feed rather than shipping unpinned.
                if (root["leaf"] is JToken leafToken)
                {
                    JObject leaf = leafToken as JObject;
                    JToken digestsToken = leaf?["assets"];
                    if (leaf == null
                        || (digestsToken != null && !(digestsToken is JObject))
                        || !TryReadDigest(digestsToken as JObject, msiName, out msiDigest)
                        || !TryReadDigest(digestsToken as JObject, workspaceName, out workspaceDigest))
                    {
                        error = "Invalid asset digest.";
                        return null;
                    }
                }

                return new ReleaseInfo(
                    tag: tag,
                    version: version,
                    name: StringValue(root["name"]) ?? tag,
                    notes: StringValue(root["body"]) ?? "",
                    releasePageUrl: AllowedUrl(StringValue(root["html_url"]), source),
                    msiUrl: msiUrl,
                    updateZipUrl: workspaceUrl,
                    source: source,
                    msiDigest: msiDigest,
                    updateZipDigest: workspaceDigest);
            }
            catch (Exception)
            {
                // Covers JSON syntax errors and any other throw, so Parse never throws to Choose.
                error = "Invalid feed JSON.";
                return null;
            }
        }

        /// <summary>One asset's declared digest out of the feed's <c>leaf.assets</c> object.</summary>
        private static bool TryReadDigest(JObject digests, string name, out AssetDigest digest)
        {
            digest = null;
            // No digest object or no chosen asset means nothing to pin; this is success with a
            // null digest.
            if (digests == null || name == null) return true;
            JToken entryToken = digests[name];
            if (entryToken == null) return true; // undeclared asset: ships unpinned
            // A declared entry that is not an object is a hard failure, unlike an absent one.
            if (!(entryToken is JObject entry)) return false;
            string sha256 = StringValue(entry["sha256"]);
            JToken sizeToken = entry["size"];
            // Size must be a JSON integer in 1..1073741824 (1 GiB); a float like 10.0 or a string
            // "10" is rejected.
            if (!AssetDigest.IsValidSha256(sha256)
                || sizeToken == null || sizeToken.Type != JTokenType.Integer
                // Integers beyond the long range are rejected by the parse, never cast.
                || !long.TryParse(sizeToken.ToString(), out long size)
                || size < 1 || size > 1073741824L)
                return false;
            digest = new AssetDigest(sha256, size);
            return true;
        }

        /// <summary>String token value, or null when the token is missing or not a string.</summary>
        private static string StringValue(JToken token)
        {
            return token == null || token.Type != JTokenType.String ? null : (string)token;
        }

        /// <summary>
        /// A URL is only kept when it is HTTPS on the right channel's own host.
        /// </summary>
        private static string AllowedUrl(string value, string source)
        {
            string expectedHost = source == "channel"
                ? "downloads.pvplugin.example"
                : "github.com";
            if (!Uri.TryCreate(value, UriKind.Absolute, out Uri uri)
                || uri.Scheme != Uri.UriSchemeHttps
                || !string.Equals(uri.Host, expectedHost, StringComparison.OrdinalIgnoreCase)
                || !string.IsNullOrEmpty(uri.UserInfo))
                return null;
            return value;
        }

        /// <summary>
        /// Walk the feed order: Channel first, then GitHub. <paramref name="fetch"/>
        /// returns the fetch result for a URL.
        /// The first feed that yields a verified release wins.
        /// </summary>
        /// <param name="diagnostics">The per-source failure reasons.</param>
        public static ReleaseInfo Choose(Func<string, FeedFetchResult> fetch,
                                         out string diagnostics)
        {
            var reasons = new List<string>();
            for (int i = 0; i < FeedOrder.Count; i++)
            {
                string url = FeedOrder[i];
                // Source is derived from position, so FeedOrder must keep the channel URL at index
                // 0.
                string source = i == 0 ? "channel" : "github";
                try
                {
                    // A null fetch delegate yields a null result and is logged as "No fetch
                    // result." for each feed.
                    FeedFetchResult result = fetch?.Invoke(url);
                    if (result != null && result.Ok)
                    {
                        ReleaseInfo release = Parse(result.Body, source, out string error);
                        if (release != null)
                        {
                            // Diagnostics keep earlier feeds' failures even on success, e.g. a
                            // channel error before a GitHub win.
                            diagnostics = string.Join("\n", reasons);
                            return release;
                        }
                        reasons.Add($"{source}: {OneLine(error)}");
                        continue;
                    }
                    string failure = result != null
                        ? (result.Error ?? $"HTTP {result.StatusCode}")
                        : "No fetch result.";
                    reasons.Add($"{source}: {OneLine(failure)}");
                }
                catch (Exception ex)
                {
                    // A throwing fetch is recorded and the loop moves on to the next feed.
                    reasons.Add($"{source}: {OneLine(ex.Message)}");
                }
            }

            diagnostics = string.Join("\n", reasons);
            return null;
        }

        /// <summary>Collapse a message to one short line.</summary>
        private static string OneLine(string value)
        {
            string line = (value ?? "Fetch failed.")
                .Replace('\r', ' ').Replace('\n', ' ');
            // Capped at 200 chars so one noisy error cannot swamp the joined diagnostics.
            return line.Length <= 200 ? line : line.Substring(0, 200);
        }
    }
}
