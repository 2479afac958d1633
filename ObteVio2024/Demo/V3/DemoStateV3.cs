/*
 * Holds the demo's progress as one serializable object and saves it as indented JSON in a file
 * under the user's application-data folder. Completion is stored per track. CompletedModules,
 * IsModuleCompleted, MarkModuleCompleted and ResetModule all use the set for the current Track, so
 * changing Track changes which set they see. Save swallows write errors, and Load falls back to a
 * new default state. DemoV3StateChangedEventArgs pairs a change type with this state for event
 * listeners.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObteVio.Demo.Tracks;
using Newtonsoft.Json;

namespace ObteVio.Demo.V3
{
    public class DemoStateV3
    {
        /// <summary>
        /// A single fixed file, so each save replaces the previous one.
        /// </summary>
        private static readonly string PersistPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ObteVio", "demo_state_v3.json");

        // -- Identity -----------------------------------------------------
        public int SchemaVersion { get; set; } = 1;
        public DemoTrack Track { get; set; }
        public string CurrentModuleId { get; set; }
        public int CurrentStepIndex { get; set; }
        public bool IsActive { get; set; }
        public DateTime DemoStartTime { get; set; }
        /// <summary>
        /// Not serialized, so after Load it holds the default DateTime until a module is opened.
        /// </summary>
        [JsonIgnore]
        public DateTime ModuleStartTime { get; set; }

        // -- Persistence tracking -----------------------------------------
        // Keyed by integer (DemoTrack enum value) to avoid Newtonsoft enum key problems
        public Dictionary<int, HashSet<string>> CompletedModulesByTrack { get; set; }
            = new Dictionary<int, HashSet<string>>();

        // Helper: get completed modules for current track
        [JsonIgnore]
        public HashSet<string> CompletedModules
        {
            get
            {
                // The getter creates the set on first access. Even a read therefore adds an empty
                // entry for the track, and that entry is saved.
                var key = (int)Track;
                if (!CompletedModulesByTrack.ContainsKey(key))
                    CompletedModulesByTrack[key] = new HashSet<string>();
                return CompletedModulesByTrack[key];
            }
        }

        /// <summary>
        /// Keyed by module id only and shared across tracks, as is ModuleTimesSeconds.
        /// </summary>
        public Dictionary<string, int> ModuleLastStep { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, double> ModuleTimesSeconds { get; set; } = new Dictionary<string, double>();

        // -- Config mirrors (survive session restart) ---------------------
        public int TotalPanelGroups { get; set; }
        public int TotalPanels { get; set; }
        public int TotalStrings { get; set; }
        public int TotalInverters { get; set; }
        public int TotalHomeruns { get; set; }

        // -- UI preferences -----------------------------------------------
        public bool ShowConceptCards { get; set; } = true;
        public bool AutoZoomEnabled { get; set; } = true;

        // -- Error tracking -----------------------------------------------
        public bool InErrorState { get; set; }
        public string LastError { get; set; }

        // -- SolarEdge specific -------------------------------------------
        public SolarEdgeVariant? SolarEdgeVariant { get; set; }

        // -- V2 adapter compatibility flag --------------------------------
        [JsonIgnore]
        public bool SuppressFormReshow { get; set; }

        // -- Methods ------------------------------------------------------

        public bool IsModuleCompleted(string moduleId)
        {
            return CompletedModules.Contains(moduleId);
        }

        public void MarkModuleCompleted(string moduleId)
        {
            CompletedModules.Add(moduleId);
        }

        public void ResetModule(string moduleId, IEnumerable<string> alsoInvalidate = null)
        {
            // Removing an id that is not present does nothing, so repeated resets have no further
            // effect.
            CompletedModules.Remove(moduleId);
            ModuleLastStep.Remove(moduleId);

            if (alsoInvalidate != null)
            {
                foreach (var id in alsoInvalidate)
                {
                    CompletedModules.Remove(id);
                    ModuleLastStep.Remove(id);
                }
            }
        }

        public void Reset()
        {
            // Keeps completion, last steps, timings, DemoStartTime, SchemaVersion and both UI
            // preferences; ResetAll clears the first three of these as well.
            Track = DemoTrack.None;
            CurrentModuleId = null;
            CurrentStepIndex = 0;
            IsActive = false;
            InErrorState = false;
            LastError = null;
            SolarEdgeVariant = null;
            SuppressFormReshow = false;
            TotalPanelGroups = 0;
            TotalPanels = 0;
            TotalStrings = 0;
            TotalInverters = 0;
            TotalHomeruns = 0;
        }

        public void ResetAll()
        {
            Reset();
            CompletedModulesByTrack.Clear();
            ModuleLastStep.Clear();
            ModuleTimesSeconds.Clear();
        }

        public void Save()
        {
            try
            {
                var dir = Path.GetDirectoryName(PersistPath);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // Null properties such as an empty CurrentModuleId are left out of the file, and
                // [JsonIgnore] members are never written.
                var json = JsonConvert.SerializeObject(this, Formatting.Indented,
                    new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    });
                // Overwrites the whole file each time.
                File.WriteAllText(PersistPath, json);
            }
            catch
            {
                // Persistence failure should never crash the demo
            }
        }

        public static DemoStateV3 Load()
        {
            try
            {
                if (File.Exists(PersistPath))
                {
                    var json = File.ReadAllText(PersistPath);
                    var data = JsonConvert.DeserializeObject<DemoStateV3>(json);
                    // A file with another SchemaVersion is treated as unusable. If the field is
                    // absent, it keeps the initializer's value of 1.
                    if (data != null && data.SchemaVersion == 1)
                        return data;
                }
            }
            catch
            {
                // Corrupt file, return fresh state
            }
            // A fresh state has Track None and IsActive false, which ResumeDemo rejects.
            return new DemoStateV3();
        }
    }

    public class DemoV3StateChangedEventArgs : EventArgs
    {
        public DemoV3ChangeType ChangeType { get; set; }
        public DemoStateV3 State { get; set; }
        public Modules.IDemoModule CurrentModule { get; set; }
        public Steps.IDemoStep CurrentStep { get; set; }
        public Modules.ModuleCompletionData CompletionData { get; set; }
        public Modules.StepErrorInfo ErrorInfo { get; set; }
        public string ExecutionGuidance { get; set; }

        /// <summary>
        /// Only the change type and the state are required; the remaining fields are set with
        /// initializers when they apply.
        /// </summary>
        public DemoV3StateChangedEventArgs(DemoV3ChangeType changeType, DemoStateV3 state)
        {
            ChangeType = changeType;
            State = state;
        }
    }
}
