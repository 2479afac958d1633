/*
 * Holds the progress of a demo run (track, step, error and troubleshoot flags, per-track data and
 * counters) and keeps part of it in the application settings. Save writes only the track, the step
 * number and the two state flags. Load reads those back and derives IsActive, leaving the other
 * members as they were.
 */
using System.Collections.Generic;
using ObteVio.Properties;

namespace ObteVio.Demo
{
    public class DemoState
    {
        public DemoTrack Track { get; set; }
        /// <summary>
        /// Steps are numbered from 1, which DemoFormV2 relies on for its "Step n of total" text and
        /// for hiding Back on the first step.
        /// </summary>
        public int StepNumber { get; set; } = 1;
        public bool InErrorState { get; set; }
        public bool InTroubleshootState { get; set; }
        public string LastError { get; set; } = string.Empty;
        public Dictionary<string, object> TrackData { get; set; } = new Dictionary<string, object>();

        public int NumPanelGroups { get; set; }
        public int NumStringsAdded { get; set; }
        public bool IsActive { get; set; }

        /// <summary>
        /// When true, the demo form is closed instead of reshown after a step's action.
        /// </summary>
        public bool SuppressFormReshow { get; set; }

        /// <summary>
        /// Restores the same values a new instance starts with, but keeps the existing TrackData
        /// dictionary and clears it; nothing is written to settings until Save is called.
        /// </summary>
        public void Reset()
        {
            Track = DemoTrack.None;
            StepNumber = 1;
            InErrorState = false;
            InTroubleshootState = false;
            LastError = string.Empty;
            TrackData.Clear();
            NumPanelGroups = 0;
            NumStringsAdded = 0;
            IsActive = false;
            SuppressFormReshow = false;
        }

        public void Save()
        {
            Settings.Default.DemoTrack = (int)Track;
            Settings.Default.DemoStepNumber = StepNumber;
            Settings.Default.DemoInErrorState = InErrorState;
            Settings.Default.DemoInTroubleshootState = InTroubleshootState;
            Settings.Default.Save();
        }

        public void Load()
        {
            Track = (DemoTrack)Settings.Default.DemoTrack;
            StepNumber = Settings.Default.DemoStepNumber;
            InErrorState = Settings.Default.DemoInErrorState;
            InTroubleshootState = Settings.Default.DemoInTroubleshootState;
            // IsActive is not stored; a saved track other than None is taken to mean a demo is in
            // progress.
            IsActive = Track != DemoTrack.None;
        }
    }
}
