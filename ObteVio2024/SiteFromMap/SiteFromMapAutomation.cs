using System;
using System.Globalization;

namespace ObteVio.SiteFromMap
{
    /// <summary>
    /// Pure decision logic for unattended site runs, switched on by the
    /// <c>BRANCH_AUTOMATION=1</c> environment variable.
    ///
    /// <para><see cref="ResolveSpan"/> decides the grid span. Precedence: a valid explicit
    /// <see cref="SpanOverrideEnvVar"/> value &gt; the span derived from the module layer's
    /// extents &gt; <see cref="DefaultSpanMeters"/> 5000.</para>
    /// </summary>
    public static class SiteFromMapAutomation
    {
        public const string AutomationEnvVar = "BRANCH_AUTOMATION";
        public const string SpanOverrideEnvVar = "BRANCH_SITEFROMMAP_SPAN_M";

        /// <summary>Fallback grid span when neither an override nor a module layer span is usable.</summary>
        public const int DefaultSpanMeters = 5000;

        /// <summary>Layer name prefix and layer name that count as module geometry.</summary>
        public const string PvcaseModuleLayerPrefix = "PVcase PV Modules";
        public const string LeafTrackersLayer = "LEAF-TRACKERS";

        /// <summary>Largest span accepted from an override or the module layer extents.</summary>
        public const int MaxSaneSpanMeters = 100_000;

        public static bool IsEnabled()
        {
            // The process environment is read on each call; nothing is cached.
            return IsEnabled(Environment.GetEnvironmentVariable);
        }

        /// <summary>Testable overload taking the environment lookup.</summary>
        public static bool IsEnabled(Func<string, string>? getEnvironmentVariable)
        {
            if (getEnvironmentVariable == null)
                return false;

            // Only the exact string "1" enables automation; "true", " 1" and "01" all leave it
            // off.
            return string.Equals(
                getEnvironmentVariable(AutomationEnvVar),
                "1",
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Strict parse of the span override. <c>true</c> means "use this; do not derive".
        /// </summary>
        /// <remarks>
        /// Accepts finite values above zero and up to <see cref="MaxSaneSpanMeters"/>.
        /// </remarks>
        public static bool TryParseSpanOverride(string raw, out int spanMeters)
        {
            spanMeters = 0;
            // A null, empty or whitespace override means no override, and the caller goes on to
            // the derived span.
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            // The invariant culture means "4999.5" is read the same way on every locale; a
            // thousands separator makes the parse fail.
            if (!double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
                return false;

            if (!IsUsableSpan(parsed))
                return false;

            // Ceiling keeps a 4999.5 m request from shrinking below itself.
            spanMeters = (int)Math.Ceiling(parsed);
            return true;
        }

        public static SpanResolution ResolveSpan(string? overrideRaw, double derivedModuleSpanMeters)
        {
            if (TryParseSpanOverride(overrideRaw, out int overrideMeters))
                return new SpanResolution(overrideMeters, SpanSource.ExplicitOverride);

            // The derived span is checked against the same limits as the override. Values that are
            // zero, negative, NaN or above 100000 fall through to the default.
            if (IsUsableSpan(derivedModuleSpanMeters))
                return new SpanResolution((int)Math.Ceiling(derivedModuleSpanMeters), SpanSource.ModuleLayerExtents);

            return new SpanResolution(DefaultSpanMeters, SpanSource.DefaultFallback);
        }

        /// <summary>Which entities count as module geometry when deriving the span.</summary>
        public static bool IsModuleLayerName(string? layer, string? configuredModuleLayer)
        {
            if (string.IsNullOrWhiteSpace(layer))
                return false;

            // Any layer whose name starts with the prefix matches, ignoring case. For example,
            // "PVcase PV Modules 2" counts.
            if (layer.StartsWith(PvcaseModuleLayerPrefix, StringComparison.OrdinalIgnoreCase))
                return true;

            if (string.Equals(layer, LeafTrackersLayer, StringComparison.OrdinalIgnoreCase))
                return true;

            // The configured layer is trimmed but the entity layer is not, so a layer name with
            // surrounding spaces does not match.
            return !string.IsNullOrWhiteSpace(configuredModuleLayer)
                   && string.Equals(layer, configuredModuleLayer.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsUsableSpan(double spanMeters)
        {
            // Both bounds are inclusive at the top end only: exactly 100000 is accepted and
            // exactly 0 is rejected.
            return !double.IsNaN(spanMeters)
                   && !double.IsInfinity(spanMeters)
                   && spanMeters > 0
                   && spanMeters <= MaxSaneSpanMeters;
        }

        public readonly struct SpanResolution
        {
            public int SpanMeters { get; }

            public SpanSource Source { get; }

            public SpanResolution(int spanMeters, SpanSource source)
            {
                SpanMeters = spanMeters;
                Source = source;
            }
        }

        public enum SpanSource
        {
            ExplicitOverride,
            ModuleLayerExtents,
            DefaultFallback,
        }
    }
}
