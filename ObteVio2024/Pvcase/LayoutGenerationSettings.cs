using System;
using System.IO;
using System.Text.Json;

namespace ObteVio.Pvcase
{
    /// <summary>
    /// Persists user settings for the LEAFLAYOUTSETTINGS dialog.
    /// Settings are serialized to JSON in AppData\Local\ObteVio\layout_gen_settings.json.
    /// </summary>
    public sealed class LayoutGenerationSettings
    {
        /// <summary>Name of the AutoCAD layer containing restriction-zone polylines. Default: RESTRICTION.</summary>
        public string RestrictionZoneLayer { get; set; } = "RESTRICTION";

        /// <summary>Distance unit.</summary>
        public DistanceUnit Distance { get; set; }

        /// <summary>Slope unit.</summary>
        public SlopeUnit Slope { get; set; }

        /// <summary>Optimized frames option. Default: true.</summary>
        public bool OptimizedFrames { get; set; } = true;

        /// <summary>When true, the layout follows the terrain.</summary>
        public bool TopographicLayout { get; set; }

        /// <summary>Layer name for terrain (default: TERRAIN).</summary>
        public string TerrainLayer { get; set; } = "TERRAIN";

        /// <summary>Active grading layout surface persisted between command sessions.</summary>
        public GradingSurface ActiveGradingSurface { get; set; }

        /// <summary>Returns a copy so that cancellation can roll back changes without side-effects.</summary>
        public LayoutGenerationSettings Clone() => new LayoutGenerationSettings
        {
            RestrictionZoneLayer = RestrictionZoneLayer,
            Distance             = Distance,
            Slope                = Slope,
            OptimizedFrames      = OptimizedFrames,
            TopographicLayout    = TopographicLayout,
            TerrainLayer         = TerrainLayer,
            ActiveGradingSurface = ActiveGradingSurface,
        };
    }

    /// <summary>
    /// JSON file store for <see cref="LayoutGenerationSettings"/>.
    /// Reads the file on each load; silently returns defaults on any error.
    /// </summary>
    public static class LayoutGenerationSettingsStore
    {
        /// <summary>
        /// One file per Windows user under the local AppData folder, shared by every drawing.
        /// </summary>
        private static readonly string PathJson = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ObteVio", "layout_gen_settings.json");

        /// <summary>Loads persisted settings, returning defaults on any error.</summary>
        public static LayoutGenerationSettings Load()
        {
            try
            {
                if (File.Exists(PathJson))
                {
                    var json = File.ReadAllText(PathJson);
                    // A literal JSON null deserializes to null, so it is replaced with defaults as
                    // well.
                    return JsonSerializer.Deserialize<LayoutGenerationSettings>(json) ?? new LayoutGenerationSettings();
                }
            }
            catch { }
            return new LayoutGenerationSettings();
        }

        /// <summary>Persists settings to disk; does nothing on error.</summary>
        public static void Save(LayoutGenerationSettings s)
        {
            try
            {
                var dir = Path.GetDirectoryName(PathJson)!;
                Directory.CreateDirectory(dir);
                // Properties not present in an older file keep their initializer defaults on load,
                // because the deserializer only sets the members it finds.
                var json = JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(PathJson, json);
            }
            catch { }
        }
    }
}
