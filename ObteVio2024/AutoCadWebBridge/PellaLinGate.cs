/*
 * Decides which web origins and pages the AutoCAD bridge may talk to. TryPlatformOrigin turns a
 * configured address into a normalized origin and the bridge page URL. The other checks compare
 * incoming pages and message sources against that origin by scheme, host and port, and require the
 * exact bridge path. ShouldBind also requires that a hello has already been seen, so binding
 * depends on that flag being set first.
 */
using System;
using System.Linq;

namespace ObteVio.AutoCadWebBridge
{
    public static class PellaLinGate
    {
        /// <summary>
        /// Hosts that TryPlatformOrigin accepts over HTTPS; the lookup ignores case.
        /// </summary>
        private static readonly string[] PlatformHosts = { "app.solar-platform.example", "platform.solar-platform.example", "platform-staging.solar-platform.example" };
        public static bool IsBridgePagePath(Uri page)
        {
            // Only the path is checked, ordinally and case-sensitively, with or without one
            // trailing slash; query strings such as the host parameter added by TryPlatformOrigin
            // are ignored.
            return page != null
                && page.IsAbsoluteUri
                && (string.Equals(page.AbsolutePath, "/app/leaf-platform", StringComparison.Ordinal)
                    || string.Equals(page.AbsolutePath, "/app/leaf-platform/", StringComparison.Ordinal));
        }

        public static bool IsBridgePage(Uri origin, Uri page)
        {
            return SameOrigin(page, origin) && IsBridgePagePath(page);
        }

        /// <summary>
        /// Both the message's claimed source and the page currently loaded must be the bridge page
        /// on the origin, so either one failing rejects the message.
        /// </summary>
        public static bool IsBridgeMessage(Uri origin, Uri messageSource, Uri currentSource)
        {
            return IsBridgePage(origin, messageSource) && IsBridgePage(origin, currentSource);
        }

        public static bool ShouldBind(Uri origin, Uri page, bool helloSeen)
        {
            return helloSeen && IsBridgePage(origin, page);
        }

        /// <summary>
        /// Port is compared as Uri reports it, so an explicit default port matches an omitted one;
        /// for example, https with port 443 equals https with no port.
        /// </summary>
        public static bool SameOrigin(Uri left, Uri right)
        {
            return left != null && right != null
                && left.IsAbsoluteUri && right.IsAbsoluteUri
                && string.Equals(left.Scheme, right.Scheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(left.Host, right.Host, StringComparison.OrdinalIgnoreCase)
                && left.Port == right.Port;
        }

        public static bool TryPlatformOrigin(
            string configured,
            out Uri origin,
            out Uri page)
        {
            // Empty or whitespace configuration falls back to the production platform address.
            if (string.IsNullOrWhiteSpace(configured))
            {
                configured = "https://platform.solar-platform.example";
            }

            Uri parsed;
            // The staging host passes only when configured as exactly that HTTPS string, with no
            // path, port or trailing slash; any other spelling of it is rejected here, before the
            // general checks.
            if (Uri.TryCreate(configured, UriKind.Absolute, out parsed)
                && parsed.Host.Equals("platform-staging.solar-platform.example", StringComparison.OrdinalIgnoreCase)
                && configured != "https://platform-staging.solar-platform.example")
            {
                origin = null;
                page = null;
                return false;
            }

            // Accepted forms are HTTPS on a listed host, or HTTP or HTTPS on a loopback address;
            // any user info is rejected. For example, plain http on a listed host fails both
            // branches.
            if (!Uri.TryCreate(configured, UriKind.Absolute, out parsed)
                || !string.IsNullOrEmpty(parsed.UserInfo)
                || ((parsed.Scheme != Uri.UriSchemeHttps || !PlatformHosts.Contains(parsed.Host, StringComparer.OrdinalIgnoreCase))
                    && ((parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps) || !parsed.IsLoopback)))
            {
                origin = null;
                page = null;
                return false;
            }

            // Keeps only the scheme, host and port, dropping any path or query from the configured
            // value.
            origin = new Uri(parsed.GetLeftPart(UriPartial.Authority));
            page = new Uri(origin, "/app/leaf-platform?host=autocad");
            return true;
        }
    }
}
