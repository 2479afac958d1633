using System;

namespace ObteVio {
    /// <summary>
    /// Shared policy for values copied from CSV/ingest data into hyperlinks or
    /// launched with UseShellExecute.
    /// </summary>
    public static class ExternalLinkPolicy {
        /// <summary>
        /// Long enough for ordinary manufacturer URLs and query strings without
        /// allowing an unbounded clipboard/CSV value.
        /// </summary>
        public const int MaxUrlLength = 2048;

        /// <summary>
        /// Accepts only a bounded absolute http/https URI and returns the parser's
        /// normalized representation. Authority userinfo is rejected as well because
        /// it can disguise the destination and credentials are not valid catalog data.
        /// </summary>
        public static bool TryGetLaunchableHttpUrl(string candidate, out string launchUrl) {
            launchUrl = null;
            if (string.IsNullOrWhiteSpace(candidate)) return false;

            string trimmed = candidate.Trim();
            // The length is checked after trimming, so surrounding whitespace does not count
            // toward the 2048-character limit.
            if (trimmed.Length > MaxUrlLength) return false;
            foreach (char character in trimmed) {
                // Rejects control characters and DEL, which could split or hide parts of the link
                // when it is launched.
                if (character < ' ' || character == (char)127) return false;
            }
            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)) return false;
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp,
                    StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(uri.Scheme, Uri.UriSchemeHttps,
                    StringComparison.OrdinalIgnoreCase))
                return false;
            if (string.IsNullOrEmpty(uri.Host)) return false;
            if (!string.IsNullOrEmpty(uri.UserInfo)) return false;

            // The parser's absolute form is returned rather than the raw input, so what is
            // launched is exactly what was checked.
            launchUrl = uri.AbsoluteUri;
            return true;
        }
    }
}
