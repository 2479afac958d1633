/*
 * Persists one set of park layout parameters as indented JSON in a single file, by default under
 * the user's application-data folder. Load falls back to a fresh default instance when the file is
 * missing, unparsable or holds null. Save overwrites the whole file, creating its folder first.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace ObteVio.Pvcase
{
    public sealed class ParkParams
    {
        public double ShadingLimitAngleDeg { get; set; } = 18.0;
        public double FlatPitchM { get; set; } = 6.0;
        public double MinPitchM { get; set; } = 4.5;
        public double MaxPitchM { get; set; } = 8.0;
        public double ColumnSpacingM { get; set; } = 0.050;
        public double AzimuthDeg { get; set; } = 180.0;
        public string FrameOrientation { get; set; } = "Portrait";
    }

    public sealed class ParkParamsStore
    {
        private readonly string _path;

        public ParkParamsStore() : this(DefaultPath()) { }

        public ParkParamsStore(string path)
        {
            _path = path ?? throw new ArgumentNullException(nameof(path));
        }

        public static string DefaultPath()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, "ObteVio", "park_params.json");
        }

        public ParkParams Load()
        {
            // A missing file is not an error; callers get the property initialisers above as
            // defaults.
            if (!File.Exists(_path)) return new ParkParams();
            try
            {
                // Only JsonException is caught, so I/O failures such as an unreadable file still
                // propagate.
                return JsonConvert.DeserializeObject<ParkParams>(File.ReadAllText(_path)) ?? new ParkParams();
            }
            catch (JsonException) { return new ParkParams(); }
        }

        public void Save(ParkParams p)
        {
            if (p == null) throw new ArgumentNullException(nameof(p));
            var dir = Path.GetDirectoryName(_path);
            // dir is empty for a bare file name, which is then written relative to the current
            // directory.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(_path, JsonConvert.SerializeObject(p, Formatting.Indented));
        }
    }
}
