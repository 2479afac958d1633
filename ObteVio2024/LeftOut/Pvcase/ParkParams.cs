/*
 * Persists a small set of solar-park layout defaults (shading angle, row pitch limits, column
 * spacing, azimuth, frame orientation) as indented JSON in a per-user file. ParkParamsStore is
 * bound to one path at construction, and Load falls back to a fresh ParkParams with the
 * initializer defaults whenever the file is absent, unparsable or holds JSON null.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace ObteVio.Pvcase
{
    /// <summary>
    /// Property initializers are the defaults handed out whenever no usable file exists.
    /// </summary>
    public sealed class ParkParams
    {
        public double ShadingLimitAngleDeg { get; set; } = 18.0;
        public double FlatPitchM { get; set; } = 6.0;
        public double MinPitchM { get; set; } = 4.5;
        public double MaxPitchM { get; set; } = 8.0;
        public double ColumnSpacingM { get; set; } = 0.05;
        public double AzimuthDeg { get; set; } = 180.0;
        public string FrameOrientation { get; set; } = "Portrait";
    }

    public sealed class ParkParamsStore
    {
        private readonly string _path;

        public ParkParamsStore() : this(DefaultPath())
        {
        }

        public ParkParamsStore(string path)
        {
            _path = path ?? throw new ArgumentNullException(nameof(path));
        }

        /// <summary>
        /// Resolves to an "ObteVio" folder under the roaming application-data folder, with
        /// park_params.json inside it.
        /// </summary>
        public static string DefaultPath()
        {
            return Path.Combine(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObteVio"),
                "park_params.json");
        }

        public ParkParams Load()
        {
            if (!File.Exists(_path))
                return new ParkParams();
            try
            {
                // A file containing the JSON literal null deserializes to null, so the coalesce
                // keeps callers from ever receiving null.
                return JsonConvert.DeserializeObject<ParkParams>(File.ReadAllText(_path)) ?? new ParkParams();
            }
            catch (JsonException)
            {
                return new ParkParams();
            }
        }

        public void Save(ParkParams p)
        {
            if (p == null)
                throw new ArgumentNullException(nameof(p));
            string directory = Path.GetDirectoryName(_path);
            // A bare file name has an empty directory part, so creation is skipped and the file is
            // written relative to the working directory.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);
            File.WriteAllText(_path, JsonConvert.SerializeObject(p, Formatting.Indented));
        }
    }
}
