/*
 * Persists String Sizer results as one indented JSON file per save. A result holds the raw
 * response JSON for types A and B, component names, counts, cold-voltage check values and
 * optimizer output. Save, Delete, LoadAll, FindByZoneName and NextVersionLabel work like those of
 * the input configurations. File names come from the sanitized label plus a UTC timestamp, Label
 * with CreatedUtc identifies an entry, and every lookup reads the whole folder, newest first.
 * ToString adds the local save time for display.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ObteVio
{
    /// <summary>
    /// Saved sizing result from the String Sizer.
    /// </summary>
    public class StringSizerOutputConfig
    {
        /// <summary>
        /// Kept apart from saved inputs, which use their own folder.
        /// </summary>
        private static readonly string Subfolder = "sizer-outputs";

        public string Label { get; set; } // Auto-generated: "4m | 2x inv | Q.PEAK+Fox"
        public DateTime CreatedUtc { get; set; }

        // Full API response
        public string ResponseJson { get; set; }
        public string ResponseJsonB { get; set; } // Type B strings response

        // Component names
        public string ModuleName { get; set; }
        public string InverterName { get; set; }

        public string InverterNameB { get; set; } // Optional second inverter type

        // Summary stats
        public int StringLength { get; set; }
        public int TotalModuleCount { get; set; }
        public int InverterCountA { get; set; }
        public int InverterCountB { get; set; }

        // Per-inverter string allocation (A+B design)
        public int StringsForA { get; set; }
        public int StringsForB { get; set; }

        // String Designer's cold-temperature NEC 690.7 gate.
        public bool VocColdPasses { get; set; } = true;
        public bool VocColdOverrideAccepted { get; set; }
        public int VocColdSuggestedStringLength { get; set; }
        public double VocColdPerModule { get; set; }
        public double VocColdStringVoltage { get; set; }
        public double VocColdMaxDcVoltage { get; set; }

        // Optimizer result fields
        public bool IsOptimizerResult { get; set; }
        public string OptimizerResultJson { get; set; }
        public string OptimizerModelName { get; set; }

        /// <summary>
        /// Auto-generate a label: "4m | 2x inv | Q.PEAK+Fox"
        /// </summary>
        public string GenerateLabel()
        {
            // Example: StringLength 14, InverterCountA 2, InverterCountB 1, ModuleName "Alpha
            // 400W" and InverterName "Beta 10K" give "14m | 3x inv | Alpha+Beta". The inverter
            // part is left out when the counts sum to 0.
            string modBrand = ExtractBrand(ModuleName);
            string invBrand = ExtractBrand(InverterName);

            if (IsOptimizerResult)
            {
                // For optimizer results, the model name, or "Opt" when there is none, takes the
                // place of the inverter count.
                string opt = string.IsNullOrEmpty(OptimizerModelName) ? "Opt" : OptimizerModelName;
                return $"{StringLength}m | {opt} | {modBrand}+{invBrand}";
            }

            string label = $"{StringLength}m";
            int totalInv = InverterCountA + InverterCountB;
            if (totalInv > 0)
            {
                label += $" | {totalInv}x inv";
            }
            label += $" | {modBrand}+{invBrand}";
            return label;
        }

        private static string ExtractBrand(string fullName)
        {
            if (string.IsNullOrEmpty(fullName)) return "?";
            string[] parts = fullName.Split(' ');
            // Uses the first space-separated word, cut to at most 12 characters.
            string brand = parts[0];
            if (brand.Length > 12) brand = brand.Substring(0, 12);
            return brand;
        }

        public void Save()
        {
            if (string.IsNullOrEmpty(Label))
            {
                Label = GenerateLabel();
            }

            CreatedUtc = DateTime.UtcNow;
            string folder = GetFolder();
            // As with inputs, two saves of one label within the same second share a file name, and
            // the later write replaces the earlier file.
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
            // Each file is parsed, failures are skipped, and the first file whose Label and
            // CreatedUtc both match is deleted.
            string[] files = Directory.GetFiles(folder, "*.json");

            foreach (string file in files)
            {
                try
                {
                    StringSizerOutputConfig deserialized = JsonConvert.DeserializeObject<StringSizerOutputConfig>(File.ReadAllText(file));
                    if (deserialized != null && deserialized.Label == Label && deserialized.CreatedUtc == CreatedUtc)
                    {
                        File.Delete(file);
                        return true;
                    }
                }
                catch { }
            }
            return false;
        }

        public static List<StringSizerOutputConfig> LoadAll()
        {
            string folder = GetFolder();
            List<StringSizerOutputConfig> sizings = new List<StringSizerOutputConfig>();

            // A failure to list the folder yields an empty list.
            try
            {
                foreach (string file in Directory.GetFiles(folder, "*.json"))
                {
                    try
                    {
                        StringSizerOutputConfig config = JsonConvert.DeserializeObject<StringSizerOutputConfig>(File.ReadAllText(file));
                        if (config != null && !string.IsNullOrEmpty(config.Label))
                        {
                            sizings.Add(config);
                        }
                    }
                    catch { }
                }
            }
            catch { }

            // Newest first, so FindByZoneName returns the latest match.
            return sizings.OrderByDescending(c => c.CreatedUtc).ToList();
        }

        /// <summary>
        /// Latest saved entry whose label is the zone name or one of its versions.
        /// </summary>
        public static StringSizerOutputConfig FindByZoneName(string zoneName)
        {
            if (string.IsNullOrEmpty(zoneName)) return null;
            return LoadAll().FirstOrDefault(c =>
                string.Equals(c.Label, zoneName, StringComparison.OrdinalIgnoreCase) ||
                (c.Label != null && c.Label.StartsWith(zoneName + " v", StringComparison.OrdinalIgnoreCase)));
        }

        public static string NextVersionLabel(string zoneName)
        {
            if (string.IsNullOrEmpty(zoneName)) return zoneName;
            List<StringSizerOutputConfig> all = LoadAll();
            int maxVersion = 0;
            foreach (StringSizerOutputConfig c in all)
            {
                if (c.Label == null) continue;
                if (string.Equals(c.Label, zoneName, StringComparison.OrdinalIgnoreCase))
                {
                    // The plain zone name counts as version 1.
                    if (maxVersion < 1) maxVersion = 1;
                }
                else if (c.Label.StartsWith(zoneName + " v", StringComparison.OrdinalIgnoreCase))
                {
                    int v;
                    // Only an integer suffix after "zone v" counts. "Roof" plus "Roof v2" gives
                    // "Roof v3".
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
            // Created on demand so saves and loads never hit a missing folder.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }

        private static string SanitizeFileName(string name)
        {
            // Characters the platform forbids in file names are replaced with '_'.
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            return name;
        }

        public override string ToString()
        {
            if (string.IsNullOrEmpty(Label)) return "";
            // An entry never saved (default CreatedUtc) shows only its label. Otherwise the local
            // time, as month/day hour:minute with a lowercased am/pm, follows in parentheses after
            // two spaces.
            string dateStr = (CreatedUtc != default(DateTime))
                ? CreatedUtc.ToLocalTime().ToString("M/d h:mmtt").ToLower() : "";
            return string.IsNullOrEmpty(dateStr) ? Label : string.Concat(Label, "  (", dateStr, ")");
        }
    }
}
