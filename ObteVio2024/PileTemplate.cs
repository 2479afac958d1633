/*
 * Holds one pile layout template: pile counts, spacing lists, optional axis stations and pile
 * dimensions in metres. It can be built from piling JSON, from a legacy PilingConfig, or by
 * copying another template. The JSON parsers pass each template object to FromJObject, which reads
 * every field with a fallback equal to the property initializer. ReadEnum, ReadStations and
 * ReadDoubleList turn loose tokens into typed values and drop entries that cannot be used.
 * PilesPerFrame works out the per-frame pile count from whichever placement mode is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio
{
    /// <summary>
    /// The template store serializes this class with default settings, so these property names are
    /// also the JSON keys in its file.
    /// </summary>
    public class PileTemplate
    {
        /// <summary>
        /// Defaults to "Full", the name the single-template parser prefers and the store keeps as
        /// its undeletable default; the store keys templates by this name case-insensitively.
        /// </summary>
        public string Name { get; set; } = "Full";

        /// <summary>
        /// Kept as a raw integer that is only copied here; the default of 2 matches the fallback in
        /// FromJObject.
        /// </summary>
        public int DistributionType { get; set; } = 2;

        public bool AreEqualMargins { get; set; }

        public bool ShouldPlacePilesAtJoints { get; set; }

        public bool IsMirrorFromMiddle { get; set; }

        /// <summary>
        /// Parsed from either the M-suffixed or the unsuffixed JSON key, with null and non-finite
        /// entries dropped.
        /// </summary>
        public List<double> HorizontalDistancesM { get; set; } = new List<double>();

        public List<double> VerticalDistancesM { get; set; } = new List<double>();

        public double MiddleDistribution { get; set; }

        public bool SelectedMiddlePole { get; set; }

        /// <summary>
        /// Multiplied by VerticalPoleCount to give the grid pile count; FromJObject,
        /// FromLegacyConfig and the store's Normalize each raise both counts to at least 1.
        /// </summary>
        public int HorizontalPoleCount { get; set; } = 2;

        public int VerticalPoleCount { get; set; } = 1;

        /// <summary>
        /// Read and written as the enum member name rather than its number; FromJObject also
        /// accepts a number through ReadEnum.
        /// </summary>
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public PilePlacementMode PlacementMode { get; set; } = PilePlacementMode.Grid;

        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public PileStationAxis StationAxis { get; set; } = PileStationAxis.LocalX;

        public bool ReverseStationStart { get; set; }

        /// <summary>
        /// Counts toward PilesPerFrame only when PlacementMode is AxisStations and the list is
        /// non-empty; the store sorts the list by OffsetM and switches the mode to Grid when the
        /// list is empty.
        /// </summary>
        public List<PileStation> Stations { get; set; } = new List<PileStation>();

        public double PileDiameterM { get; set; }

        public double PileRevealM { get; set; }

        public double PileEmbedmentM { get; set; }

        public double MinPileLengthM { get; set; }

        public double MaxPileLengthM { get; set; }

        /// <summary>
        /// Each instance gets its own list copied from the defaults, so editing one template's
        /// boundaries leaves other templates untouched.
        /// </summary>
        public List<double> RevealBucketBoundariesM { get; set; } = DefaultRevealBucketBoundariesM().ToList();

        /// <summary>
        /// Example: AxisStations with 5 stations gives 5. Grid, or AxisStations with a null or
        /// empty list, gives HorizontalPoleCount times VerticalPoleCount, so the defaults yield 2 ×
        /// 1 = 2.
        /// </summary>
        public int PilesPerFrame
        {
            get
            {
                if (PlacementMode == PilePlacementMode.AxisStations && Stations != null && Stations.Count > 0)
                    return Stations.Count;

                return HorizontalPoleCount * VerticalPoleCount;
            }
        }

        /// <summary>
        /// Builds a new array on each call, so callers can convert and change it without affecting
        /// later defaults; the five values ascend.
        /// </summary>
        public static double[] DefaultRevealBucketBoundariesM() => new[]
        {
            0.9144000000000001,
            1.2192,
            1.524,
            1.8288000000000002,
            2.1336
        };

        /// <summary>
        /// Returns the template named Full in any letter case when present, otherwise the first in
        /// document order; throws when the Templates object holds no object-valued entries.
        /// </summary>
        public static PileTemplate ParsePvcasePilingJson(string json)
        {
            var all = ParseAllPvcasePilingJson(json);
            if (all.Count == 0)
                throw new ArgumentException("PVCasePiling JSON did not contain any templates.", nameof(json));

            return all.FirstOrDefault(t => string.Equals(t.Name, "Full", StringComparison.OrdinalIgnoreCase))
                ?? all[0];
        }

        /// <summary>
        /// Accepts two JSON shapes. In a root with a Templates object, each object-valued property
        /// becomes a template named by its Name field, or else by the property name. A root whose
        /// Templates key is missing or not an object is read as one bare template. Invalid JSON
        /// makes JObject.Parse throw.
        /// </summary>
        public static List<PileTemplate> ParseAllPvcasePilingJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                throw new ArgumentException("PVCasePiling JSON is required.", nameof(json));

            var root = JObject.Parse(json);
            var templatesObj = root["Templates"] as JObject;

            if (templatesObj == null)
            {
                var single = FromJObject(root, root.Value<string>("Name") ?? "Full");
                return new List<PileTemplate> { single };
            }

            var templates = new List<PileTemplate>();
            foreach (var prop in templatesObj.Properties())
            {
                // Non-object values such as numbers or arrays are skipped rather than failing the
                // whole parse.
                if (!(prop.Value is JObject obj))
                    continue;

                templates.Add(FromJObject(obj, prop.Name));
            }

            return templates;
        }

        /// <summary>
        /// Maps only the pole counts from the legacy config, each raised to at least 1 (0 or
        /// negative becomes 1); spacing lists start empty and placement is always Grid.
        /// </summary>
        public static PileTemplate FromLegacyConfig(PilingConfig cfg, string name = "Default")
        {
            if (cfg == null)
                throw new ArgumentNullException(nameof(cfg));

            var h = Math.Max(1, cfg.HorizontalPolesPerFrame);
            var v = Math.Max(1, cfg.VerticalPolesPerGroup);
            return new PileTemplate
            {
                Name = string.IsNullOrWhiteSpace(name) ? "Default" : name,
                HorizontalPoleCount = h,
                VerticalPoleCount = v,
                HorizontalDistancesM = new List<double>(),
                VerticalDistancesM = new List<double>(),
                PlacementMode = PilePlacementMode.Grid,
                RevealBucketBoundariesM = DefaultRevealBucketBoundariesM().ToList()
            };
        }

        /// <summary>
        /// Lists are copied into new lists, so the copy can be edited without changing the source.
        /// Stations go through their own Clone, and null stations are dropped. A null distance list
        /// becomes empty, and a null boundary list becomes the defaults.
        /// </summary>
        public PileTemplate Clone()
        {
            return new PileTemplate
            {
                Name = Name,
                AreEqualMargins = AreEqualMargins,
                ShouldPlacePilesAtJoints = ShouldPlacePilesAtJoints,
                IsMirrorFromMiddle = IsMirrorFromMiddle,
                DistributionType = DistributionType,
                HorizontalDistancesM = new List<double>(HorizontalDistancesM ?? new List<double>()),
                VerticalDistancesM = new List<double>(VerticalDistancesM ?? new List<double>()),
                MiddleDistribution = MiddleDistribution,
                SelectedMiddlePole = SelectedMiddlePole,
                HorizontalPoleCount = HorizontalPoleCount,
                VerticalPoleCount = VerticalPoleCount,
                PlacementMode = PlacementMode,
                StationAxis = StationAxis,
                ReverseStationStart = ReverseStationStart,
                Stations = Stations != null
                    ? Stations.Select(s => s?.Clone()).Where(s => s != null).ToList()
                    : new List<PileStation>(),
                PileDiameterM = PileDiameterM,
                PileRevealM = PileRevealM,
                PileEmbedmentM = PileEmbedmentM,
                MinPileLengthM = MinPileLengthM,
                MaxPileLengthM = MaxPileLengthM,
                RevealBucketBoundariesM = RevealBucketBoundariesM != null
                    ? new List<double>(RevealBucketBoundariesM)
                    : DefaultRevealBucketBoundariesM().ToList()
            };
        }

        /// <summary>
        /// Each missing key falls back to the same value as the property initializer, so a sparse
        /// object yields a default template; pole counts are also clamped, e.g. HorizontalPoleCount
        /// 0 becomes 1.
        /// </summary>
        private static PileTemplate FromJObject(JObject obj, string fallbackName)
        {
            var t = new PileTemplate
            {
                Name = obj.Value<string>("Name") ?? fallbackName ?? "Full",
                AreEqualMargins = obj.Value<bool?>("AreEqualMargins") ?? false,
                ShouldPlacePilesAtJoints = obj.Value<bool?>("ShouldPlacePilesAtJoints") ?? false,
                IsMirrorFromMiddle = obj.Value<bool?>("IsMirrorFromMiddle") ?? false,
                DistributionType = obj.Value<int?>("DistributionType") ?? 2,
                MiddleDistribution = obj.Value<double?>("MiddleDistribution") ?? 0.0,
                SelectedMiddlePole = obj.Value<bool?>("SelectedMiddlePole") ?? false,
                HorizontalPoleCount = Math.Max(1, obj.Value<int?>("HorizontalPoleCount") ?? 2),
                VerticalPoleCount = Math.Max(1, obj.Value<int?>("VerticalPoleCount") ?? 1)
            };

            t.PlacementMode = ReadEnum(obj["PlacementMode"], PilePlacementMode.Grid);
            t.StationAxis = ReadEnum(obj["StationAxis"], PileStationAxis.LocalX);
            t.ReverseStationStart = obj.Value<bool?>("ReverseStationStart") ?? false;
            t.PileDiameterM = obj.Value<double?>("PileDiameterM") ?? 0.0;
            t.PileRevealM = obj.Value<double?>("PileRevealM") ?? 0.0;
            t.PileEmbedmentM = obj.Value<double?>("PileEmbedmentM") ?? 0.0;
            t.MinPileLengthM = obj.Value<double?>("MinPileLengthM") ?? 0.0;
            t.MaxPileLengthM = obj.Value<double?>("MaxPileLengthM") ?? 0.0;
            // When both keys are present the M-suffixed one wins; otherwise the unsuffixed key is
            // used.
            t.HorizontalDistancesM = ReadDoubleList(obj["HorizontalDistancesM"] ?? obj["HorizontalDistances"]);
            t.VerticalDistancesM = ReadDoubleList(obj["VerticalDistancesM"] ?? obj["VerticalDistances"]);
            t.Stations = ReadStations(obj["Stations"]);

            // An absent or empty boundary array keeps the initializer's defaults rather than
            // leaving the template with no buckets.
            var boundaries = ReadDoubleList(obj["RevealBucketBoundariesM"]);
            if (boundaries.Count > 0)
                t.RevealBucketBoundariesM = boundaries;

            return t;
        }

        /// <summary>
        /// An integer token is first tried as a defined enum value, then the token's string form is
        /// parsed case-insensitively; a null token or any exception during conversion yields
        /// defaultValue.
        /// </summary>
        private static TEnum ReadEnum<TEnum>(JToken token, TEnum defaultValue) where TEnum : struct
        {
            if (token == null)
                return defaultValue;

            try
            {
                if (token.Type == JTokenType.Integer)
                {
                    var iVal = token.Value<int>();
                    if (Enum.IsDefined(typeof(TEnum), iVal))
                        return (TEnum)Enum.ToObject(typeof(TEnum), iVal);
                }

                var s = token.Value<string>();
                if (!string.IsNullOrWhiteSpace(s) && Enum.TryParse(s, true, out TEnum parsed))
                    return parsed;
            }
            catch
            {
            }

            return defaultValue;
        }

        private static List<PileStation> ReadStations(JToken token)
        {
            var list = new List<PileStation>();
            // Anything other than an array, including a missing key, gives an empty list;
            // non-object items are skipped, and Kind defaults to Bearing.
            if (!(token is JArray arr))
                return list;

            foreach (var item in arr.OfType<JObject>())
            {
                var s = new PileStation
                {
                    OffsetM = item.Value<double?>("OffsetM") ?? 0.0,
                    Kind = ReadEnum(item["Kind"], PileStationKind.Bearing),
                    Label = item.Value<string>("Label") ?? "",
                    CrossAxisOffsetM = item.Value<double?>("CrossAxisOffsetM") ?? 0.0
                };

                // Only stations with finite offsets are kept, the same filter the store's
                // Normalize applies.
                if (!double.IsNaN(s.OffsetM) && !double.IsInfinity(s.OffsetM))
                    list.Add(s);
            }

            return list;
        }

        private static List<double> ReadDoubleList(JToken token)
        {
            var list = new List<double>();
            if (!(token is JArray arr))
                return list;

            foreach (var item in arr)
            {
                // Null items give no value and are skipped, as are NaN and infinite numbers, so
                // [1.5, null, 2] yields [1.5, 2].
                var d = item.Value<double?>();
                if (d.HasValue && !double.IsNaN(d.Value) && !double.IsInfinity(d.Value))
                    list.Add(d.Value);
            }

            return list;
        }

        /// <summary>
        /// Returns count copies of 1.0; a negative count gives an empty list, because the capacity
        /// is clamped to 0 and the loop never runs.
        /// </summary>
        private static List<double> EqualSegments(int count)
        {
            var list = new List<double>(Math.Max(0, count));
            for (var i = 0; i < count; i++)
                list.Add(1.0);
            return list;
        }
    }
}
