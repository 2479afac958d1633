/*
 * Keeps a case-insensitive, name-keyed set of pile templates plus the name of the active one,
 * backed by one indented JSON file under the user's application data folder by default. The
 * constructor loads that file once. Save, SaveAll, SetActive, EnsureLegacyDefault, a Delete that
 * removes something and an Import that adds anything each rewrite the whole file through Persist.
 * Stored templates pass through Normalize, and EnsureDefault makes sure a template named Full
 * exists. Load and Resolve fall back from the requested name to the active template, then Full,
 * then any template.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace ObteVio
{
    public class PileTemplateStore
    {
        private const string DefaultActiveTemplate = "Full";
        private const string LegacyTemplateName = "Default";

        private readonly string _path;
        /// <summary>
        /// Keys compare case-insensitively, so "full" and "Full" are the same entry, and a later
        /// save under either replaces the earlier one.
        /// </summary>
        private readonly Dictionary<string, PileTemplate> _templates = new Dictionary<string, PileTemplate>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Loading, SaveAll, SetActive, Delete and Import only ever set this to a name present in
        /// the dictionary, or to Full, which EnsureDefault keeps present.
        /// </summary>
        private string _activeTemplate = DefaultActiveTemplate;

        public PileTemplateStore() : this(DefaultPath())
        {
        }

        public PileTemplateStore(string path)
        {
            _path = path ?? throw new ArgumentNullException(nameof(path));
            // Loading happens eagerly, so constructing a store reads the file and may add Full in
            // memory, but nothing is written until a mutator calls Persist.
            ReadFromDisk();
        }

        public static string DefaultPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ObteVio",
                "pile_templates.json");
        }

        public IReadOnlyList<PileTemplate> List()
        {
            return _templates.Values.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Returns the stored instance, not a copy, so a caller's edits show up in later lookups
        /// and are written at the next Persist; blank names return null.
        /// </summary>
        public PileTemplate Get(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return null;

            return _templates.TryGetValue(name, out var t) ? t : null;
        }

        /// <summary>
        /// Unlike Get, an unknown or blank name falls back to the active template instead of
        /// returning null.
        /// </summary>
        public PileTemplate Load(string name)
        {
            return Get(name) ?? GetActive();
        }

        /// <summary>
        /// Tries the active name, then Full, then whichever entry enumerates first; returns null
        /// only when the dictionary is empty.
        /// </summary>
        public PileTemplate GetActive()
        {
            return _templates.TryGetValue(_activeTemplate, out var t)
                ? t
                : _templates.TryGetValue(DefaultActiveTemplate, out t)
                    ? t
                    : _templates.Values.FirstOrDefault();
        }

        /// <summary>
        /// Stores the caller's own object after Normalize trims and clamps it in place, so " Full "
        /// is saved as Full; an existing entry with the same name in any letter case is replaced.
        /// </summary>
        public void Save(PileTemplate template)
        {
            if (template == null)
                throw new ArgumentNullException(nameof(template));
            if (string.IsNullOrWhiteSpace(template.Name))
                throw new ArgumentException("Template name is required.", nameof(template));

            Normalize(template);
            _templates[template.Name] = template;
            if (string.IsNullOrWhiteSpace(_activeTemplate))
                _activeTemplate = template.Name;
            Persist();
        }

        public void SaveAll(IEnumerable<PileTemplate> templates, string activeTemplate)
        {
            if (templates == null)
                throw new ArgumentNullException(nameof(templates));

            // Replaces the whole set. Null or nameless templates are dropped, and when two names
            // match in any case the later one wins; the instances are stored without copying.
            _templates.Clear();
            foreach (var t in templates)
            {
                if (t == null || string.IsNullOrWhiteSpace(t.Name))
                    continue;
                Normalize(t);
                _templates[t.Name] = t;
            }

            EnsureDefault();
            // An unknown or blank requested name falls back to Full, which EnsureDefault has just
            // guaranteed.
            _activeTemplate = !string.IsNullOrWhiteSpace(activeTemplate) && _templates.ContainsKey(activeTemplate)
                ? activeTemplate
                : DefaultActiveTemplate;
            Persist();
        }

        public void SetActive(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || !_templates.ContainsKey(name))
                throw new InvalidOperationException($"Unknown pile template '{name}'.");

            _activeTemplate = name;
            Persist();
        }

        public void Delete(string name)
        {
            // Full is protected in any letter case.
            if (string.Equals(name, DefaultActiveTemplate, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Cannot delete the Full pile template.");

            // Deleting an unknown name does nothing and writes nothing.
            if (_templates.Remove(name))
            {
                if (string.Equals(_activeTemplate, name, StringComparison.OrdinalIgnoreCase))
                    _activeTemplate = DefaultActiveTemplate;
                EnsureDefault();
                Persist();
            }
        }

        /// <summary>
        /// Preference order is the preset's named template, then the active template, then a
        /// freshly built Full that is not added to the store.
        /// </summary>
        public PileTemplate Resolve(FramePreset preset)
        {
            if (preset != null && !string.IsNullOrWhiteSpace(preset.PileTemplateName))
            {
                var named = Get(preset.PileTemplateName);
                if (named != null)
                    return named;
            }

            return GetActive() ?? BuildDefaultFull();
        }

        /// <summary>
        /// Always overwrites the Default entry and persists; a null config is replaced by a new
        /// PilingConfig, and the pole counts are clamped by FromLegacyConfig rather than by
        /// Normalize.
        /// </summary>
        public PileTemplate EnsureLegacyDefault(PilingConfig cfg)
        {
            var template = PileTemplate.FromLegacyConfig(cfg ?? new PilingConfig(), LegacyTemplateName);
            _templates[LegacyTemplateName] = template;
            Persist();
            return template;
        }

        /// <summary>
        /// Stores normalized clones, so later changes to the inputs do not reach the store; the
        /// return value counts every valid input, including ones that replaced an existing name.
        /// </summary>
        public int Import(IEnumerable<PileTemplate> templates, string activeTemplateName = null)
        {
            if (templates == null)
                return 0;

            var added = 0;
            foreach (var t in templates)
            {
                if (t == null || string.IsNullOrWhiteSpace(t.Name))
                    continue;
                var clone = t.Clone();
                Normalize(clone);
                _templates[clone.Name] = clone;
                added++;
            }

            // When activeTemplateName is missing or unknown, the active template is reset to Full
            // whenever Full exists, rather than left as it was.
            if (!string.IsNullOrWhiteSpace(activeTemplateName) && _templates.ContainsKey(activeTemplateName))
                _activeTemplate = activeTemplateName;
            else if (_templates.ContainsKey(DefaultActiveTemplate))
                _activeTemplate = DefaultActiveTemplate;

            // When nothing was added, any change to the active name stays in memory and is not
            // written.
            if (added > 0)
                Persist();

            return added;
        }

        /// <summary>
        /// Entries are stored under their Name, with the JSON key used only when Name is blank. A
        /// missing file, a read failure or malformed JSON leaves the store holding only the Full
        /// default.
        /// </summary>
        private void ReadFromDisk()
        {
            if (File.Exists(_path))
            {
                try
                {
                    var json = File.ReadAllText(_path);
                    var dto = JsonConvert.DeserializeObject<StoreDto>(json, JsonStoreSettings.Settings);
                    if (dto?.Templates != null)
                    {
                        foreach (var kv in dto.Templates)
                        {
                            if (kv.Value == null)
                                continue;
                            if (string.IsNullOrWhiteSpace(kv.Value.Name))
                                kv.Value.Name = kv.Key;
                            Normalize(kv.Value);
                            _templates[kv.Value.Name] = kv.Value;
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(dto?.ActiveTemplate))
                        _activeTemplate = dto.ActiveTemplate;
                }
                catch (JsonException)
                {
                    // Corrupt store — fall through to default.
                }
                catch (IOException)
                {
                }
            }

            EnsureDefault();
            // An active name from the file that matches no loaded template is reset to Full.
            if (!_templates.ContainsKey(_activeTemplate))
                _activeTemplate = DefaultActiveTemplate;
        }

        private void Persist()
        {
            // Creates the folder on first write; a bare file name has no directory part, so it is
            // written to the current directory.
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var dto = new StoreDto
            {
                ActiveTemplate = _activeTemplate,
                Templates = _templates
                    .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(kv => kv.Key, kv => kv.Value)
            };

            // Each call rewrites the whole file; enum properties marked with StringEnumConverter
            // are written as names.
            File.WriteAllText(_path, JsonConvert.SerializeObject(dto, Formatting.Indented));
        }

        private void EnsureDefault()
        {
            if (!_templates.ContainsKey(DefaultActiveTemplate))
                _templates[DefaultActiveTemplate] = BuildDefaultFull();
        }

        /// <summary>
        /// Builds a new instance on each call: two by one piles in Grid mode, with three 1.0
        /// horizontal spacings and two 1.0 vertical spacings.
        /// </summary>
        private static PileTemplate BuildDefaultFull()
        {
            return new PileTemplate
            {
                Name = DefaultActiveTemplate,
                HorizontalPoleCount = 2,
                VerticalPoleCount = 1,
                HorizontalDistancesM = new List<double> { 1.0, 1.0, 1.0 },
                VerticalDistancesM = new List<double> { 1.0, 1.0 },
                PlacementMode = PilePlacementMode.Grid,
                RevealBucketBoundariesM = PileTemplate.DefaultRevealBucketBoundariesM().ToList()
            };
        }

        /// <summary>
        /// Mutates the template in place. It trims the name, raises counts to at least 1, and
        /// replaces null lists with empty ones. It keeps only non-null stations with finite
        /// offsets, sorted ascending by OffsetM.
        /// </summary>
        private static void Normalize(PileTemplate template)
        {
            template.Name = template.Name?.Trim();
            template.HorizontalPoleCount = Math.Max(1, template.HorizontalPoleCount);
            template.VerticalPoleCount = Math.Max(1, template.VerticalPoleCount);

            if (template.HorizontalDistancesM == null)
                template.HorizontalDistancesM = new List<double>();
            if (template.VerticalDistancesM == null)
                template.VerticalDistancesM = new List<double>();

            if (template.Stations == null)
                template.Stations = new List<PileStation>();

            // The Select sets Label on the station objects themselves, so the caller's stations
            // are changed too, not copies.
            template.Stations = template.Stations
                .Where(s => s != null && !double.IsNaN(s.OffsetM) && !double.IsInfinity(s.OffsetM))
                .OrderBy(s => s.OffsetM)
                .Select(s =>
                {
                    s.Label = s.Label ?? "";
                    return s;
                })
                .ToList();

            // AxisStations with no valid stations drops to Grid, so PilesPerFrame then uses the
            // pole counts; for example, stations whose offsets are all NaN are filtered out and
            // the mode becomes Grid.
            if (template.PlacementMode == PilePlacementMode.AxisStations && template.Stations.Count == 0)
                template.PlacementMode = PilePlacementMode.Grid;

            template.PileDiameterM = ClampNonNegative(template.PileDiameterM);
            template.PileRevealM = ClampNonNegative(template.PileRevealM);
            template.PileEmbedmentM = ClampNonNegative(template.PileEmbedmentM);
            template.MinPileLengthM = ClampNonNegative(template.MinPileLengthM);
            template.MaxPileLengthM = ClampNonNegative(template.MaxPileLengthM);

            // An empty or null boundary list is refilled with the defaults, matching FromJObject,
            // so a stored template always has buckets.
            if (template.RevealBucketBoundariesM == null || template.RevealBucketBoundariesM.Count == 0)
                template.RevealBucketBoundariesM = PileTemplate.DefaultRevealBucketBoundariesM().ToList();
        }

        /// <summary>
        /// Example: -0.5, NaN and positive infinity all become 0.0, while 1.2 passes through
        /// unchanged.
        /// </summary>
        private static double ClampNonNegative(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0.0)
                return 0.0;
            return value;
        }

        /// <summary>
        /// Shape of the file on disk: a Templates object keyed by name, plus the ActiveTemplate
        /// name.
        /// </summary>
        private class StoreDto
        {
            public Dictionary<string, PileTemplate> Templates { get; set; }
            public string ActiveTemplate { get; set; }
        }
    }
}
