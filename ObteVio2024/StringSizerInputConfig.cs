/*
 * Persists String Sizer input selections as one indented JSON file per save and reads them back.
 * Save stamps CreatedUtc and names the file from the sanitized label plus that timestamp. LoadAll,
 * FindByZoneName and NextVersionLabel read the whole folder on every call. Delete finds a file by
 * matching Label and CreatedUtc from its contents, so those two values together identify a saved
 * entry.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ObteVio
{
    /// <summary>
    /// Saved configuration for the String Sizer's input parameters.
    /// Stored as individual JSON files in %LOCALAPPDATA%\ObteVio\sizer-inputs\.
    /// </summary>
    public class StringSizerInputConfig
    {
        /// <summary>
        /// Folder name under ObteVio; saved outputs use their own sibling folder.
        /// </summary>
        private static readonly string Subfolder = "sizer-inputs";

        public string Label { get; set; }
        /// <summary>
        /// Set by Save. Together with Label, it is what Delete matches to find the file.
        /// </summary>
        public DateTime CreatedUtc { get; set; }

        // Module & Inverter selections
        public string ModuleName { get; set; }
        public string InverterName { get; set; }
        public string InverterNameB { get; set; }

        // Location
        public string ZipCode { get; set; }

        // Racking & orientation
        public string RackingType { get; set; }
        public string TiltAngle { get; set; }
        public string Azimuth { get; set; }
        public string Gcr { get; set; }
        public string MaxAngle { get; set; }
        public bool Backtrack { get; set; }

        // Ground mount options
        public bool Bifacial { get; set; }
        public string BifacialCoefficient { get; set; }

        // Optimizer
        public string OptimizerModel { get; set; }

        /// <summary>
        /// Auto-generate a label from current settings: "Module + Inverter @ ZIP"
        /// </summary>
        public string GenerateLabel()
        {
            // Example: ModuleName "Panel X400", InverterName "Unit I10" and no ZipCode give "X400
            // + I10 @ ?". " +B:" plus the second inverter's last word is appended when
            // InverterNameB is set.
            string modSlim = ExtractModelShort(ModuleName);
            string invSlim = ExtractModelShort(InverterName);
            string label = $"{modSlim} + {invSlim} @ {ZipCode ?? "?"}";

            if (!string.IsNullOrEmpty(InverterNameB))
            {
                label += $" +B:{ExtractModelShort(InverterNameB)}";
            }

            return label;
        }

        private static string ExtractModelShort(string fullName)
        {
            // Returns the last space-separated word, or the whole name when it has no space, or
            // "?" when it is null or empty.
            if (string.IsNullOrEmpty(fullName)) return "?";
            string[] parts = fullName.Split(' ');
            return parts.Length > 1 ? parts[parts.Length - 1] : fullName;
        }

        public void Save()
        {
            // A label is generated only when none is set; an explicit label is kept.
            if (string.IsNullOrEmpty(Label))
            {
                Label = GenerateLabel();
            }

            CreatedUtc = DateTime.UtcNow;
            string folder = GetFolder();
            // The timestamp has one-second resolution. Saving the same label twice within a second
            // yields the same name, and File.WriteAllText replaces the earlier file.
            string fileName = SanitizeFileName(Label) + "_" + CreatedUtc.ToString("yyyyMMdd_HHmmss") + ".json";
            string json = JsonConvert.SerializeObject(this, Formatting.Indented);
            File.WriteAllText(Path.Combine(folder, fileName), json);
        }

        /// <summary>
        /// Delete this exact saved file.
        /// </summary>
        public bool Delete()
        {
            string folder = GetFolder();
            // Every JSON file is parsed in turn. Unreadable or unparsable files are skipped by the
            // empty catch, and only the first match is deleted. Returns false when nothing
            // matches.
            string[] files = Directory.GetFiles(folder, "*.json");

            foreach (string file in files)
            {
                try
                {
                    StringSizerInputConfig config = JsonConvert.DeserializeObject<StringSizerInputConfig>(File.ReadAllText(file));
                    // Label is compared ordinally and CreatedUtc exactly, so this instance must
                    // carry the values read back from its file, as LoadAll provides.
                    if (config != null && config.Label == Label && config.CreatedUtc == CreatedUtc)
                    {
                        File.Delete(file);
                        return true;
                    }
                }
                catch { }
            }
            return false;
        }

        public static List<StringSizerInputConfig> LoadAll()
        {
            string folder = GetFolder();
            List<StringSizerInputConfig> inputs = new List<StringSizerInputConfig>();

            // The outer catch covers a failure to list the folder, which yields an empty list.
            try
            {
                foreach (string file in Directory.GetFiles(folder, "*.json"))
                {
                    try
                    {
                        StringSizerInputConfig config = JsonConvert.DeserializeObject<StringSizerInputConfig>(File.ReadAllText(file));
                        // Entries without a label are left out.
                        if (config != null && !string.IsNullOrEmpty(config.Label))
                        {
                            inputs.Add(config);
                        }
                    }
                    catch { }
                }
            }
            catch { }

            // Sorted newest first, which FindByZoneName relies on to return the latest match.
            return inputs.OrderByDescending(c => c.CreatedUtc).ToList();
        }

        /// <summary>
        /// Latest saved entry whose label is the zone name or one of its versions.
        /// </summary>
        public static StringSizerInputConfig FindByZoneName(string zoneName)
        {
            if (string.IsNullOrEmpty(zoneName)) return null;
            // Because LoadAll is newest first, the first match is the latest. Matching is
            // case-insensitive on the exact zone name or on the prefix "zone v".
            return LoadAll().FirstOrDefault(c =>
                string.Equals(c.Label, zoneName, StringComparison.OrdinalIgnoreCase) ||
                (c.Label != null && c.Label.StartsWith(zoneName + " v", StringComparison.OrdinalIgnoreCase)));
        }

        public static string NextVersionLabel(string zoneName)
        {
            if (string.IsNullOrEmpty(zoneName)) return zoneName;
            List<StringSizerInputConfig> all = LoadAll();
            int maxVersion = 0;
            foreach (StringSizerInputConfig c in all)
            {
                if (c.Label == null) continue;
                if (string.Equals(c.Label, zoneName, StringComparison.OrdinalIgnoreCase))
                {
                    // A label equal to the plain zone name counts as version 1.
                    if (maxVersion < 1) maxVersion = 1;
                }
                else if (c.Label.StartsWith(zoneName + " v", StringComparison.OrdinalIgnoreCase))
                {
                    int v;
                    // The text after "zone v" must parse as an integer, otherwise the entry is
                    // ignored. "North" plus "North v3" gives "North v4", "North" alone gives
                    // "North v2", and no match returns the name unchanged.
                    if (int.TryParse(c.Label.Substring(zoneName.Length + 2), out v) && v > maxVersion)
                    {
                        maxVersion = v;
                    }
                }
            }
            return maxVersion == 0 ? zoneName : zoneName + " v" + (maxVersion + 1);
        }

        private static string GetFolder()
        {
            string path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ObteVio", Subfolder);
            // The folder is created on every access, so later reads and writes never meet a
            // missing directory.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }

        /// <summary>
        /// Each character the platform forbids in file names becomes '_', so "A/B" becomes "A_B".
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            return name;
        }

        public override string ToString()
        {
            // A null label displays as an empty string.
            return Label ?? "";
        }
    }
}
