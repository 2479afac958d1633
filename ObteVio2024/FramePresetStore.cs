using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObteVio
{
    /// <summary>
    /// Per-user JSON store for frame-panel presets at
    /// %APPDATA%\ObteVio\frame_presets.json. A single "Default" preset is auto-seeded
    /// on first run; the active preset drives every command that builds a panel layout.
    /// </summary>
    public class FramePresetStore
    {
        private const string DefaultName = "Default";
        // Bumped to 2 when tracker/framing/slope settings joined the persisted schema so presets keep
        // carrying pose, ROM, and max-slope inputs into panel, pile, verification, and scene commands.
        private const int CurrentSchemaVersion = 2;
        // Bounds applied while loading a (possibly shared/untrusted) preset store.
        // Values above the limits are treated as invalid.
        private const int MaxFileBytes = 1024 * 1024;   // 1 MiB
        /// <summary>
        /// Shared upper bound for row, column, power, colour and pole counts both before and after
        /// binding.
        /// </summary>
        private const int MaxPresetCount = 10000;
        private readonly string _path;
        /// <summary>
        /// Names compare case-insensitively, so "default" and "Default" are the same key everywhere
        /// in the store.
        /// </summary>
        private readonly Dictionary<string, FramePreset> _presets = new Dictionary<string, FramePreset>(StringComparer.OrdinalIgnoreCase);
        private string _activeName = DefaultName;

        public FramePresetStore()
            : this(DefaultPath())
        {
        }

        public FramePresetStore(string path)
        {
            _path = path ?? throw new ArgumentNullException(nameof(path));
            Load();
        }

        public static string DefaultPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ObteVio",
                "frame_presets.json");
        }

        public IReadOnlyList<FramePreset> List() => _presets.Values.ToList();

        public FramePreset Get(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            return _presets.TryGetValue(name, out FramePreset p) ? p : null;
        }

        /// <summary>
        /// Relies on Load and Delete keeping _activeName pointing at an existing key; otherwise
        /// this indexer throws KeyNotFoundException.
        /// </summary>
        public FramePreset GetActive() => _presets[_activeName];

        public void Save(FramePreset preset)
        {
            if (preset == null) throw new ArgumentNullException(nameof(preset));
            if (string.IsNullOrWhiteSpace(preset.Name)) throw new ArgumentException("Preset name is required.", nameof(preset));

            // A name that differs only in case replaces the existing entry under its original key.
            _presets[preset.Name] = preset;
            Persist();
        }

        public void SetActive(string name)
        {
            // A null name makes ContainsKey throw ArgumentNullException before the unknown-preset
            // check.
            if (!_presets.ContainsKey(name)) throw new InvalidOperationException($"Unknown preset '{name}'.");
            _activeName = name;
            Persist();
        }

        public void Delete(string name)
        {
            // Default must always exist because GetActive and Load fall back to it.
            if (string.Equals(name, DefaultName, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Cannot delete the Default preset.");

            if (_presets.Remove(name))
            {
                // Deleting the active preset moves the selection back to Default so GetActive
                // keeps resolving.
                if (string.Equals(_activeName, name, StringComparison.OrdinalIgnoreCase))
                    _activeName = DefaultName;
                Persist();
            }
        }

        public void ExportToFile(string path, IEnumerable<string> presetNames = null)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Export path is required.", nameof(path));

            // With no names given, every preset except Default is exported; with names given,
            // unknown names are skipped silently and Default is included if asked for.
            List<FramePreset> payload = presetNames == null
                ? _presets.Values.Where(p => !string.Equals(p.Name, DefaultName, StringComparison.OrdinalIgnoreCase)).ToList()
                : presetNames.Select(Get).Where(p => p != null).ToList();

            var dto = new StoreDto
            {
                SchemaVersion = CurrentSchemaVersion,
                ActiveName = _activeName,
                Presets = payload
            };

            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(path, JsonConvert.SerializeObject(dto, Formatting.Indented));
        }

        /// <summary>
        /// Imports presets from a JSON file. When <paramref name="append"/> is true the existing
        /// non-default presets are kept and the incoming entries fill in alongside them; otherwise
        /// the store is reset to Default + the imported entries and Default becomes active.
        /// On name collisions the incoming preset overwrites the existing one
        /// when <paramref name="overwriteExisting"/> is true, otherwise collisions are skipped.
        /// Returns the count of presets that were actually added or overwritten.
        /// </summary>
        public int ImportFromFile(string path, bool append, bool overwriteExisting = true)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Import path is required.", nameof(path));
            if (!File.Exists(path)) throw new FileNotFoundException("Preset file not found.", path);

            StoreDto dto = DeserializeStore(ReadBoundedFile(path));
            // Entries with a null or blank name are dropped here, so the loop below can use
            // preset.Name as a key.
            List<FramePreset> incoming = dto?.Presets?.Where(p => !string.IsNullOrWhiteSpace(p?.Name)).ToList()
                ?? new List<FramePreset>();

            if (!append)
            {
                // The existing Default survives a replacing import; a fresh one is built only if
                // it is somehow missing.
                FramePreset defaultPreset = _presets.TryGetValue(DefaultName, out FramePreset existingDefault)
                    ? existingDefault
                    : BuildDefault();

                _presets.Clear();
                _presets[DefaultName] = defaultPreset;
                _activeName = DefaultName;
            }

            int changed = 0;
            foreach (FramePreset preset in incoming)
            {
                // An incoming Default is never imported, so a file can never replace the local
                // Default.
                if (string.Equals(preset.Name, DefaultName, StringComparison.OrdinalIgnoreCase)) continue;

                if (_presets.ContainsKey(preset.Name))
                {
                    // Collisions count toward the result only when they actually overwrite.
                    if (!overwriteExisting) continue;
                    _presets[preset.Name] = preset;
                    changed += 1;
                }
                else
                {
                    _presets[preset.Name] = preset;
                    changed += 1;
                }
            }

            Persist();
            return changed;
        }

        private void Load()
        {
            if (File.Exists(_path))
            {
                try
                {
                    string raw = ReadBoundedFile(_path);
                    // Legacy detection runs on the raw text because once bound, a preset without
                    // PileTemplateName can no longer be told apart from one that has it.
                    HashSet<string> namesWithLegacyPilingSettings = FindLegacyPilingPresetNames(raw);
                    StoreDto dto = DeserializeStore(raw);

                    if (dto?.Presets != null)
                    {
                        foreach (FramePreset preset in dto.Presets)
                        {
                            if (string.IsNullOrWhiteSpace(preset?.Name))
                                continue;

                            if (namesWithLegacyPilingSettings.Contains(preset.Name))
                            {
                                // Links the legacy preset to the "Default" pile template that
                                // EnsureLegacyDefault seeds from its Piling settings.
                                preset.PileTemplateName = DefaultName;
                                try
                                {
                                    new PileTemplateStore().EnsureLegacyDefault(preset.Piling);
                                }
                                catch
                                {
                                    // Template-store availability must not block frame-preset startup.
                                }
                            }

                            // Later duplicates in the file win over earlier ones with the same
                            // name.
                            _presets[preset.Name] = preset;
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(dto?.ActiveName))
                        _activeName = dto.ActiveName;
                }
                catch (JsonException)
                {
                    // Corrupted store falls through to seeding the Default preset below.
                }
            }

            // Runs after a missing, empty or corrupt file too, so the store always holds Default.
            if (!_presets.ContainsKey(DefaultName))
                _presets[DefaultName] = BuildDefault();

            // A stored active name whose preset was dropped or never loaded falls back to Default.
            if (!_presets.ContainsKey(_activeName))
                _activeName = DefaultName;
        }

        private void Persist()
        {
            string dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);

            var dto = new StoreDto
            {
                SchemaVersion = CurrentSchemaVersion,
                ActiveName = _activeName,
                Presets = _presets.Values.ToList()
            };

            // Rewrites the whole file on every change, including Default and the active name.
            File.WriteAllText(_path, JsonConvert.SerializeObject(dto, Formatting.Indented));
        }

        // Deserialize a preset store from (possibly shared/untrusted) raw text defensively:
        // 1. drop preset entries whose stored numbers are non-finite or out of bounds before binding,
        // 2. then drop presets whose bound values are still invalid.
        private static StoreDto DeserializeStore(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            JToken root = ParseStoreJson(raw);

            var serializer = JsonSerializer.Create(JsonStoreSettings.Settings);

            // Pre-binding pass: removing a bad entry here means one bad preset cannot make the
            // whole ToObject call fail on overflow.
            if (root is JObject rootObject && rootObject.GetValue("Presets", StringComparison.OrdinalIgnoreCase) is JArray presetsToken)
            {
                // ToList snapshots the entries because Remove changes the array while iterating.
                foreach (JObject presetToken in presetsToken.OfType<JObject>().ToList())
                {
                    if (!HasValidStoredNumbers(presetToken))
                        presetToken.Remove();
                }
            }

            // A root that is not a JSON object is left for the binder, which throws JsonException,
            // caught in Load.
            StoreDto dto = root.ToObject<StoreDto>(serializer);

            // Also drop presets whose bound values are out of bounds (e.g. very large
            // but finite numbers like 999999999 that would blow up panel/pile creation).
            dto?.Presets?.RemoveAll(p => p != null && !HasValidNumbers(p));

            return dto;
        }

        private static JToken ParseStoreJson(string raw)
        {
            using (var reader = new JsonTextReader(new StringReader(raw)) { DateParseHandling = DateParseHandling.None })
            {
                return JToken.ReadFrom(reader);
            }
        }

        private static bool HasValidStoredNumbers(JObject preset)
        {
            // Reject any non-finite double literal anywhere in the preset (e.g.
            // "Infinity", "-Infinity", "NaN") before it can bind or crash later.
            if (preset.Descendants().OfType<JValue>().Any(v =>
                v.Type == JTokenType.Float && !IsFinite(v.Value<double>())))
            {
                return false;
            }

            foreach (string propertyName in new[] { "Rows", "Columns", "ModulePowerWp", "ColorIndex" })
            {
                // Caps counts at MaxPresetCount so values such as 1e12 are rejected before they
                // bind into int fields.
                if (!IsValidStoredNumber(preset.GetValue(propertyName, StringComparison.OrdinalIgnoreCase), MaxPresetCount))
                    return false;
            }

            if (preset.GetValue("Piling", StringComparison.OrdinalIgnoreCase) is JObject piling)
            {
                foreach (string propertyName in new[] { "HorizontalPolesPerFrame", "VerticalPolesPerGroup" })
                {
                    if (!IsValidStoredNumber(piling.GetValue(propertyName, StringComparison.OrdinalIgnoreCase), MaxPresetCount))
                        return false;
                }

                // PileEmbedmentM must be non-negative; PileDepthM may be any finite value because
                // its minimum is double.MinValue.
                if (!IsValidStoredNumber(piling.GetValue("PileEmbedmentM", StringComparison.OrdinalIgnoreCase), double.MaxValue)
                    || !IsValidStoredNumber(piling.GetValue("PileDepthM", StringComparison.OrdinalIgnoreCase), double.MaxValue, double.MinValue))
                {
                    return false;
                }
            }

            if (preset.GetValue("TrackerPack", StringComparison.OrdinalIgnoreCase) is JObject pack
                && pack.GetValue("Segments", StringComparison.OrdinalIgnoreCase) is JArray segments)
            {
                foreach (JObject segment in segments.OfType<JObject>())
                {
                    // Segment counts get a looser cap of 100000000.
                    if (!IsValidStoredNumber(segment.GetValue("Count", StringComparison.OrdinalIgnoreCase), 100000000))
                        return false;
                }
            }

            return true;
        }

        private static bool IsValidStoredNumber(JToken token, double max, double min = 0)
        {
            // Absent properties are accepted; the binder leaves the defaults.
            if (token == null)
                return true;

            // Numeric text is taken from the raw token so that quoted numbers like "12" are
            // checked the same as literals.
            string text = token.Type == JTokenType.String ? token.Value<string>() : token.ToString(Formatting.None);
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                return token.Type != JTokenType.Integer && token.Type != JTokenType.Float;

            return IsFinite(value) && value >= min && value <= max;
        }

        private static bool HasValidNumbers(FramePreset p)
        {
            if (p.Rows < 0 || p.Rows > MaxPresetCount) return false;
            if (p.Columns < 0 || p.Columns > MaxPresetCount) return false;
            if (p.ModulePowerWp < 0 || p.ModulePowerWp > MaxPresetCount) return false;
            if (p.ColorIndex < 0 || p.ColorIndex > MaxPresetCount) return false;

            // Sanity bounds for the numeric fields bound from JSON. Values
            // outside these limits are treated as invalid, since they would
            // blow up panel/pile creation.
            if (new[] { p.TiltDegrees, p.AxisAzimuthDeg, p.RomMinDeg, p.RomMaxDeg }
                .Any(v => double.IsNaN(v) || double.IsInfinity(v))) return false;
            // Module sizes and pose heights must be non-negative as well as finite.
            if (new[] { p.ModuleLengthM, p.ModuleWidthM, p.ModuleThicknessM, p.HeightAtLowPoseM, p.HeightAtHighPoseM }
                .Any(v => !IsNonNegativeFinite(v))) return false;
            // Gaps and slope limits may be negative, only non-finite values are refused.
            if (new[] { p.HorizontalGapM, p.VerticalGapM, p.MaxNsSlopePct,
                        p.MaxRowToRowEwSlopePct, p.MaxAxialSlopePct, p.MaxCrossAxisSlopePct, p.MaxRowToRowSlopeDeg, p.MaxSlopePercent }
                .Any(v => !IsFinite(v))) return false;
            if (p.Piling is PilingConfig piling)
            {
                if (piling.HorizontalPolesPerFrame < 0 || piling.HorizontalPolesPerFrame > MaxPresetCount) return false;
                if (piling.VerticalPolesPerGroup < 0 || piling.VerticalPolesPerGroup > MaxPresetCount) return false;
                if (new[] { piling.PileDiameterM, piling.PileEmbedmentM, piling.MinPileLengthM, piling.MaxPileLengthM }
                        .Any(v => !IsNonNegativeFinite(v))) return false;
                if (!IsFinite(piling.PileRevealM) || !IsFinite(piling.PileDepthM)) return false;
            }
            TrackerPack pack = p.TrackerPack;
            // TrackerPack is read without a null check, so this assumes the binder always supplies
            // one.
            if (!IsFinite(pack.JointGapWidthM) || !IsFinite(pack.MotorGapWidthM)) return false;
            return true;
        }

        private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        private static bool IsNonNegativeFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0d;

        // Read a preset store with a size cap: a crafted multi-GB file would
        // otherwise exhaust memory. The size is checked before opening, again on
        // the open stream, and once more on the text that was read.
        private static string ReadBoundedFile(string path)
        {
            if (new FileInfo(path).Length > MaxFileBytes)
                throw new IOException($"Preset file '{path}' exceeds the {MaxFileBytes}-byte (1 MiB) limit.");

            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Re-checked on the open stream because the file can grow between the FileInfo
                // check and opening it.
                if (fs.Length > MaxFileBytes)
                    throw new IOException($"Preset file '{path}' exceeds the {MaxFileBytes}-byte (1 MiB) limit.");
                using (var sr = new StreamReader(fs))
                {
                    string text = sr.ReadToEnd();
                    // Compares characters against the byte cap, a third guard in case the stream
                    // grew during reading.
                    if (text.Length > MaxFileBytes)
                        throw new IOException($"Preset file '{path}' exceeds the {MaxFileBytes}-byte (1 MiB) limit.");
                    return text;
                }
            }
        }

        // Identify presets that carry legacy Piling settings but no linked
        // pile template (pre-template store format) so Load can promote them into the
        // library as "Default" and link them. The store on disk is never modified here.
        private static HashSet<string> FindLegacyPilingPresetNames(string rawJson)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(rawJson))
                return names;

            try
            {
                JArray presetTokens = ParseStoreJson(rawJson) is JObject root ? root["Presets"] as JArray : null;
                if (presetTokens == null)
                    return names;

                foreach (JObject presetToken in presetTokens.OfType<JObject>())
                {
                    // Only the presence of the keys matters: a PileTemplateName of null in the
                    // file still counts as present.
                    bool hasTemplateName = presetToken["PileTemplateName"] != null;
                    bool hasLegacyPiling = presetToken["Piling"] != null;
                    if (!hasTemplateName && hasLegacyPiling)
                    {
                        // Names are matched case-insensitively, like the preset dictionary.
                        string name = presetToken.Value<string>("Name");
                        if (!string.IsNullOrWhiteSpace(name))
                            names.Add(name);
                    }
                }
            }
            catch (JsonException)
            {
                // Ignore malformed JSON here; normal deserialization handles it.
            }

            return names;
        }

        private static FramePreset BuildDefault()
        {
            return new FramePreset
            {
                Name = DefaultName,
                ModuleLengthM = 2.384,
                ModuleWidthM = 1.303,
                ModuleThicknessM = 0.033,
                ModulePowerWp = 715,
                FramingType = FramingType.FixedTilt,
                Orientation = ModuleOrientation.Portrait,
                Rows = 4,
                Columns = 12,
                TiltDegrees = 20,
                HorizontalGapM = 0.02,
                VerticalGapM = 0.02
            };
        }

        private class StoreDto
        {
            public int SchemaVersion { get; set; }
            public string ActiveName { get; set; }
            public List<FramePreset> Presets { get; set; }
        }
    }
}
