using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace ObteVio.Palette
{
    /// <summary>
    /// The workflow palette's progress (flow, current step, step statuses, demo mode), persisted as
    /// JSON in the user's roaming application data folder (ObteVio\palette_state.json) so the
    /// palette reopens where it was left. The test host writes the same file and fields.
    /// </summary>
    public class PaletteState
    {
        private const int CurrentSchemaVersion = 3;

        internal static string PersistPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ObteVio", "palette_state.json");

        public int SchemaVersion { get; set; } = CurrentSchemaVersion;
        public FlowType FlowType { get; set; } = FlowType.Rooftop;
        public int CurrentStepIndex { get; set; }
        public Dictionary<int, StepStatus> StepStatuses { get; set; } = new Dictionary<int, StepStatus>();
        public bool DemoMode { get; set; }
        public string DemoScenarioName { get; set; }

        public void Save()
        {
            try
            {
                var dir = Path.GetDirectoryName(PersistPath);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                File.WriteAllText(PersistPath, JsonConvert.SerializeObject(this, Formatting.Indented));
            }
            catch
            {
                // Persistence failure should never break the palette
            }
        }

        /// <summary>
        /// Never returns null: a missing, unreadable or other-schema file gives a fresh state
        /// (Rooftop, step 0, no statuses, demo off).
        /// </summary>
        public static PaletteState Load()
        {
            try
            {
                if (File.Exists(PersistPath))
                {
                    var data = JsonConvert.DeserializeObject<PaletteState>(File.ReadAllText(PersistPath));
                    if (data != null && data.SchemaVersion == CurrentSchemaVersion)
                    {
                        if (data.StepStatuses == null)
                            data.StepStatuses = new Dictionary<int, StepStatus>();
                        return data;
                    }
                }
            }
            catch
            {
                // Corrupt file, return fresh state
            }
            return new PaletteState();
        }
    }
}
